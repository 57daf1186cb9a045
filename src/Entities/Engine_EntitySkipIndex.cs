using System;
using System.Collections.Generic;

namespace Peldelix.Entities;
/// <summary>
/// Skeleton entries keyed by engine address, with presence, hit and owned-hit
/// counts tracked per reconcile walk.
/// </summary>
public sealed class Engine_EntitySkipIndex
{
    public const int RigPropRecheckTicks = 6;

    /// <summary>Recheck period multiplier for Nothing entries.</summary>
    public const int NothingRecheckPeriods = 8;

    /// <summary>
    /// Nothing entries recheck on a multiple of both 8 and the still scale, so they line up with
    /// still rechecks. With reconcileTicks 3 and stillScale 6 this is 3 * lcm(8, 6) = 72 ticks,
    /// against 18 for other kinds. Other kinds use stillScale unclamped, so zero gives zero ticks.
    /// </summary>
    public static int RecheckTicks(Kind kind, int reconcileTicks, int stillScale)
        => kind == Kind.Nothing
            ? reconcileTicks * Lcm(NothingRecheckPeriods, Math.Max(1, stillScale))
            : reconcileTicks * stillScale;

    private static int Lcm(int a, int b)
    {
        int x = a, y = b;
        while (y != 0) (x, y) = (y, x % y);
        // x is now the gcd. Dividing before multiplying keeps the intermediate small: 8 / 2 * 6 =
        // 24.
        return a / x * b;
    }

    Entry[] _slots = new Entry[256];
    readonly Stack<int> _free = new();
    readonly Dictionary<uint, int> _slotOf = new();
    int _slotCount;
    public int Count => _slotOf.Count;
    /// <summary>
    /// Holds slot + 1 so the zero default means the row is not bound yet.
    /// </summary>
    int[] _rowSlots = new int[256];

    public int Hits { get; private set; }
    public int OwnedHits { get; private set; }

    int _walk, _present;
    /// <summary>
    /// -1 means no lookup is pending, so Take counts nothing.
    /// </summary>
    int _found = -1;

    /// <summary>Clear live-record presence before one skeleton reconcile walk.</summary>
    public void BeginWalk()
    {
        _walk++;
        _present = 0;
        Hits = 0;
        OwnedHits = 0;
        _drawnAdded = false;
    }

    public bool TryHit(uint address, ulong uniqueId, out Kind kind)
        => TryHit(address, uniqueId, -1, out kind);
    public bool TryHit(uint address, ulong uniqueId, int row, out Kind kind)
    {
        if (!TryFind(address, uniqueId, row, out kind, out _)) return false;
        Take();
        return true;
    }

    /// <summary>Find without incrementing presence; callers Take after validating proof.</summary>
    public bool TryFind(uint address, ulong uniqueId, int row, out Kind kind, out int tag)
    {
        _found = -1;   // a miss must clear the previously found slot
        tag = 0;
        int slot = -1;
        if (row >= 0)
        {
            // Grows to at least row + 1, doubling otherwise, so any non-negative row can be bound.
            if (row >= _rowSlots.Length)
                Array.Resize(ref _rowSlots, Math.Max(row + 1, _rowSlots.Length * 2));
            slot = _rowSlots[row] - 1;
        }
        // A row bound to a slot that no longer holds this address falls back to the address lookup.
        if (slot < 0 || !_slots[slot].Held || _slots[slot].Address != address)
        {
            if (!_slotOf.TryGetValue(address, out slot)) { kind = default; return false; }
            if (row >= 0) _rowSlots[row] = slot + 1;   // late bind
        }
        ref Entry e = ref _slots[slot];
        // A stale entry, or an address now used by a different unique id, misses and reports
        // Nothing.
        if (e.Stale || e.UniqueId != uniqueId) { kind = Kind.Nothing; return false; }
        kind = e.Kind;
        tag = e.Tag;
        _found = slot;   // Take counts this slot
        return true;
    }

    /// <summary>Count the last found entry as a hit or adopted-era presence.</summary>
    public void Take()
    {
        int slot = _found;
        _found = -1;
        if (slot < 0) return;
        ref Entry e = ref _slots[slot];
        Kind k = e.Kind;
        Hits++;
        // Presence and owned hits count once per walk, however many times the entry is taken.
        if (e.Walk != _walk)
        {
            e.Walk = _walk;    // first hit this walk counts presence; later passes don't
            e.Hit = false;
            _present++;
        }
        if (!e.Hit)
        {
            e.Hit = true;
            if (k != Kind.Nothing) OwnedHits++;
        }
    }

