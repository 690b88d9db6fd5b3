using System;
using System.Collections.Generic;
using System.IO;

namespace RepoRPG_RU
{
    // Rule set (*.rules): which calls, fonts and data properties the patcher touches.
    //
    // Sections:
    //   [hooks]      Type::Method(paramName, paramName)
    //   [font]       Type::Method
    //   [skip]       Type::Method
    //   [id] [veto]  Type::Method#0,1
    //   [through]    Type::Method#0
    //   [keep]       Type::Method#0
    //   [display]    Type::Method#0
    //   [calls]      Type::Method#0
    //   [data]       stem: property, property, !property
    //   [probes]     ignore "text" | protect "text" | free "text" | free-data "file"
    //
    // A # starts a comment unless it directly follows a non-space character and is
    // followed by a digit (Method#0). Inside [probes] only a line starting with # is a comment.
    internal sealed class Rules
    {
        public readonly List<HookRule> Hooks = new List<HookRule>();
        public readonly List<string> Skip = new List<string>();
        public readonly List<CallRule> Veto = new List<CallRule>();
        public readonly List<CallRule> Through = new List<CallRule>();
        public readonly List<CallRule> Display = new List<CallRule>();
        public readonly List<CallRule> Keep = new List<CallRule>();
        public readonly List<CallRule> Calls = new List<CallRule>();
        public readonly Dictionary<string, HashSet<string>> Data =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        public readonly HashSet<string> DataDeny = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> ProbeIgnore = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> ProbeProtect = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> ProbeFree = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> ProbeFreeData = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<HookRule> Fonts = new List<HookRule>();
        public readonly List<string> Problems = new List<string>();
        /// <summary>
        /// Load folds each file's bytes into this seed in sorted path order. Unlike Lang, file
        /// names are not hashed here, so renaming a rules file alone leaves the value unchanged.
        /// </summary>
        public ulong Fingerprint = Hash.Seed;    // FNV-1a, over every rules file

        public int FileCount;

        // Merges every *.rules under dir (recursively, in path order).
        public static Rules Load(string dir)
        {
            var r = new Rules();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return r;
            var files = Directory.GetFiles(dir, "*.rules", SearchOption.AllDirectories);
            // Sorting makes the merge order and the fingerprint independent of the order the file
            // system lists files in. The comparison ignores case, so "B.rules" and "a.rules" sort
            // as a, B.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                try
                {
                    byte[] raw = File.ReadAllBytes(f);
                    // The hash is taken before parsing, so a file with bad lines still counts
                    // toward Fingerprint and FileCount. Only a read failure leaves both unchanged.
                    r.Fingerprint = Hash.Fnv(r.Fingerprint, raw);
                    r.FileCount++;
                    // Messages carry only the file name, so two files with the same name in
                    // different folders cannot be told apart in Problems.
                    r.Parse(System.Text.Encoding.UTF8.GetString(raw), Path.GetFileName(f));
                }
                catch (Exception e) { r.Problems.Add(Path.GetFileName(f) + ": " + e.Message); }
            }
            return r;
        }

        internal void Parse(string text, string file)
        {
            string section = "";
            int n = 0;
            foreach (var original in text.Split('\n'))
            {
                n++;
                string line = original;
                // In [probes] this branch runs before # stripping, so probe text keeps its #. A
                // line starting with [ falls through to the header check below, which is how a new
                // section ends [probes].
                if (section == "probes")
                {
                    line = line.Trim().TrimStart('\uFEFF');
                    // Inside [probes] a probe text may contain # anywhere: only a line that
                    // starts with # is a comment, and only a line starting with [ is a section.
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] != '[')
                    {
                        try { ParseProbe(line); }
                        catch (Exception e) { Problems.Add(file + ":" + n + ": " + e.Message); }
                        continue;
                    }
                }
                int hash = line.IndexOf('#');
                // A # is a comment unless it directly follows a non-space character and is
                // followed by a digit (argument indices, Method#0).
                while (hash >= 0)
                {
                    // Example: in "Ui::Show#0,1  # note" the first # follows 'w' and precedes '0',
                    // so it stays. The second follows a space and cuts the rest. A # at position 0
                    // is always a comment.
                    if (!(hash > 0 && hash + 1 < line.Length
                        && !char.IsWhiteSpace(line[hash - 1])
                        && char.IsDigit(line[hash + 1])))
                    { line = line.Substring(0, hash); break; }
                    hash = line.IndexOf('#', hash + 1);
                }
                // Trim also drops the '\r' that Split('\n') leaves on CRLF lines.
                // Encoding.UTF8.GetString keeps a leading U+FEFF, which is removed here.
                line = line.Trim().TrimStart('\uFEFF');
                if (line.Length == 0) continue;

