// The host's part, for a run without the game: what BepInEx does at start (paths, the patcher),
// then what the translated mod does when it shows text and picks its menu font.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;

static class Program
{
    const string Latin = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,!?";
    const string Cyrillic = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";

    static int Main(string[] args)
    {
        List<string> lines = new List<string>(args);
        // --latin-only: the game offers no font with Russian letters.
        bool latinOnly = lines.Remove("--latin-only");
        string game = Path.Combine(AppContext.BaseDirectory, "game");
        if (lines.Count > 0 && Directory.Exists(lines[0])) { game = lines[0]; lines.RemoveAt(0); }

        Paths.SetGameFolder(Path.GetFullPath(game));
        RepoRPG_RU.Patcher.Initialize();

        string[] runtime = Directory.GetFiles(Paths.PluginPath, "RepoRPG_RU.dll", SearchOption.AllDirectories);
        if (runtime.Length == 0) { Console.WriteLine("RepoRPG_RU.dll not found under " + Paths.PluginPath); return 1; }
        Type loc = Assembly.LoadFrom(runtime[0]).GetType("RepoRPG_RU.Loc", true);

        Console.WriteLine("Loc.Count = " + loc.GetProperty("Count").GetValue(null));
        foreach (string line in lines)
            Console.WriteLine(line + " -> " + loc.GetMethod("T").Invoke(null, new object[] { line }));

        GameFonts(Path.GetDirectoryName(runtime[0]), latinOnly);
        object font = loc.GetMethod("MenuFont").Invoke(null, new object[] { null });
        Console.WriteLine("Loc.MenuFont(null) -> " + (font == null ? "null" : font.GetType().GetProperty("name").GetValue(font)));
        string report = Path.Combine(Paths.ConfigPath, "RepoRPG_RU", "font.txt");
        if (File.Exists(report)) Console.WriteLine(File.ReadAllText(report));
        return 0;
    }

    /// <summary>
    /// Loads the stand-in Unity for this run and gives it the game's fonts: the game's own font
    /// (Latin letters only), the bundle shipped beside RepoRPG_RU.ttf and, unless latinOnly, an OS font.
    /// </summary>
    static void GameFonts(string home, bool latinOnly)
    {
        string unity = Path.Combine(AppContext.BaseDirectory, "unity");
        Assembly.LoadFrom(Path.Combine(unity, "UnityEngine.CoreModule.dll"));
        Type font = Assembly.LoadFrom(Path.Combine(unity, "UnityEngine.TextRenderingModule.dll")).GetType("UnityEngine.Font", true);
        Assembly.LoadFrom(Path.Combine(unity, "UnityEngine.AssetBundleModule.dll"));

        Activator.CreateInstance(font, "Teko-Regular", Latin, 50);
        string bundle = "Teko-Regular\t" + Latin + "\t50\n";
        if (!latinOnly)
        {
            bundle += "Teko-Regular RU\t" + Latin + Cyrillic + "\t50\n";
            font.GetMethod("InstallOSFont").Invoke(null, new[] { Activator.CreateInstance(font, "Arial", Latin + Cyrillic, 60) });
        }
        File.WriteAllText(Path.Combine(home, "font", "RepoRPG_RU.bundle"), bundle);
    }
}
