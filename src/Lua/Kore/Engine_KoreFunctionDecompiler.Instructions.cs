/*
 * Rebuilds Lua 5.1 statements from straight-line bytecode and groups scoped locals into do blocks.
 * ProcessSimple handles one instruction at a time: it turns it into an expression stored in the
 * shared register slots (_regs, _written) through WriteReg, or into a statement appended to
 * outList, and returns the pc where decoding resumes. For stripped code, the Check helpers and
 * some opcode cases look for register patterns that only a local could produce. They then throw
 * from DeclareInferredLocal, HoistNilLocal or a RestartInferenceException after changing _locvars,
 * so the whole pass reruns with the new local in place. WrapDoBlocks runs over a finished
 * statement list and nests each local whose recorded ScopeEnd falls inside the block into a Do
 * statement, recursing into each new body.
 */
using System;
using System.Collections.Generic;
using static Peldelix.Lua.Kore.Engine_KoreAst;
using static Peldelix.Lua.Kore.Engine_KoreOpcodes;

namespace Peldelix.Lua.Kore;

/// <summary>
/// Reconstructs the statement tree of one prototype's bytecode.
///
/// The registers are simulated symbolically: a forward pass over the
/// instructions keeps an expression per register instead of producing
/// output directly.
/// </summary>
internal sealed partial class Engine_KoreFunctionDecompiler {
    /// <summary>
    /// Gives every <c>do</c>-worthy DO-marked local the block it came out of.
    /// </summary>
    private List<Stmt> WrapDoBlocks(int start, int end, List<Stmt> stmts) {
        // The list is changed in place: after a wrap, index i holds the new Do statement, so the
        // next iteration starts after the whole wrapped group.
        for (int i = 0; i < stmts.Count; i++) {
            Stmt s = stmts[i];
            if (s.Kind != StmtKind.Local && s.Kind != StmtKind.LocalFunction) {
                continue;
            }
            // A ScopeEnd below zero means no exit was recorded. One at or past end means the local
            // lives to the end of this block, which needs no do.
            if (s.ScopeEnd < 0 || s.ScopeEnd >= end) {
                continue; // function level, or no recorded exit
            }
            // When the exit is a CLOSE, possibly followed by a JMP, the position just past them is
            // what must still fall inside the block; reaching end there means the local lasts as
            // long as the enclosing body.
            if (s.ScopeEnd < _ins.Length && _ins[s.ScopeEnd].Op == Lua51Op.CLOSE) {
                int past = s.ScopeEnd + 1;
                if (past < _ins.Length && _ins[past].Op == Lua51Op.JMP) {
                    past++;
                }
                if (past >= end) {
                    continue; // function level: the do block is the body
                }
            }
            if (Engine_KoreAst.TraceEnabled) {
                Engine_KoreAst.Trace($"{_path} do-block for local at stmt {i} scope_end={s.ScopeEnd} block_end={end}");
            }
            int j = i;
            // Example: a local at stmt 3 with ScopeEnd 20, where stmts 4 and 5 end at pc 12 and 18
            // and stmt 6 ends at 25, gives j = 5, so the do block holds stmts 3 to 5.
            while (j + 1 < stmts.Count && stmts[j + 1].EndPc <= s.ScopeEnd) {
                j++; // the scope takes in the statements it closes over
            }
            // In stripped code the next statement starts inside the scope but ends past it, so the
            // recorded range crosses a statement boundary and must be shortened to where that
            // statement begins.
            if (_stripped && j + 1 < stmts.Count && stmts[j + 1].StartPc < s.ScopeEnd) {
                int realWrite = stmts[j + 1].StartPc; // no CLOSE: a loop carries the scope
                // Hoisted locals written just before the loop belong to the
                // same group: trim back to where their assignments start.
                for (int k = j; k > i; k--) {
                    Stmt w = stmts[k];
                    if (w.Kind != StmtKind.Assign || w.Targets.Count != 1 || w.Targets[0].Kind != ExprKind.Local) {
                        break;
                    }
                    bool member = false;
                    foreach (string n in s.Names) {
                        member |= n == w.Targets[0].Name;
                    }
                    if (!member) {
                        break;
                    }
                    realWrite = w.StartPc;
                }
                bool trimmed = false;
                // The span hands out references to the list's entries, so the EndPc assignment
                // below changes _locvars itself; the list must not grow or shrink during this
                // loop.
                foreach (ref Engine_KoreChunk.LocVar v in System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_locvars)) {
                    // Only locals that end at this scope, have a register, are not seeded, start
                    // within this local statement's pc range and begin before realWrite are
                    // shortened.
                    if (v.Reg < 0 || v.Seeded || v.EndPc != s.ScopeEnd || v.StartPc < s.StartPc || v.StartPc > s.EndPc || realWrite <= v.StartPc) {
                        continue; // seeded for-control, or not declared in this statement
                    }
                    if (Engine_KoreAst.TraceEnabled) {
                        Engine_KoreAst.Trace($"{_path} trim local {v.Name} r{v.Reg} to [{v.StartPc},{realWrite}): statement boundary");
                    }
                    v.EndPc = realWrite;
                    trimmed = true;
                }
                if (trimmed) {
                    // Any shortened range changes which registers count as locals, so inference is
                    // restarted rather than continuing with stale slots.
                    throw new Engine_KoreAst.RestartInferenceException();
                }
            }
            Stmt doStmt = new Stmt();
            doStmt.Kind = StmtKind.Do;
            doStmt.Line = s.Line;
            doStmt.StartPc = s.StartPc;
            doStmt.EndPc = stmts[j].EndPc;
            doStmt.Body = stmts.GetRange(i, j - i + 1);
            // The body is wrapped again with s.ScopeEnd as its end bound, so locals declared
            // inside it that close earlier get their own nested do blocks.
            doStmt.Body = WrapDoBlocks(doStmt.StartPc, s.ScopeEnd, doStmt.Body);
            stmts.RemoveRange(i, j - i + 1);
            stmts.Insert(i, doStmt);
        }
        return stmts;
    }

    /// <summary>
    /// Returns the next pc to decode: usually pc + 1, pc + 2 for TAILCALL and for SETLIST with C =
    /// 0, and pc + 1 + Nups for CLOSURE, whose pseudo-instructions are consumed here.
    /// </summary>
    private int ProcessSimple(int pc, List<Stmt> outList, in Ctx ctx) {
        ref Instr ins = ref _ins[pc];
        int line = ins.Line;
        switch (ins.Op) {
            case Lua51Op.MOVE: {
                // Example: MOVE 3 5 where neither register is a named local and r5 is an extra
                // result. This shape means r3 was a local; it is declared from its pending value,
                // from its last write, or as a nil local if it was never written.
                if (_stripped && ins.A < ins.B && !IsLocalAt(pc, ins.A) && !IsLocalAt(pc, ins.B) && _regs[ins.B].Multi) {
                    // A dying temporary taken over by RETURN/CONCAT/CALL becomes B.
                    Slot prevMove = _regs[ins.A];
                    if (prevMove.Expr != null) {
                        throw DeclareInferredLocal("multi-store", ins.A, pc, ScopeEndFor(prevMove.Pc), prevMove.Expr, prevMove.Pc);
                    }
                    if (_written[ins.A]) {
                        throw DeclareInferredLocal("multi-store", ins.A, pc, ScopeEndFor(LastWriteBefore(ins.A, pc)), _lastValue[ins.A], -1);
                    }
                    throw HoistNilLocal(ins.A, pc, "multi-store-unwritten");
                }
                // The return value is read after WriteReg, so whatever WriteReg leaves in
                // _pendingNextPc decides where decoding continues.
                _pendingNextPc = pc + 1;
                WriteReg(pc, ins.A, RegExpr(ins.B, pc), outList, ctx);
                return _pendingNextPc;
            }
            case Lua51Op.LOADK: {
                Expr k = ConstExpr(ins.Bx, line);
                k.KIndex = ins.Bx;
                WriteReg(pc, ins.A, k, outList, ctx);
                return pc + 1;
            }
            case Lua51Op.LOADBOOL: {
                // A nonzero C makes LOADBOOL skip the next instruction, which only comparison code
                // is expected to produce; handling it here is an error.
                if (ins.C != 0) {
                    throw Fail(pc, "LOADBOOL with skip outside a comparison");
                }
                WriteReg(pc, ins.A, Engine_KoreAst.MakeExpr(ins.B != 0 ? ExprKind.True : ExprKind.False, line), outList, ctx);
                return pc + 1;
            }
            case Lua51Op.LOADNIL: {
                // A nil run that the next instruction does not consume and no
                // later instruction reads stands for nil locals the debug
                // info no longer names.
                if (_stripped && !((pc + 1 < _ins.Length && (
                        _ins[pc + 1].Op == Lua51Op.SETGLOBAL ||
                        _ins[pc + 1].Op == Lua51Op.SETUPVAL ||
                        _ins[pc + 1].Op == Lua51Op.SETTABLE ||
                        _ins[pc + 1].Op == Lua51Op.RETURN ||
                        _ins[pc + 1].Op == Lua51Op.CALL ||
                        _ins[pc + 1].Op == Lua51Op.SETLIST)) || IsOperandOfLater(pc, ins.A))) {
                    // Each register in A..B is checked. The first one that neither debug info nor
                    // an inferred local covers becomes a new local, and inference restarts, so the
                    // next uncovered register is found on a later pass.
                    for (int b = ins.A; b <= ins.B; b++) {
                        // A register counts as known if a local covers it at pc or pc + 1, or a
                        // local for it starts exactly at pc + 1.
                        bool known = IsLocalAt(pc + 1, b) || IsLocalAt(pc, b);
                        foreach (Engine_KoreChunk.LocVar lv in _locvars) {
                            known |= lv.Reg == b && lv.StartPc == pc + 1;
                        }
                        if (!known) {
                            if (_probing) {
                                throw new Engine_KoreAst.DecompileException("probe needs inference");
                            }
                            int scopeEnd = ScopeEndFor(pc);
                            // The new local starts after this LOADNIL and runs to ScopeEndFor(pc).
                            // The list is re-sorted after the add so later lookups see it in
                            // order.
                            Engine_KoreChunk.LocVar v = new Engine_KoreChunk.LocVar(string.Empty, 0, 0, -1);
                            v.Name = NameForLocal(null, b);
                            v.StartPc = pc + 1;
                            v.EndPc = scopeEnd;
                            v.Reg = b;
                            _locvars.Add(v);
                            SortLocvars(_locvars);
                            if (Engine_KoreAst.TraceEnabled) {
                                Engine_KoreAst.Trace($"{_path} infer nil local {v.Name} r{b} [{v.StartPc},{v.EndPc})");
                            }
                            throw new Engine_KoreAst.RestartInferenceException();
                        }
                    }
                }
                // Every register from A to B inclusive gets its own Nil; LOADNIL 2 4 writes r2, r3
                // and r4.
                for (int r = ins.A; r <= ins.B; r++) {
                    WriteReg(pc, r, Engine_KoreAst.MakeExpr(ExprKind.Nil, line), outList, ctx);
                }
                return pc + 1;
            }
            case Lua51Op.GETUPVAL: {
                Expr u = Engine_KoreAst.MakeExpr(ExprKind.Upvalue, line);
                u.Name = UpvalueName(ins.B);
                WriteReg(pc, ins.A, u, outList, ctx);
                return pc + 1;
            }
            case Lua51Op.GETGLOBAL: {
                Expr g = Engine_KoreAst.MakeExpr(ExprKind.Global, line);
                // The global's name is the string constant at Bx, and the index is kept in KIndex.
                g.Name = _f.Constants[ins.Bx].String;
                g.KIndex = ins.Bx;
                WriteReg(pc, ins.A, g, outList, ctx);
                return pc + 1;
            }
            case Lua51Op.GETTABLE: {
                if (_stripped) {
                    CheckRkConstant(pc, ins.C);
                    CheckOperandOrder(pc, new[] { ins.B, ins.C });
                }
                Expr idx = Engine_KoreAst.MakeExpr(ExprKind.Index, line);
                idx.A = RegExpr(ins.B, pc);
                idx.B = RkExpr(ins.C, pc);
                // A register key from an earlier line than the object: the object's line is dropped.
                if ((idx.A.Kind == ExprKind.Local || idx.A.Kind == ExprKind.Upvalue) &&
                    ins.C < RkBit && idx.B.Line != 0 && idx.B.Line < idx.A.Line) {
                    idx.A.Line = 0;
                }
                WriteReg(pc, ins.A, idx, outList, ctx);
                return pc + 1;
            }
            case Lua51Op.SETGLOBAL: {
                if (_stripped) {
                    // The key is the constant Bx, and the value being stored sits in register A.
                    CheckKeyAfterValue(pc, ins.Bx, ins.A);
                }
                Expr g = Engine_KoreAst.MakeExpr(ExprKind.Global, line);
                g.Name = _f.Constants[ins.Bx].String;
                g.KIndex = ins.Bx;
                return EmitSet(pc, g, RegExpr(ins.A, pc), outList, ctx);
            }
            case Lua51Op.SETUPVAL: {
                Expr u = Engine_KoreAst.MakeExpr(ExprKind.Upvalue, line);
                u.Name = UpvalueName(ins.B);
                return EmitSet(pc, u, RegExpr(ins.A, pc), outList, ctx);
            }
            case Lua51Op.SETTABLE: {
                if (_stripped) {
                    CheckRkConstant(pc, ins.B);
                    CheckRkConstant(pc, ins.C);
                    CheckOperandOrder(pc, new[] { ins.A, ins.B, ins.C });
                }
                // Extend the constructor still open at this register.
                ref Slot dest = ref _regs[ins.A];
                // Only a temporary holding a table constructor that is still open takes the store
                // as a new field; a named local's table gets a normal assignment instead.
                if (!IsLocalAt(pc, ins.A) && dest.Expr != null && dest.Expr.Kind == ExprKind.Table && dest.Expr.TableOpen) {
                    int hashCount = 0;
                    foreach (Engine_KoreAst.TableField tf in dest.Expr.Fields) {
                        hashCount += tf.Key != null ? 1 : 0;
                    }
                    // HashBudget comes from NEWTABLE's C hint. Example: with a budget of 2 and two
                    // keyed fields already present, a third keyed store means the constructor was
                    // complete and kept in a local.
                    if (_stripped && hashCount >= dest.Expr.HashBudget) {
                        throw DeclareInferredLocal("table-complete", ins.A, pc, ScopeEndFor(dest.Expr.Pc), dest.Expr, dest.Expr.Pc);
                    }
                    // The field goes into the clone now held by the register, not into the
                    // expression object that was read from it before.
                    dest.Expr = dest.Expr.Clone();
                    TableField field = default;
                    field.Key = RkExpr(ins.B, pc);
                    field.Value = RkExpr(ins.C, pc);
                    field.Line = line;
                    field.Pc = pc;
                    if (field.Value.Kind == ExprKind.Table) {
                        field.Value.TableOpen = false; // embedded sub-table: its constructor is closed
                        if (field.Value.EndLine == 0) {
                            // A constructor value closes at its own brace: the store line is the fallback.
                            field.Value.EndLine = line;
                        }
                    }
                    dest.Expr.Fields.Add(field);
                    return pc + 1;
                }
                // A plain indexed assignment; a constant key is checked for having been first used
                // after its value was loaded.
                if (_stripped && ins.B >= RkBit) {
                    CheckKeyAfterValue(pc, ins.B - RkBit, ins.C);
                }
                Expr s = Engine_KoreAst.MakeExpr(ExprKind.Index, line);
                s.A = RegExpr(ins.A, pc);
                s.B = RkExpr(ins.B, pc);
                // The key's line is cleared before the assignment is emitted.
                s.B.Line = 0;
                return EmitSet(pc, s, RkExpr(ins.C, pc), outList, ctx);
            }
            case Lua51Op.NEWTABLE: {
                // Size hints: B for the array part, C for the hash part.
                Expr t = Engine_KoreAst.MakeExpr(ExprKind.Table, line);
                t.Pc = pc;
                t.TableOpen = true;
                // FloatingByteToInt decodes Lua's floating-point byte size hints into counts that
                // SETTABLE and SETLIST work against.
                t.ArrayBudget = FloatingByteToInt(ins.B);
                t.HashBudget = FloatingByteToInt(ins.C);
                WriteReg(pc, ins.A, t, outList, ctx);
                return pc + 1;
            }
            case Lua51Op.SELF: {
                if (_stripped) {
                    CheckRkConstant(pc, ins.C);
                    // The gap below A is checked only when no value register is set in ctx.
                    CheckFrameOnLocal(pc, ins.A);
                    if (ctx.ValueReg < 0) {
                        CheckGapBelow(pc, ins.A);
                    }
                    Slot sfSelf = _regs[ins.B];
                    // An object in the register directly below A that is a non-local temporary
                    // with a single value must have been a local; SELF would otherwise have used
                    // it in place.
                    if (ins.B == ins.A - 1 && !IsLocalAt(pc, ins.B) && sfSelf.Expr != null && !sfSelf.Multi) {
                        throw DeclareInferredLocal("self-object", ins.B, pc, ScopeEndFor(sfSelf.Pc), sfSelf.Expr, sfSelf.Pc);
                    }
                }
                // A holds the method on the object, A + 1 the object itself.
                Expr obj = RegExpr(ins.B, pc);
                Expr mc = Engine_KoreAst.MakeExpr(ExprKind.MethodCall, line);
                mc.NameLine = line;
                mc.A = obj;
                Expr mName = RkExpr(ins.C, pc);
                // Only a string constant that is a valid identifier can be printed as obj:name, so
                // any other key fails.
                if (mName.Kind != ExprKind.String || !Engine_KoreAst.IsIdentifier(mName.Name)) {
                    throw Fail(pc, "SELF with a non-identifier method name");
                }
                mc.Name = mName.Name;
                mc.KIndex = mName.KIndex;
                // Both slots are filled here directly, and _written is set for both. A + 1 gets
                // the object with the same flag that call and vararg use for extra results.
                _regs[ins.A] = new Slot(mc, pc, false);       // the method itself (printer writes Obj:Name)
                _regs[ins.A + 1] = new Slot(obj, pc, true);
                _written[ins.A] = true;
                _written[ins.A + 1] = true;
                return pc + 1;
            }
            case Lua51Op.ADD:
            case Lua51Op.SUB:
            case Lua51Op.MUL:
            case Lua51Op.DIV:
            case Lua51Op.MOD:
            case Lua51Op.POW: {
                if (_stripped) {
                    CheckRkConstant(pc, ins.B);
                    CheckRkConstant(pc, ins.C);
                    CheckOperandOrder(pc, new[] { ins.B, ins.C });
                    // Constant-constant arithmetic folds in the compiler, so a temporary holding a numeric
                    // constant cannot be an operand of one that survives: it is a local given that value.
                    bool bIsNum = ins.B >= RkBit ? _f.Constants[ins.B - RkBit].Type == Engine_KoreChunk.Constant.Kind.Number : PendingIsNumber(ins.B, pc);
                    bool cIsNum = ins.C >= RkBit ? _f.Constants[ins.C - RkBit].Type == Engine_KoreChunk.Constant.Kind.Number : PendingIsNumber(ins.C, pc);
                    if (bIsNum && cIsNum) {
                        if (ins.B < RkBit) {
                            // B is declared before C, so when both are numeric temporaries, C is
                            // handled on the restarted pass.
                            throw DeclareInferredLocal("fold-b", ins.B, pc, ScopeEndFor(_regs[ins.B].Pc), _regs[ins.B].Expr, _regs[ins.B].Pc);
                        }
                        if (ins.C < RkBit) {
                            throw DeclareInferredLocal("fold-c", ins.C, pc, ScopeEndFor(_regs[ins.C].Pc), _regs[ins.C].Expr, _regs[ins.C].Pc);
                        }
                    }
                }
                Expr a = Engine_KoreAst.MakeExpr(ExprKind.Binary, line);
                a.Op = ins.Op;
                a.A = RkExpr(ins.B, pc);
                a.B = RkExpr(ins.C, pc);
                WriteReg(pc, ins.A, a, outList, ctx);
                return pc + 1;
            }
            case Lua51Op.UNM:
            case Lua51Op.NOT:
            case Lua51Op.LEN: {
                // Only UNM is checked here; NOT and LEN of a numeric temporary go through
                // unchanged.
                if (_stripped && ins.Op == Lua51Op.UNM && PendingIsNumber(ins.B, pc)) {
                    // Negation of a numeric literal folds in the compiler too.
                    throw DeclareInferredLocal("unm-fold", ins.B, pc, ScopeEndFor(_regs[ins.B].Pc), _regs[ins.B].Expr, _regs[ins.B].Pc);
                }
                Expr operand = RegExpr(ins.B, pc);
                Expr u;
                if (ins.Op == Lua51Op.NOT) {
                    u = Engine_KoreAst.MakeExpr(ExprKind.Not, line);
                    u.A = operand;
                    u.ExplicitNot = true;
                } else {
                    u = Engine_KoreAst.MakeExpr(ExprKind.Unary, line);
                    u.Op = ins.Op;
                    u.A = operand;
                }
                WriteReg(pc, ins.A, u, outList, ctx);
                return pc + 1;
            }
            case Lua51Op.CONCAT: {
                Expr cat = null;
                // Builds a right-nested chain from the highest register down. With B = 1 and C = 3
                // it gives r1 .. (r2 .. r3).
                for (int b = ins.C; b >= ins.B; b--) {
                    Expr part = RegExpr(b, pc);
                    if (cat == null) {
                        cat = part;
                    } else {
                        Expr j = Engine_KoreAst.MakeExpr(ExprKind.Binary, line);
                        j.Op = Lua51Op.CONCAT;
                        j.A = part;
                        j.B = cat;
                        cat = j;
                    }
                }
                WriteReg(pc, ins.A, cat, outList, ctx);
                return pc + 1;
            }
            case Lua51Op.CALL:
            case Lua51Op.TAILCALL: {
                if (_stripped) {
                    CheckFrameOnLocal(pc, ins.A);
                    List<int> frame = new List<int>();
                    // With B = 0 the arguments run up to the pending top. Otherwise the frame is
                    // A..A+B-1, which includes the function register.
                    int top = ins.B == 0 ? PendingTop(ins.A + 1) : ins.A + ins.B;
                    for (int r = ins.A; r < top; r++) {
                        frame.Add(r);
                    }
                    CheckOperandOrder(pc, frame);
                }
                Expr call = BuildCall(pc);
                if (ins.Op == Lua51Op.TAILCALL) {
                    // The RETURN that follows is consumed with the call, which is why pc + 2 is
                    // returned; NResults -1 marks the open-ended result count.
                    if (pc + 1 >= _ins.Length || _ins[pc + 1].Op != Lua51Op.RETURN) {
                        throw Fail(pc, "TAILCALL not followed by RETURN");
                    }
                    call.NResults = -1;
                    if (call.EndLine == 0 && _ins[pc + 1].Line > call.Line) {
                        call.EndLine = _ins[pc + 1].Line; // the call closes on the RETURN's line
                    }
                    Stmt tr = new Stmt();
                    tr.Kind = StmtKind.Return;
                    tr.Values.Add(call);
                    tr.Line = FirstLine(call);
                    outList.Add(tr);
                    return pc + 2;
                }
                // C = 1 asks for no results, so the call becomes a statement and no register is
                // written.
                if (ins.C == 1) {
                    Stmt st = new Stmt();
                    st.Kind = StmtKind.Call;
                    st.Values.Add(call);
                    st.Line = FirstLine(call);
                    outList.Add(st);
                    return pc + 1;
                }
                // C = 0 keeps all results (-1); otherwise C - 1. Example: C = 4 gives 3 results,
                // with r(A+1) and r(A+2) marked as extra results of the call.
                call.NResults = ins.C == 0 ? -1 : ins.C - 1;
                WriteReg(pc, ins.A, call, outList, ctx);
                // values beyond the first are marked as the call's extra results.
                if (ins.C > 2) {
                    for (int i = ins.A + 1; i <= ins.A + ins.C - 2; i++) {
                        _regs[i] = new Slot(call, pc, true);
                    }
                }
                return pc + 1;
            }
            case Lua51Op.RETURN: {
                Stmt ret = new Stmt();
                ret.Kind = StmtKind.Return;
                ret.Line = line;
                // B = 0 returns every value from A up to the pending top; otherwise B - 1 values.
                // RETURN 2 3 returns r2 and r3, and RETURN 0 1 returns nothing.
                if (ins.B == 0) {
                    int top = PendingTop(ins.A);
                    for (int r = ins.A; r < top; r++) {
                        CollectValue(r, pc, ret.Values);
                    }
                } else {
                    for (int r = ins.A; r < ins.A + ins.B - 1; r++) {
                        CollectValue(r, pc, ret.Values);
                    }
                }
                if (ret.Values.Count > 0) {
                    Expr last = ret.Values[ret.Values.Count - 1];
                    if (last.Kind == ExprKind.Call || last.Kind == ExprKind.MethodCall) {
                        if (last.EndLine == 0 && line > last.Line) {
                            last.EndLine = line; // the call closes on the RETURN's line
                        }
                    }
                    // With values present, the statement takes the line of the first value instead
                    // of the RETURN's own line.
                    ret.Line = FirstLine(ret.Values[0]);
                }
                outList.Add(ret);
                return pc + 1;
            }
            case Lua51Op.VARARG: {
                Expr v = Engine_KoreAst.MakeExpr(ExprKind.Vararg, line);
                // B = 0 means all varargs (-1). The loop marks r(A+1)..r(A+B-2) as extra results,
                // and it marks none for B = 0 or B = 2.
                v.NResults = ins.B == 0 ? -1 : ins.B - 1;
                WriteReg(pc, ins.A, v, outList, ctx);
                for (int i = ins.A + 1; i < ins.A + ins.B - 1; i++) {
                    _regs[i] = new Slot(v, pc, true);
                }
                return pc + 1;
            }
            case Lua51Op.SETLIST: {
                ref Slot tgt = ref _regs[ins.A];
                // SETLIST only extends a constructor still open in its register; any other target
                // fails.
                if (tgt.Expr == null || tgt.Expr.Kind != ExprKind.Table || !tgt.Expr.TableOpen) {
                    throw Fail(pc, "SETLIST on a register that is not an open constructor");
                }
                tgt.Expr = tgt.Expr.Clone();
                int blockNo = ins.C;
                int next = pc + 1;
                // With C = 0 the block number is stored in the next code word. It is read and
                // discarded, since fields are appended in order, and decoding resumes after it.
                if (blockNo == 0) {
                    _ = _f.Code[pc + 1]; // raw block number rides in the next instruction
                    next = pc + 2;
                }
                // B = 0 stores every item up to the pending top. Otherwise it stores B items:
                // SETLIST with A = 0 and B = 3 takes r1, r2 and r3.
                int count = ins.B == 0 ? PendingTop(ins.A + 1) - (ins.A + 1) : ins.B;
                for (int j = 0; j < count; j++) {
                    int item = ins.A + 1 + j;
                    Engine_KoreAst.TableField field;
                    field = default;
                    ref Slot s = ref _regs[item];
                    if (s.Expr == null) {
                        throw Fail(pc, "SETLIST item missing");
                    }
                    // An extra-result slot is already covered by the call or vararg expression in
                    // an earlier item, so it is cleared without adding a field; every item slot is
                    // cleared either way.
                    if (s.Multi) {
                        s = new Slot();
                    } else {
                        field.Value = s.Expr;
                        field.Line = s.Expr.Line;
                        field.Pc = s.Pc;
                        s = new Slot();
                        tgt.Expr.Fields.Add(field);
                    }
                }
                // TableArrayCount grows by the full item count, including the extra-result slots
                // that added no field.
                tgt.Expr.TableArrayCount += count;
                tgt.Expr.EndLine = line;
                return next;
            }
            case Lua51Op.CLOSE:
                return pc + 1; // nothing to print
            case Lua51Op.CLOSURE: {
                // Each of the prototype's Nups upvalues is bound by one pseudo-instruction after
                // CLOSURE. The name is taken from the prototype's upvalue names when present,
                // otherwise from that MOVE or GETUPVAL.
                Engine_KoreChunk.Proto np = _f.Protos[ins.Bx];
                List<string> capture = new List<string>();
                for (int u = 0; u < np.Nups; u++) {
                    ref Instr pseudo = ref _ins[pc + 1 + u];
                    string cap;
                    if (u < np.Upvalues.Count && !string.IsNullOrEmpty(np.Upvalues[u])) {
                        cap = np.Upvalues[u];
                    } else if (pseudo.Op == Lua51Op.MOVE) {
                        // In stripped code a captured register must have been a local. A register
                        // never written becomes a hoisted nil local; otherwise the local is
                        // declared from its last write before pc.
                        if (_stripped && !IsLocalAt(pc, pseudo.B)) {
                            if (!_written[pseudo.B]) {
                                throw HoistNilLocal(pseudo.B, pc, "captured-unwritten");
                            }
                            int sw = LastWriteBefore(pseudo.B, pc);
                            Slot cs = _regs[pseudo.B];
                            throw DeclareInferredLocal("captured", pseudo.B, pc, ScopeEndFor(sw), cs.Expr ?? _lastValue[pseudo.B], -1);
                        }
                        cap = LocalNameAt(pc, pseudo.B);
                    } else if (pseudo.Op == Lua51Op.GETUPVAL) {
                        cap = UpvalueName(pseudo.B);
                    } else {
                        throw Fail(pc, "bad closure upvalue binding");
                    }
                    capture.Add(cap);
                }
                Expr fe = Engine_KoreAst.MakeExpr(ExprKind.Function, line);
                // The nested run gets, in ordinal order, the reserved names, the captured names
                // and every local name known here. Its trace path is this one with the prototype
                // index appended.
                SortedSet<string> inner = new SortedSet<string>(_reservedNames, StringComparer.Ordinal);
                foreach (string n in capture) {
                    inner.Add(n);
                }
                foreach (Engine_KoreChunk.LocVar lv in _locvars) {
                    inner.Add(lv.Name);
                }
                fe.Func = RunInferring(np, capture, _path + "." + ins.Bx, inner);
                WriteReg(pc, ins.A, fe, outList, ctx);
                return pc + 1 + np.Nups;
            }
            default:
                throw Fail(pc, "unexpected opcode in straight-line code");
        }
    }

    /// <summary>
    /// In stripped code, a temporary tested or compared out of write order
    /// must have been a local.
    /// </summary>
    private void CheckLeafOrder(int pc, ref int lastWrite) {
        // The check only applies to stripped code, and lastWrite is left unchanged otherwise.
        if (!_stripped) {
            return;
        }
        ref Instr ins = ref _ins[pc];
        int[] leaves;
        // TEST checks A, TESTSET checks B, and EQ, LT and LE check B and C; any other opcode
        // leaves lastWrite as it is.
        switch (ins.Op) {
            case Lua51Op.TEST:
                leaves = new[] { ins.A };
                break;
            case Lua51Op.TESTSET:
                leaves = new[] { ins.B };
                break;
            case Lua51Op.EQ:
            case Lua51Op.LT:
            case Lua51Op.LE:
                leaves = new[] { ins.B, ins.C };
                break;
            default:
                return;
        }
        int worst = lastWrite;
        foreach (int leaf in leaves) {
            // Constant operands, named locals, empty slots and extra-result slots are skipped.
            if (leaf >= RkBit || IsLocalAt(pc, leaf)) {
                continue;
            }
            Slot s = _regs[leaf];
            if (s.Expr == null || s.Multi) {
                continue;
            }
            if (ins.Op == Lua51Op.TEST || ins.Op == Lua51Op.TESTSET) {
                // A tested and/or value must have been stored in a local first.
                if (s.Expr.Kind == ExprKind.And || s.Expr.Kind == ExprKind.Or) {
                    throw DeclareInferredLocal("tested-value", leaf, pc, ScopeEndFor(s.Pc), s.Expr, s.Pc);
                }
            }
            // Each leaf is compared with the incoming lastWrite, not with other leaves of the same
            // instruction. Example: lastWrite 12 and a leaf written at pc 10 declare that leaf a
            // local.
            if (s.Pc < lastWrite) {
                throw DeclareInferredLocal("leaf-order", leaf, pc, ScopeEndFor(s.Pc), s.Expr, s.Pc);
            }
            worst = Math.Max(worst, s.Pc);
        }
        // The latest write pc among the checked leaves is passed back so the next test or
        // comparison in the condition is ordered against it.
        lastWrite = worst;
    }

    /// <summary>
    /// A value discharged ahead of the key constant it is stored under must
    /// have been a local.
    /// </summary>
    private void CheckKeyAfterValue(int pc, int key, int valueReg) {
        // Nothing is inferred for a constant operand, a named local, or a slot without a single
        // value written before pc.
        if (valueReg >= RkBit || IsLocalAt(pc, valueReg)) {
            return;
        }
        Slot s = _regs[valueReg];
        if (s.Expr == null || s.Multi || s.Pc < 0 || s.Pc >= pc) {
            return;
        }
        // Only when the key is first used by this instruction.
        if (FirstConstantUse(key) != pc) {
            return;
        }
        // The search for the value's load point starts at FrameStart. It moves up to the latest
        // instruction before pc that writes the register without reading it.
        int frame = FrameStart(pc, valueReg);
        for (int w = pc - 1; w > frame; w--) {
            if (InstructionWrites(w, valueReg) && !IsOperandOf(w, valueReg)) {
                frame = w;
                break;
            }
        }
        // A lower-indexed constant that first appears between that load point and this store means
        // the value was loaded before the key's turn, so the register is declared a local.
        for (int i = frame; i < pc; i++) {
            foreach (int c in ConstantsOf(i)) {
                if (c < key && FirstConstantUse(c) == i) {
                    throw DeclareInferredLocal("key-after-value", valueReg, pc, ScopeEndFor(s.Pc), s.Expr, s.Pc);
                }
            }
        }
    }

    /// <summary>
    /// A temporary loaded with a constant that could have been written as an
    /// RK operand of this instruction must have been a local.
    /// </summary>
    private void CheckRkConstant(int pc, int operand) {
        // Only a register operand holding a pending value written at a known pc is examined.
        if (operand >= RkBit || IsLocalAt(pc, operand)) {
            return; // a constant operand or a known local
        }
        Slot s = _regs[operand];
        if (s.Expr == null || s.Pc < 0) {
            return;
        }
        // The register that supplies extra values is left alone.
        int extras;
        // The register that supplies extra values is skipped when it supplies more than zero of
        // them.
        if (ExtraValuesSource(pc, out extras) == operand && extras > 0) {
            return;
        }
        ref Instr src = ref _ins[s.Pc];
        if (src.Op == Lua51Op.LOADK) {
            if (s.Expr.Kind != ExprKind.Number && s.Expr.Kind != ExprKind.String) {
                return;
            }
            // Index 255 is the highest constant an RK operand can encode in Lua 5.1, so a larger
            // index explains the separate load.
            if (src.Bx > 255) {
                return;
            }
            // For numbers, pending stores are taken into account as well, because constants they
            // add could push this one past the RK range.
            if (s.Expr.Kind == ExprKind.Number && PoolSizeWhenDischarged(s.Pc, pc, src.Bx) > 255) {
                return; // the constant would not fit in an RK operand
            }
        } else if (src.Op == Lua51Op.LOADBOOL && src.C == 0 && src.A == operand &&
                   (s.Expr.Kind == ExprKind.True || s.Expr.Kind == ExprKind.False) &&
                   PoolSizeWhenDischarged(s.Pc, pc, -1) <= 255) {
            // a hoisted boolean constant
        } else if (src.Op == Lua51Op.LOADNIL && src.A == operand && src.B == operand &&
                   s.Expr.Kind == ExprKind.Nil && PoolSizeWhenDischarged(s.Pc, pc, -1) <= 255) {
            // a single hoisted nil
        } else {
            return;
        }
        // Reached only for a LOADK number or string, a single-register LOADBOOL without skip, or a
        // single-register LOADNIL that could have been an RK constant.
        throw DeclareInferredLocal("rk-const", operand, pc, ScopeEndFor(s.Pc), s.Expr, s.Pc);
    }

    /// <summary>
    /// Estimates the size of the constant pool at the point the temporary
    /// loaded at <paramref name="loadPc"/> is used, counting constant keys
    /// that pending temporaries below it are later stored under.
    /// </summary>
    private int PoolSizeWhenDischarged(int loadPc, int usePc, int own) {
        // The lower bound starts from the constants in use before the load. A SETTABLE at the use
        // with a constant key raises it to that key's index + 1.
        int low = ConstantsBefore(loadPc);
        ref Instr use = ref _ins[usePc];
        if (use.Op == Lua51Op.SETTABLE && use.B >= RkBit) {
            low = Math.Max(low, use.B - RkBit + 1);
        }
        int bound = _ins[loadPc].A;
        // Only non-local temporaries below the loaded register, written before the load, are
        // considered; each one is followed forward from usePc to the store that uses it.
        for (int a = 0; a < bound && a < _regs.Length; a++) {
            Slot s = _regs[a];
            if (s.Expr == null || s.Pc >= loadPc || IsLocalAt(loadPc, a)) {
                continue;
            }
            for (int i = usePc; i < _ins.Length; i++) {
                ref Instr ins = ref _ins[i];
                if (ins.Op == Lua51Op.SETTABLE && ins.C == a) {
                    // A register key adds no constant, so the scan for this temporary stops
                    // without raising the bound.
                    if (ins.B < RkBit) {
                        break; // register key: no constant index
                    }
                    low = Math.Max(low, ins.B - RkBit + 1);
                    break;
                }
                if (ins.Op == Lua51Op.SETGLOBAL && ins.A == a) {
                    low = Math.Max(low, ins.Bx + 1);
                    break;
                }
                // A temporary overwritten before any store contributes nothing.
                if (InstructionWrites(i, a)) {
                    break; // overwritten before it is stored
                }
            }
        }
        // The result is the larger of own and the bound, or just the bound when own is negative.
        // Example: own 200 and bound 260 give 260, which is past the RK range.
        return own >= 0 && own < low ? low : (own >= 0 ? own : low);
    }
}
