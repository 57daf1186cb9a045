using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Core;

/// <summary>A smoothing base for one rendered, tick-sampled channel: a
/// transform plus one scalar.
///
/// <para>Each frame the drawn value is carried forward by the velocity, spin
/// and scalar rate of the last two samples, then eased toward the value
/// interpolated at the draw tick. Corrections are capped by the current speed;
/// large errors snap. While the arrival fit is enabled, an
/// <see cref="Engine_ArrivalFit"/> drives the output until it comes to rest.
/// </para></summary>
public sealed class Engine_TickTimeline
{
    /// <summary>The single home of the arrival fit's config key.</summary>
    public const string ArrivalFitKey = "motion_arrival_fit";

    /// <summary>Cached once. Engine playback calls Advance for every tracked avatar
    /// rather than every editor frame, so one sparse dictionary probe per
    /// frame was visible in ordinary recordings for a disabled diagnostic.
    /// Configure is called before playback starts and the launcher does not
    /// change rendering policy while a recording is in progress.</summary>
    public static bool ArrivalFit;

    /// <summary>
    /// Converts tick spans to seconds: one tick is 1/15 s.
    /// </summary>
    const double TicksPerSecond = 15.0;
    public const float TeleportMetres = 4.0f;
    public const double Lead = 0.5;
    const double Gain = 14.0;
    const double MaxCorrection = 1.0;
    const double MinSpeed = 1.5;
    const double MinTurn = 1.5;
    const double MinScalarRate = 1.0;
    public const float SnapMetres = 1.0f;
    public const float SnapRadians = 0.7f;
    const float SnapScalar = 10.0f;

    bool _started;
    readonly bool _stillWhenUnchanged;
    Transform3D _previous;
    float _previousScalar;
    double _previousStamp;
    double _stamp;
    Quaternion _previousRotation;
    Quaternion _newestRotation = Quaternion.Identity;
    Vector3 _spinAxis = Vector3.Up;
    float _spinAngle;
    Vector3 _velocity;
    double _spinRate;
    double _scalarRate;
    Vector3 _position;
    Quaternion _rotation = Quaternion.Identity;
    float _drawnScalar;
    ulong _lastUsec;

    /// <summary>Frames that snapped instead of easing.</summary>
    public static long Snaps;

    /// <summary>Frames whose position correction hit the speed cap.</summary>
    public static long Saturated;

    public static void Configure(IReadOnlyDictionary<string, string> config)
    {
        // Read once here; Advance and Observe use only the cached flag.
        ArrivalFit = Engine_PeldelixConfig.Bool(config, ArrivalFitKey, false);
    }

    Engine_ArrivalFit _arrivals;

    public bool FittingArrivals => _arrivals != null;

    public Engine_TickTimeline(bool stillWhenUnchanged = true)
    {
        _stillWhenUnchanged = stillWhenUnchanged;
    }

    public Transform3D Newest { get; private set; }

    public float NewestScalar { get; private set; }

    public float DrawnScalar => _drawnScalar;

    public bool Empty => !_started;

    public double NewestTick => _started ? _stamp : 0.0;

    public void Reset(double tick, Transform3D sample, float scalar = 0.0f)
    {
        _started = true;
        _previous = sample;
        _previousScalar = scalar;
        // Putting the previous stamp one tick back makes the span 1, so rates never divide by
        // zero.
        _previousStamp = tick - 1.0;
        _stamp = tick;
        Newest = sample;
        NewestScalar = scalar;
        _newestRotation = sample.Basis.GetRotationQuaternion();
        _previousRotation = _newestRotation;
        _spinAxis = Vector3.Up;
        _spinAngle = 0.0f;
        _velocity = Vector3.Zero;
        _spinRate = 0.0;
        _scalarRate = 0.0;
        _position = sample.Origin;
        _rotation = _previousRotation;
        _drawnScalar = scalar;
        // Zero makes the next Advance run with dt 0.
        _lastUsec = 0;
        ReleaseArrivals();
    }

    public void Clear()
    {
        _started = false;
        _lastUsec = 0;
        ReleaseArrivals();
    }

