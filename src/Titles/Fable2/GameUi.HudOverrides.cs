/*
 * Runs several per-frame parts of the game UI. It drives a standalone host mod menu that takes the
 * pad for itself, and maps HUD override element names to node ordinals and host textures, with the
 * lookups cached per document instance. It derives the HUD layout from the current document,
 * places widget mounts and the mod copies cloned from them, advances the notice queue, steps the
 * front-end prebuild, and frees the views built from pattern books that the mount replaced.
 * DeriveHudLayout sets _hudScreen, and the override appliers read it, so they do nothing until a
 * document has been derived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiCommandList;
using static Peldelix.Ui.Engine_UiModMenus;
using static Peldelix.Ui.Engine_UiNotices;
using Colors = Godot.Colors;

namespace Peldelix.Titles.Fable2
{
    public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
    {
        /// <summary>a standalone host mod menu takes the pad exclusively — its view is opened
        /// directly rather than as a UI screen, so the host input claim is made here.</summary>
        private bool DriveHostModMenu(double delta)
        {
            // consume a request first, so a pending one is never stranded
            if (TakeStandalone() is Standalone opened)
            {
                // Opening closes any menu already open, so the request taken this frame always
                // wins over the one on screen.
                OpenHostModMenu(opened);
            }
            // False tells the caller this method drove nothing this frame. True means the
            // standalone menu consumed the frame's input.
            if (_hostMenuView == null)
            {
                return false;
            }
            // nothing is suspended under a standalone menu, so losing the front end closes it
            if (!GodotObject.IsInstanceValid(_hostMenuView) || !IsRevealed || _presentation == null)
            {
                CloseHostModMenu();
                return false;
            }
            // the host's own input-box modal sits above this screen and owns the pad
            Engine_UiHostScreen hostScreen = _hostScreen;
            // The property pattern is false for null as well as for a closed screen, so only an
            // open host screen yields the pad.
            if (hostScreen is { IsOpen: true })
            {
                return false;
            }
            _hostMenuView.Visible = true;
            // The pad claim is set again on every frame the menu is driven, not once when it
            // opens.
            Fable2Input.HostUiOwnsPad = true;
            // The order is focus, navigation, pointer hover and then reporting, so row actions and
            // the accept below read the highlight as it stands after this frame's movement.
            Focus(_hostMenuView, _hostMenuRoot, HostList);
            _hostMenuView.Navigate(Fable2Input.MenuDirection, delta);
            bool hoverLeftPress = PointerList(_hostMenuView);
            ReportMenuView(_hostMenuView);
            // Row actions take priority over back and accept. The opened submenu's name is used,
            // falling back to the root while no submenu is open.
            if (DriveRowActionsOn(_hostMenuView.OpenedMenuName ?? _hostMenuRoot, _hostMenuView.Menu?.Highlighted, _hostMenuView, 0, HostList))
            {
                return true;
            }
            if (Fable2Input.MenuBackPressed)
            {
                // Back first tries the view's own step back, then the shared Back helper. The menu
                // closes only when neither can step back any further.
                if (!_hostMenuView.Back() && !Back(_hostMenuView))
                {
                    CloseHostModMenu();
                }
                return true;
            }
            // A left press while hovering over a row counts as accept, just like the pad's accept
            // button.
            if (!Fable2Input.MenuAcceptPressed && !hoverLeftPress)
            {
                return true;
            }
            // The row is captured before Activate, so Activated receives the row that was
            // highlighted when the press came, whatever Activate does to the menu.
            Engine_UiExpandableMenu.Item row = _hostMenuView.Menu?.Highlighted;
            string verb = _hostMenuView.Activate();
            Activated(_hostMenuView, _hostMenuRoot, row, verb, HostList, true);
            // The field and the node are checked again, because the activation may have closed the
            // menu and cleared the field, or freed the view.
            if (_hostMenuView != null && GodotObject.IsInstanceValid(_hostMenuView))
            {
                _hostMenuView.TakeOpenedScreen();
                _hostMenuView.Refresh();
            }
            return true;
        }


        /// <summary>opens a standalone menu — over the pause layer in game, over the host
        /// screen at the front end.</summary>
        private void OpenHostModMenu(Standalone request)
        {
            // The request has already been taken, so a menu name with no template is dropped
            // rather than retried.
            if (_presentation == null || Engine_UiTemplates.Menu(request.Menu) is not { } template)
            {
                return;
            }
            // one standalone menu at a time — a second request replaces the first
            CloseHostModMenu();
            bool inGame = HostBridge.IsInGame;
            string presentation = inGame ? PausePresentation : FrontEndMenuPresentation;
            Engine_FrontEndMenuView view = Engine_FrontEndMenuView.Dressed("HostModMenu", _presentation.PatternBookFor(presentation), inGame, _presentation.DocumentFor(presentation), _presentation.Theme);
            // Only the anchor's depth is replaced; X and Y stay as the dressing set them.
            view.Anchor = new Vector3(view.Anchor.X, view.Anchor.Y, 8000f);
            (inGame ? (Node)_presentation.MenuLayer : _presentation).AddChild(view);
            view.Bind(template.Build(null));
            _hostMenuView = view;
            _hostMenuRoot = request.Menu;
            // The opened notice is sent only after both fields are set, so it sees the new menu as
            // current.
            StandaloneOpened(view, request.Menu, request.Player);
        }

        private void CloseHostModMenu()
        {
            if (_hostMenuView == null)
            {
                return;
            }
            // The validity check avoids queueing a node that is already freed; the fields are
            // cleared either way.
            if (GodotObject.IsInstanceValid(_hostMenuView))
            {
                _hostMenuView.QueueFree();
            }
            _hostMenuView = null;
            // StandaloneClosed receives the root name before it is cleared to empty.
            StandaloneClosed(_hostMenuRoot);
            _hostMenuRoot = string.Empty;
        }

        // the displayed player: a client shows seat two
        private static int HudLocalPlayer => CoopSession.IsClient ? 2 : 1;

        /// <summary>every rebuilt quad a <c>heads_up/</c> element's name resolves to, cached per
        /// element and logged once.</summary>
        private int[] HudOverrideOrdinals(Engine_UiScreen screen, Engine_UiBindings bindings, string element)
        {
            // The caches are reset before lookup, so ordinals computed against an earlier document
            // are never returned for a new one.
            ResetHudOverrideCaches(screen);
            if (_hudOverrideOrdinals.TryGetValue(element, out int[] cached))
            {
                return cached;
            }
            List<int> ordinals = [];
            // A toggle node with no quad of its own is expanded to the leaf quads under it, while
            // a node that has a quad is taken as it is.
            foreach (int ordinal in HudOverrideToggleOrdinals(screen, bindings, element))
            {
                // Ordinals outside the screen's node array are skipped instead of indexed.
                if (ordinal < 0 || ordinal >= screen.Nodes.Length)
                {
                    continue;
                }
                UiNode node = screen.Nodes[ordinal];
                if (node.Quad != null)
                {
                    ordinals.Add(ordinal);
                }
                else
                {
                    CollectLeafQuads(node, ordinals);
                }
            }
            // This runs only on a cache miss, so each element is logged once per document,
            // including the "not found" case.
            GD.Print($"[hud-overrides] element '{element}' → {(ordinals.Count == 0 ? "not found" : string.Join(",", ordinals))}");
            // Empty results are cached too, so a missing element is not searched for or logged
            // again.
            return _hudOverrideOrdinals[element] = [.. ordinals];
        }

        /// <summary>the toggle nodes a <c>heads_up/</c> element's name resolves to — by the
        /// document's slide-toggle bindings first, then by the element paths where no binding
        /// names it.</summary>
        private int[] HudOverrideToggleOrdinals(Engine_UiScreen screen, Engine_UiBindings bindings, string element)
        {
            ResetHudOverrideCaches(screen);
            if (_hudOverrideToggles.TryGetValue(element, out int[] cached))
            {
                return cached;
            }
            List<int> ordinals = [];
            // With no bindings, resolution falls straight through to matching element paths.
            if (bindings != null)
            {
                ordinals.AddRange(bindings.Elements(Engine_UiBindings.Kind.SlideToggle, element));
            }
            if (ordinals.Count == 0)
            {
                // The path list is built lazily, once per document; ResetHudOverrideCaches nulls
                // it when the screen changes.
                _hudOverridePaths ??= Engine_UiHudHold.Paths(screen);
                foreach ((string path, UiNode node) in _hudOverridePaths)
                {
                    if (Engine_UiHudOverrides.MatchesPath(path, element))
                    {
                        ordinals.Add(node.Ordinal);
                    }
                }
            }
            // Icons resolve further to leaf quads in HudOverrideOrdinals, while slides and the
            // second HUD's slide table use these toggle ordinals directly.
            return _hudOverrideToggles[element] = [.. ordinals];
        }

        /// <summary>the cached lookups die with the screen they were built against — a different
        /// document is a different element tree.</summary>
        private void ResetHudOverrideCaches(Engine_UiScreen screen)
        {
            // The comparison is by reference, so a document reloaded with identical content is
            // still a new instance and clears every cache.
            if (ReferenceEquals(_hudOverrideScreen, screen)) return;
            _hudOverrideScreen = screen;
            _hudOverridePaths = null;
            _hudOverrideOrdinals.Clear();
            _hudOverrideToggles.Clear();
        }

        /// <summary>The host texture a <c>heads_up/</c> override's icon loads to, or <c>0</c>
        /// where it loads nothing — an icon that fits the slot registers as-is, anything else is
        /// fitted into a fresh slot-sized image.</summary>
        private uint HudOverrideTexture(string icon)
        {
            // A cached zero also returns here, so an icon that failed is warned about once, not on
            // every frame.
            if (_hudOverrideTextures.TryGetValue(icon, out uint cached)) return cached;
            uint handle = 0;
            Texture2D loaded = LoadMarkerIcon(icon);
            if (loaded != null)
            {
                // 128 is the slot's side in pixels, used for the fit test, the fitting and the
                // empty slot alike.
                if (Engine_UiHudOverrides.FitsSlot(loaded.GetWidth(), loaded.GetHeight(), 128))
                {
                    handle = Engine_UiHostTextures.Register(loaded);
                }
                else
                {
                    // decompress before converting; a format still refused here simply loads nothing
                    using Image source = Engine_ServerSyncs.Image(loaded);
                    // Short-circuiting means Decompress runs only on a compressed image, and a
                    // failed decompress skips the icon.
                    if (source != null && !source.IsEmpty()
                        && (!source.IsCompressed() || source.Decompress() == Error.Ok))
                    {
                        source.Convert(Image.Format.Rgba8);
                        (int width, int height, int dx, int dy) = Engine_UiHudOverrides.FitIcon(source.GetWidth(), source.GetHeight(), 128);
                        if (width != 0)
                        {
                            source.Resize(width, height, Image.Interpolation.Lanczos);
                            using Image slot = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
                            slot.Fill(Colors.Transparent);
                            // The resized icon is copied into a transparent 128 by 128 image at
                            // (dx, dy), so whatever the icon does not cover stays see-through.
                            slot.BlitRect(source, new Rect2I(0, 0, width, height), new Vector2I(dx, dy));
                            slot.GenerateMipmaps();
                            handle = Engine_UiHostTextures.Register(ImageTexture.CreateFromImage(slot));
                        }
                    }
                }
            }
            if (handle == 0)
            {
                GD.PushWarning($"[hud-overrides] icon '{icon}' loads nothing; the element keeps its own art");
            }
            // Zero is cached like any handle, so a bad icon is not loaded again.
            return _hudOverrideTextures[icon] = handle;
        }

        private void ApplyHudIconOverrides(uint[] textures, int player)
        {
            // The generation is stamped before the null check, so it advances even when there is
            // no HUD document to apply to.
            _hudOverrideGeneration = Engine_UiHudOverrides.Generation;
            Engine_UiScreen doc = _hudScreen;
            if (doc == null)
            {
                return;
            }
            foreach ((string element, string icon) in Engine_UiHudOverrides.IconsFor(player))
            {
                // A zero handle leaves that element's texture entries untouched, so the element
                // keeps its own art.
                uint handle = HudOverrideTexture(icon);
                if (handle == 0)
                {
                    continue;
                }
                foreach (int ordinal in HudOverrideOrdinals(doc, _hud?.Bindings, element))
                {
                    // Only ordinals that index inside the caller's texture array are written.
                    if (ordinal >= 0 && ordinal < textures.Length)
                    {
                        textures[ordinal] = handle;
                    }
                }
            }
        }

        /// <summary>
        /// Slides are written at toggle ordinals, not at the leaf quads that icon overrides use.
        /// </summary>
        private void ApplyHudSlideOverrides(int[] slides, int player)
        {
            Engine_UiScreen doc = _hudScreen;
            if (doc == null)
            {
                return;
            }
            foreach ((string element, int slide) in Engine_UiHudOverrides.SlidesFor(player))
            {
                foreach (int ordinal in HudOverrideToggleOrdinals(doc, _hud?.Bindings, element))
                {
                    if (ordinal >= 0 && ordinal < slides.Length)
                    {
                        slides[ordinal] = slide;
                    }
                }
            }
        }

        /// <summary>holds the elements a player's overrides name, rebuilding the hold only when
        /// the document or the held set changes.</summary>
        private Engine_UiHudHold ApplyHudHold(ref Engine_UiHudHold hold, ref string key, Engine_UiScreen doc, int[] slides, bool[] active, float?[] opacity, int player)
        {
            // A player with no held pieces has the hold and key cleared and gets null back.
            List<string> piece = Engine_UiHudOverrides.HoldsFor(player);
            if (piece.Count == 0)
            {
                hold = null;
                key = string.Empty;
                return null;
            }
            // The key depends on order: pieces "a" and "b" give "a\nb", while "b" and "a" give a
            // different key and a rebuild.
            string identity = string.Join('\n', piece);
            // The hold is rebuilt only when none exists, the document instance differs, or the
            // held set changed. Otherwise the existing hold is reused.
            if (hold == null || !ReferenceEquals(hold.Screen, doc) || key != identity)
            {
                hold = new Engine_UiHudHold(doc, piece, null);
                key = identity;
                GD.Print($"[hud-overrides] player {player} holds {piece.Count} piece(s): {hold.OwnerCount} slide owner(s), {hold.FadedCount} element(s) held at their authored opacity");
            }
            // Apply runs on every call, even when the hold was reused, because the caller's arrays
            // are filled afresh.
            hold.Apply(slides, active, opacity);
            return hold;
        }

        /// <summary>the second player's HUD reads the same override table, keyed by the shared
        /// document's ordinals; the previous overrides are cleared first.</summary>
        private void ApplyHudOverridesTwo(Engine_UiBindings bindings)
        {
            // Only the entries that earlier overrides wrote are removed from the second HUD's
            // textures, so its other entries survive.
            foreach (int path in _hudTwoOverrideTextureOrdinals)
            {
                _hudTwoTextures.Remove(path);
            }
            _hudTwoOverrideTextureOrdinals.Clear();
            _hudTwoOverrideSlides.Clear();
            Engine_UiScreen shared = _hudScreen;
            // Without a document or any player-two override, the tables stay empty after the
            // clearing above.
            if (shared == null || !Engine_UiHudOverrides.AnyFor(2))
            {
                return;
            }
            foreach ((string element, string icon) in Engine_UiHudOverrides.IconsFor(2))
            {
                uint handle = HudOverrideTexture(icon);
                if (handle == 0)
                {
                    continue;
                }
                foreach (int ordinal in HudOverrideOrdinals(shared, bindings, element))
                {
                    // Each written ordinal is recorded so the next call can remove exactly these
                    // entries.
                    _hudTwoTextures[ordinal] = handle;
                    _hudTwoOverrideTextureOrdinals.Add(ordinal);
                }
            }
            foreach ((string element, int slide) in Engine_UiHudOverrides.SlidesFor(2))
            {
                foreach (int ordinal in HudOverrideToggleOrdinals(shared, bindings, element))
                {
                    _hudTwoOverrideSlides[ordinal] = slide;
                }
            }
        }

        private void EnsureHudRegistryRoutes()
        {
            // The flag is set before registering, so the two routes are registered once per
            // GameUi.
            if (_hudRegistryRoutesReady) return;
            _hudRegistryRoutesReady = true;
            // `@Gui.Meter(registry, handle, value, ...)` — writes a meter into the live HUD's values
            _guiNatives.Register("@Gui.Meter", call =>
            {
                // The HUD is rebuilt if needed before the live view is checked. A call whose first
                // two arguments do not parse is ignored.
                EnsureRebuiltHud();
                if (_hud is Engine_HudView view
                    && int.TryParse(call.Argument(0).Text, out int registry)
                    && uint.TryParse(call.Argument(1).Text, out uint handle))
                {
                    // Arguments 3 to 5 go through Number; a null text value becomes an empty
                    // string.
                    Engine_UiHudRegistryWrites.StateMeter(view.Values, registry, handle, call.Argument(2).Text ?? string.Empty, Engine_UiHudRegistryWrites.Number(call.Argument(3).Text), Engine_UiHudRegistryWrites.Number(call.Argument(4).Text), Engine_UiHudRegistryWrites.Number(call.Argument(5).Text));
                }
            });
            // `@Gui.Text(registry, handle, value)` — a text write, taken only for registry 6 and
            // handles that accept text
            _guiNatives.Register("@Gui.Text", call =>
            {
                EnsureRebuiltHud();
                if (_hud is Engine_HudView view
                    && int.TryParse(call.Argument(0).Text, out int registry)
                    && registry == 6
                    && uint.TryParse(call.Argument(1).Text, out uint handle)
                    && Engine_UiHudRegistryWrites.TakesText(handle))
                {
                    view.Values.StateText(handle, call.Argument(2).Text ?? string.Empty);
                }
            });
        }

        /// <summary>mounts one widget layer under a piece node of its own on the presentation
        /// host.</summary>
        private void MountHudWidget(string name, bool seatTwo, Node3D layer)
        {
            // The mount's name is the layer's name plus "Piece", so a layer named "Reticule" gets
            // a mount named "ReticulePiece".
            Node3D mount = new()
            {
                Name = layer.Name + "Piece",
            };
            // The layer sits under its mount, so ApplyHudWidgets moves the mount while the layer
            // keeps its own transform, and the copies live under the same mount.
            mount.AddChild(layer);
            _presentation.AddChild(mount);
            _hudWidgets.Add(new HudWidgetSlot
            {
                Name = name,
                SeatTwo = seatTwo,
                Layer = layer,
                Mount = mount,
            });
        }

        /// <summary>the HUD document and its layout, freshly derived: shipped bindings, mod
        /// layout, platform defaults and the player's own overrides, in that order.</summary>
        private (Engine_UiScreen Screen, Engine_HudLayout Layout)? DeriveHudLayout()
        {
            // The flag is one-shot: the call that finds it set clears it and returns null without
            // deriving. The next call derives again.
            if (_hudLayoutFresh)
            {
                _hudLayoutFresh = false;
                return null;
            }
            if (_presentation == null || _presentation.DocumentFor(HudPresentation) is not { } screen)
            {
                return null;
            }
            // A new document instance drops the cached resolve and rebinds both world icon layers
            // to it.
            if (!ReferenceEquals(screen, _hudScreen))
            {
                _hudScreen = screen;
                _hudResolve = null;
                foreach (Engine_HudWorldIcons icons in new[] { _worldIcons, _worldIconsTwo })
                {
                    if (icons != null && GodotObject.IsInstanceValid(icons))
                    {
                        icons.Bind(screen);
                    }
                }
                GD.Print($"[hud] '{HudPresentation}' changed under the mount — the layout is derived again from the new document " +
                    $"({screen.Nodes.Length} element(s))");
            }
            Engine_UiBindings bindings = Engine_UiBindings.Read(screen.Document);
            // The widescreen data is read only when the host applies widescreen; otherwise null is
            // passed.
            Engine_HudLayout layout = Engine_HudLayout.FromBindings(screen, bindings, HostAppliesWidescreen ? Engine_UiWidescreen.Read(screen.Document) : null, null);
            // The folder is created before anything is saved under it or art overrides are read
            // from it.
            Godot.DirAccess.MakeDirRecursiveAbsolute("user://hud");
            int moved = layout.ApplyModLayout();
            Fable2HudLayout.ApplyPlatformDefaults(layout);
            // The snapshot is saved after the mod layout and platform defaults but before the
            // player's overrides, so it never holds the player's own moves.
            layout.Save(HudLayoutSnapshotPath, "shipped+mods");
            int overridden = layout.ApplyOverrides(HudLayoutPath);
            List<string> pieceIds = [];
            foreach (Engine_HudLayout.Piece derived in layout.Pieces)
            {
                pieceIds.Add(derived.Id);
            }
            // With no HUD view, replaced is zero and no art is reloaded.
            int replaced = _hud?.Art.LoadOverrides("user://hud", pieceIds) ?? 0;
            GD.Print($"[hud] layout derived again: {bindings.Describe()}; {replaced} piece(s) replaced from user://hud"
                + (moved == 0 ? string.Empty : $"; {moved} piece(s) moved by mods")
                + (overridden == 0 ? string.Empty : $"; {overridden} piece(s) moved by {HudLayoutPath}"));
            return (screen, layout);
        }

        private void OnHudRebuilt(Engine_HudView view)
        {
            // Rebuilds of any view other than the main HUD are ignored.
            if (!ReferenceEquals(view, _hud))
            {
                return;
            }
            if (_hudTwo != null && GodotObject.IsInstanceValid(_hudTwo))
            {
                // The second HUD takes the main view's screen and layout and builds from them, so
                // both seats share one derived layout.
                _hudTwo.Screen = view.Screen;
                _hudTwo.Layout = view.Layout;
                _hudTwo.Build();
            }
            // Widget copies are rebuilt after the second HUD, on every main HUD rebuild.
            ApplyHudWidgetCopies();
        }

        /// <summary>a mod's widget copies — one duplicate of each widget the mod cloned, mounted
        /// under that widget's own mount. The copies are rebuilt with the HUD.</summary>
        private void ApplyHudWidgetCopies()
        {
            Engine_HudModPieces.ModLayout layout = _hud != null && GodotObject.IsInstanceValid(_hud) ? _hud.ModLayout : null;
            // A client HUD means a network client that is not playing local co-op; it changes the
            // widget id that DeclaredId gives.
            bool clientHud = CoopSession.IsClient && !CoopSession.LocalCoop;
            foreach (HudWidgetSlot slot in _hudWidgets)
            {
                // Old copies are freed and the list cleared for every slot, even when no layout
                // remains to make new ones from.
                foreach ((Engine_HudWidgets.Copy copy, _) in slot.Copies)
                {
                    if (GodotObject.IsInstanceValid(copy))
                    {
                        copy.QueueFree();
                    }
                }
                slot.Copies.Clear();
                if (layout == null || !GodotObject.IsInstanceValid(slot.Mount))
                {
                    continue;
                }
                string widget = Engine_HudWidgets.DeclaredId(slot.Name, slot.SeatTwo, clientHud);
                foreach (Engine_HudModPieces.Clone clone in layout.Clones)
                {
                    // Only clones whose source is this slot's widget id get a copy under this
                    // mount.
                    if (clone.Of != widget)
                    {
                        continue;
                    }
                    Engine_HudWidgets.Copy copy = new()
                    {
                        Name = clone.Id.Replace('.', '_'),
                        Source = slot.Layer,
                    };
                    slot.Mount.AddChild(copy);
                    slot.Copies.Add((copy, clone));
                    GD.Print($"[hud-mods] '{clone.Id}' ({clone.Mod}) is a copy of the widget '{widget}'");
                }
            }
        }

        /// <summary>places each widget mount by its layout state against the live window every
        /// frame, and tells each copy its shift, scale and pivot.</summary>
        private void ApplyHudWidgets(Vector2 window)
        {
            // A window with a zero or negative side places nothing this frame.
            if (_hud == null || !GodotObject.IsInstanceValid(_hud) || _hud.ModLayout is not { } layout
                || window.X <= 0 || window.Y <= 0)
            {
                return;
            }
            bool split = Engine_Views.Split;
            bool clientHud = CoopSession.IsClient && !CoopSession.LocalCoop;
            foreach (HudWidgetSlot slot in _hudWidgets)
            {
                if (!GodotObject.IsInstanceValid(slot.Layer) || !GodotObject.IsInstanceValid(slot.Mount))
                {
                    continue;
                }
                string widget = Engine_HudWidgets.DeclaredId(slot.Name, slot.SeatTwo, clientHud);
                // the toast is a whole-screen overlay
                bool overlay = slot.Name == "AchievementToast";
                // The toast, and every widget when the screen is not split, uses the whole window.
                // Otherwise each widget uses its own seat's frame.
                Engine_UiSeats.Frame seat = Engine_UiSeats.Of(window, overlay || !split ? Engine_UiSeats.Seat.Whole : slot.SeatTwo ? Engine_UiSeats.Seat.PlayerTwo : Engine_UiSeats.Seat.PlayerOne);
                Vector2 extent = seat.Extent;
                Engine_HudWidgets.Widget spec = Engine_HudWidgets.Find(widget);
                // without a layout record the widget sits at its own declared home
                Engine_HudLayout.Piece placed = _hud.Layout.Find(widget) ?? new Engine_HudLayout.Piece(widget, slot.Name, spec?.Home ?? Engine_HudLayout.Anchor.Centre, Vector2.Zero, string.Empty, Engine_HudLayout.Drive.None, -1, true, null, 0, false, default);
                Engine_HudWidgets.State state = Engine_HudWidgets.StateOf(widget, layout.Hidden, layout.Scales, placed.Anchor, placed.Offset, extent);
                // Visibility and position are written only when they differ, so unchanged frames
                // leave the nodes alone.
                if (slot.Mount.Visible == state.Hidden)
                {
                    slot.Mount.Visible = !state.Hidden;
                }
                Basis basis = seat.Transform(0f).Basis;
                float factor = Engine_HudLayout.Scale(extent);
                // The shift is scaled and its Y flipped before going through the seat's basis. A
                // shift of (10, 20) with factor 2 becomes (20, -40, 0) before the basis.
                Vector3 shift = basis * new Vector3(state.Shift.X * factor, -state.Shift.Y * factor, 0f);
                if (slot.Mount.Position != shift)
                {
                    slot.Mount.Position = shift;
                }
                // The layer is scaled on every frame; SetPieceScale knows which layer types take
                // it.
                SetPieceScale(slot.Layer, state.Scale);
                if (slot.Copies.Count == 0)
                {
                    continue;
                }
                // the copy scales about the layer's own origin, so the widget's anchor has to be
                // found inside that origin's space before the copies can be told that pivot
                Engine_HudLayout.Anchor home = spec?.Home ?? Engine_HudLayout.Anchor.Centre;
                // The pivot comes from the widget's declared home with zero offset, not from where
                // the layout placed it.
                Vector2 placement = Engine_HudLayout.Place(new Engine_HudLayout.Piece(widget, string.Empty, home, Vector2.Zero, string.Empty, Engine_HudLayout.Drive.None, -1, true, null, 0, false, default), extent);
                Vector3 projected = seat.Transform(0f) * new Vector3(placement.X, placement.Y, 0f);
                // The inverse of the layer's transform carries the projected anchor into the
                // layer's own space, where the copy scales.
                Vector3 pivot = slot.Layer.Transform.AffineInverse() * projected;
                foreach ((Engine_HudWidgets.Copy copy, Engine_HudModPieces.Clone clone) in slot.Copies)
                {
                    if (!GodotObject.IsInstanceValid(copy))
                    {
                        continue;
                    }
                    Engine_HudWidgets.State mine = Engine_HudWidgets.CopyState(state, clone.Offset, layout.Scales, clone.Id);
                    Vector3 copyShift = basis * new Vector3(clone.Offset.X * factor, -clone.Offset.Y * factor, 0f);
                    copy.Shift = new Vector2(copyShift.X, copyShift.Y);
                    // A copy's scale is relative to the widget's own. A widget at 0.5 with a copy
                    // at 1.0 gives a factor of 2, and a zero widget scale gives 1.
                    copy.ScaleFactor = state.Scale > 0 ? mine.Scale / state.Scale : 1f;
                    copy.Pivot = new Vector2(pivot.X, pivot.Y);
                }
            }
        }

        /// <summary>hands a widget layer its scale; the toast mount passes it to the toast.</summary>
        private void SetPieceScale(Node3D layer, float scale)
        {
            // Only these four layer types and the toast mount take a scale; any other layer is
            // left unscaled.
            switch (layer)
            {
                case Engine_HudReticule reticule:
                    reticule.PieceScale = scale;
                    break;
                case Engine_HudSlowTimeDial dial:
                    dial.PieceScale = scale;
                    break;
                case Engine_HudWorldIcons icons:
                    icons.PieceScale = scale;
                    break;
                case Engine_HudWorldSprites accompaniment:
                    accompaniment.PieceScale = scale;
                    break;
                default:
                    if (ReferenceEquals(layer, _toastMount) && _toast != null && GodotObject.IsInstanceValid(_toast))
                    {
                        _toast.PieceScale = scale;
                    }
                    break;
            }
        }

        /// <summary>Advances the host-owned notice queue: in game a notice shows in its own box,
        /// at the front end through the host's notice box; the next one waits until the current
        /// one is gone.</summary>
        private void DriveNotices(bool inGame)
        {
            // a notice is finished once its box is gone; a front-end notice finishes through
            // its own callback
            if (Current is { } current)
            {
                // While a front-end notice is showing, or its in-game box still exists, the queue
                // waits.
                if (_noticeOnFrontEnd || _boxes.Boxes.Any(b => b.Name == current.BoxName))
                {
                    return;
                }
                // Once the box is gone, the notice finishes with outcome 0 before the next one is
                // considered.
                Finish(0);
            }
            // In game the queue waits for the front notice box to be empty; at the front end it
            // waits for the host's notice box to be empty.
            bool free = inGame ? _boxes.FrontOf(PeldelixNoticeBoxes) == null : Engine_UiHostBoxes.Notice == null;
            if (!free || TakeNext() is not { } next)
            {
                return;
            }
            if (inGame)
            {
                _noticeOnFrontEnd = false;
                _boxes.InfoBoxEx(next.BoxName, next.Seconds, next.Body);
            }
            else
            {
                _noticeOnFrontEnd = true;
                // The host box's callback clears the flag and finishes the notice. A negative
                // outcome maps to -1 and anything else to 0.
                Engine_UiHostBoxes.Tell(next.Body, outcome =>
                {
                    _noticeOnFrontEnd = false;
                    Finish(outcome < 0 ? -1 : 0);
                });
            }
        }

        private void DriveFrontEndPrebuild()
        {
            // A _menuPrebuild of 3 marks the prebuild finished. It also stops while shaders warm,
            // in game, with a live world, after leaving the front end, or when the device is lost.
            if (_menuPrebuild >= 3 || _presentation is not { IsLoaded: true } || !Engine_ShaderWarmup.Done
                || HostBridge.IsInGame || GameWorld.HasActiveWorld || _frontEndLeft || Engine_RdHealth.IsDeviceLost)
            {
                return;
            }
            using Engine_FramePhases.Scope attribution = Engine_FramePhases.Measure("ui.menu.prebuild");
            _frontEndPrebuild.Step(
                true,
                name => _presentation.DocumentFor(name),
                path => _presentation.TryWarmTexture(path),
                name => _presentation.PatternBookFor(name),
                name => _books.PrebuildFrontEnd(name),
                1.5,
                240);
            // Only reaching the Complete stage sets the counter to 3; earlier stages keep stepping
            // on later calls.
            if (_frontEndPrebuild.CurrentStage is Engine_UiFrontEndPrebuild.Stage.Complete)
            {
                _menuPrebuild = 3;
            }
        }

        private void PrebuildMenuAtTitle(string presentation, bool owned)
        {
            // The presentation name is compared ignoring case, and the prebuild steps only when
            // the title screen is owned.
            if (!owned || !string.Equals(presentation, TitlePresentation, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            DriveFrontEndPrebuild();
        }

        /// <summary>The mount changed under us. The owned books built from the changed files are
        /// retired, and the views built from them go too, to be built again from the new files.</summary>
        private void OnPatternBooksRetired(IReadOnlyList<string> names)
        {
            // The set ignores case, so every Contains test below matches names whatever their
            // case.
            HashSet<string> changed = new(names, StringComparer.OrdinalIgnoreCase);
            int forgot = _books.Retire(changed);
            _spells.Retire(changed);
            ForgetHostScreens();
            if (changed.Contains("coopscreen"))
            {
                _coopPattern = null;
            }
            // The HUD takes the new book only when its own presentation changed and the view is
            // still alive; Build then runs with the new art.
            if (changed.Contains(HudPresentation) && _presentation != null && _hud != null && GodotObject.IsInstanceValid(_hud))
            {
                Engine_UiTheme hud = _presentation.PatternBookFor(HudPresentation);
                _hud.Art.Shipped = hud;
                // the world icons read the same book, so they take the new one too
                foreach (Engine_HudWorldIcons icons in new[] { _worldIcons, _worldIconsTwo })
                {
                    if (icons != null && GodotObject.IsInstanceValid(icons))
                    {
                        icons.Art = hud;
                    }
                }
                _hud.Build();
            }
            // Open lists are redressed before the front-end, pause, cycler and menu-box views are
            // freed.
            RedressOpenLists(changed);
            if (changed.Contains(FrontEndMenuPresentation))
            {
                FreeView(ref _menuView);
                FreeView(ref _cardView);
                FreeView(ref _saveCardView);
                FreeView(ref _warningView);
                _guestDialogShownText = null;
                _hostBoxShown = null;
            }
            if (changed.Contains(PausePresentation))
            {
                FreeView(ref _pauseView);
                _pauseBook = null;
            }
            if (changed.Contains(CyclerPresentation))
            {
                FreeView(ref _pauseBanner);
            }
            if (changed.Contains(Engine_UiMenuBox.Presentation))
            {
                FreeView(ref _goldenCockView);
                _goldenCockPage = null;
            }
            GD.Print($"[game-ui] the mount changed {string.Join(", ", names)} — {forgot} owned book(s) and the views " +
                $"built from them go, and are built again from the new files");
            return;

            // FreeView nulls the caller's field whether or not the node was still valid, so each
            // view is built again on next use.
            static void FreeView<TView>(ref TView view) where TView : Node3D
            {
                if (view == null)
                {
                    return;
                }
                if (GodotObject.IsInstanceValid(view))
                {
                    view.QueueFree();
                }
                view = null;
            }
        }

        /// <summary>the menu highlight's canvas pose on the book that draws it, relative to the
        /// screen menu's anchor, or null where the book has no highlight.</summary>
        private Transform3D? ScreenMenuCursorPose(Engine_UiTheme book)
        {
            // A null book or a book without a "MenuHighlight" art node gives null.
            Node3D highlight = book?.ArtSourceNode("MenuHighlight", 0);
            if (highlight == null)
            {
                return null;
            }
            Transform3D pose = Engine_UiTheme.CanvasTransform(highlight);
            // The pose is made relative to the screen menu's anchor: an anchor of (100, 50) and a
            // highlight at (130, 70, z) give an origin of (30, 20, z).
            pose.Origin -= new Vector3(_screenMenuAnchor.X, _screenMenuAnchor.Y, 0f);
            return pose;
        }
    }
}
