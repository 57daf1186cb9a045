using System;
using System.Collections.Generic;

namespace Peldelix.Game;

// UI-thread-owned press accounting. Gameplay consumes only frame snapshots; it
// does not mutate gameplay through input callbacks. A context change starts a
// new generation and clears waiting presses; focus loss also clears the
// reported state.
//
// Polled levels are level-triggered, not OS press/release edges. Event presses
// that a poll did not report are kept, up to four per button. A fifth waiting
// press drops the saved ones and blocks the button until it is released.
sealed class GameJoypadButtonCapture
{
    public const uint SupportedButtons = 62463u;
    public const int MaxPendingPresses = 4;
    public const int MaxDevices = 16;
    public long Overflows { get; private set; }
    public int DeviceCount => _devices.Count;
    public long ContextGeneration { get; private set; }

    sealed class Device
    {
        internal uint EventDown, Reported, Blocked;
        internal readonly int[] Pending = new int[MaxDevices];
    }

    readonly Dictionary<int, Device> _devices = new();
    bool _focused = true;
    GameInputButtonRoute _route;
    readonly HashSet<int> _refreshIds = new();
    readonly List<int> _refreshGone = new();

    public void RefreshDevices(IEnumerable<int> connected)
    {
        // If validation throws, ApplyConnected never runs, so the known devices stay unchanged.
        _refreshIds.Clear();
        foreach (int id in connected)
            AddConnected(id);
        ApplyConnected();
    }

    // Same validation and mutation as the IEnumerable overload, without the
    // enumerator. The List only enumerates; callers rebuild it each UI sample.
    public void RefreshDevices(List<int> connected)
    {
        _refreshIds.Clear();
        for (int i = 0; i < connected.Count; i++)
            AddConnected(connected[i]);
        ApplyConnected();
    }

    // Rejects negative and duplicate ids first, then more than MaxDevices ids.
    void AddConnected(int id)
    {
        if (id < 0 || !_refreshIds.Add(id)) throw new ArgumentException("Invalid/duplicate connected device");
        if (_refreshIds.Count > MaxDevices) throw new ArgumentException("Too many connected devices");
    }

    void ApplyConnected()
    {
        bool ident = false;
        _refreshGone.Clear();
        foreach (int known in _devices.Keys)
        {
            if (_refreshIds.Contains(known))
                continue;
            _refreshGone.Add(known);
        }

        // Removal happens after the key scan because changing a Dictionary while enumerating its
        // keys throws.
        foreach (int gone in _refreshGone)
        {
            _devices.Remove(gone);
            ident = true;
        }

        foreach (int id in _refreshIds)
        {
            if (_devices.ContainsKey(id))
                continue;
            _devices[id] = new();
            ident = true;
        }

        // The generation moves only when the set of ids changes. A repeated identical refresh
        // keeps waiting presses.
        if (ident) ContextGeneration++;
    }

    public void SetContext(bool focused, GameInputButtonRoute route)
    {
        // Calling again with the same context keeps waiting presses.
        if (_focused != focused || _route != route)
        {
            ContextGeneration++;
            foreach (Device dev in _devices.Values)
            {
                Array.Clear(dev.Pending);
                dev.Blocked = 0;
                if (!focused) dev.Reported = 0;
            }
        }
        _focused = focused;
        _route = route;
    }

    public void Capture(int id, uint button, bool pressed)
    {
        // Only a single supported bit counts. For example, 4 & 3 is 0 and passes, while 6 & 5 is 4
        // and is rejected.
        if (button == 0 || (button & (button - 1u)) != 0 || (button & ~SupportedButtons) != 0)
            return;
        if (!_devices.TryGetValue(id, out Device? dev))
            return;
        bool wasDown = (dev.EventDown & button) != 0;
        dev.EventDown = pressed ? dev.EventDown | button : dev.EventDown & ~button;
        if (!pressed)
        {
            dev.Blocked &= ~button;
            return;
        }
        // A second down event without a release in between is a repeat, not a new press.
        if (!_focused || wasDown || (dev.Blocked & button) != 0)
            return;
        int index = Index(button);
        // The fifth press clears the count and blocks the button until a release event or a poll
        // without it.
        if (dev.Pending[index] == MaxPendingPresses)
        {
            dev.Pending[index] = 0;
            dev.Blocked |= button;
            Overflows++;
            return;
        }
        dev.Pending[index]++;
    }

    public uint PendingButtons(int id)
    {
        if (!_focused || !_devices.TryGetValue(id, out Device? dev)) return 0;
        uint pending = 0;
        for (int i = 0; i < MaxDevices; i++)
            if (dev.Pending[i] != 0) pending |= 1u << i;
        return pending & ~dev.Blocked;
    }

    public uint Sample(int id, uint polledButtons)
    {
        if (!_focused || !_devices.TryGetValue(id, out Device? dev)) return 0;
        // The poll overwrites the event level, so a lost release event cannot suppress the next
        // press.
        dev.EventDown = polledButtons & SupportedButtons;
        // Dropped releases are reconciled by a later poll.
        dev.Blocked &= polledButtons;
        uint result = polledButtons & SupportedButtons & ~dev.Blocked;
        for (int i = 0; i < MaxDevices; i++)
        {
            uint bit = 1u << i;
            if (dev.Pending[i] == 0)
                continue;
            if ((dev.Reported & bit) != 0)
            {
                // The button was reported last sample; emit a released frame
                // before the next waiting press.
                result &= ~bit;
                continue;
            }
            result |= bit;
            dev.Pending[i]--;
        }
        // Reported drives the alternation, so two waiting presses give down, up, down across three
        // samples.
        dev.Reported = result;
        return result;
    }

    static int Index(uint button)
    {
        int index = 0;
        // Gives the bit position, so 8 gives 3.
        while ((button >>= 1) != 0)
            index++;
        return index;
    }
}
