/*
 * Turns commands from the network and mods books into bridge calls and short answers, and each
 * frame drives the card choice, opened mod menus, title flash and UI camera. A network command is
 * a "verb:argument" string: DispatchNetwork splits it, routes the verb to NetBridge, HostBridge or
 * the Engine_Ui statics, and reports the outcome through Answer or Say. Joins made while hosting a
 * game pass through ConfirmLeavingGame, which needs the same command twice within JoinConfirmMsec.
 * TracePresentations samples the guest's presentations and screens on a frame interval, keeps the
 * seen-address set in step with the menu model, picks the followed screen and logs only changes.
 * Scanline and Inventory are diagnostics that ScanWhenSettled runs once per settled screen.
 */
using System.Linq;
using Godot;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Fable 2's game UI: the network book's commands, the front-end
/// menus and gender card, the followed in-game screens and the UI
/// diagnostics.
/// </summary>
public partial class GameUi : Node, Peldelix.AndroidRuntime.IAndroidMenuPrebuild, Peldelix.Game.IGameTitleUi
{
    /// <summary>Runs one "verb:argument" command from the network or mods book.</summary>
    private void DispatchNetwork(string command)
    {
        // Splits at the first colon only, so an argument may contain colons: "join:a:b" gives verb
        // "join" and argument "a:b". With no colon, the whole command is the verb and the argument
        // is empty.
        int colon = command.IndexOf(':');
        string verb = colon < 0 ? command : command.Substring(0, colon);
        string argument = colon < 0 ? string.Empty : command.Substring(colon + 1);

        // Every case ends in break, so a handled, refused or unknown verb still reaches the
        // closing "handled" log line.
        switch (verb)
        {
            case "code":
                // The code is copied only when a self entry exists and its friend code is
                // non-empty. In any other case the RexNet-not-up message is shown.
                if (NetBridge.Self() is { } self && !string.IsNullOrEmpty(self.FriendCode))
                {
                    DisplayServer.ClipboardSet(self.FriendCode);
                    Peldelix.Ui.Engine_UiNetworkSource.MarkCopied();
                    break;
                }
                Peldelix.Ui.Engine_UiNetworkSource.Say("RexNet is not up, so there is no friend code yet.\n\nCheck the RexNet settings in the launcher.", false);
                break;

            case "book":
                // Open returns false while the book is not ready, and the front-end menu is hidden
                // only on success. A failed open therefore leaves the menu as it was.
                if (_multiplayer.Open())
                {
                    if (_menuView is not null)
                        _menuView.Visible = false;
                    break;
                }
                GD.PushWarning("[game-ui] multiplayer book not ready — art still loading");
                break;

            case "paste":
            {
                // Adding a friend takes two steps. A pending code stored by an earlier paste is
                // sent now; with nothing pending, the clipboard is previewed and stored as the
                // pending code for the next choice.
                string pending = Peldelix.Ui.Engine_UiNetworkSource.PendingAdd;
                if (!string.IsNullOrEmpty(pending))
                {
                    // The previewed name and code are recorded before sending. A code that gives
                    // no preview is still sent, but nothing is remembered for it.
                    if (NetBridge.PreviewCode(pending) is { } preview)
                        Peldelix.Ui.Engine_UiNetworkSource.RememberSent(preview.Item2, preview.Item1);

                    // Result 1 means the request was sent and 2 means the code is this install's
                    // own. Any other value falls to the RexNet-off message.
                    string result = NetBridge.AddFriendByCodeResult(pending, string.Empty) switch
                    {
                        1 => "Friend request sent.\n\nThey appear under Friends once they accept.",
                        2 => "That is your own friend code.\n\nIf this came from another install, that install is a copy of this one and shares its identity: delete its assets/saves/<profile>/rexnet/identity.key and restart it.",
                        _ => "That request could not be sent — RexNet may be off.",
                    };
                    // An empty pending code is passed here, so the next paste reads the clipboard
                    // afresh.
                    Peldelix.Ui.Engine_UiNetworkSource.SetAddState(result, "");
                    break;
                }

                // Trimmed so whitespace around a copied code does not stop the preview from
                // matching.
                string clipboard = DisplayServer.ClipboardGet().Trim();
                // A code that previews becomes the pending add, shown with its name; an empty name
                // is shown as "this player".
                if (NetBridge.PreviewCode(clipboard) is { } found)
                {
                    Peldelix.Ui.Engine_UiNetworkSource.SetAddState(
                        $"Add {(found.Item1.Length == 0 ? "this player" : found.Item1)}?\n{found.Item2}\n\nA sends the request.", clipboard);
                    break;
                }

                // An empty clipboard and an unrecognised one get different hints, and both clear
                // the pending code.
                Peldelix.Ui.Engine_UiNetworkSource.SetAddState(clipboard.Length == 0
                    ? "Your clipboard is empty.\n\nCopy a friend code and choose this again."
                    : "That is not a friend code.\n\nCopy the whole REXN- code and try again.", "");
                break;
            }

            case "status":
                // A non-numeric argument falls back to status 0. The stored index is then looked
                // up in Statuses to name the new status.
                Peldelix.Ui.Engine_UiJoinRequests.StatusIndex = int.TryParse(argument, out int status) ? status : 0;
                Peldelix.Ui.Engine_UiNetworkSource.Say("Your status is now: "
                    + Peldelix.Ui.Engine_UiJoinRequests.Statuses[Peldelix.Ui.Engine_UiJoinRequests.StatusIndex] + ".", false);
                break;

            case "greet":
            {
                // Greetings are numbered from 1. With three greetings, arguments 1 to 3 send a
                // signal, while 0, 4 or text do not. The && short-circuits, so nothing is sent for
                // a number out of range.
                int greeting = int.TryParse(argument, out int parsed) ? parsed : 0;
                Answer(greeting >= 1 && greeting <= Peldelix.Ui.Engine_UiJoinRequests.Greetings.Length && NetBridge.SendPlayerSignal(greeting),
                    "Sent to your friends.", "That could not be sent — RexNet is not up.");
                break;
            }

            case "joinmode":
            {
                // The parsed value is clamped to 0..2 before the cast, so "5" becomes 2 and "-1"
                // or non-numeric text becomes 0.
                var mode = (Peldelix.Ui.Engine_UiJoinRequests.JoinMode)System.Math.Clamp(int.TryParse(argument, out int parsed) ? parsed : 0, 0, 2);
                Peldelix.Ui.Engine_UiJoinRequests.Mode = mode;
                // Only Anyone opens the game; the other two modes close it. The mode is stored
                // before the bridge call, so it stays set even when SetJoinable reports failure.
                bool changed = NetBridge.SetJoinable(mode == Peldelix.Ui.Engine_UiJoinRequests.JoinMode.Anyone);
                string message = mode switch
                {
                    Peldelix.Ui.Engine_UiJoinRequests.JoinMode.Anyone => "Friends can now join your game.",
                    Peldelix.Ui.Engine_UiJoinRequests.JoinMode.InvitesOnly => "Only someone you invite can join now.",
                    _ => "No one can join now; asks to join are declined.",
                };
                // The success flag comes from SetJoinable alone, while the message text follows
                // the chosen mode.
                Answer(changed, message, "That could not be changed — no game is hosted yet.");
                break;
            }

            case "joinable":
                // Only the exact argument "1" opens the game; any other value, including an empty
                // one, closes it.
                Answer(NetBridge.SetJoinable(argument == "1"),
                    argument == "1" ? "Friends can now join your game." : "Your game is closed to joiners.",
                    "That could not be changed — no game is hosted yet.");
                break;

            case "search":
                // The search is begun even when RexNet is unavailable; only the message differs.
                Peldelix.Ui.Engine_UiNetworkSource.BeginSearch();
                Peldelix.Ui.Engine_UiNetworkSource.Say(NetBridge.Available
                    ? "Searching.\n\nResults appear in this list as they answer."
                    : "RexNet is not up, so there is nothing to search.", false);
                break;

            case "accept":
                Answer(NetBridge.PeerAction(argument, NetBridge.Act.AcceptRequest),
                    "Friend request accepted.", "That friend request could not be accepted.");
                break;

            case "dismiss":
                Answer(NetBridge.PeerAction(argument, NetBridge.Act.DismissRequest),
                    "Friend request dismissed.", "That friend request could not be dismissed.");
                break;

            case "join-allow":
                // The join question is withdrawn before the answer is attempted, so it is removed
                // whether or not the answer succeeds.
                WithdrawJoinQuestion(argument);
                Answer(Peldelix.Ui.Engine_UiJoinRequests.Answer(argument, true),
                    "Invite sent through Discord.\n\nThe game joins when they accept it.", "That ask could not be answered; it may have lapsed.");
                break;

            case "join-deny":
                WithdrawJoinQuestion(argument);
                Answer(Peldelix.Ui.Engine_UiJoinRequests.Answer(argument, false),
                    "Declined.", "That ask could not be answered; it may have lapsed.");
                break;

            case "accept-invite":
                // Inside a hosted game, the first press only arms the confirmation and shows the
                // warning. The command runs on a matching second press.
                if (!ConfirmLeavingGame(command, argument))
                    break;
                // hold is true here, so a successful accept is passed to Say with hold set. A
                // failure is passed without it.
                Answer(NetBridge.PeerAction(argument, NetBridge.Act.AcceptInvite),
                    "Invitation accepted.\n\nThe game joins when the host is ready.", "That invitation could not be accepted.", true);
                break;

            case "join":
                if (!ConfirmLeavingGame(command, argument))
                    break;
                Answer(NetBridge.PeerAction(argument, NetBridge.Act.Join),
                    "Joining.\n\nThe game loads when the host answers.", "They are not hosting a game you can join right now.", true);
                break;

            case "mods":
                // Same pattern as the network book: the front-end menu is hidden only when the
                // mods book actually opens.
                if (_modsBook.Open())
                {
                    if (_menuView is not null)
                        _menuView.Visible = false;
                    break;
                }
                GD.PushWarning("[game-ui] Active Mods book not ready — art still loading");
                break;

            case "mod":
                Peldelix.Ui.Engine_UiNetworkSource.Say("Mods are turned on and ordered in the launcher.", false);
                break;

            // A known verb that does nothing, so it avoids the no-dispatch-path warning.
            case "about":
                break;

            default:
                GD.PushWarning("[game-ui] content command '" + command + "' has no dispatch path");
                break;
        }

        GD.Print("[game-ui] content command '" + command + "' handled");
    }

