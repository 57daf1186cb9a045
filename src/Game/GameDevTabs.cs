using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Game;

// The four panels the developer overlay ships with. They read engine and host state each refresh.

/// Every working Performance monitor as a table, and a chosen one also as a trend. The monitors
/// are engine counters — framerate, object and draw counts, physics, navigation — all read live,
/// so they describe exactly what the running scene is doing.
public partial class GameDevTabMonitors : GameDevTab
{
    public override string Title => "Monitors";

    private static readonly Performance.Monitor[] All = Enum.GetValues<Performance.Monitor>();

    private readonly GameDevTable _table = new(["monitor", "value"]);
    private readonly GameDevGraph _graph = new()
    {
        Budgets = Array.Empty<(float, string)>(),
        Unit = "",
    };
    private readonly Label _graphed = new() { Text = "click a monitor to graph it" };

    private Performance.Monitor? _monitor;
    private string? _custom;

    public GameDevTabMonitors()
    {
        // Pushed monitors are seconds and byte counts; the time ones read as milliseconds and the
        // memory ones as megabytes, so the trend's vertical scale is readable already.
        _graph.Lines.Add(new GameDevGraph.Series
        {
            Name = "value",
            Colour = new Color(0.55f, 0.85f, 1.00f, 1f),
        });
        AddChild(_graphed);
        AddChild(_graph);
        AddChild(_table);

        _table.Picked += row =>
        {
            // Both picks are cleared first so that an earlier selection cannot survive a new
            // click.
            _monitor = null;
            _custom = null;
            foreach (var monitor in All)
            {
                if (Label(monitor) != row[0]) continue;
                _monitor = monitor;
                break;
            }
            // A row that matches no engine monitor must come from the custom list, so its label is
            // kept as the custom monitor's name.
            _custom = _monitor is null ? row[0] : null;
            _graphed.Text = $"graphing {row[0]}";
        };
    }

    public override void Tick(double delta)
    {
        // Only the picked monitor is sampled, once per tick. Until a row is clicked, nothing is
        // pushed to the graph.
        if (_monitor is { } monitor)
            _graph.Push((float)ScaleValue(monitor, Performance.GetMonitor(monitor)));
        else if (_custom is { } name)
            _graph.Push(Performance.GetCustomMonitor(name).AsSingle());
    }

    public override void Refresh()
    {
        var rows = new List<string[]>();
        foreach (var monitor in All)
        {
            if (monitor == Performance.Monitor.MonitorMax) continue; // the count, not a monitor
            rows.Add([Label(monitor), Format(monitor, Performance.GetMonitor(monitor))]);
        }
        foreach (var name in Performance.GetCustomMonitorNames())
            rows.Add([ $"{name}", $"{Performance.GetCustomMonitor(name)}" ]);
        _table.Show(rows);
    }

    private static string Label(Performance.Monitor monitor) =>
        monitor.ToString();

    private static double ScaleValue(Performance.Monitor monitor, double value)
    {
        var name = monitor.ToString();
        // TimeFps also starts with "Time" but counts frames per second, so it is excluded from the
        // seconds-to-milliseconds scaling. A time monitor reading 0.0167 shows as 16.7.
        if (name.StartsWith("Time", StringComparison.Ordinal) && name != "TimeFps")
            return value * 1000.0; // the time monitors are seconds
        // Any monitor whose name contains "Mem" is a byte count, and 52428800 becomes 50.0 MB. The
        // graph and the table both go through this method, so they always share units.
        if (name.Contains("Mem", StringComparison.Ordinal))
            return value / (1024.0 * 1024.0);
        return value;
    }

    private static string Format(Performance.Monitor monitor, double value)
    {
        var scaled = ScaleValue(monitor, value);
        var name = monitor.ToString();
        // This repeats the tests in ScaleValue so that the unit suffix always matches the scaling
        // applied.
        if (name.StartsWith("Time", StringComparison.Ordinal) && name != "TimeFps")
            return FormattableString.Invariant($"{scaled:0.00} ms");
        if (name.Contains("Mem", StringComparison.Ordinal))
            return FormattableString.Invariant($"{scaled:0.0} MB");
        return FormattableString.Invariant($"{scaled:0.##}");
    }
}

/// Managed allocation and the process's resident memory, so a leak is visible without an external
/// profiler. The allocation rate is the total the GC has handed out this second.
public partial class GameDevTabMemory : GameDevTab
{
    public override string Title => "Memory";

    private readonly Label _text = Readout();
    private readonly GameDevGraph _allocGraph = new()
    {
        Unit = "MB/s",
        Budgets = [(50f, "50 MB/s"), (100f, "100 MB/s")],
    };
    private readonly Stopwatch _wall = Stopwatch.StartNew();

    private double _lastWall;
    /// <summary>
    /// Counting starts at construction, so the first measured interval begins when the tab is
    /// created.
    /// </summary>
    private long _lastAllocated = GC.GetTotalAllocatedBytes();

    public GameDevTabMemory()
    {
        _allocGraph.Lines.Add(new GameDevGraph.Series
        {
            Name = "managed alloc",
            Colour = new Color(1.00f, 0.60f, 0.40f, 1f),
        });
        AddChild(_text);
        Section("Managed allocation rate");
        AddChild(_allocGraph);
    }

    public override double RefreshSeconds => 0.5;

