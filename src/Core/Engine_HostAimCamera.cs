using System;
using Godot;

namespace Peldelix.Core;

/// <summary>
///     Mouse-driven pose presenter for a script that owns its guest camera object. The pointer's
///     right and up deltas accumulate as absolute orientation, while the forced camera origin is
///     the host-known head trailing that same orientation at an eased arm distance - arm
///     decomposition and head jumps cannot yank the drawn camera. Confinement and the cursor
///     itself belong to the host seam; a pitch-limit change only clamps the orientation.
/// </summary>
public sealed class Engine_HostAimCamera
{
    public const float DefaultPitchLimitDegrees = 30f;
    /// <summary>
    /// Ease per frame is 1 - exp(-rate * dt), which is frame-rate independent. At 60 fps, 22 gives
    /// about 0.31 of the remaining gap.
    /// </summary>
    private const double SmoothRate = 22d;
    /// <summary>
    /// At 60 fps this closes about 0.49 of the gap, so the arm shortens faster than it lengthens.
    /// </summary>
    private const double PullInRate = 40d;
    public double YawRad { get; private set; }
    public double PitchRad { get; private set; }
    public float PitchLimitDegrees { get; private set; } = DefaultPitchLimitDegrees;
    public bool Active { get; private set; }
    public float SensitivityFactor { get; private set; } = 1f;
    public bool InvertY { get; private set; }
    public float DrawnFov { get; private set; } = 55f;

    private readonly Engine_TickTimeline _headLine = new(true);
    private float _targetBehind = 1.5f, _targetSide = 0.35f, _targetHeight = 0.1f;
    private float _drawnBehind = 1.5f, _drawnSide = 0.35f, _drawnHeight = 0.1f;
    private float _targetFov = 55f;

    /// <summary>Camera-space arm of a world-space camera pose about a head node: distance behind
    /// the facing direction, signed lateral offset, and vertical difference. Rejects a non-finite
    /// pose, near-zero forward, and separation beyond 25 m.</summary>
    public static bool DecomposeArm(Vector3 camPos, Vector3 camFwd, Vector3 headPos,
        out float behind, out float side, out float height)
    {
        behind = side = height = 0f;
        if (!camPos.IsFinite() || !camFwd.IsFinite() || !headPos.IsFinite()
            || camFwd.LengthSquared() < 1e-8f || camPos.DistanceSquaredTo(headPos) > 25f * 25f)
            return false;

        var forward = camFwd.Normalized();
        var flat = new Vector3(forward.X, 0, forward.Z);
        var lengthFlat = flat.Length();
        // A forward near straight up or down has no horizontal direction to measure against.
        if (lengthFlat < 1e-4f) return false;

        flat /= lengthFlat;
        // For a flat forward of -Z this gives +X, matching BasisFromAngles at zero yaw.
        var right = flat.Cross(Vector3.Up);
        var delta = camPos - headPos;
        side = delta.Dot(right);
        // Dividing by the forward's horizontal share turns horizontal distance into distance along
        // the pitched forward. The 0.1 floor caps that stretch at 10x.
        var alignment = MathF.Max(forward.Dot(flat), 0.1f);
        behind = -delta.Dot(flat) / alignment;
        // The vertical offset left after removing the rise the pitched forward gives over that
        // distance.
        height = delta.Y + forward.Y * behind;
        return float.IsFinite(behind) && float.IsFinite(side) && float.IsFinite(height);
    }

    /// <summary>Yaw and pitch as a Godot forward unit (-Z at zero, clockwise from above for
    /// positive yaw; positive pitch looks up), exactly inverted by the yaw atan2 in Begin.</summary>
    public static Vector3 ForwardFromAngles(double yawRad, double pitchRad)
    {
        var cosPitch = Math.Cos(pitchRad);
        return new Vector3((float)(Math.Sin(yawRad) * cosPitch),
            (float)Math.Sin(pitchRad),
            (float)(-Math.Cos(yawRad) * cosPitch));
    }

