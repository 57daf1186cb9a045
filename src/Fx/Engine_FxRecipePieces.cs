/*
 * Turns recipe piece data into engine resources and nodes. Textures and meshes are found by name
 * and cached in case-insensitive dictionaries. A failed lookup stores null, so it is logged once
 * and never retried. Material helpers make either a StandardMaterial3D billboard or a
 * ShaderMaterial that uses a lazily compiled, shared additive glow shader. Build dispatches on the
 * piece kind to the effect builders.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Fx;

/// <summary>
/// Shared resolution and materials for recipes.xml pieces.
///
/// Piece textures are the art/fx/pfx_textures .tex files, and meshes are the
/// .mdl files named by the piece.
/// </summary>
public static partial class Engine_FxRecipePieces
{
    private const string TextureFolder = "art/fx/pfx_textures/";

    private static readonly Dictionary<string, Texture2D> _textures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, ArrayMesh> _meshes = new(StringComparer.OrdinalIgnoreCase);

    public static Texture2D LoadTexture(string leaf)
    {
        // Names with or without the .tex suffix map to the same cache key.
        string key = leaf.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) ? leaf : leaf + ".tex";
        if (_textures.TryGetValue(key, out Texture2D cached))
        {
            return cached;
        }

        Texture2D result = null;
        // Prefer the original .tex straight out of the reference texture folder.
        if (FableFx.ReferenceTextureDirectory.Length > 0)
        {
            string original = System.IO.Path.Combine(FableFx.ReferenceTextureDirectory, key);
            if (System.IO.File.Exists(original))
            {
                result = Peldelix.Textures.Engine_TexImage.TryCreateTexture(System.IO.File.ReadAllBytes(original), out string texErr);
                if (result == null)
                {
                    GD.Print($"[fx-recipes] reference texture {original} did not decode: {texErr}");
                }
            }
        }
        // The path is tried as given and then under data/. Decode errors from these candidates are
        // discarded, and only the final unresolved message is printed.
        foreach (string candidate in new[] { TextureFolder + key, "data/" + TextureFolder + key })
        {
            if (result != null)
            {
                break;
            }
            byte[] bytes = Peldelix.Models.Engine_BnkMeshLoader.ReadBytes(candidate);
            if (bytes == null)
            {
                continue;
            }
            result = Peldelix.Textures.Engine_TexImage.TryCreateTexture(bytes, out _);
            if (result != null)
            {
                break;
            }
        }
        if (result == null)
        {
            GD.Print($"[fx-recipes] piece texture '{key}' unresolved");
        }
        // Null is cached too, so a missing texture returns null quickly on later calls.
        _textures[key] = result;
        return result;
    }

    public static ArrayMesh LoadMesh(string path)
    {
        // Backslashes are normalised so that different separators share one cache entry and one
        // lookup path.
        string key = path.Replace('\\', '/');
        if (_meshes.TryGetValue(key, out ArrayMesh cached))
        {
            return cached;
        }

        ArrayMesh result = null;
        // The data/ prefix is tried only when the plain path reads nothing.
        byte[] bytes = Peldelix.Models.Engine_BnkMeshLoader.ReadBytes(key)
                       ?? Peldelix.Models.Engine_BnkMeshLoader.ReadBytes("data/" + key);
        if (bytes != null)
        {
            result = Peldelix.Models.Engine_MdlMesh.TryCreateMesh(bytes, key, out string mdlErr, out _);
            if (result == null)
            {
                GD.Print($"[fx-recipes] piece mesh '{key}' failed: {mdlErr}");
            }
        }
        else
        {
            GD.Print($"[fx-recipes] piece mesh '{key}' unresolved");
        }
        _meshes[key] = result;
        return result;
    }

    public static StandardMaterial3D Additive(Texture2D texture, bool billboard) => Billboard(texture, billboard, "add");

    /// <summary>
    /// Only the exact string "mix" selects mix blending. Any other value, including null, gives
    /// additive blending. Vertex colour drives albedo, so per-particle COLOR tints the texture.
    /// </summary>
    public static StandardMaterial3D Billboard(Texture2D texture, bool billboard, string blend) => new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = blend == "mix" ? BaseMaterial3D.BlendModeEnum.Mix : BaseMaterial3D.BlendModeEnum.Add,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        VertexColorUseAsAlbedo = true,
        DisableReceiveShadows = true,
        NoDepthTest = false,
        AlbedoTexture = texture,
        BillboardMode = billboard ? BaseMaterial3D.BillboardModeEnum.Enabled : BaseMaterial3D.BillboardModeEnum.Disabled,
        BillboardKeepScale = billboard,
    };

    private static Shader _glow;

    /// <summary>
    /// In billboard mode the vertex stage swaps the model rotation for the camera's basis, keeps
    /// the translation, and then reapplies each axis's scale length. The fragment stage takes
    /// coverage from the largest of alpha and the colour channels, so textures without alpha still
    /// draw by brightness.
    /// </summary>
    private const string GlowShader = @"shader_type spatial;
render_mode blend_add, unshaded, cull_disabled, depth_draw_never, shadows_disabled;
uniform sampler2D tex : source_color, filter_linear_mipmap;
uniform vec4 tint : source_color = vec4(1.0);
uniform bool billboard = false;

void vertex() {
	if (billboard) {
		MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);
		MODELVIEW_MATRIX = MODELVIEW_MATRIX * mat4(vec4(length(MODEL_MATRIX[0].xyz), 0.0, 0.0, 0.0), vec4(0.0, length(MODEL_MATRIX[1].xyz), 0.0, 0.0), vec4(0.0, 0.0, length(MODEL_MATRIX[2].xyz), 0.0), vec4(0.0, 0.0, 0.0, 1.0));
	}
}

void fragment() {
	vec4 t = texture(tex, UV);
	float coverage = max(t.a, max(t.r, max(t.g, t.b)));
	ALBEDO = COLOR.rgb * tint.rgb * coverage;
	ALPHA = coverage * COLOR.a * tint.a;
}";

    public static ShaderMaterial Glow(Texture2D texture, Color tint, bool billboard)
    {
        if (_glow == null)
        {
            _glow = new Shader { Code = GlowShader };
        }
        var material = new ShaderMaterial { Shader = _glow };
        // With a null texture the tex parameter is never assigned.
        if (texture != null)
        {
            material.SetShaderParameter("tex", texture);
        }
        material.SetShaderParameter("tint", tint);
        material.SetShaderParameter("billboard", billboard);
        return material;
    }

    public static Node3D Build(Piece piece)
    {
        // The kind match is exact and case-sensitive. An unrecognised kind logs a warning and
        // returns null, so callers must handle a missing node.
        switch (piece.Kind)
        {
            case "embers":
                return Engine_FxEmbers.Make(piece);
            case "arcs":
                return new Engine_FxArcs(piece);
            case "ring":
                return new Engine_FxShockRing(piece);
            case "blades":
                return Engine_FxOrbitingBlades.Make(piece);
            default:
                GD.PushWarning($"[fx-recipes] unknown piece kind '{piece.Kind}'");
                return null;
        }
    }
}
