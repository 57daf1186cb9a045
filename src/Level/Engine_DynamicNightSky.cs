using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

// Night sky settings: an optional fixed time of day and the aurora, which
// appears on a 10% roll per night unless forced on or off.
public sealed class Engine_DynamicNightSky
{
	public const string TimeKey = "dynamic_sky_time_of_day";
	public const string AuroraKey = "dynamic_sky_aurora";

	// Valid input is an hour in [0,24], reduced rather than rejected so 24
	// is exact zero.  Anything unparseable or out of range falls back to the
	// given fraction of the day.
	public static float ResolveTime(
		float guestFraction, bool enabled, string setting)
	{
		// Parsing uses invariant culture, so "18.5" parses and "18,5" does not. Example: "18.5"
		// gives 0.7708.
		const NumberStyles styles = NumberStyles.Float;
		if (enabled && float.TryParse(setting.Trim().Trim('"'),
			styles, CultureInfo.InvariantCulture, out float hour) &&
			float.IsFinite(hour) && hour is >= 0f and <= 24f)
			return (hour % 24f) / 24f;
		return guestFraction;
	}

	// Unrecognised settings mean Auto, so a typo can never switch the
	// aurora off everywhere or on everywhere without saying so.
	public static DynamicAuroraMode ParseMode(string setting)
	{
		// Matching ignores case and any surrounding spaces and quotes.
		switch (setting.Trim().Trim('"').ToLowerInvariant()) {
			case "on": case "true": case "1": return DynamicAuroraMode.On;
			case "off": case "false": case "0": return DynamicAuroraMode.Off;
			default: return DynamicAuroraMode.Auto;
		}
	}

	// One roll per night, made when night first falls and cached after that.
	// Dependency-injected so a test owns the roll outright, and `random` is
	// drawn once per night, never once per frame.
	readonly Func<double> _random;
	readonly Dictionary<int, bool> _nights = new();

	public Engine_DynamicNightSky(Func<double> random = null) =>
		_random = random ?? System.Random.Shared.NextDouble;

	// The night opens 18:00 one day and closes 06:00 the next, so an hour
	// before dawn belongs to the night that began yesterday rather than
	// rolling a fresh one.  `day` is the in-game day count.
	public bool Visible(float hour, int day, DynamicAuroraMode mode)
	{
		if (!float.IsFinite(hour)) return false;
		// Brings any finite hour, negative ones included, into [0,24).
		hour = ((hour % 24f) + 24f) % 24f;
		if (hour is >= 6f and < 18f) return false;
		// Example: hour 3 on day 5 belongs to night 4.
		int night = day - (hour < 6f ? 1 : 0);
		if (!_nights.TryGetValue(night, out bool rolled)) {
			// The roll is made and cached even while the mode is On or Off. Switching back to Auto
			// mid-night therefore shows that night's original roll.
			rolled = _random() < 0.1;
			_nights[night] = rolled;
		}
		return mode == DynamicAuroraMode.On ||
			(mode == DynamicAuroraMode.Auto && rolled);
	}

	// The one shared instance, so the rolls hold for the whole process.
	public static Engine_DynamicNightSky Session { get; } = new();
}
