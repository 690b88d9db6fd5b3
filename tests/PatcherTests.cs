/*
 * Runs the patcher end to end in a Game folder. Each test sets up the translator and/or the mod,
 * calls Start one or more times, and checks the log text, the translated copy on disk, the config
 * and report files, and how the loaded copy behaves. Calling Start again on the same Game checks
 * what a later run does with files from the previous one.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace RepoRPG_RU.Tests
{
    public class PatcherTests
    {
        [Fact]
        public void Start_writes_a_translated_stamped_copy_that_the_next_start_reuses()
        {
            using (Game game = new Game().Translator().Mod("1.2.0"))
            {
                string log = game.Start();
                Assert.Contains("переведён (копия 1.2.0.1)", log);
                using (ModuleDefinition copy = Game.Read(game.Copy))
                {
                    Assert.Equal("1.2.0.1", Builder.ReadPluginVersion(copy));
                    // The copy carries the stamp resource as well as the raised version.
                    Assert.Contains(copy.Resources, r => r.Name == Worker.StampResource);
                    // The JSON resource is expected to hold the translated item name, taken from
                    // the "data:items" entry through the "items: name" data rule.
                    string data = System.Text.Encoding.UTF8.GetString(copy.Resources.OfType<EmbeddedResource>()
                        .First(r => r.Name.EndsWith(".json")).GetResourceData());
                    Assert.Contains("Ржавый меч", data);
                }
                // The copy runs: literals replaced, Say passes its text through Loc.T.
                var mod = game.Load("RepoRPG.dll");
                Assert.Equal("Начать игру", Game.Call(mod, "RepoRPG.Ui", "Title"));
                Assert.Equal("Выберите класс", Game.Call(mod, "RepoRPG.Ui", "Say", "Choose your class"));
                // Banner does no translating of its own. It passes its text to Show as argument 0,
                // so this result comes from the "Ui::Show#0" call rule.
                Assert.Equal("Выберите класс", Game.Call(mod, "RepoRPG.Ui", "Banner", "Choose your class"));
                // No font files are installed, so MenuFont is expected to return null.
                Assert.Null(Game.Call(mod, "RepoRPG.Ui", "MenuFont", "auto"));

                string report = File.ReadAllText(Path.Combine(game.Config, "RepoRPG_RU", "report.txt"));
                Assert.Contains("точек перевода при выводе: 1 + 1 в местах вызова, правил без цели: 0", report);
                Assert.Contains("данные (JSON): заменено 1 значений в 1 файлах", report);

                // A second Start with nothing changed is expected to report the translation as
                // current.
                Assert.Contains("перевод актуален", game.Start());
            }
        }

        [Fact]
        public void Settings_file_is_created_with_defaults_and_read_again_on_the_next_start()
        {
            using (Game game = new Game().Translator().Mod())
            {
                // This first Start writes the cfg with its defaults. Setting below can only edit
                // it after that.
                game.Start();
                string cfg = File.ReadAllText(Path.Combine(game.Config, "RepoRPG_RU.cfg"));
                Assert.Contains("Enabled = true", cfg);
                Assert.Contains("DumpStrings = false", cfg);

                // MenuFont is read at run time, so a copy built with it off still asks for the font.
                game.Setting("MenuFont", "false");
                game.Setting("DumpStrings", "true");
                // The second Start, with DumpStrings on, is expected to log the dumps.
                Assert.Contains("выгружены", game.Start());
                using (ModuleDefinition copy = Game.Read(game.Copy))
                    Assert.Contains(copy.GetType("RepoRPG.Ui").Methods.First(m => m.Name == "MenuFont").Body.Instructions,
                        i => i.Operand is MethodReference m && m.FullName.Contains("RepoRPG_RU.Loc::MenuFont"));
                Assert.Contains("шрифт меню: мест, где мод теперь спрашивает шрифт у русификатора: 1",
                    File.ReadAllText(Path.Combine(game.Config, "RepoRPG_RU", "report.txt")));
                string dump = Path.Combine(game.Config, "RepoRPG_RU", "dump");
                // Dump lines are tab-separated. Expected example: the method, a position label and
                // the literal text.
                Assert.Contains("Ui::Title\tret\tStart game", File.ReadAllText(Path.Combine(dump, "literals.tsv")));
                Assert.Contains("items/name\tyes\tRusty Sword", File.ReadAllText(Path.Combine(dump, "data-strings.tsv")));
                Assert.True(File.Exists(Path.Combine(dump, "RepoRPG.Data.items.json")));
            }
        }

        [Fact]
        public void Runs_that_cannot_translate_leave_the_game_whole()
        {
            using (Game game = new Game().Translator().Mod())
            {
                game.Start();
                game.Setting("Enabled", "false");
                // After a successful run, turning Enabled off is expected to leave no translated
                // copy behind.
                Assert.Contains("Перевод выключен (Enabled = false).", game.Start());
                Assert.False(File.Exists(game.Copy));
            }
            using (Game game = new Game().Translator(po: null).Mod())
            {
                // No dictionary is written, so Start is expected to stop before building.
                Assert.Contains("нет файлов перевода (*.po)", game.Start());
                Assert.False(File.Exists(game.Copy));
            }
            using (Game game = new Game().Translator())
                Assert.Contains("Мод RepoRPG (RepoRPG.dll) не найден", game.Start());
            using (Game game = new Game().Mod())
                Assert.Contains("Не найден RepoRPG_RU.dll", game.Start());
        }

        [Fact]
        public void Copies_are_kept_only_where_they_belong()
        {
            // A copy left in another folder by an older install is deleted.
            using (Game game = new Game().Translator().Mod())
            {
                game.Start();
                // A copy in another plugin folder counts as stale and is expected to be removed,
                // while the current copy stays.
                string stale = Path.Combine(game.Plugins, "Old", "RepoRPG.dll");
                Directory.CreateDirectory(Path.GetDirectoryName(stale));
                File.Copy(game.Copy, stale);
                Assert.Contains("устаревшая копия", game.Start());
                Assert.False(File.Exists(stale));
                Assert.True(File.Exists(game.Copy));
            }
            // The original lying at the output path is never overwritten.
            using (Game game = new Game().Translator().Mod(folder: "RepoRPG_RU"))
            {
                byte[] original = File.ReadAllBytes(game.Copy);
                Assert.Contains("Оригинальный RepoRPG.dll лежит в папке русификатора", game.Start());
                Assert.Equal(original, File.ReadAllBytes(game.Copy));
            }
            // A failing build removes the copy it was replacing and logs why.
            using (Game game = new Game().Translator().Mod())
            {
                game.Start();
                // The mod is rebuilt with a version string that is not numeric, and a leftover
                // .tmp file is planted. The next Start is expected to fail and remove both the
                // copy and the .tmp file.
                game.Mod("next");
                File.WriteAllText(game.Copy + ".tmp", "partial");
                Assert.Contains("Не удалось создать переведённую копию", game.Start());
                Assert.False(File.Exists(game.Copy));
                Assert.False(File.Exists(game.Copy + ".tmp"));
            }
        }
    }
}
