using System;
using System.Collections.Generic;
using static Peldelix.Lua.Kore.Engine_KoreAst;
using static Peldelix.Lua.Kore.Engine_KoreChunk;
using static Peldelix.Lua.Kore.Engine_KoreOpcodes;

namespace Peldelix.Lua.Kore
{
    // Turns one function's instruction list back into source.
    internal sealed partial class Engine_KoreFunctionDecompiler
    {
        // The number of constant slots used by the instructions before this pc.
        int ConstantsBefore(int pc)
        {
            // Starting at -1 makes the result 0 when no constant is used.
            int maximumIndex = -1;

            void rk(int value)
            {
                // An RK operand of 256 or more names constant value - 256, so 259 is constant 3.
                // Smaller values are registers and use no constant slot.
                if (value >= RkBit)
                {
                    maximumIndex = Math.Max(maximumIndex, value - RkBit);
                }
            }

            for (int step = 0; step < pc; step++)
            {
                ref Instr prior = ref _ins[step];
                switch (prior.Op)
                {
                    case Lua51Op.LOADK:
                    case Lua51Op.GETGLOBAL:
                    case Lua51Op.SETGLOBAL:
                        maximumIndex = Math.Max(maximumIndex, prior.Bx);
                        break;

                    case Lua51Op.GETTABLE:
                    case Lua51Op.SELF:
                        rk(prior.C);
                        break;

                    case Lua51Op.SETTABLE:
                    case Lua51Op.ADD:
                    case Lua51Op.SUB:
                    case Lua51Op.MUL:
                    case Lua51Op.DIV:
                    case Lua51Op.MOD:
                    case Lua51Op.POW:
                    case Lua51Op.EQ:
                    case Lua51Op.LT:
                    case Lua51Op.LE:
                        rk(prior.B);
                        rk(prior.C);
                        break;
                }
            }

            // The highest index plus one. For example, LOADK with Bx 4 and ADD with C 258 give
            // max(4, 2) + 1 = 5.
            return maximumIndex + 1;
        }

        // Whether the value in the given register is read by a later instruction before it is
        // overwritten or control branches away.
        bool IsOperandOfLater(int pc, int reg)
        {
            for (int next = pc + 1; next < _ins.Length; next++)
            {
                if (IsOperandOf(next, reg))
                {
                    return true;
                }
                // The scan follows straight-line code only. A read that comes after a jump, a test
                // or a return does not count.
                if (InstructionWrites(next, reg) || _ins[next].Op == Lua51Op.JMP
                    || IsTestOp(_ins[next].Op) || _ins[next].Op == Lua51Op.RETURN)
                {
                    return false;
                }
            }

            return false;
        }

        // Whether the register holds a pending number rather than a local.
        bool PendingIsNumber(int reg, int pc)
        {
            if (IsLocalAt(pc, reg))
            {
                return false;
            }
            Slot slot = _regs[reg];
            return slot.Expr != null && slot.Expr.Kind == ExprKind.Number;
        }

        // An operand whose pending expression was produced before that of an earlier operand
        // is closed into an anonymous local before it can be read.
        void CheckOperandOrder(int pc, params int[] operands)
        {
            // The cast picks the list overload; passing the array as it stands would bind to this
            // params overload again and recurse without end.
            CheckOperandOrder(pc, (IReadOnlyList<int>)operands);
        }

        void CheckOperandOrder(int pc, IReadOnlyList<int> operands)
        {
            int newest = -1;
            foreach (int operand in operands)
            {
                if (operand >= RkBit || IsLocalAt(pc, operand))
                {
                    continue;
                }
                ref Slot slot = ref _regs[operand];
                if (slot.Expr == null || slot.Multi)
                {
                    continue;
                }
                // Operands must have been produced in the order they are read. For example, if r1
                // was filled at pc 5 and r2 at pc 3, printing both inline would reverse their
                // evaluation, so r2 is declared as a local.
                if (slot.Pc < newest)
                {
                    throw DeclareInferredLocal("operand-order", operand, pc, ScopeEndFor(slot.Pc),
                        slot.Expr, slot.Pc);
                }
                // This holds the pc of the last operand that was checked, not the largest pc seen.
                newest = slot.Pc;
            }
        }

        string UpvalueName(int index)
        {
            // When no name is known, the upvalue gets a generated name; index 2 prints as
            // upvalue_2.
            return index < _upvalueNames.Count ? _upvalueNames[index] : "upvalue_" + index;
        }

