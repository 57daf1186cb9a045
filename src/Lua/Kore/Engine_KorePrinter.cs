/*
 * Turns a Kore function AST into Lua source text: PrintChunk hands the top-level body to
 * PrintBlock and PrintStmt, which recurse through PrintExpr and PrintFunction, and every token
 * ends up in Tok. In line-layout mode Tok pads the output with newlines until it reaches the
 * token's source line, so output lines line up with source lines, and it indents by the current
 * block depth. A token line of 0 means the token stays on the current line. The current line,
 * depth, late-index flag and the stacks of function limits and deadlines are shared across all
 * these calls and change as blocks nest. One instance serves a single print: call PrintChunk, then
 * Finish.
 */
using System.Text;

namespace Peldelix.Lua.Kore;

// Layout rules for the Kore Lua printer: source line numbers place line breaks,
// and indentation is one level per block depth.
internal sealed class Engine_KorePrinter
{
    /// <summary>
    /// When false, all line numbers are ignored and every statement starts on a fresh line.
    /// </summary>
    private readonly bool _lineLayout;
    private readonly string _indent;
    private readonly StringBuilder _out = new();
    /// <summary>
    /// Number of the output line being written, starting at 1, advanced once per newline emitted by
    /// Tok, MoveTo or Newline.
    /// </summary>
    private int _curLine = 1;
    /// <summary>
    /// Last character written; Tok checks it to drop the separating space after an opening bracket,
    /// dot, colon, hash, tab or newline.
    /// </summary>
    private char _outBack;
    /// <summary>
    /// Set after a newline so the next Tok writes indentation instead of a separating space.
    /// </summary>
    private bool _atLineStart = true;

    private readonly List<int> _lineLimits = []; // enclosing functions' last lines: statements must fit inside
    private bool _lateIndex;  // next index key stays on the current line
    /// <summary>
    /// Block nesting level; Tok writes _indent this many times at the start of each line.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Stack of deadline lines. PrintFunction pushes the function's last line plus one, PrintBlock
    /// pushes each statement's own deadline while printing it, and the innermost PrintBlock reads
    /// the top as its bound; 0 means no limit.
    /// </summary>
    private readonly List<int> _deadlines = [];
    private int _braceLineOverride;  // table appearing as the arg of a multi-line call

    public Engine_KorePrinter(bool lineLayout, string indent)
    {
        _lineLayout = lineLayout;
        _indent = indent;
    }

    /// <summary>
    /// Appends one last newline and returns all the text written so far; the buffer is not cleared,
    /// so a second call adds another newline.
    /// </summary>
    public string Finish()
    {
        Append("\n");
        return _out.ToString();
    }

    /// <summary>
    /// Both stacks are empty at top level, so top-level statements are bounded only by the lines of
    /// the functions they contain.
    /// </summary>
    public void PrintChunk(Engine_KoreAst.FunctionAst ast)
    {
        PrintBlock(ast.Body, 0, 0); // top level: no enclosing end
    }

    // -----------------------------------------------------------------
    // token helpers
    // -----------------------------------------------------------------

    private void Append(string text)
    {
        // Empty text is skipped so _outBack always holds the real last character of the output.
        if (text.Length == 0) return;
        _out.Append(text);
        _outBack = text[^1];
    }

    private void Tok(int line, string text, bool space = true)
    {
        if (_lineLayout && line > _curLine)
        {
            while (_curLine < line)
            {
                Append("\n");
                _curLine++;
            }
            _atLineStart = true;
        }

        if (_atLineStart)
        {
            for (int i = 0; i < _depth; i++) Append(_indent);
            _atLineStart = false;
        }
        else if (space && _out.Length != 0 &&
                 _outBack is not ('\n' or '(' or '[' or '{' or '.' or ':' or '#' or '\t'))
        {
            Append(" ");
        }

        Append(text);
    }

    /// <summary>
    /// Ends the current line only if something was written on it, so repeated calls never produce
    /// blank lines.
    /// </summary>
    private void Newline()
    {
        if (!_atLineStart)
        {
            Append("\n");
            _curLine++;
            _atLineStart = true;
        }
    }

    private void Break(int nextLine)
    {
        // Once the output reaches the innermost enclosing function's last line, breaks are
        // suppressed so the remaining tokens stay on that line.
        if (_lineLayout && _lineLimits.Count != 0 && _lineLimits[^1] > 0 && _curLine >= _lineLimits[^1])
            return; // already past the enclosing function's last line
        if (!_lineLayout || nextLine == 0 || nextLine > _curLine) Newline();
    }

    // `end` of a closing block: kept on its original line if the block is already
    // closed there, otherwise on its own line at the block's close line.
    private void CloseKeyword(int closeLine, int followingLine, string word)
    {
        // When the close line is already reached, the keyword follows the current token on this
        // line; otherwise a break is taken first and Tok moves down to closeLine if that line lies
        // ahead.
        if (_lineLayout && closeLine > 0 && closeLine <= _curLine) Tok(0, word);
        else
        {
            Break(followingLine);
            Tok(closeLine, word);
        }
    }

