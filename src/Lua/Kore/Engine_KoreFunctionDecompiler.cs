using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Peldelix.Lua.Kore;
using static Peldelix.Lua.Kore.Engine_KoreAst;
using static Peldelix.Lua.Kore.Engine_KoreOpcodes;
using Environment = System.Environment;

namespace Peldelix.Lua.Kore;

internal sealed partial class Engine_KoreFunctionDecompiler
{
    private readonly Engine_KoreChunk.Proto _f;
    private int[][] _active = Array.Empty<int[]>();   // pc -> reg -> active locvar index, or -1
    private SortedSet<int> _claimedLocvars = new();   // active locvars consumed by scope analysis
    /// <summary>
    /// Filled by BuildLoops; ScopeEndFor and IsInsideClosedStructure read each loop's Start, End
    /// and Kind.
    /// </summary>
    private List<Engine_KoreFunctionDecompiler.Loop> _loops = new();
    private List<Engine_KoreFunctionDecompiler.ClosingJump> _jumpStack = new();

    private readonly string _path;
    /// <summary>
    /// A private copy of the prototype's instruction array, made in the constructor.
    /// </summary>
    private readonly Engine_KoreOpcodes.Instr[] _ins;

    /// <summary>
    /// Names that seeded locals must avoid; RunInferring passes the same set to SeedLocals and to
    /// each attempt.
    /// </summary>
    private SortedSet<string> _reservedNames = new(StringComparer.Ordinal);

    // Open blocks as pc ranges [From, To).
    private List<(int From, int To)> _blockStack = new();

    /// <summary>
    /// Starts as the prototype's recorded locals or the inferred list; DeclareInferredLocal edits
    /// it and re-sorts it, and RunInferring hands it to the next attempt.
    /// </summary>
    private List<Engine_KoreChunk.LocVar> _locvars;
    private List<int> _firstConstantUse = new();
    private readonly List<string> _upvalueNames;

    private Engine_KoreFunctionDecompiler.Slot[] _snapshot = Array.Empty<Engine_KoreFunctionDecompiler.Slot>();
    /// <summary>
    /// One Slot per register, sized like the rows of _active; _written and _lastValue are parallel
    /// arrays of the same length.
    /// </summary>
    private Engine_KoreFunctionDecompiler.Slot[] _regs;
    private bool[] _written;
    private bool _stripped;     // no line info in the source
    private List<int> _stmtStarts = new();

    private Engine_KoreAst.Expr[] _lastValue;
    private int _pendingNextPc;

    private bool _operandValuesOff;
    private bool _probing;
    private bool _grouping;

    private int _condFloor = -1;

    // The start of the latest statement written.
    private int _lastStmtStart;

    /// <summary>
    /// Scope tables must exist before loops and register slots are built; when stripped,
    /// SanitiseScopes may change the locals, and a true result forces BuildScopes to run again on
    /// the changed list.
    /// </summary>
    public Engine_KoreFunctionDecompiler(Engine_KoreChunk.Proto proto,
                                List<string> upvalueNames,
                                string path,
                                List<Engine_KoreChunk.LocVar>? inferred = null,
                                SortedSet<string>? reservedNames = null)
    {
        _f = proto;
        _upvalueNames = upvalueNames;
        _path = path;
        _ins = (Engine_KoreOpcodes.Instr[])proto.Ins.Clone();
        _locvars = new List<Engine_KoreChunk.LocVar>(_f.LocVars);
        // A prototype without line info counts as stripped; passing an inferred list below also
        // marks it stripped.
        _stripped = _f.LineInfo.Length == 0;
        if (inferred != null)
        {
            _locvars = new List<Engine_KoreChunk.LocVar>(inferred);
            _stripped = true;
        }
        if (reservedNames != null)
            _reservedNames = new SortedSet<string>(reservedNames, StringComparer.Ordinal);
        BuildScopes();
        if (_stripped && SanitiseScopes())
            BuildScopes();
        BuildLoops();
        // Four spare slots beyond MaxStackSize, matching the stride BuildScopes uses for each pc
        // row.
        _regs = new Engine_KoreFunctionDecompiler.Slot[_f.MaxStackSize + 4];
        for (int i = 0; i < _regs.Length; ++i) _regs[i] = new Engine_KoreFunctionDecompiler.Slot();
        _written = new bool[_regs.Length];
        _lastValue = new Engine_KoreAst.Expr[_regs.Length];
    }

