using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peldelix.Core;
using Godot;
using Environment = System.Environment;

namespace Peldelix.Entities
{
    /// <summary>
    /// Per-body bone state for bodies that share one live skeleton.
    ///
    /// A body that needs its own bone state gets a mirror
    /// Skeleton3D: a copy of the live bone setup placed under the
    /// body's proxy. The proxy follows the body's placement, and
    /// the live bone pose is written into the mirror either on
    /// every render pass (a body declared every frame) or once per
    /// guest frame.
    ///
    /// A body may also be followed without a mirror: its proxy is
    /// still placed with the body and shown or hidden with it, but
    /// no bone state is written for it here.
    /// </summary>
    public static class Engine_ShadowSkeletons
    {
        sealed class Entry
        {
            public required Skeleton3D Shadow;
            public required MeshInstance3D Body;
            public required MeshInstance3D Proxy;
            public bool EveryFrame;

            // the proxy must follow the body before its bones are first
            // read; a placement that could not land yet is retried at
            // the end of the walk.
            public bool PlacePending;

            // the last visibility written to the proxy, so it is only
            // written when the body's visibility changes.
            public bool? LastVisible;
        }

        public const string NodeName = "ShadowBones";

        /// <summary>
        /// One Entry object is shared by reference between both maps. ByBody holds every entry;
        /// ByLive holds only entries that carry a mirror.
        /// </summary>
        static readonly Dictionary<Skeleton3D, Entry> ByLive = [];
        static readonly Dictionary<MeshInstance3D, Entry> ByBody = [];

        // each write is a full bone copy: a body refreshed on every
        // render pass turns that into a cost on every pass. Unless
        // switched off, bodies not declared every frame follow the
        // guest frame instead.
        static readonly bool GuestRate =
            Environment.GetEnvironmentVariable("PELDELIX_SHADOW_GUEST_RATE") != "0";

        /// <summary>
        /// When false, bodies declared every frame follow the guest frame as well, as long as the
        /// guest rate is on.
        /// </summary>
        public static bool PrincipalEveryFrame = true;

        /// <summary>
        /// Active counts mirrors only, while Following counts every registered body, mirrored or
        /// not.
        /// </summary>
        public static int Active => ByLive.Count;
        public static int Following => ByBody.Count;

        public static long GuestFrameWrites;
        public static long EveryFrameWrites;
        public static long GuestFramePlacements;
        public static long EveryFramePlacements;
        public static long CaughtUpPlacements;
        public static long EveryFrameMisses;

        static bool DueNow(Entry entry)
        {
            return (entry.EveryFrame && PrincipalEveryFrame) ||
                   !GuestRate ||
                   Engine_GuestFrame.HalfRate;
        }

