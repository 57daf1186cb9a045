using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Ui;

namespace Peldelix.Game;

/// <summary>
/// GameInput: translates keyboard, mouse, touch and Godot joypad input into the guest pad states
/// and sends them to the guest each frame.
/// Triggers (0-255) → trigger bytes, sticks (-1..1) → ±32767.
/// </summary>
public partial class GameInput : Node
{
    /// <summary>
    /// The route the physical-button capture was last given, reused by per-event captures until the
    /// next frame refresh.
    /// </summary>
    GameInputButtonRoute _captureRoute;

    /// <summary>
    /// Invalidates every physical-button hold that was latched for a different consumer.
    /// </summary>
    long _deliveryEpoch;
    /// <summary>
    /// Starts at values no real generation, mask or seat can have, so the first publication always
    /// bumps the epoch to 1.
    /// </summary>
    long _deliveryCaptureGeneration = -1;
    uint _deliveryMask = uint.MaxValue;
    int _deliveryPad0 = int.MinValue;

    readonly GameJoypadButtonCapture _buttonCapture = new();
    readonly List<int> _connectedJoypadIds = new();
    readonly List<Rect2> _hostUiRects = new();

    static readonly Engine_HandheldRumble _handheldRumble = new();

    /// <summary>Whether this node accepts devices at all; window focus is checked on top.</summary>
    public bool DevicesEnabled { get; set; } = true;

    internal GameInputDevicePolicy DevicePolicyOverride { get; set; }

    /// <summary>Receives each published pad packet; null delivers straight to the native bridge.</summary>
    public Action<GameControllerPacket> ControllerStateSink { get; set; }

    /// <summary>
    /// Physical-button capture runs on Android unless a device policy overrides it.
    /// </summary>
    bool CapturePhysicalButtons =>
        DevicePolicyOverride?.CapturePhysicalButtons ?? Engine_Platform.IsAndroid;

    void CapturePhysicalButton(InputEvent inputEvent)
    {
        // Only joypad button events are captured, and only when capture is on; axes and other
        // devices never reach the capture.
        if (!CapturePhysicalButtons || inputEvent is not InputEventJoypadButton button) return;

        // The device list and context are refreshed per event so a press arriving between frames
        // is judged against the current devices and focus.
        _buttonCapture.RefreshDevices(ConnectedJoypadIds());
        _buttonCapture.SetContext(HasInputFocus(), _captureRoute);
        _buttonCapture.Capture(button.Device, JoyButtonBit(button.ButtonIndex), button.Pressed);
    }

    void RefreshButtonCapture(bool devices)
    {
        if (!CapturePhysicalButtons) return;
        _buttonCapture.RefreshDevices(ConnectedJoypadIds());
        _captureRoute = ReadButtonRoute();
        _buttonCapture.SetContext(devices, _captureRoute);
    }

    /// <summary>Clears native state when the GameInput node exits the scene tree.</summary>
    void RetireButtonCapture()
    {
        // An empty device list drops every device from the capture before pad 0 is told it is
        // disconnected.
        _buttonCapture.RefreshDevices(Array.Empty<int>());
        if (CapturePhysicalButtons)
            ControllerStateSink?.Invoke(new GameControllerPacket(
                0, false, 0, 0, 0, 0, 0, 0, 0));
    }

    public override void _ExitTree()
    {
        // Rumble is silenced before the capture is retired, so no motor is left running after the
        // node leaves the tree.
        SilenceRumble();
        RetireButtonCapture();
    }

    public GameControllerPacket LastRawPacket { get; private set; }
    public GameControllerPacket LastFilteredPacket { get; private set; }

