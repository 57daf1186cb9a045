/*
 * Decoded weather settings for a level: rain, snow, wind and ground mist, each with a Has flag.
 * Every value defaults to 0 except SourceTimeOfDay, which starts at -1 as in the sky and cloud
 * themes.
 */
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>
/// A level's decoded weather settings: rain, snow, wind and ground mist.
/// </summary>
public sealed class WeatherTheme
{
    public bool HasAny { get; set; }
    public bool HasRain { get; set; }
    public bool HasSnow { get; set; }
    public bool HasWind { get; set; }
    public bool HasGroundMist { get; set; }
    public float RainDensity { get; set; }
    public float RainSize { get; set; }
    public float SnowFallSpeed { get; set; }
    public float SnowSize { get; set; }
    /// <summary>
    /// Min and Max are stored independently, and nothing here checks that Min is not larger than
    /// Max.
    /// </summary>
    public float WindStrengthMin { get; set; }
    public float WindStrengthMax { get; set; }
    public float WindStrengthVariation { get; set; }
    public float WindXyRotationMin { get; set; }
    public float WindXyRotationMax { get; set; }
    public float WindElevationMin { get; set; }
    public float WindElevationMax { get; set; }
    public float WindChangeFrequency { get; set; }
    public float WindChangeDuration { get; set; }
    public float WindDirectionVariation { get; set; }
    public float GroundMistStrength { get; set; }
    /// <summary>
    /// -1 stays in place until something assigns a time.
    /// </summary>
    public float SourceTimeOfDay { get; set; } = -1f;
}
