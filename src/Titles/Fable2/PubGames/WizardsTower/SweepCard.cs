/*
 * Moves a card clip back to the deck with an eased slide and rotation, turning it face down
 * halfway. Init estimates Duration from where the clip is at creation. The first live tick
 * captures the real start and re-times the move when a speed is given. At PercentDone 0.5,
 * Cards.Swap puts in the back symbol and the card's shared data is reset to value -1, once. Unlike
 * dealing, it does not block, play a sound or change scale.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

public sealed class SweepCard : Action
{
	public double? StartX { get; set; }

	public double? StartY { get; set; }

	public double FinalX { get; set; }

	public double FinalY { get; set; }

	public double? StartAngle { get; set; }

	public double FinalAngle { get; set; }

	public double? Speed { get; set; }

	public string CardName { get; set; }

	public static void Preallocate(int size)
	{
		ActionPool<SweepCard>.Preallocate(size);
	}

	public static SweepCard ToDeck(IPubClip thingToSweep, string cardName, double finalX, double finalY, double finalAngle, double speed, object group = null)
	{
		SweepCard fromArray = ActionPool<SweepCard>.GetFromArray();
		fromArray.Init(thingToSweep, finalX, finalY, finalAngle, cardName, speed, group);
		return Add(fromArray);
	}

	public void Init(IPubClip thingToSweep, double finalX, double finalY, double finalAngle, string cardName, double? speed, object group)
	{
		InitActionData();
		DebugString = "SweepCard";
		CallbackData = thingToSweep;
		StartX = null;
		StartY = null;
		FinalX = finalX;
		FinalY = finalY;
		Group = group;
		Speed = speed;
		StartAngle = null;
		FinalAngle = finalAngle;
		CardName = cardName;
		// Style 2 uses 1 − cos, so the card starts slowly and speeds up toward the deck.
		AnimStyle = 2;
		Duration = 1000.0 * MoveTo.CalculateDistance(thingToSweep.X, thingToSweep.Y, 0.0, finalX, finalY, 0.0) / (speed ?? 1.0);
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
			StartAngle = CardTurn.ShortestArc(pubClip.Rotation, FinalAngle);
			if (Speed.HasValue)
			{
				Duration = 1000.0 * MoveTo.CalculateDistance(StartX.Value, StartY.Value, 0.0, FinalX, FinalY, 0.0) / Speed.Value;
			}
		}
		pubClip.X = (float)(StartX.Value + PercentDone * (FinalX - StartX.Value));
		pubClip.Y = (float)(StartY.Value + PercentDone * (FinalY - StartY.Value));
		pubClip.Rotation = (float)(StartAngle.Value + PercentDone * (FinalAngle - StartAngle.Value));
		if (PercentDone >= 0.5 && CardName != null)
		{
			IPubClip back = Cards.Swap(Cards.CardClips, CardName, "CardBack");
			if (back != null)
			{
				// Later ticks drive the new back clip; the data reset below happens even if the
				// swap failed.
				CallbackData = back;
			}
			CardClipData cardClipData = Cards.Get(CardName);
			cardClipData.Stacked = false;
			cardClipData.Bonus = false;
			cardClipData.Jackpot = false;
			cardClipData.CardValue = -1;
			CardName = null;
		}
		return PercentDone == 1.0;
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
