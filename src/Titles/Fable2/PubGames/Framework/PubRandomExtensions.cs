using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// For positive n, Range(n) yields 0 to n-1. A count of zero always yields 0.
/// </summary>
public static class PubRandomExtensions
{
    /// <summary>
    /// OutpostPubGames.cs:51-54. Unbiased to the same degree the original is
    /// (floor of a [0,1) draw).
    /// </summary>
    public static int Range(this IPubRandom random, int countExclusive)
        => (int) Math.Floor(random.NextDouble() * countExclusive);
}
