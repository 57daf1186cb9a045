using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Level;

public static partial class Engine_TerrainSplatMaterial
{
    static readonly StringName CliffBandMeta = "lite_cliff_band";
    public static readonly StringName MinUpMeta = "terrain_min_up";

    static readonly ConditionalWeakTable<ShaderMaterial, ShaderMaterial> NoCliff = [];
    static readonly Engine_TerrainWeightRegistry<ShaderMaterial> WeightSupports = new();

    // Every chunk of a level shares the palette, so their fine textures can be shared too. Whole
    // arrays go to the GPU immediately (levels are small enough); only this read-back — which has
    // nothing to upload until its chunks finish building — is shared and kept under a budget.
    const long SharedBudget = 384L << 20;
    /// <summary>
    /// This is guarded by the lock on Shared, together with the dictionary.
    /// </summary>
    static long _sharedBytes;
    static readonly Dictionary<string, (byte[] RGBA, int Width, int Height)> Shared =
        new Dictionary<string, (byte[] RGBA, int Width, int Height)>(StringComparer.OrdinalIgnoreCase);

    // With the Lite variant on, its terrain specialisations are warmed as well.
    static void WarmLiteShaders()
    {
        if (!Engine_ShaderVariant.Lite) return;
        foreach (var path in Engine_ShaderVariant.ActiveVariantPaths)
        {
            if (Engine_ShaderVariant.IsTerrainSplat(path)) Engine_ShaderSpecialisation.LoadFile(path);
        }
    }

    /// <summary>The no-cliff specialisation of a Lite terrain material, for a chunk whose cliff band is proven absent.</summary>
    internal static Material ForChunk(Material material, ArrayMesh mesh)
    {
        ShaderMaterial terrain;
        if (material is not ShaderMaterial shaderMaterial
            || !shaderMaterial.HasMeta(CliffBandMeta)
            || Engine_ShaderVariant.TerrainNoCliffPath(Engine_ShaderSpecialisation.PathOf(shaderMaterial.Shader)) is not { } noCliffPath) return material;
        terrain = shaderMaterial;

        var cliffBand = terrain.GetMeta(CliffBandMeta).AsVector3();
        // Z holds 1 when any material has a cliff layer (see ApplyLite). Without one, the cliff
        // band never shows and the chunk always qualifies.
        var covers = cliffBand.Z < 0.5f;

        // A slope is additionally gone once the floor angle dominates it everywhere on the chunk. A mesh that predates the
        // meta has no ceiling to prove against, so it keeps its ramp rather than risk a visible step.
        if (!covers && cliffBand.Y > 0f && mesh.HasMeta(MinUpMeta))
        {
            // The 0.002 margin stops rounding in the stored minimum from proving a chunk clear.
            // With the default blend (-8, 10), a minimum up of 0.95 gives 0.948 × 10 − 8 = 1.48,
            // which is covered; 0.9 gives 0.98, which keeps the ramp.
            var minimumUp = mesh.GetMeta(MinUpMeta).AsSingle() - 0.002f;
            covers = minimumUp * cliffBand.Y + cliffBand.X >= 1f;
        }

        if (!covers) return material;

        // There is one no-cliff copy per source material, shared by all its chunks. The weak table
        // lets the copy go when the source does.
        return NoCliff.GetValue(terrain, source =>
        {
            var copy = Engine_MaterialCopy.Shallow(source);
            var noCliff = Engine_ShaderSpecialisation.Load(noCliffPath, Engine_ShaderSpecialisation.DefinesOf(source.Shader));
            // If the specialisation fails to load, the copy keeps the source shader and is still
            // cached.
            if (noCliff != null) copy.Shader = noCliff;
            return copy;
        });
    }

    static bool NormalMapsWanted() => NormalMapsEnabled() && !Engine_ShaderVariant.FlatTerrain;

    internal static void LastSplatBuilt()
    {
        // On Android the read-back cache is dropped once the last splat of a level load is built.
        if (Engine_Platform.IsAndroid) ClearSharedCache();
    }

    /// <summary>The back-compat normal-map kill switch. The flat terrain specialisation is forced
    /// independently of <c>terrain_normal_maps</c>.</summary>
    internal static bool NormalMapsEnabled()
    {
        // Any failure reading the config leaves normal maps on.
        try { return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "terrain_normal_maps", true); }
        catch (Exception) { return true; }
    }

    static void ApplyLite(ShaderMaterial material, TerrainSplatData data, Vector4[] parameters, bool normalsBound)
    {
        AndroidOpaqueOrder.Terrain(material);
        // The opaque ordering applies on every variant; only what follows is Lite-specific.
        if (!Engine_ShaderVariant.Lite) return;

        var cliff = material.GetShaderParameter("cliff_blend");
        // When TryBuild set no cliff_blend, (-8, 10) is the band recorded for ForChunk.
        var cliffBlend = cliff.VariantType == Variant.Type.Vector2 ? cliff.AsVector2() : new Vector2(-8f, 10f);
        var loaded = Engine_ShaderSpecialisation.Load(Engine_ShaderVariant.TerrainPath(normalsBound),
            Engine_ShaderSpecialisation.TerrainDefines);
        if (loaded != null) material.Shader = loaded;

        var hasCliffLayers = false;
        // Only the first MaterialCount entries count. A Z above zero marks a material with a cliff
        // layer.
        for (var plane = 0; plane < data.MaterialCount && plane < parameters.Length; plane++) hasCliffLayers |= parameters[plane].Z > 0f;
        material.SetMeta(CliffBandMeta, new Vector3(cliffBlend.X, cliffBlend.Y, hasCliffLayers ? 1f : 0f));
    }

    internal static Shader PageShader() =>
        !Engine_ShaderVariant.Lite ? GD.Load<Shader>(Engine_ShaderVariant.PageTerrainPath)
            : Engine_ShaderSpecialisation.Load(Engine_ShaderVariant.PageTerrainPath) ?? null;

    internal static void RecordWeightSupport(ShaderMaterial material, TerrainSplatData data) =>
        WeightSupports.Record(material, Engine_TerrainWeightSupport.TryCreate(data));

    internal static void ApplyWeightSupport(MeshInstance3D chunk, Material material)
    {
        if (material is not ShaderMaterial splatMaterial
            || !Engine_ShaderVariant.IsTerrainSplat(Engine_ShaderSpecialisation.PathOf(splatMaterial.Shader))) return;
        if (chunk.Mesh is not { } mesh) return;
        var bounds = mesh.GetAabb();
        var end = bounds.End;
        chunk.SetInstanceShaderParameter(ActiveMaterialMaskParameter,
            WeightSupports.Mask(splatMaterial, bounds.Position.X, bounds.Position.Z, end.X, end.Z));
    }

    public static void WarmShaders()
    {
        Engine_ShaderSpecialisation.LoadFile(ShaderPath);
        WarmLiteShaders();
    }
}