    /// <summary>Orthonormal basis directly from yaw/pitch: the level right axis as X, the reversed
    /// forward as Z, and Y completing the frame. Constructing the basis directly also handles
    /// straight up/down, where a look-at construction degenerates.</summary>
    public static Basis BasisFromAngles(double yawRad, double pitchRad)
    {
        var forward = ForwardFromAngles(yawRad, pitchRad);
        var flatX = new Vector3((float)Math.Cos(yawRad), 0f, (float)Math.Sin(yawRad));
        var flatZ = -forward;
        // Z cross X gives Y in a right-handed frame; at zero pitch it is +Y.
        var upward = flatZ.Cross(flatX);
        return new Basis(flatX, upward, flatZ);
    }

    /// <summary>Host Godot space -> guest space: X mirrored, Y and Z swapped.</summary>
    public static Vector3 GodotToGuest(Vector3 godot) { return new Vector3(-godot.X, godot.Z, godot.Y); }

    /// <summary>Adopt a seed whose drawn forward came from the viewport's camera ray, keeping the
    /// aim continuous. Re-entering while active rebases.</summary>
    public void Begin(Transform3D seedDrawn, Transform3D guestStated, Vector3 headGodot, float fov,
        float pitchLimitDeg, float factor, bool invertY, double tick)
    {
        var seedForward = -seedDrawn.Basis.Z;
        var forward = seedForward.IsFinite() && seedForward.LengthSquared() > 1e-8f
            ? seedForward.Normalized()
            : Vector3.Forward;
        PitchLimitDegrees = NormalizePitchLimit(pitchLimitDeg);
        var limit = PitchLimitDegrees * (Math.PI / 180.0);
        YawRad = WrapAngle(Math.Atan2(forward.X, -forward.Z));
        // The input is clamped first so a component rounded just past 1 cannot make Asin return
        // NaN.
        PitchRad = Math.Clamp(Math.Asin(Math.Clamp((double)forward.Y, -1.0, 1.0)), -limit, limit);
        SensitivityFactor = float.IsFinite(factor) && factor > 0f ? factor : 1f;
        InvertY = invertY;

        // Fallback order: the guest's stated pose, then the seed's drawn pose, then the default
        // arm.
        if (!DecomposeArm(guestStated.Origin, -guestStated.Basis.Z, headGodot,
                out var behind, out var side, out var height))
            if (!DecomposeArm(seedDrawn.Origin, forward, headGodot, out behind, out side, out height))
            { behind = 1.5f; side = 0.35f; height = 0.1f; }

        // Targets and drawn values start equal, so entering does not ease from a stale arm.
        _targetBehind = _drawnBehind = behind;
        _targetSide = _drawnSide = side;
        _targetHeight = _drawnHeight = height;
        _headLine.Reset(tick, new Transform3D(Basis.Identity, headGodot), 0f);
        // A non-finite FOV, or one outside 1..179 degrees, falls back to 55.
        var f = float.IsFinite(fov) && fov is >= 1f and <= 179f ? fov : 55f;
        _targetFov = DrawnFov = f;
        Active = true;
    }

    public void End()
    {
        Active = false;
        _headLine.Clear();
    }

    /// <summary>Turn by a pointer delta in degrees, scaled by the sensitivity factor; the pitch
    /// honours InvertY and stays within the pitch limit.</summary>
    public void ApplyMouseDelta(double rightDeg, double upDeg)
    {
        if (!Active || !double.IsFinite(rightDeg) || !double.IsFinite(upDeg)) return;

        // A factor of 1 turns one delta unit into one degree.
        var sensitivityRad = SensitivityFactor * (Math.PI / 180.0);
        YawRad = WrapAngle(YawRad + rightDeg * sensitivityRad);
        var pitchDeg = InvertY ? -upDeg : upDeg;
        var limit = PitchLimitDegrees * (Math.PI / 180.0);
        PitchRad = Math.Clamp(PitchRad + pitchDeg * sensitivityRad, -limit, limit);
    }