    /// <summary>
    /// Host/native joypad and published-state contract for controller diagnosis.
    /// </summary>
    public object DescribeControllerInput()
    {
        var devices = new List<object>();
        foreach (int device in Input.GetConnectedJoypads())
        {
            // At most eight joypads are listed; guest_pad below is -1 for a joypad not seated on
            // any pad.
            if (devices.Count == 8) break;
            devices.Add(new
            {
                id = device,
                name = Input.GetJoyName(device),
                guid = Input.GetJoyGuid(device),
                known = Input.IsJoyKnown(device),
                guest_pad = Array.IndexOf(_padDevice, device),
                buttons = JoypadButtons(device),
                left_x = Input.GetJoyAxis(device, JoyAxis.LeftX),
                left_y = Input.GetJoyAxis(device, JoyAxis.LeftY),
                right_x = Input.GetJoyAxis(device, JoyAxis.RightX),
                right_y = Input.GetJoyAxis(device, JoyAxis.RightY),
                left_trigger = Input.GetJoyAxis(device, JoyAxis.TriggerLeft),
                right_trigger = Input.GetJoyAxis(device, JoyAxis.TriggerRight),
            });
        }
        return new
        {
            devices = devices,
            pad0_device = _padDevice[0],
            has_input_focus = HasInputFocus(),
            raw_pad0 = LastRawPacket,
            published_pad0 = LastFilteredPacket,
            game = Engine_TitleGame.Active.Input.Describe(),
            physical_capture = CapturePhysicalButtons,
            physical_capture_overflows = _buttonCapture.Overflows,
            touch = Engine_UiInputMode.Touch,
            touch_hold = Touch,
            free_pointer = Engine_UiPointer.Free,
            ui_pointer = Engine_UiPointer.Canvas?.ToString(),
            mouse_mode = Input.MouseMode.ToString(),
            gameplay_input = Playing,
            gameplay_overlay = InOverlay,
            device_consumer = ControllerStateSink == null
                ? "direct desktop bridge"
                : "single-player guest-owner mailbox",
        };
    }

    GameControllerPacket WithPhysicalPublication(GameControllerPacket packet,
        GameTitleInput.Published published)
    {
        // Without capture, or with no sink to deliver to, the packet goes out with no physical
        // publication attached.
        if (!CapturePhysicalButtons || ControllerStateSink == null) return packet;
        // Any change of capture context, published mask or pad-0 seat starts a new epoch, so holds
        // latched under the old consumer no longer match.
        if (_deliveryCaptureGeneration != _buttonCapture.ContextGeneration
            || _deliveryMask != published.MaskBits
            || _deliveryPad0 != _padDevice[0])
        {
            _deliveryEpoch++;
            _deliveryCaptureGeneration = _buttonCapture.ContextGeneration;
            _deliveryMask = published.MaskBits;
            _deliveryPad0 = _padDevice[0];
        }
        bool deliveryEnabled = HasInputFocus();
        var publication = LastFilteredPacket?.Physical;
        // The previous publication instance is reused while nothing in it changed; a new one is
        // built only on a change of epoch, focus or buttons.
        if (publication == null
            || publication.Epoch != _deliveryEpoch
            || publication.Enabled != deliveryEnabled
            || publication.Buttons != published.PhysicalButtons
            || publication.OtherButtons != published.OtherButtons)
        {
            publication = new GameControllerPhysicalPublication(_deliveryEpoch,
                deliveryEnabled, published.PhysicalButtons, published.OtherButtons);
        }
        return packet with { Physical = publication };
    }

    /// <summary>
    /// Records the exact native inputs and filtered packet crossing to the owner/mailbox.
    /// </summary>
    void RecordPad0Packets(int pad, bool connected, PadState state,
        GameControllerPacket packet)
    {
        var raw = LastRawPacket;
        // The raw packet is rebuilt only when a field differs, so an unchanged frame keeps the
        // same instance.
        if (raw == null
            || raw.Pad != pad || raw.Connected != connected
            || raw.Buttons != state.Buttons
            || raw.LeftTrigger != state.LeftTrigger
            || raw.RightTrigger != state.RightTrigger
            || raw.LeftX != state.LeftX || raw.LeftY != state.LeftY
            || raw.RightX != state.RightX || raw.RightY != state.RightY
            || raw.Physical != null)
            LastRawPacket = new GameControllerPacket(pad, connected,
                state.Buttons, state.LeftTrigger, state.RightTrigger,
                state.LeftX, state.LeftY, state.RightX, state.RightY);
        LastFilteredPacket = packet;
        var physical = packet.Physical;
        // With a physical publication the logical mask is its two button sets combined; otherwise
        // the packet's own buttons.
        GuestPad0Buttons = physical != null
            ? physical.Buttons | physical.OtherButtons
            : packet.Buttons;
    }

