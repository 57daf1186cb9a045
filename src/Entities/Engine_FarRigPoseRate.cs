using System;

namespace Peldelix.Entities;

/// <summary>Shared far-rig pose gate: max reread and max mirror rewrite per distinct address.</summary>
public static class Engine_FarRigPoseRate
{
    /// <summary>Lowest accepted rate.</summary>
    public const float MinHz = 4.0f;

    /// <summary>Highest accepted rate.</summary>
    public const float MaxHz = 30.0f;

    /// <summary>Clamp external setting into [MinHz,MaxHz]; non-finite and <= 0 give 0.</summary>
    public static float Clamp(float hz)
        => float.IsFinite(hz) && hz > 0f ? Math.Clamp(hz, MinHz, MaxHz) : 0f;

    /// <summary>Per-address phase in [0,1), hashed from the address.</summary>
    public static double Phase(uint address)
    {
        // Mixing sends neighbouring addresses to unrelated phases, so their refreshes land on
        // different ticks.
        uint h = (address ^ (address >> 16)) * 2246822507u;   // MurmurHash3 finalizer constants
        uint h2 = (h ^ (h >> 13)) * 3266489909u;
        h2 ^= h2 >> 16;
        // Dividing by 2^32 keeps every uint result below 1.
        return h2 / 4294967296.0;                            // [0,1)
    }

    /// <summary>Whether a tick at hz, shifted by phase, falls between from and to.</summary>
    public static bool Crossed(double from, double to, float hz, double phase)
        => Math.Floor(to * hz + phase) != Math.Floor(from * hz + phase);

    /// <summary>Spread off reproduces the single-global-threshold rhythm; spread on is same average rate.</summary>
    public static bool Due(bool tickStep, double from, double to, float hz, bool spread, uint address,
        ulong sinceWriteMs) =>
        tickStep && ((double)sinceWriteMs * hz >= 2000.0   // two periods without a write force a fire
                     || Crossed(from, to, hz, spread ? Phase(address) : 0.0));
}