    private static void Answer(bool ok, string good, string bad, bool hold = false)
    {
        // hold reaches Say as true only on success; a failure message is always passed false.
        Peldelix.Ui.Engine_UiNetworkSource.Say(ok ? good : bad, ok && hold);
    }

    /// <summary>
    /// Joining from inside a hosted game asks once first; the same
    /// command again within the confirm window goes through.
    /// </summary>
    private bool ConfirmLeavingGame(string command, string argument)
    {
        // No confirmation is needed outside a game or when this session is a co-op client; only a
        // hosting player is asked.
        if (!HostBridge.IsInGame || CoopSession.IsClient)
            return true;

        // The armed key is the verb plus its argument. A join aimed at a different peer therefore
        // re-arms instead of confirming.
        string armed = command + ":" + argument;
        ulong now = Time.GetTicksMsec();
        // A matching press within JoinConfirmMsec of the first one confirms. For example, with a
        // 3000 ms window, presses at 10000 and 12500 ms go through, while presses at 10000 and
        // 13500 ms only re-arm.
        if (_joinConfirmArmed == armed && now - _joinConfirmAt <= JoinConfirmMsec)
        {
            // Disarming after use means a third press starts a new confirmation instead of passing
            // straight through.
            _joinConfirmArmed = string.Empty;
            return true;
        }

        _joinConfirmArmed = armed;
        _joinConfirmAt = now;
        Peldelix.Ui.Engine_UiNetworkSource.Say("Joining another game leaves this one, and anything you have not saved is lost.\n\nPress again to join.", false);
        return false;
    }

