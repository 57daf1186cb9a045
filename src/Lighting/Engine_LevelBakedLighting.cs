using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;
using Peldelix.Level;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Lighting;

/// <summary>
/// Level lightmap and light-probe loading, and the baked-lighting parameters
/// written onto scene instances.
/// </summary>
public static class Engine_LevelBakedLighting
{
    /// <summary>
    /// Extension of the lightmap container read beside the level file for every title except
    /// Engine_Title.Fable3; TryLoad swaps it in with SiblingWithExtension.
    /// </summary>
    public const string LightmapExtension = ".lmp";
    /// <summary>
    /// Probe file path relative to the lightmap file's folder; it is used unprefixed when that
    /// folder is empty.
    /// </summary>
    public const string ProbeRelativePath = "LightProbeData/LightProbesData.dat";
    /// <summary>
    /// Lightmap container extension for the TryLoadFable3 path; it is parsed by the same
    /// Engine_LightmapFile.TryParse as the plain container.
    /// </summary>
    public const string StreamedLightmapExtension = ".cflmp";
    /// <summary>
    /// Probe-set extension for the TryLoadFable3 path; it is parsed with TryParseProbeSet instead
    /// of TryParse.
    /// </summary>
    public const string ProbeSetExtension = ".flpb";

    /// <summary>
    /// Node meta holding three Vector4 SH rows in R, G, B order, written by StoreProbeSample and
    /// StoreFlatBakeColour and read back by ApplyInstanceLighting and ReadInstanceLighting.
    /// </summary>
    public const string ProbeMeta = "probe_sh";

    /// <summary>
    /// StringName caches, each filled by its matching property on first read and reused afterwards,
    /// so each string is converted only once.
    /// </summary>
    private static StringName _probeMetaName;
    private static StringName _probeAtMetaName;
    private static StringName _bakeModeMetaName;
    private static StringName _bakeKeyMetaName;
    private static StringName _instanceBakedAoMetaName;
    private static StringName _globalAmbientColour;
    private static StringName _globalDarkening;
    private static StringName _globalLightmapTint;
    private static StringName _globalSunToward;
    private static StringName _globalSunColour;
    private static StringName _paramLightmapColour;
    private static StringName _paramProbeB;
    private static StringName _paramProbeG;
    private static StringName _paramProbeR;
    private static StringName _paramAmbientScale;
    private static StringName _paramInstanceBakedAo;
    /// <summary>
    /// Node meta holding a float baked-AO factor; the same name doubles as the instance shader
    /// parameter, which defaults to 1 when the meta is absent or not a float.
    /// </summary>
    public const string InstanceBakedAoMeta = "instance_baked_ao";
    /// <summary>
    /// Node meta holding the region-local position of the last probe sample, compared by
    /// LightEntityAt to decide whether to re-sample.
    /// </summary>
    public const string ProbeAtMeta = "probe_at";
    /// <summary>
    /// Node meta holding an int bake mode; when present it overrides the mode ApplyInstanceLighting
    /// would derive from the probe meta, and BindObjectLightmap sets it to 4.
    /// </summary>
    public const string BakeModeMeta = "bake_mode";
    /// <summary>Mesh meta; mode 0 renders the mesh unlit under the classic material.</summary>
    public const string Fable3LightingModeMeta = "fable3_lighting_mode";

    private static StringName _fable3LightingModeMetaName;

    /// <summary>
    /// Shared fallback triple for a missing lightmap tint, darkening or sun colour; it is only
    /// read, so every caller can share one array.
    /// </summary>
    private static readonly float[] WhiteLightmap = [1f, 1f, 1f];
    /// <summary>
    /// Switch generation last seen by CheckGeneration; starting at -1 makes the first check reset
    /// the cached scales.
    /// </summary>
    private static int _checkedGen = -1;
    /// <summary>
    /// Per-level-path container cache, locked on itself; a null value records a level without a
    /// container so it is not read again.
    /// </summary>
    private static readonly Dictionary<string, LightmapContainer> ContainerCache = new();

    /// <summary>
    /// The default release clears the global atlas shader parameter as its atlas-clearing step.
    /// </summary>
    public static void ReleaseRegionReferences() =>
        ReleaseRegionReferences(() => RenderingServer.GlobalShaderParameterSet(GlobalPropLightmapsName, default(Variant)));

    /// <summary>
    /// Detaches the current probe field and the pending relight walk and frame, then hands them to
    /// Engine_RegionReferences.Release together with the atlas-clearing callback, which must not be
    /// null.
    /// </summary>
    internal static void ReleaseRegionReferences(Action clearObjectAtlas)
    {
        ArgumentNullException.ThrowIfNull(clearObjectAtlas);
        // CurrentProbes is copied to a local and nulled before the release, so no new sample
        // starts from the field being released.
        LightProbeField probes = CurrentProbes;
        CurrentProbes = null;
        Engine_RegionReferences.Release<LightProbeField, Node, LightingFrame>(
            ref probes, ref _relightWalk, ref _relightFrame, clearObjectAtlas);
        // The global atlas parameter no longer holds a texture, so the next bind must set it again.
        _boundObjectAtlas = null;
    }

    /// <summary>
    /// Convenience overload that loads for the active title.
    /// </summary>
    public static void TryLoad(string gdbPath, Func<string, byte[]> read,
        out LightmapContainer lightmaps, out LightProbeField probes) =>
        TryLoad(gdbPath, read, Engine_Title.Active, out lightmaps, out probes);

    /// <summary>Read the level's lightmap container and its probe file; either may be missing.</summary>
    public static void TryLoad(string gdbPath, Func<string, byte[]> read, Engine_Title title,
        out LightmapContainer lightmaps, out LightProbeField probes)
    {
        // Both outputs start null, so an early return or a failed parse reports nothing loaded for
        // that file.
        lightmaps = null;
        probes = null;
        // An empty level path loads nothing; note this dereferences gdbPath, so a null path
        // throws.
        if (gdbPath.Length == 0)
            return;
        // The Engine_Title.Fable3 title uses different extensions and a different probe parser, so
        // it takes its own path and never reaches the code below.
        if (ReferenceEquals(title, Engine_Title.Fable3))
        {
            TryLoadFable3(gdbPath, read, out lightmaps, out probes);
            return;
        }
        string lightmapPath = Engine_LevelGdb.SiblingWithExtension(gdbPath, LightmapExtension);
        // A null result from the reader counts as missing: the same path under 'data/' is tried
        // next, and whichever bytes arrive pass through the gzip check.
        byte[] lightmapBytes = MaybeGunzip(read(lightmapPath) ?? read("data/" + lightmapPath));
        if (lightmapBytes != null)
        {
            // A parse failure is logged and leaves lightmaps null; the probe file is still tried
            // afterwards.
            if (Engine_LightmapFile.TryParse(lightmapBytes, out LightmapContainer parsed, out string error))
                lightmaps = parsed;
            else
                GD.Print("[baked] " + lightmapPath + ": " + error);
        }
        // The probe file sits in a fixed subfolder next to the lightmap file; e.g. 'levels/x.lmp'
        // gives 'levels/LightProbeData/LightProbesData.dat', and a bare 'x.lmp' gives the relative
        // path alone.
        int slash = lightmapPath.LastIndexOf('/');
        string folder = slash < 0 ? string.Empty : lightmapPath.Substring(0, slash);
        string probePath = folder.Length == 0 ? ProbeRelativePath : folder + "/" + ProbeRelativePath;
        byte[] probeBytes = MaybeGunzip(read(probePath) ?? read("data/" + probePath));
        if (probeBytes == null)
            return;
        if (Engine_LightProbeField.TryParse(probeBytes, out LightProbeField field, out string probeError))
            probes = field;
        else
            GD.Print("[baked] " + probePath + ": " + probeError);
    }

    /// <summary>
    /// Both files here are siblings of the level file, using the streamed-lightmap and probe-set
    /// extensions, and each file's failure is logged independently.
    /// </summary>
    private static void TryLoadFable3(string gdbPath, Func<string, byte[]> read,
        out LightmapContainer lightmaps, out LightProbeField probes)
    {
        lightmaps = null;
        probes = null;
        string lightmapPath = Engine_LevelGdb.SiblingWithExtension(gdbPath, StreamedLightmapExtension);
        byte[] lightmapBytes = MaybeGunzip(read(lightmapPath) ?? read("data/" + lightmapPath));
        if (lightmapBytes != null)
        {
            if (Engine_LightmapFile.TryParse(lightmapBytes, out LightmapContainer parsed, out string error))
                lightmaps = parsed;
            else
                GD.Print("[baked] " + lightmapPath + ": " + error);
        }
        // Unlike the path for other titles, the probe file is a sibling of the level file rather
        // than inside a fixed subfolder.
        string probePath = Engine_LevelGdb.SiblingWithExtension(gdbPath, ProbeSetExtension);
        byte[] probeBytes = MaybeGunzip(read(probePath) ?? read("data/" + probePath));
        if (probeBytes == null)
            return;
        if (Engine_LightProbeField.TryParseProbeSet(probeBytes, out LightProbeField field, out string probeError))
            probes = field;
        else
            GD.Print("[baked] " + probePath + ": " + probeError);
    }

