/*
 * Converts the pointer finger's Down, Move and Up events into mouse-like actions. A quick touch
 * becomes a click whose press and release are emitted on two successive Ticks. A touch held past
 * HoldDelay becomes a press, followed by drags and a release. Movement beyond TapSlop before the
 * hold fires becomes wheel notches instead of a press. Feed consumes events, Tick(now) must run
 * every frame to advance the timed states, and Take drains the queued actions.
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
using Godot;

namespace Peldelix.AndroidRuntime;

public readonly record struct TouchMouseAction(
    TouchMouseKind Kind,
    Vector2 Position,
    Vector2 Relative,
    int Notches = 0);

public sealed class AndroidTouchPointer
{
    public bool Pressed => _state == State.Pressed;
    public bool Idle => _state == State.Idle && _actions.Count == 0;

    /// <summary>
    /// A new Down first flushes any unfinished gesture, then emits a hover at the touch point.
    /// </summary>
    public void Feed(TouchPointerEvent touch, double now)
    {
        switch (touch.Phase)
        {
            case TouchPointerPhase.Down:
                Finish();
                _state = State.Pending;
                _start = _position = _scrollRest = touch.Position;
                _since = now;
                _actions.Add(new TouchMouseAction(TouchMouseKind.Hover, touch.Position, Vector2.Zero));
                break;
            case TouchPointerPhase.Move:
                var previous = _position;
                _position = touch.Position;
                switch (_state)
                {
                    // Moving beyond TapSlop before HoldDelay turns the gesture into scrolling, and
                    // no press is ever emitted for it.
                    case State.Pending when _position.DistanceTo(_start) > TapSlop:
                        _state = State.Scrolling;
                        Scroll();
                        break;
                    case State.Pressed:
                        _actions.Add(new TouchMouseAction(TouchMouseKind.Drag, _position, _position - previous));
                        break;
                    case State.Scrolling:
                        Scroll();
                        break;
                }
                break;
            case TouchPointerPhase.Up:
                _position = touch.Position;
                // Lifting while still pending marks a click, and Tick emits its press and release
                // later.
                if (_state == State.Pending) { _state = State.Clicking; break; }
                if (_state == State.Pressed) _actions.Add(new TouchMouseAction(TouchMouseKind.Release, _position, Vector2.Zero));
                _state = State.Idle;
                break;
        }
    }

    /// <summary>
    /// Each call advances at most one stage, so a click's press and release arrive in separate
    /// ticks. When a hold matures, a drag is added so the target catches up with movement made
    /// within the slop.
    /// </summary>
    public void Tick(double now)
    {
        if (_state == State.Releasing)
        {
            _actions.Add(new TouchMouseAction(TouchMouseKind.Release, _start, Vector2.Zero));
            _state = State.Idle;
            return;
        }
        if (_state == State.Clicking)
        {
            _actions.Add(new TouchMouseAction(TouchMouseKind.Press, _start, Vector2.Zero));
            _state = State.Releasing;
            return;
        }
        if (_state != State.Pending || now - _since < HoldDelay) return;
        _state = State.Pressed;
        _actions.Add(new TouchMouseAction(TouchMouseKind.Press, _start, Vector2.Zero));
        if (_position != _start) _actions.Add(new TouchMouseAction(TouchMouseKind.Drag, _position, _position - _start));
    }

    public void Cancel()
    {
        Finish();
    }

    /// <summary>
    /// Flushes an unfinished gesture so no press is left without a release; a pending click emits
    /// both halves at once.
    /// </summary>
    private void Finish()
    {
        switch (_state)
        {
            case State.Pressed:
                _actions.Add(new TouchMouseAction(TouchMouseKind.Release, _position, Vector2.Zero));
                break;
            case State.Clicking:
                _actions.Add(new TouchMouseAction(TouchMouseKind.Press, _start, Vector2.Zero));
                _actions.Add(new TouchMouseAction(TouchMouseKind.Release, _start, Vector2.Zero));
                break;
            case State.Releasing:
                _actions.Add(new TouchMouseAction(TouchMouseKind.Release, _start, Vector2.Zero));
                break;
        }
        _state = State.Idle;
    }

    /// <summary>
    /// Only whole notches of NotchLength are emitted, and the remainder carries over in
    /// _scrollRest. Moving 80 down from rest gives 2 notches, advances rest by 72 so 8 carries
    /// over, and emits a wheel value of -2 because the sign is inverted.
    /// </summary>
    private void Scroll()
    {
        var notches = (int)((_position.Y - _scrollRest.Y) / NotchLength);
        if (notches == 0) return;
        _scrollRest.Y += notches * NotchLength;
        _actions.Add(new TouchMouseAction(TouchMouseKind.Wheel, _start, Vector2.Zero, -notches));
    }

    public IReadOnlyList<TouchMouseAction> Take()
    {
        if (_actions.Count == 0) return Array.Empty<TouchMouseAction>();
        var actions = _actions.ToArray();
        _actions.Clear();
        return actions;
    }

    public const float TapSlop = 14f;
    public const double HoldDelay = 0.22;
    public const float NotchLength = 36f;

    private enum State { Idle, Pending, Pressed, Scrolling, Clicking, Releasing }

    private State _state;
    private Vector2 _start, _position, _scrollRest;
    private double _since;
    private readonly List<TouchMouseAction> _actions = new();
}
