using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Level;
using Peldelix.Models;
using Peldelix.Physics;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Per-body levers for character meshes on Android: a LOD bias, far
/// shading copies past one distance, and single-pass copies of translucent
/// pairs past another.
///
/// <c>_farBodies</c> counts the bodies currently meeting the threshold so
/// the tick can tell "nothing to do" rather than re-walking the list every
/// frame; it is NOT the classification, which stays a pure function of
/// distance and the current value.
///
/// <c>_swaps</c> is the test hook for the settling claim: it should climb to
/// roughly the body count when the boundary is crossed and then sit still,
/// not climb on every tick forever.
/// </summary>
public static class AndroidCharacterLevers
{
    public const string LodBiasKey = "android_character_lod_bias";
    public const string FarShadingKey = "android_character_far_shading_metres";
    public const string FarSinglePassKey = "android_character_far_single_pass_metres";
    private static bool _hooked;
    private static int _next, _farBodies, _farPassBodies, _swaps, _owed;

    /// <summary>Alpha scissor threshold of the single-pass copy.</summary>
    public const float CutoutAlpha = 0.50392157f;
    // Bodies measured per frame, and how often an unchanged body is
    // re-applied anyway.
    public const int BodiesPerFrame = 32, RevisitEvery = 64;

    public static float WantedBias(IReadOnlyDictionary<string, string> values)
    {
        float v = Engine_PeldelixConfig.Float(values, LodBiasKey, 1f);
        // Zero, negative or NaN give the neutral 1; other values clamp to [0.1, 4], so 10 becomes
        // 4.
        return !(v > 0f) ? 1f : Math.Clamp(v, 0.1f, 4f);
    }

    public static float WantedMetres(IReadOnlyDictionary<string, string> values)
    {
        float v = Engine_PeldelixConfig.Float(values, FarShadingKey, 0f);
        // Zero, negative or NaN turn this off, and there is no upper bound.
        return !(v > 0f) ? 0f : v;
    }

    public static float WantedPassMetres(IReadOnlyDictionary<string, string> values)
    {
        float v = Engine_PeldelixConfig.Float(values, FarSinglePassKey, 0f);
        return !(v > 0f) ? 0f : v;
    }
    public static float FarSinglePassMetres { get { Load(); return _passMetres; } }
    public static float LodBias { get { Load(); return _bias; } }
    public static float FarShadingMetres { get { Load(); return _metres; } }

    static void Load()
    {
        // NaN marks the values as unloaded; a single NaN re-reads all three.
        if (!float.IsNaN(_bias) && !float.IsNaN(_metres) && !float.IsNaN(_passMetres)) return;
        float bias = 1f, metres = 0f, passMetres = 0f;
        if (Engine_Platform.IsAndroid)
        {
            try
            {
                var values = Engine_PeldelixConfig.Read(out _);
                bias = WantedBias(values);
                // Far shading applies only under the Lite shader variant; otherwise it stays 0.
                metres = Engine_ShaderVariant.Lite ? WantedMetres(values) : 0f;
                passMetres = WantedPassMetres(values);
            }
            catch (Exception) { bias = 1f; metres = 0f; passMetres = 0f; }
        }
        _bias = bias; _metres = metres; _passMetres = passMetres;
        // The handler is added once. Resetting to NaN makes the next getter re-read all three
        // values, and _owed plus Dirty keep Tick from idling until every body has been revisited.
        if (!_hooked)
        {
            _hooked = true;
            Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
            {
                if (string.Equals(name, LodBiasKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, FarShadingKey, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, FarSinglePassKey, StringComparison.OrdinalIgnoreCase))
                {
                    _metres = _bias = _passMetres = float.NaN;
                    // Every body is owed a reapply under the new values.
                    _owed = Bodies.Count;
                    foreach (Body body in Bodies) body.Dirty = true;
                }
            };
        }
    }

