using System;
using System.IO;
using Environment = System.Environment;

namespace Peldelix.Launcher.Core;

public static class Installer
{
    /// <summary>Win32 limit for a path without the \\?\ extended-length prefix.</summary>
    private const int WindowsMaxPath = 260;

    /// <summary>Length of the longest asset path below the install base folder.</summary>
    private const int DeepestAssetRelativeLength = 194;

    private static bool? _longPathsUsable;

    /// <summary>
    /// True when this machine allows paths past 260 characters without the \\?\ prefix
    /// (always true off Windows). The probe result is cached.
    /// </summary>
    public static bool LongPathsUsable()
    {
        // Off Windows there is no 260-character limit to probe, so long paths always count as
        // usable.
        if (!OperatingSystem.IsWindows()) return true;

        // The probe runs at most once per process. A later change to the machine's long-path
        // setting is not seen until restart.
        if (_longPathsUsable.HasValue) return _longPathsUsable.Value;

        bool value = false;
        // The probe is the temp folder plus a 250-character folder name. With a typical
        // 30-character temp path that gives 280, past the limit.
        string probe = Path.Combine(Path.GetTempPath(), new string('p', 250));
        try
        {
            // If temp plus 250 characters still fits within 260, the probe proves nothing and the
            // result stays false.
            if (probe.Length > WindowsMaxPath)
            {
                // The runtime adds the \\?\ prefix itself, so creating the folder alone proves
                // nothing. The machine's long-path setting must also be on.
                Directory.CreateDirectory(probe);
                value = Directory.Exists(probe)
                    && Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\FileSystem", "LongPathsEnabled", 0) is int enabled
                    && enabled != 0;
            }
        }
        catch (Exception)
        {
            // Any failure, such as a path-too-long error, means long paths are treated as
            // unusable.
            value = false;
        }
        finally
        {
            // Cleanup errors are swallowed so the probe itself never throws. The delete is not
            // recursive and removes only the empty probe folder.
            try { if (Directory.Exists(probe)) Directory.Delete(probe); } catch (Exception) { }
        }

        // A false result is cached too, so a failed probe is not retried.
        _longPathsUsable = value;
        return value;
    }

