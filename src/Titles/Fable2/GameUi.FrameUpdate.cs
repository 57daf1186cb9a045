using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Textures;
using Peldelix.Mods;
using Peldelix.Host;
using Peldelix.Core;
using Peldelix.Ui;
using Peldelix.Models;
using Peldelix.Lighting;
using Peldelix.Text;
using Peldelix.Game;
using Environment = System.Environment;

namespace Peldelix.Titles.Fable2 {
	/// <summary>
	/// Godot-side glue for the game's front-end.
	///
	/// The platform code drives <c>Game::updateFrontEnd</c> through the host bridge, so the
	/// menu's state machine, its axis stick, its A/B buttons and its camera all run as the game
	/// wrote them. What remains here is deliberately thin: lay the host's front-end template over
	/// the title picture, and pass the per-frame axis and button latches the bridge needs.
	///
	/// Nothing in this file decides which option is highlighted; the guest does.
	/// </summary>
	public partial class GameUi : Node, Peldelix.AndroidRuntime.IAndroidMenuPrebuild, Peldelix.Game.IGameTitleUi {
		private void ProcessBody(double delta) {
			// The scene viewport is inactive while the UI is unrevealed or while a cover holds the
			// world.
			Engine_UiSceneBuilder.SetViewportActive(_viewport, IsRevealed && !GameWorld.CoverHeld);

			ResetRowActionPrompt();
			// Computed before any early return below, so it stays current even on frames a menu
			// takes.
			WorldInteractionAllowed = IsRevealed && !ModalPanelUp && !_fullCutscene
				&& !GameMorphMirror.OwnsInput && !GameDecorate.Active;

			// A screen the engine's own UI does not host owns the front end while it is up.
			if (DriveGoldenCockMenu(delta)) return;

			// A pending quit waits for the guest to reach its front end. Both outcomes clear the
			// flag, so the exit or the expiry happens once, and the window shortens only while the
			// request is pending.
			if (_quitToDesktopPending) {
				_quitToDesktopWindow -= delta;
				var quitFrontEnd = Fable2Bridge.GetFrontEndModel();
				if (quitFrontEnd.HasValue) {
					_quitToDesktopPending = false;
					Peldelix.Game.GameExit.ToDesktop(GetTree());
					return;
				} else if (_quitToDesktopWindow <= 0) {
					_quitToDesktopPending = false;
					GD.Print("[game-ui] the pending quit to the desktop expired — the guest never "
						+ "reached the front end; staying in the game");
				}
			}

			// The player's display brightness is a native GS write, not a register the front-end
			// model carries — so it follows the BRIG_FACTOR log and reaches the saved value instead.
			if (Fable2Bridge.GuestBrightness() is { } guestBrightness) {
				Engine_PostFxParams.UserGamma = guestBrightness;
			}

			// Throttled to twice a second. The clock is reset to 0.5, not added to, so a long
			// stall runs the refresh once instead of catching up.
			_heroSuffixClock -= delta;
			if (_heroSuffixClock <= 0) {
				_heroSuffixClock = 0.5;
				Engine_BabelDatabase.HeroTextSuffix = HostBridge.HeroTextSuffix();
				FollowGuestCulture();
			}

			bool inGame = HostBridge.IsInGame;
			// A front-end list book left open when the game comes up is closed.
			if (OpenListBook != null && inGame && !_multiplayerSawInGame) {
				GD.Print("[game-ui] the game came up — closing the front end's list book");
				OpenListBook.Close();
			}
			_multiplayerSawInGame = inGame;
			if (!inGame && _sawInGame) {
				// Back at the front end. The guest's per-player bookkeeping — above all the
				// `PlayerTwoIsAvailable` callback it installed — dies with the game, and the
				// splitter would go on asking it every frame.
				LeaveGame();
			}
			if (inGame && !_sawInGame) {
				// A game loaded. Retained HUD state is keyed by those reusable player/widget ids;
				// clear it once per guest game epoch before refreshing the new world.
				EnsureRebuiltHud();
				WarmTextBanks();
			}
			// Both edge checks above read the previous frame's value, so this update must come
			// after them.
			_sawInGame = inGame;
			if (inGame && _loading is { IsShowing: true }) {
				using (Engine_FramePhases.Measure("ui.book.prebuild")) _books.PrebuildOne();
				if (_loading.IsLevelLoad) Engine_ShaderSpecialisation.LoadingScreen();
			}
			// A host movie that nothing asked for this frame is let go.
			if (!_embeddedMovieAsked && Video is { HasHostMovie: true } hostMovie) {
				hostMovie.DetachHostMovie();
				_movieSlots.Clear();
			}
			// Cleared after the check, so a request made later in this frame keeps the movie
			// through the next frame's check.
			_embeddedMovieAsked = false;

			bool developerMenuWanted = IsRevealed && DeveloperMenuEnabled;
			// The debug menu is built once, on first need; after that only its visibility follows
			// the setting.
			if (developerMenuWanted && _debugMenu == null) ShowDebugMenu();
			if (_debugMenu != null) _debugMenu.Visible = developerMenuWanted;
			_loading?.Poll();
			_fade?.Drive();
			ReportPumpHealth(delta);

			// The launcher's own menus re-fit to the display each frame — a width set once up front
			// would strand the pause menu and the front end short of a widescreen window's edge.
			if (_viewport != null) {
				bool wide = Engine_UiWidescreen.IsWidescreen(_viewport.Size);
				if (wide != _isWidescreen) {
					_isWidescreen = wide;
					GD.Print($"[game-ui] the display is now {(wide ? "WIDESCREEN" : "4:3")} " +
						$"({_viewport.Size.X}x{_viewport.Size.Y}) — the shipped {(wide ? "wide" : "standard")} layout applies");
				}
			}

			// The front end's list sits where the shipped template puts it — and which heading
			// compensation it uses is the surface's width (`Check16x9Mode`), not a preference.
			if (_menuView != null && GodotObject.IsInstanceValid(_menuView)) {
				// Only X moves, recomputed from the anchor each frame so the shift never
				// accumulates; Y and Z keep their values.
				_menuView.Position = new Vector3(_menuView.Anchor.X - Engine_UiTemplates.WideListShift(1010), _menuView.Position.Y, _menuView.Position.Z);
			}

			// The HUD hosts the HUD's own starlets and reads the bound game's object state.
			if (_hud != null && GodotObject.IsInstanceValid(_hud)) _hud.Window = GetViewport().GetVisibleRect().Size;
			SeatPlayerUi(GetViewport().GetVisibleRect().Size);
			// Achievements follow the resolution like the rest of the HUD.
			if (_toast != null && _toastMount != null && GodotObject.IsInstanceValid(_toastMount)) {
				Vector2 win = GetViewport().GetVisibleRect().Size;
				// A zero-height window would make k infinite or NaN, so the toast keeps its last
				// scale, canvas and hold.
				if (win.Y > 0) {
					// Scales the window onto the canvas height: a 720-high window over a 1080-high
					// canvas gives k = 1.5. Z stays 1.
					float k = Engine_HudLayout.CanvasExtent(win).Y / win.Y;
					_toastMount.Scale = new Vector3(k, k, 1);
					_toast.Canvas = win;
					_toast.Held = !IsRevealed;
				}
			}
			// Both HUD players and the single-player view read one Y1080 presentation contract.
			ApplyHudWidgets(GetViewport().GetVisibleRect().Size);
			DriveUiCamera();
			EnsureGuiNativeRoutes();
			EnsureHudRegistryRoutes();
			// Guest-frame work is event-driven: the host advances these once per committed transfer,
			// never once per Godot display refresh.
			bool guestFrameChanged = Engine_GuestFrame.Changed;
			if (guestFrameChanged) _guiNatives.Drive();
			_widgets.Tick(delta);
			StepMiniGameTally();
			// One-shot skill jingles for the skill and map screens — the same rising and falling
			// '2DSfx' tones the cutscenes read as the point count climbs and the map levels up.
			foreach (string sound in _widgets.TakeSounds()) _screens.PlaySound(sound);
			if (guestFrameChanged) PublishPredicates();

			if (guestFrameChanged) _menuModel.Apply(Fable2UiSource.Active.TakeMenuChunks());
			// Logs only when the applied count moves and the menus' description actually differs.
			if (_menuModel.Applied != _menuModelReported) {
				_menuModelReported = _menuModel.Applied;
				string held = _menuModel.DescribeMenus();
				if (held != _menuModelHeld) {
					_menuModelHeld = held;
					GD.Print($"[menu-model] {_menuModel.Describe()}");
				}
			}

			// The capture's own counters: records the guest built, and loop hits the drain forwarded
			// for the managed model to build instead — both events, not ticks, so they can lag behind
			// a missed drain. A drop reported once, while drains race the guest, went unnoticed; say
			// it on arrival with what has since been applied.
			ulong chunksTotal = _menuChunksRecorded, chunksDropped = _menuChunksDropped;
			// Stays 0 unless this frame fetched the counters. It is printed only when the counters
			// moved, which needs a fetch.
			ulong pendingChunks = 0;
			// Unchanged guest frame → unchanged counters: reuse them rather than crossing twice per
			// Godot refresh.
			if (guestFrameChanged) (chunksTotal, pendingChunks, chunksDropped) = HostBridge.MenuChunkCounters();
			// With no transfer this frame the counters equal the stored ones, so this block is
			// skipped. Inside, a total of zero or a power of two up to 4096 always reports: 1, 2,
			// 4 … 4096 print, while 3 or 4097 do not. A steady stream therefore logs about a dozen
			// lines, and after that only drops (at most once per 5000 ms) and a first drain print.
			if (chunksTotal != _menuChunksRecorded || chunksDropped != _menuChunksDropped) {
				// An event reported while its counter moves still reports: a drop is not rate-limited
				// merely because later frames also recorded. And the first drain after the retire
				// reports, nothing having carried the counter down before it.
				bool report = (chunksDropped != _menuChunksDropped && Engine_RdHealth.ShouldLogThrottled(
					"gameui.menumodel.drop", 5000, Environment.TickCount64, out _)) || chunksTotal == 0
					|| chunksTotal <= 4096 && (chunksTotal & (chunksTotal - 1)) == 0
					|| _menuChunksRecorded == 0;
				// The stored counters move only after the report decision, because that decision
				// compares against their old values. A stored total of 0 means no drain has been
				// seen yet.
				_menuChunksRecorded = chunksTotal;
				_menuChunksDropped = chunksDropped;
				if (report) {
					GD.Print($"[menu-model] the g_Menu capture has recorded {chunksTotal} statement(s), " +
						$"{pendingChunks} pending, {chunksDropped} dropped — applied {_menuModel.Applied}");
				}
			}

			TellExitRefused();
			_boxes.Tick(delta);
			if (_hud != null && GodotObject.IsInstanceValid(_hud)) {
				if (guestFrameChanged) {
					Engine_UiHudTopBox.Publish(Fable2Bridge.GetTopBoxFront(), Peldelix.Game.GameInput.AHeld, Peldelix.Game.GameInput.YHeld, _hud.Values, _presentation?.Strings, _boxes.FrontOf(PeldelixNoticeBoxes));
					HostBridge.TargetedQuery query = Fable2Bridge.GetTargetedQuery();
					Engine_UiHudTargetedQuery.Publish(query, _hud.Values);
					DriveJoinerOpinion(query, _hud.Values, delta);
				}
				var m = HostBridge.GetExpressionMeter();
				// Each player's own face, `8044E4`/`8072C4` into the shipped side copies of field 2
				// (`UI_PlayerSpecificValues.xsd` `HUD2.Expr.Mode1`/`Mode2`) — the shipped HUD
				// prints each record's side at its own south-east draw group, so P1's column
				// answers at the left window's east and P2's at the right's.
				bool faceLive = !CoopSession.PeerStanding || CoopSession.LocalCoop || m.Mode == 3
					|| (CoopSession.IsClient ? m.ArmedB : m.ArmedA);
				// 0: alone, 1: the host, 2: the joiner.
				int faceJoin = CoopSession.PeerStanding && !CoopSession.LocalCoop && m.Mode != 3
					? CoopSession.IsClient ? 2 : 1 : 0;
				Engine_UiHudExpressionMeter.Publish(m, _hud, faceLive, faceJoin);
				// Bit 1 is player A and bit 2 is player B, so both armed gives 3. With neither
				// armed the HUD still lays out one player, so 0 becomes 1.
				int expressionPlayers = (m.ArmedA ? 1 : 0) | (m.ArmedB ? 2 : 0);
				_hud.ExpressionPlayers = expressionPlayers == 0 ? 1 : expressionPlayers;
				// Whose black wheel is up, by the guest's own `UiPressX` conditions (`08ABD0`/`08AC70`)
				// — the two are never up together, so in split-screen the player holding X shows
				// theirs and the other's view shows none.
				_hud.WheelPlayer = ExpressionWheelOwner();
				if (Engine_Views.Split && _hudTwo != null && GodotObject.IsInstanceValid(_hudTwo)) {
					_hudTwo.WheelPlayer = _hud.WheelPlayer;
					_hudTwo.ExpressionPlayers = _hud.ExpressionPlayers;
					// The second view copies the wheel and player mask but publishes with join 0,
					// so only the first HUD carries the host/joiner face.
					Engine_UiHudExpressionMeter.Publish(m, _hudTwo, faceLive, 0);
				}
			}
			// A stated box's stated presentation can hide its message panel one presentation before
			// the guest closes the panel. Keep that capture/native-overlay hold while the panel still
			// owns the box, then release without requiring another draw call from the client.
			if (guestFrameChanged && _boxes.GuestMessageBox is uint displayBox && displayBox != 0 && !GuestMessageBoxOpen(displayBox)) {
				GD.Print($"[game-ui] display message box {displayBox:X8} is no longer an open " +
					$"MessageBox — dropped");
				_boxes.GuestMessageLost(displayBox);
			}
			_surfaces.Message.StatedDisplayBox = _boxes.GuestMessageBox;
			Fable2Input.DisplayMessageBoxUp = _boxes.GuestMessageBox != 0;
			// The fade sits under the UI while any guest message box or stated display box is
			// open.
			if (_fade != null) _fade.UnderUi = _boxes.GuestMessageBox != 0 || Engine_UiDisplayBoxes.Open.Count != 0;
			// A focus left on a display box that has closed or repurposed seats nothing — drop it
			// before the routes below ask after it.
			if (guestFrameChanged && Engine_UiDisplayBoxes.Open.Count != 0) {
				int swept = Engine_UiDisplayBoxes.Sweep(ProbeDisplayBox);
				if (swept != 0) GD.Print($"[game-ui] {swept} stated display box(es) no longer open boxes " +
					"of their class — dropped");
			}
			// Logs once for each change of the boxes' generation.
			if (_boxes.Generation != _boxesReported) {
				_boxesReported = _boxes.Generation;
				GD.Print($"[ui-cut] boxes: {_boxes.Describe()}");
			}

			if (guestFrameChanged) {
				ReportCamera();
				TracePresentations();
				TraceWorldIcons();
			}
			// World icons must stay aligned with the world's next rendered image. Position always
			// follows the native camera/body; semantic fields update on transfer.
			DriveWorldIcons(guestFrameChanged);
			DriveCoopHeroChannel(delta);
			// A cover read leaves the world it reads: the notices dismiss on their own clock, never
			// off the bookmarked piece's hidden digits, and the cover's own shoulder prompt keeps
			// the foot clear — so the notices neither pose as the cover's state nor talk over it.
			if (!GameWorld.CoverHeld) DriveCoopNotices(delta);
			DriveCoopConsent(delta);
			DriveCoopEstate(delta);
			DriveCoopWeather(delta);
			if (!GameWorld.CoverHeld) DrivePropertyTips(delta);
			Engine_UiSlideStatements.Take();
			if (guestFrameChanged) DriveOwnedScreenProvider();
			DriveCoopHeroX();
			if (guestFrameChanged) _books.Drive(_drawn, IsRevealed);
			if (guestFrameChanged) _spells.Follow(IsRevealed);
			DrivePreviewObject();
			DriveCoopScreen(delta);
			// Four figures per (view × descriptor). The guest's per-descriptor facts are unchanged
			// between transfers, so follow their capture rather than scanning every Godot frame.
			if (guestFrameChanged) DriveCoopFigures();

			// The host's eyes are the save list's, and the saves are gathered off a REFRESH. Once
			// the guest has stood up, no GTW_RefreshClient is coming — the one that would arrive
			// lands in the Mixer, which replies with nothing — so this is the only chance there is.
			if (guestFrameChanged) ScanWhenSettled();

			DriveFrontEndPrebuild();
			DriveTitle(delta);
			// The front end owns the pad this frame only when its menu is what it draws — an unhosted
			// state (the CAS carousel) or a screen the guest is not running must leave the game's keys.
			Fable2Input.ModalBoxOwnsInput = false;
			Fable2Input.HostUiOwnsPad = false;
			Fable2Input.RowActionHolds = 0;
			if (guestFrameChanged) DriveAchievements();
			// The pause menu spends this frame reading the directions and A/B it consumed.
			_modal = HostBridge.GetPauseState();
			// uint.MaxValue stands for no pause menu, so opening and closing the pause menu both
			// count as a screen change.
			uint screen = _modal is { } pause ? pause.ScreenId : uint.MaxValue;
			if (screen != _pageScreen) {
				// The shipped translator clears every `g_Pages` cursor when the pause menu opens,
				// changes depth or closes (frontend/main.cpp:18352).
				_pageScreen = screen;
				Fable2PageProviders.BookPage = 0;
				_screenPageHeld = 0;
			}

			// A screen menu opened for one pause screen is hidden as soon as the screen moves on.
			if (GodotObject.IsInstanceValid(_screenMenuView) && _screenMenuView.Visible && screen != _screenMenuScreen) {
				_screenMenuView.Visible = false;
			}
			// Write the common host-UI snapshot before the shell's ordinary pause handling; the exposed page can consume
			// the command-list outcome in the same frame (`frontend/main.cpp:18349,18417,18427`).
			if (_surfaces.Drive(IsRevealed ? _presentation : null, _modal, SurfaceInput(delta))) return;
			if (DriveFrontEndHostBox(delta) || DriveHostModMenu(delta)) return;
			// A box the loading hold stated in-game: the guest routed A and B itself, and the pause
			// menu's shell owns no page to drive on its behalf.
			if (IsRevealed) {
				uint heldScreen = Engine_UiSource.Current.DisplayBoxScreen();
				// uint.MaxValue means no display box is held.
				if (heldScreen != uint.MaxValue && Engine_UiScreenActions.OwnsRevealedInput(heldScreen)) {
					// The pause shell's command list belongs to the pause page's current host
					// screen; a revealed display box's direction, A and B are its own to read,
					// and spending them here too would carry every box's routing into the loop.
					Fable2Input.ModalBoxOwnsInput = true;
					Engine_UiScreenActions.RunRevealed(heldScreen, Fable2Input.MenuAcceptPressed, Fable2Input.MenuBackPressed);
					return;
				}
			}
			if (DriveModScreen() || DriveHostScreen(delta) || DrivePauseMenu(delta) || DriveScreenMenu(delta, _modal)) return;
			// The column shows only once the guest publishes its entries — the frame before a fresh
			// list's first item is standing, or after BACK stands the root up, it holds back.
			StateFrontEndFold(_menu != null && _menuView is { Visible: true } && IsRevealed);
			// A warning or card open steals this frame's input — including the B that would
			// otherwise close the sub-menu underneath it.
			var warningMenu = _menu is { Visible.Count: > 0 } && _menuView is { Visible: true } && IsRevealed && _cardView?.Visible != true
				&& _warningView?.Visible != true;
			Fable2Input.FrontEndSwallowsBack = _menu != null && _menuView != null && IsRevealed
				&& (_warningView is { Visible: true } || _cardView is { Visible: true } || _newGameCommitPending
					|| OpenListBook != null || _hostPageBook.IsOpen
					|| _menuView.Visible && (_menuView.Menu?.CanCollapse == true || _menuView.OpenedDepth > 0));
			// Hand the guest the pad when no GameUi frame renders the list it would drive blind
			// (`Fable2Input.DrainArrowLevels`). Consumption is separate from the raw latch: a
			// blocking warning must not strand unread navigation/A/B input for the guest.
			Fable2Input.FrontEndDrive = new Fable2Input.FrontEndDriveState(
				warningMenu, _cardView is { Visible: true }, _warningView is { Visible: true },
				_menu?.Highlighted?.Name ?? string.Empty);
			if (DriveGuestDialog()) return;
			// Everything past here drives the front-end list, so it needs the menu, its view and
			// the reveal.
			if (_menu == null || _menuView == null || !IsRevealed) return;
			if (_warningView is { Visible: true }) {
				// A full list's warning asks before it refuses, and its accept names where Accept
				// takes the player — Overwrite goes on to the Hero card the guest would have opened.
				int verdict = _warningView.Click();
				// A positive verdict counts as accept and a negative one as cancel. Accept is
				// tested first, so a frame carrying both accepts.
				if (Fable2Input.MenuAcceptPressed || verdict > 0) {
					string opens = _warningView.AcceptOpens;
					_warningView.Visible = false;
					if (opens != null) OpenScreen(opens); else _menuView.Visible = true;
				} else if ((Fable2Input.MenuBackPressed || verdict < 0) && _warningView.AllowCancel) {
					// A mandatory notice shows over a still card, so neither Accept nor Cancel hides
					// it; only a confirmation has a box to return from.
					_warningView.Visible = false;
					_menuView.Visible = true;
				}
				return;
			}
			if (_cardView is { Visible: true }) {
				DriveCardChoice();
				return;
			}
			// A load opens the saves' screenshots as a horizontally revolving carousel.
			if (DriveLoadCarousel(delta)) return;
			if (OpenListBook is { } open) {
				PointerPage(open.Book);
				if (open.Drive(Fable2Input.MenuDirection,
						Fable2Input.MenuAcceptPressed || PointerList(open.View),
						Fable2Input.MenuBackPressed,
						Fable2Input.MenuFlipPressed, delta, 0f)) {
					ReportMenuView(open.View);
				}
				// Closing the book gives the list back its visibility on the same frame.
				if (!open.IsOpen) _menuView.Visible = true;
				return;
			}
			// A hidden list reads no navigation or accept.
			if (!_menuView.Visible) return;
			_menuView.Navigate(Fable2Input.MenuDirection, delta);
			bool picked = PointerList(_menuView);
			bool contentChanged = Engine_UiNetworkSource.PollSearch();
			// Mod lists update while their owning page is on screen too, including the main menu
			// behind a CAS Hero warning.
			if (_menu != null && Engine_UiTemplates.Menu("frontend-root") is { } rootTemplate &&
				rootTemplate.RefreshSources(_menu)) contentChanged = true;
			if (contentChanged) {
				_menuView.Refresh();
				// A row the menu lacks prints -1.
				GD.Print("[game-ui] content rows: " + string.Join(" ", new[] { "Mods", "Friends", "Requests", "Invites", "Games" }.Select(name => $"{name}={_menu?.Find(name)?.Children.Count ?? -1}")));
			}
			ReportMenuView(_menuView);
			Engine_UiModMenus.Focus(_menuView, "frontend-root", Engine_UiCommandList.FrontEnd);
			if (Fable2Input.MenuBackPressed) {
				// Every branch of `KeyCallback__MainMenu` ends in `SetGotoDepth(whichMenu, -1)` —
				// Back only steps a depth already lit (`frontend/main.cpp:29900`). Tracked cursors
				// use the shell route; untracked legacy pages keep their native route.
				if (_menuView.Back()) Cue(true, "bladeout");
				else Engine_UiModMenus.Back(_menuView);
			}
			// Nothing below runs without an accept press or a pointer pick on the list.
			if (!Fable2Input.MenuAcceptPressed && !picked) return;
			// The guest's own command list for the highlighted option runs now (`main.cpp:32296`) —
			// the same dispatch the HUD's cards use, and the top-level menu's Continue/Split
			// screen/Config/Exit options and their sub-menus' entries all answer.
			var activated = _menuView.Menu?.Highlighted;
			string action = _menuView.Activate();
			if (Engine_UiModMenus.Activated(_menuView, "frontend-root", activated, action,
					Engine_UiCommandList.FrontEnd)) return;
			// The guest's A cue: a stock sound, a '2D' or '3D' effect, a routine by name or by
			// index, or one of its language's speech voices (none ships on this disc).
			Cue(true, "bladein");
			if (action == "SubtitlesOn" || action == "SubtitlesOff") ApplySubtitlesEmphasis(action == "SubtitlesOn");
			// A nonzero outcome means a host command took the action, and it is then not posted to
			// the guest.
			bool commandHandled = action != null && Engine_UiCommands.Run(action, new Engine_UiCommandContext(
				Engine_UiCommandList.FrontEnd, "frontend-root", activated?.Name ?? string.Empty,
				Engine_UiModMenus.MenuPlayer, Engine_UiTemplates.MenuOwner("frontend-root", activated?.Name ?? string.Empty)) {
					View = _menuView
				}).Outcome != 0;
			var warning = _menu?.TakeWarning();
			if (warning != null) {
				// The guest refused the New Game (`frontend/main.cpp:30004`,
				// `__FEO_NO_PROFILE_SELECTED_WARNING__` / `__FEO_REACHED_SAVE_GAME_LIMIT_WARNING__`);
				// show the message the menu resolved — `GUI_DEVICE_REMOVED_CONTINUE` is the guest's
				// own text id for the Hero-limit notice, not a resource the bundle carries.
				bool full = warning == "GUI_REACHED_SAVE_GAME_LIMIT_WARNING";
				// Only the save-limit warning gets the Hero-limit accept text and counts as full;
				// every other refusal uses GUI_OK.
				string accept = full ? "GUI_DEVICE_REMOVED_CONTINUE" : "GUI_OK";
				if (_warningView == null && _presentation?.Theme != null) AdoptWarning(_presentation.Theme);
				_warningView?.Show(_presentation?.Theme, warning, accept, full);
				// A full list's empty slot asks before CAS — `GUI_OVERWRITE_HERO` opens the Hero
				// card, and the guest's own prompt (`frontend/main.cpp:27122`) follows on accept.
				if (_warningView != null) {
					_warningView.AcceptOpens = warning == "GUI_NO_PROFILE_SELECTED_WARNING"
						|| warning == "GUI_REACHED_SAVE_GAME_LIMIT_WARNING" ? "HeroCard" : null;
					_menuView.Visible = false;    // the guest opens a warning panel at its point size ≈6 — a small box, not a list-screen takeover
				}
				GD.Print($"[game-ui] New Game refused — {warning} " +
					$"(saves {_menu.Saves.Count}/{_menu.Saves.Limit}, signed in {_menu.Saves.SignedIn}) — " +
					$"{(_warningView == null ? "NO BOX to show it in" : _warningView.LastReport)}");
				// Returning here keeps a refused New Game from opening a screen or posting its
				// action.
				return;
			}
			// The wide layout's scrollable screens (`Engine_UiTemplates.WideScreenName`) — the API
			// page, the two readouts, and the multiplayer manager — open the host's own screen menu,
			// since their bodies hold more entries than a single column reads.
			string opened = _menuView.TakeOpenedScreen();
			if (opened != null) { OpenScreen(opened); return; }
			// Only an action that no host command handled reaches the guest's tick pump.
			if (action == null || commandHandled) return;
			Post(action, "menu");
		}

