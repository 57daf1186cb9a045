using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldelix.Core;

namespace Peldelix.Launcher.Core;

/// <summary>The runtime config as one title's settings table fills it.</summary>
public static partial class RuntimeConfig
{
    /// <summary>
    /// Writes the values that belong in <paramref name="title"/>'s file: every key except the
    /// settings another title owns.
    /// </summary>
    public static bool WriteValuesForTitle(Engine_Title title, string path, IEnumerable<KeyValuePair<string, string>> values, out string error)
    {
        var owned = RuntimeCVarSet.All.Where(definition => !definition.AppliesTo(title))
            .Select(definition => definition.Name).ToHashSet(StringComparer.Ordinal);
        // A name another title owns stays only if this title also has a row of that name.
        owned.ExceptWith(RuntimeCVarSet.For(title).Select(definition => definition.Name));
        return WriteValues(path, values.Where(pair => !owned.Contains(pair.Key)), out error);
    }

    /// <summary>
    /// Makes sure <paramref name="title"/>'s config file exists and holds a value for each of its
    /// settings: missing roots get the title's own folders, the desktop graphics preset is seeded or
    /// upgraded, other missing settings get their defaults.
    /// Other values already in the file are kept. The file is written only when something changed.
    /// </summary>
    public static bool EnsureDefaultsForTitle(Engine_Title title, string path, out string error)
    {
        error = string.Empty;
        SortedDictionary<string, string> values;
        try { values = ReadValues(path); }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }

        var before = new Dictionary<string, string>(values, StringComparer.Ordinal);
        PopulateDefaultRoots(values, title);
        // A fresh profile starts on the recommended graphics preset, and one written under an older
        // preset revision is brought up to this build's; the tables fill in the rest.
        DesktopGraphicsPresets.ApplyInitialPresetOnce(values);
        DesktopGraphicsPresets.Upgrade(values);
        foreach (RuntimeCVarDefinition definition in RuntimeCVarSet.For(title))
            values.TryAdd(definition.Name, definition.DefaultValue);
        bool changed = !File.Exists(path) || values.Count != before.Count
            || values.Any(pair => !before.TryGetValue(pair.Key, out string? was) || was != pair.Value);

        return !changed || WriteValuesForTitle(title, path, values, out error);
    }

    /// <summary>
    /// Fills a missing or empty game_data_root and cache_root with the folders of the title whose
    /// config file <paramref name="path"/> is.
    /// </summary>
    public static void PopulateDefaultRoots(IDictionary<string, string> values, string path)
        => PopulateDefaultRoots(values, Engine_Title.All.FirstOrDefault(title =>
            string.Equals(Path.GetFileName(path), title.ConfigFileName, StringComparison.OrdinalIgnoreCase)) ?? Engine_Title.Active);

    private static void PopulateDefaultRoots(IDictionary<string, string> values, Engine_Title title)
    {
        if (!values.TryGetValue("game_data_root", out string? game) || string.IsNullOrWhiteSpace(game))
            values["game_data_root"] = Installer.GetGameDataDirectoryPath(title);
        if (!values.TryGetValue("cache_root", out string? cache) || string.IsNullOrWhiteSpace(cache))
            values["cache_root"] = title.CacheDirectory;
    }
}