    private void DriveOpenedModMenu(Peldelix.Ui.Engine_FrontEndMenuView view, string rootMenu, double delta)
    {
        // Navigation, pointer handling and logging run before any action, so the row actions see
        // the highlight as moved by this frame's input.
        view.Navigate(Fable2Input.MenuDirection, delta);
        bool clicked = PointerList(view);
        ReportMenuView(view);

        // Row actions come first: when they consume the frame, back and accept are not processed.
        // The opened submenu name is used when present, otherwise the root menu name.
        if (DriveRowActionsOn(view.OpenedMenuName ?? rootMenu, view.Menu?.Highlighted, view,
                _screenMenu?.ScreenId ?? 0u, Peldelix.Ui.Engine_UiCommandList.Screen))
            return;

        if (Fable2Input.MenuBackPressed)
        {
            // The view's own Back is tried first. The mod-menu handler takes the back press only
            // when view.Back returns false.
            if (!view.Back())
                Peldelix.Ui.Engine_UiModMenus.Back(view);
            return;
        }

        if (!Fable2Input.MenuAcceptPressed && !clicked)
            return;

        // The highlight is read before Activate, so the handler receives the item as it was before
        // activation along with the activation result.
        Peldelix.Ui.Engine_UiExpandableMenu.Item? highlighted = view.Menu?.Highlighted;
        string? activated = view.Activate();
        Peldelix.Ui.Engine_UiModMenus.Activated(view, rootMenu, highlighted, activated, Peldelix.Ui.Engine_UiCommandList.Screen, false);
        view.Refresh();
    }

