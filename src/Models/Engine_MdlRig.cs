using Godot;
using System;
using System.Runtime.CompilerServices;

namespace Peldelix.Models;

/// <summary>
/// A mesh's baked skeleton, read back from the "bone_names" / "bone_parents" /
/// "bone_rest" metadata <see cref="MdlMeshBuilder"/> writes, so callers can tell
/// whether two skeleton meshes share the same binding before handing them to
/// the same <see cref="Skeleton3D"/>.
/// </summary>
public readonly record struct Engine_MdlRig(string[] Names, int[] Parents, float[] Rest)
{
	/// <summary>
	/// Memoized per <see cref="Godot.Mesh"/> reference. Weak keys so cached meshes
	/// stay collectible; never invalidated.
	/// </summary>
	private static readonly ConditionalWeakTable<Mesh, Answer> Cache = new ConditionalWeakTable<Mesh, Answer>();
	/// <summary>
	/// This wrapper lets a null result be cached as well, so meshes without bone metadata are not
	/// rebuilt on every call.
	/// </summary>
	private sealed class Answer
	{
		public Engine_MdlRig? Rig;
	}
	public static Engine_MdlRig? TryFrom(Mesh? mesh)
	{
		if (mesh == null)
		{
			return null;
		}

		if (Cache.TryGetValue(mesh, out Answer? answer))
		{
			return answer.Rig;
		}

		// Metadata added to a mesh after its first query is not seen, because the cached answer is
		// returned instead.
		answer = new Answer { Rig = Build(mesh) };
		Cache.AddOrUpdate(mesh, answer);
		return answer.Rig;
	}

	/// <summary>
	/// Names, parent indices, and the 11-float local rest per bone (rotation
	/// x/y/z/w, then translation, then scale), all read back together so a
	/// caller can compare the whole triple. Returns null when the metadata is
	/// missing or the array lengths disagree.
	/// </summary>
	private static Engine_MdlRig? Build(Mesh mesh)
	{
		if (mesh is not ArrayMesh arrayMesh ||
			!arrayMesh.HasMeta("bone_names") ||
			!arrayMesh.HasMeta("bone_parents") ||
			!arrayMesh.HasMeta("bone_rest"))
		{
			return null;
		}

		var names = arrayMesh.GetMeta("bone_names").AsStringArray();
		var parents = arrayMesh.GetMeta("bone_parents").AsInt32Array();
		var rest = arrayMesh.GetMeta("bone_rest").AsFloat32Array();
		// Rest holds 11 floats per bone, so 3 bones need 33.
		if (names.Length == 0 || parents.Length != names.Length || rest.Length != names.Length * 11)
		{
			return null;
		}

		return new Engine_MdlRig(names, parents, rest);
	}

	/// <summary>
	/// True when all three arrays of <paramref name="other"/> match exactly,
	/// not just the count; a renamed or shuffled bone list is not safely shareable.
	/// </summary>
	public bool HasSameBinding(in Engine_MdlRig other)
	{
		// A default instance has null arrays, and this returns false for it rather than throwing.
		if (Names == null || Names.Length == 0 || Parents == null || Rest == null)
		{
			return false;
		}

		if (other.Names == null || other.Parents == null || other.Rest == null)
		{
			return false;
		}

		// The other rig needs no separate length check, because SequenceEqual is false when
		// lengths differ.
		return Parents.Length == Names.Length
			&& Rest.Length == Names.Length * 11
			&& Names.AsSpan().SequenceEqual(other.Names)
			&& Parents.AsSpan().SequenceEqual(other.Parents)
			&& Rest.AsSpan().SequenceEqual(other.Rest);
	}

	/// <summary>Bone count, for logging.</summary>
	public int BoneCount => Names.Length;

	/// <summary>Bone <paramref name="index"/>'s rest rotation.</summary>
	public Quaternion Rotation(int index)
	{
		// The index is not bounds-checked and must lie in 0..BoneCount-1.
		int o = index * 11;
		// The stored order x, y, z, w matches the Godot Quaternion constructor.
		return new Quaternion(Rest[o + 0], Rest[o + 1], Rest[o + 2], Rest[o + 3]);
	}

	/// <summary>Bone <paramref name="index"/>'s rest translation.</summary>
	public Vector3 Translation(int index)
	{
		int o = index * 11;
		return new Vector3(Rest[o + 4], Rest[o + 5], Rest[o + 6]);
	}

	/// <summary>Bone <paramref name="index"/>'s rest scale.</summary>
	public Vector3 Scale(int index)
	{
		int o = index * 11;
		return new Vector3(Rest[o + 7], Rest[o + 8], Rest[o + 9]);
	}
}
