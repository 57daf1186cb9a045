/*
 * Places a child entity each frame relative to its parent. Records with a host-supplied grip
 * compose the parent placement, the parent rig's current bone pose, the dummy mount from
 * ResolveDummy and the grip. Records without one have Solve derive a fixed offset from one bone to
 * the child's stated transform, then reuse that offset against the host's pose. TryBone and
 * TryResolveFocalBone pick the bone, and ComputeFocalMount turns a model-space chain into a
 * bone-relative mount.
 */
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Models;

namespace Peldelix.Entities;

public sealed partial class Engine_EntityAttachments
{
    /// <summary>
    /// placed starts as the child's stated transform and is what callers get on every false return.
    /// The grip path works without a rig; the solve path returns false without one.
    /// </summary>
    public bool TryPlace(uint child, Transform3D childStated, Transform3D parentStated,
        Transform3D parentPlacement, Engine_EntitySkeleton? parentRig, string[] parentParts,
        out Transform3D placed, bool? isFurniture = null, string? childModelPath = null)
    {
        placed = childStated;
        if (!_byChild.TryGetValue(child, out var record)) return false;

        // A grip is computed once and never re-solves.
        if (record.HaveGrip)
        {
            var r = record;
            // 'is var tick' always matches and only names the value; a NaN tick takes the current
            // composition. Once a frame at or past SwitchTick is drawn, Previous is dropped for
            // good.
            if (r.Previous != null && Engine_DrawnFrame.DrawTick is var tick
                && !double.IsNaN(tick) && tick < record.SwitchTick)
            {
                // Frames drawn before the switch keep the previous composition.
                r = r.Previous;
            }
            else record.Previous = null;

            if (!r.DummyResolved) ResolveDummy(r, parentRig, parentParts);
            // Only a named dummy that was not found is counted and refused; an unnamed one carries
            // on with whatever ResolveDummy left.
            if (!r.DummyFound && r.Dummy.Length > 0) { Unresolved++; return false; }
            if (IsHandDummyWithoutGrip(r.Dummy, r.Grip, childModelPath, isFurniture))
                return false;
            if (r.Bone < 0 && parentRig != null && r.Dummy.StartsWith("Character.", System.StringComparison.OrdinalIgnoreCase))
                return false;

            // Focal hand-mount fallback: the grip is the author's and always wins.
            if (r.FocalFallback && parentRig != null && r.Bone >= 0 && !r.Solved
                && parentRig.TryGuestBoneGlobal(record.Parent, r.Bone, out var foc))
            {
                var chain = parentStated * foc;
                if (chain.Origin.IsFinite() && Mathf.Abs(chain.Basis.Determinant()) > 1e-6f)
                {
                    var f = chain.AffineInverse() * childStated;
                    if (f.Origin.IsFinite() && f.Origin.Length() < 4)
                    {
                        if (r.Mount.IsEqualApprox(Transform3D.Identity))
                            r.Mount = f * r.Grip.AffineInverse();
                        r.Solved = true;
                    }
                }
            }

            // Uses the host's bone pose. E.g. a pose at (0, 1, 0) with identity rotation, an
            // identity mount and a grip translated by (0, 0, 0.1) give parentPlacement applied to
            // (0, 1, 0.1).
            var dummyChain = parentRig != null && r.Bone >= 0 && r.Bone < parentRig.BoneCount
                ? parentRig.Node.GetBoneGlobalPose(r.Bone) * r.Mount
                : r.Mount;
            placed = parentPlacement * dummyChain * r.Grip;
            if (parentRig != null && ReferenceEquals(r, record) && !record.Compared)
            {
                // Ten placements let the first readings settle before comparing.
                if (++record.Placements >= 10) Compare(record, childStated, parentStated, parentRig, parentParts, dummyChain);
            }
            Placed++; PlacedStated++;
            return true;
        }

        if (parentRig == null) return false;

        // One solve per call, up to MaxAttempts. The failure line prints only on the call that
        // uses the last attempt, and later calls return false without trying.
        if (!record.Solved)
        {
            if (record.Attempts >= MaxAttempts) return false;
            record.Attempts++;
            if (!Solve(record, childStated, parentStated, parentRig, parentParts))
            {
                if (record.Attempts == MaxAttempts)
                {
                    Unresolved++;
                    GD.Print($"[attach] '{record.Dummy}'[{record.Index}] on {record.Parent:X8} "
                        + $"named no bone this host has — child {record.Child:X8} stays on its stated placement");
                }
                return false;
            }
        }
        else if (record.Bone >= 0)
        {
            // After a solve, each call records LastResidual, the gap between the stored offset on
            // the guest pose and the child's stated origin, and watches for a lasting change of
            // offset.
            if (parentRig.TryGuestBoneGlobal(record.Parent, record.Bone, out var cur))
            {
                var currentChain = parentStated * cur;
                record.LastResidual = (currentChain * record.Offset).Origin.DistanceTo(childStated.Origin);
                record.Solves++;

                // Only agreeing solves prove the bone stopped moving.
                float boneStep = record.HaveLastGuestBone ? cur.Origin.DistanceTo(record.LastGuestBone.Origin) : 0;
                // settled needs a previous reading, so the first call after a solve never
                // re-adopts. Disagreements resets only on a settled reading that agrees within 0.1
                // m; unsettled frames leave it as it was.
                bool settled = record.HaveLastGuestBone && boneStep < 0.02f;
                record.LastGuestBone = cur; record.HaveLastGuestBone = true;

                // Three consecutive frames of evidence before committing.
                if (settled && Mathf.Abs(currentChain.Basis.Determinant()) > 1e-6f)
                {
                    var fresh = currentChain.AffineInverse() * childStated;
                    if (fresh.Origin.IsFinite() && fresh.Origin.DistanceTo(record.Offset.Origin) > 0.1f)
                    {
                        if (++record.Disagreements >= 3) { record.Offset = fresh; record.Disagreements = 0; Resolves++; }
                    }
                    else record.Disagreements = 0;
                }
            }
        }

        if (record.Bone < 0 || record.Bone >= parentRig.BoneCount) return false;

        placed = parentPlacement * parentRig.Node.GetBoneGlobalPose(record.Bone) * record.Offset;
        Placed++;
        return true;
    }