    // -----------------------------------------------------------------
    // expressions
    // -----------------------------------------------------------------

    private static int Prec(Engine_KoreAst.Expr e)
    {
        // Lua 5.1 binding strength from loosest to tightest: or 1, and 2, comparisons 3, .. 4, +
        // and - 5, the other binary ops 6, unary minus, length and not 7, ^ 8; every other kind is
        // an atom at 9 and never gets parentheses.
        return e.Kind switch
        {
            Engine_KoreAst.ExprKind.Or => 1,
            Engine_KoreAst.ExprKind.And => 2,
            Engine_KoreAst.ExprKind.Compare => 3,
            Engine_KoreAst.ExprKind.Binary => e.Op switch
            {
                Engine_KoreOpcodes.Lua51Op.CONCAT => 4,
                Engine_KoreOpcodes.Lua51Op.ADD or Engine_KoreOpcodes.Lua51Op.SUB => 5,
                Engine_KoreOpcodes.Lua51Op.POW => 8,
                _ => 6,
            },
            Engine_KoreAst.ExprKind.Unary or Engine_KoreAst.ExprKind.Not => 7,
            _ => 9,
        };
    }

    /// <summary>
    /// Only .. and ^ associate to the right, which decides parentheses between operands of equal
    /// precedence.
    /// </summary>
    private static bool RightAssoc(Engine_KoreAst.Expr e)
    {
        return e.Kind == Engine_KoreAst.ExprKind.Binary &&
               e.Op is Engine_KoreOpcodes.Lua51Op.CONCAT or Engine_KoreOpcodes.Lua51Op.POW;
    }

    /// <summary>
    /// parentPrec 0 means there is no surrounding operator; rightSide tells whether e is the right
    /// operand of that operator.
    /// </summary>
    private void PrintExpr(Engine_KoreAst.Expr e, int parentPrec = 0, bool rightSide = false)
    {
        int prec = Prec(e);
        bool paren = false;
        if (prec < 9 && parentPrec != 0)
        {
            // At equal precedence parentheses are needed only against associativity: a - (b - c)
            // keeps them because a left-associative minus sits on the right, while a .. b .. c
            // drops them; unary operands never need them at equal precedence.
            if (prec < parentPrec) paren = true;
            else if (prec == parentPrec)
                paren = !((rightSide == RightAssoc(e)) || e.Kind is Engine_KoreAst.ExprKind.Unary or Engine_KoreAst.ExprKind.Not);
        }

        if (paren) Tok(FirstLineOf(e), "(");
        // The precedence passed on only matters for Multi, which forwards it; it is cleared once
        // parentheses have been added.
        PrintExprInner(e, paren ? 0 : parentPrec);
        // An and/or group closes on its recorded end line; other groups close right after their
        // last token.
        if (paren) Tok(e.Kind is Engine_KoreAst.ExprKind.And or Engine_KoreAst.ExprKind.Or ? e.EndLine : 0, ")", false);
    }

    // Line of an expression's first token ('(' of a paren group sits on the operand's line)
    private static int FirstLineOf(Engine_KoreAst.Expr e)
    {
        // Follows the leftmost printed token down the tree: call, index and operator chains report
        // their innermost leftmost operand, a swapped comparison starts with B, and a negated
        // ordering comparison starts with its own not keyword at e.Line. A function reports the
        // line where it is defined.
        return e.Kind switch
        {
            Engine_KoreAst.ExprKind.Compare => e.Negate && e.Op != Engine_KoreOpcodes.Lua51Op.EQ ? e.Line : FirstLineOf(e.Swapped ? e.B : e.A),
            Engine_KoreAst.ExprKind.Index or Engine_KoreAst.ExprKind.Call or Engine_KoreAst.ExprKind.MethodCall
                or Engine_KoreAst.ExprKind.Binary or Engine_KoreAst.ExprKind.Unary or Engine_KoreAst.ExprKind.And or Engine_KoreAst.ExprKind.Or
                or Engine_KoreAst.ExprKind.Not or Engine_KoreAst.ExprKind.Paren => e.A != null ? FirstLineOf(e.A) : e.Line,
            Engine_KoreAst.ExprKind.Function => e.Func != null ? e.Func.LineDefined : e.Line,
            _ => e.Line,
        };
    }

