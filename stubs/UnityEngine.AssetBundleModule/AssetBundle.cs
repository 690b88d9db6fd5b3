// Stand-in for Unity (the engine cannot be had here). A stand-in bundle is UTF-8 text with one
// font per line: name, characters and width (hundredths of the pixel size), separated by tabs.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<Font> fonts = new List<Font>();

        /// <summary>Null when the bytes hold no font line, as Unity gives null for data it cannot read.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            AssetBundle bundle = new AssetBundle();
            foreach (string line in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string[] col = line.TrimEnd('\r').Split('\t');
                int width;
                if (col.Length == 3 && int.TryParse(col[2], out width)) bundle.fonts.Add(new Font(col[0], col[1], width));
            }
            if (bundle.fonts.Count > 0) return bundle;
            Destroy(bundle);
            return null;
        }

        public Object[] LoadAllAssets(Type type)
        {
            return fonts.FindAll(type.IsInstanceOfType).ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Font f in fonts) Destroy(f);
            Destroy(this);
        }
    }
}
