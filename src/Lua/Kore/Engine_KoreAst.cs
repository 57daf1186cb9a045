using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Environment = System.Environment;

namespace Peldelix.Lua.Kore;

// ═════════════════ Peldelix Kore — the syntax tree (no dependencies) ═════════════
// The decompiler builds these; the printer reads them. Nothing here knows what a
// chunk is or how source text is laid out, so the tree can be built by any means.

internal static class Engine_KoreAst
{
    /// <summary>
    /// Read once, when the type is first used, so the variable has to be set before the process
    /// starts.
    /// </summary>
    public static readonly bool TraceEnabled = Environment.GetEnvironmentVariable("PELDELIX_KORE_TRACE") != null;
    public static void Trace(string message) { if (TraceEnabled) Console.Error.WriteLine(message); }

    // The SETLIST batch size of a table constructor's array part.
    public const int FieldsPerFlush = 50;

    /// <summary>
    /// IsIdentifier rejects every word here, so a name equal to one of them is never printed bare.
    /// The last two extend Lua 5.1's reserved set.
    /// </summary>
    private static readonly string[] Keywords =
    {
        "and", "break", "do", "else", "elseif", "end", "false", "for", "function", "if", "in", "local", "nil",
        "not", "or", "repeat", "return", "then", "true", "until", "while", "kstructure", "kmake"
    };

    public static Expr MakeExpr(ExprKind kind, int line) => new Expr { Kind = kind, Line = line };

    // `not` over an implicit `not` cancels out; over a comparison it flips its sense.
    public static Expr MakeNot(Expr inner, int line)
    {
        // Only an implicit inner `not` collapses. An explicit one survives because it still turns
        // its operand into a boolean.
        if (inner.Kind == ExprKind.Not && !inner.ExplicitNot) return inner.A;
        if (inner.Kind == ExprKind.Compare)
        {
            // This clones rather than flipping in place, because the comparison node may also be
            // referenced elsewhere in the tree.
            Expr flipped = inner.Clone();
            flipped.Negate = !flipped.Negate;
            return flipped;
        }
        Expr not = MakeExpr(ExprKind.Not, line);
        not.A = inner;
        return not;
    }

    // Builds `lhs and/or rhs`, keeping a chain of the same operator left-associative.
    public static Expr MakeLogic(ExprKind kind, Expr lhs, Expr rhs, int opLine = 0)
    {
        // A missing side drops out, and two missing sides give null.
        if (rhs == null) return lhs;
        if (lhs == null) return rhs;
        // This rotates `x op (y op z)` into `(x op y) op z`. For example, MakeLogic(And, x, y and
        // z) yields (x and y) and z, keeping rhs's OpLine on the outer node.
        if (rhs.Kind == kind)
        {
            Expr left = MakeLogic(kind, lhs, rhs.A, opLine);
            Expr chained = MakeExpr(kind, rhs.Line);
            chained.A = left;
            chained.B = rhs.B;
            chained.OpLine = rhs.OpLine;
            return chained;
        }
        Expr node = MakeExpr(kind, rhs.Line);
        node.A = lhs;
        node.B = rhs;
        node.OpLine = opLine;
        return node;
    }

    // The shortest text that reads back as the same number.
    public static string FormatNumber(double value)
    {
        if (double.IsNaN(value)) return "(0/0)";
        if (double.IsInfinity(value)) return value > 0d ? "math.huge" : "-math.huge";
        // An integral value that is exact in single precision and below 1e15 prints as plain
        // digits, so 3.0 becomes "3".
        float single = (float)value;
        if (single == value && Math.Floor(value) == value && Math.Abs(value) < 1e15)
            return value.ToString("F0", CultureInfo.InvariantCulture);
        // This tries the shortest %g precision first and takes the first text that reads back as
        // the same number.
        for (int precision = 1; precision <= 17; precision++)
        {
            string text = FormatG(value, precision);
            double parsed = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            // For a float-exact value, reading back equal in single precision is enough. So 0.1f,
            // stored as 0.100000001490116…, prints as "0.1" at precision 1.
            if ((float)parsed == single && single == value) return text;
            if (parsed == value) return text;
        }
        // Seventeen significant digits always reproduce a double.
        return FormatG(value, 17);
    }

