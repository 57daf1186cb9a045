using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Equipment;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Models;

namespace Peldelix.Entities;

/// <summary>
/// Per-surface hiding for the roster's skinned bodies, reading the body the game
/// declared rather than a mesh's geometry.
///
/// The source mesh carries, on each surface, the body region declarations its
/// textures compose, and on the mesh, the hashes of the parts equipped over it.
/// A surface whose region is covered by the hides of a part layered above its own
/// part is collapsed: drawn with a material that renders nothing, or left out of
/// the body variant shown in its place.
/// </summary>
public static class Engine_HiddenClusters
{
	/// <summary>
	/// SurfaceParts holds indices into PartHashes, with one entry per surface. MeshId is the source
	/// mesh's instance id.
	/// </summary>
	private sealed record PartTables(int[] SurfaceParts, uint[] PartHashes, ulong MeshId, string[] Regions);

	private sealed class SurfaceState
	{
		/// <summary>
		/// The surfaces currently drawn with the collapsed material, indexed on the mesh the node
		/// renders.
		/// </summary>
		public UInt128 Written;

		public ulong MeshId;
		public UInt128 Cloth;
		public bool ClothCastsShadow;

		// the source surface's displaced mask
		public UInt128 Displaced;
		public ArrayMesh ShownSource;
		public ArrayMesh ShownVariant;

		// the last state Present committed: presenting is idempotent, so a call
		// that changes nothing writes nothing.
		public bool Presented;
		public ArrayMesh PresentedSource;
		public Mesh PresentedShows;
		public UInt128 PresentedHidden;
		public bool PresentedVariants;

		// surfaces past 63 are kept in a growing array beside the first 64 bits
		private ulong _bits;
		private bool[] _more = [];

		// the source behind the shown mesh, when the shown mesh is this state's variant
		public ArrayMesh SourceOf(Mesh shown) => ShownVariant != null && shown == ShownVariant ? ShownSource : null;
		public bool Get(int surface) => surface < 64
			? ((long)_bits & (1L << surface)) != 0
			: surface - 64 < _more.Length && _more[surface - 64];
		public ulong Bits => _bits;
		public bool OnlyFirst64 => _more.Length == 0;
		public bool IsClear => _bits == 0 && Array.IndexOf(_more, true) < 0;

		public void Set(int surface, bool hidden)
		{
			if (surface < 64)
			{
				if (hidden)
					_bits |= 1UL << surface;
				else
					_bits &= ~(1UL << surface);
				return;
			}

			var i = surface - 64;
			// The array grows to the highest surface set, and never shrinks.
			if (i >= _more.Length)
				System.Array.Resize(ref _more, i + 1);
			_more[i] = hidden;
		}
	}

	private sealed class HiddenRead
	{
		public Dictionary<uint, HashSet<string>> Hidden;
		public byte[] Text = [];
	}

	/// <summary>
	/// Tables keyed by node drop their entries once the node is collected, so nothing here removes
	/// them on free.
	/// </summary>
	private static readonly ConditionalWeakTable<MeshInstance3D, StrongBox<(UInt128 Cloth, bool CastsShadow)>> _clothSurfaces = new();
	private static readonly ConditionalWeakTable<MeshInstance3D, StrongBox<UInt128>> _displacedSurfaces = new();
	private static readonly Dictionary<uint, ItemDetail> Details = new();
	private static readonly ConditionalWeakTable<MeshInstance3D, SurfaceState> _collapsedSurfaces = new();
	private static readonly ConditionalWeakTable<Mesh, PartTables> _partTables = new();
	private static readonly Dictionary<uint, HiddenRead> _hiddenReads = new();

	/// <summary>
	/// This is false until the collapsed material has been built at least once.
	/// </summary>
	public static bool IsCollapsed(Material material) => material != null && material == _collapsed;

	/// <summary>
	/// The one material every hidden surface is drawn by: a vertex shader that
	/// moves the surface's vertices outside the clip volume, so the surface draws
	/// nothing.
	/// </summary>
	public static ShaderMaterial CollapsedMaterial => Collapsed;

