/*
 * Keeps corpse nodes on screen after their entity is gone, then fades and frees them. Adopt fixes
 * an opaque look and adds a record to a list. Step then runs each frame in three passes: it ages
 * records and drops any whose node is gone, marks corpses to fade once they outlive the policy
 * lifetime or exceed its count limit, and finally fades the marked ones over two seconds before
 * freeing them. A corpse with a shatter solver drives its skeleton from the solver until the
 * solver settles, then hands the pose to the shadow skeletons like a corpse without one.
 */
using System;
using System.Collections.Generic;

using Godot;

using Peldelix.AndroidRuntime;
using Peldelix.Host;
using Peldelix.Physics;

namespace Peldelix.Entities;

/// <summary>Render-thread owner for bounded retained corpses, their optional shatter ownership, and cleanup.</summary>
public sealed class Engine_CorpseManager
{
    /// <summary>
    /// Indices match the list, so the summaries built from it can be read back as list positions.
    /// </summary>
    private readonly List<RetainedCorpse> _corpses = new();
    /// <summary>
    /// Reused across frames and only ever grown, so eviction allocates only when the corpse count
    /// passes its previous high.
    /// </summary>
    private Engine_CorpsePolicy.CorpseSlotSummary[] _summaryScratch = Array.Empty<Engine_CorpsePolicy.CorpseSlotSummary>();

    /// <summary>The exact number of currently tracked retained corpse owners.</summary>
    public int Count => _corpses.Count;

    /// <summary>
    ///     Adopts a detached node and shows it with its held look at full alpha. With a shatter solver its skeleton
    ///     keeps simulating; without one its current pose is placed at once.
    /// </summary>
    public void Adopt(MeshInstance3D node, Engine_EntitySkeleton? rig, Engine_DisarticulatedRig? shatter, HostBridge.EntityAppearance heldLook, float initialAge)
    {
        if (!GodotObject.IsInstanceValid(node))
        {
            return;
        }
        HostBridge.EntityAppearance visualOnly = heldLook.VisualOnly;
        Vector4 tint = visualOnly.TintLanes;
        // An all-zero or non-finite tint would hide the mesh, so white is used instead.
        if (!tint.IsFinite() || tint is { X: 0f, Y: 0f, Z: 0f, W: 0f })
        {
            tint = Vector4.One;
        }
        float scale = float.IsFinite(visualOnly.Scale) && visualOnly.Scale > 0.05f ? visualOnly.Scale : 1f;
        // Alpha 1 is the base that the fade in Step scales down from.
        HostBridge.EntityAppearance retainedLook = visualOnly with { Alpha = 1f, CameraAlpha = 1f, Scale = scale, TintLanes = tint, Flags = visualOnly.Flags | 1u};
        Engine_EntityAppearance.Apply(node, in retainedLook, principal: false);
        node.Visible = true;
        // With no solver the pose will not change, so per-frame skeleton updates stop.
        if (shatter is null && rig != null && GodotObject.IsInstanceValid(rig.Node))
        {
            Engine_ShadowSkeletons.SetEveryFrame(rig.Node, false);
            Engine_ShadowSkeletons.Placed(node);
        }
        _corpses.Add(new RetainedCorpse { Node = node, Rig = rig, Shatter = shatter, HeldLook = retainedLook, Age = Math.Max(0f, initialAge)});
    }

