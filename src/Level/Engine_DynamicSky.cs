using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>Stable identifiers for the shader's uniforms.</summary>
/// <remarks>Uniforms that are set every frame or every blend-tick are
/// pre-built once and shared rather than allocating a fresh string each
/// call – read-only, process-lifetime, never mutated.</remarks>
internal static class DynamicSkyNames
{
	public static readonly StringName aurora_strength = (StringName)("aurora_strength");
	public static readonly StringName cirrus_amount = (StringName)("cirrus_amount");
	public static readonly StringName cloud_coverage = (StringName)("cloud_coverage");
	public static readonly StringName cloud_density = (StringName)("cloud_density");
	public static readonly StringName cloud_detail = (StringName)("cloud_detail");
	public static readonly StringName cloud_motion_multiplier = (StringName)("cloud_motion_multiplier");
	public static readonly StringName cloud_offset = (StringName)("cloud_offset");
	public static readonly StringName cloud_shape = (StringName)("cloud_shape");
	public static readonly StringName cloud_speed = (StringName)("cloud_speed");
	public static readonly StringName cloud_time = (StringName)("cloud_time");
	public static readonly StringName cloud_volume_detail = (StringName)("cloud_volume_detail");
	public static readonly StringName cloud_volume_shape = (StringName)("cloud_volume_shape");
	public static readonly StringName colour_horizon = (StringName)("colour_horizon");
	public static readonly StringName colour_sunset = (StringName)("colour_sunset");
	public static readonly StringName colour_zenith = (StringName)("colour_zenith");
	public static readonly StringName cubemap_fable_dome = (StringName)("cubemap_fable_dome");
	public static readonly StringName dream = (StringName)("dream");
	public static readonly StringName exposure = (StringName)("exposure");
	public static readonly StringName fog_haze = (StringName)("fog_haze");
	public static readonly StringName haze = (StringName)("haze");
	public static readonly StringName moon_texture = (StringName)("moon_texture");
	public static readonly StringName moon_use_texture = (StringName)("moon_use_texture");
	public static readonly StringName overcast = (StringName)("overcast");
	public static readonly StringName snow = (StringName)("snow");
	public static readonly StringName star_brightness = (StringName)("star_brightness");
	public static readonly StringName star_use_texture = (StringName)("star_use_texture");
	public static readonly StringName storm = (StringName)("storm");
	public static readonly StringName sun_colour = (StringName)("sun_colour");
	public static readonly StringName sun_engine = (StringName)("sun_engine");
	public static readonly StringName sun_intensity = (StringName)("sun_intensity");
	public static readonly StringName wind_dir = (StringName)("wind_dir");
	public static readonly StringName volumetric_clouds = (StringName)("volumetric_clouds");
}

/// <summary>The prepared sky: the game's clock and colours, the prepared
/// weather, clouds, sun, moon, stars, lightning, fog and wind pushed into the
/// dome shader and its shared shader globals.</summary>
public static class Engine_DynamicSky
{
	/// <summary>Switch for the whole feature. Off by default.</summary>
	public static bool Enabled
	{
		get
		{
			// Cached per switch generation, so the flag is reread only after the switches change.
			int generation = Engine_Switches.Generation;
			if (generation != _enabledGeneration)
			{
				_enabledGeneration = generation;
				_enabled = Engine_Switches.Flag(SwitchKey, false);
			}
			return _enabled;
		}
	}
	/// <summary>Switch for the volumetric cloud volume.</summary>
	public const string VolumetricCloudsKey = "dynamic_sky_volumetric_clouds";
	/// <summary>Experimental lighting override.</summary>
	public const string LightingOverrideKey = "dynamic_sky_lighting_override";
	/// <summary>Experimental cloud-shadow switch.</summary>
	public const string CloudShadowsKey = "dynamic_sky_cloud_shadows";
	/// <summary>
	/// Unlike Enabled, these read the switch on every access.
	/// </summary>
	public static bool LightingOverride => Engine_Switches.Flag(LightingOverrideKey, false);
	public static bool CloudShadows => Engine_Switches.Flag(CloudShadowsKey, false);
	public static bool VolumetricClouds => Engine_Switches.Flag(VolumetricCloudsKey, false);

