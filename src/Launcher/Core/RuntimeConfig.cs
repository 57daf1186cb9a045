using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Peldelix.Core;

namespace Peldelix.Launcher.Core;

/// <summary>
/// A title's runtime config file (peldelix.toml, refiii.toml): one <c>name = value</c> row per
/// cvar. Values are handed around as strings keyed by cvar name; on write, a string-typed cvar is
/// quoted and the others are written bare, as the settings tables type them.
/// </summary>
public static partial class RuntimeConfig
{
    /// <summary>The table definitions by name, for typing values on write. Mod bindings are all strings.</summary>
    private static readonly Lazy<Dictionary<string, RuntimeCVarDefinition>> Known = new(() =>
    {
        var known = new Dictionary<string, RuntimeCVarDefinition>(StringComparer.Ordinal);
        foreach (RuntimeCVarDefinition definition in RuntimeCVars.Definitions.Concat(RuntimeCVarsGodot.Definitions))
            known.TryAdd(definition.Name, definition);
        return known;
    });

    /// <summary>
    /// The values the file at <paramref name="path"/> holds; empty when there is no file. Table
    /// headers and comments are skipped, quoted strings are unquoted.
    /// </summary>
    public static SortedDictionary<string, string> ReadValues(string path)
    {
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return values;

        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == '[')
                continue;
            int equals = line.IndexOf('=');
            if (equals <= 0)
                continue;
            string key = line[..equals].Trim().Trim('"');
            if (key.Length == 0)
                continue;
            values[key] = ParseValue(line[(equals + 1)..].Trim());
        }
        return values;
    }

    /// <summary>Writes <paramref name="values"/> to <paramref name="path"/>, replacing the file whole.</summary>
    public static bool WriteValues(string path, IEnumerable<KeyValuePair<string, string>> values, out string error)
    {
        error = string.Empty;
        try
        {
            var text = new StringBuilder();
            foreach (var (key, value) in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                text.Append(key).Append(" = ").Append(FormatValue(key, value ?? string.Empty)).Append('\n');

            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // Written beside the file first, so a failed write leaves the old file whole.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
            File.Move(temporary, path, true);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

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
    /// settings: missing roots get the title's own folders, other missing settings their defaults.
    /// Values already in the file are kept. The file is written only when something was added.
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

        bool changed = !File.Exists(path);
        int before = values.Count;
        PopulateDefaultRoots(values, title);
        foreach (RuntimeCVarDefinition definition in RuntimeCVarSet.For(title))
            values.TryAdd(definition.Name, definition.DefaultValue);
        changed |= values.Count != before;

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

    /// <summary>
    /// "true" or "false" for the spellings the runtime reads as a bool (true/false in any case,
    /// 1/0, quoted or not); any other value comes back trimmed and unquoted.
    /// </summary>
    public static string NormalizeBoolValue(string value)
    {
        string text = (value ?? string.Empty).Trim().Trim('"');
        if (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1")
            return "true";
        if (text.Equals("false", StringComparison.OrdinalIgnoreCase) || text == "0")
            return "false";
        return text;
    }

    /// <summary>The window and screen settings: size, aspect, monitor, fullscreen and sync.</summary>
    public static bool IsDisplayCVar(string name)
        => name.StartsWith("display_", StringComparison.Ordinal)
           || name is "fullscreen" or "borderless" or "monitor" or "window_width" or "window_height" or "vsync" or "vsync_mode";

    private static string ParseValue(string text)
    {
        if (text.Length > 0 && text[0] == '"')
        {
            var value = new StringBuilder();
            for (int index = 1; index < text.Length; index++)
            {
                char character = text[index];
                if (character == '"')
                    break;
                if (character == '\\' && index + 1 < text.Length)
                {
                    char escaped = text[++index];
                    switch (escaped)
                    {
                        case 'n': value.Append('\n'); break;
                        case 't': value.Append('\t'); break;
                        case 'r': value.Append('\r'); break;
                        case 'u' when index + 4 < text.Length
                            && int.TryParse(text.AsSpan(index + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code):
                            value.Append((char)code);
                            index += 4;
                            break;
                        default: value.Append(escaped); break;
                    }
                    continue;
                }
                value.Append(character);
            }
            return value.ToString();
        }
        if (text.Length > 0 && text[0] == '\'')
        {
            int close = text.IndexOf('\'', 1);
            return close < 0 ? text[1..] : text[1..close];
        }
        int comment = text.IndexOf('#');
        return (comment < 0 ? text : text[..comment]).Trim();
    }

    private static string FormatValue(string key, string value)
    {
        RuntimeCVarType type = Known.Value.TryGetValue(key, out RuntimeCVarDefinition? definition)
            ? definition.Type
            : RuntimeCVarType.String;
        string bare = value.Trim();
        switch (type)
        {
            case RuntimeCVarType.Bool when NormalizeBoolValue(bare) is "true" or "false":
                return NormalizeBoolValue(bare);
            case RuntimeCVarType.Int when long.TryParse(bare, NumberStyles.Integer, CultureInfo.InvariantCulture, out _):
                return bare;
            case RuntimeCVarType.Double when double.TryParse(bare, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number):
                return bare;
        }
        var quoted = new StringBuilder("\"");
        foreach (char character in value)
        {
            switch (character)
            {
                case '"': quoted.Append("\\\""); break;
                case '\\': quoted.Append("\\\\"); break;
                case '\n': quoted.Append("\\n"); break;
                case '\r': quoted.Append("\\r"); break;
                case '\t': quoted.Append("\\t"); break;
                default:
                    if (char.IsControl(character)) quoted.Append("\\u").Append(((int)character).ToString("X4", CultureInfo.InvariantCulture));
                    else quoted.Append(character);
                    break;
            }
        }
        return quoted.Append('"').ToString();
    }
}
