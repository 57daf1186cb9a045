using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Level;

/// <summary>
/// Pushes the distant landscape's shadow factor to every registered shader
/// material at once. Materials are held weakly and dropped once they are freed.
/// </summary>
public static class Engine_ClassicVistaShadow
{
    private static readonly StringName Factor = "ps_g_LandscapeDistantShadowFactor";
    private static readonly List<WeakReference<ShaderMaterial>> _materials = new();

    // last value pumped; newly registered materials start from it
    private static float _value = 1f;

    public static void Register(ShaderMaterial material)
    {
        // This takes the same lock as Pump, so a new material gets either the old value followed
        // by the sweep, or the new value.
        lock (_materials)
        {
            material.SetShaderParameter(Factor,
                new Vector4(_value, _value, _value, _value));
            _materials.Add(new WeakReference<ShaderMaterial>(material));
        }
    }

    /// <summary>
    /// Applies a new factor to every live material; an unchanged value is a no-op.
    /// </summary>
    public static void Pump(float value)
    {
        lock (_materials)
        {
            // An exact repeat returns before the sweep, so freed materials are only pruned when
            // the value changes.
            if (value == _value)
                return;

            _value = value;
            // Walks backwards so that RemoveAt never shifts an entry that has yet to be visited.
            for (var i = _materials.Count - 1; i >= 0; i--)
            {
                if (!_materials[i].TryGetTarget(out var material) ||
                    !GodotObject.IsInstanceValid(material))
                {
                    _materials.RemoveAt(i);
                    continue;
                }

                material.SetShaderParameter(Factor,
                    new Vector4(value, value, value, value));
            }
        }
    }
}
