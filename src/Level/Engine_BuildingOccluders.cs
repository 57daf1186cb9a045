using System.Diagnostics;
using System.Linq;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>Occlusion shapes for building pieces, made from the piece's own
/// geometry.
///
/// Every triangle-list surface of a mesh is taken once into one or more
/// ArrayOccluder3D shapes over the mesh's de-indexed positions, cut at
/// <see cref="ChunkVertices"/> vertices per shape. The shapes are cached per
/// mesh and placed as children of the piece's instance, once per placement
/// (or once at the origin when there are none).
///
/// Pieces are queued by <see cref="Add"/> and placed by <see cref="Pump"/>
/// within a per-frame budget of <see cref="BudgetMs"/>.</summary>
public static class Engine_BuildingOccluders
{
    /// <summary>
    /// The budget is checked before each dequeue, so one piece is always placed when any wait, and
    /// one slow piece can run past it.
    /// </summary>
    private const double BudgetMs = 1.5;

    private static bool? _enabled;

    /// <summary>
    /// Read once and cached. Clear does not reset it, so later changes to the automatic setting are
    /// not seen.
    /// </summary>
    public static bool Enabled => _enabled ??= AndroidOcclusionAuto.Builds;

    /// <summary>
    /// Keyed by mesh reference, so every placement of a mesh shares the same occluder resources.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Mesh, ArrayOccluder3D[]> Shapes = new();

    /// <summary>Pieces waiting for their occlusion shapes.</summary>
    private static readonly System.Collections.Generic.Queue<(GeometryInstance3D Instance, Mesh Mesh, System.Collections.Generic.IReadOnlyList<Transform3D>? Placements)> Pending = new();

    /// <summary>Pieces placed, triangle volume.</summary>
    public static int Placed;

    public static long Triangles;

    /// <summary>Largest vertex count per occluder shape; larger surfaces
    /// are split over several shapes.</summary>
    private const int ChunkVertices = 4096;

    /// <summary>Queue a piece's occlusion shape(s).
    /// <param name="instance">The piece's GeometryInstance3D: the node the
    /// shapes are parented under, so they are freed with the piece.</param>
    /// <param name="mesh">The mesh the shapes are built from.</param>
    /// <param name="placements">Transforms the shapes are placed at, or null
    /// for one shape set at the origin.</param></summary>
    public static void Add(GeometryInstance3D instance, Mesh mesh, System.Collections.Generic.IReadOnlyList<Transform3D>? placements)
    {
        if (!Enabled) return;
        Pending.Enqueue((instance, mesh, placements));
    }

    /// <summary>Place queued shapes within the frame budget. Called once
    /// per frame from the runtime.</summary>
    public static void Pump()
    {
        AndroidOcclusionAuto.Tick();
        long start = Stopwatch.GetTimestamp();
        while (Pending.Count > 0
            && Stopwatch.GetElapsedTime(start).TotalMilliseconds < BudgetMs)
        {
            var (instance, mesh, placements) = Pending.Dequeue();
            // Pieces freed or taken out of the tree before their turn are dropped and not queued
            // again.
            if (!GodotObject.IsInstanceValid(instance) || !instance.IsInsideTree()) continue;
            Place(instance, mesh, placements);
        }
    }

    /// <summary>Parent the mesh's occlusion shapes under the instance, once
    /// per placement.</summary>
    private static void Place(GeometryInstance3D instance, Mesh mesh, System.Collections.Generic.IReadOnlyList<Transform3D>? placements)
    {
        var shapes = Shape(mesh);
        // Meshes with no usable surface are cached as empty, and their pieces are neither counted
        // nor tracked.
        if (shapes.Length == 0) return;
        // Null placements give one set at the identity, and an empty list gives none. Three
        // placements of a two-shape mesh add six child nodes.
        int n = placements?.Count ?? 1;
        for (int i = 0; i < n; i++)
            foreach (var shape in shapes)
                instance.AddChild(new OccluderInstance3D
                {
                    Occluder = shape,
                    Transform = placements is null ? Transform3D.Identity : placements[i]
                });
        Placed += n;
        AndroidOcclusionAuto.Track(instance, mesh, placements);
        // A shape occludes only where the viewport culls by occlusion;
        // unless the automatic mode manages that, enable it here.
        if (!AndroidOcclusionAuto.Auto)
        {
            var viewport = instance.GetViewport();
            if (viewport is not null && !viewport.UseOcclusionCulling) viewport.UseOcclusionCulling = true;
        }
    }

