using Godot;
using Peldelix.Save;
using Environment = System.Environment;

namespace Peldelix.Core;

/// <summary>
/// The folders of the installed program. Everything hangs off one root: PELDELIX_APP_ROOT when
/// it is set (the launcher hands it to its tools, the Android host points it at its private
/// runtime folder), otherwise the folder of the executable in an exported build, or the project
/// directory when run from the editor. The root is resolved once and kept until Invalidate.
/// </summary>
public static class Engine_AppRoot
{
    /// <summary>Names the root, overriding the executable's folder.</summary>
    public const string EnvironmentVariable = "PELDELIX_APP_ROOT";

    /// <summary>
    /// True while running under a .NET test host, where no engine call may be made. Matched
    /// against both the domain name and the command line, as the logging helpers do.
    /// </summary>
    public static readonly bool IsTestHost =
        AppDomain.CurrentDomain.FriendlyName.Contains("testhost", StringComparison.OrdinalIgnoreCase) ||
        Environment.CommandLine.Contains("testhost", StringComparison.OrdinalIgnoreCase);

    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>The root folder, without a trailing separator.</summary>
    public static string Path
    {
        get
        {
            lock (Gate)
                return _path ??= Resolve();
        }
    }

    /// <summary>True in an exported build (never under a test host, which has no engine).</summary>
    public static bool IsExported => !IsTestHost && OS.HasFeature("template");

    /// <summary>The installed assets: assets/&lt;title&gt;/ holds each title's game data.</summary>
    public static string AssetsDirectory => System.IO.Path.Combine(Path, "assets");

    /// <summary>The native libraries: assets/bin, with assets/bin/&lt;title&gt;/ for each title's runtime.</summary>
    public static string BinDirectory => System.IO.Path.Combine(AssetsDirectory, "bin");

    /// <summary>The active title's config file at the root.</summary>
    public static string ConfigPath => Engine_Title.Active.ConfigPath;

    /// <summary>The save profiles' root: assets/saves.</summary>
    public static string SavesDirectory => Engine_SaveLayout.Root(AssetsDirectory);

    /// <summary>The active save profile's folder; the titles' save folders sit inside it.</summary>
    public static string SaveDirectory => Engine_SaveProfiles.ActiveDirectory(SavesDirectory);

    public static string LogsDirectory => System.IO.Path.Combine(Path, "logs");

    public static string CacheDirectory => System.IO.Path.Combine(Path, "cache");

    /// <summary>The mods that ship with the program (see ModBundled).</summary>
    public static string BundledModsDirectory => System.IO.Path.Combine(Path, "bundled_mods");

    /// <summary>
    /// The Godot project directory, without a trailing separator; empty when it cannot be found.
    /// Under a test host the engine is not asked: the folders above the test assembly are
    /// searched for project.godot instead.
    /// </summary>
    public static string SafeGetProjectDir()
    {
        if (IsTestHost)
        {
            string? discovered = AppContext.BaseDirectory;
            while (!string.IsNullOrEmpty(discovered) &&
                   !File.Exists(System.IO.Path.Combine(discovered, "project.godot")))
                discovered = System.IO.Path.GetDirectoryName(discovered);
            return Trim(discovered ?? string.Empty);
        }

        try
        {
            return Trim(ProjectSettings.GlobalizePath("res://"));
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>Forget the resolved root, so the next read takes PELDELIX_APP_ROOT afresh.</summary>
    public static void Invalidate()
    {
        lock (Gate)
            _path = null;
    }

    /// <summary>
    /// Creates the folders of the layout, moves a pre-title-folder layout under the title folders
    /// and makes sure there is a save profile to play from.
    /// </summary>
    public static void EnsureLayout()
    {
        foreach (string directory in new[] { AssetsDirectory, BinDirectory, LogsDirectory, CacheDirectory })
            Directory.CreateDirectory(directory);

        foreach (string line in Engine_TitleLayout.MigrateLegacyLayout())
            if (!IsTestHost)
                GD.Print("[layout] " + line);

        Engine_SaveProfiles.Ensure(SavesDirectory);
    }

    private static string Resolve()
    {
        // An empty variable counts as unset.
        string? overridden = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrEmpty(overridden))
            return Trim(System.IO.Path.GetFullPath(overridden));

        if (IsTestHost)
            return Trim(AppContext.BaseDirectory);

        if (!IsExported && SafeGetProjectDir() is { Length: > 0 } projectDir)
            return projectDir;

        return Trim(System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? AppContext.BaseDirectory);
    }

    private static string Trim(string path) =>
        path.Length > 1 ? path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) : path;
}