    private void PrintExprInner(Engine_KoreAst.Expr e, int parentPrec)
    {
        switch (e.Kind)
        {
            case Engine_KoreAst.ExprKind.Multi:
                // The caller's precedence goes to the wrapped expression, so it is parenthesized
                // as if it stood here directly.
                PrintExpr(e.A, parentPrec);
                break;
            case Engine_KoreAst.ExprKind.Nil:
                Tok(e.Line, "nil");
                break;
            case Engine_KoreAst.ExprKind.True:
                Tok(e.Line, "true");
                break;
            case Engine_KoreAst.ExprKind.False:
                Tok(e.Line, "false");
                break;
            case Engine_KoreAst.ExprKind.Number:
                {
                    string text = Engine_KoreAst.FormatNumber(e.Number);
                    Tok(e.Line, text);
                    break;
                }
            case Engine_KoreAst.ExprKind.String:
                Tok(e.Line, Engine_KoreAst.QuoteString(e.Name));
                break;
            case Engine_KoreAst.ExprKind.Vararg:
                // A parenthesized vararg, printed as (...), yields exactly one value in Lua.
                if (e.ParenCall)
                {
                    Tok(e.Line, "(");
                    Tok(e.Line, "...", false);
                    Tok(0, ")", false);
                    break;
                }
                Tok(e.Line, "...");
                break;
            case Engine_KoreAst.ExprKind.Local:
            case Engine_KoreAst.ExprKind.Upvalue:
            case Engine_KoreAst.ExprKind.Global:
                Tok(e.Line, e.Name);
                break;

            case Engine_KoreAst.ExprKind.Index:
                {
                    // The flag is read before the prefix prints because printing a name or call
                    // prefix clears it.
                    bool li = _lateIndex;
                    PrintPrefix(e.A);
                    _lateIndex = false;
                    int nextLine = li ? 0 : (e.B.Line != 0 ? e.B.Line : e.Line);
                    // String keys that are valid identifiers use dot syntax, e.g. t.name; any
                    // other key uses brackets, e.g. t["a b"] or t[1].
                    if (e.B.Kind == Engine_KoreAst.ExprKind.String && Engine_KoreAst.IsIdentifier(e.B.Name))
                    {
                        Tok(0, ".", false);
                        Tok(nextLine, e.B.Name, false);
                    }
                    else
                    {
                        Tok(nextLine, "[", false);
                        PrintExpr(e.B);
                        Tok(0, "]", false);
                    }
                    break;
                }

            case Engine_KoreAst.ExprKind.Call:
            case Engine_KoreAst.ExprKind.MethodCall:
                {
                    // ParenCall wraps the whole call so only its first result is used; the opening
                    // parenthesis goes on the line of the call's first token.
                    if (e.ParenCall) Tok(FirstLineOf(e), "(");
                    _lateIndex = false;
                    PrintPrefix(e.A);
                    if (e.Kind == Engine_KoreAst.ExprKind.MethodCall)
                    {
                        int nline = e.NameLine != 0 ? e.NameLine : e.Line;
                        Tok(nline, ":", false);
                        Tok(nline, e.Name, false);
                    }

                    // The f {...} form is chosen only for a single table argument whose
                    // constructor starts on an earlier line than the call; the brace is then moved
                    // down to the call's line through _braceLineOverride, which the Table case
                    // reads and resets.
                    if (e.Args.Count == 1 && e.Args[0].Kind == Engine_KoreAst.ExprKind.Table && e.Args[0].Line > 0 && e.Line > e.Args[0].Line)
                    {
                        // call with one constructor argument displayed as `prefix {...}`
                        _braceLineOverride = e.Line;
                        var arg = e.Args[0];
                        // When the call ends below the table, the argument is cloned and given the
                        // call's end line so the closing brace lands there.
                        if (e.EndLine > arg.EndLine) { arg = arg.Clone(); arg.EndLine = e.EndLine; }
                        PrintExpr(arg);
                        _braceLineOverride = 0;
                        if (e.ParenCall) Tok(0, ")", false);
                    }
                    else
                    {
                        Tok(e.Line, "(", false);
                        for (int i = 0; i < e.Args.Count; i++)
                        {
                            // A comma before a vararg argument moves to that argument's line;
                            // other commas stay where the previous argument ended.
                            if (i != 0) Tok(e.Args[i].Kind == Engine_KoreAst.ExprKind.Vararg ? e.Args[i].Line : 0, ",", false);
                            // Only the last argument may keep an index key on the current line.
                            _lateIndex = i + 1 == e.Args.Count;
                            PrintExpr(e.Args[i]);
                            _lateIndex = false;
                        }
                        Tok(e.EndLine, ")", false);
                        if (e.ParenCall) Tok(0, ")", false);
                    }

                    break;
                }

            case Engine_KoreAst.ExprKind.Function:
                PrintFunction(e.Func!, e.Func!.LineDefined, "function", true);
                break;

            case Engine_KoreAst.ExprKind.Table:
                {
                    int line = e.Line;
                    // Fields print in order of their Pc values, sorted on a copy of the list;
                    // fields with equal Pc keep their stored order.
                    var fields = new List<Engine_KoreAst.TableField>(e.Fields);
                    StableSort(fields, static (x, y) => x.Pc < y.Pc);
                    // `{` moves to the line of a leading keyless nested table
                    if (fields.Count != 0 && fields[0].Key is null && fields[0].Value.Kind == Engine_KoreAst.ExprKind.Table
                        && fields[0].Value.Line > line) line = fields[0].Value.Line;
                    // A pending brace line from the f {...} form wins when it lies further down,
                    // and is cleared here so nested tables do not inherit it.
                    if (_braceLineOverride > line) line = _braceLineOverride;
                    _braceLineOverride = 0;
                    // Output first moves to the table's own line; Tok may then go further down to
                    // the chosen brace line.
                    MoveTo(e.Line);
                    Tok(line, "{");

                    for (int i = 0; i < fields.Count; i++)
                    {
                        var f = fields[i];
                        bool last = i + 1 == fields.Count;
                        // A keyless nested table pulls the comma before it down to its own line;
                        // tline 0 leaves the comma where the output stands.
                        int tline = f.Key is null && f.Value.Kind == Engine_KoreAst.ExprKind.Table ? f.Value.Line : 0;
                        // After a keyless simple value (index/var/string/number/true/false), the comma
                        // goes on that value's line.
                        if (i != 0 && fields[i - 1].Key is null && tline == 0)
                        {
                            var prev = fields[i - 1].Value;
                            if (prev.Kind is Engine_KoreAst.ExprKind.Index or Engine_KoreAst.ExprKind.Global or Engine_KoreAst.ExprKind.Local
                                or Engine_KoreAst.ExprKind.Upvalue or Engine_KoreAst.ExprKind.String or Engine_KoreAst.ExprKind.Number
                                or Engine_KoreAst.ExprKind.Multi or Engine_KoreAst.ExprKind.True or Engine_KoreAst.ExprKind.False)
                                tline = prev.Line;
                        }
                        if (i != 0) Tok(tline, ",", false);

                        if (f.Key is not null)
                        {
                            if (f.Key.Kind == Engine_KoreAst.ExprKind.String && Engine_KoreAst.IsIdentifier(f.Key.Name))
                                Tok(FirstLineOf(f.Value) != 0 ? Math.Min(FirstLineOf(f.Value), f.Line) : f.Line, f.Key.Name);
                            else
                            {
                                bool litKey = f.Key.Kind is Engine_KoreAst.ExprKind.String or Engine_KoreAst.ExprKind.Number or Engine_KoreAst.ExprKind.True or Engine_KoreAst.ExprKind.False;
                                int keyLine = f.Key.Line;
                                // For a literal key the opening bracket moves to the value's first
                                // line when the key has no line or the value's line is earlier.
                                if (litKey && FirstLineOf(f.Value) != 0 && (keyLine == 0 || FirstLineOf(f.Value) < keyLine)) keyLine = FirstLineOf(f.Value);
                                Tok(keyLine, "[");
                                if (litKey)
                                {
                                    var c = f.Key.Clone(); c.Line = 0;
                                    PrintExpr(c);
                                }
                                else PrintExpr(f.Key);
                                Tok(0, "]", false);
                            }
                            Tok(0, "=");
                            PrintExpr(f.Value);
                        }
                        else
                        {
                            // A trailing keyless call or vararg expands to all its results in a
                            // constructor, so when the node records one result it is wrapped in
                            // parentheses to keep just one.
                            if (last && f.Value.Kind is Engine_KoreAst.ExprKind.Call or Engine_KoreAst.ExprKind.MethodCall or Engine_KoreAst.ExprKind.Vararg
                                && f.Value.NResults == 1)
                            {
                                Tok(FirstLineOf(f.Value), "(");
                                PrintExpr(f.Value);
                                Tok(0, ")", false);
                            }
                            else { _lateIndex = f.Key is null && !last; PrintExpr(f.Value); _lateIndex = false; }
                        }
                    }

                    // An empty constructor prints as {} with no space; otherwise a space normally
                    // precedes the closing brace.
                    Tok(e.EndLine, "}", e.Fields.Count != 0);
                    break;
                }

            case Engine_KoreAst.ExprKind.Binary:
                {
                    int prec = Prec(e);
                    // The late-index flag applies only to the rightmost operand: it is cleared
                    // while the left side prints and restored for the right side.
                    bool li = _lateIndex; _lateIndex = false;
                    PrintExpr(e.A, prec, false);
                    Tok(0, BinaryOpText(e.Op));
                    _lateIndex = li;
                    PrintExpr(e.B, prec, true);
                    break;
                }
            case Engine_KoreAst.ExprKind.Unary:
                {
                    int prec = Prec(e);
                    // UNM prints as minus and any other op as the length operator. The operand is
                    // the right side at precedence 7, so a ^ operand needs no parentheses, as in
                    // -x ^ 2, while -(a + b) keeps them.
                    Tok(FirstLineOf(e), e.Op == Engine_KoreOpcodes.Lua51Op.UNM ? "-" : "#");
                    PrintExpr(e.A, prec, true);
                    break;
                }
            case Engine_KoreAst.ExprKind.Not:
                Tok(FirstLineOf(e), "not");
                PrintExpr(e.A, Prec(e), true);
                break;
            case Engine_KoreAst.ExprKind.And:
            case Engine_KoreAst.ExprKind.Or:
                {
                    int prec = Prec(e);
                    bool li = _lateIndex; _lateIndex = false;
                    PrintExpr(e.A, prec, false);
                    // The keyword goes on its recorded operator line, so a long condition can
                    // break before and or or.
                    Tok(e.OpLine, e.Kind == Engine_KoreAst.ExprKind.And ? "and" : "or");
                    _lateIndex = li;
                    PrintExpr(e.B, prec, true);
                    break;
                }
            case Engine_KoreAst.ExprKind.Compare:
                {
                    int prec = Prec(e);
                    // Comparison operands never keep an index key on the current line; the finally
                    // block also clears the flag on the way out, even when printing throws.
                    _lateIndex = false;
                    try
                    {
                        // A negated LT or LE prints as not (a < b) or not (a <= b) instead of a
                        // flipped operator, since for NaN operands a >= b and not (a < b) differ.
                        if (e.Negate && e.Op != Engine_KoreOpcodes.Lua51Op.EQ)
                        {
                            Tok(FirstLineOf(e), "not");
                            Tok(0, "(");
                            // Swapped operands print in stored reverse order with the mirrored
                            // operator, e.g. an LT with A = x and B = y prints as y > x.
                            if (e.Swapped)
                            {
                                PrintExpr(e.B, prec);
                                Tok(0, e.Op == Engine_KoreOpcodes.Lua51Op.LT ? ">" : ">=");
                                PrintExpr(e.A, prec, true);
                            }
                            else
                            {
                                PrintExpr(e.A, prec);
                                Tok(0, e.Op == Engine_KoreOpcodes.Lua51Op.LT ? "<" : "<=");
                                PrintExpr(e.B, prec, true);
                            }

                            Tok(0, ")", false);
                        }
                        else if (e.Swapped)
                        {
                            PrintExpr(e.B, prec);
                            Tok(0, e.Op == Engine_KoreOpcodes.Lua51Op.LT ? ">" : ">=");
                            PrintExpr(e.A, prec, true);
                        }
                        else
                        {
                            PrintExpr(e.A, prec);
                            // An unswapped EQ prints == or ~= depending on Negate; LT and LE print
                            // < and <=.
                            Tok(0, e.Op == Engine_KoreOpcodes.Lua51Op.EQ ? (e.Negate ? "~=" : "==") : (e.Op == Engine_KoreOpcodes.Lua51Op.LT ? "<" : "<="));
                            PrintExpr(e.B, prec, true);
                        }
                    }
                    finally { _lateIndex = false; }
                    break;
                }
            case Engine_KoreAst.ExprKind.Paren:
                Tok(FirstLineOf(e), "(");
                PrintExpr(e.A);
                Tok(0, ")", false);
                break;
        }
    }

