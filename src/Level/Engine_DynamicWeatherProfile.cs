/*
 * Turns 0..10 weather amounts into a DynamicWeatherState by scaling each one to 0..1, then
 * deriving density, overcast and cirrus from the cloud cover.
 */
using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>Maps Unreal-style weather amounts onto a dynamic weather state.</summary>
public static class Engine_DynamicWeatherProfile
{
	/// <summary>All values are 0..10 weather amounts.</summary>
	public static DynamicWeatherState FromUnreal(float clouds, float rain = 0, float snow = 0, float lightning = 0, float wind = 2, float fog = 0)
	{
		float coverage = Unit(clouds), rainAmount = Unit(rain), snowAmount = Unit(snow), storm = Unit(lightning);
		// Overcast begins at 45 percent cover and is full at 80 percent: clouds of 6.2 give (.62 -
		// .45) / .35 ≈ .49.
		float overcast = Math.Clamp((coverage - .45f) / .35f, 0, 1);
		return new()
		{
			Coverage = coverage,
			Density = .55f + .45f * coverage,
			Overcast = overcast,
			Rain = rainAmount,
			SnowFall = snowAmount,
			Snow = snowAmount,
			Storm = storm,
			WindSpeed = Unit(wind) * 3,
			FogHaze = Unit(fog),
			Cirrus = (1 - overcast) * coverage * .6f
		};
	}
	static float Unit(float value) => float.IsFinite(value) ? Math.Clamp(value / 10, 0, 1) : 0;
}
