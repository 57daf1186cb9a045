using System;

namespace Peldelix.Textures;

/// <summary>
/// BC1 (Dxt1) and BC3 (Dxt5) to ASTC 4x4, block for block: every 4x4 source block becomes one
/// 16-byte ASTC block, so a mip chain keeps its block layout. Each source block is decoded to its
/// sixteen RGBA texels and encoded as a single-partition LDR block with a full 4x4 weight grid,
/// trying a few fixed layouts and keeping the closest:
/// an opaque block as RGB direct endpoints with 3-bit or 2-bit weights; a block with alpha as RGBA
/// direct endpoints with 2-bit weights on one plane, or with alpha on a second weight plane of
/// three levels (so punch-through alpha stays exactly 0 or 255) or of four. The endpoints lie on
/// the texels' principal axis.
/// </summary>
public static class Engine_AstcTranscode
{
    // Colour endpoint modes: LDR RGB direct and LDR RGBA direct.
    private const int RgbDirect = 8;
    private const int RgbaDirect = 12;

    // Unquantised weights (of 64): 3-bit, 2-bit, and a trit (three levels).
    private static readonly int[] Weights3 = [0, 9, 18, 27, 37, 46, 55, 64];
    private static readonly int[] Weights2 = [0, 21, 43, 64];
    private static readonly int[] WeightsTrit = [0, 32, 64];
    private static readonly int[][] DualPlaneLevels = [WeightsTrit, Weights2];

    // Packed trit blocks by their five trits (t0 + 3 t1 + 9 t2 + 27 t3 + 81 t4).
    private static readonly byte[] TritBlocks = BuildTritBlocks();

