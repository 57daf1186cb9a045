using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

public sealed class SwfFillMesh
{
    /// <summary>1-based index into parent shape's <see cref="SwfShape.FillStyles"/>.</summary>
    public required int FillStyle { get; init; }

    /// <summary>Triangle list.</summary>
    public required Vector2[] Vertices { get; init; }

    /// <summary>
    /// 7 vertices give 2 triangles; leftover vertices are ignored.
    /// </summary>
    public int TriangleCount => Vertices.Length / 3;
}
