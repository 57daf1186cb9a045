/*
 * Builds ocean water materials from the classic shader entries, keeps every built surface in a
 * shared static list, and refreshes each surface's shader constants once per frame. Build and
 * BuildVista compose the shaders, bind textures, register a Surface and write its first constant
 * rows. Attach links a returned core material to its mesh node, and Apply swaps in a new theme.
 * Pump then prunes dead surfaces, follows the mist volume, the environment normal map and the live
 * stated theme, advances the wave phases, and pushes either all rows or only the phase rows. The
 * scratch arrays _passes and _stated are reused by every surface.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Models;

namespace Peldelix.Level;

/// Guest-side ocean water composed from the classic shader entries: a core/fringe pass
/// pair per surface, with an optional misted pair.
public static class Engine_ClassicWater {
	/// <summary>
	/// Available requires the vertex, core and fringe entries; the misted pair is used only when
	/// both misted entries exist.
	/// </summary>
	private const string VertexEntry = "VSHADER_OCEAN_WATER";
	private const string CoreEntry = "PSHADER_OCEAN_WATER";
	private const string FringeEntry = "PSHADER_OCEAN_WATER_BLEND";
	private const string MistedCoreEntry = "PSHADER_OCEAN_WATER_MISTED";
	private const string MistedFringeEntry = "PSHADER_OCEAN_WATER_MISTED_BLEND";

	/// <summary>
	/// Flag set on each core material from Pair and on the vista material.
	/// </summary>
	public static readonly StringName Meta = "xenos_water";
	/// 15/255.
	private const float AlphaReference = 15f / 255f;

	/// <summary>
	/// Equals 1.5 and scales theme slots 9 and 10 into rows 13 and 14; for example, a theme value
	/// of 2 becomes 3.
	/// </summary>
	private const float TileToScreen = 1f / 64f * 96f;
	/// <summary>
	/// Rows holds all 26 pixel rows, and the vertex constants take the first 10 of them; vista
	/// surfaces shrink the two images to 6 and 23.
	/// </summary>
	private const int PixelRows = 26;
	private const int VertexRows = 10;
	private static ImageTexture _noMask;
	/// <summary>
	/// Prepended to both shaders of each pair; the max keeps the divisor at least 1e-4, so a zero
	/// exposure cannot divide by zero.
	/// </summary>
	private static readonly string UnexposedRefraction =
		$"#define XR_SCREEN_SCALE vec4(vec3(1.0 / max(xr_exposure(XR_SECOND_VIEW), 1e-4)), 1.0)\n" +
		Engine_ClassicShaders.ViewSampler(ReflectionSampler);

	/// <summary>
	/// Links a core material and its misted core to each other, in both directions.
	/// </summary>
	public static readonly StringName MistedPairMeta = "xr_water_misted_pair";

	/// <summary>
	/// State for one registered water surface; Pump and the Follow methods read and update it every
	/// frame.
	/// </summary>
	private sealed class Surface
	{
		public ShaderMaterial Core;
		public ShaderMaterial Fringe;
		public bool Vista;
		public Vector2 Phase0;
		public Vector2 Phase1;
		public ShaderMaterial MistedCore;
		public ShaderMaterial MistedFringe;
		public MeshInstance3D Node;
		public bool Attached;
		/// <summary>
		/// Constant row from Engine_ClassicConstants, where 0 means no row is held.
		/// </summary>
		public int Row;
		public Engine_ClassicMist.Volume Mist;
		public uint NormalHash;
		/// <summary>
		/// Holds either the theme given to Apply or this surface's own Stated object; FollowTheme
		/// compares it by reference to Stated.
		/// </summary>
		public WaterTheme Theme = WaterTheme.Default;
		public readonly WaterTheme Stated = new();
		/// <summary>
		/// Starts true, so the first Pump does a full Write.
		/// </summary>
		public bool Dirty = true;
		public readonly Vector4[] Rows = new Vector4[PixelRows];
		public Vector4[] VertexRowsImage = new Vector4[VertexRows];
		public Vector4[] PixelRowsImage = new Vector4[PixelRows];

		/// <summary>
		/// Puts Core first, then each non-null pass, and returns how many were written, at most 4;
		/// into must have room for four, as _passes does.
		/// </summary>
		public int MaterialsInto(ShaderMaterial[] into)
		{
			int count = 0;
			into[count++] = Core;
			if (Fringe is not null) into[count++] = Fringe;
			if (MistedCore is not null) into[count++] = MistedCore;
			if (MistedFringe is not null) into[count++] = MistedFringe;
			return count;
		}

		/// <summary>
		/// Yields the same materials in the same order as MaterialsInto.
		/// </summary>
		public IEnumerable<ShaderMaterial> Materials()
		{
			yield return Core;
			if (Fringe is not null) yield return Fringe;
			if (MistedCore is not null) yield return MistedCore;
			if (MistedFringe is not null) yield return MistedFringe;
		}
	}

	/// <summary>
	/// Locked by Attach, Apply, Describe, Pump and the vista methods whenever they walk it.
	/// </summary>
	private static readonly List<Surface> _surfaces = new();
	/// <summary>
	/// NaN until the first Pump, so the first frame's delta is 0.
	/// </summary>
	private static float _lastSeconds = float.NaN;
	public const string ReflectionSampler = "ps_g_ReflectionSampler";
	public static readonly string ReflectionSamplerSecond =
		Engine_ClassicShaders.SecondViewSampler(ReflectionSampler);
	private static readonly StringName NormalSamplerName = "ps_g_NormalTextureSampler";

	/// Slot, stated parameter pool, and first lane of every theme value the stated
	/// theme can move.
	private static readonly (int Slot, int Pool, int Lane)[] StatedParams =
	{
		(0, 116, 0), (1, 116, 1), (2, 116, 2), (3, 117, 0), (4, 117, 1), (5, 117, 2),
		(6, 118, 0),

		(7, 119, 0), (8, 120, 0), (9, 121, 0), (10, 122, 0), (11, 123, 0),
		(12, 124, 0), (13, 125, 0), (14, 126, 0), (15, 127, 0), (16, 128, 0),
		(17, 129, 0), (18, 130, 0), (19, 131, 0),

		(20, 103, 0), (21, 104, 0), (22, 105, 0), (23, 106, 0), (24, 107, 0),
		(25, 108, 0), (26, 109, 0), (27, 110, 0), (28, 111, 0), (29, 102, 0),
	};

	/// <summary>
	/// Indexed by StatedParams slot (0–29), filled by ReadStatedTheme and then copied into each
	/// surface that follows the stated theme.
	/// </summary>
	private static readonly float[] _stated = new float[30];
	/// <summary>
	/// Four slots, the most MaterialsInto can fill.
	/// </summary>
	private static readonly ShaderMaterial[] _passes = new ShaderMaterial[4];
	private static readonly StringName LightDirectionName = "ps_g_LightDirection";
	private static readonly StringName LightColorName = "ps_g_LightColor";
	private static readonly StringName PixelConstantsName = "ps_g_WaterConstants";
	private static readonly StringName VertexConstantsName = "vs_g_WaterConstants";

	public static bool Available => Engine_ClassicMaterial.Active
		&& Engine_ClassicShaders.HasEntry(VertexEntry)
		&& Engine_ClassicShaders.HasEntry(CoreEntry)
		&& Engine_ClassicShaders.HasEntry(FringeEntry);

	public static int Count => _surfaces.Count;

	/// Build the core/fringe pair for one OCEANWATER surface. The returned material is
	/// the core with the fringe chained as its next_pass.
	public static ShaderMaterial Build(WaterBody body, TerrainMesh mesh,
		Engine_WaterMaterial.ReadAsset read, Engine_WaterMaterial.FindByName findByName,
		out string error)
	{
		error = string.Empty;
		// Pair returns null if either shader fails to compose.
		var pair = Pair(CoreEntry, FringeEntry);
		if (pair is null)
		{
			error = "classic water pair did not compose";
			return null;
		}

		// A misted pair that fails to compose leaves misted null, and the water is built without
		// it.
		var misted = Engine_ClassicShaders.HasEntry(MistedCoreEntry)
			&& Engine_ClassicShaders.HasEntry(MistedFringeEntry)
			? Pair(MistedCoreEntry, MistedFringeEntry) : null;

		var mask = Engine_WaterMask.TryBuild(body, perTile: true);
		var uvs = mesh.Uvs;
		// Remaps each (u, v) pair into mask space: u' = (u - Bounds.X) * Bounds.Z. For example,
		// Bounds.X = 10, Bounds.Z = 0.25 and u = 14 give 1. An odd trailing element is left as it
		// is.
		if (mask is { } built)
		{
			for (int i = 0; i + 1 < uvs.Length; i += 2)
			{
				uvs[i] = (uvs[i] - built.Bounds.X) * built.Bounds.Z;
				uvs[i + 1] = (uvs[i + 1] - built.Bounds.Y) * built.Bounds.W;
			}
		}
		else Array.Clear(uvs);

		var texture = mask?.Texture ?? NoMask();

		var core = pair.Value.Core;
		var fringe = pair.Value.Fringe;
		var materials = new List<ShaderMaterial> { core, fringe };
		// The misted core and fringe get a flat mist height here; FollowMist binds their density
		// texture later.
		if (misted is { } m)
		{
			materials.Add(m.Core);
			materials.Add(m.Fringe);
			core.SetMeta(MistedPairMeta, m.Core);
			m.Core.SetMeta(MistedPairMeta, core);
			foreach (var material in new[] { m.Core, m.Fringe })
				material.SetShaderParameter("ps_g_MistHeightSampler",
					Engine_ClassicMist.FlatHeight);
		}

		// When this is null, the normal sampler stays unbound until FollowNormal finds an
		// environment texture.
		var normal = Engine_WaterMaterial.LoadTexture(
			body.NormalMapPath, read, findByName);

		foreach (var material in materials)
		{
			// The same mask is bound under three names in every pass.
			material.SetShaderParameter("ps_g_WaterMaskSampler", texture);
			material.SetShaderParameter("vs_s16", texture);
			material.SetShaderParameter("vs_g_MaskSampler", texture);
			if (normal is not null)
				material.SetShaderParameter("ps_g_NormalTextureSampler", normal);
			material.SetShaderParameter(
				"ps_g_ScreenShadowMap", Engine_ClassicScreenShadow.Mask);
			material.SetShaderParameter(
				"ps_g_Extinction", Engine_ClassicAtmosphere.ExtinctionTexture);
			material.SetShaderParameter(
				"ps_g_InScattering", Engine_ClassicAtmosphere.InScatteringTexture);
			material.SetShaderParameter("ps_g_FOVAdjustment", new Vector4(1, 1, 1, 1));
		}

		// Core passes get spec constants 2 and the alpha threshold; fringe passes get 0 below.
		foreach (var material in (misted is null ? new[] { core } : [core, misted.Value.Core]))
		{
			material.SetShaderParameter("xr_spec_constants", 2u);
			material.SetShaderParameter("xr_alpha_threshold", AlphaReference);
		}
		foreach (var material in (misted is null ? new[] { fringe } : [fringe, misted.Value.Fringe]))
		{
			material.SetShaderParameter("xr_spec_constants", 0u);
		}

		// Node stays unset until Attach, so Pump treats the surface as alive for as long as its
		// core material is valid.
		var surface = new Surface
		{
			Core = core, Fringe = fringe,
			MistedCore = misted?.Core, MistedFringe = misted?.Fringe,
		};
		// Written at seconds 0, before the surface is registered.
		Write(surface, 0f);
		lock (_surfaces) _surfaces.Add(surface);
		return core;
	}

	/// <summary>
	/// The core forces its alpha out to 1.0, always draws depth and has priority -2; the fringe
	/// never draws depth and has priority -1, so it sorts after the core. A null result means at
	/// least one of the two failed to compose.
	/// </summary>
	private static (ShaderMaterial Core, ShaderMaterial Fringe)? Pair(string coreEntry, string fringeEntry)
	{
		var core = Engine_ClassicShaders.Compose(VertexEntry, coreEntry,
			"unshaded, cull_disabled, blend_mix, depth_draw_always, fog_disabled", 0,
			$"#define XR_ALPHA_OUT(a) 1.0\n{UnexposedRefraction}");
		var fringe = Engine_ClassicShaders.Compose(VertexEntry, fringeEntry,
			"unshaded, cull_disabled, blend_mix, depth_draw_never, fog_disabled", 0,
			UnexposedRefraction);
		if (core is null || fringe is null) return null;

		var material = new ShaderMaterial { Shader = core, RenderPriority = -2 };
		var pass = new ShaderMaterial { Shader = fringe, RenderPriority = -1 };
		material.NextPass = pass;
		material.SetMeta(Meta, true);
		material.SetMeta(Engine_ClassicMaterial.ClassicMeta, true);
		return (material, pass);
	}

	/// <summary>
	/// Binds the node to the first surface whose core matches; an unknown core does nothing. Once
	/// attached, a freed node marks the surface dead in Pump.
	/// </summary>
	public static void Attach(ShaderMaterial core, MeshInstance3D node)
	{
		lock (_surfaces)
		{
			foreach (var surface in _surfaces)
			{
				if (!ReferenceEquals(surface.Core, core)) continue;
				surface.Node = node;
				surface.Attached = true;
				return;
			}
		}
	}

	/// Select the fog volume for the surface's world bounds every frame.
	private static void FollowMist(Surface surface)
	{
		// Only surfaces with a misted pair switch materials.
		if (surface.MistedCore is null) return;
		var node = surface.Node;
		if (node is null || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) return;

		var bounds = node.GlobalTransform * node.GetAabb();
		var volume = Engine_ClassicMist.VolumeFor(bounds);
		// A row is acquired once, when a volume is first found, and it keeps receiving that
		// volume's registers; if AcquireRow yields 0, the surface stays on Core.
		if (volume is not null && surface.Row == 0) surface.Row = Engine_ClassicConstants.AcquireRow();
		if (volume is not null && surface.Row != 0)
			Engine_ClassicMist.WriteRegisters(volume, surface.Row);
		// The early return keeps a frame with the same volume from rebinding materials.
		var live = surface.Row != 0 ? volume : null;
		if (ReferenceEquals(live, surface.Mist)) return;

		surface.Mist = live;
		if (live is not null)
		{
			surface.MistedCore.SetShaderParameter("ps_g_MistDensitySampler", live.Density64);
			surface.MistedFringe?.SetShaderParameter("ps_g_MistDensitySampler", live.Density64);
			// Switches the node to the misted core and passes the row through the instance
			// parameter.
			node.MaterialOverride = surface.MistedCore;
			node.SetInstanceShaderParameter("xr_light_row", surface.Row);
		}
		else
		{
			// Restores the plain core and frees the row, so a later volume acquires a new one.
			node.MaterialOverride = surface.Core;
			node.SetInstanceShaderParameter("xr_light_row", 0);
			Engine_ClassicConstants.ReleaseRow(surface.Row);
			surface.Row = 0;
		}
	}

	/// Rebinds the normal texture whenever the environment's top hash changes.
	private static void FollowNormal(Surface surface)
	{
		if (!Engine_ClassicTheme.TexturesLive) return;
		var hash = Engine_ClassicTheme.TopHash(12);
		// The hash is stored before loading, so a failed load is not retried until the hash
		// changes.
		if (hash == 0 || hash == surface.NormalHash) return;
		surface.NormalHash = hash;

		var texture = Engine_EnvironmentTextures.Load(hash,
			Engine_BnkMeshLoader.ReadBytes, out _);
		if (texture is null) return;
		var passes = surface.MaterialsInto(_passes);
		for (int i = 0; i < passes; i++)
			_passes[i].SetShaderParameter(NormalSamplerName, texture);
	}

	/// Diagnostics: every composed water surface with its world AABB.
	public static List<Dictionary<string, object>> Describe()
	{
		// bounds stays default when the node is freed or outside the tree. "edge" is row 25 (the
		// gamma band), and "glitter" is the X lane of rows 20–22, which hold theme slots 12–14.
		static float[] V(Vector4 v) => [v.X, v.Y, v.Z, v.W];
		var result = new List<Dictionary<string, object>>();
		lock (_surfaces)
		{
			foreach (var surface in _surfaces)
			{
				var node = surface.Node is { } n && GodotObject.IsInstanceValid(n) ? n : null;
				var bounds = node is not null && node.IsInsideTree()
					? node.GlobalTransform * node.GetAabb() : default;
				result.Add(new Dictionary<string, object>
				{
					["node"] = node?.GetPath().ToString(),
					["name"] = node?.Name.ToString(),
					["visible"] = node?.IsVisibleInTree(),
					["vista"] = surface.Vista,
					["misted"] = surface.Mist is not null,
					["min"] = new[] { bounds.Position.X, bounds.Position.Y, bounds.Position.Z },
					["max"] = new[] { bounds.End.X, bounds.End.Y, bounds.End.Z },
					["edge"] = V(surface.Rows[25]),
					["glitter"] = new[] { surface.Rows[20].X, surface.Rows[21].X, surface.Rows[22].X },
				});
			}
		}
		return result;
	}

	/// Rebind one surface to a decoded theme. The rows are realized at the next pump.
	public static void Apply(ShaderMaterial core, WaterTheme theme)
	{
		// Only the first matching surface is updated. While the stated theme is live, the next
		// Pump's FollowTheme replaces this theme with the stated values, because Theme no longer
		// refers to Stated.
		lock (_surfaces)
		{
			foreach (var surface in _surfaces)
			{
				if (!ReferenceEquals(surface.Core, core)) continue;
				surface.Theme = theme;
				surface.Dirty = true;
				return;
			}
		}
	}

	/// Advances every surface's phases and pushes its constants, once per frame.
	public static void Pump(Vector2 viewport)
	{
		float now = Engine_ClassicFeed.Seconds;
		// Delta is clamped to 0–1 seconds, so a 3-second stall advances the phases by only one
		// second.
		float delta = float.IsNaN(_lastSeconds) ? 0f : Math.Clamp(now - _lastSeconds, 0f, 1f);
		_lastSeconds = now;
		var sun = Engine_ClassicFeed.TrySun(out var lightColor, out var lightDirection,
			out _);
		bool statedTheme = ReadStatedTheme();
		lock (_surfaces)
		{
			// Walks backward so RemoveAt does not shift surfaces that have not been visited yet.
			for (int i = _surfaces.Count - 1; i >= 0; i--)
			{
				var surface = _surfaces[i];
				// A surface is dead when its core is freed, or when it was attached and its node
				// is gone; unattached surfaces stay alive.
				bool dead = !GodotObject.IsInstanceValid(surface.Core)
					|| (surface.Attached && (surface.Node is null
						|| !GodotObject.IsInstanceValid(surface.Node)));
				if (dead)
				{
					Engine_ClassicConstants.ReleaseRow(surface.Row);
					_surfaces.RemoveAt(i);
					continue;
				}

				FollowMist(surface);
				FollowNormal(surface);
				if (statedTheme) FollowTheme(surface);

				var theme = surface.Theme;
				// Theme slots 20–23 are phase velocities per second; for example, theme[20] = 0.5
				// with delta 0.016 adds 0.008.
				surface.Phase0 += new Vector2(theme[20], theme[21]) * delta;
				surface.Phase1 += new Vector2(theme[22], theme[23]) * delta;

				// The full rewrite is reserved for theme changes and load; other
				// frames only update the phase rows.
				if (surface.Dirty)
				{
					surface.Dirty = false;
					Write(surface, now);
				}
				else WritePhases(surface, now);

				// Sun follow.
				if (sun)
				{
					// The direction uses w = 0 and the color uses w = 1.
					var direction = new Vector4(lightDirection.X, lightDirection.Y,
						lightDirection.Z, 0);
					var color = new Vector4(lightColor.X, lightColor.Y, lightColor.Z, 1);
					int passes = surface.MaterialsInto(_passes);
					for (int j = 0; j < passes; j++)
					{
						_passes[j].SetShaderParameter(LightDirectionName, direction);
						_passes[j].SetShaderParameter(LightColorName, color);
					}
				}
			}
		}
	}

	/// Reads the stated theme values, or returns false when the theme is not live.
	private static bool ReadStatedTheme()
	{
		// When the theme is not live, _stated is left as it was and FollowTheme is skipped.
		if (!Engine_ClassicTheme.Live) return false;
		foreach (var (slot, pool, lane) in StatedParams)
			_stated[slot] = Engine_ClassicTheme.Param(pool, lane);
		return true;
	}

	private static void FollowTheme(Surface surface)
	{
		// Unchanged only if the surface already follows its own Stated object and every value
		// matches; a surface on an Apply theme is therefore always switched over.
		bool unchanged = ReferenceEquals(surface.Theme, surface.Stated)
			&& _stated.AsSpan().SequenceEqual(surface.Stated.Values);
		if (unchanged) return;
		_stated.CopyTo(surface.Stated.Values, 0);
		surface.Theme = surface.Stated;
		surface.Dirty = true;
	}

	/// <summary>
	/// Rows 2, 3 and 6 fall within the vertex range, so only the vertex push is needed. Row 6 is
	/// absolute seconds times theme speed, not an accumulated phase.
	/// </summary>
	private static void WritePhases(Surface surface, float seconds)
	{
		var theme = surface.Theme;
		surface.Rows[2] = new Vector4(surface.Phase0.X, surface.Phase0.Y, 0, 0);
		surface.Rows[3] = new Vector4(surface.Phase1.X, surface.Phase1.Y, 0, 0);
		surface.Rows[6] = new Vector4(theme[26] * seconds, theme[27] * seconds, 0, 0);
		Push(surface, pixel: false);
	}

	/// <summary>
	/// Copies as many rows as each image holds (10 or 6 for vertex, 26 or 23 for pixel) and reuses
	/// one Variant for all passes; pixel false returns after the vertex push.
	/// </summary>
	private static void Push(Surface surface, bool pixel = true)
	{
		Array.Copy(surface.Rows, surface.VertexRowsImage, surface.VertexRowsImage.Length);
		using (var vertex = Variant.CreateFrom(surface.VertexRowsImage))
		{
			int passes = surface.MaterialsInto(_passes);
			for (int i = 0; i < passes; i++)
				_passes[i].SetShaderParameter(VertexConstantsName, vertex);
			if (!pixel) return;
			Array.Copy(surface.Rows, surface.PixelRowsImage, surface.PixelRowsImage.Length);
			using var pixelRows = Variant.CreateFrom(surface.PixelRowsImage);
			for (int i = 0; i < passes; i++)
				_passes[i].SetShaderParameter(PixelConstantsName, pixelRows);
		}
	}

	/// Realizes the surface's theme into its constant rows and pushes them.
	private static void Write(Surface surface, float seconds)
	{
		// Fills every row from the theme and current phases, then pushes both images and the
		// boolean flag.
		static Vector4 Splat(float v) => new(v, v, v, v);

		var theme = surface.Theme;
		float gammaBlack = theme[17], gammaWhite = theme[18], gammaGrey = theme[19];
		float gammaHigh = gammaBlack - gammaWhite;
		// With black 1, white 0.5 and grey 0.2, gammaHigh is 0.5 and band is (2.4, 2, 0.2,
		// AlphaReference); below 1e-4 the fixed (0, 1, 0, AlphaReference) is used.
		var band = Math.Abs(gammaHigh) > 1e-4f
			? new Vector4((gammaGrey + gammaBlack) / gammaHigh, 1f / gammaHigh, gammaGrey,
				AlphaReference)
			: new Vector4(0, 1, 0, AlphaReference);

		float darkIn = theme[15];
		float darkInvRange = theme[16];
		// theme[16] = 4 gives 0.25, while magnitudes of 1e-6 or less give 0.
		float darkRecip = Math.Abs(darkInvRange) > 1e-6f ? 1f / darkInvRange : 0f;

		var rows = surface.Rows;
		rows[0] = Splat(theme[7]);
		rows[1] = Splat(theme[8]);
		rows[2] = new Vector4(surface.Phase0.X, surface.Phase0.Y, 0, 0);
		rows[3] = new Vector4(surface.Phase1.X, surface.Phase1.Y, 0, 0);
		rows[4] = Splat(theme[24]);
		rows[5] = Splat(theme[25]);
		rows[6] = new Vector4(theme[26] * seconds, theme[27] * seconds, 0, 0);
		rows[7] = Vector4.Zero;
		rows[8] = Splat(theme[28]);
		rows[9] = Vector4.Zero;
		rows[10] = new Vector4(theme[0], theme[1], theme[2], 0);
		rows[11] = new Vector4(theme[3], theme[4], theme[5], 0);
		rows[12] = Splat(theme[6]);
		rows[13] = Splat(theme[9] * TileToScreen);
		rows[14] = Splat(theme[10] * TileToScreen);
		rows[15] = Splat(theme[11]);
		rows[16] = rows[17] = rows[18] = rows[19] = Vector4.Zero;
		rows[20] = Splat(theme[12]);
		rows[21] = Splat(theme[13]);
		rows[22] = Splat(theme[14]);
		rows[23] = new Vector4(darkIn, 1f - darkIn, 0, 0);
		rows[24] = Splat(darkRecip);
		rows[25] = band;

		Push(surface);

		// Sets bit 24 (16777216) only when theme slot 13 is positive.
		uint booleans = theme[13] > 0f ? 16777216u : 0u;
		foreach (var material in surface.Materials())
			material.SetShaderParameter("xr_booleans", booleans);
	}

	/// Whether BuildVista will succeed.
	public static bool VistaAvailable => Engine_ClassicMaterial.Active
		&& Engine_ClassicShaders.HasEntry(VistaVertexEntry)
		&& Engine_ClassicShaders.HasEntry(VistaPixelEntry);

	/// <summary>
	/// Stored by ApplyVistaOverlay even before any vista exists, so a later BuildVista starts with
	/// them.
	/// </summary>
	private static Texture2D _vistaOverlay0, _vistaOverlay1;

	/// Repoints the overlay pair and blend of every vista surface.
	public static void ApplyVistaOverlay(Texture2D overlay0, Texture2D overlay1, float blend)
	{
		// Repeated calls with the same textures and blend return without touching materials; only
		// the core of a vista surface is updated.
		if (ReferenceEquals(overlay0, _vistaOverlay0)
			&& ReferenceEquals(overlay1, _vistaOverlay1) && blend == _vistaBlend)
			return;
		_vistaOverlay0 = overlay0;
		_vistaOverlay1 = overlay1;
		_vistaBlend = blend;
		lock (_surfaces)
			foreach (var surface in _surfaces)
			{
				if (!surface.Vista || !GodotObject.IsInstanceValid(surface.Core)) continue;
				surface.Core.SetShaderParameter("ps_g_SkyOverlayTexture0", overlay0);
				surface.Core.SetShaderParameter("ps_g_SkyOverlayTexture1", overlay1);
				surface.Core.SetShaderParameter("ps_g_SkyOverlayTextureBlend",
					new Vector4(blend, blend, blend, blend));
			}
	}

	/// The sky ocean-water cube at the given guest water height.
	public static MeshInstance3D BuildVista(float guestHeight, Texture2D normal,
		out string error)
	{
		error = string.Empty;
		// The vista is one material with no fringe pass.
		var shader = Engine_ClassicShaders.Compose(
			VistaVertexEntry, VistaPixelEntry,
			"unshaded, cull_disabled, depth_draw_opaque, fog_disabled");
		if (shader is null) { error = "SKY_OCEANWATER did not compose"; return null; }

		var material = new ShaderMaterial { Shader = shader };
		material.SetMeta(Meta, true);
		material.SetMeta(Engine_ClassicMaterial.ClassicMeta, true);
		material.SetShaderParameter("vs_g_WaterHeight",
			new Vector4(guestHeight, guestHeight, guestHeight, guestHeight));
		if (normal is not null)
			material.SetShaderParameter("ps_g_NormalTextureSampler", normal);
		material.SetShaderParameter(
			"ps_g_Extinction", Engine_ClassicAtmosphere.ExtinctionTexture);
		material.SetShaderParameter(
			"ps_g_InScattering", Engine_ClassicAtmosphere.InScatteringTexture);
		material.SetShaderParameter("ps_g_TzenithR", new Vector4(150f, 150f, 150f, 150f));
		material.SetShaderParameter("ps_g_TzenithM", new Vector4(100f, 100f, 100f, 100f));
		// _vistaBlend starts at -1 until ApplyVistaOverlay runs, which yields 0 here.
		var blend = _vistaBlend < 0 ? 0f : _vistaBlend;
		material.SetShaderParameter("ps_g_SkyOverlayTextureBlend", new Vector4(blend, blend, blend, blend));
		material.SetShaderParameter("ps_g_SkyOverlayTexture0",
			_vistaOverlay0 ?? Engine_ClassicSkyDome.CurrentOverlay);
		material.SetShaderParameter("ps_g_SkyOverlayTexture1",
			_vistaOverlay1 ?? Engine_ClassicSkyDome.CurrentOverlay);

		var corners = new Vector3[8];
		for (int i = 0; i < 8; i++)
		{
			// Bit 0 gives -X, bit 1 gives Z and bit 2 gives Y; for example, i = 5 gives (-1, 1,
			// 0). The box spans [-1, 0] in X and [0, 1] in Y and Z.
			float x = i & 1, y = i >> 1 & 1, z = i >> 2 & 1;
			corners[i] = new Vector3(-x, z, y);
		}
		// Ten triangles cover five faces; the face at Z = 1 has none.
		int[] faces =
		[
			0, 2, 3, 0, 3, 1,
			0, 1, 5, 0, 5, 4,
			2, 6, 7, 2, 7, 3,
			0, 4, 6, 0, 6, 2,
			1, 3, 7, 1, 7, 5,
		];
		var quadChannels = new Godot.Collections.Array();
		// Sized to the 13 mesh channels, of which only vertex and index are filled.
		quadChannels.Resize(13);
		quadChannels[(int)Mesh.ArrayType.Vertex] = corners;
		quadChannels[(int)Mesh.ArrayType.Index] = faces;
		var mesh = new ArrayMesh();
		Peldelix.Core.Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, quadChannels);
		// The huge AABB and cull margin keep the cube from being frustum culled, and TopLevel
		// keeps it from following its parent's transform.
		mesh.CustomAabb = new Aabb(new Vector3(-8192, -8192, -8192), new Vector3(16384, 16384, 16384));

		var node = new MeshInstance3D
		{
			Mesh = mesh,
			MaterialOverride = material,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			TopLevel = true,
			ExtraCullMargin = 16384,
		};

		// No Node and no misted pair, so FollowMist skips it and Pump keeps it while its material
		// is valid; Vista marks it for ApplyVistaOverlay.
		var surface = new Surface
		{
			Core = material,
			Vista = true,
			VertexRowsImage = new Vector4[6],
			PixelRowsImage = new Vector4[23],
		};
		Write(surface, 0f);
		lock (_surfaces) _surfaces.Add(surface);
		return node;
	}

	private const string VistaVertexEntry = "VSHADER_SKY_OCEANWATER";
	private const string VistaPixelEntry = "PSHADER_SKY_OCEANWATER";
	private static float _vistaBlend = -1f;

	/// <summary>
	/// Created on first use as a 4×4 single-channel float image filled with 0, and shared by every
	/// mask-less surface.
	/// </summary>
	private static ImageTexture NoMask()
	{
		if (_noMask is null)
		{
			var image = Image.CreateEmpty(4, 4, false, Image.Format.Rf);
			image.Fill(new Color(0, 0, 0, 1));
			_noMask = ImageTexture.CreateFromImage(image);
		}
		return _noMask;
	}
}
