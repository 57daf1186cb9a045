using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Level;
using Peldelix.Lighting;

namespace Peldelix.Models;

/// <summary>
///     Pre-warms the shader pipelines of the world's surfaces while the screen is held black:
///     small copies of every distinct surface kind are drawn ahead of the camera, a batch per
///     frame, under each omni and spot light count combination, so entering the area does not
///     stall on pipeline compiles.
/// </summary>
public static class Engine_PipelineWarmup
{
    private static bool _holding;
    private static bool _enabled;
    private static bool _planned;
    private static bool _done;
    private static bool _pinned;
    private static readonly List<(Source Base, int Omni, int Spot)> _draws = new();
    /// <summary>Grid depths ahead of the camera, nearest first.</summary>
    private static readonly float[] Distances = [2f, 3f, 5f, 8f, 13f, 21f, 34f, 55f];
    /// <summary>Omni and spot light counts each surface is drawn under.</summary>
    private static readonly(int Omni, int Spot)[] Combos =
        [(0, 0), (1, 0), (2, 0), (0, 1), (1, 1), (2, 1), (0, 2), (1, 2), (2, 2)];
    /// <summary>
    ///     Half-extent of the grid's cell centres plus the warming lights' reach.
    /// </summary>
    private static readonly float GridRadius = new Vector3(1.5f, 0.5f, 3.5f).Length() * CellSpacing +
                                       LightRange + 0.03f;
    public const string ConfigKey = "android_pipeline_warmup";
    public const int MaxDraws = 1024;
    public const int CellsPerFrame = 32;
    private const int Columns = 4;
    private const int Rows = 2;
    private const int Slabs = 4;
    /// <summary>Frames a batch stays in the tree after the next one went in.</summary>
    public const int KeepFrames = 2;
    /// <summary>Metres between adjacent cell centres on every axis.</summary>
    private const float CellSpacing = 0.2f;
    /// <summary>Each copy is this long on its longest axis.</summary>
    private const float CopySize = 0.06f;
    /// <summary>Range of the warming lights.</summary>
    private const float LightRange = 0.12f;
    private static int _litFrames;
    private static int _next;
    private static int _frame;
    /// <summary>Distinct surface kinds found, for the log line.</summary>
    private static int _kinds;
    private static Rid _omni;
    private static Rid _spot;
    /// <summary>Omni and spot lights of the real world, checked against the grid's depth.</summary>
    private static readonly List<Light3D> _lights = new();
    /// <summary>Batch per entry, newest last: copies still on the GPU, to be freed once it has.</summary>
    private static readonly Queue<(int Frame, List<Rid> Rids)> _live = new();
    private static long _startTicks;
    private static double _specialisationsAtStart;
    private static double _surfacesAtStart;

    public static void Begin()
    {
        // Clears anything a previous hold left, so Begin can be called repeatedly.
        End();
        _holding = true;
        // Off unless on the mobile renderer and the config key is set; it defaults to false.
        _enabled = RenderingServer.GetCurrentRenderingMethod() == "mobile" &&
                   Peldelix.Core.Engine_PeldelixConfig.Bool(Peldelix.Core.Engine_PeldelixConfig.Read(out _), ConfigKey, false);
    }

    public static void End()
    {
        while (_live.Count != 0) Free(_live.Dequeue().Rids);
        if (_omni.IsValid) RenderingServer.FreeRid(_omni);
        if (_spot.IsValid) RenderingServer.FreeRid(_spot);
        _omni = _spot = default;
        // This must run before _draws is cleared, since the skins are only reachable through it.
        ReleaseSkins();
        _draws.Clear();
        _lights.Clear();
        _litFrames = _next = _frame = _kinds = 0;
        _planned = _done = _pinned = _holding = false;
    }

    /// <summary>
    ///     The light count combinations worth drawing: only the unlit one when counts are pinned,
    ///     otherwise those whose light kinds exist in the world.
    /// </summary>
    internal static IEnumerable<(int Omni, int Spot)> CombosFor(bool omni, bool spot, bool pinned)
    {
        if (pinned)
        {
            yield return (0, 0);
            yield break;
        }

        foreach (var (omniCount, spotCount) in Combos)
            if ((omni || omniCount == 0) && (spot || spotCount == 0))
                yield return (omniCount, spotCount);
    }

