using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

// THE REBINDER'S EARS.
//
// The Options menu arms this; from then on, the next key, mouse button or pad button is HANDED TO IT
// rather than driving the menu — otherwise pressing W to rebind navigates the menu and pressing Enter
// confirms whatever row is underneath.
//
// It is one static, because there is one rebind at a time. The input bridges ask
// Engine_UiInputCapture.Blocking first and offer each event here before acting on it.
//
// GUARDED, because a capture with no exit strands the bridge: Escape cancels; a capture left armed
// for EIGHT SECONDS cancels on its own; a new Begin cancels the one already running.
public static class Engine_UiInputCapture
{
    public enum Kind { Keyboard, Pad }

    // A trigger counts as pulled above TriggerOn and as resting below TriggerOff. Only a trigger seen
    // resting since the capture was armed can be captured, so a trigger already held at arm time does
    // not capture itself.
    public const float TriggerOn = 0.6f;
    public const float TriggerOff = 0.3f;
    public const double Timeout = 8.0;
    // The longest time, in seconds, the input that ended a capture stays claimed, in case its
    // release is never seen.
    private const double ReleaseTimeout = 3.0;

    /// <summary>
    /// Keyed by device and axis, so one pad's resting trigger does not let another pad's held
    /// trigger capture.
    /// </summary>
    private static readonly HashSet<(int device, JoyAxis axis)> _triggerRested = new();

    public static Kind? Armed { get; private set; }
    /// <summary>
    /// Timeouts are only checked here, so a capture or hold expires when some bridge next asks, not
    /// on a timer.
    /// </summary>
    public static bool Blocking { get { Tick(); return Armed != null || _waiting != null; } }

    private static Action<string> _done;
    private static Action _cancelled;
    private static ulong _armedAt;

    // After a capture stores its binding (or Escape cancels it), the input that did it may still be
    // HELD. It stays claimed until it is let go, bounded so a device that drops its release event
    // can't wedge the bridge.
    private static InputEvent _waiting;
    private static ulong _waitingSince;

    public static void Begin(Kind kind, Action<string> done, Action cancelled)
    {
        // Any capture still running gets its cancelled callback before the new callbacks replace
        // it.
        Cancel();
        Armed = kind;
        _done = done;
        _cancelled = cancelled;
        _armedAt = Time.GetTicksMsec();
        // Each capture starts with no trigger counted as resting.
        _triggerRested.Clear();

        // Note which triggers already rest, so only a fresh pull of a trigger is captured.
        if (kind == Kind.Pad)
        {
            var pads = Input.GetConnectedJoypads();
            try
            {
                foreach (int pad in pads)
                {
                    foreach (var axis in new[] { JoyAxis.TriggerLeft, JoyAxis.TriggerRight })
                        if (Input.GetJoyAxis(pad, axis) < TriggerOff)
                            _triggerRested.Add((pad, axis));
                }
            }
            finally
            {
                ((Godot.Collections.Array)pads).Dispose();
            }
        }
    }

    public static void Cancel()
    {
        if (Armed is not { } kind) return;
        // Disarm before invoking, so the callback can start a new capture without that capture
        // being wiped.
        var cancelled = _cancelled;
        Disarm();
        cancelled?.Invoke();
    }

    private static void Disarm() { Armed = null; _done = null; _cancelled = null; }

    private static void Tick()
    {
        ulong now = Time.GetTicksMsec();
        // Ticks are milliseconds: armed at 1000, it cancels once now passes 9000.
        if (Armed != null && now - _armedAt > Timeout * 1000) Cancel();

        // The waiting hold is cleared when its release is offered (see Offer), OR after 3s — so a
        // device that drops its release event waits three seconds, not the full eight a capture
        // itself is allowed.
        if (_waiting != null && now - _waitingSince > ReleaseTimeout * 1000)
            _waiting = null;
    }

