/*
 * Holds the tunable look of rain and snow particles and a cached set of parameter names.
 * DynamicPrecipitationLook carries ten plain float fields. Default fills all of them by key from
 * Engine_Switches, passing a literal as the second argument of each call. PrecipitationNames
 * builds each StringName once in a static readonly field, so callers can reuse the same instance
 * instead of converting a string on every use.
 */
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

public struct DynamicPrecipitationLook
{
	/// <summary>
	/// These are public mutable fields on a struct, so assigning a look copies all ten values, and
	/// editing the copy leaves the source unchanged.
	/// </summary>
	public float RainWidth, RainLength, RainOpacity, RainSpeed, RainDensity;
	public float SnowSize, SnowOpacity, SnowSpeed, SnowDensity, SnowSway;

	/// <summary>
	/// Default is an expression-bodied property, so each read builds a new struct and queries
	/// Engine_Switches again; a changed switch value appears on the next read.
	/// </summary>
	public static DynamicPrecipitationLook Default => new()
	{
		RainWidth = Engine_Switches.Float("dynamic_sky_rain_width", 0.004f),
		RainLength = Engine_Switches.Float("dynamic_sky_rain_length", 0.35f),
		RainOpacity =
			Engine_Switches.Float("dynamic_sky_rain_opacity", 0.18f),
		RainSpeed = Engine_Switches.Float("dynamic_sky_rain_speed", 16f),
		RainDensity =
			Engine_Switches.Float("dynamic_sky_rain_density", 0.6f),
		SnowSize = Engine_Switches.Float("dynamic_sky_snow_size", 0.018f),
		SnowOpacity =
			Engine_Switches.Float("dynamic_sky_snow_opacity", 0.8f),
		SnowSpeed = Engine_Switches.Float("dynamic_sky_snow_speed", 0.9f),
		SnowDensity =
			Engine_Switches.Float("dynamic_sky_snow_density", 0.7f),
		SnowSway = Engine_Switches.Float("dynamic_sky_snow_sway", 0.3f)
	};
}

internal static class PrecipitationNames
{
    /// <summary>
    /// Each name here is the same text as its field name.
    /// </summary>
    public static readonly StringName fall_speed = "fall_speed";
    public static readonly StringName size_jitter = "size_jitter";
    public static readonly StringName speed_jitter = "speed_jitter";
    public static readonly StringName sway = "sway";
    public static readonly StringName motion_time = "motion_time";
    public static readonly StringName wind_scale = "wind_scale";

    public static readonly StringName wind_offset = "wind_offset";
    public static readonly StringName particle_size = "particle_size";
    public static readonly StringName particle_colour = "particle_colour";

    public static readonly StringName box = "box";
    public static readonly StringName box_far = "box_far";
    public static readonly StringName depth_fade = "depth_fade";
    public static readonly StringName min_pixels = "min_pixels";
    public static readonly StringName max_pixels = "max_pixels";

    public static readonly StringName near_fraction = "near_fraction";
    public static readonly StringName lightning_flash = "lightning_flash";
    public static readonly StringName fog_tint = "fog_tint";
    public static readonly StringName shelter_on = "shelter_on";
    public static readonly StringName shelter_box = "shelter_box";
    public static readonly StringName shelter_on_second = "shelter_on_second";
    public static readonly StringName shelter_box_second = "shelter_box_second";
}
