/*
 * Turns a range of Lua 5.1 instructions into a list of statement nodes. BuildBlock walks the pc
 * range in order. At each pc it first emits `local` declarations whose scope starts there, then
 * hands loops, test-op conditionals, jumps (break, continue, skipped regions) and plain
 * instructions to their builders, and Stamp records a pc range on every new statement. Register
 * contents live in `_regs` slots: WriteReg keeps a temporary as a pending expression or emits an
 * assignment when the register holds a named local. In stripped code, a leftover or missing
 * temporary is taken as proof of an unnamed local, and the exception from DeclareInferredLocal or
 * HoistNilLocal ends this pass. Unpaired closing jumps sit on `_jumpStack` so that nested jumps to
 * the same target resolve to the enclosing one, and the line helpers choose the source line for
 * each statement.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ExprKind = Peldelix.Lua.Kore.Engine_KoreAst.ExprKind;
using StmtKind = Peldelix.Lua.Kore.Engine_KoreAst.StmtKind;
using Lua51Op = Peldelix.Lua.Kore.Engine_KoreOpcodes.Lua51Op;

namespace Peldelix.Lua.Kore
{
    internal sealed partial class Engine_KoreFunctionDecompiler
    {
        /// <summary>
        /// Walks backwards from pc-1 while each instruction builds a value in a register at or
        /// above baseReg, and returns the earliest pc reached, or pc if none qualifies. Example
        /// with baseReg 3: pc 7 MOVE A=1, pc 8 GETGLOBAL A=3, pc 9 LOADK A=4, then pc 10 gives a
        /// result of 8, because MOVE into r1 stops the scan. Any opcode not listed, such as
        /// SETGLOBAL or a test, also stops it.
        /// </summary>
        private int FrameStart(int pc, int baseReg)
        {
            int frameStart = pc;
            for (int i = pc - 1; i >= 0; i--)
            {
                ref Engine_KoreOpcodes.Instr instr = ref _ins[i];
                bool inFrame = false;
                switch (instr.Op)
                {
                    case Lua51Op.MOVE:
                    case Lua51Op.LOADK:
                    case Lua51Op.LOADBOOL:
                    case Lua51Op.LOADNIL:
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
                    case Lua51Op.CLOSURE:
                    case Lua51Op.VARARG:
                        // Each of these writes register A, so it belongs to the frame only when A
                        // is at or above the frame base.
                        inFrame = instr.A >= baseReg;
                        break;
                    case Lua51Op.SETTABLE:
                    case Lua51Op.SETLIST:
                    {
                        // A table store counts only while the table register was last written by
                        // NEWTABLE, which is the pattern of a constructor being filled in place.
                        int lastWrite = LastWriteBefore(instr.A, i);
                        inFrame = instr.A >= baseReg && lastWrite >= 0 && _ins[lastWrite].Op == Lua51Op.NEWTABLE;
                        break;
                    }
                    case Lua51Op.CALL:
                        // C == 1 means the call asks for no results, so it is a standalone
                        // statement and not part of a value being built.
                        inFrame = instr.C != 1 && instr.A >= baseReg;
                        break;
                }

                // The first instruction outside the frame ends the scan, and frameStart keeps the
                // last accepted pc.
                if (!inFrame)
                    break;

                frameStart = i;
            }

            return frameStart;
        }

        /// <summary>
        /// Used only in stripped code before a temporary is written to reg. Temporaries are
        /// allocated stack-wise, so the nearest non-local register below reg must still hold a
        /// pending expression. If it is empty, it must have been a local that has no debug name.
        /// Locals are skipped, and the first register holding an expression ends the check.
        /// </summary>
        private void CheckGapBelow(int pc, int reg)
        {
            // The register is the key of an immediately following SELF whose two destination
            // registers sit just below it, so the empty registers below are about to be filled and
            // are not a gap.
            if (pc + 1 < _ins.Length && _ins[pc + 1].Op == Lua51Op.SELF && _ins[pc + 1].C == reg && _ins[pc + 1].A + 2 == reg)
                return;

            for (int below = reg - 1; below >= 0; below--)
            {
                if (IsLocalAt(pc, below))
                    continue;

                if (_regs[below].Expr != null)
                    break;

                // A register that was written and then consumed held a local: it is declared from
                // after its last write to the end of that write's scope, with the last value seen
                // there.
                if (_written[below])
                    throw DeclareInferredLocal("gap-below", below, pc, ScopeEndFor(LastWriteBefore(below, pc)), _lastValue[below], -1);

                // A register that was never written is hoisted as a nil local spanning the whole
                // function.
                throw HoistNilLocal(below, pc, "gap-below-unwritten");
            }
        }

        private Exception HoistNilLocal(int reg, int pc, string why)
        {
            if (_probing)
                throw new Engine_KoreAst.DecompileException("probe needs inference");

            Engine_KoreChunk.LocVar local = new Engine_KoreChunk.LocVar(NameForLocal(null, reg), 0, _ins.Length, reg);
            _locvars.Add(local);
            SortLocvars(_locvars);
            if (Engine_KoreAst.TraceEnabled)
                Engine_KoreAst.Trace($"{_path} infer nil local {local.Name} r{reg} [0,{local.EndPc}) at {pc}: {why}");

            throw new Engine_KoreAst.RestartInferenceException();
        }

        /// <summary>
        /// Handles a register write in one of three ways. If reg is the caller's ValueReg, the
        /// value is stored as a pending expression with no checks. If reg holds a named local at
        /// pc, an assignment is emitted at once. Otherwise the value becomes a pending temporary,
        /// after checks that no earlier pending value is lost.
        /// </summary>
        private void WriteReg(int pc, int reg, Engine_KoreAst.Expr value, List<Engine_KoreAst.Stmt> outList, in Ctx ctx)
        {
            if (ctx.ValueReg == reg)
            {
                _regs[reg] = new Slot(value, pc, false);
                return;
            }

            if (IsLocalAt(pc, reg))
            {
                Engine_KoreAst.Expr target = Engine_KoreAst.MakeExpr(ExprKind.Local, _ins[pc].Line);
                target.Name = LocalNameAt(pc, reg);
                if (_grouping)
                {
                    // While grouping, plain assignments are collected so that GroupAssignments can
                    // merge them later. Otherwise EmitSet decides, and its result is kept in
                    // `_pendingNextPc`.
                    EmitAssign(pc, target, value, outList, in ctx);
                    return;
                }

                _pendingNextPc = EmitSet(pc, target, value, outList, in ctx);
                return;
            }

            if (_stripped && ctx.ValueReg < 0)
                CheckGapBelow(pc, reg);

            ref Slot slot = ref _regs[reg];
            // A pending single value replaced before use is an error, unless reg becomes a local
            // at pc+1, where the old value serves as that local's initializer.
            if (slot.Expr != null && !slot.Multi && !IsLocalAt(pc + 1, reg))
            {
                // In unstripped code an unused pending nil may be overwritten. In stripped code
                // any lost value means the first write was to an unnamed local, declared from
                // slot.Pc+1.
                if (slot.Expr.Kind != ExprKind.Nil || _stripped)
                {
                    if (_stripped)
                        throw DeclareInferredLocal("overwrite", reg, slot.Pc + 1, ScopeEndFor(slot.Pc), slot.Expr, slot.Pc);

                    throw Fail(pc, "temporary in register " + reg.ToString() + " overwritten");
                }
            }

            // `_written` is what CheckGapBelow reads to tell a consumed local from a never-used
            // register.
            _written[reg] = true;
            slot = new Slot(value, pc, false);
        }

        /// <summary>
        /// Emits one assignment, or a `function name()` declaration when the value is a function
        /// closure and the target is a name chain. Table, Call and MethodCall values with no
        /// EndLine take the line of the assigning instruction.
        /// </summary>
        private void EmitAssign(int pc, Engine_KoreAst.Expr target, Engine_KoreAst.Expr value, List<Engine_KoreAst.Stmt> outList, in Ctx ctx)
        {
            Engine_KoreAst.Stmt stmt = new Engine_KoreAst.Stmt();
            stmt.Kind = StmtKind.Assign;
            stmt.Line = _ins[pc].Line;

            // The closed table form is applied to a clone, and the clone is what the statement
            // holds.
            if (value.Kind == ExprKind.Table)
            {
                value = value.Clone();
                value.TableOpen = false;
            }

            if (value.Kind == ExprKind.Table || value.Kind == ExprKind.Call || value.Kind == ExprKind.MethodCall)
            {
                if (value.EndLine == 0)
                    value.EndLine = _ins[pc].Line;
            }

            // Declaration syntax is allowed when lines are unknown, when there is no function
            // prototype, or when the assignment line equals the function's LineDefined. A recorded
            // name overrides this: the function is nameable only if that name is non-null.
            bool nameable = _ins[pc].Line == 0 || value.Func == null || _ins[pc].Line == value.Func.LineDefined;
            if (value.Kind == ExprKind.Function && value.Func != null && value.Func.NameRecorded)
                nameable = value.Func.KoreName != null;

            if (value.Kind == ExprKind.Function && value.Func != null && IsFunctionNameChain(target) && nameable)
            {
                stmt.Kind = StmtKind.FunctionDecl;
                stmt.Func = value.Func;
                stmt.FuncName = target;
                stmt.Line = value.Func.LineDefined;
                // An index target whose first parameter is `self` is written in method form. A
                // recorded name decides instead, with method form only if it contains ':'.
                if (target.Kind == ExprKind.Index && stmt.Func.Params.Count != 0 && stmt.Func.Params[0] == "self")
                    stmt.Method = true;

                if (stmt.Func.NameRecorded && stmt.Func.KoreName != null)
                    stmt.Method = target.Kind == ExprKind.Index && stmt.Func.KoreName.Contains(':');

                outList.Add(stmt);
                return;
            }

            stmt.Targets.Add(target);
            stmt.Values.Add(value);

            Engine_KoreAst.Expr first = stmt.Targets[0];
            // Lines on simple targets and constant keys are cleared, so FirstLine of the target
            // comes out as 0 and the statement line falls back to the value. Example: for `t.x =
            // f()` with `t` a local, the line is that of the call to `f`.
            if (first.Kind == ExprKind.Global || first.Kind == ExprKind.Local || first.Kind == ExprKind.Upvalue || first.Kind == ExprKind.Index)
                first.Line = 0;

            if (first.Kind == ExprKind.Index && first.B != null)
            {
                if (first.B.Kind == ExprKind.String || first.B.Kind == ExprKind.Number)
                    first.B.Line = 0;
            }

            if (first.Kind == ExprKind.Index && first.A != null)
            {
                if (first.A.Kind == ExprKind.Local || first.A.Kind == ExprKind.Upvalue)
                    first.A.Line = 0;
            }

            stmt.Line = FirstLine(first);
            if (stmt.Line == 0)
                stmt.Line = FirstLine(stmt.Values[0]);

            outList.Add(stmt);
        }

        /// <summary>
        /// Accepts a name, or an index chain whose every key is an identifier string ending in a
        /// name. Example: `a.b.c` passes, while `a[1]` and `a["x y"]` fail. An Index's B is read
        /// without a null check.
        /// </summary>
        private static bool IsFunctionNameChain(Engine_KoreAst.Expr target)
        {
            if (target.Kind == ExprKind.Global || target.Kind == ExprKind.Local || target.Kind == ExprKind.Upvalue)
                return true;

            return target.Kind == ExprKind.Index
                && target.B.Kind == ExprKind.String
                && Engine_KoreAst.IsIdentifier(target.B.Name)
                && IsFunctionNameChain(target.A);
        }

        /// <summary>
        /// When the first operand is a local or upvalue, whose line may be missing, the second
        /// operand's line wins if it is known and earlier. Examples: first 0 and second 12 gives
        /// 12; first 15 and second 12 gives 12. If the first line is still 0, ownLine is used.
        /// </summary>
        private static int FirstOperandLine(Engine_KoreAst.Expr first, Engine_KoreAst.Expr second, int ownLine)
        {
            int firstLine = FirstLine(first);
            if (first != null && (first.Kind == ExprKind.Local || first.Kind == ExprKind.Upvalue))
            {
                int secondLine = FirstLine(second);
                if (secondLine != 0 && (firstLine == 0 || secondLine < firstLine))
                    return secondLine;
            }

            if (firstLine == 0)
                return ownLine;

            return firstLine;
        }

        /// <summary>
        /// Returns the earliest source line an expression starts on, with 0 meaning unknown, by
        /// descending into the leftmost sub-expression.
        /// </summary>
        private static int FirstLine(Engine_KoreAst.Expr expr)
        {
            if (expr == null)
                return 0;

            switch (expr.Kind)
            {
                case ExprKind.Index:
                {
                    int objectLine = FirstLine(expr.A);
                    if (objectLine != 0)
                        return objectLine;

                    int keyLine = FirstLine(expr.B);
                    if (keyLine == 0 || (expr.Line != 0 && keyLine >= expr.Line))
                        return expr.Line;

                    return keyLine;
                }
                case ExprKind.Call:
                case ExprKind.MethodCall:
                {
                    int calleeLine = FirstLine(expr.A);
                    if (calleeLine == 0)
                        return expr.Line;

                    return calleeLine;
                }
                case ExprKind.Compare:
                {
                    // Negated comparisons other than EQ take the comparison's own line rather than
                    // an operand's.
                    if (expr.Negate && expr.Op != Lua51Op.EQ)
                        return expr.Line;

                    // Swapped operands are put back in source order before the left one is
                    // consulted.
                    Engine_KoreAst.Expr left = expr.Swapped ? expr.B : expr.A;
                    Engine_KoreAst.Expr right = expr.Swapped ? expr.A : expr.B;
                    return FirstOperandLine(left, right, expr.Line);
                }
                case ExprKind.Binary:
                case ExprKind.And:
                case ExprKind.Or:
                    return FirstOperandLine(expr.A, expr.B, expr.Line);
                case ExprKind.Unary:
                case ExprKind.Not:
                case ExprKind.Paren:
                {
                    int operandLine = FirstLine(expr.A);
                    if (operandLine == 0)
                        return expr.Line;

                    return operandLine;
                }
                case ExprKind.Function:
                    if (expr.Func == null)
                        return expr.Line;

                    // A closure starts where its prototype is defined, not where the CLOSURE
                    // instruction sits.
                    return expr.Func.LineDefined;
                default:
                    return expr.Line;
            }
        }

        /// <summary>
        /// Emits one `local` statement for all debug locals whose scope starts at pc and marks them
        /// claimed. Each register's pending single value becomes an initializer, and every slot is
        /// cleared. A register with a multi-value slot gets no initializer here.
        /// </summary>
        private void EmitLocalsAt(int pc, List<Engine_KoreAst.Stmt> outList)
        {
            List<int> starting = LocalsStartingAt(pc);
            if (starting.Count == 0)
                return;

            if (Engine_KoreAst.TraceEnabled)
                Engine_KoreAst.Trace($"{_path} locals at {pc}: {starting.Count} (first reg {RegisterOfLocvar(starting[0])})");

            Engine_KoreAst.Stmt stmt = new Engine_KoreAst.Stmt();
            stmt.Kind = StmtKind.Local;
            bool allNil = true;
            int firstReg = -1;

            foreach (int index in starting)
            {
                _claimedLocvars.Add(index);
                stmt.ScopeEnd = Math.Max(stmt.ScopeEnd, _locvars[index].EndPc);
                int reg = RegisterOfLocvar(index);
                if (reg < 0 || reg >= _regs.Length)
                    throw Fail(pc, "cannot place local " + _locvars[index].Name);

                if (firstReg < 0)
                    firstReg = reg;

                stmt.Names.Add(_locvars[index].Name);
                ref Slot slot = ref _regs[reg];
                if (slot.Expr != null && !slot.Multi)
                {
                    // allNil survives only if every initializer is a Nil produced by a LOADNIL
                    // instruction.
                    if (slot.Expr.Kind != ExprKind.Nil || slot.Pc < 0 || _ins[slot.Pc].Op != Lua51Op.LOADNIL)
                        allNil = false;

                    stmt.Values.Add(slot.Expr);
                    if (stmt.Line == 0)
                        stmt.Line = FirstLine(slot.Expr);
                    if (stmt.Line == 0 && slot.Pc >= 0)
                        stmt.Line = _ins[slot.Pc].Line;
                }

                slot = new Slot();
            }

            if (firstReg >= 0 && stmt.Values.Count != 0)
            {
                // Non-local registers just above the new locals that were written at pc-1 are
                // extra initializers. Example: locals in r0 start at pc 2, and r1 holds a value
                // written at pc 1, so that value is appended and r1 cleared.
                int extra = firstReg + starting.Count;
                while (extra < _regs.Length
                    && _regs[extra].Expr != null
                    && !_regs[extra].Multi
                    && _regs[extra].Pc == pc - 1
                    && _regs[extra].Pc >= 0
                    && _regs[extra].Pc < pc
                    && !IsLocalAt(pc, extra))
                {
                    stmt.Values.Add(_regs[extra].Expr);
                    _regs[extra] = new Slot();
                    allNil = false;
                    extra++;
                }
            }

            // When every initializer is a nil from LOADNIL and the last value is Nil, the values
            // are dropped, so the output reads `local a, b` rather than `local a, b = nil, nil`.
            if (allNil && stmt.Values.Count != 0)
            {
                if (stmt.Values[stmt.Values.Count - 1].Kind == ExprKind.Nil)
                    stmt.Values.Clear();
            }

            // A single local initialized with a closure becomes `local function`, unless a name
            // was recorded for it and that name is null.
            if (stmt.Names.Count == 1 && stmt.Values.Count == 1 && stmt.Values[0].Kind == ExprKind.Function && stmt.Values[0].Func != null)
            {
                if (!stmt.Values[0].Func.NameRecorded || stmt.Values[0].Func.KoreName != null)
                {
                    stmt.Kind = StmtKind.LocalFunction;
                    stmt.Func = stmt.Values[0].Func;
                    stmt.Line = stmt.Func.LineDefined;
                    stmt.Values.Clear();
                }
            }

            if (stmt.Line == 0 && stmt.Values.Count != 0)
                stmt.Line = FirstLine(stmt.Values[0]);

            // scopesShrink is set when some local ends before the one declared just before it.
            bool scopesShrink = false;
            for (int i = 1; i < starting.Count; i++)
                scopesShrink = scopesShrink || _locvars[starting[i]].EndPc < _locvars[starting[i - 1]].EndPc;

            // Only for declarations with no values, the names are split into several statements at
            // each drop in scope end, each with its own ScopeEnd. Example: ends 20, 20, 15 give
            // one statement for the first two names and one for the third.
            if (stmt.Kind == StmtKind.Local && stmt.Values.Count == 0 && scopesShrink)
            {
                int groupStart = 0;
                for (int i = 1; i <= starting.Count; i++)
                {
                    if (i >= starting.Count || _locvars[starting[i]].EndPc < _locvars[starting[i - 1]].EndPc)
                    {
                        Engine_KoreAst.Stmt group = new Engine_KoreAst.Stmt();
                        group.Kind = StmtKind.Local;
                        group.Line = stmt.Line;
                        group.ScopeEnd = -1;
                        for (int j = groupStart; j < i; j++)
                        {
                            group.Names.Add(stmt.Names[j]);
                            group.ScopeEnd = Math.Max(group.ScopeEnd, _locvars[starting[j]].EndPc);
                        }

                        outList.Add(group);
                        groupStart = i;
                    }
                }

                return;
            }

            outList.Add(stmt);
        }

        /// <summary>
        /// Merges the statements from firstIndex to the end of the list into one multiple
        /// assignment, but only if there are at least two and all are Assign. Otherwise the list is
        /// left unchanged.
        /// </summary>
        private void GroupAssignments(List<Engine_KoreAst.Stmt> outList, int firstIndex)
        {
            if (firstIndex + 1 >= outList.Count)
                return;

            if (outList[firstIndex].Kind != StmtKind.Assign)
                return;

            List<Engine_KoreAst.Expr> targets = new List<Engine_KoreAst.Expr>();
            List<Engine_KoreAst.Expr> values = new List<Engine_KoreAst.Expr>();
            for (int i = firstIndex; i < outList.Count; i++)
            {
                Engine_KoreAst.Stmt assign = outList[i];
                if (assign.Kind != StmtKind.Assign)
                    return;

                targets.Add(assign.Targets[0]);
                values.Add(assign.Values[0]);
            }

            // The collected targets and values are reversed before merging into one assignment.
            targets.Reverse();
            values.Reverse();

            Engine_KoreAst.Stmt grouped = new Engine_KoreAst.Stmt();
            grouped.Kind = StmtKind.Assign;
            grouped.Targets = targets;
            foreach (Engine_KoreAst.Expr value in values)
            {
                // A Multi value contributes its shared inner expression A only once, matched by
                // reference. Example: two targets fed by one call yield a single call value.
                if (value.Kind == ExprKind.Multi)
                {
                    bool present = false;
                    foreach (Engine_KoreAst.Expr existing in grouped.Values)
                        present = present || ReferenceEquals(existing, value.A);

                    if (!present)
                        grouped.Values.Add(value.A);
                }
                else
                {
                    // A single value repeated by reference in consecutive statements is kept once.
                    if (grouped.Values.Count != 0 && ReferenceEquals(grouped.Values[grouped.Values.Count - 1], value))
                        continue;

                    grouped.Values.Add(value);
                }
            }

            grouped.Line = 0;
            foreach (Engine_KoreAst.Expr target in grouped.Targets)
            {
                if (grouped.Line == 0)
                    grouped.Line = FirstLine(target);
            }

            foreach (Engine_KoreAst.Expr value in grouped.Values)
            {
                if (grouped.Line == 0)
                    grouped.Line = FirstLine(value);
            }

            // The merged statement replaces every statement from firstIndex onward.
            outList.RemoveRange(firstIndex, outList.Count - firstIndex);
            outList.Add(grouped);
        }

        /// <summary>
        /// If the range ends in a forward jump that is not paired with a test, that jump is pushed
        /// as a closing jump while the body is built. Jumps inside that share its target then
        /// resolve to it through EffectiveJumpTarget.
        /// </summary>
        private List<Engine_KoreAst.Stmt> BuildBodyBlock(int start, int end, int loopExit)
        {
            bool closingJump = end - 1 >= start
                && _ins[end - 1].Op == Lua51Op.JMP
                && _ins[end - 1].SBx >= 0
                && !IsPairedJump(end - 1);
            if (closingJump)
                PushClosingJump(end - 1);

            List<Engine_KoreAst.Stmt> body = BuildBlock(start, end, loopExit, end);

            if (closingJump)
                PopClosingJump();

            return body;
        }

        /// <summary>
        /// Raises the end line of the last statement in body to line, the line of an escaping jump,
        /// and never lowers it. Compound statements get CloseLine. A trailing table gets EndLine,
        /// as does a trailing call, unless the call's last argument is a simple value such as a
        /// name or number.
        /// </summary>
        private static void HintEndLine(List<Engine_KoreAst.Stmt> body, int line)
        {
            if (line == 0 || body.Count == 0)
                return;

            Engine_KoreAst.Stmt last = body[body.Count - 1];
            switch (last.Kind)
            {
                case StmtKind.If:
                case StmtKind.While:
                case StmtKind.Repeat:
                case StmtKind.NumFor:
                case StmtKind.GenFor:
                case StmtKind.Do:
                case StmtKind.FunctionDecl:
                    if (last.CloseLine < line)
                        last.CloseLine = line;
                    return;
            }

            Engine_KoreAst.Expr tail = null;
            if (last.Kind == StmtKind.Call)
                tail = last.Values[0];
            else if ((last.Kind == StmtKind.Assign || last.Kind == StmtKind.Local) && last.Values.Count != 0)
                tail = last.Values[last.Values.Count - 1];
            else if (last.Kind == StmtKind.Return && last.Values.Count != 0)
                tail = last.Values[last.Values.Count - 1];

            if (tail == null || tail.EndLine >= line)
                return;

            if (tail.Kind == ExprKind.Table)
            {
                tail.EndLine = line;
                return;
            }

            if (tail.Kind == ExprKind.Call || tail.Kind == ExprKind.MethodCall)
            {
                if (tail.Args.Count != 0)
                {
                    ExprKind argKind = tail.Args[tail.Args.Count - 1].Kind;
                    if (argKind != ExprKind.Call && argKind != ExprKind.MethodCall && argKind != ExprKind.Table
                        && argKind != ExprKind.Vararg && argKind != ExprKind.Function && argKind != ExprKind.Binary
                        && argKind != ExprKind.Unary)
                        return;
                }

                tail.EndLine = line;
            }
        }

        /// <summary>
        /// Computes pc+1+sBx. If an enclosing closing jump further down shares that target, the
        /// innermost such jump's pc is returned instead. Example: closing jump at 20 targets 30,
        /// and a jump at 12 to 30 yields 20.
        /// </summary>
        private int EffectiveJumpTarget(int pc)
        {
            int target = pc + 1 + _ins[pc].SBx;
            for (int i = _jumpStack.Count - 1; i >= 0; i--)
            {
                ClosingJump closing = _jumpStack[i];
                if (closing.Target == target && pc != closing.JmpPc && pc < closing.JmpPc)
                    return closing.JmpPc;
            }

            return target;
        }

        private bool IsPairedJump(int pc)
        {
            // A JMP right after a test instruction forms a conditional branch, so it is not an
            // unconditional jump.
            return pc > 0 && pc < _ins.Length && _ins[pc].Op == Lua51Op.JMP && Engine_KoreAst.IsTestOp(_ins[pc - 1].Op);
        }

        /// <summary>
        /// Follows a chain of unconditional jumps to its final pc. At most 64 hops are taken, which
        /// bounds a cycle, and a pc outside the instructions stops the walk.
        /// </summary>
        private int ResolveThreaded(int pc)
        {
            int hops = 0;
            while (pc >= 0 && pc < _ins.Length && _ins[pc].Op == Lua51Op.JMP && !IsPairedJump(pc) && hops++ < 64)
                pc = pc + 1 + _ins[pc].SBx;

            return pc;
        }

        private bool JumpsTo(int rawTarget, int expected)
        {
            // A target also counts if it is where a chain of jumps starting at expected finally
            // lands.
            return rawTarget == expected || rawTarget == ResolveThreaded(expected);
        }

        private void PushClosingJump(int jmpPc)
        {
            _jumpStack.Add(new ClosingJump { JmpPc = jmpPc, Target = jmpPc + 1 + _ins[jmpPc].SBx });
        }

        private void PopClosingJump()
        {
            _jumpStack.RemoveAt(_jumpStack.Count - 1);
        }

        /// <summary>
        /// Builds the statement list for [start, end). loopExit is the pc a `break` jumps to, or
        /// negative outside loops. `_blockStack` and `_stmtStarts` are popped in finally blocks, so
        /// nested calls and exceptions leave them balanced.
        /// </summary>
        private List<Engine_KoreAst.Stmt> BuildBlock(int start, int end, int loopExit, int blockEnd)
        {
            if (Engine_KoreAst.TraceEnabled)
                Engine_KoreAst.Trace($"{_path} block [{start},{end}) loop_exit={loopExit}");

            _blockStack.Add((start, end));
            try
            {
                List<Engine_KoreAst.Stmt> outList = new List<Engine_KoreAst.Stmt>();
                Ctx ctx = new Ctx();
                ctx.LoopExit = loopExit;
                ctx.BlockEnd = blockEnd;
                int pc = start;
                int stmtIndex = outList.Count;
                int stmtStart = start;

                // Gives each statement added since the last stamp its StartPc (if unset) and EndPc
                // = nextPc. In stripped code, any pending register that is not a local at nextPc
                // means a temporary outlived its statement, so it is declared as an inferred local
                // and the pass ends by exception.
                void Stamp(int nextPc)
                {
                    bool emitted = stmtIndex < outList.Count;
                    while (stmtIndex < outList.Count)
                    {
                        if (outList[stmtIndex].StartPc < 0)
                            outList[stmtIndex].StartPc = stmtStart;

                        outList[stmtIndex].EndPc = nextPc;
                        stmtIndex++;
                    }

                    if (emitted)
                        _lastStmtStart = stmtStart;

                    if (emitted && _stripped)
                    {
                        if (Engine_KoreAst.TraceEnabled)
                        {
                            Engine_KoreAst.Stmt last = outList[outList.Count - 1];
                            Engine_KoreAst.Trace($"{_path} stamp {nextPc}: last stmt kind={(int)last.Kind} [{last.StartPc},{last.EndPc})");
                        }

                        for (int reg = 0; reg < _regs.Length; reg++)
                        {
                            Slot slot = _regs[reg];
                            if (slot.Expr != null && !IsLocalAt(nextPc, reg))
                            {
                                if (slot.Multi)
                                    throw DeclareInferredLocal("stmt-leftover-multi", reg, slot.Pc + 1, ScopeEndFor(slot.Pc), null, slot.Pc);

                                throw DeclareInferredLocal("stmt-leftover", reg, slot.Pc + 1, ScopeEndFor(slot.Pc), slot.Expr, slot.Pc);
                            }
                        }
                    }

                    // The top of `_stmtStarts` always holds the current statement start of the
                    // innermost block being built.
                    stmtStart = nextPc;
                    _stmtStarts[_stmtStarts.Count - 1] = nextPc;
                }

                _stmtStarts.Add(start);
                try
                {
                    while (pc < end)
                    {
                        // Locals are declared before anything at pc is built, so their
                        // initializers are taken from the registers first.
                        EmitLocalsAt(pc, outList);
                        Stamp(pc);

                        int loopIndex = FindLoopStartingAt(pc, end);
                        if (loopIndex >= 0)
                        {
                            // A ref into the list's backing span makes the Used flag and
                            // BuildLoop's changes land in the stored element. Building then
                            // resumes at the loop's exit.
                            ref Loop loop = ref CollectionsMarshal.AsSpan(_loops)[loopIndex];
                            if (Engine_KoreAst.TraceEnabled)
                                Engine_KoreAst.Trace($"{_path} loop kind={(int)loop.Kind} [{loop.Start},{loop.End}] exit={loop.Exit}");

                            loop.Used = true;
                            BuildLoop(ref loop, outList, in ctx);
                            pc = loop.Exit;
                            Stamp(pc);
                            continue;
                        }

                        Engine_KoreOpcodes.Instr instr = _ins[pc];
                        if (Engine_KoreAst.IsTestOp(instr.Op))
                        {
                            // A test instruction starts a conditional, and BuildConditional
                            // returns the pc after it.
                            pc = BuildConditional(pc, end, outList, ref ctx);
                            Stamp(pc);
                        }
                        else if (instr.Op == Lua51Op.JMP)
                        {
                            int rawTarget = pc + 1 + instr.SBx;
                            int target = EffectiveJumpTarget(pc);

                            // A jump to the loop exit, directly or through threaded jumps, is a
                            // `break`.
                            if (loopExit >= 0 && (JumpsTo(rawTarget, loopExit) || JumpsTo(target, loopExit)))
                            {
                                Engine_KoreAst.Stmt breakStmt = new Engine_KoreAst.Stmt();
                                breakStmt.Kind = StmtKind.Break;
                                breakStmt.Line = instr.Line;
                                outList.Add(breakStmt);
                                pc++;
                                continue;
                            }

                            // A jump to the very next instruction skips nothing and is kept as an
                            // empty `if false then end`.
                            if (target == pc + 1)
                            {
                                Engine_KoreAst.Stmt emptyIf = new Engine_KoreAst.Stmt();
                                emptyIf.Kind = StmtKind.If;
                                emptyIf.Cond = Engine_KoreAst.MakeExpr(ExprKind.False, instr.Line);
                                emptyIf.Line = instr.Line;
                                outList.Add(emptyIf);
                                pc++;
                            }
                            else if (target > pc && target <= end && IsPairedJump(target - 1) && !LoopStartsAt(pc + 1))
                            {
                                pc = BuildConditional(pc, end, outList, ref ctx);
                                Stamp(pc);
                            }
                            else if (target > pc && target <= end)
                            {
                                Engine_KoreAst.Stmt skipped = new Engine_KoreAst.Stmt();
                                skipped.Kind = StmtKind.If;
                                skipped.Cond = Engine_KoreAst.MakeExpr(ExprKind.False, instr.Line);
                                skipped.Line = instr.Line;
                                int bodyEnd = target;
                                int next = target;

                                // If the skipped region ends in its own unpaired jump, the region
                                // before that jump is the then-part and [target, elseEnd) is the
                                // else-part. This does not apply when the jump is a break, when it
                                // lands on target from a later line than the instruction before
                                // it, or when it leaves the block.
                                if (target - 1 > pc && _ins[target - 1].Op == Lua51Op.JMP && !IsPairedJump(target - 1))
                                {
                                    int elseEnd = EffectiveJumpTarget(target - 1);
                                    // An else-end beyond the block that equals where the block
                                    // end's jump chain leads is clamped to end.
                                    if (elseEnd > end && ResolveThreaded(end) == elseEnd)
                                        elseEnd = end;

                                    int rawElseEnd = target + _ins[target - 1].SBx;
                                    bool isBreak = loopExit >= 0 && (JumpsTo(rawElseEnd, loopExit) || JumpsTo(elseEnd, loopExit));
                                    bool isOwnLine = elseEnd == target && target - 2 > pc && _ins[target - 1].Line > _ins[target - 2].Line;
                                    if (!isBreak && !isOwnLine && elseEnd > target && elseEnd <= end)
                                    {
                                        bodyEnd = target - 1;
                                        next = elseEnd;
                                        skipped.HasElse = true;
                                    }
                                }

                                // While the then-part is built, its exit jump is a closing jump,
                                // so inner jumps to the same place resolve to it.
                                if (skipped.HasElse)
                                    PushClosingJump(bodyEnd);

                                skipped.Body = BuildBodyBlock(pc + 1, bodyEnd, ctx.LoopExit);

                                if (skipped.HasElse)
                                {
                                    PopClosingJump();
                                    skipped.ElseBody = BuildBodyBlock(target, next, ctx.LoopExit);
                                    // The then-part's last statement is stretched to the line of
                                    // its exit jump.
                                    HintEndLine(skipped.Body, _ins[bodyEnd].Line);
                                    skipped.EscapeLine = _ins[bodyEnd].Line;
                                }

                                outList.Add(skipped);
                                pc = next;
                            }
                            else
                            {
                                // A backward or out-of-block jump is accepted only as `continue`:
                                // from inside a used loop's body to a while or repeat loop's
                                // Start, or to a numeric or generic for loop's End. Anything else
                                // fails.
                                bool isContinue = false;
                                foreach (Loop loop in _loops)
                                {
                                    if (loop.Used && pc >= loop.BodyStart && pc < loop.BodyEnd)
                                    {
                                        bool toStart = rawTarget == loop.Start && (loop.Kind == LoopKind.While || loop.Kind == LoopKind.Repeat);
                                        bool toEnd = rawTarget == loop.End && (loop.Kind == LoopKind.NumFor || loop.Kind == LoopKind.GenFor);
                                        if (toStart || toEnd)
                                        {
                                            Engine_KoreAst.Stmt continueStmt = new Engine_KoreAst.Stmt();
                                            continueStmt.Kind = StmtKind.Continue;
                                            continueStmt.Line = instr.Line;
                                            outList.Add(continueStmt);
                                            isContinue = true;
                                            break;
                                        }
                                    }
                                }

                                if (!isContinue)
                                    throw Fail(pc, "unstructured jump to " + target.ToString());

                                pc++;
                            }
                        }
                        else
                        {
                            // Loop opcodes must be consumed by BuildLoop, so meeting one here
                            // means loop detection missed it.
                            if (instr.Op == Lua51Op.FORLOOP || instr.Op == Lua51Op.FORPREP || instr.Op == Lua51Op.TFORLOOP)
                                throw Fail(pc, "loop instruction outside a recognised loop");

                            pc = ProcessSimple(pc, outList, in ctx);
                            Stamp(pc);
                        }
                    }

                    // Locals whose scope starts exactly at end are still declared inside this
                    // block.
                    EmitLocalsAt(pc, outList);
                    Stamp(pc);

                    // Stripped code only: a value written inside this block (Pc >= start) and
                    // still pending becomes a local scoped to the block end. Older slots are left
                    // to the enclosing block.
                    if (_stripped)
                    {
                        for (int reg = 0; reg < _regs.Length; reg++)
                        {
                            Slot slot = _regs[reg];
                            if (slot.Expr != null && !IsLocalAt(end, reg) && slot.Pc >= start)
                            {
                                if (slot.Multi)
                                    throw DeclareInferredLocal("block-leftover-multi", reg, slot.Pc + 1, end, null, slot.Pc);

                                throw DeclareInferredLocal("block-leftover", reg, slot.Pc + 1, end, slot.Expr, slot.Pc);
                            }
                        }
                    }

                    // The statements and the block's range are passed to WrapDoBlocks, whose
                    // result is returned.
                    return WrapDoBlocks(start, end, outList);
                }
                finally
                {
                    _stmtStarts.RemoveAt(_stmtStarts.Count - 1);
                }
            }
            finally
            {
                _blockStack.RemoveAt(_blockStack.Count - 1);
            }
        }
    }
}