        // Pulls one value out of a register: either the expression it still holds, or, once
        // it has been used, the local it was stored in.
        void CollectValue(int reg, int pc, List<Expr> values)
        {
            ref Slot slot = ref _regs[reg];
            // With no pending expression, a register that is a local, was never written, or comes
            // from stripped code is read by name.
            if ((IsLocalAt(pc, reg) || !_written[reg] || _stripped) && slot.Expr == null)
            {
                values.Add(RegExpr(reg, pc));
                return;
            }
            if (slot.Expr == null)
            {
                throw Fail(pc, "missing value in register " + reg);
            }
            if (slot.Multi)
            {
                slot = new Slot();
                return;
            }

            values.Add(slot.Expr);
            // Clearing the slot means the expression prints only once.
            slot = new Slot();
        }

        Expr BuildCall(int pc)
        {
            ref Instr ins = ref _ins[pc];
            ref Slot callee = ref _regs[ins.A];

            // When the callee register still holds a method reference awaiting its
            // call, the source was a method call rather than an indirect one.
            Expr target;
            int first = ins.A + 1;
            if (!IsLocalAt(pc, ins.A) && callee.Expr != null && callee.Expr.Kind == ExprKind.MethodCall)
            {
                target = callee.Expr.Clone();
                callee = new Slot();
                // The receiver in A + 1 is part of the method expression, so it is cleared and is
                // not read as an argument.
                _regs[ins.A + 1] = new Slot();
                first = ins.A + 2;
            }
            else
            {
                target = MakeExpr(ExprKind.Call, ins.Line);
                target.A = RegExpr(ins.A, pc);
            }
            target.Line = ins.Line;

            // B == 0 means the arguments run up to the top left by a multi-result value. Otherwise
            // B is the argument count plus one (self included): with A = 3 and B = 3 the arguments
            // are r4 and r5, and last is 6.
            int last = ins.B == 0 ? PendingTop(first) : ins.A + ins.B;
            for (int reg = first; reg < last; reg++)
            {
                CollectValue(reg, pc, target.Args);
            }
            if (TraceEnabled)
            {
                Trace($"{_path} call at {pc}: first_arg={first} last={last} args={target.Args.Count}");
            }

            // When the last argument was loaded on a later line than the call, the call spans
            // several lines and ends on that one.
            if (target.Args.Count > 0 && pc > 0 && target.EndLine == 0)
            {
                Instr prev = _ins[pc - 1];
                bool reads = prev.Op == Lua51Op.MOVE || prev.Op == Lua51Op.LOADK || prev.Op == Lua51Op.LOADBOOL
                    || prev.Op == Lua51Op.LOADNIL || prev.Op == Lua51Op.GETUPVAL || prev.Op == Lua51Op.GETGLOBAL
                    || prev.Op == Lua51Op.GETTABLE;
                // Only a load into the last argument register, on a later line than the call,
                // moves the end line.
                if (reads && prev.A == last - 1 && prev.Line > target.Line)
                {
                    target.EndLine = prev.Line;
                }
            }

            // A call or vararg passed as the last argument of a call with a fixed argument
            // count, truncated to one value, prints parenthesised.
            if (ins.B != 0 && target.Args.Count > 0)
            {
                Expr lastArg = target.Args[target.Args.Count - 1];
                if ((lastArg.Kind == ExprKind.Call || lastArg.Kind == ExprKind.MethodCall || lastArg.Kind == ExprKind.Vararg)
                    && lastArg.NResults == 1)
                {
                    lastArg.ParenCall = true;
                }
            }

            return target;
        }