    /// <summary>
    /// Prints the part before an index or call. An index chain keeps the caller's late-index flag,
    /// names, calls and parenthesized groups clear it, and any other expression is wrapped in
    /// parentheses because Lua allows only a prefix expression there, e.g. ("x"):rep(2).
    /// </summary>
    private void PrintPrefix(Engine_KoreAst.Expr e)
    {
        switch (e.Kind)
        {
            case Engine_KoreAst.ExprKind.Index:
                PrintExpr(e);
                break;
            case Engine_KoreAst.ExprKind.Local:
            case Engine_KoreAst.ExprKind.Upvalue:
            case Engine_KoreAst.ExprKind.Global:
            case Engine_KoreAst.ExprKind.Call:
            case Engine_KoreAst.ExprKind.MethodCall:
            case Engine_KoreAst.ExprKind.Paren:
                _lateIndex = false;
                PrintExpr(e);
                break;
            default:
                Tok(FirstLineOf(e), "(");
                PrintExpr(e);
                Tok(0, ")", false);
                break;
        }
    }

    private static string BinaryOpText(Engine_KoreOpcodes.Lua51Op op) => op switch
    {
        Engine_KoreOpcodes.Lua51Op.ADD => "+",
        Engine_KoreOpcodes.Lua51Op.SUB => "-",
        Engine_KoreOpcodes.Lua51Op.MUL => "*",
        Engine_KoreOpcodes.Lua51Op.DIV => "/",
        Engine_KoreOpcodes.Lua51Op.MOD => "%",
        Engine_KoreOpcodes.Lua51Op.POW => "^",
        Engine_KoreOpcodes.Lua51Op.CONCAT => "..",
        _ => "?",
    };

