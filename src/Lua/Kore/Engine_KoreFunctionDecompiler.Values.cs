using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Peldelix.Lua.Kore;

/// <summary>
/// Turns one Lua 5.1 function's instruction stream into a statement tree.
/// The decompiler keeps an abstract interpretation of the registers: every
/// computed value is kept as expression, so the AST is assembled from exactly
/// the operations the function performed.
/// </summary>
internal sealed partial class Engine_KoreFunctionDecompiler
{
    public struct Slot
    {
        public Engine_KoreAst.Expr Expr;
        /// <summary>The instruction that wrote it (-1 while unwritten); locals start after the write.</summary>
        public int Pc;
        /// <summary>Whether the slot holds part of a multi-result value.</summary>
        public bool Multi;

        /// <summary>
        /// Running this constructor marks the slot as unwritten with Pc -1; default(Slot) would
        /// leave Pc at 0 and look written by the first instruction. The `new Slot()` that clears a
        /// consumed register relies on this.
        /// </summary>
        public Slot() { Expr = null; Pc = -1; Multi = false; }
        public Slot(Engine_KoreAst.Expr expr, int pc, bool multi) { Expr = expr; Pc = pc; Multi = multi; }
    }

    public struct Leaf
    {
        public int Pc;            // instruction index of the conditional
        public int Width;         // instructions the conditional spans; its jump is the last one
        public int Target;        // where the conditional's jump lands
        public bool Remapped;

        public bool JumpWhenTrue;
        public Engine_KoreOpcodes.Lua51Op Op;
        public int Reg;          // TESTSET destination register, TEST operand register
        public Engine_KoreAst.Expr Cond;

        public bool ValueKeeping; // the tested register carries the chain's value

        /// <summary>
        /// Width starts at two, a test plus the JMP after it, and Reg at -1 for no register.
        /// </summary>
        public Leaf()
        {
            Pc = 0;
            Width = 2;
            Target = 0;
            Remapped = false;
            JumpWhenTrue = false;
            Op = Engine_KoreOpcodes.Lua51Op.TEST;
            Reg = -1;
            Cond = null;
            ValueKeeping = false;
        }
    }

    public struct Ctx
    {
        public int LoopExit = -1; // pc a `break` control jump resolves to
        public int BlockEnd;      // first index no statement of the block runs to
        public int ValueReg = -1; // register the current conditional expression answers

        /// <summary>
        /// This explicit constructor makes `new Ctx()` apply the -1 initialisers. default(Ctx)
        /// skips them and leaves LoopExit and ValueReg at 0, which is a valid pc and register.
        /// </summary>
        public Ctx() { }
    }

    /// <summary>
    /// A jump that closes a then-arm followed by an else-arm; it is pushed while the
    /// then-body is built.
    /// </summary>
    public struct ClosingJump
    {
        public int JmpPc;    // the closing jump instruction
        public int Target;   // where the jump lands
    }

    /// <summary>The kind of control-flow loop a back jump was recognised as.</summary>
    public enum LoopKind
    {
        /// <summary>numeric <c>for</c> — FORPREP / FORLOOP pair</summary>
        NumFor = 2,
        /// <summary>generic <c>for</c> — TFORLOOP with a JMP back</summary>
        GenFor = 3,
        /// <summary><c>while cond do … end</c> — test + back jump</summary>
        While = 0,
        /// <summary><c>repeat … until cond</c> — back-of-loop test + back jump</summary>
        Repeat = 1,
    }

    /// <summary>A recognised loop, drawn from the back jump that closes it.</summary>
    public struct Loop
    {
        public LoopKind Kind;
        /// <summary>Instruction the loop construct starts at (FORPREP pair, test, …).</summary>
        public int Start;
        public int BodyStart;
        public int BodyEnd;
        public int End;
        /// <summary>Where `break` jumps land.</summary>
        public int Exit;
        /// <summary>Whether the loop has been used.</summary>
        public bool Used;
    }

