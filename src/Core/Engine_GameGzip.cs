using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Peldelix.Core;

/// <summary>
/// gzip conveniences over System.IO.Compression.
/// </summary>
public static class Engine_GameGzip
{
    /// <summary>
    /// 1F 8B is the gzip magic number from RFC 1952.
    /// </summary>
    public static bool IsGzip(byte[]? bytes) =>
        bytes is { Length: >= 2 } && bytes[0] == 0x1F && bytes[1] == 0x8B;

    public static byte[]? MaybeGunzip(byte[]? bytes)
    {
        if (bytes == null)
            return null;
        // The input array is never written. The result is either the decoded copy or that same
        // array.
        var owned = bytes;
        MaybeGunzip(ref owned);
        return owned;
    }

    /// <summary>
    /// Reports whether the payload was gzip and decoded, replacing it with the
    /// decompressed bytes when so.
    /// </summary>
    public static bool MaybeGunzip(ref byte[] bytes)
    {
        if (!IsGzip(bytes))
            return false;
        // Decode straight into a buffer of the trailer's stated size when
        // that size is believable; otherwise stream into a growing buffer.
        var fast = TryGunzipToStatedSize(bytes);
        if (fast != null)
        {
            bytes = fast;
            return true;
        }
        try
        {
            using var source = new MemoryStream(bytes);
            using var gzip = new GZipStream(source, CompressionMode.Decompress);
            using var plain = new MemoryStream();
            gzip.CopyTo(plain);
            bytes = plain.ToArray();
            return true;
        }
        catch (Exception cause) when (cause is IOException or InvalidDataException)
        {
            // Corrupt data leaves bytes unchanged.
            return false;
        }
    }

    private static byte[]? TryGunzipToStatedSize(byte[] bytes)
    {
        // 18 bytes is the smallest gzip member: a ten-byte header plus an eight-byte trailer.
        if (bytes.Length < 18)
            return null;
        var stated = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(^4));
        // ISIZE is the length modulo 2^32. For a 1,000-byte input, up to 64,000 is believed.
        if (stated == 0 || stated > bytes.Length * 64L || stated > int.MaxValue)
            return null;
        try
        {
            using var source = new MemoryStream(bytes);
            using var gzip = new GZipStream(source, CompressionMode.Decompress);
            var plain = new byte[(int)stated];
            gzip.ReadExactly(plain);
            // Leftover output means the stated size was wrong, so the streamed path decodes the
            // payload instead.
            return gzip.ReadByte() == -1 ? plain : null;
        }
        catch (Exception cause) when (cause is IOException or InvalidDataException or OutOfMemoryException)
        {
            return null;
        }
    }
}
