/*
 * Computes integer map bounds from the header of each GHF file that a scenario manifest lists,
 * then merges them into one enclosing box. Of resolves each reference, reads its bytes through the
 * given callback and passes them to TryRect. TryRect takes the first 20 header bytes from Head,
 * inflating them first when the data is gzip, and decodes them with Word. Files that fail to
 * resolve, read or validate are skipped.
 */
using System;
using System.IO;
using System.IO.Compression;
using Peldelix.Core;

namespace Peldelix.Level;

public static class Engine_LevelMapBounds
{
    public readonly record struct Bounds(int MinX, int MinY, int MaxX, int MaxY)
    {
        /// <summary>
        /// Larger of width and height, so (0,0,30,50) gives 50.
        /// </summary>
        public float Extent => Math.Max(MaxX - MinX, MaxY - MinY);
        public Bounds Union(Bounds other)
            => new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
                   Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
    }

    public static bool TryRect(byte[] ghf, out Bounds rect)
    {
        rect = default;
        byte[] head = Head(ghf);
        if (head == null) return false;
        // Offsets 0 and 4 hold the origin as raw float bits, and 12 and 16 hold sizes; bytes 8 to
        // 11 are not read.
        float minX = BitConverter.Int32BitsToSingle((int)Word(head, 0));
        float minY = BitConverter.Int32BitsToSingle((int)Word(head, 4));
        int width = (int)Word(head, 12);
        int height = (int)Word(head, 16);
        if (!float.IsFinite(minX) || !float.IsFinite(minY)
            || Math.Abs(minX) > 1e7f || Math.Abs(minY) > 1e7f
            || width < 2 || height < 2 || width > 8192 || height > 8192)
        {
            return false;
        }
        int x = (int)minX, y = (int)minY;
        // Sizes are halved, so origin 10.7 with width 100 gives MinX 10 and MaxX 60; the cast
        // truncates toward zero, turning -3.5 into -3.
        rect = new Bounds(x, y, x + width / 2, y + height / 2);
        return true;
    }

    public static Bounds? Of(ScenarioManifest manifest, Func<string, byte[]> read)
    {
        Bounds? hull = null;
        foreach (string reference in manifest.Ghf)
        {
            if (!Engine_LevelManifest.TryResolvePath(reference, read, out string path)) continue;
            byte[] bytes = read(path);
            if (bytes == null || !TryRect(bytes, out Bounds rect)) continue;
            // The first valid rect seeds the hull, and the result stays null if none validates.
            hull = hull?.Union(rect) ?? rect;
        }
        return hull;
    }

    private static byte[] Head(byte[] ghf)
    {
        if (ghf == null || ghf.Length < 2) return null;
        if (!Engine_GameGzip.IsGzip(ghf))
            return ghf.Length >= 20 ? ghf : null;
        try
        {
            using var input = new MemoryStream(ghf);
            using var inflate = new GZipStream(input, CompressionMode.Decompress);
            var head = new byte[20];
            for (int filled = 0; filled < head.Length;)
            {
                int read = inflate.Read(head, filled, head.Length - filled);
                // A stream that ends before 20 bytes means the header is too short.
                if (read <= 0) return null;
                filled += read;
            }
            return head;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Big-endian unsigned word; callers keep at+3 inside the 20-byte head.
    /// </summary>
    private static uint Word(byte[] data, int at)
        => ((uint)data[at] << 24) | ((uint)data[at + 1] << 16)
         | ((uint)data[at + 2] << 8) | data[at + 3];
}
