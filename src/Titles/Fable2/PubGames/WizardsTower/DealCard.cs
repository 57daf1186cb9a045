/*
 * Animates one card from its current spot to a board position with an eased move, rotation, one
 * depth change, a face swap, a squash and an optional tint. Init estimates Duration from where the
 * clip is at creation. The first live tick of Run captures the actual start, re-times the move
 * from it and plays the deal sound. At 20% the depth is changed. At 50% Cards.Swap puts in the
 * face for CardValue and the card's shared data is reset. The action blocks and finishes when
 * PercentDone reaches 1.
 */
using System;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public sealed class DealCard : Action
{
	public double? StartX { get; set; }

	public double? StartY { get; set; }

	public double FinalX { get; set; }

	public double FinalY { get; set; }

	public double? StartAngle { get; set; }

	public double FinalAngle { get; set; }

	public double? FinalDepth { get; set; }

	public double? Speed { get; set; }

	public string CardName { get; set; }

	public int CardValue { get; set; }

	public bool Flip { get; set; }

	public double? BaseXScale { get; set; }

	public double? BaseYScale { get; set; }

	public double Red { get; set; }

	public double Green { get; set; }

	public double Blue { get; set; }

	public static void Preallocate(int size)
	{
		ActionPool<DealCard>.Preallocate(size);
	}

	public static DealCard ToBoard(IPubClip thingToDeal, string cardName, int cardValue, double finalX, double finalY, double finalAngle, double finalDepth, double speed, bool flip, double red, double green, double blue, object group = null)
	{
		DealCard fromArray = ActionPool<DealCard>.GetFromArray();
		fromArray.Init(thingToDeal, finalX, finalY, finalAngle, finalDepth, cardName, cardValue, speed, flip, red, green, blue, group);
		return Add(fromArray);
	}

	public void Init(IPubClip thingToDeal, double finalX, double finalY, double finalAngle, double? finalDepth, string cardName, int cardValue, double? speed, bool flip, double red, double green, double blue, object group)
	{
		InitActionData();
		DebugString = "DealCard";
		CallbackData = thingToDeal;
		StartX = null;
		StartY = null;
		FinalX = finalX;
		FinalY = finalY;
		Group = group;
		Speed = speed;
		StartAngle = null;
		FinalAngle = finalAngle;
		FinalDepth = finalDepth;
		CardName = cardName;
		CardValue = cardValue;
		// Style 1 is the sine curve, which moves fast at first and slows near the target.
		AnimStyle = 1;
		// Distance is divided by speed and scaled by 1000: a 500-unit move at speed 1000 gives
		// Duration 500, and a null speed counts as 1.
		Duration = 1000.0 * MoveTo.CalculateDistance(thingToDeal.X, thingToDeal.Y, 0.0, finalX, finalY, 0.0) / (speed ?? 1.0);
		Blocking = true;
		Flip = flip;
		BaseXScale = null;
		BaseYScale = null;
		Red = red;
		Green = green;
		Blue = blue;
	}

	public override bool Run(double ticks, object callbackData, bool groupActive)
	{
		if (!IncrementTime(ticks))
		{
			return false;
		}
		if (!(callbackData is IPubClip pubClip))
		{
			return true;
		}
		if (!StartX.HasValue || !StartY.HasValue || !StartAngle.HasValue)
		{
			StartX = pubClip.X;
			StartY = pubClip.Y;
			StartAngle = pubClip.Rotation;
			// The starting rotation is passed through CardTurn.ShortestArc with the final angle
			// before interpolation.
			StartAngle = CardTurn.ShortestArc(StartAngle.Value, FinalAngle);
			if (Speed.HasValue)
			{
				// Recomputed because the clip may have moved between Init and this first live
				// tick.
				Duration = 1000.0 * MoveTo.CalculateDistance(StartX.Value, StartY.Value, 0.0, FinalX, FinalY, 0.0) / Speed.Value;
			}
			WizardsTower.DebugToScreen("W_cardDeal");
			WizardsTower.Sound?.PlaySound("W_cardDeal");
		}
		pubClip.X = (float)(StartX.Value + PercentDone * (FinalX - StartX.Value));
		pubClip.Y = (float)(StartY.Value + PercentDone * (FinalY - StartY.Value));
		pubClip.Rotation = (float)(StartAngle.Value + PercentDone * (FinalAngle - StartAngle.Value));
		// FinalDepth is cleared after use, so the depth swap happens only once.
		if (PercentDone >= 0.2 && FinalDepth.HasValue)
		{
			pubClip.SwapDepths((int)FinalDepth.Value);
			FinalDepth = null;
		}
		// Clearing CardName below makes the face swap and the data reset happen only once.
		if (PercentDone >= 0.5 && CardName != null)
		{
			IPubClip face = Cards.Swap(Cards.CardClips, CardName, Cards.SymbolFor(CardValue));
			CardClipData cardClipData = Cards.Get(CardName);
			cardClipData.Stacked = false;
			cardClipData.Bonus = false;
			cardClipData.Jackpot = false;
			cardClipData.CardValue = CardValue;
			CardName = null;
			if (face != null)
			{
				// Later steps in this tick and CallbackData for later ticks point at the new face
				// clip.
				pubClip = face;
				CallbackData = face;
				// A channel value in (0, 2] is a multiplier with zero offset; any other value is
				// an offset with multiplier 1. For example, Red 1.5 gives multiplier 1.5 and
				// offset 0, while Red 40 gives multiplier 1 and offset 40.
				if (Red != 0.0 || Green != 0.0 || Blue != 0.0)
				{
					double rMult = (IsMultiplier(Red) ? Red : 1.0);
					double gMult = (IsMultiplier(Green) ? Green : 1.0);
					double bMult = (IsMultiplier(Blue) ? Blue : 1.0);
					Red = (IsMultiplier(Red) ? 0.0 : Red);
					Green = (IsMultiplier(Green) ? 0.0 : Green);
					Blue = (IsMultiplier(Blue) ? 0.0 : Blue);
					pubClip.SetTint((float)rMult, (float)gMult, (float)bMult, (float)Red, (float)Green, (float)Blue);
				}
			}
		}
		// The base scale is captured on the first live tick, before the face swap, and is then
		// reused for the new clip.
		BaseXScale ??= pubClip.XScale;
		BaseYScale ??= pubClip.YScale;
		// rise climbs to 0.5 at the midpoint and falls back to 0. With base scale 100, the X scale
		// peaks at 125 and the Y scale at 125, or at 25 when Flip is set, before both return to
		// 100.
		double rise = ((!(PercentDone <= 0.5)) ? (1.0 - PercentDone) : PercentDone);
		pubClip.XScale = (float)(BaseXScale.Value + rise * 2.0 * (1.25 * BaseXScale.Value - BaseXScale.Value));
		pubClip.YScale = (float)(BaseYScale.Value + rise * 2.0 * ((Flip ? 0.25 : 1.25) * BaseYScale.Value - BaseYScale.Value));
		return PercentDone == 1.0;
	}

	private static bool IsMultiplier(double value)
	{
		if (value <= 2.0)
		{
			return value > 0.0;
		}
		return false;
	}

	public override void Destroy()
	{
		base.Destroy();
		StartX = null;
		StartY = null;
		Speed = null;
		StartAngle = null;
		CardName = null;
	}
}
