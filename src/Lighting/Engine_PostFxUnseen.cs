using Peldelix.Core;

namespace Peldelix.Lighting;

/// <summary>
/// Whether the PostFX chain is skipped this frame. It is skipped when the
/// config switch is off or its route cannot be used. The check only applies
/// on Android - see <see cref="Now"/>.
/// </summary>
public static class Engine_PostFxUnseen
{
    /// <summary>True on Android when the chain is off or its route is not usable.</summary>
    public static bool Now => Engine_Platform.IsAndroid && Skips(Engine_PostFxParams.Enabled, Engine_PostFxRoute.Current);

    /// <summary>Platform-independent form of <see cref="Now"/>.</summary>
    public static bool Skips(bool chainEnabled, Engine_PostFxRoute.State route)
        => !chainEnabled || route != Engine_PostFxRoute.State.Usable;
}
