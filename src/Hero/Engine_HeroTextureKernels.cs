namespace Peldelix.Hero;

/// <summary>
/// The per-pixel steps of the hero texture composites, over RGBA8 buffers of
/// <c>pixels</c> pixels.
/// </summary>
public static class Engine_HeroTextureKernels
{
    /// <summary>
    /// Lays <paramref name="colour"/> over <paramref name="output"/>. Coverage is the coverage
    /// texture's alpha times <paramref name="weight"/>; an additive layer adds the covered colour,
    /// any other mixes by coverage, as the texture morphs' own blends do. Output alpha is kept.
    /// </summary>
    public static void Blend(byte[] output, byte[] colour, byte[] coverage, int pixels, int mode, float weight)
    {
        bool additive = mode == (int)TextureMorphBlend.Additive;
        for (int pixel = 0; pixel < pixels; ++pixel)
        {
            int at = pixel * 4;
            float covered = (coverage[at + 3] / 255f) * weight;
            if (covered <= 0f) continue;
            for (int channel = 0; channel < 3; ++channel)
            {
                float mixed = additive ? output[at + channel] + colour[at + channel] * covered
                    : output[at + channel] * (1f - covered) + colour[at + channel] * covered;
                output[at + channel] = (byte)System.Math.Clamp(mixed + 0.5f, 0f, 255f);
            }
        }
    }

    /// <summary>
    /// Colourises <paramref name="from"/> into <paramref name="to"/> (the two may be the same
    /// buffer): each pixel's intensity (its colour weighted by <paramref name="toIntensity"/>) is
    /// shaped by the five-point <paramref name="curve"/> over 0..1, and the unit-brightness
    /// <paramref name="colour"/> is scaled so its own intensity, <paramref name="pivot"/>, meets
    /// the shaped one. The result replaces the pixel's colour by <paramref name="colourAlpha"/>;
    /// alpha is kept.
    /// </summary>
    public static void Colourise(byte[] from, byte[] to, int pixels, float[] colour, float colourAlpha,
        float[] toIntensity, float pivot, float[] curve)
    {
        int segments = curve.Length - 1;
        for (int pixel = 0; pixel < pixels; ++pixel)
        {
            int at = pixel * 4;
            float intensity = System.Math.Clamp(
                (from[at] * toIntensity[0] + from[at + 1] * toIntensity[1] + from[at + 2] * toIntensity[2]) / 255f,
                0f, 1f);
            float position = intensity * segments;
            int low = System.Math.Min(segments - 1, (int)position);
            float shaped = curve[low] + (curve[low + 1] - curve[low]) * (position - low);
            float scale = pivot > 0f ? shaped / pivot : 0f;
            for (int channel = 0; channel < 3; ++channel)
            {
                float tinted = System.Math.Clamp(colour[channel] * scale, 0f, 1f) * 255f;
                float mixed = from[at + channel] + (tinted - from[at + channel]) * colourAlpha;
                to[at + channel] = (byte)System.Math.Clamp(mixed + 0.5f, 0f, 255f);
            }
            to[at + 3] = from[at + 3];
        }
    }
}
