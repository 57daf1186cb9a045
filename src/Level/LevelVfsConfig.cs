using System;
using System.Collections.Generic;
using System.Text;
using Godot;

namespace Peldelix.Level;

/// <summary>
/// Parsed `level.vfsconfig`: every bank path in config order, plus the banks
/// sorted into texture-body, model and streaming lists.
/// </summary>
public sealed class LevelVfsConfig
{
    /// <summary>Bank paths in config order.</summary>
    public List<string> BankPaths { get; } = new();

    /// <summary>Banks in the `level_textures` group other than texture headers
    /// and `1024mip0` banks.</summary>
    public List<string> TextureBodyBanks { get; } = new();
    /// <summary>
    /// Banks outside level_textures whose path contains "model" and not "streaming".
    /// </summary>
    public List<string> ModelBanks { get; } = new();
    /// <summary>
    /// Banks outside level_textures whose path contains "streaming". This is checked before
    /// "model", so a path with both words lands only here.
    /// </summary>
    public List<string> StreamingBanks { get; } = new();
}

public static class Engine_LevelVfsConfig
{
    public const string FileName = "level.vfsconfig";

    /// <summary>
    /// Parse the config by **scanning tags**, not with an XML parser or a tag
    /// stack. The only nesting that matters is whether a `Bank` sits inside
    /// the `level_textures` group, which a `Group` depth counter answers.
    /// Attribute values are read between plain double quotes.
    /// </summary>
    public static LevelVfsConfig Parse(string text)
    {
        var config = new LevelVfsConfig();
        // Cleared when the depth falls below that of the level_textures group. Groups nested
        // inside level_textures therefore still count as texture banks.
        bool inTextureGroup = false;
        int groupDepth = 0;
        int textureGroupDepth = 0;

        int i = 0;
        while (i < text.Length)
        {
            int open = text.IndexOf('<', i);
            if (open < 0)
            {
                break;
            }
            // A '<' with no later '>' ends the parse, and anything after it is ignored.
            int close = text.IndexOf('>', open);
            if (close < 0)
            {
                break;
            }

            // Comments neither open nor close an element; skip to their end.
            if (open + 3 < text.Length
                && text[open + 1] == '!' && text[open + 2] == '-' && text[open + 3] == '-')
            {
                int commentEnd = text.IndexOf("-->", open + 4, StringComparison.Ordinal);
                i = commentEnd < 0 ? text.Length : commentEnd + 3;
                continue;
            }

            if (open + 1 < text.Length && text[open + 1] == '/')
            {
                // Only a closing `Group` tag changes the depth.
                if (StartsWithAt(text, open + 2, "Group"))
                {
                    // Unmatched closing tags can drive the depth below 0. The depth test still
                    // clears the flag.
                    groupDepth--;
                    if (groupDepth < textureGroupDepth)
                    {
                        inTextureGroup = false;
                    }
                }
                i = close + 1;
                continue;
            }

            // The name ends at whitespace, '/' or the tag's '>'. For example, "<Bank/>" gives
            // "Bank".
            int nameStart = open + 1;
            int nameEnd = nameStart;
            while (nameEnd < close && text[nameEnd] != ' ' && text[nameEnd] != '/'
                   && text[nameEnd] != '\t' && text[nameEnd] != '\n' && text[nameEnd] != '\r')
            {
                nameEnd++;
            }
            string tag = text[nameStart..nameEnd];

            if (tag.Equals("Group", StringComparison.OrdinalIgnoreCase))
            {
                groupDepth++;
                if (ExtractAttribute(text, open, close, "ID")
                    .Equals("level_textures", StringComparison.OrdinalIgnoreCase))
                {
                    if (!inTextureGroup)
                    {
                        textureGroupDepth = groupDepth;
                    }
                    inTextureGroup = true;
                }
            }
            else if (tag.Equals("Bank", StringComparison.OrdinalIgnoreCase))
            {
                string path = ExtractAttribute(text, open, close, "Path");
                // A Bank without a Path value is skipped and appears in no list.
                if (path.Length != 0)
                {
                    config.BankPaths.Add(path);
                    string lower = path.ToLowerInvariant();
                    if (inTextureGroup)
                    {
                        // Header and 1024mip0 banks in the texture group appear only in BankPaths,
                        // never in the model or streaming lists.
                        if (!lower.Contains("texture_headers") && !lower.Contains("1024mip0"))
                        {
                            config.TextureBodyBanks.Add(path);
                        }
                    }
                    else if (lower.Contains("streaming"))
                    {
                        config.StreamingBanks.Add(path);
                    }
                    else if (lower.Contains("model"))
                    {
                        config.ModelBanks.Add(path);
                    }
                }
            }
            // Containers/directories and anything else: nothing to record.

            i = close + 1;
        }

        return config;
    }

