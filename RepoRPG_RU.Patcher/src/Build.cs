/*
 * Report holds what one build produced: counters for methods, literals, replacements, skips,
 * probes, hooks, data files and enums, plus the keys used, notes, dumps and named resource bytes.
 * BuildOptions holds the inputs a build is given: settings, language, rules, runtime assembly name
 * and version, flags and extra library directories.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace RepoRPG_RU {
    /// <summary>What the build found and did.</summary>
    internal sealed class Report {
        public int Methods;
        public int Literals;
        public int Replaced;
        public int ReplacedScoped;
        public int SkippedVeto;
        public int SkippedToken;
        public int SkippedType;
        public int SkippedProbe;
        public int SkippedSentence;
        public int Probes;
        public int HooksApplied;
        public int CallHooks;
        public int HookRulesMissed;
        public int FontHooks;
        public int FontRulesMissed;
        public int DataReplaced;
        public int DataFiles;
        public int EnumsKnown;
        public int EnumsAnswered;
        public int AssemblyRequests;
        /// <summary>
        /// Both versions stay "?" until a build sets them.
        /// </summary>
        public string OriginalVersion = "?", NewVersion = "?";
        /// <summary>
        /// The three key sets compare ordinally, so keys that differ only in case stay apart.
        /// </summary>
        public readonly HashSet<string>      UsedGlobal = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string>      UsedScoped = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string>      UsedData = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<string>         Notes = new List<string>();
        public readonly List<string>         Dump = new List<string>();
        public readonly List<string>         DataDump = new List<string>();
        /// <summary>
        /// Resource bytes are keyed by name, compared ordinally, and a name holds one entry.
        /// </summary>
        public readonly Dictionary<string, byte[]> Resources = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    }

    internal sealed class BuildOptions {
        public Settings         Settings;
        public Lang             Lang;
        public Rules            Rules;
        public bool             HaveRuntime;
        public bool             Dump;
        public string           Stamp;
        /// <summary>
        /// Defaults to the name that BuildInfo gives for the runtime assembly.
        /// </summary>
        public string           RuntimeAssemblyName = BuildInfo.RuntimeAssembly;
        public Version          RuntimeVersion = new Version(0, 0, 0, 0);
        public bool             RequirePlugin = true;
        /// <summary>
        /// Starts empty; directories are added to it.
        /// </summary>
        public List<string>     SearchDirs = new List<string>();                 // extra places to look for libraries
    }
}
