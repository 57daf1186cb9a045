using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// One entry of a settings file: its name, the section (table) it sits in, its text, and that
/// text split at commas into items.
/// </summary>
public sealed class PubGameSetting
{
    public string Section { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;

    /// <summary>
    /// "1, x ,3" gives "1", "x" and "3"; an empty value gives no items.
    /// </summary>
    public List<string> Items { get; init; } = new();
}

/// <summary>
/// A parsed settings.xml: every entry in file order, grouped by section on request, and the
/// game's index when the file names one.
/// </summary>
public sealed class PubGameSettings
{
    /// <summary>Null when the file does not name one.</summary>
    public int? GameIndex { get; set; }

    public List<PubGameSetting> All { get; } = new();

    /// <summary>
    /// A new case-insensitive dictionary of one section's entries, so a caller may change it
    /// freely. Section and entry names compare ignoring case; where a name repeats, the first
    /// entry is kept. A section the file lacks gives an empty dictionary.
    /// </summary>
    public Dictionary<string, PubGameSetting> Section(string name)
    {
        var settings = new Dictionary<string, PubGameSetting>(StringComparer.OrdinalIgnoreCase);
        foreach (PubGameSetting setting in All)
        {
            if (string.Equals(setting.Section, name, StringComparison.OrdinalIgnoreCase))
            {
                settings.TryAdd(setting.Name, setting);
            }
        }

        return settings;
    }
}
