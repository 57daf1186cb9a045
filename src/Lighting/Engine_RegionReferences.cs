using System;
using System.Collections.Generic;

namespace Peldelix.Lighting;

/// <summary>
/// Drops what the baked lighting still holds of a region that is going away: its probe field,
/// a relight walk part way through its nodes and the frame that walk was lighting with, then
/// clears the object atlas global, so none of the region's data outlives it.
/// </summary>
public static class Engine_RegionReferences
{
    public static void Release<TProbes, TNode, TFrame>(ref TProbes? probes, ref IEnumerator<TNode>? walk, ref TFrame? frame, Action clearObjectAtlas)
        where TProbes : class
        where TFrame : class
    {
        probes = null;
        // A walk not run to its end still holds the region's nodes.
        walk?.Dispose();
        walk = null;
        frame = null;
        clearObjectAtlas();
    }
}
