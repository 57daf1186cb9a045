using Godot;
using System.Collections.Generic;

namespace Peldelix.Core
{
    /// <summary>
    /// Deferred Rid.Free for RenderingDevice textures: a retired RID is freed only after a few
    /// drawn frames, so GPU work still using it can finish. Pump on the render thread;
    /// FlushAll frees everything at once.
    /// </summary>
    public static class Engine_RdRetire
    {
        /// <summary>
        /// A RID retired at drawn frame 100 is freed by the first Pump at frame 108 or later.
        /// </summary>
        private const ulong Frames = 8;

        /// <summary>Engine_TracedMemory pool retired RD textures are released from.</summary>
        public const string TracedPool = "render targets";

        /// <summary>
        /// An unsynchronized List, so Retire, Pump and FlushAll must all run on one thread, the one
        /// that pumps.
        /// </summary>
        private static readonly List<(Rid Rid, ulong Drop)> Pending = new();

        public static void Retire(Rid rid)
        {
            if (rid.IsValid)
            {
                // The traced record goes now; the RID itself is freed once the frame window has passed.
                Engine_TracedMemory.Free(TracedPool, rid.Id);
                Pending.Add((rid, (ulong)Engine.GetFramesDrawn() + Frames));
            }
        }

        public static void Pump(RenderingDevice rd)
        {
            if (Pending.Count == 0)
                return;
            var now = (ulong)Engine.GetFramesDrawn();
            var write = 0;
            for (var i = 0; i < Pending.Count; i++)
            {
                var (rid, drop) = Pending[i];
                if (now < drop)
                {
                    // Survivors are compacted in place, keeping retire order, and the tail is cut
                    // with one RemoveRange.
                    Pending[write++] = Pending[i];
                    continue;
                }

                // RIDs the device no longer reports as textures are dropped without a FreeRid.
                if (rd.TextureIsValid(rid))
                    rd.FreeRid(rid);
            }
            Pending.RemoveRange(write, Pending.Count - write);
        }

        /// <summary>
        /// Frees all still-pending retirees without waiting for the frame window.
        /// Without a device the queue is only dropped.
        /// </summary>
        public static void FlushAll(RenderingDevice rd)
        {
            if (rd == null || Pending.Count == 0)
            {
                // Without a device, pending RIDs are forgotten rather than freed.
                Pending.Clear();
                return;
            }
            for (var i = 0; i < Pending.Count; i++)
            {
                var rid = Pending[i].Rid;
                if (rid.IsValid && rd.TextureIsValid(rid))
                    rd.FreeRid(rid);
            }
            Pending.Clear();
        }

        internal static int PendingCount => Pending.Count;

        /// <summary>Run on render thread immediately, or defer there from another thread.</summary>
        public static void OnRenderThread(System.Action release)
        {
            if (RenderingServer.IsOnRenderThread())
            {
                release();
                return;
            }
            RenderingServer.CallOnRenderThread(Callable.From(() => release()));
        }
    }
}