    /// <summary>
    /// Lazy StringName accessors: each converts its string on first read and keeps the result in
    /// its backing field for later calls.
    /// </summary>
    public static StringName ProbeMetaName
    {
        get => _probeMetaName != null ? _probeMetaName : (_probeMetaName = ProbeMeta);
    }
    public static StringName ProbeAtMetaName
    {
        get => _probeAtMetaName != null ? _probeAtMetaName : (_probeAtMetaName = ProbeAtMeta);
    }
    public static StringName BakeModeMetaName
    {
        get => _bakeModeMetaName != null ? _bakeModeMetaName : (_bakeModeMetaName = BakeModeMeta);
    }
    public static StringName BakeKeyMetaName
    {
        get => _bakeKeyMetaName != null ? _bakeKeyMetaName : (_bakeKeyMetaName = BakeKeyMeta);
    }
    public static StringName InstanceBakedAoMetaName
    {
        get => _instanceBakedAoMetaName != null ? _instanceBakedAoMetaName : (_instanceBakedAoMetaName = InstanceBakedAoMeta);
    }
    /// <summary>
    /// Global shader parameter names published by PublishThemeLighting and PublishSunLighting.
    /// </summary>
    private static StringName Global_ambient_colour
    {
        get => _globalAmbientColour != null ? _globalAmbientColour : (_globalAmbientColour = "fable_ambient_colour");
    }
    private static StringName Global_darkening
    {
        get => _globalDarkening != null ? _globalDarkening : (_globalDarkening = "fable_darkening");
    }
    private static StringName Global_lightmap_tint
    {
        get => _globalLightmapTint != null ? _globalLightmapTint : (_globalLightmapTint = "fable_lightmap_tint");
    }
    private static StringName Global_sun_toward
    {
        get => _globalSunToward != null ? _globalSunToward : (_globalSunToward = "fable_sun_toward");
    }
    private static StringName Global_sun_colour
    {
        get => _globalSunColour != null ? _globalSunColour : (_globalSunColour = "fable_sun_colour");
    }
    /// <summary>
    /// Per-instance shader parameter names, written through Engine_InstanceParams.Set by
    /// ApplyInstanceLighting.
    /// </summary>
    private static StringName Param_lightmap_colour
    {
        get => _paramLightmapColour != null ? _paramLightmapColour : (_paramLightmapColour = "lightmap_colour");
    }
    private static StringName Param_probe_b
    {
        get => _paramProbeB != null ? _paramProbeB : (_paramProbeB = "probe_b");
    }
    private static StringName Param_probe_g
    {
        get => _paramProbeG != null ? _paramProbeG : (_paramProbeG = "probe_g");
    }
    private static StringName Param_probe_r
    {
        get => _paramProbeR != null ? _paramProbeR : (_paramProbeR = "probe_r");
    }
    /// <summary>
    /// Public so code outside this class can address the same instance parameter.
    /// </summary>
    public static StringName Param_ambient_scale
    {
        get => _paramAmbientScale != null ? _paramAmbientScale : (_paramAmbientScale = "fable_ambient_scale");
    }
    public static StringName Param_instance_baked_ao
    {
        get => _paramInstanceBakedAo != null ? _paramInstanceBakedAo : (_paramInstanceBakedAo = InstanceBakedAoMeta);
    }

    /// <summary>
    /// Probe field sampled by LightEntityAt; ReleaseRegionReferences nulls it, after which entities
    /// keep their stored probe meta.
    /// </summary>
    public static LightProbeField CurrentProbes { get; set; }

    /// <summary>Sample the current probe field at a moved entity (re-sampling only when it
    /// moved 2 units or more since the last sample), then apply its lighting.</summary>
    public static void LightEntityAt(GeometryInstance3D node, Vector3 regionLocal, LightingFrame frame)
    {
        // Without probe data the node keeps whatever probe meta it already had, and only the
        // lighting is re-applied.
        LightProbeField probes = CurrentProbes;
        if (probes != null && probes.HasData)
        {
            // The stored sample is reused while the entity stays within 2 units: the squared
            // distance is compared with 4, so a move from (0,0,0) to (1.5,0,1.5) (squared 4.5)
            // re-samples, while a move to (1,0,1) (squared 2) does not.
            bool sampledNearby = node.HasMeta(ProbeAtMetaName)
                && node.GetMeta(ProbeAtMetaName) is { VariantType: Variant.Type.Vector3 } at
                && at.AsVector3().DistanceSquaredTo(regionLocal) < 4f;
            if (!sampledNearby)
            {
                // The position is recorded even when StoreProbeSample skips an all-zero sample, so
                // the entity is not re-sampled until it moves 2 units again.
                StoreProbeSample(node, regionLocal, probes);
                node.SetMeta(ProbeAtMetaName, regionLocal);
            }
        }
        // Lighting is applied on every call, whether or not a new sample was taken.
        ApplyInstanceLighting(node, frame);
    }

    /// <summary>
    /// True only when the classic material is active and the node's mesh resource has an int
    /// lighting-mode meta equal to 0; such meshes then default to bake mode 0 even when they have a
    /// probe.
    /// </summary>
    private static bool UnlitByMeshMode(GeometryInstance3D node)
    {
        if (!Engine_ClassicMaterial.Active || node is not MeshInstance3D mesh || mesh.Mesh is not { } resource)
            return false;
        return resource.HasMeta(Fable3LightingModeMetaName)
            && resource.GetMeta(Fable3LightingModeMetaName).VariantType == Variant.Type.Int
            && resource.GetMeta(Fable3LightingModeMetaName).AsInt32() == 0;
    }
    private static StringName Fable3LightingModeMetaName
    {
        get => _fable3LightingModeMetaName != null ? _fable3LightingModeMetaName : (_fable3LightingModeMetaName = Fable3LightingModeMeta);
    }

    /// <summary>Store the probe field's sample at a Godot position (Y/Z swapped into the
    /// field's axes) as the node's probe meta; an all-zero sample is not stored.</summary>
    public static void StoreProbeSample(Node node, Vector3 godotPosition, LightProbeField probes)
    {
        // A null or empty field leaves the node's existing probe meta untouched.
        if (probes == null || !probes.HasData)
            return;
        // The field's axes have Y and Z swapped relative to Godot, so a Godot position (x, y, z)
        // is sampled as (x, z, y).
        ProbeSample sample = probes.Sample(new Vector3(godotPosition.X, godotPosition.Z, godotPosition.Y));
        // The summed squared lengths are zero only when all twelve coefficients are zero, so an
        // empty sample never replaces a meta already on the node.
        if (sample.R.LengthSquared() + sample.G.LengthSquared() + sample.B.LengthSquared() <= 0f)
            return;
        // Rows are stored in R, G, B order, matching the arr[0], arr[1], arr[2] reads in
        // ApplyInstanceLighting.
        var coefficients = new Godot.Collections.Array<Vector4> { sample.R, sample.G, sample.B };
        node.SetMeta(ProbeMetaName, coefficients);
        // Keeps the Godot array reachable until SetMeta has returned.
        GC.KeepAlive(coefficients);
    }

    /// <summary>Store one D3D colour as a flat probe: linearised and divided by the band-0 basis.</summary>
    public static void StoreFlatBakeColour(Node node, uint d3dColour)
    {
        // Each 8-bit channel is taken from the 0xAARRGGBB layout, linearised with gamma 2.2 and
        // divided by ShBand0, so multiplying by the basis gives the colour back; e.g. a channel of
        // 0xFF becomes 1 / 0.2820948 ≈ 3.545. The alpha byte is ignored.
        float r = Mathf.Pow((d3dColour >> 16 & 0xff) / 255f, 2.2f) / ShBand0;
        float g = Mathf.Pow((d3dColour >> 8 & 0xff) / 255f, 2.2f) / ShBand0;
        float b = Mathf.Pow((d3dColour & 0xff) / 255f, 2.2f) / ShBand0;
        // Only the band-0 term (X) is set and the three directional terms are zero, so the stored
        // probe is flat.
        var coefficients = new Godot.Collections.Array<Vector4>
        {
            new Vector4(r, 0f, 0f, 0f),
            new Vector4(g, 0f, 0f, 0f),
            new Vector4(b, 0f, 0f, 0f),
        };
        node.SetMeta(ProbeMetaName, coefficients);
        GC.KeepAlive(coefficients);
    }

    /// <summary>
    /// Spherical-harmonic band-0 basis constant.
    /// </summary>
    public const float ShBand0 = 0.2820948f;

    /// <summary>
    /// Lazily read config scales; null means the next access re-reads the config. CheckGeneration
    /// and ReloadConfig both clear them.
    /// </summary>
    private static float? _ambientScale;
    private static float? _buildingInteriorAmbientScale;
    /// <summary>
    /// Ambient multiplier used under the modern model with the filmic curve, via
    /// ActiveToneCurveAmbientScale.
    /// </summary>
    public const float FilmicBaseAmbientScale = 2f;
    /// <summary>
    /// Node meta carrying an object's bake key as hex text, which ApplyStatedObjectLightmap parses
    /// with an optional 0x prefix.
    /// </summary>
    public const string BakeKeyMeta = "bake_key";
    public const string LevelGdbMeta = "level_gdb";

    /// <summary>
    /// Polls the config for a reload, then resets the cached scales and queues a relight only when
    /// Engine_Switches.Generation has moved since the last check; BuildingInteriorAmbientScale
    /// calls it on every read.
    /// </summary>
    private static void CheckGeneration()
    {
        Engine_PeldelixConfig.PollReload();
        int generation = Engine_Switches.Generation;
        if (generation == _checkedGen)
            return;
        _checkedGen = generation;
        _ambientScale = null;
        _buildingInteriorAmbientScale = null;
        Engine_LevelAmbientOcclusion.ReloadConfig();
        // Outside test hosts, the relight is queued under the sky environment node's parent using
        // the sky's lighting frame; it only happens when the sky node, its lighting and a parent
        // all exist.
        if (!Engine_AppRoot.IsTestHost && Engine_SkyEnvironmentNode.Current is { Lighting: { } theme } sky
                && sky.GetParent() is { } region)
            QueueRefreshInstanceLighting(region, theme);
    }

    /// <summary>Reload the backdrop-lighting values after a config write.</summary>
    public static void ReloadConfig()
    {
        // Clears every cached value read from the config here, including the bake weight and the
        // prop-dial flag, which CheckGeneration leaves alone.
        _ambientScale = null;
        _buildingInteriorAmbientScale = null;
        _bakeWeight = null;
        _dialProbeLitProps = null;
        // Marks the current generation as seen, so the next CheckGeneration does not reset the
        // scales and queue a second relight.
        _checkedGen = Engine_Switches.Generation;
        Engine_LevelAmbientOcclusion.ReloadConfig();
        // Re-apply the instance lighting live instead of leaving a tuning change
        // waiting for the next transition.
        if (!Engine_AppRoot.IsTestHost && Engine_SkyEnvironmentNode.Current is { Lighting: { } theme } sky
                && sky.GetParent() is { } region)
            QueueRefreshInstanceLighting(region, theme);
    }

