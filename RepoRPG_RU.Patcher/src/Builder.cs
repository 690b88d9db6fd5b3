/*
 * Takes a mod assembly as bytes, rewrites a copy with Mono.Cecil and returns the new bytes,
 * recording counts and notes in the Report as it goes. Build reads the assembly, raises the plugin
 * version, and collects every method body. It then hooks methods and font pickers, finds probe
 * literals, replaces literals, wraps call sites and translates embedded JSON. Every step works on
 * the same list of bodies, which stay in long-form opcodes until the end. The hooked map filled by
 * HookMethods is read by Literals, and HookCalls runs after Literals, so literal analysis sees the
 * call sites before they are wrapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace RepoRPG_RU
{
    /// <summary>
    /// Строит переведённую копию мода: строки в коде, данные JSON, точки перевода при выводе,
    /// шрифт меню и отметка копии.
    /// </summary>
    internal static class Builder
    {
        /// <summary>The version argument of the mod's BepInPlugin(guid, name, version); null without one.</summary>
        public static string ReadPluginVersion(ModuleDefinition module)
        {
            CustomAttribute plugin = FindPlugin(module);
            // FindPlugin only returns attributes with exactly three constructor arguments, so
            // index 2 exists; a version that is not a string gives null.
            return plugin == null ? null : plugin.ConstructorArguments[2].Value as string;
        }

        static CustomAttribute FindPlugin(ModuleDefinition module)
        {
            // GetTypes includes nested types. The attribute is matched by simple name only, and
            // the first match wins.
            foreach (TypeDefinition type in module.GetTypes())
            {
                if (!type.HasCustomAttributes) continue;
                foreach (CustomAttribute a in type.CustomAttributes)
                    if (a.AttributeType.Name == "BepInPlugin" && a.ConstructorArguments.Count == 3) return a;
            }
            return null;
        }

        /// <summary>One line for report.txt and the dumps: \\, \", tab, line breaks and control characters escaped.</summary>
        public static string Escape(string text)
        {
            // The JSON form of a string without its quotes.
            StringBuilder sb = new StringBuilder();
            JsonText.WriteString(sb, text ?? "");
            // Null text is written as an empty string, so the result is empty.
            return sb.ToString(1, sb.Length - 2);
        }

        public static byte[] Build(byte[] original, BuildOptions o, Report r)
        {
            using (DirectoryResolver assemblies = new DirectoryResolver(o.SearchDirs))
            {
                EnumResolver enums = new EnumResolver(assemblies);
                // The two resolvers point at each other, and both are wired into the reader
                // parameters before the read, so enum lookups during reading already go through
                // them.
                assemblies.Metadata = enums;
                ReaderParameters rp = new ReaderParameters(ReadingMode.Immediate);
                rp.InMemory = true;
                rp.AssemblyResolver = assemblies;
                rp.MetadataResolver = enums;
                // The stream is read-only over the caller's bytes, so the original array is never
                // changed; the result is a separate array.
                using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(original, false), rp))
                {
                    ModuleDefinition module = assembly.MainModule;
                    // The module's own enums are learned before any analysis asks about them.
                    enums.Learn(module, module.GetTypes());
                    r.EnumsKnown = enums.Count;

                    // The copy keeps the GUID and gets a higher version, so the loader prefers it.
                    CustomAttribute plugin = FindPlugin(module);
                    if (plugin == null && o.RequirePlugin) throw new InvalidOperationException("в сборке нет атрибута BepInPlugin");
                    if (plugin != null)
                    {
                        r.OriginalVersion = plugin.ConstructorArguments[2].Value as string ?? "?";
                        // The version must parse as a System.Version, or this constructor throws.
                        // An attribute whose version was not a string becomes "?", which fails
                        // here too.
                        Version v = new Version(r.OriginalVersion);
                        Version higher = new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0) + 1);
                        r.NewVersion = higher.ToString();
                        // The argument is replaced with a new one of the same type, because the
                        // stored value is not edited in place.
                        plugin.ConstructorArguments[2] = new CustomAttributeArgument(plugin.ConstructorArguments[2].Type, r.NewVersion);
                    }

                    List<MethodDefinition> bodies = new List<MethodDefinition>();
                    foreach (TypeDefinition type in module.GetTypes())
                        foreach (MethodDefinition m in type.Methods)
                            if (m.HasBody) { m.Body.SimplifyMacros(); bodies.Add(m); }

                    MethodReference translate = null, menuFont = null;
                    // Without the runtime, both references stay null, and the method, font and
                    // call hooks are all skipped.
                    if (o.HaveRuntime)
                    {
                        AssemblyNameReference runtime = new AssemblyNameReference(o.RuntimeAssemblyName, o.RuntimeVersion);
                        module.AssemblyReferences.Add(runtime);
                        TypeReference loc = new TypeReference("RepoRPG_RU", "Loc", module, runtime);
                        // A reference to static RepoRPG_RU.Loc.T(string) returning string in the
                        // runtime assembly. Only the reference is built here; the callee is not
                        // checked.
                        translate = new MethodReference("T", module.TypeSystem.String, loc);
                        translate.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
                        menuFont = new MethodReference("MenuFont", module.TypeSystem.Object, loc);
                        menuFont.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
                    }

                    // Maps each hooked method to the indexes of the parameters its entry now
                    // translates. Analysis.Classify reads it while literals are judged.
                    Dictionary<MethodDefinition, HashSet<int>> hooked = new Dictionary<MethodDefinition, HashSet<int>>();
                    if (translate != null && o.Settings.DisplayHooks) HookMethods(bodies, o.Rules, translate, hooked, r);
                    // Font hooks depend only on the runtime being present, not on DisplayHooks.
                    if (menuFont != null) HookFonts(bodies, o.Rules, menuFont, r);

                    // Probes are gathered before any literal is replaced, so they hold the mod's
                    // original text.
                    List<Probe> probes = FindProbes(bodies, o.Rules, r);
                    if (o.Settings.TranslateStrings || o.Dump) Literals(bodies, o, r, probes, hooked);
                    if (translate != null && o.Settings.DisplayHooks) HookCalls(bodies, o.Rules, translate, r);
                    // Data always runs, because it checks TranslateData and Dump itself.
                    Data(module, o, r, probes);

                    foreach (MethodDefinition m in bodies) m.Body.OptimizeMacros();
                    module.Resources.Add(new EmbeddedResource(Worker.StampResource, ManifestResourceAttributes.Public,
                        Encoding.UTF8.GetBytes(o.Stamp ?? "")));
                    r.EnumsAnswered = enums.Answered;
                    MemoryStream output = new MemoryStream();
                    assembly.Write(output);
                    // Read after Write, so requests made while writing are counted.
                    r.AssemblyRequests = assemblies.Requests;
                    return output.ToArray();
                }
            }
        }

        /// <summary>Every literal the mod searches for inside other text, with the method it is searched in.</summary>
        static List<Probe> FindProbes(List<MethodDefinition> bodies, Rules rules, Report r)
        {
            List<Probe> probes = new List<Probe>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (MethodDefinition m in bodies)
            {
                foreach (Instruction ins in m.Body.Instructions)
                {
                    // Only ldstr literals are considered. A literal becomes a probe when
                    // Analysis.IsProbe says its final consumer searches other text for it.
                    if (ins.OpCode.Code != Code.Ldstr) continue;
                    ProbeKind kind;
                    bool ignoreCase;
                    if (!Analysis.IsProbe(Analysis.Final(m, ins.Next, rules), out kind, out ignoreCase)) continue;
                    Probe p = new Probe { Text = (string)ins.Operand, Kind = kind, IgnoreCase = ignoreCase, Where = Analysis.Scope(m) };
                    // Probes are de-duplicated by Key, and one that ProbeMatters rejects is
                    // dropped before it is counted.
                    if (!Analysis.ProbeMatters(p, rules) || !seen.Add(p.Key)) continue;
                    probes.Add(p);
                    r.Notes.Add("проверка текста: " + p + " в " + p.Where);
                }
            }
            r.Probes = probes.Count;
            return probes;
        }

        static bool HitsProbe(List<Probe> probes, string text)
        {
            // A linear scan in which any single probe that hits is enough.
            foreach (Probe p in probes) if (p.Hits(text)) return true;
            return false;
        }

        static void Literals(List<MethodDefinition> bodies, BuildOptions o, Report r, List<Probe> probes,
                             Dictionary<MethodDefinition, HashSet<int>> hooked)
        {
            Lang lang = o.Lang;
            Rules rules = o.Rules;
            // Every literal of each scope, so a sentence is replaced only when all its pieces are still there.
            Dictionary<string, HashSet<string>> inScope = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // This first pass completes before any replacement, so Whole compares against the
            // original literals. Methods with the same Scope share one set.
            foreach (MethodDefinition m in bodies)
            {
                string scope = Analysis.Scope(m);
                HashSet<string> set;
                if (!inScope.TryGetValue(scope, out set)) { set = new HashSet<string>(StringComparer.Ordinal); inScope[scope] = set; }
                foreach (Instruction ins in m.Body.Instructions) if (ins.OpCode.Code == Code.Ldstr) set.Add((string)ins.Operand);
            }

            foreach (MethodDefinition m in bodies)
            {
                r.Methods++;
                string scope = Analysis.Scope(m);
                bool skipped = Skipped(m, rules);
                foreach (Instruction ins in m.Body.Instructions)
                {
                    if (ins.OpCode.Code != Code.Ldstr) continue;
                    r.Literals++;
                    string text = (string)ins.Operand;
                    Consumer c = Analysis.Final(m, ins.Next, rules);
                    // The dump line is written for every literal, before the skip checks and even
                    // when translation is off.
                    if (o.Dump) r.Dump.Add(Escape(scope) + "\t" + Escape(Analysis.Describe(c)) + "\t" + Escape(text));
                    if (!o.Settings.TranslateStrings) continue;
                    if (skipped) { r.SkippedType++; continue; }
                    HashSet<string> two;
                    // Texts listed under the scope in Unsafe are never replaced.
                    if (lang.Unsafe.TryGetValue(scope, out two) && two.Contains(text)) { r.SkippedSentence++; continue; }
                    string why;
                    Use use = Analysis.Classify(m, c, rules, hooked, 0, out why);
                    // Use.Id and Use.Keep veto replacement from both the scoped and the global
                    // tables.
                    if (use == Use.Id || use == Use.Keep) { r.SkippedVeto++; continue; }
                    // Listing a text in ProbeFree exempts it from the probe check.
                    bool probed = !rules.ProbeFree.Contains(text) && HitsProbe(probes, text);

                    Dictionary<string, string> table;
                    string translation;
                    // A scoped entry takes precedence. Every path inside this branch ends in
                    // continue, so a scoped text that fails a check never falls back to the global
                    // table.
                    if (lang.Scoped.TryGetValue(scope, out table) && table.TryGetValue(text, out translation))
                    {
                        if (!Whole(lang, scope, text, inScope[scope])) { r.SkippedSentence++; continue; }
                        if (probed) { r.SkippedProbe++; continue; }
                        // When the format holes differ, the literal is left as is without being
                        // counted.
                        if (!Fmt.SameHoles(text, translation)) continue;
                        ins.Operand = translation;
                        r.Replaced++;
                        r.ReplacedScoped++;
                        r.UsedScoped.Add(scope + "\u0001" + text);
                        continue;
                    }
                    if (!lang.Global.TryGetValue(text, out translation)) continue;
                    if (probed) { r.SkippedProbe++; continue; }
                    // The token-like check applies only to global entries whose use is Unknown.
                    if (use == Use.Unknown && Analysis.IsTokenLike(text)) { r.SkippedToken++; continue; }
                    if (!Fmt.SameHoles(text, translation)) continue;
                    ins.Operand = translation;
                    r.Replaced++;
                    r.UsedGlobal.Add(text);
                }
            }
        }

        /// <summary>False when the text belongs to a sentence of this scope some piece of which the code no longer holds.</summary>
        static bool Whole(Lang lang, string scope, string text, HashSet<string> present)
        {
            Dictionary<string, List<string>> sentences;
            // A scope without sentences puts no limit on replacement.
            if (!lang.Sentences.TryGetValue(scope, out sentences)) return true;
            foreach (List<string> pieces in sentences.Values)
            {
                if (!pieces.Contains(text)) continue;
                // Suppose a sentence has the pieces "Level " and " reached". If " reached" is no
                // longer among the scope's literals, "Level " is refused as well.
                foreach (string piece in pieces) if (!present.Contains(piece)) return false;
            }
            return true;
        }

        /// <summary>[skip] Type::Method, or a whole Type.</summary>
        static bool Skipped(MethodDefinition m, Rules rules)
        {
            string type = Analysis.TypeName(m.DeclaringType), key = Analysis.TypeKey(m.DeclaringType);
            foreach (string line in rules.Skip)
            {
                // The line is split at the first "::". "RpgPlugin::Say" gives the type RpgPlugin
                // and the method Say. A line without "::" means the method pattern "*", and its
                // type part is not trimmed.
                int sep = line.IndexOf("::", StringComparison.Ordinal);
                string t = sep < 0 ? line : line.Substring(0, sep).Trim();
                string method = sep < 0 ? "*" : line.Substring(sep + 2).Trim();
                // The type part can match either the type name or, as a glob, the type key.
                if (!Analysis.TypeMatches(t, type) && !Rules.Glob(t, key)) continue;
                if (Rules.Glob(method, m.Name) || Rules.Glob(method, Analysis.MemberName(m))) return true;
            }
            return false;
        }

        static IEnumerable<MethodDefinition> Targets(List<MethodDefinition> bodies, HookRule rule)
        {
            // This is lazy, so each rule scans all bodies again while they are being edited.
            foreach (MethodDefinition m in bodies)
                if (Analysis.TypeMatches(rule.Type, Analysis.TypeName(m.DeclaringType)) && Rules.Glob(rule.Method, m.Name))
                    yield return m;
        }

        /// <summary>[hooks]: the named string parameters pass through Loc.T on entry.</summary>
        static void HookMethods(List<MethodDefinition> bodies, Rules rules, MethodReference translate,
                                Dictionary<MethodDefinition, HashSet<int>> hooked, Report r)
        {
            foreach (HookRule rule in rules.Hooks)
            {
                bool found = false;
                foreach (MethodDefinition m in Targets(bodies, rule))
                {
                    ILProcessor il = m.Body.GetILProcessor();
                    // Each group is inserted before the original first instruction, so the
                    // parameters are translated in declaration order. The body then sees the
                    // translated value through starg.
                    Instruction first = m.Body.Instructions[0];
                    foreach (ParameterDefinition p in m.Parameters)
                    {
                        // Only parameters that are named in the rule and have exactly the type
                        // System.String are hooked.
                        if (Array.IndexOf(rule.Params, p.Name) < 0 || p.ParameterType.FullName != "System.String") continue;
                        il.InsertBefore(first, il.Create(OpCodes.Ldarg, p));
                        il.InsertBefore(first, il.Create(OpCodes.Call, translate));
                        il.InsertBefore(first, il.Create(OpCodes.Starg, p));
                        HashSet<int> set;
                        if (!hooked.TryGetValue(m, out set)) { set = new HashSet<int>(); hooked[m] = set; }
                        set.Add(p.Index);
                        found = true;
                    }
                    // Counts the target if any of its parameters has been hooked so far, including
                    // by an earlier rule.
                    if (hooked.ContainsKey(m)) r.HooksApplied++;
                }
                // found is set only when a parameter was hooked, so a rule whose methods match but
                // have no fitting string parameter is still reported as missed.
                if (!found)
                {
                    r.HookRulesMissed++;
                    r.Notes.Add("точка перевода не найдена: " + rule.Source + " " + rule.Type + "::" + rule.Method
                        + "(" + string.Join(", ", rule.Params) + ")");
                }
            }
        }

        /// <summary>[font]: the method returns the font Loc.MenuFont gives, and goes on as before when it gives none.</summary>
        static void HookFonts(List<MethodDefinition> bodies, Rules rules, MethodReference menuFont, Report r)
        {
            foreach (HookRule rule in rules.Fonts)
            {
                bool found = false;
                foreach (MethodDefinition m in Targets(bodies, rule))
                {
                    TypeReference result = m.ReturnType;
                    // isinst and returning the font need a reference return type, so value types,
                    // generic parameters and void are passed over.
                    if (result.IsValueType || result.IsGenericParameter || result.FullName == "System.Void") continue;
                    ParameterDefinition setting = null;
                    foreach (ParameterDefinition p in m.Parameters)
                        if (setting == null && p.ParameterType.FullName == "System.String") setting = p;
                    ILProcessor il = m.Body.GetILProcessor();
                    Instruction first = m.Body.Instructions[0];
                    Instruction pop = il.Create(OpCodes.Pop);
                    il.InsertBefore(first, setting != null ? il.Create(OpCodes.Ldarg, setting) : il.Create(OpCodes.Ldnull));
                    il.InsertBefore(first, il.Create(OpCodes.Call, menuFont));
                    il.InsertBefore(first, il.Create(OpCodes.Isinst, result));
                    il.InsertBefore(first, il.Create(OpCodes.Dup));
                    // The stack holds two copies of the isinst result. A non-null font is returned
                    // by ret; on null, brfalse consumes one copy and jumps to pop, which drops the
                    // other before the original body runs.
                    il.InsertBefore(first, il.Create(OpCodes.Brfalse, pop));
                    il.InsertBefore(first, il.Create(OpCodes.Ret));
                    il.InsertBefore(first, pop);
                    r.FontHooks++;
                    found = true;
                }
                if (!found)
                {
                    r.FontRulesMissed++;
                    r.Notes.Add("место выбора шрифта не найдено: " + rule.Source + " " + rule.Type + "::" + rule.Method);
                }
            }
        }

        /// <summary>[calls]: at every call site the argument passes through Loc.T before the call.</summary>
        static void HookCalls(List<MethodDefinition> bodies, Rules rules, MethodReference translate, Report r)
        {
            bool[] used = new bool[rules.Calls.Count];
            foreach (MethodDefinition m in bodies)
            {
                Instruction[] all = new Instruction[m.Body.Instructions.Count];
                // The instructions are copied to an array because Wrap inserts into the live
                // collection during the loop.
                m.Body.Instructions.CopyTo(all, 0);
                foreach (Instruction ins in all)
                {
                    Code code = ins.OpCode.Code;
                    // The parameter index n counts declared parameters only, so for instance calls
                    // and newobj the receiver is never a candidate.
                    if (code != Code.Call && code != Code.Callvirt && code != Code.Newobj) continue;
                    MethodReference target = ins.Operand as MethodReference;
                    if (target == null) continue;
                    string dt = Analysis.TypeName(target.DeclaringType);
                    for (int n = 0; n < target.Parameters.Count; n++)
                    {
                        if (target.Parameters[n].ParameterType.FullName != "System.String") continue;
                        int rule = -1;
                        // The first rule that matches a given parameter wins; later rules are not
                        // tried for it.
                        for (int i = 0; i < rules.Calls.Count && rule < 0; i++)
                            if (Analysis.Match(rules.Calls[i], target, dt, target.Name, n)) rule = i;
                        // A failed Wrap leaves the call untouched and does not mark the rule as
                        // used.
                        if (rule < 0 || !Wrap(m, ins, target, n, translate)) continue;
                        used[rule] = true;
                        r.CallHooks++;
                    }
                }
            }
            for (int i = 0; i < used.Length; i++)
            {
                if (used[i]) continue;
                CallRule c = rules.Calls[i];
                r.HookRulesMissed++;
                r.Notes.Add("место вызова не найдено: " + c.Type + "::" + c.Method
                    + (c.Args == null ? "" : "#" + string.Join(",", Array.ConvertAll(c.Args, a => a.ToString()))));
            }
        }

        /// <summary>
        /// Puts Loc.T on argument n of the call: the arguments above it go to new locals and come
        /// back after. The call instruction itself becomes the first new one, so branches to it
        /// still run the whole sequence.
        /// </summary>
        static bool Wrap(MethodDefinition m, Instruction call, MethodReference target, int n, MethodReference translate)
        {
            List<VariableDefinition> spilled = new List<VariableDefinition>();
            // For f(string a, int b, string c) with n=0, spilled is [c's local, b's local], in
            // stack-pop order.
            for (int k = target.Parameters.Count - 1; k > n; k--)
            {
                TypeReference t = target.Parameters[k].ParameterType;
                // It returns before any local is added, so a refusal leaves the method unchanged.
                if (t.ContainsGenericParameter) return false;
                spilled.Add(new VariableDefinition(t));
            }
            List<Instruction> code = new List<Instruction>();
            foreach (VariableDefinition v in spilled)
            {
                m.Body.Variables.Add(v);
                code.Add(Instruction.Create(OpCodes.Stloc, v));
            }
            code.Add(Instruction.Create(OpCodes.Call, translate));
            // For f(a, b, c) the sequence is stloc c, stloc b, call T, ldloc b, ldloc c and then
            // the call, leaving T(a), b, c on the stack. When n is the last parameter, only call T
            // is added.
            for (int k = spilled.Count - 1; k >= 0; k--) code.Add(Instruction.Create(OpCodes.Ldloc, spilled[k]));
            // New locals must be zero-initialised for the method to verify.
            if (spilled.Count > 0) m.Body.InitLocals = true;

            ILProcessor il = m.Body.GetILProcessor();
            Instruction moved = Instruction.Create(call.OpCode, target);
            il.InsertAfter(call, moved);
            // The original call instruction is reused as the first new instruction, and code[0]
            // itself is never inserted. Branches and handler bounds that pointed at the call now
            // start at the spill.
            call.OpCode = code[0].OpCode;
            call.Operand = code[0].Operand;
            Instruction at = call;
            for (int i = 1; i < code.Count; i++) { il.InsertAfter(at, code[i]); at = code[i]; }
            return true;
        }

        /// <summary>Embedded JSON: values that [data] allows and the dictionary knows are replaced in place.</summary>
        static void Data(ModuleDefinition module, BuildOptions o, Report r, List<Probe> probes)
        {
            // An index loop is used so that a translated resource can replace the old one at the
            // same position.
            for (int i = 0; i < module.Resources.Count; i++)
            {
                EmbeddedResource res = module.Resources[i] as EmbeddedResource;
                if (res == null || !res.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                byte[] bytes = res.GetResourceData();
                string name = res.Name;
                string stem = name.Substring(0, name.Length - 5);
                // For example, "Mod.Data.items.json" gives the stem "items", which names both the
                // data rules and the dictionary table.
                stem = stem.Substring(stem.LastIndexOf('.') + 1);
                bool free = o.Rules.ProbeFreeData.Contains(name) || o.Rules.ProbeFreeData.Contains(stem);
                if (o.Dump) r.Resources[name] = bytes;
                string json = new UTF8Encoding(false).GetString(bytes);
                bool bom = json.Length > 0 && json[0] == '\uFEFF';
                if (bom) json = json.Substring(1);

                JsonLookup lookup = delegate (string path, string property, string value)
                {
                    // The dump line, when enabled, records every value with its allowed flag,
                    // whether or not it is translated.
                    bool allowed = o.Rules.DataAllowed(stem, property, path);
                    if (o.Dump) r.DataDump.Add(Escape(name) + "\t" + Escape(path) + "\t" + (allowed ? "yes" : "no") + "\t" + Escape(value));
                    // Returning null leaves the value unchanged in the JSON.
                    if (!allowed || !o.Settings.TranslateData) return null;
                    if (!free && HitsProbe(probes, value)) return null;
                    Dictionary<string, string> table;
                    string translation = null;
                    // The stem's own table is tried first, then the table stored under the empty
                    // key.
                    if (!(o.Lang.Data.TryGetValue(stem, out table) && table.TryGetValue(value, out translation))
                        && !(o.Lang.Data.TryGetValue("", out table) && table.TryGetValue(value, out translation))) return null;
                    r.UsedData.Add(stem + "\u0001" + value);
                    return translation;
                };
                int replaced;
                string result = JsonText.Translate(json, lookup, out replaced);
                // Resources with no replacement keep their original object and bytes.
                if (replaced == 0) continue;
                r.DataReplaced += replaced;
                r.DataFiles++;
                byte[] translated = Encoding.UTF8.GetBytes((bom ? "\uFEFF" : "") + result);
                // The new resource keeps the old name and attributes.
                module.Resources[i] = new EmbeddedResource(name, res.Attributes, translated);
            }
        }
    }
}
