using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Lighting;

namespace Peldelix.Level;

/// <summary>
/// The level's sky: the WorldEnvironment Engine_SkyEnvironment builds. It holds the sky theme and
/// the time of day, evaluates the sky frame and the lighting frame at that time, and keeps the
/// dome material and the sun in step when the time or the painted day sets move. While the game
/// runs it follows the game's own clock. The node in the tree is Current, the station entities
/// and props light themselves from.
/// </summary>
public partial class Engine_SkyEnvironmentNode : WorldEnvironment
{
    public static Engine_SkyEnvironmentNode? Current { get; private set; }

    /// <summary>The level's environment-theme chain the lighting is read from.</summary>
    public List<byte[]> LightingGdbs { get; } = new();

    public SkyTheme? Theme { get; private set; }

    /// <summary>The lighting frame at the current time of day, null until first evaluated.</summary>
    public LightingFrame? Lighting { get; private set; }

    public DirectionalLight3D? Sun { get; set; }

    public Engine_PaintedDaySets? Painted { get; set; }

    public Engine_LandscapeGround? InteractionGround { get; set; }

    private readonly SkyFrame _frame = new();
    private float _timeOfDay = 12f;
    // The dynamic dome material and the driver that advances its weather, when the sky is the dynamic one.
    private ShaderMaterial? _dynamicSky;
    private Engine_DynamicSkyDriver? _driver;
    // Footprints in settled snow and the roof cover, under the level root once the ground is handed in.
    private Engine_DynamicSurfaceInteractions? _interactions;
    // The host's coarse clock steps, smoothed between its updates.
    private SunClockInterpolator _sunClock;

    /// <summary>Hours, 0 to 24. Setting it re-evaluates the sky and the lighting.</summary>
    public float TimeOfDay
    {
        get => _timeOfDay;
        set
        {
            float hours = float.IsFinite(value) ? Mathf.PosMod(value, 24f) : 12f;
            if (hours == _timeOfDay && Lighting != null)
                return;
            _timeOfDay = hours;
            Reevaluate(true);
        }
    }

    /// <summary>Takes the theme and the day fraction the sky was built at, and the level's weather the dynamic sky follows.</summary>
    public void Initialise(SkyTheme sky, float dayFraction, string levelGdb, WeatherTheme weather)
    {
        Theme = sky;
        float t = float.IsFinite(dayFraction) ? dayFraction - MathF.Floor(dayFraction) : 0.5f;
        _timeOfDay = t * 24f;
        Engine_SkyFrame.EvaluateInto(sky, t, _frame);
        if (Engine_DynamicSky.Enabled
            && Environment?.Sky?.SkyMaterial is ShaderMaterial { Shader.ResourcePath: Engine_DynamicSky.ShaderPath } dynamicSky)
        {
            _dynamicSky = dynamicSky;
            _driver = new Engine_DynamicSkyDriver();
            _driver.FollowTheme(weather);
            // The driver starts on the weather Prime gave the dome, not blending to it from its own start.
            _driver.SetWeather(Engine_DynamicWeatherChoice.StateOf(Engine_DynamicWeatherChoice.Token, weather), 0f);
            _driver.SetDaylight(Engine_DynamicSky.Daylight(_frame));
        }
    }

    public override void _EnterTree() => Current = this;

    public override void _ExitTree()
    {
        if (Current == this)
            Current = null;
    }

    public override void _Process(double delta)
    {
        Camera3D? view = GetViewport()?.GetCamera3D();
        // A relight queued by a lighting config change advances 2 ms a frame.
        Engine_LevelBakedLighting.PumpRefresh(2);
        // SDFGI is Engine_GiRefresh's to switch on, around streamed geometry, once a frame.
        Engine_GiRefresh.Tick(Environment, view, delta);
        Engine_WaterMaterial.AdvancePhases(GetParent()?.GetNodeOrNull<Node3D>(Engine_LevelScene.WaterNodePath), (float)delta);
        // The game's clock, smoothed between its coarse steps, moves the sky; without a running
        // game (the level viewer) the time stays where it was set.
        if (HostBridge.TimeOfDay() is { } clock && float.IsFinite(clock.Fraction))
        {
            // Under the dynamic sky the time-of-day switch may hold the shown hour fixed.
            float fraction = _sunClock.Step(clock.Fraction, clock.Frozen, (float)delta);
            float hours = Mathf.PosMod(Engine_DynamicNightSky.ResolveTime(fraction, Engine_DynamicSky.Enabled,
                Engine_Switches.String(Engine_DynamicNightSky.TimeKey, "auto")), 1f) * 24f;
            TimeOfDay = hours;
            // The aurora's night roll is per game day, shown as the aurora switch says.
            _driver?.SetNightClock(_timeOfDay, clock.DayCount,
                Engine_DynamicNightSky.ParseMode(Engine_Switches.String(Engine_DynamicNightSky.AuroraKey, "auto")));
        }
        // The level's weather rule rolls, drifts or takes the host's statement (and the weather
        // switch) once a frame; the driver retargets on it and advances the weather blend, cloud
        // drift, fog, precipitation and surface weather.
        if (_driver != null)
        {
            Engine_DynamicWeatherChoice.Tick((float)delta);
            _driver.Tick((float)delta, _dynamicSky!,
                GetParent()?.GetNodeOrNull<Engine_DynamicPrecipitation>(Engine_DynamicPrecipitation.NodeName), Environment);
            if (_interactions == null && InteractionGround != null && GetParent() is Node3D levelRoot)
                levelRoot.AddChild(_interactions = new Engine_DynamicSurfaceInteractions { Name = "DynamicSurfaceInteractions", Ground = InteractionGround });
            // The hero's feet and the camera are world positions, as Advance stamps and centres its maps.
            _interactions?.Advance((float)delta, GameEntities.Current?.TryHeroFeet(out DynamicActorFeet feet) == true ? feet : null,
                view?.GlobalPosition ?? Vector3.Zero, _driver.Weather, _driver.SurfaceState,
                Engine_DynamicSurfaceWeather.Enabled, Engine_DynamicSky.Daylight(_frame));
        }
        // The post effect and its sun sources read this snapshot of the tone map, the sky and the frame.
        Engine_PostFxParams.Publish(ToneMapNow(), Theme, _frame, view);
        if (Engine_PostFxParams.SunSourcesRequested) Engine_PostFxSunSources.Ensure(this);
        if (Painted is not { Any: true } painted)
            return;
        Vector3? hero = view is { } camera && GetParent() is Node3D region
            ? region.GlobalTransform.AffineInverse() * camera.GlobalPosition
            : null;
        if (painted.Tick(hero, (float)delta) != 0f)
            Reevaluate(false);
    }

