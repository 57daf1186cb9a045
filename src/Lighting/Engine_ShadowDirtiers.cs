/*
 * Finds which shadow-casting geometry changes its position or bounds from one frame to the next
 * over a fixed sampling window. Start adds one sampler node under the given root and records it in
 * static state, which Report later reads. On each _Process the sampler walks the whole scene tree
 * and compares each caster's transform and bounds with the previous frame's snapshot. It adds any
 * change to that node's counters. When the frame budget runs out, it turns the counters into a
 * summary dictionary, stores it for Report and frees itself.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Core;

namespace Peldelix.Lighting
{
    /// <summary>
    /// Samples the global transform and bounds of every visible shadow-casting
    /// geometry node over a number of frames and counts, per node, how often it
    /// moved on guest frames and on host frames. Frames on which
    /// Engine_GuestFrame.Changed are guest frames; any other frame is a host
    /// frame. Each mover is attributed to the nearest enclosing node whose type
    /// lives in the program's own namespace.
    /// </summary>
    public sealed partial class Engine_ShadowDirtiers : Node
    {
        /// <summary>
        /// _running and _lastReport are static, so only one sampling run is tracked at a time, and
        /// the latest report outlives the node that produced it.
        /// </summary>
        private static Engine_ShadowDirtiers _running;
        private static Dictionary<string, object> _lastReport;

        public static void Start(Node root, int frames)
        {
            if (_running != null && GodotObject.IsInstanceValid(_running))
            {
                // A run already in progress is discarded before the new one starts.
                _running.QueueFree();
            }
            // The highest process priority makes Godot run this node's _Process after nodes with
            // lower priority on the same frame, so the snapshot sees the movement those nodes made
            // during that frame.
            var sampler = new Engine_ShadowDirtiers
            {
                Name = "ShadowDirtiers",
                _framesLeft = frames,
                ProcessPriority = int.MaxValue,
            };
            root.AddChild(sampler);
            _running = sampler;
            _lastReport = new Dictionary<string, object>
            {
                ["sampling"] = true,
                ["framesLeft"] = frames,
            };
        }

        public static Dictionary<string, object> Report()
        {
            return _lastReport ?? new Dictionary<string, object>
            {
                ["sampling"] = false,
                ["note"] = "no sample taken",
            };
        }

        public Engine_ShadowDirtiers() { }

        private int _framesLeft;
        private int _hostFrames;
        private int _guestFrames;

        /// <summary>
        /// Keyed by instance id, this holds only the last frame's snapshot, while _seen keeps one
        /// counter record per node that has changed at least once.
        /// </summary>
        private readonly Dictionary<ulong, (Transform3D Xf, Aabb Box)> _previous =
            new Dictionary<ulong, (Transform3D, Aabb)>();

        private readonly Dictionary<ulong, Seen> _seen = new Dictionary<ulong, Seen>();

        private sealed class Seen
        {
            public string Name = string.Empty;
            public string Owner = string.Empty;
            public int HostFrames;
            public int GuestFrames;
        }

        public override void _Process(double delta)
        {
            var guest = Engine_GuestFrame.Changed;
            if (guest) _guestFrames++;
            else _hostFrames++;

            var now = new Dictionary<ulong, (Transform3D Xf, Aabb Box)>();
            Visit(GetTree().Root, "(root)", guest, now);

            // Replacing the snapshot drops nodes that vanished or stopped casting, so a node that
            // comes back is compared again only from its second frame on.
            _previous.Clear();
            foreach (var entry in now)
                _previous[entry.Key] = entry.Value;

            // The decrement comes before the test, so frames of 3 samples three frames, and frames
            // of 0 or less still samples one frame before reporting.
            if (--_framesLeft > 0)
            {
                _lastReport = new Dictionary<string, object>
                {
                    ["sampling"] = true,
                    ["framesLeft"] = _framesLeft,
                };
                return;
            }

            var worst = new List<Dictionary<string, object>>();
            // Only nodes with at least one host-frame change are listed, at most 60, with the most
            // host frames first.
            foreach (var seen in _seen.Values
                .Where(s => s.HostFrames > 0)
                .OrderByDescending(s => s.HostFrames)
                .Take(60))
            {
                worst.Add(new Dictionary<string, object>
                {
                    ["name"] = seen.Name,
                    ["owner"] = seen.Owner,
                    ["hostFrames"] = seen.HostFrames,
                    ["guestFrames"] = seen.GuestFrames,
                });
            }
            // byOwner counts distinct moving nodes per owner, not frames.
            var byOwner = new Dictionary<string, int>();
            foreach (var seen in _seen.Values.Where(s => s.HostFrames > 0))
                byOwner[seen.Owner] = byOwner.GetValueOrDefault(seen.Owner) + 1;

            // When the list hits the cap of 60, the total is recounted, so with 75 host-frame
            // movers, worst holds 60 and castersMovedOnHostFrames reports 75.
            _lastReport = new Dictionary<string, object>
            {
                ["sampling"] = false,
                ["hostFrames"] = _hostFrames,
                ["guestFrames"] = _guestFrames,
                ["castersMovedOnHostFrames"] = worst.Count == 60
                    ? _seen.Values.Count(s => s.HostFrames > 0)
                    : worst.Count,
                ["byOwner"] = byOwner,
                ["worst"] = worst,
            };

            _running = null;
            QueueFree();
        }

        private void Visit(Node node, string owner, bool guest,
            Dictionary<ulong, (Transform3D Xf, Aabb Box)> now)
        {
            // A node whose type namespace starts with Peldelix becomes the owner for itself and
            // its subtree until a deeper such node replaces it. With no such node above, the owner
            // stays "(root)".
            var ns = node.GetType().Namespace;
            if (ns != null && ns.StartsWith("Peldelix", StringComparison.Ordinal))
                owner = node.GetType().Name;

            if (node is GeometryInstance3D geom
                && geom.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off
                && geom.IsVisibleInTree())
            {
                var id = geom.GetInstanceId();
                // For a MultiMeshInstance3D with a MultiMesh assigned, the MultiMesh's custom
                // bounds are compared instead of GetAabb.
                var box = geom is MultiMeshInstance3D mmi && mmi.Multimesh is { } mm
                    ? mm.CustomAabb
                    : geom.GetAabb();
                var state = (geom.GlobalTransform, box);
                now[id] = state;

                // A change counts only when the node was also recorded on the previous frame, so
                // the first frame a caster is seen never counts.
                if (_previous.TryGetValue(id, out var before)
                    && (before.Xf != state.Item1 || before.Box != state.Item2))
                {
                    // Name and owner are captured at the first change and never updated
                    // afterwards.
                    if (!_seen.TryGetValue(id, out var seen))
                    {
                        seen = new Seen
                        {
                            Name = $"{geom.GetClass()} {geom.Name}",
                            Owner = owner,
                        };
                        _seen[id] = seen;
                    }
                    if (guest) seen.GuestFrames++;
                    else seen.HostFrames++;
                }
            }

            // Children are visited whether or not this node qualified, and they carry the current
            // owner down.
            foreach (var child in node.GetChildren())
                Visit(child, owner, guest, now);
        }
    }
}
