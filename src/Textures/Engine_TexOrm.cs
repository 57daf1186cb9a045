using System;
using Godot;
using FileAccess = Godot.FileAccess;
using Image = Godot.Image;

namespace Peldelix.Textures;

/// <summary>Terrain ORM packing: R = cavity AO derived from the normal map,
/// G = roughness from the specular map's gloss mapped onto the layer's
/// power range, B = metallic from the specular colour, A = the solved
/// relief height.</summary>
public static partial class Engine_TexOrm
{
    private static byte[] CavityFromNormal(Image normal, int width, int height, float strength, ReadOnlySpan<byte> solvedHeight = default)
    {
        // Works on a copy, so the caller's normal image keeps its mips and format.
        Image keyed = (Image)normal.Duplicate(false);
        keyed.ClearMipmaps();
        // Godot's Image.Convert refuses compressed formats, so this must come first.
        if (keyed.IsCompressed())
        {
            keyed.Decompress();
        }
        keyed.Convert(Image.Format.Rgba8);
        // Matches the size TryPack uses, so cavity[t / 4] indexes the same texel as the packed
        // output.
        if (keyed.GetWidth() != width || keyed.GetHeight() != height)
        {
            keyed.Resize(width, height);
        }
        return CavityFromNormalBytes(keyed.GetData(), width, height, strength, solvedHeight: solvedHeight);
    }

    /// <summary>The cavity term from an already decoded RGBA8 normal map that tiles.</summary>
    public static byte[] CavityFromTilingNormal(byte[] rgba, int width, int height, float strength)
        => CavityFromNormalBytes(rgba, width, height, strength, tiling: true);

