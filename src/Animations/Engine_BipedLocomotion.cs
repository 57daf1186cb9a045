using System;
using Godot;

namespace Peldelix.Animations;

/// <summary>
/// Format-agnostic biped locomotion blend engine. Computes posture/walk/run weights,
/// the per-mode slow alphas for lower-body interpolation, and the running time clocks
/// for the three locomotion modes (Pose, Walk, Run).
///
/// Inputs cross the boundary as a single <see cref="BipedLocomotionInput"/> record so
/// no Godot scene-tree types leak in. Movement intent and MotionClamper outputs are
/// computed by the runtime/entity layer and passed in.
///
/// Anim-format-specific descriptions (which lower-body anim names per mode, cached
/// foot-contact times) are computed by the caller and bundled into a
/// <see cref="AnimForge_BipedLocomotion{TAnim}"/> for the pose function. The engine
/// only owns timing/weights/alphas.
/// </summary>
public sealed class Engine_BipedLocomotion
{
    /// <summary>
    /// Event name that marks a left-foot plant in the animations.
    /// </summary>
    public const string LeftFootDownEvent = "FOOT_PLANT LEFT_FOOT_DOWN";

    /// <summary>Weight given to the previous value in weight transitions. (old*3 + new) / 4.</summary>
    private const float WeightSmoothing = 3.0f;

    /// <summary>
    /// Slight phase bump past the cached foot-contact time so the foot doesn't briefly
    /// retreat as the cursor crosses it. Added by the constructor when seeding the clocks.
    /// </summary>
    private const float PhaseOffset = 0.005f;

    /// <summary>Below this world speed, velocity-direction is unreliable — assume on-axis.</summary>
    private const float MinSpeedForDirection = 0.005f;

    /// <summary>Skip the spectrum normalisation while max-speed is effectively zero.</summary>
    private const float MinUsableMaxSpeed = 0.001f;

    /// <summary>How close to expired we treat the combat-pose transition timer as done.</summary>
    private const float TransitionEndEpsilon = 0.001f;

    private readonly float _walkDuration;
    private readonly float _runDuration;
    private readonly float _combatPoseToNeutralDuration;
    private readonly float _combatPoseGoofyToNeutralDuration;

    // ----- Combat-pose transition state (engine-owned, no scene tree) -----
    private bool _useCombatPose;
    private bool _transitionToNeutral;
    private bool _transitionGoofyToNeutral;
    private float _transitionTime;

    /// <summary>
    /// Constructs the engine.
    ///
    /// Walk and run clocks are seeded from the cached foot-contact times so the first
    /// frame already lands in-swing instead of lifting out of the track's plant.
    /// </summary>
    /// <param name="walkDuration">Walk clip length in seconds.</param>
    /// <param name="runDuration">Run clip length in seconds.</param>
    /// <param name="walkLeftFootDown">
    /// Time of the left-foot-down event in the walk clip, or -1 when the clip has no
    /// marked contact. Negative values count as 0; <see cref="PhaseOffset"/> is added here.
    /// </param>
    /// <param name="runLeftFootDown">Same as above but for the run clip.</param>
    /// <param name="combatPoseToNeutralDuration">
    /// Length of the combat-pose → neutral transition clip in seconds. 0 makes the
    /// transition end almost at once. Only used when <see cref="BipedLocomotionInput.StanceAvailable"/>.
    /// </param>
    /// <param name="combatPoseGoofyToNeutralDuration">
    /// Same as above but for the outgoing transition out of goofy combat posture.
    /// Normal stance has no goofy to neutral transition, so callers may leave this 0.
    /// </param>
    public Engine_BipedLocomotion(
        float walkDuration,
        float runDuration,
        float walkLeftFootDown,
        float runLeftFootDown,
        float combatPoseToNeutralDuration = 0f,
        float combatPoseGoofyToNeutralDuration = 0f)
    {
        _walkDuration = walkDuration;
        _runDuration = runDuration;
        _combatPoseToNeutralDuration = combatPoseToNeutralDuration;
        _combatPoseGoofyToNeutralDuration = combatPoseGoofyToNeutralDuration;
        // For example, a contact at 0.4 s seeds 0.405. A missing contact (-1) seeds 0.005.
        WalkTime = Math.Max(walkLeftFootDown, 0.0f) + PhaseOffset;
        RunTime = Math.Max(runLeftFootDown, 0.0f) + PhaseOffset;

        // Standing posture starts at full weight so the very first Update doesn't
        // snap into walk/run before the smoothing has had a chance to ease in.
        PoseWeight = 1.0f;
        WalkWeight = 0.0f;
        RunWeight = 0.0f;
    }

