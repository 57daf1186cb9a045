using Peldelix.Core;

namespace Peldelix.Animations;

/// <summary>
/// One state's movement parameters: the speed and turn limits the physics step applies per state.
/// A parameter the state does not set is <see langword="null"/>.
/// </summary>
public sealed class LocomotionMovementParams
{
    /// <summary>
    /// A state leaves these two unset unless its table holds them.
    /// </summary>
    public float? MinControlMagForMovement { get; init; }
    public float? MinVelMagForMovement { get; init; }

    /// <summary>The turn speed cap while standing.</summary>
    public float? MaxTurnSpeedStatic { get; init; }

    /// <summary>The turn speed cap while running.</summary>
    public float? MaxTurnSpeedRunning { get; init; }

    /// <summary>The move-speed ceiling.</summary>
    public float? MaxSpeed { get; init; }

    /// <summary>The lateral speed ceiling while standing.</summary>
    public float? MaxSpeedLateralStatic { get; init; }

    /// <summary>The lateral speed ceiling while running.</summary>
    public float? MaxSpeedLateralRunning { get; init; }

    /// <summary>The sprint multiplier on these speeds.</summary>
    public float? SprintSpeedMultiplier { get; init; }

    /// <summary>The speed fraction at which a sprint ends.</summary>
    public float? SprintTerminationSpeedFraction { get; init; }

    /// <summary>The friction coefficient.</summary>
    public float? FrictionCoefficient { get; init; }

    /// <summary>
    /// Reads the parameters from a table by their property names; a missing table leaves every
    /// parameter unset.
    /// </summary>
    public static LocomotionMovementParams From(Engine_LuaTable? table)
    {
        // A null table leaves every field unset, so Over then takes every value from the layer
        // underneath.
        if (table is null)
        {
            return new LocomotionMovementParams();
        }

        // The table keys are the property names themselves, so renaming a property changes which
        // key is read.
        return new LocomotionMovementParams
        {
            MinControlMagForMovement = Optional(table, nameof(MinControlMagForMovement)),
            MinVelMagForMovement = Optional(table, nameof(MinVelMagForMovement)),
            MaxTurnSpeedStatic = Optional(table, nameof(MaxTurnSpeedStatic)),
            MaxTurnSpeedRunning = Optional(table, nameof(MaxTurnSpeedRunning)),
            MaxSpeed = Optional(table, nameof(MaxSpeed)),
            SprintSpeedMultiplier = Optional(table, nameof(SprintSpeedMultiplier)),
            SprintTerminationSpeedFraction = Optional(table, nameof(SprintTerminationSpeedFraction)),
            FrictionCoefficient = Optional(table, nameof(FrictionCoefficient)),
            MaxSpeedLateralStatic = Optional(table, nameof(MaxSpeedLateralStatic)),
            MaxSpeedLateralRunning = Optional(table, nameof(MaxSpeedLateralRunning)),
        };
    }

    /// <summary>
    /// Takes each parameter from this instance and falls back to <paramref name="under"/> where this one
    /// leaves it unset.
    /// </summary>
    public LocomotionMovementParams Over(LocomotionMovementParams under)
    {
        // This instance wins field by field. For example, a MaxSpeed of null over 6 gives 6, and 4
        // over 6 gives 4. A field that is unset in both stays null.
        return new LocomotionMovementParams
        {
            MinControlMagForMovement = MinControlMagForMovement ?? under.MinControlMagForMovement,
            MinVelMagForMovement = MinVelMagForMovement ?? under.MinVelMagForMovement,
            MaxTurnSpeedStatic = MaxTurnSpeedStatic ?? under.MaxTurnSpeedStatic,
            MaxTurnSpeedRunning = MaxTurnSpeedRunning ?? under.MaxTurnSpeedRunning,
            MaxSpeed = MaxSpeed ?? under.MaxSpeed,
            SprintSpeedMultiplier = SprintSpeedMultiplier ?? under.SprintSpeedMultiplier,
            SprintTerminationSpeedFraction = SprintTerminationSpeedFraction ?? under.SprintTerminationSpeedFraction,
            FrictionCoefficient = FrictionCoefficient ?? under.FrictionCoefficient,
            MaxSpeedLateralStatic = MaxSpeedLateralStatic ?? under.MaxSpeedLateralStatic,
            MaxSpeedLateralRunning = MaxSpeedLateralRunning ?? under.MaxSpeedLateralRunning,
        };
    }

    private static float? Optional(Engine_LuaTable table, string key)
    {
        // Only a double is taken. A missing key or a value of any other type, such as a string,
        // reads as unset. A double beyond the float range becomes infinity.
        return table.Get(key) is double value ? (float?)value : null;
    }
}
