using System;
using Peldelix.AndroidRuntime;

namespace Peldelix.Level;

/// <summary>
/// The five near-fog knots: the fog's transmittance per channel at 0, 1, 2, 3 and 4 times
/// <see cref="AndroidLeanShading.Knot"/>, taken from the same far curve and beta as the
/// atmosphere globals.
/// </summary>
public static class Engine_NearFogKnots
{
    public const string ReadyName = "atmos_near_ready";

    static readonly string[] KnotNames =
    {
        "atmos_near_knot0", "atmos_near_knot1", "atmos_near_knot2", "atmos_near_knot3", "atmos_near_knot4",
    };

    // With fog off the knots are not ready and hold full transmittance.
    public static NearFogSnapshot Create(bool fogOn, float betaRed, float betaGreen, float betaBlue,
        float depthAtFar, float recipFarRange, float exponent, float maxDistance)
    {
        if (!fogOn)
        {
            NearFogRgb clear = new(1f, 1f, 1f);
            return new NearFogSnapshot(false, clear, clear, clear, clear, clear);
        }
        NearFogRgb At(int index)
        {
            // Same curve as the far fog: depth = depthAtFar * (min(d, max) / far)^exponent.
            float distance = MathF.Min(index * AndroidLeanShading.Knot, maxDistance);
            float depth = depthAtFar * MathF.Pow(MathF.Max(distance * recipFarRange, 0f), exponent);
            return new NearFogRgb(MathF.Exp(-betaRed * depth), MathF.Exp(-betaGreen * depth),
                MathF.Exp(-betaBlue * depth));
        }
        return new NearFogSnapshot(true, At(0), At(1), At(2), At(3), At(4));
    }

    // The knots are written first; the ready flag last, so the near gate opens only once all five
    // hold this update's values.
    public static void Publish(NearFogSnapshot snapshot, Action<string, NearFogRgb> setKnot,
        Action<string, bool> setReady)
    {
        for (int index = 0; index < KnotNames.Length; index++)
            setKnot(KnotNames[index], snapshot.At(index));
        setReady(ReadyName, snapshot.Ready);
    }
}