    // List<T>.Sort is unstable: equal-StartPc locals would get a nondeterministic
    // order. Insertion sort is stable.
    private static void StableSort<T>(List<T> list, Func<T, T, bool> less)
    {
        for (int i = 1; i < list.Count; i++)
        {
            T item = list[i];
            int j = i - 1;
            // Because `less` is strict, an item only moves past elements strictly greater than it,
            // so equal items keep their order: [A(5), B(3), C(5)] sorts to B, A, C.
            while (j >= 0 && less(item, list[j]))
            {
                list[j + 1] = list[j];
                j--;
            }
            list[j + 1] = item;
        }
    }

    // The end of the innermost block, loop, or closing jump containing writePc.
    private int ScopeEndFor(int writePc)
    {
        int end = _ins.Length;
        // The stack is walked from the top, so the most recently pushed block that contains
        // writePc wins.
        for (int i = _blockStack.Count - 1; i >= 0; i--)
        {
            var block = _blockStack[i];
            if (block.From <= writePc && writePc < block.To)
            {
                end = block.To;
                break;
            }
        }
        foreach (var loop in _loops)
        {
            if (loop.Start <= writePc && writePc <= loop.End)
            {
                // For a repeat loop the instruction at End still belongs to the scope, so the end
                // is one past it.
                int loopEnd = loop.Kind == LoopKind.Repeat ? loop.End + 1 : loop.End;
                if (loopEnd > writePc && loopEnd < end)
                    end = loopEnd;
            }
        }
        // A forward jump closing a construct entered before this write.
        for (int i = 0; i < writePc; i++)
        {
            var k = _ins[i];
            if (k.Op is Engine_KoreOpcodes.Lua51Op.JMP or Engine_KoreOpcodes.Lua51Op.FORPREP)
            {
                int target = i + 1 + k.SBx;
                if (target > writePc && target < end) end = target;
            }
        }
        return end;
    }

    // The pc of the register's most recent write before pc, or -1.
    private int LastWriteBefore(int reg, int pc)
    {
        for (int k = pc - 1; k >= 0; k--)
            if (InstructionWrites(k, reg)) return k;
        return -1;
    }

    public static Engine_KoreAst.FunctionAst RunInferring(Engine_KoreChunk.Proto proto, List<string> upvalueNames,
        string path, SortedSet<string> reserved)
    {
        if (proto.LineInfo.Length != 0)
            return new Engine_KoreFunctionDecompiler(proto, upvalueNames, path, reservedNames: reserved).Run();

        List<Engine_KoreChunk.LocVar> inferred = SeedLocals(proto, reserved);
        for (int attempt = 0; attempt < 400; attempt++)
        {
            var fn = new Engine_KoreFunctionDecompiler(proto, upvalueNames, path, inferred, reserved);
            try
            {
                var ast = fn.Run();
                // When PELDELIX_LUADEC_LOCALS is set, the final local list is written to standard
                // error.
                if (Environment.GetEnvironmentVariable("PELDELIX_LUADEC_LOCALS") != null)
                    foreach (var v in fn._locvars)
                        Console.Error.Write($"{path} local {v.Name} [{v.StartPc},{v.EndPc}) r{v.Reg}\n");
                return ast;
            }
            catch (Engine_KoreAst.RestartInferenceException) { inferred = new List<Engine_KoreChunk.LocVar>(fn._locvars); }
        }
        throw new Engine_KoreAst.DecompileException(path + ": local inference did not converge");
    }

    public Engine_KoreAst.FunctionAst Run()
    {
        var fn = new Engine_KoreAst.FunctionAst();
        fn.LineDefined = _f.LineDefined;
        fn.KoreName = _f.Name;
        fn.NameRecorded = _f.NameRecorded;
        fn.LastLineDefined = _f.LastLineDefined;
        // Bit 2 of IsVararg is the Lua 5.1 flag for a `...` function; bit 1 (used below) marks the
        // implicit `arg` table.
        fn.Vararg = (_f.IsVararg & 2) != 0;

        for (int i = 0; i < _f.NumParams; ++i)
        {
            // Parameters take the names of the first locals; with too few locals they fall back to
            // arg1, arg2 and so on.
            if (i < _locvars.Count)
                fn.Params.Add(_locvars[i].Name);
            else
                fn.Params.Add("arg" + (i + 1));
        }

        // Parameters (and the vararg table) are declared before pc 0.
        int seed = _f.NumParams + ((_f.IsVararg & 1) != 0 ? 1 : 0);
        // Claiming these indices keeps scope analysis from declaring parameters as new locals.
        for (int i = 0; i < seed && i < _locvars.Count; i++)
            _claimedLocvars.Add(i);

        // A trailing bare `return` is implicit and is left out.
        int end = _ins.Length;
        int lastPc = _ins.Length - 1;
        // RETURN with A=0 and B=1 returns no values; only when it is the final instruction is it
        // dropped from the body.
        if (lastPc >= 0 && _ins[lastPc].Op == Engine_KoreOpcodes.Lua51Op.RETURN
            && _ins[lastPc].A == 0 && _ins[lastPc].B == 1)
            end = lastPc;
        fn.Body = BuildBlock(0, end, -1, end);

        // The main chunk's end line is taken from the line of its closing RETURN.
        if (end == lastPc && _f.LineDefined == 0 && !_stripped)
            HintEndLine(fn.Body, _ins[lastPc].Line);

        InsertGhostConstants(fn.Body);
        return fn;
    }

