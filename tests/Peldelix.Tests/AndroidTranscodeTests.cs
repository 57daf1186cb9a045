/*
 * Each test packs BC1, BC3 or BC5 source blocks by hand and hands them to a transcoder. It then
 * decodes both the source and the output with the small decoders below and compares them texel by
 * texel, within a per-test tolerance. The ASTC decoder follows only the block layouts these tests
 * produce. It asserts or throws on any other layout, so a change in the encoder's choice of layout
 * fails loudly rather than decoding wrongly. The EAC decoder reads unsigned R11 blocks and returns
 * 11-bit values that AssertChannel scales back to 8 bits.
 */
using Peldelix.Textures;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The Android texture transcoders, through the calls AndroidTextureUpload makes: BC1/BC3 blocks
/// to ASTC 4x4 and BC5 blocks to EAC RG11, read back with small decoders of those public formats.
/// </summary>
public sealed class AndroidTranscodeTests
{
    [Fact]
    public void Bc1BlocksTranscodeToAstcThatDecodesToTheSameTexels()
    {
        // Four-colour block: red to blue, every palette entry used. Punch-through block: three
        // colours and transparent texels. Three-colour block with no transparent texel: its
        // midpoint falls between 2-bit weights, so it takes the 3-bit layout.
        byte[] opaque = Bc1(0xF800, 0x001F, 0b11_10_01_00_11_10_01_00_00_01_10_11_00_01_10_11u);
        // c0 (0x07E0) is below c1 (0xF81F), so DecodeBc1 takes the three-colour palette, in which
        // index 3 is transparent black.
        byte[] cutout = Bc1(0x07E0, 0xF81F, 0b11_11_00_00_11_10_01_00_10_10_01_01_00_11_11_00u);
        // 0x2104 expands through Rgb565 to grey (32, 32, 32) and index 2 is their mean (16, 16,
        // 16). The selectors use only indices 0, 1 and 2, so no texel is transparent even though
        // c0 < c1.
        byte[] halves = Bc1(0x0000, 0x2104, 0b10_01_00_10_01_00_10_01_00_10_01_00_10_01_00_10u);
        // Each 8-byte BC1 block becomes one 16-byte ASTC block, so three inputs need 48 bytes.
        byte[] astc = new byte[48];

        // The false flag marks 8-byte BC1 input, while true marks 16-byte BC3 input.
        Assert.True(Engine_AstcTranscode.Transcode([.. opaque, .. cutout, .. halves], false, astc));

        // The colour channels may drift by 3 levels, and alpha must match exactly.
        AssertClose(DecodeBc1(opaque), DecodeAstc(astc.AsSpan(0, 16)), 3, 0);
        // Punch-through alpha stays exactly 0 or 255.
        AssertClose(DecodeBc1(cutout), DecodeAstc(astc.AsSpan(16, 16)), 3, 0);
        AssertClose(DecodeBc1(halves), DecodeAstc(astc.AsSpan(32, 16)), 3, 0);
    }

    [Fact]
    public void Bc3BlockKeepsItsAlphaGradient()
    {
        // Alpha 255 down to 0 over the eight-value palette, colour a grey ramp. Then alpha that
        // follows the colour, 200 on red and 100 on blue: one plane of RGBA endpoints holds it.
        byte[] alpha = [255, 0, .. Bits3([0, 2, 3, 4, 5, 6, 7, 1, 0, 2, 3, 4, 5, 6, 7, 1])];
        // Here c0 > c1, so the palette has four colours: white, two-thirds grey, one-third grey
        // and black. Bc3Texels decodes it as four-colour in any case, because a BC3 colour block
        // has no punch-through mode.
        byte[] colour = Bc1(0xFFFF, 0x0000, 0b00_01_10_11_00_01_10_11_00_01_10_11_00_01_10_11u);
        // Because a0 (200) > a1 (100), this is the eight-value palette. Selectors 0 and 1
        // alternate between 200 and 100.
        byte[] followAlpha = [200, 100, .. Bits3([0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1])];
        // Each byte 0x44 gives texels the indices 0, 1, 0, 1 from the low bits up. Red therefore
        // lands where the alpha selector gives 200 and blue where it gives 100.
        byte[] followColour = Bc1(0xF800, 0x001F, 0x44444444u);
        // Two BC3 blocks of 16 bytes each give two 16-byte ASTC blocks.
        byte[] astc = new byte[32];

        Assert.True(Engine_AstcTranscode.Transcode([.. alpha, .. colour, .. followAlpha, .. followColour], true, astc));

        // Eight alpha levels become four beside an exact colour ramp.
        AssertClose(Bc3Texels(alpha, colour), DecodeAstc(astc.AsSpan(0, 16)), 3, 43);
        // The alpha that follows the colour has to come back within a single level.
        AssertClose(Bc3Texels(followAlpha, followColour), DecodeAstc(astc.AsSpan(16, 16)), 1, 1);
    }

