/*
 * Runs the in-game screen menu each frame. DriveScreenMenu reads the stated pause state and
 * decides whether the local list view takes over the guest's screen. It takes over only when no
 * modal is up, the screen is in the owned set and a drawn presentation holds a populated list;
 * otherwise it hides the view, gives the input back and logs why once. On takeover it fills the
 * screen's book with host data (detail-page values, minimap markers, an embedded movie) and keeps
 * the list view in step with the book's slide. It then routes one input per frame in a fixed
 * order: mod menus, navigation, row actions, flip, page turn, tabs, accept, back.
 * Fable2Input.ScreenMenuOwnsInput is the flag shared between these paths.
 */
using Godot;
using System;
using System.Collections.Generic;
using Peldelix.AndroidRuntime;
using Peldelix.Host;
using Peldelix.Ui;
using Peldelix.Core;
using Peldelix.Game;

namespace Peldelix.Titles.Fable2
{
    public partial class GameUi : Godot.Node, IAndroidMenuPrebuild, IGameTitleUi
    {
        /// <summary>
        /// Flips the world-map page and feeds the minimap markers, which are
        /// parented under the page's Contents node while it stands.
        /// </summary>
        private void DriveMinimap(uint screenId, Peldelix.Ui.Engine_UiOwnedBook book,
            Peldelix.Host.HostBridge.WorldMapRegion worldMap, Peldelix.Ui.Engine_UiExpandableMenu.Item? row,
            double delta)
        {
            if (screenId != WorldMapScreenId)
            {
                // Not the world map: reset the page and clear the markers,
                // so the next open starts from the defaults.
                Engine_UiMinimapPage.Reset();
                _minimapMarkers?.Feed(System.Array.Empty<Engine_UiMinimapPage.Marker>());
                return;
            }
            // With no horizontal input, a click on the page flips it,
            // but only while the addressed row is a map region.
            int horizontal = Fable2Input.MenuHorizontal;
            if (horizontal == 0 && Engine_UiWorldMapPage.RegionOf(row) >= 0
                && this.PageClicked(book))
            {
                // When the minimap page already shows, the click turns back (-1); otherwise it
                // turns forward (+1).
                horizontal = Engine_UiMinimapPage.Shown ? -1 : 1;
            }
            // Called on every world-map frame, with or without input, and gets the frame's delta
            // each time; the first argument reports whether the row is a map region.
            Engine_UiMinimapPage.DriveFlip(
                Engine_UiWorldMapPage.RegionOf(row) >= 0, horizontal, (float)delta);
            // Contents is only looked up while Standing reports the minimap page up for this row,
            // so a null here also covers the page being down.
            var contents = Engine_UiMinimapPage.Standing(row)
                ? book.NodeFor("Foreground.Book.Pages.Page2.Contents")
                : null;
            if (contents == null)
            {
                // No standing page to draw on: no markers.
                _minimapMarkers?.Feed(System.Array.Empty<Engine_UiMinimapPage.Marker>());
                return;
            }
            // The marker node is created on first use, and again whenever the field still holds an
            // instance Godot has already freed.
            if (_minimapMarkers == null
                || !GodotObject.IsInstanceValid(_minimapMarkers))
            {
                _minimapMarkers = new Engine_UiMinimapMarkers
                {
                    Name = "MinimapMarkers",
                    ResolveTexture = (uint hash) =>
                        book.ResolveTexture?.Invoke(hash),
                };
            }
            // The node is moved whenever the page's Contents node is a different instance. It is
            // detached from any old parent first, because Godot rejects AddChild on a node that
            // already has a parent.
            if (_minimapMarkers.GetParent() != contents)
            {
                _minimapMarkers.GetParent()?.RemoveChild(_minimapMarkers);
                contents.AddChild(_minimapMarkers);
            }
            // Marker positions are computed against the authored position of the Bowerstone node
            // inside the page's Contents.
            _minimapMarkers.Feed(Engine_UiMinimapPage.Markers(row, worldMap,
                book.AuthoredPosition(
                    "Foreground.Book.Pages.Page2.Contents.Bowerstone")));
        }
        /// <summary>
        /// Returns true when the screen menu or one of its sub-surfaces (options page, spell blade,
        /// mod menu, revealed actions) took this frame's input. Returns false when the guest should
        /// handle it.
        /// </summary>
        private bool DriveScreenMenu(double delta, Peldelix.Ui.Engine_UiModel.PauseState? pause)
        {
            // Both calls come before any early return, so they run on every frame whichever branch
            // is taken below.
            this.StateHighlightedRow();
            this.StateScreenListFold();
            // The view's own guard: QueueFree is deferred, so a stale node
            // can linger with Visible=false past its own disposal.
            if (_screenMenuView != null && !GodotObject.IsInstanceValid(_screenMenuView))
            {
                // uint.MaxValue means "no screen" here because 0 is a real screen id;
                // FindListPresentation still answers for screen 0.
                _screenMenuView = null;
                _screenMenuAddress = 0;
                _screenMenuScreen = uint.MaxValue;
            }

            // THE DRAWN PRESENTATION IS THE AUTHORITY: an owned screen maps
            // to the drawn presentation that holds its menu list.
            if (IsRevealed && _presentation != null && pause.HasValue)
            {
                var stated = pause.Value;
                // Takeover needs all of these: no modal, an owned screen, and a presentation with
                // a live list. The pattern deconstructs the nullable tuple and fails when
                // FindListPresentation returns null.
                if (!stated.ModalUp && ScreenOwnsList(stated.ScreenId)
                    && this.FindListPresentation(stated.ScreenId) is var owned
                    && owned is (uint id, var drawn) && drawn != null)
                {
                    // Clearing the logged decline key lets a later decline print again, even for
                    // the same reason as before.
                    this._screenMenuDeclined = null;
                    // The host options page is left as soon as the stated screen is anything other
                    // than the options screen.
                    if (stated.ScreenId != Engine_UiDetailPages.OptionsScreenId && Engine_UiHostOptionsPage.Open)
                    {
                        Engine_UiOptionsPending.Leave();
                    }
                    // This branch takes the frame whenever a detail page is open for this screen
                    // or the host options page is open. In that case the list, blade and row input
                    // below are all skipped.
                    if (ScreenPageOpen(stated.ScreenId, id, drawn) || Engine_UiHostOptionsPage.Open)
                    {
                        // An open options detail page wins; the list view
                        // only shows while the host options page is open.
                        bool hostOptionsOpen = Engine_UiHostOptionsPage.Open;
                        if (this._screenMenuView != null)
                        {
                            this._screenMenuView.Visible = hostOptionsOpen;
                        }
                        if (!hostOptionsOpen)
                        {
                            // The pending options state is keyed by the highlighted row's name, or
                            // by an empty string when no row is highlighted. The guest's page is
                            // followed only while that state is open.
                            Engine_UiOptionsPending.Enter(
                                this._screenMenu?.Script.Highlighted?.Name ?? string.Empty);
                            if (Engine_UiOptionsPending.Open)
                            {
                                Engine_UiOptionsPending.Follow(
                                    Fable2Bridge.GetOptionsPage(Engine_UiOptionsPending.GuestPageIndex));
                            }
                        }

                        // This fill uses live options and sliders only; vitals, hero, quests,
                        // crime and world map are passed as defaults, and optionsPageOpen is true.
                        if (Engine_UiDetailPages.Owns(stated.ScreenId)
                            && this._books.Book(stated.ScreenId) is
                                var providerBook
                            && providerBook != null)
                        {
                            // Sliders are read from the host only for screens that need them;
                            // other screens get the default struct.
                            var detailSliders = Engine_UiDetailPages.NeedsOptionSliders(stated.ScreenId)
                                ? HostBridge.GetOptionSliders()
                                : default(HostBridge.OptionSliders);
                            var providerItem = this._screenMenu?.Script.Highlighted;
                            providerBook.HostValues = Engine_UiDetailPages.Values(
                                stated.ScreenId,
                                providerItem,
                                default(HostBridge.HeroVitals),
                                default(HostBridge.HeroDerived),
                                new List<HostBridge.CompletedQuest>(),
                                default(HostBridge.CrimeScreen),
                                default(HostBridge.WorldMapRegion),
                                Fable2Bridge.GetOptions(),
                                detailSliders,
                                providerBook.Book?.Strings,
                                optionsPageOpen: true);
                            providerBook.HostPositions = Engine_UiDetailPages.Positions(
                                stated.ScreenId, detailSliders, providerItem, default(HostBridge.HeroDerived));
                            providerBook.HostActive = Engine_UiDetailPages.Active(
                                stated.ScreenId, providerItem);
                            providerBook.HostOpacity = Engine_UiDetailPages.Opacities(
                                stated.ScreenId, providerItem);
                            providerBook.HostRotations = Engine_UiDetailPages.Rotations(
                                stated.ScreenId, providerItem);
                            providerBook.HostTints = Engine_UiDetailPages.Tints(
                                stated.ScreenId, providerItem);
                            if (stated.ScreenId == Engine_UiDetailPages.OptionsScreenId)
                            {
                                Engine_UiHostOptionsPage.Apply(providerBook, providerItem);
                            }
                            _providerFilledThisFrame = true;
                        }
                        // The screen level gets the pointer before the surface input, and only
                        // when the screen has a book.
                        Fable2Input.ScreenMenuOwnsInput = true;
                        var ownedBook = this._books.Book(stated.ScreenId);
                        if (ownedBook != null) { _screenLevel.Pointer(ownedBook, delta); }
                        _screenLevel.Drive(SurfaceInput(delta));
                        return true;
                    }
                    // Reached only when no detail page is open and the host options page is
                    // closed, so any pending options state is ended here.
                    Engine_UiOptionsPending.Leave();

                    // The spell-assignment blade takes the screen's input
                    // while it is open.
                    bool bladeOpen = (Engine_UiTemplates.Screen(stated.ScreenId)?.HasSpellBlade ?? false)
                        && AbilitiesBladeOpen();
                    // The stated input lock is applied before the blade or list handling reads any
                    // input.
                    _screenMenu?.Script.SetDisabled(_screenMenu.StatedInputLock);
                    if (bladeOpen)
                    {
                        // While the blade is open the list view is hidden. The detail book's
                        // active flags and positions still follow the highlighted row, using
                        // default sliders and hero values.
                        if (_screenMenuView != null) { _screenMenuView.Visible = false; }
                        if (Engine_UiDetailPages.Owns(stated.ScreenId)
                            && this._books.Book(stated.ScreenId) is var bladeDetailBook
                            && bladeDetailBook != null)
                        {
                            bladeDetailBook.HostActive = Engine_UiDetailPages.Active(
                                stated.ScreenId, _screenMenu?.Script.Highlighted);
                            bladeDetailBook.HostPositions = Engine_UiDetailPages.Positions(
                                stated.ScreenId, default(HostBridge.OptionSliders),
                                _screenMenu?.Script.Highlighted, default(HostBridge.HeroDerived));
                        }
                        Fable2Input.ScreenMenuOwnsInput = true;
                        var bladeBook = this._books.Book(stated.ScreenId);
                        if (bladeBook != null)
                        {
                            // The blade follows the book first, then takes the pointer, then takes
                            // the surface input.
                            _spells.FollowBlade(bladeBook);
                            _spells.BladePointer(bladeBook, delta);
                        }
                        _spells.DriveBlade(SurfaceInput(delta));
                        return true;
                    }

                    using (Engine_FramePhases.Measure("ui.list.view"))
                    {
                        // Adoption is timed under the "ui.list.view" frame phase.
                        this.AdoptScreenMenu(id, drawn, stated.ScreenId);
                    }
                    uint dataGeneration = HostBridge.UiDataGeneration();
                    // The view is refreshed at most once per host data generation, and only when
                    // Resource() reports true.
                    if (dataGeneration != _uiDataSeen)
                    {
                        _uiDataSeen = dataGeneration;
                        if (_screenMenu?.Resource() ?? false)
                        {
                            _screenMenuView?.Refresh();
                        }
                    }

                    // An unviewed row is reported once as viewed.
                    var viewedRow = _screenMenu?.Script.Highlighted;
                    if (viewedRow != null && viewedRow.Unviewed)
                    {
                        // Shift binds tighter than & and | here, so the id is (IdHigh << 16) |
                        // (IdLow & 0xFFFF). For example, IdHigh 0x12 and IdLow 0x34 give
                        // 0x00120034.
                        uint viewedId = (uint)(viewedRow.IdHigh << 16 | viewedRow.IdLow & 0xFFFF);
                        // Id 0 is never posted. _viewedPosted holds the last id sent, so holding
                        // the same row does not repost every frame.
                        if (viewedId != 0 && viewedId != _viewedPosted)
                        {
                            _viewedPosted = viewedId;
                            int eventType = viewedRow.EventType;
                            // Rows with event type 42 or 43 post a Quest message with an
                            // eight-digit hex id, such as "Quest:viewed:0x00120034". All other
                            // rows post an Inventory message with the decimal id, such as
                            // "Inventory:viewed:1179700".
                            HostBridge.PostFrontEndAction(eventType == 42 || eventType == 43
                                ? $"Quest:viewed:0x{viewedId:X8}"
                                : $"Inventory:viewed:{viewedId}");
                        }
                    }

                    if (Engine_UiDetailPages.Owns(stated.ScreenId)
                        && this._books.Book(stated.ScreenId) is var detailBook
                        && detailBook != null)
                    {
                        // Prepare runs every frame, before the change key is built.
                        Engine_UiDetailPages.Prepare(stated.ScreenId, _screenMenu?.Script.Highlighted);
                        var detailItem = _screenMenu?.Script.Highlighted;
                        // The key covers screen, row name, book page, host data generation and
                        // whether a screen menu exists; a change in any of them forces fresh host
                        // reads.
                        var detailKey = (stated.ScreenId, detailItem?.Name ?? string.Empty,
                            Fable2PageProviders.BookPage, HostBridge.UiDataGeneration(), _screenMenu != null);
                        // The host reads are repeated only when the guest frame,
                        // the page key or the book changed.
                        bool changed = Engine_GuestFrame.Changed
                            || detailKey != _detailKey
                            || _detailBook != detailBook;
                        // Key and book are stored right away, so the next frame compares against
                        // this frame's values.
                        _detailKey = detailKey;
                        _detailBook = detailBook;
                        // On unchanged frames the cached sliders, vitals and hero are reused.
                        // GetValueOrDefault yields defaults if nothing has been cached yet.
                        var sliders = changed && Engine_UiDetailPages.NeedsOptionSliders(stated.ScreenId)
                            ? HostBridge.GetOptionSliders()
                            : _detailSliders.GetValueOrDefault();
                        _detailSliders = sliders;
                        // The world map is read on every frame, changed or not, and is passed to
                        // DriveMinimap below.
                        var worldMap = HostBridge.GetWorldMapRegion();
                        var vitals = changed ? HostBridge.GetHeroVitals() : _detailVitals.GetValueOrDefault();
                        var hero = changed ? Fable2Bridge.GetHeroDerived() : _detailHero.GetValueOrDefault();
                        _detailVitals = vitals;
                        _detailHero = hero;
                        // All Host* values are rebuilt together only on a change; otherwise the
                        // book keeps the maps set on an earlier frame.
                        if (changed)
                        {
                            detailBook.HostValues = Engine_UiDetailPages.Values(
                                stated.ScreenId,
                                detailItem,
                                vitals,
                                hero,
                                Fable2Bridge.GetCompletedQuests(),
                                Fable2Bridge.GetCrimeScreen(),
                                worldMap,
                                Fable2Bridge.GetOptions(),
                                sliders,
                                detailBook.Book?.Strings,
                                optionsPageOpen: false);
                            detailBook.HostTextures = Engine_UiDetailPages.Textures(stated.ScreenId, detailItem);
                            detailBook.HostPositions = Engine_UiDetailPages.Positions(
                                stated.ScreenId, sliders, detailItem, hero);
                            detailBook.HostActive = Engine_UiDetailPages.Active(stated.ScreenId, detailItem);
                            detailBook.HostOpacity = Engine_UiDetailPages.Opacities(stated.ScreenId, detailItem);
                            detailBook.HostRotations = Engine_UiDetailPages.Rotations(stated.ScreenId, detailItem);
                            detailBook.HostTints = Engine_UiDetailPages.Tints(stated.ScreenId, detailItem);
                            if (stated.ScreenId == Engine_UiDetailPages.OptionsScreenId)
                            {
                                Engine_UiHostOptionsPage.Apply(detailBook, detailItem);
                            }
                        }
                        // The minimap runs every frame with this frame's delta, whatever changed
                        // says.
                        this.DriveMinimap(stated.ScreenId, detailBook, worldMap, detailItem, delta);
                        _providerFilledThisFrame = true;
                        _providerFilledScreen = stated.ScreenId;
                        // ScrollKey follows the highlighted row name every frame; it is empty when
                        // no row is highlighted.
                        detailBook.ScrollKey = detailItem?.Name ?? string.Empty;
                        if (changed)
                        {
                            // Slides are recomputed only on a change, using the same vitals and
                            // hero as the values above.
                            detailBook.HostSlides = Engine_UiDetailPages.Slides(
                                stated.ScreenId, detailItem, worldMap, _screenMenu != null, vitals, hero);
                        }

                        // The page's movie plays inside the tarot card frame.
                        var video = this.Video;
                        if (video != null)
                        {
                            string movie = Engine_UiDetailPages.Movie(stated.ScreenId, detailItem, vitals);
                            // The slot is -1 when the book has no tarot frame node; WantsNoMovie
                            // blanks the movie for some rows.
                            int movieSlot = detailBook.OrdinalOf("Contents.tarot.tarot_card_frame") ?? -1;
                            if (Engine_UiAbilityPage.WantsNoMovie(detailItem))
                            {
                                movie = string.Empty;
                            }
                            // Playback is requested on every frame that has both a movie and a
                            // slot. The slot is recorded per presentation id in _movieSlots.
                            if (movie.Length != 0 && movieSlot >= 0)
                            {
                                _movieSlots[id] = movieSlot;
                                _embeddedMovieAsked = true;
                                video.PlayEmbedded(movie, movieSlot);
                            }
                            // Under the same condition the video's embed ordinal is set, and its
                            // frame texture is mapped onto the frame node.
                            if (movieSlot >= 0 && movie.Length != 0)
                            {
                                video.EmbedOrdinal = movieSlot;
                                _movieSlots[id] = movieSlot;
                                var frame = video.FrameTexture;
                                if (frame != null)
                                {
                                    string? framePath = detailBook.PathOfOrdinal(movieSlot);
                                    if (framePath != null)
                                    {
                                        // Existing host textures are copied into a new dictionary,
                                        // so the map the book held is left as it was. The frame
                                        // path is then pointed at the registered video texture.
                                        var textures = new Dictionary<string, uint>();
                                        var existing = detailBook.HostTextures;
                                        if (existing != null)
                                        {
                                            foreach (var entry in existing)
                                            {
                                                textures[entry.Key] = entry.Value;
                                            }
                                        }
                                        textures[framePath] = Engine_UiHostTextures.Register(frame);
                                        detailBook.HostTextures = textures;
                                    }
                                }
                            }
                            else
                            {
                                // The shared embed ordinal is reset only when this presentation
                                // had a slot and no embedded movie remains; StopEmbedded runs in
                                // either case.
                                if (_movieSlots.Remove(id) && !HasEmbeddedMovie)
                                {
                                    video.EmbedOrdinal = -1;
                                }
                                video.StopEmbedded();
                            }
                        }
                    }

                    // Without an adopted view and menu there is nothing local to drive, so the
                    // guest keeps the input.
                    if (_screenMenuView == null || _screenMenu == null)
                    {
                        Fable2Input.ScreenMenuOwnsInput = false;
                        return false;
                    }

                    // The list view follows the book's authored slide and
                    // the buttons' opacity.
                    var followBook = this._books.Book(stated.ScreenId);
                    if (followBook != null)
                    {
                        // The view's X follows the book's slide. The delta from the authored X is
                        // added to the anchor, and the wide-list shift is subtracted. For example,
                        // anchor 10, authored 100, stood 120 and shift 2 give 28. Non-finite
                        // values are skipped.
                        if (_screenMenuFollowOrdinal >= 0
                            && followBook.StoodValue(_screenMenuFollowOrdinal,
                                Engine_UiSlidePlayback.Channel.PositionX) is float stoodX
                            && float.IsFinite(stoodX))
                        {
                            var position = _screenMenuView.Position;
                            _screenMenuView.Position = new Godot.Vector3(
                                _screenMenuAnchor.X + (stoodX - _screenMenuFollowAuthoredX)
                                    - Engine_UiTemplates.WideListShift(stated.ScreenId),
                                position.Y, position.Z);
                        }
                        if (_screenMenuButtonsOrdinal >= 0
                            && followBook.StoodValue(_screenMenuButtonsOrdinal,
                                Engine_UiSlidePlayback.Channel.Opacity) is float stoodOpacity)
                        {
                            // Stood opacity is on a 0–100 scale: 50 gives 0.5, and 150 is clamped
                            // to 1.
                            _screenMenuView.FocusOpacity = Godot.Mathf.Clamp(stoodOpacity / 100f, 0f, 1f);
                        }
                    }
                    _screenMenuView.Visible = true;
                    Fable2Input.ScreenMenuOwnsInput = true;
                    Engine_UiModMenus.Focus(_screenMenuView, _screenMenu.PopulationScript, Engine_UiCommandList.Screen);
                    _screenMenuView.GuestCursor = false;
                    // An opened mod menu takes the whole frame, ahead of list navigation and row
                    // actions.
                    if (_screenMenuView.OpenedDepth > 0)
                    {
                        this.DriveOpenedModMenu(_screenMenuView, _screenMenu.PopulationScript, delta);
                        return true;
                    }
                    _screenMenuView.Navigate(Fable2Input.MenuDirection, delta);
                    // The row is stated again after navigation, so the reports and actions below
                    // see the row the cursor moved to.
                    this.StateHighlightedRow();
                    this.ReportMenuView(_screenMenuView);
                    if (this.DriveRowActions(stated.ScreenId))
                    {
                        return true;
                    }

                    // Flip: refund a mod ability or unlearn an ability.
                    if (Fable2Input.MenuFlipPressed
                        && _screenMenu is { } flipMenu
                        && flipMenu.Script.Highlighted is { } flipRow)
                    {
                        if (flipMenu.HighlightedIsModAbility)
                        {
                            if (Engine_UiModAbilities.TryGet(flipRow.Name, out var ability))
                            {
                                Fable2ModAbilityRefund.AskRefund(ability, 0);
                            }
                            return true;
                        }
                        if (Engine_UiAbilitySource.AskUnlearn(flipRow.Name))
                        {
                            return true;
                        }
                    }
                    if (Fable2Input.MenuFlipPressed)
                    {
                        var template = Engine_UiTemplates.Screen(stated.ScreenId);
                        if (template != null && !string.IsNullOrEmpty(template.FlipAction))
                        {
                            Engine_UiScreenActions.Run(template.FlipAction, Engine_UiCommandList.Revealed);
                            return true;
                        }
                    }

                    // Two-page books turn on the horizontal input or a page arrow.
                    string? provider = Engine_UiTemplates.Screen(stated.ScreenId)?.Provider;
                    if (provider == "item-book" || provider == "abilities" || provider == "realestate")
                    {
                        // A clicked page arrow clears _screenPageHeld, so a click still turns the
                        // page in the same direction as the last held input.
                        int turn = Fable2Input.MenuHorizontal;
                        if (turn == 0)
                        {
                            var turnBook = this._books.Book(stated.ScreenId);
                            if (turnBook != null)
                            {
                                int clicked = PageArrowClicked(turnBook);
                                if (clicked != 0)
                                {
                                    turn = clicked;
                                    _screenPageHeld = 0;
                                }
                            }
                        }
                        // Turning is edge-triggered. Holding right gives turn 1 on every frame,
                        // but only the first frame sets BookPage to 1; releasing resets
                        // _screenPageHeld to 0.
                        if (turn != 0 && turn != _screenPageHeld)
                        {
                            Fable2PageProviders.BookPage = turn > 0 ? 1 : 0;
                            Godot.GD.Print($"[game-ui] screen {stated.ScreenId}: page turned — now on Page{Fable2PageProviders.BookPage + 1}");
                        }
                        _screenPageHeld = turn;
                    }

                    if (Fable2Input.MenuTabPrevPressed || Fable2Input.MenuTabNextPressed)
                    {
                        bool next = Fable2Input.MenuTabNextPressed;
                        // Next maps to 73 and previous to 72. When both are pressed, next wins.
                        uint tabAction = next ? 73u : 72u;
                        uint tabDepth = HostBridge.ScreenAction(tabAction);
                        Godot.GD.Print($"[game-ui] screen {stated.ScreenId}: {(next ? "RB" : "LB")} forwarded as "
                            + $"ScreenAction({tabAction}) — queue depth {tabDepth}");
                        return true;
                    }
                    // The pointer and over-page swallowing run every frame that gets this far,
                    // pressed or not.
                    PointerPage(this._books.Book(stated.ScreenId));
                    this.SwallowOverPages(this._books.Book(stated.ScreenId));

                    if (Fable2Input.MenuAcceptPressed || PointerList(_screenMenuView))
                    {
                        var acceptView = _screenMenuView;
                        // Mod menus get the first chance at the accept. When they take it, the
                        // view is refreshed and reported, and Commit is not tried.
                        if (acceptView != null
                            && Engine_UiModMenus.Activated(acceptView, _screenMenu.PopulationScript,
                                _screenMenu.Script.Highlighted, _screenMenu.Script.Highlighted?.Command,
                                Engine_UiCommandList.Screen, false))
                        {
                            acceptView.Refresh();
                            this.ReportMenuView(acceptView);
                            return true;
                        }
                        // Both flags are captured before Commit because Commit can change them.
                        // Nested means the highlighted row has a grandparent.
                        bool flowWasActive = Engine_UiDyeFlow.Active || Engine_UiAugmentFlow.Active;
                        bool nested = _screenMenu?.Script.Highlighted?.Parent?.Parent != null;
                        var commitMenu = _screenMenu;
                        if (commitMenu != null && commitMenu.Commit())
                        {
                            if (nested)
                            {
                                Cue(false, "select");
                            }
                            // FollowDyeFlow runs only when the commit started or ended a dye or
                            // augment flow.
                            if ((Engine_UiDyeFlow.Active || Engine_UiAugmentFlow.Active) != flowWasActive)
                            {
                                commitMenu.FollowDyeFlow();
                            }
                            _screenMenuView?.Refresh();
                            this.ReportMenuView(_screenMenuView);
                        }
                        else
                        {
                            // When the menu does not commit, the accept goes to the host as action
                            // 36 and the log records the queue depth.
                            uint acceptDepth = HostBridge.ScreenAction(36);
                            Godot.GD.Print($"[game-ui] screen {stated.ScreenId}: A press forwarded as "
                                + $"ScreenAction({36u}) — queue depth {acceptDepth}");
                        }
                        return true;
                    }

                    if (Fable2Input.MenuBackPressed)
                    {
                        var backMenu = _screenMenu;
                        // Back is handled in order: collapse one fold level, then end any dye or
                        // augment flow, and only then forward action 37 to the host.
                        if (backMenu != null && backMenu.Collapse())
                        {
                            Cue(false, "cancel");
                            _screenMenuView?.Refresh();
                            Godot.GD.Print($"[game-ui] screen {stated.ScreenId}: B collapsed one level — "
                                + $"cursor {backMenu.Script.CurrentHighlightIdx}/{backMenu.Script.Visible.Count}");
                            return true;
                        }
                        if (Engine_UiDyeFlow.Active || Engine_UiAugmentFlow.Active)
                        {
                            Engine_UiDyeFlow.End();
                            Engine_UiAugmentFlow.End();
                            _screenMenu?.FollowDyeFlow();
                            _screenMenuView?.Refresh();
                            return true;
                        }
                        uint backDepth = HostBridge.ScreenAction(37);
                        Godot.GD.Print($"[game-ui] screen {stated.ScreenId}: B press forwarded as "
                            + $"ScreenAction({37u}) at fold depth {_statedFold.Item2} — "
                            + $"queue depth {backDepth}");
                    }
                    // A takeover frame with no handled input still returns true, because the list
                    // owns the frame.
                    return true;
                }
            }
            // DECLINED: the list view is hidden and gives up the input.
            if (_screenMenuView != null) { _screenMenuView.Visible = false; }
            if (Engine_UiHostOptionsPage.Open
                && (!pause.HasValue || pause.Value.ScreenId != Engine_UiDetailPages.OptionsScreenId))
            {
                Engine_UiOptionsPending.Leave();
            }
            Fable2Input.ScreenMenuOwnsInput = false;
            // The adopted address survives only while a modal sits over an owned screen. Any other
            // decline clears it so the list is adopted again later.
            if (!pause.HasValue || !pause.Value.ModalUp || !ScreenOwnsList(pause.Value.ScreenId))
            {
                _screenMenuAddress = 0;
            }

            // WHY not. One line per distinct reason state (screen × cause),
            // never per frame.
            if (pause.HasValue && pause.Value.ScreenId != 0 && pause.Value.ScreenId != 31)
            {
                // Decline codes: 0 means a modal is up, 1 means the screen is not owned, 2 means
                // the followed screen differs, and 3 covers everything else.
                int decline = pause.Value.ModalUp ? 0
                    : !ScreenOwnsList(pause.Value.ScreenId) ? 1
                    : _followedScreen != pause.Value.ScreenId ? 2 : 3;
                // Screen id goes in bits 40 and up, the decline code in bits 32–39, and the modal
                // mode in the low 32 bits only for code 0. For example, screen 5 with code 1 gives
                // 0x0000050100000000.
                long declineKey = ((long)pause.Value.ScreenId << 40) | ((long)decline << 32)
                    | (uint)(decline == 0 ? (int)pause.Value.ModalMode : 0);
                if (_screenMenuDeclined != declineKey)
                {
                    _screenMenuDeclined = declineKey;
                    string why = decline switch
                    {
                        0 => $"a modal is up (mode {pause.Value.ModalMode})",
                        1 => "this screen is not in the owned set",
                        2 => "the guest has not built its presentation yet",
                        _ => "no drawn presentation has a populated ExpandableMenu pool",
                    };
                    Godot.GD.Print($"[game-ui] screen {pause.Value.ScreenId} left MIRRORED — {why}");
                }

                // BACK WITH NOTHING ELSE UP is still a stated command: an
                // owned screen without a drawn list still forwards back and
                // the tab switches to the guest.
                if (IsRevealed && !pause.Value.ModalUp
                    && ScreenOwnsList(pause.Value.ScreenId))
                {
                    // Only one command is forwarded per frame, in the order back, previous tab,
                    // next tab. The input is owned even when nothing was pressed.
                    Fable2Input.ScreenMenuOwnsInput = true;
                    if (Fable2Input.MenuBackPressed)
                    {
                        HostBridge.ScreenAction(37);
                    }
                    else if (Fable2Input.MenuTabPrevPressed)
                    {
                        HostBridge.ScreenAction(72);
                    }
                    else if (Fable2Input.MenuTabNextPressed)
                    {
                        HostBridge.ScreenAction(73);
                    }
                    return true;
                }

                // Screens with revealed input run their screen actions with this frame's accept
                // and back presses.
                if (IsRevealed && !pause.Value.ModalUp
                    && Engine_UiScreenActions.OwnsRevealedInput(pause.Value.ScreenId))
                {
                    Fable2Input.ScreenMenuOwnsInput = true;
                    Engine_UiScreenActions.RunRevealed(
                        pause.Value.ScreenId,
                        Fable2Input.MenuAcceptPressed,
                        Fable2Input.MenuBackPressed);
                    return true;
                }
            }
            // The guest keeps the input whenever no owned-screen fallback applied.
            return false;
        }

