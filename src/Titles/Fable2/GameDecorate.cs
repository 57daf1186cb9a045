/*
 * Runs a decorate mode in which the player flies the scene camera around a home and aims at
 * furniture or picks inventory rows. The player then moves, tilts and turns a translucent preview
 * of the chosen piece and sends commit, store or cancel commands to a guest script. State arrives
 * as mod values read through Read and ReadUid, and is re-read only when the guest bumps its
 * revision. Requests go out as script calls built by Command. Static members let outside code gate
 * on Active, queue touch taps, grabs, drags and looks, and restyle entities through Appearance.
 * Each _Process frame runs in order: config and world polling, interior and preview upkeep, button
 * edge detection, camera movement, piece movement, collision and aiming.
 */
using Godot;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Ui;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Peldelix.Titles.Fable2;

public partial class GameDecorate : Node
{
    /// <summary>
    /// Set true by Open and false by Close. It is static so the static touch entry points and
    /// outside callers can check it without an instance.
    /// </summary>
    public static bool Active { get; private set; }
    /// <summary>
    /// Canvas layers that Hide switched off on Open. Close makes each one that is still valid
    /// visible again.
    /// </summary>
    private readonly List<CanvasLayer> _hidden = new();
    /// <summary>
    /// Parallel row lists indexed by _row. In the inventory view each row has either a catalog card
    /// id with stored 0, or a stored id with card 0. In the room view only labels are filled.
    /// </summary>
    private readonly List<string> _labels = new();
    private readonly List<uint> _cards = new();
    private readonly List<int> _stored = new();
    /// <summary>
    /// Index into Angles: 0 is the X tilt, 1 the yaw (_rotation), 2 the Z tilt. It starts on yaw.
    /// </summary>
    private int _editAxis = 1;
    /// <summary>
    /// One entry per room object, in the order the guest lists them. A target's index plus one is
    /// the number sent with the Select command.
    /// </summary>
    private readonly List<(ulong Uid, string Kind)> _targets = new();
    private readonly Engine_DecoratePicking _picking = new();
    private readonly Engine_DecorateCollision _collision = new();
    private readonly Engine_DecorateInterior _interior = new();
    private Vector2? _touchCursor;
    private string _rotationEntry = "";
    private int _storedId;
    private Vector2 _tilt;
    private Vector2 _tiltOrigin;
    /// <summary>
    /// Starts with every bit set so buttons already down on the first frame do not count as fresh
    /// presses.
    /// </summary>
    private uint _held = uint.MaxValue;
    /// <summary>
    /// Maps room object uid to the entity address last seen for it. RefreshRows rebuilds the keys
    /// and keeps known addresses, using 0 for new uids. Appearance then fills in the live address
    /// as entities pass through it.
    /// </summary>
    private static readonly Dictionary<ulong, uint> RoomAddresses = new();
    /// <summary>
    /// Model hash per room uid, filled by Appearance and required by PutAway before it can store an
    /// object.
    /// </summary>
    private static readonly Dictionary<ulong, uint> RoomModels = new();
    /// <summary>
    /// Uids whose highlight was just dropped. Appearance marks each one Changed once and then
    /// removes it.
    /// </summary>
    private static readonly HashSet<ulong> RefreshHighlights = new();
    /// <summary>
    /// Screen rects rebuilt each frame by StateTouch. They are null when the panel is hidden or no
    /// piece is on screen.
    /// </summary>
    private static Rect2? _panelRect;
    private static Rect2? _pieceRect;
    private static bool _placing;
    /// <summary>
    /// Touch requests are stored statically by the public entry points and consumed on the next
    /// _Process frame.
    /// </summary>
    private static bool _backRequested;
    private static bool _showRequested;
    private static Vector2? _tapAt;
    private static Vector2? _grabAt;
    private static Vector2? _dragTo;
    /// <summary>
    /// Touch look deltas gathered between frames. ApplyTouch folds them into _mouse and zeroes
    /// them.
    /// </summary>
    private static Vector2 _touchLook;
    /// <summary>
    /// Last frame's touch rotate bits, used to detect new presses during rotation entry.
    /// </summary>
    private static uint _touchHeld;
    private static ulong _selectedUid;
    private static ulong _aimUid;
    private Mesh _interiorMesh;
    private Transform3D _interiorPose;
    private uint _building;
    private double _interiorPoll;
    private bool _collisionEnabled, _blocked, _collisionDirty, _acceptedPreview, _editingRotation, _replaceRotationText, _dragReady, _cancelPending, _awaitSelection, _adding, _looking, _guestRequested;
    /// <summary>
    /// Last pose the collision pass accepted. Limited movement is measured from here toward the
    /// requested pose.
    /// </summary>
    private Vector3 _acceptedPiece, _acceptedAngles;
    private float _rotationOrigin, _rotationBeforeEdit;
    /// <summary>
    /// When collision shortens a step without blocking it, the full requested pose is kept here and
    /// re-applied at the start of the next UpdateGhost so movement can continue.
    /// </summary>
    private bool _pendingMove;
    private Vector3 _pendingPiece, _pendingAngles;
    private double _collisionPoll;
    private Node3D _reticle;
    private StandardMaterial3D _reticleMaterial;
    private MeshInstance3D _ghost;
    private Task<Mesh> _ghostLoad;
    /// <summary>
    /// _ghostSource is the piece pose the guest reported. _ghostOffset maps that pose to the
    /// preview mesh transform.
    /// </summary>
    private Transform3D _ghostSource;
    private Transform3D _ghostOffset;
    private uint _previewCard;
    private double _ghostPoll;
    private Node _session;
    private Camera3D _camera, _uiCamera;
    private CanvasLayer _layer;
    private SubViewportContainer _container;
    private Engine_UiDecorate _ui;
    private Transform3D _original;
    private Input.MouseModeEnum _mouseMode;
    private Vector3 _position, _piece, _dragOffset, _dragPlanePoint, _dragPlaneNormal;
    private Vector2 _mouse, _size, _cursor;
    private float _yaw, _pitch, _rotation, _scroll;
    private uint _generation;
    /// <summary>
    /// -1 means nothing is aimed at.
    /// </summary>
    private int _row, _aimIndex = -1;
    private double _poll;
    /// <summary>
    /// Both start at -1 so the first poll re-reads guest state and the first frame refreshes
    /// device-dependent UI.
    /// </summary>
    private int _revision = -1, _device = -1;
    /// <summary>
    /// Countdown timers in seconds, decremented by delta in _Process.
    /// </summary>
    private double _touch, _config, _repeat, _wait, _aimPoll;
    private bool _room, _waiting, _dirty, _enabled, _uiHidden;

    /// <summary>
    /// A higher process priority makes Godot run this node's _Process after nodes with lower
    /// values.
    /// </summary>
    public override void _Ready() => ProcessPriority = 100;

    /// <summary>
    /// Null whenever the mode is inactive, even if a stale rect is still stored.
    /// </summary>
    public static Rect2? PanelRect => Active ? _panelRect : null;
    /// <summary>True while the mode's panel is on screen: the UI is not hidden and its rect was laid out.</summary>
    public static bool PanelShown => PanelRect != null;
    public static bool Placing => Active && _placing;
    /// <summary>
    /// Stores Active itself, so a request made while inactive leaves the flag false.
    /// </summary>
    public static void RequestBack() => _backRequested = Active;
    public static void ShowPanel() => _showRequested = Active;

    public static void TouchTap(Vector2 at)
    {
        if (Active) _tapAt = at;
    }

    /// <summary>
    /// Starts a drag only when the touch lands inside the on-screen piece rect. It also drops any
    /// queued drag so the drag begins from this grab point.
    /// </summary>
    public static bool TouchGrab(Vector2 at)
    {
        if (!Active || !_pieceRect.HasValue || !_pieceRect.Value.HasPoint(at)) return false;
        _grabAt = at;
        _dragTo = null;
        return true;
    }

    public static void TouchDrag(Vector2 at)
    {
        if (Active) _dragTo = at;
    }

    /// <summary>
    /// Converts a drag measured in screen fractions into look deltas. At sensitivity 0.0025 the
    /// scale factor is 1, so 0.1 screens across adds DegToRad(200)·0.1 ≈ 0.349 to X. X is negated
    /// when the camera X axis is inverted.
    /// </summary>
    public static void PostTouchLook(Vector2 screens, float sensitivity)
    {
        if (!Active) return;
        _touchLook += new Vector2(Mathf.DegToRad(200f) * (GameInput.InvertCameraX ? -1f : 1f), Mathf.DegToRad(120f)) * screens * sensitivity / 0.0025f;
    }

    /// <summary>
    /// Folds touch bit 0x1000 into button bit 1, the confirm bit, so touch confirms go through the
    /// same press detection as Enter and A.
    /// </summary>
    private static uint TouchButtons() => (GameInput.Touch.Buttons & 0x1000u) != 0 ? 1u : 0u;
    /// <summary>
    /// Stick values are divided by 32767 and the trigger difference by 255, giving roughly -1..1.
    /// Left Y is negated, so a full forward stick of 32767 gives Z = -1.
    /// </summary>
    private static Vector3 TouchMove()
    {
        var hold = GameInput.Touch;
        return new Vector3(hold.LeftX / 32767f, (hold.RightTrigger - (float)hold.LeftTrigger) / 255f, -hold.LeftY / 32767f);
    }
    /// <summary>
    /// Returns +1 for touch bit 0x001, -1 for bit 0x002, and 0 when both or neither are held.
    /// </summary>
    private static float TouchHeight()
    {
        uint buttons = GameInput.Touch.Buttons;
        return ((buttons & 0x001u) != 0 ? 1 : 0) - ((buttons & 0x002u) != 0 ? 1 : 0);
    }
    private static float TouchTurn(float seconds, bool fine)
    {
        uint buttons = GameInput.Touch.Buttons;
        return Engine_DecorateControls.Rotation((buttons & 0x100) != 0, (buttons & 0x200) != 0, seconds, fine);
    }

