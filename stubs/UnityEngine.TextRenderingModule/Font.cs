// Stand-in for Unity (the engine cannot be had here). A font is made with the characters it can
// draw and one width for all of them, in hundredths of the pixel size; the OS fonts are the ones
// installed on this stand-in with InstallOSFont.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public struct CharacterInfo
    {
        public int advance { get; set; }
    }

    public sealed class Font : Object
    {
        static readonly List<Font> installed = new List<Font>();
        readonly string characters;
        readonly int width;
        readonly HashSet<string> requested = new HashSet<string>();

        public Font(string name, string characters, int width)
        {
            this.name = name;
            this.characters = characters;
            this.width = width;
        }

        public int fontSize { get; private set; } = 32;
        public int lineHeight { get { return fontSize * 5 / 4; } }
        public int ascent { get { return fontSize; } }
        public bool dynamic { get { return true; } }

        /// <summary>Makes the font known to CreateDynamicFontFromOSFont, as if installed in the system.</summary>
        public static void InstallOSFont(Font font)
        {
            installed.Add(font);
        }

        public static string[] GetOSInstalledFontNames()
        {
            return installed.ConvertAll(f => f.name).ToArray();
        }

        public static string[] GetPathsToOSFonts()
        {
            return installed.ConvertAll(f => "/usr/share/fonts/" + f.name + ".ttf").ToArray();
        }

        /// <summary>The installed font of that name; like Unity, the first installed one when the name is unknown.</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            if (installed.Count == 0) return null;
            Font source = installed.Find(f => string.Equals(f.name, fontname, StringComparison.OrdinalIgnoreCase)) ?? installed[0];
            return new Font(fontname, source.characters, source.width) { fontSize = size };
        }

        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            foreach (char c in characters) requested.Add(c + "/" + size);
        }

        /// <summary>False for a character the font lacks or that was not requested at that size.</summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = new CharacterInfo();
            if (characters.IndexOf(ch) < 0 || !requested.Contains(ch + "/" + size)) return false;
            info.advance = (width * size + 50) / 100;
            return true;
        }
    }
}
