/*
 * Draws a pile of betting chips whose look follows an integer value: a greedy split into fixed
 * denominations decides how many chips there are and which face each one shows. Setting Value
 * picks one of three looks: a single marker when Lammer is set, a hidden stack when the value is
 * zero or below, or a jittered column of chips. Chips and shadow are moved to frames that match
 * the chip count, and the Win and WinBig labels are placed on the top chip. The constructor hides
 * the labels and the poof, then sets Value to 0, so the clips start in the empty state.
 */
using System;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

public class ChipStack : IAnimValue
{
	private readonly IPubRandom _random;

	private int _value;

	/// <summary>
	/// Ordered from largest to smallest, which Breakdown relies on to make its greedy split.
	/// </summary>
	public static readonly int[] Denominations = new int[8] { 50000, 10000, 2000, 500, 100, 25, 5, 1 };

	public IPubClip Stack { get; set; }

	public IPubClip Shadow { get; set; }

	public IPubClip Poof { get; set; }

	public IPubClip Win { get; set; }

	public IPubClip WinBig { get; set; }

	public IPubClip Loss { get; set; }

	public int Owner { get; set; }

	public bool Lammer { get; set; }

	public double Angle { get; set; }

	public float TopChipX { get; private set; }

	public float TopChipY { get; private set; }

	public float BaseX { get; set; }

	public float BaseY { get; set; }

	double IAnimValue.Value
	{
		get
		{
			return Value;
		}
		set
		{
			// Animated values come in as doubles and are rounded to whole chips, for example 12.6
			// becomes 13.
			Value = (int)Math.Round(value);
		}
	}

	public int Value
	{
		get
		{
			return _value;
		}
		// Every assignment redraws the clips, including a repeat of the same value, and
		// re-randomises the jitter.
		set
		{
			_value = value;
			if (Lammer)
			{
				ApplyLammer();
			}
			else if (_value <= 0)
			{
				ApplyEmpty();
			}
			else
			{
				ApplyChips();
			}
		}
	}

	public ChipStack(IPubClip stackClip, IPubClip shadowClip, IPubClip poofClip, IPubClip winClip, IPubClip winBigClip, IPubClip lossClip, bool lammer, IPubRandom random)
	{
		_random = random;
		Stack = stackClip;
		Shadow = shadowClip;
		Poof = poofClip;
		Win = winClip;
		WinBig = winBigClip;
		Loss = lossClip;
		Owner = -1;
		TopChipX = 0f;
		TopChipY = 0f;
		BaseX = 0f;
		BaseY = 0f;
		Lammer = lammer;
		if (Poof != null)
		{
			Poof.GotoAndStop(Poof.TotalFrames);
			Poof.Visible = false;
		}
		ResetLabel(Win);
		ResetLabel(WinBig);
		ResetLabel(Loss);
		// Runs after Lammer and the clips are set, because the setter reads both to choose and
		// draw the look.
		Value = 0;
	}

	/// <summary>
	/// Takes as many of each denomination as fit, largest first. For 2630 the counts are 1×2000,
	/// 1×500, 1×100, 1×25 and 1×5, which is five chips.
	/// </summary>
	public static int[] Breakdown(int value)
	{
		int[] counts = new int[Denominations.Length];
		int remaining = value;
		for (int i = 0; i < Denominations.Length; i++)
		{
			counts[i] = (int)Math.Floor((double)remaining / (double)Denominations[i]);
			remaining -= counts[i] * Denominations[i];
		}
		return counts;
	}

	public static int ChipCount(int value)
	{
		int total = 0;
		int[] counts = Breakdown(value);
		foreach (int count in counts)
		{
			total += count;
		}
		return total;
	}

	private void ApplyLammer()
	{
		if (_value <= 0)
		{
			Stack.Visible = false;
			Stack.GotoAndStop(1);
			Stack.Alpha = 100f;
			return;
		}
		// The marker's frame is picked by owner, and it gets a random tilt between -25 and +25
		// degrees; the loss label is moved onto it.
		Stack.GotoAndStop(Owner + 1);
		Stack.Visible = true;
		Stack.Rotation = (float)(_random.NextDouble() * 50.0 - 25.0);
		if (Loss != null)
		{
			Loss.X = Stack.X;
			Loss.Y = Stack.Y;
		}
	}

	private void ApplyEmpty()
	{
		Stack.Visible = false;
		Stack.GotoAndStop(1);
		Stack.Alpha = 100f;
		if (Shadow != null)
		{
			Shadow.Visible = false;
			Shadow.GotoAndStop(1);
			Shadow.Alpha = 100f;
		}
	}

	private void ApplyChips()
	{
		Stack.Visible = true;
		int[] counts = Breakdown(_value);
		int chipCount = 0;
		foreach (int count in counts)
		{
			chipCount += count;
		}
		// Frame 1 is the empty frame, so a stack of N chips shows frame N+1, and the shadow
		// follows the same rule.
		Stack.GotoAndStop(chipCount + 1);
		if (Shadow != null)
		{
			Shadow.Visible = true;
			Shadow.GotoAndStop(chipCount + 1);
		}
		// Each owner has a block of 8 chip faces. An owner of -1, which is the constructor
		// default, is clamped to the first block.
		int frameBase = Owner * 8;
		if (frameBase < 0)
		{
			frameBase = 0;
		}
		int chipIndex = 0;
		double stepX = Math.Cos(Angle) * 1.5;
		for (int j = 0; j < 8; j++)
		{
			// j=0 (50000) gets the face at offset 8 and j=7 (1) the face at offset 1, so the
			// children chip0, chip1 and so on are filled from the largest denomination at the
			// bottom to the smallest at the top.
			int chipFrame = 8 - j + frameBase;
			for (int k = counts[j]; k > 0; k--)
			{
				IPubClip child = Stack.GetChild("chip" + chipIndex);
				if (child != null)
				{
					child.GotoAndStop(chipFrame);
					// Each chip moves stepX to the side and 5 units up per level, with up to ±1 of
					// random horizontal jitter, up to 2.5 extra upward jitter and a random 0–20
					// degree rotation.
					child.X = (float)((double)BaseX + stepX * (double)chipIndex + _random.NextDouble() * 2.0 - 1.0);
					child.Y = (float)((double)BaseY - 5.0 * (double)chipIndex - _random.NextDouble() * 2.5);
					child.Rotation = (float)(_random.NextDouble() * 20.0);
				}
				chipIndex++;
			}
		}
		// The top position is the slot just above the last chip, without jitter, and the win
		// labels are placed there relative to the stack.
		TopChipX = (float)((double)BaseX + stepX * (double)chipIndex);
		TopChipY = BaseY - 5 * chipIndex;
		if (Win != null)
		{
			Win.X = Stack.X + TopChipX;
			Win.Y = Stack.Y + TopChipY;
		}
		if (WinBig != null)
		{
			WinBig.X = Stack.X + TopChipX;
			WinBig.Y = Stack.Y + TopChipY;
		}
	}

	/// <summary>
	/// Puts a label clip back on frame 1, blanks its text and makes it transparent.
	/// </summary>
	private static void ResetLabel(IPubClip clip)
	{
		if (clip != null)
		{
			clip.GotoAndStop(1);
			IPubClip child = clip.GetChild("label");
			if (child != null)
			{
				child.Text = string.Empty;
			}
			clip.Alpha = 0f;
		}
	}
}
