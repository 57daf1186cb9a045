/*
 * Builds and recognises the names of prefetched fx cache files: 16 hashed bytes as lowercase hex,
 * format, size, an "m" for mipmaps and a build tag. IsStale flags fx_ files that carry any other
 * build tag.
 */
using System;

namespace Peldelix.Fx;

public static class Engine_FxPrefetchFiles
{
    public static string FileName(ReadOnlySpan<byte> sha256, int format, int width, int height, bool mipmaps, string build)
        => $"fx_{Convert.ToHexString(sha256.Slice(0, 16)).ToLowerInvariant()}_{format}_{width}x{height}{(mipmaps ? "m" : string.Empty)}_{build}.bin";

    public static bool IsStale(string fileName, string build)
        => fileName.StartsWith("fx_", StringComparison.Ordinal) &&
           !fileName.EndsWith("_" + build + ".bin", StringComparison.Ordinal) &&
           !fileName.Contains("_" + build + ".bin.", StringComparison.Ordinal);
}
