/*
 * Clamps ints and doubles into [min, max]; when min exceeds max, min wins, so Clamp(5, 10, 0)
 * gives 10.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// OutpostPubGames.cs:42-49.
/// </summary>
public static class Util
{
    public static double Clamp(double x, double min, double max) => x <= min ? min : (x >= max ? max : x);

    public static int Clamp(int x, int min, int max) => x <= min ? min : (x < max ? x : max);
}
