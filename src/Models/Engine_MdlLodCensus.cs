/*
 * Estimates how many triangles a camera view draws, and which parts of the scene draw them.
 * Describe picks one or two viewports, and DescribeView builds a View from each camera. Walk then
 * recurses from the root, and Count tallies every visible mesh or MultiMesh inside the frustum.
 * Per surface, Pick repeats the level-of-detail choice from distance, scale and threshold. The
 * results fill owner and mesh tables plus the static _categories table. That table must be created
 * before Walk, because TallyCategories does nothing while it is null, and TakeCategories empties
 * it again at the end of each view.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Peldelix.Core;
using Peldelix.Level;

namespace Peldelix.Models;

/// <summary>
/// The first-person triangle roll call. Godot gives us a number per frame;
/// this gives us the names behind it, sorted into counted and uncounted,
/// because a count nobody believes is no count at all.
/// </summary>
public static class Engine_MdlLodCensus
{
    /// <summary>
    /// One category's worth of rendered triangles. The percentages a census is
    /// trusted for are workload shares, so surfaces with no LOD count their own
    /// full detail rather than silently dropping out of the denominator.
    /// </summary>
    private sealed class CategoryTally
    {
        public int Surfaces;
        public long Copies, Triangles, FullTriangles, NoLodTriangles;
        public long GodotCounted;
    }

    /// <summary>
    /// Per-owner or per-mesh accumulator. Triangles picks one level at the nearest point of the
    /// whole box, PerObjectTriangles picks per copy at each copy's nearest point, and
    /// OriginTriangles picks per copy at each copy's origin.
    /// </summary>
    private sealed class Tally
    {
        public int Instances;
        public long Copies;
        public long Triangles;
        public long PerObjectTriangles;
        public long OriginTriangles;
        public long FullTriangles;
        public long NoLodTriangles;
        /// <summary>
        /// double.MaxValue marks that no instance has been seen yet; Row reports it as null.
        /// </summary>
        public double NearestMetres = double.MaxValue;
        public double NearestCentreMetres = double.MaxValue;
        /// <summary>
        /// Largest visibility-range end plus its margin among counted instances; instances with no
        /// range end add to Unranged instead.
        /// </summary>
        public double RangeReachMax;
        public int Unranged;
    }

    /// <summary>One settled viewport, however many exist.</summary>
    private sealed class View
    {
        public required Vector3 Eye;
        public required Plane[] Frustum;
        /// <summary>
        /// Pick multiplies eye distance by Multiplier to get a depth, and a Threshold of zero or
        /// less turns off level choice so every surface counts at full detail.
        /// </summary>
        public required float Multiplier, Threshold;
        public required uint CullMask;
    }

    /// <summary>
    /// Null whenever no census is running, which makes TallyCategories a no-op.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, CategoryTally> _categories;

    /// <summary>What gets bought of a surface, for the workload split.</summary>
    public static string Category(string shaderPath, bool skinned, bool plant, bool batch, string owner)
    {
        // The chain is tested in order, so earlier kinds win: a skinned mesh with a water shader
        // is "characters", and a terrain shader whose path mentions water is "terrain". Only the
        // shader path is lowercased; the owner's "Fx" check is case-sensitive.
        string s = shaderPath.ToLowerInvariant();
        string kind =
            skinned ? "characters" :
            s.Contains("/terrain/", System.StringComparison.Ordinal) ? "terrain" :
            s.Contains("water", System.StringComparison.Ordinal) ? "water" :
            s.Contains("sky", System.StringComparison.Ordinal) ||
            s.Contains("atmosphere", System.StringComparison.Ordinal) ? "sky" :
            owner.Contains("Fx", System.StringComparison.Ordinal) ||
            s.Contains("/fx/", System.StringComparison.Ordinal) ? "fx" :
            s.Contains("standard_material_tree", System.StringComparison.Ordinal) ||
            s.Contains("tree_canopy", System.StringComparison.Ordinal) ? "trees" :
            s.Contains("standard_material_wind", System.StringComparison.Ordinal) || plant ? "plants" :
            s.Contains("standard_material", System.StringComparison.Ordinal) ? "props" :
            s.Length == 0 ? "other" :
            "other " + Path.GetFileNameWithoutExtension(s);
        // A MultiMesh surface gets its own row, for example "props batch" beside "props".
        return batch ? kind + " batch" : kind;
    }

    private static void TallyCategories(GeometryInstance3D geometry, Mesh mesh, bool batch, string owner,
        (float Distance, int Indices)[][] levels, int[] full, long copies, float scale, float distance, View view)
    {
        if (_categories == null) return;
        // A mesh counts as skinned if it has a Skin or a non-empty skeleton path.
        bool skinned = geometry is MeshInstance3D m && (m.Skin != null || !m.Skeleton.IsEmpty);
        for (int s = 0; s < full.Length; s++)
        {
            // Material precedence is the node-wide override, then the instance's per-surface
            // override, then the mesh's own surface material.
            Material material = geometry.MaterialOverride ?? (geometry as MeshInstance3D)?.GetSurfaceOverrideMaterial(s) ?? mesh.SurfaceGetMaterial(s);
            // A non-shader material keeps an empty path, so it lands in "other" unless skinning,
            // an Fx owner or the plant flag moves it.
            string path = string.Empty;
            bool plant = false;
            if (material is ShaderMaterial sm)
            {
                path = Engine_ShaderSpecialisation.PathOf(sm.Shader);
                plant = sm.GetShaderParameter("foliage").AsBool() || sm.GetShaderParameter("grass").AsBool();
            }
            string category = Category(path, skinned, plant, batch, owner);
            if (!_categories.TryGetValue(category, out CategoryTally tally)) _categories[category] = tally = new CategoryTally();
            bool relative = levels[s] != null && view.Threshold > 0f;
            // Each surface is picked alone, at the scale and nearest distance Count used for the
            // whole instance, so surfaces with different levels can land on different rungs.
            long each = Pick(new[] { levels[s] }, new[] { full[s] }, scale, distance, view);
            tally.Surfaces++;
            tally.Copies += copies;
            tally.Triangles += copies * each;
            tally.FullTriangles += copies * full[s];
            tally.NoLodTriangles += levels[s] == null ? copies * full[s] : 0;
            // A surface with levels under a threshold adds one copy's pick, not copies times it.
            // For example, 100 MultiMesh copies at 50 triangles add 5000 to Triangles but only 50
            // here. A single instance has copies of 1, so both agree for it.
            tally.GodotCounted += relative ? each : copies * full[s];
        }
    }

    private static System.Collections.Generic.Dictionary<string, object> TakeCategories()
    {
        var taken = _categories ?? new System.Collections.Generic.Dictionary<string, CategoryTally>();
        // Clearing here means a later TallyCategories call records nothing until DescribeView
        // starts a new table.
        _categories = null;
        long allTris = taken.Values.Sum(t => t.Triangles);
        return new System.Collections.Generic.Dictionary<string, object>
        {
            ["triangles"] = allTris,
            ["godotCounted"] = taken.Values.Sum(t => t.GodotCounted),
            ["scope"] = "Per surface at Godot's level pick; godotCounted is what VIEWPORT_RENDER_INFO_PRIMITIVES_IN_FRAME adds (one copy for a MultiMesh surface with levels)",
            ["rows"] = taken.OrderByDescending(p => p.Value.Triangles).Select(p => new System.Collections.Generic.Dictionary<string, object>
            {
                ["category"] = p.Key,
                ["triangles"] = p.Value.Triangles,
                ["share"] = allTris > 0 ? System.Math.Round((double)p.Value.Triangles / allTris, 3) : 0,
                ["surfaces"] = p.Value.Surfaces,
                ["copies"] = p.Value.Copies,
                ["fullDetailTriangles"] = p.Value.FullTriangles,
                ["noLodTriangles"] = p.Value.NoLodTriangles,
                ["godotCounted"] = p.Value.GodotCounted,
            }).ToList()
        };
    }

    public static System.Collections.Generic.Dictionary<string, object> Describe(Node root, Viewport viewport)
    {
        // A split view's viewports may already be freed while the window is
        // torn down, so both are checked before either is described.
        if (Engine_Views.Split &&
            Engine_Views.FirstViewport is { } first && GodotObject.IsInstanceValid(first) &&
            Engine_Views.SecondViewport is { } second && GodotObject.IsInstanceValid(second))
        {
            // Each DescribeView call starts and takes its own category table, so the two views'
            // categories never mix.
            var view = DescribeView(root, first);
            view["split"] = true;
            view["secondView"] = DescribeView(root, second);
            return view;
        }
        return DescribeView(root, viewport);
    }

    private static System.Collections.Generic.Dictionary<string, object> DescribeView(Node root, Viewport viewport)
    {
        Camera3D camera = viewport.GetCamera3D();
        // Without a camera there is no eye or frustum, so only an error entry is returned.
        if (camera is null) return new System.Collections.Generic.Dictionary<string, object> { ["error"] = "no 3D camera" };

        Projection projection = camera.GetCameraProjection();
        // The viewport's own dimensions: a Window's or SubViewport's size,
        // otherwise its visible rect.
        Vector2 vp = viewport is Window w ? w.Size : (viewport is SubViewport sv ? sv.Size : viewport.GetVisibleRect().Size);
        // The texture the viewport actually renders into - measured, not inferred
        // from the window.
        Vector2 texture = viewport.GetTexture().GetSize();
        // The visible rect is reported next to the size so the two can be compared.
        Vector2 logical = viewport.GetVisibleRect().Size;
        // Width alone is passed as the span that normalizes the mesh LOD threshold.
        float fovSpan = vp.X;
        // Falls back to 1 when the 3D scaling setting is absent.
        float scale = ProjectSettings.GetSetting("rendering/scaling_3d/scale", 1f).AsSingle();
        var view = new View
        {
            Eye = camera.GlobalPosition,
            Frustum = camera.GetFrustum().ToArray(),
            Multiplier = Engine_MeshLodPolicy.DistanceMultiplier(projection.X.X, scale),
            Threshold = Engine_MeshLodPolicy.NormalizedThreshold(viewport.MeshLodThreshold, fovSpan),
            CullMask = camera.CullMask,
        };
        var owners = new System.Collections.Generic.Dictionary<string, Tally>();
        var meshes = new System.Collections.Generic.Dictionary<string, Tally>();
        // Must be set before Walk, or every TallyCategories call returns at once.
        _categories = new System.Collections.Generic.Dictionary<string, CategoryTally>();
        Walk(root, "(root)", view, owners, meshes);

        // Only the owner table is summed, because the mesh table holds the same instances under
        // other keys. The distance fields are not summed, so the total row shows null nearest
        // distances, a range reach of 0 and no unranged count.
        Tally all = new();
        foreach (var t in owners.Values)
        {
            all.Instances += t.Instances;
            all.Copies += t.Copies;
            all.Triangles += t.Triangles;
            all.PerObjectTriangles += t.PerObjectTriangles;
            all.OriginTriangles += t.OriginTriangles;
            all.FullTriangles += t.FullTriangles;
            all.NoLodTriangles += t.NoLodTriangles;
        }

        return new System.Collections.Generic.Dictionary<string, object>
        {
            ["meshLodThreshold"] = viewport.MeshLodThreshold,
            ["viewportWidth"] = fovSpan,
            ["viewportHeight"] = vp.Y,
            ["logicalWidth"] = logical.X,
            ["logicalHeight"] = logical.Y,
            ["viewportExtentScope"] = "Actual CanvasItems Window.Size or SubViewport.Size; not an internal 3D buffer readback",
            ["viewportTextureAccessorWidth"] = texture.X,
            ["viewportTextureAccessorHeight"] = texture.Y,
            ["project3DScale"] = scale,
            ["lodDistanceMultiplier"] = view.Multiplier,
            ["normalizedThreshold"] = view.Threshold,
            ["total"] = Row("all", all),
            ["owners"] = owners.OrderByDescending(p => p.Value.Triangles).Select(p => Row(p.Key, p.Value)).ToList(),
            ["meshes"] = meshes.OrderByDescending(p => p.Value.Triangles).Take(40).Select(p => Row(p.Key, p.Value)).ToList(),
            ["categories"] = TakeCategories()
        };
    }

    private static System.Collections.Generic.Dictionary<string, object> Row(string name, Tally t) => new()
    {
        ["name"] = name,
        ["instances"] = t.Instances,
        ["copies"] = t.Copies,
        ["triangles"] = t.Triangles,
        ["perObjectTriangles"] = t.PerObjectTriangles,
        ["originTriangles"] = t.OriginTriangles,
        ["fullDetailTriangles"] = t.FullTriangles,
        ["noLodTriangles"] = t.NoLodTriangles,
        ["nearestMetres"] = t.NearestMetres == double.MaxValue ? null : System.Math.Round(t.NearestMetres, 1),
        ["nearestCentreMetres"] = t.NearestCentreMetres == double.MaxValue ? null : System.Math.Round(t.NearestCentreMetres, 1),
        ["rangeReachMax"] = System.Math.Round(t.RangeReachMax, 1),
        ["unranged"] = t.Unranged,
    };

    /// <summary>
    /// Depth-first over the whole tree; hidden parents still recurse, and IsVisibleInTree drops
    /// their descendants.
    /// </summary>
    private static void Walk(Node node, string owner, View view, System.Collections.Generic.Dictionary<string, Tally> owners, System.Collections.Generic.Dictionary<string, Tally> meshes)
    {
        // The owner is the nearest node whose type lives in a Peldelix namespace. Engine and other
        // nodes inherit their parent's owner.
        string nodeOwner = node.GetType().Namespace?.StartsWith("Peldelix", System.StringComparison.Ordinal) == true
            ? node.GetType().Name
            : owner;
        // Shadow-only casters draw nothing in the camera's image, and layers outside the camera's
        // cull mask are not drawn by it either.
        if (node is GeometryInstance3D geometry && geometry.IsVisibleInTree() &&
            geometry.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly &&
            (geometry.Layers & view.CullMask) != 0)
        {
            Count(geometry, nodeOwner, view, owners, meshes);
        }
        foreach (Node child in node.GetChildren()) Walk(child, nodeOwner, view, owners, meshes);
    }

    private static void Count(GeometryInstance3D geometry, string owner, View view,
        System.Collections.Generic.Dictionary<string, Tally> owners, System.Collections.Generic.Dictionary<string, Tally> meshes)
    {
        Mesh mesh;
        Aabb localAabb;
        MultiMesh multiMesh = null;
        // Only a MeshInstance3D with a mesh, or a MultiMeshInstance3D whose MultiMesh has a mesh,
        // is counted; any other geometry returns here.
        if (geometry is MeshInstance3D meshInstance && meshInstance.Mesh is { } m) { mesh = m; localAabb = m.GetAabb(); }
        else if (geometry is MultiMeshInstance3D multiMeshInstance && multiMeshInstance.Multimesh is { Mesh: { } mm } mmm)
        {
            // The MultiMesh's box covers all of its copies, so culling and the nearest distance
            // apply to the batch as a whole.
            mesh = mm; multiMesh = mmm; localAabb = mmm.GetAabb();
        }
        else return;

        Transform3D world = geometry.GlobalTransform;
        Aabb worldAabb = world * localAabb;
        if (!Inside(worldAabb, view.Frustum)) return;

        // Distance from the eye to the box's closest point, which is 0 when the eye is inside.
        float nearest = NearestDistance(worldAabb, view.Eye);
        float centre = view.Eye.DistanceTo(worldAabb.GetCenter());
        float reach = geometry.VisibilityRangeEnd;
        float begin = geometry.VisibilityRangeBegin;
        // Range culling uses the centre distance widened by the margins. With an end of 100 and a
        // margin of 10 the node drops out past 110; with a begin of 20 and a margin of 5 it drops
        // out under 15.
        if ((reach > 0.0f && centre > reach + geometry.VisibilityRangeEndMargin) ||
            (begin > 0.0f && centre < begin - geometry.VisibilityRangeBeginMargin)) return;

        // The largest axis scale times LodBias, so a node scaled by 2 with a bias of 1.5 picks
        // levels as if 3 times its size.
        float scale = MaxScale(world.Basis) * geometry.LodBias;
        int surfaceCount = mesh.GetSurfaceCount();
        var levels = new (float Distance, int Indices)[surfaceCount][];
        var full = new int[surfaceCount];
        for (int surface = 0; surface < surfaceCount; surface++)
        {
            // Full detail is the index count divided by three; meshes that are not ArrayMesh count
            // 0.
            full[surface] = (mesh as ArrayMesh)?.SurfaceGetArrayIndexLen(surface) / 3 ?? 0;
            // Null means the surface has no levels and always draws full detail.
            levels[surface] = Engine_MdlSurfaceArrays.LodsOf(mesh, surface) ?? FromMeta(mesh, surface);
        }

        long copies = 1;
        long rendered;
        long worst;
        long stated;
        if (multiMesh is null)
        {
            rendered = Pick(levels, full, scale, nearest, view);
            worst = rendered;
            // The origin distance is recorded beside the nearest-point pick, so the report shows
            // both measures side by side.
            stated = Pick(levels, full, scale, view.Eye.DistanceTo(world.Origin), view);
        }
        else
        {
            // A VisibleInstanceCount of -1 means every instance is shown, so InstanceCount is used
            // instead.
            copies = multiMesh.VisibleInstanceCount >= 0 ? multiMesh.VisibleInstanceCount : multiMesh.InstanceCount;
            // One level, chosen at the nearest point of the combined box, is applied to every
            // copy.
            rendered = copies * Pick(levels, full, scale, nearest, view);
            worst = 0;
            stated = 0;
            var stated_ = Peldelix.Level.Engine_PropShadow.StatedTransforms(multiMesh);
            Aabb surface = mesh.GetAabb();
            for (int index = 0; index < copies; index++)
            {
                // Copies beyond the stated transforms, or all copies when none are stated, fall
                // back to the node's own transform.
                Transform3D transform = stated_ != null && index < stated_.Length
                    ? world * stated_[index] : world;
                float bias = MaxScale(transform.Basis) * geometry.LodBias;
                // Each copy is picked with its own scale and its own box, built from the mesh's
                // box moved by that copy's transform.
                worst += Pick(levels, full, bias, NearestDistance(transform * surface, view.Eye), view);
                stated += Pick(levels, full, bias, view.Eye.DistanceTo(transform.Origin), view);
            }
        }
        // Categories use the shared pick, matching Triangles rather than the per-copy sums.
        TallyCategories(geometry, mesh, multiMesh != null, owner, levels, full, copies, scale, nearest, view);

        long full_ = copies * full.Sum();
        long noLod = 0;
        for (int surface = 0; surface < surfaceCount; surface++) if (levels[surface] == null) noLod += copies * full[surface];
        // The label falls back from resource name to path to instance id, and the owner suffix
        // splits one mesh under two owners into two rows.
        string key = (mesh.ResourceName.Length > 0 ? mesh.ResourceName : mesh.ResourcePath.Length > 0 ? mesh.ResourcePath : $"mesh#{mesh.GetInstanceId()}") + " [" + owner + "]";
        foreach (Tally target in new[] { Get(owners, owner), Get(meshes, key) })
        {
            target.Instances++;
            target.Copies += copies;
            target.Triangles += rendered;
            target.PerObjectTriangles += worst;
            target.OriginTriangles += stated;
            target.FullTriangles += full_;
            target.NoLodTriangles += noLod;
            target.NearestMetres = System.Math.Min(target.NearestMetres, nearest);
            target.NearestCentreMetres = System.Math.Min(target.NearestCentreMetres, centre);
            // A node with no range end counts as unranged instead of raising the reach.
            if (reach > 0.0f) target.RangeReachMax = System.Math.Max(target.RangeReachMax, reach + geometry.VisibilityRangeEndMargin);
            else target.Unranged++;
        }
    }

    /// <summary>
    /// Triangles drawn for one copy: each surface walks its levels in ascending
    /// distance and keeps the last one reached before a level's scaled measure
    /// over the eye depth exceeds the threshold. Surfaces without levels, or a
    /// view without a threshold, draw full detail.
    /// </summary>
    private static long Pick((float Distance, int Indices)[][] levels, int[] full, float scale, float distance, View view)
    {
        // Example: with a threshold of 0.01, a scale of 1 and a depth of 100, rungs (0.5, 300) and
        // (2, 100) give 0.005, which keeps 300, then 0.02, which stops the walk, so 300 is drawn.
        // A depth of 0, with the eye inside the box, skips the walk and keeps full detail.
        float depth = distance * view.Multiplier;
        long total = 0;
        for (int s = 0; s < full.Length; s++)
        {
            int chosen = full[s];
            var lods = levels[s];
            if (lods != null && view.Threshold > 0.0f && depth > 0.0f)
            {
                // The first rung already past the threshold stops the walk with
                // the choice untouched, so it renders full detail.
                foreach ((float measure, int indices) in lods)
                {
                    if (measure * scale / depth > view.Threshold) break;
                    chosen = indices;
                }
            }
            total += chosen;
        }
        return total;
    }

    /// <summary>Direct meta for something that is not an ArrayMesh instance.</summary>
    private static (float Distance, int Indices)[] FromMeta(Mesh mesh, int surface)
    {
        // The meta maps a distance to an index array; each array's length divided by three becomes
        // that rung's triangle count.
        Godot.Collections.Dictionary meta = Engine_MdlMesh.SurfaceLods(mesh, surface);
        if (meta is null) return null;
        var rungs = new System.Collections.Generic.List<(float, int)>();
        foreach (var entry in meta)
            rungs.Add((entry.Key.AsSingle(), System.Math.Max(0, entry.Value.AsInt32Array().Length / 3)));
        // Pick stops at the first rung past the threshold, so rungs must ascend by distance or
        // later, coarser rungs would be skipped.
        rungs.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return rungs.ToArray();
    }

    private static Tally Get(System.Collections.Generic.Dictionary<string, Tally> table, string key)
    {
        // Rows are created on first use, so callers never see a missing key.
        if (!table.TryGetValue(key, out Tally t)) table[key] = t = new Tally();
        return t;
    }

    /// <summary>
    /// The largest basis column length is used, so a scale of (1, 3, 1) counts as 3.
    /// </summary>
    private static float MaxScale(Basis basis) =>
        Mathf.Max(basis.X.Length(), Mathf.Max(basis.Y.Length(), basis.Z.Length()));

    private static float NearestDistance(Aabb box, Vector3 eye)
    {
        Vector3 lo = box.Position, hi = box.Position + box.Size;
        Vector3 d = Vector3.Zero;
        // Per axis, the gap is zero while the eye lies within the box's span. A box spanning x
        // from 0 to 10 with the eye at x 15, and the eye inside on y and z, gives 5.
        d = d.Max(lo - eye);
        d = d.Max(eye - hi);
        return d.Length();
    }

    /// <summary>Conservative box-versus-frustum test; false means certainly outside.</summary>
    private static bool Inside(Aabb box, Plane[] frustum)
    {
        Vector3 lo = box.Position, hi = box.Position + box.Size;
        foreach (Plane plane in frustum)
        {
            // This takes the corner lying furthest against the plane's normal. If even that corner
            // has a positive distance, the whole box is on the outside of that plane.
            Vector3 corner = new(
                plane.Normal.X > 0.0f ? lo.X : hi.X,
                plane.Normal.Y > 0.0f ? lo.Y : hi.Y,
                plane.Normal.Z > 0.0f ? lo.Z : hi.Z);
            if (plane.DistanceTo(corner) > 0.0f) return false;
        }
        return true;
    }
}