    /// <summary>
    /// The published logical pad-0 mask.
    /// </summary>
    public static uint GuestPad0Buttons { get; private set; }

    List<int> ConnectedJoypadIds()
    {
        _connectedJoypadIds.Clear();
        // The Known flag is dropped; the capture only needs ids.
        foreach ((int id, bool _) in ConnectedJoypadStates())
            _connectedJoypadIds.Add(id);
        return _connectedJoypadIds;
    }

    /// <summary>
    /// A device's buttons, sampled through the physical-button capture when it runs.
    /// </summary>
    uint PhysicalButtons(int device) =>
        CapturePhysicalButtons
            ? _buttonCapture.Sample(device, JoypadButtons(device))
            : JoypadButtons(device);

    /// <summary>Live host UI rectangles (canvas space); a mouse event over one stays with the
    /// host UI instead of reaching the UI pointer.</summary>
    public static System.Action<List<Rect2>> HostUiRects { get; set; }

    bool OnHostUi(InputEvent inputEvent)
    {
        var report = HostUiRects;
        if (report == null || inputEvent is not InputEventMouse mouse) return false;
        _hostUiRects.Clear();
        report(_hostUiRects);
        if (_hostUiRects.Count == 0) return false;
        // Host UI rectangles are in canvas space, so the mouse position is taken back through the
        // viewport's final transform before the hit test.
        var canvas = GetViewport().GetFinalTransform().AffineInverse() * mouse.Position;
        foreach (var rect in _hostUiRects)
            if (rect.HasPoint(canvas)) return true;
        return false;
    }

    /// <summary>Vibration strength: 1–100 percent of the setting on Android, 1.0 elsewhere.</summary>
    public static float VibrationStrength { get; private set; } = 1f;

    /// <summary>
    /// The setting defaults to 50 and is clamped to 1–100; 50 gives a strength of 0.5 on Android.
    /// </summary>
    static void ReadVibrationStrength(System.Collections.Generic.IReadOnlyDictionary<string, string> values) =>
        VibrationStrength = Engine_Platform.IsAndroid
            ? Mathf.Clamp(Engine_PeldelixConfig.Int(values, "vibration_strength", 50), 1, 100) / 100f
            : 1f;

    /// <summary>Applies Android's own pad remap on top of the player's.</summary>
    static void RemapPadAndroid(ref uint buttons, ref uint leftTrigger, ref uint rightTrigger)
    {
        if (Engine_Platform.IsAndroid)
            AndroidRuntime.AndroidPadRemap.Apply(ref buttons, ref leftTrigger, ref rightTrigger);
    }

    uint PendingPhysicalButtons(int device) =>
        CapturePhysicalButtons ? _buttonCapture.PendingButtons(device) : 0;

    GameInputButtonRoute ReadButtonRoute() =>
        DevicePolicyOverride is { } policy
        ? policy.Route
        : Engine_TitleGame.Active.Input.ButtonRoute();

    /// <summary>Maps a Godot JoyButton to its guest pad bit; any other button maps to 0.</summary>
    internal static uint JoyButtonBit(JoyButton button) => button switch
    {
        JoyButton.DpadUp => DpadUp,
        JoyButton.DpadDown => DpadDown,
        JoyButton.DpadLeft => DpadLeft,
        JoyButton.DpadRight => DpadRight,
        JoyButton.Start => Start,
        JoyButton.Back => Back,
        JoyButton.LeftStick => LeftThumb,
        JoyButton.RightStick => RightThumb,
        JoyButton.LeftShoulder => LeftShoulder,
        JoyButton.RightShoulder => RightShoulder,
        JoyButton.A => ButtonA,
        JoyButton.B => ButtonB,
        JoyButton.X => ButtonX,
        JoyButton.Y => ButtonY,
        _ => 0
    };

    /// <summary>Drives the handheld's own vibration while touch play has no controller on pad 0.</summary>
    static void DriveHandheldRumble(bool devices)
    {
        uint rightTriggerValue = 0, strongMotorValue = 0;
        // Handheld vibration runs only on Android in touch mode with no joypad seated on pad 0,
        // and only with the devices reaching the guest.
        bool commandedVibration = devices && ControllerVibration && Engine_Platform.IsAndroid
            && Engine_UiInputMode.Touch && _padDevice[0] < 0
            && HostBridge.TryGetVibration(0, out rightTriggerValue, out strongMotorValue);
        ApplyHandheldRumble(commandedVibration
            ? _handheldRumble.Observe(rightTriggerValue, strongMotorValue,
                Time.GetTicksMsec())
            : _handheldRumble.Silence());
    }

