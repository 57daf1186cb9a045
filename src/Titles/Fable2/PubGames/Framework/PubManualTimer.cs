/*
 * Clock that moves only when Advance adds to it, starting at zero.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class PubManualTimer : IPubTimer
{
    public double Milliseconds { get; private set; }

    public void Advance(double milliseconds) => Milliseconds += milliseconds;
}
