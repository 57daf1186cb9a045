using System.Collections.Generic;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Level;

namespace Peldelix.Entities;

/// <summary>The static-prop tier. Settled props are grouped into one MultiMesh per mesh, layer mask, grid cell and
/// draw range, so many props become one instanced draw. Lighting, visibility range and shadow casting are fitted once
/// per batch instead of per prop.</summary>
public partial class Engine_EntityBatches : Node3D
{
    public const string NodeName = "EntityBatches";
    public const int StillWalks = 60;

    /// <summary>Live counts of batched instances and of batches.</summary>
    public static int Batched;
    public static int Batches;
    /// <summary>Monotonic counts of props moved into and out of batches.</summary>
    public static long Promotions;
    public static long Demotions;

    /// <summary>Master switch: when off, Promote declines every prop.</summary>
    public static bool Enabled = true;
    /// <summary>Grid pitch in metres of the batch cells.</summary>
    public static float CellMetres = 64f;
    private readonly Dictionary<(Mesh Mesh, uint Layers, Vector3I Cell, int Range), Batch> _batches = new();
    private readonly Dictionary<uint, (Batch Batch, int Slot)> _slots = new();
    /// <summary>
    /// Starting at long.MinValue makes the first Refresh relight every batch.
    /// </summary>
    private long _litGeneration = long.MinValue;

    public bool Contains(uint entity) => _slots.ContainsKey(entity);

    /// <summary>Moves one settled prop's instance into the batch for its mesh, layers, grid cell and draw range. Written
    /// once, never per frame. Returns false when batching is off or the entity is already batched.</summary>
    public bool Promote(uint entity, ArrayMesh mesh, uint layers, Transform3D local, float[] range)
    {
        if (!Enabled || _slots.ContainsKey(entity))
            return false;
        float metres = CellMetres;
        // Cells are columns: Y is always 0, so height never splits a batch. Flooring sends
        // negative coordinates to negative cells, e.g. X = -10 with 64 m cells gives cell -1, not
        // 0.
        Vector3I cell = new(Mathf.FloorToInt(local.Origin.X / metres), 0, Mathf.FloorToInt(local.Origin.Z / metres));
        // The range sits in the batch key; rounding it to 16 m lets props with nearly the same range share a batch.
        int rng = range == null ? -1 : Mathf.RoundToInt(range[2] / 16) * 16;
        var key = (mesh, layers, cell, rng);
        if (!_batches.TryGetValue(key, out var batch))
        {
            batch = Create(mesh, layers);
            // Captured once at creation; Cover stamps it on the batch node.
            batch.Range = range;
            _batches[key] = batch;
            Batches++;
        }
        // Owners and Transforms are parallel lists indexed by slot. The new slot is the count
        // before adding.
        int slot = batch.Owners.Count;
        if (slot >= batch.Mesh.InstanceCount)
            Grow(batch);
        batch.Owners.Add(entity);
        batch.Transforms.Add(local);
        // The batch bounds are the union of every instance's transformed mesh box.
        var world = local * batch.Local;
        // A first slot restarts the bounds. Demote never shrinks them, so a refilled batch keeps
        // its old extent until emptied.
        batch.Bounds = slot == 0 ? world : batch.Bounds.Merge(world);
        // The transform is written before the visible count is raised.
        Write(batch, slot, local);
        Cover(batch);
        // The mesh and its shadow twin always keep the same visible count.
        batch.Mesh.VisibleInstanceCount = batch.Owners.Count;
        if (batch.Caster != null)
            batch.Caster.VisibleInstanceCount = batch.Owners.Count;
        _slots[entity] = (batch, slot);
        Batched++;
        Promotions++;
        return true;
    }

