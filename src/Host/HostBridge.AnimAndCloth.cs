/*
 * Immutable value records that carry animation leaves, worn items, post-processing operations and
 * cloth piece state across the host bridge. Each type is a positional readonly record struct that
 * redeclares its parameters as init-only properties, so callers can build new values with `with`
 * expressions and compare them by value. Fields that hold arrays or lists are compared by
 * reference, and copies share the same collection instance.
 */
using System.Collections.Generic;
using Godot;

namespace Peldelix.Host;

public static partial class HostBridge
{
    /// <summary>
    /// Callers must supply every parameter through RecordCurrent. Network, IsWinner and IsRunner
    /// are optional and default to false. The properties below take their initial values from the
    /// matching parameters, so they replace the compiler-generated ones and keep the same names for
    /// deconstruction.
    /// </summary>
    public readonly record struct GuestAnimLeaf(
        uint Key,
        float Time,
        float PreviousTime,
        float Weight,
        bool Loop,
        bool Additive,
        int Priority,
        int Track,
        uint Uid,
        float BlendIn,
        float BlendOut,
        bool Overlay,
        uint Mask,
        uint PriorityMask,
        float RecordPrevious,
        float RecordCurrent,
        bool Network = false,
        bool IsWinner = false,
        bool IsRunner = false)
    {
        public uint Key { get; init; } = Key;
        public float Time { get; init; } = Time;
        public float PreviousTime { get; init; } = PreviousTime;
        public float Weight { get; init; } = Weight;
        public bool Loop { get; init; } = Loop;
        public bool Additive { get; init; } = Additive;
        public int Priority { get; init; } = Priority;
        public int Track { get; init; } = Track;
        public uint Uid { get; init; } = Uid;
        public float BlendIn { get; init; } = BlendIn;
        public float BlendOut { get; init; } = BlendOut;
        public bool Overlay { get; init; } = Overlay;
        public uint Mask { get; init; } = Mask;
        public uint PriorityMask { get; init; } = PriorityMask;
        public float RecordPrevious { get; init; } = RecordPrevious;
        public float RecordCurrent { get; init; } = RecordCurrent;
        public bool Network { get; init; } = Network;
        public bool IsWinner { get; init; } = IsWinner;
        public bool IsRunner { get; init; } = IsRunner;
    }

    /// <summary>
    /// Equality compares all three fields, so two items with the same Hash but different Female or
    /// Open flags are unequal.
    /// </summary>
    public readonly record struct GuestWornItem(uint Hash, bool Female, bool Open)
    {
        public uint Hash { get; init; } = Hash;
        public bool Female { get; init; } = Female;
        public bool Open { get; init; } = Open;
    }

    /// <summary>
    /// Record equality compares Targets by array reference, not by element. Two ops with identical
    /// quaternions in separate arrays are unequal, and a `with` copy keeps the same array.
    /// </summary>
    public readonly record struct GuestPostOp(
        uint RecordUid,
        int Kind,
        int Mode,
        float Weight,
        float RecordWeight,
        Quaternion[] Targets)
    {
        public uint RecordUid { get; init; } = RecordUid;
        public int Kind { get; init; } = Kind;
        public int Mode { get; init; } = Mode;
        public float Weight { get; init; } = Weight;
        public float RecordWeight { get; init; } = RecordWeight;
        public Quaternion[] Targets { get; init; } = Targets;
    }

    /// <summary>
    /// AimBones, LookBones and Ops are reference types. Copying this struct copies only the
    /// references, so changes to a list or array show in every copy.
    /// </summary>
    public readonly record struct GuestPostOps(
        bool AimOn,
        bool LookOn,
        int[] AimBones,
        int[] LookBones,
        List<GuestPostOp> Ops)
    {
        public bool AimOn { get; init; } = AimOn;
        public bool LookOn { get; init; } = LookOn;
        public int[] AimBones { get; init; } = AimBones;
        public int[] LookBones { get; init; } = LookBones;
        public List<GuestPostOp> Ops { get; init; } = Ops;
    }

    /// <summary>
    /// One engine clothing piece's render state, read by the guest while a downloaded
    /// simulation core has nothing to read from GPU memory (the .NET host simulates
    /// on the CPU and has no compute API through Godot).  <see cref="Drawn"/> piece
    /// keys index cloth simulators like draw keys do; skinned simulate keys index
    /// skinned part data.
    /// </summary>
    public readonly partial record struct GuestClothPiece(
        uint Key,
        uint Model,
        int Slot,
        bool Skinned,
        bool Drawn,
        int VertexCount,
        uint Sequence,
        int PoseCount)
    {
        /// <summary>
        /// Only the first five parameters are redeclared here. For VertexCount, Sequence and
        /// PoseCount, the compiler generates init-only properties if no part of the partial
        /// declaration defines them.
        /// </summary>
        public uint Key { get; init; } = Key;
        public uint Model { get; init; } = Model;
        public int Slot { get; init; } = Slot;
        public bool Skinned { get; init; } = Skinned;
        public bool Drawn { get; init; } = Drawn;
    }
}
