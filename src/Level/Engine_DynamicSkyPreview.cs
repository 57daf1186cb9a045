/*
 * Drives a volumetric sky shader from a hand-set clock and weather preset, so the sky can be
 * checked without any game state. _Ready builds the shader material and wraps it in a fresh
 * Environment. It then finds a sibling sun or creates one, starts the weather driver and attaches
 * precipitation, plus thunder and surface interactions outside the editor. After that, _Process
 * ticks the driver and advances the clock while Animate is on, then refreshes sun lighting and
 * cloud shadows every frame. Inspector setters write straight into the material or driver, and
 * most of them do nothing until _Ready has built those. _ExitTree resets shared lighting and
 * surface state and restores a sun it borrowed.
 */
using Godot;
using Environment = Godot.Environment;

namespace Peldelix.Level;
/// <summary>
/// Spike harness: places the volumetric dynamic-sky shader behind an ordinary
/// world and exposes every artistic dial plus live time/weather control. It
/// carries no gameplay reference — this is pure rendering validation. The
/// theme is owned in code here.
/// </summary>
[Tool]
public partial class Engine_DynamicSkyPreview : WorldEnvironment
{
    /// <summary>
    /// Hours in the range 0 to 24, so 8.5 means half past eight. Each use divides it by 24 to get
    /// the day fraction that Engine_SkyFrame.Evaluate takes.
    /// </summary>
    float _timeOfDay = 8.5f;
    DynamicWeatherPreset _preset = DynamicWeatherPreset.PartlyCloudy;
    float _blendSeconds = 3f;
    float _exposure = 1f;
    float _dream = .6f;
    float _haze = .4f;
    bool _animate = true;
    float _cloudSpeed = 1f;
    bool _volumetricClouds = false;
    bool _cloudShadows;
    bool _lightingOverride;
    float _daylight = 1f;
    /// <summary>
    /// Null until Engine_DynamicCloudShadows.Sync assigns it through the ref parameter, and Sync
    /// alone manages it after that.
    /// </summary>
    Engine_DynamicCloudShadows? _cloudShadowCaster;
    DirectionalLight3D? _previewSun;
    /// <summary>
    /// True only when _Ready had to create its own sun. A sun found in the scene is borrowed, and
    /// _ExitTree puts its snapshot values back.
    /// </summary>
    bool _ownsPreviewSun;
    /// <summary>
    /// This field and the two below are snapshot in _Ready, after the sun has been found or
    /// created.
    /// </summary>
    float _originalSunEnergy;
    Color _originalSunColour;
    Transform3D _originalSunTransform;
    /// <summary>
    /// Zero leaves the clock frozen. A positive value is the real seconds one full 24-hour cycle
    /// takes.
    /// </summary>
    float _dayLengthSeconds;

    ShaderMaterial? _material;
    Engine_DynamicSkyDriver? _driver;
    Engine_DynamicPrecipitation? _precipitation;
    Engine_DynamicThunder? _thunder;
    Engine_DynamicSurfaceInteractions? _interactions;
    /// <summary>
    /// Passed to the driver every animated frame, together with the clock and the day count.
    /// </summary>
    readonly Engine_DynamicNightSky _nights = new(null);
    /// <summary>
    /// Counts how many times the clock has wrapped past 24 hours.
    /// </summary>
    int _day;
    readonly SkyTheme _theme = new();
    DynamicPrecipitationLook _look = DynamicPrecipitationLook.Default;

