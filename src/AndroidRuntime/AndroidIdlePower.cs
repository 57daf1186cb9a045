using Godot;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Saves power while nobody touches the phone: after android_idle_screen_minutes without input
/// the game is paused, the screen may turn off and the frame rate drops to <see cref="IdleFps"/>.
/// Any input wakes it. 0 minutes turns it off.
/// </summary>
public partial class AndroidIdlePower : Node
{
    /// <summary>The frame cap while idle.</summary>
    public const int IdleFps = 10;

    private static volatile bool _idle;
    private ulong _lastInput;
    // The frame cap in force when the phone went idle, given back on waking.
    private int _capBefore;

    /// <summary>Pauses the game when the phone goes idle.</summary>
    public Action? PauseNow { get; set; }

    public int ScreenMinutes { get; set; } = 10;

    /// <summary>The frame cap to use: the configured one, lowered to IdleFps while idle (0 is no cap).</summary>
    public static int FrameCap(int maxFps)
        => !_idle ? maxFps : maxFps == 0 ? IdleFps : Math.Min(maxFps, IdleFps);

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        _lastInput = Time.GetTicksMsec();
        _idle = false;
    }

    public override void _Input(InputEvent inputEvent)
    {
        _lastInput = Time.GetTicksMsec();
        if (!_idle)
            return;
        _idle = false;
        DisplayServer.ScreenSetKeepOn(true);
        Engine.MaxFps = _capBefore;
    }

    public override void _Process(double delta)
    {
        if (_idle || ScreenMinutes <= 0 || Time.GetTicksMsec() - _lastInput < (ulong)ScreenMinutes * 60_000UL)
            return;
        _idle = true;
        PauseNow?.Invoke();
        DisplayServer.ScreenSetKeepOn(false);
        _capBefore = Engine.MaxFps;
        Engine.MaxFps = FrameCap(_capBefore);
    }

    public override void _ExitTree() => _idle = false;
}
