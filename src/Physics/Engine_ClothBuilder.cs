/*
 * Parses one cloth block from a model's bytes into a ClothAsset. Build reads each record through
 * bounds-checked readers that decode data as big-endian. It returns null when the vertex count,
 * bind positions or per-vertex flags are missing; the other buffers fall back to empty arrays,
 * null or defaults. It then maps every position, collider vector and box matrix from file axes to
 * mesh axes. Finally it replaces any non-finite edge parameter with one built from the bind-pose
 * edge length. All readers share the Fits check and the ReadU16, ReadU32 and ReadF32 primitives at
 * the end of the class.
 */
using System;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Physics;

/// <summary>
/// Turns <see cref="MdlClothBlock"/> records into pre-converted <see cref="ClothAsset"/>s.
///
/// Every buffer the block points at is read and bounds-checked.  Positions,
/// colliders and box transforms are then converted into mesh space.
/// See <see cref="ToMeshSpace(in PhysVec4)"/>.
/// </summary>
public static class Engine_ClothBuilder
{
    public const int NoBone = -1;

    public static ClothAsset? Build(byte[] bytes, MdlClothBlock block, string sourcePath)
    {
        // A count above int.MaxValue turns negative in these casts. A negative vertex count is
        // rejected here, and the readers return empty for a non-positive count.
        int verts = (int)block.SimVertexCount;
        int edges = (int)block.EdgeCount;
        if (verts <= 0 || bytes.Length == 0)
        {
            return null;
        }

        var asset = new ClothAsset
        {
            SourcePath  = sourcePath,
            RecordIndex = block.RecordIndex,

            SimBegin = Math.Clamp(block.SimBegin, 0, verts),
            SimEnd   = Math.Clamp(block.SimEnd,   0, verts),

            AttrScale       = Finite(block.SimParams[0], 1.0f),
            Damping         = Finite(block.SimParams[2], 0.2f),
            WindStrength    = Finite(block.SimParams[3], 1.0f),
            GravityStrength = Finite(block.SimParams[4], 1.0f),
            Inertia         = Finite(block.SimParams[5], 1.0f),

            FollowRotation  = block.FollowByte1 != 0,
            RetainsPerStep  = block.RetainsPerStep,
        };

        // Bind positions and vertex flags are the only required buffers; if either does not fit,
        // the whole asset is dropped.
        asset.BindPos    = ReadPositions(bytes, block.RestPosOffset, verts);
        if (asset.BindPos.Length == 0)
        {
            return null;
        }

        asset.VertexAttr = ReadBytes(bytes, block.FlagOffset, verts);
        if (asset.VertexAttr.Length == 0)
        {
            return null;
        }

        // Edges are stored as vertex-index pairs, hence edges * 2 values, and EdgeParams holds one
        // vec4 per edge. A buffer that doesn't fit becomes empty, so these lengths can disagree
        // with the block's counts.
        asset.Edges      = ReadU16s(bytes, block.EdgePairOffset, edges * 2);
        asset.EdgeParams = ReadVec4s(bytes, block.EdgeParamOffset, edges);
        asset.Indices    = ReadU16s(bytes, block.IndexListOffset, (int)block.IndexCount);
        asset.Uvs        = ReadF32s(bytes, block.UvOffset, verts * 2);
        asset.TangentW   = ReadTangentW(bytes, block.TangentWOffset, verts);
        asset.Weld       = ReadU32s(bytes, block.WeldOffset, (int)block.WeldCount * 2);

        asset.Driver    = ReadDriver(bytes, block);
        asset.Spheres   = ReadSpheres(bytes, block);
        asset.Planes    = ReadPlanes(bytes, block);
        asset.Capsules  = ReadCapsules(bytes, block);
        asset.Boxes     = ReadBoxes(bytes, block);

        // Convert positions, colliders and box transforms into mesh space.
        for (int i = 0; i < asset.BindPos.Length; i++)
        {
            // Runs after all readers so each stored vector is converted exactly once; for example,
            // (1,2,3,1) becomes (1,3,-2,1).
            asset.BindPos[i] = Engine_ClothBuilder.ToMeshSpace(in asset.BindPos[i]);
        }
        for (int i = 0; i < asset.Spheres.Length; i++)
        {
            asset.Spheres[i].Center      = Engine_ClothBuilder.ToMeshSpace(in asset.Spheres[i].Center);
            asset.Spheres[i].LocalCenter = Engine_ClothBuilder.ToMeshSpace(in asset.Spheres[i].LocalCenter);
        }
        for (int i = 0; i < asset.Planes.Length; i++)
        {
            asset.Planes[i].Point       = Engine_ClothBuilder.ToMeshSpace(in asset.Planes[i].Point);
            // Directions such as normals and axes use the same mapping. It only reorders and
            // negates components, so their lengths are unchanged.
            asset.Planes[i].Normal      = Engine_ClothBuilder.ToMeshSpace(in asset.Planes[i].Normal);
            asset.Planes[i].LocalPoint  = Engine_ClothBuilder.ToMeshSpace(in asset.Planes[i].LocalPoint);
            asset.Planes[i].LocalNormal = Engine_ClothBuilder.ToMeshSpace(in asset.Planes[i].LocalNormal);
        }
        for (int i = 0; i < asset.Capsules.Length; i++)
        {
            asset.Capsules[i].P0        = Engine_ClothBuilder.ToMeshSpace(in asset.Capsules[i].P0);
            asset.Capsules[i].Axis      = Engine_ClothBuilder.ToMeshSpace(in asset.Capsules[i].Axis);
            asset.Capsules[i].LocalP0   = Engine_ClothBuilder.ToMeshSpace(in asset.Capsules[i].LocalP0);
            asset.Capsules[i].LocalAxis = Engine_ClothBuilder.ToMeshSpace(in asset.Capsules[i].LocalAxis);
        }
        for (int i = 0; i < asset.Boxes.Length; i++)
        {
            // Each box matrix is converted by both rows and columns; see the matrix overload of
            // ToMeshSpace.
            asset.Boxes[i].LocalToWorld = Engine_ClothBuilder.ToMeshSpace(in asset.Boxes[i].LocalToWorld);
            asset.Boxes[i].WorldToLocal = Engine_ClothBuilder.ToMeshSpace(in asset.Boxes[i].WorldToLocal);
            asset.Boxes[i].LocalMatrix  = Engine_ClothBuilder.ToMeshSpace(in asset.Boxes[i].LocalMatrix);
        }

        // An edge parameter with any non-finite component is replaced by one
        // built from the edge's rest length.
        for (int i = 0; i < asset.EdgeParams.Length; i++)
        {
            var p = asset.EdgeParams[i];
            if (float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z) && float.IsFinite(p.W))
            {
                continue;
            }

            // RestLengthOf reads the already converted positions, which gives the same distance
            // because the mapping preserves lengths. An edge with bad indices gets rest length 0.
            asset.EdgeParams[i] = new PhysVec4(RestLengthOf(asset, i), 1, 0.5f, 0.5f);
        }

