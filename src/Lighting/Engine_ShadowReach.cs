using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Models;

namespace Peldelix.Lighting
{
    // FAR SHADOW REACH - a top-level sibling of the region that keeps shadow rendering cheap.
    // For each geometry instance found under its parent (or offered from outside), this pass
    // decides whether the instance's shadow is within its size-derived reach of the nearest
    // camera, and turns CastShadow off when it is not.
    //
    // Tiers by longest item axis: <0.6m 18 units, 0.6-1.5m 30 units, 1.5-3.5m 55 units,
    // 3.5-8m 95 units, >=8m always. Finite tiers multiply by the configured reach scale.
    // A caster that is already casting keeps its shadow for 8m beyond its tier.
    public partial class Engine_ShadowReach : Node
    {
        public const string NodeName = "ShadowReach";

        public static bool Enabled = true;

        // Diagnostics: withheld and considered instances in the last completed pass.
        public static int Suppressed;

        public static int Considered;

        private const float HysteresisMetres = 8f;
        private const double PassSeconds = 0.5;
        private const double RecollectSeconds = 10d;

        private readonly List<GeometryInstance3D> _instances = new();
        private readonly List<Entry> _entries = new();
        private readonly Dictionary<ulong, Entry> _known = new();

        // Instances offered from outside the region tree; taken on the next frame.
        private static readonly List<GeometryInstance3D> _offered = new();
        private static readonly HashSet<ulong> _withdrawn = new();

        // Instances excluded from the pass; their shadow stays off.
        private static readonly HashSet<ulong> _excluded = new();
        private int _cursor;
        /// <summary>
        /// Starts at the maximum so the first frame with a camera and a parent collects at once;
        /// adding delta to it still passes the threshold.
        /// </summary>
        private double _recollectSince = double.MaxValue;
        private int _suppressedThisPass;
        private readonly Vector3[] _eyes = new Vector3[2];

        private sealed class Entry
        {
            public GeometryInstance3D Node = null!;
            public ulong Id;
            public bool Measured;
            public Aabb Bounds;
            public float ItemExtent;
            /// <summary>
            /// This out-of-range value means "never applied". It differs from every result, so the
            /// first visit always writes to the node.
            /// </summary>
            public GeometryInstance3D.ShadowCastingSetting Applied = (GeometryInstance3D.ShadowCastingSetting)(-1);

            // The shadow setting the instance had when it was taken; restored while within reach.
            public GeometryInstance3D.ShadowCastingSetting Granted = GeometryInstance3D.ShadowCastingSetting.On;
        }

        // Offers an instance from outside the region tree. Ignored while the classic material mode is active.
        public static void Adopt(GeometryInstance3D instance)
        {
            // The offer list is static, so the first ShadowReach node to process takes every
            // offer.
            if (!Engine_ClassicMaterial.Active && GodotObject.IsInstanceValid(instance)) _offered.Add(instance);
        }

        public static void Release(GeometryInstance3D instance)
        {
            if (!GodotObject.IsInstanceValid(instance)) return;
            // A shadows-only instance is shown again; any other instance casts its shadow again.
            // Either way it leaves the pass.
            if (instance.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly) instance.Visible = true;
            else instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
            // The entry is dropped when the cursor next reaches it.
            _withdrawn.Add(instance.GetInstanceId());
        }

        // Turns the instance's shadow off and keeps it out of the pass.
        public static void Exclude(GeometryInstance3D instance)
        {
            if (!GodotObject.IsInstanceValid(instance)) return;
            instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            _excluded.Add(instance.GetInstanceId());
        }

