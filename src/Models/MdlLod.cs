/*
 * Groups the bones, meshes, hide regions and mesh buffers of one level of detail, identified by
 * Index; every list starts empty.
 */
using System.Collections.Generic;

namespace Peldelix.Models
{
    public sealed class MdlLod
    {
        public int Index { get; set; }
        public List<MdlBone> Bones { get; } = new List<MdlBone>();
        public List<MdlMesh> Meshes { get; } = new List<MdlMesh>();
        public List<string> HideRegions { get; } = new List<string>();
        public List<MdlMeshBuffer> MeshBuffers { get; } = new List<MdlMeshBuffer>();
    }
}
