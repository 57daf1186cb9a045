/*
 * Plays a jackpot clip once. On its first update after the delay it attaches a new clip to the
 * root at the next free depth. Each step it maps progress onto the clip's frames and relocalizes
 * the label, and it removes the clip when done.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class AnimateJackpot : AnimateBase
  {
    public AnimateJackpot(string locText, Localizer localizer, IPubClip root, double time, double delay = 0, int animStyle = StyleLinear) :
      base(null, time, delay, animStyle)
    {
      _locText = locText;
      _localizer = localizer;
      _root = root;
    }

    protected override bool Update(double dt, object callbackData, bool done)
    {
      if (Object == null)
      {
        Object = _root.AttachMovie("jackpot", "jackpot", _root.GetNextHighestDepth());
      }

      IPubClip jackpot = Object as IPubClip;
      if (jackpot == null)
        return done;

      // Progress 1 would give TotalFrames, so the frame is pulled back by one before the +1 offset
      // is added.
      int frame = (int) Math.Floor(dt * jackpot.TotalFrames);
      if (frame >= jackpot.TotalFrames)
        --frame;

      jackpot.GotoAndStop(frame + 1);

      IPubClip textClip = jackpot.GetChild("label");
      if (textClip != null)
      {
        _localizer?.Localize(textClip, _locText);
      }

      if (done)
      {
        _localizer = null;
        jackpot.RemoveMovieClip();
      }

      return done;
    }

    private readonly string _locText;
    private readonly IPubClip _root;
    private Localizer _localizer;
  }
}
