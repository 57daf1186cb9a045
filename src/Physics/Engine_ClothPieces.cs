using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Models;

namespace Peldelix.Physics;

/// <summary>
/// The cloth on a model, standing in for the meshes it hides.
///
/// A cloth record's vertices arrive through its own vertex buffer, so a
/// surface hides exactly the records whose buffers it draws.
/// </summary>
public static class Engine_ClothPieces
{
    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, List<ClothPiece>> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Drop the simulated pieces — for the reload path, after the bank caches go.</summary>
    public static void Invalidate()
    {
        lock (CacheLock)
            Cache.Clear();
    }

    /// <summary>
    /// The simulated cloth a resolved mesh carries — its own records plus the
    /// pieces on every shown part.
    /// </summary>
    /// <remarks>
    /// On a composite mesh the pieces are simulated in each part's own bone
    /// space, so each piece gets a remap into the composite's bone space
    /// through the bone names.
    /// </remarks>
    public static List<ClothPiece> ForMesh(
        IReadOnlyList<string> modelPaths, ArrayMesh mesh,
        System.Func<string, ArrayMesh> resolvePart)
    {
        var pieces = new List<ClothPiece>();

        // A single-part `.mdl` carries its own source vertices.
        if (mesh.HasMeta("mdl_source_vertices"))
        {
            // Every path gets the same single mesh and shares its source-vertex layout.
            foreach (string path in modelPaths)
                pieces.AddRange(For(path, mesh));
            return pieces;
        }

        // A per-part composite: walk the parts in order and lift each one's
        // pieces into the composite's surface indices.
        if (!mesh.HasMeta("mdl_part_paths") || !mesh.HasMeta("mdl_surface_parts"))
            return pieces;
        string[] partPaths = mesh.GetMeta("mdl_part_paths").AsStringArray();
        int[] surfaceParts = mesh.GetMeta("mdl_surface_parts").AsInt32Array();

        // The composite's bone space — a cloth piece indexes the *part's* bone
        // array, while the composite's vertices are posed in the union.
        var union = UnionBoneIndex(mesh);

        for (int part = 0; part < partPaths.Length; part++)
        {
            string path = partPaths[part];
            bool shown = false;
            // This match is case-insensitive, like the cache keys.
            foreach (string model in modelPaths)
                if (string.Equals(model, path, StringComparison.OrdinalIgnoreCase))
                {
                    shown = true;
                    break;
                }
            if (!shown)
                continue;
            var partMesh = resolvePart(path);
            if (partMesh == null)
                continue;
            var remap = RemapForPart(partMesh, union);
            foreach (var raw in For(path, partMesh))
            {
                // The masks index the part's own surfaces; the composite skins
                // straight off `mesh`, so they must look like composite indices.
                UInt128 lifted = LiftSurfaces(raw.HiddenSurfaces, part, surfaceParts);
                // A piece is dropped if none of its part surfaces land within the composite's
                // first 128.
                if (lifted == UInt128.Zero)
                    continue;
                pieces.Add(new ClothPiece
                {
                    Asset = raw.Asset,
                    HiddenSurfaces = lifted,
                    Material = CompositeMaterial(raw, mesh, part, surfaceParts),
                    MaterialSurface = raw.MaterialSurface,
                    BoneRemap = remap == null ? raw.BoneRemap : Compose(raw.BoneRemap, remap),
                    ModelPath = path,
                    Record = raw.Record,
                    RigidRecords = raw.RigidRecords,
                });
            }
        }
        return pieces;
    }

    /// <summary>
    /// The material a simulated piece wears on the composite: the composite's
    /// material on the surface the piece's material came from, or the piece's own.
    /// </summary>
    private static Material CompositeMaterial(ClothPiece piece, ArrayMesh composite, int partIndex, int[] surfaceParts)
    {
        // A negative value means Build found no surface, so the piece's own material is kept.
        int surface = piece.MaterialSurface;
        if (surface < 0)
            return piece.Material;
        // The surface's ordinal within this part, in the order the composite
        // appended them, which is the order `surfaceParts` was filled in.
        int ordinal = 0;
        // Both bounds guard against surfaceParts and the mesh disagreeing in length.
        for (int index = 0; index < surfaceParts.Length && index < composite.GetSurfaceCount(); index++)
        {
            if (surfaceParts[index] != partIndex)
                continue;
            if (ordinal == surface)
                return composite.SurfaceGetMaterial(index) ?? piece.Material;
            ordinal++;
        }
        return piece.Material;
    }