    static void ApplyHandheldRumble(Engine_HandheldRumble.Verdict verdict)
    {
        switch (verdict)
        {
            case Engine_HandheldRumble.Verdict.Pulse:
                // A pulse lasts 200 ms at the rumble's amplitude scaled by the vibration strength.
                Input.VibrateHandheld(200,
                    _handheldRumble.Amplitude * VibrationStrength);
                break;
            case Engine_HandheldRumble.Verdict.Stop:
                // Stop is sent as a 1 ms vibration at amplitude 1/255, the smallest nonzero byte
                // step.
                Input.VibrateHandheld(1, 1f / 255f);
                break;
        }
    }

    static void SilenceHandheldRumble() =>
        ApplyHandheldRumble(_handheldRumble.Silence());

    /// <summary>Host-side handheld motor state.</summary>
    public static (bool Running, float Amplitude) HandheldRumbleReadout() =>
        (_handheldRumble.Running, _handheldRumble.Amplitude);

    /// <summary>
    /// Touch controls' contribution to the guest pad, merged the way a controller's
    /// analogue position merges with a key press.
    /// </summary>
    public static TouchHold Touch { get; set; }

    public const double PressOnceSeconds = 0.12;
    static uint _pressOnce;
    static long _pressOnceUntil;

    /// <summary>Presses buttons on pad 0 for a short moment, however the host dispatches the action.</summary>
    public static void PressOnce(uint buttons)
    {
        _pressOnce = buttons;
        // 120 ms matches PressOnceSeconds; the deadline uses the system tick count, so the press
        // lasts the same time whatever the frame rate.
        _pressOnceUntil = System.Environment.TickCount64 + 120;
    }
    public static uint PressedOnce => System.Environment.TickCount64 < _pressOnceUntil ? _pressOnce : 0;

    internal static void TouchState(ref PadState state)
    {
        var touch = Touch;
        // Touch buttons and a press-once both count as physical buttons as well as logical ones.
        uint buttons = touch.Buttons | PressedOnce;
        state.Buttons |= buttons;
        state.PhysicalButtons |= buttons;
        // Triggers take the larger of the two; only the left stick takes a touch contribution, and
        // the stronger axis wins.
        state.LeftTrigger = System.Math.Max(state.LeftTrigger, touch.LeftTrigger);
        state.RightTrigger = System.Math.Max(state.RightTrigger, touch.RightTrigger);
        state.LeftX = Dominant(state.LeftX, touch.LeftX);
        state.LeftY = Dominant(state.LeftY, touch.LeftY);
    }

    public const float TouchYawPerScreen = 200f;
    public const float TouchPitchPerScreen = 120f;

    /// <summary>Posts a touch drag, measured in screens, as guest mouse look; returns what was posted.
    /// The pitch is posted negated; as for the mouse and the stick, vertical inversion is the game's own.</summary>
    public static Vector2 PostTouchLook(Vector2 screens, float sensitivity)
    {
        var delta = new Vector2(
            screens.X * TouchYawPerScreen * sensitivity * (InvertCameraX ? -1f : 1f),
            -screens.Y * TouchPitchPerScreen * sensitivity);
        // Nothing is posted for a zero delta or while the host bridge reports no ABI version; the
        // caller then sees a zero.
        if (delta == Vector2.Zero || HostBridge.TryGetAbiVersion() is null) return Vector2.Zero;
        HostBridge.PostMouseLook(delta.X, delta.Y);
        return delta;
    }

    /// <summary>True for a mouse event emulated from touch (device -1), not a real mouse.</summary>
    static bool IsTouchPointer(InputEvent @event) => @event is InputEventMouse && @event.Device == -1;


    /// <summary>The host's view of each connected joypad's convention.</summary>
    static readonly Dictionary<int, ControllerFamily> _families = new();

