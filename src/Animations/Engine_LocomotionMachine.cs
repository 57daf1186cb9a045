using Godot;

namespace Peldelix.Animations;

/// <summary>
/// The hero locomotion-state decision. Given the character's current state and this frame's control,
/// velocity, facing and vertical velocity, it tests the current state and the candidate states that
/// state names, and chooses whether to stay or which candidate to enter.
/// </summary>
public sealed class Engine_LocomotionMachine
{
    /// <summary>The state the machine falls back to before anything else selects one.</summary>
    public const string StartState = "HeroLocomotionStateIdle";

    /// <summary>
    /// A ValidTime below this, including the default of -1 and a value of 0, means a passing
    /// candidate is entered on the first step it passes.
    /// </summary>
    private const float ImmediateValidTime = 0.0001f;
    /// <summary>
    /// A MatchFooting current state fails its test once its clip time is within this much of the
    /// clip end. For example, with a clip length of 1.0 it fails from 0.9998 on.
    /// </summary>
    private const float TransitionEndEpsilon = 0.0002f;

    /// <summary>
    /// Seconds that each candidate has passed its test in a row, keyed by state name. A failing
    /// step sets the entry back to zero.
    /// </summary>
    private readonly Dictionary<string, float> _dwell = new(StringComparer.Ordinal);
    /// <summary>
    /// Reused on every step and cleared before the candidates are tested.
    /// </summary>
    private readonly List<LocomotionState> _passing = [ ];

    public Engine_LocomotionMachine(LocomotionState? start = null)
    {
        // If the start state cannot be found, Current stays null, and Update tries the lookup
        // again on each call.
        Current = start ?? Engine_LocomotionStates.Find(StartState);
    }

    /// <summary>The state the machine is currently blending on.</summary>
    public LocomotionState? Current { get; private set; }

    /// <summary>Seconds since <see cref="Current"/> was entered.</summary>
    public float TimeInState { get; private set; }

    /// <summary>What the last <see cref="Update"/> did.</summary>
    public LocomotionOutcome LastOutcome { get; private set; }

    /// <summary>Copies the animation system's finished flag for the current clip.</summary>
    public bool CurrentAnimationFinished { get; set; }

    /// <summary>Copies the current animation system's clip time for <c>MatchFooting</c> exits.</summary>
    public float CurrentClipTime { get; set; }

    /// <summary>Copies the current animation system's clip length for <c>MatchFooting</c> exits.</summary>
    public float CurrentClipLength { get; set; }

    /// <summary>
    /// Optional gate for a candidate whose <c>AnimBlendType</c> is <c>MatchFooting</c>; receives the
    /// candidate and returns whether it is a valid entry. <see langword="null"/> means no footing gate,
    /// and such a state is then always a valid entry.
    /// </summary>
    public Func<LocomotionState, bool>? FootingGate { get; set; }

    /// <summary>Raised when the machine enters a new state, with the state it left and the one it entered.</summary>
    public event Action<LocomotionState?, LocomotionState>? Entered;

    /// <summary>Puts the machine back in its start state.</summary>
    public void Reset(LocomotionState? start = null)
    {
        Current = start ?? Engine_LocomotionStates.Find(StartState);
        TimeInState = 0f;
        CurrentAnimationFinished = false;
        // Clearing this stops a candidate from carrying held time into the new start state.
        _dwell.Clear();
    }

    /// <summary>
    /// One step of the selection. Advances time-in-state and time-in-candidate by <c>input.Delta</c>,
    /// tests every candidate named by the current state, then applies the selection branches.
    /// </summary>
    public LocomotionState? Update(in LocomotionInput input)
    {
        // With no state to test, the step returns null and reports NoCandidate without advancing
        // TimeInState.
        if (Current is null)
        {
            Current = Engine_LocomotionStates.Find(StartState);

            if (Current is null)
            {
                LastOutcome = LocomotionOutcome.NoCandidate;

                return null;
            }
        }

        TimeInState += input.Delta;

        var current = Current;

        // The current state is tested against its termination fields, so it can keep holding
        // outside the ranges that admit it as a candidate.
        var currentPasses = Test(current, input, isCurrent: true);

        _passing.Clear();

        // Candidates are tested in file order, and the first one that survives the checks below is
        // the one chosen. A name that does not resolve is skipped, and its dwell entry is left as
        // it was.
        foreach (var name in current.States)
        {
            var candidate = Engine_LocomotionStates.Find(name);

            if (candidate is null)
            {
                continue;
            }

            var passes = Test(candidate, input, isCurrent: false);

            // Held time grows only over consecutive passing steps. With a Delta of 0.04, three
            // passes in a row give 0.12, and one failure sets it back to 0.
            _dwell[name] = passes ? _dwell.GetValueOrDefault(name) + input.Delta : 0f;

            if (passes)
            {
                _passing.Add(candidate);
            }
        }

        foreach (var candidate in _passing)
        {
            // (1) A candidate with no transition type of its own is passed over while the current state
            // has one and still passes its own test.
            if (candidate.TransitionType == LocomotionTransition.Null
                && current.TransitionType != LocomotionTransition.Null
                && currentPasses)
            {
                continue;
            }

            // When the current state lists itself and passes as a candidate, it stays without
            // being re-entered. Later candidates are then not considered, and TimeInState keeps
            // running.
            if (string.Equals(candidate.Name, current.Name, StringComparison.Ordinal))
            {
                LastOutcome = LocomotionOutcome.Revalidated;

                return Current;
            }

            // (2) A candidate with a valid time of its own is entered only once it has held for longer
            // than that time.
            if (candidate.ValidTime >= ImmediateValidTime && Dwell(candidate.Name) <= candidate.ValidTime)
            {
                continue;
            }

            Enter(candidate);

            LastOutcome = LocomotionOutcome.Changed;

            return Current;
        }

        // (3) No candidate was entered; the outcome tells whether the current state still passes its test.
        LastOutcome = currentPasses ? LocomotionOutcome.Revalidated : LocomotionOutcome.Held;

        return Current;
    }

