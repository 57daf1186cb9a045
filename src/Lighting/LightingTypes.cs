/*
 * Fixed unsigned 32-bit keys for lighting fields, and a struct holding three Godot Vector4 values,
 * one per colour channel.
 */
using Godot;

namespace Peldelix.Lighting;

public static class LightingHash
{
    public const uint MainLightShadowed = 1172800697u;
    public const uint AmbientColour = 771144763u;
    public const uint LightmapColour = 3075880351u;
    public const uint AmbientNormalMapDarkeningColour = 2425164043u;
    public const uint AmbientColourRed = 1920350624u;
    public const uint AmbientColourGreen = 4068438688u;
    public const uint AmbientColourBlue = 668850763u;
    public const uint AmbientColourFactor = 3041213310u;
    public const uint LightmapColourRed = 3005720860u;
    public const uint LightmapColourGreen = 2861821548u;
    public const uint LightmapColourBlue = 992998855u;
    public const uint LightmapColourFactor = 3001256842u;
    public const uint AmbientNormalMapDarkeningColourRed = 2220857904u;
    public const uint AmbientNormalMapDarkeningColourGreen = 112968368u;
    public const uint AmbientNormalMapDarkeningColourBlue = 1687963259u;
}

/// <summary>
/// Each channel holds four floats, so one sample stores twelve values in all, and assigning the
/// struct copies all of them.
/// </summary>
public struct ProbeSample
{
    public Vector4 R;
    public Vector4 G;
    public Vector4 B;
}
