/*
 * Turns raw finger events, keyed by finger index, into a gamepad-like sampled state plus queues of
 * look motion, named actions and pointer events. SetLayout installs the control list and
 * pass-through rectangles. Down hit-tests each new finger and binds it either to a control or to
 * the single pointer role. Move and Up then update stick, look, latch and short-press state.
 * Sample(now) ORs lingering short presses, latched controls and held fingers into one
 * TouchPadOutput per frame. The Take methods drain their queues and reset them, and every timing
 * check compares differences of the caller's `now` against the constants below.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Godot;

namespace Peldelix.AndroidRuntime;

public sealed class AndroidTouchPad
{
    public Vector2 LastTap { get; private set; }
    public const double MinimumHold = 0.10;
    public const double LatchTap  = 0.30;
    public const float SteerSlop  = 18f;
    public const float StickDeadZone = 0.10f;
    public const float StickFloor    = 0.26f;
    public const float SprintReach   = 1.30f;
    public const string PhotoTap = "PhotoTap";
    public const double TapTime = 0.25;
    public const double DoubleTapGap = 0.35;
    public const float DoubleTapReach = 90f;

    public TouchContext Context { get; private set; }
    public IReadOnlyList<TouchControl> Controls => _controls;

    public Vector2? StickOrigin { get; private set; }
    public Vector2 StickKnob    { get; private set; }
    public float StickRadius { get; private set; } = 128f;
    public bool Sprinting { get; private set; }

    /// <summary>
    /// True while the control is latched or any finger is on it; short presses still lingering
    /// after release are not counted here.
    /// </summary>
    public bool IsActive(string id)
    {
        if (_latched.Contains(id)) return true;
        foreach (var finger in _fingers.Values)
            if (finger.Control?.Id == id) return true;
        return false;
    }

    /// <summary>
    /// Only Menu fingers count. The result is the fraction of LatchTap already held, capped at 1,
    /// and jumps to 1 once the finger starts steering. For example, a finger down 0.15 ago gives
    /// 0.15 / 0.30 = 0.5.
    /// </summary>
    public float HoldProgress(string id, double now)
    {
        var progress = 0f;
        foreach (var finger in _fingers.Values)
        {
            var control = finger.Control;
            if (control is null || control.Kind != TouchControlKind.Menu || control.Id != id) continue;
            progress = Mathf.Max(progress, finger.Steering ? 1f : (float)Mathf.Min((now - finger.Since) / LatchTap, 1.0));
        }
        return progress;
    }

    public bool Touching(string id)
    {
        foreach (var finger in _fingers.Values)
            if (finger.Control?.Id == id) return true;
        return false;
    }


    /// <summary>
    /// Also reports Button ids whose quick tap is kept alive until Since + MinimumHold. Expired
    /// entries are pruned during the backward scan, which keeps RemoveAt from skipping entries.
    /// </summary>
    public bool Pressing(string id, double now)
    {
        if (Touching(id)) return true;
        for (var i = _lingeringIds.Count - 1; i >= 0; i--)
        {
            if (_lingeringIds[i].Until <= now) _lingeringIds.RemoveAt(i);
            else if (_lingeringIds[i].Id == id) return true;
        }
        return false;
    }

    public bool IsLatched(string id) => _latched.Contains(id);
    public void Unlatch(string id) { _latched.Remove(id); }
    public uint DPadBits { get; private set; }

    private readonly Dictionary<int, Finger> _fingers = new();
    private readonly HashSet<string> _latched = new();
    /// <summary>
    /// Short presses released before MinimumHold stay here until their Until time, so Sample still
    /// reports them for at least that long.
    /// </summary>
    private readonly List<(uint Bits, TouchTrigger Trigger, double Until)> _lingering = new();
    private readonly List<(string Id, double Until)> _lingeringIds = new();
    private IReadOnlyList<TouchControl> _controls = Array.Empty<TouchControl>();

    public bool AnyFinger => _fingers.Count > 0;
    public bool Idle => _fingers.Count == 0 && _latched.Count == 0 && _lingering.Count == 0 && _lingeringIds.Count == 0 && _actions.Count == 0 && _pointerEvents.Count == 0 && _look == Vector2.Zero;

    /// <summary>
    /// With an unchanged context, fingers are rebound to same-id controls from the new list and
    /// keep their latches and steering; a finger whose id vanished keeps its old control object. On
    /// a context change, latches are cleared for Hidden, Photo, Decorate and Mirror, latches for
    /// ids no longer present are dropped, and each bound finger is rebound by id (null if the id is
    /// gone) with steering reset.
    /// </summary>
    public void SetLayout(TouchContext context, IReadOnlyList<TouchControl> controls, IReadOnlyList<Rect2> passThrough, float stickRadius = 128f)
    {
        _passThrough = passThrough;
        StickRadius = stickRadius;
        var changed = context != Context;
        Context = context;
        _controls = controls;
        if (!changed)
        {
            foreach (var finger in _fingers.Values)
            {
                var id = finger.Control?.Id;
                if (id is null) continue;
                var replacement = Find(id);
                if (replacement is not null) finger.Control = replacement;
            }
            return;
        }
        if (context == TouchContext.Hidden || context is TouchContext.Photo or TouchContext.Decorate or TouchContext.Mirror) _latched.Clear();
        _latched.RemoveWhere(id => Find(id) is null);
        foreach (var finger in _fingers.Values)
        {
            var control = finger.Control;
            if (control is null) continue;
            finger.Control = Find(control.Id);
            finger.Steering = false;
        }
    }

    private TouchControl? Find(string id)
    {
        foreach (var control in _controls) if (control.Id == id) return control;
        return null;
    }

    /// <summary>
    /// Up runs first, so a reused index fully releases its previous finger, including tap and latch
    /// effects, before the new touch starts.
    /// </summary>
    public void Down(int index, Vector2 position, double now)
    {
        Up(index, position, now);
        var finger = new Finger { Start = position, Position = position, Since = now };
        _fingers[index] = finger;
        var onChrome = false;
        foreach (var rect in _passThrough) onChrome |= rect.HasPoint(position);
        // Pass-through rectangles suppress hit-testing. Otherwise the first control in list order
        // whose Hit accepts the point wins, so list order sets priority.
        if (!onChrome)
        {
            foreach (var control in _controls)
            {
                if (!control.Hit(position)) continue;
                finger.Control = control;
                break;
            }
        }
        if (finger.Control is null)
        {
            // An unbound finger becomes the pointer only if no other finger holds that role and it
            // landed on chrome or the context is not PubGame. In any other case it is tracked but
            // has no effect.
            if (_pointerFinger < 0 && (onChrome || Context != TouchContext.PubGame))
            {
                _pointerFinger = index;
                finger.Pointer = true;
                _pointerEvents.Add(new TouchPointerEvent(TouchPointerPhase.Down, position, Vector2.Zero));
            }
            return;
        }
        switch (finger.Control.Kind)
        {
            case TouchControlKind.Latch or TouchControlKind.Menu:
                // Pressing a control that is already latched arms it to unlatch on release instead
                // of toggling again.
                if (_latched.Contains(finger.Control.Id)) finger.UnlatchOnRelease = true;
                break;
            case TouchControlKind.Stick:
                // The origin is clamped inset by the stick radius so a full-length knob stays
                // inside the bounds. Max keeps the range valid when the bounds are narrower than
                // two radii. For example, bounds X 0..400 with radius 128 and a touch at X 50 give
                // origin X 128.
                var bounds = finger.Control.Bounds;
                var margin = StickRadius;
                StickOrigin = new Vector2(
                    Mathf.Clamp(position.X, bounds.Position.X + margin, Mathf.Max(bounds.Position.X + margin, bounds.End.X - margin)),
                    Mathf.Clamp(position.Y, bounds.Position.Y + margin, Mathf.Max(bounds.Position.Y + margin, bounds.End.Y - margin)));
                Steer(position);
                break;
        }
    }

    public void Move(int index, Vector2 position, Vector2 relative)
    {
        if (!_fingers.TryGetValue(index, out var finger)) return;
        finger.Position = position;
        if (finger.Pointer)
        {
            _pointerEvents.Add(new TouchPointerEvent(TouchPointerPhase.Move, position, relative));
            return;
        }
        var control = finger.Control;
        if (control is null) return;
        switch (control.Kind)
        {
            case TouchControlKind.Stick:
                Steer(position);
                return;
            case TouchControlKind.Look:
                _look += relative;
                return;
        }
        // Once a steering control's finger moves beyond SteerSlop from its start, later relative
        // motion feeds the look vector. The move that crosses the threshold is not added.
        if (!control.Steers) return;
        if (finger.Steering) { _look += relative; return; }
        if (position.DistanceTo(finger.Start) > SteerSlop) finger.Steering = true;
    }

    public void Up(int index, Vector2 position, double now)
    {
        if (!_fingers.Remove(index, out var finger)) return;
        finger.Position = position;
        if (finger.Pointer)
        {
            _pointerFinger = -1;
            _pointerEvents.Add(new TouchPointerEvent(TouchPointerPhase.Up, position, Vector2.Zero));
            return;
        }
        var control = finger.Control;
        if (control is null) return;
        // A tap must be shorter than TapTime and must end within SteerSlop of where it started.
        var wasTap = now - finger.Since < TapTime && finger.Position.DistanceTo(finger.Start) <= SteerSlop;
        switch (control.Kind)
        {
            case TouchControlKind.Action:
                // Action controls fire on any release that has not drifted past SteerSlop,
                // whatever the hold length.
                if (finger.Position.DistanceTo(finger.Start) <= SteerSlop) _actions.Add(control.Id);
                break;
            case TouchControlKind.Look when wasTap && Context == TouchContext.Photo:
                _actions.Add(PhotoTap);
                break;
            case TouchControlKind.Look when wasTap && Context == TouchContext.Decorate:
                LastTap = position;
                _actions.Add("DecorateTap");
                break;
            // Mirror taps are consumed here so they do not fall through to the double-tap case
            // below.
            case TouchControlKind.Look when wasTap && Context == TouchContext.Mirror:
                break;
            case TouchControlKind.Look when wasTap:
                // A second tap within DoubleTapGap and DoubleTapReach of the first queues a
                // lingering press for MinimumHold. The timestamp is then reset so a third tap
                // starts a new pair.
                if (now - _lookTapAt <= DoubleTapGap && position.DistanceTo(_lookTapAtPosition) <= DoubleTapReach)
                {
                    _lingering.Add((128u, TouchTrigger.None, now + MinimumHold));
                    _lookTapAt = double.NegativeInfinity;
                }
                else
                {
                    _lookTapAt = now;
                    _lookTapAtPosition = position;
                }
                break;
            case TouchControlKind.Stick:
                StickOrigin = null;
                StickKnob = Vector2.Zero;
                Sprinting = false;
                break;
            case TouchControlKind.Menu:
                // A quick, unmoved, non-steering release queues the menu action. Longer holds
                // contribute bits only while held, through Sample.
                if (finger.UnlatchOnRelease) _latched.Remove(control.Id);
                else if (now - finger.Since < LatchTap && !finger.Steering && finger.Position.DistanceTo(finger.Start) <= SteerSlop) _actions.Add(control.Id);
                break;
            case TouchControlKind.Latch:
                // A quick tap latches the control. A hold of LatchTap or longer, steering, or a
                // press that began on an already latched control clears it.
                if (finger.UnlatchOnRelease || now - finger.Since >= LatchTap || finger.Steering) _latched.Remove(control.Id);
                else _latched.Add(control.Id);
                break;
            case TouchControlKind.Button or TouchControlKind.DPad:
                // The DPad uses the direction last computed by Sample, or the release position if
                // it was never sampled. A press shorter than MinimumHold lingers until Since +
                // MinimumHold: down at 1.00 and up at 1.03 keeps the bits through 1.10. A Button
                // with zero bits lingers only as an id for Pressing.
                var bits = control.Kind == TouchControlKind.DPad ? (finger.DPad != 0 ? finger.DPad : DPadDirection(control, finger.Position)) : control.Bits;
                if (now - finger.Since < MinimumHold && bits != 0)
                    _lingering.Add((bits, control.Trigger, finger.Since + MinimumHold));
                else if (now - finger.Since < MinimumHold && control.Kind == TouchControlKind.Button)
                    _lingeringIds.Add((control.Id, finger.Since + MinimumHold));
                break;
        }
    }

    /// <summary>
    /// An Up event is emitted for the pointer finger so the pointer consumer sees the press end.
    /// Queued actions, pointer events and look motion are not cleared here.
    /// </summary>
    public void Cancel()
    {
        if (_pointerFinger >= 0 && _fingers.TryGetValue(_pointerFinger, out var pointer))
            _pointerEvents.Add(new TouchPointerEvent(TouchPointerPhase.Up, pointer.Position, Vector2.Zero));
        _pointerFinger = -1;
        _fingers.Clear();
        _latched.Clear();
        _lingering.Clear();
        _lingeringIds.Clear();
        StickOrigin = null;
        StickKnob = Vector2.Zero;
        Sprinting = false;
    }

    /// <summary>
    /// Sprinting is set only in the World context, when the finger is beyond SprintReach radii from
    /// the origin (above 166.4 for radius 128). The knob itself is capped at the radius.
    /// </summary>
    private void Steer(Vector2 position)
    {
        if (StickOrigin is not { } origin) return;
        var delta = position - origin;
        Sprinting = Context == TouchContext.World && delta.Length() > StickRadius * SprintReach;
        StickKnob = delta.LimitLength(StickRadius);
    }

    public const float DPadHoldDegrees = 65f;

    /// <summary>
    /// Returns one direction bit: 1 up, 2 down, 4 left, 8 right, or 0 inside a dead center of 12%
    /// of the pad width. When `holds` is a single held direction, that direction is kept while the
    /// touch stays within DPadHoldDegrees of it, which is wider than the 45° dominant-axis split.
    /// This hysteresis stops jitter near a diagonal from flickering between directions.
    /// </summary>
    public static uint DPadDirection(TouchControl dpad, Vector2 position, uint holds = 0)
    {
        var delta = position - dpad.Bounds.GetCenter();
        if (delta.Length() < dpad.Bounds.Size.X * 0.12f) return 0;
        var heading = holds switch { 1 => Vector2.Up, 2 => Vector2.Down, 4 => Vector2.Left, 8 => Vector2.Right, _ => Vector2.Zero };
        if (heading != Vector2.Zero)
        {
            delta = delta.Normalized();
            if (delta.Dot(heading) >= Mathf.Cos(Mathf.DegToRad(DPadHoldDegrees))) return holds;
        }
        return Mathf.Abs(delta.X) > Mathf.Abs(delta.Y) ? (delta.X < 0 ? 4u : 8u) : (delta.Y < 0 ? 1u : 2u);
    }

    /// <summary>
    /// Expired lingering entries are pruned first. Bits from all sources are then ORed, and either
    /// trigger becomes 255 if any contributing control uses it. A held Menu adds bits only after
    /// LatchTap, once steering, or when it is armed to unlatch. Latched Latch and Menu controls add
    /// bits even with no finger on them.
    /// </summary>
    public TouchPadOutput Sample(double now)
    {
        var buttons = 0u;
        var hit = false;
        var attack = false;
        var dpad = 0u;
        for (var i = _lingering.Count - 1; i >= 0; i--)
            if (_lingering[i].Until <= now) _lingering.RemoveAt(i);
        foreach (var (bits, trigger, _) in _lingering)
        {
            buttons |= bits;
            hit |= trigger == TouchTrigger.Left;
            attack |= trigger == TouchTrigger.Right;
        }
        foreach (var control in _controls)
        {
            if (control.Kind is not (TouchControlKind.Latch or TouchControlKind.Menu)) continue;
            if (!_latched.Contains(control.Id)) continue;
            buttons |= control.Bits;
            hit |= control.Trigger == TouchTrigger.Left;
            attack |= control.Trigger == TouchTrigger.Right;
        }
        var lx = 0; var ly = 0;
        foreach (var finger in _fingers.Values)
        {
            if (finger.Control is not { } control) continue;
            switch (control.Kind)
            {
                case TouchControlKind.Button or TouchControlKind.Latch:
                    buttons |= control.Bits;
                    hit |= control.Trigger == TouchTrigger.Left;
                    attack |= control.Trigger == TouchTrigger.Right;
                    break;
                case TouchControlKind.DPad:
                    finger.DPad = DPadDirection(control, finger.Position, finger.DPad);
                    dpad |= finger.DPad;
                    break;
                case TouchControlKind.Menu:
                    if (!finger.UnlatchOnRelease && now - finger.Since < LatchTap && !finger.Steering) break;
                    buttons |= control.Bits;
                    hit |= control.Trigger == TouchTrigger.Left;
                    attack |= control.Trigger == TouchTrigger.Right;
                    break;
                case TouchControlKind.Stick:
                    (lx, ly) = StickAxes(StickKnob, StickRadius);
                    if (Sprinting) buttons |= 4096u;   // run
                    break;
            }
        }
        DPadBits = dpad;
        return new TouchPadOutput(buttons | dpad, hit ? byte.MaxValue : 0u, attack ? byte.MaxValue : 0u, lx, ly);
    }

    /// <summary>
    /// Below the dead zone the output is zero. Above it, the magnitude is remapped linearly from
    /// StickFloor up to 1 and scaled to ±32767, with Y negated because screen Y grows downward. For
    /// example, knob (64, 0) with radius 128 gives magnitude 0.5, strength 0.26 + 0.74 × 0.4 / 0.9
    /// ≈ 0.589, and output (19297, 0).
    /// </summary>
    public static (int X, int Y) StickAxes(Vector2 knob, float radius)
    {
        var magnitude = radius > 0f ? Mathf.Min(knob.Length() / radius, 1f) : 0f;
        if (magnitude < StickDeadZone) return (0, 0);
        var strength = StickFloor + (1f - StickFloor) * (magnitude - StickDeadZone) / (1f - StickDeadZone);
        var axis = knob.Normalized() * strength;
        return (Mathf.RoundToInt(axis.X * 32767f), Mathf.RoundToInt(-axis.Y * 32767f));
    }

    public Vector2 TakeLook()
    {
        var look = _look;
        _look = Vector2.Zero;
        return look;
    }

    public IReadOnlyList<string> TakeActions()
    {
        if (_actions.Count == 0) return Array.Empty<string>();
        var actions = _actions.ToArray();
        _actions.Clear();
        return actions;
    }

    public IReadOnlyList<TouchPointerEvent> TakePointerEvents()
    {
        if (_pointerEvents.Count == 0) return Array.Empty<TouchPointerEvent>();
        var events = _pointerEvents.ToArray();
        _pointerEvents.Clear();
        return events;
    }

    /// <summary>
    /// Per-touch state. Since is the down time, DPad holds the last direction for hysteresis, and
    /// Steering is set once a steering control has been dragged past SteerSlop.
    /// </summary>
    private sealed class Finger
    {
        public TouchControl? Control;
        public bool Pointer;
        public Vector2 Start;
        public Vector2 Position;
        public double Since;
        public bool Steering;
        public uint DPad;
        public bool UnlatchOnRelease;
    }

    /// <summary>
    /// -1 means no finger currently holds the pointer role.
    /// </summary>
    private int _pointerFinger = -1;
    private IReadOnlyList<Rect2> _passThrough = Array.Empty<Rect2>();
    private readonly List<TouchPointerEvent> _pointerEvents = new();
    private readonly List<string> _actions = new();
    private double _lookTapAt = double.NegativeInfinity;
    private Vector2 _lookTapAtPosition;
    private Vector2 _look;
}
