using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Peldelix.Launcher.Updates;

namespace Peldelix.Launcher.Core;

/// <summary>
/// One published build of the app: the release's title and publish date, and the package asset
/// for this platform.
/// </summary>
public sealed record ReleaseBuild(string Title, string Published, string AssetName, long AssetSize, string AssetUrl)
{
    /// <summary>"title@published", the form <see cref="ReleaseUpdates.InstalledStamp"/> keeps.</summary>
    public string Stamp => Title + "@" + Published;
}

/// <summary>What one update check found.</summary>
public sealed record UpdateCheckResult(string Message, bool UpdateAvailable, ReleaseBuild? Latest);

/// <summary>
/// The update channel and the installed build, kept in the launcher's INI (<c>[Updates]</c>).
/// </summary>
public static class ReleaseUpdates
{
    private const string Section = "Updates";

    /// <summary>The channel the player follows; Release unless Nightly was chosen.</summary>
    public static UpdateChannel Channel
    {
        get => Ini.GetString("Channel", "release", Section).Equals("nightly", StringComparison.OrdinalIgnoreCase)
            ? UpdateChannel.Nightly
            : UpdateChannel.Release;
        set
        {
            Ini.SetString("Channel", value == UpdateChannel.Nightly ? "nightly" : "release", Section);
            Ini.Save();
        }
    }

    public static string ChannelName(UpdateChannel channel) => channel == UpdateChannel.Nightly ? "Nightly" : "Release";

    /// <summary>"title@published" of the build the launcher last installed; empty before the first update.</summary>
    public static string InstalledStamp
    {
        get => Ini.GetString("Installed", string.Empty, Section);
        set
        {
            Ini.SetString("Installed", value, Section);
            Ini.Save();
        }
    }
}

/// <summary>
/// Reads the releases of the repository the launcher's INI names (<c>[Github] Name</c>), picks the
/// newest build of the chosen channel that ships a package for this platform, and installs it
/// through <see cref="ReleaseInstaller"/>.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>The desktop app replaces its own files; the phone app is updated by its store.</summary>
    public static bool CanUpdate => !OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS();

    private int _checking;

    /// <summary>The newest build of the channel for this platform; null before a check found one.</summary>
    public ReleaseBuild? Latest { get; private set; }

    /// <summary>True once a check read the repository's releases.</summary>
    public bool Reached { get; private set; }

    /// <summary>Why the last check could not read the releases; empty otherwise.</summary>
    public string Failure { get; private set; } = string.Empty;

    public bool UpdateAvailable { get; private set; }

    /// <summary>
    /// Reads the releases. Null while another check is still running.
    /// </summary>
    public async Task<UpdateCheckResult?> CheckAsync(string logPrefix)
    {
        if (Interlocked.Exchange(ref _checking, 1) != 0)
            return null;
        try
        {
            UpdateChannel channel = ReleaseUpdates.Channel;
            string channelName = ReleaseUpdates.ChannelName(channel);
            (string? body, string error) = await GitHubApi.GetAsync(
                "https://api.github.com/repos/" + GitHubApi.GetRepositoryName() + "/releases").ConfigureAwait(false);
            if (body is null)
            {
                Reached = false;
                Failure = error;
                UpdateAvailable = false;
                return new UpdateCheckResult(logPrefix + "the releases could not be read. " + error, false, Latest);
            }

            ReleaseBuild? latest;
            try
            {
                latest = Pick(body, channel, PlatformToken());
            }
            catch (JsonException ex)
            {
                Reached = false;
                Failure = "The release list could not be read (" + ex.Message + ").";
                UpdateAvailable = false;
                return new UpdateCheckResult(logPrefix + Failure, false, Latest);
            }

            Reached = true;
            Failure = string.Empty;
            Latest = latest;
            if (latest is null)
            {
                UpdateAvailable = false;
                return new UpdateCheckResult(logPrefix + "no " + channelName + " build is published for this platform.", false, null);
            }

            UpdateAvailable = latest.Stamp != ReleaseUpdates.InstalledStamp;
            return new UpdateCheckResult(logPrefix + (UpdateAvailable
                ? latest.Title + " is available on the " + channelName + " channel."
                : "up to date (" + latest.Title + ")."), UpdateAvailable, latest);
        }
        finally
        {
            Volatile.Write(ref _checking, 0);
        }
    }

    /// <summary>
    /// Starts installing <see cref="Latest"/> over the app's folder; null when there is nothing to
    /// install. <paramref name="onSuccess"/> runs on the worker once the files are in place.
    /// </summary>
    public ManagedDownloadProgress? StartDownload(Action onSuccess)
    {
        ReleaseBuild? build = Latest;
        if (build is null || !UpdateAvailable)
            return null;
        var progress = new ManagedDownloadProgress();
        ReleaseInstaller.InstallAsync(build, LauncherPaths.GetLauncherDirectory(), progress, onSuccess);
        return progress;
    }

    /// <summary>Records the installed build, so the next check compares against it.</summary>
    public void MarkInstalled()
    {
        if (Latest is null)
            return;
        ReleaseUpdates.InstalledStamp = Latest.Stamp;
        UpdateAvailable = false;
    }

    /// <summary>
    /// The first release of the channel (drafts skipped; Nightly is the prereleases, Release the
    /// rest) that has a zip asset naming this platform. GitHub lists releases newest first.
    /// </summary>
    private static ReleaseBuild? Pick(string json, UpdateChannel channel, string platform)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new JsonException("the answer is not a list of releases");

        foreach (JsonElement release in document.RootElement.EnumerateArray())
        {
            if (Bool(release, "draft") || Bool(release, "prerelease") != (channel == UpdateChannel.Nightly))
                continue;
            if (!release.TryGetProperty("assets", out JsonElement assets) || assets.ValueKind != JsonValueKind.Array)
                continue;
            foreach (JsonElement asset in assets.EnumerateArray())
            {
                string name = Text(asset, "name");
                string url = Text(asset, "browser_download_url");
                if (url.Length == 0 || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    || !name.Contains(platform, StringComparison.OrdinalIgnoreCase)
                    || !platform.EndsWith("arm64", StringComparison.Ordinal) && name.Contains("arm64", StringComparison.OrdinalIgnoreCase))
                    continue;
                string title = Text(release, "name");
                long size = asset.TryGetProperty("size", out JsonElement sizeElement) && sizeElement.TryGetInt64(out long bytes) ? bytes : 0;
                return new ReleaseBuild(title.Length != 0 ? title : Text(release, "tag_name"),
                    Text(release, "published_at"), name, size, url);
            }
        }
        return null;
    }

    /// <summary>The word a package's file name carries for this platform and processor.</summary>
    private static string PlatformToken()
    {
        string os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
        return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? os + "-arm64" : os;
    }

    private static bool Bool(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;

    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
}
