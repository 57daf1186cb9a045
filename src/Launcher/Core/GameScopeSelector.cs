using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Launcher.Core;

// The top-level control: a segmented picker, one segment per title, that sets
// the GameScope. It is the launcher's "which game am I managing / playing?"
// affordance.
//
// Every unselected segment is a parchment pill with a gold border, and the
// selected segment goes emerald with cream text, so the selection is
// unmistakable. Segments are built from Engine_Title.All, so a new title adds
// another segment automatically.
//
// The host can turn Interactive off; then every segment but the selected one
// is disabled. Flipping Interactive repaints through Refresh.
//
// The host positions this control and reads `SelectedTitle` to decide what to
// paint.
public sealed partial class GameScopeSelector : PanelContainer
{
    // The selection changed (segment clicked). The host owns the actual repaint.
    public event System.Action<Engine_Title> TitleSelected;

    private readonly HBoxContainer _row;
    private readonly Dictionary<Engine_Title, Button> _buttons = new();

    private Font _font;
    private int _fontSize = 14;
    /// <summary>
    /// The constructor always overwrites this initial value.
    /// </summary>
    private Engine_Title _selectedTitle = Engine_Title.Fable2;
    private bool _interactive = true;

    // Optional per-title caption appended to each segment name. Evaluated in
    // Refresh() only, never per frame.
    public System.Func<Engine_Title, string> BadgeProvider { get; set; }

    public Engine_Title SelectedTitle => _selectedTitle;

    public bool Interactive
    {
        get => _interactive;
        set
        {
            if (_interactive == value)
            {
                return;
            }

            _interactive = value;
            Refresh();
        }
    }

    public GameScopeSelector(Engine_Title initialTitle = null)
    {
        // A null initialTitle falls back to Engine_Title.Active.
        _selectedTitle = initialTitle ?? Engine_Title.Active;

        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // Outer pill: faint oak pane, gold frame.
        var bar = new StyleBoxFlat { BgColor = new Color(LauncherTokens.Oak, 0.12f), BorderColor = new Color(LauncherTokens.Gold, 0.42f) };
        bar.ContentMarginLeft = bar.ContentMarginRight = bar.ContentMarginTop = bar.ContentMarginBottom = 3f;
        bar.SetCornerRadiusAll(8);
        bar.SetBorderWidthAll(1);
        AddThemeStyleboxOverride("panel", bar);

        _row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _row.AddThemeConstantOverride("separation", 4);
        AddChild(_row);

        foreach (var title in Engine_Title.All)
        {
            var captured = title;
            var button = new Button
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(120, 32),
                MouseDefaultCursorShape = CursorShape.PointingHand,
                Alignment = HorizontalAlignment.Center,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                ClipText = true,
            };
            // Each button reports its own title, the one bound for this iteration.
            button.Pressed += () => OnSegmentPressed(captured);
            _row.AddChild(button);
            // Only titles in Engine_Title.All at construction time get a segment. Refresh repaints
            // this dictionary and never adds to it.
            _buttons[title] = button;
        }

