/*
 * Computes display values for an expandable menu: row slots relative to the highlighted row,
 * indentation by depth, star and pip rating frames decoded from an item's rating, and which open
 * entry to collapse when another opens. Every method is static and reads only its arguments.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot.Collections;

namespace Peldelix.Ui
{
	public static class Engine_UiMenuFormatter
	{
		public const int PipCount = 5;
		public const int PipFirstDivisor = 1000000;

		public static int SlotFor(int displayIndex, int highlightIndex)
		{
			// The highlighted row lands in slot 4; display 6 with highlight 3 gives slot 7.
			return displayIndex - highlightIndex + 4;
		}

		public static float TabOffsetFor(int depth, bool heading)
		{
			// Depth 3 non-heading: -65 - 10 + 24 = -51.
			return -65.0f + -5.0f * (depth - 1) + (heading ? 0.0f : 24.0f);
		}

		public readonly record struct RowRating(int StarSlide, int[] PipSlides)
		{
			public const int PipEmpty = 1;
			public const int PipHalf = 2;
			public const int PipFull = 3;
		}

		public static RowRating RatingFor(Engine_UiExpandableMenu.Item item)
		{
			int[] pips = new int[PipCount];
			for (int pipIndex = 0; pipIndex < PipCount; pipIndex++)
			{
				pips[pipIndex] = 1;
			}
			int rating = item.RatingSlide;
			int starSlide = rating is >= 1 and <= 10 ? rating : 11;
			// Below 100, all pips stay empty (frame 1).
			if (rating < 100)
			{
				return new RowRating(starSlide, pips);
			}
			int remainder = rating;
			int divisor = PipFirstDivisor;
			// Divisors run 1000000 to 100; each pip subtracts twice the divisor for full or once
			// for half, so 2100000 gives full, half, then empty.
			for (int pipIndex = 0; pipIndex < PipCount; pipIndex++)
			{
				if (divisor <= remainder)
				{
					if (2 * divisor <= remainder)
					{
						remainder -= 2 * divisor;
						pips[pipIndex] = RowRating.PipFull;
					}
					else
					{
						remainder -= divisor;
						pips[pipIndex] = RowRating.PipHalf;
					}
				}
				divisor /= 10;
			}
			return new RowRating(starSlide, pips);
		}

		public static Engine_UiExpandableMenu.Item AutoCollapse(Engine_UiExpandableMenu menu, Engine_UiExpandableMenu.Item opening)
		{
			HashSet<Engine_UiExpandableMenu.Item> ancestors = new HashSet<Engine_UiExpandableMenu.Item>();
			// An opening entry keeps its ancestors open.
			if (opening.Parent != null)
			{
				Engine_UiExpandableMenu.Item ancestor = opening.Parent;
				while (ancestor != null)
				{
					ancestors.Add(ancestor);
					ancestor = ancestor.Parent;
				}
			}
			// Returns the first open visible entry that is neither the opening one nor its
			// ancestor, else null.
			foreach (Engine_UiExpandableMenu.Item sibling in menu.Visible)
			{
				if (!ReferenceEquals(sibling, opening) && !ancestors.Contains(sibling) && sibling.IsOpen)
				{
					return sibling;
				}
			}
			return null;
		}
	}
}
