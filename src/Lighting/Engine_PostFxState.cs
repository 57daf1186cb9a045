using System;

namespace Peldelix.Lighting;

// The autoexposure state buffer, named here so no reader has to count slots.
//
//   Exposure         the current exposure.
//   Applied          the exposure the colour pass resolved, kept beside it for the diagnostic record.
//   Prev             the previous exposure.
//   SmBlack..SmP99   the smoothed robust statistics.
//   RawBlack..RawExp the raw statistics, for the diagnostic record.
//   FadeK            the current min-point fade factor.
//   HasHistory       1 once a historical exposure has been used.
//   CurveValid       1 once the weighted-boost curve has been built.
//   Threshold        the bloom bright-pass threshold.
//   ExposureFrame    the exposure the colour pass used this frame.
//   AppliedFrame     the exposure the frame's own records used.
//   HistMinPct..HistLast  the histogram section's derived state, recorded for reporting.
//   MaterialExposure the exposure of the front-most surface this frame.
//   CurveScale       the curve's scale factor.
//   InvWhiteSq       the curve's inverse squared white luminance.
//   RawGain          the curve's gain at RawMean.
public static class Engine_PostFxState
{
    public const int Exposure = 0;
    public const int Applied = 1;
    public const int Prev = 2;
    public const int SmBlack = 3;
    public const int SmMid = 4;
    public const int SmWhite = 5;
    public const int SmP99 = 6;
    public const int RawBlack = 7;
    public const int RawMean = 8;
    public const int RawWhite = 9;
    public const int RawExp = 10;
    public const int FadeK = 11;
    public const int HasHistory = 12;
    public const int CurveValid = 13;
    public const int Threshold = 14;
    public const int ExposureFrame = 15;
    public const int AppliedFrame = 16;
    public const int HistMinPct = 17;
    public const int HistMean = 18;
    public const int HistMaxPct = 19;
    public const int HistExposureUsed = 20;
    public const int HistTotal = 21;
    public const int HistIdxMin = 22;
    public const int HistIdxAvg = 23;
    public const int HistIdxMax = 24;
    public const int HistIdxLast = 25;
    public const int HistAvgPct = 26;
    public const int HistLast = 27;
    public const int MaterialExposure = 28;
    public const int CurveScale = 29;
    public const int InvWhiteSq = 30;
    public const int RawGain = 31;

    /// <summary>
    /// Slots 0 to 31 are the header. FieldNames must list them in this exact order, one name per
    /// slot.
    /// </summary>
    public const int Header = 32;

    // The generated weighted-boost curve, then the lookup and the cumulative totals: 512 floats each.
    public const int Curve = Header;

    /// <summary>
    /// Curve occupies floats 32 to 543, Lut 544 to 1055 and Cdf 1056 to 1567. The trap state takes
    /// 1568 to 1571, which makes Floats 1572 and Bytes 6288.
    /// </summary>
    public const int Lut = Curve + 512;
    public const int Cdf = Lut + 512;

    // The cross-frame trap state: four floats at the end of the buffer.
    public const int TrapPrevMean = Cdf + 512;
    public const int TrapHitFrame = TrapPrevMean + 1;
    public const int TrapHitMean = TrapHitFrame + 1;
    public const int TrapHitPrev = TrapHitMean + 1;

    /// <summary>
    /// Engine_PostFxReport.Format rejects any state buffer shorter than this.
    /// </summary>
    public const int Floats = TrapHitPrev + 1;
    public const int Bytes = Floats * sizeof(float);

    // The buffer's starting contents.
    public static float[] Seed()
    {
        // Every slot not set below starts at zero. That includes HasHistory and CurveValid, so no
        // history or curve is assumed, and the Lut, so Gain reads 0 until the curve is built.
        var state = new float[Floats];
        state[Exposure] = 4f;
        state[Applied] = 4f;
        state[Prev] = 4f;
        state[SmBlack] = 0f;
        state[SmMid] = 0.25f;
        state[SmWhite] = 1f;
        state[SmP99] = 1f;
        state[RawExp] = 1f;
        state[RawGain] = 1f;
        state[FadeK] = 1f;
        state[ExposureFrame] = 4f;
        state[AppliedFrame] = 4f;
        state[HistMean] = 0.5f;
        state[HistExposureUsed] = 1f;
        state[MaterialExposure] = 1f;
        return state;
    }

    public static byte[] SeedBytes()
    {
        var state = Seed();
        var bytes = new byte[Bytes];
        // The floats are copied in the machine's native byte order.
        Buffer.BlockCopy(state, 0, bytes, 0, Bytes);
        return bytes;
    }

    // The header slots' names in order, so the read-back is never a blank to interpret.
    public static readonly string[] FieldNames =
    [
        nameof(Exposure), nameof(Applied), nameof(Prev),
        nameof(SmBlack), nameof(SmMid), nameof(SmWhite), nameof(SmP99),
        nameof(RawBlack), nameof(RawMean), nameof(RawWhite), nameof(RawExp),
        nameof(FadeK), nameof(HasHistory), nameof(CurveValid), nameof(Threshold),
        nameof(ExposureFrame), nameof(AppliedFrame),
        nameof(HistMinPct), nameof(HistMean), nameof(HistMaxPct), nameof(HistExposureUsed), nameof(HistTotal),
        nameof(HistIdxMin), nameof(HistIdxAvg), nameof(HistIdxMax), nameof(HistIdxLast),
        nameof(HistAvgPct), nameof(HistLast), nameof(MaterialExposure), nameof(CurveScale),
        nameof(InvWhiteSq), nameof(RawGain)
    ];
}
