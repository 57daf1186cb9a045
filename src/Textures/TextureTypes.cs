/*
 * Declares an upscaler contract over Godot images and enums for texture cache cost, filtering,
 * formats, priority, semantics and upload kind.
 */
using Godot;

namespace Peldelix.Textures;

public interface ITexUpscaler
{
    string Id { get; }

    /// <summary>
    /// Follows the Try pattern: the bool reports success, and C# requires result to be assigned on
    /// every return path, including when it returns false.
    /// </summary>
    bool TryUpscale(Image source, TexFilterClass filter, int scale, out Image result);
}

public enum TexCacheCost : byte
{
    Decoded,
    Derived,
    Enhanced,
}

public enum TexFilterClass
{
    None,
    Perceptual,
    NormalAware,
    Scalar,
}

/// <summary>
/// Values are explicit and have gaps, so default(TexPixelFormat) is 0, which names no member.
/// </summary>
public enum TexPixelFormat
{
    A8R8G8B8 = 2,
    X8R8G8B8 = 4,
    Dxt1 = 35,
    Dxt5 = 39,
    Dxn = 40,
    Bc4 = 100,
}

public enum TexPriority
{
    Ui,
    Scene,
    Level,
    Background,
}

public enum TexSemantic
{
    Unknown,
    Albedo,
    Normal,
    Specular,
    SelfIllumination,
    EnvironmentMap,
    Ui,
    Orm,
}

public enum TexSurfaceFormat
{
    Unsupported,
    Bc1,
    Bc3,
    Bc4,
    Bc5,
    Rgba8,
}

public enum TextureUploadKind
{
    Create2D,
    Replace2D,
    Layer,
}