    [Fact]
    public void TranscodersRefuseLengthsThatAreNotWholeBlocks()
    {
        // The input is one whole BC1 block, but 8 output bytes cannot hold a 16-byte ASTC block.
        Assert.False(Engine_AstcTranscode.Transcode(new byte[8], false, new byte[8]));
        // 24 bytes is one and a half 16-byte BC3 blocks.
        Assert.False(Engine_AstcTranscode.Transcode(new byte[24], true, new byte[32]));
        // One 16-byte BC5 block needs 16 bytes of EAC output, two R11 blocks, and only 8 are
        // given.
        Assert.False(Engine_EacTranscode.Transcode(new byte[16], new byte[8]));
        // 8 bytes is half of a BC5 block.
        Assert.False(Engine_EacTranscode.Transcode(new byte[8], new byte[8]));
    }

    [Fact]
    public void Bc5BlockTranscodesToEacWithinAFewLevels()
    {
        // Red: a smooth 8-value ramp from 200 to 40. Green: six values plus the fixed 0 and 255.
        byte[] red = [200, 40, .. Bits3([0, 2, 3, 4, 5, 6, 7, 1, 1, 7, 6, 5, 4, 3, 2, 0])];
        // Because 60 < 180, this is the six-value palette, in which selectors 6 and 7 are the
        // fixed 0 and 255. Both appear in the ramp.
        byte[] green = [60, 180, .. Bits3([0, 1, 2, 3, 4, 5, 6, 7, 7, 6, 5, 4, 3, 2, 1, 0])];
        // A BC5 block is a red BC4 block followed by a green one, and each becomes an 8-byte R11
        // block.
        byte[] eac = new byte[16];

        Assert.True(Engine_EacTranscode.Transcode([.. red, .. green], eac));

        // Tolerances are in 8-bit levels after scaling. Green gets the wider one, because its
        // jumps to 0 and 255 sit beside the interpolated values.
        AssertChannel(DecodeBc4(red), DecodeR11(eac.AsSpan(0, 8)), 6);
        AssertChannel(DecodeBc4(green), DecodeR11(eac.AsSpan(8, 8)), 30);
    }

    /// <summary>
    /// Both arrays are 16 RGBA texels, 64 bytes each, in row order.
    /// </summary>
    private static void AssertClose(byte[] expected, byte[] actual, int colourTolerance, int alphaTolerance)
    {
        for (int i = 0; i < 16; i++)
        {
            int alpha = expected[i * 4 + 3];
            // Alpha that is fully on or off stays exactly so.
            int slack = alpha is 0 or 255 ? 0 : alphaTolerance;
            Assert.InRange(actual[i * 4 + 3], alpha - slack, alpha + slack);
            // A transparent texel's colour is not seen.
            if (alpha == 0) continue;
            for (int c = 0; c < 3; c++)
                Assert.True(Math.Abs(actual[i * 4 + c] - expected[i * 4 + c]) <= colourTolerance,
                    $"texel {i} channel {c}: {actual[i * 4 + c]} against {expected[i * 4 + c]}");
        }
    }

    /// <summary>
    /// An 11-bit value maps to 0..255 by value * 255 / 2047, so 2047 gives 255 and 1024 gives about
    /// 127.6.
    /// </summary>
    private static void AssertChannel(byte[] expected, int[] elevenBit, int tolerance)
    {
        for (int i = 0; i < 16; i++)
            Assert.InRange(elevenBit[i] * 255.0 / 2047, expected[i] - tolerance, expected[i] + tolerance);
    }

    /// <summary>
    /// The layout is little-endian: two RGB565 endpoints, then 32 index bits with texel 0 in the
    /// lowest two bits.
    /// </summary>
    private static byte[] Bc1(ushort c0, ushort c1, uint indices) =>
        [(byte)c0, (byte)(c0 >> 8), (byte)c1, (byte)(c1 >> 8), (byte)indices, (byte)(indices >> 8), (byte)(indices >> 16), (byte)(indices >> 24)];

    /// <summary>
    /// The BC3 alpha half is decoded like a BC4 block and written over the alpha of the colour
    /// half's texels.
    /// </summary>
    private static byte[] Bc3Texels(byte[] alpha, byte[] colour)
    {
        byte[] texels = DecodeBc1(colour, punchThrough: false);
        byte[] alphas = DecodeBc4(alpha);
        for (int i = 0; i < 16; i++) texels[i * 4 + 3] = alphas[i];
        return texels;
    }

