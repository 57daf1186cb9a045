using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Game;
using Peldelix.Core;
using Peldelix.AndroidRuntime;
using Peldelix.Lighting;

namespace Peldelix.Models;

public static class Engine_ShaderSpecialisation
{
	public const string ShadowlessKey = "lite_shadowless";
	public const string BakeVariantsKey = "lite_bake_variants";
	public const string MaterialFoldsKey = "lite_material_folds";
	public const string MaterialFoldsLowRamKey = "lite_material_folds_low_ram";
	public const string TerrainSingleFetchKey = "lite_terrain_single_fetch";
	public const string VegetationFoldsKey = "lite_vegetation_folds";
	public const string TerrainBitLoopKey = "lite_terrain_bit_loop";
	public const string TerrainMaxLayersKey = "lite_terrain_max_layers";
	public const string TerrainMinWeightKey = "lite_terrain_min_weight";
	public const string TerrainCliffSharpnessKey = "lite_terrain_cliff_sharpness";
	public const string TerrainTrilinearKey = "lite_terrain_trilinear";
	public const string TerrainVertexFogKey = "lite_terrain_vertex_fog";

	public const int TerrainMaxLayersCap = 4;

	public enum FoldScope
	{
		Off,
		Const,
		Normal,
		All
	}

	readonly record struct Keys(
		bool Shadowless,
		bool BakeVariants,
		FoldScope Folds,
		bool TerrainSingleFetch,
		bool VegetationFolds = false,
		TerrainLevers Terrain = default);

	public readonly record struct TerrainLevers(
		bool BitLoop,
		int MaxLayers,
		double MinWeight,
		double CliffSharpness,
		bool Trilinear,
		bool VertexFog);

	// Read once for this run; a change needs a relaunch
	private static readonly Lazy<Keys> Read = new(ReadKeys);

	private static Keys ReadKeys()
	{
		// Outside the lite tier every switch reads as off, and the default terrain levers have
		// BitLoop false. ReadTerrainLevers instead defaults BitLoop to true.
		if (!Engine_ShaderVariant.Lite)
			return default;

		// Any failure while reading the config also yields all-off keys. Lazy caches that result
		// for the rest of the run.
		try
		{
			IReadOnlyDictionary<string, string> values = Engine_PeldelixConfig.Read(out _);
			Keys keys = new(
				Shadowless: Engine_PeldelixConfig.Bool(values, ShadowlessKey, false),
				BakeVariants: Engine_PeldelixConfig.Bool(values, BakeVariantsKey, false),
				Folds: Engine_PeldelixConfig.Bool(values, MaterialFoldsKey, false)
					? AndroidMemoryRelease.LowRamMode
						? ParseFoldScope(Engine_PeldelixConfig.String(values, MaterialFoldsLowRamKey, "all"))
						: FoldScope.All
					: FoldScope.Off,
				TerrainSingleFetch: Engine_PeldelixConfig.Bool(values, TerrainSingleFetchKey, false),
				VegetationFolds: Engine_PeldelixConfig.Bool(values, VegetationFoldsKey, false),
				Terrain: ReadTerrainLevers(values));

			GD.Print($"[shader] specialisations: {ShadowlessKey}={keys.Shadowless}, {BakeVariantsKey}={keys.BakeVariants}, {MaterialFoldsKey}={keys.Folds != FoldScope.Off} ({keys.Folds}), {TerrainSingleFetchKey}={keys.TerrainSingleFetch}, {VegetationFoldsKey}={keys.VegetationFolds}, " +
				$"ground {keys.Terrain} (relaunch to change)");

			return keys;
		}
		catch
		{
			return default;
		}
	}

	sealed class Built
	{
		public required string Path;
		public required string Source;
		public required string[] Defines;
		public required Shader Shader;
	}

	static readonly object Gate = new();
	/// <summary>
	/// The weak table maps both LoadFile and Load builds back to their source path and defines,
	/// without keeping a shader alive by itself.
	/// </summary>
	static readonly ConditionalWeakTable<Shader, Built> ByShader = new();
	static readonly Dictionary<string, Shader> LiteBuilds = new(StringComparer.Ordinal);
	static readonly Dictionary<string, Built> ByKey = new(StringComparer.Ordinal);

