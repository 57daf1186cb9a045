using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Decomposes a shape's path geometry into independent triangles, one list per fill style.
///
/// Fills are matched across contours by winding ring rather than by connecting path order, so every
/// same-coloured region that meets at a vertex still becomes its own set of triangles instead of
/// melting into its neighbour. A group of several rings is triangulated with a trapezoidal
/// decomposition, because a ring repeated at a vertex gives Godot.Geometry2D.TriangulatePolygon an
/// outline it rejects outright.
/// </summary>
public static class SwfShapeTriangulator
{
    /// <summary>
    /// Fill style indices are 1-based into shape.FillStyles, so 0 (no fill) and indices past the
    /// list are skipped.
    /// </summary>
    public static List<SwfFillMesh> Build(SwfShape shape, SwfGeometry geometry)
    {
        var meshes = new List<SwfFillMesh>();
        // Sorted by fill index, so the meshes always come out in ascending fill order whatever
        // order the contours arrive in.
        var byFill = new SortedDictionary<int, List<List<Vector2>>>();
        foreach (var contour in geometry.Contours)
        {
            if (contour.FillStyle < 1 || contour.FillStyle > shape.FillStyles.Count)
            {
                continue;
            }
            // Fewer than three points cannot enclose any area.
            if (contour.Points.Count < 3)
            {
                continue;
            }
            if (!byFill.TryGetValue(contour.FillStyle, out var rings))
            {
                rings = new List<List<Vector2>>();
                byFill[contour.FillStyle] = rings;
            }
            rings.Add(contour.Points);
        }
        foreach (var (fill, rings) in byFill)
        {
            var triangles = Triangulate(rings);
            // A fill whose rings yield no complete triangle gets no mesh at all.
            if (triangles.Length >= 3)
            {
                meshes.Add(new SwfFillMesh { FillStyle = fill, Vertices = triangles });
            }
        }
        return meshes;
    }

    /// <summary>
    /// Triangulates a set of same-fill rings, grouping rings whose bounds overlap so separately drawn
    /// outlines of the same region become one group rather than being filled over each other.
    /// </summary>
    static Vector2[] Triangulate(List<List<Vector2>> rings)
    {
        if (rings.Count == 1)
        {
            return EarClip(rings[0]);
        }

        var boxes = new Rect2[rings.Count];
        for (var i = 0; i < rings.Count; i++)
        {
            boxes[i] = BoxOf(rings[i]);
        }

        var parent = new int[rings.Count];
        for (var i = 0; i < rings.Count; i++)
        {
            parent[i] = i;
        }
        // Grouping is transitive through union-find: if A overlaps B and B overlaps C, all three
        // share a group even when A and C do not touch.
        for (var a = 0; a < rings.Count; a++)
        {
            for (var b = a + 1; b < rings.Count; b++)
            {
                if (boxes[a].Intersects(boxes[b]))
                {
                    Union(parent, a, b);
                }
            }
        }

        var groups = new Dictionary<int, List<List<Vector2>>>();
        for (var i = 0; i < rings.Count; i++)
        {
            var root = Find(parent, i);
            if (!groups.TryGetValue(root, out var bucket))
            {
                bucket = new List<List<Vector2>>();
                groups[root] = bucket;
            }
            bucket.Add(rings[i]);
        }

        var triangles = new List<Vector2>();
        foreach (var bucket in groups.Values)
        {
            triangles.AddRange(bucket.Count == 1 ? EarClip(bucket[0]) : Trapezoids(bucket));
        }
        return triangles.ToArray();
    }

    /// <summary>
    /// Path halving: each visited node is re-pointed at its grandparent, which shortens later
    /// lookups.
    /// </summary>
    static int Find(int[] parent, int index)
    {
        while (parent[index] != index)
        {
            parent[index] = parent[parent[index]];
            index = parent[index];
        }
        return index;
    }

    static void Union(int[] parent, int a, int b)
    {
        var ra = Find(parent, a);
        var rb = Find(parent, b);
        if (ra != rb)
        {
            parent[rb] = ra;
        }
    }

