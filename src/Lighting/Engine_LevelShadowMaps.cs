/*
 * Bakes, stores, loads and binds a per-level static shadow atlas in which each light owns one tile
 * of octahedral half-float depths inside a layered texture. Baking gathers terrain and prop
 * triangles into a world BvhTree and turns resolved lights into BakeLightSpec values, then fills
 * each tile through the GPU baker or a parallel CPU raycast that also writes mirrored gutters. A
 * container is written as a little-endian capsule holding a header, a sorted light-rect table and
 * the texels, and is read back in either the version 1 or the version 2 layout. LoadOrClear
 * searches the cache folder and then the packaged resources, publishes the active scenario key,
 * and turns the texels into per-slice images that are uploaded to a Texture2DArray bound as a
 * global shader parameter. HotBindIfActive lets a later background bake replace that binding, and
 * Current, the bound textures, the scenario key and a model-triangle cache form the shared static
 * state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Level;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Lighting;

public static partial class Engine_LevelShadowMaps
{
    /// <summary>
    /// Written as the first four bytes of every capsule; TryDeserialize rejects any file whose
    /// first little-endian word differs.
    /// </summary>
    public const uint Magic = 0x4D534652; // 'RFSM' on disk
    /// <summary>
    /// WriteToStream always writes this value. Readers still accept version 1, which has a 16-byte
    /// header, 20-byte rect records and a single slice, but IsFileValid requires this version
    /// unless told otherwise.
    /// </summary>
    public const uint Version = 2;
    public const int DefaultAtlasResolution = 2048;
    /// <summary>
    /// Density used from 2048 up to 4096; 36 lights fill a 6x6 tile grid.
    /// </summary>
    public const int DefaultLightsPerMap = 36;

    /// <summary>Largest finite half-float value; the depth stored for "no occluder".</summary>
    public const float MaxHalfDepth = 65504f;
    /// <summary>
    /// Half-float bit pattern for MaxHalfDepth, written into every texel that has no occluder: the
    /// initial bake fill and the 4x4 fallback texture.
    /// </summary>
    private const ushort MaxHalfDepthBits = 0x7BFF;

    /// <summary>
    /// Both values are lazily cached. Null means not read yet, and ReloadConfig resets both to null
    /// so the next access reads them again.
    /// </summary>
    private static int? _configuredAtlasResolution;
    private static int? _configuredLightsPerMap;

    /// <summary>
    /// Each tier is a perfect square, so BakeFromBvh's ceil(sqrt(n)) tiles per row gives a full
    /// grid: 121 is 11x11, 64 is 8x8, 36 is 6x6 and 16 is 4x4. For example, 3000 maps to 36 and 500
    /// maps to 16.
    /// </summary>
    public static int GetLightsPerMapForResolution(int atlasResolution)
    {
        if (atlasResolution >= 8192) return 121;
        if (atlasResolution >= 4096) return 64;
        if (atlasResolution >= DefaultAtlasResolution) return DefaultLightsPerMap;
        return 16;
    }

    public static int GetConfiguredLightsPerMapForResolution(int atlasResolution)
    {
        try
        {
            // This environment variable overrides the resolution tiers and is read on every call;
            // only ConfiguredLightsPerMap caches the result. A value of "500" becomes 256, while
            // "0" or "abc" falls back to the tier table.
            string env = System.Environment.GetEnvironmentVariable("PELDELIX_SHADOW_LIGHTS_PER_MAP") ?? "";
            if (!string.IsNullOrEmpty(env) &&
                int.TryParse(env, NumberStyles.Integer, CultureInfo.InvariantCulture, out int envVal) &&
                envVal >= 1)
            {
                // Same 1..256 range that BakeFromBvh clamps lightsPerMap to, so an override cannot
                // produce a density the baker would change.
                return Math.Clamp(envVal, 1, 256);
            }
        }
        catch (Exception)
        {
            // Ignore environment parsing errors safely
        }

        return GetLightsPerMapForResolution(atlasResolution);
    }

    public static int ConfiguredAtlasResolution
    {
        get
        {
            // Computed only on the first read after startup or ReloadConfig; later reads return
            // the cached value.
            if (_configuredAtlasResolution == null)
            {
                try
                {
                    string env = System.Environment.GetEnvironmentVariable("PELDELIX_SHADOW_RES") ?? "";
                    // A value below 64 or one that does not parse does not fail; it falls through
                    // to the config file. For example, "32" uses the config value and "20000" is
                    // clamped to 16384.
                    if (!string.IsNullOrEmpty(env) &&
                        int.TryParse(env, NumberStyles.Integer, CultureInfo.InvariantCulture, out int val) &&
                        val >= 64)
                    {
                        _configuredAtlasResolution = Math.Clamp(val, 64, 16384);
                    }
                    else
                    {
                        var peldelixConfig = Peldelix.Core.Engine_PeldelixConfig.Read(out _);
                        // Config key with DefaultAtlasResolution as its default, clamped to the
                        // same 64..16384 range as the environment path; 16384 is also the largest
                        // atlas TryDeserialize accepts.
                        int configured = Peldelix.Core.Engine_PeldelixConfig.Int(peldelixConfig, "static_shadow_resolution", DefaultAtlasResolution);
                        _configuredAtlasResolution = Math.Clamp(configured, 64, 16384);
                    }
                }
                catch (Exception)
                {
                    // Any exception during the environment or config read pins the default, so the
                    // property never throws and does not retry until ReloadConfig.
                    _configuredAtlasResolution = DefaultAtlasResolution;
                }
            }

            return _configuredAtlasResolution.Value;
        }
    }

    /// <summary>
    /// Derived from ConfiguredAtlasResolution on first read and then cached separately, which is
    /// why ReloadConfig must clear both fields.
    /// </summary>
    public static int ConfiguredLightsPerMap => _configuredLightsPerMap ??= GetConfiguredLightsPerMapForResolution(ConfiguredAtlasResolution);

    /// <summary>
    /// Call this after changing the environment or config; the next read of either property
    /// recomputes it. It does not touch Current or the bound texture.
    /// </summary>
    public static void ReloadConfig()
    {
        _configuredAtlasResolution = null;
        _configuredLightsPerMap = null;
    }

    /// <summary>
    /// Set by LoadOrClear and HotBindIfActive, and nulled by Clear. Once BindAtlasTexture has
    /// prepared its images the Texels are emptied, so afterwards the container mainly carries the
    /// rects and header values.
    /// </summary>
    public static StaticShadowMapContainer? Current { get; private set; }

    /// <summary>Encode a unit direction as octahedral cube-map UV (0..1 per axis). Must exactly match baker + shader.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 OctahedralUvFromDirection(Vector3 dir)
    {
        // Dividing by the sum of absolute components (held in invL1) projects dir onto the
        // octahedron |x|+|y|+|z|=1, so the input need not be unit length. A zero vector maps to
        // the tile centre.
        float invL1 = Math.Abs(dir.X) + Math.Abs(dir.Y) + Math.Abs(dir.Z);
        if (invL1 < 1e-8f) return new Vector2(0.5f, 0.5f);

        float x = dir.X / invL1;
        float y = dir.Y / invL1;
        float z = dir.Z / invL1;
        // Lower-hemisphere points are folded over the diagonal edges so the whole sphere fits in
        // the square. For example, (0,0,1) gives UV (0.5,0.5), (1,0,0) gives (1,0.5), and (0,0,-1)
        // folds to x=y=1, giving (1,1).
        if (z < 0f)
        {
            float originalX = x;
            float originalY = y;
            // The sign test uses >= 0, so a zero component folds to the positive side;
            // DirectionFromOctahedralUv uses the same convention, which keeps the round trip exact
            // on the axes.
            x = (1f - Math.Abs(originalY)) * (originalX >= 0f ? 1f : -1f);
            y = (1f - Math.Abs(originalX)) * (originalY >= 0f ? 1f : -1f);
        }

        return new Vector2(x * 0.5f + 0.5f, y * 0.5f + 0.5f);
    }

    /// <summary>Decode octahedral cube-map UV back to a unit direction (inverse of OctahedralUvFromDirection).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector3 DirectionFromOctahedralUv(Vector2 uv)
    {
        float x = uv.X * 2f - 1f;
        float y = uv.Y * 2f - 1f;
        // z is recovered from the octahedron constraint, and a negative z means the UV lies in one
        // of the folded outer triangles. For example, UV (1,1) gives x=y=1 and z=-1, which unfolds
        // to (0,0,-1).
        float z = 1f - Math.Abs(x) - Math.Abs(y);
        if (z < 0f)
        {
            float originalX = x;
            // originalX is needed because x is overwritten before y's formula reads it; y itself
            // is unchanged until the last assignment, so it is read directly.
            x = (1f - Math.Abs(y)) * (originalX >= 0f ? 1f : -1f);
            y = (1f - Math.Abs(originalX)) * (y >= 0f ? 1f : -1f);
        }

        // Normalising turns the octahedron point back into a unit vector; for example, (0.5,0.5,0)
        // becomes about (0.707,0.707,0).
        return new Vector3(x, y, z).Normalized();
    }

    /// <summary>Clamp sampled UV into the atlas rect with mirror-aware wrap (matches baker + shader).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 WrapOctahedralUv(Vector2 uv)
    {
        float x = uv.X;
        float y = uv.Y;
        // Crossing the left or right edge reflects x and flips y, which follows the octahedral
        // fold so that the texel across the edge is the true neighbouring direction. For example,
        // (-0.1,0.3) becomes (0.1,0.7) and (1.2,0.4) becomes (0.8,0.6).
        if (x < 0f)
        {
            x = -x;
            y = 1f - y;
        }
        else if (x > 1f)
        {
            x = 2f - x;
            y = 1f - y;
        }

        // Y is handled after X, so a corner sample outside both ranges is reflected on both axes
        // in turn.
        if (y < 0f)
        {
            y = -y;
            x = 1f - x;
        }
        else if (y > 1f)
        {
            y = 2f - y;
            x = 1f - x;
        }

        // The final clamp handles overshoot larger than one tile width, which a single reflection
        // cannot bring back inside 0..1.
        return new Vector2(Mathf.Clamp(x, 0f, 1f), Mathf.Clamp(y, 0f, 1f));
    }

    /// <summary>Root folder for automatically generated static shadow capsules (inside the active title's cache directory).</summary>
    public static string CacheShadowsDirectory =>
        Path.Combine(Engine_Title.Active.CacheDirectory, "shadows");

    /// <summary>Capsule path relative to CacheShadowsDirectory: mirrors world/level/scenario (GDB disambiguates identical scenario names).</summary>
    public static string GetShadowMapRelativePath(LevelEntry level, string gdbPath = "")
    {
        // An empty world uses the fixed default segment. World and scenario always pass through
        // SanitizeSegment, while a non-empty level path keeps its case and characters after slash
        // normalisation.
        string world = SanitizeSegment(level.World.Length != 0 ? level.World : "albion");
        // Backslashes are normalised and outer slashes trimmed, so "Levels\\Town\\" becomes
        // "Levels/Town".
        string levelPath = level.LevelPath.Replace('\\', '/').Trim('/');
        if (levelPath.Length == 0)
            levelPath = SanitizeSegment(level.Name);
        string scenario = SanitizeSegment(level.Scenario.Length != 0 ? level.Scenario : "default");
        // The GDB file name is added to the scenario only when it differs, case-insensitively,
        // from both the last level folder and the scenario itself.
        if (gdbPath.Length != 0)
        {
            string gdbKey = SanitizeSegment(Path.GetFileNameWithoutExtension(gdbPath));
            string levelDir = SanitizeSegment(Path.GetFileName(levelPath));
            if (gdbKey.Length != 0
                && !gdbKey.Equals(levelDir, StringComparison.OrdinalIgnoreCase)
                && !gdbKey.Equals(scenario, StringComparison.OrdinalIgnoreCase))
            {
                // For example, with scenario "default", GDB ".../Quest1.gdb" and level path
                // "Levels/Town", gdbKey is "quest1" and levelDir is "town". They differ, so the
                // result is ".../Levels/Town/default_quest1.shadows".
                scenario = scenario + "_" + gdbKey;
            }
        }

        return $"{world}/{levelPath}/{scenario}.shadows";
    }

    /// <summary>
    /// The relative path is converted to platform separators and rooted under the cache folder.
    /// LoadOrClear and HotBindIfActive also use this exact string as the active scenario key.
    /// </summary>
    public static string GetShadowMapDiskPath(LevelEntry level, string gdbPath = "")
    {
        string rel = GetShadowMapRelativePath(level, gdbPath)
            .Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(CacheShadowsDirectory, rel);
    }

    /// <summary>res:// path of the optional committed baked atlas (<c>assets/ShadowMaps/&lt;world&gt;/&lt;level&gt;/&lt;scenario&gt;.shadows</c>), scenario-isolated by GDB.</summary>
    public static string GetShadowMapResourcePath(LevelEntry level, string gdbPath = "") =>
        "res://assets/ShadowMaps/" + GetShadowMapRelativePath(level, gdbPath);

    private static string SanitizeSegment(string value)
    {
        // Blank input yields "default". Otherwise the text is trimmed and lowercased, and every
        // character other than a letter, digit, '_', '-' or '/' becomes '_'; for example, " My
        // Level! " becomes "my_level_".
        if (string.IsNullOrWhiteSpace(value)) return "default";
        char[] chars = value.Trim().ToLowerInvariant().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '/') chars[i] = '_';
        }
        return new string(chars);
    }

    /// <summary>
    /// The buffer uses the capsule formula: 32 bytes plus 24 per light plus 2 bytes per texel per
    /// slice. For a 2048 atlas with 36 lights and one slice that is 32+864+8,388,608 = 8,389,504
    /// bytes. The MemoryStream wraps this fixed array, so WriteToStream cannot grow it.
    /// </summary>
    public static byte[] Serialize(StaticShadowMapContainer container)
    {
        int lightCount = container.LightRects.Count;
        // A SliceCount below 1 counts as one, here and in WriteToStream and BindAtlasTexture.
        int sliceCount = Math.Max(1, container.SliceCount);
        int sliceTexels = container.AtlasSize * container.AtlasSize;
        byte[] bytes = new byte[32 + lightCount * 24 + sliceCount * sliceTexels * 2];
        using var ms = new MemoryStream(bytes, writable: true);
        WriteToStream(ms, container);
        return bytes;
    }

    /// <summary>Stream the container as it is encoded: 32-byte header, the sorted rect table, then the texels in 256 KiB chunks,
    /// so the whole file never has to exist as one heap array.</summary>
    public static void WriteToStream(Stream stream, StaticShadowMapContainer container)
    {
        int lightCount = container.LightRects.Count;
        int sliceCount = Math.Max(1, container.SliceCount);
        int sliceTexels = container.AtlasSize * container.AtlasSize;
        // The header and the rect table are built in one array so they go out in a single Write
        // ahead of the texels.
        byte[] prefix = new byte[32 + lightCount * 24];
        Span<byte> hdr = prefix.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.Slice(0, 4), Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.Slice(4, 4), Version);
        // Offsets 8 to 31 hold atlas size, slice count, light count, lights per map and the two
        // reach scales; TryDeserialize and TryReadHeader read the same offsets for version 2.
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.Slice(8, 4), (uint)container.AtlasSize);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.Slice(12, 4), (uint)sliceCount);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.Slice(16, 4), (uint)lightCount);
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.Slice(20, 4), (uint)container.LightsPerMap);
        BinaryPrimitives.WriteSingleLittleEndian(hdr.Slice(24, 4), container.PlacedReachScale);
        BinaryPrimitives.WriteSingleLittleEndian(hdr.Slice(28, 4), container.BuildingInteriorReachScale);

        // Keys are sorted so the same set of lights always produces the same bytes, whatever the
        // dictionary's enumeration order.
        var keys = new List<ulong>(container.LightRects.Keys);
        keys.Sort();
        int ptr = 32;
        foreach (ulong key in keys)
        {
            // Each 24-byte record holds the 8-byte key, then rect X and Y (UV of the tile's first
            // inner texel), Z (UV size) and W (slice index stored as a float).
            Vector4 rect = container.LightRects[key];
            BinaryPrimitives.WriteUInt64LittleEndian(hdr.Slice(ptr, 8), key);
            BinaryPrimitives.WriteSingleLittleEndian(hdr.Slice(ptr + 8, 4), rect.X);
            BinaryPrimitives.WriteSingleLittleEndian(hdr.Slice(ptr + 12, 4), rect.Y);
            BinaryPrimitives.WriteSingleLittleEndian(hdr.Slice(ptr + 16, 4), rect.Z);
            BinaryPrimitives.WriteSingleLittleEndian(hdr.Slice(ptr + 20, 4), rect.W);
            ptr += 24;
        }

        stream.Write(hdr);

        // The texels are reinterpreted as bytes without a copy, and the count is limited to the
        // smaller of the array length and the header's slices times texels per slice.
        ReadOnlySpan<byte> texelBytes = MemoryMarshal.AsBytes(container.Texels.AsSpan(0, Math.Min(container.Texels.Length, sliceCount * sliceTexels)));
        // Texels go out 1<<18 bytes per Write, so one 2048x2048 slice (8 MiB) takes 32 writes.
        const int IoChunk = 1 << 18;
        for (int off = 0; off < texelBytes.Length; off += IoChunk)
        {
            stream.Write(texelBytes.Slice(off, Math.Min(IoChunk, texelBytes.Length - off)));
        }
    }

    /// <summary>Write the container to a temporary file beside <paramref name="diskPath"/>, then move it into place;
    /// the temporary file is removed if anything fails.</summary>
    public static void WriteToFileAtomic(string diskPath, StaticShadowMapContainer container)
    {
        // The parent folder is created first; a bare file name yields an empty directory, and this
        // step is skipped.
        string? dir = Path.GetDirectoryName(diskPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // A GUID in "N" form gives every writer its own temporary name, so concurrent writes of
        // the same capsule never share a file.
        string tmp = diskPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, System.IO.FileAccess.Write, FileShare.None, 1 << 16))
                WriteToStream(fs, container);
            // The stream is complete before the move, so anything opening diskPath sees the
            // previous file or the finished one, never a stream being written.
            File.Move(tmp, diskPath, overwrite: true);
        }
        catch
        {
            // Failure to delete the temporary file is swallowed so that the original exception is
            // the one rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> bytes, out StaticShadowMapContainer? container, out string error)
    {
        // Outputs are set first, so every false return leaves container null.
        container = null;
        error = string.Empty;

        // 16 bytes is the whole version 1 header; version 2 is checked against 32 bytes below.
        if (bytes.Length < 16)
        {
            error = "file truncated (< 16-byte header)";
            return false;
        }

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(0, 4));
        if (magic != Magic)
        {
            error = $"invalid magic 0x{magic:X8}";
            return false;
        }

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(4, 4));
        // Only versions 1 and 2 parse; any other value fails before the layout is read.
        if (version != 1 && version != 2)
        {
            error = $"unsupported version {version}";
            return false;
        }

        if (version == 2)
        {
            if (bytes.Length < 32)
            {
                error = "file truncated (< 32-byte header v2)";
                return false;
            }

            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(8, 4));
            int slices = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(12, 4));
            int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(16, 4));
            int lightsPerMap = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(20, 4));
            float placedReach = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(24, 4));
            float interiorReach = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(28, 4));

            // Sizes are range-checked before they are multiplied. lightsPerMap and the reach
            // values are taken as read, without checks.
            if (size <= 0 || size > 16384 || slices <= 0 || slices > 256 || count < 0 || count > 65536)
            {
                error = $"invalid header dimensions (atlas={size}, slices={slices}, lights={count})";
                return false;
            }

            // Computed in long arithmetic. The file may be longer than this; trailing bytes are
            // ignored here but make IsFileValid fail. A 2048 atlas with one slice and 36 lights
            // needs 8,389,504 bytes.
            long required = 32L + (long)count * 24L + (long)slices * size * size * 2L;
            if (bytes.Length < required)
            {
                error = $"truncated payload (got {bytes.Length} bytes, expected {required})";
                return false;
            }

            // If a key repeats, the indexer lets the later record win instead of throwing.
            var rects = new Dictionary<ulong, Vector4>(count);
            int ptr = 32;
            for (int i = 0; i < count; i++)
            {
                ulong key = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(ptr, 8));
                float u = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(ptr + 8, 4));
                float v = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(ptr + 12, 4));
                float w = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(ptr + 16, 4));
                float layer = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(ptr + 20, 4));
                rects[key] = new Vector4(u, v, w, layer);
                ptr += 24;
            }

            int totalTexels = slices * size * size;
            var texels = new ushort[totalTexels];
            var texelSource = bytes.Slice(ptr, totalTexels * 2);
            // Raw byte copy into the ushort array, with no per-texel conversion.
            texelSource.CopyTo(MemoryMarshal.AsBytes(texels.AsSpan()));

            container = new StaticShadowMapContainer
            {
                AtlasSize = size,
                SliceCount = slices,
                LightsPerMap = lightsPerMap,
                PlacedReachScale = placedReach,
                BuildingInteriorReachScale = interiorReach,
                LightRects = rects,
                Texels = texels
            };
            return true;
        }

        // The version 1 layout has the size at offset 8 and the light count at offset 12, with no
        // slice, density or reach fields.
        int size1 = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(8, 4));
        int count1 = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(12, 4));

        if (size1 <= 0 || size1 > 16384 || count1 < 0 || count1 > 65536)
        {
            error = $"invalid header dimensions (atlas={size1}, lights={count1})";
            return false;
        }

        // For example, a 1024 atlas with 10 lights needs 16+200+2,097,152 = 2,097,368 bytes.
        long required1 = 16L + (long)count1 * 20L + (long)size1 * size1 * 2L;
        if (bytes.Length < required1)
        {
            error = $"truncated payload (got {bytes.Length} bytes, expected {required1})";
            return false;
        }

        var rects1 = new Dictionary<ulong, Vector4>(count1);
        int p1 = 16;
        for (int i = 0; i < count1; i++)
        {
            ulong key = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(p1, 8));
            float u = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(p1 + 8, 4));
            float v = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(p1 + 12, 4));
            float w = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(p1 + 16, 4));
            // Version 1 rects carry no slice, so W is 0 and every light samples slice 0.
            rects1[key] = new Vector4(u, v, w, 0f);
            p1 += 20;
        }

        int totalTexels1 = size1 * size1;
        var texels1 = new ushort[totalTexels1];
        var texelSource1 = bytes.Slice(p1, totalTexels1 * 2);
        texelSource1.CopyTo(MemoryMarshal.AsBytes(texels1.AsSpan()));

        // Missing version 2 fields get defaults: one slice, density equal to the light count (at
        // least 1), and reach scales of 1.0. Because IsFileValid defaults to version 2, a version
        // 1 capsule still loads but LoadOrClear reports it as stale.
        container = new StaticShadowMapContainer
        {
            AtlasSize = size1,
            SliceCount = 1,
            LightsPerMap = Math.Max(1, count1),
            PlacedReachScale = 1.0f,
            BuildingInteriorReachScale = 1.0f,
            LightRects = rects1,
            Texels = texels1
        };
        return true;
    }

    /// <summary>Parse the baked-atlas header alone (16-32 bytes) without reading the payload. Returns false when the file is
    /// missing, truncated or unreadable; magic and version are reported as read and checked by <see cref="IsFileValid(string, int, int, float, float, uint)"/>.</summary>
    public static bool TryReadHeader(string filePath, out uint magic, out uint version, out int atlasSize,
        out int sliceCount, out int lightCount, out int lightsPerMap, out float placedReach, out float interiorReach)
    {
        // Outputs are zeroed so that every false return leaves them at zero.
        magic = 0; version = 0; atlasSize = 0; sliceCount = 0; lightCount = 0; lightsPerMap = 0; placedReach = 0f; interiorReach = 0f;
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
            if (fs.Length < 16L) return false;
            // One 32-byte stack buffer is read; Read may return fewer bytes, so n decides how much
            // of the header can be used.
            Span<byte> header = stackalloc byte[32];
            int n = fs.Read(header);
            if (n < 16) return false;
            magic = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(0, 4));
            version = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(4, 4));
            atlasSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(8, 4));
            // Version 1 returns after 16 bytes with defaults for the missing fields. Any other
            // version, known or not, is parsed with the version 2 layout, and the magic is not
            // compared here.
            if (version == 1)
            {
                sliceCount = 1;
                lightCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12, 4));
                lightsPerMap = Math.Max(1, lightCount);
                placedReach = 1.0f;
                interiorReach = 1.0f;
                return true;
            }
            if (n < 32) return false;
            sliceCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12, 4));
            lightCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(16, 4));
            lightsPerMap = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(20, 4));
            placedReach = BinaryPrimitives.ReadSingleLittleEndian(header.Slice(24, 4));
            interiorReach = BinaryPrimitives.ReadSingleLittleEndian(header.Slice(28, 4));
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Convenience overload that discards slice count, density and reach values.
    /// </summary>
    public static bool TryReadHeader(string filePath, out uint magic, out uint version, out int atlasSize, out int lightCount)
    {
        return TryReadHeader(filePath, out magic, out version, out atlasSize, out _, out lightCount, out _,
            out _, out _);
    }

    /// <summary>True when <paramref name="filePath"/> carries a baked atlas with exactly <paramref name="expectedVersion"/>, resolution
    /// <paramref name="expectedResolution"/>, light density <paramref name="expectedLightsPerMap"/> and reach stamps matching the
    /// given values, and its length is exactly what its header describes.</summary>
    public static bool IsFileValid(string filePath, int expectedResolution, int expectedLightsPerMap, float expectedPlacedReach, float expectedInteriorReach, uint expectedVersion = Version)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
        try
        {
            var info = new FileInfo(filePath);
            // Files shorter than 32 bytes are rejected before the header is parsed.
            if (info.Length < 32) return false;
            if (!TryReadHeader(filePath, out uint magic, out uint version, out int atlasSize, out int sliceCount, out int lightCount, out int lightsPerMap, out float placedReach, out float interiorReach)) return false;
            // The reach values are compared within 0.001: 1.0 against 1.0005 passes, while 1.002
            // fails. Any difference in magic, version, resolution, density or reach marks the
            // capsule as stale.
            if (magic != Magic || version != expectedVersion || atlasSize != expectedResolution || lightsPerMap != expectedLightsPerMap || sliceCount <= 0
                || MathF.Abs(placedReach - expectedPlacedReach) >= 0.001f
                || MathF.Abs(interiorReach - expectedInteriorReach) >= 0.001f) return false;
            // The length must match the version 2 size formula exactly, so both missing and extra
            // bytes make the file invalid.
            long requiredBytes = 32L + (long)lightCount * 24L +
                                 (long)sliceCount * atlasSize * atlasSize * 2L;
            return info.Length == requiredBytes;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Validity against the configured light density and the live reach values.</summary>
    public static bool IsFileValid(string filePath, int expectedResolution, uint expectedVersion = Version)
    {
        // Uses the environment or tier density for this resolution, not the cached
        // ConfiguredLightsPerMap, plus the current reach values from Engine_LevelLights.
        return IsFileValid(filePath, expectedResolution, GetConfiguredLightsPerMapForResolution(expectedResolution),
            Engine_LevelLights.PlacedRange, Engine_LevelLights.BuildingInteriorReachScale, expectedVersion);
    }

    /// <summary>Load the static shadow atlas for a level (cache capsule, then committed asset) or clear it.
    /// Returns true iff the cache capsule matches the current settings.</summary>
    public static bool LoadOrClear(LevelEntry level, string gdbPath)
    {
        // Test hosts return at once without touching Current, the textures or the scenario key.
        if (Engine_AppRoot.IsTestHost) return true;

        // Android shadow-bake policy: levels ignore baked shadows.
        if (AndroidBakedShadows.LevelsIgnoreBakes)
        {
            // This is the non-preserving Clear, so the scenario key is emptied and HotBindIfActive
            // also drops later bakes while this policy holds.
            Clear();
            return true;
        }

        string diskPath = GetShadowMapDiskPath(level, gdbPath);
        // Validity is checked only for the primary cache path, before any fallback. If the bytes
        // come from a fallback, the primary file did not exist, so the return value is false and
        // the caller treats the capsule as not current.
        bool valid = IsFileValid(diskPath, ConfiguredAtlasResolution, ConfiguredLightsPerMap, Engine_LevelLights.PlacedRange, Engine_LevelLights.BuildingInteriorReachScale, Version);

        // Publish the active scenario before loading, so a background bake for this level can hot-bind later.
        lock (ActiveScenarioGate) { _activeScenarioKey = diskPath; }

        // Cache capsule first (with, then without the GDB key), then the committed resource asset.
        byte[]? bytes = File.Exists(diskPath) ? File.ReadAllBytes(diskPath) : null;
        // Records where the bytes came from, for the log messages only.
        string loadedPath = diskPath;
        // Search order is cache with GDB key, cache without it, resource with GDB key, resource
        // without it. Each without-key variant is tried only when a GDB path was given and the
        // path actually differs.
        if (bytes == null && gdbPath.Length != 0)
        {
            string diskPathNoGdb = GetShadowMapDiskPath(level, string.Empty);
            if (!diskPathNoGdb.Equals(diskPath, StringComparison.OrdinalIgnoreCase) && File.Exists(diskPathNoGdb))
            {
                bytes = File.ReadAllBytes(diskPathNoGdb);
                loadedPath = diskPathNoGdb;
            }
        }
        if (bytes == null)
        {
            string resPath = GetShadowMapResourcePath(level, gdbPath);
            bytes = TryReadShadowMapBytes(resPath);
            loadedPath = resPath;
            if (bytes == null && gdbPath.Length != 0)
            {
                string resPathNoGdb = GetShadowMapResourcePath(level, string.Empty);
                if (!resPathNoGdb.Equals(resPath, StringComparison.OrdinalIgnoreCase))
                {
                    bytes = TryReadShadowMapBytes(resPathNoGdb);
                    if (bytes != null) loadedPath = resPathNoGdb;
                }
            }
        }

        if (bytes == null)
        {
            // Keeps the scenario key published above, so a background bake for this same level can
            // still hot-bind when it finishes.
            Clear(preserveActiveScenario: true);
            GD.Print($"[shadow-map] {level}: no baked static shadow map at {loadedPath} (queuing background GPU bake)");
            return false;
        }

        // An unreadable capsule is handled like a missing one: atlas cleared, key kept, false
        // returned.
        if (!TryDeserialize(bytes, out var container, out string error))
        {
            Clear(preserveActiveScenario: true);
            GD.Print($"[shadow-map] {level}: failed to read {loadedPath} ({error})");
            return false;
        }

        // Current is swapped before the upload is queued, so readers of Current see the new rects
        // immediately.
        var previous = Current;
        Current = container;
        // Release the previous atlas's texels and texture so two full atlases are never retained.
        if (previous != null && !ReferenceEquals(previous, container))
        {
            // Emptying the old container's texels and texture reference lets that memory go even
            // if something still holds the old container.
            previous.Texels = Array.Empty<ushort>();
            previous.RuntimeTextureArray = null;
        }
        // The images are prepared and the upload queued first; the light table then rebinds to the
        // container's rects.
        BindAtlasTexture(container);
        Engine_LightTable.RebindShadowMap(container);

        GD.Print($"[shadow-map] {level}: loaded {container!.AtlasSize}x{container.AtlasSize} static shadow atlas " +
                 $"({container.LightRects.Count} lights) from {loadedPath}");
        // Reports the validity computed earlier for the primary path, not whether loading
        // succeeded.
        return valid;
    }

    /// <summary>Install a freshly baked atlas for whichever scenario is currently live (streamed background bakes after a swap).</summary>
    public static void HotBindIfActive(LevelEntry level, string? gdbPath, StaticShadowMapContainer container)
    {
        // Recomputes the disk path from the same inputs LoadOrClear used, so the key comparison
        // below matches only the same level, scenario and GDB.
        string diskPath = GetShadowMapDiskPath(level, gdbPath);
        bool active;
        // The lock pairs with the writes in LoadOrClear and Clear. The Android policy is checked
        // again because it may have switched after the bake started.
        lock (ActiveScenarioGate)
            active = !AndroidBakedShadows.LevelsIgnoreBakes && string.Equals(_activeScenarioKey, diskPath, StringComparison.OrdinalIgnoreCase);
        if (!active || Engine_AppRoot.IsTestHost)
        {
            // A bake for a scenario that is no longer live still drops its texels, so the unused
            // atlas does not keep its memory; nothing is bound.
            container.Texels = Array.Empty<ushort>();
            return;
        }

        // Same swap and release as LoadOrClear, so two full atlases are not retained.
        var previous = Current;
        Current = container;
        if (previous != null && !ReferenceEquals(previous, container))
        {
            previous.Texels = Array.Empty<ushort>();
            previous.RuntimeTextureArray = null;
        }
        // Size and light count are read before binding, for the log line.
        int atlasSize = container.AtlasSize;
        int lightCount = container.LightRects.Count;

        BindAtlasTexture(container);
        Engine_LightTable.RebindShadowMap(container);
        GD.Print($"[shadow-map] {level}: hot-bound background GPU static shadow atlas ({atlasSize}x{atlasSize}, {lightCount} lights)");
    }

    /// <summary>
    /// The public Clear also forgets the active scenario, so pending background bakes will not
    /// hot-bind.
    /// </summary>
    public static void Clear() => Clear(preserveActiveScenario: false);

    /// <summary>
    /// Shared by the public Clear and the failure paths of LoadOrClear; those paths pass true to
    /// keep the key for a queued bake.
    /// </summary>
    private static void Clear(bool preserveActiveScenario)
    {
        if (!preserveActiveScenario)
        {
            lock (ActiveScenarioGate) { _activeScenarioKey = string.Empty; }
        }
        // Drop cached per-model triangle arrays too.
        ModelTriangleCache.Clear();
        // Current is nulled before the old container is stripped, so readers never see a container
        // whose texels are being emptied.
        var previous = Current;
        Current = null;
        if (previous != null)
        {
            previous.Texels = Array.Empty<ushort>();
            previous.RuntimeTextureArray = null;
        }
        // The light table is told there is no atlas before the texture reverts to the fallback.
        Engine_LightTable.RebindShadowMap(null);
        // Test hosts skip the GPU fallback upload.
        if (!Engine_AppRoot.IsTestHost)
            BindAtlasTexture(null);
    }

    private static byte[]? TryReadShadowMapBytes(string resPath)
    {
        try
        {
            string filesystemPath = ProjectSettings.GlobalizePath(resPath);
            if (File.Exists(filesystemPath))
                return File.ReadAllBytes(filesystemPath);
        }
        catch (Exception)
        {
            // Fall through to Godot's FileAccess; packed resources may still resolve the path.
        }

        return Godot.FileAccess.FileExists(resPath)
            ? Godot.FileAccess.GetFileAsBytes(resPath)
            : null;
    }

    /// <summary>RenderingDevice RID of the bound atlas texture, resolved on the render thread.</summary>
    public static Rid ActiveAtlasRdRid { get; private set; }

    /// <summary>Bumped whenever the bound atlas texture is replaced (load, hot-bind or clear).</summary>
    public static int AtlasGeneration { get; private set; }

    /// <summary>
    /// Guards _activeScenarioKey, which the load path writes and HotBindIfActive reads from baking
    /// threads.
    /// </summary>
    private static readonly object ActiveScenarioGate = new();
    /// <summary>
    /// Disk path of the scenario currently shown, as built by GetShadowMapDiskPath; empty means
    /// none.
    /// </summary>
    private static string _activeScenarioKey = string.Empty;

    /// <summary>Edge length of the bound atlas (4 for the fallback texture).</summary>
    public static int ActiveAtlasSize { get; private set; } = 4;

    /// <summary>
    /// Created once and reused while still a valid instance; ReleasePreviousBoundAtlas never
    /// disposes it.
    /// </summary>
    private static Texture2DArray? _fallbackTextureArray;
    /// <summary>
    /// Real atlas currently bound, kept so it can be disposed when replaced.
    /// </summary>
    private static Texture2DArray? _boundAtlasTextureArray;

    /// <summary>Turn the container's half-float depth texels into one image per slice and queue the GPU upload; a null
    /// container binds the 4x4 fallback texture.</summary>
    private static void BindAtlasTexture(StaticShadowMapContainer? container)
    {
        // A null container binds the fallback through the same upload queue, with the minimum
        // 4096-byte budget.
        if (container == null)
        {
            Engine_ServerSyncs.RunGpuUpload(4096L, () => BindAtlasTextureOnMainThread(null, null));
            return;
        }

        int sliceCount = Math.Max(1, container.SliceCount);
        int sliceTexels = container.AtlasSize * container.AtlasSize;
        int sliceBytes = sliceTexels * 2; // half-float depth texels

        // Returns without binding when the texels are short. This includes a container already
        // bound once, since binding empties its texels.
        if (container.Texels.Length < sliceCount * sliceTexels)
            return;

        Image[] preparedSlices = new Image[sliceCount];
        // Byte estimate for the upload queue: a 2048 atlas with two slices gives 2·8,388,608 =
        // 16,777,216.
        long atlasUploadBytes = Math.Max(4096L, (long)sliceCount * sliceBytes);
        try
        {
            for (int sliceIndex=0; sliceIndex<sliceCount; sliceIndex++)
            {
                // Each slice gets its own byte array for Image.CreateFromData. Format Rh is one
                // 16-bit float channel, matching the half-float depth texels.
                byte[] byteData = new byte[sliceBytes];
                MemoryMarshal.AsBytes(container.Texels.AsSpan(sliceIndex * sliceTexels, sliceTexels)).CopyTo(byteData);
                preparedSlices[sliceIndex] = Image.CreateFromData(container.AtlasSize, container.AtlasSize, useMipmaps: false, Image.Format.Rh, byteData);
            }

            // The CPU texels are released once the images hold the data; from here AtlasCensus
            // reports 0 bytes for this container.
            container.Texels = Array.Empty<ushort>();
            Engine_ServerSyncs.RunGpuUpload(atlasUploadBytes, () => BindAtlasTextureOnMainThread(container, preparedSlices));
        }
        finally
        {
            for (int i = 0; i < preparedSlices.Length; i++) preparedSlices[i]?.Dispose();
        }
    }

    private static void BindAtlasTextureOnMainThread(StaticShadowMapContainer? container,
        Image[]? preparedSlices)
    {
        // The null container, missing slices and empty slices cases all bind the fallback.
        if (container == null || preparedSlices == null || preparedSlices.Length == 0)
        {
            if (_fallbackTextureArray == null || !GodotObject.IsInstanceValid(_fallbackTextureArray))
            {
                // 16 texels at maximum depth, so every lookup reads as having no occluder.
                ushort[] fallbackTexels = new ushort[16]; // 4x4 texels at maximum depth
                Array.Fill<ushort>(fallbackTexels, MaxHalfDepthBits);

                byte[] byteData = new byte[32]; // 4x4 texels, 2 bytes each
                MemoryMarshal.AsBytes(fallbackTexels.AsSpan()).CopyTo(byteData);

                var image = Image.CreateFromData(4, 4, useMipmaps: false, Image.Format.Rh, byteData);
                // The image is disposed once CreateFromImages has copied it into the texture
                // array.
                using (image)
                {
                    var arr = new Texture2DArray();
                    var images = new Godot.Collections.Array<Image> { image };
                    arr.CreateFromImages(images);
                    images.Clear();
                    _fallbackTextureArray = arr;
                }
            }

            // Global shader parameter that the shaders sample; the real atlas is bound under the
            // same name below.
            RenderingServer.GlobalShaderParameterSet("fable_static_shadow_atlas", _fallbackTextureArray);
            // The fallback is passed only as a RID, with a null replacement, so
            // _boundAtlasTextureArray is cleared and ActiveAtlasSize becomes 4.
            ReleasePreviousBoundAtlas(null, _fallbackTextureArray.GetRid(), 4);
            return;
        }

        // The Godot array only lends the slices to CreateFromImages and is cleared in finally so
        // it holds no references afterwards.
        var godotArray = new Godot.Collections.Array<Image>();
        var liveTextureArray = new Texture2DArray();
        Error err;
        try
        {
            for (int i = 0; i < preparedSlices.Length; i++) godotArray.Add(preparedSlices[i]);
            err = liveTextureArray.CreateFromImages(godotArray);
        }
        finally
        {
            godotArray.Clear();
        }

        if (err == Error.Ok)
        {
            // Stored on the container so the texture stays referenced while the container is
            // Current.
            container.RuntimeTextureArray = liveTextureArray;
            RenderingServer.GlobalShaderParameterSet("fable_static_shadow_atlas", liveTextureArray);
            ReleasePreviousBoundAtlas(liveTextureArray, liveTextureArray.GetRid(), Math.Max(1, container.AtlasSize));
        }
        else
        {
            // On failure the new texture is disposed, and the previous binding, size and
            // generation stay as they were.
            liveTextureArray.Dispose();
            GD.PrintErr($"[shadow-map] failed to create Texture2DArray from {preparedSlices.Length} slices: {err}");
        }
    }

    private static void ReleasePreviousBoundAtlas(Texture2DArray? replacement, Rid texRid, int atlasSize)
    {
        // Bookkeeping happens on the calling thread: swap the tracked texture, record the edge
        // length and bump the generation.
        var previous = _boundAtlasTextureArray;
        _boundAtlasTextureArray = replacement;
        ActiveAtlasSize = atlasSize;
        // Consumers compare AtlasGeneration to notice that the bound texture changed.
        AtlasGeneration++;

        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            // The RenderingDevice RID can only be resolved on the render thread; an invalid
            // texture RID yields default.
            ActiveAtlasRdRid = texRid.IsValid ? RenderingServer.TextureGetRdTexture(texRid) : default(Rid);
            // Only a different real atlas is disposed, never the replacement or the fallback.
            // Disposal is queued with CallDeferred from inside the render-thread callback, so it
            // follows the RID switch.
            if (previous != null && !ReferenceEquals(previous, replacement) && !ReferenceEquals(previous, _fallbackTextureArray))
            {
                Callable.From(() =>
                {
                    if (GodotObject.IsInstanceValid(previous))
                        previous.Dispose();
                }).CallDeferred();
            }
        }));
    }

    /// <summary>
    /// Object-space caster triangles per model, keyed case-insensitively by path, with a
    /// "tree_shadow|" prefix for tree shadow models. Null values mark models that cast nothing;
    /// every clear method and Clear empty it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Vector3[]> ModelTriangleCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Empties the same cache as ClearBakeCaches.
    /// </summary>
    internal static void ClearBakeTriangles() => ModelTriangleCache.Clear();

    /// <summary>Memory census of the current atlas: (container count, texel bytes).</summary>
    internal static (long Count, long Bytes) AtlasCensus()
    {
        // Current is read once so that the count and the byte total describe the same container.
        var atlas = Current;
        (int count, long bytes) = atlas != null ? (1, atlas.Texels.Length * 2L) : (0, 0L);
        return (count, bytes);
    }

    /// <summary>Memory census of the cached model triangle sets: (entry count, vertex bytes).</summary>
    internal static (long Count, long Bytes) TriangleCensus()
    {
        long count = 0, bytes = 0;
        foreach (var tris in ModelTriangleCache.Values)
        {
            count++;
            // Each vertex is a Vector3 of three floats, so 12 bytes; null entries count as zero
            // bytes.
            bytes += (tris?.Length ?? 0) * 12L;
        }
        return (count, bytes);
    }

    #region Lighting bake from BvhTree

    /// <summary>AABB within which a bake light can contribute to shadows (placed point-light range, or spot-cone cap).</summary>
    public static void ComputeBakeLightBounds(in BakeLightSpec light, out Vector3 boxMin, out Vector3 boxMax)
    {
        // A negative range is treated as 0, giving a box of zero size at the origin.
        float r = MathF.Max(0f, light.MaxRange);
        // Point lights, and spots whose limit is not positive (cones of 90° or wider), use a cube
        // of half-width r around the origin.
        if (!light.IsSpot || light.SpotCosLimit <= 0f)
        {
            var e = new Vector3(r, r, r);
            boxMin = light.WorldOrigin - e;
            boxMax = light.WorldOrigin + e;
            return;
        }

        // Cone of light (not just axis dir+r): endpoint per unit axis/direction via sign-specific support terms.
        var f = light.SpotForward.Normalized();
        // The cosine is clamped into 0..1 and the sine derived from it, so the support terms stay
        // real.
        float cosC = Math.Clamp(light.SpotCosLimit, 0f, 1f);
        float sinC = MathF.Sqrt(MathF.Max(0f, 1f - cosC * cosC));
        ConeAxisSupport(f.X, cosC, sinC, out float xMin, out float xMax);
        ConeAxisSupport(f.Y, cosC, sinC, out float yMin, out float yMax);
        ConeAxisSupport(f.Z, cosC, sinC, out float zMin, out float zMax);
        // The unit support is scaled by r and padded by 0.05. For f=(0,0,1), cosC=0.5 and r=10, x
        // and y span ±8.66 and z spans 0..10, each padded by 0.05.
        boxMin = new Vector3(
            light.WorldOrigin.X + r * xMin - 0.05f,
            light.WorldOrigin.Y + r * yMin - 0.05f,
            light.WorldOrigin.Z + r * zMin - 0.05f);
        boxMax = new Vector3(
            light.WorldOrigin.X + r * xMax + 0.05f,
            light.WorldOrigin.Y + r * yMax + 0.05f,
            light.WorldOrigin.Z + r * zMax + 0.05f);
    }

    /// <summary>Extent of a cone (axis component <paramref name="axis"/>, half-angle given by cos/sin) along one world axis, per unit length.</summary>
    internal static void ConeAxisSupport(float axis, float cosLimit, float sinLimit, out float minDir, out float maxDir)
    {
        // Largest component along one world axis over unit vectors inside the cone. If that axis
        // is inside the cone (axis ≥ cos), the result is 1; otherwise it is axis·cos +
        // sqrt(1−axis²)·sin, floored at 0 so the apex stays inside the box. For axis 0 with cos
        // 0.5 the range is ±0.866; for axis 1 it is 0..1.
        maxDir = axis >= cosLimit ? 1f : MathF.Max(0f, axis * cosLimit + MathF.Sqrt(MathF.Max(0f, 1f - axis * axis)) * sinLimit);
        float negated = -axis;
        float negatedMax = negated >= cosLimit ? 1f : MathF.Max(0f, negated * cosLimit + MathF.Sqrt(MathF.Max(0f, 1f - negated * negated)) * sinLimit);
        minDir = -negatedMax;
    }

    /// <summary>Octahedral depth from a prebuilt BVH of world triangles (terrain + props). Each light collects the shadow
    /// casters within its range into a local BVH.</summary>
    public static StaticShadowMapContainer BakeFromBvh(BvhTree worldBvh,
        IReadOnlyList<BakeLightSpec> lights,
        int atlasResolution,
        int lightsPerMap,
        float placedReachScale,
        float interiorReachScale,
        Func<bool>? isCancelled = null)
        => BakeFromBvh(worldBvh, lights, atlasResolution, lightsPerMap, placedReachScale, interiorReachScale, isCancelled, liveGameplayPaced: false, gpuSession: null);

    /// <summary>
    /// Full overload: the public ones use no pacing and no GPU session, and the GPU baker also
    /// receives the cancellation callback.
    /// </summary>
    internal static StaticShadowMapContainer BakeFromBvh(BvhTree worldBvh,
        IReadOnlyList<BakeLightSpec> lights,
        int atlasResolution,
        int lightsPerMap,
        float placedReachScale,
        float interiorReachScale,
        Func<bool>? isCancelled,
        bool liveGameplayPaced,
        Engine_GpuBvhBaker.GpuBakeSession? gpuSession)
    {
        // Same limits as the configuration and the capsule reader.
        atlasResolution = Math.Clamp(atlasResolution, 64, 16384);
        lightsPerMap = Math.Clamp(lightsPerMap, 1, 256);

        // Slices are ceil(lights / lightsPerMap) with at least one: 80 lights at 36 per map need 3
        // slices.
        int sliceCount = Math.Max(1, (int)MathF.Ceiling((float)lights.Count / lightsPerMap));
        int sliceTexelCount = atlasResolution * atlasResolution;
        var texels = new ushort[sliceCount * sliceTexelCount];
        // Every texel starts at maximum depth, so tiles never traced (cancelled, no casters,
        // outside a spot cone) read as unshadowed.
        Array.Fill(texels, MaxHalfDepthBits);

        var lightRects = new Dictionary<ulong, Vector4>(lights.Count);
        // With no lights the result is one slice at maximum depth with an empty rect table.
        if (lights.Count == 0)
        {
            return new StaticShadowMapContainer
            {
                AtlasSize = atlasResolution,
                SliceCount = 1,
                LightsPerMap = lightsPerMap,
                PlacedReachScale = placedReachScale,
                BuildingInteriorReachScale = interiorReachScale,
                LightRects = lightRects,
                Texels = texels
            };
        }

        // For a 2048 atlas with 36 lights: 6 tiles per row, 341-texel tiles, 339 inner texels with
        // a one-texel gutter on each side, and 2 texels unused at the right and bottom.
        int tilesPerRow = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(lightsPerMap)));
        int tileTotalSize = atlasResolution / tilesPerRow;
        int innerSize = Math.Max(2, tileTotalSize - 2);
        float invAtlas = 1f / atlasResolution;
        float uvSize = innerSize * invAtlas;

        for (int idx = 0; idx < lights.Count; idx++)
        {
            int sliceIndex = idx / lightsPerMap;
            int localIdx = idx % lightsPerMap;
            int tileX = (localIdx % tilesPerRow) * tileTotalSize;
            int tileY = (localIdx / tilesPerRow) * tileTotalSize;
            // For index 40 at 36 lights per map: slice 1, local 4, tileX 1364, tileY 0, so the
            // rect is (1365/2048, 1/2048, 339/2048, 1).
            lightRects[lights[idx].Key] = new Vector4((tileX + 1) * invAtlas, (tileY + 1) * invAtlas, uvSize, sliceIndex);
        }

        // Octahedral UV spans 2 units across innerSize texels, so this is the width of one texel,
        // used to scale the depth bias.
        float texelAngle = 2f / Math.Max(1, innerSize);

        // Try the GPU baker first (never on test hosts); fall back to the CPU octahedral raycast below.
        if (!Engine_AppRoot.IsTestHost
            && worldBvh.TriangleCount > 0
            && Engine_GpuBvhBaker.TryBakeShadowAtlasGpu(worldBvh, lights, atlasResolution, lightsPerMap,
                tilesPerRow, tileTotalSize, innerSize, sliceTexelCount, texelAngle, texels, isCancelled,
                liveGameplayPaced, gpuSession))
        {
            // When the GPU bake succeeds, its filled texels are returned with the same rects and
            // layout.
            return new StaticShadowMapContainer
            {
                AtlasSize = atlasResolution,
                SliceCount = sliceCount,
                LightsPerMap = lightsPerMap,
                PlacedReachScale = placedReachScale,
                BuildingInteriorReachScale = interiorReachScale,
                LightRects = lightRects,
                Texels = texels
            };
        }

        // A cancelled CPU bake returns the full-size maximum-depth atlas rather than null, and
        // callers must check cancellation themselves.
        if (isCancelled != null && isCancelled()) // honour cancellation before the CPU sweep
        {
            return new StaticShadowMapContainer
            {
                AtlasSize = atlasResolution,
                SliceCount = sliceCount,
                LightsPerMap = lightsPerMap,
                PlacedReachScale = placedReachScale,
                BuildingInteriorReachScale = interiorReachScale,
                LightRects = lightRects,
                Texels = texels
            };
        }

        // Each light writes only inside its own tile, so parallel iterations touch disjoint texels
        // of the shared array.
        Parallel.For(0, lights.Count, i =>
        {
            int sliceIndex = i / lightsPerMap;
            int localIdx = i % lightsPerMap;
            int offsetX = (localIdx % tilesPerRow) * tileTotalSize;
            int offsetY = (localIdx / tilesPerRow) * tileTotalSize;
            int sliceBase = sliceIndex * sliceTexelCount;

            var light = lights[i];
            var worldOrigin = light.WorldOrigin;
            // Gathers shadow-caster triangles in a cube of MaxRange around the origin. Fixtures
            // and light-host instances lack FlagShadowCaster, so a light is not blocked by its own
            // fixture.
            var reach = new Vector3(light.MaxRange, light.MaxRange, light.MaxRange);
            var relevant = new List<BvhTriangle>(256);
            worldBvh.CollectInBounds(worldOrigin - reach, worldOrigin + reach, relevant, BvhTriangle.FlagShadowCaster);
            // With no casters the tile and its gutter keep the initial maximum depth.
            if (relevant.Count == 0) return;

            // A small BVH per light keeps each ray's traversal limited to nearby triangles.
            var localBvh = new BvhTree(relevant);
            var bvh = localBvh;

            float innerInv = 1f / innerSize;
            for (int pixelY = 0; pixelY < innerSize; pixelY++)
            {
                int atlasY = offsetY + 1 + pixelY;
                int baseAtlas = sliceBase + atlasY * atlasResolution;
                // Texel centres: v = (pixelY+0.5)/innerSize, matching the rect whose inner region
                // starts one texel inside the tile.
                float v = (pixelY + 0.5f) * innerInv;
                for (int pixelX = 0; pixelX < innerSize; pixelX++)
                {
                    float u = (pixelX + 0.5f) * innerInv;
                    Vector3 dir = DirectionFromOctahedralUv(new Vector2(u, v));
                    // Directions outside the widened spot cone are skipped and keep maximum depth.
                    if (light.IsSpot && dir.Dot(light.SpotForward) < light.SpotCosLimit)
                        continue;
                    // Hits closer than 0.2 to the origin are ignored, and rays end at the light's
                    // range.
                    if (bvh.TraceClosestHit(worldOrigin, dir, 0.2f, light.MaxRange,
                            out float hitT, out Vector3 hitNormal, 1u, 1u, 0, 0u))
                    {
                        // Glancing hits push the stored depth back: sqrt(1 - d^2) / d grows toward tangent rays (d floored at 0.08, boost capped at 8).
                        float dotN = MathF.Abs(hitNormal.Dot(dir));
                        // With dotN floored at 0.08, the glance term is capped at 8 and is 0 for
                        // head-on hits.
                        float glance = MathF.Min(MathF.Sqrt(MathF.Max(0f, 1f - dotN * dotN)) / MathF.Max(dotN, 0.08f), 8f);
                        // The bias grows with distance, texel width and glance. For hitT 10,
                        // innerSize 339 (texelAngle ≈0.0059) and dotN 1, the depth is
                        // 10+0.025+10·0.0059·0.75 ≈ 10.069; at dotN 0.5 the glance is ≈1.732 and
                        // the depth ≈10.171. Results are capped at MaxHalfDepth.
                        float logged = MathF.Min(hitT + 0.025f + hitT * texelAngle * (0.75f + glance),
                                                 MaxHalfDepth);
                        // Stored as raw half-float bits, which match the Rh texture format used at
                        // upload.
                        texels[baseAtlas + offsetX + 1 + pixelX] = BitConverter.HalfToUInt16Bits((Half)logged);
                    }
                }
            }

            // Each gutter texel copies the inner texel its mirrored UV points to, so filtering at
            // a tile edge blends with the octahedral neighbour rather than with another light's
            // tile.
            for (int gy = 0; gy < tileTotalSize; gy++)
            {
                for (int gx = 0; gx < tileTotalSize; gx++)
                {
                    if (gx == 0 || gx == tileTotalSize - 1 || gy == 0 || gy == tileTotalSize - 1)
                    {
                        // gx=0 gives u=−0.5/innerSize, and gx=innerSize+1 gives u above 1; both
                        // are mirrored. With innerSize 339, gx 0 and gy 100, (−0.0015, 0.2935)
                        // wraps to (0.0015, 0.7065), so the source is inner texel (0, 239).
                        float centerU = ((gx - 1) + 0.5f) * innerInv;
                        float centerV = ((gy - 1) + 0.5f) * innerInv;
                        Vector2 wrapped = WrapOctahedralUv(new Vector2(centerU, centerV));
                        int sampleX = Math.Clamp((int)Math.Floor(wrapped.X * innerSize), 0, innerSize - 1);
                        int sampleY = Math.Clamp((int)Math.Floor(wrapped.Y * innerSize), 0, innerSize - 1);
                        int srcIdx = sliceBase + (offsetY + 1 + sampleY) * atlasResolution + (offsetX + 1 + sampleX);
                        int dstIdx = sliceBase + (offsetY + gy) * atlasResolution + (offsetX + gx);
                        // The source is an inner texel traced earlier in this same iteration; no
                        // other light writes this tile.
                        texels[dstIdx] = texels[srcIdx];
                    }
                }
            }
        });

        return new StaticShadowMapContainer
        {
            AtlasSize = atlasResolution,
            SliceCount = sliceCount,
            LightsPerMap = lightsPerMap,
            PlacedReachScale = placedReachScale,
            BuildingInteriorReachScale = interiorReachScale,
            LightRects = lightRects,
            Texels = texels
        };
    }

    /// <summary>
    /// Uses the environment or tier density and the current reach values, with no cancellation.
    /// </summary>
    public static StaticShadowMapContainer BakeFromBvh(BvhTree worldBvh, IReadOnlyList<BakeLightSpec> lights, int atlasResolution)
        => BakeFromBvh(worldBvh, lights, atlasResolution, GetConfiguredLightsPerMapForResolution(atlasResolution), Engine_LevelLights.PlacedRange, Engine_LevelLights.BuildingInteriorReachScale);

    /// <summary>
    /// Empties the same triangle cache as ClearBakeTriangles.
    /// </summary>
    public static void ClearBakeCaches() => ModelTriangleCache.Clear();

    /// <summary>World geometry and bake lights from a snapshot captured on the main thread; terrain comes from the
    /// snapshot's decoded heights, or is read again when it carries none.</summary>
    public static bool TryBuildWorldGeometryFromSnapshot(LevelEntry level,
        Engine_LevelProps.StaticLightingBakeSnapshot snapshot,
        Func<string, byte[]> read,
        Func<bool>? isCancelled,
        out BvhTree? worldBvh,
        out List<Engine_LevelProps.StaticShadowPropBlock> propBlocks,
        out HashSet<uint> lightHosts,
        out HashSet<string> fixtureModelPaths,
        out List<BakeLightSpec> bakeLights,
        out List<GhfHeights> terrainHeights,
        out string gdbPath,
        out int triangleCount,
        out string error)
    {
        // The snapshot's prop blocks and light hosts are handed back as the same instances.
        worldBvh = null;
        propBlocks = snapshot.PropBlocks;
        lightHosts = snapshot.LightHosts;
        fixtureModelPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bakeLights = new List<BakeLightSpec>();
        terrainHeights = new List<GhfHeights>();
        gdbPath = snapshot.GdbPath;
        triangleCount = 0;
        error = string.Empty;

        if (isCancelled != null && isCancelled())
        {
            error = "cancelled";
            return false;
        }

        var terrainTriangles = new List<BvhTriangle>(65536);
        // Heights already decoded in the snapshot are used directly; otherwise the terrain is read
        // and decoded again through read.
        if (snapshot.TerrainHeights.Count != 0)
        {
            foreach (var heights in snapshot.TerrainHeights)
            {
                terrainHeights.Add(heights);
                AppendDecodedTerrainTriangles(heights, terrainTriangles);
            }
        }
        else
        {
            // The VFS config is applied before the manifest is resolved. TryResolve's result is
            // ignored, and whatever manifest it outputs goes to AppendTerrainTriangles, which
            // skips manifest heightfields when it is null.
            Engine_LevelVfsConfig.Apply(level, read);
            Engine_LevelManifest.TryResolve(level, read, out var manifest, out _, out _);
            AppendTerrainTriangles(level, manifest, read, terrainTriangles, terrainHeights);
        }

        // fixtureModelPaths is rebuilt by the assembly step, replacing the set created above.
        return AssembleWorldBvhFromResolvedData(propBlocks, lightHosts, snapshot.LightHostModels, snapshot.ResolvedLights,
            terrainTriangles, read, isCancelled, out worldBvh, out fixtureModelPaths, out bakeLights, out triangleCount, out error);
    }

    /// <summary>Resolve the level's manifest, static props, lights and terrain, and build the world BVH from them.</summary>
    public static bool TryBuildWorldGeometry(LevelEntry level,
        Func<string, byte[]> read,
        out BvhTree? worldBvh,
        out List<Engine_LevelProps.StaticShadowPropBlock> propBlocks,
        out HashSet<uint> lightHosts,
        out HashSet<string> fixtureModelPaths,
        out List<BakeLightSpec> bakeLights,
        out List<GhfHeights> terrainHeights,
        out string gdbPath,
        out int triangleCount,
        out string error)
    {
        worldBvh = null;
        propBlocks = new List<Engine_LevelProps.StaticShadowPropBlock>();
        lightHosts = new HashSet<uint>();
        fixtureModelPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bakeLights = new List<BakeLightSpec>();
        terrainHeights = new List<GhfHeights>();
        gdbPath = string.Empty;
        triangleCount = 0;
        error = string.Empty;

        Engine_LevelVfsConfig.Apply(level, read);
        // Fills level.Scenario from the manifest only when it was empty, so the caller's
        // LevelEntry may change.
        if (Engine_LevelManifest.TryResolve(level, read, out var manifest, out _, out var resolvedScenario) && level.Scenario.Length == 0)
            level.Scenario = resolvedScenario;

        // Without a GDB or static props nothing is built, and the error text says so.
        if (!Engine_LevelProps.TryCollectStaticGeometryAndLights(level, read, out propBlocks, out lightHosts,
                out var lightHostModels, out var resolvedLights, out gdbPath))
        {
            error = "no GDB or static props resolved";
            return false;
        }

        var terrainTriangles = new List<BvhTriangle>(65536);
        AppendTerrainTriangles(level, manifest, read, terrainTriangles, terrainHeights);
        return AssembleWorldBvhFromResolvedData(propBlocks, lightHosts, lightHostModels, resolvedLights,
            terrainTriangles, read, null, out worldBvh, out fixtureModelPaths, out bakeLights, out triangleCount, out error);
    }

    private static bool AssembleWorldBvhFromResolvedData(List<Engine_LevelProps.StaticShadowPropBlock> propBlocks,
        HashSet<uint> lightHosts,
        HashSet<string> lightHostModels,
        List<Engine_LevelLights.ResolvedLightInstance> resolvedLights,
        List<BvhTriangle> terrainTriangles,
        Func<string, byte[]> read,
        Func<bool>? isCancelled,
        out BvhTree? worldBvh,
        out HashSet<string> fixtureModelPaths,
        out List<BakeLightSpec> bakeLights,
        out int triangleCount,
        out string error)
    {
        worldBvh = null;
        fixtureModelPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bakeLights = new List<BakeLightSpec>(resolvedLights.Count);
        triangleCount = 0;
        error = string.Empty;

        // Lights with range at most 0.05 or no intensity are dropped before any geometry work.
        foreach (var resolved in resolvedLights)
        {
            if (resolved.Light.Range <= 0.05f || resolved.Light.Intensity <= 0f)
                continue;
            float maxRange = Engine_LevelLights.ComputeMaxBakeRange(resolved);
            // All world geometry here has X negated (MirrorX), so light origins and directions
            // must be mirrored too.
            Vector3 origin = MirrorX(resolved.Transform.Origin);
            // Type 1 is treated as a spot; any other type bakes as a point light.
            bool isSpot = resolved.Light.Type == 1;
            // −Basis.Z is the Godot forward direction, mirrored and normalised.
            Vector3 forward = MirrorX(-resolved.Transform.Basis.Z).Normalized();
            float halfAngle = Mathf.Clamp(resolved.Light.HalfAngleRadians, 0.05f, 1.5393804f);
            // The cone is widened by 0.08 rad and capped at π/2, so the cosine is never negative.
            // A half-angle of 0.5 gives cos(0.58) ≈ 0.836.
            float cosLimit = MathF.Cos(MathF.Min(1.5707964f, halfAngle + 0.08f));
            bakeLights.Add(new BakeLightSpec(resolved.LightKey, origin, maxRange, isSpot, forward, cosLimit));
        }

        // Every light-host model that is not structural counts as a fixture.
        foreach (string model in lightHostModels)
        {
            if (!IsStructuralLightHostModel(model))
                fixtureModelPaths.Add(model);
        }

        // A block is a fixture if its path names one, or if any instance hashes to a light host
        // and the model is not structural.
        foreach (var block in propBlocks)
        {
            if (IsLightFixtureModel(block.ModelPath))
            {
                fixtureModelPaths.Add(block.ModelPath);
                continue;
            }
            for (int i = 0; i < block.InstanceHashes.Count; i++)
            {
                uint hash = block.InstanceHashes[i];
                // Hash 0 means an instance without an identifier and never matches a light host.
                if (hash != 0u && lightHosts.Contains(hash) && !IsStructuralLightHostModel(block.ModelPath))
                {
                    fixtureModelPaths.Add(block.ModelPath);
                    break;
                }
            }
        }

        // Two cores are left free, with at least one worker.
        int workers = Math.Max(1, System.Environment.ProcessorCount - 2);

        // Load each distinct caster model once, in parallel, before the triangles are placed.
        var jobs = new Dictionary<string, (string Path, bool IsTree)>(StringComparer.OrdinalIgnoreCase);
        // The dedupe key follows GetShadowCasterTriangles' cache key, so a tree shadow model and
        // the same path used as an ordinary model are separate jobs.
        for (int i = 0; i < propBlocks.Count; i++)
        {
            var block = propBlocks[i];
            if (block.Foliage) continue;
            bool isTree = block.ModelClass == PropModelClass.Tree;
            string casterPath = isTree ? block.ShadowModelPath : block.ModelPath;
            if (casterPath.Length == 0) continue;
            string key = isTree ? "tree_shadow|" + casterPath : casterPath;
            jobs.TryAdd(key, (casterPath, isTree));
        }

        // A parallel warm-up that fills ModelTriangleCache, so the sequential loop below mostly
        // reads cached arrays.
        if (jobs.Count > 1 && workers > 1)
        {
            Parallel.ForEach(jobs.Values, new ParallelOptions { MaxDegreeOfParallelism = workers }, job =>
            {
                if (isCancelled?.Invoke() == true) return;
                GetShadowCasterTriangles(job.Path, read, job.IsTree);
            });
        }

        if (isCancelled?.Invoke() == true)
        {
            error = "cancelled";
            return false;
        }

        // Sizing pass: each block gets a contiguous range of (vertices / 3) × instances triangles;
        // 300 vertices and 5 instances reserve 500 triangles after the previous block.
        var casterVerts = new Vector3[propBlocks.Count][];
        var blockTriOffsets = new int[propBlocks.Count];
        long totalTriangles = terrainTriangles.Count;
        for (int i = 0; i < propBlocks.Count; i++)
        {
            var block = propBlocks[i];
            if (block.Foliage) continue;
            bool isTree = block.ModelClass == PropModelClass.Tree;
            string casterPath = isTree ? block.ShadowModelPath : block.ModelPath;
            if (casterPath.Length == 0) continue;
            Vector3[]? verts = GetShadowCasterTriangles(casterPath, read, isTree);
            if (verts == null || verts.Length < 3) continue;
            casterVerts[i] = verts;
            // Blocks that skip here reserve no range and keep null vertices, which makes
            // placeBlock return for them.
            blockTriOffsets[i] = (int)totalTriangles;
            totalTriangles += (long)(verts.Length / 3) * block.Instances.Count;
        }

        // Terrain triangles come first, then every prop block at its reserved offset.
        var worldTriangles = new BvhTriangle[totalTriangles];
        terrainTriangles.CopyTo(worldTriangles);
        int terrainCount = terrainTriangles.Count;
        terrainTriangles.Clear();

        // A local copy of the out parameter, because C# lambdas cannot capture out parameters.
        var localFixturePaths = fixtureModelPaths;
        Action<int> placeBlock = blockIndex =>
        {
            var verts = casterVerts[blockIndex];
            // On cancellation remaining ranges stay default-valued, but the method then returns
            // false and no BVH is built.
            if (verts == null || isCancelled?.Invoke() == true) return;
            var block = propBlocks[blockIndex];
            string casterPath = block.ModelClass == PropModelClass.Tree ? block.ShadowModelPath : block.ModelPath;
            bool isFixture = localFixturePaths.Contains(block.ModelPath) || IsLightFixtureModel(casterPath);
            int write = blockTriOffsets[blockIndex];
            // Vertices beyond the last whole triangle are dropped.
            int vertCount = verts.Length / 3 * 3;
            for (int inst = 0; inst < block.Instances.Count; inst++)
            {
                // Casting defaults to 3 when the list is shorter; only 0 turns casting off.
                int casting = 3;
                if (inst < block.InstanceCasting.Count)
                    casting = block.InstanceCasting[inst];
                uint hash = inst < block.InstanceHashes.Count ? block.InstanceHashes[inst] : 0u;
                // Light fixtures and light-host instances never cast into their own light's atlas.
                bool castsShadow = casting != 0 && !isFixture && (hash == 0u || !lightHosts.Contains(hash));
                // Every prop triangle occludes ambient light; the shadow-caster bit is set only
                // for non-fixture instances whose hash is 0 or not a light host.
                uint flags = BvhTriangle.FlagAoOccluder | (castsShadow ? BvhTriangle.FlagShadowCaster : 0u);
                Transform3D xform = block.Instances[inst];
                for (int v = 0; v < vertCount; v += 3)
                {
                    // The instance transform is applied first and the result mirrored, matching
                    // the terrain's negated X.
                    Vector3 a = MirrorX(xform * verts[v]);
                    Vector3 b = MirrorX(xform * verts[v + 1]);
                    Vector3 c = MirrorX(xform * verts[v + 2]);
                    worldTriangles[write++] = new BvhTriangle(a, b, c, flags);
                }
            }
        };

        // Placement runs in parallel only for at least 16384 prop triangles; each block writes its
        // own reserved range, so threads never overlap.
        if (totalTriangles - terrainCount >= 16384L && propBlocks.Count > 1 && workers > 1)
        {
            Parallel.For(0, propBlocks.Count, new ParallelOptions { MaxDegreeOfParallelism = workers }, placeBlock);
        }
        else
        {
            for (int i = 0; i < propBlocks.Count; i++)
                placeBlock(i);
        }

        if (isCancelled?.Invoke() == true)
        {
            error = "cancelled";
            return false;
        }

        // Narrowed to int for the out count; the array itself was sized from the long total.
        triangleCount = (int)totalTriangles;
        worldBvh = new BvhTree(worldTriangles);
        return true;
    }

    public static bool BakeScenario(LevelEntry level, Func<string, byte[]> read, int atlasResolution, int lightsPerMap,
        float placedReachScale, float interiorReachScale, out StaticShadowMapContainer? container, out string gdbPath,
        out int triangleCount, out string error)
    {
        container = null;
        // Builds the world geometry and bakes it in one call; the world BVH is not returned.
        if (!TryBuildWorldGeometry(level, read, out var worldBvh, out _, out _, out _, out var bakeLights, out _,
                out gdbPath, out triangleCount, out error) || worldBvh == null)
        {
            return false;
        }

        // No cancellation callback, so the bake always runs to the end.
        container = BakeFromBvh(worldBvh, bakeLights, atlasResolution, lightsPerMap, placedReachScale, interiorReachScale, null);
        return true;
    }

    public static bool BakeScenario(LevelEntry level, Func<string, byte[]> read, int atlasResolution,
        out StaticShadowMapContainer? container, out string gdbPath, out int triangleCount, out string error)
    {
        return BakeScenario(level, read, atlasResolution, GetConfiguredLightsPerMapForResolution(atlasResolution),
            Engine_LevelLights.PlacedRange, Engine_LevelLights.BuildingInteriorReachScale,
            out container, out gdbPath, out triangleCount, out error);
    }

    /// <summary>Buildings, interiors and market stalls host lights but are structure, not fixtures.</summary>
    public static bool IsStructuralLightHostModel(string modelPath)
    {
        if (string.IsNullOrEmpty(modelPath)) return false;
        // Plain case-insensitive substring matches on the path.
        return modelPath.Contains("marketstall", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("building", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("interior", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("chamber", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLightFixtureModel(string modelPath)
    {
        if (string.IsNullOrEmpty(modelPath)) return false;
        // Any one of these case-insensitive substrings marks the path as a light fixture.
        return modelPath.Contains("bs_lights_", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("light_ceiling", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("lightfixing", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("streetlight", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("street_light", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("lamp", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("lantern", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("sconce", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("chandelier", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("candelabra", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("candle", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("brazier", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("torch", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("fireplacegrate", StringComparison.OrdinalIgnoreCase)
               || modelPath.Contains("firegrate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Negates X; used for lights and prop vertices, and the terrain code negates X inline in the
    /// same way.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector3 MirrorX(Vector3 v) => new Vector3(-v.X, v.Y, v.Z);

    public static bool IsVistaHeightfieldPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // Matches either separator style, case-insensitively.
        return path.Contains("/vistas/", StringComparison.OrdinalIgnoreCase)
               || path.Contains("\\vistas\\", StringComparison.OrdinalIgnoreCase);
    }

    private static void AppendDecodedTerrainTriangles(GhfHeights heights, List<BvhTriangle> into)
    {
        // Positions are a flat xyz float array and indices point at vertices, hence the ×3 below.
        var mesh = Engine_GhfTerrain.BuildMesh(heights, true);
        float[] positions = mesh.Positions;
        int[] indices = mesh.Indices;
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int ia = indices[i] * 3;
            int ib = indices[i + 1] * 3;
            int ic = indices[i + 2] * 3;
            // X is negated inline, the same as MirrorX.
            var a = new Vector3(-positions[ia], positions[ia + 1], positions[ia + 2]);
            var b = new Vector3(-positions[ib], positions[ib + 1], positions[ib + 2]);
            var c = new Vector3(-positions[ic], positions[ic + 1], positions[ic + 2]);
            // Terrain triangles cast shadows, are marked as terrain and occlude ambient light.
            into.Add(new BvhTriangle(a, b, c, BvhTriangle.FlagShadowCaster | BvhTriangle.FlagTerrain | BvhTriangle.FlagAoOccluder));
        }
    }

    private static void AppendTerrainTriangles(LevelEntry level, ScenarioManifest? manifest, Func<string, byte[]> read,
        List<BvhTriangle> into, List<GhfHeights>? decodedTerrains = null)
    {
        // The set removes duplicates, case-insensitively, between the level's own heightfield and
        // the manifest entries.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (level.HeightfieldPath.Length != 0)
            paths.Add(level.HeightfieldPath);
        if (manifest != null)
        {
            foreach (string ghf in manifest.Ghf)
            {
                // Entries that do not resolve, and vista heightfields, are left out of the bake.
                if (Engine_LevelManifest.TryResolvePath(ghf, read, out string resolved) && !IsVistaHeightfieldPath(resolved))
                    paths.Add(resolved);
            }
        }

        foreach (string path in paths)
        {
            byte[]? data = read(path);
            // Files that are missing or fail to decode are skipped without error.
            if (data != null && Engine_GhfTerrain.TryDecode(data, out var heights, out _))
            {
                decodedTerrains?.Add(heights);
                AppendDecodedTerrainTriangles(heights, into);
            }
        }
    }

    /// <summary>Cached object-space shadow-caster triangles (three vertices each) of a model; null when it casts nothing.</summary>
    private static Vector3[] GetShadowCasterTriangles(string modelPath, Func<string, byte[]> read, bool isTreeShadowModel)
    {
        // The "tree_shadow|" prefix keeps tree shadow geometry apart from the full model stored
        // under the same path.
        string cacheKey = isTreeShadowModel ? "tree_shadow|" + modelPath : modelPath;
        // On concurrent misses ConcurrentDictionary may run this factory more than once for a key
        // but stores one result. Null results are cached too, so models that cast nothing are not
        // read again.
        return ModelTriangleCache.GetOrAdd(cacheKey, _ =>
        {
            // Tries Engine_BnkMeshLoader first and uses the caller's read as the fallback.
            byte[]? bytes = Engine_BnkMeshLoader.ReadBytes(modelPath) ?? read(modelPath);
            if (bytes == null) return null;
            // Unparsable or stub models cast nothing.
            if (!Engine_MdlData.TryParseInfo(bytes, modelPath, out var info, out _) || info.IsStub) return null;
            // Wind-swayed meshes move at runtime and cannot cast a static shadow.
            if (!isTreeShadowModel && info.SwaysInWind && info.MovementMode == 1 && info.WindAmplitude > 0f) return null;
            if (!Engine_MdlGeometry.TryBuild(bytes, info, out var geometries)) return null;

            // MeshKind 1 or 4, or any buffer flagged as a foliage path or engine tree, marks the
            // model as foliage.
            bool isFoliage = info.MeshKind == 1 || info.MeshKind == 4;
            if (!isFoliage)
            {
                foreach (var buffer in info.MeshBuffers)
                {
                    if (buffer.IsFoliagePath || buffer.IsEngineTree)
                    {
                        isFoliage = true;
                        break;
                    }
                }
            }

            var verts = new List<Vector3>(512);
            foreach (var geometry in geometries)
            {
                if (geometry.VertexCount == 0 || geometry.TriangleCount == 0) continue;
                // Tree shadow models keep all their geometry; other models drop everything when
                // foliage, and drop geometries whose diffuse texture header has any bit of 160
                // set.
                if (!isTreeShadowModel)
                {
                    if (isFoliage) continue;
                    string diffuse = geometry.Material?.Diffuse ?? string.Empty;
                    if (diffuse.Length != 0
                        && (Engine_TexLibrary.HeaderFlags(diffuse, p => Engine_BnkMeshLoader.ReadBytes(p) ?? read(p)) & 160) != 0)
                        continue;
                }

                float[] positions = geometry.Positions;
                uint[] indices = geometry.Indices;
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int ia = (int)indices[t] * 3;
                    int ib = (int)indices[t + 1] * 3;
                    int ic = (int)indices[t + 2] * 3;
                    // Triangles whose indices point past the position array are skipped.
                    if (ia + 2 >= positions.Length || ib + 2 >= positions.Length || ic + 2 >= positions.Length) continue;
                    var a = new Vector3(positions[ia], positions[ia + 1], positions[ia + 2]);
                    var b = new Vector3(positions[ib], positions[ib + 1], positions[ib + 2]);
                    var c = new Vector3(positions[ic], positions[ic + 1], positions[ic + 2]);
                    // Triangles with non-finite vertices are skipped.
                    if (!a.IsFinite() || !b.IsFinite() || !c.IsFinite()) continue;
                    verts.Add(a);
                    verts.Add(b);
                    verts.Add(c);
                }
            }

            // A model with no surviving triangles yields null, so callers skip it.
            return verts.Count != 0 ? verts.ToArray() : null;
        });
    }

    /// <summary>
    /// Stores the first vertex plus the other two; edges, normal, bounds and centroid are
    /// recomputed on each access.
    /// </summary>
    public readonly struct BvhTriangle
    {
        /// <summary>Casts into the static shadow atlas.</summary>
        public const uint FlagShadowCaster = 1u;
        /// <summary>Decoded terrain heightfield triangle.</summary>
        public const uint FlagTerrain = 2u;
        /// <summary>Counts as an ambient-occlusion occluder.</summary>
        public const uint FlagAoOccluder = 4u;
        /// <summary>
        /// Flags for a triangle built without explicit flags: casts shadows and occludes, but is
        /// not terrain.
        /// </summary>
        public const uint DefaultFlags = FlagShadowCaster | FlagAoOccluder;

        public readonly Vector3 V0;
        private readonly Vector3 _b;
        private readonly Vector3 _c;
        public readonly uint Flags;
        public Vector3 Edge1 => _b - V0;
        public Vector3 Edge2 => _c - V0;
        /// <summary>
        /// A degenerate triangle (squared normal length ≤ 1e-12) reports Up, so every GPU record
        /// gets a finite normal.
        /// </summary>
        public Vector3 Normal { get { var n = Edge1.Cross(Edge2); float l = n.LengthSquared(); return l > 1e-12f ? n / MathF.Sqrt(l) : Vector3.Up; } }
        public Vector3 Min => new Vector3(MathF.Min(V0.X, MathF.Min(_b.X, _c.X)), MathF.Min(V0.Y, MathF.Min(_b.Y, _c.Y)), MathF.Min(V0.Z, MathF.Min(_b.Z, _c.Z)));
        public Vector3 Max => new Vector3(MathF.Max(V0.X, MathF.Max(_b.X, _c.X)), MathF.Max(V0.Y, MathF.Max(_b.Y, _c.Y)), MathF.Max(V0.Z, MathF.Max(_b.Z, _c.Z)));
        /// <summary>
        /// The centroid drives all split decisions in BuildRecursive.
        /// </summary>
        public Vector3 Centroid => (V0 + _b + _c) * (1f / 3f);

        public BvhTriangle(Vector3 a, Vector3 b, Vector3 c, uint flags = DefaultFlags)
        {
            V0 = a;
            _b = b;
            _c = c;
            Flags = flags;
        }
    }

    /// <summary>Flat triangle BVH: triangles are reordered in place by SAH/midpoint splits into a contiguous node array,
    /// which can be exported as flat buffers for GPU upload.</summary>
    public sealed partial class BvhTree
    {
        /// <summary>
        /// Subtree class bits: inner nodes store their OR, negated, in Node.Count.
        /// </summary>
        public const uint SubtreeHasShadowCaster = 1u;
        public const uint SubtreeHasTerrainAo = 2u;
        public const uint SubtreeHasPropAo = 4u;

        /// <summary>
        /// Triangles are reordered in place during the build; each leaf refers to a contiguous
        /// range of this array.
        /// </summary>
        private readonly BvhTriangle[] _triangles;
        /// <summary>
        /// Allocated at 2n slots and trimmed to _nodeCount after the build.
        /// </summary>
        private Node[] _nodes;
        private int _nodeCount;

        public int TriangleCount => _triangles.Length;
        public int NodeCount => _nodeCount;
        public Vector3 RootMin => _nodeCount > 0 ? _nodes[0].Min : Vector3.Zero;
        public Vector3 RootMax => _nodeCount > 0 ? _nodes[0].Max : Vector3.Zero;

        /// <summary>Union of the bounds of all non-terrain triangles.</summary>
        public bool HasPropBounds { get; }
        public Vector3 PropMin { get; }
        public Vector3 PropMax { get; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint SubtreeBitForTriangleFlags(uint triFlags)
        {
            // For example, terrain flags 7 give 1|2 = 3, a prop caster with flags 5 gives 1|4 = 5,
            // and a non-casting prop with flags 4 gives 4.
            uint b = (triFlags & BvhTriangle.FlagShadowCaster) != 0u ? SubtreeHasShadowCaster : 0u;
            if ((triFlags & BvhTriangle.FlagAoOccluder) != 0u)
                b |= (triFlags & BvhTriangle.FlagTerrain) != 0u ? SubtreeHasTerrainAo : SubtreeHasPropAo;
            return b;
        }

        /// <summary>
        /// An empty tree still reports one record's size, so the GPU buffers are never zero-length;
        /// they are then zero-filled.
        /// </summary>
        public int GpuNodeBytes => _nodeCount > 0 && _triangles.Length > 0 ? _nodeCount * 32 : 32;
        public int GpuTriangleBytes => _nodeCount > 0 && _triangles.Length > 0 ? _triangles.Length * 64 : 64;

        /// <summary>
        /// Allocates and fills both buffers from index 0, using the sizes reported above.
        /// </summary>
        public void ExportGpuBuffers(out byte[] nodeBytes, out byte[] triBytes)
        {
            nodeBytes = new byte[GpuNodeBytes];
            triBytes = new byte[GpuTriangleBytes];
            WriteGpuNodes(0, nodeBytes);
            WriteGpuTriangles(0, triBytes);
        }

        /// <summary>Write nodes starting at <paramref name="first"/> as 32-byte GPU records (min, leftOrFirst, max, count) until
        /// <paramref name="dest"/> is full; an empty tree clears the destination.</summary>
        public void WriteGpuNodes(int first, Span<byte> dest)
        {
            if (_nodeCount <= 0 || _triangles.Length == 0) { dest.Clear(); return; }
            var floats = MemoryMarshal.Cast<byte, float>(dest);
            var ints = MemoryMarshal.Cast<byte, int>(dest);
            // The record count comes from the destination length, not the node count, so a caller
            // can write a window starting at first.
            int records = dest.Length / 32;
            for (int i = 0; i < records; i++)
            {
                ref readonly Node node = ref _nodes[first + i];
                // Each node takes 8 four-byte slots: min xyz, LeftOrFirst, max xyz, Count.
                int o = i * 8;
                floats[o] = node.Min.X; floats[o + 1] = node.Min.Y; floats[o + 2] = node.Min.Z;
                ints[o + 3] = node.LeftOrFirst;
                floats[o + 4] = node.Max.X; floats[o + 5] = node.Max.Y; floats[o + 6] = node.Max.Z;
                ints[o + 7] = node.Count; // leaf: triangle count; inner node: negated subtree mask
            }
        }

        /// <summary>Write triangles starting at <paramref name="first"/> as 64-byte GPU records (v0, edge1, edge2, normal, flags).</summary>
        public void WriteGpuTriangles(int first, Span<byte> dest)
        {
            if (_nodeCount <= 0 || _triangles.Length == 0) { dest.Clear(); return; }
            var floats = MemoryMarshal.Cast<byte, float>(dest);
            var uints = MemoryMarshal.Cast<byte, uint>(dest);
            int records = dest.Length / 64;
            for (int i = 0; i < records; i++)
            {
                ref readonly var tri = ref _triangles[first + i];
                // Each triangle takes 16 slots: v0, edge1, edge2 and normal, with the w lanes
                // zeroed and the flags in the last slot.
                int o = i * 16;
                Vector3 e1 = tri.Edge1, e2 = tri.Edge2, nrm = tri.Normal;
                floats[o] = tri.V0.X; floats[o + 1] = tri.V0.Y; floats[o + 2] = tri.V0.Z; floats[o + 3] = 0f;
                floats[o + 4] = e1.X; floats[o + 5] = e1.Y; floats[o + 6] = e1.Z; floats[o + 7] = 0f;
                floats[o + 8] = e2.X; floats[o + 9] = e2.Y; floats[o + 10] = e2.Z; floats[o + 11] = 0f;
                floats[o + 12] = nrm.X; floats[o + 13] = nrm.Y; floats[o + 14] = nrm.Z;
                uints[o + 15] = tri.Flags;
            }
        }

        public BvhTree(List<BvhTriangle> sourceTriangles) : this(sourceTriangles.ToArray())
        {
        }

        public BvhTree(BvhTriangle[] triangles)
        {
            _triangles = triangles;
            // An empty tree has no nodes and _nodeCount stays 0, which every query checks.
            if (_triangles.Length == 0)
            {
                _nodes = Array.Empty<Node>();
                return;
            }
            // A binary tree over n triangles has at most 2n-1 nodes; overflow turns the node into a leaf.
            _nodes = new Node[Math.Max(1, _triangles.Length * 2)];
            // Slot 0 is reserved for the root; children are later allocated in consecutive pairs.
            _nodeCount = 1;
            var rootSummary = BuildRecursive(0, 0, _triangles.Length, 0);
            HasPropBounds = rootSummary.HasProps;
            PropMin = rootSummary.HasProps ? rootSummary.PropMin : default;
            PropMax = rootSummary.HasProps ? rootSummary.PropMax : default;
            // Trims the unused slots once the count is final.
            if (_nodeCount < _nodes.Length) Array.Resize(ref _nodes, _nodeCount);
        }

        /// <summary>
        /// A leaf stores its triangle range (Count is the triangle count) and returns the class
        /// mask and prop bounds for its parent.
        /// </summary>
        private SubtreeSummary MakeLeaf(int nodeIdx, int start, int count)
        {
            _nodes[nodeIdx].LeftOrFirst = start;
            _nodes[nodeIdx].Count = count;
            uint mask = 0;
            bool hasProps = false;
            Vector3 pMin = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
                pMax = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            int end = start + count;
            for (int i = start; i < end; i++)
            {
                ref readonly BvhTriangle tri = ref _triangles[i];
                mask |= SubtreeBitForTriangleFlags(tri.Flags);
                // Any non-terrain triangle counts as a prop for the bounds, whatever its other
                // flags.
                if ((tri.Flags & BvhTriangle.FlagTerrain) == 0)
                {
                    hasProps = true;
                    pMin = pMin.Min(tri.Min);
                    pMax = pMax.Max(tri.Max);
                }
            }

            return new SubtreeSummary(mask, hasProps, pMin, pMax);
        }

        /// <summary>Surface area of an AABB; negative extents (inverted empty sentinels) count as zero, never as enormous.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float HalfSurfaceArea(Vector3 bMin, Vector3 bMax)
        {
            // Half the surface area, ab+bc+ca: a 2×3×4 box gives 6+12+8 = 26.
            var e = bMax - bMin;
            if (e.X < 0 || e.Y < 0 || e.Z < 0) return 0f;
            return e.X * e.Y + e.Y * e.Z + e.Z * e.X;
        }

        /// <summary>Top-down build: split at the centroid midpoint of the widest axis, refined by 8-bin SAH for larger ranges.</summary>
        private SubtreeSummary BuildRecursive(int nodeIdx, int start, int count, int depth)
        {
            // Inverted infinities, so the first Min/Max call takes the triangle's own values.
            var bMin = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            var bMax = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            var cMin = bMin;
            var cMax = bMax;
            int end = start + count;
            for (int i = start; i < end; i++)
            {
                bMin = bMin.Min(_triangles[i].Min);
                bMax = bMax.Max(_triangles[i].Max);
                cMin = cMin.Min(_triangles[i].Centroid);
                cMax = cMax.Max(_triangles[i].Centroid);
            }

            _nodes[nodeIdx].Min = bMin;
            _nodes[nodeIdx].Max = bMax;

            // Leaves hold up to 4 triangles, or any count once depth reaches 30.
            if (count <= 4 || depth >= 30)
            {
                return MakeLeaf(nodeIdx, start, count);
            }

            var cExt = cMax - cMin;
            float cMax3 = MathF.Max(cExt.X, MathF.Max(cExt.Y, cExt.Z));
            // When all centroids coincide no spatial split exists: up to 8 triangles become a
            // leaf, and larger ranges are halved by index.
            if (cMax3 <= 1e-6f)
            {
                if (count <= 8) return MakeLeaf(nodeIdx, start, count);
                int midIdx0 = start + (count >> 1);
                return SplitAtMid(nodeIdx, start, end, count, depth, midIdx0);
            }

            int bestAxis = 0;
            // Picks the widest centroid axis; X wins ties with Y or Z, and Y wins a tie with Z.
            if (cExt.Y > cExt.X && cExt.Y >= cExt.Z) bestAxis = 1;
            else if (cExt.Z > cExt.X && cExt.Z >= cExt.Y) bestAxis = 2;

            float cAxisMin = bestAxis == 0 ? cMin.X : bestAxis == 1 ? cMin.Y : cMin.Z;
            float cAxisMax = bestAxis == 0 ? cMax.X : bestAxis == 1 ? cMax.Y : cMax.Z;
            // Default split is the centroid midpoint, replaced below when SAH finds a cheaper
            // plane.
            float mid = (cAxisMin + cAxisMax) * 0.5f;

            // SAH binning for larger ranges only; otherwise split at the centroid midpoint
            if (count >= 10)
            {
                const int BinCount = 8;
                Span<Vector3> binMin = stackalloc Vector3[BinCount];
                Span<Vector3> binMax = stackalloc Vector3[BinCount];
                Span<int> binCount = stackalloc int[BinCount];
                Span<float> leftArea = stackalloc float[BinCount - 1];
                Span<int> leftCounts = stackalloc int[BinCount - 1];

                float bestSahCost = float.PositiveInfinity;
                var sceneMin = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
                var sceneMax = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

                for (int axis = 0; axis < 3; axis++)
                {
                    float axisExtent = axis == 0 ? cExt.X : axis == 1 ? cExt.Y : cExt.Z;
                    // Only axes with at least 35% of the widest extent are tried.
                    if (axisExtent < cMax3 * 0.35f || axisExtent <= 1e-5f) continue;

                    float axisMin = axis == 0 ? cMin.X : axis == 1 ? cMin.Y : cMin.Z;
                    // Bin index is (c − min)·8/extent: with extent 8, c = 3.2 goes to bin 3, and a
                    // centroid at the maximum gives 8, clamped to 7.
                    float binInv = BinCount / axisExtent;

                    for (int b = 0; b < BinCount; b++)
                    {
                        // Bins are reset to the inverted sentinels for each axis.
                        binMin[b] = sceneMin;
                        binMax[b] = sceneMax;
                        binCount[b] = 0;
                    }

                    for (int i = start; i < end; i++)
                    {
                        ref readonly var tri = ref _triangles[i];
                        float coord = axis == 0 ? tri.Centroid.X : axis == 1 ? tri.Centroid.Y : tri.Centroid.Z;
                        int binIdx = (int)((coord - axisMin) * binInv);
                        if (binIdx < 0) binIdx = 0;
                        else if (binIdx >= BinCount) binIdx = BinCount - 1;
                        binCount[binIdx]++;
                        binMin[binIdx] = binMin[binIdx].Min(tri.Min);
                        binMax[binIdx] = binMax[binIdx].Max(tri.Max);
                    }

                    var lMin = sceneMin;
                    var lMax = sceneMax;
                    int lCount = 0;

                    // Left sweep: after bin b, leftCounts and leftArea describe everything left of
                    // plane b, for planes 0..6.
                    for (int b = 0; b < BinCount - 1; b++)
                    {
                        if (binCount[b] > 0)
                        {
                            lCount += binCount[b];
                            lMin = lMin.Min(binMin[b]);
                            lMax = lMax.Max(binMax[b]);
                        }
                        // leftCounts[b] holds the number of triangles left of the plane between
                        // bins b and b+1.
                        leftCounts[b] = lCount;
                        // An empty left side gets area 0, avoiding the sentinel box.
                        leftArea[b] = lCount > 0 ? HalfSurfaceArea(lMin, lMax) : 0f;
                    }

                    var rMin = sceneMin;
                    var rMax = sceneMax;
                    int rCount = 0;

                    // Right sweep from the last plane down; each plane's cost combines it with the
                    // left sweep at the same index.
                    for (int b = BinCount - 2; b >= 0; b--)
                    {
                        if (binCount[b + 1] > 0)
                        {
                            rCount += binCount[b + 1];
                            rMin = rMin.Min(binMin[b + 1]);
                            rMax = rMax.Max(binMax[b + 1]);
                        }

                        int leftCount = leftCounts[b];
                        if (leftCount > 0 && rCount > 0)
                        {
                            float rightArea = HalfSurfaceArea(rMin, rMax);
                            // SAH cost with constant factors dropped, area × count per side;
                            // planes with an empty side are never scored.
                            float cost = leftArea[b] * leftCount + rightArea * rCount;
                            if (cost < bestSahCost)
                            {
                                bestSahCost = cost;
                                bestAxis = axis;
                                // Plane position: with axisMin 0, extent 8 and b = 2, mid is 0 +
                                // 3·1 = 3.
                                mid = axisMin + (b + 1) * (axisExtent / BinCount);
                            }
                        }
                    }
                }
            }

            int midIdx = start;
            // In-place partition: triangles with centroid strictly below mid are swapped to the
            // front.
            for (int i = start; i < end; i++)
            {
                float centroidCoord = bestAxis == 0 ? _triangles[i].Centroid.X : bestAxis == 1 ? _triangles[i].Centroid.Y : _triangles[i].Centroid.Z;
                if (centroidCoord < mid)
                {
                    ref var tri = ref _triangles[i];
                    ref var dst = ref _triangles[midIdx];
                    var tmp = _triangles[i];
                    tri = _triangles[midIdx];
                    dst = tmp;
                    midIdx++;
                }
            }

            // If everything fell on one side, the split is at the middle index, so each recursion
            // still shrinks.
            if (midIdx == start || midIdx == end)
            {
                midIdx = start + (count >> 1);
            }

            return SplitAtMid(nodeIdx, start, end, count, depth, midIdx);
        }

        private SubtreeSummary SplitAtMid(int nodeIdx, int start, int end, int count, int depth, int mid)
        {
            // Interlocked reserves two consecutive slots atomically, so parallel sibling builds
            // get distinct pairs. The right child is always leftIdx+1, which every traversal
            // relies on.
            int leftIdx = Interlocked.Add(ref _nodeCount, 2) - 2;
            // When the node array is full the reservation is returned and this node becomes a
            // leaf.
            if (leftIdx + 2 > _nodes.Length)
            {
                // Out of node slots: give them back and make this node a leaf.
                Interlocked.Add(ref _nodeCount, -2);
                return MakeLeaf(nodeIdx, start, count);
            }
            SubtreeSummary left = default, right = default;
            // Large ranges near the top build both halves in parallel; each half writes its own
            // triangle range and its own node slots.
            if (count >= 32768 && depth < 4 && System.Environment.ProcessorCount > 2)
            {
                Parallel.Invoke(
                    () => left = BuildRecursive(leftIdx, start, mid - start, depth + 1),
                    () => right = BuildRecursive(leftIdx + 1, mid, end - mid, depth + 1));
            }
            else
            {
                left = BuildRecursive(leftIdx, start, mid - start, depth + 1);
                right = BuildRecursive(leftIdx + 1, mid, end - mid, depth + 1);
            }
            uint mask = left.Mask | right.Mask;
            _nodes[nodeIdx].LeftOrFirst = leftIdx;
            // An inner node stores its negated class mask in Count, for example mask 5 becomes −5,
            // and its left child in LeftOrFirst.
            _nodes[nodeIdx].Count = -(int)mask;
            bool hasProps = left.HasProps || right.HasProps;
            // Prop bounds merge only from children that have props.
            var pMin = left.HasProps && right.HasProps ? left.PropMin.Min(right.PropMin) : left.HasProps ? left.PropMin : right.PropMin;
            var pMax = left.HasProps && right.HasProps ? left.PropMax.Max(right.PropMax) : left.HasProps ? left.PropMax : right.PropMax;
            return new SubtreeSummary(mask, hasProps, pMin, pMax);
        }

        /// <summary>BVH of the terrain/AO-occluder triangles whose XZ bounds overlap the crop plus margin (crop X is mirrored).
        /// Small trees, empty crops and crops that keep more than 85% of the triangles return this tree.</summary>
        public BvhTree BuildCroppedAoBvh(float cropOriginLocalX, float cropOriginLocalZ, float cropSpanX, float cropSpanZ, float margin)
        {
            // Trees under 4096 triangles are returned unchanged.
            if (_triangles.Length < 4096) return this;
            // Crop X is mirrored into tree space. With crop X 10, span 20 and margin 2, the X
            // window is −32..−8; Z uses the crop directly, padded by the margin.
            float minUeX = -(cropOriginLocalX + cropSpanX) - margin, maxUeX = -cropOriginLocalX + margin;
            float minUeZ = cropOriginLocalZ - margin, maxUeZ = cropOriginLocalZ + cropSpanZ + margin;
            var kept = new List<BvhTriangle>(_triangles.Length / 2);
            for (int i = 0; i < _triangles.Length; i++)
            {
                ref readonly var tri = ref _triangles[i];
                // Keeps triangles flagged as terrain or as ambient occluders.
                if ((tri.Flags & (BvhTriangle.FlagTerrain | BvhTriangle.FlagAoOccluder)) == 0) continue;
                if (tri.Max.X < minUeX || tri.Min.X > maxUeX || tri.Max.Z < minUeZ || tri.Min.Z > maxUeZ) continue;
                kept.Add(tri);
            }
            // For a 10000-triangle tree, keeping 8600 (more than 8500) returns this tree, while
            // keeping 8000 builds a new one.
            if (kept.Count == 0 || kept.Count > _triangles.Length * 85 / 100) return this;
            return new BvhTree(kept.ToArray());
        }

        /// <summary>XZ grid over the crop, row-major with two ints per cell: [0] the subtree root holding terrain or prop AO
        /// occluders within aoRadius of the cell, [1] the prop-only subtree root (-1 = none).</summary>
        public int[] BuildXzSubtreeGrid(float cropOriginLocalX, float cropOriginLocalZ, float cropSpanX, float cropSpanZ, float aoRadius, int gridRes = 256)
        {
            // Resolution is clamped to 8..512; the default 256 gives 131072 ints.
            int res = Math.Clamp(gridRes, 8, 512);
            var grid = new int[res * res * 2];
            // With no tree every cell is −1 in both slots.
            if (_triangles.Length == 0 || _nodeCount <= 0)
            {
                Array.Fill(grid, -1);
                return grid;
            }
            // The Y range covers the whole tree plus 1, so only the XZ footprint selects subtrees.
            float minY = RootMin.Y - 1f, maxY = RootMax.Y + 1f;
            float cellSpanX = MathF.Max(cropSpanX, 0.0001f) / res;
            float cellSpanZ = MathF.Max(cropSpanZ, 0.0001f) / res;
            float aoPad = MathF.Max(0.1f, aoRadius + 0.06f);
            // Rows run in parallel, and each writes only its own row of the grid.
            Parallel.For(0, res, (gz) =>
            {
                float minZ = cropOriginLocalZ + gz * cellSpanZ;
                float maxZ = minZ + cellSpanZ;
                int rowBase = gz * res * 2;
                for (int gx = 0; gx < res; gx++)
                {
                    float ueX = cropOriginLocalX + gx * cellSpanX;
                    // Cell X is mirrored into tree space, like the crop in BuildCroppedAoBvh.
                    float localMinX = -(ueX + cellSpanX);
                    float localMaxX = -ueX;
                    int terrainRoot = FindLocalSubtreeRoot(
                        new Vector3(localMinX - aoPad, minY, minZ - aoPad),
                        new Vector3(localMaxX + aoPad, maxY, maxZ + aoPad),
                        requiredSubtreeMask: SubtreeHasTerrainAo | SubtreeHasPropAo);
                    // The prop-only root is searched only when the combined root exists, with a
                    // smaller 0.04 pad.
                    int propRoot = terrainRoot >= 0
                        ? FindLocalSubtreeRoot(
                            new Vector3(localMinX - 0.04f, minY, minZ - 0.04f),
                            new Vector3(localMaxX + 0.04f, maxY, maxZ + 0.04f),
                            requiredSubtreeMask: SubtreeHasPropAo)
                        : -1;
                    // Cell (gx, gz) occupies ints (gz·res + gx)·2 and the one after it.
                    int cell = rowBase + gx * 2;
                    grid[cell] = terrainRoot;
                    grid[cell + 1] = propRoot;
                }
            });
            return grid;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool OverlapsAabb(in Node node, Vector3 boxMin, Vector3 boxMax)
        {
            return node.Max.X >= boxMin.X && node.Min.X <= boxMax.X &&
                   node.Max.Y >= boxMin.Y && node.Min.Y <= boxMax.Y &&
                   node.Max.Z >= boxMin.Z && node.Min.Z <= boxMax.Z;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool NodeMatchesSubtreeMask(in Node node, uint requiredSubtreeMask)
        {
            // A zero mask matches every node.
            if (requiredSubtreeMask == 0)
                return true;
            // Inner nodes read their mask back from −Count; an inner node whose mask is 0 matches
            // no non-zero requirement.
            if (node.Count <= 0)
            {
                uint leafBits = (uint)(-node.Count);
                return (leafBits & requiredSubtreeMask) != 0;
            }
            // Leaves have no stored mask, so their triangles are scanned.
            int first = node.LeftOrFirst;
            int end = first + node.Count;
            for (int i = first; i < end; i++)
            {
                uint b = SubtreeBitForTriangleFlags(_triangles[i].Flags);
                if ((b & requiredSubtreeMask) != 0)
                    return true;
            }
            return false;
        }

        /// <summary>Deepest node whose subtree holds everything in boxMin..boxMax that matches the mask: descent stops at a leaf
        /// or where both children match. -1 when nothing overlaps.</summary>
        public int FindLocalSubtreeRoot(Vector3 boxMin, Vector3 boxMax, uint requiredSubtreeMask = 0)
        {
            // −1 for an empty tree, or when the root misses the box or the mask.
            if (_triangles.Length == 0 || _nodeCount <= 0)
                return -1;
            if (!OverlapsAabb(in _nodes[0], boxMin, boxMax) || !NodeMatchesSubtreeMask(in _nodes[0], requiredSubtreeMask))
                return -1;
            int current = 0;
            // The guard of 64 exceeds the deepest possible path, since depth 30 forces a leaf, so
            // the walk ends by returning.
            for (int guard = 0; guard < 64; guard++)
            {
                ref readonly Node node = ref _nodes[current];
                if (node.Count > 0)
                    return current;
                int left = node.LeftOrFirst;
                int right = left + 1;
                bool l = OverlapsAabb(in _nodes[left], boxMin, boxMax) && NodeMatchesSubtreeMask(in _nodes[left], requiredSubtreeMask);
                bool r = OverlapsAabb(in _nodes[right], boxMin, boxMax) && NodeMatchesSubtreeMask(in _nodes[right], requiredSubtreeMask);
                // If both children qualify, the current node is the smallest single root covering
                // them.
                if (l && r)
                    return current;
                if (l)
                    current = left;
                else if (r)
                    current = right;
                else
                    return -1;
            }
            return current;
        }

        public void CollectInBounds(Vector3 boxMin, Vector3 boxMax, List<BvhTriangle> into, uint requiredFlags = 0)
        {
            if (_triangles.Length == 0) return;
            // A fixed 64-entry stack of node indices.
            Span<int> stackSpan = stackalloc int[64];
            int sp = 0;
            stackSpan[sp++] = 0;

            while (sp > 0)
            {
                int ni = stackSpan[--sp];
                ref readonly Node node = ref _nodes[ni];

                bool overlap = true;
                if (node.Max.X < boxMin.X || node.Min.X > boxMax.X ||
                    node.Max.Y < boxMin.Y || node.Min.Y > boxMax.Y ||
                    node.Max.Z < boxMin.Z || node.Min.Z > boxMax.Z)
                {
                    overlap = false;
                }
                if (!overlap) continue;

                if (node.Count > 0)
                {
                    int first = node.LeftOrFirst;
                    int end = first + node.Count;
                    for (int i = first; i < end; i++)
                    {
                        ref readonly BvhTriangle tri = ref _triangles[i];
                        // Every bit of requiredFlags must be present on a triangle for it to be
                        // collected.
                        if (requiredFlags != 0 && (tri.Flags & requiredFlags) != requiredFlags)
                            continue;
                        if (tri.Max.X >= boxMin.X && tri.Min.X <= boxMax.X &&
                            tri.Max.Y >= boxMin.Y && tri.Min.Y <= boxMax.Y &&
                            tri.Max.Z >= boxMin.Z && tri.Min.Z <= boxMax.Z)
                        {
                            into.Add(tri);
                        }
                    }
                }
                else if (sp + 2 <= stackSpan.Length)
                {
                    // The right child is pushed first so the left child is popped first.
                    stackSpan[sp++] = node.LeftOrFirst + 1;
                    stackSpan[sp++] = node.LeftOrFirst;
                }
            }
        }

        /// <summary>Slab test of a ray (given by its inverse direction components) against an AABB, clipped to
        /// [tMin, tMax]; <paramref name="entryT"/> receives the entry distance.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IntersectAabb(Vector3 origin, float invX, float invY, float invZ,
            Vector3 bMin, Vector3 bMax, float tMin, float tMax, out float entryT)
        {
            // Slab test: entry is the largest near-plane distance and exit the smallest far-plane
            // distance, both clipped to [tMin, tMax].
            float tx0 = (bMin.X - origin.X) * invX;
            float tx1 = (bMax.X - origin.X) * invX;
            float tEnter = MathF.Max(tMin, MathF.Min(tx0, tx1));
            float tExit = MathF.Min(tMax, MathF.Max(tx0, tx1));

            float ty0 = (bMin.Y - origin.Y) * invY;
            float ty1 = (bMax.Y - origin.Y) * invY;
            tEnter = MathF.Max(tEnter, MathF.Min(ty0, ty1));
            tExit = MathF.Min(tExit, MathF.Max(ty0, ty1));

            float tz0 = (bMin.Z - origin.Z) * invZ;
            float tz1 = (bMax.Z - origin.Z) * invZ;
            tEnter = MathF.Max(tEnter, MathF.Min(tz0, tz1));
            tExit = MathF.Min(tExit, MathF.Max(tz0, tz1));

            entryT = tEnter;
            return tExit >= tEnter;
        }

        /// <summary>Ray/triangle intersection strictly inside (tMin, tMax); back faces count.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IntersectTriangleTwoSided(Vector3 origin, Vector3 dir, in BvhTriangle tri,
            float tMin, float tMax, out float t)
        {
            t = 0f;
            Vector3 e1 = tri.Edge1;
            Vector3 e2 = tri.Edge2;
            // Möller–Trumbore. Comparing |det| accepts back faces as well, and u and v are the
            // barycentric coordinates.
            Vector3 h = dir.Cross(e2);
            float det = e1.Dot(h);
            if (MathF.Abs(det) < 1e-8f) return false;
            float invDet = 1f / det;
            Vector3 s = origin - tri.V0;
            float u = s.Dot(h) * invDet;
            if (u < 0f || u > 1f) return false;
            Vector3 q = s.Cross(e1);
            float v = dir.Dot(q) * invDet;
            if (v < 0f || u + v > 1f) return false;
            float tHit = e2.Dot(q) * invDet;
            // Hits exactly at tMin or tMax are rejected.
            if (tHit <= tMin || tHit >= tMax) return false;
            t = tHit;
            return true;
        }

        /// <summary>Per-subtree class bitmask plus the aggregated AABB of its non-terrain triangles.</summary>
        private readonly record struct SubtreeSummary(uint Mask, bool HasProps, Vector3 PropMin, Vector3 PropMax);

        /// <summary>
        /// A leaf has Count &gt; 0, with LeftOrFirst its first triangle. An inner node has Count =
        /// −mask ≤ 0, with LeftOrFirst its left child and the right child in the next slot.
        /// </summary>
        private struct Node
        {
            public Vector3 Min;
            public Vector3 Max;
            public int LeftOrFirst;
            public int Count;
        }
    }

    /// <summary>Immutable copy of one bake light: key, world origin, reach and optional spot cone.</summary>
    public readonly record struct BakeLightSpec(
        ulong Key,
        Vector3 WorldOrigin,
        float MaxRange,
        bool IsSpot,
        Vector3 SpotForward,
        float SpotCosLimit);

    #endregion
}