	static readonly Regex RenderMode = new(@"(?m)^(\s*render_mode\s+[^;]*);", RegexOptions.CultureInvariant);
	static readonly Regex Include = new(@"(?m)^\s*#include\b", RegexOptions.CultureInvariant);

	/// <summary>
	/// Godot.Load() of a .shader returns ONE shared Shader per resource path -
	/// setting .Code on it re-specialises every other user. Lite builds must
	/// clone first.
	/// </summary>
	public static Shader LoadFile(string path)
	{
		bool mobile = Engine_ShaderVariant.IsBuild(path);
		if (!mobile && !Engine_ShaderVariant.ShouldComposeModernDirect(path))
			return GD.Load<Shader>(path);

		lock (Gate)
		{
			// Checked again under the gate after composing, because composing happens outside it
			// and a racing thread may have filed the same path. The loser's text is dropped.
			if (LiteBuilds.TryGetValue(path, out Shader? existing))
				return existing;
		}

		// A missing wrapper caches nothing, so a later call tries again.
		if (GD.Load<Shader>(Engine_ShaderVariant.FullPathOf(path)) is not { } wrapper)
			return null!;

		string code = mobile
			? Engine_ShaderVariant.Compose(wrapper.Code, path)
			: Engine_ShaderVariant.ComposeModernDirect(wrapper.Code);

		lock (Gate)
		{
			if (LiteBuilds.TryGetValue(path, out Shader? raced))
				return raced;

			var shader = new Shader { Code = code };
			LiteBuilds[path] = shader;
			// A LoadFile build records no defines, so With on it starts from an empty set.
			ByShader.Add(shader, new Built
			{
				Path = path,
				Source = code,
				Defines = [],
				Shader = shader
			});
			return shader;
		}
	}

	/// <summary>
	/// The source path of a lite build (unchanged for anything else) - callers
	/// that reason per shader family keep working whatever the build applied.
	/// </summary>
	public static string PathOf(Shader? shader)
	{
		if (shader == null)
			return string.Empty;

		return ByShader.TryGetValue(shader, out Built? value)
			? value.Path
			: shader.ResourcePath;
	}

	public static IReadOnlyList<string> DefinesOf(Shader? shader)
	{
		return shader != null && ByShader.TryGetValue(shader, out Built? value)
			? value.Defines
			: [];
	}

	public static bool Any =>
		Read.Value.Shadowless ||
		MaterialFolds ||
		Read.Value.TerrainSingleFetch ||
		Read.Value.VegetationFolds ||
		AndroidCharacterCull.On ||
		AndroidCharacterShading.On.Any ||
		AndroidVertexLitProps.On ||
		AndroidFlatCutouts.On ||
		AndroidFlatCutouts.SwayingOn ||
		AndroidCutoutPrepass.On;

	public static bool VegetationFolds => Read.Value.VegetationFolds;

	/// <summary>
	/// The spec_vars defines for a vegetation wrapper.
	/// </summary>
	public static string[] VegetationDefines(bool foliage, bool grass, bool foliageNormals, bool tree)
	{
		// Each of the three flags always emits one of a pair. The result is three defines, or four
		// with tree.
		List<string> defines = new(4)
		{
			foliage ? "FABLE_SPEC_FOLIAGE" : "FABLE_SPEC_NOT_FOLIAGE",
			grass ? "FABLE_SPEC_GRASS" : "FABLE_SPEC_NOT_GRASS",
			foliageNormals ? "FABLE_SPEC_FOLIAGE_NORMALS" : "FABLE_SPEC_NO_FOLIAGE_NORMALS"
		};

		if (tree)
			defines.Add("FABLE_SPEC_TREE_NO_TRANSFER");

		return [.. defines];
	}

	public static string[] TerrainDefines => TerrainLeverDefines(Read.Value.TerrainSingleFetch, Read.Value.Terrain);