    private void OpenScreen(string screen)
    {
        // The card view is set up only when HeroCard is first asked for and a theme exists. If
        // _cardView is still null after this, the request falls through to the warning below.
        if (screen == "HeroCard" && _cardView is null)
        {
            Peldelix.Ui.Engine_UiTheme? theme = _presentation?.Theme;
            if (theme is not null)
                AdoptCardChoice(theme);
        }

        if (screen == "HeroCard" && _cardView is not null)
        {
            // Reset before showing, so each opening starts from the view's reset state, and the
            // front-end menu is hidden while the card is up.
            _cardView.Reset();
            _cardView.Visible = true;
            Cue(true, "newgame");
            if (_menuView is not null)
                _menuView.Visible = false;
            GD.Print("[game-ui] the gender card is up — " + _cardView.Describe());
            return;
        }

        // Any screen other than HeroCard, or HeroCard with no card view, ends here.
        GD.PushWarning("[game-ui] menu entry asked for screen '" + screen
            + "', which nothing here draws — the entry will appear to do nothing");
    }

    private void DriveCardChoice()
    {
        if (_cardView is null)
            return;

        // The horizontal input is logged only when it changes, so holding a direction logs once.
        int direction = Fable2Input.MenuHorizontal;
        if (direction != _lastCardDirection)
        {
            _lastCardDirection = direction;
            GD.Print($"[game-ui] gender card input {direction:+#;-#;0} — {_cardView.Describe()}");
        }

        // The choice before this frame's input is kept, so a single page cue plays for a change
        // made by keys, hover or click alike.
        Engine_FrontEndCardChoice.Choice before = _cardView.Chosen;
        if (_cardView.Navigate(direction))
            GD.Print("[game-ui] gender card moved — " + _cardView.Describe());

        bool clicked = false;
        if (Peldelix.Ui.Engine_UiPointer.Canvas is { } pointer)
        {
            Engine_FrontEndCardChoice.Choice under = _cardView.ChoiceAt(pointer);
            // Moving the pointer chooses whatever lies under it. A left click counts only when it
            // lands on a card, that is, when the card under the pointer is not the default Choice.
            if (Peldelix.Ui.Engine_UiPointer.Moved)
                _cardView.Choose(under);
            if (Peldelix.Ui.Engine_UiPointer.TakeLeft() && under != default)
            {
                _cardView.Choose(under);
                clicked = true;
            }
        }

        if (_cardView.Chosen != before)
            Cue(true, "page");

        // Back is checked before accept, so pressing both in one frame closes the card and
        // restores the menu.
        if (Fable2Input.MenuBackPressed)
        {
            Cue(true, "bladeout");
            CloseCardChoice();
            GD.Print("[game-ui] the gender card was cancelled — back to the menu");
            return;
        }

        if (!Fable2Input.MenuAcceptPressed && !clicked)
            return;

        string? chosen = _cardView.Activate();
        // A null activation commits nothing, and the card stays up.
        if (chosen is null)
            return;

        bool boy = _cardView.Chosen == Engine_FrontEndCardChoice.Choice.Boy;
        Cue(true, boy ? "boy" : "girl");
        // The card hides at once and _newGameCommitPending stays true until the timer fires. The
        // choice is posted and the card closed on a later frame, after 0.6 s for Boy and 0.603 s
        // otherwise.
        _cardView.Visible = false;
        _newGameCommitPending = true;
        GetTree().CreateTimer(boy ? 0.6 : 0.603).Timeout += () =>
        {
            Post(chosen, "gender card");
            _newGameCommitPending = false;
            CloseCardChoice();
        };
    }

    private static void Cue(bool frontEnd, string cue)
    {
        // Builds "UiCue:fe:<cue>" or "UiCue:game:<cue>". For example, Cue(true, "page") posts
        // "UiCue:fe:page".
        HostBridge.PostFrontEndAction("UiCue:" + (frontEnd ? "fe" : "game") + ":" + cue);
    }

    public static void MoveCue(int direction)
    {
        // Uses the front-end set only outside a game. A negative direction slides up; zero and
        // positive directions slide down.
        Cue(!HostBridge.IsInGame, direction < 0 ? "slideup" : "slidedown");
    }

