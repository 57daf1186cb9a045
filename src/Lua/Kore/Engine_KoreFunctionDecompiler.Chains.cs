/*
 * Gathers a run of short-circuit tests into a list of leaves by probing forward from a start pc.
 * Pure operand instructions met on the way are evaluated speculatively into a throwaway statement
 * list. The registers are snapshotted first. Whenever the probed leaves pass ChainValid, they and
 * a clone of the registers are committed, so the result is the longest valid prefix rather than
 * everything probed. On success the committed registers replace _regs and the chain's fall-through
 * and false exits are returned. On failure the snapshot is restored, and if operand values were
 * used, the gather is retried once with them disabled.
 */
using System;
using System.Collections.Generic;
using static Peldelix.Lua.Kore.Engine_KoreAst;
using static Peldelix.Lua.Kore.Engine_KoreOpcodes;

namespace Peldelix.Lua.Kore;

/// <summary>
/// Short-circuit condition gathering. A TEST/TESTSET followed by a JMP is a leaf, and a
/// forward JMP may join the chain as an always-true leaf. TESTSET keeps the operand while
/// jumping and TEST discards it before jumping.
/// </summary>
internal sealed partial class Engine_KoreFunctionDecompiler
{
    /// <summary>
    /// Collects the chain starting at pc. Stops at the next local declaration or loop start
    /// so blocks stay structured. When no leaves are found, the register snapshot is restored.
    /// </summary>
    private int GatherChain(int pc, int limit, List<Leaf> leaves, out int truePc,
        out int falsePc, bool allowValue)
    {
        // leaves receives only committed prefixes, while probe holds everything tried, including
        // leaves that a later ChainValid check may reject.
        leaves.Clear();
        var probe = new List<Leaf>();
        var probeRegs = Array.Empty<Slot>();
        // end is the pc just past the last committed leaf and becomes both the return value and
        // truePc; it stays at pc when nothing commits.
        int end = pc;
        int probeEnd = pc;
        bool hasTestSet = false;
        int lastTestPc = -1;

        // Statements produced while probing land in discard; any entry there means the region had
        // a side effect, and the scan stops.
        var discard = new List<Stmt>();
        var ctx = new Ctx { BlockEnd = limit };
        // This pairs with RestoreSnapshot below, which runs only when no leaf commits; a committed
        // chain keeps probeRegs instead.
        TakeSnapshot();

        // A skipped condition-setter jump threads the chain it started.
        if (probeEnd < limit && _ins[probeEnd].Op == Lua51Op.JMP
            && _ins[probeEnd].SBx > 0 && !IsPairedJump(probeEnd))
        {
            // The leading jump becomes a leaf that jumps when true; for example, a JMP at 20 with
            // sBx 4 gives Target 25.
            var setter = new Leaf
            {
                Pc = probeEnd, Width = 1, Target = probeEnd + 1 + _ins[probeEnd].SBx,
                JumpWhenTrue = true, Cond = MakeExpr(ExprKind.True, _ins[probeEnd].Line),
            };
            probe.Add(setter);
            probeEnd++;
        }

        bool savedProbing = _probing;
        bool sawOperand = false;
        // _probing stays set for the whole scan and is put back by the outer finally, even on the
        // recursive retry or an exception.
        _probing = true;
        try
        {
        // Pure operand instructions and operand values may evaluate before the first test.
        while (probeEnd < limit && (IsTestOp(_ins[probeEnd].Op) || IsPureOperand(probeEnd))
            && (probeEnd == pc || (LocalsStartingAt(probeEnd).Count == 0 && !LoopStartsAt(probeEnd))))
        {
            if (IsTestOp(_ins[probeEnd].Op))
            {
                // A test here is accepted only as an operand value that yields the pc after its
                // value region. A negative result ends the preamble with probeEnd still at the
                // test, so the main loop can take it as a leaf.
                int afterOperand = OperandValue(probeEnd, limit);
                if (afterOperand < 0) break;
                sawOperand = true;
                probeEnd = afterOperand;
            }
            else
            {
                // ProcessSimple returns the next pc; a throw or any emitted statement stops the
                // preamble at this instruction.
                try { probeEnd = ProcessSimple(probeEnd, discard, ctx); }
                catch (DecompileException) { break; }
                if (discard.Count != 0) break;
            }
        }

        while (true)
        {
            // Value-chain entry: a forward jump after earlier leaves joins the chain.
            bool isValue;
            // An entry jump is taken only after at least one leaf is probed, and only when its
            // target stays within limit.
            if (probe.Count != 0 && probeEnd < limit && _ins[probeEnd].Op == Lua51Op.JMP
                && _ins[probeEnd].SBx > 0 && probeEnd + 1 + _ins[probeEnd].SBx <= limit)
            {
                var entry = new Leaf
                {
                    Pc = probeEnd, Width = 1, Target = probeEnd + 1 + _ins[probeEnd].SBx,
                    JumpWhenTrue = true, Cond = MakeExpr(ExprKind.True, _ins[probeEnd].Line),
                };
                probe.Add(entry);
                probeEnd++;
                // A commit here can make the chain end on an always-true jump leaf that has no
                // test.
                if (ChainValid(probe))
                {
                    leaves.Clear();
                    leaves.AddRange(probe);
                    probeRegs = _regs.Clone() as Slot[] ?? probeRegs;
                    end = probeEnd;
                }
                // Operand values and pure operands between the entry jump and the next test
                // evaluate as part of the chain.
                int entryScan = probeEnd;
                bool pureEvaluation = true;
                // A test that cannot be an operand value breaks with pureEvaluation still true, so
                // the chain goes on and that test is tried as the next leaf.
                while (entryScan < limit)
                {
                    if (IsTestOp(_ins[entryScan].Op))
                    {
                        if (LocalsStartingAt(entryScan).Count != 0 || LoopStartsAt(entryScan))
                            break;
                        int next = OperandValue(entryScan, limit);
                        if (next < 0) break;
                        sawOperand = true;
                        entryScan = next;
                    }
                    else
                    {
                        if (!IsPureOperand(entryScan) || LocalsStartingAt(entryScan).Count != 0
                            || LoopStartsAt(entryScan))
                        {
                            pureEvaluation = false;
                            break;
                        }
                        try { entryScan = ProcessSimple(entryScan, discard, ctx); }
                        catch (DecompileException)
                        {
                            pureEvaluation = false;
                            break;
                        }

                        if (discard.Count != 0)
                        {
                            pureEvaluation = false;
                            break;
                        }
                    }
                }

                // Reaching limit, or a local or loop start, ends the whole gather rather than just
                // this entry.
                if (!pureEvaluation || entryScan >= limit || LocalsStartingAt(entryScan).Count != 0
                    || LoopStartsAt(entryScan))
                {
                    break;
                }
                probeEnd = entryScan;
            }

            // A leaf needs a TEST or TESTSET immediately followed by a JMP, both before limit.
            if (probeEnd + 1 >= _ins.Length || probeEnd + 1 >= limit || !IsTestOp(_ins[probeEnd].Op)
                || _ins[probeEnd + 1].Op != Lua51Op.JMP)
            {
                break;
            }
            isValue = _ins[probeEnd].Op == Lua51Op.TESTSET;
            // TESTSET leaves keep a value, so they are refused unless the caller allowed a value
            // chain.
            if ((isValue && !allowValue)
                || (isValue && probe.Count != 0 && !hasTestSet && !allowValue))
            {
                break;
            }
            // _probing is cleared only while the leaf is checked and built, then set again for the
            // rest of the scan.
            _probing = false;
            CheckLeafOrder(probeEnd, ref lastTestPc);
            // lastTestPc only grows, so CheckLeafOrder sees the highest test pc accepted so far.
            lastTestPc = Math.Max(lastTestPc, probeEnd);
            var leaf = MakeLeaf(probeEnd);
            _probing = true;
            hasTestSet |= isValue;
            probe.Add(leaf);
            // A test leaf spans the test and its jump, hence the step of two; for example, a test
            // at 10 and a JMP at 11 move probeEnd to 12.
            probeEnd += 2;
            if (ChainValid(probe))
            {
                leaves.Clear();
                leaves.AddRange(probe);
                probeRegs = _regs.Clone() as Slot[] ?? probeRegs;
                end = probeEnd;
            }

            // When the next instruction is a JMP, the loop goes back to the entry-leaf check
            // instead of scanning.
            if (probeEnd >= limit || _ins[probeEnd].Op != Lua51Op.JMP)
            {
                // Pure operands and operand values may lead up to the next test; the chain
                // goes on only when that region evaluates without statements.
                int finalPc = probeEnd;
                bool pureFinal = true;
                while (finalPc < limit)
                {
                    if (IsTestOp(_ins[finalPc].Op))
                    {
                        if (LocalsStartingAt(finalPc).Count != 0 || LoopStartsAt(finalPc))
                            break;
                        int next = OperandValue(finalPc, limit);
                        if (next < 0) break;
                        sawOperand = true;
                        finalPc = next;
                    }
                    else
                    {
                        if (!IsPureOperand(finalPc) || LocalsStartingAt(finalPc).Count != 0
                            || LoopStartsAt(finalPc))
                        {
                            pureFinal = false;
                            break;
                        }

                        try
                        {
                            finalPc = ProcessSimple(finalPc, discard, ctx);
                        }
                        catch (DecompileException)
                        {
                            pureFinal = false;
                            break;
                        }

                        if (discard.Count != 0)
                        {
                            pureFinal = false;
                            break;
                        }
                    }
                }

                if (!pureFinal || finalPc >= limit || LocalsStartingAt(finalPc).Count != 0
                    || LoopStartsAt(finalPc))
                {
                    break;
                }
                probeEnd = finalPc;
            }
        }
        if (leaves.Count == 0)
        {
            RestoreSnapshot();
            // Operand values can absorb tests that would otherwise become leaves. The retry sets
            // _operandValuesOff so OperandValue refuses every test, which also stops further
            // recursion, and the finally clears the flag again.
            if (sawOperand && !_operandValuesOff)
            {
                _operandValuesOff = true;
                try { return GatherChain(pc, limit, leaves, out truePc, out falsePc, allowValue); }
                finally { _operandValuesOff = false; }
            }
            // With no chain, the returned pc equals the start and falsePc is -1.
            truePc = pc;
            falsePc = -1;
            return pc;
        }
        // The registers revert to their state at the last commit, dropping the effects of
        // instructions probed after it.
        _regs = probeRegs;
        if (TraceEnabled)
        {
            string shape = "";
            foreach (var past in leaves)
                shape += $" {past.Pc}->{past.Target}";
            Trace($"{_path} chain from {pc}:{shape} true={end} false={leaves[^1].Target}");
        }
        // For example, leaves at 10 and 12 with the second jumping to 30 give truePc 14 and
        // falsePc 30.
        truePc = end;
        falsePc = leaves[^1].Target;
        return end;
        }
        finally { _probing = savedProbing; }
    }
}
