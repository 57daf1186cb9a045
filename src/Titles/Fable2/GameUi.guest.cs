/*
 * Binds the guest GUI's native calls to host-side UI and drives the golden-cock menu each frame.
 * DriveGoldenCockMenu picks the active host or mod menu box, builds its view once under the
 * presentation, feeds it pad, wheel and pointer input, and redraws it only when the page or
 * highlight changes. EnsureGuiNativeRoutes runs once after the HUD exists and, through the Route
 * helpers, registers handlers on _guiNatives. These handlers parse each call's arguments and
 * forward them to HUD values, box managers, display-box surfaces and the modal and augment flows.
 * Fade natives and a few others are only observed.
 */
namespace Peldelix.Titles.Fable2;

using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;

/// <summary>
/// The guest GUI's natives: the golden-cock menu, display and menu boxes, meters and timers.
/// </summary>
public partial class GameUi
{
    /// <summary>
    /// Drives the golden-cock menu, when one is open.
    /// Returns true while the box owned this frame's pad and pointer.
    /// </summary>
    bool DriveGoldenCockMenu(double delta)
    {
        // The cast to the shared dialog type lets ?? combine the two menu sources. A host
        // golden-cock menu wins, and a mod menu box is driven only when no host menu is active.
        var menu = (Engine_UiMenuBoxDialog?)GameGoldenCock.ActiveMenu ?? Engine_UiModMenuBox.Active;
        if (menu == null)
        {
            _goldenCockView?.Hide();
            // Clearing the remembered page makes the next visible menu fully redraw its view, even
            // if it is the same page object.
            _goldenCockPage = null;
            return false;
        }
        // Nothing is shown until the presentation is revealed.
        if (_presentation == null || !IsRevealed)
        {
            _goldenCockView?.Hide();
            _goldenCockPage = null;
            // A mod menu is left to its own gates; a host menu is cancelled so that
            // no queued input answers a menu nobody saw.
            if (menu is Engine_UiModMenuBox)
                return false;
            // Returning true reports the frame as owned by the box even though nothing was drawn,
            // so the caller treats this frame's input as taken.
            CancelHostMenuBox(menu);
            return true;
        }

        if (_goldenCockView == null)
        {
            // The view is built on the first visible frame and kept in _goldenCockView after that.
            // A null pattern book is accepted here; only the frame dressing below is skipped then.
            var pattern = _presentation.PatternBookFor(Engine_UiMenuBox.Presentation);
            var view = Engine_UiMenuBox.FromPatternBook(pattern, "GoldenCockMenu");
            if (!view.HasShippedArt)
            {
                GD.PushWarning("[golden-cock] Fable 2 menu art is unavailable: " + view.LastReport);
                // Without art, the half-built view is freed and never stored, and the menu is
                // cancelled. A later menu therefore tries the whole build again.
                view.Free();
                CancelHostMenuBox(menu);
                return true;
            }
            _goldenCockView = view;
            view.Position = new Vector3(0f, 0f, 9000f);
            _presentation.AddChild(view);
            // With a pattern book, the menu is dressed with clones of the
            // presentation's own frame elements.
            if (pattern != null)
            {
                var botw = _presentation.DocumentFor(Engine_UiMenuBox.Presentation);
                if (botw != null)
                {
                    var cloneBinding = new Engine_UiCloneBinding();
                    cloneBinding.Bind(view, botw);
                    new Engine_UiFrameCloning(pattern).Dress(botw, cloneBinding);
                }
            }
        }
        Fable2Input.HostUiOwnsPad = true;
        // The click is taken once, before the row lookup, so the same value feeds both the row
        // pick and the accept-by-click argument.
        var clicked = Engine_UiPointer.TakeLeft();
        // A click or a pointer move picks the row under the cursor.
        var option = clicked || Engine_UiPointer.Moved
            ? (Engine_UiPointer.Canvas is { } at ? _goldenCockView.OptionAt(at) : -1) : -1;
        var wheel = Engine_UiPointer.TakeWheel();
        // A wheel turn overrides the pad direction and collapses to one step. A wheel of -3
        // becomes -1, while a zero wheel falls back to Fable2Input.MenuDirection.
        menu.Drive(delta,
            wheel != 0 ? System.Math.Sign(wheel) : Fable2Input.MenuDirection,
            Fable2Input.MenuAcceptPressed,
            // A click on the back option counts as Back.
            Fable2Input.MenuBackPressed || (clicked && option == -2),
            option, clicked);
        // A closed box, or one without a page, is hidden.
        if (!menu.IsOpen || menu.Menu is not { } page)
        {
            _goldenCockView.Hide();
            _goldenCockPage = null;
            return true;
        }
        // Restated only when the page or its highlight changed.
        if (!ReferenceEquals(_goldenCockPage, page) || _goldenCockHighlight != page.Highlight)
        {
            var labels = new string[6];
            // Enabled is a bitmask with bit i set when option i is enabled. If options 0 and 2 are
            // enabled and option 1 is not, the mask is 0b101, which is 5.
            uint enabled = 0;
            for (var i = 0; i < page.Options.Count; i++)
            {
                labels[i] = page.Options[i].Label;
                if (page.Options[i].Enabled) enabled |= 1u << i;
            }
            _goldenCockView.ShowStated(page.Text, labels, page.Options.Count, page.Highlight,
                enabled, page.Cancelable);
            _goldenCockPage = page;
            _goldenCockHighlight = page.Highlight;
        }
        return true;
    }

