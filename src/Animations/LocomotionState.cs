namespace Peldelix.Animations;

/// <summary>
/// One locomotion state: its name, its animations, the candidate states it may move on to, and the
/// ranges and gates that decide whether it is valid.
/// </summary>
public sealed class LocomotionState
{
    /// <summary>The state's <c>.state</c> file name.</summary>
    public required string Name { get; init; }

    /// <summary>Candidate animation names.</summary>
    public required IReadOnlyList<string> Anim { get; init; }

    /// <summary>The candidate state names tested each step, in file order.</summary>
    public required IReadOnlyList<string> States { get; init; }

    /// <summary>Blend-in time of the candidate animations.</summary>
    public float BlendInTime { get; init; }

    /// <summary>Area the velocity must lie in when the state is a candidate.</summary>
    public LocomotionArea VelocityArea { get; init; }

    /// <summary>Area the control must lie in when the state is a candidate.</summary>
    public LocomotionArea ControlArea { get; init; }

    /// <summary>Area the velocity must lie in while the state is current.</summary>
    public LocomotionArea TerminationVelocityArea { get; init; }

    /// <summary>Area the control must lie in while the state is current.</summary>
    public LocomotionArea TerminationControlArea { get; init; }

    /// <summary>Target-facing angle range in degrees.</summary>
    public LocomotionRange TargetFacingAngles { get; init; }

    /// <summary>Target-facing angle range in degrees while the state is current.</summary>
    public LocomotionRange TerminationTargetFacingAngles { get; init; }

    /// <summary>Vertical velocity range, relative to the maximum speed.</summary>
    public LocomotionRange VerticalVelocityRange { get; init; }

    /// <summary>Vertical velocity range while the state is current.</summary>
    public LocomotionRange TerminationVerticalVelocityRange { get; init; }

    /// <summary>The combat state the state requires.</summary>
    public LocomotionCombatState CombatState { get; init; }

    /// <summary>The stance the state requires.</summary>
    public LocomotionStance Stance { get; init; }

    /// <summary>How the state is left.</summary>
    public LocomotionTransition TransitionType { get; init; }

    /// <summary>The feet match type of the state.</summary>
    public LocomotionFootMatch FootMatchType { get; init; }

    /// <summary>The animation blend type; see <see cref="LocomotionAnimBlend.MatchFooting"/>.</summary>
    public LocomotionAnimBlend AnimBlendType { get; init; }

    /// <summary>Control-mode gate.</summary>
    public LocomotionConfinement Confinement { get; init; }

    /// <summary>
    /// Whether an idle state may be used while the character is looking around.
    /// </summary>
    public bool AllowLooking { get; init; } = true;

    /// <summary>Whether a child character may use the state.</summary>
    public bool AvailableToChild { get; init; } = true;

    /// <summary>Seconds a candidate must hold before it is entered; below zero means at once.</summary>
    public float ValidTime { get; init; } = -1f;

    /// <summary>Pose tolerance for feet matching.</summary>
    public float FeetMatchPoseTolerance { get; init; } = 1f;

    /// <summary>Whether the control and velocity areas and the facing range also apply mirrored.</summary>
    public bool Symmetrical { get; init; }

    /// <summary>Whether the state is an idle state.</summary>
    public bool IdleState { get; init; }

    /// <summary>
    /// Whether <see cref="Confinement"/> must match exactly rather than share a flag with the
    /// character's confinement.
    /// </summary>
    public bool ExactConfinement { get; init; }

    /// <summary>Per-state movement parameters, read by the physics step.</summary>
    public LocomotionMovementParams MovementParams { get; init; } = new();

    /// <summary>Whether the state set the field at all.</summary>
    public bool Has(string field)
    {
        // The comparison is on exact field names. This is the only way to tell a default from a
        // stated value, since fields such as ValidTime at -1 or AllowLooking at true look the same
        // either way.
        return Stated.Contains(field);
    }

    /// <summary>
    /// The fields the state text set.
    /// </summary>
    public required HashSet<string> Stated { get; init; }

    /// <summary>The state's name.</summary>
    public override string ToString()
    {
        // States appear by name in string output and interpolation.
        return Name;
    }
}
