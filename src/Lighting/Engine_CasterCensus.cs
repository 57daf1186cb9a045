using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Peldelix.Lighting;

/// <summary>
/// Counts over the scene tree that describe what the shadow and draw
/// paths have to do.
///
/// CASTERS   - per owner: instances, shadow casters, skinned and batched
/// nodes, casting surfaces, and how many of those could share a single
/// shadow material versus needing their own.
/// MOTION    - which visible nodes and lights changed transform or AABB
/// since the previous snapshot.
/// MATERIALS - how many distinct shader materials are drawn, the textures
/// they sample per slot, and the combinations of switches they use.
/// MIRRORED  - how many mesh nodes and multimesh copies are mirrored.
///
/// Results are dictionaries so they can be read directly from GDScript.
/// </summary>
public static class Engine_CasterCensus
{
	/// <summary>
	/// Transforms and local AABBs as of the last Moving() call, and the
	/// frame that call ran on (0 before any): next time, a node whose
	/// transform or AABB differs from its entry here has moved.
	/// </summary>
	private static readonly Dictionary<ulong, (Transform3D Xf, Aabb Local)> Snapshot = new();

	private static ulong _snapshotFrame;

	private static readonly StringName AlphaScissor = "alpha_scissor_on";

	private static readonly StringName WindAmplitude = "wind_amplitude";

	/// <summary>
	/// The texture parameters a Peldelix standard shader samples, and the
	/// boolean switches that select between its variants.
	/// </summary>
	private static readonly string[] TextureSlots =
	{
		"albedo_tex", "normal_tex", "orm_tex", "specular_tex", "emission_tex",
	};

	private static readonly string[] SwitchNames =
	{
		"alpha_scissor_on", "premultiplied_alpha", "foliage", "foliage_normals", "has_envmap",
	};

	private sealed class Group
	{
		public int Instances, Casting, ShadowsOnly, Skinned;

		public int OwnMaterialSurfaces;

		public readonly HashSet<(ulong, int)> Shareable = new();

		public int MultiMeshes;

		public long MultiMeshInstances;
		public int CastingSurfaces;
		public readonly HashSet<ulong> Meshes = new();
		public readonly HashSet<ulong> Materials = new();
	}

	public static Dictionary<string, object> Describe(Node root)
	{
		// Keyed by owner name: geometry below a Peldelix node is counted
		// under that node's type name.
		var groups = new Dictionary<string, Group>();
		// Shader material instance id mapped to whether it needs its own shadow material.
		var ownMaterial = new Dictionary<ulong, bool>();
		Walk(root, "(root)", groups, ownMaterial);

		var ordered = new List<Dictionary<string, object>>();
		foreach (var (owner, g) in groups
			.OrderByDescending(p => p.Value.CastingSurfaces))
		{
			ordered.Add(new Dictionary<string, object>
			{
				["owner"] = owner,
				["instances"] = g.Instances,
				["casting"] = g.Casting,
				["shadowsOnly"] = g.ShadowsOnly,
				["skinned"] = g.Skinned,
				["multiMeshes"] = g.MultiMeshes,
				["multiMeshInstances"] = g.MultiMeshInstances,
				["castingSurfaces"] = g.CastingSurfaces,
				// casting surfaces that cannot take a shared shadow
				// material: skinned, or their material needs its own
				["ownMaterialSurfaces"] = g.OwnMaterialSurfaces,
				// distinct shareable mesh surfaces plus the surfaces
				// that must be drawn with their own material
				["sharedDraws"] = g.Shareable.Count + g.OwnMaterialSurfaces,
				["distinctMeshes"] = g.Meshes.Count,
				["distinctMaterials"] = g.Materials.Count,
			});
		}

		return new Dictionary<string, object>
		{
			["castingSurfaces"] = groups.Values.Sum(g => g.CastingSurfaces),
			["sharedDraws"] = groups.Values.Sum(
				g => g.Shareable.Count + g.OwnMaterialSurfaces),
			["groups"] = ordered,
		};
	}

