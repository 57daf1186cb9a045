using Godot;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Core;

/// <summary>
/// Opens one Godot frame before ordinary node logic. `_Ready` places the node
/// first in process order and hooks the RenderingServer's pre- and post-draw
/// signals. `_Process` pumps worker GPU uploads and samples the guest state
/// that later code observes this frame.
/// </summary>
public sealed partial class Engine_FrameStartNode : Node
{
    public override void _Ready()
    {
        // The lowest priority runs this _Process before every other node's, so the guest sample
        // taken below is what the rest of the frame reads.
        ProcessPriority = int.MinValue;
        Engine_ServerSyncs.MarkMainThread();
        RenderingServer.Singleton.FramePreDraw += Engine_ServerSyncs.MarkDrawBegin;
        RenderingServer.Singleton.FramePreDraw += Engine_FramePhases.MarkPreDraw;
        RenderingServer.Singleton.FramePostDraw += Engine_ServerSyncs.MarkDrawEnd;
        RenderingServer.Singleton.FramePostDraw += Engine_FramePhases.MarkDrawEnd;
    }

    public override void _Process(double delta)
    {
        Engine_ServerSyncs.BeginMainFrameUploadBudget();
        Engine_FramePhases.MarkFrameStart();
        // While the load cover is shown, each pump takes eight uploads instead of four.
        using (Engine_FramePhases.Measure("gpu_upload_pump"))
            Engine_ServerSyncs.PumpWorkerGpuUploads(Engine_ServerSyncs.LoadCoverActive ? 8 : 4);
        Engine_GpuPasses.Sample();
        Engine_RenderStats.SampleFrame();
        double ticks = Time.GetTicksUsec();
        // Sample the guest once, then read pause state and sim clock from
        // that same sample.
        HostBridge.SampleGuestFrame();
            var paused = HostBridge.GetPauseState() is { } state
                && Engine_StatedPause.StatesPause(state.ScreenId);
        Engine_StatedPause.BeginFrame(paused);
        // NaN means no sim clock was sampled this frame.
        var simSeconds = HostBridge.LastSampledSimClock is { } sampled
        ? sampled.Item1 : double.NaN;

        if (Engine_TickClock.UseStatedClock)
            Engine_TickClock.ObserveStatedClock(simSeconds, ticks);
        Engine_DrawnFrame.BeginFrame((ulong)ticks, simSeconds);
        // Frame zero always counts as restated.
        if (Engine_GuestFrame.Changed || Engine_GuestFrame.Frame == 0)
            Engine_DrawnFrame.NoteRestated();
        // The stated clock is observed before the tick clock's BeginFrame.
        Engine_TickClock.BeginFrame(ticks);
    }
}
