/*
 * Declares immutable record structs for level start, current level and level change data, a
 * mouse-look snapshot with bit-flag accessors, and guest thread details.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using Godot.Collections;

namespace Peldelix.Host;

public static partial class HostBridge
{
    public readonly partial record struct SceneStream;

    public readonly record struct StartLevel(string World, string Level, string Entrance);
    public readonly record struct CurrentLevel(string World, string Level, string Entrance, uint Key);
    public readonly record struct LevelChange(string World, string Level, string Entrance, uint State, uint TravelType, bool FullLoad);
    /// <summary>
    /// HeadGuest and Flags have defaults, so callers may omit them; a Flags of 0 makes all three
    /// flag properties false.
    /// </summary>
    public readonly record struct MouseLookState(
        uint Sequence,
        uint Tick,
        double Posted,
        double Taken,
        double Absorbed,
        double PostedPitch,
        double TakenPitch,
        double AbsorbedPitch,
        float Factor,
        Vector3 Pivot,
        int Mode,
        uint Flicks,
        float PitchLimit,
        uint Aim,
        Vector3 HeadGuest = default,
        uint Flags = 0)
    {
        /// <summary>
        /// Reads only Pivot's X component; Y and Z are ignored here.
        /// </summary>
        public float PivotMetres => Pivot.X;

        /// <summary>
        /// Each flag property tests one bit, e.g. Flags 5 (bits 1 and 4) gives LookInverted and
        /// HasHead true, HostAimApplied false.
        /// </summary>
        public bool LookInverted => (Flags & 1u) != 0;

        public bool HostAimApplied => (Flags & 2u) != 0;

        public bool HasHead => (Flags & 4u) != 0;
    }

    public readonly partial record struct GuestThreadInfo(
        uint Tid,
        bool IsGuestThread,
        bool IsMainThread,
        bool Running,
        int Priority,
        uint Cpu,
        uint R1,
        uint Lr,
        string Name);
}
