using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Ui;

/// <summary>Synthesized glyphs for keyboard and controller prompts.</summary>
public static class Engine_UiKeyGlyphs
{
    public readonly record struct GlyphArt(string Button, Engine_UiKeyGlyphs.GlyphLayer Layer, bool Backed = false)
    {
        /// <summary>The button this art is of.</summary>
        public string Button { get; init; } = Button;
        /// <summary>Which part of the button this art is.</summary>
        public Engine_UiKeyGlyphs.GlyphLayer Layer { get; init; } = Layer;
        /// <summary>True when the art's own silhouette is backed in black beneath the redrawn glyph.</summary>
        public bool Backed { get; init; } = Backed;
    }
    /// <summary>Keycap fill that matches the launcher's translucent buttons.</summary>
    private static readonly Color CapFill = new(0.10f, 0.09f, 0.07f, 0.92f);

    /// <summary>Keycap rim and label colour — the launcher's warm accent.</summary>
    private static readonly Color CapRim = new(1f, 0.8784314f, 0.5019608f, 1f);

    /// <summary>Colour a pad cell is cleared to before any input is drawn.</summary>
    public static Color PlateColour => CapFill;

    /// <summary>Rim colour around a pad cell.</summary>
    public static Color TrimColour => CapRim;

    /// <summary>Keycap fill when pressed.</summary>
    private static readonly Color CapPressed = new(0.22f, 0.19f, 0.12f, 0.95f);

    /// <summary>Plate of a pad input glyph.</summary>
    private static readonly Color PlateFill = new(0.10f, 0.09f, 0.07f, 0.92f);

    /// <summary>Rim of a pad input glyph.</summary>
    private static readonly Color PlateRim = new(0.85f, 0.80f, 0.68f, 1f);

    /// <summary>Label colour on pad glyphs.</summary>
    private static readonly Color Lettering = new(0.95f, 0.93f, 0.88f, 1f);

    /// <summary>What a lit arrow is drawn in — the warm accent.</summary>
    private static readonly Color Lit = new(1f, 0.8784314f, 0.5019608f, 1f);

    /// <summary>
    /// Face-button inks, named by Xbox position; the PlayStation ones stand for cross, circle,
    /// square and triangle at A, B, X and Y.
    /// </summary>
    private static readonly Color PsCross = new(0.49f, 0.7f, 0.95f, 1f);
    private static readonly Color PsCircle = new(0.95f, 0.42f, 0.42f, 1f);
    private static readonly Color PsSquare = new(0.88f, 0.58f, 0.84f, 1f);
    private static readonly Color PsTriangle = new(0.3f, 0.84f, 0.7f, 1f);
    private static readonly Color XboxA = new(0.45f, 0.8f, 0.3f, 1f);
    private static readonly Color XboxB = new(0.92f, 0.32f, 0.26f, 1f);
    private static readonly Color XboxX = new(0.3f, 0.55f, 0.95f, 1f);
    private static readonly Color XboxY = new(0.98f, 0.8f, 0.22f, 1f);

    /// <summary>The game's face-button atlas, captured when it is wrapped: four columns across, pressed states on the second row.</summary>
    public static Texture2D PadAtlas { get; private set; }

    /// <summary>The cell of <paramref name="button"/> in <see cref="PadAtlas"/>, or null when it isn't one of the atlas's buttons.</summary>
    public static Rect2? PadAtlasCell(string button, bool pressed)
    {
        // Columns run A, B, Y, X, not the order of Buttons. E.g. Y is column 2, so its cell starts
        // half-way across.
        int column = Array.IndexOf(AtlasColumns, button);
        Texture2D atlas = PadAtlas;
        if (atlas == null || column < 0)
            return null;
        float cell = atlas.GetWidth() / 4f;
        // The pressed cell is offset by one row height, half of the texture's height.
        float rowHeight = atlas.GetHeight() / 2f;
        return new Rect2(column * cell, pressed ? rowHeight : 0f, cell, rowHeight);
    }

    /// <summary>The face button in each column of the pad atlas, left to right.</summary>
    private static readonly string[] AtlasColumns = ["A", "B", "Y", "X"];

    /// <summary>Keycaps, built on first ask and held, and redrawn in place when the input mode changes.</summary>
    private static readonly Dictionary<string, ImageTexture> _keycaps = new(StringComparer.Ordinal);

    /// <summary>Every button the launcher can prompt for, whose labels feed the redraw signature in keyboard mode.</summary>
    private static readonly string[] Buttons = ["A", "B", "X", "Y", "LB", "RB", "LT", "RT", "Start", "Back", "DPad", "LS", "RS"];

    /// <summary>Action glyphs, by input kind and button, valid for <see cref="_actionGlyphsFor"/>.</summary>
    private static readonly Dictionary<string, Godot.Texture2D> _actionGlyphs = [];

    /// <summary><see cref="Generation"/> at which <see cref="_actionGlyphs"/> was built.</summary>
    private static int _actionGlyphsFor = -1;

    /// <summary>Cursor orbs, keyed by the UV cell they were found in.</summary>
    private static readonly Dictionary<(float, float, float, float), (OrbCell Cell, ImageTexture Texture)> _orbs = [];

    /// <summary>Proxy textures that replace the game's button art, by normalized path.</summary>
    private static readonly Dictionary<string, Proxy> _proxies = new(StringComparer.Ordinal);

    /// <summary>
    /// A hash of everything that shaped the last redraw; _drawnOnce tells a first call apart from a
    /// matching hash.
    /// </summary>
    private static int _drawnSignature;
    private static bool _drawnOnce;

    /// <summary>
    /// Resolved together with PadFamily into Style; auto is the default.
    /// </summary>
    public static string StyleSetting { get; set; } = "auto";

    /// <summary>The active custom glyph pack's name; empty for none.</summary>
    public static string PackName { get; set; } = string.Empty;

    /// <summary>Which player's remap the pad glyphs follow (1 = P1).</summary>
    public static int GlyphPlayer { get; set; } = 1;

    /// <summary>The side of a synthesized glyph cell, in pixels.</summary>
    private const int KeycapSize = 128;

    /// <summary>The smallest side a proxy image is scaled up to.</summary>
    private const int MinGlyphSide = 128;

    /// <summary>The label a button shows in keyboard mode; null or missing falls back to the button's own name.</summary>
    public static Func<string, string> LabelFor { get; set; }

    /// <summary>The font the labels draw in. Null before the host has bound it, and then no labels are drawn.</summary>
    public static Engine_UiFontLibrary Fonts { get; set; }

    /// <summary>The kind of controller the prompts are drawn for.</summary>
    public static ControllerFamily PadFamily { get; set; }

    /// <summary>The style the prompts are actually drawn in, once the setting and the pad's kind have both had their say.</summary>
    public static GlyphStyle Style => Engine_ControllerFamily.Resolve(StyleSetting, PadFamily);

    /// <summary>The decoded pixels behind a texture, published by whoever decoded it. A weak table, so the entry goes with the texture.</summary>
    private static readonly ConditionalWeakTable<Texture2D, Image> _sourceImages = new();

    /// <summary>Publishes the decoded pixels of <paramref name="texture"/>.</summary>
    public static void RegisterSourceImage(Texture2D texture, Image image) => _sourceImages.AddOrUpdate(texture, image);

    /// <summary>Whether the glyphs read the pixels of the texture at <paramref name="virtualPath"/>: the pad atlas and the button art they redraw.</summary>
    public static bool NeedsSourceImage(string virtualPath)
    {
        string path = virtualPath.Replace('\\', '/').ToLowerInvariant();
        return path.EndsWith("art/gui/persistant/abyx.tex", StringComparison.Ordinal) || ArtFor(path) != null;
    }

    /// <summary>The pixels behind a texture: the published image, else read back from the rendering server.</summary>
    private static Image SourceImageOf(Texture2D texture)
    {
        // A published image that is empty counts as none and falls through to a read back from the
        // rendering server.
        return _sourceImages.TryGetValue(texture, out Image image) && !image.IsEmpty() ? image : Engine_ServerSyncs.Image(texture);
    }

    /// <summary>Bumped each time the glyphs are redrawn, so a caller that overrode a prompt size can reapply it to the fresh glyph.</summary>
    public static int Generation { get; private set; }

    /// <summary>A label drawn in the launcher's font with a one-pixel drop shadow, or null when no font is bound or there is nothing to draw.</summary>
    public static Image TextImage(string text, int pixelHeight, Color colour, Color shadow)
    {
        if (Fonts?.For(18) is not { } face || text.Length == 0 || pixelHeight <= 0)
            return null;
        Engine_BitmapFont font = face.Item1.Font;
        EnsureFontAtlas(font);
        if (_atlas == null)
            return null;
        // The glyph height is one pixel taller than the line height, as in DrawLabel. E.g.
        // pixelHeight 24 with a line height of 11 gives a glyph height of 12, scale 2, margin 2
        // and a canvas 28 pixels tall.
        float glyphHeight = font.LineHeight + 1;
        float scale = pixelHeight / glyphHeight;
        int margin = Math.Max(2, pixelHeight / 12);
        Canvas canvas = new((int)Math.Ceiling(font.MeasureWidth(text.AsSpan()) * scale) + margin * 2, pixelHeight + margin * 2);
        // The shadow pass runs first, one pixel down and right, so the text is drawn over its own
        // shadow.
        foreach ((float offsetX, float offsetY, Color ink) in new[] { (1f, 1f, shadow), (0f, 0f, colour) })
        {
            float x = margin + offsetX;
            foreach (char c in text)
            {
                BitmapGlyph drawn = font.GetGlyph(c);
                // The bearing is added before the glyph and the advance taken from the glyph's
                // left edge. A glyph with no width, such as a space, still advances the pen.
                float cellLeft = x + drawn.LeftBearing * scale;
                x = cellLeft + drawn.PostAdvance * scale;
                if (drawn.DrawWidth > 0)
                    BlitGlyph(canvas, drawn, cellLeft, margin + offsetY, drawn.DrawWidth * scale, glyphHeight * scale, ink);
            }
        }
        return canvas.ToImage(true);
    }

