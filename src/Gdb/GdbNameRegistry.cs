using System;
using System.Collections.Generic;

namespace Peldelix.Gdb
{
    /// <summary>
    /// FNV-1a hash registry: an open-addressed slot table built from record hashes.
    /// </summary>
    public static class GdbNameRegistry
    {
        /// <summary>Initial capacity of the slot table; it doubles at a load of 3/4.</summary>
        public const uint InitialCapacity = 65536;

        /// <summary>
        /// The open-addressed slot table built from <paramref name="hashes"/> in insert order, and the indexes into hashes that hold a slot, in slot order. A duplicate hash keeps the first slot.
        /// </summary>
        /// <param name="hashes">Record hashes, in insert order.</param>
        public static (uint Capacity, int[] Slots) Layout(IReadOnlyList<uint> hashes)
        {
            if (hashes == null)
                throw new ArgumentNullException(nameof(hashes));
            // Grow at load factor 3/4, always a power of two so the wrap masks.
            uint capacity = InitialCapacity;
            int[] slots = new int[capacity];
            Array.Fill(slots, -1);
            int unique = 0;
            for (int i = 0; i < hashes.Count; i++)
            {
                uint h = hashes[i];
                // Duplicates are skipped before counting, so they never trigger growth and keep
                // the first index.
                if (Find(slots, hashes, capacity, h) >= 0)
                    continue; // same hash already has its slot
                unique++;
                if (unique == ((3u * capacity) >> 2)) // load reaches 3/4: rehash into a doubled table in slot order
                {
                    uint next = capacity << 1;
                    int[] grown = new int[next];
                    Array.Fill(grown, -1);
                    // Reinserts in old slot order, not insert order. The returned slot order
                    // depends on this.
                    for (uint s = 0; s < capacity; s++)
                        if (slots[s] >= 0)
                            Insert(grown, hashes, next, slots[s]);
                    slots = grown;
                    capacity = next;
                }

                Insert(slots, hashes, capacity, i);
            }

            var ids = new System.Collections.Generic.List<int>(unique);
            // Empty slots hold -1. Indexes come out by slot position, not by insert order.
            for (uint s = 0; s < capacity; s++)
                if (slots[s] >= 0)
                    ids.Add(slots[s]);
            return (capacity, ids.ToArray());
        }

        /// <summary>Linear probe from the hash's home slot: the index held for the hash, or -1 if it has none.</summary>
        static int Find(int[] slots, IReadOnlyList<uint> hashes, uint capacity, uint hash)
        {
            uint mask = capacity - 1u;
            uint s = hash & mask;
            // Load stays below 3/4, so an empty slot always ends the probe.
            while (slots[s] >= 0)
            {
                if (hashes[slots[s]] == hash)
                    return slots[s];
                s = (s + 1u) & mask; // linear probe with wrap
            }

            return -1;
        }

        /// <summary>Stores the index in the first empty slot along the probe, or in the slot already holding the same hash.</summary>
        static void Insert(int[] slots, IReadOnlyList<uint> hashes, uint capacity, int index)
        {
            uint mask = capacity - 1u;
            uint hash = hashes[index];
            uint s = hash & mask;
            while (slots[s] >= 0 && hashes[slots[s]] != hash)
                s = (s + 1u) & mask;
            slots[s] = index;
        }
    }
}
