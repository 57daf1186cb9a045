using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Fx;
using Peldelix.Game;
using Peldelix.Lighting;
using Peldelix.Models;
using Environment = System.Environment;

namespace Peldelix.Level
{
	/// <summary>
	/// Resolves a level's map props one at a time after the scene loads, so the rest of the city stays up while
	/// they arrive. Each instance keeps a marker mesh until its .mdl is read and decoded; until then nothing else
	/// on it is computed, since the first frame of a large city otherwise spent seconds building meshes nobody is
	/// looking at.
	/// </summary>
	[Tool]
	public partial class Engine_PropStreamer : Node3D
	{
		/// <summary>The model path a prop resolves from, kept as metadata so the scene can be saved unchanged.</summary>
		 public const string ModelPathMeta = "model_path";
		 public const string BatchBoundsMeta = "batch_bounds";
		 public const string BatchSpreadMeta = "batch_spread";
		 public const string RecordMeta = "record_hash";
		 public const string RecordsMeta = "record_hashes";
		 public const double DefaultMsPerFrame = 6d;

		 private const float PixelsPerMetreAtOneMetre = 703.73895f;
		 private const float CullFarthestMetres = 600f;
		 private const float CompactBatchMetres = 30f;
		 private const int RequeueRounds = 3;
		 private const double DrainMillisecondsPerFrame = 2d;
		 private const string BakeBaseMeta = "classic_bake_base";

		 /// <summary>How much of the frame to give building meshes. They are the expensive part.</summary>
		 [Export] public double MillisecondsPerFrame { get; set; } = 6.0;

		 [Export] public bool Enabled { get; set; } = true;

		 /// <summary>
		 /// Counts the models a prefetch pass still has to resolve. The pass itself decodes every distinct model
		 /// across however many cores the device has; the blocking GPU upload still runs on the main thread.
		 /// </summary>
		 public sealed class PrefetchJob
		 {
			 /// <summary>
			 /// Starts at zero, so it reads complete at once. It is shared by every call that has
			 /// nothing to decode.
			 /// </summary>
			 public static readonly PrefetchJob Empty = new PrefetchJob(0);

			 private int _remaining;

			 internal PrefetchJob(int count)
			 {
				 _remaining = count;
			 }

			 /// <summary>
			 /// At or below zero rather than exactly zero, because workers stopping together in
			 /// PrefetchModels can each subtract the remaining count.
			 /// </summary>
			 public bool IsComplete => Volatile.Read(ref _remaining) <= 0;

			 internal void MarkOne()
			 {
				 Interlocked.Decrement(ref _remaining);
			 }

			 internal void MarkRest(int count)
			 {
				 Interlocked.Add(ref _remaining, -count);
			 }
		 }

				private static bool PreferLowPrefetchConcurrency => Engine_Platform.IsAndroid;

				private static void AddBuildingOccluder(GeometryInstance3D instance, Mesh mesh, string path)
		 {
			 if (!Engine_BuildingOccluders.Enabled)
			 {
				 return;
			 }

			 Aabb bounds = mesh.GetAabb();
			 Vector3 size = bounds.Size;
			 float extent = MathF.Max(size.X, MathF.Max(size.Y, size.Z));
			 if (IsBuilding(instance, path, extent))
			 {
				 // Single meshes pass no transforms. Batches use their stated transforms and fall
				 // back to reading the buffer back.
				 Transform3D[] transforms = instance is MultiMeshInstance3D multi
					 ? (Engine_PropShadow.StatedTransforms(multi.Multimesh) ?? BatchTransforms(multi.Multimesh))
					 : null;
				 Engine_BuildingOccluders.Add(instance, mesh, transforms);
			 }
		 }

		 private static Transform3D[] BatchTransforms(MultiMesh batch)
		 {
			 int count = batch.InstanceCount;
			 float[] wires = count > 0 ? Engine_ServerSyncs.Buffer(batch) : Array.Empty<float>();
			 int stride = count > 0 ? wires.Length / count : 0;
			 // A stride under 12 yields an empty array.
			 Transform3D[] transforms = new Transform3D[stride >= 12 ? count : 0];
			 for (int i = 0; i < transforms.Length; i++)
			 {
				 int o = i * stride;
				 transforms[i] = new Transform3D(
					 new Vector3(wires[o], wires[o + 4], wires[o + 8]),
					 new Vector3(wires[o + 1], wires[o + 5], wires[o + 9]),
					 new Vector3(wires[o + 2], wires[o + 6], wires[o + 10]),
					 new Vector3(wires[o + 3], wires[o + 7], wires[o + 11]));
			 }

			 return transforms;
		 }

				/// <summary>
				/// Cache, CacheAccess, Failed, HeaderOnly and InFlight are all guarded by
				/// lock(Cache). HeaderOnly holds only paths that are also in Failed.
				/// </summary>
				private static readonly Dictionary<string, ArrayMesh> Cache = new Dictionary<string, ArrayMesh>();
		 private static readonly Dictionary<string, long> CacheAccess = new Dictionary<string, long>();
		 private static readonly Dictionary<string, (bool Present, string Reason)> Failed = new Dictionary<string, (bool, string)>();
		 private static readonly HashSet<string> HeaderOnly = new HashSet<string>();
		 private static readonly Dictionary<string, object> InFlight = new Dictionary<string, object>();
		 private static readonly List<Engine_PropStreamer> Live = new List<Engine_PropStreamer>();
		 /// <summary>
		 /// Read once when the type initialises, unlike the distance scale, which is read again
		 /// each time a range is applied.
		 /// </summary>
		 private static readonly float CullMinPixels = ReadCullMinPixels();
		 /// <summary>
		 /// A counter that only rises. A higher stamp means the path was used more recently.
		 /// </summary>
		 private static long _cacheAccessClock;
		 private static int _cacheGeneration;
		 private readonly List<GeometryInstance3D> _pending = new List<GeometryInstance3D>();
		 private readonly List<GeometryInstance3D> _remaining = new List<GeometryInstance3D>();
		 private readonly List<string> _remainingPaths = new List<string>();
		 private readonly Stopwatch _watch = new Stopwatch();
		 private readonly Core.Engine_RegionWorkers _retirementWorkers = new Core.Engine_RegionWorkers();
		 private readonly ConcurrentQueue<(
			 ulong Node,
			 LightmapContainer Container,
			 ulong Key,
			 ArrayMesh Mesh,
			 Color[][] Baked)> _bakeCompletions = new();
		 private readonly Queue<(ulong NodeId, int Ambient, Texture2D Lightmap, int[] Starts)> _ambientRetries = new();
		 private readonly Dictionary<string, int> _keylessByModel = new Dictionary<string, int>();
		 private string _ambientSplit = string.Empty;
		 private int _done;
		 private volatile bool _prefetchStop;
		 private PrefetchJob _prefetch;
		 private int _scan;
		 private int _requeueRounds;
		 private int _loaded;
		 private int _failed;
		 private int _absent;
		 private int _undecodable;
		 private int _headerOnly;
		 private bool _reported;
		 private int _syncLoadsLogged;
		 private int _slowStepsLogged;
		 private int _slowDrainsLogged;
		 private int _readbacksLogged;
		 private double _stepBoundsMs;
		 private double _stepResolveMs;
		 private double _stepMultiMs;
		 private double _stepAssignMs;
		 private double _stepBakeMs;
		 private double _stepRangeMs;
		 private double _stepSwayMs;
		 private double _stepLightMs;
		 private double _stepMergeWaitMs;
		 private double _stepMergeBuildMs;
		 private int _bakesInFlight;
		 private double _finishSwapMs;
		 private double _finishAmbientMs;
		 private int _bakeApplied;
		 private int _bakeKeyless;
		 private int _bakeTextured;
		 private int _bakeMisfit;

		 static Engine_PropStreamer()
		 {
			 Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
			 {
				 // A distance-scale change reapplies every range. Other names reapply ranges only
				 // when TreeReach reports they changed its settings.
				 if (name.Equals("prop_cull_distance_scale", StringComparison.OrdinalIgnoreCase))
				 {
					 UpdateAllVisibilityRanges();
					 return;
				 }

				 if (Engine_TreeReach.RefreshLive(name))
				 {
					 UpdateAllVisibilityRanges();
				 }
			 };
		 }

		/// <summary>The reason the last model failed to resolve.</summary>
		 public static string LastError { get; private set; } = string.Empty;

		 /// <summary>The props this streamer was given to resolve.</summary>
		 public int Total => _pending.Count;

		/// <summary>Props that have loaded so far: the number the score window draws its progress from while this runs and when it dismisses itself.</summary>
		 public int Done => _done;

		/// <summary>The whole city's progress, counted across every streamer still loading, for whichever score window is currently visible.</summary>
		 public static event Action<int, int> ProgressChanged;