    /// <summary>
    /// The clip time and finished flag are reset so that the previous clip's values cannot fail the
    /// new state's first current-state test. Entered is raised after Current changes, so handlers
    /// see the new state.
    /// </summary>
    private void Enter(LocomotionState next)
    {
        var previous = Current;

        Current = next;
        TimeInState = 0f;
        CurrentAnimationFinished = false;
        CurrentClipTime = 0f;
        _dwell[next.Name] = 0f;

        Entered?.Invoke(previous, next);
    }

    private float Dwell(string name)
    {
        return _dwell.TryGetValue(name, out var value) ? value : 0f;
    }

    /// <summary>
    /// The per-state validity test. <paramref name="isCurrent"/> selects the current-state branch and,
    /// with it, the termination fields of the state.
    /// </summary>
    public bool Test(LocomotionState state, in LocomotionInput input, bool isCurrent)
    {
        // This check comes before any other, so it rejects such an idle state both as a candidate
        // and as the current state.
        if (state.IdleState && !state.AllowLooking && input.IsLooking)
        {
            return false;
        }

        if (isCurrent)
        {
            // A current idle state holds until its animation finishes, whatever the ranges below
            // say.
            if (state.IdleState && !CurrentAnimationFinished)
            {
                return true;
            }

            // Any other current state ends as soon as its animation finishes.
            if (CurrentAnimationFinished)
            {
                return false;
            }
        }

        if (input.IsChild && !state.AvailableToChild)
        {
            return false;
        }

        // A clip length of zero or less turns this end-of-clip check off.
        if (state.TransitionType == LocomotionTransition.MatchFooting
            && isCurrent
            && CurrentClipLength > 0f
            && CurrentClipTime >= CurrentClipLength - TransitionEndEpsilon)
        {
            return false;
        }

        // A MaxSpeed of zero or less gives 0 here, so the vertical speed and the velocity
        // magnitude both test as 0. For example, with a MaxSpeed of 5, a vertical velocity of -2.5
        // tests as -0.5.
        var inverseMaxSpeed = input.MaxSpeed > 0f ? 1f / input.MaxSpeed : 0f;
        var verticalRange = isCurrent ? state.TerminationVerticalVelocityRange : state.VerticalVelocityRange;

        // The bounds are inclusive here, while the facing and area checks are strict.
        if (!verticalRange.ContainsInclusive(input.VerticalVelocity * inverseMaxSpeed))
        {
            return false;
        }

        if (state.Confinement != LocomotionConfinement.None)
        {
            // An exact match needs the whole flag value to be equal; otherwise one shared flag is
            // enough. A state whose confinement is None skips this check.
            var confined = state.ExactConfinement
                ? input.Confinement == state.Confinement
                : (input.Confinement & state.Confinement) != 0;

            if (!confined)
            {
                return false;
            }
        }

        // A state with combat state None accepts any combat state, and one with the Neutral stance
        // accepts any stance.
        if (state.CombatState != LocomotionCombatState.Null && state.CombatState != input.CombatState)
        {
            return false;
        }

        if (state.Stance != LocomotionStance.Neutral && input.Stance != state.Stance)
        {
            return false;
        }

        var facingRange = isCurrent ? state.TerminationTargetFacingAngles : state.TargetFacingAngles;

        if (!InFacing(facingRange, input.TargetFacingAngle, state.Symmetrical))
        {
            return false;
        }

        var controlArea = isCurrent ? state.TerminationControlArea : state.ControlArea;

        if (!InArea(controlArea, input.ControlMagnitude, input.ControlAngle, state.Symmetrical))
        {
            return false;
        }

        var velocityArea = isCurrent ? state.TerminationVelocityArea : state.VelocityArea;

        if (!InArea(velocityArea, input.VelocityMagnitude * inverseMaxSpeed, input.VelocityAngle, state.Symmetrical))
        {
            return false;
        }

        // The footing gate is asked only about candidates whose AnimBlendType is MatchFooting. It
        // is never asked about the current state.
        if (isCurrent || state.AnimBlendType != LocomotionAnimBlend.MatchFooting)
        {
            return true;
        }

        return FootingGate?.Invoke(state) ?? true;
    }

    // A symmetrical state also accepts the mirrored angle.
    private static bool InArea(LocomotionArea area, float magnitude, float angle, bool symmetrical)
    {
        return area.Contains(magnitude, angle) || (symmetrical && area.Contains(magnitude, -angle));
    }

    // The range is in degrees, the angle in radians; a symmetrical state also accepts the mirrored range.
    private static bool InFacing(LocomotionRange range, float angle, bool symmetrical)
    {
        var min = Mathf.DegToRad(range.Min);
        var max = Mathf.DegToRad(range.Max);

        if (angle > min && angle < max)
        {
            return true;
        }

        // For example, a range of 30 to 90 degrees also accepts angles strictly between -90 and
        // -30 degrees.
        return symmetrical && angle < -min && angle > -max;
    }
}
