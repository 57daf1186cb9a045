using Peldelix.AndroidRuntime;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The options sheet's restart note: a change waits for the next start only where the setting
/// says so, and only when it changes the stored value.
/// </summary>
public sealed class AndroidRestartNotesTests
{
    [Fact]
    public void A_change_waits_for_the_next_start_only_where_its_setting_says_so()
    {
        var stored = new Dictionary<string, string> { ["android_render_thread"] = "false", ["render_scale_percent"] = "50" };

        Assert.True(AndroidRestartNotes.ChangesNeedRestart(stored, [("android_render_thread", "true")]));
        // The same value, quoted, changes nothing.
        Assert.False(AndroidRestartNotes.ChangesNeedRestart(stored, [("android_render_thread", "\"false\"")]));
        // Resolution takes its live push.
        Assert.False(AndroidRestartNotes.ChangesNeedRestart(stored, [("render_scale_percent", "75")]));
    }
}
