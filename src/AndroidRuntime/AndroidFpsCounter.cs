/*
 * A canvas layer that shows frames per second near the top-left corner and refreshes it every half
 * second while visible. It starts hidden. SetShown switches it on or off and zeroes the countdown,
 * so the next process frame updates the text at once. Its process mode is Always, so it keeps
 * updating while the tree is paused.
 */
using Godot;

namespace Peldelix.AndroidRuntime;

public partial class AndroidFpsCounter : CanvasLayer
{
    public const string Key = "fps_counter";

    private const double Every = 0.5;

    private static readonly Vector2 Inset = new(0.0235f, 6f);

    private Label _label;

    private double _clock;

    public override void _Ready()
    {
        // Layer 150 draws above canvas layers with lower numbers.
        base.Layer = 150;
        base.ProcessMode = Node.ProcessModeEnum.Always;
        base.Visible = false;
        _label = new Label
        {
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _label.AddThemeFontSizeOverride("font_size", 18);
        _label.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.85f));
        _label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.7f));
        _label.AddThemeConstantOverride("outline_size", 5);
        AddChild(_label);
    }

    public void SetShown(bool shown)
    {
        base.Visible = shown;
        _clock = 0.0;
    }

    public override void _Process(double delta)
    {
        if (!base.Visible || _label == null)
        {
            return;
        }
        // The countdown refreshes the label when it reaches zero or below, then resets to 0.5 s.
        // The negated comparison also catches a NaN clock.
        _clock -= delta;
        if (!(_clock > 0.0))
        {
            _clock = 0.5;
            // The position is recomputed on each refresh so it follows viewport resizes; at 1920
            // px wide, x is about 45 px.
            _label.Position = Corner();
            _label.Text = $"{Engine.GetFramesPerSecond():0}";
        }
    }

    private Vector2 Corner()
    {
        return new Vector2(GetViewport().GetVisibleRect().Size.X * 0.0235f, 6f);
    }
}
