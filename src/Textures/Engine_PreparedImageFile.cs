using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;

namespace Peldelix.Textures;

/// <summary>
/// One upload-ready image on disk: a 28-byte header (magic, version, width, height, image format,
/// mipmap flag, payload length, all little-endian) and the payload bytes as the image holds them.
/// Writes go through a temporary file, so a reader never sees half an entry. Every failure reads
/// as a miss.
/// </summary>
public static class Engine_PreparedImageFile
{
    private const uint Magic = 0x474D4950u; // "PIMG"
    private const int Version = 1;
    private const int HeaderBytes = 28;

    public static bool TryWrite(string path, int width, int height, int format, bool mipmaps, ReadOnlySpan<byte> payload)
    {
        if (width <= 0 || height <= 0 || payload.IsEmpty)
            return false;
        string temp = path + "." + System.Environment.CurrentManagedThreadId + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            Span<byte> header = stackalloc byte[HeaderBytes];
            BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
            BinaryPrimitives.WriteInt32LittleEndian(header[4..], Version);
            BinaryPrimitives.WriteInt32LittleEndian(header[8..], width);
            BinaryPrimitives.WriteInt32LittleEndian(header[12..], height);
            BinaryPrimitives.WriteInt32LittleEndian(header[16..], format);
            BinaryPrimitives.WriteInt32LittleEndian(header[20..], mipmaps ? 1 : 0);
            BinaryPrimitives.WriteInt32LittleEndian(header[24..], payload.Length);
            using (var stream = new FileStream(temp, FileMode.Create, System.IO.FileAccess.Write, FileShare.None))
            {
                stream.Write(header);
                stream.Write(payload);
            }
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (Exception) { }
            return false;
        }
    }

    /// <summary>The payload of an entry that matches the expected size, format and mipmap flag, or null.</summary>
    public static byte[]? TryRead(string path, int width, int height, int format, bool mipmaps)
    {
        if (!TryReadPooled(path, out int w, out int h, out int f, out bool m, out byte[] pooled, out int length))
            return null;
        try
        {
            return w == width && h == height && f == format && m == mipmaps ? pooled.AsSpan(0, length).ToArray() : null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(pooled);
        }
    }

    /// <summary>
    /// Reads an entry into a buffer rented from the shared pool, which the caller returns; only
    /// its first payloadLength bytes are the payload.
    /// </summary>
    public static bool TryReadPooled(string path, out int width, out int height, out int format, out bool mipmaps,
        out byte[] payload, out int payloadLength)
    {
        width = height = format = payloadLength = 0;
        mipmaps = false;
        payload = Array.Empty<byte>();
        try
        {
            using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
            Span<byte> header = stackalloc byte[HeaderBytes];
            if (stream.ReadAtLeast(header, HeaderBytes, false) != HeaderBytes
                || BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic
                || BinaryPrimitives.ReadInt32LittleEndian(header[4..]) != Version)
                return false;
            int length = BinaryPrimitives.ReadInt32LittleEndian(header[24..]);
            if (length <= 0 || stream.Length != HeaderBytes + (long)length)
                return false;
            byte[] rented = ArrayPool<byte>.Shared.Rent(length);
            if (stream.ReadAtLeast(rented.AsSpan(0, length), length, false) != length)
            {
                ArrayPool<byte>.Shared.Return(rented);
                return false;
            }
            width = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
            format = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
            mipmaps = BinaryPrimitives.ReadInt32LittleEndian(header[20..]) != 0;
            payload = rented;
            payloadLength = length;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
