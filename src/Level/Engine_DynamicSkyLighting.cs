using System;
using Godot;

namespace Peldelix.Level;

/// <summary>
/// The visible sky's sun and its response to the current weather: direction,
/// colour, energy and the cloud transmission that scales scene lighting.
/// </summary>
public static class Engine_DynamicSkyLighting
{
	public static Vector3 SunToward { get; private set; } = Vector3.Up;
	public static Vector3 SunColour { get; private set; } = Vector3.One;

	public static bool OverridesSun { get; private set; }

	/// <summary>The published cloud transmission in [0.06, 1]; reads 1
	/// before the first Update.</summary>
	public static float SunTransmission { get; private set; } = 1f;
	
	public static float SunEnergy { get; private set; }
	/// <summary>Sunlight transmitted through the clouds. Clear sky gives 1;
	/// the thickest cloud keeps at least 6%, and the effect scales with
	/// daylight. 1 when disabled.</summary>
	public static float Transmission(in DynamicWeatherState weather,
		float daylight, bool enabled)
	{
		if (!enabled)
			return 1f;
		// Coverage up to 0.2 adds no cover; 0.2 to 1 remaps to 0 to 1, then smoothsteps. For
		// example, 0.6 gives 0.5.
		float cover = Unit((Unit(weather.Coverage) - 0.2f) / 0.8f);
		cover = cover * cover * (3f - 2f * cover);
		float opacity = cover * Unit(weather.Density)
			* (1.2f + 2.2f * Unit(weather.Overcast)
				+ Unit(weather.Storm));
		// Opacity peaks at 4.4, and exp(-4.4) is about 0.012, so the 0.06 floor is what limits the
		// thickest cloud.
		float deep = Math.Max(0.06f, MathF.Exp(-opacity));
		// Daylight 0 gives 1, and daylight scales the dimming linearly. Deep 0.06 at daylight 0.5
		// gives 0.53.
		return 1f + (deep - 1f) * Unit(daylight);
	}

	/// <summary>Publishes the transmission (see
	/// <see cref="Transmission"/>). 1 when disabled.</summary>
	public static void Update(in DynamicWeatherState weather,
		float daylight, bool enabled)
	{
		SunTransmission = Transmission(in weather, daylight, enabled);
	}

	public static void Reset()
	{
		// SunToward, SunColour and SunEnergy keep their last values. With OverridesSun false, the
		// resolvers ignore them.
		SunTransmission = 1f;
		OverridesSun = false;
	}

	/// <summary>Sun energy for an elevation, faded in around the horizon.
	/// With spatial shadows only the overcast dims it; otherwise the cloud
	/// transmission does.</summary>
	public static float DynamicEnergy(float elevation,
		in DynamicWeatherState weather, bool spatialShadows)
	{
		if (!float.IsFinite(elevation))
			return 0f;
		elevation = Math.Clamp(elevation, -1f, 1f);
		// Fades from elevation -0.08 (0) to 0.10 (1) with a smoothstep.
		float daylight = Unit((elevation + 0.08f) / 0.18f);
		daylight = daylight * daylight * (3f - 2f * daylight);
		float by = spatialShadows
			? 1f - 0.65f * Unit(weather.Overcast)
			: Transmission(in weather, daylight, true);
		// Overhead with clear sky gives 2.6, and at the horizon the bracket is 0.8.
		return (0.8f + 1.8f * MathF.Sqrt(
			MathF.Max(elevation, 0f)))
			* daylight * by;
	}

	/// <summary>Sets the sun's direction, colour and energy from the sky
	/// frame and weather.</summary>
	public static void ConfigureSun(SkyFrame frame, in DynamicWeatherState weather,
		bool enabled, bool spatialShadows, bool hasSky = true)
	{
		SunToward = Engine_SkyFrame.ToGodot(frame.SunDirection).Normalized();
		// Uses the same -0.08 threshold at which DynamicEnergy starts fading in.
		OverridesSun = enabled && hasSky && SunToward.Y > -0.08f;
		float dawn = 1f
			- Unit(SunToward.Y / 0.35f);
		SunColour = new Vector3(1f, 0.96f, 0.88f).Lerp(
			new Vector3(1f, 0.48f, 0.22f),
			dawn * dawn);
		SunEnergy = OverridesSun
			? DynamicEnergy(SunToward.Y, in weather, spatialShadows) : 0f;
	}
	/// <summary>Shared environment/scene radiance binding for both skies.</summary>
	public static Vector3 ResolveRadiance(Vector3 authored)
		=> OverridesSun
			? SunColour * SunEnergy
			: authored * SunTransmission;

	/// <summary>Light travel direction from the visible sun, remapped into
	/// the guest's axes; the authored value when the sun is not
	/// overridden.</summary>
	public static Vector3 ResolveGuestTravel(Vector3 authored)
		=> OverridesSun
			? new Vector3(SunToward.X, -SunToward.Z, -SunToward.Y)
			: authored;
	private static float Unit(float value)
		=> float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;

	/// <summary>Fog density from the resolved haze; none while the fable
	/// atmosphere is in use.</summary>
	public static float FogDensity(bool usesFableAtmosphere, float haze,
		float maximum)
	{
		if (usesFableAtmosphere || !float.IsFinite(haze) || !float.IsFinite(maximum))
			return 0f;
		haze = Math.Clamp(haze, 0f, 1f);
		// Quadratic, so haze 0.5 gives a quarter of the maximum.
		return haze * haze * MathF.Max(maximum, 0f);
	}

	/// <summary>Every finite colour channel comes from authored state.
	/// Only non-finite channels use the supplied fallback colour.</summary>
	public static Vector3 LinearColour(float[] colour, Vector3 fallback)
	{
		// The colour array must hold at least three entries, and only the first three are read.
		return new Vector3(
			Channel(colour[0], fallback.X),
			Channel(colour[1], fallback.Y),
			Channel(colour[2], fallback.Z));
	}

	/// <summary>Negative values clamp to zero; NaN or infinity means
	/// unspecified.</summary>
	private static float Channel(float value, float fallback)
		=> MathF.Max(float.IsFinite(value) ? value : fallback, 0f);
}
