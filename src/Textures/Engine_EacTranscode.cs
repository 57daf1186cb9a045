using System;

namespace Peldelix.Textures;

/// <summary>
/// BC5 (RGTC2) to EAC RG11, block for block: both formats keep a 4x4 block of two channels in
/// 16 bytes, red first, so a mip chain keeps its layout and byte length. Each BC4 half is decoded
/// to its sixteen 8-bit values and encoded as one EAC R11 block, picking the modifier table,
/// multiplier and base codeword that fit the values best.
/// </summary>
public static class Engine_EacTranscode
{
    // The sixteen EAC modifier tables.
    private static readonly int[,] Modifiers =
    {
        { -3, -6, -9, -15, 2, 5, 8, 14 },
        { -3, -7, -10, -13, 2, 6, 9, 12 },
        { -2, -5, -8, -13, 1, 4, 7, 12 },
        { -2, -4, -6, -13, 1, 3, 5, 12 },
        { -3, -6, -8, -12, 2, 5, 7, 11 },
        { -3, -7, -9, -11, 2, 6, 8, 10 },
        { -4, -7, -8, -11, 3, 6, 7, 10 },
        { -3, -5, -8, -11, 2, 4, 7, 10 },
        { -2, -6, -8, -10, 1, 5, 7, 9 },
        { -2, -5, -8, -10, 1, 4, 7, 9 },
        { -2, -4, -8, -10, 1, 3, 7, 9 },
        { -2, -5, -7, -10, 1, 4, 6, 9 },
        { -3, -4, -7, -10, 2, 3, 6, 9 },
        { -1, -2, -3, -10, 0, 1, 2, 9 },
        { -4, -6, -8, -9, 3, 5, 7, 8 },
        { -3, -5, -7, -9, 2, 4, 6, 8 },
    };

    /// <summary>
    /// Transcodes BC5 blocks to EAC RG11 blocks of the same total length. False when the lengths
    /// differ or are not whole 16-byte blocks.
    /// </summary>
    public static bool Transcode(ReadOnlySpan<byte> bc5, Span<byte> eac)
    {
        if (bc5.Length != eac.Length || bc5.Length % 16 != 0)
        {
            return false;
        }
        Span<byte> values = stackalloc byte[16];
        for (int block = 0; block < bc5.Length; block += 16)
        {
            for (int half = 0; half < 16; half += 8)
            {
                // One 4x4 block's worth of one channel.
                Engine_TexMipGen.DecodeBc4Into(bc5.Slice(block + half, 8), 8, 0, 4, 4, values);
                EncodeR11(values, eac.Slice(block + half, 8));
            }
        }
        return true;
    }

    /// <summary>
    /// One EAC R11 block (big-endian: base codeword, multiplier and table, then sixteen 3-bit
    /// modifier indices in column-major texel order) for sixteen row-major 8-bit values.
    /// </summary>
    private static void EncodeR11(ReadOnlySpan<byte> values, Span<byte> block)
    {
        Span<int> target = stackalloc int[16];
        int low = int.MaxValue, high = int.MinValue;
        for (int i = 0; i < 16; i++)
        {
            // 8-bit to 11-bit: 255 is 2047.
            target[i] = (values[i] * 2047 + 127) / 255;
            low = Math.Min(low, target[i]);
            high = Math.Max(high, target[i]);
        }

        long bestError = long.MaxValue;
        int bestBase = 0, bestMultiplier = 1, bestTable = 0;
        for (int table = 0; table < 16; table++)
        {
            int lowest = Modifiers[table, 3], highest = Modifiers[table, 7];
            int span = (highest - lowest) * 8;
            // The multiplier that spreads the table over the values' range, and its neighbours.
            int guess = Math.Clamp((high - low + span / 2) / span, 1, 15);
            for (int multiplier = Math.Max(1, guess - 1); multiplier <= Math.Min(15, guess + 1); multiplier++)
            {
                // The base centres the table's range on the values' range.
                int centre = (low + high) / 2 - (lowest + highest) * multiplier * 4;
                int codeword = Math.Clamp((int)Math.Round((centre - 4) / 8.0), 0, 255);
                long error = 0;
                for (int i = 0; i < 16 && error < bestError; i++)
                {
                    error += Nearest(target[i], codeword, multiplier, table, out _);
                }
                if (error < bestError)
                {
                    bestError = error;
                    bestBase = codeword;
                    bestMultiplier = multiplier;
                    bestTable = table;
                }
            }
        }

        ulong bits = ((ulong)bestBase << 56) | ((ulong)bestMultiplier << 52) | ((ulong)bestTable << 48);
        for (int x = 0; x < 4; x++)
        {
            for (int y = 0; y < 4; y++)
            {
                Nearest(target[y * 4 + x], bestBase, bestMultiplier, bestTable, out int index);
                // Texel (x, y) is the (x * 4 + y)th index, from the top bits down.
                bits |= (ulong)index << (45 - 3 * (x * 4 + y));
            }
        }
        for (int i = 0; i < 8; i++)
        {
            block[i] = (byte)(bits >> (56 - 8 * i));
        }
    }

    // The squared error of the modifier nearest the value, and its index.
    private static long Nearest(int value, int codeword, int multiplier, int table, out int index)
    {
        index = 0;
        long best = long.MaxValue;
        for (int i = 0; i < 8; i++)
        {
            int decoded = Math.Clamp(codeword * 8 + 4 + Modifiers[table, i] * multiplier * 8, 0, 2047);
            long error = (long)(decoded - value) * (decoded - value);
            if (error < best)
            {
                best = error;
                index = i;
            }
        }
        return best;
    }
}
