using System;
using Godot;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Models;
using Environment = Godot.Environment;

namespace Peldelix.Lighting;

/// <summary>
/// A level's light as the renderer takes it: the sun built from the lighting frame with the
/// configured shadow reach, cascades and bias, the environment's ambient and GI switches, and the
/// camera's attributes and compositor (screen shadow, screen-space AO, effect depth capture and
/// the post effect). Config: sun_shadows, sun_shadow_distance, sun_shadow_splits, sdfgi_enabled,
/// gi_half_resolution; the debug server and the graphics skips override some of them.
/// </summary>
public static class Engine_LevelLighting
{
    /// <summary>Godot's directional bias, right for a 4096 map; the bias follows the texel.</summary>
    private const float BiasAt4096 = 0.1f;

    private static bool _loaded;
    private static bool _sunShadowsEverywhere = true;
    private static float _sunDistance = 200f;
    private static int _sunSplits = 2;
    private static bool _sdfgi = true;
    private static bool _giHalf = true;

    /// <summary>The sun's shadow map size; set by the window settings and the Android options.</summary>
    public static int SunShadowMap { get; set; } = 4096;

    /// <summary>Null follows the config; false forces the sun's shadow off, true on.</summary>
    public static bool? SunShadowOverride { get; set; }

    /// <summary>Null follows the lighting model; false keeps the screen-space AO pass off.</summary>
    public static bool? SsaoOverride { get; set; }

    /// <summary>Null follows the config; otherwise 2 or 4 cascades.</summary>
    public static int? SunSplitsOverride { get; set; }

    /// <summary>Null keeps Godot's hard cascade edges; true blends between cascades.</summary>
    public static bool? SunBlendOverride { get; set; }

    /// <summary>Whether bounced light is resolved at half resolution.</summary>
    public static bool GiHalfResolution
    {
        get { EnsureLoaded(); return _giHalf; }
        set { _loaded = true; _giHalf = value; RenderingServer.GISetUseHalfResolution(value); }
    }

    /// <summary>Whether the config allows SDFGI in the modern model.</summary>
    public static bool SdfgiEnabled { get { EnsureLoaded(); return _sdfgi; } }

    /// <summary>How far the sun casts dynamic shadows, in metres; 0 is no sun shadow at all.</summary>
    public static float SunFarDepth
    {
        get
        {
            if (SunShadowOverride == false) return 0f;
            EnsureLoaded();
            return _sunDistance;
        }
    }

    private static void EnsureLoaded()
    {
        if (!_loaded) ReloadConfig();
    }

    /// <summary>Reads the lighting keys again (a settings change or a new title).</summary>
    public static void ReloadConfig()
    {
        var values = Engine_PeldelixConfig.Read(out _);
        _sunShadowsEverywhere = Engine_PeldelixConfig.Bool(values, "sun_shadows", true);
        _sunDistance = MathF.Max(0f, Engine_PeldelixConfig.Float(values, "sun_shadow_distance", 200f));
        _sunSplits = Engine_PeldelixConfig.Int(values, "sun_shadow_splits", 2) >= 4 ? 4 : 2;
        _sdfgi = Engine_PeldelixConfig.Bool(values, "sdfgi_enabled", true);
        _giHalf = Engine_PeldelixConfig.Bool(values, "gi_half_resolution", true);
        _loaded = true;
        RenderingServer.GISetUseHalfResolution(_giHalf);
    }

    /// <summary>The directional bias for a shadow map size: a smaller map has larger texels.</summary>
    public static float SunBiasFor(int map) => BiasAt4096 * 4096f / Math.Max(map, 256);

    /// <summary>The custom screen-space AO runs in the modern model unless it is switched off.</summary>
    public static bool ShouldRunCustomScreenSpaceAo() =>
        SsaoOverride ?? (Engine_LightingFrame.ModernModel && !Engine_ClassicMaterial.Active);

