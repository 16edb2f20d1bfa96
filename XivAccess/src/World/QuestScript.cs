/*
 * Loads a compiled Lua 5.1 chunk and evaluates single functions from it without a Lua runtime.
 * Parse walks the bytes with ChunkReader, which builds a tree of Prototype objects and runs Verify
 * on each one as it is read. Resolve then requires a main function that only creates and calls its
 * loaders. It scans each loader for the fields stored into one global class table, and scans every
 * function the loaders create for table writes at run time. Keys stored exactly once with a
 * closure and never written at run time become runnable; every other key gets a reason. Run hands
 * a resolved prototype to Evaluation, which interprets a forward-branching subset of opcodes and
 * asks the host for field values and calls; anything outside that subset ends in a Stop exception
 * that Run turns into an outcome and detail.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace XivAccess.World
{
    /// <summary>
    /// A quest script, a Lua 5.1 chunk, reduced to what is decided from its bytes. The chunk's loaders store functions
    /// into one global class table. This type resolves those functions and runs one of them against a host that
    /// supplies <c>self</c>'s values. Anything it cannot decide exactly stops the run as unsupported.
    /// </summary>
    internal sealed class QuestScript
    {
        /// <summary>
        /// Upper bound on the instructions Execute runs for one call; reaching it stops the run as
        /// unsupported.
        /// </summary>
        private const int MaxSteps = 100000;
        /// <summary>
        /// Deepest prototype nesting ChunkReader.Function accepts; the main function is depth 0, so
        /// up to 101 levels are allowed in all.
        /// </summary>
        private const int MaxDepth = 100;

        /// <summary>
        /// The fixed chunk header that Parse compares byte for byte. Its length is also the base
        /// offset ChunkReader adds when it reports file positions.
        /// </summary>
        private static ReadOnlySpan<byte> Header => [0x1b, 0x4c, 0x75, 0x61, 0x51, 0x00, 0x01, 0x04, 0x04, 0x04, 0x08, 0x00];

        /// <summary>The number of Lua 5.1 opcodes.</summary>
        private const int OpCount = 38;

        /// <summary>How an operand is checked: <c>N</c> unused, <c>U</c> any value, <c>R</c> a register, <c>K</c> a
        /// register or a constant index.</summary>
        private enum ArgMode : byte
        {
            N,
            U,
            R,
            K
        }

        /// <summary>
        /// Instruction layouts: ABC has three fields, ABx replaces B and C with one unsigned 18-bit
        /// Bx, and AsBx reads that same field as a signed offset through SignedBx.
        /// </summary>
        private enum Format : byte
        {
            ABC,
            ABx,
            AsBx
        }

        /// <summary>
        /// Opcodes in numbering order. An instruction's low six bits are cast straight to this
        /// enum, and Branches matches on ranges such as Jmp through TestSet, so the members keep
        /// this order.
        /// </summary>
        private enum Op : byte
        {
            Move,
            LoadK,
            LoadBool,
            LoadNil,
            GetUpval,
            GetGlobal,
            GetTable,
            SetGlobal,
            SetUpval,
            SetTable,
            NewTable,
            Self,
            Add,
            Sub,
            Mul,
            Div,
            Mod,
            Pow,
            Unm,
            Not,
            Len,
            Concat,
            Jmp,
            Eq,
            Lt,
            Le,
            Test,
            TestSet,
            Call,
            TailCall,
            Return,
            ForLoop,
            ForPrep,
            TForLoop,
            SetList,
            Close,
            Closure,
            VarArg
        }

        /// <summary>
        /// Operand rules indexed by opcode number in Op order: the mode of B, the mode of C, the
        /// layout, and whether the instruction is a test that must be followed by a JMP. Verify
        /// reads it; for the ABx and AsBx layouts only the B entry is consulted.
        /// </summary>
        private static readonly (ArgMode B, ArgMode C, Format Layout, bool Test)[] Modes =
        [
            (ArgMode.R, ArgMode.N, Format.ABC, false),
            (ArgMode.K, ArgMode.N, Format.ABx, false),
            (ArgMode.U, ArgMode.U, Format.ABC, false),
            (ArgMode.R, ArgMode.N, Format.ABC, false),
            (ArgMode.U, ArgMode.N, Format.ABC, false),
            (ArgMode.K, ArgMode.N, Format.ABx, false),
            (ArgMode.R, ArgMode.K, Format.ABC, false),
            (ArgMode.K, ArgMode.N, Format.ABx, false),
            (ArgMode.U, ArgMode.N, Format.ABC, false),
            (ArgMode.K, ArgMode.K, Format.ABC, false),
            (ArgMode.U, ArgMode.U, Format.ABC, false),
            (ArgMode.R, ArgMode.K, Format.ABC, false),
            (ArgMode.K, ArgMode.K, Format.ABC, false),
            (ArgMode.K, ArgMode.K, Format.ABC, false),
            (ArgMode.K, ArgMode.K, Format.ABC, false),
            (ArgMode.K, ArgMode.K, Format.ABC, false),
            (ArgMode.K, ArgMode.K, Format.ABC, false),
            (ArgMode.K, ArgMode.K, Format.ABC, false),
            (ArgMode.R, ArgMode.N, Format.ABC, false),
            (ArgMode.R, ArgMode.N, Format.ABC, false),
            (ArgMode.R, ArgMode.N, Format.ABC, false),
            (ArgMode.R, ArgMode.R, Format.ABC, false),
            (ArgMode.R, ArgMode.N, Format.AsBx, false),
            (ArgMode.K, ArgMode.K, Format.ABC, true),
            (ArgMode.K, ArgMode.K, Format.ABC, true),
            (ArgMode.K, ArgMode.K, Format.ABC, true),
            (ArgMode.R, ArgMode.U, Format.ABC, true),
            (ArgMode.R, ArgMode.U, Format.ABC, true),
            (ArgMode.U, ArgMode.U, Format.ABC, false),
            (ArgMode.U, ArgMode.U, Format.ABC, false),
            (ArgMode.U, ArgMode.N, Format.ABC, false),
            (ArgMode.R, ArgMode.N, Format.AsBx, false),
            (ArgMode.R, ArgMode.N, Format.AsBx, false),
            (ArgMode.N, ArgMode.U, Format.ABC, true),
            (ArgMode.U, ArgMode.U, Format.ABC, false),
            (ArgMode.N, ArgMode.N, Format.ABC, false),
            (ArgMode.U, ArgMode.N, Format.ABx, false),
            (ArgMode.U, ArgMode.N, Format.ABC, false)
        ];

        /// <summary>
        /// Class-table fields that resolve to exactly one closure; Has, ParameterCount and Run look
        /// functions up here.
        /// </summary>
        private readonly Dictionary<string, Prototype> functions;
        /// <summary>
        /// For each field that does not resolve, the reason Run reports when asked to run it.
        /// </summary>
        private readonly Dictionary<string, string> undefined;
        /// <summary>
        /// Every field a loader stores into the class table, plus every string key written into a
        /// table that was not freshly built at run time. Evaluation.Index stops the run when self
        /// is read through one of these names, instead of taking the host's value.
        /// </summary>
        private readonly HashSet<string> classFields;

        /// <summary>
        /// Private, so the only instances are the ones Resolve builds after all its checks pass.
        /// </summary>
        private QuestScript(string className, Dictionary<string, Prototype> functions, Dictionary<string, string> undefined,
            HashSet<string> classFields)
        {
            ClassName = className;
            this.functions = functions;
            this.undefined = undefined;
            this.classFields = classFields;
        }

        /// <summary>
        /// The global name the loaders read as the class table, as found by ScanLoader.
        /// </summary>
        public string ClassName { get; }

        /// <summary>
        /// Reading, verifying and resolving report problems as FormatException, which is caught
        /// here. On failure the method returns null and failure holds the message; on success
        /// failure is the empty string.
        /// </summary>
        public static QuestScript? Parse(ReadOnlySpan<byte> luab, out string failure)
        {
            failure = string.Empty;
            try
            {
                // Rejects chunks that are shorter than the header or differ in any header byte,
                // before any other parsing.
                if (luab.Length < Header.Length || !luab[..Header.Length].SequenceEqual(Header))
                    throw new FormatException("the header is not Lua 5.1 with 4-byte int, size_t and instruction "
                                              + "and an 8-byte floating number");

                // The reader sees only the bytes after the header but is told their file offset,
                // so its messages give positions in the whole file.
                var reader = new ChunkReader(luab[Header.Length..], Header.Length);
                var main = reader.Function(0);
                // Bytes left over after the main function reject the chunk, so a file that is only
                // partly read never resolves.
                if (!reader.AtEnd)
                    throw new FormatException($"{reader.Remaining} bytes follow the main function");

                return Resolve(main);
            }
            catch (FormatException e)
            {
                failure = e.Message;
                return null;
            }
        }

        /// <summary>Whether the class table resolves <paramref name="function"/> to exactly one function.</summary>
        public bool Has(string function) => functions.ContainsKey(function);

        /// <summary>The number of parameters the function declares, or <c>-1</c> when it is not resolved.</summary>
        public int ParameterCount(string function) => functions.TryGetValue(function, out var f) ? f.NumParams : -1;

        /// <summary>Runs <paramref name="function"/> with <paramref name="self"/>, <paramref name="player"/> and
        /// <paramref name="rest"/> as its arguments, asking <paramref name="host"/> for host values.</summary>
        public (ScriptOutcome Outcome, string Detail) Run(string function, IQuestScriptHost host, LuaValue self,
            LuaValue player, ReadOnlySpan<LuaValue> rest)
        {
            // An unknown name gets the reason Resolve recorded for it, or a generic message when
            // the class table never stores that name.
            if (!functions.TryGetValue(function, out var f))
                return (ScriptOutcome.Unsupported,
                    undefined.TryGetValue(function, out var reason) ? $"{function}: {reason}" : $"the script does not define {function}");

            // Evaluation has no upvalue or vararg support, so such functions stop here before any
            // instruction runs; any nonzero vararg flag byte counts.
            if (f.Nups != 0 || f.IsVararg != 0)
                return (ScriptOutcome.Unsupported, $"{function} has upvalues or varargs");

            // Arguments are laid out as self, player, then rest. Execute copies only as many as
            // the function declares; for example, a two-parameter function given three extra
            // values sees only self and player.
            var arguments = new LuaValue[2 + rest.Length];
            arguments[0] = self;
            arguments[1] = player;
            rest.CopyTo(arguments.AsSpan(2));

            try
            {
                // A fresh Evaluation per run, so register and pc state never carry over from one
                // run to the next.
                var evaluation = new Evaluation(this, f, host, self);
                var result = evaluation.Execute(arguments);
                // The first returned value decides the outcome: true is Ready, false is Declined,
                // and an empty return or any non-boolean value is NotBoolean. The detail shows
                // that value.
                if (result.Count == 0) return (ScriptOutcome.NotBoolean, "returned no value");
                return result[0].TryBoolean(out var b)
                    ? (b ? ScriptOutcome.Ready : ScriptOutcome.Declined, $"returned {result[0]}")
                    : (ScriptOutcome.NotBoolean, $"returned {result[0]}");
            }
            catch (Stop stop)
            {
                // Stop is the only exception caught here; it carries Unsupported or RuntimeError
                // from Evaluation, with a message naming the pc and opcode.
                return (stop.Outcome, stop.Message);
            }
        }

        /// <summary>
        /// Throws on invalid bytes instead of substituting characters, so ChunkReader.Decode can
        /// detect a malformed string constant and store null for it.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>Globals through which a function can write tables this type cannot see.</summary>
        private static readonly HashSet<string> OpaqueGlobals = new(StringComparer.Ordinal)
        {
            "rawset", "setmetatable", "debug", "setfenv", "getfenv", "loadstring", "load", "dofile", "require", "module"
        };

        /// <summary>
        /// Checks that the main function only runs its loaders, then decides which class-table
        /// fields are functions. For n children the main code is CLOSURE i into some register, then
        /// a CALL of that register with B = 1 and C = 1 (no arguments, no results), repeated for
        /// each child in order, and a final RETURN R0 1. For example, two loaders give five words:
        /// CLOSURE 0, CALL, CLOSURE 1, CALL, RETURN.
        /// </summary>
        private static QuestScript Resolve(Prototype main)
        {
            var code = main.Code;
            // The length check comes first so the indexing below stays in range. With no children
            // it demands a single RETURN, which the empty-loader check then rejects.
            if (code.Length != 2 * main.Children.Length + 1)
                throw new FormatException("the main function is not one CLOSURE and CALL per child, then RETURN");

            for (var i = 0; i < main.Children.Length; i++)
            {
                var closure = code[2 * i];
                var call = code[2 * i + 1];
                // Loaders must have no upvalues, so the word after each CLOSURE is its CALL and
                // not an upvalue connector.
                if (Opcode(closure) != (int)Op.Closure || ArgBx(closure) != i || main.Children[i].Nups != 0
                    || Opcode(call) != (int)Op.Call || ArgA(call) != ArgA(closure) || ArgB(call) != 1 || ArgC(call) != 1)
                    throw new FormatException($"the main function does not create and call loader {i} with no arguments or results");
            }

            var ret = code[^1];
            if (Opcode(ret) != (int)Op.Return || ArgA(ret) != 0 || ArgB(ret) != 1)
                throw new FormatException("the main function does not end with RETURN R0 1");

            // A chunk whose main function only returns passes the checks above but has nothing to
            // resolve.
            if (main.Children.Length == 0) throw new FormatException("the chunk has no loader");

            // All loaders must name the same class table; ScanLoader throws when it sees a second
            // name.
            string? className = null;
            // Per field name, one entry for each store the loaders make: the stored closure's
            // prototype, or null when the stored value is not a closure.
            var stores = new Dictionary<string, List<Prototype?>>(StringComparer.Ordinal);
            foreach (var loader in main.Children) ScanLoader(loader, ref className, stores);
            if (className == null) throw new FormatException("no loader reads a class table");

            // String keys that any function the loaders create, or any function nested in one of
            // those, writes into a table it did not just build itself.
            var runtimeKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var loader in main.Children)
                foreach (var candidate in loader.Children)
                    ScanRuntime(candidate, runtimeKeys);

            var resolved = new Dictionary<string, Prototype>(StringComparer.Ordinal);
            var undefined = new Dictionary<string, string>(StringComparer.Ordinal);
            // Starts from the runtime keys and gains each stored key below, giving Index the full
            // set of names the script itself writes.
            var classFields = new HashSet<string>(runtimeKeys, StringComparer.Ordinal);
            foreach (var (key, candidates) in stores)
            {
                classFields.Add(key);
                // Reasons are checked in order. A field stored more than once is refused whatever
                // the values, and one also written at run time is refused next. Only after that
                // does a single closure resolve. For example, a field stored twice with the same
                // closure still lands in undefined with a count of 2.
                if (candidates.Count != 1)
                {
                    undefined[key] = $"the class table's {key} is stored {candidates.Count} times";
                }
                else if (runtimeKeys.Contains(key))
                {
                    undefined[key] = $"a function in the script writes a table's {key} at run time";
                }
                else if (candidates[0] is { } candidate)
                {
                    resolved[key] = candidate;
                }
                else
                {
                    undefined[key] = $"the class table's {key} is not a function";
                }
            }

            // Runtime keys the loaders never store get a reason too; TryAdd keeps any reason
            // already set above.
            foreach (var key in runtimeKeys) undefined.TryAdd(key, $"a function in the script writes a table's {key} at run time");

            return new QuestScript(className, resolved, undefined, classFields);
        }

        /// <summary>
        /// The opcodes a loader may contain; any other makes ScanLoader throw. No branch opcode is
        /// listed, so a loader's code runs straight through and its register tracking needs no
        /// control flow.
        /// </summary>
        private static bool LoaderOp(Op op) => op switch
        {
            Op.LoadK or Op.GetGlobal or Op.GetTable or Op.SetTable or Op.NewTable or Op.Call or Op.Return
                or Op.SetList or Op.Closure => true,
            _ => false
        };

        /// <summary>One loader: reads its global class table and <c>print</c>, loads constants and closures into its
        /// registers, and stores each closure into one field of the class table. Any other instruction is refused.</summary>
        private static void ScanLoader(Prototype loader, ref string? className, Dictionary<string, List<Prototype?>> stores)
        {
            // A loader with upvalues is refused, as Resolve also requires.
            if (loader.Nups != 0) throw new FormatException("a loader has upvalues");

            var code = loader.Code;
            // What each register holds: 'p' print, 'c' the class table, 'k' the constant at Value,
            // 'f' the child prototype at Value, 'o' anything else.
            var state = new (char Kind, int Value)[loader.MaxStack];
            // Registers start as the default entry, whose kind '\0' matches none of the tracked
            // kinds, so a register not yet written acts as unknown. Because the code is
            // straight-line, a register's kind at any pc is the last one set above it.
            for (var pc = 0; pc < code.Length; pc++)
            {
                var i = code[pc];
                var op = (Op)Opcode(i);
                var a = ArgA(i);
                var b = ArgB(i);
                var c = ArgC(i);
                if (!LoaderOp(op))
                    throw new FormatException($"a loader uses {op.ToString().ToUpperInvariant()} at pc {pc}");

                switch (op)
                {
                    case Op.GetGlobal:
                        {
                            // GETGLOBAL's Bx indexes the constants and Verify has already bounded
                            // it. A null constant is a string whose bytes were not valid UTF-8.
                            var k = loader.Constants[ArgBx(i)]
                                    ?? throw new FormatException($"a loader reads a global with no readable name at pc {pc}");
                            if (!k.TryString(out var name))
                                throw new FormatException($"a loader reads a global with no readable name at pc {pc}");

                            // print is the one global a loader may read besides the class table;
                            // every other global name is taken to be the class table.
                            if (name == "print")
                            {
                                state[a] = ('p', 0);
                            }
                            else
                            {
                                // Two loaders that read the same name agree; reading two different
                                // names rejects the chunk.
                                if (className != null && className != name)
                                    throw new FormatException($"the loaders read both {className} and {name}");
                                className = name;
                                state[a] = ('c', 0);
                            }

                            break;
                        }
                    case Op.LoadK:
                        state[a] = ('k', ArgBx(i));
                        break;
                    case Op.Call:
                        // The only call accepted is print with one argument and no results. A CALL
                        // overwrites registers from its base upward, so every register from A up
                        // is marked unknown afterwards.
                        if (state[a].Kind != 'p' || b != 2 || c != 1)
                            throw new FormatException($"a loader calls something other than print(x) at pc {pc}");
                        for (var r = a; r < state.Length; r++) state[r] = ('o', 0);
                        break;
                    case Op.Closure:
                        // The register now holds the child at Bx. The child's upvalue connector
                        // words follow, and pc skips them so they are not read as instructions.
                        state[a] = ('f', ArgBx(i));
                        pc += loader.Children[ArgBx(i)].Nups;
                        break;
                    case Op.SetList:
                        // An open SETLIST is followed by a word holding its count.
                        if (c == 0) pc++;
                        break;
                    case Op.SetTable:
                        {
                            // Stores into any table other than the class table are not recorded.
                            if (state[a].Kind != 'c') break;

                            LuaValue? keyConstant;
                            // B below 256 is a register, which must hold a LOADK constant; 256 and
                            // above indexes the constants directly. For example, B = 258 reads K2.
                            if (b < 256)
                            {
                                if (state[b].Kind != 'k')
                                    throw new FormatException($"a loader stores into the class table with a computed key at pc {pc}");
                                keyConstant = loader.Constants[state[b].Value];
                            }
                            else
                            {
                                keyConstant = loader.Constants[b - 256];
                            }

                            var keyValue = keyConstant
                                           ?? throw new FormatException($"a loader stores into the class table with an unreadable key at pc {pc}");
                            // A key that is not a string, such as a number, is not recorded as a
                            // field.
                            if (!keyValue.TryString(out var key)) break;

                            // A C operand that is a constant, or a register not holding a closure,
                            // records null, which Resolve reports as not a function.
                            var value = c < 256 && state[c].Kind == 'f'
                                ? loader.Children[state[c].Value]
                                : null;
                            // Every store is appended, duplicates included, so that Resolve can
                            // count them.
                            if (!stores.TryGetValue(key, out var list)) stores[key] = list = new List<Prototype?>();
                            list.Add(value);
                            break;
                        }
                    case Op.Return:
                        // RETURN must be the final word and return nothing. Verify already
                        // requires the last word to be a RETURN, so this check refuses any earlier
                        // one.
                        if (pc != code.Length - 1 || b != 1) throw new FormatException($"a loader returns early or returns values at pc {pc}");
                        break;
                    default:
                        // Any other allowed opcode that writes A leaves it unknown, so a register
                        // overwritten after holding the class table no longer counts as that
                        // table.
                        state[a] = ('o', 0);
                        break;
                }
            }
        }

        /// <summary>Collects every string key a function and the prototypes it creates write into a table that is not
        /// one the function built itself, refusing global writes and reads of <see cref="OpaqueGlobals"/>.</summary>
        private static void ScanRuntime(Prototype f, HashSet<string> keys)
        {
            var code = f.Code;
            var data = DataWords(f);
            // Data words are skipped everywhere below. Leaders mark where basic blocks begin,
            // which limits how far back the search for a key register may go.
            var leader = Leaders(f, data);

            for (var pc = 0; pc < code.Length; pc++)
            {
                if (data[pc]) continue;
                var i = code[pc];
                var op = (Op)Opcode(i);
                // Any global write is refused outright, because SETGLOBAL could replace the class
                // table's global at run time.
                if (op == Op.SetGlobal) throw new FormatException("a function writes a global, which can replace the class table");
                // A null constant here is a string that could not be decoded; it is not compared
                // against the opaque names.
                if (op == Op.GetGlobal && f.Constants[ArgBx(i)] is { } global
                                       && global.TryString(out var name) && OpaqueGlobals.Contains(name))
                    throw new FormatException($"a function reads the global {name}, which can write tables unseen");
                // Stores into a table built by NEWTABLE in the same function are local to it and
                // do not count.
                if (op != Op.SetTable || FreshTable(f, code, data, leader, ArgA(i), pc)) continue;

                int key;
                // A constant key operand gives the constant index directly, for example B = 257
                // gives K1.
                if (ArgB(i) >= 256)
                {
                    key = ArgB(i) - 256;
                }
                else
                {
                    // Otherwise the key register is traced back to its last writer within the same
                    // basic block. The walk stops at the block's first instruction, since a write
                    // reached along another path could differ. For example, LOADK R3 K5 right
                    // before SETTABLE R0 R3 R4 gives key index 5. If no writer is found, or the
                    // writer is not LOADK, the key counts as computed and the chunk is rejected.
                    var written = -1;
                    for (var prior = pc - 1; prior >= 0; prior--)
                    {
                        if (leader[prior + 1]) break;
                        if (!data[prior] && Writes(f, code[prior], ArgB(i)))
                        {
                            written = prior;
                            break;
                        }
                    }

                    if (written < 0 || Opcode(code[written]) != (int)Op.LoadK)
                        throw new FormatException($"a function writes a table with a computed key at pc {pc}");
                    key = ArgBx(code[written]);
                }

                // Only string keys are collected; a number or boolean key adds nothing.
                var constant = f.Constants[key]
                               ?? throw new FormatException($"a function writes a table with an unreadable key at pc {pc}");
                if (constant.TryString(out var text)) keys.Add(text);
            }

            // Nested closures are scanned too, each against its own code and constants.
            foreach (var child in f.Children)
                ScanRuntime(child, keys);
        }

        /// <summary>Whether <paramref name="reg"/> is written only once, by a <c>NEWTABLE</c> before
        /// <paramref name="use"/>, with no branch or jump target ahead of it.</summary>
        private static bool FreshTable(Prototype f, uint[] code, bool[] data, bool[] leader, int reg, int use)
        {
            // The whole function is scanned, not just the part before use, so a second write
            // anywhere, even after the store, makes the table not fresh.
            var start = -1;
            for (var pc = 0; pc < code.Length; pc++)
            {
                if (data[pc] || !Writes(f, code[pc], reg)) continue;
                if (start >= 0 || Opcode(code[pc]) != (int)Op.NewTable) return false;
                start = pc;
            }

            // The single NEWTABLE must come before the use and be reached in straight line: no
            // jump target at positions 1 through start and no branching instruction before it. For
            // example, NEWTABLE at pc 0 whose register is never written again is fresh for a
            // SETTABLE at pc 3.
            if (start < 0 || start >= use) return false;
            for (var pc = 0; pc < start; pc++)
                if (leader[pc + 1] || (!data[pc] && Branches(code[pc]))) return false;
            return true;
        }

        /// <summary>
        /// Instructions that may leave straight-line order: LOADBOOL with a skip, JMP, the compare
        /// and test opcodes, and TAILCALL through TFORLOOP, which includes RETURN and both for-loop
        /// opcodes. CALL and SETLIST are not counted.
        /// </summary>
        private static bool Branches(uint i) => (Op)Opcode(i) switch
        {
            Op.LoadBool => ArgC(i) != 0,
            >= Op.Jmp and <= Op.TestSet or >= Op.TailCall and <= Op.TForLoop => true,
            _ => false
        };

        /// <summary>The words that are not instructions: an open SETLIST's count and a CLOSURE's upvalue
        /// connectors.</summary>
        private static bool[] DataWords(Prototype f)
        {
            var data = new bool[f.Code.Length];
            for (var pc = 0; pc < f.Code.Length; pc++)
            {
                var i = f.Code[pc];
                // An open SETLIST owns one following word and a CLOSURE owns one per child
                // upvalue. For example, a CLOSURE at pc 4 whose child has two upvalues marks pc 5
                // and 6 as data, and the scan resumes at pc 7.
                var words = (Op)Opcode(i) == Op.SetList && ArgC(i) == 0 ? 1
                    : (Op)Opcode(i) == Op.Closure ? f.Children[ArgBx(i)].Nups
                    : 0;
                for (var d = 1; d <= words && pc + d < data.Length; d++) data[pc + d] = true;
                pc += words;
            }

            return data;
        }

        /// <summary>Every instruction a jump, a test or a skip may land on, and every instruction after one that
        /// transfers control.</summary>
        private static bool[] Leaders(Prototype f, bool[] data)
        {
            // Two spare slots let pc + 1 and pc + 2 be marked for the last instructions without a
            // bounds check, and let callers index leader[pc + 1] for any pc.
            var leader = new bool[f.Code.Length + 2];
            leader[0] = true;
            for (var pc = 0; pc < f.Code.Length; pc++)
            {
                if (data[pc]) continue;
                var i = f.Code[pc];
                switch ((Op)Opcode(i))
                {
                    // Both the jump target and the fall-through start new blocks. For example, JMP
                    // at pc 3 with sBx 2 marks pc 6 and pc 4.
                    case Op.Jmp or Op.ForLoop or Op.ForPrep:
                        leader[pc + 1 + SignedBx(i)] = true;
                        leader[pc + 1] = true;
                        break;
                    case Op.LoadBool when ArgC(i) != 0:
                    // These may skip the next word, so both pc + 1 and pc + 2 can be entered from
                    // here.
                    case Op.Eq or Op.Lt or Op.Le or Op.Test or Op.TestSet or Op.TForLoop:
                        leader[pc + 2] = true;
                        leader[pc + 1] = true;
                        break;
                    // Nothing falls through these, so the next instruction can only be entered by
                    // a jump.
                    case Op.TailCall or Op.Return:
                        leader[pc + 1] = true;
                        break;
                }
            }

            return leader;
        }

        /// <summary>Whether instruction <paramref name="i"/> writes register <paramref name="r"/>.</summary>
        private static bool Writes(Prototype f, uint i, int r)
        {
            var (a, b, c) = (ArgA(i), ArgB(i), ArgC(i));
            // Where the written set is not fixed, every register that could be written counts:
            // CALL and TAILCALL cover everything from A up, and so does an open VARARG. VARARG
            // with B = 3 writes A and A + 1. LOADNIL covers A through B, or only B when B is below
            // A, matching Evaluation's LOADNIL loop. Opcodes not listed, such as the stores, JMP
            // and the tests other than TESTSET, write nothing.
            return (Op)Opcode(i) switch
            {
                Op.Move or Op.LoadK or Op.LoadBool or Op.GetUpval or Op.GetGlobal or Op.GetTable or Op.NewTable
                    or Op.Add or Op.Sub or Op.Mul or Op.Div or Op.Mod or Op.Pow or Op.Unm or Op.Not or Op.Len or Op.Concat
                    or Op.TestSet or Op.ForPrep or Op.Closure => r == a,
                Op.LoadNil => b >= a ? r >= a && r <= b : r == b,
                Op.Self => r == a || r == a + 1,
                Op.ForLoop => r >= a && r <= a + 3,
                Op.TForLoop => r >= a + 3,
                Op.Call or Op.TailCall => r >= a,
                Op.VarArg => b == 0 ? r >= a : r >= a && r <= a + b - 2,
                _ => false
            };
        }

        /// <summary>
        /// Lua 5.1 instruction fields: opcode in bits 0 to 5, A in 6 to 13, C in 14 to 22, B in 23
        /// to 31, and Bx in 14 to 31. For example, 0x0000C041 is LOADK with A = 1 and Bx = 3.
        /// </summary>
        private static int Opcode(uint i) => (int)(i & 0x3F);

        private static int ArgA(uint i) => (int)(i >> 6) & 0xFF;

        private static int ArgC(uint i) => (int)(i >> 14) & 0x1FF;

        private static int ArgB(uint i) => (int)(i >> 23) & 0x1FF;

        private static int ArgBx(uint i) => (int)(i >> 14);

        /// <summary>
        /// sBx is stored with a bias of 131071: a raw Bx of 131072 gives +1 and 131070 gives -1.
        /// </summary>
        private static int SignedBx(uint i) => ArgBx(i) - 131071;

        /// <summary>Checks a prototype the way Lua 5.1's bytecode verifier does; returns why it fails, or <c>null</c>.</summary>
        private static string? Verify(Prototype p)
        {
            var code = p.Code;
            var nk = p.Constants.Length;

            // Registers are valid below MaxStack. The K mode accepts RK operands, whose values of
            // 256 and above index the constants.
            bool Reg(int r) => r < p.MaxStack;

            bool Arg(int r, ArgMode mode) => mode switch
            {
                ArgMode.N => r == 0,
                ArgMode.U => true,
                ArgMode.R => Reg(r),
                _ => r >= 256 ? r - 256 < nk : Reg(r)
            };

            // True when the next word is CALL, TAILCALL, RETURN or SETLIST with B = 0, the
            // instructions that consume an open range of values left by the one before.
            bool OpenOp(int pc)
            {
                if (pc + 1 >= code.Length) return false;
                var next = code[pc + 1];
                var op = (Op)Opcode(next);
                return op is Op.Call or Op.TailCall or Op.Return or Op.SetList && ArgB(next) == 0;
            }

            // Prototype-level checks come before the per-instruction walk. The vararg byte is read
            // as flags: bit 1 takes one more stack slot beside the parameters, bit 4 requires bit
            // 1, and bit 2 permits VARARG further down.
            if (p.MaxStack > 250) return "maxstacksize above MAXSTACK";
            if (p.NumParams + (p.IsVararg & 1) > p.MaxStack) return "parameters exceed maxstacksize";
            if ((p.IsVararg & 4) != 0 && (p.IsVararg & 1) == 0) return "VARARG_NEEDSARG without VARARG_HASARG";
            if (p.UpvalueNames > p.Nups) return "more upvalue names than upvalues";
            // Line info is either absent or has one entry per instruction.
            if (p.LineInfo != code.Length && p.LineInfo != 0) return "line info does not match the code";
            if (code.Length == 0 || Opcode(code[^1]) != (int)Op.Return) return "the code does not end with RETURN";

            // Every word is checked as an instruction, CLOSURE connector words included; only an
            // open SETLIST's count word is skipped.
            for (var pc = 0; pc < code.Length; pc++)
            {
                var i = code[pc];
                var opcode = Opcode(i);
                if (opcode >= OpCount) return $"opcode {opcode} at pc {pc}";

                var op = (Op)opcode;
                var a = ArgA(i);
                var b = 0;
                var c = 0;
                // A must name a register for every opcode, even those that ignore it.
                if (!Reg(a)) return $"register A {a} at pc {pc}";

                var (modeB, modeC, layout, test) = Modes[opcode];
                switch (layout)
                {
                    case Format.ABC:
                        b = ArgB(i);
                        c = ArgC(i);
                        // For example, GETTABLE with C = 260 passes only if the function has more
                        // than four constants.
                        if (!Arg(b, modeB) || !Arg(c, modeC)) return $"operand out of range at pc {pc}";
                        break;
                    case Format.ABx:
                        b = ArgBx(i);
                        if (modeB == ArgMode.K && b >= nk) return $"constant {b} out of range at pc {pc}";
                        break;
                    case Format.AsBx:
                        b = SignedBx(i);
                        if (modeB == ArgMode.R)
                        {
                            // The jump target is pc + 1 + sBx and must fall inside the code.
                            var target = pc + 1 + b;
                            if (target < 0 || target >= code.Length) return $"jump target {target} at pc {pc}";
                            if (target > 0)
                            {
                                // Counts the run of words that look like open SETLISTs ending just
                                // before the target. A count word can itself decode as an open
                                // SETLIST, so the parity decides: an odd run means the word before
                                // the target is a real SETLIST and the target is its count. For
                                // example, two such words are a SETLIST and its count, so the
                                // target is a real instruction.
                                var open = 0;
                                for (; open < target; open++)
                                {
                                    var prior = code[target - 1 - open];
                                    if (Opcode(prior) != (int)Op.SetList || ArgC(prior) != 0) break;
                                }

                                if ((open & 1) != 0) return $"jump into a SETLIST count at pc {pc}";
                            }
                        }

                        break;
                }

                // A test must be followed by a JMP and must leave a word after that to land on
                // when the jump is skipped.
                if (test && (pc + 2 >= code.Length || Opcode(code[pc + 1]) != (int)Op.Jmp))
                    return $"a test at pc {pc} is not followed by JMP";

                switch (op)
                {
                    case Op.LoadBool:
                        // A skipping LOADBOOL needs a word to skip to and must not land on an open
                        // SETLIST's count.
                        if (c == 1)
                        {
                            if (pc + 2 >= code.Length) return $"LOADBOOL skip at pc {pc}";
                            if (Opcode(code[pc + 1]) == (int)Op.SetList && ArgC(code[pc + 1]) == 0)
                                return $"LOADBOOL skips into a SETLIST count at pc {pc}";
                        }

                        break;
                    case Op.GetUpval or Op.SetUpval:
                        if (b >= p.Nups) return $"upvalue {b} at pc {pc}";
                        break;
                    case Op.GetGlobal or Op.SetGlobal:
                        // A null constant is a string that failed UTF-8 decoding and passes; any
                        // other kind of name fails.
                        if (p.Constants[b] is { Kind: not LuaKind.String }) return $"global name is not a string at pc {pc}";
                        break;
                    case Op.Self:
                        if (!Reg(a + 1)) return $"SELF register at pc {pc}";
                        break;
                    case Op.Concat:
                        // CONCAT joins registers B through C, so B must be below C.
                        if (b >= c) return $"CONCAT range at pc {pc}";
                        break;
                    case Op.TForLoop:
                        // TFORLOOP writes C results starting at A + 3, so register A + 2 + C must
                        // exist.
                        if (c < 1 || !Reg(a + 2 + c)) return $"TFORLOOP at pc {pc}";
                        break;
                    case Op.ForLoop or Op.ForPrep:
                        // Numeric for-loops use four registers starting at A.
                        if (!Reg(a + 3)) return $"for-loop registers at pc {pc}";
                        break;
                    case Op.Call or Op.TailCall:
                        // For example, CALL with A = 2 and B = 3 passes R3 and R4, so R4 must
                        // exist; C = 3 keeps two results in R2 and R3, so R3 must exist too.
                        if (b != 0 && !Reg(a + b - 1)) return $"call arguments at pc {pc}";
                        if (c == 0)
                        {
                            if (!OpenOp(pc)) return $"open call not followed by an open instruction at pc {pc}";
                        }
                        else if (c != 1 && !Reg(a + c - 2))
                        {
                            return $"call results at pc {pc}";
                        }

                        break;
                    case Op.Return:
                        // RETURN gives B - 1 values from A; B = 0 returns an open range and B = 1
                        // returns nothing.
                        if (b - 1 > 0 && !Reg(a + b - 2)) return $"returned registers at pc {pc}";
                        break;
                    case Op.SetList:
                        // SETLIST stores B values from A + 1, so A + B must be a register.
                        if (b > 0 && !Reg(a + b)) return $"SETLIST registers at pc {pc}";
                        if (c == 0)
                        {
                            // Skips the count word. The last word must be a RETURN, so the count
                            // may not be the last word.
                            pc++;
                            if (pc >= code.Length - 1) return $"SETLIST count at pc {pc}";
                        }

                        break;
                    case Op.Closure:
                        {
                            if (b >= p.Children.Length) return $"prototype {b} at pc {pc}";
                            var nups = p.Children[b].Nups;
                            // The child's upvalue connectors follow the CLOSURE, one word each,
                            // and each must be MOVE or GETUPVAL.
                            if (pc + nups >= code.Length) return $"CLOSURE upvalues at pc {pc}";
                            for (var u = 1; u <= nups; u++)
                            {
                                var connector = (Op)Opcode(code[pc + u]);
                                if (connector is not (Op.Move or Op.GetUpval)) return $"CLOSURE upvalue {u} at pc {pc}";
                            }

                            break;
                        }
                    case Op.VarArg:
                        // VARARG needs bit 2 of the vararg flags and not bit 4. It fills B - 1
                        // registers from A, and with B = 0 an open instruction must follow.
                        if ((p.IsVararg & 2) == 0 || (p.IsVararg & 4) != 0)
                            return $"VARARG in a function that is not vararg at pc {pc}";
                        if (b == 0 && !OpenOp(pc)) return $"open VARARG at pc {pc}";
                        if (!Reg(a + b - 2)) return $"VARARG registers at pc {pc}";
                        break;
                }
            }

            return null;
        }

        /// <summary>Runs one function of the script over its own registers, stopping on anything it cannot decide
        /// exactly.</summary>
        private sealed class Evaluation
        {
            private readonly QuestScript script;
            private readonly Prototype proto;
            private readonly IQuestScriptHost host;
            private readonly LuaValue self;
            /// <summary>
            /// Register file sized to MaxStack; null marks a register that a CALL left undefined,
            /// which differs from holding nil.
            /// </summary>
            private readonly LuaValue?[] registers;
            /// <summary>
            /// Index of the next instruction; Branch and Jump move it, and Unsupported and
            /// RuntimeError report it.
            /// </summary>
            private int pc;

            public Evaluation(QuestScript script, Prototype proto, IQuestScriptHost host, LuaValue self)
            {
                this.script = script;
                this.proto = proto;
                this.host = host;
                // Kept so Index can recognise reads of self's own fields.
                this.self = self;
                registers = new LuaValue?[proto.MaxStack];
            }

            /// <summary>
            /// Interprets straight-line and forward-branching code only. A backward jump stops the
            /// run, as does any opcode without a case here, such as GETGLOBAL, arithmetic, SETTABLE
            /// or CLOSURE. Returns the values of the first RETURN or TAILCALL reached.
            /// </summary>
            public IReadOnlyList<LuaValue> Execute(LuaValue[] arguments)
            {
                // Every register starts as nil rather than undefined, then the declared parameters
                // are filled from the arguments.
                registers.AsSpan().Fill(LuaValue.Nil);
                for (var i = 0; i < proto.NumParams && i < arguments.Length; i++) registers[i] = arguments[i];

                var code = proto.Code;
                for (var step = 0; step < MaxSteps; step++)
                {
                    if (pc >= code.Length) throw Unsupported("execution ran off the end of the function");
                    var i = code[pc];
                    var op = (Op)Opcode(i);
                    var a = ArgA(i);
                    var b = ArgB(i);
                    var c = ArgC(i);
                    switch (op)
                    {
                        case Op.Move:
                            registers[a] = Read(b);
                            break;
                        case Op.LoadK:
                            registers[a] = Constant(ArgBx(i));
                            break;
                        case Op.LoadBool:
                            // B is read as the boolean itself, so only 0 and 1 are accepted. A
                            // nonzero C skips the next instruction.
                            if (b > 1) throw Unsupported($"LOADBOOL with B = {b}");
                            registers[a] = LuaValue.Boolean(b == 1);
                            if (c != 0) pc++;
                            break;
                        case Op.LoadNil:
                            {
                                // Clears registers from B down to A. B is written first and the
                                // loop stops once the next register would fall below A, so a B
                                // below A clears only B.
                                for (var reg = b;; reg--)
                                {
                                    registers[reg] = LuaValue.Nil;
                                    if (reg - 1 < a) break;
                                }
                                break;
                            }
                        case Op.GetTable:
                            // Tables reach this evaluator only as host objects, so GETTABLE always
                            // goes through Index.
                            registers[a] = Index(Read(b), RK(c));
                            break;
                        // The receiver is read once, then placed in A + 1 before the method lookup
                        // fills A, so a following CALL on A passes the receiver as its first
                        // argument.
                        case Op.Self:
                            {
                                var receiver = Read(b);
                                registers[a + 1] = receiver;
                                registers[a] = Index(receiver, RK(c));
                                break;
                            }
                        case Op.Not:
                            registers[a] = LuaValue.Boolean(!Read(b).IsTruthy);
                            break;
                        case Op.Jmp:
                            // continue skips the shared pc++ because Jump has already moved pc.
                            Jump(SignedBx(i));
                            continue;
                        case Op.Eq:
                            // A holds the expected result of the comparison. The following JMP is
                            // taken when the comparison equals A and skipped otherwise; for
                            // example, EQ with A = 0 on equal operands skips the JMP and resumes
                            // at pc + 2.
                            Branch((Equal(RK(b), RK(c)) ? 1 : 0) == a);
                            continue;
                        case Op.Lt:
                            Branch((Less(RK(b), RK(c), false) ? 1 : 0) == a);
                            continue;
                        case Op.Le:
                            Branch((Less(RK(b), RK(c), true) ? 1 : 0) == a);
                            continue;
                        case Op.Test:
                            // TEST takes the following JMP when the register's truthiness matches
                            // C: with C = 0 a falsy value jumps, and with C = 1 a truthy one does.
                            Branch((Read(a).IsTruthy ? 0 : 1) != c);
                            continue;
                        case Op.TestSet:
                            {
                                var guard = Read(b);
                                var jump = (guard.IsTruthy ? 0 : 1) != c;
                                // TESTSET copies B into A only on the path that takes the jump.
                                if (jump) registers[a] = guard;
                                Branch(jump);
                                continue;
                            }
                        case Op.Call:
                            {
                                // Only fixed argument and result counts are followed; B = 0 or C =
                                // 0 would need an open range left by an earlier call or VARARG.
                                if (b == 0 || c == 0) throw Unsupported("CALL with a variable number of arguments or results");

                                var results = Invoke(Read(a), Arguments(a, b));
                                // C - 1 results are kept from A, padded with nil, and extra
                                // results are dropped. For example, C = 3 with one result gives
                                // R[A] that value and R[A + 1] nil.
                                var wanted = c - 1;
                                for (var r = 0; r < wanted; r++)
                                    registers[a + r] = r < results.Count ? results[r] : LuaValue.Nil;

                                // Registers above the results are undefined after a call.
                                for (var r = a + wanted; r < registers.Length; r++) registers[r] = null;
                                break;
                            }
                        case Op.TailCall:
                            {
                                if (b == 0) throw Unsupported("TAILCALL with a variable number of arguments");

                                // The next word must be RETURN A 0, so returning the callee's
                                // results directly gives the same values the function itself would
                                // return.
                                var forward = pc + 1 < code.Length ? code[pc + 1] : 0u;
                                if (pc + 1 >= code.Length || Opcode(forward) != (int)Op.Return || ArgA(forward) != a || ArgB(forward) != 0)
                                    throw Unsupported("TAILCALL not followed by RETURN of its results");

                                return Invoke(Read(a), Arguments(a, b));
                            }
                        case Op.Return:
                            {
                                if (b == 0) throw Unsupported("RETURN of a variable number of values");

                                // B - 1 registers from A are returned; B = 1 returns none, which
                                // Run reports as NotBoolean.
                                var values = new LuaValue[b - 1];
                                for (var r = 0; r < values.Length; r++) values[r] = Read(a + r);
                                return values;
                            }
                        default:
                            throw Unsupported("opcode " + op.ToString().ToUpperInvariant());
                    }

                    pc++;
                }

                // Reached only when MaxSteps instructions ran without a return.
                throw Unsupported("the instruction limit was reached");
            }

            /// <summary>
            /// Called with pc on a test whose next word is a JMP, as Verify requires. Not jumping
            /// skips both words; jumping moves onto the JMP and applies its offset.
            /// </summary>
            private void Branch(bool jump)
            {
                if (!jump)
                {
                    pc += 2;
                    return;
                }

                pc++;
                Jump(SignedBx(proto.Code[pc]));
            }

            private void Jump(int sbx)
            {
                // The target is pc + 1 + sbx; a zero offset just moves to the next instruction.
                if (sbx < 0) throw Unsupported("a backward jump");
                pc += 1 + sbx;
            }

            private LuaValue Read(int register)
            {
                // A read of a register that a CALL cleared stops the run instead of being treated
                // as nil.
                return registers[register] ?? throw Unsupported($"R{register} is read after a call left it undefined");
            }

            private LuaValue Constant(int index)
            {
                // A null constant is a string whose bytes were not valid UTF-8; it only stops the
                // run when it is actually used.
                return proto.Constants[index] ?? throw Unsupported($"constant K{index} is a string that is not valid UTF-8");
            }

            private LuaValue RK(int operand)
            {
                // An RK operand below 256 is a register; otherwise it is constant operand - 256,
                // so 258 reads K2.
                return operand < 256 ? Read(operand) : Constant(operand - 256);
            }

            private LuaValue[] Arguments(int a, int b)
            {
                // A CALL with base A and B - 1 arguments passes R[A + 1] through R[A + B - 1]; for
                // example, A = 2 and B = 3 reads R3 and R4.
                var arguments = new LuaValue[b - 1];
                for (var r = 0; r < arguments.Length; r++) arguments[r] = Read(a + 1 + r);
                return arguments;
            }

            /// <summary>The host's value for a named field of a host object; anything else stops the run.</summary>
            private LuaValue Index(LuaValue table, LuaValue key)
            {
                switch (table.Kind)
                {
                    case LuaKind.String:
                        // Indexing a string would go through the string metatable, which this
                        // evaluator does not model.
                        throw Unsupported($"a string is indexed with {key} (the string metatable)");

                    case LuaKind.HostObject:
                        {
                            if (!key.TryString(out var name))
                                throw Unsupported($"{table} is indexed with {key}");

                            // Reading a field of self that the script stores or writes itself
                            // stops the run, so the host's value never stands in for the script's
                            // own.
                            if (table.Equals(self) && script.classFields.Contains(name))
                                throw Unsupported($"self.{name} is a field the script itself stores");

                            var value = host.Index(table, name);
                            // A null from the host means it has no exact value for that field.
                            return value ?? throw Unsupported($"{table}.{name} cannot be resolved exactly");
                        }
                    default:
                        // Indexing any other kind is a Lua error, reported as RuntimeError rather
                        // than Unsupported.
                        throw RuntimeError($"attempt to index a {table.Kind.ToString().ToLowerInvariant()} value with {key}");
                }
            }

            private IReadOnlyList<LuaValue> Invoke(LuaValue callee, LuaValue[] arguments)
            {
                switch (callee.Kind)
                {
                    // Function values stand for named host functions: the name from TryFunction
                    // goes to host.Call, and a null result stops the run with the host's failure
                    // text.
                    case LuaKind.Function:
                        callee.TryFunction(out var name);
                        return host.Call(name, arguments, out var failure) ?? throw Unsupported($"{name}: {failure}");
                    case LuaKind.HostObject:
                        // Calling a host object would go through an unknown __call, so it stops as
                        // unsupported.
                        throw Unsupported($"{callee} is called (its __call is not known)");
                    default:
                        throw RuntimeError($"attempt to call a {callee.Kind.ToString().ToLowerInvariant()} value");
                }
            }

            private bool Equal(LuaValue x, LuaValue y)
            {
                // Values of different kinds are never equal. Nil, booleans, numbers and strings
                // compare by content, and host objects are equal when Equals says so. Any other
                // pair, including two distinct host objects, stops the run.
                if (x.Kind != y.Kind) return false;
                return x.Kind switch
                {
                    LuaKind.Nil => true,
                    LuaKind.Boolean => x.TryBoolean(out var a) && y.TryBoolean(out var b) && a == b,
                    LuaKind.Number => x.TryNumber(out var a) && y.TryNumber(out var b) && a == b,
                    LuaKind.String => x.TryString(out var a) && y.TryString(out var b) && string.Equals(a, b, StringComparison.Ordinal),
                    LuaKind.HostObject when x.Equals(y) => true,
                    _ => throw Unsupported($"{x} is compared with {y}")
                };
            }

            private bool Less(LuaValue x, LuaValue y, bool orEqual)
            {
                // Only numbers are ordered. Two host objects may carry __lt or __le, and two
                // strings order by locale, so both stop as unsupported; mixed kinds and other same
                // kinds are Lua errors.
                if (x.Kind == LuaKind.HostObject && y.Kind == LuaKind.HostObject)
                    throw Unsupported($"{x} is ordered against {y} (an __lt or __le metamethod is not known)");
                if (x.Kind != y.Kind)
                    throw RuntimeError($"attempt to compare {x.Kind.ToString().ToLowerInvariant()} with {y.Kind.ToString().ToLowerInvariant()}");

                switch (x.Kind)
                {
                    case LuaKind.Number:
                        x.TryNumber(out var a);
                        y.TryNumber(out var b);
                        return orEqual ? a <= b : a < b;
                    case LuaKind.String:
                        throw Unsupported("two strings are ordered (l_strcmp uses strcoll, lvm.c:203; the client's locale is not known)");
                    default:
                        throw RuntimeError($"attempt to compare two {x.Kind.ToString().ToLowerInvariant()} values");
                }
            }

            /// <summary>
            /// Both build the Stop that Run catches, adding the pc and opcode name to the message;
            /// a pc past the end is shown as end.
            /// </summary>
            private Stop Unsupported(string what) => new(ScriptOutcome.Unsupported, $"{what} (pc {pc}, {OpName(proto.Code, pc)})");

            private Stop RuntimeError(string what) => new(ScriptOutcome.RuntimeError, $"{what} (pc {pc}, {OpName(proto.Code, pc)})");

            private static string OpName(uint[] code, int pc)
                => pc >= code.Length ? "end" : ((Op)Opcode(code[pc])).ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Exception carrying the run outcome; Run returns Outcome with Message as the detail.
        /// </summary>
        private sealed class Stop(ScriptOutcome outcome, string message) : Exception(message)
        {
            public ScriptOutcome Outcome { get; } = outcome;
        }

        /// <summary>
        /// One parsed function. Offset is its file offset for messages, Code holds the raw
        /// instruction words, and Constants holds null for string constants that are not valid
        /// UTF-8. LineInfo and UpvalueNames are only the counts read from the debug sections, kept
        /// for Verify.
        /// </summary>
        private sealed class Prototype
        {
            public required int Offset { get; init; }
            public required byte Nups { get; init; }
            public required byte NumParams { get; init; }
            public required byte IsVararg { get; init; }
            public required byte MaxStack { get; init; }
            public required uint[] Code { get; init; }
            public required LuaValue?[] Constants { get; init; }
            public required Prototype[] Children { get; init; }
            public required int LineInfo { get; init; }
            public required int UpvalueNames { get; init; }
        }

        /// <summary>
        /// Forward-only reader over the chunk bytes after the header. at is the position within
        /// data and baseOffset turns it into a file offset for messages. Every read goes through
        /// Take, which throws FormatException instead of reading past the end.
        /// </summary>
        private ref struct ChunkReader
        {
            private readonly ReadOnlySpan<byte> data;
            private readonly int baseOffset;
            private int at;

            public ChunkReader(ReadOnlySpan<byte> data, int baseOffset)
            {
                this.data = data;
                this.baseOffset = baseOffset;
            }

            public bool AtEnd => at == data.Length;
            public int Remaining => data.Length - at;

            /// <summary>
            /// Reads one function in Lua 5.1 dump order: source name, two line numbers, the four
            /// header bytes, code, constants, nested functions, then the line, local and
            /// upvalue-name debug sections. Children are read recursively at depth + 1, and each
            /// function is verified after its children, so a failing child is reported before its
            /// parent.
            /// </summary>
            public Prototype Function(int depth)
            {
                if (depth > MaxDepth) throw new FormatException("prototypes are nested too deeply");

                var offset = baseOffset + at;
                String(out _); // source
                Int(); // linedefined
                Int(); // lastlinedefined
                var nups = Byte();
                var numParams = Byte();
                var isVararg = Byte();
                var maxStack = Byte();

                // Count(4) refuses a code count whose words could not fit in the bytes left,
                // before the array is allocated.
                var code = new uint[Count(4)];
                for (var i = 0; i < code.Length; i++) code[i] = (uint)Int();

                var constants = new LuaValue?[Count(2)];
                for (var i = 0; i < constants.Length; i++)
                {
                    // Constant tags: 0 nil, 1 boolean, 3 number, 4 string; any other tag rejects
                    // the chunk. A string that is not valid UTF-8 becomes null rather than failing
                    // the parse.
                    constants[i] = Byte() switch
                    {
                        0 => LuaValue.Nil,
                        1 => LuaValue.Boolean(Byte() != 0),
                        3 => LuaValue.Number(BinaryPrimitives.ReadDoubleLittleEndian(Take(sizeof(double)))),
                        4 => String(out var text) ? Decode(text) : throw new FormatException("a string constant is NULL"),
                        var type => throw new FormatException($"constant type {type} at 0x{baseOffset + at - 1:X}")
                    };
                }

                var children = new Prototype[Count(1)];
                for (var i = 0; i < children.Length; i++) children[i] = Function(depth + 1);

                // Line info is skipped, one 4-byte int per entry; only its count is kept.
                var lines = Count(4);
                Take(lines * 4);

                // Each local entry takes at least 12 bytes: a string length and two ints.
                var locals = Count(12);
                for (var i = 0; i < locals; i++)
                {
                    String(out _);
                    Int();
                    Int();
                }

                var upvalueNames = Count(4);
                for (var i = 0; i < upvalueNames; i++) String(out _);

                var function = new Prototype
                {
                    Offset = offset,
                    Nups = nups,
                    NumParams = numParams,
                    IsVararg = isVararg,
                    MaxStack = maxStack,
                    Code = code,
                    Constants = constants,
                    Children = children,
                    LineInfo = lines,
                    UpvalueNames = upvalueNames
                };

                // Verification happens per function as it is read, so Parse never returns a chunk
                // holding an unverified function.
                if (Verify(function) is { } reason)
                    throw new FormatException($"the function at file offset 0x{offset:X} fails Lua's verifier: {reason}");

                return function;
            }

            private ReadOnlySpan<byte> Take(int n)
            {
                // n is compared with the bytes left rather than at + n being computed, so a huge n
                // cannot overflow the sum.
                if (n < 0 || n > data.Length - at) throw new FormatException($"truncated at 0x{baseOffset + at:X} wanting {n} bytes");
                var taken = data.Slice(at, n);
                at += n;
                return taken;
            }

            private byte Byte() => Take(1)[0];
            private int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(sizeof(int)));

            /// <summary>
            /// Reads a count and rejects it when it is negative or when count times the smallest
            /// size of one item exceeds the bytes left; the product is computed as a long. For
            /// example, a code count of 1000 needs at least 4000 bytes, so with 100 left it throws.
            /// </summary>
            private int Count(int minimumSize)
            {
                var n = Int();
                if (n < 0 || (long)n * minimumSize > Remaining)
                    throw new FormatException($"a count of {n} at 0x{baseOffset + at - sizeof(int):X} does not fit the file");
                return n;
            }

            /// <summary>
            /// A string is a 4-byte length that includes the trailing NUL, followed by its bytes.
            /// For example, length 6 followed by hello and a NUL yields the five bytes of hello.
            /// </summary>
            private bool String(out ReadOnlySpan<byte> bytes)
            {
                bytes = default;
                var length = BinaryPrimitives.ReadUInt32LittleEndian(Take(sizeof(uint)));
                if (length == 0) return false; // a NULL string
                // Lengths above int.MaxValue are refused before the cast to int.
                if (length > int.MaxValue) throw new FormatException($"a string length of {length} at 0x{baseOffset + at - sizeof(uint):X}");

                var stored = Take((int)length);
                if (stored[^1] != 0) throw new FormatException($"a string at 0x{baseOffset + at - (int)length:X} is not NUL terminated");
                bytes = stored[..^1];
                return true;
            }

            /// <summary>The string decoded as strict UTF-8, or <c>null</c> when its bytes are not valid UTF-8.</summary>
            private static LuaValue? Decode(ReadOnlySpan<byte> bytes)
            {
                try
                {
                    return LuaValue.String(StrictUtf8.GetString(bytes));
                }
                catch (DecoderFallbackException)
                {
                    return null;
                }
            }
        }
    }
}
