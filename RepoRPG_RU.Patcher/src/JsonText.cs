/*
 * Rewrites chosen string values inside a JSON text and copies every other character unchanged.
 * Translate reads the text once and keeps a stack of Frame records, one for each open object or
 * array. From the keys it builds a path joined by slashes, and it remembers the nearest key as a
 * label. Each non-empty string value that sits under some key is passed to the lookup callback
 * together with that path and label. ReadString decodes a quoted string and reports where it ends,
 * and WriteString encodes a replacement back into JSON, so only the replaced literals change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RepoRPG_RU
{
    /// <summary>Точечная замена значений в JSON: пробелы, отступы и переносы строк не трогаются.</summary>
    internal static class JsonText
    {
        /// <summary>
        /// One open container. IsObject tells objects from arrays, and ExpectKey is true while the
        /// next string in an object is a key. Label holds the last key seen here or inherited from
        /// the parent. PathLength is the length of the path at the opening bracket and is used to
        /// cut the path back to that point.
        /// </summary>
        sealed class Frame
        {
            public bool IsObject, ExpectKey;
            public string Label;
            public int PathLength;
        }

        public static string Translate(string json, JsonLookup lookup, out int replaced)
        {
            replaced = 0;
            StringBuilder result = null;
            int copied = 0;
            List<Frame> stack = new List<Frame>();
            StringBuilder path = new StringBuilder();
            int at = 0;
            int count = json.Length;
            while (at < count)
            {
                char c = json[at];
                Frame top = stack.Count > 0 ? stack[stack.Count - 1] : null;
                if (c == '[' || c == '{')
                {
                    Frame f = new Frame();
                    f.IsObject = c == '{';
                    f.ExpectKey = f.IsObject;
                    // Arrays and nested objects inherit the parent's label, so every string in
                    // "names": ["a", "b"] is looked up with the label names.
                    f.Label = top == null ? null : top.Label;
                    f.PathLength = path.Length;
                    stack.Add(f);
                    at++;
                }
                else if (c == ']' || c == '}')
                {
                    if (stack.Count > 0)
                    {
                        path.Length = Math.Min(path.Length, top.PathLength);
                        stack.RemoveAt(stack.Count - 1);
                    }
                    at++;
                }
                else if (c == ',')
                {
                    // A comma inside an object means a new key follows, so the previous key is cut
                    // from the path. Inside an array the path is kept, so all elements share it.
                    if (top != null && top.IsObject) { top.ExpectKey = true; path.Length = Math.Min(path.Length, top.PathLength); }
                    at++;
                }
                else if (c == ':')
                {
                    if (top != null) top.ExpectKey = false;
                    at++;
                }
                else if (c == '"')
                {
                    int end;
                    string value = ReadString(json, at, out end);
                    if (top != null && top.IsObject && top.ExpectKey)
                    {
                        top.Label = value;
                        // Replaces the previous sibling key. For {"a":{"b":"x"}} the inner object
                        // opens at path length 1, so key b gives the path a/b, and the value x is
                        // looked up as ("a/b", "b", "x").
                        path.Length = Math.Min(path.Length, top.PathLength);
                        if (path.Length > 0) path.Append('/');
                        path.Append(value);
                    }
                    else if (top != null && top.Label != null && value.Length > 0)
                    {
                        // Reached only for non-empty values inside a container that has a label,
                        // so top-level strings and empty strings are never offered to the lookup.
                        string replacement = lookup(path.ToString(), top.Label, value);
                        if (replacement != null && !string.Equals(replacement, value, StringComparison.Ordinal))
                        {
                            if (result == null) result = new StringBuilder(json.Length + 1024);
                            // Copies the untouched text between the previous replacement and this
                            // opening quote, then writes the encoded replacement. copied then
                            // moves past the closing quote. A null replacement, or one equal to
                            // the value, changes nothing, and the buffer is created only on the
                            // first real change.
                            result.Append(json, copied, at - copied);
                            WriteString(result, replacement);
                            copied = end;
                            replaced++;
                        }
                    }
                    at = end;
                }
                else
                {
                    at++;
                }
            }
            // When nothing was replaced, the same input string instance is returned.
            if (result == null) return json;
            result.Append(json, copied, count - copied);
            return result.ToString();
        }

        /// <summary>Читает строку в кавычках и сразу снимает экранирования.</summary>
        static string ReadString(string s, int start, out int end)
        {
            StringBuilder sb = new StringBuilder();
            int at = start + 1;
            int count = s.Length;
            while (at < count)
            {
                char c = s[at];
                if (c == '"') { end = at + 1; return sb.ToString(); }
                // A backslash that is the last character is not treated as an escape and is kept
                // as it is.
                if (c == '\\' && at + 1 < count)
                {
                    char e = s[at + 1];
                    at += 2;
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            int code;
                            if (at + 4 <= count && int.TryParse(s.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            {
                                sb.Append((char)code);
                                at += 4;
                            }
                            else sb.Append('u');
                            break;
                        default: sb.Append(e); break;
                    }
                    continue;
                }
                sb.Append(c);
                at++;
            }
            end = count;                              // строка не закрыта: возвращаем как есть и выходим
            return sb.ToString();
        }

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