		/// <summary>
		 /// The decoded meshes, so the second company's level shares the first's copies. Resolving one was measured
		 /// at tens of milliseconds per prop on the UI thread, so loading the game off the title screen meant
		 /// decoding the same scene twice while the window stopped answering. CLASSIC.EXE keeps its models resident
		 /// for a reason; this is this engine's version of that.
		 /// </summary>
		 public static void ClearCache()
		 {
			 lock (Cache)
			 {
				 // Bumping the generation makes decodes still in progress discard their results
				 // instead of refilling the cleared cache.
				 _cacheGeneration++;
				 Cache.Clear();
				 CacheAccess.Clear();
				 Failed.Clear();
			 }
		 }

		 /// <summary>
		 /// Freed and wind-swaying meshes always leave. Rigid meshes over the limit are then
		 /// dropped least recently used first: 600 left with a limit of 512 drops the 88 with the
		 /// lowest ticks. Failed is cleared, so missing models are looked up again.
		 /// </summary>
		 public static void TrimCacheForRegionSwap(int maxRigidMeshes = 512)
		 {
			 // Classic mode, or a limit of zero or less, clears everything.
			 if (Engine_ClassicMaterial.Active || maxRigidMeshes <= 0)
			 {
				 ClearCache();
				 return;
			 }

			 lock (Cache)
			 {
				 _cacheGeneration++;
				 Failed.Clear();
				 var wind = new List<string>();
				 foreach ((string path, ArrayMesh mesh) in Cache)
				 {
					 if (!GodotObject.IsInstanceValid(mesh) || SwaysInWind(mesh))
					 {
						 wind.Add(path);
					 }
				 }

				 for (int i = 0; i < wind.Count; i++)
				 {
					 Cache.Remove(wind[i]);
					 CacheAccess.Remove(wind[i]);
				 }

				 if (Cache.Count <= maxRigidMeshes)
				 {
					 return;
				 }

				 var accessed = new List<(string Path, long Tick)>(Cache.Count);
				 foreach (string path in Cache.Keys)
				 {
					 // A path never stamped reads 0, so it sorts first and is dropped first.
					 CacheAccess.TryGetValue(path, out long tick);
					 accessed.Add((path, tick));
				 }

				 accessed.Sort((a, b) => a.Tick.CompareTo(b.Tick));
				 int removable = accessed.Count - maxRigidMeshes;
				 for (int i = 0; i < removable; i++)
				 {
					 string path = accessed[i].Path;
					 Cache.Remove(path);
					 CacheAccess.Remove(path);
				 }
			 }
		 }

		 /// <summary>
		 /// Idles every streamer still decoding. Nobody retires them otherwise: a level's are freed one at a time as
		 /// their parts become real props, and a region created without its own name keeps whatever it had finished,
		 /// which is the whole point of the level data it supersedes. Without this, switching companies mid-load let
		 /// two decoders share every thread and left Jade (439) a quarter loaded when the player reached it, with
		 /// nothing entitled to finish it. Idling rather than freeing keeps the instances the caps already hold.
		 /// </summary>
		 public static void StopAll()
		 {
			 lock (Live)
			 {
				 for (int i = Live.Count - 1; i >= 0; i--)
				 {
					 Engine_PropStreamer live = Live[i];
					 if (GodotObject.IsInstanceValid(live))
					 {
						 live._prefetchStop = true;
					 }
				 }
			 }
		 }

		 /// <summary>Publishes the current total from whatever is still loading, for the score window to track.</summary>
		 public static void PublishProgress()
		 {
			 TryGetProgress(out int done, out int total);
			 ProgressChanged?.Invoke(done, total);
		 }

		 public static bool TryGetProgress(out int done, out int total)
		 {
			 done = 0;
			 total = 0;
			 // Walks backwards so freed streamers can be removed during the loop. Returns false
			 // when nothing is left to load.
			 for (int i = Live.Count - 1; i >= 0; i--)
			 {
				 Engine_PropStreamer live = Live[i];
				 if (!GodotObject.IsInstanceValid(live))
				 {
					 Live.RemoveAt(i);
					 continue;
				 }

				 done += live.Done;
				 total += live.Total;
			 }

			 return total > 0;
		 }

		 /// <summary>
		 /// Counts progress only across the streamers living under one part's own root. Used to give a part a
		 /// progress fraction on its own, rather than one part reading the whole company's count across every
		 /// region's count and jumping from 0 to nearly 1.
		 /// </summary>
		 public static void SumProgress(Node root, ref int done, ref int total, ref int settling)
		 {
			 foreach (Engine_PropStreamer live in Live)
			 {
				 if (!GodotObject.IsInstanceValid(live) || !root.IsAncestorOf(live))
				 {
					 continue;
				 }

				 done += live.Done;
				 total += live.Total;
				 settling += live.Settling;
			 }
		 }

		 /// <summary>
		 /// Bandwidth, not just throughput, is what stops a second level loading in the background from also
		 /// costing the frames it has already drawn: every streamer under this level competes with whatever the
		 /// player is looking at once they look at it. Cutting the budget once, while it is still cheap, is why
		 /// the launch window's first frames no longer wait behind a card neither side needs that soon.
		 /// </summary>
		 public static void SetBudget(Node root, double milliseconds)
		 {
			 foreach (Engine_PropStreamer live in Live)
			 {
				 if (GodotObject.IsInstanceValid(live) && root.IsAncestorOf(live))
				 {
					 live.MillisecondsPerFrame = milliseconds;
				 }
			 }
		 }

		 public override void _Ready()
		 {
			 // _Ready can run again after the node re-enters the tree. The list holds each
			 // streamer only once.
			 if (!Live.Contains(this))
			 {
				 Live.Add(this);
			 }

			 _pending.Clear();
			 _remaining.Clear();
			 _remainingPaths.Clear();
			 _scan = 0;
			 _done = 0;
			 _loaded = 0;
			 _failed = 0;
			 _reported = false;
			 Engine_MdlMaterial.WarmShaders();
			 Engine_ShadowProxy.WarmShader();
			 CollectPendingInstances(this, _pending,
				 Engine.IsEditorHint() || Engine_LevelScene.ForceEditorMode);

			 // The biggest batches first, so something visibly changes early.
			 _pending.Sort((a, b) => InstanceCount(b).CompareTo(InstanceCount(a)));
			 _remaining.AddRange(_pending);
			 foreach (GeometryInstance3D instance in _pending)
			 {
				 // Paths are kept beside the instances so the per-frame loop does not read
				 // metadata for each entry.
				 _remainingPaths.Add(((GodotObject)(object)instance).GetMeta(ModelPathMeta).AsString());
			 }

			 StartPrefetch();
			 SetProcess(_pending.Count != 0);
			 PublishProgress();
		 }

		 /// <summary>
		 /// Warms the next level's decode while this one is still standing, so that level's first frame does not pay
		 /// for its meshes. A settle that found them already decoded finished as the same frame the scene was
		 /// released; a cold one could not, and repainted standing in the launch window once already.
		 /// </summary>
		 public void PrefetchAhead()
		 {
			 _prefetch = PrefetchModels(PendingModelPaths(this), () => _prefetchStop);
		 }

		 private void StartPrefetch()
		 {
			 _prefetchStop = false;
			 PrefetchJob running = _prefetch;
			 if (running != null && !running.IsComplete)
			 {
				 // A previous pass is still finishing replacement work. Keep that worker pool alive until it drains.
				 return;
			 }

			 var ordered = new List<string>(_pending.Count);
			 var hidden = new List<string>();
			 foreach (GeometryInstance3D instance in _pending)
			 {
				 string source = ((GodotObject)(object)instance).GetMeta(ModelPathMeta).AsString();
				 // Paths already cached or known to fail are skipped. Visible props queue before
				 // hidden ones.
				 if (!TryPeek(source, out _, out _))
				 {
					 if (instance.Visible)
					 {
						 ordered.Add(source);
					 }
					 else
					 {
						 hidden.Add(source);
					 }
				 }
			 }

			 if (hidden.Count != 0)
			 {
				 ordered.AddRange(hidden);
			 }

			 _prefetchStop = false;
			 _prefetch = ordered.Count != 0 ? PrefetchModels(ordered, () => _prefetchStop) : PrefetchJob.Empty;
		 }

		 private static float ReadCullMinPixels()
		 {
			 try
			 {
				 if (Engine_PeldelixConfig.Read(out string config).TryGetValue("prop_cull_min_pixels", out string value) &&
					 float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
						 out float parsed))
				 {
					 return Mathf.Max(0f, parsed);
				 }
			 }
			 catch (Exception)
			 {
				 // A preference should never become a render failure. Without it, keep the default of four pixels.
			 }

			 return 4f;
		 }

		 public static float ReadCullDistanceScale()
		 {
			 try
			 {
				 if (Engine_PeldelixConfig.Read(out string config).TryGetValue("prop_cull_distance_scale", out string value) &&
					 float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
						 out float parsed) && float.IsFinite(parsed))
				 {
					 return parsed;
				 }
			 }
			 catch (Exception)
			 {
				 // A preference should never become a render failure. Without it, use default 1.0x.
			 }