    // ---- Smoothed weights ------------------------------------------------

    public float PoseWeight  { get; private set; }
    public float WalkWeight  { get; private set; }
    public float RunWeight   { get; private set; }

    // ---- Cursor clocks (seconds; not bounded to clip length) -------------

    public float PoseTime    { get; private set; }
    public float WalkTime    { get; private set; }
    public float RunTime     { get; private set; }

    // ---- Derived alphas (recomputed every Update) ------------------------

    /// <summary>A-vs-B slow alpha computed from PoseWeight + WalkWeight, range [0, 1].</summary>
    public float SlowAlphaA  { get; private set; } = 1.0f;
    /// <summary>A-vs-B slow alpha computed from WalkWeight + RunWeight, range [0, 1].</summary>
    public float SlowAlphaB  { get; private set; }

    /// <summary>A-vs-B total alpha computed from (Pose+Walk) + Run, range [0, 1].</summary>
    public float TotalAlphaA { get; private set; } = 1.0f;
    /// <summary>A-vs-B total alpha computed from Run only (PoseWeight + WalkWeight cancel).</summary>
    public float TotalAlphaB { get; private set; }

    /// <summary>Which combat-pose clip should drive upper body and primary outside animation select.</summary>
    public BipedPoseSlot PoseSlot { get; private set; }

    /// <summary>Current combat-pose transition timer. Reset to zero whenever the combat stance is left.</summary>
    public float TransitionTime => _transitionTime;

    /// <summary>Last locomotion speed against max speed, including movement-via-action frames.</summary>
    public float SpeedFraction { get; private set; }

    // ---- Update ----------------------------------------------------------

    /// <summary>
    /// Advances clocks, smooths weights, and resolves the combat-pose transition state
    /// machine. Engine-only — no anim orchestration. Read the public properties for the
    /// per-frame results, then call into your <see cref="AnimForge_BipedLocomotion{TAnim}"/>
    /// to apply them.
    /// </summary>
    /// <param name="input">Per-frame inputs — see <see cref="BipedLocomotionInput"/>.</param>
    /// <param name="delta">Frame delta in seconds.</param>
    public void Update(in BipedLocomotionInput input, float delta)
    {
        Vector3 speed = Flatten(input.Velocity);
        Vector3 direction = Flatten(input.Facing);

        float length = speed.Length();
        // Below 0.005 the direction is ignored and the speed counts as forward.
        float sign = 1.0f;
        if (length > MinSpeedForDirection)
            sign = speed.Dot(direction) / length;
        float directional = length * sign;

        // Skip weight math out-of-band: it'd blow up if MaxSpeedInDirection is zero.
        if (input.MaxSpeedInDirection <= MinUsableMaxSpeed)
            return;

        // For example, a directional speed of 2 against a max of 4 gives 0.5.
        float speedFraction = Math.Clamp(directional / input.MaxSpeedInDirection, 0.0f, 1.0f);
        SpeedFraction = speedFraction;

        // ----- Resolve combat-pose stance + transition state -----
        bool blendCombatPose = false;
        bool blendGoofy = false;
        if (input.StanceAvailable)
        {
            blendCombatPose = input.UseCombatPose;
            blendGoofy = input.Goofy;

            // Leaving the stance is detected against last frame's resolved stance, blocking
            // included. The Goofy flag picks which transition plays, and both share one timer,
            // reset here.
            if (!blendCombatPose && _useCombatPose)
            {
                if (blendGoofy)
                    _transitionGoofyToNeutral = true;
                else
                    _transitionToNeutral = true;
                _transitionTime = 0.0f;
            }
        }

        // ----- Smoothed weight targets -----
        float poseTarget = 1.0f / (1.0f + speedFraction * 50.0f);
        float walkTarget = 3.5f * speedFraction * MathF.Exp(-10.0f * ((speedFraction - 0.2f) * (speedFraction - 0.2f)));
        float runTarget  = speedFraction * speedFraction;

        if (input.MovingViaAction)
        {
            poseTarget = 1.0f;
            walkTarget = 0.0f;
            runTarget = 0.0f;
        }

        // Smoothing is per frame, not per second. From 1 toward 0 it goes 0.75, 0.5625, 0.42 and
        // so on.
        PoseWeight = Smooth(PoseWeight, poseTarget);
        WalkWeight = Smooth(WalkWeight, walkTarget);
        RunWeight  = Smooth(RunWeight,  runTarget);

        // ----- Phase clocks -----
        float tanh = MathF.Tanh(3.0f * speedFraction);
        // Scaling walk by walkDuration / runDuration makes both clips finish a cycle in the same
        // real time. For example, with a 1.2 s walk and a 0.8 s run the scale is 1.5. A zero run
        // length falls back to 1.
        float walkPhaseScale = _runDuration > 0.0f ? _walkDuration / _runDuration : 1.0f;

        PoseTime += delta;
        WalkTime += delta * tanh * walkPhaseScale;
        RunTime  += delta * tanh;

        // This runs after a transition may have started above, so its first frame already adds
        // delta.
        AdvanceTransition(delta);

        // ----- Derived alphas -----
        float slowSum = PoseWeight + WalkWeight;
        SlowAlphaA = PoseWeight / slowSum;
        SlowAlphaB = 1.0f - SlowAlphaA;

        float totalSum = slowSum + RunWeight;
        TotalAlphaA = slowSum / totalSum;
        TotalAlphaB = 1.0f - TotalAlphaA;

        // ----- Final stance resolution: blocking forces in stance -----
        if (!blendCombatPose && input.Blocking)
            blendCombatPose = true;

        // ----- Pose-slot state machine -----
        PoseSlot = ResolveSlot(blendCombatPose, blendGoofy);

        _useCombatPose = blendCombatPose;
    }

