/*
 * Eases global surface wetness and settled snow toward the sanitized weather each frame and
 * publishes them, with puddles, as global shader parameters that masked materials read under the
 * names in SurfaceWeatherNames. A caller runs Advance and then Publish each frame, and Publish
 * reads the Wetness, Snow and Puddles that Advance left behind. EnsureGlobals registers the
 * parameters while in the editor, and Reset zeroes them when the switch turns off.
 */
using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>Global rain wetness, settled snow and puddles shared by every readable surface.</summary>
public sealed class Engine_DynamicSurfaceState
{
	public float Wetness { get; private set; }
	public float Snow { get; private set; }
	/// <summary>
	/// Puddles start once wetness passes .55 and are full at 1: a wetness of .775 gives (.775 -
	/// .55) / .45 = .5.
	/// </summary>
	public float Puddles => Math.Clamp((Wetness - .55f) / .45f, 0, 1);
	public void Advance(float delta, in DynamicWeatherState weather, float daylight, bool enabled)
	{
		// Disabling drops both values to zero at once, so turning the switch back on starts from
		// dry, bare surfaces.
		if (!enabled)
		{
			Wetness = 0;
			Snow = 0;
			return;
		}
		// A zero, negative or non-finite step leaves the state untouched.
		if (!float.IsFinite(delta) || delta <= 0) return;
		var state = weather.Sanitized();
		// Non-finite daylight counts as night, which gives the slowest melting and drying.
		float daylightWeight = float.IsFinite(daylight) ? Math.Clamp(daylight, 0, 1) : 0;
		float oldSnow = Snow;
		float targetSnow = state.Snow;
		// Snow settles over about 45 seconds and melts faster in daylight.
		Snow = Approach(Snow, targetSnow, delta / (targetSnow > Snow ? 45 : 150 / (.3f + daylightWeight)));
		// This is the snow lost this step, and it is zero while snow is building up.
		float melted = Math.Max(oldSnow - Snow, 0);
		// While snow is melting, wetness aims for at least .65 even without rain.
		float targetWetness = Math.Max(state.Rain, melted > 0 ? .65f : 0);
		// Wetting takes 16 seconds per full unit, while drying takes 100 / (.25 + daylight)
		// seconds: 80 in full daylight and 400 at night.
		Wetness = Approach(Wetness, targetWetness, delta / (targetWetness > Wetness ? 16 : 100 / (.25f + daylightWeight)));
		// Meltwater is also added directly, so .1 of melted snow adds .065 wetness, and the clamp
		// keeps the result within 0..1.
		Wetness = Math.Clamp(Wetness + melted * .65f, 0, 1);
	}
	/// <summary>
	/// Moves by at most the given amount and never past the target, so a large step lands exactly
	/// on the target.
	/// </summary>
	static float Approach(float value, float target, float amount) => value < target
		? MathF.Min(target, value + amount)
		: MathF.Max(target, value - amount);
}

/// <summary>Shared names the level director and every masked material agree on.</summary>
internal static class SurfaceWeatherNames
{
	public static readonly StringName dynamic_surface_weather = "dynamic_surface_weather";
	public static readonly StringName dynamic_surface_time = "dynamic_surface_time";
	public static readonly StringName dynamic_surface_rain = "dynamic_surface_rain";
	public static readonly StringName dynamic_track_projection = "dynamic_track_projection";
	public static readonly StringName dynamic_roof_projection = "dynamic_roof_projection";
}

/// <summary>Publishes surface wetness, snow and puddles as global shader parameters behind a switch.</summary>
public static class Engine_DynamicSurfaceWeather
{
	public const string SwitchKey = "dynamic_sky_surface_weather";
	/// <summary>Registers the global shader parameters in the editor when they are missing.</summary>
	public static void EnsureGlobals()
	{
		// Outside the editor this does nothing.
		if (!Engine.IsEditorHint()) return;
		var registered = Engine_ServerSyncs.GlobalParameters();
		foreach ((string name, RenderingServer.GlobalShaderParameterType type, Variant fresh) in new[]
		{
			(SurfaceWeatherNames.dynamic_surface_weather.ToString(), RenderingServer.GlobalShaderParameterType.Vec4, Variant.From(Vector4.Zero)),
			(SurfaceWeatherNames.dynamic_surface_time.ToString(), RenderingServer.GlobalShaderParameterType.Float, Variant.From(0f)),
			(SurfaceWeatherNames.dynamic_surface_rain.ToString(), RenderingServer.GlobalShaderParameterType.Float, Variant.From(0f)),
			("dynamic_track_map", RenderingServer.GlobalShaderParameterType.Sampler2D, default),
			(SurfaceWeatherNames.dynamic_track_projection.ToString(), RenderingServer.GlobalShaderParameterType.Vec4, Variant.From(Vector4.Zero)),
			("dynamic_track_height", RenderingServer.GlobalShaderParameterType.Float, Variant.From(0f)),
			("dynamic_roof_map", RenderingServer.GlobalShaderParameterType.Sampler2D, default),
			(SurfaceWeatherNames.dynamic_roof_projection.ToString(), RenderingServer.GlobalShaderParameterType.Vec4, Variant.From(Vector4.Zero)),
			("dynamic_sun_toward", RenderingServer.GlobalShaderParameterType.Vec3, Variant.From(Vector3.Up)),
			("dynamic_sun_radiance", RenderingServer.GlobalShaderParameterType.Vec3, Variant.From(Vector3.Zero)),
			("dynamic_cloud_mask", RenderingServer.GlobalShaderParameterType.Sampler2D, default),
			("dynamic_cloud_projection", RenderingServer.GlobalShaderParameterType.Vec4, Variant.From(Vector4.Zero)),
		})
		{
			// Only missing names are added, so parameters that already exist keep their current
			// type and value.
			if (!registered.Contains(name)) RenderingServer.GlobalShaderParameterAdd(name, type, fresh);
		}
	}
	/// <summary>
	/// Needs both the dynamic sky and this switch, and the switch defaults to off.
	/// </summary>
	public static bool Enabled => Engine_DynamicSky.Enabled && Engine_Switches.Flag(SwitchKey, false);
	public static void Publish(Engine_DynamicSurfaceState state, float time, bool enabled, float rain = 0)
	{
		RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_surface_weather,
			enabled ? new Vector4(state.Wetness, state.Snow, state.Puddles, 1) : Vector4.Zero);
		RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_surface_time, time);
		// Time is set even when disabled, while rain is sent as 0.
		RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_surface_rain, enabled ? Engine_DynamicInteractionState.Unit(rain) : 0);
	}
	/// <summary>Clears the published globals when the switch turns off so a level keeps
	/// its own scene colours, puddles and frost without a restart.</summary>
	public static void Reset()
	{
		// Time is left alone here, while the track and roof projections, which Publish never sets,
		// are also zeroed.
		RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_surface_weather, Vector4.Zero);
		RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_surface_rain, 0f);
		RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_track_projection, Vector4.Zero);
		RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_roof_projection, Vector4.Zero);
	}
}
