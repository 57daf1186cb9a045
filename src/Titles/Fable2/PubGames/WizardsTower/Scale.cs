/*
 * Pooled action that animates a clip's XScale and YScale by a factor relative to the scale the
 * clip has when the action first runs. Init stores the factor in both final fields. On its first
 * pass, Run captures the start scales and multiplies the factors by them, turning them into
 * absolute targets; every pass then interpolates by PercentDone. Factories that clear one final
 * field leave that axis untouched. The Down, Thin and Short variants pass the reciprocal, so a
 * factor of 2 halves the size.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower
{
  public sealed class Scale : Action
  {
    public double? StartXScale { get; set; }

    public double? StartYScale { get; set; }

    /// <summary>
    /// Holds a factor until the first Run and an absolute scale afterwards; null means this axis is
    /// never changed.
    /// </summary>
    public double? FinalXScale { get; set; }

    public double? FinalYScale { get; set; }

    public static void Preallocate(int size)
    {
      ActionPool<Scale>.Preallocate(size);
    }

    public static Scale By(
      IPubClip thingToScale,
      double finalScale,
      double? duration,
      object? group = null)
    {
      Scale fromArray = ActionPool<Scale>.GetFromArray();
      fromArray.Init(thingToScale, finalScale, duration, group);
      return Action.Add<Scale>(fromArray);
    }

    public static Scale Exact(
      IPubClip thingToScale,
      double finalScale,
      double duration,
      int animstyle,
      object? group = null)
    {
      Scale scale = Scale.By(thingToScale, finalScale, new double?(duration), group);
      scale.AnimStyle = animstyle;
      return scale;
    }

    public static Scale Up(
      IPubClip thingToScale,
      double finalScale,
      double duration,
      int animstyle,
      object? group = null)
    {
      // Up passes the factor unchanged, so a factor below 1 still shrinks the clip.
      return Scale.Exact(thingToScale, finalScale, duration, animstyle, group);
    }

    public static Scale Down(
      IPubClip thingToScale,
      double finalScale,
      double duration,
      int animstyle,
      object? group = null)
    {
      // Reciprocal of the factor, e.g. Down with 4 targets a quarter of the starting scale.
      return Scale.Exact(thingToScale, 1.0 / finalScale, duration, animstyle, group);
    }

    public static Scale UpSynched(
      IPubClip thingToScale,
      double finalScale,
      Action synch,
      int animstyle,
      object? group = null)
    {
      Scale fromArray = ActionPool<Scale>.GetFromArray();
      fromArray.Init(thingToScale, finalScale, new double?(), group);
      fromArray.AnimStyle = animstyle;
      // UpSynched keeps the factor as given; DownSynched feeds it the reciprocal.
      fromArray.SynchedAction = synch;
      return Action.Add<Scale>(fromArray);
    }

    public static Scale DownSynched(
      IPubClip thingToScale,
      double finalScale,
      Action synch,
      int animstyle,
      object? group = null)
    {
      return Scale.UpSynched(thingToScale, 1.0 / finalScale, synch, animstyle, group);
    }

    public static Scale Thick(
      IPubClip thingToScale,
      double finalScale,
      double duration,
      int animstyle,
      object? group = null)
    {
      Scale scale = Scale.Exact(thingToScale, finalScale, duration, animstyle, group);
      // Clearing the Y target leaves only the width animated; the lifted multiplication in Run
      // keeps it null.
      scale.FinalYScale = new double?();
      return scale;
    }

    public static Scale Thin(
      IPubClip thingToScale,
      double finalScale,
      double duration,
      int animstyle,
      object? group = null)
    {
      Scale scale = Scale.Exact(thingToScale, 1.0 / finalScale, duration, animstyle, group);
      scale.FinalYScale = new double?();
      return scale;
    }

    public static Scale Tall(
      IPubClip thingToScale,
      double finalScale,
      double duration,
      int animstyle,
      object? group = null)
    {
      Scale scale = Scale.Exact(thingToScale, finalScale, duration, animstyle, group);
      // Same approach on the X axis, so only height changes.
      scale.FinalXScale = new double?();
      return scale;
    }

    public static Scale Short(
      IPubClip thingToScale,
      double finalScale,
      double duration,
      int animstyle,
      object? group = null)
    {
      Scale scale = Scale.Exact(thingToScale, 1.0 / finalScale, duration, animstyle, group);
      scale.FinalXScale = new double?();
      return scale;
    }

    public static Scale Instant(IPubClip thingToScale, double finalScale, object? group = null)
    {
      return Scale.By(thingToScale, finalScale, new double?(0.0), group);
    }

    public void Init(
      IPubClip thingToScale,
      double finalScale,
      double? duration,
      object? group)
    {
      this.InitActionData();
      this.DebugString = "Scale";
      this.CallbackData = thingToScale;
      this.FinalXScale = new double?(finalScale);
      this.FinalYScale = new double?(finalScale);
      this.StartXScale = new double?();
      this.StartYScale = new double?();
      // Seconds to milliseconds; a null duration, as passed by the synched factories, becomes 0.
      this.Duration = new double?(duration.GetValueOrDefault() * 1000.0);
      this.Group = group;
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
      if (!this.IncrementTime(ticks))
        return false;
      if (!(callbackData is IPubClip pubClip))
        return true;
      // Runs once, on the first pass; afterwards the finals are absolute. Example: XScale 0.5 with
      // factor 2 gives final 1.0, so X goes from 0.5 to 1.0.
      if (!this.StartXScale.HasValue || !this.StartYScale.HasValue)
      {
        this.StartXScale = new double?((double) pubClip.XScale);
        this.StartYScale = new double?((double) pubClip.YScale);
        this.FinalXScale = this.FinalXScale * this.StartXScale.Value;
        this.FinalYScale = this.FinalYScale * this.StartYScale.Value;
      }
      // An axis whose final value is null keeps whatever scale the clip has.
      if (this.FinalXScale.HasValue)
        pubClip.XScale = (float) (this.StartXScale.Value + this.PercentDone * (this.FinalXScale.Value - this.StartXScale.Value));
      if (this.FinalYScale.HasValue)
        pubClip.YScale = (float) (this.StartYScale.Value + this.PercentDone * (this.FinalYScale.Value - this.StartYScale.Value));
      return this.PercentDone == 1.0;
    }
  }
}
