using Godot;
using Peldelix.Core;

namespace Peldelix.Game;

/// <summary>
/// The shader warm-up behind the startup screen: before the guest boots, the screen is held while
/// the pipelines Godot is compiling finish, so pipeline compilation does not stall the main thread
/// during guest boot. The config's shader_warmup_enabled (on by default) turns it off, and then
/// the warm-up is done at once. The startup screen itself also carries the boot's status lines
/// (SetStatus) and stays up until the caller releases it.
/// </summary>
public static partial class Engine_ShaderWarmup
{
    public const string ConfigKey = "shader_warmup_enabled";

    // Frames in a row with no new pipeline compile before the warm-up counts as done.
    const int QuietFrames = 30;

    // The longest the warm-up holds the boot, in milliseconds.
    const ulong LimitMs = 60_000;

    static CanvasLayer _screen;
    static Label _status;
    static Node _warming;
    static ulong _startedMs;
    static double _compiles = -1;
    static int _quiet;

    /// <summary>Whether the warm-up is over (or was never asked for).</summary>
    public static bool Done { get; private set; } = true;

    /// <summary>
    /// Starts the warm-up under <paramref name="host"/> and puts the startup screen up. The
    /// directory is the game data being booted, or null where no guest boots from it.
    /// </summary>
    public static void Begin(Node host, string directory)
    {
        if (!Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), ConfigKey, true))
        {
            Done = true;
            return;
        }
        Done = false;
        _startedMs = Time.GetTicksMsec();
        _compiles = -1;
        _quiet = 0;
        BeginStartupScreen(host, "Preparing shaders...");
        _warming = new WarmupNode { Name = "ShaderWarmup" };
        host.AddChild(_warming);
        GD.Print($"[shader-warmup] holding the boot of {directory ?? "the game"} until pipeline compiles settle");
    }

    /// <summary>Puts the startup screen up under <paramref name="host"/> with a first status line.</summary>
    public static void BeginStartupScreen(Node host, string status)
    {
        if (_screen == null || !GodotObject.IsInstanceValid(_screen))
        {
            _screen = new CanvasLayer { Name = "StartupScreen", Layer = 100 };
            var backdrop = new ColorRect { Color = Colors.Black };
            backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _screen.AddChild(backdrop);
            _status = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _status.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _screen.AddChild(_status);
            host.AddChild(_screen);
        }
        SetStatus(status);
        ShowStartupScreen(true, true);
    }

    /// <summary>The status line the startup screen shows.</summary>
    public static void SetStatus(string status)
    {
        if (_status != null && GodotObject.IsInstanceValid(_status)) _status.Text = status;
    }

    /// <summary>Shows or hides the startup screen, and with it or without it its status line.</summary>
    public static void ShowStartupScreen(bool up, bool withStatus)
    {
        if (_screen == null || !GodotObject.IsInstanceValid(_screen)) return;
        _screen.Visible = up;
        if (_status != null && GodotObject.IsInstanceValid(_status)) _status.Visible = withStatus;
    }

    /// <summary>Takes the startup screen down for good.</summary>
    public static void ReleaseScreen()
    {
        if (_screen != null && GodotObject.IsInstanceValid(_screen)) _screen.QueueFree();
        _screen = null;
        _status = null;
    }

    /// <summary>
    /// One frame of the warm-up: done once the pipeline compile counts have stood still for
    /// QuietFrames frames, or once the limit has passed.
    /// </summary>
    static void Step()
    {
        double compiles = Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface)
            + Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSpecialization)
            + Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw);
        _quiet = compiles == _compiles ? _quiet + 1 : 0;
        _compiles = compiles;
        bool limit = Time.GetTicksMsec() - _startedMs >= LimitMs;
        if (_quiet < QuietFrames && !limit) return;
        Done = true;
        GD.Print($"[shader-warmup] done after {Time.GetTicksMsec() - _startedMs} ms ({compiles:0} pipeline compiles)"
            + (limit ? ", at the limit" : ""));
        if (_warming != null && GodotObject.IsInstanceValid(_warming)) _warming.QueueFree();
        _warming = null;
    }

    sealed partial class WarmupNode : Node
    {
        public override void _Process(double delta)
        {
            if (!Done) Step();
        }
    }
}
