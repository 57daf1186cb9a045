using System;
using System.Collections.Generic;
using System.Threading;
using Godot;

namespace Peldelix.Core
{
	/// <summary>
	/// Where one level load goes: mark names against the monotonic clock, weighted buckets as workers add, and
	/// frame work off the process loop and the idle gap between frames.
	/// </summary>
	public static class Engine_LoadTimeline
	{
		/// <summary>
		/// What loading a level costs, each weighted by its items rather than by task count.
		/// </summary>
		public enum Category
		{
			RegionBuild,
			StaticTwins,
			PropStep,
			PropSyncLoad,
			PropBake,
			EntityCreate,
		}

		/// <summary>
		/// Category values index these arrays, so they must stay numbered 0 to n-1 in order.
		/// </summary>
		private static readonly int CategoryCount = Enum.GetValues<Category>().Length;
		private static readonly long[] CategoryTicks = new long[CategoryCount];
		private static readonly long[] CategoryItems = new long[CategoryCount];
		private static readonly long[] CategoryPeak = new long[CategoryCount];

		private static readonly object Gate = new();
		private static bool _open;
		private static string _what = string.Empty;
		private static readonly List<(string name, long at)> Marks = new();
		private static long _openedAt;
		private static long _releasedAt;
		/// <summary>Baselines at Open, so Released can report the window it actually closed over.</summary>
		private static Engine_ServerSyncs.Snapshot _syncsAtOpen;
		private static Engine_ServerSyncs.Snapshot _syncsAtRelease;
		/// <summary>What Totals read at the moment the window closed, kept for Report() to serve after the window has closed.</summary>
		private static Dictionary<string, object> _atRelease;

		/// <summary>
		/// Read without the lock; Add and the frame hooks rely on it to drop figures once the
		/// window closes.
		/// </summary>
		public static bool IsOpen => Volatile.Read(ref _open);

		/// <summary>Starts a fresh window, or replaces one that had already been released.</summary>
		public static void Open(string what)
		{
			long now = System.Diagnostics.Stopwatch.GetTimestamp();
			lock (Gate)
			{
				// An open, unreleased window is kept: a second Open only adds a mark under its
				// name and leaves the label and baselines alone.
				if (!_open || _releasedAt != 0)
				{
					_open = true;
					_openedAt = now;
					_releasedAt = 0;
					_what = what;
					Marks.Clear();
					_atRelease = null;
					_syncsAtOpen = Engine_ServerSyncs.Take();
					_syncsAtRelease = default;
					for (int c = 0; c < CategoryCount; c++)
					{
						Interlocked.Exchange(ref CategoryTicks[c], 0);
						Interlocked.Exchange(ref CategoryItems[c], 0);
						Interlocked.Exchange(ref CategoryPeak[c], 0);
					}
					_frames = 0;
					_processTicks = 0;
					_engineTicks = 0;
					_longestFrameTicks = 0;
					_lastFrameStart = 0;
					_lastFrameEnd = 0;
					_allocatedAtOpen = GC.GetTotalAllocatedBytes();
					_gen0AtOpen = GC.CollectionCount(0);
					_gen1AtOpen = GC.CollectionCount(1);
					_gen2AtOpen = GC.CollectionCount(2);
					_pauseAtOpen = GC.GetTotalPauseDuration().TotalMilliseconds;
				}
				// The opening name is the first mark, at 0.00 s on a fresh window.
				MarkLocked(what, now);
			}
		}

		public static void Mark(string name)
		{
			long now = System.Diagnostics.Stopwatch.GetTimestamp();
			lock (Gate)
			{
				if (_open)
					MarkLocked(name, now);
			}
		}

		private static void MarkLocked(string name, long at)
		{
			// The first mark under a name wins; a repeat keeps the earlier time.
			foreach (var (existing, _) in Marks)
				if (existing == name)
					return;
			Marks.Add((name, at));
		}

		/// <summary>
		/// Closes the window and prints what it covered.
		/// </summary>
		public static void Released()
		{
			long now = System.Diagnostics.Stopwatch.GetTimestamp();
			Dictionary<string, object> atRelease;
			var report = new System.Text.StringBuilder();
			lock (Gate)
			{
				// Releasing twice, or with nothing open, prints nothing.
				if (!_open || _releasedAt != 0)
					return;
				MarkLocked("released", now);
				_syncsAtRelease = Engine_ServerSyncs.Take();
				// The release mark, the server snapshot and the totals all share one timestamp.
				atRelease = Totals(now, _syncsAtRelease);
				_releasedAt = now;
				_atRelease = atRelease;
				Volatile.Write(ref _open, false);
				foreach (var (name, at) in Marks)
					report.Append($" {name} {(at - _openedAt) / (double)System.Diagnostics.Stopwatch.Frequency:0.00}");
				for (int c = 0; c < CategoryCount; c++)
				{
					long items = Interlocked.Read(ref CategoryItems[c]);
					if (items == 0)
						continue;
					report.Append($"; {(Category)c} {items}x {Interlocked.Read(ref CategoryTicks[c]) * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0} ms");
				}
			}
			// Printed outside the lock; the GC figures are read now rather than at the release
			// timestamp, and the shift truncates to whole MB, so 4,089,446 bytes shows 3.
			GD.Print($"[load] {_what} to release in {(now - _openedAt) / (double)System.Diagnostics.Stopwatch.Frequency:0.00} s over {atRelease["frames"]} frame(s), process {atRelease["processMs"]} ms, engine {atRelease["engineMs"]} ms; " +
				$"{Engine_ServerSyncs.Describe(_syncsAtOpen, _syncsAtRelease)}" +
				$"; allocated {(GC.GetTotalAllocatedBytes() - _allocatedAtOpen) >> 20} MB, gc gen0 +{GC.CollectionCount(0) - _gen0AtOpen} " +
				$"gen1 +{GC.CollectionCount(1) - _gen1AtOpen} gen2 +{GC.CollectionCount(2) - _gen2AtOpen}, " +
				$"pause {GC.GetTotalPauseDuration().TotalMilliseconds - _pauseAtOpen:0} ms; at{report}");
		}

