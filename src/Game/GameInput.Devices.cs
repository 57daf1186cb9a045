/*
 * Turns Godot input into the guest's four pad states. Each input event enters through _Input,
 * which offers it to the UI capture first; if the capture does not take it, the event goes on to
 * the UI pointer, mouse look, the wheel, prompt-device detection and physical-button capture. Each
 * frame, the settings are re-read on a two-second clock and the pointer pulses advance. Joypads
 * are then seated in guest pads, and every pad's PadState is built from the debug channel,
 * pointer, key bindings, touch and joypads, filtered by the mods and delivered as a packet. Key
 * bindings parsed from the settings fill _bindings and _contexts, which Down consults. Much of
 * this state is static and shared, so order matters: AdvancePointerButtons runs before Publish0
 * reads _pointerBits, and AssignPads runs before the pads publish.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Ui;

namespace Peldelix.Game;

public partial class GameInput : Node
{
    /// <summary>
    /// Sizes every per-pad array (_padDevice, the rumble arrays) and bounds each pad loop, so all
    /// of them must keep exactly this many entries.
    /// </summary>
    internal const int MaxControllers = 4;

    // Guest pad button mask layout.
    internal const uint DpadUp = 0x0001, DpadDown = 0x0002, DpadLeft = 0x0004, DpadRight = 0x0008,
        Start = 0x0010, Back = 0x0020, LeftThumb = 0x0040, RightThumb = 0x0080,
        LeftShoulder = 0x0100, RightShoulder = 0x0200,
        ButtonA = 0x1000, ButtonB = 0x2000, ButtonX = 0x4000, ButtonY = 0x8000;

    /// <summary>
    /// Observes every event exactly once: controller bookkeeping and the UI capture first,
    /// then the UI pointer, mouse look, the wheel, device detection and physical-button capture.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // A joypad that was never heard connecting refreshes the connected list.
        if (@event is InputEventJoypadButton or InputEventJoypadMotion
            && DevicePolicyOverride == null && _joypadsHooked
            && !IsJoypadConnected(_connectedJoypads, @event.Device))
            RefreshConnectedJoypads();

        // True means the UI capture took the event, and returning here stops it. Without the
        // return, a rebinding press would also move the pointer, switch prompts or be latched by
        // physical capture.
        if (ObserveControllerEvent(@event))
            return;

        // Mouse events end in this branch and never reach CapturePhysicalButton, which would
        // ignore them anyway because it only handles joypad buttons.
        if (@event is InputEventMouse)
        {
            if (!MouseInput) return; // the host's cursor movement stays the host's
            // Over a host UI rectangle the event is kept from the guest's UI pointer. Mouse look,
            // the wheel and device detection still see it.
            if (!OnHostUi(@event)) Engine_UiPointer.Feed(@event);
            // A mouse event emulated from touch (device -1) gives no mouse look here; touch drags
            // reach the camera through PostTouchLook instead.
            if (!IsTouchPointer(@event)) FeedMouseMotion(@event);
            FeedMouseWheel(@event);
            DetectDevice(@event);
            return;
        }

        // Keys, joypads and touch take the same chain. Each callee filters by event type itself;
        // FeedMouseMotion and FeedMouseWheel return at once for anything that is not their mouse
        // event.
        Engine_UiPointer.Feed(@event);
        FeedMouseMotion(@event);
        FeedMouseWheel(@event);
        DetectDevice(@event);
        CapturePhysicalButton(@event);
    }

    /// <summary>
    /// Keyboard/mouse returns the prompts to keycaps, a touch to touch prompts;
    /// a known controller moves them back to controller prompts.
    /// </summary>
    static void DetectDevice(InputEvent @event)
    {
        // Only presses and clear motion switch the prompts. Releases, small mouse drift and light
        // stick movement match no case and leave the mode as it is.
        switch (@event)
        {
            // A press of Key.Back is excluded, so it does not hand the prompts to keycaps.
            case InputEventKey key when key.Pressed && key.Keycode != Key.Back:
                Engine_UiInputMode.KeyboardMouse = true;
                break;
            case InputEventMouseButton button when button.Pressed:
                // On touch the pointer IS the finger, not the keyboard and mouse — a tap must
                // not pull the prompts back to keycaps.
                if (MouseInput && IsTouchPointer(@event)) Engine_UiInputMode.Touch = true;
                else if (MouseInput) Engine_UiInputMode.KeyboardMouse = true;
                break;
            // LengthSquared above 4 means the relative motion is longer than 2 pixels, so a
            // one-pixel nudge, such as (1,1) with a squared length of 2, keeps controller prompts
            // up.
            case InputEventMouseMotion motion when MouseInput && !IsTouchPointer(@event) && motion.Relative.LengthSquared() > 4f:
                Engine_UiInputMode.KeyboardMouse = true;
                break;
            // Only joypads Godot knows (mapped) take the prompts back; an unmapped pad's press
            // does not.
            case InputEventJoypadButton { Pressed: true } button when Input.IsJoyKnown(button.Device):
                Engine_UiInputMode.KeyboardMouse = false;
                break;
            // An axis must pass half deflection, so a resting trigger or a drifting stick below
            // 0.5 does not switch the prompts.
            case InputEventJoypadMotion motion when Input.IsJoyKnown(motion.Device) && Mathf.Abs(motion.AxisValue) > 0.5f:
                Engine_UiInputMode.KeyboardMouse = false;
                break;
        }
    }

    /// <summary>
    /// Used for the right-click B hold, each wheel pulse, the idle gap after it, and the extras
    /// from QueuePointerPress.
    /// </summary>
    const double PointerHold = 0.1; // seconds a direct click or wheel tick reaches the pad
    /// <summary>
    /// Seconds left on the B hold from a right click; AdvancePointerButtons counts it down and B is
    /// set while it is above zero.
    /// </summary>
    static double _pointerB;
    /// <summary>
    /// Buttons queued by QueuePointerPress; they stay held until _pointerExtraFor runs out, then
    /// they clear together.
    /// </summary>
    static uint _pointerExtra;
    /// <summary>
    /// Countdown for _pointerExtra; each QueuePointerPress resets it to the full PointerHold.
    /// </summary>
    static double _pointerExtraFor;

    /// <summary>
    /// These share their bit values with the guest mask layout above (PadA equals ButtonA, PadUp
    /// equals DpadUp), so callers outside can build masks without the internal names.
    /// </summary>
    public const uint // extra inputs a direct window click can address
        PadLeftShoulder = 0x0100, PadRightShoulder = 0x0200,
        PadA = 0x1000, PadB = 0x2000, PadX = 0x4000, PadY = 0x8000,
        PadLeft = 0x04, PadRight = 0x08, PadUp = 0x01, PadDown = 0x02;

    public const uint PadStart = 0x10, PadBack = 0x20, PadLeftThumb = 0x40, PadRightThumb = 0x80;

    /// <summary>A guest-only press from the host window, not a host action.</summary>
    public static void QueuePointerPress(uint buttons)
    {
        // OR-ing adds to the bits already queued, and the timer restarts, so every queued bit
        // releases together PointerHold after the latest call.
        _pointerExtra |= buttons;
        _pointerExtraFor = PointerHold;
    }

    /// <summary>The pad's B button on a right click, and the wheel as D-pad up/down pulses,
    /// one tick at a time.</summary>
    static int _wheelPending; // applied a tick at a time
    /// <summary>
    /// Drawn only when no wheel ticks are pending, so wheel input goes first and queued steps wait
    /// behind it.
    /// </summary>
    static int _stepsPending; // queued up/down steps, applied after the wheel ticks
    /// <summary>
    /// Counts down in AdvancePointerButtons; at zero or below, one transition happens, either
    /// releasing the pulse or starting the next one.
    /// </summary>
    static double _wheelClock; // a wheel tick holds for the same seconds as a click
    /// <summary>
    /// The D-pad bit a pulse is holding (DpadUp or DpadDown), or 0 during the idle gap between
    /// pulses.
    /// </summary>
    static uint _wheelBit;

    /// <summary>Queues up/down pulses behind the current one.</summary>
    public static void QueuePointerSteps(int steps) => _stepsPending += steps;

    /// <summary>Drops any queued up/down pulses.</summary>
    public static void ClearPointerSteps() => _stepsPending = 0;
    /// <summary>
    /// Wheel values are signed, with negative meaning up. Example: 6 pending plus a burst of 5 is
    /// clamped to 8, so a fast scroll cannot pile up an unbounded backlog.
    /// </summary>
    public static void QueuePointerButtons(bool right, int wheel)
    {
        // A second right click during a hold restarts the 0.1 s rather than adding to it.
        if (right) _pointerB = PointerHold;
        // Clamp the outstanding queue, not each event's size.
        _wheelPending = System.Math.Clamp(_wheelPending + wheel, -8, 8);
    }
    /// <summary>
    /// Recomputed in AdvancePointerButtons; Publish0 ORs it into pad 0 only while the devices reach
    /// the guest.
    /// </summary>
    static uint _pointerBits; // what pad 0 will read this frame

    /// <summary>
    /// Runs once per frame, before the pads publish, so _pointerBits is current when Publish0 reads
    /// it.
    /// </summary>
    static void AdvancePointerButtons(double delta)
    {
        // Clamped at zero so a long frame cannot push the hold negative.
        _pointerB = System.Math.Max(0, _pointerB - delta);
        _wheelClock -= delta;
        if (_wheelClock <= 0)
        {
            // One wheel transition at a time, with an idle gap between ticks so that
            // each one is read as its own press.
            if (_wheelBit != 0) { _wheelBit = 0; _wheelClock = PointerHold; }
            else if (_wheelPending != 0)
            {
                // Negative pending is up, matching a wheel-up event.
                _wheelBit = _wheelPending < 0 ? DpadUp : DpadDown;
                // Moves the backlog one step toward zero. Example: with -3 pending, each tick
                // holds DpadUp for 0.1 s and then idles for 0.1 s, so the three ticks take about
                // 0.6 s.
                _wheelPending -= System.Math.Sign(_wheelPending);
                _wheelClock = PointerHold;
            }
            else if (_stepsPending != 0)
            {
                // Same signs as the wheel: a negative step is D-pad up.
                _wheelBit = _stepsPending < 0 ? DpadUp : DpadDown;
                _stepsPending -= System.Math.Sign(_stepsPending);
                _wheelClock = PointerHold;
            }
        }
        _pointerExtraFor = System.Math.Max(0, _pointerExtraFor - delta);
        // Once the countdown reaches zero, every queued extra bit is dropped at once.
        if (_pointerExtraFor <= 0) _pointerExtra = 0;
        // B from a right click, the current wheel or step pulse, and any queued extras, combined
        // into one mask.
        _pointerBits = (_pointerB > 0 ? ButtonB : 0u) | _wheelBit | _pointerExtra;
    }

    /// <summary>Inverts the horizontal camera look; read from the settings file.</summary>
    public static bool InvertCameraX { get; private set; }

    /// <summary>Mouse-look sensitivity, 0.05–10; read from the settings file.</summary>
    public static float MouseSensitivity { get; private set; } = 1f;

    /// <summary>Whether an aim zoom also slows mouse look.</summary>
    public static bool MouseZoomSensitivity { get; private set; }

    /// <summary>
    /// Mouse look gathered while GameWorld.HostAimActive instead of being posted to the guest;
    /// drained by TakeHostAimDelta.
    /// </summary>
    static Vector2 _hostAimDelta;

    /// <summary>The host-aim camera's accumulated mouse look since it was last taken.</summary>
    public static Vector2 TakeHostAimDelta()
    {
        // Read and cleared together, so each motion is handed out to one taker only.
        var delta = _hostAimDelta;
        _hostAimDelta = Vector2.Zero;
        return delta;
    }

    /// <summary>The mouse-look scale at an aim field of view below 55°: the ratio of the
    /// half-angle tangents, clamped to 0.15–1; 1 when disabled or out of range.</summary>
    internal static float ZoomSensitivityScale(float fovDegrees, bool enabled)
    {
        // Disabled, non-finite, non-positive, or 55° and wider all give no scaling.
        if (!enabled || !float.IsFinite(fovDegrees) || fovDegrees <= 0 || fovDegrees >= 55)
            return 1f;
        // Example: at 30°, tan 15° / tan 27.5° ≈ 0.268 / 0.521 ≈ 0.515, so look runs at about half
        // speed. At 5° the ratio is about 0.084, which is clamped up to 0.15.
        return Mathf.Clamp(MathF.Tan(Mathf.DegToRad(fovDegrees) / 2)
            / MathF.Tan(Mathf.DegToRad(55f) / 2), 0.15f, 1f);
    }

    /// <summary>Whether the mouse drives the game at all.</summary>
    public static bool MouseInput { get; private set; }

    /// <summary>Whether gameplay captures the mouse.</summary>
    public static bool MouseLock { get; private set; }

    /// <summary>Whether Godot's gamepad rumble drives the controller at all.</summary>
    public static bool ControllerVibration { get; private set; }

    /// <summary>Make the next pass read the settings file again instead of waiting out the
    /// reading interval.</summary>
    public static void RereadControlSettings() => _settingsClock = 0;

    /// <summary>
    /// Seconds until the next read; zero or less makes the next pass read the file.
    /// </summary>
    static double _settingsClock;
    /// <summary>
    /// The last dictionary applied; compared by reference, not by content.
    /// </summary>
    static System.Collections.Generic.IReadOnlyDictionary<string, string> _lastControlValues;

    // The settings file is read every two seconds; the keys are applied live.
    // The defaults below are the fallbacks for a settings file that holds none of them yet.
    static void ReadControlSettings(double delta)
    {
        _settingsClock -= delta;
        // Between reads, nothing changes; the keys below are applied at most once per two seconds
        // unless RereadControlSettings zeroes the clock.
        if (_settingsClock > 0) return;
        _settingsClock = 2;
        var values = Engine_PeldelixConfig.Read(out var unreadable);
        // If the reader returns the same dictionary instance, nothing is re-applied. A new
        // instance re-applies every key, even when its contents are equal.
        if (ReferenceEquals(values, _lastControlValues)) return;
        // Taken before MouseInput is overwritten, so the switch from on to off can be detected.
        bool wasMouseInput = MouseInput;
        _lastControlValues = values;
        InvertCameraX = Engine_PeldelixConfig.Bool(values, "camera_invert_x", false);
        MouseInput = Engine_PeldelixConfig.Bool(values, "mouse_input", true);
        MouseLock = Engine_PeldelixConfig.Bool(values, "mouse_lock", true);
        // A freshly-off option hands the prompts back from keyboard and mouse.
        if (wasMouseInput && !MouseInput) Engine_UiInputMode.KeyboardMouse = false;
        ControllerVibration = Engine_PeldelixConfig.Bool(values, "controller_vibration", true);
        ReadVibrationStrength(values);
        // ReadKeyBindings also reads the controller settings, meaning the pad remaps and glyph
        // style and pack.
        ReadKeyBindings(values);
        ModInput.ReadBindings(values);
        // Out-of-range values are clamped, for example 0 becomes 0.05 and 50 becomes 10.
        MouseSensitivity = Mathf.Clamp(Engine_PeldelixConfig.Float(values, "mouse_sensitivity", 1f), 0.05f, 10f);
        MouseZoomSensitivity = Engine_PeldelixConfig.Bool(values, "mouse_zoom_sensitivity", true);
    }

    /// <summary>
    /// The Godot joypad id seated in each guest pad, or -1 when that pad is free.
    /// </summary>
    static readonly int[] _padDevice = { -1, -1, -1, -1 };
    /// <summary>
    /// Snapshot of the connected joypads and whether Godot knows each one. It is replaced by a
    /// fresh array rather than edited, so a snapshot already handed out stays coherent.
    /// </summary>
    static (int Id, bool Known)[] _connectedJoypads = System.Array.Empty<(int Id, bool Known)>();
    /// <summary>
    /// Set once the connection handler is attached; _Input also checks it before refreshing on an
    /// unheard joypad.
    /// </summary>
    static bool _joypadsHooked;
    /// <summary>
    /// The focus state last logged, so Publish0 prints only on a transition.
    /// </summary>
    static bool _reportedUnfocused;
    /// <summary>
    /// Bit 1 for LT and bit 2 for RT above 30, as last logged, so trigger logs print only when the
    /// mask changes.
    /// </summary>
    static uint _reportedTriggers;

    static void EnsureJoypadsHooked()
    {
        // Guards against attaching the handler twice, which would refresh and log twice per
        // connection change.
        if (_joypadsHooked) return;
        _joypadsHooked = true;
        Input.JoyConnectionChanged += OnJoyConnectionChanged;
        // The signal only reports changes, so the list is filled once up front.
        RefreshConnectedJoypads();
    }

    static void OnJoyConnectionChanged(long device, bool connected)
    {
        ForgetControllerFamilies(); // a replaced controller is not the one that was classified, even at the same index
        RefreshConnectedJoypads();
        GD.Print($"[input] joypad {device} {(connected ? "connected" : "disconnected")}");
    }

    static void RefreshConnectedJoypads()
    {
        // A Godot array, disposed in the finally block whichever way the method returns.
        var joypads = Input.GetConnectedJoypads();
        try
        {
            if (joypads.Count == 0)
            {
                // An empty list is stored as the shared empty array.
                _connectedJoypads = System.Array.Empty<(int Id, bool Known)>();
                return;
            }

            var probed = new (int Id, bool Known)[joypads.Count];
            for (int i = 0; i < joypads.Count; i++)
            {
                int id = joypads[i];
                probed[i] = (id, Input.IsJoyKnown(id));
            }

            // Logs only when the count changes, so swapping one pad for another at the same count
            // prints nothing.
            if (probed.Length != _connectedJoypads.Length)
                GD.Print($"[input] {probed.Length} joypad(s) connected: " +
                    string.Join(", ", System.Array.ConvertAll(probed,
                        j => $"{j.Id}{(j.Known ? "" : " (unmapped)")}")));
            _connectedJoypads = probed;
        }
        finally
        {
            ((Godot.Collections.Array)joypads).Dispose();
        }
    }

    /// <summary>
    /// One coherent device snapshot for the frame's pad pass; a device policy replaces Godot's.
    /// </summary>
    (int Id, bool Known)[] ConnectedJoypadStates()
    {
        // A device policy replaces Godot entirely: its list is read fresh each call, and the cache
        // and handler are not touched.
        var policy = DevicePolicyOverride;
        if (policy != null)
        {
            var states = new (int Id, bool Known)[policy.Connected.Count];
            for (int i = 0; i < states.Length; i++)
                states[i] = (policy.Connected[i], policy.Known(policy.Connected[i]));
            return states;
        }

        // The first call without a policy attaches the handler and fills the cache.
        EnsureJoypadsHooked();
        return _connectedJoypads;
    }

    /// <summary>
    /// Linear scan over the snapshot; the array is the same shape whether it came from a policy or
    /// from Godot.
    /// </summary>
    static bool IsJoypadConnected((int Id, bool Known)[] connected, int id)
    {
        foreach (var joypad in connected) if (joypad.Id == id) return true;
        return false;
    }

    /// <summary>
    /// Frees the guest pads of disconnected joypads, then seats each known joypad that is not
    /// seated yet and has a button down in the first free guest pad.
    /// </summary>
    void AssignPads(bool devices)
    {
        // One snapshot serves both the freeing pass and the seating pass, so they agree on what is
        // connected.
        var connected = ConnectedJoypadStates();

        for (int pad = 0; pad < MaxControllers; pad++)
        {
            // Freeing runs even without devices, so a joypad unplugged while the window is
            // unfocused still gives up its seat.
            if (_padDevice[pad] >= 0 && !IsJoypadConnected(connected, _padDevice[pad]))
            {
                GD.Print($"[input] joypad {_padDevice[pad]} disconnected — guest pad {pad} is free");
                _padDevice[pad] = -1;
            }
        }

        // Without devices no new joypad is seated, so a press while unfocused claims no pad.
        if (!devices) return;

        foreach (var joypad in connected)
        {
            int device = joypad.Id;
            // Skips unknown joypads, joypads already seated, and joypads with nothing held.
            // PendingPhysicalButtons lets a press latched by the capture count even if it was
            // released before this frame.
            if (!joypad.Known || System.Array.IndexOf(_padDevice, device) >= 0
                || (JoypadButtons(device) | PendingPhysicalButtons(device)) == 0)
                continue;

            // Lowest free index. Example: with _padDevice {5, -1, -1, -1}, joypad 7 pressing a
            // button becomes guest pad 1.
            var pad = System.Array.IndexOf(_padDevice, -1);
            if (pad < 0) return; // all four guest pads are taken
            _padDevice[pad] = device;
            GD.Print($"[input] joypad {device} '{Input.GetJoyName(device)}' is guest pad {pad}");
        }
    }

    /// <summary>Pad 0's state as published this frame, before the mods' filters.</summary>
    public static PadState Pad0 { get; private set; }

    /// <summary>Publishes one guest pad: the debug channel's state, merged with the seated joypad.</summary>
    void PublishPad(int pad, bool devices)
    {
        // Pad 0 also takes keyboard, mouse, touch and unmapped joypads, so it has its own builder.
        if (pad == 0)
        {
            Publish0(devices);
            return;
        }
        // Starts from the debug channel. OtherButtons keeps this non-joypad part, because Merge
        // adds only to Buttons and PhysicalButtons.
        var state = new PadState { Buttons = GameDebugServer.Buttons(pad) };
        state.OtherButtons = state.Buttons;
        // The sticks and triggers start at zero, so the debug values are assigned directly instead
        // of merged.
        if (GameDebugServer.Sticks(pad, out int lx, out int ly, out int rx, out int ry,
            out uint lt, out uint rt))
        {
            state.LeftX = lx;
            state.LeftY = ly;
            state.RightX = rx;
            state.RightY = ry;
            state.LeftTrigger = lt;
            state.RightTrigger = rt;
        }
        int device = _padDevice[pad];
        // The seated joypad counts only while devices reach the guest; otherwise only the debug
        // channel does.
        if (devices && device >= 0)
            state.Merge(device, PhysicalButtons(device));
        // A pad is connected if a joypad is seated or the debug channel reports it.
        bool connected = device >= 0 || GameDebugServer.PadConnected(pad);
        // A nonzero mod player sends the state through the mods' withhold and press filters.
        int modPlayer = Engine_TitleGame.Active.Input.ModPlayer(pad);
        if (modPlayer != 0)
        {
            ModInputSticks.Set(modPlayer, state.LeftX, state.LeftY, Godot.Engine.GetProcessFrames());
            // Buttons are captured before Withhold and again between Withhold and Press, and
            // KeepSplit receives both snapshots.
            uint physical = state.Buttons;
            ModInput.Withhold(modPlayer, ref state.Buttons,
                ref state.LeftTrigger, ref state.RightTrigger);
            uint afterHeld = state.Buttons;
            ModInput.Press(modPlayer, ref state.Buttons,
                ref state.LeftTrigger, ref state.RightTrigger);
            ModInput.KeepSplit(ref state, physical, afterHeld);
        }
        // For pads 1 to 3 the same state is passed as both the raw and the filtered argument,
        // whereas Publish0 passes its pre-mod copy as raw.
        Deliver(pad, connected, state,
            Engine_TitleGame.Active.Input.PublishPad(pad, connected, state, state));
    }

    void Deliver(int pad, bool connected, PadState state, GameTitleInput.Published published)
    {
        // Only pad 0 is given the physical publication and recorded for diagnosis; the other pads
        // publish the packet unchanged.
        var packet = published.Packet;
        if (pad == 0)
        {
            packet = WithPhysicalPublication(packet, published);
            RecordPad0Packets(pad, connected, state, packet);
        }
        // A null ControllerStateSink makes the transport fall back to PublishNativePacket.
        GameControllerTransport.Publish(packet, ControllerStateSink, PublishNativePacket);
    }

    static void PublishNativePacket(GameControllerPacket packet) =>
        HostBridge.SetControllerState(packet.Pad, packet.Connected, packet.Buttons,
            packet.LeftTrigger, packet.RightTrigger, packet.LeftX, packet.LeftY,
            packet.RightX, packet.RightY);

    /// <summary>
    /// Whether the devices reach the guest: enabled, and the window has focus (or the device
    /// policy says it has).
    /// </summary>
    bool HasInputFocus()
    {
        // Outside the scene tree there is no window, which counts as focused below.
        var window = IsInsideTree() ? GetWindow() : null;
        var policy = DevicePolicyOverride;
        // The policy's WindowFocused, when set, overrides the real window's focus.
        return GameControllerTransport.DevicesHaveFocus(DevicesEnabled,
            policy?.WindowFocused ?? (window == null || window.HasFocus()));
    }

    /// <summary>Publishes pad 0: pointer, keyboard and mouse, touch, pad-0 and unmapped joypads,
    /// and the debug channel, merged.</summary>
    void Publish0(bool devices)
    {
        // Equality means the state changed since the last log, for example when the window was
        // unfocused (flag true) and devices are now true, so the log prints once per transition.
        if (devices == _reportedUnfocused)
        {
            _reportedUnfocused = !devices;
            GD.Print(devices
                ? "[input] the game window has focus — the devices reach the guest again"
                : "[input] the game window lost focus — the devices are muted; only the debug channel and the auto driver reach the guest");
        }
        // Pointer pulses need devices; the debug channel reaches pad 0 either way.
        var state = new PadState { Buttons = (devices ? _pointerBits : 0u) | GameDebugServer.Buttons(0) };
        // OtherButtons holds pointer and debug bits, taken before keyboard, touch and joypads add
        // theirs.
        state.OtherButtons = state.Buttons;
        if (devices)
        {
            KeyboardMouseState(ref state);
            TouchState(ref state);
        }
        if (devices)
            foreach (var joypad in ConnectedJoypadStates())
            {
                int device = joypad.Id;
                // Pad 0 merges its seated joypad plus every unknown joypad. AssignPads never seats
                // an unmapped controller, so this is the only place it reaches the guest.
                if (device == _padDevice[0] || !joypad.Known)
                    state.Merge(device, PhysicalButtons(device));
            }
        if (GameDebugServer.Sticks(0, out int debugLx, out int debugLy, out int debugRx, out int debugRy,
            out uint debugLt, out uint debugRt))
        {
            // The larger magnitude wins. Example: keyboard LeftX 32767 against debug -1000 keeps
            // 32767. Triggers take the maximum instead.
            state.LeftX = Dominant(state.LeftX, debugLx);
            state.LeftY = Dominant(state.LeftY, debugLy);
            state.RightX = Dominant(state.RightX, debugRx);
            state.RightY = Dominant(state.RightY, debugRy);
            state.LeftTrigger = System.Math.Max(state.LeftTrigger, debugLt);
            state.RightTrigger = System.Math.Max(state.RightTrigger, debugRt);
        }
        // A replay frame ORs in its buttons but overwrites every stick and trigger, so live
        // analogue input is replaced while it plays.
        if (GameDebugServer.ReplayFrame(out var replayFrame))
        {
            state.Buttons |= replayFrame.Buttons;
            state.OtherButtons |= replayFrame.Buttons;
            state.LeftTrigger = replayFrame.Lt;
            state.RightTrigger = replayFrame.Rt;
            state.LeftX = replayFrame.Lx;
            state.LeftY = replayFrame.Ly;
            state.RightX = replayFrame.Rx;
            state.RightY = replayFrame.Ry;
        }

        // A struct copy of the state before the mods filter it; Pad0 and the title's raw argument
        // both see this version.
        var rawState = state;
        Pad0 = rawState;

        // The recording sees the pre-mod state, replay included.
        GameDebugServer.RecordInputFrame(state.Buttons, state.LeftTrigger, state.RightTrigger, state.LeftX, state.LeftY, state.RightX, state.RightY);

        AHeld = (state.Buttons & ButtonA) != 0;
        YHeld = (state.Buttons & ButtonY) != 0;
        // Dividing by 32767 maps the stick range back to -1..1 per axis.
        LeftStick = new Vector2(state.LeftX / 32767f, state.LeftY / 32767f);

        // A trigger counts as held above 30 of 255, for logging only.
        uint triggerMask = (state.LeftTrigger > 30 ? 1u : 0u) | (state.RightTrigger > 30 ? 2u : 0u);
        if (triggerMask != _reportedTriggers)
        {
            _reportedTriggers = triggerMask;
            GD.Print($"[input] triggers LT={state.LeftTrigger} RT={state.RightTrigger}");
        }

        int modPlayer = Engine_TitleGame.Active.Input.ModPlayer(0);
        if (modPlayer != 0)
        {
            ModInputSticks.Set(modPlayer, state.LeftX, state.LeftY, Godot.Engine.GetProcessFrames());
            uint physical = state.Buttons;
            ModInput.Withhold(modPlayer, ref state.Buttons,
                ref state.LeftTrigger, ref state.RightTrigger);
            uint afterHeld = state.Buttons;
            ModInput.Press(modPlayer, ref state.Buttons,
                ref state.LeftTrigger, ref state.RightTrigger);
            ModInput.KeepSplit(ref state, physical, afterHeld);
        }
        // Pad 0 is always reported as connected.
        Deliver(0, true, state, Engine_TitleGame.Active.Input.PublishPad(0, true, rawState, state));
    }

    /// <summary>
    /// Pad 0's left stick as published this frame, -1..1 per axis.
    /// </summary>
    public static Vector2 LeftStick { get; private set; }

    /// <summary>Keyboard/mouse analogue for the right stick's Y.</summary>
    public static float RightStickY { get; set; }

    /// <summary>Keyboard/mouse analogue for the right stick's X.</summary>
    public static float RightStickX { get; set; }

    /// <summary>
    /// On equal magnitudes the first argument is kept.
    /// </summary>
    static int Dominant(int a, int b) => System.Math.Abs(b) > System.Math.Abs(a) ? b : a;

    /// <summary>
    /// The 0..1 axis is scaled to a byte. Example: 0.5 gives 127.5, which rounds to 128; values
    /// outside the range are clamped to 0 or 255.
    /// </summary>
    static uint Trigger(int pad, JoyAxis axis) =>
        (uint)Mathf.Clamp(Mathf.RoundToInt(Input.GetJoyAxis(pad, axis) * 255), 0, 255);

    /// <summary>
    /// Polls each Godot button and ORs in its guest bit; the mapping matches JoyButtonBit.
    /// </summary>
    static uint JoypadButtons(int pad) =>
        0u
        | Bit(pad, JoyButton.DpadUp, DpadUp)
        | Bit(pad, JoyButton.DpadDown, DpadDown)
        | Bit(pad, JoyButton.DpadLeft, DpadLeft)
        | Bit(pad, JoyButton.DpadRight, DpadRight)
        | Bit(pad, JoyButton.Start, Start)
        | Bit(pad, JoyButton.Back, Back)
        | Bit(pad, JoyButton.LeftStick, LeftThumb)
        | Bit(pad, JoyButton.RightStick, RightThumb)
        | Bit(pad, JoyButton.LeftShoulder, LeftShoulder)
        | Bit(pad, JoyButton.RightShoulder, RightShoulder)
        | Bit(pad, JoyButton.A, ButtonA)
        | Bit(pad, JoyButton.B, ButtonB)
        | Bit(pad, JoyButton.X, ButtonX)
        | Bit(pad, JoyButton.Y, ButtonY);

    static uint Bit(int pad, JoyButton button, uint mask) =>
        Input.IsJoyButtonPressed(pad, button) ? mask : 0u;

    /// <summary>
    /// The clamp keeps the range symmetric, so -1.0 gives -32767 and never -32768.
    /// </summary>
    static int Axis(int pad, JoyAxis axis) =>
        Mathf.Clamp(Mathf.RoundToInt(Input.GetJoyAxis(pad, axis) * 32767), -32767, 32767);

    // ── the in-game keyboard rebinds ──────────────────────────────────────

    public static readonly KeyAction[] DefaultKeyActions =
    [
        new KeyAction("move_forward", "W", "Move forward (left stick up).") { Press = KeyPress.MoveForward },
        new KeyAction("move_back", "S", "Move back (left stick down).") { Press = KeyPress.MoveBack },
        new KeyAction("move_left", "A", "Move left (left stick left).") { Press = KeyPress.MoveLeft },
        new KeyAction("move_right", "D", "Move right (left stick right).") { Press = KeyPress.MoveRight },
        new KeyAction("sprint", "Shift", "Hold to sprint (A held).") { Press = KeyPress.A, When = KeyContext.Play },
        new KeyAction("walk", "Alt", "Hold to walk: the stick at half deflection.") { Press = KeyPress.Walk },
        new KeyAction("attack", "MouseLeft",
            "Attack with the mode 1/2/3 picked: melee, magic or ranged. Hold to block, charge or aim.")
            { Press = KeyPress.Attack, When = KeyContext.PlayNoChoice },
        new KeyAction("melee_mode", "1", "Put the attack button on melee.")
            { Press = KeyPress.MeleeMode, When = KeyContext.PlayNoChoice },
        new KeyAction("magic_mode", "2", "Put the attack button on magic.")
            { Press = KeyPress.MagicMode, When = KeyContext.PlayNoChoice },
        new KeyAction("ranged_mode", "3", "Put the attack button on the ranged weapon.")
            { Press = KeyPress.RangedMode, When = KeyContext.PlayNoChoice },
        new KeyAction("melee", "F", "Melee directly, whatever the mode (X).") { Press = KeyPress.X },
        new KeyAction("ranged", "R", "Ranged directly, whatever the mode (Y).") { Press = KeyPress.Y },
        new KeyAction("magic", "C", "Magic directly, whatever the mode (B).") { Press = KeyPress.B, When = KeyContext.Play },
        new KeyAction("target_lock", "MouseRight,T", "Hold to lock on to a target (left trigger).")
            { Press = KeyPress.LeftTrigger },
        new KeyAction("spells_menu", "", "Hold for the spell selection (right trigger).")
            { Press = KeyPress.RightTrigger },
        new KeyAction("interact", "E", "Interact, talk, pick up; accept in a menu (A).") { Press = KeyPress.A },
        new KeyAction("expression_wheel", "", "Hold for the expression wheel (Back).") { Press = KeyPress.Back },
        new KeyAction("first_person", "Ctrl", "Hold for the first-person view (left bumper).")
            { Press = KeyPress.LeftShoulder, When = KeyContext.Play },
        new KeyAction("camera_mode", "V", "Toggle the camera mode (right stick click).")
            { Press = KeyPress.RightThumb, When = KeyContext.Play },
        new KeyAction("photo_mode", "F11", "Open or close Photo Mode (L3 + R3 on controller).")
            { Press = KeyPress.PhotoMode },
        new KeyAction("pause", "Escape", "Pause (Start). Escape is back in menus.") { Press = KeyPress.Pause },
        new KeyAction("back", "Escape", "Back out of a menu (B).") { Press = KeyPress.BackOut },
        new KeyAction("item_up", "F1", "D-pad up: its item slot.") { Press = KeyPress.DpadUp, When = KeyContext.Play },
        new KeyAction("item_down", "F3", "D-pad down: its item slot.") { Press = KeyPress.DpadDown, When = KeyContext.Play },
        new KeyAction("item_left", "F2", "D-pad left: its item slot.") { Press = KeyPress.DpadLeft, When = KeyContext.Play },
        new KeyAction("item_right", "F4", "D-pad right: its item slot.") { Press = KeyPress.DpadRight, When = KeyContext.Play },
        new KeyAction("menu_up", "Up", "Menu up (D-pad up).") { Press = KeyPress.DpadUp, When = KeyContext.Menu },
        new KeyAction("menu_down", "Down", "Menu down (D-pad down).") { Press = KeyPress.DpadDown, When = KeyContext.Menu },
        new KeyAction("menu_left", "Left", "Menu left (D-pad left).") { Press = KeyPress.DpadLeft, When = KeyContext.Menu },
        new KeyAction("menu_right", "Right", "Menu right (D-pad right).") { Press = KeyPress.DpadRight, When = KeyContext.Menu },
        new KeyAction("tab_prev", "Minus,PageUp", "Previous tab in a menu (left bumper).")
            { Press = KeyPress.LeftShoulder, When = KeyContext.Menu },
        new KeyAction("tab_next", "Equal,PageDown", "Next tab in a menu (right bumper).")
            { Press = KeyPress.RightShoulder },
    ];

    /// <summary>The running title's key actions.</summary>
    public static KeyAction[] KeyActions => Engine_TitleGame.Active.Input.KeyActions;

    /// <summary>
    /// The last mode key held; it persists after the key is released.
    /// </summary>
    static AttackMode _attackMode;
    /// <summary>
    /// The mode last posted to the guest. It is reset to 0 while the guest is down, so the mode is
    /// posted again once the guest is up.
    /// </summary>
    static int _attackModeStated;
    /// <summary>
    /// Action name to its parsed inputs, rebuilt from the settings by ReadKeyBindings.
    /// </summary>
    static readonly Dictionary<string, List<BoundInput>> _bindings = new();
    /// <summary>
    /// Action name to its context, filled alongside _bindings.
    /// </summary>
    static readonly Dictionary<string, KeyContext> _contexts = new();
    /// <summary>
    /// Sized Xbutton2 + 1 so it can be indexed directly by a MouseButton value.
    /// </summary>
    static readonly Engine_PlayButtons PlayButtons = new((int)MouseButton.Xbutton2 + 1);
    /// <summary>
    /// The five mouse buttons polled each frame; wheel buttons are not bindable.
    /// </summary>
    static readonly MouseButton[] BindableButtons =
    {
        MouseButton.Left, MouseButton.Right, MouseButton.Middle, MouseButton.Xbutton1, MouseButton.Xbutton2,
    };
    static readonly Engine_PauseBackKeys PauseBackKeys = new();
    /// <summary>
    /// Refreshed at the start of KeyboardMouseState; Down ignores these keys but not mouse
    /// bindings.
    /// </summary>
    static IReadOnlySet<Key> _withheldKeys = new HashSet<Key>();
    /// <summary>
    /// Host actions currently held, so each press posts its front-end action once and not on every
    /// frame.
    /// </summary>
    static readonly HashSet<string> _hostActionsHeld = new();
    /// <summary>
    /// Gathers mouse motion while the map has the mouse; cleared otherwise.
    /// </summary>
    static readonly MapMouseStick MapMouse = new();

    /// <summary>The keyboard attack mode (1 melee, 2 ranged, 3 magic) of the player on pad 0;
    /// 0 for anyone else.</summary>
    public static int AttackModeOf(int player)
    {
        // Only players 1 and 2 count, and only when that player is on pad 0.
        if ((player != 1 && player != 2) || player != Engine_TitleGame.Active.Input.ModPlayer(0))
            return 0;
        // Melee gives 1, Ranged 2 and Magic 3, following the enum values plus one.
        return (int)_attackMode + 1;
    }

    /// <summary>Tells the guest's mods the keyboard attack mode whenever it changes.</summary>
    static void StateAttackMode()
    {
        // The guest is down, so the mode is reset to post again once it is up.
        if (!HostBridge.IsGuestUp)
        {
            _attackModeStated = 0;
            return;
        }
        int player = Engine_TitleGame.Active.Input.ModPlayer(0);
        int mode = AttackModeOf(player);
        // Posts only on a change and only for a real mod player, so the command is not repeated
        // every frame.
        if (player != 0 && mode != _attackModeStated)
        {
            _attackModeStated = mode;
            HostBridge.PostModCommand($"attack_mode {player} {mode}");
        }
    }

    /// <summary>Whether the game world takes input this frame.</summary>
    public static bool Playing { get; private set; }

    /// <summary>
    /// Captures the mouse for gameplay, tracks the mouse buttons, updates prompt glyphs and
    /// the keyboard attack mode.
    /// </summary>
    void UpdateKeyboardMouse(bool devices)
    {
        Playing = Engine_TitleGame.Active.Input.WorldHasInput;
        bool devMenuOpen = GameDevMenu.WindowOpen;
        // Captured only when the mouse drives the game with lock on, devices reach the guest,
        // gameplay or the map wants the mouse, and no overlay, dev menu or touch mode is active.
        var wanted = (MouseInput && MouseLock) && devices && (Playing || MapHasMouse) && !InOverlay && !devMenuOpen && !GameDevMenu.KeyboardCaptured && !Engine_UiInputMode.Touch;
        // Written only when the mode differs, so the same mode is not set every frame.
        if (Input.MouseMode != (wanted ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible))
            Input.MouseMode = wanted ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;

        if (devices)
        {
            // Passed to PlayButtons.Update as false while the UI pointer is free on screen.
            bool realButtonsReady = !Engine_UiPointer.Free;
            foreach (var button in BindableButtons)
                PlayButtons.Update((int)button, Input.IsMouseButtonPressed(button), realButtonsReady);
        }
        else
        {
            // Losing focus releases every mouse button, so none stays held into the guest.
            PlayButtons.ReleaseAll();
        }

        HostBridge.SetMouseLookDevice(Engine_UiInputMode.Keycaps && MouseInput);

        // Prompt glyphs follow the same convention as the input that is actually in use.
        if (Engine_UiKeyGlyphs.LabelFor == null) Engine_UiKeyGlyphs.LabelFor = KeyLabel;
        // The prompt device is chosen before the glyphs update, so the glyphs follow the current
        // player and controller.
        using (Engine_FramePhases.Measure("input.glyphs")) { UpdateGlyphDevice(); Engine_UiKeyGlyphs.Update(); }
        foreach (var key in KeyActions)
        {
            if (key.Press is not (KeyPress.MeleeMode or KeyPress.RangedMode or KeyPress.MagicMode)) continue;
            // The first held mode key in KeyActions order wins; the chosen mode stays after the
            // key is released.
            if (!Down(key.Name)) continue;
            _attackMode = key.Press == KeyPress.RangedMode ? AttackMode.Ranged
                : key.Press == KeyPress.MagicMode ? AttackMode.Magic
                : AttackMode.Melee;
            break;
        }
        StateAttackMode();
    }

    /// <summary>
    /// The keycap label for a pad prompt: photo mode's, the interaction's, the title's, or
    /// the key bound to the action the button stands for.
    /// </summary>
    public static string KeyLabel(string button)
    {
        // Photo mode first, then an interaction that owns the devices, then the title, then the
        // default table below.
        if (GamePhotoMode.Active) return GamePhotoMode.KeyLabel(button);
        if (Engine_TitleGame.Active.InteractionOwnsDevices)
            return Engine_TitleGame.Active.KeyLabel(button);
        // The title's own label wins; null falls through to the built-in names for the pad
        // buttons.
        var game = Engine_TitleGame.Active.Input.KeyLabel(button, Shown, Playing);
        return game ?? button switch
        {
            "A" => Shown("interact"),
            "B" => Shown(Playing ? "magic" : "back"),
            "X" => Shown("melee"),
            "Y" => Shown("ranged"),
            "LB" => Shown(Playing ? "first_person" : "tab_prev"),
            "RB" => Shown("tab_next"),
            "LT" => Shown("target_lock"),
            "RT" => Shown("spells_menu"),
            "Start" => Shown("pause"),
            "Back" => Shown("expression_wheel"),
            "DPad" => Playing ? "F1-F4" : "Arrows",
            "LS" => Playing ? "WASD" : "",
            "RS" => Playing ? "Mouse" : "Wheel",
            _ => null,
        };
    }

    /// <summary>
    /// OS.GetKeycodeString results cached per key, so prompt labels do not ask the OS every frame.
    /// </summary>
    static Dictionary<Key, string> KeycodeStrings { get; } = new();

    static string GetCachedKeycodeString(Key key)
    {
        if (!KeycodeStrings.TryGetValue(key, out string value))
        {
            value = OS.GetKeycodeString(key);
            KeycodeStrings[key] = value;
        }
        return value;
    }

    /// <summary>The label of an action's first binding — outside gameplay its first key
    /// binding, when it has one.</summary>
    static string Shown(string action)
    {
        // An unknown or unbound action shows "-".
        if (!_bindings.TryGetValue(action, out var keys) || keys.Count == 0) return "-";
        var bound = keys[0];
        // Outside gameplay the first key binding is preferred. Example: target_lock "MouseRight,T"
        // shows "RMB" in play and "T" in menus.
        if (!Playing)
            foreach (var input in keys)
                if (input.Mouse == MouseButton.None) { bound = input; break; }
        return bound.Mouse switch
        {
            MouseButton.Left => "LMB",
            MouseButton.Right => "RMB",
            MouseButton.Middle => "MMB",
            MouseButton.Xbutton1 => "M4",
            MouseButton.Xbutton2 => "M5",
            _ => bound.Key switch
            {
                Key.Escape => "Esc", Key.Backspace => "Bksp", Key.Pageup => "PgUp", Key.Pagedown => "PgDn",
                Key.Bracketleft => "[", Key.Bracketright => "]", Key.Enter => "Enter",
                _ => GetCachedKeycodeString(bound.Key),
            },
        };
    }

    /// <summary>Mouse motion as guest mouse look — or as the map's stick while a map is up,
    /// or as host aim while the host aims.</summary>
    static void FeedMouseMotion(InputEvent @event)
    {
        // With mouse input off, motion moves neither the camera nor the map stick.
        if (!MouseInput) return;
        // Without a captured cursor, motion counts only when MouseLock is off and either gameplay
        // or the map wants it.
        if (@event is not InputEventMouseMotion motion
            || (Input.MouseMode != Input.MouseModeEnum.Captured && (MouseLock || !Playing && !MapHasMouse))) return;
        // On the map, motion becomes the stick position and is not posted as look.
        if (MapHasMouse) { MapMouse.Add(Time.GetTicksUsec(), motion.Relative); return; }
        var delta = Engine_MouseLook.Degrees(motion.Relative, MouseSensitivity, InvertCameraX);
        // While aiming, look slows by the field-of-view ratio from ZoomSensitivityScale.
        if (GameWorld.ActiveAimFov > 0) delta *= ZoomSensitivityScale(GameWorld.ActiveAimFov, MouseZoomSensitivity);
        if (delta != Vector2.Zero)
        {
            // Host aim takes the delta for itself; nothing reaches the guest.
            if (GameWorld.HostAimActive) { _hostAimDelta += delta; return; }
            HostBridge.PostMouseLook(delta.X, delta.Y);
        }
    }

    /// <summary>A wheel tick while the mouse is captured: -1 up, 1 down.</summary>
    static void FeedMouseWheel(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
            return;
        // An uncaptured cursor's wheel is not sent as guest wheel input; the UI pointer handles it
        // instead.
        if (Input.MouseMode != Input.MouseModeEnum.Captured) return;
        HostBridge.PostMouseWheel(wheel.ButtonIndex switch
        {
            MouseButton.WheelUp => -1,
            MouseButton.WheelDown => 1,
            _ => 0,
        });
    }

    /// <summary>
    /// Each action reads "key_" plus its name, with its defaults as the fallback; Bound turns an
    /// empty, default or superseded value back into the defaults.
    /// </summary>
    static void ReadKeyBindings(System.Collections.Generic.IReadOnlyDictionary<string, string> values)
    {
        foreach (var key in KeyActions)
        {
            string bound = key.Bound(Engine_PeldelixConfig.String(values,
                "key_" + key.Name, key.Defaults));
            var binding = new List<BoundInput>();
            // Comma-separated; a name that does not parse is dropped. Example: "MouseRight,T"
            // gives two bindings.
            foreach (var name in bound.Split(','))
                if (ParseInput(name.Trim()) is { } input) binding.Add(input);
            // The whole list is replaced, so a removed binding does not linger.
            _bindings[key.Name] = binding;
            _contexts[key.Name] = key.When;
        }

        // The controller settings are read in the same pass, so remaps and glyph settings change
        // together with the keys.
        ReadControllerSettings(values);
    }

    /// <summary>A binding's name: a Godot key name, or mouse1–mouse5 / mouseleft, mouseright,
    /// mousemiddle.</summary>
    static BoundInput? ParseInput(string name) => name.ToLowerInvariant() switch
    {
        "" => null,
        "mouseleft" or "mouse1" => new BoundInput(Key.None, MouseButton.Left),
        "mouse2" or "mouseright" => new BoundInput(Key.None, MouseButton.Right),
        "mouse3" or "mousemiddle" => new BoundInput(Key.None, MouseButton.Middle),
        "mouse4" => new BoundInput(Key.None, MouseButton.Xbutton1),
        "mouse5" => new BoundInput(Key.None, MouseButton.Xbutton2),
        _ when OS.FindKeycodeFromString(name) is var key and not Key.None => new BoundInput(key, MouseButton.None),
        _ => null,
    };

    /// <summary>Whether any binding of an action is held, in the action's context; keys the
    /// mods withhold do not count.</summary>
    static bool Down(string action)
    {
        // False when there is no binding, or when a known context does not hold this frame.
        if (!_bindings.TryGetValue(action, out var keys)
            || _contexts.TryGetValue(action, out var context) && !InContext(context))
            return false;
        foreach (var input in keys)
        {
            // A key the mods withhold is skipped; mouse bindings are never withheld.
            if (input.Key != Key.None && _withheldKeys.Contains(input.Key)) continue;
            // A key counts when pressed by keycode or by physical position; a mouse binding also
            // needs MouseInput.
            if (input.Key != Key.None
                ? Input.IsKeyPressed(input.Key) || Input.IsPhysicalKeyPressed(input.Key)
                : MouseInput && PlayButtons.Held((int)input.Mouse)) return true;
        }
        return false;
    }

    /// <summary>Whether the photo-mode key is held.</summary>
    public static bool PhotoModeKeyHeld => Down("photo_mode");

    /// <summary>The key actions held right now, with the state that decides them.</summary>
    public static object DescribeKeys()
    {
        // Checks every action through Down, so context and withholding apply exactly as in play.
        var keysDown = new List<string>();
        foreach (var key in KeyActions)
            if (Down(key.Name)) keysDown.Add(key.Name);
        var game = Engine_TitleGame.Active.Input;
        return new
        {
            playing = Playing,
            native_focus = HostBridge.IsInGame,
            session_input = game.WorldHasInput,
            choices_up = game.ChoicesUp,
            title_screen_up = game.TitleScreenUp,
            world_map_up = game.MapUp,
            keyboard_mouse_input = Engine_UiInputMode.KeyboardMouse,
            mouse_free_on_screen = Engine_UiPointer.Free,
            visible_mouse_mode = Input.MouseMode.ToString(),
            captured_bindings = KeyActions.Length,
            keys_down = keysDown,
            fault = game.Describe(),
        };
    }

    /// <summary>
    /// Whether a binding's context holds: gameplay, menus, the map, choices or the title screen.
    /// </summary>
    static bool InContext(KeyContext when) => when switch
    {
        KeyContext.Play => Playing,
        KeyContext.Menu => !Playing && !Engine_TitleGame.Active.Input.MapUp,
        KeyContext.Map => !Playing && Engine_TitleGame.Active.Input.MapUp,
        KeyContext.Choice => Engine_TitleGame.Active.Input.ChoicesUp,
        KeyContext.PlayNoChoice => Playing && !Engine_TitleGame.Active.Input.ChoicesUp,
        KeyContext.TitleScreen => Engine_TitleGame.Active.Input.TitleScreenUp,
        _ => true,
    };

    /// <summary>
    /// True while the title reports a pointer overlay; mouse capture is released while it is up.
    /// </summary>
    public static bool InOverlay => Engine_TitleGame.Active.Input.PointerOverlay;

    /// <summary>
    /// Buttons without a mapping give 0; triggers, movement and pause are handled in
    /// KeyboardMouseState.
    /// </summary>
    static uint ButtonOf(KeyPress press) => press switch
    {
        KeyPress.A => ButtonA,
        KeyPress.B => ButtonB,
        KeyPress.X => ButtonX,
        KeyPress.Y => ButtonY,
        KeyPress.LeftShoulder => LeftShoulder,
        KeyPress.RightShoulder => RightShoulder,
        KeyPress.Back => Back,
        KeyPress.RightThumb => RightThumb,
        KeyPress.DpadUp => DpadUp,
        KeyPress.DpadDown => DpadDown,
        KeyPress.DpadLeft => DpadLeft,
        KeyPress.DpadRight => DpadRight,
        KeyPress.Start => Start,
        _ => 0,
    };

    /// <summary>The keyboard's and mouse buttons' contribution to pad 0, and the host actions
    /// they trigger.</summary>
    static void KeyboardMouseState(ref PadState state)
    {
        // While a capture, text entry or dev-menu keyboard is active, the keyboard adds nothing,
        // and _withheldKeys keeps its previous set.
        if (GameDevMenu.KeyboardCaptured || Engine_UiInputCapture.Blocking || Engine_UiTextEntry.AnyOpen)
            return;
        // Fetched before any Down call this pass, so withholding is current.
        _withheldKeys = ModInput.WithheldKeys();
        uint buttons = 0;
        bool pause = false, backOut = false, walk = false;
        var move = Vector2.Zero;
        float rightStickX = 0f;
        foreach (var key in KeyActions)
        {
            if (key.Press == KeyPress.HostAction)
            {
                bool held = Down(key.Name);
                // Add returns false while the action is already held, so the front-end action
                // posts once per press.
                if (held && _hostActionsHeld.Add(key.Name) && !string.IsNullOrEmpty(key.HostAction))
                    HostBridge.PostFrontEndAction(key.HostAction);
                else if (!held)
                    _hostActionsHeld.Remove(key.Name);
                continue;
            }
            // Mode keys are read in UpdateKeyboardMouse and photo mode through PhotoModeKeyHeld,
            // so they add nothing to the pad here.
            if (key.Press is KeyPress.None or KeyPress.MeleeMode or KeyPress.RangedMode
                or KeyPress.MagicMode or KeyPress.PhotoMode) continue;
            if (!Down(key.Name)) continue;
            switch (key.Press)
            {
                case KeyPress.Attack:
                    // Attack becomes the face button of the current mode: Y for ranged, B for
                    // magic, otherwise X.
                    buttons |= _attackMode switch
                    {
                        AttackMode.Ranged => ButtonY,
                        AttackMode.Magic => ButtonB,
                        _ => ButtonX,
                    };
                    break;
                // A held trigger key gives a full 255.
                case KeyPress.LeftTrigger: state.LeftTrigger = 255; break;
                case KeyPress.RightTrigger: state.RightTrigger = 255; break;
                case KeyPress.Pause: pause = true; break;
                case KeyPress.BackOut: backOut = true; break;
                case KeyPress.Walk: walk = true; break;
                // Forward is positive Y, matching the stick's up-positive Y after Merge's
                // negation.
                case KeyPress.MoveForward: move.Y++; break;
                case KeyPress.MoveBack: move.Y--; break;
                case KeyPress.MoveRight: move.X++; break;
                case KeyPress.MoveLeft: move.X--; break;
                case KeyPress.RightStickLeft: rightStickX--; break;
                case KeyPress.RightStickRight: rightStickX++; break;
                default: buttons |= ButtonOf(key.Press); break;
            }
        }
        // Pause and back intents become Start and B according to whether gameplay is running.
        var (startPressed, bPressed) = PauseBackKeys.Map(Playing, pause, backOut);
        if (startPressed) buttons |= Start;
        if (bPressed) buttons |= ButtonB;
        state.Buttons |= buttons;
        if (move != Vector2.Zero)
        {
            // Example: W+D gives (1,1), normalised to about (0.707, 0.707), or 23170 per axis;
            // with walk held, 11585.
            move = move.Normalized() * (walk ? 0.5f : 1f);
            state.LeftX = Dominant(state.LeftX, Mathf.RoundToInt(move.X * 32767f));
            state.LeftY = Dominant(state.LeftY, Mathf.RoundToInt(move.Y * 32767f));
        }
        if (rightStickX != 0f)
            state.RightX = Dominant(state.RightX, Mathf.RoundToInt(Mathf.Clamp(rightStickX, -1f, 1f) * 32767f));
        if (MapHasMouse)
        {
            // The map stick from the last 33 ms of motion, merged with the keys by magnitude.
            var stick = MapMouse.Stick(Time.GetTicksUsec());
            state.LeftX = Dominant(state.LeftX, Mathf.RoundToInt(stick.X * 32767f));
            state.LeftY = Dominant(state.LeftY, Mathf.RoundToInt(stick.Y * 32767f));
            // Returning skips the Clear, so motion keeps building up while the map is open.
            return;
        }
        // Outside the map, old motion is dropped so the stick does not jump when the map opens.
        MapMouse.Clear();
    }

    /// <summary>The mouse drives the map's stick while the map is up outside gameplay.</summary>
    static bool MapHasMouse => !Playing && Engine_TitleGame.Active.Input.MapUp;

    /// <summary>Touch controls' hold on pad 0.</summary>
    public readonly record struct TouchHold(uint Buttons, uint LeftTrigger, uint RightTrigger, int LeftX, int LeftY);

    /// <summary>One guest pad's state as it is built up for the frame.</summary>
    public struct PadState
    {
        /// <summary>
        /// The final mask the guest receives.
        /// </summary>
        public uint Buttons;
        /// <summary>
        /// Buttons from joypads and touch only.
        /// </summary>
        public uint PhysicalButtons;
        /// <summary>
        /// Pointer and debug bits taken before the physical sources are merged in.
        /// </summary>
        public uint OtherButtons;
        public uint LeftTrigger;
        public uint RightTrigger;
        public int LeftX;
        public int LeftY;
        public int RightX;
        public int RightY;

        /// <summary>Merges a joypad's remapped buttons, triggers (max) and sticks (dominant, Y up).</summary>
        public void Merge(int joypad, uint buttons)
        {
            // Triggers are read before the remap because RemapPad can move buttons and triggers
            // together.
            uint left = Trigger(joypad, JoyAxis.TriggerLeft);
            uint right = Trigger(joypad, JoyAxis.TriggerRight);
            // Under a blocking UI capture RemapPad zeroes everything, so the joypad adds nothing.
            RemapPad(joypad, ref buttons, ref left, ref right);
            Buttons |= buttons;
            PhysicalButtons |= buttons;
            LeftTrigger = System.Math.Max(LeftTrigger, left);
            RightTrigger = System.Math.Max(RightTrigger, right);
            LeftX = Dominant(LeftX, Axis(joypad, JoyAxis.LeftX));
            // Godot's Y axis is positive downward; negating it makes up positive for the guest.
            LeftY = Dominant(LeftY, -Axis(joypad, JoyAxis.LeftY));
            RightX = Dominant(RightX, Axis(joypad, JoyAxis.RightX));
            RightY = Dominant(RightY, -Axis(joypad, JoyAxis.RightY));
        }
    }

    /// <summary>A rebindable key action: its settings name, default bindings and what it does.</summary>
    public readonly record struct KeyAction(string Name, string Defaults, string Description, string[] Superseded = null)
    {
        /// <summary>
        /// Backs HostAction, so a default struct still reads as empty rather than null.
        /// </summary>
        readonly string _hostAction;

        /// <summary>
        /// None unless the entry sets it, so the action adds nothing to the pad.
        /// </summary>
        public KeyPress Press { get; init; } = KeyPress.None;
        /// <summary>
        /// Always unless set, so the binding works in every context.
        /// </summary>
        public KeyContext When { get; init; } = KeyContext.Always;
        public string HostAction { get => _hostAction ?? string.Empty; init => _hostAction = value; }

        /// <summary>Whether a stored binding is empty, the defaults, or a superseded default.</summary>
        public bool IsDefault(string stored)
        {
            // Trims, strips quotes, splits on commas, drops empty entries and lowercases. Example:
            // "\" W , \"" becomes "w".
            string normalised = Normalised(stored);
            // An empty stored value means the defaults.
            if (normalised.Length == 0 || normalised == Normalised(Defaults)) return true;
            // A value matching an older default also counts as default, so the current defaults
            // replace it.
            foreach (var old in Superseded ?? System.Array.Empty<string>())
                if (normalised == Normalised(old)) return true;
            return false;
        }

        /// <summary>
        /// A value that counts as default resolves to the current defaults; anything else is kept
        /// as stored.
        /// </summary>
        public string Bound(string stored) => IsDefault(stored) ? Defaults : stored;

        static string Normalised(string list) =>
            string.Join(",", (list ?? string.Empty).Trim().Trim('"')
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToLowerInvariant();
    }

    /// <summary>
    /// A key binding has MouseButton.None; a mouse binding has Key.None.
    /// </summary>
    readonly record struct BoundInput(Key Key, MouseButton Mouse);

    /// <summary>Recent mouse motion as a stick position, for the map.</summary>
    sealed class MapMouseStick
    {
        /// <summary>
        /// About 33 ms of recent motion is summed into the stick.
        /// </summary>
        const ulong ReadMicroseconds = 33333;
        /// <summary>
        /// 64 counts of motion inside the window give full deflection.
        /// </summary>
        const float CountsPerUnit = 64f;

        readonly Queue<(ulong At, Vector2 Counts)> _motion = new();

        public void Add(ulong at, Vector2 counts)
        {
            // The queue is capped at 256 entries, so a flood of events cannot grow it without
            // bound.
            if (_motion.Count >= 256) _motion.Dequeue();
            _motion.Enqueue((at, counts));
        }

        public void Clear() => _motion.Clear();

        public Vector2 Stick(ulong now)
        {
            // Drops entries older than the window; the unsigned subtraction assumes now is not
            // earlier than the entries.
            while (_motion.Count > 0 && now - _motion.Peek().At > ReadMicroseconds)
                _motion.Dequeue();
            var sum = Vector2.Zero;
            foreach (var (_, counts) in _motion) sum += counts;
            // Y is flipped so that moving the mouse up pushes the stick up. Example: 32 counts
            // right gives x 0.5.
            var stick = new Vector2(sum.X, -sum.Y) / CountsPerUnit;
            // Example: 100 counts right gives 1.5625, normalised to 1; inside the unit circle the
            // stick is left as it is.
            return stick.LengthSquared() > 1f ? stick.Normalized() : stick;
        }
    }

    /// <summary>
    /// The keyboard's current attack choice; AttackModeOf reports its value plus one.
    /// </summary>
    enum AttackMode
    {
        Melee = 0,
        Ranged = 1,
        Magic = 2,
    }

    /// <summary>
    /// Checked by InContext; Always holds in every state.
    /// </summary>
    public enum KeyContext
    {
        Always = 0,
        Play = 1,
        Menu = 2,
        Map = 3,
        Choice = 4,
        PlayNoChoice = 5,
        TitleScreen = 6,
    }

    /// <summary>
    /// What a key action does: a pad button, a trigger, movement, a mode switch, or a host action.
    /// </summary>
    public enum KeyPress
    {
        None = 0,
        A = 1,
        B = 2,
        X = 3,
        Y = 4,
        LeftShoulder = 5,
        RightShoulder = 6,
        Back = 7,
        RightThumb = 8,
        DpadUp = 9,
        DpadDown = 10,
        DpadLeft = 11,
        DpadRight = 12,
        LeftTrigger = 13,
        RightTrigger = 14,
        Attack = 15,
        MeleeMode = 16,
        RangedMode = 17,
        MagicMode = 18,
        MoveForward = 19,
        MoveBack = 20,
        MoveLeft = 21,
        MoveRight = 22,
        Walk = 23,
        Pause = 24,
        BackOut = 25,
        PhotoMode = 26,
        Start = 27,
        HostAction = 28,
        RightStickLeft = 29,
        RightStickRight = 30,
    }
}