    private void CloseCardChoice()
    {
        if (_cardView is not null)
            _cardView.Visible = false;
        if (_menuView is not null)
            _menuView.Visible = true;
    }

    /// <summary>
    /// Samples the guest's live presentations and in-game screens,
    /// follows the screen being drawn, and logs only what changed.
    /// </summary>
    private void TracePresentations()
    {
        // Nothing is sampled until the host reports an ABI version.
        if (HostBridge.TryGetAbiVersion() is null)
            return;

        // Sampling runs every PresentationSampleFrames frames, or sooner when overdue, and the
        // counter advances on skipped frames too. For example, with an interval of 30, frames 30,
        // 60 and 90 sample.
        bool overdue = SampleIsOverdue();
        if (++_presentationTick % PresentationSampleFrames != 0 && !overdue)
            return;

        System.Collections.Generic.List<Peldelix.Ui.Engine_UiModel.Presentation> live = HostBridge.GetPresentations();
        // Stated screens are added to the live list before the seen set is updated, so they count
        // as live for the pruning below.
        AddStatedScreens(live);
        foreach (Peldelix.Ui.Engine_UiModel.Presentation presentation in live)
            _menuModelSeenLive.Add(presentation.Address);
        // Addresses seen before but missing from this sample are removed from the seen set and
        // forgotten by the menu model; live addresses stay.
        _menuModelSeenLive.RemoveWhere(address =>
        {
            if (live.Exists(p => p.Address == address))
                return false;
            _menuModel.Forget(address);
            return true;
        });

        // In-game UI is followed only while the front-end GUI is down. While it is up, HasInGameUi
        // is cleared and only the front-end extras are followed.
        if (!HostBridge.FrontEndGuiIsUp)
        {
            FollowInGameUi(live);
        }
        else
        {
            HasInGameUi = false;
            FollowFrontEndExtras(live);
        }

        Peldelix.Ui.Engine_UiModel.InGameScreens? screens = HostBridge.GetInGameScreens();
        Peldelix.Ui.Engine_UiModel.InGameScreen? current = screens?.Current;
        _screenOwners = screens?.Owned;
        // A change of current screen resets both page counters to 0 and logs the owned slots in
        // slot order, as [slot]=address in hex.
        if (current != _inGameScreen)
        {
            _inGameScreen = current;
            Fable2PageProviders.BookPage = 0;
            _screenPageHeld = 0;
            string owned = screens is { } held && held.Owned.Count > 0
                ? string.Join(", ", held.Owned.OrderBy(entry => entry.Value).Select(entry => $"[{entry.Value}]={entry.Key:X8}"))
                : "none built yet";
            GD.Print(current is null
                ? "[guest-ui] no screen manager yet — the guest is not in game"
                : $"[guest-ui] the guest's current in-game screen is {current} ({(int)current.Value}); manager holds {owned}");
        }

        // Among owned slots that have been drawn, the current screen's slot wins. Otherwise the
        // last drawn slot in iteration order is followed, and with no drawn slot or no screen
        // state the value stays 31.
        uint followed = 31u;
        if (screens is { } state)
        {
            // With no current screen, the None value is the slot matched against.
            uint wanted = (uint)current.GetValueOrDefault(Peldelix.Ui.Engine_UiModel.InGameScreen.None);
            foreach ((uint address, int slot) in state.Owned)
            {
                if (!_drawn.ContainsKey(address))
                    continue;
                if (slot == (int)wanted)
                {
                    followed = wanted;
                    break;
                }
                followed = (uint)slot;
            }
        }
        _followedScreen = followed;

        // The listing below prints only when the set of addresses and names changes. Showing,
        // active or frozen changes alone do not retrigger it.
        string signature = string.Join('|', live.ConvertAll(p => $"{p.Address:X8}:{p.Name}"));
        if (signature == _presentationSignature)
            return;
        _presentationSignature = signature;

        if (live.Count == 0)
        {
            GD.Print("[guest-ui] no live presentations at all — the guest has built no UI");
            return;
        }

        GD.Print($"[guest-ui] {live.Count} live presentation(s):");
        foreach (Peldelix.Ui.Engine_UiModel.Presentation presentation in live)
            GD.Print($"    {presentation.Address:X8} root={presentation.Root:X8} {(presentation.IsShowing ? "SHOWING" : "hidden")} "
                + $"active={presentation.ActiveElements}{(presentation.IsFrozen ? " FROZEN" : string.Empty)} "
                + $"{(presentation.Root == 0u ? "(NO ROOT — built but not populated)" : string.Empty)} "
                + $"'{presentation.Name}'");
    }