    [Export] public DynamicAuroraMode Aurora { get; set; }
    [Export] public bool SurfaceWeather { get; set; }
    [Export(PropertyHint.Range, "0,24,0.05,suffix:h")]
    public float TimeOfDay { get => _timeOfDay; set { _timeOfDay = value; PushFrame(); } }
    [Export] public DynamicWeatherPreset Weather
    {
        get => _preset;
        // The Theme preset reaches the driver as PartlyCloudy, while _preset keeps Theme. Before
        // _Ready the driver is null, so only the stored value counts, and _Ready applies it with a
        // near-instant blend.
        set { _preset = value; _driver?.SetWeather(value == DynamicWeatherPreset.Theme ? DynamicWeatherPreset.PartlyCloudy : value, _blendSeconds); }
    }
    [Export]
    public bool VolumetricClouds
    {
        get => _volumetricClouds;
        // Before _Ready only the field is set, and _Ready applies it to the new material.
        set { _volumetricClouds = value; if (_material != null) Engine_DynamicSky.ApplyCloudChoice(_material, value); }
    }
    [Export]
    public bool CloudShadows
    {
        get => _cloudShadows;
        set { _cloudShadows = value; SyncCloudShadows(); }
    }
    [Export]
    public bool LightingOverride
    {
        get => _lightingOverride;
        // Lighting and shadows both refresh, because the shadow caster is enabled only when this
        // flag and CloudShadows are both true.
        set { _lightingOverride = value; UpdateWeatherLighting(); SyncCloudShadows(); }
    }
    /// <summary>
    /// Read only by the Weather setter, so a new value affects only later preset changes.
    /// </summary>
    [Export(PropertyHint.Range, "0,60,0.5,suffix:s")] public float BlendSeconds { get => _blendSeconds; set => _blendSeconds = value; }
    [Export(PropertyHint.Range, "0,4,0.01")]
    public float Exposure
    {
        get => _exposure;
        set { _exposure = value; _material?.SetShaderParameter("exposure", value); }
    }
    [Export(PropertyHint.Range, "0,1,0.01")]
    public float Dream
    {
        get => _dream;
        set { _dream = value; _material?.SetShaderParameter("dream", value); }
    }
    [Export(PropertyHint.Range, "0,1,0.01")]
    public float Haze
    {
        get => _haze;
        set { _haze = value; _material?.SetShaderParameter("haze", value); }
    }
    [Export(PropertyHint.Range, "0,10,0.1")]
    public float CloudSpeed
    {
        get => _cloudSpeed;
        // Stored clamped, so typing 12 keeps 10, and the clamped value is the one sent to the
        // shader.
        set { _cloudSpeed = System.Math.Clamp(value, 0f, 10f); _material?.SetShaderParameter("cloud_motion_multiplier", _cloudSpeed); }
    }
    [Export] public bool Animate { get => _animate; set => _animate = value; }

    /// <summary>
    /// Each precipitation setter edits _look and then hands it to the renderer here. Values set
    /// before _Ready are kept in _look and pushed when _Ready calls this.
    /// </summary>
    void PushLook() { if (_precipitation != null) _precipitation.Look = _look; }

    /// <summary>Exposes the precipitation renderer's look as inspector controls.</summary>
    [ExportGroup("Precipitation")]
    [Export(PropertyHint.Range, "0,1,0.01")] public float RainOpacity { get => _look.RainOpacity; set { _look.RainOpacity = value; PushLook(); } }
    [Export(PropertyHint.Range, "0.001,0.05,0.001")] public float RainWidth { get => _look.RainWidth; set { _look.RainWidth = value; PushLook(); } }
    [Export(PropertyHint.Range, "0.02,2,0.01")] public float RainLength { get => _look.RainLength; set { _look.RainLength = value; PushLook(); } }
    [Export(PropertyHint.Range, "1,40,0.5")] public float RainSpeed { get => _look.RainSpeed; set { _look.RainSpeed = value; PushLook(); } }
    [Export(PropertyHint.Range, "0,1,0.01")] public float RainDensity { get => _look.RainDensity; set { _look.RainDensity = value; PushLook(); } }
    [Export(PropertyHint.Range, "0,1,0.01")] public float SnowOpacity { get => _look.SnowOpacity; set { _look.SnowOpacity = value; PushLook(); } }
    [Export(PropertyHint.Range, "0.005,0.1,0.001")] public float SnowSize { get => _look.SnowSize; set { _look.SnowSize = value; PushLook(); } }
    [Export(PropertyHint.Range, "0.1,5,0.05")] public float SnowSpeed { get => _look.SnowSpeed; set { _look.SnowSpeed = value; PushLook(); } }
    [Export(PropertyHint.Range, "0,1,0.01")] public float SnowDensity { get => _look.SnowDensity; set { _look.SnowDensity = value; PushLook(); } }
    [Export(PropertyHint.Range, "0,1,0.01")] public float SnowSway { get => _look.SnowSway; set { _look.SnowSway = value; PushLook(); } }

    [ExportGroup("")]
    [Export(PropertyHint.Range, "0,600,1,suffix:s")] public float DayLengthSeconds { get => _dayLengthSeconds; set => _dayLengthSeconds = value; }

    public override void _Ready()
    {
        // If no material can be built, _Ready stops here with no environment, sun or driver.
        // _Process then returns early every frame.
        _material = Engine_DynamicSky.BuildMaterial(false);
        if (_material == null) return;
        Engine_DynamicSky.ApplyCloudChoice(_material, _volumetricClouds);
        _material.SetShaderParameter("exposure", _exposure);
        _material.SetShaderParameter("dream", _dream);
        _material.SetShaderParameter("haze", _haze);
        _material.SetShaderParameter("cloud_motion_multiplier", _cloudSpeed);

        // Background straight from the sky material; ambient from a flat
        // colour, reflected light disabled.
        Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = new Sky { SkyMaterial = _material, RadianceSize = Sky.RadianceSizeEnum.Size32 },
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(.5f, .5f, .55f),
            ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
            TonemapMode = Godot.Environment.ToneMapper.Filmic
        };