    /// <summary>
    /// TryPlace calls this only after its null check on the rig. A bone found by TryBone stays on
    /// the record even when a later step fails, so later attempts skip the lookup. E.g. with
    /// identity parentStated, a bone at (0, 1, 0) and the child at (0.2, 1.5, 0), the offset origin
    /// is (0.2, 0.5, 0), 0.539 m from the bone.
    /// </summary>
    private static bool Solve(Record record, Transform3D childStated, Transform3D parentStated,
        Engine_EntitySkeleton? parentRig, string[] parentParts)
    {
        if (record.Bone < 0 && !TryBone(record, parentRig, parentParts)) return false;
        if (!parentRig!.TryGuestBoneGlobal(record.Parent, record.Bone, out var bone)) return false;
        var chain = parentStated * bone;
        if (!chain.Origin.IsFinite() || Mathf.Abs(chain.Basis.Determinant()) < 1e-6f) return false;
        var offset = chain.AffineInverse() * childStated;
        // A reading metres off the bone is a bind frame, not a solve.
        if (!offset.Origin.IsFinite() || offset.Origin.Length() > 8) return false;
        record.Offset = offset;
        record.Solved = true;
        if (Solves < 8)
        {
            Solves++;
            GD.Print($"[attach] {record.Child:X8} on {record.Parent:X8} "
                + $"'{record.Dummy}'[{record.Index}] -> bone {record.Bone} "
                + $"'{parentRig.BoneName(record.Bone)}', offset {offset.Origin} "
                + $"({offset.Origin.Length():0.###} m from the bone)");
        }
        return true;
    }

    /// <summary>
    /// Unlike ResolveDummy, this keeps no mount: the node itself or its nearest ancestor that the
    /// rig names gives the bone, with the focal bone as fallback.
    /// </summary>
    private static bool TryBone(Record record, Engine_EntitySkeleton? rig, string[] parentParts)
    {
        foreach (var part in parentParts)
        {
            var skel = Gmd(part);
            if (skel == null || !skel.TryResolveNode(record.Dummy, record.Index, out int node)) continue;
            for (int hops = 0; node >= 0 && node < skel.Names.Length && hops < 64; node = skel.Parents[node], hops++)
            {
                if (rig!.TryBone(skel.Names[node], out int bone)) { record.Bone = bone; return true; }
            }
        }

        if (TryResolveFocalBone(record.Dummy, rig, out var bn)) { record.Bone = bn; return true; }
        return false;
    }

    /// <summary>
    /// Gives identity when either origin is non-finite, the bone rest is degenerate, or the chain
    /// lies 0.75 m or more from the bone. E.g. a bone rest at (0, 1, 0) with identity basis and a
    /// chain at (0.1, 1, 0) give a mount at (0.1, 0, 0), while a chain at (0, 2, 0) gives identity.
    /// </summary>
    public static Transform3D ComputeFocalMount(Transform3D modelSpaceChain, Transform3D boneGlobalRest)
    {
        if (!modelSpaceChain.Origin.IsFinite() || !boneGlobalRest.Origin.IsFinite()
            || Mathf.Abs(boneGlobalRest.Basis.Determinant()) <= 1e-6f
            || modelSpaceChain.Origin.DistanceTo(boneGlobalRest.Origin) >= 0.75f)
        {
            return Transform3D.Identity;
        }

        var mount = boneGlobalRest.AffineInverse() * modelSpaceChain;
        return mount.Origin.IsFinite() ? mount : Transform3D.Identity;
    }

    /// <summary>
    /// The active title's rig rules pick the bone from the rig's bone names and the dummy; a
    /// negative result means none.
    /// </summary>
    private static bool TryResolveFocalBone(string dummy, Engine_EntitySkeleton? rig, out int bone)
    {
        bone = -1;
        if (rig == null || string.IsNullOrEmpty(dummy)) return false;
        bone = Core.Engine_TitleGame.Active.Rig.FocalBone(rig.BoneNames, dummy, rig.IsPosedPredicate);
        return bone >= 0;
    }
}