    /// <summary>The keycap for <paramref name="button"/>, built the first time it's asked for and shared after that.</summary>
    public static ImageTexture KeycapFor(string button)
    {
        // Keycaps are keyed by button, not by label. Update redraws each held texture with the
        // current label, so the same texture keeps serving the button.
        if (!_keycaps.TryGetValue(button, out ImageTexture texture))
        {
            texture = Engine_TextureUpload.CreateTexture(Keycap(button));
            _keycaps[button] = texture;
        }
        return texture;
    }

    /// <summary>The glyph for one prompt's action: the game's own art where it is shown, else a pack cell or a synthesized keycap or pad glyph. Null when there is no button to show.</summary>
    public static Godot.Texture2D ActionGlyph(string keyLabel, string padButton)
    {
        bool keys = Engine_UiInputMode.Keycaps;
        string button = keys ? keyLabel : padButton;
        if (string.IsNullOrEmpty(button))
            return null;
        // Action glyphs are not redrawn in place. After Update they are rebuilt as new textures,
        // so a caller holding one should fetch again once Generation changes.
        if (_actionGlyphsFor != Generation)
        {
            _actionGlyphs.Clear();
            _actionGlyphsFor = Generation;
        }
        // The prefix keeps keyboard and pad entries for the same name apart, e.g. k:A and p:A.
        string key = (keys ? "k:" : "p:") + button;
        if (_actionGlyphs.TryGetValue(key, out Godot.Texture2D cached))
            return cached;
        Godot.Texture2D glyph;
        // Keyboard mode never uses the game's art; it always takes a pack cell or a keycap.
        if (!keys)
        {
            // A null here is not cached. The prompt falls through to the synthesized glyph, which
            // is cached under the same key.
            glyph = ShippedActionGlyph(button);
            if (glyph != null)
            {
                _actionGlyphs[key] = glyph;
                return glyph;
            }
        }
        Canvas canvas = new(KeycapSize, KeycapSize);
        Rect2I cell = new(0, 0, KeycapSize, KeycapSize);
        if (keys)
        {
            if (!BlitPack(canvas, cell, KeyPackName(button)))
                DrawKeycap(canvas, cell, button, pressed: false);
        }
        else
        {
            (string padCell, Direction arrow) = PadCellOf(button);
            DrawPadCell(canvas, cell, padCell, arrow);
        }
        ImageTexture texture = Engine_TextureUpload.CreateTexture(canvas.ToImage(true));
        _actionGlyphs[key] = texture;
        return texture;
    }

    /// <summary>The pad-cell name and arrow direction of a pad action label.</summary>
    private static (string Cell, Direction Arrow) PadCellOf(string padButton) => padButton switch
    {
        "DpadUp" => ("DPad", Direction.Up),
        "DpadDown" => ("DPad", Direction.Down),
        "DpadLeft" => ("DPad", Direction.Left),
        "DpadRight" => ("DPad", Direction.Right),
        "L3" => ("LS", Direction.None),
        "R3" => ("RS", Direction.None),
        _ => (padButton, Direction.None)
    };

    /// <summary>The resource path of the game's own interface glyph of a button, or null for none.</summary>
    internal static string ShippedArtPath(string button) => button switch
    {
        "A" => "art/gui/controller/icon_button_a.tex",
        "B" => "art/gui/controller/icon_button_b.tex",
        "X" => "art/gui/controller/icon_button_x.tex",
        "Y" => "art/gui/controller/icon_button_y.tex",
        "LB" => "art/gui/controller/24x24/leftbutton.tex",
        "RB" => "art/gui/controller/24x24/rightbutton.tex",
        "LT" => "art/gui/controller/24x24/lefttrigger.tex",
        "RT" => "art/gui/controller/24x24/righttrigger.tex",
        "Start" => "art/gui/controller/24x24/start.tex",
        "Back" => "art/gui/controller/24x24/back.tex",
        "DPad" => "art/gui/controller/24x24/dpad.tex",
        "LS" => "art/gui/controller/24x24/left.tex",
        "RS" => "art/gui/controller/24x24/right.tex",
        _ => null
    };

    /// <summary>One pad prompt's glyph from the game's own art, where that art is shown; a directional prompt gets its lit arrow drawn over the art. Null where the art isn't shown, a pack supplies the directional cell, or nothing loads.</summary>
    private static Godot.Texture2D ShippedActionGlyph(string padButton)
    {
        (string cell, Direction arrow) = PadCellOf(padButton);
        string path = ShippedArtPath(cell);
        if (path == null || !ShowsShipped(cell))
            return null;
        // A pack cell for this direction takes the prompt over from the shipped art, even though
        // ShowsShipped only asked about the undirected cell.
        if (arrow != Direction.None && Engine_UiGlyphPack.Find(PackName, PadPackName(Engine_PadRemap.FromGlyphButton(cell), arrow)) != null)
            return null;
        Godot.Texture2D art = Engine_HudModPieces.LoadAnyTexture(path);
        if (art == null)
            return null;
        if (arrow == Direction.None)
            return art;
        Image source = SourceImageOf(art);
        if (source == null || source.IsEmpty())
            return null;
        // Decompress and Convert change an image in place, so they work on a copy rather than the
        // source image.
        Image pad = (Image)source.Duplicate(false);
        if (pad.IsCompressed())
            pad.Decompress();
        pad.ClearMipmaps();
        // Canvas.Blit reads four bytes a pixel, so the art must be RGBA8 before it is blitted.
        pad.Convert(Image.Format.Rgba8);
        Canvas canvas = new(KeycapSize, KeycapSize);
        canvas.Blit(pad, new Rect2I(0, 0, KeycapSize, KeycapSize));
        // At 128 pixels the arrow's tip sits 53.76 from the centre and its half-width is 16.64.
        Arrow(canvas, KeycapSize / 2f, KeycapSize / 2f, KeycapSize * 0.42f, KeycapSize * 0.13f, arrow, Lit);
        return Engine_TextureUpload.CreateTexture(canvas.ToImage(true));
    }

    /// <summary>Whether the prompt would draw <paramref name="button"/> from the game's own art, so a caller can send that prompt down its own path.</summary>
    public static bool PromptShowsShipped(string button) => !Engine_UiInputMode.Keycaps && ShowsShipped(button);

    /// <summary>One keycap, keyboard key or pad cell, as an image.</summary>
    private static Image Keycap(string button)
    {
        Canvas image = new(KeycapSize, KeycapSize);
        Rect2I cell = new(0, 0, KeycapSize, KeycapSize);
        if (Engine_UiInputMode.Keycaps)
        {
            string label = LabelFor?.Invoke(button) ?? button;
            if (!BlitPack(image, cell, KeyPackName(label)))
                DrawKeycap(image, cell, label, pressed: false);
        }
        else
            DrawPadCell(image, cell, button, Direction.None);
        return image.ToImage(true);
    }

    /// <summary>The face button an atlas cell of the persistent button texture serves: named by the node or one of its three nearest parents, else by the cell's column. Null for any other texture or for the pressed row.</summary>
    public static string AtlasButton(string texturePath, UiNode node, float uMin, float vMax)
    {
        // Separators and case are normalized before the path test. A window reaching below 0.51 of
        // the texture's height is rejected; the extra 0.01 allows for float error at 0.5.
        if (!texturePath.Replace('\\', '/').ToLowerInvariant().EndsWith("art/gui/persistant/abyx.tex", StringComparison.Ordinal) || vMax > 0.51f)
            return null;
        int depth = 0;
        // Depth 0 is the node itself, so the node and up to three ancestors are checked, nearest
        // first.
        for (UiNode parent = node; parent != null && depth <= 3; depth++, parent = parent.Parent)
        {
            string named = ButtonNamed(parent.Name);
            if (named != null)
                return named;
        }
        // The 0.01 absorbs float error just below a column edge, so uMin 0.2499 still gives column
        // 1. uMin 0.5 gives column 2, which is Y. The clamp keeps a window past the right edge on
        // X.
        int column = Math.Clamp((int)Math.Floor(uMin * 4f + 0.01f), 0, AtlasColumns.Length - 1);
        return AtlasColumns[column];
    }

