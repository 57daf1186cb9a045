/*
 * Flies each added win clip from where it stood to one shared point, pulsing its scale on the way
 * and fading it out over the last third. It is not a Callback: the owner calls Update with the
 * elapsed ticks, and each win keeps its own clock, offset, alpha and scale.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class AnimateWinNumbers
{
  public AnimateWinNumbers(float x, float y, double chipTravelTime)
  {
    _x = x;
    _y = y;
    _t1 = chipTravelTime;
    _wins = [];
  }

  public void AddWin(IPubClip clip, double delay)
  {
    var win = new Win
    {
      Clip = clip,
      Dx = clip.X - _x,
      Dy = clip.Y - _y,
      Da = clip.Alpha,
      T = -delay,
      S = clip.XScale
    };

    _wins.Add(win);
  }

  public void Update(double ticks)
  {
    for (int i = 0; i < _wins.Count; i++)
    {
      var win = _wins[i];
      win.T += ticks;
      double t = win.T;
      if (t < 0)
        continue;

      bool done = false;
      IPubClip clip = win.Clip;

      if (t >= _t1)
      {
        t = _t1;
        done = true;
      }

      double scale;
      t /= _t1;
      // At t of 0 and 1 the sine is -1, which gives back the original scale, while at t of 0.5 it
      // is 1, which adds 150.
      scale = Math.Sin((t + .75) * Math.PI * 2);
      scale = win.S + 75f * (1 + scale);
      clip.XScale = (float) scale;
      clip.YScale = (float) scale;

      // clips move to their final location
      t = 1 - t;
      if (t < .333)
        clip.Alpha = (float) (win.Da * t / .333);

      clip.X = (float) (_x + win.Dx * t);
      clip.Y = (float) (_y + win.Dy * t);

      if (done)
      {
        clip.Stop();
        // Stepping i back keeps the loop from skipping the win that slides into this slot.
        _wins.RemoveAt(i);
        --i;
      }
    }
  }

  private sealed class Win
  {
    public IPubClip Clip;
    public float Dx;
    public float Dy;
    public float Da;
    public double T;
    public float S;
  }

  private readonly float _x, _y;
  private readonly double _t1;
  private readonly List<Win> _wins;
}
