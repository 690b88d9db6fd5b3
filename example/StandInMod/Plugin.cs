// A small stand-in for the RepoRPG mod: a plugin attribute, text it shows, text it only compares,
// a method that shows a finished phrase, and the place where it picks its menu font.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }
}

namespace RepoRPG
{
    [BepInEx.BepInPlugin("rpgmod.semibotrpg", "RepoRPG", "1.4.2")]
    public class RpgPlugin
    {
        public static string Title() { return "Start game"; }
        public static string Prompt() { return "Choose your class"; }
        public static string Level(int n) { return string.Format("Level {0}", n); }
        public static bool IsBoss(string name) { return name.StartsWith("Boss"); }
        public static string Boss() { return "Boss fight"; }
        public static string Key() { return "ui_title"; }
        public static string Say(string text) { return text; }
        public static object MenuFont(string uiFont) { return null; }
    }
}