    // Returns true when the event belongs to the rebind. The bridges call this FIRST and return early.
    //
    // While armed, every key, mouse button and pad button is claimed, pressed or released; only a
    // fresh press of the armed kind is stored. Echo (keyboard autorepeat) is not a new press.
    public static bool Offer(InputEvent @event)
    {
        // When not armed, only events of the still-held input are claimed, so its release never
        // reaches the menu.
        if (Armed is not Kind kind)
        {
            if (_waiting is not { } held || !SameInput(held, @event)) return false;
            if (!StillDown(held)) _waiting = null;
            return true;
        }

        switch (@event)
        {
            case InputEventKey key when key.Pressed && !key.Echo:
                // Escape cancels in either kind and is held, so its release does not also act on
                // the menu.
                if (KeyOf(key) == Key.Escape) { Cancel(); Hold(@event); return true; }
                // A key pressed during a pad capture is claimed but not stored.
                return kind != Kind.Keyboard || Take(OS.GetKeycodeString(KeyOf(key)), @event);

            case InputEventMouseButton button when button.Pressed:
                // A button with no name, such as the wheel, is claimed and never stored.
                if (MouseName(button.ButtonIndex) is not { } mouse) return true;
                return kind != Kind.Keyboard || Take(mouse, @event);

            case InputEventJoypadButton button when button.Pressed:
                if (PadName(button.ButtonIndex) is not { } pad) return true;
                return kind != Kind.Pad || Take(pad, @event);

            // Releases and autorepeat echoes are claimed too.
            case InputEventKey or InputEventMouseButton or InputEventJoypadButton:
                return true;

            // Other axes, and triggers during a keyboard capture, fall through and are not
            // claimed.
            case InputEventJoypadMotion motion when kind == Kind.Pad && motion.Axis is JoyAxis.TriggerLeft or JoyAxis.TriggerRight:
                if (motion.AxisValue < TriggerOff) _triggerRested.Add((motion.Device, motion.Axis));
                else if (motion.AxisValue > TriggerOn && _triggerRested.Contains((motion.Device, motion.Axis))) return Take(motion.Axis == JoyAxis.TriggerLeft ? "LT" : "RT", @event);
                return true;   // a trigger's motion is claimed while it is not yet a press
        }
        return false;
    }

    private static bool Take(string name, InputEvent @event)
    {
        // Same order as Cancel: clear, hold the input, then report, so done may call Begin.
        var done = _done;
        Disarm();
        Hold(@event);   // keep watching this input until it is let go — see Offer
        done?.Invoke(name);
        return true;
    }

    private static void Hold(InputEvent @event) { _waiting = @event; _waitingSince = Time.GetTicksMsec(); }

    // The same input as the one being held: the same key, the same mouse button, or the same
    // button or axis on the same pad.
    private static bool SameInput(InputEvent held, InputEvent @event) => (held, @event) switch
    {
        (InputEventKey h, InputEventKey e) => KeyOf(h) == KeyOf(e),
        (InputEventMouseButton h, InputEventMouseButton e) => h.ButtonIndex == e.ButtonIndex,
        (InputEventJoypadButton h, InputEventJoypadButton e) => h.Device == e.Device && h.ButtonIndex == e.ButtonIndex,
        (InputEventJoypadMotion h, InputEventJoypadMotion e) => h.Device == e.Device && h.Axis == e.Axis,
        _ => false,
    };

    // IS THE INPUT THAT ENDED THE CAPTURE STILL HELD? An axis counts as held above TriggerOff.
    private static bool StillDown(InputEvent @event)
    {
        return @event switch
        {
            InputEventKey key => Input.IsKeyPressed(KeyOf(key)) || Input.IsPhysicalKeyPressed(KeyOf(key)),
            InputEventMouseButton button => Input.IsMouseButtonPressed(button.ButtonIndex),
            InputEventJoypadButton button => Input.IsJoyButtonPressed(button.Device, button.ButtonIndex),
            InputEventJoypadMotion motion => Input.GetJoyAxis(motion.Device, motion.Axis) > TriggerOff,
            _ => false,
        };
    }

    // WHICH KEY IT IS: the keycode where the layout mapped one, the physical keycode where it didn't.
    private static Key KeyOf(InputEventKey key) => key.Keycode == Key.None ? key.PhysicalKeycode : key.Keycode;

    public static string MouseName(MouseButton button) => button switch
    {
        MouseButton.Left => "MouseLeft",
        MouseButton.Right => "MouseRight",
        MouseButton.Middle => "MouseMiddle",
        MouseButton.Xbutton1 => "Mouse4",
        MouseButton.Xbutton2 => "Mouse5",
        _ => null,
    };

    public static string PadName(JoyButton button) => button switch
    {
        JoyButton.A => "A", JoyButton.B => "B", JoyButton.X => "X", JoyButton.Y => "Y",
        JoyButton.LeftShoulder => "LB", JoyButton.RightShoulder => "RB",
        JoyButton.LeftStick => "L3", JoyButton.RightStick => "R3",
        JoyButton.Start => "Start", JoyButton.Back => "Back",
        JoyButton.DpadUp => "DpadUp", JoyButton.DpadDown => "DpadDown",
        JoyButton.DpadLeft => "DpadLeft", JoyButton.DpadRight => "DpadRight",
        _ => null,
    };
}
