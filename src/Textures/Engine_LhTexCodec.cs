using System;
using System.Buffers.Binary;

namespace Peldelix.Textures;

/// <summary>
/// The game's compressed texture records. What it reads: where a record lies in the file, and the
/// big-endian u16 width and height that open a compressed record's 444-byte header. What it does not
/// decode: any record body. The repository does not state the Huffman block coder of compFlags 1 and 11
/// (its code tables, its bit layout, the schemes a record resolves to), nor the layout of variants 1 and 2
/// (compFlags 2 and 3), so every decode returns false with an error naming what is not known.
/// </summary>
public static class Engine_LhTexCodec
{
    /// <summary>Bytes of a compressed record's header, width and height first.</summary>
    private const int CompressedHeaderBytes = 444;

    /// <summary>The scheme a record's Huffman planes share; Auto leaves it to the first plane.</summary>
    public enum TexScheme
    {
        Auto,
    }

    /// <summary>Decodes a Huffman-coded colour record (compFlag 1, or 11 with noSwap) to BC1 blocks.
    /// width and height are the record's own, read from its header even when the body is not decoded.</summary>
    public static bool TryDecodeCompressedMip(
        byte[] d, int offset, int size, bool noSwap, TexScheme scheme,
        out int width, out int height, out byte[] bc1, out long inBytes, out long outBytes,
        out TexScheme resolved, out string error)
    {
        width = 0;
        height = 0;
        bc1 = [];
        inBytes = 0;
        outBytes = 0;
        resolved = scheme;
        if (!InFile(d, offset, size, out error))
        {
            return false;
        }
        if (size < CompressedHeaderBytes)
        {
            error = $"compressed record of {size} bytes is shorter than its {CompressedHeaderBytes}-byte header";
            return false;
        }
        width = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(offset));
        height = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(offset + 2));
        error = $"{width}x{height} compressed record: the Huffman block coder (code tables, bit layout, schemes) is not stated in the repository";
        return false;
    }

    /// <summary>As TryDecodeCompressedMip, with blocks the caller returns to ArrayPool&lt;byte&gt;.Shared. As no body
    /// decodes, none is ever rented.</summary>
    public static bool TryDecodeCompressedMipPooled(
        byte[] d, int offset, int size, bool noSwap, TexScheme scheme,
        out int width, out int height, out byte[] block, out long inBytes, out long outBytes,
        out TexScheme resolved, out string error)
        => TryDecodeCompressedMip(d, offset, size, noSwap, scheme,
            out width, out height, out block, out inBytes, out outBytes, out resolved, out error);

    /// <summary>Decodes a variant record to 8-byte blocks: variant 1 is compFlag 2, variant 2 compFlag 3 and the
    /// single-channel (BC4, BC3 alpha) records.</summary>
    public static bool TryDecodeVariant(
        byte[] d, int offset, int size, int variant, int width, int height, out byte[] blocks, out string error)
        => TryDecodeVariant(d, offset, size, variant, width, height, TexScheme.Auto, out blocks, out error);

    /// <summary>Decodes a variant record with the scheme its record's Huffman plane resolved.</summary>
    public static bool TryDecodeVariant(
        byte[] d, int offset, int size, int variant, int width, int height, TexScheme scheme,
        out byte[] blocks, out string error)
    {
        blocks = [];
        if (!InFile(d, offset, size, out error))
        {
            return false;
        }
        error = $"{width}x{height} variant {variant} record: its layout is not stated in the repository";
        return false;
    }

    /// <summary>As TryDecodeVariant, with blocks the caller returns to ArrayPool&lt;byte&gt;.Shared. As no body
    /// decodes, none is ever rented.</summary>
    public static bool TryDecodeVariantPooled(
        byte[] d, int offset, int size, int variant, int width, int height, TexScheme scheme,
        out byte[] block, out string error)
        => TryDecodeVariant(d, offset, size, variant, width, height, scheme, out block, out error);

    private static bool InFile(byte[] d, int offset, int size, out string error)
    {
        error = offset < 0 || size <= 0 || (long)offset + size > d.Length
            ? $"record at {offset} with {size} bytes is outside the {d.Length}-byte file"
            : string.Empty;
        return error.Length == 0;
    }
}
