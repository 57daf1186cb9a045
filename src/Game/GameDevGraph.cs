using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Game;

/// <summary>
/// Rolling line graph for the dev window (frame time, push rate): a ring buffer of
/// recent samples, auto-scaled to the visible max, with optional horizontal budget
/// lines (8.33ms reads as "120 fps", 16.66ms as "60 fps"). Push once per refresh;
/// redraws itself.
/// </summary>
public partial class GameDevGraph : Control
{
    public sealed class Series
    {
        public required string Name { get; init; }
        public required Color Colour { get; init; }
        /// <summary>
        /// Must hold at least Capacity entries, since Push and Sample index it with the graph's
        /// shared head.
        /// </summary>
        public float[] Samples { get; init; } = new float[Capacity];
    }

    public const int Capacity = 360; // last 360 samples

    public (float Value, string Label)[] Budgets { get; set; } = [(1000f / 120f, "120 fps"), (1000f / 60f, "60 fps")];
    public string Unit { get; set; } = "ms";
    public List<Series> Lines { get; } = new();

    private int _head;
    private int _count;
    private Vector2[] _points = Array.Empty<Vector2>(); // reused polyline -- no alloc per redraw

    public GameDevGraph()
    {
        CustomMinimumSize = new Vector2(0f, 220f);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    /// <summary>One sample per series (in order), all onto the same time axis.</summary>
    public void Push(params float[] values)
    {
        // Extra values are ignored; a series with no value this push keeps whatever that slot held
        // before (zero, or the sample from Capacity pushes ago).
        for (var i = 0; i < Lines.Count && i < values.Length; i++)
        {
            Lines[i].Samples[_head] = values[i];
        }

        _head = (_head + 1) % Capacity;
        _count = Math.Min(_count + 1, Capacity);
        QueueRedraw();
    }

    /// <summary>age 0 = newest; walks back through the ring.</summary>
    private float Sample(Series series, int age)
        => series.Samples[((_head - 1 - age) % Capacity + Capacity) % Capacity];

    public override void _Draw()
    {
        var size = Size;
        DrawRect(new Rect2(Vector2.Zero, size), new Color(0, 0, 0, 0.35f));
        if (_count == 0 || size.X < 10f || size.Y < 10f)
        {
            return;
        }

        float top = 0f; // scale headroom: at least the top budget, then the visible max
        foreach (var (value, _) in Budgets)
        {
            top = Mathf.Max(top, value);
        }

        foreach (var series in Lines)
        {
            for (var i = 0; i < _count; i++)
            {
                top = Mathf.Max(top, Sample(series, i));
            }
        }

        top *= 1.1f; // 10% headroom so peaks don't clip the edge
        var font = ThemeDB.FallbackFont;

        // Screen y grows downward, so 0 maps to the bottom edge; values outside 0..top are pinned
        // to the edges.
        float Y(float value) => size.Y - (Mathf.Clamp(value, 0f, top) / top * size.Y);

        foreach (var (value, label) in Budgets)
        {
            var budgetY = Y(value);
            DrawLine(new Vector2(0f, budgetY), new Vector2(size.X, budgetY), new Color(1, 1, 1, 0.18f));
            DrawString(font, new Vector2(4f, budgetY - 3f), $"{label} ({value:0.0} {Unit})", fontSize: 12, modulate: new Color(1, 1, 1, 0.45f));
        }

        // Spacing assumes a full buffer, so 360 samples span the width and fewer sit against the
        // right edge.
        var step = size.X / (Capacity - 1);
        // Reallocates only while _count is still growing; once full, the array is reused.
        if (_points.Length != _count)
        {
            _points = new Vector2[_count];
        }

        var points = _points;
        foreach (var series in Lines)
        {
            for (var i = 0; i < _count; i++)
            {
                // Newest sample goes at the right edge; filling from the end keeps the polyline
                // ordered left to right.
                points[_count - 1 - i] = new Vector2(size.X - (i * step), Y(Sample(series, i)));
            }

            // DrawPolyline needs at least two points.
            if (_count >= 2)
            {
                DrawPolyline(points, series.Colour, 1.5f, antialiased: true);
            }
        }

        var x = size.X - 8f;
        // Legend is laid out leftward from the right edge, so walking backwards keeps names in
        // list order.
        for (var i = Lines.Count - 1; i >= 0; i--)
        {
            var latest = Sample(Lines[i], 0);
            var text = $"{Lines[i].Name} {latest:0.0}";
            x -= font.GetStringSize(text, fontSize: 12).X;
            DrawString(font, new Vector2(x, 14f), text, fontSize: 12, modulate: Lines[i].Colour);
            x -= 14f;
        }

        // Undo the headroom to show the actual peak.
        DrawString(font, new Vector2(size.X - 60f, size.Y - 4f), $"max {top / 1.1f:0.0}", fontSize: 12, modulate: new Color(1, 1, 1, 0.45f));
    }
}