    /// <summary>
    /// What a controller calls itself, from its name, SDL GUID, vendor and product ids;
    /// remembered per joypad.
    /// </summary>
    public static ControllerFamily FamilyOfJoypad(int joypad)
    {
        // A negative id is Unknown and is never cached.
        if (joypad < 0) return ControllerFamily.Unknown;
        if (_families.TryGetValue(joypad, out var known)) return known;
        int vendor = 0, product = 0;
        var info = Input.GetJoyInfo(joypad);
        try
        {
            if (info.TryGetValue("vendor_id", out var v) && v.VariantType == Variant.Type.Int)
                vendor = v.AsInt32();
            if (info.TryGetValue("product_id", out var p) && p.VariantType == Variant.Type.Int)
                product = p.AsInt32();
        }
        finally
        {
            // The Godot dictionary holds native memory and is disposed even when reading an id
            // throws.
            info.Dispose();
        }
        string name = Input.GetJoyName(joypad);
        var family = Engine_ControllerFamily.Classify(name, Input.GetJoyGuid(joypad), vendor, product);
        // The cache lives until any joypad connects or disconnects, which clears it for all
        // joypads.
        _families[joypad] = family;
        GD.Print($"[input] joypad {joypad} '{name}' is a {family} controller");
        return family;
    }

    /// <summary>The family of the joypad a guest pad is using — Unknown when none is.</summary>
    public static ControllerFamily FamilyOfPad(int pad) => FamilyOfJoypad(JoypadForPad(pad));

    /// <summary>
    /// A controller is replaceable: forget its convention when it leaves, and read the new one's.
    /// </summary>
    static void ForgetControllerFamilies() => _families.Clear();

    /// <summary>A joypad on a pad configured for Player 2 is Player 2; every other joypad is
    /// Player 1.</summary>
    static int PlayerOfJoypad(int joypad)
    {
        int pad = Array.IndexOf(_padDevice, joypad);
        // Pad 0 is always Player 1, and a joypad not seated anywhere (index -1) is Player 1 as
        // well.
        return pad > 0 && Engine_TitleGame.Active.Input.ModPlayer(pad) == 2
            ? 2
            : 1;
    }

    /// <summary>The guest pad carrying a player — 0 for anyone but Player 2, and for Player 2
    /// the first pad configured for them, or -1 when there is none.</summary>
    public static int PadOfPlayer(int player)
    {
        if (player != 2) return 0;
        // Only pads 1 to 3 are searched; pad 0 never carries Player 2.
        for (int pad = 1; pad < MaxControllers; pad++)
            if (Engine_TitleGame.Active.Input.ModPlayer(pad) == 2)
                return pad;
        return -1;
    }

    /// <summary>
    /// Applies the joypad's player remap, then Android's. A blocking UI capture owns the
    /// pad, so everything reads as released while it is up.
    /// </summary>
    static void RemapPad(int joypad, ref uint buttons, ref uint leftTrigger,
        ref uint rightTrigger)
    {
        // Buttons and triggers are zeroed here, but the sticks merged after this call are left as
        // the joypad reports them.
        if (Engine_UiInputCapture.Blocking)
        {
            buttons = 0; leftTrigger = rightTrigger = 0;
            return;
        }
        Engine_PadRemap.For(PlayerOfJoypad(joypad)).Apply(ref buttons, ref leftTrigger,
            ref rightTrigger);
        // The player's remap runs first and Android's on its result; swapping them changes what a
        // remapped button becomes.
        RemapPadAndroid(ref buttons, ref leftTrigger, ref rightTrigger);
    }

    static int _lastJoypad = -1;

    /// <summary>Remembers the last known joypad in use, then offers the event to the UI capture;
    /// true when the capture took it.</summary>
    static bool ObserveControllerEvent(InputEvent @event)
    {
        switch (@event)
        {
            // Only known joypads, and stick or trigger motion past half travel, count as the
            // joypad in use, so resting drift does not steal the prompts.
            case InputEventJoypadButton { Pressed: true } button when Input.IsJoyKnown(button.Device):
                _lastJoypad = button.Device;
                break;
            case InputEventJoypadMotion motion
                when Input.IsJoyKnown(motion.Device) && Mathf.Abs(motion.AxisValue) > 0.5f:
                _lastJoypad = motion.Device;
                break;
        }

        // Offered after the bookkeeping, so the last joypad is tracked even for events the capture
        // then swallows.
        return Engine_UiInputCapture.Offer(@event);
    }

