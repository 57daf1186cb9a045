namespace Peldelix.Gdb;

/// <summary>
/// A record's schema flags byte. A new X/Y/Z vector record takes 1, as the level patch compiler
/// writes its position and rotation vectors.
/// </summary>
public enum GdbValueKind : byte
{
    BasicClass = 1,
}
