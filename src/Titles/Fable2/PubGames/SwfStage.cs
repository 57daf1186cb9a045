using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

public readonly record struct SwfGlyphPlacement(int GlyphIndex, float X, float Y);

/// <summary>
/// The display list of a flash scene: shapes placed at depths, traversed in depth order to draw.
/// </summary>
public sealed class SwfStage
{
    /// <summary>
    /// Document and host bitmap ids are cached apart because the same number can mean a different
    /// image in each.
    /// </summary>
    readonly Dictionary<int, SwfBitmapSampler> _embedded = new();
    readonly Dictionary<int, SwfBitmapSampler> _host = new();

    public SwfStage(SwfDocument document, SwfRect frameSize, Func<int, Image> hostResolver = null)
    {
        Document = document;
        FrameSize = frameSize;
        HostResolver = hostResolver;
        // The root has character id -1, so DrawClip hands it the parent transform unchanged.
        Root = new SwfClip(this, null, -1, 0, "_root");
        BuildRoot();
    }

    public SwfDocument Document { get; }
    public SwfRect FrameSize { get; }

    /// <summary>Maps a host (_global) bitmap id to image content, for emblems and similar art.</summary>
    public Func<int, Image> HostResolver { get; set; }

    public PubGameFonts Fonts { get; set; }
    public SwfClip Root { get; }

    /// <summary>Bounds how many clips one render may draw, against runaway exports.</summary>
    public int MaxDrawCalls { get; set; } = 20000;

    /// <summary>Bounds nesting of sprites drawn through sprites, against runaway exports.</summary>
    public int MaxDepth { get; set; } = 12;

    /// <summary>The scene's display list is the root timeline's placements on frame 1.</summary>
    void BuildRoot()
    {
        if (Document.RootFrames.Count == 0)
        {
            return;
        }
        // Placements with a negative character id carry no character to attach.
        foreach (var place in Document.RootFrames[0].Places)
        {
            if (place.CharacterId >= 0)
            {
                Root.AttachPlaced(place);
            }
        }
    }

    /// <summary>Advances the whole timeline one movie frame.</summary>
    public void Advance() => Root.Advance();

    /// <summary>Rasterises the current display list to an image, fitting the frame rectangle.</summary>
    /// <param name="supersample">
    /// Factor, clamped to 1 through 4, the canvas is oversampled by before it is resized down to the
    /// requested size, which softens the fill edges.
    /// </param>
    /// <remarks>
    /// The canvas is centred on the frame rectangle and scaled uniformly, so a movie drawn at a
    /// different size than it was authored at is contained rather than stretched.
    /// </remarks>
    public Image Render(int width, int height, Color background, int supersample = 1)
    {
        var scale = Mathf.Clamp(supersample, 1, 4);
        var canvasWidth = width * scale;
        var canvasHeight = height * scale;
        var canvas = new SwfCanvas(canvasWidth, canvasHeight, background);
        // Uniform containment with no upscaling cap: a movie smaller than its rectangle is scaled up to fit.
        var extentWidth = Mathf.Max(FrameSize.Width, 1);
        // The floor of 1 keeps a zero-sized frame from dividing by zero in the fit below.
        var extentHeight = Mathf.Max(FrameSize.Height, 1);
        var fit = Mathf.Min(canvasWidth / extentWidth, canvasHeight / extentHeight);
        // The offset halves the leftover margin on each axis, then shifts by the frame's minimum
        // corner so that corner lands at the margin.
        var canvasToClip = new Transform2D(new Vector2(fit, 0), new Vector2(0, fit),
            new Vector2((canvasWidth - extentWidth * fit) * 0.5f - FrameSize.XMin * fit,
                (canvasHeight - extentHeight * fit) * 0.5f - FrameSize.YMin * fit));
        // One budget is shared by the whole tree through ref. Only shape and text draws spend it;
        // sprite nodes themselves cost nothing.
        var budget = MaxDrawCalls;
        DrawClip(Root, canvasToClip, SwfColorTransform.Identity, canvas, 0, ref budget);
        var image = canvas.ToImage();
        if (scale > 1)
        {
            // At scale 1 the canvas is already the requested size, so no resampling happens.
            image.Resize(width, height, Image.Interpolation.Lanczos);
        }
        return image;
    }

    void DrawClip(SwfClip clip, Transform2D parent, SwfColorTransform colour, SwfCanvas canvas, int depth,
        ref int budget)
    {
        // Depths 0 through MaxDepth are drawn. Anything deeper is dropped with its whole subtree.
        if (!clip.Visible || budget <= 0 || depth > MaxDepth)
        {
            return;
        }
        var local = clip.CharacterId < 0 ? parent : parent * clip.LocalTransform();
        var tint = SwfComposer.Combine(colour, clip.Tint);
        // Alpha is a percentage folded into the inherited multiplier: 50 halves it.
        if (clip.Alpha < 100f)
        {
            var inherited = tint;
            inherited.AlphaMultiply *= clip.Alpha / 100f;
            tint = inherited;
        }
        // A fully transparent clip skips its children too, since they would inherit the zero
        // alpha.
        if (tint.AlphaMultiply <= 0f && tint.AlphaAdd <= 0f)
        {
            return;
        }

        // A shape needs both its style record and its geometry. If it has both, it is drawn in
        // preference to an edit text with the same id.
        if (Document.Shapes.TryGetValue(clip.CharacterId, out var shape)
            && Document.Geometry.TryGetValue(clip.CharacterId, out var geometry))
        {
            budget--;
            SwfRasterizer.DrawInto(canvas, shape, geometry, local, tint, Embedded, Host);
            return;
        }

        if (Document.EditTexts.TryGetValue(clip.CharacterId, out var field))
        {
            budget--;
            var content = clip.Text.Length > 0 ? clip.Text : field.InitialText;
            // Fonts supplied through Fonts take precedence over fonts embedded in the document.
            var font = Fonts?.Resolve(field.FontId) ?? Document.Fonts.GetValueOrDefault(field.FontId);
            if (content.Length > 0 && font != null && font.Glyphs.Count > 0)
            {
                SwfTextRenderer.Draw(canvas, field, font, content, local, tint);
            }
            return;
        }

        // A reference to another sprite: its children are drawn through this placement's transform.
        foreach (var child in clip.Children.Values)
        {
            DrawClip(child, local, tint, canvas, depth + 1, ref budget);
        }
    }

    /// <summary>Exposes the sampler for a bitmap embedded in the document.</summary>
    public SwfBitmapSampler EmbeddedSampler(int id) => Embedded(id);

    /// <summary>Exposes the sampler for a host (_global) bitmap id, resolved through the host resolver.</summary>
    public SwfBitmapSampler HostSampler(int id) => Host(id);

    SwfBitmapSampler Embedded(int id) => Lookup(_embedded, id,
        () => Document.Bitmaps.GetValueOrDefault(id));

    SwfBitmapSampler Host(int id) => Lookup(_host, id, () => HostResolver?.Invoke(id));

    static SwfBitmapSampler Lookup(Dictionary<int, SwfBitmapSampler> cache, int id,
        Func<Image> load)
    {
        if (cache.TryGetValue(id, out var cached))
        {
            return cached;
        }
        var image = load();
        // A null entry is cached too, so a missing reference is not re-resolved on every frame.
        var sampler = image == null ? null : new SwfBitmapSampler(image);
        cache[id] = sampler;
        return sampler;
    }
}
