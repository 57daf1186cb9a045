/*
 * Projects baked probe lighting onto classic-family geometry. Apply runs three passes on a node: a
 * per-instance tree ambient, fade and culling constants for repeated multimeshes, and then
 * per-surface conversion of a MeshInstance3D's shader materials whose rows in the shared PRT table
 * are filled from the probe. Per-node State records in weak tables cache the mesh identity, the
 * last probe, the installed overrides, the source material ids and the acquired row range, so
 * unchanged nodes return early. A conversion that reports its ambient as pending defers the node
 * to Pending, and PumpPending retries it later.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Lighting;

namespace Peldelix.Models;

/// MDL constant descriptors projected onto classic-family surfaces by
/// Engine_MdlTransfer. A mesh with a whole descriptor fills one PRT row;
/// a mesh with per-surface descriptors fills one row per surface.
public static class Engine_ClassicTransfer
{
	/// <summary>
	/// Keyed weakly by node, so a record lives only as long as its node; it holds the overrides and
	/// the acquired PRT row range.
	/// </summary>
	private static readonly ConditionalWeakTable<MeshInstance3D, State> States = new();
	private static readonly HashSet<MeshInstance3D> Pending = new();
	/// <summary>
	/// Reused scratch list so PumpPending can empty Pending before calling Apply, which may add the
	/// same nodes back.
	/// </summary>
	private static readonly List<MeshInstance3D> Retrying = new();
	private static readonly StringName TreeAmbientName = "xr_tree_ambient";
	/// <summary>
	/// Reuses State for tree-family nodes: a one-element Overrides array only marks that an ambient
	/// was set, and R, G, B hold the probe it came from.
	/// </summary>
	private static readonly ConditionalWeakTable<GeometryInstance3D, State> TreeStates = new();
	/// <summary>
	/// Decoded once per mesh; metadata changed after the first decode is not read again.
	/// </summary>
	private static readonly ConditionalWeakTable<Mesh, Decoded> DecodedOf = new();
	private static readonly ConditionalWeakTable<Mesh, StrongBox<bool>> TreeFamily = new();

	public static int Applied => _applied;
	private static int _applied;
	private static int _treeAmbients;

	public static void Apply(GeometryInstance3D geometry)
	{
		ApplyTreeAmbient(geometry);
		ApplyRepeatedConstants(geometry);
		if (!Engine_ClassicMaterial.Active || geometry is not MeshInstance3D node || node.Mesh is not { } mesh)
			return;
		var state = States.GetOrCreateValue(node);
		int surfaces = mesh.GetSurfaceCount();
		// Comparing instance ids spots a different mesh assigned to the same node.
		if (state.MeshId != mesh.GetInstanceId())
		{
			// The mesh this record was cached for has gone (level change,
			// LOD swap). Drop the old surface overrides so their shader
			// materials release now instead of when the node collects (or
			// instead of ever, if the node is a reused long-lived object).
			for (int i = 0; i < state.Overrides.Length && i < surfaces; i++)
			{
				var stale = state.Overrides[i];
				if (stale != null && node.GetSurfaceOverrideMaterial(i) == stale)
					node.SetSurfaceOverrideMaterial(i, null);
			}
			state.Overrides = [];
			state.MeshId = mesh.GetInstanceId();
		}
		bool whole = mesh.HasMeta(Engine_MdlTransfer.DescriptorMeta);
		// A whole-mesh descriptor takes precedence; per-surface tables are used only when it is
		// absent.
		bool tables = !whole && mesh.HasMeta(Engine_MdlTransfer.SurfaceDescriptorsMeta);
		if (!whole && !tables)
			return;
		// Already-baked geometry (bake modes 3 and 4) resolves from the
		// vertex bake, not from the probe constants.
		if (geometry.HasMeta("bake_mode") && geometry.GetMeta("bake_mode").VariantType == Variant.Type.Int
			&& geometry.GetMeta("bake_mode").AsInt32() is 3 or 4)
			return;
		// A node without a valid three-entry probe array keeps whatever overrides it already has.
		if (!ProbeOf(node, out var r, out var g, out var b))
			return;
		// Nothing to do while the probe and every source material are unchanged and no surface
		// waits on its ambient.
		if (state.Overrides.Length == surfaces && state.R == r && state.G == g && state.B == b
			&& !state.Deferred && SourcesHold(state, mesh))
			return;

		var decoded = DecodedOf.GetValue(mesh, static m => Decode(m));
		var descriptors = decoded.Descriptors;
		var tableSets = decoded.Tables;
		var wholeDescriptor = decoded.WholeDescriptor;
		var wholeTable = decoded.WholeTable;

		state.Deferred = false;
		// True on the first pass, after a mesh change reset Overrides to empty, after the node
		// left the tree, or when the surface count differs; every surface is then converted.
		bool first = state.Overrides.Length != surfaces;
		if (first)
		{
			state.Overrides = new ShaderMaterial[surfaces];
			state.Sources = new ulong[surfaces];
		}

		// Whole mode shares one row across all surfaces; per-surface mode gives surface i the row
		// PrtRow + i.
		int rows = whole ? 1 : surfaces;
		// The old range is released with the generation it was acquired under before a range of
		// the new size is taken.
		if (state.PrtRow == 0 || state.PrtRows != rows)
		{
			if (state.PrtRow != 0)
				Engine_ClassicPrtRows.Release(state.PrtRow, state.PrtRows, state.PrtGeneration);
			state.PrtRow = Engine_ClassicPrtRows.Acquire(rows);
			state.PrtRows = rows;
			state.PrtGeneration = Engine_ClassicPrtRows.Generation;
			if (!state.ReleaseHooked)
			{
				// Return the rows and drop the overrides when the node
				// leaves the tree.
				state.ReleaseHooked = true;
				// The handler is attached once per record; after it runs, PrtRow is 0 and
				// Overrides is empty, so the next Apply reacquires rows and reconverts every
				// surface.
				node.TreeExiting += () =>
				{
					Engine_ClassicPrtRows.Release(state.PrtRow, state.PrtRows, state.PrtGeneration);
					state.PrtRow = 0;
					state.Overrides = [];
				};
			}
		}
		for (int i = 0; i < surfaces; i++)
		{
			uint[] descriptor;
			float[] table;
			if (whole)
			{
				descriptor = wholeDescriptor;
				table = wholeTable;
			}
			else
			{
				// Surfaces beyond the decoded arrays, or with a descriptor shorter than five
				// entries or an empty table, are skipped and keep a null override.
				if (i >= descriptors.Length || i >= tableSets.Length)
					continue;
				descriptor = descriptors[i];
				table = tableSets[i];
				if (descriptor.Length < 5 || table.Length == 0)
					continue;
			}
			// Materials are shared, so the projection keys on the source
			// instance: a new source material re-runs the conversion.
			bool changed = first
				|| mesh.SurfaceGetMaterial(i) is ShaderMaterial fresh
				&& fresh.GetInstanceId() != state.Sources[i];
			// A surface whose material is not a ShaderMaterial only converts on the first pass.
			if (changed)
			{
				var source = mesh.SurfaceGetMaterial(i) as ShaderMaterial;
				if (source != null && source.HasMeta(Engine_ClassicMaterial.ClassicMeta))
				{
					// A conversion whose ambient is still pending defers this
					// surface; PumpPending retries the node.
					Engine_ClassicMaterial.AmbientPending = false;
					// Whole mode passes offset 0 so every surface reads the single row; otherwise
					// the surface index selects its own row.
					var variant = Engine_ClassicMaterial.WithPrtRows(source, whole ? 0 : i);
					// Sources[i] stays stale and Deferred blocks the early return, so the next
					// Apply converts this surface again.
					if (Engine_ClassicMaterial.AmbientPending)
					{
						Engine_ClassicMaterial.AmbientPending = false;
						Pending.Add(node);
						state.Deferred = true;
						continue;
					}
					state.Sources[i] = source.GetInstanceId();
					state.Overrides[i] = variant;
					// The variant is recorded even when not installed, so its row is still written
					// and SurfaceOverride still returns it, but it is not set while the surface's
					// current override counts as collapsed.
					if (state.Overrides[i] != null
						&& !Engine_HiddenClusters.IsCollapsed(node.GetSurfaceOverrideMaterial(i)))
					{
						node.SetSurfaceOverrideMaterial(i, state.Overrides[i]);
						_applied++;
					}
				}
			}
			// Rows are rewritten on every non-early pass, including for unchanged materials,
			// because the probe may have moved.
			if (!whole && state.Overrides[i] != null)
				Engine_ClassicPrtRows.Write(state.PrtRow + i, Engine_MdlTransfer.Constants(descriptor, table, r, g, b));
		}
		if (whole)
			Engine_ClassicPrtRows.Write(state.PrtRow, Engine_MdlTransfer.Constants(wholeDescriptor, wholeTable, r, g, b));
		// The row uniform is set only when at least one surface has a converted variant.
		if (Array.Exists(state.Overrides, o => o != null))
			node.SetInstanceShaderParameter(Engine_ClassicPrtRows.RowUniform, state.PrtRow);
		// The probe is recorded after the writes so the next call's early return compares against
		// what was projected.
		state.R = r;
		state.G = g;
		state.B = b;
	}

	/// <summary>
	/// Only surfaces with an override are checked; a surface whose material is no longer a
	/// ShaderMaterial counts as unchanged.
	/// </summary>
	private static bool SourcesHold(State state, Mesh mesh)
	{
		for (int i = 0; i < state.Overrides.Length; i++)
		{
			if (state.Overrides[i] == null)
				continue;
			if (mesh.SurfaceGetMaterial(i) is ShaderMaterial m && m.GetInstanceId() != state.Sources[i])
				return false;
		}
		return true;
	}

	/// The converted material the classic apply installed for a mesh-instance
	/// surface, for nodes that route their material elsewhere (an animated,
	/// vertex-colour-enabled MultiMeshInstance3D carries Override materials
	/// the MultiMesh itself does not see).
	public static Material SurfaceOverride(MeshInstance3D node, int surface) =>
		States.TryGetValue(node, out var state) && surface < state.Overrides.Length ? state.Overrides[surface] : null;

	private sealed class State
	{
		public Vector4 R, G, B;
		public ShaderMaterial[] Overrides = [];
		public ulong[] Sources = [];
		public ulong MeshId;
		public Vector4 Ambient;
		public int PrtRow;
		public int PrtRows;
		public int PrtGeneration;
		public bool ReleaseHooked;
		public bool Deferred;
	}

	/// <summary>
	/// Either the whole pair or the per-surface pair is filled by Decode; the other pair stays
	/// null.
	/// </summary>
	private sealed class Decoded
	{
		public uint[] WholeDescriptor;
		public float[] WholeTable;
		public uint[][] Descriptors;
		public float[][] Tables;
	}

	public static int PendingCount => Pending.Count;

	/// Re-runs the projections whose conversion was still pending, for nodes
	/// that are still valid and inside the tree.
	public static void PumpPending()
	{
		// Pending is copied and cleared first, so nodes that defer again during this pass wait for
		// the next call rather than looping.
		if (Pending.Count == 0)
			return;
		Retrying.Clear();
		Retrying.AddRange(Pending);
		Pending.Clear();
		foreach (var node in Retrying)
			if (GodotObject.IsInstanceValid(node) && node.IsInsideTree())
				Apply(node);
	}

	/// Number of tree-family nodes that were given an ambient.
	public static int TreeAmbients => _treeAmbients;

	/// The ambient set on a tree-family node, if one was set.
	public static bool TreeAmbientOf(GeometryInstance3D geometry, out Vector4 ambient)
	{
		// A non-empty Overrides array is the marker that ApplyTreeAmbient stored an ambient for
		// this node.
		if (TreeStates.TryGetValue(geometry, out var state) && state.Overrides.Length != 0)
		{
			ambient = state.Ambient;
			return true;
		}
		ambient = Vector4.Zero;
		return false;
	}

	/// Sets the per-instance ambient of tree-family geometry: from the probe
	/// when the node carries one, otherwise a fixed ambient for multimeshes
	/// that use instance colours.
	private static void ApplyTreeAmbient(GeometryInstance3D geometry)
	{
		if (!Engine_ClassicMaterial.Active)
			return;
		// A MultiMeshInstance3D is judged by its multimesh's mesh; other geometry types are
		// skipped.
		Mesh mesh = geometry is MeshInstance3D singleton ? singleton.Mesh
			: geometry is MultiMeshInstance3D multi ? multi.Multimesh?.Mesh : null;
		if (mesh is null || !UsesTreeFamily(mesh))
			return;
		if (geometry.HasMeta(Engine_LevelBakedLighting.ProbeMetaName)
			&& geometry.GetMeta(Engine_LevelBakedLighting.ProbeMetaName).AsGodotArray() is { Count: >= 3 } probe
			&& probe[0].AsVector4() is var r && probe[1].AsVector4() is var g && probe[2].AsVector4() is var b)
		{
			var state = TreeStates.GetOrCreateValue(geometry);
			// Recomputed only on the first pass or when any probe channel differs from the stored
			// one.
			if (state.Overrides.Length == 0 || state.R != r || state.G != g || state.B != b)
			{
				if (mesh.HasMeta(Engine_MdlTransfer.DescriptorMeta))
				{
					// The descriptor path keeps only the first vector of the projected constants;
					// without a descriptor, the first lane of each channel is scaled by
					// 0.282094805.
					var descriptor = Array.ConvertAll(mesh.GetMeta(Engine_MdlTransfer.DescriptorMeta).AsInt32Array(), v => (uint)v);
					var table = mesh.GetMeta(Engine_MdlTransfer.TableMeta).AsFloat32Array();
					state.Ambient = Engine_MdlTransfer.Constants(descriptor, table, r, g, b)[0];
				}
				else
					state.Ambient = new Vector4(r.X, g.X, b.X, 0.0f) * 0.282094805f;
				// Probe-derived ambients carry W = 1, the fixed ambient below carries W = 2.
				state.Ambient = state.Ambient with { W = 1.0f };
					geometry.SetInstanceShaderParameter(TreeAmbientName, state.Ambient);
				if (state.Overrides.Length == 0)
				{
					state.Overrides = new ShaderMaterial[1];
					_treeAmbients++;
				}
					state.R = r;
					state.G = g;
					state.B = b;
				}
			return;
		}

		// The fixed ambient applies only to multimeshes with instance colours and is set once,
		// never updated.
		if (geometry is not MultiMeshInstance3D { Multimesh.UseColors: true })
			return;
		var whole = TreeStates.GetOrCreateValue(geometry);
		if (whole.Overrides.Length != 0)
			return;
		// For example, an AmbientScale of 4 gives 0.25 in each colour channel.
		float ambient = 1.0f / Engine_LevelBakedLighting.AmbientScale;
		whole.Ambient = new Vector4(ambient, ambient, ambient, 2.0f);
		geometry.SetInstanceShaderParameter(TreeAmbientName, whole.Ambient);
		whole.Overrides = new ShaderMaterial[1];
		_treeAmbients++;
	}

	/// <summary>
	/// Per-surface descriptor and table arrays are sized independently, so their counts may differ;
	/// Apply checks both bounds.
	/// </summary>
	private static Decoded Decode(Mesh mesh)
	{
		var decoded = new Decoded();
		if (mesh.HasMeta(Engine_MdlTransfer.DescriptorMeta))
		{
			using var wholeDescriptor = mesh.GetMeta(Engine_MdlTransfer.DescriptorMeta);
			using var wholeTable = mesh.GetMeta(Engine_MdlTransfer.TableMeta);
			decoded.WholeDescriptor = Array.ConvertAll(wholeDescriptor.AsInt32Array(), v => (uint)v);
			decoded.WholeTable = wholeTable.AsFloat32Array();
			return decoded;
		}

		using var rawDescriptors = mesh.GetMeta(Engine_MdlTransfer.SurfaceDescriptorsMeta);
		using var rawTables = mesh.GetMeta(Engine_MdlTransfer.SurfaceTablesMeta);
		using var descriptors = rawDescriptors.AsGodotArray();
		using var tables = rawTables.AsGodotArray();
		decoded.Descriptors = new uint[descriptors.Count][];
		decoded.Tables = new float[tables.Count][];
		for (int i = 0; i < descriptors.Count; i++)
		{
			using var value = descriptors[i];
			decoded.Descriptors[i] = Array.ConvertAll(value.AsInt32Array(), v => (uint)v);
		}
		for (int i = 0; i < tables.Count; i++)
		{
			using var value = tables[i];
			decoded.Tables[i] = value.AsFloat32Array();
		}
		return decoded;
	}

	/// <summary>
	/// Returns false, with zeroed outputs, when the meta is missing, is not an array, or has fewer
	/// than three entries.
	/// </summary>
	private static bool ProbeOf(GodotObject node, out Vector4 r, out Vector4 g, out Vector4 b)
	{
		r = g = b = default;
		if (!node.HasMeta(Engine_LevelBakedLighting.ProbeMetaName))
			return false;
		using var variant = node.GetMeta(Engine_LevelBakedLighting.ProbeMetaName);
		if (variant.VariantType != Variant.Type.Array)
			return false;
		using var probe = variant.AsGodotArray();
		if (probe.Count < 3)
			return false;
		r = probe[0].AsVector4();
		g = probe[1].AsVector4();
		b = probe[2].AsVector4();
		return true;
	}

	/// <summary>
	/// The answer is cached per mesh; material changes after the first check are not seen.
	/// </summary>
	private static bool UsesTreeFamily(Mesh mesh) =>
		TreeFamily.GetValue(mesh, m => new StrongBox<bool>(ReadTreeFamily(m))).Value;

	private static bool ReadTreeFamily(Mesh mesh)
	{
		for (int i = 0; i < mesh.GetSurfaceCount(); i++)
			if (mesh.SurfaceGetMaterial(i) is ShaderMaterial material
				&& material.HasMeta(Engine_ClassicMaterial.FamilyMetaName)
				&& material.GetMeta(Engine_ClassicMaterial.FamilyMetaName).AsString() == "TREEMATERIAL")
				return true;
		return false;
	}

	private static readonly StringName RepeatedConstantsName = "vs_g_RepeatedMeshConstants";
	private static readonly StringName FadeName = "ps_g_FadeBeginDistanceAndRange";

	/// <summary>
	/// Derives fade and culling constants from the node's stated_range meta, a float array whose
	/// third entry is the range and optional fourth the fade length.
	/// </summary>
	private static void ApplyRepeatedConstants(GeometryInstance3D geometry)
	{
		if (!Engine_ClassicMaterial.Active || geometry is not MultiMeshInstance3D node
			|| node.Multimesh?.Mesh is not { } mesh || !UsesFamily(mesh, "REPEATEDMATERIAL")
			|| !node.HasMeta("stated_range"))
			return;
		var stated = node.GetMeta("stated_range").AsFloat32Array();
		if (stated == null || stated.Length < 3 || stated[2] <= 0.0f || !float.IsFinite(stated[2]))
			return;

		// Worked example: range 100 and fade 20 give end 120, ratio 40/120 ≈ 0.333, begin 80 and
		// slope 1/40, so the fade spans the last 40 units.
		float range = stated[2], fade = stated.Length >= 4 ? stated[3] : 0.0f;
		float end = range + fade;
		float ratio = stated.Length >= 4 && end > 0.0f ? 2.0f * fade / end : 0.0f;
		// The third lane carries the squared culling bound.
		var radius = mesh.GetAabb().Size.Length() / 2.0f;
		var bound = 2.0f * radius + end;
		node.SetInstanceShaderParameter(RepeatedConstantsName, new Vector4(
			0.2f, 15.0f,
			bound * bound, 0.0f));
		float begin = end * (1.0f - ratio);
		node.SetInstanceShaderParameter(FadeName, new Vector4(begin, 1.0f / (ratio * end), begin, 0.0f));
		// The node culls hard at end with no margin and no engine fade, leaving the fade to the
		// shader constants above.
		node.VisibilityRangeEnd = end;
		node.VisibilityRangeEndMargin = 0.0f;
		node.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
	}

	/// <summary>
	/// Same scan as ReadTreeFamily for any family name, but uncached, so it runs on every call.
	/// </summary>
	private static bool UsesFamily(Mesh mesh, string family)
	{
		for (int i = 0; i < mesh.GetSurfaceCount(); i++)
			if (mesh.SurfaceGetMaterial(i) is ShaderMaterial material
				&& material.HasMeta(Engine_ClassicMaterial.FamilyMetaName)
				&& material.GetMeta(Engine_ClassicMaterial.FamilyMetaName).AsString() == family)
				return true;
		return false;
	}
}
