/*
 * Formats one frame's autoexposure diagnostics as newline-separated lines, each prefixed [postfx].
 * Format prints named slots of the state buffer, then derives bloom coverage, the mean and
 * percentiles from the luminance histogram, probes the tonemap lookup through Gain, and finishes
 * with Bars. Histogram bins are 1/128 of luminance wide, so the first 512 bins cover [0, 4.0) and
 * a bin 512, if present, counts pixels at or above 4.0. Format returns early with a one-line
 * reason when the state buffer is too short or the in-range histogram is empty.
 */
using System;
using System.Text;

namespace Peldelix.Lighting;

// The read-back. Every number the autoexposure computes lands in the state buffer and this module turns
// that buffer and the luminance histogram into text for the diagnostic channel.
//
// Pure formatting over arrays, so it is testable against a chosen state.
public static class Engine_PostFxReport
{
    public const int Bands = 16;
    /// <summary>
    /// Luminance span of one histogram bin: 512 bins times 1/128 reaches 4.0, the same range Gain's
    /// lookup spans.
    /// </summary>
    const float BucketWidth = 1f / 128f;

    public static string Format(ReadOnlySpan<uint> bins, ReadOnlySpan<float> state,
                                int width, int height, float deltaSeconds, long frame)
    {
        var text = new StringBuilder();
        text.Append($"[postfx] frame {frame} {width}x{height} dt={deltaSeconds * 1000f:0.0}ms").Append('\n');

        // Every fixed slot read below, and Gain's reads up to Lut + 511, lie inside Floats, so
        // this check keeps all later indexing in range; the text built so far is still returned.
        if (state.Length < Engine_PostFxState.Floats)
        {
            return text.Append("[postfx]   state buffer is ").Append(state.Length)
                       .Append(" floats, expected ").Append(Engine_PostFxState.Floats).ToString();
        }

        text.Append($"[postfx]   exposure={state[Engine_PostFxState.Exposure]:0.000} " +
                    $"applied={state[Engine_PostFxState.Applied]:0.000} " +
                    $"prev={state[Engine_PostFxState.Prev]:0.000} " +
                    $"frame=(exposure {state[Engine_PostFxState.ExposureFrame]:0.000} " +
                    $"applied {state[Engine_PostFxState.AppliedFrame]:0.000}) " +
                    $"material={state[Engine_PostFxState.MaterialExposure]:0.000}").Append('\n');

        text.Append($"[postfx]   smoothed black={state[Engine_PostFxState.SmBlack]:0.0000} " +
                    $"mid={state[Engine_PostFxState.SmMid]:0.0000} " +
                    $"white={state[Engine_PostFxState.SmWhite]:0.0000} " +
                    $"p99={state[Engine_PostFxState.SmP99]:0.0000}   " +
                    $"threshold={state[Engine_PostFxState.Threshold]:0.0000} " +
                    $"fade_k={state[Engine_PostFxState.FadeK]:0.0000} " +
                    $"history={state[Engine_PostFxState.HasHistory]:0} " +
                    $"curve={state[Engine_PostFxState.CurveValid]:0}").Append('\n');

        var t = Engine_PostFxParams.Theme.V;
        text.Append($"[postfx]   theme exposureSpeed={t[0]:0.000} middleGray={t[1]:0.000} " +
                    $"minUB={t[10]:0.000} avgLB={t[11]:0.000} maxLB={t[12]:0.000} " +
                    $"contrastClamp={t[9]:0.000} brightness={t[25]:0.000} saturation={t[23]:0.000} " +
                    $"darkLift={Engine_PostFxParams.DarkLift:0.00} " +
                    $"modern={Engine_LightingFrame.ModernModel}").Append('\n');

        text.Append($"[postfx]   raw black={state[Engine_PostFxState.RawBlack]:0.0000} " +
                    $"mean={state[Engine_PostFxState.RawMean]:0.0000} " +
                    $"white={state[Engine_PostFxState.RawWhite]:0.0000} " +
                    $"exp={state[Engine_PostFxState.RawExp]:0.000} gain={state[Engine_PostFxState.RawGain]:0.00}   " +
                    $"hist idx=(min {state[Engine_PostFxState.HistIdxMin]:0} " +
                        $"avg {state[Engine_PostFxState.HistIdxAvg]:0} " +
                        $"max {state[Engine_PostFxState.HistIdxMax]:0} " +
                        $"last {state[Engine_PostFxState.HistIdxLast]:0}) " +
                    $"total={state[Engine_PostFxState.HistTotal]:0}").Append('\n');

        // Only the first 512 bins are scene luminances; a shorter histogram is walked to its end.
        var bins64 = bins.Length < 512 ? bins.Length : 512;
        // The threshold is expressed in scene luminance by scaling it with the frame's exposure;
        // the exposure is floored at 0.0001 so the loop below never divides by zero.
        var threshold = state[Engine_PostFxState.Threshold] * Math.Max(state[Engine_PostFxState.ExposureFrame], 0.0001f);
        long lit = 0, cut = 0;
        double cutMean = 0;
        for (var index = 0; index < bins64; index++)
        {
            var count = bins[index];
            lit += count;
            // Bin luminance over the frame exposure, minus the threshold, kept in [0, 1]. With
            // exposure 4 and threshold 0.3, bin 256 (luminance 2.0) gives 0.5 - 0.3 = 0.2, so it
            // counts toward the cut.
            var value = Math.Clamp(index * BucketWidth / Math.Max(state[Engine_PostFxState.ExposureFrame], 0.0001f)
                                   - state[Engine_PostFxState.Threshold], 0f, 1f);
            if (value > 0) { cut += count; cutMean += value * count; }
        }
        // mean_cut averages over every lit pixel, peak_cut only over the pixels past the cut; each
        // guards its own divisor.
        text.Append($"[postfx]   bloom cut>{threshold:0.0000} coverage={(lit > 0 ? 100.0 * cut / lit : 0):0.00}% " +
                    $"mean_cut={(lit > 0 ? cutMean / lit : 0):0.0000} " +
                    $"peak_cut={(cut > 0 ? cutMean / cut : 0):0.0000}").Append('\n');

        long total = 0; double totalValue = 0;
        var scene = Math.Min(bins.Length, 512);
        for (var index = 0; index < scene; index++)
        {
            total += bins[index];
            totalValue += bins[index] * (double)index;
        }
        // Bin 512 is kept out of total so the mean and percentiles describe only in-range pixels;
        // it is reported separately as a share of all pixels.
        var above = bins.Length > 512 ? bins[512] : 0U;
        // This return also means Bars never receives a zero total.
        if (total == 0)
        {
            return text.Append("[postfx]   histogram is EMPTY; the state above is stale").ToString();
        }

        // Mean bin index converted to luminance: a mean index of 64 gives 0.5.
        var mean = (float)(totalValue / total) * BucketWidth;
        var p1 = Percentile(bins, total, 0.01f) * BucketWidth;
        var p50 = Percentile(bins, total, 0.50f) * BucketWidth;
        var p99 = Percentile(bins, total, 0.99f) * BucketWidth;
        text.Append($"[postfx]   exposed scene pixels={total:N0} mean={mean:0.0000} " +
                    $"p1={p1:0.0000} p50={p50:0.0000} p99={p99:0.0000}   " +
                    $"at 4.0 (bin 512): {Pct(above, total + above):0.00}%").Append('\n');

        foreach (var luminance in new[] { p50, p99, 0.05f, 0.25f, 1f, 3f })
        {
            var gain = Gain(state, luminance);
            text.Append($"[postfx]   lut L={luminance:0.0000} gain={gain:0.0000} " +
                        $"mapped={luminance * gain:0.0000}").Append('\n');
        }

        Bars(text, bins, total);
        return text.ToString();
    }