	/// <summary>Load the three-dimensional cloud volume textures when
	/// volumetric clouds are on and set the shader's switch. Null uses the
	/// current switch setting.</summary>
	public static void ApplyCloudChoice(ShaderMaterial material, bool? volumetricClouds = null)
	{
		// Turning clouds off only clears the shader switch; volume textures already bound stay
		// set.
		bool enabled = volumetricClouds ?? VolumetricClouds;
		if (enabled)
		{
			material.SetShaderParameter(DynamicSkyNames.cloud_volume_shape,
				GD.Load<Texture3D>(CloudVolumeShapePath));
			material.SetShaderParameter(DynamicSkyNames.cloud_volume_detail,
				GD.Load<Texture3D>(CloudVolumeDetailPath));
		}
		material.SetShaderParameter(DynamicSkyNames.volumetric_clouds, enabled);
	}
	private const string CloudVolumeShapePath =
		"res://src/Engine/level/environment/dynamic/dynamic_sky_cloud_volume_shape.tres";
	private const string CloudVolumeDetailPath =
		"res://src/Engine/level/environment/dynamic/dynamic_sky_cloud_volume_detail.tres";
	/// <summary>
	/// -1 so that any other generation value triggers the first read.
	/// </summary>
	private static int _enabledGeneration = -1;
	private static bool _enabled;
	/// <summary>The weather switch: "theme" (the default), or one of the
	/// presets by name (LightRain, LightSnow, Blizzard, Clear, PartlyCloudy,
	/// Cloudy, Overcast, Rain, Storm, Snow, Fog).</summary>
	public const string WeatherKey = "dynamic_sky_weather";

	/// <summary>The weather switch's current value.</summary>
	public static string WeatherSwitch => Engine_Switches.String(WeatherKey, "theme");

	/// <summary>Parse a preset name, ignoring case and surrounding spaces.
	/// A name that does not parse gives the theme.</summary>
	public static bool TryParsePreset(string text, out DynamicWeatherPreset preset)
	{
		foreach (DynamicWeatherPreset candidate in Enum.GetValues<DynamicWeatherPreset>())
		{
			// text must not be null. Theme is itself a candidate, so "theme" parses and returns
			// true.
			if (candidate.ToString().Equals(text.Trim(), StringComparison.OrdinalIgnoreCase))
			{
				preset = candidate;
				return true;
			}
		}
		// An unknown name also yields Theme, but returns false.
		preset = DynamicWeatherPreset.Theme;
		return false;
	}

	/// <summary>Resource path of the dome shader.</summary>
	public const string ShaderPath =
		"res://src/Engine/level/environment/dynamic/dynamic_sky.gdshader";
	public const string CloudShapePath =
		"res://src/Engine/level/environment/dynamic/dynamic_sky_cloud_shape.tres";
	public const string CloudDetailPath =
		"res://src/Engine/level/environment/dynamic/dynamic_sky_cloud_detail.tres";

	/// <summary>Shared drift clock and lightning field.</summary>
	private static readonly StringName SkyTimeGlobal = new("dynamic_sky_time");
	private static readonly StringName LightningGlobal = new("dynamic_sky_lightning");
	private static bool _globalsEnsured, _globalsAdded;

	/// <summary>When true (the default) the game's own clouds are hidden
	/// under the prepared dome.</summary>
	public static readonly bool HideGameClouds =
		Engine_Switches.Flag("dynamic_sky_hide_game_clouds", true);
	public static readonly bool HideGameCelestial =
		Engine_Switches.Flag("dynamic_sky_hide_game_celestial", true);

	/// <summary>Exposure multiplier applied to the sky colours, the acceptance
	/// control for how bright the day sky is.</summary>
	public static readonly float Exposure =
		Engine_Switches.Float("dynamic_sky_exposure", 1.0f);

	/// <summary>How strongly the dream tint and the haze slab are applied, 0
	/// to 1.</summary>
	public static readonly float Dream =
		Engine_Switches.Float("dynamic_sky_dream", 0.6f);
	public static readonly float Haze =
		Engine_Switches.Float("dynamic_sky_haze", 0.4f);

	/// <summary>Seconds a weather change takes.</summary>
	public static readonly float BlendSeconds =
		Engine_Switches.Float("dynamic_sky_weather_blend", 20.0f);
	/// <summary>False leaves the sky colours unset while still applying the
	/// sun and moon.</summary>
	public static readonly bool ThemeColours =
		Engine_Switches.Flag("dynamic_sky_theme_colours", true);
	/// <summary>When dynamic weather is active, also hide Godot's own Environment
	/// fog and rain particles.</summary>
	public static readonly bool HideGameWeather =
		Engine_Switches.Flag("dynamic_sky_hide_game_weather", true);