	public static void SetClothSurfaces(MeshInstance3D node, UInt128 mask, bool castsShadow = false)
	{
		if (mask == UInt128.Zero)
			_clothSurfaces.Remove(node);
		else
			_clothSurfaces.AddOrUpdate(node, new((mask, castsShadow)));

		if (_collapsedSurfaces.TryGetValue(node, out var state))
		{
			state.Cloth = mask;
			// The shadow flag holds only while some cloth mask is set.
			state.ClothCastsShadow = mask != UInt128.Zero & castsShadow;
		}

		if (Engine_BodyVariants.SourceMesh(node) is not ArrayMesh source)
			return;
		// A state made here has mesh id 0, so the next Apply replaces it once it reads the
		// source's tables. Presenting now makes the cloth change visible before that.
		state ??= _collapsedSurfaces.GetValue(node, _ => NewState(node, 0));
		Present(node, source, state);
	}

	/// <summary>
	/// The surfaces of the viewed source that a cloth displaces. Surface indices in
	/// the viewed source, like the cloth masks.
	/// </summary>
	public static void SetDisplacedSurfaces(MeshInstance3D node, UInt128 mask)
	{
		if (mask == UInt128.Zero)
			_displacedSurfaces.Remove(node);
		else
			_displacedSurfaces.AddOrUpdate(node, new(mask));

		var onVisible = _collapsedSurfaces.TryGetValue(node, out var state);
		if (onVisible)
			state.Displaced = mask;
		if (Engine_BodyVariants.SourceMesh(node) is not ArrayMesh source)
			return;
		state ??= _collapsedSurfaces.GetValue(node, _ => NewState(node, 0));
		Present(node, source, state);
	}

	/// <summary>
	/// The elsewhere mask for a node without surface state: worn-cloth coverage and
	/// displacement.
	/// </summary>
	private static UInt128 ElsewhereMask(MeshInstance3D node)
	{
		return ClothMask(node) | DisplacedMask(node);
	}

	private static UInt128 DisplacedMask(MeshInstance3D node) => _displacedSurfaces.TryGetValue(node, out var box) ? box.Value : UInt128.Zero;

	private static SurfaceState NewState(MeshInstance3D node, ulong meshId)
	{
		var state = new SurfaceState { MeshId = meshId, Displaced = DisplacedMask(node) };
		if (_clothSurfaces.TryGetValue(node, out var box))
		{
			state.Cloth = box.Value.Cloth;
			state.ClothCastsShadow = box.Value.CastsShadow;
		}
		if (Engine_BodyVariants.TryGetShown(node, out var shownSource, out var shownVariant))
		{
			state.ShownSource = shownSource;
			state.ShownVariant = shownVariant;
		}
		return state;
	}

	public static UInt128 ClothMask(MeshInstance3D node) => _clothSurfaces.TryGetValue(node, out var box) ? box.Value.Cloth : UInt128.Zero;

	/// <summary>
	/// The cluster coverage this node is hidden by: which surfaces the body has
	/// been collapsed through, or zero.
	/// </summary>
	public static UInt128 ClusterMask(MeshInstance3D node) => _collapsedSurfaces.TryGetValue(node, out var state) ? MaskOf(state) : UInt128.Zero;

	private static ShaderMaterial Collapsed
	{
		get
		{
			// Every vertex lands at clip position (2, 2, 2), outside the -1..1 view volume, so
			// each triangle is clipped away whole. The material is built on first use and then
			// shared by every hidden surface.
			return _collapsed ??= new ShaderMaterial
			{
				Shader = new Shader
				{
					Code =
						"shader_type spatial;\n" +
						"render_mode unshaded, shadows_disabled;\n" +
						"void vertex() { POSITION = vec4(2.0, 2.0, 2.0, 1.0); }\n" +
						"void fragment() { ALBEDO = vec3(0.0); }\n",
				},
			};
		}
	}

	private static ShaderMaterial _collapsed;

