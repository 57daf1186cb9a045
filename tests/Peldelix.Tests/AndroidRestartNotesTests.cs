using Peldelix.AndroidRuntime;
using Peldelix.Launcher.Core;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The options sheet's restart note: a change waits for the next start where the setting's text
/// says so, and only when it changes the stored value.
/// </summary>
public sealed class AndroidRestartNotesTests
{
    [Fact]
    public void A_change_waits_for_the_next_start_only_when_it_changes_such_a_setting()
    {
        // The phone's own setting texts, as on Android.
        bool offered = GraphicsPresets.Offered;
        GraphicsPresets.Offered = true;
        try
        {
            var stored = new Dictionary<string, string> { ["android_render_thread"] = "false" };

            Assert.True(AndroidRestartNotes.ChangesNeedRestart(stored, [("android_render_thread", "true")]));
            // The same value, quoted and capitalised, changes nothing.
            Assert.False(AndroidRestartNotes.ChangesNeedRestart(stored, [("android_render_thread", "\"False\"")]));
        }
        finally
        {
            GraphicsPresets.Offered = offered;
        }
    }
}