    public override void Refresh()
    {
        // The process snapshot is disposed after every refresh.
        using var process = Process.GetCurrentProcess();

        var allocated = GC.GetTotalAllocatedBytes();
        var now = _wall.Elapsed.TotalSeconds;
        var elapsed = now - _lastWall;
        // The first refresh only records a baseline, since _lastWall starts at zero; later
        // refreshes divide the bytes allocated since the previous one by the seconds between them.
        // For example, 30 MB over 0.5 s pushes 60 MB/s.
        if (_lastWall > 0 && elapsed > 0)
            _allocGraph.Push((float)((allocated - _lastAllocated) / elapsed / (1024.0 * 1024.0)));
        _lastAllocated = allocated;
        _lastWall = now;

        _text.Text = "process      (bytes, from the OS)\n"
                   + $"  private    {process.PrivateMemorySize64:N0}\n"
                   + $"  peak       {process.PeakWorkingSet64:N0}\n"
                   + "managed      (bytes, from the GC)\n"
                   + $"  heap size  {GC.GetGCMemoryInfo().HeapSizeBytes:N0}\n"
                   + $"  last gen   {GC.GetGCMemoryInfo().Generation}\n";
    }

    internal static double ReadMonitor(Performance.Monitor monitor) => Performance.GetMonitor(monitor);
}

/// What the peer-to-peer network is doing, from NetBridge.Network(): who this peer is, its shard
/// (the session-level view of who is reachable), and every link as a table with its path and
/// round-trip. The links are the transport truth the shard only suggests.
public partial class GameDevTabNetwork : GameDevTab
{
    public override string Title => "Network";

    private static readonly string[] States = ["offline", "online", "in game", "joinable"];
    private static readonly string[] Statuses = ["idle", "pending", "connected", "lost"];

    private readonly Label _summary = Readout();
    private readonly GameDevTable _shard = new(["player", "friend", "state", "session", "peer"]);
    private readonly GameDevTable _links =
        new(["player", "address", "status", "path", "control", "friend", "relay", "ping ms", "peer"]);

    public GameDevTabNetwork()
    {
        AddChild(_summary);
        // Column indexes refer to the header arrays above: 3 and 4 are session and peer here, and
        // 1 and 8 are address and peer in the links table.
        _shard.SetColumnWidth(3, 280);
        _shard.SetColumnWidth(4, 460);
        _links.SetColumnWidth(1, 130);
        _links.SetColumnWidth(8, 460);
        AddChild(Caption("Shard — players heard in the last 95 s"));
        AddChild(_shard);
        AddChild(Caption("Links — peers holding a virtual address"));
        AddChild(_links);
    }

    public override double RefreshSeconds => 1.0;

    private static Label Caption(string text) => new() { Text = text, Modulate = new Color(0.7f, 0.85f, 1f) };

    /// <summary>
    /// An index outside the name table is shown as its number, so a status of 7 reads "7".
    /// </summary>
    private static string Named(string[] names, int index) =>
        index >= 0 && index < names.Length ? names[index] : index.ToString();
    private static string Address(uint ip) => $"{ip >> 24}.{(ip >> 16) & 255}.{(ip >> 8) & 255}.{ip & 255}";

    public override void Refresh()
    {
        var net = NetBridge.Network();
        // With no network, both tables are emptied so that rows from a previous session do not
        // linger.
        if (net is null)
        {
            _summary.Text = "RexNet is not up.";
            _shard.Show(new List<string[]>());
            _links.Show(new List<string[]>());
            return;
        }

        var self = net.Self;
        int connected = 0;
        var links = new List<string[]>(net.Links.Count);
        foreach (var link in net.Links)
        {
            // Status 2 is "connected" in Statuses. It drives both the connected count and the path
            // column, which is blank for every other status.
            if (link.Status == 2) connected++;
            links.Add(
            [
                link.Name,
                Address(link.VirtualIp),
                Named(Statuses, link.Status),
                link.Status == 2 ? link.Degraded ? "tunnel" : "punched" : "",
                link.ControlLinked ? "up" : "",
                link.IsFriend ? "yes" : "",
                link.IsRelay ? "yes" : "",
                link.RttMs == 0 ? "" : $"{link.RttMs}",
                link.PeerId,
            ]);
        }

        // The shard is the fast, spoken-for view; links say which peers actually hold a path.
        var shard = new List<string[]>(net.Shard.Count);
        foreach (var member in net.Shard)
            shard.Add(
            [
                member.Name,
                member.IsFriend ? "yes" : "",
                Named(States, member.State),
                member.SessionId,
                member.PeerId,
            ]);

        _summary.Text =
            $"peer    {self.PeerId}\n" +
            $"title   {self.TitleId:X8}    address {Address(self.VirtualIp)}\n" +
            $"shard   {(self.ShardId.Length == 0 ? "none" : self.ShardId)}    " +
            $"{net.Shard.Count} members    links {connected} connected of {net.Links.Count}";
        _shard.Show(shard);
        _links.Show(links);
    }
}

/// How long the engine's own frame work took last frame, from Engine_FramePhases: the breakdown
/// that decides what to optimise. Nested phases overlap their parent, so the rows are not expected
/// to sum.
public partial class GameDevTabPhases : GameDevTab
{
    public override string Title => "Phases";

    private readonly GameDevTable _table =
        new(["phase", "last ms", "avg ms", "peak ms", "alloc KB"], sortColumn: 2);

    public GameDevTabPhases()
    {
        Section("Measured phases (nested phases overlap — they do not sum)");
        AddChild(_table);
    }

    public override void Refresh()
    {
        var rows = new List<string[]>();
        foreach (var (name, value) in Engine_FramePhases.Report())
        {
            // Report entries that are not stat dictionaries are skipped.
            if (value is not Dictionary<string, object> stats) continue;
            rows.Add(
            [
                name,
                FormattableString.Invariant($"{stats["lastMs"]:0.00}"),
                FormattableString.Invariant($"{stats["avgMs"]:0.00}"),
                FormattableString.Invariant($"{stats["peakMs"]:0.00}"),
                FormattableString.Invariant($"{stats["allocKB"]:0.0}"),
            ]);
        }
        _table.Show(rows);
    }
}