    /// <summary>
    /// Returns the last bin whose running count, taken before that bin, is still below fraction *
    /// total, which is the bin crossing the wanted share. Bins [10, 0, 90] with total 100: fraction
    /// 0.5 gives bin 2, fraction 0.01 gives bin 0. A fraction of 0 or a zero total returns 0.
    /// </summary>
    public static int Percentile(ReadOnlySpan<uint> bins, long total, float fraction)
    {
        var wanted = fraction * total;
        long cumulative = 0;
        var result = 0;
        for (var index = 0; index < bins.Length && index < 512; index++)
        {
            if (cumulative < wanted) result = index;
            cumulative += bins[index];
        }
        return result;
    }

    // The weighted-boost gain the tonemap applies at one luminance: the lookup spans [0, 4.0] in 512
    // entries and is read at the nearest lower entry.
    public static float Gain(ReadOnlySpan<float> state, float luminance)
    {
        // The slot is luminance * 128: 1.0 reads slot 128, 3.0 reads slot 384; 4.0 and above clamp
        // to 511, negatives to 0. The state must hold at least Lut + 512 floats.
        var slot = (int)(luminance * 0.25f * 512f);
        slot = Math.Clamp(slot, 0, 511);
        return state[Engine_PostFxState.Lut + slot];
    }

    /// <summary>
    /// Output luminance after the lookup gain, with the same clamping as Gain.
    /// </summary>
    public static float Mapped(ReadOnlySpan<float> state, float luminance) => luminance * Gain(state, luminance);

    static void Bars(StringBuilder text, ReadOnlySpan<uint> bins, long total)
    {
        // Each band sums 32 bins, a quarter of luminance, so 16 bands cover the 512 scene bins;
        // height is the longest bar in cells and matches the 40-wide padding below.
        const int width = 32;
        const int height = 40;
        var max = 0f;
        var bands = new float[Bands];
        for (var band = 0; band < Bands; band++)
        {
            long sum = 0;
            for (var index = band * width; index < (band + 1) * width && index < bins.Length; index++)
                sum += bins[index];
            // Share of the in-range total; bins from 512 on are never summed.
            bands[band] = (float)(sum / (double)total);
            max = MathF.Max(max, bands[band]);
        }
        for (var band = 0; band < Bands; band++)
        {
            // Bars are scaled to the tallest band rather than to 100%, so the tallest band draws
            // all 40 cells.
            var cells = max > 0 ? (int)MathF.Round(bands[band] / max * height) : 0;
            var luminance = band * width * BucketWidth;
            text.Append($"[postfx]   {luminance,5:0.00}+ {new string('#', cells),-40} {bands[band] * 100:0.00}%")
                .Append('\n');
        }
    }

    /// <summary>
    /// Percentage of part in total, or 0 when total is 0.
    /// </summary>
    static float Pct(long part, long total) => total > 0 ? part * 100f / total : 0f;
}
