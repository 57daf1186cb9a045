using System;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android-only upload stream lean. The same arrays and renderer stay in use.
/// </summary>
public static class AndroidLeanTreeStreams
{
    public const string Key = "android_lean_tree_streams";

    /// <summary>
    /// Cached after the first read; a change event for this key clears it so the next read reloads.
    /// </summary>
    private static bool? _enabled;
    private static bool _hooked;

    public static bool Enabled
    {
        get
        {
            if (_enabled is { } cached)
                return cached;
            bool on = false;
            try
            {
                on = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, false);
            }
            catch (Exception)
            {
                // A failed read caches off until this key changes.
                on = false;
            }
            // The handler is attached once, however often the cache is cleared.
            if (!_hooked)
            {
                _hooked = true;
                Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
                {
                    if (string.Equals(name, Key, StringComparison.OrdinalIgnoreCase))
                        _enabled = null;
                };
            }
            _enabled = on;
            return on;
        }
    }

    /// <summary>Pure transition test: a shared attempt outranks the local key, then stock returns.</summary>
    public static bool Wanted(bool android, bool keyOn, bool classicActive) =>
        android && keyOn && !classicActive;

    /// <summary>
    /// An active classic material overrides the key and keeps the stock streams.
    /// </summary>
    public static bool Wanted() =>
        Engine_Platform.IsAndroid && Wanted(true, Enabled, Engine_ClassicMaterial.Active);

    /// <summary>
    /// Clamped float channels to RGBA8 bytes, rounded to the nearest step.
    /// Straight RGBA8, no premultiplied storage detour.
    /// </summary>
    public static byte[] ToRgba8(ReadOnlySpan<float> values)
    {
        byte[] bytes = new byte[values.Length];
        for (int index = 0; index < bytes.Length; index++)
        {
            float value = values[index];
            // Values outside 0..1 clamp to 0 or 255. Example: 0.2 becomes 51; 0.5 becomes 127.5,
            // which MathF.Round takes to the even 128.
            bytes[index] = value <= 0f ? (byte)0 : value >= 1f ? (byte)255 :
                (byte)MathF.Round(value * 255f);
        }
        return bytes;
    }

    /// <summary>Pure eight field branch owner; identity is left to the exact sidecar data.</summary>
    public static bool IsTreeShape(Godot.Collections.Array arrays) =>
        arrays.Count > 9 && arrays[6].VariantType == Variant.Type.Nil &&
        arrays[7].VariantType == Variant.Type.PackedFloat32Array &&
        arrays[8].VariantType == Variant.Type.PackedFloat32Array &&
        arrays[9].VariantType == Variant.Type.PackedFloat32Array &&
        arrays[7].AsFloat32Array().Length == arrays[0].AsVector3Array().Length * 4;

    /// <summary>
    /// Only tree surfaces use this: custom channel 1 is packed to RGBA8 and custom channels 2 and 3
    /// are cleared. This changes render storage, not the result or cache geometry.
    /// </summary>
    public static Godot.Collections.Array ForGodot(Godot.Collections.Array arrays)
    {
        if (!Wanted() || !IsTreeShape(arrays))
            return arrays;
        // Shallow copy: the caller's array keeps its float channels, and only slots in the copy
        // change.
        Godot.Collections.Array renderArrays = arrays.Duplicate(false);
        renderArrays[7] = ToRgba8(arrays[7].AsFloat32Array());
        // An empty Variant is Nil, which drops custom channels 2 and 3 from the upload.
        renderArrays[8] = new Variant();
        renderArrays[9] = new Variant();
        return renderArrays;
    }
}