    // A constant that no instruction references gets an empty `if` on it,
    // placed before the first statement that uses a higher constant, so that
    // it keeps its slot in the constant table.
    public void InsertGhostConstants(List<Engine_KoreAst.Stmt> body)
    {
        // Which constant slots does any operand still reference?
        var used = new bool[_f.Constants.Count];
        // Only RK operands at or above RkBit name constants; register operands are ignored.
        void Mark(int v) { if (v >= RkBit && v - RkBit < used.Length) used[v - RkBit] = true; }
        foreach (var ins in _ins)
        {
            switch (ins.Op)
            {
                case Engine_KoreOpcodes.Lua51Op.GETGLOBAL: case Engine_KoreOpcodes.Lua51Op.LOADK:
                // For these opcodes Bx is itself a constant index.
                case Engine_KoreOpcodes.Lua51Op.SETGLOBAL: if (ins.Bx < used.Length) used[ins.Bx] = true; break;
                case Engine_KoreOpcodes.Lua51Op.GETTABLE:
                case Engine_KoreOpcodes.Lua51Op.SELF: Mark(ins.C); break;
                case Engine_KoreOpcodes.Lua51Op.SETTABLE: case Engine_KoreOpcodes.Lua51Op.ADD:
                case Engine_KoreOpcodes.Lua51Op.SUB: case Engine_KoreOpcodes.Lua51Op.MUL:
                case Engine_KoreOpcodes.Lua51Op.DIV: case Engine_KoreOpcodes.Lua51Op.MOD:
                case Engine_KoreOpcodes.Lua51Op.POW: case Engine_KoreOpcodes.Lua51Op.EQ:
                case Engine_KoreOpcodes.Lua51Op.LT: case Engine_KoreOpcodes.Lua51Op.LE:
                    Mark(ins.B); Mark(ins.C); break;
            }
        }
        // Ghosts are inserted in ascending index order. Example: constants 0 to 3 with constant 1
        // unused and the first statement using constant 2 gives `if K1` placed before that
        // statement.
        for (int i = 0; i < used.Length; i++)
            if (!used[i])
            {
                var mention = new Engine_KoreAst.Stmt { Kind = Engine_KoreAst.StmtKind.If, Cond = ConstExpr(i, 0) };
                if (!InsertBefore(body, i, mention)) body.Add(mention);
            }
    }

    /// <summary>
    /// The largest constant index anywhere in an expression tree, or -1 for null, walking both
    /// operands, call arguments and table fields.
    /// </summary>
    static int MaxConstant(Engine_KoreAst.Expr? e)
    {
        if (e == null) return -1;
        int m = e.KIndex;
        foreach (var op in new[] { e.A, e.B }) m = System.Math.Max(m, MaxConstant(op));
        foreach (var a in e.Args) m = System.Math.Max(m, MaxConstant(a));
        foreach (var f in e.Fields) { m = System.Math.Max(m, MaxConstant(f.Key)); m = System.Math.Max(m, MaxConstant(f.Value)); }
        return m;
    }
    /// <summary>
    /// Looks only at the statement's own head (targets, values, condition, function name); nested
    /// bodies are searched separately by InsertBefore.
    /// </summary>
    static int MaxConstantInHead(Engine_KoreAst.Stmt s)
    {
        int m = -1;
        foreach (var t in s.Targets) m = System.Math.Max(m, MaxConstant(t));
        foreach (var v in s.Values) m = System.Math.Max(m, MaxConstant(v));
        m = System.Math.Max(m, MaxConstant(s.Cond));
        m = System.Math.Max(m, MaxConstant(s.FuncName));
        return m;
    }
    /// <summary>
    /// Depth-first: a statement's head is checked before its Body and ElseBody, so a ghost can land
    /// inside a nested block. False means no statement uses a higher constant, and the caller
    /// appends the ghost at the end.
    /// </summary>
    static bool InsertBefore(List<Engine_KoreAst.Stmt> body, int ghost, Engine_KoreAst.Stmt mention)
    {
        for (int i = 0; i < body.Count; i++)
        {
            var s = body[i];
            if (MaxConstantInHead(s) > ghost) { body.Insert(i, mention); return true; }
            if (InsertBefore(s.Body, ghost, mention)) return true;
            if (InsertBefore(s.ElseBody, ghost, mention)) return true;
        }
        return false;
    }

