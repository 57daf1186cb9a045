using System;
using Godot;

using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>
/// Advances dynamic-sky state every frame: weather blending, wind-driven cloud
/// scroll, fog, precipitation, surface weather, aurora and lightning.
/// </summary>
public sealed class Engine_DynamicSkyDriver
{
	private readonly Engine_DynamicSurfaceState _surface =
		new Engine_DynamicSurfaceState();

	private readonly Engine_DynamicWeatherTransition _transition =
		new Engine_DynamicWeatherTransition(
			DynamicWeatherState.Of(DynamicWeatherPreset.PartlyCloudy));
	private readonly Random _random = new();
	public event Action<DynamicLightningStrike> LightningStruck;
	/// <summary>
	/// Keeps _time within [0, 100000) seconds so float precision stays usable. The clock sent to
	/// the shader jumps back to 0 roughly every 27.8 hours.
	/// </summary>
	private const float TimeRollover = 100000f;
	private DynamicWeatherState _now => _transition.Value;
	public DynamicWeatherState Weather => _now;
	/// <summary>Record of rain and snow on authored surfaces, advanced
	/// alongside the weather.</summary>
	public Engine_DynamicSurfaceState SurfaceState => _surface;

	/// <summary>The most recently created driver.</summary>
	public static Engine_DynamicSkyDriver Current { get; private set; }
	private int _switchGeneration = -1;
	private int _choiceGeneration = -1;
	/// <summary>
	/// The first lightning strike comes only after 4 seconds of storm time.
	/// </summary>
	private float _nextStrike = 4f;
	private Vector2 _windDir = new Vector2(1f, 0.25f);
	private Vector3 _strikeDir = new Vector3(0f, 0.3f, 1f);
	private bool _auroraWanted;
	private float _day = 1f;
	private bool _sceneDirty = true;
	// Cloud scroll accumulated from the wind.
	private double _cloudX, _cloudY;
	// Shelter scales the fog haze and the falling precipitation.
	private float _haze = 1f, _falling = 1f;
	private float _time;
	private float _lightning, _echoStrike, _echoStrength;
	// The last theme followed; while none is set, the weather switch drives
	// the forecast.
	private WeatherTheme _lastTheme;

	public Engine_DynamicSkyDriver()
	{
		_switchGeneration = Engine_Switches.Generation;
		// A Theme switch at construction leaves the PartlyCloudy start until a theme is
		// followed.
		if (Engine_DynamicSky.TryParsePreset(Engine_DynamicSky.WeatherSwitch,
				out DynamicWeatherPreset initialPreset)
			&& initialPreset != DynamicWeatherPreset.Theme)
			SetWeather(initialPreset, 0f);
		// The most recently constructed driver replaces any earlier one here.
		Current = this;
	}

	/// <summary>Blends the whole state to a new target over
	/// <paramref name="seconds"/>.</summary>
	public void SetWeather(in DynamicWeatherState target, float seconds)
	{
		_transition.Begin(target, seconds);
		_sceneDirty = true;
	}

	public void SetWeather(DynamicWeatherPreset preset, float seconds)
	{
		if (preset != DynamicWeatherPreset.Theme)
		{
			DynamicWeatherState explicitTarget =
				DynamicWeatherState.Of(preset);
			SetWeather(in explicitTarget, seconds);
			return;
		}
		// FollowTheme before any theme was followed does nothing, and the current blend continues.
		WeatherTheme lastTheme = _lastTheme;
		if (lastTheme is not null)
			FollowTheme(lastTheme);
	}

	public void FollowTheme(WeatherTheme theme)
	{
		_lastTheme = theme;
		_choiceGeneration = Engine_DynamicWeatherChoice.Generation;
		DynamicWeatherState target = Engine_DynamicWeatherChoice.StateOf(
			Engine_DynamicWeatherChoice.Token, theme);
		SetWeather(in target, Engine_DynamicSky.BlendSeconds);
	}

	public void SetWind(Vector2 direction)
	{
		// Zero, tiny or non-finite wind falls back to the default, normalised to about (0.970,
		// 0.243).
		_windDir = direction.IsFinite() && direction.LengthSquared() > 1e-6f
			? direction.Normalized()
			: new Vector2(1f, 0.25f).Normalized();
		_sceneDirty = true;
	}