    /// <summary>
    /// Ordered per-level candidates: the level's scenario folder
    /// (`DefaultScenario` when none is set) first, then the bare level folder.
    /// First hit wins; later candidates are not fetched.
    /// </summary>
    public static IEnumerable<string> CandidatePaths(LevelEntry level)
    {
        string world = level.World.ToLowerInvariant();
        string levelPath = level.LevelPath.ToLowerInvariant();
        string scenario = (level.Scenario.Length != 0
            ? level.Scenario : "DefaultScenario").ToLowerInvariant();
        // World "Alpha" and level "Map01" with no scenario give
        // "worlds/alpha/map01/defaultscenario/level.vfsconfig".
        yield return $"worlds/{world}/{levelPath}/{scenario}/{FileName}";
        yield return $"worlds/{world}/{levelPath}/{FileName}";
    }

    /// <summary>
    /// Read and parse the level's `level.vfsconfig` through `read`, trying each
    /// candidate as given and with a `data/` prefix. Returns whether one was
    /// found; on success the parsed config and the path that answered are
    /// reported.
    /// </summary>
    public static bool TryRead(
        LevelEntry level, Func<string, byte[]> read,
        out LevelVfsConfig config, out string configPath)
    {
        // Assigned before the loop so a failed lookup returns an empty config and an empty path.
        config = new LevelVfsConfig();
        configPath = string.Empty;
        foreach (string candidate in CandidatePaths(level))
        {
            byte[] bytes = read(candidate)
                ?? read("data/" + candidate);
            if (bytes != null)
            {
                // ASCII turns non-ASCII bytes into '?'. A byte-order mark therefore becomes text
                // before the first '<' and is skipped by the scan.
                config = Parse(Encoding.ASCII.GetString(bytes));
                // The unprefixed candidate is reported even when the "data/" read answered.
                configPath = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Read the config for the level and log its bank counts. Nothing is
    /// mounted here.
    /// </summary>
    public static void Apply(LevelEntry level, Func<string, byte[]> read)
    {
        if (!TryRead(level, read, out LevelVfsConfig config, out string configPath))
        {
            GD.Print($"[level] {level}: no {FileName}");
            return;
        }
        GD.Print($"[level] {level}: {configPath} — {config.BankPaths.Count} bank(s) " +
                 $"({config.TextureBodyBanks.Count} texture body, " +
                 $"{config.ModelBanks.Count} model, " +
                 $"{config.StreamingBanks.Count} streaming)");
    }

    static bool StartsWithAt(string text, int at, string needle)
    {
        // Bounds check so Compare is never asked to read past the end of text.
        if (at + needle.Length > text.Length)
        {
            return false;
        }
        return string.Compare(text, at, needle, 0, needle.Length,
            StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Scan `name=&quot;value&quot;` between an open tag's start and its `>`.
    /// </summary>
    static string ExtractAttribute(
        string text, int tagOpen, int tagEnd, string name)
    {
        for (int i = tagOpen + 1; i < tagEnd; i++)
        {
            // The second test keeps the character after the name inside the tag.
            if (!StartsWithAt(text, i, name) || i + name.Length >= tagEnd)
            {
                continue;
            }
            // The name counts only when followed by `=` or a space.
            if (text[i + name.Length] != '=' && text[i + name.Length] != ' ')
            {
                continue;
            }
            // Only spaces are allowed around '='. The first occurrence of the name decides the
            // result, so a malformed one returns empty instead of continuing the search.
            i += name.Length;
            while (i < tagEnd && text[i] == ' ') i++;
            if (i >= tagEnd || text[i] != '=')
            {
                return string.Empty;
            }
            i++;
            while (i < tagEnd && text[i] == ' ') i++;
            if (i >= tagEnd || text[i] != '"')
            {
                return string.Empty;
            }
            i++;
            int start = i;
            while (i < tagEnd && text[i] != '"') i++;
            // An unterminated or single-quoted value yields empty. Path = "a/b.bank" yields
            // a/b.bank.
            return i < tagEnd ? text[start..i] : string.Empty;
        }
        return string.Empty;
    }
}
