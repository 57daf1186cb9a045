// Fable launcher — path helpers

using Peldelix.Core;
using System;
using System.IO;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Resolves the game root, launcher data directory, and launcher log.
/// </summary>
public static class LauncherPaths
{
    /// <summary>
    /// When this is non-empty it replaces the app root for every path this class derives.
    /// </summary>
    public static string OverrideLauncherDirectory { get; set; }

    // ── Directories ────────────────────────────────────────────────────────

    public static string GetLauncherDirectory()
    {
        if (!string.IsNullOrEmpty(OverrideLauncherDirectory))
        {
            return OverrideLauncherDirectory;
        }

        return Engine_AppRoot.Path;
    }

    public static string GetBundledLauncherDataDirectory()
    {
        // Both this and GetLauncherDataDirectory root at GetLauncherDirectory, so they produce the
        // same folder.
        return Path.Combine(GetLauncherDirectory(), "assets", "launcher");
    }

    public static string GetRuntimeDataRootDirectory()
    {
        return GetLauncherDirectory();
    }

    public static string GetLauncherDataDirectory()
    {
        return Path.Combine(GetRuntimeDataRootDirectory(), "assets", "launcher");
    }

    /// <summary>
    /// Empty input yields the root itself. Rooted paths are returned unchanged and unnormalized.
    /// Relative paths such as "logs/a.txt" become the full path under the root.
    /// </summary>
    public static string ResolveFromLauncherDirectory(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return GetRuntimeDataRootDirectory();
        }

        if (Path.IsPathRooted(path))
        {
            return path;
        }

        return Normalize(Path.Combine(GetRuntimeDataRootDirectory(), path));
    }

    public static string GetLauncherAssetDirectory()
    {
        // Both candidates are normalized so the inequality test compares full paths without
        // trailing separators.
        var editable = Normalize(Path.Combine(GetLauncherDataDirectory(), "assets"));
        var bundled = Normalize(Path.Combine(GetBundledLauncherDataDirectory(), "assets"));
        // Prefer the editable folder only when it differs from the bundled one
        // and actually exists; otherwise fall back to the shipped bundle.
        if (editable != bundled && Directory.Exists(editable))
        {
            return editable;
        }

        return bundled;
    }

    public static string GetLauncherAssetPath(string relativePath)
    {
        // A rooted relativePath makes Path.Combine return it as is, bypassing the asset directory.
        return Normalize(Path.Combine(GetLauncherAssetDirectory(), relativePath));
    }

    public static string GetConfigPath()
    {
        return Path.Combine(GetLauncherDataDirectory(), "config.cfg");
    }

    public static string GetLauncherLogPath()
    {
        return Path.Combine(GetRuntimeDataRootDirectory(), "logs", "peldelix-launcher.log");
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    internal static string Normalize(string path)
    {
        // Only the platform's primary separator is trimmed from the end of the full path.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
    }
}
