/*
 * Builds a full-screen modal overlay that explains load-order collisions for one mod, using a
 * tally of its conflicts. The constructor only stores its inputs, and _Ready builds the whole node
 * tree from them, so every value must be set before the node enters the scene tree. The dialog
 * switches between a winner view (this mod overrides others) and a loser view (others override
 * it). Clicking the backdrop, pressing either close button or pressing Escape all go through
 * Dismiss, which frees the node. Apply and MakeLabel give every text control the same font and
 * base size.
 */
using Godot;
using Peldelix.Launcher.Core;
using Peldelix.Mods;

namespace Peldelix.Launcher;
[Tool]
public partial class ModConflictDialog : Control
{
    private readonly ModInstall _mod;
    private readonly ModTally _tally;
    private readonly SmartStyle _style;
    /// <summary>
    /// May be null; Apply then leaves the theme's font in place and only overrides the size.
    /// </summary>
    private readonly Font _font;
    /// <summary>
    /// Base text size: the title uses two points more and the footer tip one point less.
    /// </summary>
    private readonly int _fontSize;

    /// <summary>
    /// Nothing is built here; the child controls are created later in _Ready.
    /// </summary>
    public ModConflictDialog(ModInstall mod, ModTally tally, SmartStyle style, Font font, int fontSize)
    {
        _mod = mod;
        _tally = tally;
        _style = style;
        _font = font;
        _fontSize = fontSize;
    }

    public override void _Ready()
    {
        // a modal overlay covering the whole screen
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks on the overlay from reaching launcher controls underneath while the
        // dialog is open.
        MouseFilter = MouseFilterEnum.Stop;

        // dimmed backdrop - click outside to dismiss
        var backdrop = new ColorRect { Color = LauncherTokens.InkGlass };
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Only a left-button press dismisses. Clicks inside the panel do not reach the backdrop,
        // because the panel is drawn above it and stops mouse input itself.
        backdrop.GuiInput += (@event) =>
        {
            if (@event is InputEventMouseButton mouseButton && mouseButton.Pressed && mouseButton.ButtonIndex == MouseButton.Left)
            {
                Dismiss();
            }
        };
        AddChild(backdrop);

        // center the panel on screen
        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks on the empty area around the panel fall through to the backdrop, so
        // clicking outside the panel still closes the dialog.
        center.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(center);

        // the panel itself
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(620, 400),
            MouseFilter = MouseFilterEnum.Stop
        };
        var panelStyle = new StyleBoxFlat
        {
            BgColor = LauncherTokens.ParchmentGlassStrong,
            BorderColor = LauncherTokens.Gold,
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
            ContentMarginLeft = 16,
            ContentMarginRight = 16,
            ContentMarginTop = 12,
            ContentMarginBottom = 16,
            ShadowColor = new Color(0, 0, 0, 0.45f),
            ShadowSize = 12
        };
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        center.AddChild(panel);

        var container = new VBoxContainer();
        container.AddThemeConstantOverride("separation", 12);
        panel.AddChild(container);

        // Winner view needs both no losses and at least one conflict. For example, Lost 0 and
        // Conflicts 3 gives the winner view; Lost 2, or Lost 0 with Conflicts 0, gives the loser
        // view.
        bool isWinner = _tally.Lost == 0 && _tally.Conflicts > 0;

