using System;
using System.IO;

namespace RepoRPG_RU
{
    // The patcher reads the same file the game-side plugin reads, so one setting is
    // honoured by both halves. A key missing from the file keeps its default - a file
    // written by an older version never turns a feature off behind the player's back.
    internal sealed class Settings
    {
        public const string FileName = "RepoRPG_RU.cfg";

        public bool Enabled = true;
        public bool TranslateStrings = true;
        public bool TranslateData = true;
        public bool DisplayHooks = true;
        public bool MenuFont = true;
        public bool LogUntranslated = true;
        /// <summary>
        /// This is the only switch that is off by default, and Render passes false for it too.
        /// </summary>
        public bool DumpStrings;

        // Which keys the file has, one bit per key, in the order Render() writes them.
        const int AllKeys = 127;

        // The switches that decide what goes into the patched copy, one digit each.
        public string Signature
        {
            // Only these four switches go in, so toggling MenuFont or the debug switches never
            // changes it. With only TranslateData off it reads "1101".
            get { return (Enabled ? "1" : "0") + (TranslateStrings ? "1" : "0") + (TranslateData ? "1" : "0") + (DisplayHooks ? "1" : "0"); }
        }

        // The existing file is rewritten when a key is missing from it (a new setting was
        // added, or a stray edit removed a line), so every switch stays discoverable.
        // A player's values are kept; the comments are written anew.
        public static Settings Load(string path, bool createIfMissing)
        {
            Settings s = new Settings();
            try
            {
                if (File.Exists(path))
                {
                    // The bit values add up to AllKeys: with all seven keys seen, this is 127.
                    int seen = 0;
                    foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0) continue;
                        char tag = line[0];
                        // Section headers are skipped, so a key is read under whichever section it
                        // sits.
                        if (tag == '#' || tag == '[' || tag == ';') continue;
                        int eq = line.IndexOf('=');
                        // A line with no '=', or with '=' first, has no key and is skipped.
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        // Anything other than "true" (in any case) or "1" reads as false, so "yes"
                        // or a typo turns the feature off. The key still counts as present.
                        bool on = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
                        // Keys are case-sensitive. An unknown key is ignored, and a repeated key
                        // takes its last value.
                        switch (key)
                        {
                            case "Enabled": s.Enabled = on; seen |= 1; break;
                            case "TranslateStrings": s.TranslateStrings = on; seen |= 2; break;
                            case "TranslateData": s.TranslateData = on; seen |= 4; break;
                            case "DisplayHooks": s.DisplayHooks = on; seen |= 8; break;
                            case "MenuFont": s.MenuFont = on; seen |= 16; break;
                            case "LogUntranslated": s.LogUntranslated = on; seen |= 32; break;
                            case "DumpStrings": s.DumpStrings = on; seen |= 64; break;
                        }
                    }
                    // The rewrite keeps only the seven values; unknown lines and the player's own
                    // comments are lost.
                    if (createIfMissing && seen != AllKeys)
                        File.WriteAllText(path, s.Render(), new System.Text.UTF8Encoding(false));
                }
                else if (createIfMissing)
                {
                    string dir = Path.GetDirectoryName(path);
                    // A bare file name has no directory part, so no directory is created for it.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(path, s.Render(), new System.Text.UTF8Encoding(false));
                }
            }
            catch { /* a file we cannot read or write - keep the defaults */ }
            // The file is read whole before parsing, so a failed rewrite still returns the values
            // already read.
            return s;
        }

        // The same shape as a BepInEx cfg: a comment before each value, with its
        // English twin, a type line and the default - so the file explains itself.
        string Render()
        {
            var sb = new System.Text.StringBuilder();
            // Lines end in '\n' on every platform.
            sb.Append("## Settings file was created by plugin RepoRPG RU v").Append(BuildInfo.Version).Append('\n');
            sb.Append("## Plugin GUID: ").Append(BuildInfo.Id).Append('\n');
            sb.Append('\n');
            sb.Append("[General]\n\n");
            Item(sb, "Enabled", Enabled, true,
                "Главный выключатель русификатора. false = при следующем запуске переведённая копия RepoRPG.dll удаляется и мод снова английский.",
                "Master switch. false = the translated copy of RepoRPG.dll is removed on the next launch.");
            Item(sb, "TranslateStrings", TranslateStrings, true,
                "Переводить строки интерфейса, зашитые в код мода (кнопки, подсказки, сообщения).",
                "Translate the UI strings compiled into the mod's code.");
            Item(sb, "TranslateData", TranslateData, true,
                "Переводить тексты справочника (Guide) прямо во встроенных данных мода. Остальные данные - классы, перки, предметы - мод хранит и рассылает как есть; они переводятся в момент вывода на экран (DisplayHooks).",
                "Translate the Guide inside the mod's embedded data. Everything else in the data is translated when it is drawn (DisplayHooks).");
            Item(sb, "DisplayHooks", DisplayHooks, true,
                "Переводить в момент вывода на экран то, что нельзя заменить внутри мода: названия и описания из его данных (классы, перки, предметы, контракты), сообщения хоста, слова, которые мод использует и как внутренние имена.",
                "Translate at the moment of drawing whatever cannot be replaced inside the mod: names and descriptions from its data, messages of the host, words the mod also uses as internal ids.");
            Item(sb, "MenuFont", MenuFont, true,
                "Рисовать меню мода шрифтом игры (Teko), в который добавлены русские буквы. Без него русские буквы берутся из системного шрифта - он почти вдвое шире, и надписи не помещаются в кнопки. Работает, пока в настройках самого мода (Controls / UiFont) стоит auto: шрифт, выбранный там, главнее. Нужен DisplayHooks = true. Что получилось - в BepInEx/config/RepoRPG_RU/font.txt.",
                "Draw the mod's menus with the game's font (Teko) extended with Russian letters. Without it they come from a system font that is nearly twice as wide. Applies while the mod's own Controls / UiFont setting is 'auto'. Needs DisplayHooks = true. The outcome is written to BepInEx/config/RepoRPG_RU/font.txt.");
            sb.Append("[Debug]\n\n");
            Item(sb, "LogUntranslated", LogUntranslated, true,
                "Записывать непереведённые строки, которые реально появились на экране, в BepInEx/config/RepoRPG_RU/untranslated.txt (помогает дополнять перевод).",
                "Write untranslated strings that were actually shown to BepInEx/config/RepoRPG_RU/untranslated.txt.");
            Item(sb, "DumpStrings", DumpStrings, false,
                "При следующем запуске выгрузить все строки и встроенные JSON-данные оригинального мода в BepInEx/config/RepoRPG_RU/dump (нужно автору перевода после обновлений мода).",
                "On the next launch dump every string and the embedded JSON of the original mod to BepInEx/config/RepoRPG_RU/dump.");
            return sb.ToString();
        }

        /// <summary>
        /// byDefault is written as the documented default and has to be kept in step with the field
        /// initialisers by hand.
        /// </summary>
        static void Item(System.Text.StringBuilder sb, string key, bool value, bool byDefault, string ru, string en)
        {
            sb.Append("## ").Append(ru).Append('\n');
            sb.Append("## ").Append(en).Append('\n');
            sb.Append("# Setting type: Boolean\n");
            sb.Append("# Default value: ").Append(byDefault ? "true" : "false").Append('\n');
            // Load trims both sides of '=', so these spaces read back fine.
            sb.Append(key).Append(" = ").Append(value ? "true" : "false").Append("\n\n");
        }
    }
}
