/*
 * Checks Builder.Build against the assembly made by StandInMod.Build. Each case writes a .po
 * dictionary to a throwaway folder, parses rules text and rewrites the module. It then reads the
 * returned bytes back with Mono.Cecil to see which string literals in RepoRPG.Ui methods were
 * replaced and what the Report counted. Build and Literal are the helpers that every case goes
 * through.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace RepoRPG_RU.Tests
{
    public class BuilderTests
    {
        /// <summary>
        /// Reads only the first ldstr of the named method. First throws if the method is missing or
        /// holds no ldstr, so a literal swapped for some other instruction fails here rather than
        /// comparing a wrong value.
        /// </summary>
        static string Literal(ModuleDefinition m, string method)
        {
            return (string)m.GetType("RepoRPG.Ui").Methods.First(x => x.Name == method).Body.Instructions
                .First(i => i.OpCode.Code == Code.Ldstr).Operand;
        }

        /// <summary>
        /// The dictionary folder is deleted straight after Lang.Load, so these tests rely on the
        /// .po being read during that call. The rules are parsed under the name "test.rules", which
        /// later shows up in report notes.
        /// </summary>
        static ModuleDefinition Build(string rules, Report r, string po = Game.Po)
        {
            // The "N" format gives 32 hex digits with no dashes, so every call gets its own folder
            // and no two builds share a ru.po.
            string dir = Path.Combine(Path.GetTempPath(), "reporpg-lang-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "ru.po"), po);
            BuildOptions o = new BuildOptions { Settings = new Settings(), Lang = Lang.Load(dir), Rules = new Rules(), Stamp = "s" };
            Directory.Delete(dir, true);
            o.Rules.Parse(rules, "test.rules");
            // The mod is built at version "1.0". The rewritten bytes are read from memory, so no
            // file is left behind.
            byte[] copy = Builder.Build(StandInMod.Build("1.0"), o, r);
            return ModuleDefinition.ReadModule(new MemoryStream(copy));
        }

        [Fact]
        public void Literals_are_replaced_only_where_the_mod_shows_them()
        {
            Report r = new Report();
            ModuleDefinition m = Build("", r);
            Assert.Equal("Начать игру", Literal(m, "Title"));
            Assert.Equal("Health", Literal(m, "Key"));                // one word: left for display time
            Assert.Equal("Boss fight", Literal(m, "Boss"));           // the mod looks for "Boss" in it
            Assert.Equal("Boss", Literal(m, "IsBoss"));
            Assert.Equal("Choose your class", Literal(m, "Log"));     // written to the console as is
            Assert.Equal("Привет", Literal(m, "Greeting"));           // scoped to Ui::Greeting
            Assert.Equal("Hello", Literal(m, "Farewell"));
            // The six counters are compared as one array, so a failure prints every count at once
            // rather than stopping at the first that differs.
            Assert.Equal(new[] { 2, 1, 1, 1, 2, 1 },
                new[] { r.Replaced, r.ReplacedScoped, r.SkippedToken, r.SkippedProbe, r.SkippedVeto, r.Probes });
            Assert.Equal("1.0.0.1", r.NewVersion);
            // A word searched for inside a text matters as much as a prefix does.
            Assert.True(Analysis.ProbeMatters(new Probe { Text = "Boss", Kind = ProbeKind.Inside }, new Rules()));
        }

        [Fact]
        public void Rules_and_dictionary_decide_what_stays()
        {
            Report r = new Report();
            // The [skip] section keeps Ui::Title in English, ignoring the "Boss" probe lets "Boss
            // fight" be translated, and marking argument 0 of Console.WriteLine as display text
            // lets Log's literal be translated.
            ModuleDefinition m = Build("[skip]\nUi::Title\n\n[probes]\nignore \"Boss\"\n\n[display]\nSystem.Console::WriteLine#0\n", r);
            Assert.Equal("Start game", Literal(m, "Title"));
            Assert.Equal("Бой с боссом", Literal(m, "Boss"));
            Assert.Equal("Выберите класс", Literal(m, "Log"));
            Assert.Equal(1, r.SkippedType);

            // A sentence whose other piece the code no longer holds, and a text translated two ways.
            r = new Report();
            // Both Greeting pieces share the context "@Ui::Greeting#hi", but Greeting only holds
            // "Hello". Title's context has one msgid with two different msgstr values. Neither
            // literal is expected to change, and each case adds one to SkippedSentence.
            m = Build("", r, "msgctxt \"@Ui::Greeting#hi\"\nmsgid \"Hello\"\nmsgstr \"Привет\"\n\n"
                + "msgctxt \"@Ui::Greeting#hi\"\nmsgid \"there\"\nmsgstr \"всем\"\n\n"
                + "msgctxt \"@Ui::Title\"\nmsgid \"Start game\"\nmsgstr \"Начать\"\n\n"
                + "msgctxt \"@Ui::Title\"\nmsgid \"Start game\"\nmsgstr \"Старт\"\n");
            Assert.Equal("Hello", Literal(m, "Greeting"));
            Assert.Equal("Start game", Literal(m, "Title"));
            Assert.Equal(2, r.SkippedSentence);

        }

        [Fact]
        public void Rules_without_a_target_are_counted_and_noted()
        {
            // An empty Lang is used because only the rule targets matter here. HaveRuntime is set
            // so the hook, font and call rules are applied at all.
            BuildOptions o = new BuildOptions { Settings = new Settings(), Lang = new Lang(), Rules = new Rules(), Stamp = "s", HaveRuntime = true };
            o.Rules.Parse("[hooks]\nUi::Missing(text)\n\n[font]\nUi::Log\n\n[calls]\nUi::Nowhere#0\n", "test.rules");
            Report r = new Report();
            Builder.Build(StandInMod.Build("1.0"), o, r);
            Assert.Equal(new[] { 2, 1 }, new[] { r.HookRulesMissed, r.FontRulesMissed });
            // The three notes are recognised by the rules file name or the missing method's name.
            Assert.Equal(3, r.Notes.Count(n => n.Contains("test.rules") || n.Contains("Nowhere")));

            Assert.Equal("a\\tb\\n\\\"c\\\"\\\\\\u0001", Builder.Escape("a\tb\n\"c\"\\\u0001"));
        }
    }
}