    /// <summary>
    /// Prints the header, the body one level deeper, and end at the function's last line. While the
    /// body prints, that line is pushed onto _lineLimits and that line plus one onto _deadlines;
    /// both are popped before the final Break, so the end keyword is checked against the enclosing
    /// function's limit.
    /// </summary>
    private void PrintFunction(Engine_KoreAst.FunctionAst func, int line, string keyword, bool anonymous,
        Engine_KoreAst.Expr? name = null, bool method = false, string simpleName = "")
    {
        Tok(line, keyword);
        if (simpleName.Length != 0) Tok(0, simpleName);
        else if (name != null)
        {
            if (method) PrintMethodName(name);
            else PrintExpr(name);
        }

        Tok(0, "(", false);
        // With colon syntax the first parameter is the implicit self and is not written.
        int start = method ? 1 : 0;
        for (int p = start; p < func.Params.Count; p++)
        {
            if (p != start) Tok(0, ",", false);
            // Only parameters after the first get a separating space, giving (a, b).
            Tok(0, func.Params[p], p != start);
        }

        if (func.Vararg)
        {
            // The vararg gets a comma only when visible parameters come before it, so a method
            // whose only parameter is self prints (...).
            if (func.Params.Count > start) Tok(0, ",", false);
            Tok(0, "...", func.Params.Count > start);
        }

        Tok(0, ")", false);
        _depth++;
        _lineLimits.Add(func.LastLineDefined);
        _deadlines.Add(func.LastLineDefined > 0 ? func.LastLineDefined + 1 : 0);
        PrintBlock(func.Body, func.LastLineDefined, func.LastLineDefined);
        _deadlines.RemoveAt(_deadlines.Count - 1);
        _lineLimits.RemoveAt(_lineLimits.Count - 1);
        _depth--;
        Break(func.LastLineDefined);
        Tok(func.LastLineDefined, "end");
    }

