/*
 * Runs a character-morph editor overlay for a mirror object in the game world. `_Process` polls a
 * host mod flag and opens the overlay when the flag is set. It closes the overlay when the flag
 * drops, the game generation changes or the actor goes away. While open, it renders a menu in its
 * own SubViewport and moves the game camera to frame the hero beside the panel. It turns keyboard,
 * pad, mouse and touch input into row selection and morph adjustments, and posts morph, rotation
 * and Lua commands to the host. The static `_current`, `_actor`, touch-turn and back-request
 * fields let other code feed input and query state without holding the node.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Hero;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "Godot owns and releases the menu resources.")]
public partial class GameMorphMirror : Node
{
    /// <summary>
    /// Accumulated turn from `PostTouchTurn`, added to the mouse turn and cleared in `UpdateView`
    /// on focused frames.
    /// </summary>
    private static float _touchTurn;
    /// <summary>
    /// Set by `RequestBack` and read as the cancel bit by the next `ReadButtons`, which then clears
    /// it.
    /// </summary>
    private static bool _backRequested;
    /// <summary>
    /// For example, `PostTouchTurn(0.5f)` adds 200 to the pending turn.
    /// </summary>
    public const float TouchTurnPerScreen = 400f;
    /// <summary>
    /// Set in `_Ready` and cleared in `_ExitTree` only by the same instance, so a newer node is
    /// never unset by an older one.
    /// </summary>
    private static GameMorphMirror? _current;
    private static Engine_MorphMirror? _actor;
    private Engine_MorphMirrorSettings? _settings;
    private CanvasLayer? _layer;
    private SubViewportContainer? _container;
    private Camera3D? _uiCamera;
    private Engine_UiMorphMirror? _ui;
    private Camera3D? _camera;
    private Transform3D _originalTransform;
    private float _originalFov;
    private float _originalHOffset;
    private Transform3D _previewTransform;
    private float _previewFov;
    private float _wideFov;
    private Vector3 _previewEye;
    private Vector3 _previewHero;
    private float _headHeight = 1.7f;
    private float _cameraZoom;
    private float _mouseZoom;
    private double _headPoll;
    private Vector2 _size;
    private Vector2 _dragOrigin;
    private float _mouseTurn;
    private float _sentRotation;
    /// <summary>
    /// `_held` starts all ones so buttons already down when the menu opens are not seen as fresh
    /// presses; `_generation` is the last game-state generation seen.
    /// </summary>
    private uint _held = uint.MaxValue, _generation;
    /// <summary>
    /// Countdown timers in seconds, decremented by the frame delta.
    /// </summary>
    private double _poll, _touch, _repeat, _rotationPoll;
    /// <summary>
    /// `_ignoreActive` blocks reopening while the host flag stays set after a close or a refused
    /// open; it clears once the flag drops.
    /// </summary>
    private bool _dragging, _closing, _ignoreActive;
    private static int _slot = 1, _pad;

    public static void PostTouchTurn(float screens) => _touchTurn += screens * TouchTurnPerScreen;
    public static void RequestBack() => _backRequested = true;
    /// <summary>
    /// Null when no menu is open or it is closing; otherwise the panel rectangle for the current
    /// viewport.
    /// </summary>
    public static Rect2? PanelRect
    {
        get
        {
            GameMorphMirror? menu = _current;
            return menu is null || menu._settings is null || menu._closing ? null : PanelRectFor(menu.GetViewport().GetVisibleRect().Size);
        }
    }

    /// <summary>
    /// The layout is 720 units tall and at least 520 wide; `scale` maps units to pixels. At
    /// 1280x720, width is 1280, scale is 1, and the rect is (20, 40, 480, 640). At 400x800, width
    /// is 520, scale is about 0.77, and the panel is about 369x492 pixels, centred vertically.
    /// </summary>
    public static Rect2 PanelRectFor(Vector2 size)
    {
        float width = Math.Max(520f, 720f * size.X / Math.Max(1f, size.Y));
        float scale = width == 520f ? size.X / width : size.Y / 720f;
        return new Rect2(20f * scale, (size.Y - 640f * scale) / 2f, 480f * scale, 640f * scale);
    }
    /// <summary>
    /// True exactly between a successful `Open` and `Close`, since only those set and clear
    /// `_settings`.
    /// </summary>
    public static bool OwnsInput => _current?._settings is not null;

    public static void Register(Engine_MorphMirror actor) => _actor = actor;
    /// <summary>
    /// Ignores a stale actor, so only the registered one can close the menu and clear the slot.
    /// </summary>
    public static void Unregister(Engine_MorphMirror actor)
    {
        if (!ReferenceEquals(_actor, actor)) return;
        _current?.Close();
        _actor = null;
    }

    /// <summary>
    /// Claims guest entities whose record hash matches the mirror and forwards their highlight to a
    /// live actor; others return false for other handlers.
    /// </summary>
    public static bool ObserveGuest(in HostBridge.GuestEntity entity)
    {
        if (entity.RecordHash != Engine_MorphMirrorRuntime.Record) return false;
        if (_actor is not null && GodotObject.IsInstanceValid(_actor)) _actor.Highlight(entity.Highlight);
        return true;
    }

    /// <summary>
    /// Keyboard labels that match the key bindings in `ReadButtons`.
    /// </summary>
    public static string? KeyLabel(string button) => button switch
    {
        "A" => "Enter",
        "B" => "Esc",
        "X" => "R",
        "DPad" => "Arrows",
        _ => null
    };

    public override void _Ready() => _current = this;

    /// <summary>
    /// Closes whenever the actor is invalid or the game is not running, then polls state, and only
    /// processes menu input while `_settings` exists.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_actor is null || !GodotObject.IsInstanceValid(_actor))
        {
            if (OwnsInput) Close();
            return;
        }
        if (!HostBridge.IsInGame)
        {
            if (OwnsInput) Close();
            return;
        }

        // Every 0.1 s it checks the game generation and the host active flag.
        _poll -= delta;
        if (_poll <= 0)
        {
            _poll = .1;
            uint generation = Fable2Bridge.GetNewGameState().generation;
            // A generation change closes any open menu before recording the new value.
            if (_generation != generation)
            {
                if (OwnsInput) Close();
                _generation = generation;
            }
            // Only a value of exactly 1 counts as active.
            bool active = HostBridge.TryGetModValue("peldelix.morph_mirror.active", out float flag) && flag == 1f;
            if (!active) _ignoreActive = false;
            if (!active && OwnsInput) Close();
            else if (active && !OwnsInput && !_ignoreActive)
            {
                // A refused open tells the script to end and sets `_ignoreActive`, so it is not
                // retried every poll while the flag stays set.
                if (CanOpen()) Open();
                else
                {
                    Command("End");
                    _ignoreActive = true;
                }
            }
        }
        if (_settings is null) return;
        // Posts the `Touch` script call once per second while the menu is open.
        _touch -= delta;
        if (_touch <= 0)
        {
            Command("Touch");
            _touch = 1;
        }
        Resize();
        Engine_UiKeyGlyphs.Update();
        bool focused = GetWindow().HasFocus();
        // An unfocused window reads as all buttons released.
        uint down = focused ? ReadButtons() : 0;
        // Bits that are down now but were not last frame; held 0b0001 with down 0b0101 gives
        // pressed 0b0100.
        uint pressed = down & ~_held;
        _held = down;
        // After a close request, the real `Close` waits until every button is released.
        if (_closing)
        {
            if (down == 0) Close();
            return;
        }
        // Bit 1 applies and saves, bit 2 cancels and bit 4 resets; each acts only on a fresh
        // press.
        if ((pressed & 1) != 0) RequestClose(true);
        else if ((pressed & 2) != 0) RequestClose(false);
        else if ((pressed & 4) != 0)
        {
            _settings.Reset();
            Preview();
        }

        // 240 masks the four direction bits (16 up, 32 down, 64 left, 128 right).
        uint repeated = down & 240;
        _repeat -= delta;
        if ((pressed & 240) != 0 || (repeated != 0 && _repeat <= 0))
        {
            if ((repeated & 16) != 0) _settings.Select(-1);
            if ((repeated & 32) != 0) _settings.Select(1);
            if ((repeated & 64) != 0) Adjust(_settings.Selected, -1);
            if ((repeated & 128) != 0) Adjust(_settings.Selected, 1);
            // A fresh press acts at once and waits 0.32 s; a held direction then repeats every 0.1
            // s.
            _repeat = (pressed & 240) != 0 ? .32 : .1;
            _ui?.ShowSettings(_settings);
        }
        if (!_closing) UpdateView(delta, focused);
    }

    /// <summary>
    /// Requires an enabled placement on a live actor, an unpaused session, and no other mode or
    /// menu owning input.
    /// </summary>
    private static bool CanOpen()
    {
        Engine_MorphMirrorPlacement? placement = _actor?.Placement;
        if (placement is null || !placement.Enabled || _actor is null || !GodotObject.IsInstanceValid(_actor)) return false;
        GameSession? session = GameSession.Current;
        if (session is not null && session.Paused) return false;
        return GameUi.WorldInteractionAllowed && !GamePhotoMode.Active && !GameGoldenCock.OwnsInput && !Fable2Input.HostUiOwnsPad
            && !GameDevMenu.KeyboardCaptured && GameGoldenCock.MenuAllowsInteraction(HostBridge.GetPauseState());
    }

    /// <summary>
    /// Any failure rolls back through `Close`, tells the script to end and logs the error.
    /// </summary>
    private void Open()
    {
        try
        {
            _camera = GetViewport().GetCamera3D() ?? throw new InvalidOperationException("The game camera is unavailable.");
            Engine_UiTheme? theme = (GameSession.Current?.GetParent() ?? GetParent())?.GetNodeOrNull<GameUi>("GameUi")?.PhotoModeTheme;
            if (theme is null) throw new InvalidOperationException("The native mirror menu is unavailable.");
            // Saved so `Close` can restore the camera exactly.
            _originalTransform = _camera.GlobalTransform;
            _originalFov = _camera.Fov;
            _originalHOffset = _camera.HOffset;
            // The player comes from the host value when it is 1 or 2, otherwise 1; the slot is at
            // least 1, and only slot 2 uses a separate pad.
            int player = HostBridge.TryGetModValue("peldelix.morph_mirror.player", out float value) && (value is 1f or 2f) ? (int)value : 1;
            _slot = Math.Max(1, GameCharacterMorphs.SlotOfPlayer(player));
            _pad = _slot == 2 ? GameInput.PadOfPlayer(2) : 0;
            int hostPlayer = GameCharacterMorphs.PlayerOfSlot(_slot);
            // Falls back to the requested player when the slot maps to host player 0.
            int morphPlayer = hostPlayer != 0 ? hostPlayer : player;
            // Each adjustment posts `morph_set` with the hex morph id and a round-trip-formatted
            // weight.
            _settings = new Engine_MorphMirrorSettings(
                Engine_CharacterMorphs.ForSlot(key => Engine_Switches.String(key, string.Empty), _slot),
                GameUi.MoveCue, ModMorphRows(morphPlayer),
                (morph, weight) => HostBridge.PostModCommand(System.FormattableString.Invariant(
                    $"morph_set {morphPlayer} {Engine_ModMorphs.Hex(morph.Id)} {weight:R}")));
            // Resets per-session state so a reopened menu does not inherit timers, zoom or turn.
            _held = uint.MaxValue;
            _closing = false;
            _touch = _repeat = _rotationPoll = 0;
            _sentRotation = 0;
            _mouseTurn = 0;
            _mouseZoom = _cameraZoom = 0;
            _headHeight = 1.7f;
            _headPoll = 0;
            _layer = new CanvasLayer { Name = "MorphMirrorMenu", Layer = 121 };
            AddChild(_layer);
            _container = new SubViewportContainer { Stretch = true, MouseFilter = Control.MouseFilterEnum.Ignore };
            _layer.AddChild(_container);
            // The menu is drawn in a separate transparent world by an orthographic camera far
            // along +Z; the viewport ignores GUI input because clicks are hit-tested in `_Input`.
            SubViewport viewport = new()
            {
                OwnWorld3D = true, TransparentBg = true, GuiDisableInput = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always
            };
            _container.AddChild(viewport);
            _uiCamera = new Camera3D
            {
                Projection = Camera3D.ProjectionType.Orthogonal,
                Position = new Vector3(0, 0, 20000),
                Far = 40000,
                Current = true
            };
            viewport.AddChild(_uiCamera);
            _ui = new Engine_UiMorphMirror();
            viewport.AddChild(_ui);
            _ui.Build(theme);
            _ui.ShowSettings(_settings);
            // A zero size forces `Resize` to lay out and frame the camera.
            _size = Vector2.Zero;
            Resize();
            GameInput.ReleaseForPhotoMode();
            Input.MouseMode = Input.MouseModeEnum.Visible;
            ApplyCamera(_camera);
        }
        catch (Exception error)
        {
            Close();
            Command("End");
            GD.PushError("[morph-mirror] " + error.Message);
        }
    }

    /// <summary>
    /// Builds one row for each known morph, with the weight read from the host store for that
    /// player.
    /// </summary>
    private static List<(ModMorph Morph, float Weight)> ModMorphRows(int player)
    {
        List<(ModMorph, float)> morphs = [];
        foreach (ModMorph morph in Engine_ModMorphs.All) morphs.Add((morph, Engine_ModMorphs.Weight(morph, HostBridge.GetPlayerValue(player, morph.StoreKey))));
        return morphs;
    }

    /// <summary>
    /// Returns false when no menu is open. Otherwise it overwrites the camera with the preview
    /// framing and zeroes `HOffset`.
    /// </summary>
    public static bool ApplyCamera(Camera3D camera)
    {
        if (!OwnsInput) return false;
        camera.GlobalTransform = _current!._previewTransform;
        camera.Fov = _current._previewFov;
        camera.HOffset = 0;
        return true;
    }

    /// <summary>
    /// Narrows toward 20 degrees as zoom rises; fov 70 with zoom 0.5 gives 45. A fov already under
    /// 20 stays unchanged, and non-finite inputs fall back to 60 and 0.
    /// </summary>
    public static float ZoomFov(float fov, float zoom)
    {
        fov = float.IsFinite(fov) ? Math.Clamp(fov, 10f, 120f) : 60f;
        zoom = float.IsFinite(zoom) ? Math.Clamp(zoom, 0f, 1f) : 0f;
        return Mathf.Lerp(fov, Math.Min(20f, fov), zoom);
    }

    /// <summary>
    /// Looks from `eye` at a point above `hero` that rises from 1.15 toward `headHeight` as zoom
    /// grows. It then yaws left about the local up axis, so the hero shows right of centre, clear
    /// of the panel. With fraction 500/1280, aspect 16/9 and fov 60, the yaw is atan(0.39 × 1.78 ×
    /// 0.577), about 21.9 degrees.
    /// </summary>
    public static Transform3D FrameCamera(Vector3 eye, Vector3 hero, float fov, float aspect,
                                          float panelFraction, float zoom = 0f, float headHeight = 1.7f)
    {
        zoom = float.IsFinite(zoom) ? Math.Clamp(zoom, 0f, 1f) : 0f;
        headHeight = float.IsFinite(headHeight) ? Math.Clamp(headHeight, .7f, 3.2f) : 1.7f;
        Basis basis = Basis.LookingAt(
            hero + Vector3.Up * Mathf.Lerp(1.15f, headHeight, zoom) - eye,
            Vector3.Up);
        float horizontal = MathF.Atan(panelFraction * aspect * MathF.Tan(Mathf.DegToRad(fov * .5f)));
        return new(basis * new Basis(Vector3.Up, horizontal), eye);
    }

    /// <summary>
    /// Runs only when the visible size changes. It refits the orthographic UI camera and the
    /// layout, then re-derives the eye and hero points in world space from the placement.
    /// </summary>
    private void Resize()
    {
        Vector2 size = GetViewport().GetVisibleRect().Size;
        if (_size == size || _container is null || _uiCamera is null || _ui is null) return;
        _size = size;
        _container.Size = size;
        float width = Math.Max(520f, 720f * size.X / Math.Max(1f, size.Y));
        // A narrow window keeps the width fixed at 520 units; a wide one keeps the height fixed at
        // 720.
        _uiCamera.KeepAspect = width == 520f ? Camera3D.KeepAspectEnum.Width : Camera3D.KeepAspectEnum.Height;
        _uiCamera.Size = _uiCamera.KeepAspect == Camera3D.KeepAspectEnum.Width ? width : 720f;
        _ui.Layout(width);
        Engine_MorphMirrorPlacement? placement = _actor?.Placement;
        if (placement is not null && _actor is not null && GodotObject.IsInstanceValid(_actor))
        {
            Transform3D actorTransform = _actor.GlobalTransform;
            _wideFov = placement.CameraFov;
            _previewEye = actorTransform * placement.CameraPosition;
            _previewHero = actorTransform * placement.HeroPose.Origin;
            Reframe();
        }
    }

    private void Reframe()
    {
        float aspect = _size.X / Math.Max(1f, _size.Y);
        float width = Math.Max(520f, 720f * aspect);
        _previewFov = ZoomFov(_wideFov, _cameraZoom);
        // The panel's share of the layout width sets how far the hero is pushed aside.
        _previewTransform = FrameCamera(_previewEye, _previewHero, _previewFov, aspect, 500f / width, _cameraZoom, _headHeight);
    }

    private void UpdateZoom(double delta)
    {
        // Eases toward the target zoom at 2.5 per second; clamping delta to 0.1 limits any frame's
        // step to 0.25.
        float zoom = Mathf.MoveToward(_cameraZoom, _settings!.Zoom, (float)Math.Clamp(delta, 0, .1) * 2.5f);
        bool changed = zoom != _cameraZoom;
        _cameraZoom = zoom;
        if (_cameraZoom > 0)
        {
            _headPoll -= delta;
            if (_headPoll <= 0)
            {
                _headPoll = .1;
                // While zoomed in, it samples the head every 0.1 s and aims 0.12 above it. It
                // clamps the height to 0.7–3.2 and reframes only on changes over 0.01.
                if (GameEntities.Current?.TryHeroHeadPosition(out Vector3 head) == true)
                {
                    float height = Math.Clamp(head.Y - _previewHero.Y + .12f, .7f, 3.2f);
                    if (Math.Abs(height - _headHeight) > .01f)
                    {
                        _headHeight = height;
                        changed = true;
                    }
                }
            }
        }
        if (changed) Reframe();
    }

    private void Preview()
    {
        if (_settings is null) return;
        // Pushes the current values to the slot's live preview and redraws the rows.
        GameCharacterMorphs.Preview(_slot, _settings.Values());
        _ui?.ShowSettings(_settings);
    }

    private void UpdateView(double delta, bool focused)
    {
        // Losing focus ends any drag and drops pending wheel zoom.
        if (!focused)
        {
            EndDrag();
            _mouseZoom = 0;
            return;
        }
        int joypad = GameInput.JoypadForPad(_pad);
        // The stick axis and accumulated mouse and touch turn are applied, then cleared so each
        // amount counts once.
        _settings!.Rotate(joypad >= 0 ? Input.GetJoyAxis(joypad, JoyAxis.RightX) : 0, _mouseTurn + _touchTurn, (float)delta);
        _settings.ZoomBy(joypad >= 0 ? -Input.GetJoyAxis(joypad, JoyAxis.RightY) : 0, _mouseZoom, (float)delta);
        _mouseTurn = _touchTurn = _mouseZoom = 0;
        UpdateZoom(delta);
        _rotationPoll -= delta;
        // Rotation is published at most 30 times per second and only when it changed.
        if (_rotationPoll > 0 || _settings.Rotation == _sentRotation) return;
        _sentRotation = _settings.Rotation;
        _rotationPoll = 1 / 30.0;
        HostBridge.PostModCommand(System.FormattableString.Invariant(
            $"publish {"peldelix.morph_mirror.rotation"} {_sentRotation:R}"));
    }

    /// <summary>
    /// Releases the captured mouse and returns the cursor to where the drag began, if the window
    /// still has focus.
    /// </summary>
    private void EndDrag()
    {
        _mouseTurn = 0;
        if (!_dragging) return;
        _dragging = false;
        Input.MouseMode = Input.MouseModeEnum.Visible;
        if (GetWindow().HasFocus()) Input.WarpMouse(_dragOrigin);
    }

    private void Adjust(int row, int direction)
    {
        // Previews only when the settings report the row actually changed.
        if (_settings?.Adjust(row, direction) == true) Preview();
    }

    /// <summary>
    /// Cancel restores the original morphs. A failed save keeps the menu open with a message.
    /// Success only marks closing, and `_Process` calls `Close` after the buttons are released.
    /// </summary>
    private void RequestClose(bool save)
    {
        if (_settings is null || _closing) return;
        if (!save) _settings.RestoreMorphs();
        if (save && !Engine_UiScreenActions.WriteSettings(
            Engine_CharacterMorphs.ForSlot(_settings.Values(), _slot)))
        {
            _ui?.SetStatus("Could not save. Try Apply again.");
            return;
        }
        _closing = true;
        EndDrag();
    }

    /// <summary>
    /// `Close` is idempotent because a null `_settings` returns early. It clears the preview,
    /// restores the saved camera, frees the overlay and drops every node reference.
    /// </summary>
    private void Close()
    {
        if (_settings is null) return;
        EndDrag();
        Command("End");
        // Stops `_Process` reopening the menu while the host flag is still set.
        _ignoreActive = true;
        _settings = null;
        GameCharacterMorphs.Preview(_slot, null);
        if (_camera is not null && GodotObject.IsInstanceValid(_camera))
        {
            _camera.GlobalTransform = _originalTransform;
            _camera.Fov = _originalFov;
            _camera.HOffset = _originalHOffset;
        }
        if (_layer is not null)
        {
            _layer.Visible = false;
            _layer.QueueFree();
        }
        _layer = null;
        _container = null;
        _uiCamera = null;
        _ui = null;
        _camera = null;
        _closing = false;
        GameInput.ReleaseForPhotoMode();
        Engine_UiKeyGlyphs.Update();
    }

    /// <summary>
    /// The Lua call is guarded so a missing script table does nothing.
    /// </summary>
    private static void Command(string method) => HostBridge.PostModCommand(
        "run_lua if PeldelixMorphMirror then PeldelixMorphMirror." + method + "() end");

    public override void _Input(InputEvent input)
    {
        if (_settings is null) return;
        // Mouse events with device -1 are emulated from touch and are excluded. Motion counts only
        // beyond 2 pixels (squared length over 4), and pad axes only past ±0.5.
        bool keyboardMouse = input is not InputEventMouse { Device: -1 }
            && (input is InputEventKey { Pressed: true } or InputEventMouseButton { Pressed: true }
                || input is InputEventMouseMotion moved && moved.Relative.LengthSquared() > 4);
        if (keyboardMouse)
            Engine_UiInputMode.KeyboardMouse = true;
        else if (input is InputEventJoypadButton { Pressed: true } or InputEventJoypadMotion { AxisValue: > .5f } or InputEventJoypadMotion { AxisValue: < -.5f })
            Engine_UiInputMode.KeyboardMouse = false;
        if (!_closing && GetWindow().HasFocus())
        {
            // Holding the right button captures the mouse, and horizontal motion then accumulates
            // turn.
            if (input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Right)
            {
                if (button.Pressed)
                {
                    _dragOrigin = button.Position;
                    _dragging = true;
                    _mouseTurn = 0;
                    Input.MouseMode = Input.MouseModeEnum.Captured;
                }
                else EndDrag();
            }
            else if (_dragging && input is InputEventMouseMotion motion) _mouseTurn += motion.ScreenRelative.X;
            else if (input is InputEventMouseButton zoom && zoom.Pressed && zoom.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
                _mouseZoom += (zoom.ButtonIndex == MouseButton.WheelUp ? 1 : -1) * zoom.Factor;
        }
        // Projects the click into UI space. Actions 20–22 are apply, cancel and reset, and other
        // non-negative actions come in pairs per visible row. Action 5 adjusts row `FirstRow + 2`
        // upward, and action 4 adjusts the same row downward.
        if (!_closing && !_dragging && input is InputEventMouseButton clicked && clicked.Pressed && clicked.ButtonIndex == MouseButton.Left && _uiCamera is not null && _ui is not null)
        {
            Vector3 point = _uiCamera.ProjectRayOrigin(clicked.Position) - _ui.Position;
            int action = _ui.ActionAt(new Vector2(point.X, point.Y));
            if (action == 20) RequestClose(true);
            else if (action == 21) RequestClose(false);
            else if (action == 22)
            {
                _settings.Reset();
                Preview();
            }
            else if (action >= 0) Adjust(_ui.FirstRow + action / 2, action % 2 == 0 ? -1 : 1);
        }
        // While open, every key, mouse and pad event is consumed so the game does not also react.
        if (input is InputEventKey or InputEventMouseButton or InputEventMouseMotion or InputEventJoypadButton or InputEventJoypadMotion)
            GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Packs keyboard and pad buttons into the bit layout used by `_Process`, plus any touch d-pad
    /// bits.
    /// </summary>
    private static uint ReadButtons()
    {
        int pad = GameInput.JoypadForPad(_pad);
        bool Down(Key key, JoyButton button) => Input.IsPhysicalKeyPressed(key) || (pad >= 0 && Input.IsJoyButtonPressed(pad, button));
        uint buttons = 0;
        if (Down(Key.Enter, JoyButton.A)) buttons |= 1;
        if (Down(Key.Escape, JoyButton.B) || _backRequested) buttons |= 2;
        _backRequested = false;
        if (Down(Key.R, JoyButton.X)) buttons |= 4;
        if (Down(Key.Up, JoyButton.DpadUp)) buttons |= 16;
        if (Down(Key.Down, JoyButton.DpadDown)) buttons |= 32;
        if (Down(Key.Left, JoyButton.DpadLeft)) buttons |= 64;
        if (Down(Key.Right, JoyButton.DpadRight)) buttons |= 128;
        return buttons | GamePhotoMode.TouchDPad();
    }

    public override void _ExitTree()
    {
        // Closes first so the camera and preview are restored before the node leaves the tree.
        Close();
        if (ReferenceEquals(_current, this)) _current = null;
    }
}