		/// <summary>The load carousel (<c>08F984</c> <c>ProcessGui_LoadCarousel</c>): its screenshot
		/// cards revolve on the B/C directions, over a textured overlay on the front end. Returns
		/// whether the frame is the carousel's.</summary>
		private bool DriveLoadCarousel(double delta) {
			var model = Fable2Bridge.GetFrontEndModel();
			// No model, or any other menu state, closes the cards and leaves the frame to the
			// list.
			if (model is not { MenuState: 5u }) {
				// Not in any carousel frame. Some other frame got its box; close.
				CloseSaveCards();
				return false;
			}
			if (_saveCardView == null && _presentation?.Theme != null) AdoptSaveCards(_presentation.Theme);
			// Without a theme there is no view to draw into, so the frame falls through to the
			// other drivers.
			if (_saveCardView == null) return false;
			// The fan is assembled once per opening; later carousel frames only navigate.
			if (!_saveCardView.Visible) {
				// The fan's saves and cards are the enumerated list at open (`08F86C`): one card per
				// save under the cursor, cursor-wrapped, three back then three forward. The guest
				// stows each clone's card just before stating its box, so the box frame is late — but
				// the clones persist, so the cards are still resolvable right there, and the fan opens
				// on exactly the model's own draw window.
				var saves = HostBridge.GetSaveCards(out int cursor);
				if (saves.Count == 0) {
					// The set remembers a state once it has been warned about, so the warning
					// prints once until a non-empty read clears it. Returning true keeps the
					// frame, so nothing else draws over the carousel.
					if (_loadFanEmpty.Add(model.Value.MenuState)) {
						GD.PushWarning("[game-ui] the guest is in its save carousel but the " +
							$"enumerated list read back empty — model says {model.Value.EnumeratedSaves} " +
							$"save(s) at screen+84/+88, cursor {model.Value.LoadCardCursor}. The fan " +
							"cannot be drawn.");
					}
					return true;
				}
				_loadFanEmpty.Clear();
				// The fan states at most six cards.
				int drawn = Math.Min(saves.Count, 6);
				// Cards are looked up only after _saveCardsClosedAt. Until enough of them are
				// stated this returns null and the fan waits.
				var cards = _frontEndStated.CardsSince(_saveCardsClosedAt, drawn);
				if (cards == null) {
					// The cards and their textures are stated a frame before the box reads up — wait
					// for them, and say once if one never arrives.
					if (!_saveCardsUnstatedReported) {
						_saveCardsUnstatedReported = true;
						GD.Print($"[game-ui] the guest is in its save carousel with {saves.Count} " +
							"save(s) and not every card stated yet");
					}
					return true;
				}
				_saveCardsUnstatedReported = false;
				var list = new List<Engine_FrontEndSaveCards.Save>();
				_saveCardNames = Fable2Bridge.GetSaveCardNames();
				// Every save gets an entry, but those past the stated cards get no texture. With
				// ten saves and six cards, saves 6 to 9 have none.
				for (int i = 0; i < saves.Count; i++) {
					list.Add(new Engine_FrontEndSaveCards.Save(saves[i].Description,
						i < cards.Count ? CardTexture(cards[i].Texture) : null));
				}
				_saveCardsOpenedAt = _frontEndStated.Sequence;
				OpenSaveCards(list, cards[0].Slot);
				GD.Print($"[game-ui] the guest opened the load fan with {saves.Count} save(s) " +
					$"from card {cards[0].Slot}, its cursor at {cursor} — {_saveCardView.Describe()}");
			}
			int direction = Fable2Input.MenuHorizontal;
			// Logged only when the direction changes, not on every frame it is held.
			if (direction != _lastFanDirection) {
				_lastFanDirection = direction;
				GD.Print($"[game-ui] load fan input {direction:+#;-#;0} — {_saveCardView.Describe()}");
			}
			if (_saveCardView.Navigate(direction, delta))
				GD.Print($"[game-ui] load fan moved — {_saveCardView.Describe()}");
			bool fanClicked = false;
			if (Peldelix.Ui.Engine_UiPointer.Canvas is { } cp) {
				int card = _saveCardView.SaveAt(cp);
				// Hover moves the selection only when the pointer itself moved, so a still pointer
				// does not fight stick navigation. A left click selects and also counts as an
				// accept.
				if (card >= 0 && Peldelix.Ui.Engine_UiPointer.Moved) _saveCardView.Select(card);
				if (Peldelix.Ui.Engine_UiPointer.TakeLeft() && card >= 0) { _saveCardView.Select(card); fanClicked = true; }
			}
			// An export returns before the accept check, so one frame never both exports and
			// loads. The index is checked against the names read when the fan opened.
			if (Fable2Input.MenuEquipPressed) {
				int exportCard = _saveCardView.Activate();
				if (exportCard >= 0 && exportCard < _saveCardNames.Count) {
					Peldelix.Ui.Engine_UiHostBoxes.Tell(ModSaveGate.ExportForConsole(_saveCardNames[exportCard]));
					return true;
				}
			}
			// The guest's own answer to an accept on a card (`08F9B0`): a save loads, a card that
			// holds nothing waits in silence. `LoadSave` posts the choice to the tick pump.
			if (Fable2Input.MenuAcceptPressed || fanClicked) {
				int card = _saveCardView.Activate();
				// A negative card means nothing to load. The request is only posted here; the load
				// happens in the guest's pump.
				if (card >= 0) {
					uint depth = HostBridge.LoadSave(card);
					GD.Print($"[game-ui] load fan: save {card} chosen — posted (queue depth {depth})");
				}
			}
			return true;
		}

