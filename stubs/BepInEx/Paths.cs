// Stand-in for BepInEx (the host cannot be had here): the folders the real host fills in at start.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PatcherPluginPath { get; set; }
        public static string ManagedPath { get; set; }
        public static string BepInExAssemblyDirectory { get; set; }
        public static string[] DllSearchPaths { get; set; } = new string[0];

        /// <summary>Points every path at a game folder laid out as BepInEx lays it out.</summary>
        public static void SetGameFolder(string game)
        {
            BepInExRootPath = Path.Combine(game, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            BepInExAssemblyDirectory = Path.Combine(BepInExRootPath, "core");
            ManagedPath = Path.Combine(game, "Managed");
            DllSearchPaths = new string[0];
        }
    }
}