    /// <summary>Turns the whole timeline about a vertical axis through
    /// <paramref name="pivot"/>; positive degrees turn right.</summary>
    public void TurnAbout(Vector3 pivot, double rightDegrees)
    {
        if (rightDegrees == 0.0 || !double.IsFinite(rightDegrees)) return;
        // Rotation about Up by a positive angle turns left when viewed from above, so a right turn
        // needs a negative angle.
        TurnAbout(pivot, new Basis(Vector3.Up, -Mathf.DegToRad((float)rightDegrees)));
    }

    public void TurnAbout(Vector3 pivot, Basis turn)
    {
        Transform3D Turned(Transform3D t)
            => new Transform3D(turn * t.Basis, pivot + turn * (t.Origin - pivot));

        if (!_started || !pivot.IsFinite() || turn.IsEqualApprox(Basis.Identity)
            || !turn.X.IsFinite() || !turn.Y.IsFinite() || !turn.Z.IsFinite())
            return;

        Quaternion spin = turn.GetRotationQuaternion().Normalized();
        _previous = Turned(_previous);
        Newest = Turned(Newest);
        _previousRotation = (spin * _previousRotation).Normalized();
        _newestRotation = (spin * _newestRotation).Normalized();
        _position = pivot + turn * (_position - pivot);
        _rotation = (spin * _rotation).Normalized();
        // Velocity is a direction, so it is rotated but not moved about the pivot.
        _velocity = turn * _velocity;
        _arrivals?.TurnAbout(pivot, turn, spin);
    }

    /// <summary>Records a sample for <paramref name="tick"/>. An older tick
    /// restarts the timeline; a repeat of the newest sample is ignored.</summary>
    public void Observe(double tick, Transform3D sample, float scalar = 0.0f)
    {
        // The first sample, or any older tick, restarts the timeline.
        if (!_started || tick < _stamp)
        {
            Reset(tick, sample, scalar);
            return;
        }
        // A same-tick sample that differs overwrites the newest without shifting the previous
        // sample.
        if (tick == _stamp && sample.IsEqualApprox(Newest) && Mathf.IsEqualApprox(scalar, NewestScalar))
            return;
        // Non-still timelines drop unchanged later samples, so the span keeps covering the last
        // real change.
        if (!_stillWhenUnchanged && tick > _stamp && sample.IsEqualApprox(Newest) && scalar == NewestScalar)
            return;
        // Arrival fitting applies only to timelines built with stillWhenUnchanged.
        if (ArrivalFit && _stillWhenUnchanged)
            ObserveArrival(sample, scalar);

        if (tick > _stamp)
        {
            // Still timelines allow a gap of 4 ticks. Others allow twice the last span (at least
            // 1) plus 1; for example, a span of 2 allows a gap of 5.
            double maxGap = _stillWhenUnchanged ? 4.0 : 2.0 * Math.Max(_stamp - _previousStamp, 1.0) + 1.0;
            // Beyond the gap, rates are taken over one tick instead of the whole gap. The previous
            // stamp always stays below the new one, so the span remains positive.
            _previousStamp = tick - _stamp > maxGap ? tick - 1.0 : _stamp;
            _previous = Newest;
            _previousScalar = NewestScalar;
            _stamp = tick;
        }

        Newest = sample;
        NewestScalar = scalar;
        _newestRotation = sample.Basis.GetRotationQuaternion();
        _previousRotation = _previous.Basis.GetRotationQuaternion();
        Quaternion delta = (_previousRotation.Inverse() * _newestRotation).Normalized();
        // Flipping the sign keeps the shortest arc, so the spin angle never exceeds pi.
        if (delta.W < 0.0f) delta = -delta;

        double seconds = (_stamp - _previousStamp) / TicksPerSecond;
        _spinAngle = delta.GetAngle();
        _spinAxis = _spinAngle > 1e-6f && !delta.GetAxis().IsZeroApprox()
            ? delta.GetAxis().Normalized() : Vector3.Up;
        _velocity = (sample.Origin - _previous.Origin) / (float)seconds;
        _spinRate = _spinAngle / seconds;
        _scalarRate = (scalar - _previousScalar) / seconds;
    }

