/*
 * Validates a splat-weight grid and reduces it to one presence bit per texel per material, so
 * queries can ask which materials have any nonzero weight inside a world-space rectangle.
 * TryCreate checks the layout, then fills the bitset with one parallel task per material plane.
 * Mask turns a rectangle into a padded texel range through Support and tests each plane's bits
 * with Contains. Engine_TerrainWeightRegistry attaches one such object to an owner through a weak
 * table and returns -1 when nothing is recorded.
 */
using System.Runtime.CompilerServices;

namespace Peldelix.Level;

/// <summary>Validated immutable terrain layout and one-bit dense-weight presence.</summary>
internal sealed class Engine_TerrainWeightSupport
{
    private readonly ulong[] _presence;
    private readonly int _width, _height, _planes, _wordsPerRow, _chunksX, _chunksZ;
    private readonly float _originX, _originZ, _extentX, _extentZ;

    private Engine_TerrainWeightSupport(TerrainSplatData data, ulong[] presence, int wordsPerRow)
    {
        _presence = presence; _wordsPerRow = wordsPerRow;
        _width = data.WeightWidth; _height = data.WeightHeight; _planes = data.MaterialCount;
        _chunksX = data.ChunkWidth; _chunksZ = data.ChunkHeight;
        _originX = data.WorldOriginX; _originZ = data.WorldOriginZ;
        _extentX = data.ChunkExtentX; _extentZ = data.ChunkExtentZ;
    }

    internal long RetainedBytes => _presence.Length * (long)sizeof(ulong);

    internal static Engine_TerrainWeightSupport? TryCreate(TerrainSplatData? data)
    {
        // At most 32 planes, so each fits one bit of the returned mask. Each axis must hold 32
        // texels per chunk plus one extra edge texel; for example, 4 chunks need 129.
        if (data is null || data.MaterialCount is < 1 or > 32 || data.ChunkWidth <= 0 || data.ChunkHeight <= 0
            || data.WeightWidth != data.ChunkWidth * 32L + 1 || data.WeightHeight != data.ChunkHeight * 32L + 1
            || !float.IsFinite(data.WorldOriginX) || !float.IsFinite(data.WorldOriginZ)
            || !float.IsFinite(data.ChunkExtentX) || data.ChunkExtentX <= 0
            || !float.IsFinite(data.ChunkExtentZ) || data.ChunkExtentZ <= 0
            || data.Weights is null
            || data.Weights.LongLength != (long)data.WeightWidth * data.WeightHeight * data.MaterialCount)
            return null;
        // Each plane row is padded to whole 64-bit words, so a 129-texel row takes (129 + 63) / 64
        // = 3 words.
        var rowWords = checked(data.WeightWidth + 63) / 64;
        var presenceLength = (long)rowWords * data.WeightHeight * data.MaterialCount;
        if (presenceLength > int.MaxValue) return null;
        var presence = new ulong[(int)presenceLength];
        var area = checked(data.WeightWidth * data.WeightHeight);
        var finite = true;
        // Planes write disjoint ranges of presence, so the loop needs no locking. A non-finite
        // weight stops its own plane and makes the whole result null.
        System.Threading.Tasks.Parallel.For(0, data.MaterialCount, plane =>
        {
            for (var z = 0; z < data.WeightHeight; z++)
            for (var x = 0; x < data.WeightWidth; x++)
            {
                var weight = data.Weights[plane * area + z * data.WeightWidth + x];
                if (!float.IsFinite(weight))
                {
                    System.Threading.Volatile.Write(ref finite, false);
                    return;
                }
                // A texel counts as present once it quantizes above zero, which happens from a
                // weight of 0.5 / 255, about 0.00196, upward.
                if (Quantize(weight) != 0)
                    presence[(plane * data.WeightHeight + z) * rowWords + x / 64] |= 1UL << (x & 63);
            }
        });
        return finite ? new Engine_TerrainWeightSupport(data, presence, rowWords) : null;
    }

    /// <summary>
    /// Clamps to 0..1 and rounds to nearest; for example, 0.5 gives 127.5 + 0.5 = 128.
    /// </summary>
    internal static byte Quantize(float weight) => weight <= 0 ? (byte)0
        : weight >= 1 ? (byte)255 : (byte)(weight * 255 + 0.5f);

