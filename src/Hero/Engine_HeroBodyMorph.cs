using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Hero;

/// <summary>
/// Puts accumulated bone morph offsets on a hero body: the rig's rest pose with each named bone's
/// local position moved, and the skinned vertices carried along to that rest.
/// </summary>
public static class Engine_HeroBodyMorph
{
    /// <summary>
    /// The rig with each bone named in <paramref name="offsets"/> moved by its offset in its
    /// parent's space; null when no bone of the rig is named.
    /// </summary>
    public static Engine_MdlRig? Build(Engine_MdlRig rig, Dictionary<string, BoneMorphOffset> offsets)
    {
        float[] rest = (float[])rig.Rest.Clone();
        bool moved = false;
        for (int bone = 0; bone < rig.BoneCount; bone++)
        {
            if (!offsets.TryGetValue(rig.Names[bone], out BoneMorphOffset offset)) continue;
            int o = bone * Engine_MdlMesh.BoneRestStride;
            rest[o + 4] += offset.Offset.X;
            rest[o + 5] += offset.Offset.Y;
            rest[o + 6] += offset.Offset.Z;
            moved = true;
        }
        return moved ? rig with { Rest = rest } : null;
    }

    /// <summary>
    /// The mesh re-skinned from its own rest onto <paramref name="morphed"/>'s: every skinned
    /// vertex moves by its bones' rest movement, weighted. Null (use the mesh as-is) when the mesh
    /// has no rig, the rigs' bone counts differ, or no vertex moves.
    /// </summary>
    public static ArrayMesh? Apply(ArrayMesh mesh, Engine_MdlRig morphed)
    {
        if (Engine_MdlRig.TryFrom(mesh) is not { } rig || rig.BoneCount != morphed.BoneCount) return null;
        // Mesh-space movement of each bone from the old rest to the new.
        var skin = new Transform3D[rig.BoneCount];
        for (int bone = 0; bone < skin.Length; bone++)
            skin[bone] = Engine_GmdSkeleton.ToGodotSpace(GlobalRest(morphed, bone))
                * Engine_GmdSkeleton.ToGodotSpace(GlobalRest(rig, bone)).AffineInverse();

        int count = mesh.GetSurfaceCount();
        var pending = new List<(Mesh.PrimitiveType Primitive, Godot.Collections.Array Surface,
                                Godot.Collections.Dictionary? Lods, string Name, Material? Material)>(count);
        bool moved = false;
        long uploadBytes = 0;
        for (int surface = 0; surface < count; surface++)
        {
            Godot.Collections.Array arrays = Engine_MdlSurfaceArrays.Of(mesh, surface, "Apply");
            if (arrays[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil
                && arrays[(int)Mesh.ArrayType.Weights].VariantType != Variant.Type.Nil)
            {
                Vector3[] vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                int[] bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
                float[] weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
                // Four influences per vertex, or eight with the 8-weights format.
                int influences = vertices.Length == 0 ? 0 : bones.Length / vertices.Length;
                if (influences > 0 && weights.Length == bones.Length)
                {
                    var result = new Vector3[vertices.Length];
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        Vector3 position = vertices[v];
                        Vector3 shift = Vector3.Zero;
                        for (int k = 0; k < influences; k++)
                        {
                            int at = v * influences + k;
                            int bone = bones[at];
                            if (weights[at] == 0f || bone < 0 || bone >= skin.Length) continue;
                            shift += (skin[bone] * position - position) * weights[at];
                        }
                        result[v] = position + shift;
                        moved |= shift != Vector3.Zero;
                    }
                    // Offsets move positions only, so every bone keeps its rest rotation and the
                    // normals and tangents stay as they are.
                    arrays[(int)Mesh.ArrayType.Vertex] = result;
                }
            }
            uploadBytes += Engine_ArrayMeshes.EstimateSurfaceBytes(arrays);
            pending.Add((mesh.SurfaceGetPrimitiveType(surface), arrays, Engine_MdlMesh.SurfaceLods(mesh, surface),
                mesh.SurfaceGetName(surface), mesh.SurfaceGetMaterial(surface)));
        }
        if (!moved) return null;
        var applied = new ArrayMesh();
        Engine_ServerSyncs.RunGpuUpload(Math.Max(4096L, uploadBytes), () =>
        {
            foreach ((Mesh.PrimitiveType primitive, Godot.Collections.Array surface,
                      Godot.Collections.Dictionary? lods, string name, Material? material) in pending)
            {
                int index = Engine_MdlSurfaceArrays.AddDirect(applied, primitive, surface, lods, null);
                applied.SurfaceSetName(index, name);
                applied.SurfaceSetMaterial(index, material);
            }
        });
        Engine_MdlSurfaceArrays.CopyMeta(mesh, applied);
        return applied;
    }

    /// <summary>
    /// A bone's rest in model (game) space: the local rests composed from the root down. A parent
    /// that does not come before its child ends the chain, as the rig composes no loops.
    /// </summary>
    private static Transform3D GlobalRest(Engine_MdlRig rig, int bone)
    {
        Quaternion rotation = rig.Rotation(bone);
        // A near-zero quaternion is identity rather than normalising to NaN.
        Basis basis = rotation.LengthSquared() > 1e-16f ? new Basis(rotation.Normalized()) : Basis.Identity;
        Transform3D local = new Transform3D(basis.ScaledLocal(rig.Scale(bone)), rig.Translation(bone));
        int parent = rig.Parents[bone];
        return parent >= 0 && parent < bone ? GlobalRest(rig, parent) * local : local;
    }
}
