/*
 * Works out where a child's attachment dummy sits on a parent model: it flags hand-carry dummies
 * that should not be placed by grip, converts host grip matrices to Godot's Y-up frame, and
 * resolves a dummy name to a rig bone plus a mount transform. ResolveDummy and TryResolveHelper
 * walk each parent part's parsed gmd skeleton from the named node up through its ancestors until a
 * name matches a rig bone, folding the skipped nodes' locals into the mount, and fall back to the
 * title's focal bone. Parsed skeletons are shared through GmdCache, and Compare logs how far a
 * composed placement lands from the guest's own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Models;
using Godot;


namespace Peldelix.Entities
{
  public sealed partial class Engine_EntityAttachments
  {
    /// <summary>
    /// Only names starting with Character.Carry.Hand qualify. An explicit isFurniture wins, then
    /// the child's model path, and only with neither does an identity grip decide; e.g.
    /// 'Character.Carry.HandR' with a path containing 'Chair' returns true whatever the grip.
    /// </summary>
    public static bool IsHandDummyWithoutGrip(string dummy, Transform3D grip,
        string? childModelPath = null, bool? isFurniture = null)
    {
        if (!dummy.StartsWith("Character.Carry.Hand", StringComparison.OrdinalIgnoreCase)) return false;
        if (isFurniture.HasValue) return isFurniture.Value;
        if (!string.IsNullOrEmpty(childModelPath)) return IsFurnitureModelPath(childModelPath);
        return grip.IsEqualApprox(Transform3D.Identity);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the Vegetable and Stable exclusions apply only to
    /// the Table term: 'Kitchen_Table' is furniture, 'Vegetable_Crate' is not, and 'Stable_Bench'
    /// still is through Bench.
    /// </summary>
    public static bool IsFurnitureModelPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        if (path.Contains("Furniture", StringComparison.OrdinalIgnoreCase)
            || path.Contains("_F_", StringComparison.OrdinalIgnoreCase)) return true;
        return path.Contains("Chair", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Stool", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Bench", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Armchair", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Throne", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Sofa", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Couch", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Seat", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Desk", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Counter", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Bed", StringComparison.OrdinalIgnoreCase)
            || path.Contains("BabyCot", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Cot_", StringComparison.OrdinalIgnoreCase)
            || path.Contains("_Cot", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Cupboard", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Wardrobe", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Dresser", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Drawers", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Cabinet", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Bookcase", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Shelf", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Shelves", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Stove", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Fireplace", StringComparison.OrdinalIgnoreCase)
            || path.Contains("Table", StringComparison.OrdinalIgnoreCase)
                && !path.Contains("Vegetable", StringComparison.OrdinalIgnoreCase)
                && !path.Contains("Stable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// m is sixteen floats in groups of four: groups 0 to 2 are the basis columns, with their
    /// fourth entries unused, and entries 12 to 14 are the translation. The basis is conjugated by
    /// ZUpToYUp to re-express the rotation in Y-up, while the translation is only rotated.
    /// </summary>
    private static Transform3D GripToGodot(float[] m)
    {
        var basis = new Basis(new Vector3(m[0], m[1], m[2]), new Vector3(m[4], m[5], m[6]), new Vector3(m[8], m[9], m[10]));
        var toYUp = Peldelix.Models.Engine_GmdSkeleton.ZUpToYUp;
        return new Transform3D(toYUp * basis * toYUp.Inverse(), toYUp * new Vector3(m[12], m[13], m[14]));
    }

    /// <summary>
    /// Clears every resolution field first, then stops at the first parent part whose skeleton
    /// resolves the dummy. Bone is the node itself or its nearest ancestor that the rig knows, and
    /// Mount is the dummy's local transform composed with the locals of the nodes passed, so it is
    /// relative to that bone.
    /// </summary>
    private static void ResolveDummy(Record record, Engine_EntitySkeleton? rig, string[] parentParts)
    {
        record.DummyResolved = true; record.DummyFound = false;
        record.FocalFallback = false;
        record.Bone = -1; record.Mount = Transform3D.Identity;
        foreach (var part in parentParts)
        {
            var skel = Gmd(part);
            if (skel != null && skel.TryResolveEntry(record.Dummy, record.Index, out int node, out var local))
            {
                // The first body gmd that carries the name supplies the node;
                // the nearest matching ancestor supplies the mount frame.
                var chain = local;
                // The walk ends at a negative or out-of-range parent index, or after 64 hops if
                // the parent table loops.
                for (int hops = 0; node >= 0 && node < skel.Names.Length && hops < 64; node = skel.Parents[node], hops++)
                {
                    if (rig != null && rig.TryBone(skel.Names[node], out int bone))
                    {
                        record.Bone = bone;
                        break;
                    }
                    chain = skel.Locals[node] * chain;
                }
                // With no ancestor matched, chain has been composed up the whole walk;
                // ComputeFocalMount re-expresses it relative to the focal bone's rest, or gives
                // identity when the two are too far apart.
                if (record.Bone < 0 && rig != null && TryResolveFocalBone(record.Dummy, rig, out int focal))
                {
                    record.Bone = focal;
                    record.FocalFallback = true;
                    record.Mount = ComputeFocalMount(chain, rig.Node.GetBoneGlobalRest(focal));
                    record.DummyFound = true;
                    return;
                }
                record.Mount = chain;
                record.DummyFound = true;
                return;
            }
        }

        // Without a rig, the level's own dummy transforms and their
        // companion files are consulted.
        if (rig == null)
        {
            foreach (var part in parentParts)
            {
                if (Engine_LevelFx.TryDummyTransform(part, record.Dummy, out var mount) ||
                    ((Engine_LevelProps.CompanionPath(part) is { Length: > 0 } companion)
                     && Engine_LevelFx.TryDummyTransform(companion, record.Dummy, out mount)))
                {
                    record.Mount = mount;
                    record.DummyFound = true;
                    return;
                }
            }
        }

        // Reached only when no skeleton named the dummy and no level transform was used; a null
        // rig fails TryResolveFocalBone, and the identity mount puts the child on the focal bone's
        // own frame.
        if (record.Bone < 0 && TryResolveFocalBone(record.Dummy, rig, out int fb))
        {
          record.Bone = fb;
          record.Mount = Transform3D.Identity;
          record.DummyFound = true;
          record.FocalFallback = true;
        }
    }

    /// The bone a wrapper part's content maps into, and its mount.
    public static bool TryResolveHelper(string helper, Engine_EntitySkeleton? rig,
        IReadOnlyList<string> parts, out int bone, out Transform3D mount, out Transform3D rest)
    {
        // A false return leaves bone at -1 and identity transforms. rest is the helper's
        // model-space rest from the node's full chain, while mount is relative to the bone found.
        bone = -1; mount = Transform3D.Identity; rest = Transform3D.Identity;
        if (helper.Length == 0) return false;
        foreach (var part in parts)
        {
            var skel = Gmd(part);
            if (skel == null || !skel.TryResolveEntry(helper, 0, out int node, out var local))
                continue;
            rest = node >= 0 && node < skel.Names.Length ? skel.ComposeNode(node) * local : local;
            // Local chain composed through the innermost matching ancestor,
            // as in ResolveDummy.
            var chain = local;
            for (int hops = 0; node >= 0 && node < skel.Names.Length && hops < 64; node = skel.Parents[node], hops++)
            {
                if (rig != null && rig.TryBone(skel.Names[node], out int b))
                {
                    bone = b;
                    break;
                }
                chain = skel.Locals[node] * chain;
            }
            // Here rest becomes bone rest times mount, so an identity mount reports the focal
            // bone's own rest.
            if (bone < 0 && rig != null && TryResolveFocalBone(helper, rig, out int focal))
            {
                var bones = rig.Node.GetBoneGlobalRest(focal);
                bone = focal;
                mount = ComputeFocalMount(chain, bones);
                rest = bones * mount;
                return true;
            }
            mount = chain;
            return true;
        }
        if (rig != null && TryResolveFocalBone(helper, rig, out int fb))
        {
            bone = fb;
            mount = Transform3D.Identity;
            rest = rig.Node.GetBoneGlobalRest(fb);
            return true;
        }
        return false;
    }

    // Names already reported across the process. The cap keeps a full level
    // load to thirty-two lines.
    private const int SolvesLogged = 8;
    private const int ComparedLogged = 32;
    private static int Solves;
    /// <summary>
    /// Process-wide counters bumped by TryPlace: Placed on each placement, PlacedStated on grip
    /// placements, Unresolved on failed dummies or solves, and Resolves on re-adopted offsets.
    /// </summary>
    public static int Placed, Unresolved, PlacedStated, Resolves;
    private static readonly HashSet<string> ComparedNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null parse result is cached as well, so a model that does not parse is read once and then
    /// answered from the cache until ClearCaches.
    /// </summary>
    private static Peldelix.Models.Engine_GmdSkeleton? Gmd(string modelPath)
    {
      if (GmdCache.TryGetValue(modelPath, out var hit)) return hit;
      var skel = Peldelix.Models.Engine_GmdSkeleton.TryParse(
          Peldelix.Models.Engine_BnkMeshLoader.ReadBytes(modelPath + ".gmd"));
      GmdCache[modelPath] = skel;
      return skel;
    }

    // Only ever on grabbable records, only the first time one resolves, and
    // against real guest data.
    private static void Compare(Record record, Transform3D childStated, Transform3D parentStated,
        Engine_EntitySkeleton rig, string[] parentParts, Transform3D mount)
    {
      // Set before the checks, so a record is compared at most once, even when it bails because
      // the cap is reached, its dummy was already reported, it has no bone or the guest bone pose
      // is unavailable.
      record.Compared = true;
      if (ComparedNames.Count >= ComparedLogged || ComparedNames.Contains(record.Dummy)
          || record.Bone < 0 || !rig.TryGuestBoneGlobal(record.Parent, record.Bone, out var bone)) return;
      ComparedNames.Add(record.Dummy);
      // Replays the grip composition on the guest's pose. The printed metres and degrees are its
      // gap from the child's stated transform, with the angle taken between rotation quaternions
      // so scale plays no part.
      var replayed = parentStated * bone * record.Mount * record.Grip;

      var reported = Mathf.RadToDeg(
          replayed.Basis.GetRotationQuaternion().AngleTo(childStated.Basis.GetRotationQuaternion()));
      GD.Print(
          $"[attach] stated {record.Child:X8} '{record.Dummy}'[{record.Index}] -> bone {record.Bone} "
          + $"'{rig.BoneName(record.Bone)}': composed on the guest's pose lands "
          + $"{replayed.Origin.DistanceTo(childStated.Origin):0.000} m and {reported:0.0} deg from the "
          + $"guest's own placement (grip {record.Grip.Origin.Length():0.000} m, dummy {record.Mount.Origin.Length():0.000} m)");
    }
  }
}
