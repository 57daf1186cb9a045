/*
 * Limits how many tracked OmniLight3D lights are visible at once on Android, fading lights in and
 * out as they enter or leave the allowed set. Callers register lights with Track and route
 * visibility and energy changes through SetShown and SetEnergy, which record what is wanted. Tick,
 * called with the camera and frame delta, engages or releases limiting as the configured limit
 * changes. It reranks every Interval seconds, or sooner when marked dirty, and steps the active
 * fades. Write applies an entry's state to its light, remembering what it last set so unchanged
 * values are not reassigned.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime
{
	/// <summary>
	/// Android dynamic light cap. 0 is unlimited. Lights are ranked by distance to the
	/// nearest camera, with a bonus for lights that are already lit, and fade in and out.
	/// </summary>
	public static class AndroidFxLightLimit
	{
		public const string Key = "android_fx_light_limit";
		public const double Interval = 0.25;
		public const float FadeSeconds = 0.25f;
		public const float LitScale = 0.8f;
		public const float LitMarginMetres = 1f;
		public const float NoEnergy = 0.0001f;

		/// <summary>
		/// Wanted and Energy hold what the caller asked for, Allowed and Level hold the limiter's
		/// verdict and fade level, and ShownNow and EnergyNow mirror what Write last put on the
		/// light.
		/// </summary>
		private sealed class Entry
		{
			public OmniLight3D Light;
			public bool Wanted;
			public float Energy;
			public bool Fresh;
			public bool Measured;
			public bool Allowed = true;
			public float Level = 1f;
			public float Distance = float.MaxValue;
			public bool ShownNow = true;
			public float EnergyNow = -1f;
		}

		private static readonly Dictionary<OmniLight3D, Entry> Entries = new Dictionary<OmniLight3D, Entry>();
		private static readonly List<Entry> All = new List<Entry>();
		private static readonly List<Entry> Fading = new List<Entry>();
		private static readonly Vector3[] Eyes = new Vector3[2];
		/// <summary>
		/// These are scratch buffers indexed by candidate; EnsureCapacity grows all four together.
		/// </summary>
		private static float[] _distance = new float[64];
		private static bool[] _lit = new bool[64];
		private static bool[] _keep = new bool[64];
		private static Entry[] _candidates = new Entry[64];
		/// <summary>
		/// Track prunes freed lights once All reaches twice this count, then resets it to at least
		/// 64.
		/// </summary>
		private static int _prunedAt = 64;
		private static int? _limit;
		private static bool _hooked;
		private static bool _active;
		private static bool _dirty;
		private static int _eyes;
		private static double _since = double.MaxValue;

		public static int Limit
		{
			get
			{
				// The limit is cached after the first read, and the change handler clears it to
				// null. Off Android, or when reading fails, it is 0; negative values are clamped
				// to 0.
				if (_limit is int value) return value;
				value = 0;
				try
				{
					if (Engine_Platform.IsAndroid)
					{
						value = Math.Max(0, Engine_PeldelixConfig.Int(Engine_PeldelixConfig.Read(out string _), Key, 0));
					}
				}
				catch (Exception) { value = 0; }
				if (!_hooked)
				{
					_hooked = true;
					Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
					{
						if (string.Equals(name, Key, StringComparison.OrdinalIgnoreCase)) _limit = null;
					};
				}
				_limit = value;
				return value;
			}
		}

		public static int Lit { get; private set; }
		public static int Competing { get; private set; }

		/// <summary>Lower is nearer; a lit light is 20% nearer plus a 1 m boundary margin.</summary>
		public static float RankKey(float distance, bool lit) =>
			!float.IsFinite(distance) ? float.MaxValue :
			!lit ? distance :
			MathF.Max(0f, distance * LitScale - LitMarginMetres);

		/// <summary>
		/// The winner set's exact bounded selection. Ties prefer already lit; a limit of 0 is
		/// unlimited.
		/// </summary>
		public static int Choose(
			ReadOnlySpan<float> distance,
			ReadOnlySpan<bool> lit,
			int limit,
			Span<bool> keep)
		{
			int count = distance.Length;
			// With limit 0, or with no more candidates than the limit, every candidate is kept.
			if (limit <= 0 || count <= limit)
			{
				keep.Slice(0, count).Fill(true);
				return count;
			}
			keep.Slice(0, count).Clear();
			int chosen = 0;
			// Each pass picks the lowest RankKey among entries not yet kept, so the cost is limit
			// × count. For example, distances {3, 10, 5} with lit {no, yes, no} and limit 2 give
			// keys 3, 7 and 5, keeping entries 0 and 2.
			for (; chosen < limit; chosen++)
			{
				int best = -1;
				float bestKey = float.MaxValue;
				for (int i = 0; i < count; i++)
				{
					if (keep[i]) continue;
					float key = RankKey(distance[i], lit[i]);
					// On equal keys, a lit entry replaces an unlit best.
					if (best < 0 || key < bestKey || key == bestKey && lit[i] && !lit[best])
					{
						best = i;
						bestKey = key;
					}
				}
				if (best < 0) break;
				keep[best] = true;
			}
			return chosen;
		}

		public static float Step(float level, bool allowed, float delta)
		{
			// For example, a delta of 0.05 s moves the level by 0.2, so a full fade takes
			// FadeSeconds.
			float rate = delta / FadeSeconds;
			return allowed ? MathF.Min(1f, level + rate) : MathF.Max(0f, level - rate);
		}

		public static void Track(OmniLight3D light)
		{
			if (!Engine_Platform.IsAndroid) return;
			if (Entries.ContainsKey(light)) return;
			var entry = new Entry { Light = light, Wanted = light.Visible, Energy = light.LightEnergy };
			// While limiting is active, a newly tracked light starts unwanted and hidden at level
			// 0 until SetShown asks for it.
			if (_active)
			{
				entry.Wanted = false;
				entry.Allowed = false;
				entry.Level = 0f;
				entry.ShownNow = false;
				entry.EnergyNow = entry.Energy;
				light.Visible = false;
			}
			Entries[light] = entry;
			All.Add(entry);
			if (All.Count >= _prunedAt * 2)
			{
				Prune();
				_prunedAt = Math.Max(64, All.Count);
			}
		}

		public static void SetShown(OmniLight3D light, bool shown)
		{
			// When limiting is inactive, or the light is untracked, the call goes straight to the
			// light.
			if (!_active || !Entries.TryGetValue(light, out Entry entry))
			{
				light.Visible = shown;
				return;
			}
			if (entry.Wanted == shown) return;
			entry.Wanted = shown;
			// A rerank is forced only when the change affects the allowed set: a newly wanted
			// light that is not allowed, or an unwanted light that held a slot.
			if (shown) { entry.Fresh = true; if (!entry.Allowed) _dirty = true; }
			else if (entry.Allowed) _dirty = true;
			Write(entry);
		}

		public static void SetEnergy(OmniLight3D light, float energy)
		{
			if (!_active || !Entries.TryGetValue(light, out Entry entry))
			{
				light.LightEnergy = energy;
				return;
			}
			// Rising above NoEnergy counts like being newly shown, since Rank withdraws lights at
			// or below it.
			bool rose = entry.Energy <= NoEnergy && energy > NoEnergy;
			entry.Energy = energy;
			if (rose && entry.Wanted) { entry.Fresh = true; if (!entry.Allowed) _dirty = true; }
			Write(entry);
		}

		public static void Tick(Camera3D camera, double delta)
		{
			int limit = Limit;
			// A limit of 0 turns limiting off, and Release restores the lights.
			if (limit <= 0) { if (_active) Release(); return; }
			if (!_active) Engage();
			_since += delta;
			// With no camera position, ranking is skipped and _dirty stays set. A dirty-only rank
			// keeps _since running and remeasures only fresh or unmeasured lights.
			if ((_since >= Interval || _dirty) && ReadEyes(camera))
			{
				bool full = _since >= Interval;
				if (full) _since = 0;
				Rank(limit, full);
				_dirty = false;
			}
			// The loop runs backward so that freed or finished entries can be removed in place.
			for (int i = Fading.Count - 1; i >= 0; i--)
			{
				Entry entry = Fading[i];
				if (!GodotObject.IsInstanceValid(entry.Light)) { Fading.RemoveAt(i); continue; }
				entry.Level = Step(entry.Level, entry.Allowed, (float)delta);
				Write(entry);
				if (entry.Level == 0f || entry.Level == 1f) Fading.RemoveAt(i);
			}
		}

		/// <summary>
		/// The current visibility and energy become the wanted state at full level. _since is set
		/// to MaxValue so that the next rank is full.
		/// </summary>
		private static void Engage()
		{
			Prune();
			foreach (Entry entry in All)
			{
				entry.Wanted = entry.Light.Visible;
				entry.Energy = entry.Light.LightEnergy;
				entry.Allowed = true;
				entry.Level = 1f;
				entry.Fresh = false;
				entry.Measured = false;
				entry.ShownNow = entry.Wanted;
				entry.EnergyNow = entry.Energy;
			}
			Fading.Clear();
			_active = true;
			_dirty = true;
			_since = double.MaxValue;
		}

		/// <summary>
		/// Restores every live light to its wanted visibility and full energy, writing only the
		/// values that differ.
		/// </summary>
		private static void Release()
		{
			Prune();
			foreach (Entry entry in All)
			{
				entry.Allowed = true;
				entry.Level = 1f;
				if (entry.EnergyNow != entry.Energy) entry.Light.LightEnergy = entry.Energy;
				if (entry.ShownNow != entry.Wanted) entry.Light.Visible = entry.Wanted;
				entry.EnergyNow = entry.Energy;
				entry.ShownNow = entry.Wanted;
			}
			Fading.Clear();
			_active = false;
			Lit = 0;
			Competing = 0;
		}

		/// <summary>
		/// Extra cameras beyond Eyes.Length are ignored.
		/// </summary>
		private static bool ReadEyes(Camera3D camera)
		{
			_eyes = 0;
			var views = Engine_Views.Cameras(Engine_Views.Primary(camera));
			foreach (Camera3D eye in views)
			{
				if (_eyes == Eyes.Length) break;
				Eyes[_eyes++] = eye.GlobalPosition;
			}
			return _eyes > 0;
		}

		private static void Rank(int limit, bool full)
		{
			int count = 0;
			// Freed lights are dropped from both collections. Unwanted, energyless and out-of-tree
			// lights are withdrawn at once rather than faded.
			for (int i = All.Count - 1; i >= 0; i--)
			{
				Entry entry = All[i];
				OmniLight3D light = entry.Light;
				if (!GodotObject.IsInstanceValid(light)) { Entries.Remove(light); All.RemoveAt(i); continue; }
				if (!entry.Wanted || entry.Energy <= NoEnergy || !light.IsInsideTree()) { Withdraw(entry); continue; }
				// Between full passes, lights that are not fresh keep the distance measured
				// earlier.
				if (full || entry.Fresh || !entry.Measured)
				{
					entry.Measured = true;
					entry.Distance = NearestEye(light.GlobalPosition);
					// A light past the end of its distance fade does not compete.
					if (light.DistanceFadeEnabled &&
						entry.Distance > light.DistanceFadeBegin + light.DistanceFadeLength)
						entry.Distance = float.MaxValue;
				}
				if (entry.Distance == float.MaxValue) { Withdraw(entry); continue; }
				EnsureCapacity(count + 1);
				_candidates[count] = entry;
				_distance[count] = entry.Distance;
				// The current Allowed flag feeds the lit input, giving lights that are already
				// allowed RankKey's preference.
				_lit[count] = entry.Allowed;
				count++;
			}
			Competing = count;
			Lit = Choose(_distance.AsSpan(0, count), _lit.AsSpan(0, count), limit, _keep.AsSpan(0, count));
			for (int i = 0; i < count; i++)
			{
				Entry entry = _candidates[i];
				bool keep = _keep[i];
				// A fresh light that wins a slot appears at full level at once, while other
				// verdict changes start a fade.
				if (keep && !entry.Allowed && entry.Fresh) entry.Level = 1f;
				entry.Fresh = false;
				if (entry.Allowed != keep) { entry.Allowed = keep; StartFade(entry); }
				Write(entry);
				_candidates[i] = null;
			}
		}

		private static void Withdraw(Entry entry)
		{
			entry.Fresh = false;
			// An entry that is already withdrawn is skipped; otherwise it is hidden at once with
			// no fade.
			if (!entry.Allowed && entry.Level == 0f) return;
			entry.Allowed = false;
			entry.Level = 0f;
			Write(entry);
		}

		private static void StartFade(Entry entry) { if (!Fading.Contains(entry)) Fading.Add(entry); }

		private static float NearestEye(Vector3 at)
		{
			float best = float.MaxValue;
			for (int i = 0; i < _eyes; i++) best = MathF.Min(best, Eyes[i].DistanceSquaredTo(at));
			// Squared distances are compared, and a single square root is taken at the end.
			return MathF.Sqrt(best);
		}

		private static void Write(Entry entry)
		{
			if (!GodotObject.IsInstanceValid(entry.Light)) return;
			// The light is visible while it is wanted and is either allowed or still fading out.
			// Its energy is the requested energy times the level, so 2.0 at level 0.5 gives 1.0.
			bool shown = entry.Wanted && (entry.Allowed || entry.Level > 0f);
			if (shown)
			{
				float energy = entry.Energy * entry.Level;
				// The tolerance avoids rewriting the light's energy for negligible differences.
				if (MathF.Abs(energy - entry.EnergyNow) > 0.00001f)
				{
					entry.Light.LightEnergy = energy;
					entry.EnergyNow = energy;
				}
			}
			if (shown != entry.ShownNow)
			{
				entry.Light.Visible = shown;
				entry.ShownNow = shown;
			}
		}

		private static void Prune()
		{
			for (int i = All.Count - 1; i >= 0; i--)
				if (!GodotObject.IsInstanceValid(All[i].Light)) { Entries.Remove(All[i].Light); All.RemoveAt(i); }
		}

		private static void EnsureCapacity(int n)
		{
			if (n <= _distance.Length) return;
			// The buffers at least double in size, so needing 65 of 64 gives 128.
			int size = Math.Max(n, _distance.Length * 2);
			Array.Resize(ref _distance, size);
			Array.Resize(ref _lit, size);
			Array.Resize(ref _keep, size);
			Array.Resize(ref _candidates, size);
		}
	}
}
