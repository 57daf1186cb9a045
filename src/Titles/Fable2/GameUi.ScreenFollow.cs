using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Game;
using Peldelix.Mods;
using Peldelix.AndroidRuntime;

namespace Peldelix.Titles.Fable2
{
    public partial class GameUi :
        Node,
        IAndroidMenuPrebuild,
        IGameTitleUi

    {
        void ReportCamera()
        {
            if (_viewport is not { } viewport
                || viewport.GetCamera3D() is not { } camera)
            {
                return;
            }
            bool pauseUp =
                _pauseView is { } sample
                && GodotObject.IsInstanceValid(sample)
                && sample.Visible;
            // Zero while the pause view is hidden, so its position stops affecting the hash until
            // it shows again.
            Vector3 pauseAt =
                pauseUp ? _pauseView!.GlobalPosition : Vector3.Zero;
            var hash = new HashCode();
            hash.Add(camera.GetInstanceId());
            hash.Add((int)camera.Projection);
            hash.Add((int)camera.KeepAspect);
            // Rounding the size to one decimal keeps tiny changes from producing a new log line:
            // 12.34 and 12.26 both hash as 12.3.
            hash.Add(MathF.Round(
                camera.Size, 1, MidpointRounding.AwayFromZero));
            hash.Add(camera.GlobalPosition);
            hash.Add(viewport.Size);
            hash.Add(_container?.Size);
            hash.Add(GetViewport().GetVisibleRect().Size);
            hash.Add(pauseUp);
            hash.Add(pauseAt);
            hash.Add(pauseUp
                ? camera.UnprojectPosition(pauseAt) : Vector2.Zero);
            int code = hash.ToHashCode();
            // Logs only when something hashed changed, so a steady camera prints once instead of
            // every frame.
            if (code == _cameraReported)
            {
                return;
            }
            _cameraReported = code;
            GD.Print(
                $"[ui-camera] '{camera.Name}' proj={camera.Projection} "
                + $"keep={camera.KeepAspect} size={camera.Size:0.#} "
                + $"pos={camera.GlobalPosition} "
                + $"viewport={viewport.Size} container={_container?.Size} "
                + $"window={GetViewport().GetVisibleRect().Size}"
                + (pauseUp
                    ? $" pauseView@{pauseAt} "
                        + $"screen={camera.UnprojectPosition(pauseAt)}"
                    : string.Empty));
        }

        /// <summary>
        /// True while a wheel is open and for one pass after it closes, because _modWheelBlanked
        /// only clears on the next ModWheelIcons call.
        /// </summary>
        bool ModWheelIconsStale =>
            ModWheel.OpenPlayer != 0 || _modWheelBlanked;

        /// <summary>Drives the second Fable II wheel through the same
        /// accept/back/page handling the first one uses — its wedges belong
        /// to the mods, so there is no game wheel to leave it open.</summary>
        void FollowModWheelButtonsTwo()
        {
            // Resets on any frame that has a wheel player and grows by one on each frame that does
            // not, so the 31st such frame in a row closes wheel 2. At most one button acts per
            // frame, in the order below.
            _modWheelWaitingTwo =
                Fable2Bridge.GetExpressionWheelPlayer() != 0
                    ? 0 : _modWheelWaitingTwo + 1;
            if (_modWheelWaitingTwo > ModWheelOpenGrace)
            {
                _modWheelWaitingTwo = 0;
                ModWheel.Close(2);
            }
            else if (Fable2Input.WheelTwoAcceptPressed)
            {
                ModWheel.Choose(2, _wheelSectorTwo);
            }
            else if (Fable2Input.WheelTwoBackPressed)
            {
                ModWheel.Close(2);
            }
            else if (Fable2Input.WheelTwoNextPressed)
            {
                ModWheel.StepPage(2, 1);
            }
            else if (Fable2Input.WheelTwoPrevPressed)
            {
                ModWheel.StepPage(2, -1);
            }
        }

        /// <summary>
        /// Photo mode takes the fixed top slot, which the texts and icons place at position 3.
        /// </summary>
        static void PutPhotoModeOnModWheel() =>
            ModWheel.SetTop(new ModWheel.Fixed(
                "Photo Mode",
                PhotoModeWheelIcon,
                Peldelix.Game.GamePhotoMode.RequestOpen));

        /// <summary>Pressed-button codes, tested on every open wheel
        /// sample. Each frame without a wheel player counts, and 30
        /// unanswered frames close the wheel. Accept chooses the mirrored
        /// sector, back closes, the front buttons shove the page.</summary>
        void FollowModWheelButtons()
        {
            // Same timeout as the second wheel: 31 frames in a row with no wheel player close it.
            // Only the first matching button in this chain acts on a frame.
            _modWheelWaiting = Fable2Bridge.GetExpressionWheelPlayer() != 0
                ? 0 : _modWheelWaiting + 1;
            if (_modWheelWaiting > ModWheelOpenGrace)
            {
                _modWheelWaiting = 0;
                ModWheel.Close();
            }
            else if (Fable2Input.MenuAcceptPressed)
            {
                ModWheel.Choose(_wheelSector);
            }
            else if (Fable2Input.MenuBackPressed)
            {
                ModWheel.Close();
            }
            else if (Fable2Input.MenuTabNextPressed)
            {
                ModWheel.StepPage(1);
            }
            else if (Fable2Input.MenuTabPrevPressed)
            {
                ModWheel.StepPage(-1);
            }
        }

        /// <summary>The wheel's captions, template-aligned: the labels the
        /// pack chose where it chose one, the game's LOC strings elsewhere.
        /// Entries beyond the eight wedges are paged to — the list before the
        /// first one still shows.</summary>
        string[]? ModWheelTexts(
            Peldelix.Ui.Engine_UiScreen doc, string[] told)
        {
            int player = ModWheel.OpenPlayer;
            var quads = player != 0 ? ModWheelItems(doc) : null;
            if (quads == null || quads.Length == 0)
            {
                // told comes back unchanged when no mod wheel is open or the template has no
                // usable wheelmenu, leaving the game's captions.
                return told;
            }
            if (_modWheelTexts == null
                || _modWheelTexts.Length != told.Length)
            {
                _modWheelTexts = new string[told.Length];
            }
            // Refilled from told on every call so the wedges left alone here show the game's text.
            // The buffer is reused, so a caller must not keep it past the next call.
            Array.Copy(told, _modWheelTexts, told.Length);
            var entries = ModWheel.Entries();
            // Only positions 0 to 6 are rewritten, and the eighth keeps the game's caption from
            // told. Position 3 carries the fixed top entry whenever one is set. The other
            // positions ask EntryAt for the entry on the open player's current page.
            for (int i = 0; i < quads.Length && i < 7; i++)
            {
                if (ModWheel.Top is { } top && i == 3)
                {
                    _modWheelTexts[quads[i].Wedge] = ModText.Game(top.Label);
                    continue;
                }
                int entry = ModWheel.EntryAt(
                    ModWheel.PageOf(player), i, entries.Count,
                    ModWheel.TopTaken);
                // A position with no entry on this page gets an empty caption rather than the
                // game's, so a short last page shows nothing under its unused wedges.
                _modWheelTexts[quads[i].Wedge] =
                    entry >= 0 ? ModText.Game(entries[entry].Wheel) : string.Empty;
            }
            return _modWheelTexts;
        }

        /// <summary>The wheel's icons: the mods' on the wedges their entries
        /// occupy, a blank under the rest — the wheel lo stays bound, so an
        /// icon left bound would outlive the toggle and sit on a wedge that
        /// now belongs to another page. Empty where the game took the pad
        /// back, so its own icon replaces the last frame it was overwritten.</summary>
        uint[] ModWheelIcons(Peldelix.Ui.Engine_UiScreen doc, uint[] textures)
        {
            int player = ModWheel.OpenPlayer;
            // Records whether this pass overwrote icons. The first call after the wheel closes
            // clears it, and that is what keeps ModWheelIconsStale true for one more pass so the
            // game's own icons come back.
            _modWheelBlanked = player != 0;
            var quads = player != 0 ? ModWheelItems(doc) : null;
            if (quads == null || quads.Length == 0)
            {
                return textures;
            }
            // Zero means the blank is not registered yet. It is built once, as a 1x1 RGBA8 image,
            // and reused for every wedge without an icon.
            if (_modWheelBlank == 0)
            {
                var image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
                _modWheelBlank = Engine_UiHostTextures.Register(
                    ImageTexture.CreateFromImage(image));
            }
            var entries = ModWheel.Entries();
            for (int i = 0; i < quads.Length && i < 7; i++)
            {
                uint icon;
                if (ModWheel.Top is { } top && i == 3)
                {
                    icon = ModWheelIcon(top.Icon);
                }
                else
                {
                    int entry = ModWheel.EntryAt(
                        ModWheel.PageOf(player), i, entries.Count,
                        ModWheel.TopTaken);
                    icon = entry >= 0
                        ? ModWheelIcon(entries[entry].WheelIcon) : _modWheelBlank;
                }
                foreach (int quad in quads[i].Quads)
                {
                    // Only slots that are in range and already carry a texture are replaced. A
                    // zero slot stays zero, so nothing is drawn where the template draws nothing.
                    if (quad < textures.Length && textures[quad] != 0)
                    {
                        textures[quad] = icon;
                    }
                }
            }
            return textures;
        }

        uint ModWheelIcon(string path)
        {
            if (path.Length == 0)
            {
                return _modWheelBlank;
            }
            // Each path is looked up once. A texture that fails to load is cached as the blank
            // key, so the load is not retried. _modWheelBlank must already be registered, or a
            // failure caches 0.
            if (!_modWheelIconKeys.TryGetValue(path, out uint key))
            {
                var texture = Engine_HudModPieces.LoadAnyTexture(path);
                key = texture != null
                    ? Engine_UiHostTextures.Register(texture) : _modWheelBlank;
                _modWheelIconKeys[path] = key;
            }
            return key;
        }

        /// <summary>For each template position, the wheel-local texts ids it
        /// hosts — so a wedge's icon can replace its lock and its caption
        /// without knowing which text runs sit under it.</summary>
        (int Wedge, int[] Quads)[]? ModWheelItems(
            Peldelix.Ui.Engine_UiScreen doc)
        {
            // Cached per document instance, including a null result, so the warnings below print
            // once per document rather than every frame.
            if (ReferenceEquals(_modWheelDoc, doc))
            {
                return _modWheelItems;
            }
            _modWheelDoc = doc;
            _modWheelItems = null;
            Peldelix.Ui.UiNode? wheel = null;
            foreach (var node in doc.Nodes)
            {
                if (node.Name == "wheelmenu")
                {
                    wheel = node;
                    break;
                }
            }
            if (wheel is null)
            {
                GD.PushWarning(
                    "[mod-wheel] hud has no wheelmenu; the wheel keeps the "
                    + "game's entries");
                return null;
            }
            var titles = new List<Peldelix.Ui.UiNode>();
            CollectTitles(wheel, titles);
            if (titles.Count < 8)
            {
                GD.PushWarning(
                    $"[mod-wheel] wheelmenu has {titles.Count} text "
                    + $"element(s), not the eight wedges");
                return null;
            }
            // Only the first eight captions in depth-first order count as wedges and any later
            // text elements are dropped, so the template's tree order fixes which caption is which
            // position.
            titles.RemoveRange(8, titles.Count - 8);
            var items = new (int, int[])[titles.Count];
            for (int i = 0; i < titles.Count; i++)
            {
                // The builder nests decorated texts within a couple of
                // transform levels of their source element.
                var top = titles[i];
                // Climb from each caption to the highest ancestor under the wheel that still holds
                // only this one caption, so the quads gathered below belong to this wedge alone. A
                // caption two transform levels under a group holding just it climbs to that group;
                // a parent holding two captions stops the climb.
                while (top.Parent is { } parent && !ReferenceEquals(parent, wheel)
                    && TitlesUnder(parent, titles) == 1)
                {
                    top = parent;
                }
                var quads = new List<int>();
                CollectQuads(top, quads);
                items[i] = (titles[i].Ordinal, quads.ToArray());
            }
            _modWheelItems = items;
            return items;
        }

        /// <summary>
        /// Depth-first, each parent before its children. The root itself is never included, so the
        /// order here fixes the wedge positions.
        /// </summary>
        static void CollectTitles(
            Peldelix.Ui.UiNode node, List<Peldelix.Ui.UiNode> into)
        {
            foreach (var child in node.Children)
            {
                if (child.Text != null)
                {
                    into.Add(child);
                }
                CollectTitles(child, into);
            }
        }

        static int TitlesUnder(
            Peldelix.Ui.UiNode node, List<Peldelix.Ui.UiNode> titles)
        {
            int count = titles.Contains(node) ? 1 : 0;
            foreach (var child in node.Children)
            {
                count += TitlesUnder(child, titles);
            }
            return count;
        }

        /// <summary>
        /// Unlike CollectTitles, this includes the starting node itself.
        /// </summary>
        static void CollectQuads(Peldelix.Ui.UiNode node, List<int> into)
        {
            if (node.Quad != null)
            {
                into.Add(node.Ordinal);
            }
            foreach (var child in node.Children)
            {
                CollectQuads(child, into);
            }
        }
        uint[] HudTextures(
            Engine_UiHudStand stand)
        {
            // Reallocated only when the element count changes. The same array is handed out on
            // every call.
            if (_hudTextures == null
                || _hudTextures.Length != stand.Count)
            {
                _hudTextures = new uint[stand.Count];
            }
            Array.Copy(
                stand.Textures, _hudTextures, stand.Count);
            _wheelItems.Textures(
                stand.Screen.Document, _hudTextures);
            var bindings = _hud?.Bindings;
            if (bindings != null)
            {
                // The binding registry fills only the slots the stand and the wheel items left at
                // zero, so their textures take precedence.
                foreach (var binding in bindings.All)
                {
                    if (binding.Kind
                            != Peldelix.Ui.Engine_UiBindings.Kind.Image
                        || binding.ElementOrdinal < 0
                        || binding.ElementOrdinal
                            >= _hudTextures.Length
                        || _hudTextures[binding.ElementOrdinal] != 0)
                    {
                        continue;
                    }
                    if (_hud!.Values.RegistryImage(
                            binding.NameHash) is { } record)
                    {
                        _hudTextures[binding.ElementOrdinal] = record;
                    }
                }
            }
            // After the stand's own textures: a captured icon is the player's
            // character, so it must win both the binding registry and the
            // wheel item slots on every open — including a reopen that lands
            // on the deferred-rebuild frame.
            ApplyHudIconOverrides(_hudTextures, HudLocalPlayer);
            // Records which stand build this buffer was filled from.
            _hudTexturesGeneration = stand.Generation;
            return _hudTextures;
        }

        void Retire(uint address, string why)
        {
            if (!_drawn.TryGetValue(address, out var drawn))
            {
                return;
            }
            GD.Print(
                $"[game-ui] retired '{drawn.Name}' — {why}");
            drawn.Node.QueueFree();
            _drawn.Remove(address);
            _screenLists.Remove(address);
            // If the retired address owned the screen menu, the options state is left and the
            // screen menu gives up input.
            if (_screenMenuAddress == address)
            {
                Engine_UiOptionsPending.Leave();
                _screenMenuAddress = 0;
                _screenMenu = null;
                _screenMenuView?.QueueFree();
                _screenMenuView = null;
                _screenMenuScreen = uint.MaxValue;
                Fable2Input.ScreenMenuOwnsInput = false;
            }
            // Retiring the pause presentation hides its view and stops it swallowing the back
            // button.
            if (drawn.Name == PausePresentation)
            {
                _pauseTreeUp = false;
                if (_pauseView != null)
                {
                    _pauseView.Visible = false;
                }
                Fable2Input.PauseMenuSwallowsBack = false;
            }
            _movieSlots.Remove(address);
            _suppressed.Remove(address);
        }

        /// <summary>Everything on screen comes down — the guest is no longer
        /// listening for mirrored players anywhere near the front end.</summary>
        void RetireDrawn(string why)
        {
            if (_drawn.Count == 0)
            {
                return;
            }
            // The keys are copied first because Retire removes from _drawn, and changing a
            // Dictionary while enumerating it throws.
            foreach (uint address in new List<uint>(
                _drawn.Keys))
            {
                Retire(address, why);
            }
        }

        /// <summary>Front-end presentations the shell stacks around the one it
        /// shows: the palette-H cards above the menus, the save-load cards
        /// above their own frame. They follow the guest's own stacking
        /// instead of vanishing, and retire with it.</summary>
        void FollowFrontEndExtras(
            List<Peldelix.Ui.Engine_UiModel.Presentation> live)
        {
            if (_presentation == null)
            {
                return;
            }
            var extras = new List<Peldelix.Ui.Engine_UiModel.Presentation>();
            foreach (var presentation in live)
            {
                if (!presentation.IsShowing)
                {
                    continue;
                }
                // Backslashes become slashes so GetFileNameWithoutExtension strips the directory
                // on every platform: "a\b\name.bgf" gives "name".
                var name = System.IO.Path.GetFileNameWithoutExtension(
                    presentation.Name.Replace('\\', '/'));
                if (!string.Equals(
                        name, _showing, StringComparison.OrdinalIgnoreCase)
                    && !Engine_UiFrontEndScreens.Is(name))
                {
                    extras.Add(presentation);
                }
            }
            // Collected first and retired afterwards, since Retire removes from _drawn.
            var gone = new List<uint>();
            foreach (uint address in _drawn.Keys)
            {
                if (extras.FindIndex(p => p.Address == address) < 0)
                {
                    gone.Add(address);
                }
            }
            foreach (uint address in gone)
            {
                Retire(address, "the guest stopped showing it");
            }
            foreach (var extra in extras)
            {
                // Every extra shares depth -1, which FollowStated turns into z = -1000, behind the
                // in-game stands at depth 0 and up.
                Follow(extra, -1);
            }
        }

        /// <summary>Whether the live presentations say this surface is absent.
        /// An address unseen this sample is not evidence of absence — the guest
        /// can keep a stand that stopped being drawn, and dropping it on
        /// address-not-seen showed the display box's bracket art past the end
        /// of the Sorrow. Only a presentation at the address saying otherwise
        /// releases the stand.</summary>
        static bool HiddenByGuest(
            List<Peldelix.Ui.Engine_UiModel.Presentation> live, Engine_UiStatedSurface surface)
        {
            // With no matching presentation the result is false, so an unseen surface is never
            // taken as hidden. It is true only when at least one presentation matches and none of
            // them is showing.
            bool described = false;
            foreach (var presentation in live)
            {
                if (surface.Matches(presentation))
                {
                    if (presentation.IsShowing)
                    {
                        return false;
                    }
                    described = true;
                }
            }
            return described;
        }

        /// <summary>The guest's in-game UI: its presentations, mirrored on
        /// top of the 3D scene while the front-end menu stays down.</summary>
        void FollowInGameUi(
            List<Peldelix.Ui.Engine_UiModel.Presentation> live)
        {
            if (_presentation == null)
            {
                return;
            }
            var shown = new List<Peldelix.Ui.Engine_UiModel.Presentation>();
            // Each surface's hidden flag is settled before the loop. A surface that did not stand
            // is withdrawn after it.
            bool intermissionDrawn = _surfaces.Intermission.Stand(_presentation, HiddenByGuest(live, _surfaces.Intermission));
            bool displayBoxDrawn = _surfaces.DisplayBox.Stand(_presentation, HiddenByGuest(live, _surfaces.DisplayBox));
            bool ownedDrawn = false;
            foreach (var presentation in live)
            {
                if (!presentation.IsShowing)
                {
                    continue;
                }
                // Godot's own component of the seam is redrawn from the saved
                // record rather than through the guest directDraw path, which
                // smeared the animated faces when two saves' files were
                // rebuilt in one frame. The guest's presentation is LEFT
                // RUNNING — the 3DS shows this stand as it is, with the
                // guest's art unmirrored under it (probe: 2026-05-28, the
                // bracket's running twos sit behind the stand's pip).
                if (_surfaces.Owns(presentation))
                {
                    ownedDrawn = true;
                    // HashSet.Add is false for an address already logged, so the notice prints
                    // once per address until the mark is cleared.
                    if (_suppressed.Add(presentation.Address))
                    {
                        GD.Print(
                            $"[game-ui] not mirroring '{presentation.Name}'"
                            + " — Godot owns this panel");
                    }
                    continue;
                }
                // A stand that failed to mirror presents live under the same
                // stack, so the guest's art would sit double under it.
                if (_surfaces.Intermission.Matches(presentation)
                    || _surfaces.DisplayBox.Matches(presentation))
                {
                    continue;
                }
                // The manager's own view of the world: anything it names is on
                // screen whether or not the presented set shows it — a panel
                // the guest draws without presenting is still drawn.
                if (!_statedOnly.Contains(presentation.Address))
                {
                    // The guest keeps its gdfonts, captions and warp panels
                    // registered at all times; only the hud stand and the
                    // pause cycler stand on the mirror. GDF glyphs render at
                    // their working resolution, so they look a touch smaller
                    // than the guest's screen-space text — accepted
                    // (project_gdf_glyph_size).
                    if (presentation.Is("hud.bgf")
                        || presentation.Is("menucycler.bgf"))
                    {
                        shown.Add(presentation);
                    }
                    continue;
                }
                // Clears the mark so that, if Godot takes this address over again later, the
                // notice prints again.
                _suppressed.Remove(presentation.Address);
                shown.Add(presentation);
            }
            // The hud draws at the back of the stack: a panel that follows it
            // belongs in front of it.
            shown.Sort((a, b) =>
                (!a.Is("hud.bgf") ? 1 : 0)
                .CompareTo(!b.Is("hud.bgf") ? 1 : 0));
            if (!intermissionDrawn)
            {
                _surfaces.Intermission.Withdraw();
            }
            if (!displayBoxDrawn)
            {
                _surfaces.DisplayBox.Withdraw();
            }
            // Taken from what is shown this sample and before any retirement, so it reflects the
            // guest rather than what is still drawn.
            HasInGameUi =
                shown.Count > 0
                || intermissionDrawn
                || displayBoxDrawn
                || ownedDrawn;
            // Both lists are built before any retirement because Retire edits _drawn. An address
            // that is still shown under a different short name is retired too, so the next Follow
            // stands the new presentation fresh.
            var gone = new List<uint>();
            var swapped = new List<uint>();
            foreach (var (address, drawn) in _drawn)
            {
                int at = shown.FindIndex(
                    p => p.Address == address);
                if (at < 0)
                {
                    gone.Add(address);
                }
                else if (!string.Equals(
                    ShortName(shown[at]), drawn.Name,
                    StringComparison.OrdinalIgnoreCase))
                {
                    swapped.Add(address);
                }
            }
            foreach (uint address in gone)
            {
                Retire(address, "the guest stopped showing it");
            }
            foreach (uint address in swapped)
            {
                Retire(
                    address,
                    "the guest reused this address for a different "
                    + "presentation");
            }
            // The front-end views are hidden only when some in-game presentation is shown, so they
            // stay up while the world has nothing to show yet.
            if (shown.Count > 0)
            {
                // The front-end menu can stay drawn across the hand-back
                // into the world the game started behind it.
                if (_menuView != null)
                {
                    _menuView.Visible = false;
                }
                if (_cardView != null)
                {
                    _cardView.Visible = false;
                }
                if (_saveCardView != null)
                {
                    _saveCardView.Visible = false;
                }
            }
            using var _p = Engine_FramePhases.Measure("ui.follow");
            for (int depth = 0; depth < shown.Count; depth++)
            {
                Follow(shown[depth], depth);
            }
        }

        void FollowList(
            uint address, string name,
            Peldelix.Ui.Engine_UiScreen? screen)
        {
            if (screen is null || Engine_ExpandableMenuItems.FindGroup(screen) is null)
            {
                return;
            }
            if (!_screenLists.TryGetValue(address, out var list))
            {
                list = new Peldelix.Ui.Engine_UiScreenMenu();
                _screenLists[address] = list;
            }
            // Strings are assigned once per list, and later string tables do not replace them.
            list.Strings ??= _presentation?.Strings;
            // The shared inventory source follows whichever string table the current presentation
            // has.
            if (Engine_UiInventorySource.Strings == null
                || !ReferenceEquals(
                    Engine_UiInventorySource.Strings,
                    _presentation?.Strings))
            {
                Engine_UiInventorySource.Strings =
                    _presentation?.Strings;
            }
            // The game GDB is attached the first time it is available, and the notice logs only
            // then.
            if (Engine_UiInventorySource.Globals == null
                && Peldelix.Gdb.Engine_GameGdb.Database is { } guestGdb)
            {
                Engine_UiInventorySource.Globals = guestGdb;
                Godot.GD.Print(
                    "[screen-menu] the inventory source has the game GDB"
                    + " — item rows can be read from the data areas now");
            }
            // The screen manager names the frame whose set this presentation
            // dresses — pause and the pause-box hud stands share the list at
            // 0x0066B468, and the two never agree on the row count. Before
            // the manager has been read back, the file alone decides.
            list.Model = _menuModel;
            // Screen id priority: the screen manager's owner for this address, then 0 for the
            // pause presentation, then UpScreenId().
            list.ScreenId = _screenOwners is not null
                && _screenOwners.TryGetValue(address, out int owner)
                    ? (uint)owner
                    : string.Equals(name, PausePresentation, StringComparison.OrdinalIgnoreCase)
                        ? 0u
                        : UpScreenId();
            bool refreshed;
            using (Engine_FramePhases.Measure("ui.list.rebuild"))
            {
                refreshed = list.Rebuild(address, screen);
            }
            // The screen menu view redraws only when the rebuild changed something and this list
            // is the one it shows.
            if (refreshed && ReferenceEquals(list, _screenMenu))
            {
                _screenMenuView?.Refresh();
            }
            // The pause menu draws into its own presentation, not the shared
            // screen-options one, so its captions take the same refresh.
            if (name == PausePresentation && _pauseMenu != null)
            {
                Peldelix.Ui.Engine_UiMenuSources.StatedPresentation = address;
                bool pauseRefreshed = Peldelix.Ui.Engine_UiMenuModel.ApplyStatedLabels(
                    _pauseMenu, _menuModel.For(address).Rows, true);
                int pauseRows = CountRows(_pauseMenu);
                // The sub-tabs' captions come off the focused page's own rows
                // — a GDB load landing after the build is the last writer.
                var pauseTabs = Peldelix.Ui.Engine_UiTemplates.Menu("pause-root");
                if (pauseTabs != null && pauseTabs.RefreshSources(_pauseMenu))
                {
                    pauseRefreshed = true;
                    GD.Print($"[game-ui] pause sub-tabs re-sourced — {pauseRows} row(s) "
                        + $"before, {CountRows(_pauseMenu)} after");
                }
                // The pause view is refreshed and reported once, whether the labels, the sub-tabs
                // or both changed.
                if (pauseRefreshed)
                {
                    _pauseView?.Refresh();
                    ReportMenuView(_pauseView);
                }
            }
        }
        /// <summary>Adds the screens the shell states outright, in the palette
        /// H order the sample's own slots take precedence in. A stated screen
        /// replaces any sampled entry at the same address and is marked as
        /// stated, so the follower mirrors it in full.</summary>
        void AddStatedScreens(
            List<Peldelix.Ui.Engine_UiModel.Presentation> live)

        {
            // Cleared on every call so that a screen stated last time is not treated as stated
            // now. While the front-end GUI is up, nothing is added.
            _statedOnly.Clear();
            if (Peldelix.Host.HostBridge.FrontEndGuiIsUp
                || Peldelix.Host.HostBridge.GetInGameScreens()
                    is not { } screens)
            {
                return;
            }

            uint[] stated =
            {
                (uint)screens.Current,
                Peldelix.Ui.Engine_UiSource.Current.DisplayBoxScreen(),
            };
            foreach (uint screen in stated)
            {
                if (screen == 31 || screen == uint.MaxValue)
                {
                    continue;
                }
                if (Engine_UiStatedScreens.Presentation(screens.Owned, screen)
                    is not (uint address, var file) || file == null)
                {
                    continue;
                }
                // Only the first live entry at this address is replaced. The current screen goes
                // before the display box, so if both resolve to one address, the display box's
                // entry is the one left.
                int at = live.FindIndex(p => p.Address == address);
                if (at >= 0)
                {
                    live.RemoveAt(at);
                }
                live.Add(Engine_UiStatedScreens.Entry(address, file));
                _statedOnly.Add(address);
            }
        }

        void FollowStated(uint address, string name, int depth)
        {
            if (_presentation == null)
            {
                return;
            }
            // A different name at the same address retires the old stand first. The null then
            // falls into the fresh-stand path below.
            if (_drawn.TryGetValue(address, out var occupant)
                && !string.Equals(occupant.Name, name,
                    StringComparison.OrdinalIgnoreCase))
            {
                Retire(address, "the screen manager states another presentation at this address");
                occupant = null;
            }
            bool freshlyStood = false;
            if (occupant is null)
            {
                var document = _presentation.DocumentFor(name);
                if (document is null)
                {
                    // Warns once per missing name. Nothing is added to _drawn, so the lookup
                    // repeats on the next sample.
                    if (_unmirrored.Add("stated:" + name))
                    {
                        GD.PushWarning(
                            $"[game-ui] the screen manager states '{name}', "
                            + "which is not among the shipped presentations");
                    }
                    return;
                }
                var stands = new Node3D
                {
                    Name = $"Stated_{name}",
                    Visible = false,
                };
                _presentation.AddChild(stands);
                occupant = new Peldelix.Ui.Engine_UiDrawnPresentation
                {
                    Name = name,
                    Node = stands,
                    Screen = document,
                };
                _drawn[address] = occupant;
                freshlyStood = true;
                GD.Print(
                    $"[game-ui] '{name}' stands by its STATED screen at "
                    + $"0x{address:X8} — {document.Nodes.Length} file "
                    + "element(s), no guest sample");
            }
            // Each depth step is 1000 units along z: depth 2 sits at z = 2000.
            occupant.Node.Position = new Vector3(0, 0, depth * 1000f);
            // The pause menu is adopted only when its stand is first created, not on every follow.
            if (freshlyStood && name == PausePresentation)
            {
                AdoptPauseMenu(occupant.Node, address);
            }
            // The bracket's sub-screens (the gloves page) carry the same
            // character cells the hud does, so they follow the same route.
            FollowList(address, name, occupant.Screen);
        }

        /// <summary>The file name without extension or campaign directory, the
        /// way the guest writes it.</summary>
        static string ShortName(Peldelix.Ui.Engine_UiModel.Presentation presentation) =>
            System.IO.Path.GetFileNameWithoutExtension(presentation.Name.Replace('\\', '/'));

        /// <summary>The presentation the in-game shell stands by, when the
        /// stack is readable and the shell has valid state: HudUp's own chain,
        /// whose live record has HudUp's class. 0 for every other shell — the
        /// pause status cycler, boot screens and the like do not own the
        /// field.</summary>
        static uint StatedHudPresentation()
        {
            // Each Peek must return exactly one word. Any value below 0x10000 is treated as not a
            // pointer, and any failed step yields 0.
            Span<uint> scratch = stackalloc uint[1];
            uint hudUp = Peldelix.Host.HostBridge.GuestAddress(0x83496B08u);
            if (hudUp == 0
                || Peldelix.Host.HostBridge.Peek(hudUp, scratch) != 1
                || scratch[0] < 0x10000u)
            {
                return 0;
            }
            uint state = scratch[0];
            // The state's first word must equal this guest address, which is the class check the
            // summary describes.
            if (Peldelix.Host.HostBridge.Peek(state, scratch) != 1
                || scratch[0] != Peldelix.Host.HostBridge.GuestAddress(0x82001610u))
            {
                return 0;
            }
            if (Peldelix.Host.HostBridge.Peek(state + 0x20u, scratch) != 1
                || scratch[0] < 0x10000u)
            {
                return 0;
            }
            if (Peldelix.Host.HostBridge.Peek(scratch[0] + 4u, scratch) != 1
                || scratch[0] < 0x10000u)
            {
                return 0;
            }
            return scratch[0];
        }

        void Follow(
            Peldelix.Ui.Engine_UiModel.Presentation presentation, int depth)
        {
            string name = ShortName(presentation);
            if (string.Equals(
                    name, HudPresentation,
                    StringComparison.OrdinalIgnoreCase))
            {
                // While the shell states its pointer, only that presentation
                // may set up the HUD stand. Before the shell exists the
                // presentation list is the only source, so the sample drives
                // it until the state arrives and names the real one — never a
                // replica that a Curator class-index sample happened to catch.
                uint stated = StatedHudPresentation();
                // With no stated pointer (0), the sampled presentation is taken as is. Once one is
                // stated, a hud presentation at any other address is ignored.
                if (stated != 0 && stated != presentation.Address)
                {
                    return;
                }
                EnsureRebuiltHud();
                _hudAddress = presentation.Address;
                // This path only ever shows the hud, never hides it. The hud stays hidden during a
                // full cutscene or while a mod screen hid it.
                if (_hud is { } hud
                    && GodotObject.IsInstanceValid(hud)
                    && !hud.Visible
                    && !_fullCutscene
                    && !_modScreenHidHud)
                {
                    hud.Visible = true;
                }
                return;
            }
            if (string.Equals(
                name, CyclerPresentation,
                StringComparison.OrdinalIgnoreCase))
            {
                // The cycler's address is only recorded here, and nothing is stood for it.
                _cyclerAddress = presentation.Address;
                return;
            }
            // Any other stand gets the same element-node scene, sourced from
            // the stand file itself.
            FollowStated(presentation.Address, name, depth);
        }

        /// <summary>Whether the shown presentation trails what the game says it
        /// is — the sample is only taken once the guest has called its shot.</summary>
        bool SampleIsOverdue()
        {
            // An armed ability is already on the page, but the guest hasn't
            // written its assignment yet — keep sampling until it does, or
            // the stand keeps the ungated build and shows nothing assigned.
            if (Fable2Bridge.AbilitiesAssignmentOpen())
            {
                // Returns true without touching the counter, so while the abilities assignment is
                // open every sample is hurried, with no limit.
                return true;
            }
            if (Peldelix.Host.HostBridge.GetPauseState() is not { } state)
            {
                // With no pause state the count starts over, so the next screen gets a full 30
                // hurried samples.
                _overdueSamples = 0;
                return false;
            }
            // Hurries while the followed screen is up, settled, owns a list and still has no list
            // presentation, for at most 30 samples in a row.
            if (state.ScreenId == _followedScreen
                && !state.ModalUp && ScreenOwnsList(state.ScreenId)
                && FindListPresentation(state.ScreenId) is null
                && _overdueSamples < 30)
            {
                _overdueSamples++;
                return true;
            }
            // A sample cannot race a settled move, so the hurry ends the
            // instant the guest is presenting the screen the way it does on a
            // direct open — no trailing frames, and the catch-up is logged
            // once. The settled-screen test keeps a modal child (a card chain,
            // a prompt) from silencing it while it alone is up.
            if (state.ScreenId == _followedScreen)
            {
                if (_overdueSamples > 0)
                {
                    GD.Print(
                        _overdueSamples >= 30
                        ? $"[game-ui] the follower gave up hurrying for screen {_followedScreen} and "
                          + "caught up at the ordinary cadence — the guest took longer than 30 frame(s) to build it"
                        : $"[game-ui] the follower caught up with screen {_followedScreen} in "
                          + $"{_overdueSamples} frame(s) — the guest's own build time, with no "
                          + "sampling cadence added to it");
                    _overdueSamples = 0;
                }
                return false;
            }
            // On any other screen it hurries for 30 samples, then returns false until the screen
            // matches or the pause state disappears and resets the counter.
            if (_overdueSamples >= 30)
            {
                return false;
            }
            _overdueSamples++;
            return true;
        }

        /// <summary>
        /// Shows the overlay and lets its render target update.
        /// Safe to call every frame.
        /// </summary>
        public void Reveal()
        {
            // Does nothing if already revealed, or before the container and viewport exist.
            if (IsRevealed || _container == null
                || _viewport == null)
            {
                return;
            }
            IsRevealed = true;
            _container.Visible = true;
            _viewport.RenderTargetUpdateMode =
                SubViewport.UpdateMode.Always;

            if (_showing != null)
            {
                GD.Print($"[game-ui] revealed '{_showing}'");
            }
            else
            {
                GD.Print(
                    "[game-ui] revealed with no front-end screen"
                    + (Peldelix.Host.HostBridge.IsInGame ? " (in game)" : ""));
            }
        }

        /// <summary>
        /// Hides the overlay and freezes its render target.
        /// Safe to call every frame.
        /// </summary>
        public void Conceal(string reason = "unstated")
        {
            if (!IsRevealed || _container == null
                || _viewport == null)
            {
                return;
            }
            IsRevealed = false;
            _container.Visible = false;
            GD.Print(
                $"[game-ui] concealed "
                + $"'{_showing ?? Screen}' — {reason}"
            );
            // The render target stops updating while concealed, and Reveal turns it back to
            // Always.
            _viewport.RenderTargetUpdateMode =
                SubViewport.UpdateMode.Disabled;
        }
    }
}
