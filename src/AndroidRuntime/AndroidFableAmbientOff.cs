/*
 * Decides once per process whether lite surfaces on Android draw without ambient light, and when
 * they do, adds the ambient_light_disabled render mode to shader code. The choice needs all of
 * these: the config flag, Android, the classic (non-modern) lighting model, and Fable2 as the
 * active title. A config read that throws turns it off. Watch prints a single notice when the
 * choice is on but a level's environment would still add ambient light.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;
public static class AndroidFableAmbientOff
{
    public const string Key = "lite_fable_ambient_off";
    private static bool _warned;

    public static bool Wanted(IReadOnlyDictionary<string, string> values)
    {
        return Engine_PeldelixConfig.Bool(values, Key);
    }

    public static bool ChosenFor(bool android, bool wanted, bool modernModel, bool fable2)
    {
        return android && wanted && !modernModel && fable2;
    }

    /// <summary>
    /// Beyond the caller's on flag, this also excludes modern builds and the modern lighting model.
    /// </summary>
    public static bool Applies(bool on, bool modernModel, bool modernBuild)
        => on && !modernModel && !modernBuild;
    public static string Compose(string code, bool on, bool modernModel, bool modernBuild)
        => Applies(on, modernModel, modernBuild)
            ? Engine_ShaderSpecialisation.WithRenderMode(code, "ambient_light_disabled")
            : code;

    /// <summary>
    /// Disabled adds nothing. Bg adds ambient only if the background colour has a positive channel.
    /// Sky needs only positive energy. Any other source needs both positive energy and a positive
    /// colour channel, so a black colour at energy 1 gives false.
    /// </summary>
    public static bool AddsAmbient(Godot.Environment.AmbientSource source, Color colour, float energy, Color background)
    {
        if (source != Godot.Environment.AmbientSource.Disabled)
        {
            if (source != Godot.Environment.AmbientSource.Bg)
            {
                if (source != Godot.Environment.AmbientSource.Sky)
                    return energy > 0f && (colour.R > 0f || colour.G > 0f || colour.B > 0f);
                return energy > 0f;
            }
            return background.R > 0f || background.G > 0f || background.B > 0f;
        }
        return false;
    }
    /// <summary>
    /// _warned makes the message print at most once per process, whichever environment triggers it.
    /// </summary>
    public static void Watch(Godot.Environment environment)
    {
        if (!_warned && On && AndroidFableAmbientOff.AddsAmbient(environment.AmbientLightSource, environment.AmbientLightColor, environment.AmbientLightEnergy, environment.BackgroundColor))
        {
            _warned = true;
            GD.Print($"[shader] {AndroidFableAmbientOff.Key}: the level's environment adds ambient ({environment.AmbientLightSource}, " + $"energy {environment.AmbientLightEnergy:0.###}); lite surfaces draw without it here");
        }
    }

    /// <summary>
    /// This is evaluated on the first read of On, so config changes made after that have no effect.
    /// </summary>
    private static readonly Lazy<bool> Chosen = new(delegate
    {
        try
        {
            return AndroidFableAmbientOff.ChosenFor(Engine_Platform.IsAndroid, AndroidFableAmbientOff.Wanted(Engine_PeldelixConfig.Read(out string _)), Engine_LightingFrame.ModernModel, Engine_Title.Active == Engine_Title.Fable2);
        }
        catch (Exception)
        {
            return false;
        }
    });
    public static bool On => Chosen.Value;
}
