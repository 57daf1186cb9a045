/*
 * Builds and reads shader variant descriptions for three material families. A variant is a list of
 * tokens, each an axis name followed by a decimal value such as "LGHTS3" or "MIST1". The token
 * builders and WithLights produce these lists, and Lights and Booleans read values back out of
 * them. Entry parses a list into an axis map and hands it to a per-family name builder, which maps
 * the request onto an exact variant or a wildcard "_ANY" variant, or returns an empty string when
 * no variant fits. FamilyFor picks the family from the flags on the mesh buffers that use the
 * material.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

#nullable disable
namespace Peldelix.Models;

public static class Engine_ClassicTokensFable3
{
    /// <summary>
    /// Handles and Entry compare against the same literals, so these values must stay equal to
    /// them.
    /// </summary>
    public const string Standard = "STANDARDMATERIAL";

    public const string Tree = "TREEMATERIAL";

    public const string Repeated = "REPEATEDMATERIAL";

    /// <summary>
    /// These are the bit indices passed to PixelBoolean.
    /// </summary>
    public const int EnableMist = 0;

    public const int NeedsScattering = 3;

    public const int NeedsSelfIllumination = 4;

    public const int NeedsEnvmapping = 5;

    public const int IsTransparent = 6;

    public const int DoSHLighting = 7;

    public const int DoStaticSpecularLighting = 9;

    public const int DoSpecularLighting = 10;

    public const int DoFresnelLighting = 11;

    public const int IsColourMorphed = 12;

    /// <summary>
    /// The squared colour length that SpecularStated compares against is this same value, written
    /// there as a literal.
    /// </summary>
    public const float SpecularThreshold = 1f / 16384f;

    public static readonly int[] DistinctLightCounts = new int[5] { 1, 2, 3, 4, 5 };

    public static bool Active => Peldelix.Core.Engine_Title.Active == Peldelix.Core.Engine_Title.Fable3;

    public static bool Handles(string family)
    {
        if (!(family == "STANDARDMATERIAL") && !(family == "TREEMATERIAL"))
        {
            return family == "REPEATEDMATERIAL";
        }

        return true;
    }

    /// <summary>
    /// Because + binds tighter than &lt;&lt;, this shifts by 16 + b. For example,
    /// DoSpecularLighting (10) sets bit 26, which is 0x04000000.
    /// </summary>
    public static uint PixelBoolean(int b)
    {
        return 1u << 16 + b;
    }

    /// <summary>
    /// Modes 0 and 1 give 2. Mode 2 gives 3 only when lightmapped, and every other case gives 0.
    /// The tree builders reject ambient 3 and return an empty name for it.
    /// </summary>
    public static int AmbientFor(byte globalLightingMode, bool lightmapped)
    {
        if (globalLightingMode <= 1u)
        {
            return 2;
        }

        if (globalLightingMode != 2)
        {
            return 0;
        }

        if (!lightmapped)
        {
            return 0;
        }

        return 3;
    }

    /// <summary>
    /// A single light marked singleLocal counts as 2. Every other count is clamped to 0..8.
    /// </summary>
    public static int GroupCount(int lights, bool singleLocal)
    {
        if (lights == 1 && singleLocal)
        {
            return 2;
        }

        return Math.Clamp(lights, 0, 8);
    }

    public static int LightBlocks(int lights)
    {
        // Rounds up to whole blocks of four, treating negative counts as 0. For example, 5 lights
        // give (5+3)/4 = 2 blocks and 0 lights give 0.
        return (Math.Max(lights, 0) + 3) / 4;
    }

    /// <summary>
    /// STSP is emitted as 1 only when specular is also on, so a static specular flag without
    /// specular is dropped.
    /// </summary>
    public static List<string> StandardPixelTokens(int ambient, int lights, bool mist, bool colourMorph, bool specular, bool staticSpecular, bool sh, bool fresnel, bool selfIllumination, bool envmap)
    {
        return new List<string>
        {
            "LGHTS" + lights,
            Bit("MIST", mist),
            "AMB" + ambient,
            Bit("CMRPH", colourMorph),
            Bit("SP", specular),
            Bit("STSP", specular && staticSpecular),
            Bit("SH", sh),
            Bit("FR", fresnel),
            Bit("SELF", selfIllumination),
            Bit("ENV", envmap)
        };
    }

    /// <summary>
    /// The skin and fix axes are always emitted as zero. The colour morph axis is named COL here
    /// but CMRPH in the pixel tokens.
    /// </summary>
    public static List<string> StandardVertexTokens(int ambient, bool colourMorph, bool specular)
    {
        return new List<string>
        {
            "AMB" + ambient,
            Bit("COL", colourMorph),
            "SKN0",
            "FIX0",
            Bit("SP", specular)
        };
    }

    /// <summary>
    /// A canopy is encoded as TRUNK0, and its specular axis is forced off.
    /// </summary>
    public static List<string> TreePixelTokens(int ambient, int lights, bool mist, bool specular, bool canopy)
    {
        return new List<string>
        {
            "LGHTS" + lights,
            Bit("MIST", mist),
            "AMB" + ambient,
            Bit("SP", specular && !canopy),
            Bit("TRUNK", !canopy)
        };
    }

    public static List<string> TreeVertexTokens(int ambient, int lights, bool specular, bool canopy)
    {
        return new List<string>
        {
            "LGHTS" + lights,
            "AMB" + ambient,
            Bit("SP", specular && !canopy),
            Bit("TRUNK", !canopy)
        };
    }

    public static List<string> RepeatedPixelTokens(int lights, bool mist, bool grass, bool normal)
    {
        return new List<string>
        {
            "LGHTS" + lights,
            Bit("MIST", mist),
            Bit("GRASS", grass),
            Bit("NRM", normal)
        };
    }

    public static List<string> RepeatedVertexTokens(bool collision, bool grass, bool normal, bool wind)
    {
        return new List<string>
        {
            Bit("COLL", collision),
            Bit("GRASS", grass),
            Bit("NRM", normal),
            Bit("WIND", wind)
        };
    }

    /// <summary>
    /// Keeps token order. Every token starting with "LGHTS" is replaced by the clamped count. Mist
    /// tokens are rewritten only when mist has a value, so null leaves them untouched.
    /// </summary>
    public static List<string> WithLights(IEnumerable<string> tokens, int lights, bool? mist)
    {
        List<string> list = new List<string>();
        foreach (string token in tokens)
        {
            if (token.StartsWith("LGHTS", StringComparison.Ordinal))
            {
                list.Add("LGHTS" + Math.Clamp(lights, 0, 8));
                continue;
            }

            if (mist.HasValue)
            {
                bool value = mist.Value;
                if (token.StartsWith("MIST", StringComparison.Ordinal))
                {
                    list.Add(Bit("MIST", value));
                    continue;
                }
            }

            list.Add(token);
        }

        return list;
    }

    /// <summary>
    /// Returns the value of the first token whose axis is exactly LGHTS. "LGHTS_ANY" has no
    /// trailing digits, so it does not match, and a list without a match gives 0.
    /// </summary>
    public static int Lights(IEnumerable<string> tokens)
    {
        foreach (string token in tokens)
        {
            var (axis, value) = Split(token);
            if (axis == "LGHTS")
            {
                return value;
            }
        }

        return 0;
    }

    /// <summary>
    /// The scattering bit is always set. Tokens with value 0 add nothing, and axes outside the
    /// switch (AMB, LGHTS, GRASS, TRUNK) contribute 0u. For example, ["MIST1", "SP1"] gives bits
    /// 16, 19 and 26.
    /// </summary>
    public static uint Booleans(IEnumerable<string> pixelTokens)
    {
        uint mask = PixelBoolean(NeedsScattering);
        foreach (string pixelToken in pixelTokens)
        {
            var (axis, value) = Split(pixelToken);
            if (value <= 0)
            {
                continue;
            }

            mask |= axis switch
            {
                "MIST" => PixelBoolean(EnableMist),
                "SP" => PixelBoolean(DoSpecularLighting),
                "STSP" => PixelBoolean(DoStaticSpecularLighting),
                "SH" => PixelBoolean(DoSHLighting),
                "FR" => PixelBoolean(DoFresnelLighting),
                "CMRPH" => PixelBoolean(IsColourMorphed),
                "SELF" => PixelBoolean(NeedsSelfIllumination),
                "ENV" => PixelBoolean(NeedsEnvmapping),
                _ => 0u,
            };
        }

        return mask;
    }

    /// <summary>
    /// Order of tokens does not matter, except that a repeated axis keeps its last value. Any axis
    /// that is absent reads as 0.
    /// </summary>
    public static string Entry(string stage, string family, IEnumerable<string> tokens)
    {
        Dictionary<string, int> axes = new Dictionary<string, int>(StringComparer.Ordinal);
        int V(string axis)
        {
            if (!axes.TryGetValue(axis, out var value))
            {
                return 0;
            }

            return value;
        }

        foreach (string token in tokens)
        {
            var (axis, value) = Split(token);
            axes[axis] = value;
        }

        // Only the exact stage "PSHADER" selects pixel names, and any other stage string is
        // treated as vertex.
        bool pixel = stage == "PSHADER";
        string name;
        if (!(family == "STANDARDMATERIAL"))
        {
            if (family == "TREEMATERIAL")
            {
                if (!pixel)
                {
                    // A missing TRUNK axis reads as 0 and is therefore treated as a canopy.
                    name = TreeVertex(V("AMB"), V("LGHTS"), V("SP") != 0, V("TRUNK") == 0);
                }
                else
                {
                    name = TreePixel(V("AMB"), V("LGHTS"), V("MIST") != 0, V("SP") != 0, V("TRUNK") == 0);
                }
            }
            else if (family == "REPEATEDMATERIAL")
            {
                if (!pixel)
                {
                    name = RepeatedVertex(V("COLL") != 0, V("GRASS") != 0, V("NRM") != 0, V("WIND") != 0);
                }
                else
                {
                    name = RepeatedPixel(V("LGHTS"), V("MIST") != 0, V("GRASS") != 0, V("NRM") != 0);
                }
            }
            else
            {
                // An unknown family produces an empty name.
                name = string.Empty;
            }
        }
        else
        {
            if (pixel)
            {
                name = StandardPixel(V("AMB"), V("LGHTS"), V("MIST") != 0, V("CMRPH") != 0, V("SP") != 0, V("STSP") != 0, V("SH") != 0, V("FR") != 0, V("SELF") != 0, V("ENV") != 0);
            }
            else
            {
                name = StandardVertex(V("AMB"), V("COL") != 0, V("SKN"), V("FIX") != 0, V("SP") != 0);
            }
        }

        return name;
    }

    public static string StandardPixel(int ambient, int lights, bool mist, bool colourMorph, bool specular, bool staticSpecular, bool sh, bool fresnel, bool selfIllumination, bool envmap)
    {
        string Uber(string count)
        {
            return $"PSHADER_STANDARDMATERIAL_{count}_MIST_ANY_AMB{ambient}_CMRPH_ANY_SP_ANY_STSP_ANY_SH_ANY_FR_ANY_SELF_ANY_ENV_ANY";
        }

        // Only ambient 0, 2 and 3 have standard pixel variants.
        if (ambient != 0 && ambient != 2 && ambient != 3)
        {
            return string.Empty;
        }

        // Ambient 0, or a light count outside 1..4, falls back to the variant that is wildcard on
        // the light count as well.
        if (ambient == 0 || lights < 1 || lights > 4)
        {
            return Uber("LGHTS_ANY");
        }

        bool staticSpecularOn = specular && staticSpecular;
        // This lists the specular, static-specular and SH combinations that have their own exact
        // variant. Ambient 3 (the non-2 branch here) has two combinations and ambient 2 has three.
        // Fresnel never affects the choice.
        bool hasOwnVariant = ((ambient != 2) ? ((!specular && !staticSpecularOn && !sh) || (specular && staticSpecularOn && !sh)) : ((!specular && !staticSpecularOn && !sh) || (specular && !staticSpecularOn && !sh) || (specular && staticSpecularOn && sh)));
        // Any of mist, colour morph, self-illumination or envmap forces the uber variant for this
        // light count. For example, ambient 2 with 3 lights, specular on and static specular off,
        // with everything else off, yields
        // "..._LGHTS3_MIST0_AMB2_CMRPH0_SP1_STSP0_SH0_FR0_SELF0_ENV0".
        if (mist || colourMorph || selfIllumination || envmap || !hasOwnVariant)
        {
            return Uber("LGHTS" + lights);
        }

        return $"PSHADER_STANDARDMATERIAL_LGHTS{lights}_MIST0_AMB{ambient}_CMRPH0_SP{B(specular)}_STSP{B(staticSpecularOn)}_SH{B(sh)}_FR{B(fresnel)}_SELF0_ENV0";
    }

    public static string StandardVertex(int ambient, bool colourMorph, int skin, bool fix, bool specular)
    {
        if (ambient != 0 && ambient != 2 && ambient != 3)
        {
            return string.Empty;
        }

        // Skin must be 0..3, and fix needs skin 1 or 2. Ambient 3 excludes skin 1 and 2. For
        // example, ambient 2 with skin 1 and fix on is valid, while ambient 3 with skin 1 returns
        // empty.
        if (skin < 0 || skin > 3 || (fix && skin != 1 && skin != 2) || (ambient == 3 && (skin == 1 || skin == 2)))
        {
            return string.Empty;
        }

        return $"VSHADER_STANDARDMATERIAL_AMB{ambient}_COL{B(colourMorph)}_SKN{skin}_FIX{B(fix)}_SP{B(specular)}";
    }

    public static string TreePixel(int ambient, int lights, bool mist, bool specular, bool canopy)
    {
        // Tree variants accept ambient 0, 1 and 2, unlike the standard family.
        if (ambient != 0 && ambient != 1 && ambient != 2)
        {
            return string.Empty;
        }

        // Canopy pixels keep the mist flag and are wildcard only on the light count.
        if (canopy)
        {
            return $"PSHADER_TREEMATERIAL_LGHTS_ANY_MIST{B(mist)}_AMB{ambient}_SP0_TRUNK0";
        }

        // A trunk with anything other than exactly one light is wildcard on lights, mist and
        // specular.
        if (lights != 1)
        {
            return $"PSHADER_TREEMATERIAL_LGHTS_ANY_MIST_ANY_AMB{ambient}_SP_ANY_TRUNK1";
        }

        return $"PSHADER_TREEMATERIAL_LGHTS1_MIST{B(mist)}_AMB{ambient}_SP{B(specular)}_TRUNK1";
    }

    public static string TreeVertex(int ambient, int lights, bool specular, bool canopy)
    {
        if (ambient != 0 && ambient != 1 && ambient != 2)
        {
            return string.Empty;
        }

        // The trunk vertex variant is wildcard on lights but keeps the specular flag. The canopy
        // cases below branch on whether there is exactly one light.
        if (!canopy)
        {
            return $"VSHADER_TREEMATERIAL_LGHTS_ANY_AMB{ambient}_SP{B(specular)}_TRUNK1";
        }

        if (lights != 1)
        {
            return $"VSHADER_TREEMATERIAL_LGHTS_ANY_AMB{ambient}_SP_ANY_TRUNK0";
        }

        return $"VSHADER_TREEMATERIAL_LGHTS1_AMB{ambient}_SP0_TRUNK0";
    }

    public static string RepeatedPixel(int lights, bool mist, bool grass, bool normal)
    {
        // Any light count other than 1, including 0, maps to LGHTS_ANY.
        return $"PSHADER_REPEATEDMATERIAL_{((lights == 1) ? "LGHTS1" : "LGHTS_ANY")}_MIST{B(mist)}_GRASS{B(grass)}_NRM{B(normal)}";
    }

    public static string RepeatedVertex(bool collision, bool grass, bool normal, bool wind)
    {
        return $"VSHADER_REPEATEDMATERIAL_COLL{B(collision)}_GRASS{B(grass)}_NRM{B(normal)}_WIND{B(wind)}";
    }

    public static string FamilyFor(MdlMaterial material, MdlInfo info)
    {
        // Without model info the material defaults to the standard family.
        if (info == null)
        {
            return "STANDARDMATERIAL";
        }

        MaterialUsage usage = new MaterialUsage();
        usage.material = material;
        usage.tree = false;
        usage.instanced = false;
        // The base meshes and every LOD are scanned into one usage object. A tree flag from any of
        // them wins over an instanced flag.
        usage.Scan(info.Meshes, info.MeshBuffers);
        foreach (MdlLod lod in info.Lods)
        {
            usage.Scan(lod.Meshes, lod.MeshBuffers);
        }

        if (!usage.tree)
        {
            if (!usage.instanced)
            {
                return "STANDARDMATERIAL";
            }

            return "REPEATEDMATERIAL";
        }

        return "TREEMATERIAL";
    }

    public static bool SpecularStated(MdlMaterial material)
    {
        // Returns false when the properties are missing or the colour has fewer than three
        // components.
        if (material.StatedProperties == null || !material.StatedProperties.TryGetValue("SpecularColour", out var value) || value.Length < 3)
        {
            return false;
        }

        // Compares the squared length of the first three components, so the colour length must be
        // at least 1/128. For example, (0.01, 0, 0) gives 0.0001 and passes, while (0.005, 0, 0)
        // gives 0.000025 and fails.
        return value[0] * value[0] + value[1] * value[1] + value[2] * value[2] >= 1f / 16384f;
    }

    private static string Bit(string axis, bool on)
    {
        return axis + (on ? "1" : "0");
    }

    private static int B(bool on)
    {
        if (!on)
        {
            return 0;
        }

        return 1;
    }

    /// <summary>
    /// Splits off the run of trailing digits as the value. For example, "LGHTS12" becomes ("LGHTS",
    /// 12).
    /// </summary>
    private static (string Axis, int Value) Split(string token)
    {
        int digitsStart = token.Length;
        while (digitsStart > 0 && char.IsDigit(token[digitsStart - 1]))
        {
            digitsStart--;
        }

        // A token with no trailing digits, such as "MIST_ANY", or made only of digits, is returned
        // whole with value 0.
        if (digitsStart == token.Length || digitsStart == 0)
        {
            return (Axis: token, Value: 0);
        }

        // A digit run too large for int makes int.Parse throw an OverflowException.
        return (Axis: token.Substring(0, digitsStart), Value: int.Parse(token.AsSpan(digitsStart), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Accumulates, across several Scan calls, whether any buffer of a mesh using the material
    /// carries the tree or instanced flag.
    /// </summary>
    private sealed class MaterialUsage
    {
        public MdlMaterial material;

        public bool tree;

        public bool instanced;

        internal void Scan(List<MdlMesh> meshes, IEnumerable<MdlMeshBuffer> buffers)
        {
            // Only the first mesh in this list that uses the material is considered. Its index is
            // matched against the buffers passed alongside the list.
            int index = meshes.FindIndex(mesh => mesh.Materials.Contains(material));
            if (index < 0)
            {
                return;
            }

            foreach (MdlMeshBuffer buffer in buffers)
            {
                if (buffer.MeshIndex == index)
                {
                    // The flags are OR-ed, so once set by any buffer they stay set for later
                    // scans.
                    tree |= buffer.IsEngineTree;
                    instanced |= buffer.IsEngineInstanced;
                }
            }
        }
    }
}
