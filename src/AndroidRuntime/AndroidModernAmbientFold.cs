using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android ambient-light fold: the environment's custom ambient colour is
/// converted to one non-negative linear-space value and published as a global
/// shader parameter, so shaders built for this mode can read it instead of the
/// engine's per-material ambient term.
/// </summary>
public static class AndroidModernAmbientFold
{
    /// <summary>
    /// PeldelixConfig key for the Android-only switch.
    /// </summary>
    public const string Key = "android_modern_ambient_fold";

    /// <summary>Shader variant define.</summary>
    public const string Define = "FABLE_LITE_AMBIENT_FOLD";

    /// <summary>
    /// Render mode word that turns off the engine's own ambient term.
    /// </summary>
    public const string RenderModeWord = "ambient_light_disabled";

    /// <summary>Global shader parameter published here.</summary>
    public const string GlobalName = "fable_godot_ambient";

    /// <summary>
    /// Built from GlobalName on the first Publish and reused afterwards.
    /// </summary>
    private static StringName? _global;

    /// <summary>True only when the PeldelixConfig value is true.</summary>
    public static bool Wanted(IReadOnlyDictionary<string, string> values) => Engine_PeldelixConfig.Bool(values, Key, false);

    /// <summary>
    /// Process-stable actual state. Never read or mutate global/environment
    /// ambient state when this is false.
    /// </summary>
    public static bool On => Chosen.Value;

    /// <summary>
    /// Linear colour times energy for <c>AMBIENT_SOURCE_COLOR</c>; every other
    /// source folds to zero.
    /// </summary>
    public static Vector3 Ambient(Godot.Environment.AmbientSource source, Color colour, float energy)
    {
        // Any source other than Color publishes zero.
        if (source != Godot.Environment.AmbientSource.Color)
        {
            return Vector3.Zero;
        }
        // The colour is converted from sRGB before scaling: sRGB 0.5 at energy 2 becomes about
        // 0.214 × 2 = 0.428.
        var linear = colour.SrgbToLinear();
        return new Vector3(linear.R * energy, linear.G * energy, linear.B * energy);
    }

    /// <summary>Publish the folded value to all shaders.</summary>
    public static void Publish(Godot.Environment environment)
    {
        // When off, this makes no rendering-server call at all.
        if (!On)
        {
            return;
        }
        RenderingServer.GlobalShaderParameterSet(_global ??= GlobalName, Ambient(environment.AmbientLightSource, environment.AmbientLightColor, environment.AmbientLightEnergy));
    }

    /// <summary>
    /// Evaluated once, on whatever thread first reads <see cref="On"/>: false off
    /// Android or when the config cannot be read.
    /// </summary>
    private static readonly Lazy<bool> Chosen = new(static () =>
    {
        if (!Engine_Platform.IsAndroid)
        {
            return false;
        }
        try
        {
            return Wanted(Engine_PeldelixConfig.Read(out _));
        }
        catch (Exception)
        {
            // A config read failure leaves the fold off for the whole process.
            return false;
        }
    }, LazyThreadSafetyMode.ExecutionAndPublication);
}
