/*
 * Pooled action that turns a clip's Rotation, in degrees, from its value at the first Run to a
 * target angle, either over a duration or tied to another action through SynchedAction. Factories
 * build on To or Synched and may then set ForcedDirection to fix the turning sense. Run reads the
 * start angle once and resolves the direction. It then shifts the start by whole turns so that
 * plain linear interpolation travels that way, and reports completion when PercentDone is exactly
 * 1.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower
{
  public sealed class Rotate : Action
  {
    public double? StartAngle { get; set; }

    public double FinalAngle { get; set; }

    /// <summary>
    /// 1 makes the angle increase, -1 makes it decrease, and 0 lets Run pick the shorter way; Init
    /// resets it to 0.
    /// </summary>
    public int ForcedDirection { get; set; }

    public static void Preallocate(int size)
    {
      ActionPool<Rotate>.Preallocate(size);
    }

    public static Rotate To(
      IPubClip thingToRotate,
      double finalAngle,
      double? duration,
      object? group = null)
    {
      Rotate fromArray = ActionPool<Rotate>.GetFromArray();
      fromArray.Init(thingToRotate, finalAngle, duration, group);
      return Action.Add<Rotate>(fromArray);
    }

    public static Rotate Timed(
      IPubClip thingToRotate,
      double finalAngle,
      double duration,
      int animstyle,
      object? group = null)
    {
      Rotate rotate = Rotate.To(thingToRotate, finalAngle, new double?(duration), group);
      rotate.AnimStyle = animstyle;
      return rotate;
    }

    public static Rotate TimedClockwise(
      IPubClip thingToRotate,
      double finalAngle,
      double duration,
      int animstyle,
      object? group = null)
    {
      Rotate timed = Rotate.Timed(thingToRotate, finalAngle, duration, animstyle, group);
      timed.ForcedDirection = 1;
      return timed;
    }

    /// <summary>
    /// Unlike the other factories, animstyle defaults to 0 here.
    /// </summary>
    public static Rotate TimedCounter(
      IPubClip thingToRotate,
      double finalAngle,
      double duration,
      int animstyle = 0,
      object? group = null)
    {
      Rotate timed = Rotate.Timed(thingToRotate, finalAngle, duration, animstyle, group);
      timed.ForcedDirection = -1;
      return timed;
    }

    public static Rotate Synched(
      IPubClip thingToRotate,
      double finalAngle,
      Action synch,
      int animstyle,
      object? group = null)
    {
      Rotate fromArray = ActionPool<Rotate>.GetFromArray();
      fromArray.Init(thingToRotate, finalAngle, new double?(), group);
      fromArray.SynchedAction = synch;
      fromArray.AnimStyle = animstyle;
      return Action.Add<Rotate>(fromArray);
    }

    public static Rotate SynchedClockwise(
      IPubClip thingToRotate,
      double finalAngle,
      Action synch,
      int animstyle,
      object? group = null)
    {
      Rotate rotate = Rotate.Synched(thingToRotate, finalAngle, synch, animstyle, group);
      rotate.ForcedDirection = 1;
      return rotate;
    }

    public static Rotate SynchedCounter(
      IPubClip thingToRotate,
      double finalAngle,
      Action synch,
      int animstyle,
      object? group = null)
    {
      Rotate rotate = Rotate.Synched(thingToRotate, finalAngle, synch, animstyle, group);
      rotate.ForcedDirection = -1;
      return rotate;
    }

    public static Rotate Instant(IPubClip thingToRotate, double finalAngle, object? group = null)
    {
      return Rotate.To(thingToRotate, finalAngle, new double?(0.0), group);
    }

    public void Init(
      IPubClip thingToRotate,
      double finalAngle,
      double? duration,
      object? group)
    {
      this.InitActionData();
      this.DebugString = "Rotate";
      this.CallbackData = thingToRotate;
      this.StartAngle = new double?();
      this.FinalAngle = finalAngle;
      this.Duration = new double?(duration.GetValueOrDefault() * 1000.0);
      this.Group = group;
      this.ForcedDirection = 0;
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
      if (!this.IncrementTime(ticks))
        return false;
      if (!(callbackData is IPubClip pubClip))
        return true;
      if (!this.StartAngle.HasValue)
      {
        this.StartAngle = new double?((double) pubClip.Rotation);
        // Fold the difference into -180..180 to find the shorter turn, e.g. start 350 and target
        // 10 give -340, folded to 20, so direction 1; a difference of exactly 180 stays positive,
        // and 0 leaves the direction at 0.
        if (this.ForcedDirection == 0)
        {
          double turn = this.FinalAngle - this.StartAngle.Value;
          if (turn > 180.0)
            turn -= 360.0;
          if (turn < -180.0)
            turn += 360.0;
          this.ForcedDirection = turn > 0.0 ? 1 : (turn < 0.0 ? -1 : 0);
        }
        // Move the start by full turns until interpolation runs the chosen way: continuing the
        // example, 350 becomes -10 and the clip turns from -10 up to 10; counter-clockwise from 10
        // to 350 turns the start 10 into 370 instead.
        while (this.StartAngle > this.FinalAngle && this.ForcedDirection > 0)
          this.StartAngle -= 360.0;
        while (this.StartAngle < this.FinalAngle && this.ForcedDirection < 0)
          this.StartAngle += 360.0;
      }
      // Rotation may be set outside 0..360 while turning, e.g. -10 or 370.
      pubClip.Rotation = (float) (this.StartAngle.Value + this.PercentDone * (this.FinalAngle - this.StartAngle.Value));
      return this.PercentDone == 1.0;
    }
  }
}
