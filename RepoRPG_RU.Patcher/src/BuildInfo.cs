/*
 * Fixed identifiers for the patcher, the plugin it targets and its runtime assembly, kept as
 * compile-time constants.
 */
using System;

namespace RepoRPG_RU
{
    // Plain constants, no Cecil types.
    internal static class BuildInfo
    {
        /// <summary>
        /// Version and Id head the settings file that Settings.Render writes.
        /// </summary>
        public const string Version = "0.2.1";
        public const string Id = "pridarex.reporpg.ru";
        public const string TargetGuid = "rpgmod.semibotrpg";
        public const string TargetFile = "RepoRPG.dll";
        public const string RuntimeFile = "RepoRPG_RU.dll";
        public const string RuntimeAssembly = "RepoRPG_RU";
    }
}
