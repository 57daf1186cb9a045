/*
 * Builds a fixed-size panel that lists the items of a Patches object, one control per item, and
 * writes each change straight back into that item. The constructor only stores the font, size and
 * style, and Godot calls _Ready to build the node tree from them. Items typed "bool" get a
 * checkbox bound to Enabled, items typed "int" get a label and a spin box bound to IntValue, and
 * items of any other type get no control. Apply and MakeLabel give every control the same font and
 * size.
 */
using Godot;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher;

/// <summary>
/// Lists the patches, each as a checkbox, or as a label and spin box for a number the
/// user can set.
/// </summary>
[Tool]
public partial class PatchesWindow : Control
{
    /// <summary>
    /// The panel's size in pixels, applied to this control in _Ready.
    /// </summary>
    private const int PanelWidth = 460,
        PanelHeight = 520;

    private readonly Patches _patches;
    private readonly Font _font;
    private readonly int _fontSize;
    private readonly SmartStyle _style;

    public PatchesWindow(Patches patches, Font font, int fontSize, SmartStyle style)
    {
        _patches = patches;
        _font = font;
        _fontSize = fontSize;
        _style = style;
    }

    public override void _Ready()
    {
        Position = new Vector2(40, 60);
        Size = new Vector2(PanelWidth, PanelHeight);
        // Pass lets this control see mouse events while letting any it does not handle reach its
        // parent.
        MouseFilter = MouseFilterEnum.Pass;

        var panel = new PanelContainer();
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var panelStyle = new StyleBoxFlat { BgColor = _style.WindowBg };
        panelStyle.BorderColor = _style.Border;
        panelStyle.SetBorderWidthAll(1);
        panelStyle.ContentMarginLeft = 10;
        panelStyle.ContentMarginRight = 10;
        panelStyle.ContentMarginTop = 6;
        panelStyle.ContentMarginBottom = 8;
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        AddChild(panel);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 6);
        panel.AddChild(vbox);

        var title = MakeLabel("Patches and Mods");
        var titleStyle = new StyleBoxFlat { BgColor = _style.TitleBg };
        titleStyle.ContentMarginLeft = 4;
        titleStyle.ContentMarginRight = 4;
        titleStyle.ContentMarginTop = 2;
        titleStyle.ContentMarginBottom = 2;
        title.AddThemeStyleboxOverride("normal", titleStyle);
        vbox.AddChild(title);

        // Horizontal scrolling is off, so the rows are fitted to the panel's width and only the
        // list's height scrolls.
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        vbox.AddChild(scroll);

        var inner = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        inner.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(inner);

        // With no items, a single label takes the place of the list.
        if (_patches.Items.Count == 0)
        {
            inner.AddChild(MakeLabel("No patches available"));
        }
        else
        {
            foreach (var patch in _patches.Items)
            {
                // The type strings are compared exactly, so "Bool" or "integer" would fall through
                // and show nothing.
                if (patch.Type == "bool")
                {
                    var check = new CheckBox
                    {
                        Text = patch.Name,
                        ButtonPressed = patch.Enabled,
                        TooltipText = patch.Description
                    };
                    Apply(check);
                    var captured = patch;
                    // The handler keeps a reference to the item, so each toggle updates that
                    // item's Enabled directly.
                    check.Toggled += pressed => { captured.Enabled = pressed; };
                    inner.AddChild(check);
                }
                else if (patch.Type == "int")
                {
                    var label = MakeLabel(patch.Name);
                    label.TooltipText = patch.Description;
                    inner.AddChild(label);
                    // The range 0 to int.MaxValue with a step of 1 keeps every value a whole
                    // number that fits in an int.
                    var spin = new SpinBox
                    {
                        MinValue = 0, MaxValue = int.MaxValue, Step = 1, Value = patch.IntValue,
                        TooltipText = patch.Description
                    };
                    Apply(spin);
                    var captured = patch;
                    // The value is whole because of the step, so the cast to int drops nothing.
                    spin.ValueChanged += value => { captured.IntValue = (int)value; };
                    inner.AddChild(spin);
                }
            }
        }
    }

    private void Apply(Control control)
    {
        // A null font leaves the theme's font in place, but the size override is always applied.
        if (_font != null)
        {
            control.AddThemeFontOverride("font", this._font);
        }

        control.AddThemeFontSizeOverride("font_size", this._fontSize);
    }

    private Label MakeLabel(string text)
    {
        var label = new Label { Text = text };
        Apply(label);
        label.AddThemeColorOverride("font_color", _style.Text);
        return label;
    }
}