        // header with title and close button
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 8);

        var title = MakeLabel(isWinner ? $"Mod Priority Details — {_mod.Name}" : $"Mod Conflicts — {_mod.Name}");
        title.AddThemeFontSizeOverride("font_size", _fontSize + 2);
        title.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);

        var closeButton = new Button
        {
            Text = "✕",
            CustomMinimumSize = new Vector2(28, 28),
            Flat = true,
            MouseDefaultCursorShape = CursorShape.PointingHand
        };
        // Sets the font and base size first, so the colour overrides that follow sit on top of the
        // shared text setup.
        Apply(closeButton);
        closeButton.AddThemeColorOverride("font_color", LauncherTokens.Sepia);
        closeButton.AddThemeColorOverride("font_hover_color", LauncherTokens.Crimson);
        closeButton.Pressed += Dismiss;
        header.AddChild(closeButton);

        container.AddChild(header);

        // description
        var description = MakeLabel(isWinner
            ? $"The following modifications from lower-priority mods are overridden by '{_mod.Name}':"
            : $"The following modifications in '{_mod.Name}' are overridden by higher-priority mods:");
        description.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        description.AddThemeFontSizeOverride("font_size", _fontSize);
        description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        container.AddChild(description);

        // scrollable area for conflicts or wins
        var scrollPanel = new PanelContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(580, 200)
        };
        var scrollPanelStyle = new StyleBoxFlat
        {
            BgColor = LauncherTokens.ParchmentRaised,
            BorderColor = new Color(LauncherTokens.Sepia, 0.35f),
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            ContentMarginLeft = 8,
            ContentMarginRight = 8,
            ContentMarginTop = 8,
            ContentMarginBottom = 8
        };
        scrollPanel.AddThemeStyleboxOverride("panel", scrollPanelStyle);

        // Horizontal scrolling is off, so the wrapping labels below take the panel's width and
        // break into lines instead of scrolling sideways.
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        scrollPanel.AddChild(scroll);
        container.AddChild(scrollPanel);

        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(list);

        // list details
        var details = isWinner ? _tally.WonConflictDetails : _tally.ConflictDetails;
        // An empty detail list still shows one generic bullet, so the dialog never opens with a
        // blank list.
        if (details.Count == 0)
        {
            var empty = MakeLabel(isWinner
                ? "• Prioritized over colliding changes in lower-priority mods."
                : "• Overridden by another active mod higher in load order.");
            empty.AddThemeColorOverride("font_color", LauncherTokens.Sepia);
            list.AddChild(empty);
        }
        else
        {
            foreach (var conflict in details)
            {
                var conflictPanel = new PanelContainer
                {
                    SizeFlagsHorizontal = SizeFlags.ExpandFill
                };
                var conflictPanelStyle = new StyleBoxFlat
                {
                    BgColor = LauncherTokens.ParchmentLit,
                    BorderColor = new Color(LauncherTokens.Gold, 0.4f),
                    BorderWidthLeft = 1,
                    BorderWidthRight = 1,
                    BorderWidthTop = 1,
                    BorderWidthBottom = 1,
                    CornerRadiusTopLeft = 4,
                    CornerRadiusTopRight = 4,
                    CornerRadiusBottomLeft = 4,
                    CornerRadiusBottomRight = 4,
                    ContentMarginLeft = 12,
                    ContentMarginRight = 12,
                    ContentMarginTop = 8,
                    ContentMarginBottom = 8
                };
                conflictPanel.AddThemeStyleboxOverride("panel", conflictPanelStyle);

                var vbox = new VBoxContainer();
                vbox.AddThemeConstantOverride("separation", 2);

                // Each detail entry is shown through its string form, with a bullet in front, in
                // its own bordered card.
                var line = MakeLabel($"• {conflict}");
                line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                line.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
                line.AddThemeFontSizeOverride("font_size", _fontSize);
                vbox.AddChild(line);

                conflictPanel.AddChild(vbox);
                list.AddChild(conflictPanel);
            }
        }

        // footer tip
        var tipRow = new HBoxContainer();
        var tip = MakeLabel(isWinner
            ? $"Tip: '{_mod.Name}' is prioritized in the load order and wins these collisions over lower mods."
            : $"Tip: Move '{_mod.Name}' higher in the load order to prioritize its changes over conflicting mods.");
        tip.AddThemeColorOverride("font_color", LauncherTokens.Sepia);
        // One point smaller than the base size, so the tip reads as secondary text.
        tip.AddThemeFontSizeOverride("font_size", _fontSize - 1);
        tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        tip.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        tipRow.AddChild(tip);
        container.AddChild(tipRow);

        // close action
        var buttonRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        var closeBtn = new Button
        {
            Text = "Close",
            CustomMinimumSize = new Vector2(90, 30),
            MouseDefaultCursorShape = CursorShape.PointingHand
        };
        Apply(closeBtn);
        var normalStyle = new StyleBoxFlat
        {
            BgColor = LauncherTokens.Emerald,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            ContentMarginLeft = 16,
            ContentMarginRight = 16,
            ContentMarginTop = 4,
            ContentMarginBottom = 4
        };
        var hoverStyle = new StyleBoxFlat
        {
            BgColor = LauncherTokens.EmeraldLit,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            ContentMarginLeft = 16,
            ContentMarginRight = 16,
            ContentMarginTop = 4,
            ContentMarginBottom = 4
        };
        closeBtn.AddThemeStyleboxOverride("normal", normalStyle);
        closeBtn.AddThemeStyleboxOverride("hover", hoverStyle);
        // The pressed state reuses the hover style, so the button keeps the lighter colour while
        // it is held down.
        closeBtn.AddThemeStyleboxOverride("pressed", hoverStyle);
        closeBtn.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        closeBtn.AddThemeColorOverride("font_hover_color", Colors.White);
        closeBtn.Pressed += Dismiss;
        buttonRow.AddChild(closeBtn);
        container.AddChild(buttonRow);
    }

    /// <summary>
    /// Only sees key events that no other control has consumed. Marking the event handled stops
    /// Escape from also reaching other handlers. The viewport can still be read after Dismiss,
    /// because QueueFree deletes the node only at the end of the frame.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
        {
            Dismiss();
            GetViewport().SetInputAsHandled();
        }
    }

    private void Dismiss()
    {
        // Deferred deletion, so the node can be removed from inside its own signal handlers
        // without freeing itself mid-call.
        QueueFree();
    }

    private void Apply(Control control)
    {
        if (_font != null)
        {
            control.AddThemeFontOverride("font", _font);
        }

        // The size is applied even when no font is set.
        control.AddThemeFontSizeOverride("font_size", _fontSize);
    }

    private Label MakeLabel(string text)
    {
        var label = new Label { Text = text };
        Apply(label);
        return label;
    }
}
