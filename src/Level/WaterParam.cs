/*
 * Names the 37 slots of WaterBody.Params. Engine_WaterFile fills every slot in index order for
 * version 2 files, but only the slots in Version3Slots, in that list's order, for version 3 files.
 */
namespace Peldelix.Level;

/// <summary>Slot indices into <see cref="WaterBody.Params"/>.</summary>
public static class WaterParam
{
    public const int FresnelBias = 0;
    public const int ReflectionBias = 1;
    public const int NormalSpeed0X = 2;
    public const int NormalSpeed0Y = 3;
    public const int NormalSpeed1X = 4;
    public const int NormalSpeed1Y = 5;
    public const int NormalScale0X = 6;
    public const int NormalScale0Y = 7;
    public const int NormalScale1X = 8;
    public const int NormalScale1Y = 9;
    /// <summary>
    /// Slots 10 to 17 and 30 to 33 are not in Version3Slots, so for version 3 files they stay NaN
    /// and WaterBody.Param returns its fallback.
    /// </summary>
    public const int DetailSpeed0X = 10;
    public const int DetailSpeed0Y = 11;
    public const int DetailSpeed1X = 12;
    public const int DetailSpeed1Y = 13;
    public const int DetailScale0X = 14;
    public const int DetailScale0Y = 15;
    public const int DetailScale1X = 16;
    public const int DetailScale1Y = 17;
    public const int SurfaceR = 18;
    public const int SurfaceG = 19;
    public const int SurfaceB = 20;
    public const int DeepR = 21;
    public const int DeepG = 22;
    public const int DeepB = 23;
    public const int NormalScale = 24;
    public const int ReflectionScaleX = 25;
    public const int ReflectionScaleY = 26;
    public const int RefractionScaleX = 27;
    public const int RefractionScaleY = 28;
    public const int ReflectionStrength = 29;
    public const int DiffuseAbsorption = 30;
    public const int SpecularReflectionFactor = 31;
    public const int SpecularHighlight = 32;
    public const int SpecularPower = 33;
    public const int GlitterBend = 34;
    public const int GlitterStrength = 35;
    public const int GlitterPower = 36;
    /// <summary>
    /// Sizes WaterBody.Params and the version 2 slot list.
    /// </summary>
    public const int Count = 37;

    /// <summary>The slots a version 3 file stores, in file order.</summary>
    public static readonly int[] Version3Slots =
    [
        0, 1, 2, 3, 4, 5, 6, 7, 8, 9,
        18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29,
        34, 35, 36,
    ];
}