    /// <summary>Fold the per-frame guest observation into the target orientation limits, arm
    /// decomposition, head line, and FOV. `snap` (or a missing, non-finite, or far-jumped head)
    /// restarts the head line and rebases the drawn pose onto the fresh observation.</summary>
    public void ObserveGuest(double tick, Transform3D guestStated, Vector3 headGodot, float fov,
        float pitchLimitDeg, float factor, bool invertY, bool snap)
    {
        if (!Active) return;

        PitchLimitDegrees = NormalizePitchLimit(pitchLimitDeg);
        var limit = PitchLimitDegrees * (Math.PI / 180.0);
        PitchRad = Math.Clamp(PitchRad, -limit, limit);
        if (float.IsFinite(factor) && factor > 0f) SensitivityFactor = factor;
        InvertY = invertY;

        // 16 is 4 squared: a head move beyond 4 m restarts rather than eases.
        var restart = snap || _headLine.Empty
                           || !headGodot.IsFinite()
                           || _headLine.Newest.Origin.DistanceSquaredTo(headGodot) > 16f;
        // A non-finite head leaves the head line untouched.
        if (headGodot.IsFinite())
        {
            var headTransform = new Transform3D(Basis.Identity, headGodot);
            if (restart) _headLine.Reset(tick, headTransform, 0f);
            else _headLine.Observe(tick, headTransform, 0f);
        }

        // When the pose cannot be decomposed, the previous arm targets stay in force.
        if (headGodot.IsFinite()
            && DecomposeArm(guestStated.Origin, -guestStated.Basis.Z, headGodot,
                out var behindObservation, out var sideObservation, out var heightObservation))
        {
            _targetBehind = behindObservation;
            _targetSide = sideObservation;
            _targetHeight = heightObservation;
            if (restart)
            {
                _drawnBehind = behindObservation;
                _drawnSide = sideObservation;
                _drawnHeight = heightObservation;
            }
        }

        if (float.IsFinite(fov) && fov is >= 1f and <= 179f)
        {
            _targetFov = fov;
            if (restart) DrawnFov = fov;
        }
    }

    /// <summary>The pose this frame should draw, plus the host-rendered FOV. Trailing distance eases
    /// toward pull-in targets at the faster pull-in rate so geometry encroaching on the camera
    /// shortens the arm promptly without snapping; pull-out and the other values ease at the smooth
    /// rate. Non-positive or non-finite deltas draw exactly the targets.</summary>
    public Transform3D Evaluate(ulong nowUsec, double drawTick, double deltaSeconds,
        out float fov, out Vector3 guestForward)
    {
        // Smoothing deltas are capped at 250 ms.
        var delta = double.IsFinite(deltaSeconds) && deltaSeconds > 0d ? Math.Min(deltaSeconds, 0.25d) : 0d;
        var easeOut = delta > 0d ? (float)(1d - Math.Exp(-SmoothRate * delta)) : 1f;
        // The faster rate applies only while the target arm is shorter than the drawn one.
        var easeIn = _targetBehind < _drawnBehind && delta > 0d
            ? (float)(1d - Math.Exp(-PullInRate * delta))
            : easeOut;

        _drawnBehind = Mathf.Lerp(_drawnBehind, _targetBehind, easeIn);
        _drawnSide = Mathf.Lerp(_drawnSide, _targetSide, easeOut);
        _drawnHeight = Mathf.Lerp(_drawnHeight, _targetHeight, easeOut);
        DrawnFov = Mathf.Lerp(DrawnFov, _targetFov, easeOut);

        var head = _headLine.Advance(nowUsec, drawTick).Origin;
        var forwardGodot = ForwardFromAngles(YawRad, PitchRad);
        var basis = BasisFromAngles(YawRad, PitchRad);
        var right = basis.X;
        // The camera sits behind the head along the aim, offset sideways along the level right
        // axis and straight up by the height.
        var pose = head - forwardGodot * _drawnBehind + right * _drawnSide + Vector3.Up * _drawnHeight;

        fov = DrawnFov;
        guestForward = GodotToGuest(forwardGodot);
        return new Transform3D(basis, pose);
    }

    /// <summary>Non-finite limits and limits of 1 degree or less fall back to the default; the rest
    /// are capped at 89 degrees.</summary>
    private static float NormalizePitchLimit(float degrees)
    {
        // The negated test also rejects NaN, and the finite check rejects +infinity. For example,
        // 0.5 gives 30, and 120 gives 89.
        if (!(degrees > 1f) || !float.IsFinite(degrees)) return DefaultPitchLimitDegrees;
        return MathF.Min(degrees, 89f);
    }

    /// <summary>
    /// Maps into (-pi, pi]; for example, 270 degrees becomes -90.
    /// </summary>
    private static double WrapAngle(double rad) { return Math.Atan2(Math.Sin(rad), Math.Cos(rad)); }
}
