/*
 * Turns an .ehf terrain description into the splat ShaderMaterial. TryBuild parses the file, loads
 * the splat shader and resolves every palette texture through ResolveMaterials. ResolveMaterials
 * decodes each distinct path once, in parallel, via a level-spanning read-back cache capped at
 * SharedBudget. Engine_EhfSplat then builds the per-chunk splat data, from which the colour,
 * detail, weight, layer-mask and optional normal and cavity textures are made and bound as shader
 * uniforms. Any failure before the material exists returns false with a message in error. On
 * success the material's weight support is recorded and the Lite specialisation is applied last.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Level
{
    public static partial class Engine_TerrainSplatMaterial
    {
        /// <summary>
        /// The code treats a null return as "not found". FindByName maps a bare file name to a
        /// readable path, or to null.
        /// </summary>
        public delegate byte[] ReadAsset(string virtualPath);
        public delegate string FindByName(string fileName);

        // Every level's one splat shader, straight off disk — the build carries no
        // per-export copy beside each level.
        internal const string ActiveMaterialMaskParameter = "terrain_active_material_mask";
        public const string ShaderPath = "res://src/Engine/level/terrain/terrain_splat.gdshader";

        /// <summary>
        /// On failure, material stays null and error describes the first step that failed. On
        /// success, error is empty.
        /// </summary>
        public static bool TryBuild(byte[] ehf, ReadAsset read, FindByName findByName,
            out ShaderMaterial material, out string error)
        {
            material = null;
            error = string.Empty;
            var stopwatch = Stopwatch.StartNew();

            if (!Engine_EhfBody.TryParse(ehf, out var parsed, out error)) return false;
            if (parsed.Lods.Count == 0)
            {
                error = "no LOD palette in the .ehf";
                return false;
            }

            var shader = Engine_ShaderSpecialisation.LoadFile(ShaderPath);
            if (shader == null)
            {
                error = $"terrain shader missing at {ShaderPath}";
                return false;
            }

            // The time for each stage is kept for the timing line printed once the arrays are
            // built.
            var parse = stopwatch.ElapsedMilliseconds;
            stopwatch.Restart();
            // Normal maps are a toggle; with the switch off none of the normal textures are decoded or bound.
            var normalsWanted = NormalMapsWanted();
            // resolved counts the palette entries whose base or detail diffuse decoded to
            // non-empty pixels. Zero means the level would be untextured, so the build stops.
            var materials = ResolveMaterials(parsed, read, findByName, normalsWanted, out var resolved);
            if (resolved == 0)
            {
                error = $"none of the {parsed.Lods.Count} palette textures resolved";
                return false;
            }

            var textures = stopwatch.ElapsedMilliseconds;
            stopwatch.Restart();
            if (!Engine_EhfSplat.TryBuild(parsed, materials, out var data, out error,
                    normalSlices: normalsWanted))
                return false;

            var splat = stopwatch.ElapsedMilliseconds;
            stopwatch.Restart();
            // Colour, detail and weight arrays are required. Normal and cavity arrays are optional
            // and only add uniforms when they are present.
            var colourArray = BuildColourArray(data.BaseSlices, data.SliceSize);
            var detailArray = BuildColourArray(data.DetailSlices, data.SliceSize);
            var weightArray = BuildWeightArray(data);
            if (colourArray == null || detailArray == null || weightArray == null)
            {
                error = "could not create the terrain texture arrays";
                return false;
            }
            GD.Print($"[terrain] splat timing: parse {parse} ms, textures {textures} ms, splat {splat} ms, arrays {stopwatch.ElapsedMilliseconds} ms");

            material = new ShaderMaterial { Shader = shader };
            material.SetShaderParameter("lod_array", colourArray);
            material.SetShaderParameter("lod_detail_array", detailArray);
            material.SetShaderParameter("material_weight", weightArray);
            // The layer mask is null when the weight grid has zero area. In that case the uniform
            // is left unset.
            if (BuildLayerMask(data) is { } layerMask) material.SetShaderParameter("material_mask", layerMask);

            var baseNormalArray = normalsWanted ? BuildColourArray(data.BaseNormalSlices, data.SliceSize, isNormalMap: true) : null;
            var detailNormalArray = normalsWanted ? BuildColourArray(data.DetailNormalSlices, data.SliceSize, isNormalMap: true) : null;
            // normalLodCount counts entries that name any normal path, whether or not it decoded.
            // Both has_normals and the cavity pass depend on it.
            var normalLodCount = 0;
            foreach (var entry in parsed.Lods)
                if (!string.IsNullOrEmpty(entry.BaseNormal) || !string.IsNullOrEmpty(entry.DetailNormal)) normalLodCount++;

            if (baseNormalArray != null && detailNormalArray != null)
            {
                material.SetShaderParameter("lod_normal_array", baseNormalArray);
                material.SetShaderParameter("lod_detail_normal_array", detailNormalArray);
                material.SetShaderParameter("has_normals", normalLodCount != 0);
                // Cavity is built only when ORM is enabled and the AO strength is positive. A null
                // result leaves has_ao and has_height unset.
                if (normalLodCount != 0 && Engine_TexSettings.OrmEnabled && Engine_TexSettings.OrmAoStrength > 0f)
                {
                    var cavityArray = BuildCavityArray(data, Engine_TexSettings.OrmAoStrength, out var anyHeight);
                    if (cavityArray != null)
                    {
                        material.SetShaderParameter("lod_ao_array", cavityArray);
                        material.SetShaderParameter("has_ao", true);
                        material.SetShaderParameter("has_height", anyHeight);
                    }
                }
            }
            material.SetShaderParameter("chunk_origin_extent",
                new Vector4(data.WorldOriginX, data.WorldOriginZ, data.ChunkExtentX, data.ChunkExtentZ));
            material.SetShaderParameter("chunk_grid_size",
                new Vector4(data.ChunkWidth, data.ChunkHeight, data.MaterialCount, 255f));
            // x is the constant 3. y falls back to 1/8 when the data has no tile scale. z and w
            // are 32 divided by the splat size; for example, a 512-wide splat gives 0.0625, and a
            // zero size gives 0.
            material.SetShaderParameter("splat_params", new Vector4(3f,
                data.TileScale > 0f ? data.TileScale : 1f / 8f,              // fallback only; real scale is per LOD
                parsed.SplatWidth > 0 ? 32f / parsed.SplatWidth : 0f,
                parsed.SplatHeight > 0 ? 32f / parsed.SplatHeight : 0f));
            material.SetShaderParameter("mesh_xform", new Vector4(1f, 1f, 0f, 0f));

            // The cliff equation's two constants, stored big-endian in the .ehf; the shader keeps its default otherwise.
            if (ehf.Length >= 55)
            {
                // Reads two big-endian floats from bytes 47–54; the length check guarantees all
                // eight bytes exist. A non-finite pair, or a zero second value, leaves cliff_blend
                // unset. ApplyLite then uses (-8, 10) when it cannot read a Vector2.
                var tail = ehf.AsSpan(47);
                var start = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(tail));
                var full = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(tail[4..]));
                if (float.IsFinite(start) && float.IsFinite(full) && full != 0f)
                    material.SetShaderParameter("cliff_blend", new Vector2(start, full));
            }
            // The reciprocals fall back to 1 when a weight dimension is zero, so nothing is ever
            // divided by zero.
            material.SetShaderParameter("weight_size", new Vector4(data.WeightWidth, data.WeightHeight,
                data.WeightWidth > 0 ? 1f / data.WeightWidth : 1f, data.WeightHeight > 0 ? 1f / data.WeightHeight : 1f));
            // Always 32 four-float entries, read from MaterialParams[0..127]. ApplyLite treats an
            // entry with a positive Z as a cliff layer.
            var parameters = new Vector4[32];
            for (var i = 0; i < parameters.Length; i++)
            {
                parameters[i] = new Vector4(data.MaterialParams[i * 4], data.MaterialParams[i * 4 + 1],
                    data.MaterialParams[i * 4 + 2], data.MaterialParams[i * 4 + 3]);
            }
            material.SetShaderParameter("material_params", parameters);
            // ApplyWeightSupport later looks this record up by material to set each chunk's
            // active-material mask.
            RecordWeightSupport(material, data);

            // The normal-mapped Lite shader is chosen only when both normal arrays were built and
            // at least one palette entry names a normal map.
            ApplyLite(material, data, parameters,
                baseNormalArray != null && detailNormalArray != null && normalLodCount != 0);
            GD.Print($"[terrain] splat: {data.ChunkWidth}x{data.ChunkHeight} chunks, {data.MaterialCount} materials " +
                     $"({resolved} textured, {normalLodCount} normal-mapped), weights {data.WeightWidth}x{data.WeightHeight} " +
                     $"({data.Contributions} layer samples, {data.PaintedTexels} painted, {data.FallbackTexels} fallback)");
            return true;
        }

        /// <summary>
        /// Works in two phases. First it collects every distinct normalized path and decodes them
        /// in parallel. Then it walks the LODs in order, so each SplatMaterial reads only local
        /// cache hits.
        /// </summary>
        internal static List<SplatMaterial> ResolveMaterials(EhfParsedBody parsed, ReadAsset read,
            FindByName findByName, bool normalMaps, out int resolved)
        {
            resolved = 0;
            var cache = new Dictionary<string, (byte[] RGBA, int Width, int Height)>(StringComparer.OrdinalIgnoreCase);
            var materials = new List<SplatMaterial>(parsed.Lods.Count);
            // Decode the distinct set up front, in parallel; the per-LOD pass then reads cache hits only.
            var unique = new List<string>();
            var normalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in parsed.Lods)
            {
                // Slots 0–1 are diffuse maps and slots 2–3 are normal maps; the `slot >= 2` test
                // below depends on this order.
                string[] candidates = { entry.BaseDiffuse, entry.DetailDiffuse, entry.BaseNormal, entry.DetailNormal };
                for (var slot = 0; slot < candidates.Length; slot++)
                {
                    var path = candidates[slot];
                    if (string.IsNullOrEmpty(path)) continue;
                    // Backslashes become slashes and leading or trailing slashes are trimmed, so
                    // "\\Terrain\\Tex\\a.dds" and "Terrain/Tex/a.dds/" share the key
                    // "Terrain/Tex/a.dds".
                    var normalized = path.Replace('\\', '/').Trim('/');
                    // A normal map's own colours are tangent vectors, not colours: left in the diffuse
                    // pool ".../NMbase.dds" would be enhanced as colour and then refused as normals.
                    // Flat-normal mode still decodes only colour maps.
                    if (slot >= 2)
                    {
                        // Only the normals pass reads these; the flat path does not request them.
                        normalPaths.Add(normalized);
                        // Normal paths are always recorded, so a path named in any normal slot is
                        // decoded as a normal map, even where another entry uses it as a diffuse.
                        if (!normalMaps) continue;
                    }
                    // The default placeholder marks a path as seen, and unique keeps the
                    // first-seen order.
                    if (!cache.ContainsKey(normalized)) { cache[normalized] = default; unique.Add(normalized); }
                }
            }
            var decoded = new (byte[] RGBA, int Width, int Height)[unique.Count];
            // Each index writes only its own element of decoded, so the parallel loop needs no
            // lock. The dictionary is filled serially afterwards.
            Parallel.For(0, unique.Count, i =>
                decoded[i] = DecodeShared(unique[i], read, findByName, normalPaths.Contains(unique[i])));
            for (var i = 0; i < unique.Count; i++) cache[unique[i]] = decoded[i];

            foreach (var lod in parsed.Lods)
            {
                var (rgba, width, height) = LoadTexture(lod.BaseDiffuse, read, findByName, cache);
                var (detailRGBA, detailWidth, detailHeight) = LoadTexture(lod.DetailDiffuse, read, findByName, cache);
                // With normal maps off, the empty path returns an empty result without touching
                // the cache.
                var (normalRGBA, normalWidth, normalHeight) = LoadTexture(normalMaps ? lod.BaseNormal : string.Empty, read, findByName, cache, normalMap: true);
                var (detailNormalRGBA, detailNormalWidth, detailNormalHeight) = LoadTexture(normalMaps ? lod.DetailNormal : string.Empty, read, findByName, cache, normalMap: true);
                // An entry counts as resolved when either diffuse decoded to non-empty pixels.
                // Normal maps do not count.
                if (rgba.Length != 0 || detailRGBA.Length != 0) resolved++;
                materials.Add(new SplatMaterial
                {
                    BaseRgba = rgba, BaseWidth = width, BaseHeight = height,
                    DetailRgba = detailRGBA, DetailWidth = detailWidth, DetailHeight = detailHeight,
                    BaseNormalRgba = normalRGBA, BaseNormalWidth = normalWidth, BaseNormalHeight = normalHeight,
                    DetailNormalRgba = detailNormalRGBA, DetailNormalWidth = detailNormalWidth, DetailNormalHeight = detailNormalHeight,
                    BaseTileScale = lod.BaseTileScale,
                    DetailTileScale = lod.DetailTileScale,
                    DetailIntensity = lod.DetailIntensity,
                });
            }
            return materials;
        }

        /// <summary>
        /// The placeholder's null RGBA means "seen but not decoded yet". A failed decode stores an
        /// empty array, not null, so it is not retried for the next entry. A miss decodes directly
        /// and bypasses the shared cache.
        /// </summary>
        static (byte[] RGBA, int Width, int Height) LoadTexture(string path, ReadAsset read,
            FindByName findByName, Dictionary<string, (byte[] RGBA, int Width, int Height)> cache,
            bool normalMap = false)
        {
            if (string.IsNullOrEmpty(path)) return (Array.Empty<byte>(), 0, 0);
            var normalized = path.Replace('\\', '/').Trim('/');
            if (cache.TryGetValue(normalized, out var cached) && cached.RGBA != null) return cached;

            var decoded = DecodeTexture(normalized, read, findByName, normalMap);
            cache[normalized] = decoded;
            return decoded;
        }

        /// <summary>
        /// Reads both values under the same lock DecodeShared uses, so the count and the byte total
        /// agree with each other.
        /// </summary>
        internal static (long Entries, long Bytes) SharedCensus() { lock (Shared) return (Shared.Count, _sharedBytes); }

        /// <summary>Releases the read-back cache, so the next level decodes fresh.</summary>
        public static void ClearSharedCache()
        {
            lock (Shared) { Shared.Clear(); _sharedBytes = 0; }
        }

        /// <summary>
        /// The lookup and the insert happen under the lock, but the decode happens outside it, so
        /// parallel callers do not serialise. Two threads may decode the same path; TryAdd keeps
        /// the first and counts its bytes once.
        /// </summary>
        static (byte[] RGBA, int Width, int Height) DecodeShared(string normalized, ReadAsset read,
            FindByName findByName, bool normalMap)
        {
            bool wasCached;
            lock (Shared)
            {
                wasCached = Shared.TryGetValue(normalized, out var hit);
                if (wasCached) return hit;
            }

            var decoded = DecodeTexture(normalized, read, findByName, normalMap);
            // Empty (failed) decodes are not stored, so a missing texture is looked up again on
            // the next level.
            if (decoded.RGBA.Length == 0) return decoded;
            lock (Shared)
            {
                // Crossing the budget clears the whole cache rather than evicting entries one by
                // one. For example, with 380 MiB held and a 16 MiB decode, the total would pass
                // 384 MiB, so the cache is emptied and then holds just the new 16 MiB. An entry
                // larger than the budget is still added after the clear.
                if (_sharedBytes + decoded.RGBA.Length > SharedBudget) { Shared.Clear(); _sharedBytes = 0; }
                if (Shared.TryAdd(normalized, decoded)) _sharedBytes += decoded.RGBA.Length;
            }
            return decoded;
        }

        static (byte[] RGBA, int Width, int Height) DecodeTexture(string normalized, ReadAsset read,
            FindByName findByName, bool normalMap)
        {
            using var temporary = new Engine_TextureTemporaries();
            // Lookup order: the normalized path, then the same path under "data/", then the leaf
            // file name through findByName.
            var data = read(normalized) ?? read("data/" + normalized);
            // Layer names are authored paths from another project layout ("Terrain/Textures/X");
            // failing a direct read, the file is looked up by its name.
            if (data == null && findByName != null)
            {
                var slash = normalized.LastIndexOf('/');
                var leaf = slash < 0 ? normalized : normalized[(slash + 1)..];
                if (findByName(leaf) is { } resolved) data = read(resolved);
            }
            if (data == null) return (Array.Empty<byte>(), 0, 0);

            var semantic = normalMap ? TexSemantic.Normal : TexSemantic.Albedo;
            // Both images belong to the temporaries scope. ToRgba runs before that scope ends, and
            // a null from EnhanceDecoded falls back to the decoded image.
            var image = temporary.Own(Engine_TexImage.TryCreateImage(data, out var compressed, out var error));
            if (image == null) { GD.Print($"[terrain] {normalized}: {error}"); return (Array.Empty<byte>(), 0, 0); }
            var ready = temporary.Own(Engine_TexLibrary.EnhanceDecoded(data, image, semantic, compressed, normalized, compress: true))
                ?? image;
            return ToRgba(ready, normalized);
        }

        static (byte[] RGBA, int Width, int Height) ToRgba(Image image, string path)
        {
            // Get real pixels before sampling — reading a compressed image's data gave garbage, and the palette refused the lot.
            if (image.IsCompressed())
            {
                var decompress = image.Decompress();
                if (decompress != Error.Ok) { GD.Print($"[terrain] {path}: decompress failed ({decompress})"); return (Array.Empty<byte>(), 0, 0); }
            }
            // Mipmaps are dropped so that GetData returns only the top level, which the size check
            // below expects.
            if (image.HasMipmaps()) image.ClearMipmaps();
            if (image.GetFormat() != Image.Format.Rgba8)
            {
                image.Convert(Image.Format.Rgba8);
                if (image.GetFormat() != Image.Format.Rgba8)
                {
                    GD.Print($"[terrain] {path}: could not convert {image.GetFormat()} to RGBA8");
                    return (Array.Empty<byte>(), 0, 0);
                }
            }
            var width = image.GetWidth();
            var height = image.GetHeight();
            var rgba = image.GetData();
            // The buffer must hold at least width × height × 4 bytes. A zero size or a short
            // buffer yields an empty result instead of a partial texture.
            if (width <= 0 || height <= 0 || rgba.Length < (long)width * height * 4)
            {
                GD.Print($"[terrain] {path}: {width}x{height} needs {(long)width * height * 4} bytes, got {rgba.Length}");
                return (Array.Empty<byte>(), 0, 0);
            }
            return (rgba, width, height);
        }

        static Texture2DArray BuildWeightArray(TerrainSplatData data)
        {
            using var temporary = new Engine_TextureTemporaries();
            // Weights are planar, one area-sized plane per material in order. So plane p starts at
            // p × area, the same layout BuildLayerMask indexes.
            var area = (long)data.WeightWidth * data.WeightHeight;
            if (area == 0 || data.MaterialCount == 0) return null;

            // At most 32 planes are uploaded. Materials past the 32nd get no weight layer.
            var planes = Math.Min(data.MaterialCount, 32);
            var images = new Godot.Collections.Array<Image>();
            using var imagesArray = (Godot.Collections.Array)images;
            // One two-channel layer per material: its weight beside its cliff share.
            var packed = new byte[planes][];
            Parallel.For(0, planes, plane =>
                packed[plane] = Engine_TerrainWeightSupport.PackLayer(data.Weights, data.CliffShares, plane * area, checked((int)area)));
            foreach (var layer in packed)
                images.Add(temporary.Own(Image.CreateFromData(data.WeightWidth, data.WeightHeight, false, Image.Format.Rg8, layer)));
            var array = new Texture2DArray();
            return Engine_TextureUpload.CreateLayered(array, images, world: true) == Error.Ok ? array : null;
        }

        static ImageTexture BuildLayerMask(TerrainSplatData data)
        {
            var width = data.WeightWidth;
            var height = data.WeightHeight;
            var area = (long)width * height;
            if (area == 0) return null;

            var planes = Math.Min(data.MaterialCount, 32);
            // A bit per material whose weight rounds to at least one step at the texel.
            var own = new uint[area];
            Parallel.For(0, height, y =>
            {
                var rowStart = (long)y * width;
                for (var plane = 0; plane < planes; plane++)
                {
                    var planeStart = plane * area;
                    for (var texel = rowStart; texel < rowStart + width; texel++)
                        if (data.Weights[planeStart + texel] * 255f + 0.5f >= 1f) own[texel] |= 1u << plane;
                }
            });

            // Each texel's mask takes in its 3x3 neighbourhood.
            var bytes = new byte[area * 4];
            long layers = 0;
            var widest = 0;
            var tally = new object();
            Parallel.For(0, height, y =>
            {
                long rowLayers = 0;
                var rowWidest = 0;
                for (var x = 0; x < width; x++)
                {
                    // Dilates by one texel: the mask ORs the 3×3 neighbourhood, clamped at the
                    // grid edges. A material then stays flagged next to texels where it is
                    // painted.
                    var mask = 0u;
                    for (var ny = Math.Max(y - 1, 0); ny <= Math.Min(y + 1, height - 1); ny++)
                        for (var nx = Math.Max(x - 1, 0); nx <= Math.Min(x + 1, width - 1); nx++)
                            mask |= own[(long)ny * width + nx];

                    var texel = (long)y * width + x;
                    // The 32-bit mask is spread little-endian over RGBA: bits 0–7 in R, 8–15 in G,
                    // 16–23 in B and 24–31 in A.
                    bytes[texel * 4] = (byte)mask;
                    bytes[texel * 4 + 1] = (byte)(mask >> 8);
                    bytes[texel * 4 + 2] = (byte)(mask >> 16);
                    bytes[texel * 4 + 3] = (byte)(mask >> 24);
                    var count = System.Numerics.BitOperations.PopCount(mask);
                    rowLayers += count;
                    rowWidest = Math.Max(rowWidest, count);
                }
                // Per-row totals are merged under one lock, so the shared counters are updated
                // once per row rather than once per texel.
                lock (tally)
                {
                    layers += rowLayers;
                    widest = Math.Max(widest, rowWidest);
                }
            });
            GD.Print($"[terrain] layer mask: {(double)layers / area:0.00} layers a texel on average, at most {widest} of {planes}");
            using var image = Image.CreateFromData(width, height, false, Image.Format.Rgba8, bytes);
            return Engine_TextureUpload.CreateTexture(image, false);
        }
    }
}
