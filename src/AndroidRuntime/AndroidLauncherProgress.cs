using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Peldelix.Core;
using Peldelix.Launcher.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The progress row under a launcher title's Play: the title's install line while it is running, cleared back
/// to Play or Install afterwards. "Build Game Code" is the explicit first action when the code needs a build.
/// </summary>
public static class AndroidLauncherProgress
{
    public static string Label(bool running, bool playable, string status, bool needsBuild = false)
    {
        // When idle, a pending build outranks both Play and Install. The trailing space joins the
        // active title's name.
        if (!running) return needsBuild
            ? "Build Game Code"
            : (playable ? "Play " : "Install ") + Engine_Title.Active.Name;

        return ProgressLabel.BuildButtonLabel("Installing", status);
    }

    /// <summary>
    /// How far along the running install looks, from the phase line it last reported - "Compiling game code
    /// 2/5" is working on the second of five, so one of five is done; "Copying selected file: 40%" is 40%;
    /// anything else reads 0, the bar's indeterminate start.
    /// </summary>
    public static float Fraction(string status)
    {
        var compile = Regex.Match(status, @"^Compiling game code (\d+)/(\d+)$", RegexOptions.CultureInvariant);

        // For example, 0/5 gives -0.2, which clamps to 0, and 7/5 clamps to 1. A total of 0 falls
        // through to the copy pattern.
        if (compile.Success &&
            int.TryParse(compile.Groups[1].Value, out var done) &&
            int.TryParse(compile.Groups[2].Value, out var total) && total > 0)
            return Math.Clamp((done - 1f) / total, 0, 1);

        // Only the start is anchored, so text may follow the percent. The capture is digits only,
        // so NumberStyles.None parses it, and 150% clamps to 1.
        var copying = Regex.Match(status, @"^(?:Copying selected file|Extracting game files): (\d+)%", RegexOptions.CultureInvariant);

        return copying.Success && float.TryParse(copying.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var percent)
            ? Math.Clamp(percent / 100f, 0, 1)
            : 0;
    }
}
