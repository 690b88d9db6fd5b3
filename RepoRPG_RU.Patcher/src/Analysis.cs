/*
 * Follows a value, usually a string literal, forward through a method's IL to the instruction that
 * takes it off the stack, then decides whether that consumer shows the text, keeps it as it is, or
 * uses it as an identifier. Find replays each instruction's stack effect from just after the push,
 * and Final repeats Find through casts and calls whose result still carries the text. Classify
 * judges the consumer: hooked parameters first, then the Rules lists, then a built-in table of
 * framework and library members, following a stored local one level deep. IsProbe and ProbeMatters
 * pick out string searches for the literal, and the naming helpers build the "Type::Method" keys
 * that scope rules use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Cil = Mono.Cecil.Cil;

namespace RepoRPG_RU {

    /// <summary>The instruction that takes a value off the IL stack.</summary>
    internal struct Consumer {
        /// <summary>The instruction that pops the value.</summary>
        public Cil.Instruction Ins;
        /// <summary>How many items lay above ours on the stack when it does.</summary>
        public int FromTop;
        /// <summary>How many it takes.</summary>
        public int Pops;

        /// <summary>
        /// Newobj counts as a call because a constructor takes its arguments off the stack like any
        /// call, and its operand is the constructor's MethodReference.
        /// </summary>
        public bool IsCall {
            get {
                if (Ins == null) return false;
                Cil.Code c = Ins.OpCode.Code;
                return c == Cil.Code.Call || c == Cil.Code.Callvirt || c == Cil.Code.Newobj;
            }
        }

        /// <summary>The method it is handed to, when it is handed to one.</summary>
        public MethodReference Method { get { return IsCall ? Ins.Operand as MethodReference : null; } }

        /// <summary>Which parameter holds it: 0 for the first parameter as the caller wrote it, -1 for the
        /// receiver of an instance method, and -2 when it is not handed to a method at all.</summary>
        public int Param {
            get {
                MethodReference m = Method;
                if (m == null) return -2;
                // Example: a call to an instance method M(a, b) pops 3 (receiver, a, b). When the
                // value is a, only b lies above it, so FromTop is 1 and above = 3 - 1 - 1 = 1,
                // which the next line turns into 0. When the value is the receiver, FromTop is 2,
                // above is 0 and the result is -1.
                int above = Pops - 1 - FromTop;                    // parameters pushed after ours
                // Only a receiver that is pushed by the caller shifts the count: newobj creates
                // its own receiver, and with ExplicitThis the receiver already appears in
                // Parameters.
                if (m.HasThis && !m.ExplicitThis && Ins.OpCode.Code != Cil.Code.Newobj) return above - 1;
                return above;
            }
        }
    }

    /// <summary>A string search and the text it looks for.</summary>
    internal sealed class Probe {
        /// <summary>
        /// Must not be null, since Hits reads its Length before comparing.
        /// </summary>
        public string Text;
        public ProbeKind Kind;
        public bool IgnoreCase;
        public string Where;

        public bool Hits(string s) {
            // Null never hits, and a string shorter than Text cannot contain it, so both are
            // settled before any comparison.
            if (s == null || s.Length < Text.Length) return false;
            StringComparison c = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            switch (Kind) {
                case ProbeKind.Prefix: return s.StartsWith(Text, c);
                case ProbeKind.Suffix: return s.EndsWith(Text, c);
                default: return s.IndexOf(Text, c) >= 0;
            }
        }

        /// <summary>
        /// Two probes get the same key only when their kind, case mode ("i" or "c") and text all
        /// match.
        /// </summary>
        public string Key { get { return ((int)Kind) + (IgnoreCase ? "i" : "c") + Text; } }
        public override string ToString() {
            // Renders the probe in the form of the call it stands for, for example a prefix probe
            // for abc as StartsWith("abc"); Builder.Escape prepares the text to sit between the
            // quotes.
            return (Kind == ProbeKind.Prefix ? "StartsWith" : Kind == ProbeKind.Suffix ? "EndsWith" : "Contains")
                + "(\"" + Builder.Escape(Text) + "\")";
        }
    }

    internal static class Analysis {

        // ---- string comparison ----

        /// <summary>Is this a search for the literal inside another string?</summary>
        public static bool IsProbe(Consumer c, out ProbeKind kind, out bool ignoreCase) {
            // The out values are set before any check, and kind may already be changed when the
            // method returns false, so they mean something only on true.
            kind = ProbeKind.Inside;
            ignoreCase = false;
            MethodReference m = c.Method;
            // The literal must be the first argument as the caller wrote it: in s.StartsWith("x")
            // the literal has Param 0, but in "x".StartsWith(s) it is the receiver (-1) and is not
            // a probe.
            if (m == null || c.Param != 0 || m.Parameters.Count == 0) return false;
            // The first-parameter check leaves out the char overloads such as IndexOf(char), so
            // only string searches qualify.
            if (TypeName(m.DeclaringType) != "System.String" || m.Parameters[0].ParameterType.FullName != "System.String") return false;
            switch (m.Name) {
                case "StartsWith": kind = ProbeKind.Prefix; break;
                case "EndsWith":   kind = ProbeKind.Suffix; break;
                case "Contains":
                case "IndexOf":
                case "LastIndexOf":  kind = ProbeKind.Inside;  break;
                // For Replace the literal is the old value being searched for, so it is treated as
                // a search anywhere in the string.
                case "Replace":    kind = ProbeKind.Inside;  break;
                default: return false;
            }
            // Checked after the name, so a static string method with one of these names is also
            // rejected.
            if (!m.HasThis) return false;
            // Parameters after the first only change the case mode: an Int32 start index or a
            // second string, as in Replace, leaves it case-sensitive.
            for (int i = 1; i < m.Parameters.Count; i++) {
                string p = m.Parameters[i].ParameterType.FullName;
                if (p == "System.StringComparison" && i == m.Parameters.Count - 1) {
                    // A known comparison ignores case when it is odd; one that is not a constant is taken to.
                    int v;
                    // Previous is the instruction right before the call, which pushed the last
                    // argument; it is read only when it is a plain integer constant. For example
                    // Ordinal is 4 and stays case-sensitive, while OrdinalIgnoreCase is 5 and
                    // ignores case.
                    if (c.Ins != null && Constant(c.Ins.Previous, out v)) {
                        if ((v & 1) != 0) ignoreCase = true;
                    } else ignoreCase = true;
                }
                else if (p == "System.StringComparison" || p == "System.Boolean" || p == "System.Globalization.CultureInfo")
                    ignoreCase = true;
            }
            return true;
        }

        /// <summary>The constant an instruction pushes, known from the instruction alone.</summary>
        private static bool Constant(Cil.Instruction ins, out int value) {
            value = 0;
            if (ins == null) return false;
            // Only the ldc.i4 family is read; a value loaded from a local, a field or a call gives
            // false.
            switch (ins.OpCode.Code) {
                case Cil.Code.Ldc_I4_M1: value = -1; return true;
                case Cil.Code.Ldc_I4_0: value = 0; return true;
                case Cil.Code.Ldc_I4_1: value = 1; return true;
                case Cil.Code.Ldc_I4_2: value = 2; return true;
                case Cil.Code.Ldc_I4_3: value = 3; return true;
                case Cil.Code.Ldc_I4_4: value = 4; return true;
                case Cil.Code.Ldc_I4_5: value = 5; return true;
                case Cil.Code.Ldc_I4_6: value = 6; return true;
                case Cil.Code.Ldc_I4_7: value = 7; return true;
                case Cil.Code.Ldc_I4_8: value = 8; return true;
                // Cecil stores the ldc.i4.s operand as an sbyte, so it is unboxed as sbyte and
                // widened to int.
                case Cil.Code.Ldc_I4_S: value = (sbyte)ins.Operand; return true;
                case Cil.Code.Ldc_I4:   value = (int)ins.Operand;  return true;
                default: return false;
            }
        }

        /// <summary>Does this probe matter? The rules decide first; otherwise a probe without letters,
        /// a placeholder or a number searched for inside a string does not.</summary>
        public static bool ProbeMatters(Probe p, Rules rules) {
            // The ignore list is checked before the protect list, so text on both lists does not
            // matter.
            if (rules.ProbeIgnore.Contains(p.Text)) return false;
            if (rules.ProbeProtect.Contains(p.Text)) return true;
            // A placeholder such as "{0}".
            if (p.Text.Length >= 3 && p.Text[0] == '{' && p.Text[p.Text.Length - 1] == '}') return false;
            // Only ASCII letters count as letters. digits stays true only while every character is
            // an ASCII digit.
            bool letters = false, digits = true;
            // Example: "Level 2" has letters and matters; "---" and "  " have none and do not;
            // text written only in non-ASCII letters also counts as having none.
            foreach (char c in p.Text) {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) { letters = true; digits = false; }
                else if (c < '0' || c > '9') digits = false;
            }
            if (!letters) return false;                       // padding, separators
            if (p.Kind == ProbeKind.Inside && digits) return false;   // "-1", "+10"
            return true;
        }

        // ---- naming ----

        /// <summary>"Outer.Inner": nested types join with ".", compiler-generated ones are left out and
        /// generic arity is dropped.</summary>
        public static string TypeKey(TypeDefinition t) {
            // Walks outward from the type through its declaring types, so the names are collected
            // innermost first.
            var parts = new List<string>();
            for (TypeDefinition x = t; x != null; x = x.DeclaringType) {
                string n = x.Name;
                // A compiler-generated level such as a closure class is dropped, so
                // Outer/<>c/Inner becomes "Outer.Inner".
                if (n.Length > 0 && n[0] == '<') continue;
                int tick = n.IndexOf('`');
                // "List`1" becomes "List"; a tick at index 0 is left in place.
                if (tick > 0) n = n.Substring(0, tick);
                parts.Add(n);
            }
            // Only simple names are joined, so the namespace never appears in the key.
            parts.Reverse();
            return string.Join(".", parts.ToArray());
        }

        public static string MemberName(MethodDefinition m) {
            string n = m.Name;
            // A lambda or state machine carries the name of the method it was written in between angle
            // brackets, on itself or on a type it is nested in.
            string angled = Angle(n);
            // Example: a lambda named "<Start>b__3_0" gives "Start"; for MoveNext in a state
            // machine type "<Load>d__5", the method name has no brackets and the loop reads "Load"
            // from the type.
            if (angled == null) {
                for (TypeDefinition t = m.DeclaringType; t != null; t = t.DeclaringType) {
                    // Stops at the first enclosing type whose name does not start with '<', so
                    // only the compiler-generated chain is searched.
                    if (t.Name.Length <= 0 || t.Name[0] != '<') break;
                    string across = Angle(t.Name);
                    if (!string.IsNullOrEmpty(across)) { angled = across; break; }
                }
            }
            // Without a bracketed name anywhere, the method's own name is used.
            n = angled ?? m.Name;
            // An explicit interface implementation is qualified by its interface ("IDisposable.Dispose").
            if (n != ".ctor" && n != ".cctor") {
                // ".ctor" and ".cctor" are skipped because their leading dot would otherwise strip
                // them to "ctor" and "cctor". Example: "System.IDisposable.Dispose" becomes
                // "Dispose".
                int dot = n.LastIndexOf('.');
                if (dot >= 0 && dot + 1 < n.Length) n = n.Substring(dot + 1);
            }
            // Accessors are named after their property or event.
            if (n.StartsWith("get_", StringComparison.Ordinal) || n.StartsWith("set_", StringComparison.Ordinal)) n = n.Substring(4);
            else if (n.StartsWith("add_", StringComparison.Ordinal)) n = n.Substring(4);
            else if (n.StartsWith("remove_", StringComparison.Ordinal)) n = n.Substring(7);
            // The prefixes also apply to a name taken from brackets, so "<get_Title>b__0" ends up
            // as "Title".
            return n;
        }

        /// <summary>The name wrapped in angle brackets at the start of a compiler-generated name.</summary>
        private static string Angle(string n) {
            // Names shorter than 3 characters cannot hold '<', a name and '>'.
            if (n.Length < 3 || n[0] != '<') return null;
            int close = n.IndexOf('>');
            // close must be past index 1, so "<>c" gives null. Example: "<Start>b__3_0" has '>' at
            // 6 and gives the 5 characters "Start".
            return close > 1 ? n.Substring(1, close - 1) : null;
        }

        /// <summary>Type::Method, the key a scope rule names.</summary>
        public static string Scope(MethodDefinition m) {
            // Example: method Start of Inner nested in Outer gives "Outer.Inner::Start".
            return TypeKey(m.DeclaringType) + "::" + MemberName(m);
        }

        /// <summary>"System.String"; "" for no type.</summary>
        public static string TypeName(TypeReference t) {
            // GetElementType strips generic arguments, arrays and by-ref, so a generic instance of
            // List`1 gives "System.Collections.Generic.List`1"; the arity stays, which Builtin's
            // "Set`" test relies on, and nested-type slashes become dots.
            return t == null ? "" : t.GetElementType().FullName.Replace('/', '.');
        }

        // ---- the stack ----

        /// <summary>How many items an instruction pops and pushes. False for an opcode we cannot reason
        /// about, which ends the search.</summary>
        private static bool Effect(MethodDefinition owner, Cil.Instruction ins, out int pop, out int push) {
            Cil.OpCode op = ins.OpCode;
            pop = 0; push = 0;
            // Each Cecil stack behaviour maps to a count; any behaviour not listed returns false
            // and the search stops there.
            switch (op.StackBehaviourPop) {
                case StackBehaviour.Pop0: pop = 0; break;
                case StackBehaviour.Pop1: case StackBehaviour.Popi: case StackBehaviour.Popref: pop = 1; break;
                case StackBehaviour.Pop1_pop1: case StackBehaviour.Popi_pop1: case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8: case StackBehaviour.Popi_popr4: case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1: case StackBehaviour.Popref_popi: pop = 2; break;
                case StackBehaviour.Popi_popi_popi: case StackBehaviour.Popref_popi_popi: case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4: case StackBehaviour.Popref_popi_popr8: case StackBehaviour.Popref_popi_popref: pop = 3; break;
                // PopAll empties the whole stack, so no count of items above the value survives
                // it.
                case StackBehaviour.PopAll: return false;
                case StackBehaviour.Varpop:
                    // ret pops the return value only when the method being walked returns one.
                    if (op.Code == Cil.Code.Ret) pop = owner.ReturnType.FullName == "System.Void" ? 0 : 1;
                    else if (op.Code == Cil.Code.Calli) {
                        CallSite cs = ins.Operand as CallSite;
                        if (cs == null) return false;
                        // Example: calli to a static signature with 2 parameters pops 3.
                        pop = cs.Parameters.Count + 1 + (cs.HasThis && !cs.ExplicitThis ? 1 : 0);   // and the function pointer
                    }
                    else {
                        MethodReference call = ins.Operand as MethodReference;
                        if (call == null) return false;
                        // newobj does not pop a receiver because it creates one; a call or
                        // callvirt to an instance method pops one more than its parameter count.
                        pop = call.Parameters.Count + (call.HasThis && !call.ExplicitThis && op.Code != Cil.Code.Newobj ? 1 : 0);
                    }
                    break;
                default: return false;
            }
            // Each push behaviour that is handled pushes at most two items; Varpush is one item
            // unless the target returns void.
            switch (op.StackBehaviourPush) {
                case StackBehaviour.Push0: push = 0; break;
                case StackBehaviour.Push1: case StackBehaviour.Pushi: case StackBehaviour.Pushi8: case StackBehaviour.Pushr4:
                case StackBehaviour.Pushr8: case StackBehaviour.Pushref: push = 1; break;
                case StackBehaviour.Push1_push1: push = 2; break;
                case StackBehaviour.Varpush:
                    if (op.Code == Cil.Code.Calli) {
                        CallSite cs = ins.Operand as CallSite;
                        if (cs == null) return false;
                        push = cs.ReturnType.FullName == "System.Void" ? 0 : 1;
                    } else {
                        MethodReference call = ins.Operand as MethodReference;
                        if (call == null) return false;
                        push = call.ReturnType.FullName == "System.Void" ? 0 : 1;
                    }
                    break;
                // Any other push behaviour is not reasoned about, so the search gives up.
                default: return false;
            }
            return true;
        }

        /// <summary>The instruction that takes the value just pushed before <paramref name="start"/>,
        /// following unconditional branches.</summary>
        public static Consumer Find(MethodDefinition owner, Cil.Instruction start) {
            // A default Consumer with a null Ins means "no consumer found"; callers test Ins for
            // null.
            Consumer none = new Consumer();
            Cil.Instruction ins = start;
            // extra counts the items that lie above the value on the stack; start must be the
            // instruction right after the push, when the value is on top and extra is 0.
            int extra = 0;
            // The guard bounds the walk, so a backward branch that loops cannot run forever.
            for (int guard = 0; ins != null && guard < 4000; guard++) {
                Cil.Code op = ins.OpCode.Code;
                if (op == Cil.Code.Leave || op == Cil.Code.Leave_S || op == Cil.Code.Endfinally ||
                    op == Cil.Code.Endfilter || op == Cil.Code.Rethrow) return none;   // leaves the block
                int pop, push;
                // An opcode whose stack effect is unknown ends the search with no consumer.
                if (!Effect(owner, ins, out pop, out push)) return none;
                // The first instruction that pops more than extra reaches the value. Example:
                // ldstr "a"; ldc.i4.0; call M(string, int). From ldc.i4.0, extra becomes 1; the
                // call pops 2 > 1, so FromTop is 1, Pops is 2 and Param comes out as 0.
                if (extra < pop) return new Consumer { Ins = ins, FromTop = extra, Pops = pop };
                // An instruction that does not reach the value only changes how much lies above
                // it.
                extra += push - pop;
                // This runs after the pop test, so a ret or throw that takes the value is still
                // returned as its consumer; otherwise the path ends there.
                if (op == Cil.Code.Ret || op == Cil.Code.Throw) return none;
                // Only unconditional branches are followed; a conditional branch or switch falls
                // through to Next, so just the fall-through path is walked.
                if (ins.OpCode.FlowControl == Cil.FlowControl.Branch)
                    ins = ins.Operand as Cil.Instruction;
                else
                    ins = ins.Next;
            }
            return none;
        }

        /// <summary>Find, through what hands the value along: casts and calls that return text built
        /// from it.</summary>
        public static Consumer Final(MethodDefinition owner, Cil.Instruction afterValue, Rules rules) {
            // afterValue must be the instruction right after the push, as Find requires.
            Consumer c = Find(owner, afterValue);
            // At most 12 hand-offs are followed; the loop stops at the first consumer that is not
            // a cast or a pass-through call.
            for (int round = 0; round < 12 && c.Ins != null; round++) {
                Cil.Code code = c.Ins.OpCode.Code;
                // A cast leaves the same object on the stack, so the search resumes after it.
                if (code == Cil.Code.Castclass || code == Cil.Code.Isinst) { c = Find(owner, c.Ins.Next); continue; }
                // newobj and every other consumer end the chain here.
                if (code != Cil.Code.Call && code != Cil.Code.Callvirt) break;
                MethodReference m = c.Method;
                if (m == null || m.ReturnType.FullName == "System.Void") break;
                // Example: ldstr "Hi"; call String.Concat(string, string); callvirt set_text.
                // Concat passes the text through, so the result is set_text's consumer.
                if (!IsThrough(m, c.Param, rules)) break;
                c = Find(owner, c.Ins.Next);
            }
            return c;
        }

        private static bool IsThrough(MethodReference m, int param, Rules rules) {
            string dt = TypeName(m.DeclaringType), n = m.Name;
            // Concat, Format and Join carry the text whichever argument it is; the other string
            // methods carry it only when it is the receiver, so "abc".ToUpper() passes it on, but
            // s.Replace("abc", x) does not.
            if (dt == "System.String") {
                switch (n) {
                    case "Concat": case "Format": case "Join": return true;
                    case "ToUpper": case "ToUpperInvariant": case "ToLower": case "ToLowerInvariant":
                    case "Trim": case "TrimStart": case "TrimEnd": case "PadLeft": case "PadRight":
                    case "Substring": case "Insert": case "Remove": case "Replace": case "ToString": case "Normalize":
                        return param == -1;
                    default: return false;
                }
            }
            // Only then do the Through rules get a say, so they cannot override the string rules
            // above.
            if (dt == "System.Object" && n == "ToString") return param == -1;
            for (int i = 0; i < rules.Through.Count; i++)
                if (Match(rules.Through[i], m, dt, n, param)) return true;
            return false;
        }

        public static bool Match(CallRule rule, MethodReference m, string dt, string name, int param) {
            // A null Args accepts any parameter position, including -1 for the receiver.
            if (rule.Args != null && Array.IndexOf(rule.Args, param) < 0) return false;
            if (!Rules.Glob(rule.Method, name)) return false;
            // An external rule matches the type name by glob alone, whether or not the type is
            // defined in the module.
            if (rule.External) return Rules.Glob(rule.Type, dt);
            TypeDefinition td = m.DeclaringType.GetElementType() as TypeDefinition;   // only types defined in this module
            // A rule that is not external never matches a method on a type from another assembly.
            if (td == null) return false;
            return TypeMatches(rule.Type, dt);
        }

        /// <summary>A type pattern against a full name. A pattern without a star also matches a name
        /// that ends with it after a dot.</summary>
        public static bool TypeMatches(string pattern, string fullName) {
            // A bare "*" matches any full name without calling Glob.
            if (pattern == "*") return true;
            if (Rules.Glob(pattern, fullName)) return true;
            // Example: pattern "Inner" matches "Game.Outer.Inner", but not "Game.MyInner", because
            // the character before the match must be a dot.
            if (pattern.IndexOf('*') < 0) return fullName.Length > pattern.Length
                && fullName.EndsWith(pattern, StringComparison.Ordinal)
                && fullName[fullName.Length - pattern.Length - 1] == '.';
            // A pattern with a star that fails as written is tried once more with "*." in front,
            // so it can match after any namespace.
            return Rules.Glob("*." + pattern, fullName);
        }

        // ---- what a receiving method does with what it is given ----

        /// <summary>What the consumer does with the value: shows it, keeps it as it is, or uses it as an
        /// identifier. Unknown when it cannot be told.</summary>
        public static Use Classify(MethodDefinition owner, Consumer c, Rules rules,
                                   Dictionary<MethodDefinition, HashSet<int>> hooked, int depth, out string why) {
            // why names the member that decided Keep or Id, or the local chain that led there; it
            // stays null otherwise.
            why = null;
            if (c.Ins == null) return Use.Unknown;
            Cil.OpCode op = c.Ins.OpCode;
            Cil.Code code = op.Code;

            // Stored in a local: every load of that local decides.
            int local = LocalIndex(c.Ins, true);
            // Only a store into a local is followed; a store into a field, an array or an argument
            // stays Unknown.
            if (local >= 0) {
                // Locals are followed one level deep, so a value copied from one local into
                // another stays Unknown.
                if (depth > 0) return Use.Unknown;
                bool seen = false, allDisplay = true;
                string keep = null;
                // Every load of the same local slot anywhere in the body is judged, whatever the
                // control flow between store and load.
                foreach (Cil.Instruction si in owner.Body.Instructions) {
                    if (LocalIndex(si, false) != local) continue;
                    seen = true;
                    string li;
                    Use u = Classify(owner, Final(owner, si.Next, rules), rules, hooked, depth + 1, out li);
                    // Any load that uses the value as an identifier decides at once, so Id
                    // outranks Keep, which outranks Display.
                    if (u == Use.Id) { why = "local -> " + li; return Use.Id; }
                    // Only the first Keep is recorded for why.
                    if (u == Use.Keep && keep == null) keep = li;
                    if (u != Use.Display) allDisplay = false;
                }
                if (keep != null) { why = "local -> " + keep; return Use.Keep; }
                // A local that is never loaded gives Unknown, as does any mix of Display and
                // Unknown.
                return seen && allDisplay ? Use.Display : Use.Unknown;
            }

            if (c.IsCall) {
                // Hooked parameters first, then the rules, then what is known of the framework.
                MethodReference m = c.Method;
                if (m == null) return Use.Unknown;
                string dt = TypeName(m.DeclaringType), name = m.Name;
                int param = c.Param;
                
                // GetElementMethod strips generic arguments so the lookup finds the definition; a
                // method from another assembly is not a MethodDefinition and skips this step.
                MethodDefinition em = m.GetElementMethod() as MethodDefinition;
                if (em != null && hooked != null) {
                    HashSet<int> idx;
                    // The dictionary maps a method to the parameter positions that are hooked; a
                    // hooked position means the text is shown.
                    if (hooked.TryGetValue(em, out idx) && idx.Contains(param)) return Use.Display;
                }

                // The rule lists are tried in the order Display, Keep, Veto, so a Display rule
                // wins over a Veto rule for the same call.
                for (int i = 0; i < rules.Display.Count; i++)
                    if (Match(rules.Display[i], m, dt, name, param)) return Use.Display;
                for (int i = 0; i < rules.Keep.Count; i++)
                    if (Match(rules.Keep[i], m, dt, name, param)) { why = dt + "::" + name; return Use.Keep; }
                for (int i = 0; i < rules.Veto.Count; i++)
                    if (Match(rules.Veto[i], m, dt, name, param)) { why = dt + "::" + name; return Use.Id; }
                // Only when no hook or rule matched do the built-in tables decide.
                Use first = Builtin(m, dt, name, param, code);
                if (first == Use.Id || first == Use.Keep) why = dt + "::" + name;
                return first;
            }
            return Use.Unknown;
        }

        /// <summary>The local an instruction stores into (store) or loads from (!store); -1 for anything else.</summary>
        private static int LocalIndex(Cil.Instruction ins, bool store) {
            // The short forms carry their index in the opcode; the long and .s forms carry a
            // VariableDefinition operand.
            switch (ins.OpCode.Code) {
                case Cil.Code.Stloc_0: return store ? 0 : -1;
                case Cil.Code.Stloc_1: return store ? 1 : -1;
                case Cil.Code.Stloc_2: return store ? 2 : -1;
                case Cil.Code.Stloc_3: return store ? 3 : -1;
                case Cil.Code.Stloc: case Cil.Code.Stloc_S: return store ? Index(ins.Operand) : -1;
                case Cil.Code.Ldloc_0: return store ? -1 : 0;
                case Cil.Code.Ldloc_1: return store ? -1 : 1;
                case Cil.Code.Ldloc_2: return store ? -1 : 2;
                case Cil.Code.Ldloc_3: return store ? -1 : 3;
                case Cil.Code.Ldloc: case Cil.Code.Ldloc_S: return store ? -1 : Index(ins.Operand);
                default: return -1;
            }
        }

        private static int Index(object operand) {
            // Any other operand gives -1, which never equals a local stored with a known index.
            VariableDefinition v = operand as VariableDefinition;
            return v != null ? v.Index : -1;
        }

        /// <summary>What a known framework method does with a parameter. Anything not known stays
        /// Unknown and the literal is left alone.</summary>
        private static Use Builtin(MethodReference m, string dt, string name, int param, Cil.Code code) {
            // Comparisons and searches are identifiers: the literal must match some other string
            // exactly.
            if (dt == "System.String") {
                switch (name) {
                    case "op_Equality": case "op_Inequality": case "Equals":
                    case "StartsWith": case "EndsWith":
                    case "Contains": case "IndexOf": case "LastIndexOf": case "IndexOfAny":
                    case "Compare": case "CompareOrdinal": case "CompareTo":
                    case "Split":
                    case "IsNullOrEmpty": case "IsNullOrWhiteSpace": case "Intern":
                        return Use.Id;
                    // For Replace, the old value being searched for is an identifier; the new
                    // value is not judged.
                    case "Replace": return param == 0 ? Use.Id : Use.Unknown;
                    case "Trim": case "TrimStart": case "TrimEnd":
                        // As the receiver, trimmed text is not judged; as an argument it is the
                        // set of characters to trim.
                        return param < 0 ? Use.Unknown : Use.Id;
                    default: return Use.Unknown;
                }
            }
            // Collection lookups and keys are identifiers.
            if (dt.StartsWith("System.Collections.", StringComparison.Ordinal)) {
                // Checked before the general "System." branch, so collection types never reach it.
                switch (name) {
                    case "ContainsKey": case "TryGetValue": case "get_Item":
                    case "Contains": case "IndexOf": case "LastIndexOf":
                    case "Remove": case "TryRemove": case "GetValueOrDefault": case "ContainsValue":
                        return Use.Id;
                    // Adding to keyed collections, setting an item and constructing one are judged
                    // by position.
                    case "set_Item": case "Add": case "TryAdd": case ".ctor":
                        // These names are matched anywhere in the type name, generic arity
                        // included.
                        if (dt.IndexOf("Dictionary", StringComparison.Ordinal) >= 0
                         || dt.IndexOf("SortedList", StringComparison.Ordinal) >= 0
                         || dt.IndexOf("Hashtable", StringComparison.Ordinal) >= 0
                         || dt.IndexOf("KeyValuePair", StringComparison.Ordinal) >= 0)
                            return param == 0 ? Use.Id : Use.Unknown;   // param 0 is the key
                        // A set keeps whole values as keys, so any argument is an identifier;
                        // TypeName keeps the arity, which is why "Set`" matches HashSet`1.
                        if (dt.IndexOf("Set`", StringComparison.Ordinal) >= 0)
                            return Use.Id;
                        return Use.Unknown;
                    default: return Use.Unknown;
                }
            }
            // String and collection types were handled above, so this covers the rest of the
            // System namespace.
            if (dt.StartsWith("System.", StringComparison.Ordinal)) {
                // Any constructor of a System type whose name ends in "Exception" keeps its text.
                if (code == Cil.Code.Newobj && dt.EndsWith("Exception", StringComparison.Ordinal)) return Use.Keep;
                switch (dt) {
                    case "System.Array": case "System.Linq.Enumerable":
                        if (name == "IndexOf" || name == "LastIndexOf" || name == "Contains" || name == "BinarySearch")
                            return Use.Id;
                        return Use.Unknown;
                    case "System.Console":
                        return Use.Keep;
                    case "System.Enum": case "System.Type": case "System.Activator": case "System.Convert":
                    case "System.Environment": case "System.Guid": case "System.Version": case "System.Uri":
                    case "System.AppDomain": case "System.Text.Encoding": case "System.StringComparer":
                    case "System.Int16": case "System.Int32": case "System.Int64":
                    case "System.UInt16": case "System.UInt32": case "System.UInt64":
                    case "System.Byte": case "System.SByte": case "System.Single": case "System.Double":
                    case "System.Decimal": case "System.Boolean": case "System.Char": case "System.DateTime":
                    case "System.TimeSpan": case "System.Math":
                        return Use.Id;
                    // Only the searched-for old value of StringBuilder.Replace is an identifier.
                    case "System.Text.StringBuilder": return name == "Replace" && param == 0 ? Use.Id : Use.Unknown;
                    default:
                        // The prefixes are tried in order, so Diagnostics keeps text while the
                        // listed namespaces treat it as an identifier.
                        if (dt.StartsWith("System.Diagnostics.", StringComparison.Ordinal)) return Use.Keep;
                        if (dt.StartsWith("System.Reflection.", StringComparison.Ordinal)
                         || dt.StartsWith("System.IO.", StringComparison.Ordinal)
                         || dt.StartsWith("System.Text.RegularExpressions.", StringComparison.Ordinal)
                         || dt.StartsWith("System.Net.", StringComparison.Ordinal)
                         || dt.StartsWith("System.Threading.", StringComparison.Ordinal)
                         || dt.StartsWith("System.Globalization.", StringComparison.Ordinal)
                         || dt.StartsWith("System.Runtime.", StringComparison.Ordinal)
                         || dt.StartsWith("System.Security.", StringComparison.Ordinal)
                         || dt.StartsWith("System.Xml.", StringComparison.Ordinal)) return Use.Id;
                        return Use.Unknown;
                }
            }

            // The configuration namespace is tested before the other BepInEx prefixes, because the
            // general "BepInEx." test would otherwise claim it.
            if (dt.StartsWith("BepInEx.Configuration.", StringComparison.Ordinal)) {
                // Bind's string description is shown; section and key are identifiers.
                if (name == "Bind") return m.Parameters.Count == 4 && param == 3
                    && m.Parameters[3].ParameterType.FullName == "System.String" ? Use.Display : Use.Id;
                // A ConfigDescription's first constructor argument is its shown description; every
                // other argument is an identifier.
                if (dt == "BepInEx.Configuration.ConfigDescription" && name == ".ctor") return param == 0 ? Use.Display : Use.Id;
                return Use.Id;
            }
            // Logging must come before the general BepInEx test, which would make log text an
            // identifier.
            if (dt.StartsWith("BepInEx.Logging.", StringComparison.Ordinal)) return Use.Keep;
            // Any other BepInEx member, and any member of the libraries that follow, takes the
            // text as an identifier.
            if (dt.StartsWith("BepInEx.", StringComparison.Ordinal)) return Use.Id;
            if (dt.StartsWith("HarmonyLib.", StringComparison.Ordinal) || dt.StartsWith("MonoMod.", StringComparison.Ordinal)
                || dt.StartsWith("Mono.", StringComparison.Ordinal) || dt.StartsWith("Photon.", StringComparison.Ordinal)
                || dt.StartsWith("ExitGames.", StringComparison.Ordinal) || dt.StartsWith("Steamworks.", StringComparison.Ordinal))
                return Use.Id;
            // Within Unity, text display is tested first, then logging, then the clipboard; any
            // other member is an identifier.
            if (dt.StartsWith("UnityEngine.", StringComparison.Ordinal)) {
                if (IsUnityText(dt, name)) return Use.Display;
                if (dt == "UnityEngine.Debug" || dt == "UnityEngine.Logger") return Use.Keep;
                // Text copied to the clipboard stays as it is.
                if (dt == "UnityEngine.GUIUtility" && name == "set_systemCopyBuffer") return Use.Keep;
                return Use.Id;
            }
            // Only set_text and SetText show text; any other TMPro member is an identifier.
            if (dt.StartsWith("TMPro.", StringComparison.Ordinal)) {
                return name == "set_text" || name == "SetText" ? Use.Display : Use.Id;
            }

            // Types outside all the namespaces above, including the game's own, stay Unknown
            // unless a rule or hook has already decided.
            return Use.Unknown;
        }

        /// <summary>The Unity members that show text.</summary>
        private static bool IsUnityText(string dt, string name) {
            switch (dt) {
                // Every member of GUI and GUILayout counts as showing text, whatever the
                // parameter.
                case "UnityEngine.GUI": case "UnityEngine.GUILayout": return true;
                case "UnityEngine.GUIContent": return name == ".ctor" || name == "set_text" || name == "set_tooltip";
                case "UnityEngine.TextMesh": case "UnityEngine.UI.Text": return name == "set_text";
                default: return false;
            }
        }

        /// <summary>What a path, a name or an id looks like: up to 40 characters of letters, digits and
        /// a few separators, with at least one letter.</summary>
        public static bool IsTokenLike(string s) {
            // Example: "ui/menu_main" is token-like; "Hello world" is not because of the space;
            // "123" is not because it has no letter; any text over 40 characters is not.
            if (s.Length == 0 || s.Length > 40) return false;
            bool letter = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) letter = true;
                else if ((c < '0' || c > '9') && c != '_' && c != '.' && c != '-' && c != '+' && c != '/'
                         && c != ':' && c != '#' && c != '%') return false;
            }
            // Only ASCII letters count, so text made only of digits and separators is rejected
            // here.
            return letter;
        }

        // ---- description ----

        /// <summary>A consumer for the notes: Type::Method#parameter, or the opcode's name.</summary>
        public static string Describe(Consumer c) {
            // Examples: "System.String::Concat#0" for a call, an opcode name such as "stsfld" for
            // anything else, "?" when there is no consumer.
            if (c.Ins == null) return "?";
            MethodReference m = c.Method;
            // The parameter index follows Param, so -1 marks the receiver.
            return m != null ? TypeName(m.DeclaringType) + "::" + m.Name + "#" + c.Param : c.Ins.OpCode.Name;
        }
    }
}
