using Godot;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// Classic-path materials for the vista's colour pages (Engine_EhfPages): the page material, and
/// its copy with the vista's baked lightmap bound.
///
/// No file in the repository names the shader pair the title draws its distant landscape pages
/// with, nor which of its samplers takes the page. <see cref="PageMaterial"/> therefore builds none
/// and says so once; Engine_EhfPages then keeps its modern page material, as it does when a page
/// does not decode.
/// </summary>
public static class Engine_ClassicVista
{
    /// <summary>Marks a classic vista page material.</summary>
    public static readonly StringName VistaMeta = "xenos_vista";

    /// <summary>
    /// The page grid the material was laid on: the height grid's origin X and Z and its spacing,
    /// as a Vector3.
    /// </summary>
    public static readonly StringName GridMeta = "xenos_vista_grid";

    private static bool _reported;

    /// <summary>
    /// The classic material drawing one colour page, or null when none can be built; the caller
    /// then uses its modern page material.
    /// </summary>
    public static ShaderMaterial PageMaterial(Texture2D page)
    {
        if (page == null || !Engine_ClassicMaterial.Active)
            return null;
        if (!_reported)
        {
            _reported = true;
            GD.Print("[classic] vista pages stay on the modern page material: the title's page shader pair and its page sampler are not known");
        }
        return null;
    }

    /// <summary>
    /// The vista material's lightmapped variant, with <paramref name="lightmap"/> bound and its UV
    /// factor set so that a world position maps to lightmap UV as (position - origin) * factor, or
    /// null when the material has no such variant.
    /// </summary>
    public static ShaderMaterial Lightmapped(ShaderMaterial vista, Texture2D lightmap, Vector2 origin, Vector2 factor)
    {
        // The lightmap variant is the ambient-1 recomposition the classic terrain's passes take;
        // it binds the lightmap sampler itself.
        var lit = Engine_ClassicMaterial.WithAmbient(vista, 1, lightmap, true);
        if (lit == null)
            return null;
        // Scale in xy and offset in zw, the layout of the classic UV matrices.
        lit.SetShaderParameter("vs_g_LandscapeLightmapUVFactor",
            new Vector4(factor.X, factor.Y, -origin.X * factor.X, -origin.Y * factor.Y));
        lit.SetMeta(VistaMeta, true);
        if (vista.HasMeta(GridMeta))
            lit.SetMeta(GridMeta, vista.GetMeta(GridMeta));
        return lit;
    }
}
