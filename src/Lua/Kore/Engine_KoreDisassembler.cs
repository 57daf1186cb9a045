/*
 * Turns a parsed Lua 5.1 / Kore chunk into a readable text listing. TryDisassemble reads raw bytes
 * through Engine_KoreChunk.TryRead and, on success, hands the result to Disassemble. Disassemble
 * writes a format header, then walks the prototype tree depth-first from the main function. Each
 * prototype prints a summary, its locals, upvalues, constants and one line per instruction, then
 * recurses into its nested prototypes with a dotted path such as "main.0.1". Const and Rk render
 * operands, showing constant-table references as k<index>(value).
 */
using System;
using System.Globalization;
using System.Text;

namespace Peldelix.Lua.Kore
{
    /// <summary>
    /// Lists a Lua 5.1 / Kore chunk in a luac.exe -l-style form.
    /// </summary>
    public static class Engine_KoreDisassembler
    {
        public static bool TryDisassemble(byte[] chunk, out string text, out string error)
        {
            // The out text is set before reading so it is assigned even when TryRead fails, in
            // which case the error text comes from TryRead.
            text = string.Empty;
            if (!Engine_KoreChunk.TryRead(chunk, out Engine_KoreChunk read, out error))
            {
                return false;
            }

            text = Disassemble(read);
            return true;
        }

        public static string Disassemble(Engine_KoreChunk chunk)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("-- format ").Append(chunk.Format).Append(chunk.IsKore ? " (Kore)" : " (stock Lua 5.1; the Kore loader rejects it)").Append('\n');
            DisassembleProto(chunk, chunk.Main, "main", sb);
            return sb.ToString();
        }

        /// <summary>
        /// An index outside the constant table yields "k7(?)" instead of throwing, so a malformed
        /// operand still lists. Any kind other than nil, boolean or number is quoted as a string.
        /// </summary>
        private static string Const(Engine_KoreChunk.Proto p, int index)
        {
            if (index < 0 || index >= p.Constants.Count)
            {
                return "k" + index + "(?)";
            }
            Engine_KoreChunk.Constant k = p.Constants[index];
            string text;
            switch (k.Type)
            {
                case Engine_KoreChunk.Constant.Kind.Nil:
                    text = "nil";
                    break;
                case Engine_KoreChunk.Constant.Kind.Boolean:
                    text = k.Boolean ? "true" : "false";
                    break;
                case Engine_KoreChunk.Constant.Kind.Number:
                    text = Engine_KoreAst.FormatNumber(k.Number);
                    break;
                default:
                    text = Engine_KoreAst.QuoteString(k.String);
                    break;
            }

            return "k" + index + "(" + text + ")";
        }

        /// <summary>
        /// Operands at or above RkBit address the constant table after RkBit is subtracted. An
        /// operand of RkBit + 2 renders as k2(...), while 5 renders as r5.
        /// </summary>
        private static string Rk(Engine_KoreChunk.Proto p, int v) => v < Engine_KoreOpcodes.RkBit ? "r" + v : Const(p, v - Engine_KoreOpcodes.RkBit);

        private static void DisassembleProto(Engine_KoreChunk chunk, Engine_KoreChunk.Proto p, string path, StringBuilder sb)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            sb.Append("=== ").Append(path);
            if (p.Name != null)
            {
                sb.Append(" \"").Append(p.Name).Append('"');
            }

            sb.Append(string.Format(ci, " ({0} instructions, {1} params, {2} upvalues, vararg {3}, stack {4}, lines {5}-{6})\n",
                p.Code.Length, p.NumParams, p.Nups, p.IsVararg, p.MaxStackSize, p.LineDefined, p.LastLineDefined));
            if (p.Source != null)
            {
                sb.Append("  source ").Append(p.Source).Append('\n');
            }

            foreach (Engine_KoreChunk.LocVar loc in p.LocVars)
            {
                sb.Append(string.Format(ci, "  local {0} [{1},{2})\n", loc.Name, loc.StartPc, loc.EndPc));
            }

            for (int i = 0; i < p.Upvalues.Count; i++)
            {
                sb.Append(string.Format(ci, "  upvalue {0} {1}\n", i, p.Upvalues[i]));
            }

