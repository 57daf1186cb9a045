/*
 * Tweens a single number from start to end into an IAnimValue target's Value. A target of any
 * other type is still timed and finishes, but receives nothing.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class AnimateValue : AnimateBase
  {
    public AnimateValue(double startValue, double endValue, object target, double time, double delay, int animStyle) :
      base(target, time, delay, animStyle)
    {
      _v0 = startValue;
      _v = endValue - _v0;
    }

    protected override bool Update(double dt, object callbackData, bool done)
    {
      if (Object is IAnimValue value)
        value.Value = dt * _v + _v0;
      return done;
    }

    private readonly double _v0, _v;
  }
}
