/*
 * Tweens a target's alpha from a start value to an end value, storing the start and the difference
 * so that each update writes start plus progress times difference.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class AnimateAlpha : AnimateBase
  {
    public AnimateAlpha(double startAlpha, double endAlpha, object target, double time, double delay = 0, int animStyle = StyleLinear)
      : base(target, time, delay, animStyle)
    {
      _a0 = startAlpha;
      _a = endAlpha - _a0;
    }

    protected override bool Update(double dt, object callbackData, bool done)
    {
      ApplyAlpha(dt * _a + _a0);
      return done;
    }

    private readonly double _a0, _a;
  }
}
