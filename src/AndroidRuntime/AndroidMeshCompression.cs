using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android vertex-stream halving through Godot's
/// <c>ARRAY_FLAG_COMPRESS_ATTRIBUTES</c>: one switch, decision counters, and the
/// conditions under which a surface keeps the plain format.
///
/// A surface is compressed only when it is an unskinned triangle list with
/// positions, carries no tangents without normals, has finite positions and
/// UVs, a longest AABB side of at most <see cref="ExtentLimit"/>, and UVs that
/// are either inside the unit interval or within <see cref="UvLimit"/> and not
/// vanishingly small. The flag is not a speedup by itself; measure before
/// relying on the saving.
/// </summary>
public static class AndroidMeshCompression
{
    /// <summary>
    /// Override for canary builds, default false, on Android only.
    /// </summary>
    public const string Key = "android_compress_mesh_attributes";

    /// <summary>
    /// UV extents inside this range encode without visible loss.
    /// </summary>
    public const float UvLimit = 8f;

    /// <summary>
    /// Longest AABB side that still compresses.
    /// </summary>
    public const float ExtentLimit = 32f;

    /// <summary>
    /// Decide compares twice the UV magnitude with this, so magnitudes below 0.00005 become UvTiny.
    /// </summary>
    private const float SmallestUvScale = 0.0001f;
    /// <summary>
    /// One counter per verdict, indexed by its numeric value.
    /// </summary>
    private static readonly int[] Counts = new int[Enum.GetValues<Verdict>().Length];
    /// <summary>
    /// Nullable so that a false result is cached too and the config is read only once.
    /// </summary>
    private static bool? _enabled;
    private static long _savedBytes;

    /// <summary>
    /// True on Android when the config switch is on; read once and cached.
    /// </summary>
    public static bool Enabled => _enabled ??= ReadEnabled();