        // Emits an assignment, appends any extra values queued for it, and groups the simple
        // assignments that directly follow it together with it.
        int EmitSet(int pc, Expr target, Expr value, List<Stmt> outList, in Ctx ctx)
        {
            int assignIndex = outList.Count;
            // The extra values are taken before the assignment is emitted, while the registers
            // above the source still hold them as pending.
            List<Expr> extra = TakeExtraValues(pc);
            EmitAssign(pc, target, value, outList, in ctx);

            int next = pc + 1;

            // While pending values remain in registers, the simple assignments that follow are
            // emitted here so they can be grouped with this one.
            _grouping = true;
            try
            {
                // This finds the lowest pending register. Only whether any pending register exists
                // matters; grouping continues while one does.
                int last = -1;
                for (int reg = 0; reg < _regs.Length; reg++)
                {
                    if (_regs[reg].Expr != null && !IsLocalAt(pc, reg))
                    {
                        last = reg;
                        break;
                    }
                }

                while (last >= 0 && next < _ins.Length)
                {
                    ref Instr alias = ref _ins[next];
                    if (alias.Op != Lua51Op.SETGLOBAL && alias.Op != Lua51Op.SETUPVAL
                        && alias.Op != Lua51Op.SETTABLE && !(alias.Op == Lua51Op.MOVE && IsLocalAt(next, alias.A)))
                    {
                        break;
                    }
                    int before = outList.Count;
                    next = ProcessSimpleNoGroup(next, outList, in ctx);
                    // A step that emitted no statement, or more than one, ends the group.
                    if (outList.Count != before + 1)
                    {
                        break;
                    }

                    last = -1;
                    for (int reg = 0; reg < _regs.Length; reg++)
                    {
                        if (_regs[reg].Expr != null && !IsLocalAt(next, reg))
                        {
                            last = reg;
                            break;
                        }
                    }
                }

                if (outList.Count > assignIndex + 1)
                {
                    GroupAssignments(outList, assignIndex);
                }

                if (extra.Count > 0)
                {
                    // Extra values can only be attached to a single Assign statement at
                    // assignIndex, which is what remains once the group is merged.
                    if (outList.Count != assignIndex + 1 || outList[assignIndex].Kind != StmtKind.Assign)
                    {
                        throw Fail(pc, "extra assignment values without an assignment");
                    }
                    outList[assignIndex].Values.AddRange(extra);
                }

                return next;
            }
            finally
            {
                // This runs even when Fail throws, so the flag never stays set past this call.
                _grouping = false;
            }
        }

        // Takes the values queued for an assignment and clears them from their registers, so a
        // later unrelated use of the same register is not mistaken for one of them.
        List<Expr> TakeExtraValues(int pc)
        {
            List<Expr> values = new List<Expr>();
            int first = ExtraValuesSource(pc, out int count);
            for (int reg = first + 1; reg <= first + count; reg++)
            {
                values.Add(_regs[reg].Expr);
                _regs[reg] = new Slot();
            }
            return values;
        }

        // Returns the assignment's source register, and in count how many registers directly
        // above it hold pending expressions that were produced before pc, each later than the
        // one below it, and are not read again afterwards. Returns -1 when the source is a
        // local or not a register.
        int ExtraValuesSource(int pc, out int count)
        {
            count = 0;
            Instr assign = _ins[pc];

            int target;
            switch (assign.Op)
            {
                case Lua51Op.SETGLOBAL:
                case Lua51Op.SETUPVAL:
                    target = assign.A;
                    break;
                case Lua51Op.SETTABLE:
                    // A C of 256 or more is a constant, so there is no source register.
                    target = assign.C < RkBit ? assign.C : -1;
                    break;
                case Lua51Op.MOVE:
                    target = assign.B;
                    break;
                default:
                    target = -1;
                    break;
            }

            if (target < 0 || IsLocalAt(pc, target))
            {
                return -1;
            }

            int lowest = -1;
            int reg = target + 1;
            for (; reg < _regs.Length; reg++)
            {
                Slot slot = _regs[reg];
                // The chain stops at the first register that has no pending value, is
                // multi-valued, is a local, was produced at or after pc, was produced no later
                // than the register below it, or is read again. For example, with the target in
                // r2, r3 from pc 4, r4 from pc 6 and r5 from pc 5, the chain stops at r5.
                if (slot.Expr == null || slot.Multi || IsLocalAt(pc, reg) || slot.Pc >= pc
                    || slot.Pc <= lowest || !DeadAfter(pc, reg))
                {
                    break;
                }
                lowest = slot.Pc;
            }
            // This counts the registers passed over. In the example above the loop stops at r5, so
            // the count is 5 - 2 - 1 = 2.
            count = reg - target - 1;
            return target;
        }