    /// <summary>
    /// A mod box is asked to cancel itself; any other dialog is taken to be the host golden-cock
    /// menu and cancelled through GameGoldenCock.
    /// </summary>
    static void CancelHostMenuBox(Engine_UiMenuBoxDialog dialog)
    {
        if (dialog is Engine_UiModMenuBox mod) mod.Cancel();
        else GameGoldenCock.CancelMenu();
    }

    // Built once, on the first call after the HUD exists.
    void EnsureGuiNativeRoutes()
    {
        // While the HUD is still null, nothing is marked ready, so a later call retries. The flag
        // is set before any registration, so the routes are registered at most once.
        if (_guiRoutesReady || _hud == null) return;
        _guiRoutesReady = true;
        Fable2PageProviders.Widgets = _widgets;

        // The fade natives are only observed: guest code gates on the fade state itself.
        foreach (var fade in new[] {
            "FadeScreenIn", "FadeScreenOut", "FadeScreenOutToColour", "IsScreenFading",
            "IsScreenFullyFaded", "IsScreenFullyFadedIn", "IsScreenFadeLocked",
            "LockScreenFade", "UnlockScreenFade" })
        {
            // Observe records the native with a note instead of installing a handler, so these
            // calls reach no host code from here.
            _guiNatives.Observe(fade, "OWN THE PIXELS, NOT THE STATE — four guest consumers HARD-GATE on the fade object at *(GUI+64), "
                + "and two of them deadlock rather than glitch");
        }
        _guiNatives.Register("SetGUIText", call =>
        {
            var name       = call.Argument(0).Text;
            // An empty element name is dropped before hashing, so no HUD value is keyed by the
            // hash of an empty string.
            if (name.Length == 0) return;
            // A game-defined label goes through the same resolver as other GUI text,
            // so a text key shows as its localised string.
            var text = Engine_UiGuiText.Resolve(call.Argument(1).Text, _presentation?.Strings);
            // A game-defined element's text, keyed by name.
            _hud.Values.StateText(Engine_GameHash.Fnv1(name), text);
        });
        _guiNatives.Register("ToggleElement", call =>
        {
            // The game-defined HUD toggle, keyed by element name.
            var name = call.Argument(0).Text;
            if (name.Length > 0) _hud.Values.StateVisible(Engine_GameHash.Fnv1(name), call.Argument(1).Boolean);
        });
        RouteMeters();
        RouteDisplayBoxes();
        RouteTimers();
        RoutePredicates();
        RouteNotYetOwned();
    }

    // The ratio native passes 0..1; the HUD takes a percent.
    void RouteMeters()
    {
        _guiNatives.Register("SetMeterRatioOverTime", call =>
        {
            var name = call.Argument(0).Text;
            // A ratio of 0.75 is stated as 75 percent. The third argument passes through unchanged
            // in both meter natives.
            if (name.Length > 0) _hud?.Values.StateMeter(Engine_GameHash.Fnv1(name),
                call.Argument(1).Number * 100f, call.Argument(2).Number);
        });
        _guiNatives.Register("SetMeterPercentOverTime", call =>
        {
            var name = call.Argument(0).Text;
            if (name.Length > 0) _hud?.Values.StateMeter(Engine_GameHash.Fnv1(name),
                call.Argument(1).Number, call.Argument(2).Number);
        });
    }

