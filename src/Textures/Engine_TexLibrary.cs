using Godot;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Ui;

namespace Peldelix.Textures;

/// <summary>
/// Owns texture creation and enhancement.
///
/// CREATION
/// A caller asks for a texture and gets an ImageTexture back at once, decoded
/// from the cached base image or from the source file. Identical virtual paths
/// share one texture.
///
/// ENHANCEMENT
/// Enhanced images are produced on worker threads and swapped into the SAME
/// texture object on the main thread, so every material that holds it sees the
/// improved pixels and no caller has to know it happened. Enhanced results are
/// cached.
///
/// ORM
/// Specular and normal maps are packed into one occlusion/roughness/metallic
/// texture once at load, unless an authored ORM sibling file exists. Composed
/// ORMs are shared by source identity and by pixel content.
/// </summary>
public static class Engine_TexLibrary
{
	// ── Unified raw textures, RGBA residency and free UI upscales ─────────

	/// <summary>Number of texture loads that could not be decoded.</summary>
	public static long FailedDecodes;

	/// <summary>
	/// A texture load that already failed this session, under the same normalized
	/// path and semantic key as the library ledger. Each value is the Stopwatch
	/// timestamp at which a retry is allowed. <see cref="Clear"/> and
	/// <see cref="TrimToBudget"/> discard the set.
	/// </summary>
	private static readonly Dictionary<string, long> FailedUntil = new();

	/// <summary>
	/// A failed load is not retried on every demand for five seconds.
	/// </summary>
	private const long FailedRetrySeconds = 5;

	private const string TracedPool = "texture cache";

	private static readonly Dictionary<string, Entry> Live = new(StringComparer.Ordinal);
	private static readonly Dictionary<string, Job> InFlight = new(StringComparer.Ordinal);
	private static readonly PriorityQueue<Job, long> Queue = new(); // lower key first
	private static readonly ConcurrentQueue<Action> Completions = new();
	private static readonly object Gate = new();
	private static readonly Dictionary<string, object> ComposedOrmFlights = new(StringComparer.Ordinal);
	private static long _sequence;
	private static long _accessClock;
	private static long _lastReported = -1;
	private static bool _workersStarted;
	/// <summary>
	/// Both per-frame budgets are 16 MiB, 16,777,216 bytes.
	/// </summary>
	private const long MaxSyncUiEnhancedBytesPerFrame = 16L * 1024 * 1024;
	private const long MaxPumpBytesPerFrame = 16L * 1024 * 1024;
	private static long _syncUiEnhancedBytesThisFrame;
	private static long _pumpedBytesThisFrame;

	private enum EnhancementState { None, Declined, Enhanced }

	private enum JobKind { Enhance, Revert }

	private sealed class Entry
	{
		public required string Path { get; init; }
		public required TexSemantic Semantic { get; init; }
		public required Func<string, byte[]?> Read { get; init; }
		/// <summary>
		/// The strong handle for a texture this library created. A texture a
		/// caller owns is only held weakly, through <see cref="WeakTexture"/>.
		/// </summary>
		public ImageTexture? Texture;
		public WeakReference<ImageTexture>? WeakTexture;
		public bool HasAlpha;
		public EnhancementState State;
		/// <summary>
		/// The strong handle wins. Otherwise the weak one is used, which yields null once the
		/// caller's texture is collected.
		/// </summary>
		public ImageTexture? Target => Texture ?? (WeakTexture?.TryGetTarget(out var alive) == true ? alive : null);
		/// <summary>
		/// Identifies the pixels a composed-ORM key was made from. A worker that
		/// enhances repoints the same texture at a new Image, so the version is
		/// what keeps that key from describing two different things.
		/// </summary>
		public long Version;
		public long ApproxBytes;
		/// <summary>Recency for LRU eviction, from a monotonic clock.</summary>
		public long LastAccess;
		/// <summary>The traced RID id recorded when the texture was created.</summary>
		public ulong TracedRidId;
	}

	/// <summary>
	/// Holds the entry itself, not just its key, so a completion updates that entry even after Live
	/// has dropped it.
	/// </summary>
	private sealed class Job
	{
		public required string MemKey { get; init; }
		public required Entry Entry { get; init; }
		public required JobKind Kind { get; init; }
	}

	/// <summary>
	/// Returns only a strongly held texture. A weakly tracked UI texture and a miss both give null,
	/// and nothing is loaded.
	/// </summary>
	internal static Godot.Texture2D? TryPeekLiveTexture(string virtualPath, TexSemantic semantic)
	{
		if (string.IsNullOrWhiteSpace(virtualPath)) return null;
		var memKey = MemKey(Normalise(virtualPath), semantic);
		lock (Gate)
		{
			if (Live.TryGetValue(memKey, out var entry) && entry.Texture is { } tex)
			{
				entry.LastAccess = NextAccess();
				return tex;
			}
		}
		return null;
	}

	private static long NextAccess() => Interlocked.Increment(ref _accessClock);

	/// <summary>
	/// Picks keys to drop, oldest LastAccess first, until the rest fits the budget. A budget of
	/// zero or less evicts everything, and negative sizes count as zero. Example: with budget 100
	/// and A(60 bytes, access 1), B(50, 2), C(40, 3), the total is 150; evicting A leaves 90, so
	/// only A goes.
	/// </summary>
	internal static List<string> SelectLruKeysToEvict(
		IReadOnlyList<(string Key, long Bytes, long LastAccess)> items, long budgetBytes)
	{
		// No sorted copy at all in the common case under budget: a 3000-entry
		// copy and sort of every texture per trim is not free.
		var evict = new List<string>();
		if (items == null || items.Count == 0) return evict;
		if (budgetBytes <= 0) { for (int i = 0; i < items.Count; i++) evict.Add(items[i].Key); return evict; }
		long total = 0;
		for (int i = 0; i < items.Count; i++) total += Math.Max(0, items[i].Bytes);
		if (total <= budgetBytes) return evict;
		var ordered = new List<(string Key, long Bytes, long LastAccess)>(items);
		// Every candidate's LastAccess comes from NextAccess, so no two candidates share one and
		// the order is total.
		ordered.Sort((a, b) => a.LastAccess.CompareTo(b.LastAccess));
		long remaining = total;
		for (int i = 0; i < ordered.Count && remaining > budgetBytes; i++)
		{
			evict.Add(ordered[i].Key);
			remaining -= Math.Max(0, ordered[i].Bytes);
		}
		return evict;
	}

	/// <summary>
	/// A texture resolved off the main thread: either a texture that is already
	/// live, or decoded pixels that <see cref="CommitOnMainThread"/> turns into
	/// the library's texture.
	/// </summary>
	internal sealed class PreparedTexture : IDisposable
	{
		private Image? _cpuImage;
		private readonly string? _memKey;
		private readonly string? _path;
		private readonly TexSemantic _semantic;
		private readonly Func<string, byte[]?>? _read;
		private readonly bool _enhanced;
		private Engine_TextureTemporaries? _temporaries;
		private bool _disposed;

		public Godot.Texture2D? Ready { get; private set; }
		public bool HasAlpha { get; }
		/// <summary>
		/// At least 4096, so any pending pixels count as work. 0 means there is nothing to commit.
		/// </summary>
		public long EstimatedBytes =>
			_cpuImage is null || _cpuImage.IsEmpty() ? 0 : Math.Max(4096, _cpuImage.GetDataSize());

		internal PreparedTexture(Godot.Texture2D? ready, bool hasAlpha)
		{
			Ready = ready;
			HasAlpha = hasAlpha;
		}

		internal PreparedTexture(
			Image cpuImage,
			bool hasAlpha,
			string memKey,
			string path,
			TexSemantic semantic,
			Func<string, byte[]?> read,
			bool enhanced,
			Engine_TextureTemporaries temporaries)
		{
			_cpuImage = cpuImage;
			HasAlpha = hasAlpha;
			_memKey = memKey;
			_path = path;
			_semantic = semantic;
			_read = read;
			_enhanced = enhanced;
			_temporaries = temporaries;
		}