    internal static byte[] PackLayer(float[] weights, float[] cliffShares, long offset, int area)
    {
        // The check is written as offset > length - area so it never has to compute offset + area,
        // which could overflow.
        if (offset < 0 || area < 0 || offset > weights.LongLength - area)
            throw new ArgumentOutOfRangeException(nameof(offset));
        // The output interleaves two bytes per texel: the quantized weight, then the quantized
        // cliff share, or 255 when cliffShares is too short to reach that texel.
        var result = new byte[checked(area * 2)];
        for (var i = 0; i < area; i++)
        {
            result[i * 2] = Quantize(weights[offset + i]);
            result[i * 2 + 1] = cliffShares.Length > offset + i ? Quantize(cliffShares[offset + i]) : (byte)255;
        }
        return result;
    }

    internal int Mask(float minX, float minZ, float maxX, float maxZ)
    {
        // -1 signals an invalid rectangle; NaN, infinite or reversed bounds all take this path.
        if (!float.IsFinite(minX) || !float.IsFinite(minZ) || !float.IsFinite(maxX)
            || !float.IsFinite(maxZ) || minX > maxX || minZ > maxZ) return -1;
        // Example: with origin 0, extent 64, 4 chunks and 129 texels, x from 10 to 20 maps to
        // texels 5 and 10, which padding widens to 4..11.
        var range = Support(minX, maxX, _originX, _extentX, _chunksX, _width);
        var depth = Support(minZ, maxZ, _originZ, _extentZ, _chunksZ, _height);
        uint mask = 0;
        for (var plane = 0; plane < _planes; plane++)
            if (Contains(plane, range.Item1, range.Item2, depth.Item1, depth.Item2)) mask |= 1u << plane;
        return (int)mask;
    }

    private static (int Low, int High) Support(float min, float max, float origin,
        float extent, int chunks, int size)
    {
        // A world position becomes a chunk fraction clamped just below the chunk count, then a
        // texel position at 32 per chunk, clamped to the grid.
        double Texel(float value) => Math.Clamp(Math.Clamp((value - (double)origin) / extent, 0, chunks - 0.001) * 32, 0, size - 1);
        // Floor and ceiling widen the span to whole texels, one more texel is added on each side,
        // and the result is clamped to the grid.
        return (Math.Clamp((int)Math.Floor(Texel(min)) - 1, 0, size - 1),
            Math.Clamp((int)Math.Ceiling(Texel(max)) + 1, 0, size - 1));
    }

    private bool Contains(int plane, int minX, int maxX, int minZ, int maxZ)
    {
        var firstWord = minX / 64; var lastWord = maxX / 64;
        var firstMask = ulong.MaxValue << (minX & 63);
        // Subtraction binds tighter than >>, so lastMask keeps bits 0 through maxX & 63, and
        // firstMask keeps bits from minX & 63 upward. For minX 70 and maxX 130, word 1 keeps bits
        // 6–63 and word 2 keeps bits 0–2. When both ends fall in one word, both masks apply.
        var lastMask = ulong.MaxValue >> 63 - (maxX & 63);
        for (var z = minZ; z <= maxZ; z++)
        {
            var row = (plane * _height + z) * _wordsPerRow;
            for (var word = firstWord; word <= lastWord; word++)
            {
                var bits = (ulong)((word == firstWord ? (long)firstMask : -1L)
                    & (word == lastWord ? (long)lastMask : -1L));
                // Returns on the first overlapping set bit, so a plane scans its whole range only
                // when it is absent.
                if ((_presence[row + word] & bits) != 0) return true;
            }
        }
        return false;
    }
}

/// <summary>
/// Owners are held weakly as keys, so a recorded support lives only as long as its owner.
/// </summary>
internal sealed class Engine_TerrainWeightRegistry<TOwner>
    where TOwner : class
{
    private readonly ConditionalWeakTable<TOwner, Engine_TerrainWeightSupport> _supports = new();

    internal void Record(TOwner owner, Engine_TerrainWeightSupport? support)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The entry is removed before Add because ConditionalWeakTable.Add throws on an existing
        // key. Recording null just clears the owner's entry.
        _supports.Remove(owner);
        if (support is not null) _supports.Add(owner, support);
    }

    /// <summary>
    /// Returns -1 for a null or unrecorded owner, the same value the support's own Mask gives for
    /// an invalid rectangle.
    /// </summary>
    internal int Mask(TOwner? owner, float minX, float minZ, float maxX, float maxZ)
        => owner is not null && _supports.TryGetValue(owner, out var support)
            ? support.Mask(minX, minZ, maxX, maxZ) : -1;
}
