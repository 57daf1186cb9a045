/*
 * Swaps props between their own materials and far-copy overrides by camera distance, only under
 * the Lite shader variant. Register adds mesh and multimesh nodes to a list. Each frame Tick walks
 * a slice of that list from a saved cursor, measures each node's world box on its first in-tree
 * visit, and applies Decide to the distance. The distance setting is loaded lazily and invalidated
 * by a config-change hook. Forget empties the list, and Census reports the counters.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Level;

public static class Engine_PropFarShading
{
    /// <summary>Metres, read only within Lite's render path.</summary>
    public const string Key = "prop_far_shading_metres";

    /// <summary>Swapping back at exactly the setting would flicker with the orbit it is meant to follow.</summary>
    public const float HysteresisMetres = 3f;

    /// <summary>
    /// Visit budget per frame: with 1000 entries, one full pass takes four frames.
    /// </summary>
    public const int NodesPerFrame = 256;

    private sealed class Entry
    {
        public required GeometryInstance3D Node;
        /// <summary>Measured once: the mesh's box mapped through the transform that was built with it.</summary>
        public Aabb World;
        public bool Measured;
        public bool Far;
    }

    /// <summary>
    /// NaN means "not loaded yet", so the next Metres read calls Reload.
    /// </summary>
    private static float _metres = float.NaN;
    private static readonly List<Entry> Entries = new();
    private static readonly HashSet<ulong> Registered = new();
    /// <summary>
    /// Round-robin cursor into Entries, carried across frames.
    /// </summary>
    private static int _next;
    private static bool _hooked;
    private static int _skippedMultiSurface;
    private static int _swaps;
    /// <summary>
    /// Count of entries currently far; while it is non-zero, Tick keeps running after the setting
    /// drops to zero, so those props can swap back.
    /// </summary>
    private static int _far;
    /// <summary>
    /// Stops a second Tick in the same frame from spending another budget; MaxValue never equals
    /// the first frame number.
    /// </summary>
    private static ulong _tickedFrame = ulong.MaxValue;
    private static bool _reported;

    public static float Metres
    {
        get
        {
            if (float.IsNaN(_metres)) Reload();
            return _metres;
        }
    }

    /// <summary>Zero is the off state.</summary>
    public static bool Active => Metres > 0f;

    private static void Reload()
    {
        var value = 0f;
        try
        {
            value = Engine_ShaderVariant.Lite
                ? Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), Key, 0f)
                : 0f;
        }
        catch (Exception) { value = 0f; }
        // Negative, NaN or infinite values all become 0 (off); for example -5 gives 0.
        _metres = value > 0f && float.IsFinite(value) ? value : 0f;

        // The handler is subscribed once; it only sets the value back to NaN, so the actual reload
        // happens on the next read.
        if (_hooked) return;
        _hooked = true;
        Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
        {
            if (!string.Equals(name, Key, StringComparison.OrdinalIgnoreCase)) return;
            _metres = float.NaN;
            _reported = false;
        };
    }

    /// <summary>
    /// Far is beyond the setting, not at it: a prop sitting on the cut must not flicker when nothing has
    /// moved.
    /// </summary>
    public static bool Decide(float distance, float metres, bool far) =>
        metres > 0f && (far ? distance >= metres : distance > metres + HysteresisMetres);

    public static void Register(GeometryInstance3D node, Mesh mesh)
    {
        // Outside Lite, nothing is registered, so every Tick stays idle.
        if (!Engine_ShaderVariant.Lite || mesh.GetSurfaceCount() == 0) return;

        // Apply drives a multimesh through one MaterialOverride built from surface 0, so batches
        // with several surfaces are counted and left near.
        if (node is MultiMeshInstance3D && mesh.GetSurfaceCount() != 1)
        {
            _skippedMultiSurface++;
            return;
        }

        // Registered.Add runs only for the two handled node types; a repeated instance id is
        // dropped.
        if (node is not (MultiMeshInstance3D or MeshInstance3D) || !Registered.Add(node.GetInstanceId()))
            return;

        Entries.Add(new Entry { Node = node });
    }

    /// <summary><b>Not</b> true once <see cref="Forget"/> ran.</summary>
    public static bool IsRegistered(GodotObject node) => Registered.Contains(node.GetInstanceId());

    /// <summary>
    /// Material overrides already on nodes stay as they are, and the swap and skip counters carry
    /// over.
    /// </summary>
    public static void Forget()
    {
        Entries.Clear();
        Registered.Clear();
        _next = 0;
        _far = 0;
        _reported = false;
    }

    /// <summary>The hot path when the flag is off, before a viewport is looked up.</summary>
    public static bool Idle(int entries, float metres, int far) => entries == 0 || (metres <= 0f && far == 0);

    public static void Tick(Node owner)
    {
        if (!Idle(Entries.Count, Metres, _far)) Tick(owner.GetViewport()?.GetCamera3D());
    }

    public static void Tick(Camera3D camera)
    {
        var frame = Godot.Engine.GetProcessFrames();
        if (frame == _tickedFrame || Idle(Entries.Count, Metres, _far) || camera == null) return;

        _tickedFrame = frame;

        var metres = Metres;

        var from = camera.GlobalPosition;
        // Capped before the loop, so removals during the loop still use up the budget.
        var budget = Math.Min(NodesPerFrame, Entries.Count);
        for (var i = 0; i < budget && Entries.Count != 0; i++)
        {
            // Wrapping past the end marks a full pass; the census prints at most once until a
            // config change or Forget.
            if (_next >= Entries.Count)
            {
                _next = 0;
                if (!_reported && Active)
                {
                    _reported = true;
                    GD.Print("[props] " + Census());
                }
            }

            var entry = Entries[_next];
            // A freed node is replaced by the last entry, and _next stays put so that moved entry
            // is visited next.
            if (!GodotObject.IsInstanceValid(entry.Node))
            {
                _far -= entry.Far ? 1 : 0;
                Entries[_next] = Entries[^1];
                Entries.RemoveAt(Entries.Count - 1);
                continue;
            }
            _next++;

            // Nodes outside the tree are skipped before measuring, so the box is taken only from
            // an in-tree transform.
            if (!entry.Node.IsInsideTree()) continue;

            if (!entry.Measured)
            {
                // A batch's custom box is used when it has volume, otherwise the computed one; a
                // node with no mesh gets a zero box.
                entry.World = entry.Node.GlobalTransform * (entry.Node is MultiMeshInstance3D { Multimesh: { } batch }
                    ? batch.CustomAabb.HasVolume() ? batch.CustomAabb : batch.GetAabb()
                    : (entry.Node as MeshInstance3D)?.Mesh?.GetAabb() ?? default);
                entry.Measured = true;
            }

            // With metres 50, a near prop at 52 stays near and turns far above 53; a far prop
            // turns back only below 50.
            var far = Decide(Distance(entry.World, from), metres, entry.Far);
            if (far == entry.Far) continue;

            entry.Far = far;
            _far += far ? 1 : -1;
            Apply(entry.Node, far);
            _swaps++;
        }
    }

    /// <summary>The distance from a point to the nearest part of a box, not the centre.</summary>
    public static float Distance(Aabb box, Vector3 point)
    {
        // Each axis gives its gap outside the box, or 0 inside. For a box at (0,0,0) of size
        // (2,2,2) and point (5,1,0): dx=3, dy=0, dz=0, giving 3.
        var end = box.End;
        var dx = MathF.Max(MathF.Max(box.Position.X - point.X, 0f), point.X - end.X);
        var dy = MathF.Max(MathF.Max(box.Position.Y - point.Y, 0f), point.Y - end.Y);
        var dz = MathF.Max(MathF.Max(box.Position.Z - point.Z, 0f), point.Z - end.Z);
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static void Apply(GeometryInstance3D node, bool far)
    {
        if (node is MultiMeshInstance3D { Multimesh: { Mesh: { } mesh } } multi)
        {
            var current = multi.MaterialOverride;
            // An override set by something else is left untouched.
            if (current != null && !Engine_ShaderSpecialisation.IsFarCopy(current)) return;

            var material = far ? Engine_ShaderSpecialisation.FarCopy(mesh.SurfaceGetMaterial(0)) : null;
            // Near means null, which removes the override; the comparison skips redundant sets.
            if (current != material) multi.MaterialOverride = material;
            return;
        }

        if (node is not MeshInstance3D single || single.Mesh is not { } source) return;

        // Surfaces beyond either the mesh's count or the override slots are ignored.
        var count = Math.Min(source.GetSurfaceCount(), single.GetSurfaceOverrideMaterialCount());
        for (var surface = 0; surface < count; surface++)
        {
            // Something else owns an override ⇒ don't touch it. A cached copy counts as ours.
            var current = single.GetSurfaceOverrideMaterial(surface);
            if (current != null && !Engine_ShaderSpecialisation.IsFarCopy(current)) continue;

            var material = far ? Engine_ShaderSpecialisation.FarCopy(source.SurfaceGetMaterial(surface)) : null;
            if (current != material) single.SetSurfaceOverrideMaterial(surface, material);
        }
    }

    /// <summary>Both directions for the load-time warm.</summary>
    public static (Material Near, Material Far) WarmMaterials(Material current)
    {
        // The input may already be a far copy; NearOf maps it back before the far copy is made.
        var near = Engine_ShaderSpecialisation.NearOf(current);
        return (near, Engine_ShaderSpecialisation.FarCopy(near));
    }

    public static string Census()
    {
        // Counted from the entries rather than read from _far.
        var far = 0;
        foreach (var entry in Entries)
            if (entry.Far) far++;

        return $"{Key}={Metres:0.#}: {Entries.Count} node(s), {far} far, {_swaps} swap(s), " +
               $"{_skippedMultiSurface} multi-surface batch(es) left near";
    }
}
