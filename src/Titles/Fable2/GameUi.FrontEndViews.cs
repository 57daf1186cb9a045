/*
 * Builds the front-end and pause UI and keeps it in step with the guest. _Ready runs once: it puts
 * a hidden SubViewportContainer on its own canvas layer, places the presentation host in that
 * viewport, connects string-database changes to every consumer and registers GUI natives by name.
 * FollowGuest maps the guest's front-end screen onto a shipped presentation, and LeaveFrontEnd
 * takes those views down again. The Adopt methods build owned Godot views (main menu, gender card,
 * save cards, warning box, pause menu) from pattern-book art. When a mirror tree exists, they hide
 * the guest's matching art so only one copy is drawn. DriveGuestDialog and DrivePauseBanner read
 * guest state on each call and update the owned dialog box and pause banner to match.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;


public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{

    public override void _Ready()
    {
        // Godot runs nodes with lower process priority values first, so this node processes after
        // nodes with smaller values.
        ProcessPriority = 875;
        PutPhotoModeOnModWheel();
        // The sender argument is dropped; only the direction reaches MoveCue.
        Engine_FrontEndMenuView.Moved = (_, direction) => MoveCue(direction);
        string dataPath = Engine_GameData.Resolve();
        // An empty resolved path means no game data. The node is then left without a viewport,
        // presentation host or loading screen, and the methods below that null-check _presentation
        // do nothing.
        if (dataPath.Length == 0)
        {
            GD.PushWarning("[game-ui] no game data; UI not shown.");
            return;
        }
        Engine_UiNetworkSource.ModsRoot = Assets.Engine_GameAssets.ModsRoot;

        CanvasLayer layer = new CanvasLayer { Name = "UiLayer", Layer = 5 };
        AddChild(layer);
        // The container starts hidden and ignores the mouse, so the UI neither shows nor catches
        // pointer input until it is revealed. Stretch makes the viewport follow the container's
        // size.
        _container = new SubViewportContainer
        {
            Name = "UiView",
            Stretch = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        _container.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(_container);

        // The viewport is created with updates disabled, so nothing is rendered into it until its
        // update mode changes.
        _viewport = Engine_UiSceneBuilder.CreateCanvasViewport("UiViewport", SubViewport.UpdateMode.Disabled);
        _container.AddChild(_viewport);

        _uiCameraMount = new Node3D { Name = "UiCameraMount" };
        _viewport.AddChild(_uiCameraMount);
        _uiCamera = Engine_UiSceneBuilder.ActivateCamera(_uiCameraMount, false);
        // The host loads from the resolved data path and starts on the current Screen, with no
        // framing camera and no mirror-tree mount.
        _presentation = new Engine_UiPresentationHost
        {
            Name = "Presentation",
            GameDataRoot = dataPath,
            StartScreen = Screen,
            UseFramingCamera = false,
            MountMirrorTree = false
        };
        _viewport.AddChild(_presentation);
        // One handler updates every string consumer: the loading screen and HUD only if they
        // already exist, and the static location and inventory sources always. A null database is
        // passed through unchanged, and text banks are warmed only while in game.
        Action<Engine_BabelDatabase?> adoptStrings = newStrings =>
        {
            if (_loading != null)
            {
                _loading.Strings = newStrings;
            }
            if (_hud != null)
            {
                _hud.Values.Strings = newStrings;
            }
            GameWhereabouts.Strings = newStrings;
            Engine_UiInventorySource.Strings = newStrings;
            if (HostBridge.IsInGame)
            {
                WarmTextBanks();
            }
        };
        _presentation.StringsChanged += adoptStrings;
        // Strings already loaded when the handler is attached are applied at once, so consumers
        // don't wait for the next change event.
        if (_presentation.Strings is { } launchStrings)
        {
            adoptStrings(launchStrings);
        }

        _presentation.PatternBooksRetired += OnPatternBooksRetired;

        _books.Host = _presentation;
        // The registry is read through a delegate, so it yields null until the HUD exists and
        // follows any later replacement of _hud.
        _books.Registry = () => _hud?.Values;
        _books.BehaviourFired = PostPresentationEvent;


        _spells.Host = _presentation;
        // Both list books share one host, book set and command handler. Only commands with the
        // ordinal 'Net:' prefix do anything: for example, 'Net:join' dispatches 'join', and every
        // other command is ignored.
        foreach (Engine_UiListBookScreen listBook in new[] { _multiplayer, _modsBook })
        {
            listBook.Host = _presentation;
            listBook.Books = _books;
            listBook.Action = command =>
            {
                if (command.StartsWith("Net:", StringComparison.Ordinal))
                {
                    DispatchNetwork(command.Substring("Net:".Length));
                }
            };
        }
        _hostPageBook.Host = _presentation;
        _hostPageBook.Books = _books;
        // Only the exact command 'HostBox:accept' answers true; any other command answers false.
        _hostPageBook.Action = command =>
            Engine_UiHostBoxes.Answer(command == "HostBox:accept");
        RegisterCommands();
        _guiNatives.Register("@FrontEnd.SaveCard", _frontEndStated.SaveCard);
        _guiNatives.Register("@FrontEnd.Dialog", _frontEndStated.OpenDialog);
        _guiNatives.Register("@CoopPicker.Open", StateCoopPickerOpen);

        _guiNatives.Register("@ExpressionWheel.Item", _wheelItems.State);
        _guiNatives.Register("@PauseMap.Key", _pauseMapKey.State);
        _guiNatives.Register("@PickBox.Init", Engine_UiPickBoxes.Init);
        _guiNatives.Register("@PickBox.Set", Engine_UiPickBoxes.Set);
        _guiNatives.Register("ShowCreditsScreen", StartCreditsRoll);

        // _showing holds the presentation name now up. FollowGuest compares against it to skip
        // reshowing the same screen, and LeaveFrontEnd treats null as already taken down.
        _showing = Screen;

        BuildAchievementToast();

        if (HostBridge.IsInGame)
        {
            EnsureRebuiltHud();
        }

        // The main menu is adopted here only when the starting screen matches the main menu's
        // presentation name, compared case-insensitively.
        if (string.Equals(Screen, Engine_UiFrontEndScreens.PresentationFor(Engine_UiModel.FrontEndScreen.MainMenu),
            StringComparison.OrdinalIgnoreCase))
        {
            AdoptMenu();
        }

        // The loading screen and fade are children of this node, not of the hidden container, so
        // they don't depend on its visibility. The loading screen is created after adoptStrings
        // was attached, so it copies the current strings directly and receives later changes
        // through the handler.
        _loading = new GameLoadingScreen
        {
            Name = "LoadingScreen",
            Resolver = path => _presentation?.LoadTexture(path),
            Fonts = _presentation?.Fonts,
            Strings = _presentation?.Strings
        };
        AddChild(_loading);
        _fade = new Engine_UiScreenFade { Name = "ScreenFade" };
        AddChild(_fade);
        GD.Print($"[game-ui] built '{Screen}' from {dataPath} " +
                 "in its own viewport (hidden until the logos end)");
    }

    /// <summary>
    /// A screen with no presentation name means the guest has left the front end; teardown happens
    /// only if the front-end GUI is also down. Otherwise the owned book is driven, the menu
    /// prebuilt, the mirror hidden, and the named presentation shown at sceneSlide unless it is
    /// already showing.
    /// </summary>
    public void FollowGuest(Engine_UiModel.FrontEndScreen screen, int sceneSlide)
    {
        if (_presentation == null)
        {
            return;
        }
        string? name = Engine_UiFrontEndScreens.PresentationFor(screen);
        if (name == null)
        {
            if (!HostBridge.FrontEndGuiIsUp)
            {
                LeaveFrontEnd();
            }
            return;
        }
        // DriveFrontEnd reports whether an owned book stands for this screen. That result steers
        // the prebuild and also suppresses the missing-template notice.
        bool guestBook = _books.DriveFrontEnd(name);
        PrebuildMenuAtTitle(name, guestBook);
        ShowMirror(false);

        // _untemplated.Add returns false for a name already reported, so each missing template is
        // logged only once.
        if (!guestBook && Engine_UiTemplates.ScreenFor(name) == null && _untemplated.Add(name))
        {
            GD.Print($"[game-ui] Godot has NO TEMPLATE for '{name}' — " +
                     "nothing is drawn for it (the guest's tree is never shown)");
        }
        _frontendUp = screen != Engine_UiModel.FrontEndScreen.None;
        // With the same name as last time, the flags above are refreshed but the presentation is
        // not reshown.
        if (name == _showing)
        {
            return;
        }
        // A failed ShowByName leaves _showing unchanged, so the next call with this name tries
        // again.
        if (!_presentation.ShowByName(name, sceneSlide))
        {
            GD.PushWarning($"[game-ui] the guest is on '{screen}' but '{name}' " +
                           "is not among the shipped presentations");
            return;
        }
        ShowMirror(false);
        _frontendUp = screen != Engine_UiModel.FrontEndScreen.None;
        // The first front-end screen after LeaveFrontEnd resets the prebuild state once. Clearing
        // _frontEndLeft keeps later screen changes from resetting it again.
        if (_frontendUp && _frontEndLeft)
        {
            _frontEndLeft = false;
            _frontEndPrebuild.Reset();
            _menuPrebuild = 0;
        }
        // Any other front-end screen only hides the owned menu and card. They are not freed, so
        // AdoptMenu reuses the existing menu view on return.
        if (screen == Engine_UiModel.FrontEndScreen.MainMenu)
        {
            AdoptMenu();
        }
        else if (_menuView != null)
        {

            _menuView.Visible = false;
            if (_cardView != null)
            {
                _cardView.Visible = false;
            }
        }
        GD.Print($"[game-ui] following the guest onto '{name}' (stood on its file)");
        _showing = name;
    }

    /// <summary>
    /// The mirror tree is toggled only when it exists, is still a live Godot object and differs
    /// from the wanted state, so the log line marks a real change.
    /// </summary>
    private void ShowMirror(bool show)
    {
        Node3D? mirror = _presentation?.MirrorTree;
        if (mirror != null && GodotObject.IsInstanceValid(mirror) && mirror.Visible != show)
        {
            mirror.Visible = show;
            GD.Print($"[game-ui] the mirrored '{_showing}' tree is now " +
                     (show ? "DRAWN (no owned book stands)" : "hidden — Godot's own book is the screen"));
        }
    }

    /// <summary>
    /// Does nothing when _showing is null, so only the first call after a screen was shown tears
    /// down. It frees the owned views, hides and releases the front-end book, clears the screen,
    /// releases the listed pattern books and marks the front end as left.
    /// </summary>
    private void LeaveFrontEnd()
    {
        if (_showing == null)
        {
            return;
        }
        GD.Print($"[game-ui] the guest has left the front end — taking '{_showing}' down");
        Engine_LoadTimeline.Open("front end left");
        if (_menuView != null)
        {
            // QueueFree defers deletion. Nulling each field at once makes the next Adopt call
            // build a new view instead of touching a freed one.
            _menuView.QueueFree();
            _menuView = null;
        }
        if (_cardView != null)
        {
            _cardView.QueueFree();
            _cardView = null;
        }
        if (_saveCardView != null)
        {
            _saveCardView.QueueFree();
            _saveCardView = null;
        }
        if (_warningView != null)
        {
            _warningView.QueueFree();
            _warningView = null;
        }
        RetireDrawn("the guest left the front end");
        Engine_UiOwnedBook? frontEnd = _books.Book(_books.FrontEndBookId);
        if (frontEnd != null)
        {
            frontEnd.Visible = false;
        }
        _books.ReleaseFrontEnd();
        _presentation?.ClearScreen();

        // Releases four pattern books together: the title presentation, the front-end menu
        // presentation, and two more given by name.
        _presentation?.ReleasePatternBooks(TitlePresentation, FrontEndMenuPresentation,
            "scrollingbackground", "logbookscreen");

        _showing = null;
        // _frontEndLeft tells the next FollowGuest onto a front-end screen to reset the prebuild
        // state.
        _frontEndLeft = true;
        _frontEndPrebuild.Reset();
        _menuPrebuild = 0;
    }

    /// <summary>
    /// The flag is read once and cached in a nullable bool. Bool receives false as its default, and
    /// any exception while reading also caches false, so the config is not read again after a
    /// failure.
    /// </summary>
    private bool DeveloperMenuEnabled
    {
        get
        {
            if (_developerMenu == null)
            {
                try
                {
                    _developerMenu = Engine_PeldelixConfig.Bool(
                        Engine_PeldelixConfig.Read(out _), "developer_menu_enabled", false);
                }
                catch (Exception)
                {
                    _developerMenu = false;
                }
            }
            return _developerMenu.Value;
        }
    }

    /// <summary>
    /// The debug menu is created lazily and added only if it is not already a descendant of this
    /// node. The main menu view is hidden while the debug menu shows.
    /// </summary>
    private void ShowDebugMenu()
    {
        if (_debugMenu == null)
        {
            _debugMenu = new DebugMenu { Name = "DebugMenu" };
        }
        if (!IsAncestorOf(_debugMenu))
        {
            AddChild(_debugMenu);
        }
        _debugMenu.Visible = true;
        if (_menuView != null)
        {
            _menuView.Visible = false;
        }
    }

    /// <summary>
    /// Returns with no theme. Otherwise it builds the owned main-menu view once, re-adopts any
    /// existing card, save and warning views, and hides the guest's own copies of that art when a
    /// mirror tree exists, so only Godot's copies draw.
    /// </summary>
    private void AdoptMenu()
    {
        Engine_UiTheme? theme = _presentation?.Theme;
        if (theme == null)
        {
            return;
        }

        Node3D? buttons = theme.ArtSourceNode("Buttons");

        // Row art is taken from the pattern book (Templates), not the live theme. Without a
        // pattern the row template is null and rows are text-only.
        Node3D? pattern = _presentation!.Templates?.ArtSourceNode("Buttons");
        Node3D? rowBlueprint = pattern == null
            ? null
            : Engine_FrontEndMenuView.RowTemplateIn(pattern);
        if (_menuView == null)
        {
            // The menu model is built once and kept across view rebuilds.
            _menu ??= Fable2FrontEndRoot.BuildRoot();

            // The anchor defaults to CanvasAnchor. With a pattern, it takes the pattern's canvas x
            // and y, with z forced to 0.
            Vector3 slot = Engine_FrontEndMenuView.CanvasAnchor;
            if (pattern != null)
            {
                Vector3 spot = Engine_UiTheme.CanvasTransform(pattern).Origin;
                slot = new Vector3(spot.X, spot.Y, 0f);
            }

            Engine_UiTheme cursorTheme = _presentation?.Templates ?? theme;
            Transform3D? cursorPose = null;
            Node3D? cursor = cursorTheme.ArtSourceNode("MenuHighlight");
            if (cursor != null)
            {
                // The cursor pose is stored relative to the anchor. For example, a cursor origin
                // of (100, 40, 5) with slot (80, 30, 0) gives (20, 10, 5).
                Transform3D fromAuthor = Engine_UiTheme.CanvasTransform(cursor);
                fromAuthor.Origin -= slot;
                cursorPose = fromAuthor;
            }
            ApplySubtitlesEmphasis();
            _menuView = new Engine_FrontEndMenuView
            {
                Name = "FrontEndMenu",
                Theme = theme,
                RowTemplate = rowBlueprint,
                Anchor = slot,
                CursorTemplate = cursorTheme.Art("MenuHighlight", 0, ownMaterials: true),
                CursorPose = cursorPose,
                Ratings = Engine_UiRowRating.Resolve(_presentation?.CurrentScreen)
            };
            _presentation.AddChild(_menuView);
            _menuView.Bind(_menu);
            GD.Print($"[game-ui] Godot owns the main menu now — {_menu.Visible.Count} entries, " +
                     $"row art {(rowBlueprint == null ? "NOT sourced (text-only rows)" : "cloned from the presentation")}, " +
                     $"cursor {(_menuView.CursorTemplate == null ? "stand-in" : "shipped")}");
        }
        // An existing view is re-adopted. Without one, the guest art is only hidden, and only when
        // a mirror tree could draw it.
        if (_cardView != null)
        {
            AdoptCardChoice(theme);
        }
        else if (_presentation?.MirrorTree != null)
        {
            Node3D? cardArt = theme.ArtSourceNode("choosecard");
            if (cardArt != null)
            {
                cardArt.Visible = false;
            }
        }
        if (_saveCardView != null)
        {
            AdoptSaveCards(theme);
        }
        else if (_presentation?.MirrorTree != null)
        {
            Node3D? loadArt = theme.ArtSourceNode("loadgame");
            if (loadArt != null)
            {
                loadArt.Visible = false;
            }
        }
        if (_warningView != null)
        {
            AdoptWarning(theme);
        }
        else if (_presentation?.MirrorTree != null)
        {
            Node3D? dialogArt = theme.ArtSourceNode("dialog");
            if (dialogArt != null)
            {
                dialogArt.Visible = false;
            }
        }
        if (_presentation?.MirrorTree != null)
        {
            if (buttons != null)
            {
                buttons.Visible = false;
            }
            int hidden = 0;
            // Highlights are searched in both the pattern book and the live theme, skipping a null
            // Templates. Only visible instances are hidden and counted.
            foreach (Engine_UiTheme source in new[] { _presentation?.Templates, theme })
            {
                if (source == null)
                {
                    continue;
                }
                foreach (Node3D instance in source.ArtSourceNodes("MenuHighlight"))
                {
                    if (instance.Visible)
                    {
                        instance.Visible = false;
                        hidden++;
                    }
                }
            }
            if (hidden > 0)
            {
                GD.Print($"[game-ui] hid {hidden} guest MenuHighlight instance(s) — " +
                         "our cloned cursor is the only highlight now");
            }
        }
        // Suppression names are added on every call, whether or not a mirror tree exists.
        _presentation.SuppressedElementNames.Add("MenuHighlight");
        _presentation.SuppressedElementNames.Add("Buttons");
        // The menu stays hidden while a modal panel is up.
        _menuView.Visible = !ModalPanelUp;
        ApplyMenuAvailability();
    }

    /// <summary>
    /// Builds the card once from pattern-book art, falling back to the live 'choosecard' art. It
    /// takes the live art's canvas transform when that exists, and hides the live art only when a
    /// mirror tree could draw it.
    /// </summary>
    private void AdoptCardChoice(Engine_UiTheme theme)
    {
        Node3D? art = theme.ArtSourceNode("choosecard");
        Node3D? pattern = _presentation?.Templates?.ArtSourceNode("choosecard");
        if (_cardView == null)
        {
            _cardView = Engine_FrontEndCardChoice.FromPresentation(pattern ?? art, "HeroCard");
            if (art != null)
            {
                _cardView.Transform = Engine_UiTheme.CanvasTransform(art);
            }
            _presentation!.AddChild(_cardView);
            GD.Print($"[game-ui] gender card ready — art " +
                     $"{(_cardView.HasShippedArt ? "cloned from 'choosecard'" : "NOT sourced (stand-ins)")} " +
                     $"({(pattern == null ? "live tree" : "pattern book")})" +
                     (art == null ? ", group ABSENT from this build" : string.Empty));
        }

        if (art != null && _presentation?.MirrorTree != null)
        {
            art.Visible = false;
        }
    }

    /// <summary>
    /// Follows the card-choice scheme for the 'loadgame' page; the save-card view also receives the
    /// theme.
    /// </summary>
    private void AdoptSaveCards(Engine_UiTheme theme)
    {
        Node3D? art = theme.ArtSourceNode("loadgame");
        Node3D? pattern = _presentation?.Templates?.ArtSourceNode("loadgame");
        if (_saveCardView == null)
        {
            _saveCardView = Engine_FrontEndSaveCards.FromPresentation(pattern ?? art, "SaveCards");
            _saveCardView.Theme = theme;
            if (art != null)
            {
                _saveCardView.Transform = Engine_UiTheme.CanvasTransform(art);
            }
            _presentation!.AddChild(_saveCardView);
            GD.Print("[game-ui] load fan ready — art " +
                     (_saveCardView.HasShippedArt ? "cloned from 'loadgame'" : "NOT sourced (stand-ins)") +
                     " (" + (pattern == null ? "live tree" : "pattern book") + ")" +
                     (art == null ? ", page ABSENT from this build" : string.Empty));
        }
        if (art != null && _presentation?.MirrorTree != null)
        {
            art.Visible = false;
        }
    }

    /// <summary>
    /// Shows the guest's front-end dialog in the owned warning box and turns clicks into front-end
    /// actions. Returns true while a dialog is live and a box exists, and false when no dialog is
    /// live or no box can be built.
    /// </summary>
    private bool DriveGuestDialog()
    {
        // No dialog is read while in game, and a dialog read while the UI is not revealed counts
        // as absent.
        Fable2UiSource.FrontEndDialogState? led = HostBridge.IsInGame
            ? null : Fable2UiSource.Active.GetFrontEndDialog();
        Fable2UiSource.FrontEndDialogState? live = IsRevealed ? led : null;
        // Closing records the last shown sequence in _guestDialogClosedAt, so no statement at or
        // below it is shown again. The menu is restored only if this method hid it.
        if (live is not { } dialog)
        {
            if (_guestDialogShown)
            {
                _guestDialogShown = false;
                _guestDialogShownText = null;
                _guestDialogClosedAt = _guestDialogShownSequence;
                if (_warningView != null)
                {
                    _warningView.Visible = false;
                }
                if (_menuHiddenForDialog && _menuView != null)
                {
                    _menuView.Visible = true;
                }
                _menuHiddenForDialog = false;
                GD.Print("[game-ui] front-end dialog closed by the guest");
            }
            return false;
        }

        if (_warningView == null)
        {
            Engine_UiTheme? theme = _presentation?.Theme;
            if (theme != null)
            {
                AdoptWarning(theme);
            }
        }
        if (_warningView == null)
        {
            return false;
        }
        // A missing statement, one from another owner, or one no newer than the last close counts
        // as live but unstated: the method returns true without drawing and logs once. For
        // example, after closing at 7, a statement with sequence 7 waits, while one with 8 is
        // shown.
        if (_frontEndStated.LastDialog is not { } stated
            || stated.Owner != dialog.Owner || stated.Sequence <= _guestDialogClosedAt)
        {
            if (!_guestDialogUnstatedReported)
            {
                _guestDialogUnstatedReported = true;
                GD.Print($"[game-ui] front-end dialog raised by 0x{dialog.Owner:X8} with no statement yet");
            }
            return true;
        }
        _guestDialogUnstatedReported = false;
        // The sequence number is the change key, so the box is redrawn only for a new statement.
        // An empty Ok falls back to 'GUI_OK' and an empty cancel tag to null. The glyph shows only
        // when it differs from BlankGlyph.
        string shown = stated.Sequence.ToString();
        if (shown != _guestDialogShownText)
        {
            _guestDialogShownText = shown;
            _guestDialogShownSequence = stated.Sequence;
            _warningView.Show(_presentation?.Theme, stated.Body,
                stated.Ok.Length > 0 ? stated.Ok : "GUI_OK", stated.AllowCancel,
                stated.CancelTag.Length > 0 ? stated.CancelTag : null,
                stated.Glyph != Engine_FrontEndWarning.BlankGlyph);
            _warningView.AcceptOpens = null;
            GD.Print($"[game-ui] front-end dialog stated by 0x{stated.Owner:X8} — '{stated.Body}' " +
                     $"({(stated.AllowCancel ? "two" : "one")}-button, glyph 0x{stated.Glyph:X8}) — {_warningView.LastReport}");
        }

        // The menu is hidden only on the first shown call and only if it was visible;
        // _menuHiddenForDialog records that this method owes the restore.
        if (!_guestDialogShown
            && _menuView is { Visible: true })
        {
            _menuView.Visible = false;
            _menuHiddenForDialog = true;
        }
        _guestDialogShown = true;
        // A positive click result posts the first action, and a negative one posts the second, but
        // only for two-button dialogs. Zero posts nothing, and no click posts anything while the
        // dialog is not accepting.
        int clicked = _warningView.Click();
        if (dialog.Accepting)
        {
            if (clicked > 0)
            {
                Engine_UiSource.Current.PostFrontEndAction("FrontEndDialog:36");
            }
            else if (clicked < 0 && stated.AllowCancel)
            {
                Engine_UiSource.Current.PostFrontEndAction("FrontEndDialog:37");
            }
        }
        return true;
    }

    private void AdoptWarning(Engine_UiTheme theme)
    {
        Node3D? art = theme.ArtSourceNode("dialog");
        Node3D? pattern = _presentation?.Templates?.ArtSourceNode("dialog");
        // The pattern falls back from Templates to the front-end menu's own pattern book.
        pattern ??= _presentation?.PatternBookFor(FrontEndMenuPresentation)?.ArtSourceNode("dialog");
        if (_warningView == null)
        {
            _warningView = Engine_FrontEndWarning.FromPresentation(pattern ?? art, "Warning");
            // The box takes the live art's transform if it exists, otherwise the pattern's; with
            // neither, it keeps its own.
            if (art != null)
            {
                _warningView.Transform = Engine_UiTheme.CanvasTransform(art);
            }
            else if (pattern != null)
            {
                _warningView.Transform = Engine_UiTheme.CanvasTransform(pattern);
            }
            _presentation!.AddChild(_warningView);
            GD.Print($"[game-ui] warning box ready — art " +
                     $"{(_warningView.HasShippedArt ? "cloned from 'dialog'" : "NOT sourced")} " +
                     $"({(pattern == null ? "live tree" : "pattern book")})" +
                     (art == null ? ", group ABSENT from this build" : string.Empty));
        }
        if (art != null && _presentation?.MirrorTree != null)
        {
            art.Visible = false;
        }
    }

    /// <summary>
    /// Uses the screen template's list lift, or 250 when the screen has no template.
    /// </summary>
    private static float ListLift(uint screenId)
        => Engine_UiTemplates.Screen(screenId)?.ListLift ?? 250f;

    /// <summary>
    /// Counts by enumerating SpawnedItems one by one; an empty model gives 0.
    /// </summary>
    private static int CountRows(Engine_FrontEndMenu menu)
    {
        int count = 0;
        foreach (Engine_UiExpandableMenu.Item _ in menu.Model.SpawnedItems)
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// Claims or creates the pause book and clones the banner once. It then hides the guest's rows
    /// and highlight in this built tree and rebuilds the view when the joiner variant changes.
    /// Finally it positions the view and book at the built tree's depth.
    /// </summary>
    private void AdoptPauseMenu(Node3D built, uint address)
    {
        if (_presentation == null)
        {
            return;
        }
        _pauseAddress = address;
        if (_pauseBook == null || !GodotObject.IsInstanceValid(_pauseBook))
        {
            // A prebuilt book is claimed first; Ensure creates one only when none was prebuilt.
            _pauseBook = _books.ClaimPrebuilt(0u, PausePresentation)
                ?? _books.Ensure(0u, PausePresentation);
        }
        if (_pauseBanner == null || !GodotObject.IsInstanceValid(_pauseBanner))
        {
            // Cloned once, offset to z 600, and hidden until DrivePauseBanner decides to show it.
            _pauseBanner = _presentation.CloneTemplateTree(CyclerPresentation);
            if (_pauseBanner != null)
            {
                _pauseBanner.Name = "PauseBanner";
                _pauseBanner.Position = new Vector3(0f, 0f, 600f);
                _pauseBanner.Visible = false;
                _presentation.MenuLayer.AddChild(_pauseBanner);
                GD.Print("[game-ui] the pause banner is owned — cloned from 'menucycler'");
            }
        }

        // A fresh theme catalogues only this built tree, so its instances can be found by element
        // name.
        var pauseTheme = new Engine_UiTheme();
        pauseTheme.Catalogue(built, PausePresentation);
        int hidden = 0;
        foreach (string element in new[] { "Buttons", "MenuHighlight" })
        {
            foreach (Node3D instance in pauseTheme.ArtSourceNodes(element))
            {
                if (instance.Visible)
                {
                    instance.Visible = false;
                    hidden++;
                }
            }
        }

        // Switching between hero and joiner discards both view and model, so the block below
        // rebuilds with the other variant.
        bool joiner = PauseIsPlayerTwos();
        if (_pauseView != null && _pauseMenu != null && _pauseMenuJoiner != joiner)
        {
            GD.Print($"[game-ui] pause menu rebuilt — now " +
                     (joiner ? "the joiner's variant" : "the hero's variant"));
            if (GodotObject.IsInstanceValid(_pauseView))
            {
                _pauseView.QueueFree();
            }
            _pauseView = null;
            _pauseMenu = null;
        }
        if (_pauseView == null)
        {

            Engine_UiTheme? pattern = _presentation.PatternBookFor(PausePresentation);
            Node3D? pool = pattern == null ? null : Engine_UiButtonPool.FindButtonPool(pattern);
            Node3D? blueprint = pool == null
                ? null : Engine_FrontEndMenuView.RowTemplateIn(pool);
            if (pool != null)
            {

                // Without a pool, the previous _pauseAnchor is kept.
                Vector3 origin = Engine_UiTheme.CanvasTransform(pool).Origin;
                _pauseAnchor = origin;
            }
            Transform3D? cursorPose = null;
            Node3D? cursor = pattern?.ArtSourceNode("MenuHighlight");
            if (cursor != null)
            {
                Transform3D fromAuthor = Engine_UiTheme.CanvasTransform(cursor);
                fromAuthor.Origin -= _pauseAnchor;
                cursorPose = fromAuthor;
            }

            bool asJoiner = joiner;
            if (_pauseMenu == null || _pauseMenuJoiner != asJoiner)
            {
                _pauseMenu = Engine_PauseMenu.BuildHero(asJoiner);
                _pauseMenuJoiner = asJoiner;
            }
            _pauseView = new Engine_FrontEndMenuView
            {
                Name = "PauseMenu",
                ScreenId = 0u,
                StatedEndFades = () => StatedMenuEndFades(_pauseAddress),
                Theme = pattern,
                RowTemplate = blueprint,
                CursorTemplate = pattern?.Art("MenuHighlight", 0, ownMaterials: true),
                CursorPose = cursorPose,
                Ratings = Engine_UiRowRating.Resolve(_presentation.DocumentFor(PausePresentation)),
                Visible = false
            };
            _presentation.MenuLayer.AddChild(_pauseView);
            _pauseView.Bind(_pauseMenu);
            _pauseView.ClipRect = Engine_UiButtonPool.ListClip(_presentation.DocumentFor(PausePresentation));
            GD.Print($"[game-ui] Godot owns the pause menu now — {_pauseMenu.Visible.Count} " +
                     $"entries, row art {(blueprint == null ? "NOT sourced (text-only rows)" : "cloned from the pattern book")}, " +
                     $"cursor {(_pauseView.CursorTemplate == null ? "stand-in" : "shipped")}" +
                     (cursorPose == null ? " (pinned-slot fallback)" : " at its authored spot") +
                     $", anchor ({_pauseAnchor.X}, {_pauseAnchor.Y}, z {_pauseAnchor.Z})");
        }
        // x is the anchor minus the wide-list shift. z stacks the built tree's z, the anchor z and
        // the screen's list lift (0 with no template). For example, built z 10, anchor z 2 and
        // lift 250 give 262.
        _pauseView.Position = new Vector3(
            _pauseAnchor.X - Engine_UiTemplates.WideListShift(0u),
            _pauseAnchor.Y,
            built.Position.Z + _pauseAnchor.Z + (Engine_UiTemplates.Screen(0u)?.ListLift ?? 0f));
        if (_pauseBook != null && GodotObject.IsInstanceValid(_pauseBook))
        {
            _pauseBook.Position = new Vector3(0f, 0f, built.Position.Z);
        }
        // _pauseTreeUp lets DrivePauseBanner show the banner.
        _pauseTreeUp = true;
        if (hidden > 0)
        {
            GD.Print($"[game-ui] hid {hidden} guest pause row/highlight instance(s) in this build");
        }
    }

    /// <summary>
    /// Shows the banner only when the pause tree is up, the UI is revealed and a pause state exists
    /// whose screen id is not 0x1F. Text is written into mesh 'Text_15' only with a non-zero cycler
    /// address, and only when the latest statement is non-empty and differs from the last one
    /// written.
    /// </summary>
    private void DrivePauseBanner(Engine_UiModel.PauseState? pause)
    {

        if (_pauseBanner == null || !GodotObject.IsInstanceValid(_pauseBanner))
        {
            return;
        }
        bool show = _pauseTreeUp && IsRevealed && pause != null && pause.Value.ScreenId != 0x1Fu;
        _pauseBanner.Visible = show;
        if (!show || _cyclerAddress == 0)
        {
            return;
        }
        string shown = Engine_UiSlideStatements.LatestTextOf(_cyclerAddress) ?? string.Empty;
        Engine_UiTheme? theme = _presentation?.Theme;
        if (shown.Length == 0 || shown == _bannerShown || theme == null)
        {
            return;
        }
        _bannerShown = shown;
        if (Engine_UiTheme.FindByName(_pauseBanner, "Text_15")
            is MeshInstance3D mesh)
        {
            theme.SetMeshText(mesh, shown);
        }
    }

    /// <summary>
    /// A screen without a template never owns its list.
    /// </summary>
    private static bool ScreenOwnsList(uint screenId)
    {
        Engine_UiScreenTemplate? template = Engine_UiTemplates.Screen(screenId);
        return template is { OwnsList: true };
    }

    /// <summary>
    /// Resolves the template's page element in the drawn screen and looks up the slide stated for
    /// this address, the first node's element hash and the page ordinal. The page is open only when
    /// that slide equals the template's PageSlide; a missing template, screen, page or statement
    /// gives false.
    /// </summary>
    private static bool ScreenPageOpen(uint screenId, uint address, Engine_UiDrawnPresentation drawn)
    {
        Engine_UiScreenTemplate? template = Engine_UiTemplates.Screen(screenId);
        if (template is { PageElement.Length: > 0 } && drawn.Screen is { } screen)
        {

            UiNode? page = Engine_UiScreenPanel.Resolve(screen, template.PageElement);
            if (page is { Ordinal: >= 0 }
                && Engine_UiSlideStatements.Of(address, screen.Nodes[0].Element.NameHash, page.Ordinal) is { } told)
            {
                return told.Slide == template.PageSlide;
            }
        }
        return false;
    }
}