	/// <summary>Switch key for the whole feature.</summary>
	public const string SwitchKey = "dynamic_sky_and_weather";
	public static readonly float FogDensityMax =
		Engine_Switches.Float("dynamic_sky_fog_density", 0.02f);
	private static readonly StringName MoonDirName = (StringName)"moon_dir_world";

	/// <summary>Use the moon surface texture when its file is present.
	/// A missing file leaves the procedural pattern untouched.</summary>
	public static void ApplyCelestialTextures(ShaderMaterial material)
	{
		// Checked with ResourceLoader.Exists before loading; without the file moon_use_texture is
		// false and no moon texture is bound.
		Texture2D? moon = ResourceLoader.Exists("res://assets/dynamic_sky/lroc_color_2k.jpg", "")
			? GD.Load<Texture2D>("res://assets/dynamic_sky/lroc_color_2k.jpg")
			: null;
		material.SetShaderParameter(DynamicSkyNames.moon_use_texture,
			moon is not null);
		if (moon is not null)
			material.SetShaderParameter(DynamicSkyNames.moon_texture, moon);
		// Stars keep their procedural pattern.
		material.SetShaderParameter(DynamicSkyNames.star_use_texture, false);
	}

	/// <summary>Register the shared shader globals once, in editor runs,
	/// where they may be missing.</summary>
	public static void EnsureGlobals()
	{
		if (_globalsEnsured)
			return;
		// Marked before the editor check, so registration is attempted at most once per process
		// and never outside the editor.
		_globalsEnsured = true;
		if (!Engine.IsEditorHint())
			return;
		// Before adding, confirm they are absent: re-adding a registered name
		// is an error.
		bool skyTime = false, lightning = false;
		// Scan the registered names for both globals.
		foreach (StringName name in Engine_ServerSyncs.GlobalParameters())
		{
			skyTime |= name == SkyTimeGlobal;
			lightning |= name == LightningGlobal;
		}
		if (!skyTime)
		{
			RenderingServer.GlobalShaderParameterAdd(SkyTimeGlobal,
				RenderingServer.GlobalShaderParameterType.Float, 0f);
			// Tells BuildMaterial to force one shader recompile.
			_globalsAdded = true;
		}
		// The default has zero strength, so nothing flashes until ApplyClock sets one.
		if (!lightning)
		{
			// A vec4: lightning direction, then strength.
			RenderingServer.GlobalShaderParameterAdd(LightningGlobal,
				RenderingServer.GlobalShaderParameterType.Vec4,
				new Vector4(0f, 0.3f, 1f, 0f));
			_globalsAdded = true;
		}
		if (_globalsAdded)
			GD.Print("[dynamic-sky] registered shader globals the running editor had not loaded");
	}

	/// <summary>Build the dome's sky material, or null when the shader is
	/// missing.</summary>
	public static ShaderMaterial BuildMaterial(bool cubemapFableDome)
	{
		// Both sets of globals are registered before the shader loads, so its global references
		// resolve.
		Engine_DynamicSurfaceWeather.EnsureGlobals();
		EnsureGlobals();
		Shader shader = GD.Load<Shader>(ShaderPath);
		if (shader is null)
		{
			GD.Print("[dynamic-sky] shader missing at " + ShaderPath);
			// Callers must handle a null material.
			return null;
		}
		// The flag is cleared, so only the first build after a registration recompiles.
		if (_globalsAdded)
		{
			shader.Code = shader.Code; // kicks shader recompile so the nonexistent-global error clears
			_globalsAdded = false;
		}
		ShaderMaterial material = new() { Shader = shader };
		Configure(material, cubemapFableDome);
		return material;
	}

	/// <summary>Apply the levels' own weather before the first rendered frame.</summary>
	public static void Prime(ShaderMaterial material, SkyFrame frame,
		SkyTheme theme, WeatherTheme weather)
	{
		// This one-shot setup keeps the material and its chosen assets
		// synchronised before the first frame.
		Configure(material, true);
		ApplyFrame(material, frame, theme);
		DynamicWeatherState state = Engine_DynamicWeatherChoice.StateOf(
			Engine_DynamicWeatherChoice.Token, weather);
		ApplyWeather(material, state);
		// Shared clock and lightning start at zero; no material is passed, so the dome's own
		// cloud_time is not set here.
		ApplyClock(0f, 0f, Vector3.Back);
		GD.Print("[dynamic-sky] on: weather=" + Engine_DynamicWeatherChoice.Token +
			" coverage=" + state.Coverage.ToString("0.00") +
			" overcast=" + state.Overcast.ToString("0.00") +
			" storm=" + state.Storm.ToString("0.00") +
			" snow=" + state.Snow.ToString("0.00") +
			" hide_clouds=" + HideGameClouds +
			" hide_celestial=" + HideGameCelestial);
	}

