/*
 * Computes, caches and publishes static ambient occlusion for a level: a terrain texture holding
 * ground AO, walk AO and a 16-bit walk height per texel, plus per-placement prop AO factors keyed
 * by a hash of model path and transform. Settings are read lazily from the config and kept until
 * ReloadConfig drops them. LoadOrClear records the active scenario path and deserializes its .ao
 * file; UploadAndBind makes it Current, derives placement factors and sets the shader globals
 * through a GPU upload callback. BakeFromBvh bakes on the GPU or by CPU ray casts with a
 * height-aware blur, and HotBindIfActive binds a bake only while its scenario is active.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Level;
using Peldelix.Models;
using Godot;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Lighting;

/// <summary>
/// Static terrain contact ambient occlusion baked from level geometry and heightfields,
/// cached per scenario as an <c>.ao</c> file and published as shader globals.
/// </summary>
public static partial class Engine_LevelAmbientOcclusion
{
    /// <summary>
    /// TryDeserialize rejects any file whose first two header words are not exactly Magic and
    /// Version, so changing Version makes every existing cached .ao file unreadable and sends
    /// LoadOrClear down its rebake path.
    /// </summary>
    public const uint Magic = 0x4F414652; // "RFAO" little-endian
    public const uint Version = 4;        // RGBA8 ground AO, walk AO and 16-bit walk height

    /// <summary>
    /// Four bytes per ground texel, laid out by the CPU bake as R = blurred ground AO, G = blurred
    /// walk AO, B = low byte and A = high byte of the walk height code that DecodeHeight16 turns
    /// back into metres.
    /// </summary>
    public const int BytesPerGroundAoTexel = 4;

    // Prop atlas row layout (not paired with ground AO).
    public const int PropAtlasRowWidth = 2048;
    /// <summary>
    /// Besides its atlas role, this 8192 bounds terrain width and height in TryDeserialize and is
    /// the largest value NormalizeAoResolution can return.
    /// </summary>
    public const int MaxPropAtlasRows = 8192;
    /// <summary>
    /// TryDeserialize refuses a header whose prop byte count exceeds this, so a corrupt count
    /// cannot drive a huge allocation before the length check.
    /// </summary>
    public const int MaxPropAtlasVertices = 16_777_216;      // sanity cap (malformed decompress)
    /// <summary>
    /// GetOrLoadModelAoSource returns null for any model whose summed mesh-buffer vertex count is
    /// zero or larger than this.
    /// </summary>
    public const int MaxVerticesPerPlacement = 32_768;

    public const float PropAoMaxRadius = 2.5f;
    /// <summary>
    /// Used as the ray length and falloff distance in the CPU terrain occlusion: a hit at t = 1.3 m
    /// gives falloff 1 - 1.3/2.6 = 0.5, which adds 0.25 to the occlusion sum.
    /// </summary>
    public const float TerrainAoMaxRadius = 2.6f;            // contact-scale terrain

    /// <summary>Lower clamp for baked per-placement AO factors.</summary>
    public const float MinBakedAo = 0.05f;

    /// <summary>
    /// Terrain contact AO floor. Ground probes (24 hemisphere rays) are smoothed by a
    /// height-weighted 3x3 blur at <c>terrain_ao_resolution</c>.
    /// </summary>
    public const float MinTerrainContactAo = 0.25f;

    /// <summary>
    /// Null means the setting has not been read yet; each getter fills its field on first access
    /// and ReloadConfig sets all four back to null.
    /// </summary>
    private static bool? _bakedAoEnabled;
    private static float? _bakedAoStrength;
    private static float? _aoLightAffect;
    private static int? _terrainAoResolution;

    /// <summary>Cosine-weighted hemisphere directions for terrain occlusion rays.</summary>
    private static readonly Vector3[] HemisphereKernel =
        Engine_ModelSelfAo.BuildCosineFibonacciHemisphere(24);

    /// <summary>Only a live bake for the active level may bind ground AO.</summary>
    private static readonly object ActiveScenarioGate = new();
    private static string _activeScenarioKey = string.Empty;

    /// <summary>Prop model AO sources, keyed by model path.</summary>
    private static readonly ConcurrentDictionary<string, CachedModelAoSource> ModelAoSourceCache =
        new(StringComparer.OrdinalIgnoreCase);

    private sealed record CachedModelAoSource(
        int SourceVertexTotal,
        Vector3[] Positions,
        Vector3[] Normals,
        bool[] HasVertex,
        float[] SelfAo);

    private readonly record struct PropPlacementWorkItem(
        ulong Key,
        Transform3D Transform,
        CachedModelAoSource Source,
        int BaseVertexOffset);

    public static StaticAoContainer? Current { get; private set; }

    public static string CacheAoDirectory => Path.Combine(Engine_Title.Active.CacheDirectory, "ao");

    /// <summary>Reads <c>baked_ao_enabled</c> from <c>peldelix.cfg</c> (default: enabled).</summary>
    public static bool BakedAoEnabled
    {
        get
        {
            if (!_bakedAoEnabled.HasValue)
            {
                // Any exception from reading or parsing the config falls back to the default, and
                // that default is cached like a real value, so the read is not retried until
                // ReloadConfig.
                try
                {
                    _bakedAoEnabled = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "baked_ao_enabled", true);
                }
                catch (Exception)
                {
                    _bakedAoEnabled = true;
                }
            }

            return _bakedAoEnabled.Value;
        }
    }

    /// <summary>Global baked-AO strength from <c>peldelix.cfg</c> (0–2, default 1.0).</summary>
    public static float BakedAoStrength
    {
        get
        {
            if (!_bakedAoStrength.HasValue)
            {
                try
                {
                    float strength = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "baked_ao_strength", 1f);
                    // Out-of-range values are clamped rather than rejected: 3.0 becomes 2.0 and -1
                    // becomes 0.
                    _bakedAoStrength = Math.Clamp(strength, 0f, 2f);
                }
                catch (Exception)
                {
                    _bakedAoStrength = 1f;
                }
            }

            return _bakedAoStrength.Value;
        }
    }

    /// <summary>How much AO affects lighting, from <c>ao_light_affect</c> (0–1, default 0.25).</summary>
    public static float AoLightAffect
    {
        get
        {
            if (!_aoLightAffect.HasValue)
            {
                try
                {
                    // The default and the exception fallback both reuse MinTerrainContactAo, whose
                    // value 0.25 matches the documented default; the result is clamped to 0..1.
                    float affect = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "ao_light_affect", MinTerrainContactAo);
                    _aoLightAffect = Math.Clamp(affect, 0f, 1f);
                }
                catch (Exception)
                {
                    _aoLightAffect = MinTerrainContactAo;
                }
            }

            return _aoLightAffect.Value;
        }
    }

    /// <inheritdoc cref="BakedAoStrength"/>
    public static float BakedAoScale => BakedAoStrength;

    /// <summary>
    /// Terrain-contact AO resolution (square W×H), from <c>terrain_ao_resolution</c> in <c>peldelix.cfg</c>.
    /// Defaults to 2048 when only one bake is kept, otherwise 4096.
    /// </summary>
    public static int TerrainAoResolution
    {
        get
        {
            if (!_terrainAoResolution.HasValue)
            {
                // When KeepsOneBake is set the default is PropAtlasRowWidth, which is 2048; either
                // default still passes through NormalizeAoResolution only on the config path,
                // which leaves both unchanged.
                int fallback = AndroidBakedShadows.KeepsOneBake ? PropAtlasRowWidth : 4096;
                try
                {
                    _terrainAoResolution = NormalizeAoResolution(
                        Engine_PeldelixConfig.Int(Engine_PeldelixConfig.Read(out _), "terrain_ao_resolution", fallback));
                }
                catch (Exception)
                {
                    _terrainAoResolution = fallback;
                }
            }

            return _terrainAoResolution.Value;
        }
        // Assigning the property normalizes the value and overrides the config until the next
        // ReloadConfig clears it.
        set => _terrainAoResolution = NormalizeAoResolution(value);
    }

    /// <summary>
    /// Snaps any request to one of three sizes: up to 2048 gives 2048, 2049 through 4096 gives
    /// 4096, anything larger gives 8192. For example 100 becomes 2048, 3000 becomes 4096 and 10000
    /// becomes 8192.
    /// </summary>
    private static int NormalizeAoResolution(int v) =>
        v <= PropAtlasRowWidth ? PropAtlasRowWidth : v <= 4096 ? 4096 : MaxPropAtlasRows;

    /// <summary>Drops cached settings and republishes the AO globals.</summary>
    public static void ReloadConfig()
    {
        // Clearing the fields only forces a fresh read on next access; a new terrain_ao_resolution
        // takes effect wherever TerrainAoResolution is next read, such as a file validity check or
        // a bake, while only the strength globals are republished here.
        _bakedAoEnabled = null;
        _bakedAoStrength = null;
        _aoLightAffect = null;
        _terrainAoResolution = null;
        PublishAoParameters();
    }

    /// <summary>
    /// Publishes AO globals on the main thread; calls from other threads are deferred.
    /// </summary>
    public static void PublishAoParameters()
    {
        // The test host has no rendering server, so no globals are set there at all.
        if (Engine_AppRoot.IsTestHost)
            return;

        // Settings callbacks can run on Godot's main thread from normal UI controls.
        if (OS.GetThreadCallerId() == OS.GetMainThreadId())
        {
            PublishAoParametersOnMainThread();
            return;
        }

        // Off the main thread the publish is queued with CallDeferred, so this call returns before
        // the globals change.
        Callable.From(PublishAoParametersOnMainThread).CallDeferred();
    }

    private static void PublishAoParametersOnMainThread()
    {
        Engine_ScreenSpaceAoEffect.RegisterGlobals();

        // Both globals are written as 0 unless baked AO is enabled and the modern lighting model
        // is active, so toggling either switch only takes effect after a republish.
        bool overrideActive = BakedAoEnabled && Engine_LightingFrame.ModernModel;
        float strength = overrideActive ? BakedAoStrength : 0f;
        float lightAffect = overrideActive ? AoLightAffect : 0f;

        RenderingServer.GlobalShaderParameterSet(ParamAoStrength, strength);
        RenderingServer.GlobalShaderParameterSet(ParamAoLightAffect, lightAffect);
    }

    /// <summary>
    /// The StringNames are created only on first access through the properties below, so no Godot
    /// object is allocated when the type is initialised.
    /// </summary>
    private static StringName? _paramTerrainContactAo;
    private static StringName? _paramTerrainAoRect;
    private static StringName? _paramTerrainAoHeight;
    private static StringName? _paramAoStrength;
    private static StringName? _paramAoLightAffect;

    private static StringName ParamTerrainContactAo => _paramTerrainContactAo ??= new("fable_terrain_contact_ao");
    private static StringName ParamTerrainAoRect => _paramTerrainAoRect ??= new("fable_terrain_ao_rect");
    private static StringName ParamTerrainAoHeight => _paramTerrainAoHeight ??= new("fable_terrain_ao_height");
    private static StringName ParamAoStrength => _paramAoStrength ??= new("fable_ao_strength");
    private static StringName ParamAoLightAffect => _paramAoLightAffect ??= new("fable_ao_light_affect");

    /// <summary>
    /// Cached 4x4 white texture shared by every fallback bind; EnsureFallbackTerrainTexture
    /// rebuilds it if Godot has freed the instance.
    /// </summary>
    private static ImageTexture? _fallbackTerrainTexture;
    /// <summary>Strong reference to the most recently bound bake's texture; releasing it requires replacing the global's binding.</summary>
    private static ImageTexture? _boundTerrainTexture;

    /// <summary>FNV-1a over normalized model path + quantized transform (must match baker).</summary>
    public static ulong ComputePlacementAoKey(string modelPath, in Transform3D transform)
    {
        // Uses the standard 64-bit FNV-1a offset basis and prime. The path is trimmed, backslashes
        // become forward slashes and only ASCII A to Z are lowered, so a path and its mixed-case,
        // backslashed form hash alike, while non-ASCII letters stay as they are. A null or empty
        // path skips straight to the transform.
        ulong hash = 14695981039346656037UL;
        if (!string.IsNullOrEmpty(modelPath))
        {
            ReadOnlySpan<char> normalized = modelPath.Trim().AsSpan();
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (c == '\\')
                    c = '/';
                else if (c is >= 'A' and <= 'Z')
                    c = (char)(c + 32);

                // Each UTF-16 char is folded in as one value rather than byte by byte, so the
                // baker must hash characters the same way for keys to match.
                hash ^= c;
                hash *= 1099511628211UL;
            }
        }

        // Origin first, then the three basis rows in order; any change to this order or to the
        // quantization changes every key and no stored placement will be found.
        MixQuantizedFloat(ref hash, transform.Origin.X);
        MixQuantizedFloat(ref hash, transform.Origin.Y);
        MixQuantizedFloat(ref hash, transform.Origin.Z);
        MixQuantizedFloat(ref hash, transform.Basis.Row0.X);
        MixQuantizedFloat(ref hash, transform.Basis.Row0.Y);
        MixQuantizedFloat(ref hash, transform.Basis.Row0.Z);
        MixQuantizedFloat(ref hash, transform.Basis.Row1.X);
        MixQuantizedFloat(ref hash, transform.Basis.Row1.Y);
        MixQuantizedFloat(ref hash, transform.Basis.Row1.Z);
        MixQuantizedFloat(ref hash, transform.Basis.Row2.X);
        MixQuantizedFloat(ref hash, transform.Basis.Row2.Y);
        MixQuantizedFloat(ref hash, transform.Basis.Row2.Z);
        // Zero is never returned: a hash that lands on 0 is reported as 1.
        return hash == 0 ? 1UL : hash;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void MixQuantizedFloat(ref ulong hash, float value)
    {
        // Quantizes to hundredths, so 1.234 becomes 123 and values within about 0.005 of each
        // other usually share a code; NaN and infinities become 0. A negative value such as -0.5
        // becomes -50, reinterpreted as a uint in two's complement, and its four bytes are then
        // mixed low byte first.
        uint q = float.IsFinite(value)
            ? (uint)Mathf.RoundToInt(value * 100f)
            : 0u;
        hash ^= q & 0xFFu;
        hash *= 1099511628211UL;
        hash ^= (q >> 8) & 0xFFu;
        hash *= 1099511628211UL;
        hash ^= (q >> 16) & 0xFFu;
        hash *= 1099511628211UL;
        hash ^= (q >> 24) & 0xFFu;
        hash *= 1099511628211UL;
    }

    public static bool TryGetPlacementOffset(
        string modelPath,
        in Transform3D transform,
        out int vertexOffset)
    {
        // -1 is the answer on every false path: no Current container, baked AO disabled, key
        // absent, or a stored offset that is negative.
        vertexOffset = -1;
        StaticAoContainer? atlas = Current;
        if (atlas == null || !BakedAoEnabled)
            return false;

        ulong key = ComputePlacementAoKey(modelPath, transform);
        return atlas.PlacementOffsets.TryGetValue(key, out vertexOffset) && vertexOffset >= 0;
    }

    /// <summary>
    /// Baked AO factor for a placed prop (1 = unoccluded).
    /// </summary>
    public static bool TryGetPlacementAoFactor(
        string modelPath,
        in Transform3D transform,
        out float aoFactor)
    {
        // aoFactor stays at 1, meaning unoccluded, whenever this returns false, so callers can use
        // it without checking the result.
        aoFactor = 1f;
        StaticAoContainer? atlas = Current;
        if (atlas == null || !BakedAoEnabled)
            return false;

        ulong key = ComputePlacementAoKey(modelPath, transform);
        if (atlas.PlacementAoFactors.TryGetValue(key, out float baked))
        {
            // The stored factor is clamped again on read, so a dictionary filled elsewhere still
            // yields a value in [MinBakedAo, 1].
            aoFactor = Math.Clamp(baked, MinBakedAo, 1f);
            return true;
        }

        return false;
    }

    /// <summary>Mean prop AO byte per placement, mapped to a clamped AO factor.</summary>
    public static Dictionary<ulong, float> ComputePlacementAoFactors(
        IReadOnlyDictionary<ulong, int> placementOffsets,
        ReadOnlySpan<byte> propAoBytes)
    {
        // Each placement owns the vertex bytes from its offset up to the next larger offset, and
        // the last one owns everything up to the end of the buffer; the run's mean decides the
        // factor.
        var factors = new Dictionary<ulong, float>(placementOffsets.Count);
        if (placementOffsets.Count == 0 || propAoBytes.IsEmpty)
            return factors;

        var sorted = new List<KeyValuePair<ulong, int>>(placementOffsets.Count);
        foreach (var kv in placementOffsets)
        {
            // Placements whose offset is negative or past the end of the buffer are left out, so
            // they get no entry and TryGetPlacementAoFactor returns false for them.
            if (kv.Value >= 0 && kv.Value < propAoBytes.Length)
                sorted.Add(kv);
        }

        // Sorting by offset is what defines the run boundaries. If two placements share an offset,
        // whichever sorts first sees a zero-length run and gets 1, and the other gets the whole
        // run; List.Sort is not stable, so which one that is is not fixed.
        sorted.Sort(static (a, b) => a.Value.CompareTo(b.Value));

        for (int i = 0; i < sorted.Count; i++)
        {
            ulong key = sorted[i].Key;
            int start = sorted[i].Value;
            int end = i + 1 < sorted.Count
                ? Math.Min(sorted[i + 1].Value, propAoBytes.Length)
                : propAoBytes.Length;
            int count = end - start;
            if (count <= 0)
            {
                factors[key] = 1f;
                continue;
            }

            long sum = 0;
            for (int v = start; v < end; v++)
                sum += propAoBytes[v];

            // Worked example: bytes 110, 110, 110 give a mean of 0.431, divided by 0.88 gives
            // 0.49. Bytes 200, 230, 250 give 0.889, which exceeds 0.88 and so clamps to 1; any
            // mean of 0.88 or more maps to 1.
            float mean01 = sum * (1f / 255f) / count;
            float factor = Math.Clamp(mean01 / 0.88f, MinBakedAo, 1f);
            factors[key] = factor;
        }

        return factors;
    }

    /// <summary>Relative cache path of a level's AO file, beside its shadow map path.</summary>
    public static string GetScenarioAoRelativePath(LevelEntry level, string gdbPath)
    {
        // The AO cache reuses the shadow map's relative path with only the extension changed, so
        // the two caches share the same per-level layout under different root directories.
        string smapRel = Engine_LevelShadowMaps.GetShadowMapRelativePath(level, gdbPath);
        return Path.ChangeExtension(smapRel, ".ao");
    }

    public static string GetScenarioAoDiskPath(LevelEntry level, string gdbPath)
    {
        return Path.Combine(CacheAoDirectory, GetScenarioAoRelativePath(level, gdbPath));
    }

    /// <summary>Decodes a 16-bit normalized height into the [minH, maxH] range.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float DecodeHeight16(byte lo, byte hi, float minH, float maxH)
    {
        const float inv65535 = 1f / 65535f;
        // The two bytes form a value 0 to 65535 scaled to 0..1. For example code 32768 with minH
        // 10 and maxH 30 decodes to about 20.0; if maxH is below minH the span is treated as 0 and
        // every code decodes to minH.
        float u = ((lo | (hi << 8)) & 0xFFFF) * inv65535;
        return minH + u * MathF.Max(0f, maxH - minH);
    }

    public static byte[] Serialize(StaticAoContainer container)
    {
        // The array is sized exactly as 48 header bytes, 12 bytes per placement (8 key plus 4
        // offset), the prop bytes and width times height times 4 terrain bytes, matching what
        // TryDeserialize expects. Negative terrain sizes count as zero.
        int placementCount = container.PlacementOffsets.Count;
        int propBytes = container.PropAoBytes.Length;
        int tw = Math.Max(0, container.TerrainWidth);
        int th = Math.Max(0, container.TerrainHeight);
        int terrainBytes = tw * th * BytesPerGroundAoTexel;

        int headerSize = 48;
        int placementTableSize = placementCount * 12;
        int total = headerSize + placementTableSize + propBytes + terrainBytes;
        byte[] data = new byte[total];
        // A MemoryStream over a fixed array cannot grow, so WriteToStream must emit no more than
        // the computed total or the write throws.
        using (var ms = new MemoryStream(data, writable: true))
            WriteToStream(ms, container);

        return data;
    }

    /// <summary>Single-pass write to <c>.tmp</c> then <see cref="File.Move(string,string,bool)"/>.</summary>
    public static void WriteToFileAtomic(string diskPath, StaticAoContainer container)
    {
        // The directory is created first, since FileStream does not create missing folders.
        string? dir = Path.GetDirectoryName(diskPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // A fresh GUID in the temporary name keeps concurrent writers to the same target from
        // sharing one temporary file; it sits beside the target so the final move stays in the
        // same directory.
        string tmp = $"{diskPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                       bufferSize: 1 << 16))
            {
                WriteToStream(fs, container);
            }

            // The target is replaced only after the temporary file is fully written and closed, so
            // readers of diskPath see either the previous file or the complete new one, never a
            // partial write.
            File.Move(tmp, diskPath, overwrite: true);
        }
        catch
        {
            // On any failure the temporary file is removed if possible, errors from that cleanup
            // are swallowed, and the original exception is rethrown.
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch
            {
                /* ignored */
            }

            throw;
        }
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> bytes, out StaticAoContainer? container)
    {
        container = null;
        // Header layout, little-endian: 0 magic, 4 version, 8 placement count, 12 prop byte count,
        // 16 terrain width, 20 terrain height, 24 to 36 the world rect (origin X, origin Z,
        // inverse span X, inverse span Z as built in BakeFromBvh), 40 min height, 44 max height.
        if (bytes.Length < 48)
            return false;

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(bytes[..4]);
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..8]);
        if (magic != Magic || version != Version)
            return false;

        int placementCount = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(8, 4));
        int propAoByteCount = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(12, 4));
        int w = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(16, 4));
        int h = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(20, 4));

        // Counts and sizes are bounded before anything is allocated: at most 500,000 placements,
        // MaxPropAtlasVertices prop bytes and 8192 texels per side, with negatives rejected.
        if (placementCount < 0 || placementCount > 500_000 ||
            propAoByteCount < 0 || propAoByteCount > MaxPropAtlasVertices ||
            w < 0 || w > MaxPropAtlasRows || h < 0 || h > MaxPropAtlasRows)
        {
            return false;
        }

        // The required length is computed in long so large counts cannot overflow; trailing bytes
        // beyond it are accepted and ignored.
        long headerSize = 48;
        long tableSize = (long)placementCount * 12L;
        long expectedTerrain = (long)w * h * BytesPerGroundAoTexel;
        long required = headerSize + tableSize + propAoByteCount + expectedTerrain;
        if (bytes.Length < required)
            return false;

        var worldRect = new Vector4(
            BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(24, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(28, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(32, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(36, 4)));
        float minH = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(40, 4));
        float maxH = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(44, 4));

        var placementOffsets = new Dictionary<ulong, int>(placementCount);
        int p = 48;
        for (int i = 0; i < placementCount; i++)
        {
            ulong key = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(p, 8));
            int offset = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(p + 8, 4));
            // A duplicate key in the table keeps the last offset read.
            placementOffsets[key] = offset;
            p += 12;
        }

        byte[] propAo = propAoByteCount > 0
            ? bytes.Slice(p, propAoByteCount).ToArray()
            : Array.Empty<byte>();
        p += propAoByteCount;

        // The int cast cannot overflow because width and height are each at most 8192, bounding
        // the terrain block at 268,435,456 bytes.
        byte[] terrainAo = expectedTerrain > 0
            ? bytes.Slice(p, (int)expectedTerrain).ToArray()
            : Array.Empty<byte>();

        // Placement factors are not stored in the file; they are rebuilt here from the prop bytes
        // on every load.
        container = new StaticAoContainer
        {
            PlacementOffsets = placementOffsets,
            PlacementAoFactors = ComputePlacementAoFactors(placementOffsets, propAo),
            PropAoBytes = propAo,
            TerrainWidth = w,
            TerrainHeight = h,
            TerrainWorldRect = worldRect,
            TerrainMinHeight = minH,
            TerrainMaxHeight = maxH,
            TerrainAoBytes = terrainAo
        };
        return true;
    }

    /// <summary>Picks AO texture dimensions for a world span, rounded to multiples of 8 and capped by the preset.</summary>
    public static void ComputeTargetAoDimensions(float spanX, float spanZ,
        int presetResolution, out int targetW, out int targetH)
    {
        // Preset is clamped to 128..16384 and a span that is non-finite or at most 0.5 m is
        // treated as 1 m. Example with spans 300 by 150 and preset 4096: the texel target is 0.08
        // m, 300/0.08 = 3750, rounded up to a multiple of 8 gives width 3752, and ceil(3752 * 0.5)
        // = 1876 rounds up to height 1880.
        int preset = Math.Clamp(presetResolution, 128, 16_384);
        float safeSpanX = float.IsFinite(spanX) && spanX > 0.5f ? spanX : 1f;
        float safeSpanZ = float.IsFinite(spanZ) && spanZ > 0.5f ? spanZ : 1f;
        float worldSpan = MathF.Max(safeSpanX, safeSpanZ);

        float texelTargetM = preset >= MaxPropAtlasRows ? 0.05f
            : preset >= 4096 ? 0.08f
            : preset >= PropAtlasRowWidth ? 0.12f
            : 0.20f;

        // The floor of 256 texels per side, or the preset if smaller, keeps tiny levels from
        // getting a near-empty texture.
        int min = Math.Min(256, preset);
        int desired = Math.Clamp((int)MathF.Ceiling(worldSpan / texelTargetM), min, preset);

        // Rounds up to a multiple of 8 and then caps at the preset, so the multiple-of-8 rule
        // holds only when the preset is itself a multiple of 8.
        int targetSq = (desired + 7) & ~7;
        if (targetSq > preset) targetSq = preset;

        if (safeSpanX >= safeSpanZ)
        {
            targetW = targetSq;
            int h = (int)MathF.Ceiling(targetSq * (safeSpanZ / worldSpan));
            targetH = Math.Min(targetSq, (Math.Clamp(h, min, targetSq) + 7) & ~7);
        }
        else
        {
            targetH = targetSq;
            int w = (int)MathF.Ceiling(targetSq * (safeSpanX / worldSpan));
            targetW = Math.Min(targetSq, (Math.Clamp(w, min, targetSq) + 7) & ~7);
        }
    }

    public static bool ShouldRebakeForResolution(int cachedWidth, int expectedResolution, bool forceRebuild = false)
    {
        // Widths under 128 never trigger a rebake on resolution alone; otherwise any cached width
        // below the expected resolution does, and forceRebuild always does.
        return forceRebuild || (cachedWidth >= 128 && cachedWidth < expectedResolution);
    }

    /// <summary>Rebakes when the cached dimensions are below the target for the baked span.</summary>
    public static bool ShouldRebakeForDimensions(int cachedWidth, int cachedHeight, float invSpanX, float invSpanZ,
        int expectedResolution, bool forceRebuild = false)
    {
        // The spans come back as 1 / inverse span from the stored world rect and the target is
        // recomputed as a fresh bake would. Example: inverse spans 1/300 and 1/150 at 4096 give a
        // target of 3752 by 1880, so a cached 2048 by 1024 bake is rebaked. An inverse span of 0
        // falls back to the width-only rule.
        if (forceRebuild)
            return true;
        if (cachedWidth < 128 || cachedHeight < 128)
            return false;
        if (float.IsFinite(invSpanX) && float.IsFinite(invSpanZ) && invSpanX > 1e-6f && invSpanZ > 1e-6f)
        {
            ComputeTargetAoDimensions(1f / invSpanX, 1f / invSpanZ, expectedResolution, out int expW, out int expH);
            return cachedWidth < expW || cachedHeight < expH;
        }
        return ShouldRebakeForResolution(cachedWidth, expectedResolution, forceRebuild);
    }

    /// <summary>Validates a cached AO file against the current terrain AO resolution.</summary>
    public static bool IsFileValid(string path) => IsFileValid(path, TerrainAoResolution, false);

    /// <summary>Keeps a strong reference to the currently bound terrain texture.</summary>
    private static void ReleasePreviousBoundTerrainTexture(ImageTexture? replacement)
    {
        // The shader global only holds the texture RID; keep the managed texture alive while it is bound.
        _boundTerrainTexture = replacement;
    }

    /// <summary>
    /// Binds a 4x4 opaque white terrain AO texture when no bake is bound yet.
    /// </summary>
    public static void EnsureFallbackTextureBound()
    {
        // Does nothing off the main thread or on the test host. The strength globals are always
        // republished, but the white fallback is bound only while no baked texture is held, so a
        // bake that is already bound is never replaced by it.
        if (Engine_AppRoot.IsTestHost || OS.GetThreadCallerId() != OS.GetMainThreadId())
            return;

        PublishAoParametersOnMainThread();
        if (_boundTerrainTexture is null)
        {
            RenderingServer.GlobalShaderParameterSet(ParamTerrainContactAo, EnsureFallbackTerrainTexture());
            RenderingServer.GlobalShaderParameterSet(ParamTerrainAoRect, Vector4.Zero);
            // A zero rect and a height vector of minimum 0, range 1 and zero dimensions are the
            // same neutral values that BindAoTexturesOnMainThread uses for its fallback.
            RenderingServer.GlobalShaderParameterSet(ParamTerrainAoHeight, new Vector4(0f, 1f, 0f, 0f));
        }
    }

    /// <summary>
    /// Loads and binds a level's cached AO file, or falls back to the white terrain texture.
    /// Returns whether the cached file is current; otherwise a background bake is expected.
    /// </summary>
    public static bool LoadOrClear(LevelEntry level, string gdbPath)
    {
        // With baked AO off or the modern lighting model inactive, everything is cleared,
        // including the active scenario, and true tells the caller no bake is needed.
        if (!BakedAoEnabled || !Engine_LightingFrame.ModernModel)
        {
            Clear();
            return true;
        }

        string path = GetScenarioAoDiskPath(level, gdbPath);
        // Validity is checked before the file is read, and on a successful load this is the value
        // returned, so an outdated but readable file is still bound while the caller is told to
        // rebake.
        bool valid = IsFileValid(path);
        lock (ActiveScenarioGate)
        {
            // The active key is recorded before loading so that a background bake finishing later
            // can be matched against it in HotBindIfActive.
            _activeScenarioKey = path;
        }

        // Without a cached file, bind the white terrain fallback until a background bake arrives.
        if (!File.Exists(path))
        {
            // The active scenario key just recorded is kept so a later background bake for this
            // level can still bind.
            Clear(preserveActiveScenario: true);
            if (!Engine_AppRoot.IsTestHost)
                GD.Print($"[ao] {level}: no baked static AO at {path} (queuing background GPU bake)");
            return false;
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Files that fail to parse count as stale, and so does a file with more than 16
            // placements that still carries prop vertex bytes; both cases fall back to white
            // terrain and return false.
            if (!TryDeserialize(bytes, out StaticAoContainer? parsed) ||
                parsed == null ||
                (parsed.PlacementOffsets.Count > 16 && parsed.PropAoBytes.Length != 0))
            {
                Clear(preserveActiveScenario: true);
                GD.Print($"[ao] {level}: stale or unreadable AO at {path} (queuing background GPU bake)");
                return false;
            }

            // Captured before UploadAndBind, which empties PropAoBytes, so the log shows the
            // loaded count instead of 0.
            int totalV = parsed.PropAoBytes.Length;
            UploadAndBind(parsed);
            GD.Print($"[ao] {level}: loaded static AO ({parsed.PlacementOffsets.Count} placements, " +
                     $"{totalV:N0} prop verts, terrain {parsed.TerrainWidth}x{parsed.TerrainHeight}) from {path}");
            return valid;
        }
        catch (Exception ex)
        {
            // Read or bind failures are logged as warnings rather than thrown, and the level
            // continues with the white fallback texture.
            GD.PushWarning("[ao] Failed to load '" + path + "': " + ex.Message);
            Clear(preserveActiveScenario: true);
            return false;
        }
    }

    /// <summary>Binds a live bake only when its level remains the selected scenario.</summary>
    public static void HotBindIfActive(LevelEntry level, string gdbPath, StaticAoContainer container)
    {
        // The expected path is built the same way LoadOrClear builds the active key, and the
        // comparison ignores case, so the two match for the same level.
        string expected = GetScenarioAoDiskPath(level, gdbPath);
        bool active;
        lock (ActiveScenarioGate)
        {
            active = BakedAoEnabled &&
                     Engine_LightingFrame.ModernModel &&
                     string.Equals(_activeScenarioKey, expected, StringComparison.OrdinalIgnoreCase);
        }

        if (!active)
        {
            // Not the active level: drop the pixel bytes.
            container.PropAoBytes = Array.Empty<byte>();
            container.TerrainAoBytes = Array.Empty<byte>();
            return;
        }

        int tw = container.TerrainWidth;
        int th = container.TerrainHeight;
        UploadAndBind(container);
        if (!Engine_AppRoot.IsTestHost)
            GD.Print($"[ao] {level}: hot-bound background GPU ground AO ({tw}x{th})");
    }

    /// <summary>Makes the container current and publishes its terrain AO.</summary>
    public static void UploadAndBind(StaticAoContainer container)
    {
        // Factors are derived only when the container has none yet and has both offsets and prop
        // bytes; a bake from BakeFromBvh arrives with an empty factor dictionary.
        if (container.PlacementAoFactors.Count == 0 &&
            container.PlacementOffsets.Count > 0 &&
            container.PropAoBytes.Length > 0)
        {
            container.PlacementAoFactors =
                ComputePlacementAoFactors(container.PlacementOffsets, container.PropAoBytes);
        }

        // Prop vertex bytes are not needed once the placement factors exist.
        container.PropAoBytes = Array.Empty<byte>();

        // Current is switched before the old container is released, and rebinding the same
        // container does not empty its own buffers.
        StaticAoContainer? previous = Current;
        Current = container;

        // Release the previous container's buffers.
        if (previous != null && !ReferenceEquals(previous, container))
        {
            previous.PropAoBytes = Array.Empty<byte>();
            previous.TerrainAoBytes = Array.Empty<byte>();
            // The previous container loses its reference to its runtime texture, but the texture
            // itself stays alive through _boundTerrainTexture until a new binding replaces it.
            previous.RuntimeTerrainTexture = null;
        }

        // On the test host nothing is uploaded, so the terrain bytes that BindAoTextures would
        // normally consume are dropped here instead.
        if (Engine_AppRoot.IsTestHost)
        {
            // Tests that pass a real container can still keep placement offsets.
            container.TerrainAoBytes = Array.Empty<byte>();
            return;
        }

        BindAoTextures(container);
    }

    /// <summary>Clears bindings and dictionaries (level switch without a bake).</summary>
    public static void Clear() => Clear(preserveActiveScenario: false);

    /// <summary>
    /// Besides dropping Current and its buffers, this empties the model AO source cache, so the
    /// next prop bake reparses every model; the white fallback is bound outside the test host.
    /// </summary>
    private static void Clear(bool preserveActiveScenario)
    {
        if (!preserveActiveScenario)
        {
            lock (ActiveScenarioGate)
            {
                _activeScenarioKey = string.Empty;
            }
        }

        ModelAoSourceCache.Clear();

        StaticAoContainer? previous = Current;
        Current = null;
        if (previous != null)
        {
            // Release the previous container's buffers.
            previous.PropAoBytes = Array.Empty<byte>();
            previous.TerrainAoBytes = Array.Empty<byte>();
            previous.RuntimeTerrainTexture = null;
        }

        if (!Engine_AppRoot.IsTestHost)
            BindAoTextures(null);
    }

    private static void BindAoTextures(StaticAoContainer? container)
    {
        // When the rendering device is lost the terrain bytes are discarded and no global is
        // touched, so whatever was bound before stays bound.
        if (Engine_RdHealth.IsDeviceLost)
        {
            if (container is not null)
                container.TerrainAoBytes = Array.Empty<byte>();

            Engine_RdHealth.NoteSuppressed();
            return;
        }

        // Build the image first, then bind it through the GPU upload path.
        Image? terrainImage = null;
        // Byte estimate passed to RunGpuUpload; at least 4 KiB, which is also used when only the
        // fallback is bound.
        long terrainBytes = 4L * 1024L;
        try
        {
            if (container is not null)
            {
                // The bytes are taken out of the container before the image is built, so after any
                // bind attempt the container no longer holds them, even when its sizes turn out to
                // be unusable.
                byte[] terrainBytesData = container.TerrainAoBytes;
                container.TerrainAoBytes = Array.Empty<byte>();
                int expected = container.TerrainWidth * container.TerrainHeight * BytesPerGroundAoTexel;
                // An image is built only for at least 2 by 2 texels with enough bytes; otherwise
                // imageToUpload is null and the callback binds the white fallback while still
                // keeping the container as Current.
                if (container.TerrainWidth >= 2 &&
                    container.TerrainHeight >= 2 &&
                    terrainBytesData.Length >= expected)
                {
                    terrainBytes = Math.Max(4L * 1024L, expected);
                    terrainImage = Image.CreateFromData(
                        container.TerrainWidth,
                        container.TerrainHeight,
                        false,
                        Image.Format.Rgba8,
                        terrainBytesData);
                }
            }

            Image? imageToUpload = terrainImage;
            Engine_ServerSyncs.RunGpuUpload(terrainBytes, () =>
            {
                // Device loss is checked again inside the callback before any rendering server
                // call is made.
                if (Engine_RdHealth.IsDeviceLost)
                {
                    Engine_RdHealth.NoteSuppressed();
                    return;
                }

                BindAoTexturesOnMainThread(container, imageToUpload);
            });
        }
        finally
        {
            // The image wrapper is disposed once RunGpuUpload returns.
            terrainImage?.Dispose();
        }
    }

    private static void BindAoTexturesOnMainThread(StaticAoContainer? container, Image? preparedImage)
    {
        // Strength globals are republished with every terrain bind, so a bind also picks up any
        // change to the enable switch or to the lighting model.
        PublishAoParametersOnMainThread();

        if (container is null)
        {
            RenderingServer.GlobalShaderParameterSet(ParamTerrainContactAo, EnsureFallbackTerrainTexture());
            RenderingServer.GlobalShaderParameterSet(ParamTerrainAoRect, Vector4.Zero);
            RenderingServer.GlobalShaderParameterSet(ParamTerrainAoHeight, new Vector4(0f, 1f, 0f, 0f));
            ReleasePreviousBoundTerrainTexture(null);
            return;
        }

        if (preparedImage is not null)
        {
            ImageTexture terrainTexture = ImageTexture.CreateFromImage(preparedImage);
            // Keeps the image referenced until CreateFromImage has returned.
            GC.KeepAlive(preparedImage);
            container.RuntimeTerrainTexture = terrainTexture;

            // The range is held at 0.01 or more so the published height range stays positive even
            // when min and max heights are equal; the vector packs min height, range, width and
            // height.
            float heightRange = MathF.Max(0.01f, container.TerrainMaxHeight - container.TerrainMinHeight);
            RenderingServer.GlobalShaderParameterSet(ParamTerrainContactAo, terrainTexture);
            RenderingServer.GlobalShaderParameterSet(ParamTerrainAoRect, container.TerrainWorldRect);
            RenderingServer.GlobalShaderParameterSet(
                ParamTerrainAoHeight,
                new Vector4(
                    container.TerrainMinHeight,
                    heightRange,
                    container.TerrainWidth,
                    container.TerrainHeight));
            // The strong reference moves to the new texture only after the global points at it, so
            // the old texture is released no earlier than its replacement is bound.
            ReleasePreviousBoundTerrainTexture(terrainTexture);
        }
        else
        {
            RenderingServer.GlobalShaderParameterSet(ParamTerrainContactAo, EnsureFallbackTerrainTexture());
            RenderingServer.GlobalShaderParameterSet(ParamTerrainAoRect, Vector4.Zero);
            RenderingServer.GlobalShaderParameterSet(
                ParamTerrainAoHeight,
                new Vector4(0f, 1f, 0f, 0f));
            ReleasePreviousBoundTerrainTexture(null);
        }
    }

    private static ImageTexture EnsureFallbackTerrainTexture()
    {
        // Reuses the cached texture unless Godot has freed the instance, in which case a new one
        // is built.
        if (_fallbackTerrainTexture is not null &&
            GodotObject.IsInstanceValid(_fallbackTerrainTexture))
            return _fallbackTerrainTexture;

        // 4 by 4 texels of 4 bytes is 64 bytes, all 255, so both AO channels read as fully
        // unoccluded.
        byte[] data = new byte[4 * 4 * 4];
        Array.Fill(data, (byte)0xFF);
        Image image = Image.CreateFromData(4, 4, false, Image.Format.Rgba8, data);
        _fallbackTerrainTexture = ImageTexture.CreateFromImage(image);
        GC.KeepAlive(image);
        return _fallbackTerrainTexture;
    }

    /// <summary>Clears the prop model AO source cache.</summary>
    public static void ClearBakeCaches()
    {
        ModelAoSourceCache.Clear();
    }

    /// <summary>
    /// Results are cached per model path, case-insensitively, and a failed load is cached as null
    /// as well, so a bad model is not reparsed until the cache is cleared. Under concurrent
    /// requests GetOrAdd may run the factory more than once, but only one result is stored.
    /// </summary>
    private static CachedModelAoSource? GetOrLoadModelAoSource(
        string modelPath,
        Func<string, byte[]?> read)
    {
        if (string.IsNullOrEmpty(modelPath))
            return null;

        return ModelAoSourceCache.GetOrAdd(modelPath, static (path, readDelegate) =>
        {
            // Prefer the mesh loader's byte cache.
            byte[]? mdl = Engine_BnkMeshLoader.ReadBytes(path) ?? readDelegate(path);
            // Missing bytes, unparsable headers, stub models and any model with skinned meshes
            // yield no source.
            if (mdl == null ||
                !Engine_MdlData.TryParseInfo(mdl, path, out MdlInfo info, out _) ||
                info.IsStub ||
                info.SkinnedCount > 0)
            {
                return null;
            }

            // Mesh buffer vertex counts are summed and cast to int; the total is checked against
            // MaxVerticesPerPlacement before any geometry is built.
            int vertexTotal = 0;
            foreach (MdlMeshBuffer buf in info.MeshBuffers)
                vertexTotal += (int)buf.VertexCount;

            if (vertexTotal <= 0 || vertexTotal > MaxVerticesPerPlacement)
                return null;

            if (!Engine_MdlGeometry.TryBuild(mdl, info, out List<MdlGeometry>? shapes))
                return null;

            if (!Engine_ModelSelfAo.TryExtractCanonicalSourceVertices(
                    shapes,
                    vertexTotal,
                    out Vector3[] positions,
                    out Vector3[] normals,
                    out bool[] hasVertex))
                return null;

            float[] selfAo = Engine_ModelSelfAo.GetOrComputeModelSelfAo(
                mdl,
                info,
                shapes,
                vertexTotal,
                path);

            return new CachedModelAoSource(vertexTotal, positions, normals, hasVertex, selfAo);
        }, read);
    }

    /// <summary>
    /// Bakes terrain contact AO from the world BVH and the primary heightfield.
    /// </summary>
    public static StaticAoContainer BakeFromBvh(
        Engine_LevelShadowMaps.BvhTree worldBvh,
        IReadOnlyList<Engine_LevelProps.StaticShadowPropBlock> propBlocks,
        IReadOnlySet<uint> lightHosts,
        IReadOnlySet<string> fixtureModelPaths,
        GhfHeights? primaryTerrain,
        Func<string, byte[]?> read,
        Func<bool>? isCancelled = null)
    {
        return BakeFromBvh(worldBvh, propBlocks, lightHosts, fixtureModelPaths, primaryTerrain,
            read, isCancelled, liveGameplayPaced: false, gpuSession: null);
    }

    internal static StaticAoContainer BakeFromBvh(
        Engine_LevelShadowMaps.BvhTree worldBvh,
        IReadOnlyList<Engine_LevelProps.StaticShadowPropBlock> propBlocks,
        IReadOnlySet<uint> lightHosts,
        IReadOnlySet<string> fixtureModelPaths,
        GhfHeights? primaryTerrain,
        Func<string, byte[]?> read,
        Func<bool>? isCancelled,
        bool liveGameplayPaced,
        Engine_GpuBvhBaker.GpuBakeSession? gpuSession)
    {
        // Per-16 m cell BVHs of nearby triangles, built lazily by the CPU path and shared across
        // the parallel rows; the dictionary lives only for this bake.
        var cellBvhCache = new ConcurrentDictionary<(int, int), Engine_LevelShadowMaps.BvhTree>();
        var placementOffsets = new Dictionary<ulong, int>();
        byte[] propAoBytes = Array.Empty<byte>();

        // Terrain contact AO
        int terrainW = 0;
        int terrainH = 0;
        Vector4 terrainWorldRect = Vector4.Zero;
        float minH = 0f;
        float maxH = 0f;
        byte[] terrainAoBytes = Array.Empty<byte>();

        // A heightfield is usable only with at least 2 by 2 samples, positive spacing and at least
        // width times height values.
        bool hasGhf = primaryTerrain != null && primaryTerrain.Width >= 2 &&
                      primaryTerrain.Height >= 2 && primaryTerrain.Spacing > 0 &&
                      primaryTerrain.Values.Length >= primaryTerrain.Width * primaryTerrain.Height;
        // An empty GhfHeights placeholder keeps ghf non-null; its fields are read only when hasGhf
        // is true.
        GhfHeights ghf = hasGhf
            ? primaryTerrain!
            : new GhfHeights();
        // With neither a heightfield nor any triangles, the terrain stays at 0 by 0 and the
        // container carries no terrain bytes.
        if (hasGhf || worldBvh.TriangleCount > 0)
        {
            float cropSpanX = hasGhf ? (ghf.Width - 1) * ghf.Spacing : 0f;
            float cropSpanZ = hasGhf ? (ghf.Height - 1) * ghf.Spacing : 0f;
            // The uncropped heightfield span is kept apart from the crop so crop texels can be
            // mapped back to heightfield UVs; both are 0 without a heightfield.
            float fullSpanX = cropSpanX;
            float fullSpanZ = cropSpanZ;
            float cropOriginX;
            float cropOriginZ;
            if (hasGhf)
            {
                cropOriginX = ghf.OriginX;
                cropOriginZ = ghf.OriginZ;

                // Only when both sides have fewer than 32 samples: two texels per sample interval
                // plus one, so a 17 by 9 heightfield gives 33 by 17 texels covering the whole
                // field.
                if (ghf.Width < 32 && ghf.Height < 32)
                {
                    // Full-span for segment / indoor heightfields
                    terrainW = Math.Clamp((ghf.Width - 1) * 2 + 1, 2, 1024);
                    terrainH = Math.Clamp((ghf.Height - 1) * 2 + 1, 2, 1024);
                }
                else
                {
                    // Large heightfield: crop to the geometry bounds plus slack.
                    int resolution = TerrainAoResolution;
                    float cropX0 = ghf.OriginX;
                    float cropZ0 = ghf.OriginZ;
                    float cropSx = cropSpanX;
                    float cropSz = cropSpanZ;
                    if (worldBvh.TriangleCount > 0)
                    {
                        // Prop bounds are preferred when the BVH has them; otherwise the whole
                        // tree's bounds are used.
                        var mn = worldBvh.HasPropBounds ? worldBvh.PropMin : worldBvh.RootMin;
                        var mx = worldBvh.HasPropBounds ? worldBvh.PropMax : worldBvh.RootMax;
                        const float shrinkSlack = 8f;
                        // BVH X runs opposite to heightfield X, so the west and east edges come
                        // from the negated max and min X; 8 m of slack is added on each side.
                        float surfW = -mx.X - shrinkSlack;
                        float surfE = -mn.X + shrinkSlack;
                        float surfS = mn.Z - shrinkSlack;
                        float surfN = mx.Z + shrinkSlack;

                        float hfEast = ghf.OriginX + cropSpanX;
                        float hfNorth = ghf.OriginZ + cropSpanZ;

                        float tX0 = MathF.Max(ghf.OriginX, surfW);
                        float tX1 = MathF.Min(hfEast, surfE);
                        float tZ0 = MathF.Max(ghf.OriginZ, surfS);
                        float tZ1 = MathF.Min(hfNorth, surfN);

                        // The intersected crop is used only if it spans at least 16 m on both
                        // axes; otherwise the whole heightfield is baked.
                        if (tX1 - tX0 >= 16f && tZ1 - tZ0 >= 16f)
                        {
                            cropX0 = tX0;
                            cropZ0 = tZ0;
                            cropSx = tX1 - tX0;
                            cropSz = tZ1 - tZ0;
                        }
                    }

                    ComputeTargetAoDimensions(cropSx, cropSz, resolution, out terrainW, out terrainH);
                    cropOriginX = cropX0;
                    cropOriginZ = cropZ0;
                    cropSpanX = cropSx;
                    cropSpanZ = cropSz;
                }
            }
            else
            {
                var mn = worldBvh.HasPropBounds ? worldBvh.PropMin : worldBvh.RootMin;
                var mx = worldBvh.HasPropBounds ? worldBvh.PropMax : worldBvh.RootMax;
                // Without a heightfield the rect comes from the geometry bounds plus a 4 m margin
                // (1 m on the test host), with BVH X negated again and each span at least 4 m.
                float xMarginWorld = Engine_AppRoot.IsTestHost ? 1f : 4f;
                cropOriginX = -mx.X - xMarginWorld;
                cropOriginZ = mn.Z - xMarginWorld;
                cropSpanX = float.Max(4f, -mn.X + xMarginWorld - cropOriginX);
                cropSpanZ = float.Max(4f, mx.Z + xMarginWorld - cropOriginZ);
                if (Engine_AppRoot.IsTestHost && cropSpanX <= 40f && cropSpanZ <= 40f)
                {
                    // Test host scenes up to 40 m get a square at two texels per metre plus one,
                    // clamped to 17..129; for example a 10 m span gives 21 by 21.
                    int sq = Math.Clamp((int)MathF.Round(MathF.Max(cropSpanX, cropSpanZ) * 2f) + 1, 17, 129);
                    terrainW = sq;
                    terrainH = sq;
                }
                else
                {
                    int resolution = TerrainAoResolution;
                    ComputeTargetAoDimensions(cropSpanX, cropSpanZ, resolution, out terrainW, out terrainH);
                }
            }

            // The rect stores origin and inverse spans; a span of 1e-5 or less stores 0, which
            // ShouldRebakeForDimensions treats as invalid.
            terrainWorldRect = new Vector4(
                cropOriginX,
                cropOriginZ,
                cropSpanX > 1e-5f ? 1f / cropSpanX : 0f,
                cropSpanZ > 1e-5f ? 1f / cropSpanZ : 0f);

            GhfHeights? bakeTerrain = hasGhf ? ghf : null;

            // The GPU bake runs only with a live device, no cancellation, outside the test host
            // and with at least one triangle; on success it supplies the bytes and the walk height
            // range directly.
            if (!Engine_RdHealth.IsDeviceLost &&
                isCancelled?.Invoke() != true &&
                !Engine_AppRoot.IsTestHost &&
                worldBvh.TriangleCount > 0 &&
                Engine_GpuBvhBaker.TryBakeGroundAoGpu(
                    worldBvh, bakeTerrain,
                    terrainW, terrainH,
                    cropOriginX, cropOriginZ, cropSpanX, cropSpanZ,
                    TerrainAoMaxRadius, MinTerrainContactAo,
                    out terrainAoBytes, out minH, out maxH,
                    () => Engine_RdHealth.IsDeviceLost || isCancelled?.Invoke() == true,
                    liveGameplayPaced, gpuSession))
            {
                // GPU bake succeeded.
            }
            else if (Engine_RdHealth.IsDeviceLost)
            {
                // Device lost: no CPU fallback.
            }
            else if (isCancelled?.Invoke() != true)
            {
                // CPU fallback.
                int count = terrainW * terrainH;
                // Four per-texel arrays: ground AO and height, and walk-surface AO and height; the
                // walk pair is what gets height-encoded.
                var rawTerrAo = new float[count];
                var terrHeights = new float[count];
                var rawWalkAo = new float[count];
                var walkHeights = new float[count];

                float invRayCount = 1f / HemisphereKernel.Length;
                // With 24 rays this is 18. Once the sum reaches 18, AO is 1 - 18/24 = 0.25,
                // already the floor, and with three or more misses at most 21 rays can hit, so
                // neither hit-count rule below can apply and the early break does not change the
                // result.
                float maxOcc = 0.75f * HemisphereKernel.Length;

                float invFullSpanX = fullSpanX > 1e-5f ? 1f / fullSpanX : 0f;
                float invFullSpanZ = fullSpanZ > 1e-5f ? 1f / fullSpanZ : 0f;
                // Without triangles or with non-finite bounds the vertical scan range falls back
                // to 0..1.
                float bvhMaxY = (worldBvh.TriangleCount > 0 && float.IsFinite(worldBvh.RootMax.Y))
                    ? worldBvh.RootMax.Y
                    : 1f;
                float bvhMinY = (worldBvh.TriangleCount > 0 && float.IsFinite(worldBvh.RootMin.Y))
                    ? worldBvh.RootMin.Y
                    : 0f;

                // Per-16 m cell BVH of terrain triangles, shared across texels and rows.
                Engine_LevelShadowMaps.BvhTree LocalBvhForHeightfield(Vector3 worldPos, float margin)
                {
                    // Cells are keyed by floor(coordinate / 16). The cached tree covers the cell
                    // widened by the margin on X and Z and all heights within ±10000, and it is
                    // built with the margin of whichever call creates it first, which is always
                    // 3.6 here.
                    int cellX = (int)MathF.Floor(worldPos.X * (1f / 16f));
                    int cellZ = (int)MathF.Floor(worldPos.Z * (1f / 16f));
                    return cellBvhCache.GetOrAdd((cellX, cellZ), static (key, state) =>
                    {
                        Vector3 min = new(key.Item1 * 16f - state.margin, -10000f,
                            key.Item2 * 16f - state.margin);
                        Vector3 max = new((key.Item1 + 1) * 16f + state.margin, 10000f,
                            (key.Item2 + 1) * 16f + state.margin);
                        List<Engine_LevelShadowMaps.BvhTriangle> tris = new(256);
                        state.worldBvh.CollectInBounds(min, max, tris, 4u);
                        return new Engine_LevelShadowMaps.BvhTree(tris);
                    }, (margin, worldBvh));
                }

                float Occlusion(Engine_LevelShadowMaps.BvhTree localBvh, Vector3 pos, Vector3 normal,
                    out int outHitCount)
                {
                    Engine_ModelSelfAo.BuildOrthonormalBasis(normal, out Vector3 tangent, out Vector3 bitangent);
                    // Rays leave from 3 cm above the surface along its normal and ignore hits
                    // nearer than 4 cm, so the surface under the texel is not counted.
                    Vector3 origin = pos + normal * 0.03f;

                    float occSum = 0f;
                    int hits = 0;
                    int ceilingHits = 0;

                    for (int i = 0; i < HemisphereKernel.Length; i++)
                    {
                        Vector3 k = HemisphereKernel[i];
                        Vector3 dir = (tangent * k.X + bitangent * k.Y + normal * k.Z).Normalized();

                        if (localBvh.TraceClosestHit(origin, dir, 0.04f, TerrainAoMaxRadius,
                                out float t, out _, 4u, 4u, 0, 0u))
                        {
                            // Falloff is squared: a hit at 0 m adds 1, at 1.3 m adds 0.25 and at
                            // 2.6 m adds 0.
                            float falloff = MathF.Max(0f, 1f - t * (1f / TerrainAoMaxRadius));
                            occSum += falloff * falloff;
                            hits++;
                            // A ceiling hit is a near-vertical ray (kernel Z above 0.7) that hits
                            // beyond 2.25 m.
                            if (k.Z > 0.7f && t > 2.25f)
                                ceilingHits++;

                            if (occSum >= maxOcc && (i + 1 - hits) >= 3)
                                break;
                        }
                    }

                    outHitCount = hits;
                    float ao = Math.Clamp(1f - occSum * invRayCount, MinTerrainContactAo, 1f);
                    // A point hit by almost every ray with at least five distant overhead hits is
                    // lifted 75% of the way toward 0.85; for example 0.25 becomes 0.25 + 0.6 *
                    // 0.75 = 0.7.
                    if (hits >= 22 && ceilingHits >= 5)
                        ao = Godot.Mathf.Lerp(ao, 0.85f, 0.75f);
                    return ao;
                }

                void RowBody(int ty)
                {
                    // Dividing by size minus one puts the first and last texels exactly on the
                    // crop edges.
                    float tv = terrainH > 1 ? ty / (float)(terrainH - 1) : 0f;
                    float worldZ = cropOriginZ + tv * cropSpanZ;
                    // Maps the crop Z into the full heightfield's V range, clamped to 0..1.
                    float anchorV = hasGhf ? Math.Clamp((worldZ - ghf.OriginZ) * invFullSpanZ, 0f, 1f) : 0f;

                    for (int tx = 0; tx < terrainW; tx++)
                    {
                        float tUnit = terrainW > 1 ? tx / (float)(terrainW - 1) : 0f;
                        float worldXAbs = cropOriginX + tUnit * cropSpanX;

                        // BVH X is the negated world X; the heightfield is indexed by the unnegated value.
                        float worldX = -worldXAbs;

                        int terrainTexel = ty * terrainW + tx;
                        // The local tree is looked up with the negated X because the trees live in
                        // BVH space.
                        Engine_LevelShadowMaps.BvhTree localBvh =
                            LocalBvhForHeightfield(new Vector3(worldX, 0f, worldZ), 3.6f);

                        // A floor exists where a ray cast down from 16 cm above the candidate
                        // height hits within 32 cm a surface whose normal has |Y| of at least
                        // 0.62.
                        bool HasFloorAt(float px, float pz, float candFloorY) =>
                            localBvh.TraceClosestHit(new Vector3(px, candFloorY + 0.16f, pz),
                                Vector3.Down, 0f, 0.32f,
                                out _, out Vector3 floorNormal, 6u, 4u, 0, 0u) &&
                            MathF.Abs(floorNormal.Y) >= 0.62f;

                        // Each axis needs floor on both sides at 0.32 m, or on one side at both
                        // 0.32 m and 0.64 m. X is tested first and a failure there returns before
                        // any Z ray is cast.
                        bool HasFootSupport(float candFloorY)
                        {
                            bool east = HasFloorAt(worldX + 0.32f, worldZ, candFloorY);
                            bool west = HasFloorAt(worldX - 0.32f, worldZ, candFloorY);
                            if (!(east && west ||
                                  east && HasFloorAt(worldX + 0.64f, worldZ, candFloorY) ||
                                  west && HasFloorAt(worldX - 0.64f, worldZ, candFloorY)))
                                return false;

                            bool north = HasFloorAt(worldX, worldZ + 0.32f, candFloorY);
                            bool south = HasFloorAt(worldX, worldZ - 0.32f, candFloorY);
                            return north && south ||
                                   north && HasFloorAt(worldX, worldZ + 0.64f, candFloorY) ||
                                   south && HasFloorAt(worldX, worldZ - 0.64f, candFloorY);
                        }

                        // Without a heightfield the ground starts at the BVH minimum with AO 1
                        // until the walk scan replaces both.
                        float h = bvhMinY;
                        float ao = 1f;
                        if (hasGhf)
                        {
                            float anchorU = Math.Clamp((worldXAbs - ghf.OriginX) * invFullSpanX, 0f, 1f);
                            SampleHeightAndWorldNormal(ghf, anchorU, anchorV, out h, out Vector3 anchorNormal);
                            ao = Occlusion(localBvh, new Vector3(worldX, h, worldZ), anchorNormal,
                                out _);
                        }

                        // The walk surface defaults to the ground sample and is replaced only by a
                        // scanned floor.
                        float walkY = h;
                        float walkAo = ao;
                        bool walkPublished = false;

                        bool walkCeilingSeen = false;
                        float walkCeilingY = h;
                        if (localBvh.TriangleCount > 0)
                        {
                            // The upward scan starts 0.6 m below the ground, or below the BVH
                            // minimum without a heightfield, and stops after 8 hits or once it
                            // passes 0.5 m above the BVH top.
                            float scanOriginY = hasGhf ? h - 0.6f : bvhMinY - MinTerrainContactAo;
                            float scanMaxY = bvhMaxY + 0.5f;
                            for (int iter = 0; iter < 8 && scanOriginY <= scanMaxY; iter++)
                            {
                                if (!localBvh.TraceClosestHit(new Vector3(worldX, scanOriginY, worldZ),
                                        Vector3.Up, 0f, scanMaxY - scanOriginY,
                                        out float tHit, out Vector3 hitNormal,
                                        6u, 4u, 0, 0u))
                                    break;

                                float y = scanOriginY + tHit;
                                // Hits whose normal has |Y| below 0.65 count as walls; the scan
                                // resumes 4 cm above them.
                                if (MathF.Abs(hitNormal.Y) < 0.65f)
                                {
                                    scanOriginY = y + 0.04f;
                                    continue;
                                }

                                // Candidates well above the ground or the first covered floor
                                // need floor support around the foot.
                                if ((hasGhf && y > h + 0.45f ||
                                     walkCeilingSeen && y > walkCeilingY + 0.35f) &&
                                    !HasFootSupport(y))
                                {
                                    scanOriginY = y + 0.04f;
                                    continue;
                                }

                                // The normal is flipped to face up when needed, so floors hit from
                                // below still get an upward occlusion hemisphere.
                                Vector3 ceilNormal = hitNormal.Y < 0f ? -hitNormal : hitNormal;
                                // If 1.8 m above the candidate is clear, it becomes the walk
                                // surface at once.
                                if (!localBvh.TraceClosestHit(new Vector3(worldX, y + 0.03f, worldZ),
                                        Vector3.Up, 0f, 1.8f,
                                        out float overheadT, out _,
                                        4u, 4u, 0, 0u))
                                {
                                    walkY = y;
                                    walkAo = Occlusion(localBvh, new Vector3(worldX, walkY, worldZ),
                                        ceilNormal, out _);
                                    walkPublished = true;
                                    break;
                                }

                                // Low overhead: remember the first covered floor as a
                                // fallback and keep scanning above it.
                                if (overheadT < 0.22f)
                                {
                                    if (!walkCeilingSeen)
                                    {
                                        walkCeilingSeen = true;
                                        walkCeilingY = y;
                                    }

                                    // The scan resumes just past the overhead surface: a floor at
                                    // 2.0 m with cover 0.1 m above resumes at 2.115 m.
                                    scanOriginY = y + 0.015f + overheadT;
                                    continue;
                                }

                                // The candidate is accepted if fewer than 23 of the 24 rays hit;
                                // otherwise it is remembered as the first covered floor when none
                                // is yet, and the scan continues above the overhead surface.
                                float candAo = Occlusion(localBvh, new Vector3(worldX, y, worldZ), ceilNormal,
                                    out int candCap);
                                if (candCap < 23)
                                {
                                    walkY = y;
                                    walkAo = candAo;
                                    walkPublished = true;
                                    break;
                                }

                                if (!walkCeilingSeen)
                                {
                                    walkCeilingSeen = true;
                                    walkCeilingY = y;
                                }

                                scanOriginY = y + 0.015f + overheadT;
                            }
                        }

                        // If no open floor was found, the first covered floor is used with AO at
                        // the 0.25 floor.
                        if (!walkPublished && walkCeilingSeen)
                        {
                            walkY = walkCeilingY;
                            walkAo = MinTerrainContactAo;
                            walkPublished = true;
                        }

                        // Without a heightfield the walk result is also the ground result.
                        if (!hasGhf && walkPublished)
                        {
                            h = walkY;
                            ao = walkAo;
                        }

                        terrHeights[terrainTexel] = h;
                        rawTerrAo[terrainTexel] = ao;
                        walkHeights[terrainTexel] = walkY;
                        rawWalkAo[terrainTexel] = walkAo;
                    }
                }

                // Rows run in parallel; each row writes only its own texels, and the cell cache is
                // the only shared state it updates.
                Parallel.For(0, terrainH, RowBody);

                // Walk height range for the 16-bit height code.
                float minHForWalk = float.MaxValue;
                float maxHForWalk = float.MinValue;
                for (int i = 0; i < walkHeights.Length; i++)
                {
                    float hi = walkHeights[i];
                    if (!float.IsFinite(hi)) continue;
                    if (hi < minHForWalk) minHForWalk = hi;
                    if (hi > maxHForWalk) maxHForWalk = hi;
                }

                if (minHForWalk > maxHForWalk)
                {
                    minHForWalk = 0f;
                    maxHForWalk = 1f;
                }
                else if (maxHForWalk - minHForWalk < 0.01f)
                    maxHForWalk = minHForWalk + 1f;

                minH = minHForWalk;
                maxH = maxHForWalk;
                float invHeightSpan = 1f / (maxHForWalk - minHForWalk);

                terrainAoBytes = new byte[count * BytesPerGroundAoTexel];
                int wL = terrainW;
                int hL = terrainH;
                float minHLocal = minHForWalk;
                // 3x3 blur with edges clamped, base weights 1, 0.6 and 0.36 for centre, side and
                // corner, divided by a penalty on the height difference. With dh = 0.5 m the
                // ground weight factor is 1/(1 + 0.5 + 0.125) ≈ 0.62, while the walk factor uses
                // six times the squared difference, 1/(1 + 1.5 + 1.125) ≈ 0.28.
                void BlurRowBody(int ty)
                {
                    for (int tx = 0; tx < wL; tx++)
                    {
                        int terrainTexel = ty * wL + tx;
                        float selfHeight = terrHeights[terrainTexel];
                        float selfWalkHeight = walkHeights[terrainTexel];

                        float aoSum = 0f;
                        float weightSum = 0f;
                        float walkAoSum = 0f;
                        float walkWeightSum = 0f;
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            int syt = Math.Clamp(ty + dy, 0, hL - 1);
                            int syRow = syt * wL;

                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int sxt = Math.Clamp(tx + dx, 0, wL - 1);
                                int sIdx = syRow + sxt;

                                float baseWeight = (dx == 0 && dy == 0)
                                    ? 1.0f
                                    : (dx == 0 || dy == 0 ? 0.6f : 0.36f);

                                // Visual AO: neighbours at other heights weigh less.
                                float dh = terrHeights[sIdx] - selfHeight;
                                float dhScaled = dh * dh * 2.0f;
                                float selfWeight = baseWeight / (1.0f + dhScaled + 0.5f * dhScaled * dhScaled);

                                aoSum += rawTerrAo[sIdx] * selfWeight;
                                weightSum += selfWeight;

                                // Walk AO: sharper rejection of neighbours at other heights.
                                float walkDh = walkHeights[sIdx] - selfWalkHeight;
                                float walkDhScaled = walkDh * walkDh * 6.0f;
                                float walkWeight = baseWeight /
                                                   (1.0f + walkDhScaled +
                                                    0.5f * walkDhScaled * walkDhScaled);

                                walkAoSum += rawWalkAo[sIdx] * walkWeight;
                                walkWeightSum += walkWeight;
                            }
                        }

                        float blurredAo = weightSum > 1e-6f ? aoSum / weightSum : rawTerrAo[terrainTexel];
                        float blurredWalkAo = walkWeightSum > 1e-6f
                            ? walkAoSum / walkWeightSum
                            : rawWalkAo[terrainTexel];
                        // Example: range 5..15 and walk height 7.5 give 0.25 and code 16384; the
                        // low byte goes to B and the high byte to A, the order DecodeHeight16
                        // reads.
                        float normalized = Math.Clamp((selfWalkHeight - minHLocal) * invHeightSpan, 0f, 1f);
                        int heightCode16 = Math.Clamp((int)MathF.Round(normalized * 65535f), 0, 65535);
                        int si = terrainTexel * 4;
                        // RGBA8: R = ground AO, G = walk AO, B/A = 16-bit walk height.
                        terrainAoBytes[si] =
                            (byte)Math.Clamp((int)MathF.Round(blurredAo * 255f), 0, 255);
                        terrainAoBytes[si + 1] =
                            (byte)Math.Clamp((int)MathF.Round(blurredWalkAo * 255f), 0, 255);
                        terrainAoBytes[si + 2] = (byte)(heightCode16 & 0xFF);
                        terrainAoBytes[si + 3] = (byte)((heightCode16 >> 8) & 0xFF);
                    }
                }

                // The blur reads only the raw arrays completed by the first parallel pass and
                // writes each texel once, so rows can run in parallel.
                Parallel.For(0, hL, BlurRowBody);
            }
        }

        // The factor dictionary is left empty; UploadAndBind fills it later when offsets and prop
        // bytes are both present.
        return new StaticAoContainer
        {
            PlacementOffsets = placementOffsets,
            PlacementAoFactors = new Dictionary<ulong, float>(),
            PropAoBytes = propAoBytes,
            TerrainWidth = terrainW,
            TerrainHeight = terrainH,
            TerrainWorldRect = terrainWorldRect,
            TerrainMinHeight = minH,
            TerrainMaxHeight = maxH,
            TerrainAoBytes = terrainAoBytes
        };
    }

    /// <summary>Bilinear height and approximate surface normal from the heightfield (Godot Y up).</summary>
    private static void SampleHeightAndWorldNormal(
        in GhfHeights ghf,
        float u,
        float v,
        out float height,
        out Vector3 worldNormal)
    {
        // u and v are mapped onto the sample grid and clamped, and the height is bilinear between
        // the four surrounding samples.
        float fx = Math.Clamp(u * (ghf.Width - 1), 0f, ghf.Width - 1f);
        float fz = Math.Clamp(v * (ghf.Height - 1), 0f, ghf.Height - 1f);
        int ix0 = (int)MathF.Floor(fx);
        int iz0 = (int)MathF.Floor(fz);
        int ix1 = Math.Min(ix0 + 1, ghf.Width - 1);
        int iz1 = Math.Min(iz0 + 1, ghf.Height - 1);
        float tx = fx - ix0;
        float tz = fz - iz0;

        float h00 = GetFiniteHeight(ghf, ix0, iz0);
        float h10 = GetFiniteHeight(ghf, ix1, iz0);
        float h01 = GetFiniteHeight(ghf, ix0, iz1);
        float h11 = GetFiniteHeight(ghf, ix1, iz1);
        float hx0 = h00 + (h10 - h00) * tx;
        float hx1 = h01 + (h11 - h01) * tx;
        height = hx0 + (hx1 - hx0) * tz;

        // The normal comes from differences around the nearest sample, one-sided at the edges, as
        // (hR - hL)/spanX, 1, (hD - hU)/spanZ. With spacing 2 and hR - hL = 2 the X component
        // before normalising is 2/4 = 0.5; a flat field gives straight up.
        int cx = Math.Clamp((int)MathF.Round(fx), 0, ghf.Width - 1);
        int cz = Math.Clamp((int)MathF.Round(fz), 0, ghf.Height - 1);
        int lx = Math.Max(0, cx - 1);
        int rx = Math.Min(ghf.Width - 1, cx + 1);
        int dz = Math.Max(0, cz - 1);
        int uz = Math.Min(ghf.Height - 1, cz + 1);
        float hL = GetFiniteHeight(ghf, lx, cz);
        float hR = GetFiniteHeight(ghf, rx, cz);
        float hD = GetFiniteHeight(ghf, cx, dz);
        float hU = GetFiniteHeight(ghf, cx, uz);
        float spanX = Math.Max(1, rx - lx) * ghf.Spacing;
        float spanZ = Math.Max(1, uz - dz) * ghf.Spacing;
        Vector3 n = new((hR - hL) / spanX, 1f, (hD - hU) / spanZ);
        worldNormal = n.LengthSquared() > 1e-8f ? n.Normalized() : Vector3.Up;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float GetFiniteHeight(in GhfHeights ghf, int x, int y)
    {
        // Non-finite samples read as height 0 so one bad value cannot spread NaN into sampling.
        float h = ghf.Values[y * ghf.Width + x];
        return float.IsFinite(h) ? h : 0f;
    }

    /// <summary>Builds a level's world geometry and bakes its AO in one call.</summary>
    public static bool BakeScenario(
        LevelEntry level,
        Func<string, byte[]?> read,
        out StaticAoContainer? container,
        out string? gdbPath,
        out int triangleCount,
        out string? error)
    {
        container = null;
        // Runs the whole bake on the calling thread with no cancellation; false when geometry
        // building fails, with its error, or when no world tree was produced.
        if (!Engine_LevelShadowMaps.TryBuildWorldGeometry(
                level,
                read,
                out Engine_LevelShadowMaps.BvhTree? worldBvh,
                out var propBlocks,
                out var lightHosts,
                out var fixtureModelPaths,
                out _,
                out var terrains,
                out gdbPath,
                out triangleCount,
                out error))
            return false;

        if (worldBvh == null)
            return false;

        GhfHeights? primaryTerrain = SelectPrimaryTerrain(terrains);

        container = BakeFromBvh(
            worldBvh,
            propBlocks,
            lightHosts,
            fixtureModelPaths,
            primaryTerrain,
            read);
        return true;
    }

    /// <summary>
    /// Picks the heightfield with the most samples.
    /// </summary>
    internal static GhfHeights? SelectPrimaryTerrain(IReadOnlyList<GhfHeights> terrains)
    {
        // Ties keep the earlier terrain, zero-sized ones are never chosen, and an empty list gives
        // null, which BakeFromBvh treats as having no heightfield.
        GhfHeights? primary = null;
        int bestCount = 0;
        for (int i = 0; i < terrains.Count; i++)
        {
            GhfHeights terrain = terrains[i];
            int count = terrain.Width * terrain.Height;
            if (count > bestCount)
            {
                bestCount = count;
                primary = terrain;
            }
        }

        return primary;
    }
}
