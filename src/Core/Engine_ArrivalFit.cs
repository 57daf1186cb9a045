using System;
using System.Collections.Generic;
using System.Threading;
using Godot;

namespace Peldelix.Core;

/// <summary>Carries a drawn transform and scalar onto the samples of one
/// tick-sampled channel so that it arrives at them with no overshoot.
///
/// <para>Position and scalar follow the newest sample on a critically damped
/// spring, rotation eases toward it at the same rate. Once the source repeats
/// its newest sample and the drawn value has closed on it, the fit is resting
/// and <see cref="Engine_TickTimeline"/> hands the channel back to its base
/// smoothing. Fits are pooled: <see cref="Rent"/> one per channel and
/// <see cref="Return"/> it when done.</para></summary>
public sealed class Engine_ArrivalFit
{
    /// <summary>Seconds the spring takes to close most of the gap.</summary>
    const double SmoothSeconds = 0.12;
    /// <summary>Stalls are capped so one long frame cannot throw the value far.</summary>
    const double MaxStepSeconds = 0.25;
    const float RestMetres = 0.001f;
    const float RestSpeed = 0.01f;
    const float RestRadians = 0.001f;
    const float RestScalar = 0.0001f;

    static readonly Stack<Engine_ArrivalFit> Pool = new();
    static long _live;
    static long _stops;

    /// <summary>Fits rented and not yet returned.</summary>
    public static long Live => Interlocked.Read(ref _live);

    /// <summary>Fits that came to rest on their samples.</summary>
    public static long Stops => Interlocked.Read(ref _stops);

    Vector3 _target;
    Quaternion _targetRotation;
    float _targetScalar;
    Vector3 _position;
    Vector3 _velocity;
    Quaternion _rotation;
    float _scalar;
    float _scalarVelocity;
    ulong _lastUsec;
    bool _still;

    /// <summary>True once the drawn value has arrived at a sample the source holds still.</summary>
    public bool Resting { get; private set; }

    Engine_ArrivalFit() { }

    /// <summary>A fit aimed at the newest sample, starting from the drawn state.</summary>
    public static Engine_ArrivalFit Rent(Vector3 target, Quaternion targetRotation, float targetScalar,
        Vector3 drawn, Quaternion drawnRotation, float drawnScalar)
    {
        Engine_ArrivalFit fit;
        lock (Pool)
            fit = Pool.Count > 0 ? Pool.Pop() : new Engine_ArrivalFit();
        Interlocked.Increment(ref _live);
        fit._target = target;
        fit._targetRotation = targetRotation.Normalized();
        fit._targetScalar = targetScalar;
        fit._position = drawn;
        fit._velocity = Vector3.Zero;
        fit._rotation = drawnRotation.Normalized();
        fit._scalar = drawnScalar;
        fit._scalarVelocity = 0.0f;
        fit._lastUsec = 0;
        fit._still = false;
        fit.Resting = false;
        return fit;
    }

    public static void Return(Engine_ArrivalFit fit)
    {
        if (fit == null) return;
        Interlocked.Decrement(ref _live);
        lock (Pool)
            Pool.Push(fit);
    }

    /// <summary>Aims the fit at a sample. A replay (the source repeating its
    /// newest sample) lets the fit come to rest.</summary>
    public void Observe(Vector3 position, Quaternion rotation, float scalar, bool replay)
    {
        _target = position;
        _targetRotation = rotation.Normalized();
        _targetScalar = scalar;
        _still = replay;
        if (!replay) Resting = false;
    }

    /// <summary>Turns everything the fit holds about a vertical axis through <paramref name="pivot"/>.</summary>
    public void TurnAbout(Vector3 pivot, Basis turn, Quaternion spin)
    {
        _target = pivot + turn * (_target - pivot);
        _position = pivot + turn * (_position - pivot);
        // Velocity is a direction, so it is rotated but not moved about the pivot.
        _velocity = turn * _velocity;
        _targetRotation = (spin * _targetRotation).Normalized();
        _rotation = (spin * _rotation).Normalized();
    }

    /// <summary>Produces the drawn state for one frame. The first frame, or a
    /// clock running backwards, gives dt 0.</summary>
    public void Advance(ulong nowUsec, out Vector3 position, out Quaternion rotation, out float scalar)
    {
        double dt = _lastUsec == 0 || nowUsec <= _lastUsec
            ? 0.0 : Math.Min((nowUsec - _lastUsec) * 1e-6, MaxStepSeconds);
        _lastUsec = nowUsec;

        if (dt > 0.0 && !Resting)
        {
            double omega = 2.0 / SmoothSeconds;
            double x = omega * dt;
            // The critically damped spring's closed-form step, so nothing overshoots.
            float decay = (float)(1.0 / (1.0 + x + 0.48 * x * x + 0.235 * x * x * x));

            Vector3 change = _position - _target;
            Vector3 carried = (_velocity + change * (float)omega) * (float)dt;
            _velocity = (_velocity - carried * (float)omega) * decay;
            _position = _target + (change + carried) * decay;

            float scalarChange = _scalar - _targetScalar;
            float scalarCarried = (_scalarVelocity + scalarChange * (float)omega) * (float)dt;
            _scalarVelocity = (_scalarVelocity - scalarCarried * (float)omega) * decay;
            _scalar = _targetScalar + (scalarChange + scalarCarried) * decay;

            _rotation = _rotation.Slerp(_targetRotation, 1.0f - decay).Normalized();
        }

        if (!Resting && _still
            && (_target - _position).Length() < RestMetres && _velocity.Length() < RestSpeed
            && _rotation.AngleTo(_targetRotation) < RestRadians
            && Mathf.Abs(_targetScalar - _scalar) < RestScalar)
        {
            Resting = true;
            Interlocked.Increment(ref _stops);
            _position = _target;
            _rotation = _targetRotation;
            _scalar = _targetScalar;
            _velocity = Vector3.Zero;
            _scalarVelocity = 0.0f;
        }

        position = _position;
        rotation = _rotation;
        scalar = _scalar;
    }
}
