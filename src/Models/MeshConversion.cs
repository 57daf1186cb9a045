namespace Peldelix.Mods;

/// <summary>
/// The outcome of turning one mod's glTF model cover into the game's mesh: the path it covers, the
/// mod, and either the size of the converted mesh or why it failed.
/// </summary>
public sealed class MeshConversion
{
    public string Target { get; set; } = string.Empty;
    public string Mod { get; set; } = string.Empty;
    public string? Error { get; set; }
    public int VertexCount { get; set; }
    public int TriangleCount { get; set; }

    public bool Ok => Error == null;
}