    /// <summary>Registers a character body and applies the current bias.</summary>
    public static void Rigged(MeshInstance3D node)
    {
        // Known.Add both tests and records, so a second call for the same node does nothing.
        if (!Engine_Platform.IsAndroid || !AndroidCharacterCensus.IsCharacterBody(node) ||
            !Known.Add(node.GetInstanceId())) return;

        Body body = new() { Id = node.GetInstanceId() };
        Bodies.Add(body); ById[body.Id] = body;
        // Shading waits for Tick: a new Body starts Dirty, so its first visit always applies.
        ApplyBias(node, LodBias);
    }

    /// <summary>
    /// Keeps a body's shell at the body's own LOD bias.
    /// </summary>
    public static void Shell(MeshInstance3D body, MeshInstance3D shell)
    {
        if (Engine_Platform.IsAndroid && shell.LodBias != body.LodBias)
            shell.LodBias = body.LodBias;
    }

    /// <summary>
    /// Clears this class's material overrides before a body's mesh is
    /// replaced and marks the body for a fresh decision.
    /// </summary>
    public static void BeforeMeshSwap(MeshInstance3D node)
    {
        if (!Engine_Platform.IsAndroid ||
            !ById.TryGetValue(node.GetInstanceId(), out Body body)) return;
        // Only overrides recognised by IsOurs are cleared; all others stay.
        for (int index = node.GetSurfaceOverrideMaterialCount(),
                 surface = 0; surface < index; ++surface)
            if (IsOurs(node.GetSurfaceOverrideMaterial(surface)))
                node.SetSurfaceOverrideMaterial(surface, null);
        // Dirty forces a reapply even when the distance decision is unchanged.
        body.Dirty = true;
    }

    /// <summary>
    /// Quiescence rule: true when no lever is set, no body is far and no
    /// reapply is owed.
    /// </summary>
    public static bool Idle(float metres, float bias, int farBodies, int owed)
        => metres <= 0f && bias == 1f && farBodies == 0 && owed <= 0;

    /// <summary>
    /// Measures up to <see cref="BodiesPerFrame"/> bodies from the camera and
    /// applies bias and shading to those whose decision changed. It is a no-op
    /// once nothing is set, far or owed.
    /// </summary>
    public static void Tick(Node owner)
    {
        if (Bodies.Count == 0) return;
        // Once per frame, however often it is called.
        ulong frame = Engine.GetProcessFrames();
        // Without a camera the frame is not recorded, so a later call in the same frame may still
        // run.
        if (frame == _tickedFrame || owner.GetViewport()?.GetCamera3D() is not { } camera)
            return;
        _tickedFrame = frame;

        float metres = FarShadingMetres, bias = LodBias, boundary = FarSinglePassMetres;
        // Idles only when both distances are off, since the Max of the two is 0 only then.
        if (Idle(Math.Max(metres, boundary), bias, _farBodies + _farPassBodies, _owed)) return;

        Vector3 anchor = camera.GlobalPosition;
        for (int budget = Math.Min(BodiesPerFrame, Bodies.Count); budget-- > 0 && Bodies.Count > 0;)
        {
            // Owed falls by one for every slot visited, freed ones included, so it reaches 0 after
            // about one pass over the list.
            _owed = Math.Max(0, _owed - 1);
            if (_next >= Bodies.Count) _next = 0;
            Body body = Bodies[_next];
            if (GodotObject.InstanceFromId(body.Id) is not MeshInstance3D node ||
                !GodotObject.IsInstanceValid(node))
            {
                // A freed body leaves the list and the counts.
                _farBodies -= body.Far ? 1 : 0;
                _farPassBodies -= body.FarPass ? 1 : 0;
                _ = Known.Remove(body.Id);
                ById.Remove(body.Id);
                // Swap-remove: the last body takes this slot and _next stays put, so that body is
                // measured next. The freed slot still uses up budget.
                Bodies[_next] = Bodies[^1];
                Bodies.RemoveAt(Bodies.Count - 1);
                continue;
            }
            ++_next;

            // A body outside the tree decides nothing until it arrives.
            if (!node.IsInsideTree()) continue;
            // Distance from the camera to the mesh's world-space bounding box.
            float distance = Engine_PropFarShading.Distance(node.GlobalTransform * node.GetAabb(), anchor);
            bool far = Engine_PropFarShading.Decide(distance, metres, body.Far);
            bool farPass = Engine_PropFarShading.Decide(distance, boundary, body.FarPass);
            // RevisitEvery must stay a power of two for this mask. Visits advances only for an
            // unchanged, clean body, so such a body is still reapplied on every 64th visit.
            if (far == body.Far && farPass == body.FarPass && !body.Dirty &&
                (++body.Visits & (RevisitEvery - 1)) != 0) continue;

            // Counts only state changes, not dirty or periodic reapplies.
            _swaps += far == body.Far && farPass == body.FarPass ? 0 : 1;
            _farBodies += far == body.Far ? 0 : far ? 1 : -1;
            _farPassBodies += farPass == body.FarPass ? 0 : farPass ? 1 : -1;
            body.Far = far;
            body.FarPass = farPass;
            body.Dirty = false;
            ApplyBias(node, bias);
            ApplyShading(node, far, farPass);
        }
    }

