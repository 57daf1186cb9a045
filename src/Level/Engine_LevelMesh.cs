using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;
using Environment = System.Environment;

namespace Peldelix.Level;

/// <summary>
/// Engine_LevelMesh — Godot meshes out of a <see cref="TerrainMesh"/> (tangents included, so the
/// normal-mapped ground lights correctly), either as one mesh or split into chunks.
///
/// The surface is returned <b>unrepaired</b>: no vertex repair is applied to a level mesh.
/// </summary>
public static class Engine_LevelMesh
{
	/// <summary>
	/// The ground → an (unrepaired) Godot mesh: one surface, position/normal/tangent/uv0, indexed.
	/// </summary>
	public static ArrayMesh ToArrayMesh(TerrainMesh terrain, string surfaceName)
	{
		int n = terrain.VertexCount;
		var ids = new int[n];
		// Identity mapping: the whole terrain becomes one surface and its indices are used
		// unchanged.
		for (int v = 0; v < n; v++) ids[v] = v;
		var mesh = new ArrayMesh();
		AddSurface(mesh, terrain, ids, terrain.Indices, surfaceName);
		return mesh;
	}

	/// <summary>
	/// Chunk size in cells on a side used by <see cref="ToChunkMeshes"/>. Neighbouring chunks share
	/// their border row of vertices, so the join is gap-free.
	/// </summary>
	public const int ChunkCells = 64;

	/// <summary>Number of surfaces whose LODs survived <see cref="Engine_TerrainLod"/>'s budget
	/// cap (for logging). Delegates to <see cref="Engine_TerrainLod.SurfacesWithLods"/>.</summary>
	public static int SurfacesWithLods => Engine_TerrainLod.SurfacesWithLods;

	public static List<ArrayMesh> ToChunkMeshes(TerrainMesh terrain, string name)
	{
		int w = terrain.Width, h = terrain.Height;
		// Fewer than two vertices on a side means no cells, so the result is an empty list.
		if (w < 2 || h < 2) return new List<ArrayMesh>();
		// Chunks per side = ceiling of cells / 64; for example 129 vertices is 128 cells and 2
		// chunks, while 130 vertices gives 3 chunks with a last one only one cell wide.
		int nx = Math.Max(1, (w - 1 + ChunkCells - 1) / ChunkCells);
		int nz = Math.Max(1, (h - 1 + ChunkCells - 1) / ChunkCells);
		var meshes = new ArrayMesh[nz * nx];
		// Each chunk is built independently from read-only vertex/index arrays and writes only its
		// own slot, so they can all be built in parallel.
		var parallel = new ParallelOptions {
			MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 2) };
		// Headless keeps a single-threaded build.
		if (DisplayServer.GetName() == "headless") parallel.MaxDegreeOfParallelism = 1;
		Parallel.For(0, meshes.Length, parallel, at =>
		{
			int cz = at / nx, cx = at % nx;
			// The max bound is inclusive, so a chunk spans up to 65 vertices and its border row is
			// copied into both neighbours.
			int minZ = cz * ChunkCells, maxZ = Math.Min(h - 1, minZ + ChunkCells);
			int minX = cx * ChunkCells, maxX = Math.Min(w - 1, minX + ChunkCells);
			int cw = maxX - minX + 1, ch = maxZ - minZ + 1;

			// The cell grid renumbered 0..: its own compact vertex array and indices.
			var ids = new int[cw * ch];
			int n = 0;
			for (int tz = minZ; tz <= maxZ; ++tz)
				for (int tx = minX; tx <= maxX; ++tx)
					ids[n++] = tz * w + tx;
			var idx = new int[(cw - 1) * (ch - 1) * 6];
			int k = 0;
			for (int tz = 0; tz < ch - 1; ++tz)
				for (int tx = 0; tx < cw - 1; ++tx) {
					int i00 = tz * cw + tx, i10 = i00 + 1, i01 = i00 + cw, i11 = i01 + 1;
					// Both triangles of a cell keep the same winding; swapping any pair flips
					// which side faces out.
					idx[k++] = i00; idx[k++] = i01; idx[k++] = i10;
					idx[k++] = i10; idx[k++] = i01; idx[k++] = i11;
				}

			var m = new ArrayMesh();
			AddSurface(m, terrain, ids, idx, $"{name}[{cx},{cz}]");
			// Each iteration writes only its own slot, so the list comes back row-major as cz * nx
			// + cx.
			meshes[at] = m;
		});
		return new List<ArrayMesh>(meshes);
	}

	/// <summary>One surface = a compact vertex set + its indices, with normals, tangents and LODs.</summary>
	private static void AddSurface(ArrayMesh mesh, TerrainMesh terrain, int[] vertexIds, int[] indices, string surfaceName)
	{
		int n = vertexIds.Length;
		var pos = new Vector3[n]; var nrm = new Vector3[n]; var uv = new Vector2[n]; var tan = new float[n * 4];
		for (int v = 0; v < n; ++v) {
			int src = vertexIds[v];
			pos[v] = new(terrain.Positions[src * 3], terrain.Positions[src * 3 + 1], terrain.Positions[src * 3 + 2]);
			var nm = new Vector3(terrain.Normals[src * 3], terrain.Normals[src * 3 + 1], terrain.Normals[src * 3 + 2]);
			nrm[v] = nm;
			uv[v] = new(terrain.Uvs[src * 2], terrain.Uvs[src * 2 + 1]);
			// Tangent: T = normalize(E1 - (E1·N)N) with E1 = (1,0,0); w = +1 is the bitangent sign.
			// Singularity case: N ≈ ±X falls back to T = (1,0,0).
			var proj = new Vector3(1, 0, 0) - nm * nm.X;
			var t = proj.LengthSquared() > 1e-8f ? proj.Normalized() : new Vector3(1, 0, 0);
			tan[v * 4] = t.X; tan[v * 4 + 1] = t.Y; tan[v * 4 + 2] = t.Z; tan[v * 4 + 3] = 1;
		}
		var arrays = new Godot.Collections.Array();
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = pos;
		arrays[(int)Mesh.ArrayType.Normal] = nrm;
		arrays[(int)Mesh.ArrayType.Tangent] = tan;
		arrays[(int)Mesh.ArrayType.TexUV] = uv;
		arrays[(int)Mesh.ArrayType.Index] = indices;
		var lods = Engine_TerrainLod.For(mesh, arrays, pos, nrm, indices);
		Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays, null, lods, 0);
		// The surface just added is the last one, so count - 1 names it.
		mesh.SurfaceSetName(mesh.GetSurfaceCount() - 1, surfaceName);
		// Publish this surface's LOD levels.
		Engine_MdlSurfaceArrays.RecordLevels(mesh, mesh.GetSurfaceCount() - 1, lods);
	}
}