    /// <summary>The pad remaps and prompt glyph settings, read with the rest of the settings file.</summary>
    static void ReadControllerSettings(System.Collections.Generic.IReadOnlyDictionary<string, string> values)
    {
        Engine_PadRemap.ReadAll(values);

        Engine_UiKeyGlyphs.StyleSetting = Engine_PeldelixConfig.String(values, "glyph_style", "auto");
        string pack = Engine_PeldelixConfig.String(values, "glyph_pack", string.Empty).Trim();
        // A changed pack name is stored and the loaded pack forgotten; an unchanged one keeps it.
        if (pack != Engine_UiKeyGlyphs.PackName)
        {
            Engine_UiKeyGlyphs.PackName = pack;
            Engine_UiGlyphPack.Forget();
        }
    }

    /// <summary>The player and controller the prompts follow: in split view the player the menu
    /// belongs to, otherwise the player of the last joypad in use, else Player 1.</summary>
    static void UpdateGlyphDevice()
    {
        int player = 1;
        int menuPlayer = Engine_TitleGame.Active.MenuPlayer;
        if (Engine_Views.Split && (menuPlayer == 1 || menuPlayer == 2))
            player = menuPlayer;
        else if (_lastJoypad >= 0)
            player = PlayerOfJoypad(_lastJoypad);

        int pad = PadOfPlayer(player);
        int joypad = pad >= 0 ? JoypadForPad(pad) : -1;
        // When the player has no seated pad, the last joypad still supplies the glyphs if it
        // belongs to that player.
        if (joypad < 0 && _lastJoypad >= 0 && PlayerOfJoypad(_lastJoypad) == player) joypad = _lastJoypad;

        Engine_UiKeyGlyphs.GlyphPlayer = player;
        Engine_UiKeyGlyphs.PadFamily = FamilyOfJoypad(joypad);
    }

    /// <summary>The convention of the controller the prompts are following.</summary>
    public static ControllerFamily PromptFamily => Engine_UiKeyGlyphs.PadFamily;

    static readonly Dictionary<int, (ulong Frame, uint Buttons, uint LeftTrigger, uint RightTrigger)> _gameButtons = new();

    /// <summary>
    /// The game's own remapped buttons and triggers, straight off the device.
    /// </summary>
    /// <remarks>
    /// Cached for one frame so every reader shares one poll.
    /// </remarks>
    static (uint Buttons, uint LeftTrigger, uint RightTrigger) GameButtonsOf(int joypad)
    {
        ulong frame = Godot.Engine.GetProcessFrames();
        // A per-frame cache: the first reader in a frame polls the device, later readers that
        // frame get the same values.
        if (_gameButtons.TryGetValue(joypad, out var cached) && cached.Frame == frame)
            return (cached.Buttons, cached.LeftTrigger, cached.RightTrigger);

        uint buttons = JoypadButtons(joypad);
        uint left = Trigger(joypad, JoyAxis.TriggerLeft);
        uint right = Trigger(joypad, JoyAxis.TriggerRight);
        // Only the player's remap is applied here, not Android's, and the UI capture's block is
        // not applied either.
        Engine_PadRemap.For(PlayerOfJoypad(joypad)).Apply(ref buttons, ref left, ref right);
        _gameButtons[joypad] = (frame, buttons, left, right);
        return (buttons, left, right);
    }

    /// <summary>Whether one game control is held on a joypad, after its player's remap.</summary>
    public static bool GameButtonHeld(int joypad, JoyButton button)
    {
        var bit = JoyButtonBit(button);
        // Buttons with no pad bit, and negative ids, are never held.
        return joypad >= 0 && bit != 0 && (GameButtonsOf(joypad).Buttons & bit) != 0;
    }

    public static float GameTrigger(int joypad, JoyAxis trigger)
    {
        if (joypad < 0) return 0f;
        var (_, left, right) = GameButtonsOf(joypad);
        uint value = trigger == JoyAxis.TriggerLeft ? left : trigger == JoyAxis.TriggerRight ? right : 0;
        // Returns 0..1; an axis other than the two triggers reads 0.
        return value / 255f;
    }