    // C's %.<precision>g.
    public static string FormatG(double value, int precision)
    {
        var invariant = CultureInfo.InvariantCulture;
        if (value == 0d)
            return value.ToString(invariant).StartsWith("-", StringComparison.Ordinal) ? "-0" : "0";
        // "E" with P-1 decimals gives P significant digits, and the exponent is taken after
        // rounding, as C does. For example, 9.99 at P=2 rounds to 1.0E+001, so X=1.
        string scientific = value.ToString("E" + (precision - 1).ToString(invariant), invariant);
        int e = scientific.IndexOf('E');
        int exponent = int.Parse(scientific.AsSpan(e + 1), NumberStyles.AllowLeadingSign, invariant);
        // This is C's rule: use scientific form when X < -4 or X >= P.
        if (exponent < -4 || exponent >= precision)
        {
            string mantissa = TrimZeros(scientific.Substring(0, e));
            int magnitude = Math.Abs(exponent);
            // The exponent has at least two digits, as in C: 1e5 at P=1 gives "1e+05".
            return mantissa + "e" + (exponent < 0 ? "-" : "+") + (magnitude < 10 ? "0" : "") + magnitude.ToString(invariant);
        }
        // For 0.000123 at P=3, X=-4, so 6 decimals give "0.000123".
        int decimals = Math.Max(0, precision - 1 - exponent);
        return TrimZeros(value.ToString("F" + decimals.ToString(invariant), invariant));
    }

    private static string TrimZeros(string text)
    {
        // Without a decimal point the zeros are significant, so "100" stays whole.
        if (text.IndexOf('.') < 0) return text;
        text = text.TrimEnd('0');
        return text.EndsWith(".", StringComparison.Ordinal) ? text.Substring(0, text.Length - 1) : text;
    }

    // A Lua string literal: the string's chars are bytes; valid UTF-8 stays readable.
    public static string QuoteString(string value)
    {
        // Each char holds one byte, as the Latin-1 decoding of the chunk produces them.
        var bytes = new byte[value.Length];
        for (int i = 0; i < value.Length; i++) bytes[i] = (byte)value[i];

        // Lua reads up to three digits after a backslash. A shorter escape followed by a digit is
        // therefore padded: byte 1 before '2' becomes "\0012", not "\12".
        bool DigitFollows(int at) => at + 1 < bytes.Length && bytes[at + 1] >= (byte)'0' && bytes[at + 1] <= (byte)'9';
        string NumericEscape(byte b, int at) => DigitFollows(at)
            ? b.ToString("D3", CultureInfo.InvariantCulture)
            : b.ToString(CultureInfo.InvariantCulture);

        var sb = new StringBuilder("\"");
        int pos = 0;
        while (pos < bytes.Length)
        {
            byte b = bytes[pos];
            // High bytes stay readable only when they form a well-formed UTF-8 sequence. A lone
            // byte or a broken sequence is escaped one byte at a time.
            if (b >= 128)
            {
                int length = Utf8SequenceLength(bytes, pos);
                if (length > 0)
                {
                    // The sequence was validated, so the decoded text encodes back to exactly
                    // these bytes.
                    sb.Append(Encoding.UTF8.GetString(bytes, pos, length));
                    pos += length;
                }
                else
                {
                    sb.Append('\\').Append(NumericEscape(b, pos));
                    pos++;
                }
                continue;
            }
            switch (b)
            {
                case (byte)'"': sb.Append("\\\""); break;
                case (byte)'\\': sb.Append("\\\\"); break;
                case (byte)'\n': sb.Append("\\n"); break;
                case (byte)'\r': sb.Append("\\r"); break;
                case (byte)'\t': sb.Append("\\t"); break;
                case (byte)'\a': sb.Append("\\a"); break;
                case (byte)'\b': sb.Append("\\b"); break;
                case (byte)'\f': sb.Append("\\f"); break;
                case (byte)'\v': sb.Append("\\v"); break;
                case 0: sb.Append(DigitFollows(pos) ? "\\000" : "\\0"); break;
                default:
                    // Remaining control bytes and DEL use decimal escapes.
                    if (b < 32 || b == 127) sb.Append('\\').Append(NumericEscape(b, pos));
                    else sb.Append((char)b);
                    break;
            }
            pos++;
        }
        sb.Append('"');
        return sb.ToString();
    }