    /// <summary>
    /// The message reads "path pc=N OP: what", with "-" in place of the opcode when pc is out of
    /// range.
    /// </summary>
    private Engine_KoreAst.DecompileException Fail(int pc, string what)
        => new(_path + " pc=" + pc + " " + (pc >= 0 && pc < _ins.Length ? _ins[pc].Op.ToString() : "-") + ": " + what);

    // ---------------------------------------------------------------
    // Scope recovery
    //
    // _active[pc][reg] is the index of the first locvar live at pc in
    // that register, or -1. A locvar without a recorded register takes
    // the next slot among the locvars live at that pc.
    // ---------------------------------------------------------------
    private void BuildScopes()
    {
        int n = _ins.Length;
        int stride = _f.MaxStackSize + 4;
        // n+1 rows, so the pc just past the last instruction has a row as well.
        _active = new int[n + 1][];
        for (int pc = 0; pc <= n; ++pc)
        {
            _active[pc] = new int[stride];
            Array.Fill(_active[pc], -1);
        }
        for (int pc = 0; pc <= n; ++pc)
        {
            var act = _active[pc];
            int auto = 0;
            for (int i = 0; i < _locvars.Count; ++i)
            {
                var v = _locvars[i];
                if (v.StartPc > pc || pc >= v.EndPc) continue;
                // Locals without a register take consecutive slots by list order among those live
                // at pc: two such locals live at once get 0 and 1.
                int reg = v.Reg >= 0 ? v.Reg : auto++;
                // The first local in list order keeps a register, so the order of _locvars decides
                // which of two overlapping locals is reported.
                if (reg >= 0 && reg < stride && act[reg] < 0) act[reg] = i;
            }
        }
    }

    // Orders locvars by start pc, then by register where both have one.
    private static void SortLocvars(List<Engine_KoreChunk.LocVar> vars)
    {
        // With equal StartPc and either register missing, neither is less, so the stable sort
        // keeps their existing order.
        StableSort(vars, (a, b) => a.StartPc != b.StartPc ? a.StartPc < b.StartPc
                                   : a.Reg >= 0 && b.Reg >= 0 ? a.Reg < b.Reg
                                   : false);   // equal StartPc, no registers
    }

