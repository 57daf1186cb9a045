using System;
using System.Collections.Generic;

namespace Peldelix.Host
{
	/// <summary>
	/// The mirror-write discipline over a flat cycling word grid: a row is republished only when its
	/// lanes differ from what was last published for its address.
	/// </summary>
	public sealed class HostStatedWords(int rows)
	{
		public const int Stride = 29;
		private const int AddressWord = 8;
		/// <summary>Everything that identifies the row before the animation delta.</summary>
		private const int IdentityWords = 12;
		/// <summary>The animation delta: time word, rotation pivot, scroll, modifiers.</summary>
		private const int LookFirst = 20;
		private const int LookWords = 9;
		/// <summary>How far ahead the previous buffer is searched for a keyed match - the walk order is
		/// stable across ticks, so a legitimate change in prefix membership only resyncs a few slots.</summary>
		private const int Lookahead = 8;
		/// <summary>Ended addresses are evicted once every this many walks: an evicted row that comes
		/// back is simply published again.</summary>
		private const int PruneWalks = 600;

		private uint[] _filling = GC.AllocateUninitializedArray<uint>(rows * Stride);
		private uint[] _previous = GC.AllocateUninitializedArray<uint>(rows * Stride);
		private int _previousCount;
		private int _cursor;
		private int _walksSincePrune;
		private HashSet<uint>? _seen;

		/// <summary>Last published identity and animation deltas per native address.</summary>
		private readonly Dictionary<uint, (uint N, uint K, uint T, uint A, uint B, uint E, uint F, (uint Base, uint Gland, uint Pool, uint Seed) Glands)> _stated = [];
		private readonly Dictionary<uint, (uint Time, uint Hash, uint Scroll, uint Rot, uint Flags, uint Amp, uint Period, (uint Dim, uint Width) Look)> _look = [];

		public uint[] Words { get => _filling; }

		/// <summary>Restart the match cursor; every PruneWalks walks, also start collecting the
		/// addresses seen so ended ones can be evicted.</summary>
		public void BeginWalk(int count)
		{
			_cursor = 0;
			_seen = ++_walksSincePrune >= PruneWalks ? new HashSet<uint>(count) : null;
		}

		public bool Changed(int row)
		{
			var at = row * Stride;
			var w = _filling;
			var key = w[at + AddressWord];
			_seen?.Add(key);

			// Look a few slots past the cursor in the previous walk for the same address.
			var found = -1;
			var limit = Math.Min(_cursor + Lookahead, _previousCount);

			for (var r = _cursor; r < limit; r++)
			{
				if (_previous[r * Stride + AddressWord] == key)
				{
					found = r;
					break;
				}
			}

			if (found >= 0)
			{
				_cursor = found + 1;
				var p = found * Stride;
				var a = (ReadOnlySpan<uint>)w;
				var b = (ReadOnlySpan<uint>)_previous;

				if (a.Slice(at, IdentityWords).SequenceEqual(b.Slice(p, IdentityWords))
					&& a.Slice(at + LookFirst, LookWords).SequenceEqual(b.Slice(p + LookFirst, LookWords)))
				{
					return false;
				}
			}

			var state = (w[at + 0], w[at + 1], w[at + 2], w[at + 3], w[at + 4], w[at + 5], w[at + 6],
				(w[at + 7], w[at + 9], w[at + 10], w[at + 11]));
			var look = (w[at + LookFirst], w[at + 21], w[at + 22], w[at + 23], w[at + 24], w[at + 25],
				w[at + 26], (w[at + 27], w[at + 28]));
			var changed = !_stated.TryGetValue(key, out var last) || !last.Equals(state)
				|| !_look.TryGetValue(key, out var lookLast) || !lookLast.Equals(look);

			if (changed)
			{
				_stated[key] = state;
				_look[key] = look;
			}

			return changed;
		}

		/// <summary>The filled buffer becomes the previous walk; the other becomes next walk's fill
		/// target. On a prune walk, every address not seen during the walk is dropped from the
		/// published state.</summary>
		public void EndWalk(int count)
		{
			(_filling, _previous) = (_previous, _filling);
			_previousCount = count;

			if (_seen is null)
			{
				return;
			}

			_walksSincePrune = 0;
			List<uint>? ended = null;

			foreach (var address in _stated.Keys)
			{
				if (!_seen.Contains(address))
				{
					(ended ??= []).Add(address);
				}
			}

			if (ended is not null)
			{
				foreach (var address in ended)
				{
					_stated.Remove(address);
					_look.Remove(address);
				}
			}

			_seen = null;
		}

		/// <summary>A fresh game starts from nothing: cold prefixes and a cold mirror.</summary>
		public void Clear()
		{
			_previousCount = 0;
			_cursor = 0;
			_walksSincePrune = 0;
			_seen = null;
			_stated.Clear();
			_look.Clear();
		}
	}
}
