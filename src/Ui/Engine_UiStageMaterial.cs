/*
 * Replaces every surface of a mesh with a StandardMaterial3D built from that surface's imported
 * ShaderMaterial, so the guest's textures draw through Godot's standard shading. Shader slots 0, 1
 * and 3 supply the albedo, normal and emission textures. A next pass turns the surface
 * alpha-blended, while an alpha_scissor_on flag makes it a cutout instead. Surfaces without a
 * ShaderMaterial keep the flat grey fallback. Optional notes receive one line per surface, and the
 * return value counts the surfaces that got an albedo texture.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Models;

namespace Peldelix.Ui;

/// <summary>
/// Puts the guest's own pixels on an imported stage mesh: each surface's shader slots become
/// a standard material's textures.
/// </summary>
public static class Engine_UiStageMaterial
{
    /// <summary>Overrides each surface; returns how many drew with a texture.</summary>
    public static int Dress(MeshInstance3D target, Mesh mesh, List<string> notes = null)
    {
        // Counts only surfaces whose slot 0 resolved to a texture; a normal or emission texture
        // alone does not add to it.
        int textured = 0;

        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            Material inherited = mesh.SurfaceGetMaterial(surface);
            StandardMaterial3D material = new()
            {
                Roughness = 0.85f,

                // Triangle winding runs back-facing, so culling is off.
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                AlbedoColor = new Color(0.62f, 0.6f, 0.56f, 1f),
            };
            string kind = "solid";
            bool tangentless = false;
            if (inherited is ShaderMaterial shader)
            {
                if (Texture(shader, 0) is { } diffuse)
                {
                    material.AlbedoTexture = diffuse;
                    // White keeps the texture from being tinted by the grey fallback colour.
                    material.AlbedoColor = Colors.White;
                    textured++;
                }

                if (Texture(shader, 1) is { } normal)
                {
                    // The normal map applies only when the surface has tangents and has_normal is
                    // not explicitly false; an unset or non-bool has_normal still allows it.
                    if (HasTangents(mesh, surface) && !StatedOff(shader, HasNormal))
                    {
                        material.NormalEnabled = true;
                        material.NormalTexture = normal;
                    }
                    else
                    {
                        // A mesh without tangents renders plain.
                        tangentless = true;
                    }
                }

                if (Texture(shader, 3) is { } glow)
                {
                    material.EmissionEnabled = true;
                    material.EmissionTexture = glow;
                }

                // A next pass wins over the alpha-scissor flag, so the two transparency modes are
                // never combined.
                if (shader.NextPass is ShaderMaterial)
                {
                    // A second pass blends by coverage over what is beneath it.
                    material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                    material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly;
                    kind = "translucent";
                }
                else if (Flag(shader, AlphaScissorOn))
                {
                    material.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                    Variant threshold = shader.GetShaderParameter(AlphaScissorThreshold);
                    // A threshold stored as anything but a float falls back to 0.5.
                    material.AlphaScissorThreshold = threshold.VariantType == Variant.Type.Float
                        ? threshold.AsSingle() : 0.5f;
                    kind = "cutout";
                }
            }

            if (notes is not null)
            {
                // "?" stands in when the source material is missing or carries no texture-name
                // metadata.
                string names = inherited is null || !inherited.HasMeta("mdl_texture_names")
                    ? "?"
                    : string.Join("/", inherited.GetMeta("mdl_texture_names").AsStringArray());
                // For example, surface 2 as a cutout with an unusable normal map and names a and b
                // gives "s2:cutout+flat:a/b".
                notes.Add($"s{surface}:{kind}{(tangentless ? "+flat" : string.Empty)}:{names}");
            }

            target.SetSurfaceOverrideMaterial(surface, material);
        }

        return textured;
    }

    /// <summary>
    /// The slot's parameter name comes from Engine_ClassicMaterial; callers treat a null result as
    /// an empty slot.
    /// </summary>
    private static Texture2D Texture(ShaderMaterial material, int slot)
        => material.GetShaderParameter(Engine_ClassicMaterial.TextureParameter(material, slot)).As<Texture2D>();

    private static bool Flag(ShaderMaterial material, StringName name)
    {
        Variant value = material.GetShaderParameter(name);
        // True only for a stored bool true; an unset value or any other type counts as off.
        return value.VariantType == Variant.Type.Bool && value.AsBool();
    }

    /// <summary>
    /// Only an explicit false suppresses.
    /// </summary>
    private static bool StatedOff(ShaderMaterial material, StringName name)
    {
        Variant value = material.GetShaderParameter(name);
        return value.VariantType == Variant.Type.Bool && !value.AsBool();
    }

    /// <summary>True unless an array mesh's surface format lacks tangents.</summary>
    private static bool HasTangents(Mesh mesh, int surface)
        => mesh is not ArrayMesh arrays
           || (arrays.SurfaceGetFormat(surface) & Mesh.ArrayFormat.FormatTangent) != 0;

    private static readonly StringName AlphaScissorOn = "alpha_scissor_on";
    private static readonly StringName AlphaScissorThreshold = "alpha_scissor_threshold";
    private static readonly StringName HasNormal = "has_normal";

}
