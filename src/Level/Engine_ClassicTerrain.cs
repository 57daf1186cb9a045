using System.Collections.Generic;
using Godot;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// The main terrain on the title's own landscape shaders (the LANDSCAPEMATERIAL pair of the classic
/// shader library): one mesh per patch of the .ehf's chunk draw table, each carrying its classic
/// layer passes as surface materials. A pass may state its lightmap cell size in metres under
/// <see cref="CellSizeMeta"/>; the lightmap binding reads 0.5 m where it is absent.
///
/// No file in the repository states the landscape shaders' vertex stream, nor which of the chunk
/// layers' textures, weight masks and scales go into which of their samplers (vs_s16 to vs_s18,
/// ps_g_DiffuseTextureSampler ...) and constants. <see cref="TryBuild"/> therefore checks what it
/// can and then fails, naming that; the level keeps the modern splat terrain, as it does for any
/// other failure here.
/// </summary>
public static class Engine_ClassicTerrain
{
    /// <summary>A landscape pass's lightmap cell size in metres, as a float.</summary>
    public static readonly StringName CellSizeMeta = "xenos_landscape_cell_size";

    private const string Family = "LANDSCAPEMATERIAL";

    /// <summary>
    /// Builds the classic patches of the grid named <paramref name="name"/>, or returns false with
    /// the reason in <paramref name="error"/>.
    /// </summary>
    public static bool TryBuild(byte[] ehf, GhfHeights grid, string name, out List<ArrayMesh> chunks, out string error)
    {
        chunks = null;
        if (Engine_ClassicShaders.FindEntry("VSHADER", Family, System.Array.Empty<string>()).Length == 0
            || Engine_ClassicShaders.FindEntry("PSHADER", Family, System.Array.Empty<string>()).Length == 0)
        {
            error = $"no {Family} pair in the shader library";
            return false;
        }
        if (grid == null || grid.Width < 2 || grid.Height < 2)
        {
            error = "no height grid";
            return false;
        }
        // A parse failure returns the parser's own error text unchanged.
        if (!Engine_EhfBody.TryParse(ehf, out EhfParsedBody body, out error))
            return false;
        if (body.Chunks.Count == 0)
        {
            error = "the .ehf has no chunk draw table";
            return false;
        }
        error = $"{name}: {body.Chunks.Count} chunk(s), but the {Family} shaders' vertex stream and sampler bindings are not known";
        return false;
    }
}
