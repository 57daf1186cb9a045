/*
 * Builds the update settings page: a short note, a channel picker, two status labels and one
 * action button, all created in _Ready and styled through Styled. The page holds no update logic;
 * it raises ChannelChanged, CheckRequested or InstallRequested, and its owner answers through
 * SetState, which sets the texts, whether the button installs or checks, and whether the controls
 * are enabled. Configure may arrive before or after _Ready: values given earlier are stored and
 * applied as the widgets are built, and values given later restyle the labels and buttons already
 * present.
 */
using System;
using System.Linq;
using Godot;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher;

/// <summary>
/// Application updates: which build stream to follow and how to apply the newest build.
/// Owns its widgets like every other page, and emits upward.
/// </summary>
public partial class UpdatePanel : VBoxContainer
{
    /// <summary>
    /// Raised with Release for item 0 and Nightly for item 1 when the user picks a channel; the
    /// page itself only reads ReleaseUpdates.Channel and never sets it.
    /// </summary>
    public event Action<UpdateChannel>? ChannelChanged;
    public event Action? CheckRequested;
    public event Action? InstallRequested;

    private Font? _font;
    private SmartStyle? _style;
    private OptionButton _channel = null!;
    private Label _installed = null!;
    private Label _status = null!;
    private Button _action = null!;
    /// <summary>
    /// Used by Styled whenever Configure has not run before _Ready.
    /// </summary>
    private int _fontSize = 18;
    /// <summary>
    /// Set by the last SetState call; decides which of the two request events the action button
    /// raises.
    /// </summary>
    private bool _installs;
    /// <summary>
    /// Becomes true at the end of _Ready. Configure and SetState check it because the widget fields
    /// are still null before then.
    /// </summary>
    private bool _built;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 10);

        var intro = Styled(new Label
        {
            Text = "The app updates itself from the project's published builds. Updating replaces the app's own "
                 + "files; your game data, saves, mods and settings are kept.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        });
        AddChild(intro);

        AddChild(Styled(new Label { Text = "Channel" }));
        _channel = Styled(new OptionButton
        {
            CustomMinimumSize = new Vector2(260, 36),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            TooltipText = "Release follows the numbered betas. Nightly follows the newest dev build, which is untested.",
        });
        _channel.AddItem(ReleaseUpdates.ChannelName(UpdateChannel.Release));
        _channel.AddItem(ReleaseUpdates.ChannelName(UpdateChannel.Nightly));
        // The order of the two AddItem calls fixes the mapping used here, in the ItemSelected
        // handler and in SetState: index 0 is Release, index 1 is Nightly.
        _channel.Select(ReleaseUpdates.Channel == UpdateChannel.Nightly ? 1 : 0);
        _channel.ItemSelected += index => ChannelChanged?.Invoke(index == 1 ? UpdateChannel.Nightly : UpdateChannel.Release);
        AddChild(_channel);

        AddChild(new HSeparator());
        _status = Styled(new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart });
        AddChild(_status);
        _installed = Styled(new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart });
        AddChild(_installed);

        _action = Styled(new Button { Text = "Check for updates", CustomMinimumSize = new Vector2(220, 40), SizeFlagsHorizontal = SizeFlags.ShrinkBegin });
        _action.Pressed += () =>
        {
            if (_installs) InstallRequested?.Invoke();
            else CheckRequested?.Invoke();
        };
        AddChild(_action);
        _built = true;
    }

    // Mirrors the other pages: the shell hands over the theme's fonts and palette, and every label
    // and button already present is restyled, so nothing renders in the engine default.
    public void Configure(Font? font, int fontSize, SmartStyle style)
    {
        _font = font;
        _fontSize = fontSize;
        _style = style;
        if (!_built) return;
        // Recursive search that also takes children without an owner, so it reaches every control
        // added in _Ready. OptionButton is a BaseButton, so the channel picker is restyled too.
        foreach (var label in FindChildren("*", "Control", true, false).OfType<Control>())
            if (label is Label or BaseButton)
                Styled(label);
    }

    /// <summary>Refreshes the status lines and the action button.</summary>
    public void SetState(string status, string installed, bool installs, bool enabled)
    {
        if (!_built) return;
        _status.Text = status;
        _installed.Text = installed;
        // An empty installed text hides that label, so no blank row takes up space.
        _installed.Visible = installed.Length > 0;
        _installs = installs;
        _action.Text = installs ? "Update now" : "Check for updates";
        _action.Disabled = !enabled;
        _channel.Disabled = !enabled;
        // Re-selects from ReleaseUpdates.Channel, so the picker follows the stored channel
        // whatever the user last clicked.
        var selected = ReleaseUpdates.Channel == UpdateChannel.Nightly ? 1 : 0;
        if (_channel.Selected != selected)
            _channel.Select(selected);
    }

    private T Styled<T>(T control) where T : Control
    {
        // The font is overridden only when one was supplied, but the size always is, so an
        // unconfigured page still renders at size 18.
        if (_font is not null) control.AddThemeFontOverride("font", _font);
        control.AddThemeFontSizeOverride("font_size", _fontSize);
        if (control is Label && _style is not null) control.AddThemeColorOverride("font_color", _style.Text);
        if (control is BaseButton) control.MouseDefaultCursorShape = CursorShape.PointingHand;
        return control;
    }
}