    /// <summary>
    /// The 16 three-bit selectors fill 48 bits, with texel 0 lowest. The first six bytes
    /// BitConverter returns hold those bits on a little-endian machine.
    /// </summary>
    private static byte[] Bits3(int[] selectors)
    {
        ulong bits = 0;
        for (int i = 0; i < 16; i++) bits |= (ulong)selectors[i] << (3 * i);
        return [.. BitConverter.GetBytes(bits).AsSpan(0, 6)];
    }

    private static byte[] DecodeBc1(byte[] block, bool punchThrough = true)
    {
        int c0 = block[0] | block[1] << 8, c1 = block[2] | block[3] << 8;
        int[][] palette = new int[4][];
        palette[0] = Rgb565(c0);
        palette[1] = Rgb565(c1);
        // The four-colour palette is used when c0 > c1, or whenever punch-through is off.
        bool four = c0 > c1 || !punchThrough;
        palette[2] = four ? Mix(palette[0], palette[1], 2, 1, 3) : Mix(palette[0], palette[1], 1, 1, 2);
        palette[3] = four ? Mix(palette[0], palette[1], 1, 2, 3) : [0, 0, 0, 0];
        uint indices = BitConverter.ToUInt32(block, 4);
        byte[] texels = new byte[64];
        for (int i = 0; i < 16; i++)
            for (int c = 0; c < 4; c++)
                texels[i * 4 + c] = (byte)palette[(indices >> (2 * i)) & 3][c];
        return texels;
    }

    /// <summary>
    /// Each field is expanded by value * 255 / max with truncation. For 0x2104 that gives 4 * 255 /
    /// 31 = 32 for red and blue, and 8 * 255 / 63 = 32 for green.
    /// </summary>
    private static int[] Rgb565(int c) =>
        [((c >> 11) & 31) * 255 / 31, ((c >> 5) & 63) * 255 / 63, (c & 31) * 255 / 31, 255];

    /// <summary>
    /// This is a weighted mean with integer truncation. Mix(a, b, 2, 1, 3) on 255 and 0 gives 170.
    /// </summary>
    private static int[] Mix(int[] a, int[] b, int wa, int wb, int sum) =>
        [(wa * a[0] + wb * b[0]) / sum, (wa * a[1] + wb * b[1]) / sum, (wa * a[2] + wb * b[2]) / sum, 255];

    /// <summary>
    /// When a0 &gt; a1, six interpolants are spaced in sevenths. Otherwise four are spaced in
    /// fifths, followed by 0 and 255. For a0 = 255 and a1 = 0, selector 2 gives 6 * 255 / 7 = 218.
    /// </summary>
    private static byte[] DecodeBc4(byte[] block)
    {
        int a0 = block[0], a1 = block[1];
        int[] values = new int[8];
        values[0] = a0;
        values[1] = a1;
        for (int k = 1; k <= 6; k++)
            values[1 + k] = a0 > a1 ? ((7 - k) * a0 + k * a1) / 7 : k <= 4 ? ((5 - k) * a0 + k * a1) / 5 : k == 5 ? 0 : 255;
        ulong bits = 0;
        // The 48 selector bits follow the two endpoint bytes and are read little-endian.
        for (int i = 0; i < 6; i++) bits |= (ulong)block[2 + i] << (8 * i);
        byte[] output = new byte[16];
        for (int i = 0; i < 16; i++) output[i] = (byte)values[(bits >> (3 * i)) & 7];
        return output;
    }

