/*
 * Keeps a table of live allocation ids and sizes per pool under one gate, and mirrors its changes
 * to the static Sink. New ids become Alloc events, tracked removals become Free events, FreeAll
 * reports a whole pool as freed, and Replay re-sends every tracked allocation, for example to a
 * sink installed later. Tracking only happens while a sink is set, and Free only reports ids
 * present in the table.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Core
{
    /// <summary>
    /// Tracks live allocations by pool and reports them to an optional sink.
    /// </summary>
    public static class Engine_TracedMemory
    {
        /// <summary>Live allocations per pool.</summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Maps a pool name to its allocation ids and their sizes; a pool emptied by FreeAll keeps
        /// its inner dictionary.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<ulong, ulong>> Pools = new();

        public static ISink? Sink;

        public static void Alloc(string pool, ulong id, ulong size)
        {
            var sink = Sink;
            // Id zero is never tracked or reported.
            if (sink is null || id == 0)
            {
                return;
            }
            lock (Gate)
            {
                if (!Pools.TryGetValue(pool, out var live))
                {
                    Pools[pool] = live = new Dictionary<ulong, ulong>();
                }
                if (live.ContainsKey(id))
                {
                    // Missed Free: synthesize release before trace.
                    sink.Free(pool, id);
                }
                // Overwrites any stored size, so the table holds the latest size for each id.
                live[id] = size;
            }
            sink.Alloc(pool, id, size);
        }

        public static void Free(string pool, ulong id)
        {
            var sink = Sink;
            if (sink is null)
            {
                return;
            }
            lock (Gate)
            {
                // Unknown pools and ids produce no event, and when no sink is set the record is
                // left in place.
                if (!Pools.TryGetValue(pool, out var live) || !live.Remove(id))
                {
                    return;
                }
            }
            sink.Free(pool, id);
        }

        /// <summary>Re-registers a live allocation with its new size.</summary>
        public static void Resize(string pool, ulong id, ulong size)
        {
            lock (Gate)
            {
                if (!Pools.TryGetValue(pool, out var live) || !live.ContainsKey(id))
                {
                    return;
                }
            }
            // Alloc finds the id still tracked and reports Free and then Alloc with the new size.
            // For example, id 7 at size 32 resized to 64 yields Free(pool, 7) and Alloc(pool, 7,
            // 64), and the table stores 64. With no sink set, nothing changes.
            Alloc(pool, id, size);
        }

        /// <summary>
        /// Frees every live allocation in a pool.
        /// </summary>
        public static void FreeAll(string pool)
        {
            var sink = Sink;
            if (sink is null)
            {
                return;
            }
            ulong[] ids;
            lock (Gate)
            {
                if (!Pools.TryGetValue(pool, out var live))
                {
                    return;
                }
                ids = new ulong[live.Count];
                live.Keys.CopyTo(ids, 0);
                // Ids are copied and the pool cleared under the gate, while the Free calls below
                // run outside it.
                live.Clear();
            }
            foreach (var id in ids)
            {
                sink.Free(pool, id);
            }
        }

        /// <summary>
        /// Replays live allocations to the sink.
        /// </summary>
        public static void Replay()
        {
            var sink = Sink;
            if (sink is null)
            {
                return;
            }
            var snapshot = new List<(string Pool, ulong Id, ulong Size)>();
            lock (Gate)
            {
                foreach (var (pool, live) in Pools)
                {
                    foreach (var (id, size) in live)
                    {
                        snapshot.Add((pool, id, size));
                    }
                }
            }
            // Events are sent from the snapshot after the gate is released, and the table itself
            // is left unchanged.
            foreach (var (pool, id, size) in snapshot)
            {
                sink.Alloc(pool, id, size);
            }
        }

        public interface ISink
        {
            void Alloc(string pool, ulong id, ulong size);
            void Free(string pool, ulong id);
        }
    }
}
