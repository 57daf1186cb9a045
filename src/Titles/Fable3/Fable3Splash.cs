using System;
using Godot;
using Peldelix.Mods;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Draws the game's own splash screen over the launcher while the game
/// reports it open: the background, the logo with its shadow, the start
/// prompt with its icon, and the legal line, scaled from a 1280x720 back
/// buffer to fit the window with its aspect held.
/// </summary>
public partial class Fable3Splash : Control
{
    public const int StateKind = 1007;

    /// <summary>The GUI's back buffer.</summary>
    private const float Width = 1280f, Height = 720f;

    /// <summary>The folder of the screen's textures in the game's banks.</summary>
    private const string Frontend = "art/gui/hudassests/version4/middleelements/frontend/";

    private const string StartIcon = "art/gui/hudassests/version4/buttons/start/24x24/start_complete.tex";

    /// <summary>
    /// Whether the splash is showing: open, and at state 1 or past it.
    /// </summary>
    public static bool Showing { get; private set; }

    private int _state = -1;
    private bool _closed = true, _wideScreen = true;
    private float _backBufferWidth = 1280f;
    private double _stateAt;

    /// <summary>
    /// The icon's alpha as it stood when state 3 came, held from then on.
    /// </summary>
    private float _heldIconAlpha = 1f;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Clicks pass through to the launcher below.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public void Stated(string fields)
    {
        // The copies let the new state be compared with the old one. Closed is applied only after
        // that.
        var state = _state;
        var closed = _closed;
        foreach (var (key, value) in PeldelixHost.ParseFieldsPlain(fields))
        {
            // A value that is not a number counts as 0, so it reads as state 0, as false, or as a
            // width that falls back to 1280.
            var number = value is long n ? n : 0L;

            switch (key)
            {
                case "state":
                    state = (int)number;
                    break;
                case "closed":
                    closed = number != 0;
                    break;
                case "widescreen":
                    _wideScreen = number != 0;
                    break;
                case "width":
                    _backBufferWidth = number > 0 ? number : Width;
                    break;
            }
        }

        // The clock restarts only on a real change, so repeated reports of the same state do not
        // restart the fade or the pulse.
        if (state != _state)
        {
            // This runs before _state and _stateAt change, so the held alpha is taken from the
            // state being left. For example, 0.25 s into state 2 the pulse gives 0.6 +
            // 0.4·cos(π/2) = 0.6.
            if (state == 3) _heldIconAlpha = IconAlpha(Now());
            _state = state;
            _stateAt = Now();
        }

        _closed = closed;
        var shown = !_closed && _state >= 1;

        Showing = shown;
        if (shown && !_loaded) Load();

        Visible = shown;
        QueueRedraw();

        GD.Print($"[fable3-splash] state {_state} closed {_closed} shown {shown}: "
            + $"size {Size}, in tree {IsInsideTree()}, background {_background != null}, "
            + $"fonts {_normal != null}/{_small != null}, start '{_start}'");
    }

    public override void _Process(double delta)
    {
        // The alphas depend on time, so the control is redrawn every frame while shown.
        if (Visible) QueueRedraw();
    }

    private static double Now() => Time.GetTicksMsec() / 1000.0;

    private void Load()
    {
        // This is set first so that banks or strings that fail are not tried again on every
        // report.
        _loaded = true;
        _background = Texture(Frontend + "splash_screen.tex");
        _logo = Texture(Frontend + "fable_iii_logo.tex");
        _logoShadow = Texture(Frontend + "fable_iii_logoshadow.tex");
        _icon = Texture(StartIcon);

        var fonts = Fable3Fonts.For(Engine_GameCulture.Current);
        _normal = fonts.Get(UiFontBucket.Normal);
        _small = fonts.Get(UiFontBucket.Small);

        var strings = Fable3Strings.Current;

        _start = Text(strings, "TEXT_GUI_SPLASH_SCREEN_START");
        _legal = Text(strings, "TEXT_GUI_SPLASH_SCREEN_LEGAL");
    }

    private static Texture2D? Texture(string path)
    {
        var texture = Fable3Art.Load(path);
        if (texture == null) GD.PushWarning("[fable3-splash] not in the game's banks or did not decode: " + path);
        return texture;
    }

    private static string Text(Engine_BabelDatabase? strings, string tag)
    {
        if (strings != null && strings.TryGetString(tag, out var text)) return text;

        GD.PushWarning("[fable3-splash] no string " + tag);
        // An empty text skips its line in _Draw.
        return string.Empty;
    }

    private bool _loaded;
    private Texture2D? _background, _logo, _logoShadow, _icon;
    private UiFont? _normal, _small;
    private string _start = string.Empty, _legal = string.Empty;

    /// <summary>
    /// The icon's alpha: fading in at state 1, pulsing once a second at
    /// state 2, and from state 3 on held, see <see cref="_heldIconAlpha"/>.
    /// </summary>
    private float IconAlpha(double now) =>
        _state switch
        {
            1 => (float)Math.Min(1.0, (now - _stateAt) * 2.0),
            2 => 0.6f + 0.4f * (float)Math.Cos(2.0 * Math.PI * ((now - _stateAt) % 1.0)),
            >= 3 => _heldIconAlpha,
            _ => 0f,
        };

