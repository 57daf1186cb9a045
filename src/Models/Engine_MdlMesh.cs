/*
 * Plain data holders for a parsed model: bones by name and parent index, meshes with materials
 * listed by material index and optional fur floats, each material's texture paths, shader
 * parameters and specular power range, and submeshes that locate a run of faces by start index and
 * count, with a material index and bounding box.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Models
{
    public sealed class MdlBone
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// -1 is the same no-parent value the composite bone table uses for roots.
        /// </summary>
        public int ParentId { get; set; } = -1;
    }

    public sealed class MdlMesh
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>One entry per material index.</summary>
        public List<MdlMaterial> Materials { get; } = new();

        public float[] Fur { get; set; }
    }

    public sealed class MdlMaterial
    {
        public string Shader { get; set; } = string.Empty;

        public string Diffuse { get; set; } = string.Empty;

        public string Specular { get; set; } = string.Empty;

        public string Normal { get; set; } = string.Empty;

        public string EnvironmentMap { get; set; } = string.Empty;

        public string SelfIllumination { get; set; } = string.Empty;

        public string[] ShaderParams { get; set; } = Array.Empty<string>();

        public float[] MaterialFloats { get; set; } = Array.Empty<float>();

        public float[] BlockFloats { get; set; } = Array.Empty<float>();

        public float SpecularPowerMin { get; set; } = 1.0f;

        /// <summary>
        /// The specular power range defaults to 1–20 when a model states none.
        /// </summary>
        public float SpecularPowerMax { get; set; } = 20.0f;

        public float SelfIlluminationScale { get; set; } = 1.0f;

        public uint ShaderType { get; set; }

        public System.Collections.Generic.IReadOnlyDictionary<string, float[]> StatedProperties { get; set; }

        public bool FresnelClass { get; set; }

        public bool CanopyFlag { get; set; }
    }

    public sealed class MdlSubMesh
    {
        public uint RegionIndex { get; set; }

        public uint FaceCount { get; set; }

        public uint StartIndex { get; set; }

        /// <summary>
        /// Indexes MdlMesh.Materials; being a byte, it can reach at most 256 entries.
        /// </summary>
        public byte MaterialIndex { get; set; }

        public byte PrimitiveType { get; set; }

        public float[] BoundingBox { get; set; } = Array.Empty<float>();
    }
}
