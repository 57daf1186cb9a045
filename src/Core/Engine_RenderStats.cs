using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;

namespace Peldelix.Core
{
    /// <summary>
    /// Per-viewport render cost, sampled on the render thread between frames and republished for the main
    /// thread to read cheaply.
    ///
    /// Deferring the <c>RenderingServer.ViewportGetMeasuredRenderTimeCpu</c> reads via <c>CallOnRenderThread</c>
    /// keeps them off the main thread and reads the values on the thread that produced them.
    /// </summary>
    public static class Engine_RenderStats
    {
        public struct Sample
        {
            /// <summary>A sample has been taken (distinguishes "zero" from "nothing published yet").</summary>
            public bool Sampled;

            public double CpuMs;
            public double GpuMs;

            public int VisibleCalls;
            public int VisiblePrims;
            public int VisibleObjects;

            public int ShadowCalls;
            public int ShadowPrims;
            public int ShadowObjects;
        }

        private sealed class Tracked
        {
            /// <summary>
            /// The Rid is captured at Track time, so the published entry can still be removed after
            /// the node is freed and GetViewportRid can no longer be called.
            /// </summary>
            public Viewport Node = null!;
            public Rid Rid;
        }

        private const string RenderThreadName = "WorkerThread 0";

        private static readonly Engine_TracedLock Gate = new("render stats");
        private static readonly List<Tracked> _tracked = new();
        private static readonly Dictionary<ulong, Sample> _published = new();
        private static Godot.Rid[] _pending = Array.Empty<Godot.Rid>();
        private static int _pendingCount;
        /// <summary>
        /// Created once, so the per-frame CallOnRenderThread does not build a new Callable each
        /// time.
        /// </summary>
        private static readonly Godot.Callable OnRenderThread = Callable.From(SampleOnRenderThread);

        /// <summary>The render thread's OS id, cached after the lookup by name.</summary>
        private static int _renderThreadId = -1;
        private static double _renderThreadCpu = double.NaN;
        private static long _renderThreadAt;

        /// <summary>
        /// Fraction (0-1+) of a core the named render thread spent between two calls, or NaN when the OS will
        /// not say or there is no earlier call to compare with.
        /// </summary>
        public static double RenderThreadBusy()
        {
            // A negative id means the thread is not looked up yet or was lost. The baseline is
            // cleared along with it, so the first reading after a lookup is NaN.
            if (_renderThreadId < 0)
            {
                _renderThreadId = Engine_OsThreads.FindByName(RenderThreadName);
                _renderThreadCpu = double.NaN;
            }
            if (_renderThreadId < 0)
            {
                return double.NaN;
            }
            var cpu = Engine_OsThreads.CpuSeconds(_renderThreadId);
            if (double.IsNaN(cpu))
            {
                _renderThreadId = -1; // the thread is gone — look it up again next time
                return double.NaN;
            }
            var now = Stopwatch.GetTimestamp();
            var busy = double.NaN;
            // The first call only records a baseline. Example: 0.012 s of thread CPU over 0.016 s
            // of wall time gives 0.75. Equal timestamps return NaN instead of dividing by zero.
            if (!double.IsNaN(_renderThreadCpu) && now > _renderThreadAt)
            {
                var elapsed = (now - _renderThreadAt) / (double)Stopwatch.Frequency;
                busy = (cpu - _renderThreadCpu) / elapsed;
            }
            _renderThreadCpu = cpu;
            _renderThreadAt = now;
            return busy;
        }

        /// <summary>
        /// Start measuring a viewport's render time. Idempotent; viewports that no longer exist are dropped
        /// by <see cref="SampleFrame"/>.
        /// </summary>
        public static void Track(Viewport viewport)
        {
            using (Gate.Hold())
            {
                foreach (var t in _tracked)
                {
                    // Matched by reference, not by RID, so a repeat call with the same node adds
                    // nothing.
                    if (ReferenceEquals(t.Node, viewport))
                    {
                        return;
                    }
                }
                _tracked.Add(new Tracked { Node = viewport, Rid = viewport.GetViewportRid() });
            }
            // Called outside the lock, and only for a newly added viewport.
            RenderingServer.ViewportSetMeasureRenderTime(viewport.GetViewportRid(), true);
        }

