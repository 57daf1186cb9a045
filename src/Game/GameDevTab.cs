using Godot;

namespace Peldelix.Game;

/// <summary>One tab of the dev menu: a set of labelled readouts that
/// refresh on an interval, plus an optional per-frame tick for tools
/// that want to watch every frame rather than poll.</summary>
public abstract partial class GameDevTab : VBoxContainer
{
    public abstract string Title { get; }
    public abstract void Refresh();
    public virtual double RefreshSeconds => 0.5;

    // Root of a tab is the game's window (the dev menu is not a child of
    // it).
    protected Viewport GameViewportNode => GetTree().Root;

    /// <summary>
    /// This is called every frame while the menu is open, for every tab, shown or not.
    /// </summary>
    public virtual void Tick(double delta) { }

    protected Label Section(string text)
    {
        var l = new Label
        {
            Text = text,
            Modulate = new Color(0.7f, 0.85f, 1f),
        };
        l.AddThemeFontSizeOverride("font_size", 15);
        AddChild(l);
        return l;
    }

    /// <summary>
    /// Unlike Section, this does not add the label, so the caller has to place it.
    /// </summary>
    protected static Label Readout()
    {
        var l = new Label();
        // A monospace font keeps readouts from shifting as their digits change.
        l.AddThemeFontOverride("font", new SystemFont { FontNames = new[] { "monospace" } });
        l.AddThemeFontSizeOverride("font_size", 14);
        return l;
    }
}
