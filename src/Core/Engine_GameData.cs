using System;
using System.Collections.Generic;
using System.IO;
using Environment = System.Environment;

namespace Peldelix.Core;

/// <summary>
/// Resolution of the directory holding the game's audio banks.
/// </summary>
public static class Engine_GameData
{
    public const string EnvironmentVariable = "PELDELIX_GAME_DATA";

    /// <summary>The first candidate directory that holds banks; empty when none does.</summary>
    public static string Resolve() => ResolveWhere(HasBanks);

    /// <summary>
    /// The game-data root of a title: the first candidate that holds banks.
    /// The environment override is not consulted here; the bundle and
    /// repository trees are tried in the same order the unscoped form uses.
    /// </summary>
    public static string ResolveFor(Engine_Title title)
    {
        foreach (var candidate in Candidates(title, includeOverride: false))
            if (HasBanks(candidate))
                return candidate;
        return string.Empty;
    }

    /// <summary>
    /// Adjacent <c>update/</c> for a selected game root.
    /// </summary>
    public static string UpdateRootFor(string gameDirectory) =>
        SiblingFor(gameDirectory, "update");

    /// <summary>Adjacent <c>unpacked/</c> for a selected game root.</summary>
    public static string UnpackedRootFor(string gameDirectory) =>
        SiblingFor(gameDirectory, "unpacked");

    private static string SiblingFor(string gameDirectory, string name)
    {
        // An empty root gives empty rather than a path under the working directory.
        if (string.IsNullOrEmpty(gameDirectory))
            return string.Empty;
        // Trimmed so that GetFileName yields the last directory name rather than empty.
        var parent = Path.TrimEndingDirectorySeparator(gameDirectory);
        // "data" is stripped before "game", so "/x/game/data" and "/x/game" both give "/x/update",
        // while "/x/other" gives "/x/other/update". At a root GetDirectoryName is null, and the
        // root is kept.
        if (string.Equals(Path.GetFileName(parent), "data",
                StringComparison.OrdinalIgnoreCase))
            parent = Path.GetDirectoryName(parent) ?? parent;
        if (string.Equals(Path.GetFileName(parent), "game",
                StringComparison.OrdinalIgnoreCase))
            parent = Path.GetDirectoryName(parent) ?? parent;
        return Path.Combine(parent, name);
    }

    public static string ResolveWhere(Func<string, bool> accepts)
    {
        foreach (var candidate in Candidates(Engine_Title.Active, includeOverride: true))
            if (accepts(candidate))
                return candidate;
        return string.Empty;
    }

    /// <summary>
    /// The sequence is lazy: it stops at the first accepted candidate, so later candidates,
    /// including the directory scan, are never touched.
    /// </summary>
    private static IEnumerable<string> Candidates(Engine_Title title, bool includeOverride)
    {
        // Environment override first, then the bundled assets, then the
        // project and repository trees.
        var overridden = includeOverride
            ? Environment.GetEnvironmentVariable(EnvironmentVariable)
            : null;
        // An empty variable counts as unset.
        if (!string.IsNullOrEmpty(overridden))
            yield return overridden;
        var game = title.GameDataRelative;
        yield return Path.Combine(Engine_AppRoot.AssetsDirectory, game);
        var projectRoot = Engine_AppRoot.SafeGetProjectDir();
        var repoRoot = Path.GetFullPath(Path.Combine(projectRoot, ".."));
        yield return Path.Combine(projectRoot, "build", "assets", game);
        yield return Path.Combine(repoRoot, "assets", game);
        // Each preset output under the repository's out/build is tried last.
        var presetBuildRoot = Path.Combine(repoRoot, "out", "build");
        if (!Directory.Exists(presetBuildRoot))
            yield break;
        // Preset outputs come in file-system enumeration order, unsorted.
        foreach (var output in Directory.EnumerateDirectories(presetBuildRoot))
            yield return Path.Combine(output, "bin", "assets", game);
    }

    private static bool HasBanks(string root)
    {
        if (!Directory.Exists(root))
            return false;
        // A .bnk at the top level or one directory down.
        try
        {
            foreach (var bank in Directory.EnumerateFiles(root, "*.bnk", SearchOption.TopDirectoryOnly))
                return true;
            foreach (var child in Directory.EnumerateDirectories(root))
                foreach (var bank in Directory.EnumerateFiles(child, "*.bnk", SearchOption.TopDirectoryOnly))
                    return true;
        }
        catch (IOException)
        {
            // An unreadable directory counts as holding no banks, so resolution moves on to the
            // next candidate.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        return false;
    }
}