    /// <summary>
    ///     Steps shatter work, eviction, timed fading, and cleanup. Off-frustum corpse bone work is not suppressed:
    ///     the camera may rotate toward a corpse later, so skeleton validity is preserved.
    /// </summary>
    public void Step(float dt, Vector3 cameraPos, Engine_DisarticulatedRig.TrySampleGroundContact sampleGround)
    {
        if (_corpses.Count == 0)
        {
            return;
        }
        // Non-finite or non-positive dt counts as zero time, and long frames are capped at 0.1 s
        // so a stall cannot age or fade corpses all at once.
        float frameDt = float.IsFinite(dt) && dt > 0f ? Math.Clamp(dt, 0f, 0.1f) : 0f;
        float lifetime = Engine_CorpsePolicy.LifetimeSeconds;
        int maxCount = Engine_CorpsePolicy.EffectiveMaxCount;
        int liveCount = 0;

        // Runs backwards so RemoveAt does not shift entries not yet visited.
        for(int index = _corpses.Count - 1; index >= 0; index--)
        {
            RetainedCorpse corpse = _corpses[index];
            if (!GodotObject.IsInstanceValid(corpse.Node))
            {
                // The node is already freed, so only the bookkeeping is released.
                ReleaseCorpse(corpse, queueFreeNode: false);
                _corpses.RemoveAt(index);
                continue;
            }
            corpse.Age += frameDt;
            if (corpse.Shatter is { } shatter)
            {
                if (corpse.Rig is { } rig && GodotObject.IsInstanceValid(rig.Node))
                {
                    shatter.Step(frameDt, corpse.Node.GlobalTransform, sampleGround, ReadOnlySpan<Vector3>.Empty, 0);
                    rig.ApplyModelSpacePoses(shatter.ModelPoses);
                    // The solver is dropped once every part sleeps or after 10 s of simulation,
                    // whichever comes first, and the last pose stays placed.
                    if (shatter.AllAsleep || shatter.Elapsed >= 10f)
                    {
                        Engine_ShadowSkeletons.SetEveryFrame(rig.Node, false);
                        Engine_ShadowSkeletons.Placed(corpse.Node);
                        corpse.Shatter = null;
                    }
                }
                else
                {
                    corpse.Shatter = null;
                }
            }
            // Cloth is frozen once, a second after adoption, and only when no solver is still
            // moving the body.
            if (!corpse.ClothFrozen && corpse.Shatter is null && corpse.Age >= 1f)
            {
                Engine_ClothBody.Of(corpse.Node)?.Freeze();
                corpse.ClothFrozen = true;
            }
            if (!corpse.FadingOut && corpse.Age >= lifetime)
            {
                corpse.FadingOut = true;
            }
            if (!corpse.FadingOut)
            {
                liveCount += 1;
            }
        }

        // Summaries are rebuilt on every pass because the previous pass changed one FadingOut
        // flag. Each pass marks one corpse, so 7 live corpses against a limit of 5 take two
        // passes. A negative index from the policy ends the loop with the excess left live.
        while(liveCount > maxCount && _corpses.Count > 0)
        {
            if (_summaryScratch.Length < _corpses.Count)
            {
                _summaryScratch = new Engine_CorpsePolicy.CorpseSlotSummary[_corpses.Count];
            }
            int activeLength = _corpses.Count;
            for(int index = 0; index < activeLength; index++)
            {
                RetainedCorpse corpse = _corpses[index];
                Vector3 position = corpse.Node.IsInsideTree() ? corpse.Node.GlobalPosition : corpse.Node.Position;
                _summaryScratch[index] = new Engine_CorpsePolicy.CorpseSlotSummary(position, corpse.Age, corpse.FadingOut);
            }
            int victim = Engine_CorpsePolicy.SelectEvictionIndex(_summaryScratch.AsSpan(0, activeLength), cameraPos);
            if (victim < 0)
            {
                break;
            }
            _corpses[victim].FadingOut = true;
            liveCount -= 1;
        }

        for(int index = _corpses.Count - 1; index >= 0; index--)
        {
            RetainedCorpse corpse = _corpses[index];
            if (!corpse.FadingOut)
            {
                continue;
            }
            corpse.FadeElapsed += frameDt;
            // The fade lasts two seconds: at 0.1 s per frame, progress reaches 0.75 after 15
            // frames, giving alpha 0.25.
            float progress = corpse.FadeElapsed / 2f;
            if (progress >= 1f)
            {
                ReleaseCorpse(corpse, queueFreeNode: true);
                _corpses.RemoveAt(index);
                continue;
            }
            float alpha = Math.Clamp(1f - progress, 0f, 1f);
            HostBridge.EntityAppearance faded = corpse.HeldLook with { Alpha = alpha };
            Engine_EntityAppearance.Apply(corpse.Node, in faded, principal: false);
            // Below alpha 0.35 the shadow is dropped once, so a nearly transparent corpse does not
            // cast a solid shadow.
            if (!corpse.ShadowDropped && alpha < 0.35f)
            {
                DropShadow(corpse);
            }
        }
    }

    /// <summary>Releases remaining retained roots and fade ownership without resurrecting their animation work.</summary>
    public void Clear()
    {
        for(int index = _corpses.Count - 1; index >= 0; index--)
        {
            ReleaseCorpse(_corpses[index], queueFreeNode: true);
        }
        _corpses.Clear();
    }

    /// <summary>
    /// The flag is set first so Step calls this only once per corpse.
    /// </summary>
    private static void DropShadow(RetainedCorpse corpse)
    {
        corpse.ShadowDropped = true;
        Engine_ShadowSkeletons.Forget(corpse.Node);
        MeshInstance3D? proxy = Engine_ShadowProxy.ProxyOf(corpse.Node);
        if (proxy is not null && GodotObject.IsInstanceValid(proxy))
        {
            proxy.Visible = false;
        }
        corpse.Node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // A classic caster's mark decides over its own CastShadow.
        Peldelix.Models.Engine_ClassicCasters.Mark(corpse.Node, 0, 0f);
    }

    private static void ReleaseCorpse(RetainedCorpse corpse, bool queueFreeNode)
    {
        // Runs before the validity check so shadow state is cleared even for a node that is
        // already freed.
        Engine_ShadowSkeletons.Forget(corpse.Node);
        if (!GodotObject.IsInstanceValid(corpse.Node))
        {
            return;
        }
        Engine_EntityAppearance.Forget(corpse.Node);
        if (queueFreeNode)
        {
            corpse.Node.QueueFree();
        }
    }

    private sealed class RetainedCorpse
    {
        public required MeshInstance3D Node;
        public required Engine_EntitySkeleton? Rig;
        /// <summary>
        /// Null when the corpse never had a solver or once its simulation has been handed off.
        /// </summary>
        public Engine_DisarticulatedRig? Shatter;
        public required HostBridge.EntityAppearance HeldLook;
        public float Age;
        /// <summary>
        /// Seconds spent fading; only advances while FadingOut is set.
        /// </summary>
        public float FadeElapsed;
        /// <summary>
        /// Once set it is never cleared; the corpse is counted as not live and will be freed.
        /// </summary>
        public bool FadingOut;
        public bool ClothFrozen;
        public bool ShadowDropped;
    }
}