	/// <summary>
	/// The shadow pass's collapsed set: cluster coverage, displaced coverage, and
	/// worn-cloth coverage where the cloth casts its own shadow.
	/// </summary>
	public static UInt128 ShadowCollapsedMask(MeshInstance3D node)
	{
		if (_collapsedSurfaces.TryGetValue(node, out var state))
			return ComposeShadowCollapsedMask(MaskOf(state), state.Displaced, state.Cloth, state.ClothCastsShadow);
		return ComposeShadowCollapsedMask(UInt128.Zero, DisplacedMask(node),
			_clothSurfaces.TryGetValue(node, out var box) ? box.Value.Cloth : UInt128.Zero,
			_clothSurfaces.TryGetValue(node, out box) && box.Value.CastsShadow);
	}

	/// <summary>
	/// Hides the node's body by the game's declared coverage and presents the mesh
	/// the renderer draws - the body variant where one is available, otherwise the
	/// source with its overrides written. Returns the number of surfaces hidden;
	/// zero when the mesh carries no declarations, which is nothing to do.
	/// </summary>
	public static int Apply(MeshInstance3D node, uint entity)
	{
		var mesh = node.Mesh;

		var tracked = _collapsedSurfaces.TryGetValue(node, out var state);
		// When a variant is shown, its tables and regions are read from the source behind it. A
		// null here falls back to the shown mesh.
		Mesh source = tracked ? state.SourceOf(mesh) : Engine_BodyVariants.SourceOf(node, mesh);
		source ??= mesh;
		if (source == null)
			return 0;

		// Tables are built once per source mesh. Meta or regions that change on that mesh
		// afterwards are not read again.
		if (_partTables.TryGetValue(source, out var tables))
		{
			// the source keeps no declarations and no masked term: nothing to do
			if (tables.Regions.Length == 0 && (tracked ? Elsewhere(state) : ElsewhereMask(node)) == UInt128.Zero)
				return 0;
		}
		else
		{
			var surfaceRegions = Engine_MdlMesh.SurfaceRegions(source);
			if (surfaceRegions.Length == 0)
			{
				// a worn cloth or a displacement still needs presenting
				if ((tracked ? Elsewhere(state) : ElsewhereMask(node)) == UInt128.Zero)
					return 0;
			}

			// the surface-to-part map and the part hashes, when the composition stored them
			var meta = source.HasMeta(Engine_MdlComposite.SurfacePartsMetaName)
				? source.GetMeta(Engine_MdlComposite.SurfacePartsMetaName).AsInt32Array() : [];
			var partHashes = source.HasMeta(Engine_MdlComposite.PartHashesMetaName)
				? Array.ConvertAll(source.GetMeta(Engine_MdlComposite.PartHashesMetaName).AsInt64Array(), v => (uint)v) : [];
			tables = new(meta, partHashes, source.GetInstanceId(), surfaceRegions);
			_partTables.AddOrUpdate(source, tables);
		}

		var regions = tables.Regions;
		var surfaceParts = tables.SurfaceParts;
		var partHashes2 = tables.PartHashes;
		// A new source mesh gets a fresh state, which takes cloth, displacement and the shown pair
		// from the per-node tables.
		if (state == null || state.MeshId != tables.MeshId)
		{
			state = NewState(node, tables.MeshId);
			_collapsedSurfaces.AddOrUpdate(node, state);
		}

		var hidden = surfaceParts.Length != 0 && partHashes2.Length != 0 ? HiddenFor(entity) : null;
		var hiddenCount = 0;
		// When nothing is hidden and no bit is set, there is nothing to clear, so the loop is
		// skipped.
		var surfaces = hidden == null && state.IsClear ? 0 : Math.Min(source.GetSurfaceCount(), regions.Length);
		for (var surface = 0; surface < surfaces; ++surface)
		{
			var collapse = false;
			// Surfaces past the part map, and surfaces whose part index is negative or out of
			// range, are cleared rather than left at their old value.
			if (hidden != null && surface < surfaceParts.Length)
			{
				var part = surfaceParts[surface];
				if (part >= 0 && part < partHashes2.Length
					&& hidden.TryGetValue(partHashes2[part], out var set) && Covered(regions[surface], set))
				{
					collapse = true;
				}
			}

			state.Set(surface, collapse);
			if (collapse) hiddenCount++;
		}

		Present(node, source as ArrayMesh, state, mesh);
		return hiddenCount;
	}

