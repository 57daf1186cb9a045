using System;

namespace Peldelix.Ui;

/// <summary>
/// Stacks a top box's title row, body text and button row downwards from an anchor line. Each row is placed with
/// its top at a running cursor, which then moves to the row's bottom minus the leading. Title and body centre on
/// the anchor; the button row is right-aligned to the text block.
/// </summary>
public static class Engine_UiTopBoxLayout
{
    /// <summary>
    /// Leading per pixel of body text size.
    /// </summary>
    public const float LeadingOfBodySize = 0.3f;

    public static Arrangement Arrange(Extent? title, Extent? body, Extent? buttons,
                                      float anchorX, float anchorTop, float leading)
    {
        // Top is Bottom plus Height, so Y grows upward. Stacking downward lowers the cursor with
        // each row.
        var cursor = anchorTop;
        Extent? bounds = null;
        Extent? text = null;
        Offset Place(Extent row, float centre)
        {
            // The row's top lands on the cursor. For a row with Bottom 10 and Height 20 at cursor
            // 100, Y is 70, the bottom moves to 80 and the cursor to 80 minus the leading.
            var offset = new Offset(centre - row.CentreX, cursor - row.Top);
            var moved = row.Moved(offset);
            cursor = moved.Bottom - leading;
            bounds = bounds is { } so_far ? so_far.Union(moved) : moved;
            return offset;
        }

        // Rows are placed in the order title, body, buttons. Each one starts where the previous
        // one moved the cursor, and a missing row keeps a zero offset.
        var titleOffset = Offset.None;
        if (title is { } header)
        {
            titleOffset = Place(header, anchorX);
            text = header.Moved(titleOffset);
        }
        var bodyOffset = Offset.None;
        if (body is { } paragraph)
        {
            bodyOffset = Place(paragraph, anchorX);
            var moved = paragraph.Moved(bodyOffset);
            text = text is { } so_far ? so_far.Union(moved) : moved;
        }
        // The button row's right edge lines up with the text block's; without text it centres on the anchor.
        var buttonOffset = Offset.None;
        if (buttons is { } row)
        {
            // With a text block ending at 300 and a row width of 120, the centre is at 240, so the
            // row spans 180 to 300.
            var centreX = text is { } block ? block.Right - row.Width * 0.5f : anchorX;
            buttonOffset = Place(row, centreX);
        }
        return new Arrangement(titleOffset, bodyOffset, buttonOffset, bounds, text);
    }

    /// <summary>
    /// The leading for a body text size, treating sizes below 1 as 1.
    /// </summary>
    public static float Leading(int bodySize) => Math.Max(1, bodySize) * LeadingOfBodySize;

    /// <summary>
    /// One laid-out row, in pixels.
    /// </summary>
    public readonly record struct Extent(float Left, float Bottom, float Width, float Height)
    {
        public float Right => Left + Width;
        public float Top => Bottom + Height;
        public float CentreX => Left + Width * 0.5f;
        public Extent Moved(Offset by) => this with { Left = Left + by.X, Bottom = Bottom + by.Y };
        public Extent Union(Extent other)
        {
            var left = Math.Min(Left, other.Left);
            var bottom = Math.Min(Bottom, other.Bottom);
            // The result spans both rows: the lowest left and bottom up to the furthest right and
            // top.
            return new Extent(left, bottom, Math.Max(Right, other.Right) - left, Math.Max(Top, other.Top) - bottom);
        }
    }

    /// <summary>
    /// The shift applied to each row, the union of every placed row, and the union of the title and body rows
    /// only.
    /// </summary>
    public readonly record struct Arrangement(Offset Title, Offset Body, Offset Buttons, Extent? Bounds, Extent? Text = null);

    public readonly record struct Offset(float X, float Y)
    {
        public static readonly Offset None = new(0, 0);
    }
}
