/*
 * Pooled action that fades a clip's colour from untinted toward a target given per channel, either
 * as a multiplier or as an additive offset. Init splits each channel value into a multiplier
 * target and an offset target. Run interpolates all six values from fixed start values (multiplier
 * 1, offset 0) by PercentDone and hands them to SetTint, finishing when PercentDone is exactly 1.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower
{
  public sealed class Tint : Action
  {
    public double StartRedMult { get; set; }

    public double StartGreenMult { get; set; }

    public double StartBlueMult { get; set; }

    public double FinalRedMult { get; set; }

    public double FinalGreenMult { get; set; }

    public double FinalBlueMult { get; set; }

    public double StartRedTint { get; set; }

    public double StartGreenTint { get; set; }

    public double StartBlueTint { get; set; }

    public double FinalRedTint { get; set; }

    public double FinalGreenTint { get; set; }

    public double FinalBlueTint { get; set; }

    public static void Preallocate(int size)
    {
      ActionPool<Tint>.Preallocate(size);
    }

    public static Tint Apply(
      IPubClip thingToTint,
      double red,
      double green,
      double blue,
      double? duration,
      object? group = null)
    {
      Tint fromArray = ActionPool<Tint>.GetFromArray();
      fromArray.Init(thingToTint, red, green, blue, duration, group);
      return Action.Add<Tint>(fromArray);
    }

    /// <summary>
    /// Values above 0 and up to 2 count as multipliers; anything else, including 0 and negatives,
    /// is an offset.
    /// </summary>
    private static bool IsMultiplier(double value) => value <= 2.0 && value > 0.0;

    public void Init(
      IPubClip thingToTint,
      double finalRedTint,
      double finalGreenTint,
      double finalBlueTint,
      double? duration,
      object? group)
    {
      this.InitActionData();
      this.DebugString = "Tint";
      this.CallbackData = thingToTint;
      this.StartRedTint = 0.0;
      this.StartGreenTint = 0.0;
      this.StartBlueTint = 0.0;
      // Each channel feeds exactly one of its two targets: red 1.5 gives multiplier 1.5 with
      // offset 0, red 128 gives multiplier 1 with offset 128, and red 0 changes nothing.
      this.FinalRedTint = Tint.IsMultiplier(finalRedTint) ? 0.0 : finalRedTint;
      this.FinalGreenTint = Tint.IsMultiplier(finalGreenTint) ? 0.0 : finalGreenTint;
      this.FinalBlueTint = Tint.IsMultiplier(finalBlueTint) ? 0.0 : finalBlueTint;
      // Starts are constants, not read from the clip, so the fade always begins at the neutral
      // values rather than at the clip's current colour.
      this.StartRedMult = 1.0;
      this.StartGreenMult = 1.0;
      this.StartBlueMult = 1.0;
      this.FinalRedMult = Tint.IsMultiplier(finalRedTint) ? finalRedTint : 1.0;
      this.FinalGreenMult = Tint.IsMultiplier(finalGreenTint) ? finalGreenTint : 1.0;
      this.FinalBlueMult = Tint.IsMultiplier(finalBlueTint) ? finalBlueTint : 1.0;
      this.Duration = new double?(duration.GetValueOrDefault() * 1000.0);
      this.Group = group;
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
      if (!this.IncrementTime(ticks))
        return false;
      if (callbackData is not IPubClip pubClip)
        return true;
      // Argument order is the three multipliers, then the three offsets.
      pubClip.SetTint(
        (float) (this.StartRedMult + this.PercentDone * (this.FinalRedMult - this.StartRedMult)), 
        (float) (this.StartGreenMult + this.PercentDone * (this.FinalGreenMult - this.StartGreenMult)), 
        (float) (this.StartBlueMult + this.PercentDone * (this.FinalBlueMult - this.StartBlueMult)), 
        (float) (this.StartRedTint + this.PercentDone * (this.FinalRedTint - this.StartRedTint)), 
        (float) (this.StartGreenTint + this.PercentDone * (this.FinalGreenTint - this.StartGreenTint)), 
        (float) (this.StartBlueTint + this.PercentDone * (this.FinalBlueTint - this.StartBlueTint)));
      return this.PercentDone == 1.0;
    }
  }
}