    /// <summary>
    /// Refuse an install base path that cannot hold the deepest game file within the
    /// Windows path limit when long paths are not usable.
    /// </summary>
    public static bool InstallBasePathLeavesWindowsPathRoom(string basePath, out string error)
    {
        if (!OperatingSystem.IsWindows() || LongPathsUsable())
        {
            error = string.Empty;
            return true;
        }

        // The full path is measured, so a relative base is counted at its resolved length.
        int basePathLength = Path.GetFullPath(basePath).Length;
        // The +1 is the separator between base and asset path. A total of exactly 260 is also
        // refused, so only bases of 64 characters or fewer pass: 64 + 1 + 194 = 259.
        if (basePathLength + 1 + DeepestAssetRelativeLength >= WindowsMaxPath)
        {
            error = "The install folder path is too long for Windows: game files would exceed the 260 character path limit. Move the launcher to a shorter path (for example C:\\Games\\Peldelix) and try again.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    public static string GetInstallRootPath() => LauncherPaths.ResolveFromLauncherDirectory(Ini.GetString("GamePath", "assets/", "Game"));

    /// <summary>
    /// The trailing separator is part of the base, and SafePath checks destinations against this
    /// base.
    /// </summary>
    public static string GetInstallBasePath(Peldelix.Core.Engine_Title title) => Path.Combine(GetInstallRootPath(), title.Folder) + Path.DirectorySeparatorChar;

    public static string GetInstallBasePath() => GetInstallBasePath(Peldelix.Core.Engine_Title.Active);

    public static string GetInstalledExecutablePath()
    {
        return Path.Combine(Platform.GetExecutableDirectory(), Platform.ExecutableName);
    }

    public static string GetRuntimeConfigPath(Peldelix.Core.Engine_Title title) => title.ConfigPath;

    public static string GetRuntimeConfigPath() => Peldelix.Core.Engine_AppRoot.ConfigPath;

    public static string GetGameDataDirectoryName()
    {
        return Ini.GetString("GameDataDirectory", "game", "Game");
    }

    /// <summary>
    /// Sentinel file, relative to the install base, that confirms the extractor finished.
    /// </summary>
    public static string GetGameMarkerRelativePath()
    {
        return Ini.GetString("GameMarkerFile", "game/default.xexp", "Game");
    }

    /// <summary>
    /// The data bank path comes from the patch's folder. A patch path without a folder falls back
    /// to an empty folder name.
    /// </summary>
    public static string GetTitleUpdateDataBankPath(string patchPath) => Path.Combine(Peldelix.Core.Engine_GameData.UpdateRootFor(Path.GetDirectoryName(patchPath) ?? string.Empty), TitleUpdate.DataBankRelativePath);

    public static bool InstallTitleUpdate(string sourcePath, string destinationPath, out string error) => InstallTitleUpdate(Peldelix.Core.Engine_Title.Active, sourcePath, destinationPath, out error);

    public static bool InstallTitleUpdate(Peldelix.Core.Engine_Title title, string sourcePath, string destinationPath, out string error)
    {
        // Both targets are checked against the install base before any file is deleted or written,
        // including in the clear-only branch.
        string baseDir = GetInstallBasePath(title);
        if (!SafePath.IsSafeDestinationUnderBase(destinationPath, baseDir, out error)) return false;

        string dataBankDestination = GetTitleUpdateDataBankPath(destinationPath);
        if (!SafePath.IsSafeDestinationUnderBase(dataBankDestination, baseDir, out error)) return false;

        // Empty source means the extractor found no Title Update: clear any stale
        // resource pair at the destination.
        if (sourcePath.Length == 0)
        {
            try
            {
                // Files that are already absent are not an error. Clearing a destination with
                // nothing in it succeeds.
                if (File.Exists(destinationPath)) File.Delete(destinationPath);
                if (File.Exists(dataBankDestination)) File.Delete(dataBankDestination);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // All validation happens before anything is written, so a rejected update leaves the
        // destination untouched.
        if (!TitleUpdate.TryLoad(sourcePath, out TitleUpdate update, out error)) return false;
        // The executable must already be extracted next to the destination, because the update is
        // matched against it.
        if (!TitleUpdate.TryReadExecutable(Path.Combine(Path.GetDirectoryName(destinationPath) ?? string.Empty, "default.xex"), out XexIdentity executable, out string executableError))
        {
            error = $"The extracted game executable could not be identified: {executableError}";
            return false;
        }
        if (!SupportedGame.IsExecutable(title, executable, out error) ||
            !SupportedGame.IsTitleUpdate(title, update.Identity, out error) ||
            !update.AppliesTo(executable, out error)) return false;

        try
        {
            string? directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // If a later step throws, this new patch stays without a data bank. The check below
            // reports that state as installed without its data bank.
            File.WriteAllBytes(destinationPath, update.Patch);

            // Remove any stale data bank first so a source without one cannot leave a
            // matching but unrelated resource pair in place.
            if (File.Exists(dataBankDestination)) File.Delete(dataBankDestination);
            // When the source has no data bank, none is left at the destination.
            if (update.HasDataBank)
            {
                string? bankDirectory = Path.GetDirectoryName(dataBankDestination);
                if (!string.IsNullOrEmpty(bankDirectory)) Directory.CreateDirectory(bankDirectory);
                File.WriteAllBytes(dataBankDestination, update.DataBank);
            }

            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Each entry holds the check result, its summary and the tick it was taken, keyed by title key
    /// with ordinal comparison.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (bool Valid, string Summary, long Tick)> _titleUpdateCache = new(StringComparer.Ordinal);
    /// <summary>
    /// This TTL also governs the title update cache.
    /// </summary>
    private const long ActiveGameDataTtlMs = 1000;
    private const long StepStatusTtlMs = 1000;

    public static bool CheckInstalledTitleUpdate(out string summary) => CheckInstalledTitleUpdate(Peldelix.Core.Engine_Title.Active, out summary);

    public static bool CheckInstalledTitleUpdate(Peldelix.Core.Engine_Title title, out string summary)
    {
        // Memoized per title for a short TTL so it stays fresh for title switches
        // and re-installs.
        long now = Environment.TickCount64;
        // TickCount64 is monotonic, so wall-clock changes cannot stretch or shrink the one-second
        // window.
        if (_titleUpdateCache.TryGetValue(title.Key, out var cached) && now - cached.Tick < ActiveGameDataTtlMs)
        {
            summary = cached.Summary;
            return cached.Valid;
        }
        bool result = CheckInstalledTitleUpdateNow(title, out summary);
        // The stored tick is taken before the check, so the window counts from the start of the
        // check.
        _titleUpdateCache[title.Key] = (result, summary, now);
        return result;
    }

    private static bool CheckInstalledTitleUpdateNow(Peldelix.Core.Engine_Title title, out string summary)
    {
        string gameDataDir = GetActiveGameDataDirectoryPath(title);

        string failedMarker = Path.Combine(gameDataDir, InstallFailedFileName);
        // A failure sentinel overrides every other check. Its text, if readable and not blank,
        // becomes the reason shown.
        if (File.Exists(failedMarker))
        {
            string reason = string.Empty;
            try { reason = File.ReadAllText(failedMarker).Trim(); } catch { }
            summary = reason.Length > 0 ? $"Game install failed: {reason}" : "Game install failed or incomplete. Reinstall from your disc image.";
            return false;
        }

        string executable = Path.Combine(gameDataDir, "default.xex");
        string patch = Path.Combine(gameDataDir, "default.xexp");
        // No executable means nothing is installed. That is not an error, so the result is true
        // with an empty summary.
        if (!File.Exists(executable))
        {
            summary = string.Empty;  // no game installed
            return true;
        }
        if (!TitleUpdate.TryReadExecutable(executable, out XexIdentity exeIdentity, out string exeError))
        {
            summary = $"The installed executable could not be identified: {exeError}";
            return false;
        }
        // The identity table is the installer's gate: a mismatched pair must never
        // count as applied.
        if (!SupportedGame.IsExecutable(title, exeIdentity, out string exeMessage))
        {
            summary = exeMessage;
            return false;
        }
        if (!File.Exists(patch))
        {
            summary = $"Game version {exeIdentity.VersionText}, media ID {exeIdentity.ShortMediaIdText}, installed without the title update.";
            return true;  // installs without the update are valid
        }
        if (!TitleUpdate.TryLoad(patch, out TitleUpdate update, out string error))
        {
            summary = $"The installed title update is unusable: {error}";
            return false;
        }
        if (!SupportedGame.IsTitleUpdate(title, update.Identity, out string patchMessage) ||
            !update.AppliesTo(exeIdentity, out patchMessage))
        {
            summary = patchMessage;
            return false;
        }
        // A missing data bank never fails the check; it only changes the summary.
        string bankState = File.Exists(GetTitleUpdateDataBankPath(patch))
            ? " and its data bank"
            : ", without its data bank (install the update from its package to get it)";
        summary = $"Game version {exeIdentity.VersionText} with title update {update.Identity.VersionText}{bankState}, media ID {exeIdentity.ShortMediaIdText}.";
        return true;
    }

    public static string GetGameMarkerPath() => GetGameMarkerPath(Peldelix.Core.Engine_Title.Active);

    public static string GetGameMarkerPath(Peldelix.Core.Engine_Title title) => Path.Combine(GetInstallBasePath(title), GetGameMarkerRelativePath());

    public static string GetGameTitle() => Peldelix.Core.Engine_Title.Active.Name;

    /// <summary>Game installation folder of the title under its install base.</summary>
    public static string GetGameDataDirectoryPath() => GetGameDataDirectoryPath(Peldelix.Core.Engine_Title.Active);

    public static string GetGameDataDirectoryPath(Peldelix.Core.Engine_Title title) => Path.Combine(GetInstallBasePath(title), GetGameDataDirectoryName());

    public static string GetLuaWorkspacePath() => GetLuaWorkspacePath(Peldelix.Core.Engine_Title.Active);

    /// <summary>
    /// Lua workspace folder (unpacked/). Derived from the active game's data directory, so
    /// each title's workspace lives beside its game instead of being shared with other titles.
    /// </summary>
    public static string GetLuaWorkspacePath(Peldelix.Core.Engine_Title title) => Path.Combine(GetWorkspaceBasePath(GetActiveGameDataDirectoryPath(title)), "unpacked");

    /// <summary>
    /// Maps a game data folder to the workspace base by stepping up out of a trailing
    /// 'data' and then 'game' folder.
    /// </summary>
    private static string GetWorkspaceBasePath(string gameInstallRoot)
    {
        // Examples: ...\T\game\data and ...\T\game both map to ...\T. ...\T\data maps to ...\T.
        // ...\T\other is unchanged. Only a 'data' directly below 'game' is stepped out of twice.
        // At a root, the path is kept.
        string normalized = Path.TrimEndingDirectorySeparator(gameInstallRoot);
        string leaf = Path.GetFileName(normalized);
        if (string.Equals(leaf, "data", StringComparison.OrdinalIgnoreCase)) normalized = Path.GetDirectoryName(normalized) ?? normalized;
        if (string.Equals(Path.GetFileName(normalized), "game", StringComparison.OrdinalIgnoreCase)) normalized = Path.GetDirectoryName(normalized) ?? normalized;
        return normalized;
    }

    public static string GetActiveGameDataDirectoryPath() => GetActiveGameDataDirectoryPath(Peldelix.Core.Engine_Title.Active);

    // Memoized with a short TTL so the directory probing is not repeated on every
    // call, while installs and folder deletions are still picked up.
    private static readonly System.Collections.Generic.Dictionary<string, (string Path, long Tick)> _activeGameDataCache = new(StringComparer.Ordinal);

    public static string GetActiveGameDataDirectoryPath(Peldelix.Core.Engine_Title title)
    {
        long now = Environment.TickCount64;
        if (_activeGameDataCache.TryGetValue(title.Key, out var cached) && now - cached.Tick < ActiveGameDataTtlMs) return cached.Path;
        string resolved = ResolveGameDataDirectory(title);
        // When nothing usable resolves, the expected install folder is returned, so callers always
        // get a path even before an install.
        string result = resolved.Length > 0 ? resolved : GetGameDataDirectoryPath(title);
        _activeGameDataCache[title.Key] = (result, now);
        return result;
    }

    public static string GetGameExecutablePath() => GetGameExecutablePath(Peldelix.Core.Engine_Title.Active);

    /// <summary>
    /// Game executable under the active title's game data directory.
    /// </summary>
    public static string GetGameExecutablePath(Peldelix.Core.Engine_Title title) => Path.Combine(GetActiveGameDataDirectoryPath(title), "default.xex");

    public static string GetGeneratedCodeDirectoryPath() => GetGeneratedCodeDirectoryPath(Peldelix.Core.Engine_Title.Active);

    public static string GetGeneratedCodeDirectoryPath(Peldelix.Core.Engine_Title title) => Path.Combine(GetWorkspaceBasePath(GetActiveGameDataDirectoryPath(title)), "generated");

    public static string GetCompileCacheDirectoryPath() => GetCompileCacheDirectoryPath(Peldelix.Core.Engine_Title.Active);

    /// <summary>
    /// With a launcher directory override, the compile cache moves under the launcher folder as
    /// cache/&lt;title folder&gt;/compile.
    /// </summary>
    public static string GetCompileCacheDirectoryPath(Peldelix.Core.Engine_Title title) => string.IsNullOrEmpty(LauncherPaths.OverrideLauncherDirectory) ? Path.Combine(title.CacheDirectory, "compile") : Path.Combine(LauncherPaths.GetLauncherDirectory(), "cache", title.Folder, "compile");

    private static readonly System.Collections.Generic.Dictionary<string, (ReinstallStepStatus Status, long Tick)> _stepStatusCache = new(StringComparer.Ordinal);

    /// <summary>Invalidate memoized step status + game data path after install/reinstall/uninstall.</summary>
    public static void InvalidateReinstallStepStatus()
    {
        // All three caches are cleared together. Otherwise status and paths could be up to one TTL
        // out of date after an install change.
        _stepStatusCache.Clear();
        _activeGameDataCache.Clear();
        _titleUpdateCache.Clear();
    }

    public static ReinstallStepStatus GetReinstallStepStatus() => GetReinstallStepStatus(Peldelix.Core.Engine_Title.Active);

    public static ReinstallStepStatus GetReinstallStepStatus(Peldelix.Core.Engine_Title title)
    {
        // Memoized per title for a short TTL to avoid repeated disk reads.
        long now = Environment.TickCount64;
        if (_stepStatusCache.TryGetValue(title.Key, out var cached) && now - cached.Tick < StepStatusTtlMs) return cached.Status;
        string workspace = GetLuaWorkspacePath(title);
        // The shaders step counts as done only when compile_report.tsv exists in the workspace
        // shaders folder.
        bool assets = Peldelix.Textures.Engine_TexPrebuild.IsCurrent(title, out string detail);
        var status = new ReinstallStepStatus(
            File.Exists(Path.Combine(workspace, "shaders", "compile_report.tsv")),
            assets,
            detail);
        _stepStatusCache[title.Key] = (status, now);
        return status;
    }

    public readonly record struct ReinstallStepStatus(bool Shaders, bool Assets, string AssetsDetail);

    /// <summary>Original extracted game content (the data folder of the active game data directory).</summary>
    public static string GetGameContentDirectoryPath() => GetGameContentDirectoryPath(Peldelix.Core.Engine_Title.Active);

    public static string GetGameContentDirectoryPath(Peldelix.Core.Engine_Title title) => Path.Combine(GetActiveGameDataDirectoryPath(title), "data");

    public static bool EnsureRuntimeConfigFile(out string error) => EnsureRuntimeConfigFile(Peldelix.Core.Engine_Title.Active, out error);

    public static bool EnsureRuntimeConfigFile(Peldelix.Core.Engine_Title title, out string error)
    {
        // Shares the installer's one defaults document (RuntimeConfig).
        return RuntimeConfig.EnsureDefaultsForTitle(title, GetRuntimeConfigPath(title), out error);
    }

    public static string GetGameInstallReceiptPath() => GetGameInstallReceiptPath(Peldelix.Core.Engine_Title.Active);

    public static string GetGameInstallReceiptPath(Peldelix.Core.Engine_Title title) => Path.Combine(GetGameDataDirectoryPath(title), InstallOkFileName);

    /// <summary>Install failure sentinel next to the game content.</summary>
    public static string GetGameInstallFailedPath() => GetGameInstallFailedPath(Peldelix.Core.Engine_Title.Active);

    public static string GetGameInstallFailedPath(Peldelix.Core.Engine_Title title) => Path.Combine(GetGameDataDirectoryPath(title), InstallFailedFileName);

    /// <summary>
    /// Extraction outcome sentinels.
    /// </summary>
    public const string InstallOkFileName = ".install-ok";
    public const string InstallFailedFileName = ".install-failed";

    /// <summary>True when the folder and marker exist, banks are present and no failure sentinel is left.</summary>
    public static bool HasExtractedAssets(string gameDataDirectory, string markerPath)
    {
        // Folder, marker and banks must all be present.
        if (!Directory.Exists(gameDataDirectory) || !File.Exists(markerPath) || !HasBanks(gameDataDirectory)) return false;

        // A leftover failure sentinel rejects the folder even when everything else is present.
        if (File.Exists(Path.Combine(gameDataDirectory, InstallFailedFileName))) return false;

        return true;
    }

    /// <summary>
    /// True when sound bank files exist in the folder itself or in one of its direct subfolders.
    /// </summary>
    public static bool HasBanks(string root)
    {
        if (!Directory.Exists(root)) return false;
        try
        {
            // Returns at the first bank found. Banks nested two or more levels deep are not
            // counted.
            foreach (string _ in Directory.EnumerateFiles(root, "*.bnk", SearchOption.TopDirectoryOnly)) return true;
            foreach (string dir in Directory.EnumerateDirectories(root))
                foreach (string __ in Directory.EnumerateFiles(dir, "*.bnk", SearchOption.TopDirectoryOnly)) return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        // Only IO and access errors map to false; any other exception reaches the caller.
        return false;
    }

    /// <summary>
    /// Resolves the complete game data tree: the install folder when extracted, otherwise the
    /// resolved game data location when it holds banks. Returns "" if nothing usable.
    /// </summary>
    public static string ResolveGameDataDirectory() => ResolveGameDataDirectory(Peldelix.Core.Engine_Title.Active);

    public static string ResolveGameDataDirectory(Peldelix.Core.Engine_Title title)
    {
        string installGame = GetGameDataDirectoryPath(title);
        string marker = GetGameMarkerPath(title);
        if (HasExtractedAssets(installGame, marker)) return installGame;
        // The second attempt uses default.xex in the marker's folder as the marker. With the
        // default marker that is <base>/game/default.xex.
        string defaultXex = Path.Combine(Path.GetDirectoryName(marker) ?? string.Empty, "default.xex");
        if (HasExtractedAssets(installGame, defaultXex)) return installGame;
        // This is a reference comparison: only the exact Active instance uses Resolve(). Any other
        // instance goes through ResolveFor.
        string disc = (object)title == (object)Peldelix.Core.Engine_Title.Active ? Peldelix.Core.Engine_GameData.Resolve() : Peldelix.Core.Engine_GameData.ResolveFor(title);
        // A resolved disc location counts only if it holds banks and no failure sentinel (it may be
        // the install folder refused above). Otherwise "" means nothing usable.
        return HasBanks(disc) && !File.Exists(Path.Combine(disc, InstallFailedFileName)) ? disc : "";
    }

    public static bool AssetsExist() => AssetsExist(Peldelix.Core.Engine_Title.Active);

    public static bool AssetsExist(Peldelix.Core.Engine_Title title) => ResolveGameDataDirectory(title).Length > 0;

    /// <summary>Whether an installed build exists (the core native library or the installed executable).</summary>
    public static bool InstalledBuildExists()
    {
        // Either file is enough to count as an installed build.
        return File.Exists(Path.Combine(Peldelix.Core.Engine_AppRoot.BinDirectory, Peldelix.Core.Engine_NativeLibraries.FileNameFor("peldelix_core")))
            || File.Exists(GetInstalledExecutablePath());
    }

    /// <summary>
    /// Whether the per-title runtime (the host bridge library in the title's bin folder) is present.
    /// </summary>
    public static bool TitleRuntimeExists(Peldelix.Core.Engine_Title title)
        => File.Exists(Path.Combine(title.BinDirectory, Peldelix.Core.Engine_NativeLibraries.FileNameFor("peldelix_hostbridge")));

    public static bool TitleRuntimeExists() => TitleRuntimeExists(Peldelix.Core.Engine_Title.Active);

    /// <summary>
    /// Removes the title's game data, update, compile cache and generated code folders.
    /// </summary>
    public static bool UninstallManagedFiles(out string log) => UninstallManagedFiles(Peldelix.Core.Engine_Title.Active, out log);

    public static bool UninstallManagedFiles(Peldelix.Core.Engine_Title title, out string log)
    {
        var lines = new System.Text.StringBuilder();
        bool any = false;
        string[] paths =
        {
            GetGameDataDirectoryPath(title),
            GetUpdateDirectoryPath(title),
            GetCompileCacheDirectoryPath(title),
            GetGeneratedCodeDirectoryPath(title),
        };

        // Each folder is removed independently. A failure is logged and the remaining folders are
        // still tried.
        foreach (string? path in paths)
        {
            if (!Directory.Exists(path)) continue;
            try
            {
                Directory.Delete(path, recursive: true);
                lines.AppendLine($"Removed {path}");
                any = true;
            }
            catch (Exception ex)
            {
                lines.AppendLine($"Failed to remove {path}: {ex.Message}");
            }
        }

        // Caches are cleared even when nothing was removed.
        InvalidateReinstallStepStatus();
        // When nothing was removed the log holds only the failures, if any. Success means at least
        // one folder went, even if others failed.
        log = any ? lines.ToString().TrimEnd() + $"\n{title.Name} install removed successfully." : lines.ToString().TrimEnd();
        return any;
    }

    public static string GetUpdateDirectoryName()
    {
        return Ini.GetString("UpdateDirectory", "update", "Game");
    }

    public static string GetUpdateDirectoryPath(Peldelix.Core.Engine_Title title) => Path.Combine(GetInstallBasePath(title), GetUpdateDirectoryName());

    public static string GetUpdateDirectoryPath() => GetUpdateDirectoryPath(Peldelix.Core.Engine_Title.Active);
}