        public override void _Process(double delta)
        {
            using var phase = Engine_FramePhases.Measure("shadowreach");
            var camera = Engine_Views.Primary(GetViewport()?.GetCamera3D());
            // Without a camera or a parent region nothing runs, and offered instances stay queued
            // until both exist.
            if (camera is null || GetParent() is not Node region) return;

            _recollectSince += delta;
            // The region is re-walked every 10 seconds. Instances already known are not
            // duplicated; they are only flagged for remeasuring.
            if (_recollectSince >= 10.0f)
            {
                _recollectSince = 0f;
                Collect(region);
                foreach (var instance in _instances) Take(instance);
            }

            if (_offered.Count > 0)
            {
                foreach (var offer in _offered)
                    if (GodotObject.IsInstanceValid(offer)) Take(offer);
                _offered.Clear();
            }

            if (_entries.Count == 0) return; // No shadow caster anywhere: no pass.

            // Up to two eye positions take part in the distance test.
            int eyes = 0;
            foreach (var from in Engine_Views.Cameras(camera))
                if (eyes < _eyes.Length) _eyes[eyes++] = from.GlobalPosition;
            float reachScale = ReadShadowReachScale();

            // Each entry is inspected roughly once per 0.5 seconds.
            int perFrame = Math.Max(1, (int)Math.Ceiling(_entries.Count * (double)delta / 0.5));
            for (int n = 0; n < perFrame && _entries.Count > 0; n++)
            {
                // A wrap ends the sweep: the diagnostics are published, and withdrawals of
                // instances not tracked here are forgotten.
                if (_cursor >= _entries.Count)
                {
                    _cursor = 0;
                    Suppressed = _suppressedThisPass;
                    Considered = _entries.Count;
                    _suppressedThisPass = 0;
                    _withdrawn.RemoveWhere(id => !_known.ContainsKey(id));
                }
                var entry = _entries[_cursor];
                if (!GodotObject.IsInstanceValid(entry.Node) || _withdrawn.Contains(entry.Id) ||
                    _excluded.Contains(entry.Id) || Engine_ShadowProxy.IsProxied(entry.Id))
                {
                    _known.Remove(entry.Id);
                    _withdrawn.Remove(entry.Id);
                    _excluded.Remove(entry.Id);
                    // The cursor is not advanced, because the next entry shifts into this slot.
                    // Dropping the id from _known lets a later Take add it back.
                    _entries.RemoveAt(_cursor);
                    continue;
                }
                _cursor++;

                // A failed measurement leaves the entry unmeasured and retries it on its next
                // visit. The cursor has already moved on.
                if (!entry.Measured)
                {
                    if (!TryMeasure(
                            entry.Node,
                            out entry.Bounds,
                            out entry.ItemExtent))
                        continue;
                    entry.Measured = true;
                }

                float longestAxis = entry.ItemExtent;
                float tier = CalculateShadowReach(longestAxis, reachScale);
                // With no eyes the distance stays infinite, so every caster falls outside its
                // reach unless the pass is disabled.
                float nearest = float.PositiveInfinity;
                for (int e = 0; e < eyes; e++)
                {
                    var eye = _eyes[e];
                    // Clamping the eye into the box gives the box's nearest point, so the distance
                    // is zero inside it. For example, a box spanning x 0..2 and an eye at x = 5
                    // gives 3.
                    var clamped = eye.Clamp(entry.Bounds.Position, entry.Bounds.End);
                    nearest = Mathf.Min(nearest, clamped.DistanceTo(eye));
                }

                // Shadow tiers have an eight-metre hysteresis band: a caster that is already
                // casting keeps its shadow until it is 8 m beyond its tier.
                float retain = entry.Applied != GeometryInstance3D.ShadowCastingSetting.Off &&
                               entry.Applied != unchecked((GeometryInstance3D.ShadowCastingSetting)(-1))
                    ? tier + 8.0f
                    : tier;
                // Worked case: a 1 m item at scale 1 has a 30-unit tier, and once casting it holds
                // its shadow out to 38. When disabled, every entry gets its grant back.
                bool withinReach = !Enabled || nearest <= retain;
                var receiptValue = withinReach ? entry.Granted : GeometryInstance3D.ShadowCastingSetting.Off;
                if (receiptValue == GeometryInstance3D.ShadowCastingSetting.Off) _suppressedThisPass++;
                // The comparison is with the last applied result, not the node's live setting. A
                // change made elsewhere is left alone until the result flips.
                if (entry.Applied != receiptValue)
                {
                    // For a shadows-only grant the result recorded is Off while the node stays
                    // ShadowsOnly and is hidden, so the hysteresis test still sees it as not
                    // casting.
                    var (targetValue, targetVisible) = ResolveReachApplication(entry.Granted, withinReach);
                    if (entry.Node.CastShadow != targetValue) entry.Node.CastShadow = targetValue;
                    if (targetVisible is { } grantedVisible && entry.Node.Visible != grantedVisible)
                        entry.Node.Visible = grantedVisible;
                    entry.Applied = receiptValue;
                }
            }
        }

        // Pure policy, usable without a SceneTree. Formula:
        // less than 0.6 m 18 units; 0.6-1.5 m 30 units; 1.5-3.5 m 55 units; 3.5-8 m 95 units;
        // 8 m-and-larger infinity. A non-positive scale gives infinity for every size.
        public static float CalculateShadowReach(float longest, float reachScale)
        {
            if (reachScale <= 0.0f) return float.PositiveInfinity;
            // The boundaries belong to the upper tier: exactly 0.6 gives 30, and exactly 8 gives
            // infinity. At scale 0.5 a 1 m item reaches 15.
            float reach = longest < 0.6f ? 18.0f : longest < 1.5f ? 30.0f : longest < 3.5f ? 55.0f :
                longest < 8.0f ? 95.0f : float.PositiveInfinity;
            // The finite tiers move with the tunable; infinity stays infinite.
            return reach * reachScale;
        }

