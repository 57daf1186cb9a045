/*
 * Gives each shadow-casting MultiMesh prop batch a shadows-only twin child whose mesh is a merged
 * caster, and copies the batch's instance transforms into it. While twins are enabled, the batch
 * stops casting and the twin casts; Enabled flips this handoff back for every live pair. The
 * twin's transforms come from the record set by RecordBuilt when one matches the instance count,
 * and otherwise from the batch's own buffer. Later edits made through SetInstanceTransform update
 * the batch and the record. The twin is updated either immediately or via a queue that
 * FlushDeferred drains at half rate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.AndroidRuntime;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>Shadow-only twins for prop batches: a merged caster mesh mirrors each donor's transforms.</summary>
public static class Engine_PropShadow
{
    public const string NodeName = "ShadowProxy";

    /// <summary>
    /// Weak keys, so these entries do not keep batch meshes alive.
    /// </summary>
    private static readonly ConditionalWeakTable<MultiMesh, MultiMesh> Twins = new();
    /// <summary>
    /// Holds strong node references until Forget runs, or until the Enabled setter finds a node
    /// freed.
    /// </summary>
    private static readonly List<(MultiMeshInstance3D Batch, MultiMeshInstance3D Twin)> Pairs = [];
    private static bool _enabled = true;
    /// <summary>
    /// The per-batch record that SetInstanceTransform compares against and updates.
    /// </summary>
    private static readonly ConditionalWeakTable<MultiMesh, Transform3D[]> Stated = new();
    /// <summary>
    /// Twins made by ClassicTwin, whose edits are never deferred. Marked only signals presence.
    /// </summary>
    private static readonly ConditionalWeakTable<MultiMesh, object> Immediate = new();
    private static readonly object Marked = new();
    /// <summary>
    /// A set, so repeated edits to one slot before a flush collapse into one entry. The flush reads
    /// the latest value from Stated.
    /// </summary>
    private static readonly HashSet<(MultiMesh Batch, int Index)> Deferred = new();
    public static int Batches;
    public static int SurfacesMerged;

    /// <summary>
    /// Master switch. Off turns casting back on for every donor and hides twins.
    /// </summary>
    public static bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            // Iterates backwards so that RemoveAt does not skip entries.
            for (int i = Pairs.Count - 1; i >= 0; i--)
            {
                var (batch, twin) = Pairs[i];
                if (!GodotObject.IsInstanceValid(batch) || !GodotObject.IsInstanceValid(twin))
                { Pairs.RemoveAt(i); continue; }
                Hand(batch, twin, value);
            }
        }
    }

    /// <summary>Drop every tracked donor/twin pair.</summary>
    public static void Forget()
    {
        // Only the node pairs are dropped. Twins stay in the tree in their current casting state,
        // and the weak tables and queue are kept.
        Pairs.Clear();
    }

    public static void RecordBuilt(MultiMesh batch, Transform3D[] transforms) =>
        Stated.AddOrUpdate(batch, transforms);

    public static bool HasRecord(MultiMesh batch) => Stated.TryGetValue(batch, out _);

    public static Transform3D[]? StatedTransforms(MultiMesh batch)
    {
        // Null when the record no longer matches the instance count, for example after a resize.
        if (!Stated.TryGetValue(batch, out var t) || t.Length != batch.InstanceCount)
            return null;
        return t;
    }

    public static void Attach(MultiMeshInstance3D batch, ArrayMesh mesh)
    {
        if (batch.CastShadow == GeometryInstance3D.ShadowCastingSetting.Off) return;
        var donor = batch.Multimesh;
        // The HasNode check keeps a batch from getting a second twin.
        if (donor is null || batch.HasNode(NodeName)) return;

        var caster = Entities.Engine_ShadowProxy.MergedCaster(mesh, out int kept, false);
        if (caster is null) return;

        int count = donor.InstanceCount;
        float[] buffer;
        var stated = StatedTransforms(donor);
        if (stated is not null)
        {
            buffer = new float[count * 12];
            for (int i = 0; i < count; i++) WriteSlot(buffer, i * 12, stated[i]);
        }
        else
        {
            float[] donorData = count > 0 ? Engine_ServerSyncs.Buffer(donor) : [];
            // The per-instance stride is inferred from the buffer length. With per-instance color
            // it is 16, for example, and only the first 12 floats of each slot are the transform.
            int slot = count > 0 ? donorData.Length / count : 0;
            if (slot < 12) return;
            buffer = new float[count * 12];
            for (int i = 0; i < count; i++)
                Array.Copy(donorData, i * slot, buffer, i * 12, 12);
        }

        // The twin has no color or custom data, so its buffer is exactly count × 12 floats. Buffer
        // is assigned after InstanceCount has sized it.
        var twinData = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            InstanceCount = count,
            CustomAabb = donor.CustomAabb,
            Mesh = caster,
        };
        twinData.Buffer = buffer;

        // Copies layers and visibility range, so the twin culls and fades like its donor.
        var twin = new MultiMeshInstance3D
        {
            Name = NodeName,
            Multimesh = twinData,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            Layers = batch.Layers,
            VisibilityRangeEnd = batch.VisibilityRangeEnd,
            VisibilityRangeEndMargin = batch.VisibilityRangeEndMargin,
            VisibilityRangeFadeMode = batch.VisibilityRangeFadeMode,
        };
        batch.AddChild(twin);
        AndroidShadowTwinDither.Register(twin);
        Engine_PropFade.Copy(batch, twin);
        Twins.AddOrUpdate(donor, twinData);
        Pairs.Add((batch, twin));
        Batches++;
        SurfacesMerged += kept;
        // With twins disabled, the twin still exists but stays hidden and does not cast.
        Hand(batch, twin, _enabled);
    }

    private static void Hand(MultiMeshInstance3D batch, MultiMeshInstance3D twin, bool toTwin)
    {
        // Tell the proxy registry which of the two nodes is now proxied.
        Entities.Engine_ShadowProxy.MarkProxied(batch.GetInstanceId(), toTwin);
        Entities.Engine_ShadowProxy.MarkProxied(twin.GetInstanceId(), !toTwin);
        // Exactly one of the two nodes casts at any time.
        batch.CastShadow = toTwin
            ? GeometryInstance3D.ShadowCastingSetting.Off
            : GeometryInstance3D.ShadowCastingSetting.On;
        twin.CastShadow = toTwin
            ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly
            : GeometryInstance3D.ShadowCastingSetting.Off;
        twin.Visible = toTwin;
        Engine_ShadowReach.Adopt(toTwin ? twin : batch);
    }

    /// <summary>Mirror one transform edit onto the twin.</summary>
    public static void SetInstanceTransform(MultiMesh batch, int instance, Transform3D transform)
    {
        Transform3D[]? stated = Stated.TryGetValue(batch, out var s)
            && instance >= 0 && instance < s.Length ? s : null;
        // An approximately equal edit is skipped entirely, including the twin update and
        // BatchChanged.
        if (stated is not null && stated[instance].IsEqualApprox(transform)) return;
        batch.SetInstanceTransform(instance, transform);
        if (stated is not null) stated[instance] = transform;
        Engine_ClassicCasters.BatchChanged(batch);
        if (Twins.TryGetValue(batch, out var twin) && instance < twin.InstanceCount)
        {
            // The twin is written now when there is no record to flush from, at half rate, or for
            // twins from ClassicTwin. Otherwise the slot is queued.
            if (stated is null || Engine_GuestFrame.HalfRate
                || Immediate.TryGetValue(twin, out _))
            {
                Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.ShadowTwin);
                twin.SetInstanceTransform(instance, transform);
                Deferred.Remove((batch, instance));
            }
            else Deferred.Add((batch, instance));
        }
    }

    public static MultiMesh? ClassicTwin(MultiMesh batch, ArrayMesh caster)
    {
        // A twin is reused only if it already uses this caster mesh. A new twin replaces any
        // earlier twin for the batch in Twins.
        if (Twins.TryGetValue(batch, out var existing)
            && ReferenceEquals(existing.Mesh, caster)) return existing;
        var stated = StatedTransforms(batch);
        if (stated is null) return null;
        var buffer = new float[stated.Length * 12];
        for (int i = 0; i < stated.Length; i++) WriteSlot(buffer, i * 12, stated[i]);
        var twin = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            InstanceCount = stated.Length,
            CustomAabb = batch.CustomAabb,
            Mesh = caster,
        };
        twin.Buffer = buffer;
        Twins.AddOrUpdate(batch, twin);
        Immediate.AddOrUpdate(twin, Marked);
        return twin;
    }

    /// <summary>At half rate, copy every queued transform onto its twin.</summary>
    public static void FlushDeferred()
    {
        // Outside half rate, the queue is kept for a later half-rate frame.
        if (Deferred.Count == 0 || !Engine_GuestFrame.HalfRate) return;
        // On device loss, queued writes are dropped rather than applied.
        if (Engine_RdHealth.IsDeviceLost)
        { Engine_RdHealth.NoteSuppressed(); Deferred.Clear(); return; }
        foreach ((MultiMesh batch, int index) in Deferred)
            if (Twins.TryGetValue(batch, out var twin) && index < twin.InstanceCount
                && Stated.TryGetValue(batch, out var stated) && index < stated.Length)
            {
                Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.ShadowTwin);
                twin.SetInstanceTransform(index, stated[index]);
            }
        Deferred.Clear();
    }

    /// <summary>Copy the donor's bounds onto its twin.</summary>
    public static void CoverBounds(MultiMesh batch)
    {
        if (!Twins.TryGetValue(batch, out var twin)) return;
        Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.ShadowTwin);
        twin.CustomAabb = batch.CustomAabb;
    }

    /// <summary>Row-major 3x4 identical to <see cref="MultiMesh.Buffer"/>'s documented layout.</summary>
    public static void WriteSlot(float[] buffer, int at, Transform3D t)
    {
        // Row i holds component i of each basis column and then the origin. For example, identity
        // with origin (1,2,3) gives 1,0,0,1, 0,1,0,2, 0,0,1,3.
        buffer[at] = t.Basis.Column0.X; buffer[at + 1] = t.Basis.Column1.X;
        buffer[at + 2] = t.Basis.Column2.X; buffer[at + 3] = t.Origin.X;
        buffer[at + 4] = t.Basis.Column0.Y; buffer[at + 5] = t.Basis.Column1.Y;
        buffer[at + 6] = t.Basis.Column2.Y; buffer[at + 7] = t.Origin.Y;
        buffer[at + 8] = t.Basis.Column0.Z; buffer[at + 9] = t.Basis.Column1.Z;
        buffer[at + 10] = t.Basis.Column2.Z; buffer[at + 11] = t.Origin.Z;
    }
}