        // A sibling named Sun is reused; the null check also covers a node that has no parent.
        _previewSun = GetParent()?.GetNodeOrNull<DirectionalLight3D>("Sun");
        _ownsPreviewSun = _previewSun == null;
        if (_previewSun == null)
        {
            _previewSun = new DirectionalLight3D
            {
                Name = "DynamicSkySun",
                ShadowEnabled = true,
                DirectionalShadowMaxDistance = 600f,
                DirectionalShadowBlendSplits = true,
                SkyMode = DirectionalLight3D.SkyModeEnum.LightOnly
            };
            AddChild(_previewSun);
            // Top level makes the light ignore this node's transform, so only PushFrame's rotation
            // orients it.
            _previewSun.TopLevel = true;
        }
        _originalSunEnergy = _previewSun.LightEnergy;
        _originalSunColour = _previewSun.LightColor;
        _originalSunTransform = _previewSun.Transform;

        _driver = new Engine_DynamicSkyDriver();
        // Thunder and ground interactions exist only at runtime. In the editor both stay null, and
        // every call on them is skipped by the null-conditional operators.
        if (!Engine.IsEditorHint())
        {
            _thunder = new Engine_DynamicThunder { Name = "DynamicThunder" };
            AddChild(_thunder);
            _thunder.Bind(_driver);
            var ground = new Engine_LandscapeGround();
            // A 2 by 2 grid with 400 spacing from -200 covers X and Z from -200 to 200. The four
            // heights in the new array all stay zero, giving a flat ground.
            ground.Add(new GhfHeights
            {
                Width = 2,   // a single flat patch centred on the origin
                Height = 2,
                OriginX = -200f,
                OriginZ = -200f,
                Spacing = 400f,
                Values = new float[4]
            });
            _interactions = new Engine_DynamicSurfaceInteractions { Name = "DynamicSurfaceInteractions", Ground = ground };
            AddChild(_interactions);
        }
        DynamicWeatherPreset startPreset = _preset == DynamicWeatherPreset.Theme
            ? DynamicWeatherPreset.PartlyCloudy : _preset;
        // A 0.01 s blend lands on the preset almost at once. ApplyWeather also writes that state
        // into the material directly, so the first frame already matches.
        _driver.SetWeather(startPreset, 0.01f);
        Engine_DynamicSky.ApplyWeather(_material, DynamicWeatherState.Of(startPreset));
        // The same wind vector goes to the material and to the driver, so both start from one
        // direction.
        Engine_DynamicSky.ApplyWind(_material, new Vector2(1f, .25f));
        _driver.SetWind(new Vector2(1f, .25f));

        // A child named DynamicPrecipitation is reused if it exists. Otherwise one is built, and
        // if Build returns null, precipitation stays off.
        _precipitation = GetNodeOrNull<Engine_DynamicPrecipitation>("DynamicPrecipitation");
        if (_precipitation == null)
        {
            var built = Engine_DynamicPrecipitation.Build();
            if (built != null)
            {
                _precipitation = built;
                AddChild(_precipitation);
            }
        }
        PushLook();