	/// <summary>
	/// What moved since the last snapshot, and moves the snapshot on.
	/// The first call only establishes the snapshot: nothing is reported
	/// as moved and framesSincePrevious is null.
	/// </summary>
	public static Dictionary<string, object> Moving(Node root)
	{
		var now = new Dictionary<ulong, (Transform3D, Aabb)>();
		// Fields in order: non-light nodes, non-lights moved, lights, lights moved, largest moved
		// AABB diagonal, and that node's class and name.
		var moved = new Dictionary<string, (int, int, int, int, float, string)>();
		Visit(root, "(root)", now, moved);

		ulong frame = Godot.Engine.GetProcessFrames();
		var ordered = new List<Dictionary<string, object>>();
		foreach (var (owner, o) in moved
			.OrderByDescending(p => p.Value.Item2 + p.Value.Item4 * 100))
		{
			ordered.Add(new Dictionary<string, object>
			{
				["owner"] = owner,
				["instances"] = o.Item1,
				["moved"] = o.Item2,
				["lights"] = o.Item3,
				["lightsMoved"] = o.Item4,
				["largestMovedMetres"] = o.Item5,
				["example"] = o.Item6,
			});
		}

		var result = new Dictionary<string, object>
		{
			["framesSincePrevious"] = _snapshotFrame == 0 ? null : (object)(frame - _snapshotFrame),
			["groups"] = ordered,
		};

		// The snapshot is replaced rather than merged, so nodes that are now hidden or gone drop
		// out of it.
		Snapshot.Clear();
		foreach (var (id, (xf, local)) in now)
		{
			Snapshot[id] = (xf, local);
		}

		_snapshotFrame = frame;
		return result;
	}

	private static void Visit(
		Node node,
		string owner,
		Dictionary<ulong, (Transform3D Xf, Aabb Local)> now,
		Dictionary<string, (int, int, int, int, float, string)> moved)
	{
		// A node whose type lives in a Peldelix namespace becomes the owner
		// of everything below it, same as in Describe above.
		var homeNamespace = node.GetType().Namespace;
		// Ordinal prefix match. Owners are keyed by bare type name, so same-named types in
		// different namespaces share a group.
		if (homeNamespace != null
			&& homeNamespace.StartsWith("Peldelix", StringComparison.Ordinal))
		{
			owner = node.GetType().Name;
		}

		if (node is VisualInstance3D vi && vi.IsVisibleInTree())
		{
			ulong id = vi.GetInstanceId();
			// a multimesh's custom AABB, else the node's own
			var local = vi is MultiMeshInstance3D { Multimesh: { } mm } ? mm.CustomAabb
				: vi.GetAabb();
			var current = (vi.GlobalTransform, local);
			now[id] = current;

			bool isLight = vi is Light3D;
			// A node missing from the snapshot is never reported as moved. This covers the first
			// call and any node that has just become visible.
			bool changed = Snapshot.TryGetValue(id, out var before)
				&& (before.Xf != current.Item1 || before.Local != current.Item2);
			moved.TryGetValue(owner, out var entry);
			entry.Item1 += isLight ? 0 : 1;
			entry.Item3 += isLight ? 1 : 0;
			if (changed)
			{
				entry.Item2 += isLight ? 0 : 1;
				entry.Item4 += isLight ? 1 : 0;
				float size = current.Item2.Size.Length();
				// Because of >= and the 0 start, a moved node with a zero-size AABB still becomes
				// the example. On ties, the node visited later wins.
				if (size >= entry.Item5)
				{
					entry.Item5 = size;
					entry.Item6 = $"{vi.GetClass()} {vi.Name}";
				}
			}
			moved[owner] = entry;
		}

		foreach (Node child in node.GetChildren())
		{
			Visit(child, owner, now, moved);
		}
	}