        bool LiveAt(int start, int reg)
        {
            bool[] seen = new bool[_ins.Length];
            Stack<int> pending = new Stack<int>();
            pending.Push(start);

            while (pending.Count > 0)
            {
                int pc = pending.Pop();
                // The seen array stops back edges from looping forever. Out-of-range pcs end that
                // path.
                if (pc < 0 || pc >= _ins.Length || seen[pc])
                {
                    continue;
                }
                seen[pc] = true;

                // Unlike DeadAfter, this follows every control-flow path from start.
                if (IsOperandOf(pc, reg))
                {
                    return true;
                }
                // A write before any read ends this path only; other pending paths are still
                // searched.
                if (InstructionWrites(pc, reg))
                {
                    continue;
                }

                Instr ins = _ins[pc];
                switch (ins.Op)
                {
                    case Lua51Op.TAILCALL:
                    case Lua51Op.RETURN:
                        break;
                    case Lua51Op.JMP:
                        pending.Push(pc + 1 + ins.SBx);
                        break;
                    case Lua51Op.EQ:
                    case Lua51Op.LT:
                    case Lua51Op.LE:
                    case Lua51Op.TEST:
                    case Lua51Op.TESTSET:
                        pending.Push(pc + 1);
                        pending.Push(pc + 2);
                        break;
                    case Lua51Op.LOADBOOL:
                        // LOADBOOL with C set skips the next instruction.
                        pending.Push(ins.C != 0 ? pc + 2 : pc + 1);
                        break;
                    case Lua51Op.FORLOOP:
                    case Lua51Op.FORPREP:
                        pending.Push(pc + 1);
                        pending.Push(pc + 1 + ins.SBx);
                        break;
                    // TFORLOOP either goes on to the jump at pc + 1 or skips it.
                    case Lua51Op.TFORLOOP:
                        pending.Push(pc + 1);
                        pending.Push(pc + 2);
                        break;
                    default:
                        pending.Push(pc + 1);
                        break;
                }
            }

            return false;
        }

        bool DeadAfter(int pc, int reg)
        {
            // Scans forward in instruction order, ignoring control flow: the value is dead when
            // it is overwritten, or never read, before any read.
            for (int next = pc + 1; next < _ins.Length; next++)
            {
                if (IsOperandOf(next, reg))
                {
                    return false;
                }
                if (InstructionWrites(next, reg))
                {
                    return true;
                }
            }
            // Reaching the end without any read counts as dead.
            return true;
        }

        // Handles simple assignments itself, so they are not grouped again, and leaves every
        // other instruction to ProcessSimple.
        int ProcessSimpleNoGroup(int pc, List<Stmt> outList, in Ctx ctx)
        {
            ref Instr ins = ref _ins[pc];
            switch (ins.Op)
            {
                case Lua51Op.SETGLOBAL:
                {
                    Expr target = MakeExpr(ExprKind.Global, ins.Line);
                    target.Name = _f.Constants[ins.Bx].String;
                    EmitAssign(pc, target, RegExpr(ins.A, pc), outList, in ctx);
                    return pc + 1;
                }
                case Lua51Op.SETUPVAL:
                {
                    Expr target = MakeExpr(ExprKind.Upvalue, ins.Line);
                    target.Name = UpvalueName(ins.B);
                    EmitAssign(pc, target, RegExpr(ins.A, pc), outList, in ctx);
                    return pc + 1;
                }
                case Lua51Op.SETTABLE:
                {
                    Expr target = MakeExpr(ExprKind.Index, ins.Line);
                    target.A = RegExpr(ins.A, pc);
                    target.B = RkExpr(ins.B, pc);
                    target.B.Line = 0;
                    EmitAssign(pc, target, RkExpr(ins.C, pc), outList, in ctx);
                    return pc + 1;
                }
                case Lua51Op.MOVE:
                {
                    // A MOVE into a local goes through WriteReg, not EmitAssign.
                    WriteReg(pc, ins.A, RegExpr(ins.B, pc), outList, in ctx);
                    return pc + 1;
                }
                default:
                    return ProcessSimple(pc, outList, in ctx);
            }
        }

