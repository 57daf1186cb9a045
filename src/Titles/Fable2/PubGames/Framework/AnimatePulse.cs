/*
 * Briefly swells a clip and lets it settle. The sine shaping turns linear progress into 0 at both
 * ends and 1 at the midpoint, so both scales rise by up to 20 above the remembered values and then
 * return.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class AnimatePulse : AnimateBase
  {
    public AnimatePulse(IPubClip clip, double time, double delay) : base(clip, time, delay, StyleLinear)
    {
      _xs = ClipMembers.Remember(clip, "xs", clip.XScale);
      _ys = ClipMembers.Remember(clip, "ys", clip.YScale);
    }

    protected override bool Update(double dt, object callbackData, bool done)
    {
      dt = dt < .5 ? Math.Sin(dt * Math.PI) : Math.Sin((1 - dt) * Math.PI);
      var clip = Object as IPubClip;
      if (clip != null)
      {
        clip.XScale = (float) (dt * 20 + _xs);
        clip.YScale = (float) (dt * 20 + _ys);
      }
      return done;
    }

    private readonly float _xs, _ys;
  }
}
