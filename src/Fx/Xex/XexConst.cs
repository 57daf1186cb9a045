using System.Runtime.CompilerServices;
using Peldelix.Host;

namespace Peldelix.Fx.Xex;

/// <summary>Every Xex binary is 30 fps and frame times are math in frames (no wall clock).</summary>
public static class XexConst
{
    /// <summary>Chunk ids of the shipped .bin banks.</summary>
    public const uint MagicBaad = 0xBAADF00Du;
    public const uint MagicTimeline = 0x4AD78C59u;
    public const uint MagicChild = 0x37E185B9u;
    public const uint MagicSpline = 0x50B5F001u;
    /// <summary>
    /// Frame counts convert to seconds through SecPerFrame: 45 frames is 1.5 s.
    /// </summary>
    public const float Fps = 30f;
    public const float SecPerFrame = 1f / Fps;
    /// <summary>
    /// Equals the float value of 1f / 30f, the same value as SecPerFrame.
    /// </summary>
    public const float Flt8335F018 = 0.033333335f;

    /// <summary>Truncating single->i32 (PPC ctiwz), used by the Timeline key lookups and the spline sampler.</summary>
    public static int Fctiwz(float f) =>
        float.IsNaN(f) ? int.MinValue
        : f >= 2147483648f ? int.MaxValue
        : f <= -2147483648f ? int.MinValue
        : (int)f;

    /// <summary>Scalar parameter defaults, by slot.</summary>
    public static readonly float[] ScalarParamDefaults =
    [
        0.95f, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 1, 1, 15f, 1, 64f, 50f, .05f, .05f, .1f, .2f, .1f, 0.7853982f, 0, 0, 0, 0, 0, 0, 20f
    ];

    /// <summary>
    /// Four vector slots of four components each, indexed like ScalarParamDefaults by slot.
    /// </summary>
    public static readonly float[][] VecParamDefaults =
    [
        [0, 0, 0, 0],
        [1, 1, 1, 0],
        [1, 1, 1, 0],
        [0, 0, 0, 0],
    ];
}