    public static float BuildingInteriorAmbientScale
    {
        get
        {
            CheckGeneration();
            if (_buildingInteriorAmbientScale is null)
            {
                try
                {
                    // Config value clamped to 0..4 with default 1; any exception from reading or
                    // parsing falls back to 1.
                    _buildingInteriorAmbientScale = Math.Clamp(Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "building_interior_ambient_scale", 1f), 0f, 4f);
                }
                catch (Exception)
                {
                    _buildingInteriorAmbientScale = 1f;
                }
            }
            return _buildingInteriorAmbientScale.Value;
        }
    }

    /// <summary>Ambient factor of the active tone curve: the filmic base scale under the
    /// modern model with the filmic curve, 1 otherwise.</summary>
    public static float ActiveToneCurveAmbientScale =>
        Engine_LightingFrame.ModernModel && Engine_PostFxParams.FilmicCurve
            ? FilmicBaseAmbientScale
            : 1f;

    /// <summary>The scene-ambient scale for loaded-world geometry: the configured scale times
    /// the tone-curve factor, times the building-interior scale while the viewer is indoors
    /// (unless the frame is an interior or has no sky).</summary>
    public static float EffectiveAmbientScale(LightingFrame frame)
    {
        // E.g. a configured scale of 1.5 under the filmic modern model gives 3; with the viewer
        // indoors and an interior scale of 0.5, the result is 1.5.
        float scale = AmbientScale * ActiveToneCurveAmbientScale;
        // The interior scale applies only when the current frame is not an interior, the frame has
        // a sky or is null (HasSky != false), and the viewer is indoors.
        return !Engine_LightingFrame.CurrentInterior && frame?.HasSky != false && Engine_LightZones.IsViewerIndoors ? scale * BuildingInteriorAmbientScale : scale;
    }

    /// <summary>Multiplier on every scene ambient term; 1 = the game's own scale.
    /// Read from the config (clamped to 0.1..4) and overridable by the
    /// PELDELIX_AMBIENT_SCALE environment variable.</summary>
    public static float AmbientScale
    {
        get
        {
            // This getter does not call CheckGeneration itself; it only re-reads after
            // CheckGeneration or ReloadConfig has cleared the field.
            if (_ambientScale is { } cached)
                return cached;
            try
            {
                _ambientScale = Math.Clamp(Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "ambient_light_scale", 1f), 0.1f, 4f);
            }
            catch (Exception)
            {
                _ambientScale = 1f;
            }
            // A positive environment value replaces the clamped config value and is not clamped
            // itself; e.g. '6' gives 6 even though the config range ends at 4. Zero, negative or
            // unparsable values are ignored.
            if (float.TryParse(System.Environment.GetEnvironmentVariable("PELDELIX_AMBIENT_SCALE"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float scale) && scale > 0f)
                _ambientScale = scale;
            return _ambientScale.Value;
        }
    }

    /// <summary>Meta naming the level whose container holds one world object's
    /// dedicated lightmap.</summary>
    public const string ObjectLightmapLevelMeta = "object_lightmap_level";

    /// <summary>The placement's rectangle on the shared object lightmap atlas.</summary>
    public const string LightmapRectMeta = "lightmap_rect";
    /// <summary>
    /// Lazily created StringNames for the two object-lightmap metas, following the same pattern as
    /// the accessors above.
    /// </summary>
    private static StringName _objectLightmapLevelMetaName;
    private static StringName _lightmapRectName;
    private static StringName ObjectLightmapLevelMetaName
    {
        get => _objectLightmapLevelMetaName != null ? _objectLightmapLevelMetaName : (_objectLightmapLevelMetaName = ObjectLightmapLevelMeta);
    }
    private static StringName LightmapRectName
    {
        get => _lightmapRectName != null ? _lightmapRectName : (_lightmapRectName = LightmapRectMeta);
    }

    /// <summary>Bind a static object's rectangle on the shared object lightmap atlas
    /// and mark the node with bake mode 4.</summary>
    public static bool BindObjectLightmap(
        GeometryInstance3D node, LightmapContainer container, ulong key)
    {
        // Fails when the container has no object lightmaps, its atlas did not build, or the key
        // has no rectangle; the node is left unchanged in those cases.
        if (!TryGetObjectLightmapRect(container, key, out Rect2 rect))
            return false;
        // The rectangle is packed as (x, y, width, height) in atlas UV units from 0 to 1.
        var vec = new Vector4(rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y);
        node.SetInstanceShaderParameter(LightmapRectName, vec);
        // The rectangle is also kept as meta, so ApplyStatedObjectLightmap can re-apply it later
        // without looking up the container.
        node.SetMeta(LightmapRectName, vec);
        node.SetMeta(BakeModeMetaName, 4);
        return true;
    }

    /// <summary>
    /// Either re-applies a stored atlas rectangle, or performs a one-time bind from the level-path
    /// and bake-key metas. The level meta is removed before binding, so a failed bind is not
    /// retried.
    /// </summary>
    private static void ApplyStatedObjectLightmap(GeometryInstance3D node)
    {
        if (node.HasMeta(LightmapRectName))
        {
            node.SetInstanceShaderParameter(LightmapRectName, node.GetMeta(LightmapRectName));
            return;
        }
        if (!node.HasMeta(ObjectLightmapLevelMetaName))
            return;
        string levelText = node.GetMeta(ObjectLightmapLevelMetaName).AsString();
        node.RemoveMeta(ObjectLightmapLevelMetaName);
        // The key is read as hex with an optional 0x prefix; e.g. '0x1A2B' parses to 0x1A2B. A
        // missing meta, an unparsable key or key 0 binds nothing.
        string keyText = node.HasMeta(BakeKeyMetaName) ? node.GetMeta(BakeKeyMetaName).AsString() : string.Empty;
        if (keyText.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            keyText = keyText[2..];
        if (ulong.TryParse(keyText, NumberStyles.HexNumber, null, out ulong key) && key != 0)
            BindObjectLightmap(node, ContainerFor(levelText), key);
    }

    /// <summary>Count the cached containers and the CPU bytes their blobs hold.</summary>
    internal static (long Levels, long CpuBytes) ContainerCensus()
    {
        // Sums the raw blob bytes under the cache lock, counting 4 bytes per uint array element;
        // null entries (levels without a container) are neither counted nor summed.
        lock (ContainerCache)
        {
            long bytes = 0;
            long live = 0;
            foreach (LightmapContainer container in ContainerCache.Values)
            {
                if (container == null) continue;
                live++;
                foreach (TerrainLightmap terrain in container.TerrainLightmapBlobs.Values)
                    bytes += terrain.Blob.Length;
                foreach (byte[] blob in container.ObjectLightmapBlobs.Values)
                    bytes += blob.Length;
                foreach (uint[] packed in container.VertexBakes.Values)
                    bytes += packed.Length * (long)sizeof(uint);
                foreach (uint[] packed in container.U32Arrays.Values)
                    bytes += packed.Length * (long)sizeof(uint);
                foreach (byte[] blob in container.Blocks48.Values)
                    bytes += blob.Length;
            }
            return (live, bytes);
        }
    }

    /// <summary>The cached lightmap container for a level, loaded on first request;
    /// a level without one is cached as null.</summary>
    public static LightmapContainer ContainerFor(string gdbPath)
    {
        // An empty path returns null without touching the cache.
        if (gdbPath.Length == 0)
            return null;
        lock (ContainerCache)
        {
            if (ContainerCache.TryGetValue(gdbPath, out LightmapContainer cached))
                return cached;
            // Loading happens inside the lock, so concurrent requests for any level wait for it;
            // only the lightmap output is kept and the probe output is discarded.
            TryLoad(gdbPath, Engine_BnkMeshLoader.ReadBytes, out LightmapContainer lightmaps, out _);
            // A null result is cached too, so a level without a container is read only once.
            ContainerCache[gdbPath] = lightmaps;
            return lightmaps;
        }
    }

    /// <summary>Cache a parsed container unless the level already has an entry.</summary>
    public static void AdoptContainer(string gdbPath, LightmapContainer container)
    {
        if (gdbPath.Length == 0)
            return;
        // TryAdd keeps any existing entry, including a cached null.
        lock (ContainerCache)
            ContainerCache.TryAdd(gdbPath, container);
    }

    /// <summary>Drop every cached level-lightmap container and its textures.</summary>
    public static void ClearContainerCache()
    {
        // RS.GlobalShaderParameterSet holds the bound object atlas past its
        // last instance — unbind before freeing it.
        if (!Engine_AppRoot.IsTestHost)
        {
            // Exceptions from the unbind are swallowed so that the cache is still cleared.
            try
            {
                Godot.RenderingServer.GlobalShaderParameterSet(GlobalPropLightmapsName, default);
            }
            catch (Exception) { }
        }
        lock (ContainerCache)
        {
            foreach (LightmapContainer container in ContainerCache.Values)
            {
                if (container == null) continue;
                // Only live Godot objects are disposed, and the container's atlas fields are
                // nulled afterwards. The per-key textures are cleared under their own lock, the
                // same lock the texture getters take.
                if (container.ObjectAtlas is { } atlasTexture
                        && GodotObject.IsInstanceValid(atlasTexture))
                {
                    atlasTexture.Dispose();
                    container.ObjectAtlas = null;
                }
                container.ObjectAtlasImage?.Dispose();
                container.ObjectAtlasImage = null;
                lock (container.ObjectTextures)
                {
                    foreach (ImageTexture texture in container.ObjectTextures.Values)
                        if (texture != null && GodotObject.IsInstanceValid(texture))
                            texture.Dispose();
                    container.ObjectTextures.Clear();
                }
            }
            ContainerCache.Clear();
        }
    }
    /// <summary>
    /// Reads each surface's arrays, vertex count, primitive, name, material and LODs once per mesh
    /// and caches them in a weak table keyed by the mesh, so the entry is dropped once the mesh is
    /// collected.
    /// </summary>
    private static SourceSurfaces SurfacesOf(ArrayMesh mesh)
    {
        // The surfaces are read outside the lock; if another thread stores an entry first, its
        // result is returned and this read is discarded.
        lock (SurfaceCache)
            if (SurfaceCache.TryGetValue(mesh, out SourceSurfaces read))
                return read;
        var fresh = new SourceSurfaces
        {
            Arrays = new Godot.Collections.Array[mesh.GetSurfaceCount()],
            VertexCounts = new int[mesh.GetSurfaceCount()],
            Primitives = new Mesh.PrimitiveType[mesh.GetSurfaceCount()],
            Names = new string[mesh.GetSurfaceCount()],
            Materials = new Material[mesh.GetSurfaceCount()],
            Lods = new Godot.Collections.Dictionary[mesh.GetSurfaceCount()],
        };
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            fresh.Arrays[i] = Engine_MdlSurfaceArrays.Of(mesh, i, nameof(SurfacesOf));
            fresh.VertexCounts[i] = Engine_MdlSurfaceArrays.VertexCount(mesh, i);
            fresh.Primitives[i] = mesh.SurfaceGetPrimitiveType(i);
            fresh.Names[i] = mesh.SurfaceGetName(i);
            fresh.Materials[i] = mesh.SurfaceGetMaterial(i);
            fresh.Lods[i] = Engine_MdlMesh.SurfaceLods(mesh, i);
        }
        // Second check under the lock: the first stored result is returned to every racing caller.
        lock (SurfaceCache)
        {
            if (SurfaceCache.TryGetValue(mesh, out SourceSurfaces winner))
                return winner;
            SurfaceCache.AddOrUpdate(mesh, fresh);
            return fresh;
        }
    }

    /// <summary>Vertex colours for a static instance from its vertex bake, mapped
    /// per surface through the mesh's mdl_source_vertices meta. Vertices without a
    /// source take the nearest sourced vertex's colour, else mid-grey.</summary>
    public static Color[][] TryBuildVertexColours(LightmapContainer bakes, ulong key, ArrayMesh mesh)
    {
        // Returns null when there is no container, the mesh has no surfaces, or the key has no
        // vertex bake.
        if (bakes == null || mesh.GetSurfaceCount() == 0
            || !bakes.VertexBakes.TryGetValue(key, out uint[] flat))
            return null;
        // mdl_source_vertices maps every vertex, across the surfaces in order, to an index into
        // the bake; negative or out-of-range entries mean the vertex has no source.
        int[] encoding = mesh.HasMeta("mdl_source_vertices")
            && mesh.GetMeta("mdl_source_vertices").VariantType == Variant.Type.PackedInt32Array
            ? mesh.GetMeta("mdl_source_vertices").AsInt32Array()
            : [];
        // The bake must contain exactly as many colours as the mesh's recorded source-vertex
        // total, and the map must be non-empty; otherwise null is returned.
        Variant totalMeta = mesh.GetMeta("mdl_source_vertex_total");
        int total = totalMeta.VariantType == Variant.Type.Int ? totalMeta.AsInt32() : 0;
        if (total == 0 || total != flat.Length || encoding.Length == 0)
            return null;
        // Optional per-vertex alpha that replaces the bake's own alpha, indexed either by mesh
        // vertex or by source vertex.
        float[] vertexAlpha = mesh.HasMeta("fable_self_ao")
            && mesh.GetMeta("fable_self_ao").VariantType == Variant.Type.PackedFloat32Array
                ? mesh.GetMeta("fable_self_ao").AsFloat32Array() : [];
        // Running offset of the current surface's first vertex in the flat map; e.g. surfaces of
        // 10 and 6 vertices read entries 0..9 and then 10..15.
        int writeFrom = 0;
        SourceSurfaces read = SurfacesOf(mesh);
        var result = new Color[read.Arrays.Length][];
        for (int i = 0; i < read.Arrays.Length; i++)
        {
            Godot.Collections.Array arrays = read.Arrays[i];
            int count = read.VertexCounts[i];
            var colours = new Color[count];
            var sourced = new bool[count];
            int unsourced = 0;
            for (int vx = 0; vx < count; ++vx)
            {
                // Entries past the end of the map count as unsourced.
                int source = writeFrom + vx < encoding.Length ? encoding[writeFrom + vx] : -1;
                if (source >= 0 && source < flat.Length)
                {
                    Color colour = FromD3DColour(flat[source]);
                    // The self-AO meta carries the alpha; the D3D alpha is kept
                    // only when the meta has no value for this vertex.
                    if (vertexAlpha.Length == encoding.Length && writeFrom + vx < vertexAlpha.Length)
                        colour.A = vertexAlpha[writeFrom + vx];
                    else if (source < vertexAlpha.Length)
                        colour.A = vertexAlpha[source];
                    colours[vx] = colour;
                    sourced[vx] = true;
                    // Weighted luminance of each sourced colour feeds the public VertexBake
                    // statistics, which accumulate across every call.
                    float luminance = 0.2125f * colour.R + 0.7154f * colour.G + 0.0721f * colour.B;
                    VertexBakeSamples++;
                    VertexBakeSum += luminance;
                    VertexBakeMax = float.Max(VertexBakeMax, luminance);
                }
                else
                    unsourced++;
            }
            // Fallback chain documented above: nearest sourced vertex in space.
            if (unsourced != 0)
            {
                FillFromNearest(arrays, colours, sourced, count);
                VertexBakeUnsourced += unsourced;
            }
            result[i] = colours;
            writeFrom += count;
        }
        return result;
    }

    /// <summary>
    /// Reads 0xAARRGGBB into a Color with each channel divided by 255 and no linearisation; e.g.
    /// 0x80FF0000 gives red 1 with alpha 128/255 ≈ 0.502.
    /// </summary>
    private static Color FromD3DColour(uint value) =>
        new((float)(value >> 16 & 0xff) / 255, (float)(value >> 8 & 0xff) / 255,
            (float)(value & 0xff) / 255, (float)(value >> 24 & 0xff) / 255);

    /// <summary>
    /// Uniform grid over the sourced vertices' bounds, with its origin at the bounds' minimum
    /// corner and cubic cells of side Cell.
    /// </summary>
    private struct NearestGrid
    {
        public Aabb Bounds;
        public float Cell;
    }

    /// <summary>
    /// Floors each offset from the grid origin divided by the cell size; points outside the bounds
    /// give negative or larger indices, which the dictionary lookup still handles.
    /// </summary>
    private static (int, int, int) CellOf(Vector3 point, in NearestGrid grid) =>
        ((int)Mathf.Floor((point.X - grid.Bounds.Position.X) / grid.Cell),
         (int)Mathf.Floor((point.Y - grid.Bounds.Position.Y) / grid.Cell),
         (int)Mathf.Floor((point.Z - grid.Bounds.Position.Z) / grid.Cell));

    /// <summary>Give each unsourced vertex the colour of the nearest sourced one, searched
    /// ring by ring through a uniform grid; mid-grey when positions or sources are missing.</summary>
    private static void FillFromNearest(Godot.Collections.Array arrays, Color[] colours, bool[] sourced, int count)
    {
        var grey = new Color(0.5f, 0.5f, 0.5f, 1f);
        // Without a Vector3 position array in slot 0 that holds at least count entries, the
        // unsourced vertices just become grey.
        if (arrays[0].Obj is not Vector3[] positions || positions.Length < count)
        {
            for (int i = 0; i < count; i++)
                if (!sourced[i])
                    colours[i] = grey;
            return;
        }
        var grid = new NearestGrid();
        bool any = false;
        for (int i = 0; i < count; i++)
        {
            if (!sourced[i]) continue;
            grid.Bounds = any ? grid.Bounds.Expand(positions[i]) : new Aabb(positions[i], Vector3.Zero);
            any = true;
        }
        // With no sourced vertex at all, every vertex is set to grey.
        if (!any)
        {
            for (int i = 0; i < count; i++)
                colours[i] = grey;
            return;
        }
        // The bounds' diagonal is split into about 24 cells, at least 0.01 wide; e.g. a 2.4 × 0 ×
        // 0 extent (diagonal 2.4) gives 0.1-unit cells.
        grid.Cell = Mathf.Max(grid.Bounds.Size.Length() / 24f, 0.01f);
        // Only occupied cells are stored, each listing the indices of its sourced vertices.
        var cells = new Dictionary<(int, int, int), List<int>>();
        for (int i = 0; i < count; i++)
        {
            if (!sourced[i]) continue;
            var cellKey = CellOf(positions[i], grid);
            if (!cells.TryGetValue(cellKey, out List<int> members))
                cells[cellKey] = members = new List<int>(4);
            members.Add(i);
        }
        for (int target = 0; target < count; target++)
        {
            if (sourced[target]) continue;
            var (cx, cy, cz) = CellOf(positions[target], grid);
            int best = -1;
            float bestDistance = float.MaxValue;
            // Search one ring past the first hit: a closer vertex can sit in the next ring.
            for (int foundAt = -1, ring = 0; ring < 64 && (foundAt < 0 || ring <= foundAt + 1); ring++)
            {
                // Visits the cube of side 2·ring+1 but keeps only cells on its shell (Chebyshev
                // distance exactly ring), so each cell is examined once. At most 64 rings are
                // searched, and a vertex with no hit within them stays grey.
                for (int x = cx - ring; x <= cx + ring; x++)
                    for (int y = cy - ring; y <= cy + ring; y++)
                        for (int z = cz - ring; z <= cz + ring; z++)
                        {
                            if (Math.Max(Math.Abs(x - cx), Math.Max(Math.Abs(y - cy), Math.Abs(z - cz))) != ring
                                || !cells.TryGetValue((x, y, z), out List<int> members))
                                continue;
                            foreach (int candidate in members)
                            {
                                float distance = positions[candidate].DistanceSquaredTo(positions[target]);
                                if (distance < bestDistance)
                                {
                                    bestDistance = distance;
                                    best = candidate;
                                }
                            }
                        }
                // foundAt records the first ring that produced a hit; the loop condition then
                // allows exactly one more ring.
                if (best >= 0 && foundAt < 0)
                    foundAt = ring;
            }
            // best only ever indexes a sourced vertex, so the copied colour is always a baked one.
            colours[target] = best >= 0 ? colours[best] : grey;
        }
    }

    /// <summary>Write each multimesh instance's colour (at stride offset 12): an authored
    /// D3D colour linearised, else the probe ambient at its origin; alpha is the AO factor.
    /// Returns whether any instance received a non-black colour.</summary>
    public static bool ApplyMultiMeshProbes(float[] buffer, int stride, IReadOnlyList<Transform3D> instances,
        LightProbeField probes, LightmapContainer bakes = null, IReadOnlyList<ulong> bakeKeys = null,
        IReadOnlyList<uint> authoredColours = null, IReadOnlyList<float> aoFactors = null)
    {
        // With no colour or AO source at all, the buffer is left untouched and false is returned.
        bool hasProbes = probes != null && probes.HasData;
        if (!hasProbes && bakes == null && authoredColours == null && aoFactors == null)
            return false;
        bool wrote = false;
        for (int i = 0; i < instances.Count; i++)
        {
            // AO is clamped to 0.05..1 and defaults to 1 when the list is missing or shorter than
            // the instance list.
            float ao = aoFactors != null && i < aoFactors.Count ? Math.Clamp(aoFactors[i], 0.05f, 1f) : 1f;
            // Each instance's colour sits at float offset 12 of its stride; e.g. with stride 16,
            // instance 2's colour fills floats 44..47.
            int at = i * stride + 12;
            // A non-zero authored colour wins over probes and counts as written even when its RGB
            // bytes are zero; its alpha byte is ignored in favour of the AO factor.
            if (authoredColours != null && i < authoredColours.Count && authoredColours[i] != 0)
            {
                uint authored = authoredColours[i];
                WriteColour(buffer, at, new Color(
                    Mathf.Pow((authored >> 16 & 0xff) / 255f, 2.2f),
                    Mathf.Pow((authored >> 8 & 0xff) / 255f, 2.2f),
                    Mathf.Pow((authored & 0xff) / 255f, 2.2f),
                    ao));
                wrote = true;
                continue;
            }
            Vector3 origin = instances[i].Origin;
            // Without probes the sample is the all-zero default, so the instance gets black RGB
            // with its AO alpha.
            ProbeSample sample = hasProbes ? probes.Sample(new Vector3(origin.X, origin.Z, origin.Y)) : default;
            // Only the band-0 term is used, times the basis constant and the ambient scale; e.g. a
            // coefficient of 2 with scale 1 gives 2 × 0.2820948 ≈ 0.564.
            float scale = ShBand0 * AmbientScale;
            var colour = new Color(sample.R.X * scale, sample.G.X * scale, sample.B.X * scale, ao);
            if (colour.R > 0f || colour.G > 0f || colour.B > 0f)
                wrote = true;
            WriteColour(buffer, at, colour);
        }
        return wrote;
    }

    private static void WriteColour(float[] buffer, int at, Color colour)
    {
        buffer[at] = colour.R;
        buffer[at + 1] = colour.G;
        buffer[at + 2] = colour.B;
        buffer[at + 3] = colour.A;
    }

    /// <summary>
    /// Per-mesh snapshot of surface data, with one entry per surface index in each array.
    /// </summary>
    private sealed class SourceSurfaces
    {
        public Godot.Collections.Array[] Arrays = System.Array.Empty<Godot.Collections.Array>();
        public int[] VertexCounts = System.Array.Empty<int>();
        public Godot.Mesh.PrimitiveType[] Primitives = System.Array.Empty<Godot.Mesh.PrimitiveType>();
        public string[] Names = System.Array.Empty<string>();
        public Godot.Material[] Materials = System.Array.Empty<Godot.Material>();
        public Godot.Collections.Dictionary[] Lods = System.Array.Empty<Godot.Collections.Dictionary>();
    }
    private static readonly ConditionalWeakTable<ArrayMesh, SourceSurfaces> SurfaceCache = new();

    /// <summary>
    /// Weight of the authored bake on probe-lit static props (baked_light_weight).
    /// </summary>
    public static float BakeWeight => _bakeWeight ??= Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "baked_light_weight", 0.45f);
    /// <summary>
    /// Null until BakeWeight first reads the config (default 0.45); ReloadConfig clears it,
    /// CheckGeneration does not.
    /// </summary>
    private static float? _bakeWeight;
    /// <summary>
    /// Multiplier on AuthoredBakeWeight that is set from outside this class; at 1 it leaves the
    /// weight unchanged.
    /// </summary>
    public static float InteriorBakeNow = 1f;
    public static float AuthoredBakeWeight
    {
        get
        {
            float weight = BakeWeight;
            // Weights above 1 pass through unchanged; otherwise the weight becomes 1 when
            // InteriorNow exceeds 0.5 or the weight is 0 or less. E.g. with InteriorBakeNow 1, a
            // weight of 0.45 gives 0.45 outdoors and 1 indoors, and a weight of 1.2 gives 1.2
            // either way.
            return (weight > 1f ? weight : InteriorNow > .5f || weight <= .0f ? 1f : weight) * InteriorBakeNow;
        }
    }
    /// <summary>
    /// Vertex-bake statistics added to by TryBuildVertexColours; nothing in this class resets them.
    /// </summary>
    public static long VertexBakeSamples;
    public static long VertexBakeUnsourced;
    public static double VertexBakeSum;
    public static float VertexBakeMax;

    /// <summary>Interior flag for the callers that know it (LightZones).</summary>
    public static float InteriorNow;
    /// <summary>Whether the bake weight also dials probe-lit static props (prop_probe_bake_weight).</summary>
    public static bool DialProbeLitProps => _dialProbeLitProps ??= Engine_PeldelixConfig.Read(out _).Bool("prop_probe_bake_weight");
    private static bool? _dialProbeLitProps;
    /// <summary>
    /// Shared placeholder value, because StaticProps is used as a weak set whose entries drop once
    /// their node is collected.
    /// </summary>
    private static readonly object Marked = new();
    /// <summary>Level static placements.</summary>
    private static readonly ConditionalWeakTable<GeometryInstance3D, object> StaticProps = new();
    /// <summary>
    /// Adds a node only once, since ConditionalWeakTable.Add throws on a key that is already
    /// present.
    /// </summary>
    public static void MarkStaticProp(GeometryInstance3D node)
    {
        if (!StaticProps.TryGetValue(node, out _))
            StaticProps.Add(node, Marked);
    }

    /// <summary>Per-category breakdown of the last instance's classic pass
    /// (attach / find / compose / duplicate / bind), for the stats line.</summary>
    private static LightSplit _split;
    /// <summary>
    /// Stopwatch tick deltas for each phase; Params holds -1 until the parameter writes have been
    /// timed.
    /// </summary>
    private readonly record struct LightSplit(long Attach, long Transfer, long Find,
        long Compose, long Duplicate, long Bind, long Params);

    /// <summary>The last instance's timing breakdown in milliseconds; params is shown once measured.</summary>
    public static string LastLightSplit
    {
        get
        {
            LightSplit s = _split;
            // An all-zero split means no instance has been lit yet.
            if (s == default(LightSplit)) return string.Empty;
            // Milliseconds per tick; e.g. at 10,000,000 ticks per second, an attach of 25,000
            // ticks prints as 2.5.
            double ms = 1000.0 / Stopwatch.Frequency;
            string basis = $"attach {s.Attach * ms:0.0}, transfer {s.Transfer * ms:0.0} " +
                $"(find {s.Find * ms:0.0}, " +
                $"compose {s.Compose * ms:0.0}, " +
                $"duplicate {s.Duplicate * ms:0.0}, " +
                $"bind {s.Bind * ms:0.0})";
            return s.Params < 0 ? basis : $"{basis}, params {s.Params * ms:0.0}";
        }
    }

    public static void ApplyInstanceLighting(GeometryInstance3D node, LightingFrame frame) =>
        ApplyInstanceLighting(node, frame, false);

    /// <summary>Run the classic material transfer, then write the instance's probe,
    /// lightmap, ambient-scale and baked-AO shader parameters.</summary>
    public static void ApplyInstanceLighting(GeometryInstance3D node, LightingFrame frame, bool staticProp)
    {
        // A static-prop call marks the node, and later calls without the flag learn the status
        // from that mark, so the refresh walk keeps static-prop handling.
        if (staticProp)
            MarkStaticProp(node);
        else
            staticProp = StaticProps.TryGetValue(node, out _);
        // The span from t0 to t1 covers the two attach calls and t1 to t2 the classic transfer;
        // the four Ambient*Ticks counters are differenced around the transfer to split it further.
        long t0 = Stopwatch.GetTimestamp();
        Engine_ClassicLitInstances.Attach(node);
        Engine_ModernFur.Attach(node);
        long t1 = Stopwatch.GetTimestamp();
        long find0 = Engine_ClassicMaterial.AmbientFindTicks;
        long compose0 = Engine_ClassicMaterial.AmbientComposeTicks;
        long duplicate0 = Engine_ClassicMaterial.AmbientDuplicateTicks;
        long bind0 = Engine_ClassicMaterial.AmbientBindTicks;
        using (Engine_FramePhases.Measure("classic.transfer")) Engine_ClassicTransfer.Apply(node);
        long t2 = Stopwatch.GetTimestamp();
        _split = new LightSplit(t1 - t0, t2 - t1,
            Engine_ClassicMaterial.AmbientFindTicks - find0,
            Engine_ClassicMaterial.AmbientComposeTicks - compose0,
            Engine_ClassicMaterial.AmbientDuplicateTicks - duplicate0,
            Engine_ClassicMaterial.AmbientBindTicks - bind0,
            -1L);
        // The probe meta must be an array of exactly three entries; anything else leaves the probe
        // parameters unwritten and the instance treated as probe-less.
        bool hasProbe = false;
        using Variant probeMeta = node.HasMeta(ProbeMetaName) ? node.GetMeta(ProbeMetaName) : default;
        if (probeMeta.VariantType == Variant.Type.Array)
        {
            using Godot.Collections.Array arr = probeMeta.AsGodotArray();
            if (arr.Count == 3)
            {
                hasProbe = true;
                var r = arr[0].AsVector4();
                var g = arr[1].AsVector4();
                var b = arr[2].AsVector4();
                // The ambient term (.X) is scaled by ambient_light_scale.
                float s = AmbientScale;
                Engine_InstanceParams.Set(node, Param_probe_r, new Vector4(r.X * s, r.Y, r.Z, r.W));
                Engine_InstanceParams.Set(node, Param_probe_g, new Vector4(g.X * s, g.Y, g.Z, g.W));
                Engine_InstanceParams.Set(node, Param_probe_b, new Vector4(b.X * s, b.Y, b.Z, b.W));
            }
        }

        // Static props get their atlas rectangle, and possibly bake mode 4, before the bake mode
        // is read, so a one-time bind takes effect on this same call.
        if (staticProp)
            ApplyStatedObjectLightmap(node);
        // An int bake-mode meta wins; otherwise a probed node gets mode 1 unless its mesh is
        // flagged unlit, and a node without a probe gets mode 0.
        float bakedMode = node.HasMeta(BakeModeMetaName)
            && node.GetMeta(BakeModeMetaName) is { VariantType: Variant.Type.Int } bms
            ? bms.AsInt32() : (hasProbe && !UnlitByMeshMode(node) ? 1f : 0f);
        // Only mode 1 (tested as 0.5..1.5 because the mode is a float) on a static prop with the
        // dial enabled gets the authored weight; every other case writes 1.
        float bakeWeight = staticProp && DialProbeLitProps && bakedMode > 0.5f && bakedMode < 1.5f ? AuthoredBakeWeight : 1f;
        // Lite shader variants also receive the bake mode as a specialisation, rounded to an int.
        if (staticProp && Engine_ShaderVariant.Lite)
            Engine_ShaderSpecialisation.ApplyBakeMode(node, (int)MathF.Round(bakedMode));
        // RGB carries the bake weight and W carries the bake mode.
        Engine_InstanceParams.Set(node, Param_lightmap_colour, new Vector4(
            bakeWeight,
            bakeWeight,
            bakeWeight,
            bakedMode));
        // Nodes on render-layer bits 13 or 14 (mask 0x6000) take the building-interior ambient
        // scale; all other nodes take 1.
        float instanceAmbientScale = (node.Layers & 0x6000u) != 0
            ? BuildingInteriorAmbientScale : 1f;
        Engine_InstanceParams.Set(node, Param_ambient_scale, instanceAmbientScale);
        float instanceBakedAo = node.HasMeta(InstanceBakedAoMetaName)
            && node.GetMeta(InstanceBakedAoMetaName) is { VariantType: Variant.Type.Float } bao
            ? (float)bao.AsDouble() : 1f;
        Engine_InstanceParams.Set(node, Param_instance_baked_ao, instanceBakedAo);
        long t3 = Stopwatch.GetTimestamp();
        // Params is filled in last, so LastLightSplit shows it only after a full call has
        // completed.
        _split = _split with { Params = t3 - t2 };
    }

    /// <summary>The per-instance lighting decisions (the ApplyInstanceLighting
    /// body minus its parameter writes), so a benchmark runs production code
    /// on a synthetic instance.</summary>
    public static void ReadInstanceLighting(GeometryInstance3D node, bool staticProp,
        out bool hasProbe, out Vector4 probeR, out Vector4 probeG, out Vector4 probeB,
        out Vector4 lightmapColour, out float ambientScale)
    {
        // Makes the same decisions as ApplyInstanceLighting but writes no parameters or metas and
        // marks nothing. The exact comparison with 1 matches the 0.5..1.5 range test there,
        // because the mode here is always a whole number.
        hasProbe = false;
        probeR = probeG = probeB = Vector4.Zero;
        if (node.HasMeta(ProbeMetaName) && node.GetMeta(ProbeMetaName) is { VariantType: Variant.Type.Array } probeMeta)
        {
            using Godot.Collections.Array arr = probeMeta.AsGodotArray();
            if (arr.Count == 3)
            {
                hasProbe = true;
                var r = arr[0].AsVector4();
                var g = arr[1].AsVector4();
                var b = arr[2].AsVector4();
                float sc = AmbientScale;
                probeR = new Vector4(r.X * sc, r.Y, r.Z, r.W);
                probeG = new Vector4(g.X * sc, g.Y, g.Z, g.W);
                probeB = new Vector4(b.X * sc, b.Y, b.Z, b.W);
            }
        }
        float bakeMode = node.HasMeta(BakeModeMetaName)
            && node.GetMeta(BakeModeMetaName) is { VariantType: Variant.Type.Int } bmb
            ? bmb.AsInt32() : (hasProbe && !UnlitByMeshMode(node) ? 1f : 0f);
        float bakeWeight = staticProp && DialProbeLitProps && bakeMode == 1f ? AuthoredBakeWeight : 1f;
        lightmapColour = new Vector4(bakeWeight, bakeWeight, bakeWeight, bakeMode);
        bool indoorAtten = (node.Layers & 0x6000u) != 0;
        ambientScale = indoorAtten ? BuildingInteriorAmbientScale : 1f;
    }

    /// <summary>Publish the frame's lightmap tint, ambient, darkening and sun as global
    /// shader parameters.</summary>
    public static void PublishThemeLighting(LightingFrame frame) =>
        PublishThemeLighting(frame, 1f, out _);

    /// <summary>Publish ambient scaled by a caller-owned floor share (clamped to 0..1);
    /// the unscaled theme ambient is returned.</summary>
    public static void PublishThemeLighting(LightingFrame frame, float ambientFloorShare, out Vector3 unscaledThemeAmbient)
    {
        // A null frame or a missing tint publishes white.
        float[] lightmap = frame?.LightmapColour ?? WhiteLightmap;
        RenderingServer.GlobalShaderParameterSet(Global_lightmap_tint,
            new Vector3(lightmap[0], lightmap[1], lightmap[2]));
        float r = 0f, g = 0f, b = 0f;
        // Ambient stays black unless the frame reports ambient; e.g. colour (0.5, 0.4, 0.3),
        // energy 2 and filmic scale 2 give (2, 1.6, 1.2).
        if (frame is { HasAmbient: true })
        {
            float scale = ActiveToneCurveAmbientScale;
            r = frame.AmbientColour[0] * frame.AmbientEnergy * scale;
            g = frame.AmbientColour[1] * frame.AmbientEnergy * scale;
            b = frame.AmbientColour[2] * frame.AmbientEnergy * scale;
        }
        // Returned before AmbientScale and the floor share are applied.
        unscaledThemeAmbient = new Vector3(r, g, b);
        // The share is clamped to 0..1, so it can only lower the published ambient; e.g.
        // AmbientScale 1.5 with share 0.5 publishes 0.75 times the theme ambient.
        float ambientScale = AmbientScale * Math.Clamp(ambientFloorShare, 0f, 1f);
        RenderingServer.GlobalShaderParameterSet(Global_ambient_colour,
            new Vector3(r * ambientScale, g * ambientScale, b * ambientScale));
        float[] darkening = frame?.DarkeningColour ?? WhiteLightmap;
        RenderingServer.GlobalShaderParameterSet(Global_darkening,
            new Vector3(darkening[0], darkening[1], darkening[2]));
        PublishSunLighting(frame);
    }

    public static void PublishSunLighting(LightingFrame frame)
    {
        // The default sun points straight up; X is negated on publish, so (0.3, 0.8, 0.5) becomes
        // (-0.3, 0.8, 0.5), unless dynamic sky lighting supplies its own direction.
        float[] d = frame?.SunDirection ?? [0f, 1f, 0f];
        RenderingServer.GlobalShaderParameterSet(Global_sun_toward,
            Engine_DynamicSkyLighting.OverridesSun ? Engine_DynamicSkyLighting.SunToward : new Vector3(-d[0], d[1], d[2]));
        // Colour times energy goes through Engine_DynamicSkyLighting.ResolveRadiance before
        // publishing; a null frame gives white at energy 1.
        float[] c = frame?.SunColour ?? WhiteLightmap;
        float energy = frame?.SunEnergy ?? 1f;
        RenderingServer.GlobalShaderParameterSet(Global_sun_colour,
            Engine_DynamicSkyLighting.ResolveRadiance(new Vector3(c[0] * energy, c[1] * energy, c[2] * energy)));
    }

    /// <summary>Increments once per refresh pass, not per node.</summary>
    public static long LightingGeneration { get; private set; }

    /// <summary>Queue a relight of every GeometryInstance3D under root, advanced by PumpRefresh.</summary>
    public static void QueueRefreshInstanceLighting(Node root, LightingFrame frame)
    {
        // Bumped once per queued pass; a new queue replaces any walk still in progress.
        LightingGeneration++;
        _relightWalk = Descendants(root).GetEnumerator();
        // The frame is copied into one reused instance, so later changes to the caller's frame do
        // not reach the pass still running.
        _relightFrame = (_relightCopy ??= new LightingFrame()).CopyFrom(frame);
    }

    /// <summary>
    /// Reused copy target; _relightFrame points at it while a walk is pending and is nulled when
    /// the walk ends.
    /// </summary>
    private static LightingFrame _relightCopy;
    private static System.Collections.Generic.IEnumerator<Node> _relightWalk;
    private static LightingFrame _relightFrame;

    /// <summary>Advance the queued relight by up to budgetMs of main-thread time; the frame
    /// pump calls it every frame until the walk completes. A node freed
    /// mid-walk just ends its own iterator — the inner walk re-validates.</summary>
    public static void PumpRefresh(double budgetMs)
    {
        if (_relightWalk == null)
            return;
        // Budget in Stopwatch ticks; e.g. 2 ms at 10,000,000 ticks per second is 20,000 ticks. The
        // loop tests the budget before each node, so a zero budget processes nothing.
        long start = Stopwatch.GetTimestamp();
        long budget = (long)(budgetMs * Stopwatch.Frequency / 1000.0);
        while (Stopwatch.GetTimestamp() - start < budget)
        {
            if (!_relightWalk.MoveNext())
            {
                _relightWalk = null;
                _relightFrame = null;
                return;
            }
            // Freed nodes and shadow-only casters are skipped, though stepping past them still
            // uses up the budget.
            if (_relightWalk.Current is GeometryInstance3D geo && GodotObject.IsInstanceValid(geo)
                && geo.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
                ApplyInstanceLighting(geo, _relightFrame);
        }
    }

    public static void RefreshInstanceLighting(Node root, LightingFrame frame) =>
        RefreshInstanceLighting(root, frame, false);

    /// <summary>
    /// Synchronous variant: lights every GeometryInstance3D under root in one call, shadow-only
    /// casters included, and passes staticProp to each.
    /// </summary>
    public static void RefreshInstanceLighting(Node root, LightingFrame frame, bool staticProp)
    {
        LightingGeneration++;
        foreach (Node node in Descendants(root))
            if (node is GeometryInstance3D g)
                ApplyInstanceLighting(g, frame, staticProp);
    }
    private static System.Collections.Generic.IEnumerable<Node> Descendants(Node root)
    {
        // Re-read each child at yield time: a consumer running between yields
        // may free a descendant, and the C# wrapper of a freed Godot object
        // throws ObjectDisposedException the moment it is touched.
        var walk = new System.Collections.Generic.Stack<Node>();
        // Children are pushed in reverse so they pop in scene order, giving a depth-first
        // pre-order walk; root itself is never yielded.
        for (int i = root.GetChildCount() - 1; i >= 0; --i)
            walk.Push(root.GetChild(i));
        while (walk.Count != 0)
        {
            Node node = walk.Pop();
            if (!GodotObject.IsInstanceValid(node))
                continue;
            yield return node;
            // Checked again after the yield because the consumer may have freed the node; in that
            // case its children are skipped.
            if (!GodotObject.IsInstanceValid(node))
                continue;
            for (int i = node.GetChildCount() - 1; i >= 0; --i)
                walk.Push(node.GetChild(i));
        }
    }

    /// <summary>The shared object-atlas bind: one atlas per container, global shader
    /// parameter re-pointed only when a different level's atlas arrives.</summary>
    public static bool TryGetObjectLightmapRect(
        LightmapContainer container, ulong key, out Rect2 rect)
    {
        rect = default;
        // A container without object lightmaps has no atlas and no rectangles.
        if (container == null || container.ObjectLightmapBlobs.Count == 0)
            return false;
        // The first request uploads the atlas, composing it on this thread if PrepareObjectAtlas
        // has not already done so.
        if (!container.ObjectAtlasBuilt)
            UploadObjectAtlas(container);
        if (container.ObjectAtlas is not { } tex || !container.ObjectAtlasRects.TryGetValue(key, out rect))
            return false;
        // The global parameter holds one atlas at a time and is re-set only when a different
        // container's texture is requested.
        if (_boundObjectAtlas != container.ObjectAtlas)
        {
            _boundObjectAtlas = container.ObjectAtlas;
            RenderingServer.GlobalShaderParameterSet(GlobalPropLightmapsName, tex);
        }
        return true;
    }

    /// <summary>
    /// The atlas last written to the global parameter; it is nulled when ReleaseRegionReferences
    /// clears that parameter.
    /// </summary>
    private static ImageTexture _boundObjectAtlas;

    /// <summary>Compose the CPU-side object atlas once per container; the GPU upload
    /// happens in UploadObjectAtlas.</summary>
    public static void PrepareObjectAtlas(LightmapContainer container)
    {
        if (container == null || container.ObjectLightmapBlobs.Count == 0)
            return;
        // Composition runs under the rect-table lock and is guarded by the composed flag, so it
        // happens once per container even when several threads call.
        lock (container.ObjectAtlasRects)
            if (!container.ObjectAtlasComposed)
                ComposeObjectAtlas(container);
    }

    private static void UploadObjectAtlas(LightmapContainer container)
    {
        // Composes first if needed; after the upload the CPU image is dropped from the container.
        PrepareObjectAtlas(container);
        lock (container.ObjectAtlasRects)
        {
            // The built flag is set before the null check, so a container whose atlas composed to
            // nothing is not retried; the CPU image is disposed once this block is left.
            container.ObjectAtlasBuilt = true;
            using Image image = container.ObjectAtlasImage;
            container.ObjectAtlasImage = null;
            if (image == null)
                return;
            container.ObjectAtlas = Engine_TextureUpload.CreateTexture(image, false);
            _boundObjectAtlas = container.ObjectAtlas;
            RenderingServer.GlobalShaderParameterSet(GlobalPropLightmapsName, container.ObjectAtlas);
        }
    }

    public const string GlobalPropLightmapsName = "fable_prop_lightmaps";

    private static void ComposeObjectAtlas(LightmapContainer container)
    {
        // The flag is set first, so an empty or failed composition still counts as done.
        container.ObjectAtlasComposed = true;
        var blobs = container.ObjectLightmapBlobs.ToArray();
        var images = new Image[blobs.Length];
        // Shared-key containers hold two-page bakes composed to RGBE9995; other containers decode
        // straight to RGBA8.
        var atlasFormat = container.SharedKeyTable ? Image.Format.Rgbe9995 : Image.Format.Rgba8;
        // Blobs are decoded or composed in parallel, and each slot of images is written by a
        // single iteration.
        Parallel.For(0, blobs.Length, i =>
        {
            Image image = container.SharedKeyTable
                ? ComposeObjectBake(container, blobs[i].Key, blobs[i].Value) : DecodeImage(blobs[i].Value);
            if (image != null)
            {
                if (image.IsCompressed())
                    image.Decompress();
                if (image.GetFormat() != atlasFormat)
                    image.Convert(atlasFormat);
            }
            images[i] = image;
        });
        var decoded = new System.Collections.Generic.List<(ulong Key, Image Image)>();
        long total = 0;
        int maxWidth = 1;
        // Failed decodes are warned about and left out of the atlas, so their keys get no
        // rectangle.
        for (int i = 0; i < blobs.Length; i++)
        {
            Image image = images[i];
            if (image == null)
            {
                GD.PushWarning($"[bake] object lightmap {blobs[i].Key:X16} failed to decode");
                continue;
            }
            total += (long)image.GetWidth() * image.GetHeight();
            maxWidth = int.Max(maxWidth, image.GetWidth());
            decoded.Add((blobs[i].Key, image));
        }
        if (decoded.Count == 0)
            return;
        // Near-square atlas: the square root of the total area, rounded up to a
        // whole multiple of the widest image; tallest images are placed first.
        int width = (int)Math.Ceiling(Math.Sqrt(total) / maxWidth) * maxWidth;
        // E.g. images of 64×64, 64×32 and 32×32 total 7168 texels; the square root ≈ 84.7, divided
        // by 64 and rounded up gives 2, so the width is 128.
        var ordered = decoded.OrderByDescending(d => d.Image.GetHeight()).ToList();
        var offsets = new Vector2I[ordered.Count];
        int x = 0, y = 0, rowHeight = 0;
        // Continuing the example: 64×64 goes to (0,0), 64×32 to (64,0), then 32×32 wraps to
        // (0,64), giving a 128×96 atlas.
        for (int i = 0; i < ordered.Count; i++)
        {
            int w = ordered[i].Image.GetWidth();
            // Shelf packing: an image that would overrun the width starts a new row below the
            // tallest image of the current row, and the first image of a row is always placed.
            if (x > 0 && x + w > width)
            {
                x = 0;
                y += rowHeight;
                rowHeight = 0;
            }
            offsets[i] = new Vector2I(x, y);
            x += w;
            rowHeight = int.Max(rowHeight, ordered[i].Image.GetHeight());
        }
        int height = y + rowHeight;
        var atlas = Image.CreateEmpty(width, height, false, atlasFormat);
        // These hold the atlas width and height as floats; each rectangle is divided by them into
        // UV fractions, e.g. (64, 0, 64, 32) in a 128×96 atlas becomes (0.5, 0, 0.5, ≈0.333).
        float invWidth = width;
        float invHeight = height;
        for (int i = 0; i < ordered.Count; i++)
        {
            // Each source image is disposed after its blit.
            using var located = ordered[i].Image;
            int cellX = offsets[i].X, cellY = offsets[i].Y;
            atlas.BlitRect(located, new Rect2I(0, 0, located.GetWidth(), located.GetHeight()),
                new Vector2I(cellX, cellY));
            container.ObjectAtlasRects[ordered[i].Key] = new Rect2(
                cellX / invWidth, cellY / invHeight,
                located.GetWidth() / invWidth, located.GetHeight() / invHeight);
        }
        // PrepareAhead may return a different image, in which case the original is disposed; the
        // result waits in ObjectAtlasImage for UploadObjectAtlas.
        Image prepared = Engine_TextureUpload.PrepareAhead(atlas);
        if (!ReferenceEquals(prepared, atlas))
            atlas.Dispose();
        container.ObjectAtlasImage = prepared;
        GD.Print($"[bake] object lightmap atlas: {decoded.Count} texture(s), {width}x{height}");
    }

    /// <summary>Three big-endian float32 Vector4 rows (R, G, B) from an object's
    /// 48-byte block; false when the block is missing, short or all zero.</summary>
    public static bool TryGetObjectAmbient(LightmapContainer container, ulong key,
        out Vector4 r, out Vector4 g, out Vector4 b)
    {
        r = g = b = Vector4.Zero;
        // Requires at least 48 bytes; any extra bytes are ignored.
        if (container == null || !container.Blocks48.TryGetValue(key, out byte[] bytes) || bytes.Length < 48)
            return false;
        // Twelve big-endian IEEE floats, four for each colour row.
        var f = new float[12];
        for (int i = 0; i < 12; i++)
            f[i] = BitConverter.Int32BitsToSingle(
                BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(i * 4)));
        r = new Vector4(f[0], f[1], f[2], f[3]);
        g = new Vector4(f[4], f[5], f[6], f[7]);
        b = new Vector4(f[8], f[9], f[10], f[11]);
        // An all-zero block reports false even though the rows were filled in.
        return r.LengthSquared() + g.LengthSquared() + b.LengthSquared() > 0f;
    }

    private const float FableBakeGamma = 1.3f;

    /// <summary>Fable 3 bake: the colour page scaled by the intensity page's
    /// luminance, saturation and meta channels, then raised to 1/1.3.</summary>
    public static Godot.Image ComposeFable3Bake(byte[] intensityBlob, byte[] colourBlob, int width, int height)
    {
        // Non-positive sizes give null; a missing or undecodable colour page gives a blank
        // RGBE9995 image of the requested size.
        if (width <= 0 || height <= 0)
            return null;
        Godot.Image colour = DecodeBakeImage(colourBlob, width, height);
        if (colour == null)
            return Godot.Image.CreateEmpty(width, height, false, Godot.Image.Format.Rgbe9995);
        // A missing intensity page leaves luminance, saturation and meta at 1 for every pixel.
        Godot.Image intensity = DecodeBakeImage(intensityBlob, width, height);

        byte[] colourData = colour.GetData();
        byte[] intensityData = intensity?.GetData();
        // Output is three float32 per pixel (Rgbf, 12 bytes), while both inputs are four float32
        // per pixel (Rgbaf, 16 bytes); that is why the two strides differ.
        var data = new byte[(long)width * height * 12];
        const float outputPacking = 2f;
        for (long pixel = 0; pixel < (long)width * height; pixel++)
        {
            float luminance = 1f, saturation = 1f, meta = 1f;
            if (intensityData != null)
            {
                luminance = BitConverter.ToSingle(intensityData, (int)(pixel * 16));
                saturation = BitConverter.ToSingle(intensityData, (int)(pixel * 16 + 4));
                meta = BitConverter.ToSingle(intensityData, (int)(pixel * 16 + 8));
            }
            // Scale = 2 × (meta × 31 + luminance) × saturation clamped to 0..1; e.g. meta 0,
            // luminance 0.5 and saturation 1 give 1, and a colour channel of 0.8 then becomes
            // 0.8^(1/1.3) ≈ 0.842.
            float scale = outputPacking * (meta * 31f + luminance)
                * Math.Clamp(saturation, 0f, 1f);
            for (int channel = 0; channel < 3; channel++)
            {
                // Negative colour values are clamped to 0 before scaling, so the fractional power
                // never sees a negative base.
                float value = Math.Max(BitConverter.ToSingle(colourData, (int)(pixel * 16) + channel * 4), 0f) * scale;
                BitConverter.TryWriteBytes(data.AsSpan((int)(pixel * 12) + channel * 4, 4),
                    MathF.Pow(value, 1f / FableBakeGamma));
            }
        }
        Godot.Image image = Godot.Image.CreateFromData(width, height, false, Godot.Image.Format.Rgbf, data);
        image.Convert(Godot.Image.Format.Rgbe9995);
        return image;
    }

    /// <summary>Decode a bake page as RGBA float, resized to the requested size.</summary>
    private static Godot.Image DecodeBakeImage(byte[] blob, int width, int height)
    {
        if (blob == null || blob.Length == 0)
            return null;
        Godot.Image image = DecodeImage(blob);
        if (image == null)
            return null;
        if (image.IsCompressed())
            image.Decompress();
        // Converted to RGBA float so ComposeFable3Bake can read four floats per pixel; a size
        // mismatch is resized bilinearly to the caller's size.
        image.Convert(Godot.Image.Format.Rgbaf);
        if (image.GetWidth() != width || image.GetHeight() != height)
            image.Resize(width, height, Godot.Image.Interpolation.Bilinear);
        return image;
    }

    private static Godot.Image DecodeImage(byte[] blob)
    {
        // Any exception from the decoder becomes null.
        try { return Engine_TexImage.TryCreateImage(blob, out _); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The intensity page's own size sets the output size; that decode is disposed and the page is
    /// decoded again inside ComposeFable3Bake. A missing colour page yields the blank image.
    /// </summary>
    private static Godot.Image ComposeObjectBake(LightmapContainer container, ulong key, byte[] intensityBlob)
    {
        int width, height;
        using (var intensity = DecodeImage(intensityBlob))
        {
            if (intensity == null)
                return null;
            width = intensity.GetWidth();
            height = intensity.GetHeight();
        }
        container.ObjectSecondLightmapBlobs.TryGetValue(key, out byte[] colour);
        return ComposeFable3Bake(intensityBlob, colour, width, height);
    }

    /// <summary>
    /// Per-key texture for one object's lightmap, cached in the container; shared-key containers
    /// compose the two-page bake before uploading.
    /// </summary>
    public static ImageTexture ObjectLightmapTexture(LightmapContainer container, ulong key)
    {
        if (container == null || !container.ObjectLightmapBlobs.TryGetValue(key, out byte[] blob))
            return null;
        // Creation runs outside the lock; if another thread stored a texture in the meantime, that
        // one is returned and the new one is not cached. A null result is cached as well.
        lock (container.ObjectTextures)
            if (container.ObjectTextures.TryGetValue(key, out ImageTexture cached))
                return cached;
        ImageTexture created;
        if (!container.SharedKeyTable)
            created = DecodeTexture(blob);
        else
        {
            Image image = ComposeObjectBake(container, key, blob);
            created = image == null ? null : Engine_TextureUpload.CreateTexture(image, false);
        }
        lock (container.ObjectTextures)
        {
            if (!container.ObjectTextures.TryGetValue(key, out ImageTexture raced))
                container.ObjectTextures[key] = raced = created;
            return raced;
        }
    }

    /// <summary>
    /// Same double-checked cache as ObjectLightmapTexture, for the second page, which is decoded
    /// directly with no composition.
    /// </summary>
    public static ImageTexture ObjectSecondLightmapTexture(LightmapContainer container, ulong key)
    {
        if (container == null || !container.ObjectSecondLightmapBlobs.TryGetValue(key, out byte[] blob))
            return null;
        lock (container.ObjectSecondTextures)
            if (container.ObjectSecondTextures.TryGetValue(key, out ImageTexture cached))
                return cached;
        var created = DecodeTexture(blob);
        lock (container.ObjectSecondTextures)
        {
            if (!container.ObjectSecondTextures.TryGetValue(key, out ImageTexture raced))
                container.ObjectSecondTextures[key] = raced = created;
            return raced;
        }
    }

    /// <summary>
    /// Returns null on any exception from decoding.
    /// </summary>
    public static ImageTexture DecodeTexture(byte[] blob)
    {
        try { return Engine_TexImage.TryCreateTexture(blob, out _); }
        catch (Exception) { return null; }
    }

    public static bool TryGetTerrainLightmap(
        LightmapContainer container, ulong key, out TerrainLightmap lightmap)
    {
        // A direct terrain entry decides the result on its own: it counts only when its blob is
        // non-empty.
        if (container.TerrainLightmapBlobs.TryGetValue(key, out lightmap))
            return lightmap.Blob.Length != 0;
        // With a shared key table the terrain page is the object colour blob,
        // paired with the object intensity blob when there is one.
        if (container.SharedKeyTable
            && container.ObjectSecondLightmapBlobs.TryGetValue(key, out byte[] colour)
            && colour.Length != 0)
        {
            // A missing intensity blob becomes an empty array rather than null.
            container.ObjectLightmapBlobs.TryGetValue(key, out byte[] gray);
            lightmap = new TerrainLightmap
            {
                Blob = colour,
                IntensityBlob = gray ?? [],
            };
            return true;
        }
        lightmap = null;
        return false;
    }

    /// <summary>
    /// UV factor for a Fable 3 lightmap of samplesX x samplesY samples spaced
    /// metresPerSample apart, with a half-texel offset of 1/512.
    /// </summary>
    public static Vector4 Fable3LightmapUvFactor(int samplesX, int samplesY, float metresPerSample)
    {
        // Needs at least two samples per axis and a positive, finite spacing; otherwise the factor
        // is zero.
        if (samplesX <= 1 || samplesY <= 1 || !float.IsFinite(metresPerSample) || metresPerSample <= 0f)
            return Vector4.Zero;
        // The covered span is (samples − 1) × spacing; e.g. 129 samples spaced 2 apart span 256,
        // giving 0.99609375 / 256 ≈ 0.00389 per unit on that axis.
        return new Vector4(
            0.99609375f / ((samplesX - 1) * metresPerSample),
            0.99609375f / ((samplesY - 1) * metresPerSample),
            0.001953125f, 0.001953125f);
    }

    /// <summary>
    /// Godot's <c>lightmap_uv_scale</c> for a lightmap stream:
    /// <c>1 / (texels * metres)</c> per axis.
    /// </summary>
    public static Vector2 LightmapUvFactor(int texelsX, int texelsY, float metresPerTexel)
    {
        // E.g. 256 texels at 0.5 per texel give 1/128 ≈ 0.0078 per axis; invalid input gives zero.
        if (texelsX <= 0 || texelsY <= 0 || !float.IsFinite(metresPerTexel) || metresPerTexel <= 0f)
            return Vector2.Zero;
        return new Vector2(
            1f / (texelsX * metresPerTexel),
            1f / (texelsY * metresPerTexel));
    }

    /// <summary>Describe what the current level has, for the stats overlay.</summary>
    public static string Describe(LightmapContainer lightmaps, LightProbeField probes)
    {
        // The objtex2 count is shown only when second-page blobs exist.
        string part1 = lightmaps != null
            ? $"lmp=v{lightmaps.Version} terrain={lightmaps.TerrainLightmapBlobs.Count} " +
              $"objtex={lightmaps.ObjectLightmapBlobs.Count} vbake={lightmaps.VertexBakes.Count} " +
              $"arrays={lightmaps.U32Arrays.Count} blocks={lightmaps.Blocks48.Count}" +
              (lightmaps.ObjectSecondLightmapBlobs.Count > 0 ? $" objtex2={lightmaps.ObjectSecondLightmapBlobs.Count}" : "")
            : "lmp=none";
        // Cell-based fields show probe and cell counts with their bounds; other fields show grid
        // dimensions, roots, leaves (Leaves.Length / 32) and the ranges of the first two banks.
        string part2 = probes == null ? "probes=none"
            : probes.HasCells
                ? $"probes={probes.ProbePositions.Length} cells={probes.CellPlanes.Length} " +
                  $"box={probes.CellBoundsMin}..{probes.CellBoundsMax}"
            : $"probes=dim({probes.DimX}x{probes.DimY}x{probes.DimZ}) roots={probes.RootPairKeys.Length} " +
              $"leaves={probes.Leaves.Length / 32} bank0={probes.Banks[0].Length} " +
              $"L0={Range(probes.Banks[0])} L1={Range(probes.Banks[1])}";
        return part1 + " " + part2;
    }
    private static string Range(Vector3[] bank)
    {
        // Formats min/mean/max over every component of the bank; e.g. a single (0, 1, 2) gives
        // 0/1/2.
        if (bank.Length == 0) return "none";
        float lo = float.MaxValue, hi = float.MinValue, sum = 0f;
        foreach (Vector3 v in bank)
            foreach (float c in new[] { v.X, v.Y, v.Z })
            {
                lo = MathF.Min(lo, c);
                hi = MathF.Max(hi, c);
                sum += c;
            }
        return $"{lo:0.###}/{sum / (bank.Length * 3):0.###}/{hi:0.###}";
    }

    private static byte[] MaybeGunzip(byte[] data) => Engine_GameGzip.MaybeGunzip(data);
}