    // Stripped sources record no locals: seed the parameters, the vararg
    // `arg`, and each for loop's hidden and loop variables.
    static List<Engine_KoreChunk.LocVar> SeedLocals(Engine_KoreChunk.Proto proto, SortedSet<string> reserved)
    {
        var result = new List<Engine_KoreChunk.LocVar>();
        int n = proto.Code.Length;
        var taken = new SortedSet<string>(reserved, StringComparer.Ordinal);
        // Appends _2, _3 and so on until the name is neither taken nor an invalid identifier, then
        // reserves it: "i" already taken becomes "i_2".
        string Fresh(string baseName)
        {
            string name = baseName; int i = 2;
            while (taken.Contains(name) || !Engine_KoreAst.IsIdentifier(name)) { name = baseName + "_" + i; i++; }
            taken.Add(name); return name;
        }
        for (int i = 0; i < proto.NumParams; i++)
            result.Add(new Engine_KoreChunk.LocVar(Fresh(i == 0 ? "self" : "arg" + i), 0, n, i));
        if ((proto.IsVararg & 1) != 0)
            result.Add(new Engine_KoreChunk.LocVar("arg", 0, n, proto.NumParams));
        for (int pc = 0; pc < n; pc++)
        {
            var ins = proto.Ins[pc];
            // FORPREP jumps to its FORLOOP at `body`. Example: FORPREP at pc 4 with sBx 3 gives
            // body 8, hidden variables over [4,9) and the visible variable at A+3 over [5,8).
            if (ins.Op == Engine_KoreOpcodes.Lua51Op.FORPREP)
            {
                int body = pc + 1 + ins.SBx;
                result.Add(new Engine_KoreChunk.LocVar("(for index)", pc, body + 1, ins.A));
                result.Add(new Engine_KoreChunk.LocVar("(for limit)", pc, body + 1, ins.A + 1));
                result.Add(new Engine_KoreChunk.LocVar("(for step)", pc, body + 1, ins.A + 2));
                result.Add(new Engine_KoreChunk.LocVar(Fresh("i"), pc + 1, body, ins.A + 3));
            }
            else if (ins.Op == Engine_KoreOpcodes.Lua51Op.JMP)
            {
                int body = pc + 1 + ins.SBx;
                // A JMP right after a test instruction is a conditional branch, not a generic-for
                // entry.
                if (pc > 0 && IsTestOp(proto.Ins[pc - 1].Op)) continue;
                if (!(body > pc && body + 1 < n)) continue;
                var guard = proto.Ins[body]; var close = proto.Ins[body + 1];
                // A Lua 5.1 generic for enters with a JMP to TFORLOOP, followed by a JMP back to
                // the instruction after the entry. Example: entry JMP at 10 with sBx 4 reaches
                // TFORLOOP at 15, and the JMP at 16 needs sBx -6 to reach 11.
                if (guard.Op != Engine_KoreOpcodes.Lua51Op.TFORLOOP || close.Op != Engine_KoreOpcodes.Lua51Op.JMP
                    || body + 2 + close.SBx != pc + 1) continue;
                result.Add(new Engine_KoreChunk.LocVar("(for generator)", pc, body + 2, guard.A));
                result.Add(new Engine_KoreChunk.LocVar("(for state)", pc, body + 2, guard.A + 1));
                result.Add(new Engine_KoreChunk.LocVar("(for control)", pc, body + 2, guard.A + 2));
                // TFORLOOP's C is the count of loop variables, named k, v, v2, v3 and so on from
                // register A+3.
                for (int i = 0; i < guard.C; i++)
                    result.Add(new Engine_KoreChunk.LocVar(Fresh(i == 0 ? "k" : i == 1 ? "v" : "v" + i), pc + 1, body, guard.A + 3 + i));
            }
        }
        // The span writes Seeded into the list's elements in place; DeclareInferredLocal leaves
        // seeded locals alone when cutting, removing or widening.
        var span = CollectionsMarshal.AsSpan(result);
        for (int i = 0; i < span.Length; i++) span[i].Seeded = true;
        SortLocvars(result);
        return result;
    }