    /// <summary>
    /// And the text's: fading in over half a second at state 1, and whole
    /// at every other state.
    /// </summary>
    private float TextAlpha(double now) => _state == 1 ? (float)Math.Min(1.0, (now - _stateAt) * 2.0) : 1f;

    /// <summary>
    /// Whether the first draw has been traced - a control with no rect to
    /// draw into is invisible without a clue why.
    /// </summary>
    private bool _drawnOnce;

    public override void _Draw()
    {
        if (!_drawnOnce)
        {
            _drawnOnce = true;

            GD.Print($"[fable3-splash] first draw at {Size}, global {GetGlobalRect()}, "
                + $"layer visible {(GetParent() as CanvasLayer)?.Visible}");
        }

        var screen = GetViewportRect().Size;
        // The back buffer, scaled to fit the window with its aspect held.
        var scale = Math.Min(screen.X / Width, screen.Y / Height);
        // The slack is split evenly between the two sides. A 1920x1200 window gives scale min(1.5,
        // 1.667) = 1.5, a 1920x1080 picture, and an offset of (0, 60).
        var offset = (screen - new Vector2(Width, Height) * scale) * 0.5f;

        Vector2 At(float x, float y) => offset + new Vector2(x, y) * scale;

        // Black behind it all.
        DrawRect(new Rect2(Vector2.Zero, screen), Colors.Black);

        if (_background != null)
        {
            // The background in two parts: the left 1024 columns from the
            // texture's top, the rest from a strip of its bottom.
            Quad(_background, At(0, 0), At(1024, 0), At(1024, Height), At(0, Height),
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 0.703125f), new Vector2(0, 0.703125f), Colors.White);
            // This strip is stored sideways. Screen x runs down the texture from 0.75 to 1, and
            // screen y runs across it from 0.703125 to 0. 0.703125 is 720/1024.
            Quad(_background, At(1024, 0), At(Width, 0), At(Width, Height), At(1024, Height),
                new Vector2(0.703125f, 0.75f), new Vector2(0.703125f, 1), new Vector2(0, 1), new Vector2(0, 0.75f),
                Colors.White);
        }

        var logoTop = _wideScreen ? 160f : 192f;
        var logoBottom = _wideScreen ? 416f : 384f;

        // The shadow first, then the logo over it, both 1024 wide.
        foreach (var logo in new[] { _logoShadow, _logo })
        {
            // A texture that failed to load is skipped. Its warning was given at load.
            if (logo != null)
            {
                DrawTextureRect(logo, new Rect2(At(128, logoTop), new Vector2(1024, logoBottom - logoTop) * scale), false);
            }
        }

        var now = Now();
        // The height stays 32 either way. Without widescreen the icon is drawn 42.67 wide.
        var iconSize = _wideScreen ? 32f : 32f * 4f / 3f;

        if (_normal != null && _start.Length > 0)
        {
            // The icon and the prompt centred as one row, the text on the
            // middle line of the row's 32 pixels.
            var width = Engine_UiCanvasText.Measure(_normal, _start);
            // The text starts at left and the icon ends there. left uses the reported width while
            // At scales from 1280. A 1280 width, 300-pixel text and 32-pixel icon give left = 474.
            var left = (_backBufferWidth - width - iconSize) * 0.5f;

            if (_icon != null)
            {
                DrawTextureRect(_icon, new Rect2(At(left - iconSize, 512), new Vector2(iconSize, 32) * scale), false,
                    new Color(1, 1, 1, IconAlpha(now)));
            }

            // A line height of 20 puts the glyphs at 518, in the middle of the 512-544 row.
            var glyphs = (32f - _normal.Font.LineHeight) * 0.5f + 512f;

            Engine_UiCanvasText.DrawLine(this, _normal, _start, At(left, glyphs), scale, new Color(1, 1, 1, TextAlpha(now)));
        }

        if (_small != null && _legal.Length > 0)
        {
            // The legal line at 592, centred, or wrapped to 1024 where it
            // is wider than that.
            var width = Engine_UiCanvasText.Measure(_small, _legal);

            // 1024 is the span from 128 to 1152 that the wrapped text uses.
            if (width <= 1024)
            {
                Engine_UiCanvasText.DrawLine(this, _small, _legal, At(Width * 0.5f - width * 0.5f, 592), scale, Colors.White);
            }
            else
            {
                Engine_UiCanvasText.DrawWrapped(this, _small, _legal, At(128, 592), 1024, scale, Colors.White);
            }
        }
    }

    private void Quad(Texture2D texture, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Color colour)
    {
        DrawPolygon(new[] { a, b, c, d }, new[] { colour, colour, colour, colour }, new[] { ua, ub, uc, ud }, texture);
    }
}