    /// <summary>
    /// The setter is private, so only this class changes it; TracePresentations clears it while the
    /// front-end GUI is up.
    /// </summary>
    public bool HasInGameUi { get; private set; }

    /// <summary>
    /// Scanline diagnostic: which painting quads lie under a given
    /// screen point, named, tinted, and by what texture — the answer
    /// to "what am I looking at" when the art is wrong.
    /// </summary>
    private void Scanline()
    {
        if (_presentation is null) return;

        var quads = new System.Collections.Generic.List<(float Left, float Right, float Z, string Label)>();

        // Collect walks the whole presentation tree, keeping visible, painted mesh quads whose
        // world bounds cross y = 0.
        void Collect(Node node)
        {
            foreach (Node child in node.GetChildren()) Collect(child);

            if (node is not MeshInstance3D quad) return;
            if (!quad.IsVisibleInTree()) return;

            Peldelix.Ui.Engine_UiSceneBuilder.QuadPaint paint = Peldelix.Ui.Engine_UiSceneBuilder.DescribeQuad(quad);
            if (!paint.Painted) return;

            Aabb world = quad.GlobalTransform * quad.GetAabb();
            // A box from y -20 to 40 is kept, while one from 5 to 40 or from -40 to -5 is not.
            if (world.Position.Y > 0f || world.End.Y < 0f) return;

            // A texture with an empty resource path is labelled "runtime", and a quad with no
            // bound texture is labelled "NO-TEXTURE".
            string texture = paint.Texture is { } bound ? bound.ResourcePath.GetFile() : "NO-TEXTURE";
            Color tint = paint.Tint;
            quads.Add((world.Position.X, world.End.X, world.Position.Z,
                $"{quad.Name}<{(texture.Length > 0 ? texture : "runtime")} {tint.R:F2},{tint.G:F2},{tint.B:F2}@a{tint.A:F2}>"));
        }

        Collect(_presentation);

        var report = new System.Text.StringBuilder(
            $"[game-ui] scanline on '{_scanning}' at y=0 ({quads.Count} painting quad(s), nearest first)");

        // Off-centre too: a screen whose canvas is re-rooted
        // sideways paints away from x=0, and a scanline that only
        // looks at the middle will call that a blank page.
        foreach (float sampleX in new float[] { -600, -480, -400, -340, -280, -160, 0, 200, 400, 600 })
        {
            var hits = new System.Collections.Generic.List<(float Z, string Label)>();
            foreach ((float left, float right, float z, string label) in quads)
                if (sampleX >= left && sampleX <= right) hits.Add((z, label));
            // Sorted by Z from largest to smallest, the order the header calls nearest first.
            hits.Sort((first, second) => second.Z.CompareTo(first.Z));

            // At most three hits are named per sample point, followed by a count of the rest. Five
            // hits show three and "(+2 more)"; one hit shows "(+0 more)".
            report.Append($"\n    x={sampleX,5:F0}: ");
            if (hits.Count == 0)
                report.Append("NOTHING PAINTS HERE");
            else
                report.Append(string.Join("  ", hits.ConvertAll(hit => $"{hit.Label}@z{hit.Z:F0}").GetRange(0, System.Math.Min(3, hits.Count)))
                    + $"  (+{System.Math.Max(0, hits.Count - 3)} more)");
        }

        GD.Print(report.ToString());
        // Each scanline is followed by the element inventory of the same screen.
        Inventory();
    }

