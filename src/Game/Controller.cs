namespace Peldelix.Game;

/// <summary>One complete controller packet.</summary>
public sealed record GameControllerPacket(int Pad, bool Connected, uint Buttons,
    uint LeftTrigger, uint RightTrigger, int LeftX, int LeftY, int RightX, int RightY)
{
    // Optional physical-controller publication carried alongside the packet.
    internal GameControllerPhysicalPublication? Physical { get; init; }

}
/// <summary>
/// Routes controller packets to whichever input handler currently owns them.
/// </summary>
public static class GameControllerTransport
{
    /// <summary>
    /// Devices count as focused only when the application is enabled and its window has focus.
    /// </summary>
    public static bool DevicesHaveFocus(bool applicationEnabled, bool windowFocused)
    {
        return applicationEnabled && windowFocused;
    }

    /// <summary>
    /// Publish one normalized game-controller packet to the owner sink, or to the native
    /// fallback when there is no owner.
    /// </summary>
    public static void Publish(GameControllerPacket packet,
        System.Action<GameControllerPacket> ownerSink,
        System.Action<GameControllerPacket> nativeFallback)
    {
        // A non-null owner always wins. If both are null, invoking the sink throws
        // NullReferenceException.
        var sink = ownerSink ?? nativeFallback;
        sink(packet);
    }
}
