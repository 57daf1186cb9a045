using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Threading.Tasks;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Save;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiModel;
using static Peldelix.Ui.Engine_UiRead;

namespace Peldelix.Titles.Fable2
{
    public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
    {
        private void RegisterCommands()
        {
            // A pause-tab row carries the tab: the bridge requests it and the guest pushes the screen itself.
            Engine_UiCommands.Register(Fable2UiVerbs.PauseTab, (argument, context) =>
            {
                uint tab;
                // A tab that is not an unsigned number refuses the row without calling the bridge.
                if (!uint.TryParse(argument, out tab))
                    return Engine_UiCommandResult.Refused($"'{context.Command}' names no tab");
                var requested = HostBridge.PauseTabSelect(tab);
                GD.Print($"[game-ui] pause tab {tab} ('{context.Row}') "
                         + (requested ? "requested — the guest pushes the screen itself"
                            : "REFUSED by the bridge — not on the pause root, or a modal is pending"));
                return Engine_UiCommandResult.From(requested,
                    "the bridge refused it: not on the pause root, or a modal is pending");
            });
            // A saving event is not run from here: it is posted to the guest's tick pump.
            Engine_UiCommands.Register(Fable2UiVerbs.PauseSaving, (_, context) =>
            {
                HostBridge.PostFrontEndAction(context.Command);
                GD.Print($"[game-ui] pause saving event '{context.Command}' ('{context.Row}') posted to the guest tick pump");
                return Engine_UiCommandResult.Done;
            });
            // Quit to desktop is the two chained: leave the game over the tick pump, then end the app
            // once the guest is back at the front end.
            Engine_UiCommands.Register(Fable2UiVerbs.PauseQuit, (saving, context) =>
            {
                // The quit is armed before the saving event is posted, so the front-end arrival
                // that follows is read as the end of the app.
                _quitToDesktopPending = true;
                _quitToDesktopWindow = QuitToDesktopWindowSeconds;
                HostBridge.PostFrontEndAction("PauseSaving:" + saving);
                GD.Print($"[game-ui] pause entry '{context.Row}' posted 'PauseSaving:{saving}' "
                         + "and armed the quit to the desktop; the app ends when the guest reaches the front end");
                return Engine_UiCommandResult.Done;
            });
            // A co-op row names its action (leave or kick), which is posted to the guest.
            Engine_UiCommands.Register(Fable2UiVerbs.PauseCoop, (argument, context) =>
            {
                // Any argument other than leave or kick yields no action and is refused.
                var action = argument switch { "leave" => CoopLeaveAction, "kick" => "CoopKick",
                    _ => string.Empty };
                if (action.Length == 0)
                    return Engine_UiCommandResult.Refused($"'{context.Command}': PauseCoop: takes leave or kick");
                HostBridge.PostFrontEndAction(action);
                GD.Print($"[game-ui] pause co-op row '{context.Row}' posted '{action}'");
                return Engine_UiCommandResult.Done;
            });
            // A row that names a registered screen by its id opens it.
            Engine_UiCommands.Register(Fable2UiVerbs.PauseOwned, Engine_UiHostScreens.Open);
            // A on a minigame menu settles its rows and sends screen action 6 to the guest.
            Engine_UiCommands.Register(Fable2UiVerbs.MiniGameConfirm, (_, _) =>
            {
                var snapped = _widgets.ConfirmMiniGame();
                HostBridge.ScreenAction(6);
                GD.Print("[minigame] A: " + (snapped ? "rows snapped" : "rows settled")
                         + "; the press goes to the tally's handler");
                return Engine_UiCommandResult.Done;
            });
            Engine_UiCommands.Register(Engine_UiVerbs.QuitToDesktop, (_, _) =>
            {
                GameExit.ToDesktop(GetTree());
                return Engine_UiCommandResult.Done;
            });
            Engine_UiCommands.Register(Engine_UiVerbs.Network, (argument, _) =>
            {
                DispatchNetwork(argument);
                return Engine_UiCommandResult.Done;
            });
            // The multiplayer screen (1014), wherever it is pushed, is shown by the host's own view.
            Engine_UiHostScreens.Register(Engine_UiMultiplayerPage.ScreenId,
                (_, _, _) => Engine_UiCommandResult.From(_multiplayer.Open(),
                    "its art is not read yet; the next press opens it"));
            // Every screen in a UI book (Engine_UiHostScreen) goes through this one opener.
            Engine_UiHostScreens.Books = OpenHostScreen;
            // The declared conditions a row can be shown under, decided per frame.
            Engine_UiRowConditions.Register("coop", () => CoopSession.PeerStanding || CoopSession.LocalCoop);
            // This row is for online co-op only; local co-op hides it.
            Engine_UiRowConditions.Register("coop.online", () => CoopSession.PeerStanding && !CoopSession.LocalCoop);
            Engine_UiRowConditions.Register("coop.client",
                () => CoopSession.IsClient);
            Engine_UiRowConditions.Register("in-game", () => HostBridge.IsInGame);
            Engine_UiRowConditions.Register("has-gold", () =>
            {
                var vitals = HostBridge.GetHeroVitals();
                // While the vitals are unknown, the row stays hidden even if gold would be above
                // zero.
                return vitals.Known && vitals.Gold > 0;
            });
        }
        private Engine_UiCommandResult OpenHostScreen(uint screenId, int player, Engine_UiCommandContext context)
        {
            if (!HostBridge.IsInGame || !IsRevealed)
                return Engine_UiCommandResult.Refused($"screen {screenId} opens over the in-game menus");
            // Screens are built once per id and reused. Forget/Clear in ForgetHostScreens drops
            // them.
            if (!_hostScreens.TryGetValue(screenId, out var screen))
            {
                // The mini-game tally (1013) locks its rows and hides the rating strip.
                var tally = screenId == 1013u;
                screen = new Engine_UiHostScreen(screenId) { LockedRowsSlate = tally, HideRatingStrip = tally };
                _hostScreens[screenId] = screen;
            }
            screen.Host = _presentation;
            screen.Books = _books;
            // Only one host screen is open at a time. Opening another closes the one standing.
            if (_hostScreen is { IsOpen: true } open && !ReferenceEquals(open, screen))
                open.Close();
            // Any player other than 1 or 2, such as 0, falls back to the menu's current player.
            var resolvedPlayer = player is 1 or 2 ? player : Engine_UiModMenus.MenuPlayer;
            var opened = screen.Open(resolvedPlayer);
            if (opened)
                _hostScreen = screen;
            return Engine_UiCommandResult.From(opened, "its art is not read yet; the next press opens it");
        }
        private bool DriveModScreen()
        {
            if (!ModScreen.Owned || !HostBridge.IsInGame)
            {
                // The HUD is shown again only if this method hid it.
                if (_modScreenHidHud) { _modScreenHidHud = false; ShowHudViews(true); }
                return false;
            }
            if (_pauseView is not null)
                _pauseView.Visible = false;
            if (_screenMenuView is not null)
                _screenMenuView.Visible = false;
            if (_hostMenuView is not null)
                _hostMenuView.Visible = false;
            _modScreenHidHud = true;
            ShowHudViews(false);
            // While the mod screen owns the frame, the pad goes to host UI.
            Fable2Input.HostUiOwnsPad = true;
            return true;
        }
        private void ShowHudViews(bool show)
        {
            if (_hud is not null && GodotObject.IsInstanceValid(_hud))
            {
                // Suppression is lifted on show, but visibility is only ever forced off here.
                // Turning it back on is left to the HUD.
                _hud.Suppressed = !show;
                if (!show)
                    _hud.Visible = false;
            }
        }
        private bool DriveHostScreen(double delta)
        {
            var screen = _hostScreen;
            if (screen is not { IsOpen: true })
                return false;
            // The book stays open over the pause root; it closes when the guest leaves gameplay, or when
            // no underlay stands and no host menu view can carry it.
            var stack = HostBridge.GetPauseState();
            // A pending modal, or the pause screen with id 31, leaves no underlay.
            var underlay = stack is { ModalUp: false, ScreenId: not 31u };
            // Without an underlay, the screen lives only while a host menu view exists and no
            // modal is up.
            if (!HostBridge.IsInGame || !IsRevealed || (!underlay && (_hostMenuView is null || stack is { ModalUp: true })))
            {
                screen.Close();
                return false;
            }
            if (_pauseView is not null)
                _pauseView.Visible = false;
            if (_screenMenuView is not null)
                _screenMenuView.Visible = false;
            if (_hostMenuView is not null)
                _hostMenuView.Visible = false;
            Fable2Input.HostUiOwnsPad = true;
            // The book stands at the depth of the pause item's drawn node.
            var standZ = _drawn.TryGetValue(_pauseAddress, out var standView) && GodotObject.IsInstanceValid(standView.Node)
                ? standView.Node.Position.Z : 0f;
            if (screen.Drive(Fable2Input.MenuDirection, Fable2Input.MenuAcceptPressed || PointerList(screen.View),
                    Fable2Input.MenuBackPressed, delta, standZ))
                ReportMenuView(screen.View);
            return true;
        }
        private void ForgetHostScreens()
        {
            foreach (var screen in _hostScreens.Values)
                screen.Forget();
            _hostScreens.Clear();
            _hostScreen = null;
        }
        /// <summary>Whether `player` (1 or 2) is played at this seat — the pause-action gate over a
        /// co-op peer standing: the host plays 1, the joiner 2. Always true with no peer standing.</summary>
        private static bool PlaysHere(int player)
        {
            // In local co-op, or with no peer, both players play at this seat.
            if (!CoopSession.PeerStanding || CoopSession.LocalCoop)
                return true;
            return CoopSession.IsClient ? player == 2 : player == 1;
        }
        /// <summary>The question a partner's ask opens here: the carried line for a dialogue ask
        /// (kind 0), otherwise the wording by kind and detail.</summary>
        private static string ConsentQuestion(int kind, int detail, string text) => kind switch
        {
            1 => detail switch
            {
                1 => "Your partner wants to sleep for six hours. Is that all right?",
                2 => "Your partner wants to sleep for twelve hours. Is that all right?",
                3 => "Your partner wants to sleep for a day. Is that all right?",
                4 => "Your partner wants to sleep for a week. Is that all right?",
                _ => "Your partner wants to sleep a while. Is that all right?",
            },
            2 => "Your partner wants to take someone to bed. Is that all right?",
            3 => "Your partner asks you to marry them. Will you?",
            4 => "Your partner offers you a business partnership: you would share every property either of you "
                 + "buys from now on, and its rent. Do you accept?",
            0 when text.Length > 0 => text,
            _ => "Your partner asks for your consent. Is that all right?",
        };

        /// <summary>The notice an accepted partnership-shaped question gives, or null.</summary>
        private static string? PartnershipMade(int kind) => kind switch
        {
            3 => "You are married.",
            4 => "You are now business partners.",
            _ => null,
        };

        /// <summary>Asks this player's partner for consent. When the partner plays at the peer's seat
        /// the question travels; when they play here it opens locally.</summary>
        private void AskPartnerConsent(int kind)
        {
            // In local co-op the asker is the menu's owner. Online, the joiner asks as 2 and the
            // host as 1.
            var asker = CoopSession.LocalCoop ? Fable2Bridge.GetMenuOwner() : CoopSession.IsClient ? 2 : 1;
            // Tickets raised here have the high bit set, so they never equal a guest ticket below
            // 0x80000000. Setting OnAnswer sends the verdict to the callback instead of
            // ConsentGive.
            var ask = new ConsentAsk
            {
                Ticket = 0x80000000u | ++_partnerTicket,
                Kind = kind,
                Asker = asker,
                OnAnswer = yes =>
                {
                    // An accepted marriage or partnership is set here; a marriage also takes the ring
                    // from the asker.
                    if (yes && Fable2Bridge.SetPartnership(kind == 3 ? 2 : 1))
                    {
                        if (kind == 3)
                        {
                            // With no ring found, nothing is removed. The asker's number is
                            // written with the invariant culture so the script text parses the
                            // same everywhere.
                            var ring = Engine_UiPropertySource.RingOf(asker);
                            if (ring is not null)
                                HostBridge.PostFrontEndAction("debug-gamelua:Inventory.RemoveItemOfType("
                                    + "Peldelix.entity(Peldelix.player_hero(" + asker.ToString(CultureInfo.InvariantCulture)
                                    + ")), \"" + ring + "\")");
                        }
                        var made = PartnershipMade(kind);
                        if (made is not null)
                            _coopNotices.Tell(made);
                    }
                },
            };
            // The ask travels when the asker's partner does not play at this seat.
            ask.Remote = !PlaysHere(asker == 2 ? 1 : 2);
            _consentAsks.Add(ask);
            GD.Print($"[coop-consent] player {asker} asks their partner (kind {kind})"
                     + (ask.Remote ? " — over the channel" : string.Empty));
        }
        /// <summary>The refusal notices, by kind (1 sleep, 2 sex, 3 marriage, 4 partnership).</summary>
        private static string ConsentRefused(int kind) => kind switch
        {
            1 => "Your partner doesn't want to sleep now.",
            2 => "Your partner would rather you didn't.",
            3 => "Your partner declined your proposal.",
            4 => "Your partner declined the partnership.",
            _ => "Your partner said no.",
        };
        /// <summary>Drives the open consent questions: takes new ones from the guest, shows each at the
        /// partner's seat or sends it to the peer, and hands the answer back. A question with no answer
        /// in 30s reads as no.</summary>
        private void DriveCoopConsent(double delta)
        {
            if (Engine_UiPropertySource.AskPartner is null)
                Engine_UiPropertySource.AskPartner = AskPartnerConsent;
            if (Engine_UiPropertySource.Told is null)
                Engine_UiPropertySource.Told = _coopNotices.Tell;
            while (Fable2Bridge.ConsentTake() is (var ticket, var kind, var asker, var detail, var text))
            {
                var ask = new ConsentAsk
                {
                    Ticket = ticket, Kind = kind, Asker = asker, Detail = detail, Text = text,
                };
                // Any asker other than 2 has player 2 as partner.
                var partner = asker == 2 ? 1 : 2;
                // With no partner at all, the question is answered yes at once.
                if (!CoopSession.LocalCoop && !CoopSession.PeerStanding)
                {
                    Fable2Bridge.ConsentGive(ticket, true);
                    continue;
                }
                ask.Remote = !PlaysHere(partner);
                _consentAsks.Add(ask);
                GD.Print($"[coop-consent] player {asker} asks player {partner} (kind {kind}, detail {detail})"
                         + (ask.Remote ? " — over the channel" : string.Empty));
            }
            // The loop runs backwards because entries are removed during it.
            for (var i = _consentAsks.Count - 1; i >= 0; i--)
            {
                var ask = _consentAsks[i];
                ask.Age += delta;
                if (ask.FromPeer)
                {
                    DrivePeerConsent(ask, delta);
                    // A peer's question stays in the list until its answer has been sent four
                    // times. The first send goes at once, because AnswerConsent zeroes Restate,
                    // and the rest follow half a second apart, so the answer is repeated for about
                    // 1.5 s. While it stays listed, the peer's re-sent asks with this ticket are
                    // dropped as duplicates.
                    if (ask.Answer >= 0 && ask.AnswerRestates >= ConsentAnswerRestates)
                        _consentAsks.RemoveAt(i);
                    continue;
                }
                // Only questions asked from this seat lapse, including those waiting on the peer.
                // A peer's question stays on screen until it is answered.
                if (ask.Answer < 0 && ask.Age > ConsentTimeoutSeconds) { ask.Answer = 0; GD.Print($"[coop-consent] question {ask.Ticket} lapsed unanswered — a refusal"); }
                if (ask.Answer >= 0)
                {
                    // The question has its answer: withdraw its box and hand the verdict on.
                    Engine_UiHostBoxes.Withdraw(ConsentKey(ask.Ticket));
                    // The owner seat is cleared only when no box under this key is still asking.
                    if (_consentOwner != 0 && !Engine_UiHostBoxes.Asking(ConsentKey(ask.Ticket)))
                        _consentOwner = 0;
                    // Guest-raised questions carry no callback and are answered back to the guest
                    // by ticket.
                    if (ask.OnAnswer is { } done)
                        done(ask.Answer == 1);
                    else
                        Fable2Bridge.ConsentGive(ask.Ticket, ask.Answer == 1);
                    // A lapsed question also gives the refusal notice.
                    if (ask.Answer == 0)
                        _coopNotices.Tell(ConsentRefused(ask.Kind));
                    _consentAsks.RemoveAt(i);
                    continue;
                }
                if (ask.Remote)
                {
                    // Waiting on the peer's seat: the question is re-sent every half second while the
                    // peer stands.
                    ask.Restate -= delta;
                    if (ask.Restate <= 0d && CoopSession.PeerStanding)
                    {
                        ask.Restate = ConsentRestateSeconds;
                        HostBridge.CoopSend(string.Create(CultureInfo.InvariantCulture,
                            $"{ConsentAskPrefix}{ask.Ticket}:{ask.Kind}:{ask.Asker}:{ask.Detail}:{ask.Text}"));
                    }
                    continue;
                }
                // Only one consent box is shown at a time. The others wait for a later frame with
                // no question up.
                if (!ask.Shown && Engine_UiHostBoxes.Question is null)
                    ShowConsent(ask, ask.Asker == 2 ? 1 : 2);
            }
        }

        /// <summary>A question from the peer: shown here until answered, then its answer is re-sent to
        /// the peer every half second.</summary>
        private void DrivePeerConsent(ConsentAsk ask, double delta)
        {
            if (ask.Answer < 0)
            {
                if (!ask.Shown && Engine_UiHostBoxes.Question is null)
                    ShowConsent(ask, ask.Asker == 2 ? 1 : 2);
                return;
            }
            ask.Restate -= delta;
            if (ask.Restate <= 0d)
            {
                ask.Restate = ConsentRestateSeconds;
                ask.AnswerRestates++;
                HostBridge.CoopSend(string.Create(CultureInfo.InvariantCulture,
                    $"{ConsentAnswerPrefix}{ask.Ticket}:{ask.Answer}"));
            }
        }

        /// <summary>Opens the question's own yes/no box at the partner's seat and wires its answer.</summary>
        private void ShowConsent(ConsentAsk ask, int partner)
        {
            ask.Shown = true;
            // A seat owner is set only in local co-op, where both players share one screen.
            // Online, the box belongs to this seat's single player.
            _consentOwner = CoopSession.LocalCoop ? partner : 0;
            Engine_UiHostBoxes.Ask(ConsentQuestion(ask.Kind, ask.Detail, ask.Text),
                () => AnswerConsent(ask, true), () => AnswerConsent(ask, false), ConsentKey(ask.Ticket));
        }

        private void AnswerConsent(ConsentAsk ask, bool yes)
        {
            ask.Answer = yes ? 1 : 0;
            // The answer goes out on the next drive rather than after half a second.
            ask.Restate = 0d;
            _consentOwner = 0;
            // A peer's marriage or partnership is announced here when answered. The asking seat
            // announces it through its own callback.
            if (yes && ask.FromPeer && PartnershipMade(ask.Kind) is { } made)
                _coopNotices.Tell(made);
            GD.Print($"[coop-consent] question {ask.Ticket} answered {(yes ? "yes" : "no")}");
        }

        private static string ConsentKey(uint ticket)
            => $"consent:{ticket.ToString(CultureInfo.InvariantCulture)}";
        private bool TakeConsentMessage(string message)
        {
            if (message.StartsWith(ConsentAskPrefix, StringComparison.Ordinal))
            {
                var fields = message.Substring(ConsentAskPrefix.Length)
                    .Split(':', 5, StringSplitOptions.None);
                // A missing text field is accepted and read as empty. Because the peer re-sends
                // every half second, an ask whose ticket is already listed from the peer is
                // ignored. A malformed line is still consumed.
                if (fields.Length >= 4
                    && uint.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticket)
                    && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kind)
                    && int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var asker)
                    && int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var detail)
                    && !_consentAsks.Exists(a => a.FromPeer && a.Ticket == ticket))
                    _consentAsks.Add(new ConsentAsk
                    {
                        Ticket = ticket, Kind = kind, Asker = asker, Detail = detail, FromPeer = true,
                        Text = fields.Length == 5 ? fields[4] : string.Empty,
                    });
                return true;
            }
            if (message.StartsWith(ConsentAnswerPrefix, StringComparison.Ordinal))
            {
                // Without a split limit, any extra colon makes more than two fields, and the line
                // is consumed without effect.
                var fields = message.Substring(ConsentAnswerPrefix.Length).Split(':');
                if (fields.Length == 2
                    && uint.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticket)
                    && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var answer)
                    && _consentAsks.Find(a => !a.FromPeer && a.Remote && a.Ticket == ticket) is { Answer: < 0 } owned)
                {
                    // Any answer value other than 1 reads as no.
                    owned.Answer = answer == 1 ? 1 : 0;
                    GD.Print($"[coop-consent] question {ticket} answered {(owned.Answer == 1 ? "yes" : "no")} by the peer");
                }
                return true;
            }
            return false;
        }
        private void DriveCoopEstate(double delta)
        {
            // Intents are always drained. They are queued only with an online peer, and dropped
            // otherwise.
            while (Fable2Bridge.TakeEstateIntent() is { } intentLine)
                if (CoopSession.PeerStanding && !CoopSession.LocalCoop)
                {
                    // Sequence numbers start at 1 after each reset. The restate timer is zeroed so
                    // a new intent is sent on this same frame.
                    _estateOut.Add((++_estateSeq, intentLine));
                    _estateRestate = 0d;
                }
            if (!CoopSession.PeerStanding)
            {
                // When the peer leaves, both counters go back to zero, so the next session starts
                // again from 1 on this side.
                if (_estateOut.Count > 0 || _estateSeq != 0u || _estateRan != 0u)
                {
                    _estateOut.Clear();
                    _estateSeq = 0u;
                    _estateRan = 0u;
                }
                return;
            }
            _estateRestate -= delta;
            if (_estateOut.Count == 0 || _estateRestate > 0d)
                return;
            _estateRestate = EstateRestateSeconds;
            // Every unacknowledged action is re-sent in order each half second until it is
            // acknowledged.
            foreach (var (seq, line) in _estateOut)
                HostBridge.CoopSend($"{EstateDoPrefix}{seq.ToString(CultureInfo.InvariantCulture)}|{line}");
        }
        private bool TakeEstateMessage(string message)
        {
            if (message.StartsWith(EstateDoPrefix, StringComparison.Ordinal))
            {
                var rest = message.Substring(EstateDoPrefix.Length);
                var bar = rest.IndexOf('|');
                // The sequence field before the bar must be non-empty and numeric. Either way, the
                // line is consumed.
                if (bar > 0
                    && uint.TryParse(rest.Substring(0, bar), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seq))
                {
                    // Only the next action in sequence runs. With _estateRan at 3, seq 4 runs, seq
                    // 2 is only acknowledged again, and seq 6 is neither run nor acknowledged, so
                    // the sender keeps re-sending it.
                    if (seq == _estateRan + 1u)
                    {
                        _estateRan = seq;
                        HostBridge.PostFrontEndAction("Estate:" + rest.Substring(bar + 1));
                        GD.Print("[coop-estate] the peer's " + rest.Substring(bar + 1) + " runs here");
                    }
                    // Repeats are acknowledged again, so a lost acknowledgement is replaced by the
                    // sender's next re-send.
                    if (seq <= _estateRan)
                        HostBridge.CoopSend(EstateAckPrefix + seq.ToString(CultureInfo.InvariantCulture));
                }
                return true;
            }
            if (message.StartsWith(EstateAckPrefix, StringComparison.Ordinal))
            {
                if (uint.TryParse(message.Substring(EstateAckPrefix.Length), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var seq))
                    _estateOut.RemoveAll(entry => entry.Ticket <= seq);
                return true;
            }
            return false;
        }

        /// <summary>The absolute folder where synced mod packs are kept.</summary>
        private string ModSyncCacheDir => _modSyncCacheDir ??= ProjectSettings.GlobalizePath("user://mods-sync");
        /// <summary>This seat's mod fingerprint, surveyed once on a worker thread; null until the survey
        /// has finished.</summary>
        private ModFingerprint? CoopModsOwn()
        {
            // The survey task is created once. Later calls only read its state.
            _coopModsOwn ??= Task.Run(static () => ModFingerprint.CurrentForCoop());
            if (_coopModsOwn.IsFaulted && !_coopModsFaultSaid)
            {
                _coopModsFaultSaid = true; // the survey is one-shot: one line, not a line a frame
                GD.PushError($"[game-ui] co-op — the mod set could not be read: {_coopModsOwn.Exception?.GetBaseException().Message}");
            }
            // This is null both while the survey runs and after it has faulted.
            return _coopModsOwn.IsCompletedSuccessfully ? _coopModsOwn.Result : null;
        }
        /// <summary>Sends this seat's fingerprint and, on a joiner with a sync under way, its sync phase.</summary>
        private void SendCoopMods()
        {
            if (CoopModsOwn() is { } own)
                HostBridge.CoopSend(own.Encode(1024));
            // Only a joiner with a sync under way sends its phase. The host just follows it.
            if (SessionRole == (uint)CoopRole.Client && _modSyncPhase is not ModSync.Phase.None)
                HostBridge.CoopSend(ModSync.EncodePhase(_modSyncPhase, _modSyncDetail));
        }
        /// <summary>The mod-state lines: a fingerprint (recorded as the peer's) or a sync phase
        /// (recorded as the peer's); everything else returns false.</summary>
        private bool TakeCoopMods(string message)
        {
            if (message.StartsWith("mods=", StringComparison.Ordinal))
            {
                if (ModFingerprint.TryDecode(message, out var fingerprint) && fingerprint is not null)
                    _coopModsPeer = fingerprint;
                return true; // a dud line decoded to nothing: consumed, not answerable
            }
            if (ModSync.TryDecodePhase(message, out var phase, out var detail))
            {
                if (phase != _modSyncPeerPhase || detail != _modSyncPeerDetail)
                    GD.Print($"[game-ui] co-op — the joiner's mod sync is {phase}{(detail.Length == 0 ? string.Empty : ": " + detail)}");
                _modSyncPeerPhase = phase;
                _modSyncPeerDetail = detail;
                return true;
            }
            // Fingerprint and phase lines return earlier, so only other lines count toward calling
            // the peer an older build.
            if (CoopSession.PeerStanding)
            {
                // This counts lines from a peer that has still stated no fingerprint.
                if (_coopModsPeer is null)
                    _coopModsUnstated++; // another line came, but still no fingerprint
                // Unstated sync phases are counted only after the host has recorded a mismatch.
                if (_modSyncMismatchSinceMs != 0ul && _modSyncPeerPhase == ModSync.Phase.None)
                    _modSyncPeerUnstated++; // a mismatch stands, but the joiner states no sync phase
            }
            return false;
        }
        /// <summary>Compares the two fingerprints while a peer stands: the host follows the joiner's
        /// mod sync, the joiner drives its own, and a mismatch that cannot be synced refuses co-op.</summary>
        private void CheckCoopMods(uint role)
        {
            var own = CoopModsOwn();
            // A refusal is final for the session: later frames stop checking.
            if (_coopModsRefused || !CoopSession.PeerStanding || role == (uint)CoopRole.None || own is null)
                return;
            // The sync runs every frame while a peer stands: the host serves, the joiner fetches.
            if (role == (uint)CoopRole.Server)
                ServeModSync(own);
            else
                PumpModSyncFetch();
            var who = role == (uint)CoopRole.Server ? "joiner" : "host";
            if (_coopModsPeer is not { } peer)
            {
                // Too many lines with no fingerprint among them: the other seat runs an older build.
                if (_coopModsUnstated >= CoopModsUnstatedLimit)
                    RefuseCoopForMods(
                        $"the {who}'s Peldelix does not state its mods",
                        $"Co-op refused: the {who}'s Peldelix does not state its mods, so it is an older build.\n\n"
                        + "Both players need the same Peldelix build.");
                return;
            }
            if (peer.Digest() == own.Digest())
            {
                // Agreement is logged once per digest, not every frame.
                if (_coopModsAgreedSaid != own.Digest())
                {
                    _coopModsAgreedSaid = own.Digest();
                    GD.Print($"[game-ui] co-op — mods agree with the {who} ({own.Mods.Count} enabled, digest {own.Digest()})"
                        + (ModSession.IsActive ? " — the host's set, held for this session" : string.Empty));
                    // The host hears that the partner runs its mods only if the joiner was seen
                    // fetching them.
                    if (role == (uint)CoopRole.Server && _modSyncPeerToldFetching)
                        _coopNotices.Tell("Your partner is running your mods.");
                }
                return;
            }
            if (role == (uint)CoopRole.Server)
            {
                FollowJoinerModSync(own, peer);
                return;
            }
            DriveJoinerModSync(own, peer);
        }

        /// <summary>The host's side of a mismatch: not a refusal at once — the joiner's sync phase is
        /// followed, and only a phase that cannot go on, a joiner that states no phase, or a sync that
        /// outlasts 15 minutes refuses.</summary>
        private void FollowJoinerModSync(ModFingerprint own, ModFingerprint peer)
        {
            // Zero means no mismatch is being followed. The start time is taken once, so the log
            // line and the timeout clock are not restarted each frame.
            if (_modSyncMismatchSinceMs == 0ul)
            {
                _modSyncMismatchSinceMs = Time.GetTicksMsec();
                GD.Print($"[game-ui] co-op — mods differ (digest {own.Digest()} here, {peer.Digest()} on the joiner: {own.Describe(peer, "host", "joiner")}); waiting for the joiner's mod sync");
            }
            switch (_modSyncPeerPhase)
            {
                case ModSync.Phase.None:
                    // A joiner that states no sync phase over the whole stretch is an older build.
                    if (_modSyncPeerUnstated >= CoopModsUnstatedLimit)
                    {
                        // The description is built once and used both in the log reason and,
                        // capitalised, in the player's message.
                        var older = own.Describe(peer, "host", "joiner");
                        RefuseCoopForMods(
                            $"digest {own.Digest()} here, {peer.Digest()} on the joiner: {older}; the joiner's Peldelix states no mod sync",
                            "Co-op refused: your mods and the joiner's differ, and the joiner's Peldelix is an older build that cannot take yours on.\n\n"
                                + Capitalised(older) + ".");
                    }
                    return;
                case ModSync.Phase.Declined:
                    RefuseCoopForMods("the joiner declined this game's mods", "Co-op refused: the joiner declined to run your mods for this session.");
                    return;
                case ModSync.Phase.Blocked:
                case ModSync.Phase.Failed:
                    RefuseCoopForMods($"the joiner's mod sync {_modSyncPeerPhase}: {_modSyncPeerDetail}",
                        $"Co-op refused: the joiner cannot run your mods.\n\n{Capitalised(_modSyncPeerDetail)}.");
                    return;
                case ModSync.Phase.Fetching:
                    // The fetching notice is told once per session.
                    if (!_modSyncPeerToldFetching)
                    {
                        _modSyncPeerToldFetching = true;
                        _coopNotices.Tell("Your partner is receiving your mods.");
                    }
                    break;
            }
            // 900000 ms is 15 minutes, counted from the first mismatch seen. Only the Fetching
            // phase, or a phase the switch does not name, reaches this check. None, Declined,
            // Blocked and Failed return first.
            if (Time.GetTicksMsec() - _modSyncMismatchSinceMs > 900000ul)
                RefuseCoopForMods("the joiner's mod sync took too long",
                    "Co-op refused: the joiner's mod sync did not finish in 15 minutes.");
        }
    }
}