    /// <summary>The mesh's occlusion shapes, built once and cached per mesh.
    /// Non-triangle and see-through surfaces are skipped.</summary>
    private static ArrayOccluder3D[] Shape(Mesh mesh)
    {
        if (Shapes.TryGetValue(mesh, out var cached)) return cached;

        var shapes = new System.Collections.Generic.List<ArrayOccluder3D>();
        var vertices = new System.Collections.Generic.List<Vector3>();
        var indices = new System.Collections.Generic.List<int>();
        var remap = new System.Collections.Generic.Dictionary<int, int>();

        void Flush()
        {
            if (indices.Count >= 3)
            {
                var occluder = new ArrayOccluder3D();
                occluder.SetArrays(vertices.ToArray(), indices.ToArray());
                shapes.Add(occluder);
                Triangles += indices.Count / 3;
            }
            vertices.Clear();
            indices.Clear();
            remap.Clear();
        }

        // The buffers span surfaces, so one shape can hold triangles from several surfaces.
        for (int j = 0; j < mesh.GetSurfaceCount(); j++)
        {
            if (mesh is ArrayMesh am && am.SurfaceGetPrimitiveType(j) != Mesh.PrimitiveType.Triangles)
                continue;
            if (SeeThrough(mesh.SurfaceGetMaterial(j))) continue;
            var arrays = Peldelix.Models.Engine_MdlSurfaceArrays.Of(mesh, j, "Shape");
            // Slot 12 is Mesh.ArrayType.Index, and slot 0 holds positions.
            if (arrays.Count <= 12) continue;
            if (arrays[0].Obj is not Vector3[] positions) continue;
            // Unindexed surfaces are read as consecutive triangles.
            var surfaceIndices = (arrays[12].Obj as int[]) is { Length: >= 3 } sui
                ? sui
                : Enumerable.Range(0, positions.Length - positions.Length % 3).ToArray();

            for (int i = 0; i + 2 < surfaceIndices.Length; i += 3)
            {
                // A triangle may add three new vertices, so flushing first keeps each triangle
                // whole and each shape within ChunkVertices vertices.
                if (vertices.Count + 3 > ChunkVertices) Flush();
                for (int k = 0; k < 3; k++)
                {
                    // Keyed by surface and index, so each vertex is copied
                    // once per shape.
                    int key = (j << 24) ^ surfaceIndices[i + k];
                    // The map is emptied on each flush, so a vertex shared across a cut is copied
                    // into both shapes.
                    if (!remap.TryGetValue(key, out int vi))
                    {
                        vi = vertices.Count;
                        vertices.Add(positions[surfaceIndices[i + k]]);
                        remap[key] = vi;
                    }
                    indices.Add(vi);
                }
            }
        }
        // A last part of fewer than three indices makes no shape.
        Flush();

        var result = shapes.ToArray();
        Shapes[mesh] = result;
        return result;
    }

    /// <summary>Surfaces with alpha scissor, or without a shader material,
    /// cast no occlusion.</summary>
    private static bool SeeThrough(Material material)
    {
        if (material is ShaderMaterial shader) return shader.GetShaderParameter("alpha_scissor_on").AsBool();
        return true;
    }

    public static void Clear() { Shapes.Clear(); Pending.Clear(); AndroidOcclusionAuto.Clear(); Placed = 0; Triangles = 0; }
}
