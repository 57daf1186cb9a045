/*
 * Tween whose per-step work is a caller-supplied function, which receives the eased progress, the
 * target, its own data and the done flag. The function's return value replaces done, so the
 * function can end the tween early.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class AnimateCallback : AnimateBase
  {
    public AnimateCallback(PubAnimFunction animFunction, object animData, object target, double time, double delay,
                           int animStyle) :
      base(target, time, delay, animStyle)
    {
      _animFunction = animFunction;
      _animData = animData;
    }

    protected override bool Update(double dt, object callbackData, bool done)
    {
      if (_animFunction != null)
        done = _animFunction(dt, Object, _animData, done);
      return done;
    }

    private readonly PubAnimFunction _animFunction;
    private readonly object _animData;
  }
}