	private static Dictionary<uint, HashSet<string>> HiddenFor(uint entity)
	{
		var text = HostBridge.GetEntityPartHidesText(entity);
		// An empty payload, or one that parses to no parts, gives null, so no surface is hidden by
		// declaration.
		if (text.IsEmpty)
			return null;

		// the parse memo: an unchanged payload returns the last parse
		if (_hiddenReads.TryGetValue(entity, out var read))
		{
			if (text.SequenceEqual(read.Text))
				return read.Hidden;
		}
		else
		{
			// The memo is cleared whole once it holds 4096 entities, so it cannot grow without
			// limit.
			if (_hiddenReads.Count >= 4096)
				_hiddenReads.Clear();
			read = _hiddenReads[entity] = new HiddenRead();
		}
		var parts = HostBridge.ParsePartHides(text);
		// The bytes are copied because the next call compares against them.
		read.Text = text.ToArray();
		return read.Hidden = parts.Count == 0 ? null : HiddenPerPart(parts);
	}

	public static ItemDetail DetailFor(uint hash)
	{
		// Misses are cached as null too, so each hash reaches the catalog at most once.
		if (Details.TryGetValue(hash, out var detail))
			return detail;
		var all = Engine_GdbCatalog.All;
		detail = all != null ? Engine_ItemDetails.DetailForRecord(all, hash) : null;
		Details[hash] = detail;
		return detail;
	}

