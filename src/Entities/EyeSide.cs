/*
 * Names an eye side; default(EyeSide) is None, the zero member.
 */
namespace Peldelix.Entities;

public enum EyeSide
{
    None,
    Left,
    Right,
}
