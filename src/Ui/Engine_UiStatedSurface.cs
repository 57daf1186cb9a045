using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The dialogue's companions as the GUI: the intermission strip and the display box.
/// </summary>
/// <remarks>
/// Each is built from its shipped presentation and shown at a panel depth while the
/// game has stated text for it.
/// </remarks>
public sealed class Engine_UiStatedSurface : Engine_UiSurface<Engine_UiStatedPanel>
{
    private readonly string _nodeName;
    private readonly Engine_UiStatedPanel.Config _config;
    private readonly bool _acceptanceText;

    /// <summary>
    /// Whether the last Stand showed the panel. Texts are painted when this goes from false to
    /// true, or when the held texts or the view change while up.
    /// </summary>
    private bool _wasUp;

    // The texts and view last painted, so a new write or a rebuilt view is painted while up.
    private string[]? _paintedTexts;
    private object? _paintedView;

    /// <summary>
    /// The game's last words for the display box, used when a write carries no body.
    /// </summary>
    public static string? StatedDisplayText { get; set; }

    /// <summary>The intermission strip.</summary>
    public static Engine_UiStatedSurface Intermission() => new Engine_UiStatedSurface(
        "intermission strip", "Intermission",
        new Engine_UiStatedPanel.Config
        {
            Presentation = "intermissionbox",
            Groups = ["Group"],
            HudStyle = true,
            Texts = [new Engine_UiStatedPanel.TextBinding("Group", "Text")],
        },
        acceptanceText: false);

    /// <summary>The display box, with a text and a title line.</summary>
    public static Engine_UiStatedSurface DisplayBox() => new Engine_UiStatedSurface(
        "display box", "DisplayBox",
        new Engine_UiStatedPanel.Config
        {
            Presentation = "displaybox",
            Groups = ["DefaultGroup"],
            HudStyle = true,
            Texts =
            [
                new Engine_UiStatedPanel.TextBinding("DefaultGroup", "FramePositioningGroup/Text", Engine_UiBoxConstants.NormalText, null),
                new Engine_UiStatedPanel.TextBinding("DefaultGroup", "FramePositioningGroup/Title", Engine_UiBoxConstants.SubheadingText, null),
            ],
        },
        acceptanceText: true);

    private Engine_UiStatedSurface(string label, string nodeName, Engine_UiStatedPanel.Config config, bool acceptanceText)
    {
        Label = label;
        _nodeName = nodeName;
        _config = config;
        _acceptanceText = acceptanceText;
    }

    private Engine_UiStatedPanel.Joins? _joins;

    // The latest *_stated write for this surface, kept so it can be applied once the
    // view exists.
    private uint _statedBox;
    private string[]? _statedTexts;
    private int _statedKind;

    public override string Presentation => _config.Presentation;

    public override string Label { get; }

    protected override float Depth => PanelDepth;

    protected override bool Joined => _joins is not null;

    protected override Engine_UiStatedPanel Build(Engine_UiTheme art) =>
        Engine_UiStatedPanel.FromPatternBook(art, _config, _nodeName);

    protected override void Join(Engine_UiScreen document) => _joins = Engine_UiStatedPanel.Resolve(document, _config);

    /// <summary>
    /// Holds a text frame's text from a <c>*_stated</c> write.
    /// </summary>
    public void Opened(uint box, int kind, string body, string? title = null)
    {
        _statedBox = box;
        _statedKind = kind;
        // Each write gets a fresh array sized to the bindings. Slot 0 is the body and slot 1 the
        // title, and any later slots stay null.
        _statedTexts = new string[_config.Texts.Length];

        // Only the display box falls back to StatedDisplayText for an empty body. If that is null
        // too, Stand shows nothing.
        if (_statedTexts.Length > 0) _statedTexts[0] = body.Length > 0 ? body : _acceptanceText ? StatedDisplayText : body;
        if (_statedTexts.Length > 1) _statedTexts[1] = title;
    }

    /// <summary>Forgets a write this surface applied.</summary>
    public void Closed(uint box)
    {
        // A close for any box other than the one held is ignored, so it cannot clear a newer
        // write.
        if (box != _statedBox) return;

        _statedBox = 0;
        _statedTexts = null;
        // This is static, so it is cleared for every surface, not just this one.
        StatedDisplayText = null;
    }

    /// <summary>Stands the panel up in its screen's space when a given write stands.</summary>
    public bool Stand(Engine_UiPresentationHost host, bool hiddenByGuest = false)
    {
        // Showing needs a held box, a nonzero box id and a non-empty first text.
        var showing = !hiddenByGuest &&
            _statedBox != 0 &&
            _statedTexts is { Length: > 0 } text &&
            !string.IsNullOrEmpty(text[0]);

        // With nothing to show and no view yet, no view is built.
        if (host is null || (!showing && View is null))
        {
            _wasUp = false;
            return false;
        }

        Ensure(host);

        // This returns without touching _wasUp, so the texts are painted on the first Stand after
        // the art and joins exist.
        if (!View.HasShippedArt || _joins is null) return false;

        // A new write or a rebuilt view that arrives while the panel is up is painted at once.
        if (showing && (!_wasUp || !ReferenceEquals(_paintedTexts, _statedTexts) || !ReferenceEquals(_paintedView, View)))
        {
            View.ShowStated(_statedTexts);
            _paintedTexts = _statedTexts;
            _paintedView = View;
            GD.Print($"[ui-surface] the {Label} is up (kind {_statedKind}, box 0x{_statedBox:X8})");
        }

        _wasUp = showing;
        View.Visible = showing;
        return showing;
    }

    /// <summary>
    /// Closes the panel and forgets that it was up.
    /// </summary>
    public void Withdraw()
    {
        Close();
        // Reset so the next Stand that shows the panel paints the texts again.
        _wasUp = false;
    }
}