			 return 1.0f;
		 }

		 /// <summary>
		 /// An extent of 0 means the size is unknown. The small-structure exemption is then
		 /// skipped, and the buildings/structures folder rule, which needs 4 or more, cannot match.
		 /// </summary>
		 public static bool IsBuildingPath(string modelPath, float extent = 0f)
		 {
			 if (string.IsNullOrEmpty(modelPath))
			 {
				 return false;
			 }

			 // Exempt small structures like shrines and statues
			 if (extent > 0f && extent < 2.5f)
			 {
				 return false;
			 }

			 string lower = modelPath.Replace('\\', '/').ToLowerInvariant();
			 return ((lower.EndsWith("/exterior.mdl", StringComparison.Ordinal)) ||
				 (lower.EndsWith("/interior.mdl", StringComparison.Ordinal)) ||
				 (lower.Contains("townhouse", StringComparison.Ordinal)) ||
				 (lower.Contains("clocktower", StringComparison.Ordinal)) ||
				 (lower.Contains("gatehouse", StringComparison.Ordinal)) ||
				 (lower.Contains("bridge", StringComparison.Ordinal)) ||
				 (lower.Contains("castle", StringComparison.Ordinal)) ||
				 (extent >= 4.0f && (lower.Contains("/buildings/", StringComparison.Ordinal) || lower.Contains("/structures/", StringComparison.Ordinal)) &&
					 !lower.Contains("stall", StringComparison.Ordinal) && !lower.Contains("cart", StringComparison.Ordinal) &&
					 !lower.Contains("crate", StringComparison.Ordinal) && !lower.Contains("barrel", StringComparison.Ordinal)));
		 }

		 /// <summary>
		 /// Node names can mark a building even when the path does not. The path is read from
		 /// metadata when none is passed.
		 /// </summary>
		 public static bool IsBuilding(GeometryInstance3D instance, string modelPath = null, float extent = 0f)
		 {
			 if (extent > 0f && extent < 2.5f)
			 {
				 return false;
			 }

			 if (string.IsNullOrEmpty(modelPath) && ((GodotObject)(object)instance).HasMeta(ModelPathMeta))
			 {
				 modelPath = ((GodotObject)(object)instance).GetMeta(ModelPathMeta).AsString();
			 }

			 string name = instance.Name.ToString().ToLowerInvariant();
			 return IsBuildingPath(modelPath ?? string.Empty, extent) || name.Contains("townhouse", StringComparison.Ordinal) ||
				 name.Contains("clocktower", StringComparison.Ordinal) || name.Contains("gatehouse", StringComparison.Ordinal) ||
				 name.Contains("bridge", StringComparison.Ordinal) || name.Contains("exterior", StringComparison.Ordinal) ||
				 name.Contains("interior", StringComparison.Ordinal);
		 }

		 /// <summary>
		 /// Sizes of 2.5 or more get no tier and fall through to the pixel rule. A zero or negative
		 /// scale turns tier culling off. 0.4 m at scale 1.5 ends at 67.5 m.
		 /// </summary>
		 public static float CalculateTieredCullDistance(float extent, float cullScale)
		 {
			 if (cullScale <= 0f)
			 {
				 return 0f;
			 }

			 return extent switch
			 {
				 < 0.5f => 45f * cullScale,
				 < 1.0f => 60f * cullScale,
				 < 1.5f => 90f * cullScale,
				 < 2.5f => 120f * cullScale,
				 _ => 0f
			 };
		 }

		 public static void ApplyVisibilityRange(GeometryInstance3D instance, Mesh mesh, float reachScale = 1f)
		 {
			 float baseBegin = ApplyRange(instance, mesh, reachScale);
			 if (instance.HasMeta("tree_fade_band"))
			 {
				 Engine_TreeReach.ApplyLodBias(instance);
			 }
			 else
			 {
				 Engine_PropFade.SetRadius(instance, mesh, baseBegin);
			 }
		 }

		 private static float ApplyRange(GeometryInstance3D instance, Mesh mesh, float reachScale)
		 {
			 bool drawRangeApplied = Engine_PropDrawRange.Apply(instance, mesh);
			 // The draw-range result is scaled only when it set a positive end.
			 if (drawRangeApplied && reachScale != 1f && instance.VisibilityRangeEnd > 0f)
			 {
				 instance.VisibilityRangeEnd *= reachScale;
				 instance.VisibilityRangeEndMargin *= reachScale;
			 }

			 Aabb localBounds = mesh.GetAabb();
			 Vector3 localSize = localBounds.Size;
			 float extent = MathF.Max(localSize.X, MathF.Max(localSize.Y, localSize.Z));
			 Vector3 globalScale = instance.Transform.Basis.Scale;
			 extent *= MathF.Max(MathF.Abs(globalScale.X), MathF.Max(MathF.Abs(globalScale.Y),
				 MathF.Abs(globalScale.Z)));
			 // A mesh with no size, or a non-finite one, gets no range at all.
			 if (!float.IsFinite(extent) || extent <= 0f)
			 {
				 return 0f;
			 }

			 // Exempt buildings from distance culling regardless of Detail LOD ranges
			 bool isBuilding = IsBuilding(instance, extent: extent);
			 if (isBuilding)
			 {
				 return 0f;
			 }

			 float reach = 0f;
			 {
				 var multi = instance as MultiMeshInstance3D;
				 if (multi != null)
				 {
					 MultiMesh batch = multi.Multimesh;
					 if (batch == null)
					 {
						 return 0f;
					 }

					 // The streamer knows how large the model really is once it loads, so the batch's box is
					 // floored to the model's bounds here.
					 if (multi.HasMeta(BatchBoundsMeta))
					 {
						 Aabb modelBounds = (Aabb)multi.GetMeta(BatchBoundsMeta);
						 // Grown by half the largest side, and never by less than 0.5: a 3 m model
						 // widens the box by 1.5 on every side.
						 float grow = MathF.Max(extent * 0.5f, 0.5f);
						 batch.CustomAabb = modelBounds.Grow(grow);
					 }

					 // A batch's radius is measured from its own centre rather than from the camera, so a batch grown
					 // out by one streak reaches that far away whether or not the camera is anywhere near it.
					 if (multi.HasMeta(BatchSpreadMeta))
					 {
						reach = multi.GetMeta(BatchSpreadMeta).AsSingle();
					 }
					 else
					 {
						reach = batch.CustomAabb.Size.Length() * 0.5f;
					 }
				 }
			 }

			 float cullScale = ReadCullDistanceScale();
			 float cullDist = CalculateTieredCullDistance(extent, cullScale) * reachScale;
			 if (cullDist > 0f)
			 {
				 // A batch's end is pushed out by its spread: a 60 m tier with a 25 m spread ends
				 // at 85 m.
				 float end = cullDist + reach;
				 if (instance.HasMeta("stated_range"))
				 {
					 float[] saved = instance.GetMeta("stated_range").AsFloat32Array();
					 if (saved != null && saved.Length >= 3 && saved[2] > 0f)
					 {
						 // The third stated_range value, scaled the same way, can only pull the
						 // end in.
						 end = Mathf.Min(saved[2] * reachScale, end);
					 }
				 }

				 if (instance.VisibilityRangeBegin > 0f)
				 {
					 // Keeps the end at least 1 past any begin distance, so a range never ends
					 // before it starts.
					 end = Mathf.Max(end, instance.VisibilityRangeBegin + 1f);
				 }

				 instance.VisibilityRangeEnd = end;
				 instance.VisibilityRangeEndMargin = 0f;
				 instance.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
				 // Returned without the spread, so fading is sized by the per-prop distance. An 85
				 // m end with a 25 m spread returns 60.
				 return Mathf.Max(end - reach, 0f);
			 }

			 if (drawRangeApplied)
			 {
				 return 0f;
			 }

			 if (CullMinPixels <= 0f)
			 {
				 return 0f;
			 }

			 // The pixel rule covers props that no tier or draw range handles. With the default 4
			 // pixels, 3 m gives 3 × 703.73895 / 4 ≈ 528 m. 3.5 m gives about 616 m, which is at
			 // or past 600, so that prop is left unlimited.
			 float rendered = extent * PixelsPerMetreAtOneMetre / CullMinPixels * reachScale;
			 if (rendered >= CullFarthestMetres)
			 {
				 return 0f;
			 }

			 instance.VisibilityRangeEnd = rendered;
			 instance.VisibilityRangeEndMargin = 0f;
			 instance.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
			 return 0f;
		 }

		 public static void UpdateAllVisibilityRanges()
		 {
			 lock (Live)
			 {
				 for (int i = Live.Count - 1; i >= 0; i--)
				 {
					 Engine_PropStreamer live = Live[i];
					 if (!GodotObject.IsInstanceValid(live))
					 {
						 Live.RemoveAt(i);
						 continue;
					 }

					 UpdateContainerVisibilityRanges(live);
				 }
			 }

			 GameEntities.Current?.UpdateAllVisibilityRanges();
		 }

		 private static void UpdateContainerVisibilityRanges(Node container)
		 {
			 foreach (Node node in container.GetChildren())
			 {
				 if (node is MeshInstance3D meshInstance && meshInstance.Mesh != null)
				 {
					 ApplyVisibilityRange(meshInstance, meshInstance.Mesh);
				 }
				 else if (node is MultiMeshInstance3D multiInstance && multiInstance.Multimesh?.Mesh != null)
				 {
					ApplyVisibilityRange(multiInstance, multiInstance.Multimesh.Mesh);
					// Shadow proxies under a batch copy its range and fade, so a shadow never
					// outlasts the batch that casts it.
					foreach (Node shadowChild in multiInstance.GetChildren())
					{
							if (shadowChild is GeometryInstance3D shadowProxy)
							{
								shadowProxy.VisibilityRangeEnd = multiInstance.VisibilityRangeEnd;
								shadowProxy.VisibilityRangeEndMargin = multiInstance.VisibilityRangeEndMargin;
								shadowProxy.VisibilityRangeFadeMode = multiInstance.VisibilityRangeFadeMode;
								Engine_PropFade.Copy(multiInstance, shadowProxy);
							}
					}
				 }

				 if (node.GetChildCount() > 0)
				 {
					 UpdateContainerVisibilityRanges(node);
				 }
			 }
		 }

		 public static int ResolvePrefetchWorkerCount(int processorCount, bool isAndroid, int itemCount)
		 {
			 if (itemCount <= 0)
			 {
				 return 0;
			 }

			 // Desktop uses half the cores, clamped to 2..6: 8 cores give 4, 16 give 6, and 2 give
			 // 2. Android always gets 2. The count never exceeds the number of items, so 3 paths
			 // on 8 cores get 3 workers and 1 path gets 1.
			 int cap = isAndroid ? 2 : Math.Clamp(processorCount / 2, 2, 6);
			 return Math.Min(cap, itemCount);
		 }

		 public static PrefetchJob PrefetchModels(IReadOnlyList<string> paths, Func<bool> stop = null)
			 {
				 // Dedupe first: a region's hundreds of identical barrels would otherwise occupy one worker each while all
				 // but one of them resolves the same cached answer.
				 var distinct = new List<string>(paths.Count);
				 var seen = new HashSet<string>(StringComparer.Ordinal);
				 foreach (string path in paths)
				 {
					// Empty paths, repeats, and paths already cached or known to fail are dropped,
					// so the job's count equals the work actually queued.
					if (path.Length != 0 && seen.Add(path) && !TryPeek(path, out _, out _))
					{
						distinct.Add(path);
					}
						}

				if (distinct.Count == 0)
				{
					return PrefetchJob.Empty;
				}

				Engine_MdlMaterial.WarmShaders();
				Engine_ShadowProxy.WarmShader();

					 var job = new PrefetchJob(distinct.Count);
					 int count = ResolvePrefetchWorkerCount(
						 Environment.ProcessorCount, PreferLowPrefetchConcurrency, distinct.Count);
					 int cursor = -1;
					 var workers = new Engine_RegionWorkers();
					 for (int worker = 0; worker < count; worker++)
					 {
						 workers.TryQueue(() =>
						 {
							 while (true)
							 {
								 // All workers share one cursor. Interlocked.Increment hands each
								 // index to exactly one worker, so no path is decoded twice within
								 // a pass.
								 int i = Interlocked.Increment(ref cursor);
								 if (i >= distinct.Count)
								 {
									 return;
								 }

								 if (stop?.Invoke() == true)
								 {
									 // Several workers can see the stop flag at once, and each
									 // subtracts the rest counted from its own index, so the job
									 // count can fall below zero.
									 job.MarkRest(distinct.Count - i);
									 return;
								 }

								 try
								 {
									 Resolve(distinct[i]);
								 }
								 catch (Exception)
								 {
									 // A model that throws is remembered as failed; the rest of the pass goes on.
								 }
								 finally
								 {
									 job.MarkOne();
								 }
							 }
						 });
					 }

				return job;
			 }

		 private static void CollectPendingInstances(Node container, List<GeometryInstance3D> list, bool recursive)
		 {
			 foreach (Node node in container.GetChildren())
			 {
				 if (node is MultiMeshInstance3D multi && multi.Multimesh != null &&
					 multi.Multimesh.Mesh == null && ((GodotObject)(object)multi).HasMeta(ModelPathMeta))
				 {
					 list.Add(multi);
				 }
				 else if (node is MeshInstance3D mesh && mesh.Mesh == null && ((GodotObject)(object)mesh).HasMeta(ModelPathMeta))
				 {
					 list.Add(mesh);
				 }

				 if (recursive && node.GetChildCount() > 0)
				 {
					 CollectPendingInstances(node, list, true);
				 }
			 }
		 }

		 /// <summary>
		 /// The model paths an unloaded level's streamer is still waiting on, visible ones first. This is what a
		 /// second company's level is decoded from while the first is still on screen: asking the scene to load it
		 /// blocks for as long as a cold decode takes, whereas settling a streamer against meshes already in the
		 /// cache is a few frames of work.
		 /// </summary>
		 public static List<string> PendingModelPaths(Node container)
		 {
			 var ordered = new List<string>();
			 var hidden = new List<string>();
			 bool recursive = Engine.IsEditorHint() || Engine_LevelScene.ForceEditorMode;
			 CollectPaths(container, ordered, hidden);
			 if (hidden.Count != 0)
			 {
				 ordered.AddRange(hidden);
			 }

			 return ordered;

			 void CollectPaths(Node parent, List<string> visible, List<string> hiddenPaths)
			 {
				 foreach (Node node in parent.GetChildren())
				 {
					 if (node is MultiMeshInstance3D multi && multi.Multimesh != null && multi.Multimesh.Mesh == null &&
						 ((GodotObject)(object)multi).HasMeta(ModelPathMeta))
					 {
						 (multi.Visible ? visible : hiddenPaths).Add(((GodotObject)(object)multi).GetMeta(ModelPathMeta).AsString());
					 }
					 else if (node is MeshInstance3D mesh && mesh.Mesh == null && ((GodotObject)(object)mesh).HasMeta(ModelPathMeta))
					 {
						 (mesh.Visible ? visible : hiddenPaths).Add(((GodotObject)(object)mesh).GetMeta(ModelPathMeta).AsString());
					 }

					 if (recursive && node.GetChildCount() > 0)
					 {
						 CollectPaths(node, visible, hiddenPaths);
					 }
				 }
			 }
		 }

		 public override void _ExitTree()
		 {
			 _prefetchStop = true;
			 // Prefetch workers stop at their next index, and the retire callback empties
			 // completions that no frame will drain now.
			 _retirementWorkers.Retire(() =>
			 {
				 // The retired scene can no longer receive its deferred swaps. Discard their CPU-side results.
				 while (_bakeCompletions.TryDequeue(out _))
				 {
					 // Nothing survives the value being discarded.
				 }
			 });
			 // Removed before publishing, so the published total no longer includes this streamer.
			 Live.Remove(this);
			 PublishProgress();
		 }

		 public override void _Process(double delta)
		 {
			 using Engine_FramePhases.Scope phase = Engine_FramePhases.Measure("propstreamer");
			 if (!Enabled)
			 {
				 return;
			 }

			 Engine_PropFade.Tick();
			 Engine_PropFarShading.Tick(GetViewport()?.GetCamera3D());
			 Engine_BuildingOccluders.Pump();
			 long bakeStart = Stopwatch.GetTimestamp();
			 DrainVertexBakes();
			 Engine_FramePhases.Record("props.drain", (Stopwatch.GetTimestamp() - bakeStart) * 1000.0 / Stopwatch.Frequency);
			 _watch.Restart();
			 double budget = Engine.IsEditorHint() || Engine_LevelScene.ForceEditorMode ? 16.0 : MillisecondsPerFrame;
			 // More steps per frame while the load cover hides the scene, fewer on a tight budget.
			 int cap = Engine_ServerSyncs.LoadCoverActive ? 1024 : budget > 6.0 ? 140 : 48;
			int steps = 0;
			// Read once per frame. A requeue below replaces _prefetch, and the return right after
			// it keeps this value from being used again.
			bool prefetchComplete = _prefetch == null || _prefetch.IsComplete;
			int untried = 0;
			// untried counts consecutive entries passed over without finishing. Once it reaches
			// the list length, every remaining entry has been looked at once with nothing ready,
			// and the loop waits for the next frame.
			while (_remaining.Count != 0 && untried < _remaining.Count)
			{
				// Walked in a ring rather than by always taking the first, so a model that cannot be
				// read does not sit at the front forever and starve everything behind it.
				if (_scan >= _remaining.Count)
				{
					_scan = 0;
				}

				GeometryInstance3D instance = _remaining[_scan];
				bool finished = !GodotObject.IsInstanceValid(instance);
				if (!finished)
				{
					string path = _remainingPaths[_scan];
					// Either already prefetched or not yet attempted. Only the latter needs the main thread.
					bool peeked = TryPeek(path, out ArrayMesh ready, out bool knownFailure);
					// A mesh that has not settled yet waits for a later frame.
					if (!peeked || knownFailure || Engine_ClassicMaterial.MeshSettled(ready))
					{
						if (peeked)
						{
							long started = Stopwatch.GetTimestamp();
							TimeSpan pauses = GC.GetTotalPauseDuration();
							Step(instance, ready, knownFailure);
							steps++;
							long stepTicks = Stopwatch.GetTimestamp() - started;
							Engine_LoadTimeline.Add(Engine_LoadTimeline.Category.PropStep, stepTicks);
							double stepMilliseconds = stepTicks * 1000.0 / Stopwatch.Frequency;
							Engine_FramePhases.Record("props.step", stepMilliseconds);
							if (stepMilliseconds > 8.0 && _slowStepsLogged++ < 48)
							{
								GD.Print("[props] one step took " +
									$"{stepMilliseconds:0.0} ms on the main thread " +
									$"(gc pause {(GC.GetTotalPauseDuration() - pauses).TotalMilliseconds:0.0}) " +
									$"(resolve {_stepResolveMs:0.0}, multimesh {_stepMultiMs:0.0}, bounds {_stepBoundsMs:0.0}, " +
									$"assign {_stepAssignMs:0.0}, bake {_stepBakeMs:0.0}, range {_stepRangeMs:0.0}, " +
									$"sway {_stepSwayMs:0.0} [merge wait {_stepMergeWaitMs:0.0}, build {_stepMergeBuildMs:0.0}], " +
									$"light {_stepLightMs:0.0} [{Engine_LevelBakedLighting.LastLightSplit}]): " + path);
							}

							finished = true;
						}
						else if (prefetchComplete && _requeueRounds < RequeueRounds)
						{
							// A resolution may have missed its producer lifetime. Requeue before synchronous decode starts.
							_requeueRounds++;
							var ordered = new List<string>(_remaining.Count);
							var hidden = new List<string>();
							for (int i = 0; i < _remaining.Count; i++)
							{
								if (!GodotObject.IsInstanceValid(_remaining[i]))
								{
									continue;
								}

								(_remaining[i].Visible ? ordered : hidden).Add(_remainingPaths[i]);
							}
							if (hidden.Count != 0)
							{
								ordered.AddRange(hidden);
							}
							_prefetch = PrefetchModels(ordered, () => _prefetchStop);
							PublishProgress();
							return;
						}
						else if (prefetchComplete)
						{
							// Left out, never skipped: the player would be looking straight at these.
							long started = Stopwatch.GetTimestamp();
							// A null mesh with no known failure makes Step call Resolve on the
							// main thread, which holds this frame for the whole decode.
							Step(instance, null, false);
							steps++;
							long stepTicks = Stopwatch.GetTimestamp() - started;
							Engine_LoadTimeline.Add(Engine_LoadTimeline.Category.PropSyncLoad, stepTicks);
							double waited = stepTicks * 1000.0 / Stopwatch.Frequency;
							Engine_FramePhases.Record("props.sync_load", waited, true);
							if (waited > 4.0 && _syncLoadsLogged++ < 24)
							{
								GD.Print($"[props] loaded on the main thread in {waited:0.0} ms after " +
									$"{RequeueRounds} prefetch rounds: " + path);
							}

							finished = true;
						}
					}
				}

				if (finished)
				{
					// _remaining and _remainingPaths are parallel lists and must always be removed
					// from and inserted into together. After a removal, _scan already points at
					// the next entry, so it is not advanced.
					_remaining.RemoveAt(_scan);
					_remainingPaths.RemoveAt(_scan);
					_done++;
					untried = 0;
				}
				else
				{
					_scan++;
					untried++;
				}

				// Checked after every entry, so one slow step can overrun the budget. Either limit
				// ends the frame with a progress publish.
				if (steps >= cap || _watch.Elapsed.TotalMilliseconds >= budget)
				{
					PublishProgress();
					return;
				}
			}

			if (_remaining.Count == 0)
			{
				PublishProgress();
				// Left running after the last model only to catch ones attached late: once they have settled too,
					// go to sleep like any other scene instead of polling forever.
				if (BakesInFlight != 0 || _ambientRetries.Count != 0 || Engine_PropFade.Fading)
				{
					return;
				}

				SetProcess(false);
				// Printed once per _Ready, when the last model and its bakes and fades have
				// settled.
				if (!_reported)
				{
					_reported = true;
					GD.Print($"[props] bakes applied={_bakeApplied} (texture={_bakeTextured}) " +
						 $"misfit={_bakeMisfit} keyless={_bakeKeyless}" +
						 (Engine_LevelBakedLighting.VertexBakeSamples > 0
							 ? $" vertexBake mean={Engine_LevelBakedLighting.VertexBakeSum / Engine_LevelBakedLighting.VertexBakeSamples:0.000} " +
							 $"max={Engine_LevelBakedLighting.VertexBakeMax:0.000} over {Engine_LevelBakedLighting.VertexBakeSamples} vertices"
							 : string.Empty));
					if (_keylessByModel.Count != 0)
					{
						var ordered = new List<KeyValuePair<string, int>>(_keylessByModel);
						ordered.Sort((a, b) => b.Value.CompareTo(a.Value));
						var line = new System.Text.StringBuilder("[props] keyless by model:");
						for (int i = 0; i < ordered.Count && i < 16; i++)
						{
						 line.Append($" {ordered[i].Key}x{ordered[i].Value}");
						 }
						  if (ordered.Count > 16)
						 {
						 line.Append($" (+{ordered.Count - 16} more models)");
						 }

						 GD.Print(line.ToString());
					}

					GD.Print($"[props] streamed {_loaded} model(s)" +
						 (_failed == 0
							 ? string.Empty
							 : $", {_failed} failed ({_absent} absent from every bank, {_undecodable} present but would not decode, {_headerOnly} header-only" +
							 " — no body in any bank, so the guest's composite bank drops the name and the retail game draws nothing for them either)"));
				}

				return;
			}

			PublishProgress();
		 }

		 /// <summary>
		 /// Pulls a prop forward to the front of the queue on demand, for a caller who needs its collision to
		 /// exist before the scene ever draws: without this, a prop placed near a different prop can sit hundreds
		 /// of metres down the queue and wait so long a vehicle spawned nearby falls through a floor that in fact
		 /// already exists, just not loaded yet.
		 /// </summary>
		 public void EnsureStreamed(MeshInstance3D node)
		 {
			 if (node.Mesh != null || !((GodotObject)(object)node).HasMeta(ModelPathMeta))
			 {
				 return;
			 }

			 // A prop already waiting keeps its place. Only one that is not queued yet is put at
			 // the front.
			 if (_remaining.Contains(node))
			 {
				 return;
			 }

			 _remaining.Insert(0, node);
			 _remainingPaths.Insert(0, ((GodotObject)(object)node).GetMeta(ModelPathMeta).AsString());
			// The scan restarts at index 0 so the inserted prop is stepped next, and processing
			// resumes in case the streamer had gone to sleep.
			_scan = 0;
			SetProcess(true);
		 }

		 private static double Ms(long from)
		 {
			 return (Stopwatch.GetTimestamp() - from) * 1000.0 / Stopwatch.Frequency;
		 }

		 internal static bool TryPeek(string path, out ArrayMesh mesh, out bool knownFailure)
		 {
			 mesh = null;
			 knownFailure = false;
			 lock (Cache)
			 {
				 if (Cache.TryGetValue(path, out ArrayMesh cached) && GodotObject.IsInstanceValid(cached))
				 {
					 // Peeking counts as a use, so meshes that are only peeked at still survive a
					 // trim.
					 CacheAccess[path] = Interlocked.Increment(ref _cacheAccessClock);
					 mesh = cached;
					 return true;
				 }

				 if (Failed.ContainsKey(path))
				 {
					 // Distinct from "never attempted": a missing asset will not appear on a later attempt, so
					 // there is no point dispatching a prefetch (and waiting on it) to re-learn it.
					 knownFailure = true;
					 return true;
				 }
			 }

			 return false;
		 }

		 private static int InstanceCount(GeometryInstance3D instance)
		 {
			 var multi = instance as MultiMeshInstance3D;
			 // Single props, and batches without a MultiMesh, sort as one instance.
			 return multi != null && multi.Multimesh != null ? multi.Multimesh.InstanceCount : 1;
		 }

		 private static LightingFrame RegionLighting() => Engine_SkyEnvironmentNode.Current?.Lighting;

		 private void ApplyVertexBake(MeshInstance3D node, ArrayMesh mesh)
		 {
			if (!node.HasMeta("bake_key"))
			 {
			 // Keyless props are tallied by file name, not full path, so the same file name in
			 // different folders is summed together.
			 _bakeKeyless++;
			 {
				 string path = node.GetMeta(ModelPathMeta, string.Empty).AsString();
				 int slash = path.LastIndexOf('/');
				 string file = slash >= 0 ? path.Substring(slash + 1) : path;
				 _keylessByModel.TryGetValue(file, out int seen);
				 _keylessByModel[file] = seen + 1;
			 }
			 return;
			 }

			 Variant keyValue = node.GetMeta("bake_key");
			 ulong key = 0;
			 // Stored as a Variant string rather than an int: the key's high byte is 0xF9 or 0xFA,
			 // and Int64 keys this program reads as negative.
			 if (keyValue.VariantType == Variant.Type.String)
			 {
				 string text = keyValue.AsString();
				 if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				 {
					 text = text.Substring(2);
				 }

				 // Text that is not hex leaves the key at zero, which the check below treats as
				 // having no bake.
				 ulong.TryParse(text, NumberStyles.HexNumber, null, out key);
				 }
			 else if (keyValue.VariantType == Variant.Type.Int)
			 {
			 // Casting the Int64 back to ulong keeps the bit pattern, so a key stored as a
			 // negative integer yields the same value as its hex string.
			 key = (ulong)keyValue.AsInt64();
			 }

			 if (key == 0)
			 {
				 return;
			 }

			 string gdbPath = GetMeta("level_gdb", string.Empty).AsString();
			 // Only the instance id goes to the worker. The node is looked up again on the main
			 // thread when the result is drained, and skipped if it has been freed by then.
			 ulong nodeId = node.GetInstanceId();
			 // Counted before queuing, and counted back down in DrainVertexBakes when the
			 // completion is taken.
			 _bakesInFlight++;
			 _retirementWorkers.TryQueue(() =>
			 {
				 Color[][] built = null;
				 LightmapContainer container = null;
				 try
				 {
					 container = Engine_LevelBakedLighting.ContainerFor(gdbPath);
					 built = Engine_LevelBakedLighting.TryBuildVertexColours(container, key, mesh);
				 }
				 catch (Exception ex)
				 {
					 GD.PushWarning("[props] vertex bake failed: " + ex.GetType().Name + ": " + ex.Message);
				 }
				 // A failed build still publishes, with null colours and possibly a null
				 // container, so the in-flight count still returns to zero and FinishVertexBake
				 // falls back to the lightmap rect or to a misfit.
				 _retirementWorkers.TryPublish(() =>
				 {
					 _bakeCompletions.Enqueue((nodeId, container, key, mesh, built));
				 });
			 });
		 }

		 public int Settling => _bakesInFlight + _ambientRetries.Count;
		 public int BakesInFlight => _bakesInFlight;

		 /// <summary>
		 /// At or below the 6 ms default the drain gets a fixed 2 ms. A larger streaming budget
		 /// becomes the drain budget: 6 gives 2 and 10 gives 10.
		 /// </summary>
		 internal static double DrainMilliseconds(double streamMilliseconds) =>
			 streamMilliseconds > DefaultMsPerFrame ? streamMilliseconds : DrainMillisecondsPerFrame;

		 /// <summary>
		 /// Applies worker-built bakes without adding another competing drain. An overwhelmed stream budget balances the
		 /// resulting total frame rather than creating a second fixed lane after heavy world processing.
		 /// </summary>
		 private void DrainVertexBakes()
		 {
				long started = Stopwatch.GetTimestamp();
				double allowance = DrainMilliseconds(MillisecondsPerFrame) * Stopwatch.Frequency / 1000.0;
				// Bounded by the count at entry, so an entry put back here is not retried a second
				// time in the same frame.
				for (int attempts = _ambientRetries.Count; attempts > 0; attempts--)
			 {
				 var (nodeId, ambient, lightmap, starts) = _ambientRetries.Dequeue();
				 if (GodotObject.InstanceFromId(nodeId) is MeshInstance3D retry &&
					 GodotObject.IsInstanceValid(retry) &&
					 !ApplyClassicAmbient(retry, ambient, lightmap, starts))
				 {
					 _ambientRetries.Enqueue((nodeId, ambient, lightmap, starts));
				 }
			 }

			 int requeued = 0;
			 int count = _bakeCompletions.Count;
			 // The loop stops once as many completions have been put back as were queued at entry,
			 // so a queue of unsettled meshes cannot spin for the rest of the frame.
			 while (requeued < count && _bakeCompletions.TryDequeue(out var completed))
		 {
				if (!Engine_ClassicMaterial.MeshSettled(completed.Mesh))
				{
					_bakeCompletions.Enqueue(completed);
					requeued++;
					continue;
				}

				// The in-flight count drops whenever a settled completion is taken, even one whose
				// node has been freed, so Settling and the sleep check in _Process wait for every
				// completion.
				_bakesInFlight--;
			 if (GodotObject.InstanceFromId(completed.Node) is MeshInstance3D node &&
				 GodotObject.IsInstanceValid(node))
			 {
				 long applyStart = Stopwatch.GetTimestamp();
				 TimeSpan pauses = GC.GetTotalPauseDuration();
				 _finishSwapMs = _finishAmbientMs = 0;
				 FinishVertexBake(node, completed.Container, completed.Key, completed.Mesh, completed.Baked);
				 double meshMilliseconds = Ms(applyStart);
				 long lightStart = Stopwatch.GetTimestamp();
				 Engine_LevelBakedLighting.ApplyInstanceLighting(node, RegionLighting(), true);
				 double lightMilliseconds = Ms(lightStart);
				 Engine_GiRefresh.StaticGeometryArrived(node);
				 Engine_LoadTimeline.Add(Engine_LoadTimeline.Category.PropBake, Stopwatch.GetTimestamp() - applyStart);
				 if (meshMilliseconds + lightMilliseconds > 8.0 && _slowDrainsLogged++ < 48)
				 {
				 GD.Print($"[props] one bake applied in {meshMilliseconds + lightMilliseconds:0.0} ms " +
					 $"(gc pause {(GC.GetTotalPauseDuration() - pauses).TotalMilliseconds:0.0}) " +
					 $"(mesh {meshMilliseconds:0.0} = swap {_finishSwapMs:0.0} + classic ambient " +
					 $"{_finishAmbientMs:0.0} [{_ambientSplit}], light {lightMilliseconds:0.0} [{Engine_LevelBakedLighting.LastLightSplit}]): " +
					 node.GetMeta(ModelPathMeta, string.Empty).AsString());
				 }

					// The allowance is tested only after a bake is applied, so at least one bake
					// lands per frame however long it takes.
					if (Stopwatch.GetTimestamp() - started >= allowance)
					{
						break;
					}
			 }
				}
		 }

		 private void FinishVertexBake(
			 MeshInstance3D node,
			 LightmapContainer container,
			 ulong key,
			 ArrayMesh mesh,
			 Color[][] baked)
		 {
			 if (baked != null)
			 {
				 long swapStarted = Stopwatch.GetTimestamp();
				 int surfaces = baked.Length;
				 int placed = Engine_ClassicVertexBakes.Add(baked);
				 var starts = new int[surfaces];
				 // Each surface's offset into the baked run is the total length of the surfaces
				 // before it. Lengths 100, 40 and 60 give starts 0, 100 and 140.
				 for (int i = 1; i < surfaces; i++)
				 {
					 starts[i] = starts[i - 1] + baked[i - 1].Length;
				 }
				 node.SetMeta(BakeBaseMeta, placed);
				 node.SetMeta("bake_mode", 3);
				 _bakeApplied++;
				 _finishSwapMs = Ms(swapStarted);
				 long findStart = Stopwatch.GetTimestamp();
				 long findBase = Engine_ClassicMaterial.AmbientFindTicks;
				 long composeBase = Engine_ClassicMaterial.AmbientComposeTicks;
				 long duplicateBase = Engine_ClassicMaterial.AmbientDuplicateTicks;
				 long redirectBase = Engine_ClassicMaterial.AmbientBindTicks;
				 // False means a material was not ready. The same arguments are queued and retried
				 // on every drain until one call succeeds.
				 if (!ApplyClassicAmbient(node, 1, null, starts))
				 {
					 _ambientRetries.Enqueue((node.GetInstanceId(), 1, null, starts));
				 }
				 _finishAmbientMs = Ms(findStart);
				 double tickMs = 1000.0 / Stopwatch.Frequency;
				 _ambientSplit =
					 $"find {(Engine_ClassicMaterial.AmbientFindTicks - findBase) * tickMs:0.0}, " +
					 $"compose {(Engine_ClassicMaterial.AmbientComposeTicks - composeBase) * tickMs:0.0}, " +
					 $"duplicate {(Engine_ClassicMaterial.AmbientDuplicateTicks - duplicateBase) * tickMs:0.0}, " +
				 $"bind {(Engine_ClassicMaterial.AmbientBindTicks - redirectBase) * tickMs:0.0}";
				 return;
			 }

			 // Without vertex colours, this falls back to the object's rect in the lightmap
			 // texture, when the container has one for this key.
			 if (Engine_LevelBakedLighting.TryGetObjectLightmapRect(container, key, out Rect2 rect))
			 {
					 node.SetInstanceShaderParameter("lightmap_rect",
						 new Vector4(rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y));
					 node.SetMeta("bake_mode", 4);
					 _bakeApplied++;
					 _bakeTextured++;
					 Texture2D lightmap = Engine_LevelBakedLighting.ObjectLightmapTexture(container, key);
					 if (!ApplyClassicAmbient(
						 node,
						 3,
						 lightmap,
						 null))
					 {
						 _ambientRetries.Enqueue((node.GetInstanceId(), 3, lightmap, null));
					 }
				 return;
			 }

			 // The counter rises on every misfit for the end-of-load summary, but only the first
			 // eight are printed. A count of -1 means it could not be read.
			 if (_bakeMisfit++ < 8)
				{
					int bakedCount = container != null && container.VertexBakes.TryGetValue(key, out uint[] pool) ? pool.Length : -1;
					int modelCount = mesh is Resource modelResource &&
						modelResource.GetMeta("mdl_source_vertex_total").VariantType == Variant.Type.Int
						? modelResource.GetMeta("mdl_source_vertex_total").AsInt32()
						: -1;
					GD.Print($"[props] BAKE MISFIT: key=0x{key:X16} bake={bakedCount} " +
						$"model_verts={modelCount} " +
						$"'{node.Name}' model=" +
						$"'{node.GetMeta(ModelPathMeta, string.Empty).AsString()}'");
				}
		 }

		 private static bool ApplyClassicAmbient(MeshInstance3D node, int ambient, Texture2D lightmap, int[] bakeStarts)
		 {
			 // Returning true means no retry is queued. Outside classic mode, or without a mesh,
			 // there is nothing to update.
			 if (!Engine_ClassicMaterial.Active || node.Mesh == null)
			 {
				 return true;
			 }

			 int surfaces = node.Mesh.GetSurfaceCount();
			 // Cleared first so that, afterwards, the flag reflects only this node's surfaces.
			 Engine_ClassicMaterial.AmbientPending = false;
			 ShaderMaterial[] updated = new ShaderMaterial[surfaces];
			 for (int i = 0; i < surfaces; i++)
			 {
				 if (node.Mesh.SurfaceGetMaterial(i) is ShaderMaterial material &&
					 material.HasMeta(Engine_ClassicMaterial.ClassicMeta))
				 {
					 string family = material.GetMeta(Engine_ClassicMaterial.FamilyMetaName, string.Empty).AsString();
					 // Foliage keeps its own material family and is never rewritten here.
					 if (family != "TREEMATERIAL")
					 {
						 // Surfaces past the end of bakeStarts, and every surface when it is null,
						 // take the ambient form instead.
						 updated[i] = bakeStarts != null && i < bakeStarts.Length
							 ? Engine_ClassicMaterial.WithVertexBake(material, bakeStarts[i])
							 : Engine_ClassicMaterial.WithAmbient(
							 material, ambient, lightmap, false);
					 }
				 }
			 }

			 // If any surface's material was not ready, no surface is assigned, so a node is never
			 // left partly updated. The caller queues the whole node for a retry.
			 if (Engine_ClassicMaterial.AmbientPending)
			 {
				 Engine_ClassicMaterial.AmbientPending = false;
				 return false;
			 }

			 for (int i = 0; i < surfaces; i++)
			 {
				 if (updated[i] is ShaderMaterial material)
				 {
					node.SetSurfaceOverrideMaterial(i, material);
				 }
			 }

			 if (bakeStarts != null && node.HasMeta(BakeBaseMeta))
			 {
					 node.SetInstanceShaderParameter(
						 Engine_ClassicVertexBakes.BaseUniform,
						 node.GetMeta(BakeBaseMeta).AsInt32());
			 }
			 return true;
		 }

		 private void Step(GeometryInstance3D instance, ArrayMesh ready, bool knownFailure)
		 {
			 string path = string.Empty;
			 try
			 {
				 if (!GodotObject.IsInstanceValid(instance))
				 {
					 return;
				 }

				 path = ((GodotObject)(object)instance).GetMeta(ModelPathMeta).AsString();
				 string reason;
				 bool present;
				 _stepResolveMs = _stepMultiMs = _stepBoundsMs = 0;
				 ArrayMesh mesh = ready;
				 // A known failure skips decoding and reads the recorded cause instead.
				 if (mesh == null && !knownFailure)
				 {
					 long resolveStart = Stopwatch.GetTimestamp();
					 mesh = Resolve(path, out present, out reason);
					 _stepResolveMs = Ms(resolveStart);
				 }
				 else
				 {
					 (present, reason) = FailureOf(path);
				 }

				 if (mesh == null)
				 {
					 // Each failure counts under exactly one cause: header-only first, then
					 // present but undecodable, then absent.
					 _failed++;
					 bool headerOnly = IsHeaderOnly(path);
					 if (headerOnly)
					 {
						 _headerOnly++;
					 }
					 else if (present)
					 {
						 _undecodable++;
					 }
					 else
					 {
						 _absent++;
					 }

					 if (_failed <= 32)
					 {
						 GD.Print(headerOnly
							 ? "[props] header only, the retail game draws nothing for it either (" + reason + "): " + path
							 : "[props] stream failed (" + (present ? reason : "absent from every bank") + "): " + path);
					 }

					return;
				 }

					 var multi = instance as MultiMeshInstance3D;
					 if (multi != null && multi.Multimesh != null)
					 {
					 long multiStart = Stopwatch.GetTimestamp();
					 multi.Multimesh.Mesh = mesh;
					 _stepMultiMs = Ms(multiStart);
					 long boundsStart = Stopwatch.GetTimestamp();
					 // The stated transforms give the batch's bounds without reading the buffer back from the
					 // render thread, which scales with the instance count.
					 int count = multi.Multimesh.InstanceCount;
					 Transform3D[] stated = Engine_PropShadow.StatedTransforms(multi.Multimesh);
					 if (stated != null)
					 {
						 Aabb box = mesh.GetAabb();
						 Aabb bounds = default;
						 for (int i = 0; i < count; i++)
						 {
							 Aabb placed = stated[i] * box;
							 bounds = i == 0 ? placed : bounds.Merge(placed);
						 }
						 Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.PropBounds);
						 // Wind meshes get 64 units of slack instead of 1, because their drawn
						 // positions move away from the rest pose the bounds were taken from.
						 multi.Multimesh.CustomAabb = bounds.Grow(SwaysInWind(mesh) ? 64f : 1f);
						 // Zero skips the render-thread readback below. The count stays positive
						 // only when no stated transforms exist.
						 count = 0;
					 }

					 if (count > 0)
					 {
						 if (_readbacksLogged++ < 8)
						 {
							 GD.Print("[props] batch bounds read back from the render thread " +
								 $"({count} instance(s), " +
								 $"{(Engine_PropShadow.HasRecord(multi.Multimesh) ? "record length differs" : "no record")}): " +
								 path);
						 }
					 }

					 float[] wires = count > 0 ? Engine_ServerSyncs.Buffer(multi.Multimesh) : Array.Empty<float>();
					 int stride = count > 0 ? wires.Length / count : 0;
					 // Each instance's buffer entry begins with a 3x4 transform stored row by row,
					 // with the origin in the fourth column. Colour or custom data lengthens the
					 // stride past 12, and a stride under 12 leaves the bounds untouched.
					 if (stride >= 12)
					 {
						 Aabb box = mesh.GetAabb();
						 Aabb bounds = default;
						 for (int i = 0; i < count; i++)
						 {
							 int o = i * stride;
							 Transform3D transform = new Transform3D(
								 new Vector3(wires[o], wires[o + 4], wires[o + 8]),
								 new Vector3(wires[o + 1], wires[o + 5], wires[o + 9]),
								 new Vector3(wires[o + 2], wires[o + 6], wires[o + 10]),
								 new Vector3(wires[o + 3], wires[o + 7], wires[o + 11]));
							 Aabb placed = transform * box;
							 bounds = i == 0 ? placed : bounds.Merge(placed);
						 }
						 Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.PropBounds);
						 multi.Multimesh.CustomAabb = bounds.Grow(SwaysInWind(mesh) ? 64f : 1f);
					 }
					 _stepBoundsMs = Ms(boundsStart);
					 }
					 else
					 {
						 var single = instance as MeshInstance3D;
				if (single != null)
				{
					long assignStart = Stopwatch.GetTimestamp();
					single.Mesh = mesh;
					_stepAssignMs = Ms(assignStart);
					long bakeStart = Stopwatch.GetTimestamp();
					if (!Engine.IsEditorHint() && !Engine_LevelScene.ForceEditorMode &&
						 !Engine_LightingFrame.ModernModel)
				{
					ApplyVertexBake(single, mesh);
				}
				_stepBakeMs = Ms(bakeStart);
			}
				 }

				 long rangeStart = Stopwatch.GetTimestamp();
				 // Ranges come after the mesh and the batch bounds are set, because a batch
				 // without spread metadata takes its radius from the CustomAabb the bounds step
				 // has just written.
				 ApplyVisibilityRange(instance, mesh);

				 // Register building occluder geometry
				 AddBuildingOccluder(instance, mesh, path);
				 Engine_ClassicBillboards.Register(instance, mesh);
				 AndroidTreeCards.Register(instance, mesh);
				 Engine_PropFarShading.Register(instance, mesh);

				var built = instance as MeshInstance3D;
				if (built != null && built.HasMeta(RecordMeta))
				{
					uint record = (uint)built.GetMeta(RecordMeta).AsInt64();
					if (!Engine_ClassicDisplacement.AdoptRecord(record, built, mesh))
					{
						Engine_DisplacementMeshes.Adopt(record, built, mesh);
					}
				}

				 _stepRangeMs = Ms(rangeStart);
				 long swayStart = Stopwatch.GetTimestamp();
				 // The first call discards merge times left by earlier work, so the pair read
				 // after the shadow step covers this prop only.
				 Engine_ShadowProxy.TakeMergeTimes();

				 // What CLASSIC.EXE casts with is its proxy, generated once per object type and reused for every
				 // copy. Foliage never takes this, since its card says where the leaves are while its body
				 // must not shadow the canopy.
				 var casting = instance as MeshInstance3D;
				 if (Engine_ClassicMaterial.Active)
				 {
					Engine_ClassicCasters.Register(instance, false);
				 }
				 else if (instance.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
				 {
					 if (SwaysInWind(mesh) || Engine_ClassicCasters.NeverCasts(instance))
					 {
						 Engine_ShadowReach.Exclude(instance);
					 }
					 else
					 {
						 var positioned = instance as MultiMeshInstance3D;
						 if (positioned != null)
						 {
							 Engine_PropShadow.Attach(positioned, mesh);
						 }
						 else if (casting != null && casting.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off &&
							 !Engine.IsEditorHint() && !Engine_LevelScene.ForceEditorMode)
						 {
							Engine_ShadowProxy.Sync(casting);
						 }
					 }
				 }

				 if (Engine_LightZones.Active && instance.HasMeta(RecordMeta))
				 {
					 Engine_LightZones.AddProp(instance, (uint)instance.GetMeta(RecordMeta).AsInt64());
				 }

				 _stepSwayMs = Ms(swayStart);
				 (_stepMergeWaitMs, _stepMergeBuildMs) = Engine_ShadowProxy.TakeMergeTimes();
				 long lightStart = Stopwatch.GetTimestamp();
				 // Classic carries a rigid-object node lightmap; the later item-unique modern slices are managed by
				 // the modern owner and retain their barrier-writing environment path.
				 Engine_LevelBakedLighting.ApplyInstanceLighting(instance, RegionLighting(), true);
				 _stepLightMs = Ms(lightStart);
				 Engine_GiRefresh.StaticGeometryArrived(instance);
				 Engine_PropFade.BeginArrival(instance);

				 _loaded++;
			 }
			 catch (Exception thrown)
			 {
				 // One bad entry in thirty thousand should not blank a city.
				 _failed++;
				 // _failed also counts ordinary stream failures, so an exception is printed only
				 // while there have been eight or fewer failures of any kind.
				 if (_failed <= 8)
				 {
					 GD.Print("[props] stream error on '" + path + "': " + thrown.Message);
				 }
			 }
		 }

		 /// <summary>
		 /// The wind material's uniform is the tell, because it is what makes a mesh unsafe to merge and what
		 /// makes leaving its shadow off wrong: you would read it back out of a node, which by this point along
		 /// the swap path no longer carries its materials.
		 /// </summary>
		 private static bool SwaysInWind(ArrayMesh candidate)
		 {
			 for (int i = 0; i < candidate.GetSurfaceCount(); i++)
			 {
				if (candidate.SurfaceGetMaterial(i) is ShaderMaterial material &&
					material.HasMeta(Engine_MdlMaterial.WindMetaName))
				{
					 return true;
				}
			 }

			 return false;
		 }

		 public static ArrayMesh Resolve(string virtualPath)
		 {
			 return Resolve(virtualPath, out _);
		 }

		 public static ArrayMesh Resolve(string virtualPath, out bool present)
		 {
			 return Resolve(virtualPath, out present, out _);
		 }

		 /// <summary>
		 /// Whether the model was found but holds only a header, with no body to draw. A subset of what Failed holds.
		 /// </summary>
		 public static bool IsHeaderOnly(string path)
		 {
			 lock (Cache)
			 {
				 return HeaderOnly.Contains(path);
			 }
		 }

		 private static (bool Present, string Reason) FailureOf(string path)
		 {
			 lock (Cache)
			 {
				 return Failed.TryGetValue(path, out (bool Present, string Reason) recorded)
					 ? recorded
					 : (false, "absent from every bank");
			 }
		 }

		 public static ArrayMesh Resolve(string virtualPath, out bool present, out string reason)
		 {
			 present = false;
			 reason = string.Empty;
			 // An empty path is never decoded or cached. It returns null with present false and an
			 // empty reason.
			 if (virtualPath.Length == 0)
			 {
				 return null;
			 }

			 object gate;
			 int generation;
			 lock (Cache)
			 {
				 generation = _cacheGeneration;
				 if (Cache.TryGetValue(virtualPath, out ArrayMesh cached))
				 {
					 if (GodotObject.IsInstanceValid(cached))
					 {
						 CacheAccess[virtualPath] = Interlocked.Increment(ref _cacheAccessClock);
						 present = true;
						 return cached;
					 }
				 }

				 // Header-only failures are not answered here. They pass through to the gate and
				 // are returned by the second check inside it.
				 if (Failed.ContainsKey(virtualPath) && !HeaderOnly.Contains(virtualPath) &&
					 Failed.TryGetValue(virtualPath, out var remembered))
				 {
					 present = remembered.Present;
					 reason = remembered.Reason;
					 LastError = reason;
					 return null;
				 }

				 // One gate object per path, created under the cache lock, so every caller for the
				 // same path waits on the same object.
				 if (!InFlight.TryGetValue(virtualPath, out gate))
				 {
					 gate = new object();
					 InFlight[virtualPath] = gate;
				 }
			 }

			 // Only one thread decodes a given path; the main thread keeps pumping GPU uploads while it waits.
			 bool mainThread = Engine_ServerSyncs.OnMainThread;
			 // The main thread polls the gate every millisecond and pumps up to 2 ms of worker GPU
			 // uploads between polls instead of blocking, so uploads that workers queued keep
			 // moving while it waits on a decode. Workers simply block until the gate is free.
			 long waitFrom = Stopwatch.GetTimestamp();
			 while (!Monitor.TryEnter(gate, mainThread ? 1 : Timeout.Infinite))
			 {
				 Engine_ServerSyncs.PumpWorkerGpuUploads(2.0);
			 }
			 Engine_LoadEntityBuilds.NoteLockWait(Stopwatch.GetTimestamp() - waitFrom);

			 try
			 {
				 // Another worker may have finished this model while this one waited for the gate.
				 lock (Cache)
				 {
					 if (Cache.TryGetValue(virtualPath, out ArrayMesh cached) && GodotObject.IsInstanceValid(cached))
					 {
						 CacheAccess[virtualPath] = Interlocked.Increment(ref _cacheAccessClock);
						 present = true;
						 return cached;
					 }

					 if (Failed.TryGetValue(virtualPath, out var remembered))
					 {
						 present = remembered.Present;
						 reason = remembered.Reason;
						 LastError = reason;
						 return null;
					 }
				 }

				 ArrayMesh built = null;
				 bool headerOnly = false;
				 try
				 {
					 byte[] bytes = Engine_BnkMeshLoader.ReadBytes(virtualPath);
					 if (bytes == null)
					 {
						 // Returning here still runs the finally below, which records the path as
						 // failed with present false.
						 reason = "absent from every bank";
						 return null;
					 }

					 present = true;
					 built = Engine_MdlMesh.TryCreateMesh(bytes, virtualPath, out reason, out headerOnly);
					 if (built == null)
					 {
						 reason = reason.Length != 0 ? reason : "no reason given";
						 LastError = reason;
						 return null;
					 }

					 built.ResourceName = Engine_LevelProps.LeafOf(virtualPath);

					 // Shared by every occurrence in the scene, so it is written once rather than per instance.
					 built.SetMeta("mdl_part_paths", new[] { virtualPath });
					 string virtualUri = "game://" + virtualPath;
					 if (!ResourceLoader.HasCached(virtualUri))
					 {
						 built.ResourcePath = virtualUri;
					 }

					 // Built once here so that later syncs on the main thread find the merged caster already cached.
					 if (!Engine_ClassicMaterial.Active && !SwaysInWind(built))
					 {
						 Engine_ShadowProxy.MergedCaster(built, out _, false);
					 }

					 return built;
				 }
				 finally
				 {
					 // Written even on exceptional exit, so later occurrences find the answer instead of decoding again.
					 lock (Cache)
					 {
						 // A ClearCache or trim during this decode bumps the generation, so a
						 // result begun before it is neither cached nor recorded as failed. The
						 // caller still gets the mesh it built. The InFlight entry is always
						 // removed, so the next caller for this path creates a fresh gate.
						 if (_cacheGeneration == generation)
						 {
						 if (built != null)
						 {
							 Failed.Remove(virtualPath);
							 HeaderOnly.Remove(virtualPath);
							 Cache[virtualPath] = built;
							 CacheAccess[virtualPath] = Interlocked.Increment(ref _cacheAccessClock);
						 }
						 else
						 {
							 Failed[virtualPath] = (present, reason);
							 if (headerOnly)
							 {
								 HeaderOnly.Add(virtualPath);
							 }
						 }
						 }

						 InFlight.Remove(virtualPath);
					 }
				 }
			 }
			 finally
			 {
				 Monitor.Exit(gate);
			 }
		 }
	}
}