    // Length of a well-formed UTF-8 sequence at pos, or 0.
    private static int Utf8SequenceLength(byte[] bytes, int pos)
    {
        byte lead = bytes[pos];
        int length = lead >= 0xF0 && lead <= 0xF4 ? 4 : lead >= 0xE0 && lead <= 0xEF ? 3 : lead >= 0xC2 && lead <= 0xDF ? 2 : 0;
        if (length == 0 || pos + length > bytes.Length) return 0;
        // Every trailing byte must have the form 10xxxxxx.
        for (int i = 1; i < length; i++)
            if ((bytes[pos + i] & 0xC0) != 0x80) return 0;
        uint codePoint = length switch
        {
            2 => ((lead & 0x1Fu) << 6) | (bytes[pos + 1] & 0x3Fu),
            3 => ((lead & 0x0Fu) << 12) | ((bytes[pos + 1] & 0x3Fu) << 6) | (bytes[pos + 2] & 0x3Fu),
            _ => ((lead & 0x07u) << 18) | ((bytes[pos + 1] & 0x3Fu) << 12) | ((bytes[pos + 2] & 0x3Fu) << 6) | (bytes[pos + 3] & 0x3Fu),
        };
        // This rejects overlong 3- and 4-byte forms, values past U+10FFFF and surrogates. Overlong
        // 2-byte forms are already excluded by requiring a lead of at least 0xC2.
        if ((length == 3 && codePoint < 0x800u)
            || (length == 4 && (codePoint < 0x10000u || codePoint > 0x10FFFFu))
            || (codePoint >= 0xD800u && codePoint <= 0xDFFFu))
            return 0;
        return length;
    }

    public static bool IsIdentifier(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Identifiers are ASCII only: a letter or underscore, then letters, digits or underscores.
        if (!char.IsAsciiLetter(name[0]) && name[0] != '_') return false;
        foreach (char c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c != '_') return false;
        // The keyword match is exact and case-sensitive.
        return Array.IndexOf(Keywords, name) < 0;
    }

    // Lua's "floating point byte" (eeeeexxx) as used by NEWTABLE.
    public static int FloatingByteToInt(int x)
    {
        // An example: 0x1A has exponent 3 and mantissa 2, giving (2+8)<<2 = 40. With exponent 0
        // the byte is the value itself.
        int exponent = (x >> 3) & 31;
        if (exponent == 0) return x;
        return ((x & 7) + 8) << (exponent - 1);
    }

    /// <summary>
    /// These are the Lua 5.1 opcodes that conditionally skip the next instruction.
    /// </summary>
    public static bool IsTestOp(Engine_KoreOpcodes.Lua51Op op) =>
        op is Engine_KoreOpcodes.Lua51Op.EQ or Engine_KoreOpcodes.Lua51Op.LT or Engine_KoreOpcodes.Lua51Op.LE
           or Engine_KoreOpcodes.Lua51Op.TEST or Engine_KoreOpcodes.Lua51Op.TESTSET;

    // ══ One expression node. The node carries the opcode that computed it, the lines
    // of its parts and the pc it came from. ═════════════════════════════════════════
    public enum ExprKind { Nil, True, False, Number, String, Vararg, Local, Upvalue, Global, Index, Call,
                           MethodCall, Function, Table, Binary, Unary, And, Or, Not, Compare, Paren, Multi }

