namespace Peldelix.Animations;

/// <summary>
/// An interval of floats from Min to Max.
/// </summary>
public readonly record struct LocomotionRange(float Min, float Max)
{
    /// <summary>
    /// Whether the value lies strictly inside the interval.
    /// </summary>
    public bool Contains(float value)
    {
        // With Min equal to Max, nothing is contained.
        return value > Min && value < Max;
    }

    /// <summary>
    /// Whether the value lies inside the interval or on one of its bounds.
    /// </summary>
    public bool ContainsInclusive(float value)
    {
        // With Min equal to Max, only that one value is contained.
        return value >= Min && value <= Max;
    }
}