        // Builds a while, repeat, numeric or generic for statement from its detected bounds.
        void BuildLoop(ref Loop loop, List<Stmt> outList, in Ctx ctx)
        {
            _ = ctx;
            Stmt stmt = new Stmt();
            switch (loop.Kind)
            {
                case LoopKind.NumFor:
                {
                    ref Instr prep = ref _ins[loop.Start];
                    stmt.Kind = StmtKind.NumFor;
                    // Registers A, A + 1 and A + 2 hold the start, limit and step; A + 3 is the
                    // visible loop variable.
                    for (int bound = prep.A; bound < prep.A + 3; bound++)
                    {
                        ref Slot slot = ref _regs[bound];
                        if (slot.Expr == null)
                        {
                            throw Fail(loop.Start, "numeric for without initialisers");
                        }
                        stmt.Values.Add(slot.Expr);
                        slot = new Slot();
                    }
                    stmt.KeywordLine = _ins[loop.End].Line;
                    stmt.Line = FirstLine(stmt.Values[0]);
                    // The three control registers are claimed as seen from the prep and from the
                    // body start; the visible variable is claimed only from the body.
                    ClaimLoopLocals(loop.Start, prep.A, 3);
                    ClaimLoopLocals(loop.BodyStart, prep.A, 3);
                    stmt.Names.Add(LocalNameAt(loop.BodyStart, prep.A + 3));
                    ClaimLoopLocals(loop.BodyStart, prep.A + 3, 1);
                    stmt.Body = BuildBlock(loop.BodyStart, loop.BodyEnd, loop.Exit, loop.BodyEnd);
                    break;
                }

                case LoopKind.GenFor:
                {
                    ref Instr tfor = ref _ins[loop.BodyEnd];
                    stmt.Kind = StmtKind.GenFor;
                    int generator = tfor.A;
                    for (int slot = generator; slot < generator + 3; slot++)
                    {
                        ref Slot entry = ref _regs[slot];
                        if (entry.Expr == null)
                        {
                            break;
                        }
                        // A multi-valued slot is cleared without adding a value.
                        if (!entry.Multi)
                        {
                            stmt.Values.Add(entry.Expr);
                        }
                        entry = new Slot();
                    }

                    // Trailing nils are dropped but one value is kept, so "in f, nil, nil" prints
                    // as "in f".
                    while (stmt.Values.Count > 1 && stmt.Values[stmt.Values.Count - 1].Kind == ExprKind.Nil)
                    {
                        stmt.Values.RemoveAt(stmt.Values.Count - 1);
                    }
                    stmt.KeywordLine = tfor.Line;
                    stmt.Line = stmt.Values.Count > 0 ? FirstLine(stmt.Values[0]) : tfor.Line;
                    ClaimLoopLocals(loop.Start, generator, 3);
                    ClaimLoopLocals(loop.BodyStart, generator, 3);

                    // The C loop variables occupy the registers from A + 3.
                    for (int var = 0; var < tfor.C; var++)
                    {
                        stmt.Names.Add(LocalNameAt(loop.BodyStart, generator + 3 + var));
                    }
                    ClaimLoopLocals(loop.BodyStart, generator + 3, tfor.C);
                    stmt.Body = BuildBlock(loop.BodyStart, loop.BodyEnd, loop.Exit, loop.BodyEnd);
                    HintEndLine(stmt.Body, _ins[loop.End].Line);
                    break;
                }

                case LoopKind.While:
                {
                    stmt.Kind = StmtKind.While;
                    int merge = loop.Start;
                    List<Leaf> leaves = new List<Leaf>();
                    int trueTarget;
                    int clearPc;
                    if (_stripped)
                    {
                        ShrinkLocalsInCondition(loop.Start, loop.Exit);
                    }
                    _condFloor = loop.Start;
                    int merged = GatherChain(loop.Start, loop.End, leaves, out trueTarget, out clearPc, false);
                    _condFloor = -1;
                    // A leaf that jumps to the threaded destination of the true target is
                    // treated as jumping to the true target itself.
                    for (int leaf = 0; leaf + 1 < leaves.Count; leaf++)
                    {
                        // This edits the entry in the list's own storage. The reference is valid
                        // only while the list is not resized.
                        ref Leaf test = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(leaves)[leaf];
                        if (test.Target != trueTarget && test.Target == ResolveThreaded(trueTarget))
                        {
                            test.Target = trueTarget;
                        }
                    }
                    // The chain counts as the loop condition only when its false path leaves the
                    // loop. Otherwise the register state is rolled back and the loop prints as
                    // while true.
                    if (leaves.Count > 0 && JumpsTo(clearPc, loop.Exit))
                    {
                        stmt.Cond = BuildCondition(leaves, 0, leaves.Count, trueTarget, clearPc);
                        // The header line comes from the last test rather than from the
                        // condition's first operand.
                        stmt.ThenLine = KeywordTestLine(leaves);
                        merge = merged;
                    }
                    else
                    {
                        RestoreSnapshot();
                    }
                    if (stmt.Cond == null)
                    {
                        // With no recognised condition, the loop prints as while true.
                        stmt.Cond = MakeExpr(ExprKind.True, _ins[loop.Start].Line);
                    }
                    stmt.Line = FirstLine(stmt.Cond);
                    PushClosingJump(loop.End);
                    stmt.Body = BuildBodyBlock(merge, loop.BodyEnd, loop.Exit);
                    PopClosingJump();
                    HintEndLine(stmt.Body, _ins[loop.End].Line);
                    break;
                }

                case LoopKind.Repeat:
                {
                    stmt.Kind = StmtKind.Repeat;
                    stmt.Line = _ins[loop.Start].Line;
                    int condStart = FindRepeatConditionStart(in loop);
                    PushClosingJump(loop.End);
                    // The body ends where the until condition starts.
                    stmt.Body = BuildBlock(loop.Start, condStart, loop.Exit, condStart);
                    PopClosingJump();

                    // The until condition decodes as a chain like any other condition and must
                    // run up to the loop's back edge.
                    List<Leaf> leaves = new List<Leaf>();
                    int condTarget;
                    int condClear;
                    _condFloor = condStart;
                    int condMerged = GatherChain(condStart, loop.End + 1, leaves, out condTarget, out condClear, false);
                    _condFloor = -1;
                    // The until condition must end exactly past the back edge; anything shorter
                    // means the loop shape was misread.
                    if (leaves.Count == 0 || condMerged != loop.End + 1)
                    {
                        throw Fail(loop.End, "repeat condition not recognised");
                    }
                    // A true result jumps to the exit and a false one back to the start, which
                    // matches the meaning of until.
                    stmt.Cond = BuildCondition(leaves, 0, leaves.Count, loop.Exit, loop.Start);
                    break;
                }
            }
            outList.Add(stmt);
        }

