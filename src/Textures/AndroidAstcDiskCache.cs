using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.Textures;

/// <summary>
/// Disk cache of ASTC 4x4 upload-ready images, keyed by the source payload digest,
/// format, size, mipmaps and build stamp.
///
/// On a miss the image is prepared as usual and written to disk when it was encoded to
/// ASTC 4x4; on any read failure the caller gets the normally prepared image.
/// </summary>
public static class AndroidAstcDiskCache
{
    /// <summary>
    /// Digest of the source image's payload bytes, used in the cache file name.
    /// </summary>
    public delegate string PayloadDigest(ReadOnlySpan<byte> payload);

    /// <summary>
    /// Filename for this image's cache entry.
    /// </summary>
    internal static string FileName(Godot.Image image, string buildStamp, PayloadDigest digest)
    {
        // The digest covers only the payload, so format, size, mipmaps and stamp keep otherwise
        // equal payloads apart. An example name is "astc_<digest>_Rgba8_256x256m_<stamp>.bin".
        using var bytes = new Engine_ImageBytes(image);
        var mips = image.HasMipmaps() ? "m" : string.Empty;
        return "astc_" + digest(bytes.Span)
             + "_" + image.GetFormat()
             + "_" + image.GetWidth() + "x" + image.GetHeight()
             + mips + "_" + buildStamp + ".bin";
    }

    /// <summary>
    /// Android replacement for Engine_TextureUpload.PrepareAhead: the ASTC 4x4 image from disk
    /// when cached, otherwise the normally prepared image, stored when it came out as ASTC 4x4.
    /// Images whose upload target is not ASTC 4x4 bypass the cache. Disk hits are counted in
    /// <paramref name="cached"/>.
    /// </summary>
    public static Image PrepareAhead(
        Image image, string directory, string buildStamp, PayloadDigest digest,
        ref int cached)
    {
        var format = image.GetFormat();
        // Only images whose upload target is ASTC 4x4 use the disk; all others are prepared
        // without any file access.
        if (Engine_TextureUpload.Policy.Target(format) != Image.Format.Astc4X4)
            return Engine_TextureUpload.PrepareAhead(image);

        var w = image.GetWidth();
        var h = image.GetHeight();
        var path = Path.Combine(directory, FileName(image, buildStamp, digest));

        // The entry must match the source size and mipmap flag; anything else counts as a miss.
        var hit = Engine_PreparedImageFile.TryRead(
            path, w, h, (int)Image.Format.Astc4X4, image.HasMipmaps());
        if (hit is not null)
        {
            var disk = new Image();
            disk.SetData(w, h, image.HasMipmaps(),
                Image.Format.Astc4X4, hit);
            // Bytes that do not form a valid image fall through to normal preparation and are
            // overwritten below.
            if (!disk.IsEmpty())
            {
                Interlocked.Increment(ref cached);
                return disk;
            }
            disk.Dispose();
        }

        var prepared = Engine_TextureUpload.PrepareAhead(image);
        // Stored only when preparation produced a new ASTC 4x4 image. A returned original is never
        // written.
        if (prepared != image && prepared.GetFormat() == Image.Format.Astc4X4)
            Engine_PreparedImageFile.TryWrite(path, w, h, (int)Image.Format.Astc4X4,
                image.HasMipmaps(), prepared.GetData());
        return prepared;
    }

}