    /// <summary>
    /// Under touch input the cursor stays where the last touch put it, or at the screen centre
    /// before any touch.
    /// </summary>
    private Vector2 TouchCursor(Vector2 mouse) => Engine_UiInputMode.Touch ? _touchCursor ?? _size * 0.5f : mouse;

    /// <summary>
    /// Consumes a queued back request and turns it into button bits for _Process. At top level in
    /// the room view it gives 0x100 to show the hidden UI or 0x200 to close the mode. Otherwise it
    /// gives 2, the normal Back press.
    /// </summary>
    private uint TouchBack()
    {
        if (!_backRequested) return 0;
        _backRequested = false;
        return !_editingRotation && _ui?.HelpOpen != true && !HasSelection && !_waiting && _room
            ? (_uiHidden ? 0x100u : 0x200u) : 2u;
    }

    /// <summary>
    /// Runs every frame before input handling. It publishes _placing and the panel and piece screen
    /// rects that the static touch entry points test against.
    /// </summary>
    private void StateTouch()
    {
        if (_showRequested)
        {
            _showRequested = false;
            if (_uiHidden) SetUiHidden(false);
        }
        _placing = HasSelection;
        _panelRect = null;
        if (!_uiHidden && _ui != null && _uiCamera != null)
        {
            var bounds = _ui.PanelBounds;
            // The panel's bottom-left and top-right corners are projected through the orthographic
            // UI camera. Abs normalises the rect whichever way Y runs on screen.
            var screen = _uiCamera.UnprojectPosition(_ui.Position + new Vector3(bounds.Position.X, bounds.End.Y, 0));
            var end = _uiCamera.UnprojectPosition(_ui.Position + new Vector3(bounds.End.X, bounds.Position.Y, 0));
            _panelRect = new Rect2(screen, end - screen).Abs();
        }
        _pieceRect = null;
        if (HasSelection && !_waiting && !_editingRotation && _ui?.HelpOpen != true && _camera != null)
        {
            var mesh = _ghost?.Mesh;
            Rect2? bounds = null;
            if (mesh != null)
            {
                var local = mesh.GetAabb();
                // Projects the eight corners of the preview's local AABB and skips corners behind
                // the camera. The rect is then grown by 4% of screen height; on a 1080-pixel
                // screen that is 43.2 pixels.
                for (int i = 0; i < 8; i++)
                {
                    var world = _ghost.GlobalTransform * local.GetEndpoint(i);
                    if (_camera.IsPositionBehind(world)) continue;
                    var screen = _camera.UnprojectPosition(world);
                    bounds = bounds?.Expand(screen) ?? new Rect2(screen, Vector2.Zero);
                }
            }
            if (bounds.HasValue)
                _pieceRect = bounds.Value.Grow(_size.Y * .04f);
        }
        // Queued touch input is dropped while help, rotation entry or a pending guest reply would
        // otherwise misinterpret it.
        if (_ui?.HelpOpen == true || _editingRotation || _waiting)
        {
            _tapAt = null;
            _grabAt = null;
            _dragTo = null;
        }
    }

    /// <summary>
    /// Applies queued touch input in a fixed order: look, then grab, then drag, then tap.
    /// </summary>
    private void ApplyTouch()
    {
        _mouse += _touchLook;
        _touchLook = Vector2.Zero;
        if (_grabAt is { } grab)
        {
            _grabAt = null;
            _touchCursor = _cursor = grab;
            AnchorDrag();
        }
        if (_dragTo is { } dragged)
        {
            _dragTo = null;
            _touchCursor = dragged;
        }
        if (_tapAt is not { } tap)
            return;
        _tapAt = null;
        _touchCursor = _cursor = tap;
        // With a selection, a tap moves the piece to where the tap ray meets the drag plane,
        // re-anchors the plane, and commits through Choose. Without a selection, the tap aims at
        // the object under the finger and selects it.
        if (HasSelection)
        {
            if (CursorOnPlane(out var point)) { _pendingMove = false; _piece = point; _dirty = true; }
            UpdateGhost();
            AnchorDrag();
            Choose();
        }
        else
        {
            UpdateAim(tap);
            if (_aimIndex >= 0) { _room = true; Choose(); }
        }
    }

    /// <summary>
    /// Steps the edited axis by 15 degrees on each new press of touch bit 0x100 or 0x200. The held
    /// bits are recorded even when touch mode is off, so switching modes creates no false press.
    /// </summary>
    private void TouchRotationEdit()
    {
        uint held = GameInput.Touch.Buttons & 0x300u, pressed = held & ~_touchHeld;
        _touchHeld = held;
        if (!Engine_UiInputMode.Touch)
            return;
        _ui?.Status("Turn left / right: 15 degrees; Confirm to accept");
        if ((pressed & 0x100u) != 0) AdjustRotation(-15);
        if ((pressed & 0x200u) != 0) AdjustRotation(15);
    }

    public static bool Selected(ulong uid) => Active && uid != 0 && uid == _selectedUid;
    public static bool Targeted(ulong uid) => Active && uid != 0 && (uid == _selectedUid || uid == _aimUid);
    public static bool RestatesEntities => Active || RefreshHighlights.Count > 0;

    /// <summary>
    /// Runs per entity. It keeps RoomAddresses and RoomModels current for listed uids and applies
    /// the target highlight to the selected or aimed entity.
    /// </summary>
    public static HostBridge.GuestEntity Appearance(HostBridge.GuestEntity entity)
    {
        // Only uids already listed by RefreshRows are updated. Unlisted entities never enter
        // either table here.
        if (Active && RoomAddresses.TryGetValue(entity.UniqueId, out uint address) && address != entity.Address)
            RoomAddresses[entity.UniqueId] = entity.Address;
        if (Active && RoomAddresses.ContainsKey(entity.UniqueId) && entity.ModelHash != 0)
            RoomModels[entity.UniqueId] = entity.ModelHash;
        if (Targeted(entity.UniqueId))
        {
            entity = entity with { Highlight = 0x19FF26FF, Changed = true };
            return entity;
        }
        // A uid that just lost its highlight is returned once with Changed set, so its normal look
        // is restored. It is then removed, and later passes return it untouched.
        if (RefreshHighlights.Count <= 0 || !RefreshHighlights.Remove(entity.UniqueId))
            return entity;
        entity = entity with { Changed = true };
        return entity;
    }

    /// <summary>
    /// The previous selection is queued for a highlight refresh before it is replaced.
    /// </summary>
    private static void SelectUid(ulong uid)
    {
        if (_selectedUid != uid && _selectedUid != 0) RefreshHighlights.Add(_selectedUid);
        _selectedUid = uid;
    }

    /// <summary>
    /// Maps X to the X tilt, Y to the yaw in _rotation, and Z to the Z tilt. Setting it splits a
    /// vector back into those three fields.
    /// </summary>
    private Vector3 Angles { get => new(_tilt.X, _rotation, _tilt.Y); set { _tilt = new(value.X, value.Z); _rotation = value.Y; } }
    private Vector3 OriginAngles => new(_tiltOrigin.X, _rotationOrigin, _tiltOrigin.Y);
    /// <summary>
    /// A room object, a catalog card preview or a stored item each counts as a selection.
    /// </summary>
    private bool HasSelection => _selectedUid != 0 || _previewCard != 0 || _storedId != 0;

    /// <summary>
    /// Keyboard labels for pad button names that match the keys Buttons reads. Unknown names give
    /// null.
    /// </summary>
    public static string KeyLabel(string button) => button switch
    {
        "A" => "Enter",
        "B" => "Esc",
        "Y" => "Del",
        "X" => "Tab",
        "Back" => "H",
        "LS" => "Shift",
        "RS" => "U",
        "Start" => "F10",
        "LB" => ",",
        "RB" => ".",
        "DPad" => "K",
        _ => null
    };

    /// <summary>
    /// Missing or non-finite values read as 0, so an absent key looks the same as a zero or false
    /// flag.
    /// </summary>
    private static float Read(string key) =>
        HostBridge.TryGetModValue("peldelix.decorate." + key, out float value) && float.IsFinite(value)
            ? value : 0f;
    /// <summary>
    /// Rebuilds a 64-bit id from four 16-bit parts stored under key0..key3, lowest part first. For
    /// example, key0 = 1 and key1 = 2 give 2·65536 + 1 = 131073.
    /// </summary>
    private static ulong ReadUid(string key)
    {
        ulong value = 0;
        for (int i = 0; i < 4; i++)
            value |= (ulong)Math.Clamp((int)Read(key + i), 0, 65535) << i * 16;
        return value;
    }
    /// <summary>
    /// Builds a call to PeldelixDecorate.Call with the method name in quotes. Arguments are
    /// appended verbatim after a comma, so callers must quote and format them.
    /// </summary>
    private static void Command(string method, string arguments = "") =>
        HostBridge.PostModCommand("run_lua if PeldelixDecorate then PeldelixDecorate.Call(\"" + method + "\"" + (arguments.Length == 0 ? "" : "," + arguments) + ") end");

