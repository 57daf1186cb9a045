/*
 * Turns an MDL material record, plus optional model draw info, into a Godot ShaderMaterial.
 * TryCreateShared builds a string key from every input that changes the result and either reuses a
 * cached material or calls TryCreateCore. TryCreateCore prepares each texture slot through
 * Engine_TexLibrary, or takes a TextureOverride result. It then picks among shader instances that
 * LoadShared caches per path, and commits textures and sets parameters inside
 * Engine_ServerSyncs.RunGpuUpload. On the shared path it then applies wind, vegetation, lite
 * variant and specialisation, in that order. In lite mode, a bitmask of facts stored as metadata
 * on each pass lets the variant and specialisation steps pick shader files and defines.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Textures;
using Godot;

namespace Peldelix.Models;

/// <summary>
/// Builds a Godot material from an MDL material record: the retail shader with
/// its diffuse, normal, specular, self-illumination, environment and ORM
/// textures bound. Materials are cached per distinct material key, so repeated
/// buildings share one instance.
/// </summary>
public static class Engine_MdlMaterial
{
    /// <summary>
    /// Bits of the lite facts mask kept under LiteFactsMeta. Bit 1 marks a bound specular and bit 2
    /// a bound envmap; CaptureLiteFacts sets both. The named constants cover the remaining bits.
    /// </summary>
    private const int FactNormal = 8;
    private const int FactEmission = 16;
    private const int FactOrm = 32;
    private const int FactPremultiplied = 64;
    private const int FactGrassBend = 128;
    internal const int FactFoliage = 256;
    internal const int FactGrass = 512;
    internal const int FactFoliageNormals = 1024;
    private const int FactCullBack = 2048;
    internal const int FactCharacter = 4096;
    internal const int FactAlphaCut = 8192;
    internal const int FactBlended = 16384;
    internal const int FactSkinned = 32768;
    /// <summary>
    /// Set together with FactOrm when the ORM preparation reports IsAuthored, and passed to the
    /// variant choice and FoldDefines as the PBR flag.
    /// </summary>
    private const int FactPbr = 4;

    /// <summary>
    /// ApplyShaderVariant maps the cutout-culled shader back to this path before asking for a
    /// variant. TryCreateCore names this path in its message when the retail shader cannot be
    /// loaded.
    /// </summary>
    public const string ShaderPath = "res://src/Engine/material/standard_material.gdshader";

    /// <summary>
    /// Counters are bumped with Interlocked and read with Volatile in ReportIfChanged. _built
    /// counts builds that reached a classic result or the retail shader choice; each _with counter
    /// counts materials that had that slot bound.
    /// </summary>
    private static int _built;
    private static int _withNormal, _withSpecular, _withEmission, _withEnvmap, _withOrm;
    /// <summary>
    /// SharedHits counts cache reuses in TryCreateShared. SharedBuilt counts its fresh builds,
    /// including those never stored because a texture was overridden or the diffuse was missing.
    /// </summary>
    public static long SharedHits, SharedBuilt;

    /// <summary>Counts materials whose named diffuse was missing or
    /// unreadable.</summary>
    public static long MaterialsMissingAlbedo;

    /// <summary>Render priority given to cutout, translucent and two-sided
    /// materials.</summary>
    public const int CutoutRenderPriority = -16;

    // Alpha cutoffs for the opaque pass of blended materials, plain cutouts
    // and vegetation.
    private const float OpaquePassAlpha = 0.9980392f;
    /// <summary>
    /// In TryCreateCore, a single-pass translucent and a cutout whose diffuse flags give (flags
    /// &amp; 160) == 32 use CutoutAlpha. The opaque pass of a two-pass translucent and other
    /// cutouts use OpaquePassAlpha, and vegetation cutouts use VegetationCutoutAlpha.
    /// </summary>
    private const float CutoutAlpha = 0.50392157f;
    private const float VegetationCutoutAlpha = 0.25f;

    // Specular power used unless the specular texture's header marks a
    // ranged exponent.
    private const float FixedSpecularPower = 4f;

    /// <summary>Godot metadata naming the bound albedo/normal/specular/
    /// self-illumination files. Observability only — nothing reads it back
    /// into rendering.</summary>
    public const string TextureNamesMeta = "mdl_texture_names";

    /// <summary>Godot metadata: Vector3(has_orm ? 1 : 0, specularPowerMin,
    /// specularPowerMax).</summary>
    public const string OrmParamsMeta = "mdl_orm_params";

    /// <summary>
    /// Test seam: returns non-null to replace the loaded texture for a named
    /// file, so verification harnesses can render a building with a neutral
    /// material swapped in.
    /// </summary>
    [ThreadStatic]
    private static Func<string, TexSemantic, Texture2D>? _textureOverride;

    /// <summary>
    /// The backing field is [ThreadStatic], so an override set on one thread is seen only by builds
    /// running on that same thread; every other thread reads null and loads normally.
    /// </summary>
    public static Func<string, TexSemantic, Texture2D>? TextureOverride
    {
        get => _textureOverride;
        set => _textureOverride = value;
    }

    /// <summary>
    /// Uniform names of the four texture slots that TryCreateCore binds, in albedo, normal,
    /// specular, emission order.
    /// </summary>
    public static readonly string[] TextureParameters = { "albedo_tex", "normal_tex", "specular_tex", "emission_tex" };

    private static StringName LiteFactsMeta => LiteFactsMetaHolder.Name;

    /// <summary>
    /// Changes the mask only on passes that already carry the facts meta, which CaptureLiteFacts
    /// writes only in lite mode, so outside lite mode every call is a no-op. For example, facts 9
    /// (specular and normal) with FactNormal cleared becomes 1.
    /// </summary>
    private static void SetFacts(ShaderMaterial pass, int bits, bool on)
    {
        if (!pass.HasMeta(LiteFactsMeta))
        {
            return;
        }

        var facts = pass.GetMeta(LiteFactsMeta).AsInt32();
        pass.SetMeta(LiteFactsMeta, on ? facts | bits : facts & ~bits);
    }

    /// <summary>
    /// Seeds the mask: specular gives 1, envmap 2, normal 8 and emission 16, so specular plus
    /// normal gives 9. It overwrites any mask already present, which is why TryCreateCore calls it
    /// before its other SetFacts calls.
    /// </summary>
    private static void CaptureLiteFacts(ShaderMaterial result, Texture? specular, Texture? envmap, Texture? normal, Texture? emissive)
    {
        if (!Engine_ShaderVariant.Lite)
        {
            return;
        }

        result.SetMeta(LiteFactsMeta,
            (specular is not null ? 1 : 0)
            | (envmap is not null ? 2 : 0)
            | (normal is not null ? FactNormal : 0)
            | (emissive is not null ? FactEmission : 0));
    }

    /// <summary>
    /// Asks Engine_ShaderVariant for the family's variant with every feature off and loads it with
    /// no defines. A null path returns null, which sends Fallback to SharedCulled.
    /// </summary>
    private static Godot.Shader? LiteFallbackShader(string family)
    {
        var path = Engine_ShaderVariant.ModelPath(family, false, false, false, false);
        if (path is null)
        {
            return null;
        }

        return Engine_ShaderSpecialisation.Load(path, null, LoadShared(path));
    }

    /// <summary>
    /// Puts every active lite variant except terrain splat ones into the shared shader cache.
    /// ApplyShaderVariant's LoadShared calls then find them already loaded.
    /// </summary>
    private static void WarmLiteShaders()
    {
        if (!Engine_ShaderVariant.Lite)
        {
            return;
        }

        foreach (var path in Engine_ShaderVariant.ActiveVariantPaths)
        {
            if (!Engine_ShaderVariant.IsTerrainSplat(path))
            {
                LoadShared(path);
            }
        }
    }

    /// <summary>
    /// Walks the NextPass chain and swaps each pass that has a shader and a facts mask to a lite
    /// variant. The mask is read before the SetFacts calls below. Skinned, cull-back and character
    /// bits therefore reach ApplySpecialisation but not this variant choice.
    /// </summary>
    private static void ApplyShaderVariant(Material built, MdlInfo info)
    {
        if (!Engine_ShaderVariant.Lite)
        {
            return;
        }

        // Foliage means MeshKind 1 and grass means MeshKind 4, both only on the vegetation path. A
        // mesh that is on that path only through its buffers gets neither flag.
        var vegetation = IsVegetationDrawPath(info);
        var foliage = vegetation && info.MeshKind == 1;
        var grass = vegetation && info.MeshKind == 4;
        for (var pass = built as ShaderMaterial; pass is not null; pass = pass.NextPass as ShaderMaterial)
        {
            var current = pass.Shader;
            if (current is null || !pass.HasMeta(LiteFactsMeta))
            {
                continue;
            }

            var facts = pass.GetMeta(LiteFactsMeta).AsInt32();
            // Set when SkinnedCount is non-zero and cleared when it is zero, so the bit always
            // matches the current info.
            SetFacts(pass, FactSkinned, info.SkinnedCount != 0);
            var path = Engine_ShaderSpecialisation.PathOf(current);
            // The two culled shader files are folded back to their unculled base with the
            // cull-back fact set. Culling then comes from the FABLE_SPEC_CULL_BACK define rather
            // than from a separate file.
            if (path == "res://src/Engine/material/standard_material_cutout_culled.gdshader")
            {
                SetFacts(pass, FactCullBack, true);
                path = ShaderPath;
            }
            else if (path == "res://src/Engine/material/standard_material_translucent_culled.gdshader")
            {
                SetFacts(pass, FactCullBack, true);
                path = "res://src/Engine/material/standard_material_translucent.gdshader";
            }
            else if (AndroidCharacterCull.For(info))
            {
                // A character cull adds the cull-back fact only when the pass is on the standard
                // or translucent shader.
                if (path == ShaderPath || path == "res://src/Engine/material/standard_material_translucent.gdshader")
                {
                    SetFacts(pass, FactCullBack, true);
                }
            }

            if (AndroidCharacterShading.For(info))
            {
                // The character fact is set only on the standard, culled or translucent shader
                // paths; any other path is left without it.
                if (path == ShaderPath
                    || path == "res://src/Engine/material/standard_material_culled.gdshader"
                    || path == "res://src/Engine/material/standard_material_translucent.gdshader")
                {
                    SetFacts(pass, FactCharacter, true);
                }
            }

            // The variant is chosen from the specular bit (ignored for grass), the envmap bit, the
            // PBR bit and foliage. A null path or an unloadable variant leaves the pass on its
            // current shader.
            var variantPath = Engine_ShaderVariant.ModelPath(
                path, (facts & 1) != 0 && !grass, (facts & 2) != 0, (facts & FactPbr) != 0, foliage);
            if (variantPath is not null)
            {
                var variant = LoadShared(variantPath);
                if (variant is not null)
                {
                    pass.Shader = variant;
                }
            }
        }
    }

    /// <summary>
    /// Returns true as soon as any pass in the chain carries FactCullBack. ApplySpecialisation uses
    /// this to run even when no other specialisation is active.
    /// </summary>
    private static bool HasExplicitCullBackFact(Material built)
    {
        for (var pass = built as ShaderMaterial; pass is not null; pass = pass.NextPass as ShaderMaterial)
        {
            if (pass.HasMeta(LiteFactsMeta) && (pass.GetMeta(LiteFactsMeta).AsInt32() & FactCullBack) != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// AndroidOpaqueOrder.Model runs for every material; the loop runs only in lite mode. Passes
    /// whose path is already its own full path are skipped, so only variant paths get specialised.
    /// A null specialised shader leaves the pass unchanged.
    /// </summary>
    private static void ApplySpecialisation(Material built)
    {
        AndroidOpaqueOrder.Model(built);
        if (!Engine_ShaderVariant.Lite || (!Engine_ShaderSpecialisation.Any && !HasExplicitCullBackFact(built)))
        {
            return;
        }

        for (var pass = built as ShaderMaterial; pass is not null; pass = pass.NextPass as ShaderMaterial)
        {
            var current = pass.Shader;
            if (current is null || !pass.HasMeta(LiteFactsMeta))
            {
                continue;
            }

            var path = Engine_ShaderSpecialisation.PathOf(current);
            if (Engine_ShaderVariant.FullPathOf(path) == path)
            {
                continue;
            }

            var specialised = Engine_ShaderSpecialisation.Load(path, SpecialisationDefines(pass, path), LoadShared(path));
            if (specialised is not null)
            {
                pass.Shader = specialised;
            }
        }
    }

    /// <summary>
    /// Builds the prop lighting defines. Foliage counts as alpha-cut and skinned counts as
    /// character. The no-specular define is added only after the vertex-lit define and only for
    /// non-PBR passes, and either flat-cutout test adds the same define.
    /// </summary>
    private static string[] PropLightingDefines(
        string path,
        int facts,
        bool vertexLitOn,
        bool flatCutoutsOn,
        bool cutoutPrepassOn,
        AndroidCutoutPrepass.Scope cutoutPrepassScope)
    {
        var alphaCut = (facts & (FactAlphaCut | FactFoliage)) != 0;
        var grass = (facts & FactGrass) != 0;
        var character = (facts & (FactSkinned | FactCharacter)) != 0;
        var blended = (facts & FactBlended) != 0;
        var defines = new List<string>(1);
        if (AndroidVertexLitProps.Marks(path, alphaCut, grass, character, vertexLitOn))
        {
            defines.Add("FABLE_LITE_VERTEX_LIT_PROP");
            if (AndroidVertexLitProps.NoSpecularOn && (facts & FactPbr) == 0)
            {
                defines.Add("FABLE_LITE_VERTEX_LIT_NO_SPEC");
            }
        }

        if (AndroidFlatCutouts.Marks(path, alphaCut, blended, grass, character, flatCutoutsOn)
            || AndroidFlatCutouts.MarksSwaying(path, alphaCut, blended, grass, character, AndroidFlatCutouts.SwayingOn))
        {
            defines.Add("FABLE_LITE_FLAT_CUTOUT");
        }

        if (AndroidCutoutPrepass.Marks(path, alphaCut, grass, blended, character, cutoutPrepassOn, cutoutPrepassScope))
        {
            defines.Add("FABLE_CUTOUT_PREPASS");
        }

        return defines.ToArray();
    }

    /// <summary>
    /// Reads the pass mask and reports this pass's classification to AndroidCutoutPrepass.Note. It
    /// then builds the defines from the current global toggles. The internal overload takes those
    /// toggles as arguments instead.
    /// </summary>
    private static IEnumerable<string> SpecialisationDefines(ShaderMaterial pass, string path)
    {
        var facts = pass.GetMeta(LiteFactsMeta).AsInt32();
        AndroidCutoutPrepass.Note(
            path,
            (facts & (FactAlphaCut | FactFoliage)) != 0,
            (facts & FactGrass) != 0,
            (facts & FactBlended) != 0,
            (facts & (FactSkinned | FactCharacter)) != 0);
        return SpecialisationDefines(
            facts,
            path,
            AndroidVertexLitProps.On,
            AndroidFlatCutouts.On,
            AndroidCutoutPrepass.On,
            AndroidCutoutPrepass.ChosenScope);
    }

    internal static IEnumerable<string> SpecialisationDefines(
        int facts,
        string path,
        bool vertexLitOn,
        bool flatCutoutsOn,
        bool cutoutPrepassOn = false,
        AndroidCutoutPrepass.Scope cutoutPrepassScope = AndroidCutoutPrepass.Scope.All)
    {
        // Vegetation defines come only when vegetation folds are enabled. The tree flag is true
        // when the pass's full path is the tree shader.
        string[] defines = Engine_ShaderSpecialisation.VegetationFolds
            ? Engine_ShaderSpecialisation.VegetationDefines(
                (facts & FactFoliage) != 0,
                (facts & FactGrass) != 0,
                (facts & FactFoliageNormals) != 0,
                Engine_ShaderVariant.FullPathOf(path) == "res://src/Engine/material/standard_material_tree.gdshader")
            : Array.Empty<string>();
        if ((facts & FactCullBack) != 0)
        {
            // Each step builds a new array. The final order is vegetation, cull-back, prop
            // lighting, character, then any scope fold defines.
            defines = [.. defines, "FABLE_SPEC_CULL_BACK"];
        }

        defines = [.. defines, .. PropLightingDefines(path, facts, vertexLitOn, flatCutoutsOn, cutoutPrepassOn, cutoutPrepassScope)];
        var scope = Engine_ShaderSpecialisation.MaterialFoldScope;
        // A character pass adds its own defines and may change the fold scope that decides which
        // feature folds follow.
        if ((facts & FactCharacter) != 0)
        {
            defines = [.. defines, .. AndroidCharacterShading.Defines(path)];
            scope = AndroidCharacterShading.FoldScopeFor(scope, AndroidCharacterShading.On);
        }

        // A default scope adds no feature folds, so the defines gathered so far are returned as
        // they are.
        if (scope == default)
        {
            return defines;
        }

        return defines.Concat(Engine_ShaderSpecialisation.ScopeFolds(
            scope,
            path,
            Engine_ShaderSpecialisation.FoldDefines(
                (facts & FactPbr) != 0,
                (facts & FactOrm) != 0,
                (facts & FactEmission) != 0,
                (facts & FactPremultiplied) != 0,
                (facts & FactNormal) != 0,
                (facts & FactGrassBend) != 0)));
    }

    /// <summary>Scene wind direction, folded into the shared material key of
    /// swaying or moving models. Zero by default.</summary>
    public static Vector2 WindDirection { set; get; } = Vector2.Zero;

    public static StringName WindMetaName => WindMetaHolder.Name;

    /// <summary>
    /// Only a ShaderMaterial that sways, has a clamped amplitude above zero and has MovementMode 1
    /// is changed. For example, WindAmplitude 0.8 clamps to 0.5, while -0.1 clamps to 0 and
    /// returns. The wind meta set here is what TryCreateCore later checks to pick the wind shader.
    /// Only the top pass is touched; NextPass keeps its shader.
    /// </summary>
    public static void ApplyWind(Material material, MdlInfo info, Shader? preloadedWind = null)
    {
        if (material is not ShaderMaterial smWind || !info.SwaysInWind)
        {
            return;
        }

        var amplitude = Mathf.Clamp(info.WindAmplitude, 0f, 0.5f);
        if (amplitude <= 0f)
        {
            return;
        }

        if (info.MovementMode != 1)
        {
            return;
        }

        smWind.SetShaderParameter("wind_amplitude", amplitude);
        if (amplitude > 0f)
        {
            smWind.SetMeta(WindMetaName, true);
            // Uses the preloaded wind shader when given, else the shared one.
            var windShader = preloadedWind ?? SharedWind();
            if (windShader is not null)
                smWind.Shader = windShader;
        }

        smWind.SetShaderParameter("wind_speed", info.WindSpeed);
        // The scene wind tracker receives the unclamped amplitude, not the value written to
        // wind_amplitude.
        Engine_SceneWind.NoteAmplitude(info.WindAmplitude);
    }

    /// <summary>
    /// Parameters and facts go on the top pass only. Any mesh on the vegetation path gets
    /// premultiplied alpha, then foliage or grass by MeshKind. Authored normals add foliage_normals
    /// for any vegetation mesh.
    /// </summary>
    public static void ApplyVegetation(Material material, MdlInfo info, bool authoredNormals)
    {
        if (material is not ShaderMaterial sm || !IsVegetationDrawPath(info))
        {
            return;
        }

        // Vegetation blends with premultiplied alpha.
        sm.SetShaderParameter("premultiplied_alpha", true);
        SetFacts(sm, FactPremultiplied, true);
        if (info.MeshKind == 1)
        {
            sm.SetShaderParameter("foliage", true);
            SetFacts(sm, FactFoliage, true);
        }
        else if (info.MeshKind == 4)
        {
            sm.SetShaderParameter("grass", true);
            SetFacts(sm, FactGrass, true);
            sm.SetShaderParameter("has_specular", false);  // grass draws without specular
            // Normal gradient across the file's bounding-box height.
            if ((info.NormalGradientTop > 0f || info.NormalGradientBottom > 0f)
                && info.FileBoundingBox.Length >= 6 && info.FileBoundingBox[5] != info.FileBoundingBox[2])
            {
                float bottomZ = info.FileBoundingBox[2], topZ = info.FileBoundingBox[5];
                // The gradient is linear in height: value = t·z + (bottom − bottomZ·t). With
                // bottomZ 0, topZ 2, bottom 0.2 and top 1, t is 0.4 and the vector is (1, 0.4,
                // 0.2), giving 0.2 at z = 0 and 1.0 at z = 2.
                float t = (info.NormalGradientTop - info.NormalGradientBottom) / (topZ - bottomZ);
                sm.SetShaderParameter("grass_normal_gradient", new Vector3(1f, t, info.NormalGradientBottom - bottomZ * t));
                SetFacts(sm, FactGrassBend, true);
            }
        }

        if (authoredNormals)
        {
            sm.SetShaderParameter("foliage_normals", true);
            SetFacts(sm, FactFoliageNormals, true);
        }
    }

    // Foliage and grass meshes, plus any mesh with a foliage or engine-tree
    // buffer, take the vegetation draw path.
    private static bool IsVegetationDrawPath(MdlInfo info)
    {
        // MeshKind 1 and 4 are the same values ApplyVegetation treats as foliage and grass.
        if (info.MeshKind == 1
            || info.MeshKind == 4)
            {
                return true;
            }

        foreach (var b in info.MeshBuffers)
        {
            if (b.IsFoliagePath || b.IsEngineTree)
            {
                return true;
            }
        }

        return false;
    }

    // Untextured fallback, tinted by the record's stated diffuse colour when
    // it has one.
    public static Material? Fallback(MdlMaterial? record = null)
    {
        // In lite mode this uses the all-features-off variant of the culled or standard shader,
        // and otherwise SharedCulled. It returns null when no shader loads. The material is made
        // inside RunGpuUpload with a fixed 4096-byte estimate.
        var fallbackShader = Engine_ShaderFamily.CullBackFaces
            ? "res://src/Engine/material/standard_material_culled.gdshader"
            : ShaderPath;
        var shader = LiteFallbackShader(fallbackShader) ?? SharedCulled();
        if (shader is null)
        {
            return null;
        }

        Godot.ImageTexture? albedo = null;
        // A stated colour is used only when the record lists DiffuseColour with at least three
        // components.
        if (record?.StatedProperties is { } stated
            && stated.TryGetValue("DiffuseColour", out var sc) && sc.Length >= 3)
        {
            albedo = StatedColourTexture(sc);
        }

        return Engine_ServerSyncs.RunGpuUpload<ShaderMaterial>(4096, () =>
        {
            var sm = new ShaderMaterial { Shader = shader };
            if (albedo is not null)
            {
                sm.SetShaderParameter("albedo_tex", albedo);
            }

            return sm;
        });
    }

    // A 1×1 texture of the stated colour, cached per colour; white needs none.
    private static Godot.ImageTexture? StatedColourTexture(float[] colour)
    {
        // A missing alpha counts as 1, so a stated (1, 1, 1) is treated as white and gets no
        // texture.
        var alpha = colour.Length > 3 ? colour[3] : 1f;
        var key = (colour[0], colour[1], colour[2], alpha);
        if (key.Item1 == 1f && key.Item2 == 1f && key.Item3 == 1f && key.Item4 == 1f)
        {
            return null;
        }

        // The lookup and the store are locked, but the image is made outside the lock. Two threads
        // can each build a texture for one colour, yet the second re-check makes both return the
        // first one stored.
        lock (_statedColours)
        {
            if (_statedColours.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        var image = Godot.Image.CreateEmpty(1, 1, false, Godot.Image.Format.Rgbaf);
        image.SetPixel(0, 0, new Color(key.Item1, key.Item2, key.Item3, alpha));
        var texture = Engine_TextureUpload.CreateTexture(image, false);
        lock (_statedColours)
        {
            if (_statedColours.TryGetValue(key, out var existing))
            {
                return existing;
            }

            _statedColours[key] = texture;
            return texture;
        }
    }

    /// <summary>
    /// Keyed by the exact float RGBA values, so colours differing in any bit get separate textures.
    /// </summary>
    private static readonly Dictionary<(float, float, float, float), Godot.ImageTexture> _statedColours = new();

    // Guarded by ShaderLock: written and read from both worker and main threads.
    private static readonly Dictionary<string, Godot.Shader> _shaders = new();
    private static readonly object ShaderLock = new();
    private static readonly object WorkerLoadLock = new(); // serialises worker-thread .gdshader loading
    private static int _lastReported = -1;  // ReportIfChanged: _built last seen
    /// <summary>
    /// Built materials keyed by BuildSharedKey. It grows until TrimSharedCache or ClearSharedCache
    /// removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Material> _shared = new();

    /// <summary>Loads every retail material shader up front, plus the active
    /// lite variants.</summary>
    public static void WarmShaders()
    {
        // The eight retail shader files are loaded into the shared cache, followed by the lite
        // variants.
        LoadShared(ShaderPath);
        LoadShared("res://src/Engine/material/standard_material_culled.gdshader");
        LoadShared("res://src/Engine/material/standard_material_cutout_culled.gdshader");
        LoadShared("res://src/Engine/material/standard_material_wind.gdshader");
        LoadShared("res://src/Engine/material/standard_material_tree.gdshader");
        LoadShared("res://src/Engine/material/standard_material_translucent.gdshader");
        LoadShared("res://src/Engine/material/standard_material_translucent_culled.gdshader");
        LoadShared("res://src/Engine/material/families/tree_canopy.gdshader");
        WarmLiteShaders();
    }

    /// <summary>The shared retail shader resource (or null in non-Godot tests).</summary>
    private static Godot.Shader? Shared() => Shared(ShaderFamily.Standard);

    private static Godot.Shader? SharedWind() =>
        LoadShared("res://src/Engine/material/standard_material_wind.gdshader");

    private static Godot.Shader? SharedTree() =>
        LoadShared("res://src/Engine/material/standard_material_tree.gdshader");

    private static Godot.Shader? SharedCulled()
    {
        // Without back-face culling the culled variant is the standard shader.
        if (!Engine_ShaderFamily.CullBackFaces)
        {
            return Shared();
        }

        return LoadShared("res://src/Engine/material/standard_material_culled.gdshader");
    }

    private static Godot.Shader? Shared(ShaderFamily family) =>
        LoadShared(Engine_ShaderFamily.PathFor(family));

    /// <summary>
    /// The cache is checked first. The main thread then loads without taking WorkerLoadLock, and
    /// worker threads load one at a time and re-check inside that lock. In every case the first
    /// instance stored for a path wins: a later loader returns the stored one and drops its own.
    /// </summary>
    private static Godot.Shader? LoadShared(string path)
    {
        // Materials share one read-only shader instance per path; every
        // material sets its own parameters.
        Godot.Shader shader;
        lock (ShaderLock)
        {
            if (_shaders.TryGetValue(path, out var existing))
            {
                return existing;
            }
        }
        // Godot's caller thread id is compared with the main thread id to pick the loading route.
        if (Godot.OS.GetThreadCallerId() == Godot.OS.GetMainThreadId())
        {
            shader = Engine_ShaderSpecialisation.LoadFile(path);
        }
        else
        {
            lock (WorkerLoadLock)
            {
                lock (ShaderLock)
                {
                    if (_shaders.TryGetValue(path, out var existing))
                    {
                        return existing;
                    }
                }
                shader = Engine_ShaderSpecialisation.LoadFile(path);
                lock (ShaderLock)
                {
                    _shaders.TryAdd(path, shader);
                    return _shaders[path];
                }
            }
        }
        lock (ShaderLock)
        {
            if (_shaders.TryGetValue(path, out var existing))
            {
                return existing;
            }
            _shaders[path] = shader;
            return shader;
        }
    }

    /// <summary>Prints a summary when materials have been built since the
    /// last report.</summary>
    public static void ReportIfChanged()
    {
        // Prints at most once per change of _built. Calling it again with no new builds prints
        // nothing.
        var built = Volatile.Read(ref _built);
        if (built == _lastReported)
        {
            return;
        }

        _lastReported = built;
        Godot.GD.Print($"[material] {built:N0} built: {Volatile.Read(ref _withNormal):N0} normal, " +
            $"{Volatile.Read(ref _withSpecular):N0} specular, {Volatile.Read(ref _withEmission):N0} self-illum, " +
            $"{Volatile.Read(ref _withEnvmap):N0} envmap, {Volatile.Read(ref _withOrm):N0} orm; " +
            $"shared {Interlocked.Read(ref SharedHits):N0} hits / {Interlocked.Read(ref SharedBuilt):N0} distinct");
        // The classic line is printed only when classic builds or downgrades have happened.
        var (classicBuilt, downgraded) = Engine_ClassicMaterial.Counts;
        if (classicBuilt != 0 || downgraded != 0)
        {
            Godot.GD.Print($"[classic] {classicBuilt:N0} materials on the title's shaders, " +
                $"{downgraded:N0} fell back to the modern material");
        }
    }

    /// <summary>Drops every cached shared material. For verification harnesses
    /// that swap texture paths behind a fixed material key.</summary>
    public static void ClearSharedCache() => _shared.Clear();

    /// <summary>
    /// Bounds the shared-material cache. Removing an entry only drops the
    /// cache's reference; buildings already using that material keep it.
    /// </summary>
    public static void TrimSharedCache(int maxEntries = 2048)
    {
        // While classic materials are active, or when maxEntries is zero or less, the whole cache
        // is cleared. Otherwise entries are removed in the dictionary's enumeration order until
        // the excess is gone. For example, 2050 entries with a limit of 2048 removes the first two
        // keys enumerated.
        if (Engine_ClassicMaterial.Active || maxEntries <= 0)
        {
            ClearSharedCache();
            return;
        }

        var extra = _shared.Count - maxEntries;
        if (extra <= 0)
        {
            return;
        }

        foreach (var key in _shared.Keys)
        {
            if (_shared.TryRemove(key, out _) && --extra <= 0)
            {
                return;
            }
        }
    }

    internal static string BuildSharedKey(
        MdlMaterial material,
        MdlInfo info,
        bool authoredNormals,
        bool tangentBasis = true,
        bool explicitBothSides = false)
    {
        // Wind direction is appended only for swaying or moving models, rounded to three decimals.
        // A direction of (0.70712, −0.70712) adds "|0.707,-0.707", so tiny changes in direction do
        // not split keys.
        var wind = info.SwaysInWind || info.MovementMode != 0
            ? "|" + MathF.Round(WindDirection.X, 3).ToString("R") + "," + MathF.Round(WindDirection.Y, 3).ToString("R")
            : string.Empty;
        // Texture names and specular and self-illumination numbers, with floats written in
        // round-trip format, come first. Movement mode and amplitude follow, then a vegetation
        // part such as "v4,top,bottom,z2,z5" for grass or "-", one character each for authored
        // normals, tangent basis and both sides, then the translucent-pass part.
        return material.Diffuse + "|" + material.Specular + "|" + material.Normal + "|"
            + material.EnvironmentMap + "|" + material.SelfIllumination + "|"
            + material.SpecularPowerMin.ToString("R") + "|" + material.SpecularPowerMax.ToString("R") + "|"
            + material.SelfIlluminationScale.ToString("R") + "|"
            + info.MovementMode.ToString() + "|" + info.WindAmplitude.ToString("R") + "|"
            + (IsVegetationDrawPath(info) ? "v" + info.MeshKind.ToString() + GrassKeyPart(info) : "-")
            + (authoredNormals ? "n" : "-")
            + (tangentBasis ? "t" : "-")
            + (explicitBothSides ? "2" : "-")
            + AndroidTranslucentPass.KeyPart(info)
            + wind;
    }

    // Grass normal gradient inputs, which ApplyVegetation bakes into the material.
    private static string GrassKeyPart(MdlInfo info) =>
        info.MeshKind == 4
            ? "," + info.NormalGradientTop.ToString("R") + "," + info.NormalGradientBottom.ToString("R")
                + (info.FileBoundingBox.Length >= 6
                    ? "," + info.FileBoundingBox[2].ToString("R") + "," + info.FileBoundingBox[5].ToString("R")
                    : string.Empty)
            : string.Empty;

    /// <summary>
    /// Equal material keys share one material instance. Materials built with
    /// an overridden or missing texture are returned uncached.
    /// </summary>
    public static Material? TryCreateShared(
        MdlMaterial? material,
        MdlInfo info,
        bool authoredNormals,
        bool tangentBasis = true,
        bool explicitBothSides = false)
    {
        // A null record returns null. The check and the store are not atomic, so two threads can
        // build the same key. GetOrAdd keeps the first material and returns it to both, while
        // SharedBuilt counts both builds.
        if (material is null)
        {
            return null;
        }

        var key = BuildSharedKey(material, info, authoredNormals, tangentBasis, explicitBothSides);
        if (_shared.TryGetValue(key, out var reused))
        {
            Interlocked.Increment(ref SharedHits);
            return reused;
        }

        var built = TryCreateCore(material, out var overridden, info, true, authoredNormals, tangentBasis, explicitBothSides);
        if (built is null)
        {
            return null;
        }

        Interlocked.Increment(ref SharedBuilt);
        // Materials with an overridden texture or a missing diffuse are returned without being
        // stored, so a later call with the same key builds again.
        if (overridden)
        {
            return built;
        }

        return _shared.GetOrAdd(key, built);
    }

    /// <summary>The retail shader material for a record. null when no
    /// retail shader resource is loadable (e.g. non-Godot test runs).</summary>
    public static Material? TryCreate(MdlMaterial? material)
        => TryCreate(material, out _);

    /// <summary>Like TryCreate, additionally reporting whether TextureOverride
    /// supplied any texture for this material or its diffuse was missing.</summary>
    /// <param name="info">Draw flags of the model the material belongs to.</param>
    public static Material? TryCreate(MdlMaterial? material, out bool overridden, MdlInfo? info = null) =>
        TryCreateCore(material, out overridden, info, false, false, true, false);

    private static Material? TryCreateCore(
        MdlMaterial? material,
        out bool overridden,
        MdlInfo? info,
        bool applySharedPostSteps,
        bool authoredNormals,
        bool tangentBasis,
        bool explicitBothSides)
    {
        // Nothing is built while the rendering device is lost.
        overridden = false;
        if (material is null || Engine_RdHealth.IsDeviceLost)
        {
            return null;
        }

        Godot.Texture2D? albedoOverride = null;
        Godot.Texture2D? normalOverride = null;
        Godot.Texture2D? emissiveOverride = null;
        Godot.Texture2D? specularOverride = null;
        Engine_TexLibrary.PreparedTexture? albedoPrep = null;
        Engine_TexLibrary.PreparedTexture? normalPrep = null;
        Engine_TexLibrary.PreparedTexture? emissivePrep = null;
        Engine_TexLibrary.PreparedTexture? specularPrep = null;
        Engine_TexLibrary.PreparedOrm? ormPrep = null;
        // The finally disposes every prepared texture and the ORM preparation on each exit,
        // including the early null returns.
        try
        {
            // Empty names leave a slot empty. Only the diffuse slot's alpha flag is kept, and it
            // is used for vegetation cutout and the classic path.
            PrepareSlot(material.Diffuse, TexSemantic.Albedo, out albedoOverride, out albedoPrep, out var albedoHasAlpha, out var albedoOverridden);
            PrepareSlot(material.Normal, TexSemantic.Normal, out normalOverride, out normalPrep, out _, out var normalOverridden);
            PrepareSlot(material.SelfIllumination, TexSemantic.SelfIllumination, out emissiveOverride, out emissivePrep, out _, out var emissiveOverridden);
            PrepareSlot(material.Specular, TexSemantic.Specular, out specularOverride, out specularPrep, out _, out var specularOverridden);
            overridden = albedoOverridden || normalOverridden || emissiveOverridden || specularOverridden;
            // A slot counts as present when it was overridden, is already ready, or has bytes
            // waiting to be committed.
            var hasAlbedo = albedoOverride is not null
                || albedoPrep?.Ready != null
                || albedoPrep?.EstimatedBytes > 0;
            var hasNormal = normalOverride is not null
                || normalPrep?.Ready != null
                || normalPrep?.EstimatedBytes > 0;
            var hasEmission = emissiveOverride is not null
                || emissivePrep?.Ready != null
                || emissivePrep?.EstimatedBytes > 0;
            var hasSpecular = specularOverride is not null
                || specularPrep?.Ready != null
                || specularPrep?.EstimatedBytes > 0;
            // A named but unreadable diffuse is counted, and the material is
            // kept out of the shared cache.
            if (!hasAlbedo && material.Diffuse.Length != 0)
            {
                Interlocked.Increment(ref MaterialsMissingAlbedo);
                overridden = true;
            }

            // The environment cubemap is fetched directly rather than prepared, and counts toward
            // the any-texture check below.
            var envmap = Engine_TexLibrary.GetCubemap(material.EnvironmentMap, Engine_BnkMeshLoader.ReadBytes);

            // A material with no readable texture at all has nothing to draw.
            if (!hasAlbedo && !hasNormal && !hasEmission && !hasSpecular && envmap == null && !Engine_ClassicMaterial.Active)
            {
                return null;
            }

            // Ready and overridden textures are used as they are; the rest are committed inside
            // RunGpuUpload only when pending bytes exist. When the classic builder returns null,
            // the build continues to the retail material below.
            if (Engine_ClassicMaterial.Active)
            {
                var classicPayloadEstimate = (albedoPrep?.EstimatedBytes ?? 0L)
                    + (normalPrep?.EstimatedBytes ?? 0L)
                    + (emissivePrep?.EstimatedBytes ?? 0L)
                    + (specularPrep?.EstimatedBytes ?? 0L);
                Texture2D? cAlbedo = albedoOverride ?? albedoPrep?.Ready;
                Texture2D? cNormal = normalOverride ?? normalPrep?.Ready;
                Texture2D? cEmissive = emissiveOverride ?? emissivePrep?.Ready;
                Texture2D? cSpecular = specularOverride ?? specularPrep?.Ready;
                if (classicPayloadEstimate > 0)
                {
                    Engine_ServerSyncs.RunGpuUpload(classicPayloadEstimate, () =>
                    {
                        cAlbedo ??= albedoPrep?.CommitOnMainThread();
                        cNormal ??= normalPrep?.CommitOnMainThread();
                        cEmissive ??= emissivePrep?.CommitOnMainThread();
                        cSpecular ??= specularPrep?.CommitOnMainThread();
                    });
                }
                var classic = Engine_ClassicMaterial.TryCreate(
                    material,
                    info,
                    albedoHasAlpha,
                    cAlbedo,
                    cNormal,
                    cEmissive,
                    cSpecular,
                    envmap);
                if (classic is not null)
                {
                    Interlocked.Increment(ref _built);
                    return classic;
                }
            }

            var shader = Shared();
            if (shader is null)
            {
                Godot.GD.Print("[material] retail shader missing at " + ShaderPath);
                return null;
            }

            // Counted before the upload, so a retail build is counted once it gets this far.
            Interlocked.Increment(ref _built);

            // Translucency is read from the diffuse file's own header.
            var translucent = hasAlbedo
                && Engine_TexLibrary.IsTranslucent(material.Diffuse, Engine_BnkMeshLoader.ReadTextureHeader);
            // Decides whether a translucent material draws as one cutout pass or as an opaque pass
            // with a blended pass over it.
            var onePass = AndroidTranslucentPass.SinglePass(translucent, info);
            var vegetation = info is not null && IsVegetationDrawPath(info);
            // Header flags are read only for non-vegetation diffuses. Bit 32 marks a cutout, and
            // bit 128 moves the cutout threshold to OpaquePassAlpha.
            var diffuseFlags = hasAlbedo && !vegetation ? Engine_TexLibrary.HeaderFlags(material.Diffuse, Engine_BnkMeshLoader.ReadTextureHeader) : 0;
            // Vegetation cuts out wherever its diffuse has alpha; everything else
            // follows the diffuse header's cutout bit.
            var cutout = vegetation ? albedoHasAlpha
                : (diffuseFlags & 32) != 0;
            // Applies only when both sides were requested, back-face culling is on, the mesh is
            // not vegetation, and the model neither sways nor moves. A null info counts as static.
            var bothSidedTranslucent = explicitBothSides
                && Engine_ShaderFamily.CullBackFaces
                && !vegetation
                && (info is null || (!info.SwaysInWind && info.MovementMode == 0));
            Godot.Shader? chosen;
            // Opaque materials use SharedCulled. Cutouts and translucents use the retail shader,
            // or the cutout-culled shader when both-sided translucent, falling back to the retail
            // shader if that file is missing.
            if (!(cutout || translucent))
            {
                chosen = SharedCulled();
            }
            else if (!bothSidedTranslucent)
            {
                chosen = shader;
            }
            else
            {
                chosen = LoadShared("res://src/Engine/material/standard_material_cutout_culled.gdshader") ?? shader;
            }
            // A blended shader is loaded only for translucent materials drawn in two passes. Its
            // culled form is chosen for both-sided translucents.
            var blended = translucent && !onePass
                ? LoadShared(bothSidedTranslucent
                    ? "res://src/Engine/material/standard_material_translucent_culled.gdshader"
                    : "res://src/Engine/material/standard_material_translucent.gdshader")
                : null;

            var needsOverriddenOrm = false;
            // An ORM is wanted when a specular or normal is present or the diffuse is named. If
            // either source came from TextureOverride, the ORM is built later from the committed
            // textures; otherwise it is prepared here, and the finally disposes it.
            if (hasSpecular || hasNormal || !string.IsNullOrWhiteSpace(material.Diffuse))
            {
                if (specularOverridden || normalOverridden)
                {
                    // Overridden sources are only available as textures, so the
                    // ORM is built from them on the main thread.
                    needsOverriddenOrm = true;
                }
                else
                {
                    ormPrep = Engine_TexLibrary.PrepareOrm(
                        material.Diffuse, material.Specular, material.Normal,
                        material.SpecularPowerMin, material.SpecularPowerMax,
                        Engine_BnkMeshLoader.ReadBytes);
                }
            }
            // The ranged specular exponent is flagged in the specular file's header.
            var rangedExponent = !string.IsNullOrEmpty(material.Specular)
                && (Engine_TexLibrary.HeaderFlags(material.Specular, Engine_BnkMeshLoader.ReadTextureHeader) & 128) != 0;

            // These three shaders are resolved before the upload and only on the shared path.
            // Swaying, moving and vegetation models take the retail shader instead of the culled
            // one, MovementMode 2 takes the tree shader, and swaying models with MovementMode 1
            // take the wind shader.
            var twoSidedShaderReference = applySharedPostSteps && info is not null
                && (info.SwaysInWind || info.MovementMode != 0 || IsVegetationDrawPath(info))
                    ? shader
                    : null;
            var treeShaderReference = applySharedPostSteps && info is not null && info.MovementMode == 2
                ? SharedTree()
                : null;
            var windShaderReference = applySharedPostSteps && info is not null && info.SwaysInWind && info.MovementMode == 1
                ? SharedWind()
                : null;
            // Loads the lite variants into the cache before the upload callback runs
            // ApplyShaderVariant.
            if (Engine_ShaderVariant.Lite)
            {
                WarmLiteShaders();
            }

            // The upload budget is 4096 bytes plus all pending texture and ORM bytes. For example,
            // a 1 MiB pending albedo and a 256 KiB ORM give 4096 + 1048576 + 262144 = 1314816.
            var estimatedUploadBytes = 4096L
                + (albedoPrep?.EstimatedBytes ?? 0L)
                + (normalPrep?.EstimatedBytes ?? 0L)
                + (emissivePrep?.EstimatedBytes ?? 0L)
                + (specularPrep?.EstimatedBytes ?? 0L)
                + (ormPrep?.EstimatedBytes ?? 0L);
            // Declared outside the callback so the RequestEnhanced calls after it can see which
            // slots ended up bound.
            Texture2D? albedo = null;
            Texture2D? normal = null;
            Texture2D? emissive = null;
            Texture2D? specular = null;
            var built = Engine_ServerSyncs.RunGpuUpload<ShaderMaterial>(estimatedUploadBytes, () =>
            {
                // An overridden texture wins; otherwise the prepared texture is committed here, or
                // stays null for an empty slot.
                albedo = albedoOverride ?? albedoPrep?.CommitOnMainThread();
                normal = normalOverride ?? normalPrep?.CommitOnMainThread();
                emissive = emissiveOverride ?? emissivePrep?.CommitOnMainThread();
                specular = specularOverride ?? specularPrep?.CommitOnMainThread();
                ImageTexture? ormTexture = null;
                var hasHeight = false;
                var isPbr = false;
                if (needsOverriddenOrm)
                {
                    ormTexture = Engine_TexLibrary.BuildOrmFromTextures(
                        specular, normal,
                        material.SpecularPowerMin, material.SpecularPowerMax,
                        out hasHeight);
                }
                else if (ormPrep is not null)
                {
                    ormTexture = ormPrep.CommitOnMainThread();
                    hasHeight = ormPrep.HasHeight;
                    isPbr = ormPrep.IsAuthored;
                }

                // A null chosen shader falls back to the retail shader, and the priority of −16
                // goes to cutout, translucent and two-sided materials.
                ShaderMaterial r = new() { Shader = chosen ?? shader };
                if (cutout || translucent || twoSidedShaderReference is not null)
                    r.RenderPriority = CutoutRenderPriority;
                r.SetMeta(TextureNamesMeta,
                    new[] { material.Diffuse, material.Normal, material.Specular, material.SelfIllumination });

                var orm = ormTexture;
                var powerMin = rangedExponent ? material.SpecularPowerMin : FixedSpecularPower;
                var powerMax = rangedExponent ? material.SpecularPowerMax : FixedSpecularPower;
                r.SetMeta(OrmParamsMeta, new Vector3(orm is not null ? 1f : 0f, powerMin, powerMax));

                if (albedo is not null)
                {
                    r.SetShaderParameter("albedo_tex", albedo);
                    // Alpha scissor is enabled only when an albedo is bound, so a cutout or
                    // translucent material without a diffuse draws opaque.
                    if (cutout || translucent)
                    {
                        r.SetShaderParameter("alpha_scissor_on", true);
                    }

                    if (translucent)
                    {
                        r.SetShaderParameter("alpha_scissor_threshold",
                            onePass ? CutoutAlpha : OpaquePassAlpha);
                    }
                    else if (cutout)
                    {
                        // Vegetation always uses 0.25. Otherwise, flags 32 give (32 & 160) == 32
                        // and so CutoutAlpha, while flags 160 give 160 and so OpaquePassAlpha.
                        r.SetShaderParameter(
                            "alpha_scissor_threshold",
                            vegetation ? VegetationCutoutAlpha
                            : (diffuseFlags & 160) == 32
                                ? CutoutAlpha
                                : OpaquePassAlpha);
                    }
                }

                if (normal is not null)
                {
                    r.SetShaderParameter("normal_tex", normal);
                    r.SetShaderParameter("has_normal", true);
                    Interlocked.Increment(ref _withNormal);
                }

                if (emissive is not null)
                {
                    r.SetShaderParameter("emission_tex", emissive);
                    r.SetShaderParameter("has_emission", true);
                    Interlocked.Increment(ref _withEmission);
                }

                if (specular is not null)
                {
                    r.SetShaderParameter("specular_tex", specular);
                    r.SetShaderParameter("has_specular", true);
                    Interlocked.Increment(ref _withSpecular);
                }

                if (envmap is not null)
                {
                    r.SetShaderParameter("envmap_tex", envmap);
                    r.SetShaderParameter("has_envmap", true);
                    Interlocked.Increment(ref _withEnvmap);
                }
                // CaptureLiteFacts replaces the mask, so the alpha-cut and blended bits must be
                // set after it. Both need a bound albedo, matching the scissor setup above.
                CaptureLiteFacts(r, specular, envmap, normal, emissive);
                SetFacts(r, FactAlphaCut, albedo is not null && (cutout || translucent));
                SetFacts(r, FactBlended, albedo is not null && translucent);

                if (orm is not null)
                {
                    r.SetShaderParameter("orm_tex", orm);
                    r.SetShaderParameter("has_orm", true);
                    r.SetShaderParameter("is_pbr", isPbr);
                    // An authored ORM sets both the PBR and ORM bits; a derived ORM sets only the
                    // ORM bit. Without an ORM, is_pbr is forced false.
                    SetFacts(r, isPbr ? FactPbr | FactOrm : FactOrm, true);
                    r.SetShaderParameter("has_height", hasHeight);
                    Interlocked.Increment(ref _withOrm);
                }
                else
                {
                    r.SetShaderParameter("is_pbr", false);
                }

                r.SetShaderParameter("spec_power_min", powerMin);
                r.SetShaderParameter("spec_power_max", powerMax);
                r.SetShaderParameter("self_illum_scale", material.SelfIlluminationScale);

                // Translucent materials draw a second, blended pass over the
                // opaque one.
                if (translucent && blended is not null)
                {
                    // The copy is taken after every parameter above has been set, so the blended
                    // pass inherits them. It then draws at priority 0 with scissor off, blending
                    // the translucent texels the opaque pass discards. Wind and vegetation
                    // parameters set later go on the first pass only.
                    ShaderMaterial pass = Engine_MaterialCopy.Shallow(r);
                    pass.Shader = blended;
                    pass.RenderPriority = 0;
                    pass.SetShaderParameter("alpha_scissor_on", false);
                    r.NextPass = pass;
                }

                // The order matters. ApplyWind sets the wind meta, and then the shader is replaced
                // by the tree, wind or retail reference, replacing whatever ApplyWind set.
                // ApplyShaderVariant reads the facts, and the normal bit is cleared last so
                // ApplySpecialisation folds it out.
                if (applySharedPostSteps && info is not null)
                {
                    ApplyWind(r, info, windShaderReference);
                    ApplyVegetation(r, info, authoredNormals);
                    if (twoSidedShaderReference is not null)
                    {
                        r.Shader = info.MovementMode == 2
                            ? treeShaderReference ?? twoSidedShaderReference
                            : r.HasMeta(WindMetaName)
                                ? windShaderReference ?? twoSidedShaderReference
                                : twoSidedShaderReference;
                    }

                    ApplyShaderVariant(r, info);
                    if (!tangentBasis)
                    {
                        r.SetShaderParameter("has_normal", false);
                        SetFacts(r, FactNormal, false);
                    }
                    ApplySpecialisation(r);
                }

                return r;
            });

            // Enhanced versions are requested for every slot that ended up with a texture,
            // including overridden ones.
            RequestEnhanced(material.Diffuse, TexSemantic.Albedo, albedo);
            RequestEnhanced(material.Normal, TexSemantic.Normal, normal);
            RequestEnhanced(material.SelfIllumination, TexSemantic.SelfIllumination, emissive);
            RequestEnhanced(material.Specular, TexSemantic.Specular, specular);
            return built;
        }
        finally
        {
            albedoPrep?.Dispose();
            normalPrep?.Dispose();
            emissivePrep?.Dispose();
            specularPrep?.Dispose();
            ormPrep?.Dispose();
        }
    }

    /// <summary>
    /// An empty name leaves every output empty, and an override returning null falls through to the
    /// library. Overridden textures report no alpha, so an overridden vegetation diffuse never cuts
    /// out.
    /// </summary>
    private static void PrepareSlot(
        string name,
        TexSemantic semantic,
        out Godot.Texture2D? overrideTex,
        out Engine_TexLibrary.PreparedTexture? prepared,
        out bool hasAlpha,
        out bool overridden)
    {
        overrideTex = null;
        prepared = null;
        hasAlpha = false;
        overridden = false;
        if (name.Length == 0)
        {
            return;
        }

        if (TextureOverride is not null)
        {
            var sent = TextureOverride(name, semantic);
            if (sent is not null)
            {
                overridden = true;
                overrideTex = sent;
                return;
            }
        }

        prepared = Engine_TexLibrary.PrepareGet(name, semantic, Engine_BnkMeshLoader.ReadBytes);
        hasAlpha = prepared.HasAlpha;
    }

    private static Godot.Texture2D? TryLoad(string name, TexSemantic semantic, out bool hasAlpha)
        => TryLoad(name, semantic, out hasAlpha, out _);

    /// <summary>
    /// Applies the same empty-name and override rules as PrepareSlot, but loads the texture at once
    /// through Engine_TexLibrary.Get instead of preparing it.
    /// </summary>
    private static Godot.Texture2D? TryLoad(string name, TexSemantic semantic, out bool hasAlpha, out bool overridden)
    {
        hasAlpha = false;
        overridden = false;
        if (name.Length == 0)
        {
            return null;
        }

        if (TextureOverride is not null)
        {
            var sent = TextureOverride(name, semantic);
            if (sent is not null)
            {
                overridden = true;
                return sent;
            }
        }

        return Engine_TexLibrary.Get(name, semantic, Engine_BnkMeshLoader.ReadBytes, out hasAlpha);
    }

    /// <summary>
    /// Asks the library to promote this slot to its enhanced replacement, only
    /// when the slot actually has a texture bound.
    /// </summary>
    private static void RequestEnhanced(string name, TexSemantic semantic, Godot.Texture2D? current)
    {
        // Blank names are skipped as well as empty slots, so only real file names reach the
        // library.
        if (current is null || string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        Engine_TexLibrary.RequestEnhanced(
            name,
            semantic,
            TexPriority.Scene,
            Engine_BnkMeshLoader.ReadBytes);
    }

    /// <summary>
    /// Each StringName is created when its holder class is initialised, which happens no later than
    /// the first read of Name.
    /// </summary>
    private static class LiteFactsMetaHolder
    {
        public static readonly StringName Name = "lite_variant_facts";
    }

    private static class WindMetaHolder
    {
        public static readonly StringName Name = "sways_in_wind";
    }
}