    private Exception DeclareInferredLocal(string why, int reg, int pc, int scopeEnd, Engine_KoreAst.Expr? hint, int knownWrite = -1)
    {
        // Inference cannot run while probing.
        if (_probing) throw new Engine_KoreAst.DecompileException("probe needs inference");
        int declPc = -1;
        int carrierPc = -1;
        int latest = knownWrite >= 0 ? knownWrite : LastWriteBefore(reg, pc);
        int valueBegin = -1;
        // While ValueChainStart reports an inline start, the search steps back to the write before
        // that chain start, clipped to the latest statement start when that start lies inside the
        // chain.
        while (true)
        {
        bool inlineStart = false;
        valueBegin = latest >= 0 ? ValueChainStart(latest, reg, out inlineStart) : -1;
        if (valueBegin < 0 || !inlineStart) break;
        if (_lastStmtStart <= latest && _lastStmtStart > valueBegin) valueBegin = _lastStmtStart;
        latest = LastWriteBefore(reg, valueBegin);
        knownWrite = -1;
        }
        // A chain counts only if no loop or jump-closed block separates its start from the use.
        bool chained = valueBegin >= 0 && !IsInsideClosedStructure(valueBegin, pc);
        if (TraceEnabled) Trace(
            $"{_path}   declare r{reg} use={pc} known={knownWrite} latest={latest} chain_start={valueBegin} chained={(chained ? 1 : 0)} last_stmt={_lastStmtStart}");
        bool fixedWrite = knownWrite >= 0;
        if (chained) { declPc = latest; }
        else
        {
        // Otherwise the nearest write that may declare is taken. A write inside a closed structure
        // is kept as a carrier, unless its own chain start lies outside, which makes it a chained
        // declaration.
        for (int writePc = pc - 1; writePc >= 0; --writePc)
        {
            if (InstructionWrites(writePc, reg) && CanDeclare(writePc) && !FrameBelowBetween(writePc, pc, reg))
            {
                if (IsInsideClosedStructure(writePc, pc)) { if (ValueChainStart(writePc, reg) is >= 0 and var s && !IsInsideClosedStructure(s, pc)) { declPc = writePc; chained = true; valueBegin = s; break; } if (carrierPc < 0) carrierPc = writePc; continue; }
                declPc = writePc;
                break;
            }
        }
        // Fallback order: a found write, then the caller's known write, then the carrier; with
        // none of these the search fails.
        if (declPc >= 0) fixedWrite = false;
        if (declPc < 0 && fixedWrite) declPc = knownWrite;
        if (declPc < 0 && carrierPc < 0) throw Fail(pc, "cannot find the declaration of register " + reg);

        if (declPc < 0) declPc = carrierPc;
        }
        // The scope is widened to the end of whatever encloses the declaration, or the chain start
        // when chained.
        scopeEnd = Math.Max(scopeEnd, ScopeEndFor(chained ? valueBegin : declPc));

        int startPc = declPc + 1;
        // A declaration inside a closed structure whose value is used after it is hoisted to span
        // the whole function, reusing the name of an existing local on that register when there is
        // one.
        if (!chained && !fixedWrite && IsInsideClosedStructure(declPc, pc))
        {
            foreach (var old in _locvars)
                if (old.StartPc == 0 && old.Reg == reg)
                    throw Fail(pc, "register " + reg + " already hoisted");
            string routine = string.Empty;
            foreach (var old in _locvars)
                if (old.Reg == reg && old.StartPc > 0 && routine.Length == 0) routine = old.Name;
            // Names starting with '(' are hidden for-loop locals and survive the removal.
            _locvars.RemoveAll(v => v.Reg == reg && v.StartPc > 0 && !(v.Name.Length != 0 && v.Name[0] == '('));
            var declared = new Engine_KoreChunk.LocVar { Name = routine.Length == 0 ? NameForLocal(hint, reg) : routine, StartPc = 0, EndPc = _ins.Length, Reg = reg };
            _locvars.Add(declared); SortLocvars(_locvars);
            if (TraceEnabled) Trace($"{_path} hoist local {declared.Name} r{reg} to the function start");
            throw new RestartInferenceException();
        }
        // In Lua 5.1 a CLOSURE is followed by one pseudo-instruction per upvalue, so the local
        // starts after them: a two-upvalue closure at pc 7 gives startPc 10.
        if (_ins[declPc].Op == Engine_KoreOpcodes.Lua51Op.CLOSURE)
            startPc += _f.Protos[_ins[declPc].Bx].Nups;
        // NEWTABLE's B and C encode array and hash sizes; the local starts after the constructor's
        // last store. SETTABLE stores count up to the hash size, SETLIST adds B items (B of 0
        // fills the rest), and C of 0 skips the extra count word.
        if (_ins[declPc].Op == Engine_KoreOpcodes.Lua51Op.NEWTABLE)
        {
            int hash = FloatingByteToInt(_ins[declPc].C);
            int array = FloatingByteToInt(_ins[declPc].B);
            int hashStores = 0;
            int arrayItems = 0;
            int lastStore = declPc;
            for (int i = declPc + 1; i < _ins.Length; ++i)
            {
                var k = _ins[i];
                if (k.Op == Engine_KoreOpcodes.Lua51Op.SETTABLE && k.A == reg) { if (hashStores >= hash) break; hashStores++; lastStore = i; }
                else if (k.Op == Engine_KoreOpcodes.Lua51Op.SETLIST && k.A == reg)
                {
                    if (arrayItems >= array && array > 0) break;
                    arrayItems += k.B == 0 ? array - arrayItems : k.B;
                    lastStore = i;
                    if (k.C == 0) i++;
                }
                else if ((k.Op == Engine_KoreOpcodes.Lua51Op.SETTABLE || k.Op == Engine_KoreOpcodes.Lua51Op.SETLIST) && k.A > reg) continue;
                else if (IsTestOp(k.Op) && k.Op is not (Engine_KoreOpcodes.Lua51Op.EQ or Engine_KoreOpcodes.Lua51Op.LT or Engine_KoreOpcodes.Lua51Op.LE) && k.A > reg) continue;
                else if (k.Op == Engine_KoreOpcodes.Lua51Op.JMP && k.SBx > 0 && ConstructorResumesAt(i + 1 + k.SBx, reg)) continue;
                else if (IsPureOperand(i) && !InstructionWrites(i, reg) && !IsOperandOf(i, reg)) continue;
                else break;
            }
            startPc = lastStore + 1;
        }
        {
            // If an unseeded local on this register already starts at startPc, its end is widened
            // instead of adding a duplicate; an end that cannot grow means inference has no
            // progress left.
            var vars = CollectionsMarshal.AsSpan(_locvars);
            for (int i = 0; i < vars.Length; i++)
            {
                ref var old = ref vars[i];
                if (old.StartPc == startPc && !old.Seeded && RegisterOfLocvarIn(_locvars, i) == reg)
                {
                    int oldEnd = Math.Max(scopeEnd, EnclosingStructureEnd(pc, old.StartPc - 1));
                    if (old.EndPc >= oldEnd) throw Fail(pc, "register " + reg + " already declared at " + startPc);
                    old.EndPc = oldEnd;
                    if (TraceEnabled) Trace($"{_path} extend local {old.Name} r{reg} to {old.EndPc}");
                    throw new RestartInferenceException();
                }
            }
            var declared = new Engine_KoreChunk.LocVar { Name = NameForLocal(hint, reg), StartPc = startPc, EndPc = System.Math.Max(scopeEnd, startPc), Reg = reg };
            // Unseeded locals on this or higher registers that are live across the LOADNIL are cut
            // off at it.
            if (_ins[declPc].Op == Engine_KoreOpcodes.Lua51Op.LOADNIL)
            {
                var existing = CollectionsMarshal.AsSpan(_locvars);
                for (int i = 0; i < existing.Length; i++)
                {
                    ref var old = ref existing[i];
                    if (old.Reg >= reg && !old.Seeded && old.StartPc <= declPc && old.EndPc > declPc)
                    {
                        if (TraceEnabled) Trace($"{_path} end local {old.Name} r{reg} at {declPc}: declaration of {declared.Name}");
                        old.EndPc = declPc;
                    }
                }
            }
            // Unseeded locals on the same register nested inside the new range are dropped in
            // favour of the new local.
            _locvars.RemoveAll(v => v.Reg == reg && !v.Seeded && v.StartPc > declared.StartPc && v.EndPc <= declared.EndPc);
            _locvars.Add(declared); SortLocvars(_locvars);
        if (TraceEnabled) Trace($"{_path} infer local {declared.Name} r{reg} [{declared.StartPc},{declared.EndPc}) at {pc}: {why}");
        if (TraceEnabled) for (int i = 0; i < _locvars.Count; i++)
        {
            var old = _locvars[i];
            if (old.Reg == reg && i != _locvars.Count - 1) if (TraceEnabled) Trace($"{_path}   (r{reg} also holds {old.Name} [{old.StartPc},{old.EndPc}))");
        }
        throw new RestartInferenceException();
        }
    }

