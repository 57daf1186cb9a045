/*
 * Moves a target in a straight line from a start point to an end point, with each axis
 * interpolated as start plus progress times the stored difference and written through ApplyX and
 * ApplyY.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class AnimatePos : AnimateBase
  {
    public AnimatePos(double startX, double startY, double endX, double endY, object target, double time, double delay = 0,
      int animStyle = StyleLinear) :
        base(target, time, delay, animStyle)
    {
      _x0 = startX;
      _y0 = startY;
      _x = endX - _x0;
      _y = endY - _y0;
    }

    protected override bool Update(double dt, object callbackData, bool done)
    {
      ApplyX(dt * _x + _x0);
      ApplyY(dt * _y + _y0);
      return done;
    }

    private readonly double _x0, _y0, _x, _y;
  }
}
