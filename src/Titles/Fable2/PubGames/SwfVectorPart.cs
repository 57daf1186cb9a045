using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// One displayable object off the display list: a shape's art, or a bitmap advertised as a shape's fill.
/// </summary>
public sealed class SwfVectorPart
{
    /// <summary>
    /// Mesh and Vertices must be set. Texture, Colours and Uvs may be left null.
    /// </summary>
    public required ArrayMesh Mesh { get; init; }
    public Texture2D Texture { get; init; }
    public bool Repeat { get; init; }

    /// <summary>First fill index.</summary>
    public int FirstFill { get; init; }

    /// <summary>
    /// The path vertices every UV was derived from, kept so a later pass can rewrite the UVs against a
    /// sampler's true pixel size rather than the one its fill advertised.
    /// </summary>
    public required Vector2[] Vertices { get; init; }

    /// <summary>Per-vertex colours for a smooth gradient; null when the part is a flat fill or a bitmap.</summary>
    public Color[] Colours { get; init; }

    /// <summary>Bitmap texture coordinates, one per vertex, when the part marries a pattern to a shape.</summary>
    public Vector2[] Uvs { get; init; }
}
