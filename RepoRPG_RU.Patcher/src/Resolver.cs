/*
 * Supplies Mono.Cecil with assemblies and type information while the mod is read and rewritten.
 * DirectoryResolver finds referenced assemblies by simple name in a lazily built index of the
 * given folders. It loads each assembly once into memory, reuses it, and passes itself and an
 * optional metadata resolver to every nested read. EnumResolver sits in front of Cecil's metadata
 * resolution. Learn records a minimal enum definition for each constant whose declared type comes
 * from another assembly, and Resolve answers later lookups of those types from that record before
 * falling back to normal resolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace RepoRPG_RU
{
    /// <summary>
    /// Ищет зависимости мода по заданным папкам и всем их подпапкам.
    /// </summary>
    internal sealed class DirectoryResolver : IAssemblyResolver
    {
        /// <summary>
        /// Holds the folders in the given order, with empty or null entries dropped. When two
        /// folders hold the same file name, the earlier folder wins.
        /// </summary>
        readonly List<string> roots;
        /// <summary>
        /// Maps a simple file name to its path. It is built on the first cache miss and never
        /// refreshed, so files added later are not seen.
        /// </summary>
        Dictionary<string, string> index;
        /// <summary>
        /// Loaded definitions keyed by simple name. Version and public key are ignored, so every
        /// reference to one name gets the same definition.
        /// </summary>
        readonly Dictionary<string, AssemblyDefinition> cache = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);
        public IMetadataResolver Metadata;
        /// <summary>
        /// Counts every call, including cache hits.
        /// </summary>
        public int Requests;

        public DirectoryResolver(IEnumerable<string> directories)
        {
            roots = new List<string>();
            if (directories != null) foreach (string d in directories) if (!string.IsNullOrEmpty(d)) roots.Add(d);
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name) { return Resolve(name, null); }

        public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            Requests++;
            AssemblyDefinition loaded;
            if (cache.TryGetValue(name.Name, out loaded)) return loaded;
            if (index == null) BuildIndex();
            string path;
            // An unknown name throws AssemblyResolutionException, Cecil's usual signal for a
            // missing dependency.
            if (!index.TryGetValue(name.Name, out path)) throw new AssemblyResolutionException(name);
            ReaderParameters rp = new ReaderParameters(ReadingMode.Deferred);
            rp.InMemory = true;                       // те же правила, что для мода
            rp.AssemblyResolver = this;               // зависимости зависимостей разрешаются здесь же
            // Nested reads use the same metadata resolver when one is set.
            if (Metadata != null) rp.MetadataResolver = Metadata;
            AssemblyDefinition result = AssemblyDefinition.ReadAssembly(path, rp);
            cache[name.Name] = result;
            return result;
        }

        void BuildIndex()
        {
            index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    string[] files = Directory.GetFiles(root, "*.dll", SearchOption.AllDirectories);
                    // Sorting makes the choice among same-named files in one folder tree
                    // repeatable: the first in path order is kept.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (string file in files)
                    {
                        string simple = Path.GetFileNameWithoutExtension(file);
                        if (!index.ContainsKey(simple)) index[simple] = file;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Disposes each cached definition, ignoring errors, and empties the cache; the index is
        /// kept.
        /// </summary>
        public void Dispose()
        {
            foreach (AssemblyDefinition loaded in cache.Values) try { loaded.Dispose(); } catch { }
            cache.Clear();
        }
    }

    /// <summary>
    /// Перечисления в константах: отвечает на запросы о перечислениях из чужих сборок, встреченных
    /// в константах, готовым описанием с базовым типом по значению константы.
    /// </summary>
    internal sealed class EnumResolver : MetadataResolver
    {
        /// <summary>
        /// Synthetic enum definitions keyed by full type name. The first constant seen for a name
        /// decides its underlying type.
        /// </summary>
        readonly Dictionary<string, TypeDefinition> known = new Dictionary<string, TypeDefinition>(StringComparer.Ordinal);
        public int Answered;

        public EnumResolver(IAssemblyResolver assemblies) : base(assemblies) { }

        public int Count { get { return known.Count; } }

        /// <summary>
        /// Only references whose element type is known are answered here; definitions and unknown
        /// names go to the base resolver.
        /// </summary>
        public override TypeDefinition Resolve(TypeReference type)
        {
            if (type != null)
            {
                // Arrays, by-ref types and generic instances are looked up by their element type.
                TypeReference element = type.GetElementType();
                if (!(element is TypeDefinition))
                {
                    TypeDefinition done;
                    if (known.TryGetValue(element.FullName, out done)) { Answered++; return done; }
                }
            }
            return base.Resolve(type);
        }

        /// <summary>Запоминает перечисления из постоянных объявлений (полей, свойств, аргументов метода).</summary>
        public void Learn(ModuleDefinition module, IEnumerable<TypeDefinition> types)
        {
            // A reference to System.Enum through the module's core library, used as the base type
            // of every synthetic enum.
            TypeReference enumBase = new TypeReference("System", "Enum", module, module.TypeSystem.CoreLibrary);
            foreach (TypeDefinition type in types)
            {
                if (type.HasFields) foreach (FieldDefinition f in type.Fields) if (f.HasConstant) Note(module, enumBase, f.FieldType, f.Constant);
                if (type.HasProperties) foreach (PropertyDefinition p in type.Properties) if (p.HasConstant) Note(module, enumBase, p.PropertyType, p.Constant);
                if (type.HasMethods) foreach (MethodDefinition m in type.Methods) if (m.HasParameters)
                            foreach (ParameterDefinition p in m.Parameters) if (p.HasConstant) Note(module, enumBase, p.ParameterType, p.Constant);
            }
        }

        /// <summary>
        /// Unwraps up to eight layers: Nullable&lt;T&gt; becomes T, and arrays, pointers, by-ref
        /// types and other type specifications become their element type. Any other generic
        /// instance is skipped.
        /// </summary>
        void Note(ModuleDefinition module, TypeReference enumBase, TypeReference declared, object constant)
        {
            if (constant == null || declared == null) return;
            TypeReference type = declared;
            for (int guard = 0; guard < 8; guard++)
            {
                GenericInstanceType instance = type as GenericInstanceType;
                if (instance != null)
                {
                    if (instance.GenericArguments.Count == 1 && instance.ElementType.Namespace == "System" && instance.ElementType.Name == "Nullable`1") type = instance.GenericArguments[0];
                    else return;
                }
                else
                {
                    TypeSpecification spec = type as TypeSpecification;
                    if (spec == null) break;
                    type = spec.ElementType;
                }
            }
            // Types defined in this module and generic parameters need no answer.
            if (type is TypeDefinition || type.IsGenericParameter) return;
            MetadataType kind = type.MetadataType;
            // Primitives and string have their own metadata types and are skipped here, so only
            // references that could be enums pass.
            if (kind != MetadataType.ValueType && kind != MetadataType.Class) return;
            TypeSystem ts = module.TypeSystem;
            TypeReference underlying;
            // The CLR type of the boxed constant gives the underlying type: a constant stored as
            // int 3 gives Int32. Bool, char, floating-point, string and other constants are
            // ignored.
            if (constant is int) underlying = ts.Int32;
            else if (constant is byte) underlying = ts.Byte;
            else if (constant is uint) underlying = ts.UInt32;
            else if (constant is short) underlying = ts.Int16;
            else if (constant is ushort) underlying = ts.UInt16;
            else if (constant is sbyte) underlying = ts.SByte;
            else if (constant is long) underlying = ts.Int64;
            else if (constant is ulong) underlying = ts.UInt64;
            else return;
            string key = type.FullName;
            if (known.ContainsKey(key)) return;
            // Built like a compiled enum: public and sealed, deriving from System.Enum, with one
            // field named value__ of the underlying type.
            TypeDefinition enumeration = new TypeDefinition(type.Namespace, type.Name, TypeAttributes.Public | TypeAttributes.Sealed, enumBase);
            enumeration.Fields.Add(new FieldDefinition("value__", FieldAttributes.SpecialName | FieldAttributes.RTSpecialName | FieldAttributes.Public, underlying));
            known[key] = enumeration;
        }
    }
}
