/*
 * Loads RepoRPG_RU.dll straight from a Game's translator folder and calls Loc.T and Loc.MenuFont
 * by reflection. Each test checks translations from the ru.po beside the DLL, the log files under
 * the config folder, and which font is chosen. T and MenuFont are helpers; MenuFont writes the
 * font files before calling.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace RepoRPG_RU.Tests
{
    public class RuntimeTests
    {
        /// <summary>
        /// The cast is on a string, so a null result passes through as null.
        /// </summary>
        static string T(Assembly loc, string text)
        {
            return (string)Game.Call(loc, "RepoRPG_RU.Loc", "T", text);
        }

        [Fact]
        public void T_translates_from_the_dictionary_beside_the_dll()
        {
            using (Game game = new Game().Translator())
            {
                Assembly loc = game.Load("RepoRPG_RU.dll");
                Assert.Equal("Начать игру", T(loc, "Start game"));
                Assert.Equal(4, (int)loc.GetType("RepoRPG_RU.Loc").GetProperty("Count").GetValue(null));
            }
        }

        [Fact]
        public void T_works_out_lines_the_dictionary_holds_only_in_parts()
        {
            using (Game game = new Game().Translator())
            {
                Assembly loc = game.Load("RepoRPG_RU.dll");
                // Expected cases: letter case is kept, a number fills the "pattern" template, a
                // known name fills its slot, and markup tags around a known line stay as they
                // were.
                Assert.Equal("НАЧАТЬ ИГРУ", T(loc, "START GAME"));
                Assert.Equal("Уровень 12", T(loc, "Level 12"));
                Assert.Equal("Старый рыцарь присоединяется к отряду", T(loc, "Old Knight joined the party"));
                Assert.Equal("<color=#ff0>Бой с боссом</color>", T(loc, "<color=#ff0>Boss fight</color>"));
                // Null comes back as null and an empty string as empty.
                Assert.Null(T(loc, null));
                Assert.Equal("", T(loc, ""));

                // Unknown text is expected to come back unchanged and be appended to
                // untranslated.txt.
                Assert.Equal("Nothing known here", T(loc, "Nothing known here"));
                string log = File.ReadAllText(Path.Combine(game.Config, "RepoRPG_RU", "untranslated.txt"));
                Assert.Contains("Nothing known here", log);
            }
        }

        [Fact]
        public void T_gives_lines_back_when_display_hooks_are_off()
        {
            // The Mod and Start calls are only there to create the cfg that Setting edits.
            using (Game game = new Game().Translator().Mod())
            {
                game.Start();
                game.Setting("DisplayHooks", "false");
                Assert.Equal("Start game", T(game.Load("RepoRPG_RU.dll"), "Start game"));
            }
        }

        /// <summary>
        /// Writes a font file, a .check file (a family line, then a code point, a size and a width
        /// per line) and a bundle listing fonts as name, characters and size, all tab-separated.
        /// </summary>
        static object MenuFont(Game game, string bundle)
        {
            string dir = Path.Combine(game.Home, "font");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "RepoRPG_RU.ttf"), "font");
            File.WriteAllText(Path.Combine(dir, "RepoRPG_RU.ttf.check"), "family\tTeko\nU+0416\t40\t20\nU+0041\t40\t20\n");
            File.WriteAllText(Path.Combine(dir, "RepoRPG_RU.bundle"), bundle);
            new UnityEngine.Font("Teko-Regular", "ABC", 50);
            Assert.NotNull(typeof(UnityEngine.AssetBundle));
            // The null is wrapped in an object array. A bare null would reach the params parameter
            // as a null array instead of one null argument.
            return Game.Call(game.Load("RepoRPG_RU.dll"), "RepoRPG_RU.Loc", "MenuFont", new object[] { null });
        }

        [Fact]
        public void MenuFont_picks_the_font_with_Russian_letters()
        {
            using (Game game = new Game().Translator())
            {
                // Only "Teko RU" lists Ж among its characters, so it is expected to be the font
                // chosen.
                object font = MenuFont(game, "Teko Latin\tABC\t50\nTeko RU\tABCЖ\t50\n");
                Assert.Equal("Teko RU", ((UnityEngine.Font)font).name);
                Assert.Contains("шрифт подключён", File.ReadAllText(Path.Combine(game.Config, "RepoRPG_RU", "font.txt")));
            }
        }

        [Fact]
        public void MenuFont_is_null_when_no_font_has_Russian_letters_or_the_widths_differ()
        {
            using (Game game = new Game().Translator())
            {
                // Arial does have Ж, but the report is expected to give its width as 24 where the
                // check file says 20, so no font is returned.
                UnityEngine.Font.InstallOSFont(new UnityEngine.Font("Arial", "ABCЖ", 60));
                Assert.Null(MenuFont(game, "Teko Latin\tABC\t50\n"));
                string report = File.ReadAllText(Path.Combine(game.Config, "RepoRPG_RU", "font.txt"));
                Assert.Contains("нет знака «Ж»", report);
                Assert.Contains("ширина «Ж» 24 вместо 20", report);
            }
        }
    }
}
