/*
 * Builds Godot controls on one look: Box makes a flat stylebox with a dark fill at the given
 * alpha, a faint gold one-pixel border and rounded corners, and Button, Panel and Style apply it
 * per control state, with Label adding only a font size.
 */
#nullable enable
using Godot;

namespace Peldelix.AndroidRuntime;

// Translucent, thinly bordered boxes for the controls the launcher puts over
// the running game.
public static class AndroidSeeThrough
{
    /// <summary>
    /// Alpha sets only the fill's opacity, as the border stays at 0.45; margin pads the content on
    /// all four sides.
    /// </summary>
    public static StyleBoxFlat Box(float alpha, float margin)
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.06f, 0.05f, alpha),
            BorderColor = new Color(0.85f, 0.7f, 0.4f, 0.45f),
        };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(10);
        box.SetContentMarginAll(margin);
        return box;
    }

    public static void Style(Button button)
    {
        // Hover matches normal, pressed at 0.7 is the most opaque and disabled at 0.2 the
        // faintest.
        button.AddThemeStyleboxOverride("normal", Box(0.45f, 10));
        button.AddThemeStyleboxOverride("hover", Box(0.45f, 10));
        button.AddThemeStyleboxOverride("pressed", Box(0.7f, 10));
        button.AddThemeStyleboxOverride("disabled", Box(0.2f, 10));
    }

    public static Button Button(string text, Vector2 minimum, int fontSize = 20)
    {
        // With no focus mode the button never takes keyboard or controller focus, and Stop keeps
        // clicks from passing to controls behind it.
        var button = new Button
        {
            Text = text,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = minimum,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        button.AddThemeFontSizeOverride("font_size", fontSize);
        Style(button);
        return button;
    }

    public static PanelContainer Panel(float alpha = 0.55f)
    {
        var panel = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        // Panels pad their content by 14, against 10 for buttons.
        panel.AddThemeStyleboxOverride("panel", Box(alpha, 14));
        return panel;
    }

    public static Label Label(string text, int fontSize = 18)
    {
        var label = new Label
        {
            Text = text,
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        return label;
    }
}