    // A value assigned to a register inside a loop body or a closing jump's
    // block is not in scope across it.
    private bool IsInsideClosedStructure(int writePc, int usePc)
    {
        // The write sits inside a loop that ends before the use.
        foreach (var loop in _loops)
            if (loop.Start <= writePc && writePc <= loop.End && loop.End < usePc) return true;
        // Any earlier JMP landing after the write and at or before the use closes the write's
        // block. Example: JMP at 2 with sBx 4 targets 7, so a write at 5 used at 9 is closed.
        for (int i = 0; i < writePc; i++)
        {
            if (_ins[i].Op != Engine_KoreOpcodes.Lua51Op.JMP) continue;
            int target = i + 1 + _ins[i].SBx;
            if (writePc < target && target <= usePc) return true;
        }
        return false;
    }

    // The register of a locvar. One without a recorded register (-1) gets the
    // count of earlier locvars live at its start pc.
    private static int RegisterOfLocvarIn(List<Engine_KoreChunk.LocVar> vars, int index)
    {
        var v = vars[index];
        if (v.Reg >= 0) return v.Reg;
        // Only entries before index in the list are counted, so this depends on the sorted order:
        // two earlier locals live at its start give register 2.
        int reg = 0;
        for (int i = 0; i < vars.Count; i++)
        {
            if (i == index) break;
            var other = vars[i];
            if (other.StartPc <= v.StartPc && v.StartPc < other.EndPc) reg++;
        }
        return reg;
    }

    // Whether the table constructor in reg goes on storing at pc, past only
    // stores and operand loads into higher registers.
    private bool ConstructorResumesAt(int pc, int reg)
    {
        // True at the first store into reg; higher-register stores and pure operand loads are
        // skipped, and anything else, or the end of code, gives false.
        for (int i = pc; i < _ins.Length; i++)
        {
            var k = _ins[i];
            bool store = k.Op == Engine_KoreOpcodes.Lua51Op.SETTABLE || k.Op == Engine_KoreOpcodes.Lua51Op.SETLIST;
            if (store && k.A == reg) return true;
            if (store && k.A > reg) continue;
            if (IsPureOperand(i) && k.A > reg) continue;
            return false;
        }
        return false;
    }

