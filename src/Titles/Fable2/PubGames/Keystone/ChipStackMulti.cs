using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

/// <summary>
/// Money stack; represented by three physical chip stacks.
/// </summary>
public sealed class ChipStackMulti(IPubClip? clip1, IPubClip? shadowClip1, IPubClip? clip2, IPubClip? shadowClip2,
	IPubClip? clip3, IPubClip? shadowClip3, IPubRandom random) : IAnimValue, IAnimAlpha
{
	/// <summary>
	/// Shadow clips are optional and every use of them is null-guarded.
	/// </summary>
	private readonly IPubClip? _stack1 = clip1;
	private readonly IPubClip? _shadow1 = shadowClip1;
	private readonly IPubClip? _stack2 = clip2;
	private readonly IPubClip? _shadow2 = shadowClip2;
	private readonly IPubClip? _stack3 = clip3;
	private readonly IPubClip? _shadow3 = shadowClip3;
	private readonly IPubRandom _random = random;
	private int _value;
	private int _maxAChipType;
	private int _minBChipType;
	private int _maxBChipType;
	private int _minCChipType;
	private int _num1s;
	private int _num5s;
	private int _num25s;
	private int _num100s;
	private int _num500s;
	private int _num2000s;
	private int _num10000s;
	private int _num50000s;

	public void SetAlpha(float alpha)
	{
		_stack1.Alpha = alpha;
		_stack2.Alpha = alpha;
		_stack3.Alpha = alpha;
		if (_shadow1 is not null)
			_shadow1.Alpha = alpha;
		if (_shadow2 is not null)
			_shadow2.Alpha = alpha;
		if (_shadow3 is not null)
			_shadow3.Alpha = alpha;
	}

	/// <summary>
	/// Team number. Set to -1 for no team.
	/// </summary>
	public int Owner { get; set; } = -1;

	/// <summary>
	/// Angle of chips in first stack in radians.
	/// </summary>
	public double Angle1 { get; set; } = Math.PI / 2;

	/// <summary>
	/// Angle of chips in second stack in radians.
	/// </summary>
	public double Angle2 { get; set; } = Math.PI / 2;

	/// <summary>
	/// Angle of chips in third stack in radians.
	/// </summary>
	public double Angle3 { get; set; } = Math.PI / 2;

	double IAnimValue.Value
	{
		get => Value;
		// Animated values arrive as doubles, and Math.Round rounds midpoints to even by default,
		// so 2.5 becomes 2 and 3.5 becomes 4.
		set => Value = (int) Math.Round(value);
	}

	public int Value
	{
		get => _value;
		// A new instance starts at 0, so assigning 0 first returns early and leaves every clip
		// untouched.
		set
		{
			// Make sure we don't do it twice
			if (value == _value)
				return;

			// Calculate types for previous value
			CalculateChips(_value);

			// Get total chips in current state so we know how many to move
			int oldStack1 = CalculateChipsInStack(1, _maxAChipType);
			int oldStack2 = CalculateChipsInStack(_minBChipType, _maxBChipType);
			int oldStack3 = CalculateChipsInStack(_minCChipType, 50000);

			// And apply the value
			_value = value;

			// Determine new ranges for each stack
			CalculateChips(_value);

			// The ranges were just recomputed for the new value, so each stack shows its new
			// types. Stack 1 always starts at the 1 chip and stack 3 always ends at 50000.
			SetSingleStack(_stack1, _shadow1, Angle1, oldStack1, 1, _maxAChipType);
			SetSingleStack(_stack2, _shadow2, Angle2, oldStack2, _minBChipType, _maxBChipType);
			SetSingleStack(_stack3, _shadow3, Angle3, oldStack3, _minCChipType, 50000);
		}
	}

	/// <summary>
	/// Lays out one stack from the counts in the fields, so CalculateChips must have run for the
	/// value being shown.
	/// </summary>
	private void SetSingleStack(IPubClip stackClip, IPubClip? shadowClip, double angle, int oldTotal, int smallestType, int largestType)
	{
		// Calculate number of chips this stack represents
		int num1s = InRange(1, smallestType, largestType) ? _num1s : 0;
		int num5s = InRange(5, smallestType, largestType) ? _num5s : 0;
		int num25s = InRange(25, smallestType, largestType) ? _num25s : 0;
		int num100s = InRange(100, smallestType, largestType) ? _num100s : 0;
		int num500s = InRange(500, smallestType, largestType) ? _num500s : 0;
		int num2000s = InRange(2000, smallestType, largestType) ? _num2000s : 0;
		int num10000s = InRange(10000, smallestType, largestType) ? _num10000s : 0;
		int num50000s = InRange(50000, smallestType, largestType) ? _num50000s : 0;

		// Total chips for stack
		int totalChips = num1s + num5s + num25s + num100s + num500s + num2000s + num10000s + num50000s;

		// Set up clips
		stackClip.GotoAndStop(totalChips + 1);
		// Stack frames are one more than the chip count, so frame 1 is an empty stack; the shadow
		// takes the same frame.
		shadowClip?.GotoAndStop(totalChips + 1);

		// Horizontal offset per chip
		double radius = Math.Cos(angle) * 1.5;

		// What frame does our team's stack start on?
		int frameStart = Owner * 8;
		// Each team owns eight consecutive frames, one per chip type from 1 to 50000. Owner -1
		// would give a negative start, so it falls back to the first team's colours.
		if (frameStart < 0)
			frameStart = 0;

		// Chip i sits i * radius sideways and five units per step up from the base. At the default
		// angle of pi/2 the cosine is near zero, so chips rise straight up.
		for (int i = 0; i < totalChips; i++)
		{
			// Get chip clip
			IPubClip? chip = stackClip.GetChild("chip" + i);
			if (chip is null)
				continue;

			// Figure out type and color
			int frame = frameStart + 1;
			// Lower indices get larger chips, so the biggest values sit at the bottom. A chip past
			// every other count keeps frameStart + 1, the 1 chip.
			if (i < num50000s)
				frame = frameStart + 8;
			else if (i < num50000s + num10000s)
				frame = frameStart + 7;
			else if (i < num50000s + num10000s + num2000s)
				frame = frameStart + 6;
			else if (i < num50000s + num10000s + num2000s + num500s)
				frame = frameStart + 5;
			else if (i < num50000s + num10000s + num2000s + num500s + num100s)
				frame = frameStart + 4;
			else if (i < num50000s + num10000s + num2000s + num500s + num100s + num25s)
				frame = frameStart + 3;
			else if (i < num50000s + num10000s + num2000s + num500s + num100s + num25s + num5s)
				frame = frameStart + 2;
			chip.GotoAndStop(frame);

			// Position it
			chip.X = (float) (radius * i + _random.NextDouble() * 2.0 - 1.0);
			chip.Y = (float) (-5.0 * i - _random.NextDouble() * 2.5);
			chip.Rotation = (float) (_random.NextDouble() * 20.0);
		}
	}

	/// <summary>
	/// Both bounds are inclusive.
	/// </summary>
	private static bool InRange(int type, int smallest, int largest) => type >= smallest && type <= largest;

	/// <summary>
	/// Splits an amount into counts per chip type and picks each stack's range of types. Example:
	/// 600 gives ten 1s, eight 5s, six 25s and four 100s (10 + 40 + 150 + 400). Stack 1 then shows
	/// 10 chips, stack 2 (5 to 25) shows 14 and stack 3 (100 and up) shows 4.
	/// </summary>
	private void CalculateChips(int totalChips)
	{
		int remaining = totalChips;

		// Determine the range of chip types each stack holds
		_maxAChipType = 1;
		_minBChipType = 5;
		_maxBChipType = 5;
		_minCChipType = 25;

		// Later thresholds overwrite earlier ranges, so only the highest one reached applies.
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

		// Start with ones
		_num1s = remaining % 5;
		remaining -= remaining % 5;

		// Below this value, keep an extra five ones
		if (remaining >= 5 && totalChips < 22630)
		{
			// For amounts from 5 up to 22629 this leaves five to nine 1 chips; for example, 37
			// gives seven 1s and six 5s.
			_num1s += 5;
			remaining -= 5;
		}

		// Between 500 and 3634, we want one less five
		if (totalChips >= 500 && totalChips < 3635)
		{
			// Amounts here are at least 500, so taking five more cannot make remaining negative,
			// and the ones end up between 10 and 14.
			_num1s += 5;
			remaining -= 5;
		}

		// Check 5s
		remaining /= 5;
		_num5s = remaining % 5;
		remaining -= remaining % 5;
		if (remaining >= 5 && totalChips < 22630)
		{
			_num5s += 5;
			remaining -= 5;
		}

		// Check 25s
		remaining /= 5;
		// Groups of four are used here and for the 500s, because four 25s make 100 and four 500s
		// make 2000.
		_num25s = remaining % 4;
		remaining -= remaining % 4;
		if (remaining >= 4 && totalChips < 112600)
		{
			_num25s += 4;
			remaining -= 4;
		}

		// Check 100s
		remaining /= 4;
		_num100s = remaining % 5;
		remaining -= remaining % 5;
		if (remaining >= 5 && totalChips < 112600)
		{
			_num100s += 5;
			remaining -= 5;
		}

		// Check 500s
		remaining /= 5;
		_num500s = remaining % 4;
		remaining -= remaining % 4;
		// Unlike the other types, the extra group of 500s is kept at every amount.
		if (remaining >= 4)
		{
			_num500s += 4;
			remaining -= 4;
		}

		// Check 2000s
		remaining /= 4;
		_num2000s = remaining % 5;
		remaining -= remaining % 5;
		if (remaining >= 5 && totalChips < 562000)
		{
			_num2000s += 5;
			remaining -= 5;
		}

		// Check 10000s
		remaining /= 5;
		_num10000s = remaining % 5;
		remaining -= remaining % 5;
		if (remaining >= 5 && totalChips < 562000)
		{
			_num10000s += 5;
			remaining -= 5;
		}

		// Check 50000s, clamped to 16
		remaining /= 5;
		_num50000s = remaining;
		// Anything beyond sixteen 50000 chips is not shown, so larger amounts all look the same.
		if (_num50000s > 16)
			_num50000s = 16;
	}

	/// <summary>
	/// Calculates the number of money chips in a stack based on its range of chip types. 
	/// </summary>
	/// <param name="smallestType">The smallest possible chip type.</param>
	/// <param name="largestType">The largest possible chip type.</param>
	/// <returns>The number of chips present in the stack.</returns>
	private int CalculateChipsInStack(int smallestType, int largestType)
	{
		int total = 0;
		if (InRange(1, smallestType, largestType))
			total += _num1s;
		if (InRange(5, smallestType, largestType))
			total += _num5s;
		if (InRange(25, smallestType, largestType))
			total += _num25s;
		if (InRange(100, smallestType, largestType))
			total += _num100s;
		if (InRange(500, smallestType, largestType))
			total += _num500s;
		if (InRange(2000, smallestType, largestType))
			total += _num2000s;
		if (InRange(10000, smallestType, largestType))
			total += _num10000s;
		if (InRange(50000, smallestType, largestType))
			total += _num50000s;

		return total;
	}
}