    // EAC R11, unsigned.
    private static int[] DecodeR11(ReadOnlySpan<byte> block)
    {
        int[,] tables =
        {
            { -3, -6, -9, -15, 2, 5, 8, 14 }, { -3, -7, -10, -13, 2, 6, 9, 12 }, { -2, -5, -8, -13, 1, 4, 7, 12 },
            { -2, -4, -6, -13, 1, 3, 5, 12 }, { -3, -6, -8, -12, 2, 5, 7, 11 }, { -3, -7, -9, -11, 2, 6, 8, 10 },
            { -4, -7, -8, -11, 3, 6, 7, 10 }, { -3, -5, -8, -11, 2, 4, 7, 10 }, { -2, -6, -8, -10, 1, 5, 7, 9 },
            { -2, -5, -8, -10, 1, 4, 7, 9 }, { -2, -4, -8, -10, 1, 3, 7, 9 }, { -2, -5, -7, -10, 1, 4, 6, 9 },
            { -3, -4, -7, -10, 2, 3, 6, 9 }, { -1, -2, -3, -10, 0, 1, 2, 9 }, { -4, -6, -8, -9, 3, 5, 7, 8 },
            { -3, -5, -7, -9, 2, 4, 6, 8 },
        };
        ulong bits = 0;
        // The 64-bit block is read big-endian. Base codeword, multiplier and table index sit in
        // the top 16 bits, and the sixteen 3-bit modifier indices follow below them.
        for (int i = 0; i < 8; i++) bits = bits << 8 | block[i];
        int codeword = (int)(bits >> 56), multiplier = (int)(bits >> 52) & 15, table = (int)(bits >> 48) & 15;
        int[] values = new int[16];
        for (int x = 0; x < 4; x++)
            for (int y = 0; y < 4; y++)
            {
                // Modifier indices run down column by column, so x is the outer index here.
                int modifier = tables[table, (int)(bits >> (45 - 3 * (x * 4 + y))) & 7];
                // The value is base * 8 + 4 plus the modifier, which is scaled by multiplier * 8
                // unless the multiplier is 0. For base 100 and multiplier 2, that is 804 + 16 *
                // modifier, clamped to 0..2047.
                values[y * 4 + x] = Math.Clamp(codeword * 8 + 4 + (multiplier == 0 ? modifier : modifier * multiplier * 8), 0, 2047);
            }
        return values;
    }