    static Quaternion SafeAngleAxis(Vector3 axis, float angle)
    {
        if (Mathf.Abs(angle) < 1e-6f || axis.IsZeroApprox()) return Quaternion.Identity;
        return new Quaternion(axis.Normalized(), angle);
    }

    public bool Settled =>
        _velocity == Vector3.Zero && _spinAngle <= 1e-6f && _scalarRate == 0.0
        && _position == Newest.Origin && _rotation.AngleTo(_newestRotation) < 0.001f
        && _drawnScalar == NewestScalar;

    /// <summary>Produces the drawn transform for one frame. A repeated
    /// timestamp returns the last frame unchanged.</summary>
    public Transform3D Advance(ulong nowUsec, double drawTick)
    {
        if (!_started) return Newest;
        if (_lastUsec != 0 && nowUsec == _lastUsec)
            return new Transform3D(new Basis(_rotation) * Basis.FromScale(Newest.Basis.Scale), _position);
        if (TryAdvanceArrival(nowUsec, out Transform3D arrival)) return arrival;

        // The first frame after a reset, or a clock running backwards, gives dt 0. Stalls are
        // capped at 0.25 s so one long frame cannot throw the value far.
        double dt = _lastUsec == 0 || nowUsec <= _lastUsec
            ? 0.0 : Math.Min((nowUsec - _lastUsec) * 1e-6, 0.25);
        _lastUsec = nowUsec;

        double span = _stamp - _previousStamp;
        double spanTicks = Math.Max(span, 1.0);
        // A NaN draw tick is never stale. For a still timeline with span 1, the channel goes stale
        // once the draw tick is more than 1.5 ticks past the newest sample.
        bool stale = !double.IsNaN(drawTick)
            && drawTick - _stamp > (_stillWhenUnchanged ? spanTicks + 0.5 : 1.5 * spanTicks + 1.0);
        // Going stale collapses onto the newest sample and zeroes all rates, so motion stops
        // instead of extrapolating.
        if (stale)
        {
            _previous = Newest;
            _previousRotation = _newestRotation;
            _previousScalar = NewestScalar;
            _velocity = Vector3.Zero;
            _spinAngle = 0.0f;
            _spinRate = 0.0;
            _scalarRate = 0.0;
        }

        // Carry the drawn value forward by the current rates.
        double carry = stale ? 0.0 : Engine_DrawAdvance.Ticks(dt, nowUsec, drawTick) / TicksPerSecond;
        _position += _velocity * (float)carry;
        if (_spinRate > 0.0)
            _rotation = (_rotation * SafeAngleAxis(_spinAxis, (float)(_spinRate * carry))).Normalized();
        _drawnScalar += (float)(_scalarRate * carry);

        // Ease toward the value interpolated at the draw tick.
        double t = double.IsNaN(drawTick) || stale
            ? 1.0 : Math.Clamp((drawTick - _previousStamp) / span, -1.0 / span, 1.5);
        Vector3 target = _previous.Origin.Lerp(Newest.Origin, (float)t);
        Quaternion targetRotation = _spinAngle > 1e-6f
            ? _previousRotation * SafeAngleAxis(_spinAxis, (float)(_spinAngle * t))
            : _newestRotation;
        float targetScalar = Mathf.Lerp(_previousScalar, NewestScalar, (float)t);
        // At dt = 1/60 s, ease is 1 - e^(-14/60), about 0.21 of the error per frame.
        double ease = 1.0 - Math.Exp(-Gain * dt);

        Vector3 error = target - _position;
        if (error.Length() > SnapMetres)
        {
            Snaps++;
            _position = target;
        }
        else
        {
            Vector3 step = error * (float)ease;
            // The cap scales with speed but never drops below MinSpeed. At rest and dt = 1/60 s
            // this allows at most 0.025 m per frame.
            float maxStep = (float)(MaxCorrection * Math.Max(_velocity.Length(), MinSpeed) * dt);
            if (step.Length() > maxStep)
            {
                step = step.Normalized() * maxStep;
                Saturated++;
            }
            _position += step;
        }

        float angle = _rotation.AngleTo(targetRotation);
        if (angle > SnapRadians)
        {
            Snaps++;
            _rotation = targetRotation;
        }
        else if (angle > 1e-6f)
        {
            double maxTurn = MaxCorrection * Math.Max(_spinRate, MinTurn) * dt;
            // The weight is chosen so one frame never turns more than maxTurn radians.
            double weight = angle * ease > maxTurn ? maxTurn / angle : ease;
            _rotation = _rotation.Slerp(targetRotation, (float)weight).Normalized();
        }

        float scalarError = targetScalar - _drawnScalar;
        if (Mathf.Abs(scalarError) > SnapScalar)
        {
            _drawnScalar = targetScalar;
        }
        else
        {
            float scalarStep = scalarError * (float)ease;
            float maxScalarStep = (float)(MaxCorrection * Math.Max(Math.Abs(_scalarRate), MinScalarRate) * dt);
            _drawnScalar += Mathf.Clamp(scalarStep, -maxScalarStep, maxScalarStep);
        }

        // Settle exactly once the remaining error is negligible.
        if (_velocity == Vector3.Zero && (Newest.Origin - _position).LengthSquared() < 1e-6f)
            _position = Newest.Origin;
        if (_spinAngle <= 1e-6f && _rotation.AngleTo(_newestRotation) < 0.001f)
            _rotation = _newestRotation;
        if (_scalarRate == 0.0 && Mathf.Abs(targetScalar - _drawnScalar) < 0.0001f)
            _drawnScalar = targetScalar;

        // Scale comes straight from the newest sample and is never smoothed.
        return new Transform3D(new Basis(_rotation) * Basis.FromScale(Newest.Basis.Scale), _position);
    }