    /// <summary>
    ///     Called every frame while the black holds, after the caller's own settle has run.
    ///     Returns what is still being waited for, or an empty string once done.
    /// </summary>
    public static string Pump(Node3D world, bool worldSettled)
    {
        // Once done, disabled or not holding, nothing is waited for.
        if (!_holding || !_enabled || _done) return string.Empty;
        if (!worldSettled) return "the world";
        var camera = world.GetViewport()?.GetCamera3D();
        var scenario = world.GetWorld3D();
        if (camera == null || scenario == null)
        {
            GD.Print("[pipeline-warmup] no camera or world to draw beside; skipped");
            // Marked done so the hold is not blocked.
            _done = true;
            return string.Empty;
        }

        // Counts only frames after the world settled and a camera was found.
        _frame++;
        if (!_planned)
        {
            _planned = true;
            _startTicks = Stopwatch.GetTimestamp();
            // Snapshots the compile monitors so the log reports only compiles during the warm-up.
            _specialisationsAtStart = Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSpecialization);
            _surfacesAtStart = Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface);
            _pinned = Engine_StableLightCounts.StandsIn(scenario.Scenario);
            Plan(world);
        }

        while (_live.Count != 0 && _frame - _live.Peek().Frame >= KeepFrames) Free(_live.Dequeue().Rids);
        if (_next < _draws.Count)
        {
            Place(camera.GlobalTransform, Clear(camera), scenario.Scenario);
            return _draws.Count - _next + " pipeline warm draw(s)";
        }

        // Waits until the last batch has stayed KeepFrames frames and been freed.
        if (_live.Count != 0) return "the last pipeline warm draws";
        if (AndroidTreeCards.FirstCaptureWaiting) return "the far tree pictures";
        var seconds = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
        var specialisations =
            Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSpecialization) -
            _specialisationsAtStart;
        var surfaces = Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface) - _surfacesAtStart;

        GD.Print($"[pipeline-warmup] {_draws.Count} draw(s) for {_kinds} surface kind(s) compiled {specialisations:0} specialisation and {surfaces:0} surface pipeline(s) in {seconds:0.00} s " +
                 $"over {_frame} frame(s)" + (_litFrames != 0
            ? $"; {_litFrames} frame(s) had a real light over the grid, their counts shifted"
            : ""));
        // Skin references are held until now so skinned copies can attach their skeletons.
        ReleaseSkins();
        _done = true;
        return string.Empty;
    }

    private static void ReleaseSkins()
    {
        foreach (var (source, _, _) in _draws)
        {
            // Sources repeat across combinations. Nulling after dispose keeps each skin reference
            // disposed once.
            source.Skin?.Dispose();
            source.Skin = null;
        }
    }

    private static void Plan(Node3D world)
    {
        var kinds = new HashSet<int>();
        var sources = new List<Source>();
        var hasOmni = false;
        var hasSpot = false;
        var nodes = new Stack<Node>();
        nodes.Push(world);
        while (nodes.Count != 0)
        {
            var node = nodes.Pop();
            // Pushing in reverse keeps the recursion's node order.
            for (var i = node.GetChildCount() - 1; i >= 0; i--) nodes.Push(node.GetChild(i));
            switch (node)
            {
                case SpotLight3D spot:
                    hasSpot = true;
                    _lights.Add(spot);
                    continue;
                case OmniLight3D omni:
                    hasOmni = true;
                    _lights.Add(omni);
                    continue;
                case MeshInstance3D { Mesh: { } mesh } meshInstance:
                    Consider(meshInstance, mesh, null, kinds, sources, null);
                    ConsiderFar(meshInstance, mesh, null, kinds, sources);
                    continue;
                case MultiMeshInstance3D { Multimesh: { Mesh: { } mesh } } multimeshInstance:
                    Consider(multimeshInstance, mesh, multimeshInstance.Multimesh, kinds, sources, null);
                    ConsiderFar(multimeshInstance, mesh, multimeshInstance.Multimesh, kinds, sources);
                    break;
            }
        }

        // The tree cards are considered apart from the walk, so they are added even when not under
        // world.
        var cards = AndroidTreeCards.WarmCards;
        if (cards?.Multimesh is { Mesh: { } cardMesh } cardBody)
            Consider(cards, cardMesh, cardBody, kinds, sources, null);
        _kinds = kinds.Count;
        // Combinations are the outer loop, so a capped list still covers every source unlit first.
        // Example: 120 sources × 9 combinations = 1080, capped at 1024, and only (2, 2) loses 56
        // draws. At 32 per frame, 1024 draws take 32 frames.
        foreach (var (omni, spot) in CombosFor(hasOmni, hasSpot, _pinned))
            foreach (var source in sources)
                if (_draws.Count < MaxDraws)
                    _draws.Add((source, omni, spot));
        // A light is created only when its kind exists and counts aren't pinned. Only then does
        // CombosFor yield nonzero counts of that kind, so Place never instances an invalid light.
        if (hasOmni && !_pinned)
        {
            _omni = RenderingServer.OmniLightCreate();
            Configure(_omni);
        }

        if (hasSpot && !_pinned)
        {
            _spot = RenderingServer.SpotLightCreate();
            Configure(_spot);
            RenderingServer.LightSetParam(_spot, RenderingServer.LightParam.SpotAngle, 45f);
        }

        GD.Print($"[pipeline-warmup] {_kinds} surface kind(s) on {sources.Count} source(s), " +
                 $"{(hasOmni ? "omni" : "no omni")} and {(hasSpot ? "spot" : "no spot")} lights" +
                 $"{(_pinned ? " (counts pinned, one combination)" : "")}: {_draws.Count} draw(s)" +
                 $"{(_draws.Count == MaxDraws ? $" (capped at {MaxDraws})" : "")}" +
                 (Engine_PropFarShading.Active ? "; " + Engine_PropFarShading.Census() : ""));
    }

    /// <summary>
    ///     A faint, short-range light without shadow, enough to pick the lit shader variants.
    /// </summary>
    private static void Configure(Rid light)
    {
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.Range, LightRange);
        // A faint light with no shadow picks the lit shader variants with little visible change.
        // Its 0.12 m range stays within the grid radius.
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.Energy, 0.01f);
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.Size, 0f);
        RenderingServer.LightSetShadow(light, false);
    }

    /// <summary>
    ///     Props registered for far shading draw with their far materials too: both variants of
    ///     each material are considered as surface kinds of their own.
    /// </summary>
    private static void ConsiderFar(GeometryInstance3D instance, Mesh mesh, MultiMesh multimesh,
        HashSet<int> kinds, List<Source> sources)
    {
        if (!Engine_PropFarShading.Active || !Engine_PropFarShading.IsRegistered(instance)) return;
        Consider(instance, mesh, multimesh, kinds, sources,
            material => Engine_PropFarShading.WarmMaterials(material).Item1);
        Consider(instance, mesh, multimesh, kinds, sources, material =>
        {
            var warm = Engine_PropFarShading.WarmMaterials(material);
            // When there is no second far material, the first is used again.
            return warm.Item2 ?? warm.Item1;
        });
    }

    /// <summary>
    ///     Records the instance as a source to draw if any of its surfaces is a kind not seen yet.
    /// </summary>
    private static void Consider(GeometryInstance3D instance, Mesh mesh, MultiMesh multimesh,
        HashSet<int> kinds, List<Source> sources, Func<Material, Material> map)
    {
        // An empty mesh or a multimesh with no visible instances would draw nothing and compile
        // nothing.
        if (mesh.GetSurfaceCount() == 0 || multimesh is { InstanceCount: 0 } or { VisibleInstanceCount: 0 }) return;
        // A mirrored transform flips winding, so it is a kind of its own.
        var mirror = instance.GlobalBasis.Determinant() < 0f;
        var behind = instance.Transparency > 0f;
        var skin = (instance as MeshInstance3D)?.GetSkinReference();
        var format = 0;
        if (multimesh != null)
            format = 1 + (int)multimesh.TransformFormat * 2 + (multimesh.UseColors ? 4 : 0) +
                     (multimesh.UseCustomData ? 8 : 0);
        var overlay = ChainKey(instance.MaterialOverlay);
        var surfaces = new Material[mesh.GetSurfaceCount()];
        var fresh = false;
        for (var i = 0; i < surfaces.Length; i++)
        {
            // Only MeshInstance3D offers the active material, which already folds in overrides.
            var material = instance is MeshInstance3D meshInstance
                ? meshInstance.GetActiveMaterial(i)
                : instance.MaterialOverride ?? mesh.SurfaceGetMaterial(i);
            if (map != null) material = map(material);
            surfaces[i] = material;
            var surfaceFormat = mesh is ArrayMesh arrayMesh ? (long)arrayMesh.SurfaceGetFormat(i) : -1;
            var primitive = mesh is ArrayMesh primitiveArrayMesh
                ? (int)primitiveArrayMesh.SurfaceGetPrimitiveType(i)
                : -1;
            var key = HashCode.Combine(ChainKey(material), surfaceFormat, primitive, skin != null, mirror, behind,
                format, overlay);
            // Recorded if any surface is new. The whole instance is then drawn, including surfaces
            // already seen.
            fresh |= kinds.Add(key);
        }

        if (!fresh)
        {
            if (skin != null &&
                !sources.Exists(kept => kept.Skin == skin)) // its own refcount, shared with a kept source
                ((GodotObject)skin).Dispose();
            return;
        }

        // A multimesh copy has no per-surface materials. A mapped far material reaches it only as
        // the geometry override, so only for single-surface meshes.
        sources.Add(new Source
        {
            Base = multimesh != null ? multimesh : mesh, // exactly one is drawn
            Surfaces = multimesh != null ? [] : surfaces,
            Override = multimesh == null
                ? null
                : map != null && mesh.GetSurfaceCount() == 1
                    ? surfaces[0]
                    : instance.MaterialOverride,
            Overlay = instance.MaterialOverlay,
            Skin = skin,
            Bounds = multimesh != null ? multimesh.GetAabb() : mesh.GetAabb(),
            Mirror = mirror,
            Transparency = instance.Transparency,
            Layers = instance.Layers
        });
    }

    /// <summary>
    ///     A key for a material and up to three next passes after it, by shader where there is one.
    /// </summary>
    private static int ChainKey(Material material)
    {
        var key = 17;
        for (var level = 0; material != null && level < 4; level++,
                 material = material.NextPass)
            key = HashCode.Combine(key, (material as ShaderMaterial)?.Shader?.GetRid().Id ??
                                        material.GetRid().Id);
        return key;
    }

    /// <summary>
    ///     The nearest grid depth no real light reaches, within the camera's far plane; the
    ///     nearest depth when counts are pinned or every depth is lit.
    /// </summary>
    private static float Clear(Camera3D camera)
    {
        if (_pinned) return Distances[0];
        var view = camera.GlobalTransform;
        foreach (var distance in Distances)
        {
            // Depths are ascending, so once the grid would reach past the far plane, no later
            // depth fits either.
            if (distance + GridRadius >= camera.Far) break;
            var centre = view * new Vector3(0f, 0f, -distance);
            var lit = false;
            foreach (var light in _lights)
            {
                if (!GodotObject.IsInstanceValid(light) || !light.IsVisibleInTree()) continue;
                var range = light is OmniLight3D omni ? omni.OmniRange : ((SpotLight3D)light).SpotRange;
                // This tests the light's reach plus the grid's radius against the grid centre, so
                // any light touching any cell counts as lit.
                if (light.GlobalPosition.DistanceTo(centre) < range + GridRadius)
                {
                    lit = true;
                    break;
                }
            }

            if (!lit) return distance;
        }

        // Every depth is lit, so real lights add to the drawn counts. This is counted for the log.
        _litFrames++;
        return Distances[0];
    }

    /// <summary>
    ///     Draws the next batch of copies in a grid ahead of the camera, each with its lights.
    /// </summary>
    private static void Place(Transform3D camera, float distance, Rid scenario)
    {
        var placements = new List<Rid>();
        // Orthonormalised so a scaled camera does not change the copies' size.
        var basis = camera.Basis.Orthonormalized();
        // Even and odd frames use different depth slabs: the 0 and 4 offsets give slabs 0 to 3 and
        // 4 to 7. A batch kept for KeepFrames then never overlaps the one placed after it.
        var row = (_frame & 1) * Slabs;
        var placed = 0;
        while (placed < CellsPerFrame && _next < _draws.Count)
        {
            var (surface, omni, spot) = _draws[_next];
            // Each slab holds Columns × Rows = 8 cells. So 32 copies fill four slabs, and column
            // runs 0 to 7 across the two parities.
            var column = row + placed / (Columns * Rows);
            var cell = placed % (Columns * Rows);
            // Cell centres are offset by −0.3 to 0.3 m across, ±0.1 m up, and −0.7 to 0.7 m in
            // depth. These are the 1.5, 0.5 and 3.5 cell half-extents that GridRadius is built
            // from.
            var place = new Vector3((cell % Columns - (Columns - 1) * 0.5f) * CellSpacing,
                (cell / Columns - (Rows - 1) * 0.5f) * CellSpacing,
                -distance + (column - (2 * Slabs - 1) * 0.5f) * CellSpacing);
            var centre = camera * place;
            // The floor keeps flat or empty bounds from dividing by zero. Example: a 3 m long mesh
            // gets scale 0.06 / 3 = 0.02.
            var longest = Mathf.Max(surface.Bounds.Size[(int)surface.Bounds.Size.MaxAxisIndex()], 0.0001f);
            var scale = CopySize / longest;
            // A negative x scale keeps a mirrored source's negative determinant, so the copy draws
            // with the same face winding.
            var shape = basis * Basis.FromScale(new Vector3(surface.Mirror ? -scale : scale, scale, scale));
            var copy = RenderingServer.InstanceCreate2(surface.Base.GetRid(), scenario);
            for (var i = 0; i < surface.Surfaces.Length; i++)
                if (surface.Surfaces[i] is { } material)
                    RenderingServer.InstanceSetSurfaceOverrideMaterial(copy, i, material.GetRid());
            if (surface.Override is { } @override)
                RenderingServer.InstanceGeometrySetMaterialOverride(copy, @override.GetRid());
            if (surface.Overlay is { } overlay)
                RenderingServer.InstanceGeometrySetMaterialOverlay(copy, overlay.GetRid());
            if (surface.Skin is {} skin && GodotObject.IsInstanceValid(skin))
                RenderingServer.InstanceAttachSkeleton(copy, skin.GetSkeleton());
            RenderingServer.InstanceSetCustomAabb(copy, surface.Bounds);
            RenderingServer.InstanceGeometrySetCastShadowsSetting(copy,
                RenderingServer.ShadowCastingSetting.Off);
            RenderingServer.InstanceGeometrySetTransparency(copy, surface.Transparency);
            RenderingServer.InstanceSetLayerMask(copy, surface.Layers);
            // The offset puts the scaled bounds' centre, not the mesh origin, on the cell centre.
            RenderingServer.InstanceSetTransform(copy, new Transform3D(shape, centre - shape * surface.Bounds.GetCenter()));
            placements.Add(copy);
            for (var i = 0; i < omni; i++)
                placements.Add(Light(_omni, new Transform3D(basis, centre), scenario));
            for (var i = 0; i < spot; i++)
                placements.Add(Light(_spot, new Transform3D(basis, centre + basis.Z * 0.03f), scenario));
            placed++;
            _next++;
        }

        _live.Enqueue((_frame, placements));
    }

    private static Rid Light(Rid light, Transform3D at, Rid scenario)
    {
        var instance = RenderingServer.InstanceCreate2(light, scenario);
        RenderingServer.InstanceSetTransform(instance, at);
        return instance;
    }

    private static void Free(List<Rid> rids)
    {
        foreach (var rid in rids) RenderingServer.FreeRid(rid);
    }

    private sealed class Source
    {
        public Resource Base;
        public bool Mirror;
        public Material Override;
        public Material Overlay;
        public Material[] Surfaces = [];
        public SkinReference Skin;
        public float Transparency;
        public uint Layers;
        public Aabb Bounds;
    }
}