    /// <summary>The face button a node's name spells, or null.</summary>
    private static string ButtonNamed(string name)
    {
        string lower = name.ToLowerInvariant();
        foreach (string letter in new[] { "a", "b", "x", "y" })
        {
            // && binds tighter than ||, so the length cap applies only to the icon_button_ form.
            // It admits icon_button_a (13 characters) with up to three more after it, such as
            // icon_button_a_01.
            if (lower == letter || lower == letter + "button" || lower == letter + "_button" || lower == "button_" + letter
                || lower.StartsWith("icon_button_" + letter, StringComparison.Ordinal) && lower.Length <= 16)
                return letter.ToUpperInvariant();
        }
        return null;
    }

    /// <summary>Where the cursor orb sits in a UV window of the frame texture, as fractions of that window, or null if the window doesn't hold the whole orb.</summary>
    public static (float OffsetX, float OffsetY, float CoverHeight)? CursorOrb(string texturePath, float uMin, float uMax, float vMin, float vMax)
    {
        string file = texturePath.Replace('\\', '/').ToLowerInvariant();
        float width = uMax - uMin, height = vMax - vMin;
        // The window must lie inside the orb's region of the frame texture and hold the whole
        // disc, the centre plus and minus OrbDisc in both axes.
        if (!file.EndsWith("art/gui/frames/frames_elements.tex", StringComparison.Ordinal) || width <= 0f || height <= 0f
            || uMin < 0f || uMax > OrbCellUMax || vMin < OrbCellVMin || vMax > OrbCellVMax
            || OrbU - OrbDisc < uMin || OrbU + OrbDisc > uMax || OrbV - OrbDisc < vMin || OrbV + OrbDisc > vMax)
            return null;
        // All three values are fractions of the window. The cover is taken against the window's
        // width, which is why DrawOrb scales the radius by the width. E.g. the full region (u
        // 0..0.25, v 0.5..0.875) gives about 0.277, 0.721 and 0.180.
        return ((OrbU - uMin) / width, (OrbV - vMin) / height, OrbCover / width);
    }

    /// <summary>The orb texture for a UV window: the Confirm glyph over the orb's disc, cached per window, or null where the window isn't the orb.</summary>
    public static ImageTexture OrbFor(string texturePath, float uMin, float uMax, float vMin, float vMax)
    {
        if (CursorOrb(texturePath, uMin, uMax, vMin, vMax) is not { } orb)
            return null;
        (float, float, float, float) key = (uMin, uMax, vMin, vMax);
        if (!_orbs.TryGetValue(key, out (OrbCell Cell, ImageTexture Texture) cached))
        {
            // Aspect is height over width. DrawOrb keeps the width at 128 and sets the height from
            // the aspect, e.g. an aspect of 1.5 gives 128×192.
            OrbCell cell = new(orb.OffsetX, orb.OffsetY, orb.CoverHeight, (vMax - vMin) / (uMax - uMin));
            cached = (cell, Engine_TextureUpload.CreateTexture(DrawOrb(cell)));
            _orbs[key] = cached;
        }
        return cached.Texture;
    }

    /// <summary>The orb cell at its own aspect, with the Confirm glyph centred on the disc and an opaque plate beneath it.</summary>
    private static Image DrawOrb(OrbCell cell)
    {
        int w = KeycapSize;
        // The Max keeps a vanishingly flat window from giving a zero-height image.
        int h = Math.Max(1, (int)Math.Round(KeycapSize * cell.Aspect));
        Canvas image = new(w, h);
        float cx = cell.X * w, cy = cell.Y * h;
        float radius = cell.Radius * w;
        int diameter = (int)Math.Round(radius * 2f);
        Rect2I box = new((int)Math.Round(cx - radius), (int)Math.Round(cy - radius), diameter, diameter);
        // The label is only used in keyboard mode; pad mode draws the A cell instead.
        string label = Engine_UiInputMode.Keycaps ? LabelFor?.Invoke(ConfirmButton) ?? ConfirmButton : null;
        if (Engine_UiInputMode.Keycaps)
        {
            if (!BlitPack(image, box, KeyPackName(label)))
                DrawKeycap(image, box, label, pressed: false);
        }
        else
            DrawPadCell(image, box, ConfirmButton, Direction.None);
        // The plate is drawn beneath the glyph after it, with alpha forced to 1, so the disc is
        // fully opaque and the plate only shows where the glyph is transparent.
        image.UnderCircle(cx, cy, radius, PlateFill with { A = 1f });
        return image.ToImage(true);
    }

    /// <summary>The button the orb shows.</summary>
    private const string ConfirmButton = "A";

    /// <summary>The orb's centre and extents in the frame texture's UV space.</summary>
    private const float OrbU = 0.06933594f, OrbV = 0.7705078f, OrbDisc = 0.041992188f, OrbCover = 0.044921875f;

    /// <summary>The bounds of the frame texture's region that holds the orb.</summary>
    private const float OrbCellUMax = 0.25f, OrbCellVMin = 0.5f, OrbCellVMax = 0.875f;

    /// <summary>
    /// Enough to redraw one orb without its UV window.
    /// </summary>
    private readonly record struct OrbCell(float X, float Y, float Radius, float Aspect)
    {
        /// <summary>The orb's centre, as a fraction across the cell.</summary>
        public float X { get; init; } = X;

        /// <summary>The orb's centre, as a fraction down the cell.</summary>
        public float Y { get; init; } = Y;

        /// <summary>The disc's radius, as a fraction of the cell's <i>width</i>.</summary>
        public float Radius { get; init; } = Radius;

        /// <summary>The cell's height over its width.</summary>
        public float Aspect { get; init; } = Aspect;
    }

    /// <summary>Wraps a game texture: a button's art gets a proxy that is redrawn for the current input mode and style; anything else comes back unchanged.</summary>
    public static Texture2D Wrap(string virtualPath, Texture2D original)
    {
        string path = virtualPath.Replace('\\', '/').ToLowerInvariant();
        // The atlas is captured before the art lookup, so it is recorded whether or not the path
        // gets a proxy.
        if (path.EndsWith("art/gui/persistant/abyx.tex", StringComparison.Ordinal))
            PadAtlas = original;
        if (ArtFor(path) is not { } art)
            return original;
        string button = art.Button;
        // There is one proxy per normalized path. A later Wrap of the same path returns the first
        // proxy's texture, and the original passed first stays the one it redraws from.
        if (_proxies.TryGetValue(path, out Proxy existing))
            return existing.Texture;
        Image source = SourceImageOf(original);
        // Without readable pixels the game's texture is returned as is and nothing is recorded, so
        // a later Wrap of the path tries again.
        if (source == null || source.IsEmpty())
            return original;
        int baseWidth = Math.Max(1, source.GetWidth());
        int baseHeight = Math.Max(1, source.GetHeight());
        // The scale is a whole number so every source pixel becomes a square block, which lets
        // OpaqueFootprint and UnderSilhouette divide proxy coordinates by it. E.g. 24×24 art gives
        // ceil(128 / 24) = 6 and a 144×144 proxy; 32×16 art gives 8 and 256×128.
        int scale = Math.Max(1, (int)Math.Ceiling((double)MinGlyphSide / Math.Max(1, Math.Min(baseWidth, baseHeight))));
        Direction arrow = ArrowFor(path);
        Image image = BuildProxyImage(source, button, art.Layer, art.Backed, arrow, baseWidth, baseHeight, scale, Engine_UiInputMode.Keycaps);
        Proxy proxy = new()
        {
            Texture = Engine_TextureUpload.CreateTexture(image),
            Original = original,
            Button = button,
            BaseWidth = baseWidth,
            BaseHeight = baseHeight,
            Scale = scale,
            Layer = art.Layer,
            Backed = art.Backed,
            Arrow = arrow
        };
        // Publishing the proxy's pixels lets a lookup of its source image find them without a read
        // back from the rendering server.
        RegisterSourceImage(proxy.Texture, image);
        _proxies[path] = proxy;
        // Only while this button shows the game's own art does a change to the original's pixels
        // redraw the proxy. Synthesized proxies stay as they are until Update redraws them.
        original.Changed += () =>
        {
            if (!Engine_UiInputMode.Keycaps && ShowsShipped(proxy.Button))
                Draw(proxy, Engine_UiInputMode.Keycaps);
        };
        return proxy.Texture;
    }

    /// <summary>Redraws every proxy, keycap and orb when anything that shapes them has changed since the last draw.</summary>
    public static void Update()
    {
        bool keys = Engine_UiInputMode.Keycaps;
        // The signature covers only what shapes the glyphs in the current mode: key labels in
        // keyboard mode, and style, pad kind, player and remap otherwise. Anything not hashed,
        // such as the bound font, does not cause a redraw.
        HashCode hash = default;
        hash.Add(keys);
        hash.Add(PackName);
        hash.Add(Engine_UiGlyphPack.Generation);
        if (keys)
        {
            foreach (string button in Buttons)
                hash.Add(LabelFor?.Invoke(button));
        }
        else
        {
            hash.Add(Style);
            hash.Add(PadFamily);
            hash.Add(GlyphPlayer);
            hash.Add(Engine_PadRemap.Generation);
        }
        int signature = hash.ToHashCode();
        // _drawnOnce makes the first call draw even when the hash happens to equal the stored
        // default of zero.
        if (_drawnOnce && signature == _drawnSignature)
            return;
        _drawnOnce = true;
        _drawnSignature = signature;
        // Generation is bumped before redrawing; ActionGlyph drops its cache when it sees the new
        // value.
        Generation++;
        // This is true unless all four face buttons show the game's own art. Godot only accepts
        // the parameter if it is declared among the project's global shader parameters.
        RenderingServer.GlobalShaderParameterSet("ui_keyboard_mode", !AtlasShowsShipped(keys));
        // Proxies, keycaps and orbs are redrawn into their existing textures, so textures already
        // handed out pick up the new art.
        foreach (Proxy proxy in _proxies.Values)
            Draw(proxy, keys);
        foreach ((string button, ImageTexture texture) in _keycaps)
            Engine_TextureUpload.SetImage(texture, Keycap(button));
        foreach ((OrbCell cell, ImageTexture texture) in _orbs.Values)
            Engine_TextureUpload.SetImage(texture, DrawOrb(cell));
    }

