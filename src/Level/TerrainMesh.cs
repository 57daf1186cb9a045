/*
 * Holds a mesh as flat arrays fixed at construction, each defaulting to empty so both counts read
 * zero.
 */
using System.IO.Compression;

namespace Peldelix.Level;

public sealed class TerrainMesh {
	public float[] Positions { get; init; } = [];
	public float[] Normals { get; init; } = [];
	public float[] Uvs { get; init; } = [];
	public int[] Indices { get; init; } = [];
	public int Width { get; init; }
	public int Height { get; init; }
	public float MinHeight { get; init; }
	public float MaxHeight { get; init; }
	/// <summary>
	/// Three floats per vertex; integer division drops any leftover floats.
	/// </summary>
	public int VertexCount => Positions.Length / 3;
	public int TriangleCount => Indices.Length / 3;
}
