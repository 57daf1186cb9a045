using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The ground-AO level and the shader defines that it maps to. Every reader
/// goes through this type.
/// </summary>
public static class AndroidGroundShading
{
    public const string Key = "lite_ground_ao";
    public const string Full = "full";
    public const string Near = "near";
    public const string Fast = "fast";
    public const string Fastest = "fastest";
    public const string Off = "off";
    public const string Default = "near";

    public const string NearDefine = "FABLE_LITE_NEAR_GROUND_AO";
    public const string VertexDefine = "FABLE_LITE_VERTEX_GROUND_AO";
    public const string VertexTerrainDefine =
        "FABLE_LITE_VERTEX_TERRAIN_AO";
    public const string NoPropDefine = "FABLE_LITE_NO_PROP_GROUND_AO";
    public const string NoTerrainDefine =
        "FABLE_LITE_NO_TERRAIN_GROUND_AO";

    public const string GatherKey = "lite_ground_ao_gather";
    public const string GatherDefine = "FABLE_LITE_GROUND_AO_GATHER";

    /// <summary>The level, trimmed and lower-cased; an unrecognised value
    /// reads as the default.</summary>
    public static string Parse(string value)
    {
        // Near has no case of its own. It falls to Default, which is "near", so any unrecognised
        // level reads the same as near.
        return value.Trim().Trim('"').ToLowerInvariant() switch
        {
            Full => Full,
            Fast => Fast,
            Fastest => Fastest,
            Off => Off,
            _ => Default,
        };
    }

    public static string Level(
        IReadOnlyDictionary<string, string> values)
    {
        return Parse(
            values.String(Key, Default));
    }

    public static bool GatherWanted(IReadOnlyDictionary<string, string> values)
    {
        return values.Bool(GatherKey, false);
    }

    /// <summary>The defines that a level needs. Without compiled AO there
    /// are none; the full level adds none of its own.</summary>
    public static string[] Defines(
        string level, bool aoCompiled, bool gather = false)
    {
        if (!aoCompiled) return Array.Empty<string>();
        List<string> defines = new();
        // Full matches no case and adds nothing. An unrecognised level has already become Near and
        // gets NearDefine.
        switch (Parse(level))
        {
            case Near:
                defines.Add(NearDefine);
                break;
            case Fast:
                defines.Add(VertexDefine);
                break;
            case Fastest:
                defines.Add(VertexDefine);
                defines.Add(VertexTerrainDefine);
                break;
            case Off:
                defines.Add(NoPropDefine);
                defines.Add(NoTerrainDefine);
                break;
        }
        // the gather only joins a level that has defines and keeps prop AO
        if (gather && defines.Count > 0 && !defines.Contains(NoPropDefine))
            defines.Add(GatherDefine);
        return defines.ToArray();
    }

    /// <summary>
    /// Lazy makes this read happen at most once per process, so a changed setting takes effect only
    /// in a new process. An exception gives the empty list, and that empty result is cached as
    /// well.
    /// </summary>
    private static readonly Lazy<string[]> Chosen = new(() =>
    {
        // no defines off Android or on a failed read
        if (!Engine_Platform.IsAndroid) return Array.Empty<string>();
        try
        {
            var config = Engine_PeldelixConfig.Read(out _);
            bool aoCompiled = !Engine_ShaderVariant.NoBakedAoFor(
                Engine_LevelAmbientOcclusion.BakedAoEnabled,
                Engine_LightingFrame.ModernModel,
                Engine_ShaderVariant.FableNoBakedAoOn);
            return Defines(Level(config), aoCompiled, GatherWanted(config));
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    });

    /// <summary>
    /// The scene defines, chosen once per process and cached.
    /// </summary>
    public static IEnumerable<string> ProcessDefines() => Chosen.Value;
}
