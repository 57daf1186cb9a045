/*
 * Pooled, time-driven animation that moves a clip toward a target X and Y, or toward a target
 * depth when one is given. Each factory takes an instance from ActionPool, fills it through Init
 * and registers it with Action.Add. It may then set Speed, AnimStyle, SynchedAction or Time on
 * what Add returns. On its first pass past IncrementTime, Run records where the clip starts. On
 * every such pass it places the clip by PercentDone between start and target, and returns true
 * once PercentDone is exactly 1.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower
{
  public sealed class MoveTo : Action
  {
    /// <summary>
    /// Start values stay null until the first Run, so the move begins from wherever the clip is at
    /// that moment, not where it was when the action was created.
    /// </summary>
    public double? StartX { get; set; }

    public double? StartY { get; set; }

    public double? StartDepth { get; set; }

    public double FinalX { get; set; }

    public double FinalY { get; set; }

    public double? FinalDepth { get; set; }

    /// <summary>
    /// When set and non-zero, Run replaces Duration with the time needed to cover the distance at
    /// this speed, measured from the start point captured on the first pass.
    /// </summary>
    public double? Speed { get; set; }

    public static void Preallocate(int size)
    {
      ActionPool<MoveTo>.Preallocate(size);
    }

    public static MoveTo To(
      IPubClip thingToMove,
      double finalX,
      double finalY,
      double? finalDepth,
      double? duration,
      object? group = null)
    {
      MoveTo fromArray = ActionPool<MoveTo>.GetFromArray();
      fromArray.Init(thingToMove, finalX, finalY, finalDepth, duration, group);
      return Action.Add<MoveTo>(fromArray);
    }

    public static MoveTo AtSpeed(
      IPubClip thingToMove,
      double finalX,
      double finalY,
      double? finalDepth,
      double speed,
      object? group = null)
    {
      // Duration 0 is only a placeholder: because Speed is set next, Run recomputes Duration from
      // the clip's actual start position.
      MoveTo moveTo = MoveTo.To(thingToMove, finalX, finalY, finalDepth, new double?(0.0), group);
      moveTo.Speed = new double?(speed);
      return moveTo;
    }

    public static MoveTo Linear(
      IPubClip thingToMove,
      double finalX,
      double finalY,
      double speed,
      int animstyle,
      object? group = null)
    {
      MoveTo fromArray = ActionPool<MoveTo>.GetFromArray();
      fromArray.Init(thingToMove, finalX, finalY, new double?(), new double?(), group);
      MoveTo moveTo = Action.Add<MoveTo>(fromArray);
      moveTo.Speed = new double?(speed);
      moveTo.AnimStyle = animstyle;
      // Milliseconds for the planar distance at speed units per second, e.g. 300 units at speed
      // 150 gives 2000 ms; since Speed is set, Run recomputes it again from the start point it
      // captures.
      moveTo.Duration = new double?(1000.0 * MoveTo.CalculateDistance(thingToMove.X, thingToMove.Y, 0.0, finalX, finalY, 0.0) / speed);
      return moveTo;
    }

    public static MoveTo Timed(
      IPubClip thingToMove,
      double finalX,
      double finalY,
      double duration,
      int animstyle,
      object? group = null)
    {
      MoveTo moveTo = MoveTo.To(thingToMove, finalX, finalY, new double?(), new double?(duration), group);
      moveTo.AnimStyle = animstyle;
      return moveTo;
    }

    public static MoveTo Instant(IPubClip thingToMove, double finalX, double finalY, object? group = null)
    {
      return MoveTo.To(thingToMove, finalX, finalY, new double?(), new double?(0.0), group);
    }

    public static MoveTo Synched(
      IPubClip thingToMove,
      double finalX,
      double finalY,
      Action synch,
      int animstyle,
      object? group = null)
    {
      MoveTo fromArray = ActionPool<MoveTo>.GetFromArray();
      fromArray.Init(thingToMove, finalX, finalY, new double?(), new double?(), group);
      fromArray.SynchedAction = synch;
      fromArray.AnimStyle = animstyle;
      return Action.Add<MoveTo>(fromArray);
    }

    public static MoveTo Depth(IPubClip thingToMove, double finalDepth, object? group = null)
    {
      // X and Y of 0 are never applied: with FinalDepth set, Run only changes depth.
      return MoveTo.To(thingToMove, 0.0, 0.0, new double?(finalDepth), new double?(0.0), group);
    }

    public static MoveTo DepthDelayed(
      IPubClip thingToMove,
      double finalDepth,
      double delay,
      object? group = null)
    {
      MoveTo moveTo = MoveTo.Depth(thingToMove, finalDepth, group);
      // The delay is in seconds and is stored as a negative millisecond Time, matching the
      // seconds-to-milliseconds scaling Init applies to Duration.
      moveTo.Time = -delay * 1000.0;
      return moveTo;
    }

    public static double CalculateDistance(
      double x1,
      double y1,
      double d1,
      double x2,
      double y2,
      double d2)
    {
      // Straight-line distance between the x and y pairs, e.g. (0,0) to (3,4) gives 5.
      return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
    }

    public void Init(
      IPubClip thingToMove,
      double finalX,
      double finalY,
      double? finalDepth,
      double? duration,
      object? group)
    {
      this.InitActionData();
      this.DebugString = "MoveTo";
      this.CallbackData = thingToMove;
      this.StartX = new double?();
      this.StartY = new double?();
      this.StartDepth = new double?();
      this.FinalX = finalX;
      this.FinalY = finalY;
      this.FinalDepth = finalDepth;
      this.Duration = new double?(duration.GetValueOrDefault() * 1000.0);
      this.Group = group;
      this.Speed = new double?();
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
      if (!this.IncrementTime(ticks))
        return false;
      if (!(callbackData is IPubClip pubClip))
        return true;
      if (!this.StartX.HasValue || !this.StartY.HasValue || !this.StartDepth.HasValue)
      {
        this.StartX = new double?((double) pubClip.X);
        this.StartY = new double?((double) pubClip.Y);
        this.StartDepth = new double?((double) pubClip.GetDepth());
        if (this.Speed.HasValue && this.Speed.Value != 0.0)
          this.Duration = new double?(1000.0 * MoveTo.CalculateDistance(this.StartX.Value, this.StartY.Value, this.StartDepth.Value, this.FinalX, this.FinalY, this.FinalDepth ?? this.StartDepth.Value) / this.Speed.Value);
      }
      // Without a target depth only X and Y move; with one, only depth moves. Depth is
      // interpolated and truncated to an int for SwapDepths, e.g. start 10, target 20 at
      // PercentDone 0.55 gives 15.
      if (!this.FinalDepth.HasValue)
      {
        pubClip.X = (float) (this.StartX.Value + this.PercentDone * (this.FinalX - this.StartX.Value));
        pubClip.Y = (float) (this.StartY.Value + this.PercentDone * (this.FinalY - this.StartY.Value));
      }
      else
        pubClip.SwapDepths((int) (this.StartDepth.Value + this.PercentDone * (this.FinalDepth.Value - this.StartDepth.Value)));
      return this.PercentDone == 1.0;
    }
  }
}
