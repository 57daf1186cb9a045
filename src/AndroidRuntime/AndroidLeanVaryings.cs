using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// Decoder for the Android varying-compaction levers. It reads the launcher config keys and maps
/// the chosen levers to ubershader material defines. There is no Godot reference, because the
/// decoding is a pure string-to-bool map.
public static class AndroidLeanVaryings
{
    public const string TrimKey = "lite_trim_varyings";
    public const string PackKey = "lite_pack_varyings";
    public const string FragmentWorldKey = "lite_fragment_world";
    public const string TerrainViewFrameKey = "lite_terrain_view_frame";
    public const string MediumpKey = "lite_mediump_varyings";
    public const string PropFragmentWorldKey = "lite_prop_fragment_world";
    public const string PackLightmapUvKey = "lite_pack_lightmap_uv";

    public const string TrimDefine = "FABLE_LITE_TRIM_VARYINGS";
    public const string PackDefine = "FABLE_LITE_PACK_VARYINGS";
    public const string FragmentWorldDefine = "FABLE_LITE_FRAGMENT_WORLD";
    public const string TerrainViewFrameDefine = "FABLE_LITE_TERRAIN_VIEW_FRAME";
    public const string MediumpDefine = "FABLE_LITE_MEDIUMP_VARYINGS";
    public const string PropFragmentWorldDefine = "FABLE_LITE_PROP_FRAGMENT_WORLD";
    public const string PackLightmapUvDefine = "FABLE_LITE_PACK_LIGHTMAP_UV";

    /// Trim and Pack are on. Every other lever is off.
    public static readonly Levers Defaults = new(Trim: true, Pack: true, FragmentWorld: false,
        TerrainViewFrame: false, Mediump: false);

    /// Chosen exactly once, on first use. Off Android every lever is off. A config read failure
    /// also leaves every lever off.
    private static readonly Lazy<Levers> Chosen = new(() =>
    {
        // default Levers has every field false, so off Android even Trim and Pack stay off, unlike
        // Defaults.
        if (!Engine_Platform.IsAndroid) return default;
        try
        {
            // Only the returned values are used; the out value is discarded.
            return Wanted(Engine_PeldelixConfig.Read(out _));
        }
        catch (Exception)
        {
            // Any exception from the read turns every lever off rather than falling back to
            // Defaults.
            return default;
        }
    }, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    /// The levers the config asks for, with Defaults used for each missing key. This does not
    /// depend on the platform.
    public static Levers Wanted(IReadOnlyDictionary<string, string> values) => new(
        Trim: Engine_PeldelixConfig.Bool(values, TrimKey, Defaults.Trim),
        Pack: Engine_PeldelixConfig.Bool(values, PackKey, Defaults.Pack),
        FragmentWorld: Engine_PeldelixConfig.Bool(values, FragmentWorldKey, Defaults.FragmentWorld),
        TerrainViewFrame: Engine_PeldelixConfig.Bool(values, TerrainViewFrameKey, Defaults.TerrainViewFrame),
        Mediump: Engine_PeldelixConfig.Bool(values, MediumpKey, Defaults.Mediump),
        PropFragmentWorld: Engine_PeldelixConfig.Bool(values, PropFragmentWorldKey, Defaults.PropFragmentWorld),
        PackLightmapUv: Engine_PeldelixConfig.Bool(values, PackLightmapUvKey, Defaults.PackLightmapUv));

    /// The ubershader material defines for the given levers. PropFragmentWorld applies only when
    /// FragmentWorld is off. PackLightmapUv applies only together with Pack.
    public static string[] DefinesFor(Levers levers)
    {
        // Seven slots, one per possible define.
        var defines = new List<string>(7);
        if (levers.Trim) defines.Add(TrimDefine);
        if (levers.Pack) defines.Add(PackDefine);
        if (levers.FragmentWorld) defines.Add(FragmentWorldDefine);
        if (levers.TerrainViewFrame) defines.Add(TerrainViewFrameDefine);
        if (levers.Mediump) defines.Add(MediumpDefine);
        // FragmentWorld wins: with both set, only FragmentWorldDefine is emitted.
        if (levers.PropFragmentWorld && !levers.FragmentWorld) defines.Add(PropFragmentWorldDefine);
        // Without Pack this lever is dropped even when the config sets it.
        if (levers.PackLightmapUv && levers.Pack) defines.Add(PackLightmapUvDefine);
        return defines.ToArray();
    }

    /// <summary>
    /// The first read fixes the levers for the life of the process, so later config changes are not
    /// seen.
    /// </summary>
    public static Levers On => Chosen.Value;

    public static string[] Defines() => DefinesFor(On);

    /// Bool carrier for the levers. The two later levers default to off.
    public readonly record struct Levers(bool Trim, bool Pack, bool FragmentWorld,
        bool TerrainViewFrame, bool Mediump, bool PropFragmentWorld = false,
        bool PackLightmapUv = false);
}