		/// <summary>The stated frame at an FE texture slot, if that slot names one.</summary>
		private Texture2D CardTexture(uint hash) {
			// A zero slot or an unresolved name gives no texture, and the card is still listed
			// without a picture.
			if (hash == 0 || _presentation?.TextureNames is not { } names ||
					!names.TryResolve(hash, out string frame)) return null;
			return _presentation.LoadTexture(frame);
		}

		/// <summary>Open the revolving save carousel and hold the list until BACK (<c>08BE7C</c>).</summary>
		private void OpenSaveCards(List<Engine_FrontEndSaveCards.Save> saves, int firstSlot) {
			if (_saveCardView == null) return;
			_saveCardView.SetSaves(saves, firstSlot);
			_saveCardView.Visible = true;
			if (_menuView != null) _menuView.Visible = false;
		}

		private void CloseSaveCards() {
			if (_saveCardView is not { Visible: true }) return;
			_saveCardView.Visible = false;
			// The next opening then accepts only cards stated after this one opened.
			_saveCardsClosedAt = _saveCardsOpenedAt;
			// The in-game pause stack above the in-game load card still owns its column; only a
			// card opened over the front end's list gives that list back.
			if (_menuView != null && _cardView is not { Visible: true } && !HasInGameUi) _menuView.Visible = true;
			GD.Print("[game-ui] the guest left its save carousel — the load fan is down");
		}