        private static bool AbilitiesBladeOpen()
        {
            return Fable2Bridge.AbilitiesAssignmentOpen();
        }

        // Which open Armature (screen_id) owns which drawn presentation.
        private uint PresentationFor(uint screenId) {
            // Returns the hash of the first owned entry whose screen matches. It returns 0 when
            // the host list is missing or has no match, and 0 means "not pinned" to
            // FindListPresentation.
            var owned = HostBridge.GetInGameScreens()?.Owned;
            if (owned == null) return 0;
            foreach (var (hash, s) in owned)
                if (s == (int)screenId) return hash;
            return 0;
        }
        /// <summary>The drawn presentation that holds this screen's
        /// populated ExpandableMenu.</summary>
        private System.Nullable<System.ValueTuple<uint, Engine_UiDrawnPresentation>> FindListPresentation(uint screenId)
        {
            // The presentation the host names for this screen, when it
            // names one, pins the match.
            var keyed = PresentationFor(screenId);
            // The first presentation that passes every filter wins. It needs a screen with a menu
            // group, must match the pinned hash when there is one, and must have a non-empty live
            // list in _screenLists.
            foreach (var (hash, p) in _drawn)
            {
                if (p.Screen == null || Engine_ExpandableMenuItems.FindGroup(p.Screen) == null) continue;
                if (keyed != 0 && hash != keyed) continue;
                // The pause root presentation only answers for screen 0.
                if (screenId != 0 && string.Equals(p.Name, PausePresentation, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (_screenLists.TryGetValue(hash, out var liveList) && liveList.Count > 0)
                    return (hash, p);
            }
            return null;
        }

        private uint UpScreenId()
        {
            // The provider's pause state first, then the in-game screen.
            var st = HostBridge.GetPauseState();
            if (st != null && st.Value.ScreenId != 0 && st.Value.ScreenId != 31)
                return st.Value.ScreenId;
            if (_inGameScreen != null && (int)_inGameScreen.Value != 0
                && _inGameScreen != Engine_UiModel.InGameScreen.None)
                return (uint)(int)_inGameScreen.Value;
            return 0;
        }

        private (bool Top, bool Bottom)? StatedMenuEndFades(uint presentation)
        {
            // Presentation 0, or one missing from the menu model, gives null rather than a pair of
            // false flags.
            if (presentation == 0 || !_menuModel.Menus.TryGetValue(presentation, out var m)) return null;
            return (m.FadesTopEnd, m.FadesBottomEnd);
        }
    }
}
