using System;
using System.Collections.Generic;

namespace RepoRPG_RU
{
    // The holes are written as {0}, {1}, {cls}, {0:F0}. A translation that changes any of
    // them breaks the mod's message on screen.
    internal static class Fmt
    {
        // The translation has to keep every hole of the original, but not the order: the
        // Russian word order is its own. Named holes ({cls}, {value}) and format indexes
        // of the translation must each appear in the original; the remaining braces have
        // to match one for one.
        public static bool SameHoles(string a, string b)
        {
            // Plain text on both sides needs no parsing. This also covers two empty strings.
            if (a.IndexOf('{') < 0 && a.IndexOf('}') < 0 && b.IndexOf('{') < 0 && b.IndexOf('}') < 0) return true;
            List<string> ha = Holes(a), hb = Holes(b);
            HashSet<string> namedA = new HashSet<string>(StringComparer.Ordinal);
            List<string> posA = new List<string>(), posB = new List<string>();
            // Named and indexed holes form a set, so a repeat in the original counts once.
            // Everything else ("{{", "}}", a lone brace, a hole like {-x}) is matched by count.
            foreach (string h in ha) if (IsNamed(h) || FormatIndex(h) >= 0) namedA.Add(h); else posA.Add(h);
            foreach (string h in hb)
            {
                // The translation may drop or repeat a named hole but may never add one: {cls} in
                // the translation fails if the original has only {0}.
                if (IsNamed(h) || FormatIndex(h) >= 0) { if (!namedA.Contains(h)) return false; }
                else posB.Add(h);
            }
            if (posA.Count != posB.Count) return false;
            // Sorting both lists makes the comparison order-free, so "{{ }}" against "}} {{"
            // passes.
            posA.Sort(StringComparer.Ordinal);
            posB.Sort(StringComparer.Ordinal);
            for (int i = 0; i < posA.Count; i++)
                if (!string.Equals(posA[i], posB[i], StringComparison.Ordinal)) return false;
            return true;
        }

        // Some text has to keep the same holes, not merely the same number of them: every
        // hole of the original must appear in the translation, in any order. Conditionals
        // match on their head only.
        public static bool SameTokens(string a, string b)
        {
            if (a.IndexOf('{') < 0 && a.IndexOf('}') < 0 && b.IndexOf('{') < 0 && b.IndexOf('}') < 0) return true;
            List<string> ha = Holes(a), hb = Holes(b);
            // Duplicates count here: "{0} {0}" against "{0}" fails.
            if (ha.Count != hb.Count) return false;
            for (int i = 0; i < ha.Count; i++) ha[i] = TokenHead(ha[i]);
            for (int i = 0; i < hb.Count; i++) hb[i] = TokenHead(hb[i]);
            ha.Sort(StringComparer.Ordinal);
            hb.Sort(StringComparer.Ordinal);
            for (int i = 0; i < ha.Count; i++)
                if (!string.Equals(ha[i], hb[i], StringComparison.Ordinal)) return false;
            return true;
        }

        // Only the test of a conditional identifies its hole; its branches must not be
        // required to repeat - the whole point of reordering is that they read differently.
        static string TokenHead(string hole)
        {
            int q = hole.IndexOf('?');
            // Only a ':' before the '?' marks a conditional. "{n:1?a:b}" gives the head "{n:1",
            // while "{a?b:c}" must match whole.
            if (q <= 0 || hole.IndexOf(':') <= 0 || hole.IndexOf(':') >= q) return hole;
            return hole.Substring(0, q);
        }

        static bool IsNamed(string hole)
        {
            // Only the first character after the brace is checked, so {json.x} counts as named
            // too.
            return hole.Length >= 3 && hole[0] == '{' && hole[hole.Length - 1] == '}'
                && ((hole[1] >= 'a' && hole[1] <= 'z') || (hole[1] >= 'A' && hole[1] <= 'Z'));
        }

        // A written reference to an argument: {0}, {1}, {0:F0}, {0,-4}. Returns -1 for
        // everything else - literal text, {json.x}, a named hole.
        public static int FormatIndex(string hole)
        {
            if (hole.Length < 3 || hole[0] != '{' || hole[hole.Length - 1] != '}') return -1;
            int i = 1, n = 0;
            if (!(hole[i] >= '0' && hole[i] <= '9')) return -1;
            // Past 9999 the digits count as no index, which also keeps n from overflowing.
            while (i < hole.Length - 1 && hole[i] >= '0' && hole[i] <= '9') { n = n * 10 + (hole[i] - '0'); i++; if (n > 9999) return -1; }
            // The loop stops before the closing brace, so hole[i] is always in range.
            char c = hole[i];
            if (c != '}' && c != ':' && c != ',') return -1;
            return n;
        }

        // The number that picks a plural form: {0|one|few|many} gives 0, everything else -1.
        public static int ChoiceIndex(string hole)
        {
            int bar = hole.IndexOf('|');
            if (bar < 2 || hole[hole.Length - 1] != '}') return -1;
            return FormatIndex(hole.Substring(0, bar) + "}");
        }

        public static List<string> Holes(string s)
        {
            List<string> list = new List<string>();
            int i = 0, end = s.Length;
            while (i < end)
            {
                char c = s[i];
                if (c == '{')
                {
                    // "{{" is taken before any hole, so "{{0}}" yields "{{" and "}}" but no {0}.
                    if (i + 1 < end && s[i + 1] == '{') { list.Add("{{"); i += 2; continue; }
                    int j = i + 1;
                    while (j < end && s[j] != '}' && s[j] != '{') j++;
                    if (j < end && s[j] == '}') { list.Add(s.Substring(i, j - i + 1)); i = j + 1; }
                    else { list.Add("{"); i++; }
                }
                else if (c == '}')
                {
                    if (i + 1 < end && s[i + 1] == '}') { list.Add("}}"); i += 2; }
                    else { list.Add("}"); i++; }
                }
                else i++;
            }
            return list;
        }
    }
}