    // ------------------------------------------------------------------
    // branches
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads a chain of TEST / TESTSET / comparison conditionals starting at <c>pc</c>
    /// and emits either a value expression (when the chain names a destination
    /// register) or an <c>if</c> statement, possibly with an <c>else</c> arm.
    /// Returns the first instruction after the construct.
    /// </summary>
    private int BuildConditional(
        int pc,
        int blockEnd,
        List<Engine_KoreAst.Stmt> outList,
        ref Ctx ctx)
    {
        // `LOADBOOL r` True-to, `LOADBOOL r` False-skip pair starting at cz
        static bool lbPairAt(int cz, Engine_KoreOpcodes.Instr[] _insr) =>
            cz >= 0 && cz + 1 < _insr.Length
            && _insr[cz].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL && _insr[cz].C == 1
            && _insr[cz + 1].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL;
        var leaves = new List<Leaf>();
        int trueTarget = 0;
        int falseTarget = 0;
        // The lenient gather may take in clauses that belong to a later construct. NormalizeChain
        // then aligns the targets before the chain is checked.
        int end = GatherChain(pc, blockEnd, leaves, out trueTarget, out falseTarget, allowValue: true);
        NormalizeChain(leaves, blockEnd, trueTarget);
        // cut the chain back until it is valid and re-gather it up to the first
        // clause that was cut off
        for (int attempt = 0; attempt < 8 && leaves.Count > 1 && !ChainValid(leaves); attempt++)
        {
            var trimmed = new List<Leaf>(leaves);
            while (trimmed.Count > 1 && !ChainValid(trimmed))
            {
                trimmed.RemoveAt(trimmed.Count - 1);
            }
            // The inner loop removes at least one leaf or stops at one, so trimmed.Count is always
            // below leaves.Count and this index is in range.
            int restart = leaves[trimmed.Count].Pc;
            // The register state from the first gather must be rolled back before the same
            // instructions are read again.
            RestoreSnapshot();
            GatherChain(pc, restart, leaves, out trueTarget, out falseTarget, allowValue: true);
            NormalizeChain(leaves, blockEnd, trueTarget);
        }
        // The gathers above are assumed to yield at least one leaf; an empty chain would fail
        // here.
        int chainTarget = leaves[leaves.Count - 1].Target;
        // the then-body starts where the chain's true side lands; the chain keeps a
        // value when a TESTSET or a LOADBOOL pair names its destination register
        end = trueTarget;
        int valueReg = -1;
        int valueTarget = -1;
        foreach (var leaf in leaves)
        {
            if (leaf.Op == Engine_KoreOpcodes.Lua51Op.TESTSET)
            {
                valueReg = leaf.Reg;
                // With several TESTSETs the value runs to the furthest of their targets.
                valueTarget = Math.Max(valueTarget, leaf.Target);
            }
        }
        // condition compiles (ToBoolean(r[C]) ~= D) leave the false side in a LOADBOOL pair
        if (lbPairAt(trueTarget, _ins))
        {
            valueReg = _ins[trueTarget].A;
            // The value ends just past the two LOADBOOLs, for example a pair at 10 and 11 gives a
            // target of 12.
            valueTarget = trueTarget + 2;
        }
        else if (lbPairAt(chainTarget, _ins) && chainTarget - 1 >= trueTarget
                     && _ins[chainTarget - 1].Op == Engine_KoreOpcodes.Lua51Op.JMP)
        {
            // `x = (expr) == bool`: the true side is a JMP back to the chain target
            valueReg = _ins[chainTarget].A;
            valueTarget = chainTarget + 2;
        }
        else if (lbPairAt(chainTarget - 1, _ins) && chainTarget - 2 >= trueTarget
                     && _ins[chainTarget - 2].Op == Engine_KoreOpcodes.Lua51Op.JMP)
        {
            // `(expr) ...bool` with no separator operator: the LOADBOOL pair tails the
            // chain instead of being its target
            valueReg = _ins[chainTarget].A;
            valueTarget = chainTarget + 1;
        }
        if (valueReg < 0)
        {
            // `x = (f() == true)`: the chain's false side is a lone TEST whose register holds
            // no local and whose region only computes that register, so the register
            // carries the value.
            foreach (var leaf in leaves)
            {
                if (leaf.Op == Engine_KoreOpcodes.Lua51Op.TEST
                    && !IsLocalAt(leaf.Pc, leaf.Reg)
                    && IsPureValueRegion(trueTarget, chainTarget, leaf.Reg))
                {
                    // A debug local whose scope opens and closes at the chain target marks that pc
                    // as a loop tail, not a value. The loop continues so a later TEST leaf can
                    // still qualify.
                    bool isLoopTail = false;
                    foreach (var lv in _locvars)
                    {
                        if (lv.StartPc == chainTarget && lv.EndPc == chainTarget)
                        {
                            isLoopTail = true;
                        }
                    }

                    if (isLoopTail)
                    {
                        continue;
                    }

                    valueReg = leaf.Reg;
                    valueTarget = chainTarget;
                    break;
                }
            }
        }
        if (valueReg >= 0)
        {
            // a clause jumping past the value's target is an `and ... else <stmt>`:
            // it must fail into its own statement, not into the valueTarget fallthrough
            bool crossesValue = false;
            // This counts only the leading run of crossing leaves, because it advances only while
            // it equals i. For crossings at 0, 1 and 3 it stops at 2, so the chain is re-gathered
            // up to leaf 2.
            int earliestFallOut = 0;
            for (int i = 0; i < leaves.Count; i++)
            {
                var cl = leaves[i];
                if (cl.Op != Engine_KoreOpcodes.Lua51Op.TESTSET
                    && !(cl.Op == Engine_KoreOpcodes.Lua51Op.TEST && cl.Reg == valueReg)
                    && cl.Target == valueTarget)
                {
                    crossesValue = true;
                    if (earliestFallOut == i)
                    {
                        earliestFallOut = i + 1;
                    }
                }
            }
            if (crossesValue)
            {
                // Dropping the value register sends the chain down the statement path below.
                valueReg = -1;
                // When the first leaf crosses (0) or every leaf crosses, the chain is kept as
                // gathered.
                if (earliestFallOut > 0 && earliestFallOut < leaves.Count)
                {
                    int restart = leaves[earliestFallOut].Pc;
                    RestoreSnapshot();
                    // The strict gather is used here so the shortened chain is not grown again.
                    GatherChain(pc, restart, leaves, out trueTarget, out falseTarget, allowValue: false);
                    NormalizeChain(leaves, blockEnd, trueTarget);
                    chainTarget = leaves[leaves.Count - 1].Target;
                    end = trueTarget;
                }
            }
        }
        if (valueReg >= 0)
        {
            // AsSpan lets the Leaf structs be changed in place. The list must not grow or shrink
            // while the span is in use.
            foreach (ref var leaf in System.Runtime.InteropServices.CollectionsMarshal.AsSpan(leaves))
            {
                if (leaf.Op == Engine_KoreOpcodes.Lua51Op.TEST
                    && leaf.Reg == valueReg && leaf.Target == valueTarget)
                {
                    leaf.ValueKeeping = true;
                }
            }
            return BuildValue(pc, leaves, trueTarget, chainTarget, blockEnd, outList, ref ctx);
        }
        // the first clause that jumps into a LOADBOOL pair ends the statement's chain:
        // re-gather the chain up to that clause
        int firstForward = -1;
        foreach (var leaf in leaves)
        {
            int z = leaf.Target;
            // z must be at least 1 because the instruction before the target is also read.
            if (z >= 1 && z < _ins.Length
                && _ins[z].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL
                && (_ins[z].C == 1
                    || (_ins[z - 1].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL && _ins[z - 1].C == 1)))
            {
                firstForward = leaf.Pc;
                break;
            }
        }
        // If the very first clause jumps into a pair, nothing is cut.
        if (firstForward > pc)
        {
            RestoreSnapshot();
            end = GatherChain(pc, firstForward, leaves, out trueTarget, out falseTarget, allowValue: false);
            foreach (ref var leaf in System.Runtime.InteropServices.CollectionsMarshal.AsSpan(leaves))
            {
                // After this strict re-gather the targets are recomputed from each clause's own
                // jump instead of going through NormalizeChain.
                leaf.Target = EffectiveJumpTarget(leaf.Pc + leaf.Width - 1);
            }
            chainTarget = leaves[leaves.Count - 1].Target;
            // clauses that reach the true side through a jump thread land on it directly
            for (int i = 0; i + 1 < leaves.Count; i++)
            {
                ref var leaf = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(leaves)[i];
                if (leaf.Target != trueTarget && leaf.Target == ResolveThreaded(trueTarget))
                {
                    leaf.Target = trueTarget;
                }
            }
        }
        if (chainTarget > blockEnd)
        {
            // goto / conditional fallthrough: find the first forward jump inside this block
            // that threads to the chain target.  Skip paired LOADBOOL-pair jumps — those
            // establish the BuildValue chain and must not be crossed.
            for (int i = end; i < blockEnd; i++)
            {
                if (_ins[i].Op == Engine_KoreOpcodes.Lua51Op.JMP
                    && !IsPairedJump(i)
                    && _ins[i].SBx >= 0
                    && ResolveThreaded(i + 1) == chainTarget
                    && i + 1 < blockEnd)
                {
                    chainTarget = i + 1;
                    // remap remaining clause targets that pointed at the original target
                    foreach (ref var leaf in System.Runtime.InteropServices.CollectionsMarshal.AsSpan(leaves))
                    {
                        if (leaf.Target == ResolveThreaded(i + 1))
                        {
                            leaf.Target = chainTarget;
                        }
                    }
                    break;
                }
            }
        }
        // A chain target below the then-body start would give a negative body.
        if (chainTarget > blockEnd || chainTarget < end)
        {
            throw Fail(pc, "if body extends past the enclosing block");
        }
        var stmt = new Engine_KoreAst.Stmt { Kind = Engine_KoreAst.StmtKind.If };
        stmt.Cond = BuildCondition(leaves, 0, leaves.Count, trueTarget, chainTarget);
        stmt.Line = FirstLine(stmt.Cond);
        stmt.ThenLine = KeywordTestLine(leaves);
        int thenEnd = chainTarget;
        int elseEnd = chainTarget;
        // an `if` closed by a jump past the enclosing construct is an `if-else`
        if (chainTarget - 1 >= end
            && _ins[chainTarget - 1].Op == Engine_KoreOpcodes.Lua51Op.JMP
            && !IsPairedJump(chainTarget - 1))
        {
            // local is the jump's raw landing pc, and resolved follows it through jump threads.
            int local = chainTarget + _ins[chainTarget - 1].SBx;
            int resolved = EffectiveJumpTarget(chainTarget - 1);
            // A jump that leaves the block through a thread starting at blockEnd is clamped so the
            // else arm ends at the block's end.
            if (resolved > blockEnd && ResolveThreaded(blockEnd) == resolved)
            {
                resolved = blockEnd;
            }

            bool elseLoopish = ctx.LoopExit >= 0 && (JumpsTo(local, ctx.LoopExit) || JumpsTo(resolved, ctx.LoopExit));
            // a jump of this construct sitting inside the then body means the construct is
            // closed elsewhere: this one is a sibling `else`, whatever the jump targets
            bool bodyClosed = false;
            // Only a backward or self jump at the end of the then-arm leads to the scan for other
            // closing jumps.
            if (local <= chainTarget - 1)
            {
                for (int i = end; i < chainTarget - 1; i++)
                {
                    if (_ins[i].Op == Engine_KoreOpcodes.Lua51Op.JMP
                        && !IsPairedJump(i) && i + 1 + _ins[i].SBx == chainTarget)
                    {
                        bodyClosed = true;
                    }
                }
            }
            // A jump that lands right after itself but sits on a later source line than the
            // statement before it is read as a separate statement, not an else.
            bool jumpOutside = resolved == chainTarget
                && chainTarget - 2 >= end
                && _ins[chainTarget - 1].Line > _ins[chainTarget - 2].Line;
            // a local declared inside the then-body and live past its end covers both sides — can't be else
            bool carriesPendingLocal = false;
            // Local scopes are only available when the chunk keeps debug info.
            if (!_stripped)
            {
                foreach (var lv in _locvars)
                {
                    if (lv.StartPc >= end && lv.StartPc < chainTarget - 1 && lv.EndPc > chainTarget - 1)
                    {
                        carriesPendingLocal = true;
                    }
                }
            }
            if (!elseLoopish && !bodyClosed && !jumpOutside && !carriesPendingLocal
                && resolved > chainTarget - 1 && resolved <= blockEnd)
            {
                // The closing jump is left out of the then-body; the else arm runs from the chain
                // target to the resolved landing.
                thenEnd = chainTarget - 1;
                elseEnd = resolved;
                stmt.HasElse = true;
            }
        }
        if (Engine_KoreAst.TraceEnabled)
        {
            Engine_KoreAst.Trace($"{_path} if at {pc}: then [{end},{thenEnd}) else [{chainTarget},{elseEnd}) has_else={(stmt.HasElse ? 1 : 0)} block_end={blockEnd}");
        }
        // with an else, the then body ends at its closing jump, which stays pushed
        // while the then body is built
        if (stmt.HasElse)
        {
            // The closing jump is pushed only while the then-body is built and popped before the
            // else arm, so the else arm never sees it.
            PushClosingJump(thenEnd);
        }
        stmt.Body = BuildBodyBlock(end, thenEnd, ctx.LoopExit);
        if (stmt.HasElse)
        {
            PopClosingJump();
            stmt.ElseBody = BuildBodyBlock(chainTarget, elseEnd, ctx.LoopExit);
        }
        HintEndLine(stmt.Body, stmt.HasElse ? _ins[thenEnd].Line : 0);
        stmt.EscapeLine = stmt.HasElse ? _ins[thenEnd].Line : 0;
        outList.Add(stmt);
        // Without an else, elseEnd equals chainTarget.
        return elseEnd;
    }