    /// <summary>A pad input's Godot button or trigger axis; the other half is Invalid.</summary>
    public static (JoyButton Button, JoyAxis Axis) JoyInputOf(PadInput input) => input switch
    {
        PadInput.A => (JoyButton.A, JoyAxis.Invalid),
        PadInput.B => (JoyButton.B, JoyAxis.Invalid),
        PadInput.X => (JoyButton.X, JoyAxis.Invalid),
        PadInput.Y => (JoyButton.Y, JoyAxis.Invalid),
        PadInput.LB => (JoyButton.LeftShoulder, JoyAxis.Invalid),
        PadInput.RB => (JoyButton.RightShoulder, JoyAxis.Invalid),
        PadInput.LT => (JoyButton.Invalid, JoyAxis.TriggerLeft),
        PadInput.RT => (JoyButton.Invalid, JoyAxis.TriggerRight),
        PadInput.L3 => (JoyButton.LeftStick, JoyAxis.Invalid),
        PadInput.R3 => (JoyButton.RightStick, JoyAxis.Invalid),
        PadInput.Start => (JoyButton.Start, JoyAxis.Invalid),
        PadInput.Back => (JoyButton.Back, JoyAxis.Invalid),
        PadInput.DpadUp => (JoyButton.DpadUp, JoyAxis.Invalid),
        PadInput.DpadDown => (JoyButton.DpadDown, JoyAxis.Invalid),
        PadInput.DpadLeft => (JoyButton.DpadLeft, JoyAxis.Invalid),
        _ => (JoyButton.DpadRight, JoyAxis.Invalid),
    };

    /// <summary>The raw events, on one device, of every physical input Player 1's remap routes
    /// to a game input — for matching one against a read of raw events.</summary>
    public static List<InputEvent> PhysicalPadEvents(PadInput game, int device)
    {
        var events = new List<InputEvent>();
        // The sources always come from Player 1's remap, whatever device is named.
        foreach (var source in Engine_PadRemap.For(1).Sources(game))
        {
            var (button, axis) = JoyInputOf(source);
            if (axis == JoyAxis.Invalid)
                events.Add(new InputEventJoypadButton { ButtonIndex = button, Device = device });
            else
                events.Add(new InputEventJoypadMotion { Axis = axis, AxisValue = 1f, Device = device });
        }
        return events;
    }

    /// <summary>The pad input a Godot button or trigger axis stands for, or null.</summary>
    public static PadInput? PadInputOf(JoyButton button, JoyAxis trigger = JoyAxis.Invalid)
    {
        // A trigger axis takes priority over the button argument.
        if (trigger == JoyAxis.TriggerLeft) return PadInput.LT;
        if (trigger == JoyAxis.TriggerRight) return PadInput.RT;
        string name = Engine_UiInputCapture.PadName(button);
        return name != null && Engine_PadRemap.TryParse(name, out var input) ? input : null;
    }

    public static bool AHeld { get; private set; }
    public static bool YHeld { get; private set; }

    /// <summary>Reads settings, keyboard and mouse, publishes every guest pad, then drives
    /// vibration and the mods' input, each under its own frame phase.</summary>
    public override void _Process(double delta)
    {
        using var frame = Engine_FramePhases.Measure("gameinput");
        // Without a running guest bridge nothing is read or published, and rumble is stopped so
        // motors don't stay on.
        if (HostBridge.TryGetAbiVersion() is null)
        {
            SilenceRumble();
            return;
        }
        using (Engine_FramePhases.Measure("input.settings"))
        {
            // Settings are applied before the pointer buttons advance, so a changed setting
            // affects this frame.
            ReadControlSettings(delta);
            AdvancePointerButtons(delta);
        }
        bool devices = HasInputFocus();
        // The capture context is refreshed before keyboard and pads are read, so both see the same
        // focus and route.
        RefreshButtonCapture(devices);
        using (Engine_FramePhases.Measure("input.kbm"))
            UpdateKeyboardMouse(devices);
        using (Engine_FramePhases.Measure("input.pads"))
        {
            // Seating runs before publishing, so a joypad seated this frame is published this
            // frame.
            AssignPads(devices);
            for (int pad = 0; pad < MaxControllers; pad++)
                PublishPad(pad, devices);
        }
        using (Engine_FramePhases.Measure("input.rumble"))
            DriveRumble(devices);
        using (Engine_FramePhases.Measure("input.mods"))
            ModInput.Pump(devices && !GamePhotoMode.Active && !Engine_TitleGame.Active.InteractionOwnsDevices);
    }