	/// <summary>Set the dome switch, cloud textures, exposure, dream, haze and
	/// celestial textures on a sky material.</summary>
	public static void Configure(ShaderMaterial material, bool cubemapFableDome)
	{
		material.SetShaderParameter(DynamicSkyNames.cubemap_fable_dome, cubemapFableDome);
		// Volumetric clouds follow the current switch value.
		ApplyCloudChoice(material);
		Texture2D? shape = GD.Load<Texture2D>(CloudShapePath);
		Texture2D? detail = GD.Load<Texture2D>(CloudDetailPath);
		// A missing cloud texture leaves whatever the material already held.
		if (shape is not null)
			material.SetShaderParameter(DynamicSkyNames.cloud_shape, shape);
		if (detail is not null)
			material.SetShaderParameter(DynamicSkyNames.cloud_detail, detail);
		material.SetShaderParameter(DynamicSkyNames.exposure, Exposure);
		material.SetShaderParameter(DynamicSkyNames.dream, Dream);
		material.SetShaderParameter(DynamicSkyNames.haze, Haze);
		ApplyCelestialTextures(material);
	}

	/// <summary>Push one frame's sun, moon and sky colours into the material.</summary>
	public static void ApplyFrame(ShaderMaterial material, SkyFrame frame, SkyTheme theme)
	{
		material.SetShaderParameter(DynamicSkyNames.sun_engine,
			Engine_SkyFrame.ToDome(frame.SunDirection));
		// Always re-apply, even with theme colours off, so the moon follows
		// the frame.
		material.SetShaderParameter(MoonDirName, Engine_SkyFrame.ToGodot(frame.MoonDirection));
		// A floor so the sun disk never vanishes.
		material.SetShaderParameter(DynamicSkyNames.sun_intensity,
			MathF.Max(frame.SkyParams[0], 0.05f));
		if (!ThemeColours)
			return;
		material.SetShaderParameter(DynamicSkyNames.colour_zenith, Soft(frame.SkyTop, 0.42f, 0.56f, 0.76f));
		material.SetShaderParameter(DynamicSkyNames.colour_horizon, Soft(frame.SkyBottom, 0.78f, 0.72f, 0.64f));
		material.SetShaderParameter(DynamicSkyNames.colour_sunset, Soft(frame.SkySunset, 1f, 0.52f, 0.3f));
		// theme may be null; sun colour and star brightness then keep their previous values.
		if (theme is not null && theme.HasSunDiscColour)
			material.SetShaderParameter(DynamicSkyNames.sun_colour,
				Soft(theme.SunDiscColour, 1f, 0.94f, 0.82f));
		if (theme is not null && theme.HasStarBrightness)
			material.SetShaderParameter(DynamicSkyNames.star_brightness,
				Math.Clamp(theme.StarBrightness, 0f, 4f));
	}

	/// <summary>Push the prepared weather into the material.</summary>
	public static void ApplyWeather(ShaderMaterial material, in DynamicWeatherState w)
	{
		material.SetShaderParameter(DynamicSkyNames.cloud_coverage, w.Coverage);
		material.SetShaderParameter(DynamicSkyNames.cloud_density, w.Density);
		material.SetShaderParameter(DynamicSkyNames.overcast, w.Overcast);
		material.SetShaderParameter(DynamicSkyNames.storm, w.Storm);
		material.SetShaderParameter(DynamicSkyNames.snow, w.Snow);
		material.SetShaderParameter(DynamicSkyNames.fog_haze, w.FogHaze);
		material.SetShaderParameter(DynamicSkyNames.cloud_speed, w.WindSpeed);
		material.SetShaderParameter(DynamicSkyNames.cirrus_amount, w.Cirrus);
	}

