/*
 * Counts a delay down by the elapsed ticks and, once it reaches zero or below, calls the end
 * callback and finishes. With Blocking set, it holds back the callbacks queued after it, or its
 * group's later members, until then.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class Delay : Callback
{
  public Delay(double delay, PubEndCallback endCallback, object endUserData, object group, bool blocking)
  {
    _t = delay;
    _callback = endCallback;
    _userData = endUserData;
    Group = group;
    Blocking = blocking;
  }

  public override bool Run(double ticks, object callbackData, bool blocked)
  {
    _t -= ticks;
    var done = _t <= 0; 
    if (done)
      _callback?.Invoke(_userData);
    return done;
  }

  private double _t;
  private readonly PubEndCallback _callback;
  private readonly object _userData;
}