	public static TerrainLevers ReadTerrainLevers(IReadOnlyDictionary<string, string> values)
	{
		// An out-of-range layer CAP is read as unset, never clamped.
		int layers = Engine_PeldelixConfig.Int(values, TerrainMaxLayersKey, 0);
		double minWeight = Engine_PeldelixConfig.Float(values, TerrainMinWeightKey, 0f);
		double cliff = Engine_PeldelixConfig.Float(values, TerrainCliffSharpnessKey, 0f);

		// An over-large weight or sharpness is clamped, never ignored.
		return new TerrainLevers(
			BitLoop: Engine_PeldelixConfig.Bool(values, TerrainBitLoopKey, true),
			MaxLayers: layers is >= 1 and < TerrainMaxLayersCap + 1 ? layers : 0,
			MinWeight: minWeight > 0d ? System.Math.Min(minWeight, 0.5d) : 0d,
			CliffSharpness: cliff > 0d ? System.Math.Min(cliff, 0.45d) : 0d,
			Trilinear: Engine_PeldelixConfig.Bool(values, TerrainTrilinearKey, false),
			VertexFog: Engine_PeldelixConfig.Bool(values, TerrainVertexFogKey, false));
	}

	/// <summary>
	/// The lite_terrain_* spec_vars defines. A defaulted lever emits nothing.
	/// </summary>
	public static string[] TerrainLeverDefines(bool singleFetch, TerrainLevers levers)
	{
		List<string> defines = new(10);
		if (singleFetch)
			defines.Add("FABLE_SPEC_TERRAIN_ONE_SAMPLE");

		if (levers.BitLoop)
			defines.Add("FABLE_LITE_TERRAIN_BIT_LOOP");

		if (levers.MaxLayers > 0)
		{
			defines.Add("FABLE_LITE_TERRAIN_MAX_LAYERS");
			// Emitted as a name and a value, so the shader receives "#define
			// FABLE_LITE_TERRAIN_MAX_LAYERS_VALUE 3".
			defines.Add("FABLE_LITE_TERRAIN_MAX_LAYERS_VALUE " + levers.MaxLayers.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		if (levers.MinWeight > 0d)
		{
			defines.Add("FABLE_LITE_TERRAIN_MIN_WEIGHT");
			defines.Add("FABLE_LITE_TERRAIN_MIN_WEIGHT_VALUE " + ShaderFloat(levers.MinWeight));
		}

		if (levers.CliffSharpness > 0d)
		{
			defines.Add("FABLE_LITE_TERRAIN_CLIFF_SHARP");
			defines.Add("FABLE_LITE_TERRAIN_CLIFF_SHARP_VALUE " + ShaderFloat(levers.CliffSharpness));
		}

		if (levers.Trilinear)
			defines.Add("FABLE_LITE_TERRAIN_TRILINEAR");

		if (levers.VertexFog)
			defines.Add("FABLE_LITE_TERRAIN_VERTEX_FOG");

		return [.. defines];
	}

	/// <summary>
	/// A LOCALE-INVARIANT shader float: the define TEXT keys the compile cache,
	/// so a comma decimal separator would invent a second cache entry per locale.
	/// </summary>
	static string ShaderFloat(double value)
	{
		// There is always a decimal point and at most six decimals. For example, 1 gives "1.0" and
		// 0.1234567 gives "0.123457".
		return value.ToString("0.0#####", System.Globalization.CultureInfo.InvariantCulture);
	}

	public static bool MaterialFolds => Read.Value.Folds != FoldScope.Off;

	public static FoldScope MaterialFoldScope => Read.Value.Folds;

	/// <summary>
	/// The spec_vars defines for the combining socket's Fable-owned core.
	/// </summary>
	public static string[] FoldDefines(bool pbr, bool orm, bool emission, bool premultiplied, bool normalMap, bool grassBend)
	{
		List<string> defines = new(6);
		if (!pbr)
			defines.Add("FABLE_SPEC_NOT_PBR");

		if (!orm)
			defines.Add("FABLE_SPEC_NO_ORM");

		if (!emission)
			defines.Add("FABLE_SPEC_NO_EMISSION");

		if (!premultiplied)
			defines.Add("FABLE_SPEC_NOT_PREMULTIPLIED");

		if (!normalMap)
			defines.Add("FABLE_SPEC_NO_NORMAL_MAP");

		if (!grassBend)
			defines.Add("FABLE_SPEC_NO_GRASS_BEND");

		return [.. defines];
	}

	public static FoldScope ParseFoldScope(string value)
	{
		// Quotes and case are ignored, and any unrecognised word, including "normal", means
		// Normal. For example, "\"ALL\"" gives All.
		return value.Trim().Trim('"').ToLowerInvariant() switch
		{
			"off" => FoldScope.Off,
			"const" => FoldScope.Const,
			"all" => FoldScope.All,
			_ => FoldScope.Normal
		};
	}

	/// <summary>
	/// Applies the lite_material_folds_low_ram scope: All keeps every fold, Off keeps none,
	/// and the narrower scopes keep only the folds listed for them.
	/// </summary>
	public static string[] ScopeFolds(FoldScope scope, string path, string[] folds)
	{
		if (scope == FoldScope.All)
			return folds;

		List<string> kept = new(folds.Length);
		foreach (string define in folds)
		{
			// Off keeps nothing. Const keeps the PBR and ORM folds plus the path-dependent
			// premultiply and grass-bend folds. Normal adds the normal-map fold. The emission fold
			// is kept only under All.
			bool keep = scope != FoldScope.Off && define switch
			{
				"FABLE_SPEC_NOT_PBR" or "FABLE_SPEC_NO_ORM" => true,
				"FABLE_SPEC_NO_NORMAL_MAP" => scope == FoldScope.Normal,
				// A vegetation wrapper stays on the full premultiply.
				"FABLE_SPEC_NOT_PREMULTIPLIED" => !Engine_ShaderVariant.DrawsVegetation(path),
				"FABLE_SPEC_NO_GRASS_BEND" => !Engine_ShaderVariant.DrawsGrass(path),
				_ => false
			};

			if (keep)
				kept.Add(define);
		}

		return [.. kept];
	}

	public static bool BakeVariants => Read.Value.BakeVariants;

	/// <summary>
	/// A lite shader with its defines applied. An empty define set is the plain
	/// build, so defines may be applied unconditionally. Lite builds are cached
	/// by path and defines.
	///
	/// file: the caller's already-decided instance (carries its own defines).
	/// </summary>
	public static Shader Load(string path, IEnumerable<string>? defines = null, Shader? file = null)
	{
		// Process-wide defines are removed, so they never split the cache key or reach a build's
		// recorded defines.
		string[] specific = System.Array.FindAll(Normalise(defines), d => !Engine_ShaderVariant.ProcessWide(d));
		bool shadowless = Shadowless;
		// While shadowless, even an empty define set goes through ByKey, so Restore can later
		// rebuild it with shadows.
		if (specific.Length == 0 && !shadowless)
			return file ?? LoadFile(path);

		// Normalise sorts and dedupes, so ["B","A","A"] and ["A","B"] share the key "path\nA\nB".
		string key = path + "\n" + string.Join("\n", specific);
		lock (Gate)
		{
			if (ByKey.TryGetValue(key, out Built? value))
				return value.Shader;
		}

		file ??= LoadFile(path);
		if (file == null)
			return null!;

		string source = file.Code;
		lock (Gate)
		{
			// The file is loaded outside the gate, so a racing thread may have
			// filed the same build meanwhile.
			if (ByKey.TryGetValue(key, out Built? raced))
				return raced.Shader;

			// The field is read inside the gate, not the earlier local. A build filed after
			// Restore's snapshot therefore composes with shadows, and one filed before it is in
			// the snapshot.
			var shader = new Shader { Code = Compose(source, specific, _shadowless ?? false) };
			var built = new Built
			{
				Path = path,
				Source = source,
				Defines = specific,
				Shader = shader
			};
			ByKey[key] = built;
			ByShader.Add(shader, built);
			return shader;
		}
	}

	/// <summary>
	/// The current instance with extra spec_vars defines: the returned shader
	/// carries the original's defines plus the new ones.
	/// </summary>
	public static Shader With(Shader current, IEnumerable<string> extra)
	{
		var combined = new List<string>(DefinesOf(current));
		combined.AddRange(extra);
		return Load(
			PathOf(current),
			combined,
			string.IsNullOrEmpty(current.ResourcePath) ? null : current);
	}

	static string[] Normalise(IEnumerable<string>? defines)
	{
		if (defines == null)
			return System.Array.Empty<string>();

		var unique = new SortedSet<string>(defines, StringComparer.Ordinal);
		unique.Remove(string.Empty);
		string[] result = new string[unique.Count];
		unique.CopyTo(result);
		return result;
	}

	/// <summary>Everything a lite wrapper becomes: defines injected, shadows off.</summary>
	public static string Compose(string wrapper, IReadOnlyList<string> defines, bool shadowless)
	{
		// Line endings are unified so a wrapper composes to the same text whatever its endings,
		// and inserted lines match the rest.
		string composed = wrapper.Replace("\r\n", "\n", StringComparison.Ordinal);

		if (shadowless)
		{
			composed = WithRenderMode(composed, "shadows_disabled");
		}

		composed = AndroidVertexLitProps.Compose(composed, defines);
		composed = AndroidFlatCutouts.Compose(composed, defines);
		composed = AndroidCutoutPrepass.Compose(composed, defines);
		// Back-face culling for character skins, applied after the cutout passes.
		if (defines.Contains("FABLE_SPEC_CULL_BACK"))
		{
			composed = AndroidCharacterCull.CullBack(composed);
		}

		if (defines.Count > 0)
		{
			StringBuilder injected = new();
			foreach (string define in Normalise(defines))
			{
				// A define the shader already carries is not injected twice: a second
				// copy is a compile error.
				if (Engine_ShaderVariant.Defines(composed, define))
					continue;

				injected.Append("#define ").Append(define).Append('\n');
			}

			// Defines go above the first #include so included code sees them. Without an include
			// line they are appended at the end.
			Match include = Include.Match(composed);
			composed = include.Success
				? composed.Insert(include.Index, injected.ToString())
				: composed + "\n" + injected;
		}

		return composed;
	}

	public static string WithRenderMode(string code, string word)
	{
		Match match = RenderMode.Match(code);
		if (!match.Success)
		{
			// Without a render_mode line the mode is added after the exact text "shader_type
			// spatial;". If that text is absent the code is returned unchanged.
			return code.Replace("shader_type spatial;", "shader_type spatial;\nrender_mode " + word + ";", StringComparison.Ordinal);
		}

		// An existing occurrence as a whole word in the line wins: a substring
		// check would let a longer mode name satisfy the contract.
		if (Regex.IsMatch(match.Groups[1].Value, @"[\s,]" + Regex.Escape(word) + @"\s*(,|$)", RegexOptions.CultureInvariant))
			return code;

		// For example, "render_mode unshaded;" becomes "render_mode unshaded, shadows_disabled;".
		return code.Remove(match.Index, match.Length)
			.Insert(match.Index, match.Groups[1].Value + ", " + word + ";");
	}

	static bool? _shadowless = null;

	// Why the run is held on the plain builds, or null when not held.
	static string? _waiting;

	// The once-per-run sentence that the hold had no work to hold.
	static bool _heldReported = false;

	static string _shadowedBecause = string.Empty;

	/// <summary>
	/// Whether lite shaders are built with shadows disabled. Decided once per run
	/// and cached; a later shadow need switches it off through a rebuild.
	/// </summary>
	public static bool Shadowless
	{
		get
		{
			// The unlocked fast path is safe to read because, once decided, the value only moves
			// from true to false; only the test hook sets it otherwise.
			if (_shadowless is bool chosen)
			{
				return chosen;
			}

			lock (Gate)
			{
				// Shadowless is chosen only if the config asks for it and no shadow source exists
				// at the moment of the first read.
				_shadowless ??= Read.Value.Shadowless && !ShadowsPossible(out _);
				if (_shadowless == true)
				{
					GD.Print("[shader] lite_shadowless: lite shaders built with shadows_disabled while no shadow map renders");
				}

				return _shadowless ?? false;
			}
		}
	}

	/// <summary>
	/// Whether any source of a rendered shadow map is present; why names it.
	/// </summary>
	public static bool ShadowsPossible(out string why)
	{
		why = Decide(Engine_LevelLighting.SunShadowOverride, Engine_LevelLighting.SunFarDepth, Engine_LevelLights.PlacedShadowsEnabled);
		return why.Length != 0;
	}

	/// <summary>
	/// The pure decision behind <see cref="ShadowsPossible"/>: the reason a shadow
	/// map may render, or empty when none can.
	/// </summary>
	public static string Decide(bool? sunOverride, float sunFarDepth, bool placedShadows)
	{
		if (sunOverride == true)
		{
			return "the sun's shadow is forced on";
		}

		// A NaN depth counts as no sun shadow, as 0 does. For example, (null, 0, false) gives
		// empty and (null, 10, false) names the sun distance.
		if (sunOverride == false || !(sunFarDepth > 0f))
		{
			return placedShadows ? "placed_light_shadows is on" : string.Empty;
		}

		return "sun_shadow_distance is above 0";
	}

	/// <summary>
	/// A light's shadow-casting answer under lite_shadowless: true while shaders are
	/// built with shadows, otherwise false, after parking a rebuild when shadows have
	/// become possible.
	/// </summary>
	public static bool ShadowCast(string light)
	{
		// An undecided state (null) also lets lights cast, without forcing the decision.
		if (_shadowless != true)
		{
			return true;
		}

		// Even when shadows have become possible, the light casts nothing until the parked rebuild
		// runs.
		if (ShadowsPossible(out string why))
		{
			Wait(why);
		}
		else if (!_heldReported)
		{
			_heldReported = true;
			GD.Print($"[shader] lite_shadowless: {light} casts no shadow while the settings render none");
		}

		return false;
	}

	/// <summary>
	/// Called by the settings loop the moment it has applied the lighting state.
	/// A held run then parks a rebuild.
	/// </summary>
	public static void SettingsChanged()
	{
		if (_shadowless == true && ShadowsPossible(out string why))
		{
			Wait(why);
		}
	}

	/// <summary>
	/// Whether a rebuild is parked for a shadowed cast, waiting on the loading screen.
	/// </summary>
	public static bool RebuildWaiting => _waiting != null;

	/// <summary>
	/// Performs a parked rebuild, if any.
	/// </summary>
	public static void LoadingScreen()
	{
		if (_waiting is { } pending)
		{
			Restore(pending);
		}
	}

	/// <summary>
	/// Performs a parked rebuild right away, if any.
	/// </summary>
	public static void RebuildNow()
	{
		if (_waiting is { } pending)
		{
			Restore(pending + ", rebuilt now from Options");
		}
	}

	internal static void SetShadowlessForTests(bool? shadowless)
	{
		_shadowless = shadowless;
		_waiting = null;
	}

	static void Wait(string why)
	{
		// The first reason is kept until Restore clears it.
		if (_waiting != null)
		{
			return; // one wait per hold
		}

		_waiting = why;
		GD.Print("[shader] lite_shadowless: the shadowed builds wait for a loading screen (" + why + "); shadows held off until then");
	}

	static void Restore(string why)
	{
		List<Built> rebuild = new();

		lock (Gate)
		{
			// Only one caller rebuilds; any later or concurrent caller finds the flag already
			// cleared.
			if (_shadowless != true)
			{
				return; // first writer restored already
			}

			_shadowless = false; // cached for this session, BEFORE any rebuild reads it
			_shadowedBecause = why;
			_waiting = null;
			// Only ByKey builds are composed here with shadows_disabled. LoadFile builds are not
			// in this list.
			rebuild.AddRange(ByKey.Values);
		}

		foreach (Built built in rebuild)
		{
			// Code is reset on the existing Shader objects, so materials already holding them need
			// no reassignment. Source is the unspecialised text, so the defines are applied
			// afresh.
			built.Shader.Code = Compose(built.Source, built.Defines, false);
		}

		GD.Print($"[shader] lite_shadowless off for this session ({_shadowedBecause}): {rebuild.Count} shaders rebuilt with shadows");
	}

	public static string[] BakeDefines(int mode, bool meshHasTransfer)
	{
		return mode switch
		{
			0 => ["FABLE_SPEC_BAKE_NONE", "FABLE_SPEC_NO_PRT"],
			1 => meshHasTransfer ? [] : ["FABLE_SPEC_NO_PRT"],
			2 => ["FABLE_SPEC_BAKE_COLOR_SINGLE", "FABLE_SPEC_NO_PRT"],
			3 => ["FABLE_SPEC_BAKE_COLOR_DOUBLE", "FABLE_SPEC_NO_PRT"],
			4 => ["FABLE_SPEC_BAKE_AMB3", "FABLE_SPEC_NO_PRT"],
			_ => []
		};
	}

	static Godot.StringName? _bakeStampMeta;

	static Godot.StringName BakeStampMeta
		=> _bakeStampMeta ??= "lite_bake_stamp";

	/// <summary>
	/// Gives every lite carrier of this node its bake-mode copy for the passed
	/// mode. Only MeshInstance3D and MultiMeshInstance3D are handled.
	/// </summary>
	public static void ApplyBakeMode(Godot.GeometryInstance3D node, int mode)
	{
		Keys keys = Read.Value;
		if (!keys.BakeVariants)
			return;

		if (node is Godot.MeshInstance3D meshInstance && meshInstance.Mesh is { } bakeMesh)
		{
			// Stamped per mesh and mode, so a repeated pass with nothing changed
			// returns early.
			long bakeStamp = (long)bakeMesh.GetInstanceId() * 8L + mode;
			if (meshInstance.HasMeta(BakeStampMeta) &&
				meshInstance.GetMeta(BakeStampMeta).AsInt64() == bakeStamp)
				return;

			for (int surface = 0, count = bakeMesh.GetSurfaceCount(); surface < count; surface++)
			{
				Godot.Material value = meshInstance.GetSurfaceOverrideMaterial(surface);
				// A true result with a null copy clears the override, so the mesh's own material
				// shows again.
				if (!BakeCopyFor(value,
						bakeMesh.SurfaceGetMaterial(surface),
						mode, HasTransfer(bakeMesh, surface), out Godot.ShaderMaterial? copy))
					continue;
				if (value != copy)
					meshInstance.SetSurfaceOverrideMaterial(surface, copy);
			}

			// Stamped only AFTER the work so a failed pass retries.
			meshInstance.SetMeta(BakeStampMeta, bakeStamp);
			return;
		}

		if (node is Godot.MultiMeshInstance3D multimeshInstance)
		{
			Godot.Mesh? multimeshMesh = multimeshInstance.Multimesh?.Mesh;
			// MaterialOverride covers every surface, so only a one-surface mesh can take a single
			// mode copy.
			if (multimeshMesh is null || multimeshMesh.GetSurfaceCount() != 1) return;
			Godot.Material value = ((Godot.GeometryInstance3D)multimeshInstance).MaterialOverride;
			if (BakeCopyFor(value, multimeshMesh.SurfaceGetMaterial(0),
					mode, HasTransfer(multimeshMesh, 0), out Godot.ShaderMaterial? copy)
				&& value != copy)
				((Godot.GeometryInstance3D)multimeshInstance).MaterialOverride = copy;
		}
	}

	/// <summary>
	/// Whether a mesh's surface streams the PRT transfer slot on this machine.
	/// </summary>
	static bool HasTransfer(Godot.Mesh mesh, int surface)
	{
		if (Engine_LightingFrame.ModernModel)
			return false;

		// A mesh that is not an ArrayMesh is assumed to carry the transfer slot.
		return mesh is not Godot.ArrayMesh arrayMesh
			|| (arrayMesh.SurfaceGetFormat(surface) & Godot.Mesh.ArrayFormat.FormatCustom0) != 0;
	}

	/// <summary>
	/// The lite copy carrying this mode's defines, or false when no replacement is
	/// wanted. current: the surface override; the mesh surface default is the
	/// source when the surface override is empty.
	/// </summary>
	static bool BakeCopyFor(Godot.Material? current, Godot.Material? meshMaterial,
		int mode, bool transfer, out Godot.ShaderMaterial? copy)
	{
		copy = null;

		Godot.ShaderMaterial? source;

		lock (Gate)
		{
			if (current is null)
			{
				source = meshMaterial as Godot.ShaderMaterial;
			}
			else if (current is Godot.ShaderMaterial currentShader
					&& CopySource.TryGetValue(currentShader, out Godot.ShaderMaterial? original))
			{
				// If the current override is one of this class's copies, it is rebuilt from the
				// mesh default when that default has since changed. An override set elsewhere is
				// left alone.
				source = original == meshMaterial ? original : meshMaterial as Godot.ShaderMaterial;
			}
			else
			{
				return false;
			}
		}

		if (source == null || !IsLiteModel(source))
			return current != null;

		string[] defines = BakeDefines(mode, transfer);
		if (defines.Length == 0)
			return true;

		// The key is unique per mode and transfer pair. For example, mode 3 with transfer gives 7.
		copy = BakeCopy(source, mode * 2 + (transfer ? 1 : 0), defines);
		return true;
	}

	/// <summary>
	/// The near material a far copy was made from, or the material itself.
	/// </summary>
	public static Godot.Material NearOf(Godot.Material material)
	{
		return material is Godot.ShaderMaterial shader && FarSource.TryGetValue(shader, out Godot.ShaderMaterial? near)
			? near
			: material;
	}

	public static bool IsFarCopy(Godot.Material material)
	{
		return material is Godot.ShaderMaterial shader && FarSource.TryGetValue(shader, out _);
	}

	public static readonly string[] FarDefines = ["FABLE_SPEC_NO_NORMAL_MAP"];

	static readonly ConditionalWeakTable<Godot.ShaderMaterial, Godot.ShaderMaterial> FarCopies = new();

	static readonly ConditionalWeakTable<Godot.ShaderMaterial, Godot.ShaderMaterial> FarSource = new();

	/// <summary>
	/// The far-slab twin of a lit model, or null.
	/// </summary>
	public static Godot.ShaderMaterial? FarCopy(Godot.Material material)
	{
		// A far copy never gets a far copy of its own.
		if (material is not Godot.ShaderMaterial shader || IsFarCopy(shader) || !IsLiteModel(shader))
		{
			return null;
		}

		if (FarCopies.TryGetValue(shader, out Godot.ShaderMaterial? existing))
		{
			// A material mapped to itself records that it has no far twin, so the recompile is not
			// repeated.
			return existing == shader ? null : existing;
		}

		// A shader nothing folds has no far twin: the near material shades unchanged.
		Godot.Shader? recompiled = shader.Shader is { } specialised ? With(specialised, FarDefines) : null;
		if (recompiled is null || recompiled == shader.Shader)
		{
			FarCopies.AddOrUpdate(shader, shader);
			return null;
		}

		Godot.ShaderMaterial far = Engine_MaterialCopy.Shallow((Godot.ShaderMaterial)shader);
		far.Shader = recompiled;
		if (((Godot.Material)shader).NextPass is Godot.ShaderMaterial shaderPass)
		{
			((Godot.Material)far).NextPass = FarCopy(shaderPass) ?? shaderPass;
		}

		FarCopies.AddOrUpdate(shader, far);
		FarSource.AddOrUpdate(far, shader);
		return far;
	}

	static bool IsLiteModel(Godot.ShaderMaterial material)
	{
		string path = PathOf(material.Shader);
		return path.Length != 0 && Engine_ShaderVariant.FullPathOf(path) != path && !Engine_ShaderVariant.IsTerrainSplat(path);
	}

	static readonly ConditionalWeakTable<Godot.ShaderMaterial, System.Collections.Generic.Dictionary<int, Godot.ShaderMaterial>> Copies = new();

	static readonly ConditionalWeakTable<Godot.ShaderMaterial, Godot.ShaderMaterial> CopySource = new();

	static Godot.ShaderMaterial BakeCopy(Godot.ShaderMaterial source, int key, string[] defines)
	{
		System.Collections.Generic.Dictionary<int, Godot.ShaderMaterial> byMode;
		lock (Gate)
		{
			// The weak table drops the per-mode copies together with their source material.
			byMode = Copies.GetValue(source, _ => new Dictionary<int, Godot.ShaderMaterial>());
			if (byMode.TryGetValue(key, out Godot.ShaderMaterial? existing))
				return existing;
		}

		Godot.ShaderMaterial copy = Engine_MaterialCopy.Shallow(source);
		if (source.Shader is { } shader && With(shader, defines) is { } specialised)
			copy.Shader = specialised;
		// A model can carry a second material as its next pass
		if (source.NextPass is Godot.ShaderMaterial next && IsLiteModel(next))
		{
			// The next pass shares the parent's key and defines, so the pair stays in the same
			// bake mode.
			copy.NextPass = BakeCopy(next, key, defines);
		}

		lock (Gate)
		{
			// A copy built by a racing thread wins, and this one is discarded.
			if (byMode.TryGetValue(key, out Godot.ShaderMaterial? raced))
				return raced;

			byMode[key] = copy;
			// This link lets BakeCopyFor recognise the copy as its own on a later pass.
			CopySource.AddOrUpdate(copy, source);
		}
		return copy;
	}
}
