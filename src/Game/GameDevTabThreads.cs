/*
 * Shows two live tables: the host process's OS threads with their CPU share, and the guest threads
 * that HostBridge reports. Refresh times each call with a stopwatch and records every OS thread's
 * total CPU seconds in _lastCpu, so the next call can turn the difference into a percentage of one
 * core. Picking a guest row stores its tid in _pickedGuest. That thread's backtrace is drawn at
 * once and again on each later Refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Godot;
using Peldelix.Core;
using HostBridge = Peldelix.Host.HostBridge;

namespace Peldelix.Game;

/// <summary>
/// The threads the emulator runs things on: the host process's own threads with
/// their CPU share, and the guest's kernel threads with their running state,
/// priority, hw thread and the backtrace of the one picked. Host threads are named
/// where the engine names them, otherwise by their id.
/// </summary>
public partial class GameDevTabThreads : GameDevTab
{
    public override string Title => "Threads";
    public override double RefreshSeconds => 1.0;

    readonly GameDevTable _host = new(["thread", "tid", "cpu %", "cpu s", "state"], sortColumn: 2);
    readonly GameDevTable _guest = new(["thread", "tid", "role", "running", "priority", "hw thread", "lr"]);
    readonly Label _backtrace = Readout();
    readonly Label _summary = Readout();

    /// <summary>
    /// Keyed by OS thread id, this holds each thread's total CPU seconds as seen at the previous
    /// refresh.
    /// </summary>
    readonly Dictionary<int, double> _lastCpu = new();
    readonly Stopwatch _wall = Stopwatch.StartNew();
    double _lastWall;
    uint _pickedGuest;               // KThread Id whose backtrace is shown; 0 = none

    public GameDevTabThreads()
    {
        AddChild(_summary);

        var split = new HSplitContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        AddChild(split);

        var leftBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        leftBox.AddChild(Caption("Host threads (OS) — CPU share of one core since the last refresh"));
        leftBox.AddChild(_host);
        split.AddChild(leftBox);

        var rightBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        rightBox.AddChild(Caption("Guest threads (kernel) — pick one for its backtrace"));
        rightBox.AddChild(_guest);
        var bt = new ScrollContainer { CustomMinimumSize = new Vector2(0, 160) };
        bt.AddChild(_backtrace);
        rightBox.AddChild(bt);
        split.AddChild(rightBox);

        _guest.Picked += row =>
        {
            // Column 1 holds the tid. A row whose tid doesn't parse as a uint leaves the earlier
            // pick and its backtrace as they were.
            if (uint.TryParse(row[1], out var id)) { _pickedGuest = id; ShowBacktrace(); }
        };
    }

    static Label Caption(string text) => new()
    {
        Text = text,
        Modulate = new Color(0.7f, 0.85f, 1f),
    };

    public override void Refresh()
    {
        double wall = _wall.Elapsed.TotalSeconds;
        // The floor of 1 ms keeps two refreshes in the same instant from dividing by zero. On the
        // first call, dt is the time since this tab was constructed, because _lastWall starts at
        // 0.
        double dt = Math.Max(wall - _lastWall, 0.001);
        _lastWall = wall;

        var rows = new List<string[]>();
        double totalPct = 0;
        using (var self = Process.GetCurrentProcess())
        {
            foreach (ProcessThread t in self.Threads)
            {
                double cpu;
                string state;
                try { cpu = t.TotalProcessorTime.TotalSeconds; state = t.ThreadState.ToString(); }
                catch { continue; }                    // thread exited between snapshots
                // For example, a thread at 2.30 s of CPU that stood at 2.05 s one second earlier
                // shows (0.25 / 1.0) × 100 = 25.0 %. A thread seen for the first time shows 0,
                // since it has no earlier sample.
                double pct = _lastCpu.TryGetValue(t.Id, out var prev)
                    ? Math.Max(0, (cpu - prev) / dt * 100.0) : 0;
                _lastCpu[t.Id] = cpu;
                // This sums the per-thread shares, so on a machine with several cores the total
                // can pass 100.
                totalPct += pct;
                rows.Add([ThreadName(t.Id), t.Id.ToString(), FormattableString.Invariant($"{pct:0.0}"), FormattableString.Invariant($"{cpu:0.0}"), state]);
            }
            // Dividing by 1048576 (1024 × 1024) turns the working set from bytes into MiB.
            _summary.Text = $"host process: {rows.Count} threads, {totalPct:0} % of one core in total, "
                + $"{System.Environment.ProcessorCount} logical cores   ·   working set {self.WorkingSet64 / 1048576.0:0} MB";
        }
        _host.Show(rows);

        var guest = new List<string[]>();
        foreach (var t in HostBridge.GetGuestThreads())
        {
            guest.Add([
                t.Name.Length != 0 ? t.Name : "(unnamed)",
                t.Tid.ToString(),
                t.IsMainThread ? "main" : (t.IsGuestThread ? "guest" : "host"),
                t.Running ? "yes" : "no",
                t.Priority.ToString(),
                t.Cpu.ToString(),
                $"{t.Lr:X8}",
            ]);
        }
        _guest.Show(guest);
        // The backtrace is fetched again on each refresh so it follows the thread as it runs. A
        // value of 0 means no row has been picked yet.
        if (_pickedGuest != 0) ShowBacktrace();
    }

    void ShowBacktrace()
    {
        var sb = new StringBuilder($"guest backtrace of {_pickedGuest}, innermost first:\n");
        foreach (uint pc in HostBridge.GetGuestBacktrace(_pickedGuest, 48))
            sb.Append($"  {pc:X8}\n");
        _backtrace.Text = sb.ToString();
    }

    static string ThreadName(int tid)
        => Engine_OsThreads.Name(tid) ?? $"thread {tid}";
}
