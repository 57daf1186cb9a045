/*
 * Decides whether a decoration preview overlaps nearby visible geometry, and how far it may move
 * before something stops it. Blocked takes candidate instance ids from the rendering broadphase or
 * from the caller and runs Overlaps on each mesh instance and each multimesh instance. Overlaps
 * brings the other mesh into the preview's local space, rejects it by bounds, tests triangles
 * chunk by chunk against the preview box, and then uses a ray-parity test to catch a box sitting
 * wholly inside the mesh. LimitMovement samples poses along a move and checks them against the
 * interior and the objects, and Slide chains several LimitMovement calls. Parsed faces stay cached
 * across calls until Clear.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2;

/// <summary>Overlap tests and swept movement limits for a decoration preview against the interior
/// and the visible meshes and multimesh instances around it. Queries the preview's 3D world, so it
/// needs the tree.</summary>
public sealed class Engine_DecorateCollision
{
	/// <summary>
	/// Written by LimitMovement and overwritten by Slide with the OR of its calls, so read it right
	/// after the call that set it.
	/// </summary>
	public bool MovementBlocked { get; private set; }

	// Faces and per-chunk bounds, parsed once per mesh and cached
	private readonly Dictionary<Mesh, (Vector3[] Faces, Aabb[] Chunks)> _meshes = [];

	// Crossing distances the scanline crossing count collects per cast
	private readonly HashSet<int> _crossings = [];
	/// <summary>
	/// A multiple of 3, so every chunk holds whole triangles (32 per chunk) and chunk loops can
	/// step by 3 from each chunk start.
	/// </summary>
	private const int ChunkSize = 96;

	/// <summary>
	/// Cache entries are keyed by Mesh reference and are never rebuilt on their own, so call this
	/// when meshes may have changed.
	/// </summary>
	public void Clear() => _meshes.Clear();

	/// <summary>Test the preview's current pose against the candidates the rendering broadphase finds
	/// around its inset bounds. Leave preview visibility to its caller.</summary>
	public bool Blocked(MeshInstance3D preview, Transform3D source, bool excludeSource)
	{
		Mesh? mesh = preview.Mesh;
		// A preview with no mesh counts as blocked.
		if (mesh is null) return true;
		Transform3D pose = preview.GlobalTransform;
		return Blocked(preview, source, excludeSource, RenderingServer.InstancesCullAabb(pose * Inset(mesh.GetAabb(), pose), preview.GetWorld3D().Scenario));
	}
	public bool Blocked(MeshInstance3D preview, Transform3D source, bool excludeSource, ReadOnlySpan<long> candidates) => Blocked(preview, preview.GlobalTransform, source, excludeSource, candidates);
	private bool Blocked(MeshInstance3D preview, Transform3D pose, Transform3D source, bool excludeSource, ReadOnlySpan<long> candidates)
	{
		Mesh? mesh = preview.Mesh;
		if (mesh is null) return true;
		// previewBox stays in mesh-local space for the exact tests, while previewWorld is its
		// world box, used only to cull multimesh instances cheaply.
		Aabb previewBox = Inset(mesh.GetAabb(), pose), previewWorld = pose * previewBox;
		foreach (long id in candidates)
		{
			// Ids that no longer resolve, the preview itself, hidden geometry and shadow-only
			// casters are ignored.
			if (GodotObject.InstanceFromId((ulong) id) is not GeometryInstance3D geometry || geometry == preview || !geometry.IsVisibleInTree() || geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly) continue;
			Transform3D gt = geometry.GlobalTransform;
			// With excludeSource, the piece being moved is skipped when it is the same mesh at
			// approximately the source transform, so the piece cannot block itself.
			if (geometry is MeshInstance3D meshed && meshed.Mesh is Mesh solid && !(excludeSource && solid == mesh && gt.IsEqualApprox(source)) && Overlaps(previewBox, pose, solid, gt)) return true;
			if (geometry is MultiMeshInstance3D group && group.Multimesh is MultiMesh multi && multi.Mesh is Mesh shared)
			{
				// A VisibleInstanceCount of -1 means every instance is drawn.
				int count = multi.VisibleInstanceCount < 0 ? multi.InstanceCount : multi.VisibleInstanceCount;
				Aabb sharedBox = shared.GetAabb();
				for (int index = 0; index < count; index++)
				{
					Transform3D part = gt * multi.GetInstanceTransform(index);
					// Instances scaled to nothing are skipped, as are those whose world box misses
					// the preview.
					if (Math.Abs(part.Basis.Determinant()) < 1e-6f || !previewWorld.Intersects(part * sharedBox) || (excludeSource && shared == mesh && part.IsEqualApprox(source))) continue;
					if (Overlaps(previewBox, pose, shared, part)) return true;
				}
			}
		}
		return false;
	}

	public float LimitMovement(MeshInstance3D preview, Transform3D source, bool excludeSource, Engine_DecorateInterior interior, Transform3D offset, Vector3 from, float yaw, Vector3 to, float turn)
		=> LimitMovement(preview, source, excludeSource, interior, offset, from, new Vector3(0f, yaw, 0f), to, new Vector3(0f, turn, 0f), true);
	public float LimitMovement(MeshInstance3D preview, Transform3D source, bool excludeSource, Engine_DecorateInterior interior, Transform3D offset, Vector3 from, float yaw, Vector3 to, float turn, ReadOnlySpan<long> candidates)
		=> LimitMovement(preview, source, excludeSource, interior, offset, from, new Vector3(0f, yaw, 0f), to, new Vector3(0f, turn, 0f), true, candidates);
	/// <summary>Fraction of the move from `from` to `to`, turning by the short path towards `turn`,
	/// that the pose can travel before it leaves the interior, crosses a surface or overlaps an object.
	/// One call covers a bounded number of samples; the first blocked sample is refined by bisection.</summary>
	public float LimitMovement(MeshInstance3D preview, Transform3D source, bool excludeSource, Engine_DecorateInterior interior, Transform3D offset, Vector3 from, Vector3 angles, Vector3 to, Vector3 turn, bool objects)
	{
		MovementBlocked = true;
		Mesh? mesh = preview.Mesh;
		if (mesh is null) return 0f;
		Aabb localOuter = offset * mesh.GetAabb();
		// Builds a vector from the largest absolute coordinate on each axis of the bounds'
		// corners, which bounds the pivot-to-corner distance; for bounds (-1,0,-2) to (1,3,1) it
		// gives (1,3,2), radius about 3.74.
		float localRadius = localOuter.Position.Abs().Max(localOuter.End.Abs()).Length();
		// Growing the swept box by that radius covers the piece at any rotation along the path.
		Aabb motion = new Aabb(from, Vector3.Zero).Expand(to).Grow(localRadius);
		return LimitMovement(preview, source, excludeSource, interior, offset, from, angles, to, turn, objects, objects ? RenderingServer.InstancesCullAabb(motion, preview.GetWorld3D().Scenario) : []);
	}
	public float LimitMovement(MeshInstance3D preview, Transform3D source, bool excludeSource, Engine_DecorateInterior interior, Transform3D offset, Vector3 from, Vector3 angles, Vector3 to, Vector3 turn, bool objects, ReadOnlySpan<long> candidates)
	{
		MovementBlocked = true;
		Mesh? mesh = preview.Mesh;
		// Invalid input leaves MovementBlocked true; it is cleared only once the input is known to
		// be usable.
		if (mesh is null || !from.IsFinite() || !to.IsFinite() || !angles.IsFinite() || !turn.IsFinite()) return 0f;
		MovementBlocked = false;
		Aabb localBounds = mesh.GetAabb();
		bool Reject(Transform3D pose) => !interior.Contains(localBounds, pose) || interior.CrossesSurface(localBounds, pose);
		Aabb localOuter = offset * localBounds;
		float localRadius = localOuter.Position.Abs().Max(localOuter.End.Abs()).Length();
		Vector3 angleStep = Engine_DecorateControls.InterpolateAngles(angles, turn, 1f) - angles;
		float distance = from.DistanceTo(to);
		// Turning is charged as arc length: the sum of the absolute angle changes times the
		// radius.
		float rotationLength = angleStep.Abs().Dot(Vector3.One) * localRadius;
		float travel = distance + rotationLength;
		// A move with no travel returns 1 without testing any pose.
		if (travel < 1e-6f) return 1f;
		Vector3 scale = offset.Basis.Scale.Abs();
		Vector3 localHalf = scale * localBounds.Size;
		bool still = from.IsEqualApprox(to);
		// Sample spacing is a quarter of the smallest scaled extent, clamped to 5 mm to 5 cm; an
		// extent of 0.4 gives 0.1, clamped to 0.05.
		float resolveMetres = Math.Clamp(Math.Min(localHalf.X, Math.Min(localHalf.Y, localHalf.Z)) * 0.25f, 0.005f, 0.05f);
		int maximumSteps = still ? 64 : 24;
		// The fraction of the move this call covers. With spacing 0.05, 24 steps and travel 2, it
		// is 0.6 and steps becomes 24, so the call can return 0.6 with MovementBlocked false; with
		// travel 0.5 it is 1 and steps becomes 10.
		float stillStep = Math.Min(1.0f, resolveMetres * maximumSteps / travel);
		int steps = Math.Clamp((int) Math.Ceiling(travel * stillStep / resolveMetres), 1, maximumSteps);
		float discovered = 0f;
		for (int index = 1; index <= steps; index++)
		{
			float weight = stillStep * index / steps;
			Transform3D pose = Engine_DecorateControls.Pose(from.Lerp(to, weight), angles + angleStep * weight) * offset;
			if (Reject(pose) || (objects && Blocked(preview, pose, source, excludeSource, candidates)))
			{
				MovementBlocked = true;
				float blocked = weight;
				// Six halvings between the last clear weight and the first blocked one narrow the
				// stop to 1/64 of a sample gap.
				for (int step = 0; step < 6; step++)
				{
					float half = (discovered + blocked) * 0.5f;
					Transform3D probe = Engine_DecorateControls.Pose(from.Lerp(to, half), angles + angleStep * half) * offset;
					if (Reject(probe) || (objects && Blocked(preview, probe, source, excludeSource, candidates))) blocked = half;
					else discovered = half;
				}
				// Always the last weight known to be clear, never the blocked one.
				return discovered;
			}
			discovered = weight;
		}
		return discovered;
	}

	// Slide along the surface hit ahead of the piece, then move axis by axis (Y, X, Z) as far as
	// each allows.
	public Vector3 Slide(MeshInstance3D preview, Transform3D source, bool excludeSource, Engine_DecorateInterior interior, Transform3D offset, Vector3 at, Vector3 angles, Vector3 requested, bool objects)
	{
		Vector3 requestedMove = requested - at;
		if (requestedMove.LengthSquared() < 1e-6f || preview.Mesh is null) return at;
		Aabb pivotBounds = preview.Mesh.GetAabb();
		Transform3D pivotPose = Engine_DecorateControls.Pose(at, angles) * offset;
		Vector3 pivotCentre = pivotPose * pivotBounds.GetCenter();
		bool blocked = false;
		// Casts from the piece's centre along the move, far enough to cover the move, the mesh
		// diagonal and one more metre; a hit gives the wall normal to slide along.
		if (interior.Surface(pivotCentre, requestedMove.Normalized(), requestedMove.Length() + preview.Mesh.GetAabb().Size.Length() + 1f, out _, out Vector3 wallNormal))
		{
			// Removes the part of the move that points into the wall.
			Vector3 slide = requestedMove.Slide(wallNormal);
			float allowed = LimitMovement(preview, source, excludeSource, interior, offset, at, angles, at + slide, angles, objects);
			at += slide * allowed;
			blocked |= MovementBlocked;
		}
		for (int axis = 0; axis < 3; axis++)
		{
			// Axes go in the order Y, X, Z, each starting from wherever the previous step stopped.
			int index = axis == 0 ? 1 : axis == 1 ? 0 : 2;
			Vector3 next = at;
			next[index] = requested[index];
			float allowed = LimitMovement(preview, source, excludeSource, interior, offset, at, angles, next, angles, objects);
			// Moves only the allowed fraction toward the requested coordinate on this axis.
			at = at.Lerp(next, allowed);
			blocked |= MovementBlocked;
		}
		MovementBlocked = blocked;
		return at;
	}
	public static Aabb Inset(Aabb bounds, Transform3D pose)
	{
		// Each side shrinks by 10% of the size or by 1.5 cm in world units, whichever is smaller;
		// dividing by scale turns world units into local ones. Size 1 at scale 2 gives min(0.1,
		// 0.0075). This keeps touching surfaces from counting as overlaps.
		Vector3 scale = pose.Basis.Scale.Abs();
		Vector3 inset = new Vector3(
			Math.Min(bounds.Size.X * 0.1f, 0.015f / Math.Max(scale.X, 0.001f)),
			Math.Min(bounds.Size.Y * 0.1f, 0.015f / Math.Max(scale.Y, 0.001f)),
			Math.Min(bounds.Size.Z * 0.1f, 0.015f / Math.Max(scale.Z, 0.001f)));
		return new Aabb(bounds.Position + inset, bounds.Size - inset * 2f);
	}

	public bool Overlaps(Aabb bounds, Transform3D pose, Mesh mesh, Transform3D other)
	{
		// Non-finite or degenerate transforms report no overlap.
		if (!pose.IsFinite() || !other.IsFinite() || Math.Abs(pose.Basis.Determinant()) < 1e-6f || Math.Abs(other.Basis.Determinant()) < 1e-6f) return false;
		Transform3D inverse = pose.AffineInverse();
		// Maps the other mesh's local space into the preview's local space, where the box is
		// axis-aligned.
		Transform3D relative = inverse * other;
		if (!bounds.Intersects(relative * mesh.GetAabb())) return false;
		if (!_meshes.TryGetValue(mesh, out (Vector3[] Faces, Aabb[] Chunks) cached))
		{
			Vector3[] faces = mesh.GetFaces();
			// Ceiling division: 100 face vertices give 2 chunks.
			Aabb[] chunks = new Aabb[(faces.Length + ChunkSize - 1) / ChunkSize];
			for (int chunk = 0; chunk < chunks.Length; chunk++)
			{
				Aabb value = new Aabb(faces[chunk * ChunkSize], Vector3.Zero);
				for (int index = chunk * ChunkSize + 1; index < Math.Min(faces.Length, (chunk + 1) * ChunkSize); index++) value = value.Expand(faces[index]);
				chunks[chunk] = value;
			}
			cached = (faces, chunks);
			_meshes.Add(mesh, cached);
		}
		for (int chunk = 0; chunk < cached.Chunks.Length; chunk++)
		{
			if (!bounds.Intersects(relative * cached.Chunks[chunk])) continue;
			for (int index = chunk * ChunkSize; index + 2 < Math.Min(cached.Faces.Length, (chunk + 1) * ChunkSize); index += 3)
				if (Triangle(bounds, relative * cached.Faces[index], relative * cached.Faces[index + 1], relative * cached.Faces[index + 2])) return true;
		}
		// No triangle meets the box, so it is either clear or wholly inside the mesh; the parity
		// test on its centre decides which.
		Vector3 point = relative.AffineInverse() * bounds.GetCenter();
		if (!mesh.GetAabb().HasPoint(point)) return false;
		// Parity is exact only for a crossing. If another triangle shares an edge the cast can see
		// both, so remove exact duplicate distances. The direction is deliberately not axis-aligned.
		Vector3 ray = new Vector3(1f, 0.371f, 0.193f).Normalized();
		_crossings.Clear();
		for (int index = 0; index < cached.Faces.Length; index += 3)
		{
			// A ray-triangle intersection in which v and w are barycentric weights along the two
			// edges and distance is measured along the ray.
			Vector3 first = cached.Faces[index], edge = cached.Faces[index + 1] - first, second = cached.Faces[index + 2] - first;
			Vector3 normal = ray.Cross(second);
			float denominator = edge.Dot(normal);
			if (Math.Abs(denominator) < 1e-7f) continue;
			Vector3 from = point - first;
			float v = from.Dot(normal) / denominator;
			if (v is < 0f or > 1f) continue;
			Vector3 q = from.Cross(edge);
			float w = ray.Dot(q) / denominator;
			if (w < 0f || v + w > 1f) continue;
			float distance = second.Dot(q) / denominator;
			// Only hits ahead count, rounded to 1/10000 of a unit, so equal distances merge in the
			// set.
			if (distance > 0f) _crossings.Add((int) Math.Round(distance * 10000f));
		}
		// An odd number of crossings means the centre lies inside the mesh.
		return (_crossings.Count & 1) == 1;
	}

	// Separating-axis test of a triangle against a box.
	public static bool Triangle(Aabb bounds, Vector3 a, Vector3 b, Vector3 c)
	{
		// Working relative to the box centre lets the box project symmetrically as plus or minus
		// radius on every axis.
		Vector3 center = bounds.GetCenter(), half = bounds.Size * 0.5f;
		a -= center; b -= center; c -= center;
		Vector3 edgeA = b - a, edgeB = c - b, edgeC = a - c;
		// Thirteen candidate axes: the three box normals, the triangle normal, and nine
		// edge-cross-axis products. A zero cross product projects everything to 0 and never
		// separates.
		if (Separated(Vector3.Right, half, a, b, c) || Separated(Vector3.Up, half, a, b, c) || Separated(Vector3.Back, half, a, b, c) || Separated(edgeA.Cross(edgeB), half, a, b, c)) return false;
		foreach (Vector3 edge in new[] { edgeA, edgeB, edgeC })
			if (Separated(edge.Cross(Vector3.Right), half, a, b, c) || Separated(edge.Cross(Vector3.Up), half, a, b, c) || Separated(edge.Cross(Vector3.Back), half, a, b, c)) return false;
		return true;
	}
	private static bool Separated(Vector3 axis, Vector3 half, Vector3 a, Vector3 b, Vector3 c)
	{
		// radius is the box's half-extent along the axis; the triangle is separated when all three
		// projections lie beyond it on the same side.
		float radius = axis.Abs().Dot(half), first = axis.Dot(a), second = axis.Dot(b), third = axis.Dot(c);
		return Math.Min(first, Math.Min(second, third)) > radius || Math.Max(first, Math.Max(second, third)) < -radius;
	}
}
