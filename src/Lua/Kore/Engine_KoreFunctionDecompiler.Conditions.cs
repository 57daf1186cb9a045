/*
 * Turns gathered short-circuit leaves back into and/or/not expression trees and decides which
 * instructions may be folded into a condition as operands. OperandValue tries to read a
 * TEST/TESTSET, its jump and the instructions up to the jump's target as one value feeding the
 * next test. It builds that value on copies of the register state and keeps it only when nothing
 * is emitted. BuildCondition and BuildValueChain recurse over half-open leaf ranges, matching each
 * leaf's target against the true, false or end exit, or against the start of a later leaf to find
 * nested groups. NormalizeChain resolves leaf targets through threaded jumps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static Peldelix.Lua.Kore.Engine_KoreAst;
using static Peldelix.Lua.Kore.Engine_KoreOpcodes;

namespace Peldelix.Lua.Kore;

/// <summary>
/// Short-circuit value state and true-biased operand-value probing.
/// </summary>
internal sealed partial class Engine_KoreFunctionDecompiler
{
    /// <summary>
    /// Returns the pc where the value region ends, or -1 when the test cannot serve as an operand
    /// value.
    /// </summary>
    private int OperandValue(int pc, int limit)
    {
        if (_operandValuesOff || pc + 1 >= limit) return -1;
        var test = _ins[pc];
        if (test.Op is not Lua51Op.TEST and not Lua51Op.TESTSET
            || _ins[pc + 1].Op != Lua51Op.JMP)
        {
            return -1;
        }

        int testedReg = test.A;
        if (IsLocalAt(pc, testedReg)) return -1;
        // condExit is the jump's destination; for example, a test at 10 and a JMP at 11 with sBx 2
        // give 14, while an sBx of zero or less fails.
        int condExit = pc + 2 + _ins[pc + 1].SBx;
        if (condExit <= pc + 2) return -1;

        // Jumps inside the region that land further forward stretch condExit, and the loop bound
        // follows the stretch; any jump back to pc or earlier rejects the test.
        for (int scan = pc + 2; scan < condExit && scan < limit; scan++)
        {
            if (_ins[scan].Op != Lua51Op.JMP) continue;
            int target = scan + 1 + _ins[scan].SBx;
            if (target <= pc) return -1;
            if (target > condExit) condExit = target;
        }

        if (condExit >= limit || !IsPureValueRegion(pc, condExit, testedReg)
            || IsLocalAt(condExit, testedReg))
        {
            return -1;
        }

        // From the jump through condExit no local may start and no loop may begin, so the value
        // stays inside one block.
        for (int scan = pc + 1; scan <= condExit; scan++)
        {
            if (LocalsStartingAt(scan).Count != 0 || LoopStartsAt(scan)) return -1;
        }

        // Scan to the next test and require the value register to be read on the way,
        // before anything overwrites it.
        bool used = false;
        // For example, with condExit 14 and the next test at 17, instructions 14 to 16 must be
        // pure operands. One of them, or the test itself, must read the tested register before any
        // of them writes it.
        int testPc = condExit;
        for (; testPc < limit; testPc++)
        {
            if (testPc > condExit && (LocalsStartingAt(testPc).Count != 0
                || LoopStartsAt(testPc))) return -1;
            if (IsOperandOf(testPc, testedReg)) used = true;
            if (IsTestOp(_ins[testPc].Op)) break;
            if (!IsPureOperand(testPc)) return -1;
            if (!used && InstructionWrites(testPc, testedReg)) return -1;
        }

        if (!used || testPc + 1 >= limit || _ins[testPc + 1].Op != Lua51Op.JMP)
            return -1;
        // LiveAt must report the register dead at the next test's jump, since its value is
        // consumed here.
        if (LiveAt(testPc + 1, testedReg)) return -1;

        // Probe on copies so a failed value reconstruction cannot leak side-effecting
        // statements or partially assigned registers into the real instruction stream.
        var saved = _regs.Clone() as Slot[];
        var savedSnapshot = _snapshot;
        bool savedProbing = _probing;
        var discard = new List<Stmt>();
        var probeCtx = new Ctx { BlockEnd = condExit, ValueReg = testedReg };
        bool ok = false;
        try
        {
            // BuildConditional must stop exactly at condExit, emit nothing and leave an expression
            // in the tested register.
            ok = BuildConditional(pc, condExit, discard, ref probeCtx) == condExit
                && discard.Count == 0 && _regs[testedReg].Expr != null;
        }
        catch (DecompileException) { ok = false; }
        finally
        {
            // The snapshot and probing flag are always put back. Registers are restored only on
            // failure, so on success the built value stays in the tested register for the caller.
            _snapshot = savedSnapshot;
            _probing = savedProbing;
        }

        if (!ok)
        {
            _regs = saved;
            return -1;
        }
        if (TraceEnabled) Trace($"{_path} operand value at {pc} -> r{testedReg} end={condExit}");
        return condExit;
    }

    /// <summary>
    /// LOADBOOL counts only when C is 0, so it does not skip the next instruction, and CALL only
    /// when C is not 1, so it yields results. SETTABLE and SETLIST count only while
    /// HasOpenTableBefore holds for their table register.
    /// </summary>
    private bool IsOperandOp(int pc)
    {
        var ins = _ins[pc];
        return ins.Op switch
        {
            Lua51Op.MOVE or Lua51Op.LOADK or Lua51Op.LOADNIL or Lua51Op.GETUPVAL
            or Lua51Op.GETGLOBAL or Lua51Op.GETTABLE or Lua51Op.NEWTABLE or Lua51Op.SELF
            or Lua51Op.ADD or Lua51Op.SUB or Lua51Op.MUL or Lua51Op.DIV or Lua51Op.MOD
            or Lua51Op.POW or Lua51Op.UNM or Lua51Op.NOT or Lua51Op.LEN or Lua51Op.CONCAT
            or Lua51Op.CLOSURE or Lua51Op.VARARG
                => true,
            Lua51Op.LOADBOOL => ins.C == 0,
            Lua51Op.CALL => ins.C != 1,
            Lua51Op.SETTABLE or Lua51Op.SETLIST => HasOpenTableBefore(pc, ins.A),
            _ => false,
        };
    }

    // Condition operands only. Unlike IsOperandOp, these cannot assign a visible local.
    private bool IsPureOperand(int pc)
    {
        var ins = _ins[pc];
        return ins.Op switch
        {
            Lua51Op.MOVE or Lua51Op.LOADK or Lua51Op.GETUPVAL or Lua51Op.GETGLOBAL
            or Lua51Op.GETTABLE or Lua51Op.NEWTABLE or Lua51Op.SELF or Lua51Op.ADD
            or Lua51Op.SUB or Lua51Op.MUL or Lua51Op.DIV or Lua51Op.MOD or Lua51Op.POW
            or Lua51Op.UNM or Lua51Op.NOT or Lua51Op.LEN or Lua51Op.CONCAT
            or Lua51Op.CLOSURE or Lua51Op.VARARG
                => !IsLocalAt(pc, ins.A),
            Lua51Op.LOADBOOL => !IsLocalAt(pc, ins.A) && ins.C == 0,
            Lua51Op.LOADNIL => !IsLocalAt(pc, ins.A),
            Lua51Op.CALL => ins.C != 1 && !IsLocalAt(pc, ins.A),
            Lua51Op.SETTABLE or Lua51Op.SETLIST
                => !IsLocalAt(pc, ins.A) && HasOpenTableBefore(pc, ins.A),
            _ => false,
        };
    }

    private Expr BuildCondition(List<Leaf> leaves, int i, int j, int truePc, int falsePc)
    {
        // Nested calls have already fixed their subtrees; repeating the fix at each level only
        // fills values that are still 0.
        var expr = BuildConditionInner(leaves, i, j, truePc, falsePc);
        FixOperatorLines(expr);
        return expr;
    }

    /// <summary>Last test line among the leaves under an And/Or spine.</summary>
    private static int LastLeafTestLine(Expr? e)
    {
        if (e == null) return 0;
        // The right operand is followed because it holds the last test evaluated. An implicit Not
        // is looked through, while an explicit not keeps its own TestLine.
        if (e.Kind is ExprKind.And or ExprKind.Or) return LastLeafTestLine(e.B);
        if (e.Kind == ExprKind.Not && !e.ExplicitNot) return LastLeafTestLine(e.A);
        return e.TestLine;
    }

    /// <summary>
    /// Lines of spine operators are reconstructed from tests. Newly built
    /// spine operators have no line set, so derive one from their last leaf.
    /// </summary>
    private static void FixOperatorLines(Expr? e)
    {
        if (e == null) return;
        if (e.Kind is ExprKind.And or ExprKind.Or)
        {
            // OpLine comes from the left operand's last test and EndLine from the whole node's
            // last test; values already set are kept.
            if (e.OpLine == 0) e.OpLine = LastLeafTestLine(e.A);
            if (e.EndLine == 0) e.EndLine = LastLeafTestLine(e);
            FixOperatorLines(e.A);
            FixOperatorLines(e.B);
            return;
        }
        if (e.Kind == ExprKind.Not) FixOperatorLines(e.A);
    }

    private Expr BuildConditionInner(List<Leaf> leaves, int i, int j, int truePc, int falsePc)
    {
        // Gives the source line of leaf upto-1 when it is a test leaf, and 0 for a jump-only leaf.
        int LastTestLine(int upto)
        {
            var last = leaves[upto - 1];
            if (last.Op is not Lua51Op.TEST and not Lua51Op.TESTSET) return 0;
            return _ins[last.Pc].Line;
        }

        // An empty range yields null, which FixOperatorLines accepts; the group cases produce it
        // when a range ends where it starts.
        if (i >= j) return null!;
        var leaf = leaves[i];
        int leafLine = _ins[leaf.Pc].Line;
        int testLine = leaf.Op is Lua51Op.TEST or Lua51Op.TESTSET ? leafLine : 0;
        // JumpWhenTrue: leaf.Target is the true exit, so the condition is negated
        var cond = leaf.JumpWhenTrue ? MakeNot(leaf.Cond, leafLine) : leaf.Cond;

        // With one leaf left, its target must be one of the two exits; for example, a plain leaf
        // jumping to falsePc yields its condition unchanged.
        if (i + 1 == j)
        {
            if (leaf.Op is Lua51Op.TEST or Lua51Op.TESTSET && leaf.Cond != null
                && (leaf.Cond.Kind is ExprKind.Call or ExprKind.MethodCall)
                && leaf.Cond.EndLine == 0 && leaf.Cond.Args.Count == 0)
            {
                // A call condition without arguments ends on its test line.
                leaf.Cond.EndLine = leafLine;
            }

            if (leaf.Target == falsePc) return cond;
            if (leaf.Target == truePc) return MakeNot(cond, leafLine);
            throw Fail(leaf.Pc, "condition leaf jumps outside its chain");
        }
        // A leaf jumping to the false exit must hold for the rest to run, which gives cond and
        // rest; one jumping to the true exit gives not cond or rest.
        if (leaf.Target == falsePc)
            return MakeLogic(ExprKind.And, cond, BuildCondition(leaves, i + 1, j, truePc, falsePc), testLine);
        if (leaf.Target == truePc)
            return MakeLogic(ExprKind.Or, MakeNot(cond, leafLine), BuildCondition(leaves, i + 1, j, truePc, falsePc), testLine);

        // Any other target lies inside the chain and closes a nested group at index k. For
        // example, among leaves 0..3, leaf 0 jumping to the start of leaf 2 gives k = 2, so leaf 1
        // alone forms the group.
        int k = -1;
        // A target at the start of a later leaf closes a nested group.
        for (int m = i + 1; m < j; m++)
            if (LeafStart(leaves, m) == leaf.Target) { k = m; break; }
        // Otherwise a target just past a leaf closes the group after that leaf.
        if (k < 0)
            for (int m = i + 1; m < j; m++)
            {
                var past = leaves[m];
                if (past.Pc + past.Width == leaf.Target) { k = m + 1; break; }
            }
        if (k < 0 || k > j) throw Fail(leaf.Pc, "condition leaf jumps to an unknown point");
        int exitTarget = leaves[k - 1].Target;
        // When the group's last leaf exits to false, the result is (not cond or inner) and outer,
        // with inner taking leaf.Target as its true exit.
        if (exitTarget == falsePc)
        {
            // The nested group exits to the false target.
            var inner = BuildCondition(leaves, i + 1, k, leaf.Target, falsePc);
            var outer = BuildCondition(leaves, k, j, truePc, falsePc);
            var orNode = MakeLogic(ExprKind.Or, MakeNot(cond, leafLine), inner, testLine);
            orNode.EndLine = LastTestLine(k);
            return MakeLogic(ExprKind.And, orNode, outer, LastTestLine(k));
        }
        // When the group exits to a later leaf instead of the true exit, that leaf's index bounds
        // the false branch. When groupEnd equals j, outerExpr is null.
        int groupEnd = j;
        if (exitTarget != truePc)
        {
            groupEnd = -1;
            for (int m = k; m < j; m++)
                if (LeafStart(leaves, m) == exitTarget) { groupEnd = m; break; }
            if (groupEnd < 0) throw Fail(leaf.Pc, "condition group exits to an unknown point");
        }
        var insideExpr = BuildCondition(leaves, i + 1, k, exitTarget, leaf.Target);
        var falseExpr = BuildCondition(leaves, k, groupEnd, exitTarget, falsePc);
        var outerExpr = BuildCondition(leaves, groupEnd, j, truePc, falsePc);
        var andNode = MakeLogic(ExprKind.And, cond, insideExpr, testLine);
        andNode.EndLine = LastTestLine(k);
        var orNode2 = MakeLogic(ExprKind.Or, andNode, falseExpr, LastTestLine(k));
        orNode2.EndLine = LastTestLine(groupEnd);
        return MakeLogic(ExprKind.And, orNode2, outerExpr, LastTestLine(groupEnd));
    }

    /// <summary>First pc of leaf m (pc for m == 0, otherwise the end of the previous leaf).</summary>
    private int LeafStart(List<Leaf> leaves, int m)
    {
        if (m == 0) return leaves[0].Pc;
        var prev = leaves[m - 1];
        return prev.Pc + prev.Width;
    }

    /// <summary>
    /// Reconstructs a sub-chain whose pure-value exits jump to one shared end point and
    /// whose last leaf flows into `rest`: `((c1 and a) or c2 and b)` before the
    /// fall-through value.
    /// </summary>
    private Expr BuildValueChain(List<Leaf> leaves, int i, int j, int truePc, int falsePc,
        int endPc, Expr rest)
    {
        // An empty range returns rest unchanged, which is null when the caller passed none.
        if (i >= j) return rest;
        var leaf = leaves[i];
        int leafLine = _ins[leaf.Pc].Line;
        int testLine = leaf.Op is Lua51Op.TEST or Lua51Op.TESTSET ? leafLine : 0;

        // restStart is the pc just after the last leaf in this range; FindK maps it to j, so a
        // jump there closes a group at the end of the range.
        int restStart = leaves[j - 1].Pc + leaves[j - 1].Width;
        int FindK(int target)
        {
            for (int m = i + 1; m < j; m++)
                if (LeafStart(leaves, m) == target) return m;
            if (target == restStart) return j;
            return -1;
        }

        // Value-keeping leaves use Cond without negation: a jump to endPc when true makes the
        // value Cond or the rest, and when false Cond and the rest.
        if (leaf.ValueKeeping)
        {
            if (leaf.Target == endPc)
            {
                var restExpr = BuildValueChain(leaves, i + 1, j, truePc, falsePc, endPc,
                    rest);
                return MakeLogic(leaf.JumpWhenTrue ? ExprKind.Or : ExprKind.And, leaf.Cond,
                    restExpr, testLine);
            }
            // A value-keeping leaf that jumps inside the chain wraps leaves i+1..k-1 as its group
            // and joins the remainder with the opposite operator.
            int k = FindK(leaf.Target);
            if (k < 0) throw Fail(leaf.Pc, "value chain leaf jumps to an unknown point");
            var insideExpr = BuildValueChain(leaves, i + 1, k, truePc, falsePc, endPc, null);
            var outerExpr = BuildValueChain(leaves, k, j, truePc, falsePc, endPc, rest);
            return leaf.JumpWhenTrue
                ? MakeLogic(ExprKind.And, MakeLogic(ExprKind.Or, leaf.Cond,
                        insideExpr, testLine), outerExpr, 0)
                : MakeLogic(ExprKind.Or, MakeLogic(ExprKind.And, leaf.Cond,
                    insideExpr, testLine), outerExpr, 0);
        }
        // Other leaves are read as plain tests, negated when they jump on true.
        var cond = leaf.JumpWhenTrue ? MakeNot(leaf.Cond, leafLine) : leaf.Cond;
        if (leaf.Target == falsePc)
        {
            var restExpr = BuildValueChain(leaves, i + 1, j, truePc, falsePc, endPc, rest);
            return MakeLogic(ExprKind.And, cond, restExpr, testLine);
        }
        if (leaf.Target == truePc)
        {
            var restExpr = BuildValueChain(leaves, i + 1, j, truePc, falsePc, endPc, rest);
            return MakeLogic(ExprKind.Or, MakeNot(cond, leafLine), restExpr, testLine);
        }

        int k2 = FindK(leaf.Target);
        if (k2 < 0) throw Fail(leaf.Pc, "value chain leaf jumps to an unknown point");
        // prev is the last leaf inside the group and exists only when k2 is past i+1; its target
        // picks among the shapes below.
        bool hasPrev = k2 - 1 > i;
        var prev = hasPrev ? leaves[k2 - 1] : default;
        int prevTarget = hasPrev ? prev.Target : -1;
        // A group whose last leaf exits to false, or keeps its value to endPc on a false test,
        // gives (not cond or a) and b.
        if (hasPrev && (prevTarget == falsePc
            || (prev.ValueKeeping && prevTarget == endPc && !prev.JumpWhenTrue)))
        {
            var a = BuildValueChain(leaves, i + 1, k2, leaf.Target, falsePc, endPc, null);
            var b = BuildValueChain(leaves, k2, j, truePc, falsePc, endPc, rest);
            return MakeLogic(ExprKind.And, MakeLogic(ExprKind.Or, MakeNot(cond, leafLine), a, 0),
                b, 0);
        }
        // A group that exits to restStart attaches rest at the outermost node: ((not cond or a)
        // and b) or rest when the leaf jumps on true, otherwise ((cond and c) or d) and rest.
        if (hasPrev && prevTarget == restStart && prevTarget != endPc)
        {
            if (leaf.JumpWhenTrue)
            {
                var a = BuildValueChain(leaves, i + 1, k2, leaf.Target, prevTarget,
                    endPc, null);
                var b = BuildValueChain(leaves, k2, j, prevTarget, falsePc, endPc, null);
                return MakeLogic(ExprKind.Or, MakeLogic(ExprKind.And, MakeLogic(ExprKind.Or,
                    MakeNot(cond, leafLine), a, 0), b, 0), rest, 0);
            }
            var c = BuildValueChain(leaves, i + 1, k2, prevTarget, leaf.Target, endPc,
                null);
            var d = BuildValueChain(leaves, k2, j, prevTarget, falsePc, endPc, null);
            return MakeLogic(ExprKind.And, MakeLogic(ExprKind.Or, MakeLogic(ExprKind.And,
                cond, c, 0), d, 0), rest, 0);
        }

        // Otherwise the group exits to the true exit, to endPc or to a later leaf, and only the
        // last case narrows groupEnd below j.
        int groupEnd = j;
        if (hasPrev && prevTarget != truePc && prevTarget != endPc
            && prevTarget != restStart)
        {
            groupEnd = -1;
            for (int m = k2; m < j; m++)
                if (LeafStart(leaves, m) == prevTarget) { groupEnd = m; break; }
            if (groupEnd < 0) throw Fail(leaf.Pc, "value chain group exits to an unknown point");
        }
        // Without prev, the inner group takes this range's truePc as its true exit.
        int insideTruePc = hasPrev ? prevTarget : truePc;
        var inner = BuildValueChain(leaves, i + 1, k2, insideTruePc, leaf.Target, endPc, null);
        // The group's own exit carries rest only when the group ends the chain.
        var groupExit = BuildValueChain(leaves, k2, groupEnd, insideTruePc, falsePc,
            endPc, groupEnd == j ? rest : null);
        // outer is null when the group ends the chain.
        var outer = groupEnd == j ? null : BuildValueChain(leaves, groupEnd, j, truePc, falsePc,
            endPc, rest);
        return MakeLogic(ExprKind.And, MakeLogic(ExprKind.Or, MakeLogic(ExprKind.And, cond,
            inner, 0), groupExit, 0), outer, 0);
    }

    /// <summary>
    /// Rewrites leaf targets in place through the list's backing span, leaving the count unchanged.
    /// </summary>
    private void NormalizeChain(List<Leaf> leaves, int blockEnd, int truePc)
    {
        // Resolve each leaf's effective jump target; a threaded target past the block end
        // that resolves from the block end is pulled back to it.
        var leafSpan = CollectionsMarshal.AsSpan(leaves);
        for (int m = 0; m < leafSpan.Length; m++)
        {
            ref var leaf = ref leafSpan[m];
            // raw is the direct destination of the leaf's last instruction; for example, a leaf at
            // 10 of width 2 whose jump at 11 has sBx 3 gives 15.
            int raw = leaf.Pc + leaf.Width + _ins[leaf.Pc + leaf.Width - 1].SBx;
            leaf.Target = EffectiveJumpTarget(leaf.Pc + leaf.Width - 1);
            if (leaf.Target > blockEnd && ResolveThreaded(blockEnd) == leaf.Target)
                leaf.Target = blockEnd;
            // Remapped marks leaves whose target changed, and the second pass leaves those alone.
            leaf.Remapped = leaf.Target != raw;
        }

        // The last leaf is skipped; any earlier unremapped leaf whose target equals where truePc
        // threads to is pulled back to truePc.
        for (int m = 0; m + 1 < leaves.Count; m++)
        {
            ref var leaf = ref CollectionsMarshal.AsSpan(leaves)[m];
            if (!leaf.Remapped && leaf.Target != truePc && leaf.Target == ResolveThreaded(truePc))
                leaf.Target = truePc;
        }
    }
}