    static Rect2 BoxOf(List<Vector2> ring)
    {
        // Starting at the extremes lets the first point set both corners. Rings reaching here
        // always have at least three points.
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        foreach (var point in ring)
        {
            min = new Vector2(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y));
            max = new Vector2(Math.Max(max.X, point.X), Math.Max(max.Y, point.Y));
        }
        return new Rect2(min, max - min);
    }

    static Vector2[] EarClip(List<Vector2> ring)
    {
        var points = ring.ToArray();
        var indices = Geometry2D.TriangulatePolygon(points);
        // An empty index list means TriangulatePolygon rejected the outline, so the ring falls
        // back to trapezoids.
        if (indices.Length < 3)
        {
            return Trapezoids(new List<List<Vector2>> { ring });
        }
        var triangles = new Vector2[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            // Every three consecutive entries form one triangle.
            triangles[i] = points[indices[i]];
        }
        return triangles;
    }

    /// <summary>
    /// Fills a group of rings by slicing the union they bound into horizontal trapezoids.
    ///
    /// The horizontal slabs are bounded by the distinct vertex heights of all the rings combined, so a
    /// shared edge between two outlines lies on a slab border in both and never shows a gap. Within each
    /// slab, every edge that spans it is ordered by where it sits at the slab's top and bottom, and the
    /// even-odd pairs of that ordering trace out the enclosed area without needing any polygon union.
    /// </summary>
    static Vector2[] Trapezoids(List<List<Vector2>> rings)
    {
        var edges = new List<Edge>();
        var levels = new List<float>();
        foreach (var ring in rings)
        {
            var count = ring.Count;
            for (var i = 0; i < count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % count];
                // Every vertex height becomes a slab border. Horizontal edges span no slab, and
                // their slope would divide by zero, so they are left out.
                levels.Add(a.Y);
                if (a.Y != b.Y)
                {
                    edges.Add(new Edge(a, b));
                }
            }
        }
        if (edges.Count == 0)
        {
            return Array.Empty<Vector2>();
        }
        // Duplicate heights stay in the list. The zero-height slabs they produce are skipped
        // below.
        levels.Sort();

        var result = new List<Vector2>();
        var hits = new List<float>();
        var ends = new List<float>();
        for (var slab = 0; slab + 1 < levels.Count; slab++)
        {
            var top = levels[slab];
            var bottom = levels[slab + 1];
            if (bottom - top <= 0f)
            {
                continue;
            }
            // Testing at the slab's midpoint avoids ambiguity at edge endpoints. Since every
            // vertex height is a border, an edge either spans the whole slab or misses it.
            var middle = (top + bottom) * 0.5f;
            hits.Clear();
            ends.Clear();
            foreach (var edge in edges)
            {
                if (edge.TopY > middle || edge.BottomY < middle)
                {
                    continue;
                }
                // Top and bottom crossings are sorted separately. Pairing them by rank assumes
                // spanning edges keep their left-to-right order across the slab.
                hits.Add(edge.XAt(top));
                ends.Add(edge.XAt(bottom));
            }
            if (hits.Count < 2)
            {
                continue;
            }
            hits.Sort();
            ends.Sort();
            // Even-odd pairing takes entries 0–1, 2–3 and so on. With an odd count, the last
            // crossing is left unpaired.
            for (var pair = 0; pair + 1 < hits.Count; pair += 2)
            {
                var topLeft = hits[pair];
                var topRight = hits[pair + 1];
                var bottomLeft = ends[pair];
                var bottomRight = ends[pair + 1];
                var a = new Vector2(topLeft, top);
                var b = new Vector2(topRight, top);
                var c = new Vector2(bottomRight, bottom);
                var d = new Vector2(bottomLeft, bottom);
                // Two triangles per trapezoid, a-b-c and a-c-d. For example, a top from x 0 to 10
                // at y 0 and a bottom from 2 to 8 at y 5 split along the a-c diagonal.
                result.Add(a);
                result.Add(b);
                result.Add(c);
                result.Add(a);
                result.Add(c);
                result.Add(d);
            }
        }
        return result.ToArray();
    }

    readonly struct Edge
    {
        public Edge(Vector2 a, Vector2 b)
        {
            TopY = Math.Min(a.Y, b.Y);
            BottomY = Math.Max(a.Y, b.Y);
            // Anchored at its top endpoint and carrying the inverse slope, so XAt divides once per edge.
            var top = a.Y < b.Y ? a : b;
            TopX = top.X;
            // The ratio is the same whichever endpoint comes first. For (0,0) to (4,8), Slope is
            // 0.5 and XAt(4) is 2.
            Slope = (b.X - a.X) / (b.Y - a.Y);
        }

        public float TopY { get; }
        public float BottomY { get; }
        float TopX { get; }
        float Slope { get; }
        public float XAt(float y) => TopX + (y - TopY) * Slope;
    }
}