    private static bool ReadEnabled()
    {
        if (!Engine_Platform.IsAndroid)
        {
            return false;
        }
        try
        {
            return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, false);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The format flag to commit with this arrays payload, counting each
    /// decision and the bytes saved.
    /// </summary>
    public static Mesh.ArrayFormat FlagFor(Mesh.PrimitiveType primitive, Godot.Collections.Array arrays)
    {
        // Zero is the plain format; nothing is counted while the switch is off.
        if (!Enabled)
        {
            return 0;
        }
        var verdict = Judge(primitive, arrays, out var vertices, out var savedPerVertex);
        // Atomic, so concurrent commits do not lose counts.
        Interlocked.Increment(ref Counts[(int)verdict]);
        if (verdict != Verdict.Compressed)
        {
            return 0;
        }
        // Widened before multiplying: 1,000,000 vertices at 16 bytes adds 16,000,000.
        Interlocked.Add(ref _savedBytes, (long)vertices * savedPerVertex);
        return Mesh.ArrayFormat.FlagCompressAttributes;
    }

    /// <summary>
    /// Pure decision: every condition above, measured from the payload.
    /// <paramref name="savedPerVertex"/> is the vertex-stream saving only.
    /// </summary>
    public static Verdict Judge(Mesh.PrimitiveType primitive, Godot.Collections.Array arrays, out int vertices, out int savedPerVertex)
    {
        // Both outs stay zero on every structural rejection.
        vertices = 0;
        savedPerVertex = 0;
        var triangles = primitive == Mesh.PrimitiveType.Triangles;
        // Either bones or weights alone marks the surface as skinned.
        var skinned = Has(arrays, Mesh.ArrayType.Bones) || Has(arrays, Mesh.ArrayType.Weights);
        // Positions and normals count only with the exact packed type, while tangents count with
        // any non-nil value.
        var positions = Is(arrays, Mesh.ArrayType.Vertex, Variant.Type.PackedVector3Array);
        var normals = Is(arrays, Mesh.ArrayType.Normal, Variant.Type.PackedVector3Array);
        var tangents = Has(arrays, Mesh.ArrayType.Tangent);
        // Structural verdicts need no payload reads, so the extent and UV
        // measurement runs only once they pass.
        var early = new Shape(triangles, skinned, positions, normals, tangents, 0f, true, UvRange.None, UvRange.None);
        // With zero extent and absent UV channels the placeholder passes every later check, so
        // Compressed here means only the structural checks passed.
        var shape = Decide(early);
        if (shape != Verdict.Compressed)
        {
            return shape;
        }
        // `arrays[i].AsXArray()` copies the packed array.
        var points = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        vertices = points.Length;
        var (longestSide, positionsFinite) = Extent(points);
        // A UV slot holding any other type is treated as absent.
        var uv = Is(arrays, Mesh.ArrayType.TexUV, Variant.Type.PackedVector2Array) ? Measure(arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array()) : UvRange.None;
        var uv2 = Is(arrays, Mesh.ArrayType.TexUV2, Variant.Type.PackedVector2Array) ? Measure(arrays[(int)Mesh.ArrayType.TexUV2].AsVector2Array()) : UvRange.None;
        // Vertex plus normal, then each UV channel present.
        savedPerVertex = 4 + (normals ? 4 : 0) + (uv.Present ? 4 : 0) + (uv2.Present ? 4 : 0);
        // Only the measured fields replace the placeholders. Example: positions, normals and one
        // UV channel save 12 bytes per vertex.
        return Decide(early with { LongestSide = longestSide, PositionsFinite = positionsFinite, Uv = uv, Uv2 = uv2 });
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure names the verdict.
    /// </summary>
    public static Verdict Decide(in Shape shape)
    {
        if (!shape.Triangles)
        {
            return Verdict.NotTriangles;
        }
        if (shape.Skinned)
        {
            return Verdict.Skinned;
        }
        if (!shape.Positions)
        {
            return Verdict.NoPositions;
        }
        // Tangents are only compressed alongside normals.
        if (shape.Tangents && !shape.Normals)
        {
            return Verdict.TangentWithoutNormal;
        }
        // A NaN or huge position would seed UV0/AABB scaling; non-finite UVs may
        // incorrectly pass the range checks, so demand finite inputs first.
        if (!shape.PositionsFinite || !shape.Uv.Finite || !shape.Uv2.Finite || !float.IsFinite(shape.LongestSide))
        {
            return Verdict.NotFinite;
        }
        // Strictly greater, so a side of exactly 32 still compresses.
        if (shape.LongestSide > ExtentLimit)
        {
            return Verdict.TooLarge;
        }

        // Absent channels count as in the unit range, so this passes without looking at
        // magnitudes.
        if (shape.Uv.InUnit && shape.Uv2.InUnit)
        {
            return Verdict.Compressed;
        }
        // The largest absolute coordinate of either channel. A channel spanning (-2, 0) to (3,
        // 0.5) gives 3.
        var uvMax = MathF.Max(shape.Uv.Magnitude, shape.Uv2.Magnitude);
        // Exactly 8 still passes.
        if (uvMax > UvLimit)
        {
            return Verdict.UvTiled;
        }
        // Below the smallest UV step the encoder resolves, the range is degenerate.
        return uvMax * 2f < SmallestUvScale ? Verdict.UvTiny : Verdict.Compressed;
    }

    /// <summary>
    /// Min and max start at zero, so the range always includes the origin. An empty span yields a
    /// present, in-unit range.
    /// </summary>
    public static UvRange Measure(ReadOnlySpan<Vector2> uvs)
    {
        var min = Vector2.Zero;
        var max = Vector2.Zero;
        var finite = true;
        foreach (var uv in uvs)
        {
            finite &= float.IsFinite(uv.X) && float.IsFinite(uv.Y);
            min = min.Min(uv);
            max = max.Max(uv);
        }
        return new UvRange(true, min, max, finite);
    }

    /// <summary>
    /// Longest AABB side, plus whether every coordinate is finite. Non-finite
    /// axes are skipped by Min/Max and can fake a small extent.
    /// </summary>
    public static (float Extent, bool Finite) Extent(ReadOnlySpan<Vector3> points)
    {
        if (points.IsEmpty)
        {
            return (0f, true);
        }
        // Seeded from the first point, so the box covers only the points themselves.
        var min = points[0];
        var max = points[0];
        var finite = true;
        foreach (var point in points)
        {
            finite &= float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);
            min = min.Min(point);
            max = max.Max(point);
        }
        var size = max - min;
        // Points (0,0,0) and (3,10,-4) give sides 3, 10 and 4, so the result is 10.
        return (MathF.Max(size.X, MathF.Max(size.Y, size.Z)), finite);
    }

    /// <summary>
    /// Decision mix for last-status reports (counts since process start).
    /// </summary>
    public static Dictionary<string, object> Stats()
    {
        // Reading Enabled here can trigger the one-time config read.
        var result = new Dictionary<string, object> { ["enabled"] = Enabled };
        foreach (Verdict verdict in Enum.GetValues<Verdict>())
        {
            // Each counter is read on its own, not as one snapshot.
            result[verdict.ToString()] = Volatile.Read(ref Counts[(int)verdict]);
        }
        // Bytes to MiB at one decimal: 16,000,000 bytes report as 15.3.
        result["savedMB"] = Math.Round(Interlocked.Read(ref _savedBytes) / 1048576.0, 1);
        return result;
    }

    /// <summary>
    /// A slot beyond the array's length counts as absent, and any non-nil type counts as present.
    /// </summary>
    private static bool Has(Godot.Collections.Array arrays, Mesh.ArrayType slot)
        => arrays.Count > (int)slot && arrays[(int)slot].VariantType != Variant.Type.Nil;

    private static bool Is(Godot.Collections.Array arrays, Mesh.ArrayType slot, Variant.Type type)
        => arrays.Count > (int)slot && arrays[(int)slot].VariantType == type;

    /// <summary>
    /// Values index Counts, so members must keep default numbering from zero.
    /// </summary>
    public enum Verdict
    {
        Compressed,
        NotTriangles,
        Skinned,
        NoPositions,
        TangentWithoutNormal,
        NotFinite,
        TooLarge,
        UvTiled,
        UvTiny,
    }

    /// <summary>
    /// Measured range of one UV channel. `Finite` tracks every coordinate so a
    /// NaN between valid endpoints cannot disappear from Min/Max.
    /// </summary>
    public readonly record struct UvRange(bool Present, Vector2 Min, Vector2 Max, bool Finite)
    {
        /// <summary>
        /// Absent and finite, so it never fails the finite check and measures 0.
        /// </summary>
        public static readonly UvRange None = new(false, Vector2.Zero, Vector2.Zero, true);

        /// <summary>
        /// Bounds are inclusive: 0 and 1 are both in the unit range.
        /// </summary>
        public bool InUnit => !Present || Min.X >= 0f && Min.Y >= 0f && Max.X <= 1f && Max.Y <= 1f;

        public float Magnitude => !Present
            ? 0f
            : MathF.Max(MathF.Max(MathF.Abs(Min.X), MathF.Abs(Max.X)), MathF.Max(MathF.Abs(Min.Y), MathF.Abs(Max.Y)));
    }

    /// <summary>
    /// Raw measurements a verdict is built from.
    /// </summary>
    public readonly record struct Shape(bool Triangles, bool Skinned, bool Positions, bool Normals, bool Tangents, float LongestSide, bool PositionsFinite, UvRange Uv, UvRange Uv2);
}
