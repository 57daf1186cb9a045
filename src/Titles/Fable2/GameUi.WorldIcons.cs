/*
 * Feeds the guest's HUD screen into the local HUD and world-icon widgets each frame, and turns
 * held-button and pointer input into quick-wheel, second-player wheel and spells-menu front-end
 * actions. It also keeps the pause menu, the highlighted row, list fold depths and the outfit
 * try-on preview in step with the host bridge. DriveWorldIcons is the per-frame hub: it stands the
 * HUD screen through Engine_UiHudStand, resolves it with Engine_UiElementResolve, and hands
 * slides, activity, opacity, textures and texts to _hud. Most State... and trace methods keep the
 * last value they reported in a field and return early while it is unchanged. DrivePauseMenu
 * returns true when it took the frame's menu input and false when the pause list is not standing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Peldelix.Achievements;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    /// <summary>
    /// When guestFrame is false, the slow-time dial, cutscene and credits drivers are skipped, but
    /// sprites, reticule, HUD feed and wheel input still run.
    /// </summary>
    private void DriveWorldIcons(bool guestFrame = true)
    {
        DriveWorldSprites(guestFrame);
        DriveReticule(guestFrame);
        if (guestFrame)
        {
            DriveSlowTimeDial();
            DriveFullCutscene();
            DriveCreditsRoll();
        }
        // This early return also skips all the wheel and spells-menu input below, so that input
        // needs a live _worldIcons and a nonzero HUD address.
        if (_worldIcons == null || _hudAddress == 0u || !GodotObject.IsInstanceValid(_worldIcons))
            return;

        _worldIconTick++;
        // A sample frame is every 30th tick (30, 60, 90…), or every frame while the quick wheel is
        // held, so the wheel's icons refresh continuously while it is open.
        bool sampleFrame = _worldIconTick % 30 == 0 || Fable2Input.QuickWheelHeld;
        bool hudValid = _hud != null && GodotObject.IsInstanceValid(_hud);
        // The costly stand/resolve pass runs only when something can have changed: a guest frame,
        // a sample frame, either menu held, a new override generation, or a HUD that has no
        // ElementActive array yet, as on its first frame after being built.
        bool feed = guestFrame || sampleFrame || Fable2Input.QuickWheelHeld || Fable2Input.SpellsMenuHeld
            || _hudOverrideGeneration != Engine_UiHudOverrides.Generation || (hudValid && _hud.ElementActive == null);
        long feedStart = Stopwatch.GetTimestamp();

        Engine_UiScreen screen = _hudScreen;
        if (feed && screen != null && screen.Nodes != null && screen.Nodes.Length > 0)
        {
            // A new screen needs a new stand, and the resolver is dropped so it is rebuilt against
            // the new screen below and its old Drawn array is not passed into Stand.
            if (_hudStand == null || !ReferenceEquals(_hudStand.Screen, screen))
            {
                _hudStand = new Engine_UiHudStand(screen);
                _hudResolve = null;
            }
            int count = screen.Nodes.Length;
            // These buffers live in fields across frames, so they are cleared to zero/false before
            // the stated slides are folded in.
            int[] statedSlides = Buffer<int>(ref _hudStatedSlides, count);
            bool[] statedPlays = Buffer<bool>(ref _hudStatedPlays, count);
            Array.Clear(statedSlides, 0, count);
            Array.Clear(statedPlays, 0, count);
            FoldStatedHudSlides(statedSlides, statedPlays);
            ApplyHudSlideOverrides(statedSlides, HudLocalPlayer);
            // Stored in a field so the StatedPlay delegate handed to Stand reads this frame's
            // flags.
            _statedPlays = statedPlays;
            StateJobMultiplier(_hudStand);

            long standStart = Stopwatch.GetTimestamp();
            // The ??= builds the delegate once and reuses it on later frames. On the first feed
            // after a screen change _hudResolve is null, so Stand gets no Drawn array.
            _hudStand.Stand(_hudAddress, statedSlides, _hudResolve?.Drawn, HudBehaviourClock.ElapsedMilliseconds,
                _statedPlayTest ??= new Func<int, bool>(StatedPlay), HudMeterTimes());
            _hudStandTicks += Stopwatch.GetTimestamp() - standStart;

            _hudResolve ??= new Engine_UiElementResolve(screen);
            int[] slides = Buffer<int>(ref _hudSlides, count);
            // Slides and activity are copied into held buffers, so ApplyHudHold and _hud work on
            // these copies instead of the stand's own arrays.
            Array.Copy(_hudStand.Slides, slides, count);
            bool[] active = Buffer<bool>(ref _hudActive, count);
            Array.Copy(_hudStand.Active, active, count);
            float?[] stated = Buffer<float?>(ref _hudStated, count);
            Array.Clear(stated, 0, count);
            ApplyHudHold(ref _hudHold, ref _hudHoldKey, screen, slides, active, stated, HudLocalPlayer);

            long resolveStart = Stopwatch.GetTimestamp();
            // Animation is advanced before Apply so the applied slides, activity and opacity land
            // on this frame's animated state.
            _hudResolve.Animate(_hudStand.Animated, _hudStand.Closed);
            _hudResolve.Apply(slides, active, stated, _hudStand.SwitchedOn);
            _hudResolveTicks += Stopwatch.GetTimestamp() - resolveStart;

            // Icon widgets are sampled only on sample frames; the second widget is sampled too in
            // split view or while a second-player hold prompt is pending.
            if (sampleFrame)
            {
                uint[] textures = HudTextures(_hudStand);
                _worldIcons.Sample(_hudResolve.Drawn, _hudStand.Texts, textures);
                if ((Engine_Views.Split || _holdPromptTwo.HasValue)
                    && _worldIconsTwo != null && GodotObject.IsInstanceValid(_worldIconsTwo))
                {
                    _worldIconsTwo.Sample(_hudResolve.Drawn, _hudStand.Texts, textures);
                }
            }

            if (hudValid)
            {
                ObserveHudBehaviours(screen, slides);
                _hud.Resolve = _hudResolve;
                _hud.LiveSlides = slides;
                _hud.ActiveInputs = active;
                _hud.StatedOpacity = stated;
                // Textures are rebuilt on sample frames, when there are none yet, or when any of
                // the stand, override, registry, mod-wheel or wheel-item generations no longer
                // match the recorded ones.
                if (sampleFrame || _hud.LiveTextures == null || _hudTexturesGeneration != _hudStand.Generation
                    || _hudOverrideGeneration != Engine_UiHudOverrides.Generation
                    || _hudRegistryTexturesGeneration != _hud.Values.RegistryGeneration
                    || ModWheelIconsStale || _wheelItemsTexturesGeneration != _wheelItems.Generation)
                {
                    _hudRegistryTexturesGeneration = _hud.Values.RegistryGeneration;
                    _wheelItemsTexturesGeneration = _wheelItems.Generation;
                    _hud.LiveTextures = ModWheelIcons(screen, HudTextures(_hudStand));
                }
                _hud.LiveTransform = _hudStand.Transform;
                Engine_UiHudHold hold = _hudHold;
                // A hold with at least one owner layers its transforms over the stand's transform;
                // without owners the stand's transform is used as is.
                if (hold != null && hold.OwnerCount > 0)
                    _hud.LiveTransform = hold.Transforms(_hud.LiveTransform);
                _hud.LiveTexts = ModWheelTexts(screen, _wheelItems.Texts(screen.Document, _hudStand.Texts));
                bool[] shown = Buffer<bool>(ref _hudShown, count);
                // An element counts as shown only when drawn and above 0.01 opacity, so a fading
                // element at 0.005 is already treated as hidden. Assigning ElementActive also
                // clears the "no ElementActive" trigger for the next feed.
                for (int index = 0; index < count; index++)
                    shown[index] = _hudResolve.Drawn[index] && _hudResolve.Opacity[index] > 0.01f;
                _hud.ElementActive = shown;
                DrivePlayerTwoExperience();
                DrivePlayerTwoHud();
                ShareHudFeed();
            }

            _hudFeedTicks += Stopwatch.GetTimestamp() - feedStart;
            _hudFeedFrames++;
            // Timing is reported once at least 1800 feed frames have passed, on a sample frame.
            // For example with Frequency 10,000,000, 180,000,000 ticks over 1800 frames gives
            // 18,000 ms in total, or 10 ms per frame.
            if (sampleFrame && _hudFeedFrames >= 1800)
            {
                double perFrame = _hudFeedTicks * 1000d / Stopwatch.Frequency / _hudFeedFrames;
                double scale = 1000d / Stopwatch.Frequency / _hudFeedFrames;
                GD.Print($"[hud] feed split/frame: stand {_hudStandTicks * scale:0.00}ms, " + $"resolve {_hudResolveTicks * scale:0.00}ms");
                _hudStandTicks = 0L;
                _hudResolveTicks = 0L;
                GD.Print($"[hud] feed {perFrame:0.00}ms/frame over {_hudFeedFrames} frame(s), {count} element(s)");
                _hudFeedTicks = 0L;
                _hudFeedFrames = 0;
            }
        }

        // Input handling runs on every frame with a valid HUD, including frames that skipped the
        // feed.
        if (hudValid && _hudScreen != null)
        {
            FollowTouchHud();
            // Pressed, released and held are handled as exclusive cases. Opening resets the sector
            // to -1 so the first pointed sector is always posted.
            if (Fable2Input.QuickWheelPressed)
            {
                HostBridge.PostFrontEndAction("QuickWheel:open");
                _wheelSector = -1;
                _wheelInGroup = false;
            }
            else if (Fable2Input.QuickWheelReleased)
            {
                HostBridge.PostFrontEndAction("QuickWheel:close");
            }
            else if (Fable2Input.QuickWheelHeld)
            {
                // While the mod wheel is open its own buttons take accept, and the pointer click
                // select further down is suppressed.
                bool modWheelOpen = ModWheel.Open;
                if (modWheelOpen)
                {
                    FollowModWheelButtons();
                }
                else if (Fable2Input.MenuAcceptPressed)
                {
                    HostBridge.PostFrontEndAction("QuickWheel:select");
                    NoteWheelSelect(_wheelSector);
                }
                else if (Fable2Input.MenuAcceptReleased)
                {
                    HostBridge.PostFrontEndAction("QuickWheel:release");
                }
                else if (Fable2Input.MenuBackPressed)
                {
                    HostBridge.PostFrontEndAction("QuickWheel:back");
                    _wheelInGroup = false;
                    ForgetWheelPointing();
                }

                Vector2 stick = GameInput.LeftStick;
                bool clicked = false;
                Vector2? pointer = Engine_UiPointer.Canvas;
                // A pointer over the canvas steers the wheel in place of the stick once it is more
                // than a third of the radius from the wheel's centre. For bounds of 300×240 the
                // radius is 120, so the pointer must be over 40 units away; the offset is
                // normalised to a stick-like unit direction.
                if (pointer.HasValue && Engine_UiTheme.FindByName(_hud, ExpressionWheelNode) is Node3D wheel)
                {
                    Rect2? bounds = Engine_UiPointer.CanvasBounds(wheel);
                    if (bounds.HasValue)
                    {
                        Vector2 centre = new Vector2(wheel.GlobalPosition.X, wheel.GlobalPosition.Y);
                        Vector2 offset = pointer.Value - centre;
                        float radius = Mathf.Min(bounds.Value.Size.X, bounds.Value.Size.Y) * 0.5f;
                        if (radius > 0f && offset.Length() > radius / 3f)
                            stick = offset.Normalized();
                        // A wheel click marks the mouse down; once the left button is no longer
                        // pressed, a single release is posted and the mark is cleared.
                        if (Engine_UiPointer.TakeLeft())
                        {
                            _wheelMouseDown = true;
                            clicked = true;
                        }
                        else if (_wheelMouseDown && !Input.IsMouseButtonPressed(MouseButton.Left))
                        {
                            _wheelMouseDown = false;
                            HostBridge.PostFrontEndAction("QuickWheel:release");
                        }
                    }
                }

                // A negative sector means no direction; only a change of sector is posted, so
                // holding one direction sends one point action.
                int sector = WheelSector(stick);
                if (sector >= 0 && sector != _wheelSector)
                {
                    _wheelSector = sector;
                    HostBridge.PostFrontEndAction($"QuickWheel:point:{sector}");
                }
                if (clicked && !modWheelOpen)
                {
                    HostBridge.PostFrontEndAction("QuickWheel:select");
                    NoteWheelSelect(_wheelSector);
                }
            }

            // The second wheel is handled only in local co-op with a second pad index of 1 or
            // more, and it follows the second stick only, with no pointer path.
            if (CoopSession.LocalCoop && Fable2Input.PlayerTwoPad >= 1)
            {
                if (Fable2Input.QuickWheelTwoPressed)
                {
                    HostBridge.PostFrontEndAction("QuickWheel:2:open");
                    _wheelSectorTwo = -1;
                }
                else if (Fable2Input.QuickWheelTwoReleased)
                {
                    HostBridge.PostFrontEndAction("QuickWheel:2:close");
                }
                else if (Fable2Input.QuickWheelTwoHeld)
                {
                    if (ModWheel.IsOpen(2))
                        FollowModWheelButtonsTwo();
                    else if (Fable2Input.WheelTwoAcceptPressed)
                        HostBridge.PostFrontEndAction("QuickWheel:2:select");
                    else if (Fable2Input.WheelTwoAcceptReleased)
                        HostBridge.PostFrontEndAction("QuickWheel:2:release");
                    else if (Fable2Input.WheelTwoBackPressed)
                        HostBridge.PostFrontEndAction("QuickWheel:2:back");

                    int sectorTwo = WheelSector(Fable2Input.LeftStickTwo);
                    if (sectorTwo >= 0 && sectorTwo != _wheelSectorTwo)
                    {
                        _wheelSectorTwo = sectorTwo;
                        HostBridge.PostFrontEndAction($"QuickWheel:2:point:{sectorTwo}");
                    }
                }
            }

            if (Fable2Input.SpellsMenuPressed)
            {
                HostBridge.PostFrontEndAction("SpellsMenu:open");
            }
            else if (Fable2Input.SpellsMenuReleased)
            {
                HostBridge.PostFrontEndAction("SpellsMenu:close");
            }
            else if (Fable2Input.SpellsMenuHeld)
            {
                // Vertical input wins over horizontal: MenuDirection -1 with MenuHorizontal 1
                // yields "up".
                string direction = Fable2Input.MenuDirection < 0 ? "up"
                    : Fable2Input.MenuDirection > 0 ? "down"
                    : Fable2Input.MenuHorizontal < 0 ? "left"
                    : Fable2Input.MenuHorizontal > 0 ? "right"
                    : null;
                // Any direction is re-posted each held frame; when input returns to neutral after
                // a direction, one release is posted and the flag is cleared.
                if (direction != null)
                {
                    HostBridge.PostFrontEndAction("SpellBlade:" + direction);
                    _spellBladeHeld = true;
                }
                else if (_spellBladeHeld)
                {
                    HostBridge.PostFrontEndAction("SpellBlade:release");
                    _spellBladeHeld = false;
                }
                if (Fable2Input.MenuAcceptPressed)
                    HostBridge.PostFrontEndAction("SpellBlade:copydown");
                Engine_UiSpellAssign.SecondaryAction secondary = Engine_UiSpellAssign.SecondaryPressed(Fable2Input.MenuFlipPressed, Fable2Input.MenuEquipPressed);
                if (secondary != Engine_UiSpellAssign.SecondaryAction.None)
                    _spells.WheelSecondary(secondary);
                _spells.WheelPointer();
            }
        }

        // Tracking for the second widget is split-only, while driving it also happens when a
        // second-player hold prompt is pending.
        bool splitTrack = Engine_Views.Split && _worldIconsTwo != null && GodotObject.IsInstanceValid(_worldIconsTwo);
        bool driveTwo = (Engine_Views.Split || _holdPromptTwo.HasValue)
            && _worldIconsTwo != null && GodotObject.IsInstanceValid(_worldIconsTwo);

        // Player one passes null for the second Drive argument and skips tracking when there is no
        // pooled canvas.
        if (_worldIcons.Lit > 0)
        {
            _worldIcons.Drive(GameInput.AHeld, null);
            Dictionary<int, Vector2> canvas = _pooledCanvas;
            if (canvas != null)
                _worldIcons.TrackProjected(canvas, splitTrack);
        }
        if (driveTwo && _worldIconsTwo.Lit > 0)
        {
            (float twoHold, bool twoHeld) = Fable2Bridge.GetPlayerTwoHold();
            _worldIconsTwo.Drive(twoHeld, twoHold * 100f);
            // Unlike player one, player two still tracks with an empty canvas when none is pooled.
            _worldIconsTwo.TrackProjected(_pooledCanvasTwo ?? new Dictionary<int, Vector2>(), true);
        }
    }

    /// <summary>
    /// Does nothing without a presentation or while a live toast exists, so repeated calls build it
    /// once. The toast sits under its own mount at z 9000 before being mounted as a HUD widget.
    /// </summary>
    private void BuildAchievementToast()
    {
        if (_presentation == null || (_toast != null && GodotObject.IsInstanceValid(_toast)))
            return;
        _toast = new Engine_AchievementToast { Name = "AchievementToast", Theme = _presentation.Theme };
        _toastMount = new Node3D { Name = "ToastMount", Position = new Vector3(0f, 0f, 9000f) };
        _toastMount.AddChild(_toast);
        MountHudWidget("AchievementToast", false, _toastMount);
    }

    /// <summary>
    /// Requests are drained after Drive and only logged; nothing here opens an achievements screen.
    /// </summary>
    private static void DriveAchievements()
    {
        Engine_Achievements.Drive();
        int requests = Engine_Achievements.TakeUiRequests();
        if (requests > 0)
            GD.Print($"[achievements] the guest asked for the achievements UI ({requests}x) — " + "the list is the pause menu's Achievements tab");
    }

    /// <summary>
    /// A row is considered only while the screen menu is open at depth 0. On the abilities screen a
    /// row the guest cannot highlight is replaced by its nearest ancestor that is highlightable
    /// with EventType 301, or by null when that ancestor is the root.
    /// </summary>
    private void StateHighlightedRow()
    {
        Engine_UiScreenMenu screenMenu = _screenMenu;
        Engine_FrontEndMenuView screenView = _screenMenuView;
        Engine_UiExpandableMenu.Item row = screenMenu != null && screenView != null && screenView.OpenedDepth == 0
            ? screenMenu.Script.Highlighted
            : null;

        if (row != null && !row.GuestHighlightable && _screenMenu != null && _screenMenu.ScreenId == Engine_UiScreenInput.AbilitiesScreenId)
        {
            Engine_UiExpandableMenu.Item parent = row.Parent;
            while (parent != null && (!parent.GuestHighlightable || parent.EventType != 301))
                parent = parent.Parent;
            row = parent != null && parent.Parent != null ? parent : null;
        }

        uint screenId = row != null && row.GuestHighlightable ? _screenMenu.ScreenId : 0u;
        // The row id packs IdHigh into the upper 16 bits: IdHigh 2 and IdLow 5 give 131077.
        int rowId = row == null ? 0 : (row.IdHigh << 16) + row.IdLow;
        string label = row?.StatedLabel ?? row?.TextTag ?? string.Empty;
        // The key is empty whenever nothing is highlightable, so repeated "no row" states are sent
        // once and any change of screen, name, type, id or label sends a new state.
        string key = screenId == 0u ? string.Empty : $"{screenId}|{row.Name}|{row.EventType}|{rowId}|{label}";
        if (key == _statedRowKey)
            return;
        _statedRowKey = key;
        Engine_UiSource.Current.StateHighlightedRow(screenId, row != null ? row.EventType : 0, rowId,
            screenId == 0u ? string.Empty : row.Name, screenId == 0u ? string.Empty : label);
    }

    /// <summary>
    /// The fold is the screen id and its depth (negative clamped to 0) while the view is visible,
    /// else (0, 0).
    /// </summary>
    private void StateScreenListFold()
    {
        Engine_UiScreenMenu screenMenu = _screenMenu;
        Engine_FrontEndMenuView view = _screenMenuView;
        (uint, uint) fold = screenMenu != null && view != null && view.Visible
            ? (screenMenu.ScreenId, (uint)Math.Max(0, view.Depth))
            : (0u, 0u);
        if (fold.Item1 == _statedFold.Item1 && fold.Item2 == _statedFold.Item2)
            return;
        // When the screen changes, the old screen's depth is first set back to 0 if it was folded,
        // so moving from (5, 2) to (7, 1) states (5, 0) then (7, 1).
        if (_statedFold.Item1 != fold.Item1 && _statedFold.Item2 != 0u)
            Fable2UiSource.Active.StateListFoldDepth(_statedFold.Item1, 0u);
        _statedFold = fold;
        Fable2UiSource.Active.StateListFoldDepth(fold.Item1, fold.Item2);
    }

    /// <summary>
    /// Front-end fold depth is stated under screen id 1010, and as 0 whenever the menu is not shown
    /// or has no view.
    /// </summary>
    private void StateFrontEndFold(bool shown)
    {
        Engine_FrontEndMenuView view = _menuView;
        uint depth = shown && view != null ? (uint)Math.Max(0, view.Depth) : 0u;
        if (depth == _statedFrontEndFold)
            return;
        _statedFrontEndFold = depth;
        Fable2UiSource.Active.StateListFoldDepth(1010u, depth);
    }

    /// <summary>
    /// Polls at most every 2 seconds of accumulated delta, and only when the host reports an ABI
    /// version.
    /// </summary>
    private void ReportPumpHealth(double delta)
    {
        _pumpPoll += delta;
        if (_pumpPoll < 2d)
            return;
        _pumpPoll = 0d;
        if (!HostBridge.TryGetAbiVersion().HasValue)
            return;
        (ulong ticks, ulong drained, uint queued) = HostBridge.GuestTickPump();
        // Logs only when the queued count changes; ticks since the last change are counted from
        // that report, so 500 ticks now after 420 at the last report prints +80.
        if (queued == _pumpQueued)
            return;
        ulong sinceReport = ticks - _pumpTicksAtReport;
        _pumpQueued = queued;
        _pumpTicksAtReport = ticks;
        GD.Print($"[guest-pump] queued {queued}, drained {drained}, ticks {ticks} " + $"(+{sinceReport} since the last change)");
    }

    /// <summary>
    /// A pause view that is missing while a pause presentation of the right name is still drawn is
    /// rebuilt from that node before anything else.
    /// </summary>
    private bool DrivePauseMenu(double delta)
    {
        if (_pauseView == null && _presentation != null && _pauseAddress != 0u
            && _drawn.TryGetValue(_pauseAddress, out Engine_UiDrawnPresentation retired)
            && retired.Name == PausePresentation && GodotObject.IsInstanceValid(retired.Node))
        {
            GD.Print("[game-ui] pause list not standing: rebuilt after retire");
            AdoptPauseMenu(retired.Node, _pauseAddress);
        }
        if (_pauseView == null || _pauseMenu == null)
            return false;

        Engine_UiModel.PauseState? pause = HostBridge.GetPauseState();
        // rootActive needs the guest's root to be active; onRoot needs it to be on screen id 0.
        // Both require the pause tree up and the UI revealed.
        bool rootActive = _pauseTreeUp && IsRevealed && pause.HasValue && pause.Value.RootActive;
        bool onRoot = _pauseTreeUp && IsRevealed && pause.HasValue && pause.Value.ScreenId == 0u;
        _pauseView.Visible = onRoot;
        if (!onRoot)
            _pauseView.CloseMenus();
        DrivePauseBanner(pause);

        // The pause book stands in for the drawn presentation, which is hidden, and on the root
        // screen it receives the minimap positions, markers and map key each frame.
        if (_pauseBook != null && GodotObject.IsInstanceValid(_pauseBook))
        {
            _pauseBook.Visible = onRoot;
            if (_drawn.TryGetValue(_pauseAddress, out Engine_UiDrawnPresentation presentation))
            {
                Node3D node = presentation.Node;
                if (node != null && GodotObject.IsInstanceValid(node))
                    node.Visible = false;
                if (onRoot)
                {
                    Engine_UiPauseMinimap.Statements minimap = Engine_UiPauseMinimap.State(
                        _pauseBook.AuthoredPosition("Foreground.Pages.Contents.MiniMap.Bowerstone"), HostBridge.GetMapMarkers());
                    _pauseBook.HostValues = _pauseMapKey.Texts(_pauseAddress);
                    _pauseBook.HostTextures = _pauseMapKey.Textures(_pauseAddress);
                    _pauseBook.HostPositions = minimap.Positions;
                    _pauseBook.HostRotations = minimap.Rotations;
                    _pauseBook.HostActive = minimap.Active;
                    _pauseBook.PresentationAddress = _pauseAddress;
                    _pauseBook.SetRest();
                    _pauseBook.SetMarkers(minimap.Markers, "Foreground.Pages.Contents.MiniMap", -2.9f);
                }
            }
        }

        // An open list book takes the frame: it is closed once the root stops being active,
        // otherwise it hides the pause view, swallows back and is driven at the presentation
        // node's depth, or 0 when no node stands.
        Engine_UiListBookScreen listBook = OpenListBook;
        if (listBook != null && HostBridge.IsInGame)
        {
            if (!rootActive)
            {
                listBook.Close();
            }
            else
            {
                _pauseView.Visible = false;
                Fable2Input.PauseMenuSwallowsBack = true;
                float depth = _drawn.TryGetValue(_pauseAddress, out Engine_UiDrawnPresentation standing) && GodotObject.IsInstanceValid(standing.Node)
                    ? standing.Node.Position.Z
                    : 0f;
                PointerPage(listBook.Book);
                if (listBook.Drive(Fable2Input.MenuDirection, Fable2Input.MenuAcceptPressed || PointerList(listBook.View),
                        Fable2Input.MenuBackPressed, Fable2Input.MenuFlipPressed, delta, depth))
                    ReportMenuView(listBook.View);
                return true;
            }
        }

        // Back is swallowed while a submenu is open or the menu can collapse, so it closes that
        // level instead of leaving the pause menu.
        Fable2Input.PauseMenuSwallowsBack = rootActive && ((_pauseView.Menu?.CanCollapse ?? false) || _pauseView.OpenedDepth > 0);
        if (!rootActive)
        {
            // Bits 1, 2 and 4 record tree, revealed and root; tree up and revealed with the root
            // inactive gives 3. Only a change is logged, and resetting to -1 once active lets the
            // next drop log again.
            int said = (_pauseTreeUp ? 1 : 0) | (IsRevealed ? 2 : 0) | (pause.HasValue && pause.Value.RootActive ? 4 : 0);
            if (_pauseStandingSaid != said)
            {
                _pauseStandingSaid = said;
                GD.Print($"[game-ui] pause list not standing — tree {_pauseTreeUp} " + $"revealed {IsRevealed} root {pause.HasValue && pause.Value.RootActive}");
            }
            return false;
        }
        _pauseStandingSaid = -1;

        uint tabs = Fable2Bridge.PauseTabsAvailable();
        // A co-op client is offered every tab; Kick is offered only to a host with a standing
        // remote peer, not in local co-op.
        if (CoopSession.IsClient)
            tabs = uint.MaxValue;
        bool canKick = CoopSession.Side == CoopSession.Role.Host && CoopSession.PeerStanding && !CoopSession.LocalCoop;
        if (_pauseMenu.SetAvailable("Kick", canKick))
            _pauseView.Refresh();
        // Tab availability is applied only when the mask changes, and the view refreshes only if
        // an entry's availability changed.
        if (tabs != _pauseTabsMask)
        {
            _pauseTabsMask = tabs;
            if (Engine_PauseMenu.ApplyTabAvailability(_pauseMenu, tabs))
            {
                _pauseView.Refresh();
                GD.Print($"[game-ui] pause tabs available: 0x{tabs:X} " + $"({_pauseMenu.Visible.Count} entries offered)");
            }
        }

        _pauseView.Navigate(Fable2Input.MenuDirection, delta);
        bool pointed = PointerList(_pauseView);
        ReportMenuView(_pauseView);
        string menuName = "pause-root";
        Engine_UiModMenus.Focus(_pauseView, menuName, Engine_UiCommandList.Pause);
        // Row actions get first claim on the input; when one handles it, accept and back are not
        // processed further.
        if (DriveRowActionsOn(_pauseView.OpenedMenuName ?? menuName, _pauseView.Menu?.Highlighted, _pauseView, 0u, Engine_UiCommandList.Pause))
            return true;

        // When the view has no level to close, back is handed to the mod menus.
        if (Fable2Input.MenuBackPressed)
        {
            if (_pauseView.Back())
                Cue(false, "cancel");
            else
                Engine_UiModMenus.Back(_pauseView);
        }
        // Without an accept press or a pointer click the frame ends here after navigation.
        if (!Fable2Input.MenuAcceptPressed && !pointed)
            return true;

        // The highlighted row is captured before Activate so the mod menus receive the row that
        // was highlighted when accept was pressed.
        Engine_UiExpandableMenu.Item highlighted = _pauseView.Menu?.Highlighted;
        string command = _pauseView.Activate();
        if (Engine_UiModMenus.Activated(_pauseView, menuName, highlighted, command, Engine_UiCommandList.Pause, false))
            return true;
        GD.Print("[game-ui] pause A on '" + (_pauseMenu.Highlighted?.Name ?? "(none)") + "' → "
            + (command == null ? "null (group toggle / opens / no highlight)" : "'" + command + "'"));
        if (command == null)
            return true;

        // Any command chosen from the pause list cancels a pending quit to the desktop.
        if (_quitToDesktopPending)
        {
            _quitToDesktopPending = false;
            GD.Print("[game-ui] a pending quit to the desktop was cancelled — the pause list took another choice, so the guest's box was answered 'no'");
        }
        string rowName = _pauseMenu.Highlighted?.Name ?? string.Empty;
        Engine_UiCommandResult result = Engine_UiCommands.Run(command,
            new Engine_UiCommandContext(Engine_UiCommandList.Pause, menuName, rowName, Engine_UiModMenus.MenuPlayer,
                Engine_UiTemplates.MenuOwner(menuName, rowName)) { View = _pauseView });
        // A default outcome means no verb matched the command; it is logged and nothing else
        // happens.
        if (result.Outcome == default)
            GD.Print("[game-ui] pause entry '" + command + "' names no verb; nothing runs it");
        return true;
    }

    /// <summary>
    /// Packs queued count (from bit 34), showing count (from bit 2), the enabled flag (bit 1) and
    /// the income flag (bit 0) into one long, and logs only when that value changes.
    /// </summary>
    private void TraceWorldIcons()
    {
        if (!HostBridge.IsInGame)
            return;
        HostBridge.WorldIcons? found = HostBridge.GetWorldIcons(16);
        if (!found.HasValue)
            return;
        HostBridge.WorldIcons icons = found.Value;

        long state = (long)icons.Queued << 34 | (long)icons.Showing << 2 | (icons.Enabled ? 2L : 0L) | (icons.IncomeIcons ? 1L : 0L);
        if (_worldIconState == state)
            return;
        _worldIconState = state;

        string line = $"[game-ui] world icons: channel {(icons.Enabled ? "ENABLED" : "DISABLED — the HUD load found no 16 children under its 'WorldIcons' slot (sub_828254D8)")}, "
            + $"income icons {(icons.IncomeIcons ? "on" : "OFF — ShowIncomeIcon is clear, so a payout is never labelled income")}, {icons.Queued} queued, {icons.Showing} LIT on the guest's own elements";
        // The first type is shown only when something is queued, with a label for types 37 and 36.
        string firstType = icons.Queued <= 0
            ? string.Empty
            : $" (first type {icons.Types[0]}{(icons.Types[0] == 37u ? " = property income" : icons.Types[0] == 36u ? " = gold change" : string.Empty)})";
        GD.Print(line + firstType);
    }

    /// <summary>
    /// Screens without a template or preview anchor fall back to the fixed model path.
    /// </summary>
    private static string PreviewAnchor(uint screenId)
    {
        Engine_UiScreenTemplate template = Engine_UiTemplates.Screen(screenId);
        if (template == null || string.IsNullOrEmpty(template.PreviewAnchor))
            return "Foreground.Book.Pages.Page1.Contents.ModelHider.model_proxy.model";
        return template.PreviewAnchor;
    }

    /// <summary>
    /// The outfit id is parsed from an "Inventory:outfit:&lt;id&gt;" command, so
    /// "Inventory:outfit:42" gives 42 and any other or non-numeric command gives 0.
    /// </summary>
    private Fable2Bridge.UiPreviewObject? OutfitTryOn(Engine_UiExpandableMenu.Item row)
    {
        string command = row?.Command;
        uint outfit = command != null && command.StartsWith("Inventory:outfit:", StringComparison.Ordinal)
            && uint.TryParse(command.Substring("Inventory:outfit:".Length), out uint parsed)
            ? parsed
            : 0u;
        uint body = Fable2Bridge.ClothingMannequin().GetValueOrDefault();
        // A try-on is posted whenever a mannequin exists and the outfit or mannequin changed,
        // including a change to outfit 0 when leaving outfit rows.
        if (body != 0u && (outfit != _triedOn || body != _triedOnBody))
            HostBridge.PostFrontEndAction($"Inventory:tryon:{outfit}");
        _triedOn = outfit;
        _triedOnBody = body;
        // A preview is returned only with both an outfit and a mannequin, turned π/2 about Y at
        // the mannequin scale.
        if (outfit == 0u || body == 0u)
            return null;
        return new Fable2Bridge.UiPreviewObject(EquipmentScreenId, 0u, body, Vector3.Zero,
            new Vector3(0f, Mathf.Pi / 2f, 0f), MannequinScale, 0, 0u);
    }
}