	public void SetShelter(float haze, float falling)
	{
		if (haze != _haze || falling != _falling)
		{
			_haze = haze;
			_falling = falling;
			_sceneDirty = true;
		}
	}

	/// <summary>Caller-owned daylight strength.</summary>
	public void SetDaylight(float day)
	{
		// Changes of 0.01 or less are ignored, so a slow daylight ramp updates in steps.
		if (Mathf.Abs(day - _day) > 0.01f)
		{
			_day = day;
			_sceneDirty = true;
		}
	}

	/// <summary>Advances one frame. The caller supplies the single shared
	/// material; this never installs skies, rain nodes or overlays.</summary>
	public void Tick(float delta, ShaderMaterial material,
		Engine_DynamicPrecipitation precipitation,
		Godot.Environment environment,
		bool? volumetricClouds = null, bool? surfaceWeather = null)
	{
		// Negative or non-finite deltas count as 0, which freezes every clock this frame.
		delta = float.IsFinite(delta) ? Math.Max(delta, 0f) : 0f;
		_time = (_time + delta) % TimeRollover;
		int switchGeneration = Engine_Switches.Generation;
		if (switchGeneration != _switchGeneration)
		{
			_switchGeneration = switchGeneration;
			Engine_DynamicSky.ApplyCloudChoice(material, volumetricClouds);
			// Without a theme, a changed weather switch retargets the weather.
			if (_lastTheme is null
				&& Engine_DynamicSky.TryParsePreset(
					Engine_DynamicSky.WeatherSwitch,
					out DynamicWeatherPreset switchPreset)
				&& switchPreset != DynamicWeatherPreset.Theme)
				SetWeather(switchPreset, Engine_DynamicSky.BlendSeconds);
		}

		// Retarget only when a new weather choice was made for the theme.
		WeatherTheme theme = _lastTheme;
		if (theme is not null
			&& Engine_DynamicWeatherChoice.Generation != _choiceGeneration)
		{
			_choiceGeneration = Engine_DynamicWeatherChoice.Generation;
			DynamicWeatherState choice = Engine_DynamicWeatherChoice.StateOf(
				Engine_DynamicWeatherChoice.Token, theme);
			SetWeather(in choice, Engine_DynamicWeatherChoice.BlendSeconds);
		}

		DynamicWeatherState previousWeather = _now;
		_transition.Advance(delta);
		// Stays dirty on every frame of an active blend, so weather is republished throughout it.
		if (!previousWeather.Equals(_now)) _sceneDirty = true;

		// Weather parameters are published only when something changed; wind
		// and precipitation keep their per-frame clocks below.
		if (_sceneDirty)
		{
			DynamicWeatherState published = _now;
			Engine_DynamicSky.ApplyWeather(material, in published);
		}

		// Cloud drift multiplier (shader cloud_motion_multiplier): 1 = travel
		// with the wind; 0 = frozen.
		Variant timeScope =
			material.GetShaderParameter(DynamicSkyNames.cloud_motion_multiplier);
		// An unset parameter reads Nil and means normal drift. Non-finite values also mean 1, and
		// others clamp to [0, 10].
		float cloudMotion = timeScope.VariantType == Variant.Type.Nil
			? 1f : timeScope.AsSingle();
		cloudMotion = float.IsFinite(cloudMotion)
			? Math.Clamp(cloudMotion, 0f, 10f) : 1f;
		// Averages wind speed before and after this frame's blend. Speeds 2 and 4 with delta 0.5
		// give a scroll of 1.5.
		double speed = delta * (previousWeather.WindSpeed
			+ _now.WindSpeed) * 0.5 * cloudMotion;
		_cloudX += _windDir.X * speed;
		_cloudY += _windDir.Y * speed;
		material.SetShaderParameter(DynamicSkyNames.cloud_offset,
			new Vector2((float)_cloudX, (float)_cloudY));

		DynamicWeatherState weather = _now;
		// Shelter scales only this copy's fog. Precipitation and surfaces use the unscaled _now.
		weather.FogHaze = _now.FogHaze * _haze;
		DynamicWeatherState fogWeather = weather;
		bool usesFableAtmosphere = material.GetShaderParameter(
			DynamicSkyNames.cubemap_fable_dome).AsBool();
		// Horizon haze yields to the fable's own atmosphere.
		bool fogVisible = Engine_DynamicSkyLighting.FogDensity(
			usesFableAtmosphere, fogWeather.FogHaze,
			Engine_DynamicSky.FogDensityMax) > 1e-5f;
		// Also reapplies when the environment's FogEnabled disagrees with the computed visibility,
		// even without a weather change.
		if (_sceneDirty || (environment is not null
			&& environment.FogEnabled != fogVisible))
		{
			// Cleared only here, after the weather publish above has already seen the same flag
			// this frame.
			_sceneDirty = false;
			// Maps day 0 to 0.25 and 1 to 1; day 0.5 gives 0.625.
			float sceneLight = 0.25f + 0.75f * _day;
			precipitation?.Apply(_now.Rain * _falling, _now.SnowFall * _falling,
				_windDir, _now.WindSpeed, sceneLight);
			if (environment is not null)
				Engine_DynamicSky.ApplyFog(
					environment, in fogWeather,
					Engine_DynamicSky.HorizonColour(material), _day,
					usesFableAtmosphere);
		}

		TickLightning(delta);
		bool horizonAccumulation = surfaceWeather
			?? Engine_DynamicSurfaceWeather.Enabled;
		DynamicWeatherState surfaceWeatherState = _now;
		_surface.Advance(delta, in surfaceWeatherState, _day, horizonAccumulation);
		Engine_DynamicSurfaceWeather.Publish(_surface, _time,
			horizonAccumulation, _now.Rain);
		// A full aurora fade in or out takes 6 seconds.
		_aurora = Mathf.MoveToward(
			_aurora, _auroraWanted ? 1f : 0f, delta / 6f);
		material.SetShaderParameter(DynamicSkyNames.aurora_strength, _aurora);
		precipitation?.AdvanceMotion(delta, _lightning);

		Engine_DynamicSky.ApplyClock(
			_time, _lightning, _strikeDir, material);
	}

