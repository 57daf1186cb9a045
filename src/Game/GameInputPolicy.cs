namespace Peldelix.Game;

/// <summary>The front-end and host state a physical button's route is decided from.</summary>
internal readonly record struct GameInputButtonRoute(
    bool FrontEndFound,
    uint FrontEndScreen,
    uint FrontEndState,
    uint PauseScreen,
    uint Modal,
    uint Mode,
    uint Tab,
    uint HostFlags);

/// <summary>Physical-input ownership for the game.</summary>
internal sealed record GameInputDevicePolicy(
    bool CapturePhysicalButtons,
    bool WindowFocused,
    IReadOnlyList<int> Connected,
    Func<int, bool> Known,
    GameInputButtonRoute Route);