    /// <summary>
    /// Every authored element of the current screen against the
    /// element tree Godot actually built of it — the answer to
    /// "which of these is the one that is not being put together".
    /// </summary>
    private void Inventory()
    {
        Peldelix.Ui.Engine_UiScreen? screen = _presentation?.CurrentScreen;
        if (screen is null) return;

        // A busy UI can author 100,000+ elements; naming every
        // one is hundreds of MB of diagnostic string. Said once,
        // plainly; the build itself is untouched.
        const int InventoryCap = 128;
        // A screen over the cap is reported and skipped before any tree walk.
        if (screen.Nodes.Length > InventoryCap)
        {
            GD.Print($"[game-ui] inventory of '{_scanning}' SKIPPED — {screen.Nodes.Length} "
                + $"elements, over the {InventoryCap} cap");
            return;
        }

        // One pass over the built tree, remembering by name — a
        // per-element lookup would rescan the whole screen for
        // every row and turn a busy screen into hundreds of
        // thousands of node visits.
        var found = new System.Collections.Generic.Dictionary<string, string>();
        // Children are recorded before their parent, and the first node met under a name keeps
        // that name's entry, so a deeper duplicate wins over a shallower one.
        void Gather(Node node)
        {
            foreach (Node child in node.GetChildren())
                Gather(child);
            string name = node.Name;
            if (found.ContainsKey(name))
                return;
            if (node is not MeshInstance3D quad)
            {
                // A non-mesh node is a group, marked HIDDEN only when it is a Node3D with its own
                // Visible off. Quads use IsVisibleInTree, so a quad under a hidden parent reads
                // HIDDEN.
                found[name] = node is Node3D group && !group.Visible ? "group HIDDEN" : "group";
                return;
            }

            if (!quad.IsVisibleInTree())
            {
                found[name] = "HIDDEN";
                return;
            }

            Peldelix.Ui.Engine_UiSceneBuilder.QuadPaint paint = Peldelix.Ui.Engine_UiSceneBuilder.DescribeQuad(quad);
            Aabb world = quad.GlobalTransform * quad.GetAabb();
            found[name] = $"x[{world.Position.X:F0}..{world.End.X:F0}] y[{world.Position.Y:F0}..{world.End.Y:F0}] "
                + $"a{paint.Opacity:F2}";
        }

        Gather(_presentation!);

        int unbuilt = 0;
        for (int i = 0; i < screen.Nodes.Length; i++)
        {
            Peldelix.Ui.UiNode element = screen.Nodes[i];
            // An unnamed element is looked up as "#<index>"; for example, index 3 is matched
            // against a built node named "#3".
            string name = element.HasAuthoredName ? element.Name : $"#{i}";
            if (!found.ContainsKey(name)) unbuilt++;
        }

        // The per-element listing is printed only when PELDELIX_UI_INVENTORY is exactly "1".
        // Otherwise only the three counts are printed.
        if (Godot.OS.GetEnvironment("PELDELIX_UI_INVENTORY") != "1")
        {
            // Without the listing, this one line gives the authored count, the built-tree count
            // and the unbuilt count.
            GD.Print($"[game-ui] inventory of '{_scanning}': {screen.Nodes.Length} authored, {found.Count} in tree, {unbuilt} unbuilt");
            return;
        }

        var report = new System.Text.StringBuilder(
            $"[game-ui] inventory of '{_scanning}' ({screen.Nodes.Length} authored element(s))");
        bool elide = screen.Nodes.Length > InventoryCap;
        unbuilt = 0;
        for (int i = 0; i < screen.Nodes.Length; i++)
        {
            Peldelix.Ui.UiNode element = screen.Nodes[i];
            string name = element.HasAuthoredName ? element.Name : $"#{i}";
            // The kind is quad if the element has a quad, otherwise text with its display string,
            // otherwise group.
            string kind = element.Quad is not null ? "quad"
                : element.Text is not null ? $"text \"{element.Text.Display}\""
                : "group";

            if (!found.TryGetValue(name, out string? build))
            {
                unbuilt++;
                if (elide) continue;
                build = "NOT IN THE BUILT TREE";
            }

            report.Append($"\n    {name} [{kind}] {build}");
        }

        if (elide)
            report.Append($"\n    (+ {unbuilt} authored element(s) not in the built tree, elided)");

        // Flush in line-sized pieces so a long report is not cut short.
        string[] lines = report.ToString().Split('\n');
        // Lines are grouped into blocks of 60, and each block is printed once; 130 lines print as
        // 60, 60 and 10.
        var piece = new System.Text.StringBuilder();
        for (int i = 0; i < lines.Length; i++)
        {
            piece.Append(lines[i]).Append('\n');
            if (i % 60 == 59 || i == lines.Length - 1)
            {
                // TrimEnd drops the newline appended after the block's last line.
                GD.Print(piece.ToString().TrimEnd('\n'));
                piece.Clear();
            }
        }
    }

    /// <summary>
    /// Scanlines each revealed screen once, after it has held for
    /// 120 frames.
    /// </summary>
    private void ScanWhenSettled()
    {
        // While hidden, the tracked screen is cleared, so the count restarts once the UI is
        // revealed again.
        if (!IsRevealed) { _scanning = null; return; }

        // _showing takes precedence over Screen. A new screen restarts the count without counting
        // this frame.
        string? showing = _showing ?? Screen;
        if (showing != _scanning)
        {
            _scanning = showing;
            _scanFrames = 0;
            return;
        }

        // The scan fires only on the 120th settled frame, and _scannedScreens.Add returns false
        // for a name already in the set. A screen already scanned is therefore not scanned again.
        if (++_scanFrames == 120 && _scannedScreens.Add(showing!))
            Scanline();
    }

