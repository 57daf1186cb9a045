/*
 * Fades a clip's alpha toward a target on a 0 to 100 scale, as an Action whose duration is given
 * in seconds and stored in milliseconds. The static helpers build the common cases and return the
 * result of Action.Add. The synched forms take no duration and set SynchedAction instead.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class Fade : Action
  {
    public Fade(IPubClip thingToFade, double finalAlpha, double duration, object group = null) :
      base(null, 0)
    {
      InitActionData();
      _clip = thingToFade;
      CallbackData = thingToFade;
      // NaN marks the start alpha as not yet read; Run captures the clip's alpha the first time it
      // actually runs, so a delayed fade starts from whatever alpha the clip has at that point.
      StartAlpha = double.NaN;
      FinalAlpha = finalAlpha;
      Duration = duration * 1000;
      Group = group;
    }

    public double StartAlpha { get; set; }

    public double FinalAlpha { get; set; }

    public static Fade Exact(IPubClip thingToFade, double finalAlpha, double duration, object group = null)
    {
      return Action.Add(new Fade(thingToFade, finalAlpha, duration, group));
    }

    public static Fade OutSynched(IPubClip thingToFade, Action synch, object group = null)
    {
      return Add(new Fade(thingToFade, 0, double.NaN, group) { SynchedAction = synch });
    }

    public static Fade InSynched(IPubClip thingToFade, Action synch, object group = null)
    {
      return Add(new Fade(thingToFade, 100, double.NaN, group) { SynchedAction = synch });
    }

    public static Fade Out(IPubClip thingToFade, double duration, object group = null)
    {
      return Add(new Fade(thingToFade, 0, duration, group));
    }

    public static Fade InstantOut(IPubClip thingToFade, object group = null)
    {
      return Add(new Fade(thingToFade, 0, 0, group));
    }

    public static Fade In(IPubClip thingToFade, double duration, object group = null)
    {
      return Action.Add(new Fade(thingToFade, 100, duration, group));
    }

    public static Fade InstantIn(IPubClip thingToFade, object group = null)
    {
      return Action.Add(new Fade(thingToFade, 100, 0, group));
    }

    public override bool Run(double ticks, object callbackData, bool groupActive)
    {
      if (!IncrementTime(ticks))
        return false;

      if (double.IsNaN(StartAlpha))
        StartAlpha = _clip.Alpha;
      // Linear blend: fading from 40 toward 100, half done gives 70.
      _clip.Alpha = (float)(StartAlpha + PercentDone * (FinalAlpha - StartAlpha));

      return PercentDone == 1.0;
    }

    private readonly IPubClip _clip;
  }
}