	/// <summary>Advance shared per-level drift clocks and lightning state.
	/// Surface shaders consume the globals; only the dome shader owns its
	/// local clock uniform and therefore provides a non-null material.</summary>
	public static void ApplyClock(float skyTime, float lightning, Vector3 lightningDir,
		ShaderMaterial material = null)
	{
		// Only the dome material gets the local clock; the globals are set on every call.
		material?.SetShaderParameter(DynamicSkyNames.cloud_time, skyTime);
		RenderingServer.GlobalShaderParameterSet(SkyTimeGlobal, skyTime);
		// Direction in xyz and strength in w, matching the vec4 registered in EnsureGlobals.
		RenderingServer.GlobalShaderParameterSet(LightningGlobal,
			new Vector4(lightningDir.X, lightningDir.Y, lightningDir.Z, lightning));
	}

	/// <summary>How lit the sky is for a given sun direction: the factor the
	/// shader computes daylight from, so the fog and the wind agree with it.</summary>
	public static float Daylight(SkyFrame frame)
	{
		// Sun height from -0.14 to 0.10 maps onto 0..1; e.g. height 0.04 gives t = 0.75 and
		// daylight 0.84.
		float t = Math.Clamp((frame.SunDirection[1] + 0.14f) / 0.24f, 0f, 1f);
		return t * t * (3f - 2f * t);  // smoothstep, as the shader does
	}

	/// <summary>The sky at the horizon is what the terrain fades into, so the
	/// fog follows it.</summary>
	public static Vector3 HorizonColour(ShaderMaterial material)
	{
		Variant v = material.GetShaderParameter(DynamicSkyNames.colour_horizon);
		// Used when the uniform is unset or not a Vector3; it matches the horizon fallback in
		// ApplyFrame.
		return v.VariantType == Variant.Type.Vector3 ? v.AsVector3() : new Vector3(.78f, .72f, .64f);
	}

	/// <summary>Drive the environment's depth fog from the weather's haze and
	/// the horizon colour.</summary>
	public static void ApplyFog(Godot.Environment environment, in DynamicWeatherState w,
		Vector3 horizon, float day, bool usesFableAtmosphere = true)
	{
		float density = Engine_DynamicSkyLighting.FogDensity(
			usesFableAtmosphere, w.FogHaze, FogDensityMax);
		// Densities at or below 0.00001 turn fog off; FogEnabled is written only when it changes.
		bool on = density > .00001f;
		if (environment.FogEnabled != on)
			environment.FogEnabled = on;
		if (!on)
			return;

		// Rec. 601 luma; the horizon colour is then half desaturated toward it.
		float grey = horizon.X * .299f + horizon.Y * .587f + horizon.Z * .114f;
		// Brightness runs from 0.08 at night to 0.95 at full day, cut by up to 30% by overcast;
		// e.g. day 1 and overcast 0.5 give 0.95 × 0.85 ≈ 0.81.
		Vector3 colour = horizon.Lerp(new Vector3(grey, grey, grey), .5f) *
			((0.08f + 0.87f * day) * (1f - w.Overcast * .3f));
		var source = new Color(colour.X, colour.Y, colour.Z);
		environment.FogMode = Godot.Environment.FogModeEnum.Exponential;
		environment.FogLightEnergy = 1f;
		// With sky affect at 0 the fog does not tint the sky dome.
		environment.FogSkyAffect = 0f;
		environment.FogAerialPerspective = .25f;
		environment.FogSunScatter = 0f;
		environment.FogHeightDensity = 0f;
		// Density and colour are written only when they change beyond a small tolerance; the other
		// fog settings are written on every call.
		if (MathF.Abs(environment.FogDensity - density) > .00001f)
			environment.FogDensity = density;
		if (!environment.FogLightColor.IsEqualApprox(source))
			environment.FogLightColor = source;
	}

	/// <summary>Point the cloud drift along the wind.</summary>
	public static void ApplyWind(ShaderMaterial material, Vector2 direction)
	{
		// A length below 0.001 counts as calm.
		if (direction.LengthSquared() < 1e-6f)
			direction = new Vector2(1f, .25f);  // calm still has to read as wind
		// Normalised, so wind_dir carries direction only; speed reaches the shader as cloud_speed.
		material.SetShaderParameter(DynamicSkyNames.wind_dir, direction.Normalized());
	}

	/// <summary>A sky colour in linear space, with a fallback colour.</summary>
	private static Vector3 Soft(float[] c, float r, float g, float b) =>
		Engine_DynamicSkyLighting.LinearColour(c, new(r, g, b));
}
