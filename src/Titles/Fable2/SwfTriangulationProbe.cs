using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Peldelix.Core;
using Peldelix.Titles.Fable2.PubGames;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Triangulate every fill group in every shape the pub games define and check
/// the result against the even-odd rasteriser the vector path already trusts.
///
/// <para>A shape's fill is its outer outline <i>plus</i> the insets that carve
/// its holes out, taken under even-odd, and those rings run in whatever
/// direction Flash left them in. So even-odd and a plain winding rule disagree
/// precisely on the holes, and a triangulation that gets them wrong draws a hole
/// as a solid patch. Agreement has to be total, and that is the whole point of
/// the probe.</para>
///
/// <para>Agreement is scored outside every fill boundary: a point is only
/// decidable when it is at least a pixel clear of every ring, so the rounding
/// the half-pixel overdraw band forgives never shows up here.</para>
/// </summary>
public partial class SwfTriangulationProbe : SceneTree
{
    /// <summary>
    /// Both are tallied by Check, and any failure turns the exit code to 1.
    /// </summary>
    private int _checks;
    private int _failures;

    public override void _Initialize()
    {
        string source = Engine_GameData.ResolveWhere(
            candidate => PubGamesCatalog.ResolveRoot(candidate).Length > 0);
        if (source.Length == 0)
        {
            GD.Print("[swftri] no pub games found");
            Quit(1);
            return;
        }

        PubGamesSet? set = PubGamesCatalog.Discover(source);
        if (set is null)
        {
            GD.Print("[swftri] the catalogue found nothing");
            Quit(1);
            return;
        }

        foreach (PubGameEntry game in set.Games)
            Sweep(game);

        Placed(set);

        GD.Print(_failures == 0
            ? $"[swftri] PROBE PASS — {_checks} check(s)"
            : $"[swftri] PROBE FAIL — {_failures} of {_checks} check(s)");
        Quit(_failures == 0 ? 0 : 1);
    }

    /// <summary>
    /// The keystone's own board, laid out the way <see cref="SwfStage"/> lays it
    /// out and triangulated exactly as the app does at draw time — so the count
    /// it reports is the work the swf charge now carries. The sweep above covers
    /// every <i>defined</i> shape; this is the <i>used</i> ones, which is what
    /// the catalogue's limit gate is about.
    /// </summary>
    private void Placed(PubGamesSet set)
    {
        // The loop does not stop at the first match, so if several names contain "keystone" the
        // last one is used.
        PubGameEntry? entry = null;
        foreach (PubGameEntry game in set.Games)
            if (game.Name.Contains("keystone", StringComparison.OrdinalIgnoreCase)) entry = game;
        // With no keystone game, or one that fails to load, no check is recorded at all.
        if (entry is null) return;

        SwfFile? file = SwfFile.TryLoad(System.IO.File.ReadAllBytes(entry.SwfPath), out string err);
        if (file is null) return;
        SwfDocument doc = SwfDocument.Build(file);
        PubGameTextures textures = PubGameTextures.Build(set, entry, doc, backgroundIndex: 0);
        SwfStage stage = new(doc, file.FrameSize, textures.Resolve);

        // A set, so a shape placed many times is triangulated once.
        HashSet<int> placed = new();
        Collect(stage.Root, placed);

        // Starting and stopping around each call times only the triangulation, leaving the lookups
        // out.
        Stopwatch watch = new();
        long triangles = 0;
        int found = 0;
        foreach (int id in placed)
        {
            if (!doc.Shapes.TryGetValue(id, out SwfShape? shape)) continue;
            if (!doc.Geometry.TryGetValue(id, out SwfGeometry? geometry)) continue;

            found++;
            watch.Start();
            List<SwfFillMesh> meshes = SwfShapeTriangulator.Build(shape, geometry);
            watch.Stop();
            foreach (SwfFillMesh m in meshes) triangles += m.TriangleCount;
        }

        // Three vertices per triangle at eight bytes each (two floats). For example, 100,000
        // triangles give 2,400,000 bytes, about 2.3 MB.
        double mb = triangles * 3.0 * 8.0 / (1 << 20);
        GD.Print($"[swftri] keystone board: {found} placed shape(s) of {doc.Shapes.Count}, " +
                 $"{triangles:N0} triangle(s), {mb:0.0} MB of vertices, {watch.ElapsedMilliseconds} ms");
        Check("the placed board triangulates", found > 0 && triangles > 0, $"{found} shape(s)");
    }

    /// <summary>Every shape the stage places, at any depth — across the main clip and anything it animates.</summary>
    private static void Collect(SwfClip clip, HashSet<int> placed)
    {
        foreach (SwfClip child in clip.Children.Values)
        {
            // Negative character ids are skipped. Ids that are not shapes still get in here and
            // are dropped by the shape lookup.
            if (child.CharacterId >= 0) placed.Add(child.CharacterId);
            Collect(child, placed);
        }
    }

