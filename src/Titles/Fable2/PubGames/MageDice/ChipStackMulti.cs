/*
 * Turns one chip total into a visual pile spread over three stacks, each stack holding a
 * contiguous range of denominations (1, 5, 25, 100, 500, 2000, 10000, 50000). CalculateChips
 * splits a total into counts per denomination and sets each stack's range in shared fields.
 * SetValue runs it first for the old value and then for the new one. SetSingleStack then lays out
 * each stack's child chips and collects which ones fade in or out. Those fades are queued on a
 * CallbackManager, or applied at once when none is given.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice
{
	/// <summary>
	/// Управляет визуальной пирамидой фишек из трёх направленных стэков.
	/// </summary>
	public sealed class ChipStackMulti
	{
		/// <summary>Длительность затухания фишек в мс.</summary>
		public const double ChipsFadeTime = 250.0;

		/// <summary>
		/// Stack clips must be non-null; shadow clips are optional and null-checked everywhere.
		/// </summary>
		private readonly IPubClip _stack1;
		private readonly IPubClip _shadow1;
		private readonly IPubClip _stack2;
		private readonly IPubClip _shadow2;
		private readonly IPubClip _stack3;
		private readonly IPubClip _shadow3;

		/// <summary>
		/// Chip total now shown; the constructor starts it at -1 so that SetValue(0) is not skipped
		/// by the equality check.
		/// </summary>
		private int _value;
		/// <summary>
		/// Denomination bounds of the three stacks: stack 1 is 1.._maxAChipType, stack 2 is
		/// _minBChipType.._maxBChipType, stack 3 is _minCChipType..50000.
		/// </summary>
		private int _maxAChipType;
		private int _minBChipType;
		private int _maxBChipType;
		private int _minCChipType;

		/// <summary>
		/// Chip counts per denomination from the last CalculateChips call; SetSingleStack and
		/// CalculateChipsInStack read them.
		/// </summary>
		private int _num1s;
		private int _num5s;
		private int _num25s;
		private int _num100s;
		private int _num500s;
		private int _num2000s;
		private int _num10000s;
		private int _num50000s;

		/// <summary>
		/// Used only for the jitter and rotation of newly shown chips.
		/// </summary>
		private readonly IPubRandom _random;

		/// <param name="random">Только для анимации чипов — показ, в симуляцию не входит.</param>
		public ChipStackMulti(
			IPubClip clip1, IPubClip shadowClip1,
			IPubClip clip2, IPubClip shadowClip2,
			IPubClip clip3, IPubClip shadowClip3,
			IPubRandom random)
		{
			_stack1 = clip1; _shadow1 = shadowClip1;
			_stack2 = clip2; _shadow2 = shadowClip2;
			_stack3 = clip3; _shadow3 = shadowClip3;
			_random = random;
			Owner = -1;
			// 90 degrees in radians; cos(pi/2) is about 0, so chips of a stack line up vertically
			// apart from jitter.
			Angle1 = 90.0 * (Math.PI / 180.0);
			Angle2 = 90.0 * (Math.PI / 180.0);
			Angle3 = 90.0 * (Math.PI / 180.0);
			_value = -1;
			SetValue(0, null);
		}

		public int Owner { get; set; }
		public double Angle1 { get; set; }
		public double Angle2 { get; set; }
		public double Angle3 { get; set; }

		/// <summary>Текущее значение, отображаемое стэком.</summary>
		public int Value => _value;

		/// <summary>
		/// Stack clips are written without a null check, so they must exist; shadows may be null.
		/// </summary>
		public void SetAlpha(float alpha)
		{
			_stack1.Alpha = alpha;
			_stack2.Alpha = alpha;
			_stack3.Alpha = alpha;
			if (_shadow1 != null) _shadow1.Alpha = alpha;
			if (_shadow2 != null) _shadow2.Alpha = alpha;
			if (_shadow3 != null) _shadow3.Alpha = alpha;
		}

		public void SetScale(float scale)
		{
			IPubClip[] all = { _stack1, _shadow1, _stack2, _shadow2, _stack3, _shadow3 };
			foreach (var e in all)
			{
				if (e != null)
				{
					e.XScale = scale;
					e.YScale = scale;
				}
			}
		}

		/// <summary>
		/// The old breakdown has to be computed before _value changes, because CalculateChips
		/// overwrites the shared count and range fields.
		/// </summary>
		public void SetValue(int newVal, CallbackManager callbackManager)
		{
			if (newVal == _value) return;

			CalculateChips(_value);
			// Old counts use the old value's stack ranges, which may differ from the new ones.
			int oldChips1 = CalculateChipsInStack(1, _maxAChipType);
			int oldChips2 = CalculateChipsInStack(_minBChipType, _maxBChipType);
			int oldChips3 = CalculateChipsInStack(_minCChipType, 50000);

			_value = newVal;
			CalculateChips(_value);

			var fadeIn = new List<IPubClip>();
			var fadeOut = new List<IPubClip>();
			SetSingleStack(_stack1, _shadow1, Angle1, fadeIn, fadeOut, oldChips1, 1, _maxAChipType);
			SetSingleStack(_stack2, _shadow2, Angle2, fadeIn, fadeOut, oldChips2, _minBChipType, _maxBChipType);
			SetSingleStack(_stack3, _shadow3, Angle3, fadeIn, fadeOut, oldChips3, _minCChipType, 50000);

			// With no CallbackManager, the fades are applied instantly: 100 is fully shown and 0
			// is hidden.
			if (fadeIn.Count > 0)
			{
				if (callbackManager != null)
				{
					callbackManager.AddCallbackObject(new FadeClips(true, fadeIn.ToArray(), ChipsFadeTime, 0.0, 0));
				}
				else
				{
					foreach (var e in fadeIn) e.Alpha = 100f;
				}
			}
			if (fadeOut.Count > 0)
			{
				if (callbackManager != null)
				{
					callbackManager.AddCallbackObject(new FadeClips(false, fadeOut.ToArray(), ChipsFadeTime, 0.0, 0));
				}
				else
				{
					foreach (var e in fadeOut) e.Alpha = 0f;
				}
			}
		}

		/// <summary>
		/// Lays out one stack for the current breakdown. Chips 0..newTotal-1 get denomination
		/// frames. Chips at or past oldTotal are new and are queued to fade in. Chips from newTotal
		/// up to the old count are queued to fade out.
		/// </summary>
		private void SetSingleStack(
			IPubClip stackClip, IPubClip shadowClip, double angle,
			List<IPubClip> fadeInChips, List<IPubClip> fadeOutChips,
			int oldTotal, int smallestType, int largestType)
		{
			// Only denominations inside this stack's range count toward it; the others belong to
			// other stacks.
			int n1 = InRange(1, smallestType, largestType) ? _num1s : 0;
			int n5 = InRange(5, smallestType, largestType) ? _num5s : 0;
			int n25 = InRange(25, smallestType, largestType) ? _num25s : 0;
			int n100 = InRange(100, smallestType, largestType) ? _num100s : 0;
			int n500 = InRange(500, smallestType, largestType) ? _num500s : 0;
			int n2000 = InRange(2000, smallestType, largestType) ? _num2000s : 0;
			int n10000 = InRange(10000, smallestType, largestType) ? _num10000s : 0;
			int n50000 = InRange(50000, smallestType, largestType) ? _num50000s : 0;
			int newTotal = n1 + n5 + n25 + n100 + n500 + n2000 + n10000 + n50000;
			// The clip frame must cover the old chips as well, so that removed chips stay present
			// while they fade out.
			int maxTotal = Math.Max(newTotal, oldTotal);

			// The frame number is the chip count plus one; the shadow jumps straight to the new
			// count.
			stackClip.GotoAndStop(maxTotal + 1);
			if (shadowClip != null) shadowClip.GotoAndStop(newTotal + 1);

			double xj = Math.Cos(angle) * 1.5;

			for (int i = 0; i < newTotal; i++)
			{
				IPubClip chip = stackClip.GetChild("chip" + i);
				if (chip == null) continue;
				// Larger denominations take the lowest indices. With n25=2 and n5=3, chips 0-1 get
				// frame 3 and chips 2-4 get frame 2.
				int type = 1;
				if (i < n50000) type = 8;
				else if (i < n50000 + n10000) type = 7;
				else if (i < n50000 + n10000 + n2000) type = 6;
				else if (i < n50000 + n10000 + n2000 + n500) type = 5;
				else if (i < n50000 + n10000 + n2000 + n500 + n100) type = 4;
				else if (i < n50000 + n10000 + n2000 + n500 + n100 + n25) type = 3;
				else if (i < n50000 + n10000 + n2000 + n500 + n100 + n25 + n5) type = 2;
				else type = 1;

				chip.GotoAndStop(type);
				// Only new chips get a fresh random position (x = xj*i ± 1, y = -5*i minus up to
				// 2.5, rotation 0-20); existing chips keep theirs and only change frame.
				if (i >= oldTotal)
				{
					chip.X = (float)(xj * i + _random.NextDouble() * 2.0 - 1.0);
					chip.Y = (float)(-5.0 * i - _random.NextDouble() * 2.5);
					chip.Rotation = (float)(_random.NextDouble() * 20.0);
					chip.Alpha = 0f;
					fadeInChips.Add(chip);
				}
				else
				{
					chip.Alpha = 100f;
				}
			}

			// Indices above newTotal are visible only if they were below oldTotal; those fade out,
			// and the rest are hidden at once.
			for (int j = newTotal; j < maxTotal; j++)
			{
				IPubClip chip = stackClip.GetChild("chip" + j);
				if (chip == null) continue;
				if (j >= oldTotal)
				{
					chip.Alpha = 0f;
				}
				else
				{
					fadeOutChips.Add(chip);
				}
			}
		}

		private static bool InRange(int type, int smallest, int largest)
		{
			return (type >= smallest) && (type <= largest);
		}

		/// <summary>
		/// Breaks a total into denominations with exchange ratios 5,5,4,5,4,5,5. It keeps
		/// remainders and, below each threshold, one extra unconverted bundle. Example for 37: ones
		/// 2+5=7, leaving 30, i.e. six fives; fives 1+5=6. The result is 7 ones and 6 fives,
		/// summing to 37.
		/// </summary>
		private void CalculateChips(int totalChips)
		{
			int tc = totalChips;
			_maxAChipType = 1;
			_minBChipType = 5;
			_maxBChipType = 5;
			_minCChipType = 25;

			// Each higher threshold overrides the ranges set by the lower ones, shifting the
			// stacks toward larger chips.
			if (totalChips >= 500)
			{
				_maxBChipType = 25;
				_minCChipType = 100;
			}
			if (totalChips >= 3635)
			{
				_maxAChipType = 5;
				_minBChipType = 25;
				_maxBChipType = 100;
				_minCChipType = 500;
			}
			if (totalChips >= 22630)
			{
				_maxAChipType = 25;
				_minBChipType = 100;
				_maxBChipType = 500;
				_minCChipType = 2000;
			}
			if (totalChips >= 112600)
			{
				_maxAChipType = 100;
				_minBChipType = 500;
				_maxBChipType = 2000;
				_minCChipType = 10000;
			}
			if (totalChips >= 562000)
			{
				_maxAChipType = 100;
				_minBChipType = 500;
				_maxBChipType = 10000;
				_minCChipType = 50000;
			}

			_num1s = tc % 5;
			tc -= tc % 5;

			if (tc >= 5 && totalChips < 22630)
			{
				_num1s += 5;
				tc -= 5;
			}
			// Between 500 and 3635, a second bundle of five ones is kept back.
			if (totalChips >= 500 && totalChips < 3635)
			{
				_num1s += 5;
				tc -= 5;
			}

			// After each step tc is a multiple of the ratio, so dividing converts it exactly into
			// the next denomination.
			tc /= 5;
			_num5s = tc % 5;
			tc -= tc % 5;
			if (tc >= 5 && totalChips < 22630)
			{
				_num5s += 5;
				tc -= 5;
			}

			tc /= 5;
			_num25s = tc % 4;
			tc -= tc % 4;
			if (tc >= 4 && totalChips < 112600)
			{
				_num25s += 4;
				tc -= 4;
			}

			tc /= 4;
			_num100s = tc % 5;
			tc -= tc % 5;
			if (tc >= 5 && totalChips < 112600)
			{
				_num100s += 5;
				tc -= 5;
			}

			tc /= 5;
			_num500s = tc % 4;
			tc -= tc % 4;
			if (tc >= 4)
			{
				_num500s += 4;
				tc -= 4;
			}

			tc /= 4;
			_num2000s = tc % 5;
			tc -= tc % 5;
			if (tc >= 5 && totalChips < 562000)
			{
				_num2000s += 5;
				tc -= 5;
			}

			tc /= 5;
			_num10000s = tc % 5;
			tc -= tc % 5;
			if (tc >= 5 && totalChips < 562000)
			{
				_num10000s += 5;
				tc -= 5;
			}

			tc /= 5;
			_num50000s = tc;
			// Only the display is capped: with more than 16 top chips, the pile shows fewer chips
			// than the value.
			if (_num50000s > 16) _num50000s = 16;
		}

		/// <summary>
		/// Total chips in the denomination range [smallestType, largestType], using the counts from
		/// the latest CalculateChips.
		/// </summary>
		private int CalculateChipsInStack(int smallestType, int largestType)
		{
			int total = 0;
			if (InRange(1, smallestType, largestType)) total += _num1s;
			if (InRange(5, smallestType, largestType)) total += _num5s;
			if (InRange(25, smallestType, largestType)) total += _num25s;
			if (InRange(100, smallestType, largestType)) total += _num100s;
			if (InRange(500, smallestType, largestType)) total += _num500s;
			if (InRange(2000, smallestType, largestType)) total += _num2000s;
			if (InRange(10000, smallestType, largestType)) total += _num10000s;
			if (InRange(50000, smallestType, largestType)) total += _num50000s;
			return total;
		}
	}
}