    /// <summary>
    /// A call's arguments and a return's results read their registers at the
    /// instant of the call, so a local can't be declared between the computing
    /// of an expression and reading a slot the expression still owns — <c>return
    /// a, sort(b)</c> must not slip the variable declaration in between. Everything
    /// else is free to open a variable there: later writes, tables, loops.
    /// </summary>
    private bool ConsumedAsFrameTemp(int writePc, int reg)
    {
        for (int pc = writePc + 1; pc < _ins.Length; pc++)
        {
            var ins = _ins[pc];
            switch (ins.Op)
            {
                case Engine_KoreOpcodes.Lua51Op.CALL:
                case Engine_KoreOpcodes.Lua51Op.TAILCALL:
                    // B == 0 passes every register from A to the top. Otherwise A..A+B-1 are read,
                    // the function plus B-1 arguments: A=3, B=3 reads 3, 4 and 5.
                    if (ins.B == 0 ? reg >= ins.A : ins.A <= reg && reg < ins.A + ins.B)
                        return true;
                    break;
                case Engine_KoreOpcodes.Lua51Op.RETURN:
                    // B == 0 returns every slot from A up; otherwise only a return of
                    // two or more values reads the register as a frame temporary
                    return ins.B == 0 ? reg >= ins.A : ins.B > 2 && ins.A <= reg && reg < ins.A + ins.B - 1;
                case Engine_KoreOpcodes.Lua51Op.SETLIST:
                    // a register above A is a value to store; A itself is the table
                    if (reg > ins.A && (ins.B == 0 || reg <= ins.A + ins.B))
                        return true;
                    break;
                case Engine_KoreOpcodes.Lua51Op.CONCAT:
                    if (ins.B <= reg && reg <= ins.C)
                        return true;
                    break;
                case Engine_KoreOpcodes.Lua51Op.SELF:
                    // method-call receiver read back from its own slot
                    if (ins.A == reg)
                        return ins.B == reg;
                    break;
                case Engine_KoreOpcodes.Lua51Op.JMP:
                case Engine_KoreOpcodes.Lua51Op.EQ:
                case Engine_KoreOpcodes.Lua51Op.LT:
                case Engine_KoreOpcodes.Lua51Op.LE:
                case Engine_KoreOpcodes.Lua51Op.TEST:
                case Engine_KoreOpcodes.Lua51Op.TESTSET:
                case Engine_KoreOpcodes.Lua51Op.FORLOOP:
                case Engine_KoreOpcodes.Lua51Op.FORPREP:
                case Engine_KoreOpcodes.Lua51Op.TFORLOOP:
                    return false; // control flow: a new value starts in between
            }
            // Any other instruction that overwrites the register ends its life before a read.
            if (InstructionWrites(pc, reg))
            {
                return false; // the register is reassigned
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a local may be declared right after the instruction at <c>pc</c>:
    /// open result counts and two-value groups keep their values together.
    /// </summary>
    private bool CanDeclare(int pc)
    {
        var ins = _ins[pc];
        switch (ins.Op)
        {
            case Engine_KoreOpcodes.Lua51Op.CALL:
                // C == 0 leaves the result count open for the next instruction.
                return ins.C != 0; // an open result count keeps its values together
            case Engine_KoreOpcodes.Lua51Op.VARARG:
                // B == 0 leaves the count open.
                return ins.B != 0; // an open count keeps its values together
            case Engine_KoreOpcodes.Lua51Op.SELF:
            case Engine_KoreOpcodes.Lua51Op.FORLOOP:
            case Engine_KoreOpcodes.Lua51Op.FORPREP:
            case Engine_KoreOpcodes.Lua51Op.TFORLOOP:
                return false; // two-value group: never split by a variable declaration
            default:
                return true;
        }
    }

    /// <summary>
    /// The first instruction of a comparison/and/or chain that stays inside the value
    /// written at <c>writePc</c>. Backwards from there, conditional jumps are followed
    /// while the operand writes are owned by the expression; the first non-operand
    /// write or foreign jump bounds it. Returns -1 when no chain owns the value.
    /// </summary>
    private int ValueChainStart(int writePc, int reg)
    {
        bool unused;
        return ValueChainStart(writePc, reg, out unused);
    }

    /// <summary>
    /// Same as the two-argument form, plus whether the value ends in a decision: a jump
    /// to the very next instruction at <c>writePc</c>, or a TEST / TESTSET there followed
    /// by such a jump.
    /// </summary>
    private int ValueChainStart(int writePc, int reg, out bool elided)
    {
        int region = writePc + 1;
        bool regionOwned = false;
        int j = writePc;

        // A JMP with offset 0 is a decision with no effect on flow.
        bool endsInDecision = _ins[writePc].Op == Engine_KoreOpcodes.Lua51Op.JMP
                              && writePc + 1 + _ins[writePc].SBx == region;

        int afterDecision = region;
        if (!endsInDecision && region < _ins.Length
            && _ins[region].Op == Engine_KoreOpcodes.Lua51Op.JMP
            && region + 1 + _ins[region].SBx == region + 1
            && (_ins[writePc].Op == Engine_KoreOpcodes.Lua51Op.TESTSET
                || _ins[writePc].Op == Engine_KoreOpcodes.Lua51Op.TEST))
        {
            endsInDecision = true;
            afterDecision = region + 1;
        }
        elided = endsInDecision;
        // At pc 0 there is nothing before the decision to scan.
        if (endsInDecision && writePc == 0)
        {
            return -1;
        }

        region = afterDecision;
        // The pair is LOADBOOL reg,_,1 at writePc-1 followed by LOADBOOL reg,_,0 at writePc.
        // Scanning then starts at the first of the two.
        bool isTrueFalsePair = writePc >= 1
                               && _ins[writePc].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL
                               && _ins[writePc].A == reg && _ins[writePc].C == 0
                               && _ins[writePc - 1].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL
                               && _ins[writePc - 1].A == reg && _ins[writePc - 1].C == 1;
        if (isTrueFalsePair)
        {
            regionOwned = true;
            j = writePc - 1;
        }
        while (j > 0)
        {
            int prev = j - 1;
            var p = _ins[prev];
            if (p.Op == Engine_KoreOpcodes.Lua51Op.JMP)
            {
                int pTarget = prev + 1 + p.SBx;
                // For a pair, region-1 is the false load and region-2 the true load. Jumps into
                // either one belong to the expression.
                if (isTrueFalsePair && (pTarget == region - 1 || pTarget == region - 2))
                {
                    j = prev;
                    continue;
                }
                if (pTarget == region)
                {
                    // A jump at pc 0 has no test before it to prove ownership.
                    if (prev == 0)
                    {
                        return -1;
                    }
                    var before = _ins[prev - 1];
                    bool tests = (before.Op == Engine_KoreOpcodes.Lua51Op.TEST
                                  || before.Op == Engine_KoreOpcodes.Lua51Op.TESTSET) && before.A == reg;
                    // Inside a pair, a jump that skips the loads may follow any write of the
                    // register, not just a test.
                    bool elidesLiteral = isTrueFalsePair && InstructionWrites(prev - 1, reg);
                    bool elidesLoad = endsInDecision && Engine_KoreAst.IsTestOp(before.Op);
                    if (!tests && !elidesLiteral && !elidesLoad)
                    {
                        return -1;
                    }
                    regionOwned = true;
                    j = prev;
                    continue;
                }
                // A backward jump belongs to a loop, not to this expression.
                if (pTarget <= prev)
                {
                    break;
                }
                // A forward jump that stays inside the region keeps the scan going but does not by
                // itself prove ownership.
                if (pTarget <= region)
                {
                    j = prev;
                    continue;
                }
                break;
            }
            if (!Engine_KoreAst.IsTestOp(p.Op))
            {
                if (!IsPureOperand(prev))
                {
                    break;
                }

                // a copy into the register from a slot above it reads a value from
                // outside the chain
                if (p.Op == Engine_KoreOpcodes.Lua51Op.MOVE)
                {
                    // A MOVE into the register from a higher slot reads a value the chain did not
                    // compute.
                    if (p.A == reg && p.B > reg)
                    {
                        return -1;
                    }
                }

                // only a write the value expression uses may fall inside its region:
                // a write to a lower slot raises the frame and ends the expression
                bool clobbersBelow = false;
                for (int d = 0; d < reg; d++)
                {
                    if (InstructionWrites(prev, d))
                    {
                        clobbersBelow = true;
                    }
                }
                if (p.Op == Engine_KoreOpcodes.Lua51Op.SETTABLE || p.Op == Engine_KoreOpcodes.Lua51Op.SETLIST)
                {
                    // a table store below the register ends the expression
                    if (p.A < reg)
                    {
                        clobbersBelow = true;
                    }
                }

                if (clobbersBelow)
                {
                    break;
                }
            }
            j = prev;
        }
        // With no owning jump or pair, the instructions reached are plain computation, not a
        // chain.
        if (!regionOwned)
        {
            return -1;
        }
        // j is the earliest instruction the scan accepted.
        return j;
    }

    /// <summary>
    /// A conditional expression built over the region [start, end): pure operand
    /// instructions whose last definition is the tested register, with every jump
    /// landing inside the region and no jump or test as the last instruction.
    /// </summary>
    private bool IsPureValueRegion(int start, int end, int reg)
    {
        if (start >= end)
        {
            return false;
        }
        int def = -1;
        for (int i = start; i < end; i++)
        {
            var ins = _ins[i];
            if (Engine_KoreAst.IsTestOp(ins.Op) || ins.Op == Engine_KoreOpcodes.Lua51Op.JMP)
            {
                if (ins.Op == Engine_KoreOpcodes.Lua51Op.JMP)
                {
                    int t = i + 1 + ins.SBx;
                    // Every jump must land in (start, end]; a landing exactly on end is allowed.
                    if (t > end || t <= start)
                    {
                        return false;
                    }
                }
                continue;
            }
            if (!IsPureOperand(i))
            {
                return false;
            }
            // table stores name their table register
            if (ins.Op == Engine_KoreOpcodes.Lua51Op.SETTABLE || ins.Op == Engine_KoreOpcodes.Lua51Op.SETLIST)
            {
                def = ins.A;
            }
            else
            {
                if (ins.Op == Engine_KoreOpcodes.Lua51Op.MOVE)
                {
                    if (ins.A == reg && ins.B > reg)
                    {
                        return false;
                    }
                }

                def = ins.A;
                if (ins.Op == Engine_KoreOpcodes.Lua51Op.LOADNIL)
                {
                    // A LOADNIL range that covers reg counts as defining reg.
                    def = ins.A <= reg && reg <= ins.B ? reg : ins.A;
                }
            }
        }
        // a region ending in a jump or a test leaves no value in the register
        var lastOp = _ins[end - 1].Op;
        if (lastOp == Engine_KoreOpcodes.Lua51Op.JMP || Engine_KoreAst.IsTestOp(lastOp))
        {
            return false;
        }
        // The last non-jump instruction must define the tested register.
        return def == reg;
    }

    private int BuildValue(
            int pc,
            List<Leaf> leaves,
            int truePc,
            int falsePc,
            int blockEnd,
            List<Engine_KoreAst.Stmt> outList,
            ref Ctx ctx)
    {
        // the register the chain was opened to answer; LOADBOOL pairs and the chain
        // tail name their own destination
        int valueKeeper = -1;
        // When several leaves keep the value, the last one wins.
        foreach (var leaf in leaves)
        {
            if (leaf.ValueKeeping)
            {
                valueKeeper = leaf.Reg;
            }
        }

        // the conditional expression ends at the furthest target of its conditions
        int end = 0;
        foreach (var leaf in leaves)
        {
            end = Math.Max(end, leaf.Target);
        }
        Engine_KoreAst.Expr dest = null;
        int filler = -1;
        int tailEnd = -1;
        if (truePc + 1 < _ins.Length
            && _ins[truePc].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL && _ins[truePc].C == 1
            && _ins[truePc + 1].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL)
        {
            // Here the value is the pair itself and no destination expression is carried over.
            filler = truePc;
            tailEnd = truePc + 1;
            valueKeeper = _ins[truePc].A;
            end = Math.Max(end, tailEnd + 1);
            dest = null;
        }
        else
        {
            // condition compiles (ToBoolean(r[C]) ~= D) have no separator instruction:
            // the value chain's own JMPs serve as the jumps past the LOADBOOL pair
            int chainStart = truePc;
            int chainEnd = end;
            if (falsePc < _ins.Length
                && _ins[falsePc].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL
                && _ins[falsePc].C == 1)
            {
                filler = falsePc;
                tailEnd = falsePc + 1;
                valueKeeper = _ins[falsePc].A;
                end = tailEnd + 1;
                chainEnd = falsePc - 1;
                // Without a separator, the instruction just before the pair must be the chain's
                // JMP over it.
                if (_ins[chainEnd].Op != Engine_KoreOpcodes.Lua51Op.JMP)
                {
                    throw Fail(chainEnd, "expected jump over LOADBOOL pair");
                }
            }
            else if (falsePc - 1 >= 0 && _ins[falsePc - 1].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL
                                      && _ins[falsePc - 1].C == 1 && _ins[falsePc].Op == Engine_KoreOpcodes.Lua51Op.LOADBOOL)
            {
                filler = falsePc - 1;
                tailEnd = falsePc;
                valueKeeper = _ins[falsePc].A;
                end = tailEnd + 1;
                chainEnd = filler - 1;
                if (_ins[chainEnd].Op != Engine_KoreOpcodes.Lua51Op.JMP)
                {
                    throw Fail(chainEnd, "expected jump over LOADBOOL pair");
                }
            }
            if (valueKeeper < 0)
            {
                throw Fail(pc, "value chain without a destination register");
            }
            // the keeping condition's body sits between the chain's jumps: build it with the
            // destination set so its own conditional expressions mark their right side
            var valueCtx = ctx;
            valueCtx.ValueReg = valueKeeper;
            var kept = new List<Engine_KoreAst.Stmt>();
            while (chainStart < chainEnd)
            {
                chainStart = Engine_KoreAst.IsTestOp(_ins[chainStart].Op)
                    ? BuildConditional(chainStart, chainEnd, kept, ref valueCtx)
                    : ProcessSimple(chainStart, kept, in valueCtx);
                // A value expression must not produce statements; any statement here aborts the
                // whole value.
                if (kept.Count != 0)
                {
                    throw Fail(chainStart, "statement inside a value expression");
                }
            }
            ref var slot = ref _regs[valueKeeper];
            // In a stripped chunk, a non-local register still holding an older value when nothing
            // was built for the chain has to become an inferred local first.
            if (_stripped && chainStart == truePc && !IsLocalAt(truePc, valueKeeper)
                && slot.Expr != null && slot.Pc < pc)
            {
                throw DeclareInferredLocal(
                    "elided-assign",
                    valueKeeper,
                    pc,
                    ScopeEndFor(slot.Pc),
                    slot.Expr,
                    slot.Pc);
            }
            if (slot.Expr == null && chainStart == truePc && IsLocalAt(truePc, valueKeeper))
            {
                // The local's name comes from debug info, and its line from the instruction before
                // truePc, which must exist.
                dest = Engine_KoreAst.MakeExpr(Engine_KoreAst.ExprKind.Local, _ins[truePc - 1].Line);
                dest.Name = LocalNameAt(truePc, valueKeeper);
            }
            else
            {
                if (slot.Expr == null)
                {
                    throw Fail(truePc, "value expression leaves no result");
                }
                dest = slot.Expr;
                // The slot is cleared because its value is now the chain's destination.
                slot = new Slot();
            }
        }

        var expr = BuildValueChain(
            leaves,
            0,
            leaves.Count,
            tailEnd,
            filler,
            end,
            dest);
        FixOperatorLines(expr);

        // The value is credited to the last instruction of the construct.
        int valuePc = end - 1;
        if (Engine_KoreAst.TraceEnabled)
        {
            Engine_KoreAst.Trace($"{_path} value chain at {pc} -> r{valueKeeper} end={end}");
        }
        // A register that becomes a local only after this chain, and is not the one an outer chain
        // answers, keeps the expression pending in its slot instead of being written out.
        if (ctx.ValueReg != valueKeeper && IsLocalAt(valuePc, valueKeeper)
            && !IsLocalAt(pc, valueKeeper))
        {
            _regs[valueKeeper] = new Slot(expr, valuePc, false);
        }
        else
        {
            WriteReg(valuePc, valueKeeper, expr, outList, in ctx);
        }

        return end;
    }

    // ------------------------------------------------------------------
    // statement stamping
    // ------------------------------------------------------------------

    private void StampStatements(int nextPc, ref StmtScope scope)
    {
        bool produced = scope.stmtIndex < scope.outList.Count;
        while (scope.stmtIndex < scope.outList.Count)
        {
            // A statement already stamped keeps its start; every pending statement gets the same
            // end.
            if (scope.outList[scope.stmtIndex].StartPc < 0)
            {
                scope.outList[scope.stmtIndex].StartPc = scope.stmtStart;
            }
            scope.outList[scope.stmtIndex].EndPc = nextPc;
            scope.stmtIndex++;
        }
        if (produced)
        {
            // _lastStmtStart moves only when this step produced statements.
            _lastStmtStart = scope.stmtStart;
        }
        // in a stripped chunk, a value still held in a non-local register once a
        // statement is complete belongs to a local that has to be inferred
        if (produced && _stripped)
        {
            if (Engine_KoreAst.TraceEnabled)
            {
                var last = scope.outList[scope.outList.Count - 1];
                Engine_KoreAst.Trace($"{_path} stamp {nextPc}: last stmt kind={(int)last.Kind} [{last.StartPc},{last.EndPc})");
            }
            // Each leftover register aborts the build to infer a local, so at most one register is
            // handled per pass. A multi-result value passes no expression.
            for (int r = 0; r < _regs.Length; r++)
            {
                var q = _regs[r];
                if (q.Expr != null && !IsLocalAt(nextPc, r))
                {
                    if (q.Multi)
                        throw DeclareInferredLocal("stmt-leftover-multi", r, q.Pc + 1, ScopeEndFor(q.Pc), null, q.Pc);
                    throw DeclareInferredLocal("stmt-leftover", r, q.Pc + 1, ScopeEndFor(q.Pc), q.Expr, q.Pc);
                }
            }
        }
        scope.stmtStart = nextPc;
        // The innermost entry of _stmtStarts follows scope.stmtStart, so the list must not be
        // empty here.
        _stmtStarts[_stmtStarts.Count - 1] = nextPc;
    }

    /// <summary>
    /// Gives a call or method call whose last argument is a function literal or a table
    /// constructor, and which has no end line yet, the line of the scope's instruction.
    /// </summary>
    private static void HintCallEndLine(Engine_KoreAst.Expr e, ref CallScope scope)
    {
        // The guard on EndLine means the end line is set once and never overwritten.
        if (e == null || (e.Kind != Engine_KoreAst.ExprKind.Call
                          && e.Kind != Engine_KoreAst.ExprKind.MethodCall)
            || e.EndLine != 0 || e.Args.Count == 0)
        {
            return;
        }

        var last = e.Args[e.Args.Count - 1].Kind;
        if (last == Engine_KoreAst.ExprKind.Function || last == Engine_KoreAst.ExprKind.Table)
        {
            e.EndLine = scope.ins.Line;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct CallScope
    {
        public Engine_KoreOpcodes.Instr ins;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct PcListScope
    {
        public List<int> outList;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct StmtScope
    {
        public int stmtIndex;
        public List<Engine_KoreAst.Stmt> outList;
        public int stmtStart;
    }
}
