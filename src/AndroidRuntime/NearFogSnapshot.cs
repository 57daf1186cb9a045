namespace Peldelix.AndroidRuntime;

/// <summary>One near-fog knot: the fog's transmittance per colour channel.</summary>
public readonly record struct NearFogRgb(float Red, float Green, float Blue);

/// <summary>
/// The five near-fog knots of one atmosphere update, spaced <see cref="AndroidLeanShading.Knot"/>
/// apart, and whether they hold values yet.
/// </summary>
public sealed record NearFogSnapshot(bool Ready, NearFogRgb Knot0, NearFogRgb Knot1, NearFogRgb Knot2,
    NearFogRgb Knot3, NearFogRgb Knot4)
{
    public NearFogRgb At(int index) => index switch
    {
        0 => Knot0,
        1 => Knot1,
        2 => Knot2,
        3 => Knot3,
        4 => Knot4,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };
}
