/*
 * Plays one particle effect from a shared, statically cached bank as a Godot node. SharedBank
 * parses the bank once and re-applies mod overlays when their generation changes. EnsureBuilt then
 * turns the named effect into an Engine_FxSystem, a main ArrayMesh, optional additive and
 * displacement meshes, omni lights and recipe pieces. Each Step culls by view and distance, pushes
 * the exported and stated parameters into the system, and updates it. It then mirrors the light
 * states onto OmniLight3D nodes through a cache that skips unchanged writes, and re-emits geometry
 * only when the simulation stepped, rebased or the eye moved. Shaders, materials, textures and
 * meshes are cached by key, and textures can be decoded ahead on a background thread and handed
 * over through a prefetch store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Fx.Xex;
using Peldelix.Game;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Mods;
using Peldelix.Textures;

namespace Peldelix.Fx;

/// <summary>
/// Plays one effect from a .bnk particle bank. Add it to a scene, name the effect, and it loops.
/// </summary>
[Tool]
[GlobalClass]
public partial class FableFx : Node3D
{
	/// <summary>
	/// When true, Step clears the main and additive meshes and tells EmitGeometry not to fill them;
	/// the value also feeds the lights-only decision and the reuse check for cached geometry.
	/// </summary>
	public bool GuestDrawn { get; set; }
	/// <summary>
	/// Relative path; SharedBank tries it through the mesh loader, then with a "data/" prefix, then
	/// as a file under the resolved game data directory.
	/// </summary>
	public const string BankPath = "art/particles/particle_bank.bnk";
	/// <summary>
	/// LookupMaterial picks one of these shader paths from the mode part of a material key; any
	/// mode it does not recognise falls back to this one.
	/// </summary>
	public const string MixShaderPath = "res://src/Engine/fx/fx_particle.gdshader";
	public const string AddShaderPath = "res://src/Engine/fx/fx_particle_add.gdshader";
	public const string MixAlphaShaderPath = "res://src/Engine/fx/fx_particle_mixalpha.gdshader";
	public const string DarkenShaderPath = "res://src/Engine/fx/fx_particle_darken.gdshader";
	public const string SubShaderPath = "res://src/Engine/fx/fx_particle_sub.gdshader";
	public const string DispShaderPath = "res://src/Engine/fx/fx_particle_disp.gdshader";
	public const string AddLayerShaderPath = "res://src/Engine/fx/fx_particle_addone.gdshader";
	/// <summary>
	/// ReadTextureBytes tries this folder plus the texture's leaf name before the name as written.
	/// </summary>
	public const string TextureFolder = "art/fx/pfx_textures/";
	/// <summary>
	/// Used as the material override of displacement mesh particles built by BuildMeshNode.
	/// </summary>
	public const string MeshDispShaderPath = "res://src/Engine/fx/fx_mesh_disp.gdshader";
	/// <summary>
	/// Render layer bits: AddLayer (bit 20) is given to the additive layer instance, and DispLayer
	/// (bit 19) both goes to the displacement instances and marks mesh nodes that
	/// EnsureLayerInstances must draw through layer instances.
	/// </summary>
	const uint AddLayer = 1u << 20;
	const uint DispLayer = 1u << 19;
	/// <summary>
	/// Bank shared by every FableFx without a BankOverride; set by SharedBank or UseBank.
	/// </summary>
	static FxBank? _bank;
	/// <summary>
	/// Together with _bankRetryAtMsec, throttles load attempts after a failure to one every 2000
	/// ms.
	/// </summary>
	static bool _bankTried;
	/// <summary>
	/// Raw bank bytes, kept so a changed mod overlay can be re-parsed without reading the bank
	/// again.
	/// </summary>
	static byte[]? _bankBytes;
	/// <summary>
	/// Set by UseBank; while true, SharedBank returns _bank as it is and never re-applies overlays.
	/// </summary>
	static bool _referenceBank;
	static ulong _bankRetryAtMsec;
	/// <summary>
	/// Overlay generation the current _bank was built with; -1 until Overlaid first runs.
	/// </summary>
	static int _bankOverlay = -1;
	/// <summary>
	/// Timestamp that Step passes by reference to FrameWork.Lap; _Process sets it just before each
	/// Step.
	/// </summary>
	internal static long LapAt;
	/// <summary>
	/// Step calls Lap with indexes 0 to 5, which line up by position with the first six names in
	/// this list.
	/// </summary>
	internal static readonly Engine_FrameWork FrameWork = new Engine_FrameWork(new[] { "fx.build", "fx.cull", "fx.sim", "fx.light", "fx.geometry", "fx.submit", "fx.assemble", "fx.flush", "fx.pack", "fx.upload", "fx.sort", "fx.bounds" });
	static readonly StringName AlbedoTexName = "albedo_tex";
	static readonly StringName FxAlphaRefName = "fx_alpha_ref";
	static readonly StringName FxSoftInvName = "fx_soft_inv";
	static readonly StringName FxSrcAlphaName = "fx_src_alpha";
	static readonly StringName FxTexName = "fx_tex";
	/// <summary>
	/// Per-instance shader parameters that carry the step alphas to the main surface and the layer
	/// instances.
	/// </summary>
	static readonly StringName StepAlphaParam = new StringName("fx_step_alpha");
	static readonly StringName StepAlphaHalfParam = new StringName("fx_step_alpha_half");
	/// <summary>
	/// Lightmap tint used by ApplyLit when no lighting frame is current.
	/// </summary>
	static readonly float[] White = { 1f, 1f, 1f };
	/// <summary>
	/// A null result is cached as well, so a shader that fails to load is not requested again.
	/// </summary>
	static readonly Dictionary<string, Shader?> SharedShaders = new(StringComparer.Ordinal);
	/// <summary>
	/// Textures are looked up by name without regard to case; MissingTextures remembers names that
	/// failed so LoadTexture does not retry them.
	/// </summary>
	static readonly Dictionary<string, Texture2D> SharedTextures = new(StringComparer.OrdinalIgnoreCase);
	static readonly HashSet<string> MissingTextures = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Only materials built with ExposureScale at 1 are stored here, because the exposure is baked
	/// into each material's fx_exposure parameter.
	/// </summary>
	static readonly Dictionary<string, VisualBatchMaterial> SharedMaterials = new(StringComparer.Ordinal);
	/// <summary>
	/// Null entries remember meshes that could not be read or built; ClearRegionCaches empties the
	/// whole map.
	/// </summary>
	static readonly Dictionary<string, ArrayMesh?> SharedMeshes = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Read once from the config key fx_prefetch_prepare; any exception while reading gives false.
	/// </summary>
	static readonly bool PrefetchPrepares = ReadPrefetchPrepares();
	/// <summary>
	/// Hand-off store between the prefetch thread, which offers decoded images, and LoadTexture,
	/// which takes them on the main thread.
	/// </summary>
	static readonly Engine_FxPrefetchStore<Image> PrefetchedImages = new Engine_FxPrefetchStore<Image>();
	/// <summary>
	/// 0 until PrefetchTextures claims it with Interlocked.Exchange, so the prefetch thread starts
	/// at most once.
	/// </summary>
	static int _prefetchStarted;
	/// <summary>
	/// Evaluated lazily; true only on Android in low-RAM mode, where prepared images are parked on
	/// disk instead of memory.
	/// </summary>
	static readonly Lazy<bool> PrefetchToDisk = new Lazy<bool>(() => Engine_Platform.IsAndroid && AndroidMemoryRelease.LowRamMode);
	/// <summary>
	/// First eight hex digits of the loaded module's version id; it goes into each prefetch file
	/// name and is passed to IsStale when purging.
	/// </summary>
	static readonly string PrefetchStamp = typeof(FableFx).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
	/// <summary>
	/// Maps a texture name to its prepared image file on disk; locked because the prefetch thread
	/// adds entries and the main thread removes them.
	/// </summary>
	static readonly Dictionary<string, (string Path, int Width, int Height, bool Mipmaps)> PrefetchFiles = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>A directory of converted .tex textures that take precedence when set. Empty is the default and loads nothing different.</summary>
	public static string ReferenceTextureDirectory { get; set; } = string.Empty;

	/// <summary>
	/// Runs once before the type is first used, so the depth capture globals are registered before
	/// any effect draws.
	/// </summary>
	static FableFx()
	{
		Engine_FxDepthCaptureEffect.RegisterGlobals();
	}

	/// <summary>Uses the given bank bytes in place of the game's bank.</summary>
	public static bool UseBank(byte[] bytes, out string error)
	{
		// Parses into a fresh bank; on failure the shared bank and its flags are left as they
		// were.
		FxBank parsed = new FxBank();
		if (!Engine_FxBank.Parse(bytes, parsed))
		{
			error = parsed.Error;
			return false;
		}
		_bank = parsed;
		// Marking the bank tried and reference stops SharedBank from reloading the game bank or
		// overlaying mods onto this one.
		_bankTried = true;
		_referenceBank = true;
		error = string.Empty;
		GD.Print($"[fx] reference bank loaded: {parsed.Effects.Count} effects, {parsed.Emitters.Count} emitters, {parsed.Systems.Count} systems");
		// Logs section offsets and at most the first four entities of the bank's ExactModel when
		// it has one.
		if (parsed.ExactModel is { } xex)
		{
			GD.Print($"[fx] bank sections: materials 0x{xex.Section2Offset:X} ({xex.Materials.Count}), systems 0x{xex.Section3Offset:X} ({xex.Systems.Count}), entities 0x{xex.Section4Offset:X} ({xex.EntityOrder.Count}), section5 0x{xex.Section5Offset:X}");
			for (int i = 0; i < Math.Min(4, xex.EntityOrder.Count); i++)
			{
				XexEntityRef e = xex.EntityOrder[i];
				// Entity type ids map to their typed lists; any other id gives null, and the
				// printed byte range is then empty.
				var xt = e.TypeId switch { 0 => (XexEntityType)xex.StdEmitters[e.Index], 3 => xex.Orbitals[e.Index], 4 => xex.Attractors[e.Index], 5 => xex.SplineEntities[e.Index], 6 => xex.Roots[e.Index], 7 => xex.PointLights[e.Index], 8 => xex.SpotLights[e.Index], 9 => xex.SplineEmitters[e.Index], _ => null };
				GD.Print($"[fx]   entity {i}: type {e.TypeId} sub {e.SubType} id 0x{e.EntityId:X8} bytes 0x{xt?.FileBegin:X}..0x{xt?.FileEnd:X}");
			}
		}
		return true;
	}
	[Export]
	public string EffectName
	{
		get => _effectName;
		// Null becomes empty; clearing _built makes the next Step or EnsureBuilt rebuild the
		// system.
		set { _effectName = value ?? string.Empty; _built = false; }
	}
	string _effectName = string.Empty;
	[Export]
	public float ExposureScale { get; set; } = 1f;
	[Export]
	public bool Loop { get; set; } = true;
	[Export]
	public bool Emitting { get; set; } = true;
	/// <summary>
	/// When set, Step hides every light of the effect and keeps it hidden.
	/// </summary>
	public bool SuppressLights { get; set; }
	[Export]
	public bool Playing { get; set; } = true;
	[Export]
	public float EffectScale { get; set; } = 1.0f;
	/// <summary>
	/// Intensity, SizeScale and Tint are multiplied in Step by RecipeIntensity, RecipeSize and
	/// StatedColour before reaching the system; StatedColour's alpha becomes the live alpha.
	/// </summary>
	public float Intensity { get; set; } = 1.0f;
	public float SizeScale { get; set; } = 1.0f;
	public Color Tint { get; set; } = Colors.White;
	public float RecipeIntensity { get; set; } = 1.0f;
	public Color StatedColour { get; set; } = Colors.White;
	private uint _statedFlushes;
	/// <summary>
	/// Any change of value flushes the particles of a built system; setting the same value again
	/// does nothing.
	/// </summary>
	public uint StatedFlushes
	{
		get => _statedFlushes;
		set
		{
			if (value != _statedFlushes)
			{
				_statedFlushes = value;
				if (_built) _system.FlushParticles();
			}
		}
	}
	/// <summary>
	/// Forced onto the system at most once per build; EnsureBuilt clears _saturationApplied so a
	/// rebuilt system gets it again.
	/// </summary>
	public bool StatedSaturationMask { get; set; }
	private bool _saturationApplied;
	public float RecipeSize { get; set; } = 1.0f;
	/// <summary>
	/// Scales light energy and is passed to the fade cull and lights-only checks in Step.
	/// </summary>
	public float LightFade { get; set; } = 1.0f;
	/// <summary>
	/// Builds first so the override is applied to the system for the current effect.
	/// </summary>
	public void SetSplineOverride(ReadOnlySpan<Vector3> nodeLocalPoints)
	{ EnsureBuilt(); _system.SetSplineOverride(nodeLocalPoints); }
	/// <summary>
	/// Lazy enumerator; each line pairs the stated light state from the system with the node's
	/// current values, one line per light.
	/// </summary>
	public IEnumerable<string> DescribeLights(Vector3 eye)
	{
		for (int i = 0; i < _lights.Count; i++)
		{
			OmniLight3D light = _lights[i];
			var state = _system.LightAt(i);
			var position = light.GlobalPosition;
			var colour = Engine_LightColour.Linear(light);
			yield return $"{EffectName}#{i} d={eye.DistanceTo(position):0.0} at=({position.X:0.0},{position.Y:0.0},{position.Z:0.0}) " +
				$"stated energy={state.Energy:0.00} radius={state.Range:0.0} cutoff={state.Cutoff:0} ramp={state.Ramp:0} | " +
				$"node energy={light.LightEnergy:0.00} range={light.OmniRange:0.0} fade={LightFade:0.00} " +
				$"exposureScale={ExposureScale:0.00} colour=({colour.R:0.00},{colour.G:0.00},{colour.B:0.00}) " +
				$"specular={light.LightSpecular:0.0} visible={light.Visible}";
		}
	}
	/// <summary>
	/// Returns the cached bank when it is a reference bank, when its overlay generation is still
	/// current, or when there are no bytes to re-parse.
	/// </summary>
	public static FxBank? SharedBank() {
		if (_bank is not null && (_referenceBank || _bankOverlay == Engine_FxModEffects.Generation || _bankBytes is null)) return _bank;
		// The bytes are cached, so a changed overlay is re-applied to a fresh parse.
		if (_bank is not null && _bankBytes is not null && Overlaid(_bankBytes) is { } fresh) { _bank = fresh; return _bank; }
		// After a failed attempt, calls within 2000 ms return null without touching the disk.
		ulong now = Time.GetTicksMsec();
		if (_bankTried && now < _bankRetryAtMsec) return null;
		_bankTried = true;
		_bankRetryAtMsec = now + 2000;
		// Sources in order: a bank shipped by mods, the loader path, then the loader path with a
		// "data/" prefix.
		byte[]? bytes = Engine_FxModEffects.ShippedBank ?? Engine_BnkMeshLoader.ReadBytes(BankPath) ?? Engine_BnkMeshLoader.ReadBytes("data/" + BankPath);
		if (bytes is null)
		{
			// Falls back to plain files under the resolved game data directory, with and without a
			// "data" folder.
			string dir = Engine_GameData.Resolve();
			if (dir.Length > 0)
				foreach (string candidate in new[] { Path.Combine(dir, BankPath.Replace('/', Path.DirectorySeparatorChar)), Path.Combine(dir, "data", BankPath.Replace('/', Path.DirectorySeparatorChar)) })
					if (File.Exists(candidate)) { bytes = File.ReadAllBytes(candidate); break; }
		}
		if (bytes is null) { GD.Print("[fx] particle bank not found at " + BankPath); return null; }
		// A parse failure returns null and leaves _bankBytes unset, so the next attempt after the
		// retry window reads the bytes again.
		FxBank? parsed = Overlaid(bytes);
		if (parsed is null) return null;
		// Effects with UpdateFrequency 0 are counted as the 15 Hz group.
		GD.Print($"[fx] bank loaded: {parsed.Effects.Count} effects, {parsed.Emitters.Count} emitters, {parsed.Systems.Count} systems; {parsed.Effects.Count(e => e.UpdateFrequency == 0)} authored in the 15 Hz group" +
			(parsed.FixedThirtyHertz ? " (stepped at 30 Hz: this title has no such group)" : string.Empty));
		_bankBytes = bytes;
		_bank = parsed;
		return parsed;
	}
	// The game data plus the mod sources drawn over it; _bankOverlay remembers which overlay generation it was made with.
	static FxBank? Overlaid(byte[] bytes) {
		// Parses a fresh bank each call, so mod rows are drawn over untouched game data.
		var parsed = new FxBank();
		if (!Engine_FxBank.Parse(bytes, parsed)) { GD.Print("[fx] particle bank parse failed: " + parsed.Error); return null; }
		// The generation is read before Apply and stored after it, so a change made during Apply
		// leaves an older stamp and SharedBank re-parses next time.
		int generation = Engine_FxModEffects.Generation;
		var drawn = Engine_FxModEffects.DrawnSources;
		if (drawn.Count > 0)
		{
			Engine_FxModEffects.Result mods = Engine_FxModEffects.Apply(parsed, drawn);
			GD.Print($"[fx] mod effects over the bank: {mods}");
			// Each conflicting row is warned about, naming the sources that lost and the one that
			// won.
			foreach (RowConflict conflict in mods.Conflicts)
				GD.PushWarning($"[fx] {conflict.Key} is stated by {string.Join(", ", conflict.Losers)} and {conflict.Winner}; {conflict.Winner} wins (the later in the load order)");
		}
		_bankOverlay = generation;
		return parsed;
	}
	/// <summary>
	/// Use this bank instead of the shared one; setting null reverts to the shared bank.
	/// </summary>
	public FxBank? BankOverride { get => _bankOverride; set { _bankOverride = value; _built = false; } }
	/// <summary>
	/// Transform notifications keep the layer instances, which are not children, aligned with the
	/// node.
	/// </summary>
	public override void _Ready() { SetNotifyTransform(true); EnsureBuilt(); Engine_FxDriver.Register(this); }
	public override void _EnterTree() => Engine_FxDriver.Register(this);
	/// <summary>
	/// Layer instances live in the rendering server rather than in the scene tree, so they are
	/// freed explicitly when the node leaves.
	/// </summary>
	public override void _ExitTree() { Engine_FxDriver.Unregister(this); FreeLayerInstances(); }
	public const float FreezeDistance = 50f;
	/// <summary>
	/// Margin in the plane tests: an effect whose origin lies up to this far on the outer side of a
	/// frustum plane still counts as in view.
	/// </summary>
	public const float FreezeRadius = 14f;
	/// <summary>
	/// Incremented each time Step skips an effect because it is out of view.
	/// </summary>
	public static int FrozenThisFrame;
	private FxBank? _bankOverride;
	private Transform3D _placed = Transform3D.Identity;
	/// <summary>
	/// Setting this also writes the node's local Transform.
	/// </summary>
	internal Transform3D Placed
	{
		get => _placed;
		set { _placed = value; Transform = value; }
	}
	/// <summary>Cached inverse of GlobalTransform, built lazily and invalidated on NotificationTransformChanged.</summary>
	private Transform3D _cachedGlobalInverse;
	/// <summary>Cached GlobalTransform, invalidated whenever the node's transform changes.</summary>
	private Transform3D _cachedGlobalTransform;
	/// <summary>True once _cachedGlobalTransform/_cachedGlobalInverse reflect the current scene state.</summary>
	private bool _transformDirty = true;
	/// <summary>
	/// Both the transform and its inverse are refreshed together whenever the dirty flag is set, so
	/// either getter leaves the other valid.
	/// </summary>
	private Transform3D CachedGlobalTransform
	{
		get
		{
			if (_transformDirty)
			{
				_cachedGlobalTransform = GlobalTransform;
				_cachedGlobalInverse = _cachedGlobalTransform.AffineInverse();
				_transformDirty = false;
			}
			return _cachedGlobalTransform;
		}
	}
	private Transform3D CachedGlobalInverse
	{
		get
		{
			if (_transformDirty)
			{
				_cachedGlobalTransform = GlobalTransform;
				_cachedGlobalInverse = _cachedGlobalTransform.AffineInverse();
				_transformDirty = false;
			}
			return _cachedGlobalInverse;
		}
	}
	public override void _Notification(int what)
	{
		// Outside the tree the global transform cannot be read, so notifications are ignored
		// there.
		if (!IsInsideTree()) return;
		if (what == NotificationTransformChanged)
		{
			// Marked dirty before the read so CachedGlobalTransform picks up the new transform.
			_transformDirty = true;
			Transform3D global = CachedGlobalTransform;
			_addInstance?.SetTransform(global);
			_dispInstance?.SetTransform(global);
			foreach (Engine_FxLayerInstance instance in _meshInstances.Values) instance.SetTransform(global);
		}
		else if (what == NotificationVisibilityChanged)
		{
			// Layer instances do not inherit visibility from the node, so it is copied to them
			// here.
			bool visible = IsVisibleInTree();
			_addInstance?.SetVisible(visible);
			_dispInstance?.SetVisible(visible);
			foreach (Engine_FxLayerInstance instance in _meshInstances.Values) instance.SetVisible(visible);
		}
	}
	/// <summary>
	/// Creates rendering-server instances for the additive mesh, the displacement mesh and
	/// displacement mesh nodes that lack one; it can run each Step because it returns early when
	/// nothing is missing.
	/// </summary>
	void EnsureLayerInstances()
	{
		bool needAdd = _addMesh is not null && _addInstance is null;
		bool needDisp = _dispMesh is not null && _dispInstance is null;
		// Fewer instances than displacement nodes means at least one displacement node still needs
		// its instance.
		bool needMeshes = _meshInstances.Count < _dispMeshNodes;
		if (!needAdd && !needDisp && !needMeshes) return;
		if (!IsInsideTree()) return;
		Transform3D global = CachedGlobalTransform;
		bool visible = IsVisibleInTree();
		if (needAdd)
		{
			// Create can return null; the field then stays null and creation is tried again on a
			// later call.
			Engine_FxLayerInstance? add = Engine_FxLayerInstance.Create(_addMesh!.GetRid(), Engine_FxAdditiveLayer.Scenario, AddLayer, 1f, global, visible, default);
			if (add is not null) _addInstance = add;
		}
		if (needDisp)
		{
			Engine_FxLayerInstance? disp = Engine_FxLayerInstance.Create(_dispMesh!.GetRid(), Engine_FxDisplacement.Scenario, DispLayer, 1f, global, visible, default);
			if (disp is not null) _dispInstance = disp;
		}
		if (needMeshes)
		{
			foreach ((string key, MultiMeshInstance3D node) in _meshNodes)
			{
				// Only nodes on DispLayer are drawn through instances; other mesh nodes are
				// ordinary children.
				if (node.Layers != DispLayer || _meshInstances.ContainsKey(key)) continue;
				MultiMesh? multi = node.Multimesh;
				if (multi is null) continue;
				// The node's material override, if any, is passed along so the instance draws with
				// the displacement shader.
				Engine_FxLayerInstance? instance = Engine_FxLayerInstance.Create(multi.GetRid(), Engine_FxDisplacement.Scenario, DispLayer, 1f, global, visible, node.MaterialOverride?.GetRid() ?? default);
				if (instance is not null) _meshInstances[key] = instance;
			}
		}
	}
	/// <summary>
	/// Frees every layer instance and clears the references, so EnsureLayerInstances rebuilds them
	/// after the node re-enters the tree.
	/// </summary>
	void FreeLayerInstances()
	{
		_addInstance?.Free();
		_addInstance = null;
		_dispInstance?.Free();
		_dispInstance = null;
		foreach (Engine_FxLayerInstance instance in _meshInstances.Values) instance.Free();
		_meshInstances.Clear();
	}
	public override void _Process(double delta)
	{
		using (Engine_FramePhases.Measure("fablefx"))
		{
			LapAt = Stopwatch.GetTimestamp();
			// The frame delta is first converted by Engine_DrawAdvance.Seconds.
			Step(Engine_DrawAdvance.Seconds(delta));
		}
	}
	/// <summary>
	/// Per-frame driver: builds the system if needed, culls by view, pushes parameters, updates the
	/// system, applies its lights, then either reuses the last geometry or emits new geometry and
	/// mesh particle transforms.
	/// </summary>
	public void Step(double delta, Camera3D? sharedCamera = null, Vector3? sharedCameraPos = null, Transform3D? sharedCameraTransform = null)
	{
		if (!Playing || Engine_RdHealth.IsDeviceLost) return;
		ref long lap = ref LapAt;
		// A renamed effect is rebuilt here even when _built is still true.
		if (!_built || _builtName != _effectName)
		{
			FrameWork.Lap(1, ref lap);
			EnsureBuilt();
			FrameWork.Lap(0, ref lap);
		}
		// An effect that failed to build or has nothing in it does nothing further.
		if (!_built || _mesh is null || _system.IsEmpty) return;
		bool fadedOut = Engine_FxSystem.ShouldCullByFade(LightFade);
		bool lightsOnly = Engine_FxSystem.ShouldRunLightsOnly(GuestDrawn, _hasDisplacement, GuestMeshTwins, _hasMeshParticles, LightFade);
		if (lightsOnly)
		{
			// On the first lights-only frame, or while any geometry is still drawn, the meshes are
			// cleared once and the flags remember that.
			if (!_emitGuest || _emitMainActive || _emitAddActive || _emitDispActive)
			{
				if (_emitMainActive && _mesh.GetSurfaceCount() > 0) _mesh.ClearSurfaces();
				if (_emitAddActive && _addMesh is not null && _addMesh.GetSurfaceCount() > 0) _addMesh.ClearSurfaces();
				if (_emitDispActive && _dispMesh is not null && _dispMesh.GetSurfaceCount() > 0) _dispMesh.ClearSurfaces();
				foreach (MultiMeshInstance3D node in _meshNodes.Values)
					if (node.Multimesh is { } multi) multi.VisibleInstanceCount = 0;
				_emitMainActive = false;
				_emitAddActive = false;
				_emitDispActive = false;
				_emitGuest = true;
			}
			bool hidden = fadedOut || SuppressLights;
			// With no lights, or with lights hidden by fade or suppression, a lights-only effect
			// has nothing left to do this frame.
			if (_lights.Count == 0 || hidden)
			{
				if (hidden)
				{
					for (int i = 0; i < _lights.Count; i++)
					{
						FxLightCache cache = _lightCache[i];
						// Lights already applied as hidden are skipped, so hidden lights cost
						// nothing after the first frame.
						if (cache.Applied && !cache.Visible) continue;
						AndroidFxLightLimit.SetShown(_lights[i], false);
						cache.Applied = true;
						cache.Visible = false;
						_lightCache[i] = cache;
					}
				}
				return;
			}
		}
		Camera3D? camera = sharedCamera ?? GetViewport()?.GetCamera3D();
		// Out of view skips the frame, except when rejected only for distance before anything was
		// emitted, with no geometry and not lights-only; such an effect still runs so it can emit
		// once.
		if (camera is not null && !InAnyView(camera, sharedCameraPos, out bool farOnly) && (!farOnly || _emitted || HasGeometry || lightsOnly))
		{
			FrozenThisFrame++;
			return;
		}
		FrameWork.Lap(1, ref lap);
		_system.SetLoop(Loop);
		_system.SetEmitting(Emitting);
		_system.SetIntensity(Intensity * RecipeIntensity);
		_system.SetSizeScale(SizeScale * RecipeSize);
		_system.SetTint(Tint.R * StatedColour.R, Tint.G * StatedColour.G, Tint.B * StatedColour.B);
		_system.SetLiveAlpha(StatedColour.A);
		// Applied once per build, as tracked by _saturationApplied.
		if (StatedSaturationMask && !_saturationApplied)
		{
			_system.ForceSaturationMask();
			_saturationApplied = true;
		}
		// A static setting on the system type, written on every Step.
		Engine_FxSystem.FadeOut = !Engine_LightingFrame.ModernModel || AndroidLeanModern.Fx;
		if (!lightsOnly) ApplyLit();
		// A lights-only update gets no transform.
		_system.Update((float)delta, lightsOnly ? null : CachedGlobalTransform, lightsOnly);
		// The sim lap's length is the difference between the timestamp before and after Lap(2).
		long simStart = lap;
		FrameWork.Lap(2, ref lap);
		Engine_SpikeNotes.Sim(lap - simStart);
		for (int i = 0; i < _lights.Count; i++)
		{
			Engine_FxSystem.FxLightState state = _system.LightAt(i);
			OmniLight3D light = _lights[i];
			FxLightCache cache = _lightCache[i];
			float range = state.Range;
			float energy = state.Energy;
			// A suppressed light, or one with a non-positive, NaN or infinite range or a
			// non-finite energy, is hidden once and then skipped.
			if (SuppressLights || !(range > 0f) || !float.IsFinite(range) || !float.IsFinite(energy))
			{
				if (!cache.Applied || cache.Visible)
				{
					AndroidFxLightLimit.SetShown(light, false);
					cache.Applied = true;
					cache.Visible = false;
					_lightCache[i] = cache;
				}
				continue;
			}
			float reach = Engine_LightingFrame.ModernModel ? AndroidLeanModern.LampReach(1.5f) : 1f;
			// Example: base range 4 and stated range 6 give swell 1.5 (clamped to 0.5 to 1.5);
			// energy 2 with LightFade, ExposureScale and PlacedScale at 1 gives 3.
			float baseRange = state.BaseRange > 0f ? state.BaseRange : range;
			float omniRange = baseRange * reach * Engine_LevelLights.PlacedRange;
			float swell = baseRange > 0.0001f ? Math.Clamp(range / baseRange, 0.5f, 1.5f) : 1f;
			float lightEnergy = energy * swell * LightFade * ExposureScale * Engine_LevelLights.PlacedScale;
			bool fade = false;
			float fadeBegin = 0f, fadeLength = 0f;
			// Example: cutoff 20 and ramp 5 fade from 15 over 5; under the modern model without
			// lean Fx they become cutoff 40 and ramp max(10, 20) = 20, fading from 20 over 20.
			if (state.Cutoff > 0f)
			{
				float cutoff = MathF.Min(state.Cutoff, 1000f);
				float ramp = MathF.Max(state.Ramp, 0.01f);
				if (Engine_LightingFrame.ModernModel && !AndroidLeanModern.Fx)
				{
					cutoff *= 2f;
					ramp = MathF.Max(ramp * 2f, cutoff * 0.5f);
				}
				fade = true;
				fadeBegin = MathF.Max(cutoff - ramp, 0f);
				fadeLength = ramp;
			}
			bool changed = false, placeChanged = false;
			// Every field below is compared with the cache within a small tolerance; Applied false
			// forces all writes on the first pass.
			if (!cache.Applied || !cache.Visible)
			{
				AndroidFxLightLimit.SetShown(light, true);
				cache.Visible = true;
				changed = placeChanged = true;
			}
			if (!cache.Applied || cache.Position.DistanceSquaredTo(state.Position) > 0.0001f)
			{
				light.Position = state.Position;
				cache.Position = state.Position;
				changed = placeChanged = true;
			}
			if (!cache.Applied || MathF.Abs(cache.OmniRange - omniRange) > 0.01f)
			{
				light.OmniRange = omniRange;
				cache.OmniRange = omniRange;
				changed = placeChanged = true;
			}
			if (!cache.Applied || MathF.Abs(cache.Colour.R - state.Colour.R) > 0.001f || MathF.Abs(cache.Colour.G - state.Colour.G) > 0.001f || MathF.Abs(cache.Colour.B - state.Colour.B) > 0.001f)
			{
				Engine_LightColour.Apply(light, state.Colour);
				cache.Colour = state.Colour;
				changed = true;
			}
			if (!cache.Applied || MathF.Abs(cache.LightEnergy - lightEnergy) > 0.001f)
			{
				AndroidFxLightLimit.SetEnergy(light, lightEnergy);
				cache.LightEnergy = lightEnergy;
				changed = true;
			}
			if (!cache.Applied || cache.DistanceFadeEnabled != fade)
			{
				light.DistanceFadeEnabled = fade;
				cache.DistanceFadeEnabled = fade;
				changed = true;
			}
			if (fade)
			{
				if (!cache.Applied || MathF.Abs(cache.DistanceFadeBegin - fadeBegin) > 0.0001f)
				{
					light.DistanceFadeBegin = fadeBegin;
					cache.DistanceFadeBegin = fadeBegin;
					changed = true;
				}
				if (!cache.Applied || MathF.Abs(cache.DistanceFadeLength - fadeLength) > 0.0001f)
				{
					light.DistanceFadeLength = fadeLength;
					cache.DistanceFadeLength = fadeLength;
					changed = true;
				}
			}
			// The cache is a struct copy, so it is written back to the list only when something
			// changed.
			if (changed)
			{
				cache.Applied = true;
				_lightCache[i] = cache;
				// Only position, range or visibility changes are reported as light placement
				// updates.
				if (placeChanged) Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.Light);
			}
		}
		FrameWork.Lap(3, ref lap);
		// Lights-only effects stop before any geometry work.
		if (lightsOnly) return;
		Camera3D? view = camera ?? GetViewport()?.GetCamera3D();
		if (view is null) return;
		EnsureLayerInstances();
		Transform3D eyeTransform = sharedCameraTransform ?? view.GlobalTransform;
		// Camera transform expressed in the node's space; the eye position and its right and up
		// axes are handed to EmitGeometry.
		Transform3D local = CachedGlobalInverse * eyeTransform;
		Vector3 eyeLocal = local.Origin;
		Vector3 right = local.Basis.X.Normalized();
		Vector3 up = local.Basis.Y.Normalized();
		bool fast = Engine_FxFastPaths.Enabled;
		// Without the fast paths, step alphas are also published before emission.
		if (!fast) PublishStepAlpha();
		ArrayMesh? addTarget = Engine_FxSystem.ShouldUseAdditiveMesh(GuestDrawn, _addMesh is not null, Engine_FxAdditiveLayer.Present) ? _addMesh : null;
		// The eye counts as moved once it is more than 0.5 units (0.25 squared) from where
		// geometry was last emitted.
		bool eyeMoved = !_emitted || eyeLocal.DistanceSquaredTo(_emitPos) > 0.25f;
		// With no simulation steps, no rebase, a still eye and unchanged additive and guest state,
		// the last geometry is kept; only layers are woken, alphas published and moving mesh
		// particles re-placed.
		if (_system.LastSteps == 0 && !_system.LastRebased && !eyeMoved && (addTarget is null) == _emitAddNull && GuestDrawn == _emitGuest)
		{
			if (_emitDispActive) AndroidDisplacementGate.WakeEffect(this, CachedGlobalTransform, _dispMesh);
			if (_emitAddActive) Engine_FxAdditiveLayer.NotifyActive();
			if (fast) PublishStepAlphaFast();
			FrameWork.Lap(4, ref lap);
			PlaceMeshParticles(fast);
			FrameWork.Lap(5, ref lap);
			return;
		}
		_emitted = true;
		_emitPos = eyeLocal;
		_emitAddNull = addTarget is null;
		_emitGuest = GuestDrawn;
		// A guest draws this effect, so the node's own main and additive surfaces are emptied.
		if (GuestDrawn)
		{
			if (_emitMainActive && _mesh.GetSurfaceCount() > 0) _mesh.ClearSurfaces();
			if (_emitAddActive && _addMesh is not null && _addMesh.GetSurfaceCount() > 0) _addMesh.ClearSurfaces();
			_emitMainActive = false;
			_emitAddActive = false;
		}
		else if (addTarget is null && _emitAddActive && _addMesh is not null && _addMesh.GetSurfaceCount() > 0)
		{
			_addMesh.ClearSurfaces();
			_emitAddActive = false;
		}
		// The delegate is created once and reused on later emissions.
		_lookupMaterial ??= LookupMaterial;
		FrameWork.Lap(4, ref lap);
		_system.EmitGeometry(_mesh, _lookupMaterial, eyeLocal, right, up, _meshData, _dispMesh, GuestDrawn ? null : addTarget, !GuestDrawn);
		// The lap restarts here, so the interval ending at Lap(5) begins after EmitGeometry.
		lap = Stopwatch.GetTimestamp();
		// The active flags reflect whether each mesh came out with any surface this time.
		_emitMainActive = !GuestDrawn && _mesh.GetSurfaceCount() > 0;
		_emitDispActive = _dispMesh is not null && _dispMesh.GetSurfaceCount() > 0;
		_emitAddActive = !GuestDrawn && addTarget is not null && addTarget.GetSurfaceCount() > 0;
		if (!fast) PublishStepAlpha();
		if (_emitDispActive) AndroidDisplacementGate.WakeEffect(this, CachedGlobalTransform, _dispMesh);
		if (_emitAddActive) Engine_FxAdditiveLayer.NotifyActive();
		if (fast) PublishStepAlphaFast();
		// Mesh particles: each key gets a MultiMesh node, built lazily on first use.
		foreach ((string key, Engine_FxSystem.MeshInstanceData data) in _meshData)
		{
			if (!_meshNodes.TryGetValue(key, out MultiMeshInstance3D? node))
			{
				// Displacement is ensured even when the node cannot be built.
				node = BuildMeshNode(data.MeshPath, data.Displacement);
				if (data.Displacement) Engine_FxDisplacement.Ensure(this);
				if (node is null) continue;
				_meshNodes[key] = node;
				// Displacement nodes are counted rather than parented; EnsureLayerInstances gives
				// them instances on the next Step.
				if (data.Displacement) _dispMeshNodes++;
				else AddChild(node);
			}
			MultiMesh? multi = node.Multimesh;
			if (multi is null) continue;
			int count = data.Instances.Count;
			// Under guest twins, non-displacement mesh particles are hidden when their buffer
			// state changes, and nothing is written.
			if (GuestMeshTwins && !data.Displacement)
			{
				if (MeshBufferStandsDown(key, fast)) multi.VisibleInstanceCount = 0;
				continue;
			}
			// Capacity only grows, to at least 16: 20 instances in a 16-slot MultiMesh grow it to
			// 20, 5 in an empty one grow it to 16.
			int capacity = multi.InstanceCount;
			if (capacity < count)
			{
				capacity = Math.Max(count, 16);
				multi.InstanceCount = capacity;
			}
			multi.VisibleInstanceCount = count;
			// The fast path sends one packed buffer; the slow path sets each instance and drops
			// any buffer record.
			if (fast)
			{
				WriteMeshBuffer(multi, key, data, capacity, count);
			}
			else
			{
				ForgetMeshBuffer(key);
				for (int i = 0; i < count; i++)
				{
					(Transform3D transform, Color colour, Vector4 motion) = data.Instances[i];
					Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.Fx);
					multi.SetInstanceTransform(i, Between(transform, motion));
					multi.SetInstanceColor(i, colour);
				}
			}
		}
		FrameWork.Lap(5, ref lap);
	}
	/// <summary>
	/// Moves a particle back along its last step by the part of the step not yet shown, e.g. motion
	/// (1,0,0) with alpha 0.25 moves the origin back 0.75; W above 0.5 uses the half-rate alpha.
	/// </summary>
	Transform3D Between(Transform3D transform, Vector4 motion)
	{
		if (motion.X == 0f && motion.Y == 0f && motion.Z == 0f) return transform;
		float alpha = motion.W > 0.5f ? _system.StepAlphaHalf : _system.StepAlpha;
		transform.Origin -= new Vector3(motion.X, motion.Y, motion.Z) * (1f - alpha);
		return transform;
	}
	/// <summary>
	/// Between emissions only moving instances are re-placed; instances with zero motion keep their
	/// last written transform.
	/// </summary>
	void PlaceMeshParticles(bool fast = false)
	{
		foreach ((string key, Engine_FxSystem.MeshInstanceData data) in _meshData)
		{
			if (!_meshNodes.TryGetValue(key, out MultiMeshInstance3D? node)) continue;
			MultiMesh? multi = node.Multimesh;
			// When a sent fast-path buffer exists it is patched instead and this per-instance loop
			// is skipped.
			if (multi is null || PlaceFromMeshBuffer(key, data, multi, fast)) continue;
			// Limited to the visible count, since data can hold more instances than were shown at
			// the last emission.
			int count = Math.Min(data.Instances.Count, multi.VisibleInstanceCount);
			for (int i = 0; i < count; i++)
			{
				(Transform3D transform, _, Vector4 motion) = data.Instances[i];
				if (motion.X != 0f || motion.Y != 0f || motion.Z != 0f)
				{
					Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.Fx);
					multi.SetInstanceTransform(i, Between(transform, motion));
				}
			}
		}
	}

	// Frustum planes of each registered view, extracted once per frame.
	static readonly ulong[] _frustumFrame = { ulong.MaxValue, ulong.MaxValue };
	/// <summary>
	/// Camera instance id each plane set was extracted for; a different camera forces
	/// re-extraction.
	/// </summary>
	static readonly ulong[] _frustumCamera = new ulong[2];
	static readonly Camera3D?[] _frustumCameraRef = new Camera3D?[2];
	/// <summary>
	/// Two view slots; cameras beyond the second are never tested.
	/// </summary>
	static readonly Plane[][] _frustum = { new Plane[6], new Plane[6] };
	static readonly Vector3[] _frustumEye = new Vector3[2];
	static int _frustumViewCount;
	/// <summary>
	/// Process frame of the last PrepareFrame; MaxValue until it first runs.
	/// </summary>
	static ulong _driverFrame = ulong.MaxValue;
	/// <summary>
	/// Planes are moved into world space by the camera transform, in the order near, far, left,
	/// top, right, bottom.
	/// </summary>
	static void ExtractFrustumPlanes(Camera3D camera, Plane[] planes)
	{
		Projection projection = camera.GetCameraProjection();
		Transform3D transform = camera.GetCameraTransform();
		planes[0] = transform * projection.GetProjectionPlane(Projection.Planes.Near);
		planes[1] = transform * projection.GetProjectionPlane(Projection.Planes.Far);
		planes[2] = transform * projection.GetProjectionPlane(Projection.Planes.Left);
		planes[3] = transform * projection.GetProjectionPlane(Projection.Planes.Top);
		planes[4] = transform * projection.GetProjectionPlane(Projection.Planes.Right);
		planes[5] = transform * projection.GetProjectionPlane(Projection.Planes.Bottom);
	}
	/// <summary>
	/// Extracts one plane set per registered view for this process frame.
	/// </summary>
	internal static void PrepareFrame(Camera3D? primary) {
		_driverFrame = Engine.GetProcessFrames();
		// Without a camera the prepared view count is zero, so InAnyView takes its slower
		// per-camera path.
		if (primary is null) { _frustumViewCount = 0; return; }
		var cameras = Engine_Views.Cameras(primary);
		int count = Math.Min(cameras.Count, _frustum.Length);
		_frustumViewCount = count;
		for (int i = 0; i < count; i++) {
			Camera3D camera = cameras[i];
			_frustumEye[i] = camera.GlobalPosition;
			ulong instanceId = camera.GetInstanceId();
			// Planes are extracted at most once per frame per slot, and again when the camera in a
			// slot changes.
			if (_driverFrame != _frustumFrame[i] || instanceId != _frustumCamera[i]) {
				ExtractFrustumPlanes(camera, _frustum[i]);
				_frustumFrame[i] = _driverFrame;
				_frustumCamera[i] = instanceId;
				_frustumCameraRef[i] = camera;
			}
		}
	}
	/// <summary>
	/// The plane set of one view, extracted at most once per process frame.
	/// </summary>
	static Plane[] FrameFrustum(Camera3D camera, int view) {
		// Same camera and same frame as PrepareFrame: the prepared planes are returned without
		// extraction.
		if (camera == _frustumCameraRef[view] && _frustumFrame[view] == _driverFrame)
			return _frustum[view];
		ulong frame = Engine.GetProcessFrames();
		ulong id = camera.GetInstanceId();
		if (frame != _frustumFrame[view] || id != _frustumCamera[view]) {
			ExtractFrustumPlanes(camera, _frustum[view]);
			_frustumFrame[view] = frame;
			_frustumCamera[view] = id;
			_frustumCameraRef[view] = camera;
		}
		return _frustum[view];
	}
	/// <summary>
	/// True when the effect is inside any view; farOnly is set when at least one view rejected it
	/// only for distance and none accepted it.
	/// </summary>
	private bool InAnyView(Camera3D primary, Vector3? primaryPos, out bool farOnly) {
		farOnly = false;
		// The prepared planes are used only when the primary camera is the one PrepareFrame put in
		// slot 0.
		if (_frustumViewCount > 0 && ReferenceEquals(primary, _frustumCameraRef[0])) {
			// Fast path: the planes PrepareFrame already extracted this frame.
			for (int v = 0; v < _frustumViewCount; v++) {
				// The caller's camera position, when given, replaces the prepared eye for the
				// primary view.
				Vector3 camPos = v == 0 && primaryPos.HasValue ? primaryPos.Value : _frustumEye[v];
				if (InPreparedView(v, camPos, out bool was))
					{ farOnly = false; return true; }
				farOnly |= was;
			}
			return false;
		}
		var cameras = Engine_Views.Cameras(primary);
		int count = Math.Min(cameras.Count, _frustum.Length);
		for (int v = 0; v < count; v++) {
			Camera3D camera = cameras[v];
			if (InView(camera, v, v == 0 ? primaryPos : null, out bool far))
				{ farOnly = false; return true; }
			farOnly |= far;
		}
		return false;
	}
	/// <summary>
	/// Rejects the origin when it lies more than FreezeRadius on the positive side of any plane,
	/// then rejects it as far beyond the effective freeze distance.
	/// </summary>
	private bool InPreparedView(int view, Vector3 camPos, out bool farOnly) {
		farOnly = false;
		Vector3 pos = CachedGlobalTransform.Origin;
		foreach (Plane plane in _frustum[view]) if (plane.DistanceTo(pos) > FreezeRadius) return false;
		// The distance limit depends on whether the modern lighting model is active.
		float reach = Engine_FxSystem.EffectiveFreezeDistance(Engine_LightingFrame.ModernModel);
		if (pos.DistanceSquaredTo(camPos) > reach * reach) { farOnly = true; return false; }
		return true;
	}
	/// <summary>Returns whether this effect is in view, and whether it was only rejected for being far.</summary>
	private bool InView(Camera3D camera, int view, Vector3? cameraPos, out bool farOnly) {
		farOnly = false;
		Vector3 pos = CachedGlobalTransform.Origin;
		var planes = FrameFrustum(camera, view);
		foreach (Plane plane in planes) if (plane.DistanceTo(pos) > FreezeRadius) return false;
		Vector3 camPos = cameraPos ?? camera.GlobalPosition;
		float reach = Engine_FxSystem.EffectiveFreezeDistance(Engine_LightingFrame.ModernModel);
		if (pos.DistanceSquaredTo(camPos) > reach * reach) { farOnly = true; return false; }
		return true;
	}
	/// <summary>
	/// Frame and position of the last scene-light sample; NaN makes the first call sample.
	/// </summary>
	ulong _litSampledFrame;
	Vector3 _litSampledAt = new Vector3(float.NaN, float.NaN, float.NaN);
	/// <summary>
	/// Last alphas sent by PublishStepAlpha; -1 means none sent yet.
	/// </summary>
	float _publishedAlpha = -1f;
	float _publishedAlphaHalf = -1f;
	readonly float[] _litScratch = new float[3];

	// Cached authored probe SH, folded once and kept; whether a probe exists is re-asked at most every 30 frames.
	readonly float[] _probeBand = new float[3];
	/// <summary>
	/// Null means not yet asked whether the node carries probe_sh metadata.
	/// </summary>
	bool? _hasProbe;
	ulong _probeAskedFrame;
	bool _probeFolded;
	ulong _probeReadFrame;

	private bool HasGeometry => _emitMainActive || _emitAddActive || _emitDispActive;

	/// <summary>
	/// Sets the system's ambient colour, either from a folded probe_sh array on the node or by
	/// sampling scene light at the node's origin.
	/// </summary>
	void ApplyLit() {
		// Effects that do not need scene light skip all of this.
		if (!_system.NeedsSceneLight) return;
		float r = 1f, g = 1f, b = 1f;
		if (_hasProbe != true) {
			// Asked at most every 30 frames, so a probe assigned later is still picked up.
			ulong asked = Engine.GetProcessFrames();
			// Asked every 30 frames while no probe is known, so a probe assigned later is still
			// picked up.
			if (_hasProbe is null || asked - _probeAskedFrame >= 30) {
				_hasProbe = HasMeta("probe_sh");
				_probeAskedFrame = asked;
			}
			if (!_hasProbe.Value) {
				Vector3 p = CachedGlobalTransform.Origin;
				// A sample is reused while the node stays within 1 unit of it and under 30 frames
				// have passed.
				if (_litSampledAt.IsFinite() && p.DistanceSquaredTo(_litSampledAt) < 1f && asked - _litSampledFrame < 30)
					return;
				_litSampledAt = p;
				_litSampledFrame = asked;
				if (Engine_FxSystem.SceneLightAt(p, _litScratch))
					_system.SetAmbient(_litScratch[0], _litScratch[1], _litScratch[2]);
				return;
			}
		}
		if (!_probeFolded) {
			// The fold is done once and kept rather than re-read every frame.
			Variant meta = GetMeta("probe_sh");
			try {
				// Only an array of exactly three Vector4 values is folded; anything else leaves
				// _probeFolded false and is read again next call.
				if (meta.VariantType == Variant.Type.Array) {
					Godot.Collections.Array<Vector4> sh = meta.AsGodotArray<Vector4>();
					if (sh.Count == 3) {
						// Each colour band is dotted with fixed weights on its first and third
						// components, clamped at zero and raised to the power 1.3.
						var basis = new Vector4(0.2820948f, 0f, 0.4886025f, 0f);
						_probeBand[0] = MathF.Pow(MathF.Max(sh[0].Dot(basis), 0f), 1.3f);
						_probeBand[1] = MathF.Pow(MathF.Max(sh[1].Dot(basis), 0f), 1.3f);
						_probeBand[2] = MathF.Pow(MathF.Max(sh[2].Dot(basis), 0f), 1.3f);
						_probeFolded = true;
					}
				}
			} finally { meta.Dispose(); }
		}
		if (_probeFolded) {
			float bandR = _probeBand[0], bandG = _probeBand[1], bandB = _probeBand[2];
			// Folded bands are tinted by the lightmap colour and the scene ambient is added on
			// top.
			LightingFrame? lighting = Engine_SkyEnvironmentNode.Current?.Lighting;
			float[] tint = lighting?.LightmapColour ?? White;
			float ar = 0f, ag = 0f, ab = 0f;
			if (lighting is not null && lighting.HasAmbient) { ar = lighting.AmbientColour[0] * lighting.AmbientEnergy; ag = lighting.AmbientColour[1] * lighting.AmbientEnergy; ab = lighting.AmbientColour[2] * lighting.AmbientEnergy; }
			// Example: band 0.5, tint 1, ambient colour 0.1 at energy 2 gives 0.5 + 0.2 = 0.7.
			r = bandR * tint[0] + ar; g = bandG * tint[1] + ag; b = bandB * tint[2] + ab;
		}
		// If a probe exists but could not be folded, the ambient stays at 1, 1, 1.
		_system.SetAmbient(r, g, b);
	}
	bool _emitted;
	Vector3 _emitPos;
	bool _emitAddNull = true;
	/// <summary>
	/// Last step alphas sent by the fast path: slots 0 and 1 for the main surface, 2 and 3
	/// additive, 4 and 5 displacement. NaN never compares equal, so the first value is always sent.
	/// </summary>
	private readonly float[] _stepSent = { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN };
	public bool HasDetachedParticles => _system.HasDetachedParticles;
	/// <summary>
	/// Resetting every slot to NaN makes the fast path resend all its alphas.
	/// </summary>
	void ForgetStepSent() => Array.Fill(_stepSent, float.NaN);
	/// <summary>
	/// Slow path: sends both alphas to every active target when either moved by 0.001 or more, and
	/// resets the fast-path record.
	/// </summary>
	void PublishStepAlpha() {
		if (!_emitMainActive && !_emitAddActive && !_emitDispActive) return;
		if (_system.AliveCount() == 0) return;
		float a = _system.StepAlpha, ah = _system.StepAlphaHalf;
		ForgetStepSent();
		// Step alphas within 0.001 of the last sent pair are not sent again.
		if (MathF.Abs(a - _publishedAlpha) < 0.001f && MathF.Abs(ah - _publishedAlphaHalf) < 0.001f) return;
		_publishedAlpha = a;
		_publishedAlphaHalf = ah;
		if (_emitMainActive && _surface is { }) {
			_surface.SetInstanceShaderParameter(StepAlphaParam, a);
			_surface.SetInstanceShaderParameter(StepAlphaHalfParam, ah);
		}
		if (_emitAddActive && _addInstance is { }) {
			_addInstance.SetShaderParameter(StepAlphaParam, a);
			_addInstance.SetShaderParameter(StepAlphaHalfParam, ah);
		}
		if (_emitDispActive && _dispInstance is { }) {
			_dispInstance.SetShaderParameter(StepAlphaParam, a);
			_dispInstance.SetShaderParameter(StepAlphaHalfParam, ah);
		}
	}
	/// <summary>
	/// Fast path: sends each alpha only to targets whose motion classes use it, and only when it
	/// differs from the last value sent to that slot.
	/// </summary>
	void PublishStepAlphaFast()
	{
		float a = _system.StepAlpha, ah = _system.StepAlphaHalf;
		// NaN fails the slow path's tolerance test, so the slow path republishes if it runs again.
		_publishedAlpha = float.NaN;
		if (_surface is not null && GodotObject.IsInstanceValid(_surface))
		{
			// Bit 1 marks geometry moving at the full step alpha, bit 2 at the half-rate one.
			int classes = _system.MotionClasses(_mesh);
			if ((classes & 1) != 0 && _stepSent[0] != a)
			{
				_surface.SetInstanceShaderParameter(StepAlphaParam, a);
				_stepSent[0] = a;
			}
			if ((classes & 2) != 0 && _stepSent[1] != ah)
			{
				_surface.SetInstanceShaderParameter(StepAlphaHalfParam, ah);
				_stepSent[1] = ah;
			}
		}
		if (_emitAddActive && _addInstance is not null)
		{
			// A new layer instance has not received any values yet, so its slot pair is reset.
			if (_stepSentAdd != _addInstance.Rid)
			{
				_stepSentAdd = _addInstance.Rid;
				_stepSent[2] = _stepSent[3] = float.NaN;
			}
			PublishLayerStep(_addInstance, _system.MotionClasses(_addMesh), a, ah, 2);
		}
		if (_emitDispActive && _dispInstance is not null)
		{
			if (_stepSentDisp != _dispInstance.Rid)
			{
				_stepSentDisp = _dispInstance.Rid;
				_stepSent[4] = _stepSent[5] = float.NaN;
			}
			PublishLayerStep(_dispInstance, _system.MotionClasses(_dispMesh), a, ah, 4);
		}
	}
	/// <summary>
	/// Writes the full and half alphas into slot and slot + 1 when the class bits ask for them and
	/// the values changed.
	/// </summary>
	void PublishLayerStep(Engine_FxLayerInstance instance, int classes, float alpha, float half, int slot)
	{
		if ((classes & 1) != 0 && _stepSent[slot] != alpha)
		{
			instance.SetShaderParameter(StepAlphaParam, alpha);
			_stepSent[slot] = alpha;
		}
		if ((classes & 2) != 0 && _stepSent[slot + 1] != half)
		{
			instance.SetShaderParameter(StepAlphaHalfParam, half);
			_stepSent[slot + 1] = half;
		}
	}
	bool _emitMainActive, _emitDispActive, _emitAddActive;
	// The layer instance each pair of step slots was last written for.
	Rid _stepSentAdd, _stepSentDisp;
	ArrayMesh? _mesh;
	/// <summary>
	/// Static switch shared by all effects; when set, non-displacement mesh particles are left to a
	/// guest to draw.
	/// </summary>
	public static bool GuestMeshTwins;
	bool _emitGuest;
	MeshInstance3D? _surface;
	/// <summary>How many displacement mesh nodes were built; those draw through layer instances rather than as children.</summary>
	int _dispMeshNodes;
	/// <summary>
	/// Rendering-server instances for the additive and displacement meshes, drawn outside the scene
	/// tree.
	/// </summary>
	Engine_FxLayerInstance? _addInstance, _dispInstance;
	ArrayMesh? _addMesh;
	ArrayMesh? _dispMesh;
	bool _built;
	bool _hasDisplacement;
	bool _hasMeshParticles;
	Func<string, VisualBatchMaterial?>? _lookupMaterial;
	public int DebugAlive => _system.AliveCount();
	string _builtName = string.Empty;
	readonly List<OmniLight3D> _lights = new List<OmniLight3D>();
	readonly List<Node3D> _pieces = new List<Node3D>();
	/// <summary>
	/// Replaces recipe pieces with fresh nodes for the effect, found by hash when the placement has
	/// one, otherwise by name.
	/// </summary>
	void BuildPieces(FxBank bank, FxPlacement placement)
	{
		foreach (Node3D piece in _pieces) if (GodotObject.IsInstanceValid(piece)) piece.QueueFree();
		_pieces.Clear();
		FxEffect? effect = placement.EffectHash != 0 ? bank.FindByHash(placement.EffectHash) : bank.FindByName(_effectName);
		if (effect is null || effect.Pieces is not { Count: > 0 }) return;
		// Example: EffectScale 2 with an effect scale of 1.5 scales each piece by 3; an effect
		// scale of 0.0001 or below counts as 1.
		float scale = EffectScale * (effect.Scale > 0.0001f ? effect.Scale : 1f);
		foreach (Engine_FxRecipePieces.Piece source in effect.Pieces)
		{
			Node3D? node = Engine_FxRecipePieces.Build(source);
			if (node is null) continue;
			if (scale != 1f) node.Scale *= scale;
			AddChild(node);
			_pieces.Add(node);
		}
	}
	public bool DebugBuilt => _built;
	/// <summary>
	/// Forces a rebuild of the current effect even when its name is unchanged.
	/// </summary>
	public void Restart() { _built = false; EnsureBuilt(); }
	/// <summary>
	/// Tears down the previous build's mesh nodes, instances, buffers and lights, then builds the
	/// system, pieces, meshes and lights for the current name.
	/// </summary>
	void EnsureBuilt() {
		if (_built && _builtName == _effectName) return;
		FxBank? bank = _bankOverride ?? SharedBank();
		// Without a bank or a name nothing is torn down, so the previous build stays in place.
		if (bank is null || _effectName.Length == 0) return;
		foreach (MultiMeshInstance3D node in _meshNodes.Values) node.QueueFree();
		foreach (Engine_FxLayerInstance node in _meshInstances.Values) node.Free();
		_meshInstances.Clear(); _meshNodes.Clear();
		_dispMeshNodes = 0;
		_meshData.Clear();
		_meshBuffers.Clear();
		foreach (OmniLight3D light in _lights) light.QueueFree();
		_lights.Clear(); _lightCache.Clear();
		FxPlacement placement = new() { Scale = EffectScale };
		// A name that parses as a hash token is looked up by hash instead of by name.
		if (Engine_BnkFxLoader.TryParseHashToken(_effectName, out uint token)) placement.EffectHash = token; else placement.EffectName = _effectName;
		_system.Build(bank, new[] { placement });
		BuildPieces(bank, placement);
		_hasDisplacement = _system.HasDisplacement;
		_hasMeshParticles = _system.HasMeshParticles;
		// The main surface node and mesh are created once and reused across rebuilds.
		if (_surface is null) {
			_mesh = new ArrayMesh();
			_surface = new MeshInstance3D { Name = "FxSurface", Mesh = _mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 1f };
			AddChild(_surface);
		}
		// The additive and displacement meshes are created once, on the first build that needs
		// them, and kept afterwards.
		if (_addMesh is null && _system.HasAdditive) { _addMesh = new ArrayMesh(); Engine_FxAdditiveLayer.Ensure(this); }
		if (_dispMesh is null && _hasDisplacement) { _dispMesh = new ArrayMesh(); Engine_FxDisplacement.Ensure(this); }
		bool anyHalo = false;
		for (int i = 0; i < _system.LightCount; i++)
		{
			// Each light starts with a default cache entry, so its first Step applies every field.
			var light = new OmniLight3D { Name = $"FxLight_{i}", OmniAttenuation = 1f, LightVolumetricFogEnergy = 0f, ShadowEnabled = false };
			_lights.Add(light); _lightCache.Add(default);
			AddChild(light);
			AndroidFxLightLimit.Track(light);
			uint halo = _system.HaloAt(i);
			// A light joins the halo pass when it has a halo id or when the modern model runs
			// without lean Fx.
			if (halo != 0 || (Engine_LightingFrame.ModernModel && !AndroidLeanModern.Fx))
			{
				Engine_PostFxHalos.Register(light, halo);
				anyHalo = true;
			}
		}
		if (anyHalo) Engine_PostFxHalos.Ensure(this);
		_built = true; _builtName = _effectName;
		_saturationApplied = false;
		// Logged only when the effect resolved nowhere and produced no pieces.
		if (!placement.Resolved && _pieces.Count == 0)
			GD.Print("[fx] effect '" + _effectName + "' not found in bank");
	}
	/// <summary>
	/// Drops only the shared meshes; shaders, textures and materials stay cached.
	/// </summary>
	public static void ClearRegionCaches()
	{
		SharedMeshes.Clear();
	}
	/// <summary>
	/// A cached shader is reused unless it is no longer a valid object; a cached null is returned
	/// as it is.
	/// </summary>
	static Shader? LoadSharedShader(string shaderPath) {
		if (SharedShaders.TryGetValue(shaderPath, out Shader? shared) && (shared is null || GodotObject.IsInstanceValid(shared))) return shared;
		shared = GD.Load<Shader>(shaderPath);
		SharedShaders[shaderPath] = shared;
		return shared;
	}
	/// <summary>
	/// Resolves a material key to a material, reusing this node's own cache, then the shared cache
	/// for unity exposure, and otherwise building a new ShaderMaterial.
	/// </summary>
	VisualBatchMaterial? LookupMaterial(string key) {
		if (Engine_RdHealth.IsDeviceLost) return null;
		if (_materials.TryGetValue(key, out VisualBatchMaterial? instance)) return instance;
		// Shared materials are used only when ExposureScale is within 0.0001 of 1.
		bool exposureUnity = MathF.Abs(ExposureScale - 1f) < 0.0001f && MathF.Abs(0f) < 0.0001f;
		if (exposureUnity && SharedMaterials.TryGetValue(key, out VisualBatchMaterial? shared)
			&& shared.Material is not null && GodotObject.IsInstanceValid(shared.Material))
		{
			_materials[key] = shared;
			return shared;
		}
		long t0 = Stopwatch.GetTimestamp();
		// Key is "texture|mode", followed by optional "sat" and "softN" parts.
		string[] parts = key.Split('|');

		// Example: "smoke|add|sat|soft2.5" gives texture "smoke", mode add, saturation on and
		// softness 2.5, so fx_soft_inv becomes 0.4.
		string tex = parts[0];

		string mode = parts.Length > 1 ? parts[1] : string.Empty;

		bool saturate = false;

		float softness = 0f;

		for (int i = 2; i < parts.Length; i++)

			if (parts[i] == "sat") saturate = true;

			else if (parts[i].StartsWith("soft", StringComparison.Ordinal)) float.TryParse(parts[i].Substring(4),

				NumberStyles.Float, CultureInfo.InvariantCulture, out softness);

		// Three modes count as additive; "addlayer" has its own shader and gets no source-alpha
		// setting.
		bool additive = mode == "add" || mode == "addone" || mode == "addlayer";

		string shaderPath = mode switch { "add" or "addone" => AddShaderPath, "addlayer" => AddLayerShaderPath,
			"mixalpha" => MixAlphaShaderPath, "darken" => DarkenShaderPath,
			"sub" => SubShaderPath, "disp" => DispShaderPath, _ => MixShaderPath };
		Shader? shader = LoadSharedShader(shaderPath);
		// A missing shader yields no material, and nothing is cached for the key.
		if (shader is null) return null;

		ShaderMaterial material = new() { Shader = shader };
		// Saturated materials use an alpha reference of 16 instead of 1.
		material.SetShaderParameter(FxAlphaRefName, saturate ? 16f : 1f);
		material.SetShaderParameter(FxSoftInvName, softness > 0f ? 1f / softness : 0f);
		if (Engine_FxDepthReads.Adoptable(softness, mode))
			Engine_FxDepthReads.Adopt(material, shader, softness > 0f);
		// Darken materials draw before others; every mode except darken and disp gets an exposure
		// parameter scaled by ExposureScale.
		if (mode == "darken")
			material.RenderPriority = -1;
		else if (mode != "disp") material.SetShaderParameter("fx_exposure", 3.3333333f * ExposureScale);
		// Source alpha is 1 for "add" and 0 for "addone".
		if (additive && mode != "addlayer") material.SetShaderParameter(FxSrcAlphaName, mode == "add" ? 1f : 0f);

		// A texture that fails to resolve still leaves a material, just without fx_tex.
		Texture2D? texture = LoadTexture(tex);
		if (texture is not null) material.SetShaderParameter(FxTexName, texture);

		var result = new VisualBatchMaterial { Material = material };
		Engine_SpikeNotes.Since(Engine_SpikeNotes.Kind.FxMaterial, t0);
		_materials[key] = result;
		// Stored in the shared cache only at unity exposure, matching the lookup above.
		if (exposureUnity) SharedMaterials[key] = result;
		return result;
	}
	/// <summary>
	/// Lookup order: shared cache, known misses, the reference directory, a prefetched image, then
	/// the bank's texture files.
	/// </summary>
	static Texture2D? LoadTexture(string name)
	{
		if (SharedTextures.TryGetValue(name, out Texture2D? cached) && GodotObject.IsInstanceValid(cached)) return cached;
		if (MissingTextures.Contains(name)) return null;
		long t0 = Stopwatch.GetTimestamp();
		string leaf = TextureLeaf(name);
		if (ReferenceTextureDirectory.Length > 0)
		{
			// A reference file is found by leaf name, with ".tex" appended when missing.
			string reference = Path.Combine(ReferenceTextureDirectory, leaf.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) ? leaf : leaf + ".tex");
			if (File.Exists(reference))
			{
				ImageTexture? referenceTexture = Engine_TexImage.TryCreateTexture(File.ReadAllBytes(reference), out _);
				// Reference textures are returned without being cached, so each lookup reads the
				// file again.
				if (referenceTexture is not null) return referenceTexture;
			}
		}
		if (PrefetchedImages.TryTake(name, out Image prefetched))
		{
			// The image is disposed after upload; the uploaded texture alone is cached.
			Image? image = TakePrefetched(name, prefetched);
			if (image is not null)
			{
				try
				{
					ImageTexture uploaded = Engine_TextureUpload.CreateTexture(image, false);
					SharedTextures[name] = uploaded;
					Engine_SpikeNotes.Since(Engine_SpikeNotes.Kind.FxTexture, t0);
					return uploaded;
				}
				finally { image.Dispose(); }
			}
		}
		byte[]? bytes = ReadTextureBytes(name, leaf);
		Texture2D? texture = bytes is not null ? Engine_TexImage.TryCreateTexture(bytes, out _) : null;
		// Marked loaded in the prefetch store whether or not the texture resolved.
		PrefetchedImages.MarkLoaded(name);
		Engine_SpikeNotes.Since(Engine_SpikeNotes.Kind.FxTexture, t0);
		if (texture is not null)
		{
			SharedTextures[name] = texture;
			return texture;
		}
		// Recorded as missing so later lookups return null at once.
		MissingTextures.Add(name);
		GD.Print("[fx] texture '" + name + "' unresolved");
		return null;
	}
	/// <summary>
	/// Example: "fx\\fire\\spark.tex" becomes "spark.tex"; a name without slashes is returned
	/// unchanged.
	/// </summary>
	static string TextureLeaf(string name)
	{
		string path = name.Replace('\\', '/');
		int slash = path.LastIndexOf('/');
		return slash < 0 ? path : path.Substring(slash + 1);
	}
	/// <summary>
	/// Each candidate is read through the loader as written, then with a "data/" prefix.
	/// </summary>
	static byte[]? ReadTextureBytes(string name, string leaf)
	{
		foreach (string candidate in new[] { TextureFolder + leaf, name.Replace('\\', '/') })
		{
			byte[]? bytes = Engine_BnkMeshLoader.ReadBytes(candidate) ?? Engine_BnkMeshLoader.ReadBytes("data/" + candidate);
			if (bytes is not null) return bytes;
		}
		return null;
	}
	static bool ReadPrefetchPrepares()
	{
		try
		{
			return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "fx_prefetch_prepare", false);
		}
		catch (Exception)
		{
			return false;
		}
	}
	static string PrefetchDirectory => Path.Combine(Engine_Title.Active.CacheDirectory, "fx");
	/// <summary>
	/// Deletes stale files in disk mode only; file system errors are swallowed.
	/// </summary>
	static void PurgeStalePrefetchFiles()
	{
		if (!PrefetchToDisk.Value) return;
		try
		{
			if (!Directory.Exists(PrefetchDirectory)) return;
			foreach (string file in Directory.EnumerateFiles(PrefetchDirectory))
				if (Engine_FxPrefetchFiles.IsStale(Path.GetFileName(file), PrefetchStamp))
					File.Delete(file);
		}
		catch (Exception)
		{
		}
	}
	/// <summary>
	/// Returns null when disk parking is off or the upload target is not ASTC 4x4. Otherwise it
	/// writes a prepared ASTC file if none exists and returns an empty Image as the marker. When
	/// the write fails it returns the prepared image instead. It takes ownership of image.
	/// </summary>
	static Image? KeepPrefetchOnDisk(string name, byte[] bytes, Image image, out bool prepared)
	{
		prepared = false;
		if (!PrefetchToDisk.Value) return null;
		Image.Format format = image.GetFormat();
		if (Engine_TextureUpload.Policy.Target(format) != Image.Format.Astc4X4) return null;
		int width = image.GetWidth();
		int height = image.GetHeight();
		bool mipmaps = image.HasMipmaps();
		// The file name carries the bytes' SHA-256, format, size, mip flag and stamp, so identical
		// textures share one file.
		string path = Path.Combine(PrefetchDirectory, Engine_FxPrefetchFiles.FileName(Engine_Hash.Sha256(bytes), (int)format, width, height, mipmaps, PrefetchStamp));
		if (!File.Exists(path))
		{
			Image ready = Engine_TextureUpload.PrepareAhead(image);
			bool written = ready.GetFormat() == Image.Format.Astc4X4 && Engine_PreparedImageFile.TryWrite(path, width, height, (int)Image.Format.Astc4X4, mipmaps, ready.GetData());
			// prepared reports whether PrepareAhead returned a new image.
			if (!ReferenceEquals(ready, image)) prepared = true;
			if (!written)
			{
				// On a failed write the original is disposed only when a separate prepared image
				// is returned instead.
				if (!ReferenceEquals(ready, image)) image.Dispose();
				return ready;
			}
			if (!ReferenceEquals(ready, image)) ready.Dispose();
		}
		image.Dispose();
		lock (PrefetchFiles) PrefetchFiles[name] = (path, width, height, mipmaps);
		// An empty Image tells TakePrefetched to load the prepared data from the recorded file.
		return new Image();
	}
	/// <summary>
	/// Returns a prefetched image as it is, or reads the parked file for the empty marker; the file
	/// entry is removed whether or not the read works.
	/// </summary>
	static Image? TakePrefetched(string name, Image prefetched)
	{
		if (!prefetched.IsEmpty()) return prefetched;
		prefetched.Dispose();
		(string Path, int Width, int Height, bool Mipmaps) file;
		lock (PrefetchFiles)
		{
			if (!PrefetchFiles.Remove(name, out file)) return null;
		}
		byte[]? data = Engine_PreparedImageFile.TryRead(file.Path, file.Width, file.Height, (int)Image.Format.Astc4X4, file.Mipmaps);
		if (data is null) return null;
		var image = new Image();
		image.SetData(file.Width, file.Height, file.Mipmaps, Image.Format.Astc4X4, data);
		if (!image.IsEmpty()) return image;
		image.Dispose();
		return null;
	}
	/// <summary>
	/// Starts at most one background thread that decodes the bank's effect textures and offers them
	/// to the prefetch store.
	/// </summary>
	public static void PrefetchTextures()
	{
		// No prefetching while a reference texture directory is set, since LoadTexture reads those
		// first.
		if (ReferenceTextureDirectory.Length > 0) return;
		FxBank? bank = SharedBank();
		if (bank is null) return;
		if (Interlocked.Exchange(ref _prefetchStarted, 1) == 1) return;
		List<string> names = Engine_FxTexturePrefetch.Names(bank);
		bool prepare = PrefetchPrepares;
		// Names already loaded or known missing are marked at once so the thread skips them.
		foreach (string name in names)
			if (SharedTextures.ContainsKey(name) || MissingTextures.Contains(name)) PrefetchedImages.MarkLoaded(name);
		// A background thread at below-normal priority, so it does not keep the process alive or
		// compete with the main thread.
		new Thread(() =>
		{
			long t0 = Stopwatch.GetTimestamp();
			PurgeStalePrefetchFiles();
			int offered = 0, preparedCount = 0, unresolved = 0;
			long waitingBytes = 0;
			foreach (string name in names)
			{
				if (!PrefetchedImages.Wanted(name)) continue;
				try
				{
					byte[]? bytes = ReadTextureBytes(name, TextureLeaf(name));
					Image? image = bytes is null ? null : Engine_TexImage.TryCreateImage(bytes, out _);
					if (image is null || image.IsEmpty()) { unresolved++; continue; }
					if (prepare)
					{
						// In disk mode kept may be the empty marker; otherwise the image is
						// prepared in memory.
						Image? kept = KeepPrefetchOnDisk(name, bytes!, image, out _);
						Image ready = kept ?? Engine_TextureUpload.PrepareAhead(image);
						if (!ReferenceEquals(ready, image))
						{
							// The decoded original is disposed only when it was not already handed
							// to KeepPrefetchOnDisk.
							if (kept is null) image.Dispose();
							image = ready;
							preparedCount++;
						}
					}
					// Offered images are counted toward the decoded memory waiting in the store.
					if (PrefetchedImages.Offer(name, image))
					{
						offered++;
						waitingBytes += image.GetDataSize();
					}
				}
				catch (Exception e)
				{
					unresolved++;
					GD.PushWarning("[fx] prefetch of texture '" + name + "' failed: " + e.Message);
				}
			}
			double ms = (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency;
			GD.Print($"[fx] prefetched {offered} of {names.Count} effect texture(s) off-thread in {ms:0} ms, {waitingBytes / 1048576.0:0.0} MB decoded and waiting, {unresolved} unresolved" +
				(prepare ? $", {preparedCount} prepared for upload (fx_prefetch_prepare)" : string.Empty));
		}) { IsBackground = true, Name = "peldelix-fx-prefetch", Priority = ThreadPriority.BelowNormal }.Start();
	}
	/// <summary>
	/// Builds a MultiMesh node around a shared mesh loaded from its path; displacement nodes get
	/// the mesh displacement shader and DispLayer.
	/// </summary>
	static MultiMeshInstance3D? BuildMeshNode(string meshPath, bool displacement = false)
	{
		string path = meshPath.Replace('\\', '/');
		// A cached null means the mesh failed before, so null is returned without reading again.
		if (!SharedMeshes.TryGetValue(path, out ArrayMesh? mesh) || (mesh is not null && !GodotObject.IsInstanceValid(mesh)))
		{
			byte[]? bytes = Engine_BnkMeshLoader.ReadBytes(path) ?? Engine_BnkMeshLoader.ReadBytes("data/" + path);
			if (bytes is null)
			{
				SharedMeshes[path] = null;
				GD.Print("[fx] mesh '" + meshPath + "' unresolved");
				return null;
			}
			mesh = Engine_MdlMesh.TryCreateMesh(bytes, path, out string error, out _);
			SharedMeshes[path] = mesh;
			if (mesh is null)
			{
				GD.Print("[fx] mesh '" + meshPath + "' failed: " + error);
				return null;
			}
		}
		if (mesh is null) return null;
		// Starts with 16 slots and none visible; Step grows the capacity as instances arrive.
		var multi = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true, Mesh = mesh, InstanceCount = 16, VisibleInstanceCount = 0 };
		var node = new MultiMeshInstance3D { Name = "FxMesh_" + Path.GetFileNameWithoutExtension(path), Multimesh = multi, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 1f };
		if (displacement)
		{
			var material = new ShaderMaterial { Shader = LoadSharedShader(MeshDispShaderPath) };
			// The albedo is taken from the mesh's first surface material parameter, or from the
			// classic material helper.
			if (mesh.GetSurfaceCount() > 0 && mesh.SurfaceGetMaterial(0) is ShaderMaterial source)
			{
				Texture2D? albedo = source.GetShaderParameter(AlbedoTexName).As<Texture2D>() ?? Engine_ClassicMaterial.Albedo(source);
				if (albedo is not null) material.SetShaderParameter(AlbedoTexName, albedo);
			}
			node.MaterialOverride = material;
			// Putting the node on DispLayer is how EnsureLayerInstances recognises it.
			node.Layers = DispLayer;
		}
		return node;
	}
	public int DebugSpawned => _system.TotalSpawned;
	public int DebugSurfaces => _mesh?.GetSurfaceCount() ?? -1;
	public int DebugAddSurfaces => _addMesh?.GetSurfaceCount() ?? -1;
	public int DebugDispSurfaces => _dispMesh?.GetSurfaceCount() ?? -1;
	public (int, int, int, int) DebugCensus => _system.Census();
	public string DebugEmitterSpread() => _system.DebugEmitterSpread();
	/// <summary>Vertex count, bounds, mean and max alpha and luma per buffer.</summary>
	public string DebugSurfaceStats()
	{
		var parts = new List<string>();
		foreach ((string name, ArrayMesh? mesh) in new[] { ("main", _mesh), ("add", _addMesh), ("disp", _dispMesh) })
		{
			if (mesh is null || mesh.GetSurfaceCount() == 0) { parts.Add(name + ": none"); continue; }
			Godot.Collections.Array arr = Engine_ServerSyncs.SurfaceArrays(mesh, 0);
			Vector3[] verts = arr[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			// Colours are read as RGBA float quads from the Custom1 array.
			float[] colors = arr[(int)Mesh.ArrayType.Custom1].AsFloat32Array();
			if (verts.Length == 0) { parts.Add(name + ": 0 vertices"); continue; }
			var bounds = new Aabb(verts[0], Vector3.Zero);
			float alphaSum = 0f, alphaMax = 0f, lumaSum = 0f, lumaMax = 0f;
			for (int i = 0; i < verts.Length; i++) bounds = bounds.Expand(verts[i]);
			int count = colors.Length / 4;
			for (int i = 0; i < count; i++)
			{
				float r = colors[i * 4], g = colors[i * 4 + 1], b = colors[i * 4 + 2], a = colors[i * 4 + 3];
				alphaSum += a; alphaMax = Math.Max(alphaMax, a);
				float luma = (r + g + b) / 3f; lumaSum += luma; lumaMax = Math.Max(lumaMax, luma);
			}
			// At least 1 so an empty colour array does not divide by zero.
			int n = Math.Max(1, count);
			parts.Add($"{name}: {verts.Length} vertices, box {bounds.Position} size {bounds.Size}, alpha mean {alphaSum / n:0.###} max {alphaMax:0.###}, luma mean {lumaSum / n:0.###} max {lumaMax:0.###}");
		}
		return string.Join(" | ", parts);
	}
	readonly Engine_FxSystem _system = new();
	readonly Dictionary<string, VisualBatchMaterial> _materials = new();
	readonly Dictionary<string, Engine_FxSystem.MeshInstanceData> _meshData = new();
	readonly Dictionary<string, MultiMeshInstance3D> _meshNodes = new();
	readonly Dictionary<string, Engine_FxLayerInstance> _meshInstances = new();
	/// <summary>
	/// Packed fast-path instance buffers, one per mesh particle key.
	/// </summary>
	readonly Dictionary<string, MeshBuffer> _meshBuffers = new();
	readonly List<FxLightCache> _lightCache = new List<FxLightCache>();

	/// <summary>
	/// Returns the buffer for a key, creating an empty one on first use.
	/// </summary>
	MeshBuffer MeshBufferOf(string path)
	{
		if (!_meshBuffers.TryGetValue(path, out MeshBuffer? buffer))
		{
			buffer = new MeshBuffer();
			_meshBuffers[path] = buffer;
		}
		return buffer;
	}
	/// <summary>
	/// Reports a change on the slow path every time and on the fast path only when the buffer was
	/// not already at zero visible; the buffer then records 0 (fast) or -1 (slow).
	/// </summary>
	bool MeshBufferStandsDown(string path, bool fast)
	{
		MeshBuffer buffer = MeshBufferOf(path);
		bool changed = !fast || buffer.Visible != 0;
		buffer.Visible = fast ? 0 : -1;
		buffer.Sent = false;
		return changed;
	}
	/// <summary>
	/// Marks the buffer unused, so PlaceFromMeshBuffer falls back to per-instance updates.
	/// </summary>
	void ForgetMeshBuffer(string path)
	{
		MeshBuffer buffer = MeshBufferOf(path);
		buffer.Visible = -1;
		buffer.Sent = false;
	}
	/// <summary>
	/// Packs 16 floats per instance, transform and colour, into a reused array and sends it in one
	/// call.
	/// </summary>
	void WriteMeshBuffer(MultiMesh multi, string path, Engine_FxSystem.MeshInstanceData data, int capacity, int count)
	{
		MeshBuffer buffer = MeshBufferOf(path);
		int length = capacity * 16;
		// Reallocated only when the capacity changes, e.g. 20 slots need 320 floats.
		if (buffer.Data.Length != length) buffer.Data = new float[length];
		buffer.Visible = count;
		buffer.Sent = false;
		// An empty count records the state without sending anything.
		if (count == 0) return;
		Span<float> span = buffer.Data;
		for (int i = 0; i < count; i++)
		{
			(Transform3D transform, Color colour, Vector4 motion) = data.Instances[i];
			Transform3D placed = Between(transform, motion);
			Engine_FxFastPaths.WriteInstance(span, i, in placed, colour);
		}
		// Slots past count are filled by FillTail before the whole buffer is sent.
		Engine_FxFastPaths.FillTail(span, count);
		Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.Fx);
		RenderingServer.MultimeshSetBuffer(multi.GetRid(), span);
		buffer.Sent = true;
	}
	/// <summary>
	/// Patches only moving transforms in a previously sent buffer and resends it; returns false
	/// when no sent buffer exists, marking any stale one as not sent.
	/// </summary>
	bool PlaceFromMeshBuffer(string path, Engine_FxSystem.MeshInstanceData data, MultiMesh multi, bool fast)
	{
		if (fast && _meshBuffers.TryGetValue(path, out MeshBuffer? buffer) && buffer.Sent)
		{
			Span<float> span = buffer.Data;
			int count = Math.Min(data.Instances.Count, buffer.Visible);
			bool moved = false;
			for (int i = 0; i < count; i++)
			{
				(Transform3D transform, _, Vector4 motion) = data.Instances[i];
				if (motion.X != 0f || motion.Y != 0f || motion.Z != 0f)
				{
					Transform3D placed = Between(transform, motion);
					Engine_FxFastPaths.WriteTransform(span, i, in placed);
					moved = true;
				}
			}
			if (moved)
			{
				Engine_FxFastPaths.FillTail(span, buffer.Visible);
				Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.Fx);
				RenderingServer.MultimeshSetBuffer(multi.GetRid(), span);
			}
			return true;
		}
		if (_meshBuffers.TryGetValue(path, out MeshBuffer? stale)) stale.Sent = false;
		return false;
	}

	sealed class MeshBuffer
	{
		public bool Sent;
		public float[] Data = Array.Empty<float>();
		/// <summary>
		/// -1 means the buffer is not in fast-path use; otherwise it is the instance count last
		/// packed.
		/// </summary>
		public int Visible = -1;
	}

	/// <summary>
	/// Last values written to one effect light, so Step can skip unchanged property writes.
	/// </summary>
	struct FxLightCache
	{
		public bool Applied;
		public bool Visible;
		public Vector3 Position;
		public float OmniRange;
		public Color Colour;
		public float LightEnergy;
		public bool DistanceFadeEnabled;
		public float DistanceFadeBegin;
		public float DistanceFadeLength;
	}
}
