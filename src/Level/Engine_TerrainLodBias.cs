using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>
/// terrain_lod_bias: Godot's level bias on every ground chunk and distant landscape, so the ground
/// takes its coarser levels (Engine_TerrainLod) sooner or later than mesh_lod_pixels sets for the
/// rest. A change to the setting reaches every chunk already placed.
/// </summary>
public static class Engine_TerrainLodBias
{
    public const string Key = "terrain_lod_bias";

    private static readonly List<WeakReference<GeometryInstance3D>> Placed = new();
    private static float? _bias;
    private static bool _hooked;

    /// <summary>The bias, from 0.1 to 4; 1 when the setting is missing or not a positive number.</summary>
    public static float Bias => _bias ??= Read();

    public static void Apply(GeometryInstance3D instance)
    {
        Hook();
        instance.LodBias = Bias;
        lock (Placed)
            Placed.Add(new WeakReference<GeometryInstance3D>(instance));
    }

    private static void Hook()
    {
        if (_hooked)
            return;
        _hooked = true;
        Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
        {
            if (!name.Equals(Key, StringComparison.OrdinalIgnoreCase))
                return;
            _bias = Read();
            lock (Placed)
            {
                Placed.RemoveAll(weak => !weak.TryGetTarget(out var chunk) || !GodotObject.IsInstanceValid(chunk));
                foreach (var weak in Placed)
                    if (weak.TryGetTarget(out var chunk))
                        chunk.LodBias = _bias.Value;
            }
        };
    }

    private static float Read()
    {
        try
        {
            float value = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), Key, 1f);
            return float.IsFinite(value) && value > 0f ? Mathf.Clamp(value, 0.1f, 4f) : 1f;
        }
        catch (Exception)
        {
            return 1f;
        }
    }
}
