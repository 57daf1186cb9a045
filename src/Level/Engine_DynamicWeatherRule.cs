using Peldelix.Core;
using System;
using System.Collections.Generic;

namespace Peldelix.Level;

/// <summary>
/// What a level's weather does on load: random, the theme's, none, or a fixed preset, with the reason for the choice.
/// </summary>
public readonly record struct DynamicWeatherRule(
    DynamicWeatherMode Mode, DynamicWeatherPreset Preset, string Reason)
{
    /// <summary>Random outdoor weather. C#: DynamicWeatherMode.Random.</summary>
    public static readonly DynamicWeatherRule Random = new(
        DynamicWeatherMode.Random, DynamicWeatherPreset.Theme, "random");

    public static readonly DynamicWeatherRule Theme
        = new(DynamicWeatherMode.Theme, DynamicWeatherPreset.Theme, "theme");

    public static readonly DynamicWeatherRule None
        = new(DynamicWeatherMode.None, DynamicWeatherPreset.Clear, "interior");

    public static DynamicWeatherRule Fixed(DynamicWeatherPreset preset, string reason)
        => new(DynamicWeatherMode.Fixed, preset, reason);
}

/// <summary>
/// Decides the sky weather for a level on load, and rolls and drifts outdoor presets.
/// </summary>
public static class Engine_DynamicWeatherRules
{
    public static readonly float ChangeMinutes = Engine_Switches.Float(
        "dynamic_sky_weather_change_minutes", 20f);

    /// <summary>The active title's rule if it gives one, otherwise None for caves and tombs and Random elsewhere.</summary>
    public static DynamicWeatherRule Resolve(LevelEntry level)
    {
        // Lowercased so the group test matches regardless of case; it is only used after the title
        // rule declines.
        string group = level.Group.ToLowerInvariant();
        // A title's rule wins over the group, so a title can give a cave or tomb weather.
        if (Engine_TitleGame.Active.WeatherRule(level) is { } rule)
        {
            return rule;
        }

        if (group is "caves" or "tombs")
        {
            return DynamicWeatherRule.None;
        }

        return DynamicWeatherRule.Random;
    }

    /// <summary>A weighted random outdoor preset, from a table heavy on clear and partly cloudy.</summary>
    public static DynamicWeatherPreset Roll(System.Random random)
    {
        // Weights need not sum to 100; the roll scales to whatever they total.
        float total = 0;
        foreach (var (_, weight) in OutdoorTable)
        {
            total += weight;
        }

        // NextDouble is below 1, so the roll is below the total. Example: roll 45 leaves 15 after
        // Clear and -15 after PartlyCloudy, so PartlyCloudy wins. A roll of 0 returns Clear.
        float roll = (float)random.NextDouble() * total;
        foreach (var (preset, weight) in OutdoorTable)
        {
            roll -= weight;
            if (roll <= 0)
            {
                return preset;
            }
        }

        // Reached only if float rounding leaves the roll just above zero after the last entry.
        return DynamicWeatherPreset.PartlyCloudy;
    }

    /// <summary>A neighbouring preset. A preset without neighbours, such as Theme, falls back to an outdoor roll.</summary>
    public static DynamicWeatherPreset Drift(DynamicWeatherPreset current, System.Random random)
    {
        // Theme, any preset missing from the table, and an empty list all fall back to a fresh
        // weighted roll.
        if (!Neighbours.TryGetValue(current, out DynamicWeatherPreset[]? next) || next.Length == 0)
        {
            return Roll(random);
        }

        // Each neighbour is equally likely. Most lists include the current preset so the weather
        // can hold, but Fog's does not, so Fog always changes.
        return next[random.Next(next.Length)];
    }

    /// <summary>
    /// Order matters only for which preset a roll lands on at a weight boundary.
    /// </summary>
    private static readonly (DynamicWeatherPreset Preset, float Weight)[] OutdoorTable =
    {
        (DynamicWeatherPreset.Clear, 30),
        (DynamicWeatherPreset.PartlyCloudy, 30),
        (DynamicWeatherPreset.Cloudy, 15),
        (DynamicWeatherPreset.Overcast, 9),
        (DynamicWeatherPreset.Fog, 5),
        (DynamicWeatherPreset.Rain, 8),
        (DynamicWeatherPreset.Storm, 3),
    };

    /// <summary>Adjacent states; a drift never leaps from clear to a storm.</summary>
    private static readonly Dictionary<DynamicWeatherPreset, DynamicWeatherPreset[]> Neighbours = new()
    {
        [DynamicWeatherPreset.Clear] = [DynamicWeatherPreset.Clear, DynamicWeatherPreset.PartlyCloudy],
        [DynamicWeatherPreset.PartlyCloudy] = [DynamicWeatherPreset.Clear, DynamicWeatherPreset.PartlyCloudy, DynamicWeatherPreset.Cloudy],
        [DynamicWeatherPreset.Cloudy] = [DynamicWeatherPreset.PartlyCloudy, DynamicWeatherPreset.Cloudy, DynamicWeatherPreset.Overcast, DynamicWeatherPreset.Fog],
        [DynamicWeatherPreset.Overcast] = [DynamicWeatherPreset.Cloudy, DynamicWeatherPreset.Overcast, DynamicWeatherPreset.Rain, DynamicWeatherPreset.Fog],
        [DynamicWeatherPreset.Fog] = [DynamicWeatherPreset.Cloudy, DynamicWeatherPreset.Overcast, DynamicWeatherPreset.PartlyCloudy],
        [DynamicWeatherPreset.Rain] = [DynamicWeatherPreset.Overcast, DynamicWeatherPreset.Rain, DynamicWeatherPreset.Storm, DynamicWeatherPreset.Cloudy],
        [DynamicWeatherPreset.Storm] = [DynamicWeatherPreset.Rain, DynamicWeatherPreset.Storm, DynamicWeatherPreset.Overcast],
    };
}