    void RouteDisplayBoxes()
    {
        _guiNatives.Register("DisplayMessageBox", call =>
        {
            _boxes.MessageBox(Localise(call, 0));
        });
        _guiNatives.Register("@MessageBox.Open", call =>
        {
            // Each "@" box native starts by taking the guest address from the call; without one,
            // the call does nothing.
            if (GuestAddress(call) is not { } address) return;
            var body = call.Argument(2).Text ?? string.Empty;
            _boxes.GuestMessageOpened(address, call.Argument(1).Text, body);
            // A guest message box is also recorded as a display box of kind 0 with no rows, under
            // the same address.
            Engine_UiDisplayBoxes.Opened(address, 0, call.Argument(1).Text, body, System.Array.Empty<string>());
        });
        _guiNatives.Register("@DisplayBox.Open", call =>
        {
            // Argument layout: 0 address, 1 title, 2 body, 3 kind as decimal text, 4 onward rows.
            // An unparseable kind drops the whole call.
            if (GuestAddress(call) is not { } address || !int.TryParse(call.Argument(3).Text, out var kind)) return;
            var body = call.Argument(2).Text ?? string.Empty;
            var rows = new List<string>();
            for (var i = 4; i < call.Arguments.Count; i++)
                rows.Add(call.Argument(i).Text ?? string.Empty);
            Engine_UiDisplayBoxes.Opened(address, kind, call.Argument(1).Text ?? string.Empty, body, rows);
            // Kind 5 goes only to the intermission surface. Kinds 6 and 7 go to the display-box
            // surface with the resolved acceptance label. Every other kind is only recorded in
            // Engine_UiDisplayBoxes.
            if (kind == 5)
            {
                _surfaces.Intermission.Opened(address, kind, body, null);
                return;
            }
            if (kind == 6 || kind == 7)
                _surfaces.DisplayBox.Opened(address, kind, body,
                    Engine_UiGuiText.Resolve("GUI_ACCEPTANCE_BOX", _presentation?.Strings));
        });
        _guiNatives.Register("@DisplayBox.Close", call =>
        {
            if (GuestAddress(call) is not { } address) return;
            // The close call carries only the address, so it is sent to the display-box registry
            // and both surfaces whatever kind the box was opened with.
            Engine_UiDisplayBoxes.Closed(address);
            _surfaces.Intermission.Closed(address);
            _surfaces.DisplayBox.Closed(address);
        });
        _guiNatives.Register("@MenuBox.Open", call =>
        {
            if (GuestAddress(call) is not { } address) return;
            var options = new List<Engine_UiGuiBoxes.MenuOption>();
            for (var i = 4; i < call.Arguments.Count; i++)
            {
                // Rows that Row cannot read are skipped, so a menu can end up with fewer options
                // than row arguments. Item1 is resolved as GUI text, and Item2 is passed through.
                if (Engine_UiDisplayBoxes.Row(call.Argument(i).Text ?? string.Empty) is { } row)
                    options.Add(new Engine_UiGuiBoxes.MenuOption(
                        Engine_UiGuiText.Resolve(row.Item1, _presentation?.Strings), row.Item2));
            }
            // Flags are exact matches on "1". Any other text, including a missing argument, counts
            // as false.
            Engine_UiDisplayBoxes.MenuOpened(address,
                new Engine_UiGuiBoxes.MenuBoxModel(call.Argument(1).Text ?? string.Empty, options,
                    call.Argument(2).Text == "1"),
                call.Argument(3).Text == "1");
        });
        _guiNatives.Register("@MenuBox.Close", call =>
        {
            if (GuestAddress(call) is not { } address) return;
            GD.Print($"[game-ui] menu box 0x{address:X8} closed by the guest — answer {call.Argument(1).Text}");
            Engine_UiDisplayBoxes.MenuClosed(address);
        });
        _guiNatives.Register("@Gui.Slide", call =>
        {
            // All three numbers must parse, or the slide is dropped. The fourth argument is a flag
            // that is true only for "1".
            if (int.TryParse(call.Argument(0).Text, out var slot)
                && uint.TryParse(call.Argument(1).Text, out var element)
                && int.TryParse(call.Argument(2).Text, out var offset))
                _hud?.Values.StateRegistrySlide(slot, element, offset, call.Argument(3).Text == "1");
        });
        _guiNatives.Register("@Gui.Image", call =>
        {
            if (uint.TryParse(call.Argument(0).Text, out var element)
                && uint.TryParse(call.Argument(1).Text, out var image))
                _hud?.Values.StateRegistryImage(element, image);
        });
        _guiNatives.Register("@Modal.Open", call =>
        {
            if (!uint.TryParse(call.Argument(0).Text, out var kind)
                || !uint.TryParse(call.Argument(1).Text, out var modal)) return;
            Engine_UiModalText.Stated(kind, modal, call.Argument(2).Text ?? string.Empty);
            // The modal text is stated for every parsed call. The adjuster is stated only for kind
            // 5 with at least nine arguments, all of which parse. The colour is read as invariant
            // hexadecimal, so "FF8000" gives 0xFF8000.
            if (kind == 5u && call.Arguments.Count >= 9
                && int.TryParse(call.Argument(3).Text, out var value)
                && int.TryParse(call.Argument(4).Text, out var minimum)
                && int.TryParse(call.Argument(5).Text, out var maximum)
                && int.TryParse(call.Argument(6).Text, out var step)
                && int.TryParse(call.Argument(7).Text, out var style)
                && uint.TryParse(call.Argument(8).Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var colour))
                Engine_UiModalText.StatedAdjuster(modal, value, minimum, maximum, step, style, colour);
        });
        _guiNatives.Register("@Adjuster.Render", call =>
        {
            if (GuestAddress(call) is { } address
                && int.TryParse(call.Argument(1).Text, out var x)
                && int.TryParse(call.Argument(2).Text, out var y)
                && int.TryParse(call.Argument(3).Text, out var width)
                && int.TryParse(call.Argument(4).Text, out var height)
                && int.TryParse(call.Argument(5).Text, out var value))
                Engine_UiNumericRender.Stated(address, x, y, width, height, value);
        });
        _guiNatives.Register("@GamerCard.Name", call =>
        {
            if (GuestAddress(call) is { } address)
                Engine_UiDisplayBoxes.GamerCardNamed(address, call.Argument(1).Text ?? string.Empty);
        });
        _guiNatives.Register("@MessageBox.Close", call =>
        {
            if (GuestAddress(call) is not { } address) return;
            _boxes.GuestMessageClosed(address, call.Argument(1).Text);
            Engine_UiDisplayBoxes.Closed(address);
        });
        _guiNatives.Register("@Box.Seat", call =>
        {
            // Only seats 1 and 2 are passed on; a 0, a 3 or unparseable text leaves the box
            // unseated.
            if (GuestAddress(call) is { } address
                && int.TryParse(call.Argument(1).Text, out var seat)
                && (seat == 1 || seat == 2))
                _boxes.SeatBox(address, seat);
        });
        _guiNatives.Register("@Reticule", OnReticule);
        _guiNatives.Register("DisplayInfoBox", call =>
        {
            _boxes.InfoBox(Localise(call, 0));
        });
        _guiNatives.Register("DisplayInfoBoxEx", call =>
        {
            _boxes.InfoBoxEx(call.Argument(0).Text, call.Argument(1).Number, Localise(call, 2));
        });
        _guiNatives.Register("@Augment.Result", call =>
        {
            var applied = call.Argument(0).Boolean;
            // The augment and item names are read before End closes the flow. A success message
            // substitutes both names, and a failure message substitutes only the item.
            var (augment, item) = Engine_UiAugmentFlow.Names;
            Engine_UiHostBoxes.Tell(applied
                ? Engine_UiGuiText.Substitute(Engine_UiGuiText.Resolve("GUI_SCREEN_AUGMENT_APPLIED", _presentation?.Strings), new[] { augment, item })
                : Engine_UiGuiText.Substitute(Engine_UiGuiText.Resolve("GUI_SCREEN_AUGMENT_FAILED_FULL", _presentation?.Strings), new[] { item }));
            Engine_UiAugmentFlow.End();
            // After the message, the screen menu follows the dye flow and its view refreshes, when
            // either exists.
            _screenMenu?.FollowDyeFlow();
            _screenMenuView?.Refresh();
        });
        _guiNatives.Register("@Augment.Removed", call =>
        {
            var removed = call.Argument(0).Boolean;
            var item = Engine_UiAugmentFlow.Names.Item2;
            Engine_UiHostBoxes.Tell(Engine_UiGuiText.Substitute(
                Engine_UiGuiText.Resolve(removed ? "GUI_SCREEN_AUGMENT_REMOVED_SUCCESS" : "GUI_SCREEN_AUGMENT_REMOVED_FAIL", _presentation?.Strings),
                new[] { item }));
            Engine_UiAugmentFlow.End();
            _screenMenu?.FollowDyeFlow();
            _screenMenuView?.Refresh();
        });
        _guiNatives.Register("RemoveDisplayBox", call =>
        {
            _boxes.Remove(call.Argument(0).Text);
        });
        _guiNatives.Register("SetCounter", call =>
        {
            var name = call.Argument(0).Text;
            // Argument 1 is passed as the counter's tag. The two numbers are truncated by the int
            // cast, so 2.9 becomes 2.
            var counter = _boxes.SetCounter(name, call.Argument(1).Text,
                (int)call.Argument(2).Number, (int)call.Argument(3).Number);
            // The counter's text is its tag resolved as GUI text, with First and Second
            // substituted. For example, 3 and 10 fill the two slots as "3" and "10".
            counter.Text = Engine_UiGuiText.Substitute(Engine_UiGuiText.Resolve(counter.Tag, _presentation?.Strings),
                new[] { counter.First.ToString(), counter.Second.ToString() });
        });
        _guiNatives.Register("RemoveCounter", call =>
        {
            _boxes.RemoveCounter(call.Argument(0).Text);
        });
        _guiNatives.Register("RemoveTimer", call =>
        {
            _boxes.RemoveCounter(call.Argument(0).Text);
        });
        _guiNatives.Observe("DisplayReceivedItem", "its argument is an entity userdata, not a value; screen 8 is already owned by Engine_UiReceiveItemsSurface");
        _guiNatives.Register("DisplayInfoBoxParams", call =>
        {
            var table = call.Argument(0);
            // FieldScope carries the table into FieldString by ref. The title is read only when
            // the table has fields and is empty otherwise, while the other fields fall back to the
            // defaults given here.
            var fields = new FieldScope { table = table };
            _boxes.InfoBoxParams(
                table.FieldText("Name", "unnamed"),
                table.Fields == null ? string.Empty : FieldString("Title", string.Empty, ref fields),
                table.FieldNumber("LifeTime", -1f),
                Localise(call, 1),
                (int)table.FieldNumber("DisplayBoxStyle", 0f),
                new Engine_UiGuiBoxes.BoxButtons(
                    table.FieldBoolean("ShowAButton", true),
                    table.FieldBoolean("IsHoldAButton", false),
                    table.FieldBoolean("IsHoldAButtonReduceDialogue", false),
                    table.FieldBoolean("ShowYButton", true),
                    table.FieldBoolean("IsHoldYButton", false),
                    FieldString("AcceptText", "GUI_DIALOG_ACCEPT", ref fields),
                    FieldString("HelpText", "GUI_DIALOG_HELP", ref fields)));
        });
        _guiNatives.Observe("DisplayMenuBox", "fills the menu box's rows; its populate states the box when it opens (@MenuBox.Open)");
        _guiNatives.Observe("DisplayUncancelableMenuBox", "fills the menu box's rows; its populate states the box when it opens (@MenuBox.Open)");
    }

