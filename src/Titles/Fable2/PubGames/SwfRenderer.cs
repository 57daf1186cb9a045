/*
 * SwfComposer paints SWF characters into a SwfCanvas in software, either the root timeline at a
 * frame or a single character fitted to the output. Both entry points render at the output size
 * times a clamped supersample factor. They map content with a uniform scale centred in the canvas,
 * then convert the canvas and resize it with Lanczos. Draw recurses through characters: shapes go
 * to SwfRasterizer, while sprites descend into their first-frame placements with composed matrices
 * and colour transforms. Recursion is bounded by MaxDepth, a shared draw budget and a per-path set
 * that skips a character already being drawn. SamplerCache builds bitmap samplers on demand for
 * one render.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

public sealed class SwfComposeOptions
{
    public int Width { get; init; } = 512;
    public int Height { get; init; } = 512;
    public Color Background { get; init; } = new(0f, 0f, 0f, 0f);
    /// <summary>
    /// Draw stops once the nesting depth exceeds this value, so 12 permits levels 0 through 12.
    /// </summary>
    public int MaxDepth { get; init; } = 12;
    /// <summary>
    /// The budget counts rasterized shapes per render; sprites do not consume it.
    /// </summary>
    public int MaxDrawCalls { get; init; } = 20000;
    /// <summary>Render scale factor (clamped to 1–4); the result is downsampled
    /// to the requested size.</summary>
    public int Supersample { get; init; } = 2;
    /// <summary>Resolves host-provided bitmaps by id.</summary>
    public Func<int, Godot.Image>? HostBitmapResolver { get; init; }
}

/// <summary>
/// Deterministic software composer for SWF movies. Sprites are painted from their first frame,
/// with cumulative transforms and colour transforms between clips.
/// </summary>
public static class SwfComposer
{
    /// <summary>
    /// Each call gets its own cache and path set.
    /// </summary>
    public static Rect2 MeasureCharacter(SwfDocument document, int characterId, int depth = 0) =>
        Measure(document, characterId, depth, new Dictionary<int, Rect2>(), new HashSet<int>());

    private static Rect2 Measure(
        SwfDocument document,
        int characterId,
        int depth,
        Dictionary<int, Rect2> cache,
        HashSet<int> active)
    {
        // A character deeper than 8 levels, or one already being measured on this path, yields an
        // empty rect that the caller skips.
        if (depth > 8 || !active.Add(characterId)) return default;
        // The path entry added just above is removed before returning the cached rect.
        if (cache.TryGetValue(characterId, out var cached)) { active.Remove(characterId); return cached; }

        if (document.Shapes.TryGetValue(characterId, out var shape))
        {
            var local = new Rect2(shape.Bounds.XMin, shape.Bounds.YMin,
                Mathf.Max(shape.Bounds.Width, 1), Mathf.Max(shape.Bounds.Height, 1));
            cache[characterId] = local;
            active.Remove(characterId);
            return local;
        }
        if (!document.Sprites.TryGetValue(characterId, out var sprite))
        { active.Remove(characterId); return default; }

        // The bounds are the union of the children's rects, each moved by its placement matrix. If
        // no child measures, the sprite caches and returns an empty rect.
        var hasValue = false;
        var bounds = default(Rect2);
        foreach (var place in FlattenFirstFrame(sprite))
        {
            if (place.CharacterId < 0) continue;
            var child = Measure(document, place.CharacterId, depth + 1, cache, active);
            if (child.Size == Vector2.Zero) continue;
            var transform = place.HasMatrix ? ToTransform(place.Matrix) : Transform2D.Identity;
            var transformed = TransformRect(transform, child);
            bounds = hasValue ? bounds.Merge(transformed) : transformed;
            hasValue = true;
        }
        cache[characterId] = bounds;
        active.Remove(characterId);
        return bounds;
    }

    public static Image RenderStage(
        SwfDocument document,
        SwfRect stage,
        SwfComposeOptions options,
        int frameIndex = 0)
    {
        // For example, 512×512 with supersample 2 renders at 1024×1024 and is downsampled at the
        // end.
        var scale = Mathf.Clamp(options.Supersample, 1, 4);
        var width = options.Width * scale;
        var height = options.Height * scale;
        var canvas = new SwfCanvas(width, height, options.Background);
        // The stage size is floored at 1 so the divisions below cannot divide by zero.
        var stageWidth = Mathf.Max(stage.Width, 1f);
        var stageHeight = Mathf.Max(stage.Height, 1f);
        // The uniform fit keeps the aspect ratio and splits the spare space evenly. A stage 11000
        // by 8000 on a 1024 canvas gives a scale of about 0.0931 and a height of about 745, so it
        // is offset about 140 vertically. XMin and YMin are subtracted so the stage corner lands
        // on that offset.
        var uniform = Mathf.Min(width / stageWidth, height / stageHeight);
        var stageTransform = new Transform2D(
            new Vector2(uniform, 0f),
            new Vector2(0f, uniform),
            new Vector2(
                (width - stageWidth * uniform) * 0.5f - stage.XMin * uniform,
                (height - stageHeight * uniform) * 0.5f - stage.YMin * uniform));
        var samplers = new SamplerCache(document, options);
        var budget = options.MaxDrawCalls;

        // Replay the main timeline's control tags up to the requested frame.
        var display = new SortedDictionary<int, SwfPlaceObject>();
        // frameIndex is 0-based and inclusive, and indexes past the end stop at the last root
        // frame. Each place replaces the entry at its depth whole, moves included.
        for (var i = 0; i <= frameIndex && i < document.RootFrames.Count; i++)
        {
            foreach (var depth in document.RootFrames[i].Removes) display.Remove(depth);
            foreach (var place in document.RootFrames[i].Places) display[place.Depth] = place;
        }
        // Entries are drawn in ascending depth so higher depths paint over lower ones. Each root
        // entry gets a fresh path set, but all share one budget.
        foreach (var place in display.Values)
        {
            if (place.CharacterId < 0) continue;
            // The placement matrix is applied to points first, then the stage mapping.
            var transform = place.HasMatrix ? stageTransform * ToTransform(place.Matrix) : stageTransform;
            var colour = place.HasColorTransform ? place.ColorTransform : SwfColorTransform.Identity;
            Draw(document, place.CharacterId, transform, colour, canvas, options, 0, ref budget,
                new HashSet<int>(), samplers);
        }
        var image = canvas.ToImage();
        if (scale > 1)
            image.Resize(options.Width, options.Height, Image.Interpolation.Lanczos);
        return image;
    }

    public static Image RenderCharacter(SwfDocument document, int characterId, SwfComposeOptions options)
    {
        var scale = Mathf.Clamp(options.Supersample, 1, 4);
        var width = options.Width * scale;
        var height = options.Height * scale;
        var canvas = new SwfCanvas(width, height, options.Background);
        var bounds = MeasureCharacter(document, characterId);
        // Empty bounds return the background-only canvas without the resize step.
        if (bounds.Size.X <= 0 || bounds.Size.Y <= 0) return canvas.ToImage();

        var samplers = new SamplerCache(document, options);
        // Bounds of 2000×1000 on a 1024 canvas give a scale of 0.512, drawn 1024×512 and offset
        // 256 vertically.
        var scaleX = width / bounds.Size.X;
        var scaleY = height / bounds.Size.Y;
        var uniform = Mathf.Min(scaleX, scaleY);
        var transform = new Transform2D(
            new Vector2(uniform, 0f),
            new Vector2(0f, uniform),
            new Vector2((width - bounds.Size.X * uniform) * 0.5f - bounds.Position.X * uniform,
                        (height - bounds.Size.Y * uniform) * 0.5f - bounds.Position.Y * uniform));
        var budget = options.MaxDrawCalls;
        Draw(document, characterId, transform, SwfColorTransform.Identity, canvas, options, 0, ref budget,
            new HashSet<int>(), samplers);
        var image = canvas.ToImage();
        if (scale > 1)
            image.Resize(options.Width, options.Height, Image.Interpolation.Lanczos);
        return image;
    }

    private static void Draw(
        SwfDocument document,
        int characterId,
        Transform2D transform,
        SwfColorTransform colour,
        SwfCanvas canvas,
        SwfComposeOptions options,
        int depth,
        ref int budget,
        HashSet<int> active,
        SamplerCache samplers)
    {
        // The check short-circuits, so a character rejected for depth or budget is never added to
        // the path set, and none of these early returns reach a Remove.
        if (depth > options.MaxDepth || budget <= 0 || !active.Add(characterId)) return;

        // A shape is drawn only when both its record and its geometry exist. Without geometry it
        // falls through to the sprite lookup and draws nothing.
        if (document.Shapes.TryGetValue(characterId, out var shape)
            && document.Geometry.TryGetValue(characterId, out var geometry))
        {
            // budget is passed by ref, so one count is shared by the whole render.
            budget--;
            SwfRasterizer.DrawInto(
                canvas, shape, geometry, transform, colour,
                samplers.Embedded, samplers.Host);
            active.Remove(characterId);
            return;
        }
        if (!document.Sprites.TryGetValue(characterId, out var sprite))
        {
            active.Remove(characterId);
            return;
        }

        // Sprites are always drawn as their first frame, so no runtime playhead state is used
        // here.
        foreach (var place in FlattenFirstFrame(sprite))
        {
            if (place.CharacterId < 0) continue;
            var child = place.HasMatrix ? transform * ToTransform(place.Matrix) : transform;
            var childColour = place.HasColorTransform ? Combine(colour, place.ColorTransform) : colour;
            Draw(document, place.CharacterId, child, childColour, canvas, options, depth + 1,
                ref budget, active, samplers);
        }
        // Removing the character after its children lets it appear again in sibling branches; only
        // a character containing itself is cut.
        active.Remove(characterId);
    }

    /// <summary>
    /// Only frame 0's places are read. A later place at the same depth overrides an earlier one,
    /// and the list comes out in ascending depth.
    /// </summary>
    private static List<SwfPlaceObject> FlattenFirstFrame(SwfSprite sprite)
    {
        var display = new SortedDictionary<int, SwfPlaceObject>();
        if (sprite.Frames.Count != 0)
            foreach (var place in sprite.Frames[0].Places) display[place.Depth] = place;
        return new List<SwfPlaceObject>(display.Values);
    }

    /// <summary>
    /// Multipliers multiply; the inner offset is scaled by the outer multiplier, then the outer offset
    /// is added. Example: outer red ×0.5 +10 and inner ×0.8 +20 give ×0.4 +20.
    /// </summary>
    public static SwfColorTransform Combine(SwfColorTransform outer, SwfColorTransform inner) => new(
        outer.RedMultiply * inner.RedMultiply,
        outer.GreenMultiply * inner.GreenMultiply,
        outer.BlueMultiply * inner.BlueMultiply,
        outer.AlphaMultiply * inner.AlphaMultiply,
        (int)MathF.Round(outer.RedMultiply * inner.RedAdd) + outer.RedAdd,
        (int)MathF.Round(outer.GreenMultiply * inner.GreenAdd) + outer.GreenAdd,
        (int)MathF.Round(outer.BlueMultiply * inner.BlueAdd) + outer.BlueAdd,
        (int)MathF.Round(outer.AlphaMultiply * inner.AlphaAdd) + outer.AlphaAdd);

    /// <summary>
    /// Columns map to x' = ScaleX·x + RotateSkew1·y + TranslateX and y' = RotateSkew0·x + ScaleY·y
    /// + TranslateY, all in twips.
    /// </summary>
    public static Transform2D ToTransform(SwfMatrix matrix) => new(
        new Vector2(matrix.ScaleX, matrix.RotateSkew0),
        new Vector2(matrix.RotateSkew1, matrix.ScaleY),
        new Vector2(matrix.TranslateX, matrix.TranslateY));

    /// <summary>
    /// All four corners are transformed and their extent taken, so a rotated rect yields the
    /// axis-aligned box around it. A 10×10 square turned 45° becomes about 14.1 wide.
    /// </summary>
    private static Rect2 TransformRect(Transform2D transform, Rect2 rect)
    {
        var a = transform * rect.Position;
        var b = transform * new Vector2(rect.Position.X + rect.Size.X, rect.Position.Y);
        var c = transform * new Vector2(rect.Position.X, rect.Position.Y + rect.Size.Y);
        var d = transform * (rect.Position + rect.Size);
        var minX = Mathf.Min(Mathf.Min(a.X, b.X), Mathf.Min(c.X, d.X));
        var minY = Mathf.Min(Mathf.Min(a.Y, b.Y), Mathf.Min(c.Y, d.Y));
        var maxX = Mathf.Max(Mathf.Max(a.X, b.X), Mathf.Max(c.X, d.X));
        var maxY = Mathf.Max(Mathf.Max(a.Y, b.Y), Mathf.Max(c.Y, d.Y));
        return new Rect2(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Embedded and host bitmaps are kept in separate maps because the same id can mean different
    /// images in each.
    /// </summary>
    private sealed class SamplerCache
    {
        private readonly SwfDocument _document;
        private readonly SwfComposeOptions _options;
        private readonly Dictionary<int, SwfBitmapSampler?> _embedded = new();
        private readonly Dictionary<int, SwfBitmapSampler?> _host = new();
        public SamplerCache(SwfDocument document, SwfComposeOptions options)
        {
            _document = document; _options = options;
        }

        public SwfBitmapSampler? Embedded(int id) => Lookup(_embedded, id,
            () => _document.Bitmaps.GetValueOrDefault(id));
        public SwfBitmapSampler? Host(int id) => Lookup(_host, id,
            () => _options.HostBitmapResolver?.Invoke(id));

        private static SwfBitmapSampler? Lookup(
            Dictionary<int, SwfBitmapSampler?> cache,
            int id,
            Func<Image?> load)
        {
            if (cache.TryGetValue(id, out var existing)) return existing;
            var image = load();
            // A missing image is cached as null, so its loader is not called again for that id
            // during the render.
            var sampler = image == null ? null : new SwfBitmapSampler(image);
            cache[id] = sampler;
            return sampler;
        }
    }
}
