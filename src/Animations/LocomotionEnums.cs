/*
 * Enumerations for biped locomotion: pose slots, blend, footing, stance, transition and outcome
 * kinds, and a flags set of confinement directions.
 */
using System;

namespace Peldelix.Animations;

public enum BipedPoseSlot
{
    Pose,
    CombatPose,
    CombatPoseGoofy,
    CombatPoseToNeutral,
    CombatPoseGoofyToNeutral,
}

public enum LocomotionAnimBlend
{
    Null,
    Blend,
    MatchFooting,
}

public enum LocomotionCombatState
{
    Null,
    NotSet,
    Set,
}

/// <summary>
/// Each direction holds its own bit, so directions combine with |. For example, Front | Left is 5,
/// and All is 31, the sum 1+2+4+8+16 of every bit.
/// </summary>
[Flags]
public enum LocomotionConfinement
{
    None = 0,
    Front = 1,
    Back = 2,
    Left = 4,
    Right = 8,
    BackCliffEdge = 16,
    All = 31,
}

public enum LocomotionFootMatch
{
    Null,
    Absolute,
    Relative,
}

public enum LocomotionOutcome
{
    Held,
    Revalidated,
    Changed,
    NoCandidate,
}

public enum LocomotionSource
{
    FollowGuest,
    HostMachine,
}

public enum LocomotionStance
{
    Null,
    Neutral,
    Regular,
    Goofy,
}

public enum LocomotionTransition
{
    Null,
    Rotation,
    TranslationAccelerate,
    TranslationDecelerate,
    MatchFooting,
}