	/// <summary>
	/// What the scene's materials cost the frame, in kinds and not per
	/// surface: each distinct shader material is counted once, with the
	/// textures it samples and the switches it has on.
	/// </summary>
	public static Dictionary<string, object> Materials(Node root)
	{
		var slots = new Dictionary<string, Dictionary<ulong, string>>();
		foreach (var name in TextureSlots)
		{
			slots[name] = new Dictionary<ulong, string>();
		}

		var kinds = new Dictionary<string, int>();
		var materials = new HashSet<ulong>();
		int draws = 0, meshDraws = 0, wind = 0;

		void Visit(Node node)
		{
			foreach (Node child in node.GetChildren())
			{
				Visit(child);
			}

			// Shadows-only geometry is not drawn in the color pass, so its materials are left out.
			if (node is not GeometryInstance3D geometry
				|| !geometry.IsVisibleInTree()
				|| geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
			{
				return;
			}

			Mesh mesh = node is MeshInstance3D instance ? instance.Mesh
				: node is MultiMeshInstance3D { Multimesh: { } multi }
					? multi.Mesh : null;
			if (mesh == null)
			{
				return;
			}

			meshDraws++;
			for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
			{
				draws++;
				// each shader material is inspected once
				if ((geometry.MaterialOverride
						?? (geometry as MeshInstance3D)?.GetSurfaceOverrideMaterial(surface)
						?? mesh.SurfaceGetMaterial(surface)) is not ShaderMaterial shader
					|| !materials.Add(shader.GetInstanceId()))
				{
					continue;
				}

				foreach (var param in TextureSlots)
				{
					if (shader.GetShaderParameter(param).AsGodotObject() is Texture2D texture)
					{
						string detail = texture is ImageTexture image
							? image.GetFormat().ToString() : texture.GetClass();
						// Keyed by texture instance, so a texture sampled by several materials
						// counts once per slot.
						slots[param][texture.GetInstanceId()] =
							$"{texture.GetWidth()}x{texture.GetHeight()} {detail}";
					}
				}

				// every switch, as '1' only when it is a bool set to true
				var key = new System.Text.StringBuilder();
				foreach (var param in SwitchNames)
				{
					var value = shader.GetShaderParameter(param);
					// For example, scissor and foliage on with positive wind give the key
					// "10100w".
					key.Append(value.VariantType == Variant.Type.Bool && value.AsBool() ? '1' : '0');
				}

				// a positive float wind amplitude marks a swaying material
				var amplitude = shader.GetShaderParameter(WindAmplitude);
				bool swaying = amplitude.VariantType == Variant.Type.Float
					&& amplitude.AsDouble() > 0.0;
				if (swaying)
				{
					wind++;
				}

				key.Append(swaying ? 'w' : '-');
				var bucket = key.ToString();
				kinds[bucket] = kinds.GetValueOrDefault(bucket) + 1;
			}
		}

		Visit(root);

		var perSlot = new Dictionary<string, object>();
		foreach (var (param, distinct) in slots)
		{
			var detail = new Dictionary<string, int>();
			foreach (var text in distinct.Values)
			{
				// Counts distinct textures per size and format text, for example "512x512 Rgba8".
				detail[text] = detail.GetValueOrDefault(text) + 1;
			}

			perSlot[param] = new Dictionary<string, object>
			{
				["textures"] = distinct.Count,
				["buckets"] = detail.OrderByDescending(b => b.Value)
					.ToDictionary(b => b.Key, b => (object)b.Value),
			};
		}

		return new Dictionary<string, object>
		{
			["draws"] = draws,
			["meshDraws"] = meshDraws,
			// distinct shader materials drawn
			["materials"] = materials.Count,
			// distinct shader materials with a positive wind amplitude
			["swaying"] = wind,
			// scissor/premult/foliage/foliage_normals/envmap/wind
			["switchKinds (scissor,premult,foliage,foliageNormals,envmap,wind)"] =
				kinds.OrderByDescending(k => k.Value)
					.ToDictionary(k => k.Key, k => (object)k.Value),
			["slots"] = perSlot,
		};
	}

	/// <summary>
	/// How many mesh nodes and multimesh copies are mirrored: a node's
	/// global basis is weighed against the root's sign, and each
	/// multimesh copy's basis is read straight from the multimesh buffer.
	/// </summary>
	public static Dictionary<string, object> Mirrored(Node root)
	{
		int nodes = 0, mirroredNodes = 0;
		int batches = 0, copies = 0, mirroredCopies = 0, mixedBatches = 0;
		var examples = new List<string>();

		void Visit(Node node)
		{
			foreach (Node child in node.GetChildren())
			{
				Visit(child);
			}

			if (node is MeshInstance3D mesh && mesh.Mesh != null)
			{
				nodes++;
				if (mesh.GlobalTransform.Basis.Determinant() * RootSign(root) < 0.0f)
				{
					mirroredNodes++;
				}
			}
			else if (node is MultiMeshInstance3D { Multimesh: { } multi } batch
				&& batch.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
			{
				batches++;
				int count = multi.InstanceCount;
				float[] buffer = count > 0 ? multi.Buffer : Array.Empty<float>();
				// The buffer holds each copy as a row-major 3x4 transform, twelve floats, followed
				// by any color and custom data. Dividing by the count gives the per-copy stride,
				// for example 16 with colors, so copy 2 starts at float 32. A count of 0 yields
				// stride 0 and skips the division.
				int stride = count > 0 ? buffer.Length / count : 0;
				int mirrored = 0;
				// A stride under 12 cannot hold a 3D basis, so every copy in such a batch counts
				// as not mirrored.
				for (int i = 0; i < count && stride >= 12; i++)
				{
					int at = i * stride;
					// Each Vector3 is one basis column read down the three rows, which is why the
					// offsets step by 4. A negative determinant means the copy is mirrored.
					var basis = new Basis(
						new Vector3(buffer[at], buffer[at + 4], buffer[at + 8]),
						new Vector3(buffer[at + 1], buffer[at + 5], buffer[at + 9]),
						new Vector3(buffer[at + 2], buffer[at + 6], buffer[at + 10]));
					if (basis.Determinant() < 0.0f)
					{
						mirrored++;
					}
				}

				copies += count;
				mirroredCopies += mirrored;
				// The batch holds both mirrored and unmirrored copies.
				if (mirrored != 0 && mirrored != count)
				{
					mixedBatches++;
				}

				// At most 12 examples are kept. Each one is placed at the batch's custom AABB
				// center in global space.
				if (mirrored != 0 && examples.Count < 12)
				{
					examples.Add(
						$"{batch.Name} {mirrored}/{count} at " +
						$"{batch.GlobalTransform * multi.CustomAabb.GetCenter()}");
				}
			}
		}

		Visit(root);
		return new Dictionary<string, object>
		{
			["nodes"] = nodes,
			["mirroredNodes"] = mirroredNodes,
			["batches"] = batches,
			["copies"] = copies,
			["mirroredCopies"] = mirroredCopies,
			["batchesMixingBoth"] = mixedBatches,
			["examples"] = examples,
		};
	}

	// The root's handedness sign; always -1.
	private static float RootSign(Node root) => -1f;

	private static void Walk(
		Node node,
		string owner,
		Dictionary<string, Group> groups,
		Dictionary<ulong, bool> ownMaterial)
	{
		// See Visit above: geometry is accounted to the owning Peldelix
		// node, not to itself.
		var homeNamespace = node.GetType().Namespace;
		if (homeNamespace != null
			&& homeNamespace.StartsWith("Peldelix", StringComparison.Ordinal))
		{
			owner = node.GetType().Name;
		}

		if (node is GeometryInstance3D geometry
			&& geometry.IsVisibleInTree())
		{
			Count(geometry, owner, groups, ownMaterial);
		}

		foreach (Node child in node.GetChildren())
		{
			Walk(child, owner, groups, ownMaterial);
		}
	}

	private static void Count(
		GeometryInstance3D geometry,
		string owner,
		Dictionary<string, Group> groups,
		Dictionary<ulong, bool> ownMaterial)
	{
		// Only MeshInstance3D and MultiMeshInstance3D nodes carry a mesh;
		// any other geometry is skipped.
		Mesh mesh = null;
		bool skinned = false;
		long instances = 1;
		if (geometry is MeshInstance3D meshInstance)
		{
			mesh = meshInstance.Mesh;
			// A node counts as skinned only with both a skeleton path and a skin.
			skinned = !meshInstance.Skeleton.IsEmpty && meshInstance.Skin != null;
		}
		else if (geometry is MultiMeshInstance3D batch)
		{
			// the multimesh's mesh, drawn once per visible instance
			var multimesh = batch.Multimesh;
			if (multimesh != null)
			{
				mesh = multimesh.Mesh;
				// A visible count of -1 means every instance is visible, so the full instance
				// count is used instead.
				instances = multimesh.VisibleInstanceCount >= 0
					? multimesh.VisibleInstanceCount
					: (long)multimesh.InstanceCount;
			}
		}

		if (mesh == null)
		{
			return;
		}

		if (!groups.TryGetValue(owner, out Group g))
		{
			groups[owner] = g = new Group();
		}

		g.Instances++;
		if (geometry is MultiMeshInstance3D)
		{
			g.MultiMeshes++;
			g.MultiMeshInstances += instances;
		}

		// Nodes that cast no shadow still count toward instances and multimeshes above.
		if (geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.Off)
		{
			return;
		}

		g.Casting++;
		if (geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
		{
			g.ShadowsOnly++;
		}

		if (skinned)
		{
			g.Skinned++;
		}

		ulong meshId = mesh.GetInstanceId();
		g.Meshes.Add(meshId);

		// what each surface would draw as: the node override, else the
		// per-surface override, else the mesh's own
		int surfaceCount = mesh.GetSurfaceCount();
		for (int s = 0; s < surfaceCount; s++)
		{
			Material material = geometry.MaterialOverride
				?? (geometry as MeshInstance3D)?.GetSurfaceOverrideMaterial(s)
				?? mesh.SurfaceGetMaterial(s);
			g.CastingSurfaces++;
			if (material != null)
			{
				g.Materials.Add(material.GetInstanceId());
			}

			// A skinned surface, or one whose material needs its own
			// shadow pass, is drawn by itself; any other surface is
			// shareable per mesh surface.
			if (skinned || NeedsOwnMaterial(material, ownMaterial))
			{
				g.OwnMaterialSurfaces++;
			}
			else
			{
				// The key is the mesh and surface index only, so every instance of a surface
				// collapses into one shared draw, whatever material it carries.
				g.Shareable.Add((meshId, s));
			}
		}
	}

	private static bool NeedsOwnMaterial(
		Material material,
		Dictionary<ulong, bool> cache)
	{
		if (material is not ShaderMaterial shader)
		{
			// A null material, or a standard material with transparency disabled, can use the
			// shared shadow material.
			return material is BaseMaterial3D standard
				&& standard.Transparency != BaseMaterial3D.TransparencyEnum.Disabled;
		}

		ulong key = shader.GetInstanceId();
		// Results are cached per shader material instance for the whole walk, so each one is read
		// once.
		if (cache.TryGetValue(key, out bool cached))
		{
			return cached;
		}

		// alpha scissor or wind sway changes the shadow's shape, so such
		// a material cannot be replaced by a shared one
		var discard = shader.GetShaderParameter(AlphaScissor);
		var amplitude = shader.GetShaderParameter(WindAmplitude);
		// Only a bool true or a float above zero counts here. An integer amplitude does not.
		bool own = (discard.VariantType == Variant.Type.Bool && discard.AsBool())
			|| (amplitude.VariantType == Variant.Type.Float && amplitude.AsDouble() > 0.0);
		cache[key] = own;
		return own;
	}
}
