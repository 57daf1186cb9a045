using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    void DriveGamerCard(bool inGame, bool open)
    {
        var card = NetBridge.LatestGamerCard();
        // A card is taken once per request number, and it is marked before the in-game check, so a
        // card that arrives outside the game is used up and never shown later.
        if (card is not { } c || c.Request == _gamerCardAnswered)
            return;
        _gamerCardAnswered = c.Request;
        if (!inGame)
            return;

        // The card counts as partnered only while the screen is open and the host state's first
        // item is true.
        bool partnered = open && NetBridge.HostState() is { Item1: true };
        var offer = Engine_UiGamerCard.Decide(c, partnered);
        var message = Engine_UiGamerCard.Text(offer, c.Name);
        GD.Print($"[coop-notice] gamer card {c.Request}: xuid {c.Xuid} -> '{c.Name}' {c.PeerId} " +
                 $"(friend {c.Friend}, hosting {c.Hosting}, partner {c.Partner}) -> {offer}");
        // Offers that ask nothing only post the notice. Offers that ask open a box, and any action
        // waits for the answer.
        if (!Engine_UiGamerCard.Asks(offer))
        {
            _coopNotices.Tell(message);
            return;
        }

        var peer = c.PeerId;
        var who = c.Name;
        Engine_UiHostBoxes.Ask(message, answer =>
        {
            // Only answer 0 acts. Any other answer sends nothing and posts no outcome.
            if (answer != 0) return;
            bool sent = NetBridge.PeerAction(peer, offer == Engine_UiGamerCard.Offer.Join
                ? NetBridge.Act.Join
                : NetBridge.Act.Invite);
            GD.Print($"[coop-notice] gamer card {offer} {who}: {(sent ? "sent" : "refused by the node")}");
            _coopNotices.Tell(Engine_UiGamerCard.Outcome(offer, who, sent));
        }, Engine_UiGamerCard.Accept(offer), null, "gamercard:" + peer);
    }

    /// <summary>
    /// The person asked about is no longer asked of — Discord cancelled the request, or its slot
    /// lapsed and the title surface withdrew it. The box's own removal path, so the console records
    /// the same line whichever way the box goes.
    /// </summary>
    void WithdrawJoinQuestion(string userId)
    {
        Engine_UiHostBoxes.Withdraw(JoinAskKey(userId));
        // The held question is cleared only when it belongs to this user, so withdrawing someone
        // else leaves the current question standing.
        if (_joinAsked == userId)
            _joinAsked = string.Empty;
    }

    /// <summary>
    /// The host's answer to a Discord join question (docs/multiplayer.md, Fable 2 co-op).
    /// The watched person decides — the game asks nothing on its own.
    /// </summary>
    void AnswerJoinAsk(string userId, bool accept)
    {
        // The held question is cleared before the reply goes out, so even a refused reply frees
        // it.
        _joinAsked = string.Empty;
        var sent = Engine_UiJoinRequests.Answer(userId, accept);
        GD.Print($"[coop-notice] join ask {userId} {(accept ? "accepted" : "declined")}" +
                 (sent ? string.Empty : " — the node refused the reply"));
        if (!sent)
            _coopNotices.Tell("That request could not be answered; it may have lapsed.");
        else if (accept)
            _coopNotices.Tell("Invitation sent through Discord. They join when they accept it.");
    }

    /// <summary>
    /// A message of the opinion plane (docs/multiplayer.md, Fable 2 co-op) arrived. Taken before
    /// the player-two messages, which it shares the transport with; true when it was one of
    /// ours and must not reach the rest.
    /// </summary>
    bool TakeOpinionMessage(string message)
    {
        // This returns true for every ask message, host or not, so the player-two handlers never
        // see one.
        if (message.StartsWith(OpinionAskPrefix, StringComparison.Ordinal))
        {
            // The host answers: the opinion this NPC holds of the asking player, by uid.
            if (!CoopSession.IsClient && ulong.TryParse(message.Substring(OpinionAskPrefix.Length),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var subject) &&
                Fable2Bridge.GetOpinionOfUid(subject, 2, _opinionAnswer))
                HostBridge.CoopSend(string.Create(CultureInfo.InvariantCulture,
                    $"{OpinionOfPrefix}{subject}:{_opinionAnswer[0]:R}:{_opinionAnswer[1]:R}:{_opinionAnswer[2]:R}:{_opinionAnswer[3]:R}:{_opinionAnswer[4]:R}"));
            return true;
        }

        if (message.StartsWith(OpinionOfPrefix, StringComparison.Ordinal))
        {
            var parts = message.Substring(OpinionOfPrefix.Length).Split(':');
            if (CoopSession.IsClient && parts.Length == 6 &&
                ulong.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var who))
            {
                // The values parse into scratch first, so one bad field leaves the last known
                // opinion untouched.
                Span<float> pattern = stackalloc float[5];
                for (var i = 0; i < 5; i++)
                    if (!float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out pattern[i]))
                        return true;
                pattern.CopyTo(_opinionKnown);
                // The uid is recorded only after all five values are stored. A pattern is never
                // shown against the wrong NPC.
                _opinionKnownFor = who;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// The opinion card a joining player sees while aiming at a nearby NPC (docs/multiplayer.md,
    /// Fable 2 co-op). Asks the host for the NPC's opinion of this player — the host owns
    /// the brain and holds the numbers — and overrides the targeted meter with it.
    /// Quiet when nothing is aimed at, and quiet until the host's answer arrives.
    /// </summary>
    void DriveJoinerOpinion(HostBridge.TargetedQuery query, Engine_HudValues hud, double delta)
    {
        // A uid of 0 means "nothing to ask about": not a remote joiner, or nothing valid aimed at.
        ulong who = CoopSession.PeerStanding && CoopSession.IsClient && !CoopSession.LocalCoop &&
                    query.Known && query.Present && query.Entity != 0
            ? HostBridge.GetEntityUid(query.Entity)
            : 0;
        if (who == 0)
        {
            // This forgets the last ask, so aiming back at the same NPC asks again at once.
            _opinionAsked = 0;
            if (_opinionStated)
            {
                _opinionStated = false;
                hud.OverrideMeter(TargetedOpinionMeter, null);
            }

            return;
        }

        _opinionAskIn -= delta;
        // The host is asked again when the target changes, and every OpinionAskSeconds while it
        // stays.
        if (who != _opinionAsked || _opinionAskIn <= 0)
        {
            _opinionAsked = who;
            _opinionAskIn = OpinionAskSeconds;
            HostBridge.CoopSend(
                $"{OpinionAskPrefix}{who.ToString(CultureInfo.InvariantCulture)}");
        }

        // An answer about a different NPC, including a late one, is not shown.
        if (_opinionKnownFor != who) return;
        // SlideSet 1..5 maps to slots 0..4. Any other set leaves the meter alone.
        int slot = query.SlideSet - 1;
        if (slot < 0 || slot > 4) return;
        var value = _opinionKnown[slot];
        // Values run -1..1. Slot 1 reads inverted. For example, 0.5 shows 75 on other slots but
        // (0.5 - 1) * -0.5 = 0.25, so 25, on slot 1.
        var percent = slot == 1 ? (value - 1f) * -0.5f : (value + 1f) * 0.5f;
        hud.OverrideMeter(TargetedOpinionMeter, percent * 100f);
        _opinionStated = true;
    }

    void StateCoopPickerOpen(Engine_UiModel.GuiNativeCall call)
    {
        // Both arguments must parse, else the previously stated range stays.
        if (int.TryParse(call.Argument(1).Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var first) &&
            int.TryParse(call.Argument(2).Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
            _coopPickerStated = (first, count);
    }

    Engine_UiOwnedBook CoopBook()
    {
        if (OwnedScreenId() != CoopScreenId)
            return null;
        var book = _books.Book(CoopScreenId);
        return GodotObject.IsInstanceValid(book) && book.Visible ? book : null;
    }

    /// <summary>
    /// Only a remote session in role 2 steers the right page. Everyone else steers the left page.
    /// </summary>
    static bool CoopDrivesRightPage => SessionRole == 2 && !CoopSession.LocalCoop;

    void DriveCoopScreen(double delta)
    {
        var book = CoopBook();
        _coopScreen = book == null ? null : Fable2Bridge.CoopScreen(false);
        Fable2PageProviders.CoopPlayerTwoAccepted = _coopScreen is { RightAccepted: true };
        Fable2PageProviders.CoopRemotePlayerTwo = SessionRole == 1 && !CoopSession.LocalCoop;
        bool picker = _coopScreen is { PickerOpen: true };
        // These reset when the picker closes.
        if (_coopPickerWasOpen && !picker)
        {
            _coopKitSample = 0;
            _coopHeroRestate = 0;
        }

        _coopPickerWasOpen = picker;
        // The pattern book is looked up only while the book is up. It is retried each frame while
        // it stays null.
        if (book != null && _coopPattern == null)
            _coopPattern = _presentation?.PatternBookFor("coopscreen");
        DriveCoopSaveFan(book, delta);
        DriveCoopModeRow(book);
        PlayCoopPresses(delta);
    }

    void PlayCoopPresses(double delta)
    {
        _coopPressClock = Math.Max(0, _coopPressClock - delta);
        if (_coopScreen is null)
        {
            // Queued presses are dropped when the screen goes, so none land on whatever screen
            // follows.
            _coopPresses.Clear();
            return;
        }

        if (_coopPressClock > 0 || !_coopPresses.TryDequeue(out var button))
            return;
        // One press at a time, spaced apart, so each one reads as its own press.
        GameInput.QueuePointerPress(button);
        _coopPressClock = CoopPressSpacing;
    }

    void QueueCoopPresses(uint button, int count)
    {
        // A count of zero or less queues nothing.
        for (var steps = 0; steps < count; steps++)
            _coopPresses.Enqueue(button);
    }

    void DriveCoopSaveFan(Engine_UiOwnedBook book, double delta)
    {
        if (book == null || _coopScreen is not { PickerOpen: true } state)
        {
            if (_coopSaveCards is { Visible: true })
            {
                _coopSaveCards.Visible = false;
                GD.Print("[game-ui] co-op save fan down");
            }

            return;
        }

        // The storage list stands at the 'loadgame' point of the coopscreen model.
        Node3D anchor = Engine_UiTheme.FindByName(book, "loadgame") as Node3D;
        if (_coopSaveCards == null || !GodotObject.IsInstanceValid(_coopSaveCards))
        {
            // The pattern book's art first, else the live tree's.
            Node3D art = _coopPattern?.ArtSourceNode("loadgame", 0);
            _coopSaveCards = Engine_FrontEndSaveCards.FromPresentation(art ?? anchor, "CoopSaveCards");
            _coopSaveCards.Theme = _coopPattern ?? book.Book;
            GD.Print("[game-ui] co-op save fan built — art " +
                     (_coopSaveCards.HasShippedArt ? "cloned from the co-op 'loadgame'" : "NOT sourced (stand-ins)") +
                     " (" + (art == null ? "live tree" : "pattern book") + ")");
        }

        // The fan shares the anchor's parent, so copying the anchor's local Transform places it
        // exactly. Without an anchor it hangs off the book.
        Node parent = anchor?.GetParent() ?? (Node)book;
        if (_coopSaveCards.GetParent() != parent)
        {
            _coopSaveCards.GetParent()?.RemoveChild(_coopSaveCards);
            parent.AddChild(_coopSaveCards);
        }

        if (anchor != null)
            _coopSaveCards.Transform = anchor.Transform;
        if (!_coopSaveCards.Visible)
        {
            // A fresh opening restarts the age and sets the portrait count to -1, which forces the
            // first fill.
            _coopSaveCardsAge = 0;
            _coopSaveCardsPortraits = -1;
        }

        // Portraits take a moment to arrive; re-fill during the first second after the fan opens.
        _coopSaveCardsAge += delta;
        if (_coopSaveCardsPortraits < 0 || _coopSaveCardsAge < 1)
            FillCoopSaveFan(book, state);
        // Follows the guest's own cursor.
        _coopSaveCards.Select(state.PickerCursor);
        PointCoopSaveFan(state);
    }

    void FillCoopSaveFan(Engine_UiOwnedBook book, Fable2Bridge.CoopScreenState state)
    {
        if (_coopSaveCards == null || Fable2Bridge.CoopScreen(true) is not { } live)
            return;
        // The stated range must match the live save count and start at card 1..6, or card numbers
        // would not line up with saves.
        if (_coopPickerStated is not { } stated || stated.Item2 != live.Saves.Count ||
            stated.Item1 < 1 || stated.Item1 > 6)
            return;
        int first = stated.Item1;
        var saves = new List<Engine_FrontEndSaveCards.Save>();
        int portraits = 0;
        for (int i = 0; i < live.Saves.Count && i < 6; i++)
        {
            // Saves map to consecutive cards from the first. For example, first 2 with three saves
            // reads Card2, Card3 and Card4.
            int number = first + i;
            var shot = book.StatedTexture($"loadgame.Group.Card{number}.Group.screenshot");
            if (shot != null)
                portraits++;
            saves.Add(new Engine_FrontEndSaveCards.Save(live.Saves[i].Item1, shot));
        }

        // Rebuild only when the portrait count moved.
        if (portraits == _coopSaveCardsPortraits && _coopSaveCards.Visible)
            return;
        // The Visible check above means a fan coming back up always rebuilds, even with the same
        // portrait count.
        _coopSaveCardsPortraits = portraits;
        _coopSaveCards.SetSaves(saves, first);
        // The lit card restates after the rebuild.
        _coopSaveCards.Select(state.PickerCursor);
        _coopSaveCards.Visible = true;
        GD.Print($"[game-ui] co-op save fan: {saves.Count} save(s) from card {first}, " +
                 $"{portraits} portrait(s), cursor {state.PickerCursor} — {_coopSaveCards.Describe()}");
    }

    /// <summary>
    /// The storage fan's own input, for the player driving the right page: a press or a hover
    /// on a painted line steps the game's cursor onto it, and a press on an occupied line
    /// also confirms it.
    /// </summary>
    void PointCoopSaveFan(Fable2Bridge.CoopScreenState state)
    {
        if (_coopSaveCards == null || !CoopDrivesRightPage || Engine_UiPointer.Canvas is not { } at)
            return;
        int row = _coopSaveCards.SaveAt(at);
        // The left press is consumed even when it misses every row.
        bool press = Engine_UiPointer.TakeLeft();
        // Nothing is queued while earlier presses are pending, because the stated cursor does not
        // count them yet.
        if (row < 0 || _coopPresses.Count != 0)
            return;
        // For example, with the cursor on 1, row 3 queues two 0x8 presses and row 0 queues one 0x4
        // press.
        int steps = row - state.PickerCursor;
        if (steps != 0 && (press || Engine_UiPointer.Moved))
            QueueCoopPresses(steps > 0 ? 0x8u : 0x4u, Math.Abs(steps));
        // The confirm queues behind the steps, so it lands on the row that was hit.
        if (press && state.Saves[row].Item2)
            _coopPresses.Enqueue(0x1000u);
    }

    void DriveCoopModeRow(Engine_UiOwnedBook book)
    {
        if (book == null || !CoopSession.LocalCoop || _coopScreen is not { Closing: false })
        {
            if (_coopModeRow != null && GodotObject.IsInstanceValid(_coopModeRow)) _coopModeRow.Visible = false;
            // Clearing the held direction lets a direction already held when the row returns step
            // once.
            _coopModeHeld = 0;
            return;
        }

        // The row stands on the left page.
        var made = FindAnchor(book, "Foreground.LeftPage");
        if (made == null) return;
        if (_coopModeRow == null || !GodotObject.IsInstanceValid(_coopModeRow))
        {
            _coopModeRow = Engine_UiCoopModeRow.FromPattern(_coopPattern?.ArtSourceNode("pickbox1", 0), _coopPattern ?? book.Book);
            if (_coopModeRow == null)
            {
                GD.Print("[game-ui] co-op screen row: no pickbox art to build it from");
                return;
            }
        }

        if (_coopModeRow.GetParent() != made)
        {
            _coopModeRow.GetParent()?.RemoveChild(_coopModeRow);
            made.AddChild(_coopModeRow);
            // The position is set only when the row is re-parented.
            _coopModeRow.Position = new Vector3(-124f, -89f, 0f);
        }

        _coopModeRow.Visible = true;
        _coopModeRow.Show(CoopScreenMode());
        // Left and right step the mode, unless the left side has accepted or the picker is open.
        bool steerable = _coopScreen is { LeftAccepted: true } or { PickerOpen: true };
        int horizontal = Fable2Input.MenuHorizontal;
        // A step happens only when the direction changes, so holding left or right steps once.
        if (horizontal != 0 && horizontal != _coopModeHeld && !steerable)
            StepCoopScreenMode(horizontal);
        _coopModeHeld = horizontal;
    }

    /// <summary>
    /// 0 is off, 1 writes "vertical" and 2 writes "horizontal".
    /// </summary>
    static int CoopScreenMode() =>
        !GameSplitView.Wanted ? 0 : GameSplitView.WantsStacked ? 2 : 1;

    void StepCoopScreenMode(int direction)
    {
        // Adding 3 keeps the value non-negative. Mode 0 stepping -1 gives 2, and mode 2 stepping
        // +1 gives 0.
        int mode = (CoopScreenMode() + direction + 3) % 3;
        var settings = new Dictionary<string, string> { ["coop_split_screen"] = mode == 0 ? "false" : "true" };
        if (mode != 0)
            settings["coop_split_screen_orientation"] = mode == 2 ? "horizontal" : "vertical";
        bool written = Engine_UiScreenActions.WriteSettings(settings, null);
        GD.Print("[game-ui] co-op screen row: " + Engine_UiCoopModeRow.Labels[mode] +
                 (written ? string.Empty : " (the setting could not be written)"));
    }

    /// <summary>
    /// A press on the co-op board while the picker is closed (docs/multiplayer.md, Fable 2 co-op).
    /// A local pass answers the mode row's arrows and the left page's own buttons; a remote
    /// player two drives the right page. Each hit is handed to the game as the pad button it
    /// stands for.
    /// </summary>
    void PointerCoop()
    {
        if (!Engine_UiPointer.LeftPressed || Engine_UiPointer.Canvas is not { } at ||
            CoopBook() is not { } book || _coopScreen is not { PickerOpen: false } shown)
            return;
        // The press is consumed before the pending-queue check, so a press made while presses are
        // still playing is lost.
        Engine_UiPointer.TakeLeft();
        var pointer = new PointerScope { book = book, at = at };
        if (_coopPresses.Count != 0)
            return;

        if (!CoopDrivesRightPage)
        {
            if (_coopModeRow is { Visible: true } row)
            {
                int arrow = row.ArrowAt(at);
                if (arrow != 0 && !shown.LeftAccepted)
                {
                    StepCoopScreenMode(arrow);
                    return;
                }
            }

            if (PointerOver("Foreground.LeftPage.buttons.AcceptGroup", 6f, ref pointer))
            {
                _coopPresses.Enqueue(0x1000u);
                return;
            }

            if (PointerOver("Foreground.LeftPage.buttons.CancelGroup", 6f, ref pointer))
                _coopPresses.Enqueue(0x2000u);
            return;
        }

        // Both profile-selector targets stand for the same 0x4000 button.
        foreach (var (path, button) in new[]
        {
            ("Foreground.RightPage.buttons.AcceptGroup", 0x1000u),
            ("Foreground.RightPage.buttons.CancelGroup", 0x2000u),
            ("Foreground.RightPage.buttons.LoadGroup", 0x8000u),
            ("Foreground.RightPage.ProfileSelector.Buttons.icon_button_x", 0x4000u),
            ("Foreground.RightPage.ProfileSelector.Buttons.Title2", 0x4000u)
        })
            if (PointerOver(path, 6f, ref pointer))
            {
                _coopPresses.Enqueue(button);
                return;
            }

        // The pickbox rows: a press moves the focus onto the row, and an arrow then steps it.
        for (int pickbox = 0; pickbox < 3; pickbox++)
        {
            string box = $"Foreground.RightPage.Pickbox.pickbox{pickbox + 1}.grp";
            // Arrows take a wider hit radius, 10 against 6, and are tested before the frame.
            int arrow = PointerOver(box + ".arrowleft", 10f, ref pointer) ? -1
                : PointerOver(box + ".arrowright", 10f, ref pointer) ? 1
                : 0;
            if (arrow != 0 || PointerOver(box + ".frame", 6f, ref pointer))
            {
                // Focus moves first. With focus on 0, a hit on pickbox 3 queues two 0x2 presses,
                // then the arrow press if one was hit.
                int steps = pickbox - shown.RightFocus;
                QueueCoopPresses(steps > 0 ? 0x2u : 0x1u, Math.Abs(steps));
                if (arrow != 0)
                    _coopPresses.Enqueue(arrow > 0 ? 0x8u : 0x4u);
                return;
            }
        }
    }

    void DriveCoopFigures()
    {
        // Figures stand only while the picker is closed.
        var book = _coopScreen is { PickerOpen: false } ? CoopBook() : null;
        var figures = book == null ? null : Fable2Bridge.CoopFigures();
        var feed = GetParent()?.GetNodeOrNull<GameWorld>("GameWorld")?.Entities;
        string Stand(int slot, string path, uint entity)
        {
            var anchor = FindAnchor(book, path);
            var actor = entity == 0 ? null : feed?.NodeFor(entity);
            // A missing actor does not hide the slot. Show still runs, and the description then
            // reports the entity missing from the feed.
            if (anchor == null || entity == 0)
            {
                _coopStage.Hide(slot);
                // Not a fault: the page builds on its own schedule, so this is the ordinary
                // state on every frame until the page is up.
                return anchor != null ? $"slot {slot} has no figure from the guest" : $"{path} not built";
            }

            // The stage sits at the model point's depth under the page's own canvas transform.
            var model = Engine_UiTheme.CanvasTransform(anchor);
            var local = model.Origin;
            var page = Engine_UiTheme.CanvasTransform(book);
            // The stage undoes the page's canvas transform and keeps only the model point's depth.
            _coopStage.Transform = page.AffineInverse() *
                                   new Transform3D(Basis.Identity, new Vector3(0, 0, model.Origin.Z));
            _coopStage.Frame(Engine_UiSceneBuilder.VisibleHalfWidth, 712.125f,
                (Vector2I)GetViewport().GetVisibleRect().Size);

            // The model point's heading, off its orthonormalized basis.
            var basis = anchor.Transform.Basis.Orthonormalized();
            var heading = -basis.GetEuler().Y;

            // The point's stated scale, else the stage's default.
            var scale = book.StatedScaleX(path);

            var mesh = _coopStage.MeshOf(slot);
            var shown = _coopStage.Show(slot, entity, actor?.Mesh, actor?.Skin,
                actor != null && !actor.Skeleton.IsEmpty ? actor.GetNodeOrNull<Skeleton3D>(actor.Skeleton) : null,
                local, heading, scale ?? 350f);
            // The pick timing logs once, on the first frame player two's mesh changes after the
            // press.
            if (slot == 1 && _coopHeroPickedAt != 0 && shown && !ReferenceEquals(mesh, _coopStage.MeshOf(slot)))
            {
                GD.Print($"[game-ui] co-op figures — player two's pick on the page {Godot.Time.GetTicksMsec() - _coopHeroPickedAt} ms after the press");
                _coopHeroPickedAt = 0;
            }

            return shown
                ? $"slot {slot} entity 0x{entity:X8} at ({model.Origin.X:F0},{model.Origin.Y:F0}), " +
                  $"{CoopFigureDistance(local.Z):F1} m out " +
                  $"heading {heading:F2} scale {(scale is { } stated ? stated.ToString("F0") : "authored")}"
                : $"slot {slot} entity 0x{entity:X8} NOT in the entity feed";
        }

        uint rightEntity;
        uint leftEntity;
        if (book != null && figures is { } pair)
        {
            (rightEntity, leftEntity) = pair;
        }
        else
        {
            // Watching (0, 0) stops following both figures.
            feed?.Watch(0, 0);
            _coopStage?.HideAll();
            return;
        }

        feed?.Watch(leftEntity, rightEntity);
        if (_coopStage == null || !GodotObject.IsInstanceValid(_coopStage))
        {
            _coopStage = new Engine_UiFigureStage { Name = "CoopFigures" };
        }

        if (_coopStage.GetParent() != book)
        {
            _coopStage.GetParent()?.RemoveChild(_coopStage);
            book.AddChild(_coopStage);
        }

        var stated = Stand(0, "Foreground.LeftPage.model_proxy.model", leftEntity) + "; " +
                     Stand(1, "Foreground.RightPage.model_proxy.model", rightEntity);
        // The line is logged only when it changes. Otherwise the per-frame "not built" state would
        // flood the console.
        if (stated != _coopFiguresSaid)
        {
            _coopFiguresSaid = stated;
            GD.Print("[game-ui] co-op figures — " + stated);
        }
    }

    /// <summary>
    /// World distance of a co-op figure, derived from its model point's own Z: about 40 m out,
    /// plus a hundredth of a metre per unit of Z.
    /// </summary>
    static float CoopFigureDistance(float godotZ) =>
        40f + godotZ * 0.01f;

    void DriveCoopWeather(double delta)
    {
        bool remotePeer = CoopSession.PeerStanding && !CoopSession.LocalCoop;
        // A weather action goes to the host front end as a '|'-separated string, with a remote
        // flag of 1 or 0 followed by the seconds, level, weather and previous values.
        _coopWeather.Drive(delta, remotePeer, CoopSession.IsClient,
            (remote, seconds, level, weather, previous) =>
                HostBridge.PostFrontEndAction(ModWeatherAction + (remote ? "1" : "0") + "|" + seconds + "|" +
                                              level + "|" + weather + "|" + previous),
            HostBridge.CoopSend);
    }

    static bool TakeWeatherMessage(string message) =>
        Engine_CoopWeather.Take(message, CoopSession.IsClient);
}
