// Stand-in for BepInEx (the host cannot be had here): the folders the real host fills in at start.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PatcherPluginPath { get; set; }
        public static string ManagedPath { get; set; }
        public static string BepInExAssemblyDirectory { get; set; }
        public static string[] DllSearchPaths { get; set; } = new string[0];

        /// <summary>Points every path at a game folder laid out as BepInEx lays it out.</summary>
        public static void SetGameFolder(string game)
        {
            string root = Path.Combine(game, "BepInEx");
            PluginPath = Path.Combine(root, "plugins");
            ConfigPath = Path.Combine(root, "config");
            PatcherPluginPath = Path.Combine(root, "patchers");
            BepInExAssemblyDirectory = Path.Combine(root, "core");
            ManagedPath = Path.Combine(game, "Managed");
            DllSearchPaths = new string[0];
        }
    }
}
