using System;

namespace Peldelix.Textures;

/// <summary>
/// BC1 (Dxt1) and BC3 (Dxt5) to ASTC 4x4, block for block: every 4x4 source block becomes one
/// 16-byte ASTC block, so a mip chain keeps its block layout. Each source block is decoded to its
/// sixteen RGBA texels and encoded as a single-partition LDR block with a full 4x4 weight grid:
/// an opaque block as RGB direct endpoints with 3-bit or 2-bit weights, whichever fits closer, a
/// block with any alpha below 255 as RGBA direct endpoints with 2-bit weights. Endpoints are
/// 8-bit, so every field is plain bits. The endpoints lie on the texels' principal axis.
/// </summary>
public static class Engine_AstcTranscode
{
    // Block modes for a 4x4 weight grid on one plane: 3-bit (range 8) and 2-bit (range 4) weights.
    private const int ModeWeights3 = 0x53;
    private const int ModeWeights2 = 0x42;

    // Colour endpoint modes: LDR RGB direct and LDR RGBA direct.
    private const int RgbDirect = 8;
    private const int RgbaDirect = 12;

    // Unquantised weights (of 64) for 3-bit and 2-bit weights.
    private static readonly int[] Weights3 = [0, 9, 18, 27, 37, 46, 55, 64];
    private static readonly int[] Weights2 = [0, 21, 43, 64];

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
            Encode(texels, astc.Slice(block * 16, 16));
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

    private static void Encode(ReadOnlySpan<byte> texels, Span<byte> block)
    {
        bool opaque = true;
        for (int i = 0; i < 16; i++)
        {
            opaque &= texels[i * 4 + 3] == 255;
        }
        int channels = opaque ? 3 : 4;
        Span<int> e0 = stackalloc int[4];
        Span<int> e1 = stackalloc int[4];
        FitLine(texels, channels, e0, e1);

        Span<byte> chosen = stackalloc byte[16];
        int[] weights = Weights2;
        long error = PickWeights(texels, channels, e0, e1, Weights2, chosen);
        if (opaque)
        {
            Span<byte> finer = stackalloc byte[16];
            if (PickWeights(texels, channels, e0, e1, Weights3, finer) < error)
            {
                weights = Weights3;
                finer.CopyTo(chosen);
            }
        }

        block.Clear();
        int mode = weights == Weights3 ? ModeWeights3 : ModeWeights2;
        int weightBits = weights == Weights3 ? 3 : 2;
        WriteBits(block, 0, 11, mode);
        // Bits 11-12: one partition. Bits 13-16: the endpoint mode.
        WriteBits(block, 13, 4, opaque ? RgbDirect : RgbaDirect);
        for (int channel = 0; channel < channels; channel++)
        {
            // Endpoint values go r0 r1 g0 g1 b0 b1 (a0 a1) from bit 17 up.
            WriteBits(block, 17 + channel * 16, 8, e0[channel]);
            WriteBits(block, 25 + channel * 16, 8, e1[channel]);
        }
        // The weight stream runs down from bit 127, each weight's bits in reverse.
        for (int i = 0; i < 16; i++)
        {
            for (int bit = 0; bit < weightBits; bit++)
            {
                WriteBits(block, 127 - (i * weightBits + bit), 1, (chosen[i] >> bit) & 1);
            }
        }
    }

    /// <summary>
    /// Endpoints at the extremes of the texels along their principal axis, rounded to 8 bits and
    /// ordered so the second's RGB sum is not below the first's (the other order selects blue
    /// contraction).
    /// </summary>
    private static void FitLine(ReadOnlySpan<byte> texels, int channels, Span<int> e0, Span<int> e1)
    {
        Span<float> mean = stackalloc float[4];
        for (int i = 0; i < 16; i++)
        {
            for (int c = 0; c < channels; c++)
            {
                mean[c] += texels[i * 4 + c] / 16f;
            }
        }
        Span<float> covariance = stackalloc float[16];
        for (int i = 0; i < 16; i++)
        {
            for (int a = 0; a < channels; a++)
            {
                for (int b = 0; b < channels; b++)
                {
                    covariance[a * 4 + b] += (texels[i * 4 + a] - mean[a]) * (texels[i * 4 + b] - mean[b]);
                }
            }
        }
        // Power iteration from the diagonal, which already points along most blocks.
        Span<float> axis = stackalloc float[4];
        Span<float> next = stackalloc float[4];
        for (int c = 0; c < channels; c++)
        {
            axis[c] = 1f;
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
            float t = 0f;
            for (int c = 0; c < channels; c++)
            {
                t += (texels[i * 4 + c] - mean[c]) * axis[c];
            }
            low = MathF.Min(low, t / norm);
            high = MathF.Max(high, t / norm);
        }
        int sum0 = 0, sum1 = 0;
        for (int c = 0; c < 4; c++)
        {
            e0[c] = c < channels ? Math.Clamp((int)MathF.Round(mean[c] + axis[c] * low), 0, 255) : 255;
            e1[c] = c < channels ? Math.Clamp((int)MathF.Round(mean[c] + axis[c] * high), 0, 255) : 255;
            if (c < 3)
            {
                sum0 += e0[c];
                sum1 += e1[c];
            }
        }
        if (sum1 < sum0)
        {
            for (int c = 0; c < 4; c++)
            {
                (e0[c], e1[c]) = (e1[c], e0[c]);
            }
        }
    }

    /// <summary>Each texel's nearest weight, as the decoder interpolates it; returns the squared error.</summary>
    private static long PickWeights(ReadOnlySpan<byte> texels, int channels, ReadOnlySpan<int> e0, ReadOnlySpan<int> e1,
        int[] weights, Span<byte> chosen)
    {
        long total = 0;
        for (int i = 0; i < 16; i++)
        {
            long best = long.MaxValue;
            for (int q = 0; q < weights.Length; q++)
            {
                long error = 0;
                for (int c = 0; c < channels; c++)
                {
                    // 8-bit endpoints widen to 16 bits, interpolate in 64ths, and give the top byte.
                    int decoded = ((e0[c] * 257 * (64 - weights[q]) + e1[c] * 257 * weights[q] + 32) >> 6) >> 8;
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