    /// <summary>Takes an entity's instance back out: swap-last removal, the moved row rewritten under its new slot.</summary>
    public bool Demote(uint entity)
    {
        if (!_slots.Remove(entity, out var record))
            return false;
        var batch = record.Batch;
        int last = batch.Owners.Count - 1;
        // Removing the last slot needs no move. Otherwise the last instance fills the gap, so
        // visible slots stay contiguous.
        if (record.Slot != last)
        {
            uint moved = batch.Owners[last];
            batch.Owners[record.Slot] = moved;
            batch.Transforms[record.Slot] = batch.Transforms[last];
            // The moved entity's record must follow it, or a later Demote would clear the wrong
            // slot.
            _slots[moved] = (batch, record.Slot);
            Write(batch, record.Slot, batch.Transforms[last]);
        }
        // An emptied batch stays in the dictionary and in Batches, so a later Promote with the
        // same key reuses it.
        batch.Owners.RemoveAt(last);
        batch.Transforms.RemoveAt(last);
        batch.Mesh.VisibleInstanceCount = batch.Owners.Count;
        if (batch.Caster != null)
            batch.Caster.VisibleInstanceCount = batch.Owners.Count;
        Batched--;
        Demotions++;
        return true;
    }

    /// <summary>Relights every batch when the baked lighting generation has changed.</summary>
    public void Refresh()
    {
        long generation = Engine_LevelBakedLighting.LightingGeneration;
        if (generation == _litGeneration)
            return;
        _litGeneration = generation;
        foreach (var batch in _batches.Values)
            Light(batch);
    }

    public override void _ExitTree()
    {
        // The counters are static, so only this node's share is removed.
        Batched -= _slots.Count;
        Batches -= _batches.Count;
        _slots.Clear();
        _batches.Clear();
    }

