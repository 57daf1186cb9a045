/*
 * Builds world-space triangle data from a vertex list and answers spatial queries on it. It tests
 * whether a point, or a box sampled as points, sits between two stacked surfaces, whether a box
 * touches any triangle, and where a ray first hits. Build must run first: it fills the per-column
 * lists used by the point test and the chunk boxes used by the box and ray tests. Clear, or a
 * failure inside Build, empties the data so Ready is false. The picking class caches each mesh's
 * bounds and, once a ray reaches those bounds, its triangle mesh, until Dispose releases them.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2;

public sealed class Engine_DecorateInterior
{
    /// <summary>
    /// Maps each integer X/Z cell to the triangles whose X/Z bounding rectangle overlaps it; only
    /// the point test reads it.
    /// </summary>
    private readonly Dictionary<Vector2I, List<Triangle>> _columns = new();
    private readonly List<float> _heights = new();
    /// <summary>
    /// World-space vertices, three per triangle, grouped in runs of 96 vertices (32 triangles) per
    /// chunk box.
    /// </summary>
    private Vector3[] _surfaces = Array.Empty<Vector3>();
    private Aabb[] _chunks = Array.Empty<Aabb>();
    private Aabb _bounds;
    public bool Ready => _columns.Count != 0;
    public void Clear() { _columns.Clear(); _surfaces = Array.Empty<Vector3>(); _chunks = Array.Empty<Aabb>(); }
    public void Build(ReadOnlySpan<Vector3> faces, Transform3D transform)
    {
        Clear(); if (faces.Length < 3 || !transform.IsFinite()) return;
        _surfaces = new Vector3[faces.Length];
        for (int i = 0; i < faces.Length; i++) _surfaces[i] = transform * faces[i];
        // Ceiling division: 100 vertices give 2 chunks, the second spanning vertices 96 to 99.
        _chunks = new Aabb[(faces.Length + 95) / 96];
        for (int c = 0; c < _chunks.Length; c++) { Aabb b = new(_surfaces[c * 96], Vector3.Zero); for (int i = c * 96 + 1; i < Math.Min(faces.Length, (c + 1) * 96); i++) b = b.Expand(_surfaces[i]); _chunks[c] = b; }
        _bounds = new Aabb(transform * faces[0], Vector3.Zero);
        for (int i = 0; i + 2 < faces.Length; i += 3)
        {
            Vector3 a = transform * faces[i], b = transform * faces[i + 1], c = transform * faces[i + 2];
            // One non-finite vertex empties everything, so Ready becomes false instead of leaving
            // a partial index.
            if (!a.IsFinite() || !b.IsFinite() || !c.IsFinite()) { Clear(); return; }
            _bounds = _bounds.Expand(a).Expand(b).Expand(c);
            // det is the X/Z cross product of the edges. Near zero means a vertical or degenerate
            // triangle, which stays in the surface arrays for the box and ray tests but never
            // enters the columns.
            Vector3 ab = b - a, ac = c - a; float det = ab.X * ac.Z - ab.Z * ac.X;
            if (Math.Abs(det) < 0.000001f) continue;
            Vector3 min = a.Min(b).Min(c), max = a.Max(b).Max(c);
            int startX = Mathf.FloorToInt(min.X), endX = Mathf.FloorToInt(max.X), startZ = Mathf.FloorToInt(min.Z), endZ = Mathf.FloorToInt(max.Z);
            // A triangle whose footprint exceeds 65536 cells clears the whole build.
            if ((long)(endX - startX + 1) * (endZ - startZ + 1) > 65536L) { Clear(); return; }
            Triangle triangle = new(a, ab, ac, det);
            for (int x = startX; x <= endX; x++) for (int z = startZ; z <= endZ; z++)
            {
                Vector2I key = new(x, z); if (!_columns.TryGetValue(key, out var list)) _columns[key] = list = new(); list.Add(triangle);
            }
        }
    }
    public bool Contains(Vector3 point)
    {
        if (!point.IsFinite() || !Ready || !_bounds.Grow(0.06f).HasPoint(point) || !_columns.TryGetValue(new(Mathf.FloorToInt(point.X), Mathf.FloorToInt(point.Z)), out var triangles)) return false;
        _heights.Clear();
        foreach (var (a, ab, ac, det) in triangles)
        {
            // Solves q = u*ab + v*ac in X/Z by Cramer's rule with det from Build; the tolerances
            // on the next line keep points on shared edges from falling through.
            Vector3 q = point - a; float u = (q.X * ac.Z - q.Z * ac.X) / det, v = (ab.X * q.Z - ab.Z * q.X) / det;
            if (u >= -0.00001f && v >= -0.00001f && u + v <= 1.00001f) _heights.Add(a.Y + u * ab.Y + v * ac.Y);
        }
        // A lower and an upper surface are both needed around the point.
        if (_heights.Count < 2) return false; _heights.Sort();
        float floor = _heights[0];
        // Walks adjacent sorted heights. With heights 0 and 3, the gap is at least 0.4, so Y from
        // -0.06 to 3.06 counts as inside; gaps under 0.4 are skipped.
        for (int i = 1; i < _heights.Count; i++) { float height = _heights[i]; if (height - floor >= 0.4f && point.Y >= floor - 0.06f && point.Y <= height + 0.06f) return true; floor = height; }
        return false;
    }
    public bool Contains(Aabb bounds, Transform3D transform)
    {
        if (!Ready || !transform.IsFinite() || !bounds.Position.IsFinite() || !bounds.Size.IsFinite()) return false;
        // extent is the box's scaled size; over 100 units on any axis is refused.
        Vector3 extent = transform.Basis.Scale.Abs() * bounds.Size; if (extent.X > 100f || extent.Y > 100f || extent.Z > 100f) return false;
        // Spacing is at most 0.25: an extent of 1.0 gives nx = 4, so five sample columns along X,
        // each tested at bottom, middle and top.
        int nx = Math.Clamp((int)Math.Ceiling(extent.X / 0.25f), 1, 400), nz = Math.Clamp((int)Math.Ceiling(extent.Z / 0.25f), 1, 400);
        for (int x = 0; x <= nx; x++) for (int z = 0; z <= nz; z++) for (int y = 0; y <= 2; y++)
        {
            Vector3 local = bounds.Position + bounds.Size * new Vector3((float)x / nx, y * .5f, (float)z / nz);
            if (!Contains(transform * local)) return false;
        }
        return true;
    }

    public bool CrossesSurface(Aabb bounds, Transform3D pose)
    {
        // An unbuilt index or a degenerate pose counts as crossing.
        if (!Ready || !pose.IsFinite() || Math.Abs(pose.Basis.Determinant()) < 0.000001f) return true;
        // Triangles move into the box's local frame for the test; the world box only culls chunks.
        bounds = Engine_DecorateCollision.Inset(bounds, pose); Aabb boundsInWorld = pose * bounds; Transform3D local = pose.AffineInverse();
        for (int chunk = 0; chunk < _chunks.Length; chunk++) if (boundsInWorld.Intersects(_chunks[chunk].Grow(0.0001f))) for (int i = chunk * 96; i + 2 < Math.Min(_surfaces.Length, (chunk + 1) * 96); i += 3)
                    if (Engine_DecorateCollision.Triangle(bounds, local * _surfaces[i], local * _surfaces[i + 1], local * _surfaces[i + 2])) return true;
        return false;
    }

    public bool Surface(Vector3 origin, Vector3 direction, float limit, out Vector3 point, out Vector3 normal)
    {
        normal = point = Vector3.Zero; bool hit = false;
        for (int chunk = 0; chunk < _chunks.Length; chunk++)
        {
            // limit shrinks with each hit, so later chunks are culled against the shorter segment.
            if (!_chunks[chunk].Grow(0.0001f).IntersectsSegment(origin, origin + direction * limit)) continue;
            for (int i = chunk * 96; i + 2 < Math.Min(_surfaces.Length, (chunk + 1) * 96); i += 3)
            {
                Vector3 a = _surfaces[i], e1 = _surfaces[i + 1] - a, e2 = _surfaces[i + 2] - a, h = direction.Cross(e2);
                float det = e1.Dot(h); if (Math.Abs(det) < 0.0000001f) continue;
                // u and q are barycentric weights and t is distance in multiples of direction, the
                // same units as limit.
                Vector3 s = origin - a; float u = s.Dot(h) / det, q = direction.Dot(s.Cross(e1)) / det, t = e2.Dot(s.Cross(e1)) / det;
                // Keeps the nearest hit and turns the normal to face the ray origin.
                if (u >= 0 && q >= 0 && u + q <= 1 && t >= 0 && t <= limit) { limit = t; point = origin + direction * t; normal = e1.Cross(e2).Normalized(); if (normal.Dot(direction) > 0) normal = -normal; hit = true; }
            }
        }
        return hit;
    }
    private readonly record struct Triangle(Vector3 A, Vector3 B, Vector3 C, float Determinant);
}

public sealed class Engine_DecoratePicking : IDisposable
{
    public const float Range = 40f;
    private readonly Dictionary<Mesh, (Aabb Bounds, TriangleMesh? Triangles)> _meshes = new();
    /// <summary>
    /// Moves the ray into the mesh's local frame, with to lying distance units along the normalized
    /// direction.
    /// </summary>
    public static bool Segment(Aabb bounds, Transform3D transform, Vector3 origin, Vector3 direction, float distance, out Vector3 from, out Vector3 to)
    {
        from = to = Vector3.Zero;
        if (!origin.IsFinite() || !direction.IsFinite() || !transform.IsFinite() || !float.IsFinite(distance) || distance <= 0f || direction.LengthSquared() < 1e-6f || Math.Abs(transform.Basis.Determinant()) < 1e-6f) return false;
        Transform3D inverse = transform.AffineInverse();
        from = inverse * origin;
        to = inverse * (origin + direction.Normalized() * distance);
        return bounds.IntersectsSegment(from, to);
    }
    public bool Hit(Mesh mesh, Transform3D transform, Vector3 origin, Vector3 direction, float limit, out float distance)
    {
        distance = float.PositiveInfinity;
        // The triangle mesh is generated only once a ray reaches the cached bounds.
        if (!_meshes.TryGetValue(mesh, out var cached)) _meshes.Add(mesh, cached = (mesh.GetAabb(), null));
        if (!Segment(cached.Bounds, transform, origin, direction, limit, out Vector3 from, out Vector3 to)) return false;
        cached.Triangles ??= mesh.GenerateTriangleMesh();
        // The tuple is a copy, so it is written back to keep the generated mesh.
        _meshes[mesh] = cached;
        if (cached.Triangles is null) return false;
        using var hit = cached.Triangles.IntersectSegment(from, to);
        if (!hit.TryGetValue("position", out var position)) return false;
        // The hit returns to world space so distance is comparable with limit.
        distance = origin.DistanceTo(transform * position.AsVector3());
        return float.IsFinite(distance) && distance <= limit;
    }
    public void Dispose() { foreach (var cached in _meshes.Values) cached.Triangles?.Dispose(); _meshes.Clear(); }
}