    // Whether the instruction at pc stores reg into a local, global, upvalue or table slot.
    private bool IsStoreOf(int pc, int reg)
    {
        var ins = _ins[pc];
        switch (ins.Op)
        {
            case Engine_KoreOpcodes.Lua51Op.MOVE:
                // A MOVE only counts when its destination register is a local at pc.
                return ins.B == reg && IsLocalAt(pc, ins.A);
            case Engine_KoreOpcodes.Lua51Op.SETGLOBAL:
            case Engine_KoreOpcodes.Lua51Op.SETUPVAL:
                return ins.A == reg;
            case Engine_KoreOpcodes.Lua51Op.SETTABLE:
                return ins.C == reg;
            default:
                return false;
        }
    }

    // Whether the instruction at pc reads reg as an operand.
    private bool IsOperandOf(int pc, int reg)
    {
        // Operands at or above RkBit are constants and never match a register.
        bool Rk(int v) => v < RkBit && v == reg;
        var ins = _ins[pc];
        switch (ins.Op)
        {
            case Engine_KoreOpcodes.Lua51Op.MOVE:
            case Engine_KoreOpcodes.Lua51Op.UNM:
            case Engine_KoreOpcodes.Lua51Op.NOT:
            case Engine_KoreOpcodes.Lua51Op.LEN:
                return ins.B == reg;
            case Engine_KoreOpcodes.Lua51Op.GETTABLE:
                return ins.B == reg || Rk(ins.C);
            case Engine_KoreOpcodes.Lua51Op.SETTABLE:
                return ins.A == reg || Rk(ins.B) || Rk(ins.C);
            case Engine_KoreOpcodes.Lua51Op.SELF:
                return ins.B == reg || Rk(ins.C);
            case Engine_KoreOpcodes.Lua51Op.ADD:
            case Engine_KoreOpcodes.Lua51Op.SUB:
            case Engine_KoreOpcodes.Lua51Op.MUL:
            case Engine_KoreOpcodes.Lua51Op.DIV:
            case Engine_KoreOpcodes.Lua51Op.MOD:
            case Engine_KoreOpcodes.Lua51Op.POW:
            case Engine_KoreOpcodes.Lua51Op.EQ:
            case Engine_KoreOpcodes.Lua51Op.LT:
            case Engine_KoreOpcodes.Lua51Op.LE:
                return Rk(ins.B) || Rk(ins.C);
            case Engine_KoreOpcodes.Lua51Op.CONCAT:
                // CONCAT reads every register from B through C inclusive.
                return ins.B <= reg && reg <= ins.C;
            case Engine_KoreOpcodes.Lua51Op.TEST:
                return ins.A == reg;
            case Engine_KoreOpcodes.Lua51Op.TESTSET:
                return ins.B == reg;
            case Engine_KoreOpcodes.Lua51Op.CALL:
            case Engine_KoreOpcodes.Lua51Op.TAILCALL:
                // A call reads the function and its B-1 arguments, A through A+B-1; B of 0 reads
                // up to the stack top. Example: A=3, B=3 reads r3 to r5.
                return ins.B != 0 ? ins.A <= reg && reg < ins.A + ins.B : reg >= ins.A;
            case Engine_KoreOpcodes.Lua51Op.RETURN:
                // RETURN reads B-1 values starting at A; B of 0 returns everything from A up.
                return ins.B != 0 ? ins.A <= reg && reg < ins.A + ins.B - 1 : reg >= ins.A;
            case Engine_KoreOpcodes.Lua51Op.SETLIST:
                // SETLIST reads the table at A and B items after it; B of 0 reads up to the top.
                return ins.B != 0 ? ins.A <= reg && reg <= ins.A + ins.B : reg >= ins.A;
            case Engine_KoreOpcodes.Lua51Op.SETGLOBAL:
            case Engine_KoreOpcodes.Lua51Op.SETUPVAL:
                return ins.A == reg;
            case Engine_KoreOpcodes.Lua51Op.FORLOOP:
            case Engine_KoreOpcodes.Lua51Op.FORPREP:
                // The numeric for's index, limit and step live in A through A+2.
                return ins.A <= reg && reg <= ins.A + 2;
            case Engine_KoreOpcodes.Lua51Op.TFORLOOP:
                return ins.A <= reg && reg <= ins.A + 2;
            case Engine_KoreOpcodes.Lua51Op.CLOSURE:
                var proto = _f.Protos[ins.Bx];
                // Upvalue captures are the pseudo-instructions after the CLOSURE; a MOVE among
                // them reads its B register.
                for (int i = 0; i < proto.Nups; i++)
                {
                    var up = _ins[pc + 1 + i];
                    if (up.Op == Engine_KoreOpcodes.Lua51Op.MOVE && up.B == reg) return true;
                }
                return false;
            default:
                return false;
        }
    }
}
