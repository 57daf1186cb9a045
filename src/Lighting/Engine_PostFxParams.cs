/*
 * Holds process-wide post-processing state: user toggles, config-backed values, and the per-frame
 * sun and theme data the effect chain reads. Config values load lazily into nullable caches, and
 * CheckGeneration clears them whenever Engine_Switches.Generation changes, so the next read sees
 * reloaded config. Under the Gate lock, Publish copies in a theme, projects the sun onto the
 * camera and re-runs Engine_PostFxModel.Derive into the shared Derived; Snapshot copies Derived
 * out under the same lock.
 */
using System;
using System.Globalization;

using Godot;

using Peldelix.Core;
using Peldelix.Level;
using Environment = System.Environment;

namespace Peldelix.Lighting;

public static class Engine_PostFxParams
{
    private static readonly object Gate = new();
    private static readonly float[] SunUvScratch = new float[] { 0.5f, 0.5f };

    public static bool Enabled { get; set; } = true;
    public static bool Tonemap { get; set; } = true;
    public static bool Bloom { get; set; } = true;
    public static float OutputHeadroom { get; set; } = 1f;
    public static float EmissionBoost { get; set; } = 1f;
    public static bool Saturation { get; set; } = true;
    public static bool Rays { get; set; } = true;
    public static bool Dof { get; set; } = true;

    private static int _checkedGen = -1;
    private static bool? _modernDof;
    private static string? _toneCurve;

    /// <summary>
    /// PollReload runs first so a reload it triggers is noticed in the same call. Values stored
    /// through setters live in these caches, so a generation change discards them too.
    /// </summary>
    private static void CheckGeneration()
    {
        Engine_PeldelixConfig.PollReload();
        int gen = Engine_Switches.Generation;
        if (gen != _checkedGen) { _checkedGen = gen; _modernDof = null; _toneCurve = null; _darkLift = null; _bloomGain = null; _haloDistanceFade = null; _interiorVolumetricShaftScale = null; _outdoorVolumetricShaftScale = null; }
    }

    /// <summary>
    /// Dof off always wins. Outside the modern model the toggle alone decides. Inside it, config
    /// key modern_depth_of_field must also be true, and it defaults to false.
    /// </summary>
    public static bool DofAllowed
    {
        get
        {
            if (!Dof) return false;
            if (!Engine_LightingFrame.ModernModel) return Dof;
            CheckGeneration();
            return _modernDof ??= ReadBool("modern_depth_of_field", false);
        }
    }

    /// <summary>
    /// The lowercased modern_tone_curve value is cached, defaulting to "fable". "all" enables the
    /// curve everywhere. "filmic" enables it only while the viewer is indoors, which is re-checked
    /// on every read. Any other value disables it.
    /// </summary>
    public static bool FilmicCurve
    {
        get
        {
            if (!Engine_LightingFrame.ModernModel) return false;
            CheckGeneration();
            _toneCurve ??= ReadString("modern_tone_curve", "fable").ToLowerInvariant();
            return _toneCurve switch
            {
                "all" => true,
                "filmic" => Engine_LightZones.IsViewerIndoors,
                _ => false,
            };
        }
    }

    public static bool FableStyleTonemap => Engine_LightingFrame.ModernModel && !FilmicCurve;

    /// <summary>
    /// Only "true", ignoring case and surrounding spaces, reads as true, so "1" or "yes" is false.
    /// A missing key or a failed config read returns the fallback.
    /// </summary>
    private static bool ReadBool(string name, bool fallback)
    {
        try
        {
            var cfg = Engine_PeldelixConfig.Read(out _);
            return cfg.TryGetValue(name, out var raw)
                ? raw.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
                : fallback;
        }
        catch (Exception) { return fallback; }
    }

    private static string ReadString(string name, string fallback)
    {
        try
        {
            var cfg = Engine_PeldelixConfig.Read(out _);
            return cfg.TryGetValue(name, out var raw) ? raw.Trim().Trim('"') : fallback;
        }
        catch (Exception) { return fallback; }
    }

