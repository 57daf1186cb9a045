using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// One game of the set: its folder (whose name, lower-cased, is the game's name), its movie, its
/// table backgrounds and its own localization files by language.
/// </summary>
public sealed class PubGameEntry
{
    public required string Name { get; init; }

    public required string Folder { get; init; }

    public required string SwfPath { get; init; }

    public List<string> Backgrounds { get; } = new();

    public Dictionary<string, string> Localization { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The pub games found under one root: the shared settings, textures, font packs and
/// localization of the common folder, and every game beside it.
/// </summary>
public sealed class PubGamesSet
{
    public required string Root { get; init; }

    public required string SettingsPath { get; init; }

    public List<PubGameEntry> Games { get; } = new();

    public List<string> SharedTextures { get; } = new();

    /// <summary>Font pack movies, by language.</summary>
    public List<(string Language, string Path)> SharedFonts { get; } = new();

    public Dictionary<string, string> SharedLocalization { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Finds the pub games in a game's data. Their root is the folder that holds the "common" folder
/// with the shared settings.xml, beside one folder per game:
///
///   {root}/common/settings.xml       the shared settings
///   {root}/common/*.dds              shared textures
///   {root}/common/{stem}_{lang}.swf  font packs
///   {root}/common/{stem}_{lang}.xml  shared localization
///   {root}/{game}/*.swf              the game's movie (the first by name)
///   {root}/{game}/*.dds              the game's table backgrounds
///   {root}/{game}/{stem}_{lang}.xml  the game's localization
///   {root}/{game}/settings.xml       the game's settings
///
/// A folder without a movie is not a game. The language of a file is the part of its name after
/// the last underscore.
/// </summary>
public static class PubGamesCatalog
{
    private const string CommonFolder = "common";

    private const string SettingsFile = "settings.xml";

    /// <summary>How many folder levels below a game data directory the root is looked for.</summary>
    private const int SearchDepth = 3;

    /// <summary>
    /// The pub games root at or below this directory (breadth first, folders in ordinal order), or
    /// the empty string when there is none.
    /// </summary>
    public static string ResolveRoot(string directory)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return string.Empty;
        }

        var level = new List<string> { directory };
        for (int depth = 0; depth <= SearchDepth && level.Count != 0; depth++)
        {
            var next = new List<string>();
            foreach (string candidate in level)
            {
                if (File.Exists(Path.Combine(candidate, CommonFolder, SettingsFile)))
                {
                    return candidate;
                }

                try
                {
                    next.AddRange(Directory.GetDirectories(candidate).Order(StringComparer.Ordinal));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A folder that cannot be listed holds nothing that can be read.
                }
            }

            level = next;
        }

        return string.Empty;
    }

    /// <summary>The set under this directory, or null when it holds no pub games.</summary>
    public static PubGamesSet? Discover(string directory)
    {
        string root = ResolveRoot(directory);
        if (root.Length == 0)
        {
            return null;
        }

        string common = Path.Combine(root, CommonFolder);
        var set = new PubGamesSet { Root = root, SettingsPath = Path.Combine(common, SettingsFile) };
        set.SharedTextures.AddRange(Files(common, ".dds"));
        foreach (string font in Files(common, ".swf"))
        {
            set.SharedFonts.Add((LanguageOf(font), font));
        }

        AddLocalization(common, set.SharedLocalization);

        foreach (string folder in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(folder);
            string? movie = Files(folder, ".swf").FirstOrDefault();
            if (string.Equals(name, CommonFolder, StringComparison.OrdinalIgnoreCase) || movie is null)
            {
                continue;
            }

            var game = new PubGameEntry { Name = name.ToLowerInvariant(), Folder = folder, SwfPath = movie };
            game.Backgrounds.AddRange(Files(folder, ".dds"));
            AddLocalization(folder, game.Localization);
            set.Games.Add(game);
        }

        return set;
    }

    /// <summary>Every XML file but settings.xml whose name carries a language.</summary>
    private static void AddLocalization(string folder, Dictionary<string, string> byLanguage)
    {
        foreach (string file in Files(folder, ".xml"))
        {
            string language = LanguageOf(file);
            if (language.Length != 0 && !string.Equals(Path.GetFileName(file), SettingsFile, StringComparison.OrdinalIgnoreCase))
            {
                byLanguage.TryAdd(language, file);
            }
        }
    }

    /// <summary>"strings_en.xml" gives "en"; a name without an underscore gives the empty string.</summary>
    private static string LanguageOf(string file)
    {
        string stem = Path.GetFileNameWithoutExtension(file);
        int underscore = stem.LastIndexOf('_');
        return underscore < 0 ? string.Empty : stem[(underscore + 1)..];
    }

    /// <summary>The folder's files with this extension (any case), in ordinal order.</summary>
    private static IEnumerable<string> Files(string folder, string extension) =>
        Directory.GetFiles(folder)
            .Where(file => string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal);
}