    /// <summary>
    /// Cavity occlusion per texel from RGBA8 normal bytes: 255 is open, lower is occluded. A
    /// texel darkens where the surface curves inward - where the solved height (when given, one
    /// byte per texel) lies below its eight neighbours' mean, otherwise where the normal's slopes
    /// converge (a positive divergence of the height gradient). Tiling maps wrap at the edges;
    /// others clamp.
    /// </summary>
    private static byte[] CavityFromNormalBytes(byte[] rgba, int width, int height, float strength,
        bool tiling = false, ReadOnlySpan<byte> solvedHeight = default)
    {
        int count = width * height;
        var cavity = new byte[count];
        if (count == 0 || rgba.Length < count * 4)
        {
            Array.Fill(cavity, (byte)255);
            return cavity;
        }
        int Wrap(int v, int size) => tiling ? ((v % size) + size) % size : Math.Clamp(v, 0, size - 1);
        bool useHeight = solvedHeight.Length >= count;
        float[] gx = useHeight ? Array.Empty<float>() : new float[count];
        float[] gy = useHeight ? Array.Empty<float>() : new float[count];
        if (!useHeight)
        {
            for (int p = 0; p < count; p++)
            {
                float nx = Decode(rgba, p, 0), ny = Decode(rgba, p, 1);
                float nz = MathF.Sqrt(Math.Max(1f - nx * nx - ny * ny, 0.04f));
                gx[p] = -nx / nz;
                gy[p] = -ny / nz;
            }
        }
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int p = y * width + x;
                float concave;
                if (useHeight)
                {
                    float sum = 0f;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            if (dx != 0 || dy != 0)
                                sum += solvedHeight[Wrap(y + dy, height) * width + Wrap(x + dx, width)];
                    concave = (sum / 8f - solvedHeight[p]) / 255f * 8f;
                }
                else
                {
                    int left = y * width + Wrap(x - 1, width), right = y * width + Wrap(x + 1, width);
                    int down = Wrap(y - 1, height) * width + x, up = Wrap(y + 1, height) * width + x;
                    concave = (gx[right] - gx[left]) * 0.5f + (gy[up] - gy[down]) * 0.5f;
                }
                float open = 1f - strength * Math.Clamp(concave, 0f, 1f);
                cavity[p] = (byte)Math.Clamp(MathF.Round(open * 255f), 0f, 255f);
            }
        }
        return cavity;
    }

    /// <summary>Saturation gate (max-min) times a luminance gate, scaled by strength.</summary>
    private static byte Metallic(float r, float g, float b, float strength)
    {
        if (strength <= 0f)
        {
            return 0;
        }
        float hi = Math.Max(r, Math.Max(g, b));
        float lo = Math.Min(r, Math.Min(g, b));
        float saturation = hi - lo;
        float luma = (0.2126f * r) + (0.7152f * g) + (0.0722f * b);
        // Grey texels have saturation 0 and get 0. Example: (1, 0.8, 0.2) has saturation 0.8 and
        // luma about 0.8, so both gates are 1 and strength 1 gives 255.
        float saturationGate = Smoothstep(0.06f, 0.35f, saturation);
        float luminanceGate = Smoothstep(0.2f, 0.6f, luma);
        return (byte)Math.Clamp(MathF.Round(saturationGate * luminanceGate * strength * 255f), 0f, 255f);
    }

    private static float Smoothstep(float edge0, float edge1, float value)
    {
        float t = Math.Clamp((value - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - (2f * t));
    }

    /// <summary>Maps one 8-bit channel of an RGBA8 texel to -1..1.</summary>
    private static float Decode(byte[] pixels, int texel, int channel)
        => (pixels[(texel * 4) + channel] / 255f * 2f) - 1f;

    /// <summary>Packs an RGBA8 ORM image from the specular and normal maps: R = cavity AO from the normal, G = roughness from
    /// the specular gloss alpha mapped onto [powerMin, powerMax], B = metallic from the specular colour, A = the solved height
    /// when withHeight is set. Returns null when no input contributes.</summary>
    public static Image TryPack(Image specular, Image normal, float powerMin, float powerMax, float aoStrength,
        float metallicStrength, bool withHeight, out bool packedHeight)
    {
        // Set before any return, so a null result always leaves it false.
        packedHeight = false;
        byte[] gloss = null;
        int width;
        int height;
        if (specular != null)
        {
            Image keyed = (Image)specular.Duplicate(false);
            keyed.ClearMipmaps();
            if (keyed.IsCompressed())
            {
                keyed.Decompress();
            }
            keyed.Convert(Image.Format.Rgba8);
            // The specular map fixes the output size. The normal is resized to it, and only
            // without a specular does the normal set the size.
            width = keyed.GetWidth();
            height = keyed.GetHeight();
            gloss = keyed.GetData();
        }
        else if (normal != null)
        {
            width = normal.GetWidth();
            height = normal.GetHeight();
        }
        else
        {
            return null;
        }
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        byte[] packed = new byte[width * height * 4];
        byte[] solved = normal != null && withHeight ? Engine_TexHeight.TrySolve(normal, width, height) : null;
        // TrySolve may return null, so the out flag reports whether alpha really holds height.
        packedHeight = solved != null;
        byte[] cavity = normal != null && aoStrength > 0f
            ? CavityFromNormal(normal, width, height, aoStrength, solved ?? ReadOnlySpan<byte>.Empty)
            : null;
        // For example, a normal alone with aoStrength 0 and withHeight false gives null.
        if (cavity == null && solved == null && gloss == null)
        {
            return null;
        }
        for (int t = 0; t + 3 < packed.Length; t += 4)
        {
            // No cavity means 255, which is no occlusion.
            packed[t] = cavity == null ? (byte)255 : cavity[t / 4];
            if (gloss != null && t + 3 < gloss.Length)
            {
                // gloss alpha -> specular power within [min, max] -> roughness
                float gloss01 = gloss[t + 3] / 255f;
                // Example with range [2, 98]: gloss 255 gives p = 98 and roughness sqrt(2/100) =
                // 0.14, stored as 36. Gloss 0 gives p = 2, roughness 0.71, stored as 180.
                float p = powerMin + ((powerMax - powerMin) * gloss01);
                float r = Math.Clamp(MathF.Sqrt(2f / (p + 2f)), 0f, 1f);
                packed[t + 1] = (byte)Math.Clamp(MathF.Round(r * 255f), 0f, 255f);
                packed[t + 2] = Metallic(gloss[t] / 255f, gloss[t + 1] / 255f, gloss[t + 2] / 255f, metallicStrength);
            }
            else
            {
                // Without a specular map the texel is fully rough and non-metallic.
                packed[t + 1] = 255;
                packed[t + 2] = 0;
            }
            // Alpha is 255 when no height was solved.
            packed[t + 3] = solved == null ? (byte)255 : solved[t / 4];
        }
        return Image.CreateFromData(width, height, false, Image.Format.Rgba8, packed);
    }

    /// <summary>Per-plane cache id from the power bounds.</summary>
    public static string CacheId(float powerMin, float powerMax) => $"orm-v4-{powerMin:R}-{powerMax:R}";
}