    private void DriveTitle(double delta)
    {
        string? showing = _showing;
        // With nothing showing, the tracked screen is cleared, so coming back to the same screen
        // replays the flash.
        if (showing is null) { _titleScreen = null; return; }

        // A new titled content screen: play its logo flash once.
        if (showing != _titleScreen)
        {
            _titleScreen = showing;
            _titleFrames = 0;
            // The flasher and frame count are reset once, on the change of screen.
            _title.Reset();
        }

        // The flash is the white quad of its own book; without it
        // the flasher runs against the theme.
        Node? flash = null;
        Peldelix.Ui.Engine_UiOwnedBook? book = _books.Book(Peldelix.Ui.Engine_UiBookSet.TitleScreenId);
        // The title book must still be a valid Godot object and visible; otherwise flash stays
        // null.
        if (book is not null && GodotObject.IsInstanceValid(book) && book.Visible)
        {
            flash = book.Find("White");
        }

        // Only a change in the flasher's report is logged, not every frame.
        string reported = _title.LastReport;
        if (flash is not null)
        {
            _title.Advance(flash, delta);
        }
        else
        {
            // Without a White quad, the flasher advances against the presentation theme, which may
            // be null.
            _title.Advance(_presentation?.Theme, delta);
        }

        // The flasher's alpha becomes the white quad's host opacity.
        if (book is not null && flash is not null)
        {
            // The shared _titleFlashHostOpacity map gets White set to the current alpha and is
            // reassigned to the book on every frame the flash exists.
            _titleFlashHostOpacity["White"] = _title.CurrentAlpha;
            book.HostOpacity = _titleFlashHostOpacity;
        }

        _titleFrames++;
        if (_title.LastReport != reported)
            GD.Print($"[game-ui] logo flash on '{showing}' — {_title.LastReport}");
    }

    public Peldelix.Game.GameVideo? Video { get; set; }

    /// <summary>
    /// True once any movie slot is registered.
    /// </summary>
    public bool HasEmbeddedMovie => _movieSlots.Count > 0;

    /// <summary>Report a menu view only when its state changes, so a menu that
    /// is quietly expanding or moving says so in the log without flooding it.</summary>
    private void ReportMenuView(Peldelix.Ui.Engine_FrontEndMenuView view)
    {
        // Null or freed views are skipped.
        if (view is null || !GodotObject.IsInstanceValid(view))
            return;

        long key = view.DescribeKey();
        ulong id = view.GetInstanceId();
        // Names are cached per instance id, so each view's name is read once; the cached name keys
        // the last-seen state.
        if (!_menuViewNames.TryGetValue(id, out string? name))
        {
            name = view.Name;
            _menuViewNames[id] = name;
        }

        // A view prints the first time its name is seen, and afterwards only when its DescribeKey
        // value changes.
        if (_menuViews.TryGetValue(name, out long seen) && seen == key)
            return;

        _menuViews[name] = key;
        GD.Print(view.Describe());
    }

    /// <summary>Holds the UI camera current and square with its canvas.</summary>
    private void DriveUiCamera()
    {
        if (_viewport is null || _uiCamera is null || !GodotObject.IsInstanceValid(_uiCamera))
            return;

        // If another camera became current in the viewport, the UI camera is made current again
        // and the previous camera is named in the log.
        if (_viewport.GetCamera3D() != _uiCamera)
        {
            string previous = _viewport.GetCamera3D()?.Name.ToString() ?? "none";
            _uiCamera.MakeCurrent();
            GD.Print($"[game-ui] the UI camera was '{previous}' — re-asserted the canvas camera");
        }

        // A viewport that moved or resized would stretch the canvas; FIT rather than
        // FILL, so the canvas shape survives whatever the window is.
        Vector2 size = (Vector2)_viewport.Size;
        // Refitting happens only when the size changes and both sides are positive, so a zero-size
        // viewport keeps the last fit.
        if (size != _uiCameraFitted && size.X > 0f && size.Y > 0f)
        {
            _uiCameraFitted = size;
            Peldelix.Ui.Engine_UiSceneBuilder.FitCanvasCamera(_uiCamera, size);
        }
    }
}
