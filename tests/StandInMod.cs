/*
 * Writes a small RepoRPG assembly in memory with Mono.Cecil and returns its bytes. It defines its
 * own BepInEx.BepInPlugin attribute type and puts it on RepoRPG.Ui with BuildInfo.TargetGuid, the
 * name and the given version. It then adds static Ui methods, each shaping one case the tests
 * check, and an embedded JSON resource. Returns and Method create the methods; callers emit each
 * body's IL.
 */
using System.IO;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace RepoRPG_RU.Tests
{
    /// <summary>A small RepoRPG.dll made with Mono.Cecil: a BepInPlugin attribute, literals, a JSON resource.</summary>
    static class StandInMod
    {
        public static byte[] Build(string version)
        {
            // The assembly version is fixed at 1.0. The plugin version the tests read comes only
            // from the attribute argument.
            AssemblyDefinition asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("RepoRPG", new System.Version(1, 0)), "RepoRPG", ModuleKind.Dll);
            ModuleDefinition m = asm.MainModule;
            TypeSystem ts = m.TypeSystem;

            TypeDefinition attr = new TypeDefinition("BepInEx", "BepInPlugin", TypeAttributes.Public | TypeAttributes.Sealed,
                m.ImportReference(new TypeReference("System", "Attribute", m, ts.CoreLibrary)));
            MethodDefinition ctor = Method(attr, ".ctor", ts.Void, false, ts.String, ts.String, ts.String);
            // These flags let the runtime treat the method as an instance constructor. A body
            // holding just ret is enough for the attribute to be read.
            ctor.Attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            ctor.Body.GetILProcessor().Emit(OpCodes.Ret);
            m.Types.Add(attr);

            TypeDefinition ui = new TypeDefinition("RepoRPG", "Ui", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, ts.Object);
            m.Types.Add(ui);
            CustomAttribute plugin = new CustomAttribute(ctor);
            // The three arguments follow the constructor's string parameters in order: guid, name,
            // version.
            foreach (string arg in new[] { BuildInfo.TargetGuid, "RepoRPG", version })
                plugin.ConstructorArguments.Add(new CustomAttributeArgument(ts.String, arg));
            ui.CustomAttributes.Add(plugin);

            Returns(ui, "Title", "Start game");          // shown text
            Returns(ui, "Key", "Health");                // one word, left for display time
            Returns(ui, "Boss", "Boss fight");           // the mod looks for "Boss" in it
            Returns(ui, "Greeting", "Hello");            // translated for this method only
            Returns(ui, "Farewell", "Hello");            // the same text elsewhere stays

            // The third argument is the declaring type, so this refers to the instance method
            // string.StartsWith(string).
            MethodReference startsWith = new MethodReference("StartsWith", ts.Boolean, ts.String) { HasThis = true };
            startsWith.Parameters.Add(new ParameterDefinition(ts.String));
            ILProcessor il = Method(ui, "IsBoss", ts.Boolean, true, ts.String).Body.GetILProcessor();
            // "Boss" is loaded as the argument to StartsWith, which makes it a search probe rather
            // than shown text.
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldstr, "Boss"); il.Emit(OpCodes.Callvirt, startsWith); il.Emit(OpCodes.Ret);

            // A static reference to Console.WriteLine(string), so Log's literal goes straight to
            // the console.
            MethodReference writeLine = new MethodReference("WriteLine", ts.Void, new TypeReference("System", "Console", m, ts.CoreLibrary));
            writeLine.Parameters.Add(new ParameterDefinition(ts.String));
            il = Method(ui, "Log", ts.Void, true).Body.GetILProcessor();
            il.Emit(OpCodes.Ldstr, "Choose your class"); il.Emit(OpCodes.Call, writeLine); il.Emit(OpCodes.Ret);

            MethodDefinition say = Method(ui, "Say", ts.String, true, ts.String);
            // Method names parameters p0, p1 and so on. This one is renamed so the "Ui::Say(text)"
            // rule can find it by name.
            say.Parameters[0].Name = "text";
            say.Body.GetILProcessor().Emit(OpCodes.Ldarg_0);
            say.Body.GetILProcessor().Emit(OpCodes.Ret);

            MethodDefinition show = Method(ui, "Show", ts.String, true, ts.String, ts.Int32);
            show.Body.GetILProcessor().Emit(OpCodes.Ldarg_0);
            show.Body.GetILProcessor().Emit(OpCodes.Ret);
            il = Method(ui, "Banner", ts.String, true, ts.String).Body.GetILProcessor();
            // Banner pushes its text and the constant 1, then calls Show. The text is therefore
            // argument 0, the one named by the "Ui::Show#0" rule.
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldc_I4_1); il.Emit(OpCodes.Call, show); il.Emit(OpCodes.Ret);

            il = Method(ui, "MenuFont", ts.Object, true, ts.String).Body.GetILProcessor();
            // MenuFont returns null. The build is expected to insert a call to Loc::MenuFont here.
            il.Emit(OpCodes.Ldnull); il.Emit(OpCodes.Ret);

            // The resource name ends in ".json", which the patcher tests use to find it. Its one
            // item has a name field that the data rule translates.
            m.Resources.Add(new EmbeddedResource("RepoRPG.Data.items.json", ManifestResourceAttributes.Public,
                Encoding.UTF8.GetBytes("{\"items\": [{\"id\": \"sword\", \"name\": \"Rusty Sword\"}]}")));
            MemoryStream bytes = new MemoryStream();
            asm.Write(bytes);
            return bytes.ToArray();
        }

        /// <summary>
        /// Produces a static method whose body is a single ldstr and ret, the shape that
        /// BuilderTests.Literal reads.
        /// </summary>
        static void Returns(TypeDefinition ui, string name, string text)
        {
            ILProcessor il = Method(ui, name, ui.Module.TypeSystem.String, true).Body.GetILProcessor();
            il.Emit(OpCodes.Ldstr, text);
            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Parameter names come from the count taken before each add: p0, p1 and so on. The body
        /// starts empty, so the caller must emit at least a ret.
        /// </summary>
        static MethodDefinition Method(TypeDefinition owner, string name, TypeReference result, bool isStatic, params TypeReference[] parameters)
        {
            MethodDefinition method = new MethodDefinition(name, MethodAttributes.Public | MethodAttributes.HideBySig
                | (isStatic ? MethodAttributes.Static : 0), result);
            foreach (TypeReference p in parameters) method.Parameters.Add(new ParameterDefinition("p" + method.Parameters.Count, ParameterAttributes.None, p));
            owner.Methods.Add(method);
            return method;
        }
    }
}
