using System;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Render options for one SWF frame.
/// </summary>
public sealed class SwfRasterizeOptions
{
    public int Width { get; init; } = 512;
    public int Height { get; init; } = 512;
    /// <summary>
    /// Defaults to fully transparent, so pixels left unpainted stay clear in the image.
    /// </summary>
    public Color Background { get; init; } = new(0f, 0f, 0f, 0f);

    /// <summary>Supersampling factor for antialiasing.</summary>
    public int Supersample { get; init; } = 2;

    /// <summary>Resolves a DefineBits* character id to its Godot image, null if absent.</summary>
    public Func<int, Image> BitmapResolver { get; init; }
}
