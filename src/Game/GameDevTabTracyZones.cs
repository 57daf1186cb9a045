using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// Tracy's zone statistics over a time range: every zone with its count and
/// total, mean and median and 95th percentile and maximum, and self time.
/// Picking a zone shows how its instances take time — every one drawn, and
/// the slowest listed below the bars.
/// </summary>
public partial class GameDevTabTracyZones : GameDevTab
{
	public override string Title => "Tracy zones";
	public override double RefreshSeconds => 1.0;

	private const int Buckets = 64;
	private const int Slowest = 40;

	private readonly GameDevTracyScope _scope = new();
	private readonly GameDevTable _table = new(
		["zone", "count", "total ms", "mean ms", "median ms", "p95 ms", "max ms", "self ms", "% of range"], 2);
	private readonly Label _summary = Readout();
	private readonly Label _found = Readout();
	private readonly GameDevTracyHistogram _histogram = new();
	private readonly GameDevTable _slowest = new(["instance", "duration ms", "at", "thread"], -1);

	private readonly Dictionary<string, short> _srclocs = [];
	private readonly Dictionary<string, string> _locations = [];
	private readonly List<HostTracy.Instance> _slowestShown = [];
	/// <summary>
	/// ulong.MaxValue means nothing is shown yet, so the next refresh always rebuilds and reloads
	/// the thread list.
	/// </summary>
	private ulong _shownZones = ulong.MaxValue;
	/// <summary>
	/// short.MinValue means no zone is picked, so refreshes leave the histogram and slowest list
	/// alone.
	/// </summary>
	private short _picked = short.MinValue;
	private string _pickedName = "";
	private bool _stale = true;

	public GameDevTabTracyZones()
	{
		AddChild(_scope);
		AddChild(_summary);
		// Both halves sit in a split whose divider can be dragged either
		// way — carrying the whole window's contents on one vertical
		// scrollbar means the zone that was being compared scrolls away
		// with the list
		var split = new VSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
		split.AddChild(_table);
		var instances = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
		instances.AddChild(_found);
		var lower = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
		lower.AddChild(_histogram);
		_slowest.CustomMinimumSize = new Vector2(360, 150);
		lower.AddChild(_slowest);
		instances.AddChild(lower);
		split.AddChild(instances);
		AddChild(split);
		// Marking stale is what makes a stopped capture recompute after a scope change, since its
		// zone count stays the same.
		_scope.Changed += () => { _stale = true; Refresh(); };
		_table.Picked += row =>
		{
			if (!_srclocs.TryGetValue(row[0], out var id)) return;
			_picked = id;
			_pickedName = row[0];
			FindPicked();
		};
		_slowest.Picked += row =>
		{
			// Rows are numbered from 1 and map back by position into the list last shown;
			// out-of-range or unparsable numbers are ignored.
			if (!int.TryParse(row[0], out var position) || position < 1 || position > _slowestShown.Count) return;
			var instance = _slowestShown[position - 1];
			GameDevTabTracy.Reveal(instance.Start, instance.End);
		};
	}

