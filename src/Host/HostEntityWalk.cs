using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Peldelix.Core;
using Peldelix.Game;
using static Peldelix.Host.HostBridge;

namespace Peldelix.Host
{
	/// <summary>
	/// An off-tick copy of the guest entity list. The walk itself rides a worker
	/// thread, exactly one kicked walk in flight, and the result is a snapshot
	/// taken at an unknown point of the tick, carried with both tick bounds
	/// (a walk that straddles one is torn, not merely stale).
	/// </summary>
	public static class HostEntityWalk
	{
		public static bool Enabled = true;

		public readonly record struct Walk(List<GuestEntity> Entities, uint Unknown, UnknownPlacement[] UnknownVtables, uint BeforeTick = 0, uint AfterTick = 0);

		public static long Taken;
		public static long Waited;

		/// <summary>
		/// Walks whose simulation clock advanced between their start and their end,
		/// counted only when both clock readings were live.
		/// </summary>
		public static long TornWalks;
		public static long WalkTickSpanWorst;
		public static double LastWalkMs;

		private static readonly object Gate = new();
		private static readonly AutoResetEvent _kick = new(initialState: false);
		private static readonly ManualResetEventSlim _done = new(initialState: true);
		private static Thread? _thread;
		private static Walk _result;
		private static ulong _generation;
		private static ulong _kickedGen;
		private static ulong _resultGen;
		private static bool _inFlight;
		
		private static bool _pending;

		/// <summary>Two entity lists, alternated between walks and reused.</summary>
		private static readonly List<GuestEntity>[] _lists = [new(), new()];
		private static int _fill;

		/// <summary>
		/// Start a walk if none is in flight or waiting to be taken.
		/// </summary>
		public static void Kick()
		{
			if (!Enabled || GameEntities.Current is null || !HostBridge.TryGetAbiVersion().HasValue)
			{
				return;
			}

			lock (Gate)
			{
				if (_pending || _inFlight)
				{
					return;
				}

				if (_thread is null)
				{
					_thread = new Thread(Loop) { Name = "peldelix entity walk", IsBackground = true };
					_thread.Start();
				}

				_inFlight = true;
				_kickedGen = _generation;
				_done.Reset();
				_kick.Set();
			}
		}

		/// <summary>
		/// Abandon the carried snapshot and every walk that could deliver one.
		/// An in-flight walk is waited for, but its result is thrown away.
		/// </summary>
		public static void Discard()
		{
			lock (Gate)
			{
				_generation++;
				_pending = false;
				_result = default;

				if (!_inFlight)
				{
					return;
				}
			}

			_done.Wait();

			lock (Gate)
			{
				_pending = false;
				_result = default;
			}
		}

		/// <summary>
		/// Install a snapshot as though a walk had just delivered it, so tests
		/// can push a fixture in instead of waiting on a tick transition.
		/// </summary>
		internal static void InjectPendingForTest(Walk walk)
		{
			lock (Gate)
			{
				_result = walk;
				_resultGen = _generation;
				_pending = true;
			}
		}

		/// <summary>Take the latest walk of the current generation, waiting for
		/// one in flight; false when there is none.</summary>
		public static bool TryTake(out Walk walk)
		{
			ulong waitedGen;

			lock (Gate)
			{
				if (_pending)
				{
					if (_resultGen != _generation)
					{
						// A snapshot from a generation that has since been discarded.
						_pending = false;
						_result = default;
						walk = default;
						return false;
					}

					walk = _result;
					_result = default;
					_pending = false;
					Taken++;
					return true;
				}

				if (!_inFlight || _kickedGen != _generation)
				{
					walk = default;
					return false;
				}

				waitedGen = _kickedGen;
			}

			if (!_done.IsSet)
			{
				
				Waited++;
				_done.Wait();
			}

			lock (Gate)
			{
				if (!_pending || _resultGen != _generation || _resultGen != waitedGen)
				{
					_pending = false;
					_result = default;
					walk = default;
					return false;
				}

				walk = _result;
				_result = default;
				_pending = false;
				Taken++;
				return true;
			}
		}

		private static void Loop()
		{
			while (true)
			{
				_kick.WaitOne();
				List<GuestEntity> list;
				ulong gen;
				lock (Gate)
				{
					list = _lists[_fill];
					_fill ^= 1;
					gen = _kickedGen;
				}

				try
				{
					var gcAt = GC.GetAllocatedBytesForCurrentThread();
					var before = HostBridge.SimClock()?.Phase ?? 0;
					var started = Stopwatch.GetTimestamp();
					var entities = HostBridge.GetEntities(list, out var unknown, out var unknownVtables);
					LastWalkMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
					var after = HostBridge.SimClock()?.Phase ?? 0;

					// A walk is only torn when both endpoints were live: a clock
					// of 0 means no clock was bound, so before == 0 or
					// after == 0 is not a span.
					if (before != 0 && after != 0 && after > before)
					{
						TornWalks++;
						var span = after - before;
						if (span > WalkTickSpanWorst) WalkTickSpanWorst = span;
					}

					Engine_GcFrames.Note(ref Engine_GcFrames.EntityWalkBytes,
						GC.GetAllocatedBytesForCurrentThread() - gcAt);

					var walk = new Walk(entities, unknown, unknownVtables, before, after);
					lock (Gate)
					{
						if (gen == _generation)
						{
							_result = walk;
							_resultGen = gen;
							_pending = true;
						}
						// else: the snapshot outlived its generation and is dropped.
					}
				}
				finally
				{
					lock (Gate)
					{
						_inFlight = false;
						_done.Set();
					}
				}
			}
		}
	}
}