        /// <summary>
        /// The shadow node a body's mirror lives in, created on
        /// first declaration. Declaring the same pair again
        /// returns the same node: a creation retried by the
        /// referencing code must reach one bone state, not two.
        /// The node is added under the proxy.
        /// </summary>
        public static Skeleton3D Ensure(
            MeshInstance3D body, MeshInstance3D proxy, Skeleton3D live)
        {
            // A mirror that is no longer a valid instance fails this check, and a fresh one is
            // built below. Forget then skips freeing the invalid node.
            if (ByLive.TryGetValue(live, out var atLive) &&
                atLive.Shadow != null &&
                GodotObject.IsInstanceValid(atLive.Shadow) &&
                atLive.Proxy == proxy)
            {
                // re-declaring the same pair re-anchors the proxy to
                // the body.
                atLive.PlacePending = true;
                Place(atLive);
                return atLive.Shadow;
            }

            // the previous mirror of this body has to come down before
            // the new pair is set up. A body declared every frame
            // keeps its declared mode across the switch.
            bool carriedEvery =
                ByBody.TryGetValue(body, out var atBody) && atBody.EveryFrame;
            // Read before Forget, since Forget removes the body's entry and with it the declared
            // mode.
            Forget(body);

            // a copy of the live skeleton's bones, rests and current pose
            var shadow = new Skeleton3D
            {
                Name = NodeName,
                ModifierCallbackModeProcess =
                    Skeleton3D.ModifierCallbackModeProcessEnum.Manual,
            };

            int bones = live.GetBoneCount();
            // All bones are added before any parent is set, so every parent index already names an
            // existing bone when the second loop links it.
            for (int bone = 0; bone < bones; bone++)
                shadow.AddBone(live.GetBoneName(bone));
            for (int bone = 0; bone < bones; bone++)
            {
                int parent = live.GetBoneParent(bone);
                // A parent of -1 marks a root bone, which is left unparented.
                if (parent >= 0)
                    shadow.SetBoneParent(bone, parent);
                shadow.SetBoneRest(bone, live.GetBoneRest(bone));
                shadow.SetBonePose(bone, live.GetBonePose(bone));
            }
            shadow.MotionScale = live.MotionScale;

            // The mirror sits under the proxy, so it moves with every placement of the proxy.
            proxy.AddChild(shadow);

            var entryNew = new Entry
            {
                Shadow = shadow,
                Body = body,
                Proxy = proxy,
                EveryFrame = carriedEvery,
                PlacePending = true,
            };
            ByLive[live] = entryNew;
            ByBody[body] = entryNew;
            return shadow;
        }

        /// <summary>
        /// Registers a body whose own skeleton has no
        /// declared mirror. The entry carries no node, so WriteNow
        /// never writes one. Any entry created before for the same
        /// body has its mirror freed.
        /// </summary>
        public static void Follow(MeshInstance3D body, MeshInstance3D proxy, bool everyFrame)
        {
            if (ByBody.TryGetValue(body, out var atBody) &&
                atBody.Shadow == null &&
                atBody.Proxy == proxy)
            {
                // Same pair with no mirror: only the mode changes, and pending placement and the
                // last written visibility are kept.
                atBody.EveryFrame = everyFrame;
                return;
            }

            Forget(body);
            ByBody[body] = new Entry
            {
                Shadow = null,
                Body = body,
                Proxy = proxy,
                EveryFrame = everyFrame,
                PlacePending = true,
            };
        }

        /// <summary>
        /// Switches a registered body to or from every frame mode.
        /// </summary>
        public static void SetFollowerEveryFrame(MeshInstance3D body, bool everyFrame)
        {
            if (ByBody.TryGetValue(body, out var entry))
                entry.EveryFrame = everyFrame;
        }

        /// <summary>
        /// A body the guest declared every frame after its
        /// shadow already exists is switched over in place; a
        /// declaration for a skeleton with no shadow is counted
        /// as a miss.
        /// </summary>
        public static void SetEveryFrame(Skeleton3D live, bool everyFrame)
        {
            if (ByLive.TryGetValue(live, out var entry))
                entry.EveryFrame = everyFrame;
            else if (everyFrame)
                EveryFrameMisses++;
        }