    public sealed class Expr
    {
        public ExprKind Kind;
        public double Number;           // Number literal
        public Expr A, B;               // Index(table,key) / Call(callee) / Binary|Unary|Compare(lhs,rhs) / Paren(inner) / logic(lhs,rhs)
        public List<Expr> Args = new List<Expr>();   // Call(args) / Multi(subexpressions) / Return(returned)
        public bool TableOpen;          // Table: the constructor's register left the stream while the map kept growing
        public int TableArrayCount;     // Table: the constructed array part, including the later-filled tail (float budget)
        public int ArrayBudget, HashBudget;  // Table literal capacity hints: floating-point byte values from NEWTABLE.
        public string Name = "";        // Local/Global
        public bool Negate;             // Compare: `~=` / `>` — comparison opcodes have one sense with two skip flags
        public bool Swapped;            // Compare: the compiler swapped operands (`>`, `>=`)
        public int Line;                // the statement/token line
        public int EndLine;             // the closing `end`, for nodes that have one
        public bool ParenCall;          // Call/MethodCall/Function: originally parenthesized, e.g. `(f)(x)`, `(node):method()`, `(function() end)()`
        public bool ExplicitNot;        // Not: explicit `not x`, never simplified even though it retypes its operand (`not not b`)
        public List<TableField> Fields = new List<TableField>();
        public int OpLine;              // Binary/Unary/Compare/logic: the line the operator sits on
        public int NameLine;            // Index: the selector, when the bracket is on its own line
        public int TestLine;            // Compare/And/Or: the testing opcode, when it sits on a different line than OpLine
        public Engine_KoreOpcodes.Lua51Op Op = Engine_KoreOpcodes.Lua51Op.ADD;   // Binary/Unary/Compare: the computing opcode, when there is one
        public int NResults = 1;        // Call
        public int Pc = -1;             // Call/MethodCall: the call pc, so an argument list can tell whether anything else ran since
        public int KIndex = -1;
        public FunctionAst Func;        // Function

        public Expr Clone()
        {
            // This is a shallow copy. Args and Fields become new lists, but the nodes inside them,
            // A, B and Func are shared with the original.
            Expr e = (Expr)MemberwiseClone();
            e.Args = new List<Expr>(Args); e.Fields = new List<TableField>(Fields);
            return e;
        }
    }

    public struct TableField { public Expr Key; public Expr Value; public int Line; public int Pc; }

    // ══ Statements. Carry their opcode spans and lines so the printer and the line
    // table can reproduce the original: positions follow the source, not a formatter. ══
    public enum StmtKind { Local, Assign, Call, Return, Break, If, While, Repeat, NumFor, GenFor, Do, LocalFunction, FunctionDecl, Continue }

    public sealed class Stmt
    {
        public StmtKind Kind = StmtKind.Call;
        public int Line;                    // the statement's first line
        public int KeywordLine;             // if/while/repeat: the keyword's line, when it is not the condition's
        public List<string> Names = new List<string>();   // Local/LocalFunction/GenFor
        public List<Expr> Targets = new List<Expr>();     // Assign lhs / Call = {call}
        public List<Expr> Values = new List<Expr>();      // Local rhs / Assign rhs / Return values / NumFor range
        public Expr Cond;                   // If/While/Repeat
        public List<Stmt> Body = new List<Stmt>();
        public bool HasElse;                // an explicit `else`, printed even when its block is empty
        public List<Stmt> ElseBody = new List<Stmt>();
        public FunctionAst Func;            // LocalFunction
        public Expr FuncName;               // FunctionDecl target
        public bool Method;                 // FunctionDecl: written with `:`
        public int StartPc = -1, EndPc = -1;   // first/last opcode of the statement
        public int CloseLine;               // condition/for/in/until opcode line — the one that runs once, so its LINEINFO shows the condition's line
        public int EscapeLine;              // an `if` over a BREAK/CONTINUE block: the escape jump
        public int ThenLine;                // an `if`: the then-block's first opcode line — an else chain's own line
        public int ScopeEnd = -1;           // declarations: the dead range end, when it ends on a plain END rather than ELSE/JMP

        public Stmt Clone()
        {
            // This is a shallow copy. The lists are new, but their elements, Cond, Func and
            // FuncName are shared.
            Stmt s = (Stmt)MemberwiseClone();
            s.Names = new List<string>(Names); s.Targets = new List<Expr>(Targets); s.Values = new List<Expr>(Values);
            s.Body = new List<Stmt>(Body); s.ElseBody = new List<Stmt>(ElseBody);
            return s;
        }
    }

    public sealed class FunctionAst
    {
        public List<string> Params = new List<string>();
        public bool Vararg;
        public List<Stmt> Body = new List<Stmt>();
        public int LineDefined, LastLineDefined;
        public string KoreName;             // the function's name, when it has one
        public bool NameRecorded;           // the Proto's name is present as recorded, not derived from the closure's uses
    }

    /// <summary>
    /// Its message reaches the caller as the error text unchanged, with no "internal:" prefix.
    /// </summary>
    public sealed class DecompileException : Exception
    {
        public DecompileException(string message) : base(message) { }
    }

    // Raised so the decompile can restart its inference from the outermost function.
    public sealed class RestartInferenceException : Exception { }
}