    public override void _Process(double delta)
    {
        // Config is re-read every 2 seconds and the enabled flag is published back to the game.
        _config -= delta;
        if (_config <= 0 && HostBridge.IsInGame)
        {
            _config = 2;
            _enabled = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "decorate_mode_enabled", false);
            HostBridge.PostModCommand("publish peldelix.decorate.enabled " + (_enabled ? "1" : "0"));
        }
        // Outside the game the mode closes without sending End. The revision is reset so a later
        // session re-reads all state.
        if (!HostBridge.IsInGame)
        {
            Close(false);
            RefreshHighlights.Clear();
            _revision = -1;
            _guestRequested = false;
            return;
        }
        // Guest state is polled every 0.1 seconds instead of every frame.
        _poll -= delta;
        if (_poll <= 0)
        {
            _poll = .1;
            // A change in the world generation value closes the mode and drops pending highlight
            // refreshes.
            uint worldGeneration = Fable2Bridge.GetNewGameState().Item1;
            if (worldGeneration != _generation)
            {
                Close(false);
                RefreshHighlights.Clear();
            }
            _generation = worldGeneration;
            _guestRequested = Read("active") == 1;
            // Closes when the guest stops asking for the mode or config disables it. End is sent
            // only if the guest still wants the mode, which is the config-disabled case.
            if (Active && (!_guestRequested || !_enabled)) { Close(_guestRequested); return; }
            // Opens only when config and guest agree and no photo, mirror, UI or pause state owns
            // input.
            if (!Active && _enabled && _guestRequested && !GamePhotoMode.Active && !GameMorphMirror.OwnsInput
                && GameUi.WorldInteractionAllowed && GameSession.Current is not { Paused: true })
                Open();
            if (Active)
            {
                // The guest bumps revision whenever its state changes. Selection, status and pose
                // are re-read only then.
                int revision = (int)Read("revision");
                if (revision != _revision)
                {
                    _revision = revision;
                    ulong selected = Read("selected") == 1 ? ReadUid("uid") : 0;
                    int status = (int)Read("status");
                    uint card = Read("selected") == 1 ? (uint)ReadUid("card") : 0;
                    // While a cancel is pending, the stored id is forced to 0 so the cancelled
                    // stored item is not picked up again.
                    int previousStored = _storedId; _storedId = _cancelPending ? 0 : (int)Read("stored");
                    // A newly arrived selection or a different stored id means the pose must be
                    // re-read and the preview rebuilt.
                    bool characteristics = ReconcileSelection(selected, status, card)
                        || (_storedId != 0 && previousStored != _storedId);
                    SetAim(-1);
                    if (HasSelection)
                    {
                        _room = true;
                        if (characteristics)
                        {
                            // Guest coordinates become scene coordinates as (-x, z, y); guest (2,
                            // 5, 1) becomes (-2, 1, 5). Choose sends them back with the reverse
                            // mapping.
                            _piece = new Vector3(-Read("x"), Read("z"), Read("y"));
                            // The pose converted from the guest quaternion becomes the origin that
                            // the rotation readouts are measured from.
                            Angles = Engine_DecorateControls.Angles(new Quaternion(Read("qx"), Read("qy"), Read("qz"), Read("qw")));
                            _rotationOrigin = _rotation;
                            _tiltOrigin = _tilt;
                            _ghostSource = Engine_DecorateControls.Pose(_piece, Angles);
                            // A piece just added or taken from storage starts 3 units in front of
                            // the camera, along its -Z axis, instead of at the guest's position.
                            if (_adding && _camera != null)
                            {
                                _piece = _camera.GlobalPosition - _camera.GlobalBasis.Z * 3;
                                _dirty = true;
                            }
                            _adding = false;
                            BeginGhost();
                            AnchorDrag();
                        }
                    }
                    else RefreshRows();
                    Refresh();
                    // Status 1, 2 and 3 each show their own message. Any other value clears the
                    // status line.
                    _ui?.Status(status == 1 ? "Select an object belonging to this home" : status == 2 ? "That item is no longer available" : status == 3 ? "Could not move this object. Try again." : "");
                }
            }
        }
        if (!Active || _camera == null || _ui == null) return;
        // If the camera or session node has been freed, the mode closes instead of using stale
        // references.
        if (!GodotObject.IsInstanceValid(_camera) || _session == null || !GodotObject.IsInstanceValid(_session)) { Close(); return; }
        _ghostPoll -= delta;
        _collisionPoll -= delta;
        _interiorPoll -= delta;
        // Once a preview exists it is updated every frame. Before that, UpdateGhost is only
        // attempted when _ghostPoll runs out.
        if (_interiorPoll <= 0) UpdateInterior();
        if (HasSelection && (_ghost != null || _ghostPoll <= 0)) UpdateGhost();

        _touch -= delta;
        // A Touch command is sent once a second while the mode is active.
        if (_touch <= 0) { _touch = 1; Command("Touch"); }
        // Choose, PutAway and Back each allow 3 seconds for a guest reply. After that the wait is
        // dropped and the player is asked to retry.
        if (_waiting)
        {
            _wait -= delta;
            if (_wait <= 0) { _waiting = false; _awaitSelection = false; _ui.Status("The game did not confirm that action. Try again."); }
        }