    private void Sweep(PubGameEntry game)
    {
        SwfFile? file = SwfFile.TryLoad(System.IO.File.ReadAllBytes(game.SwfPath), out string err);
        if (file is null) { GD.Print($"[swftri] {game.Name}: {err}"); return; }
        SwfDocument document = SwfDocument.Build(file);

        Stopwatch watch = new();
        long triangles = 0;
        int fillGroups = 0;
        int missing = 0;
        // Ascending ids give a fixed triangulation order.
        List<int> ordered = new(document.Shapes.Keys);
        ordered.Sort();
        Dictionary<int, List<SwfFillMesh>> meshes = new();
        foreach (int id in ordered)
        {
            if (!document.Geometry.TryGetValue(id, out SwfGeometry? geometry)) continue;
            watch.Start();
            List<SwfFillMesh> built = SwfShapeTriangulator.Build(document.Shapes[id], geometry);
            watch.Stop();
            meshes[id] = built;
            fillGroups += built.Count;
            foreach (SwfFillMesh m in built) triangles += m.TriangleCount;
            // A shape with contours that yields no meshes counts against the check below.
            if (built.Count == 0 && geometry.Contours.Count > 0) missing++;
        }

        GD.Print($"[swftri] {game.Name}: {meshes.Count} shape(s) triangulated in {watch.ElapsedMilliseconds} ms, {fillGroups:N0} fill group(s), {triangles:N0} triangle(s)" +
                 (missing == 0 ? string.Empty : $", {missing} produced nothing"));
        Check($"{game.Name}: every shape with contours produced triangles", missing == 0, $"{missing}");

        // The triangulator is checked, not merely run — a wrong-shaped hole
        // draws without complaint, and nothing else would say so.
        ordered.Sort((a, b) => Count(meshes, b).CompareTo(Count(meshes, a)));
        // ordered now runs by descending triangle count, so the PerGame cap of 120 spends its
        // samples on the heaviest shapes.
        int sampled = 0;
        // Starting at 1.0 means a game whose samples all agree reports shape -1.
        double worst = 1.0;
        int worstShape = -1;
        long near = 0, decidable = 0;
        foreach (int id in ordered)
        {
            if (sampled >= PerGame) break;
            // Shapes that produced nothing are skipped without using up the cap.
            if (!meshes.TryGetValue(id, out List<SwfFillMesh>? built) || built.Count == 0) continue;
            if (!document.Geometry.TryGetValue(id, out SwfGeometry? geometry)) continue;
            sampled++;

            double agreement = Compare(document.Shapes[id], geometry, built, out long nearEdge, out long deciding);
            near += nearEdge;
            decidable += deciding;
            if (agreement < worst) { worst = agreement; worstShape = id; }
        }
        GD.Print($"[swftri] {game.Name}: {sampled} shape(s) sampled, {decidable:N0} decidable point(s), {near:N0} on an edge, worst agreement {worst * 100:0.000}% (shape {worstShape})");
        // Exact agreement: a single disagreeing decidable point fails the game.
        Check($"{game.Name}: the triangles agree with even-odd everywhere off an edge", worst >= 1.0, $"{worst * 100:0.000}%");
    }

    private static int Count(Dictionary<int, List<SwfFillMesh>> meshes, int id)
    {
        if (!meshes.TryGetValue(id, out List<SwfFillMesh>? list)) return 0;
        int n = 0;
        foreach (SwfFillMesh m in list) n += m.TriangleCount;
        return n;
    }

    /// <summary>The grid per shape, and the shapes taken per game.</summary>
    private const int Grid = 48;
    private const int PerGame = 120;
    /// <summary>Pixels of an edge left out of the decidable set — the overdraw band's width either side.</summary>
    private const float EdgeTolerance = 1.0f;

    /// <summary>
    /// Agreement between even-odd coverage and any-triangle coverage, over points
    /// far enough from every ring that neither can be blamed for the rounding.
    /// </summary>
    private static double Compare(SwfShape shape, SwfGeometry geometry, List<SwfFillMesh> meshes, out long near, out long decidable)
    {
        near = 0;
        decidable = 0;
        long agreed = 0;

        foreach (SwfFillMesh mesh in meshes)
        {
            // the outline behind this mesh, under the rule the renderer used
            List<List<Vector2>> rings = new();
            foreach (SwfContour contour in geometry.Contours)
                if (contour.FillStyle == mesh.FillStyle && contour.Points.Count >= 3)
                    rings.Add(contour.Points);
            if (rings.Count == 0) continue;

            Bounds(rings, out Vector2 min, out Vector2 max);
            Vector2 extent = max - min;
            // A ring set with zero width or height has no area to sample.
            if (extent.X <= 0f || extent.Y <= 0f) continue;

            // 48 × 48 gives 2,304 samples per mesh, all strictly inside the bounding box.
            for (int gy = 0; gy < Grid; gy++)
                for (int gx = 0; gx < Grid; gx++)
                {
                    // a stagger off the grid, so no two samples land on a vertex in the same order
                    Vector2 p = new(min.X + extent.X * ((gx + 0.3183f) / Grid), min.Y + extent.Y * ((gy + 0.2718f) / Grid));

                    // Points near an edge are counted but never scored.
                    if (NearAnyEdge(rings, p)) { near++; continue; }
                    decidable++;

                    // All rings of the group toggle one flag, so a hole cancels its outline
                    // whichever direction either ring runs.
                    bool expected = InsideEvenOdd(rings, p);
                    bool reported = InsideTriangles(mesh.Vertices, p);
                    if (expected == reported) agreed++;
                }
        }
        // With nothing decidable the shape scores 1.0 and cannot become the worst.
        return decidable > 0 ? (double)agreed / decidable : 1.0;
    }

