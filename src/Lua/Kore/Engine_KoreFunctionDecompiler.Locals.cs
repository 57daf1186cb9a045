using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static Peldelix.Lua.Kore.Engine_KoreAst;
using static Peldelix.Lua.Kore.Engine_KoreOpcodes.Lua51Op;
namespace Peldelix.Lua.Kore;
internal sealed partial class Engine_KoreFunctionDecompiler
{
    /// <summary>
    /// Reports whether the instruction at pc stores into reg, following Lua 5.1 operand layouts.
    /// Ranged opcodes are checked against their full target span, not only A.
    /// </summary>
    private bool InstructionWrites(int pc, int reg)
    {
        var i = _ins[pc];
        switch (i.Op)
        {
            case MOVE: case LOADK: case LOADBOOL: case GETUPVAL: case GETGLOBAL:
            case GETTABLE: case NEWTABLE: case ADD: case SUB: case MUL: case DIV:
            case MOD: case POW: case UNM: case NOT: case LEN: case CONCAT:
            case TESTSET: case CLOSURE:
                return i.A == reg;
            case LOADNIL:
                // LOADNIL clears an inclusive range, so LOADNIL A=2 B=4 writes 2, 3 and 4.
                return i.A <= reg && reg <= i.B;
            case SELF:
                return i.A == reg || i.A + 1 == reg;
            case CALL:
                // CALL yields C-1 results, so C=3 writes A and A+1. C=0 means the results run to
                // the stack top, so every register from A upward counts.
                return i.C != 0 ? i.A <= reg && reg < i.A + i.C - 1 : i.A <= reg;
            case VARARG:
                // VARARG uses B the same way: B-1 values, or B=0 for an open count.
                return i.B != 0 ? i.A <= reg && reg < i.A + i.B - 1 : i.A <= reg;
            case TFORLOOP:
                // TFORLOOP fills the C loop variables, which start at A+3.
                return i.A + 3 <= reg && reg < i.A + 3 + i.C;
            case FORLOOP:
            case FORPREP:
                // These "write" R(A..A+3), but FORPREP/FORLOOP are our loop
                // control, not source statements.
                return i.A <= reg && reg <= i.A + 3;
            default:
                return false;
        }
    }
    /// <summary>
    /// Derives a readable, unique name from the expression stored into reg. For example, a call to
    /// global `GetPlayerName` gives meth `PlayerName`, and the case pass below turns that into
    /// `player_name`.
    /// </summary>
    private string NameForLocal(Expr hint, int reg)
    {
        string name = string.Empty;
        if (hint != null)
        {
            switch (hint.Kind)
            {
                case ExprKind.Call: case ExprKind.MethodCall:
                {
                    // `GetFish()` -> `fish`, `IsRunning()` -> `is_running`.
                    string meth = hint.Kind == ExprKind.MethodCall ? hint.Name : "";
                    Expr f = hint.A;
                    if (hint.Kind == ExprKind.Call && f != null)
                    {
                        // For a plain call the name comes from the callee. A string-keyed index
                        // such as `obj.GetX` gives its key, and a global or local callee gives its
                        // own name; any other callee leaves meth empty.
                        if (f.Kind == ExprKind.Index && f.B.Kind == ExprKind.String) meth = f.B.Name;
                        else if (f.Kind == ExprKind.Global || f.Kind == ExprKind.Local) meth = f.Name;
                    }
                    // The length checks keep a bare `Get` or `Is` unchanged instead of turning it
                    // into an empty name or `is_`.
                    if (meth.StartsWith("Get", StringComparison.Ordinal) && meth.Length > 3)
                        meth = meth.Substring(3);
                    else if (meth.StartsWith("Is", StringComparison.Ordinal) && meth.Length > 2)
                        meth = "is_" + meth.Substring(2);
                    name = meth;
                    break;
                }
                case ExprKind.Index:
                    if (hint.B.Kind == ExprKind.String) name = hint.B.Name;
                    break;
                case ExprKind.Local: case ExprKind.Upvalue: case ExprKind.Global:
                    name = hint.Name;
                    break;
                case ExprKind.Table: name = "t"; break;
                case ExprKind.Function: name = "fn"; break;
                case ExprKind.String: name = "str"; break;
                case ExprKind.Number: name = "n"; break;
            }
        }
        // Lua-style identifier: `FISH` -> `fish`, `my-var` -> `myvar`,
        // `GetX` -> `get_x`.
        var sb = string.Empty;
        // Drops every character other than ASCII letters, digits and underscore.
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (char.IsAsciiLetterUpper(c))
            {
                // An underscore is inserted only where a lowercase letter or digit is followed by
                // a capital, so `getHTTPPort` becomes `get_httpport`: the capital run stays
                // together and an existing underscore is not doubled.
                if (i > 0 && !char.IsAsciiLetterUpper(name[i - 1]) && name[i - 1] != '_') sb += "_";
                sb += char.ToLowerInvariant(c);
            }
            else if (char.IsAsciiLetterOrDigit(c) || c == '_')
                sb += c;
        }
        // A hint that yields nothing usable, such as a Nil expression, falls back to `v` plus the
        // register, so register 4 gives `v4`.
        if (sb.Length == 0 || !IsIdentifier(sb)) sb = "v" + reg;
        // Rebuilt on each call from the reserved names and every local in _locvars, whatever its
        // scope, so names are unique across the whole function.
        var used = new SortedSet<string>(_reservedNames, StringComparer.Ordinal);
        foreach (var lv in _locvars) used.Add(lv.Name);
        string cand = sb;
        // The bare name is tried first, then suffixes starting at 2. If `fish` and `fish_2` are
        // both taken, the result is `fish_3`.
        for (int n = 2; used.Contains(cand) || !IsIdentifier(cand); n++)
            cand = sb + "_" + n;
        return cand;
    }
    /// <summary>
    /// Returns the _locvars index of the local occupying reg at pc, or a negative value when there
    /// is none. pc is clamped to [0, _ins.Length], so _active must hold _ins.Length + 1 windows.
    /// </summary>
    private int LocalIndexAt(int pc, int reg)
    {
        if (pc < 0) pc = 0;
        if (pc > _ins.Length) pc = _ins.Length;
        int[] win = _active[pc];
        if (reg < 0 || reg >= win.Length) return -1;
        return win[reg];
    }
    private bool IsLocalAt(int pc, int reg) => LocalIndexAt(pc, reg) >= 0;
    private string LocalNameAt(int pc, int reg)
    {
        int idx = LocalIndexAt(pc, reg);
        // A register with no live local prints as `r` plus its number, for example `r5`.
        return idx >= 0 ? _locvars[idx].Name : "r" + reg;
    }
    /// <summary>
    /// Lists, in declaration order, the locals whose scope opens exactly at pc. It skips ranges
    /// that end before they start, entries already in _claimedLocvars, and names starting with '(',
    /// which Lua uses for internal control slots. A range with EndPc equal to StartPc still passes.
    /// </summary>
    private List<int> LocalsStartingAt(int pc)
    {
        var list = new List<int>();
        for (int k = 0; k < _locvars.Count; k++)
        {
            var lv = _locvars[k];
            if (lv.StartPc != pc || lv.EndPc < lv.StartPc || _claimedLocvars.Contains(k)) continue;
            if (lv.Name.Length > 1 && lv.Name[0] == '(') continue;
            list.Add(k);
        }
        return list;
    }
    /// <summary>
    /// Uses the recorded Reg when it is known. Otherwise it counts the earlier locals that hold a
    /// slot at this local's start, because locals stack upward. For example, with a [0,10), b
    /// [3,10) and c [5,8), c gets register 2.
    /// </summary>
    private int RegisterOfLocvar(int index)
    {
        var lv = _locvars[index];
        if (lv.Reg >= 0) return lv.Reg;
        int reg = 0;
        // A dead (empty-range) local also counts earlier neighbours that end exactly where it
        // starts, because those still sat below it when it was declared.
        bool emptyStride = lv.EndPc <= lv.StartPc;
        for (int k = 0; k < index; k++)
        {
            var other = _locvars[k];
            if (other.StartPc <= lv.StartPc && lv.StartPc < other.EndPc) reg++;
            else if (emptyStride && other.StartPc < lv.StartPc && other.EndPc == lv.StartPc) reg++;
            // Dead names take a slot but are never bound, even next to each
            // other, so registers stay put.
            else if (other.StartPc == lv.StartPc && other.EndPc == other.StartPc) reg++;
        }
        return reg;
    }
    /// <summary>
    /// Works in three passes: it records loops from FORPREP and JMP shapes, then adds extra loops
    /// found from inner back jumps, then classifies the While loops and fills in their body bounds.
    /// </summary>
    private void BuildLoops()
    {
        int n = _ins.Length;
        for (int i = 0; i < n; i++)
        {
            var ins = _ins[i];
            if (ins.Op == FORPREP)
            {
                // FORPREP jumps to its FORLOOP at i+1+sBx. A FORPREP at 4 with sBx 6 puts the
                // FORLOOP, End and BodyEnd at 11, and Exit at 12.
                var loop = new Loop
                {
                    Kind = LoopKind.NumFor,
                    Start = i,
                    BodyStart = i + 1,
                    End = i + 1 + ins.SBx,
                    BodyEnd = i + 1 + ins.SBx,
                    Exit = i + 1 + ins.SBx + 1,
                };
                _loops.Add(loop);
            }
            else if (ins.Op == JMP)
            {
                // A generic for is a forward JMP to a TFORLOOP that is followed by a JMP back to
                // the body start. With the JMP at 3 and the TFORLOOP at 9, the JMP at 10 needs sBx
                // -7 to land on 4.
                int target = i + 1 + ins.SBx;
                if (target > i && target < n
                    && _ins[target].Op == TFORLOOP
                    && target + 1 < n && _ins[target + 1].Op == JMP
                    && target + 2 + _ins[target + 1].SBx == i + 1)
                {
                    var loop = new Loop
                    {
                        Kind = LoopKind.GenFor,
                        Start = i,
                        BodyStart = i + 1,
                        BodyEnd = target,
                        End = target + 1,
                        Exit = target + 2,
                    };
                    _loops.Add(loop);
                }
                else if (target <= i)
                {
                    // A back jump right after a TFORLOOP belongs to a generic for that was already
                    // recorded from its opening JMP.
                    if (i > 0 && _ins[i - 1].Op == TFORLOOP) continue;
                    bool claimed = false;
                    // The span is fetched anew for each back jump because the Add below can
                    // reallocate the list. Writing through the ref changes the stored element
                    // itself.
                    Span<Loop> ll = CollectionsMarshal.AsSpan(_loops);
                    for (int j = 0; j < ll.Length; j++)
                    {
                        ref var other = ref ll[j];
                        // Several back jumps to the same head merge into one loop, whose End is
                        // the furthest of those jumps.
                        if ((other.Kind == LoopKind.While || other.Kind == LoopKind.Repeat) && other.Start == target)
                        {
                            other.End = Math.Max(other.End, i);
                            other.Exit = other.End + 1;
                            claimed = true;
                        }
                    }
                    if (!claimed)
                    {
                        // Kind is left at its default value here; only the later passes look at
                        // Kind to reclassify.
                        var loop = new Loop { Start = target, End = i, Exit = i + 1 };
                        _loops.Add(loop);
                    }
                }
            }
        }
        // Extra loops are gathered in a separate list and appended after the foreach, because
        // changing a List<T> during enumeration throws.
        var extra = new List<Loop>();
        foreach (var loop in _loops)
        {
            if (loop.Kind != LoopKind.While) continue;
            for (int i = loop.Start; i < loop.End; i++)
            {
                var ins = _ins[i];
                if (ins.Op != JMP) continue;
                // An unpaired inner back jump to the head qualifies only when an earlier unpaired
                // jump in the loop lands just past it. Such a jump becomes the End of an extra
                // loop.
                if (i + 1 + ins.SBx != loop.Start) continue;
                if (IsPairedJump(i)) continue;
                bool continueSeen = false;
                for (int j = loop.Start; j < i; j++)
                {
                    var ji = _ins[j];
                    if (ji.Op == JMP && !IsPairedJump(j) && j + 1 + ji.SBx == i + 1)
                        continueSeen = true;
                }
                if (!continueSeen) continue;
                var repeat = new Loop
                {
                    Start = loop.Start,
                    End = i,
                    Exit = i + 1,
                };
                extra.Add(repeat);
            }
        }
        _loops.AddRange(extra);
        Span<Loop> span = CollectionsMarshal.AsSpan(_loops);
        for (int i = 0; i < span.Length; i++)
        {
            ref var loop = ref span[i];
            if (loop.Kind != LoopKind.While) continue;
            // A While loop whose last instruction before the back jump is a test becomes Repeat,
            // because its condition sits at the bottom.
            if (loop.End > 0 && IsTestOp(_ins[loop.End - 1].Op))
                loop.Kind = LoopKind.Repeat;
            loop.BodyStart = loop.Start;
            loop.BodyEnd = loop.End;
        }
    }
    private bool LoopStartsAt(int pc)
    {
        foreach (var l in _loops)
            if (l.Start == pc && !l.Used) return true;
        return false;
    }
    /// <summary>
    /// Returns the index of the unused loop at pc with the largest End whose Exit does not pass
    /// blockEnd, or -1 if there is none.
    /// </summary>
    private int FindLoopStartingAt(int pc, int blockEnd)
    {
        int best = -1;
        for (int i = 0; i < _loops.Count; i++)
        {
            var l = _loops[i];
            if (l.Start != pc || l.Used || l.Exit > blockEnd + 1 || l.Exit > blockEnd) continue;
            if (best == -1 || l.End > _loops[best].End) best = i;
        }
        return best;
    }
    private Expr ConstExpr(int index, int line)
    {
        // A bad index fails outright. A constant kind outside the four cases below returns null.
        if (index < 0 || index >= _f.Constants.Count) throw Fail(-1, "constant index out of range");
        var c = _f.Constants[index];
        Expr e = null;
        switch (c.Type)
        {
            case Engine_KoreChunk.Constant.Kind.Nil:
                e = MakeExpr(ExprKind.Nil, line); break;
            case Engine_KoreChunk.Constant.Kind.Boolean:
                e = MakeExpr(c.Boolean ? ExprKind.True : ExprKind.False, line); break;
            case Engine_KoreChunk.Constant.Kind.Number:
                e = MakeExpr(ExprKind.Number, line); e.Number = c.Number; break;
            case Engine_KoreChunk.Constant.Kind.String:
                e = MakeExpr(ExprKind.String, line); e.Name = c.String; break;
        }
        return e;
    }
    /// <summary>
    /// Turns reg into an operand expression for the instruction at pc. Reading a pending slot
    /// consumes it: the slot is reset, so a second read without a new write takes the empty-slot
    /// path.
    /// </summary>
    private Expr RegExpr(int reg, int pc)
    {
        // A declared local always reads as that local, not as whatever
        // expression happens to be waiting in the slot.
        if (IsLocalAt(pc, reg))
        {
            var l = MakeExpr(ExprKind.Local, _ins[pc].Line);
            l.Name = LocalNameAt(pc, reg);
            return l;
        }
        ref var slot = ref _regs[reg];
        if (slot.Expr == null)
        {
            // Stock Lua's compiled-out dead store never assigns the register,
            // so it reads as nil.
            if (!_written[reg]) return MakeExpr(ExprKind.Nil, _ins[pc].Line);
            // A register that was written but already consumed is declared as a local that ends at
            // the scope of its last write. The value last read from it becomes the local's value.
            if (_stripped)
                throw DeclareInferredLocal("outlived", reg, pc, ScopeEndFor(LastWriteBefore(reg, pc)), _lastValue[reg], -1);
            throw Fail(pc, "read of register " + reg + " with no value");
        }
        // block-cross: the value was produced before the innermost open block began (Item1 is that
        // block's start), so it cannot be inlined inside the block.
        if (_stripped && !slot.Multi && _blockStack.Count > 0
            && slot.Pc < _blockStack[_blockStack.Count - 1].Item1)
            throw DeclareInferredLocal("block-cross", reg, pc, ScopeEndFor(slot.Pc), slot.Expr, slot.Pc);
        // loop-cond: the value was produced before _condFloor.
        if (_stripped && !slot.Multi && _condFloor >= 0 && slot.Pc < _condFloor)
            throw DeclareInferredLocal("loop-cond", reg, pc, ScopeEndFor(slot.Pc), slot.Expr, slot.Pc);
        // Hoisting over another register's compare is fine: the reader runs
        // right where the stored expression would have run.
        // A SETTABLE can both read the temp and write it; nothing can
        // slot in there.
        bool storeIntoTemp = _ins[pc].Op == SETTABLE && (_ins[pc].A == reg || _ins[pc].B == reg);
        if (_stripped && !slot.Multi && !storeIntoTemp)
        {
            // stack-above: a pending value in a higher register that this instruction does not use
            // would be skipped over. When ExtraValuesSource names reg, its extra values are
            // exempt, so reg 3 with extra 2 starts checking at 6.
            int reach = ExtraValuesSource(pc, out int extra) == reg ? reg + extra : reg;
            for (int r = reach + 1; r < _regs.Length; r++)
                if (_regs[r].Expr != null && !IsOperandOf(pc, r) && !IsLocalAt(pc, r))
                    throw DeclareInferredLocal("stack-above", reg, pc, ScopeEndFor(slot.Pc), slot.Expr, slot.Pc);
        }
        // A multiple-result expression only expands into a context that asks
        // for all its values. This register being referenced means it is being
        // forced down to one.
        if (slot.Multi && _stripped && !_grouping && !IsStoreOf(pc, reg))
            throw DeclareInferredLocal("multi-read", reg, slot.Pc + 1, ScopeEndFor(slot.Pc), null, slot.Pc);
        // A multi-value read hands over a wrapped Multi expression and clears the slot, just like
        // a single value.
        if (slot.Multi)
        {
            var m = MakeExpr(ExprKind.Multi, _ins[pc].Line);
            m.A = slot.Expr;
            slot = new Slot();
            return m;
        }
        var e = slot.Expr;
        // Stamps the producing pc on expressions that lack one. _lastValue keeps the value for the
        // `outlived` case above.
        if (e.Pc < 0) e.Pc = slot.Pc;
        _lastValue[reg] = e;
        slot = new Slot();
        return e;
    }
    private Expr RkExpr(int value, int pc)
    {
        // RK operands at or above RkBit index constants. KIndex keeps the constant's index so
        // callers can tell a constant operand from a register operand.
        if (value >= Engine_KoreOpcodes.RkBit)
        {
            var e = ConstExpr(value - Engine_KoreOpcodes.RkBit, _ins[pc].Line);
            e.KIndex = value - Engine_KoreOpcodes.RkBit;
            return e;
        }
        return RegExpr(value, pc);
    }
    private bool HasPending(int reg) => reg >= 0 && reg < _regs.Length && _regs[reg].Expr != null;
    /// <summary>
    /// Returns the first empty slot at or above from. With slots 2 and 3 pending and slot 4 empty,
    /// PendingTop(2) gives 4.
    /// </summary>
    private int PendingTop(int from)
    {
        int t = from;
        while (t < _regs.Length && _regs[t].Expr != null) t++;
        return t;
    }
    private void ClearPendingFrom(int from)
    {
        for (int i = from; i < _regs.Length; i++) _regs[i] = new Slot();
    }
    /// <summary>
    /// Handles a call or table frame based at baseReg that lands on a live local. It fails for
    /// locals it cannot move (no register, '(' names, scope opening at 0), aborts a probe, or
    /// otherwise shortens EndPc and throws RestartInferenceException. It returns normally only when
    /// no local is live there.
    /// </summary>
    private void CheckFrameOnLocal(int pc, int baseReg)
    {
        // A lent/discarded expression is normally paren-wrapped by AddArg,
        // so it can never extend a local live at its own line; a load
        // spilled there (numeric for body) does.
        if (!IsLocalAt(pc, baseReg)) return;
        int li = _active[pc][baseReg];
        ref var lv = ref CollectionsMarshal.AsSpan(_locvars)[li];
        if (lv.Reg < 0 || lv.Name.Length > 0 && lv.Name[0] == '(' || lv.StartPc == 0)
            throw Fail(pc, "call frame on local " + lv.Name);
        if (_probing) throw new DecompileException("probe needs inference");
        // The read it serves sits in an expression statement that
        // opens earlier (a parameter, or the condition the sequence began
        // in), so that is where the frame has to show.
        int floor = Math.Max(lv.StartPc, FrameStart(pc, baseReg));
        // Walks the blocks innermost-first. The first block that contains the pc just before the
        // local's start pulls the floor down to that block's statement start, but never below
        // StartPc.
        for (int b = _blockStack.Count; b-- > 0;)
            if (_blockStack[b].Item1 <= lv.StartPc - 1 && lv.StartPc - 1 < _blockStack[b].Item2)
            { floor = Math.Min(floor, Math.Max(_stmtStarts[b], lv.StartPc)); break; }
        // If the scope of the local's declaring instruction closes at or before pc, the local ends
        // there instead. The Max keeps EndPc at or above StartPc.
        int scopeEnd = ScopeEndFor(lv.StartPc - 1);
        if (scopeEnd <= pc) floor = Math.Min(floor, Math.Max(scopeEnd, lv.StartPc));
        lv.EndPc = floor;
        if (TraceEnabled)
            Trace($"{_path} shrink local {lv.Name} r{baseReg} to [{lv.StartPc},{lv.EndPc}): call frame at {pc}");
        throw new RestartInferenceException();
    }
    /// <summary>
    /// Gives the lowest register an instruction uses as a consecutive run, or -1. CONCAT runs from
    /// B to C. RETURN counts only for B=0 or two or more values. SETLIST's items begin at A+1.
    /// </summary>
    private int FrameOpBase(int pc)
    {
        ref var ins = ref _ins[pc];
        switch (ins.Op)
        {
            case NEWTABLE: case SELF: case CALL: case TAILCALL: case FORPREP:
                return ins.A;
            case CONCAT:
                return ins.B;
            case RETURN:
                return ins.B > 2 || ins.B == 0 ? ins.A : -1;
            case SETLIST:
                return ins.A + 1;
            default:
                return -1;
        }
    }
    /// <summary>
    /// True if some instruction strictly between from and to has a frame at or below reg.
    /// </summary>
    private bool FrameBelowBetween(int from, int to, int reg)
    {
        for (int k = from + 1; k < to; k++)
        {
            int p = FrameOpBase(k);
            if (p >= 0 && p <= reg) return true;
        }
        return false;
    }
    /// <summary>
    /// Walks back from pc while the instructions could belong to the same expression as pc, and
    /// returns the earliest such instruction.
    /// </summary>
    private int StatementStartBefore(int pc, int reg)
    {
        int start = pc;
        bool crossedJump = false;
        for (int k = pc - 1; k >= 0; k--)
        {
            ref var ins = ref _ins[k];
            bool operandFlow = false;
            if (ins.Op == JMP)
            {
                // Only a jump past pc, such as a condition's branch, keeps the walk going. A
                // backward or short jump stops it.
                operandFlow = k + 1 + ins.SBx > pc;
                crossedJump |= operandFlow;
            }
            else if (IsTestOp(ins.Op))
            {
                operandFlow = true;
                crossedJump = true;
            }
            else if (ins.Op == CALL)
            {
                // A CALL with C=1 discards its results, so it is a finished statement and the walk
                // stops there.
                operandFlow = ins.C != 1;
            }
            else if (ins.A == reg && InstructionWrites(k, reg) && ins.Op != SETTABLE)
            {
                // A load into reg joins the walk. LOADNIL joins only when its range ends exactly
                // at reg.
                operandFlow = ins.Op != LOADNIL || ins.B == reg;
            }
            else
            {
                // Any other pure operand joins only after a jump or test has been crossed.
                operandFlow = crossedJump && IsPureOperand(k);
            }
            if (!operandFlow) break;
            start = k;
        }
        return start;
    }
    /// <summary>
    /// Shortens local scopes that cannot hold as recorded. Each local shrinks at most once per
    /// call, at the first conflict found in its range, and the method returns whether any scope
    /// changed.
    /// </summary>
    private bool SanitiseScopes()
    {
        bool changed = false;
        foreach (ref var lv in CollectionsMarshal.AsSpan(_locvars))
        {
            if (lv.Reg < 0 || lv.Seeded || lv.StartPc == 0) continue;
            for (int pc = lv.StartPc; pc < lv.EndPc && pc < _ins.Length; pc++)
            {
                int plain = FrameOpBase(pc);
                int discardTop = -1;
                string discardWhy = "";
                // At a local's first pc, a higher-register sibling from the same multi-result CALL
                // or VARARG that ends sooner caps this local at the earliest such end.
                if (pc == lv.StartPc)
                {
                    int after = lv.StartPc - 1;
                    foreach (var lv2 in _locvars)
                        if (lv2.Reg > lv.Reg && !lv2.Seeded && lv2.StartPc == lv.StartPc && lv2.EndPc < lv.EndPc && after >= 0)
                            if ((_ins[after].Op == CALL || _ins[after].Op == VARARG) && InstructionWrites(after, lv.Reg) && InstructionWrites(after, lv2.Reg))
                                if (discardTop < 0 || lv2.EndPc < discardTop)
                                    discardTop = lv2.EndPc;
                    if (discardTop >= 0) discardWhy = "multi-result sibling";
                }
                // The following if/else chain runs only when no sibling cap was found; the else
                // branches bind to the inner if.
                if (discardTop < 0)
                if (plain >= 0 && plain <= lv.Reg)
                { discardTop = StatementStartBefore(FrameStart(pc, plain), lv.Reg); discardWhy = "frame"; }
                else if (pc > lv.StartPc && pc + 1 < lv.EndPc
                    && IsFreshLoad(pc, lv.Reg) && _ins[pc + 1].Op == GETTABLE && _ins[pc + 1].A == lv.Reg && _ins[pc + 1].B == lv.Reg)
                {
                    // Indexed temporary: a fresh load into the register followed by GETTABLE from
                    // it into itself. If the temporary is next used by a CALL or TAILCALL based at
                    // or below it, the cut moves to that frame's start; otherwise it stays at the
                    // load.
                    int discard = pc;
                    for (int k2 = pc + 2; k2 < _ins.Length; k2++)
                    {
                        if (IsOperandOf(k2, lv.Reg))
                        {
                            var o=_ins[k2]; if (o.Op!=CALL && o.Op!=TAILCALL || o.A > lv.Reg) break;
                            discard = FrameStart(k2, o.A);
                            break;
                        }
                        if (InstructionWrites(k2, lv.Reg)) break;
                    }
                    discardTop = StatementStartBefore(discard, lv.Reg); discardWhy = "indexed temporary";
                }
                else
                {
                    ref var firstUse = ref _ins[pc];
                    int keyK = -1;
                    // Key before value: the local is stored under a constant key, it was written
                    // just before, and this is the key constant's first use.
                    if (firstUse.Op == SETTABLE && firstUse.C == lv.Reg && firstUse.B >= Engine_KoreOpcodes.RkBit) keyK = firstUse.B - Engine_KoreOpcodes.RkBit;
                    if (firstUse.Op == SETGLOBAL && firstUse.A == lv.Reg) keyK = firstUse.Bx;
                    if (keyK >= 0 && pc > lv.StartPc && InstructionWrites(pc - 1, lv.Reg) && FirstConstantUse(keyK) == pc)
                    {
                        int start = FrameStart(pc, lv.Reg);
                        // The compiler numbers constants in the order it first meets them. So a
                        // higher-numbered constant first used earlier in the same frame means that
                        // frame opened after the key, and the scope ends at the frame start.
                        for (int k = start; k < pc && discardTop < 0; k++)
                            foreach (var gk in ConstantsOf(k))
                                if (gk > keyK && FirstConstantUse(gk) == k) discardTop = start;
                        discardWhy = "key before value";
                    }
                }
                if (discardTop >= 0)
                {
                    // Clamped so the scope never ends before it starts. It shrinks only when the
                    // result is strictly shorter than before.
                    discardTop = Math.Max(lv.StartPc, discardTop);
                    if (discardTop < lv.EndPc)
                    {
                        if (TraceEnabled)
                            Trace($"{_path} sanitise local {lv.Name} r{lv.Reg} [{lv.StartPc},{lv.EndPc}) -> [{lv.StartPc},{discardTop}): {discardWhy} at {pc}");
                        lv.EndPc = discardTop;
                        changed = true;
                        break;
                    }
                }
            }
        }
        return changed;
    }
    private bool IsFreshLoad(int pc, int reg)
    { var op = _ins[pc].Op; return (op == GETUPVAL || op == GETGLOBAL) && _ins[pc].A == reg; }
    /// <summary>
    /// Collects the constant indices an instruction references, either from Bx or from RK operands
    /// at or above RkBit.
    /// </summary>
    private List<int> ConstantsOf(int pc)
    {
        var op=_ins[pc]; var outList = new List<int>();
        void Rk(int v){if(v>=Engine_KoreOpcodes.RkBit)outList.Add(v-Engine_KoreOpcodes.RkBit);}
        switch(op.Op){case LOADK:outList.Add(op.Bx);break;case GETGLOBAL:case SETGLOBAL:outList.Add(op.Bx);break;case GETTABLE:case SELF:Rk(op.C);break;case SETTABLE:case ADD:case SUB:case MUL:case DIV:case MOD:case POW:case EQ:case LT:case LE:Rk(op.B);Rk(op.C);break;}
        return outList;
    }
    /// <summary>
    /// Builds the table lazily on first use. The backward scan lets the earliest pc win for each
    /// constant. Unused or out-of-range indices give -1.
    /// </summary>
    private int FirstConstantUse(int index)
    {
        if (_firstConstantUse.Count == 0)
        {
            _firstConstantUse.Clear();
            for (int i = 0; i < _f.Constants.Count; i++) _firstConstantUse.Add(-1);
            for (int pc = _ins.Length - 1; pc >= 0; pc--)
                foreach (var ci in ConstantsOf(pc))
                    if (ci >= 0 && ci < _firstConstantUse.Count) _firstConstantUse[ci] = pc;
        }
        return index >= 0 && index < _firstConstantUse.Count ? _firstConstantUse[index] : -1;
    }
    /// <summary>
    /// If the code at start opens with a condition whose test jumps reach exit, any live local
    /// written inside that condition and declared at or before start is ended at start, and
    /// inference restarts.
    /// </summary>
    private void ShrinkLocalsInCondition(int start, int exit)
    {
        // Only operand instructions may come before the first test. Reaching a JMP or a
        // non-operand first means there is no condition here.
        int cjump = start;
        while (cjump < _ins.Length && !IsTestOp(_ins[cjump].Op) && _ins[cjump].Op != JMP)
            if (!IsOperandOp(cjump)) return; else cjump++;
        if (cjump >= _ins.Length || !IsTestOp(_ins[cjump].Op)) return;
        bool take = false;
        // Walks the test+JMP pairs. The condition qualifies once a pair jumps to exit directly or
        // through JumpsTo.
        for (int k = cjump; k + 1 < _ins.Length && !take;)
        {
            if (IsTestOp(_ins[k].Op) && _ins[k + 1].Op == JMP)
            { int tgt = k + 2 + _ins[k + 1].SBx; take = JumpsTo(tgt, exit) || tgt == exit; k += 2; continue; }
            if (!IsOperandOp(k)) return; else k++;
        }
        if (!take) return;
        for (int pc = start; pc < cjump; pc++)
        {
            ref var ins = ref _ins[pc];
            // SETTABLE and SETLIST are skipped because their A is read, not written.
            if (ins.Op == SETTABLE || ins.Op == SETLIST || !IsLocalAt(pc, ins.A)) continue;
            int li = _active[pc][ins.A];
            ref var lv = ref CollectionsMarshal.AsSpan(_locvars)[li];
            if (lv.Reg >= 0 && !(lv.Name.Length > 0 && lv.Name[0] == '(') && lv.StartPc != 0 /* seeded parameters open at function entry */ && lv.StartPc <= start)
            {
                if (_probing) throw new DecompileException("probe needs inference");
                lv.EndPc = start;
                if (TraceEnabled)
                    Trace($"{_path} shrink local {lv.Name} r{ins.A} to [{lv.StartPc},{lv.EndPc}): loop condition at {start}");
                throw new RestartInferenceException();
            }
        }
    }
    /// <summary>
    /// Returns the first pc after every structure that encloses readPc and opened after declPc. It
    /// repeats until nothing moves. For example, with decl 2, read 10 and a loop [5,12] exiting at
    /// 13, best becomes 13; a jump at 7 to 15 then raises it to 15.
    /// </summary>
    private int EnclosingStructureEnd(int readPc, int declPc)
    {
        int best = readPc + 1;
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (var lp in _loops)
                if (lp.Start <= readPc && readPc <= lp.End && declPc < lp.Start && lp.Exit > best)
                { best = lp.Exit; changed = true; }
            for (int k = 0; k < readPc; k++)
                if ((_ins[k].Op == JMP || _ins[k].Op == FORPREP))
                { int tgt = k + 1 + _ins[k].SBx; if (declPc <= k && tgt > readPc && tgt > best) { best = tgt; changed = true; } }
            // The next round treats the structure's last pc as the read, so any enclosing
            // structure that spans it also counts.
            readPc = best - 1;
        }
        return best;
    }
}