        return asset;
    }

    private static float Finite(float value, float fallback) => float.IsFinite(value) ? value : fallback;

    // --- Coordinate conversion ------------------------------------------------

    /// <summary>
    /// File space -> mesh space: (x, y, z) becomes (x, z, -y); w is kept.
    /// </summary>
    public static PhysVec4 ToMeshSpace(in PhysVec4 v) => new(v.X, v.Z, -v.Y, v.W);

    /// <summary>
    /// Converts a transform into mesh space: row 1 becomes row 2, row 2 becomes
    /// the negated row 1 (keeping its W), and every row is then converted with
    /// <see cref="ToMeshSpace(in PhysVec4)"/>.
    /// </summary>
    public static PhysMat4 ToMeshSpace(in PhysMat4 m)
    {
        // Example with R1 = (1,2,3,4) and R2 = (5,6,7,8). The new R1 is ToMeshSpace(5,6,7,8) =
        // (5,7,-6,8). The new R2 is ToMeshSpace(-1,-2,-3,4) = (-1,-3,2,4).
        var r0 = m.R0;
        var r2 = m.R2;

        // Negate row 1, but keep its W.
        ref readonly var oldR1 = ref m.R1;
        var negate = PhysVec4.Splat(-1.0f);
        var r1 = PhysVec4.Mul(in oldR1, in negate);
        var r3 = m.R3;
        // Mul negated all four lanes, so W is restored from the original row.
        r1.W = m.R1.W;

        return new PhysMat4
        {
            R0 = Engine_ClothBuilder.ToMeshSpace(in r0),
            R1 = Engine_ClothBuilder.ToMeshSpace(in r2),
            R2 = Engine_ClothBuilder.ToMeshSpace(in r1),
            R3 = Engine_ClothBuilder.ToMeshSpace(in r3),
        };
    }

    // --- Record readers -------------------------------------------------------
    //
    // Every reader checks that its buffer lies inside the data and returns an
    // empty result (or null) when it does not.

    private static bool Fits(byte[] bytes, int offset, int size) => size >= 0 && offset > 0 && offset + size <= bytes.Length;

    private static PhysVec4[] ReadPositions(byte[] bytes, int offset, int count)
    {
        // Fits treats offset 0 as absent, so data placed at the very start of the buffer is never
        // read.
        if (!Fits(bytes, offset, count * 3 * sizeof(float)))
        {
            return Array.Empty<PhysVec4>();
        }

        var arr = new PhysVec4[count];
        for (int i = 0; i < count; i++)
        {
            // Positions get w = 1, while collider vectors read below get w = 0.
            arr[i] = Vec3(bytes, offset + i * 12, 1.0f);
        }
        return arr;
    }

    private static byte[] ReadBytes(byte[] bytes, int offset, int count)
    {
        if (!Fits(bytes, offset, count))
        {
            return Array.Empty<byte>();
        }

        var arr = new byte[count];
        Buffer.BlockCopy(bytes, offset, arr, 0, count);
        return arr;
    }

    private static ushort[] ReadU16s(byte[] bytes, int offset, int count)
    {
        // The count <= 0 test also catches counts that went negative in the int casts.
        if (count <= 0 || !Fits(bytes, offset, count * sizeof(ushort)))
        {
            return Array.Empty<ushort>();
        }

        var arr = new ushort[count];
        for (int i = 0; i < count; i++)
        {
            arr[i] = ReadU16(bytes, offset + i * 2);
        }
        return arr;
    }

    private static uint[] ReadU32s(byte[] bytes, int offset, int count)
    {
        if (count <= 0 || !Fits(bytes, offset, count * sizeof(uint)))
        {
            return Array.Empty<uint>();
        }

        var arr = new uint[count];
        for (int i = 0; i < count; i++)
        {
            arr[i] = ReadU32(bytes, offset + i * 4);
        }
        return arr;
    }

    private static float[] ReadF32s(byte[] bytes, int offset, int count)
    {
        if (count <= 0 || !Fits(bytes, offset, count * sizeof(float)))
        {
            return Array.Empty<float>();
        }

        var arr = new float[count];
        for (int i = 0; i < count; i++)
        {
            float v = ReadF32(bytes, offset + i * 4);
            // NaN or infinite UVs are stored as 0.
            arr[i] = float.IsFinite(v) ? v : 0.0f;
        }
        return arr;
    }

    // TangentW is the W of a float4 per vertex (16 bytes); only its sign is
    // kept.  Defaults to +1 where the record carries none.
    private static float[] ReadTangentW(byte[] bytes, int offset, int count)
    {
        // Pre-filled with +1 so a missing record still yields one value per vertex.
        var arr = new float[count];
        Array.Fill(arr, 1.0f);

        if (count <= 0 || !Fits(bytes, offset, count * 16))
        {
            return arr;
        }

        for (int i = 0; i < count; i++)
        {
            float w = ReadF32(bytes, offset + i * 16 + 12);
            // NaN and -0 both fail the < 0 test, so they give +1.
            arr[i] = w < 0 ? -1.0f : 1.0f;
        }
        return arr;
    }

    private static PhysVec4[] ReadVec4s(byte[] bytes, int offset, int count)
    {
        if (count <= 0 || !Fits(bytes, offset, count * 16))
        {
            return Array.Empty<PhysVec4>();
        }

        var arr = new PhysVec4[count];
        for (int i = 0; i < count; i++)
        {
            int at = offset + i * 16;
            arr[i] = new PhysVec4(ReadF32(bytes, at), ReadF32(bytes, at + 4), ReadF32(bytes, at + 8), ReadF32(bytes, at + 12));
        }
        return arr;
    }

    private static float RestLengthOf(ClothAsset asset, int edge)
    {
        // Edge i uses Edges[2i] and Edges[2i+1]. A missing pair or an endpoint outside BindPos
        // yields 0, which Build then uses as the rest length.
        int a = edge * 2;
        int b = a + 1;
        if (b >= asset.Edges.Length)
        {
            return 0.0f;
        }

        int start = asset.Edges[a];
        int end   = asset.Edges[b];
        if (start >= asset.BindPos.Length || end >= asset.BindPos.Length)
        {
            return 0.0f;
        }

        var d = PhysVec4.Sub(in asset.BindPos[end], in asset.BindPos[start]);
        return MathF.Sqrt(PhysVec4.MSum3(in d, in d).X);
    }

    private static ClothSkinDriver? ReadDriver(byte[] bytes, MdlClothBlock block)
    {
        // A driver needs both the bone-id bytes (one per influence per vertex) and one 16-byte
        // weight vec4 per vertex. If either is missing, Build gets no driver, and
        // ClothInstance.ResetToSkinned then uses the bind positions unchanged.
        int count = (int)block.BoneVertexCount;
        int influences = (int)block.BonesPerVertex;
        if (count <= 0 || influences <= 0
            || !Fits(bytes, block.BoneIdOffset, count * influences)
            || !Fits(bytes, block.WeightOffset, count * 16))
        {
            return null;
        }

        return new ClothSkinDriver
        {
            Count        = count,
            IndexStride  = influences,
            BoneIndices  = ReadBytes(bytes, block.BoneIdOffset, count * influences),
            Weights      = ReadVec4s(bytes, block.WeightOffset, count),
        };
    }

    private static SphereCollider[] ReadSpheres(byte[] bytes, MdlClothBlock block)
    {
        int count = (int)block.SphereCount;
        // 32 bytes per sphere: two 12-byte vectors, a float radius and a 32-bit bone index.
        const int stride = 32;
        if (count <= 0 || !Fits(bytes, block.SphereOffset, count * stride))
        {
            return Array.Empty<SphereCollider>();
        }

        var arr = new SphereCollider[count];
        for (int i = 0; i < count; i++)
        {
            int at = block.SphereOffset + i * stride;
            arr[i] = new SphereCollider
            {
                Center      = Vec3(bytes, at, 0.0f),
                LocalCenter = Vec3(bytes, at + 0x0C, 0.0f),
                Radius      = ReadF32(bytes, at + 0x18),
                BoneIndex   = (int)ReadU32(bytes, at + 0x1C),
            };
        }
        return arr;
    }

    private static PlaneCollider[] ReadPlanes(byte[] bytes, MdlClothBlock block)
    {
        int count = (int)block.PlaneCount;
        // 52 bytes per plane: four 12-byte vectors and a bone index.
        const int stride = 52;
        if (count <= 0 || !Fits(bytes, block.PlaneOffset, count * stride))
        {
            return Array.Empty<PlaneCollider>();
        }

        var arr = new PlaneCollider[count];
        for (int i = 0; i < count; i++)
        {
            int at = block.PlaneOffset + i * stride;
            arr[i] = new PlaneCollider
            {
                Point       = Vec3(bytes, at, 0.0f),
                Normal      = Vec3(bytes, at + 0x0C, 0.0f),
                LocalPoint  = Vec3(bytes, at + 0x18, 0.0f),
                LocalNormal = Vec3(bytes, at + 0x24, 0.0f),
                BoneIndex   = (int)ReadU32(bytes, at + 0x30),
            };
        }
        return arr;
    }

    private static CapsuleCollider[] ReadCapsules(byte[] bytes, MdlClothBlock block)
    {
        int count = (int)block.CapsuleCount;
        // 56 bytes per capsule: four 12-byte vectors, a radius and a bone index.
        const int stride = 56;
        if (count <= 0 || !Fits(bytes, block.CapsuleOffset, count * stride))
        {
            return Array.Empty<CapsuleCollider>();
        }

        var arr = new CapsuleCollider[count];
        for (int i = 0; i < count; i++)
        {
            int at = block.CapsuleOffset + i * stride;
            arr[i] = new CapsuleCollider
            {
                P0        = Vec3(bytes, at, 0.0f),
                Axis      = Vec3(bytes, at + 0x0C, 0.0f),
                LocalP0   = Vec3(bytes, at + 0x18, 0.0f),
                LocalAxis = Vec3(bytes, at + 0x24, 0.0f),
                Radius    = ReadF32(bytes, at + 0x30),
                BoneIndex = (int)ReadU32(bytes, at + 0x34),
            };
        }
        return arr;
    }

    private static BoxCollider[] ReadBoxes(byte[] bytes, MdlClothBlock block)
    {
        int count = (int)block.BoxCount;
        // 148 bytes per box: three 48-byte 3x4 float blocks at 0x00, 0x30 and 0x60, then a bone
        // index at 0x90.
        const int stride = 148;
        if (count <= 0 || !Fits(bytes, block.BoxOffset, count * stride))
        {
            return Array.Empty<BoxCollider>();
        }

        // One scratch span is reused for all three matrices. Each FromFile3x4 call reads it before
        // the next Floats call overwrites it, so this order must be kept.
        Span<float> m = stackalloc float[12];
        var arr = new BoxCollider[count];
        for (int i = 0; i < count; i++)
        {
            int at = block.BoxOffset + i * stride;
            arr[i] = new BoxCollider
            {
                // These are 3x4 transforms in the file.
                LocalToWorld = Engine_PhysicsMatrix.FromFile3x4(Floats(bytes, at, m)),
                WorldToLocal = Engine_PhysicsMatrix.FromFile3x4(Floats(bytes, at + 0x30, m)),
                LocalMatrix  = Engine_PhysicsMatrix.FromFile3x4(Floats(bytes, at + 0x60, m)),
                BoneIndex    = (int)ReadU32(bytes, at + 0x90),
            };
        }
        return arr;
    }

    private static ReadOnlySpan<float> Floats(byte[] bytes, int at, Span<float> into)
    {
        for (int i = 0; i < into.Length; i++)
        {
            into[i] = ReadF32(bytes, at + i * 4);
        }
        return into;
    }

    private static PhysVec4 Vec3(byte[] bytes, int at, float w)
        => new(ReadF32(bytes, at), ReadF32(bytes, at + 4), ReadF32(bytes, at + 8), w);

    /// <summary>
    /// Big-endian: bytes 0x12 0x34 read as 0x1234.
    /// </summary>
    private static ushort ReadU16(byte[] data, int at) => (ushort)((data[at] << 8) | data[at + 1]);

    private static uint ReadU32(byte[] data, int at) => ((uint)data[at] << 24) | ((uint)data[at + 1] << 16) | ((uint)data[at + 2] << 8) | data[at + 3];

    /// <summary>
    /// Reinterprets the big-endian 32 bits as an IEEE single, so bytes 3F 80 00 00 give 1.0.
    /// </summary>
    private static float ReadF32(byte[] data, int at) => BitConverter.Int32BitsToSingle((int)ReadU32(data, at));
}