        // Pure policy for the pass's grant application. A shadows-only grant keeps its setting
        // and shows or hides the instance with the reach result; any other grant carries no
        // Visible and only switches CastShadow between the grant and Off.
        public static (GeometryInstance3D.ShadowCastingSetting Value, bool? Visible)
            ResolveReachApplication(GeometryInstance3D.ShadowCastingSetting granted, bool withinReach) =>
            granted == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly
                ? (GeometryInstance3D.ShadowCastingSetting.ShadowsOnly, withinReach)
                : (withinReach ? granted : GeometryInstance3D.ShadowCastingSetting.Off, null);

        public static float ReadShadowReachScale()
        {
            try
            {
                string ignored;
                var value = Core.Engine_PeldelixConfig.Float(Core.Engine_PeldelixConfig.Read(out ignored),
                    "sun_shadow_reach_scale", 1.0f);
                // Because of the clamp, the pass never sees a non-positive scale.
                return Mathf.Clamp(value, 0.1f, 5.0f);
            }
            catch (Exception)
            {
                // Any failure reading the setting falls back to the unscaled tiers.
                return 1.0f;
            }
        }

        private static bool TryMeasure(GeometryInstance3D node, out Aabb worldBounds, out float longestItemAxis)
        {
            if (node is MultiMeshInstance3D multimesh)
            {
                if (multimesh.Multimesh?.Mesh is not { } source)
                {
                    worldBounds = default;
                    longestItemAxis = 0.0f;
                    return false;
                }
                var local = multimesh.Multimesh.CustomAabb.Size != Vector3.Zero
                    ? multimesh.Multimesh.CustomAabb
                    : multimesh.Multimesh.GetAabb();
                // The world bounds span the whole multimesh, but the item size comes from one
                // source mesh and ignores the node's scale.
                worldBounds = multimesh.GlobalTransform * local;
                var sourceSize = source.GetAabb().Size;
                longestItemAxis = Mathf.Max(sourceSize.X, Mathf.Max(sourceSize.Y, sourceSize.Z));
                return true;
            }
            if (node is MeshInstance3D mesh)
            {
                if (mesh.Mesh is not { } meshData)
                {
                    worldBounds = default;
                    longestItemAxis = 0.0f;
                    return false;
                }
                var meshLocal = meshData.GetAabb();
                var local = mesh.CustomAabb.Size != Vector3.Zero ? mesh.CustomAabb : meshLocal;
                worldBounds = mesh.GlobalTransform * local;
                // For example, a 1×2×0.5 mesh at scale 2 measures 4 on its longest axis and lands
                // in the 95-unit tier.
                var sourceSize = meshLocal.Size * mesh.GlobalTransform.Basis.Scale.Abs();
                longestItemAxis = Mathf.Max(sourceSize.X, Mathf.Max(sourceSize.Y, sourceSize.Z));
                return true;
            }
            // A bare GeometryInstance3D has no mesh resource to measure: the custom AABB is
            // the only bounds it declares.
            var declared = node.CustomAabb;
            if (declared.Size == Vector3.Zero)
            {
                worldBounds = default;
                longestItemAxis = 0.0f;
                return false;
            }
            worldBounds = node.GlobalTransform * declared;
            var size = worldBounds.Size;
            // Measured in world space, so a rotated box's enclosing bounds can exceed its declared
            // size.
            longestItemAxis = Mathf.Max(size.X, Mathf.Max(size.Y, size.Z));
            return true;
        }

        private void Take(GeometryInstance3D instance)
        {
            if (!GodotObject.IsInstanceValid(instance)) return;
            ulong id = instance.GetInstanceId();

            if (_known.TryGetValue(id, out var existing))
            {
                _withdrawn.Remove(id);
                // Re-taking an instance also cancels a pending withdrawal.
                existing.Measured = false; // Scales can change at the same transform.
                return;
            }

            var granted = instance.CastShadow;
            // The setting is captured once, as the grant. An instance that is Off when taken is
            // never tracked, and that includes excluded ones.
            if (granted == GeometryInstance3D.ShadowCastingSetting.Off) return;
            if (Engine_ShadowProxy.IsProxied(id)) return;
            _withdrawn.Remove(id);

            var entry = new Entry { Node = instance, Id = id, Granted = granted };
            _known[id] = entry;
            _entries.Add(entry);
        }

        private void Collect(Node region)
        {
            _instances.Clear();
            Walk(region);
        }

        private void Walk(Node node)
        {
            int children = node.GetChildCount();
            for (int i = 0; i < children; i++)
            {
                var child = node.GetChild(i);
                // Nothing under a skeleton is collected.
                if (child is Skeleton3D) continue; // Skeletons and their subtrees are skipped.
                if (child is GeometryInstance3D instance) _instances.Add(instance);
                Walk(child);
            }
        }
    }
}
