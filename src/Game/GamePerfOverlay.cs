using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// The performance readout. F5 toggles it, and perf_overlay in the config decides whether
/// it starts shown. It shows where the frame was spent, and whether the main thread, the
/// render thread or the GPU was the thing holding the frame up.
/// </summary>
public partial class GamePerfOverlay : CanvasLayer
{
    // How often the readout refreshes. Faster is noisier and is the overlay's cost.
    private const double RefreshSeconds = 0.25;

    // Gap from the top-left of the safe area.
    private static readonly Vector2 Inset = new(12, 12);

    // One scratch buffer, reused for every refresh.
    private readonly StringBuilder _text = new(768);
    private Label _label;
    private PanelContainer _panel;
    private double _sinceRefresh;
    private bool _measuring;

    public override void _Ready()
    {
        // Above anything else that sits on a layer of its own.
        Layer = 128;
        // Still reads when everything else has stopped.
        ProcessMode = ProcessModeEnum.Always;

        var panel = new PanelContainer { Position = Inset, MouseFilter = Control.MouseFilterEnum.Ignore };
        _panel = panel;
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0, 0, 0, 0.6f),
            ContentMarginLeft = 10,
            ContentMarginRight = 10,
            ContentMarginTop = 6,
            ContentMarginBottom = 6
        };
        style.SetCornerRadiusAll(4);
        panel.AddThemeStyleboxOverride("panel", style);

        _label = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        _label.AddThemeFontSizeOverride("font_size", 15);
        _label.AddThemeColorOverride("font_color", new Color(0.92f, 0.95f, 0.92f));
        _label.AddThemeConstantOverride("outline_size", 3);
        _label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        panel.AddChild(_label);
        AddChild(panel);

        // The config is read once. A missing key leaves the readout hidden.
        Visible = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "perf_overlay", false);
    }

    public override void _Input(InputEvent @event)
    {
        // Key repeats are ignored, so holding F5 does not make the readout flicker on and off.
        if (@event is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.F5)
        {
            Toggle();
            // Consuming the press keeps F5 from reaching any other node.
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Shows or hides the readout (F5).</summary>
    public void Toggle()
    {
        Visible = !Visible;
        _sinceRefresh = RefreshSeconds; // refresh now rather than in a quarter second
        PlaceInSafeArea(GetViewport());
    }

    public override void _Process(double delta)
    {
        if (!Visible || _label == null) return;

        Viewport viewport = GetViewport();
        // Tracking starts the first time the readout is drawn, so an overlay that stays hidden
        // never asks for render timings. Hiding it again does not stop the tracking.
        if (!_measuring)
        {
            Engine_RenderStats.Track(viewport);
            _measuring = true;
        }

        _sinceRefresh += delta;
        if (_sinceRefresh < RefreshSeconds) return;
        // This resets to zero rather than subtracting the interval, so one long frame gives a
        // single refresh and no burst of catch-up refreshes.
        _sinceRefresh = 0;

        PlaceInSafeArea(viewport);
        _label.Text = Compose(viewport);
    }

    // Keep clear of a notch / rounded corner reported by GetDisplaySafeArea.
    private void PlaceInSafeArea(Viewport viewport)
    {
        if (_panel == null) return;
        Rect2I safe = DisplayServer.GetDisplaySafeArea();
        Vector2I win = DisplayServer.WindowGetSize();
        Vector2 view = viewport.GetVisibleRect().Size;
        // A minimised or zero-sized window would make the scale below divide by zero.
        if (win.X <= 0 || win.Y <= 0)
        {
            _panel.Position = Inset;
            return;
        }

        Vector2I offset = SafeAreaOffset(safe, new Rect2I(DisplayServer.WindowGetPosition(), win));
        // Window pixels to viewport units.
        Vector2 scale = new(view.X / win.X, view.Y / win.Y);
        _panel.Position = Inset + new Vector2(offset.X * scale.X, offset.Y * scale.Y);
    }

    // The safe area's offset in window-local pixels, and never off the window.
    internal static Vector2I SafeAreaOffset(Rect2I safe, Rect2I window)
    {
        if (safe.Size.X <= 0 || safe.Size.Y <= 0 || window.Size.X <= 0 || window.Size.Y <= 0)
            return Vector2I.Zero; // nothing reported
        // Clipping keeps a safe area that reaches past the window from pushing the panel off it.
        // For example, a 1920x1080 window at (100,50) with a safe area starting at (100,80) gives
        // an offset of (0,30).
        Rect2I clipped = window.Intersection(safe);
        if (clipped.Size.X <= 0 || clipped.Size.Y <= 0) return Vector2I.Zero;
        return clipped.Position - window.Position;
    }

    private string Compose(Viewport viewport)
    {
        (double frame, double worstFrame) = Engine_FramePhases.Get("frame_total");
        double process = Engine_FramePhases.Get("process_total").Item1;
        double draw = Engine_FramePhases.Get("draw").Item1;
        double loop = Engine_FramePhases.Get("ent.loop").Item1;
        Engine_RenderStats.Sample render = Engine_RenderStats.Of(viewport);
        // The render thread's cost is the viewport's sampled CPU time plus the server's frame
        // setup time.
        double renderCpu = render.CpuMs + RenderingServer.GetFrameSetupTimeCpu();
        double gpu = render.GpuMs;

        double fps = Engine.GetFramesPerSecond();
        double draws = Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        double prims = Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame);
        // Bytes become MiB here, and the /1024 below shows them as GB.
        double videoMb = Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0;
        double assetsMb = (Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed)
            + Performance.GetMonitor(Performance.Monitor.RenderBufferMemUsed)) / 1048576.0;

        _text.Clear();
        if (GameWhereabouts.Current is { } place) _text.Append(place.DisplayName).Append('\n');
        _text.Append($"{fps:0} fps   {frame:0.0} ms  (peak {worstFrame:0})\n");
        foreach (string disk in Engine_DeviceClocks.Format(Engine_DeviceClocks.Read("/")))
            _text.Append(disk).Append('\n');
        _text.Append($"main  {process:0.0} ms   entities {loop:0.0}   waiting on render {draw:0.0}\n");
        _text.Append($"render cpu {renderCpu:0.0} ms   gpu {gpu:0.0} ms   ");
        _text.Append(Bound(process, renderCpu, gpu)).Append('\n');
        // Primitives are shown in millions, so 2,400,000 reads as 2.4 M.
        _text.Append($"draws {draws:0}   prims {prims / 1e6:0.0} M   vram {videoMb / 1024.0:0.00} GB (assets {assetsMb / 1024.0:0.00})\n");
        // These are running totals for the whole process, not per refresh. The pause time covers
        // every collection, while the count is generation 2 only.
        _text.Append($"gc gen2 {GC.CollectionCount(2)}   pause {GC.GetTotalPauseDuration().TotalMilliseconds / 1000.0:0.0} s total");
        if (Engine_GpuPasses.Available && Engine_GpuPasses.Report().TryGetValue("passes", out object passes)
            && passes is List<Dictionary<string, object>> list)
        {
            // Only the heavy ones: passes of at least a fifth of a millisecond, worst first.
            var worst = new List<(string Name, double Ms)>();
            foreach (Dictionary<string, object> pass in list)
            {
                // The "total" entry is skipped because the header line shows the total.
                if (pass["pass"] is not string name || name == "total") continue;
                object average = pass["avgMs"];
                // Only a boxed double qualifies. An average stored as any other numeric type is
                // dropped.
                if (average is double ms && ms >= 0.2) worst.Add((name, ms));
            }
            worst.Sort((a, b) => b.Ms.CompareTo(a.Ms));
            _text.Append($"\ngpu passes (total {Engine_GpuPasses.LastTotalMs:0.0} ms)");
            for (int i = 0; i < worst.Count && i < 6; i++)
                _text.Append($"\n  {worst[i].Ms,5:0.0}  {worst[i].Name}");
        }
        else _text.Append("\ngpu passes: set gpu_profile = true");
        return _text.ToString();
    }

    // Which side is the one holding the frame up.
    private static string Bound(double main, double renderCpu, double gpu)
    {
        // Ties go to the GPU first, then to the render thread. With main at 8, render at 8 and GPU
        // at 5, the result is render-thread-bound.
        if (gpu >= renderCpu && gpu >= main) return "[GPU-bound]";
        return renderCpu >= main ? "[render-thread-bound]" : "[main-thread-bound]";
    }
}