    void RouteTimers()
    {
        // The PlayMovie flags map by native name. Gendered voice sets the first flag and localised
        // sets the second. The silent variant is the only one with the third flag false.
        _guiNatives.Register("PlayMovieInternal", call => PlayMovie(call, false, false, true));
        _guiNatives.Register("PlaySilentMovieInternal", call => PlayMovie(call, false, false, false));
        _guiNatives.Register("PlayLocalisedMovieInternal", call => PlayMovie(call, false, true, true));
        _guiNatives.Register("PlayMovieWithGenderedVoiceInternal", call => PlayMovie(call, true, false, true));
        _guiNatives.Register("PlayLocalisedMovieWithGenderedVoiceInternal", call => PlayMovie(call, true, true, true));
        _guiNatives.Register("SetDPadCenter", call =>
        {
            _hud?.Values.StateDpadCentered(call.Argument(0).Boolean);
        });
        _guiNatives.Register("SetTimer", call =>
        {
            // Argument 1 is the time. The display text comes from argument 2 in the WithText
            // variants and is empty here. Only SetCountUpTimerWithText passes true for the last
            // argument.
            _boxes.SetTimer(call.Argument(0).Text, string.Empty, call.Argument(1).Number, false);
        });
        _guiNatives.Register("PauseTimer", call =>
        {
            // Pause and play hold or release the same timer by name rather than removing it.
            _boxes.HoldTimer(call.Argument(0).Text, true);
        });
        _guiNatives.Register("PlayTimer", call =>
        {
            _boxes.HoldTimer(call.Argument(0).Text, false);
        });
        _guiNatives.Register("SetTimerWithText", call =>
        {
            _boxes.SetTimer(call.Argument(0).Text, call.Argument(2).Text, call.Argument(1).Number, false);
        });
        _guiNatives.Register("SetCountUpTimerWithText", call =>
        {
            _boxes.SetTimer(call.Argument(0).Text, call.Argument(2).Text, call.Argument(1).Number, true);
        });
    }

    void PublishPredicates() => _ = Engine_UiSource.Current;
}
