namespace Peldelix.Animations;

/// <summary>
/// The character state a locomotion-state test reads.
/// </summary>
public readonly record struct LocomotionInput(
    float ControlMagnitude,
    float ControlAngle,
    float VelocityMagnitude,
    float VelocityAngle,
    float VerticalVelocity,
    float MaxSpeed,
    float Delta,
    float TargetFacingAngle,
    LocomotionStance Stance,
    LocomotionConfinement Confinement,
    LocomotionCombatState CombatState,
    bool IsChild,
    bool IsLooking);
