using System;
using System.Collections.Generic;

namespace RepoRPG_RU
{
    /// <summary>
    /// Ctx is null when msgctxt was absent or empty; Line is the line of the msgctxt, or of the
    /// msgid when there was none.
    /// </summary>
    internal sealed class PoEntry
    {
        public string Ctx;
        public string Id;
        public string Str;
        public string File;
        public int Line;
    }

    // GNU gettext .po subset: msgctxt/msgid/msgstr with " " string lists,
    // \n \t \r \0 \uXXXX escapes, # comments; msgid_plural is ignored and only msgstr[0] is kept.
    internal static class Po
    {
        public static void Parse(string text, string file, List<PoEntry> output, List<string> problems)
        {
            string ctx = null, id = null, str = null;
            int field = 0, entryLine = 0, lineNo = 0, n = 0;
            int size = text.Length;
            // Using <= lets a last line without a trailing newline be read, and it also reads one
            // empty line at the end.
            while (n <= size)
            {
                int next = text.IndexOf('\n', n);
                if (next < 0) next = size;
                string line = text.Substring(n, next - n).Trim();
                n = next + 1;
                lineNo++;

                if (lineNo == 1 && line.Length > 0 && line[0] == '\uFEFF') line = line.Substring(1).Trim();
                // Resetting field means quoted lines after a blank line are dropped rather than
                // joined to the next entry.
                if (line.Length == 0) { Flush(ref ctx, ref id, ref str, file, entryLine, output); field = 0; continue; }
                if (line[0] == '#') continue; // translator comment, reference, flag

                if (line[0] == '"')
                {
                    string piece = Unquote(line, file, lineNo, problems);
                    // With field 0 (after msgid_plural, msgstr[1] and above, or an unrecognised
                    // line), continuation strings are dropped.
                    if (field == 1) ctx += piece;
                    else if (field == 2) id += piece;
                    else if (field == 3) str += piece;
                    continue;
                }
                if (line.StartsWith("msgctxt", StringComparison.Ordinal))
                {
                    // An entry that already has its msgstr is closed here, so entries need no
                    // blank line between them.
                    if (str != null) Flush(ref ctx, ref id, ref str, file, entryLine, output);
                    ctx = Unquote(line, file, lineNo, problems);
                    field = 1;
                    entryLine = lineNo;
                    continue;
                }
                if (line.StartsWith("msgid_plural", StringComparison.Ordinal)) { field = 0; continue; }
                if (line.StartsWith("msgid", StringComparison.Ordinal))
                {
                    if (str != null) Flush(ref ctx, ref id, ref str, file, entryLine, output);
                    id = Unquote(line, file, lineNo, problems);
                    // Keeps the line of a preceding msgctxt as the entry's reported line.
                    if (field != 1) entryLine = lineNo;
                    field = 2;
                    continue;
                }
                // This check must come before the plain "msgstr" check, because "msgstr[" also
                // starts with "msgstr"; the same holds for msgid_plural and msgid.
                if (line.StartsWith("msgstr[", StringComparison.Ordinal))
                {
                    if (line.StartsWith("msgstr[0]", StringComparison.Ordinal))
                    {
                        str = Unquote(line, file, lineNo, problems);
                        field = 3;
                    }
                    else field = 0; // other plural forms are ignored
                    continue;
                }
                if (line.StartsWith("msgstr", StringComparison.Ordinal))
                {
                    str = Unquote(line, file, lineNo, problems);
                    field = 3;
                    continue;
                }
                if (problems != null) problems.Add(file + ":" + lineNo + ": unrecognised line");
                field = 0;
            }
            // Emits the last entry when the text does not end with a blank line.
            Flush(ref ctx, ref id, ref str, file, entryLine, output);
        }

        private static void Flush(ref string ctx, ref string id, ref string str,
            string file, int line, List<PoEntry> output)
        {
            // An empty msgid (such as the header) or an empty msgstr (untranslated) yields no
            // entry, but the state is cleared anyway.
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(str))
                output.Add(new PoEntry
                {
                    Ctx = string.IsNullOrEmpty(ctx) ? null : ctx,
                    Id = id,
                    Str = str,
                    File = file,
                    Line = line
                });
            ctx = null;
            id = null;
            str = null;
        }

        private static string Unquote(string line, string file, int n, List<string> problems)
        {
            // Everything between the first and last quote is taken, so unescaped inner quotes are
            // kept as text.
            int a = line.IndexOf('"');
            int b = line.LastIndexOf('"');
            if (a < 0 || b <= a)
            {
                if (problems != null) problems.Add(file + ":" + n + ": missing quotes");
                return "";
            }
            var sb = new System.Text.StringBuilder(b - a);
            for (int i = a + 1; i < b; i++)
            {
                char c = line[i];
                // A backslash right before the closing quote is kept as a literal backslash.
                if (c != '\\' || i + 1 >= b) { sb.Append(c); continue; }
                char e = line[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case '0': sb.Append('\0'); break;
                    case 'u':
                        if (i + 4 < b && IsHex4(line, i + 1))
                        {
                            sb.Append((char)Convert.ToInt32(line.Substring(i + 1, 4), 16));
                            i += 4;
                        }
                        else sb.Append('u');
                        break;
                    // Covers \\ and \", which give the character itself.
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }

        private static bool IsHex4(string s, int at)
        {
            if (at + 4 > s.Length) return false;
            for (int i = at; i < at + 4; i++)
            {
                char c = s[i];
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f') && !(c >= 'A' && c <= 'F')) return false;
            }
            return true;
        }
    }
}
