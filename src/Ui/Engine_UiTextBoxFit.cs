using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// The geometry behind placing a text box from the element chain its <c>BoxName</c>
/// attribute names.
/// </summary>
public static class Engine_UiTextBoxFit
{
	/// <summary>
	/// Hashed into the attribute id BoxElement searches. The stored string is then matched to the
	/// box name case-sensitively.
	/// </summary>
	public const string BoxNameAttribute = "BoxName";

	/// <summary>The longest parent chain walked.</summary>
	public const int MaxChain = 101;

	/// <summary>
	/// Pivots are stored scaled by this. A pivot.y of 50 on an unscaled link adds 0.5 to
	/// ChainPivot.
	/// </summary>
	public const float PivotScale = 100f;

	/// <summary>
	/// Ids are hashed once, when the type first loads. Moved compares animation ids against these
	/// same values.
	/// </summary>
	private static readonly uint PositionX = Engine_GameHash.AttributeId("position.x");
	private static readonly uint PositionY = Engine_GameHash.AttributeId("position.y");
	private static readonly uint PivotX = Engine_GameHash.AttributeId("pivot.x");
	private static readonly uint PivotY = Engine_GameHash.AttributeId("pivot.y");
	private static readonly uint ScaleX = Engine_GameHash.AttributeId("scale.x");
	private static readonly uint ScaleY = Engine_GameHash.AttributeId("scale.y");

