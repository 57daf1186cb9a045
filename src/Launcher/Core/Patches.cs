/*
 * Keeps the list of launch patches, each a named bool or int setting with a description. The list
 * is loaded lazily once from the ini "Patches" section, or Init replaces it with entries parsed
 * from downloaded source text, falling back to the ini when that yields nothing.
 * GetPatchLaunchArguments turns each patch into a "--name=value" argument and writes its value,
 * description and type back to the ini, so a later offline load rebuilds the same list.
 * PatchSource pulls names, int defaults and descriptions out of REXCVAR_DEFINE_BOOL and
 * REXCVAR_DEFINE_INT32 macro calls with regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Godot-free patch collection, constructible by headless audits.
/// </summary>
public sealed class Patches
{
    private readonly List<Patch> _patches = [];
    /// <summary>
    /// Set by both the lazy loader and Init, so a list supplied by Init is not later replaced by an
    /// ini load.
    /// </summary>
    private bool _loaded;

    public IReadOnlyList<Patch> Items
    {
        get
        {
            // Reading Items, or HasPatches which uses it, can trigger the first ini load.
            EnsurePatchStateLoaded();
            return _patches;
        }
    }

    public bool HasPatches => Items.Count > 0;

    /// <summary>
    /// Loads saved patches from config.ini without fetching any remote
    /// sources. Headless operations intentionally avoid the network.
    /// </summary>
    public void EnsurePatchStateLoaded()
    {
        if (_loaded) return;

        // The flag is set before loading, so a load that throws is not retried on the next access.
        _loaded = true;
        LoadPatchesFromIni();
    }

    //
    // Initialize the patch list using the online data.
    //
    public void Init(string onlineResponse)
    {
        // Any list loaded earlier is discarded, including one loaded lazily.
        _patches.Clear();
        _loaded = true;

        if (!string.IsNullOrEmpty(onlineResponse))
        {
            List<Patch> parsed = PatchSource.ParseResponse(onlineResponse);

            if (parsed.Count > 0)
            {
                _patches.AddRange(parsed);
                return;
            }
        }

        // Reached when the response is null, empty, or contains no recognised macro calls.
        LoadPatchesFromIni();
    }

    //
    // Retrieve the patches from the config file.
    //
    private void LoadPatchesFromIni()
    {
        Ini.Load();

        foreach (var (name, valueRaw) in Ini.GetSection("Patches"))
        {
            // Description and type come from companion sections keyed "name_desc" and "name_type";
            // a missing type defaults to "bool".
            string desc = Ini.GetString(name + "_desc", "Patch loaded from config", "PatchDescriptions");
            string type = Ini.GetString(name + "_type", "bool", "PatchTypes");
            var patch = new Patch { Name = name, Description = desc, Type = type };

            // An int value that does not parse becomes 0. Any other type is read as a flag that is
            // enabled only for "1", "true", "yes" or "on", compared case-insensitively.
            if (type == "int")
            {
                patch.IntValue = int.TryParse(
                    valueRaw,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int parsedInt) ? parsedInt : 0;
            }
            else
            {
                string lower = valueRaw.ToLowerInvariant();
                patch.Enabled = lower is "1" or "true" or "yes" or "on";
            }

            _patches.Add(patch);
        }
    }

    //
    // Returns launch args for the game and saves the patch values.
    //
    public List<string> GetPatchLaunchArguments()
    {
        EnsurePatchStateLoaded();

        var args = new List<string>();

        foreach (var patch in _patches)
        {
            // A patch named "foo" that is enabled yields "--foo=true". A type other than bool or
            // int produces no argument and no stored value, though its description and type are
            // still saved.
            if (patch.Type == "bool")
            {
                args.Add($"--{patch.Name}=" + (patch.Enabled ? "true" : "false"));
                Ini.SetBool(patch.Name, patch.Enabled, "Patches");
            }
            else if (patch.Type == "int")
            {
                args.Add($"--{patch.Name}="
                    + patch.IntValue.ToString(CultureInfo.InvariantCulture));
                Ini.SetInt(patch.Name, patch.IntValue, "Patches");
            }

            Ini.SetString(patch.Name + "_desc", patch.Description, "PatchDescriptions");
            Ini.SetString(patch.Name + "_type", patch.Type, "PatchTypes");
        }

        return args;
    }

    /// <summary>String for game launch.</summary>
    public string GetPatchLaunchConfig()
    {
        // Every argument is prefixed with a space, so the result starts with one, e.g. " --a=true
        // --b=3"; building it also writes the patch values back to the ini.
        string config = string.Empty;

        foreach (string arg in GetPatchLaunchArguments())
        {
            config += " " + arg;
        }

        return config;
    }
}

public static class PatchSource
{
    /// <summary>
    /// Captures the name (group 1) and the quoted description in the fourth argument (group 2); the
    /// two middle arguments, including any default, are not captured.
    /// </summary>
    private static readonly Regex BoolPattern = new(
        @"REXCVAR_DEFINE_BOOL\(([^,]+),\s*[^,]+,\s*[^,]+,\s*""([^""]+)""\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Four-argument int form: name, default, an uncaptured third argument, then the quoted
    /// description.
    /// </summary>
    private static readonly Regex IntPattern = new(
        @"REXCVAR_DEFINE_INT32\(([^,]+),\s*([^,]+),\s*[^,]+,\s*""([^""]+)""\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Three-argument int form where the description is quoted in the third position and anything
    /// after it is skipped.
    /// </summary>
    private static readonly Regex IntPatternAlt = new(
        @"REXCVAR_DEFINE_INT32\(([^,]+),\s*([^,]+),\s*""([^""]+)""[^)]*\)",
        RegexOptions.Compiled);

    //
    // Return patches location.
    //
    public static string GetPatchesLocation()
    {
        // Returns the location saved in the "Github" section, or the built-in default when no
        // location is stored there.
        return Ini.GetString(
            "PatchesLocation",
            "https://raw.githubusercontent.com/example-owner/example-project/main/src/hooks.cpp",
            "Github");
    }

    //
    // Process GitHub patch page: read name attribute and description.
    //
    public static List<Patch> ParseResponse(string responseData)
    {
        var patches = new List<Patch>();

        foreach (Match match in BoolPattern.Matches(responseData))
        {
            patches.Add(new Patch
            {
                Name = match.Groups[1].Value,
                Description = match.Groups[2].Value,
                Type = "bool",
            });
        }

        foreach (Match match in IntPattern.Matches(responseData))
        {
            patches.Add(new Patch
            {
                Name = match.Groups[1].Value,
                Description = match.Groups[3].Value,
                Type = "int",
                IntValue = ParseDefault(match.Groups[2].Value),
            });
        }

        // Names already collected as int patches, by IntPattern or by an earlier match in this
        // loop, are skipped.
        foreach (Match match in IntPatternAlt.Matches(responseData))
        {
            string name = match.Groups[1].Value;
            bool duplicate = false;
            foreach (Patch existing in patches)
            {
                if (existing.Name == name && existing.Type == "int")
                {
                    duplicate = true;
                    break;
                }
            }

            if (!duplicate)
            {
                patches.Add(new Patch
                {
                    Name = name,
                    Description = match.Groups[3].Value,
                    Type = "int",
                    IntValue = ParseDefault(match.Groups[2].Value),
                });
            }
        }

        return patches;
    }

    private static int ParseDefault(string raw)
    {
        // Anything int.TryParse rejects after trimming, such as "0x10" or "5 * 2", becomes 0.
        return int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : 0;
    }
}