	public void SetNightClock(float hour, int day, DynamicAuroraMode mode,
		Engine_DynamicNightSky history = null)
		=> _auroraWanted = (history ?? Engine_DynamicNightSky.Session)
			.Visible(hour, day, mode);

	private float _aurora;

	private void TickLightning(float delta)
	{
		// A paused frame neither decays the flash nor advances the strike timer.
		if (delta <= 0f)
			return;

		if (_lightning > 0f)
			_lightning = Math.Max(0f, _lightning - delta * 6f);

		if (_now.Storm < 0.05f)
		{
			// _nextStrike is left as is, so the countdown resumes when a storm returns.
			_echoStrike = 0f;   // never arrives after the weather clears
			return;
		}

		// The return stroke: a quick second, dimmer flash.
		if (_echoStrike > 0f)
		{
			_echoStrike -= delta;
			// The return stroke only raises the current flash and never cuts it short.
			if (_echoStrike <= 0f)
				_lightning = Math.Max(
					_lightning, _echoStrength * _now.Storm);
		}

		_nextStrike -= delta;
		if (_nextStrike > 0f)
			return;

		float heading = (float)(_random.NextDouble() * Math.Tau);
		_strikeDir = new Vector3(Mathf.Cos(heading), 0.25f, Mathf.Sin(heading));
		// Peak strength is 0.6 to 1.2 times Storm.
		_lightning = (0.6f + (float)_random.NextDouble() * 0.6f) * _now.Storm;
		LightningStruck?.Invoke(new DynamicLightningStrike(
			_strikeDir, _lightning, 300f +
				(float)_random.NextDouble() * 1400f));
		// The return stroke comes 0.12 to 0.24 s later at 0.35 to 0.8 times Storm.
		_echoStrike = 0.12f + (float)_random.NextDouble() * 0.12f;
		_echoStrength = 0.35f + (float)_random.NextDouble() * 0.45f;
		// Only the random part is divided by Storm, which is floored at 0.2. Storm 1 gives 2 to 12
		// s; Storm 0.2 or less gives 2 to 52 s.
		_nextStrike = 2f + (float)_random.NextDouble() * 10f / Mathf.Max(_now.Storm, 0.2f);
	}
}