        /// <summary>The most recent published sample for <paramref name="viewport"/> (tracks it if new).</summary>
        public static Sample Of(Viewport viewport)
        {
            Track(viewport);
            using (Gate.Hold())
            {
                // Before the first render-thread pass this returns default, with Sampled false.
                return _published.TryGetValue(viewport.GetViewportRid().Id, out var s) ? s : default;
            }
        }

        /// <summary>
        /// Gather the live RIDs on the calling (main) thread, then hand the reads to the render thread.
        /// </summary>
        public static void SampleFrame()
        {
            if (Engine_RdHealth.IsDeviceLost)
            {
                return;
            }
            using (Gate.Hold())
            {
                // Walks backwards so RemoveAt does not skip the next entry.
                for (int i = _tracked.Count - 1; i >= 0; i--)
                {
                    if (!GodotObject.IsInstanceValid(_tracked[i].Node))
                    {
                        _published.Remove(_tracked[i].Rid.Id);
                        _tracked.RemoveAt(i);
                    }
                }
                if (_tracked.Count == 0)
                {
                    return;
                }
                // The snapshot array only grows, at least doubling, so steady frames allocate
                // nothing. _pendingCount marks the live part, and stale entries past it are
                // ignored.
                if (_pending.Length < _tracked.Count)
                {
                    _pending = new Rid[System.Math.Max(_tracked.Count, _pending.Length * 2)];
                }
                for (int i = 0; i < _tracked.Count; i++)
                {
                    _pending[i] = _tracked[i].Rid;
                }
                _pendingCount = _tracked.Count;
            }
            // Queued after the lock is released, because the render-thread pass takes the same
            // lock.
            RenderingServer.CallOnRenderThread(OnRenderThread);
        }

        private static void SampleOnRenderThread()
        {
            // Checked again here because the device can be lost between queueing and running.
            if (Engine_RdHealth.IsDeviceLost)
            {
                return;
            }
            using (Gate.Hold())
            {
                for (int i = 0; i < _pendingCount; i++)
                {
                    var rid = _pending[i];
                    // A RID freed since the snapshot is skipped, and its last sample stays
                    // published until SampleFrame drops the viewport.
                    if (!rid.IsValid)
                    {
                        continue;
                    }
                    // Each pass replaces the whole sample, so all fields of a viewport come from
                    // the same pass.
                    _published[rid.Id] = new Sample
                    {
                        CpuMs = RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid),
                        GpuMs = RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid),
                        VisibleCalls = RenderingServer.ViewportGetRenderInfo(rid,
                            RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.DrawCallsInFrame),
                        VisiblePrims = RenderingServer.ViewportGetRenderInfo(rid,
                            RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.PrimitivesInFrame),
                        VisibleObjects = RenderingServer.ViewportGetRenderInfo(rid,
                            RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.ObjectsInFrame),
                        ShadowCalls = RenderingServer.ViewportGetRenderInfo(rid,
                            RenderingServer.ViewportRenderInfoType.Shadow, RenderingServer.ViewportRenderInfo.DrawCallsInFrame),
                        ShadowPrims = RenderingServer.ViewportGetRenderInfo(rid,
                            RenderingServer.ViewportRenderInfoType.Shadow, RenderingServer.ViewportRenderInfo.PrimitivesInFrame),
                        ShadowObjects = RenderingServer.ViewportGetRenderInfo(rid,
                            RenderingServer.ViewportRenderInfoType.Shadow, RenderingServer.ViewportRenderInfo.ObjectsInFrame),
                        Sampled = true,
                    };
                }
            }
        }
    }
}
