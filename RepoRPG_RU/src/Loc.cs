/*
 * Translates game strings through static tables that Init loads once: T returns an exact match
 * from the table, and otherwise calls Slow, which remembers each line's result and gets it from
 * Derive. Derive tries exact and other-case keys, noun phrases built word by word, and number
 * shapes. It then calls Compose, which tries patterns with holes and, failing those, splits the
 * line at blanks, tags, line breaks, quotes, separators, sentences, brackets and decoration,
 * sending each piece back through Sub at a greater depth. A depth limit and a per-thread step
 * budget stop this recursion; a piece cut by the budget is flagged, and its caller drops the whole
 * split rather than leave English in place. Load fills every table in locals and assigns them to
 * the static fields only at its end, and Init sets ready after that. When logging is on, lines
 * still in English are queued under Gate and appended to a file at most every three seconds and
 * again at process exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace RepoRPG_RU
{
    /// <summary>
    /// Looks a game string up in the loaded tables.
    /// 
    /// Exact strings take one dictionary lookup. Patterns with holes are bucketed by the first
    /// and last two letters of their fixed text, so only a few of them are tried for a line.
    /// A line that is not known is taken apart - at tags, separators, sentences and brackets -
    /// and its pieces are translated on their own.
    /// </summary>
    public static class Loc
    {
        // Loaded on first use.
        private static readonly object Gate = new object();
        /// <summary>
        /// Set only after Load has returned or failed; volatile so the check outside the lock in T
        /// and Init reads the current value.
        /// </summary>
        private static volatile bool ready;

        /// <summary>
        /// False when no tables are loaded, or after working out a line failed; then only exact
        /// lines are translated.
        /// </summary>
        private static bool fallbacks;

        /// <summary>
        /// Starts empty so Count and T work before loading; Load replaces it with the merged table,
        /// where a key in both Terms and Global takes the Terms value.
        /// </summary>
        private static Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The shortest and longest key length. T skips the dictionary for a line outside this
        /// range; the start values make the range empty, so nothing matches until Load sets them.
        /// </summary>
        private static int minLength = int.MaxValue;
        private static int maxLength = -1;

        // Every key by its upper-case form, so a line written in another case still finds its translation.
        private static Dictionary<string, CaseEntry> upper;

        // Patterns bucketed by the first or last two letters of their fixed text; the rest are tried one by one.
        private static Dictionary<string, Pattern[]> byHead;
        /// <summary>
        /// Patterns whose first fixed text is shorter than two characters, keyed by the last two
        /// characters of their last fixed text.
        /// </summary>
        private static Dictionary<string, Pattern[]> byTail;
        /// <summary>
        /// Patterns whose first and last fixed text are both shorter than two characters, so they
        /// fit in neither bucket.
        /// </summary>
        private static Pattern[] loose;

        // Upper-case copies of the patterns, for lines drawn in capitals.
        private static Dictionary<string, Pattern[]> loudHead;
        /// <summary>
        /// Filled from Pattern.Shout, which only yields a copy when upper-casing changes some fixed
        /// text.
        /// </summary>
        private static Dictionary<string, Pattern[]> loudTail;
        /// <summary>
        /// Null until Load has run; Compose checks it before using any of the three upper-case
        /// tables.
        /// </summary>
        private static Pattern[] loudLoose;

        /// <summary>
        /// Line-start phrases (keys ending in a space), longest key first, so Edge takes the
        /// longest one that fits.
        /// </summary>
        private static KeyValuePair<string, string>[] prefixes = new KeyValuePair<string, string>[0];
        /// <summary>
        /// Line-end phrases (keys starting with a space or a comma), in the same longest-first
        /// order.
        /// </summary>
        private static KeyValuePair<string, string>[] suffixes = new KeyValuePair<string, string>[0];

        // Nouns with their gender, the adjectives that agree with them and the "of the ..." owners,
        // so a name such as "Old mana charm" is built word by word.
        private static Dictionary<string, Thing> things;
        /// <summary>
        /// Owner names keyed by their upper-case form, as Parse finds them after " OF THE ".
        /// </summary>
        private static Dictionary<string, string> owners;
        /// <summary>
        /// Keyed by the trimmed upper-case name, as GameName looks it up.
        /// </summary>
        private static Dictionary<string, string> gameNames;
        /// <summary>
        /// Kind words keyed by their upper-case form; each array is read at a noun's gender index.
        /// </summary>
        private static Dictionary<string, string[]> kinds;
        /// <summary>
        /// Keys have one NumberMark for each number hole; values are translations with format
        /// holes, as Shape fills them.
        /// </summary>
        private static Dictionary<string, string> shapes;

        // Lines worked out once, and whatever answer they got.
        private static Dictionary<string, string> memo;
        /// <summary>
        /// Slow clears the whole memo at this size; Sub just stops adding to it.
        /// </summary>
        private const int MemoLimit = 6000;

        // Untranslated lines written to a file for the translators.
        private static bool logging;
        /// <summary>
        /// Zeroed forms of lines already logged or read back from the file, so lines that differ
        /// only in digits are written once.
        /// </summary>
        private static HashSet<string> seen;
        private static List<string> pending;
        private static string logPath;
        /// <summary>
        /// TickCount value from which Note may write again; it is compared by subtraction, so the
        /// counter wrapping round does not stop writing.
        /// </summary>
        private static int nextFlush;
        /// <summary>
        /// Note stops adding once seen holds this many entries, including those read back from an
        /// existing file.
        /// </summary>
        private const int MaxLogged = 4000;

        /// <summary>
        /// Derive gives up on a piece at this depth of splitting.
        /// </summary>
        private const int MaxDepth = 6;
        /// <summary>
        /// Most calls of Derive that reach the splitting stage for one line from Slow; each give-up
        /// increments cuts.
        /// </summary>
        private const int MaxSteps = 4000;

        /// <summary>
        /// Per-thread count of give-ups. It is never reset; callers compare it before and after a
        /// call to tell a budget cut from a line the tables do not know.
        /// </summary>
        [ThreadStatic]
        private static int cuts;

        /// <summary>
        /// Reset by Slow for each line, so the budget covers one whole line with all its pieces.
        /// </summary>
        [ThreadStatic]
        private static int steps;

        // Lines built from a fixed shape and numbers - "ACHIEVEMENT UNLOCKED (6 OF 18)" differs
        // only in the counters, so no string table could hold it.
        private const char NumberMark = '\u0001';

        /// <summary>
        /// Per-thread scratch lists for Stretch, which clears them on entry; one entry per Latin
        /// run found.
        /// </summary>
        [ThreadStatic]
        private static List<int> runStart;

        [ThreadStatic]
        private static List<int> runEnd;

        [ThreadStatic]
        private static List<string> runText;

        /// <summary>
        /// At most four kind words in front of a noun; Kinds stops there, and Built and Gender size
        /// their arrays to match.
        /// </summary>
        private const int MaxKinds = 4;

        // How Parts treats the pieces between its separators.
        private const int Lines = 0;
        /// <summary>
        /// Cells lets some unknown pieces that do not look like names through, as long as known
        /// pieces are at least as many, and tries a piece after a noun as a kind word agreed with
        /// it.
        /// </summary>
        private const int Cells = 1;
        /// <summary>
        /// Phrase drops the split at the first unknown piece that does not look like a name.
        /// </summary>
        private const int Phrase = 2;
        /// <summary>
        /// Label splits only at the first separator, and the text before it must be known.
        /// </summary>
        private const int Label = 3;

        /// <summary>
        /// How many translations are loaded.
        /// </summary>
        public static int Count { get { Init(); return map.Count; } }

        /// <summary>
        /// Picks the font for a menu setting.
        /// </summary>
        /// <returns>The font, or null when none could be picked.</returns>
        public static object MenuFont(string setting)
        {
            // Any exception from Fonts.Pick is caught and reported as null.
            try { return Fonts.Pick(setting); } catch { return null; }
        }

        /// <summary>
        /// Translates a game string.
        /// 
        /// If nothing is known, the text can still have a translated piece in it - a sentence
        /// with a colour tag inside, or a name at its start. Only the missing part is worked
        /// out; a line nothing is known about is given back unchanged.
        /// </summary>
        public static string T(string text)
        {
            // Null and empty strings come back as given, before any loading.
            if (text == null)
            {
                return null;
            }

            int length = text.Length;
            if (length == 0)
            {
                return text;
            }

            // The check outside the lock keeps the every-frame path free of locking once loading
            // is done.
            if (!ready)
            {
                Init();
            }

            string result;

            // An exact line the file knows is returned straight from the table.
            if (length >= minLength && length <= maxLength && map.TryGetValue(text, out result))
            {
                return result;
            }

            // Before loading, with an empty table, or after a failure in Slow, only exact lines
            // are translated.
            if (!fallbacks)
            {
                return text;
            }

            try
            {
                return Slow(text);
            }
            catch
            {
                // An exception while working out a line turns off all fallbacks for the rest of
                // the run; from then on only exact lookups are done, and this line comes back
                // unchanged.
                fallbacks = false;
                return text;
            }
        }

        // --- Decomposing text that is not written out in the file ------------------

        private static string Slow(string text)
        {
            // A line with no Latin letter has nothing to translate, and is neither remembered nor
            // logged.
            if (!HasLatin(text))
            {
                return text;
            }

            // The game asks for the same lines every frame, so each one is worked out once.
            string known;
            lock (Gate)
            {
                if (memo.TryGetValue(text, out known))
                {
                    // A null kept in the memo means the line was worked out and nothing was found,
                    // so it is not derived again.
                    return known ?? text;
                }
            }

            steps = 0;
            // Derive runs outside Gate; only the reads and writes of the memo and the log are
            // locked.
            known = Derive(text, 0);

            lock (Gate)
            {
                // At the limit the whole memo is dropped, not trimmed, and filling starts again
                // with this line.
                if (memo.Count >= MemoLimit)
                {
                    memo.Clear();
                }

                memo[text] = known;

                // An unknown line is noted when it looks English, or with a leading "~" when it
                // already holds Russian with an English word left in it; a result that still holds
                // such a word is noted with the result after "=>".
                if (logging)
                {
                    if (known == null)
                    {
                        Note(LooksEnglish(text) ? text : (Leftover(text) ? "~ " + text : null));
                    }
                    else if (Leftover(known))
                    {
                        Note("~ " + text + "  =>  " + known);
                    }
                }
            }

            return known ?? text;
        }

        // A piece inside a line, remembered like a whole line unless the step budget cut it short.
        private static string Sub(string text, int depth)
        {
            // Pieces shorter than two characters or without Latin letters come back as null, which
            // callers treat as text to keep as it is or to check as a name.
            if (text.Length < 2 || !HasLatin(text))
            {
                return null;
            }

            string known;
            lock (Gate)
            {
                // The memo is shared with Slow, so a whole line and a piece with the same text get
                // the same answer.
                if (memo.TryGetValue(text, out known))
                {
                    return known;
                }
            }

            // If Derive returns null and cuts has grown since this point, the piece was cut by the
            // budget rather than unknown.
            int budget = cuts;
            known = Derive(text, depth);

            // An answer cut short by the budget is not kept.
            if (known == null && cuts != budget)
            {
                return null;
            }

            lock (Gate)
            {
                // Unlike Slow, a full memo is not cleared here; the piece is just not stored.
                if (memo.Count < MemoLimit)
                {
                    memo[text] = known;
                }
            }

            return known;
        }

        // Like Sub, but flags a piece that was given up on because of the budget.
        private static string Piece(string text, int depth, ref bool unknown)
        {
            // Sub returns null both when a piece is unknown and when the budget cut it; the change
            // in cuts sets unknown, and callers then drop their whole split instead of keeping
            // English.
            int before = cuts;
            string known = Sub(text, depth + 1);
            if (known == null && cuts != before)
            {
                unknown = true;   // hit the budget, not the file
            }

            return known;
        }

        private static string Exact(string text)
        {
            string known;
            // An ordinal exact match first; ByCase then tries the key in another case, for keys of
            // at most 120 characters without holes.
            if (map.TryGetValue(text, out known))
            {
                return known;
            }

            // The same key written in another case.
            return ByCase(text);
        }

        private static string Derive(string text, int depth)
        {
            // The lookups that need no splitting come before the depth and step check, so a piece
            // known outright is still found at the depth limit.
            string known = Exact(text);
            if (known != null)
            {
                return known;
            }

            // A known thing with words around it, built word by word: "Old mana charm".
            if (things != null && (known = Built(text)) != null)
            {
                return known;
            }

            // A line of a known shape that differs only in its numbers - "ACHIEVEMENT UNLOCKED (6 OF 18)".
            if (shapes != null && (known = Shape(text)) != null)
            {
                return known;
            }

            // Only lines that need splitting spend the budget: at depth six, or past 4000 such
            // steps for one line, the piece is given up and cuts records it.
            if (depth >= MaxDepth || ++steps > MaxSteps)
            {
                cuts++;
                return null;
            }

            known = Compose(text, depth);
            if (known != null && HasLatin(known))
            {
                // Still some English in it: names inside the translated text are tried one by one.
                known = Islands(known, depth) ?? known;
            }
            return known;
        }

        private static string GameName(string name)
        {
            // Names of 2 to 40 characters with a Latin letter are looked up by their upper-case
            // form; a name written in capitals gets its translation in capitals.
            if (gameNames == null || name.Length < 2 || name.Length > 40 || !HasLatin(name))
            {
                return null;
            }
            string known;
            if (!gameNames.TryGetValue(name.ToUpperInvariant(), out known))
            {
                return null;
            }
            return Shouted(name) ? Upper(known) : known;
        }

        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        // Groups of three attach with a no-break space; a comma or point separates only the fraction, and only with a digit after it.
        private static int NumberEnd(string s, int i)
        {
            int n = s.Length;
            while (i < n && IsDigit(s[i])) { i++; }
            while (i + 3 < n && (s[i] == '\u00A0' || s[i] == '\u202F') && IsDigit(s[i + 1]) && IsDigit(s[i + 2]) && IsDigit(s[i + 3])) { i += 4; }
            if (i + 1 < n && (s[i] == '.' || s[i] == ',') && IsDigit(s[i + 1])) { i += 2; while (i < n && IsDigit(s[i])) { i++; } }
            return i;
        }

        private static string Shape(string text)
        {
            int n = text.Length;
            { int i = 0; while (i < n && !IsDigit(text[i])) { i++; } if (i == n) { return null; } }
            var shape = new StringBuilder(n);
            var found = new List<string>(4);
            int gap = 0, at = 0;
            // Each number becomes one NumberMark in the key, and its text is kept in order; e.g.
            // "ACHIEVEMENT UNLOCKED (6 OF 18)" gives a key with two marks and the values "6" and
            // "18".
            while (at < n)
            {
                if (!IsDigit(text[at])) { at++; continue; }
                int end = NumberEnd(text, at);
                shape.Append(text, gap, at - gap).Append(NumberMark);
                found.Add(text.Substring(at, end - at));
                gap = at = end;
            }
            shape.Append(text, gap, n - gap);
            string template;
            if (!shapes.TryGetValue(shape.ToString(), out template)) { return null; }

            // Each hole of the translation takes the number found at its index.
            var sb = new StringBuilder(template.Length + 16);
            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                if (c == '{')
                {
                    int j = template.IndexOf('}', i);
                    int index = j < 0 ? -1 : Fmt.FormatIndex(template.Substring(i, j - i + 1));
                    // An unclosed brace, a hole Fmt.FormatIndex rejects, or an index beyond the
                    // numbers found makes the whole shape fail rather than print a partial line.
                    if (index < 0 || index >= found.Count) { return null; }
                    sb.Append(found[index]);
                    i = j;
                }
                else { sb.Append(c); }
            }
            return sb.ToString();
        }

        private static string Compose(string text, int depth)
        {
            string outer;

            // A built name followed by a stop: "Old mana charm."
            if (things != null && text.Length > 3)
            {
                // Only when the character before the stop is a Latin letter, so "Charm)." or
                // "Charm.." is left to later steps.
                char end = text[text.Length - 1];
                if ((end == '?' || end == '!' || end == '.' || end == ':') && IsLatinLetter(text[text.Length - 2])
                    && (outer = Built(text.Substring(0, text.Length - 1))) != null)
                {
                    return outer + end;
                }
            }

            // Patterns first, while the line is still whole.
            if (text.Length >= 2)
            {
                // Patterns are tried by the line's first two characters, then its last two, then
                // the unbucketed ones. Each pattern sits in one bucket, and Apply checks the same
                // start and end, so no pattern that could match is missed; within a bucket the
                // ones with the most fixed text come first.
                Pattern[] bucket;
                if (byHead.TryGetValue(text.Substring(0, 2), out bucket) && (outer = Try(bucket, text, depth)) != null) { return outer; }
                if (byTail.TryGetValue(text.Substring(text.Length - 2), out bucket) && (outer = Try(bucket, text, depth)) != null) { return outer; }
                if (loose.Length != 0 && (outer = Try(loose, text, depth)) != null) { return outer; }

                // Lines drawn in capitals are matched against the upper-case patterns.
                if (loudLoose != null && Shouted(text))
                {
                    // A line in capitals is tried again against the upper-case copies of the
                    // patterns, whose holes still take the values as written.
                    if (loudHead.TryGetValue(text.Substring(0, 2), out bucket) && (outer = Try(bucket, text, depth)) != null) { return outer; }
                    if (loudTail.TryGetValue(text.Substring(text.Length - 2), out bucket) && (outer = Try(bucket, text, depth)) != null) { return outer; }
                    if (loudLoose.Length != 0 && (outer = Try(loudLoose, text, depth)) != null) { return outer; }
                }
            }

            // Blanks around the line are trimmed, the inside of two characters or more is derived
            // on its own, and the blanks are put back; e.g. "  Fire Bolt\n" is looked up as "Fire
            // Bolt".
            int start = 0, stop = text.Length;
            while (start < stop && IsBlank(text[start])) { start++; }
            while (stop > start && IsBlank(text[stop - 1])) { stop--; }
            string middle;
            if (stop > start + 1 && (start > 0 || stop < text.Length) && (middle = Sub(text.Substring(start, stop - start), depth + 1)) != null)
            {
                return text.Substring(0, start) + middle + text.Substring(stop);
            }

            // Opening tags at the front and closing tags at the back are taken off.
            int bodyStart = 0, bodyEnd = text.Length, shellStart = -1, shellEnd = -1;
            // Leading opening tags of at most 40 characters are skipped; shellStart is the end of
            // the first one.
            while (bodyStart < bodyEnd && text[bodyStart] == '<')
            {
                int cut = text.IndexOf('>', bodyStart);
                if (cut < 0 || cut - bodyStart > 40 || text[bodyStart + 1] == '/') { break; }
                bodyStart = cut + 1;
                if (shellStart < 0) { shellStart = bodyStart; }
            }
            // Trailing closing tags likewise, from the back; shellEnd is the start of the last
            // one, so shellStart to shellEnd is the text inside the outermost pair.
            while (bodyEnd > bodyStart && text[bodyEnd - 1] == '>')
            {
                int cut = text.LastIndexOf('<', bodyEnd - 1);
                if (cut < bodyStart || bodyEnd - cut > 40 || cut + 1 >= bodyEnd || text[cut + 1] != '/') { break; }
                bodyEnd = cut;
                if (shellEnd < 0) { shellEnd = bodyEnd; }
            }
            // With nested tags, the text inside the outermost pair, inner tags included, is tried
            // as an exact key first; e.g. "<b><i>Fire</i></b>" looks up "<i>Fire</i>".
            if (shellStart > 0 && shellEnd > 0 && (shellStart < bodyStart || shellEnd > bodyEnd) && shellEnd > shellStart)
            {
                string owned = Exact(text.Substring(shellStart, shellEnd - shellStart));
                if (owned != null) { return text.Substring(0, shellStart) + owned + text.Substring(shellEnd); }
            }
            // Otherwise the bare text inside all the outer tags is derived, and the tags go back
            // around the result.
            if ((bodyStart > 0 || bodyEnd < text.Length) && bodyEnd > bodyStart
                    && (middle = Sub(text.Substring(bodyStart, bodyEnd - bodyStart), depth + 1)) != null)
            {
                return text.Substring(0, bodyStart) + middle + text.Substring(bodyEnd);
            }

            // Line breaks come first among the separators, in Lines mode: unknown lines stay as
            // they are, but at least one line must be known.
            if ((outer = Parts(text, "\n", Lines, depth)) != null)
            {
                return outer;
            }

            // A quotation at the end, possibly after a speaker and followed by closing tags, with
            // its marks turned into guillemets.
            if ((outer = Quoted(text, depth)) != null)
            {
                return outer;
            }

            // A known phrase at the start or end of the line.
            if ((outer = Edge(text, depth)) != null)
            {
                return outer;
            }

            // The text between tags, piece by piece.
            if ((outer = Runs(text, depth)) != null)
            {
                return outer;
            }

            // Cells of a line: "Sixth  ·  Temple", "Reset for the day  |  Lose all remaining charges".
            if ((outer = Parts(text, "  ·  ", Cells, depth)) != null) { return outer; }
            // The wide "  ·  " comes before " · ", so "A  ·  B" is not cut into "A " and " B" with
            // blanks left on the pieces.
            if ((outer = Parts(text, " · ", Cells, depth)) != null) { return outer; }
            if ((outer = Parts(text, " | ", Cells, depth)) != null) { return outer; }
            if ((outer = Parts(text, "   ", Cells, depth)) != null) { return outer; }

            // Several sentences, each looked up on its own.
            if ((outer = Sentences(text, depth)) != null) { return outer; }

            // Names used together keep their separator: "Potion + Pot", "Spring – Summer".
            if ((outer = Parts(text, " + ", Phrase, depth)) != null) { return outer; }
            if ((outer = Parts(text, " – ", Phrase, depth)) != null) { return outer; }
            if ((outer = Parts(text, " - ", Phrase, depth)) != null)
            {
                return outer;
            }

            // "Title: description" pieces, each looked up on its own.
            if ((outer = Parts(text, ": ", Label, depth)) != null) { return outer; }
            // Commas are tried last among separators, by the Phrase rule: "Fire, Ice" splits only
            // if each side is known or looks like a name.
            if ((outer = Parts(text, ", ", Phrase, depth)) != null) { return outer; }

            // A bracket at the end - "MANA POTION (HAND SIZE: 3)" - with each side translated on its own.
            if ((outer = Bracket(text, depth)) != null) { return outer; }

            if ((outer = Peel(text, depth)) != null)
            {
                return outer;
            }

            // Near the end: a trailing count after known words, then English names inside text
            // that already holds Russian.
            if ((outer = Counted(text)) != null)
            {
                return outer;
            }

            // Islands only works on text that already holds Cyrillic, so a wholly English unknown
            // line ends here as null.
            return Islands(text, depth);
        }

        // The inside of a bracket that names a kind of the thing in front of it, agreed with that thing's gender.
        private static string Agreed(string outer, string inner, int depth, ref bool unknown)
        {
            if (things == null) { return null; }

            // Only the part before the first ", " is the kind word; e.g. "Rare, +2" gives the kind
            // "Rare" and the tail "+2".
            int comma = inner.IndexOf(", ", StringComparison.Ordinal);
            string head = comma < 0 ? inner : inner.Substring(0, comma);
            string[] word;

            if (head.Length > 24 || !kinds.TryGetValue(head.ToUpperInvariant(), out word))
            {
                return null;
            }

            // A word in capitals is left to the other lookups.
            if (string.Equals(head, head.ToUpperInvariant(), StringComparison.Ordinal))
            {
                return null;
            }

            // The gender comes from the trailing Latin words in front of the bracket.
            int end = outer.Length;
            // Walks back over letters, spaces, apostrophes and hyphens, then forward past spaces;
            // e.g. outer "<b>Iron Sword" gives "Iron Sword", whose parsed noun sets the gender.
            while (end > 0 && (IsLatinLetter(outer[end - 1]) || outer[end - 1] == ' ' || outer[end - 1] == '\'' || outer[end - 1] == '-')) { end--; }
            while (end < outer.Length && outer[end] == ' ') { end++; }
            if (end >= outer.Length) { return null; }
            int gender = Gender(outer.Substring(end));
            // With no known noun there is no gender to agree with, so the bracket is left to the
            // plain lookup.
            if (gender < 0) { return null; }

            // The kind word is written with a small first letter inside the bracket, unless
            // LowerFirst sees an abbreviation.
            string first = LowerFirst(word[gender]);
            if (comma < 0) { return first; }

            // What follows the comma is translated on its own.
            string right = inner.Substring(comma + 2);
            // A tail cut by the budget, or a tail in English that does not look like a name, drops
            // the agreement; a name-like tail is kept in English.
            string value = Piece(right, depth, ref unknown);
            if (value == null)
            {
                if (unknown) { return null; }
                else if (HasLatin(right) && !NameLike(right, false)) { return null; }
            }
            return first + ", " + (value ?? right);
        }

        // "Damage Up (+4 Damage)", "Main Healing Effect (45 HP)": both sides of a closing bracket, each on its own.
        private static string Bracket(string text, int depth)
        {
            int n = text.Length;
            // Needs at least a word, a space and a bracket with something in it.
            if (n < 6) { return null; }

            char last = text[n - 1];
            char open = last == ')' ? '(' : (last == ']' ? '[' : '\0');
            if (open == '\0') { return null; }

            // The opening bracket that matches the last one.
            int nesting = 0, at = -1;
            // Scans back counting brackets of the closing kind, so "Axe (Iron (Old))" pairs the
            // last ')' with the first '('.
            for (int k = n - 1; k >= 0; k--)
            {
                char ch = text[k];
                if (ch == last) { nesting++; }
                else if (ch == open && --nesting == 0) { at = k; break; }
            }
            // The bracket must follow a space, not stand at the start of the line, and hold at
            // least one character.
            if (at < 2 || text[at - 1] != ' ' || at + 1 >= n - 1) { return null; }

            string left = text.Substring(0, at - 1);
            string right = text.Substring(at + 1, n - at - 2);

            bool unknown = false;
            string outer = Piece(left, depth, ref unknown);
            // Only round brackets are tried as a kind word agreed with the name in front;
            // otherwise, or when that fails, the inside is translated like any piece.
            string inner = open == '(' ? Agreed(left, right, depth, ref unknown) : null;
            if (inner == null) { inner = Piece(right, depth, ref unknown); }
            if (unknown || outer == null && inner == null) { return null; }  // best stopped at a wall, not decided against it

            // A side left in English must look like a name.
            if (outer == null && HasLatin(left) && !NameLike(left, false)) { return null; }
            if (inner == null && HasLatin(right) && !NameLike(right, false)) { return null; }

            // Both sides keep the single space and the same bracket characters; e.g. "Damage Up
            // (+4 Damage)" with both sides known gives the two translations in the same frame.
            return (outer ?? left) + " " + open + (inner ?? right) + last;
        }

        // A quotation, possibly with the speaker in front and colour tags around it; the quotation
        // marks become guillemets.
        private static string Quoted(string text, int depth)
        {
            // Walks back from the end over blanks and short tags to the closing quote; any other
            // character means the line does not end in a quotation.
            int close = text.Length - 1;
            while (close > 0 && text[close] != '"')
            {
                char c = text[close];
                if (IsBlank(c))
                {
                    close--;
                    continue;
                }

                if (c != '>')
                {
                    return null;
                }

                int cut = text.LastIndexOf('<', close);
                if (cut < 0 || close - cut > 40)
                {
                    return null;
                }

                close = cut - 1;
            }

            if (close <= 0)
            {
                return null;
            }

            // The first '"' in the line opens the quote, and at least two characters must lie
            // between the quotes.
            int open = text.IndexOf('"');
            if (open >= close - 2)
            {
                return null;
            }

            {
                bool unknown = false;
                // The quotation itself must translate; nothing is kept in English inside the
                // guillemets.
                string middle = Piece(text.Substring(open + 1, close - open - 1), depth, ref unknown);
                if (middle == null)
                {
                    return null;
                }

                // lead walks back from the opening quote over blanks and opening tags; e.g.
                // "Guard: <i>\"Halt\"</i>" translates "Guard:" and keeps " <i>" between it and the
                // quote.
                int lead = open;
                while (lead > 0)
                {
                    char c = text[lead - 1];
                    if (IsBlank(c))
                    {
                        lead--;
                        continue;
                    }

                    if (c != '>')
                    {
                        break;
                    }

                    int cut = text.LastIndexOf('<', lead - 1);
                    if (cut < 0 || lead - cut > 41 || cut + 1 >= lead || text[cut + 1] == '/')
                    {
                        break;
                    }

                    lead = cut;
                }

                string before = text.Substring(0, lead);
                string owner = null;
                // Text before the quote that holds Latin letters must translate, or look like a
                // name without a budget cut; otherwise the line is left to other splits.
                if (before.Length > 0 && HasLatin(before))
                {
                    owner = Piece(before, depth, ref unknown);
                    if (unknown || owner == null && !NameLike(before, false))
                    {
                        return null;
                    }
                }

                return (owner ?? before) + text.Substring(lead, open - lead) + "\u00AB" + middle + "\u00BB" + text.Substring(close + 1);
            }
        }

        // A count printed after the words - "300 Total", "LEVEL 5", "x14", "10.34%", "+5%".
        private static string Counted(string text)
        {
            // The count is the text after the last space, at most eleven characters: digits, an x
            // or × at its start, points, commas, signs, slashes, percent and no-break spaces.
            int cut = text.LastIndexOf(' ');
            if (cut < 2 || cut == text.Length - 1 || text.Length - cut > 12)
            {
                return null;
            }

            bool digit = false;
            for (int i = cut + 1; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= '0' && c <= '9') { digit = true; continue; }
                if (i == cut + 1 && (c == 'x' || c == '×')) { continue; }
                if (c != '.' && c != ',' && c != '%' && c != '+' && c != '-' && c != '/' && c != '\u00A0') { return null; }
            }
            if (!digit)
            {
                return null;
            }

            // Extra spaces in front of the count stay with it; e.g. "Level  5" looks up "Level"
            // and keeps "  5".
            while (cut > 2 && text[cut - 1] == ' ')
            {
                cut--;   // "Total : 300"
            }

            // The words must be a known or a built name; nothing else is tried for them.
            string head = Named(text.Substring(0, cut));
            return head == null ? null : head + text.Substring(cut);
        }

        // English names left inside a partly translated line, looked for between line breaks and tags.
        private static string Islands(string text, int depth)
        {
            // Only text that already holds Cyrillic, that is a partly translated line, is
            // searched.
            if (!HasCyrillic(text))
            {
                return null;
            }

            StringBuilder sb = null;
            int copied = 0, pos = 0, length = text.Length;

            // The text is cut into stretches at line breaks and short tags; each is handed to
            // Stretch with a flag for whether it holds Cyrillic, and Stretch writes its
            // replacements into sb.
            while (pos < length)
            {
                int cut = pos;
                bool words = false;
                while (cut < length)
                {
                    char c = text[cut];
                    if (c == '\n')
                    {
                        break;
                    }

                    if (c == '<')
                    {
                        int close = text.IndexOf('>', cut);
                        if (close > cut && close - cut <= 40)
                        {
                            break;
                        }
                    }

                    if (c >= '\u0400' && c <= '\u04FF')
                    {
                        words = true;
                    }

                    cut++;
                }

                Stretch(text, pos, cut, words, depth, ref sb, ref copied);
                if (cut >= length)
                {
                    break;
                }

                // Skips past the break or the whole tag, so text inside a tag is never searched
                // for names.
                pos = text[cut] == '\n' ? cut + 1 : text.IndexOf('>', cut) + 1;
            }

            // Null when no stretch replaced anything; otherwise the text after the last
            // replacement is copied on.
            if (sb == null) { return null; }
            sb.Append(text, copied, length - copied);
            return sb.ToString();
        }

        // Runs of Latin words in one stretch of text, each replaced by its translation; in a stretch with
        // Russian in it, a run that is not known is left when it looks like a name.
        private static void Stretch(string text, int from, int to, bool russian, int depth, ref StringBuilder sb, ref int copied)
        {
            // The three lists hold one entry per Latin run: its start, its end and its translation
            // or null.
            var starts = runStart ?? (runStart = new List<int>(8));
            var ends = runEnd ?? (runEnd = new List<int>(8));
            var known = runText ?? (runText = new List<string>(8));
            starts.Clear();
            ends.Clear();
            known.Clear();
            int n = text.Length;
            int i = from;
            bool taken = false;

            while (i < to)
            {
                // A run starts only at a Latin letter that does not follow a letter, digit or
                // underscore, so a letter in the middle of "x15Gun" or "abc" starts nothing.
                if (!IsLatinLetter(text[i]) || (i > 0 && IsWordChar(text[i - 1])))
                {
                    i++;
                    continue;
                }

                int wordStart = i, wordEnd = i, scan = i;
                while (scan < to && IsLatinLetter(text[scan]))
                {
                    if (scan > wordStart && text[scan] == 'x' && scan + 1 < to && IsDigit(text[scan + 1]))
                    {
                        break;   // "Gun x15": the count after the name ends the run.
                    }

                    // Apostrophes and hyphens stay inside a word when a word character follows, as
                    // in "King's".
                    while (scan < to && (IsWordChar(text[scan]) || ((text[scan] == '\'' || text[scan] == '-') && scan + 1 < to && IsWordChar(text[scan + 1]))))
                    {
                        scan++;
                    }

                    wordEnd = scan;

                    // Several words in a row, or names joined by "/" or " & ": "Trail Mix & Snack Mix".
                    if (scan + 1 < to && (text[scan] == ' ' || text[scan] == '/') && IsLatinLetter(text[scan + 1]))
                    {
                        scan++;
                        continue;
                    }

                    if (scan + 3 >= to || text[scan] != ' ' || text[scan + 1] != '&' || text[scan + 2] != ' ' || !IsLatinLetter(text[scan + 3]))
                    {
                        break;
                    }

                    scan += 3;
                }

                if (wordEnd > wordStart)
                {
                    string replacement = null;

                    // Runs of one letter, and a run covering the whole text, are not looked up.
                    if (wordEnd - wordStart >= 2 && (wordStart != 0 || wordEnd != n))
                    {
                        string word = text.Substring(wordStart, wordEnd - wordStart);

                        // The whole run first, then the run taken apart into known names.
                        replacement = Named(word) ?? Names(word);
                    }

                    // If only a number stands between this run and the previous one, the whole
                    // stretch is left untouched; e.g. "Gun 15 Ammo" is not translated as two
                    // names.
                    if (known.Count > 0 && OnlyNumber(text, ends[ends.Count - 1], wordStart))
                    {
                        return;
                    }

                    // In a stretch with no Russian, any unknown run leaves the whole stretch; in
                    // one with Russian, an unknown run may stay if it looks like a name, one word
                    // being enough.
                    if (replacement == null && (!russian || !NameLike(text.Substring(wordStart, wordEnd - wordStart), true)))
                    {
                        return;
                    }

                    if (replacement != null)
                    {
                        // A number right in front is tried together with the name: "35 Red Juice".
                        int at = wordStart;
                        if (at > from && text[at - 1] == ' ')
                        {
                            at--;
                        }

                        // Walks back over digits, and over a point, comma or no-break space
                        // between digits; e.g. in "35 Red Juice" it moves from the space back to
                        // the '3'.
                        int first = at;
                        while (first > from && (IsDigit(text[first - 1])
                            || ((text[first - 1] == '.' || text[first - 1] == ',' || text[first - 1] == '\u00A0') && first - 1 > from
                                && IsDigit(text[first - 2]) && first < at && IsDigit(text[first]))))
                        {
                            first--;
                        }

                        if (first < at && at < wordStart && (first == from || !IsWordChar(text[first - 1])) && depth < MaxDepth)
                        {
                            string line = text.Substring(first, wordEnd - first);
                            string whole = Sub(line, depth + 1);
                            // The number and the name together are used only when that translation
                            // differs from the text; otherwise the name alone is replaced.
                            if (whole != null && !string.Equals(whole, line, StringComparison.Ordinal))
                            {
                                wordStart = first;
                                replacement = whole;
                            }
                        }
                    }

                    starts.Add(wordStart);
                    ends.Add(wordEnd);
                    known.Add(replacement);
                    if (replacement != null)
                    {
                        taken = true;
                    }
                }

                i = wordEnd > wordStart ? wordEnd : wordStart + 1;
            }

            // Nothing found means the caller copies the stretch as it is.
            if (!taken)
            {
                return;
            }

            // Replacements are written in order, and the text between them is copied from copied,
            // which carries on from one stretch to the next.
            for (int r = 0; r < starts.Count; r++)
            {
                if (known[r] == null)
                {
                    continue;
                }

                if (sb == null)
                {
                    sb = new StringBuilder(n + 16);
                }

                sb.Append(text, copied, starts[r] - copied).Append(known[r]);
                copied = ends[r];
            }
        }

        // Whether the text between two runs is only a number, with blanks and separators, and holds at least one digit.
        private static bool OnlyNumber(string text, int from, int to)
        {
            // E.g. " 1.5 " between "Gun" and "Ammo" is a number; " - " is not, and blanks alone
            // without a digit are not.
            bool digit = false;
            for (int i = from; i < to; i++)
            {
                char c = text[i];
                if (IsDigit(c)) { digit = true; continue; }
                if (c == ' ' || c == '\u00A0') { continue; }
                if ((c == '.' || c == ',') && i > from && IsDigit(text[i - 1]) && i + 1 < to && IsDigit(text[i + 1])) { continue; }
                return false;
            }
            return digit;
        }

        // A kind word in the form for the given gender: in capitals when written in capitals, and with a
        // small first letter when it stands inside a sentence.
        private static string InForm(string word, int gender, bool inside)
        {
            string[] forms;
            // Kind words are looked up by their upper-case form and limited to 2 to 24 characters.
            if (things == null || word.Length < 2 || word.Length > 24 || !kinds.TryGetValue(word.ToUpperInvariant(), out forms))
            {
                return null;
            }
            // E.g. "RARE" gives the form in capitals, and "rare" inside a sentence gives it with a
            // small first letter.
            if (string.Equals(word, word.ToUpperInvariant(), StringComparison.Ordinal))
            {
                return Upper(forms[gender]);
            }

            return inside ? LowerFirst(forms[gender]) : forms[gender];
        }

        // A kind word agreed with a gender that is already known.
        private static string Beside(int gender, string word)
        {
            // With no known gender (-1) nothing is agreed.
            return gender >= 0 ? InForm(word, gender, false) : null;
        }

        // Whether the text already written holds a letter outside markup.
        private static bool Worded(StringBuilder sb)
        {
            // Letters inside angle brackets are skipped, so only visible words count; Apply uses
            // this to decide whether a kind word stands inside a sentence.
            bool tag = false;
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c == '<') { tag = true; continue; }
                if (c == '>') { tag = false; continue; }
                if (!tag && char.IsLetter(c)) { return true; }
            }
            return false;
        }

        // A name as the file holds it, or built from its words.
        private static string Named(string text)
        {
            // Exact covers other cases of a key; Built is tried only when nouns were loaded.
            string known = Exact(text);
            return known ?? (things == null ? null : Built(text));
        }

        // "<kind> <kind> <noun> of the <owner>": the kinds agree with the noun's gender, and the case
        // follows the English.
        private static string Built(string text)
        {
            var found = new string[MaxKinds][];
            int count;
            string owner;
            bool lower;
            // Parse splits the text into up to four kind words, a noun and an optional owner; a
            // bare noun with neither kind words nor owner is not built.
            Thing thing = Parse(text, found, out count, out owner, out lower);
            if (thing == null || count == 0 && owner == null)
            {
                return null;
            }

            var sb = new StringBuilder(text.Length + 24);
            // Each kind word takes its form at the noun's gender index; only the first keeps its
            // capital, and the noun is lowered unless it comes first.
            for (int k = 0; k < count; k++)
            {
                string word = found[k][thing.Gender];
                sb.Append(k == 0 ? word : LowerFirst(word)).Append(' ');
            }

            sb.Append(count == 0 ? thing.Name : LowerFirst(thing.Name));
            if (owner != null)
            {
                sb.Append(' ').Append(owner);
            }

            string result = sb.ToString();
            // English with no small letter gives the whole result in capitals; otherwise the first
            // letter follows the English, so "old mana charm" starts small and "Old mana charm"
            // with a capital.
            if (!lower)
            {
                return Upper(result);
            }

            return text[0] < 'a' || text[0] > 'z' ? UpperFirst(result) : LowerFirst(result);
        }

        // The gender of the noun a name is built on, or -1.
        private static int Gender(string text)
        {
            if (things == null)
            {
                return -1;
            }

            int count;
            string owner;
            bool lower;
            // Parse fills a throwaway array; only the noun's gender is kept.
            Thing thing = Parse(text, new string[MaxKinds][], out count, out owner, out lower);
            return thing != null ? thing.Gender : -1;
        }

        private static Thing Parse(string text, string[][] found, out int count, out string owner, out bool lower)
        {
            count = 0;
            owner = null;
            lower = false;
            int length = text.Length;
            // Names shorter than two or longer than 120 characters are not parsed.
            if (length < 2 || length > 120)
            {
                return null;
            }

            // Only letters, apostrophes, hyphens and single spaces between words.
            for (int k = 0; k < length; k++)
            {
                char c = text[k];
                if (c == ' ')
                {
                    // A space at either end or two spaces in a row ends the parse, so the key has
                    // single spaces between words.
                    if (k == 0 || k == length - 1 || text[k - 1] == ' ')
                    {
                        return null;
                    }
                }
                else if (c >= 'a' && c <= 'z')
                {
                    // lower records whether any small letter is present; the key is then
                    // upper-cased, so "Old Mana Charm" and "OLD MANA CHARM" reach the same
                    // entries.
                    lower = true;
                }
                else if ((c < 'A' || c > 'Z') && c != '\'' && c != '-')
                {
                    return null;
                }
            }

            string key = lower ? text.ToUpperInvariant() : text;
            // Only the last " OF THE " counts, and only if what follows is a known owner; e.g.
            // "Ring of the Moon" with the owner "MOON" known leaves "RING" for the noun and kind
            // words.
            int of = key.LastIndexOf(" OF THE ", StringComparison.Ordinal);
            if (of > 0 && owners.TryGetValue(key.Substring(of + 8), out owner))
            {
                key = key.Substring(0, of);
            }
            else
            {
                owner = null;
            }

            return Kinds(key, 0, found, ref count);
        }

        // The noun at the end of the key, with up to MaxKinds kind words of one to three words each in front.
        private static Thing Kinds(string key, int from, string[][] found, ref int count)
        {
            Thing thing;
            // If the rest from this position is a noun, it wins at once, so a noun of several
            // words is found whole.
            if (things.TryGetValue(from == 0 ? key : key.Substring(from), out thing))
            {
                return thing;
            }

            if (count == MaxKinds)
            {
                return null;
            }

            int space = from;
            // A kind word may be one, two or three words long; each length that is a known kind is
            // tried, and count is taken back when the rest does not end in a noun. E.g. "OLD MANA
            // CHARM": "OLD" is a kind, "MANA CHARM" is tried as a noun, then "MANA" as a kind with
            // "CHARM" as the noun.
            for (int k = 0; k < 3; k++)
            {
                space = key.IndexOf(' ', space + 1);
                if (space < 0)
                {
                    break;
                }

                string[] forms;
                if (kinds.TryGetValue(key.Substring(from, space - from), out forms))
                {
                    found[count++] = forms;
                    thing = Kinds(key, space + 1, found, ref count);
                    if (thing != null)
                    {
                        return thing;
                    }

                    count--;
                }
            }

            return null;
        }

        // A run of capitalised words split into names the file knows: "Royal Iris Memorial Act".
        private static string Names(string run)
        {
            // Needs a space and an upper-case start; a run over 120 characters is not split.
            if (run.Length > 120 || run.IndexOf(' ') < 0 || !IsUpperLetter(run[0]))
            {
                return null;
            }

            var sb = new StringBuilder(run.Length + 16);
            // At most 200 lookups for one run, shared by every branch NamesFrom tries.
            int budget = 200;
            return NamesFrom(run, 0, sb, ref budget) ? sb.ToString() : null;
        }

        // The longest known name from the given position first, then the rest of the run after it.
        private static bool NamesFrom(string run, int from, StringBuilder sb, ref int budget)
        {
            // mark lets a failed branch take back what it appended.
            int mark = sb.Length;
            for (int end = run.Length; end > from; end--)
            {
                // Candidate ends are the end of the run and each space followed by a capital,
                // tried from the longest piece down.
                if (end < run.Length && !(run[end] == ' ' && end + 1 < run.Length && IsUpperLetter(run[end + 1])))
                {
                    continue;
                }

                // The whole run at once is not a split, so at least two names must be found.
                if (from == 0 && end == run.Length)
                {
                    continue;
                }

                if (--budget < 0)
                {
                    return false;
                }

                string known = Exact(run.Substring(from, end - from));
                if (known == null)
                {
                    continue;
                }

                if (from > 0)
                {
                    sb.Append(' ');
                }

                sb.Append(known);
                // E.g. "Royal Iris Memorial Act" tries "Royal Iris Memorial", then "Royal Iris"
                // with "Memorial Act" after it, and so on, joining the names found with single
                // spaces.
                if (end == run.Length || NamesFrom(run, end + 1, sb, ref budget))
                {
                    return true;
                }

                sb.Length = mark;
            }

            return false;
        }

        private static bool IsWordChar(char c)
        {
            return IsLatinLetter(c) || (c >= '0' && c <= '9') || c == '_';
        }

        private static bool IsBlank(char c)
        {
            return c == ' ' || c == '\n' || c == '\r' || c == '\t';
        }

        private static bool IsLatinLetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        // A known phrase at the end or the start of the line, with the rest translated on its own.
        private static string Edge(string text, int depth)
        {
            // A suffix key, longest first: the text in front must translate, or, without a budget
            // cut, be a simple name; e.g. with a key " Potion", "Mana Potion" gives the head's
            // translation or "Mana" followed by the key's value.
            for (int k = 0; k < suffixes.Length; k++)
            {
                string key = suffixes[k].Key;
                if (text.Length > key.Length && string.CompareOrdinal(text, text.Length - key.Length, key, 0, key.Length) == 0)
                {
                    string head = text.Substring(0, text.Length - key.Length);
                    bool unknown = false;
                    string known = Piece(head, depth, ref unknown);
                    if (known != null || !unknown && Pattern.Simple(head) && NameLike(head, false))
                    {
                        return (known ?? head) + suffixes[k].Value;
                    }
                }
            }

            // An ending that is already translated, with English in front of it.
            if (!IsLatinLetter(text[text.Length - 1]))
            {
                // The Russian value of a suffix may already end the line; then only the text
                // before it is derived, for values of three characters or more with Cyrillic, and
                // only when the line does not end in a Latin letter.
                for (int k = 0; k < suffixes.Length; k++)
                {
                    string value = suffixes[k].Value;
                    if (value.Length >= 3 && text.Length > value.Length && HasCyrillic(value)
                        && string.CompareOrdinal(text, text.Length - value.Length, value, 0, value.Length) == 0)
                    {
                        string head = Sub(text.Substring(0, text.Length - value.Length), depth + 1);
                        if (head != null)
                        {
                            return head + value;
                        }
                    }
                }
            }

            // Prefixes mirror the suffixes: the key starts the line, and the rest is translated or
            // kept as a simple name.
            for (int k = 0; k < prefixes.Length; k++)
            {
                string key = prefixes[k].Key;
                if (text.Length > key.Length && string.CompareOrdinal(text, 0, key, 0, key.Length) == 0)
                {
                    string tail = text.Substring(key.Length);
                    bool unknown = false;
                    string known = Piece(tail, depth, ref unknown);
                    if (known != null || !unknown && Pattern.Simple(tail) && NameLike(tail, false))
                    {
                        return prefixes[k].Value + (known ?? tail);
                    }
                }
            }

            return null;
        }

        // Whether English text looks like a name that may stay as it is: short, balanced brackets, and
        // words that start with a capital.
        internal static bool NameLike(string v, bool lenient)
        {
            // Counts words, Latin words and visible characters, and tracks whether every word
            // starts in a way a name can.
            int latinWords = 0, words = 0, visible = 0, round = 0, square = 0;
            bool inWord = false, capitalised = true;
            for (int k = 0; k < v.Length; k++)
            {
                char c = v[k];
                if (c == '\n')
                {
                    return false;
                }

                // Short tags are skipped whole and end the current word.
                if (c == '<')
                {
                    int close = v.IndexOf('>', k);
                    if (close > k && close - k <= 40)
                    {
                        k = close;
                        inWord = false;
                        continue;
                    }
                }

                visible++;
                // Brackets must balance, and a closing one may never come before its opening one.
                if (c == '(') { round++; }
                else if (c == ')') { if (--round < 0) { return false; } }
                else if (c == '[') { square++; }
                else if (c == ']') { if (--square < 0) { return false; } }

                bool letter = IsLatinLetter(c);
                if (letter || (c >= '0' && c <= '9') || c == '\'' || c == '_')
                {
                    if (!inWord)
                    {
                        inWord = true;
                        words++;
                        if (letter)
                        {
                            latinWords++;
                            if (c < 'A' || c > 'Z')
                            {
                                // A small first word, or a small word of four letters or more.
                                int run = 1;
                                while (k + run < v.Length && IsLatinLetter(v[k + run])) { run++; }
                                // E.g. "Sword of Kings" stays capitalised, since "of" is short;
                                // "sword" as the first word or "with" anywhere breaks it.
                                if (latinWords == 1 || run >= 4)
                                {
                                    capitalised = false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    inWord = false;
                }
            }

            // Text with no Latin word passes; otherwise it needs at most 60 visible characters and
            // at most four capitalised Latin words, or, when lenient, a single word in any case.
            if (round != 0 || square != 0) { return false; }
            if (latinWords == 0) { return true; }
            if (visible > 60) { return false; }
            if (lenient && words == 1) { return true; }
            return capitalised && latinWords <= 4;
        }

        // The pieces between separators, each translated on its own.
        private static string Parts(string text, string sep, int mode, int depth)
        {
            // In Lines mode, unknown pieces stay as they are; in all modes at least one piece must
            // translate.
            int cut = text.IndexOf(sep, StringComparison.Ordinal);
            if (cut < 0)
            {
                return null;
            }

            StringBuilder sb = null;
            // found counts the pieces that translated, and strays counts the Cells pieces that are
            // neither known nor name-like.
            int start = 0, index = 0, found = 0, strays = 0;
            string previous = null;
            while (true)
            {
                int end = cut < 0 ? text.Length : cut;
                string part = text.Substring(start, end - start);
                bool unknown = false;

                // A cell after a name can be a kind word agreed with it.
                string known = mode == Cells && previous != null ? Beside(Gender(previous), part) : null;
                if (known == null)
                {
                    known = Piece(part, depth, ref unknown);
                }

                previous = part;
                // A piece cut by the budget drops the whole split, so no half-worked line is kept.
                if (unknown)
                {
                    return null;
                }

                if (known != null)
                {
                    found++;
                }
                else if (mode != Lines && HasLatin(part))
                {
                    if (mode == Label && index == 0)
                    {
                        return null;
                    }

                    if (!NameLike(part, false))
                    {
                        if (mode != Cells)
                        {
                            return null;
                        }

                        strays++;
                    }
                }

                if (sb == null)
                {
                    sb = new StringBuilder(text.Length + 16);
                }

                sb.Append(known ?? part);
                if (cut < 0)
                {
                    break;
                }

                sb.Append(sep);
                start = cut + sep.Length;
                index++;
                // Label mode takes all the text after the first separator as the last piece; the
                // other modes go on to the next separator.
                cut = mode == Label ? -1 : text.IndexOf(sep, start, StringComparison.Ordinal);
            }

            // E.g. in Cells mode two known cells and one stray pass, while one known cell and two
            // strays fail.
            if (found <= 0 || found < strays)
            {
                return null;
            }

            return sb.ToString();
        }

        // Sentences ended by a stop and a space before a capital, a tag, a bracket or a digit.
        private static string Sentences(string text, int depth)
        {
            StringBuilder sb = null;
            int start = 0, count = 0;
            // A sentence ends at '.', '!' or '?' followed by a space and then a capital, tag,
            // bracket or digit; e.g. "Drink it. Heal 5 HP." splits into "Drink it." and "Heal 5
            // HP.".
            for (int k = 0; k + 2 < text.Length; k++)
            {
                char c = text[k];
                if ((c == '.' || c == '!' || c == '?') && text[k + 1] == ' ')
                {
                    char next = text[k + 2];
                    if ((next >= 'A' && next <= 'Z') || next == '<' || next == '(' || next == '[' || (next >= '0' && next <= '9'))
                    {
                        string sentence = text.Substring(start, k + 1 - start);
                        string known = Sub(sentence, depth + 1);
                        // Each sentence with a Latin letter must translate; the space after each
                        // stop is written back as one space.
                        if (known == null && HasLatin(sentence))
                        {
                            return null;
                        }

                        if (sb == null)
                        {
                            sb = new StringBuilder(text.Length + 16);
                        }

                        sb.Append(known ?? sentence).Append(' ');
                        start = k + 2;
                        count++;
                    }
                }
            }

            // Without at least one break this is not a split.
            if (count == 0)
            {
                return null;
            }

            string rest = text.Substring(start);
            string last = Sub(rest, depth + 1);
            if (last == null && HasLatin(rest))
            {
                return null;
            }

            return sb.Append(last ?? rest).ToString();
        }

        // The text between tags, piece by piece; a piece after a name can be a kind word agreed with it.
        private static string Runs(string text, int depth)
        {
            int tag = text.IndexOf('<');
            if (tag < 0)
            {
                return null;
            }

            var sb = new StringBuilder(text.Length + 16);
            int start = 0, tags = 0, gender = -1;
            bool changed = false, unknown = false;
            while (tag >= 0 && tag < text.Length)
            {
                int close = text.IndexOf('>', tag);
                // A real tag is at most 40 characters, starts with '/' or a Latin letter and holds
                // no other '<'; anything else, such as "<3", is kept as text.
                bool real = close > tag && close - tag <= 40 && tag + 1 < text.Length
                    && (text[tag + 1] == '/' || IsLatinLetter(text[tag + 1]))
                    && text.IndexOf('<', tag + 1, close - tag - 1) < 0;
                if (!real)
                {
                    tag = text.IndexOf('<', tag + 1);
                    continue;
                }

                if (tag > start)
                {
                    string part = text.Substring(start, tag - start);
                    // A piece after one that parsed as a noun is first tried as an agreed kind
                    // word; e.g. in "<b>Sword</b> <i>Rare</i>", "Rare" takes the gender of
                    // "Sword", while the blank between the tags changes nothing.
                    string known = Beside(gender, part) ?? Piece(part, depth, ref unknown);
                    if (unknown)
                    {
                        return null;
                    }

                    // gender is kept from the last piece that parsed as a noun phrase, across the
                    // tags and blanks after it.
                    if (things != null && part.Length <= 120 && IsLatinLetter(part[0]))
                    {
                        int partGender = Gender(part);
                        if (partGender >= 0)
                        {
                            gender = partGender;
                        }
                    }

                    if (known != null)
                    {
                        changed = true;
                    }

                    sb.Append(known ?? part);
                }

                sb.Append(text, tag, close - tag + 1);
                tags++;
                start = close + 1;
                tag = text.IndexOf('<', start);
            }

            if (tags == 0)
            {
                return null;
            }

            if (start < text.Length)
            {
                string part = text.Substring(start);
                string known = Beside(gender, part) ?? Piece(part, depth, ref unknown);
                if (unknown)
                {
                    return null;
                }

                if (known != null)
                {
                    changed = true;
                }

                sb.Append(known ?? part);
            }

            // An unchanged line gives null, so the later splits still get their chance.
            return changed ? sb.ToString() : null;
        }

        // Decoration around the words - bullets, arrows, symbols, "x3: ", "[Tag] " - is kept as it is
        // and the words inside are translated.
        private static string Peel(string text, int depth)
        {
            int start = 0, end = text.Length;
            // A leading "> " is treated as decoration.
            if (end > 2 && text[0] == '>' && text[1] == ' ')
            {
                start = 2;
            }

            // Peelable characters are trimmed from both ends; letters, digits, angle brackets,
            // braces and '%' stop the trim.
            while (start < end && Peelable(text[start])) { start++; }
            while (end > start && Peelable(text[end - 1])) { end--; }

            // Brackets opened inside the words keep their closing ones.
            int open = 0;
            for (int k = start; k < end; k++)
            {
                if (text[k] == '(') { open++; }
                else if (text[k] == ')' && open > 0) { open--; }
            }
            // E.g. "• Heal (self)": the ')' is trimmed with the decoration, but the '(' inside
            // leaves one bracket open, so it is put back and "Heal (self)" is looked up.
            while (open > 0 && end < text.Length && text[end] == ')')
            {
                end++;
                open--;
            }

            // A count prefix of one to four digits, such as "x3: ", is kept and the rest derived.
            if (text.Length > 5 && text[0] == 'x' && text[1] >= '0' && text[1] <= '9')
            {
                int k = 2;
                while (k < text.Length && k < 5 && text[k] >= '0' && text[k] <= '9') { k++; }
                if (k + 2 < text.Length && text[k] == ':' && text[k + 1] == ' ')
                {
                    string rest = Sub(text.Substring(k + 2), depth + 1);
                    if (rest != null)
                    {
                        return text.Substring(0, k + 2) + rest;
                    }
                }
            }

            // A leading tag in square brackets with up to 13 characters inside is kept; e.g.
            // "[Passive] Heals you" derives "Heals you".
            if (text.Length > 5 && text[0] == '[')
            {
                int close = text.IndexOf(']');
                if (close > 1 && close <= 14 && close + 2 < text.Length && text[close + 1] == ' ')
                {
                    string rest = Sub(text.Substring(close + 2), depth + 1);
                    if (rest != null)
                    {
                        return text.Substring(0, close + 2) + rest;
                    }
                }
            }

            // Nothing trimmed, or fewer than two characters left, means there is nothing to peel.
            if (start == 0 && end == text.Length || end - start < 2)
            {
                return null;
            }

            string known;
            // With decoration on both sides, the words with their trailing characters are tried
            // first, so "• Ready!" looks up "Ready!" before "Ready".
            if (start > 0 && end < text.Length && text.Length - start >= 2)
            {
                known = Sub(text.Substring(start), depth + 1);
                if (known != null)
                {
                    return text.Substring(0, start) + known;
                }
            }

            known = Sub(text.Substring(start, end - start), depth + 1);
            if (known != null)
            {
                return text.Substring(0, start) + known + text.Substring(end);
            }

            int length = text.Length;
            // A stop after a closing bracket is split off last; e.g. "Mana [3]." looks up "Mana
            // [3]" and adds the stop back.
            if (start == 0 && length - end >= 2
                && (text[length - 1] == '.' || text[length - 1] == '!' || text[length - 1] == '?' || text[length - 1] == ':' || text[length - 1] == ',')
                && (text[length - 2] == ')' || text[length - 2] == ']'))
            {
                known = Sub(text.Substring(0, length - 1), depth + 1);
                if (known != null)
                {
                    return known + text.Substring(length - 1);
                }
            }

            return null;
        }

        private static bool Peelable(char c)
        {
            // Spaces and control characters are decoration.
            if (c <= ' ')
            {
                return true;
            }

            if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                || c == '<' || c == '>' || c == '{' || c == '}' || c == '%')
            {
                return false;
            }

            // Any other ASCII character is decoration; letters, digits and the markup and format
            // characters tested above are not.
            if (c < 128)
            {
                return true;
            }

            // Arrows, geometric shapes, symbols and dingbats.
            if ((c >= '\u2190' && c <= '\u21FF') || (c >= '\u25A0' && c <= '\u25FF') || (c >= '\u2600' && c <= '\u27BF'))
            {
                return true;
            }

            return c == '\u2022' || c == '\u00B7' || c == '\u2026' || c == '\u2013' || c == '\u2014' || c == '\u00D7'
                || c == '\u2018' || c == '\u2019' || c == '\u201C' || c == '\u201D' || c == '\u2039' || c == '\u203A' || c == '\u00A0';
        }

        // A key written in another case: the translation follows the case of the text.
        private static string ByCase(string text)
        {
            if (text.Length > 120)
            {
                return null;
            }

            string key = text.ToUpperInvariant();
            CaseEntry entry;
            if (!upper.TryGetValue(key, out entry))
            {
                return null;
            }

            // Text in capitals gets the translation in capitals.
            if (string.Equals(text, key, StringComparison.Ordinal))
            {
                return Upper(entry.Value);
            }

            // loud means the key held for this entry is itself written in capitals.
            bool loud = string.Equals(entry.Key, key, StringComparison.Ordinal);
            // All-small text: a capitals key gives an all-small value, any other key a value with
            // a small first letter.
            if (string.Equals(text, text.ToLowerInvariant(), StringComparison.Ordinal))
            {
                return loud ? Lower(entry.Value) : LowerFirst(entry.Value);
            }

            // Mixed-case text against a capitals key gets the value in sentence case; e.g. the key
            // "FIRE BOLT" met as "Fire bolt".
            if (loud)
            {
                return Sentence(entry.Value);
            }

            // A key that starts small, met with a capital, gets a capital first letter.
            if (char.IsUpper(text[0]) && char.IsLower(entry.Key[0]))
            {
                return UpperFirst(entry.Value);
            }

            return entry.Value;
        }

        // Lower-cases the first letter, unless the word is an abbreviation.
        private static string LowerFirst(string s)
        {
            if (s.Length == 0)
            {
                return s;
            }

            // E.g. "HP bar" stays as it is, while "Heal" becomes "heal".
            if (s.Length > 1 && IsUpperLetter(s[1]))
            {
                return s;
            }

            return Lower(s.Substring(0, 1)) + s.Substring(1);
        }

        // Upper-cases the first letter after any tags; text starting with a digit stays as it is.
        private static string UpperFirst(string s)
        {
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                if (c == '<')
                {
                    int close = s.IndexOf('>', k);
                    if (close > k && close - k <= 40)
                    {
                        k = close;
                        continue;
                    }
                }

                if (char.IsLetter(c))
                {
                    return s.Substring(0, k) + Upper(s.Substring(k, 1)) + s.Substring(k + 1);
                }

                // A digit before any letter means the text starts with a number and is left as it
                // is.
                if (char.IsDigit(c))
                {
                    return s;
                }
            }

            return s;
        }

        private static string Sentence(string s)
        {
            if (s.Length == 0)
            {
                return s;
            }

            // Only the first character is raised; every other letter is lowered.
            return Upper(s.Substring(0, 1)) + Lower(s.Substring(1));
        }

        private static bool IsUpperLetter(char c)
        {
            // Basic Latin and Russian capitals, Ё included.
            return (c >= 'A' && c <= 'Z') || (c >= '\u0410' && c <= '\u042F') || c == '\u0401';
        }

        // Lower case that also covers Cyrillic whatever the culture.
        private static string Lower(string s)
        {
            // The invariant lowering is followed by fixed shifts, +32 for the basic Russian
            // capitals and +80 for the range before them, so the result does not rest on the
            // current culture.
            char[] chars = s.ToLowerInvariant().ToCharArray();
            for (int k = 0; k < chars.Length; k++)
            {
                char c = chars[k];
                if (c >= '\u0410' && c <= '\u042F')
                {
                    chars[k] = (char)(c + 32);
                }
                else if (c >= '\u0400' && c <= '\u040F')
                {
                    chars[k] = (char)(c + 80);
                }
            }

            return new string(chars);
        }

        private static string Try(Pattern[] bucket, string text, int depth)
        {
            // Patterns in a bucket come in weight order, so the first match has the most fixed
            // text.
            for (int k = 0; k < bucket.Length; k++)
            {
                string result = bucket[k].Apply(text, depth);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        // Upper case that also covers Cyrillic whatever the culture.
        private static string Upper(string s)
        {
            // The mirror of Lower: -32 for basic Russian small letters and -80 for the range after
            // them.
            char[] chars = s.ToUpperInvariant().ToCharArray();
            for (int k = 0; k < chars.Length; k++)
            {
                char c = chars[k];
                if (c >= '\u0430' && c <= '\u044F')
                {
                    chars[k] = (char)(c - 32);
                }
                else if (c >= '\u0450' && c <= '\u045F')
                {
                    chars[k] = (char)(c - 80);
                }
            }

            return new string(chars);
        }

        // No small Latin letter outside tags, and at least three capitals.
        private static bool Shouted(string s)
        {
            int capitals = 0;
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                if (c == '<')
                {
                    int close = s.IndexOf('>', k);
                    if (close > k && close - k <= 40)
                    {
                        k = close;
                        continue;
                    }
                }

                if (c >= 'a' && c <= 'z')
                {
                    return false;
                }

                if (c >= 'A' && c <= 'Z')
                {
                    capitals++;
                }
            }

            // E.g. "HP" has too few capitals, while "MAX HP" has five.
            return capitals >= 3;
        }

        // Upper case outside tags and, when asked, outside format holes.
        private static string UpperOutside(string s, bool holes)
        {
            StringBuilder sb = null;
            int length = s.Length;
            int copied = 0;
            // Text outside tags, and outside braces when holes is set, is raised, while tags and
            // holes are copied as they are; e.g. "<b>heal {0} hp</b>" becomes "<b>HEAL {0}
            // HP</b>".
            for (int k = 0; k < length; k++)
            {
                char c = s[k];
                int skip = -1;
                if (c == '<')
                {
                    int close = s.IndexOf('>', k);
                    if (close > k && close - k <= 40)
                    {
                        skip = close;
                    }
                }
                else if (holes && c == '{')
                {
                    int close = s.IndexOf('}', k);
                    if (close > k)
                    {
                        skip = close;
                    }
                }

                if (skip >= 0)
                {
                    if (sb == null)
                    {
                        sb = new StringBuilder(length);
                    }

                    if (k > copied)
                    {
                        sb.Append(Upper(s.Substring(copied, k - copied)));
                    }

                    sb.Append(s, k, skip - k + 1);
                    copied = skip + 1;
                    k = skip;
                }
            }

            if (sb == null)
            {
                return Upper(s);
            }

            if (copied < length)
            {
                sb.Append(Upper(s.Substring(copied)));
            }

            return sb.ToString();
        }

        private static bool HasCyrillic(string s)
        {
            for (int k = 0; k < s.Length; k++)
            {
                if (s[k] >= '\u0400' && s[k] <= '\u04FF')
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasLatin(string s)
        {
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    return true;
                }
            }

            return false;
        }

        // --- Loading -----------------------------------------------------------------

        private static void Init()
        {
            // Checked once without the lock and again inside it, so a thread that waited on Gate
            // does not load a second time.
            if (ready)
            {
                return;
            }

            lock (Gate)
            {
                if (ready)
                {
                    return;
                }

                try
                {
                    // A failure in Load still sets ready, so loading is not retried.
                    Load();
                }
                catch
                {
                }

                ready = true;
            }
        }

        private static void Load()
        {
            // Everything is built in locals and assigned to the fields at the end.
            string home = null;
            try
            {
                home = Path.GetDirectoryName(typeof(Loc).Assembly.Location);
            }
            catch
            {
            }

            // Without the folder of this assembly nothing can be found, and the tables stay empty.
            if (string.IsNullOrEmpty(home))
            {
                return;
            }

            string config = FindConfigPath(home);
            Settings settings = config == null ? new Settings() : Settings.Load(Path.Combine(config, Settings.FileName), false);
            // With the mod or its display hooks turned off, Load returns before any table is set,
            // so T gives lines back as they are.
            if (!settings.Enabled || !settings.DisplayHooks)
            {
                return;
            }

            Lang lang = Lang.Load(home);
            // Global goes in first and Terms after it, so a key in both takes the Terms value.
            var all = new Dictionary<string, string>(lang.Global.Count + lang.Terms.Count, StringComparer.Ordinal);
            foreach (var pair in lang.Global)
            {
                all[pair.Key] = pair.Value;
            }

            foreach (var pair in lang.Terms)
            {
                all[pair.Key] = pair.Value;
            }

            int shortest = int.MaxValue, longest = -1;
            foreach (string key in all.Keys)
            {
                if (key.Length < shortest) { shortest = key.Length; }
                if (key.Length > longest) { longest = key.Length; }
            }

            // One entry per upper-case key; a spelling in mixed case wins over one in all capitals or all small letters.
            var cases = new Dictionary<string, CaseEntry>(all.Count, StringComparer.Ordinal);
            foreach (var pair in all)
            {
                // Keys over 120 characters or with a hole are left out; ByCase refuses longer text
                // too.
                if (pair.Key.Length > 120 || pair.Key.IndexOf('{') >= 0)
                {
                    continue;
                }

                string key = pair.Key.ToUpperInvariant();
                CaseEntry held;
                if (cases.TryGetValue(key, out held))
                {
                    // E.g. "Fire Bolt", "FIRE BOLT" and "fire bolt" share the key "FIRE BOLT"; the
                    // entry held stays unless it is all capitals or all small and the new spelling
                    // is mixed.
                    bool heldMixed = !string.Equals(held.Key, key, StringComparison.Ordinal) && !string.Equals(held.Key, held.Key.ToLowerInvariant(), StringComparison.Ordinal);
                    bool newMixed = !string.Equals(pair.Key, key, StringComparison.Ordinal) && !string.Equals(pair.Key, pair.Key.ToLowerInvariant(), StringComparison.Ordinal);
                    if (heldMixed || !newMixed)
                    {
                        continue;
                    }
                }

                cases[key] = new CaseEntry { Key = pair.Key, Value = pair.Value };
            }

            // Keys ending in a space start a line; keys starting with a space or a comma end one.
            var heads = new List<KeyValuePair<string, string>>();
            var tails = new List<KeyValuePair<string, string>>();
            foreach (var pair in all)
            {
                string key = pair.Key;
                // Affix keys are 3 to 60 characters long, have a Latin letter and no hole; one
                // ending in a space becomes a prefix, one starting with a space or a comma a
                // suffix.
                if (key.Length >= 3 && key.Length <= 60 && key.IndexOf('{') < 0 && HasLatin(key))
                {
                    if (key[key.Length - 1] == ' ')
                    {
                        heads.Add(pair);
                    }
                    else if (key[0] == ' ' || key[0] == ',')
                    {
                        tails.Add(pair);
                    }
                }
            }

            // Longest key first, ties in ordinal order, so Edge meets the longest affix first and
            // the order does not rest on dictionary order.
            Comparison<KeyValuePair<string, string>> longestFirst = (left, right) =>
            {
                int byLength = right.Key.Length.CompareTo(left.Key.Length);
                return byLength != 0 ? byLength : string.CompareOrdinal(left.Key, right.Key);
            };
            heads.Sort(longestFirst);
            tails.Sort(longestFirst);

            var patterns = new List<Pattern>();
            // Explicit patterns look up their lists of number holes, word holes, word forms and
            // game-name holes under the same key.
            foreach (var pair in lang.Patterns)
            {
                int[] numbers, words, forms, names;
                lang.Numbers.TryGetValue(pair.Key, out numbers);
                lang.Words.TryGetValue(pair.Key, out words);
                lang.WordForms.TryGetValue(pair.Key, out forms);
                lang.Named.TryGetValue(pair.Key, out names);
                Pattern pattern = Pattern.Parse(pair.Key, pair.Value, true, numbers, words, forms, names);
                if (pattern != null)
                {
                    patterns.Add(pattern);
                }
            }

            // Any other key with a brace is tried as a pattern too, needing at least three fixed
            // letters and taking no game-name holes.
            foreach (var pair in all)
            {
                if (pair.Key.IndexOf('{') < 0 || lang.Patterns.ContainsKey(pair.Key))
                {
                    continue;
                }

                int[] numbers, words, forms;
                lang.Numbers.TryGetValue(pair.Key, out numbers);
                lang.Words.TryGetValue(pair.Key, out words);
                lang.WordForms.TryGetValue(pair.Key, out forms);
                Pattern pattern = Pattern.Parse(pair.Key, pair.Value, false, numbers, words, forms, null);
                if (pattern != null)
                {
                    patterns.Add(pattern);
                }
            }

            // Patterns with the most fixed text are tried first.
            patterns.Sort((left, right) =>
            {
                int byWeight = right.Weight.CompareTo(left.Weight);
                return byWeight != 0 ? byWeight : string.CompareOrdinal(left.Template, right.Template);
            });

            var headBuckets = new Dictionary<string, List<Pattern>>(StringComparer.Ordinal);
            var tailBuckets = new Dictionary<string, List<Pattern>>(StringComparer.Ordinal);
            var rest = new List<Pattern>();
            var loudHeads = new Dictionary<string, List<Pattern>>(StringComparer.Ordinal);
            var loudTails = new Dictionary<string, List<Pattern>>(StringComparer.Ordinal);
            var loudRest = new List<Pattern>();
            // Each pattern goes into one of the three normal tables, and its upper-case copy, when
            // there is one, into the matching loud table.
            foreach (Pattern pattern in patterns)
            {
                Sort(pattern, headBuckets, tailBuckets, rest);
                Pattern loud = pattern.Shout();
                if (loud != null)
                {
                    Sort(loud, loudHeads, loudTails, loudRest);
                }
            }

            Dictionary<string, string> shapeTable = null;
            if (lang.Shapes.Count > 0)
            {
                shapeTable = new Dictionary<string, string>(lang.Shapes.Count, StringComparer.Ordinal);
                foreach (var pair in lang.Shapes)
                {
                    var shape = new StringBuilder(pair.Key.Length);
                    bool valid = true;
                    // Each hole of a shape key becomes a NumberMark, so the key compares with a
                    // line whose numbers Shape replaced the same way; an unclosed hole or one
                    // Fmt.FormatIndex rejects drops the shape.
                    for (int k = 0; k < pair.Key.Length && valid; k++)
                    {
                        char c = pair.Key[k];
                        if (c != '{')
                        {
                            shape.Append(c);
                            continue;
                        }

                        int close = pair.Key.IndexOf('}', k);
                        if (close < 0 || Fmt.FormatIndex(pair.Key.Substring(k, close - k + 1)) < 0)
                        {
                            valid = false;
                            break;
                        }

                        shape.Append(NumberMark);
                        k = close;
                    }

                    if (valid)
                    {
                        shapeTable[shape.ToString()] = pair.Value;
                    }
                }

                // An upper-case copy of each shape is added unless that key is already present;
                // the copy of the value keeps its holes as written. The loop runs over a copy,
                // since the table grows inside it.
                foreach (var pair in new List<KeyValuePair<string, string>>(shapeTable))
                {
                    string loud = UpperOutside(pair.Key, false);
                    if (!shapeTable.ContainsKey(loud))
                    {
                        shapeTable[loud] = UpperOutside(pair.Value, true);
                    }
                }
            }

            Dictionary<string, string> gameTable = null;
            if (lang.GameNames.Count > 0)
            {
                gameTable = new Dictionary<string, string>(lang.GameNames.Count, StringComparer.Ordinal);
                foreach (var pair in lang.GameNames)
                {
                    // Game names are stored trimmed and by upper-case form, the form GameName
                    // looks up.
                    gameTable[pair.Key.Trim().ToUpperInvariant()] = pair.Value;
                }
            }

            Dictionary<string, string[]> adjectives = null;
            Dictionary<string, Thing> nouns = null;
            Dictionary<string, string> ownerTable = null;
            // If no nouns are listed, none of the word-building tables is built, and Built, Gender
            // and InForm find nothing.
            if (lang.Nouns.Count > 0)
            {
                adjectives = new Dictionary<string, string[]>(lang.Adjectives.Count, StringComparer.Ordinal);
                foreach (var pair in lang.Adjectives)
                {
                    adjectives[pair.Key.ToUpperInvariant()] = pair.Value;
                }

                ownerTable = new Dictionary<string, string>(lang.Owners.Count, StringComparer.Ordinal);
                foreach (var pair in lang.Owners)
                {
                    ownerTable[pair.Key.ToUpperInvariant()] = pair.Value;
                }

                // A noun's value starts with its gender - m, f, n or p - and may give its name after a '|';
                // without one, the noun's own translation is used.
                nouns = new Dictionary<string, Thing>(lang.Nouns.Count, StringComparer.Ordinal);
                foreach (var pair in lang.Nouns)
                {
                    var thing = new Thing();
                    // The first character picks the gender by its place in "mfnp"; e.g. "f|"
                    // followed by a name gives gender 1 and that name, while "m" alone takes the
                    // name from the translation of the same key.
                    thing.Gender = "mfnp".IndexOf(pair.Value[0]);
                    int bar = pair.Value.IndexOf('|');
                    if (bar > 0)
                    {
                        thing.Name = pair.Value.Substring(bar + 1);
                    }
                    else if (!all.TryGetValue(pair.Key, out thing.Name))
                    {
                        // A noun with no name after a bar and no translation of its own is
                        // skipped.
                        continue;
                    }

                    // A gender letter outside "mfnp" gives -1, and the noun is dropped.
                    if (thing.Gender >= 0 && !string.IsNullOrEmpty(thing.Name))
                    {
                        nouns[pair.Key.ToUpperInvariant()] = thing;
                    }
                }

                if (nouns.Count == 0)
                {
                    nouns = null;
                }
            }

            // The tables are assigned only now, after all are built, and the memo starts empty
            // with them.
            minLength = shortest;
            maxLength = longest;
            kinds = adjectives;
            gameNames = gameTable;
            owners = ownerTable;
            things = nouns;
            shapes = shapeTable;
            upper = cases;
            prefixes = heads.ToArray();
            suffixes = tails.ToArray();
            byHead = Freeze(headBuckets);
            byTail = Freeze(tailBuckets);
            loose = rest.ToArray();
            loudHead = Freeze(loudHeads);
            loudTail = Freeze(loudTails);
            loudLoose = loudRest.ToArray();
            memo = new Dictionary<string, string>(StringComparer.Ordinal);
            map = all;
            // Fallbacks are on only when some translation was loaded.
            fallbacks = all.Count > 0;

            // Logging needs both the setting and a config folder to put the file in.
            if (settings.LogUntranslated && config != null)
            {
                string folder = Path.Combine(config, "RepoRPG_RU");
                Directory.CreateDirectory(folder);
                logPath = Path.Combine(folder, "untranslated.txt");
                seen = new HashSet<string>(StringComparer.Ordinal);
                pending = new List<string>();
                string header = "# RepoRPG RU 0.2.3 - тексты мода, которые остались английскими (целиком или частично; «~» - частично). С каждой новой версией русификатора файл начинается заново.";
                try
                {
                    // A file from this version is continued; any other is started anew.
                    string[] lines = File.Exists(logPath) ? File.ReadAllLines(logPath, Encoding.UTF8) : new string[0];
                    // Only a file whose first line equals the header is continued; its lines fill
                    // seen, with digits zeroed, so nothing already written is written again.
                    if (lines.Length != 0 && string.Equals(lines[0], header, StringComparison.Ordinal))
                    {
                        foreach (string line in lines)
                        {
                            if (line.Length > 0)
                            {
                                seen.Add(Zeroed(line));
                            }
                        }
                    }
                    else
                    {
                        // A missing file or one with another first line is replaced by the header
                        // alone, in UTF-8 without a byte-order mark.
                        File.WriteAllText(logPath, header + "\n", new UTF8Encoding(false));
                    }
                }
                catch
                {
                }

                // nextFlush equals now, so the first noted line can be written at once.
                nextFlush = Environment.TickCount;
                try
                {
                    // Lines still pending are written once more when the process exits.
                    AppDomain.CurrentDomain.ProcessExit += (sender, args) => Flush();
                }
                catch
                {
                }

                // logging is set last, after seen, pending and logPath exist.
                logging = true;
            }
        }

        // A pattern goes by the first two characters of its fixed text, else by the last two, else into the rest.
        private static void Sort(Pattern p, Dictionary<string, List<Pattern>> heads, Dictionary<string, List<Pattern>> tails, List<Pattern> rest)
        {
            // Lits always has one entry more than the holes, so the first and last exist even when
            // empty.
            string first = p.Lits[0];
            string last = p.Lits[p.Lits.Length - 1];
            if (first.Length >= 2)
            {
                Bucket(heads, first.Substring(0, 2), p);
                return;
            }

            if (last.Length >= 2)
            {
                Bucket(tails, last.Substring(last.Length - 2), p);
                return;
            }

            rest.Add(p);
        }

        private static void Bucket(Dictionary<string, List<Pattern>> table, string key, Pattern p)
        {
            List<Pattern> list;
            if (!table.TryGetValue(key, out list))
            {
                list = new List<Pattern>();
                table[key] = list;
            }

            list.Add(p);
        }

        private static Dictionary<string, Pattern[]> Freeze(Dictionary<string, List<Pattern>> table)
        {
            var frozen = new Dictionary<string, Pattern[]>(table.Count, StringComparer.Ordinal);
            foreach (var pair in table)
            {
                frozen[pair.Key] = pair.Value.ToArray();
            }

            return frozen;
        }

        // The BepInEx config folder: from the loader when it is there, else from the folders above this one.
        internal static string FindConfigPath(string home)
        {
            // Reads BepInEx.Paths.ConfigPath by reflection from a loaded assembly named BepInEx;
            // any failure falls through to the folder search.
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name != "BepInEx")
                    {
                        continue;
                    }

                    Type paths = assembly.GetType("BepInEx.Paths", false);
                    if (paths == null)
                    {
                        continue;
                    }

                    PropertyInfo property = paths.GetProperty("ConfigPath", BindingFlags.Static | BindingFlags.Public);
                    if (property == null)
                    {
                        continue;
                    }

                    string path = property.GetValue(null, null) as string;
                    if (!string.IsNullOrEmpty(path))
                    {
                        return path;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Otherwise climbs at most six folders from this assembly's folder, itself
                // included, looking for one named BepInEx with a config folder inside.
                var dir = new DirectoryInfo(home);
                for (int level = 0; level < 6 && dir != null; level++, dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "config");
                    if (string.Equals(dir.Name, "BepInEx", StringComparison.OrdinalIgnoreCase) && Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        // --- The log of untranslated lines --------------------------------------------

        // Russian text that still holds an English word of four small letters or more.
        private static bool Leftover(string s)
        {
            // Counts runs of small Latin letters; a run is reset by Cyrillic, by a short tag and
            // by any other character.
            bool cyrillic = false;
            int run = 0, longest = 0;
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                if (c >= '\u0400' && c <= '\u04FF')
                {
                    cyrillic = true;
                    run = 0;
                    continue;
                }

                if (c == '<')
                {
                    int close = s.IndexOf('>', k);
                    if (close > k && close - k < 24)
                    {
                        k = close;
                        run = 0;
                        continue;
                    }
                }

                if (c >= 'a' && c <= 'z')
                {
                    // A run starts only at a small letter that does not follow a Latin letter, so
                    // capitalised words such as "Kings" never count.
                    if (run > 0 || k == 0 || !IsLatinLetter(s[k - 1]))
                    {
                        run++;
                    }

                    if (run > longest)
                    {
                        longest = run;
                    }
                }
                else
                {
                    run = 0;
                }
            }

            return cyrillic && longest >= 4;
        }

        private static void Note(string text)
        {
            try
            {
                // Lines over 400 characters are not logged, nor any once seen holds MaxLogged
                // entries.
                if (text != null && seen.Count < MaxLogged && text.Length <= 400)
                {
                    string line = Flatten(text);
                    // seen holds the zeroed form, while the line itself is written with its
                    // digits.
                    if (seen.Add(Zeroed(line)))
                    {
                        pending.Add(line);
                    }
                }

                if (pending.Count == 0)
                {
                    return;
                }

                int now = Environment.TickCount;
                // Writes at most once every three seconds; lines noted in between wait in pending.
                // Flush takes Gate again, which a Monitor lock allows on the thread that already
                // holds it from Slow.
                if (now - nextFlush < 0)
                {
                    return;
                }

                nextFlush = now + 3000;
                Flush();
            }
            catch
            {
                // A failure turns logging off for the rest of the run.
                logging = false;
            }
        }

        // Lines that differ only in their numbers are logged once.
        private static string Zeroed(string s)
        {
            // E.g. "Level 12 of 30" becomes "Level 00 of 00"; a line without the digits 1 to 9
            // comes back as it is.
            char[] chars = null;
            for (int k = 0; k < s.Length; k++)
            {
                if (s[k] >= '1' && s[k] <= '9')
                {
                    if (chars == null)
                    {
                        chars = s.ToCharArray();
                    }

                    chars[k] = '0';
                }
            }

            return chars != null ? new string(chars) : s;
        }

        private static void Flush()
        {
            try
            {
                lock (Gate)
                {
                    if (pending == null || pending.Count == 0)
                    {
                        return;
                    }

                    // All pending lines go out in one append, each ended by a line feed.
                    File.AppendAllText(logPath, string.Join("\n", pending.ToArray()) + "\n", new UTF8Encoding(false));
                    pending.Clear();
                }
            }
            catch
            {
                logging = false;
            }
        }

        // No Cyrillic, and a Latin word of three letters or more outside tags.
        private static bool LooksEnglish(string s)
        {
            // E.g. "Fire" counts, while "HP 5" does not; Cyrillic anywhere means it is not
            // English.
            int run = 0, longest = 0;
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                if (c >= '\u0400' && c <= '\u04FF')
                {
                    return false;
                }

                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    run++;
                    if (run > longest)
                    {
                        longest = run;
                    }
                }
                else if (c == '<')
                {
                    int close = s.IndexOf('>', k);
                    if (close > k && close - k < 24)
                    {
                        k = close;
                    }

                    run = 0;
                }
                else
                {
                    run = 0;
                }
            }

            return longest >= 3;
        }

        // One log line per text: breaks and backslashes are escaped.
        private static string Flatten(string s)
        {
            // Backslashes are doubled before breaks become "\n" and "\r", so a logged line can be
            // read back without mixing the two.
            if (s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0 && s.IndexOf('\\') < 0)
            {
                return s;
            }

            return s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Gender is 0 to 3, the place of m, f, n or p as Load reads them; Name is the text written
        /// for the noun.
        /// </summary>
        private sealed class Thing { public int Gender; public string Name; }
        /// <summary>
        /// Key is the spelling held for an upper-case key, and Value its translation.
        /// </summary>
        private sealed class CaseEntry { public string Key; public string Value; }

        private sealed class Pattern
        {
            /// <summary>
            /// Fixed text around the holes: one entry more than Slots, the first before the first
            /// hole and the last after the last; either may be empty.
            /// </summary>
            public string[] Lits;
            /// <summary>
            /// Format index of each hole, in the order the holes stand in the English.
            /// </summary>
            public int[] Slots;
            /// <summary>
            /// The translation, with format holes and optional plural choices.
            /// </summary>
            public string Template;
            /// <summary>
            /// Total length of the fixed text; a line shorter than this cannot match, and heavier
            /// patterns are tried first.
            /// </summary>
            public int Weight;
            /// <summary>
            /// Indexes of holes that stand right after another hole in the English; they take no
            /// value of their own and are skipped when filling.
            /// </summary>
            public int[] Ghosts;
            /// <summary>
            /// Fewer than 14 fixed letters; such patterns ask more of the values in their holes.
            /// </summary>
            public bool Tight;
            /// <summary>
            /// A hole right after a Latin letter, whose value may not start with one.
            /// </summary>
            public bool[] Glued;
            /// <summary>
            /// Value, Clause or Line for each hole, by the fixed text around it.
            /// </summary>
            public byte[] Kind;
            /// <summary>
            /// A hole whose value must be a number.
            /// </summary>
            public bool[] Numeric;
            /// <summary>
            /// One hole with fixed text of only capitals and spaces; its value may not stay in
            /// English.
            /// </summary>
            public bool Counter;
            /// <summary>
            /// Holes the translation does not use.
            /// </summary>
            public bool[] Dropped;
            /// <summary>
            /// Holes with a clause start or a dash before them and a clause end after, where a
            /// longer value may stand.
            /// </summary>
            public bool[] Roomy;
            /// <summary>
            /// Holes in a pattern with 30 fixed letters or more whose fixed text on both sides has
            /// at least three letters; a short English value may stay there.
            /// </summary>
            public bool[] Framed;
            /// <summary>
            /// Holes the file marks as words, whose value must be in the table or already Russian.
            /// </summary>
            public bool[] Known;
            /// <summary>
            /// Gender form for the kind word in the hole, or -1.
            /// </summary>
            public int[] Form;
            /// <summary>
            /// Form code of 4 or more: the value must be a known kind word.
            /// </summary>
            public bool[] Rarity;
            /// <summary>
            /// Holes for game names; null when the pattern has none.
            /// </summary>
            public bool[] Named;
            /// <summary>
            /// Set on the upper-case copy, so plural forms are written in capitals.
            /// </summary>
            public bool Loud;

            // What a hole stands for: a value inside text, a clause between stops or tags, or a whole line.
            private const byte Value = 0;
            private const byte Clause = 1;
            private const byte Line = 2;

            // The same pattern for lines drawn in capitals, or null when it reads the same.
            public Pattern Shout()
            {
                // Tags in the fixed text are kept as they are; if no part changes, no copy is
                // made.
                var lits = new string[Lits.Length];
                bool same = true;
                for (int k = 0; k < lits.Length; k++)
                {
                    lits[k] = UpperOutside(Lits[k], false);
                    if (!string.Equals(lits[k], Lits[k], StringComparison.Ordinal))
                    {
                        same = false;
                    }
                }

                if (same)
                {
                    return null;
                }

                // MemberwiseClone shares the per-hole arrays with the original; only Lits,
                // Template and Loud differ.
                var loud = (Pattern)MemberwiseClone();
                loud.Lits = lits;
                loud.Template = UpperOutside(Template, true);
                loud.Loud = true;
                return loud;
            }

            public static Pattern Parse(string original, string translation, bool explicitPattern, int[] numbers, int[] words, int[] forms, int[] names = null)
            {
                var lits = new List<string>();
                var slots = new List<int>();
                List<int> ghosts = null;
                var glued = new List<bool>();
                var numeric = new List<bool>();
                string prev = null;
                var lit = new StringBuilder();
                int letters = 0, run = 0;
                var runLens = new List<int>();

                // One pass over the English collects fixed text, holes and letter counts; "{{" and
                // "}}" become literal braces.
                for (int i = 0; i < original.Length; i++)
                {
                    char c = original[i];
                    if (c == '{')
                    {
                        if (i + 1 < original.Length && original[i + 1] == '{')
                        {
                            lit.Append('{');
                            i++;
                            prev = null;
                            continue;
                        }

                        int hole = original.IndexOf('}', i);
                        if (hole < 0)
                        {
                            return null;
                        }

                        // An unclosed '{', a lone '}' or a hole Fmt.FormatIndex rejects makes the
                        // key unusable as a pattern.
                        string spec = original.Substring(i, hole - i + 1);
                        int index = Fmt.FormatIndex(spec);
                        if (index < 0)
                        {
                            return null;
                        }

                        // E.g. "{0}{1} Gold" with "{0}{1}" in the translation keeps one hole for
                        // both, and {1} becomes a ghost skipped when filling.
                        if (prev != null && lit.Length == 0)
                        {
                            // Adjacent holes are matched as one; the translation has to keep them side by side in the same order.
                            if (translation.IndexOf(prev + spec, StringComparison.Ordinal) < 0 || slots.Contains(index))
                            {
                                return null;
                            }
                            if (ghosts == null) { ghosts = new List<int>(); }
                            ghosts.Add(index);
                            prev = spec;
                            i = hole;
                            continue;
                        }

                        prev = spec;

                        // A hole is numeric when it carries a format ("{0:0.0}") or the file lists it as a number.
                        numeric.Add(spec.IndexOf(':') > 0 || (numbers != null && Array.IndexOf(numbers, index) >= 0));
                        glued.Add(lit.Length > 0 && IsLatinLetter(lit[lit.Length - 1]));
                        lits.Add(lit.ToString());
                        runLens.Add(run);
                        run = 0;
                        lit.Length = 0;
                        slots.Add(index);
                        i = hole;
                        continue;
                    }

                    if (c == '}')
                    {
                        if (i + 1 < original.Length && original[i + 1] == '}')
                        {
                            lit.Append('}');
                            i++;
                            continue;
                        }

                        return null;
                    }

                    // A short tag without a brace is copied whole into the fixed text, so its
                    // letters do not count as fixed letters.
                    if (c == '<')
                    {
                        int close = original.IndexOf('>', i);
                        if (close > i && close - i <= 40 && original.IndexOf('{', i, close - i) < 0)
                        {
                            lit.Append(original, i, close - i + 1);
                            i = close;
                            prev = null;
                            continue;
                        }
                    }

                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                    {
                        letters++;
                        run++;
                    }

                    lit.Append(c);
                    prev = null;
                }

                lits.Add(lit.ToString());
                runLens.Add(run);

                // A key without holes is not a pattern.
                if (slots.Count == 0)
                {
                    return null;
                }

                // A pattern taken from the plain strings needs at least three letters of fixed text.
                if (letters < (explicitPattern ? 1 : 3))
                {
                    return null;
                }

                var pattern = new Pattern { Lits = lits.ToArray(), Slots = slots.ToArray(), Template = translation, Ghosts = ghosts == null ? null : ghosts.ToArray(), Tight = letters < 14, Glued = glued.ToArray(), Numeric = numeric.ToArray() };

                // E.g. "MAX {0}" is a counter: one hole and only capitals and spaces around it.
                if (pattern.Tight && pattern.Slots.Length == 1 && letters > 0)
                {
                    bool capitals = true;
                    foreach (string l in pattern.Lits)
                    {
                        for (int q = 0; q < l.Length; q++)
                        {
                            char ch = l[q];
                            if (ch != ' ' && (ch < 'A' || ch > 'Z')) { capitals = false; break; }
                        }
                    }
                    pattern.Counter = capitals;   // "ITEM", "MAX": a count beside a word in capitals
                }

                pattern.Dropped = new bool[pattern.Slots.Length];
                var stated = Fmt.Holes(translation);   // the holes the translation uses, so a hole it leaves out is known
                for (int d = 0; d < pattern.Slots.Length; d++)
                {
                    bool inTarget = false;
                    foreach (string s in stated)
                    {
                        // A hole counts as used whether the translation prints it or picks a
                        // plural form by it.
                        if (Fmt.FormatIndex(s) == pattern.Slots[d] || Fmt.ChoiceIndex(s) == pattern.Slots[d])
                        {
                            inTarget = true;
                        }
                    }
                    pattern.Dropped[d] = !inTarget;
                }

                pattern.Kind = new byte[pattern.Slots.Length];
                pattern.Roomy = new bool[pattern.Slots.Length];
                pattern.Framed = new bool[pattern.Slots.Length];
                pattern.Known = new bool[pattern.Slots.Length];
                pattern.Form = new int[pattern.Slots.Length];
                pattern.Rarity = new bool[pattern.Slots.Length];
                if (names != null && names.Length != 0)
                {
                    pattern.Named = new bool[pattern.Slots.Length];
                    for (int n = 0; n < pattern.Slots.Length; n++) { pattern.Named[n] = Array.IndexOf(names, pattern.Slots[n]) >= 0; }
                }
                for (int n = 0; n < pattern.Slots.Length; n++)   // holes the file marks as words, with the form they take
                {
                    int i = words == null ? -1 : Array.IndexOf(words, pattern.Slots[n]);
                    int code = i >= 0 && forms != null && i < forms.Length ? forms[i] : -1;
                    pattern.Known[n] = i >= 0;
                    // The low two bits are the gender form, and a code of 4 or more also marks a
                    // rarity hole; e.g. 5 gives form 1 and rarity.
                    pattern.Form[n] = code >= 0 ? code & 3 : -1;
                    pattern.Rarity[n] = code >= 4;
                }

                for (int w = 0; w < pattern.Slots.Length; w++)
                {
                    // runLens holds the number of letters in each piece of fixed text, so a hole
                    // is framed by the pieces at w and w + 1.
                    pattern.Framed[w] = letters >= 30 && runLens[w] >= 3 && runLens[w + 1] >= 3;
                }

                // A hole starts a clause after a line start, a tag or a stop, and ends one before a line end,
                // a stop, a tag, or a capital, bracket or dash after a space.
                for (int b = 0; b < pattern.Slots.Length; b++)
                {
                    string here = pattern.Lits[b];
                    string next = pattern.Lits[b + 1];
                    int n = here.Length;
                    // E.g. in "Cost: {0} gold" the hole is a Value, in "Cost: {0}" a Clause, and
                    // in "{0}" alone a Line.
                    bool begins = b == 0 && n == 0, ends = b == pattern.Slots.Length - 1 && next.Length == 0;
                    bool starts = begins || here[n - 1] == '\n', finish = ends || next[0] == '\n';
                    bool lead = starts || here[n - 1] == '>' || (n > 1 && here[n - 1] == ' ' && (here[n - 2] == '.' || here[n - 2] == '!' || here[n - 2] == '?' || here[n - 2] == ':' || here[n - 2] == '-' || here[n - 2] == '>'));
                    bool tail = finish || next[0] == '.' || next[0] == '!' || next[0] == '?' || next[0] == ':' || next[0] == '<'
                                || (next.Length > 1 && next[0] == ' ' && ((next[1] >= 'A' && next[1] <= 'Z') || next[1] == '<' || next[1] == '-' || next[1] == '('))
                                || (next.Length > 2 && next[0] == ' ' && next[1] == ' ' && (next[2] == '(' || next[2] == '-' || next[2] == '<'));
                    pattern.Kind[b] = (starts && finish) ? Line : ((lead && tail) ? Clause : Value);
                    bool dashed = n > 1 && here[n - 1] == ' ' && (here[n - 2] == '\u2013' || here[n - 2] == '\u2014');
                    // Roomy needs a clause start, or a dash and a space, before the hole and a
                    // clause end after it.
                    pattern.Roomy[b] = (lead || dashed) && tail;
                }

                foreach (string l in pattern.Lits)
                {
                    pattern.Weight += l.Length;
                }

                return pattern;
            }

            // Matches a line against the fixed text and fills the translation with the values found.
            public string Apply(string s, int depth)
            {
                int last = Lits.Length - 1;
                string head = Lits[0];
                string tail = Lits[last];
                // Quick rejections: too short, wrong start or wrong end.
                if (s.Length < Weight)
                {
                    return null;
                }

                if (head.Length > 0 && string.CompareOrdinal(s, 0, head, 0, head.Length) != 0)
                {
                    return null;
                }

                int end = s.Length - tail.Length;
                if (tail.Length > 0 && string.CompareOrdinal(s, end, tail, 0, tail.Length) != 0)
                {
                    return null;
                }

                int pos = head.Length;
                // The fixed start and end must not overlap.
                if (pos > end)
                {
                    return null;
                }

                var values = new string[Slots.Length];
                // Each middle piece is found at its first place after the previous one, so values
                // are as short as possible from the left; e.g. "Deal {0} to {1}" on "Deal 5 to to
                // foes" gives "5" and "to foes".
                for (int k = 1; k < last; k++)
                {
                    int at = s.IndexOf(Lits[k], pos, end - pos, StringComparison.Ordinal);
                    if (at < 0)
                    {
                        return null;
                    }

                    values[k - 1] = s.Substring(pos, at - pos);
                    pos = at + Lits[k].Length;
                }

                values[last - 1] = s.Substring(pos, end - pos);

                // Values that must be translated for the line to count.
                int bound = 0;
                for (int w = 0; w < values.Length; w++)
                {
                    string v = values[w];
                    // A numeric value needs a digit, no letters and no blank at either end, so "5"
                    // and "+1.5" pass but "five" and " 5" do not.
                    if (Numeric[w])
                    {
                        if (v.Length > 0 && (IsBlank(v[0]) || IsBlank(v[v.Length - 1])))
                        {
                            return null;
                        }

                        bool digit = false;
                        for (int z = 0; z < v.Length; z++)
                        {
                            if (char.IsLetter(v[z]))
                            {
                                return null;
                            }

                            if (v[z] >= '0' && v[z] <= '9')
                            {
                                digit = true;
                            }
                        }

                        if (!digit)
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // A word hole needs a value the table knows or one already in Russian; a
                        // rarity hole also needs a known kind word.
                        if (Known[w])
                        {
                            if (Exact(v) == null && !HasCyrillic(v))
                            {
                                return null;
                            }

                            if (Rarity[w] && InForm(v, 0, false) == null)
                            {
                                return null;
                            }
                        }
                        else if (Tight && !Simple(v))
                        {
                            // In a tight pattern a value that is not a simple name must build as a
                            // noun phrase; failing that, it must sit in a roomy, used hole among
                            // the first thirty and be a whole piece the tables know or a number
                            // shape, and its bit in bound means it must translate later.
                            if (things == null || Built(v) == null)
                            {
                                if (!Roomy[w] || w >= 30 || Dropped[w])
                                {
                                    return null;
                                }

                                if ((v.Length > 80 || !Whole(v)) && Exact(v) == null && (shapes == null || Shape(v) == null))
                                {
                                    return null;
                                }

                                bound |= 1 << w;
                            }
                        }

                        // A plain value may not hold several sentences or lines; at the start of
                        // the line it may not begin with a blank or hold ": ", and at the end it
                        // may not end with a blank.
                        if (Kind[w] == Value)
                        {
                            if (Several(v))
                            {
                                return null;
                            }

                            if (w == 0 && Lits[0].Length == 0 && v.Length > 0 && v[0] == ' ')
                            {
                                return null;
                            }

                            if (w == 0 && Lits[0].Length == 0 && v.IndexOf(": ", StringComparison.Ordinal) >= 0)
                            {
                                return null;
                            }

                            if (w == values.Length - 1 && Lits[w + 1].Length == 0 && v.Length > 0 && v[v.Length - 1] == ' ')
                            {
                                return null;
                            }
                        }

                        if (Dropped[w])
                        {
                            // A value the translation leaves out may only be a short Latin ending.
                            if (v.Length > 3)
                            {
                                return null;
                            }

                            for (int q = 0; q < v.Length; q++)
                            {
                                if (!IsLatinLetter(v[q]))
                                {
                                    return null;
                                }
                            }
                        }
                        else if (Glued[w] && v.Length > 0 && IsLatinLetter(v[0]))
                        {
                            // E.g. "x{0}" on "x15" takes "15", but on "xylophone" it fails, since
                            // the value would start with a letter.
                            return null;
                        }
                    }
                }

                // Fills the translation left to right; lastSlot and lastEnd remember the hole just
                // filled, for the bracket agreement below.
                var sb = new StringBuilder(Template.Length + s.Length);
                int lastSlot = -1, lastEnd = -1;
                for (int t = 0; t < Template.Length; t++)
                {
                    char c = Template[t];
                    if (c == '{')
                    {
                        if (t + 1 < Template.Length && Template[t + 1] == '{')
                        {
                            sb.Append('{');
                            t++;
                            continue;
                        }

                        int close = Template.IndexOf('}', t);
                        if (close < 0)
                        {
                            return null;
                        }

                        // "{0|one|few|many}": the plural form for the number in the value.
                        int bar = Template.IndexOf('|', t, close - t);
                        if (bar > 0)
                        {
                            int choice = Fmt.ChoiceIndex(Template.Substring(t, close - t + 1));
                            int choiceSlot = choice < 0 ? -1 : Array.IndexOf(Slots, choice);
                            if (choiceSlot < 0)
                            {
                                return null;
                            }

                            // E.g. with forms one|few|many, a value "21" picks the first form, "3"
                            // the second and "11" the third.
                            string form = Template.Substring(bar + 1, close - bar - 1).Split('|')[Plural(values[choiceSlot])];
                            sb.Append(Loud ? Upper(form) : form);
                            t = close;
                            continue;
                        }

                        int index = Fmt.FormatIndex(Template.Substring(t, close - t + 1));
                        int slot = index < 0 ? -1 : Array.IndexOf(Slots, index);
                        if (slot < 0)
                        {
                            // A ghost hole has no value of its own; its text came with the hole
                            // before it.
                            if (index >= 0 && Ghosts != null && Array.IndexOf(Ghosts, index) >= 0)
                            {
                                t = close;
                                continue;
                            }

                            return null;
                        }

                        string raw = values[slot];

                        // "{0} {1}" with a kind word and a noun is built as one name.
                        if (things != null && slot + 1 < values.Length && Lits[slot + 1] == " " && close + 2 < Template.Length && Template[close + 1] == ' ' && Template[close + 2] == '{')
                        {
                            int nextClose = Template.IndexOf('}', close + 2);
                            if (nextClose > 0 && Fmt.FormatIndex(Template.Substring(close + 2, nextClose - close - 1)) == Slots[slot + 1])
                            {
                                string noun = values[slot + 1];
                                // E.g. "{0} {1}" with "Old" and "Mana Charm" builds "Old Mana
                                // Charm" as one name; if the noun has ", more" after it, the part
                                // before the comma is built and the rest translated on its own,
                                // with or without its comma.
                                string both = Built(raw + " " + noun);
                                if (both == null)
                                {
                                    int comma = noun.IndexOf(", ", StringComparison.Ordinal);
                                    string front = comma > 0 ? Built(raw + " " + noun.Substring(0, comma)) : null;
                                    if (front != null)
                                    {
                                        bool cut = false;
                                        string rest = Piece(noun.Substring(comma), depth, ref cut);
                                        if (rest == null && !cut)
                                        {
                                            rest = Piece(noun.Substring(comma + 2), depth, ref cut);
                                            if (rest != null)
                                            {
                                                rest = ", " + rest;
                                            }
                                        }

                                        // A budget cut in that rest drops the whole pattern.
                                        if (cut)
                                        {
                                            return null;
                                        }

                                        if (rest != null)
                                        {
                                            both = front + rest;
                                        }
                                    }
                                }

                                if (both != null)
                                {
                                    sb.Append(both);
                                    t = nextClose;
                                    continue;
                                }
                            }
                        }

                        // A hole with a gender form takes the kind word in that form, with a small
                        // first letter when words already stand before it.
                        if (Form[slot] >= 0 && things != null)
                        {
                            string formed = InForm(raw, Form[slot], Worded(sb));
                            if (formed != null)
                            {
                                sb.Append(formed);
                                lastSlot = slot;
                                lastEnd = close + 1;
                                t = close;
                                continue;
                            }
                        }

                        // A game-name hole takes the name from its table when the value is listed
                        // there.
                        if (Named != null && Named[slot])
                        {
                            string name = GameName(raw);
                            if (name != null)
                            {
                                sb.Append(name);
                                lastSlot = slot;
                                lastEnd = close + 1;
                                t = close;
                                continue;
                            }
                        }

                        bool unknown = false;
                        string done = null;

                        // "{0} ({1})": the bracket can agree with the value before it.
                        if (slot == lastSlot + 1 && slot > 0 && t - lastEnd == 2 && Template[lastEnd] == ' ' && Template[lastEnd + 1] == '(' && Lits[slot] == " (")
                        {
                            done = Agreed(values[slot - 1], raw, depth, ref unknown);
                        }

                        if (done == null)
                        {
                            // Any other value is translated as a piece.
                            done = Piece(raw, depth, ref unknown);
                        }

                        if (unknown)
                        {
                            return null;
                        }

                        // A value marked in bound had to translate, so the line fails without it.
                        if (done == null && (bound & 1 << slot) != 0)
                        {
                            return null;
                        }

                        bool framed = done == null && Framed[slot] && raw.Length <= 200 && raw.IndexOf('<') < 0 && !Several(raw);
                        // An English clause may stay only if it is a simple name or framed.
                        if (done == null && Kind[slot] == Clause && HasLatin(raw) && !Simple(raw) && !framed)
                        {
                            return null;
                        }

                        // A counter's value may not stay in English.
                        if (done == null && Counter && HasLatin(raw))
                        {
                            return null;
                        }

                        // An English value may stay only if it is simple, short (at most 32
                        // characters, four words and no tags) or framed.
                        if (done == null && Kind[slot] == Value && HasLatin(raw) && !Simple(raw) && !Short(raw) && !framed)
                        {
                            return null;
                        }

                        sb.Append(done ?? raw);
                        lastSlot = slot;
                        lastEnd = close + 1;
                        t = close;
                    }
                    else if (c == '}' && t + 1 < Template.Length && Template[t + 1] == '}')
                    {
                        sb.Append('}');
                        t++;
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }

                return sb.ToString();
            }

            // The Russian plural form for the last number in the value: 0 for one, 1 for few, 2 for many.
            internal static int Plural(string v)
            {
                int end = v.Length;
                while (end > 0 && !IsDigit(v[end - 1])) { end--; }
                if (end == 0) { return 2; }   // no number: the form for many
                int start = end;
                while (start > 0 && IsDigit(v[start - 1])) { start--; }

                // A fraction such as "0.5" or "0,5" takes the form for few; "1,000" is a thousands group, not a fraction.
                if (start > 1 && (v[start - 1] == '.' || v[start - 1] == ',') && IsDigit(v[start - 2]) && (v[start - 1] != ',' || end - start != 3))
                {
                    return 1;
                }

                // By the last two digits: 11 to 14 take many, 1 takes one, 2 to 4 take few, the
                // rest many; e.g. "1" gives 0, "22" gives 1, "112" and "25" give 2.
                int tens = end - start >= 2 ? v[end - 2] - '0' : 0;
                int lastDigit = v[end - 1] - '0';
                if (tens == 1)
                {
                    return 2;
                }

                if (lastDigit != 1)
                {
                    return (lastDigit >= 2 && lastDigit <= 4) ? 1 : 2;
                }

                return 0;
            }

            private static bool Several(string v)
            {
                // a break or a sentence inside the value means it is not a word
                for (int j = 0; j < v.Length; j++)
                {
                    char c = v[j];
                    if (c == '\n') { return true; }
                    // A stop counts only with a space and at least one more character after it, so
                    // "Done." at the end is still one piece.
                    if ((c == '.' || c == '!' || c == '?' || c == ';') && j + 2 < v.Length && v[j + 1] == ' ') { return true; }
                }

                return false;
            }

            internal static bool Simple(string v)
            {
                // At most 80 characters, name-like with a single word allowed in any case, and one
                // whole piece.
                return v.Length <= 80 && NameLike(v, true) && Whole(v);
            }

            // A short value of a few words, with no markup.
            private static bool Short(string v)
            {
                const int Wrap = 32, Cell = 4;

                if (v.Length > Wrap || !Whole(v)) { return false; }

                // cells counts blank-separated words; e.g. "Big Red Fire Ball Two" has five and
                // fails.
                int cells = 0; bool inCell = false;
                for (int i = 0; i < v.Length; i++)
                {
                    if (v[i] == '<' || v[i] == '>') { return false; }
                    bool here = !IsBlank(v[i]);
                    if (here && !inCell) { cells++; }
                    inCell = here;
                }

                return cells <= Cell;
            }

            // One piece of text: no outer blanks, no line break, no separator inside, and tags that open and close around it.
            private static bool Whole(string v)
            {
                if (v.Length > 0 && (IsBlank(v[0]) || IsBlank(v[v.Length - 1]))) { return false; }

                int tags = 0;
                for (int i = 0; i < v.Length; i++)
                {
                    char c = v[i];
                    if (c == '\n') { return false; }
                    if (c == '<')
                    {
                        int close = v.IndexOf('>', i);
                        if (close > i && close - i <= 40 && i + 1 < v.Length)
                        {
                            // Closing tags lower the count; an opening tag may stand only at the
                            // very start or while another is open, and once all close nothing may
                            // follow, so "<b>Fire</b>" passes but "Fire <b>Ice</b>" and
                            // "<b>Fire</b> Ice" do not.
                            if (v[i + 1] == '/') { if (--tags < 0) { return false; } }
                            else if (IsLatinLetter(v[i + 1]))
                            {
                                if (tags == 0 && i > 0) { return false; }   // text in front of the tag
                                tags++;
                            }
                            else { continue; }

                            if (tags == 0 && close + 1 < v.Length) { return false; }
                            i = close;
                        }

                        continue;
                    }

                    if (i + 1 >= v.Length)
                    {
                        break;
                    }

                    char next = v[i + 1];
                    // Punctuation and a space with more text after it, a space before '·' or '|',
                    // or two spaces in a row mark a separator inside.
                    if (next == ' ' && (c == ':' || c == ',' || c == '.' || c == '!' || c == '?' || c == ';') && i + 2 < v.Length) { return false; }
                    if (c == ' ' && (next == '\u00B7' || next == '|')) { return false; }
                    if (c == ' ' && next == ' ') { return false; }
                }

                return tags == 0;
            }
        }
    }
}
