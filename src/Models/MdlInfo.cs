/*
 * Gathers everything a parse extracts from one model file into a mutable object that the parsers
 * fill in place. Lists are get-only and created empty, and the array properties start as empty
 * arrays, so callers can iterate without null checks. Body has no initializer and stays null
 * unless a parser sets it.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Models
{
    public sealed class MdlInfo
    {
        public uint HeaderSize { get; set; }
        public bool HasBoneTransforms { get; set; }
        public uint MeshCount { get; set; }
        public bool HasTreeTag { get; set; }
        /// <summary>
        /// Set together with BodyBytesStated on the stub routes, where only a header was read and
        /// the stated body length is kept.
        /// </summary>
        public bool IsStub { get; set; }
        public long BodyBytesStated { get; set; }
        public bool IsEngineFormat { get; set; }
        public byte[] Body { get; set; }
        public uint Version { get; set; }
        public byte MeshKind { get; set; }
        public byte GlobalLightingMode { get; set; }
        public byte MovementMode { get; set; }
        public bool SphereCollisions { get; set; }
        public float WindAmplitude { get; set; }
        public float WindSpeed { get; set; }
        public float NormalGradientTop { get; set; }
        public float NormalGradientBottom { get; set; }
        /// <summary>
        /// Computed rather than stored: a MovementMode of 1 or 2 gives true, and any other value
        /// gives false.
        /// </summary>
        public bool SwaysInWind => MovementMode == 1 || MovementMode == 2;
        public uint LodCount { get; set; }
        public float LodReference { get; set; }
        public uint RigidCount { get; set; }
        public uint SkinnedCount { get; set; }
        public byte SectionFlag { get; set; }
        /// <summary>
        /// Set only by the MeshFile header walk; otherwise it stays empty.
        /// </summary>
        public string Magic { get; set; } = string.Empty;
        public List<MdlBone> Bones { get; } = new List<MdlBone>();
        public List<float[]> BoneTransforms { get; } = new List<float[]>();
        public float[] LightmapUvs { get; set; } = Array.Empty<float>();
        public List<MdlMesh> Meshes { get; } = new List<MdlMesh>();
        public List<MdlMeshBuffer> MeshBuffers { get; } = new List<MdlMeshBuffer>();
        public List<string> HideRegions { get; } = new List<string>();
        public uint[] LodSizes { get; set; } = Array.Empty<uint>();
        public List<MdlLod> Lods { get; } = new List<MdlLod>();
        public float[] FileBoundingSphere { get; set; } = Array.Empty<float>();
        public float[] FileBoundingBox { get; set; } = Array.Empty<float>();
        public List<string> Tags { get; } = new List<string>();
        public uint[] ShDescriptor { get; set; } = Array.Empty<uint>();
        public float[] ShProbeData { get; set; } = Array.Empty<float>();
        public List<MdlClothBlock> ClothBlocks { get; } = new List<MdlClothBlock>();
        public List<MdlFurBlock> FurBlocks { get; } = new List<MdlFurBlock>();
    }
}
