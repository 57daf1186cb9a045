using Godot;

namespace Peldelix.Animations;

/// <summary>
/// One frame's worth of input the blend engine needs to compute locomotion blending.
/// This is intentionally a pure data type — no Godot node, no scene tree — so the
/// engine itself stays unit-testable and the runtime can compute these values however
/// it likes.
/// </summary>
/// <param name="Velocity">Desired move velocity in LOCAL space. From movement intent.</param>
/// <param name="Facing">Which direction the velocity is measured against. The engine projects velocity onto this to get signed speed.</param>
/// <param name="MaxSpeedInDirection">Maximum signed speed along Facing — used as the run cap. From MotionClamper.</param>
/// <param name="StanceAvailable">Whether the entity has a CombatPose clip at all. Anything stance-related short-circuits if false.</param>
/// <param name="UseCombatPose">Whether the entity is currently in the combat stance.</param>
/// <param name="Goofy">Whether the combat stance is the opposite of Avalon's natural one.</param>
/// <param name="Blocking">Whether the entity is holding a block. ORs against UseCombatPose so blocking forces the stance.</param>
/// <param name="MovingViaAction">Whether movement is currently driven by an action (dash/roll). Forces the standing weight target to 1.</param>
public readonly record struct BipedLocomotionInput(
    Vector3 Velocity,
    Vector3 Facing,
    float MaxSpeedInDirection,
    bool StanceAvailable,
    bool UseCombatPose,
    bool Goofy,
    bool Blocking,
    bool MovingViaAction);
