using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Peldelix.Entities;

/// <summary>
/// Parts of an entity to hide, keyed by the game's allocation handle rather
/// than by the node.
///
/// Read on the render frame, written on the game thread, so the two sides wait
/// on a lock and the render side keeps a revision to know when to look again.
/// </summary>
public static class Engine_HiddenParts
{
    private static readonly object Gate = new();
    private static readonly Dictionary<uint, Dictionary<string, int>> ByHandle = [];

    private static int _count;
    private static int _revision;

    public static int Count => Volatile.Read(ref _count);
    public static int Revision => Volatile.Read(ref _revision);

    public static bool Set(uint handle, string part, bool on, int player = 0)
    {
        // Null counts as empty. Names match ordinally, so "Head" and "head" are separate entries.
        var name = (part ?? string.Empty).Trim();
        // Rejected calls return false and leave the revision unchanged.
        if (handle == 0 || name.Length == 0 || player is not (0 or 1 or 2)) return false;

        // 0 = every view; 1/2 = one view. Bits rather than a second
        // dictionary, one bit per player.
        var bit = 1 << player;
        lock (Gate)
        {
            if (on)
            {
                if (!ByHandle.TryGetValue(handle, out var parts))
                {
                    parts = new Dictionary<string, int>(StringComparer.Ordinal);
                    ByHandle[handle] = parts;
                }

                parts[name] = (parts.TryGetValue(name, out var bits) ? bits : 0) | bit;
            }
            else if (ByHandle.TryGetValue(handle, out var parts) && parts.TryGetValue(name, out var bits))
            {
                // Clearing one player's bit keeps the others. Empty entries and handles are
                // removed, so Count only counts handles with rules.
                bits &= ~bit;
                if (bits == 0) parts.Remove(name);
                else parts[name] = bits;
                if (parts.Count == 0) ByHandle.Remove(handle);
            }

            Volatile.Write(ref _count, ByHandle.Count);
            // Bumped on every accepted call, even one that changed nothing.
            Interlocked.Increment(ref _revision);
        }

        return true;
    }

    public static string[] Of(uint handle) => Of(handle, 0);

    /// <summary>
    /// The parts addressed to this player over this entity.
    /// </summary>
    public static string[] Of(uint handle, int player)
    {
        if (player is not (0 or 1 or 2)) return [];

        var bit = 1 << player;
        lock (Gate)
        {
            if (!ByHandle.TryGetValue(handle, out var parts)) return [];

            var visible = new List<string>(parts.Count);
            foreach (var (name, bits) in parts)
            {
                // Only this exact player's bit matches, so player 0 rules are not returned for 1
                // or 2.
                if ((bits & bit) != 0) visible.Add(name);
            }

            return visible.Count == 0 ? [] : visible.ToArray();
        }
    }

    /// <summary>
    /// Every handle with at least one rule, copied so a caller can work on
    /// them outside the lock.
    /// </summary>
    public static uint[] Handles()
    {
        lock (Gate) return [.. ByHandle.Keys];
    }

    public static void Clear()
    {
        lock (Gate)
        {
            // Clearing an empty registry does not bump the revision.
            if (ByHandle.Count == 0) return;
            ByHandle.Clear();
            Volatile.Write(ref _count, 0);
            Interlocked.Increment(ref _revision);
        }
    }
}
