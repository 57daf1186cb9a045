/*
 * Turns a parsed EHF body and a heightmap into one Godot ArrayMesh for each background patch that
 * lands on the U/V maps. TryBuild parses the body and takes weight masks 0 and 1 as the U and V
 * maps. It converts each patch's AABB into a range of 16x16-cell grid chunks and emits 17x17
 * vertices per chunk, with heights and normals from the heightmap, UVs from the maps and the
 * chunk's UV rectangle in CUSTOM0. A mesh gets the classic vista material when that is active and
 * decodes, else a page shader material built from the patch's first page. DecodePages is a
 * separate read-only path that decodes every page of every patch to RGBA8.
 */
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>Builds the background's texture-page meshes: one mesh per background patch, made of the heightmap's
/// grid chunks that fall inside the patch's AABB, with UVs read off the EHF's U/V maps and textured by the
/// patch's page.</summary>
public static class Engine_EhfPages
{
    /// <summary>The grid chunk is 16x16 cells; the lattice is 17x17 points per chunk.</summary>
    private const int ChunkCells = 16;
    /// <summary>
    /// Texels per chunk along a map row, one per lattice column. A map row holds consecutive chunks
    /// side by side, so the map width must be a multiple of 17; for example, width 544 holds 32
    /// chunks per row.
    /// </summary>
    private const int MapStride = ChunkCells + 1;