	/// <summary>The element whose <c>BoxName</c> attribute equals the box name, or <c>-1</c>.</summary>
	public static int BoxElement(Engine_BgfDocument document, string boxName)
	{
		var nameId = Engine_GameHash.AttributeId(BoxNameAttribute);
		for (var i = 0; i < document.Elements.Length; i++)
		{
			if (document.Elements[i].TryGetAttribute(nameId, out var attribute)
				&& attribute.Type == BgfValueType.String
				&& string.Equals(document.GetString(attribute.AsStringIndex()), boxName, StringComparison.Ordinal))
			{
				// Only string-typed attributes match. When several elements share a box name, the
				// first in document order wins.
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// The summed <c>position</c> down the chain, <c>position.y</c> falling back to
	/// <c>position.x</c> per element.
	/// </summary>
	/// <remarks>
	/// A <paramref name="stated"/> override, per element ordinal, supplies a value an
	/// animation drives. An element with neither a <c>position.x</c> nor an X override is
	/// skipped.
	/// </remarks>
	public static (float X, float Y) ChainPosition(Engine_BgfDocument document, int ordinal,
		Func<int, (float? X, float? Y)>? stated = null)
	{
		var x = 0f;
		var y = 0f;
		// The walk stops at a negative or out-of-range parent ordinal. It also stops after
		// MaxChain links, so a parent cycle cannot loop forever.
		for (var level = 0; ordinal >= 0 && ordinal < document.Elements.Length && level < MaxChain; level++)
		{
			var element = document.Elements[ordinal];
			var over = (X: (float?)null, Y: (float?)null);
			if (stated is not null)
			{
				over = stated(ordinal);
			}

			var ownX = Read(element, PositionX);
			// Without an X, the element's Y and any Y override are ignored too.
			if (over.X is null && ownX is null)
			{
				ordinal = element.ParentOrdinal;
				continue;
			}
			var lineX = over.X ?? ownX!.Value;
			x += lineX;
			// Y falls back to the X just used, override included. A link with only position.x 40
			// adds 40 to both sums.
			y += over.Y ?? Read(element, PositionY) ?? lineX;

			ordinal = element.ParentOrdinal;
		}
		return (x, y);
	}

	/// <summary>
	/// The summed <c>pivot</c> down the chain, each link's divided by <see cref="PivotScale"/>
	/// times the scales of the links walked before it.
	/// </summary>
	public static (float X, float Y) ChainPivot(Engine_BgfDocument document, int ordinal)
	{
		var x = 0f;
		var y = 0f;
		// Starting at PivotScale means the box's own pivot is divided by 100 alone.
		var scaleX = PivotScale;
		var scaleY = PivotScale;
		for (var level = 0; ordinal >= 0 && ordinal < document.Elements.Length && level < MaxChain; level++)
		{
			var element = document.Elements[ordinal];
			// pivot.y counts only alongside a pivot.x, and falls back to it.
			if (Read(element, PivotX) is { } px)
			{
				x += px / scaleX;
				y += (Read(element, PivotY) ?? px) / scaleY;
			}
			// A link's scale is applied after its own pivot, so it divides only the pivots of
			// links above it. Example: a box with pivot.y 50 and scale.y 2, under a parent with
			// pivot.y 20, gives 0.5 + 20/200 = 0.6.
			if (Read(element, ScaleX) is { } sx)
			{
				scaleX *= sx;
				scaleY *= Read(element, ScaleY) ?? sx;
			}
			ordinal = element.ParentOrdinal;
		}
		return (x, y);
	}

	/// <summary>
	/// The Y the first line lands on for a box of the given height, or null when no
	/// element names the box.
	/// </summary>
	public static float? FirstLineY(Engine_BgfDocument document, string boxName, float height, Func<int, (float? X, float? Y)>? stated = null)
	{
		var ordinal = BoxElement(document, boxName);
		if (ordinal < 0)
		{
			return null;
		}
		var position = ChainPosition(document, ordinal, stated);
		var pivot = ChainPivot(document, ordinal);
		// Example: height 100, pivot Y 0.3 and position Y 200 give 100 * 0.2 + 200 = 220. A pivot
		// Y of 0.5 drops the height term.
		return height * (0.5f - pivot.Y) + position.Y;
	}

	/// <summary>
	/// True when the box's chain pivot Y is exactly 0.5, so the first line's Y doesn't
	/// depend on the height.
	/// </summary>
	public static bool HeightFree(Engine_BgfDocument document, string boxName)
	{
		var ordinal = BoxElement(document, boxName);
		// False when no element names the box.
		return ordinal >= 0 && ChainPivot(document, ordinal).Y == 0.5f;
	}

	/// <summary>
	/// The chain links an animation drives, as (element ordinal, attribute id) pairs.
	/// </summary>
	/// <remarks>
	/// A <c>position.y</c> animation counts when a key differs from the rest value, a pivot
	/// animation always counts, and a <c>scale.y</c> animation counts when a link above it
	/// has a nonzero pivot Y.
	/// </remarks>
	public static List<(int Element, uint AttributeId)> Moved(Engine_BgfDocument document, string boxName)
	{
		var moved = new List<(int, uint)>();
		var chain = new List<int>();
		// Index 0 is the box and higher indexes are its ancestors. An unknown box leaves the chain
		// empty, so nothing counts.
		for (int walk = 0, ordinal = BoxElement(document, boxName);
			ordinal >= 0 && ordinal < document.Elements.Length && walk < MaxChain;
			ordinal = document.Elements[ordinal].ParentOrdinal, walk++)
		{
			chain.Add(ordinal);
		}

		foreach (var animation in document.Animations)
		{
			var link = chain.IndexOf(animation.ElementOrdinal);
			if (link < 0)
			{
				continue;
			}
			var element = document.Elements[animation.ElementOrdinal];
			var moves = false;
			if (animation.AttributeId == PositionY)
			{
				// The rest value uses the same Y-then-X fallback that ChainPosition reads, then 0.
				// An animation with no keys never counts.
				var rest = Read(element, PositionY) ?? Read(element, PositionX) ?? 0f;
				foreach (var key in animation.Keys)
				{
					moves |= key.Value != rest;
				}
			}
			else if (animation.AttributeId == PivotX || animation.AttributeId == PivotY)
			{
				moves = true;
			}
			else if (animation.AttributeId == ScaleY)
			{
				// ChainPivot divides only ancestors' pivots by a link's scale. So scale.y matters
				// only when some ancestor has a nonzero pivot Y, with Y falling back to X.
				for (var above = link + 1; above < chain.Count && !moves; above++)
				{
					var parent = document.Elements[chain[above]];
					moves = Read(parent, PivotX) is { } px
						&& (Read(parent, PivotY) ?? px) != 0f;
				}
			}
			// Animations of other attributes, scale.x included, never count. A pair is added once
			// per qualifying animation, so it can appear more than once.
			if (moves)
			{
				moved.Add((animation.ElementOrdinal, animation.AttributeId));
			}
		}
		return moved;
	}

	/// <summary>
	/// Missing attributes, and types other than float and the two int kinds, read as null, which
	/// callers treat as absent.
	/// </summary>
	private static float? Read(BgfElement element, uint id)
	{
		if (!element.TryGetAttribute(id, out var attribute))
		{
			return null;
		}
		return attribute.Type switch
		{
			BgfValueType.Float => attribute.AsFloat(),
			BgfValueType.Int1 or BgfValueType.Int2 => attribute.AsInt(),
			_ => null,
		};
	}
}