    /// <summary>The level's sun (named "Sun", which the settings look for) lit and shadowed as the frame states.</summary>
    public static DirectionalLight3D BuildSun(LightingFrame frame)
    {
        EnsureLoaded();
        var towards = new Vector3(frame.SunDirection[0], frame.SunDirection[1], frame.SunDirection[2]);
        if (!(towards.LengthSquared() > 1e-8f)) towards = Vector3.Up;
        towards = towards.Normalized();
        var sun = new DirectionalLight3D
        {
            Name = "Sun",
            LightColor = new Color(frame.SunColour[0], frame.SunColour[1], frame.SunColour[2]),
            LightEnergy = frame.SunEnergy,
            ShadowBias = SunBiasFor(SunShadowMap),
            DirectionalShadowMaxDistance = MathF.Max(SunFarDepth, 0.1f),
            DirectionalShadowMode = (SunSplitsOverride ?? _sunSplits) >= 4
                ? DirectionalLight3D.ShadowMode.Parallel4Splits
                : DirectionalLight3D.ShadowMode.Parallel2Splits,
            DirectionalShadowBlendSplits = SunBlendOverride ?? false,
        };
        // The light shines along its -Z, away from the sun.
        sun.Basis = Basis.LookingAt(-towards, MathF.Abs(towards.Y) > 0.999f ? Vector3.Forward : Vector3.Up);
        // sun_shadows on casts everywhere; off follows the theme's own switch.
        sun.ShadowEnabled = SunShadowOverride ?? (SunFarDepth > 0f && (_sunShadowsEverywhere || frame.SunShadow));
        return sun;
    }

    /// <summary>
    /// The world environment for a lighting frame: its ambient, no engine tone mapping, glow or
    /// SSAO (the post effect and the custom AO do those), and SDFGI left for Engine_GiRefresh to
    /// switch on.
    /// </summary>
    public static void ConfigureEnvironment(Environment environment, LightingFrame frame)
    {
        EnsureLoaded();
        environment.TonemapMode = Environment.ToneMapper.Linear;
        environment.GlowEnabled = false;
        environment.SsaoEnabled = false;
        environment.SdfgiEnabled = false;
        if (frame.HasAmbient)
        {
            environment.AmbientLightSource = Environment.AmbientSource.Color;
            environment.AmbientLightColor = new Color(frame.AmbientColour[0], frame.AmbientColour[1], frame.AmbientColour[2]);
            environment.AmbientLightEnergy = frame.AmbientEnergy;
        }
        RenderingServer.GISetUseHalfResolution(_giHalf);
    }

    /// <summary>Camera attributes with no engine auto exposure: the post effect measures exposure itself.</summary>
    public static CameraAttributes BuildCameraAttributes() => new CameraAttributesPractical { AutoExposureEnabled = false };

    /// <summary>The compositor of one view: screen shadow, screen-space AO, effect depth capture, then the post effect.</summary>
    public static Compositor BuildCompositor(int view = 0) => new()
    {
        CompositorEffects = new Godot.Collections.Array<CompositorEffect>
        {
            new Engine_ClassicScreenShadow { View = view },
            new Engine_ScreenSpaceAoEffect { View = view },
            new Engine_FxDepthCaptureEffect { View = view },
            new Engine_PostFxEffect { View = view },
        },
    };

    /// <summary>
    /// Releases a camera's compositor effects now rather than when the resources are collected.
    /// disableBuffers also drops the shared fallback textures behind their shader globals, for a
    /// world or viewer going away rather than one split view.
    /// </summary>
    public static void ReleaseCompositor(Camera3D? camera, bool disableBuffers)
    {
        if (camera is null || !GodotObject.IsInstanceValid(camera) || camera.Compositor is not { } compositor) return;
        foreach (var effect in compositor.CompositorEffects)
        {
            switch (effect)
            {
                case Engine_ClassicScreenShadow shadow: shadow.ReleaseNow(disableBuffers); break;
                case Engine_ScreenSpaceAoEffect ssao: ssao.ReleaseNow(disableBuffers); break;
                case Engine_FxDepthCaptureEffect depth: depth.ReleaseNow(disableBuffers); break;
                case not null: effect.Enabled = false; break;
            }
        }
        camera.Compositor = null;
    }
}