    private void PrintMethodName(Engine_KoreAst.Expr name)
    {
        PrintPrefix(name.A);
        Tok(name.B.Line, ":", false);
        Tok(name.B.Line, name.B.Name, false);
    }

    // -----------------------------------------------------------------
    // statements
    // -----------------------------------------------------------------

    private static int FirstAnchorExpr(Engine_KoreAst.Expr? e)
    {
        // Returns the smallest LineDefined of any function expression inside e, or 0 if there is
        // none; the search stops at a function and does not look into its body.
        if (e == null) return 0;
        if (e.Kind == Engine_KoreAst.ExprKind.Function && e.Func != null) return e.Func.LineDefined;
        int best = 0;
        Take(FirstAnchorExpr(e.A)); Take(FirstAnchorExpr(e.B));
        foreach (var a in e.Args) Take(FirstAnchorExpr(a));
        foreach (var f in e.Fields) { Take(FirstAnchorExpr(f.Key)); Take(FirstAnchorExpr(f.Value)); }
        return best;

        void Take(int line)
        {
            // Keeps the smallest positive line; 0 means unknown and is ignored.
            if (line > 0 && (best == 0 || line < best)) best = line;
        }
    }

    /// <summary>
    /// Same search over a statement's own function, targets, values, condition and nested bodies,
    /// returning the earliest function definition line or 0.
    /// </summary>
    private static int FirstAnchor(Engine_KoreAst.Stmt s)
    {
        int best = 0;
        if (s.Func != null) Take(s.Func.LineDefined);
        foreach (var t in s.Targets) Take(FirstAnchorExpr(t));
        foreach (var v in s.Values) Take(FirstAnchorExpr(v));
        Take(FirstAnchorExpr(s.Cond));
        foreach (var b in s.Body) Take(FirstAnchor(b));
        foreach (var b in s.ElseBody) Take(FirstAnchor(b));
        return best;

        void Take(int line)
        {
            if (line > 0 && (best == 0 || line < best)) best = line;
        }
    }

    /// <summary>
    /// Prints a block statement by statement. For each it works out anchorDead, the latest line it
    /// may start on, and ownDead, the bound for its inner blocks; both count back from the next
    /// statement that contains a function, one line per statement in between, e.g. anchors 0, 0, 20
    /// give statement 0 anchorDead 18 and ownDead 19.
    /// </summary>
    private void PrintBlock(List<Engine_KoreAst.Stmt> body, int nextLine, int endLine)
    {
        int n = body.Count;
        // The enclosing bound: a function's last line plus one, or the ownDead pushed for the
        // statement that owns this block; 0 means unbounded.
        int bound = _deadlines.Count != 0 ? _deadlines[^1] : 0;

        // Per-statement deadlines: a statement preceded by blank lines lets them
        // absorb its own leading gap (blank-line leniency) yet still reaches its own
        // source line; every other statement keeps the deepest deadline that still
        // accommodates it.
        int[] anchors = new int[n];
        for (int i = 0; i < n; i++) anchors[i] = FirstAnchor(body[i]);
        for (int index = 0; index < n; index++)
        {
            var s = body[index];
            // The next statement's line, or the caller's line for the last statement, tells nested
            // blocks where the following code starts.
            int next = index + 1 < n ? body[index + 1].Line : nextLine;
            int anchorAt = index;
            while (anchorAt < n && anchors[anchorAt] == 0) anchorAt++;
            int anchorDead = 0;
            int ownDead = 0;
            if (anchorAt < n)
            {
                anchorDead = anchors[anchorAt] - (anchorAt - index);
                ownDead = anchorAt > index ? anchors[anchorAt] - (anchorAt - index - 1) : 0;
            }

            // The bound applies only when no anchor lies ahead or the statement is itself
            // anchored; an unanchored statement before an anchor uses that anchor alone.
            if ((anchorAt == n || anchorAt == index) && bound > 0)
            {
                // Each remaining statement reserves one line: bound 31 with three statements gives
                // the first anchorDead 28 and ownDead 29, the last 30 and 31; the smaller of this
                // and an anchor deadline wins.
                int viaBound = bound - (n - index);
                if (anchorDead == 0 || viaBound < anchorDead) anchorDead = viaBound;
                ownDead = bound - (n - 1 - index);
            }

            // A statement without a source line stays on the current line when breaking would pass
            // its deadline, e.g. _curLine 18 with anchorDead 18; every other statement goes
            // through Break.
            if (!_lineLayout || s.Line != 0 || anchorDead <= 0 || _curLine + 1 <= anchorDead) Break(s.Line);

            // ownDead becomes the bound for any block nested in this statement and is popped once
            // the statement has printed.
            _deadlines.Add(ownDead);
            // A terminator (return/break/continue) that is not the block's last statement is wrapped in its own do...end.
            if (s.Kind is Engine_KoreAst.StmtKind.Return or Engine_KoreAst.StmtKind.Break or Engine_KoreAst.StmtKind.Continue && index + 1 < n)
            {
                // Lua 5.1 allows return and break only as the last statement of a block, so the
                // wrapper keeps the output parseable.
                Tok(s.Line, "do");
                PrintStmt(s, next);
                Tok(0, "end");
            }
            else PrintStmt(s, next);
            _deadlines.RemoveAt(_deadlines.Count - 1);
        }
    }