        bool focused = GetWindow().HasFocus();
        int pad = GameInput.JoypadForPad(0);
        uint buttons = focused ? Buttons(pad) : 0;
        // pressed holds only the bits that went down this frame, plus any synthetic bits from
        // TouchBack.
        uint pressed = buttons & ~_held | TouchBack();
        _held = buttons;
        // Without window focus, aiming and queued mouse input are dropped and the cursor is freed.
        if (!focused) { SetAim(-1); _mouse = Vector2.Zero; _scroll = 0; _dragReady = false; Input.MouseMode = Input.MouseModeEnum.Visible; return; }
        // A new input device generation refreshes help text, key glyphs and the list, and forces a
        // fresh aim pass.
        if (_device != Engine_UiInputMode.Generation) { _device = Engine_UiInputMode.Generation; _ui.Help(_ui.HelpOpen); _aimPoll = 0; _dragReady = false; _mouse = Vector2.Zero; Refresh(); Engine_UiKeyGlyphs.Update(); }
        Resize();
        StateTouch();
        // During rotation entry only rotation input is handled. The camera and piece stay still
        // and mouse deltas are discarded.
        if (_editingRotation)
        {
            TouchRotationEdit();
            ProcessRotationInput(pressed);
            _mouse = Vector2.Zero;
            _scroll = 0;
            Input.MouseMode = Input.MouseModeEnum.Visible;
            return;
        }
        var stick = new Vector2(Axis(pad, JoyAxis.LeftX), Axis(pad, JoyAxis.LeftY));
        // Bit 0x200 (F10 or Start) closes the mode, 0x100 (U or right stick) toggles the UI, 0x8
        // (H or Back) toggles help, and 0x2 (Escape or B) goes back. Open help blocks everything
        // after this point.
        if ((pressed & 0x200) != 0) { Close(); return; }
        if ((pressed & 0x100) != 0) SetUiHidden(!_uiHidden);
        if ((pressed & 0x8) != 0) ToggleHelp();
        if ((pressed & 0x2) != 0) { Back(); return; }
        if (_ui.HelpOpen) { _mouse = Vector2.Zero; _scroll = 0; Input.MouseMode = Input.MouseModeEnum.Visible; return; }
        // Bit 0x2000 (Delete or Y) puts the piece away, 0x4 (Tab or X) toggles the inventory, and
        // 0x1000 toggles collision.
        if ((pressed & 0x2000) != 0) { PutAway(); return; }
        if ((pressed & 0x4) != 0) ToggleInventory();
        if ((pressed & 0x1000) != 0) ToggleCollision();
        // The frame time is capped at 0.05 seconds so one long frame cannot make the camera or
        // piece jump.
        float frame = Math.Clamp((float)delta, 0, .05f);
        _repeat -= delta;
        // List navigation works only in the inventory view with the UI shown and nothing selected.
        // A press moves one row and waits 0.3 seconds; holding then repeats every 0.1 seconds. Up
        // (bit 16) moves toward row 0.
        if (!HasSelection && !_room && !_uiHidden && ((pressed & 0x30) != 0 || ((buttons & 0x30) != 0 && _repeat <= 0)))
        {
            _row = Math.Clamp(_row + ((buttons & 0x10) != 0 ? -1 : 1), 0, Math.Max(0, _labels.Count - 1));
            _repeat = (pressed & 0x30) != 0 ? .3 : .1;
            Refresh();
        }
        ApplyTouch();
        bool fine = Held(Key.Ctrl);
        bool keyboard = Engine_UiInputMode.KeyboardMouse;
        // The camera can move only in the room view or with the UI hidden, and never while waiting
        // for the guest.
        bool editingAim = (_room || _uiHidden) && !_waiting;
        // Holding the right mouse button captures the mouse for free look.
        bool looking = editingAim && keyboard && Input.IsMouseButtonPressed(MouseButton.Right);
        var mouseMode = looking ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
        if (Input.MouseMode != mouseMode) Input.MouseMode = mouseMode;
        var previousCursor = _cursor;
        // The cursor follows the mouse, or the touch cursor under touch, only with keyboard input
        // and when not looking. Otherwise it sits at the screen centre where the reticle is.
        UpdateCursor(keyboard, looking, keyboard && !looking ? TouchCursor(GetViewport().GetMousePosition()) : _size * .5f);
        var start = _camera.GlobalTransform;
        var desired = start;
        if (editingAim)
        {
            // Keyboard moves with A/D, Q/E and W/S. A pad uses the left stick and the trigger
            // difference for height. Touch movement is added on top of either.
            var move = keyboard ? new Vector3(Keys(Key.A, Key.D), Keys(Key.Q, Key.E), Keys(Key.W, Key.S))
                : new Vector3(stick.X, Trigger(pad, JoyAxis.TriggerRight) - Trigger(pad, JoyAxis.TriggerLeft), stick.Y);
            move += TouchMove();
            var look = keyboard ? Vector2.Zero : new Vector2(Axis(pad, JoyAxis.RightX), Axis(pad, JoyAxis.RightY));
            desired = Engine_DecorateControls.Camera(ref _position, ref _yaw, ref _pitch, move, look, _mouse, frame, fine, Held(Key.Shift) || Pad(pad, JoyButton.LeftStick));
            // The wheel adds ±0.6 per notch. With a selection it lowers the piece by 0.25 per unit
            // (0.05 when fine), so one wheel-up notch raises the piece by 0.15. Without a
            // selection it moves the camera along its Z axis, so wheel-up moves it 0.6 forward.
            if (keyboard && _scroll != 0)
            {
                if (HasSelection)
                {
                    _pendingMove = false;
                    _piece.Y -= _scroll * (fine ? .05f : .25f);
                    _dirty = true;
                    _dragReady = false;
                }
                else { _position += desired.Basis.Z * _scroll; desired.Origin = _position; }
            }
            if (!start.IsEqualApprox(desired)) _camera.GlobalTransform = desired;
        }
        _scroll = 0;
        _mouse = Vector2.Zero;
        bool lookChanged = !start.IsEqualApprox(desired);
        // The piece follows the view. A pad carries it with the camera, and the D-pad pushes it in
        // or out. Keyboard input re-anchors the drag plane when the view changes, otherwise the
        // piece follows cursor movement.
        if (HasSelection && !_waiting)
        {
            if (!keyboard)
            {
                // D-pad depth moves 2 units per second, or 0.3 when fine.
                float depth = ((Pad(pad, JoyButton.DpadUp) ? 1 : 0) - (Pad(pad, JoyButton.DpadDown) ? 1 : 0)) * frame * (fine ? .3f : 2);
                CarrySelection(start, desired, depth);
            }
            else if (lookChanged || looking || !_dragReady) { if (lookChanged) CarrySelection(start, desired, 0); AnchorDrag(); }
            else if (_cursor != previousCursor) DragToCursor();
            // F/R and touch change height. Arrow keys move the piece in the plane, turned by the
            // camera yaw so Up moves away from the view.
            float planeVertical = (keyboard ? Keys(Key.F, Key.R) : 0) + TouchHeight();
            var planeDelta = keyboard ? new Vector3(Keys(Key.Left, Key.Right), 0, Keys(Key.Up, Key.Down)) : Vector3.Zero;
            float angleDelta = keyboard ? 0 : Engine_DecorateControls.Rotation(Pad(pad, JoyButton.LeftShoulder), Pad(pad, JoyButton.RightShoulder), frame, fine);
            // Comma and Period (bits 0x400 and 0x800) turn the piece by 45 degrees.
            if ((pressed & 0x400) != 0) angleDelta -= Mathf.Pi / 4;
            if ((pressed & 0x800) != 0) angleDelta += Mathf.Pi / 4;
            angleDelta += Keys(Key.Z, Key.C) * frame * (fine ? .2f : 1.5f);
            angleDelta += TouchTurn(frame, fine);
            if (planeVertical != 0 || planeDelta != Vector3.Zero || angleDelta != 0)
            {
                _pendingMove = false;
                // Moves 1.2 units per second, or 0.15 when fine. Holding Right for a 0.05-second
                // frame moves the piece 0.06 along the yaw-turned X axis.
                _piece += (Basis.FromEuler(new(0, _yaw, 0)) * planeDelta + Vector3.Up * planeVertical) * frame * (fine ? .15f : 1.2f);
                // The yaw is wrapped into -π..π after each turn.
                _rotation = Mathf.Wrap(_rotation + angleDelta, -Mathf.Pi, Mathf.Pi);
                _dirty = true;
                AnchorDrag();
            }
            if (_dirty) UpdateGhost();
        }
        // A full collision check runs at most every 0.1 seconds.
        if (_collisionDirty && _collisionPoll <= 0) CheckCollision();
        _aimPoll -= delta;
        // Aiming re-raycasts every 0.067 seconds, and immediately on confirm so Choose acts on
        // fresh aim.
        if (_aimPoll <= 0 || (pressed & 1) != 0) { _aimPoll = .067; UpdateAim(_cursor); }
        UpdateReticle();
        if ((pressed & 1) != 0) Choose();
    }

    /// <summary>
    /// Merges a fresh guest report into local selection state and decides whether to keep waiting.
    /// It returns true when a new, non-empty selection arrived.
    /// </summary>
    private bool ReconcileSelection(ulong selected, int status, uint card)
    {
        bool empty = selected == 0 && card == 0 && _storedId == 0;
        // Computed before SelectUid so it compares against the previous selection.
        bool characteristics = !empty && (selected != _selectedUid || card != _previewCard);
        // A pending cancel keeps waiting while the guest still reports a selection or reports
        // status 0. An awaited selection keeps waiting while the guest reports nothing with status
        // 0. Once the wait ends, both flags clear.
        _waiting = (_cancelPending && (!empty || status == 0)) || (_awaitSelection && empty && status == 0);
        if (!_waiting) { _cancelPending = false; _awaitSelection = false; }
        // While cancelling, the reported uid and card are ignored so the cancelled object is not
        // selected again.
        SelectUid(_cancelPending ? 0 : selected);
        _previewCard = _cancelPending ? 0 : card;
        if (!HasSelection) ClearGhost();
        if (!_waiting && !HasSelection) _adding = false;
        return characteristics;
    }

    /// <summary>
    /// Moves the piece with the camera through Carry plus a depth push. It does nothing when the
    /// result is unchanged, so the drag anchor survives still frames.
    /// </summary>
    private void CarrySelection(Transform3D before, Transform3D after, float depth)
    {
        if (!HasSelection || _waiting) return;
        var carried = Engine_DecorateControls.Carry(before, after, _piece, depth);
        if (carried.IsEqualApprox(_piece)) return;
        _pendingMove = false;
        _piece = carried;
        _dirty = true;
        _dragReady = false;
    }

    /// <summary>
    /// Starting or stopping free look invalidates the drag anchor, because the cursor jumps between
    /// the mouse and the screen centre.
    /// </summary>
    private void UpdateCursor(bool keyboard, bool looking, Vector2 mouse)
    {
        if (_looking != looking) _dragReady = false;
        _looking = looking;
        _cursor = keyboard && !looking ? mouse : _size * .5f;
    }

    /// <summary>
    /// Intersects the cursor ray with the current drag plane. It returns false without a camera or
    /// when DragPoint finds no hit.
    /// </summary>
    private bool CursorOnPlane(out Vector3 point)
    {
        point = default;
        if (_camera == null) return false;
        return Engine_DecorateControls.DragPoint(_camera.ProjectRayOrigin(_cursor), _camera.ProjectRayNormal(_cursor), _dragPlanePoint, _dragPlaneNormal, out point);
    }

    /// <summary>
    /// Sets the drag plane through the piece, facing the camera, and records where the cursor meets
    /// it. The stored offset keeps the grabbed point under the cursor so the piece does not snap
    /// its centre to the cursor.
    /// </summary>
    private void AnchorDrag()
    {
        _dragPlanePoint = _piece;
        _dragPlaneNormal = _camera?.GlobalBasis.Z ?? Vector3.Up;
        _dragReady = CursorOnPlane(out var point);
        if (_dragReady) _dragOffset = _piece - point;
    }

    /// <summary>
    /// Ignores cursor positions over the panel, so moving onto the UI does not pull the piece.
    /// </summary>
    private void DragToCursor()
    {
        if (_waiting || !HasSelection || !_dragReady || OverPanel(_cursor) || !CursorOnPlane(out var point)) return;
        var moved = point + _dragOffset;
        if (moved.IsEqualApprox(_piece)) return;
        _pendingMove = false;
        _piece = moved;
        _dirty = true;
    }

    /// <summary>
    /// Builds a preview pose from a position and a single yaw.
    /// </summary>
    private static Transform3D PreviewPose(Vector3 position, float yaw) => Engine_DecorateControls.Pose(position, yaw);

    /// <summary>
    /// Clears any old preview and starts loading a new mesh on a worker task. Cards use their
    /// catalog model, and stored items look up the model by the guest's model id. Room objects load
    /// nothing here; UpdateGhost builds them from entity geometry. A failed load yields null, which
    /// UpdateGhost reports.
    /// </summary>
    private void BeginGhost()
    {
        ClearGhost();
        _ghostPoll = 0;
        _dirty = true;
        string resource = null;
        if (_previewCard != 0 && Engine_DecorateCatalog.Current?.Items.TryGetValue(_previewCard, out var placeable) == true)
            resource = placeable.Model;
        else if (_storedId != 0 && Engine_DecorateCatalog.Current?.Models.TryGetValue((uint)ReadUid("model"), out var model) == true)
            resource = model;
        if (resource != null)
        {
            string path = "game://" + resource;
            _ghostLoad = Task.Run(() => { try { return ResourceLoader.Load<Mesh>(path, "Mesh", ResourceLoader.CacheMode.Reuse); } catch { return null; } });
        }
    }

    /// <summary>
    /// The offset is the inverse of the source pose times the mesh pose. Later, Pose(piece, angles)
    /// times the offset keeps the mesh placed the same way relative to the piece. _ghostSource must
    /// be set before this runs.
    /// </summary>
    private void CreateGhost(Mesh mesh, Transform3D source, uint layers)
    {
        _ghostOffset = _ghostSource.AffineInverse() * source;
        _ghost = new MeshInstance3D
        {
            Name = "FurniturePreview",
            Mesh = mesh,
            Layers = layers,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(.15f, 1, .3f, .4f),
                CullMode = BaseMaterial3D.CullModeEnum.Disabled
            }
        };
        // The unshaded, translucent, double-sided material is recoloured later by CheckCollision.
        AddChild(_ghost);
        _ghost.GlobalTransform = source;
        _dirty = true;
    }

    /// <summary>
    /// Applies any pending move, creates the preview once its mesh is available, then limits the
    /// new pose by collision and moves the preview.
    /// </summary>
    private void UpdateGhost()
    {
        if (!HasSelection) return;
        // Restores the full pose that collision cut short earlier, so this pass can advance
        // further toward it.
        if (_pendingMove)
        {
            _piece = _pendingPiece;
            Angles = _pendingAngles;
            _pendingMove = false;
            _dirty = true;
            _dragReady = false;
        }
        if (_ghost == null)
        {
            // Preview creation is retried every 0.1 seconds until the load finishes or entity
            // geometry appears.
            if (_ghostPoll > 0) return;
            _ghostPoll = .1;
            if (_previewCard != 0 || _storedId != 0)
            {
                if (_ghostLoad is not { IsCompleted: true }) return;
                var remote = _ghostLoad.Result;
                _ghostLoad = null;
                if (remote == null || remote.GetSurfaceCount() == 0) { _ui?.Status("This furniture preview could not be loaded"); return; }
                // Catalog cards are turned 180 degrees about up. Stored items use twelve guest
                // values as the three basis axes and the origin, in the order PutAway sends them.
                var offset = _storedId == 0 ? new Transform3D(new Basis(Vector3.Up, Mathf.Pi), Vector3.Zero)
                    : new Transform3D(new Basis(new(Read("offset1"), Read("offset2"), Read("offset3")),
                        new(Read("offset4"), Read("offset5"), Read("offset6")), new(Read("offset7"), Read("offset8"), Read("offset9"))),
                        new(Read("offset10"), Read("offset11"), Read("offset12")));
                CreateGhost(remote, _ghostSource * offset, 1);
            }
            else if (RoomAddresses.TryGetValue(_selectedUid, out uint handle)
                     && GameEntities.Current?.TryDecorationGeometry(handle, out var mesh, out var pose, out var layers) == true)
                CreateGhost(mesh, pose, layers);
            else return;
        }
        if (!_dirty || _ghost == null) return;
        bool limited = false;
        // LimitMovement returns the fraction of the step from the accepted pose that can be taken.
        // With accepted (0,0,0), target (2,0,0) and limit 0.25, the piece stops at (0.5,0,0). A
        // blocked step slides along the obstacle instead of keeping a pending target.
        if (_collisionEnabled && _acceptedPreview)
        {
            float limit = _collision.LimitMovement(_ghost, _ghostSource * _ghostOffset, _selectedUid != 0, _interior, _ghostOffset, _acceptedPiece, _acceptedAngles, _piece, Angles, objects: true);
            if (limit < 1)
            {
                limited = _collision.MovementBlocked;
                var originalPiece = _piece;
                if (!limited)
                {
                    _pendingPiece = _piece;
                    _pendingAngles = Angles;
                    _pendingMove = true;
                }
                _piece = _acceptedPiece.Lerp(_piece, limit);
                Angles = Engine_DecorateControls.InterpolateAngles(_acceptedAngles, Angles, limit);
                if (limited)
                    _piece = _collision.Slide(_ghost, _ghostSource * _ghostOffset, _selectedUid != 0, _interior, _ghostOffset, _piece, Angles, originalPiece, objects: true);
                _dragReady = false;
            }
            _acceptedPiece = _piece;
            _acceptedAngles = Angles;
        }
        _ghost.GlobalTransform = Engine_DecorateControls.Pose(_piece, Angles) * _ghostOffset;
        _dirty = false;
        // Until a pose has been accepted, every move triggers a full collision check instead of
        // limiting.
        _collisionDirty = !_acceptedPreview;
        if (!_acceptedPreview) CheckCollision();
        else _ui?.Status(limited ? "Movement stopped by collision" : "");
        RefreshRotation();
    }

    /// <summary>
    /// Turning collision on or off drops the accepted pose so CheckCollision sets a new baseline.
    /// </summary>
    private void ToggleCollision()
    {
        _collisionEnabled = !_collisionEnabled;
        _pendingMove = false;
        _acceptedPreview = false;
        CheckCollision();
        _ui?.Collision(_collisionEnabled);
    }

    /// <summary>
    /// With collision on, the preview is blocked when its bounds leave the home's interior or cross
    /// one of its surfaces. Blocked previews turn red, and only an unblocked preview becomes the
    /// accepted pose.
    /// </summary>
    private void CheckCollision()
    {
        bool blocked = _collisionEnabled && _ghost?.Mesh is { } mesh
            && (!_interior.Contains(mesh.GetAabb(), _ghost.GlobalTransform)
                || _interior.CrossesSurface(mesh.GetAabb(), _ghost.GlobalTransform));
        _blocked = blocked;
        _collisionDirty = false;
        _collisionPoll = .1;
        _acceptedPreview = !_blocked && _ghost != null;
        if (_acceptedPreview)
        {
            _acceptedPiece = _piece;
            _acceptedAngles = Angles;
        }
        if (_ghost?.MaterialOverride is StandardMaterial3D material)
            material.AlbedoColor = _blocked ? new(1, .12f, .08f, .45f) : new(.15f, 1, .3f, .4f);
        _ui?.Status(blocked ? _interior.Ready ? "Keep the object inside this home" : "Waiting for this home's interior"
            : _blocked ? "Blocked by another object or surface" : "");
    }

    /// <summary>
    /// Runs every 0.5 seconds. A change of building clears the interior, and the collision volume
    /// is rebuilt only when the interior mesh instance or its pose changes.
    /// </summary>
    private void UpdateInterior()
    {
        _interiorPoll = .5;
        uint building = HostBridge.ModHandleAddress((uint)ReadUid("building"));
        if (building != _building)
        {
            _building = building;
            _interior.Clear();
            _interiorMesh = null;
            _collisionDirty = true;
        }
        if (building == 0 || GameEntities.Current is not { } entities || !entities.TryDecorationInterior(building, out var mesh, out var transform))
        {
            // Losing the interior clears it and requests a new collision check.
            if (_interior.Ready) { _interior.Clear(); _interiorMesh = null; _collisionDirty = true; }
            return;
        }
        if (ReferenceEquals(_interiorMesh, mesh) && _interiorPose.IsEqualApprox(transform)) return;
        _interior.Build(mesh.GetFaces(), transform);
        _interiorMesh = mesh;
        _interiorPose = transform;
        _collisionDirty = true;
    }

    /// <summary>
    /// The preview is hidden before QueueFree so it vanishes this frame instead of at the end of
    /// the frame.
    /// </summary>
    private void ClearGhost()
    {
        if (_ghost != null) { _ghost.Visible = false; _ghost.QueueFree(); }
        _ghost = null;
        _ghostLoad = null;
        _blocked = false;
        _collisionDirty = false;
        _acceptedPreview = false;
        _editingRotation = false;
        _pendingMove = false;
    }

    /// <summary>
    /// Handles confirm. It accepts rotation entry, commits an unblocked selection, selects the
    /// aimed room object, or takes or adds the highlighted inventory row. Each request then waits
    /// up to 3 seconds for the guest.
    /// </summary>
    private void Choose()
    {
        if (_editingRotation) { EndRotationEdit(true); return; }
        if (_waiting || _ui?.HelpOpen == true) return;
        if (HasSelection)
        {
            if (_ghost == null) { _ui?.Status("Wait for the furniture preview before placing"); return; }
            _pendingMove = false;
            UpdateGhost();
            CheckCollision();
            if (_blocked) return;
            var rotation = Engine_DecorateControls.GuestRotation(Angles);
            // Sends the guest-space position, the yaw, and a quaternion from GuestRotation. Values
            // use invariant round-trip formatting so no precision or locale separator is lost.
            Command("Commit", FormattableString.Invariant($"{-_piece.X:R},{_piece.Z:R},{_piece.Y:R},{_rotation:R},{rotation.X:R},{rotation.Y:R},{rotation.Z:R},{rotation.W:R}"));
        }
        else
        {
            if (_room || _uiHidden)
            {
                if (_aimIndex < 0) return;
                // Sends the 1-based index of the aimed target.
                Command("Select", (_aimIndex + 1).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                if (_row < 0 || _row >= _cards.Count) return;
                _adding = true;
                if (_stored[_row] != 0)
                    Command("Take", _stored[_row].ToString(CultureInfo.InvariantCulture));
                else
                    Command("Add", $"\"0x{_cards[_row]:x8}\"");
            }
            _awaitSelection = true;
        }
        SetAim(-1);
        _waiting = true;
        _wait = 3;
    }

    /// <summary>
    /// Previews of cards or stored items cannot be stored, so for them this cancels through Back. A
    /// room object also needs its preview and known model hash, and sends the model plus the twelve
    /// offset values.
    /// </summary>
    private void PutAway()
    {
        if (!HasSelection || _waiting || _ui?.HelpOpen == true) return;
        if (_previewCard != 0 || _storedId != 0) { Back(); return; }
        if (_ghost == null || !RoomModels.TryGetValue(_selectedUid, out uint model)) { _ui?.Status("Wait for the object to load"); return; }
        var offset = _ghostOffset;
        Command("Store", FormattableString.Invariant($"\"0x{model:x8}\",{offset.Basis.X.X:R},{offset.Basis.X.Y:R},{offset.Basis.X.Z:R},{offset.Basis.Y.X:R},{offset.Basis.Y.Y:R},{offset.Basis.Y.Z:R},{offset.Basis.Z.X:R},{offset.Basis.Z.Y:R},{offset.Basis.Z.Z:R},{offset.Origin.X:R},{offset.Origin.Y:R},{offset.Origin.Z:R}"));
        _pendingMove = false;
        _waiting = true;
        _wait = 3;
    }

    /// <summary>
    /// Casts the cursor ray against each listed target visible to the camera's cull mask and keeps
    /// the nearest hit within 40 units. Pads aim only in the room view or with the UI hidden, and a
    /// mouse over the panel aims at nothing.
    /// </summary>
    private void UpdateAim(Vector2 screen)
    {
        if (_camera == null || _waiting || HasSelection || _ui?.HelpOpen == true || (!Engine_UiInputMode.KeyboardMouse && !_room && !_uiHidden) || (Engine_UiInputMode.KeyboardMouse && OverPanel(screen)))
        { SetAim(-1); return; }
        var origin = _camera.ProjectRayOrigin(screen);
        var direction = _camera.ProjectRayNormal(screen);
        float best = 40f;
        int bestIndex = -1;
        var room = GameEntities.Current;
        if (room != null)
            for (int i = 0; i < _targets.Count; i++)
                if (RoomAddresses.TryGetValue(_targets[i].Uid, out uint address)
                    && room.TryDecorationGeometry(address, out var mesh, out var pose, out var layers)
                    && (layers & _camera.CullMask) != 0 && _picking.Hit(mesh, pose, origin, direction, best, out float distance))
                { best = distance; bestIndex = i; }
        SetAim(bestIndex);
    }

    /// <summary>
    /// Out-of-range indexes clear the aim. The previous aimed uid is queued for a highlight refresh
    /// unless it is the selection, which keeps its highlight.
    /// </summary>
    private void SetAim(int index)
    {
        ulong uid = index >= 0 && index < _targets.Count ? _targets[index].Uid : 0;
        if (_aimUid == uid && _aimIndex == index) return;
        if (_aimUid != 0 && _aimUid != _selectedUid) RefreshHighlights.Add(_aimUid);
        _aimUid = uid;
        _aimIndex = uid == 0 ? -1 : index;
        if (_reticleMaterial != null)
            _reticleMaterial.AlbedoColor = uid == 0 ? Colors.White : new Color(.1f, 1, .15f, 1);
        Refresh();
    }

    /// <summary>
    /// The reticle shows only for non-keyboard input in the room view or with the UI hidden. It
    /// sits at the cursor's point in UI space, which is the screen centre for pads.
    /// </summary>
    private void UpdateReticle()
    {
        if (_reticle == null) return;
        bool visible = !Engine_UiInputMode.KeyboardMouse && (_room || _uiHidden) && _ui?.HelpOpen != true;
        if (_reticle.Visible != visible) _reticle.Visible = visible;
        if (visible && _uiCamera != null)
        {
            var origin = _uiCamera.ProjectRayOrigin(_cursor);
            var position = new Vector3(origin.X, origin.Y, 20);
            if (_reticle.Position != position) _reticle.Position = position;
        }
        if (_reticleMaterial != null)
        {
            var color = !HasSelection && _aimUid == 0 ? Colors.White : new Color(.1f, 1, .15f, 1);
            if (_reticleMaterial.AlbedoColor != color) _reticleMaterial.AlbedoColor = color;
        }
    }

    /// <summary>
    /// Any rotation entry is accepted first. Hiding also closes help, and resetting _aimPoll forces
    /// an aim pass next frame.
    /// </summary>
    private void SetUiHidden(bool hidden)
    {
        if (_editingRotation) EndRotationEdit(true);
        _uiHidden = hidden;
        if (_ui != null) _ui.Visible = !hidden;
        if (hidden && _ui?.HelpOpen == true) { _ui.Help(false); Refresh(); }
        if (!hidden) Refresh();
        _aimPoll = 0;
        UpdateReticle();
    }

    private void ToggleHelp()
    {
        if (_ui == null) return;
        SetUiHidden(false);
        _ui.Help(!_ui.HelpOpen);
        SetAim(-1);
        Refresh();
        UpdateReticle();
    }

    /// <summary>
    /// Ignored while something is selected or pending. Showing a hidden UI always lands on the
    /// inventory list; otherwise the room and inventory views swap.
    /// </summary>
    private void ToggleInventory()
    {
        if (HasSelection || _waiting) return;
        bool restoredPanel = _uiHidden;
        SetUiHidden(false);
        _room = !restoredPanel && !_room;
        SetAim(-1);
        RefreshRows();
        UpdateReticle();
    }

    /// <summary>
    /// Maps a screen point into the panel's local space through the orthographic UI camera. A
    /// hidden UI never counts as hit.
    /// </summary>
    private bool OverPanel(Vector2 screen)
    {
        if (_uiHidden || _uiCamera == null || _ui == null) return false;
        var point = _uiCamera.ProjectRayOrigin(screen) - _ui.Position;
        return _ui.PanelBounds.HasPoint(new(point.X, point.Y));
    }

    /// <summary>
    /// Unwinds one level per call: rotation entry is cancelled, then help closes, then a selection
    /// or pending action is cancelled, and otherwise the room view returns.
    /// </summary>
    private void Back()
    {
        if (_editingRotation) { EndRotationEdit(false); return; }
        if (_ui?.HelpOpen == true) { _ui.Help(false); Refresh(); UpdateReticle(); return; }
        if (HasSelection || _waiting)
        {
            // The cancel clears local selection state at once and waits for the guest to report it
            // empty.
            Command("Cancel");
            _dirty = false;
            _dragReady = false;
            _cancelPending = true;
            _awaitSelection = false;
            _adding = false;
            SelectUid(0);
            _previewCard = 0;
            _storedId = 0;
            ClearGhost();
            SetAim(-1);
            _room = true;
            _waiting = true;
            _wait = 3;
            Refresh();
            UpdateReticle();
            return;
        }
        _room = true;
        SetAim(-1);
        RefreshRows();
        UpdateReticle();
    }

    /// <summary>
    /// Rebuilds rows from guest values. Up to 1024 room entries are read under room1..roomN keys,
    /// and known addresses are kept for uids that are still listed. The inventory view adds catalog
    /// rows first, then up to 4096 stored items, skipping ids of 0 or below.
    /// </summary>
    private void RefreshRows()
    {
        _labels.Clear();
        _cards.Clear();
        _stored.Clear();
        SetAim(-1);
        _targets.Clear();
        int count = Math.Clamp((int)Read("count"), 0, 1024);
        var oldAddresses = new Dictionary<ulong, uint>(RoomAddresses);
        RoomAddresses.Clear();
        for (int i = 1; i <= count; i++)
        {
            // The kind is clamped into the catalog's type list, so an out-of-range value shows the
            // first or last type name.
            int kind = Math.Clamp((int)Read("room" + i + ".kind"), 0, Engine_DecorateCatalog.Types.Length - 1);
            ulong uid = ReadUid("room" + i + ".uid");
            _targets.Add((uid, Engine_DecorateCatalog.Types[kind]));
            if (uid != 0)
                RoomAddresses[uid] = oldAddresses.GetValueOrDefault(uid);
            if (_room) _labels.Add(Engine_DecorateCatalog.Types[kind]);
        }
        if (!_room)
        {
            foreach (var row in Engine_UiInventorySource.Rows("15"))
            {
                if (Engine_DecorateCatalog.Current?.Items.ContainsKey(row.Id) == true)
                {
                    _cards.Add(row.Id);
                    _stored.Add(0);
                    _labels.Add(row.Label);
                }
            }
            int stored = Math.Clamp((int)Read("storedcount"), 0, 4096);
            for (int i = 1; i <= stored; i++)
            {
                int id = (int)Read("stored" + i + ".id");
                int kind = Math.Clamp((int)Read("stored" + i + ".kind"), 0, Engine_DecorateCatalog.Types.Length - 1);
                if (id <= 0) continue;
                _cards.Add(0);
                _stored.Add(id);
                _labels.Add(Engine_DecorateCatalog.Types[kind]);
            }
        }
        // Keeps the highlighted row inside the new list, or at 0 when the list is empty.
        if (!_room) _row = Math.Clamp(_row, 0, Math.Max(0, _labels.Count - 1));
        Refresh();
    }

    private void Refresh()
    {
        // The aimed target's kind is passed for display, or an empty string when nothing is aimed.
        _ui?.ShowRows(_labels, _row, _room, HasSelection, _aimIndex >= 0 && _aimIndex < _targets.Count ? _targets[_aimIndex].Kind : "");
        RefreshRotation();
    }

    /// <summary>
    /// One decimal place, invariant culture, measured from the pose's origin on the edited axis.
    /// </summary>
    private string RotationText() => Engine_DecorateControls.RotationDegrees(Angles[_editAxis], OriginAngles[_editAxis]).ToString("0.0", CultureInfo.InvariantCulture);

    private void RefreshRotation()
    {
        if (_ui == null || !HasSelection) return;
        // All three axes are shown relative to the origin pose. During entry the typed text
        // replaces the edited axis.
        _ui.ShowRotation(new Vector3(Engine_DecorateControls.RotationDegrees(_tilt.X, _tiltOrigin.X), Engine_DecorateControls.RotationDegrees(_rotation, _rotationOrigin), Engine_DecorateControls.RotationDegrees(_tilt.Y, _tiltOrigin.Y)));
        if (_editingRotation) _ui.ShowRotation(_rotationEntry, true, _editAxis);
    }

    private void SetAngle(float value)
    { var angles = Angles; angles[_editAxis] = value; Angles = angles; }

    /// <summary>
    /// If the current entry cannot be accepted, the previous edit stays open and the axis does not
    /// change.
    /// </summary>
    private void EditAxis(int axis)
    {
        if (_editingRotation) EndRotationEdit(true);
        if (_editingRotation) return;
        _editAxis = axis;
        BeginRotationEdit();
    }

    /// <summary>
    /// Stores the value to restore on cancel. The entry is prefilled and marked for replacement, so
    /// the first typed digit overwrites it.
    /// </summary>
    private void BeginRotationEdit()
    {
        if (!HasSelection || _waiting || _editingRotation) return;
        SetUiHidden(false);
        _rotationBeforeEdit = Angles[_editAxis];
        _pendingMove = false;
        _rotationEntry = RotationText();
        _editingRotation = true;
        _replaceRotationText = true;
        _mouse = Vector2.Zero;
        _scroll = 0;
        _ui?.Status("Enter degrees; Enter to accept, Esc to cancel");
        RefreshRotation();
    }

    /// <summary>
    /// Typed angles are applied live, so accepting only needs a parseable entry and leaves the pose
    /// as it is. Cancelling restores the saved angle. _held is re-sampled so the key that ended the
    /// edit does not count as a press next frame.
    /// </summary>
    private void EndRotationEdit(bool accept)
    {
        if (!_editingRotation) return;
        if (accept && !Engine_DecorateControls.TryRotation(_rotationEntry, OriginAngles[_editAxis], out _))
        {
            _ui?.Status("Enter a valid angle");
            return;
        }
        _editingRotation = false;
        if (!accept)
        {
            _pendingMove = false;
            SetAngle(_rotationBeforeEdit);
            _dirty = true;
            UpdateGhost();
        }
        _dragReady = false;
        _mouse = Vector2.Zero;
        _scroll = 0;
        _held = Buttons(GameInput.JoypadForPad(0));
        _ui?.Status("");
        RefreshRotation();
    }

    private void AdjustRotation(float degrees)
    {
        if (!HasSelection || _waiting) return;
        _pendingMove = false;
        // Adds the step and wraps it: 175 degrees plus 15 gives 190, which wraps to -170.
        SetAngle(Mathf.Wrap(Angles[_editAxis] + Mathf.DegToRad(degrees), -Mathf.Pi, Mathf.Pi));
        _dirty = true;
        UpdateGhost();
        if (_editingRotation)
        {
            _rotationEntry = RotationText();
            _replaceRotationText = true;
            RefreshRotation();
        }
    }

    private void ProcessRotationInput(uint pressed)
    {
        // Without keyboard input, entry cannot continue, so it is accepted if valid and otherwise
        // cancelled.
        if (!Engine_UiInputMode.KeyboardMouse)
        {
            EndRotationEdit(true);
            if (_editingRotation) EndRotationEdit(false);
            return;
        }
        if ((pressed & 0x2) != 0) { EndRotationEdit(false); return; }
        if ((pressed & 0x1) != 0) { EndRotationEdit(true); return; }
        // F10 or Start closes the mode even during rotation entry.
        if ((pressed & 0x200) != 0) { Close(); return; }
    }

    /// <summary>
    /// Ctrl+A marks the text for replacement. Backspace removes the last character, or clears
    /// everything when replacement is marked, and Delete always clears. Digits, '.' and '-' are
    /// appended up to 9 characters; other keys are ignored. Any parseable result previews at once.
    /// </summary>
    private void TypeRotation(InputEventKey key)
    {
        if (!key.Pressed) return;
        if (key.CtrlPressed && key.Keycode == Key.A) { _replaceRotationText = true; return; }
        else if (key.Keycode == Key.Backspace || key.Keycode == Key.Delete)
        {
            _rotationEntry = _replaceRotationText || key.Keycode == Key.Delete || _rotationEntry.Length == 0 ? "" : _rotationEntry[..^1];
            _replaceRotationText = false;
        }
        else if ((key.Unicode >= '0' && key.Unicode <= '9') || key.Unicode == '.' || key.Unicode == '-')
        {
            if (_replaceRotationText) _rotationEntry = "";
            _replaceRotationText = false;
            if (_rotationEntry.Length < 9) _rotationEntry += (char)key.Unicode;
        }
        else return;
        if (Engine_DecorateControls.TryRotation(_rotationEntry, OriginAngles[_editAxis], out float angle))
        {
            _pendingMove = false;
            SetAngle(angle);
            _dirty = true;
            UpdateGhost();
        }
        RefreshRotation();
    }

    private void Open()
    {
        // Captures the camera pose and mouse mode for Close to restore, and starts yaw and pitch
        // from the camera's YXZ Euler angles.
        if (Active || (GameSession.Current is { Paused: true }) || GetViewport().GetCamera3D() is not { } camera) return;
        _session = GameSession.Current ?? GetParent();
        _camera = camera;
        _original = camera.GlobalTransform;
        _mouseMode = Input.MouseMode;
        var angles = _original.Basis.GetEuler(EulerOrder.Yxz);
        _yaw = angles.Y;
        _pitch = angles.X;
        _position = _original.Origin;
        _held = uint.MaxValue;
        _revision = -1;
        _waiting = false; _room = true; _row = 0; _touch = 0; _uiHidden = false; _aimPoll = 0;
        _cancelPending = false; _awaitSelection = false; _dragReady = false; _scroll = 0; _adding = false; _looking = false;
        _interiorPoll = 0; _building = 0;
        // Active is set before setup so that Close, which does nothing while inactive, can undo a
        // setup that throws.
        Active = true;
        try
        {
            GameInput.ReleaseForPhotoMode();
            Hide(GetTree().Root);
            BuildUi();
            RefreshRows();
            Input.MouseMode = Input.MouseModeEnum.Visible;
        }
        catch (Exception ex)
        {
            Close();
            GD.PushError("[decorate] " + ex.Message);
        }
    }

    /// <summary>
    /// Hides visible canvas layers recursively. It skips this node, displacement nodes and the
    /// photo_mode_keep group, and records only layers it switched off.
    /// </summary>
    private void Hide(Node node)
    {
        if (node == this || node is Engine_FxDisplacement || node.IsInGroup("photo_mode_keep")) return;
        if (node is CanvasLayer layer && layer.Visible)
        {
            _hidden.Add(layer);
            layer.Visible = false;
        }
        foreach (Node child in node.GetChildren()) Hide(child);
    }

    /// <summary>
    /// Throws without the UI theme, which Open catches and logs. It builds a canvas layer holding a
    /// sub-viewport with its own transparent world, an orthographic camera far back on Z, the panel
    /// and a reticle.
    /// </summary>
    private void BuildUi()
    {
        var theme = (GameSession.Current?.GetParent() ?? _session)?.GetNodeOrNull<GameUi>("GameUi")?.PhotoModeTheme;
        if (theme == null) throw new InvalidOperationException("Fable 2's native UI is not ready.");
        _layer = new CanvasLayer { Name = "DecorateControls", Layer = 121 };
        AddChild(_layer);
        _container = new SubViewportContainer { Stretch = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        _layer.AddChild(_container);
        var viewport = new SubViewport { OwnWorld3D = true, TransparentBg = true, GuiDisableInput = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        _container.AddChild(viewport);
        _uiCamera = new Camera3D { Projection = Camera3D.ProjectionType.Orthogonal, Position = new Vector3(0, 0, 20000), Far = 40000, Current = true };
        viewport.AddChild(_uiCamera);
        _ui = new(); viewport.AddChild(_ui); _ui.Build(theme); _ui.Collision(_collisionEnabled);
        _reticle = new() { Name = "FurnitureCrosshair" };
        viewport.AddChild(_reticle);
        _reticleMaterial = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = Colors.White, NoDepthTest = true, DisableFog = true };
        // Four small quads offset by ±8, two wide and two tall, form a cross with an open centre.
        for (int i = 0; i < 4; i++)
        {
            bool horizontal = i < 2;
            float offset = i % 2 == 0 ? -8 : 8;
            _reticle.AddChild(new MeshInstance3D { Mesh = new QuadMesh { Size = horizontal ? new(7, 2) : new(2, 7) }, Position = new(horizontal ? offset : 0, horizontal ? 0 : offset, 20), MaterialOverride = _reticleMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        }
        UpdateReticle();
        // Zeroing _size forces Resize to lay everything out.
        _size = Vector2.Zero; Resize(); Engine_UiKeyGlyphs.Update();
    }
    /// <summary>
    /// Runs only when the visible size changes, scaling the cursor with it. Screens narrower than
    /// 470:720 fix the width at 470 units. Others fix the height at 720 and lay out 720·aspect
    /// units wide, so 1920×1080 lays out 1280 units.
    /// </summary>
    private void Resize()
    {
        var size = GetViewport().GetVisibleRect().Size;
        if (_size == size || _container == null || _uiCamera == null || _ui == null) return;
        _cursor = _size == Vector2.Zero ? size * .5f : _cursor * size / _size;
        _size = size;
        _container.Size = size;
        float aspect = size.X / Math.Max(1, size.Y);
        bool compact = aspect < 470f / 720f;
        _uiCamera.KeepAspect = compact ? Camera3D.KeepAspectEnum.Width : Camera3D.KeepAspectEnum.Height;
        _uiCamera.Size = compact ? 470 : 720;
        _ui.Layout(compact ? 470 : 720 * aspect);
    }

    /// <summary>
    /// Undoes Open: sends End when asked, restores the camera, hidden layers and mouse mode, and
    /// clears caches, targets and the overlay.
    /// </summary>
    private void Close(bool notify = true)
    {
        if (!Active) return;
        ClearGhost();
        _previewCard = 0;
        _storedId = 0;
        if (notify && HostBridge.IsInGame) Command("End");
        if (_camera != null && GodotObject.IsInstanceValid(_camera)) _camera.GlobalTransform = _original;
        if (_layer != null) { _layer.Visible = false; _layer.QueueFree(); }
        foreach (var layer in _hidden) if (GodotObject.IsInstanceValid(layer)) layer.Visible = true;
        SetAim(-1);
        _targets.Clear();
        RoomAddresses.Clear();
        RoomModels.Clear();
        _picking.Dispose();
        _collision.Clear();
        _interior.Clear();
        _interiorMesh = null;
        _building = 0;
        _hidden.Clear(); _labels.Clear(); _cards.Clear(); _stored.Clear();
        Input.MouseMode = _mouseMode;
        _layer = null; _ui = null; _camera = null; _container = null; _uiCamera = null; _session = null; _reticle = null; _reticleMaterial = null; _uiHidden = false;
        SelectUid(0);
        Active = false;
        _mouse = Vector2.Zero; _dirty = false; _dragReady = false; _cancelPending = false; _awaitSelection = false; _adding = false;
        GameInput.ReleaseForPhotoMode();
        Engine_UiKeyGlyphs.Update();
    }

    public override void _ExitTree() => Close();

    public override void _Input(InputEvent input)
    {
        // Touch events are ignored here because touch arrives through the static entry points.
        if (!Active || _ui == null || input is InputEventScreenTouch or InputEventScreenDrag) return;
        // Godot gives device -1 to input emulated from touch, so those events never switch to
        // keyboard mode. Mouse motion must exceed 2 pixels to count.
        bool keyboard = input.Device != -1
            && (input is InputEventKey { Pressed: true } or InputEventMouseButton { Pressed: true }
                || input is InputEventMouseMotion motion && motion.Relative.LengthSquared() > 4);
        if (keyboard) Engine_UiInputMode.KeyboardMouse = true;
        else if (input is InputEventJoypadButton { Pressed: true } || input is InputEventJoypadMotion joy && Mathf.Abs(joy.AxisValue) > .5f)
            Engine_UiInputMode.KeyboardMouse = false;
        // During rotation entry, keys go to TypeRotation and only left clicks on the panel are
        // used. Every event is consumed.
        if (_editingRotation)
        {
            if (input is InputEventKey key) TypeRotation(key);
            else if (input is InputEventMouseButton selection && selection.Pressed && selection.ButtonIndex == MouseButton.Left && OverPanel(selection.Position)) ClickPanel(selection.Position);
            GetViewport().SetInputAsHandled();
            return;
        }
        if (input is InputEventMouseMotion mouse && Input.MouseMode == Input.MouseModeEnum.Captured && !_ui.HelpOpen) _mouse += mouse.Relative;
        if (input is InputEventMouseButton { Pressed: true } wheel && !_ui.HelpOpen && wheel.Device != -1 && (wheel.ButtonIndex == MouseButton.WheelUp || wheel.ButtonIndex == MouseButton.WheelDown)) _scroll += wheel.ButtonIndex == MouseButton.WheelUp ? -.6f : .6f;
        // A left click off the panel aims at the click point. With a selection it drags the piece
        // there and commits; otherwise it selects the object hit. Clicks on the panel go to
        // ClickPanel.
        if (input is InputEventMouseButton click && click.Pressed && click.ButtonIndex == MouseButton.Left && _uiCamera != null)
        {
            _cursor = click.Position;
            if (!OverPanel(click.Position))
            {
                if (!_ui.HelpOpen)
                {
                    UpdateAim(click.Position);
                    if (HasSelection) { DragToCursor(); Choose(); }
                    else if (_aimIndex >= 0) { _room = true; Choose(); }
                }
                GetViewport().SetInputAsHandled(); return;
            }
            ClickPanel(click.Position);
        }
        GetViewport().SetInputAsHandled();
    }
    /// <summary>
    /// Panel hits: 0–6 are the visible rows, 7 confirm, 8 back, 9 inventory, 10 help, 11 and 12
    /// previous and next page, 13 hide UI, 14 close, 15 collision, 16 put away, and 17–19 edit axes
    /// 0–2. During rotation entry only 7, 8 and 16 or above act.
    /// </summary>
    private void ClickPanel(Vector2 screen)
    {
        if (_uiCamera == null || _ui == null) return;
        var point = _uiCamera.ProjectRayOrigin(screen) - _ui.Position;
        int hit = _ui.Hit(new(point.X, point.Y));
        if (_editingRotation && hit is not (7 or 8 or >= 16)) return;
        if (hit is >= 0 and < 7 && !HasSelection && !_room)
        {
            // Rows are paged in sevens. With _row 9 and hit 2, the page starts at 7 and the row
            // becomes 9. On an empty list _row becomes -1, Choose is skipped, and the row resets
            // to 0.
            _row = Math.Min(_labels.Count - 1, _row / 7 * 7 + hit);
            if (_row >= 0) Choose();
            _row = Math.Max(0, _row);
        }
        else if (hit == 7) Choose();
        else if (hit == 8) Back();
        else if (hit == 9) ToggleInventory();
        else if (hit == 10) ToggleHelp();
        else if (hit == 13) SetUiHidden(!_uiHidden);
        else if (hit == 14) Close();
        else if (hit == 15) ToggleCollision();
        else if (hit == 16) PutAway();
        else if (hit is >= 17 and <= 19) EditAxis(hit - 7 - 10);
        else if (hit is >= 11 and <= 12 && !_room)
        {
            // Moves a whole page of seven rows, clamped to the list.
            _row = Math.Clamp(_row + (hit == 11 ? -1 : 1) * 7, 0, Math.Max(0, _labels.Count - 1));
            Refresh();
        }
    }
    private static bool Held(Key key) => Input.IsPhysicalKeyPressed(key);
    private static float Keys(Key minus, Key plus) => (Held(plus) ? 1 : 0) - (Held(minus) ? 1 : 0);
    private static bool Pad(int pad, JoyButton button) => pad >= 0 && Input.IsJoyButtonPressed(pad, button);
    private static float Trigger(int pad, JoyAxis axis) => pad < 0 ? 0 : Math.Max(0, Input.GetJoyAxis(pad, axis));
    /// <summary>
    /// Dead zone of 0.18, with the rest rescaled to 0..1: a raw 0.59 becomes (0.59 − 0.18) / 0.82 =
    /// 0.5.
    /// </summary>
    private static float Axis(int pad, JoyAxis axis)
    { float value = pad < 0 ? 0 : Input.GetJoyAxis(pad, axis); return Math.Abs(value) > .18f ? Math.Sign(value) * (Math.Abs(value) - .18f) / .82f : 0; }
    /// <summary>
    /// Packs keyboard, pad and touch state into the bit layout _Process tests. The stick's Y axis
    /// past half-deflection also sets Up (16) and Down (32).
    /// </summary>
    private static uint Buttons(int pad)
    {
        uint value = 0;
        if (Held(Key.Enter) || Pad(pad, JoyButton.A)) value |= 1;
        value |= TouchButtons();
        if (Held(Key.Escape) || Pad(pad, JoyButton.B)) value |= 2;
        if (Held(Key.Tab) || Pad(pad, JoyButton.X)) value |= 4;
        if (Held(Key.H) || Pad(pad, JoyButton.Back)) value |= 8;
        if (Held(Key.Up) || Pad(pad, JoyButton.DpadUp) || Axis(pad, JoyAxis.LeftY) < -.5f) value |= 16;
        if (Held(Key.Down) || Pad(pad, JoyButton.DpadDown) || Axis(pad, JoyAxis.LeftY) > .5f) value |= 32;
        if (Held(Key.Left) || Pad(pad, JoyButton.DpadLeft)) value |= 64;
        if (Held(Key.Right) || Pad(pad, JoyButton.DpadRight)) value |= 128;
        if (Held(Key.U) || Pad(pad, JoyButton.RightStick)) value |= 256;
        if (Held(Key.F10) || Pad(pad, JoyButton.Start)) value |= 512;
        if (Held(Key.Comma)) value |= 1024;
        if (Held(Key.Period)) value |= 2048;
        if (Held(Key.K) || Pad(pad, JoyButton.DpadLeft)) value |= 4096;
        if (Held(Key.Delete) || Pad(pad, JoyButton.Y)) value |= 8192;
        return value;
    }
}
