using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Host;
using Peldelix.Physics;

namespace Peldelix.Core;

/// <summary>
/// Closes a frame after ordinary node logic. `_Process` ends the host
/// time-base read window, pumps worker GPU uploads, lands cloth and marks the
/// frame's end; `MarkDeferredEnd` follows after Godot's deferred-call queue.
/// </summary>
public sealed partial class Engine_FrameEndNode : Node
{
    /// <summary>
    /// Cached so each frame's CallDeferred reuses one StringName instead of building a new one.
    /// </summary>
    private static readonly StringName DeferredMark = new StringName("MarkDeferredEnd");

    public override void _Ready()
    {
        // The highest priority runs this _Process after every other node's.
        ProcessPriority = int.MaxValue;
    }

    /// <summary>
    /// Called deferred from <see cref="_Process"/>, so it marks the point after
    /// the frame's deferred calls have run.
    /// </summary>
    public void MarkDeferredEnd()
    {
        Engine_FramePhases.MarkDeferredEnd();
    }

    public override void _Process(double delta)
    {
        HostBridge.EndTimeBaseReadWindow();
        Engine_ServerSyncs.NotifyMainFrameTick();

        // The end-of-frame pump takes a larger batch: twelve under the load cover, six otherwise.
        using (Engine_FramePhases.Measure("gpu_upload_pump_end"))
            Engine_ServerSyncs.PumpWorkerGpuUploads(Engine_ServerSyncs.LoadCoverActive ? 12 : 6, false);

        using (Engine_FramePhases.Measure("cloth_land"))
        {
            // Android lands cloth at pre-draw instead.
            if (!AndroidClothLand.AtPreDraw)
                Engine_ClothBody.LandAll();
        }

        Engine_FramePhases.MarkFrameEnd();
        CallDeferred(DeferredMark);
    }

}