    /// <summary>
    /// Maps a part's bones onto the composite's bone indices by name; unknown
    /// bones go to the root.
    /// </summary>
    private static int[] RemapForPart(ArrayMesh part, Dictionary<string, int> union)
    {
        // Without composite bone names, the caller keeps the piece's own remap.
        if (union == null)
            return null;
        if (Engine_MdlRig.TryFrom(part) is not { } rig)
            return new[] { 0 }; // one root, every cluster to it
        var remap = new int[rig.BoneCount];
        for (int b = 0; b < rig.BoneCount; b++)
            remap[b] = union.TryGetValue(rig.Names[b], out int joint) ? joint : 0;
        return remap;
    }

    private static UInt128 LiftSurfaces(UInt128 partMask, int part, int[] surfaceParts)
    {
        UInt128 lifted = UInt128.Zero;
        int ordinal = 0;
        // Masks are 128 bits wide, so composite surfaces past index 127 cannot be marked. Example:
        // surfaceParts [0,1,1,0], part 1, part mask bits 0 and 1 give composite bits 1 and 2.
        for (int index = 0; index < surfaceParts.Length && index < 128; index++)
        {
            if (surfaceParts[index] != part)
                continue;
            if (ordinal < 128 && (partMask & (UInt128.One << ordinal)) != UInt128.Zero)
                lifted |= UInt128.One << index;
            ordinal++;
        }
        return lifted;
    }

    private static Dictionary<string, int> UnionBoneIndex(ArrayMesh composite)
    {
        if (!composite.HasMeta("bone_names"))
            return null;
        string[] names = composite.GetMeta("bone_names").AsStringArray();
        var index = new Dictionary<string, int>(names.Length);
        for (int b = 0; b < names.Length; b++)
            index.TryAdd(names[b], b);
        return index;
    }

    private static int[] Compose(int[] inner, int[] outer)
    {
        var fold = new int[inner.Length];
        for (int b = 0; b < inner.Length; b++)
        {
            int joint = inner[b];
            // A negative joint stays -1 and is not remapped. A joint past the end of the outer map
            // falls to the root. Example: inner [2,-1] with outer [5,7,9] gives [9,-1].
            fold[b] = joint < 0 ? -1
                    : joint < outer.Length ? outer[joint] : 0;
        }
        return fold;
    }

    /// <summary>
    /// The cloth on <paramref name="modelPath"/>, or empty.
    /// </summary>
    public static IReadOnlyList<ClothPiece> For(string modelPath, ArrayMesh mesh)
    {
        // An empty path returns an empty result and is never cached.
        if (modelPath.Length == 0)
            return System.Array.Empty<ClothPiece>();
        // Build runs outside the lock so parsing does not block other lookups. Two concurrent
        // misses on one path may both build, and the later store wins.
        lock (CacheLock)
        {
            // The cache is keyed by path alone, so the mesh passed on the first call decides the
            // result for that path.
            if (Cache.TryGetValue(modelPath, out var cached))
                return cached;
        }
        var built = Build(modelPath, mesh);
        lock (CacheLock)
            Cache[modelPath] = built;
        return built;
    }