    /// <summary>Record or replace the entry for an address.</summary>
    public void Park(uint address, ulong uniqueId, Kind kind, uint record, string key)
        => Park(address, uniqueId, kind, record, key, null, 0);
    public void Park(uint address, ulong uniqueId, Kind kind, uint record, string key, string[] keys, int tag)
    {
        if (!_slotOf.TryGetValue(address, out int slot))
        {
            // Reuse a dropped slot before appending a new one.
            slot = _free.Count > 0 ? _free.Pop() : _slotCount++;
            // Only an appended slot can equal the length; popped free slots are always below it.
            if (slot == _slots.Length) Array.Resize(ref _slots, _slots.Length * 2);
            _slotOf[address] = slot;
            _present++;
        }
        else
        {
            ref Entry prior = ref _slots[slot];
            // A fresh entry starts with Hit false, so an owned hit it already gave this walk is
            // withdrawn.
            if (prior.Walk != _walk) _present++;
            else if (prior.Hit && prior.Kind != Kind.Nothing) OwnedHits--;
        }
        // Walk is set to the current walk so EndWalk keeps the new entry. Stale and Hit start
        // false.
        _slots[slot] = new Entry
        {
            Address = address, UniqueId = uniqueId, Record = record, Key = key, Keys = keys,
            Tag = tag, Walk = _walk, Kind = kind, Held = true,
        };
    }

    /// <summary>Remove an address's entry, undoing its counts for this walk.</summary>
    public void Unpark(uint address)
    {
        if (!_slotOf.TryGetValue(address, out int slot)) return;
        // Copied first because Drop clears the slot.
        Entry prior = _slots[slot];
        Drop(address, slot);
        if (prior.Walk != _walk) return;
        _present--;
        if (prior.Hit && prior.Kind != Kind.Nothing) OwnedHits--;
    }

    void Drop(uint address, int slot)
    {
        // Clears a pending find so a later Take cannot count a slot that has been freed or reused.
        if (_found == slot) _found = -1;
        _slotOf.Remove(address);
        _slots[slot] = default;
        _free.Push(slot);
    }

    /// <summary>Mark an address's entry stale; TryFind then misses it.</summary>
    public void Invalidate(uint address)
    {
        if (_slotOf.TryGetValue(address, out int slot)) _slots[slot].Stale = true;
    }

    /// <summary>Whether the address was hit this walk with a kind other than Nothing.</summary>
    public bool Owns(uint address)
    {
        if (!_slotOf.TryGetValue(address, out int slot)) return false;
        ref Entry e = ref _slots[slot];
        return e.Walk == _walk && e.Hit && e.Kind != Kind.Nothing;
    }

    bool _drawnAdded;

    /// <summary>Once per walk, add the records and keys of entries hit this walk.</summary>
    public void AddDrawn(HashSet<uint> records, List<(uint Address, string Key)> keys)
    {
        // Repeated calls in the same walk add nothing more.
        if (_drawnAdded) return;
        _drawnAdded = true;
        for (int i = 0; i < _slotCount; i++)
        {
            ref Entry e = ref _slots[i];
            if (!e.Held || e.Walk != _walk || !e.Hit) continue;
            if (e.Record != 0) records.Add(e.Record);
            if (e.Key is { } k) keys.Add((e.Address, k));
            if (e.Keys is { } extra) foreach (string key in extra) keys.Add((e.Address, key));
        }
    }

    readonly List<int> _absent = new();

    /// <summary>Drop the entries not seen this walk.</summary>
    public void EndWalk()
    {
        // Relies on _present equalling the number of entries counted this walk.
        if (_present == _slotOf.Count) return;   // every record seen live this walk; nothing to reap
        _absent.Clear();
        for (int i = 0; i < _slotCount; i++)
            if (_slots[i].Held && _slots[i].Walk != _walk) _absent.Add(i);
        foreach (int i in _absent) Drop(_slots[i].Address, i);
    }

    /// <summary>Clear every countable record at session teardown.</summary>
    public void Clear()
    {
        Array.Clear(_slots, 0, _slotCount);
        Array.Clear(_rowSlots);   // a binding from a prior session would be a wrong answer
        _slotCount = 0;
        _found = -1;
        _free.Clear();   // freed slots index the cleared _slots; a later Park appends past the end
        _slotOf.Clear();
        _present = 0;
        Hits = 0;
        OwnedHits = 0;
        _drawnAdded = false;
    }

    /// <summary>
    /// Nothing is the default, so a cleared Entry reads as Nothing.
    /// </summary>
    public enum Kind : byte { Nothing, Adopted, Batched, Still, RigProp }
    struct Entry
    {
        public uint Address;
        public ulong UniqueId;
        public uint Record;
        public string Key;
        public string[] Keys;
        public int Tag;     // consumer-local tag
        public int Walk;    // last walk that counted this entry's presence/tally
        public Kind Kind;
        public bool Hit;    // counted in the CURRENT walk (whatever the kind)
        public bool Stale;  // set by Invalidate
        public bool Held;   // set by Park; cleared when dropped
    }
}
