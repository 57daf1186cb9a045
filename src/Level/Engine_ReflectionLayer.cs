using Godot;

namespace Peldelix.Level;

/// <summary>
/// Render-layer masks for mirror and water reflections.
/// </summary>
public static class Engine_ReflectionLayer
{
    /// <summary>The render layer, counted from 1, that reflected geometry sits on.</summary>
    public const int Layer = 16;

    /// <summary>
    /// Godot counts render layers from 1, so layer 16 is bit 15 and Mask is 0x8000.
    /// </summary>
    public const uint Mask = 1U << (Layer - 1);

    /// <summary>
    /// The reflection layer together with layer 1.
    /// </summary>
    public const uint ReflectedLayers = Mask | (1U << 0);

    /// <summary>Whether a mirror sees the reflection layer alone.</summary>
    public static bool FollowGuest = true;

    /// <summary>
    /// The cull mask of a mirror camera: the reflection layer alone while following the guest,
    /// otherwise every layer but 2, 25 and 26.
    /// </summary>
    public static uint MirrorCullMask => FollowGuest ? Mask : 0xFCFFFFFDu;

    /// <summary>A caster's layers with the reflection layer removed.</summary>
    public static uint CasterMask(uint mask) => mask & ~Mask;
}
