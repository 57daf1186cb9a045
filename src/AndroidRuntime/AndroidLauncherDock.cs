using System;
using System.IO;
using Peldelix.Core;
using Peldelix.Launcher;
using Peldelix.Launcher.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The standalone launcher's one title card: an Android title can be nothing else, so its card stands in for
/// the launcher itself - its Play runs this APK's native title.
/// </summary>
public static class AndroidLauncherDock
{
    /// <summary>What is installed for a title, where the card needs more than an installed/not answer.</summary>
    public enum Install
    {
        Missing,
        Ready,
        NeedsBuild
    }

    /// <summary>
    /// Reads the install state of a title. A missing or unreadable folder is a title not yet installed, never an error.
    /// </summary>
    public static Install InstallOf(string appDirectory, Engine_Title title, string apkBundle)
    {
        var folder = AndroidRuntimeOptions.TitleDirectory(appDirectory, title);

        try
        {
            if (!Directory.Exists(folder)) return Install.Missing;

            var compiled = AndroidInstallState.Load(folder).Compiled;

            // No install state and no android-runtime.json means the title was never installed.
            // With either one present, staleness decides between Ready and NeedsBuild.
            if (compiled == null && !File.Exists(Path.Combine(folder, "android-runtime.json"))) return Install.Missing;

            return AndroidPhoneLauncher.IsStale(compiled, apkBundle) ? Install.NeedsBuild : Install.Ready;
        }
        catch (Exception)
        {
            return Install.Missing;
        }
    }

    /// <summary>
    /// The checks run in priority order: a running install outranks everything, then a pending
    /// build, then Install, then Play. needsBuild counts only for an installed title.
    /// </summary>
    public static TitleCardState State(Engine_Title title, bool active, bool installing, bool installed,
        bool needsBuild, string status, float fraction)
    {
        // Mid-install the title being installed shows its progress; any other card is locked.
        if (installing)
        {
            // A locked card keeps the label it would otherwise show, and its status names the
            // active title.
            if (!active)
                return Card(title, TitleCardActionKind.None, installed ? "Play" : "Install",
                    "Busy (" + Engine_Title.Active.Name + ")", false, false, 0);

            return Card(title, TitleCardActionKind.None, ProgressLabel.BuildButtonLabel("Installing", status),
                status, false, true, fraction);
        }

        // Code on disk that differs from the APK this build shipped needs one build before it plays.
        if (installed && needsBuild)
            return Card(title, TitleCardActionKind.BuildGameCode, "Build Game Code", "This update changes the game's code", true, true, 0);

        if (!installed) return Card(title, TitleCardActionKind.Install, "Install", "Not installed", true, false, 0);

        return Card(title, TitleCardActionKind.Play, "Play", "Ready", true, false, 0);
    }

    /// <summary>
    /// Every card fills the remaining fields the same way: false, null and an empty string.
    /// </summary>
    private static TitleCardState Card(Engine_Title title, TitleCardActionKind action, string label,
        string status, bool enabled, bool compact, float fraction) =>
        new(title, action, label, status, enabled, compact, false, null, string.Empty, fraction);
}
