/*
 * Converts a shape's paths into drawable geometry. Build traces each non-empty path into a segment
 * that holds both exact integer twip anchors and flattened pixel points. Paths with a positive
 * line style are copied as strokes, and paths with positive fill styles are grouped by fill.
 * Stitch then chains each fill's segments into contours by matching anchors exactly, and counts
 * the chains that never return to their start. Nothing is shared between calls, so each Build
 * works only from the shape it is given.
 */
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Flattened outline of one fill region of a shape, in shape-local pixels.
/// </summary>
public sealed class SwfContour
{
    public List<Vector2> Points { get; } = new();
    public bool Closed { get; set; }
    public int FillStyle { get; init; }
}

/// <summary>One stroked path (outline) for a shape.</summary>
public sealed class SwfStroke
{
    public List<Vector2> Points { get; } = new();
    public int LineStyle { get; init; }
}

/// <summary>
/// Output of Build; OpenContours counts the contours whose chain of segments broke off before
/// reaching its starting anchor.
/// </summary>
public sealed class SwfGeometry
{
    public List<SwfContour> Contours { get; } = new();
    public List<SwfStroke> Strokes { get; } = new();
    public int OpenContours { get; set; }
}

/// <summary>
/// Converts a shape's edge records into geometry: traces each path, flattens quadratic
/// Béziers into shape-local pixels, collects stroked paths, and stitches the traced paths
/// into contours per fill style.
/// </summary>
public static class SwfShapeGeometry
{
    /// <summary>
    /// Twenty twips make one pixel, so a 400-twip width is 20 pixels.
    /// </summary>
    public const float TwipsPerPixel = 20f;

    public static SwfGeometry Build(SwfShape shape, float curveTolerancePixels = 0.25f)
    {
        var geometry = new SwfGeometry();
        // Segments grouped by fill style index, kept apart so Stitch only ever joins edges of the
        // same fill.
        var segments = new Dictionary<int, List<Segment>>();

        foreach (SwfPath path in shape.Paths)
        {
            Segment? traced = Trace(path, curveTolerancePixels);
            if (traced == null)
                continue;

            // Only positive style indices are recorded; a path with style 0 adds no stroke and no
            // fill segment for that side.
            if (path.LineStyle > 0)
            {
                var stroke = new SwfStroke { LineStyle = path.LineStyle };
                stroke.Points.AddRange(traced.Points);
                geometry.Strokes.Add(stroke);
            }

            if (path.FillStyle1 > 0)
                Add(segments, path.FillStyle1, traced);
            // The FillStyle0 side is added reversed so that every segment in a fill's list runs
            // head to tail in the same sense, which is what Stitch relies on to chain them.
            if (path.FillStyle0 > 0)
                Add(segments, path.FillStyle0, Reverse(traced));
        }

        foreach ((int fill, List<Segment> list) in segments)
            Stitch(geometry, fill, list);

        return geometry;
    }

    private static void Add(Dictionary<int, List<Segment>> map, int fill, Segment segment)
    {
        if (!map.TryGetValue(fill, out var list))
        {
            list = new List<Segment>();
            map[fill] = list;
        }
        list.Add(segment);
    }

    private static Segment Reverse(Segment segment)
    {
        var anchors = new List<Vector2I>(segment.Anchors);
        anchors.Reverse();
        var points = new List<Vector2>(segment.Points);
        points.Reverse();
        return new Segment { Anchors = anchors, Points = points };
    }

    /// <summary>
    /// Walks one path. Edges join head to tail per the SWF format; Béziers are subdivided
    /// with the step count scaled to their curvature, between 1 and 64 steps.
    /// </summary>
    private static Segment? Trace(SwfPath path, float tolerancePixels)
    {
        if (path.Edges.Count == 0)
            return null;

        // Anchors stay in integer twips so Stitch can compare them exactly; points are floats in
        // pixels for drawing.
        var anchors = new List<Vector2I> { new(path.StartX, path.StartY) };
        var points = new List<Vector2> { ToPixels(path.StartX, path.StartY) };
        int x = path.StartX, y = path.StartY;

        foreach (SwfEdge edge in path.Edges)
        {
            if (edge.Kind == SwfEdgeKind.Line)
            {
                points.Add(ToPixels(edge.AnchorX, edge.AnchorY));
            }
            else
            {
                // Flatten appends the curve's points after the current position but not that
                // position itself, so no point is duplicated.
                Flatten(points, x, y, edge.ControlX, edge.ControlY, edge.AnchorX, edge.AnchorY, tolerancePixels);
            }

            x = edge.AnchorX;
            y = edge.AnchorY;
            anchors.Add(new Vector2I(x, y));
        }

        return new Segment { Anchors = anchors, Points = points };
    }

