/*
 * Base class for the tweens that CallbackManager runs. Each Run adds the elapsed ticks to a clock
 * that starts at minus the delay, turns that clock into progress from 0 to 1 through the chosen
 * style, and passes the progress to the subclass Update, which writes it to the target through the
 * Apply helpers. When Update reports done, the optional end callback fires with its user data.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

public abstract class AnimateBase : Callback
{
  public const int StyleLinear = 0;
  public const int StyleEaseIn = 1;
  public const int StyleEaseOut = 2;
  public const double FrameTime60Fps = 1000 / 60.0;
  public const double FrameTime30Fps = 1000 / 30.0;

  protected AnimateBase(object target, double time, double delay, int animStyle)
  {
    Object = target;
    _t = -delay;
    _t1 = time;
    _animStyle = animStyle;
    _callback = null;
    _userData = null;
  }

  protected object Object { get; set; }

  public void SetEndCallback(PubEndCallback endCallback, object endUserData = null)
  {
    _callback = endCallback;
    _userData = endUserData;
  }

  protected virtual bool Update(double dt, object callbackData, bool done) => done;

  public override bool Run(double ticks, object callbackData, bool blocked)
  {
    bool done = false;

    _t += ticks;
    double t = _t;
    // The tween is still inside its delay, for example a delay of 500 with 300 ticks so far, so
    // nothing is applied and the tween stays unfinished.
    if (t < 0)
      return false;

    // Clamping to the duration makes the last update land exactly on the end value, and a duration
    // of exactly 1 counts as finished on its first run past the delay.
    if (t >= _t1 || _t1 == 1)
    {
      t = _t1;
      done = true;
    }

    double dt;
    switch (_animStyle)
    {
      case StyleEaseIn:
        // At half the duration this gives sin(π/4), about 0.71, so the motion is fast early and
        // slows toward the end.
        dt = Math.Sin(t * Math.PI * .5 / _t1);
        break;
      case StyleEaseOut:
        // At half the duration this gives about 0.29, so the motion starts slowly and speeds up.
        dt = 1 - Math.Cos(t * Math.PI * .5 / _t1);
        break;
      default:
        dt = t / _t1;
        break;
    }

    done = Update(dt, callbackData, done);
    if (done)
    {
      _callback?.Invoke(_userData);
    }

    return done;
  }

  protected void ApplyX(double value)
  {
    // Each Apply helper prefers the matching animation interface, falls back to IPubClip, and
    // leaves any other target unchanged.
    if (Object is IAnimPos pos)
    {
      pos.SetX((float) value);
    }
    else if (Object is IPubClip clip)
    {
      clip.X = (float) value;
    }
  }

  protected void ApplyY(double value)
  {
    if (Object is IAnimPos pos)
    {
      pos.SetY((float) value);
    }
    else if (Object is IPubClip clip)
    {
      clip.Y = (float) value;
    }
  }

  protected void ApplyXScale(double value)
  {
    if (Object is IAnimScale scale)
    {
      scale.SetXScale((float) value);
    }
    else if (Object is IPubClip clip)
    {
      clip.XScale = (float) value;
    }
  }

  protected void ApplyYScale(double value)
  {
    if (Object is IAnimScale scale)
    {
      scale.SetYScale((float) value);
    }
    else if (Object is IPubClip clip)
    {
      clip.YScale = (float) value;
    }
  }

  protected void ApplyAlpha(double value)
  {
    if (Object is IAnimAlpha alpha)
    {
      alpha.SetAlpha((float) value);
    }
    else if (Object is IPubClip clip)
    {
      clip.Alpha = (float) value;
    }
  }

  protected void ApplyFrame(int frame)
  {
    if (Object is IAnimFrame animFrame)
    {
      animFrame.SetFrame(frame);
    }
    else if (Object is IPubClip clip)
    {
      clip.GotoAndStop(frame);
    }
  }

  private readonly int _animStyle;
  private double _t;
  private readonly double _t1;
  private PubEndCallback _callback;
  private object _userData;
}