    static void ApplyBias(Node node, float bias)
    {
        // Writes only when the value differs, and recurses into every child.
        if (node is GeometryInstance3D geometry && geometry.LodBias != bias) geometry.LodBias = bias;
        for (int count = node.GetChildCount(), index = 0; index < count; ++index)
            ApplyBias(node.GetChild(index), bias);
    }

    /// <summary>
    /// Sets the wanted material on every surface whose override is empty or
    /// one of ours, skipping cloth, fur shells and view twins, then recurses
    /// into the children.
    /// </summary>
    static void ApplyShading(Node node, bool far, bool farPass)
    {
        // A skipped node still has its children visited below.
        if (node is MeshInstance3D instance && instance.Mesh is { } mesh &&
            instance.MaterialOverride == null && node is not Engine_ClothBody &&
            node.Name != "FurShells" &&
            node.Name != "ViewTwin")
        {
            // Bounded by both the mesh's surface count and the instance's override slots.
            for (int surfaces = Math.Min(mesh.GetSurfaceCount(), instance.GetSurfaceOverrideMaterialCount()),
                index = 0; index < surfaces; ++index)
            {
                Material overridden = instance.GetSurfaceOverrideMaterial(index);
                if (overridden != null && !IsOurs(overridden)) continue;
                Material wanted = Want(mesh.SurfaceGetMaterial(index), far, farPass);
                // When nothing is wanted and the override is ours, this clears it back to the
                // mesh's own material.
                if (overridden != wanted) instance.SetSurfaceOverrideMaterial(index, wanted);
            }
        }
        for (int count = node.GetChildCount(), index = 0; index < count; ++index)
            ApplyShading(node.GetChild(index), far, farPass);
    }

    static bool IsOurs(Material material)
        => Engine_ShaderSpecialisation.IsFarCopy(material) ||
           (material is ShaderMaterial copy && SingleSource.TryGetValue(copy, out _));

    static Material? Want(Material? source, bool far, bool farPass)
    {
        // Near and not single-pass yields null, meaning no override.
        Material? material = far ? Engine_ShaderSpecialisation.FarCopy(source) : null;
        // The single-pass copy is taken from the far copy when there is one, else from the mesh
        // material.
        if (farPass && SinglePassCopy(material ?? source) is { } single)
            material = single;
        return material;
    }

    /// <summary>
    /// <c>true</c> exactly when a pass's file and its next pass's file are
    /// the standard and translucent standard material shaders.
    /// </summary>
    public static bool IsTranslucentPair(string passPath, string nextPath)
        => nextPath == TranslucentPassPath &&
           passPath == StandardPassPath;

