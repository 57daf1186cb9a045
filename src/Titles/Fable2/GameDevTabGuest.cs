/*
 * Fills the guest debug tab with a state readout and a perf-counter table. Each Refresh reads the
 * game-loop pacer, walks the game-flow chain through TopFlowState, reports pause, display-box and
 * menu-box state, and then lists counters with rates. The wall time, sim time and counter totals
 * from the previous Refresh are kept in fields, so every rate covers the interval between two
 * Refresh calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Godot;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Ui;
using static Peldelix.Game.GameDevTab;

namespace Peldelix.Titles.Fable2;

/// <summary>The Guest tab: the guest's perf counters and game-loop state.</summary>
public partial class GameDevTabGuest : GameDevTab
{
    public override string Title => "Guest";

    // The game-flow state of the top node of the game-flow chain, keyed by its vtable.
    private static readonly Dictionary<uint, string> FlowStates = new()
    {
        [0x820AEC7C] = "1 GUI mode (a screen is up)", [0x820AECA0] = "2", [0x820AECC4] = "3", [0x820AECE8] = "4",
        [0x820AED0C] = "5", [0x820AED30] = "7 full cutscene", [0x820AED78] = "8 display box (freezes play)",
        [0x820AED54] = "9", [0x820AED9C] = "11", [0x820AD93C] = "10 movie",
    };

    private readonly Label _state = Readout();
    private readonly GameDevTable _counters = new(["counter", "value", "per second"], 2);
    private readonly LineEdit _filter = new() { PlaceholderText = "filter counters…" };
    private readonly Dictionary<string, long> _lastCounters = [];
    private readonly Stopwatch _wall = Stopwatch.StartNew();
    private double _lastWall, _lastSim, _simRate;

    // Display-box vtable → class name.
    private static readonly Dictionary<uint, string> BoxClasses = new()
    {
        [0x820AE668] = "MessageBox", [0x820AE688] = "QueryBox", [0x820AE6A8] = "NumericAdjuster",
        [0x820AE6C8] = "QuestBox (questrepeatable)", [0x820EBFA8] = "Intermission",
        [0x820EBF3C] = "AcceptanceBox", [0x820028F4] = "ButtonBox", [0x820EBF1C] = "InfoParams card",
    };
    // Game-flow chain: the offsets followed from the game object to the list whose head node's vtable names the state.
    private static readonly uint[] FlowChain = [0u, 12u, 128u, 4u, 4u];
    /// <summary>
    /// Follows each FlowChain offset by peeking one word, so the first hop of 0 dereferences the
    /// starting address itself. After that it reads the list head at +4, then the node's object at
    /// +8, whose first word is looked up in FlowStates.
    /// </summary>
    private static string TopFlowState()
    {
        uint game = HostBridge.GuestAddress(0x83496AB8);
        foreach (uint hop in FlowChain)
        {
            uint[] p = HostBridge.Peek(game + hop, 1);
            // A failed read or a value below 0x10000 is not followed as a pointer, and the walk
            // stops with "-".
            if (p.Length != 1 || p[0] < 0x10000) return "-";
            game = p[0];
        }
        uint[] head = HostBridge.Peek(game + 4, 1);
        // A head that points back at the list itself is reported as an empty list.
        if (head.Length != 1 || head[0] == game || head[0] < 0x10000) return "empty";
        uint[] vt = HostBridge.Peek(head[0] + 8, 1);
        uint[] box = vt.Length == 1 && vt[0] >= 0x10000 ? HostBridge.Peek(vt[0], 1) : [];
        // The vtable is passed through GuestAddressToTu1 before the lookup, so FlowStates keys
        // must be in that translated form. An unmatched vtable is shown as its raw hex.
        return box.Length == 1 ? (FlowStates.TryGetValue(HostBridge.GuestAddressToTu1(box[0]), out var s) ? s : $"vt {box[0]:X8}") : "-";
    }

    public GameDevTabGuest()
    {
        AddChild(_state);
        Section("Guest perf counters — run totals and their rate since the last refresh");
        AddChild(_filter);
        AddChild(_counters);
    }

    public override void Refresh()
    {
        // Floored at 1 ms so the rate divisions never divide by zero. On the first Refresh the
        // interval runs from construction.
        double wall = _wall.Elapsed.TotalSeconds, dtWall = Math.Max(wall - _lastWall, 0.001);
        _lastWall = wall;
        var pacer = HostBridge.GetGameLoopPacer();
        if (pacer.Known)
        {
            // For example, 0.5 s of sim over 0.5 s of wall time shows 1.00 s/s. On the first known
            // read _lastSim is still 0, so the rate counts the whole sim time.
            _simRate = (pacer.SimTime - _lastSim) / dtWall;
            _lastSim = pacer.SimTime;
        }

        var state = new StringBuilder();
        state.Append($"in game {HostBridge.IsInGame}   place {GameWhereabouts.Current?.DisplayName ?? "-"}\n");
        if (pacer.Known)
        {
            state.Append($"sim {pacer.SimTime,9:0.00} s   advancing {_simRate:0.00} s/s   "
                       + $"gates sim={pacer.SimulationGate} world={pacer.WorldGate} quit={pacer.QuitByte}\n");
            state.Append($"frames presented {pacer.Presented}  completed {pacer.Completed}  in flight {pacer.InFlight}   "
                       + $"gui players {pacer.GuiRegisteredPlayers}  gui update {pacer.GuiUpdateEnabled}\n");
        }
        else state.Append("no game object yet\n");
        state.Append($"top game-flow state   {TopFlowState()}\n");
        var pause = HostBridge.GetPauseState();
        if (pause is { } ps) state.Append($"screen {ps.ScreenId}   modal mode {ps.ModalMode} id {ps.ModalId}   tab {ps.CurrentTab}\n");
        // A known vtable shows its class name, and any other shows its hex value.
        state.Append(HostBridge.GetDisplayBox() is (var inst, var vt) ? $"display box  {(BoxClasses.TryGetValue(vt, out var name) ? name : $"vt {vt:X8}")} at {inst:X8}\n" : "display box  none\n");
        state.Append(HostBridge.GetMenuBox() is { } menu ? $"menu box     {menu.Count} option(s), selected {menu.Selected}\n" : "menu box     none\n");
        _state.Text = state.ToString();

        var filter = _filter.Text;
        var rows = new List<string[]>();
        foreach (var (key, value) in HostBridge.GetPerfCounters())
        {
            // A counter seen for the first time shows 0. Going from 1200 to 1500 over 2 s shows
            // 150.0.
            double perSec = _lastCounters.TryGetValue(key, out long previous) ? (value - previous) / dtWall : 0;
            // Totals are stored even for filtered-out rows, so their rates stay correct when the
            // filter changes.
            _lastCounters[key] = value;
            // The filter is a case-insensitive substring match, and an empty filter shows every
            // counter.
            if (filter.Length == 0 || key.Contains(filter, StringComparison.OrdinalIgnoreCase)) rows.Add([key, value.ToString(), FormattableString.Invariant($"{perSec:0.0}")]);
        }
        _counters.Show(rows);
    }
}
