/*
 * Lays out a temporary game folder under the temp path, with BepInEx's plugins, config and
 * patchers folders, and fills it through chained calls. Translator copies the built runtime
 * RepoRPG_RU.dll with a dictionary and rules beside it, and Mod writes a generated RepoRPG.dll
 * into a plugin folder. Start points BepInEx's Paths at the folder and runs Patcher.Initialize
 * with console output captured. Load reads assemblies from the translator folder in a fresh
 * collectible load context. Setting edits a config file that only exists after a Start. Parallel
 * test runs are switched off by the assembly attribute because Start changes the process-wide
 * Console.Out and game folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoRPG_RU.Tests
{
    /// <summary>A temporary game folder laid out as BepInEx lays it out.</summary>
    sealed class Game : IDisposable
    {
        public const string Po = "msgid \"Start game\"\nmsgstr \"Начать игру\"\n\n"
            + "msgid \"Choose your class\"\nmsgstr \"Выберите класс\"\n\n"
            + "msgid \"Boss fight\"\nmsgstr \"Бой с боссом\"\n\n"
            + "msgid \"Health\"\nmsgstr \"Здоровье\"\n\n"
            + "msgctxt \"@Ui::Greeting\"\nmsgid \"Hello\"\nmsgstr \"Привет\"\n\n"
            + "msgctxt \"pattern\"\nmsgid \"Level {0}\"\nmsgstr \"Уровень {0}\"\n\n"
            + "msgctxt \"numbers\"\nmsgid \"Level {0}\"\nmsgstr \"0\"\n\n"
            + "msgctxt \"pattern\"\nmsgid \"{0} joined the party\"\nmsgstr \"{0} присоединяется к отряду\"\n\n"
            + "msgctxt \"names\"\nmsgid \"{0} joined the party\"\nmsgstr \"0\"\n\n"
            + "msgctxt \"name\"\nmsgid \"Old Knight\"\nmsgstr \"Старый рыцарь\"\n\n"
            + "msgctxt \"data:items\"\nmsgid \"Rusty Sword\"\nmsgstr \"Ржавый меч\"\n";
        /// <summary>
        /// Each rule names a method that StandInMod.Build creates. Say's parameter is named text,
        /// Show's argument 0 is a call-site target, MenuFont is the font rule, and the name field
        /// of items is JSON data.
        /// </summary>
        public const string RulesText = "[hooks]\nUi::Say(text)\n\n[font]\nUi::MenuFont\n\n[calls]\nUi::Show#0\n\n[data]\nitems: name\n";

        /// <summary>
        /// A GUID-named root keeps files left by one test from being seen by another.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "reporpg-" + Guid.NewGuid().ToString("N"));
        public string Plugins { get { return Path.Combine(Root, "BepInEx", "plugins"); } }
        public string Config { get { return Path.Combine(Root, "BepInEx", "config"); } }
        public string Home { get { return Path.Combine(Plugins, "RepoRPG_RU"); } }
        /// <summary>
        /// This is the path where the patcher writes the translated mod, inside the translator's
        /// own folder, not beside the mod.
        /// </summary>
        public string Copy { get { return Path.Combine(Home, "RepoRPG.dll"); } }

        public Game()
        {
            Directory.CreateDirectory(Plugins);
            Directory.CreateDirectory(Config);
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "patchers"));
        }

        /// <summary>RepoRPG_RU.dll with a dictionary and rules beside it.</summary>
        public Game Translator(string po = Po, string rules = RulesText)
        {
            Directory.CreateDirectory(Home);
            // The runtime DLL is taken from a runtime subfolder of the test output. File.Copy
            // throws if the target exists, so Translator can be called only once per Game.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "runtime", "RepoRPG_RU.dll"), Path.Combine(Home, "RepoRPG_RU.dll"));
            // Passing null for po or rules leaves that file out, which is how tests set up an
            // install with no dictionary.
            if (po != null) File.WriteAllText(Path.Combine(Home, "ru.po"), po);
            if (rules != null) File.WriteAllText(Path.Combine(Home, "RepoRPG.rules"), rules);
            return this;
        }

        public Game Mod(string version = "1.0.0", string folder = "RepoRPG")
        {
            Directory.CreateDirectory(Path.Combine(Plugins, folder));
            // WriteAllBytes overwrites, so calling Mod again swaps the installed mod for a newly
            // built one.
            File.WriteAllBytes(Path.Combine(Plugins, folder, "RepoRPG.dll"), StandInMod.Build(version));
            return this;
        }

        public void Setting(string name, string value)
        {
            string cfg = Path.Combine(Config, "RepoRPG_RU.cfg");
            string[] lines = File.ReadAllLines(cfg);
            // Only lines starting exactly with "name = " are replaced. An unknown key leaves the
            // file as it was, and ReadAllLines throws if no Start has written the cfg yet.
            for (int i = 0; i < lines.Length; i++) if (lines[i].StartsWith(name + " = ")) lines[i] = name + " = " + value;
            File.WriteAllLines(cfg, lines);
        }

        /// <summary>Starts the patcher as BepInEx does and returns what it logged.</summary>
        public string Start()
        {
            Paths.SetGameFolder(Root);
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            // The finally block puts the console back even when Initialize throws, so later tests
            // still write to the real output.
            try { Patcher.Initialize(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>Loads an assembly from the translator's folder as the game does, with RepoRPG_RU.dll beside it.</summary>
        public Assembly Load(string file)
        {
            Paths.SetGameFolder(Root);
            // Every call creates a new context, so each loaded copy gets its own static state and
            // earlier loads do not affect it.
            return new Isolated(Home).LoadFromAssemblyPath(Path.Combine(Home, file));
        }

        public static object Call(Assembly a, string type, string method, params object[] args)
        {
            // GetType(type, true) throws when the type is missing. GetMethod looks up by name only
            // and Invoke passes a null target, so only static methods without overloads can be
            // called this way.
            return a.GetType(type, true).GetMethod(method).Invoke(null, args);
        }

        public static ModuleDefinition Read(string path)
        {
            // The file is read into memory first, so the module keeps no handle on it and a later
            // Start can overwrite or delete it.
            return ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)));
        }

        public void Dispose()
        {
            // Deletion errors are swallowed so that Dispose never throws from a using block.
            try { Directory.Delete(Root, true); } catch { }
        }

        sealed class Isolated : AssemblyLoadContext
        {
            readonly string dir;
            /// <summary>
            /// Passing true makes the context collectible.
            /// </summary>
            public Isolated(string dir) : base(true) { this.dir = dir; }
            /// <summary>
            /// Dependencies are looked up by simple name in the given folder. Returning null leaves
            /// resolution to the default context.
            /// </summary>
            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