        // The first paint uses the theme font at size 14 until Configure is called.
        Refresh();
    }

    // Host hands down the same font the title uses, so the picker reads as
    // part of the chrome type stack. Null = theme default.
    public void Configure(Font font, int fontSize)
    {
        _font = font;
        _fontSize = fontSize;
        Refresh();
    }

    // Programmatic selection (e.g. the restored persisted scope) - repaints
    // but, by default, does NOT emit TitleSelected (so a restore doesn't
    // re-trigger the shell's own repaint/persist logic redundantly).
    public void SetSelectedTitle(Engine_Title title, bool notify = false)
    {
        // Titles are compared by reference. An equal-valued copy that isn't one of
        // Engine_Title.All's instances counts as a change, and then no segment shows as selected.
        var changed = !ReferenceEquals(_selectedTitle, title);
        _selectedTitle = title;
        Refresh();
        // Refresh runs even when nothing changed. The event fires only on a real change with
        // notify set.
        if (changed && notify)
        {
            TitleSelected?.Invoke(title);
        }
    }

    // Repaint every segment from the current flags. Safe to call any time.
    public void Refresh()
    {
        foreach (var (title, button) in _buttons)
        {
            var selected = ReferenceEquals(title, _selectedTitle);
            var titleScreen = LauncherTitleScreen.For(title);

            // A badge from the provider wins; otherwise the title screen's
            // status badge, if any, goes in parentheses.
            var badge = string.Empty;
            if (BadgeProvider != null)
            {
                // A throwing provider only loses its own badge, so the rest of the repaint still
                // completes. A null return means no badge.
                try { badge = BadgeProvider(title) ?? string.Empty; }
                catch (System.Exception) { badge = string.Empty; }
            }

            var caption = title.Name;
            if (badge.Length > 0)
            {
                // A provider badge replaces the status badge; never both. This gives "Name  ·
                // badge" versus "Name (status)".
                caption = caption + "  ·  " + badge;
            }
            else if (!string.IsNullOrEmpty(titleScreen.StatusBadge))
            {
                caption = caption + " (" + titleScreen.StatusBadge + ")";
            }
            button.Text = caption;
            button.TooltipText = titleScreen.StatusTooltip.Length > 0
                ? title.RemakeName + " — " + titleScreen.StatusTooltip
                : "Manage " + title.Name;

            // When not interactive, only the selected segment stays enabled.
            button.Disabled = !_interactive && !selected;

            if (_font != null)
            {
                button.AddThemeFontOverride("font", _font);
            }
            else
            {
                // Removing the override lets Configure(null, …) drop a font set by an earlier
                // call.
                button.RemoveThemeFontOverride("font");
            }

            button.AddThemeFontSizeOverride("font_size", _fontSize);
            ApplySegmentStyle(button, selected);
        }
    }

    private void OnSegmentPressed(Engine_Title title)
    {
        // Re-pressing the selected segment raises no event, and presses while not interactive are
        // ignored.
        if (!_interactive || ReferenceEquals(title, _selectedTitle))
        {
            return;
        }

        // State first, then repaint, then the event. Handlers reading SelectedTitle see the new
        // value on already-repainted segments.
        _selectedTitle = title;
        Refresh();
        TitleSelected?.Invoke(title);
    }

    // Palette only: unselected segment -> parchment fill, gold frame, walnut
    // type; selected segment -> emerald fill + cream type + gold-bright border;
    // gold-bright keyboard focus ring. Pressed/hover drift one step without
    // inventing a hue.
    private static void ApplySegmentStyle(Button button, bool selected)
    {
        if (selected)
        {
            var fill = SegmentBox(LauncherTokens.Emerald, new Color(LauncherTokens.GoldBright, 0.85f));
            var hover = SegmentBox(LauncherTokens.EmeraldLit, LauncherTokens.GoldBright);
            button.AddThemeStyleboxOverride("normal", fill);
            button.AddThemeStyleboxOverride("hover", hover);
            // Pressed and disabled reuse the fill, so the selected segment never flashes or looks
            // muted.
            button.AddThemeStyleboxOverride("pressed", fill);
            button.AddThemeStyleboxOverride("disabled", fill);
            button.AddThemeColorOverride("font_color", LauncherTokens.Cream);
            button.AddThemeColorOverride("font_hover_color", LauncherTokens.Cream);
            button.AddThemeColorOverride("font_pressed_color", LauncherTokens.Cream);
            button.AddThemeColorOverride("font_disabled_color", LauncherTokens.Cream);
        }
        else
        {
            var rest = SegmentBox(new Color(LauncherTokens.ParchmentLit, 0.55f), new Color(LauncherTokens.Gold, 0.25f));
            var hover = SegmentBox(new Color(LauncherTokens.ParchmentLit, 0.92f), new Color(LauncherTokens.Gold, 0.65f));
            var muted = SegmentBox(new Color(LauncherTokens.Parchment, 0.35f), new Color(LauncherTokens.Gold, 0.15f));
            button.AddThemeStyleboxOverride("normal", rest);
            button.AddThemeStyleboxOverride("hover", hover);
            // Pressed reuses hover; unselected segments have no separate pressed look.
            button.AddThemeStyleboxOverride("pressed", hover);
            button.AddThemeStyleboxOverride("disabled", muted);
            button.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
            button.AddThemeColorOverride("font_hover_color", LauncherTokens.GoldInk);
            button.AddThemeColorOverride("font_pressed_color", LauncherTokens.GoldInk);
            button.AddThemeColorOverride("font_disabled_color", LauncherTokens.SepiaInk);
        }

        // A transparent background lets the focus ring draw over the state box without hiding it.
        var focus = new StyleBoxFlat { BgColor = new Color(0f, 0f, 0f, 0f), BorderColor = LauncherTokens.GoldBright };
        focus.SetCornerRadiusAll(6);
        focus.SetBorderWidthAll(2);
        button.AddThemeStyleboxOverride("focus", focus);
    }

    /// <summary>
    /// This returns a new box on every call, so each Refresh replaces each segment's style boxes.
    /// </summary>
    private static StyleBoxFlat SegmentBox(Color bg, Color border)
    {
        var box = new StyleBoxFlat { BgColor = bg, BorderColor = border };
        box.ContentMarginLeft = 12f;
        box.ContentMarginRight = 12f;
        box.ContentMarginTop = 5f;
        box.ContentMarginBottom = 5f;
        box.SetCornerRadiusAll(6);
        box.SetBorderWidthAll(1);
        return box;
    }
}