		/// <summary>
		/// Weighs one span of work against the open window, so a phase can be split into its serial wall and the bounded parallel work inside it.
		/// </summary>
		public static void Add(Category category, long ticks, int items = 1)
		{
			if (!Volatile.Read(ref _open))
				return;
			int at = (int)category;
			Interlocked.Add(ref CategoryTicks[at], ticks);
			Interlocked.Add(ref CategoryItems[at], items);
			long seen = Volatile.Read(ref CategoryPeak[at]);
			// Retries only while another thread has moved the peak to something still below ticks;
			// the peak is the largest single call, not the largest item.
			while (ticks > seen)
			{
				long was = Interlocked.CompareExchange(ref CategoryPeak[at], ticks, seen);
				if (was == seen)
					break;
				seen = was;
			}
		}

		private static long _frames;
		/// <summary>Spent between a frame's start and its end.</summary>
		private static long _processTicks;
		/// <summary>Spent between one frame's end and the next frame's start.</summary>
		private static long _engineTicks;
		private static long _longestFrameTicks;
		private static long _lastFrameStart;
		private static long _lastFrameEnd;
		/// <summary>Process-wide, so its delta across the window is what this load allocated whichever thread the allocation happened on.</summary>
		private static long _allocatedAtOpen;
		private static int _gen0AtOpen;
		private static int _gen1AtOpen;
		private static int _gen2AtOpen;
		private static double _pauseAtOpen;

		/// <summary>
		/// The frame fields are plain and unlocked, so these two hooks expect one calling thread.
		/// </summary>
		public static void FrameStart(long stamp)
		{
			if (!Volatile.Read(ref _open))
				return;
			// Engine time is the gap since the previous frame's end; the first frame in a window
			// has no gap to count.
			if (_lastFrameEnd != 0)
				_engineTicks += stamp - _lastFrameEnd;
			// Measured start to start, so the longest frame includes the engine gap before it.
			if (_lastFrameStart != 0)
				_longestFrameTicks = Math.Max(_longestFrameTicks, stamp - _lastFrameStart);
			_lastFrameStart = stamp;
			_frames++;
		}

		public static void FrameEnd(long stamp)
		{
			// An end with no start seen in this window is dropped.
			if (!Volatile.Read(ref _open) || _lastFrameStart == 0)
				return;
			_processTicks += stamp - _lastFrameStart;
			_lastFrameEnd = stamp;
		}

		/// <summary>
		/// Every figure across the window: live while it is open, as it stood at release once closed, and null if none was opened.
		/// </summary>
		public static Dictionary<string, object> Report()
		{
			long now = System.Diagnostics.Stopwatch.GetTimestamp();
			lock (Gate)
			{
				if (!_open && _atRelease == null)
					return null;
				// A live window is read against now.
				var report = _open ? Totals(now, Engine_ServerSyncs.Take()) : new Dictionary<string, object>(_atRelease);
				report["what"] = _what;
				var marks = new Dictionary<string, object>();
				foreach (var (name, at) in Marks)
					marks[name] = Math.Round((at - _openedAt) / (double)System.Diagnostics.Stopwatch.Frequency, 2);
				report["marksS"] = marks;
				report["atRelease"] = _atRelease;
				return report;
			}
		}

		private static Dictionary<string, object> Totals(long now, Engine_ServerSyncs.Snapshot syncs)
		{
			double ms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
			var items = new Dictionary<string, object>();
			for (int c = 0; c < CategoryCount; c++)
			{
				// A category with no items is left out even if it has ticks; meanMs is per item,
				// so 30 ms over 12 items is 2.5.
				long n = Interlocked.Read(ref CategoryItems[c]);
				if (n == 0)
					continue;
				long t = Interlocked.Read(ref CategoryTicks[c]);
				items[((Category)c).ToString()] = new Dictionary<string, object>
				{
					["items"] = n,
					["ms"] = Math.Round(t * ms, 1),
					["meanMs"] = Math.Round(t * ms / n, 3),
					["peakMs"] = Math.Round(Interlocked.Read(ref CategoryPeak[c]) * ms, 2),
				};
			}
			return new Dictionary<string, object>
			{
				["wallS"] = Math.Round((now - _openedAt) / (double)System.Diagnostics.Stopwatch.Frequency, 2),
				["frames"] = _frames,
				["processMs"] = Math.Round(_processTicks * ms, 0),
				["engineMs"] = Math.Round(_engineTicks * ms, 0),
				["longestFrameMs"] = Math.Round(_longestFrameTicks * ms, 1),
				["items"] = items,
				["serverSyncs"] = Engine_ServerSyncs.Report(_syncsAtOpen, syncs),
			};
		}
	}
}
