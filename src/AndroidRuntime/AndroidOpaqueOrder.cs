using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

// Android-only draw-order settings: a render priority for alpha-discarding model shaders, one for terrain, and the mobile renderer's
// opaque front-to-back setting. Values are read once and fixed for the session; relaunch to try a different value. Only the Android
// runtime calls this, so a desktop build is untouched.
public static class AndroidOpaqueOrder
{
    /// <summary>
    /// Keys in the configuration file; each holds an integer offset.
    /// </summary>
    public const string DiscardKey = "android_discard_draw_priority";
    public const string TerrainKey = "android_terrain_draw_priority";
    public const string FrontToBackKey = "android_opaque_front_to_back";
    public const string FrontToBackSetting = "rendering/renderer/opaque_front_to_back_mobile";
    public const int Limit = 16;

    // Read once, on first use.
    private static readonly Lazy<(int Discard, int Terrain)> Read = new(ReadKeys, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Null until the first ApplyFrontToBack, so that first call always writes the setting.
    /// </summary>
    private static bool? _frontToBack;

    // Each offset is clamped to the range -Limit..Limit.
    public static (int Discard, int Terrain) Wanted(IReadOnlyDictionary<string, string> values) =>
        (Math.Clamp(Engine_PeldelixConfig.Int(values, DiscardKey, 0), -Limit, Limit), Math.Clamp(Engine_PeldelixConfig.Int(values, TerrainKey, 0), -Limit, Limit));

    // The model shaders that take the discard offset. Terrain takes its own setting below.
    public static bool Discards(string fullPath) =>
        fullPath == "res://src/Engine/material/standard_material.gdshader" ||
        fullPath == "res://src/Engine/material/standard_material_cutout_culled.gdshader" ||
        fullPath == "res://src/Engine/material/standard_material_tree.gdshader" ||
        fullPath == "res://src/Engine/material/standard_material_wind.gdshader";

    // Only a supported shader gets an offset, and nothing happens at the default.
    public static int? ModelPriority(string fullPath, int discardOffset) =>
        discardOffset == 0 || !Discards(fullPath) ? null : discardOffset;

    /// <summary>
    /// Runs once through Read, so the log line below appears at most once per session.
    /// </summary>
    private static (int Discard, int Terrain) ReadKeys()
    {
        // Off Android nothing is read or logged and both offsets stay zero.
        if (!Engine_Platform.IsAndroid) return (0, 0);
        // A failed read falls back to the defaults: both zero.
        (int Discard, int Terrain) wanted;
        try
        {
            // Example: a discard value of 40 becomes 16 and a terrain value of -20 becomes -16.
            wanted = Wanted(Engine_PeldelixConfig.Read(out _));
        }
        catch (Exception)
        {
            wanted = (0, 0);
        }
        GD.Print($"[material] opaque order: {DiscardKey}={wanted.Discard}, {TerrainKey}={wanted.Terrain} (relaunch to change)");
        return wanted;
    }

    public static void Model(Material built)
    {
        var priorities = Read.Value;
        // A zero offset or a material without a shader leaves the built material untouched.
        if (priorities.Discard == 0 || built is not ShaderMaterial { Shader: { } shader }) return;
        if (ModelPriority(Engine_ShaderVariant.FullPathOf(Engine_ShaderSpecialisation.PathOf(shader)), priorities.Discard) is int offset) built.RenderPriority = offset;
    }

    /// <summary>
    /// Null at zero, so callers keep their own priority unless an offset was configured.
    /// </summary>
    public static int? CutoutPriority => Read.Value.Discard is 0 ? null : Read.Value.Discard;

    public static void ApplyFrontToBack(bool wanted)
    {
        // A repeat of the current value skips both the setting write and the log.
        if (_frontToBack == wanted) return;
        _frontToBack = wanted;
        // HasSetting keeps a setting the project never registers from throwing.
        if (ProjectSettings.HasSetting(FrontToBackSetting))
        {
            ProjectSettings.SetSetting(FrontToBackSetting, wanted);
            GD.Print($"[android] opaque pass front to back: {wanted}");
        }
    }

    // Carried on the terrain material's own render_priority.
    public static void Terrain(Material? material)
    {
        // Zero keeps the material's existing priority; a null material is ignored.
        int value = Read.Value.Terrain;
        if (value != 0 && material is not null) material.RenderPriority = value;
    }
}
