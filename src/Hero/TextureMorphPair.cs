namespace Peldelix.Hero;

/// <summary>
/// One texture morph from the game database: while its morph type weighs in, the texture
/// MorphTextureHash is laid over (or swapped for) OriginalTextureHash on the given layer.
/// </summary>
public sealed class TextureMorphPair
{
    public uint MorphType { get; init; }

    public uint OriginalTextureHash { get; init; }

    public uint MorphTextureHash { get; init; }

    /// <summary>
    /// Lower layers are applied first.
    /// </summary>
    public int Layer { get; init; }

    public TextureMorphBlend Blend { get; init; }
}

/// <summary>
/// A texture morph active for the current stats, with the weight its morph type has there.
/// </summary>
public sealed class TextureMorphEntry
{
    public uint MorphHash { get; init; }

    public int Layer { get; init; }

    public float Weight { get; init; }

    public TextureMorphBlend Blend { get; init; }
}
