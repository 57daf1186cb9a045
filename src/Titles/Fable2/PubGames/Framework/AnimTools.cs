namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Receives the user data registered with it when an animation finishes.
/// </summary>
public delegate void PubEndCallback(object userData);

/// <summary>
/// time is the eased progress from 0 to 1. The return value replaces the done flag, so true ends
/// the animation.
/// </summary>
public delegate bool PubAnimFunction(double time, object animationTarget, object animationData, bool done);

/// <summary>
/// The animation style argument of the tweens: None is plain linear progress, no easing.
/// </summary>
public static class PubAnimParams
{
    public const int None = AnimateBase.StyleLinear;
}
