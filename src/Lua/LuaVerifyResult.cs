/*
 * Lua verification outcomes, from Exact through Invalid; Exact is the zero member and so the
 * default.
 */
namespace Peldelix.Lua;

public enum LuaVerifyResult
{
    Exact,
    CodeExact,
    Mismatch,
    CompileError,
    Invalid,
}
