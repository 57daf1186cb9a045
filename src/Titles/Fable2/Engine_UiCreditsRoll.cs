using System.Collections.Generic;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The credits roll: 24 slots, 30 units of virtual screen height per second, one line per 32 units,
/// each wrapping to its successor 768 units higher once off the top.
/// </summary>
public sealed partial class Engine_UiCreditsRoll : Control
{
    /// <summary>The name of the page this roll presents.</summary>
    public const string Presentation = "creditsscreen";

    private const float Top = 360f;
    private const float Pitch = 32f;
    /// <summary>
    /// Slots × Pitch: 24 × 32 = 768, so a wrapped line lands where slot 0 started.
    /// </summary>
    private const float Span = 768f;
    private const float Speed = 30f;
    private const int Slots = 24;

    /// <summary>One repeat's line, positioned in virtual units about the screen's centre, with y up.</summary>
    public readonly record struct Line(string Text, Vector2 At, int Size, Color Colour);

    public Engine_UiFontLibrary? Fonts { get; set; }

    /// <summary>The roll at one moment. Slot i shows credits[i + Slots*(n-1)], with n the 1-based run
    /// = floor(offset/768)+1, and only once that slot is due (t*30 >= 32i); empty lines are skipped.</summary>
    public static List<Line> Roll(double seconds, IReadOnlyList<string> credits, IReadOnlyList<UiNode> slots)
    {
        var lines = new List<Line>(Slots);
        float travelled = (float)(seconds * Speed);
        for (int index = 0; index < Slots && index < slots.Count; index++)
        {
            // Slot i starts once 32i units have scrolled. Slot 3 starts at 96 / 30 = 3.2 s.
            float offset = travelled - Pitch * index;
            if (offset < 0) continue;
            // At 30 s, travelled is 900. Slot 0 has offset 900, run 2, and shows credits[24].
            int run = (int)(offset / Span) + 1;
            int position = index + Slots * (run - 1);
            if (position >= credits.Count || credits[position].Length == 0) continue;
            // Every slot rises from -408 to just under 360, then wraps back to -408. That is one
            // 768-unit run, every 25.6 s.
            float height = Top - Pitch * index + travelled - Span * run;
            UiNode slot = slots[index];
            UiText? face = slot.Text;
            // Default size is 18, default colour is white, and alpha is always 1.
            lines.Add(new Line(credits[position], new Vector2(slot.PositionX, height), face is not null && face.Size > 0 ? face.Size : 18, face is null ? Colors.White : new Color(face.R, face.G, face.B, 1f)));
        }
        return lines;
    }

    private readonly List<Line> _lines = new List<Line>();

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public void Show(IReadOnlyList<Line> lines)
    {
        _lines.Clear();
        _lines.AddRange(lines);
        // An empty roll hides the control instead of drawing nothing.
        Visible = _lines.Count > 0;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (Fonts is null || Size.Y <= 0) return;
        // A 1080-pixel-high control gives a scale of 1.5.
        float scale = Size.Y / 720f; // 720 virtual units of height -> the uniform canvas scale
        Vector2 mid = Size * 0.5f;
        foreach (Line line in _lines)
        {
            (UiFont, float)? font = Fonts.For(line.Size);
            if (font is null) continue;
            (UiFont rasters, float pitch) = font.Value;
            float size = pitch * scale;
            float width = Engine_UiCanvasText.Measure(rasters, line.Text) * size;
            float height = rasters.Font.LineHeight * size;
            // y is negated because lines use y up while the canvas uses y down. The line is
            // centred on its point.
            var at = new Vector2(mid.X + line.At.X * scale - width * 0.5f, mid.Y - line.At.Y * scale - height * 0.5f);
            Engine_UiCanvasText.DrawLine(this, rasters, line.Text, at, size, line.Colour);
        }
    }
}