    /// <summary>Builds one mesh per background patch from the EHF's U/V maps and texture pages, laid on the
    /// heightmap's grid chunks. U/V maps hold two bytes per lattice point.</summary>
    public static bool TryBuild(byte[] ehf, GhfHeights heights, out Built? built, out string error)
    {
        built = null;
        // A parse failure passes the body parser's error straight back.
        if (!Engine_EhfBody.TryParse(ehf, out EhfParsedBody body, out error)) return false;

        // The maps ride WeightMasks[0:2].
        if (body.WeightMasks.Count < 2
            || body.WeightMasks[0] is not { Data.Length: > 0 } uMap
            || body.WeightMasks[1] is not { Data.Length: > 0 } vMap)
        {
            error = "no background U/V maps";
            return false;
        }
        // Width counts texels across the chunks of one chunk row, and height counts chunk rows.
        // The chunk at (gx, gz) owns texels gz*width + 17*gx through 16 past that.
        int width = (int)uMap.Width;
        int height = (int)uMap.Height;
        if (vMap.Width != uMap.Width || vMap.Height != uMap.Height || width % MapStride != 0)
        {
            error = $"U/V maps {uMap.Width}x{uMap.Height} / {vMap.Width}x{vMap.Height} are not 17-texel chunk rows";
            return false;
        }

        // Grid chunks inside each patch's AABB take that patch's page plus their own U/V rectangle.
        float step = heights.Spacing;
        // World length of one chunk edge; for example, spacing 2 gives 32 units per chunk.
        float chunkM = ChunkCells * step;
        var meshes = new List<ArrayMesh>();
        var chunks = 0;

        for (var p = 0; p < body.BackgroundPatches.Count; p++)
        {
            var patch = body.BackgroundPatches[p];
            // A patch with no pages, or whose first page does not decode, fails the whole build,
            // not just that patch.
            if (patch.Pages.Count == 0
                || !Engine_EhfAtlas.TryDecodeAt(ehf, (int)patch.Pages[0].Item1, out EhfAtlasImage baseImg, out _))
            {
                error = $"patch {p}: page did not decode ({(patch.Pages.Count == 0 ? "no pages" : "decode")})";
                return false;
            }
            // The AABB corner snaps to the nearest chunk boundary relative to the heightmap
            // origin, with AabbMin[1] serving as Z. For example, origin 0, chunkM 32 and
            // AabbMin[0] 95 give 95/32 ≈ 2.97, so chunk column 3.
            int chunkStart = (int)Math.Round((patch.AabbMin[0] - heights.OriginX) / chunkM);
            int chunkStartZ = (int)Math.Round((patch.AabbMin[1] - heights.OriginZ) / chunkM);
            // An extent under half a chunk still yields one chunk, so a degenerate AABB covers the
            // chunk at its corner.
            int chunkCountX = Math.Max(1, (int)Math.Round((patch.AabbMax[0] - patch.AabbMin[0]) / chunkM));
            int chunkCountZ = Math.Max(1, (int)Math.Round((patch.AabbMax[1] - patch.AabbMin[1]) / chunkM));

            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uvs = new List<Vector2>();
            var custom0 = new List<float>();
            var idx = new List<int>();
            for (var cz = 0; cz < chunkCountZ; cz++)
            for (var cx = 0; cx < chunkCountX; cx++)
            {
                int gx = chunkStart + cx;
                int gz = chunkStartZ + cz;
                // Only the maps' bounds are checked here, and out-of-range chunks are skipped
                // rather than clamped. Heightmap lookups clamp separately in At.
                if (gz < 0 || gz >= height || gx < 0 || (gx + 1) * MapStride > width) continue;

                // Each chunk gets its own 289 vertices, so border points are duplicated between
                // neighbouring chunks. vBase maps the local index r*17+c to the surface index.
                int vBase = pos.Count;
                for (var r = 0; r <= ChunkCells; r++)
                for (var c = 0; c <= ChunkCells; c++)
                {
                    // Lattice column c of chunk gx is heightmap column gx*16+c, so column 16 of
                    // one chunk and column 0 of the next are the same grid point.
                    int vx = gx * ChunkCells + c;
                    int vz = gz * ChunkCells + r;
                    pos.Add(new Vector3(
                        (float)(heights.OriginX + vx * step),
                        At(heights, vx, vz),
                        (float)(heights.OriginZ + vz * step)));
                    float left = At(heights, vx - 1, vz);
                    float right = At(heights, vx + 1, vz);
                    float rear = At(heights, vx, vz - 1);
                    float front = At(heights, vx, vz + 1);
                    // Central-difference normal from the X and Z slopes over two spacings, with
                    // 2*step as the up term. At clamps at the heightmap edge, which makes border
                    // points use a one-sided difference. For example, left 10 and right 6 give an
                    // X term of 4.
                    nrm.Add(new Vector3(left - right, 2 * step, rear - front).Normalized());
                    // U depends only on the column c and V only on the row r, both read at the
                    // same chunk texel run. The U map gives one value per lattice column and the V
                    // map one per lattice row, so each chunk's UVs form a separable grid.
                    int texel = (gz * width + MapStride * gx) + c;
                    uvs.Add(new Vector2(Unorm(uMap.Data, texel), Unorm(vMap.Data, (gz * width + MapStride * gx) + r)));
                }
                // Four rect floats per vertex: [minU | minV | maxU | maxV], the chunk's U/V range.
                float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;
                for (var v = vBase; v < uvs.Count; v++)
                {
                    minU = Math.Min(minU, uvs[v].X); minV = Math.Min(minV, uvs[v].Y);
                    maxU = Math.Max(maxU, uvs[v].X); maxV = Math.Max(maxV, uvs[v].Y);
                }
                // The rectangle bounds this chunk's UVs only. Every vertex of the chunk gets the
                // same four floats, so CUSTOM0 grows by 4*289 floats per chunk, in vertex order.
                for (var v = vBase; v < uvs.Count; v++)
                {
                    custom0.Add(minU);
                    custom0.Add(minV);
                    custom0.Add(maxU);
                    custom0.Add(maxV);
                }
                // Each cell makes two triangles, (i00, i01, i10) and (i10, i01, i11), where i01 is
                // one lattice row of 17 vertices after i00. 16x16 cells give 1536 indices per
                // chunk.
                for (var r = 0; r < ChunkCells; r++)
                for (var c = 0; c < ChunkCells; c++)
                {
                    int i00 = vBase + r * MapStride + c;
                    int i10 = i00 + 1;
                    int i01 = i00 + MapStride;
                    int i11 = i01 + 1;
                    idx.Add(i00);
                    idx.Add(i01);
                    idx.Add(i10);
                    idx.Add(i10);
                    idx.Add(i01);
                    idx.Add(i11);
                }
                // Counts chunks actually placed across all patches; it is reported as
                // Built.Chunks.
                chunks++;
            }
            // No chunk of this patch landed on the maps: leave the patch unpaged.
            if (idx.Count == 0) continue;
            // The surface array is sized to ArrayType.Max, with the unused slots left empty.
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = pos.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = nrm.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
            arrays[(int)Mesh.ArrayType.Custom0] = custom0.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = idx.ToArray();
            var mesh = new ArrayMesh();
            // CustomRectFormat declares CUSTOM0 as four floats per vertex, matching the packing
            // above.
            Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays, null, null, CustomRectFormat);
            mesh.SurfaceSetMaterial(0,
                ClassicPageMaterial(ehf, patch, heights) ?? PageMaterial(baseImg, heights));
            meshes.Add(mesh);
        }
        // This fails only when no patch placed any chunk. Patches without chunks are dropped
        // silently, so Patches can be smaller than the body's patch count.
        if (meshes.Count == 0)
        {
            error = "no chunk landed on the U/V maps";
            return false;
        }
        built = new Built
        {
            Meshes = meshes,
            Patches = meshes.Count,
            Chunks = chunks,
            GridChunks = (heights.Width - 1) / ChunkCells * ((heights.Height - 1) / ChunkCells)
        };
        return true;
    }

    /// <summary>Seam-checks and diagnostics: every background patch's texture-page mip chain from the file,
    /// decoded to RGBA8; pages that do not decode are skipped.</summary>
    public static List<(string Name, Image Image)> DecodePages(byte[] ehf)
    {
        var pages = new List<(string Name, Image Image)>();
        // A body that does not parse yields an empty list, not an error.
        if (!Engine_EhfBody.TryParse(ehf, out EhfParsedBody body, out _)) return pages;
        for (var h = 0; h < body.BackgroundPatches.Count; h++)
        {
            var mips = body.BackgroundPatches[h].Pages;
            for (var m = 0; m < mips.Count; m++)
            {
                if (!Engine_EhfAtlas.TryDecodeAt(ehf, (int)mips[m].Item1, out EhfAtlasImage page, out _)) continue;
                // Names follow p{patch}_m{mip index}, so mips that fail to decode leave gaps in
                // the numbering. Each page is decoded with Bc1ToRgba into an RGBA8 image without
                // mipmaps.
                pages.Add(($"p{h}_m{m}",
                    Image.CreateFromData(page.Width, page.Height, false, Image.Format.Rgba8,
                        Engine_EhfAtlas.Bc1ToRgba(page.Blocks, page.Width, page.Height))));
            }
        }
        return pages;
    }

    /// <summary>Packed CUSTOM0 floats per vertex: [minU, minV, maxU, maxV] in normalized U/V
    /// coordinates, as an RGBA float channel.</summary>
    private static readonly Mesh.ArrayFormat CustomRectFormat =
        (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift);

    /// <summary>
    /// Builds the fallback page shader material. chunk_origin_extent places the page at the
    /// heightmap origin with a span of 32*spacing on each axis. chunk_grid_size holds the
    /// heightmap's cell counts divided by 32; for example, a 1025-point side gives 32.
    /// </summary>
    private static ShaderMaterial PageMaterial(EhfAtlasImage page, GhfHeights heights)
    {
        using Image image = CreatePageImage(page);
        int chunksPerPage = 32;
        float chunkSpan = chunksPerPage * heights.Spacing;
        var shader = Engine_TerrainSplatMaterial.PageShader();
        // An empty image leaves page_albedo unset rather than binding a null texture.
        var tex = image.IsEmpty() ? null : Engine_TextureUpload.CreateTexture(image, false);
        var material = new ShaderMaterial { Shader = shader };
        material.SetShaderParameter("page_mode", true);
        if (tex != null) material.SetShaderParameter("page_albedo", tex);
        material.SetShaderParameter("chunk_origin_extent",
            new Vector4(heights.OriginX, heights.OriginZ, chunkSpan, chunkSpan));
        material.SetShaderParameter("chunk_grid_size",
            new Vector4((heights.Width - 1) / (float)chunksPerPage, (heights.Height - 1) / (float)chunksPerPage, 0f, 255f));
        material.SetShaderParameter("mesh_xform", new Vector4(1f, 1f, 0f, 0f));
        material.SetShaderParameter("weight_size", new Vector4(1f, 1f, 1f, 1f));
        material.SetShaderParameter("splat_params", new Vector4(3f, 0.125f, 0f, 0f));
        AndroidOpaqueOrder.Terrain(material);
        return material;
    }

    /// <summary>The classic vista material for the patch's last page, or null when the classic material is off
    /// or that page does not decode.</summary>
    private static ShaderMaterial? ClassicPageMaterial(byte[] ehf, EhfBackgroundPatch patch, GhfHeights heights)
    {
        // The caller returns early when a patch has no pages, so Pages[^1] is valid here. With a
        // single page it is the same page the fallback uses.
        if (!Engine_ClassicMaterial.Active
            || !Engine_EhfAtlas.TryDecodeAt(ehf, (int)patch.Pages[^1].Item1, out EhfAtlasImage page, out _))
            return null;
        // The image is disposed in the finally block whether the texture upload or material
        // creation succeeds or throws.
        var image = CreatePageImage(page);
        try
        {
            var material = Engine_ClassicVista.PageMaterial(Engine_TextureUpload.CreateTexture(image, false));
            // When PageMaterial returns null, no metadata is set and null reaches the caller,
            // which then falls back. The metadata carries origin X, origin Z and spacing.
            material?.SetMeta(Engine_ClassicVista.GridMeta,
                new Vector3(heights.OriginX, heights.OriginZ, heights.Spacing));
            return material;
        }
        finally
        {
            image.Dispose();
        }
    }

    /// <summary>Tells <see cref="CreatePageImage"/> whether the native payload
    /// has its exact DXTn block count for a 4x4-aligned surface and
    /// therefore needs no RGBA8 decode.</summary>
    internal static bool CanUploadPageBlocksDirectly(
        EhfAtlasImage page, out int expectedBlockBytes)
    {
        expectedBlockBytes = 0;
        // Block formats work on 4x4 texel blocks, so sizes under 4 or not multiples of 4 take the
        // RGBA8 path.
        if (page.Width < 4 || page.Height < 4
            || (page.Width & 3) != 0
            || (page.Height & 3) != 0)
            return false;
        // Bytes per 4x4 block; any other format returns false and is decoded instead.
        var blockBytes = page.Format switch
        {
            TexSurfaceFormat.Bc1 => 8,
            TexSurfaceFormat.Bc3 => 16,
            TexSurfaceFormat.Bc5 => 16,
            _ => 0
        };
        if (blockBytes == 0) return false;
        // Computed in long so a large surface cannot overflow. For example, 256x256 BC1 needs
        // 64*64*8 = 32768 bytes, and the payload must match exactly, not merely reach that length.
        long blocks = (long)(page.Width / 4) * (page.Height / 4) * blockBytes;
        if (blocks <= 0 || blocks > int.MaxValue || page.Blocks.Length != blocks)
            return false;
        expectedBlockBytes = (int)blocks;
        return true;
    }

    /// <summary>
    /// Returns a new Image that the caller must dispose. Eligible pages keep their blocks in the
    /// format ToGodotFormat gives. If that image comes back empty, it is disposed and the page is
    /// decoded to RGBA8 instead.
    /// </summary>
    private static Image CreatePageImage(EhfAtlasImage page)
    {
        if (CanUploadPageBlocksDirectly(page, out _))
        {
            var direct = Image.CreateFromData(
                page.Width, page.Height, false, Engine_TexImage.ToGodotFormat(page.Format), page.Blocks);
            if (!direct.IsEmpty()) return direct;
            direct.Dispose();
        }
        return Image.CreateFromData(
            page.Width, page.Height, false, Image.Format.Rgba8,
            Engine_EhfAtlas.Bc1ToRgba(page.Blocks, page.Width, page.Height));
    }

    /// <summary>
    /// Reads a big-endian 16-bit value at two bytes per texel and scales it to [0, 1]. For example,
    /// bytes 0x80 0x00 give 32768/65535 ≈ 0.50, and texels past the end read as 0.
    /// </summary>
    private static float Unorm(byte[] map, int texel)
    {
        int i = texel * 2;
        if (i + 1 >= map.Length) return 0f;
        return ((map[i] << 8) | map[i + 1]) / 65535f;
    }

    /// <summary>Clamped lookup into the heightmap's grid points.</summary>
    private static float At(GhfHeights heights, int x, int z)
    {
        // Out-of-grid coordinates clamp to the edge, so border neighbours repeat the edge height.
        // Values is row-major with Width points per row.
        x = Math.Clamp(x, 0, heights.Width - 1);
        z = Math.Clamp(z, 0, heights.Height - 1);
        return heights.Values[z * heights.Width + x];
    }

    /// <summary>
    /// Result of TryBuild. Patches counts the meshes built, Chunks counts chunks placed across
    /// them, and GridChunks counts the heightmap's whole 16x16 chunk grid.
    /// </summary>
    public sealed class Built
    {
        /// <summary>One ArrayMesh per textured background patch.</summary>
        public List<ArrayMesh> Meshes { get; init; } = [];

        public int Patches { get; init; }
        public int Chunks { get; init; }
        public int GridChunks { get; init; }
    }
}