        void ClaimLoopLocals(int pc, int firstReg, int count)
        {
            for (int reg = firstReg; reg < firstReg + count; reg++)
            {
                int index = LocalIndexAt(pc, reg);
                // Registers that have no local at this pc are skipped.
                if (index >= 0)
                {
                    _claimedLocvars.Add(index);
                }
            }
        }

        // Finds where a repeat loop's until condition starts: walking back from the back edge
        // over operand loads, and over test-and-jump pairs whose jump goes to the loop start,
        // the loop exit, or forward within the condition.
        int FindRepeatConditionStart(in Loop loop)
        {
            int end = loop.End - 1;
            int start;
            for (;;)
            {
                start = end;
                while (start - 1 >= loop.Start && IsOperandLoad(start - 1, in loop))
                {
                    start--;
                }
                if (start - 2 >= loop.Start && IsTestOp(_ins[start - 2].Op)
                    && _ins[start - 1].Op == Lua51Op.JMP)
                {
                    // The jump at start - 1 lands at (start - 1) + 1 + SBx. For example, SBx -5
                    // with the jump at 10 lands at 6.
                    int target = start + _ins[start - 1].SBx;
                    if (target == loop.Start || target == loop.Exit
                        || (target > start - 1 && target <= loop.End + 1))
                    {
                        // The scan continues above the test, which may itself be preceded by more
                        // operand loads.
                        end = start - 2;
                        continue;
                    }
                }
                break;
            }
            return start;
        }

        // Whether an instruction produces a value that a following condition or until clause
        // consumes, as opposed to a statement of its own.
        bool IsOperandLoad(int pc, in Loop loop)
        {
            _ = loop;
            ref Instr ins = ref _ins[pc];
            switch (ins.Op)
            {
                case Lua51Op.MOVE:
                case Lua51Op.LOADK:
                case Lua51Op.GETUPVAL:
                case Lua51Op.GETGLOBAL:
                case Lua51Op.GETTABLE:
                case Lua51Op.NEWTABLE:
                case Lua51Op.SELF:
                case Lua51Op.ADD:
                case Lua51Op.SUB:
                case Lua51Op.MUL:
                case Lua51Op.DIV:
                case Lua51Op.MOD:
                case Lua51Op.POW:
                case Lua51Op.UNM:
                case Lua51Op.NOT:
                case Lua51Op.LEN:
                case Lua51Op.CONCAT:
                case Lua51Op.VARARG:
                    // A load into a local is a statement of its own, not an operand.
                    return !IsLocalAt(pc, ins.A);
                case Lua51Op.LOADBOOL:
                    // A LOADBOOL with C set belongs to a true/false pair and does not count as a
                    // plain load.
                    return !IsLocalAt(pc, ins.A) && ins.C == 0;
                case Lua51Op.CALL:
                    // A CALL with C = 1 keeps no results, so it is a statement.
                    return ins.C != 1 && !IsLocalAt(pc, ins.A);
                case Lua51Op.SETTABLE:
                case Lua51Op.SETLIST:
                    return !IsLocalAt(pc, ins.A) && HasOpenTableBefore(pc, ins.A);
                case Lua51Op.CLOSURE:
                    return !IsLocalAt(pc, ins.A);
            }

            return false;
        }

