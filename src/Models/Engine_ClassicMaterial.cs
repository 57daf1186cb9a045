/*
 * Builds Godot shader materials for decoded model materials from token lists and caches recomposed
 * variants of them. TryCreate derives a family and pixel/vertex token lists, resolves a shader
 * entry pair, composes it, binds textures and constants, and records family, tokens, render mode
 * and defines as metadata on the material. Every later variant (ambient, vertex bake, transfer
 * rows, light groups, two-sided, UV-space, per-instance) reads that metadata back, rewrites the
 * tokens or render mode, recomposes, and starts from a duplicate of the source. Variants are
 * cached either in static dictionaries keyed by instance id or in a dictionary stored as metadata
 * on the source material. Builds whose shaders have not settled return null and raise
 * AmbientPending or Deferred so callers retry later.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Models;

public static class Engine_ClassicMaterial
{

    /// <summary>
    /// Uniform names that RebindShared matches against each shader's uniform list to rebind the
    /// shared atmosphere and shadow textures.
    /// </summary>
    private static readonly Godot.StringName ExtinctionName = (Godot.StringName)"ps_g_Extinction";

    private static readonly Godot.StringName InScatteringName = (Godot.StringName)"ps_g_InScattering";

    private static readonly Godot.StringName ScreenShadowMapName = (Godot.StringName)"ps_g_ScreenShadowMap";

    private static readonly Godot.StringName Cascade0Name = (Godot.StringName)"ps_g_DirectionalLightShadowMapSampler0";

    private static readonly Godot.StringName Cascade1Name = (Godot.StringName)"ps_g_DirectionalLightShadowMapSampler1";

    /// <summary>
    /// Set to true on every material TryCreate or Register builds; TextureParameter uses it to pick
    /// the classic sampler names.
    /// </summary>
    public static readonly Godot.StringName ClassicMeta = (Godot.StringName)"xenos_classic";

    /// <summary>
    /// Space-joined pixel token list. Its presence is the test every variant builder uses to decide
    /// a material can be recomposed.
    /// </summary>
    private static readonly Godot.StringName PixelTokensMeta = (Godot.StringName)"xenos_pixel_tokens";

    private static readonly Godot.StringName VertexTokensMeta = (Godot.StringName)"xenos_vertex_tokens";

    private static readonly Godot.StringName RenderModeMeta = (Godot.StringName)"xenos_render_mode";

    private static readonly Godot.StringName FamilyMeta = (Godot.StringName)"xenos_family";

    /// <summary>
    /// Present only on materials from RegisterSinglePass; when set, lookups reuse this vertex entry
    /// verbatim instead of resolving the vertex tokens.
    /// </summary>
    private static readonly Godot.StringName VertexEntryMeta = (Godot.StringName)"xenos_vertex_entry";

    public static readonly Godot.StringName DefinesMeta = (Godot.StringName)"xenos_defines";

    /// <summary>
    /// Marks a material whose light-group duplicates are limited to pass 0: BuildLightGroup returns
    /// null for later passes and WarmGroupShaders warms one pass instead of three.
    /// </summary>
    private static readonly Godot.StringName SinglePassMeta = (Godot.StringName)"xenos_single_pass";

    /// <summary>
    /// Godot dictionary from a light-group shape string to its built duplicate, stored on the
    /// source material and removed from every DuplicateOwn copy.
    /// </summary>
    private static readonly Godot.StringName GroupVariantsMeta = (Godot.StringName)"xenos_group_variants";

    /// <summary>
    /// Caches the two-sided copy on the source so TwoSidedCopy composes it once per material.
    /// </summary>
    private static readonly Godot.StringName TwoSidedMeta = (Godot.StringName)"xenos_two_sided";

    /// <summary>
    /// Rebinds the shared atmosphere, screen-shadow, spot-shadow and cascade textures on a material
    /// and on every ShaderMaterial in its NextPass chain, binding only the names each shader
    /// actually declares.
    /// </summary>
    public static void RebindShared(Godot.ShaderMaterial material)
    {
        // The walk stops at the first pass that is not a ShaderMaterial, so a chain such as
        // shader, shader, standard material, shader rebinds only the first two.
        for (Godot.Material current = material; current is Godot.ShaderMaterial shader; current = shader.NextPass)
        {
            if (shader.Shader is not null)
            {
                foreach (Godot.Variant raw in shader.Shader.GetShaderUniformList())
                {
                    Godot.Collections.Dictionary uniform = (Godot.Collections.Dictionary)raw;
                    Godot.StringName name = uniform[(Godot.Variant)"name"].AsStringName();
                    if (name == ExtinctionName)
                    {
                        shader.SetShaderParameter(name, (Godot.Variant)Engine_ClassicAtmosphere.ExtinctionTexture!);
                    }
                    else if (name == InScatteringName)
                    {
                        shader.SetShaderParameter(name, (Godot.Variant)Engine_ClassicAtmosphere.InScatteringTexture!);
                    }
                    else if (name == ScreenShadowMapName)
                    {
                        shader.SetShaderParameter(name, (Godot.Variant)Engine_ClassicScreenShadow.Mask!);
                    }
                    else if (name == Engine_ClassicSpotShadows.SamplerName)
                    {
                        shader.SetShaderParameter(name, (Godot.Variant)Engine_ClassicSpotShadows.Maps!);
                    }
                    else
                    {
                        // Cascade maps are bound only while a shadow instance exists; Cascade0Name
                        // takes cascade 0 and Cascade1Name cascade 1.
                        Engine_ClassicShadows? shadows = Engine_ClassicShadows.Instance;
                        if (shadows is not null && (name == Cascade0Name || name == Cascade1Name))
                        {
                            shader.SetShaderParameter(name, (Godot.Variant)shadows.CascadeTexture(name == Cascade0Name ? 0 : 1)!);
                        }
                    }
                }
            }
        }
    }

    /// <summary>A cached 1x1 white, for slots the file leaves blank.</summary>
    private static Godot.ImageTexture? _white;

    /// <summary>
    /// Created lazily on first call and reused afterwards; callers share the same texture object.
    /// </summary>
    public static Godot.ImageTexture White()
    {
        if (_white is null)
        {
            Godot.Image image = Godot.Image.CreateEmpty(1, 1, false, Godot.Image.Format.Rgba8);
            image.Fill(Godot.Colors.White);
            _white = Godot.ImageTexture.CreateFromImage(image);
        }
        return _white;
    }

    /// <summary>
    /// The alpha-stipple table the repeated-geometry shaders read. Loaded
    /// once, from the standard global content, and shared by every repeated
    /// mesh.
    /// </summary>
    private static readonly object StippleGate = new();

    /// <summary>
    /// Stays null when the load fails, and _stippleTried keeps a failed load from being attempted
    /// again.
    /// </summary>
    private static Godot.Texture2D? _stipple;

    private static bool _stippleTried;

    private static Godot.Texture2D? Stipple()
    {
        // The gate makes load-once hold when several threads ask at the same time; every caller
        // after the first gets the cached result, null included.
        lock (StippleGate)
        {
            if (!_stippleTried)
            {
                _stipple = Peldelix.Textures.Engine_TexLibrary.Get("Globals/Engine/Textures/alphastipple.tex", Peldelix.Textures.TexSemantic.Unknown, Engine_BnkMeshLoader.ReadBytes, out _);
                _stippleTried = true;
            }
            return _stipple;
        }
    }

    // Preview textures for classic materials with no albedo, specular or
    // normal map of their own: a skin toned diffuse, black specular, and the
    // flat 0.5/0.5 normal.
    public static Godot.ImageTexture DefaultDiffuse() => _defaultDiffuse ??= Solid(43, 29, 22, 255);

    /// <summary>
    /// Alpha is 0 in the specular and normal defaults, while the diffuse default is opaque.
    /// </summary>
    public static Godot.ImageTexture DefaultSpecular() => _defaultSpecular ??= Solid(0, 0, 0, 0);

    public static Godot.ImageTexture DefaultNormal() => _defaultNormal ??= Solid(127, 127, 255, 0);

    private static Godot.ImageTexture? _defaultDiffuse, _defaultSpecular, _defaultNormal;

    /// <summary>
    /// Builds a 16x16 RGBA8 texture of one colour: 16 * 16 * 4 = 1024 bytes, written four at a time
    /// as r, g, b, a.
    /// </summary>
    private static Godot.ImageTexture Solid(byte r, byte g, byte b, byte a)
    {
        byte[] pixels = new byte[16 * 16 * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = r;
            pixels[i + 1] = g;
            pixels[i + 2] = b;
            pixels[i + 3] = a;
        }
        return Godot.ImageTexture.CreateFromImage(Godot.Image.CreateFromData(16, 16, false, Godot.Image.Format.Rgba8, pixels));
    }

    /// <summary>The render_mode a classic material was composed for, for the add pass to re-derive.</summary>
    public static string RenderModeOf(Godot.ShaderMaterial material) => material.HasMeta(RenderModeMeta) ? material.GetMeta(RenderModeMeta).AsString() : string.Empty;

    /// <summary>
    /// Public read of the private family metadata key, so other code can read the family a material
    /// was composed for.
    /// </summary>
    public static Godot.StringName FamilyMetaName => FamilyMeta;

    /// <summary>The token family's shader pair, from the library's set-up code.</summary>
    private static string FamilyFor(Peldelix.Models.MdlMaterial material, Peldelix.Models.MdlInfo? info, List<string> pixelTokens, List<string> vertexTokens)
    {
        // Tree canopy and trunk share TREEMATERIAL; grass adds GRASS1 to both token lists and
        // scatter adds nothing, though both use REPEATEDMATERIAL. Any other resolved family falls
        // to STANDARDMATERIAL.
        switch (Engine_ShaderFamily.Resolve(info))
        {
            case ShaderFamily.TreeCanopy:
            case ShaderFamily.TreeTrunk:
                // The trunk token is added when the material has no second shader parameter or
                // that parameter is empty; a non-empty second parameter leaves the tree on the
                // canopy tokens.
                if (material.ShaderParams.Length <= 1 || material.ShaderParams[1].Length == 0)
                {
                    pixelTokens.Add("TRUNK1");
                    vertexTokens.Add("TRUNK1");
                }
                return "TREEMATERIAL";
            case ShaderFamily.Grass:
                pixelTokens.Add("GRASS1");
                vertexTokens.Add("GRASS1");
                return "REPEATEDMATERIAL";
            case ShaderFamily.Scatter:
                return "REPEATEDMATERIAL";
            default:
                return "STANDARDMATERIAL";
        }
    }

    // Entry lookups resolve through whichever token set is active.
    private static string Find(string stage, string family, IReadOnlyCollection<string> tokens)
    {
        // When the Fable 3 token set is active and handles the family, its entry name is accepted
        // only if the shader library has it; otherwise the lookup goes through
        // Engine_ClassicShaders.FindEntry. An empty string means no entry was found.
        if (Engine_ClassicTokensFable3.Active && Engine_ClassicTokensFable3.Handles(family))
        {
            string entry = Engine_ClassicTokensFable3.Entry(stage, family, tokens);
            return entry.Length != 0 && Engine_ClassicShaders.HasEntry(entry) ? entry : string.Empty;
        }
        return Engine_ClassicShaders.FindEntry(stage, family, tokens);
    }

    /// <summary>
    /// Reads the family from the material's metadata (STANDARDMATERIAL when missing), so variants
    /// inherit the Fable 3 choice that was made when the source was built.
    /// </summary>
    private static bool Fable3Selected(Godot.ShaderMaterial material) => Engine_ClassicTokensFable3.Active && Engine_ClassicTokensFable3.Handles(material.GetMeta(FamilyMeta, (Godot.Variant)"STANDARDMATERIAL").AsString());

    /// <summary>The pixel and vertex palettes one material's lighting calls for under Fable 3.</summary>
    private static string Fable3Tokens(Peldelix.Models.MdlMaterial material, Peldelix.Models.MdlInfo? info, out List<string> pixelTokens, out List<string> vertexTokens)
    {
        // The Fable 3 family comes from its own FamilyFor, not from Engine_ShaderFamily, and
        // ambient is derived from the global lighting mode, 0 when there is no info.
        string family = Engine_ClassicTokensFable3.FamilyFor(material, info);
        int ambient = Engine_ClassicTokensFable3.AmbientFor(info?.GlobalLightingMode ?? 0, false);
        bool stated = Engine_ClassicTokensFable3.SpecularStated(material);
        switch (family)
        {
            default:
                pixelTokens = Engine_ClassicTokensFable3.StandardPixelTokens(ambient, 1, false, false, stated, false, false, material.FresnelClass, material.SelfIllumination.Length != 0, material.EnvironmentMap.Length != 0);
                vertexTokens = Engine_ClassicTokensFable3.StandardVertexTokens(ambient, false, stated);
                break;
            // SetupColourTrans_Repeated_FromParamSP.
            case "REPEATEDMATERIAL":
                // Repeated geometry counts as shaded only when info exists and its
                // GlobalLightingMode is 4.
                bool shaded = info is not null && info.GlobalLightingMode == 4;
                pixelTokens = Engine_ClassicTokensFable3.RepeatedPixelTokens(1, false, shaded, true);
                vertexTokens = Engine_ClassicTokensFable3.RepeatedVertexTokens(false, shaded, true, false);
                break;
            // SetupColourTrans_Tree: family 1, no slot-0 special, shaded,
            // canopy flag when the File says so.
            case "TREEMATERIAL":
                pixelTokens = Engine_ClassicTokensFable3.TreePixelTokens(ambient, 1, false, true, material.CanopyFlag);
                vertexTokens = Engine_ClassicTokensFable3.TreeVertexTokens(ambient, 1, true, material.CanopyFlag);
                break;
        }
        return family;
    }

    /// <summary>
    /// Whether the classic model path is the one building this engine's
    /// materials.
    /// </summary>
    public static bool Active => !Peldelix.Lighting.Engine_LightingFrame.ModernModel && Engine_ClassicShaders.Available;

    /// <summary>
    /// Tree-only shader defines. XR_POSITION_OUT fades the vertex by camera distance to a
    /// model-space centre, using the fade_out and fade_in vectors as distance, rate and exponent;
    /// at zero fade it writes clip position (2,2,2,1), which lies outside the clip volume.
    /// XR_BEFORE_OUTPUT then dithers partly faded pixels: each pixel of a 2x2 block takes a
    /// threshold ((k + 0.5) * 0.25, k 0 to 3, so 0.125 to 0.875) and is discarded when alpha times
    /// fade is at or below it. XR_TREE_PRT_ROW0 substitutes the instance ambient for cluster 0.
    /// </summary>
    private const string TreeDefines = "instance uniform vec4 xr_tree_ambient = vec4(0.0);\ninstance uniform vec4 xr_tree_stated_x = vec4(0.0);\ninstance uniform vec4 xr_tree_stated_y = vec4(0.0);\n#define XR_TREE_STATED_X xr_tree_stated_x\n#define XR_TREE_STATED_Y xr_tree_stated_y\n#define XR_TREE_PRT_ROW0(row, cluster) (((cluster) != 0 || xr_tree_ambient.w < 0.5) ? (row) : vec4(xr_tree_ambient.w > 1.5 ? COLOR.rgb * xr_tree_ambient.xyz : xr_tree_ambient.xyz, 0.0))\ninstance uniform vec4 xr_tree_fade_in = vec4(0.0);\ninstance uniform vec4 xr_tree_fade_out = vec4(0.0);\ninstance uniform vec3 xr_tree_centre = vec3(0.0);\nvarying float xr_tree_fade;\n#define XR_POSITION_OUT(p) (p); xr_tree_fade = 1.0; { float xr_d = distance(MAIN_CAM_INV_VIEW_MATRIX[3].xyz, (MODEL_MATRIX * vec4(xr_tree_centre, 1.0)).xyz); if (xr_tree_fade_out.y > 0.0) { xr_tree_fade *= pow(clamp((xr_tree_fade_out.x - xr_d) * xr_tree_fade_out.y, 0.0, 1.0), xr_tree_fade_out.z); } if (xr_tree_fade_in.y > 0.0) { xr_tree_fade *= pow(clamp((xr_d - xr_tree_fade_in.x) * xr_tree_fade_in.y, 0.0, 1.0), xr_tree_fade_in.z); } } if (xr_tree_fade <= 0.0) { POSITION = vec4(2.0, 2.0, 2.0, 1.0); }\n#define XR_BEFORE_OUTPUT(c) if (xr_tree_fade < 1.0) { int xr_q = (int(FRAGCOORD.x) & 1) + 2 * (int(FRAGCOORD.y) & 1); float xr_t = (float((135 >> (2 * xr_q)) & 3) + 0.5) * 0.25; if ((c).a * xr_tree_fade <= xr_t) { discard; } (c).a = 1.0; }";

    /// <summary>
    /// Limits the missing-pair message to the first failure of the process; later failures only
    /// bump the fallback count.
    /// </summary>
    private static bool _reportedMissing;

    /// <summary>Build one classic-shader material from a decoded file material, or null to fall back to the generic one.</summary>
    public static Godot.Material? TryCreate(Peldelix.Models.MdlMaterial material, Peldelix.Models.MdlInfo? info, bool albedoHasAlpha, Godot.Texture2D? albedo, Godot.Texture2D? normal, Godot.Texture2D? emissive, Godot.Texture2D? specular, Godot.Cubemap? envmap)
    {
        // Under Fable 3, a material that names no diffuse gets plain white in place of albedo, and
        // a missing specular also becomes white. A named but unloaded diffuse stays null here and
        // takes the skin-toned default below.
        bool fable3 = Engine_ClassicTokensFable3.Active;
        if (fable3)
        {
            albedo ??= material.Diffuse.Length == 0 ? White() : null;
            specular ??= White();
        }
        // After these three lines albedo, specular and normal are never null; emissive and envmap
        // may still be.
        albedo ??= DefaultDiffuse();
        specular ??= DefaultSpecular();
        normal ??= DefaultNormal();
        List<string> pixelTokens, vertexTokens;
        string family;
        bool repeated = false;
        if (fable3)
        {
            family = Fable3Tokens(material, info, out pixelTokens, out vertexTokens);
        }
        else
        {
            bool diffuseSampler = true;
            bool normalSampler = true;
            // SDIF1 is requested only when the first shader parameter exists and is non-empty.
            bool specularSampler = material.ShaderParams.Length != 0 && material.ShaderParams[0].Length != 0;
            // Lightmap ambient (AMB3) applies only to unskinned meshes that carry lightmap UVs.
            bool lightmapUv = info is not null && info.LightmapUvs.Length != 0 && info.SkinnedCount == 0;

            // Every non-Fable 3 material starts with one light (BLT1), GLT1 and no mist (MIST0);
            // light-group variants rewrite BLT and MIST later through RetokenBlt.
            pixelTokens = ["BLT1", "GLT1", "MIST0"];
            vertexTokens = ["BLT1", "GLT1", "MIST0"];
            if (diffuseSampler)
            {
                pixelTokens.Add("NRM1");
                vertexTokens.Add("NRM1");
            }
            if (normalSampler && diffuseSampler)
            {
                // The specular slot's two codes, probing the raw header word.
                int specularFormat = material.Specular.Length == 0 ? 0 : Peldelix.Textures.Engine_TexLibrary.HeaderFlags(material.Specular, Engine_BnkMeshLoader.ReadTextureHeader);
                // Bit 0x80 of the specular texture's header flags selects SP2 over SP1; with no
                // specular name the flags are 0 and SP1 is used.
                pixelTokens.Add((specularFormat & 0x80) != 0 ? "SP2" : "SP1");
            }
            if (specularSampler)
            {
                pixelTokens.Add("SDIF1");
            }

            family = FamilyFor(material, info, pixelTokens, vertexTokens);
            // Only repeated geometry whose MovementMode is 1 gets the WIND1 vertex token and is
            // registered with Engine_ClassicWind further down.
            repeated = family == "REPEATEDMATERIAL" && info is not null && info.MovementMode == 1;
            if (family == "REPEATEDMATERIAL")
            {
                // Repeated materials drop every specular token, whichever of SP1/SP2 was added.
                pixelTokens.Remove("SP1");
                pixelTokens.Remove("SP2");
                pixelTokens.Remove("SDIF1");
                if (repeated)
                {
                    vertexTokens.Add("WIND1");
                }
            }
            if (family == "TREEMATERIAL")
            {
                pixelTokens.Remove("SDIF1");
                // Trees keep at most SP1: an SP2 from the header probe is replaced by SP1 at the
                // end of the list. Trees always take AMB2, which excludes the AMB3 lightmap branch
                // below.
                if (pixelTokens.Remove("SP2"))
                {
                    pixelTokens.Add("SP1");
                }
                vertexTokens.Add("AMB2");
                pixelTokens.Add("AMB2");
            }
            else if (lightmapUv && family != "REPEATEDMATERIAL")
            {
                vertexTokens.Add("AMB3");
                pixelTokens.Add("AMB3");
            }
        }

        // Only STANDARDMATERIAL reads the diffuse header. Bit 0x80 asks for the translucent
        // continuation pass, and bit 0x20 below asks for an alpha-test threshold.
        bool diffuseForm = family == "STANDARDMATERIAL";
        int diffuseFormat = material.Diffuse.Length != 0 ? Peldelix.Textures.Engine_TexLibrary.HeaderFlags(material.Diffuse, Engine_BnkMeshLoader.ReadTextureHeader) : 0;
        bool diffuseAlphaTested = diffuseForm && (diffuseFormat & 0x80) != 0;
        if (diffuseForm && !fable3)
        {
            // SCR1 is added for standard materials outside Fable 3; BuildTranslucentPass removes
            // it again, so the translucent pass does not carry it.
            pixelTokens.Add("SCR1");
        }

        string pixelEntry = Find("PSHADER", family, pixelTokens);
        string vertexEntry = Find("VSHADER", family, vertexTokens);
        // Either stage missing makes the whole material fall back: null is returned and the
        // fallback count rises, and the caller is expected to use the generic material instead.
        if (pixelEntry.Length == 0 || vertexEntry.Length == 0)
        {
            // Reported once, because a map that does get here is one the
            // token derivation needs.
            if (!_reportedMissing)
            {
                _reportedMissing = true;
                Godot.GD.Print($"[classic] no standard-material pair for {string.Join(' ', pixelTokens)} / {string.Join(' ', vertexTokens)}; the modern material stands in");
            }
            System.Threading.Interlocked.Increment(ref _fellBack);
            return null;
        }

        // Standard materials, and any material whose albedo has no alpha, cull back faces; other
        // families with an alpha albedo draw both sides.
        string renderMode = diffuseForm || !albedoHasAlpha
            ? "unshaded, depth_draw_opaque, cull_back"
            : "unshaded, depth_draw_opaque, cull_disabled";
        // Only trees carry defines, and those are stored in DefinesMeta below so every later
        // recomposition keeps them.
        string defines = family == "TREEMATERIAL" ? Engine_ClassicMaterial.TreeDefines : string.Empty;
        Godot.Shader? shader = Engine_ClassicShaders.Compose(vertexEntry, pixelEntry, renderMode, 0, defines);
        if (shader is null)
        {
            System.Threading.Interlocked.Increment(ref _fellBack);
            return null;
        }

        Godot.ShaderMaterial result = new() { Shader = shader };
        if (defines.Length != 0)
        {
            result.SetMeta(DefinesMeta, defines);
        }
        // These metadata entries are the full recipe the variant builders read back; a material
        // built without them cannot be recomposed.
        result.SetMeta(ClassicMeta, true);
        result.SetMeta(PixelTokensMeta, string.Join(' ', pixelTokens));
        result.SetMeta(VertexTokensMeta, string.Join(' ', vertexTokens));
        result.SetMeta(RenderModeMeta, renderMode);
        result.SetMeta(FamilyMeta, family);
        if (family == "TREEMATERIAL")
        {
            // Trunk trees get -1, every other tree 0.035, read by the tree shader's own uniform.
            result.SetShaderParameter("xr_tree_c16w", pixelTokens.Contains("TRUNK1") ? -1f : 0.035f);
            result.SetShaderParameter("vs_s16", (Godot.Variant)Engine_ClassicAtmosphere.ExtinctionTexture!);
            result.SetShaderParameter("vs_s17", (Godot.Variant)Engine_ClassicAtmosphere.InScatteringTexture!);
        }
        result.SetMeta("mdl_texture_names", new[] { material.Diffuse, material.Normal, material.Specular, material.SelfIllumination });

        if (albedo is not null) result.SetShaderParameter("ps_g_DiffuseTextureSampler", (Godot.Variant)albedo);
        if (normal is not null) result.SetShaderParameter("ps_g_NormalTextureSampler", (Godot.Variant)normal);
        if (specular is not null) result.SetShaderParameter("ps_g_SpecularTextureSampler", (Godot.Variant)specular);
        if (emissive is not null) result.SetShaderParameter("ps_g_SelfIllumTextureSampler", (Godot.Variant)emissive);
        if (envmap is not null) result.SetShaderParameter("ps_g_EnvmapSampler_cube", (Godot.Variant)envmap);
        result.SetShaderParameter("ps_g_ScreenShadowMap", (Godot.Variant)Engine_ClassicScreenShadow.Mask!);
        result.SetShaderParameter("ps_g_Extinction", (Godot.Variant)Engine_ClassicAtmosphere.ExtinctionTexture!);
        result.SetShaderParameter("ps_g_InScattering", (Godot.Variant)Engine_ClassicAtmosphere.InScatteringTexture!);

        Engine_ClassicShadows? shadows = Engine_ClassicShadows.Instance;
        if (shadows is not null)
        {
            result.SetShaderParameter("ps_g_DirectionalLightShadowMapSampler0", (Godot.Variant)shadows.CascadeTexture(0)!);
            result.SetShaderParameter("ps_g_DirectionalLightShadowMapSampler1", (Godot.Variant)shadows.CascadeTexture(1)!);
        }
        result.SetShaderParameter(Engine_ClassicSpotShadows.SamplerName, (Godot.Variant)Engine_ClassicSpotShadows.Maps!);

        // SpecPwrMin, SpecPwrMax, EmissiveScale and the block's floats, a
        // vertex *and* a pixel block.
        float[] floats = material.BlockFloats.Length >= 5 ? material.BlockFloats : new float[5];
        Godot.Collections.Array pixelConstants =
        [
            new Godot.Vector4(material.SpecularPowerMin, material.SpecularPowerMax, material.SelfIlluminationScale, floats[0]),
            new Godot.Vector4(floats[1], floats[3], floats[4], 30f),
            new Godot.Vector4(1, 1, 1, 1),
            new Godot.Vector4(0, 0, 0, 1),
        ];
        result.SetShaderParameter("ps_g_StandardMaterialPSConstants", pixelConstants);
        // Keeps the Godot array referenced until after SetShaderParameter has taken its value.
        System.GC.KeepAlive(pixelConstants);
        result.SetShaderParameter("vs_g_StandardMaterialVSConstants", new Godot.Vector4(material.SpecularPowerMin, material.SpecularPowerMax, material.SelfIlluminationScale, floats[0]));
        result.SetShaderParameter("vs_g_DoubleSidedLightingSign", new Godot.Vector4(1, 1, 1, 1));
        Godot.Vector4 uvMatrix = new(1, 1, 0, 0);
        result.SetShaderParameter("ps_g_DiffuseTextureUVMatrix", uvMatrix);
        result.SetShaderParameter("ps_g_SpecularTextureUVMatrix", uvMatrix);
        result.SetShaderParameter("ps_g_NormalTextureUVMatrix", uvMatrix);
        // Bit 22 is raised when an environment map is bound and bit 21 when a self-illumination
        // texture is, on top of the fixed base mask.
        uint flags = 0x00920000;
        if (envmap is not null) flags |= 1u << 22;
        if (emissive is not null) flags |= 1u << 21;
        result.SetShaderParameter("xr_booleans", flags);

        if (fable3)
        {
            // Replaces xr_booleans with the Fable 3 token booleans, keeping only those bits of the
            // flags above that PixelBoolean(6) owns.
            ApplyFable3Axes(result, pixelTokens);
        }

        // The alpha-tested rung: the diffuse header's test bit sets the
        // threshold; other families with an alpha albedo test at half.
        if (diffuseForm)
        {
            // Bit 0x20 alone gives a threshold of (128 + 0.5) / 255, about 0.504; 0x20 together
            // with 0x80 gives (254 + 0.5) / 255, about 0.998. Without bit 0x20 a standard material
            // has no alpha test even if its albedo has alpha.
            if ((diffuseFormat & 0x20) != 0)
            {
                float threshold = (((diffuseFormat & 0xA0) == 0x20 ? 0x80 : 0xFE) + 0.5f) / 255.0f;
                result.SetShaderParameter("xr_spec_constants", 2u);
                result.SetShaderParameter("xr_alpha_threshold", threshold);
            }
        }
        else if (albedoHasAlpha)
        {
            // Non-standard families with an alpha albedo always test at 0.5 under the same rung
            // value 2.
            result.SetShaderParameter("xr_spec_constants", 2u);
            result.SetShaderParameter("xr_alpha_threshold", 0.5f);
        }

        if (family == "REPEATEDMATERIAL")
        {
            // The stipple sampler is bound only when the global stipple texture loaded; otherwise
            // the parameter is left unset.
            if (Stipple() is { } stipple)
            {
                result.SetShaderParameter("ps_g_AlphaStippleSampler", (Godot.Variant)stipple);
            }
            if (repeated)
            {
                Engine_ClassicWind.Register(result, info!.WindAmplitude, info.WindSpeed);
            }

            // The normal-map gradient band: enable, factor and offset over
            // the File's bounding box heights.
            Godot.Vector4 bandParam = Godot.Vector4.Zero;
            if (info is not null && (info.NormalGradientTop > 0f || info.NormalGradientBottom > 0f))
            {
                // Maps model height linearly onto the band. Heights come from box entries 2 and 5,
                // and equal heights are skipped to avoid dividing by zero. For example, low 0,
                // high 10, bottom 0.2, top 1.0 gives scale 0.08 and offset 0.2, so height 0 maps
                // to 0.2 and height 10 to 1.0.
                if (info.FileBoundingBox.Length >= 6 && info.FileBoundingBox[5] != info.FileBoundingBox[2])
                {
                    float low = info.FileBoundingBox[2];
                    float high = info.FileBoundingBox[5];
                    float scale = (info.NormalGradientTop - info.NormalGradientBottom) / (high - low);
                    bandParam = new Godot.Vector4(1f, scale, info.NormalGradientBottom - low * scale, 0f);
                }
            }
            // Repeated materials always receive the band parameter; it stays all-zero (disabled)
            // when there is no info, no gradient, or a flat box.
            result.SetShaderParameter("vs_g_NormalMapGradient_Enable_Factor_Offset", bandParam);
        }

        if (diffuseAlphaTested)
        {
            // The translucent pass reuses the opaque pass's vertex entry. Its pass is stored both
            // as NextPass and under TranslucentPassMeta, which variant builders use to rebuild or
            // copy it.
            Godot.ShaderMaterial? passShader = BuildTranslucentPass(result, pixelTokens, vertexEntry);
            if (passShader is not null)
            {
                result.NextPass = passShader;
                result.SetMeta(TranslucentPassMeta, passShader);
            }
        }
        System.Threading.Interlocked.Increment(ref _built);
        return result;
    }

    /// <summary>
    /// Caps the after-load diagnostic lines at 24.
    /// </summary>
    private static int _lateAmbientsLogged;

    private const string PrtRowDefine = "#define XR_PRT_ROW_FETCH";

    private const string VertexBakeDefine = "#define XR_VERTEX_BAKE_FETCH";

    /// <summary>
    /// Running Stopwatch tick totals for the find, compose, duplicate and bind steps of
    /// BuildWithAmbient, never reset in this class.
    /// </summary>
    public static long AmbientFindTicks;

    public static long AmbientComposeTicks;

    public static long AmbientDuplicateTicks;

    public static long AmbientBindTicks;

    /// <summary>
    /// Set by BuildWithAmbient when a composed shader has not settled. The With* callers save and
    /// clear it around their build and leave it true only when that build deferred.
    /// </summary>
    public static bool AmbientPending;

    /// <summary>
    /// Caches keyed by source material instance id plus ambient and lightmap id, or plus surface
    /// number; entries whose material has been freed are rebuilt.
    /// </summary>
    private static readonly Dictionary<(ulong, int, ulong), Godot.ShaderMaterial> AmbientVariants = new();

    private static readonly Dictionary<(ulong, int), Godot.ShaderMaterial> BakeVariants = new();

    private static readonly Dictionary<(ulong, int), Godot.ShaderMaterial> PrtVariants = new();

    private static readonly Godot.StringName PrtSurfaceUniform = (Godot.StringName)"xr_prt_surface";

    /// <summary>
    /// Returns the source recomposed with AMB&lt;ambient&gt; and, when given, the lightmap bound,
    /// cached per source, ambient and lightmap. Null means not a library material, a failed
    /// composition or a deferred one; AmbientPending tells the last case apart.
    /// </summary>
    public static Godot.ShaderMaterial? WithAmbient(Godot.ShaderMaterial classic, int ambient, Godot.Texture2D? lightmap, bool wait = false)
    {
        // TryCreate always records its tokens, so their absence means this
        // was never one of the library's materials to begin with.
        if (!classic.HasMeta(PixelTokensMeta))
        {
            return null;
        }
        (ulong Id, int Ambient, ulong Lightmap) key = (classic.GetInstanceId(), ambient, lightmap?.GetInstanceId() ?? 0);
        lock (AmbientVariants)
        {
            if (AmbientVariants.TryGetValue(key, out Godot.ShaderMaterial? existing)
                && Godot.GodotObject.IsInstanceValid(existing))
            {
                return existing;
            }
        }
        // A composition whose stages have not linked yet is not cached:
        // answer null and note the deferral, so the caller keeps its current
        // drawing and tries again later.
        bool pendingBefore = AmbientPending;
        AmbientPending = false;
        Godot.ShaderMaterial? variant = BuildWithAmbient(classic, ambient, lightmap, wait);
        // Returning here leaves AmbientPending true for the caller; on success the caller's
        // earlier value is restored instead.
        if (AmbientPending)
        {
            return null;
        }
        AmbientPending = pendingBefore;
        // Only builds that reach here on the main thread after the load has been released are
        // logged, up to 24 of them.
        if (variant is not null && !Engine_ClassicLoad.Holding && Engine_ClassicLoad.Released
            && Godot.OS.GetThreadCallerId() == Godot.OS.GetMainThreadId())
        {
            if (_lateAmbientsLogged++ < 24)
            {
                Godot.GD.Print($"[classic] ambient variant built after the load: {classic.GetMeta(FamilyMeta, (Godot.Variant)"?").AsString()} AMB{ambient}");
            }
        }
        if (variant is not null)
        {
            lock (AmbientVariants)
            {
                AmbientVariants[key] = variant;
            }
        }
        return variant;
    }

    /// <summary>
    /// A baked-vertex-lighting variant: BuildWithAmbient's composition with the
    /// surface ordinal, so the shader's own translucent passes are carried
    /// over exactly as for the ambient variants.
    /// </summary>
    public static Godot.ShaderMaterial? WithVertexBake(Godot.ShaderMaterial classic, int surfaceStart)
    {
        if (!classic.HasMeta(PixelTokensMeta))
        {
            return null;
        }
        var key = (classic.GetInstanceId(), surfaceStart);
        lock (BakeVariants)
        {
            if (BakeVariants.TryGetValue(key, out Godot.ShaderMaterial? cached)
                && Godot.GodotObject.IsInstanceValid(cached))
            {
                return cached;
            }
        }
        bool pendingBefore = AmbientPending;
        AmbientPending = false;
        Godot.ShaderMaterial? variant = BuildWithAmbient(classic, 1, null, false, surfaceStart);
        if (AmbientPending)
        {
            return null;
        }
        AmbientPending = pendingBefore;
        if (variant is not null)
        {
            lock (BakeVariants)
            {
                BakeVariants[key] = variant;
            }
        }
        return variant;
    }

    /// <summary>A variant that fetches its precomputed transfer rows for one surface row.</summary>
    public static Godot.ShaderMaterial? WithPrtRows(Godot.ShaderMaterial classic, int surfaceRow = 0)
    {
        if (!classic.HasMeta(PixelTokensMeta))
        {
            return null;
        }
        var key = (classic.GetInstanceId(), surfaceRow);
        lock (PrtVariants)
        {
            if (PrtVariants.TryGetValue(key, out Godot.ShaderMaterial? cached)
                && Godot.GodotObject.IsInstanceValid(cached))
            {
                return cached;
            }
        }
        bool pendingBefore = AmbientPending;
        AmbientPending = false;
        Godot.ShaderMaterial? variant = BuildWithAmbient(classic, 2, null, false, -1, PrtRowDefine);
        if (AmbientPending)
        {
            return null;
        }
        AmbientPending = pendingBefore;
        if (variant is not null)
        {
            variant.SetShaderParameter(PrtSurfaceUniform, surfaceRow);
            lock (PrtVariants)
            {
                PrtVariants[key] = variant;
            }
        }
        return variant;
    }

    /// <summary>The material recomposed over another ambient token, with its translucent continuation rebuilt the same way.</summary>
    private static Godot.ShaderMaterial? BuildWithAmbient(Godot.ShaderMaterial classic, int ambient, Godot.Texture2D? lightmap, bool wait = false, int bakeSurface = -1, string extraDefine = "")
    {
        string family = classic.GetMeta(FamilyMeta, (Godot.Variant)"STANDARDMATERIAL").AsString();
        if (family == "REPEATEDMATERIAL")
        {
            return null;
        }
        // Retoken drops every AMB token and appends the requested one, so with ambient 0 the
        // variant has no AMB token at all.
        string pixel = Retoken(classic.GetMeta(PixelTokensMeta).AsString(), ambient, out List<string> pixelTokens);
        string vertex = Retoken(classic.GetMeta(VertexTokensMeta).AsString(), ambient, out List<string> vertexTokens);
        long began = System.Diagnostics.Stopwatch.GetTimestamp();
        string pixelEntry = Find("PSHADER", family, pixelTokens);
        string vertexEntry = Find("VSHADER", family, vertexTokens);
        if (pixelEntry.Length == 0 || vertexEntry.Length == 0)
        {
            return null;
        }
        long found = System.Diagnostics.Stopwatch.GetTimestamp();
        string defines = classic.GetMeta(DefinesMeta, (Godot.Variant)string.Empty).AsString();
        // A bake build always uses the vertex-bake define, replacing any extraDefine passed in.
        if (bakeSurface >= 0)
        {
            extraDefine = VertexBakeDefine;
        }
        if (extraDefine.Length != 0)
        {
            defines = defines.Length == 0 ? extraDefine : defines + "\n" + extraDefine;
        }
        Godot.Shader? shader = Engine_ClassicShaders.Compose(vertexEntry, pixelEntry, classic.GetMeta(RenderModeMeta).AsString(), 0, defines);
        if (shader is null)
        {
            return null;
        }
        // With wait the shader is settled through Settle; without it an unsettled shader is
        // reported through AmbientPending and nothing is duplicated or cached.
        if (wait)
        {
            Engine_ClassicShaders.Settle(shader);
        }
        else if (!Engine_ClassicShaders.Settled(shader))
        {
            AmbientPending = true;
            return null;
        }
        long composed = System.Diagnostics.Stopwatch.GetTimestamp();
        Godot.ShaderMaterial variant = DuplicateOwn(classic);
        long duplicated = System.Diagnostics.Stopwatch.GetTimestamp();
        variant.Shader = shader;
        long bound = System.Diagnostics.Stopwatch.GetTimestamp();
        AmbientFindTicks += found - began;
        AmbientComposeTicks += composed - found;
        AmbientDuplicateTicks += duplicated - composed;
        AmbientBindTicks += bound - duplicated;
        variant.SetMeta(PixelTokensMeta, pixel);
        variant.SetMeta(VertexTokensMeta, vertex);
        // The Fable 3 check reads the source's family metadata, which the duplicate shares.
        if (Fable3Selected(classic))
        {
            ApplyFable3Axes(variant, pixelTokens);
        }
        // DefinesMeta is rewritten only when a define was appended; otherwise the duplicate keeps
        // the source's defines.
        if (extraDefine.Length != 0)
        {
            variant.SetMeta(DefinesMeta, defines);
        }
        if (bakeSurface >= 0)
        {
            variant.SetShaderParameter(Engine_ClassicVertexBakes.SurfaceUniform, bakeSurface);
        }
        if (lightmap is not null)
        {
            variant.SetShaderParameter("ps_g_TextureLightmapSampler", (Godot.Variant)lightmap);
        }
        // Clears the continuation taken over from the source so the variant never draws the
        // source's pass; it only gets one rebuilt below for the same ambient, lightmap and bake
        // surface.
        variant.NextPass = null;
        variant.RemoveMeta(TranslucentPassMeta);
        if (classic.HasMeta(TranslucentPassMeta) && classic.GetMeta(TranslucentPassMeta).Obj is Godot.ShaderMaterial pass)
        {
            // For bake builds an empty extraDefine is passed because the recursive call re-adds
            // the bake define from bakeSurface itself.
            Godot.ShaderMaterial? passVariant = BuildWithAmbient(pass, ambient, lightmap, wait, bakeSurface, bakeSurface >= 0 ? string.Empty : extraDefine);
            if (passVariant is not null)
            {
                variant.NextPass = passVariant;
                variant.SetMeta(TranslucentPassMeta, passVariant);
            }
        }
        return variant;
    }

    private static int _lateGroupsLogged;

    /// <summary>
    /// VariantBuildTicks sums time spent on builds that composed something new, and
    /// VariantLookupTicks time on cache hits or early exits. The build budget below is checked
    /// against VariantBuildTicks.
    /// </summary>
    public static long VariantBuildTicks;

    public static long VariantLookupTicks;

    public static long VariantComposeTicks;

    /// <summary>
    /// Raised when a light-group build is skipped for budget or because its shader has not settled;
    /// it is never cleared in this class.
    /// </summary>
    public static bool Deferred;

    public static int VariantsBuilt;

    /// <summary>
    /// Stopwatch.Frequency / 500 ticks is 2 ms of accumulated build time.
    /// </summary>
    private static readonly long VariantBudgetTicks = System.Diagnostics.Stopwatch.Frequency / 500;

    public static Godot.ShaderMaterial? ForLightGroup(Godot.ShaderMaterial source, int lightCount, bool singleLocal, int pass) => Engine_ClassicMaterial.ForLightGroup(source, lightCount, singleLocal, pass, null, 0);

    /// <summary>
    /// Times every call and credits it to build or lookup totals depending on whether
    /// BuildLightGroup started a fresh composition; a started build counts even if it then fails.
    /// </summary>
    public static Godot.ShaderMaterial? ForLightGroup(Godot.ShaderMaterial source, int lightCount, bool singleLocal, int pass, Engine_ClassicMist.Volume? mist, int tail = 0)
    {
        long began = System.Diagnostics.Stopwatch.GetTimestamp();
        bool fresh = false;
        try
        {
            return BuildLightGroup(source, lightCount, singleLocal, pass, mist, tail, out fresh);
        }
        finally
        {
            long spent = System.Diagnostics.Stopwatch.GetTimestamp() - began;
            if (fresh)
            {
                VariantBuildTicks += spent;
                VariantsBuilt++;
                if (!Engine_ClassicLoad.Holding && Engine_ClassicLoad.Released && _lateGroupsLogged++ < 24)
                {
                    Godot.GD.Print($"[classic] light group built after the load: {source.GetMeta(FamilyMeta, (Godot.Variant)"?").AsString()} " +
                        $"count {lightCount} single {singleLocal} pass {pass} mist {mist is not null} tail {tail} ({spent * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.0} ms)");
                }
            }
            else
            {
                VariantLookupTicks += spent;
            }
        }
    }

    /// <summary>True once every stage shader of the mesh's classic materials has linked.</summary>
    public static bool MeshSettled(Godot.Mesh? mesh)
    {
        // Reports settled when the classic path is off or there is no mesh. Only each surface's
        // own material is tested, and surfaces without a ShaderMaterial count as settled.
        if (!Active || mesh is null)
        {
            return true;
        }
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            if (mesh.SurfaceGetMaterial(surface) is Godot.ShaderMaterial { Shader: Godot.Shader shader } && !Engine_ClassicShaders.Settled(shader))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The material recomposed for one light-count class and pass, cached on the source.</summary>
    private static Godot.ShaderMaterial? BuildLightGroup(Godot.ShaderMaterial source, int lightCount, bool singleLocal, int pass, Engine_ClassicMist.Volume? mist, int tail, out bool fresh)
    {
        fresh = false;
        bool fable3 = Fable3Selected(source);
        // Outside Fable 3, a single local light always maps to BLT2 and otherwise the count goes
        // through BltByCount, clamped to 0 to 7.
        int blt = fable3 ? Engine_ClassicTokensFable3.GroupCount(lightCount, singleLocal) : singleLocal ? 2 : BltByCount[System.Math.Clamp(lightCount, 0, BltByCount.Length - 1)];
        // The cache key combines BLT, pass, mist viewport id (0 without mist) and tail. For
        // example 3 lights, not single, pass 1, no mist, tail 0 gives "4:1:0:0".
        string shape = $"{blt}:{pass}:{mist?.Viewport?.GetInstanceId() ?? 0}:{tail}";
        Godot.Collections.Dictionary? cached = source.HasMeta(GroupVariantsMeta) ? source.GetMeta(GroupVariantsMeta).AsGodotDictionary() : null;
        // A cache hit is served before any other check, so it is returned even when the budget is
        // exhausted.
        if (cached is not null && cached.TryGetValue((Godot.Variant)shape, out Godot.Variant built) && built.Obj is Godot.ShaderMaterial hit && Godot.GodotObject.IsInstanceValid(hit))
        {
            return hit;
        }
        if (!source.HasMeta(PixelTokensMeta))
        {
            return null;
        }
        // Single-pass materials have no additive passes.
        if (pass > 0 && source.HasMeta(SinglePassMeta))
        {
            return null;
        }
        if (!ResolveGroupShader(source, blt, mist is not null, out string pixel, out string vertex, out string vertexEntry, out string pixelEntry))
        {
            return null;
        }
        // Past the frame's budget, the build is deferred unless the load
        // lifts it.
        if (VariantBuildTicks > VariantBudgetTicks && !Engine_ClassicLoad.Unbudgeted)
        {
            Deferred = true;
            return null;
        }
        fresh = true;
        string mode = GroupRenderMode(source, pass);
        long composed = System.Diagnostics.Stopwatch.GetTimestamp();
        Godot.Shader? shader = Engine_ClassicShaders.Compose(vertexEntry, pixelEntry, mode, pass, GroupDefines(source, pass));
        VariantComposeTicks += System.Diagnostics.Stopwatch.GetTimestamp() - composed;
        if (shader is null)
        {
            return null;
        }
        // An unsettled answer caches nothing, so the next build retries.
        if (!Engine_ClassicShaders.Settled(shader))
        {
            Deferred = true;
            return null;
        }
        Godot.ShaderMaterial copy = DuplicateOwn(source);
        copy.Shader = shader;
        copy.SetMeta(PixelTokensMeta, pixel);
        copy.SetMeta(VertexTokensMeta, vertex);
        copy.SetMeta(GroupVariantMeta, true);
        copy.SetMeta(GroupSourceMeta, source);
        copy.NextPass = null;
        // Pass 0 keeps the atmospheric and landscape-ambient factors at 1; every additive pass
        // sets them to 0.
        copy.SetShaderParameter("ps_g_AtmosphericFactors", new Godot.Vector4(1f, pass == 0 ? 1f : 0f, 0f, 0f));
        copy.SetShaderParameter("vs_g_AtmosphericAdditiveFactor", new Godot.Vector4(pass == 0 ? 1f : 0f, 0f, 0f, 0f));
        if (copy.GetShaderParameter("ps_g_LandscapeAmbientLightFactor").VariantType != Godot.Variant.Type.Nil)
        {
            float amount = pass == 0 ? 1f : 0f;
            copy.SetShaderParameter("ps_g_LandscapeAmbientLightFactor", new Godot.Vector4(amount, amount, amount, amount));
        }
        // Every add pass clears the last constant's w.
        if (copy.GetShaderParameter("ps_g_StandardMaterialPSConstants").Obj is Godot.Collections.Array { Count: 4 } standard)
        {
            // The constants are copied into a new array before editing, leaving the source's array
            // as it was.
            Godot.Collections.Array adjusted = new(standard);
            adjusted[3] = new Godot.Vector4(0f, 0f, 0f, pass == 0 ? 1f : 0f);
            copy.SetShaderParameter("ps_g_StandardMaterialPSConstants", adjusted);
            System.GC.KeepAlive(adjusted);
        }
        if (mist is not null)
        {
            // Mist variants bind the volume's density texture and the shared flat height texture.
            copy.SetShaderParameter("ps_g_MistDensitySampler", (Godot.Variant)mist.Density64!);
            copy.SetShaderParameter("ps_g_MistHeightSampler", (Godot.Variant)Engine_ClassicMist.FlatHeight!);
        }
        if (fable3)
        {
            ApplyFable3Axes(copy, pixel.Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
        }
        // The cache dictionary is created lazily and stored on the source, so all callers asking
        // the same source share it.
        if (cached is null)
        {
            cached = new Godot.Collections.Dictionary();
            source.SetMeta(GroupVariantsMeta, cached);
        }
        cached[(Godot.Variant)shape] = copy;
        return copy;
    }

    /// <summary>
    /// A per-instance duplicate of a classic material, with the composition
    /// metadata carried over.
    /// </summary>
    private static Godot.ShaderMaterial DuplicateOwn(Godot.ShaderMaterial source)
    {
        // The copy's group table is removed, so BuildLightGroup on a copy starts with an empty
        // cache instead of adding to the source's.
        Godot.ShaderMaterial copy = Engine_MaterialCopy.Shallow(source);
        // Each clone composes its own variants; the source's table is the
        // original's to grow.
        copy.RemoveMeta(GroupVariantsMeta);
        return copy;
    }

    /// <summary>The material recomposed with back-face culling off, cached on the source; the source itself when it is already two-sided or cannot be recomposed.</summary>
    public static Godot.Material TwoSidedCopy(Godot.Material source)
    {
        if (source is not Godot.ShaderMaterial shader || !shader.HasMeta(RenderModeMeta) || !shader.HasMeta(PixelTokensMeta))
        {
            return source;
        }
        if (shader.HasMeta(TwoSidedMeta) && shader.GetMeta(TwoSidedMeta).Obj is Godot.ShaderMaterial existing && Godot.GodotObject.IsInstanceValid(existing))
        {
            return existing;
        }
        string mode = shader.GetMeta(RenderModeMeta).AsString();
        if (mode.Contains("cull_disabled"))
        {
            return source;
        }
        string family = shader.GetMeta(FamilyMeta, (Godot.Variant)"STANDARDMATERIAL").AsString();
        string pixelEntry = Find("PSHADER", family, shader.GetMeta(PixelTokensMeta).AsString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
        // Single-pass materials keep their stored vertex entry; others resolve it from their
        // vertex tokens.
        string vertexEntry = shader.HasMeta(VertexEntryMeta)
            ? shader.GetMeta(VertexEntryMeta).AsString()
            : Find("VSHADER", family, shader.GetMeta(VertexTokensMeta).AsString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
        Godot.Shader? twoSided = pixelEntry.Length != 0 && vertexEntry.Length != 0
            ? Engine_ClassicShaders.Compose(vertexEntry, pixelEntry, mode.Replace("cull_back", "cull_disabled").Replace("cull_front", "cull_disabled"), 0, shader.GetMeta(DefinesMeta, (Godot.Variant)string.Empty).AsString())
            : null;
        if (twoSided is null)
        {
            return source;
        }
        Godot.ShaderMaterial copy = DuplicateOwn(shader);
        copy.Shader = twoSided;
        copy.SetMeta(RenderModeMeta, mode.Replace("cull_back", "cull_disabled").Replace("cull_front", "cull_disabled"));
        // The two-sided copy draws no continuation pass.
        copy.NextPass = null;
        shader.SetMeta(TwoSidedMeta, copy);
        return copy;
    }

    /// <summary>
    /// The UV-space vertex body: the vertex placed at its UV coordinate in
    /// clip space.
    /// </summary>
    public const string UvSpaceRenderMode = "unshaded, depth_draw_opaque, depth_test_disabled, cull_disabled, shadows_disabled, fog_disabled";

    /// <summary>
    /// The additive UV-space mode blends additively without depth; UvSpaceAddDefines forces alpha
    /// to 1.
    /// </summary>
    public const string UvSpaceAddRenderMode = "unshaded, blend_add, depth_draw_never, depth_test_disabled, cull_disabled, shadows_disabled, fog_disabled";

    public const string UvSpaceAddDefines = "#define XR_WRITE_ALPHA(a) ALPHA = 1.0";

    /// <summary>
    /// Places each vertex at its UV in clip space, with V flipped. For example UV (0.25, 0.75)
    /// gives clip x = -0.5 and y = -0.5, and UV (0, 0) lands at the top-left corner (-1, 1).
    /// </summary>
    public const string UvSpaceDefine = "#define XR_POSITION_OUT(p) vec4(UV.x * 2.0 - 1.0, 1.0 - UV.y * 2.0, 0.5, 1.0)";

    /// <summary>
    /// Pass 0 uses the opaque UV-space mode; later passes add the additive mode and alpha define.
    /// The copy's screen shadow map is replaced by the screen-shadow White texture.
    /// </summary>
    public static Godot.ShaderMaterial? UvSpaceCopy(Godot.ShaderMaterial source, int pass = 0)
    {
        if (!source.HasMeta(PixelTokensMeta) || !source.HasMeta(VertexTokensMeta))
        {
            return null;
        }
        string family = source.GetMeta(FamilyMeta, (Godot.Variant)"STANDARDMATERIAL").AsString();
        string[] pixel = source.GetMeta(PixelTokensMeta).AsString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        string[] vertex = source.GetMeta(VertexTokensMeta).AsString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        string pixelEntry = Find("PSHADER", family, pixel);
        string vertexEntry = source.HasMeta(VertexEntryMeta) ? source.GetMeta(VertexEntryMeta).AsString() : Find("VSHADER", family, vertex);
        if (pixelEntry.Length == 0 || vertexEntry.Length == 0)
        {
            return null;
        }
        string defines = source.GetMeta(DefinesMeta, (Godot.Variant)string.Empty).AsString()
            + "\n" + UvSpaceDefine + (pass > 0 ? "\n" + UvSpaceAddDefines : string.Empty);
        Godot.Shader? shader = Engine_ClassicShaders.Compose(vertexEntry, pixelEntry, pass > 0 ? UvSpaceAddRenderMode : UvSpaceRenderMode, pass, defines);
        if (shader is null)
        {
            return null;
        }
        Godot.ShaderMaterial copy = DuplicateOwn(source);
        copy.Shader = shader;
        copy.NextPass = null;
        copy.SetShaderParameter("ps_g_ScreenShadowMap", (Godot.Variant)Engine_ClassicScreenShadow.White!);
        return copy;
    }

    /// <summary>
    /// One copy per instance, with its own passes: an instance's water or glass
    /// pass is registered to that instance, and a copy that shared it would
    /// register the same pass twice.
    /// </summary>
    public static Godot.ShaderMaterial? InstanceCopy(Godot.ShaderMaterial source)
    {
        // Both the copy and its translucent pass are fresh duplicates; a source without a recorded
        // pass yields a copy whose NextPass is whatever DuplicateOwn kept.
        Godot.ShaderMaterial copy = DuplicateOwn(source);
        if (source.HasMeta(TranslucentPassMeta) && source.GetMeta(TranslucentPassMeta).Obj is Godot.ShaderMaterial pass)
        {
            Godot.ShaderMaterial ownedPass = DuplicateOwn(pass);
            copy.NextPass = ownedPass;
            copy.SetMeta(TranslucentPassMeta, ownedPass);
        }
        return copy;
    }

    /// <summary>The sampler a shader compiled for this binding indexing expects.</summary>
    public static string TextureParameter(Godot.ShaderMaterial material, int slot)
    {
        // Materials not marked classic, or slots outside 0 to 3, take the name from
        // Engine_MdlMaterial.TextureParameters for that slot.
        if (!material.HasMeta(ClassicMeta) || slot < 0 || slot >= SlotSamplers.Length)
        {
            return Engine_MdlMaterial.TextureParameters[slot];
        }
        return SlotSamplers[slot];
    }

    /// <summary>The diffuse texture under whichever sampler the material compiled.</summary>
    public static Godot.Texture2D? Albedo(Godot.ShaderMaterial material) => material.GetShaderParameter(TextureParameter(material, 0)).As<Godot.Texture2D>();

    /// <summary>
    /// Slot order is diffuse, normal, specular, self-illumination, matching the order of
    /// mdl_texture_names.
    /// </summary>
    private static readonly string[] SlotSamplers =
    [
        "ps_g_DiffuseTextureSampler",
        "ps_g_NormalTextureSampler",
        "ps_g_SpecularTextureSampler",
        "ps_g_SelfIllumTextureSampler",
    ];

    /// <summary>Set a parameter on a surface and every light-class duplicate parented to it, which otherwise stay at the values they were cut with.</summary>
    public static void SetOnPasses(Godot.ShaderMaterial source, Godot.StringName name, Godot.Variant value)
    {
        // Also reaches the group variants of the translucent pass by recursing down its chain;
        // variants whose objects were freed are skipped.
        source.SetShaderParameter(name, value);
        if (source.HasMeta(GroupVariantsMeta))
        {
            foreach (Godot.Variant entry in source.GetMeta(GroupVariantsMeta).AsGodotDictionary().Values)
            {
                if (entry.Obj is Godot.ShaderMaterial variant)
                {
                    if (Godot.GodotObject.IsInstanceValid(variant))
                    {
                        variant.SetShaderParameter(name, value);
                    }
                }
            }
        }
        if (source.HasMeta(TranslucentPassMeta) && source.GetMeta(TranslucentPassMeta).Obj is Godot.ShaderMaterial pass)
        {
            SetOnPasses(pass, name, value);
        }
    }

    public static readonly Godot.StringName TranslucentPassMeta = (Godot.StringName)"xenos_translucent_pass";

    /// <summary>
    /// Public metadata keys. GroupVariantMeta marks a light-group duplicate and GroupSourceMeta
    /// points back to the material it was cut from.
    /// </summary>
    public static readonly Godot.StringName LayerChainMeta = (Godot.StringName)"xenos_layer_chain";

    public static readonly Godot.StringName GroupVariantMeta = (Godot.StringName)"xenos_group_variant";

    public static readonly Godot.StringName GroupSourceMeta = (Godot.StringName)"xenos_group_source";

    /// <summary>
    /// Resolves the pixel entry without SCR1 and reuses the given vertex entry. It composes with
    /// premultiplied blending and the glass fade define, and returns null when no entry or shader
    /// results.
    /// </summary>
    private static Godot.ShaderMaterial? BuildTranslucentPass(Godot.ShaderMaterial opaque, List<string> pixelTokens, string vertex)
    {
        List<string> tokens = new(pixelTokens);
        tokens.Remove("SCR1");
        string family = opaque.GetMeta(FamilyMeta).AsString();
        string pixel = Find("PSHADER", family, tokens);
        if (pixel.Length == 0)
        {
            return null;
        }
        // The translucent continuation blends premultiplied without writing depth.
        const string Premultiplied = "unshaded, blend_premul_alpha, depth_draw_never, cull_back";
        Godot.Shader? shader = Engine_ClassicShaders.Compose(vertex, pixel, Premultiplied, 0, GlassFadeDefines);
        if (shader is null)
        {
            return null;
        }
        Godot.ShaderMaterial pass = DuplicateOwn(opaque);
        pass.Shader = shader;
        pass.NextPass = null;
        pass.RemoveMeta(TranslucentPassMeta);
        pass.SetMeta(PixelTokensMeta, string.Join(' ', tokens));
        pass.SetMeta(RenderModeMeta, Premultiplied);
        pass.SetMeta(DefinesMeta, GlassFadeDefines);
        // xr_spec_constants 0 leaves the translucent pass without the alpha-test rung the opaque
        // pass may use.
        pass.SetShaderParameter("xr_spec_constants", 0u);
        if (Fable3Selected(opaque))
        {
            // Setting PixelBoolean(6) first means ApplyFable3Axes keeps that bit, since it
            // preserves only bits in that mask.
            pass.SetShaderParameter("xr_booleans", Engine_ClassicTokensFable3.PixelBoolean(6));
            ApplyFable3Axes(pass, tokens);
        }
        return pass;
    }

    /// <summary>Record a built classic material's tokens and render mode, for set-up code that builds and partitions outside TryCreate.</summary>
    public static void Register(Godot.ShaderMaterial material, string family, IReadOnlyList<string> pixelTokens, IReadOnlyList<string> vertexTokens, string renderMode)
    {
        material.SetMeta(ClassicMeta, true);
        material.SetMeta(FamilyMeta, family);
        material.SetMeta(PixelTokensMeta, string.Join(' ', pixelTokens));
        material.SetMeta(VertexTokensMeta, string.Join(' ', vertexTokens));
        material.SetMeta(RenderModeMeta, renderMode);
    }

    /// <summary>
    /// Register a material composed outside the token table: the vertex entry
    /// is carried verbatim and group duplicates take a single pass.
    /// </summary>
    public static void RegisterSinglePass(Godot.ShaderMaterial material, string family, string vertexEntry, IReadOnlyList<string> pixelTokens, string renderMode, string defines)
    {
        // Vertex tokens are stored empty, so every later lookup relies on the vertex entry
        // recorded here.
        Register(material, family, pixelTokens, System.Array.Empty<string>(), renderMode);
        material.SetMeta(VertexEntryMeta, vertexEntry);
        material.SetMeta(DefinesMeta, defines);
        material.SetMeta(SinglePassMeta, true);
    }

    /// <summary>
    /// Fills the retokened lists and resolved entries for one BLT count and returns true only when
    /// both entries exist.
    /// </summary>
    private static bool ResolveGroupShader(Godot.ShaderMaterial source, int blt, bool mist, out string pixel, out string vertex, out string vertexEntry, out string pixelEntry)
    {
        vertexEntry = pixelEntry = string.Empty;
        string family = source.GetMeta(FamilyMeta, (Godot.Variant)"STANDARDMATERIAL").AsString();
        if (Fable3Selected(source))
        {
            List<string> lightPixel = Engine_ClassicTokensFable3.WithLights(source.GetMeta(PixelTokensMeta).AsString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries), blt, mist);
            List<string> lightVertex = Engine_ClassicTokensFable3.WithLights(source.GetMeta(VertexTokensMeta).AsString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries), blt, null);
            pixel = string.Join(' ', lightPixel);
            vertex = string.Join(' ', lightVertex);
            pixelEntry = Find("PSHADER", family, lightPixel);
            vertexEntry = source.HasMeta(VertexEntryMeta) ? source.GetMeta(VertexEntryMeta).AsString() : Find("VSHADER", family, lightVertex);
            return pixelEntry.Length != 0 && vertexEntry.Length != 0;
        }
        string baseline = source.GetMeta(PixelTokensMeta).AsString();
        bool treeFamily = family == "TREEMATERIAL";
        // Outside Fable 3, a canopy's pixel stage stays at BLT1 and a trunk's vertex stage stays
        // at BLT1; the other stage takes the requested count.
        bool trunk = treeFamily && baseline.Contains("TRUNK1", StringComparison.Ordinal);
        // The canopy's pixel stage and the trunk's vertex stage keep one light.
        pixel = RetokenBlt(baseline, treeFamily && !trunk ? 1 : blt, mist, out List<string> pixelTokens);
        vertex = RetokenBlt(source.GetMeta(VertexTokensMeta).AsString(), trunk ? 1 : blt, false, out List<string> vertexTokens);
        pixelEntry = Find("PSHADER", family, pixelTokens);
        vertexEntry = source.HasMeta(VertexEntryMeta) ? source.GetMeta(VertexEntryMeta).AsString() : Find("VSHADER", family, vertexTokens);
        // A trunk must resolve to an entry containing _TRUNK1 and a canopy to one that does not; a
        // mismatch counts as no shader.
        if (treeFamily && TrunkStage(pixelEntry) != trunk)
        {
            return false; // trunk and canopy duplicates must come out distinct
        }
        // When no vertex entry exists for the count, the vertex tokens are retried with BLT1. For
        // example, BLT7 tokens with no BLT7 vertex stage use the one-light vertex stage.
        if (vertexEntry.Length == 0)
        {
            vertexEntry = Find("VSHADER", family, RetokenBlt(vertex, 1, false, out List<string> constantTokens).Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
        }
        return pixelEntry.Length != 0 && vertexEntry.Length != 0;
    }

    /// <summary>
    /// Pass 0 keeps the source mode. Later passes switch blend_mix to blend_add and
    /// depth_draw_opaque to depth_draw_never, and append blend_add when no blend is named;
    /// "unshaded, depth_draw_opaque, cull_back" becomes "unshaded, depth_draw_never, cull_back,
    /// blend_add".
    /// </summary>
    private static string GroupRenderMode(Godot.ShaderMaterial source, int pass)
    {
        string mode = source.GetMeta(RenderModeMeta).AsString();
        if (pass > 0)
        {
            mode = mode.Replace("blend_mix", "blend_add").Replace("depth_draw_opaque", "depth_draw_never");
            if (!mode.Contains("blend_"))
            {
                mode += ", blend_add";
            }
        }
        return mode;
    }

    /// <summary>The translucent pass's colour, scaled by its alpha.</summary>
    private const string GlassFadeDefines = "#define XR_BEFORE_OUTPUT(c) (c) *= ALPHA;";

    /// <summary>
    /// The add passes' alpha output, scaled by the surface alpha unless a
    /// definition is already present.
    /// </summary>
    private const string AdditiveFadeDefines = "#ifndef XR_ALPHA_OUT\n#define XR_ALPHA_OUT(a) ((a) * ALPHA)\n#endif";

    /// <summary>
    /// Later passes append the additive alpha define, except when the source already carries the
    /// glass fade define, as translucent passes do. The #ifndef guard keeps any XR_ALPHA_OUT
    /// already defined.
    /// </summary>
    private static string GroupDefines(Godot.ShaderMaterial source, int pass)
    {
        string defines = source.GetMeta(DefinesMeta, (Godot.Variant)string.Empty).AsString();
        if (pass == 0 || defines.Contains(GlassFadeDefines, StringComparison.Ordinal))
        {
            return defines;
        }
        return defines.Length == 0 ? AdditiveFadeDefines : defines + "\n" + AdditiveFadeDefines;
    }

    /// <summary>
    /// Warms every group shader the source can need and returns how many Warm calls reported
    /// success. Passes 0 to 2 are warmed, or only pass 0 for single-pass materials, and always
    /// without mist.
    /// </summary>
    public static int WarmGroupShaders(Godot.ShaderMaterial source)
    {
        if (!source.HasMeta(PixelTokensMeta) || !source.HasMeta(RenderModeMeta))
        {
            return 0;
        }
        int passes = source.HasMeta(SinglePassMeta) ? 1 : 3;
        int compiled = 0;
        foreach (int blt in Fable3Selected(source) ? Engine_ClassicTokensFable3.DistinctLightCounts : WarmBlts)
        {
            if (ResolveGroupShader(source, blt, false, out string pixel, out string vertex, out string vertexEntry, out string pixelEntry))
            {
                for (int pass = 0; pass < passes; pass++)
                {
                    if (Engine_ClassicShaders.Warm(vertexEntry, pixelEntry, GroupRenderMode(source, pass), pass, GroupDefines(source, pass)))
                    {
                        compiled++;
                    }
                }
            }
        }
        return compiled;
    }

    private static void ApplyFable3Axes(Godot.ShaderMaterial material, IReadOnlyCollection<string> pixelTokens)
    {
        // Only the bits in PixelBoolean(6) survive from the current xr_booleans, and only when it
        // is stored as an integer; all other bits are recomputed from the tokens.
        uint owned = Engine_ClassicTokensFable3.PixelBoolean(6);
        Godot.Variant current = material.GetShaderParameter("xr_booleans");
        uint preserved = current.VariantType == Godot.Variant.Type.Int ? current.AsUInt32() & owned : 0;
        material.SetShaderParameter("xr_booleans", Engine_ClassicTokensFable3.Booleans(pixelTokens) | preserved);
        // Every block a stage declares is passed explicitly.
        Godot.Vector4I banks = new(Engine_ClassicTokensFable3.LightBlocks(Engine_ClassicTokensFable3.Lights(pixelTokens)), 0, 1, 0);
        material.SetShaderParameter(PixelLightBlocks, banks);
        material.SetShaderParameter(VertexLightBlocks, banks);
    }

    private static bool TrunkStage(string? entry) => entry is not null && entry.Contains("_TRUNK1", StringComparison.Ordinal);

    /// <summary>
    /// These are the distinct values BltByCount and BltFor can produce, so warming them covers
    /// every non-Fable 3 light class.
    /// </summary>
    private static readonly int[] WarmBlts = [1, 2, 4, 7];
    private static readonly Godot.StringName PixelLightBlocks = (Godot.StringName)"ps_i16";
    private static readonly Godot.StringName VertexLightBlocks = (Godot.StringName)"vs_i1";

    /// <summary>The BLT token a count's light classes carry.</summary>
    public static int BltFor(int count, bool singleLocal)
    {
        // Counts map through BltByCount, clamped to 0 to 7: 0 or 1 gives 1, 2 gives 2, 3 or 4
        // gives 4, and 5 or more gives 7. A single local light always gives 2.
        if (!singleLocal)
        {
            return BltByCount[System.Math.Clamp(count, 0, BltByCount.Length - 1)];
        }
        return 2;
    }

    private static readonly int[] BltByCount = [1, 1, 2, 4, 4, 7, 7, 7];

    /// <summary>Rewrite a token list's BLT, and the mist block with it.</summary>
    private static string RetokenBlt(string tokens, int blt, bool mist, out List<string> list)
    {
        // Every BLT-prefixed token becomes BLT<blt> in place and every MIST-prefixed token becomes
        // MIST1 or MIST0. For example "BLT1 GLT1 MIST0 NRM1" with blt 4 and mist gives "BLT4 GLT1
        // MIST1 NRM1".
        list = [];
        foreach (string token in tokens.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.StartsWith("BLT", StringComparison.Ordinal))
            {
                list.Add("BLT" + blt);
            }
            else if (token.StartsWith("MIST", StringComparison.Ordinal))
            {
                list.Add(mist ? "MIST1" : "MIST0");
            }
            else
            {
                list.Add(token);
            }
        }
        return string.Join(' ', list);
    }

    /// <summary>The token list with its AMB slot replaced.</summary>
    private static string Retoken(string tokens, int ambient, out List<string> list)
    {
        // AMB tokens are removed wherever they sit and the new one is appended last. For example
        // "BLT1 AMB3 NRM1" with ambient 2 gives "BLT1 NRM1 AMB2".
        list = [];
        foreach (string token in tokens.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (!token.StartsWith("AMB", StringComparison.Ordinal))
            {
                list.Add(token);
            }
        }
        if (ambient != 0)
        {
            list.Add("AMB" + ambient);
        }
        return string.Join(' ', list);
    }

    /// <summary>How many compound materials composed, and how many fell back to generic shading.</summary>
    public static (int Built, int Fallback) Counts => (_built, _fellBack);

    /// <summary>
    /// Incremented with Interlocked in TryCreate and read together through Counts.
    /// </summary>
    private static int _built, _fellBack;
}