    public static bool ExposureLock { get; set; }
    public static float ExposureLockValue { get; set; } = 4.0f;
    private static float? _darkLift;
    public const float DarkLiftOnset = 10f;
    public const float FableInteriorLiftBaseline = 1.25f;
    public const float FilmicInteriorLiftBaseline = 1.75f;
    public static float UserGamma { get; set; } = 1f;
    public static float Darkening { get; set; }
    public static float DarkeningParam { get; set; }
    public static float RayGain { get; set; } = 1f;
    public static float BloomThresholdScale { get; set; } = 1f;
    private static float? _bloomGain;
    public const float BloomGainDefault = 0.25f;
    /// <summary>
    /// Reads bloom_scale, keeping 0.25 if reading fails, and clamps it to 0..4. Each accessor runs
    /// CheckGeneration before storing, so a pending generation change cannot clear a freshly set
    /// value.
    /// </summary>
    public static float BloomGain
    {
        get
        {
            CheckGeneration();
            if (!_bloomGain.HasValue)
            {
                float gain = BloomGainDefault;
                try { gain = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "bloom_scale", BloomGainDefault); }
                catch (Exception) { }
                _bloomGain = System.Math.Clamp(gain, 0f, 4f);
            }
            return _bloomGain.Value;
        }
        set { CheckGeneration(); _bloomGain = System.Math.Clamp(value, 0f, 4f); }
    }

    public const float VolumetricShaftScaleDefault = 1f;
    public const float InteriorVolumetricShaftBaseline = 0.5f;
    public const float OutdoorVolumetricShaftBaseline = 0.8f;

    private static float? _interiorVolumetricShaftScale;
    private static float? _outdoorVolumetricShaftScale;

    /// <summary>
    /// Tries the interior key, then volatile_shaft_scale-style shared keys in order
    /// (volumetric_shaft_scale, then light_shaft_scale). A missing or unparseable value becomes 1,
    /// and the result is clamped to 0..16.
    /// </summary>
    public static float InteriorVolumetricShaftScale
    {
        get
        {
            CheckGeneration();
            return _interiorVolumetricShaftScale ??= System.Math.Clamp(ReadFloat("interior_volumetric_shaft_scale", "volumetric_shaft_scale", "light_shaft_scale") ?? VolumetricShaftScaleDefault, 0f, 16f);
        }
        set { CheckGeneration(); _interiorVolumetricShaftScale = System.Math.Clamp(value, 0f, 16f); }
    }
    public static float OutdoorVolumetricShaftScale
    {
        get
        {
            CheckGeneration();
            return _outdoorVolumetricShaftScale ??= System.Math.Clamp(ReadFloat("outdoor_volumetric_shaft_scale", "volumetric_shaft_scale", "light_shaft_scale") ?? VolumetricShaftScaleDefault, 0f, 16f);
        }
        set { CheckGeneration(); _outdoorVolumetricShaftScale = System.Math.Clamp(value, 0f, 16f); }
    }
    /// <summary>
    /// Reading multiplies the current interior or outdoor scale by its baseline, but the setter
    /// stores the raw value in both caches. So setting 2 reads back 1.0 indoors and 1.6 outdoors.
    /// </summary>
    public static float VolumetricShaftScale
    {
        get => System.Math.Clamp(Engine_LightingFrame.CurrentInterior ? InteriorVolumetricShaftScale * InteriorVolumetricShaftBaseline : OutdoorVolumetricShaftScale * OutdoorVolumetricShaftBaseline, 0f, 16f);
        set { CheckGeneration(); _interiorVolumetricShaftScale = System.Math.Clamp(value, 0f, 16f); _outdoorVolumetricShaftScale = System.Math.Clamp(value, 0f, 16f); }
    }
    private static bool? _haloDistanceFade;
    public static bool HaloDistanceFade
    {
        get
        {
            CheckGeneration();
            return _haloDistanceFade ??= ReadBool("halo_distance_fade", true);
        }
        set { CheckGeneration(); _haloDistanceFade = value; }
    }
    /// <summary>
    /// Non-modern rendering gets 1. Interiors scale InteriorDarkLift by a baseline that depends on
    /// the tone curve, for example 2 × 1.25 = 2.5 for the fable curve, and are recomputed on every
    /// read. Exteriors use the cached BuildDarkLift. Both paths stay within 1..16.
    /// </summary>
    public static float DarkLift
    {
        get
        {
            if (!Engine_LightingFrame.ModernModel) return 1f;

            if (Engine_LightingFrame.CurrentInterior)
            {
                float baseline = FilmicCurve ? FilmicInteriorLiftBaseline : FableInteriorLiftBaseline;
                return System.Math.Clamp(Engine_LightingFrame.InteriorDarkLift * baseline, 1f, 16f);
            }

            CheckGeneration();
            return _darkLift ??= BuildDarkLift();
        }
    }
    public static float DarkLiftOnsetNow => Engine_LightingFrame.CurrentInterior ? 1f : DarkLiftOnset;
    /// <summary>
    /// Starts from config key modern_dark_lift, default 1. A PELDELIX_DARK_LIFT value that parses
    /// in the invariant culture replaces it; an unset or non-numeric variable does not.
    /// </summary>
    private static float BuildDarkLift()
    {
        float lift = 1f;
        try { lift = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "modern_dark_lift", 1f); }
        catch (Exception) { }
        if (float.TryParse(Environment.GetEnvironmentVariable("PELDELIX_DARK_LIFT") ?? string.Empty,
                NumberStyles.Float, CultureInfo.InvariantCulture, out float raw))
            lift = raw;
        return System.Math.Clamp(lift, 1f, 16f);
    }

    public const string ModeEnvironment = "PELDELIX_POSTFX";

    /// <summary>
    /// Read from the environment on every access, and unset gives an empty string. "off" disables
    /// the whole chain, while "nosun" disables only sun sources.
    /// </summary>
    public static string Mode => (Environment.GetEnvironmentVariable(ModeEnvironment) ?? string.Empty).ToLowerInvariant();

    public static bool ChainRequested => Mode != "off";

    public static bool ChainActive => ChainRequested && Enabled;

    public static bool SunSourcesRequested => Mode != "off" && Mode != "nosun";

    private static volatile bool _themeHasSaturationMask;

    public static bool RequiresSaturationMask(float saturationMasked, float brightnessMasked, bool chainActive = true, bool coverHeld = false)
        => chainActive
            && !coverHeld
            && (System.MathF.Abs(saturationMasked) > 0.01f
                || System.MathF.Abs(brightnessMasked) > 0.01f);

    /// <summary>
    /// Publish leaves the flag set only when the theme has a masked value. Mapping it to 1 or 0
    /// makes the magnitude test pass exactly then.
    /// </summary>
    public static bool IsSaturationMaskActive
        => RequiresSaturationMask(_themeHasSaturationMask ? 1f : 0f, 0f, ChainActive, Peldelix.Game.GameWorld.CoverHeld);

    public static bool MaterialExposureFollowsApplied { get; set; } = true;

    public static bool HasTheme { get; private set; }
    public static ToneMapTheme Theme { get; } = new ToneMapTheme();
    public static SkyTheme? Sky { get; private set; }
    public static Peldelix.Level.SkyFrame? Frame { get; private set; }
    public static Vector3 SunDirection { get; private set; } = Vector3.Up;
    public static Vector2 SunUv { get; private set; } = new Vector2(0.5f, 0.5f);
    public static bool SunOnScreen { get; private set; }
    public static float SunFacing { get; private set; }

    public static Engine_PostFxModel.Derived Derived { get; } = new Engine_PostFxModel.Derived();

    /// <summary>
    /// A null theme resets Theme to defaults and clears HasTheme. Theme and Derived are single
    /// shared instances overwritten in place. Theme is copied before Derive runs because Derive
    /// reads it.
    /// </summary>
    public static void Publish(ToneMapTheme? theme, SkyTheme? sky, Peldelix.Level.SkyFrame? frame, Godot.Camera3D? camera)
    {
        lock (Gate)
        {
            if (theme != null)
            {
                Theme.CopyFrom(theme);
                HasTheme = theme.HasAny;
            }
            else
            {
                Theme.CopyFrom(new ToneMapTheme());
                HasTheme = false;
            }
            Sky = sky;
            Frame = frame;
            Vector3 dir = frame != null ? Peldelix.Level.Engine_SkyFrame.ToGodot(frame.SunDirection) : Vector3.Up;
            // A zero vector is kept as is, since normalising it would produce NaN components.
            if (dir.LengthSquared() > 1e-12f)
            {
                dir = dir.Normalized();
            }
            SunDirection = dir;

            Vector2 uv = new Vector2(0.5f, 0.5f);
            bool onScreen = false; float facing = 0f;
            if (camera != null && frame != null)
            {
                onScreen = ProjectSun(dir, camera, out uv, out facing);
            }
            SunUv = uv; SunOnScreen = onScreen; SunFacing = facing;

            SunUvScratch[0] = uv.X; SunUvScratch[1] = uv.Y;
            Engine_PostFxModel.Derive(Theme, Tonemap, SunUvScratch, Darkening, DarkeningParam, UserGamma, Derived);
            bool themeSaturation = HasTheme
                && (MathF.Abs(Derived.SaturationMasked) > 0.01f
                    || MathF.Abs(Derived.BrightnessMasked) > 0.01f);
            _themeHasSaturationMask = themeSaturation;
        }
    }

    /// <summary>
    /// Copying under Gate means a Publish cannot be midway through writing Derived while it is
    /// copied.
    /// </summary>
    public static void Snapshot(Engine_PostFxModel.Derived into)
    {
        lock (Gate)
        {
            into.CopyFrom(Derived);
        }
    }

    /// <summary>
    /// For a perspective projection, X.X and Y.Y are the reciprocals of the half-angle tangents, so
    /// inverting them recovers those tangents; a zero entry gives 0, which the core overload
    /// rejects. Godot cameras look along negative basis Z.
    /// </summary>
    public static bool ProjectSun(Godot.Vector3 direction, Camera3D camera, out Godot.Vector2 uv, out float facing)
    {
        Godot.Basis b = camera.GlobalTransform.Basis;
        Godot.Projection p = camera.GetCameraProjection();
        float px = p.X.X; float py = p.Y.Y;
        float tanHalfX = MathF.Abs(px) > 1e-8f ? 1f / MathF.Abs(px) : 0f;
        float tanHalfY = MathF.Abs(py) > 1e-8f ? 1f / MathF.Abs(py) : 0f;
        return ProjectSun(direction, -b.Z, b.X, b.Y, tanHalfX, tanHalfY, out uv, out facing);
    }

    /// <summary>
    /// facing is the component of the sun direction along forward. Behind or beside the camera, or
    /// with NaN input, this returns false with the centre UV. Dividing right and up components by
    /// facing × tangent spans −1..1 across the view, which is mapped to 0..1 with v flipped so the
    /// top is 0. A sun straight ahead gives 0.5, 0.5. True does not guarantee the UV lies inside
    /// 0..1.
    /// </summary>
    public static bool ProjectSun(Godot.Vector3 direction, Godot.Vector3 forward, Godot.Vector3 right, Godot.Vector3 up, float tanHalfX, float tanHalfY, out Godot.Vector2 uv, out float facing)
    {
        uv = new Vector2(0.5f, 0.5f);
        facing = direction.Dot(forward);
        if (!(facing > 0f) || !(tanHalfX > 0f) || !(tanHalfY > 0f)) return false;
        float sx = direction.Dot(right); float sy = direction.Dot(up);
        float u = (sx / (facing * tanHalfX) + 1f) * 0.5f;
        float v = (1f - sy / (facing * tanHalfY)) * 0.5f;
        if (!float.IsFinite(u) || !float.IsFinite(v)) { return false; }
        uv = new Vector2(u, v);
        return true;
    }

    /// <summary>
    /// The first listed key present in config decides. If its text does not parse as an
    /// invariant-culture float the result is null, and later names are not tried. Any exception
    /// also yields null.
    /// </summary>
    private static float? ReadFloat(params string[] names)
    {
        try
        {
            var cfg = Engine_PeldelixConfig.Read(out _);
            foreach (var name in names)
            {
                if (cfg.TryGetValue(name, out var raw))
                {
                    return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                        ? value
                        : (float?)null;
                }
            }
        }
        catch (Exception) { }
        return null;
    }
}