    private ToneMapTheme? _toneMap;
    private float _toneMapHours = -1f;

    /// <summary>The tone-map theme at the current time of day, extracted again only when the time moves.</summary>
    private ToneMapTheme? ToneMapNow()
    {
        if (_toneMapHours != _timeOfDay && LightingGdbs.Count != 0)
        {
            _toneMapHours = _timeOfDay;
            _toneMap = Engine_ThemeTimeline.TryExtractToneMapBlended(LightingGdbs, _timeOfDay / 24f, out ToneMapTheme toneMap) ? toneMap : null;
        }
        return _toneMap;
    }

    /// <summary>
    /// Evaluates the sky frame and the lighting at the current time of day, folding in the painted
    /// layers by their weights, and applies them to the dome material and the sun. With force
    /// false nothing happens until the lighting has been evaluated once.
    /// </summary>
    public void Reevaluate(bool force)
    {
        if (Theme == null || (!force && Lighting == null))
            return;
        float t = _timeOfDay / 24f;
        Engine_SkyFrame.EvaluateInto(Theme, t, _frame);
        if (Environment?.Sky?.SkyMaterial is ShaderMaterial material)
            Engine_SkyEnvironment.ApplyFrame(material, _frame, Theme);
        // The dynamic dome also takes the frame's moon, sun intensity and sky colours, as Prime gave it at build.
        if (_driver != null)
        {
            Engine_DynamicSky.ApplyFrame(_dynamicSky!, _frame, Theme);
            _driver.SetDaylight(Engine_DynamicSky.Daylight(_frame));
        }

        if (LightingGdbs.Count == 0)
            return;
        if (GetParent()?.GetNodeOrNull<Node3D>("Clouds") is { } clouds
            && Engine_ThemeTimeline.TryExtractCloudsBlended(LightingGdbs, _frame.TimeOfDay, out CloudTheme cloudTheme))
            Engine_Clouds.Update(clouds, cloudTheme, _frame.MainLightDirection, _frame.MainLightColour);
        if (!Engine_ThemeTimeline.TryExtractLightingBlended(LightingGdbs, t, out LightingTheme lighting))
            return;
        if (Painted != null)
            foreach (var layer in Painted.Layers)
                if (layer.Weight > 0f
                    && Engine_ThemeTimeline.TryExtractLightingBlended(LightingGdbs, t, layer.Hash, out LightingTheme painted))
                    lighting = Engine_LightingTheme.FoldPainted(lighting, painted, layer.Weight);

        Lighting = Engine_LightingFrame.EvaluateInto(Theme, lighting, _frame, Lighting ?? new LightingFrame());
        Engine_LevelBakedLighting.PublishThemeLighting(Lighting);
        if (Sun != null && IsInstanceValid(Sun) && Sun.IsInsideTree())
        {
            Vector3 toSun = new(Lighting.SunDirection[0], Lighting.SunDirection[1], Lighting.SunDirection[2]);
            if (toSun.LengthSquared() > 1e-8f)
                Sun.Basis = Basis.LookingAt(-toSun.Normalized(), Mathf.Abs(toSun.Normalized().Y) > 0.999f ? Vector3.Forward : Vector3.Up);
            Sun.LightColor = new Color(Lighting.SunColour[0], Lighting.SunColour[1], Lighting.SunColour[2]);
            Sun.LightEnergy = Lighting.SunEnergy;
            Sun.ShadowEnabled = Lighting.SunShadow;
        }
    }
}