        // A register feeds a table constructor after the fact through SETTABLE or SETLIST only
        // while it is the current open constructor: the most recent NEWTABLE into that register
        // with nothing else writing or branching in between.
        bool HasOpenTableBefore(int pc, int reg)
        {
            for (int step = pc - 1; step >= 0; step--)
            {
                ref Instr prior = ref _ins[step];
                if (prior.Op == Lua51Op.NEWTABLE && prior.A == reg)
                {
                    return true;
                }
                if (prior.Op == Lua51Op.JMP || IsTestOp(prior.Op) || prior.Op == Lua51Op.CALL || prior.Op == Lua51Op.RETURN)
                {
                    // A CALL into a register above the table's is a value evaluated while the
                    // constructor is still open.
                    if (prior.Op != Lua51Op.CALL || prior.A <= reg)
                    {
                        return false;
                    }
                }
                else if (prior.A == reg && prior.Op != Lua51Op.SETTABLE && prior.Op != Lua51Op.SETLIST)
                {
                    return false;
                }
            }

            return false;
        }

        void TakeSnapshot()
        {
            // Clone makes a shallow copy of the array, so replacing entries of _regs later leaves
            // the snapshot intact.
            _snapshot = (Slot[])_regs.Clone();
        }

        void RestoreSnapshot()
        {
            // Cloning again means the same snapshot can be restored more than once.
            _regs = (Slot[])_snapshot.Clone();
        }

        // The line of a condition's last test when that test is a TEST or TESTSET; 0 otherwise.
        int KeywordTestLine(List<Leaf> leaves)
        {
            if (leaves.Count == 0)
            {
                return 0;
            }

            Leaf last = leaves[leaves.Count - 1];
            return last.Op == Lua51Op.TEST || last.Op == Lua51Op.TESTSET ? _ins[last.Pc].Line : 0;
        }

        Leaf MakeLeaf(int pc)
        {
            CallScope state;
            state.ins = _ins[pc];

            Leaf leaf = new Leaf();
            leaf.Pc = pc;
            leaf.Op = state.ins.Op;
            // The jump follows the test, so the target is (pc + 1) + 1 + SBx. For example, a test
            // at 10 with SBx 3 targets 14.
            leaf.Target = pc + 2 + _ins[pc + 1].SBx;

            switch (state.ins.Op)
            {
                case Lua51Op.EQ:
                case Lua51Op.LT:
                case Lua51Op.LE:
                {
                    Expr comparison = MakeExpr(ExprKind.Compare, state.ins.Line);
                    comparison.Op = state.ins.Op;
                    comparison.A = RkExpr(state.ins.B, pc);
                    comparison.B = RkExpr(state.ins.C, pc);
                    // `==` is never swapped; LT/LE may be.
                    comparison.Swapped = state.ins.Op != Lua51Op.EQ && ShouldSwapComparison(comparison.A, comparison.B);
                    Expr first = comparison.Swapped ? comparison.B : comparison.A;
                    int otherLine = FirstLine(comparison.Swapped ? comparison.A : comparison.B);
                    if (first.Kind == ExprKind.Local || first.Kind == ExprKind.Upvalue)
                    {
                        if (otherLine != 0 && first.Line > otherLine)
                        {
                            // A named value compared against an expression starting on an
                            // earlier line takes no line of its own.
                            first.Line = 0;
                        }
                    }
                    leaf.Cond = comparison;
                    // The following jump is taken when the comparison's result matches A.
                    leaf.JumpWhenTrue = state.ins.A != 0;
                    break;
                }

                case Lua51Op.TEST:
                    leaf.Reg = state.ins.A;
                    leaf.Cond = RegExpr(state.ins.A, pc);
                    HintCallEndLine(leaf.Cond, ref state);
                    leaf.Cond.TestLine = state.ins.Line;
                    leaf.JumpWhenTrue = state.ins.C != 0;
                    break;

                case Lua51Op.TESTSET:
                    leaf.Reg = state.ins.A;
                    // TESTSET tests B and copies it to A only on the jump, so the tested value
                    // survives as the result.
                    leaf.Cond = RegExpr(state.ins.B, pc);
                    leaf.Cond.TestLine = state.ins.Line;
                    leaf.JumpWhenTrue = state.ins.C != 0;
                    leaf.ValueKeeping = true;
                    break;

                default:
                    throw Fail(pc, "not a test");
            }
            return leaf;
        }

