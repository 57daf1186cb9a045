/*
 * Plain data holders for geometry edits, texture slot patches, material slot entries and section
 * specs. The only behaviour is GetSlot, which maps a numeric slot to a texture field.
 */
using System;
using Godot;

#nullable enable

namespace Peldelix.Models
{
    /// <summary>
    /// Data contracts for mesh geometry edits, material texture slots and mesh sections.
    /// </summary>
    public sealed class MdlGeometryEdit
    {
        public int BufferIndex;
        public float[] Positions = Array.Empty<float>();
        public float[] Uvs = Array.Empty<float>();
        public float[] Normals = Array.Empty<float>();
        public float[] Tangents = Array.Empty<float>();
        /// <summary>
        /// Indices are 16-bit values.
        /// </summary>
        public ushort[] Indices = Array.Empty<ushort>();
    }

    public readonly struct MdlMaterialTexturePatch
    {
        public string? Diffuse { get; init; }
        public string? Specular { get; init; }
        public string? Normal { get; init; }
        public string? EnvironmentMap { get; init; }
        public string? SelfIllumination { get; init; }

        /// <summary>
        /// Slots 0–4 follow the order of the properties above. Any other index, such as 5 or -1,
        /// gives null, as does an unset slot.
        /// </summary>
        public string? GetSlot(int slotIndex) => slotIndex switch
        {
            0 => Diffuse,
            1 => Specular,
            2 => Normal,
            3 => EnvironmentMap,
            4 => SelfIllumination,
            _ => null,
        };
    }

    public readonly struct MdlMaterialSlotEntry
    {
        public int FlatIndex { get; init; }
        public int MeshIndex { get; init; }
        public string MeshName { get; init; }
        public int MaterialIndex { get; init; }
        public MdlMaterial Material { get; init; }
    }

    public readonly struct MdlSectionSpec
    {
        public int MaterialIndex { get; init; }
        public int StartIndex { get; init; }
        public int TriangleCount { get; init; }
        public float[] BoundingBox { get; init; }
    }
}
