/*
 * Holds ten float sky and weather controls as a value type, and builds them from a named preset or
 * from a weather theme. Lerp blends two sets, and Sanitized clamps a set into finite, bounded
 * ranges. FromTheme picks a base preset from the theme's snow and rain. It then replaces wind,
 * haze, rain and snowfall with values taken from the theme.
 */
using System;
using Godot;

namespace Peldelix.Level;

/// <summary>A plain snapshot of the dynamic sky and weather parameters.</summary>
public struct DynamicWeatherState
{
	/// <summary>Sanitise untrusted controls before they enter the GPU material.</summary>
	public readonly DynamicWeatherState Sanitized() => new()
	{
		Coverage = ClampFinite(Coverage, 1f),
		Density = ClampFinite(Density, 1f),
		Overcast = ClampFinite(Overcast, 1f),
		Storm = ClampFinite(Storm, 1f),
		Snow = ClampFinite(Snow, 1f),
		FogHaze = ClampFinite(FogHaze, 1f),
		WindSpeed = ClampFinite(WindSpeed, 4f),
		Cirrus = ClampFinite(Cirrus, 1f),
		Rain = ClampFinite(Rain, 1f),
		SnowFall = ClampFinite(SnowFall, 1f)
	};

	public float Coverage;
	public float Density;
	public float Overcast;
	public float Storm;
	public float Snow;
	public float FogHaze;
	public float WindSpeed;
	public float Cirrus;
	public float Rain;
	public float SnowFall;
	public static DynamicWeatherState Lerp(in DynamicWeatherState a, in DynamicWeatherState b, float t)
	{
		// A non-finite t becomes 0, so the result equals a. t is clamped to 0..1, so there is no
		// extrapolation: t = 1.5 gives b exactly.
		t = float.IsFinite(t) ? Math.Clamp(t, 0f, 1f) : 0f;
		return new DynamicWeatherState
		{
			Coverage = a.Coverage + ((b.Coverage - a.Coverage) * t),
			Density = a.Density + ((b.Density - a.Density) * t),
			Overcast = a.Overcast + ((b.Overcast - a.Overcast) * t),
			Storm = a.Storm + ((b.Storm - a.Storm) * t),
			Snow = a.Snow + ((b.Snow - a.Snow) * t),
			FogHaze = a.FogHaze + ((b.FogHaze - a.FogHaze) * t),
			WindSpeed = a.WindSpeed + ((b.WindSpeed - a.WindSpeed) * t),
			Cirrus = a.Cirrus + ((b.Cirrus - a.Cirrus) * t),
			Rain = a.Rain + ((b.Rain - a.Rain) * t),
			SnowFall = a.SnowFall + ((b.SnowFall - a.SnowFall) * t)
		};
	}
	/// <summary>The authored control set for a weather preset.</summary>
	public static DynamicWeatherState Of(DynamicWeatherPreset preset) => preset switch
	{
		DynamicWeatherPreset.LightRain => Engine_DynamicWeatherProfile.FromUnreal(6f, 3f, 0f, 1f, 2f, 1.5f),
		DynamicWeatherPreset.LightSnow => Engine_DynamicWeatherProfile.FromUnreal(6f, 0f, 3f, 0f, 1f, 3f),
		DynamicWeatherPreset.Blizzard => Engine_DynamicWeatherProfile.FromUnreal(10f, 0f, 10f, 0f, 10f, 10f),
		DynamicWeatherPreset.Clear => Engine_DynamicWeatherProfile.FromUnreal(0f, 0f, 0f, 0f, 2f, 0f),
		DynamicWeatherPreset.PartlyCloudy => Engine_DynamicWeatherProfile.FromUnreal(3.8f, 0f, 0f, 0f, 2f, 1f),
		DynamicWeatherPreset.Cloudy => Engine_DynamicWeatherProfile.FromUnreal(5f, 0f, 0f, 0f, 2.5f, 1f),
		DynamicWeatherPreset.Overcast => Engine_DynamicWeatherProfile.FromUnreal(7.5f, 0f, 0f, 0f, 3f, 1.5f),
		DynamicWeatherPreset.Rain => Engine_DynamicWeatherProfile.FromUnreal(7.5f, 7f, 0f, 4f, 3f, 3f),
		DynamicWeatherPreset.Storm => Engine_DynamicWeatherProfile.FromUnreal(8f, 10f, 0f, 10f, 10f, 6.5f),
		DynamicWeatherPreset.Snow => Engine_DynamicWeatherProfile.FromUnreal(8.5f, 0f, 6f, 0f, 4f, 5f),
		DynamicWeatherPreset.Fog => Engine_DynamicWeatherProfile.FromUnreal(0f, 0f, 0f, 0f, 1f, 10f),
		_ => Engine_DynamicWeatherProfile.FromUnreal(3.8f, 0f, 0f, 0f, 2f, 1f),
	};
	/// <summary>Map a dominant Classic weather theme onto bounded prepared-sky
	/// controls.</summary>
	public static DynamicWeatherState FromTheme(WeatherTheme theme)
	{
		// Rain is zero when the theme has no rain, and its density is held to 0..1.
		float rain = theme.HasRain ? Math.Clamp(theme.RainDensity, 0f, 1f) : 0f;
		// Snow needs a positive flake size as well as the flag. It wins over rain in the branch
		// below.
		bool snow = theme.HasSnow && theme.SnowSize > 0f;
		// Without wind the strength defaults to 1. Otherwise the strength is the midpoint of the
		// range, capped at 4: a range of 2 to 8 gives 5, which becomes 4.
		float windStrength = theme.HasWind ? Math.Clamp((theme.WindStrengthMin + theme.WindStrengthMax) * 0.5f, 0f, 4f) : 1f;
		float mist = theme.HasGroundMist ? Math.Clamp(theme.GroundMistStrength, 0f, 1f) : 0f;

		DynamicWeatherState state = Of(DynamicWeatherPreset.PartlyCloudy);
		if (snow)
			state = Of(DynamicWeatherPreset.Snow);
		else if (rain > .001f)
		{
			DynamicWeatherState rainy = Of(DynamicWeatherPreset.Overcast), stormy = Of(DynamicWeatherPreset.Storm);
			// Raising rain to the power 1.5 keeps light rain close to overcast. Rain 0.25 gives a
			// weight of 0.125, and rain 1 gives the full storm preset.
			state = Lerp(in rainy, in stormy, MathF.Pow(rain, 1.5f));
		}
		// The floor of 0.3 keeps some cloud motion when a theme's wind averages zero.
		state.WindSpeed = MathF.Max(.3f, windStrength);
		// Mist can only raise the preset's haze, never lower it. Full mist adds at most 0.6.
		state.FogHaze = MathF.Max(state.FogHaze, mist * .6f);
		state.Rain = rain;
		state.SnowFall = snow ? 1f : 0f;
		return state;
	}
	/// <summary>
	/// NaN or an infinity becomes 0; any other value is held to 0..max.
	/// </summary>
	internal static float ClampFinite(float v, float max = 1f) => float.IsFinite(v) ? Math.Clamp(v, 0f, max) : 0f;
}
