using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>
/// Lines stacked down from the box's first line, all sharing one left edge.
/// </summary>
public static class Engine_UiTextBoxStack
{
	/// <summary>A clamp interval.</summary>
	public readonly record struct Range(float Min, float Max)
	{
		/// <summary>
		/// Min is applied before Max, so Max wins when Min &gt; Max, and NaN becomes Min. Range(10,
		/// 50) clamps 5 to 10 and 70 to 50.
		/// </summary>
		public float Clamp(float value)
		{
			var clamped = value - Min >= 0f ? value : Min;
			return clamped - Max >= 0f ? Max : clamped;
		}
	}

	/// <summary>The box one declaration names — everything the layout reads, nothing extra.</summary>
	/// <remarks>
	/// <para>
	/// <paramref name="Name"/> is the <c>BoxName</c> the layout looks up.
	/// When <paramref name="Centred"/> is false the lines start <see cref="LeftInset"/> right
	/// of the chain position.
	/// </para>
	/// </remarks>
	public readonly record struct Box(string Name, bool Centred, Range Width, Range Height, float Pad);

	/// <summary>A measured line's width and height.</summary>
	public readonly record struct Measured(float Width, float Height);

	/// <summary>
	/// The layout's width and height.
	/// </summary>
	/// <remarks>
	/// Widths and heights truncate per line; the width is the widest line and the height the
	/// sum, each clamped to the box, with the pad added to the height.
	/// </remarks>
	public static (float Width, float Height) Fitted(Box box, IReadOnlyList<Measured> lines)
	{
		var width = 0f;
		var height = 0f;
		foreach (var line in lines)
		{
			width = Math.Max(width, Whole(line.Width));
			height += Whole(line.Height);
		}
		// Pad is added after the clamp, so the height can exceed Height.Max by Pad. With no lines
		// the width is Width.Clamp(0).
		return (box.Width.Clamp(width), box.Height.Clamp(height) + box.Pad);
	}

	/// <summary>
	/// Per-line <c>(left, Y)</c> — the Y steps down, the left doesn't — or null when no
	/// element names the box.
	/// </summary>
	public static (float X, float Y)[]? Place(Engine_BgfDocument document, Box box,
		IReadOnlyList<Measured> lines, Func<int, (float? X, float? Y)>? stated = null)
	{
		var ordinal = Engine_UiTextBoxFit.BoxElement(document, box.Name);
		if (ordinal < 0)
		{
			return null;
		}

		// The fitted height, pad included, sets where the first line starts.
		var (fittedWidth, fittedHeight) = Fitted(box, lines);
		var position = Engine_UiTextBoxFit.ChainPosition(document, ordinal, stated);
		var first = Engine_UiTextBoxFit.FirstLineY(document, box.Name, fittedHeight, stated)!.Value;
		// Example: centred at X 400 with width 200, the lines start at 300; otherwise they start
		// at 437.
		var left = box.Centred ? position.X - fittedWidth * 0.5f : position.X + LeftInset;

		var result = new (float X, float Y)[lines.Count];
		for (var i = 0; i < lines.Count; i++)
		{
			result[i] = (left, first);
			// Heights truncate as in Fitted. Starting from 220, heights 20.7 and 18 put the lines
			// at 220 and 200.
			first -= Whole(lines[i].Height);
		}
		return result;
	}

	/// <summary>Truncates a measured size toward zero.</summary>
	private static float Whole(float value) => (int)value;

	public const float LeftInset = 37f;
	public const float LineZ = -1f;
}