    /// <summary>
    /// Every name gets the same line; callers here pass 0, so the names follow their keyword on the
    /// current line.
    /// </summary>
    private void PrintNameList(List<string> names, int line)
    {
        for (int i = 0; i < names.Count; i++)
        {
            if (i != 0) Tok(0, ",", false);
            Tok(line, names[i]);
        }
    }

    // expected: -1 = shape ambiguous, -2 = always parenthesize a single-result tail, >=0 = expected value count
    private void PrintExprList(List<Engine_KoreAst.Expr> values, int expected = -1)
    {
        for (int i = 0; i < values.Count; i++)
        {
            if (i != 0) Tok(values[i].Kind == Engine_KoreAst.ExprKind.Vararg ? values[i].Line : 0, ",", false);
            var e = values[i];
            bool last = i + 1 == values.Count;
            // A tail call or vararg that records one result is parenthesized when its extra
            // results would change the outcome: more targets than values, e.g. local a, b = (f())
            // keeps b nil, or any return list (-2). With -1 it is never wrapped.
            if (last && e.Kind is Engine_KoreAst.ExprKind.Call or Engine_KoreAst.ExprKind.MethodCall or Engine_KoreAst.ExprKind.Vararg
                && e.NResults == 1
                && ((expected >= 0 && expected > values.Count) || expected == -2))
            {
                Tok(FirstLineOf(e), "(");
                PrintExpr(e);
                Tok(0, ")", false);
            }
            else { _lateIndex = last; PrintExpr(e); _lateIndex = false; }
        }
    }

    /// <summary>
    /// Emits newlines up to line in line-layout mode without writing a token or indentation; a line
    /// at or above the current one does nothing, and unlike Break it ignores the function limits.
    /// </summary>
    private void MoveTo(int line)
    {
        if (_lineLayout && line > _curLine)
        {
            while (_curLine < line)
            {
                Append("\n");
                _curLine++;
            }
            _atLineStart = true;
        }
    }