                // Header names are lower-cased, so [Hooks] and [hooks] are the same section. An
                // unknown name is accepted here, and every line under it is then reported by the
                // default case.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    continue;
                }
                try
                {
                    switch (section)
                    {
                        case "hooks": ParseHook(line, file + ":" + n); break;
                        case "font": ParseFont(line, file + ":" + n); break;
                        case "skip": Skip.Add(line); break;
                        // [id] and [veto] fill the same list.
                        case "id": case "veto": Veto.Add(ParseCall(line)); break;
                        case "through": Through.Add(ParseCall(line)); break;
                        case "keep": Keep.Add(ParseCall(line)); break;
                        case "display": Display.Add(ParseCall(line)); break;
                        case "calls": Calls.Add(ParseCall(line)); break;
                        case "data": ParseData(line); break;
                        case "probes": ParseProbe(line); break;
                        // This also catches lines that come before the first header, where section
                        // is still "".
                        default: Problems.Add(file + ":" + n + ": line outside of a known [section]"); break;
                    }
                }
                catch (Exception e) { Problems.Add(file + ":" + n + ": " + e.Message); }
            }
        }

        // ignore "text" | protect "text" | free "text" | free-data "file"; the text runs from
        // the first to the last quote, \n, \t, \r and \<any> are unescaped

        private void ParseProbe(string line)
        {
            // The text runs from the first to the last quote, so quotes inside it need no
            // escaping. For example, ignore "say "hi"" gives say "hi". Anything after the last
            // quote is ignored.
            int q1 = line.IndexOf('"');
            int q2 = line.LastIndexOf('"');
            if (q1 < 0 || q2 <= q1) throw new FormatException("expected: ignore \"text\",  protect \"text\",  free \"text\"  or  free-data \"file\"");
            string kind = line.Substring(0, q1).Trim().ToLowerInvariant();
            var sb = new System.Text.StringBuilder();
            for (int i = q1 + 1; i < q2; i++)
            {
                char c = line[i];
                // A backslash that sits right before the closing quote is kept literally. \" gives
                // " and \\ gives \.
                if (c == '\\' && i + 1 < q2)
                {
                    char e = line[++i];
                    sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
                }
                else sb.Append(c);
            }
            if (sb.Length == 0) throw new FormatException("empty probe text");
            if (kind == "ignore") ProbeIgnore.Add(sb.ToString());
            else if (kind == "protect") ProbeProtect.Add(sb.ToString());
            else if (kind == "free") ProbeFree.Add(sb.ToString());
            else if (kind == "free-data") ProbeFreeData.Add(sb.ToString());
            else throw new FormatException("expected: ignore \"text\",  protect \"text\",  free \"text\"  or  free-data \"file\"");
        }

        private void ParseHook(string line, string source)
        {
            int sep = line.IndexOf("::", StringComparison.Ordinal);
            int open = line.IndexOf('(');
            int close = line.LastIndexOf(')');
            // sep > 0 rejects an empty type, and open < sep rejects a '(' before the ::. For
            // example, "Ui::Say(text, title)" gives Type Ui, Method Say and Params [text, title].
            if (sep <= 0 || open < sep || close < open)
                throw new FormatException("expected Type::Method(param, ...)");
            var rule = new HookRule();
            rule.Type = line.Substring(0, sep).Trim();
            rule.Method = line.Substring(sep + 2, open - sep - 2).Trim();
            string[] args = line.Substring(open + 1, close - open - 1).Split(',');
            var names = new List<string>();
            // Empty names from "a,,b" or a trailing comma are dropped.
            foreach (var a in args) if (a.Trim().Length > 0) names.Add(a.Trim());
            if (names.Count == 0) throw new FormatException("no parameters listed");
            rule.Params = names.ToArray();
            rule.Source = source;
            Hooks.Add(rule);
        }

        // [font] only names the method, without a parameter list.
        private void ParseFont(string line, string source)
        {
            int sep = line.IndexOf("::", StringComparison.Ordinal);
            // This rejects "Type::" with nothing after it and any parameter list.
            if (sep <= 0 || sep + 2 >= line.Length || line.IndexOf('(') >= 0)
                throw new FormatException("expected Type::Method");
            var rule = new HookRule();
            rule.Type = line.Substring(0, sep).Trim();
            rule.Method = line.Substring(sep + 2).Trim();
            rule.Params = new string[0];
            rule.Source = source;
            Fonts.Add(rule);
        }

        // Method part: * matches every method. #0,2 limits to argument indices.
        // A type containing a dot (Assembly.dll::Type) marks the rule as external.
        private static CallRule ParseCall(string line)
        {
            var c = new CallRule();
            // Indices are cut off before the :: split. int.Parse throws on a non-number, and Parse
            // reports that line. For example, "Ui::Show#0, 2" gives Args [0, 2].
            int hash = line.IndexOf('#');
            if (hash >= 0)
            {
                var idx = new List<int>();
                foreach (var part in line.Substring(hash + 1).Split(','))
                    if (part.Trim().Length > 0) idx.Add(int.Parse(part.Trim()));
                c.Args = idx.ToArray();
                line = line.Substring(0, hash).Trim();
            }
            int sep = line.IndexOf("::", StringComparison.Ordinal);
            // Without ::, the whole line is the type and every method matches.
            if (sep < 0)
            {
                c.Type = line;
                c.Method = "*";
            }
            else
            {
                c.Type = line.Substring(0, sep).Trim();
                c.Method = line.Substring(sep + 2).Trim();
            }
            // "::Show" therefore means Show on any type.
            if (c.Type.Length == 0) c.Type = "*";
            if (c.Method.Length == 0) c.Method = "*";
            // Any dot counts, so a namespace-qualified type such as Game.Ui is marked external
            // too.
            c.External = c.Type.IndexOf('.') >= 0;
            return c;
        }

        // data: stem: Property[, Path.Property, !Property] - whitelist of translatable
        // properties per stem; `*` as stem applies to every stem, a leading ! denies.
        private void ParseData(string line)
        {
            // The stem ends at the first colon, so a stem cannot contain ':' but a property can.
            int colon = line.IndexOf(':');
            if (colon <= 0) throw new FormatException("expected stem: property, property");
            string stem = line.Substring(0, colon).Trim();
            foreach (var p in line.Substring(colon + 1).Split(','))
            {
                var prop = p.Trim();
                if (prop.Length == 0) continue;
                // Deny keys use the form "stem:property". A * stem yields "*:property", which is
                // the key DataAllowed checks for every stem.
                if (prop[0] == '!') { DataDeny.Add(stem + ":" + prop.Substring(1).Trim()); continue; }
                HashSet<string> set;
                if (!Data.TryGetValue(stem, out set))
                {
                    set = new HashSet<string>(StringComparer.Ordinal);
                    Data[stem] = set;
                }
                set.Add(prop);
            }
        }

        // A deny (stem:property or *:property) wins; then the stem's own list by property
        // or path; then the * list by property.
        public bool DataAllowed(string stem, string property, string path)
        {
            // A null property is never allowed, even when its path is listed.
            if (property == null) return false;
            if (DataDeny.Contains(stem + ":" + property)) return false;
            if (DataDeny.Contains("*:" + property)) return false;
            HashSet<string> set;
            // The path is only matched against the stem's own list, never against the * list. For
            // example, with "items: name, !secret" and "*: title", (items, title) is allowed via
            // *, and (items, secret) is denied.
            if (Data.TryGetValue(stem, out set)
                && (set.Contains(property) || (path != null && set.Contains(path))))
                return true;
            if (Data.TryGetValue("*", out set) && set.Contains(property)) return true;
            return false;
        }

        // Glob: * inside a token = any run of characters
        public static bool Glob(string pattern, string value)
        {
            if (pattern == "*") return true;
            if (pattern.IndexOf('*') < 0) return string.Equals(pattern, value, StringComparison.Ordinal);
            return GlobAt(pattern, 0, value, 0);
        }

        private static bool GlobAt(string p, int pi, string v, int vi)
        {
            while (pi < p.Length)
            {
                // A run of stars collapses to one, and a trailing star matches the rest of the
                // value.
                if (p[pi] == '*')
                {
                    while (pi < p.Length && p[pi] == '*') pi++;
                    if (pi == p.Length) return true;
                    // Every split point is tried, including the end of the value, so Get*Text
                    // matches both GetText and GetNameText.
                    for (int i = vi; i <= v.Length; i++)
                        if (GlobAt(p, pi, v, i)) return true;
                    return false;
                }
                if (vi >= v.Length || p[pi] != v[vi]) return false;
                pi++;
                vi++;
            }
            // The pattern is used up, so this only matches if the value is used up too.
            return vi == v.Length;
        }
    }
}
