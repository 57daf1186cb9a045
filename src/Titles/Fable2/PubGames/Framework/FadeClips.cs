/*
 * Sets one shared alpha on every clip in a list, rising from 0 to 100 for a fade in or, with a
 * difference of -100, falling from 100 to 0 for a fade out.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class FadeClips : AnimateBase
{
  public FadeClips(bool fadeIn, IPubClip[] clips, double time, double delay, int animStyle) :
    base(null, time, delay, animStyle)
  {
    _clips = clips;
    _a0 = fadeIn ? 0 : 100;
    _a = 100 - _a0 - _a0;
  }

  protected override bool Update(double dt, object callbackData, bool done)
  {
    var alpha = (float) (dt * _a + _a0);
    
    foreach (var clip in _clips)
      clip.Alpha = alpha;

    return done;
  }

  private readonly IPubClip[] _clips;
  private readonly double _a0, _a;
}