    private Batch Create(ArrayMesh mesh, uint layers)
    {
        // One bit is cleared for rendering; the batch key keeps the full mask.
        uint renderLayers = layers & 0xFFFEFFFFu;
        var batch = new Batch { Local = mesh.GetAabb() };
        // Starting capacity 8, doubled by Grow as needed.
        batch.Mesh = NewMultiMesh(mesh, 8);
        batch.Node = new MultiMeshInstance3D { Name = $"Batch_{_batches.Count}", Multimesh = batch.Mesh, Layers = renderLayers, GIMode = GeometryInstance3D.GIModeEnum.Dynamic };
        AddChild(batch.Node);
        // Batches on these layers cast no shadows of their own.
        bool handHalf = (renderLayers & 278528u) != 0;
        bool tagNineMember = (renderLayers & 8192u) != 0;
        if (!handHalf)
        {
            // Shadows come from a merged caster proxy when one can be built; otherwise the batch casts its own.
            var caster = Engine_ShadowProxy.MergedCaster(mesh, out int detune, tagNineMember);
            if (caster != null)
            {
                batch.Caster = NewMultiMesh(caster, 8);
                var casterNode = new MultiMeshInstance3D { Name = "ShadowProxy", Multimesh = batch.Caster, CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly, GIMode = GeometryInstance3D.GIModeEnum.Disabled, Layers = renderLayers };
                batch.Node.AddChild(casterNode);
                // The proxy casts the shadows, so the batch itself must not cast them as well.
                batch.Node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                Engine_ShadowProxy.MarkProxied(batch.Node.GetInstanceId(), true);
                Engine_ShadowReach.Adopt(casterNode);
            }
            else
            {
                Engine_ShadowReach.Adopt(batch.Node);
            }
        }
        else
        {
            batch.Node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
        // A new batch is lit now rather than waiting for the next generation change.
        Light(batch);
        return batch;
    }

    /// <summary>A MultiMesh with 3D transforms, the given capacity, no visible instances yet and a unit custom AABB
    /// that Cover grows later. Shared by the instanced mesh and its shadow twin.</summary>
    private static MultiMesh NewMultiMesh(Mesh mesh, int capacity) => new()
    {
        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
        InstanceCount = capacity,
        VisibleInstanceCount = 0,
        CustomAabb = new Aabb(Vector3.Zero, Vector3.One),
        Mesh = mesh
    };

    private static void Grow(Batch batch)
    {
        // Doubling: 8, 16, 32, … so growth stays rare.
        int capacity = batch.Mesh.InstanceCount * 2;
        batch.Mesh.InstanceCount = capacity;
        if (batch.Caster != null)
            batch.Caster.InstanceCount = capacity;
        // Resizing a MultiMesh discards its instance data, so every stored transform is written
        // back.
        for (int slot = 0; slot < batch.Transforms.Count; slot++)
            Write(batch, slot, batch.Transforms[slot]);
    }

    private static void Write(Batch batch, int slot, Transform3D transform)
    {
        Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.BatchSlot);
        batch.Mesh.SetInstanceTransform(slot, transform);
        if (batch.Caster != null)
        {
            Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.ShadowTwin);
            batch.Caster.SetInstanceTransform(slot, transform);
        }
    }

    /// <summary>Grows the custom AABB to cover every owner with a 0.5 m margin, and re-applies the draw range to the
    /// batch node and its shadow proxy. With <paramref name="ranges"/> false, a box that already covers returns early.</summary>
    private static void Cover(Batch batch, bool ranges = false)
    {
        var wanted = batch.Bounds.Grow(0.5f);
        bool covers = batch.Mesh.CustomAabb.Encloses(wanted);
        if (covers && !ranges)
            return;
        if (!covers)
        {
            Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.PropBounds);
            batch.Mesh.CustomAabb = wanted;
            if (batch.Caster != null)
            {
                Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.ShadowTwin);
                batch.Caster.CustomAabb = wanted;
            }
        }
        if (batch.Range != null)
        {
            // The clone keeps the captured range unextended, so repeated Cover calls do not stack
            // the extension.
            float[] stamp = (float[])batch.Range.Clone();
            // Extended by half the box diagonal so the cutoff does not clip the far corners of the batch.
            stamp[2] += wanted.Size.Length() * 0.5f;
            Engine_PropDrawRange.StampEntity(batch.Node, stamp);
        }
        AndroidEntityProps.ApplyVisibilityRange(batch.Node, batch.Mesh.Mesh);
        if (batch.Node.GetNodeOrNull<MultiMeshInstance3D>("ShadowProxy") is { } proxy)
        {
            // The proxy copies the node's final range, so shadows cut off together with the batch.
            proxy.VisibilityRangeEnd = batch.Node.VisibilityRangeEnd;
            proxy.VisibilityRangeEndMargin = batch.Node.VisibilityRangeEndMargin;
            proxy.VisibilityRangeFadeMode = batch.Node.VisibilityRangeFadeMode;
            Engine_ShadowReach.Adopt(proxy);
        }
        else
        {
            Engine_ShadowReach.Adopt(batch.Node);
        }
    }

    /// <summary>Reruns the cover step over every batch so their draw ranges follow a change.</summary>
    public void UpdateVisibilityRanges()
    {
        foreach (var batch in _batches.Values)
        {
            // A MultiMesh with no mesh has no visibility range to refit.
            if (batch.Mesh.Mesh != null)
                Cover(batch, ranges: true);
        }
    }

    private void Light(Batch batch)
    {
        var station = Engine_SkyEnvironmentNode.Current;
        // Skipped when no sky environment exists or the node has been freed.
        if (station == null || !GodotObject.IsInstanceValid(batch.Node))
            return;
        Engine_LevelBakedLighting.ApplyInstanceLighting(batch.Node, station.Lighting);
    }

    private sealed class Batch
    {
        public MultiMeshInstance3D Node;
        public MultiMesh Mesh;
        public MultiMesh Caster;
        public Aabb Bounds;
        public Aabb Local;
        /// <summary>The mesh's draw range, captured at batch creation and stamped on the node by Cover.</summary>
        public float[] Range;
        public readonly List<uint> Owners = new();
        public readonly List<Transform3D> Transforms = new();
    }
}