		/// <summary>Lights whichever of the two host-drawn subtitle rows the subtitles flag shows.</summary>
		/// <param name="known">The value just sent, when the caller knows it — the guest has not
		/// read the flag back at the moment its option runs, so the reader's _current_ answer is
		/// one step behind every product change.</param>
		private void ApplySubtitlesEmphasis(bool? known = null) {
			if (_menu == null) return;
			// `__FEO_SUBTITLES_ON/OFF__` calls `FrontEnd_SetLightBlueSubtitles` 1/0 (`CheckFrontEndOptions`,
			// `main.cpp:31188`), lighting the graphics row the subtitles flag shows — the per-skin
			// `frontend.xmlg` property (`main.cpp:10730`/`10748`, buffer 13636).
			bool? subtitlesOn = known ?? HostBridge.GetSubtitles();
			// With no known value and no readback, the rows keep their current emphasis.
			if (subtitlesOn == null) return;
			// The two rows always take opposite emphasis.
			if (_menu.Find("SubtitlesOn") is { } onRow) onRow.Emphasised = subtitlesOn.Value;
			if (_menu.Find("SubtitlesOff") is { } offRow) offRow.Emphasised = !subtitlesOn.Value;
		}

		/// <summary>Posts a front-end action to the guest's tick pump.</summary>
		private void Post(string action, string from) {
			uint depth = HostBridge.PostFrontEndAction(action);
			GD.Print($"[game-ui] {from} activated '{action}' — posted to the guest tick pump " +
				$"(queue depth {depth})");
		}
	}
}