    /// <summary>Whether all four face buttons show the game's own art.</summary>
    internal static bool AtlasShowsShipped(bool keys)
    {
        return !keys && ShowsShipped("A") && ShowsShipped("B") && ShowsShipped("X") && ShowsShipped("Y");
    }

    /// <summary>The direction a stick glyph's file name points, such as <c>leftup</c>, or none.</summary>
    private static Direction ArrowFor(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        // An anim prefix is dropped so animated variants map like the still ones, as in ButtonFor.
        if (name.StartsWith("anim", StringComparison.Ordinal))
            name = name["anim".Length..];
        foreach (string stick in new[] { "left", "right" })
        {
            // The name must be longer than the stick name, so plain left or right gives none.
            // leftup gives Up and rightleft gives Left, while leftbutton gives none.
            if (name.Length > stick.Length && name.StartsWith(stick, StringComparison.Ordinal))
            {
                return name[stick.Length..] switch
                {
                    "up" => Direction.Up,
                    "down" => Direction.Down,
                    "left" => Direction.Left,
                    "right" => Direction.Right,
                    _ => Direction.None
                };
            }
        }
        return Direction.None;
    }

    /// <summary>The button art a path holds: the active game's own mapping first, else the shipped controller glyph names; null for anything else.</summary>
    private static GlyphArt? ArtFor(string path) => Engine_TitleGame.Active.GlyphArtFor(path) ?? (ButtonFor(path) is { } button ? new GlyphArt(button, GlyphLayer.Whole) : null);

    /// <summary>The pad button a shipped controller glyph draws, or null for anything else.</summary>
    private static string ButtonFor(string path)
    {
        // The match can fall anywhere in the path, which Wrap has already lowercased with forward
        // slashes. Taking the file name drops a subfolder such as 24x24.
        int index = path.IndexOf("art/gui/controller/", StringComparison.Ordinal);
        if (index < 0)
            return null;
        string name = Path.GetFileNameWithoutExtension(path[(index + "art/gui/controller/".Length)..]);
        if (name.StartsWith("anim", StringComparison.Ordinal))
            name = name[4..];
        return name switch
        {
            "icon_button_a" => "A",
            "icon_button_b" => "B",
            "icon_button_x" => "X",
            "icon_button_y" => "Y",
            "icon_button_lt" or "lefttrigger" => "LT",
            "righttrigger" => "RT",
            "leftbutton" => "LB",
            "rightbutton" => "RB",
            "start" => "Start",
            "back" => "Back",
            "dpad" => "DPad",
            "left" or "leftup" or "leftdown" or "leftleft" or "leftright" => "LS",
            "right" or "rightup" or "rightdown" or "rightleft" or "rightright" => "RS",
            _ => null
        };
    }

