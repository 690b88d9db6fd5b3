/*
 * Translates displayed strings into Russian through a chain of lookups and rewrites. T tries the
 * exact dictionary and, on a miss, hands the text to Slow, which drops text without Latin letters,
 * checks the shared memo and calls Derive. Derive tries exact and case-folded entries, built noun
 * phrases and number shapes, then Compose's bucketed patterns and its fixed sequence of splitters,
 * whose pieces go back through Sub or Piece one level deeper. Init runs Load once under Gate to
 * build and publish every table, and fallbacks stays false until Load finishes with a non-empty
 * dictionary. The memo and the log are shared behind Gate, while the step budget, the cut count
 * and Stretch's scratch lists are per thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace RepoRPG_RU
{
    // Translates the strings the game displays into Russian: the exact
    // dictionary first, then case variants, noun phrases built from parts,
    // number shapes and patterns, and finally the string taken apart.
    public static class Loc
    {
        /// <summary>
        /// Lock taken by Init around Load, by Slow and Sub around every memo read and write, and by
        /// Flush around the pending log lines; Slow calls Note while holding it and Flush then
        /// re-enters it, which Monitor allows on the same thread.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Exact source-to-Russian dictionary, compared ordinally. It starts empty, and Load
        /// replaces it in one assignment with the merged table after that table is fully built.
        /// </summary>
        static Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Shortest and longest key lengths in map. The starting values admit no length at all, so
        /// T skips the lookup until Load sets them; with keys of lengths 3 to 40, a 2-character or
        /// a 41-character string never reaches the hash lookup.
        /// </summary>
        static int minLength = int.MaxValue;
        static int maxLength = -1;

        // Patterns bucketed by their first or last two source characters, so
        // a string is tested against a few rules rather than against all of
        // them.
        static Dictionary<string, Pattern[]> byHead;
        /// <summary>
        /// Patterns whose first literal is shorter than two characters but whose last literal has
        /// at least two, keyed by that literal's final two characters.
        /// </summary>
        static Dictionary<string, Pattern[]> byTail;
        /// <summary>
        /// Known English openings and endings with their translations, longest key first; they stay
        /// empty arrays until Load, so Edge's loops do nothing before then.
        /// </summary>
        static KeyValuePair<string, string>[] prefixes = new KeyValuePair<string, string>[0];
        static KeyValuePair<string, string>[] suffixes = new KeyValuePair<string, string>[0];

        // A dictionary entry keyed by its upper-case form, so a string is
        // recognised whatever its case and the case on screen is restored
        // onto the translation.
        sealed class CaseEntry
        {
            public string Key;      // as the author wrote it
            public string Value;    // the Russian translation
        }
        /// <summary>
        /// One entry per upper-cased dictionary key of up to 120 characters without placeholders;
        /// Load decides which spelling owns a key.
        /// </summary>
        static Dictionary<string, CaseEntry> upper;

        // Strings that are one shape with numbers woven in, keyed by the
        // string with its numbers masked.
        static Dictionary<string, string> shapes;

        // Noun phrases built from parts: modifiers in each gender, nouns with
        // their gender, and owners named after " of the ".
        static Dictionary<string, string[]> kinds;
        /// <summary>
        /// Nouns keyed by their upper-case English form. Null when Load found no usable noun, and
        /// every phrase-building path (Built, Gender, InForm, Agreed, the pattern pairing) checks
        /// it first and declines.
        /// </summary>
        static Dictionary<string, Thing> things;
        /// <summary>
        /// Translated owner phrases keyed by the upper-case English text that Parse finds after "
        /// OF THE ".
        /// </summary>
        static Dictionary<string, string> owners;

        /// <summary>
        /// A noun: Gender indexes the per-gender forms array of every modifier in kinds, so it is 0
        /// to 3, and Name is the translated noun written last in a built phrase.
        /// </summary>
        sealed class Thing
        {
            public int Gender;
            public string Name;
        }

        // Patterns with no two-character literal at either end, tried
        // against every string.
        static Pattern[] loose;

        // What this returns for a string does not depend on anything that
        // changes during a run, so results are remembered.
        static Dictionary<string, string> memo;
        /// <summary>
        /// Once the memo holds this many results, Slow empties it before storing a new one, while
        /// Sub just stops adding, so the memo never grows past 6000 entries.
        /// </summary>
        const int MemoLimit = 6000;

        #region Diagnostics

        // Strings left untranslated, written to a file when logging is
        // switched on in the settings.
        static bool logging;
        /// <summary>
        /// Flattened lines already in the log file or already noted in this run, so each is written
        /// once; Load seeds it from the existing file.
        /// </summary>
        static HashSet<string> seen;
        /// <summary>
        /// Lines noted but not yet appended to the file; Flush empties it.
        /// </summary>
        static List<string> pending;
        static string logPath;
        /// <summary>
        /// Environment.TickCount value before which Note does not flush again.
        /// </summary>
        static int nextFlush;
        /// <summary>
        /// Cap on seen: once it holds 4000 lines, Note records nothing new but still flushes what
        /// is pending.
        /// </summary>
        const int MaxLogged = 4000;

        #endregion

        /// <summary>
        /// Number of exact dictionary entries, loading the tables first if that has not happened.
        /// </summary>
        public static int Count { get { Init(); return map.Count; } }

        /// <summary>
        /// The font set up for Russian, or null when no font is available.
        /// </summary>
        public static object MenuFont(string setting)
        {
            // Any exception from the font lookup is turned into null, so the caller gets no font
            // rather than an error.
            try { return Fonts.Pick(setting); }
            catch { return null; }
        }

        /// <summary>
        /// Returns null for null and the same string for ""; otherwise the exact entry if there is
        /// one, else whatever Slow derives, and the input unchanged when nothing fits.
        /// </summary>
        public static string T(string text)
        {
            if (text == null) return null;
            int length = text.Length;
            if (length == 0) return text;
            // The volatile flag is read first, so once loading is done this path never takes a
            // lock.
            if (!ready) Init();

            string value;
            // The length range test costs two comparisons and rules out strings that cannot be
            // keys before any hashing.
            if (length >= minLength && length <= maxLength && map.TryGetValue(text, out value))
                return value;

            // The dictionary is the whole job when there is nothing to fall
            // back to; the rest would only build strings for nobody.
            if (!fallbacks) return text;

            // fallbacks is a shared static, so after one failure on any thread every later call in
            // the process goes back to exact lookups only.
            try { return Slow(text); }
            catch
            {
                // A failure turns the fallbacks off rather than breaking the
                // display.
                fallbacks = false;
                return text;
            }
        }

        // Everything T does when the exact string is not in the dictionary.
        // Kept in its own method so T stays small.
        static string Slow(string text)
        {
            // Text without ASCII letters has nothing left to translate; it is returned as is and
            // never stored in the memo.
            if (!HasLatin(text)) return text;

            string value;
            var gate = Gate;
            lock (gate)
            {
                // A memoized null records that the string was tried and nothing was found, so the
                // original text is returned without trying again.
                if (memo.TryGetValue(text, out value))
                    return value ?? text;
            }

            // The step budget covers one outermost string and every piece it is split into; it is
            // thread-static, so concurrent callers each get their own 4000 steps. cuts is not
            // reset, since Sub and Piece only compare it with a value read earlier.
            steps = 0;
            value = Derive(text, 0);

            lock (gate)
            {
                // A full memo of 6000 entries is emptied whole, and this result then becomes its
                // first entry.
                if (memo.Count >= MemoLimit) memo.Clear();
                memo[text] = value;

                // With logging on, strings left in English or only partly
                // translated are noted.
                if (logging)
                {
                    // For a string with no translation Note gets the text itself when it looks
                    // English, "~ " plus the text when it already mixes Russian with a long
                    // lower-case Latin word, and null otherwise; a translation still carrying such
                    // a word is noted with the result after "  =>  ". Note still runs on null, so
                    // pending lines can flush.
                    if (value == null) Note(LooksEnglish(text) ? text : Leftover(text) ? "~ " + text : null);
                    else if (Leftover(value)) Note("~ " + text + "  =>  " + value);
                }
            }
            return value ?? text;
        }

        // A piece of a larger string. "" and the strings that are already
        // Russian go on unchanged; what gets remembered is the result, since
        // the same piece comes back over and over.
        static string Sub(string text, int depth)
        {
            // Pieces shorter than two characters or without ASCII letters come back as null, which
            // callers read as keep the piece as it is.
            if (text.Length < 2 || !HasLatin(text)) return null;

            // cuts counts the cut-offs (the depth limit, the step budget)
            // since the current outermost string began. A result that came
            // out empty because of one must not be kept in the memo.
            string value;
            var gate = Gate;
            lock (gate)
            {
                // A memo hit may be null, which callers read as no translation for this piece.
                if (memo.TryGetValue(text, out value)) return value;
            }
            int before = cuts;
            value = Derive(text, depth);
            // If the depth or step limit stopped the derivation, cuts has grown since before; the
            // null is returned without being memoized, so a later call with a fresh budget or a
            // shallower depth can still succeed.
            if (value == null && cuts != before) return null;

            // Unlike Slow, a full memo is not cleared here; this piece's result is just not
            // stored.
            lock (gate) { if (memo.Count < MemoLimit) memo[text] = value; }
            return value;
        }

        // A piece, without losing track of which kind of null came back: null
        // because the piece needs no translation ("" and the Russian pieces),
        // or null because rebuilding it was cut off. The second one cannot be
        // left in English, since the matched rule would then release what the
        // caller is still going to assemble.
        static string Piece(string text, int depth, ref bool unknown)
        {
            int before = cuts;
            string value = Sub(text, depth + 1);
            // Sub returns null for both kinds of failure; the cut count before and after the call
            // tells them apart. unknown is only ever set here, never cleared, so one cut piece
            // marks everything the caller builds with the same flag.
            if (value == null && cuts != before) unknown = true;
            return value;
        }

        // The whole string as it sits in the dictionary, whatever its case.
        static string Exact(string text)
        {
            string value;
            // Ordinal lookup without T's length bounds; a miss falls through to the
            // case-insensitive table.
            if (map.TryGetValue(text, out value)) return value;

            return ByCase(text);
        }

        // The whole of the string: from the dictionary, as a built noun
        // phrase, as a number shape, or composed from its parts.
        static string Derive(string text, int depth)
        {
            // The whole-string lookups come first and cost no step; only reaching Compose is
            // counted against the depth limit and the step budget.
            string value = Exact(text);
            if (value != null) return value;
            if (things != null && (value = Built(text)) != null) return value;
            if (shapes != null && (value = Shape(text)) != null) return value;

            // Either limit ends this branch with null and bumps cuts, so every caller up the chain
            // sees a cut-off rather than an untranslatable piece. MaxDepth allows 6 nested pieces;
            // MaxSteps allows 4000 Compose calls per outermost string.
            if (depth >= MaxDepth || ++steps > MaxSteps) { cuts++; return null; }
            value = Compose(text, depth);
            // A composed result that still holds Latin letters goes through Islands, which acts
            // only when Russian is already present, to translate English runs left inside it; when
            // Islands changes nothing the composed value is kept.
            if (value != null && HasLatin(value)) value = Islands(value, depth) ?? value;
            return value;
        }

        // The patterns first, then the string taken apart in the ways the
        // game puts strings together.
        static string Compose(string text, int depth)
        {
            string value;
            Pattern[] bucket;
            if (text.Length >= 2)
            {
                // Each pattern sits in exactly one table, so a string is tried against its head
                // bucket, then its tail bucket, then the catch-all; within each, heavier patterns
                // come first and the first that applies wins.
                if (byHead.TryGetValue(text.Substring(0, 2), out bucket) && (value = Try(bucket, text, depth)) != null) return value;
                if (byTail.TryGetValue(text.Substring(text.Length - 2), out bucket) && (value = Try(bucket, text, depth)) != null) return value;
                if (loose.Length != 0 && (value = Try(loose, text, depth)) != null) return value;
            }

            // Blanks around the string.
            int from = 0, to = text.Length;
            while (from < to && IsBlank(text[from])) from++;
            while (to > from && IsBlank(text[to - 1])) to--;
            // Only when at least one blank was trimmed and two or more characters remain; the
            // blanks are put back around the translated core.
            if (to - from >= 2 && (from > 0 || to < text.Length))
            {
                var inner = Sub(text.Substring(from, to - from), depth + 1);
                if (inner != null) return text.Substring(0, from) + inner + text.Substring(to);
            }

            // Opening tags before the text, closing tags after it.
            int start = 0, end = text.Length;
            // Opening tags are skipped while each closes within 40 characters and is not a closing
            // tag. Example: "<b><i>Sword</i></b>" leaves start at 6, and the closing loop below
            // brings end back to 11, so only "Sword" is translated.
            while (start < end && text[start] == '<')
            {
                int close = text.IndexOf('>', start);
                if (close < 0 || close - start > 40 || text[start + 1] == '/') break;
                start = close + 1;
            }
            // A trailing tag is peeled only if it is a closing tag that starts after start and
            // spans at most 40 characters.
            while (end > start && text[end - 1] == '>')
            {
                int open = text.LastIndexOf('<', end - 1);
                if (open < start || end - open > 40 || open + 1 >= end || text[open + 1] != '/') break;
                end = open;
            }
            // Declined when no tag was peeled or when the tags meet with no text between them.
            if ((start > 0 || end < text.Length) && end > start)
            {
                var inner = Sub(text.Substring(start, end - start), depth + 1);
                if (inner != null) return text.Substring(0, start) + inner + text.Substring(end);
            }

            // The splitters run in this order and the first that gives a result wins: lines,
            // quotations, known openings and endings, tag runs, table cells, sentences, then
            // phrase separators. Wider separators come first, since "  ·  " contains " · " and
            // splitting on the narrow one would leave blanks on every piece.
            if ((value = Parts(text, "\n", Lines, depth)) != null) return value;
            if ((value = Quoted(text, depth)) != null) return value;
            if ((value = Edge(text, depth)) != null) return value;
            if ((value = Runs(text, depth)) != null) return value;
            if ((value = Parts(text, "  ·  ", Cells, depth)) != null) return value;
            if ((value = Parts(text, " · ", Cells, depth)) != null) return value;
            if ((value = Parts(text, " | ", Cells, depth)) != null) return value;
            if ((value = Parts(text, "   ", Cells, depth)) != null) return value;
            if ((value = Sentences(text, depth)) != null) return value;
            if ((value = Parts(text, " + ", Phrase, depth)) != null) return value;
            if ((value = Parts(text, " – ", Phrase, depth)) != null) return value;
            if ((value = Parts(text, " - ", Phrase, depth)) != null) return value;
            // Label mode splits only at the first ": " and needs the part before it to translate
            // when it holds Latin.
            if ((value = Parts(text, ": ", Label, depth)) != null) return value;
            if ((value = Parts(text, ", ", Phrase, depth)) != null) return value;
            if ((value = Bracket(text, depth)) != null) return value;
            // Peel and Counted translate only a core or a name and run after every splitter has
            // declined.
            if ((value = Peel(text, depth)) != null) return value;
            if ((value = Counted(text)) != null) return value;
            // Islands only acts when the text already holds Cyrillic; otherwise this returns null.
            return Islands(text, depth);
        }

        // A modifier in brackets after a noun agrees with the noun before it;
        // what follows a ", " inside the brackets is translated on its own.
        static string Agreed(string outer, string inner, int depth, ref bool unknown)
        {
            // Returns the bracketed modifier in the gender of the noun phrase that ends outer, or
            // null when its first word is not a known modifier, is written in capitals, or the
            // tail of outer does not parse as a noun phrase. Example: outer "Iron Sword" and inner
            // "rusty, old" give the lower-first form of RUSTY for that noun's gender, then ", "
            // and the translation of "old".
            if (things == null) return null;
            int comma = inner.IndexOf(", ", StringComparison.Ordinal);
            string word = comma < 0 ? inner : inner.Substring(0, comma);
            string[] parts;
            // Modifiers are keyed in upper case and capped at 24 characters, the same cap InForm
            // uses.
            if (word.Length > 24 || !kinds.TryGetValue(word.ToUpperInvariant(), out parts)) return null;
            if (string.Equals(word, word.ToUpperInvariant(), StringComparison.Ordinal)) return null;

            // The noun: the trailing run of letters, spaces, apostrophes and
            // hyphens.
            int start = outer.Length;
            while (start > 0 && (IsLatinLetter(outer[start - 1]) || outer[start - 1] == ' ' || outer[start - 1] == '\'' || outer[start - 1] == '-')) start--;
            while (start < outer.Length && outer[start] == ' ') start++;
            // No trailing run of letters was found, for example when outer ends in a digit or
            // bracket, so there is no noun to agree with.
            if (start >= outer.Length) return null;
            int gender = Gender(outer.Substring(start));
            if (gender < 0) return null;

            string form = LowerFirst(parts[gender]);
            // Without ", " only the agreeing form is returned; the caller writes the brackets.
            if (comma < 0) return form;
            string rest = inner.Substring(comma + 2);
            string value = Piece(rest, depth, ref unknown);
            // The rest may stay English only when translating it was not cut off and it is either
            // Latin-free or passes as a name.
            if (value == null && (unknown || HasLatin(rest) && !NameLike(rest, false))) return null;
            return form + ", " + (value ?? rest);
        }

        // "Text (more)" or "Text [more]": the part before the brackets and
        // the part inside them, each translated on its own.
        static string Bracket(string text, int depth)
        {
            // Needs at least six characters and a final ")" or "]"; any other ending declines at
            // once.
            int length = text.Length;
            if (length < 6) return null;
            char close = text[length - 1];
            char open = close == ']' ? '[' : close == ')' ? '(' : '\0';
            if (open == '\0') return null;

            // Scans back from the end counting nesting, so the opening bracket found is the one
            // matching the final bracket, not the nearest one. Example: "Sword (rare)" gives at =
            // 6, head "Sword" and inside "rare".
            int level = 0, at = -1;
            for (int i = length - 1; i >= 0; i--)
            {
                char c = text[i];
                if (c == close) level++;
                else if (c == open && --level == 0) { at = i; break; }
            }
            // The opening bracket must follow a space, leave at least two characters of head, and
            // enclose at least one character.
            if (at < 2 || text[at - 1] != ' ' || at + 1 >= length - 1) return null;

            string head = text.Substring(0, at - 1);
            string inside = text.Substring(at + 1, length - at - 2);
            bool unknown = false;
            string left = Piece(head, depth, ref unknown);
            string right = (open == '(' ? Agreed(head, inside, depth, ref unknown) : null) ?? Piece(inside, depth, ref unknown);
            // Declined on any cut-off or when neither part translates; a part left untranslated
            // must be Latin-free or name-like.
            if (unknown || left == null && right == null) return null;
            if (left == null && HasLatin(head) && !NameLike(head, false)) return null;
            if (right == null && HasLatin(inside) && !NameLike(inside, false)) return null;
            return (left ?? head) + " " + open + (right ?? inside) + close;
        }

        // A quotation at the end of a string, given Russian quote marks.
        static string Quoted(string text, int depth)
        {
            // Walks back from the end over blanks and whole tags to the closing quote; anything
            // else after the quote declines.
            int last = text.Length - 1;
            while (last > 0 && text[last] != '"')
            {
                char c = text[last];
                if (IsBlank(c)) { last--; continue; }
                if (c != '>') return null;
                int open = text.LastIndexOf('<', last);
                if (open < 0 || last - open > 40) return null;
                last = open - 1;
            }
            if (last <= 0) return null;
            int first = text.IndexOf('"');
            // At least two characters must lie between the first and the last quote, and the
            // quoted text itself must translate.
            if (first >= last - 2) return null;

            bool unknown = false;
            string quote = Piece(text.Substring(first + 1, last - first - 1), depth, ref unknown);
            if (quote == null) return null;

            // Blanks and opening tags before the quote stay with it.
            int lead = first;
            while (lead > 0)
            {
                char c = text[lead - 1];
                if (IsBlank(c)) { lead--; continue; }
                if (c != '>') break;
                int open = text.LastIndexOf('<', lead - 1);
                if (open < 0 || lead - open > 41 || open + 1 >= lead || text[open + 1] == '/') break;
                lead = open;
            }
            string head = text.Substring(0, lead);
            string value = null;
            // Text before the quote is translated only when it holds Latin. Example: 'Says "Hello
            // there"' keeps the blank before the first quote and returns the translation of
            // "Says", that blank, and the translated quote inside «».
            if (head.Length > 0 && HasLatin(head))
            {
                value = Piece(head, depth, ref unknown);
                if (unknown || value == null && !NameLike(head, false)) return null;
            }
            return (value ?? head) + text.Substring(lead, first - lead) + "«" + quote + "»" + text.Substring(last + 1);
        }

        // A name followed by a count ("Blade x2", "Gem 3/4"): only the name
        // is translated.
        static string Counted(string text)
        {
            // Example: "Blade x2" has its last space at 5 and the tail "x2", so Named("Blade")
            // plus " x2" is returned. The tail may be at most 11 characters and the name at least
            // 2.
            int space = text.LastIndexOf(' ');
            if (space < 2 || space == text.Length - 1 || text.Length - space > 12) return null;
            bool digits = false;
            for (int i = space + 1; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= '0' && c <= '9') { digits = true; continue; }
                // Only the first character after the space may be "x" or "×"; everything else must
                // be digits or number punctuation, and at least one digit is required.
                if (i == space + 1 && (c == 'x' || c == '×')) continue;
                if (c != '.' && c != ',' && c != '%' && c != '+' && c != '-' && c != '/' && c != '\u00A0') return null;
            }
            if (!digits) return null;
            // The name goes through Named only, a whole-string lookup or built phrase, so Counted
            // never recurses and costs no step.
            string name = Named(text.Substring(0, space));
            return name == null ? null : name + text.Substring(space);
        }

        // English runs left inside a string that already holds Russian,
        // taken line by line and between tags.
        static string Islands(string text, int depth)
        {
            if (!HasCyrillic(text)) return null;
            StringBuilder sb = null;
            int length = text.Length, copied = 0;
            for (int from = 0; from < length; )
            {
                // A stretch ends at a line break or at a '<' that closes within 40 characters;
                // russian records whether the stretch itself holds Cyrillic, which relaxes
                // Stretch's check on untranslated runs.
                int to = from;
                bool russian = false;
                for (; to < length; to++)
                {
                    char c = text[to];
                    if (c == '\n') break;
                    if (c == '<')
                    {
                        int close = text.IndexOf('>', to);
                        if (close > to && close - to <= 40) break;
                    }
                    if (c >= 1024 && c <= 1279) russian = true;
                }
                // Stretch writes into the shared builder only when it changes something, so sb
                // stays null and Islands returns null when no run in any stretch translated.
                Stretch(text, from, to, russian, depth, ref sb, ref copied);
                if (to >= length) break;
                // The next stretch starts after the line break or after the tag's '>'.
                from = text[to] == '\n' ? to + 1 : text.IndexOf('>', to) + 1;
            }
            if (sb == null) return null;
            sb.Append(text, copied, length - copied);
            return sb.ToString();
        }

        // One stretch of Islands: each run of Latin words is translated as a
        // name. The stretch is left alone when a run can be neither translated
        // nor passed as a name beside Russian text, or when two runs are
        // parted by nothing but a number.
        static void Stretch(string text, int from, int to, bool russian, int depth, ref StringBuilder sb, ref int copied)
        {
            // The scratch lists are thread-static, allocated on first use and cleared on each
            // entry.
            var starts = runStart ?? (runStart = new List<int>(8));
            var ends = runEnd ?? (runEnd = new List<int>(8));
            var values = runText ?? (runText = new List<string>(8));
            starts.Clear();
            ends.Clear();
            values.Clear();

            int length = text.Length;
            bool any = false;
            for (int i = from; i < to; )
            {
                // A run starts only at a Latin letter not preceded by a letter, digit or
                // underscore.
                if (!IsLatinLetter(text[i]) || i > 0 && IsWordChar(text[i - 1])) { i++; continue; }

                int start = i, end = i, pos = i;
                // A run extends over words joined by apostrophes or hyphens, across a single space
                // or '/' into another Latin word, and across " & "; for example "Salt & Pepper
                // Jar" is one run.
                while (pos < to && IsLatinLetter(text[pos]))
                {
                    // "Blade x2": the count is not part of the name.
                    if (pos > start && text[pos] == 'x' && pos + 1 < to && IsDigit(text[pos + 1])) break;
                    while (pos < to && (IsWordChar(text[pos]) || (text[pos] == '\'' || text[pos] == '-') && pos + 1 < to && IsWordChar(text[pos + 1]))) pos++;
                    end = pos;
                    if (pos + 1 < to && (text[pos] == ' ' || text[pos] == '/') && IsLatinLetter(text[pos + 1])) { pos++; continue; }
                    if (pos + 3 >= to || text[pos] != ' ' || text[pos + 1] != '&' || text[pos + 2] != ' ' || !IsLatinLetter(text[pos + 3])) break;
                    pos += 3;
                }

                if (end > start)
                {
                    string value = null;
                    // Runs of one letter and a run covering the whole text are not looked up.
                    // Named is tried first, then Names for a sequence of known names.
                    if (end - start >= 2 && (start != 0 || end != length))
                    {
                        string run = text.Substring(start, end - start);
                        value = Named(run) ?? Names(run);
                    }
                    // A number alone between two runs leaves the whole stretch untouched, because
                    // nothing has been written yet; Stretch only writes after its loop.
                    if (starts.Count > 0 && OnlyNumber(text, ends[ends.Count - 1], start)) return;
                    // An untranslated run is tolerated only inside a stretch that holds Russian
                    // and only if it passes leniently as a name; otherwise the stretch is left as
                    // it is.
                    if (value == null && (!russian || !NameLike(text.Substring(start, end - start), true))) return;
                    if (value != null)
                    {
                        // A number just before the name is translated with it.
                        int number = start;
                        // Example: in "Получено 3 Gems" the run "Gems" starts at 11; number steps
                        // back over the space and lead over "3", so "3 Gems" is translated as a
                        // whole and, if the result differs, replaces the number too.
                        if (number > from && text[number - 1] == ' ') number--;
                        int lead = number;
                        // lead moves back over digits, and over a '.', ',' or non-breaking space
                        // only when it sits between two digits, so "1,5 Gems" keeps the whole
                        // number while a comma closing a clause is not taken.
                        while (lead > from && (IsDigit(text[lead - 1]) || (text[lead - 1] == '.' || text[lead - 1] == ',' || text[lead - 1] == '\u00A0')
                            && lead - 1 > from && IsDigit(text[lead - 2]) && lead < number && IsDigit(text[lead]))) lead--;
                        // The number must start a word, and the depth limit must leave room for
                        // one more level.
                        if (lead < number && number < start && (lead == from || !IsWordChar(text[lead - 1])) && depth < MaxDepth)
                        {
                            string whole = text.Substring(lead, end - lead);
                            string translated = Sub(whole, depth + 1);
                            if (translated != null && !string.Equals(translated, whole, StringComparison.Ordinal))
                            {
                                start = lead;
                                value = translated;
                            }
                        }
                    }
                    starts.Add(start);
                    ends.Add(end);
                    values.Add(value);
                    if (value != null) any = true;
                }
                i = end > start ? end : start + 1;
            }

            // Nothing translated leaves the stretch alone; otherwise each translated run is
            // written after the text copied since the previous one, and untranslated runs stay
            // inside that copied text.
            if (!any) return;
            for (int k = 0; k < starts.Count; k++)
            {
                if (values[k] == null) continue;
                if (sb == null) sb = new StringBuilder(length + 16);
                sb.Append(text, copied, starts[k] - copied).Append(values[k]);
                copied = ends[k];
            }
        }

        // Nothing but a number (and blanks) between [from] and [to].
        static bool OnlyNumber(string text, int from, int to)
        {
            // Example: " 12 " or "1,5" counts, " - " or "and" does not; a '.' or ',' is accepted
            // only between two digits, and at least one digit is required.
            bool digits = false;
            for (int i = from; i < to; i++)
            {
                char c = text[i];
                if (IsDigit(c)) { digits = true; continue; }
                if (c == ' ' || c == '\u00A0') continue;
                if ((c != '.' && c != ',') || i <= from || !IsDigit(text[i - 1]) || i + 1 >= to || !IsDigit(text[i + 1])) return false;
            }
            return digits;
        }

        #region Dynamic strings

        // Stands for a number in a shape's key.
        const char NumberMark = '\u0001';

        /// <summary>
        /// Per-thread lists of Stretch's runs: the start, end and translation of each.
        /// </summary>
        [ThreadStatic] static List<int> runStart;
        [ThreadStatic] static List<int> runEnd;
        [ThreadStatic] static List<string> runText;

        /// <summary>
        /// Compose calls made for the current outermost string on this thread; Slow resets it.
        /// </summary>
        [ThreadStatic] static int steps;
        const int MaxSteps = 4000;

        /// <summary>
        /// Most modifiers a built phrase may have, and the size of Parse's found array.
        /// </summary>
        const int MaxKinds = 4;

        // How Parts treats the pieces around a separator.
        const int Lines = 0;
        /// <summary>
        /// Cells: pieces may stay as non-name English as long as no more of them do so than
        /// translate, and a piece that is a known modifier agrees with the piece before it. Lines,
        /// mode 0, keeps any untranslated piece.
        /// </summary>
        const int Cells = 1;
        /// <summary>
        /// Phrase: an untranslated piece holding Latin must pass as a name.
        /// </summary>
        const int Phrase = 2;
        /// <summary>
        /// Label: one split at the first separator, and the part before it must translate if it
        /// holds Latin.
        /// </summary>
        const int Label = 3;

        static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        // End of a number starting at [i]. Digit groups parted by a
        // non-breaking space ("1 552") and a decimal part ("0,37") stay in
        // one piece.
        static int NumberEnd(string s, int i)
        {
            // Example: for "1 552,37" with a non-breaking space, from 0 the digit run ends at 1,
            // the group " 552" moves it to 5, and ",37" to 8. A group is taken when three digits
            // follow the space, and a decimal mark only when a digit follows it.
            int last = s.Length;
            int j = i;
            while (j < last && IsDigit(s[j])) j++;
            for (; j + 3 < last && (s[j] == '\u00A0' || s[j] == '\u202F')
                && IsDigit(s[j + 1]) && IsDigit(s[j + 2]) && IsDigit(s[j + 3]); j += 4) { }
            if (j + 1 < last && (s[j] == '.' || s[j] == ','))
                if (IsDigit(s[j + 1]))
                    for (j += 2; j < last && IsDigit(s[j]); j++) { }
            return j;
        }

        // A string recognised with its numbers masked; {0}, {1} in the
        // translation mark where the numbers go, in any order.
        static string Shape(string text)
        {
            // Text with no digit cannot match a shape and is declined before any building.
            int length = text.Length;
            int first = 0;
            while (first < length && !IsDigit(text[first])) first++;
            if (first == length) return null;

            var key = new StringBuilder(length);
            var numbers = new List<string>(MaxKinds);
            int from = 0;
            int i = first;
            while (i < length)
            {
                if (!IsDigit(text[i])) { i++; continue; }
                int end = NumberEnd(text, i);
                // Example: "Wave 3 of 10" becomes the key "Wave ", NumberMark, " of ", NumberMark,
                // with numbers "3" and "10"; a template that names {1} before {0} writes 10 before
                // 3.
                key.Append(text, from, i - from).Append(NumberMark);
                numbers.Add(text.Substring(i, end - i));
                from = i = end;
            }
            key.Append(text, from, length - from);

            string template;
            // Only the masked key is looked up, so the text must match the shape exactly apart
            // from its numbers.
            if (!shapes.TryGetValue(key.ToString(), out template)) return null;

            var sb = new StringBuilder(template.Length + 16);
            for (int j = 0; j < template.Length; j++)
            {
                char c = template[j];
                if (c != '{') { sb.Append(c); continue; }
                int close = template.IndexOf('}', j);
                int index = close < 0 ? -1 : Fmt.FormatIndex(template.Substring(j, close - j + 1));
                // A hole naming a number the text does not have, an unclosed hole, or one for
                // which Fmt.FormatIndex gives a negative index declines the shape.
                if (index < 0 || index >= numbers.Count) return null;
                sb.Append(numbers[index]);
                j = close;
            }
            return sb.ToString();
        }

        // A modifier in the form for the given gender, in capitals when the
        // word was, and with a lower-case first letter inside a phrase.
        static string InForm(string word, int gender, bool inside)
        {
            string[] parts;
            // Declined unless phrases are loaded and the word, 2 to 24 characters, is a known
            // modifier in any case.
            if (things == null || word.Length < 2 || word.Length > 24
                || !kinds.TryGetValue(word.ToUpperInvariant(), out parts))
                return null;

            // An all-capitals word gets its form in capitals; otherwise the stored form is used,
            // lower-first when something precedes it in the phrase.
            if (string.Equals(word, word.ToUpperInvariant(), StringComparison.Ordinal))
                return Upper(parts[gender]);
            return inside ? LowerFirst(parts[gender]) : parts[gender];
        }

        static string Beside(int gender, string word)
        {
            // A negative gender means the neighbour did not parse as a noun phrase.
            return gender < 0 ? null : InForm(word, gender, false);
        }

        // Whether anything written so far has letters outside tags.
        static bool Worded(StringBuilder sb)
        {
            // Characters between '<' and '>' are ignored, so output holding only tags so far
            // counts as empty and the next modifier keeps its capital.
            bool tag = false;
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c == '<') tag = true;
                else if (c == '>') tag = false;
                else if (!tag && char.IsLetter(c)) return true;
            }
            return false;
        }

        // A string translated whole: from the dictionary or built as a noun
        // phrase.
        static string Named(string text)
        {
            // Never recurses into Compose, so it costs no step and cannot be cut off.
            string value = Exact(text);
            if (value == null)
            {
                if (things == null) return null;
                value = Built(text);
            }
            return value;
        }

        // A noun phrase built from its parts: up to four modifiers, a noun,
        // and an owner after " of the ". The modifiers take the noun's
        // gender, and the case of the original is kept.
        static string Built(string text)
        {
            var found = new string[MaxKinds][];
            int count;
            string owner;
            bool lower;
            var thing = Parse(text, found, out count, out owner, out lower);
            // A bare noun is left to the dictionary; a built phrase needs at least one modifier or
            // an owner.
            if (thing == null || count == 0 && owner == null) return null;

            var sb = new StringBuilder(text.Length + 24);
            for (int i = 0; i < count; i++)
            {
                // Each modifier takes its form for the noun's gender; only the first keeps its
                // capital.
                var form = found[i][thing.Gender];
                sb.Append(i == 0 ? form : LowerFirst(form)).Append(' ');
            }
            // The noun is lower-first when modifiers precede it, so the phrase reads as one.
            sb.Append(count == 0 ? thing.Name : LowerFirst(thing.Name));
            if (owner != null) sb.Append(' ').Append(owner);

            string built = sb.ToString();
            // Case follows the source: no lower-case letters gives all capitals, a first character
            // that is not a lower-case letter gives a capital first letter, and a lower-case first
            // letter gives a lower-case one. Example: "RUSTY SWORD" yields the built phrase in
            // capitals.
            if (!lower) return Upper(built);
            if (text[0] < 'a' || text[0] > 'z') return UpperFirst(built);
            return LowerFirst(built);
        }

        // The gender of a string that parses as a noun phrase, or -1.
        static int Gender(string text)
        {
            // Parses only for the gender; the modifiers found are thrown away.
            if (things == null) return -1;
            int count;
            string owner;
            bool lower;
            var thing = Parse(text, new string[MaxKinds][], out count, out owner, out lower);
            return thing == null ? -1 : thing.Gender;
        }

        static Thing Parse(string text, string[][] found, out int count, out string owner, out bool lower)
        {
            // Accepts 2 to 120 characters of ASCII letters, apostrophes, hyphens and single inner
            // spaces; lower records whether any lower-case letter occurs, which Built uses to
            // restore the case.
            count = 0; owner = null; lower = false;
            int length = text.Length;
            // Latin letters, apostrophes, hyphens and single spaces only.
            if (length < 2 || length > 120) return null;
            for (int i = 0; i < length; i++)
            {
                char c = text[i];
                if (c == ' ')
                {
                    if (i == 0 || i == length - 1 || text[i - 1] == ' ') return null;
                }
                else if (c >= 'a' && c <= 'z') lower = true;
                else if (!(c >= 'A' && c <= 'Z') && c != '\'' && c != '-') return null;
            }

            // "Chair of the Tyrant": the owner is translated on its own.
            string u = lower ? text.ToUpperInvariant() : text;
            // The last " OF THE " is used, and what follows must be a whole known owner phrase;
            // otherwise owner is null and the entire text must parse as modifiers and a noun.
            int of = u.LastIndexOf(" OF THE ", StringComparison.Ordinal);
            if (of > 0 && owners.TryGetValue(u.Substring(of + " OF THE ".Length), out owner))
                u = u.Substring(0, of);
            else owner = null;
            return Kinds(u, 0, found, ref count);
        }

        // A noun at [from], or a modifier of up to three words followed by
        // the rest of the phrase.
        static Thing Kinds(string u, int from, string[][] found, ref int count)
        {
            Thing thing;
            // The remainder as a whole noun is tried first, so a compound noun wins over reading
            // its first word as a modifier.
            if (things.TryGetValue(from == 0 ? u : u.Substring(from), out thing)) return thing;
            // With four modifiers already found no further split is tried.
            if (count == MaxKinds) return null;

            int space = from;
            // A modifier may span one to three words; each match recurses on the rest and is
            // undone when the rest fails. Example: "RUSTY IRON SWORD" tries "RUSTY", then "IRON"
            // within the rest, ending at the noun "SWORD".
            for (int words = 0; words < 3; words++)
            {
                space = u.IndexOf(' ', space + 1);
                if (space < 0) break;
                string[] parts;
                if (kinds.TryGetValue(u.Substring(from, space - from), out parts))
                {
                    found[count++] = parts;
                    thing = Kinds(u, space + 1, found, ref count);
                    if (thing != null) return thing;
                    count--;
                }
            }
            return null;
        }

        // A run of capitalised words translated as a sequence of known names.
        static string Names(string run)
        {
            // Only multi-word runs of at most 120 characters starting with a capital letter are
            // tried.
            if (run.Length > 120 || run.IndexOf(' ') < 0 || !IsUpperLetter(run[0])) return null;

            var sb = new StringBuilder(run.Length + 16);
            // The budget of 200 dictionary lookups is shared by the whole backtracking search, so
            // a long run fails instead of exploring every split.
            int budget = 200;
            return NamesFrom(run, 0, sb, ref budget) ? sb.ToString() : null;
        }

        // The greedy longest match, backtracking when the rest does not
        // translate: committing to the longest run of words would block a
        // compound name made of two shorter ones. The budget bounds the
        // search.
        static bool NamesFrom(string run, int from, StringBuilder sb, ref int budget)
        {
            int mark = sb.Length;
            // Ends are tried from longest to shortest, and a split point must be a space followed
            // by a capital letter. Example: "Iron Gate Key" tries "Iron Gate" then "Key"; if "Key"
            // is unknown it backs off to "Iron" followed by "Gate Key".
            for (int end = run.Length; end > from; end--)
            {
                if (end < run.Length && (run[end] != ' ' || end + 1 >= run.Length || !IsUpperLetter(run[end + 1])))
                    continue;
                // At the top level the whole run was already tried by Named, so it is skipped
                // here.
                if (from == 0 && end == run.Length) continue;
                if (--budget < 0) return false;
                string value = Exact(run.Substring(from, end - from));
                if (value == null) continue;
                if (from > 0) sb.Append(' ');
                sb.Append(value);
                if (end == run.Length || NamesFrom(run, end + 1, sb, ref budget)) return true;
                // Rolls back whatever the failed continuation appended before a shorter head is
                // tried.
                sb.Length = mark;
            }
            return false;
        }

        static bool IsWordChar(char c) { return IsLatinLetter(c) || (c >= '0' && c <= '9') || c == '_'; }

        static bool IsBlank(char c) { return c == ' ' || c == '\n' || c == '\r' || c == '\t'; }

        static bool IsLatinLetter(char c)
        {
            return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';
        }

        // Known openings and endings from the dictionary: the affordance is
        // translated on its own and whatever is left is handed back to the
        // rest of the rules.
        static string Edge(string text, int depth)
        {
            // A known ending after something that translates or passes as a
            // name.
            for (int i = 0; i < suffixes.Length; i++)
            {
                // Suffixes are longest first, so the longest known ending that fits is used. The
                // part before it must translate or, when not cut off, be a simple name; for
                // example "Sword, broken" with a known ending ", broken" returns the translation
                // of "Sword" followed by that ending's translation.
                var suffix = suffixes[i].Key;
                if (text.Length > suffix.Length && text.EndsWith(suffix, StringComparison.Ordinal))
                {
                    var left = text.Substring(0, text.Length - suffix.Length);
                    bool unknown = false;
                    var translated = Piece(left, depth, ref unknown);
                    if (translated != null || !unknown && Pattern.Simple(left) && NameLike(left, false))
                        return (translated ?? left) + suffixes[i].Value;
                }
            }

            // A Russian ending already in place after text still in English.
            if (!IsLatinLetter(text[text.Length - 1]))
                for (int i = 0; i < suffixes.Length; i++)
                {
                    // This second pass only runs when the string does not end in a Latin letter;
                    // it looks for a Cyrillic ending of three or more characters already in place
                    // and translates the English in front of it.
                    var suffix = suffixes[i].Value;
                    if (suffix.Length >= 3 && text.Length > suffix.Length && HasCyrillic(suffix)
                        && text.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        var value = Sub(text.Substring(0, text.Length - suffix.Length), depth + 1);
                        if (value != null) return value + suffix;
                    }
                }

            // Openings work like endings: the text after a known opening must translate or pass as
            // a simple name.
            for (int i = 0; i < prefixes.Length; i++)
            {
                var prefix = prefixes[i].Key;
                if (text.Length > prefix.Length && text.StartsWith(prefix, StringComparison.Ordinal))
                {
                    var right = text.Substring(prefix.Length);
                    bool unknown = false;
                    var translated = Piece(right, depth, ref unknown);
                    if (translated != null || !unknown && Pattern.Simple(right) && NameLike(right, false))
                        return prefixes[i].Value + (translated ?? right);
                }
            }
            return null;
        }

        // Whether text may stay in English as a name: one line with balanced
        // brackets, at most 60 characters outside tags, and up to four words
        // where a word in lower case is neither the first nor longer than
        // three letters ("Chair of the Tyrant").
        internal static bool NameLike(string v, bool lenient)
        {
            // letters counts every character outside tags, not only letters; words counts runs of
            // letters, digits, apostrophes and underscores; dictionary counts those runs that
            // start with a Latin letter; noPull turns false once a Latin word starts in lower case
            // and is either the first Latin word or four letters or longer.
            int words = 0, dictionary = 0, letters = 0, parens = 0, brackets = 0;
            bool fresh = false;
            bool noPull = true;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (c == '\n') return false;
                if (c == '<')
                {
                    int close = v.IndexOf('>', i);
                    if (close > i && close - i <= 40) { i = close; fresh = false; continue; }
                }
                letters++;
                if (c == '(') parens++;
                else if (c == ')') { if (--parens < 0) return false; }
                else if (c == '[') brackets++;
                else if (c == ']') { if (--brackets < 0) return false; }
                bool word = IsLatinLetter(c);
                if (word || c >= '0' && c <= '9' || c == '\'' || c == '_')
                {
                    if (!fresh) { fresh = true; words++; if (word) { dictionary++;
                        // Lower-case words may only be short joining words.
                        if (c < 'A' || c > 'Z')
                        {
                            int n = 1;
                            while (i + n < v.Length && IsLatinLetter(v[i + n])) n++;
                            // Example: in "Chair of the Tyrant" the words "of" and "the" are lower
                            // case but short and not first, so noPull stays true; "open the door"
                            // starts in lower case and fails.
                            if (dictionary == 1 || n >= 4) noPull = false;
                        } } }
                } else fresh = false;
            }
            if (parens != 0 || brackets != 0) return false;
            // Once its brackets balance, text with no Latin word, such as a number or pure
            // Russian, always passes.
            if (dictionary == 0) return true;
            if (letters > 60) return false;
            // Lenient mode accepts any single word, even a long lower-case one, within the
            // 60-character cap.
            if (lenient && words == 1) return true;
            return noPull && dictionary <= 4;
        }

        // A string made of pieces around a separator, each translated on its
        // own. A piece left in English must pass as a name (in Cells mode a
        // few may not), a Label needs something after its separator, and at
        // least one piece has to translate.
        static string Parts(string text, string sep, int mode, int depth)
        {
            int i = text.IndexOf(sep, StringComparison.Ordinal);
            if (i < 0) return null;

            StringBuilder sb = null;
            int from = 0, seps = 0, betters = 0, leftover = 0;
            string other = null;
            while (true)
            {
                int end = i < 0 ? text.Length : i;
                var piece = text.Substring(from, end - from);
                var unknown = false;
                // In Cells mode a piece first tries to agree, as a modifier, with the piece before
                // it; Gender parses the raw previous piece, not its translation.
                var rule = mode == 1 && other != null ? Beside(Gender(other), piece) : null;
                if (rule == null) rule = Piece(piece, depth, ref unknown);
                var value = rule;
                other = piece;
                // A cut-off in any piece declines the whole split, since that piece cannot be left
                // in English.
                if (unknown) return null;
                if (value != null) betters++;
                else if (mode != 0 && HasLatin(piece))
                {
                    // In Label mode the part before the separator must translate when it holds
                    // Latin.
                    if (mode == 3 && seps == 0) return null;
                    if (!NameLike(piece, false))
                    {
                        // A non-name piece counts as a leftover only in Cells mode; any other mode
                        // declines.
                        if (mode != 1) return null;
                        leftover++;
                    }
                }
                if (sb == null) sb = new StringBuilder(text.Length + 16);
                sb.Append(value ?? piece);
                if (i < 0) break;
                sb.Append(sep);
                from = i + sep.Length;
                seps++;
                // Label mode stops after the first separator, so everything after it goes to Piece
                // whole, later separators included.
                i = mode == 3 ? -1 : text.IndexOf(sep, from, StringComparison.Ordinal);
            }
            // Example: three cells where one translates and two stay English and fail NameLike
            // give betters 1 and leftover 2, so the split is declined; with one such leftover it
            // is accepted.
            return betters > 0 && betters >= leftover ? sb.ToString() : null;
        }

        // Several sentences in one string, each translated on its own.
        // Declined when any sentence with English in it stays untranslated.
        static string Sentences(string text, int depth)
        {
            StringBuilder sb = null;
            int from = 0, sentences = 0;
            for (int i = 0; i + 2 < text.Length; i++)
            {
                char c = text[i];
                // A break is taken after '.', '!' or '?' followed by a space and then a capital
                // letter, a tag, an opening bracket or a digit; the punctuation stays with its
                // sentence and one space is written back.
                if ((c == '.' || c == '!' || c == '?') && text[i + 1] == ' ')
                {
                    char d = text[i + 2];
                    if (d >= 'A' && d <= 'Z' || d == '<' || d == '(' || d == '[' || d >= '0' && d <= '9')
                    {
                        var piece = text.Substring(from, i + 1 - from);
                        var value = Sub(piece, depth + 1);
                        // A sentence that holds Latin but does not translate declines the whole
                        // split; there is no name allowance here.
                        if (value == null && HasLatin(piece)) return null;
                        if (sb == null) sb = new StringBuilder(text.Length + 16);
                        sb.Append(value ?? piece).Append(' ');
                        from = i + 2;
                        sentences++;
                    }
                }
            }

            // Text with no sentence break declines; the last sentence must also translate or be
            // Latin-free.
            if (sentences == 0) return null;
            var last = text.Substring(from);
            var rest = Sub(last, depth + 1);
            if (rest == null && HasLatin(last)) return null;
            return sb.Append(rest ?? last).ToString();
        }

        // The text between tags, each run translated on its own with the tags
        // kept. A modifier after a run that is a noun phrase takes that
        // noun's gender. Declined when nothing was translated.
        static string Runs(string text, int depth)
        {
            int i = text.IndexOf('<');
            if (i < 0) return null;

            var sb = new StringBuilder(text.Length + 16);
            int from = 0, pos = i, runs = 0, betters = 0, gender = -1;
            bool unknown = false;
            while (pos >= 0 && pos < text.Length)
            {
                int close = text.IndexOf('>', pos);
                // Only a '<' followed by '/' or an ASCII letter, closed within 40 characters with
                // no other '<' inside, counts as a tag; any other '<' is treated as text and the
                // search moves to the next one.
                if (close <= pos || close - pos > 40 || pos + 1 >= text.Length
                    || (text[pos + 1] != '/' && (text[pos + 1] < 'a' || text[pos + 1] > 'z') && (text[pos + 1] < 'A' || text[pos + 1] > 'Z'))
                    || text.IndexOf('<', pos + 1, close - pos - 1) >= 0)
                { pos = text.IndexOf('<', pos + 1); continue; }
                if (pos > from)
                {
                    var plain = text.Substring(from, pos - from);
                    // Text between tags first tries to agree, as a modifier, with the last run
                    // that parsed as a noun phrase, then is translated as a piece. Example: in
                    // "<color=red>Iron Sword</color> <b>rusty</b>" the run "rusty" takes the
                    // gender of "Iron Sword", and the single space between the tags is kept as it
                    // is.
                    var value = Beside(gender, plain) ?? Piece(plain, depth, ref unknown);
                    if (unknown) return null;
                    // The gender carries forward to later runs until another run parses as a noun
                    // phrase.
                    if (things != null && plain.Length <= 120 && IsLatinLetter(plain[0]))
                    {
                        var g = Gender(plain);
                        if (g >= 0) gender = g;
                    }
                    if (value != null) betters++;
                    sb.Append(value ?? plain);
                }
                sb.Append(text, pos, close - pos + 1);
                runs++;
                from = close + 1;
                pos = text.IndexOf('<', from);
            }
            if (runs == 0) return null;
            if (from < text.Length)
            {
                var plain = text.Substring(from);
                var value = Beside(gender, plain) ?? Piece(plain, depth, ref unknown);
                if (unknown) return null;
                if (value != null) betters++;
                sb.Append(value ?? plain);
            }
            // Declined when no run translated, so the string falls through to the later rules.
            if (betters == 0) return null;
            return sb.ToString();
        }

        // Characters peeled off the ends of a string: blanks, ASCII
        // punctuation other than tag, brace and percent marks, arrows and
        // other symbol blocks, bullets, dashes, typographic quotes, the
        // multiplication sign and the non-breaking space.
        static bool Peelable(char c)
        {
            if (c <= ' ') return true;
            // Digits, letters and the characters of tags, placeholders and percentages are never
            // peeled, so "50%" or "{0}" stays in the core.
            if (c >= '0' && c <= '9' || IsLatinLetter(c) || c == '<' || c == '>' || c == '{' || c == '}' || c == '%') return false;
            if (c < 128) return true;
            if (c >= '\u2190' && c <= '\u21FF' || c >= '\u25A0' && c <= '\u25FF' || c >= '\u2600' && c <= '\u27BF') return true;
            return c == '\u2022' || c == '\u00B7' || c == '\u2026' || c == '\u2013' || c == '\u2014' || c == '\u00D7'
                || c == '\u2018' || c == '\u2019' || c == '\u201C' || c == '\u201D' || c == '\u2039' || c == '\u203A' || c == '\u00A0';
        }

        static string Peel(string text, int depth)
        {
            int from = 0, to = text.Length;
            // A leading "> " is dropped from the front before peeling.
            if (to > 2 && text[0] == '>' && text[1] == ' ') from = 2;
            while (from < to && Peelable(text[from])) from++;
            while (to > from && Peelable(text[to - 1])) to--;

            // A "(" left open inside keeps its ")" with it.
            int open = 0;
            // Counts '(' left unmatched in the core, and one trailing ')' per unmatched '(' is put
            // back. Example: "Sword (rare)." first peels to "Sword (rare", then regains the ')',
            // so "Sword (rare)" is translated and "." kept.
            for (int j = from; j < to; j++)
                if (text[j] == '(') open++;
                else if (text[j] == ')' && open > 0) open--;
            for (; open > 0 && to < text.Length && text[to] == ')'; to++, open--) { }

            // A count before the line ("x12: ...").
            if (text.Length > 5 && text[0] == 'x' && IsDigit(text[1]))
            {
                // Example: "x12: Sword" keeps "x12: " and translates "Sword"; the count is "x"
                // followed by one to four digits.
                int digits = 2;
                while (digits < text.Length && digits < 5 && IsDigit(text[digits])) digits++;
                if (digits + 2 < text.Length && text[digits] == ':' && text[digits + 1] == ' ')
                {
                    var value = Sub(text.Substring(digits + 2), depth + 1);
                    if (value != null) return text.Substring(0, digits + 2) + value;
                }
            }

            // A short tag in brackets before the line.
            if (text.Length > 5 && text[0] == '[')
            {
                int close = text.IndexOf(']');
                // A bracketed tag whose ']' falls within the first 15 characters, followed by a
                // space, is kept and the rest translated.
                if (close > 1 && close <= 14 && close + 2 < text.Length && text[close + 1] == ' ')
                {
                    var value = Sub(text.Substring(close + 2), depth + 1);
                    if (value != null) return text.Substring(0, close + 2) + value;
                }
            }

            // The two prefix checks above apply even when nothing was peeled; the core needs
            // something peeled and at least two characters.
            if (from == 0 && to == text.Length || to - from < 2) return null;

            var middle = Sub(text.Substring(from, to - from), depth + 1);
            if (middle != null) return text.Substring(0, from) + middle + text.Substring(to);

            // A closing bracket followed by one punctuation mark: the mark is
            // kept and the rest translated.
            int end = text.Length;
            // Reached when the core did not translate: with nothing peeled at the front and at
            // least two characters peeled at the end, a final '.', '!', '?', ':' or ',' after a
            // closing bracket is split off alone and the rest, bracket included, is retried.
            if (from == 0 && end - to >= 2 && (text[end - 1] == '.' || text[end - 1] == '!' || text[end - 1] == '?' || text[end - 1] == ':' || text[end - 1] == ',')
                && (text[end - 2] == ')' || text[end - 2] == ']'))
            {
                middle = Sub(text.Substring(0, end - 1), depth + 1);
                if (middle != null) return middle + text.Substring(end - 1);
            }
            return null;
        }

        #endregion

        #region Case

        // A string found by its upper-case form, with the case on screen
        // carried over onto the translation.
        static string ByCase(string text)
        {
            // Example with an entry "Sword": "SWORD" returns the translation in capitals, "sword"
            // returns it lower-first, and "sWord" finds the entry and returns the translation as
            // stored.
            if (text.Length > 120) return null;
            string key = text.ToUpperInvariant();
            CaseEntry entry;
            if (!upper.TryGetValue(key, out entry)) return null;
            if (string.Equals(text, key, StringComparison.Ordinal)) return Upper(entry.Value);

            // shouted means the dictionary spelling itself is all capitals; its translation is
            // then recased, fully lower for all-lower text and in sentence case for mixed text.
            bool shouted = string.Equals(entry.Key, key, StringComparison.Ordinal);
            if (string.Equals(text, text.ToLowerInvariant(), StringComparison.Ordinal))
                return shouted ? Lower(entry.Value) : LowerFirst(entry.Value);
            if (shouted) return Sentence(entry.Value);
            // A capitalised screen string whose entry starts in lower case gets a capital first
            // letter.
            if (char.IsUpper(text[0]) && char.IsLower(entry.Key[0])) return UpperFirst(entry.Value);
            return entry.Value;
        }

        // Leaves abbreviations ("СССР") alone.
        static string LowerFirst(string s)
        {
            if (s.Length == 0) return s;
            if (s.Length > 1 && IsUpperLetter(s[1])) return s;
            return Lower(s.Substring(0, 1)) + s.Substring(1);
        }

        // The first letter past any tags; a leading digit leaves it as it is.
        static string UpperFirst(string s)
        {
            // Tags of up to 40 characters are stepped over, so "<b>меч" becomes "<b>Меч".
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<')
                {
                    int close = s.IndexOf('>', i);
                    if (close > i && close - i <= 40) { i = close; continue; }
                }
                if (char.IsLetter(c)) return s.Substring(0, i) + Upper(s.Substring(i, 1)) + s.Substring(i + 1);
                if (char.IsDigit(c)) return s;
            }
            return s;
        }

        static string Sentence(string s)
        {
            if (s.Length == 0) return s;
            // First character in capitals and the rest lower case; used for translations of
            // all-capitals entries.
            return Upper(s.Substring(0, 1)) + Lower(s.Substring(1));
        }

        static bool IsUpperLetter(char c)
        {
            return c >= 'A' && c <= 'Z' || c >= 'А' && c <= 'Я' || c == 'Ё';
        }

        // Case mapping that covers Cyrillic whatever the current culture.
        static string Lower(string s)
        {
            // After the invariant mapping any remaining А–Я (1040–1071) is shifted by 32 and Ѐ–Џ
            // (1024–1039) by 80 to the lower-case letters; for example 'Ё' (1025) becomes 'ё'
            // (1105).
            char[] chars = s.ToLowerInvariant().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c >= 1040 && c <= 1071) chars[i] = (char)(c + 32);
                else if (c >= 1024 && c <= 1039) chars[i] = (char)(c + 80);
            }
            return new string(chars);
        }

        static string Upper(string s)
        {
            char[] chars = s.ToUpperInvariant().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // The reverse shift: а–я (1072–1103) down by 32 and ѐ–џ (1104–1119) down by 80.
                if (c >= 1072 && c <= 1103) chars[i] = (char)(c - 32);
                else if (c >= 1104 && c <= 1119) chars[i] = (char)(c - 80);
            }
            return new string(chars);
        }

        static bool HasCyrillic(string s)
        {
            // Any character in the Cyrillic block U+0400–U+04FF counts.
            for (int i = 0; i < s.Length; i++)
                if (s[i] >= 1024 && s[i] <= 1279) return true;
            return false;
        }

        static bool HasLatin(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') return true;
            }
            return false;
        }

        #endregion

        static string Try(Pattern[] bucket, string text, int depth)
        {
            // Buckets are sorted by weight, so the first non-null result comes from the pattern
            // with the most literal text.
            for (int i = 0; i < bucket.Length; i++)
            {
                string value = bucket[i].Apply(text, depth);
                if (value != null) return value;
            }
            return null;
        }

        /// <summary>
        /// Set only after Load has returned or thrown, and volatile so that threads seeing it true
        /// also see the tables Load assigned before it.
        /// </summary>
        static volatile bool ready;
        /// <summary>
        /// False until Load reaches its end with a non-empty dictionary; T turns it off for good
        /// after a failure in Slow.
        /// </summary>
        static bool fallbacks;
        // Deepest chain of rules one T call may follow.
        const int MaxDepth = 6;

        /// <summary>
        /// Cut-offs on this thread; never reset, only compared before and after a call.
        /// </summary>
        [ThreadStatic] static int cuts;

        static void Init()
        {
            // Double-checked: the first test avoids the lock, the second stops a thread that
            // waited on the lock from loading again.
            if (ready) return;
            lock (Gate)
            {
                if (ready) return;
                // A failing Load is swallowed and ready is still set, so loading is never retried
                // and T works with whatever tables were assigned.
                try { Load(); }
                catch { }
                ready = true;
            }
        }

        static void Load()
        {
            string home = null;
            // The plugin's directory is passed to FindConfigPath and Lang.Load; without it nothing
            // is loaded.
            try { home = Path.GetDirectoryName(typeof(Loc).Assembly.Location); }
            catch { }
            if (string.IsNullOrEmpty(home)) return;

            // Without a config folder default settings are used.
            var configPath = FindConfigPath(home);
            var cfg = configPath == null
                ? new Settings()
                : Settings.Load(Path.Combine(configPath, "RepoRPG_RU.cfg"), false);
            // When either setting is off, Load returns before assigning anything, so T only ever
            // returns its input.
            if (!cfg.Enabled || !cfg.DisplayHooks) return;
            var lang = Lang.Load(home);
            var merged = new Dictionary<string, string>(lang.Global.Count + lang.Terms.Count, StringComparer.Ordinal);
            foreach (var pair in lang.Global) merged[pair.Key] = pair.Value;
            // Terms are merged after Global, so a key in both takes the Terms translation.
            foreach (var pair in lang.Terms) merged[pair.Key] = pair.Value;

            // With an empty merged table min stays int.MaxValue and max -1, so T never looks
            // anything up.
            int min = int.MaxValue, max = -1;
            foreach (var key in merged.Keys)
            {
                if (key.Length < min) min = key.Length;
                if (key.Length > max) max = key.Length;
            }

            // The case variants, keyed by the upper-case form.
            var upper = new Dictionary<string, CaseEntry>(merged.Count, StringComparer.Ordinal);
            foreach (var pair in merged)
            {
                // Keys over 120 characters or with placeholders are left out; ByCase also refuses
                // text over 120.
                if (pair.Key.Length > 120 || pair.Key.IndexOf('{') >= 0) continue;
                var key = pair.Key.ToUpperInvariant();
                CaseEntry seen;
                if (upper.TryGetValue(key, out seen))
                {
                    // A mixed-case spelling wins over an all upper or all
                    // lower case one; the first of its kind is kept.
                    bool seenPure = !string.Equals(seen.Key, key, StringComparison.Ordinal) &&
                        !string.Equals(seen.Key, seen.Key.ToLowerInvariant(), StringComparison.Ordinal);
                    bool candidatePure = !string.Equals(pair.Key, key, StringComparison.Ordinal) &&
                        !string.Equals(pair.Key, pair.Key.ToLowerInvariant(), StringComparison.Ordinal);
                    // Example: with "SWORD", "sword" and "Sword" all present, "Sword" owns the key
                    // whatever order they arrive in; between two all-capitals or all-lower
                    // spellings the first one stays.
                    if (seenPure || !candidatePure) continue;
                }
                upper[key] = new CaseEntry { Key = pair.Key, Value = pair.Value };
            }

            // Keys ending in a space are openings, keys starting with a space
            // or a comma are endings; the longer ones are tried first.
            var prefixBest = new List<KeyValuePair<string, string>>();
            var suffixBest = new List<KeyValuePair<string, string>>();
            foreach (var pair in merged)
            {
                var key = pair.Key;
                // Only keys of 3 to 60 characters holding Latin letters and no placeholder
                // qualify; a key that both starts and ends with a space counts as an opening.
                if (key.Length < 3 || key.Length > 60 || key.IndexOf('{') >= 0 || !HasLatin(key)) continue;
                if (key[key.Length - 1] == ' ') prefixBest.Add(pair);
                else if (key[0] == ' ' || key[0] == ',') suffixBest.Add(pair);
            }
            // Longer first with ties broken ordinally, so the order does not depend on dictionary
            // enumeration.
            Comparison<KeyValuePair<string, string>> longerFirst = (a, b) =>
            {
                int byLength = b.Key.Length.CompareTo(a.Key.Length);
                return byLength == 0 ? string.CompareOrdinal(a.Key, b.Key) : byLength;
            };
            prefixBest.Sort(longerFirst);
            suffixBest.Sort(longerFirst);

            var pairs = new List<Pattern>();
            foreach (var pair in lang.Patterns)
            {
                int[] numbers, words, forms;
                lang.Numbers.TryGetValue(pair.Key, out numbers);
                lang.Words.TryGetValue(pair.Key, out words);
                lang.WordForms.TryGetValue(pair.Key, out forms);
                // Explicit patterns need at least one literal Latin letter; each takes the number,
                // word and form annotations stored under the same key.
                var pattern = Pattern.Parse(pair.Key, pair.Value, true, numbers, words, forms);
                if (pattern != null) pairs.Add(pattern);
            }

            // Dictionary entries with placeholders become patterns too, held
            // to a stricter minimum of literal letters.
            foreach (var pair in merged)
            {
                // An entry already listed as an explicit pattern is not parsed a second time.
                if (pair.Key.IndexOf('{') < 0 || lang.Patterns.ContainsKey(pair.Key)) continue;
                int[] numbers, words, forms;
                lang.Numbers.TryGetValue(pair.Key, out numbers);
                lang.Words.TryGetValue(pair.Key, out words);
                lang.WordForms.TryGetValue(pair.Key, out forms);
                var pattern = Pattern.Parse(pair.Key, pair.Value, false, numbers, words, forms);
                if (pattern != null) pairs.Add(pattern);
            }
            // Longer frames first, so the specific rule wins when a shorter
            // one also fits.
            pairs.Sort((a, b) =>
            {
                int byWeight = b.Weight.CompareTo(a.Weight);
                return byWeight == 0 ? string.CompareOrdinal(a.Template, b.Template) : byWeight;
            });

            // Every pattern goes into one bucket keyed by the first two or the
            // last two source characters (it matches the string exactly, so it
            // can't match anything the key test rejects); a pattern whose
            // parts are all short goes into a small catch-all. The bucket list
            // preserves pairs' weight order.
            var byHead = new Dictionary<string, List<Pattern>>(StringComparer.Ordinal);
            var byTail = new Dictionary<string, List<Pattern>>(StringComparer.Ordinal);
            var everywhere = new List<Pattern>();
            foreach (var pattern in pairs)
            {
                var first = pattern.Lits[0];
                var last = pattern.Lits[pattern.Lits.Length - 1];
                // Example: a source "{0} damage" has an empty first literal and the last literal "
                // damage", so it goes into byTail under "ge"; "Wave {0}" goes into byHead under
                // "Wa".
                if (first.Length >= 2) Bucket(byHead, first.Substring(0, 2), pattern);
                else if (last.Length >= 2) Bucket(byTail, last.Substring(last.Length - 2), pattern);
                else everywhere.Add(pattern);
            }

            Dictionary<string, string> loadedShapes = null;
            if (lang.Shapes.Count > 0)
            {
                loadedShapes = new Dictionary<string, string>(lang.Shapes.Count, StringComparer.Ordinal);
                foreach (var pair in lang.Shapes)
                {
                    // {0}, {1}, … in the key mark the numbers, as in the value.
                    var key = new StringBuilder(pair.Key.Length);
                    bool valid = true;
                    for (int i = 0; i < pair.Key.Length && valid; i++)
                    {
                        char c = pair.Key[i];
                        if (c != '{') { key.Append(c); continue; }
                        int close = pair.Key.IndexOf('}', i);
                        // A hole that does not close, or whose index Fmt.FormatIndex gives as
                        // negative, drops the whole shape.
                        if (close < 0 || Fmt.FormatIndex(pair.Key.Substring(i, close - i + 1)) < 0) { valid = false; break; }
                        key.Append(NumberMark);
                        i = close;
                    }
                    if (valid) loadedShapes[key.ToString()] = pair.Value;
                }
            }
            Dictionary<string, string[]> loadedAdjectives = null;
            Dictionary<string, Thing> loadedThings = null;
            Dictionary<string, string> loadedOwners = null;
            // The phrase tables are built only when nouns exist; with no nouns, modifiers and
            // owners are not loaded either.
            if (lang.Nouns.Count > 0)
            {
                loadedAdjectives = new Dictionary<string, string[]>(lang.Adjectives.Count, StringComparer.Ordinal);
                foreach (var pair in lang.Adjectives) loadedAdjectives[pair.Key.ToUpperInvariant()] = pair.Value;

                loadedOwners = new Dictionary<string, string>(lang.Owners.Count, StringComparer.Ordinal);
                foreach (var pair in lang.Owners) loadedOwners[pair.Key.ToUpperInvariant()] = pair.Value;

                loadedThings = new Dictionary<string, Thing>(lang.Nouns.Count, StringComparer.Ordinal);
                foreach (var pair in lang.Nouns)
                {
                    // Gender is the position of the value's first character in "mfnp", so 0 to 3,
                    // or -1 for any other character, which drops the noun.
                    var thing = new Thing { Gender = "mfnp".IndexOf(pair.Value[0]) };
                    // After a '|' past the first character comes the noun's translation; without
                    // one, the dictionary translation of the same key is used, and a key missing
                    // from the dictionary is skipped.
                    int bar = pair.Value.IndexOf('|');
                    if (bar > 0) thing.Name = pair.Value.Substring(bar + 1);
                    else if (!merged.TryGetValue(pair.Key, out thing.Name)) continue;
                    if (thing.Gender >= 0 && !string.IsNullOrEmpty(thing.Name)) loadedThings[pair.Key.ToUpperInvariant()] = thing;
                }
                // No usable noun leaves things null, which turns all phrase building off.
                if (loadedThings.Count == 0) loadedThings = null;
            }

            // Everything is assigned only after it is fully built; memo is created before
            // fallbacks is set, since Slow uses it as soon as fallbacks is true.
            minLength = min;
            maxLength = max;
            kinds = loadedAdjectives;
            owners = loadedOwners;
            things = loadedThings;
            shapes = loadedShapes;
            Loc.upper = upper;
            prefixes = prefixBest.ToArray();
            suffixes = suffixBest.ToArray();
            Loc.byHead = Freeze(byHead);
            Loc.byTail = Freeze(byTail);
            loose = everywhere.ToArray();
            memo = new Dictionary<string, string>(StringComparer.Ordinal);
            map = merged;
            fallbacks = merged.Count > 0;

            // The log needs both the setting and a config folder; the file goes in a RepoRPG_RU
            // folder under it.
            if (cfg.LogUntranslated && configPath != null)
            {
                var dir = Path.Combine(configPath, "RepoRPG_RU");
                Directory.CreateDirectory(dir);
                logPath = Path.Combine(dir, "untranslated.txt");
                seen = new HashSet<string>(StringComparer.Ordinal);
                pending = new List<string>();
                try
                {
                    // Lines already in the file go into seen, so strings logged in earlier runs
                    // are not written again.
                    if (File.Exists(logPath))
                        foreach (var line in File.ReadAllLines(logPath, Encoding.UTF8))
                            if (line.Length > 0) seen.Add(line);
                }
                catch { }
                // Starting at the current tick lets the first Note flush at once.
                nextFlush = Environment.TickCount;
                // Whatever is still pending when the process exits is flushed then.
                try { AppDomain.CurrentDomain.ProcessExit += (s, a) => Flush(); } catch { }
                logging = true;
            }
        }

        static void Bucket(Dictionary<string, List<Pattern>> table, string key, Pattern p)
        {
            List<Pattern> list;
            if (!table.TryGetValue(key, out list)) table[key] = list = new List<Pattern>();
            list.Add(p);
        }

        static Dictionary<string, Pattern[]> Freeze(Dictionary<string, List<Pattern>> table)
        {
            // Copies each list to an array, keeping its weight order.
            var result = new Dictionary<string, Pattern[]>(table.Count, StringComparer.Ordinal);
            foreach (var pair in table) result[pair.Key] = pair.Value.ToArray();
            return result;
        }

        // The config folder of the BepInEx the plugin runs under.
        internal static string FindConfigPath(string home)
        {
            // As BepInEx itself reports it.
            try
            {
                // Looks for a loaded assembly named BepInEx and reads the public static ConfigPath
                // of its BepInEx.Paths type by reflection; a missing type or property moves on to
                // the next assembly, and any exception falls through to the folder search.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name != "BepInEx") continue;
                    var paths = assembly.GetType("BepInEx.Paths", false);
                    if (paths == null) continue;
                    var property = paths.GetProperty("ConfigPath", BindingFlags.Public | BindingFlags.Static);
                    if (property == null) continue;
                    var value = property.GetValue(null, null) as string;
                    if (!string.IsNullOrEmpty(value)) return value;
                }
            }
            catch { }

            // Otherwise a BepInEx folder above the plugin.
            try
            {
                var dir = new DirectoryInfo(home);
                // Checks home and up to five parents for a folder named BepInEx, in any case, that
                // holds a config folder. Example: a home of …/BepInEx/plugins/RepoRPG_RU finds
                // BepInEx two levels up and returns its config folder.
                for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
                {
                    var candidate = Path.Combine(dir.FullName, "config");
                    if (string.Equals(dir.Name, "BepInEx", StringComparison.OrdinalIgnoreCase) && Directory.Exists(candidate)) return candidate;
                }
            }
            catch { }

            return null;
        }

        // A translation holding Cyrillic that still carries a run of four or
        // more lower-case Latin letters.
        static bool Leftover(string s)
        {
            // Lower-case Latin runs count only when they start a word, so a capitalised word never
            // counts: "Меч blade" is a leftover, "Меч Blade" is not. Tags shorter than 24
            // characters are skipped.
            bool has = false;
            int word = 0, widest = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 1024 && c <= 1279) { has = true; word = 0; continue; }
                if (c == '<')
                {
                    int close = s.IndexOf('>', i);
                    if (close > i && close - i < 24) { i = close; word = 0; continue; }
                }
                if (c >= 'a' && c <= 'z')
                {
                    if (word > 0 || i == 0 || !IsLatinLetter(s[i - 1])) word++;
                    if (word > widest) widest = word;
                }
                else word = 0;
            }
            // Needs both Cyrillic and a lower-case run of four or more letters.
            return has && widest >= 4;
        }

        // Only text with a word of three or more letters and no Cyrillic is
        // logged as untranslated.
        static bool LooksEnglish(string s)
        {
            // Any Cyrillic character answers false at once; otherwise the longest run of Latin
            // letters, upper or lower case, must reach three, with tags shorter than 24 characters
            // skipped.
            int word = 0, best = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 1024 && c <= 1279) return false;
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') { word++; if (word > best) best = word; }
                else if (c == '<')
                {
                    int close = s.IndexOf('>', i);
                    if (close > i && close - i < 24) i = close;
                    word = 0;
                }
                else word = 0;
            }
            return best >= 3;
        }

        #region Diagnostics

        static void Note(string text)
        {
            try
            {
                // Lines over 400 characters, and anything once seen holds 4000 lines, are not
                // recorded; the set test keeps each flattened line once.
                if (text != null && seen.Count < MaxLogged && text.Length <= 400)
                {
                    string flattened = Flatten(text);
                    if (seen.Add(flattened)) pending.Add(flattened);
                }
                if (pending.Count == 0) return;
                int now = Environment.TickCount;
                // The difference form keeps the comparison right when Environment.TickCount wraps
                // around; Note flushes at most once every 3000 ms.
                if (now - nextFlush < 0) return;
                nextFlush = now + 3000;
                Flush();
            }
            catch { logging = false; }
        }

        static void Flush()
        {
            try
            {
                lock (Gate)
                {
                    if (pending == null || pending.Count == 0) return;
                    // Lines are joined with "\n" and written as UTF-8 without a byte-order mark;
                    // pending is cleared only after the append succeeds, and any failure turns
                    // logging off.
                    File.AppendAllText(logPath, string.Join("\n", pending.ToArray()) + "\n", new UTF8Encoding(false));
                    pending.Clear();
                }
            }
            catch { logging = false; }
        }

        static string Flatten(string s)
        {
            if (s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0 && s.IndexOf('\\') < 0) return s;
            // Backslashes are doubled first so the escapes added next stay distinguishable; each
            // entry then fits on one line, matching what Load reads back into seen.
            return s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        #endregion

        // A dictionary entry with placeholders: literal parts with values
        // between them, and a translation that puts the values back.
        sealed class Pattern
        {
            /// <summary>
            /// Literal text around the values; always one more entry than Slots, with Lits[0]
            /// before the first value and the last entry after the final one, either possibly
            /// empty.
            /// </summary>
            public string[] Lits;
            /// <summary>
            /// Placeholder index of each matched value, in source order.
            /// </summary>
            public int[] Slots;
            /// <summary>
            /// The translation, whose holes name placeholder indices.
            /// </summary>
            public string Template;
            /// <summary>
            /// Total literal length: the shortest string that can match, and the sort key that puts
            /// specific patterns first.
            /// </summary>
            public int Weight;
            /// <summary>
            /// Indices of placeholders that directly follow another with no literal between; they
            /// match nothing, and their holes in the template write nothing.
            /// </summary>
            public int[] Ghosts;
            /// <summary>
            /// Fewer than 14 literal letters; such a pattern makes values that are not simple prove
            /// themselves.
            /// </summary>
            public bool Tight;
            /// <summary>
            /// The literal before the value ends in a Latin letter, so a value starting with a
            /// Latin letter is rejected, as it would continue that word.
            /// </summary>
            public bool[] Glued;
            /// <summary>
            /// Value, Clause or Line, judged from the literal text on either side.
            /// </summary>
            public byte[] Kind;
            /// <summary>
            /// The value must be a number: the hole carries a format after ':' or its index is
            /// listed in the numbers annotation.
            /// </summary>
            public bool[] Numeric;
            /// <summary>
            /// One value framed only by capitals and spaces, such as "WAVE {0}"; an untranslated
            /// Latin value is then rejected.
            /// </summary>
            public bool Counter;
            /// <summary>
            /// The translation never uses this value.
            /// </summary>
            public bool[] Dropped;
            /// <summary>
            /// Preceded by a clause opening or a dash and followed by a clause ending; a tight
            /// pattern lets only such slots hold a value that is not simple, and then only if it
            /// translates.
            /// </summary>
            public bool[] Roomy;
            /// <summary>
            /// At least 30 literal letters overall and three or more on each side; an untranslated
            /// value is then tolerated when it is at most 200 characters, has no tag and is one
            /// sentence.
            /// </summary>
            public bool[] Framed;
            /// <summary>
            /// The value must be a dictionary entry or already Russian.
            /// </summary>
            public bool[] Known;
            /// <summary>
            /// Gender form, 0 to 3, to give a known modifier value, or -1.
            /// </summary>
            public int[] Form;
            /// <summary>
            /// Set for annotation forms of 4 or more; the value must then be a known modifier.
            /// </summary>
            public bool[] Rarity;

            // What a value stands in: part of a phrase, a clause of its own,
            // or a whole line.
            const byte Value = 0;
            const byte Clause = 1;
            const byte Line = 2;

            public static Pattern Parse(string original, string translation, bool explicitPattern, int[] numbers, int[] words, int[] forms)
            {
                // Walks the source once, splitting it into literals and placeholders; any
                // malformed brace returns null and the entry is not a pattern.
                var lits = new List<string>();
                var slots = new List<int>();
                List<int> ghosts = null;
                var glued = new List<bool>();
                var numeric = new List<bool>();
                string previous = null;
                var lit = new StringBuilder();
                int letters = 0, run = 0;
                var litLetters = new List<int>();

                for (int i = 0; i < original.Length; i++)
                {
                    char c = original[i];
                    if (c == '{')
                    {
                        // "{{" is a literal brace.
                        if (i + 1 < original.Length && original[i + 1] == '{') { lit.Append('{'); i++; previous = null; continue; }
                        int close = original.IndexOf('}', i);
                        if (close < 0) return null;
                        string hole = original.Substring(i, close - i + 1);
                        int index = Fmt.FormatIndex(hole);
                        if (index < 0) return null;
                        // previous holds the hole just read and stays set only while nothing has
                        // been added to the literal since, which is how back-to-back holes are
                        // detected.
                        if (previous != null && lit.Length == 0)
                        {
                            // Two placeholders back to back: the second must
                            // follow the first in the translation too, and takes
                            // no part in matching.
                            if (translation.IndexOf(previous + hole, StringComparison.Ordinal) < 0 || slots.Contains(index)) return null;
                            // Example: "{0}{1} left" makes 1 a ghost, valid only if the
                            // translation also holds "{0}{1}" together; the matched text for both
                            // lands in value 0.
                            if (ghosts == null) ghosts = new List<int>();
                            ghosts.Add(index);
                            previous = hole;
                            i = close;
                        }
                        else
                        {
                            previous = hole;
                            // A hole with a ':' format or listed in numbers must match a number.
                            numeric.Add(hole.IndexOf(':') > 0 || numbers != null && Array.IndexOf(numbers, index) >= 0);
                            // Glued when the literal just before the hole ends in a Latin letter.
                            glued.Add(lit.Length > 0 && IsLatinLetter(lit[lit.Length - 1]));
                            lits.Add(lit.ToString());
                            litLetters.Add(run);
                            run = 0;
                            lit.Length = 0;
                            slots.Add(index);
                            i = close;
                        }
                    }
                    else if (c == '}')
                    {
                        if (i + 1 < original.Length && original[i + 1] == '}') { lit.Append('}'); i++; }
                        else return null;
                    }
                    else
                    {
                        if (c == '<')
                        {
                            int close = original.IndexOf('>', i);
                            // A whole tag of at most 40 characters without '{' is copied into the
                            // literal and not counted as letters.
                            if (close > i && close - i <= 40 && original.IndexOf('{', i, close - i) < 0)
                            {
                                lit.Append(original, i, close - i + 1);
                                i = close;
                                previous = null;
                                continue;
                            }
                        }
                        // Only ASCII letters count; run counts the current literal's letters,
                        // letters those of all literals.
                        if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') { letters++; run++; }
                        lit.Append(c);
                        previous = null;
                    }
                }
                lits.Add(lit.ToString());
                litLetters.Add(run);
                if (slots.Count == 0) return null;
                // Explicit patterns need one literal letter and dictionary entries with
                // placeholders three, so entries like "{0} {1}" or "{0}:{1}" never become
                // patterns.
                if (letters < (explicitPattern ? 1 : 3)) return null;

                var p = new Pattern();
                p.Lits = lits.ToArray();
                p.Slots = slots.ToArray();
                p.Template = translation;
                p.Ghosts = ghosts == null ? null : ghosts.ToArray();
                p.Tight = letters < 14;
                p.Glued = glued.ToArray();
                p.Numeric = numeric.ToArray();
                if (p.Tight && p.Slots.Length == 1 && letters > 0)
                {
                    // A counter: one value and nothing around it but capitals.
                    bool capitals = true;
                    // Example: "WAVE {0}" is a counter; "Wave {0}" is not, since its literal has
                    // lower-case letters.
                    foreach (var l in p.Lits)
                        for (int i = 0; i < l.Length; i++)
                            if (l[i] != ' ' && (l[i] < 'A' || l[i] > 'Z')) capitals = false;
                    p.Counter = capitals;
                }

                // A value the translation never uses.
                p.Dropped = new bool[p.Slots.Length];
                // A slot is dropped when no hole in the translation carries its index.
                var holes = Fmt.Holes(translation);
                for (int i = 0; i < p.Slots.Length; i++)
                {
                    bool used = false;
                    foreach (var hole in holes)
                        if (Fmt.FormatIndex(hole) == p.Slots[i]) used = true;
                    p.Dropped[i] = !used;
                }

                int n = p.Slots.Length;
                p.Kind = new byte[n];
                p.Roomy = new bool[n];
                p.Framed = new bool[n];
                p.Known = new bool[n];
                p.Form = new int[n];
                p.Rarity = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    int word = words == null ? -1 : Array.IndexOf(words, p.Slots[i]);
                    // words lists placeholder indices that must be known words; forms runs
                    // parallel to it, its low two bits giving the modifier form and a value of 4
                    // or more setting Rarity.
                    int form = word >= 0 && forms != null && word < forms.Length ? forms[word] : -1;
                    p.Known[i] = word >= 0;
                    p.Form[i] = form < 0 ? -1 : form & 3;
                    p.Rarity[i] = form >= 4;
                }
                for (int i = 0; i < n; i++)
                {
                    // Framed needs 30 literal letters overall and at least three in each of the
                    // literals on either side.
                    p.Framed[i] = letters >= 30 && litLetters[i] >= 3 && litLetters[i + 1] >= 3;
                    string before = p.Lits[i];
                    string after = p.Lits[i + 1];
                    int len = before.Length;
                    bool first = i == 0 && len == 0;
                    bool last = i == n - 1 && after.Length == 0;
                    // The ends of the whole source count as line start and line end, as do
                    // adjacent line breaks.
                    bool lineStart = first || before[len - 1] == '\n';
                    bool lineEnd = last || after[0] == '\n';
                    // A value opens a clause after a line start, a tag, or a space that follows
                    // '.', '!', '?', ':', '-' or '>'.
                    bool opens = lineStart || before[len - 1] == '>' || len > 1 && before[len - 1] == ' '
                        && (before[len - 2] == '.' || before[len - 2] == '!' || before[len - 2] == '?' || before[len - 2] == ':' || before[len - 2] == '-' || before[len - 2] == '>');
                    // It closes one before a line end, punctuation or a tag, before a space and
                    // then a capital, tag, '-' or '(', or before two spaces and then '(', '-' or
                    // '<'. Example: in "Reward: {0}. Next" the value opens after ": " and closes
                    // before '.', so it is a Clause.
                    bool closes = lineEnd || after[0] == '.' || after[0] == '!' || after[0] == '?' || after[0] == ':' || after[0] == '<'
                        || after.Length > 1 && after[0] == ' ' && (after[1] >= 'A' && after[1] <= 'Z' || after[1] == '<' || after[1] == '-' || after[1] == '(')
                        || after.Length > 2 && after[0] == ' ' && after[1] == ' ' && (after[2] == '(' || after[2] == '-' || after[2] == '<');
                    // Line beats Clause, and anything else is a plain Value.
                    p.Kind[i] = lineStart && lineEnd ? Line : opens && closes ? Clause : Value;
                    // A value after an en or em dash and a space is roomy when it closes, even if
                    // it does not open a clause.
                    bool dash = len > 1 && before[len - 1] == ' ' && (before[len - 2] == '\u2013' || before[len - 2] == '\u2014');
                    p.Roomy[i] = (opens || dash) && closes;
                }
                foreach (var l in p.Lits) p.Weight += l.Length;
                return p;
            }

            // More than one sentence or line.
            static bool Several(string v)
            {
                for (int i = 0; i < v.Length; i++)
                {
                    char c = v[i];
                    if (c == '\n') return true;
                    // Example: "Go. Now" is several; "v1.2" or a final "Done." is not.
                    if ((c == '.' || c == '!' || c == '?' || c == ';') && i + 2 < v.Length && v[i + 1] == ' ') return true;
                }
                return false;
            }

            internal static bool Simple(string v)
            {
                // A value of up to 80 characters that leniently passes as a name and is one unit.
                return v.Length <= 80 && NameLike(v, true) && Whole(v);
            }

            // Up to four words, no tags.
            static bool Short(string v)
            {
                // At most 32 characters, one unit, no tag characters, and at most four
                // blank-separated words.
                if (v.Length > 32 || !Whole(v)) return false;
                int words = 0;
                bool inWord = false;
                for (int i = 0; i < v.Length; i++)
                {
                    if (v[i] == '<' || v[i] == '>') return false;
                    bool letter = !IsBlank(v[i]);
                    if (letter && !inWord) words++;
                    inWord = letter;
                }
                return words <= 4;
            }

            // One unit: no outer blanks, no line break, no sentence or
            // separator inside, and tags that wrap the whole of it.
            static bool Whole(string v)
            {
                if (v.Length > 0 && (IsBlank(v[0]) || IsBlank(v[v.Length - 1]))) return false;
                int open = 0;
                for (int i = 0; i < v.Length; i++)
                {
                    char c = v[i];
                    if (c == '\n') return false;
                    if (c == '<')
                    {
                        int close = v.IndexOf('>', i);
                        if (close > i && close - i <= 40 && i + 1 < v.Length)
                        {
                            if (v[i + 1] == '/')
                            {
                                if (--open < 0) return false;
                            }
                            else
                            {
                                // A '<' not followed by '/' or a letter is plain text, and the
                                // scan goes on from the next character.
                                if (!IsLatinLetter(v[i + 1])) continue;
                                // An opening tag is allowed only at the very start or inside
                                // another open tag.
                                if (open == 0 && i > 0) return false;
                                open++;
                            }
                            // Once every tag is closed nothing may follow, so "<b>Sword</b>" is
                            // one unit but "<b>Sword</b> x" and "Sword <b>x</b>" are not.
                            if (open == 0 && close + 1 < v.Length) return false;
                            i = close;
                        }
                    }
                    else
                    {
                        if (i + 1 >= v.Length) break;
                        char next = v[i + 1];
                        // A separator inside, such as ": ", ", " or ". " with text after it, a "
                        // ·" or " |", or a double space makes the value more than one unit.
                        if (next == ' ' && (c == ':' || c == ',' || c == '.' || c == '!' || c == '?' || c == ';') && i + 2 < v.Length) return false;
                        if (c == ' ' && (next == '\u00B7' || next == '|')) return false;
                        if (c == ' ' && next == ' ') return false;
                    }
                }
                return open == 0;
            }

            public string Apply(string s, int depth)
            {
                int last = Lits.Length - 1;
                string head = Lits[0];
                string tail = Lits[last];
                // A string shorter than the literals together cannot match.
                if (s.Length < Weight) return null;
                // Head and tail are compared ordinally at the two ends of the string; a mismatch
                // declines at once.
                if (head.Length > 0 && string.CompareOrdinal(s, 0, head, 0, head.Length) != 0) return null;
                int end = s.Length - tail.Length;
                if (tail.Length > 0 && string.CompareOrdinal(s, end, tail, 0, tail.Length) != 0) return null;
                int pos = head.Length;
                if (pos > end) return null;

                // The values between the literal parts, leftmost match first.
                var values = new string[Slots.Length];
                // Middle literals are found leftmost first between head and tail, so earlier
                // values are as short as possible. Example: "Give {0} to {1}" on "Give Sword to to
                // Bob" takes "Sword" and "to Bob".
                for (int k = 1; k < last; k++)
                {
                    int at = s.IndexOf(Lits[k], pos, end - pos, StringComparison.Ordinal);
                    if (at < 0) return null;
                    values[k - 1] = s.Substring(pos, at - pos);
                    pos = at + Lits[k].Length;
                }
                values[last - 1] = s.Substring(pos, end - pos);

                // Values that are allowed only once they translate.
                int mustTranslate = 0;
                for (int w = 0; w < values.Length; w++)
                {
                    string x = values[w];
                    // A numeric value may have no outer blanks and no letter and must hold a
                    // digit; it skips the remaining checks.
                    if (Numeric[w])
                    {
                        if (x.Length > 0 && (IsBlank(x[0]) || IsBlank(x[x.Length - 1]))) return null;
                        bool digit = false;
                        for (int k = 0; k < x.Length; k++)
                        {
                            if (char.IsLetter(x[k])) return null;
                            if (x[k] >= '0' && x[k] <= '9') digit = true;
                        }
                        if (!digit) return null;
                        continue;
                    }

                    if (Known[w])
                    {
                        // A known-word value must be in the dictionary or already hold Cyrillic; a
                        // Rarity slot also needs it to be a known modifier.
                        if (Exact(x) == null && !HasCyrillic(x)) return null;
                        if (Rarity[w] && InForm(x, 0, false) == null) return null;
                    }
                    else if (Tight && !Simple(x))
                    {
                        // In a tight pattern a value that is not simple passes if it builds as a
                        // noun phrase; otherwise only a roomy, used slot below 30 whose value is
                        // one unit of up to 80 characters, an exact entry or a shape may stay, and
                        // it is then marked as having to translate.
                        if (things == null || Built(x) == null)
                        {
                            if (!Roomy[w] || w >= 30 || Dropped[w]) return null;
                            if ((x.Length > 80 || !Whole(x)) && Exact(x) == null && (shapes == null || Shape(x) == null)) return null;
                            // The bitmask holds one bit per slot; slots from 30 up were refused
                            // above, so the shift stays within the int.
                            mustTranslate |= 1 << w;
                        }
                    }
                    if (Kind[w] == Value)
                    {
                        // A plain Value must be one sentence on one line; a value at the very
                        // start or end of the string may not carry a blank on that outer side, and
                        // a leading value may not contain ": ".
                        if (Several(x)) return null;
                        if (w == 0 && Lits[0].Length == 0 && x.Length > 0 && x[0] == ' ') return null;
                        if (w == 0 && Lits[0].Length == 0 && x.IndexOf(": ", StringComparison.Ordinal) >= 0) return null;
                        if (w == values.Length - 1 && Lits[w + 1].Length == 0 && x.Length > 0 && x[x.Length - 1] == ' ') return null;
                    }
                    if (Dropped[w])
                    {
                        // A value the translation drops may only be up to three Latin letters, so
                        // at most three letters are lost.
                        if (x.Length > 3) return null;
                        for (int k = 0; k < x.Length; k++)
                            if (!IsLatinLetter(x[k])) return null;
                    }
                    else if (Glued[w] && x.Length > 0 && IsLatinLetter(x[0])) return null;
                }

                var sb = new StringBuilder(Template.Length + s.Length);
                // The value written last, and where the template went on after it.
                int previous = -1, after = -1;
                for (int t = 0; t < Template.Length; t++)
                {
                    char c = Template[t];
                    if (c == '{')
                    {
                        // "{{" and "}}" in the template become single braces.
                        if (t + 1 < Template.Length && Template[t + 1] == '{') { sb.Append('{'); t++; continue; }
                        int close = Template.IndexOf('}', t);
                        if (close < 0) return null;
                        int index = Fmt.FormatIndex(Template.Substring(t, close - t + 1));
                        // Holes are mapped back to slots by placeholder index; a ghost's hole
                        // writes nothing, and any other unknown index declines the pattern.
                        int slot = index < 0 ? -1 : Array.IndexOf(Slots, index);
                        if (slot < 0)
                        {
                            if (index >= 0 && Ghosts != null && Array.IndexOf(Ghosts, index) >= 0) { t = close; continue; }
                            return null;
                        }
                        string x = values[slot];

                        // "{0} {1}" on both sides: a modifier and its noun,
                        // built together so the modifier agrees.
                        if (things != null && slot + 1 < values.Length && Lits[slot + 1] == " " && close + 2 < Template.Length
                            && Template[close + 1] == ' ' && Template[close + 2] == '{')
                        {
                            // Paired only when the source literal between the two values is a
                            // single space and the template's next hole is the next slot. Example:
                            // "{0} {1}" with values "Rusty" and "Sword, broken": the whole fails
                            // to build, so "Rusty Sword" is built and ", broken" translated after
                            // it.
                            int next = Template.IndexOf('}', close + 2);
                            if (next > 0 && Fmt.FormatIndex(Template.Substring(close + 2, next - close - 1)) == Slots[slot + 1])
                            {
                                string noun = values[slot + 1];
                                string built = Built(x + " " + noun);
                                if (built == null)
                                {
                                    int comma = noun.IndexOf(", ", StringComparison.Ordinal);
                                    string front = comma > 0 ? Built(x + " " + noun.Substring(0, comma)) : null;
                                    if (front != null)
                                    {
                                        bool cut = false;
                                        // The rest is tried with its ", " first, then without it,
                                        // with ", " put back in front; a cut-off in either
                                        // declines the pattern.
                                        string rest = Piece(noun.Substring(comma), depth, ref cut);
                                        if (rest == null && !cut)
                                        {
                                            rest = Piece(noun.Substring(comma + 2), depth, ref cut);
                                            if (rest != null) rest = ", " + rest;
                                        }
                                        if (cut) return null;
                                        if (rest != null) built = front + rest;
                                    }
                                }
                                if (built != null)
                                {
                                    sb.Append(built);
                                    t = next;
                                    continue;
                                }
                            }
                        }

                        if (Form[slot] >= 0 && things != null)
                        {
                            // A form slot gives a known modifier the annotated gender form,
                            // lower-first when letters were already written.
                            string form = InForm(x, Form[slot], Worded(sb));
                            if (form != null)
                            {
                                sb.Append(form);
                                previous = slot;
                                after = close + 1;
                                t = close;
                                continue;
                            }
                        }

                        bool unknown = false;
                        string value = null;
                        // "{0} ({1})": a modifier in brackets agrees with the
                        // value before it.
                        if (slot == previous + 1 && slot > 0 && t - after == 2 && Template[after] == ' ' && Template[after + 1] == '(' && Lits[slot] == " (")
                            value = Agreed(values[slot - 1], x, depth, ref unknown);
                        // Otherwise the value is translated as a piece; a cut-off declines the
                        // whole pattern.
                        if (value == null) value = Piece(x, depth, ref unknown);
                        if (unknown) return null;
                        // An untranslated value is then checked against its slot: a must-translate
                        // slot declines, a Clause value with Latin must be simple unless framed, a
                        // counter rejects any Latin, and a plain Value with Latin must be simple,
                        // short or framed.
                        if (value == null && (mustTranslate & 1 << slot) != 0) return null;
                        bool framed = value == null && Framed[slot] && x.Length <= 200 && x.IndexOf('<') < 0 && !Several(x);
                        if (value == null && Kind[slot] == Clause && HasLatin(x) && !Simple(x) && !framed) return null;
                        if (value == null && Counter && HasLatin(x)) return null;
                        if (value == null && Kind[slot] == Value && HasLatin(x) && !Simple(x) && !Short(x) && !framed) return null;
                        sb.Append(value ?? x);
                        previous = slot;
                        after = close + 1;
                        t = close;
                    }
                    else if (c == '}' && t + 1 < Template.Length && Template[t + 1] == '}')
                    {
                        sb.Append('}');
                        t++;
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
        }
    }
}