    // ASTC 4x4 LDR, for the layouts a single-partition block with a 4x4 grid can take here.
    private static byte[] DecodeAstc(ReadOnlySpan<byte> block)
    {
        // BitArray puts bit i of the block at bit i % 8 of byte i / 8. Read therefore takes fields
        // least-significant bit first from bit 0.
        var bits = new System.Collections.BitArray(block.ToArray());
        int Read(int at, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++) value |= (bits[at + i] ? 1 : 0) << i;
            return value;
        }
        int mode = Read(0, 11);
        // Bits 11 and 12 hold the partition count less one, and only one partition is accepted.
        Assert.Equal(0, Read(11, 2));
        // The weight range comes from the block mode's range bits: values 3, 4 and 7 give 3, 4 and
        // 8 weight levels, and any other value throws.
        int range = ((mode & 3) << 1 | (mode >> 4) & 1) switch { 3 => 3, 4 => 4, 7 => 8, var r => throw new InvalidDataException("range " + r) };
        bool dual = (mode >> 10 & 1) == 1;
        // Only this weight-grid layout is accepted, with bits 5 and 6 equal to 2.
        Assert.Equal(2, (mode >> 5) & 3);
        // Endpoint mode 8 carries six RGB values, and alpha is then 255. Any other mode is read as
        // eight RGBA values.
        int cem = Read(13, 4);
        int planes = dual ? 2 : 1, count = 16 * planes;
        // Trits pack five values into 8 bits, so 16 weights take (128 + 4) / 5 = 26 bits.
        // Otherwise each weight takes 2 or 3 bits, so 32 dual-plane weights take 64.
        int weightBits = range == 3 ? (count * 8 + 4) / 5 : count * (range == 8 ? 3 : 2);
        // The weight stream runs down from bit 127.
        int Stream(int at, int n)
        {
            int value = 0;
            for (int i = 0; i < n; i++) value |= (bits[127 - at - i] ? 1 : 0) << i;
            return value;
        }
        int[] weights = new int[count];
        if (range == 3)
        {
            // Weights are taken in groups of five, one packed group each. A final group of n
            // weights uses (n * 8 + 4) / 5 bits, so 2 bits for a single weight.
            for (int start = 0, at = 0; start < count; start += 5)
            {
                int n = Math.Min(5, count - start), width = (n * 8 + 4) / 5;
                int[] trits = Trits(Stream(at, width));
                at += width;
                // A trit weight of 0, 1 or 2 unquantises to 0, 32 or 64.
                for (int k = 0; k < n; k++) weights[start + k] = trits[k] * 32;
            }
        }
        else
        {
            int width = range == 8 ? 3 : 2;
            for (int i = 0; i < count; i++)
            {
                int v = Stream(i * width, width);
                // Bits are replicated up to six bits, so 3-bit 5 becomes 45 and 2-bit 2 becomes
                // 42. Values above 32 then gain 1, so the full range ends at 64.
                int six = width == 3 ? v << 3 | v : v << 4 | v << 2 | v;
                weights[i] = six > 32 ? six + 1 : six;
            }
        }
        // In dual-plane mode the channel that takes the second weight sits in two bits just below
        // the weight data.
        int plane2 = dual ? Read(128 - weightBits - 2, 2) : -1;
        int values = cem == 8 ? 6 : 8;
        int[] v8 = new int[values];
        // Dual-plane endpoints here use 48 levels, with each value split into a trit and 4 low
        // bits.
        if (dual && range == 4)
        {
            // 48 levels: packed trits beside 4 bits, five values to a block.
            int[] tritBits = [2, 2, 1, 2, 1];
            for (int start = 0, at = 17; start < values; start += 5)
            {
                int n = Math.Min(5, values - start), packed = 0, shift = 0;
                int[] low = new int[5];
                for (int k = 0; k < n; k++)
                {
                    low[k] = Read(at, 4);
                    packed |= Read(at + 4, tritBits[k]) << shift;
                    at += 4 + tritBits[k];
                    shift += tritBits[k];
                }
                int[] trits = Trits(packed);
                for (int k = 0; k < n; k++)
                {
                    int a = (low[k] & 1) * 0x1FF, b = low[k] >> 1 & 1, c = low[k] >> 2 & 1, d = low[k] >> 3 & 1;
                    // This is the ASTC 48-level unquantisation: trit * 22 plus a bit pattern built
                    // from the low bits, XORed with the replicated low bit. The top bit of that
                    // low bit and the value shifted right by 2 then give the 8-bit endpoint.
                    int t = (trits[k] * 22 + (d << 8 | c << 7 | b << 6 | d << 2 | c << 1 | b)) ^ a;
                    v8[start + k] = a & 0x80 | t >> 2;
                }
            }
        }
        else
        {
            // Dual-plane blocks use 7-bit endpoints, widened by copying the top bit into the
            // lowest bit: 127 becomes 255 and 64 becomes 129.
            int endpointBits = dual ? 7 : 8;
            for (int i = 0; i < values; i++)
            {
                int q = Read(17 + i * endpointBits, endpointBits);
                v8[i] = endpointBits == 8 ? q : q << 1 | q >> 6;
            }
        }
        // Endpoint values alternate low and high per channel: v0/v1 for red, v2/v3 for green,
        // v4/v5 for blue and v6/v7 for alpha.
        int[] e0 = [v8[0], v8[2], v8[4], cem == 8 ? 255 : v8[6]];
        int[] e1 = [v8[1], v8[3], v8[5], cem == 8 ? 255 : v8[7]];
        // With a smaller sum for the second endpoint, ASTC reads the pair with blue contraction,
        // so only this order is decoded.
        Assert.True(e1[0] + e1[1] + e1[2] >= e0[0] + e0[1] + e0[2]);
        byte[] texels = new byte[64];
        for (int i = 0; i < 16; i++)
            for (int c = 0; c < 4; c++)
            {
                // In dual-plane mode, each texel's weights sit in pairs, and the second one drives
                // only the channel named by plane2.
                int w = dual ? weights[i * 2 + (c == plane2 ? 1 : 0)] : weights[i];
                // Endpoints widen to 16 bits by * 257, are interpolated with a 6-bit weight and
                // rounding, and keep the top byte. For endpoints 0 and 255 with weight 32: 65535 *
                // 32 + 32 = 2097152, then >> 6 gives 32768 and >> 8 gives 128.
                texels[i * 4 + c] = (byte)(((e0[c] * 257 * (64 - w) + e1[c] * 257 * w + 32) >> 6) >> 8);
            }
        return texels;
    }

    /// <summary>
    /// An 8-bit packed group unpacks into five trits by the ASTC trit decoding. For example, 0
    /// gives five zeros.
    /// </summary>
    private static int[] Trits(int t)
    {
        int Bit(int v, int b) => v >> b & 1;
        int c, t3, t4;
        if ((t >> 2 & 7) == 7) { c = (t >> 5 & 7) << 2 | t & 3; t4 = 2; t3 = 2; }
        else
        {
            c = t & 31;
            if ((t >> 5 & 3) == 3) { t4 = 2; t3 = Bit(t, 7); }
            else { t4 = Bit(t, 7); t3 = t >> 5 & 3; }
        }
        if ((c & 3) == 3) return [Bit(c, 3) << 1 | Bit(c, 2) & ~Bit(c, 3) & 1, Bit(c, 4), 2, t3, t4];
        if ((c >> 2 & 3) == 3) return [c & 3, 2, 2, t3, t4];
        return [Bit(c, 1) << 1 | Bit(c, 0) & ~Bit(c, 1) & 1, c >> 2 & 3, Bit(c, 4), t3, t4];
    }
}