            for (int i = 0; i < p.Constants.Count; i++)
            {
                sb.Append("  ").Append(Const(p, i)).Append('\n');
            }

            for (int i = 0; i < p.Code.Length; i++)
            {
                uint word = p.Code[i];
                Engine_KoreOpcodes.Instr instr = p.Ins[i];
                // Kore chunks take the name from the raw word through NameOf, while stock chunks
                // use the Lua51Op enum name. The operand decoding below switches on Op in both
                // cases.
                string name = chunk.IsKore ? Engine_KoreOpcodes.NameOf(instr.Raw) : instr.Op.ToString();
                string args;
                // In Lua 5.1 a SETLIST with C of 0 keeps its real C in the following code word.
                // That word is therefore printed as a plain decimal value, not decoded as an
                // instruction.
                if (i > 0 && p.Ins[i - 1].Op == Engine_KoreOpcodes.Lua51Op.SETLIST && p.Ins[i - 1].C == 0)
                {
                    name = "(data)";
                    args = word.ToString(ci);
                }
                else
                    switch (instr.Op)
                {
                    case Engine_KoreOpcodes.Lua51Op.JMP:
                        // Jump targets are relative to the next instruction. At i = 10 with sBx =
                        // -3, the target printed is 8.
                        args = "-> " + (i + 1 + instr.SBx).ToString(ci);
                        break;
                    case Engine_KoreOpcodes.Lua51Op.FORLOOP:
                    case Engine_KoreOpcodes.Lua51Op.FORPREP:
                        args = "r" + instr.A + " -> " + (i + 1 + instr.SBx).ToString(ci);
                        break;
                    case Engine_KoreOpcodes.Lua51Op.LOADK:
                    case Engine_KoreOpcodes.Lua51Op.GETGLOBAL:
                    case Engine_KoreOpcodes.Lua51Op.SETGLOBAL:
                        args = "r" + instr.A + " " + Const(p, instr.Bx);
                        break;
                    case Engine_KoreOpcodes.Lua51Op.CLOSURE:
                        args = "r" + instr.A + " proto " + instr.Bx.ToString(ci);
                        break;
                    case Engine_KoreOpcodes.Lua51Op.EQ:
                    case Engine_KoreOpcodes.Lua51Op.LT:
                    case Engine_KoreOpcodes.Lua51Op.LE:
                        // For comparisons A is a flag, not a register, so it has no "r" prefix. B
                        // and C may each be a register or a constant.
                        args = instr.A + " " + Rk(p, instr.B) + " " + Rk(p, instr.C);
                        break;
                    case Engine_KoreOpcodes.Lua51Op.GETTABLE:
                    case Engine_KoreOpcodes.Lua51Op.SELF:
                        args = "r" + instr.A + " r" + instr.B + " " + Rk(p, instr.C);
                        break;
                    case Engine_KoreOpcodes.Lua51Op.SETTABLE:
                    case Engine_KoreOpcodes.Lua51Op.ADD:
                    case Engine_KoreOpcodes.Lua51Op.SUB:
                    case Engine_KoreOpcodes.Lua51Op.MUL:
                    case Engine_KoreOpcodes.Lua51Op.DIV:
                    case Engine_KoreOpcodes.Lua51Op.MOD:
                    case Engine_KoreOpcodes.Lua51Op.POW:
                        args = "r" + instr.A + " " + Rk(p, instr.B) + " " + Rk(p, instr.C);
                        break;
                    default:
                        // Any opcode without a case shows its raw A, B and C fields with no
                        // register or constant interpretation.
                        args = instr.A + " " + instr.B + " " + instr.C;
                        break;
                }

                // Columns are instruction index, source line, the raw word in hex, the name
                // left-aligned to 14 characters, then the operands.
                sb.Append(string.Format(ci, "  {0,4} [{1,4}] {2:X8} {3,-14} {4}\n", i, instr.Line, word, name, args));
            }

            for (int i = 0; i < p.Protos.Count; i++)
            {
                // Nested prototypes are listed after the parent's code, each path extended with
                // its index in Protos.
                DisassembleProto(chunk, p.Protos[i], path + "." + i.ToString(ci), sb);
            }
        }
    }
}
