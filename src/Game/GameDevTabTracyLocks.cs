using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// The two sorts of report that answer "why is this slow": who waited for what, and who allocated how much.
///
/// Each lock lists how often it was acquired and contended, and its wait and hold times. Pick a lock and the timeline
/// reveals its worst wait; a confined range recomputes the waits inside it, which is how to ask about one frame rather
/// than the whole run.
///
/// Memory pools show what each pool allocated, what is still live and its peak. Picking a pool lists its largest
/// allocations.
/// </summary>
public partial class GameDevTabTracyLocks : GameDevTab
{
	public override string Title => "Tracy locks & memory";
	public override double RefreshSeconds => 1.0;
	private const int LargestCapacity = 200;

	private readonly GameDevTracyScope _scope = new();
	private readonly Label _summary = Readout();
	private readonly GameDevTable _locks = new(["lock", "threads", "acquired", "contended", "contended %", "wait ms", "longest wait ms",
		"hold ms", "longest hold ms"], 5);
	private readonly GameDevTable _pools = new(["pool", "allocations", "live", "live MB", "peak MB"], 3);
	private readonly GameDevTable _largest = new(["#", "id", "size KB", "made at"], -1);

	/// <summary>
	/// Maps a lock name to its worst wait's start and length in ns. It is rebuilt on each refresh,
	/// so picking a lock reveals the wait inside the current scope.
	/// </summary>
	private readonly Dictionary<string, (long at, long length)> _worst = new();
	private string _pickedPool = string.Empty;
	/// <summary>
	/// This is the fingerprint of the capture last drawn. It is set to ulong.MaxValue when no
	/// capture is present, so a new capture is compared against that rather than against an older
	/// capture.
	/// </summary>
	private ulong _shown = ulong.MaxValue;
	private bool _stale = true;

	public GameDevTabTracyLocks()
	{
		AddChild(_scope);
		AddChild(_summary);

		var split = new VSplitContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		split.AddChild(_locks);
		var bottom = new HSplitContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		bottom.AddChild(_pools);
		_largest.CustomMinimumSize = new Vector2(380f, 140f);
		bottom.AddChild(_largest);
		split.AddChild(bottom);
		AddChild(split);

		_scope.Changed += () =>
		{
			_stale = true;
			Refresh();
		};
		_locks.Picked += row =>
		{
			// A lock that never waited has a zero length, so there is nothing to reveal.
			if (_worst.TryGetValue(row[0], out var worst) && worst.length > 0)
			{
				GameDevTabTracy.Reveal(worst.at, worst.at + worst.length);
			}
		};
		_pools.Picked += row =>
		{
			_pickedPool = row[0];
			ShowLargest();
		};
	}

	public override void Refresh()
	{
		var status = HostTracy.GetStatus();
		if (status.Capture == HostTracy.CaptureState.None)
		{
			_summary.Text = "no capture — start one on the Tracy tab";
			_locks.Show([]);
			_pools.Show([]);
			_largest.Show([]);
			_shown = ulong.MaxValue;
			return;
		}

		// A stopped capture is analysed again only when its counts change or the scope moves.
		var live = status.Capture != HostTracy.CaptureState.Stopped;
		// Folds the zone count and the last timestamp into one value. A change in only one of them
		// always changes the result.
		var count = status.Zones ^ (ulong)status.LastNs;
		if (!live && count == _shown && !_stale)
		{
			return;
		}
		_shown = count;
		_stale = false;
		var (from, to) = _scope.Range;

		var rows = new List<string[]>();
		_worst.Clear();
		foreach (var info in HostTracy.Locks(from, to))
		{
			// If two locks share a name, the later one's worst wait is kept.
			_worst[info.Name] = (info.WorstWaitAt, info.WaitMax);
			// The contended percentage divides by at least 1, so a lock that was never acquired
			// shows 0.0 rather than NaN. For example, 3 contended out of 12 acquired gives 25.0.
			rows.Add(new[]
			{
				info.Name,
				info.Threads.ToString(),
				info.Acquired.ToString(),
				info.Contended.ToString(),
				(info.Contended * 100.0 / Math.Max(1UL, info.Acquired)).ToString("0.0", CultureInfo.InvariantCulture),
				Ms(info.WaitTotal), Ms(info.WaitMax), Ms(info.HoldTotal), Ms(info.HoldMax),
			});
		}
		_locks.Show(rows);

		var pools = new List<string[]>();
		foreach (var pool in HostTracy.MemoryPools())
		{
			// Pools ignore the zone scope and count the whole capture.
			pools.Add(new[]
			{
				pool.Name,
				pool.Allocations.ToString(),
				pool.Live.ToString(),
				(pool.Bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture),
				(pool.Peak / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture),
			});
		}
		_pools.Show(pools);
		// Empty means no pool has been picked yet. Otherwise the picked pool's list is refreshed
		// along with the rest.
		if (_pickedPool.Length > 0)
		{
			ShowLargest();
		}

		_summary.Text = $"{rows.Count} locks over {_scope.Describe()}   ·   {pools.Count} memory pools (whole capture)"
			+ (live ? "   ·   live, updating each second" : string.Empty)
			+ "   ·   pick a lock for its longest wait, a pool for its largest allocations";
	}

	private void ShowLargest()
	{
		var status = HostTracy.GetStatus();
		var rows = new List<string[]>();
		// Shows at most LargestCapacity (200) rows. Times are relative to the capture's first
		// timestamp.
		var allocations = HostTracy.LargestAllocations(_pickedPool, LargestCapacity);
		for (var i = 0; i < allocations.Count; i++)
		{
			rows.Add(new[]
			{
				(i + 1).ToString(),
				$"0x{allocations[i].Id:X}",
				(allocations[i].Size / 1024.0).ToString("0.0", CultureInfo.InvariantCulture),
				GameDevTracyTimeline.FormatNs(allocations[i].Time - status.FirstNs),
			});
		}
		_largest.Show(rows);
	}

	/// <summary>
	/// For example, 1,500,000 ns reads as "1.500".
	/// </summary>
	private static string Ms(long ns) => (ns / 1e6).ToString("0.000", CultureInfo.InvariantCulture);
}
