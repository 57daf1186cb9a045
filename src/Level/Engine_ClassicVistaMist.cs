using System.Collections.Generic;
using Godot;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// Puts the classic vista's page chunks under the mist volume their world bounds meet. Each frame a
/// chunk inside a volume holds a constant row with that volume's mist registers and draws with its
/// surface materials' misted light-group variants; a chunk leaving every volume goes back to its
/// own materials and hands its row back. The same selection the classic water surfaces make
/// (Engine_ClassicWater.FollowMist), on the variants the lit instances use.
/// </summary>
public static class Engine_ClassicVistaMist
{
    private sealed class Tracked
    {
        public MeshInstance3D Node;
        public int Row;
        public Engine_ClassicMist.Volume Mist;
    }

    private static readonly List<Tracked> _tracked = new();

    /// <summary>Registers a vista chunk; registering one twice is a no-op.</summary>
    public static void Track(MeshInstance3D chunk)
    {
        if (chunk == null) return;
        lock (_tracked)
        {
            foreach (var tracked in _tracked)
                if (ReferenceEquals(tracked.Node, chunk)) return;
            _tracked.Add(new Tracked { Node = chunk });
        }
    }

    /// <summary>
    /// Per frame, after this frame's mist volumes were read: follows every tracked chunk's volume.
    /// Chunks that were freed are dropped and their rows released.
    /// </summary>
    public static void Pump()
    {
        lock (_tracked)
        {
            // Walks backwards so that RemoveAt never shifts an entry that has yet to be visited.
            for (int i = _tracked.Count - 1; i >= 0; i--)
            {
                var tracked = _tracked[i];
                if (!GodotObject.IsInstanceValid(tracked.Node))
                {
                    Engine_ClassicConstants.ReleaseRow(tracked.Row);
                    _tracked.RemoveAt(i);
                    continue;
                }
                // World bounds need the node inside the tree; a chunk out of it keeps its state.
                if (!tracked.Node.IsInsideTree()) continue;
                Follow(tracked);
            }
        }
    }

    private static void Follow(Tracked tracked)
    {
        var node = tracked.Node;
        var volume = Engine_ClassicMist.VolumeFor(node.GlobalTransform * node.GetAabb());
        // A row is taken only once a volume is found; if none can be had, the chunk stays plain.
        if (volume != null && tracked.Row == 0) tracked.Row = Engine_ClassicConstants.AcquireRow();
        if (volume != null && tracked.Row != 0)
            Engine_ClassicMist.WriteRegisters(volume, tracked.Row);
        var live = tracked.Row != 0 ? volume : null;
        // Materials and the row uniform change only when the live volume changes. A row taken
        // for variants that were still compiling goes back once the chunk has left the volume.
        if (ReferenceEquals(live, tracked.Mist))
        {
            if (live == null && tracked.Row != 0)
            {
                Engine_ClassicConstants.ReleaseRow(tracked.Row);
                tracked.Row = 0;
            }
            return;
        }

        var mesh = node.Mesh;
        int surfaces = mesh?.GetSurfaceCount() ?? 0;
        if (live != null)
        {
            // Every surface's misted variant is built before any is applied, so a chunk is never
            // left half misted. A variant still compiling leaves the chunk plain, and it is tried
            // again next frame.
            var variants = new ShaderMaterial[surfaces];
            for (int s = 0; s < surfaces; s++)
            {
                if (mesh.SurfaceGetMaterial(s) is not ShaderMaterial own) continue;
                variants[s] = Engine_ClassicMaterial.ForLightGroup(own, 0, false, 0, live);
                if (variants[s] == null)
                {
                    Engine_ClassicMaterial.Deferred = false;
                    return;
                }
            }
            for (int s = 0; s < surfaces; s++)
                if (variants[s] != null) node.SetSurfaceOverrideMaterial(s, variants[s]);
            node.SetInstanceShaderParameter("xr_light_row", tracked.Row);
            tracked.Mist = live;
            return;
        }

        for (int s = 0; s < surfaces; s++)
            node.SetSurfaceOverrideMaterial(s, null);
        node.SetInstanceShaderParameter("xr_light_row", 0);
        // Rows are held only while misted and go back to the pool on leaving a volume.
        Engine_ClassicConstants.ReleaseRow(tracked.Row);
        tracked.Row = 0;
        tracked.Mist = null;
    }
}
