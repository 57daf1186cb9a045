using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Peldelix.Models
{
    /// <summary>
    /// A decoded mesh: attribute arrays ready for construction as a Godot
    /// ArrayMesh.
    /// </summary>
    public sealed class MdlGeometry
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>Region tag of the mesh.</summary>
        public string Region { get; set; } = string.Empty;
        public MdlMaterial? Material { get; set; }

        /// <summary>xyz per vertex.</summary>
        public float[] Positions { get; set; } = Array.Empty<float>();
        /// <summary>xyz per vertex.</summary>
        public float[] Normals { get; set; } = Array.Empty<float>();
        /// <summary>xy per vertex, first UV set.</summary>
        public float[] Uvs { get; set; } = Array.Empty<float>();
        /// <summary>xyzw per vertex; empty when the vertex format has no
        /// tangent frame.</summary>
        public float[] Tangents { get; set; } = Array.Empty<float>();
        /// <summary>4 skin influences per vertex.</summary>
        public int[] BoneIds { get; set; } = Array.Empty<int>();
        public float[] BoneWeights { get; set; } = Array.Empty<float>();
        /// <summary>Triangle list indices into the attribute arrays.</summary>
        public uint[] Indices { get; set; } = Array.Empty<uint>();
        /// <summary>Source vertex index per vertex.</summary>
        public int[] SourceVertices { get; set; } = Array.Empty<int>();
        /// <summary>Cloth record index, -1 when none.</summary>
        public int ClothRecord { get; set; } = -1;

        /// <summary>
        /// Extra LODs — (threshold, indices).
        /// </summary>
        public List<(float Threshold, uint[] Indices)> Lods { get; } = new();

        /// <summary>
        /// A buffer-backed geometry counts vertices by SourceVertices, because its Positions array
        /// need not be filled.
        /// </summary>
        public int VertexCount => VerticesIn is not null ? SourceVertices.Length : Positions.Length / 3;
        /// <summary>
        /// Integer division ignores leftover indices that do not make a whole triangle.
        /// </summary>
        public int TriangleCount => Indices.Length / 3;
        /// <summary>
        /// A buffer-backed geometry reports tangents even when the Tangents array is empty.
        /// </summary>
        public bool HasTangents => Tangents.Length != 0 || VerticesIn is not null;
        public bool HasBones => BoneIds.Length != 0;

        /// <summary>An override wins; otherwise detected once from the
        /// positions and indices.</summary>
        private bool? _hasExplicitBothSides;
        public bool HasExplicitBothSides
        {
            // Detection runs on the first read and the result is cached. Positions or Indices
            // assigned afterwards do not change it unless the property is set explicitly.
            get => _hasExplicitBothSides ??= Engine_MdlGeometry.DetectExplicitBothSides(Positions, Indices);
            set => _hasExplicitBothSides = value;
        }

        /// <summary>
        /// False when normals were computed rather than read from the file.
        /// </summary>
        public bool AuthoredNormals { get; set; }

        /// <summary>
        /// True when this mesh shares its vertex list with a sibling LOD.
        /// </summary>
        public bool SharesLod0Vertices { get; set; }

        /// <summary>Source mesh buffer for on-demand attribute decoding;
        /// null for constructed geometries, which use the backing arrays
        /// directly.</summary>
        internal MdlMeshBuffer? VerticesIn { get; set; }
    }
}
