/*
 * Builds, at most once per process frame, the dictionaries of text values, slide indices,
 * opacities and active flags that the two-player options page applies, keyed by node paths under
 * the left and right pages. State compares Godot's process-frame count with the cached frame and,
 * on a new frame, reads the co-op state from Fable2Bridge and recomputes. Every later call in the
 * same frame gets the same Statements instance back, whatever strings or peer name it passes. When
 * the bridge reports the state as unknown, all four dictionaries stay empty.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Ui;
using Peldelix.Text;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The two-player options page: the values, slides, opacities and active flags to show, computed from
/// the host's co-op state.
/// </summary>
public static class Engine_UiCoopPage
{
    private const string Right = "Foreground.RightPage.";
    private const string Left = "Foreground.LeftPage.";

    /// <summary>
    /// Starting at ulong.MaxValue means the first call sees a different frame and computes.
    /// </summary>
    private static ulong _frame = ulong.MaxValue;
    private static Statements _said = new Statements();

    /// <summary>What to tell the page this frame, computed once per frame.</summary>
    public static Statements State(Engine_BabelDatabase strings, string peerName, bool remotePlayerTwo)
    {
        ulong frame = Godot.Engine.GetProcessFrames();
        if (frame == _frame) return _said;
        _frame = frame;
        _said = Compute(Fable2Bridge.GetCoopState(), strings, peerName, remotePlayerTwo);
        return _said;
    }

    private static Statements Compute(Fable2Bridge.CoopPageState coop, Engine_BabelDatabase strings, string peerName, bool remotePlayerTwo)
    {
        var said = new Statements();
        if (!coop.Known) return said;

        // Each pick box keeps its caption, and its slide only while its state is 1 to 3.
        for (int i = 0; i < 3; i++)
        {
            string head = Right + "Pickbox.pickbox" + (i + 1);
            string caption = Engine_UiPickBoxes.Caption(head + ".grp.text");
            if (caption is not null) said.Values[head + ".grp.text"] = caption;
            int pick = coop.PickState[i];
            // Picks outside 1 to 3 leave no slide entry, so the pick box keeps whatever slide it
            // already has.
            if (pick >= 1 && pick <= 3) said.Slides[head] = coop.PickState[i];
        }

        bool guest = coop.Session == 2;
        bool signedIn = coop.RightSignedIn;
        // Clash is 0 when Flag297 is set without both Flag298 and guest, or when UserRightSave is
        // -1. Otherwise it is 2 if signed in, 1 if a guest who is not, and 0 if neither.
        int clash = !(!coop.Flag297 || (coop.Flag298 && guest)) || coop.UserRightSave == -1 ? 0
            : signedIn ? 2 : guest ? 1 : 0;
        bool signInOnly = guest && !signedIn && (!coop.Flag297 || coop.Flag298);
        bool changing = coop.SaveChosen;
        // Not signed in gives slide 1. Signed in gives slide 2 only on a clash with no save change
        // and no right-side accept, otherwise slide 3.
        said.Slides[Right + "buttons"] = signedIn ? (clash == 2 && !changing && !coop.AcceptedRight ? 2 : 3) : 1;
        if (!remotePlayerTwo)
            said.Values[Right + "buttons.LoadGroup.LoadText"] = Text(strings, changing ? "GUI_BUTTONS_CHANGE_SAVE" : "GUI_BUTTONS_SELECT_SAVE");
        if (coop.ProfileLeft == 4) said.Slides[Left + "ProfileSelector"] = 2;
        if (!signedIn)
            said.Slides[Right + "ProfileSelector"] = changing || !signInOnly || coop.AcceptedRight ? 5 : clash == 1 ? 3 : 4;
        else if (coop.ProfileRight == 4) said.Slides[Right + "ProfileSelector"] = 2;

        said.Opacities[Left + "buttons.AcceptGroup"] = coop.AcceptedLeft ? 0.5f : 1f;
        said.Opacities[Right + "buttons.AcceptGroup"] = coop.AcceptedRight ? 0.5f : 1f;
        // Without Flag298 the cancel groups get no opacity entry, so they keep their current
        // opacity.
        if (coop.Flag298)
        {
            said.Opacities[Left + "buttons.CancelGroup"] = coop.AcceptedLeft ? 1f : 0.5f;
            said.Opacities[Right + "buttons.CancelGroup"] = coop.AcceptedRight ? 1f : 0.5f;
        }
        said.Values[Left + "buttons.CancelGroup.CancelText"] = Text(strings, "GUI_SCREEN_COOP_REJECT");

        // Only a host (not a guest, not an online client) whose peer is not yet ready counts as
        // connecting, and while connecting the right page's controls are switched off.
        bool connecting = !guest && !coop.OnlineClient && !coop.PeerReady;
        said.Slides["Foreground.Connecting.Text"] = connecting ? 2 : 1;
        if (connecting)
        {
            said.Values["Foreground.Connecting.Text.Connecting"] = peerName.Length != 0
                ? Text(strings, "GUI_SCREEN_COOP_CONNECTING_TO_X").Replace("%1", peerName, System.StringComparison.Ordinal)
                : Text(strings, "GUI_SCREEN_COOP_CONNECTING");
            said.Active[Right + "ProfileSelector"] = false;
            said.Active[Right + "Pickbox"] = false;
            said.Active[Right + "buttons"] = false;
        }
        return said;
    }

    /// <summary>
    /// A missing database or tag shows the tag itself, so a gap stays visible on the page.
    /// </summary>
    private static string Text(Engine_BabelDatabase strings, string tag) =>
        strings is not null && strings.TryGetString(tag, out string text) ? text : tag;
    public sealed class Statements
    {
        public readonly Dictionary<string, string> Values = new();
        public readonly Dictionary<string, int> Slides = new();
        public readonly Dictionary<string, float> Opacities = new();
        public readonly Dictionary<string, bool> Active = new();
    }
}
