/*
 * Describes one buffer of a mesh by vertex and face counts and offsets, UV location and stride,
 * and flags recording which parse path or engine kind produced it.
 */
using System.Collections.Generic;

namespace Peldelix.Models
{
    public sealed class MdlMeshBuffer
    {
        public uint VertexCount { get; set; }
        public int VertexOffset { get; set; }
        public uint FaceCount { get; set; }
        public int FaceOffset { get; set; }
        public uint MeshIndex { get; set; }
        public int UvBufferOffset { get; set; }
        public uint UvBufferStride { get; set; }
        public bool IsAltPath { get; set; }
        public bool IsFoliagePath { get; set; }
        public int FoliageVertexStride { get; set; }
        public bool IsEngineSkinned { get; set; }
        public bool IsEngineRigid { get; set; }
        public bool IsEngineTree { get; set; }
        public bool IsEngineInstanced { get; set; }
        public bool SharesLod0Vertices { get; set; }
        /// <summary>
        /// Defaults to -1 rather than 0, so an unset base can be told apart from offset zero.
        /// </summary>
        public int SharedVertexBase { get; set; } = -1;
        public List<MdlSubMesh> SubMeshes { get; } = new List<MdlSubMesh>();
    }
}
