/*
 * Builds the rebuilt Godot HUD and its world widgets, and keeps them in step each frame with guest
 * state read through the host bridge. BuildRebuiltHud creates the first head from the "hud"
 * document and shares its art, texture resolver and layout with a second head and hidden seat-two
 * widget copies used in split-screen co-op. SeatPlayerUi, ShareHudFeed and the player-two helpers
 * decide which seat and pad each HUD and menu serve, feeding seat two its own overlays on top of
 * the first head's live data. Other drivers adopt a screen's stated menu as a list view, roll the
 * credits, feed reticules and detect full cutscenes to show a letterbox. The first head must exist
 * before EnsureSplitScreenHud, which returns early without it and `_hudScreen`.
 */
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Audio;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Textures;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiModel;
using System.Globalization;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    /// <summary>
    /// Adopt a drawn screen's stated menu as an ordinary Godot list, or retire the one it owned.
    /// </summary>
    private void AdoptScreenMenu(uint address, Engine_UiDrawnPresentation drawn, uint screenId)
    {
        // Only addresses registered in `_screenLists` have an adopted menu; any other address
        // leaves `_screenMenu` null, which the next check turns into retiring the current view.
        if (_screenLists.TryGetValue(address, out var adopted))
        {
            _screenMenu = adopted;
        }
        else
        {
            _screenMenu = null;
        }
        if (_screenMenu is null)
        {
            // QueueFree defers deletion to the end of the frame; clearing the field makes the next
            // adoption build a fresh view instead of touching the dying one.
            _screenMenuView?.QueueFree();
            _screenMenuView = null;
            return;
        }
        // Same address, same screen and a live view: only reposition, keeping the bound menu,
        // cursor and scroll state, because the z follows the drawn node each call and the list
        // must stay in front of the screen as it moves.
        if (_screenMenuAddress == address && _screenMenuView is not null && _screenMenuScreen == screenId)
        {
            // X is shifted left by the screen's wide-list shift; z is the drawn node's depth plus
            // the screen's list lift.
            _screenMenuView.Position = new Vector3(_screenMenuAnchor.X - Engine_UiTemplates.WideListShift(screenId), _screenMenuAnchor.Y, drawn.Node.Position.Z + ListLift(screenId));
            return;
        }
        // The theme may be null; then no row pool is found, rows are drawn as text only, and the
        // anchor below keeps whatever value an earlier adoption left.
        var theme = _presentation!.PatternBookFor(drawn.Name);
        var rowPool = theme is null ? null : Engine_UiButtonPool.FindButtonPool(theme);
        if (rowPool is not null)
        {
            _screenMenuAnchor = Engine_UiTheme.CanvasTransform(rowPool).Origin;
        }
        // -1 means no authored ExpandableMenu carriage or Buttons panel; both are reset before the
        // search so ordinals from a previous screen cannot carry over.
        _screenMenuFollowOrdinal = -1;
        _screenMenuButtonsOrdinal = -1;
        if (drawn.Screen is { } docs
            && Engine_UiStatedPanel.FindByName(docs.Roots, "ExpandableMenu") is { } carriage)
        {
            _screenMenuFollowOrdinal = carriage.Ordinal;
            _screenMenuFollowAuthoredX = carriage.PositionX;
            // Buttons is searched for only beneath the carriage, not across the whole document.
            if (Engine_UiStatedPanel.FindByName([carriage], "Buttons") is { } authoredButtons)
            {
                _screenMenuButtonsOrdinal = authoredButtons.Ordinal;
            }
        }
        var cursorPose = ScreenMenuCursorPose(theme);

        _screenMenuPresentation = drawn.Name;
        // The old view is freed before its replacement is assigned, so at most one ScreenMenu
        // stays in the menu layer.
        _screenMenuView?.QueueFree();
        _screenMenuView = new Engine_FrontEndMenuView
        {
            Name = "ScreenMenu",
            Theme = theme,
            RowTemplate = rowPool is null ? null : Engine_FrontEndMenuView.RowTemplateIn(rowPool),
            CursorTemplate = theme?.Art("MenuHighlight"),
            CursorPose = cursorPose,
            ScreenId = screenId,
            StatedEndFades = () => StatedMenuEndFades(address),
            Ratings = Engine_UiRowRating.Resolve(drawn.Screen),
            Visible = false,
        };
        // The view joins the menu layer before Bind and positioning so it is in the tree when the
        // menu is bound.
        _presentation.MenuLayer.AddChild(_screenMenuView);
        _screenMenuView.Bind(_screenMenu.Menu);
        _screenMenuView.Position = new Vector3(_screenMenuAnchor.X - Engine_UiTemplates.WideListShift(screenId), _screenMenuAnchor.Y, drawn.Node.Position.Z + ListLift(screenId));
        // ListClip may yield no rectangle; the log line then reports the pool as unmasked.
        _screenMenuView.ClipRect = Engine_UiButtonPool.ListClip(drawn.Screen);

        // Recording the address and screen here is what enables the reposition-only path on the
        // next call.
        _screenMenuAddress = address;
        _screenMenuScreen = screenId;
        GD.Print($"[game-ui] Godot owns screen {screenId}'s list in '{drawn.Name}' — {_screenMenu.Describe()}, row art {(_screenMenuView.RowTemplate is null ? "NOT sourced (text-only rows)" : "cloned from the pattern book")}, anchor ({_screenMenuAnchor.X}, {_screenMenuAnchor.Y}, z {_screenMenuAnchor.Z}), clip {(_screenMenuView.ClipRect is { } clip ? $"y {clip.Position.Y:0}..{clip.End.Y:0}" : "NONE (pool unmasked)")}");
    }

    /// <summary>
    /// Multiplayer is checked first, so it wins when both books are open; null means neither is
    /// open.
    /// </summary>
    private Engine_UiListBookScreen? OpenListBook
    {
        get
        {
            if (_multiplayer.IsOpen)
            {
                return _multiplayer;
            }
            if (_modsBook.IsOpen)
            {
                return _modsBook;
            }
            return null;
        }
    }

    private void EnsureRebuiltHud()
    {
        // IsInstanceValid also catches a node that was freed while the reference to it lingered,
        // so a freed HUD is rebuilt.
        if (_hud is not null && IsInstanceValid(_hud))
        {
            return;
        }
        BuildRebuiltHud();
    }

    private void EnsureSplitScreenHud()
    {
        if (_hudTwo is not null && IsInstanceValid(_hudTwo))
        {
            return;
        }
        // The second head shares Art, ResolveTexture and Layout with the first and needs the HUD
        // document, so it cannot be built before BuildRebuiltHud succeeds.
        if (_presentation is null || _hud is null || !IsInstanceValid(_hud) || _hudScreen is not { } screen)
        {
            return;
        }
        // Its values layer over the first head's (Under) and it reads none of its own; it starts
        // suppressed, hidden and disabled until SeatPlayerUi enables it for split screen.
        _hudTwo = new Engine_HudView
        {
            Name = "HudPlayerTwo",
            Theme = _presentation.Theme,
            TopBoxWrapWidth = 1076.4f,
            TopBoxHeightRange = Engine_UiHudTopBox.HeightRange,
            Screen = screen,
            Art = _hud.Art,
            ResolveTexture = _hud.ResolveTexture,
            Layout = _hud.Layout,
            Values = new Engine_HudValues { Under = _hud.Values },
            ReadsValues = false,
            Seat = Engine_UiSeats.Seat.PlayerTwo,
            Suppressed = true,
            Visible = false,
            ProcessMode = ProcessModeEnum.Disabled,
        };
        _presentation.AddChild(_hudTwo);
        _hudTwo.Build();
        // Seat-two world icons built before this head existed were bound to the first head's
        // values; rebind them to the clone.
        if (_worldIconsTwo is not null && IsInstanceValid(_worldIconsTwo))
        {
            _worldIconsTwo.Values = _hudTwo.Values;
        }
    }

    private void BuildRebuiltHud()
    {
        if (_presentation is null)
        {
            return;
        }
        var screen = _presentation.DocumentFor(HudPresentation);
        // Without the document `_hud` stays null, so EnsureRebuiltHud tries the whole build again
        // on its next call.
        if (screen is null)
        {
            GD.PushWarning("[hud] 'hud' is not in the banks; no HUD.");
            return;
        }
        _hudScreen = screen;
        var bindings = Engine_UiBindings.Read(screen.Document);
        // Textures resolve from host textures first, then by name; widescreen data is read only
        // when the host applies widescreen.
        _hud = new Engine_HudView
        {
            Name = "Hud",
            Theme = _presentation.Theme,
            TopBoxWrapWidth = 1076.4f,
            TopBoxHeightRange = Engine_UiHudTopBox.HeightRange,
            Screen = screen,
            Art = new Engine_HudArt { Shipped = _presentation.PatternBookFor(HudPresentation) },
            ResolveTexture = hash => Engine_UiHostTextures.TryGet(hash) ?? ResolveNamed(hash),
            Layout = Engine_HudLayout.FromBindings(screen, bindings, HostAppliesWidescreen ? Engine_UiWidescreen.Read(screen.Document) : null, null),
        };
        // The minimap mod shares the HUD's resolver, and PauseRoot is a lambda so the pause
        // document is looked up each time it is asked for.
        Engine_UiMinimapMod.ResolveTexture = _hud.ResolveTexture;
        Engine_UiMinimapMod.PauseRoot = () => _presentation?.DocumentFor(PausePresentation);
        _hudLayoutFresh = true;
        // Derive and Rebuilt are hooked before Build runs below, so the first build already uses
        // them.
        _hud.Derive = DeriveHudLayout;
        _hud.Rebuilt += OnHudRebuilt;
        _hud.Values.Strings = _presentation.Strings;
        GameWhereabouts.Strings = _presentation.Strings;
        _presentation.AddChild(_hud);

        // Piece ids are taken from the shipped layout; they name which user art files the override
        // loader looks for.
        var pieceIds = new List<string>();
        foreach (var piece in _hud.Layout.Pieces)
        {
            pieceIds.Add(piece.Id);
        }
        // A null result means the startup export was skipped, which the log reports as the Android
        // case.
        var export = Engine_UiComponentLibrary.ExportAtStartup(
            Engine_UiComponentLibrary.ShouldSkipStartupExport(Engine_Platform.IsAndroid),
            () => Engine_UiComponentLibrary.ExportAll(name => _presentation!.PatternBookFor(name)));
        GD.Print(export is { } result
            ? $"[ui-components] {result} -> user://ui/components"
            : "[ui-components] Android: authoring export skipped; screen art loads on demand");

        // The folder must exist before the layout snapshot is saved and user overrides are read
        // from it.
        DirAccess.MakeDirRecursiveAbsolute("user://hud");
        // Order matters: mod layout, then platform defaults, then the snapshot labelled
        // "shipped+mods", then user overrides, so the snapshot never holds the user's own moves.
        var movedByMods = _hud.Layout.ApplyModLayout();
        Fable2HudLayout.ApplyPlatformDefaults(_hud.Layout);
        _hud.Layout.Save(HudLayoutSnapshotPath, "shipped+mods");
        var movedByUser = _hud.Layout.ApplyOverrides(HudLayoutPath);
        var replaced = _hud.Art.LoadOverrides("user://hud", pieceIds);
        // Build runs only after layout and art are final.
        _hud.Build();
        // Mod and user move counts are appended only when non-zero.
        GD.Print($"[hud] {bindings.Describe()}; {replaced} piece(s) replaced from user://hud"
            + (movedByMods == 0 ? string.Empty : $"; {movedByMods} piece(s) moved by mods")
            + (movedByUser == 0 ? string.Empty : $"; {movedByUser} piece(s) moved by {HudLayoutPath}"));
        if (Engine_Views.Split)
        {
            EnsureSplitScreenHud();
        }
        ApplyHudWidgetCopies();

        // Each widget is built twice: a visible seat-one copy and a hidden, disabled seat-two copy
        // mounted with the flag set; icons and dial sit at z 50, sprites at 52 and the reticule at
        // 54, so the reticule draws in front.
        _worldIcons = new Engine_HudWorldIcons
        {
            Name = "WorldIcons",
            Theme = _presentation.Theme,
            Art = _hud.Art.Shipped,
            Values = _hud.Values,
            Position = new Vector3(0f, 0f, 50f),
            ResolveTexture = ResolveNamed,
        };
        _worldIcons.Bind(screen);
        MountHudWidget("WorldIcons", false, _worldIcons);
        // With no second head yet this falls back to the first head's values; EnsureSplitScreenHud
        // rebinds it once the clone exists.
        _worldIconsTwo = new Engine_HudWorldIcons
        {
            Name = "WorldIconsTwo",
            Theme = _presentation.Theme,
            Art = _hud.Art.Shipped,
            Values = _hudTwo?.Values ?? _hud.Values,
            Position = new Vector3(0f, 0f, 50f),
            ResolveTexture = _worldIcons.ResolveTexture,
            Visible = false,
            ProcessMode = ProcessModeEnum.Disabled,
        };
        _worldIconsTwo.Bind(screen);
        MountHudWidget("WorldIcons", true, _worldIconsTwo);

        _worldSprites = new Engine_HudWorldSprites
        {
            Name = "WorldSprites",
            Theme = _presentation.Theme,
            Position = new Vector3(0f, 0f, 52f),
            ResolveTexture = ResolveNamed,
        };
        MountHudWidget("WorldSprites", false, _worldSprites);
        // Seat-two copies reuse seat one's resolver and name their seat explicitly, here through
        // SightView = 1.
        _worldSpritesTwo = new Engine_HudWorldSprites
        {
            Name = "WorldSpritesPlayerTwo",
            Theme = _presentation.Theme,
            Position = new Vector3(0f, 0f, 52f),
            ResolveTexture = _worldSprites.ResolveTexture,
            SightView = 1,
            Visible = false,
            ProcessMode = ProcessModeEnum.Disabled,
        };
        MountHudWidget("WorldSprites", true, _worldSpritesTwo);

        _reticule = new Engine_HudReticule
        {
            Name = "Reticule",
            Look = ReticuleLook,
            Position = new Vector3(0f, 0f, 54f),
            ResolveTexture = ResolveNamed,
        };
        MountHudWidget("Reticule", false, _reticule);
        // OnlyPlayer = 1 restricts this copy to the second player.
        _reticuleTwo = new Engine_HudReticule
        {
            Name = "ReticulePlayerTwo",
            Look = ReticuleLook,
            Position = new Vector3(0f, 0f, 54f),
            ResolveTexture = _reticule.ResolveTexture,
            OnlyPlayer = 1,
            Visible = false,
            ProcessMode = ProcessModeEnum.Disabled,
        };
        MountHudWidget("Reticule", true, _reticuleTwo);

        _slowTimeDial = new Engine_HudSlowTimeDial
        {
            Name = "SlowTimeDial",
            Position = new Vector3(0f, 0f, 50f),
            ResolveTexture = ResolveNamed,
        };
        MountHudWidget("SlowTimeDial", false, _slowTimeDial);
        _slowTimeDialTwo = new Engine_HudSlowTimeDial
        {
            Name = "SlowTimeDialTwo",
            Position = new Vector3(0f, 0f, 50f),
            ResolveTexture = _slowTimeDial.ResolveTexture,
            Visible = false,
            ProcessMode = ProcessModeEnum.Disabled,
        };
        MountHudWidget("SlowTimeDial", true, _slowTimeDialTwo);
        BuildAchievementToast();

        // Returns null when the presentation has no texture name table or the hash has no name in
        // it.
        Texture2D? ResolveNamed(uint hash)
        {
            if (_presentation!.TextureNames is not { } names || !names.TryResolve(hash, out var name))
            {
                return null;
            }
            return _presentation.LoadTexture(name);
        }
    }

    private void SeatPlayerUi(Vector2 window)
    {
        var split = Engine_Views.Split;
        if (_hud is not null && IsInstanceValid(_hud))
        {
            // Split screen seats the first head as player one; otherwise it covers the whole
            // window.
            _hud.Seat = split ? Engine_UiSeats.Seat.PlayerOne : Engine_UiSeats.Seat.Whole;
            // The partner is hidden when a co-op side is set and play is not local co-op.
            _hud.HidesPartner = CoopSession.Side != default && !CoopSession.LocalCoop;
            _hud.LocalPlayerTwo = CoopSession.IsClient && !CoopSession.LocalCoop;
            if (split)
            {
                EnsureSplitScreenHud();
            }
        }
        if (_hudTwo is not null && IsInstanceValid(_hudTwo))
        {
            _hudTwo.Window = window;
            // Seat two stays suppressed unless the screen is split, no full cutscene is playing
            // and a guest HUD address is known; the process mode is written only when it changes.
            var suppressed = !split || _fullCutscene || _hudAddress == 0u;
            _hudTwo.Suppressed = suppressed;
            var mode = suppressed ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
            if (_hudTwo.ProcessMode != mode)
            {
                _hudTwo.ProcessMode = mode;
            }
        }
        _spells.Window = window;
        // -1 stands for no second pad outside local co-op.
        Fable2Input.PlayerTwoPad = CoopSession.LocalCoop ? CoopSession.LocalPadTwo : -1;
        Fable2Input.MenuOwner = CoopSession.LocalCoop ? StatedMenuOwner() : 0;
        if (_presentation is not null && IsInstanceValid(_presentation))
        {
            // Menus are seated into a player's frame only when the screen is split and a menu
            // owner is stated; otherwise they fill the window at scale 1.
            var owner = split ? Fable2Input.MenuOwner : 0;
            if (owner != 0)
            {
                var frame = Engine_UiSeats.Of(window, Engine_UiSeats.For(owner, true));
                var canvas = Engine_HudLayout.CanvasExtent(window);
                var seated = frame.Extent * frame.Scale;
                // The smaller axis ratio keeps the whole canvas inside the seat; a seated extent
                // of 960x1080 on a 1920x1080 canvas gives min(0.5, 1) = 0.5. A zero canvas falls
                // back to 1.
                var scale = canvas.X > 0f && canvas.Y > 0f ? Mathf.Min(seated.X / canvas.X, seated.Y / canvas.Y) : 1f;
                _presentation.SeatMenus(scale, frame.Centre);
            }
            else
            {
                _presentation.SeatMenus(1f, Vector2.Zero);
            }
        }
        // Logged only when the owner changes, not every frame.
        if (Fable2Input.MenuOwner != _menuOwnerSaid)
        {
            _menuOwnerSaid = Fable2Input.MenuOwner;
            GD.Print(_menuOwnerSaid != 0
                ? $"[split-ui] the open menu is player {_menuOwnerSaid}'s — host menus read pad {(_menuOwnerSaid == 2 ? Fable2Input.PlayerTwoPad : 0)}, only that pad is masked"
                : "[split-ui] no menu owner stated — host menus read pad 0, masks hold every pad");
        }
    }

    internal static int WheelSector(Vector2 stick)
    {
        // Dead zone: a squared length under 0.1 (length about 0.32) selects no sector.
        if (stick.LengthSquared() < 0.1f)
        {
            return -1;
        }
        var best = -1;
        var bestDistance = float.MaxValue;
        for (var sector = 0; sector < 8; sector++)
        {
            // Sector s is centred at (s-1)*45 degrees, so sector 1 lies on +X and sector 3 on +Y;
            // the nearest unit point wins, e.g. stick (0.7, 0.7) is closest to 45 degrees, sector
            // 2. Strict < keeps the lower sector on a tie.
            var angle = (sector - 1) * (MathF.PI / 4f);
            var dx = stick.X - Mathf.Cos(angle);
            var dy = stick.Y - Mathf.Sin(angle);
            var distance = dx * dx + dy * dy;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = sector;
            }
        }
        return best;
    }

    private int ExpressionWheelOwner()
    {
        // A stated 0 keeps the last owner; any non-zero value other than 2 maps to player one.
        var stated = Fable2Bridge.GetExpressionWheelPlayer();
        if (stated != 0)
        {
            _wheelOwner = stated == 2 ? 2 : 1;
        }
        return _wheelOwner;
    }

    private void TellExitRefused()
    {
        var refused = Fable2Bridge.TakeExitRefused();
        if (refused == 0)
        {
            return;
        }
        // Online co-op always names the partner; in local co-op bit 0 of the refusal names player
        // two, otherwise player one.
        var text = !CoopSession.LocalCoop
            ? "Your partner must be with you to travel."
            : (refused & 1) != 0
                ? "Player two must be with you to travel."
                : "Player one must be with you to travel.";
        _boxes.InfoBoxEx(ExitRefusedBox, 5f, text);
    }

    /// <summary>
    /// &amp;&amp; binds before ||: a client always owns the pause; local co-op does only when the
    /// guest states owner 2.
    /// </summary>
    internal static bool PauseIsPlayerTwos() =>
        CoopSession.IsClient || CoopSession.LocalCoop && Fable2Bridge.GetMenuOwner() == 2;

    private int StatedMenuOwner()
    {
        // Owner priority: consent prompt, active mod menu box, guest message box seat, display box
        // seat, spell wheel player, then the guest's menu owner while the pause root or modal mode
        // 1 is up; 0 when none applies.
        if (_consentOwner != 0)
        {
            return _consentOwner;
        }
        if (Engine_UiModMenuBox.Active is { } modBox)
        {
            return modBox.Player;
        }
        var seat = _boxes.SeatOf(_boxes.GuestMessageBox);
        if (seat == 0 && HostBridge.GetDisplayBox() is { } displayBox)
        {
            seat = _boxes.SeatOf(displayBox.Item1);
        }
        if (seat != 0)
        {
            return seat;
        }
        var wheel = _spells.WheelPlayer;
        if (wheel != 0)
        {
            return wheel;
        }
        return HostBridge.GetPauseState() is { } pause && (pause.RootActive || pause.ModalMode == 1u)
            ? Fable2Bridge.GetMenuOwner()
            : 0;
    }

    private void ShareHudFeed()
    {
        if (_hud is null || _hudTwo is null || !IsInstanceValid(_hudTwo))
        {
            return;
        }
        // When player two resolves on its own, seat two uses its own resolve, slides and active
        // set; otherwise it mirrors the first head with seat-two slide overlays. Textures,
        // transform and texts always come from the first head.
        if (ResolvePlayerTwo())
        {
            _hudTwo.Resolve = _hudTwoResolve;
            _hudTwo.LiveSlides = _hudTwoSlideBuffer;
            _hudTwo.ElementActive = _hudTwoActive;
        }
        else
        {
            _hudTwo.Resolve = _hud.Resolve;
            _hudTwo.LiveSlides = SlidesForPlayerTwo(_hud.LiveSlides);
            _hudTwo.ElementActive = _hud.ElementActive;
            _hudTwo.ActiveInputs = _hud.ActiveInputs;
            _hudTwo.StatedOpacity = _hud.StatedOpacity;
        }
        _hudTwo.LiveTextures = TexturesForPlayerTwo(_hud.LiveTextures);
        _hudTwo.LiveTransform = _hud.LiveTransform;
        _hudTwo.LiveTexts = _hud.LiveTexts;
    }

    private IReadOnlyList<int>? SlidesForPlayerTwo(IReadOnlyList<int>? shared)
    {
        // With no seat-two overlays the shared list is returned as is, with no copy.
        if (shared is null
            || _hudTwoSlides.Count == 0 && _hudTwoQuerySlides.Count == 0 && _hudTwoDpadSlides.Count == 0 && _hudTwoOverrideSlides.Count == 0)
        {
            return shared;
        }
        // The buffer is reused across frames and reallocated only when the shared count changes.
        if (_hudTwoSlideBuffer is null || _hudTwoSlideBuffer.Length != shared.Count)
        {
            _hudTwoSlideBuffer = new int[shared.Count];
        }
        var buffer = _hudTwoSlideBuffer;
        for (var i = 0; i < shared.Count; i++)
        {
            buffer[i] = shared[i];
        }
        // Overlays apply in this order, so later ones win: shared [0,0,0] with slides {1:5} and
        // overrides {1:7} gives [0,7,0]. Indexes outside the buffer are ignored.
        Overlay(_hudTwoSlides);
        Overlay(_hudTwoQuerySlides);
        Overlay(_hudTwoDpadSlides);
        Overlay(_hudTwoOverrideSlides);
        return buffer;

        void Overlay(IEnumerable<KeyValuePair<int, int>> slides)
        {
            foreach (var (index, slide) in slides)
            {
                if (index >= 0 && index < buffer.Length)
                {
                    buffer[index] = slide;
                }
            }
        }
    }

    private uint[]? TexturesForPlayerTwo(uint[]? shared)
    {
        // Same pattern as the slides: unchanged without overrides, else a reused copy with
        // seat-two textures written over it, out-of-range indexes skipped.
        if (shared is null || _hudTwoTextures.Count == 0)
        {
            return shared;
        }
        if (_hudTwoTextureBuffer is null || _hudTwoTextureBuffer.Length != shared.Length)
        {
            _hudTwoTextureBuffer = new uint[shared.Length];
        }
        Array.Copy(shared, _hudTwoTextureBuffer, shared.Length);
        foreach (var (index, texture) in _hudTwoTextures)
        {
            if (index >= 0 && index < _hudTwoTextureBuffer.Length)
            {
                _hudTwoTextureBuffer[index] = texture;
            }
        }
        return _hudTwoTextureBuffer;
    }

    private static uint PeekWord(uint address)
    {
        Span<uint> word = stackalloc uint[1];
        // A zero address or a failed read both yield 0, so callers cannot tell them from a stored
        // zero.
        if (address == 0u || HostBridge.Peek(address, word) != 1)
        {
            return 0u;
        }
        return word[0];
    }

    private static uint GuestHudObject()
    {
        var root = PeekWord(HostBridge.GuestAddress(0x83496B08u));
        // Words below 65536 are treated as no object; the HUD object is then the word 32 bytes
        // past the root.
        if (root < 65536u)
        {
            return 0u;
        }
        return PeekWord(root + 32u);
    }

    /// <summary>
    /// Invariant culture keeps the digits independent of the device locale.
    /// </summary>
    private static string ExperienceText(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Seat two's experience panel shows player two's own pools while split local co-op runs;
    /// otherwise its captions fall back to the first head's.
    /// </summary>
    private void DrivePlayerTwoExperience()
    {
        var clone = _hudTwo?.Values;
        if (clone == null)
        {
            return;
        }
        CoopHeroKit.Kit kit = CoopHeroKit.Remote;
        // Seat two shows its own pools only with split local co-op and a known kit that carries
        // experience.
        bool own = Engine_Views.Split && CoopSession.LocalCoop && kit.Known && kit.Experience != null;
        for (int pool = 0; pool < ExperienceTexts.Length; pool++)
        {
            // A pool the kit lacks shows the first head's caption too; -1 marks a released caption.
            int shown = own && pool < kit.Experience.Length ? (int)kit.Experience[pool] : -1;
            // The last value per pool is cached so the override is rewritten only on change; -1
            // passes null, releasing the caption back to the first head's.
            if (shown == _experienceShownTwo[pool])
            {
                continue;
            }
            _experienceShownTwo[pool] = shown;
            clone.Override(ExperienceTexts[pool], shown < 0 ? null : ExperienceText(shown));
        }
    }

    /// <summary>
    /// Feeds each seat's reticule. The lock itself (anchor, progress, colour, mode, counter) sits in
    /// the guest object `@Reticule` names, whose layout this repository does not state, so no lock
    /// is read: both reticules are fed nothing, and each newly held object is reported once.
    /// </summary>
    private void DriveReticule(bool guestFrame)
    {
        for (int seat = 0; seat < 2; seat++)
        {
            Engine_HudReticule? view = seat == 0 ? _reticule : _reticuleTwo;
            if (view == null || !GodotObject.IsInstanceValid(view))
            {
                continue;
            }
            // Outside the game the held object counts as 0, so the same object is reported again
            // after re-entering.
            uint held = HostBridge.IsInGame ? _reticuleObject[seat] : 0u;
            if (held != 0u && held != _lastReticuleObject[seat])
            {
                GD.Print($"[game-ui] reticule {seat + 1}: the guest holds object 0x{held:X8}, but the layout of its lock is not known — the reticule is not drawn");
            }
            _lastReticuleObject[seat] = held;
            // Both feed slots are cleared every call, so nothing lingers on either reticule.
            view.Feed(0, null);
            view.Feed(1, null);
        }
    }

    /// <summary>
    /// `@Reticule`: a player's reticule, in the shape Fable3Reticles reads it — player, slot, the
    /// object word in hex, and "1" while the reticule is up.
    /// </summary>
    private void OnReticule(GuiNativeCall call)
    {
        // Any player other than "0" is the second, so a stray value cannot index past the array.
        int player = call.Argument(0).Text != "0" ? 1 : 0;
        // A reticule that is down, or an object that is not hex, holds nothing.
        _reticuleObject[player] = call.Argument(3).Text == "1"
            && uint.TryParse(call.Argument(2).Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint held)
            ? held : 0u;
    }

    private void StartCreditsRoll(GuiNativeCall call)
    {
        // The tick count is the roll's zero point; clearing the slots makes DriveCreditsRoll
        // reload the lines and text slots on its next visible frame.
        _creditsOpenedMs = Time.GetTicksMsec();
        _credits.Clear();
        _creditSlots.Clear();
        GD.Print("[game-ui] credits: GUI.ShowCreditsScreen states the roll's start");
    }

    private void DriveCreditsRoll()
    {
        // The line list is rebuilt every call, so it is empty whenever the roll is not up.
        _creditLines.Clear();
        var up = HostBridge.IsInGame
            && HostBridge.GetPauseState() is { } pause
            && pause.ScreenId == CreditsScreenId;
        // When the credits screen goes down the start is forgotten, so a new ShowCreditsScreen is
        // needed before the roll runs again.
        if (!up && _creditsWasUp)
        {
            _creditsOpenedMs = 0ul;
        }
        _creditsWasUp = up;
        if (up && _creditsOpenedMs != 0ul
            && _presentation?.Strings is { } strings
            && _presentation.DocumentFor("creditsscreen") is { } screen)
        {
            // Lines and text slots are gathered once per start; a missing string becomes an empty
            // line so later lines keep their places.
            if (_creditSlots.Count == 0)
            {
                _credits.Clear();
                foreach (var id in strings.GroupMembers("GUI_CREDITS"))
                {
                    _credits.Add(strings.TryGetString(id, out var text) ? text : string.Empty);
                }
                foreach (var node in screen.Nodes)
                {
                    if (node.Type == BgfElementType.Text)
                    {
                        _creditSlots.Add(node);
                    }
                }
            }
            // Elapsed time is passed in seconds: 2500 ms after the start gives 2.5.
            _creditLines.AddRange(Engine_UiCreditsRoll.Roll((Time.GetTicksMsec() - _creditsOpenedMs) / 1000d, _credits, _creditSlots));
        }
        // The credits layer is created only once there is a line to show and fonts exist; after
        // that Show runs every call, including with an empty list.
        if (_creditsRoll is null)
        {
            if (_creditLines.Count == 0 || _presentation?.Fonts is not { } fonts)
            {
                return;
            }
            var layer = new CanvasLayer { Name = "Credits", Layer = 11 };
            _creditsRoll = new Engine_UiCreditsRoll { Name = "CreditsRoll", Fonts = fonts };
            layer.AddChild(_creditsRoll);
            AddChild(layer);
        }
        _creditsRoll.Show(_creditLines);
    }

    private static bool FullCutscenePlaying()
    {
        var node = HostBridge.GuestAddress(0x83496AB8u);
        // Walks a pointer chain from a fixed guest address through FlowListChain; any failed read
        // or a word below 65536 means no cutscene.
        foreach (var offset in FlowListChain)
        {
            if (!HostBridge.TryPeekWord(node + offset, out var next) || next < 65536u)
            {
                return false;
            }
            node = next;
        }
        // A top entry that points back at the node itself counts as none; the entry's state object
        // is then identified by its first word matched against the cutscene state's vtable.
        if (!HostBridge.TryPeekWord(node + 4u, out var top) || top == node || top < 65536u)
        {
            return false;
        }
        return HostBridge.TryPeekWord(top + 8u, out var state) && state >= 65536u
            && HostBridge.TryPeekWord(state, out var vtable)
            && HostBridge.GuestAddressToTu1(vtable) == FullCutsceneStateVtable;
    }

    private void DriveFullCutscene()
    {
        var playing = HostBridge.IsInGame && FullCutscenePlaying();
        // Acts only on a change, so the letterbox is first built when a cutscene starts.
        if (playing == _fullCutscene)
        {
            return;
        }
        _fullCutscene = playing;
        GD.Print("[game-ui] full cutscene " + (playing ? "UP — letterbox, in-game UI hidden" : "down"));
        if (_letterbox is null)
        {
            _letterbox = new CanvasLayer { Name = "Letterbox", Layer = 4 };
            // Two black bars anchored by window fraction: the top from 0 to LetterboxFraction, the
            // bottom from 0.8611111 to 1; mouse input passes through them.
            foreach (var (top, bottom) in new[] { (0f, LetterboxFraction), (0.8611111f, 1f) })
            {
                _letterbox.AddChild(new ColorRect
                {
                    Color = Colors.Black,
                    AnchorLeft = 0f,
                    AnchorRight = 1f,
                    AnchorTop = top,
                    AnchorBottom = bottom,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                });
            }
            AddChild(_letterbox);
        }
        _letterbox.Visible = playing;
        if (_hud is not null && IsInstanceValid(_hud))
        {
            _hud.Suppressed = playing;
        }
        // Seat-one widgets hide while a cutscene plays; the HUD also stays hidden without a guest
        // HUD address.
        foreach (var widget in new Node3D?[] { _hud, _worldIcons, _worldSprites, _reticule })
        {
            if (widget is not null && IsInstanceValid(widget))
            {
                widget.Visible = !playing && (!ReferenceEquals(widget, _hud) || _hudAddress != 0u);
            }
        }
    }
}