    /// <summary>
    /// Transcodes BC1 (8-byte) or BC3 (16-byte) blocks to as many 16-byte ASTC 4x4 blocks. False
    /// when the input is not whole blocks or the output is not exactly one ASTC block per block.
    /// </summary>
    public static bool Transcode(ReadOnlySpan<byte> source, bool bc3, Span<byte> astc)
    {
        int size = bc3 ? 16 : 8;
        if (source.Length % size != 0 || astc.Length != source.Length / size * 16)
        {
            return false;
        }
        Span<byte> texels = stackalloc byte[64];
        Span<byte> alpha = stackalloc byte[16];
        Span<byte> trial = stackalloc byte[16];
        for (int block = 0; block < source.Length / size; block++)
        {
            ReadOnlySpan<byte> from = source.Slice(block * size, size);
            if (bc3)
            {
                DecodeColour(from.Slice(8, 8), false, texels);
                Engine_TexMipGen.DecodeBc4Into(from.Slice(0, 8), 8, 0, 4, 4, alpha);
                for (int i = 0; i < 16; i++)
                {
                    texels[i * 4 + 3] = alpha[i];
                }
            }
            else
            {
                DecodeColour(from, true, texels);
            }

            Span<byte> output = astc.Slice(block * 16, 16);
            bool opaque = true;
            for (int i = 0; i < 16; i++)
            {
                opaque &= texels[i * 4 + 3] == 255;
            }
            long best = Encode(texels, opaque, Weights2, false, output);
            if (opaque)
            {
                long error = Encode(texels, true, Weights3, false, trial);
                if (error < best)
                {
                    best = error;
                    trial.CopyTo(output);
                }
            }
            else
            {
                // Alpha on a plane of its own: three levels beside 7-bit endpoints, or four beside
                // 48-level endpoints.
                foreach (int[] levels in DualPlaneLevels)
                {
                    long error = Encode(texels, false, levels, true, trial);
                    if (error < best)
                    {
                        best = error;
                        trial.CopyTo(output);
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A BC1 colour block's sixteen row-major RGBA texels. With punch-through (BC1 itself), a
    /// block whose first endpoint is not above the second has three colours and a transparent
    /// black; BC3's colour half always has four colours.
    /// </summary>
    private static void DecodeColour(ReadOnlySpan<byte> block, bool punchThrough, Span<byte> texels)
    {
        int c0 = block[0] | (block[1] << 8), c1 = block[2] | (block[3] << 8);
        Span<int> palette = stackalloc int[16];
        Expand565(c0, palette.Slice(0, 4));
        Expand565(c1, palette.Slice(4, 4));
        bool four = c0 > c1 || !punchThrough;
        for (int channel = 0; channel < 3; channel++)
        {
            int a = palette[channel], b = palette[4 + channel];
            palette[8 + channel] = four ? (2 * a + b) / 3 : (a + b) / 2;
            palette[12 + channel] = four ? (a + 2 * b) / 3 : 0;
        }
        palette[11] = 255;
        palette[15] = four ? 255 : 0;
        uint indices = (uint)(block[4] | (block[5] << 8) | (block[6] << 16) | (block[7] << 24));
        for (int i = 0; i < 16; i++)
        {
            int entry = (int)((indices >> (2 * i)) & 3);
            for (int channel = 0; channel < 4; channel++)
            {
                texels[i * 4 + channel] = (byte)palette[entry * 4 + channel];
            }
        }
    }

    private static void Expand565(int colour, Span<int> rgba)
    {
        int r = (colour >> 11) & 31, g = (colour >> 5) & 63, b = colour & 31;
        rgba[0] = (r << 3) | (r >> 2);
        rgba[1] = (g << 2) | (g >> 4);
        rgba[2] = (b << 3) | (b >> 2);
        rgba[3] = 255;
    }

    /// <summary>
    /// Encodes one block in the given layout and returns its squared error over all four
    /// channels (a transparent texel's colour left out). One plane: RGB (opaque) or RGBA endpoints, 8-bit. Two planes: RGBA endpoints,
    /// 7-bit, with alpha weighted on the second plane.
    /// </summary>
    private static long Encode(ReadOnlySpan<byte> texels, bool opaque, int[] levels, bool dualPlane, Span<byte> block)
    {
        int lineChannels = opaque || dualPlane ? 3 : 4;
        Span<int> e0 = stackalloc int[4];
        Span<int> e1 = stackalloc int[4];
        // The colour line of a two-plane block leaves out transparent texels, whose colour the
        // alpha plane hides.
        FitLine(texels, lineChannels, dualPlane, e0, e1);
        if (dualPlane)
        {
            e0[3] = 255;
            e1[3] = 0;
            for (int i = 0; i < 16; i++)
            {
                e0[3] = Math.Min(e0[3], texels[i * 4 + 3]);
                e1[3] = Math.Max(e1[3], texels[i * 4 + 3]);
            }
        }
        else if (opaque)
        {
            e0[3] = e1[3] = 255;
        }

        // Quantise to the endpoint precision the layout leaves room for, then read back as the
        // decoder will: 8 bits on one plane; on two planes, 7 bits beside trit weights, or 48
        // levels (a trit and 4 bits) beside 2-bit weights.
        int endpointBits = !dualPlane ? 8 : levels.Length == 3 ? 7 : Range48;
        Span<int> q0 = stackalloc int[4];
        Span<int> q1 = stackalloc int[4];
        for (int c = 0; c < 4; c++)
        {
            q0[c] = Quantise(e0[c], endpointBits);
            q1[c] = Quantise(e1[c], endpointBits);
            e0[c] = Unquantise(q0[c], endpointBits);
            e1[c] = Unquantise(q1[c], endpointBits);
        }
        // The second endpoint's RGB sum must not be below the first's, or the decoder swaps them
        // and contracts blue.
        if (e1[0] + e1[1] + e1[2] < e0[0] + e0[1] + e0[2])
        {
            for (int c = 0; c < 4; c++)
            {
                (e0[c], e1[c]) = (e1[c], e0[c]);
                (q0[c], q1[c]) = (q1[c], q0[c]);
            }
        }

        Span<byte> colour = stackalloc byte[16];
        Span<byte> alpha = stackalloc byte[16];
        long error = PickWeights(texels, 0, dualPlane || opaque ? 3 : 4, e0, e1, levels, colour);
        // RGB endpoints decode with alpha 255, as an opaque block's texels have.
        if (dualPlane)
        {
            error += PickWeights(texels, 3, 1, e0, e1, levels, alpha);
        }

        int channels = opaque ? 3 : 4;
        block.Clear();
        WriteBits(block, 0, 11, BlockMode(levels, dualPlane));
        // Bits 11-12: one partition. Bits 13-16: the endpoint mode.
        WriteBits(block, 13, 4, opaque ? RgbDirect : RgbaDirect);
        // Endpoint values go r0 r1 g0 g1 b0 b1 (a0 a1) from bit 17 up.
        Span<int> codes = stackalloc int[8];
        for (int c = 0; c < channels; c++)
        {
            codes[c * 2] = q0[c];
            codes[c * 2 + 1] = q1[c];
        }
        if (endpointBits == Range48)
        {
            WriteTritValues(block, 17, codes.Slice(0, channels * 2), 4);
        }
        else
        {
            for (int i = 0; i < channels * 2; i++)
            {
                WriteBits(block, 17 + i * endpointBits, endpointBits, codes[i]);
            }
        }

        // Two planes interleave their weights texel by texel.
        int count = dualPlane ? 32 : 16;
        Span<byte> weights = stackalloc byte[32];
        for (int i = 0; i < 16; i++)
        {
            if (dualPlane)
            {
                weights[i * 2] = colour[i];
                weights[i * 2 + 1] = alpha[i];
            }
            else
            {
                weights[i] = colour[i];
            }
        }
        int streamBits = WriteWeights(block, weights.Slice(0, count), levels.Length);
        if (dualPlane)
        {
            // The plane selector sits just below the weights: channel 3, alpha, has its own plane.
            WriteBits(block, 128 - streamBits - 2, 2, 3);
        }
        return error;
    }

    // 4x4 weight grid, one or two planes: 3-bit (range 8), 2-bit (range 4), or trits (range 3).
    private static int BlockMode(int[] levels, bool dualPlane) => levels.Length switch
    {
        8 => 0x53,
        4 => 0x42,
        _ => 0x51,
    } | (dualPlane ? 0x400 : 0);

    // Marks the 48-level endpoint range among the bit counts.
    private const int Range48 = 48;

    // The 48-level range's codes (trit * 16 + bits) read back to 8 bits.
    private static readonly int[] Unquantised48 = BuildUnquantised48();

    private static int Quantise(int value, int bits)
    {
        if (bits != Range48)
        {
            return bits == 8 ? value : (value * 127 + 127) / 255;
        }
        int best = 0;
        for (int code = 1; code < 48; code++)
        {
            if (Math.Abs(Unquantised48[code] - value) < Math.Abs(Unquantised48[best] - value))
            {
                best = code;
            }
        }
        return best;
    }

    private static int Unquantise(int code, int bits) =>
        bits == Range48 ? Unquantised48[code] : bits == 8 ? code : (code << 1) | (code >> 6);

    // A trit-and-4-bit endpoint reads back as the decoder does: the low bit spread over nine bits
    // (A), the bits laid out as d c b 0 0 0 d c b (B), the trit times 22 (C), then
    // (A & 0x80) | (((trit * 22 + B) ^ A) >> 2).
    private static int[] BuildUnquantised48()
    {
        var values = new int[48];
        for (int code = 0; code < 48; code++)
        {
            int trit = code >> 4, bits = code & 15;
            int a = (bits & 1) != 0 ? 0x1FF : 0;
            int b = (bits >> 1) & 1, c = (bits >> 2) & 1, d = (bits >> 3) & 1;
            int spread = (d << 8) | (c << 7) | (b << 6) | (d << 2) | (c << 1) | b;
            int t = (trit * 22 + spread) ^ a;
            values[code] = (a & 0x80) | (t >> 2);
        }
        return values;
    }

    /// <summary>
    /// Endpoints at the extremes of the texels along their principal axis over the first
    /// <paramref name="channels"/> channels, rounded to 8 bits.
    /// </summary>
    private static void FitLine(ReadOnlySpan<byte> texels, int channels, bool skipTransparent, Span<int> e0, Span<int> e1)
    {
        Span<float> mean = stackalloc float[4];
        int used = 0;
        for (int i = 0; i < 16; i++)
        {
            if (skipTransparent && texels[i * 4 + 3] == 0)
            {
                continue;
            }
            used++;
            for (int c = 0; c < channels; c++)
            {
                mean[c] += texels[i * 4 + c];
            }
        }
        if (used == 0)
        {
            // Every texel is transparent: any colour will do.
            used = 16;
            skipTransparent = false;
            for (int i = 0; i < 16; i++)
            {
                for (int c = 0; c < channels; c++)
                {
                    mean[c] += texels[i * 4 + c];
                }
            }
        }
        for (int c = 0; c < channels; c++)
        {
            mean[c] /= used;
        }
        Span<float> covariance = stackalloc float[16];
        for (int i = 0; i < 16; i++)
        {
            if (skipTransparent && texels[i * 4 + 3] == 0)
            {
                continue;
            }
            for (int a = 0; a < channels; a++)
            {
                for (int b = 0; b < channels; b++)
                {
                    covariance[a * 4 + b] += (texels[i * 4 + a] - mean[a]) * (texels[i * 4 + b] - mean[b]);
                }
            }
        }
        // Power iteration from the covariance row of the channel that varies most, which is never
        // orthogonal to the principal axis unless the block is flat.
        Span<float> axis = stackalloc float[4];
        Span<float> next = stackalloc float[4];
        int widest = 0;
        for (int c = 1; c < channels; c++)
        {
            if (covariance[c * 4 + c] > covariance[widest * 4 + widest])
            {
                widest = c;
            }
        }
        for (int c = 0; c < channels; c++)
        {
            axis[c] = covariance[widest * 4 + c];
        }
        for (int step = 0; step < 8; step++)
        {
            float length = 0f;
            for (int a = 0; a < channels; a++)
            {
                next[a] = 0f;
                for (int b = 0; b < channels; b++)
                {
                    next[a] += covariance[a * 4 + b] * axis[b];
                }
                length = MathF.Max(length, MathF.Abs(next[a]));
            }
            if (length < 1e-6f)
            {
                break;
            }
            for (int c = 0; c < channels; c++)
            {
                axis[c] = next[c] / length;
            }
        }
        float low = 0f, high = 0f, norm = 0f;
        for (int c = 0; c < channels; c++)
        {
            norm += axis[c] * axis[c];
        }
        for (int i = 0; i < 16 && norm > 0f; i++)
        {
            if (skipTransparent && texels[i * 4 + 3] == 0)
            {
                continue;
            }
            float t = 0f;
            for (int c = 0; c < channels; c++)
            {
                t += (texels[i * 4 + c] - mean[c]) * axis[c];
            }
            low = MathF.Min(low, t / norm);
            high = MathF.Max(high, t / norm);
        }
        for (int c = 0; c < channels; c++)
        {
            e0[c] = Math.Clamp((int)MathF.Round(mean[c] + axis[c] * low), 0, 255);
            e1[c] = Math.Clamp((int)MathF.Round(mean[c] + axis[c] * high), 0, 255);
        }
    }

    /// <summary>
    /// Each texel's nearest weight over the given channels, as the decoder interpolates them;
    /// returns the squared error of what can be seen.
    /// </summary>
    private static long PickWeights(ReadOnlySpan<byte> texels, int first, int channels, ReadOnlySpan<int> e0,
        ReadOnlySpan<int> e1, int[] levels, Span<byte> chosen)
    {
        long total = 0;
        for (int i = 0; i < 16; i++)
        {
            long best = long.MaxValue;
            for (int q = 0; q < levels.Length; q++)
            {
                long error = 0;
                for (int c = first; c < first + channels; c++)
                {
                    // A transparent texel's colour is not seen; only its alpha counts.
                    if (c < 3 && texels[i * 4 + 3] == 0)
                    {
                        continue;
                    }
                    // 8-bit endpoints widen to 16 bits, interpolate in 64ths, and give the top byte.
                    int decoded = ((e0[c] * 257 * (64 - levels[q]) + e1[c] * 257 * levels[q] + 32) >> 6) >> 8;
                    int difference = decoded - texels[i * 4 + c];
                    error += difference * difference;
                }
                if (error < best)
                {
                    best = error;
                    chosen[i] = (byte)q;
                }
            }
            total += best;
        }
        return total;
    }

    /// <summary>
    /// Writes the weight stream down from bit 127, each stream bit mirrored, and returns its
    /// length: plain bits for power-of-two ranges, packed trit blocks of five for three levels.
    /// </summary>
    private static int WriteWeights(Span<byte> block, ReadOnlySpan<byte> weights, int levels)
    {
        int at = 0;
        if (levels != 3)
        {
            int bits = levels == 8 ? 3 : 2;
            foreach (byte weight in weights)
            {
                WriteMirrored(block, at, bits, weight);
                at += bits;
            }
            return at;
        }
        Span<int> trits = stackalloc int[weights.Length];
        for (int i = 0; i < weights.Length; i++)
        {
            trits[i] = weights[i];
        }
        // Written forwards into a scratch block, then mirrored into place from bit 127 down.
        Span<byte> forward = stackalloc byte[16];
        at = WriteTritValues(forward, 0, trits, 0);
        for (int bit = 0; bit < at; bit++)
        {
            WriteMirrored(block, bit, 1, (forward[bit >> 3] >> (bit & 7)) & 1);
        }
        return at;
    }

    /// <summary>
    /// Writes values of a trit range (each a trit times 2^bits plus its low bits) from bit
    /// <paramref name="at"/> up, five to a packed block: each value's low bits, then the packed
    /// trits' next bits, 2, 2, 1, 2 and 1 of them. Returns the bit after the last written.
    /// </summary>
    private static int WriteTritValues(Span<byte> block, int at, ReadOnlySpan<int> values, int bits)
    {
        ReadOnlySpan<int> tritBits = [2, 2, 1, 2, 1];
        Span<byte> trits = stackalloc byte[5];
        for (int start = 0; start < values.Length; start += 5)
        {
            int count = Math.Min(5, values.Length - start);
            int index = 0;
            for (int k = count - 1; k >= 0; k--)
            {
                trits[k] = (byte)(values[start + k] >> bits);
                index = index * 3 + trits[k];
            }
            // A short last block writes only the bits its trits reach; the decoder reads the rest
            // as zero, so its packing is one whose higher bits are zero.
            int packedBits = (8 * count + 4) / 5;
            int packed = count == 5 ? TritBlocks[index] : ShortTritBlock(trits.Slice(0, count), packedBits);
            int shift = 0;
            for (int k = 0; k < count; k++)
            {
                WriteBits(block, at, bits, values[start + k] & ((1 << bits) - 1));
                at += bits;
                int take = Math.Min(tritBits[k], packedBits - shift);
                WriteBits(block, at, take, packed >> shift);
                at += take;
                shift += take;
            }
        }
        return at;
    }

    private static int ShortTritBlock(ReadOnlySpan<byte> trits, int bits)
    {
        Span<int> decoded = stackalloc int[5];
        for (int packed = 0; packed < 1 << bits; packed++)
        {
            DecodeTrits(packed, decoded);
            bool same = true;
            for (int k = 0; k < trits.Length; k++)
            {
                same &= decoded[k] == trits[k];
            }
            if (same)
            {
                return packed;
            }
        }
        throw new InvalidOperationException("No trit packing for a short block");
    }

    private static byte[] BuildTritBlocks()
    {
        var blocks = new byte[243];
        var found = new bool[243];
        Span<int> trits = stackalloc int[5];
        for (int packed = 0; packed < 256; packed++)
        {
            DecodeTrits(packed, trits);
            int index = trits[0] + 3 * trits[1] + 9 * trits[2] + 27 * trits[3] + 81 * trits[4];
            if (!found[index])
            {
                found[index] = true;
                blocks[index] = (byte)packed;
            }
        }
        return blocks;
    }

    // The five trits an 8-bit trit block packs, as the ASTC decoder unpacks them.
    private static void DecodeTrits(int t, Span<int> trits)
    {
        int c;
        if (((t >> 2) & 7) == 7)
        {
            c = (((t >> 5) & 7) << 2) | (t & 3);
            trits[4] = 2;
            trits[3] = 2;
        }
        else
        {
            c = t & 31;
            if (((t >> 5) & 3) == 3)
            {
                trits[4] = 2;
                trits[3] = (t >> 7) & 1;
            }
            else
            {
                trits[4] = (t >> 7) & 1;
                trits[3] = (t >> 5) & 3;
            }
        }
        if ((c & 3) == 3)
        {
            trits[2] = 2;
            trits[1] = (c >> 4) & 1;
            trits[0] = (((c >> 3) & 1) << 1) | (((c >> 2) & 1) & ~((c >> 3) & 1) & 1);
        }
        else if (((c >> 2) & 3) == 3)
        {
            trits[2] = 2;
            trits[1] = 2;
            trits[0] = c & 3;
        }
        else
        {
            trits[2] = (c >> 4) & 1;
            trits[1] = (c >> 2) & 3;
            trits[0] = (((c >> 1) & 1) << 1) | ((c & 1) & ~((c >> 1) & 1) & 1);
        }
    }

    private static void WriteMirrored(Span<byte> block, int at, int count, int value)
    {
        for (int bit = 0; bit < count; bit++)
        {
            WriteBits(block, 127 - (at + bit), 1, (value >> bit) & 1);
        }
    }

    private static void WriteBits(Span<byte> block, int at, int count, int value)
    {
        for (int bit = 0; bit < count; bit++)
        {
            if (((value >> bit) & 1) != 0)
            {
                block[(at + bit) >> 3] |= (byte)(1 << ((at + bit) & 7));
            }
        }
    }
}
