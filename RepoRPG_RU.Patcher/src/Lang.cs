using System;
using System.Collections.Generic;
using System.IO;

namespace RepoRPG_RU
{
    // *.po translations.
    //
    //   msgid   the original English text
    //   msgstr  the translation
    //
    // msgctxt selects the table:
    //   <empty>          global phrase
    //   shape            shape translations
    //   term             terms
    //   adj              adjective, four forms "m|f|n|p"
    //   noun             noun gender letter (m, f, n or p), optionally "|form"
    //   of               one word form
    //   pattern          a frame with at least one {0}-style placeholder
    //   numbers, words   comma-separated indices; words may carry a gender letter suffix
    //   names            comma-separated indices of the holes that take a game name
    //   name             a game name
    //   @NAME[#key]      scoped to one caller; #key also records a sentence key
    //   data, data:stem  data file properties
    internal sealed class Lang
    {
        public readonly Dictionary<string, string> Global =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, Dictionary<string, string>> Scoped =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // scope -> sentence key -> the English texts recorded for it
        public readonly Dictionary<string, Dictionary<string, List<string>>> Sentences =
            new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
        // scope -> texts that received two different translations inside it
        public readonly Dictionary<string, HashSet<string>> Unsafe =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Terms =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, int[]> Numbers =
            new Dictionary<string, int[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, int[]> Words =
            new Dictionary<string, int[]>(StringComparer.Ordinal);
        // grammatical form per index of a `words` entry (-1 where none was given)
        public readonly Dictionary<string, int[]> WordForms =
            new Dictionary<string, int[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, int[]> Named =
            new Dictionary<string, int[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> GameNames =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Patterns =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, Dictionary<string, string>> Data =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Shapes =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string[]> Adjectives =
            new Dictionary<string, string[]>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Nouns =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Owners =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly List<string> Problems = new List<string>();
        public readonly List<string> Files = new List<string>();
        /// <summary>
        /// Load folds in each file name and then its bytes, so renaming a .po file changes the
        /// fingerprint.
        /// </summary>
        public ulong Fingerprint = Hash.Seed;

        public int Entries;
        public int Rejected;

        // Every *.po under dir (recursively, path order). Invalid entries are dropped
        // and reported.
        public static Lang Load(string dir)
        {
            var l = new Lang();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return l;
            var files = Directory.GetFiles(dir, "*.po", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                try
                {
                    byte[] raw = File.ReadAllBytes(f);
                    l.Fingerprint = Hash.Fnv(l.Fingerprint, Path.GetFileName(f));
                    l.Fingerprint = Hash.Fnv(l.Fingerprint, raw);
                    l.Files.Add(f);
                    var entries = new List<PoEntry>();
                    // Po and Lang report into the same Problems list. Entries are added in file
                    // order, so a later file overwrites an earlier file's translation of the same
                    // id.
                    Po.Parse(System.Text.Encoding.UTF8.GetString(raw), Path.GetFileName(f), entries, l.Problems);
                    foreach (var e in entries) l.Add(e);
                }
                catch (Exception e) { l.Problems.Add(Path.GetFileName(f) + ": " + e.Message); }
            }
            return l;
        }

        private void Add(PoEntry e)
        {
            // numbers and words entries skip the placeholder check and do not count toward Entries
            // or Rejected. If none of their parts parse, they are dropped without a report.
            if (e.Ctx == "numbers" || e.Ctx == "words" || e.Ctx == "names")
            {
                var nums = new List<int>();
                var forms = new List<int>();
                bool grammarful = false;
                foreach (var part in e.Str.Split(','))
                {
                    var p = part.Trim();
                    int form = -1;
                    // The suffix index comes from "mfnpMFNP". For example, "0, 2f, 5P" gives nums
                    // [0, 2, 5] and forms [-1, 1, 7]. A lone letter is too short to be a suffix.
                    if (e.Ctx == "words" && p.Length > 1)
                    {
                        form = "mfnpMFNP".IndexOf(p[p.Length - 1]);
                        if (form >= 0) p = p.Substring(0, p.Length - 1);
                    }
                    int n;
                    // Non-numeric and negative parts are skipped for both lists, which keeps forms
                    // aligned with nums.
                    if (int.TryParse(p, out n) && n >= 0)
                    {
                        nums.Add(n);
                        forms.Add(form);
                        if (form >= 0) grammarful = true;
                    }
                }
                if (nums.Count > 0)
                {
                    (e.Ctx == "numbers" ? Numbers : e.Ctx == "names" ? Named : Words)[e.Id] = nums.ToArray();
                    if (grammarful) WordForms[e.Id] = forms.ToArray();
                }
                return;
            }

            // The translation must keep every placeholder of the original: tokens for the
            // `data` / `data:stem` contexts, {holes} for everything else.
            bool tokens = e.Ctx != null && (e.Ctx == "data" || e.Ctx.StartsWith("data:", StringComparison.Ordinal));
            // This check runs before the context is looked at, so an entry with an unknown context
            // is checked here first.
            if (tokens ? !Fmt.SameTokens(e.Id, e.Str) : !Fmt.SameHoles(e.Id, e.Str))
            {
                Rejected++;
                Problems.Add(e.File + ":" + e.Line + ": {placeholders} differ from the original, entry ignored");
                return;
            }
            // Entries is counted here, and every later rejection takes it back.
            Entries++;

            if (e.Ctx == "shape")
            {
                Shapes[e.Id] = e.Str;
                return;
            }

            if (e.Ctx == null)
            {
                Global[e.Id] = e.Str;
                return;
            }

            if (e.Ctx == "term")
            {
                Terms[e.Id] = e.Str;
                return;
            }

            if (e.Ctx == "name")
            {
                GameNames[e.Id] = e.Str;
                return;
            }

            if (e.Ctx == "adj" || e.Ctx == "noun" || e.Ctx == "of")
            {
                // "m|f|n|p" adjective rows, a gender letter (optionally "|form") per noun,
                // a single form for "of"; anything else is kept out.
                var bits = e.Str.Split('|');
                // An empty id or any empty form rejects the entry. For a noun, only a lowercase
                // gender letter is accepted, optionally followed by "|form".
                bool shaped = e.Id.Trim().Length > 0;
                foreach (var b in bits) if (b.Trim().Length == 0) shaped = false;
                if (e.Ctx == "adj") shaped = shaped && bits.Length == 4;
                else if (e.Ctx == "noun") shaped = shaped && bits.Length <= 2 && bits[0].Length == 1
                    && "mfnp".IndexOf(bits[0][0]) >= 0;
                else shaped = shaped && bits.Length == 1;
                if (!shaped)
                {
                    Entries--; Rejected++;
                    Problems.Add(e.File + ":" + e.Line + ": " + (e.Ctx == "adj"
                        ? "an adjective needs four forms (m|f|n|p)" : e.Ctx == "noun"
                        ? "a noun needs its gender (m, f, n or p)" : "one word form expected") + ", entry ignored");
                    return;
                }
                if (e.Ctx == "adj") Adjectives[e.Id] = bits;
                else if (e.Ctx == "noun") Nouns[e.Id] = e.Str;
                else Owners[e.Id] = e.Str;
                return;
            }

            if (e.Ctx == "pattern")
            {
                // A pattern must carry at least one placeholder the caller's argument fills.
                bool carries = false;
                foreach (var h in Fmt.Holes(e.Id)) if (Fmt.FormatIndex(h) >= 0) carries = true;
                if (!carries)
                {
                    Entries--; Rejected++;
                    Problems.Add(e.File + ":" + e.Line + ": a pattern needs at least one {0} placeholder, entry ignored");
                    return;
                }
                Patterns[e.Id] = e.Str;
                return;
            }

            // Ctx is non-empty here, because Po turns an empty msgctxt into null and null was
            // handled above.
            if (e.Ctx[0] == '@')
            {
                string spec = e.Ctx.Substring(1).Trim();
                // For example, "@Ui#greet" gives scope Ui and sentence key greet. The text is
                // recorded before the conflict check below, so a conflicting entry is still listed
                // under its key.
                int key = spec.LastIndexOf('#');
                if (key > 0)
                {
                    // Every English text given for a sentence key is recorded.
                    string skey = spec.Substring(key + 1).Trim();
                    spec = spec.Substring(0, key).Trim();
                    Dictionary<string, List<string>> byKey;
                    if (!Sentences.TryGetValue(spec, out byKey))
                    {
                        byKey = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                        Sentences[spec] = byKey;
                    }
                    List<string> alt;
                    if (!byKey.TryGetValue(skey, out alt)) { alt = new List<string>(); byKey[skey] = alt; }
                    alt.Add(e.Id);
                }
                Dictionary<string, string> prev;
                string was;
                // Only a differing translation of the same id in the same scope counts. The first
                // translation stays in Scoped. The conflicting entry is reported but keeps its
                // Entries count.
                if (Scoped.TryGetValue(spec, out prev) && prev.TryGetValue(e.Id, out was)
                    && !string.Equals(was, e.Str, StringComparison.Ordinal))
                {
                    // The same English text translated two ways inside the same scope:
                    // remembered as unsafe and reported.
                    HashSet<string> two;
                    if (!Unsafe.TryGetValue(spec, out two))
                    {
                        two = new HashSet<string>(StringComparer.Ordinal);
                        Unsafe[spec] = two;
                    }
                    two.Add(e.Id);
                    Problems.Add(e.File + ":" + e.Line + ": two different translations of one text inside "
                        + spec + ", it stays untouched in the code");
                    return;
                }
                Put(Scoped, spec, e);
                return;
            }

            if (e.Ctx == "data")
            {
                // Plain "data" entries go under the empty stem.
                Put(Data, "", e);
                return;
            }

            if (e.Ctx.StartsWith("data:", StringComparison.Ordinal))
            {
                // "data:" with no stem ends up under the empty stem as well.
                Put(Data, e.Ctx.Substring(5).Trim(), e);
                return;
            }

            // Unknown context: dropped and reported.
            Entries--; Rejected++;
            Problems.Add(e.File + ":" + e.Line + ": unknown msgctxt \"" + e.Ctx + "\", entry ignored");
        }

        private static void Put(Dictionary<string, Dictionary<string, string>> table, string key, PoEntry e)
        {
            Dictionary<string, string> inner;
            if (!table.TryGetValue(key, out inner))
            {
                inner = new Dictionary<string, string>(StringComparer.Ordinal);
                table[key] = inner;
            }
            // An existing id is overwritten, so the last file in sorted order wins.
            inner[e.Id] = e.Str;
        }
    }
}
