/*
 * Picks the menu font for the game and returns it as an untyped object. The whole search runs
 * under one lock and the result is cached in static fields. Pick calls Decide, which reads the
 * add-on's settings and the mod's UiFont choice, then either returns the cached font or calls
 * Make. Make finds the TTF file and its ".check" width list, then tries three sources in order:
 * the asset bundle next to it, a system font with the family name, and that family again after a
 * per-process registration. Each candidate is measured against the check list, and a single
 * mismatch rejects it. Every decision goes into a report written to a text file and to the BepInEx
 * log, and all Unity access goes through reflection in the nested Unity class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace RepoRPG_RU {
    internal static class Fonts {
        public const string FileName = "RepoRPG_RU.ttf";
        private const string ModConfigFile = "rpgmod.semibotrpg.cfg";
        /// <summary>
        /// Allowed difference in pixels between a measured advance and the expected one. With an
        /// expected 40, a measured 43 passes and 44 rejects the font.
        /// </summary>
        private const int Tolerance = 3;
        /// <summary>
        /// The font handed out by the last successful Make. Decide returns it again while Unity
        /// still reports it alive.
        /// </summary>
        private static object font;
        /// <summary>
        /// Set once Make has failed or Pick has caught an exception. After that, Decide stops
        /// trying and repeats madeSummary, so a failing search runs at most once per session unless
        /// the font had succeeded first.
        /// </summary>
        private static bool refused;
        /// <summary>
        /// Creation log from the last Make call. Report puts it before the list of decisions.
        /// </summary>
        private static string made;
        private static string madeSummary;
        /// <summary>
        /// The full report text last written. Report skips the file and the log when the new text
        /// is identical.
        /// </summary>
        private static string written;
        /// <summary>
        /// The last summary sent to the game log, so an unchanged summary is not logged twice.
        /// </summary>
        private static string said;
        private static string home;
        private static string config;
        /// <summary>
        /// Guards the one-time lookup of home and config in Decide. It is set even when the lookup
        /// fails, so a failure is not retried.
        /// </summary>
        private static bool placed;
        /// <summary>
        /// Output slot shared by TryBundle and Try. Each clears it first and stores the accepted
        /// font there, and Make returns it right after a true result.
        /// </summary>
        private static object tried;
        /// <summary>
        /// Flags value passed to AddFontResourceEx by RegisterPrivate.
        /// </summary>
        private const uint PrivateFont = 16u;
        private static object logSource;
        /// <summary>
        /// Cached reflection handle for BepInEx's LogInfo, found lazily by Say together with
        /// logSource.
        /// </summary>
        private static MethodInfo logInfo;

        /// <summary>
        /// SetLastError lets RegisterPrivate read the Win32 error code through
        /// Marshal.GetLastWin32Error after a failed call.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "AddFontResourceExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AddFontResourceEx(string path, uint flags, IntPtr reserved);

        /// <summary>
        /// Serializes Pick so the static cache fields and the shared tried slot are never used by
        /// two searches at once.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Distinct report entries, at most 16, kept across calls so the file shows every different
        /// outcome seen this session.
        /// </summary>
        private static readonly List<string> decisions = new List<string>();

        /// <summary>
        /// One line of the check file: a character, the pixel size it is requested at, and the
        /// advance width it must have.
        /// </summary>
        private sealed class Expect {
            public char Char;
            public int Size;
            public int Advance;
        }

        // ── найти шрифт ────────────────────────────────────────────────────

        public static object Pick(string setting) {
            // Everything below, including reading files and creating Unity objects, runs while
            // holding Gate.
            lock (Gate) {
                StringBuilder log = new StringBuilder();
                object ours = null;
                string summary;
                try {
                    // Any exception escaping the search rejects the font for the rest of the
                    // session. The exception text becomes both this summary and the cached one.
                    ours = Decide(setting, log, out summary);
                } catch (Exception e) {
                    ours = null;
                    refused = true;
                    summary = madeSummary = "шрифт не подключён: " + e.GetType().Name + ": " + e.Message;
                }
                // The report is written on success and on failure alike. Report itself drops calls
                // whose summary is null.
                Report(log.ToString(), summary);
                return ours;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: install folder, enable switches, the mod's own font choice,
        /// cached font, earlier refusal, and only then a new Make. The settings checks therefore
        /// apply even when a font is already cached.
        /// </summary>
        private static object Decide(string setting, StringBuilder log, out string summary) {
            if (!placed) {
                // The add-on folder comes from the assembly location. If that throws, home stays
                // null and every later call ends at the next check.
                try { home = Path.GetDirectoryName(typeof(Fonts).Assembly.Location); } catch { }
                if (!String.IsNullOrEmpty(home)) config = Loc.FindConfigPath(home);
                placed = true;
            }
            if (String.IsNullOrEmpty(home)) {
                summary = "шрифт не подключён: неизвестно, где лежит русификатор";
                return null;
            }
            // Without a config folder, default Settings are used. Otherwise the file
            // RepoRPG_RU.cfg under that folder is loaded.
            Settings cfg = config == null ? new Settings() : Settings.Load(Path.Combine(config, Settings.FileName), false);
            if (!cfg.Enabled || !cfg.DisplayHooks || !cfg.MenuFont) {
                summary = "шрифт не подключён: выключено в RepoRPG_RU.cfg (MenuFont = false)";
                return null;
            }
            // A null setting means the caller gave none, so the value is read from the mod's
            // config file. An empty string from the caller is only logged and then treated like
            // auto.
            if (setting == null) {
                setting = ModSetting();
                log.Append("настройка мода Controls/UiFont (из файла ").Append(ModConfigFile)
                    .Append("): ").Append(setting == null ? "не найдена, считаем auto" : setting).Append('\n');
            } else {
                log.Append("настройка мода Controls/UiFont: ")
                    .Append(setting.Length == 0 ? "(пусто)" : setting).Append('\n');
            }
            if (setting != null) setting = setting.Trim();
            // Any value other than empty or "auto" (in any letter case) means the player chose a
            // font in the mod. Nothing is created then.
            if (!String.IsNullOrEmpty(setting)
                && !String.Equals(setting, "auto", StringComparison.OrdinalIgnoreCase)) {
                summary = "шрифт не подключён: в настройках мода выбран свой шрифт («"
                    + setting + "») - он и остаётся. Чтобы вернуть шрифт игры с русскими буквами,"
                    + " поставьте там auto";
                return null;
            }
            if (font != null) {
                // A font Unity has destroyed is dropped and rebuilt. This is the only path that
                // runs Make again after a success.
                if (Alive(font)) { summary = madeSummary; return font; }
                font = null;
                log.Append("шрифт был выгружен игрой - создаём заново\n");
            }
            if (refused) { summary = madeSummary; return null; }
            StringBuilder create = new StringBuilder();
            object loaded = Make(create, out summary);
            // Failure is remembered here, and Decide returns early on it next time.
            if (loaded == null) refused = true;
            font = loaded;
            made = create.ToString();
            madeSummary = summary;
            return loaded;
        }

        private static object Make(StringBuilder log, out string summary) {
            // Make needs the TTF path and a non-empty check list before touching Unity. Otherwise
            // it returns null with a summary naming the missing file.
            string ttf = Find(home);
            if (ttf == null) {
                summary = "шрифт не подключён: файл " + FileName + " не найден в папке " + home;
                return null;
            }
            string family;
            // The check file sits next to the font under the same name plus ".check", for example
            // RepoRPG_RU.ttf.check. It also supplies the family name used by the system-font
            // attempts.
            List<Expect> wanted = ReadCheck(ttf + ".check", out family);
            if (wanted.Count == 0) {
                summary = "шрифт не подключён: рядом с " + FileName
                    + " нет файла с контрольными ширинами (" + FileName + ".check)";
                return null;
            }
            log.Append("папка шрифта: ").Append(Path.GetDirectoryName(ttf)).Append('\n');
            // Stops here if the reflection binding found the required Unity font API missing. The
            // Problem text becomes the summary.
            Unity unity = Unity.Find();
            if (unity.Problem != null) {
                summary = "шрифт не подключён: " + unity.Problem;
                return null;
            }
            Tidy(log);
            // Counts attempts only for numbering in the log. An attempt that is skipped does not
            // advance it.
            int attempt = 0;
            // The bundle must share the TTF's base name with extension ".bundle" in the same
            // folder.
            string bundle = Path.ChangeExtension(ttf, ".bundle");
            if (!File.Exists(bundle)) {
                log.Append("файла ").Append(Path.GetFileName(bundle)).Append(" рядом со шрифтом нет\n");
            } else if (!unity.CanLoadBundles) {
                log.Append("в этой игре нет загрузки наборов ресурсов (UnityEngine.AssetBundle): ")
                   .Append(Path.GetFileName(bundle)).Append(" не прочитать\n");
            } else {
                log.Append("попытка ").Append(++attempt).Append(": набор ресурсов Unity ")
                   .Append(Path.GetFileName(bundle)).Append('\n');
                if (TryBundle(unity, bundle, wanted, log)) {
                    // Survey runs after a success so the accepted font, now in tried, is marked in
                    // the listing of game fonts.
                    Survey(unity, tried, log);
                    summary = "шрифт подключён: шрифт игры (Teko) с русскими буквами";
                    return tried;
                }
            }

            // ── запасной способ - шрифт с тем же именем (установлен в Windows) ────────
            if (family != null && unity.CanAskSystem) {
                log.Append("попытка ").Append(++attempt).Append(": шрифт «")
                   .Append(family).Append("», установленный в системе\n");
                if (Try(unity, family, wanted, log)) {
                    Survey(unity, tried, log);
                    summary = "шрифт подключён: шрифт игры (Teko) с русскими буквами, установленный в системе («"
                        + family + "»)";
                    return tried;
                }

                // Registration is tried only after the plain system lookup failed. The family is
                // then asked for again, in case Unity can see the font once it is registered.
                if (RegisterPrivate(ttf, log)) {
                    log.Append("попытка ").Append(++attempt).Append(": шрифт «")
                       .Append(family).Append("» после временной регистрации\n");
                    if (Try(unity, family, wanted, log)) {
                        Survey(unity, tried, log);
                        summary = "шрифт подключён: шрифт игры (Teko) с русскими буквами"
                            + " (файл временно зарегистрирован в Windows, только для игры)";
                        return tried;
                    }
                }
            }

            // On failure every game font is listed with no marker, then the OS font folders and
            // whether the family is installed, to help diagnosis.
            Survey(unity, null, log);
            // Diagnostics must not turn a handled failure into an exception, so errors here are
            // ignored.
            try { unity.SystemFonts(family, log); } catch { }
            summary = "шрифт не подключён: игра не приняла шрифт русификатора (подробности выше)"
                + " - мод рисует своим шрифтом, как раньше."
                + " Что можно сделать: установить шрифт в Windows (правый щелчок по файлу "
                + ttf + " - «Установить для всех пользователей») и перезапустить игру:"
                + " русификатор найдёт его по имени" + (family == null ? "" : " «" + family + "»");
            return null;
        }

        /// <summary>
        /// Opens the bundle and accepts the first font in it whose widths match. why keeps the last
        /// reason, so a file, load or measurement error reaches the log.
        /// </summary>
        private static bool TryBundle(Unity unity, string path, List<Expect> expect, StringBuilder log) {
            tried = null;
            List<object> opened = null;
            string why = null;
            try {
                byte[] bytes = File.ReadAllBytes(path);
                log.Append("  файл прочитан: ").Append(bytes.Length).Append(" байт\n");
                // A null list means Unity could not open the bundle; an empty list means it opened
                // but held no font. They get different messages below.
                opened = unity.LoadFonts(bytes, log);
                if (opened == null)
                    why = "игра не открыла набор ресурсов. Почему - Unity пишет в журнал BepInEx/LogOutput.log"
                        + " (строка «Unity Log» со словом AssetBundle): пришлите его автору перевода вместе с этим файлом";
                else if (opened.Count == 0)
                    why = "в наборе ресурсов игра не нашла шрифта";
            } catch (Exception e) {
                // Reflection wraps exceptions from the invoked Unity method in
                // TargetInvocationException. The inner one is reported because it carries the real
                // cause.
                Exception real = e is TargetInvocationException && e.InnerException != null
                    ? e.InnerException : e;
                why = real.GetType().Name + ": " + real.Message;
            }
            if (opened != null) {
                foreach (object candidate in opened) {
                    // Once a font is accepted, the remaining fonts from the bundle are destroyed
                    // unmeasured, so no unused font objects stay behind.
                    if (tried != null) { unity.Destroy(candidate); continue; }
                    string refusal;
                    try {
                        log.Append("  шрифт из набора: ").Append(unity.Describe(candidate)).Append('\n');
                        refusal = Measure(unity, candidate, expect, log);
                    } catch (Exception e) {
                        Exception real = e is TargetInvocationException && e.InnerException != null
                            ? e.InnerException : e;
                        refusal = real.GetType().Name + ": " + real.Message;
                    }
                    // The accepted font is marked with Keep before it is returned. Rejected ones
                    // fall through to Destroy.
                    if (refusal == null) { unity.Keep(candidate); tried = candidate; continue; }
                    why = refusal;
                    unity.Destroy(candidate);
                }
            }
            if (tried != null) return true;
            log.Append("  не подошло: ").Append(why ?? "неизвестно почему").Append('\n');
            return false;
        }

        /// <summary>
        /// Looks for a folder named RepoRPG_RU in the common application data folder, the BepInEx
        /// game root and the temp folder. It deletes that folder only when the font file is its
        /// sole entry.
        /// </summary>
        private static void Tidy(StringBuilder log) {
            List<string> folders = new List<string>();
            try { folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)); } catch { }
            // BepInExPath may return null. The loop then skips that entry through the
            // IsNullOrEmpty check.
            folders.Add(BepInExPath("GameRootPath"));
            try { folders.Add(Path.GetTempPath()); } catch { }
            foreach (string root in folders) {
                try {
                    if (String.IsNullOrEmpty(root)) continue;
                    string dir = Path.Combine(root, "RepoRPG_RU");
                    string file = Path.Combine(dir, FileName);
                    if (!File.Exists(file)) continue;
                    // Any other entry in the folder, even an unrelated file, leaves both the font
                    // copy and the folder untouched.
                    if (Directory.GetFileSystemEntries(dir).Length != 1)
                        continue;
                    File.Delete(file);
                    Directory.Delete(dir);
                    log.Append("удалена копия шрифта, которую оставила версия 0.2.1: ")
                       .Append(file).Append('\n');
                } catch { }
            }
        }

        /// <summary>
        /// Logs up to 16 fonts Unity currently holds, and marks the one that is the same object as
        /// ours with "* ". Any error stops the listing silently.
        /// </summary>
        private static void Survey(Unity unity, object ours, StringBuilder log) {
            try {
                List<object> all = unity.AllFonts();
                if (all == null || all.Count == 0) return;
                log.Append("шрифты в игре (размер / высота строки / подъём; ширина H, W и знаков → ★ при ")
                   .Append("100 пикс.):\n");
                int shown = 0;
                foreach (object f in all) {
                    // The count check runs before printing. With 20 fonts, 16 lines are printed,
                    // then "... всего 20", and the loop ends.
                    if (shown++ >= 16) {
                        log.Append("  ... всего ").Append(all.Count).Append('\n');
                        break;
                    }
                    log.Append("  ").Append(ReferenceEquals(f, ours) ? "* " : "")
                       .Append(unity.Describe(f)).Append('\n');
                }
            } catch { }
        }

        /// <summary>
        /// Asks Unity for an OS font by family name and measures it. It uses the same tried slot
        /// and Keep/Destroy rules as TryBundle.
        /// </summary>
        private static bool Try(Unity unity, string what, List<Expect> expect, StringBuilder log) {
            object loaded = null;
            tried = null;
            string why;
            try {
                loaded = unity.CreateSystem(what);
                // A null from Unity and a failed measurement both become a refusal reason. A null
                // why means accepted.
                why = loaded == null ? "игра не создала шрифт" : Measure(unity, loaded, expect, log);
            } catch (Exception e) {
                Exception real = e is TargetInvocationException && e.InnerException != null
                    ? e.InnerException : e;
                why = real.GetType().Name + ": " + real.Message;
            }
            if (why == null) {
                unity.Keep(loaded);
                tried = loaded;
                return true;
            }
            log.Append("  не подошло: ").Append(why).Append('\n');
            if (loaded != null) unity.Destroy(loaded);
            return false;
        }

        // Регистрация.

        private static bool RegisterPrivate(string path, StringBuilder log) {
            try {
                // Registration is attempted only where the directory separator is a backslash.
                // Elsewhere it returns false without logging.
                if (Path.DirectorySeparatorChar != '\\') return false;
                // AddFontResourceEx returns the number of fonts added, so zero means failure and
                // the Win32 error code is logged.
                if (AddFontResourceEx(path, PrivateFont, IntPtr.Zero) > 0) {
                    log.Append("Файл временно зарегистрирован в процессе игры;"
                        + " после закрытия игры регистрация исчезнет\n");
                    return true;
                }
                log.Append("Windows не зарегистрировала файл временно (код ")
                   .Append(Marshal.GetLastWin32Error()).Append(")\n");
            } catch (Exception e) {
                log.Append("Временная регистрация недоступна: ")
                   .Append(e.GetType().Name).Append(": ").Append(e.Message).Append('\n');
            }
            return false;
        }

        // ── файлы и проверка ───────────────────────────────────────────────

        private static string Find(string dir) {
            // Search order: the "font" subfolder, then the folder itself, then any subfolder.
            // Among several deeper matches, the first after a case-insensitive ordinal sort wins,
            // so the choice does not depend on file system order.
            try {
                string sub = Path.Combine(Path.Combine(dir, "font"), FileName);
                if (File.Exists(sub)) return sub;
                string flat = Path.Combine(dir, FileName);
                if (File.Exists(flat)) return flat;
                string[] hits = Directory.GetFiles(dir, FileName, SearchOption.AllDirectories);
                if (hits.Length > 0) {
                    Array.Sort(hits, StringComparer.OrdinalIgnoreCase);
                    return hits[0];
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Parses tab-separated lines. "family&lt;TAB&gt;Name" sets the family, and
        /// "U+hex&lt;TAB&gt;size&lt;TAB&gt;advance" adds an expectation. For example,
        /// "U+0041&lt;TAB&gt;40&lt;TAB&gt;22" gives Char 'A', Size 40, Advance 22.
        /// </summary>
        private static List<Expect> ReadCheck(string path, out string family) {
            List<Expect> expect = new List<Expect>();
            family = null;
            try {
                if (!File.Exists(path)) return expect;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                    string[] col = raw.Trim().Split('\t');
                    // A later non-empty family line replaces an earlier one. An empty name leaves
                    // the previous value.
                    if (col.Length == 2 && col[0] == "family") {
                        if (col[1].Trim().Length > 0) family = col[1].Trim();
                        continue;
                    }
                    // Lines with any other column count, and values that fail to parse, are
                    // skipped one by one rather than rejecting the file.
                    if (col.Length != 3) continue;
                    int cp, size, adv;
                    if (!col[0].StartsWith("U+", StringComparison.Ordinal)) continue;
	                    if (!Int32.TryParse(col[0].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cp)) continue;
	                    if (!Int32.TryParse(col[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) continue;
	                    if (!Int32.TryParse(col[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out adv)) continue;
	                    // The code point must fit a single char (1 to 0xFFFF), the size must lie
	                    // in 8..400 pixels, and the advance must be positive. Other lines are
	                    // dropped.
	                    if (cp <= 0 || cp > 0xFFFF || size < 8 || size > 400 || adv <= 0) continue;
	                    Expect expectation = new Expect();
	                    expectation.Char = (char)cp;
	                    expectation.Size = size;
	                    expectation.Advance = adv;
	                    expect.Add(expectation);
	                }
            } catch { expect.Clear(); }
            return expect;
        }

        /// <summary>
        /// Returns null when every expected character is present at its size with an advance within
        /// Tolerance. Otherwise it returns the first reason found, while still logging every
        /// character.
        /// </summary>
        private static string Measure(Unity unity, object f, List<Expect> expect, StringBuilder log) {
            // Characters are grouped by pixel size so that each size needs only one
            // RequestCharactersInTexture call. Entries at sizes 40 and 80 give two requests.
            Dictionary<int, StringBuilder> bySize = new Dictionary<int, StringBuilder>();
            foreach (Expect pair in expect) {
                StringBuilder chars;
                if (!bySize.TryGetValue(pair.Size, out chars)) { chars = new StringBuilder(); bySize[pair.Size] = chars; }
                chars.Append(pair.Char);
            }
            foreach (KeyValuePair<int, StringBuilder> group in bySize)
                unity.Request(f, group.Value.ToString(), group.Key);
            string refusal = null;
	            foreach (Expect pair in expect) {
	                int got;
                bool drawn = unity.Advance(f, pair.Char, pair.Size, out got);
                log.Append("  ").Append(pair.Char).Append(" (").Append(pair.Size).Append(" пикс.):")
                   .Append(" по файлу ").Append(pair.Advance).Append(", в игре ")
                   .Append(drawn ? got.ToString(CultureInfo.InvariantCulture) : "нет такого знака")
                   .Append('\n');
                // A missing glyph is recorded only if nothing failed earlier, and the loop
                // continues so the log shows the full table.
                if (!drawn) {
                    if (refusal == null)
                        refusal = "в шрифте, который создал Unity, нет знака «" + pair.Char + "»";
                    continue;
                }
                // Only the first mismatch becomes the reason. Later mismatches appear in the log
                // lines but not in the returned text.
                if (Math.Abs(got - pair.Advance) > Tolerance && refusal == null)
                    refusal = "ширина «" + pair.Char + "» " + got + " вместо " + pair.Advance
                        + " - игра подставила другой шрифт";
            }
            return refusal;
        }

        /// <summary>
        /// Reads a static string property of BepInEx.Paths through reflection. It returns null if
        /// the assembly, type or property is absent, or on any error.
        /// </summary>
        private static string BepInExPath(string property) {
            try {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                    if (a.GetName().Name != "BepInEx") continue;
                    Type paths = a.GetType("BepInEx.Paths", false);
                    if (paths == null) continue;
                    PropertyInfo p = paths.GetProperty(property, BindingFlags.Public | BindingFlags.Static);
                    if (p == null) continue;
                    return p.GetValue(null, null) as string;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Minimal INI reader: it skips blank lines and lines starting with # or ;, tracks the
        /// current [section], and returns the trimmed value of the first UiFont key in section
        /// Controls. Names are compared case-sensitively.
        /// </summary>
        private static string ModSetting() {
            try {
                if (config == null) return null;
                string path = Path.Combine(config, ModConfigFile);
                if (!File.Exists(path)) return null;
                string section = "";
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                    string line = raw.Trim();
                    // Trimming first lets indented comments and section headers be recognized too.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    if (line[0] == '[' && line[line.Length - 1] == ']') {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    // eq > 0 ignores lines that start with '=', which have no key.
                    if (eq > 0 && section == "Controls" && line.Substring(0, eq).Trim() == "UiFont")
                        return line.Substring(eq + 1).Trim();
                }
            } catch { }
            // A missing config folder, missing file, missing key or read error all give null.
            // Decide logs that as auto.
            return null;
        }

        /// <summary>
        /// Builds the full report: a header, the creation log, and each distinct decision. It
        /// writes it only if it differs from the last text written.
        /// </summary>
        private static void Report(string log, string summary) {
            if (summary == null) return;
            string entry = log + "итог: " + summary + "\n";
            // Entries that repeat, or that arrive after 16 are stored, do not change the report.
            // Such a call usually returns at the equality check below.
            if (!decisions.Contains(entry) && decisions.Count < 16) decisions.Add(entry);
            StringBuilder text = new StringBuilder();
            text.Append("RepoRPG RU ").Append("0.2.3").Append(" - шрифт меню\n");
            if (!String.IsNullOrEmpty(made)) text.Append('\n').Append(made);
            foreach (string d in decisions) text.Append('\n').Append(d);
            string all = text.ToString();
            // When the report text is unchanged, neither the log line nor the file is written,
            // even if the summary differs from said.
            if (all == written) return;
            written = all;
            if (summary != said) {
                said = summary;
                Say("Шрифт меню: " + summary + ".");
            }
            try {
                if (config == null) return;
                string dir = Path.Combine(config, "RepoRPG_RU");
                Directory.CreateDirectory(dir);
                // Line breaks are converted to the platform's newline, and the text is written as
                // UTF-8 without a byte order mark to RepoRPG_RU/font.txt under the config folder.
                File.WriteAllText(Path.Combine(dir, "font.txt"), all.Replace("\n", Environment.NewLine),
                    new UTF8Encoding(false));
            } catch { }
        }

        /// <summary>
        /// Finds BepInEx's Logger through reflection on first use, creates a log source named
        /// "RepoRPG RU", and caches it with its LogInfo method. If the lookup fails, it is tried
        /// again on the next message. Errors are swallowed.
        /// </summary>
        private static void Say(string message) {
            try {
                if (logInfo == null) {
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                        if (a.GetName().Name != "BepInEx") continue;
                        Type logger = a.GetType("BepInEx.Logging.Logger", false);
                        if (logger == null) continue;
                        MethodInfo create = logger.GetMethod("CreateLogSource", BindingFlags.Public | BindingFlags.Static,
                            null, new Type[] { typeof(string) }, null);
                        if (create == null) continue;
                        object source = create.Invoke(null, new object[] { "RepoRPG RU" });
                        if (source == null) continue;
                        MethodInfo write = source.GetType().GetMethod("LogInfo", BindingFlags.Public | BindingFlags.Instance,
                            null, new Type[] { typeof(object) }, null);
                        if (write == null) continue;
                        logSource = source;
                        logInfo = write;
                        break;
                    }
                }
                if (logInfo != null) logInfo.Invoke(logSource, new object[] { message });
            } catch { }
        }

        /// <summary>
        /// Any error while checking is treated as alive, so Decide keeps the cached font rather
        /// than rebuilding it.
        /// </summary>
        private static bool Alive(object o) {
            try { return Unity.Find().Exists(o); } catch { return true; }
        }

        /// <summary>
        /// Reflection wrapper over the Unity font, object, resource and asset bundle API, so the
        /// add-on binds to whatever Unity assemblies the game has loaded. Required members missing
        /// set Problem; missing optional ones only turn off the matching feature.
        /// </summary>
        private sealed class Unity {
            private static Unity found;

            public string Problem;
            private Type fontType;
            private Type objectType;
            private MethodInfo request, info, destroy, exists, system, findAll;
            private MethodInfo bundleLoad, bundleAssets, bundleUnload;
            private MethodInfo osPaths, osNames;
            private PropertyInfo advance, hideFlags, objectName, fontSize, lineHeight, ascent, isDynamic;
            private object normal;

            public static Unity Find() {
                // A successful binding is cached for good. One that set Problem is rebuilt on
                // every call, so a later call can succeed once Unity's assemblies are loaded.
                if (found != null && found.Problem == null) return found;
                Unity u = new Unity();
                try { u.Bind(); } catch (Exception e) {
                    u.Problem = "Unity: " + e.GetType().Name + ": " + e.Message;
                }
                found = u;
                return u;
            }

            /// <summary>
            /// Looks in the named module assembly first, then in any loaded assembly whose name
            /// starts with UnityEngine, then by assembly-qualified name. Returns null if all three
            /// miss.
            /// </summary>
            private static Type Lookup(string name, string module) {
                Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly a in all) {
                    if (a.GetName().Name != module) continue;
                    Type t = a.GetType(name, false);
                    if (t != null) return t;
                }
                foreach (Assembly a in all) {
                    if (!a.GetName().Name.StartsWith("UnityEngine", StringComparison.Ordinal)) continue;
                    Type t = a.GetType(name, false);
                    if (t != null) return t;
                }
                try { return Type.GetType(name + ", " + module, false); } catch { return null; }
            }

            private void Bind() {
                fontType = Lookup("UnityEngine.Font", "UnityEngine.TextRenderingModule");
                Type styleType = Lookup("UnityEngine.FontStyle", "UnityEngine.TextRenderingModule");
                Type infoType = Lookup("UnityEngine.CharacterInfo", "UnityEngine.TextRenderingModule");
                objectType = Lookup("UnityEngine.Object", "UnityEngine.CoreModule");
                // Font, FontStyle and CharacterInfo are required. Without UnityEngine.Object, only
                // naming, hideFlags, Destroy and Exists are lost.
                if (fontType == null || styleType == null || infoType == null) {
                    Problem = "в игре не найден тип UnityEngine.Font";
                    return;
                }
                request = fontType.GetMethod("RequestCharactersInTexture", BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[] { typeof(string), typeof(int), styleType }, null);
                info = fontType.GetMethod("GetCharacterInfo", BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[] { typeof(char), infoType.MakeByRefType(), typeof(int), styleType }, null);
                advance = infoType.GetProperty("advance", BindingFlags.Public | BindingFlags.Instance);
                // Measuring needs all three members, and advance must be an int because Advance
                // casts it directly.
                if (request == null || info == null || advance == null || advance.PropertyType != typeof(int)) {
                    Problem = "у UnityEngine.Font в этой версии игры другие методы ("
                        + ((request == null ? "RequestCharactersInTexture " : "")
                        + (info == null ? "GetCharacterInfo " : "")
                        + (advance == null ? "CharacterInfo.advance" : "")).TrimEnd() + ")";
                    return;
                }
                // The FontStyle value 0 is passed to every request and character lookup.
                normal = Enum.ToObject(styleType, 0);
                try {
                    Type bundleType = Lookup("UnityEngine.AssetBundle", "UnityEngine.AssetBundleModule");
                    if (bundleType != null) {
                        bundleLoad = bundleType.GetMethod("LoadFromMemory", BindingFlags.Public | BindingFlags.Static,
                            null, new Type[] { typeof(byte[]) }, null);
                        bundleAssets = bundleType.GetMethod("LoadAllAssets", BindingFlags.Public | BindingFlags.Instance,
                            null, new Type[] { typeof(Type) }, null);
                        bundleUnload = bundleType.GetMethod("Unload", BindingFlags.Public | BindingFlags.Instance,
                            null, new Type[] { typeof(bool) }, null);
                        // Bundle loading needs all three methods. If any is missing, clearing
                        // bundleLoad makes CanLoadBundles false.
                        if (bundleLoad == null || bundleAssets == null || bundleUnload == null) bundleLoad = null;
                    }
                } catch { bundleLoad = null; }
                try {
                    system = fontType.GetMethod("CreateDynamicFontFromOSFont", BindingFlags.Public | BindingFlags.Static,
                        null, new Type[] { typeof(string), typeof(int) }, null);
                } catch { }
                try { fontSize = fontType.GetProperty("fontSize", BindingFlags.Public | BindingFlags.Instance); } catch { }
                try { lineHeight = fontType.GetProperty("lineHeight", BindingFlags.Public | BindingFlags.Instance); } catch { }
                try { ascent = fontType.GetProperty("ascent", BindingFlags.Public | BindingFlags.Instance); } catch { }
                try { isDynamic = fontType.GetProperty("dynamic", BindingFlags.Public | BindingFlags.Instance); } catch { }
                try {
                    osPaths = fontType.GetMethod("GetPathsToOSFonts", BindingFlags.Public | BindingFlags.Static,
                        null, Type.EmptyTypes, null);
                } catch { }
                try {
                    osNames = fontType.GetMethod("GetOSInstalledFontNames", BindingFlags.Public | BindingFlags.Static,
                        null, Type.EmptyTypes, null);
                } catch { }
                try {
                    Type resourcesType = Lookup("UnityEngine.Resources", "UnityEngine.CoreModule");
                    if (resourcesType != null) {
                        findAll = resourcesType.GetMethod("FindObjectsOfTypeAll",
                            BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Type) }, null);
                    }
                } catch { }
                if (objectType != null) {
                    try { objectName = objectType.GetProperty("name", BindingFlags.Public | BindingFlags.Instance); } catch { }
                    try { hideFlags = objectType.GetProperty("hideFlags", BindingFlags.Public | BindingFlags.Instance); } catch { }
                    try {
                        destroy = objectType.GetMethod("Destroy", BindingFlags.Public | BindingFlags.Static,
                            null, new Type[] { objectType }, null);
                    } catch { }
                    try {
                        exists = objectType.GetMethod("op_Implicit", BindingFlags.Public | BindingFlags.Static,
                            null, new Type[] { objectType }, null);
                    } catch { }
                    // Unity's bool conversion operator on Object is what reports destroyed objects
                    // as false. A conversion with another return type is not usable here.
                    if (exists != null && exists.ReturnType != typeof(bool)) exists = null;
                }
            }

            public bool CanLoadBundles { get { return bundleLoad != null; } }

            /// <summary>
            /// Opens a bundle from bytes and returns the live Font assets in it. It returns null
            /// when the bundle cannot be opened, and an empty list when it holds no fonts.
            /// </summary>
            public List<object> LoadFonts(byte[] data, StringBuilder log) {
                object bundle = bundleLoad.Invoke(null, new object[] { data });
                if (bundle == null || !Exists(bundle)) return null;
                List<object> done = new List<object>();
                try {
                    Array objects = bundleAssets.Invoke(bundle, new object[] { fontType }) as Array;
                    if (objects != null) {
                        foreach (object o in objects) {
                            if (o == null || !fontType.IsInstanceOfType(o) || !Exists(o)) continue;
                            done.Add(o);
                        }
                    }
                    log.Append("  набор открыт, шрифтов в нём: ").Append(done.Count).Append('\n');
                } finally {
                    // Unload(false) releases the bundle but keeps assets already loaded from it,
                    // so the returned fonts stay usable. It runs even if reading the assets
                    // throws.
                    try { bundleUnload.Invoke(bundle, new object[] { false }); } catch { }
                }
                return done;
            }

            /// <summary>
            /// Logs up to 8 distinct folders, compared case-insensitively, that Unity's OS font
            /// paths come from. If a family is given, it also logs whether that name is among
            /// Unity's installed font names.
            /// </summary>
            public void SystemFonts(string family, StringBuilder log) {
                if (osPaths == null) return;
                string[] files = osPaths.Invoke(null, null) as string[];
                if (files == null) return;
                List<string> folders = new List<string>();
                foreach (string file in files) {
                    if (file == null) continue;
                    int cut = Math.Max(file.LastIndexOf('\\'), file.LastIndexOf('/'));
                    // Paths without a separator after the first character, such as bare file
                    // names, give no folder.
                    if (cut <= 0) continue;
                    string folder = file.Substring(0, cut);
                    bool seen = false;
                    foreach (string have in folders) if (String.Equals(have, folder,
                        StringComparison.OrdinalIgnoreCase)) { seen = true; break; }
                    if (!seen && folders.Count < 8) folders.Add(folder);
                }
                log.Append("системные шрифты игра берёт из файлов (").Append(files.Length)
                   .Append("), папки: ").Append(folders.Count == 0 ? "-" : String.Join("; ", folders.ToArray())).Append('\n');
                if (family == null || osNames == null) return;
                string[] names = osNames.Invoke(null, null) as string[];
                if (names == null) return;
                bool installed = false;
                foreach (string n in names) if (String.Equals(n, family, StringComparison.OrdinalIgnoreCase)) installed = true;
                log.Append("шрифт «").Append(family).Append("» среди системных (")
                   .Append(names.Length).Append("): ").Append(installed ? "есть" : "нет").Append('\n');
            }

            public bool CanAskSystem { get { return system != null; } }

            /// <summary>
            /// Returns every loaded Font object Unity reports, including hidden ones, minus
            /// destroyed entries. It returns null if FindObjectsOfTypeAll was not bound.
            /// </summary>
            public List<object> AllFonts() {
                if (findAll == null) return null;
                Array all = findAll.Invoke(null, new object[] { fontType }) as Array;
                if (all == null) return null;
                List<object> found = new List<object>();
                foreach (object o in all) if (o != null && Exists(o)) found.Add(o);
                return found;
            }

            /// <summary>
            /// Formats "name: size / line height / ascent", with "?" for any value that cannot be
            /// read. For dynamic fonts it adds the advances of H, W, → and ★ at 100 pixels, with
            /// "-" where a glyph is missing.
            /// </summary>
            public string Describe(object f) {
                StringBuilder sb = new StringBuilder();
                sb.Append(Read(objectName, f) ?? "?")
                  .Append(": ").Append(Read(fontSize, f) ?? "?").Append(" / ")
                  .Append(Read(lineHeight, f) ?? "?").Append(" / ")
                  .Append(Read(ascent, f) ?? "?");
                object dyn = null;
                try { if (isDynamic != null) dyn = isDynamic.GetValue(f, null); } catch { }
                // The measurement is skipped only when the dynamic property is readable and false.
                // If the property is missing, measuring is still attempted.
                if (dyn is bool && !(bool)dyn) return sb.Append("; не динамический").ToString();
                try {
	                    Request(f, "HW→★", 100);
	                    sb.Append(';');
	                    foreach (char c in "HW→★") {
	                        int x;
	                        sb.Append(' ').Append(c).Append(' ')
	                          .Append(Advance(f, c, 100, out x)
	                              ? x.ToString(CultureInfo.InvariantCulture) : "-");
                    }
                } catch { sb.Append("; не измерен"); }
                return sb.ToString();
            }

            private static string Read(PropertyInfo p, object o) {
                try {
                    if (p == null) return null;
                    object v = p.GetValue(o, null);
                    return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
                } catch { return null; }
            }

            public object CreateSystem(string family) {
                // The system font is created at size 32. Measure then requests each check size
                // separately.
                return system.Invoke(null, new object[] { family, 32 });
            }

            public void Request(object f, string characters, int size) {
                request.Invoke(f, new object[] { characters, size, normal });
            }

            /// <summary>
            /// GetCharacterInfo fills CharacterInfo through a by-ref parameter. Reflection writes
            /// that value back into args[1], which is read after the call.
            /// </summary>
            public bool Advance(object f, char c, int size, out int pixels) {
                object[] args = new object[] { c, null, size, normal };
                pixels = 0;
                if (!(bool)info.Invoke(f, args) || args[1] == null) return false;
                pixels = (int)advance.GetValue(args[1], null);
                return true;
            }

            public void Keep(object f) {
                try {
                    // Writes the fixed value 61, converted to the property's enum type, on the
                    // kept font. A missing or read-only property, or any failure, leaves the font
                    // as it is.
                    if (hideFlags != null && hideFlags.CanWrite)
                        hideFlags.SetValue(f, Enum.ToObject(hideFlags.PropertyType, 61), null);
                } catch { }
            }

            public void Destroy(object f) {
                try { if (destroy != null) destroy.Invoke(null, new object[] { f }); } catch { }
            }

            public bool Exists(object f) {
                // Without the bool conversion operator, every object counts as alive. Decide then
                // never rebuilds a cached font.
                if (exists == null) return true;
                return (bool)exists.Invoke(null, new object[] { f });
            }
        }
    }
}