    /// <summary>Starts an arrival fit at the first sample that differs from the
    /// newest one, then feeds it every sample.</summary>
    void ObserveArrival(Transform3D sample, float scalar)
    {
        bool replay = sample.IsEqualApprox(Newest) && Mathf.IsEqualApprox(scalar, NewestScalar);
        if (_arrivals == null)
        {
            // A repeat of the newest sample does not start a fit.
            if (replay) return;
            // The fit is seeded with the newest sample and the current drawn state, so output
            // continues from where it was drawn.
            _arrivals = Engine_ArrivalFit.Rent(
                Newest.Origin, Newest.Basis.GetRotationQuaternion(),
                NewestScalar, _position, _rotation, _drawnScalar);
        }
        _arrivals.Observe(sample.Origin, sample.Basis.GetRotationQuaternion(), scalar, replay);
    }

    /// <summary>Draws from the arrival fit while one is installed; releases it
    /// when the fit has been switched off.</summary>
    bool TryAdvanceArrival(ulong nowUsec, out Transform3D drawn)
    {
        drawn = default;
        if (_arrivals == null) return false;
        // Turning the setting off releases the fit on the next Advance.
        if (!ArrivalFit)
        {
            ReleaseArrivals();
            return false;
        }
        drawn = AdvanceArrival(nowUsec);
        return true;
    }

    Transform3D AdvanceArrival(ulong nowUsec)
    {
        // Keeping _lastUsec current gives the base smoothing a correct dt after the fit is
        // released.
        _lastUsec = nowUsec;
        _arrivals.Advance(nowUsec, out _position, out _rotation, out _drawnScalar);

        // At rest the output snaps exactly onto the newest sample before base smoothing takes
        // over.
        if (_arrivals.Resting)
        {
            _position = Newest.Origin;
            _rotation = Newest.Basis.GetRotationQuaternion();
            _drawnScalar = NewestScalar;
            ReleaseArrivals();
        }

        return new Transform3D(new Basis(_rotation) * Basis.FromScale(Newest.Basis.Scale), _position);
    }

    /// <summary>Returns the fit to the pool and hands control back to the base
    /// smoothing.</summary>
    void ReleaseArrivals()
    {
        if (_arrivals == null) return;
        Engine_ArrivalFit.Return(_arrivals);
        _arrivals = null;
    }
}