	public override void Refresh()
	{
		var status = HostTracy.GetStatus();
		if (status.Capture == HostTracy.CaptureState.None)
		{
			_summary.Text = "no capture — start one on the Tracy tab";
			_table.Show([]);
			_histogram.Show(null);
			_slowest.Show([]);
			_found.Text = "";
			_shownZones = ulong.MaxValue;
			// Clearing the pick keeps a later capture from searching for a srcloc of the old one.
			_picked = short.MinValue;
			return;
		}
		// A live capture is re-summarised each second; a stopped one only
		// when its zones or the scope change
		if (status.Capture == HostTracy.CaptureState.Stopped && status.Zones == _shownZones && !_stale) return;
		// The thread list can grow while a capture plays; refreshing it only
		// then keeps the picker stable on a fixed trace
		if (_shownZones == ulong.MaxValue || status.Capture != HostTracy.CaptureState.Stopped)
			_scope.ReloadThreads();
		_shownZones = status.Zones;
		_stale = false;
		var (from, to) = _scope.Range;
		var stats = _scope.Whole
			? HostTracy.ZoneStats()
			: HostTracy.ZoneStats(_scope.Thread, from, to);
		// The percentage is taken over the part of the range the capture covers, e.g. a 0–10 s
		// range over a 2–5 s capture gives a 3 s span, and a 1.5 s total shows 50.0.
		var lo = Math.Max(from, status.FirstNs);
		var hi = Math.Min(to, status.LastNs);
		// At least 1 ns, so an empty overlap cannot divide by zero.
		var span = Math.Max(1, hi - lo);
		var rows = new List<string[]>(stats.Count);
		_srclocs.Clear();
		_locations.Clear();
		foreach (var stat in stats)
		{
			// The key column is how a pick finds its instances — two zones with an
			// empty name are still distinct srclocs
			var source = HostTracy.Location(stat.SrcLoc);
			// Two srclocs can share a name — the same label in two files — and
			// a dictionary keyed on the name alone loses one; the table says
			// which one it is instead
			var key = _srclocs.ContainsKey(source.Name) ? $"{source.Name} ({stat.SrcLoc})" : source.Name;
			_srclocs[key] = stat.SrcLoc;
			// The where — file, line and function — goes in the row below the
			// header, which only says the name
			_locations[key] = source.File.Length != 0
				? $"{source.Function}   —   {source.File}:{source.Line}"
				: source.Function;
			// The mean divides by at least 1, so a zero count gives 0, not NaN.
			rows.Add([key,
				stat.Count.ToString(), Ms(stat.Total),
				Ms((double)stat.Total / Math.Max(1UL, stat.Count)),
				Ms(stat.Median), Ms(stat.P95), Ms(stat.Max), Ms(stat.SelfTotal),
				FormattableString.Invariant($"{(double)stat.Total / span * 100:0.0}")]);
		}
		_summary.Text = $"{rows.Count} zones over {GameDevTracyTimeline.FormatNs(span)}, {_scope.Describe()}" +
			(status.Capture == HostTracy.CaptureState.Stopped ? "" : "   ·   live, updating each second") +
			"   ·   pick a zone to find its instances";
		_table.Show(rows);
		// Searching again keeps the histogram in step with a live capture and the new scope.
		if (_picked != short.MinValue) FindPicked();
	}

	/// <summary>Every instance of the picked zone over the range, with the
	/// slowest few listed beneath.</summary>
	private void FindPicked()
	{
		var (from, to) = _scope.Range;
		var found = HostTracy.FindZone(_picked, _scope.Thread, from, to, Buckets, true, Slowest);
		_histogram.Show(found);
		// The location is blank if the picked name is not in the current table.
		var place = _locations.TryGetValue(_pickedName, out var where) ? where : "";
		_found.Text = found.Count == 0
			? $"{_pickedName}: no instances in this range"
			: $"{_pickedName}: {found.Count:N0} instances   ·   total {GameDevTracyTimeline.FormatNs(found.Total)}   ·   " +
				$"median {GameDevTracyTimeline.FormatNs(found.Median)}   ·   p95 {GameDevTracyTimeline.FormatNs(found.P95)}   ·   " +
				$"max {GameDevTracyTimeline.FormatNs(found.Max)}" + $"\n{place}";
		var status = HostTracy.GetStatus();
		var threads = new Dictionary<ulong, string>();
		foreach (var thread in HostTracy.Threads()) threads[thread.Id] = thread.Name;
		// Remembered by position for the pick handler
		_slowestShown.Clear();
		_slowestShown.AddRange(found.Slowest);
		var rows = new List<string[]>();
		for (var i = 0; i < found.Slowest.Count; i++)
		{
			var instance = found.Slowest[i];
			rows.Add([(i + 1).ToString(), Ms(instance.End - instance.Start),
				GameDevTracyTimeline.FormatNs(instance.Start - status.FirstNs),
				threads.TryGetValue(instance.Thread, out var name) ? name : instance.Thread.ToString()]);
		}
		_slowest.Show(rows);
	}

	/// <summary>
	/// Nanoseconds to milliseconds at three places, e.g. 1,234,567 ns gives "1.235".
	/// </summary>
	private static string Ms(double ns) => (ns / 1e6).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
}
