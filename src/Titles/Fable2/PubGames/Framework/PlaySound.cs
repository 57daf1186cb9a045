/*
 * Plays an audio cue as an Action. Once passes the action to Add straight away, while Delayed
 * starts the action's clock at minus the delay, converting it from seconds to milliseconds. Run
 * plays the cue on each run that IncrementTime allows and finishes when PercentDone reaches 1.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework
{
  public sealed class PlaySound : Action
  {
    public PlaySound(Audio audio, string cue, object group = null) : base(null, 0)
    {
      InitActionData();
      _audio = audio;
      Cue = cue;
      Group = group;
    }

    public string Cue { get; set; }

    public static PlaySound Once(Audio audio, string cue, object group = null)
    {
      return Add(new PlaySound(audio, cue, group));
    }

    public static PlaySound Delayed(Audio audio, string cue, double delay, object group = null)
    {
      var action = Add(new PlaySound(audio, cue, group));
      action.Time = -delay * 1000;
      return action;
    }

    public override bool Run(double ticks, object callbackData, bool groupActive)
    {
      if (!IncrementTime(ticks))
        return false;

      _audio.PlaySound(Cue);

      return PercentDone == 1.0;
    }
    
    private readonly Audio _audio;
  }
}