    /// <summary>The square around a glyph's visible footprint within a cell — the art's alpha bounds scanned at its own resolution, centred on the box and kept inside the cell.</summary>
    private static Rect2I? OpaqueFootprint(Image pad, Rect2I cell, int scale)
    {
        // Decompression works on a copy, leaving the caller's image as it is. A failed decompress
        // means no footprint, and the caller uses the whole tile.
        if (pad.IsCompressed())
        {
            pad = (Image)pad.Duplicate(false);
            if (pad.Decompress() != Error.Ok)
                return null;
        }
        // The cell is in proxy pixels; dividing by scale gives the source pixels it covers,
        // clipped to the image. Only pixels with alpha over 0.25 count as visible.
        int left0 = cell.Position.X / scale, top0 = cell.Position.Y / scale;
        int right0 = Math.Min(pad.GetWidth(), cell.End.X / scale), bottom0 = Math.Min(pad.GetHeight(), cell.End.Y / scale);
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (int y = top0; y < bottom0; y++)
        {
            for (int x = left0; x < right0; x++)
            {
                if (pad.GetPixel(x, y).A > 0.25f)
                {
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }
        }
        if (right < 0)
            return null;
        // right and bottom are inclusive, hence the +1; the centre is then taken back to proxy
        // pixels. E.g. opaque columns 2..9 at scale 6 give cx = 12 / 2 × 6 = 36 and an extent of 8
        // × 6 = 48.
        float cx = (left + right + 1) * 0.5f * scale, cy = (top + bottom + 1) * 0.5f * scale;
        // The square takes the larger extent, capped at the cell's width, and the next two lines
        // clamp it to stay inside the cell.
        int side = Math.Min(cell.Size.X, Math.Max(right - left + 1, bottom - top + 1) * scale);
        int origin = Math.Clamp((int)Math.Round(cx - side / 2f), cell.Position.X, cell.End.X - side);
        int originY = Math.Clamp((int)Math.Round(cy - side / 2f), cell.Position.Y, cell.End.Y - side);
        return new Rect2I(origin, originY, side, side);
    }

    /// <summary>Pushes black behind the canvas wherever the art is opaque, weighted by the art's alpha.</summary>
    private static void UnderSilhouette(Canvas canvas, Image pad, Rect2I cell, int scale)
    {
        if (pad.IsCompressed())
        {
            pad = (Image)pad.Duplicate(false);
            if (pad.Decompress() != Error.Ok)
                return;
        }
        int left0 = cell.Position.X / scale, top0 = cell.Position.Y / scale;
        int right0 = Math.Min(pad.GetWidth(), cell.End.X / scale), bottom0 = Math.Min(pad.GetHeight(), cell.End.Y / scale);
        for (int y = top0; y < bottom0; y++)
        {
            for (int x = left0; x < right0; x++)
            {
                float alpha = pad.GetPixel(x, y).A;
                if (alpha <= 0f)
                    continue;
                // Each source pixel covers a scale × scale block of the canvas.
                for (int dy = 0; dy < scale; dy++)
                {
                    for (int dx = 0; dx < scale; dx++)
                        canvas.Under(x * scale + dx, y * scale + dy, Colors.Black, alpha);
                }
            }
        }
    }

    /// <summary>A copy of an image as uncompressed RGBA8 at the given size, optionally with mipmaps.</summary>
    private static Image ToNormalizedRgba8(Image source, int targetWidth, int targetHeight, bool generateMipmaps)
    {
        Image working = (Image)source.Duplicate(false);
        if (working.IsCompressed())
            working.Decompress();
        working.ClearMipmaps();
        if (working.GetFormat() != Image.Format.Rgba8)
            working.Convert(Image.Format.Rgba8);
        if (working.GetWidth() != targetWidth || working.GetHeight() != targetHeight)
            working.Resize(targetWidth, targetHeight, Image.Interpolation.Cubic);
        if (generateMipmaps)
            working.GenerateMipmaps();
        return working;
    }

    /// <summary>One proxy image: the game's art scaled up where it is shown as is, a clear image for an overlay, else the synthesized glyph tiled across the image — keycaps fitted to the art's own footprint in keyboard mode.</summary>
    private static Image BuildProxyImage(Image pad, string button, GlyphLayer layer, bool backed, Direction arrow, int baseWidth, int baseHeight, int scale, bool keys)
    {
        int width = baseWidth * scale;
        int height = baseHeight * scale;
        // The game's own art is used only in pad mode: the original scaled up, with mipmaps.
        if (!keys && ShowsShipped(button))
            return ToNormalizedRgba8(pad, width, height, generateMipmaps: true);
        // An overlay layer comes back fully transparent whenever the glyph is synthesized.
        if (layer == GlyphLayer.Overlay)
            return new Canvas(width, height).ToImage(true);
        // Footprint and silhouette index the source by proxy coordinates divided by scale, so the
        // source has to be at the base size. Art whose current size differs is resampled to it
        // first.
        Image source = pad.GetWidth() == baseWidth && pad.GetHeight() == baseHeight
            ? pad
            : ToNormalizedRgba8(pad, baseWidth, baseHeight, generateMipmaps: false);
        // Tiles are square, the length of the shorter side, each holding a whole glyph. E.g.
        // 256×128 gives two 128-pixel tiles; 384×256 gives one 256-pixel tile and leaves a
        // 128-pixel strip transparent.
        int tile = Math.Min(width, height);
        string label = keys ? LabelFor?.Invoke(button) ?? button : string.Empty;
        Canvas canvas = new(width, height);
        for (int ty = 0; ty + tile <= height; ty += tile)
        {
            for (int tx = 0; tx + tile <= width; tx += tile)
            {
                Rect2I dst = new(tx, ty, tile, tile);
                if (!keys)
                    DrawPadCell(canvas, dst, button, arrow);
                else
                {
                    // Art with no pixel over the alpha threshold in this tile gets the whole tile.
                    Rect2I footprint = OpaqueFootprint(source, dst, scale) ?? dst;
                    if (!BlitPack(canvas, footprint, KeyPackName(label)))
                        DrawKeycap(canvas, footprint, label, pressed: false);
                }
                // The backing is drawn after the glyph because Under only fills where the glyph
                // leaves alpha, so the black shows around the glyph and never over it.
                if (backed)
                    UnderSilhouette(canvas, source, dst, scale);
            }
        }
        return canvas.ToImage(true);
    }

    /// <summary>Redraws one proxy for the given input mode from its original's current pixels.</summary>
    private static void Draw(Proxy proxy, bool keys)
    {
        // The proxy is drawn from the original's current pixels; with none readable, it keeps its
        // previous image.
        Image pad = SourceImageOf(proxy.Original);
        if (pad == null || pad.IsEmpty())
            return;
        Image normalized = BuildProxyImage(pad, proxy.Button, proxy.Layer, proxy.Backed, proxy.Arrow, proxy.BaseWidth, proxy.BaseHeight, proxy.Scale, keys);
        // The image is published before upload so a lookup of the proxy's pixels matches what is
        // shown.
        RegisterSourceImage(proxy.Texture, normalized);
        Engine_TextureUpload.SetImage(proxy.Texture, normalized);
    }

    /// <summary>The input a button's glyph shows after the player's remap; sticks and the D-pad are not remapped. <paramref name="unbound"/> is set when the remap leaves the button without an input.</summary>
    private static PadInput? PhysicalFor(string button, out bool unbound)
    {
        unbound = false;
        // Sticks and the D-pad skip the remap, as does a name FromGlyphButton doesn't know. Both
        // come back with unbound false.
        if (button is "LS" or "RS" or "DPad" || Engine_PadRemap.FromGlyphButton(button) is not { } input)
            return Engine_PadRemap.FromGlyphButton(button);
        PadInput? shown = Engine_PadRemap.For(GlyphPlayer).Shown(input);
        // A null from the remap means no input triggers this button.
        unbound = shown == null;
        return shown;
    }

    /// <summary>Whether <paramref name="button"/> keeps the game's own art: only in the Xbox style, only while the remap leaves the button on its own input, and only where no pack supplies its cell.</summary>
    private static bool ShowsShipped(string button)
    {
        if (Style != GlyphStyle.Xbox)
            return false;
        PadInput? physical = PhysicalFor(button, out bool unbound);
        // This is true only while the remap leaves the button on its own input. Sticks and the
        // D-pad always pass, since they are not remapped.
        bool pressedByItself = !unbound && physical == Engine_PadRemap.FromGlyphButton(button);
        // ShowsShipped never looks at the input mode; each caller checks keyboard mode itself
        // before using it.
        return pressedByItself && KeepsShippedArt(false, Style, pressedByItself, Engine_UiGlyphPack.Find(PackName, PadPackName(physical, Direction.None)) != null);
    }

    /// <summary>The decision behind <see cref="ShowsShipped"/>, over the values it reads first.</summary>
    internal static bool KeepsShippedArt(bool keys, GlyphStyle style, bool pressedByItself, bool packed)
    {
        return !keys
            && style == GlyphStyle.Xbox
            && pressedByItself && !packed;
    }

    /// <summary>Draws one pad cell: cleared when the remap unbinds the button, else the pack's cell, else a synthesized glyph.</summary>
    private static void DrawPadCell(Canvas canvas, Rect2I cell, string button, Direction arrow)
    {
        PadInput? input = PhysicalFor(button, out bool unbound);
        // An unbound button leaves its cell transparent; no pack art or glyph is drawn.
        if (unbound)
        {
            canvas.Clear(cell);
            return;
        }
        // The pack cell is looked up by the input after remap, so a remapped button shows the art
        // of the input that now triggers it.
        if (BlitPack(canvas, cell, PadPackName(input, arrow)))
            return;
        bool ps5 = PadFamily == ControllerFamily.PlayStation5;
        // Whether the glyph is drawn as a stick comes from the button name LS or RS, not from the
        // input.
        DrawPadGlyph(canvas, cell, new PadGlyph(input, arrow, button == "LS" || button == "RS"), Style, ps5);
    }

    /// <summary>The pack cell name of a pad input, or of the D-pad in the given direction when there is no input.</summary>
    private static string PadPackName(PadInput? input, Direction arrow)
    {
        // Stick clicks and D-pad directions get fixed names. Any other input uses its enum name
        // lowercased, e.g. LB gives lb.
        if (input is { } defined)
            switch (defined)
            {
                case PadInput.L3: return "ls";
                case PadInput.R3: return "rs";
                case PadInput.DpadUp: return "dpad_up";
                case PadInput.DpadDown: return "dpad_down";
                case PadInput.DpadLeft: return "dpad_left";
                case PadInput.DpadRight: return "dpad_right";
            }
        // An unbound D-pad prompt reads as the dpad at large, unlike a face button's.
        string legacy = input is { } named ? named.ToString().ToLowerInvariant() : arrow switch
        {
            Direction.Up => "dpad_up",
            Direction.Down => "dpad_down",
            Direction.Left => "dpad_left",
            Direction.Right => "dpad_right",
            _ => "dpad"
        };
        return legacy;
    }

    /// <summary>A keyboard key's pack cell name: lowercase, without spaces.</summary>
    private static string KeyPackName(string label) => label.Length == 0 ? string.Empty : "key_" + label.Replace(" ", string.Empty).ToLowerInvariant();

    /// <summary>Draws the active pack's art for one cell, fitted and centred; a stick cell falls back to its click cell. Returns false where the pack has nothing, so the caller draws its synthesized art.</summary>
    private static bool BlitPack(Canvas canvas, Rect2I cell, string name)
    {
        // With no pack active, or for an empty name such as one from an empty key label, callers
        // fall back to synthesized art.
        if (PackName.Length == 0 || name.Length == 0)
            return false;
        Image art = Engine_UiGlyphPack.Find(PackName, name)
            ?? ((name is "ls" or "rs") ? Engine_UiGlyphPack.Find(PackName, name == "ls" ? "l3" : "r3") : null);
        if (art == null)
            return false;
        // The cell is cleared first because Blit blends over what is already there.
        canvas.Clear(cell);
        canvas.Blit(art, cell);
        return true;
    }

    /// <summary>A letter-labelled keycap: a rounded square with a rim, the fill darker or lighter by press state, and the key name in the launcher's font.</summary>
    private static void DrawKeycap(Canvas image, Rect2I cell, string label, bool pressed)
    {
        // The cell is cleared even for an empty label, which leaves it transparent.
        image.Clear(cell);
        if (label.Length == 0)
            return;

        // At 128 pixels this gives an inset of 8, a 112-pixel cap, a corner radius of 24.64 and a
        // rim 5.6 pixels wide.
        int inset = Math.Max(1, cell.Size.X / 16);
        Rect2I cap = new(cell.Position + new Vector2I(inset, inset), cell.Size - new Vector2I(inset * 2, inset * 2));
        float radius = Math.Min(cap.Size.X, cap.Size.Y) * 0.22f;
        float stroke = Math.Max(1f, cap.Size.X / 20f);
        for (int y = cap.Position.Y; y < cap.End.Y; y++)
        {
            for (int x = cap.Position.X; x < cap.End.X; x++)
            {
                float distance = RoundedDistance(x + 0.5f, y + 0.5f, cap, radius);
                // Pixels more than half a pixel outside are skipped; those within get partial
                // coverage for an antialiased edge.
                if (distance > 0.5f)
                    continue;
                float coverage = Mathf.Clamp(0.5f - distance, 0f, 1f);
                // The rim is the band within stroke of the edge; inside it, the fill depends on
                // press state.
                Color plate = distance > -stroke ? CapRim : pressed ? CapPressed : CapFill;
                image.Set(x, y, new Color(plate.R, plate.G, plate.B, plate.A * coverage));
            }
        }
        DrawLabel(image, cap, label, CapRim);
    }

    /// <summary>
    /// Signed distance to a rounded rectangle, negative inside. Unlike Canvas.Rounded, it does not
    /// clamp the radius to half the shorter side.
    /// </summary>
    private static float RoundedDistance(float x, float y, Rect2I rect, float radius)
    {
        float cx = rect.Position.X + rect.Size.X / 2f;
        float cy = rect.Position.Y + rect.Size.Y / 2f;
        float qx = Math.Abs(x - cx) - (rect.Size.X / 2f - radius);
        float qy = Math.Abs(y - cy) - (rect.Size.Y / 2f - radius);
        return new Vector2(Math.Max(qx, 0), Math.Max(qy, 0)).Length() + Math.Min(Math.Max(qx, qy), 0) - radius;
    }

    /// <summary>The decoded font atlas's pixels, for the font in <see cref="_atlasFont"/>.</summary>
    private static byte[] _atlas;

    private static int _atlasWidth, _atlasHeight, _atlasStride;
    private static Engine_BitmapFont _atlasFont;

    /// <summary>Decodes a font's atlas once per font, keeping its pixels and bytes per pixel.</summary>
    private static void EnsureFontAtlas(Engine_BitmapFont font)
    {
        // The atlas is decoded once per font object, compared by reference.
        if (!ReferenceEquals(_atlasFont, font))
        {
            _atlasFont = font;
            // _atlas is cleared before decoding, so a font whose atlas fails to decode leaves it
            // null, and no labels are drawn until another font is used.
            _atlas = null;
            Image image = Image.CreateFromData(font.AtlasWidth, font.AtlasHeight, false, Image.Format.RgtcR, Engine_BitmapFontTexture.DecodeAtlasBlocks(font));
            if (!image.IsEmpty())
            {
                image.Decompress();
                // Texel reads only the first channel at this stride, so formats without a known
                // layout are converted to RGBA8 first.
                int bpp = image.GetFormat() switch
                {
                    Image.Format.L8 or Image.Format.R8 => 1,
                    Image.Format.La8 or Image.Format.Rg8 => 2,
                    Image.Format.Rgb8 => 3,
                    Image.Format.Rgba8 => 4,
                    _ => 0
                };
                if (bpp == 0)
                {
                    image.Convert(Image.Format.Rgba8);
                    bpp = 4;
                }
                _atlas = image.GetData();
                _atlasWidth = image.GetWidth();
                _atlasHeight = image.GetHeight();
                _atlasStride = bpp;
            }
        }
    }

    /// <summary>Blits the label centred in the cap, each glyph sampled from the font atlas and tinted.</summary>
    private static void DrawLabel(Canvas image, Rect2I cap, string label, Color colour)
    {
        if (Fonts?.For(Fonts.Contract.NormalSize) is not { } face || label.Length == 0)
            return;
        Engine_BitmapFont font = face.Item1.Font;
        EnsureFontAtlas(font);
        if (_atlas == null)
            return;
        float advance = font.MeasureWidth(label.AsSpan());
        float glyphHeight = font.LineHeight + 1;
        // The label is fitted to 78% of the cap's width and 62% of its height. E.g. a 112-pixel
        // cap, an advance of 20 and a glyph height of 12 give min(4.37, 5.79) = 4.37. Max(1f)
        // guards a zero advance.
        float scale = Math.Min(cap.Size.X * 0.78f / Math.Max(1f, advance), cap.Size.Y * 0.62f / glyphHeight);
        float x = cap.Position.X + (cap.Size.X - advance * scale) / 2f;
        float y = cap.Position.Y + (cap.Size.Y - glyphHeight * scale) / 2f;
        foreach (char c in label)
        {
            BitmapGlyph drawn = font.GetGlyph(c);
            float cellLeft = x + drawn.LeftBearing * scale;
            x = cellLeft + drawn.PostAdvance * scale;
            if (drawn.DrawWidth <= 0)
                continue;
            BlitGlyph(image, drawn, cellLeft, y, drawn.DrawWidth * scale, glyphHeight * scale, colour);
        }
    }

    /// <summary>Draws one glyph from the font atlas into a box, blending the colour in by the atlas's coverage.</summary>
    private static void BlitGlyph(Canvas image, BitmapGlyph glyph, float left, float top, float width, float height, Color colour)
    {
        int left0 = Math.Max(0, (int)Math.Floor(left));
        int right0 = Math.Min(image.Width, (int)Math.Ceiling(left + width));
        int top0 = Math.Max(0, (int)Math.Floor(top));
        int bottom0 = Math.Min(image.Height, (int)Math.Ceiling(top + height));
        int atlasWidth = _atlasWidth;
        int atlasHeight = _atlasHeight;
        for (int y = top0; y < bottom0; y++)
        {
            float v = Mathf.Lerp(glyph.V0, glyph.V1, (y + 0.5f - top) / height);
            for (int x = left0; x < right0; x++)
            {
                // Sample positions are shifted by half a texel so the bilinear filter is centred
                // on texel centres.
                float alpha = Sample(Mathf.Lerp(glyph.U0, glyph.U1, (x + 0.5f - left) / width) * atlasWidth - 0.5f, v * atlasHeight - 0.5f);
                if (alpha <= 0.01f)
                    continue;
                Color under = image.Get(x, y);
                Color blended = under.Lerp(colour, alpha);
                // Alpha takes the larger of what was there and the glyph's coverage, so a label
                // never thins an opaque cap beneath it.
                blended.A = Math.Max(under.A, alpha);
                image.Set(x, y, blended);
            }
        }
    }

    /// <summary>The atlas's coverage at a point, bilinearly filtered.</summary>
    private static float Sample(float x, float y)
    {
        int x0 = (int)Math.Floor(x);
        int y0 = (int)Math.Floor(y);
        float fx = x - x0;
        float fy = y - y0;
        float topLeft = Texel(x0, y0);
        float topRight = Texel(x0 + 1, y0);
        float bottomLeft = Texel(x0, y0 + 1);
        float bottomRight = Texel(x0 + 1, y0 + 1);
        return Mathf.Lerp(Mathf.Lerp(topLeft, topRight, fx), Mathf.Lerp(bottomLeft, bottomRight, fx), fy);
    }

    /// <summary>The atlas's first channel at a texel, or zero outside it.</summary>
    private static float Texel(int x, int y)
    {
        // Reads outside the atlas return zero, so glyphs at its edge fade out rather than reading
        // past the buffer.
        if (x >= 0 && y >= 0 && x < _atlasWidth && y < _atlasHeight)
            return (float)(_atlas[(y * _atlasWidth + x) * _atlasStride] / 255d);
        return 0f;
    }

    /// <summary>Draws a synthesized pad glyph: a stick, the D-pad, a face button, a shoulder or trigger plate, or a labelled pill for anything else.</summary>
    private static void DrawPadGlyph(Canvas canvas, Rect2I cell, PadGlyph glyph, GlyphStyle style, bool ps5)
    {
        canvas.Clear(cell);
        float side = Math.Min(cell.Size.X, cell.Size.Y);
        float cx = cell.Position.X + cell.Size.X / 2f;
        float cy = cell.Position.Y + cell.Size.Y / 2f;
        float radius = side * 0.44f;
        if (glyph.Stick)
        {
            DrawStick(canvas, cx, cy, radius, glyph, style);
            return;
        }
        // No input, or a D-pad direction, draws the cross. The lit arrow comes from the input,
        // else from the glyph.
        if (glyph.Input is not { } input || input is PadInput.DpadUp or PadInput.DpadDown or PadInput.DpadLeft or PadInput.DpadRight)
        {
            Direction lit = glyph.Input switch
            {
                PadInput.DpadUp => Direction.Up,
                PadInput.DpadDown => Direction.Down,
                PadInput.DpadLeft => Direction.Left,
                PadInput.DpadRight => Direction.Right,
                _ => glyph.Arrow
            };
            DrawDpad(canvas, cx, cy, radius, lit);
            return;
        }
        switch (input)
        {
            case PadInput.A:
            case PadInput.B:
            case PadInput.X:
            case PadInput.Y:
                DrawFace(canvas, cx, cy, radius, input, style);
                return;
            case PadInput.LB:
            case PadInput.RB:
            case PadInput.LT:
            case PadInput.RT:
            {
                bool trigger = Engine_PadRemap.IsTrigger(input);
                float width = side * 0.86f;
                // At 128 pixels a bumper plate is about 110×64 and a trigger plate about 110×92.
                float height = side * (trigger ? 0.72f : 0.5f);
                Rect2 plate = new(cx - width / 2f, cy - height / 2f, width, height);
                canvas.FillRounded(plate, height * (trigger ? 0.42f : 0.5f), PlateFill);
                canvas.StrokeRounded(plate, height * (trigger ? 0.42f : 0.5f), Math.Max(1f, side / 28f), PlateRim);
                DrawText(canvas, plate.Grow(-side * 0.08f), Engine_ControllerFamily.Label(style, input, ps5), Lettering);
                return;
            }
            // L3 or R3 without the stick flag is still drawn as a stick, labelled for the style.
            case PadInput.L3:
            case PadInput.R3:
                DrawStick(canvas, cx, cy, radius, glyph, style);
                return;
            default:
            {
                float width = side * 0.9f;
                float height = side * 0.46f;
                Rect2 pill = new(cx - width / 2f, cy - height / 2f, width, height);
                canvas.FillRounded(pill, height / 2f, PlateFill);
                canvas.StrokeRounded(pill, height / 2f, Math.Max(1f, side / 28f), PlateRim);
                DrawText(canvas, pill.Grow(-side * 0.07f), Engine_ControllerFamily.Label(style, input, ps5), Lettering);
                return;
            }
        }
    }

    /// <summary>A face button: PlayStation symbols, Switch letters on a neutral rim, or Xbox letters in the button's colour.</summary>
    private static void DrawFace(Canvas canvas, float cx, float cy, float r, PadInput input, GlyphStyle style)
    {
        canvas.FillCircle(cx, cy, r, PlateFill);
        float rim = Math.Max(1f, r / 14f);
        switch (style)
        {
            case GlyphStyle.PlayStation:
            {
                // Inks are chosen by Xbox position: A is cross, B is circle, X is square, and
                // anything else is triangle.
                Color ink = input switch
                {
                    PadInput.A => PsCross,
                    PadInput.B => PsCircle,
                    PadInput.X => PsSquare,
                    _ => PsTriangle
                };
                // The rim is centred half its width inside r, so its outer edge meets the plate's.
                canvas.StrokeCircle(cx, cy, r - rim / 2f, rim, ink with { A = 0.55f });
                float reach = r * 0.48f;
                float stroke = Math.Max(1.5f, r * 0.13f);
                switch (input)
                {
                    case PadInput.A:
                        canvas.Line(cx - reach, cy - reach, cx + reach, cy + reach, stroke, ink);
                        canvas.Line(cx - reach, cy + reach, cx + reach, cy - reach, stroke, ink);
                        return;
                    case PadInput.B:
                        canvas.StrokeCircle(cx, cy, reach, stroke, ink);
                        return;
                    case PadInput.X:
                        canvas.StrokeRounded(new Rect2(cx - reach, cy - reach, reach * 2f, reach * 2f), stroke * 0.3f, stroke, ink);
                        return;
                    default:
                    {
                        float apex = cy - reach * 1.05f;
                        float baseY = cy + reach * 0.75f;
                        float half = reach * 1.05f;
                        canvas.Line(cx, apex, cx + half, baseY, stroke, ink);
                        canvas.Line(cx + half, baseY, cx - half, baseY, stroke, ink);
                        canvas.Line(cx - half, baseY, cx, apex, stroke, ink);
                        return;
                    }
                }
            }
            case GlyphStyle.Switch:
                canvas.StrokeCircle(cx, cy, r - rim / 2f, rim, PlateRim);
                DrawText(canvas, Square(cx, cy, r * 1.2f), Engine_ControllerFamily.Label(style, input, false), Lettering);
                return;
            default:
            {
                Color ink = input switch
                {
                    PadInput.A => XboxA,
                    PadInput.B => XboxB,
                    PadInput.X => XboxX,
                    _ => XboxY
                };
                canvas.StrokeCircle(cx, cy, r - rim / 2f, rim, ink);
                DrawText(canvas, Square(cx, cy, r * 1.2f), Engine_ControllerFamily.Label(style, input, false), ink);
                return;
            }
        }
    }

    /// <summary>A stick: a ringed disc with its letter, and a lit arrow when the glyph points somewhere.</summary>
    private static void DrawStick(Canvas canvas, float cx, float cy, float r, PadGlyph glyph, GlyphStyle style)
    {
        canvas.FillCircle(cx, cy, r, PlateFill);
        canvas.StrokeCircle(cx, cy, r - Math.Max(0.5f, r / 28f), Math.Max(1f, r / 14f), PlateRim);
        canvas.StrokeCircle(cx, cy, r * 0.62f, Math.Max(1f, r / 20f), PlateRim with { A = 0.5f });
        bool left = glyph.Input == PadInput.L3;
        // A stick cell is labelled L only for L3; any other input gives R.
        string label = glyph.Stick ? (left ? "L" : "R") : Engine_ControllerFamily.Label(style, glyph.Input ?? PadInput.L3, false);
        DrawText(canvas, Square(cx, cy, r * 0.95f), label, Lettering);
        if (glyph.Arrow != Direction.None)
            Arrow(canvas, cx, cy, r * 0.82f, r * 0.22f, glyph.Arrow, Lit);
    }

    /// <summary>The D-pad cross, with one direction lit when given.</summary>
    private static void DrawDpad(Canvas canvas, float cx, float cy, float r, Direction lit)
    {
        float arm = r * 0.62f;
        float reach = r * 0.98f;
        Rect2 vertical = new(cx - arm / 2f, cy - reach, arm, reach * 2f);
        Rect2 horizontal = new(cx - reach, cy - arm / 2f, reach * 2f, arm);
        float stroke = Math.Max(1f, r / 16f);
        canvas.FillRounded(vertical, arm * 0.2f, PlateFill);
        canvas.FillRounded(horizontal, arm * 0.2f, PlateFill);
        canvas.StrokeRounded(vertical, arm * 0.2f, stroke, PlateRim);
        canvas.StrokeRounded(horizontal, arm * 0.2f, stroke, PlateRim);
        // The centre is refilled, inset by the rim width, to cover where the two arms' rims cross,
        // so the cross reads as one shape.
        canvas.FillRounded(new Rect2(cx - arm / 2f + stroke, cy - arm / 2f + stroke, arm - stroke * 2f, arm - stroke * 2f), 0f, PlateFill);
        if (lit != Direction.None)
            Arrow(canvas, cx, cy, reach * 0.62f, arm * 0.36f, lit, Lit);
    }

    /// <summary>A filled arrowhead pointing <paramref name="towards"/>, its tip <paramref name="reach"/> from the centre.</summary>
    private static void Arrow(Canvas canvas, float cx, float cy, float reach, float size, Direction towards, Color colour)
    {
        (float dx, float dy) = towards switch
        {
            Direction.Up => (0f, -1f),
            Direction.Down => (0f, 1f),
            Direction.Left => (-1f, 0f),
            _ => (1f, 0f)
        };
        float tipX = cx + dx * reach;
        float tipY = cy + dy * reach;
        // The base sits 1.4 × size behind the tip and spreads size to each side, so the arrowhead
        // is 2 × size wide. Anything but Up, Down or Left points right, so callers check for None
        // first.
        float baseX = tipX - dx * size * 1.4f;
        float baseY = tipY - dy * size * 1.4f;
        canvas.FillTriangle(tipX, tipY, baseX + dy * size, baseY - dx * size, baseX - dy * size, baseY + dx * size, colour);
    }

    private static Rect2 Square(float cx, float cy, float side) => new(cx - side / 2f, cy - side / 2f, side, side);

    private static void DrawText(Canvas canvas, Rect2 box, string label, Color colour)
    {
        DrawLabel(canvas, new Rect2I((int)box.Position.X, (int)box.Position.Y, (int)box.Size.X, (int)box.Size.Y), label, colour);
    }

    /// <summary>A game texture replaced by a redrawn glyph, with what it takes to redraw it.</summary>
    private sealed class Proxy
    {
        public required ImageTexture Texture;
        public required Texture2D Original;
        public required string Button;
        public required int BaseWidth;
        public required int BaseHeight;
        public required int Scale;
        public GlyphLayer Layer;
        public bool Backed;
        public Direction Arrow;

        /// <summary>
        /// Proxy size in pixels, e.g. 24 × 6 = 144.
        /// </summary>
        public int Width => BaseWidth * Scale;

        public int Height => BaseHeight * Scale;
    }

    /// <summary>An RGBA8 pixel buffer with antialiased shape drawing.</summary>
    internal sealed class Canvas
    {
        /// <summary>
        /// Straight (not premultiplied) RGBA8, rows top to bottom, four bytes a pixel. Get and Set
        /// do no bounds checks; Blend and Under clip.
        /// </summary>
        public readonly int Width;
        public readonly int Height;
        public readonly byte[] Data;

        public Canvas(int width, int height)
        {
            Width = width;
            Height = height;
            // The buffer is zero-filled, so a new canvas starts fully transparent.
            Data = new byte[width * height * 4];
        }

        public Color Get(int x, int y)
        {
            int index = (y * Width + x) * 4;
            return new Color((float)(Data[index] / 255d), (float)(Data[index + 1] / 255d), (float)(Data[index + 2] / 255d), (float)(Data[index + 3] / 255d));
        }

        public void Set(int x, int y, Color colour)
        {
            int index = (y * Width + x) * 4;
            Data[index] = Channel(colour.R);
            Data[index + 1] = Channel(colour.G);
            Data[index + 2] = Channel(colour.B);
            Data[index + 3] = Channel(colour.A);
        }

        /// <summary>Clears a rectangle to transparent, clipped to the canvas.</summary>
        public void Clear(Rect2I cell)
        {
            int left = Math.Max(0, cell.Position.X);
            int right = Math.Min(Width, cell.End.X);
            int top = Math.Max(0, cell.Position.Y);
            int bottom = Math.Min(Height, cell.End.Y);
            for (int y = top; y < bottom; y++)
                Array.Clear(Data, (y * Width + left) * 4, Math.Max(0, right - left) * 4);
        }

        public Image ToImage(bool mipmaps)
        {
            Image image = Image.CreateFromData(Width, Height, false, Image.Format.Rgba8, Data);
            if (mipmaps)
                image.GenerateMipmaps();
            return image;
        }

        /// <summary>Blends a colour over a pixel.</summary>
        public void Blend(int x, int y, Color colour, float coverage)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height || coverage <= 0f)
                return;
            float alpha = colour.A * Math.Min(1f, coverage);
            Color under = Get(x, y);
            float outAlpha = alpha + under.A * (1f - alpha);
            if (outAlpha <= 0f)
                return;
            // Source-over in straight alpha: colours are weighted by their alphas and divided by
            // the result's alpha.
            Set(x, y, new Color(
                (colour.R * alpha + under.R * under.A * (1f - alpha)) / outAlpha,
                (colour.G * alpha + under.G * under.A * (1f - alpha)) / outAlpha,
                (colour.B * alpha + under.B * under.A * (1f - alpha)) / outAlpha,
                outAlpha));
        }