    private static void Bounds(List<List<Vector2>> rings, out Vector2 min, out Vector2 max)
    {
        min = new Vector2(float.MaxValue, float.MaxValue);
        max = new Vector2(float.MinValue, float.MinValue);
        foreach (List<Vector2> ring in rings)
            foreach (Vector2 p in ring)
            {
                min = new Vector2(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y));
                max = new Vector2(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y));
            }
    }

    /// <summary>Half-open so a horizontal crossing is counted once for the two edges it meets.</summary>
    private static bool InsideEvenOdd(List<List<Vector2>> rings, Vector2 point)
    {
        bool inside = false;
        foreach (List<Vector2> ring in rings)
        {
            int count = ring.Count;
            for (int i = 0, j = count - 1; i < count; j = i, i++)
            {
                Vector2 a = ring[j];
                Vector2 b = ring[i];
                // Horizontal edges never cross a horizontal ray, and skipping them keeps the
                // division below nonzero.
                if (a.Y == b.Y) continue;
                // Half-open in y, so a vertex shared by an edge above and an edge below is counted
                // for just one of them.
                if (point.Y < Math.Min(a.Y, b.Y) || point.Y >= Math.Max(a.Y, b.Y)) continue;
                float x = a.X + (point.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                // Only crossings to the right of the point toggle the flag.
                if (x > point.X) inside = !inside;
            }
        }
        return inside;
    }

    private static bool InsideTriangles(Vector2[] vertices, Vector2 point)
    {
        for (int i = 0; i + 2 < vertices.Length; i += 3)
            if (InsideTriangle(vertices[i], vertices[i + 1], vertices[i + 2], point)) return true;
        return false;
    }

    private static bool InsideTriangle(Vector2 a, Vector2 b, Vector2 c, Vector2 p)
    {
        // one side of zero on everything shared lets the ear cut's slivers through,
        // since a point in the crack reads as certainly inside both of them
        float cab = Cross(b - a, p - a), cbc = Cross(c - b, p - b), cca = Cross(a - c, p - c);
        // Inside when no two signs oppose, so either winding order works and points on a shared
        // edge count as covered.
        bool neg = cab < 0 || cbc < 0 || cca < 0, pos = cab > 0 || cbc > 0 || cca > 0;
        return !(neg && pos);
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    private static bool NearAnyEdge(List<List<Vector2>> rings, Vector2 point)
    {
        foreach (List<Vector2> ring in rings)
        {
            int count = ring.Count;
            for (int i = 0; i < count; i++)
            {
                Vector2 a = ring[i];
                // The modulo closes each ring back to its first point.
                Vector2 b = ring[(i + 1) % count];
                if (DistanceToSegment(a, b, point) <= EdgeTolerance) return true;
                // a vertex is too, within rounding on either axis
                if (Math.Abs(point.Y - a.Y) <= EdgeTolerance && Math.Abs(point.X - a.X) <= EdgeTolerance) return true;
            }
        }
        return false;
    }

    private static float DistanceToSegment(Vector2 a, Vector2 b, Vector2 p)
    {
        Vector2 ab = b - a;
        float len2 = ab.LengthSquared();
        // A zero-length segment is treated as a point.
        if (len2 <= 0f) return (p - a).Length();
        // Clamping the dot product to [0, len2] before dividing keeps t in [0, 1], so the nearest
        // point stays on the segment.
        float t = Math.Clamp((p - a).X * ab.X + (p - a).Y * ab.Y, 0f, len2) / len2;
        return (p - (a + ab * t)).Length();
    }

    private void Check(string what, bool ok, string detail)
    {
        _checks++;
        if (!ok) _failures++;
        // An empty detail leaves the brackets off.
        GD.Print($"[swftri] {(ok ? "ok  " : "FAIL")} {what}{(detail.Length == 0 ? string.Empty : $"  [{detail}]")}");
    }
}
