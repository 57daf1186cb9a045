/*
 * Checks how the launch dock works out a title card's state from a title, its flags and any
 * pipeline or game already running, then reads back the card's action, label, status text,
 * enablement and progress.
 */
using Peldelix.Core;
using Peldelix.Launcher;
using Xunit;

namespace Peldelix.Tests;

public class LauncherTests
{
    // The card of a title gives way to work running for it or for another title, and a title that
    // needs its code built offers that before Play.
    [Fact]
    public void TitleCardGivesWayToRunningWork()
    {
        var fable2 = Engine_Title.Fable2;
        var fable3 = Engine_Title.Fable3;

        // A pipeline running for another title leaves this card with no action and a disabled
        // button, and the status names the busy title.
        var busy = GameLaunchDock.EvaluateCardState(fable2, true, true, false,
            pipelineRunning: true, pipelineTitle: fable3);
        Assert.Equal(TitleCardActionKind.None, busy.Action);
        Assert.False(busy.PrimaryEnabled);
        Assert.Equal("Busy (" + fable3.Name + ")", busy.StatusText);

        // A fraction of 1.4 for the card's own title is shown as 1, so card progress is clamped to
        // at most 1.
        var working = GameLaunchDock.EvaluateCardState(fable3, true, true, false,
            pipelineRunning: true, pipelineTitle: fable3, pipelineFraction: 1.4f);
        Assert.Equal("Working…", working.ButtonLabel);
        Assert.Equal(1f, working.CardProgressFraction);

        // A game running for another title keeps the Play label but disables the button.
        var other = GameLaunchDock.EvaluateCardState(fable2, true, true, false,
            gameRunning: true, runningGameTitle: fable3);
        Assert.Equal("Play", other.ButtonLabel);
        Assert.Equal(fable3.Name + " is running", other.StatusText);
        Assert.False(other.PrimaryEnabled);

        var build = GameLaunchDock.EvaluateCardState(fable2, true, true, needsBuild: true);
        Assert.Equal(TitleCardActionKind.BuildGameCode, build.Action);
        Assert.Equal("Code build required", build.StatusText);

        var noRuntime = GameLaunchDock.EvaluateCardState(fable2, true, false, needsBuild: true);
        Assert.Equal("Unavailable", noRuntime.ButtonLabel);
        Assert.False(noRuntime.PrimaryEnabled);
    }
}
