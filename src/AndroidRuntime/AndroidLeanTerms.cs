using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android-only lean policy owner for seven late 2009 ground-term stages.
/// </summary>
public static class AndroidLeanTerms
{
    public const string LightAoKey = "lite_lean_light_ao";
    public const string FrameSignKey = "lite_lean_frame_sign";
    public const string LightAoDefine = "FABLE_LITE_LEAN_LIGHT_AO";
    public const string FrameSignDefine = "FABLE_LITE_LEAN_FRAME_SIGN";

    /// <summary>The race passes the known host transform to every owned computer.</summary>
    public static bool LightAoWanted(IReadOnlyDictionary<string, string> values) =>
        Engine_PeldelixConfig.Bool(values, LightAoKey, true);

    /// <summary>
    /// Frame sign is opt-in: a missing key means off.
    /// </summary>
    public static bool FrameSignWanted(IReadOnlyDictionary<string, string> values) =>
        Engine_PeldelixConfig.Bool(values, FrameSignKey, false);

    /// <summary>Order matches the two real editor positions, with the shared four-cell matrix off.</summary>
    public static string[] DefinesFor(bool lightAo, bool frameSign)
    {
        // LightAo always comes before FrameSign, giving at most two defines.
        List<string> defines = new(2);
        if (lightAo)
            defines.Add(LightAoDefine);
        if (frameSign)
            defines.Add(FrameSignDefine);
        return defines.ToArray();
    }

    /// <summary>
    /// Read once per process. Off Android, or on a config error, both stay off, even though light
    /// AO defaults on when the config reads.
    /// </summary>
    private static readonly Lazy<(bool LightAo, bool FrameSign)> Chosen = new(delegate
    {
        if (!Engine_Platform.IsAndroid)
            return (false, false);
        try
        {
            IReadOnlyDictionary<string, string> v = Engine_PeldelixConfig.Read(out _);
            return (LightAoWanted(v), FrameSignWanted(v));
        }
        catch (Exception)
        {
            return (false, false);
        }
    });

    public static bool LightAoOn => Chosen.Value.LightAo;
    public static bool FrameSignOn => Chosen.Value.FrameSign;

    /// <summary>Forced onto every ground computer, exactly like the Android bias floor.</summary>
    public static string[] Defines() => DefinesFor(LightAoOn, FrameSignOn);
}
