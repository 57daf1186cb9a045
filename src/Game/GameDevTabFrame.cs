/*
 * Builds a developer panel for frame timing: a graph, a numeric readout and a list of the worst
 * frames. The constructor registers four graph lines, and Tick pushes one value per line on each
 * call in that same order: whole frame, main thread, render CPU and GPU. Tick also starts
 * render-stat tracking for the game viewport on its first call, guarded by _measuring. Refresh
 * rebuilds both text readouts from the same stats and phase timings, reusing one StringBuilder for
 * both.
 */
using Godot;

namespace Peldelix.Game;

public partial class GameDevTabFrame : GameDevTab
{
    public override string Title => "Frame";

    private readonly GameDevGraph _graph = new();
    private readonly Label _numbers = Readout();
    private readonly Label _hitches = Readout();
    private readonly System.Text.StringBuilder _text = new(1024);

    private bool _measuring;

    public GameDevTabFrame()
    {
        var android = Peldelix.Core.Engine_Platform.IsAndroid;
        // A single budget marker whose millisecond value and fps label both depend on whether the
        // platform is Android.
        _graph.Budgets = new[]
        {
            ((float)Peldelix.Core.Engine_PresentationPolicy.BudgetMs(android),
                $"{Peldelix.Core.Engine_PresentationPolicy.TargetFps(android)} fps target"),
        };
        // The order of these lines must match the argument order of _graph.Push in Tick, or values
        // land on the wrong colours.
        _graph.Lines.Add(new() { Name = "frame", Colour = new(1f, 1f, 1f) });
        _graph.Lines.Add(new() { Name = "main", Colour = new(0.45f, 0.80f, 1f) });
        _graph.Lines.Add(new() { Name = "render cpu", Colour = new(1f, 0.75f, 0.3f) });
        _graph.Lines.Add(new() { Name = "gpu", Colour = new(0.5f, 1f, 0.5f) });

        AddChild(_numbers);
        Section("Frame time — newest on the right");
        AddChild(_graph);
        Section("Worst frames (over 25 ms), with the phases that ran in them");
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        scroll.AddChild(_hitches);
        AddChild(scroll);
    }

    public override void Tick(double delta)
    {
        var viewport = GameViewportNode;
        // Tracking is started only once, with whatever viewport is current at the first Tick.
        if (!_measuring) { Peldelix.Core.Engine_RenderStats.Track(viewport); _measuring = true; }
        var stats = Peldelix.Core.Engine_RenderStats.Of(viewport);
        // delta is in seconds, so 0.0167 becomes 16.7 ms to sit on the same scale as the phase
        // timings.
        _graph.Push(
            (float)(delta * 1000),
            (float)Peldelix.Core.Engine_FramePhases.Last("process_total"),
            (float)(stats.CpuMs + RenderingServer.GetFrameSetupTimeCpu()),
            (float)stats.GpuMs);
    }

    public override void Refresh()
    {
        var stats = Peldelix.Core.Engine_RenderStats.Of(GameViewportNode);
        var (frameMs, framePeak) = Peldelix.Core.Engine_FramePhases.Get("frame_total");
        var (mainMs, mainPeak) = Peldelix.Core.Engine_FramePhases.Get("process_total");
        var (waitMs, _) = Peldelix.Core.Engine_FramePhases.Get("draw");
        var (entityMs, _) = Peldelix.Core.Engine_FramePhases.Get("ent.loop");
        // Render CPU time adds the rendering server's frame setup time to the viewport's CPU time,
        // the same sum Tick graphs.
        var renderCpu = stats.CpuMs + RenderingServer.GetFrameSetupTimeCpu();
        var gpu = stats.GpuMs;
        // GPU wins every tie, then render CPU beats main on a tie: gpu 8, render 8, main 5 gives
        // GPU-bound; gpu 4, render 6, main 6 gives render-thread-bound.
        var limit = gpu >= renderCpu && gpu >= mainMs ? "GPU-bound"
            : renderCpu >= mainMs ? "render-thread-bound" : "main-thread-bound";

        _text.Clear();
        if (GameWhereabouts.Current is { } place) _text.Append(place.DisplayName).Append('\n');
        _text.Append($"{Godot.Engine.GetFramesPerSecond(),4:0} fps    " +
            $"frame {frameMs,6:0.00} ms (peak {framePeak:0.0})    {limit}\n");
        _text.Append($"main   {mainMs,6:0.00} ms (peak {mainPeak:0.0})   " +
            $"entities {entityMs:0.00}   waiting on render {waitMs:0.00}\n");
        _text.Append($"render cpu {renderCpu,6:0.00} ms   gpu {gpu,6:0.00} ms   " +
            $"{Peldelix.Core.Engine_PresentationPolicy.BudgetLabel(Peldelix.Core.Engine_Platform.IsAndroid)}\n");
        // Primitive counts are shown in millions, so 2,500,000 reads as 2.5 M.
        _text.Append($"draws  visible {stats.VisibleCalls,6}   shadow {stats.ShadowCalls,6}   " +
            $"objects {stats.VisibleObjects}   prims {stats.VisiblePrims / 1e6:0.0} M");
        _numbers.Text = _text.ToString();

        _text.Clear();
        // The loop holds a lock on the collection object itself, which only excludes code that
        // locks that same object.
        lock (Peldelix.Core.Engine_FramePhases.Hitches)
        foreach (var h in Peldelix.Core.Engine_FramePhases.Hitches)
        {
            _text.Append($"{h.TotalMs,7:0.0} ms  {h.Phases}");
            // The gap part is added only for hitches that recorded one.
            if (h.Gap.Length != 0) _text.Append($"   | gap {h.Gap}");
            _text.Append('\n');
        }
        // An empty builder means the loop saw no hitches.
        _hitches.Text = _text.Length == 0 ? "none caught yet" : _text.ToString();
    }
}
