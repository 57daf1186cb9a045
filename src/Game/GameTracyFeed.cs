using System;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using static Peldelix.Core.Engine_FramePhases;

namespace Peldelix.Game
{
    /// <summary>
    /// Feeds the Tracy client from HOST process state: Godot's built-in process monitors, the managed heap, the FramePhases live counters
    /// (memory/render/pipeline figures), the GC delta between frames and the main viewport's render stats, all emitted as trace plots.
    /// Dormant unless the trace capture is live — Live gates everything, and the per-frame work is a handful of Performance queries and
    /// trace plot calls.
    /// </summary>
    public partial class GameTracyFeed : Node
    {
        private bool _haveWas;
        private double _sinceBusy;
        private FrameCounters _was;
        public override void _Ready()
        {
            Engine_RenderStats.Track(GetTree().Root);
        }
        public override void _Process(double delta)
        {
            // Dropping the baseline while tracing is off makes the first live frame only record
            // counters, so deltas never span the untraced gap.
            if (!HostTracy.Live) { _haveWas = false; return; }
            // Monitor times are in seconds, so they are scaled to milliseconds.
            Plot("Godot: process ms", Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000);
            Plot("Godot: physics ms", Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000);
            Plot("Godot: navigation ms", Performance.GetMonitor(Performance.Monitor.TimeNavigationProcess) * 1000);
            Plot("Godot: objects", Performance.GetMonitor(Performance.Monitor.ObjectCount));
            Plot("Godot: orphan nodes", Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount));
            Plot("Godot: physics active", Performance.GetMonitor(Performance.Monitor.Physics3DActiveObjects));
            Plot("Godot: static memory MB", Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576.0);
            Plot("Godot: audio latency ms", Performance.GetMonitor(Performance.Monitor.AudioOutputLatency) * 1000);
            Plot(".NET: managed heap MB", GC.GetTotalMemory(false) / 1048576.0);
            // FramePhases live figures (render / counters — host Peldelix_FramePhases.cs): would otherwise be missing from traces, cheap enough per frame
            var c = LatestCounters;
            Plot("Godot: video memory MB", c.VideoMemMB);
            Plot("Godot: texture memory MB", c.TextureMemMB);
            Plot("Godot: buffer memory MB", c.BufferMemMB);
            Plot("Godot: objects drawn", c.ObjectsDrawn);
            Plot("Godot: primitives", c.Primitives);
            Plot("Godot: nodes", c.Nodes);
            Plot("Godot: resources", c.Resources);
            if (_haveWas)
            {
                // Pipeline counts are summed across kinds, so the difference is new compilations
                // since last frame, e.g. 120 then 123 plots 3.
                var Cp = c.PipelinesCanvas + c.PipelinesMesh + c.PipelinesSurface + c.PipelinesDraw + c.PipelinesSpecialization;
                var Wp = _was.PipelinesCanvas + _was.PipelinesMesh + _was.PipelinesSurface + _was.PipelinesDraw + _was.PipelinesSpecialization;
                Plot("Godot: pipeline compilations", Cp - Wp);
                Plot(".NET: GC gen0", c.Gen0 - _was.Gen0); Plot(".NET: GC gen1", c.Gen1 - _was.Gen1); Plot(".NET: GC gen2", c.Gen2 - _was.Gen2);
                Plot(".NET: GC pause ms", c.GcPauseMs - _was.GcPauseMs);
            }
            // This is stored after the deltas so the next frame compares against this one.
            _was = c; _haveWas = true;
            var s = Engine_RenderStats.Of(GetTree().Root);
            // Viewport figures are plotted only on frames where a sample was taken.
            if (s.Sampled)
            {
                Plot("Godot: main viewport CPU ms", s.CpuMs);
                Plot("Godot: main viewport GPU ms", s.GpuMs);
                Plot("Godot: draw calls", s.VisibleCalls);
                Plot("Godot: shadow draw calls", s.ShadowCalls);
            }
            _sinceBusy += delta;
            if (_sinceBusy >= 1)
            {
                // Resetting to zero drops the overshoot past one second, so the busy figure is
                // sampled at most once per accumulated second.
                _sinceBusy = 0;
                double busy = Engine_RenderStats.RenderThreadBusy();
                // A non-finite reading is skipped rather than plotted.
                if (double.IsFinite(busy)) Plot("Godot: render thread busy %", busy * 100);
            }
        }
        private static void Plot(string name, double value) => HostBridge.TracePlot(name, value);
    }
}