    /// <summary>Releases every held input and publishes every pad as idle for photo mode.</summary>
    public static void ReleaseForPhotoMode()
    {
        SilenceRumble();
        PlayButtons.ReleaseAll();
        Engine_TitleGame.Active.Input.HoldUntilReleased();
        for (int pad = 0; pad < MaxControllers; pad++)
            HostBridge.SetControllerState(pad,
                pad == 0 || _padDevice[pad] >= 0 || GameDebugServer.PadConnected(pad),
                0, 0, 0, 0, 0, 0, 0);
    }

    static readonly Engine_Rumble[] _rumble = { new(), new(), new(), new() };
    static readonly int[] _rumbleJoypad = { -1, -1, -1, -1 };

    /// <summary>Drives each guest pad's commanded vibration on the joypad seated there.</summary>
    static void DriveRumble(bool devices)
    {
        for (int pad = 0; pad < MaxControllers; pad++)
        {
            int joypad = _padDevice[pad];
            uint weak = 0, strong = 0;
            // Without focus, vibration enabled, a seated joypad or a commanded state, the motor is
            // silenced.
            var verdict = devices && ControllerVibration && joypad >= 0
                && HostBridge.TryGetVibration(pad, out weak, out strong)
                ? _rumble[pad].Observe(weak, strong)
                : _rumble[pad].Silence();
            switch (verdict)
            {
                case Engine_Rumble.Verdict.Start:
                    // When the pad's joypad changed, the old joypad is stopped first so it is not
                    // left vibrating.
                    if (_rumbleJoypad[pad] >= 0 && _rumbleJoypad[pad] != joypad)
                        Input.StopJoyVibration(_rumbleJoypad[pad]);
                    _rumbleJoypad[pad] = joypad;
                    // A duration of 0 asks Godot to keep vibrating until stopped.
                    Input.StartJoyVibration(joypad, _rumble[pad].Weak * VibrationStrength,
                        _rumble[pad].Strong * VibrationStrength, 0f);
                    break;
                case Engine_Rumble.Verdict.Stop:
                    if (_rumbleJoypad[pad] >= 0)
                        Input.StopJoyVibration(_rumbleJoypad[pad]);
                    _rumbleJoypad[pad] = -1;
                    break;
            }
        }
        DriveHandheldRumble(devices);
    }

    static void SilenceRumble()
    {
        for (int pad = 0; pad < MaxControllers; pad++)
        {
            // The joypad is stopped only if the rumble was running; the seat is forgotten either
            // way.
            if (_rumble[pad].Silence() == Engine_Rumble.Verdict.Stop && _rumbleJoypad[pad] >= 0)
                Input.StopJoyVibration(_rumbleJoypad[pad]);
            _rumbleJoypad[pad] = -1;
        }
        SilenceHandheldRumble();
    }

    /// <summary>A guest pad's seated joypad, commanded motor bytes and host motor state.</summary>
    public static (int Joypad, uint WeakCommand, uint StrongCommand, bool Running, float Weak, float Strong) RumbleReadout(int pad)
    {
        // An out-of-range pad reads as unseated and idle.
        if (pad < 0 || pad >= MaxControllers) return (-1, 0, 0, false, 0f, 0f);
        if (!HostBridge.TryGetVibration(pad, out uint weak, out uint strong))
        {
            weak = 0;
            strong = 0;
        }
        var rumble = _rumble[pad];
        return (_padDevice[pad], weak, strong, rumble.Running, rumble.Weak, rumble.Strong);
    }

    /// <summary>Physical joypad identifier paired with a guest pad.</summary>
    /// <param name="pad">Guest pad 0-3.</param>
    /// <returns>Connected Godot joypad id, or -1 when unpaired/out of range.</returns>
    public static int JoypadForPad(int pad) =>
        pad >= 0 && pad < MaxControllers ? _padDevice[pad] : -1;
}