        /// <summary>
        /// Whether this body's bone state should be written this
        /// pass, and its mirror when it should. A body with no mirror
        /// is not written here.
        /// </summary>
        public static bool WriteNow(Skeleton3D live, out Skeleton3D? shadow)
        {
            if (!ByLive.TryGetValue(live, out var entry) || entry.Shadow == null ||
                !GodotObject.IsInstanceValid(entry.Shadow))
            {
                shadow = null;
                return false;
            }

            shadow = entry.Shadow;
            // every-frame bodies, or every body when the guest rate is
            // off, write the mirror on every render pass; the rest once
            // per guest frame.
            if (entry.EveryFrame && PrincipalEveryFrame || !GuestRate)
            {
                // These counters count writes granted to the caller, not writes it performed.
                EveryFrameWrites++;
                return true;
            }
            if (Engine_GuestFrame.HalfRate)
            {
                GuestFrameWrites++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// After the body moved: the proxy is placed where the
        /// body is, keeping it aligned with the bone writes.
        /// </summary>
        public static void Placed(MeshInstance3D body)
        {
            if (!ByBody.TryGetValue(body, out var entry)) return;
            Place(entry);
            // Counted by mode even when Place only marked the placement pending.
            if (entry.EveryFrame && PrincipalEveryFrame || !GuestRate)
                EveryFramePlacements++;
            else
                GuestFramePlacements++;
        }

        static void Place(Entry entry)
        {
            // setting a node's global transform outside the tree is an
            // error, so a body or proxy not yet in the tree waits for a
            // later placement.
            if (!entry.Body.IsInsideTree() || !entry.Proxy.IsInsideTree())
            {
                entry.PlacePending = true;
                return;
            }
            // The proxy takes the body's whole global transform, including scale.
            entry.Proxy.GlobalTransform = entry.Body.GlobalTransform;
            entry.PlacePending = false;
        }

        /// <summary>
        /// Drops a body's entries and frees its mirror, if any.
        /// </summary>
        public static void Forget(MeshInstance3D body)
        {
            if (!ByBody.Remove(body, out var entry)) return;

            Skeleton3D? live = null;
            // ByLive is keyed by live skeleton, so the body's entry is found by reference in a
            // linear walk. Ensure stores each entry under one live key only, so the first match is
            // the only one.
            foreach (var (liveKey, found) in ByLive)
            {
                if (found == entry)
                {
                    live = liveKey;
                    break;
                }
            }
            if (live != null) ByLive.Remove(live);

            // null for a following entry, which has no mirror
            if (entry.Shadow != null && GodotObject.IsInstanceValid(entry.Shadow))
                entry.Shadow.QueueFree();
        }

        /// <summary>
        /// At the end of the walk: placements that could not land
        /// earlier are caught up, and each proxy's visibility is
        /// matched to its body's, written only when it changes.
        /// </summary>
        public static void EndWalk()
        {
            if (ByBody.Count == 0) return;

            foreach (var entry in ByBody.Values)
            {
                // Entries with a freed body or proxy are skipped but stay registered until Forget,
                // so they still appear in Active and Following.
                if (!GodotObject.IsInstanceValid(entry.Body) ||
                    !GodotObject.IsInstanceValid(entry.Proxy))
                    continue;

                if (entry.PlacePending)
                {
                    Place(entry);
                    // Counted per attempt, including attempts that stay pending because a node is
                    // still outside the tree.
                    CaughtUpPlacements++;
                }

                // IsVisibleInTree also counts hidden ancestors, so hiding a parent of the body
                // hides the proxy.
                bool visible = entry.Body.IsVisibleInTree();
                // LastVisible starts null, so the first end of walk after registration always
                // writes the proxy's visibility.
                if (entry.LastVisible != visible)
                {
                    entry.LastVisible = visible;
                    entry.Proxy.Visible = visible;
                }
            }
        }

        public static Dictionary<string, object> Report()
        {
            int every = 0;
            // Counts the declared flag for mirrored and following bodies alike, whatever
            // PrincipalEveryFrame is.
            foreach (var entry in ByBody.Values)
                if (entry.EveryFrame) every++;
            return new Dictionary<string, object>
            {
                ["active"] = Active,
                ["following"] = Following,
                ["everyFrameRigs"] = every,
                ["everyFrameMisses"] = EveryFrameMisses,
                ["guestFrameWrites"] = GuestFrameWrites,
                ["everyFrameWrites"] = EveryFrameWrites,
                ["guestFramePlacements"] = GuestFramePlacements,
                ["everyFramePlacements"] = EveryFramePlacements,
                ["caughtUpPlacements"] = CaughtUpPlacements,
                ["guestRate"] = GuestRate,
                ["principalEveryFrame"] = PrincipalEveryFrame,
            };
        }
    }
}