    /// <summary>
    /// A cached copy of a translucent pair's first pass without its next pass,
    /// cut out at <see cref="CutoutAlpha"/>. Materials that are not such a
    /// pair are cached as themselves and yield <c>null</c>.
    /// </summary>
    static ShaderMaterial? SinglePassCopy(Material? material)
    {
        if (material is not ShaderMaterial visual || visual.NextPass is not ShaderMaterial next)
            return null;
        // A material cached as itself marks "not a pair", so the shader check runs once per
        // material. Entries go away with their key material.
        if (SingleCopies.TryGetValue(visual, out ShaderMaterial? cached))
            return cached != visual ? cached : null;
        if (!IsTranslucentPair(FamilyOf(visual.Shader), FamilyOf(next.Shader)))
        {
            SingleCopies.AddOrUpdate(visual, visual);
            return null;
        }

        ShaderMaterial copy = Engine_MaterialCopy.Shallow(visual);
        // Dropping the next pass leaves a single pass, cut out at CutoutAlpha.
        copy.NextPass = null;
        copy.SetShaderParameter("alpha_scissor_threshold", CutoutAlpha);
        SingleCopies.AddOrUpdate(visual, copy);
        // The reverse entry lets IsOurs recognise the copy.
        SingleSource.AddOrUpdate(copy, visual);
        return copy;
    }

    static string FamilyOf(Shader shader)
        => Engine_ShaderVariant.FullPathOf(Engine_ShaderSpecialisation.PathOf(shader));

    public static Dictionary<string, object> Census() => new()
    {
        ["bodies"] = Bodies.Count, ["farShadedBodies"] = _farBodies,
        ["farSinglePassBodies"] = _farPassBodies, ["changes"] = _swaps,
        [LodBiasKey] = LodBias, [FarShadingKey] = FarShadingMetres,
        [FarSinglePassKey] = FarSinglePassMetres,
        ["android_character_lite"] = AndroidCharacterShading.On.Lite,
        ["android_character_normal_maps"] = AndroidCharacterShading.On.FastNormalMaps ? "fast" : "full",
        ["android_character_fragment_world"] = AndroidCharacterShading.On.FragmentWorld,
        ["android_character_ground_ao"] = AndroidCharacterShading.On.Ground.ToString().ToLowerInvariant(),
        ["android_character_far_lod_cm"] = AndroidCharacterFarLods.Centimetres,
        ["farLevelsAdded"] = AndroidCharacterFarLods.LevelsAdded,
        ["android_fur_shell_lods"] = AndroidFurShellLods.On,
        ["furShellLevelsAdded"] = AndroidFurShellLods.LevelsAdded,
        ["android_body_merge_any_lods"] = AndroidBodyMerge.AnyLods,
    };

    /// <summary>
    /// Bodies, Known and ById are added to together in Rigged and cleared together when a body is
    /// freed.
    /// </summary>
    static readonly List<Body> Bodies = new();
    static readonly HashSet<ulong> Known = new();
    static readonly Dictionary<ulong, Body> ById = new();
    static float _bias = float.NaN, _metres = float.NaN, _passMetres = float.NaN;
    /// <summary>
    /// MaxValue ensures the first frame is never taken as already ticked.
    /// </summary>
    static ulong _tickedFrame = ulong.MaxValue;
    const string TranslucentPassPath =
        "res://src/Engine/material/standard_material_translucent.gdshader";
    const string StandardPassPath =
        "res://src/Engine/material/standard_material.gdshader";

    static readonly ConditionalWeakTable<ShaderMaterial, ShaderMaterial> SingleCopies = new();
    static readonly ConditionalWeakTable<ShaderMaterial, ShaderMaterial> SingleSource = new();

    sealed class Body { public required ulong Id; public bool Far, FarPass; public int Visits; public bool Dirty = true; }
}