        PushFrame();
    }

    public override void _Process(double delta)
    {
        // Runs every frame while SurfaceWeather is off, even before the material check below.
        if (!SurfaceWeather) _interactions?.Disable();
        if (_material == null || _driver == null) return;

        // Time advances whenever the preview is alive; the live slider also
        // pushes frame changes through the setter. `Animate` gates the clock.
        if (_animate)
        {
            // The night field follows the same clock and weather the sky derives,
            // so its aurora fades with the storm it is being eclipsed by.
            _driver.SetNightClock(_timeOfDay, _day, Aurora, _nights);
            _thunder?.Advance((float)delta, 1f, 1f);
            _driver.Tick((float)delta, _material, _precipitation, Environment, VolumetricClouds, SurfaceWeather);
            // Uses the world origin when the viewport has no active camera.
            _interactions?.Advance((float)delta, null, GetViewport().GetCamera3D()?.GlobalPosition ?? Vector3.Zero,
                _driver.Weather, _driver.SurfaceState, SurfaceWeather, _daylight);
        }
        // Example with a 240 s day and delta 0.5: t gains 0.5 * 24 / 240 = 0.05 h. From 23.98 that
        // gives 24.03, so _day goes up by 1 and the time wraps to 0.03. A single huge delta can
        // add several days at once.
        if (_dayLengthSeconds > 0f && _animate)
        {
            float t = _timeOfDay + (float)delta * 24f / _dayLengthSeconds;
            _day += (int)(t / 24f);
            _timeOfDay = t % 24f;
            PushFrame();
        }
        // These two run every frame, whether Animate is on or not.
        UpdateWeatherLighting();
        SyncCloudShadows();
    }

    void UpdateWeatherLighting()
    {
        if (_previewSun == null || _driver == null) return;
        // The frame is evaluated again from the current clock, so the driver's latest weather is
        // applied to the present sun position.
        SkyFrame sky = Engine_SkyFrame.Evaluate(_theme, _timeOfDay / 24f);
        Engine_DynamicSkyLighting.ConfigureSun(sky, _driver.Weather, _lightingOverride, _cloudShadows);
        // Without the override, the borrowed or created sun keeps its original energy scaled by
        // the _daylight value from the last PushFrame.
        _previewSun.LightEnergy = _lightingOverride ? Engine_DynamicSkyLighting.SunEnergy : _originalSunEnergy * _daylight;
        _previewSun.LightColor = _lightingOverride
            ? new Color(Engine_DynamicSkyLighting.SunColour.X, Engine_DynamicSkyLighting.SunColour.Y, Engine_DynamicSkyLighting.SunColour.Z)
            : _originalSunColour;
        // These are global shader parameters, so any shader that reads them sees this sun.
        // Radiance falls to zero whenever the lighting module does not override the sun.
        RenderingServer.GlobalShaderParameterSet("dynamic_sun_toward", Engine_DynamicSkyLighting.SunToward);
        RenderingServer.GlobalShaderParameterSet("dynamic_sun_radiance",
            Engine_DynamicSkyLighting.OverridesSun
                ? Engine_DynamicSkyLighting.SunColour * Engine_DynamicSkyLighting.SunEnergy
                : Vector3.Zero);
    }

    void SyncCloudShadows()
    {
        // Before SceneTree readiness, a Viewport lookup has no owning Window and
        // logs an avoidable null-instance error.
        if (_material == null || !IsInsideTree()) return;
        Camera3D? camera = GetViewport().GetCamera3D();
        // The caster is active only when both CloudShadows and LightingOverride are true. The
        // check on being inside the tree keeps the viewport lookup from running before that.
        Engine_DynamicCloudShadows.Sync(this, ref _cloudShadowCaster, _material,
            _cloudShadows && _lightingOverride, camera, _previewSun);
    }

    public override void _ExitTree()
    {
        Engine_DynamicSurfaceWeather.Reset();
        Engine_DynamicSkyLighting.Reset();
        // A sun this node created is its child and leaves the tree with it, so only a borrowed and
        // still valid sun is restored.
        if (!_ownsPreviewSun && _previewSun != null && GodotObject.IsInstanceValid(_previewSun))
        {
            _previewSun.LightEnergy = _originalSunEnergy;
            _previewSun.Transform = _originalSunTransform;
            _previewSun.LightColor = _originalSunColour;
        }
    }

    void PushFrame()
    {
        if (_material == null) return;
        SkyFrame frame = Engine_SkyFrame.Evaluate(_theme, _timeOfDay / 24f);
        Engine_DynamicSky.ApplyFrame(_material, frame, _theme);
        _daylight = Engine_DynamicSky.Daylight(frame);
        _driver?.SetDaylight(_daylight);
        if (_previewSun != null)
        {
            // LookingAt turns -Z toward -toward, which is the direction a directional light
            // shines, so the light travels from the sun down into the world.
            Vector3 toward = Engine_SkyFrame.ToGodot(frame.SunDirection).Normalized();
            // When the sun is nearly straight up or down, its direction is almost parallel to Up.
            // Forward is used as the up vector there so the basis stays well defined.
            var basis = Basis.LookingAt(-toward, Mathf.Abs(toward.Y) > .99f ? Vector3.Forward : Vector3.Up);
            // Godot rejects setting a global transform on a node that is not
            // in the scene tree. Fall back to the local transform in that case.
            if (_previewSun.IsInsideTree()) _previewSun.GlobalBasis = basis;
            else _previewSun.Basis = basis;
            // Re-applies energy and colour for the new sun position, then cloud shadows follow.
            UpdateWeatherLighting();
        }
        SyncCloudShadows();
    }
}
