/*
 * Steps a clip through an inclusive frame range whose count is end minus start plus one: for
 * frames 1 to 10, progress 0.55 shows frame 6, and progress 1 is pulled back to frame 10.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class AnimateFrame : AnimateBase
  {
    public AnimateFrame(int startFrame, int endFrame, object target, double time, double delay = 0, int animStyle = StyleLinear) : 
      base(target, time, delay, animStyle)
    {
      _f0 = startFrame;
      _f = endFrame - _f0 + 1;
    }

    protected override bool Update(double dt, object callbackData, bool done)
    {
      int frame = (int) Math.Floor(dt * _f);
      if (frame >= _f)
        --frame;
      ApplyFrame(frame + _f0);
      return done;
    }

    private readonly int _f0, _f;
  }
}