		/// <summary>
		/// Must run on the main thread; Get routes it through RunGpuUpload. After the first call
		/// the instance is disposed and has no pixels, so later calls just return Ready.
		/// </summary>
		public Godot.Texture2D? CommitOnMainThread()
		{
			if (Ready is not null || _cpuImage is null || _cpuImage.IsEmpty() || _memKey is null) return Ready;
			ImageTexture temporaryTexture;
			long approximate;
			ulong rid;
			lock (Gate)
			{
				// Checked before uploading: another commit or Get may have published this key
				// since preparation, and reusing it saves a GPU upload. Target may be null when
				// only a weak handle remained and its texture died.
				if (Live.TryGetValue(_memKey, out var current))
				{
					current.LastAccess = NextAccess();
					Ready = current.Target;
					Dispose();
					return Ready;
				}
			}

			// Created outside Gate so an upload never holds the library lock.
			temporaryTexture = Engine_TextureUpload.CreateTextureOnMainThread(_cpuImage, true);
			approximate = Math.Max(256, _cpuImage.GetDataSize());
			rid = temporaryTexture.GetRid().Id;
			lock (Gate)
			{
				// Rechecked after the upload because the lock was released. The loser disposes its
				// texture and takes the published one, so one key never has two live textures.
				if (Live.TryGetValue(_memKey, out var current))
				{
					current.LastAccess = NextAccess();
					temporaryTexture.Dispose();
					Ready = current.Target;
					Dispose();
					return Ready;
				}
				// A success ends the retry wait for this key at once.
				FailedUntil.Remove(_memKey);
				Held(temporaryTexture, _cpuImage);
				var entry = new Entry
				{
					Texture = temporaryTexture,
					HasAlpha = HasAlpha,
					Path = _path!,
					Semantic = _semantic,
					Read = _read!,
					State = _enhanced ? EnhancementState.Enhanced : EnhancementState.None,
					ApproxBytes = approximate,
					LastAccess = NextAccess(),
					TracedRidId = rid,
				};
				Live[_memKey] = entry;
				// Links the texture back to its entry. That gives it a versioned identity token
				// for composed ORMs and lets ORM composition decode it instead of reading it back.
				LibraryEntries.AddOrUpdate(temporaryTexture, entry);
			}
			Ready = temporaryTexture;
			Dispose();
			return Ready;
		}

		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			// The image is not disposed here; the temporaries own it.
			_cpuImage = null;
			_temporaries?.Dispose();
			_temporaries = null;
		}
	}
	internal static PreparedTexture PrepareGet(
		string virtualPath, TexSemantic semantic, Func<string, byte[]?> read)
	{
		if (string.IsNullOrWhiteSpace(virtualPath)) return new PreparedTexture((Godot.Texture2D?)null, false);
		var path = Normalise(virtualPath);
		var memKey = MemKey(path, semantic);
		lock (Gate)
		{
			if (Live.TryGetValue(memKey, out var entry))
			{
				entry.LastAccess = NextAccess();
				// Ready may be null when a caller-owned UI texture has died. EstimatedBytes is
				// then 0 and Get returns null.
				return new PreparedTexture((Godot.Texture2D?)entry.Target, entry.HasAlpha);
			}
			// An image that does not exist or cannot be read is not re-read and
			// re-decoded for every object that asks for it. One miss is
			// relearned per retry window.
			var stopwatch = Stopwatch.GetTimestamp();
			if (FailedUntil.TryGetValue(memKey, out var retryAt) && stopwatch < retryAt)
				return new PreparedTexture((Godot.Texture2D?)null, false);
		}

		// Enhancement is only taken here when it is already cached: a miss
		// takes the base image now rather than upscaling on this path.
		var temporaries = new Engine_TextureTemporaries();
		try
		{
			byte[]? source = null;
			// The upload cache is tried first and the source decode only on a miss. Source bytes
			// come back only from an actual read, so an image served from either cache skips
			// enhancement here, because enhancement needs those bytes for its key.
			Image? image = temporaries.Own(AndroidTexUploadCache.TryServe(
				path, read, out var gpuFormatTicket, out var hasAlpha));
			image ??= temporaries.Own(Decode(path, semantic, read, out hasAlpha, out source));
			// A failed decode sets the retry time Frequency × 5 ticks ahead. The counter changes
			// under Gate.
			if (image is null)
			{
				temporaries.Dispose();
				lock (Gate)
				{
					FailedDecodes++;
					FailedUntil[memKey] = Stopwatch.GetTimestamp() + Stopwatch.Frequency * FailedRetrySeconds;
				}
				return new PreparedTexture((Godot.Texture2D?)null, false);
			}
			bool enhanced = false;
			if (image is not null && source is not null && Engine_TexEnhance.Enabled &&
				Engine_TexSemantic.For(semantic).Filter != TexFilterClass.None)
			{
				// With cacheOnly true, only an already cached upscale is taken.
				var upgraded = EnhanceDecoded(source, image, semantic, hasAlpha, path, true, true);
				if (upgraded is not null)
				{
					image = temporaries.Own(upgraded);
					enhanced = true;
				}
			}
			image = temporaries.Own(AndroidTexUploadCache.Remember(
				in gpuFormatTicket, image, hasAlpha));
			// A Remember that leaves nothing records no failure, so the next demand tries again.
			if (image is null || image.IsEmpty())
			{
				temporaries.Dispose();
				return new PreparedTexture((Godot.Texture2D?)null, hasAlpha);
			}
			// The temporaries pass to the prepared texture, which disposes them on commit or
			// Dispose.
			return new PreparedTexture(
				image, hasAlpha, memKey, path, semantic, read, enhanced, temporaries);
		}
		catch
		{
			// The bare throw keeps the original stack.
			temporaries.Dispose();
			throw;
		}
	}
	/// <summary>
	/// The one way code asks for a texture. Identical virtual paths share
	/// residency, and every caller receives an ImageTexture rather than a CPU Image.
	/// </summary>
	public static Godot.Texture2D? Get(
		string virtualPath, TexSemantic semantic, Func<string, byte[]?> read, out bool hasAlpha)
	{
		using var prepared = PrepareGet(virtualPath, semantic, read);
		hasAlpha = prepared.HasAlpha;
		// EstimatedBytes 0 means nothing is pending: Ready is either the live texture or null.
		if (prepared.Ready is not null || prepared.EstimatedBytes == 0) return prepared.Ready;
		// Texture creation goes through the server sync so it does not race the
		// renderer.
		return Engine_ServerSyncs.RunGpuUpload(prepared.EstimatedBytes, () =>
			prepared.CommitOnMainThread());
	}
	// ── Enhancement ───────────────────────────────────────────────────────

	/// <summary>
	/// Asks for the enhanced version of a live texture and says nothing when it
	/// is declined. The work is queued to the workers, and the result is applied
	/// by <see cref="Pump"/> on the main thread.
	/// </summary>
	public static void RequestEnhanced(string virtualPath, TexSemantic semantic, TexPriority priority, Func<string, byte[]?> read)
	{
		if (!Engine_TexEnhance.Enabled || string.IsNullOrWhiteSpace(virtualPath)) return;
		if (Engine_TexSemantic.For(semantic).Filter == TexFilterClass.None) return;
		var memKey = MemKey(Normalise(virtualPath), semantic);
		lock (Gate)
		{
			// Declined and Enhanced entries are never queued again here, and an entry whose
			// caller-owned texture died is skipped.
			if (!Live.TryGetValue(memKey, out var entry) || entry.Target is null || entry.State != EnhancementState.None)
				return;
			Enqueue(memKey, entry, JobKind.Enhance, priority);
		}
	}

	/// <summary>
	/// Does not change Engine_TexEnhance.Enabled; it only queues work for the given value. Turning
	/// it on leaves Declined entries as they are.
	/// </summary>
	public static void ApplyEnhancementSetting(bool enabled)
	{
		int queued = 0;
		lock (Gate)
		{
			foreach (var (memKey, entry) in Live)
			{
				if (entry.Target is null) continue;
				if (enabled && entry.State == EnhancementState.None)
				{
					// UI textures are queued ahead of background ones.
					Enqueue(memKey, entry, JobKind.Enhance, entry.Semantic == TexSemantic.Ui ? TexPriority.Ui : TexPriority.Background);
					queued++;
				}
				else if (!enabled && entry.State == EnhancementState.Enhanced)
				{
					// Reverts re-decode the source, never cached pixels.
					Enqueue(memKey, entry, JobKind.Revert, TexPriority.Ui);
					queued++;
				}
			}
		}
		GD.Print($"[tex] enhancement {(enabled ? "on" : "off")}: {queued:N0} texture(s) queued");
	}
	/// <summary>
	/// The main-thread half of the enhancement: applies finished jobs.
	/// Call each frame. Cheap when idle, a queue check and nothing more.
	///
	/// Bounded on the main thread: with a small budget, applying stops after
	/// 1.5 ms or once <see cref="MaxPumpBytesPerFrame"/> bytes were uploaded.
	/// </summary>
	public static int Pump(int budget = 2)
	{
		// Both per-frame counters restart here. Pump marks the frame boundary and must run once
		// per frame for the byte budgets to mean "per frame".
		Interlocked.Exchange(ref _syncUiEnhancedBytesThisFrame, 0);
		Interlocked.Exchange(ref _pumpedBytesThisFrame, 0);
		int done = 0;
		var stopwatch = Stopwatch.GetTimestamp();
		// 1.5 ms in Stopwatch ticks. With a 10 MHz Stopwatch that is 1.5 × 10,000 = 15,000 ticks.
		var limitTicks = (long)(1.5 * (Stopwatch.Frequency / 1000.0));
		// Above 8, the time and byte limits are ignored and only the count bounds the loop.
		bool latencyBounded = budget <= 8;
		// The first completion always runs, however long it takes, because the limits are checked
		// only after each apply. A budget of zero applies nothing.
		do
		{
			if (done >= budget || !Completions.TryDequeue(out var apply)) break;
			// A failing completion is logged and still counted, and the rest still run.
			try { apply(); }
			catch (Exception e) { GD.PushWarning("[tex] apply failed: " + e.Message); }
			done++;
		} while (!latencyBounded || (Stopwatch.GetTimestamp() - stopwatch < limitTicks
			&& Interlocked.Read(in _pumpedBytesThisFrame) < MaxPumpBytesPerFrame));
		return done;
	}
	public static void Clear()
	{
		lock (Gate)
		{
			Live.Clear();
			LiveCubes.Clear();
			LiveOrm.Clear();
			FailedUntil.Clear();
			ComposedOrms.Clear();
			ComposedOrmsOverLimit.Clear();
		}
		// FlagsByPath is a concurrent map, and traced memory is freed outside Gate.
		FlagsByPath.Clear();
		Engine_TracedMemory.FreeAll(TracedPool);
	}

	/// <summary>
	/// Evicts least-recently-used textures and ORMs from the library until
	/// approximate residency fits <paramref name="maxBytes"/>. A later fetch
	/// loads an evicted texture again through the normal Get path.
	/// </summary>
	public static void TrimToBudget(long maxBytes = 768L * 1024 * 1024)
	{
		// The default is 768 MiB, 805,306,368 bytes. A budget of zero or less clears everything,
		// traced memory included.
		if (maxBytes <= 0) { Clear(); return; }
		var drop = new List<ulong>();
		lock (Gate)
		{
			// So the failure ledger cannot itself hold long-dead paths over a
			// long session. Diagnostic loss is acceptable; retaining the growth is not.
			FailedUntil.Clear();
			// The composed-ORM maps are dropped on every trim, even one that evicts nothing.
			ComposedOrms.Clear();
			ComposedOrmsOverLimit.Clear();
			// One sorted ledger over both classes of texture so the budget is a
			// single number. An LRU timestamp, not a creation sequence.
			var candidates = new List<(string Key, long Bytes, long LastAccess)>(Live.Count + LiveOrm.Count);
			// Only strongly held textures are candidates. A UI texture a caller owns and a
			// remembered ORM miss have no Texture, so they are never evicted here.
			foreach (var (memKey, entry) in Live)
				if (entry.Texture is not null)
					candidates.Add(("T:" + memKey, entry.ApproxBytes, entry.LastAccess));
			foreach (var (key, orm) in LiveOrm)
				if (orm.Texture is not null)
					candidates.Add(("O:" + key, orm.ApproxBytes, orm.LastAccess));
			foreach (var key in SelectLruKeysToEvict(candidates, maxBytes))
			{
					if (key.StartsWith("T:", StringComparison.Ordinal))
					{
						// Strips the two-character class prefix. "T:" and "O:" keep the two key
						// spaces apart in one list.
						var memKey = key[2..];
						if (Live.Remove(memKey, out var entry))
						{
							if (entry.TracedRidId != 0) drop.Add(entry.TracedRidId);
							if (entry.Texture is { } tex)
							{
								// The texture object lives on in whatever holds it. Only the
								// retained pixels and the entry link go, so it loses its identity
								// token for composed ORMs.
								CpuImages.Remove(tex);
								LibraryEntries.Remove(tex);
							}
						}
					}
				else if (key.StartsWith("O:", StringComparison.Ordinal))
				{
					var ormKey = key[2..];
					if (LiveOrm.Remove(ormKey, out var orm) && orm.TracedRidId != 0) drop.Add(orm.TracedRidId);
				}
			}
		}
		// Traced frees run after Gate is released.
		foreach (var rid in drop) Engine_TracedMemory.Free(TracedPool, rid);
	}

	/// <summary>
	/// Re-reads and re-uploads the texture behind every virtual path that was
	/// already loaded, targeting the SAME ImageTexture objects so every mesh,
	/// material, glyph and tile that holds one sees the new pixels at once.
	///
	/// Returns the refreshed textures so callers can rebuild what they derived
	/// from the same pixels rather than decoding again.
	/// </summary>
	public static List<ImageTexture> Refresh(IEnumerable<string> virtualPaths)
	{
		// Failed loads and ORMs are matched by the path inside their keys.
		var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Matches the two key shapes that carry a path. One starts with the path and a space, as
		// memory keys and ORM keys do. The other ends with "-" and the path, as an ORM recipe ends
		// with its normal path. Example: "mat/a_s.tex <recipe>-mat/a_n.tex" is dropped for either
		// "mat/a_s.tex" or "mat/a_n.tex".
		bool Names(string key)
		{
			foreach (var p in wanted)
				if (key.StartsWith(p + " ", StringComparison.OrdinalIgnoreCase) ||
					key.EndsWith("-" + p, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}
		// Paths are compared here without regard to case, while Live itself is keyed ordinally.
		foreach (var path in virtualPaths)
			if (!string.IsNullOrWhiteSpace(path)) wanted.Add(Normalise(path));

		var refreshed = new List<ImageTexture>();
		if (wanted.Count == 0) return refreshed;

		var targets = new List<Entry>();
		lock (Gate)
		{
			foreach (var entry in Live.Values)
				if (wanted.Contains(entry.Path)) targets.Add(entry);
			// A failed load is one re-read away from working now, and a composed
			// orm bakes pixels that no longer exist - either would otherwise
			// outlive the replacement and leave the stale fallback in place.
			var drop = new List<string>();
			foreach (var key in FailedUntil.Keys)
				if (Names(key)) drop.Add(key);
			foreach (var key in drop) FailedUntil.Remove(key);
			drop.Clear();
			foreach (var key in LiveOrm.Keys)
				if (Names(key)) drop.Add(key);
			foreach (var key in drop) LiveOrm.Remove(key);
			drop.Clear();
			foreach (var key in LiveCubes.Keys)
				if (wanted.Contains(key)) drop.Add(key);
			foreach (var key in drop) LiveCubes.Remove(key);
		}
		// Decoding and upload run outside Gate. The textures are the same objects, so their
		// holders see the new pixels without fetching again.
		foreach (var entry in targets)
		{
			var target = entry.Target;
			if (target == null) continue;
			var decoded = Decode(entry.Path, entry.Semantic, entry.Read, out var alpha);
			// A source that no longer decodes keeps its old pixels and is left out of the returned
			// list.
			if (decoded == null || decoded.IsEmpty()) continue;
			Engine_TextureUpload.SetImage(target, decoded, true, false);
			lock (Gate)
			{
				entry.HasAlpha = alpha;
				entry.State = EnhancementState.None;
				// The version bump makes every identity key built from the old pixels unreachable,
				// so composed ORMs are built again from the new ones.
				Interlocked.Increment(ref entry.Version);
			}
			refreshed.Add(target);
			// Re-decoded at native size; any enhanced overlay it had is the old
			// one, so take it back through the normal enhancement path.
			RequestEnhanced(entry.Path, entry.Semantic, entry.Semantic == TexSemantic.Ui ? TexPriority.Ui : TexPriority.Background, entry.Read);
		}
		return refreshed;
	}

	private static void Held(ImageTexture? texture, Image? image)
	{
		if (texture is not null && image is not null)
			Engine_TracedMemory.Alloc(TracedPool, texture.GetRid().Id, (ulong)image.GetDataSize());
	}

	/// <summary>Prints <see cref="Report"/> only when the cache counters moved.</summary>
	public static void ReportIfChanged()
	{
		var total = Engine_TexCache.Hits + Engine_TexCache.Misses + Engine_TexCache.Stores;
		// _lastReported starts at -1, so the first call always prints, even with every counter at
		// zero.
		if (total == _lastReported) return;
		_lastReported = total;
		Report();
	}

	public static void Report()
	{
		int live, queued, enhanced, orm, cubes;
		lock (Gate)
		{
			live = Live.Count;
			queued = Queue.Count;
			enhanced = 0;
			foreach (var entry in Live.Values)
				if (entry.State == EnhancementState.Enhanced) enhanced++;
		}
		// Two separate lock sections, so the counts can come from slightly different moments.
		lock (Gate)
		{
			orm = LiveOrm.Count;
			cubes = LiveCubes.Count;
		}
		GD.Print($"[tex] library {live:N0} live, {enhanced:N0} enhanced, {orm:N0} orm, {cubes:N0} cube(s), {queued:N0} queued, {Volatile.Read(ref _compressFailures):N0} uncompressed "
			+ $"(BC unavailable), backend {Engine_TexEnhance.BackendId}");
		Engine_TexCache.Report();
		AndroidTexSourceKeys.Report();
		AndroidTexUploadCache.Report();
	}

	/// <summary>Decodes a texture at its base size, from the cache when it can.</summary>
	public static Image? Decode(string virtualPath, TexSemantic semantic, Func<string, byte[]?> read, out bool hasAlpha)
		=> Decode(virtualPath, semantic, read, out hasAlpha, out _);

	/// <summary>
	/// The order matters. The source-key cache may answer without reading the file, then the base
	/// cache is checked by source bytes, and only then comes a real decode, whose result is stored.
	/// Every failure logs and returns null. source stays null when the source-key cache answered.
	/// The caller owns the returned image.
	/// </summary>
	private static Image? Decode(
		string virtualPath, TexSemantic semantic, Func<string, byte[]?> read, out bool hasAlpha, out byte[]? source)
	{
		hasAlpha = false;
		source = null;
		var path = Normalise(virtualPath);
		var served = AndroidTexSourceKeys.TryServe(path, read, out var ticket, out hasAlpha);
		if (served is not null) return served;
		try { source = read(path); }
		catch (Exception e)
		{
			GD.PushWarning($"[tex] {path}: read threw {e.GetType().Name}: {e.Message}");
			return null;
		}
		if (source is null) { GD.PushWarning("[tex] not found: " + path); return null; }

		var key = Engine_TexCache.BaseKey(source);
		// Teaches the source-key cache this path's key, using the ticket from the miss above.
		AndroidTexSourceKeys.Learn(in ticket, key, source);
		var cached = Engine_TexCache.TryLoad(key, out hasAlpha);
		if (cached is not null) return cached;
		Image? image;
		try
		{
			image = Engine_TexImage.TryCreateImage(source, out hasAlpha, out var reason);
			if (image is null)
			{
				GD.PushWarning("[tex] " + path + ": " + reason);
				return null;
			}
		}
		catch (Exception e) { GD.PushWarning("[tex] " + path + ": " + e.Message); return null; }
		Engine_TexCache.Store(key, image, hasAlpha, TexCacheCost.Decoded);
		return image;
	}

	/// <summary>
	/// A UI image for a caller that builds its own texture: a cached enhanced
	/// version when one exists, else the base decode, enhanced only from cache.
	/// <paramref name="baseSize"/> is always the unenhanced size.
	/// </summary>
	public static Image? DecodeUi(string virtualPath, Func<string, byte[]?> read, out bool enhanced, out Vector2I baseSize)
	{
		enhanced = false;
		baseSize = Vector2I.One;
		var path = Normalise(virtualPath);
		var policy = Engine_TexSemantic.For(TexSemantic.Ui);
		// First tries a cached upscale, using only the cached header for the base size, so a hit
		// needs no decode. The key uses backend.Id without "-raw", matching the compressed results
		// EnhanceDecoded stores.
		if (!Engine.IsEditorHint() && Engine_TexEnhance.Enabled)
		{
			var backend = Engine_TexEnhance.Backend;
			if (backend is not null && policy.Filter != TexFilterClass.None)
			{
				byte[]? bytes = null;
				try { bytes = read(path); }
				catch (Exception) { bytes = null; }
				if (bytes is not null
					&& Engine_TexCache.TryReadHeader(Engine_TexCache.BaseKey(bytes), out var width, out var height, out _)
					&& width > 0 && height > 0)
				{
					baseSize = new Vector2I(width, height);
					var scale = Engine_TexSemantic.TargetScale(width, height, policy);
					if (scale > 1)
					{
						var cached = Engine_TexCache.TryLoad(
							Engine_TexCache.Key(bytes, TexSemantic.Ui, backend.Id, scale), out _);
						if (cached is not null)
						{
							Interlocked.Add(ref _syncUiEnhancedBytesThisFrame, cached.GetDataSize());
							enhanced = true;
							return cached;
						}
					}
				}
			}
		}
		var image = Decode(path, TexSemantic.Ui, read, out var hasAlpha, out var source);
		if (image is null) return null;
		// Clamped to at least 1x1, like the default.
		baseSize = new Vector2I(Math.Max(image.GetWidth(), 1), Math.Max(image.GetHeight(), 1));
		if (source is not null && !Engine.IsEditorHint() && Engine_TexEnhance.Enabled
			&& policy.Filter != TexFilterClass.None)
		{
			var upgraded = EnhanceDecoded(source, image, TexSemantic.Ui, hasAlpha, path, true, true);
			if (upgraded is not null)
			{
				Interlocked.Add(ref _syncUiEnhancedBytesThisFrame, upgraded.GetDataSize());
				// The base decode is disposed once replaced; the caller owns whichever image is
				// returned.
				image.Dispose();
				image = upgraded;
				enhanced = true;
			}
		}
		return image;
	}

	/// <summary>
	/// Registers a UI texture the caller owns, held weakly, and queues its
	/// enhancement unless the caller already enhanced it.
	/// </summary>
	public static void TrackUi(string virtualPath, ImageTexture texture, Func<string, byte[]?> read, bool alreadyEnhanced = false)
	{
		if (!Engine_TexEnhance.Enabled || string.IsNullOrWhiteSpace(virtualPath)) return;
		if (Engine_TexSemantic.For(TexSemantic.Ui).Filter == TexFilterClass.None) return;
		var path = Normalise(virtualPath);
		var memKey = MemKey(path, TexSemantic.Ui);
		lock (Gate)
		{
			if (!Live.TryGetValue(memKey, out var entry))
			{
				entry = new Entry { Path = path, Semantic = TexSemantic.Ui, Read = read };
				Live[memKey] = entry;
			}
			// The library drops its strong handle. The entry now follows the caller's texture
			// weakly, so trimming skips it and it goes when the caller lets go.
			entry.Texture = null;
			entry.WeakTexture = new WeakReference<ImageTexture>(texture);
			if (alreadyEnhanced)
			{
				entry.State = EnhancementState.Enhanced;
				return;
			}
			// A new texture starts from base pixels, so an earlier Enhanced no longer applies.
			// Declined stays, and is not retried.
			if (entry.State == EnhancementState.Enhanced) entry.State = EnhancementState.None;
			if (entry.State == EnhancementState.None)
				Enqueue(memKey, entry, JobKind.Enhance, TexPriority.Ui);
		}
	}

	/// <summary>
	/// Fills the cache with the base decode and the enhanced version of a
	/// texture without creating it. Returns false when the source is unusable.
	/// </summary>
	public static bool PrebuildTexture(string virtualPath, TexSemantic semantic, Func<string, byte[]?> read)
	{
		if (string.IsNullOrWhiteSpace(virtualPath)) return false;
		var path = Normalise(virtualPath);
		byte[]? bytes;
		try { bytes = read(path); }
		catch (Exception) { return false; }
		if (bytes is null) return false;
		var baseKey = Engine_TexCache.BaseKey(bytes);
		// Nothing to do when the base is cached and the enhancement is either cached or not
		// needed.
		if (Engine_TexCache.TryPeek(baseKey, out var width, out var height)
			&& EnhancementIsCached(bytes, width, height, semantic))
			return true;
		using var image = Engine_TexCache.TryLoad(baseKey, out var hasAlpha)
			?? TryDecodeAndStoreBase(bytes, baseKey, out hasAlpha);
		if (image is null) return false;
		// compress is true and cacheOnly false, so this call does the upscale. The result is kept
		// only for its cache side effect.
		using var enhanced = EnhanceDecoded(bytes, image, semantic, hasAlpha, path, true, false);
		// A declined or skipped enhancement still counts as success, since the base is cached.
		return true;
	}

	private static Image? TryDecodeAndStoreBase(byte[] source, string baseKey, out bool hasAlpha)
	{
		hasAlpha = false;
		Image? image;
		try { image = Engine_TexImage.TryCreateImage(source, out hasAlpha, out _); }
		catch (Exception) { return null; }
		if (image is null) return null;
		Engine_TexCache.Store(baseKey, image, hasAlpha, TexCacheCost.Decoded);
		return image;
	}

	/// <summary>
	/// Fills the cache with a packed ORM without creating its texture.
	/// </summary>
	public static bool PrebuildOrm(string specularPath, string normalPath, float powerMin, float powerMax, Func<string, byte[]?> read)
	{
		// && binds tighter than ||: this returns false when ORM is off, or when both paths are
		// blank.
		if (!Engine_TexSettings.OrmEnabled || string.IsNullOrWhiteSpace(specularPath) && string.IsNullOrWhiteSpace(normalPath))
			return false;
		var specKey = Normalise(specularPath);
		var normKey = Normalise(normalPath);
		var aoAmount = Engine_TexSettings.OrmAoStrength;
		var metallicAmount = Engine_TexSettings.OrmMetallicStrength;
		var includeHeight = Engine_TexSettings.OrmHeight;
		// The recipe and key must match PrepareOrm and BuildOrmImage exactly, or the prebuilt
		// entry is never found.
		var recipe = $"{Engine_TexOrm.CacheId(powerMin, powerMax)}-ao{aoAmount:F2}-"
			+ $"me{metallicAmount:F2}-h{(includeHeight ? 1 : 0)}-{normKey}";
		byte[]? specBytes = null;
		byte[]? normBytes = null;
		try
		{
			if (specKey.Length > 0) specBytes = read(specKey);
			// The normal map feeds only occlusion and height, so it is read only when one of them
			// is on.
			if ((aoAmount > 0f || includeHeight) && normKey.Length > 0) normBytes = read(normKey);
		}
		catch (Exception) { return false; }
		var keySource = specBytes ?? normBytes;
		if (keySource is null) return false;
		if (Engine_TexCache.TryReadHeader(
			Engine_TexCache.Key(keySource, TexSemantic.Orm, recipe, 4), out _, out _, out _))
			return true;
		using var image = BuildOrmImage(specKey, normKey, recipe, powerMin, powerMax,
			aoAmount, metallicAmount, includeHeight, read, out _);
		return image is not null;
	}

	// Halving the ORM quarters its resident pixels.
	private static void HalvePackedOrm(Image packed)
	{
		int width = packed.GetWidth();
		int height = packed.GetHeight();
		// A side of 1 leaves the image unchanged. Example: 1024x512 becomes 512x256, going from
		// 524,288 to 131,072 pixels.
		if (width <= 1 || height <= 1) return;
		packed.Resize(Math.Max(1, width / 2), Math.Max(1, height / 2), Image.Interpolation.Bilinear);
	}

	// ── ORM ─────────────────────────────────────────────────────────────

	private static readonly Dictionary<string, OrmEntry> LiveOrm = new(StringComparer.Ordinal);
	private static readonly string[] OrmCandidates =
		{ "_orm.png", ".orm.png", "_orm.tex.png", "_orm.tex", "_orm", ".tex.orm", ".orm" };
	private static readonly string[] DiffuseSuffixes =
		{ "_d", "_diff", "_diffuse", "_basecolor", "_albedo", "_col" };

	private sealed class OrmEntry
	{
		public ImageTexture? Texture;
		public bool HasHeight;
		public long ApproxBytes;
		public long LastAccess;
		public ulong TracedRidId;
	}

	/// <summary>
	/// An ORM resolved without constructing its GPU texture: a ready texture,
	/// packed CPU pixels, or a shared serialized payload, which
	/// <see cref="CommitOnMainThread"/> turns into the texture.
	/// </summary>
	internal sealed class PreparedOrm : IDisposable
	{
		private Image? _cpuImage;
		private SharedOrmPayload? _sharedPayload;
		private readonly string? _ormCacheKey;
		private readonly string? _composedByIdentity;
		private readonly string? _composedByContent;
		private readonly bool _cacheNullOrmResult;
		private readonly bool _noteComposedStats;
		private readonly long _composedStartTicks;
		private bool _disposed;

		public ImageTexture? Ready { get; private set; }
		public bool HasHeight { get; private set; }
		public bool IsAuthored { get; }
		/// <summary>
		/// The payload's length when shared, else the CPU image's size, and at least 4096. 0 means
		/// nothing to upload.
		/// </summary>
		public long EstimatedBytes =>
			_sharedPayload is null
				? (_cpuImage is null || _cpuImage.IsEmpty() ? 0 : Math.Max(4096, _cpuImage.GetDataSize()))
				: Math.Max(4096, _sharedPayload.Data.Length);

		internal PreparedOrm(ImageTexture? ready, bool hasHeight, bool isAuthored = false)
		{
			Ready = ready;
			HasHeight = hasHeight;
			IsAuthored = isAuthored;
		}

		internal PreparedOrm(
			Image? cpuImage,
			bool hasHeight,
			bool isAuthored,
			string? ormCacheKey,
			bool cacheNullOrmResult = false,
			string? composedByIdentity = null,
			string? composedByContent = null,
			bool noteComposedStats = false,
			long composedStartTicks = 0)
		{
			_cpuImage = cpuImage;
			HasHeight = hasHeight;
			IsAuthored = isAuthored;
			_ormCacheKey = ormCacheKey;
			_cacheNullOrmResult = cacheNullOrmResult;
			_composedByIdentity = composedByIdentity;
			_composedByContent = composedByContent;
			_noteComposedStats = noteComposedStats;
			_composedStartTicks = composedStartTicks;
		}

		internal PreparedOrm(
			SharedOrmPayload sharedPayload,
			string? composedByIdentity,
			string? composedByContent,
			bool noteComposedStats,
			long composedStartTicks)
		{
			_sharedPayload = sharedPayload;
			HasHeight = sharedPayload.HasHeight;
			_composedByIdentity = composedByIdentity;
			_composedByContent = composedByContent;
			_noteComposedStats = noteComposedStats;
			_composedStartTicks = composedStartTicks;
		}

		public ImageTexture? CommitOnMainThread()
		{
			if (Ready is not null) return Ready;

			if (_composedByContent is not null)
			{
				lock (Gate)
				{
					if (TryComposedLocked(_composedByContent, out var composed, out var composedHeight))
					{
						Interlocked.Increment(ref Engine_TexLibrary._composedByContent);
						if (_composedByIdentity is not null) KeepLocked(_composedByIdentity, composed, composedHeight);
						if (_noteComposedStats) Engine_LoadEntityBuilds.NoteOrm(true, 0);
						Ready = composed;
						HasHeight = composedHeight;
						Dispose();
						return Ready;
					}
				}

				if (_sharedPayload is null && (_cpuImage is null || _cpuImage.IsEmpty())) return null;
				// Serialized CPU bytes stay shared across material branches; each
				// committed texture is created from its own copy.
				Image materialized = _sharedPayload is null
					? _cpuImage!
					: Image.CreateFromData(
						_sharedPayload.Width,
						_sharedPayload.Height,
						_sharedPayload.UseMipmaps,
						_sharedPayload.Format,
						_sharedPayload.Data);
				ImageTexture temporaryComposed;
				try { temporaryComposed = Engine_TextureUpload.CreateTextureOnMainThread(materialized, false); }
				finally { if (!ReferenceEquals(materialized, _cpuImage)) materialized.Dispose(); }
				bool packedHeight = HasHeight, packedCasBit = false;
				lock (Gate)
				{
					// A commit that lost the race to publish this content disposes its texture and
					// takes the winner's. This is how the followers of one flight share a single
					// texture.
					if (TryComposedLocked(_composedByContent, out var racedComposed, out var racedHeight))
					{
						temporaryComposed.Dispose();
						Ready = racedComposed;
						HasHeight = racedHeight;
					}
					else { KeepLocked(_composedByContent, temporaryComposed, packedHeight); Ready = temporaryComposed; packedCasBit = true; }
					if (_composedByIdentity is not null) KeepLocked(_composedByIdentity, Ready, HasHeight);
				}
				// packedCasBit is true only for the commit that published, so one pack is counted
				// once.
				if (packedCasBit) Interlocked.Increment(ref _composedPacked);
				else Interlocked.Increment(ref Engine_TexLibrary._composedByContent);
				if (_noteComposedStats)
					Engine_LoadEntityBuilds.NoteOrm(
						!packedCasBit,
						packedCasBit ? Stopwatch.GetTimestamp() - _composedStartTicks : 0);
				Dispose();
				return Ready;
			}

			if (_ormCacheKey is null) return null;
			lock (Gate)
			{
				if (LiveOrm.TryGetValue(_ormCacheKey, out var liveOrm))
				{
					liveOrm.LastAccess = NextAccess();
					HasHeight = liveOrm.HasHeight;
					Ready = liveOrm.Texture;
					Dispose();
					return Ready;
				}
			}

			var temporaryOrm = _cpuImage is null || _cpuImage.IsEmpty()
				? null
				: Engine_TextureUpload.CreateTextureOnMainThread(_cpuImage, false);
			// A missing image is remembered as an empty entry only when the preparer asked for it;
			// the authored path does not.
			if (temporaryOrm is null && !_cacheNullOrmResult) { Dispose(); return null; }
			var approximate = _cpuImage is not null && temporaryOrm is not null
				? Math.Max(256, _cpuImage.GetDataSize()) : 0;
			var rid = temporaryOrm is not null ? temporaryOrm.GetRid().Id : 0UL;
			lock (Gate)
			{
				if (LiveOrm.TryGetValue(_ormCacheKey, out var liveOrm))
				{
					liveOrm.LastAccess = NextAccess();
					temporaryOrm?.Dispose();
					HasHeight = liveOrm.HasHeight;
					Ready = liveOrm.Texture;
					Dispose();
					return Ready;
				}
				Held(temporaryOrm, _cpuImage);
				LiveOrm[_ormCacheKey] = new OrmEntry
				{
					Texture = temporaryOrm,
					HasHeight = HasHeight,
					ApproxBytes = approximate,
					LastAccess = NextAccess(),
					TracedRidId = rid,
				};
			}
			Ready = temporaryOrm;
			Dispose();
			return Ready;
		}

		/// <summary>
		/// Unlike PreparedTexture, this owns its CPU image and disposes it.
		/// </summary>
		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			_cpuImage?.Dispose();
			_cpuImage = null;
			_sharedPayload = null;
		}
	}

	internal static PreparedOrm PrepareOrm(
		string diffusePath, string specularPath, string normalPath,
		float powerMin, float powerMax, Func<string, byte[]?> read)
	{
		// An authored ORM wins even when ORM packing is switched off.
		if (TryPrepareAuthoredOrm(diffusePath, specularPath, normalPath, read, out var authored) && authored is not null)
			return authored;
		if (!Engine_TexSettings.OrmEnabled || string.IsNullOrWhiteSpace(specularPath) && string.IsNullOrWhiteSpace(normalPath))
			return new PreparedOrm((ImageTexture?)null, false, false);

		var specKey = Normalise(specularPath);
		var normKey = Normalise(normalPath);
		var aoAmount = Engine_TexSettings.OrmAoStrength;
		var metallicAmount = Engine_TexSettings.OrmMetallicStrength;
		var includeHeight = Engine_TexSettings.OrmHeight;
		var recipe = $"{Engine_TexOrm.CacheId(powerMin, powerMax)}-ao{aoAmount:F2}-"
			+ $"me{metallicAmount:F2}-h{(includeHeight ? 1 : 0)}-{normKey}";
		// The recipe ends with the normal path, so this key covers both sources and every setting.
		var ormCacheKey = specKey + " " + recipe;
		lock (Gate)
		{
			if (LiveOrm.TryGetValue(ormCacheKey, out var entry))
			{
				entry.LastAccess = NextAccess();
				return new PreparedOrm(entry.Texture, entry.HasHeight, false);
			}
		}

		var image = BuildOrmImage(specKey, normKey, recipe, powerMin, powerMax,
			aoAmount, metallicAmount, includeHeight, read, out var hasHeight);
		if (image is null || image.IsEmpty())
		{
			image?.Dispose();
			// Remember the miss so it is not packed again on every demand.
			lock (Gate)
			{
				// The miss stays in LiveOrm with no texture, so later calls return null straight
				// from the lookup above. Trimming skips such entries, so only Clear or a Refresh
				// of the path removes it.
				if (!LiveOrm.ContainsKey(ormCacheKey))
					LiveOrm[ormCacheKey] = new OrmEntry { Texture = null, HasHeight = false, LastAccess = NextAccess() };
			}
			return new PreparedOrm((ImageTexture?)null, hasHeight, false);
		}
		// cacheNullOrmResult is true here, so an upload that yields nothing is still remembered.
		return new PreparedOrm(image, hasHeight, false, ormCacheKey, true);
	}
	private static bool TryPrepareAuthoredOrm(
		string diffusePath, string specularPath, string normalPath,
		Func<string, byte[]?> read, out PreparedOrm? prepared)
	{
		prepared = null;
		// Stems are tried in the order diffuse, normal, specular, and the first candidate that
		// loads wins.
		foreach (var stem in new[] { diffusePath, normalPath, specularPath })
		{
			if (string.IsNullOrWhiteSpace(stem)) continue;
			var normalised = Normalise(stem);
			int dot = normalised.LastIndexOf('.');
			// dot > 0 means a name whose only dot is its first character is used whole.
			var withoutExt = dot > 0 ? normalised[..dot] : normalised;
			var candidates = new List<string>(OrmCandidates.Length * 2);
			foreach (var suffix in OrmCandidates) candidates.Add(withoutExt + suffix);
			// Only the first matching diffuse suffix is swapped. Example: "mat/wall_d.png" yields
			// "mat/wall_d_orm.png" and the other suffixes, then "mat/wall_orm.png" and so on.
			foreach (var s in DiffuseSuffixes)
				if (withoutExt.EndsWith(s, StringComparison.OrdinalIgnoreCase))
					{
						var swapped = withoutExt[..^s.Length];
						foreach (var suffix in OrmCandidates) candidates.Add(swapped + suffix);
						break;
					}
			foreach (var cand in candidates)
			{
				var memKey = "authored:" + cand;
				lock (Gate)
				{
					if (LiveOrm.TryGetValue(memKey, out var entry) && entry.Texture is not null)
					{ entry.LastAccess = NextAccess(); prepared = new PreparedOrm(entry.Texture, entry.HasHeight, true); return true; }
				}
				byte[]? authoredBytes = null;
				// A read that throws counts as absent, and the next candidate is tried.
				try { authoredBytes = read(cand); } catch { authoredBytes = null; }
				if (authoredBytes is not { Length: > 0 }) continue;
				Image? authoredImage = null;
				// Tests the first four bytes of the PNG signature. A PNG goes through Godot's PNG
				// loader and anything else through TryCreateImage.
				if (authoredBytes.Length >= 8
					&& authoredBytes[0] == 0x89 && authoredBytes[1] == 0x50 && authoredBytes[2] == 0x4E
					&& authoredBytes[3] == 0x47)
				{
					authoredImage = new Image();
					var error = authoredImage.LoadPngFromBuffer(authoredBytes);
					if (error != Error.Ok) authoredImage = null;
				}
				else
				{
					authoredImage = Engine_TexImage.TryCreateImage(authoredBytes, out _, out _);
				}
				if (authoredImage is not null)
				{
					// ORM is bytes, never sRGB.
					if (authoredImage.GetFormat() != Image.Format.Rgba8) authoredImage.Convert(Image.Format.Rgba8);
					// Measured before mipmaps and compression, while the data is still a single
					// RGBA8 level.
					var hasH = CheckHasHeight(authoredImage);
					authoredImage.GenerateMipmaps();
					Engine_TexImage.CompressBlocks(authoredImage, isNormalMap: false);
					// An image emptied by compression ends the whole search with false instead of
					// trying further candidates.
					if (authoredImage.IsEmpty()) { authoredImage.Dispose(); return false; }
					// The LiveOrm key is "authored:" plus the candidate path, which the lookup
					// above finds once the ORM is committed.
					prepared = new PreparedOrm(authoredImage, hasH, true, memKey);
					return true;
				}
			}
		}
		return false;
	}
	private static bool TryResolveAuthoredOrm(
		string diffusePath, string specularPath, string normalPath,
		Func<string, byte[]?> read, out ImageTexture? texture, out bool hasHeight)
	{
		if (!TryPrepareAuthoredOrm(diffusePath, specularPath, normalPath, read, out var prep) || prep is null)
		{ texture = null; hasHeight = false; return false; }
		using (prep)
		{
			hasHeight = prep.HasHeight;
			texture = prep.Ready ?? Engine_ServerSyncs.RunGpuUpload(
				prep.EstimatedBytes, () => prep.CommitOnMainThread());
			return texture is not null;
		}
	}
	private static bool CheckHasHeight(Image img)
	{
		if (img.GetFormat() != Image.Format.Rgba8) return false;
		var data = img.GetData();
		if (data.Length < 4) return false;
		byte alpha0 = data[3];
		// Any pixel whose alpha differs from the first pixel's means height is present. i starts
		// at 7, the second pixel's alpha. A single pixel or uniform alpha gives false.
		for (int i = 7; i < data.Length; i += 4)
			if (data[i] != alpha0) return true;
		return false;
	}
	/// <summary>Public entry-point without a diffuse path.</summary>
	public static ImageTexture? GetOrm(
		string specularPath, string normalPath,
		float powerMin, float powerMax, Func<string, byte[]?> read, out bool hasHeight)
	{
		return GetOrm(string.Empty, specularPath, normalPath, powerMin, powerMax, read, out hasHeight, out _);
	}

	/// <summary>Public diffuse/spec/normal entry-point that preserves the isAuthored ABI.</summary>
	public static ImageTexture? GetOrm(
		string diffusePath, string specularPath, string normalPath,
		float powerMin, float powerMax, Func<string, byte[]?> read, out bool hasHeight, out bool isAuthored)
	{
		using var prep = PrepareOrm(
			diffusePath, specularPath, normalPath, powerMin, powerMax, read);
		hasHeight = prep.HasHeight;
		isAuthored = prep.IsAuthored;
		if (prep.Ready is not null || prep.EstimatedBytes == 0) return prep.Ready;
		var result = Engine_ServerSyncs.RunGpuUpload(
			prep.EstimatedBytes, () => prep.CommitOnMainThread());
		// Read again because a commit that lost a race takes the winner's flag.
		hasHeight = prep.HasHeight;
		return result;
	}

	/// <summary>
	/// The CPU pixels of an ORM source: retained pixels of the given or live
	/// texture when they exist, else a fresh decode the caller must dispose.
	/// </summary>
	internal static Image? TryGetOrmSourceCpuImageByPath(
		string virtualPath,
		TexSemantic semantic,
		Func<string, byte[]?> read,
		out bool dispose,
		Godot.Texture2D? texture = null)
	{
		// dispose is true only for a fresh decode. Retained pixels belong to their texture and
		// must not be disposed.
		dispose = false;
		if (texture is not null && CpuImages.TryGetValue(texture, out var cached)
			&& GodotObject.IsInstanceValid(cached) && !cached.IsEmpty()) return cached;
		if (string.IsNullOrWhiteSpace(virtualPath)) return null;
		var memKey = MemKey(Normalise(virtualPath), semantic);
		Godot.Texture2D? live = null;
		lock (Gate)
		{
			if (Live.TryGetValue(memKey, out var entry))
			{
				entry.LastAccess = NextAccess();
				live = entry.Texture;
			}
		}
		if (live is not null && CpuImages.TryGetValue(live, out cached)
			&& GodotObject.IsInstanceValid(cached) && !cached.IsEmpty()) return cached;
		var decoded = Decode(Normalise(virtualPath), semantic, read, out _);
		if (decoded is not null && !decoded.IsEmpty()) { dispose = true; return decoded; }
		decoded?.Dispose();
		return null;
	}

	internal static bool TryGetReadyComposedOrmByIdentity(
		Godot.Texture2D? identitySpec, Godot.Texture2D? identityNorm,
		float powerMin, float powerMax,
		float aoStrength, float metallicStrength, bool withHeight,
		out Engine_TexLibrary.PreparedOrm? prepared)
	{
		prepared = null;
		// Identity only, never content. A source without an identity token yields no key, and so a
		// miss.
		if (identitySpec is null && identityNorm is null) return false;
		var recipe = ComposedRecipe(powerMin, powerMax, aoStrength, metallicStrength, withHeight);
		var key = IdentityKey(identitySpec, identityNorm, recipe);
		if (key is null || !TryComposed(key, out var composed, out var height))
		{ prepared = null; return false; }
		Interlocked.Increment(ref _composedByIdentity);
		Engine_LoadEntityBuilds.NoteOrm(true, 0);
		prepared = new PreparedOrm(composed, height, false);
		return true;
	}

	internal static PreparedOrm PrepareComposedOrm(
		Image? spec, Image? norm,
		Godot.Texture2D? identitySpec, Godot.Texture2D? identityNorm,
		float powerMin, float powerMax,
		float aoStrength, float metallicStrength, bool withHeight)
	{
		if (spec is null && norm is null)
			return new PreparedOrm((ImageTexture?)null, false, false);

		var startTicks = Stopwatch.GetTimestamp();
		var recipe = ComposedRecipe(powerMin, powerMax, aoStrength, metallicStrength, withHeight);
		var composedByIdentity = identitySpec is not null || identityNorm is not null
			? IdentityKey(identitySpec, identityNorm, recipe)
			: null;
		if (composedByIdentity is not null && TryComposed(
			composedByIdentity, out var identityComposed, out var identityHeight))
		{
			Interlocked.Increment(ref _composedByIdentity);
			Engine_LoadEntityBuilds.NoteOrm(true, 0);
			return new PreparedOrm(identityComposed, identityHeight, false);
		}
		// Hashes every pixel of both sources, and runs only after the cheap identity lookup
		// missed. spec and norm stay owned by the caller.
		var composedByContent = ContentKey(spec, norm, recipe);
		if (TryComposed(composedByContent, out var composed, out var composedHeight))
		{
			Interlocked.Increment(ref _composedByContent);
			if (composedByIdentity is not null) Keep(composedByIdentity, composed, composedHeight);
			Engine_LoadEntityBuilds.NoteOrm(true, Stopwatch.GetTimestamp() - startTicks);
			return new PreparedOrm(composed, composedHeight, false);
		}
		// Single-flight around the full arithmetic pack, but keep only serialized
		// CPU bytes in the flight object: no texture is created off the main thread.
		var (raced, racedHeight, leaderPayload) = RunKeyedSingleFlight<(ImageTexture? Texture, bool HasHeight, SharedOrmPayload? Payload)>(
			ComposedOrmFlightGate,
			ComposedOrmFlights,
			composedByContent,
			() =>
			{
				// Rechecked inside the flight, because an earlier flight may have published this
				// content while this caller was taking the leader role.
				if (TryComposed(composedByContent, out var raceComposed, out var raceHeight))
					return (raceComposed, raceHeight, null);
				var packed = Engine_TexOrm.TryPack(
					spec, norm, powerMin, powerMax, aoStrength,
					metallicStrength, withHeight, out var height);
				if (packed is null || packed.IsEmpty())
				{
					packed?.Dispose();
					return (null, false, null);
				}
				try
				{
					HalvePackedOrm(packed);
					packed.GenerateMipmaps();
					CompressOrReport(packed, false, "orm");
					byte[] bytes;
					using (var data = new Engine_ImageBytes(packed))
						bytes = data.Span.ToArray();
					// The payload carries bytes only. Each waiter commits its own texture on the
					// main thread, and the content lookup in that commit makes them end up sharing
					// one.
					return (null, height, new SharedOrmPayload(
						bytes, packed.GetWidth(), packed.GetHeight(), packed.HasMipmaps(),
						packed.GetFormat(), height));
				}
				finally
				{
					packed.Dispose();
				}
			},
			out _);
		// Non-null only when the recheck inside the flight found a published ORM.
		if (raced is not null)
		{
			Interlocked.Increment(ref _composedByContent);
			if (composedByIdentity is not null) Keep(composedByIdentity, raced, racedHeight);
			Engine_LoadEntityBuilds.NoteOrm(true, Stopwatch.GetTimestamp() - startTicks);
			return new PreparedOrm(raced, racedHeight, false);
		}
		// A failed pack gives every waiter of this flight no ORM.
		if (leaderPayload is null)
		{
			return new PreparedOrm((ImageTexture?)null, false, false);
		}
		// A content waiter after the leader removed its flight still reuses the
		// composed ORM instead of uploading its payload again.
		if (TryComposed(composedByContent, out var cachedByContent, out var cachedByContentHeight))
		{
			Interlocked.Increment(ref _composedByContent);
			if (composedByIdentity is not null) Keep(composedByIdentity, cachedByContent, cachedByContentHeight);
			Engine_LoadEntityBuilds.NoteOrm(true, Stopwatch.GetTimestamp() - startTicks);
			return new PreparedOrm(cachedByContent, cachedByContentHeight, false);
		}
		return new PreparedOrm(
			leaderPayload,
			composedByIdentity,
			composedByContent,
			true,
			startTicks);
	}
	/// <summary>
	/// Constructs a composed ORM from two already-resolved source textures,
	/// found first by source identity and then by pixel content.
	/// </summary>
	public static ImageTexture? BuildOrmFromTextures(
		Godot.Texture2D? specular, Godot.Texture2D? normal,
		float powerMin, float powerMax, out bool hasHeight)
	{
		hasHeight = false;
		if (!Engine_TexSettings.OrmEnabled) return null;
		return ComposedOrm(specular, normal, powerMin, powerMax,
			Engine_TexSettings.OrmAoStrength, Engine_TexSettings.OrmMetallicStrength,
			Engine_TexSettings.OrmHeight, out hasHeight);
	}

	/// <summary>
	/// Packs already-decoded images (spec/norm, same contract as ComposedOrm)
	/// into a texture without decoding a single source. Pair with
	/// <see cref="RegisterCpuImage"/> on the result when layering needs the CPU
	/// pixels back.
	/// </summary>
	public static ImageTexture? BuildOrmFromImages(
		Image? spec, Image? norm, float powerMin, float powerMax, out bool hasHeight)
	{
		hasHeight = false;
		if (!Engine_TexSettings.OrmEnabled) return null;
		return PackComposedOrm(spec, norm, powerMin, powerMax,
			Engine_TexSettings.OrmAoStrength, Engine_TexSettings.OrmMetallicStrength,
			Engine_TexSettings.OrmHeight, out hasHeight);
	}

	/// <summary>
	/// Associates already-held CPU pixels with a texture that otherwise has no retained Image. Its retained pixels
	/// spare every layering update a GPU readback.
	/// </summary>
	public static void RegisterCpuImage(Godot.Texture2D texture, Image image)
	{
		if (texture is not null && image is not null && !image.IsEmpty())
			CpuImages.AddOrUpdate(texture, image);
	}

	/// <summary>
	/// The CPU pixels of an ORM source texture: retained pixels when they exist,
	/// else a decode of the library entry behind it, else a GPU readback.
	/// </summary>
	private static Image? ResolveOrmSourceImage(Godot.Texture2D? texture, out bool dispose)
	{
		dispose = false;
		if (texture is null) return null;
		if (CpuImages.TryGetValue(texture, out var cached)
			&& GodotObject.IsInstanceValid(cached) && !cached.IsEmpty())
			return cached;
		if (LibraryEntries.TryGetValue(texture, out var entry) && entry is not null)
		{
			var decoded = Decode(entry.Path, entry.Semantic, entry.Read, out _);
			if (decoded is not null) { dispose = true; return decoded; }
		}
		dispose = true;
		return Engine_ServerSyncs.Image(texture);
	}

	// ── Composed ORMs ─────────────────────────────────────────────────────

	/// <summary>
	/// Composed ORMs by identity or content key. Up to <see cref="ComposedOrmLimit"/>
	/// are held strongly; older ones stay reachable weakly while something else
	/// still holds them.
	/// </summary>
	private static readonly Dictionary<string, (ImageTexture Texture, bool HasHeight)> ComposedOrms
		= new(StringComparer.Ordinal);
	private static readonly Dictionary<string, (WeakReference<ImageTexture> Texture, bool HasHeight)>
		ComposedOrmsOverLimit = new(StringComparer.Ordinal);
	private static readonly object ComposedOrmFlightGate = new();
	internal const int ComposedOrmLimit = 64;

	// A monotonic id, not an address. A RID is freed and re-created, and a
	// reallocated one must not inherit another texture's identity.
	private static readonly ConditionalWeakTable<Godot.Texture2D, object> Unchanging = new();
	private static long _unchangingIds;
	// CPU pixels retained per texture, so composing an ORM need not read the
	// texture back from the GPU. The retained pixels are released with the texture.
	private static readonly ConditionalWeakTable<Godot.Texture2D, Image> CpuImages = new();
	private static readonly ConditionalWeakTable<Godot.Texture2D, Entry> LibraryEntries = new();

	private static long _composedPacked, _composedByIdentity, _composedByContent;

	/// <summary>(packed, reused-by-identity, reused-by-content), for instrumentation.</summary>
	public static (long Packed, long ByIdentity, long ByContent) ComposedOrmWork =>
		(Interlocked.Read(ref _composedPacked),
			Interlocked.Read(ref _composedByIdentity),
			Interlocked.Read(ref _composedByContent));

	/// <summary>
	/// Declares that a texture's pixels will not change, so composed ORMs may be
	/// found by its identity.
	/// </summary>
	public static void MarkUnchanging(Godot.Texture2D texture)
	{
		// Each call assigns a fresh id, so marking a texture again orphans identity keys built
		// from its previous id.
		if (texture is not null)
			Unchanging.AddOrUpdate(texture, Interlocked.Increment(ref _unchangingIds));
	}

	public static void ForgetComposedOrms()
	{
		lock (Gate)
		{
			ComposedOrms.Clear();
			ComposedOrmsOverLimit.Clear();
		}
	}

	private sealed class SingleFlightBox<T>
	{
		public readonly ManualResetEventSlim Done = new(false);
		public T? Value;
		public Exception? Error;
	}

	internal sealed record SharedOrmPayload(
		byte[] Data, int Width, int Height,
		bool UseMipmaps, Image.Format Format, bool HasHeight);

	/// <summary>
	/// One producer per key. The first caller runs it; later callers block until it finishes and
	/// then get the same value or rethrow the same exception. The wait has no timeout.
	/// </summary>
	internal static T RunKeyedSingleFlight<T>(
		object gate,
		Dictionary<string, object> flights,
		string key,
		Func<T> producer,
		out bool wasLeader)
	{
		SingleFlightBox<T>? follower = null;
		SingleFlightBox<T>? leader = null;
		lock (gate)
		{
			// A box of another T under the same key is not joined; this call becomes the leader in
			// its place.
			if (flights.TryGetValue(key, out var current) && current is SingleFlightBox<T> box)
				follower = box;
			else
			{
				leader = new SingleFlightBox<T>();
				flights[key] = leader;
			}
		}
		if (follower is not null)
		{
			wasLeader = false;
			follower.Done.Wait();
			if (follower.Error is not null)
				ExceptionDispatchInfo.Capture(follower.Error).Throw();
			return follower.Value!;
		}
		wasLeader = true;
		try
		{
			var produced = producer();
			leader!.Value = produced;
			return produced;
		}
		catch (Exception e)
		{
			leader!.Error = e;
			throw;
		}
		finally
		{
			// The key is removed before the event is set. A caller arriving after this point runs
			// a fresh producer rather than joining a finished flight.
			lock (gate) flights.Remove(key);
			leader!.Done.Set();
		}
	}

	internal static ImageTexture ComposedOrm(
		Godot.Texture2D? specular, Godot.Texture2D? normal,
		float powerMin, float powerMax, float aoStrength, float metallicStrength,
		bool withHeight, out bool hasHeight)
	{
		hasHeight = false;
		// Returns null despite the non-nullable type when both sources are absent or unreadable.
		if (specular is null && normal is null) return null!;
		var recipe = ComposedRecipe(powerMin, powerMax, aoStrength, metallicStrength, withHeight);
		var identity = IdentityKey(specular, normal, recipe);
		// The cheap key saves the readback below, and the full pixel key catches a copy.
		if (identity is not null && TryComposed(identity, out var held, out hasHeight))
		{
			Interlocked.Increment(ref _composedByIdentity);
			Engine_LoadEntityBuilds.NoteOrm(true, 0);
			return held;
		}
		long startTicks = Stopwatch.GetTimestamp();
		// May read back from the GPU when a source has neither retained pixels nor a library
		// entry.
		var specImg = ResolveOrmSourceImage(specular, out var specOwned);
		var normImg = ResolveOrmSourceImage(normal, out var normOwned);
		try
		{
			if (specImg is null && normImg is null) return null!;
			var content = ContentKey(specImg, normImg, recipe);

			if (TryComposed(content, out var same, out hasHeight))
			{
				Interlocked.Increment(ref _composedByContent);
				if (identity is not null) Keep(identity, same, hasHeight);
				Engine_LoadEntityBuilds.NoteOrm(true, Stopwatch.GetTimestamp() - startTicks);
				return same;
			}

			var packed = PackComposedOrm(specImg, normImg, powerMin, powerMax,
				aoStrength, metallicStrength, withHeight, out var packedHeight);
			Interlocked.Increment(ref _composedPacked);

			// Publish after packing; a pack that lost the race yields to the
			// result already published.
			lock (Gate)
			{
				if (TryComposedLocked(content, out var published, out var publishedHeight))
				{
					packed = published;
					packedHeight = publishedHeight;
				}
				else
				{
					KeepLocked(content, packed!, packedHeight);
				}
				if (identity is not null) KeepLocked(identity, packed!, packedHeight);
			}
			Engine_LoadEntityBuilds.NoteOrm(false, Stopwatch.GetTimestamp() - startTicks);
			hasHeight = packedHeight;
			return packed!;
		}
		finally
		{
			// Only images decoded or read back here are disposed; retained pixels stay with their
			// texture.
			if (specOwned) specImg?.Dispose();
			if (normOwned) normImg?.Dispose();
		}
	}
	internal static ImageTexture? PackComposedOrm(
		Image? spec, Image? norm,
		float powerMin, float powerMax, float aoStrength, float metallicStrength,
		bool withHeight, out bool hasHeight)
	{
		hasHeight = false;
		if (spec is null && norm is null) return null;
		var packed = Engine_TexOrm.TryPack(
			spec, norm, powerMin, powerMax,
			aoStrength, metallicStrength, withHeight, out var height);
		if (packed is null) return null;
		// Halving and mipmaps come before compression, because the compressed image is what gets
		// uploaded.
		HalvePackedOrm(packed);
		packed.GenerateMipmaps();
		CompressOrReport(packed, false, "orm");
		hasHeight = height;
		return packed.IsEmpty() ? null : Engine_TextureUpload.CreateTexture(packed, false);
	}

	/// <summary>The composed-ORM lookup under the library lock.</summary>
	private static bool TryComposed(string key, out ImageTexture texture, out bool hasHeight)
	{
		lock (Gate) return TryComposedLocked(key, out texture, out hasHeight);
	}

	private static bool TryComposedLocked(string key, out ImageTexture texture, out bool hasHeight)
	{
		if (ComposedOrms.TryGetValue(key, out var entry))
		{
			texture = entry.Texture;
			hasHeight = entry.HasHeight;
			return true;
		}
		// The weak side needs a live reference and a valid Godot object, since a managed wrapper
		// can outlive its native texture.
		if (ComposedOrmsOverLimit.TryGetValue(key, out var weak) &&
			weak.Texture.TryGetTarget(out var held) &&
			GodotObject.IsInstanceValid(held))
		{
			texture = held;
			hasHeight = weak.HasHeight;
			return true;
		}
		texture = null!;
		hasHeight = false;
		return false;
	}

	private static void Keep(string key, ImageTexture texture, bool hasHeight)
	{
		lock (Gate) KeepLocked(key, texture, hasHeight);
	}

	private static void KeepLocked(string key, ImageTexture texture, bool hasHeight)
	{
		// When the strong map is full and the key is new, the whole generation is demoted. All 64
		// entries move to weak references and the strong map restarts with this one. Replacing an
		// existing key never demotes. Example: the 65th new key leaves 1 strong entry and up to 64
		// more weak ones.
		if (ComposedOrms.Count >= ComposedOrmLimit && !ComposedOrms.ContainsKey(key))
		{
			// Dead weak entries are pruned only here, at demotion.
			var deadOverflow = new List<string>();
			foreach (var (old, kept) in ComposedOrmsOverLimit)
				if (!kept.Texture.TryGetTarget(out _)) deadOverflow.Add(old);
			foreach (var old in deadOverflow) ComposedOrmsOverLimit.Remove(old);
			// The previous composites keep only a weak reference here, so they
			// stay reachable while something else holds them and no longer.
			foreach (var (old, kept) in ComposedOrms)
				if (kept.Texture is { } oldTexture)
					ComposedOrmsOverLimit[old] =
						(new WeakReference<ImageTexture>(oldTexture), kept.HasHeight);
			ComposedOrms.Clear();
		}
		ComposedOrms[key] = (texture, hasHeight);
	}

	// Every knob that changes the packed pixels, exactly, as float bits.
	private static string ComposedRecipe(
		float powerMin, float powerMax, float aoStrength, float metallicStrength, bool withHeight) =>
		$"v3-{System.BitConverter.SingleToUInt32Bits(powerMin):x8}-{System.BitConverter.SingleToUInt32Bits(powerMax):x8}-"
		+ $"{System.BitConverter.SingleToUInt32Bits(aoStrength):x8}-{System.BitConverter.SingleToUInt32Bits(metallicStrength):x8}-"
		+ (withHeight ? "h" : "f");

	/// <summary>
	/// Identity is only trustworthy for a texture whose pixels cannot change
	/// unnoticed: one marked unchanging, or one this library loaded, whose
	/// version moves with its pixels. Unknown is never an identity.
	/// </summary>
	private static bool TryIdentityToken(Godot.Texture2D? texture, out string token)
	{
		// An absent source is a valid token, "-", so a specular-only pack still has an identity.
		if (texture is null) { token = "-"; return true; }
		if (Unchanging.TryGetValue(texture, out var marked) && marked is not null)
		{
			token = marked.ToString()!;
			return true;
		}
		if (LibraryEntries.TryGetValue(texture, out var entry) && entry is not null)
		{
			// The version in the token changes whenever the texture's pixels are replaced.
			token = $"lib:{entry.Path}:{Interlocked.Read(ref entry.Version)}";
			return true;
		}
		token = "";
		return false;
	}

	private static string? IdentityKey(Godot.Texture2D? specular, Godot.Texture2D? normal, string recipe)
	{
		if (!TryIdentityToken(specular, out var spec) || !TryIdentityToken(normal, out var norm)) return null;
		// The "i " prefix here and the "c " prefix on content keys keep the two kinds apart in the
		// shared composed maps.
		return $"i {spec} {norm} {recipe}";
	}


	/// <summary>
	/// Hashes pixels, never paths: two identical packs from different paths
	/// share an entry, and a null image (an absent sibling) gets its own marker
	/// so it cannot collide with a present one.
	/// </summary>
	internal static string ContentKey(Image? spec, Image? norm, string recipe)
	{
		using var hash = Engine_Hash.CreateIncrementalSha256();
		// The 17-byte header holds a presence byte, then width, height, format and the mipmap flag
		// as 4-byte ints. An absent image hashes as zeros; a present one always has a first byte
		// of 1.
		Span<byte> header = stackalloc byte[17];
		foreach (var img in new[] { spec, norm })
		{
			header.Clear();
			if (img is not null)
			{
				header[0] = 1;
				BitConverter.TryWriteBytes(header[1..], img.GetWidth());
				BitConverter.TryWriteBytes(header[5..], img.GetHeight());
				BitConverter.TryWriteBytes(header[9..], (int)img.GetFormat());
				BitConverter.TryWriteBytes(header[13..], img.HasMipmaps() ? 1 : 0);
			}
			hash.AppendData(header);
			if (img is not null)
			{
				using var data = new Engine_ImageBytes(img);
				// The data length is hashed before the data, so two images' bytes running together
				// cannot hash alike.
				BitConverter.TryWriteBytes(header[..4], data.Span.Length);
				hash.AppendData(header[..4]);
				hash.AppendData(data.Span);
			}
		}
		// The recipe goes last, so the same pixels under other settings get another key.
		hash.AppendData(Encoding.UTF8.GetBytes(recipe));
		return "c " + Convert.ToHexString(hash.GetHashAndReset());
	}

	/// <summary>
	/// Packs an ORM image from the specular and normal source files, served from
	/// the cache when it was packed before and stored there when it was not.
	/// </summary>
	private static Image? BuildOrmImage(
		string path, string normalPath, string id,
		float powerMin, float powerMax, float aoStrength, float metallicStrength,
		bool withHeight, Func<string, byte[]?> read, out bool hasHeight)
	{
		hasHeight = false;
		byte[]? specBytes = null;
		byte[]? normBytes = null;
		try
		{
			if (path.Length > 0) specBytes = read(path);
			if ((aoStrength > 0f || withHeight) && normalPath.Length > 0) normBytes = read(normalPath);
		}
		catch (Exception e)
		{
			GD.PushWarning($"[tex] {path} orm: read threw {e.GetType().Name}: {e.Message}");
			return null;
		}
		// The key comes from the specular bytes, or from the normal bytes when there is no
		// specular. The recipe names the normal path, so a different normal gets a different key.
		var keySource = specBytes ?? normBytes;
		if (keySource is null) return null;
		// The fixed scale argument 4 matches PrebuildOrm's lookup.
		var key = Engine_TexCache.Key(keySource, TexSemantic.Orm, id, 4);
		var cached = Engine_TexCache.TryLoad(key, out var cachedHeight);
		if (cached is not null)
		{
			hasHeight = cachedHeight;
			return cached;
		}
		using var spec = specBytes is null ? null : Engine_TexImage.TryCreateImage(specBytes, out _, out _);
		// A specular that fails to decode ends the pack, but a normal that fails only leaves it
		// out.
		if (spec is null && specBytes is not null) return null;
		using var norm = normBytes is null ? null : Engine_TexImage.TryCreateImage(normBytes, out _, out _);
		var packed = Engine_TexOrm.TryPack(spec, norm, powerMin, powerMax,
			aoStrength, metallicStrength, withHeight, out var height);
		if (packed is null) return null;
		HalvePackedOrm(packed);
		packed.GenerateMipmaps();
		CompressOrReport(packed, false, "orm");
		Engine_TexCache.Store(key, packed, height, TexCacheCost.Derived);
		hasHeight = height;
		// The caller owns the returned image.
		return packed;
	}

	/// <summary>
	/// Block-compresses an image. A failure leaves the image uncompressed and
	/// says so once.
	/// </summary>
	private static int _compressFailures;
	private static void CompressOrReport(Image image, bool isNormalMap, string what)
	{
		if (Engine_TexImage.CompressBlocks(image, isNormalMap)) return;
		// Only the first failure warns; Report shows the running count.
		if (Interlocked.Increment(ref _compressFailures) == 1)
			GD.PushWarning($"[tex] block compression failed ({what} {image.GetWidth()}x{image.GetHeight()} {image.GetFormat()}); it stays uncompressed, which costs 4-8x the memory.");
	}

	// ── Cubemaps ──────────────────────────────────────────────────────────

	/// <summary>
	/// A cubemap by virtual path, the way Get serves a 2D image: decoded once
	/// and shared by every caller.
	/// </summary>
	public static Godot.Cubemap? GetCubemap(string virtualPath, Func<string, byte[]?> read)
	{
		if (string.IsNullOrWhiteSpace(virtualPath)) return null;
		var path = Normalise(virtualPath);
		lock (Gate)
		{
			if (LiveCubes.TryGetValue(path, out var hit)) return hit;
		}
		var decoded = ResolveCube(path, read);
		lock (Gate)
		{
			// Second check after decoding outside the lock. When two threads decode the same path,
			// the first stored result wins and the other is dropped.
			if (LiveCubes.TryGetValue(path, out var hit)) return hit;
			LiveCubes[path] = decoded!; // may be null: never retried per call
		}
		return decoded;
	}

	private static readonly Dictionary<string, Godot.Cubemap> LiveCubes
		= new(StringComparer.Ordinal);

	private static Godot.Cubemap? ResolveCube(string path, Func<string, byte[]?> read)
	{
		byte[]? bytes;
		try { bytes = read(path); }
		catch (Exception e)
		{
			GD.PushWarning($"[tex] {path}: read threw {e.GetType().Name}: {e.Message}");
			return null;
		}
		if (bytes is null) { GD.PushWarning("[tex] cube not found: " + path); return null; }

		// Faces are cached by source bytes. Fewer than six cached faces means a fresh decode.
		var key = Engine_TexCache.BaseKey(bytes);
		// Cached faces are used when all six are there; a fresh decode stores them.
		if (Engine_TexCache.TryLoadFaces(key, out var cached, out _) && cached.Length == 6)
		{
			return Engine_TexImage.CubemapFromImages(cached, out _);
		}
		try
		{
			var cube = Engine_TexImage.TryCreateCubemap(bytes, out var faces, out var reason);
			if (cube is null)
			{
				GD.PushWarning("[tex] " + path + ": " + reason);
				return null;
			}
			Engine_TexCache.Store(key, faces, false, TexCacheCost.Decoded);
			return cube;
		}
		catch (Exception e) { GD.PushWarning("[tex] " + path + ": " + e.Message); return null; }
	}
	// ── Internals ─────────────────────────────────────────────────────────

	private static void Enqueue(string memKey, Entry entry, JobKind kind, TexPriority priority)
	{
		// Callers hold Gate. Monitor.PulseAll below throws SynchronizationLockException without
		// it, and InFlight and Queue are only touched under it. There is at most one job per key:
		// a request made while one is queued or running is dropped, whatever its kind.
		if (InFlight.ContainsKey(memKey)) return;
		var job = new Job { MemKey = memKey, Entry = entry, Kind = kind };
		InFlight[memKey] = job;
		// The priority fills the high 32 bits and the sequence the low 32, so a lower priority
		// always dequeues first and equal priorities run in request order. Example: priority 1
		// with sequence 5 gives (1 << 32) | 5 = 4294967301, which sorts after every priority-0
		// key. The uint cast keeps the sequence from spilling into the priority bits.
		Queue.Enqueue(job, ((long)priority << 32) | (uint)Interlocked.Increment(ref _sequence));
		EnsureWorkers();
		// Wakes every waiting worker. Each rechecks the queue, and those that find it empty wait
		// again.
		Monitor.PulseAll(Gate);
	}

	private static void EnsureWorkers()
	{
		// Read and set under Gate, since Enqueue is the only caller, so the workers start once, on
		// the first job.
		if (_workersStarted) return;
		_workersStarted = true;
		int count = Engine_TexSettings.Workers;
		for (int i = 0; i < count; i++)
		{
			new System.Threading.Thread(WorkerLoop)
			{
				IsBackground = true,
				Name = "peldelix-tex-" + i,
				Priority = System.Threading.ThreadPriority.BelowNormal,
			}.Start();
		}
		GD.Print($"[tex] {count} enhancement worker(s), backend {Engine_TexEnhance.BackendId}");
	}

	private static void WorkerLoop()
	{
		while (true)
		{
			Job job;
			lock (Gate)
			{
				while (Queue.Count == 0) Monitor.Wait(Gate);
				job = Queue.Dequeue();
			}
			Image? result = null;
			var before = System.GC.GetAllocatedBytesForCurrentThread();
			try
			{
				result = job.Kind == JobKind.Enhance
					? Enhance(job.Entry)
					: Decode(job.Entry.Path, job.Entry.Semantic, job.Entry.Read, out _);
			}
			catch (Exception e)
			{
				// A failure leaves the base pixels in place, and says so.
				GD.PushWarning($"[tex] {job.Kind} failed for {job.Entry.Path}: {e.Message}");
			}
			Engine_GcFrames.Note(ref Engine_GcFrames.TextureWorkerBytes, System.GC.GetAllocatedBytesForCurrentThread() - before);

			// The key is released whether the job produced pixels, declined or threw, so a failure
			// never blocks a later request for the same texture.
			lock (Gate) InFlight.Remove(job.MemKey);
			// A revert that yields nothing leaves State as it was.
			if (result is null || result.IsEmpty())
			{
				// A decline is a terminal answer, not a non-answer: the base
				// texture is visible either way, and asking again would only
				// get the same answer.
				if (job.Kind == JobKind.Enhance) lock (Gate) job.Entry.State = EnhancementState.Declined;
				continue;
			}

			// The one handoff to the main thread, where the pixels are uploaded
			// into the existing texture.
			var enhancedImage = result;
			var entry = job.Entry;
			var kind = job.Kind;
			Completions.Enqueue(Engine_TextureTemporaries.ReleaseAfter(enhancedImage, _ =>
			{
				var target = entry.Target;  // unloaded in the meantime: nothing to update
				if (target is null || !GodotObject.IsInstanceValid(target)
					|| enhancedImage.IsEmpty()) return;
				// A texture the driver cannot update in place, and a UI texture
				// whose size would change, keep their current pixels.
				if ((Engine_TextureUpload.IsD3D12Driver
						&& !Engine_TextureUpload.CanUpdateInPlace(target, enhancedImage))
					|| (entry.Semantic == TexSemantic.Ui
						&& (target.GetWidth() != enhancedImage.GetWidth()
							|| target.GetHeight() != enhancedImage.GetHeight())))
				{ lock (Gate) entry.State = kind == JobKind.Enhance
						? EnhancementState.Enhanced : EnhancementState.None; return; }
				// A texture skipped by the check above is still marked as final, so it is not
				// requested again.
				if (entry.Semantic == TexSemantic.Ui && Engine_UiKeyGlyphs.NeedsSourceImage(entry.Path))
					Engine_UiKeyGlyphs.RegisterSourceImage(target, (Image)enhancedImage.Duplicate());
				Engine_TextureUpload.SetImage(target, enhancedImage, true, true);
				// Counts toward MaxPumpBytesPerFrame, which Pump checks after each apply.
				Interlocked.Add(ref _pumpedBytesThisFrame, enhancedImage.GetDataSize());
				Engine_TracedMemory.Resize(
					TracedPool, target.GetRid().Id, (ulong)enhancedImage.GetDataSize());
				lock (Gate)
				{
					entry.State = kind == JobKind.Enhance
						? EnhancementState.Enhanced : EnhancementState.None;
					// Invalidates every composed ORM keyed on the old pixels.
					Interlocked.Increment(ref entry.Version);
				}
			}));
		}
	}
	private static Image? Enhance(Entry entry)
	{
		if (Engine_TexEnhance.Backend is null) return null;
		// Reads and decodes the source afresh rather than using the texture's pixels, so an
		// upscale always starts from base pixels.
		var bytes = entry.Read(entry.Path);
		if (bytes is null) return null;
		var original = Engine_TexImage.TryCreateImage(bytes, out var hasAlpha, out _);
		try { return original is null ? null : EnhanceDecoded(
			bytes, original, entry.Semantic, hasAlpha, entry.Path, true, false); }
		finally { original?.Dispose(); }
	}

	private static bool EnhancementIsCached(byte[] source, int width, int height, TexSemantic semantic)
	{
		var backend = Engine_TexEnhance.Backend;
		// True when enhancement is off, because there is then nothing to build.
		if (!Engine_TexEnhance.Enabled || backend is null) return true;
		var policy = Engine_TexSemantic.For(semantic);
		var scale = Engine_TexSemantic.TargetScale(width, height, policy);
		return scale <= 1
			|| Engine_TexCache.TryPeek(Engine_TexCache.Key(
				source, semantic, backend.Id, scale), out _, out _);
	}

	/// <summary>
	/// The one enhancement step, shared by the queued path and the synchronous
	/// paths. Caches before returning, and a cache-only call returns what it
	/// found without upscaling.
	/// </summary>
	public static Image? EnhanceDecoded(
		byte[] source, Image original, TexSemantic semantic, bool hasAlpha,
		string label, bool compress = true, bool cacheOnly = false)
	{
		var backend = Engine_TexEnhance.Backend;
		if (!Engine_TexEnhance.Enabled || backend is null) return null;

		var policy = Engine_TexSemantic.For(semantic);
		var scale = Engine_TexSemantic.TargetScale(original.GetWidth(), original.GetHeight(), policy);
		// A scale of 1 or less means no upscale applies, and null means "use the base".
		if (scale <= 1) return null;

		// An uncompressed result is cached under a distinct key, so it never
		// stands in for a compressed one or the reverse.
		var backendKey = compress ? backend.Id : backend.Id + "-raw";
		var key = Engine_TexCache.Key(source, semantic, backendKey, scale);
		var cached = Engine_TexCache.TryLoad(key, out _);
		// A cached 4x carries the 2x as its first mip: reusing it is far cheaper
		// than upscaling again.
		if (cached is null && compress && scale == 2)
		{
			using var half = Engine_TexCache.TryLoad(
				Engine_TexCache.Key(source, semantic, backendKey, 4), out _);
			// Mip 1 of a 4x result is the 2x. Example: a 256 px base upscaled 4x is 1024 px, and
			// its mip 1 is 512 px, the 2x size. The slice is stored under the 2x key so the next
			// call finds it directly.
			if (half is not null && half.HasMipmaps() && half.GetMipmapCount() >= 2)
			{
				var offset = half.GetMipmapOffset(1);
				var bytes = half.GetData();
				if (offset > 0 && offset < bytes.Length)
				{
					cached = Image.CreateFromData(
						Math.Max(1, half.GetWidth() / 2), Math.Max(1, half.GetHeight() / 2),
						true, half.GetFormat(), bytes.AsSpan((int)offset));
					if (cached is not null && !cached.IsEmpty())
						Engine_TexCache.Store(key, cached, hasAlpha, TexCacheCost.Enhanced);
				}
			}
		}
		// A cache-only call returns here, hit or miss, without upscaling.
		if (cached is not null || cacheOnly) return cached;

		// The backend edits pixels in place, so it works on a copy, without
		// mipmaps, decompressed and in RGBA8.
		var src = (Image)original.Duplicate();
		try
		{
			src.ClearMipmaps();
			if (src.IsCompressed()) src.Decompress();
			src.Convert(Image.Format.Rgba8);
			if (!backend.TryUpscale(src, policy.Filter, scale, out var upscaled) || upscaled is null)
				return null;

			// Only the width is compared with the expected scale.
			var expected = original.GetWidth() * scale;
			if (upscaled.GetWidth() != expected)
			{
				GD.PushWarning($"[tex] {backend.Id} returned {upscaled.GetWidth()}px for a {scale}x of {original.GetWidth()}px on {label}");
				return null;
			}
			// A compressed result carries its own mipmaps, generated before
			// compression.
			if (compress)
			{
				upscaled.GenerateMipmaps();
				CompressOrReport(upscaled, isNormalMap: semantic == TexSemantic.Normal, "enhanced");
			}
			Engine_TexCache.Store(key, upscaled, hasAlpha, TexCacheCost.Enhanced);
			// The caller owns the returned image. The duplicate is disposed in finally, and
			// original is never changed.
			return upscaled;
		}
		finally { src.Dispose(); }
	}

	/// <summary>
	/// Backslashes become slashes and leading slashes are removed; case is kept. Example:
	/// "\tex\a.png" becomes "tex/a.png", and MemKey then gives "tex/a.png 3" for semantic 3.
	/// Refresh relies on that space.
	/// </summary>
	private static string Normalise(string virtualPath) => virtualPath.Replace('\\', '/').TrimStart('/');
	private static string MemKey(string path, TexSemantic semantic) => $"{path} {(int)semantic}";

	// ── Simple texture convenience sources ───────────────────────────────

	/// <summary>
	/// Read from the texture header's flags, never sniffed from the pixels.
	/// </summary>
	public static bool IsTranslucent(string virtualPath, Func<string, byte[]?> read)
		=> (HeaderFlags(virtualPath, read) & 0x80) != 0;

	/// <summary>Raw header flags; 0 when absent or unreadable.</summary>
	public static int HeaderFlags(string virtualPath, Func<string, byte[]?> read)
	{
		if (string.IsNullOrWhiteSpace(virtualPath)) return 0;
		// Cached per raw path, not normalised, compared case-insensitively, until Clear. A miss is
		// cached as 0 too. read is called with the raw path, and its exceptions reach the caller.
		return FlagsByPath.GetOrAdd(virtualPath, path =>
		{
			var data = read(path);
			return data is not null && TexHeader.TryParse(data, out var header, out _) ? header.Flags : 0;
		});
	}

	private static readonly ConcurrentDictionary<string, int> FlagsByPath
		= new(StringComparer.OrdinalIgnoreCase);
}