    private void PrintStmt(Engine_KoreAst.Stmt s, int followingLine)
    {
        // The output moves down to the statement's line first, so later Tok calls with s.Line find
        // it already there.
        MoveTo(s.Line);

        switch (s.Kind)
        {
            case Engine_KoreAst.StmtKind.Local:
                Tok(s.Line, "local");
                PrintNameList(s.Names, 0);
                if (s.Values.Count != 0)
                {
                    Tok(0, "=");
                    // The name count is the expected value count, so a single-result call ending a
                    // shorter value list gets parentheses.
                    PrintExprList(s.Values, s.Names.Count);
                }

                break;

            case Engine_KoreAst.StmtKind.Assign:
                for (int i = 0; i < s.Targets.Count; i++)
                {
                    if (i != 0) Tok(0, ",", false);
                    PrintExpr(s.Targets[i]);
                }

                Tok(0, "=");
                PrintExprList(s.Values, s.Targets.Count);
                break;

            case Engine_KoreAst.StmtKind.Call:
                PrintExpr(s.Values[0]);
                break;

            case Engine_KoreAst.StmtKind.Return:
                Tok(s.Line, "return");
                // -2 parenthesizes a single-result tail call so return passes on only one value.
                PrintExprList(s.Values, -2);
                break;

            case Engine_KoreAst.StmtKind.Break:
                Tok(s.Line, "break");
                break;

            case Engine_KoreAst.StmtKind.Continue:
                // Printing stops with this exception; the do...end wrapper in PrintBlock does not
                // change that.
                throw new Engine_KoreAst.DecompileException("continue is not a Kore statement");

            case Engine_KoreAst.StmtKind.If:
                {
                    var st = s;
                    Tok(s.Line, "if");
                    while (true)
                    {
                        PrintExpr(st.Cond);
                        Tok(st.ThenLine, "then");
                        _depth++;
                        // The then-block ends where the else part begins: the first else
                        // statement's line, or the following line when the else body is empty.
                        int nextin = st.HasElse ? (st.ElseBody.Count == 0 ? followingLine : st.ElseBody[0].Line) : followingLine;
                        PrintBlock(st.Body, nextin, 0);
                        _depth--;

                        if (!st.HasElse) break;
                        // Only an else whose body is exactly one if statement folds into elseif;
                        // any other else ends the chain and prints as else.
                        if (st.ElseBody.Count != 1 || st.ElseBody[0].Kind != Engine_KoreAst.StmtKind.If) break;
                        Break(st.ElseBody[0].Line);
                        Tok(st.ElseBody[0].Line, "elseif");
                        st = st.ElseBody[0];
                    }

                    if (st.HasElse)
                    {
                        if (_lineLayout && st.EscapeLine > _curLine) Tok(st.EscapeLine, ";"); // else-escape only when it is actually written (`;`)
                        Break(st.ElseBody.Count == 0 ? followingLine : st.ElseBody[0].Line);
                        Tok(0, "else");
                        _depth++;
                        PrintBlock(st.ElseBody, followingLine, 0);
                        _depth--;
                    }
                    // The whole chain shares one end, placed by the outermost if statement's close
                    // line.
                    CloseKeyword(s.CloseLine, followingLine, "end");
                    break;
                }

            case Engine_KoreAst.StmtKind.While:
                Tok(s.Line, "while");
                PrintExpr(s.Cond);
                Tok(s.ThenLine, "do");
                _depth++;
                PrintBlock(s.Body, followingLine, 0);
                _depth--;
                CloseKeyword(s.CloseLine, followingLine, "end");
                break;

            case Engine_KoreAst.StmtKind.Repeat:
                Tok(s.Line, "repeat");
                _depth++;
                // The condition's first line serves as the body's following line and also decides
                // whether until starts a new line.
                PrintBlock(s.Body, FirstLineOf(s.Cond), 0);
                _depth--;
                Break(FirstLineOf(s.Cond));
                Tok(0, "until");
                PrintExpr(s.Cond);
                break;

            case Engine_KoreAst.StmtKind.NumFor:
                Tok(s.KeywordLine != 0 ? s.KeywordLine : s.Line, "for");
                PrintNameList(s.Names, 0);
                Tok(0, "=");
                PrintExpr(s.Values[0]);
                Tok(0, ",", false);
                PrintExpr(s.Values[1]);
                // A literal step of 1 is omitted because it is Lua's default step.
                if (!(s.Values[2].Kind == Engine_KoreAst.ExprKind.Number && s.Values[2].Number == 1))
                {
                    Tok(0, ",", false);
                    PrintExpr(s.Values[2]);
                }

                Tok(0, "do");
                _depth++;
                PrintBlock(s.Body, followingLine, 0);
                _depth--;
                CloseKeyword(s.CloseLine, followingLine, "end");
                break;

            case Engine_KoreAst.StmtKind.GenFor:
                Tok(s.KeywordLine != 0 ? s.KeywordLine : s.Line, "for");
                PrintNameList(s.Names, 0);
                Tok(0, "in");
                // -1 never parenthesizes, since the iterator list has no fixed value count.
                PrintExprList(s.Values, -1);
                Tok(0, "do");
                _depth++;
                PrintBlock(s.Body, followingLine, 0);
                _depth--;
                CloseKeyword(s.CloseLine, followingLine, "end");
                break;

            case Engine_KoreAst.StmtKind.Do:
                Tok(s.Line, "do");
                _depth++;
                PrintBlock(s.Body, followingLine, 0);
                _depth--;
                CloseKeyword(s.CloseLine, followingLine, "end");
                break;

            case Engine_KoreAst.StmtKind.LocalFunction:
                // local and function share the statement's line, and the name is written as plain
                // text.
                Tok(s.Line, "local");
                PrintFunction(s.Func!, s.Line, "function", false, simpleName: s.Names[0]);
                break;

            case Engine_KoreAst.StmtKind.FunctionDecl:
                PrintFunction(s.Func!, s.Line, "function", false, name: s.FuncName, method: s.Method);
                break;
        }
    }

    // stable insertion sort
    private static void StableSort<T>(List<T> list, Func<T, T, bool> less)
    {
        // Insertion sort: each element moves left only past elements it is strictly less than, so
        // equal elements keep their order. It takes quadratic time, and lists of zero or one
        // element are left as they are.
        for (int i = 1; i < list.Count; i++)
        {
            T v = list[i];
            int j = i - 1;
            while (j >= 0 && less(v, list[j]))
            {
                list[j + 1] = list[j];
                j--;
            }

            list[j + 1] = v;
        }
    }
}
