/*
 * Decides whether Android uses lean lighting for the modern lighting model and reshapes lamp reach
 * and fade values to match. Each public wrapper first checks the platform and the lean state, then
 * passes to an overload that takes every input explicitly. The on/off switch is read from the
 * native config once and cached. The reach and fade settings are re-read whenever the switches
 * generation moves.
 */
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Lighting;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Lean lighting for the modern lighting model on Android.
///
/// Manifest keys (native config):
/// - android_lean_modern: bool, default true.
/// - android_lean_modern_lamp_reach: float, default 1.0, clamped to 0.5-1.5.
/// - android_lean_modern_lamp_fade: float, default 0 (off); otherwise
///   clamped to 0.05-1.0.
/// </summary>
public static class AndroidLeanModern
{
    public const string Key = "android_lean_modern";
    public const string LampReachKey = "android_lean_modern_lamp_reach";
    public const string LampFadeKey = "android_lean_modern_lamp_fade";

    public const float DefaultLampReach = 1f;
    public const float MinLampReach = 0.5f;
    public const float MaxLampReach = 1.5f;

    /// <summary>
    /// Null until the first Fx read; after that, later config edits do not change Fx.
    /// </summary>
    private static bool? _fx;

    public static bool Fx => _fx ??= Engine_Platform.IsAndroid && Read();

    public static bool ParticleFadeOff(bool classicActive, bool modernModel) =>
        ParticleFadeOff(classicActive, modernModel, Fx);

    /// <summary>
    /// Fade is off only when classic lighting is inactive, the modern model is active and lean
    /// effects are disabled.
    /// </summary>
    public static bool ParticleFadeOff(bool classicActive, bool modernModel, bool leanFx) =>
        !classicActive && modernModel && !leanFx;

    /// <summary>
    /// Starts at int.MinValue so the first settings access normally reads the config.
    /// </summary>
    private static int _settingsGeneration = int.MinValue;
    private static float _lampReach = DefaultLampReach;
    private static float _lampFade;

    public static bool LampsLean => Fx && Engine_LightingFrame.ModernModel;

    public static float LampReach(float modernReach)
    {
        if (!Engine_Platform.IsAndroid || !LampsLean)
            return modernReach;

        return LampReach(lean: true, LampReachSetting, modernReach);
    }

    /// <summary>
    /// When lean, the setting replaces the modern reach outright: setting 0.8 gives 0.8 whatever
    /// modernReach is.
    /// </summary>
    public static float LampReach(bool lean, float setting, float modernReach)
    {
        if (!lean)
            return modernReach;

        return setting;
    }

    public static float BakeReachLift(bool modernModel, float modernReach)
    {
        if (!(Engine_Platform.IsAndroid && Fx && modernModel))
            return 1f;

        return BakeReachLift(lean: true, LampReachSetting, modernReach);
    }

    public static float BakeReachLift(bool lean, float setting, float modernReach)
    {
        // The negated comparison also turns a NaN setting into no lift.
        if (!lean || !(setting > 0f))
            return 1f;

        // With modernReach 1.2 and setting 0.8 the lift is 1.5; a setting at or above the modern
        // reach gives 1.
        return MathF.Max(1f, modernReach / setting);
    }

    /// <summary>
    /// MaxLampReach is passed as the modern reach, so setting 1.0 and cutoff 30 give 30 × 1.0 / 1.5
    /// = 20.
    /// </summary>
    public static float LampFadeCutoff(float cutoff, bool authored) =>
        !Engine_Platform.IsAndroid || !LampsLean
            ? cutoff
            : LampFadeCutoff(lean: true, LampReachSetting, MaxLampReach, cutoff, authored);

    public static float LampFadeCutoff(
        bool lean, float setting, float modernReach, float cutoff, bool authored)
    {
        if (!lean || !authored || !(modernReach > 0f))
            return cutoff;

        // The cutoff follows the effective reach.
        return cutoff * (setting / modernReach);
    }

    public static float LampFadeRamp(float cutoff, float ramp)
    {
        if (!Engine_Platform.IsAndroid || !LampsLean)
            return ramp;

        return LampFadeRamp(lean: true, LampFadeSetting, cutoff, ramp);
    }

    public static float LampFadeRamp(bool lean, float share, float cutoff, float ramp)
    {
        if (!lean || !(share > 0f))
            return ramp;

        // The share is a fraction of the cutoff with a floor of 0.01: cutoff 20 and share 0.1 give
        // a ramp of 2.
        return MathF.Max(cutoff * share, 0.01f);
    }

    /// <summary>
    /// Non-finite input falls back to 1.0, and 2.0 clamps to 1.5.
    /// </summary>
    public static float ClampReach(float value) =>
        float.IsFinite(value) ? Math.Clamp(value, MinLampReach, MaxLampReach) : DefaultLampReach;

    /// <summary>
    /// Zero, negative or non-finite input means off (0); 0.01 rises to 0.05.
    /// </summary>
    public static float ClampFade(float value) =>
        float.IsFinite(value) && value > 0f ? Math.Clamp(value, 0.05f, 1f) : 0f;

    private static float LampReachSetting
    {
        get
        {
            RefreshSettings();
            return _lampReach;
        }
    }

    private static float LampFadeSetting
    {
        get
        {
            RefreshSettings();
            return _lampFade;
        }
    }

    // Re-read the settings whenever the switches generation changes.
    private static void RefreshSettings()
    {
        if (Engine_Switches.Generation == _settingsGeneration)
            return;

        // Any failure resets both settings to their defaults.
        try
        {
            var values = Engine_PeldelixConfig.Read(out _);
            _lampReach = ClampReach(Engine_PeldelixConfig.Float(values, LampReachKey, DefaultLampReach));
            _lampFade = ClampFade(Engine_PeldelixConfig.Float(values, LampFadeKey, 0f));
        }
        catch (Exception)
        {
            _lampReach = DefaultLampReach;
            _lampFade = 0f;
        }
        // Stamped after success or failure, so a failed read is not retried until the generation
        // changes again.
        _settingsGeneration = Engine_Switches.Generation;
    }

    private static bool Read()
    {
        try
        {
            var values = Engine_PeldelixConfig.Read(out _);
            // A missing key counts as on.
            return Engine_PeldelixConfig.Bool(values, Key, true);
        }
        catch (Exception)
        {
            // Android defaults on.
            return true;
        }
    }
}
