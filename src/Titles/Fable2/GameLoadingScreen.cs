/*
 * Mirrors the guest's own loading screen on a dedicated canvas layer, drawn over the world. Each
 * Poll reads the host bridge: with no screen or no readable art, it either hides or holds a black
 * cover while GameWorld.CoverHeld is set. Otherwise, when the art name changes, it re-reads the
 * layout, may snapshot the current frame, picks a source texture and logs the choice. It then
 * applies the guest's fade to the backdrop and furniture and queues a redraw. The nested
 * LoadingFurniture control does all the drawing and reads the owner's _source, _layout and _text,
 * so those reflect the most recent Poll. Textures come through the Resolver delegate and are
 * cached until Hide, and log lines print only when they change.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class GameLoadingScreen : Node
{
    /// <summary>
    /// Parent of the backdrop and the furniture, created in _Ready; LayerIndex sets where it sorts
    /// among the other canvas layers.
    /// </summary>
    private Godot.CanvasLayer _layer;
    public const int LayerIndex = 8;
    /// <summary>
    /// Art name of the screen now shown, compared case-insensitively in Poll. Empty means nothing
    /// is open, so the next non-empty name always counts as new.
    /// </summary>
    private string _loaded = string.Empty;
    /// <summary>
    /// Last line printed by Report, so a message repeated every frame prints once.
    /// </summary>
    private string _reported = string.Empty;
    /// <summary>
    /// Last line printed by ReportTipState; Hide clears it so the tip state prints again on the
    /// next screen.
    /// </summary>
    private string _reportedText = string.Empty;
    /// <summary>
    /// Textures by guest path, ignoring case. An entry is reused only while its instance is still
    /// valid, and Hide empties the cache.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Optional; when it is null or has no font at TextPointSize, _Draw skips the tip and banner
    /// text but still draws panels and spinner.
    /// </summary>
    public Engine_UiFontLibrary Fonts { get; set; }

    /// <summary>
    /// Used for tip strings and the banner; when it is null, tips are empty and the banner shows
    /// only the level name.
    /// </summary>
    public Engine_BabelDatabase Strings { get; set; }

    /// <summary>
    /// Called with a lower-case, forward-slash path and may return null; Resolve tries it bare
    /// first, then prefixed.
    /// </summary>
    public Func<string, Texture2D> Resolver { get; set; }

    private const string TexturePrefix = "game://";

    /// <summary>
    /// The setter also writes the static Showing, so other code can ask without holding this node.
    /// </summary>
    public bool IsShowing
    {
        get
        {
            return _isShowing;
        }

        private set
        {
            Showing = (_isShowing = value);
        }
    }

    /// <summary>
    /// Static, so it reflects whichever instance last set it; _ExitTree resets it so it does not
    /// stay true after the node is gone.
    /// </summary>
    public static bool Showing { get; private set; }

    // ── The loading screen's canvas ──────────────────────────────────────────
    private const float CanvasWidth = 1280f;
    private const float CanvasHeight = 720f;

    // A square source is drawn as two pieces: the main image up to SplitX,
    // and the strip turned on its side to the right of it.
    private const float SplitX = 1000f;

    /// <summary>
    /// Fractions of the source size cut for each piece. For a 1024x1024 source the main crop is
    /// about 1000x720 px, matching the 1000x720 design area it fills.
    /// </summary>
    private const float MainU = 0.9766f;
    private const float MainV = 0.7031f;
    private const float StripU = 0.7031f;
    private const float StripVMin = 0.7266f;
    private const float StripVMax = 1f;

    // The art is drawn narrower for a 4:3 layout, with black behind it.
    private const float NarrowInset = 160f;

    // How far from 1 a source's aspect may be and still count as square.
    private const float SquareTolerance = 0.2f;

    // ── The game's own furniture ─────────────────────────────────────────────
    private const int TextPointSize = 18;
    /// <summary>
    /// Guest layout, read when the art changes. Null means not yet known, and Poll asks again every
    /// frame until it settles; Hide resets it.
    /// </summary>
    private Fable2Bridge.LoadingLayout? _layout;
    private LoadingFurniture _furniture;
    /// <summary>
    /// Refreshed on every Poll; while it is null, _Draw draws nothing at all, art included.
    /// </summary>
    private Fable2Bridge.LoadingText? _text;

    /// <summary>
    /// Design units in the 1280x720 space, scaled by FurnitureToWindow when drawn.
    /// </summary>
    private const float TipX = 358f;
    private const float TipY = 582f;
    private const float TipBoxWidth = 690f;
    private const float BannerCentreX = 640f;
    private const float BannerY = 72f;

    /// <summary>
    /// Guest-style paths with backslashes and mixed case; Resolve normalises them before asking the
    /// host.
    /// </summary>
    private const string SpinnerTexture = @"art\gui\loadingscreens\Loading_Animation.tex";

    private const string QuitFadeTexture = @"Art\GUI\HUD\BackgroundFade.tex";

    /// <summary>
    /// The texture DrawArt draws. When it is null only the black backdrop shows, and HoldCover
    /// hides the furniture.
    /// </summary>
    private Texture2D _source;

    /// <summary>
    /// Snapshot of the viewport taken when a new screen opens, used as the art for fixed-art
    /// layouts. It is disposed when replaced or on Hide.
    /// </summary>
    private Texture2D _frameAtOpen;

    /// <summary>
    /// Full-window black rectangle beneath the furniture; its alpha follows the guest's fade.
    /// </summary>
    private ColorRect _backdrop;
    private bool _isShowing;

    public override void _ExitTree()
    {
        Showing = false;
    }

    /// <summary>
    /// True while showing with a known split layout. With no layout or a whole-image layout it is
    /// true only while the world build holds the cover. Example: showing, layout null, CoverHeld
    /// false gives false.
    /// </summary>
    public bool IsLevelLoad
    {
        get
        {
            if (IsShowing)
            {
                Fable2Bridge.LoadingLayout? layout = _layout;
                if (!layout.HasValue || !layout.GetValueOrDefault().IsSplit)
                {
                    return GameWorld.CoverHeld;
                }
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The backdrop is added before the furniture so the furniture draws on top. Both start hidden
    /// and ignore the mouse so input passes through to nodes beneath.
    /// </summary>
    public override void _Ready()
    {
        _layer = new Godot.CanvasLayer
        {
            Name = "LoadingLayer",
            Layer = LayerIndex
        };
        AddChild(_layer);
        _backdrop = new Godot.ColorRect
        {
            Name = "LoadingBackdrop",
            Color = Godot.Colors.Black,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        _backdrop.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        _layer.AddChild(_backdrop);
        _furniture = new LoadingFurniture
        {
            Name = "LoadingFurniture",
            Screen = this,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        _furniture.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        _layer.AddChild(_furniture);
    }

    public void Poll()
    {
        // Poll can run before _Ready has built the nodes; until then it does nothing.
        if ((object)_furniture == null)
        {
            return;
        }

        // No ABI version means the bridge cannot be called, so everything is torn down rather than
        // left showing stale art.
        int? bridgeVersion = HostBridge.TryGetAbiVersion();
        if (!bridgeVersion.HasValue)
        {
            Hide("[game-loading] the bridge is not usable");
            return;
        }

        HostBridge.LoadingScreen? screen = HostBridge.GetLoadingScreen();
        // A screen value of 0 is treated the same as no screen.
        if (!screen.HasValue || screen.GetValueOrDefault().Screen == 0)
        {
            if (GameWorld.CoverHeld)
            {
                // Keeps _loaded and _layout, so if the guest reopens the same art no new snapshot
                // or source pick happens.
                HoldCover("[game-loading] the guest dropped its loading screen while the world build holds its level change or classic settles its shaders — covering until both release it");
            }
            else
            {
                Hide("[game-loading] the guest has no loading screen up");
            }
            return;
        }
        HostBridge.LoadingScreen loading = screen.GetValueOrDefault();

        HostBridge.LoadingArt? loadingArt = HostBridge.GetLoadingScreenArt();
        if (!loadingArt.HasValue || loadingArt.GetValueOrDefault().Name.Length == 0)
        {
            if (GameWorld.CoverHeld)
            {
                HoldCover("[game-loading] the guest wants a loading screen but its art is unreadable — covering while the world build holds");
            }
            else
            {
                Hide("[game-loading] the guest wants a loading screen but its art is unreadable");
            }
            return;
        }
        HostBridge.LoadingArt art = loadingArt.GetValueOrDefault();

        // Runs once per distinct art name. The snapshot must be taken before PickSource, because
        // fixed-art layouts use it as their source, and the old snapshot is disposed first.
        if (!string.Equals(art.Name, _loaded, StringComparison.OrdinalIgnoreCase))
        {
            _loaded = art.Name;
            _layout = Fable2Bridge.GetLoadingScreenLayout();
            _frameAtOpen?.Dispose();
            _frameAtOpen = (ShouldCaptureFrameAtOpen(_layout) ? CaptureFrame() : null);
            _source = PickSource(art.Name, _layout);
            string msg;
            if (_source != null)
            {
                Fable2Bridge.LoadingLayout? layout = _layout;
                string shape = !layout.HasValue ? "unknown" : (layout.GetValueOrDefault().IsSplit ? "two-piece" : (layout.GetValueOrDefault().FixedArt ? "fixed-art" : "quit-fade"));
                msg = $"[game-loading] showing '{art.Name}' (type {art.Type}), source {_source.GetWidth()}x{_source.GetHeight()}, guest layout {shape}";
            }
            else
            {
                msg = "[game-loading] the guest picked '" + art.Name + "' and it did not resolve — holding a black screen rather than showing the world through";
            }
            Report(msg);
        }

        // The layout may not be readable when the art first appears. Once it settles, a non-split
        // layout re-picks the source, because quit-fade and fixed-art layouts use a different
        // texture than the guest art. A split layout keeps the one already picked.
        if (!_layout.HasValue)
        {
            Fable2Bridge.LoadingLayout? settled = Fable2Bridge.GetLoadingScreenLayout();
            if (settled.HasValue)
            {
                Fable2Bridge.LoadingLayout late = settled.GetValueOrDefault();
                _layout = late;
                if (!late.IsSplit)
                {
                    _source = PickSource(_loaded, late);
                }
                Report("[game-loading] guest layout for '" + _loaded + "' settled late: " + (late.IsSplit ? "two-piece" : (late.FixedArt ? "fixed-art" : "quit-fade")) + ((!late.Narrow) ? string.Empty : ", 4:3 inset"));
            }
        }
        // While the cover is held and the guest is frozen for the load, the fade is forced fully
        // opaque. Otherwise the guest's value is clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0.
        float fade = ((!GameWorld.CoverHeld || !GameWorld.FreezeGuestForLoad) ? Mathf.Clamp(loading.Fade, 0f, 1f) : 1f);
        if ((object)_backdrop != null)
        {
            _backdrop.Color = new Godot.Color(0f, 0f, 0f, fade);
            _backdrop.Visible = true;
        }
        // Re-read every frame so the spinner frame and tip advance; _Draw only runs because of the
        // QueueRedraw below.
        _text = Fable2Bridge.GetLoadingScreenText();
        ReportTipState();
        _furniture.Modulate = new Godot.Color(1f, 1f, 1f, fade);
        _furniture.Visible = true;
        _furniture.QueueRedraw();
        IsShowing = true;
    }

    /// <summary>
    /// The fit a canvas-space layer uses: the whole 1280x720 design
    /// scaled until it covers the window, and centred.
    /// </summary>
    internal static (float Scale, Vector2 Offset) CanvasToWindow(Vector2 viewport)
    {
        // Cover fit. For 1920x1080 the scale is 1.5 with offset (0,0). For 1600x1200 the scale is
        // max(1.25, 1.667) = 1.667, the design is 2133 wide, and the offset x is -267, so the
        // sides are cropped.
        float scale = Mathf.Max(viewport.X / CanvasWidth, viewport.Y / CanvasHeight);
        return (Scale: scale, Offset: new Vector2((viewport.X - CanvasWidth * scale) * 0.5f, (viewport.Y - CanvasHeight * scale) * 0.5f));
    }

    /// <summary>
    /// The fit the furniture uses: the design scaled to fill the window's
    /// height and centred horizontally.
    /// </summary>
    internal static (float Scale, Vector2 Offset) FurnitureToWindow(Vector2 viewport)
    {
        // Height fit. For 2560x1080 the scale is 1.5 and the design is 1920 wide, offset 320 from
        // the left. The cover fit for the same window uses scale 2 and overflows vertically, so
        // the furniture stays whole while the art is cropped.
        float scale = viewport.Y / CanvasHeight;
        return (Scale: scale, Offset: new Vector2((viewport.X - CanvasWidth * scale) * 0.5f, 0f));
    }

    /// <summary>
    /// Builds one diagnostic line describing the tip, banner, level, overlay and font, and prints
    /// it only when it differs from the last one.
    /// </summary>
    private void ReportTipState()
    {
        string line;
        Fable2Bridge.LoadingText? loadingText = _text;
        if (!loadingText.HasValue)
        {
            line = "[game-loading-text] the bridge returned nothing — no screen object, or the loaded host bridge predates PeldelixHostGetLoadingScreenText";
        }
        else
        {
            Fable2Bridge.LoadingText current = loadingText.GetValueOrDefault();
            // The tip is looked up by its numeric key; tag 0, a missing string database and a
            // missing tag each get their own label. Found text longer than 60 characters is cut to
            // 60 plus an ellipsis.
            string key = ((current.TipKey == 0) ? "no tag" : ((Strings != null) ? ((!Strings.TryGetString(current.TipKey, out string text)) ? "TAG NOT IN book.babel" : ("\"" + ((text.Length > 60) ? (text.Substring(0, 60) + "…") : text) + "\"")) : "NO STRING DATABASE"));
            string font;
            if (Fonts != null)
            {
                (UiFont, float)? fit = Fonts.For(TextPointSize);
                font = !fit.HasValue ? $"NO FONT AT {TextPointSize}pt" : "font ok";
            }
            else
            {
                font = "NO FONT LIBRARY";
            }
            line = $"[game-loading-text] tips={(current.TipsEnabled ? "on" : "OFF")} " + $"banner={(current.BannerEnabled ? "on" : "OFF")} " + $"tip {current.TipIndex + 1}/{current.TipCount} key=0x{current.TipKey:X8} → {key}, " + "level='" + current.LevelName + "', overlay='" + current.Overlay + "', " + font;
        }
        if (!(line == _reportedText))
        {
            _reportedText = line;
            Godot.GD.Print(line);
        }
    }

    // ── The guest's own work ────────────────────────────────────────────────

    private string LevelDisplayName(string levelKey)
    {
        return GameWhereabouts.DisplayName(levelKey, Strings);
    }

    // ── Visibility ───────────────────────────────────────────────────────────

    /// <summary>
    /// Holds a black cover, with the artwork over it when there is one, while
    /// the world build still holds the level change.
    /// </summary>
    private void HoldCover(string why)
    {
        if ((object)_backdrop != null)
        {
            _backdrop.Color = Godot.Colors.Black;
            _backdrop.Visible = true;
        }
        if ((object)_furniture != null)
        {
            // The guest no longer fades the world under this cover, so the
            // furniture is opaque too; an unreadable artwork still holds the black.
            _furniture.Modulate = Godot.Colors.White;
            _furniture.Visible = (object)_source != null;
            _furniture.QueueRedraw();
        }
        IsShowing = true;
        Report(why);
    }

    // ── Hide ─────────────────────────────────────────────────────────────────

    private void Hide(string why)
    {
        _layout = null;
        _reportedText = string.Empty;
        if ((object)_furniture != null)
        {
            _furniture.Visible = false;
        }
        if ((object)_backdrop != null)
        {
            _backdrop.Visible = false;
        }
        IsShowing = false;
        _loaded = string.Empty;
        _source = null;
        _frameAtOpen?.Dispose();
        _frameAtOpen = null;
        _held.Clear();
        Report(why);
    }

    // ── The artwork ──────────────────────────────────────────────────────────

    private static bool ShouldCaptureFrameAtOpen(Fable2Bridge.LoadingLayout? layout)
    {
        // A snapshot is worth taking only when a ready world is on screen and no cover is held.
        // With a known layout only fixed-art screens that are neither split nor quit-fade use it.
        // With an unknown layout it is taken anyway, so a layout that settles late as fixed-art
        // can still use it.
        if (GameWorld.HasActiveWorld && !GameWorld.CoverHeld && HostBridge.WorldIsReady())
        {
            if (layout.HasValue)
            {
                Fable2Bridge.LoadingLayout loading = layout.GetValueOrDefault();
                return loading.FixedArt && !loading.IsSplit && !loading.QuitFade;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Quit-fade takes precedence over fixed-art. Fixed-art falls back to the guest's art when
    /// there is no snapshot, and every other case uses the guest's art.
    /// </summary>
    private Texture2D PickSource(string guestName, Fable2Bridge.LoadingLayout? layout)
    {
        if (layout.HasValue && layout.GetValueOrDefault().QuitFade)
        {
            return Resolve(QuitFadeTexture);
        }

        if (layout.HasValue && layout.GetValueOrDefault().FixedArt)
        {
            return _frameAtOpen ?? Resolve(guestName);
        }

        return Resolve(guestName);
    }

    /// <summary>
    /// What was on screen at the instant this screen went up, read from the
    /// viewport.
    /// </summary>
    private Texture2D CaptureFrame()
    {
        // Reads the rendered viewport back into an image; with no viewport, or an empty image, no
        // snapshot is kept.
        Image frame = GetViewport()?.GetTexture()?.GetImage();
        if (frame != null && !frame.IsEmpty())
        {
            return ImageTexture.CreateFromImage(frame);
        }

        return null;
    }

    /// <summary>
    /// Resolve a guest-side artwork path through the host, keeping each texture
    /// for as long as it stays valid.
    /// </summary>
    private Texture2D Resolve(string guestPath)
    {
        // Without a resolver nothing can be drawn except the backdrop.
        if (Resolver == null)
        {
            return null;
        }
        if (_held.TryGetValue(guestPath, out Texture2D held) && GodotObject.IsInstanceValid(held))
        {
            return held;
        }
        // Example: @"Art\GUI\HUD\BackgroundFade.tex" becomes "art/gui/hud/backgroundfade.tex".
        // Null results are not cached, so a missing texture is asked for again on every call.
        string host = guestPath.Replace('\\', '/').ToLowerInvariant();
        Texture2D texture = Resolver(host) ?? Resolver("game://" + host);
        if (texture != null)
        {
            _held[guestPath] = texture;
        }

        return texture;
    }

    /// <summary>
    /// Prints only when the line differs from the previous one, so per-frame calls from Poll do not
    /// flood the log.
    /// </summary>
    private void Report(string line)
    {
        if (!(line == _reported))
        {
            _reported = line;
            Godot.GD.Print(line);
        }
    }

    /// <summary>
    /// The loading screen's own object drawn over the art: the two tips panels,
    /// the spinner badge, the level banner, and the spinner.
    /// </summary>
    private sealed partial class LoadingFurniture : Godot.Control
    {
        /// <summary>
        /// Canvas is in 1280x720 design units; Uv holds fractions of the texture size, so a piece
        /// fits any resolution of its sheet.
        /// </summary>
        private readonly record struct Piece(Rect2 Canvas, Rect2 Uv);

        public GameLoadingScreen Screen { get; set; }

        private const string FrameworkTexture = @"art\gui\loadingscreens\Loading_Framework_V2.tex";

        private static readonly Piece TipPanelLeft = new Piece(new Rect2(64f, 502f, 576f, 160f), new Rect2(0f, 20f / 1024f, 0.5625f, 0.3125f));

        private static readonly Piece TipPanelRight = new Piece(new Rect2(640f, 502f, 576f, 160f), new Rect2(1f / 1024f, 336f / 1024f, 0.56347656f, 0.3125f));

        /// <summary>
        /// DrawPiece multiplies these fractions by the sheet's real width and height when it draws.
        /// </summary>
        private static readonly Piece SpinnerBadge = new Piece(new Rect2(223f, 510f, 144f, 144f), new Rect2(632f / 1024f, 0.109375f, 0.140625f, 0.28125f));

        // ── The spinner ─────────────────────────────────────────────────────────
        //
        // Five columns of twenty-five 100px frames; only the ratio of the real
        // sheet to the 512px it is laid out for is applied.
        private const int SpinnerColumns = 5;

        /// <summary>
        /// Frame n sits at column n % 5 and row n / 5. On a 1024-wide sheet a cell is 200 px, so
        /// frame 12 reads from (400, 400, 200, 200).
        /// </summary>
        private const int SpinnerFrames = 25;

        private const float SpinnerCell = 100f;

        private const float SpinnerSheetSize = 512f;

        private const float SpinnerX = 245f;

        private const float SpinnerY = 532f;

        private const string VignetteTexture = @"art\gui\frames\vignette256.tex";

        private const float VignetteSize = 256f;

        // ── The level banner ────────────────────────────────────────────────────
        private const float BannerPlateTop = 60f;

        /// <summary>
        /// The plate is 50 design units tall and is widened by the padding on both sides of the
        /// measured label.
        /// </summary>
        private const float BannerPlateBottom = 110f;

        private const float BannerPlatePadding = 30f;

        private static readonly Rect2 BannerPlateUv = new Rect2(16f / 1024f, 690f / 1024f, 0.7578125f, 0.1875f);

        private const string LevelToken = "%1";

        /// <summary>
        /// Two fits are used: the art and vignette cover the window, while the panels, spinner and
        /// text fill its height. The fit is recomputed before the second group, and the text is
        /// skipped when no font fits.
        /// </summary>
        public override void _Draw()
        {
            GameLoadingScreen owner = Screen;
            Fable2Bridge.LoadingText text;
            float scale;
            Vector2 offset;
            if ((object)owner == null)
            {
                return;
            }
            Fable2Bridge.LoadingText? screenText = owner._text;
            if (!screenText.HasValue)
            {
                return;
            }
            text = screenText.GetValueOrDefault();
            Rect2 viewport = GetViewportRect();
            var fit = GameLoadingScreen.CanvasToWindow(viewport.Size);
            scale = fit.Scale;
            offset = fit.Offset;
            DrawArt(owner, scale, offset);
            DrawVignette(owner, scale);
            viewport = GetViewportRect();
            fit = GameLoadingScreen.FurnitureToWindow(viewport.Size);
            scale = fit.Scale;
            offset = fit.Offset;
            if (text.TipsEnabled)
            {
                DrawPiece(owner, FrameworkTexture, TipPanelLeft, scale, offset);
                DrawPiece(owner, FrameworkTexture, TipPanelRight, scale, offset);
                DrawPiece(owner, FrameworkTexture, SpinnerBadge, scale, offset);
            }
            DrawSpinner(owner, scale, offset);
            (UiFont Font, float Size)? tipFont = owner.Fonts?.For(TextPointSize);
            if (!tipFont.HasValue)
            {
                return;
            }
            (UiFont font, float baseLocalSize) = tipFont.GetValueOrDefault();
            float localSize = baseLocalSize * scale;
            if (text.TipsEnabled)
            {
                // A non-empty overlay string is shown instead of the tip looked up by key.
                string tip = ((text.Overlay.Length <= 0) ? ResolveTip(owner, text.TipKey) : text.Overlay);
                if (tip.Length > 0)
                {
                    int lines = Engine_UiCanvasText.MeasureWrappedLines(font, tip, TipBoxWidth * scale, localSize);
                    // Centres the wrapped block vertically on TipY; for two lines the top moves up
                    // by one full line height.
                    float lineTop = TipY * scale - font.Font.LineHeight * localSize * (float)lines * 0.5f;
                    Engine_UiCanvasText.DrawWrapped(this, font, tip, offset + new Vector2(TipX * scale, lineTop), TipBoxWidth * scale, localSize, Godot.Colors.Black);
                }
            }
            if (text.BannerEnabled && text.LevelName.Length > 0)
            {
                string label = Localise(owner, "GUI_LOADING_SCREEN_LOADING_LEVEL", owner.LevelDisplayName(text.LevelName));
                // Measured at the unscaled size so that left is in design units; DrawPiece scales
                // the plate, and the label is placed at left times the scale.
                float textWidth = Engine_UiCanvasText.Measure(font, label) * baseLocalSize;
                float left = BannerCentreX - textWidth * 0.5f;
                DrawPiece(owner, FrameworkTexture, new Piece(new Rect2(left - BannerPlatePadding, BannerPlateTop, textWidth + BannerPlatePadding * 2f, BannerPlateBottom - BannerPlateTop), BannerPlateUv), scale, offset);
                Engine_UiCanvasText.DrawLine(this, font, label, offset + new Vector2(left * scale, BannerY * scale), localSize, Godot.Colors.White);
            }
        }

        /// <summary>
        /// The image is drawn whole when the layout is known and not split, or when the source is
        /// not square. A narrow layout insets 160 on each side, giving a 960x720 4:3 area centred
        /// in the 1280 canvas.
        /// </summary>
        private void DrawArt(GameLoadingScreen owner, float scale, Vector2 offset)
        {
            Texture2D artwork = owner._source;
            if ((object)artwork == null)
            {
                return;
            }
            float sourceWidth = artwork.GetWidth();
            float sourceHeight = artwork.GetHeight();
            if (sourceWidth <= 0f || sourceHeight <= 0f)
            {
                return;
            }
            bool square = Math.Abs(sourceWidth / sourceHeight - 1f) <= GameLoadingScreen.SquareTolerance;
            Fable2Bridge.LoadingLayout? layout = owner._layout;
            bool whole = layout.HasValue && !layout.GetValueOrDefault().IsSplit;
            if (whole || !square)
            {
                bool narrow = layout.HasValue && layout.GetValueOrDefault().Narrow;
                float inset = (narrow ? NarrowInset : 0f);
                Rect2 target = new Rect2(offset + new Vector2(inset * scale, 0f), new Vector2((CanvasWidth - inset * 2f) * scale, CanvasHeight * scale));
                DrawTextureRectRegion(artwork, target, new Rect2(0f, 0f, sourceWidth, sourceHeight), default(Godot.Color?), transpose: false);
                return;
            }
            // Split case: the main crop fills the design from 0 to SplitX at full height. The
            // strip is drawn in a frame rotated -90° about (SplitX, 720), so its 720-long,
            // 280-deep rectangle lands in the 280-wide column right of SplitX and runs from bottom
            // to top.
            DrawTextureRectRegion(artwork, new Rect2(offset, new Vector2(SplitX * scale, CanvasHeight * scale)), new Rect2(0f, 0f, MainU * sourceWidth, MainV * sourceHeight), default(Godot.Color?), transpose: false);
            DrawSetTransform(offset + new Vector2(SplitX * scale, CanvasHeight * scale), -(float)Math.PI / 2f, new Vector2(1f, 1f));
            DrawTextureRectRegion(artwork, new Rect2(0f, 0f, CanvasHeight * scale, 280f * scale), new Rect2(0f, StripVMin * sourceHeight, StripU * sourceWidth, 0.2734f * sourceHeight), default(Godot.Color?), transpose: false);
            // Restores the identity transform so later draws in the same _Draw call are not
            // rotated.
            DrawSetTransform(Vector2.Zero, 0f, new Vector2(1f, 1f));
        }

        /// <summary>
        /// Does nothing while the texture cannot be resolved, so missing panels just leave the art
        /// visible.
        /// </summary>
        private void DrawPiece(GameLoadingScreen owner, string texture, Piece piece, float scale, Vector2 offset)
        {
            Texture2D artwork = owner.Resolve(texture);
            if ((object)artwork == null)
            {
                return;
            }
            Rect2 source = new Rect2(piece.Uv.Position.X * (float)artwork.GetWidth(), piece.Uv.Position.Y * (float)artwork.GetHeight(), piece.Uv.Size.X * (float)artwork.GetWidth(), piece.Uv.Size.Y * (float)artwork.GetHeight());
            Rect2 target = new Rect2(offset + piece.Canvas.Position * scale, piece.Canvas.Size * scale);
            DrawTextureRectRegion(artwork, target, source, default(Godot.Color?), transpose: false);
        }

        /// <summary>
        /// Works in window pixels, so all four corners sit at the window's edges whatever the
        /// design offset. The scale from the cover fit sets the corner size.
        /// </summary>
        private void DrawVignette(GameLoadingScreen owner, float scale)
        {
            Texture2D vignette = owner.Resolve(VignetteTexture);
            if ((object)vignette == null)
            {
                return;
            }
            Vector2 view = GetViewportRect().Size;
            float size = VignetteSize * scale;
            Rect2 whole = new Rect2(0f, 0f, vignette.GetWidth(), vignette.GetHeight());
            (Vector2, bool, bool)[] corners = new(Vector2 Position, bool MirrorX, bool MirrorY)[4]
            {
                (Position: Vector2.Zero, MirrorX: false, MirrorY: false),
                (Position: new Vector2(view.X - size, 0f), MirrorX: true, MirrorY: false),
                (Position: new Vector2(0f, view.Y - size), MirrorX: false, MirrorY: true),
                (Position: new Vector2(view.X - size, view.Y - size), MirrorX: true, MirrorY: true)
            };
            foreach (var (position, flipX, flipY) in corners)
            {
                // For the right and bottom corners the source starts at the far edge with a
                // negative size, so the one corner image is read mirrored.
                Rect2 source = new Rect2(flipX ? whole.Size.X : 0f, flipY ? whole.Size.Y : 0f, flipX ? (0f - whole.Size.X) : whole.Size.X, flipY ? (0f - whole.Size.Y) : whole.Size.Y);
                DrawTextureRectRegion(vignette, new Rect2(position, new Vector2(size, size)), source, default(Godot.Color?), transpose: false);
            }
        }

        private void DrawSpinner(GameLoadingScreen owner, float scale, Vector2 offset)
        {
            Fable2Bridge.LoadingText? screenText = owner._text;
            if (!screenText.HasValue)
            {
                return;
            }
            Fable2Bridge.LoadingText text = screenText.GetValueOrDefault();
            Texture2D sheet = owner.Resolve(SpinnerTexture);
            if (!((object)sheet == null))
            {
                float cell = SpinnerCell * ((float)sheet.GetWidth() / SpinnerSheetSize);
                // The guest's frame counter is wrapped into the 25 available frames.
                int frame = (int)(text.SpinnerFrame % SpinnerFrames);
                Rect2 source = new Rect2((float)(frame % SpinnerColumns) * cell, (float)(frame / SpinnerColumns) * cell, cell, cell);
                Rect2 target = new Rect2(offset + new Vector2(SpinnerX, SpinnerY) * scale, new Vector2(SpinnerCell, SpinnerCell) * scale);
                DrawTextureRectRegion(sheet, target, source, default(Godot.Color?), transpose: false);
            }
        }

        /// <summary>
        /// Returns empty when the key is 0, no database is set, or the tag is missing; _Draw then
        /// skips the tip.
        /// </summary>
        private static string ResolveTip(GameLoadingScreen owner, uint key)
        {
            if (key != 0 && owner.Strings != null)
            {
                if (!owner.Strings.TryGetString(key, out string text))
                {
                    return string.Empty;
                }
                return text;
            }
            return string.Empty;
        }

        /// <summary>
        /// Without the tag the bare level name is shown. A string lacking the %1 placeholder gets
        /// the level appended after a space, and otherwise the placeholder is replaced.
        /// </summary>
        private static string Localise(GameLoadingScreen owner, string tag, string level)
        {
            if (owner.Strings == null || !owner.Strings.TryGetString(tag, out string text))
            {
                return level;
            }
            if (!text.Contains("%1"))
            {
                return text + " " + level;
            }
            return text.Replace("%1", level);
        }
    }
}
