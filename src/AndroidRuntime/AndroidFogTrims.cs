/*
 * Picks, once per process on Android, which fog shortcut defines go into shaders when
 * lite_fog_trims is set, and prints the chosen list. The sun-view define is always included. The
 * no-volumetric-cancel define is added when the cancel term is always zero. The unit-scale define
 * is added under the classic lighting model with an outdoor fog scale of exactly 1. Off Android,
 * or when the config read throws, the list is empty.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Lighting;

namespace Peldelix.AndroidRuntime;

public static class AndroidFogTrims
{
    public const string Key = "lite_fog_trims";
    public const string SunViewDefine = "FABLE_LITE_FOG_SUN_VIEW";
    public const string NoVolumetricCancelDefine = "FABLE_LITE_FOG_NO_VOLUMETRIC_CANCEL";
    public const string UnitScaleDefine = "FABLE_LITE_FOG_UNIT_SCALE";
    private static readonly Lazy<string[]> Chosen = new(delegate
    {
        if (!Engine_Platform.IsAndroid)
        {
            return [];
        }
        try
        {
            IReadOnlyDictionary<string, string> values = Engine_PeldelixConfig.Read(out string _);
            // android_near_fog counts as on when the key is missing.
            string[] defines = AndroidFogTrims.DefinesFor(AndroidFogTrims.Wanted(values), Engine_LightingFrame.ModernModel, Engine_PeldelixConfig.Bool(values, "android_near_fog", defaultValue: true), AndroidNearFog.DrawsVolumetricFog(RenderingServer.GetCurrentRenderingMethod()), Engine_LightingFrame.OutdoorFogScale);
            if (defines.Length != 0)
            {
                GD.Print($"[shader] {AndroidFogTrims.Key}: {string.Join(", ", defines)} (relaunch to change)");
            }
            return defines;
        }
        catch (Exception)
        {
            return [];
        }
    });
    public static bool Wanted(IReadOnlyDictionary<string, string> values)
    {
        return Engine_PeldelixConfig.Bool(values, AndroidFogTrims.Key);
    }
    /// <summary>
    /// Under the classic model this is always true. Under the modern model it asks
    /// AndroidNearFog.Published what an input of 1 becomes, and returns true only when that is
    /// zero.
    /// </summary>
    public static bool CancelAlwaysZero(bool modernModel, bool nearFogKept, bool rendererDrawsVolumetricFog)
    {
        if (modernModel)
            return AndroidNearFog.Published(1f, nearFogKept, rendererDrawsVolumetricFog) == 0f;
        return true;
    }
    public static string[] DefinesFor(bool on, bool modernModel, bool nearFogKept, bool rendererDrawsVolumetricFog, float outdoorFogScale)
    {
        if (!on)
            return [];
        List<string> defines = new(3) { AndroidFogTrims.SunViewDefine };
        if (AndroidFogTrims.CancelAlwaysZero(modernModel, nearFogKept, rendererDrawsVolumetricFog))
        {
            defines.Add(AndroidFogTrims.NoVolumetricCancelDefine);
        }
        // This is an exact float comparison, so a scale of 0.999 leaves the define out.
        if (!modernModel && outdoorFogScale == 1f)
        {
            defines.Add(AndroidFogTrims.UnitScaleDefine);
        }
        return defines.ToArray();
    }
    /// <summary>
    /// Every call returns the same cached array, so any change a caller makes to it is seen by all
    /// callers.
    /// </summary>
    public static string[] Defines()
	{
		return Chosen.Value;
	}
}