    private static void Flatten(List<Vector2> into, int x0, int y0, int cx, int cy, int x1, int y1, float tolerancePixels)
    {
        // Sums how far the control point bends the curve away from its chord. For (0,0) to (200,0)
        // with control (100,200), the y term is |0+0-400|/20 = 20, giving ceil(sqrt(20/1)*4) = 18
        // steps at the default 0.25 tolerance.
        float deviation = Mathf.Abs((x0 + x1 - 2 * cx) / TwipsPerPixel)
                        + Mathf.Abs((y0 + y1 - 2 * cy) / TwipsPerPixel);
        // A straight curve or a zero tolerance yields one step, which only adds the end anchor.
        int steps = 1;
        if (deviation > 0f && tolerancePixels > 0f)
            steps = Mathf.CeilToInt(Mathf.Sqrt(deviation / (4f * tolerancePixels)) * 4f);
        steps = Mathf.Clamp(steps, 1, 64);

        // Starting at i = 1 skips the start point, and i = steps lands exactly on the end anchor.
        for (int i = 1; i <= steps; i++)
        {
            float t = (float)i / steps;
            float u = 1f - t;
            float px = u * u * x0 + 2f * u * t * cx + t * t * x1;
            float py = u * u * y0 + 2f * u * t * cy + t * t * y1;
            into.Add(new Vector2(px / TwipsPerPixel, py / TwipsPerPixel));
        }
    }

    private static Vector2 ToPixels(int x, int y) => new(x / TwipsPerPixel, y / TwipsPerPixel);

    /// <summary>
    /// Joins traced paths into contours by matching anchor points, which the SWF format
    /// guarantees coincide exactly.
    /// </summary>
    private static void Stitch(SwfGeometry geometry, int fill, List<Segment> segments)
    {
        // Several segments can begin at the same anchor, so each key maps to a list of segment
        // indices.
        var byStart = new Dictionary<Vector2I, List<int>>();
        for (int i = 0; i < segments.Count; i++)
        {
            Vector2I key = segments[i].Start;
            if (!byStart.TryGetValue(key, out var list))
            {
                list = new List<int>();
                byStart[key] = list;
            }
            list.Add(i);
        }

        var used = new bool[segments.Count];
        for (int start = 0; start < segments.Count; start++)
        {
            if (used[start])
                continue;

            var contour = new SwfContour { FillStyle = fill };
            used[start] = true;
            contour.Points.AddRange(segments[start].Points);

            Vector2I origin = segments[start].Start;
            Vector2I tail = segments[start].End;
            // The chain is built greedily: the first unused segment starting at the tail is taken,
            // and the loop stops once the chain is back at the origin.
            while (tail != origin)
            {
                int next = -1;
                if (byStart.TryGetValue(tail, out var candidates))
                {
                    foreach (int candidate in candidates)
                    {
                        if (!used[candidate])
                        {
                            next = candidate;
                            break;
                        }
                    }
                }
                // With no unused continuation left, the contour is kept but marked open.
                if (next < 0)
                    break;

                used[next] = true;
                var pts = segments[next].Points;
                // The first point is skipped because it equals the previous tail.
                for (int i = 1; i < pts.Count; i++)
                    contour.Points.Add(pts[i]);
                tail = segments[next].End;
            }

            contour.Closed = tail == origin;
            if (!contour.Closed)
                geometry.OpenContours++;
            geometry.Contours.Add(contour);
        }
    }

    private sealed class Segment
    {
        public required List<Vector2I> Anchors { get; init; }
        public required List<Vector2> Points { get; init; }
        /// <summary>
        /// Start and End read the first and last anchors; Trace always stores at least the start
        /// anchor, so neither is empty.
        /// </summary>
        public Vector2I Start => Anchors[0];
        public Vector2I End => Anchors[^1];
    }
}

/// <summary>An SWF rectangle in twips.</summary>
public readonly record struct SwfRect(int XMin, int XMax, int YMin, int YMax)
{
    /// <summary>
    /// Width and Height are in twips; divide by TwipsPerPixel for pixels.
    /// </summary>
    public int Width => XMax - XMin;
    public int Height => YMax - YMin;
}
