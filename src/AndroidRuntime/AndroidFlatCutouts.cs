/*
 * Chooses, from the Android config, which cut-out materials are built as flat unshaded variants
 * and which debug variants replace cut-out builds. Each choice is kept in a Lazy, so it is fixed
 * for the process, and a config read that throws means off. Marks and MarksSwaying filter by
 * material traits and shader path. Compose turns the flat-cutout define into code that has the
 * flat-leaves define spliced in and the unshaded render mode. ComposeDebug and DebugDefines handle
 * the debug modes.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

public static class AndroidFlatCutouts
{
    public enum DebugMode
    {
        Off,
        Opaque,
        DepthOnly,
        Hidden
    }

    public const string Key = "lite_flat_cutouts";
    public const string Define = "FABLE_LITE_FLAT_CUTOUT";
    public const string SwayingKey = "lite_flat_swaying_plants";
    public const string DebugKey = "debug_cutouts";
    private static readonly Lazy<bool> Chosen = new(delegate
    {
        try
        {
            return Engine_Platform.IsAndroid && Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out string _), AndroidFlatCutouts.Key);
        }
        catch (Exception)
        {
            return false;
        }
    });
    private static readonly Lazy<bool> SwayingChosen = new(delegate
    {
        try
        {
            return Engine_Platform.IsAndroid && Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out string _), AndroidFlatCutouts.SwayingKey);
        }
        catch (Exception)
        {
            return false;
        }
    });
    private static readonly Lazy<DebugMode> DebugChosen = new(delegate
    {
        try
        {
            DebugMode mode = (Engine_Platform.IsAndroid ? AndroidFlatCutouts.DebugWanted(Engine_PeldelixConfig.Read(out string _)) : DebugMode.Off);
            // Zero is Off, the first enum value, so the message is printed only for a real debug
            // mode.
            if (mode != 0)
            {
                GD.Print($"[material] {AndroidFlatCutouts.DebugKey}={mode}: cut-out builds changed for testing (relaunch to change)");
            }
            return mode;
        }
        catch (Exception)
        {
            return DebugMode.Off;
        }
    });
    public static bool On => Chosen.Value;
    public static bool Marks(string path, bool cutout, bool blended, bool grass, bool character)
    {
        return Marks(path, cutout, blended, grass, character, AndroidFlatCutouts.On);
    }
    /// <summary>
    /// Only alpha-tested materials qualify, and only when they are not blended, not grass and not
    /// characters. The path must also be a prop build according to AndroidVertexLitProps.
    /// </summary>
    public static bool Marks(string path, bool cutout, bool blended, bool grass, bool character, bool on)
    {
        if (on && cutout && !blended && !grass && !character)
        {
            return AndroidVertexLitProps.IsPropBuild(path);
        }
        return false;
    }
    public static bool SwayingOn => SwayingChosen.Value;
    /// <summary>
    /// Unlike Marks, grass qualifies here alongside cut-outs, and the path must be the wind shader
    /// build. Blended and character materials are still excluded.
    /// </summary>
    public static bool MarksSwaying(string path, bool cutout, bool blended, bool grass, bool character, bool on)
    {
        return on && (cutout || grass) && !blended && !character && AndroidFlatCutouts.IsWindBuild(path);
    }
    /// <summary>
    /// IsBuild is checked first, and then the full path is compared with the exact wind shader
    /// resource path.
    /// </summary>
    public static bool IsWindBuild(string path)
    {
        return Engine_ShaderVariant.IsBuild(path) && Engine_ShaderVariant.FullPathOf(path) == "res://src/Engine/material/standard_material_wind.gdshader";
    }
    /// <summary>
    /// Off gives an empty array, so callers add no defines.
    /// </summary>
    public static string[] DebugDefines(DebugMode mode)
    {
        return mode switch
        {
            DebugMode.Opaque => ["FABLE_DEBUG_CUTOUTS_OPAQUE"],
            DebugMode.DepthOnly => ["FABLE_DEBUG_CUTOUTS_DEPTH_ONLY"],
            DebugMode.Hidden => ["FABLE_DEBUG_CUTOUTS_HIDDEN"],
            _ => [],
        };
    }
    /// <summary>
    /// Surrounding spaces and double quotes are trimmed and case is ignored, so ' "Depth_Only" '
    /// gives DepthOnly. Any other value gives Off.
    /// </summary>
    public static DebugMode DebugWanted(IReadOnlyDictionary<string, string> values)
    {
        return Engine_PeldelixConfig.String(values, AndroidFlatCutouts.DebugKey, "off").Trim().Trim('"').ToLowerInvariant() switch
        {
            "opaque" => DebugMode.Opaque,
            "depth_only" => DebugMode.DepthOnly,
            "hidden" => DebugMode.Hidden,
            _ => DebugMode.Off,
        };
    }

    public static DebugMode DebugOn => DebugChosen.Value;

    /// <summary>
    /// Only DepthOnly mode changes the code, and only for shaders that AndroidOpaqueOrder reports
    /// as discarding; those become unshaded.
    /// </summary>
    public static string ComposeDebug(string code, string path, DebugMode mode)
    {
        if (mode != DebugMode.DepthOnly || !AndroidOpaqueOrder.Discards(Engine_ShaderVariant.FullPathOf(path)))
        {
            return code;
        }
        return Engine_ShaderSpecialisation.WithRenderMode(code, "unshaded");
    }

    /// <summary>
    /// The first match of Define triggers the change. The flat-leaves define is spliced in unless
    /// the exact "#define …\n" line is already present, so it is never added twice. Code without
    /// the define is returned unchanged.
    /// </summary>
    public static string Compose(string code, IReadOnlyList<string> defines)
    {
        foreach (string define in defines)
        {
            if (define == AndroidFlatCutouts.Define)
            {
                return Engine_ShaderSpecialisation.WithRenderMode(code.Contains($"#define {AndroidFlatLeaves.Define}\n", StringComparison.Ordinal) ? code : Engine_FxDepthReads.Compose(code, AndroidFlatLeaves.Define), "unshaded");
            }
        }
        return code;
    }
}
