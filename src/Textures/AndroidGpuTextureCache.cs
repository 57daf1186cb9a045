/*
 * Reads the Android albedo cache of GPU-ready ASTC 4x4 images, which are stored as pre-encoded
 * files keyed by the source bytes. AndroidGpuTextureCache.TryLoad first checks eligibility and the
 * expected shape, then builds the file path from the key. It passes the open file to
 * AndroidGpuTextureContainer.TryRead, which accepts only a header and a compressed payload that
 * exactly match that shape. Every way of failing returns null so the caller prepares the texture
 * normally. Shared counters record hits, misses and invalid files.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.Textures;

/// <summary>
/// Expected shape of one GPU-native Android albedo image.
/// </summary>
public sealed record AndroidGpuTextureDescriptor(
    int Width,
    int Height,
    bool Mipmaps,
    bool HasAlpha);

/// <summary>
/// Strict fail-closed container for one exact GPU-native Android albedo image.
/// </summary>
/// <remarks>
/// A 33-byte header (magic, version, size, format, mipmaps, alpha, usage, count, payload
/// and compressed lengths) is followed by a DEFLATE stream that must inflate to exactly the
/// ASTC 4x4 payload size of the expected descriptor.
/// </remarks>
public static class AndroidGpuTextureContainer
{
    public const int MaximumEdge = 4096;
    public const int MaximumPayloadBytes = 32 << 20;

    /// <summary>
    /// Returns 0 for any shape the container cannot hold, so callers treat 0 as "not cacheable".
    /// Each level needs 16 bytes per 4x4 block. For example, 8x8 with mipmaps gives 64 + 16 + 16 +
    /// 16 = 112 bytes, and 64 bytes without mipmaps.
    /// </summary>
    public static int PayloadBytes(AndroidGpuTextureDescriptor descriptor)
    {
        var width = descriptor.Width;
        var height = descriptor.Height;
        if (width <= 0 || height <= 0 || width > MaximumEdge || height > MaximumEdge
            || width % 4 != 0 || height % 4 != 0)
            return 0;

        var total = 0L;
        while (true)
        {
            total += (long)((width + 3) / 4) * ((height + 3) / 4)
                * 16;
            // Mip levels keep halving down to 1x1. Partial blocks round up to one whole block, so
            // the 2x2 and 1x1 levels still cost 16 bytes each.
            if (!descriptor.Mipmaps || width == 1 && height == 1) break;
            width = Math.Max(1, width / 2);
            height = Math.Max(1, height / 2);
        }
        if (total > MaximumPayloadBytes) return 0;
        return (int)total;
    }

    public static bool TryRead(Stream input, AndroidGpuTextureDescriptor expected,
        out byte[] payload)
    {
        payload = Array.Empty<byte>();
        var payloadBytes = PayloadBytes(expected);
        // Seeking is required, because the header is read from position 0 and the total length is
        // compared with the header.
        if (payloadBytes is 0 || !input.CanRead || !input.CanSeek) return false;

        try
        {
            // Sizes are bounded before anything is read: at least a full header, and no more than
            // the payload cap plus 1 MB of slack.
            if (input.Length is < 33 or > MaximumPayloadBytes + (1 << 20)) return false;
            input.Position = 0;
            Span<byte> header = stackalloc byte[33];
            input.ReadExactly(header);

            // Every header field must match the expected descriptor exactly: version 4, width,
            // height, ASTC 4x4 format, mipmap and alpha flags, a usage byte no higher than 2, a
            // count of 1, and the computed payload size.
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x5854_4652u
                || BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) != 4u
                || BinaryPrimitives.ReadUInt32LittleEndian(header[8..]) != (uint)expected.Width
                || BinaryPrimitives.ReadUInt32LittleEndian(header[12..]) != (uint)expected.Height
                || BinaryPrimitives.ReadUInt32LittleEndian(header[16..]) != (uint)Image.Format.Astc4X4
                || header[20] != (expected.Mipmaps ? 1 : 0)
                || header[21] != (expected.HasAlpha ? 1 : 0)
                || header[22] > 2
                || BinaryPrimitives.ReadUInt16LittleEndian(header[23..]) != 1
                || BinaryPrimitives.ReadUInt32LittleEndian(header[25..]) != payloadBytes)
                return false;
            var compressedBytes = BinaryPrimitives.ReadUInt32LittleEndian(header[29..]);
            // The compressed length must account for every byte after the 33-byte header, with
            // nothing trailing.
            if (compressedBytes is 0 || input.Length != 33 + compressedBytes) return false;

            var buffer = new byte[payloadBytes];
            using var inflate = new DeflateStream(input, CompressionMode.Decompress, leaveOpen: true);
            inflate.ReadExactly(buffer);
            // The inflated data must be exactly the payload size. Any extra decompressed byte
            // rejects the file.
            if (inflate.ReadByte() != -1) return false;
            payload = buffer;
            return true;
        }
        catch (InvalidDataException)
        {
            // Corrupt DEFLATE data, short reads and bad arguments all end as a plain false.
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

/// <summary>
/// Eligibility, lookup and counters for the native Android albedo cache.
/// </summary>
public static class AndroidGpuTextureCache
{
    public const string Recipe =
        "android-gpu/astc4x4-unorm/rgba-identity/godot-4.7.1-medium/albedo/full-authored-tail/v1";

    /// <summary>
    /// These counters are updated with Interlocked and read through Interlocked.Read, so loader
    /// threads can update them while others read.
    /// </summary>
    private static long _hits;
    private static long _misses;
    private static long _invalid;
    private static long _payloadBytes;

    public static long Hits => Interlocked.Read(ref _hits);
    public static long Misses => Interlocked.Read(ref _misses);
    public static long Invalid => Interlocked.Read(ref _invalid);
    public static long PayloadBytes => Interlocked.Read(ref _payloadBytes);

    public static string Key(ReadOnlySpan<byte> source) =>
        Engine_TexCache.DerivedKey(Recipe, source, default(ReadOnlySpan<byte>));

    public static bool Eligible(bool android, bool astc, TexSemantic semantic,
        bool enhancementEnabled, bool mipsSuppressed, Image.Format sourceFormat) =>
        android && astc && semantic == TexSemantic.Albedo
            && !enhancementEnabled && !mipsSuppressed
            && sourceFormat is Image.Format.Rgba8 or Image.Format.Dxt1 or Image.Format.Dxt5;

    public static Image TryLoad(ReadOnlySpan<byte> source, TexSemantic semantic,
        Image original, bool hasAlpha)
    {
        // The policy is read once here, so the Android and ASTC flags come from a single snapshot.
        var policy = AndroidTextureUpload.Policy;
        // Setting PELDELIX_TEX_NO_MIPS to "1" counts as mips suppressed and turns the cache off.
        if (!Eligible(policy.Android, policy.Astc4x4, semantic, Engine_TexEnhance.Enabled,
            Godot.OS.GetEnvironment("PELDELIX_TEX_NO_MIPS") == "1", original.GetFormat()))
            return null;

        var descriptor = new AndroidGpuTextureDescriptor(
            original.GetWidth(), original.GetHeight(), original.HasMipmaps(), hasAlpha);
        // An unsupported shape returns null before touching the disk and changes no counter.
        if (AndroidGpuTextureContainer.PayloadBytes(descriptor) is 0) return null;

        var key = Key(source);
        // Files are spread across subfolders named by the first two characters of the key.
        var path = Path.Combine(
            Engine_AppRoot.Path, "gpu-textures", "astc4x4-v1", key[..2], key + ".rftx");
        try
        {
            if (!File.Exists(path))
            {
                Interlocked.Increment(ref _misses);
                return null;
            }

            using var input = File.OpenRead(path);
            if (!AndroidGpuTextureContainer.TryRead(input, descriptor, out var payload))
            {
                // A file that exists but is rejected counts as invalid, not as a miss.
                Interlocked.Increment(ref _invalid);
                return null;
            }

            var image = Image.CreateFromData(
                descriptor.Width, descriptor.Height, descriptor.Mipmaps, Image.Format.Astc4X4, payload);
            if (image.IsEmpty())
            {
                image.Dispose();
                Interlocked.Increment(ref _invalid);
                return null;
            }

            // Only a successful decode adds to hits and to the total of loaded payload bytes.
            Interlocked.Increment(ref _hits);
            Interlocked.Add(ref _payloadBytes, payload.Length);
            return image;
        }
        catch (IOException)
        {
            // A file that cannot be opened or read also counts as invalid.
            Interlocked.Increment(ref _invalid);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            Interlocked.Increment(ref _invalid);
            return null;
        }
    }
}
