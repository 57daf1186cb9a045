/*
 * Reads 48-byte mip records of four big-endian plane descriptors and decodes one level into a
 * surface of BC blocks. TryDecodeLevel checks the record bounds first. A raw plane 0 is then
 * copied with its 16-bit words swapped, and untiled when the level is at least 32 blocks wide.
 * Otherwise the code walks one plane, or two for 16-byte block strides, dispatching on each
 * compression flag to the Huffman or variant decoders or a constant fill. Every decoded stream of
 * 8-byte blocks is scattered into the surface at the block stride, shifted by a per-plane byte
 * bias. The Huffman scheme resolved by the first Huffman plane is passed on to the planes after
 * it.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;
using System.Runtime.InteropServices;

namespace Peldelix.Textures;

/// <summary>One plane of a mip record: compression flag, data offset from the record start and size, each a big-endian u32.
/// A record holds four planes.</summary>
public readonly struct TexPlane(uint compFlag, uint dataOffset, uint size)
{
    public readonly uint CompFlag = compFlag;
    /// <summary>
    /// For a constant-fill plane (flag 6), this field carries the fill value instead of an offset.
    /// </summary>
    public readonly uint DataOffset = dataOffset;
    public readonly uint Size = size;
}

public static class Engine_TexPlanes
{
    public const int RecordSize = 48;
    private const int PlaneSize = 12;
    /// <summary>
    /// 48 / 12 gives four planes per record.
    /// </summary>
    public const int PlanesPerRecord = RecordSize / PlaneSize;

    // Plane compression flags; 1 and 11 share the Huffman block coder and differ only in a flag passed to it.
    public const uint CompHuffman = 1;
    public const uint CompHuffmanNoSwap = 11;
    /// <summary>
    /// Flags 2 and 3 reach the variant decoder as variants 1 and 2.
    /// </summary>
    public const uint CompVariantA = 2;
    public const uint CompVariantB = 3;
    public const uint CompConstantFill = 6;
    public const uint CompRaw = 7;

    /// <summary>
    /// Returns false with an empty array when the 48 bytes do not fit inside d.
    /// </summary>
    public static bool TryReadRecord(byte[] d, int recordOffset, out TexPlane[] planes)
    {
        planes = [];
        if (recordOffset < 0 || recordOffset + RecordSize > d.Length)
        {
            return false;
        }
        planes = new TexPlane[PlanesPerRecord];
        ReadPlanes(d, recordOffset, planes);
        return true;
    }

    private static void ReadPlanes(byte[] d, int recordOffset, Span<TexPlane> planes)
    {
        for (int p = 0; p < PlanesPerRecord; p++)
        {
            int b = recordOffset + (p * PlaneSize);
            // The three fields are big-endian u32 values at byte 0, 4 and 8 of each 12-byte plane.
            planes[p] = new TexPlane(BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(b, 4)), BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(b + 4, 4)), BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(b + 8, 4)));
        }
    }

    public static string DescribeRecord(byte[] d, int recordOffset)
    {
        if (!TryReadRecord(d, recordOffset, out TexPlane[] planes))
        {
            return "unreadable";
        }
        // Produces one space-separated entry per plane, for example "comp=1,off=48,size=1200
        // comp=0,off=0,size=0 ...".
        return string.Join(" ", planes.Select(p => $"comp={p.CompFlag},off={p.DataOffset},size={p.Size}"));
    }

    /// <summary>Decodes one mip record at the header's full size into a block surface.</summary>
    public static bool TryDecodeLevel(byte[] d, int recordOffset, TexHeader header, out byte[] surface, out string error)
        => TryDecodeLevel(d, recordOffset, header, header.Width, header.Height, out surface, out error);

    /// <summary>Decodes one mip record at an explicit level size; a decoded plane of another size is an error.</summary>
    public static bool TryDecodeLevel(byte[] d, int recordOffset, TexHeader header, int width, int height, out byte[] surface, out string error)
        => TryDecodeLevel(d, recordOffset, header, width, height, null, 0, out surface, out error);

    /// <summary>Decodes one mip record straight into the caller's buffer at targetOffset.</summary>
    internal static bool TryDecodeLevelInto(byte[] d, int recordOffset, TexHeader header, int width, int height, byte[] target, int targetOffset, out string error)
        => TryDecodeLevel(d, recordOffset, header, width, height, target, targetOffset, out _, out error);

    /// <summary>
    /// With a null target, surface is a fresh array of blocks * stride bytes. With a target, the
    /// blocks are written at targetOffset and surface is the target, except on the tiled raw path,
    /// where surface is the untiled array and the target gets a copy.
    /// </summary>
    private static bool TryDecodeLevel(byte[] d, int recordOffset, TexHeader header, int width, int height, byte[] target, int targetOffset, out byte[] surface, out string error)
    {
        surface = [];
        error = string.Empty;
        if (recordOffset < 0 || recordOffset + RecordSize > d.Length)
        {
            error = $"record at {recordOffset} is outside the file";
            return false;
        }
        Span<TexPlane> planes = stackalloc TexPlane[PlanesPerRecord];
        ReadPlanes(d, recordOffset, planes);
        int stride = header.BlockStride;
        // Only planes 0 and 1 are ever decoded here, and plane 1 only for 16-byte blocks.
        int planeCount = stride == 16 ? 2 : 1;
        // Example: a 10x6 level gives 3 * 2 = 6 blocks.
        int blocks = Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4);

        // Raw = the whole mip stored in plane 0 as byte-swapped 16-bit words, Xbox 360 tiled when at least 32 blocks wide.
        if (planes[0].CompFlag == CompRaw)
        {
            byte[] rental = null;
            try
            {
                // The offset is measured from the record start. A stored value above int's range
                // turns negative in the cast, and the check below rejects it.
                int offset = recordOffset + (int)planes[0].DataOffset;
                int rawSize = blocks * stride;
                if (offset < 0 || offset + rawSize > d.Length)
                {
                    error = $"raw record: need {rawSize} bytes at {offset}, file is {d.Length}";
                    return false;
                }
                int rawBlocksX = Math.Max(1, (width + 3) / 4);
                int rawBlocksY = Math.Max(1, (height + 3) / 4);
                // Levels narrower than 32 blocks are only byte-swapped, with no untiling.
                if (rawBlocksX < 32)
                {
                    // This path swaps in place, directly inside the caller's buffer or in a new
                    // array.
                    byte[] tail = target ?? new byte[rawSize];
                    int tailAt = target == null ? 0 : targetOffset;
                    Buffer.BlockCopy(d, offset, tail, tailAt, rawSize);
                    Engine_Xbox360Tiling.SwapWords16(tail.AsSpan(tailAt, rawSize)); // in place
                    surface = tail;
                    return true;
                }
                // The rental can be larger than requested, so only its first rawSize bytes are
                // used. The finally block returns it on every exit from this branch.
                rental = ArrayPool<byte>.Shared.Rent(rawSize);
                Span<byte> swapped = rental.AsSpan(0, rawSize);
                Span<byte> raw = d.AsSpan(offset, rawSize);
                raw.CopyTo(swapped);
                Engine_Xbox360Tiling.SwapWords16(swapped);
                surface = Engine_Xbox360Tiling.Untile(swapped, rawBlocksX, rawBlocksY, stride);
                if (target != null)
                {
                    Buffer.BlockCopy(surface, 0, target, targetOffset, rawSize);
                }
                return true;
            }
            finally
            {
                if (rental != null)
                {
                    ArrayPool<byte>.Shared.Return(rental);
                }
            }
        }

        // The output is handed to the caller, so it is allocated rather than rented.
        byte[] output = target ?? new byte[blocks * stride];
        Span<byte> o = target == null ? output : output.AsSpan(targetOffset, blocks * stride);
        // A new array is already zeroed, so only the caller's buffer needs clearing.
        if (target != null)
        {
            o.Clear(); // a rental's stale bytes must not survive a header that leaves a plane absent
        }

        // This stays false if every plane has flag 0, so such a record is reported as an error
        // rather than returned as an empty surface.
        bool decodedPlane = false;
        Engine_LhTexCodec.TexScheme scope = Engine_LhTexCodec.TexScheme.Auto; // resolved by the first Huffman plane
        for (int p = 0; p < planeCount; p++)
        {
            TexPlane plane = planes[p];
            // Flag 0 marks an absent plane, and its bytes in the surface stay zero.
            if (plane.CompFlag == 0)
            {
                continue;
            }
            int bias = PlaneBias(header.CodecId, p, stride);
            int offset = recordOffset + (int)plane.DataOffset;
            // The size is cut down to the bytes left in the file. An offset past the end gives 0.
            int have = (int)Math.Min(plane.Size, (uint)Math.Max(0, d.Length - offset));
            // compFlag 11 shares the Huffman block coder with compFlag 1
            switch (plane.CompFlag)
            {
                case CompHuffman:
                case CompHuffmanNoSwap:
                {
                    if (offset < 0 || have <= 0)
                    {
                        error = $"plane {p}: body outside the file";
                        return false;
                    }
                    // Passing true selects the flag-11 behaviour. The scheme goes in as scope and
                    // comes back out for later planes.
                    if (!Engine_LhTexCodec.TryDecodeCompressedMipPooled(d, offset, have, plane.CompFlag == CompHuffmanNoSwap, scope,
                            out int decodedW, out int decodedH, out byte[] block, out long inBytes, out long outBytes, out scope, out string err))
                    {
                        error = $"plane {p}: {err}";
                        return false;
                    }
                    try
                    {
                        // The pooled block is still returned by the finally when the size does not
                        // match.
                        if (decodedW != width || decodedH != height)
                        {
                            error = $"plane {p} decoded {decodedW}x{decodedH}, level is {width}x{height}";
                            return false;
                        }
                        // Only the first blocks * 8 bytes are used, because the rented array may
                        // be longer.
                        Scatter(block.AsSpan(0, blocks * 8), o, blocks, stride, bias);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(block);
                    }
                    decodedPlane = true;
                    break;
                }
                case CompVariantA or CompVariantB:
                {
                    // Flag 2 becomes variant 1, and flag 3 becomes variant 2.
                    int variant = (int)plane.CompFlag - 1;
                    if (!Engine_LhTexCodec.TryDecodeVariantPooled(d, offset, have, variant, width, height, scope, out byte[] block, out string err))
                    {
                        error = $"plane {p}: {err}";
                        return false;
                    }
                    Scatter(block.AsSpan(0, blocks * 8), o, blocks, stride, bias);
                    ArrayPool<byte>.Shared.Return(block);
                    decodedPlane = true;
                    break;
                }
                case CompConstantFill:
                    // The plane's DataOffset is reused as the fill value.
                    FillConstant(o, blocks, stride, bias, plane.DataOffset, ConstantKindFor(header.CodecId, p, stride));
                    decodedPlane = true;
                    break;
                default:
                    // Any other non-zero flag, such as 4, 5 or 8, fails the whole level.
                    error = $"plane {p}: unsupported compFlag {plane.CompFlag}";
                    return false;
            }
        }
        if (!decodedPlane)
        {
            error = "record has no live planes";
            return false;
        }
        surface = output;
        return true;
    }

    /// <summary>Copies decoded 8-byte blocks into the surface at the record stride, offset by the plane's bias.</summary>
    private static void Scatter(ReadOnlySpan<byte> src, Span<byte> dst, int blocks, int stride, int bias)
    {
        // This stops at whichever runs out first, the level's blocks or the decoded bytes.
        int n = Math.Min(blocks, src.Length / 8);
        if (stride == 8 && bias == 0)
        {
            // With stride 8 and no bias, the blocks are contiguous in both buffers, so one copy
            // does it.
            int fold = Math.Min(n * 8, dst.Length);
            src[..fold].CopyTo(dst);
            return;
        }
        ReadOnlySpan<ulong> srcWords = MemoryMarshal.Cast<byte, ulong>(src); // blocks are 8-aligned in both strides
        Span<ulong> dstWords = MemoryMarshal.Cast<byte, ulong>(dst);
        int strideWords = stride / 8;
        int biasWords = bias / 8;
        for (int b = 0; b < n; b++)
        {
            // Example: stride 16 with bias 8 puts block b at word 2b + 1, which is byte 16b + 8.
            int at = (b * strideWords) + biasWords;
            if (at >= dstWords.Length)
            {
                return;
            }
            dstWords[at] = srcWords[b];
        }
    }

    /// <summary>Byte position of a decoded plane inside a 16-byte block record: codec 3 puts plane n at n * 8, other codecs
    /// put plane 0 at 8. 8-byte records take no bias.</summary>
    private static int PlaneBias(int codecId, int planeIndex, int stride)
    {
        // Example for 16-byte records: codec 3 puts plane 0 at byte 0 and plane 1 at byte 8, while
        // other codecs put plane 0 at byte 8 and plane 1 at byte 0.
        if (stride != 16)
        {
            return 0;
        }
        if (codecId == 3)
        {
            return planeIndex * 8;
        }
        return planeIndex == 0 ? 8 : 0;
    }

    /// <summary>How a compFlag-6 plane's fill value becomes a block.</summary>
    private enum ConstantKind
    {
        /// <summary>
        /// A BC1 block with both endpoints set to one colour.
        /// </summary>
        Colour,
        /// <summary>
        /// A BC4 block with both endpoints set to the value.
        /// </summary>
        AlphaBc4,
        /// <summary>
        /// Sixteen identical 4-bit alpha values.
        /// </summary>
        AlphaExplicit,
    }

    /// <summary>8-byte records and plane 0 of non-codec-3 records fill a colour block; otherwise codec 1 fills explicit alpha and the rest BC4 alpha.</summary>
    private static ConstantKind ConstantKindFor(int codecId, int planeIndex, int stride) => stride != 16 || (codecId != 3 && planeIndex == 0) ? ConstantKind.Colour : codecId == 1 ? ConstantKind.AlphaExplicit : ConstantKind.AlphaBc4;

    private static void FillConstant(Span<byte> dst, int blocks, int stride, int bias, uint value, ConstantKind kind)
    {
        Span<byte> template = stackalloc byte[8];
        switch (kind)
        {
            case ConstantKind.Colour:
                // The low 24 bits are read as 0xRRGGBB and cut to 565 by shifts. For example,
                // 0xFF8040 gives 31, 32, 8, so c0 = 0xFC08.
                int r = (int)(value >>> 16) & 0xFF;
                int g = (int)(value >>> 8) & 0xFF;
                int b = (int)value & 0xFF;
                ushort c0 = (ushort)(((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3));
                template[0] = (byte)(c0 & 0xFF);
                template[1] = (byte)(c0 >> 8);
                // With c1 equal to c0, the block decodes in 3-colour mode. Zero selectors then
                // pick palette entry 0, which is the fill colour.
                template[2] = template[0];
                template[3] = template[1];
                template[4] = template[5] = template[6] = template[7] = 0;
                break;
            case ConstantKind.AlphaBc4:
                // Equal endpoints with all-zero codes make every texel decode to code 0, which is
                // the first endpoint.
                byte lumAlpha = (byte)(value & 0xFF);
                template[0] = lumAlpha;
                template[1] = lumAlpha;
                template[2] = template[3] = template[4] = template[5] = template[6] = template[7] = 0;
                break;
            case ConstantKind.AlphaExplicit:
                // The high nibble of the low byte is repeated for all sixteen texels. For example,
                // 0xC7 gives 0xC, so every byte becomes 0xCC.
                byte nibble = (byte)((value & 0xFF) >> 4);
                byte pair = (byte)((nibble << 4) | nibble);
                for (int i = 0; i < 8; i++)
                {
                    template[i] = pair;
                }
                break;
        }
        for (int b = 0; b < blocks; b++)
        {
            // Filling stops at the first block whose 8 bytes would run past the surface.
            int o = (b * stride) + bias;
            if (o + 8 > dst.Length)
            {
                return;
            }
            template.CopyTo(dst.Slice(o, 8));
        }
    }
}
