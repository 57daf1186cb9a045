namespace Peldelix.Entities;

/// <summary>
/// Facts for the first-person perspective: which player an address is and
/// whether that player's head should be hidden.
/// </summary>
public static class Engine_FirstPersonView
{
    /// <summary>Camera mode for first person.</summary>
    public const int FirstPersonMode = 8;

    /// <summary>
    /// Port 1 = player one, 2 = player two, 0 = someone else, measured by
    /// address.
    /// </summary>
    public static int PlayerOf(uint address, uint playerOne, uint playerTwo)
        => address == 0 ? 0 : address == playerOne ? 1 : address == playerTwo ? 2 : 0;

    /// <summary>Whether a body should read hidden: its owner is in first person.</summary>
    public static bool HeadHidden(int player, int cameraMode)
        => (player == 1 || player == 2) && cameraMode == FirstPersonMode;

    /// <summary>
    /// Player two maps to 1. Player one, 0 and any other value map to 0.
    /// </summary>
    public static int OwnView(int player) => player == 2 ? 1 : 0;
}
