/*
 * Keeps two static layers of section-to-key-to-value maps in memory: a user layer filled by Load
 * or LoadFromText, and a defaults layer filled only by LoadDefaultsFromText. The first Get, Set or
 * Save calls Load from the config path if no user layer was loaded yet. A lookup checks the user
 * layer, then the defaults, then the caller's fallback. Set calls change only the user layer, and
 * Save rewrites that whole layer to the path recorded at load time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Peldelix.Launcher.Core;

// A small sectioned ini reader/writer: sections instead of one flat key/value
// namespace, case-sensitive keys and values, and an optional defaults layer
// that sits UNDER the user's file (LauncherPaths.GetConfigPath), so a user
// file that omits a key still gets the default value.
//
// Round trip: Save() writes the user's sections back out. Comments in the
// source file are dropped — the file is rewritten wholesale.
public static class Ini
{
    private static readonly Dictionary<string, Dictionary<string, string>> Sections = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Dictionary<string, string>> Defaults = new(StringComparer.Ordinal);
    /// <summary>
    /// Save writes here; every user-layer load sets it, and for LoadFromText it is the caller's
    /// writePath rather than any source file.
    /// </summary>
    private static string _loadedPath = string.Empty;
    /// <summary>
    /// Only user-layer loads set this, so priming defaults alone still lets the first Get read the
    /// user file.
    /// </summary>
    private static bool _loaded;

    public static void Load(string path = null)
    {
        var resolved = path ?? LauncherPaths.GetConfigPath();
        // A missing file yields an empty user layer that still counts as loaded, so a later Save
        // creates the file at this path.
        var lines = File.Exists(resolved) ? File.ReadLines(resolved) : Array.Empty<string>();
        LoadFromLines(lines, resolved);
    }

    // Parse a whole config string; Save() then writes to writePath.
    public static void LoadFromText(string text, string writePath)
    {
        LoadFromLines(text.Replace("\r\n", "\n").Split('\n'), writePath);
    }

    // Seam for the unit test: prime the defaults layer without a game folder.
    public static void LoadDefaultsFromText(string text)
    {
        Defaults.Clear();
        ParseInto(Defaults, text.Replace("\r\n", "\n").Split('\n'));
    }

    private static void LoadFromLines(IEnumerable<string> lines, string writePath)
    {
        _loadedPath = writePath;
        Sections.Clear();
        // Sections is cleared first, so each load replaces the previous user layer instead of
        // merging into it.
        _loaded = true;
        ParseInto(Sections, lines);
    }

    private static void ParseInto(Dictionary<string, Dictionary<string, string>> target, IEnumerable<string> lines)
    {
        // Keys that appear before any header go into the "" section, which Save writes without a
        // header.
        var current = string.Empty;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#')
            {
                continue;
            }

            // The header name is trimmed, so "[ video ]" becomes section "video"; an unclosed
            // "[video" is not a header and is dropped unless it contains '='.
            if (line[0] == '[' && line[^1] == ']')
            {
                current = line[1..^1].Trim();
                continue;
            }

            // Only the first '=' splits, so "args=-a=1" gives key "args" and value "-a=1"; lines
            // without '=' are ignored.
            var eq = line.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (key.Length == 0)
            {
                continue;
            }

            if (!target.TryGetValue(current, out var section))
            {
                section = new Dictionary<string, string>(StringComparer.Ordinal);
                target[current] = section;
            }

            // A repeated key in the same section keeps its last value.
            section[key] = value;
        }
    }

    private static void EnsureLoaded()
    {
        if (!_loaded)
        {
            Load();
        }
    }

    public static string GetString(string key, string fallback, string section)
    {
        EnsureLoaded();
        // An empty value counts as missing, so "width=" in the user file falls through to the
        // defaults and then to fallback.
        if (Sections.TryGetValue(section, out var user) && user.TryGetValue(key, out var userValue) && !string.IsNullOrEmpty(userValue))
        {
            return userValue;
        }

        if (Defaults.TryGetValue(section, out var defaults) && defaults.TryGetValue(key, out var defaultValue) && !string.IsNullOrEmpty(defaultValue))
        {
            return defaultValue;
        }

        return fallback;
    }

    // Every effective key/value for a section — the defaults layer first, the
    // user's file over it (GetString semantics, whole section).
    public static IReadOnlyDictionary<string, string> GetSection(string section)
    {
        EnsureLoaded();
        // Unlike GetString, an empty user value here does override a default, and with no defaults
        // section the live user map is returned.
        var hasUser = Sections.TryGetValue(section, out var user);
        if (!Defaults.TryGetValue(section, out var defaults))
        {
            return hasUser ? user : new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var effective = new Dictionary<string, string>(defaults, StringComparer.Ordinal);
        if (hasUser)
        {
            foreach (var (key, value) in user)
            {
                effective[key] = value;
            }
        }

        return effective;
    }

    public static bool GetBool(string key, bool fallback, string section)
    {
        // Matching is case-insensitive: "Yes" becomes "yes" and gives true, while an unrecognised
        // value such as "2" gives false rather than the fallback.
        var value = GetString(key, fallback ? "true" : "false", section).ToLowerInvariant();
        return value is "1" or "true" or "yes" or "on";
    }

    public static int GetInt(string key, int fallback, string section)
    {
        // An unparsable value such as "12px" returns fallback; a missing key parses the fallback's
        // own invariant-culture text.
        return int.TryParse(GetString(key, fallback.ToString(CultureInfo.InvariantCulture), section),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    public static void SetString(string key, string value, string section)
    {
        EnsureLoaded();
        if (!Sections.TryGetValue(section, out var user))
        {
            user = new Dictionary<string, string>(StringComparer.Ordinal);
            Sections[section] = user;
        }

        user[key] = value;
    }

    public static void SetBool(string key, bool value, string section)
    {
        SetString(key, value ? "true" : "false", section);
    }

    public static void SetInt(string key, int value, string section)
    {
        SetString(key, value.ToString(CultureInfo.InvariantCulture), section);
    }

    public static void Save()
    {
        EnsureLoaded();
        // EnsureLoaded has already set _loadedPath, so the config path is used here only when
        // LoadFromText received an empty or null writePath.
        var path = string.IsNullOrEmpty(_loadedPath) ? LauncherPaths.GetConfigPath() : _loadedPath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var builder = new StringBuilder();
        // The headerless "" section goes first so its keys stay headerless on reload.
        foreach (var (sectionName, values) in Sections.OrderBy(s => s.Key.Length > 0))
        {
            if (sectionName.Length > 0)
            {
                builder.Append('[').Append(sectionName).Append("]\n");
            }

            foreach (var (key, value) in values)
            {
                builder.Append(key).Append('=').Append(value).Append('\n');
            }

            // The blank line between sections is skipped by ParseInto when the file is read back.
            builder.Append('\n');
        }

        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }
}
