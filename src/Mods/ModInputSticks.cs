using System;
using Godot;

namespace Peldelix.Mods;

/// <summary>
/// Mod-set left stick vectors per player, served while the frame they were set in is at most one
/// frame old.
/// </summary>
public static class ModInputSticks
{
    /// <summary>
    /// Index is player minus 1.
    /// </summary>
    private static readonly (float x, float y, ulong frame, bool set)[] Sticks = new (float, float, ulong, bool)[2];

    /// <summary>Sets a player's stick from raw axis values (players 1 and 2 only; others are ignored).</summary>
    public static void Set(int player, int leftX, int leftY, ulong frame)
    {
        // Raw axes are scaled by 32767 and clamped, so 16384 gives about 0.5 and -32768 clamps to
        // -1.
        if (player is 1 or 2) Sticks[player - 1] = (Math.Clamp(leftX / 32767f, -1f, 1f),
            Math.Clamp(leftY / 32767f, -1f, 1f), frame, true);
    }

    /// <summary>The stick's MoveX/MoveY for a read at <paramref name="frame"/>, or zero when unset or stale (more than one frame old).</summary>
    public static (float x, float y) Move(int player, ulong frame)
    {
        if (player is not (1 or 2)) return (0, 0);
        var (x, y, set, hasSet) = Sticks[player - 1];
        // A vector set at frame 10 is served for reads at frames 10 and 11 and is gone from 12.
        // Reads at earlier frames are still served.
        if (!hasSet || frame > set + 1) return (0, 0);
        var dx = x;
        var dy = y;
        var m = MathF.Sqrt(dx * dx + dy * dy);
        // Vectors longer than 1 are scaled to unit length while keeping direction, so (1, 1)
        // becomes about (0.707, 0.707).
        return m > 1 ? (dx / m, dy / m) : (dx, dy);
    }

    /// <summary>Clears both players' sticks.</summary>
    public static void Clear() { Sticks[0] = (0, 0, 0, false); Sticks[1] = (0, 0, 0, false); }
}
