/*
 * Builds a translated copy of the RepoRPG plugin assembly before mods load. Initialize gathers
 * BepInEx paths and log callbacks into an Env and passes it to Worker.Run. Run finds the runtime
 * DLL, scans the plugins tree for RepoRPG.dll files, deletes stale generated copies and picks the
 * newest original, then calls Translate. Translate computes a stamp from the original's bytes, the
 * dictionary, the rules, the settings and the runtime version. If the copy beside the runtime DLL
 * already carries that stamp, it does nothing; otherwise it writes a new copy through a temporary
 * file and writes a report. Inspect tells generated copies from originals by an embedded stamp
 * resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using BepInEx;
using BepInEx.Logging;

namespace RepoRPG_RU
{
    /// <summary>
    /// Запускается BepInEx до загрузки ВСЕХ plugins. Это единственное время, когда переведённую копию
    /// ещё можно подсунуть вместо оригинального мода: после загрузки мод уже в памяти.
    /// </summary>
    public static class Patcher
    {
        /// <summary>
        /// A shared empty array, so TargetDLLs names no assembly and BepInEx never hands one to
        /// Patch.
        /// </summary>
        static readonly string[] None = new string[0];

        /// <summary>
        /// Сами DLL не обрабатываются. Вся работа - в Initialize.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get { return None; } }

        /// <summary>
        /// Left empty on purpose: all the work happens in Initialize.
        /// </summary>
        public static void Patch(AssemblyDefinition assembly)
        {
        }

        /// <summary>
        /// Reads a static property of Paths by name through reflection and adds its value to list,
        /// whether that value is a single string or a string array. A missing property, a null or
        /// other-typed value, or a throwing getter adds nothing and does not fail.
        /// </summary>
        static void AddPath(List<string> list, string property)
        {
            try
            {
                PropertyInfo p = typeof(Paths).GetProperty(property, BindingFlags.Public | BindingFlags.Static);
                if (p == null) return;
                object value = p.GetValue(null, null);
                string text = value as string;
                if (text != null)
                {
                    list.Add(text);
                    return;
                }
                string[] several = value as string[];
                if (several != null) list.AddRange(several);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every failure, including one while creating the log, is caught here. The three log
        /// delegates capture log, which is assigned before any of them can run.
        /// </summary>
        public static void Initialize()
        {
            ManualLogSource log = null;
            try
            {
                log = BepInEx.Logging.Logger.CreateLogSource("RepoRPG RU");
                Env env = new Env();
                env.PluginPath = Paths.PluginPath;
                env.ConfigPath = Paths.ConfigPath;
                AddPath(env.SearchDirs, "DllSearchPaths");
                AddPath(env.SearchDirs, "ManagedPath");
                AddPath(env.SearchDirs, "BepInExAssemblyDirectory");
                // Adds the folder of the core library assembly. If its location cannot be read,
                // only this entry is dropped.
                try { env.SearchDirs.Add(Path.GetDirectoryName(typeof(object).Assembly.Location)); } catch { }
                // The plugin and patcher folders are added last. Translate copies SearchDirs in
                // this order into BuildOptions.SearchDirs.
                env.SearchDirs.Add(Paths.PluginPath);
                env.SearchDirs.Add(Paths.PatcherPluginPath);
                env.Info = delegate(string s) { log.LogInfo(s); };
                env.Warn = delegate(string s) { log.LogWarning(s); };
                env.Error = delegate(string s) { log.LogError(s); };
                Worker.Run(env);
            }
            catch (Exception error)
            {
                // Патчер НЕ ДОЛЖЕН бросить наружу: любой сбой оставляет игру английской, но целой.
                try { if (log != null) log.LogError("Русификатор не запустился, мод RepoRPG останется английским: " + error); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Everything Worker needs from the host: the plugin and config folders, the assembly search
    /// folders, and the info, warning and error callbacks. Initialize fills it before calling
    /// Worker.Run.
    /// </summary>
    internal sealed class Env
    {
        public string PluginPath, ConfigPath;
        public readonly List<string> SearchDirs = new List<string>();
        public Action<string> Info, Warn, Error;
    }

    internal static class Worker
    {
        /// <summary>
        /// Name of the embedded resource that marks an assembly as a generated copy. Its UTF-8
        /// content is the build stamp that Translate compares.
        /// </summary>
        public const string StampResource = "RepoRPG_RU.stamp";
        const string OutputName = "RepoRPG.dll";

        /// <summary>
        /// The checks run in a fixed order. Stale copies are cleaned up first. Then come the
        /// runtime DLL, the Enabled setting and the original; the last two remove any copy at
        /// output before returning. The build starts only after all of them pass.
        /// </summary>
        public static void Run(Env env)
        {
            // Without an existing plugins folder nothing happens, not even cleanup.
            if (string.IsNullOrEmpty(env.PluginPath) || !Directory.Exists(env.PluginPath)) return;
            Settings settings = Settings.Load(Path.Combine(env.ConfigPath ?? "", Settings.FileName), true);

            // Takes the first match in case-insensitive path order. Its folder becomes home, from
            // which the dictionary and rules are loaded and where the generated RepoRPG.dll is
            // written.
            string myDll = FindFile(env.PluginPath, BuildInfo.RuntimeFile);
            string home = myDll != null ? Path.GetDirectoryName(myDll) : null;
            string output = home != null ? Path.Combine(home, OutputName) : null;

            // Кандидат на оригинал: DLL с маркером BepInPlugin, не наша и не вчерашняя копия.
            // Копии от прошлых версий русификатора удаляются: иначе после обновления RepoRPG
            // загрузчик мог бы выбрать старую копию и показать вчерашний перевод.
            Candidate original = null;
            // Covers every RepoRPG.dll under plugins, recursively, including the copy at output.
            foreach (string found in FindAll(env.PluginPath, OutputName))
            {
                Candidate c = Inspect(found);
                // Null means the file could not be read, or it is an assembly with no plugin
                // version and no stamp; such files are ignored.
                if (c == null) continue;
                if (c.Generated)
                {
                    // Generated copies anywhere except output are deleted. The one at output is
                    // kept for the stamp check in Translate.
                    if (output == null || !SamePath(found, output)) TryDelete(found, env, "устаревшая копия");
                    continue;
                }
                // The build deletes and rewrites output, so an original sitting there stops the
                // run instead.
                if (output != null && SamePath(found, output))
                {
                    env.Warn("Оригинальный RepoRPG.dll лежит в папке русификатора (" + found
                        + "). Перенесите его в отдельную папку, иначе перевод не применяется.");
                    return;
                }
                // The highest parsed version wins; 1.10.0 beats 1.2.0 because the parts compare as
                // numbers. The test is strict, so on a tie the file earlier in path order stays. A
                // version that cannot be parsed counts as 0.0.
                if (original == null || c.Version > original.Version) original = c;
            }

            // Checked after the scan, so stale copies are still removed when the runtime DLL is
            // missing. Here output is null, so nothing else gets deleted.
            if (home == null)
            {
                env.Warn("Не найден RepoRPG_RU.dll в BepInEx/plugins - русификатор установлен не полностью, перевод не применяется.");
                return;
            }
            // Turning the translation off removes the copy at output, so no translated copy is
            // left behind.
            if (!settings.Enabled)
            {
                TryDelete(output, env, "перевод выключен в RepoRPG_RU.cfg");
                env.Info("Перевод выключен (Enabled = false).");
                return;
            }
            if (original == null)
            {
                TryDelete(output, env, "оригинальный мод не найден");
                env.Warn("Мод RepoRPG (RepoRPG.dll) не найден или выключен - переводить нечего.");
                return;
            }

            // Any exception from the build removes the partial or old copy at output and is logged
            // as an error. The original file is not touched.
            try { Translate(env, settings, original, home, output); }
            catch (Exception error)
            {
                TryDelete(output, env, "ошибка при создании");
                env.Error("Не удалось создать переведённую копию RepoRPG " + original.VersionText
                    + " - мод загрузится на английском. Причина: " + error);
            }
        }

        /// <summary>
        /// Loads the dictionary and rules from home. Returns early when the dictionary is empty or
        /// the existing copy is current; otherwise it builds, swaps the new file in, and logs a
        /// summary and the report.
        /// </summary>
        static void Translate(Env env, Settings settings, Candidate original, string home, string output)
        {
            Lang lang = Lang.Load(home);
            Rules rules = Rules.Load(home);
            foreach (string problem in lang.Problems) env.Warn("перевод: " + problem);
            foreach (string problem in rules.Problems) env.Warn("правила: " + problem);

            if (lang.Entries == 0)
            {
                TryDelete(output, env, "нет файлов перевода");
                env.Warn("В папке " + home + " нет файлов перевода (*.po) - перевод не применяется.");
                return;
            }

            string myDll = Path.Combine(home, BuildInfo.RuntimeFile);
            Version runtime = null;
            // The runtime version is read from the file's metadata without loading the assembly.
            // On failure it stays null, and the stamp uses "-".
            try { runtime = System.Reflection.AssemblyName.GetAssemblyName(myDll).Version; }
            catch { }

            // Отпечаток кода мода, правил и словаря. Если он совпадает со вшитым отпечатком, выстроенная
            // копия уже есть.
            ulong origHash = Hash.Fnv(Hash.Seed, original.Bytes);
            // A change in any part gives a different string and forces a rebuild. The parts are
            // the format prefix 2, the patcher version, the hash of the original's bytes, the
            // dictionary and rules fingerprints, the settings signature and the runtime version.
            string stamp = "2|" + BuildInfo.Version + "|" + origHash.ToString("x16") + "|" + lang.Fingerprint.ToString("x16")
                + "|" + rules.Fingerprint.ToString("x16") + "|" + settings.Signature
                + "|" + (runtime == null ? "-" : runtime.ToString());

            // The dump folder is RepoRPG_RU/dump under ConfigPath, or under home when ConfigPath
            // is null.
            string reportDir = Path.Combine(Path.Combine(env.ConfigPath ?? home, "RepoRPG_RU"), "dump");
            // With DumpStrings on, the stamp check is skipped, so every start rebuilds and
            // refreshes the dump files.
            if (!settings.DumpStrings && File.Exists(output))
            {
                Candidate existing = Inspect(output);
                // Only a generated copy with exactly the same stamp counts as current. A file that
                // Inspect cannot read falls through to a rebuild.
                if (existing != null && existing.Generated && existing.Stamp == stamp)
                {
                    env.Info("RepoRPG " + original.VersionText + ": перевод актуален (" + lang.Entries + " строк в словаре).");
                    return;
                }
            }

            BuildOptions options = new BuildOptions();
            options.Settings = settings;
            options.Lang = lang;
            options.Rules = rules;
            // RuntimeVersion is set only when it was read, and HaveRuntime records whether it was.
            options.HaveRuntime = runtime != null;
            if (runtime != null) options.RuntimeVersion = runtime;
            options.Dump = settings.DumpStrings;
            options.Stamp = stamp;
            options.SearchDirs.AddRange(env.SearchDirs);

            Report report = new Report();
            DateTime started = DateTime.UtcNow;
            byte[] translated = Builder.Build(original.Bytes, options, report);
            // The bytes go to a .tmp file first and are then moved into place, so output never
            // holds half-written bytes. File.Move does not overwrite, hence the delete before it.
            // TryDelete removes a leftover .tmp.
            string temp = output + ".tmp";
            File.WriteAllBytes(temp, translated);
            if (File.Exists(output)) File.Delete(output);
            File.Move(temp, output);
            double spent = (DateTime.UtcNow - started).TotalMilliseconds;

            env.Info("RepoRPG " + report.OriginalVersion + " переведён (копия " + report.NewVersion + "): строк в коде заменено "
                + report.Replaced + ", в данных " + report.DataReplaced
                + ", точек перевода при выводе " + (report.HooksApplied + report.CallHooks)
                + "; " + spent.ToString("0") + " мс.");
            env.Info("Сообщение BepInEx «Skipping [RepoRPG " + report.OriginalVersion
                + "] because a newer version exists» ниже - это нормально: так загружается переведённая копия.");
            if (report.HookRulesMissed > 0)
                env.Warn(report.HookRulesMissed + " точек перевода не найдены в этой версии RepoRPG"
                    + " (мод обновился?) - часть текста может остаться английской. Подробности в report.txt.");
            if (report.FontRulesMissed > 0)
                env.Warn("Место, где мод выбирает шрифт меню, в этой версии RepoRPG не найдено (мод обновился?)"
                    + " - русские буквы будут рисоваться системным шрифтом, как раньше."
                    + " Подробности: BepInEx/config/RepoRPG_RU/report.txt");

            // The translated copy is already in place by now, so a failing report only logs a
            // warning.
            try { WriteReport(env, home, original, lang, report, options, reportDir); }
            catch (Exception error) { env.Warn("Отчёт не записан: " + error.Message); }
        }

        /// <summary>
        /// Writes report.txt to RepoRPG_RU under ConfigPath, or under home when ConfigPath is null.
        /// With Dump on, it also writes literals.tsv, data-strings.tsv and each collected resource
        /// into dumpDir. All text files use UTF-8 without a byte order mark.
        /// </summary>
        static void WriteReport(Env env, string home, Candidate original, Lang lang, Report report, BuildOptions o, string dumpDir)
        {
            string reportDir = Path.Combine(env.ConfigPath ?? home, "RepoRPG_RU");
            Directory.CreateDirectory(reportDir);
            System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding(false);
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append("RepoRPG RU ").Append(BuildInfo.Version).Append(" - отчёт о последней сборке перевода\n");
            text.Append("оригинал: ").Append(original.Path).Append("  (версия ").Append(report.OriginalVersion).Append(")\n");
            text.Append("копия:    версия ").Append(report.NewVersion).Append('\n');
            text.Append("словарь:  ").Append(lang.Entries).Append(" записей из ").Append(lang.Files.Count)
                .Append(" файлов, отклонено ").Append(lang.Rejected).Append('\n');
            text.Append("методов: ").Append(report.Methods).Append(", строковых литералов: ").Append(report.Literals).Append('\n');
            text.Append("заменено в коде: ").Append(report.Replaced).Append(" (из них по области: ").Append(report.ReplacedScoped).Append(")\n");
            text.Append("не тронуто (идентификатор/ключ/лог): ").Append(report.SkippedVeto).Append('\n');
            text.Append("оставлено на перевод при выводе (одиночные слова): ").Append(report.SkippedToken).Append('\n');
            text.Append("оставлено на перевод при выводе (мод узнаёт эти тексты по словам): ").Append(report.SkippedProbe)
                .Append("  [проверок текста в моде: ").Append(report.Probes).Append("]\n");
            text.Append("оставлено на перевод при выводе (часть составной фразы, которую нельзя заменить целиком): ").Append(report.SkippedSentence).Append('\n');
            text.Append("не тронуто (исключённые типы): ").Append(report.SkippedType).Append('\n');
            text.Append("точек перевода при выводе: ").Append(report.HooksApplied).Append(" + ").Append(report.CallHooks).Append(" в местах вызова")
                .Append(", правил без цели: ").Append(report.HookRulesMissed).Append('\n');
            text.Append("шрифт меню: мест, где мод теперь спрашивает шрифт у русификатора: ").Append(report.FontHooks)
                .Append(", правил без цели: ").Append(report.FontRulesMissed).Append("  (что из этого вышло в игре - в font.txt рядом с этим файлом)\n");
            text.Append("данные (JSON): заменено ").Append(report.DataReplaced).Append(" значений в ").Append(report.DataFiles).Append(" файлах\n");
            text.Append("перечисления в константах: известно ").Append(report.EnumsKnown)
                .Append(", запрошено ").Append(report.EnumsAnswered).Append("; обращений к чужим сборкам: ").Append(report.AssemblyRequests).Append('\n');
            // Counts the Global dictionary keys that this build never used and lists them escaped.
            // With 120 keys and 100 used, 20 are reported.
            int unused = 0;
            System.Text.StringBuilder unusedList = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> entry in lang.Global)
            {
                if (!report.UsedGlobal.Contains(entry.Key))
                {
                    unused++;
                    unusedList.Append("  ").Append(Builder.Escape(entry.Key)).Append('\n');
                }
            }
            text.Append("записей словаря, не найденных в коде этой версии: ").Append(unused).Append('\n');
            text.Append('\n');
            if (report.Notes.Count > 0)
            {
                text.Append("--- подробности ---\n");
                foreach (string note in report.Notes) text.Append(note).Append('\n');
                text.Append('\n');
            }
            if (unused > 0)
            {
                text.Append("--- записи словаря без совпадений (работают только при выводе на экран) ---\n");
                text.Append(unusedList);
            }
            File.WriteAllText(Path.Combine(reportDir, "report.txt"), text.ToString(), utf8);
            if (!o.Dump) return;
            Directory.CreateDirectory(dumpDir);
            // Rows are joined with newlines under a tab-separated header, so an empty dump still
            // gets the header line.
            File.WriteAllText(Path.Combine(dumpDir, "literals.tsv"), "scope\tconsumer\ttext\n" + string.Join("\n", report.Dump.ToArray()) + "\n", utf8);
            File.WriteAllText(Path.Combine(dumpDir, "data-strings.tsv"), "file\tpath\ttranslatable\ttext\n" + string.Join("\n", report.DataDump.ToArray()) + "\n", utf8);
            // Resource names are used directly as file names inside dumpDir.
            foreach (KeyValuePair<string, byte[]> e in report.Resources)
                File.WriteAllBytes(Path.Combine(dumpDir, e.Key), e.Value);
            env.Info("Строки и данные оригинального мода выгружены в " + dumpDir + " (выключите DumpStrings в RepoRPG_RU.cfg).");
        }

        /// <summary>
        /// Result of Inspect: the path and bytes, the plugin version as text and as a parsed
        /// Version (defaults "?" and 0.0), and the stamp, if any, that marks a generated copy.
        /// </summary>
        internal sealed class Candidate
        {
            public string Path, VersionText = "?";
            public byte[] Bytes;
            public Version Version = new Version(0, 0);
            public bool Generated;
            public string Stamp;
        }

        /// <summary>
        /// Reads the whole file into memory first, so Cecil works on the bytes and the file is not
        /// held open. Returns null when reading or parsing throws, or when there is neither a
        /// plugin version nor a stamp.
        /// </summary>
        internal static Candidate Inspect(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // Deferred mode loads metadata lazily, so only the parts queried below are read.
                ReaderParameters rp = new ReaderParameters(ReadingMode.Deferred);
                rp.InMemory = true;
                using (AssemblyDefinition def = AssemblyDefinition.ReadAssembly(new MemoryStream(bytes, false), rp))
                {
                    Candidate c = new Candidate();
                    c.Path = path;
                    c.Bytes = bytes;
                    foreach (Resource resource in def.MainModule.Resources)
                    {
                        EmbeddedResource embedded = resource as EmbeddedResource;
                        if (embedded != null && embedded.Name == StampResource)
                        {
                            c.Generated = true;
                            c.Stamp = System.Text.Encoding.UTF8.GetString(embedded.GetResourceData());
                        }
                    }
                    string text = Builder.ReadPluginVersion(def.MainModule);
                    // A generated copy without a readable version is still returned so it can be
                    // recognised and deleted; any other such file is not a candidate.
                    if (text == null) return c.Generated ? c : null;
                    c.VersionText = text;
                    // If System.Version cannot parse the text, Version stays 0.0 while VersionText
                    // keeps the raw text.
                    try { c.Version = new Version(text); } catch { }
                    return c;
                }
            }
            catch
            {
                return null;
            }
        }

        static string FindFile(string root, string name)
        {
            List<string> all = FindAll(root, name);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// A recursive search whose matches are sorted case-insensitively, so choices among them
        /// repeat from run to run. The name check keeps only exact file names. If the search
        /// throws, the list comes back empty.
        /// </summary>
        static List<string> FindAll(string root, string name)
        {
            List<string> found = new List<string>();
            try
            {
                foreach (string file in Directory.GetFiles(root, name, SearchOption.AllDirectories))
                    if (string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase)) found.Add(file);
            }
            catch { }
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found;
        }

        static bool SamePath(string a, string b)
        {
            // Compares absolute paths without regard to case. A path that cannot be normalised
            // counts as different.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Removes a leftover path.tmp first. Then it deletes path unless path is a readable
        /// assembly that is not generated, so a file Inspect cannot read is deleted too. A null
        /// path does nothing, and errors only log a warning.
        /// </summary>
        static void TryDelete(string path, Env env, string why)
        {
            if (path == null) return;
            try
            {
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
                if (!File.Exists(path)) return;
                // Удаляем ТОЛЬКО свои копии: оригинал мода удалить нельзя.
                Candidate existing = Inspect(path);
                if (existing != null && !existing.Generated) return;
                File.Delete(path);
                env.Info("Переведённая копия удалена (" + why + "): " + path);
            }
            catch (Exception error)
            {
                env.Warn("Не удалось удалить " + path + ": " + error.Message);
            }
        }
    }
}