    private static List<ClothPiece> Build(string modelPath, ArrayMesh mesh)
    {
        var pieces = new List<ClothPiece>();
        var bytes = Engine_BnkMeshLoader.ReadBytes(modelPath);
        if (bytes == null || !Engine_MdlData.TryParseInfo(bytes, modelPath, out var data, out _)
            || data.ClothBlocks.Count == 0
            || !mesh.HasMeta("mdl_source_vertices"))
            return pieces;

        int[] sourceOfVertex = mesh.GetMeta("mdl_source_vertices").AsInt32Array();
        int surfaceCount = mesh.GetSurfaceCount();
        // Prefix sums of vertex counts. Example: counts [10,20] give [0,10,30], so surface s spans
        // [start[s], start[s+1]).
        var surfaceStart = new int[surfaceCount + 1];
        for (int s = 0; s < surfaceCount; s++)
            surfaceStart[s + 1] = surfaceStart[s] + Engine_MdlSurfaceArrays.VertexCount(mesh, s);
        // Every drawn vertex needs one source index. If the total of the surface vertex counts
        // differs from the source array length, the mapping cannot be trusted.
        if (sourceOfVertex.Length != surfaceStart[surfaceCount])
            return pieces; // a merged mesh; the remap is against the source's layout

        // Each record's vertices live in its own vertex buffer; a record's mesh
        // is whichever surfaces draw FROM that buffer.
        var buffers = new List<(uint count, int first)>();
        int firstVertex = 0;
        foreach (var buffer in data.MeshBuffers)
        {
            buffers.Add((buffer.VertexCount, firstVertex));
            // Buffers are laid end to end in source vertex order, so each one starts where the
            // previous ended.
            firstVertex += (int)buffer.VertexCount;
        }

        var identity = IdentityRemap(mesh);
        int skipped = 0;
        foreach (var block in data.ClothBlocks)
        {
            int index = (int)block.RecordIndex;
            if (index < 0 || index >= buffers.Count || buffers[index].count == 0)
            {
                skipped++; // no buffer of its own
                continue;
            }
            var (count, first) = buffers[index];
            UInt128 mask = UInt128.Zero;
            Material material = null;
            int bestIndex = -1;
            int bestMatches = 0;
            // Surfaces past 127 do not fit the mask and are not examined.
            for (int s = 0; s < surfaceCount && s < 128; s++)
            {
                int matches = 0;
                for (int v = surfaceStart[s]; v < surfaceStart[s + 1]; v++)
                {
                    // A vertex belongs to this record when its source index lies in [first,
                    // first+count). Example: buffers of 100 and 50 give record 1 first=100, so
                    // source 120 is local 20.
                    int local = sourceOfVertex[v] - first;
                    if (local >= 0 && local < count)
                        matches++;
                }
                if (matches == 0)
                    continue;
                mask |= (UInt128)1 << s;
                // Strict greater-than means a tie keeps the earlier surface's material.
                if (matches > bestMatches)
                {
                    bestMatches = matches;
                    material = mesh.SurfaceGetMaterial(s);
                    bestIndex = s;
                }
            }
            if (mask == UInt128.Zero)
            {
                skipped++; // no surface draws from this record's buffer
                continue;
            }
            var asset = Engine_ClothBuilder.Build(data.Body ?? bytes, block, modelPath);
            // A piece needs at least one full triangle.
            if (asset == null || !asset.Simulates || asset.Indices.Length < 3)
            {
                skipped++;
                continue;
            }
            pieces.Add(new ClothPiece
            {
                Asset = asset,
                HiddenSurfaces = mask,
                Material = material,
                MaterialSurface = bestIndex,
                BoneRemap = identity,
                ModelPath = modelPath,
                Record = index,
                RigidRecords = (int)data.RigidCount,
            });
        }
        // Log only when cloth was found or a block was dropped, so models without cloth stay
        // silent.
        if (pieces.Count > 0 || skipped > 0)
            GD.Print($"[cloth] {Leaf(modelPath)}: {pieces.Count} piece(s) standing in for the mesh"
                + (skipped > 0 ? $", {skipped} block(s) skipped — no surface of the mesh comes from the record's buffer" : string.Empty));
        return pieces;
    }

    private static int[] IdentityRemap(ArrayMesh mesh)
    {
        int count = Engine_MdlRig.TryFrom(mesh) is { } rig ? rig.BoneCount : 0;
        var remap = new int[count];
        for (int b = 0; b < count; b++)
            remap[b] = b;
        return remap;
    }

    private static string Leaf(string path)
    {
        int slash = path.LastIndexOf('/');
        return slash >= 0 ? path[(slash + 1)..] : path;
    }
}