        // Index of the first constant slot an expression uses, for testing whether a swapped
        // comparison's left operand belongs earlier in declaration order than the right's
        // constants would; negative when none.
        static int FirstConstant(Expr e)
        {
            if (e == null)
            {
                return -1;
            }

            // The expression's own constant takes precedence over its children. Only A and B are
            // searched.
            if (e.KIndex >= 0)
            {
                return e.KIndex;
            }

            int best = -1;
            foreach (Expr child in new[] { e.A, e.B })
            {
                int index = FirstConstant(child);
                if (index >= 0 && (best < 0 || index < best))
                {
                    best = index;
                }
            }

            return best;
        }

        static bool ShouldSwapComparison(Expr a, Expr b)
        {
            bool aLiteral = a.Kind == ExprKind.Number || a.Kind == ExprKind.String || a.Kind == ExprKind.Nil
                || a.Kind == ExprKind.True || a.Kind == ExprKind.False;
            bool bLiteral = b.Kind == ExprKind.Number || b.Kind == ExprKind.String || b.Kind == ExprKind.Nil
                || b.Kind == ExprKind.True || b.Kind == ExprKind.False;

            // Exact order evidence from the producing instructions beats any shape heuristic:
            // whichever operand was generated first sits on the left of the printed test.
            if (a.Pc >= 0 && b.Pc >= 0)
            {
                return a.Pc > b.Pc;
            }
            if (aLiteral && bLiteral)
            {
                // Two literals keep their order.
                return false;
            }
            if (!aLiteral && !bLiteral)
            {
                // Between two non-literals, only a lone producing pc on the left causes a swap.
                return a.Pc >= 0 && b.Pc < 0;
            }

            // A literal left operand is swapped when the right side uses no constant, or only
            // constants interned before the literal's own.
            if (aLiteral)
            {
                int firstConstant = FirstConstant(b);
                // For example, a literal with KIndex 5 against a right side whose first constant
                // is 2 is swapped. A right side with no constants is always swapped.
                return firstConstant < 0 || a.KIndex > firstConstant;
            }
            return false;
        }

        bool ChainValid(List<Leaf> leaves)
        {
            int count = leaves.Count;
            // The last leaf's target is taken as the merge point.
            int mergePc = leaves[leaves.Count - 1].Target;
            int trueTarget = -1;
            int clearPc = -1;

            // A chain whose merge point is a pair of LOADBOOLs may also jump past the pair or
            // onto its false load.
            if (mergePc - 1 >= 0 && mergePc < _ins.Length
                && _ins[mergePc].Op == Lua51Op.LOADBOOL && _ins[mergePc - 1].Op == Lua51Op.LOADBOOL
                && _ins[mergePc - 1].C == 1)
            {
                trueTarget = mergePc + 1;
                clearPc = mergePc - 1;
            }
            else if (mergePc + 1 < _ins.Length && _ins[mergePc].Op == Lua51Op.LOADBOOL && _ins[mergePc].C == 1
                && _ins[mergePc + 1].Op == Lua51Op.LOADBOOL)
            {
                trueTarget = mergePc + 2;
                clearPc = mergePc + 1;
            }

            // The instruction after the last leaf, followed through threaded jumps.
            int continuation = leaves[leaves.Count - 1].Pc + leaves[leaves.Count - 1].Width;
            int resolvedMerge = ResolveThreaded(continuation);

            for (int leaf = 0; leaf < count - 1; leaf++)
            {
                int target = leaves[leaf].Target;

                if (target == mergePc || target == trueTarget || target == resolvedMerge || target == clearPc)
                {
                    continue;
                }

                bool isInternalJump = false;
                for (int next = leaf + 1; next < count; next++)
                {
                    // A jump to the end of a later leaf stays inside the chain.
                    if (target == leaves[next].Pc + leaves[next].Width)
                    {
                        isInternalJump = true;
                        break;
                    }
                }

                if (!isInternalJump)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