	/// <summary>
	/// Per-part effective hides from the parts' own layers: part A's hides are the
	/// union of the covers of every other part whose layer is above A's (the outer
	/// parts paint over A).
	/// </summary>
	public static Dictionary<uint, HashSet<string>> HiddenPerPart(IReadOnlyList<HostBridge.GuestPartHides> parts)
	{
		// Example: A at layer 1 covers "torso" and B at layer 2 covers "arms". A's hides become
		// {"arms"} and B's stay empty. Parts on equal layers never hide each other, and a repeated
		// hash keeps the last entry.
		var perPart = new Dictionary<uint, HashSet<string>>();
		foreach (var part in parts)
		{
			var effective = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var host in parts)
				if (host.Hash != part.Hash && host.Layer > part.Layer)
					effective.UnionWith(host.Covers);
			perPart[part.Hash] = effective;
		}
		return perPart;
	}

	/// <summary>
	/// Covered when any of the region's ';'-separated tokens is in the set; a
	/// regionless surface is covered by no one.
	/// </summary>
	private static bool Covered(string region, HashSet<string> set)
	{
		if (region.Length == 0 || set.Count == 0)
			return false;
		if (region.IndexOf(';') < 0)
			return set.Contains(region);
		// "arms;hands" is covered by a set holding "hands" (matched case-insensitively). Empty
		// tokens between separators are dropped.
		foreach (var token in region.Split(';', StringSplitOptions.RemoveEmptyEntries))
			if (set.Contains(token))
				return true;
		return false;
	}

	/// <summary>
	/// The collapse mask this node is hidden by: the declared hidden surfaces plus
	/// the worn-cloth and displaced coverage.
	/// </summary>
	public static UInt128 CollapsedMask(MeshInstance3D node)
	{
		if (!_collapsedSurfaces.TryGetValue(node, out var state))
			return ElsewhereMask(node);
		return MaskOf(state) | Elsewhere(state);
	}

	private static UInt128 Elsewhere(SurfaceState state) => state.Cloth | state.Displaced;

	/// <summary>
	/// The shadow-pass twin of <see cref="CollapsedMask"/>:
	/// cluster mask | displaced mask | cloth mask (only where the cloth casts its own shadow).
	/// </summary>
	/// <param name="clusterMask">The declared hidden surfaces.</param>
	/// <param name="displacedMask">The displaced surfaces.</param>
	/// <param name="clothMask">The worn cloth's mask.</param>
	/// <param name="clothCastsOwnShadow">Whether the cloth mask applies to the shadow pass.</param>
	public static UInt128 ComposeShadowCollapsedMask(UInt128 clusterMask, UInt128 displacedMask, UInt128 clothMask, bool clothCastsOwnShadow)
		=> clusterMask | displacedMask | (clothCastsOwnShadow ? clothMask : UInt128.Zero);

	private static void Present(MeshInstance3D node, ArrayMesh source, SurfaceState state)
		=> Present(node, source, state, node.Mesh);

	private static void Present(MeshInstance3D node, ArrayMesh source, SurfaceState state, Mesh shown)
	{
		var wanted = MaskOf(state) | Elsewhere(state);
		var variants = Engine_BodyVariants.Enabled;
		// presenting is idempotent: a call that changes nothing writes nothing
		if (state.Presented && source == state.PresentedSource && shown == state.PresentedShows
			&& wanted == state.PresentedHidden && variants == state.PresentedVariants)
			return;
		state.Presented = true;
		state.PresentedSource = source;
		state.PresentedHidden = wanted;
		state.PresentedVariants = variants;
		var variant = source == null ? null : Engine_BodyVariants.For(source, wanted);
		if (variant != null)
		{
			state.PresentedShows = variant;
			if (shown != variant)
			{
				// the variant carries no overrides: clear the written ones first
				WriteOverrides(node, state, UInt128.Zero);
				// The hook runs before every assignment of the node's mesh, and the transfer runs
				// after it.
				AndroidCharacterLevers.BeforeMeshSwap(node);
				node.Mesh = variant;
				Engine_BodyVariants.NoteShown(node, source, variant);
				state.ShownSource = source;
				state.ShownVariant = variant;

				Engine_ClassicTransfer.Apply(node);
			}
			return;
		}

		// no variant: show the source and collapse its hidden surfaces by override
		state.PresentedShows = source ?? shown;
		if (source != null && shown != source)
		{
			AndroidCharacterLevers.BeforeMeshSwap(node);
			node.Mesh = source;

			// the swap made the source the rendered instance: it starts at zero on the
			// written ledger and takes its own overrides this pass
			state.Written = UInt128.Zero;

			Engine_ClassicTransfer.Apply(node);
		}
		WriteOverrides(node, state, wanted);
	}

	private static void WriteOverrides(MeshInstance3D node, SurfaceState state, UInt128 wanted)
	{
		// the surfaces a written override can differ on are the ledger's bits and
		// the wanted bits - the rest match by construction
		var diff = state.Written ^ wanted;
		if (diff == UInt128.Zero)
			return;
		// Only surfaces the node has override slots for, and at most 128, are written. The ledger
		// still records the whole wanted mask.
		var indexed = Math.Min(128, node.GetSurfaceOverrideMaterialCount());
		for (var surface = 0; surface < indexed && diff != UInt128.Zero; surface++)
		{
			var bit = UInt128.One << surface;
			if ((diff & bit) == UInt128.Zero)
				continue;

			node.SetSurfaceOverrideMaterial(surface,
				(wanted & bit) != UInt128.Zero ? Collapsed : Engine_ClassicTransfer.SurfaceOverride(node, surface));
			diff &= ~bit;
		}

		state.Written = wanted;
	}

	private static UInt128 MaskOf(SurfaceState state)
	{
		UInt128 mask = state.Bits;
		if (state.OnlyFirst64)
			return mask;
		// Only surfaces up to 127 reach a mask. Bits stored past that stay in the state but are
		// never drawn from.
		for (var surface = 64; surface < 128; surface++)
			if (state.Get(surface))
				mask |= UInt128.One << surface;
		return mask;
	}
}
