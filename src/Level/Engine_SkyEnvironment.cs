/*
 * Builds a Godot WorldEnvironment for a level and keeps the atmosphere it implies published to
 * shaders. Build gathers GDB byte blobs into an ordered chain (the level's file, the shared themes
 * and globals files, then title-specific exports). It extracts sky and weather themes from that
 * chain and evaluates a SkyFrame at one hour. It then binds that frame onto a sky ShaderMaterial.
 * ComputeDome turns a frame into an AtmosphereState plus a 64x1 float in-scatter LUT texture,
 * which callers must get before calling ApplyDomeUniforms (per-material uniforms) or
 * ApplyAtmosphereGlobals (global shader parameters for world geometry). Static state, namely the
 * last published state and LUT, a per-material bound-LUT table, a per-thread byte buffer and the
 * last report text, lets repeated calls skip rebinds and duplicate logs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Models;
using Peldelix.Textures;
using Environment = System.Environment;

namespace Peldelix.Level;

/// <summary>
/// One sky for the whole level. It is built from the level's environment
/// theme chain and evaluated at one hour of the day.
/// </summary>
public static class Engine_SkyEnvironment
{
    public const string ShaderPath = "res://src/Engine/level/environment/sky.gdshader";
    public const string NodeName = "SkyEnvironment";

    /// <summary>
    /// Returns null when the chain is empty or the shader cannot be loaded. Both out themes are
    /// assigned fresh instances first, so callers always receive objects, even on a null return.
    /// </summary>
    public static Godot.WorldEnvironment? Build(
        LevelEntry level, Func<string, byte[]?> read, out SkyTheme sky, out WeatherTheme weather)
    {
        sky = new SkyTheme();
        weather = new WeatherTheme();

        // levelGdb receives the level file's path, which is later handed to the node.
        var chain = BuildGdbChain(level, read, out string levelGdb);
        if (chain.Count == 0)
        {
            return null;
        }

        // An explicit hour from the environment replaces the theme's own
        // time of day.
        float forcedHour = -1f;
        // The value is parsed with the invariant culture, so "6.5" reads the same on any locale. A
        // missing, unparsable or negative value leaves forcedHour at -1 and the theme's own hour
        // is used instead.
        string? hourText = Environment.GetEnvironmentVariable("PELDELIX_FORCE_TOD");
        if (hourText != null
            && float.TryParse(hourText, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedHour))
        {
            forcedHour = parsedHour;
        }

        if (forcedHour >= 0)
        {
            // With a forced hour the sky is taken straight from the blended timeline at that hour,
            // and TryExtractSky is not consulted first.
            Engine_ThemeTimeline.TryExtractSkyBlended(chain, forcedHour, out sky);
        }
        else
        {
            Engine_EnvironmentTheme.TryExtractSky(chain, out sky);
            // A negative SourceTimeOfDay means the theme carries no hour, so the plain extracted
            // sky is kept unblended.
            if (sky.SourceTimeOfDay >= 0)
            {
                Engine_ThemeTimeline.TryExtractSkyBlended(
                    chain, sky.SourceTimeOfDay, out sky);
            }
        }
        // Empty weather on failure, never a fallback.
        Engine_EnvironmentTheme.TryExtractWeather(chain, out weather);

        // The level is registered with the weather chooser whether or not the dynamic sky is
        // enabled.
        Engine_DynamicWeatherChoice.SetLevel(level);
        if (Engine_DynamicSky.Enabled)
        {
            Engine_DynamicSky.EnsureGlobals();
        }
        // The dynamic sky uses its own shader, and the globals it needs are ensured beforehand.
        string shaderPath = Engine_DynamicSky.Enabled ? "res://src/Engine/level/environment/dynamic/dynamic_sky.gdshader" : ShaderPath;
        Godot.Shader? shader = AndroidSkyGlobals.Load(shaderPath);
        if (shader == null)
        {
            Godot.GD.Print($"[sky] shader missing at {shaderPath}");
            return null;
        }

        // The frame hour is the theme's hour, or 0.5 when it has none. The same variable overrides
        // it afterwards, so PELDELIX_FORCE_TOD=18 makes both the blend and the evaluated frame use
        // 18.
        float buildHour = sky.SourceTimeOfDay >= 0 ? sky.SourceTimeOfDay : 0.5f;
        string? todText = Environment.GetEnvironmentVariable("PELDELIX_FORCE_TOD");
        if (todText != null
            && float.TryParse(todText, NumberStyles.Float, CultureInfo.InvariantCulture, out float todHour))
        {
            buildHour = todHour;
        }
        SkyFrame frame = Engine_SkyFrame.Evaluate(sky, buildHour);
        var material = new Godot.ShaderMaterial { Shader = shader };
        // Base uniforms are applied before Prime, so the dynamic sky starts from a fully bound
        // material.
        ApplyFrame(material, frame, sky);
        if (Engine_DynamicSky.Enabled)
        {
            Engine_DynamicSky.Prime(material, frame, sky, weather);
        }

        // With classic materials the background is plain black colour. The sky is still attached,
        // so ambient light continues to come from the sky shader.
        var environment = new Godot.Environment
        {
            BackgroundMode = Engine_ClassicMaterial.Active
                ? Godot.Environment.BGMode.Color
                : Godot.Environment.BGMode.Sky,
            BackgroundColor = Godot.Colors.Black,
            Sky = new Godot.Sky { SkyMaterial = material },
            // Sky mode: the ambient source is the sky shader itself.
            AmbientLightSource = Godot.Environment.AmbientSource.Sky,
        };

        // Logs the evaluated hour, the sun direction and two of the frame's sky parameters for the
        // built level.
        Godot.GD.Print($"[sky] {level}: tod={frame.TimeOfDay:0.##} " +
            $"sun=({frame.SunDirection[0]:0.00},{frame.SunDirection[1]:0.00},{frame.SunDirection[2]:0.00}) " +
            $"ray={frame.SkyParams[2]:0.00} mie={frame.SkyParams[3]:0.00}");
        var node = new Engine_SkyEnvironmentNode
        {
            Name = NodeName,
            Environment = environment,
        };
        // Hands the node the theme, hour, level GDB path and weather this environment was built
        // from.
        node.Initialise(sky, buildHour, levelGdb, weather);
        return node;
    }

    /// <summary>
    /// Copies one evaluated frame onto the material: uniforms for the
    /// shader, and the computed atmosphere for world geometry through
    /// globals.
    /// </summary>
    public static void ApplyFrame(Godot.ShaderMaterial material, SkyFrame frame, SkyTheme theme)
    {
        (AtmosphereState state, Godot.ImageTexture lut) = ComputeDome(frame, theme);
        // Both steps receive the same LUT instance, so the reference checks in each step see one
        // texture.
        ApplyDomeUniforms(material, frame, state, lut);
        ApplyAtmosphereGlobals(frame, theme, state, lut);
    }

    /// <summary>
    /// The dome's half of the work: the atmosphere state plus its in-scatter LUT.
    ///
    /// Returns the ImageTexture ready to bind as in_scatter_lut on a
    /// sky material. The LUT is a 64x1 RGBA float image.
    /// </summary>
    public static (AtmosphereState State, Godot.ImageTexture Lut) ComputeDome(
        SkyFrame frame, SkyTheme theme)
        => ComputeDome(frame, theme, null);

    /// <summary>
    /// Reuses <paramref name="reuse"/> as the LUT when it can take the new image
    /// in place; otherwise allocates afresh.
    /// </summary>
    public static (AtmosphereState State, Godot.ImageTexture Lut) ComputeDome(
        SkyFrame frame, SkyTheme theme, Godot.ImageTexture? reuse)
    {
        // The atmosphere inputs are derived from the frame and theme, then computed into the state
        // used for both the dome and the globals.
        AtmosphereState state = Engine_SkyAtmosphere.Compute(
            Engine_SkyAtmosphere.FromFrameScratch(frame, theme));

        float[] row = Engine_SkyAtmosphere.BuildInScatterLut(state);
        // The 64x1 Rgbaf image needs 64*4 floats, which is 1024 bytes. The cached buffer is reused
        // while its length matches the row, and is reallocated otherwise. It is thread-static, so
        // concurrent builders never share it.
        byte[] lutBytes = _lutBytes is { Length: int len } && len == row.Length * sizeof(float)
            ? _lutBytes
            : _lutBytes = new byte[row.Length * sizeof(float)];
        // Copies the float bits raw into the byte buffer, which is the layout Image.CreateFromData
        // expects for a float format.
        Buffer.BlockCopy(row, 0, lutBytes, 0, lutBytes.Length);
        var lutImage = Godot.Image.CreateFromData(
            64, 1, false, Godot.Image.Format.Rgbaf, lutBytes);
        // In the in-place path the texture object stays the same, so later ReferenceEquals checks
        // treat it as already bound and skip rebinding. The transient image is retired once it has
        // been uploaded.
        if (reuse != null && Engine_TextureUpload.CanUpdateInPlace(reuse, lutImage))
        {
            Engine_TextureUpload.SetImage(reuse, lutImage, false, false);
            Engine_TextureUpload.RetireTransientImage(lutImage);
            return (state, reuse);
        }
        return (state, Engine_TextureUpload.CreateTexture(lutImage, false));
    }

    /// <summary>
    /// Records, per material, which LUT texture was last bound. Weak keys mean the table does not
    /// keep discarded materials alive.
    /// </summary>
    static readonly ConditionalWeakTable<Godot.ShaderMaterial, Godot.ImageTexture> BoundDomeLuts = new();

    /// <summary>
    /// Binds the dome's scattering uniforms on one sky material. The LUT is
    /// rebound only when it changes.
    /// </summary>
    public static void ApplyDomeUniforms(
        Godot.ShaderMaterial material, SkyFrame frame, AtmosphereState state, Godot.ImageTexture lut)
    {
        // Rebinds when the material has no record yet or when the texture is a different object.
        // Contents updated in place do not trigger a rebind.
        if (!BoundDomeLuts.TryGetValue(material, out Godot.ImageTexture? current) || !ReferenceEquals(current, lut))
        {
            material.SetShaderParameter(Param_in_scatter_lut, lut);
            BoundDomeLuts.AddOrUpdate(material, lut);
        }
        // When the global table takes the dome's inputs, the per-material
        // binds below are skipped.
        if (AndroidSkyGlobals.Publish(material, state.BetaRayleigh, state.BetaMie))
        {
            return;
        }
        // Reached only when the global table declines the material. The LUT above is bound either
        // way, and here the betas, the sun converted to dome space and a fixed horizon distance of
        // 1900 are set directly.
        material.SetShaderParameter(BetaRayleighName,
            new Godot.Vector3(state.BetaRayleigh[0], state.BetaRayleigh[1], state.BetaRayleigh[2]));
        material.SetShaderParameter(BetaMieName,
            new Godot.Vector3(state.BetaMie[0], state.BetaMie[1], state.BetaMie[2]));
        material.SetShaderParameter(SunEngineName, Engine_SkyFrame.ToDome(frame.SunDirection));
        material.SetShaderParameter(HorizonDistanceName, 1900f);
    }

    /// <summary>
    /// Publishes the atmosphere as global shader parameters and reports it.
    /// </summary>
    public static void ApplyAtmosphereGlobals(
        SkyFrame frame, SkyTheme theme,
        AtmosphereState state, Godot.ImageTexture? lut)
        => ApplyAtmosphereGlobals(frame, theme, state, lut, report: true);

    /// <summary>
    /// The fog optical depth at the far range of the last published atmosphere.
    /// Zero when none was published or fog is off.
    /// </summary>
    public static float FogOpticalDepthScale
    {
        // Returns zero when nothing has been published yet, or when the last published state has
        // HasFog false.
        get
        {
            AtmosphereState? state = _lastAtmosphereState;
            return state is { HasFog: true } ? state.FogOpticalDepthAtFar : 0f;
        }
    }

    // The atmosphere state last published to the global shader parameters.
    public static AtmosphereState? LastAtmosphereState
        => _lastAtmosphereState;

    public static void ApplyAtmosphereGlobals(
        SkyFrame frame, SkyTheme theme,
        AtmosphereState state, Godot.ImageTexture? lut, bool report)
    {
        // Stored before any global is written, so LastAtmosphereState and FogOpticalDepthScale
        // reflect this call.
        _lastAtmosphereState = state;
        // The near-fog gate is closed while the globals below are updated.
        Godot.RenderingServer.GlobalShaderParameterSet(
            "atmos_near_ready", false);
        // Total extinction per channel is Rayleigh plus Mie; for example, 0.005 + 0.002 gives
        // 0.007.
        Godot.Vector3 beta = new(
            state.BetaRayleigh[0] + state.BetaMie[0],
            state.BetaRayleigh[1] + state.BetaMie[1],
            state.BetaRayleigh[2] + state.BetaMie[2]);
        // Packs the depth at far range, the reciprocal far range and the exponent as x, y and z.
        // The same vector feeds the knots, the curve global and lean shading.
        Godot.Vector3 curve = new(
            state.FogOpticalDepthAtFar,
            state.FogRecipFarRange,
            state.FogExponent);
        // x is the fog start, y a fixed maximum range of 2000, z the third scattering value, and w
        // is unused at zero.
        Godot.Vector4 misc = new(state.ScatteringMisc[0], 2000f,
            state.ScatteringMisc[2], 0f);
        bool fogOn = state.HasFog;
        // The knots are built from exactly the values published below, so near fog agrees with the
        // main fog globals.
        NearFogSnapshot nearFogKnots = Engine_NearFogKnots.Create(
            fogOn, beta.X, beta.Y, beta.Z, curve.X, curve.Y, curve.Z, misc.Y);
        // The LUT global is rebound only when the texture changes.
        if (!ReferenceEquals(lut, _publishedLut))
        {
            Godot.RenderingServer.GlobalShaderParameterSet(AtmosInscatterName, lut);
            _publishedLut = lut;
        }
        // This is the same Rayleigh-plus-Mie sum as beta, written as its own vector.
        Godot.RenderingServer.GlobalShaderParameterSet(AtmosBetaName, new Godot.Vector3(
            state.BetaRayleigh[0] + state.BetaMie[0],
            state.BetaRayleigh[1] + state.BetaMie[1],
            state.BetaRayleigh[2] + state.BetaMie[2]));
        Godot.RenderingServer.GlobalShaderParameterSet(
            AtmosSunName, Engine_SkyFrame.ToDome(frame.SunDirection));
        Godot.RenderingServer.GlobalShaderParameterSet(AtmosCloseFogName, new Godot.Vector3(
            state.FogCloseColour[0], state.FogCloseColour[1], state.FogCloseColour[2]));
        // This has the same layout as misc.
        Godot.RenderingServer.GlobalShaderParameterSet(AtmosRangeName, new Godot.Vector4(
            state.ScatteringMisc[0], 2000f, state.ScatteringMisc[2], 0f));
        Godot.RenderingServer.GlobalShaderParameterSet(AtmosCurveName, curve);
        // Both factors are fixed at one.
        Godot.RenderingServer.GlobalShaderParameterSet(
            AtmosFactorsName, new Godot.Vector2(1f, 1f));
        Godot.RenderingServer.GlobalShaderParameterSet(AtmosFogOnName, fogOn);
        // The knots are written through two callbacks: one turns colours into Vector3 globals and
        // the other sets boolean globals.
        Engine_NearFogKnots.Publish(
            nearFogKnots,
            (name, rgb) => Godot.RenderingServer.GlobalShaderParameterSet(
                name, new Godot.Vector3(rgb.Red, rgb.Green, rgb.Blue)),
            (name, ready) => Godot.RenderingServer.GlobalShaderParameterSet(name, ready));
        // Mirrors the same fog inputs into the lean shading path.
        Peldelix.AndroidRuntime.AndroidLeanShading.Atmosphere(fogOn, beta, curve, misc, nearFogKnots);
        if (report)
        {
            ReportAtmosphere(state);
        }
    }

    /// <summary>
    /// Holds the last printed report; an identical new report is not printed again.
    /// </summary>
    static string _lastAtmosphereReport = string.Empty;

    /// <summary>
    /// Prints nothing when fog is off. For each sample distance it estimates the share of light
    /// scattered away, using the green extinction only.
    /// </summary>
    static void ReportAtmosphere(AtmosphereState state)
    {
        if (!state.HasFog)
        {
            return;
        }
        float bR = state.BetaRayleigh[0] + state.BetaMie[0];
        float bG = state.BetaRayleigh[1] + state.BetaMie[1];
        float bB = state.BetaRayleigh[2] + state.BetaMie[2];
        var sb = new StringBuilder();
        foreach (float distance in new[] { 25f, 50f, 100f, 200f, 400f, 800f })
        {
            // Distances at or before the fog start report 0%.
            float geometric = distance - state.ScatteringMisc[0];
            if (geometric <= 0f)
            {
                sb.Append($" {distance:0}=0%");
                continue;
            }
            // Trace: with start 20, distance 100 and range 1000 (reciprocal 0.001), geometric is
            // 80 and distZ is 0.08. Tau is then depth*0.08^k, and the fraction is 1-exp(-bG*tau).
            // Distances are clamped to 2000 first.
            float distZ = MathF.Min(geometric, 2000f) * state.FogRecipFarRange;
            float tau = state.FogOpticalDepthAtFar * MathF.Pow(distZ, state.FogExponent);
            float transmission = MathF.Exp(-bG * tau);
            float fraction = 1f * (1f - transmission);
            sb.Append($" {distance:0}={fraction * 100f:0}%");
        }
        // This is the blue-to-red extinction ratio, and it prints n/a when red is zero rather than
        // dividing by it.
        string bluish = bR > 0f ? $"b/r={bB / bR:0.00}" : "b/r=n/a";
        string split = $"rayleigh=({state.BetaRayleigh[0]:0.00000},{state.BetaRayleigh[1]:0.00000},{state.BetaRayleigh[2]:0.00000}) " +
            $"mie=({state.BetaMie[0]:0.00000},{state.BetaMie[1]:0.00000},{state.BetaMie[2]:0.00000})";
        // Range and closemax are printed as reciprocals of the stored values, and as zero when the
        // stored value is not positive.
        string report = $"[fog] published: start={state.ScatteringMisc[0]:0.#} " +
            $"depth={state.FogOpticalDepthAtFar:0.##} " +
            $"range={(state.FogRecipFarRange > 0f ? 1f / state.FogRecipFarRange : 0f):0.#} " +
            $"k={state.FogExponent:0.###} " +
            $"beta=({bR:0.00000},{bG:0.00000},{bB:0.00000}) " +
            $"closemax={(state.ScatteringMisc[2] > 0f ? 1f / state.ScatteringMisc[2] : 0f):0.#} " +
            $"Fx={1f:0.##} {bluish} |{sb}\n" + $"[fog] beta split: {split}";
        // Per-frame calls with an unchanged atmosphere produce identical text and print nothing.
        if (report == _lastAtmosphereReport)
        {
            return;
        }
        _lastAtmosphereReport = report;
        Godot.GD.Print(report);
    }

    /// <summary>
    /// These names must match global shader parameters declared in the project, since
    /// RenderingServer sets globals by name.
    /// </summary>
    static readonly Godot.StringName AtmosInscatterName = "atmos_inscatter";
    static readonly Godot.StringName AtmosBetaName = "atmos_beta";
    static readonly Godot.StringName AtmosSunName = "atmos_sun";
    static readonly Godot.StringName AtmosCloseFogName = "atmos_close_fog";
    static readonly Godot.StringName AtmosRangeName = "atmos_range";
    static readonly Godot.StringName AtmosCurveName = "atmos_curve";
    static readonly Godot.StringName AtmosFactorsName = "atmos_factors";
    static readonly Godot.StringName AtmosFogOnName = "atmos_fog_on";

    /// <summary>
    /// Binds the dome uniforms on a water material, plus the direction toward
    /// the sun and a sun tint that warms as the sun sinks.
    /// </summary>
    public static void ApplyWaterFrame(
        Godot.ShaderMaterial material, SkyFrame frame, AtmosphereState state, Godot.ImageTexture lut)
    {
        // A water material gets the same dome uniforms first, then its water-specific ones.
        ApplyDomeUniforms(material, frame, state, lut);
        material.SetShaderParameter(HasDomeName, true);
        Godot.Vector3 toLight = Engine_SkyFrame.ToGodot(frame.SunDirection);
        // The direction is normalised only when its length is meaningful; a zero vector stays
        // zero.
        if (toLight.LengthSquared() > 1e-8f)
        {
            toLight = toLight.Normalized();
        }
        // Elevation reaches one once the sun's Y is 1/3 or more. At Y=0.1 elevation is 0.3, giving
        // w_sun (1, 0.676, 0.48, 0.1). At or below the horizon the tint is (1, 0.55, 0.30).
        float elevation = Math.Clamp(toLight.Y * 3f, 0f, 1f);
        material.SetShaderParameter(WLightName,
            new Godot.Vector4(toLight.X, toLight.Y, toLight.Z, 0f));
        material.SetShaderParameter(WSunName, new Godot.Vector4(
            1f,
            0.55f + 0.42f * elevation,
            0.30f + 0.60f * elevation,
            toLight.Y));
    }

    static readonly Godot.StringName WLightName = "w_light";
    static readonly Godot.StringName WSunName = "w_sun";

    /// <summary>
    /// These are the uniform names used on sky and water materials.
    /// </summary>
    static readonly Godot.StringName Param_in_scatter_lut = "in_scatter_lut";
    static readonly Godot.StringName BetaRayleighName = "beta_rayleigh";
    static readonly Godot.StringName BetaMieName = "beta_mie";
    static readonly Godot.StringName SunEngineName = "sun_engine";
    static readonly Godot.StringName HorizonDistanceName = "horizon_distance";
    static readonly Godot.StringName HasDomeName = "has_dome";

    /// <summary>
    /// The GDB files themes are read from: the level's own file first, then
    /// the shared themes and globals files. Empty when none of them can be read.
    /// </summary>
    public static List<byte[]> BuildGdbChain(LevelEntry level, Func<string, byte[]?> read)
    {
        // Discards the level file path.
        return BuildGdbChain(level, read, out _);
    }

    public static List<byte[]> BuildGdbChain(
        LevelEntry level, Func<string, byte[]?> read, out string levelGdbPath)
    {
        // Uses the currently active title.
        return BuildGdbChain(level, read, out levelGdbPath, Engine_Title.Active);
    }

    /// <summary>
    /// The title-scoped chain. Only Fable 3 appends the level's own theme
    /// exports.
    /// </summary>
    public static List<byte[]> BuildGdbChain(
        LevelEntry level, Func<string, byte[]?> read, out string levelGdbPath, Engine_Title title)
    {
        // Chain order is the level file, the shared themes, the globals, and then any title theme
        // exports.
        var chain = new List<byte[]>();
        byte[]? levelGdb = Engine_LevelGdb.TryRead(level, read, out levelGdbPath);
        if (levelGdb != null)
        {
            chain.Add(levelGdb);
        }
        AppendSharedGdbs(chain, read);
        AppendTitleThemes(chain, levelGdb, read, title);
        return chain;
    }

    public static List<byte[]> BuildGdbChain(string levelGdbPath, Func<string, byte[]?> read)
    {
        return BuildGdbChain(levelGdbPath, read, Peldelix.Core.Engine_Title.Active);
    }

    public static List<byte[]> BuildGdbChain(string levelGdbPath, Func<string, byte[]?> read, Engine_Title title)
    {
        var chain = new List<byte[]>();
        // An empty path skips the read, but the shared files are still appended.
        byte[]? levelGdb = levelGdbPath.Length == 0 ? null : read(levelGdbPath);
        if (levelGdb != null)
        {
            chain.Add(levelGdb);
        }
        AppendSharedGdbs(chain, read);
        AppendTitleThemes(chain, levelGdb, read, title);
        return chain;
    }

    /// <summary>
    /// Fable 3 levels carry theme exports of their own; they are appended
    /// after the shared files.
    /// </summary>
    static void AppendTitleThemes(List<byte[]> chain, byte[]? levelGdb, Func<string, byte[]?> read, Engine_Title title)
    {
        // Titles are compared by identity, so only the one instance named here appends level theme
        // exports.
        if (ReferenceEquals(title, Engine_Title.Fable3))
        {
            // levelGdb may be null at this point and is passed on as is.
            Engine_EnvThemeFile.AppendLevelThemes(levelGdb, read, chain);
        }
    }

    static void AppendSharedGdbs(List<byte[]> chain, Func<string, byte[]?> read)
    {
        // Each shared file is tried at its plain path first, then under data/, and it is added at
        // most once.
        byte[]? themes = read(EnvironmentThemesPath)
                         ?? read("data/environmentthemes/environmentthemes.gdb");
        if (themes != null)
        {
            chain.Add(themes);
        }
        byte[]? globals = read(GlobalsPath)
                          ?? read("data/globals/globals.gdb");
        if (globals != null)
        {
            chain.Add(globals);
        }
    }

    public const string EnvironmentThemesPath = "environmentthemes/environmentthemes.gdb";
    public const string GlobalsPath = "globals/globals.gdb";

    /// <summary>
    /// Starts null on every thread and is allocated on first use by ComputeDome.
    /// </summary>
    [ThreadStatic]
    private static byte[]? _lutBytes;

    /// <summary>
    /// Written only by ApplyAtmosphereGlobals.
    /// </summary>
    private static AtmosphereState? _lastAtmosphereState;

    // The in-scatter LUT currently bound as the atmos_inscatter global.
    private static Godot.ImageTexture? _publishedLut;
}