        /// <summary>Blends a colour beneath a pixel.</summary>
        public void Under(int x, int y, Color colour, float coverage)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height || coverage <= 0f)
                return;
            float alpha = colour.A * Math.Min(1f, coverage);
            Color over = Get(x, y);
            // The same blend with the roles swapped, so the existing pixel stays on top.
            float outAlpha = over.A + alpha * (1f - over.A);
            if (outAlpha <= 0f)
                return;
            Set(x, y, new Color(
                (over.R * over.A + colour.R * alpha * (1f - over.A)) / outAlpha,
                (over.G * over.A + colour.G * alpha * (1f - over.A)) / outAlpha,
                (over.B * over.A + colour.B * alpha * (1f - over.A)) / outAlpha,
                outAlpha));
        }

        /// <summary>Blends a colour over every pixel of a box by a signed distance field's half-pixel coverage.</summary>
        private void Fill(float x0, float y0, float x1, float y1, Func<float, float, float> distance, Color colour)
        {
            // One pixel of slack on each side catches antialiased edge pixels the box would miss.
            int left = Math.Max(0, (int)Math.Floor(x0) - 1);
            int right = Math.Min(Width, (int)Math.Ceiling(x1) + 1);
            int top = Math.Max(0, (int)Math.Floor(y0) - 1);
            int bottom = Math.Min(Height, (int)Math.Ceiling(y1) + 1);
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    float d = distance(x + 0.5f, y + 0.5f);
                    if (d < 0.5f)
                        Blend(x, y, colour, Mathf.Clamp(0.5f - d, 0f, 1f));
                }
            }
        }

        public void FillCircle(float cx, float cy, float r, Color colour)
        {
            Fill(cx - r, cy - r, cx + r, cy + r, (x, y) => new Vector2(x - cx, y - cy).Length() - r, colour);
        }

        /// <summary>A filled circle blended beneath what is already drawn.</summary>
        public void UnderCircle(float cx, float cy, float r, Color colour)
        {
            int left = Math.Max(0, (int)Math.Floor(cx - r) - 1);
            int right = Math.Min(Width, (int)Math.Ceiling(cx + r) + 1);
            int top = Math.Max(0, (int)Math.Floor(cy - r) - 1);
            int bottom = Math.Min(Height, (int)Math.Ceiling(cy + r) + 1);
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    float coverage = Mathf.Clamp(0.5f - (new Vector2(x + 0.5f - cx, y + 0.5f - cy).Length() - r), 0f, 1f);
                    if (coverage <= 0f)
                        continue;
                    float alpha = colour.A * coverage;
                    Color over = Get(x, y);
                    float outAlpha = over.A + alpha * (1f - over.A);
                    if (outAlpha <= 0f)
                        continue;
                    Set(x, y, new Color(
                        (over.R * over.A + colour.R * alpha * (1f - over.A)) / outAlpha,
                        (over.G * over.A + colour.G * alpha * (1f - over.A)) / outAlpha,
                        (over.B * over.A + colour.B * alpha * (1f - over.A)) / outAlpha,
                        outAlpha));
                }
            }
        }

        public void StrokeCircle(float cx, float cy, float r, float width, Color colour)
        {
            // The band is centred on r, half the width on each side.
            Fill(cx - r - width, cy - r - width, cx + r + width, cy + r + width,
                (x, y) => Math.Abs(new Vector2(x - cx, y - cy).Length() - r) - width / 2f, colour);
        }

        public void FillRounded(Rect2 rect, float radius, Color colour)
        {
            Fill(rect.Position.X, rect.Position.Y, rect.End.X, rect.End.Y, (x, y) => Rounded(x, y, rect, radius), colour);
        }

        /// <summary>A rounded rectangle's outline, drawn inside its edge.</summary>
        public void StrokeRounded(Rect2 rect, float radius, float width, Color colour)
        {
            // The distance is zero or less only from -width to 0, so the band lies inside the
            // edge.
            Fill(rect.Position.X, rect.Position.Y, rect.End.X, rect.End.Y,
                (x, y) => Math.Abs(Rounded(x, y, rect, radius) + width / 2f) - width / 2f, colour);
        }

        public void Line(float ax, float ay, float bx, float by, float width, Color colour)
        {
            Vector2 start = new(ax, ay);
            Vector2 along = new Vector2(bx, by) - start;
            // Coinciding ends would divide by zero; the floor turns such a line into a dot of the
            // given width.
            float length2 = Math.Max(1e-6f, along.LengthSquared());
            float margin = width;
            Fill(Math.Min(ax, bx) - margin, Math.Min(ay, by) - margin, Math.Max(ax, bx) + margin, Math.Max(ay, by) + margin, (x, y) =>
            {
                Vector2 offset = new Vector2(x, y) - start;
                float t = Mathf.Clamp(offset.Dot(along) / length2, 0f, 1f);
                return (offset - along * t).Length() - width / 2f;
            }, colour);
        }

        public void FillTriangle(float ax, float ay, float bx, float by, float cx, float cy, Color colour)
        {
            // The winding sign makes every edge distance positive outside, whichever way the
            // corners run. The largest of the three is exact along the edges and an under-estimate
            // near corners.
            float sign = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax) < 0f ? -1f : 1f;

            float Edge(float px, float py, float x0, float y0, float x1, float y1)
            {
                Vector2 edge = new(x1 - x0, y1 - y0);
                float length = Math.Max(1e-6f, edge.Length());
                return sign * ((px - x0) * edge.Y - (py - y0) * edge.X) / length;
            }

            Fill(Math.Min(ax, Math.Min(bx, cx)), Math.Min(ay, Math.Min(by, cy)), Math.Max(ax, Math.Max(bx, cx)), Math.Max(ay, Math.Max(by, cy)),
                (x, y) => Math.Max(Edge(x, y, ax, ay, bx, by), Math.Max(Edge(x, y, bx, by, cx, cy), Edge(x, y, cx, cy, ax, ay))), colour);
        }

        /// <summary>Draws RGBA8 art scaled to fit the cell and centred, blended over what is there.</summary>
        public void Blit(Image art, Rect2I cell)
        {
            int artWidth = art.GetWidth();
            int artHeight = art.GetHeight();
            if (artWidth <= 0 || artHeight <= 0 || cell.Size.X <= 0 || cell.Size.Y <= 0)
                return;
            // The fit scale keeps the art's aspect and centres it, e.g. 64×32 art in a 128 cell
            // becomes 128×64, 32 pixels from the top.
            float scale = Math.Min((float)cell.Size.X / artWidth, (float)cell.Size.Y / artHeight);
            int width = Math.Max(1, (int)Math.Round(artWidth * scale));
            int height = Math.Max(1, (int)Math.Round(artHeight * scale));
            Image sized = art;
            if (width != artWidth || height != artHeight)
            {
                sized = (Image)art.Duplicate(false);
                sized.Resize(width, height, Image.Interpolation.Lanczos);
            }
            byte[] pixels = sized.GetData();
            int left = cell.Position.X + (cell.Size.X - width) / 2;
            int top = cell.Position.Y + (cell.Size.Y - height) / 2;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = (y * width + x) * 4;
                    // The loop stops if the data is shorter than four bytes a pixel, as happens
                    // with art not in RGBA8.
                    if (index + 3 >= pixels.Length)
                        return;
                    // The colour is passed at full alpha with the art's alpha as coverage, so
                    // Blend weights it once.
                    Blend(left + x, top + y, new Color(pixels[index] / 255f, pixels[index + 1] / 255f, pixels[index + 2] / 255f, 1f), pixels[index + 3] / 255f);
                }
            }
        }

        private static float Rounded(float x, float y, Rect2 rect, float radius)
        {
            float cx = rect.Position.X + rect.Size.X / 2f;
            float cy = rect.Position.Y + rect.Size.Y / 2f;
            // The radius is clamped to half the shorter side, so a pill's radius of height / 2
            // stays valid.
            radius = Math.Min(radius, Math.Min(rect.Size.X, rect.Size.Y) / 2f);
            float qx = Math.Abs(x - cx) - (rect.Size.X / 2f - radius);
            float qy = Math.Abs(y - cy) - (rect.Size.Y / 2f - radius);
            return new Vector2(Math.Max(qx, 0f), Math.Max(qy, 0f)).Length() + Math.Min(Math.Max(qx, qy), 0f) - radius;
        }

        /// <summary>
        /// Truncates, so 0.5 becomes 127.
        /// </summary>
        private static byte Channel(float c) => (byte)Math.Clamp(c * 255d, 0d, 255d);
    }

    /// <summary>What a synthesized pad glyph shows: the input, a lit direction, and whether it is drawn as a stick.</summary>
    private readonly record struct PadGlyph(PadInput? Input, Direction Arrow, bool Stick);

    /// <summary>
    /// None means no arrow.
    /// </summary>
    private enum Direction
    {
        None,
        Up,
        Down,
        Left,
        Right
    }

    /// <summary>Whole button, or an overlay drawn over it, which stays clear wherever the glyph is redrawn.</summary>
    public enum GlyphLayer
    {
        Whole,
        /// <summary>An overlay on the button's art; transparent in a redrawn glyph.</summary>
        Overlay
    }
}