    private void AdvanceTransition(float delta)
    {
        if (!_transitionGoofyToNeutral && !_transitionToNeutral)
            return;

        _transitionTime += delta;

        // The goofy transition is checked first. While it runs, a pending neutral transition
        // waits.
        if (_transitionGoofyToNeutral)
        {
            // The epsilon ends a 0.5 s transition once the timer passes 0.499. A zero duration
            // ends on the first advance.
            if (_transitionTime > _combatPoseGoofyToNeutralDuration - TransitionEndEpsilon)
                _transitionGoofyToNeutral = false;
            return;
        }

        if (_transitionTime > _combatPoseToNeutralDuration - TransitionEndEpsilon)
            _transitionToNeutral = false;
    }

    private BipedPoseSlot ResolveSlot(bool useCombatPose, bool goofy)
    {
        // Running transitions override the requested stance, so re-entering combat pose shows the
        // transition until it expires.
        if (_transitionGoofyToNeutral)
            return BipedPoseSlot.CombatPoseGoofyToNeutral;
        if (_transitionToNeutral)
            return BipedPoseSlot.CombatPoseToNeutral;

        if (useCombatPose)
            return goofy ? BipedPoseSlot.CombatPoseGoofy : BipedPoseSlot.CombatPose;

        return BipedPoseSlot.Pose;
    }

    /// <summary>(old*3 + new) / 4 — pulls the previous value toward the new target by 25% per frame.</summary>
    private static float Smooth(float current, float target)
        => (current * WeightSmoothing + target) / (WeightSmoothing + 1.0f);

    /// <summary>
    /// Zeroing Z limits speed and facing to the local X/Y plane, so Z motion never affects
    /// blending.
    /// </summary>
    private static Vector3 Flatten(Vector3 value)
        => new(value.X, value.Y, 0.0f);

    /// <summary>
    /// Returns the raw timestamp of the animation event named <see cref="LeftFootDownEvent"/> within
    /// the supplied clip, or -1 when the clip is null or the event isn't present.
    ///
    /// The engine constructor adds <see cref="PhaseOffset"/> to the value passed in.
    /// </summary>
    public static float LeftFootDownTime(AnimClip? clip)
    {
        if (clip == null) return -1.0f;
        // Only an ordinal, exact name match counts, and the first matching event wins.
        foreach (AnimEvent evt in clip.Events)
            if (string.Equals(evt.Name, LeftFootDownEvent, StringComparison.Ordinal))
                return evt.Time;
        return -1.0f;
    }
}
