using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Turns a <see cref="SwfStage"/> into a live Godot node tree that follows it frame by
/// frame.
///
/// Each placed clip gets a <see cref="Node2D"/> that carries the clip's transform and
/// tint. Shapes are drawn under it either as triangulated meshes or as a
/// <see cref="Sprite2D"/> holding that character's rasterized <see cref="ImageTexture"/>;
/// text clips get a sprite of their own whose texture is redrawn when the text changes.
/// Rebuilding the tree per frame would be simpler, but it would throw away every texture
/// and re-rasterize the whole document every frame.
/// </summary>
public sealed class SwfScene
{
    private readonly SwfStage _stage;
    private float _textureScale;

    /// <summary>SWF blend mode values that get a Godot canvas material.</summary>
    public const int BlendMultiply = 3;
    public const int BlendScreen = 4;
    public const int BlendLighten = 5;
    public const int BlendAdd = 8;
    public const int BlendSubtract = 9;

    public SwfScene(SwfStage stage, Node2D root, float textureScale = 1f)
    {
        _stage = stage;
        Root = root;
        // Same 0.25 to 8 range as the TextureScale setter, so a scene built with an out-of-range
        // scale matches one set through the property.
        _textureScale = Mathf.Clamp(textureScale, 0.25f, 8f);
    }

    public Node2D Root { get; }

    /// <summary>
    /// Resolution of shape and text textures relative to their native pixel size.
    /// Changing this rebuilds the scene; see <see cref="Rebuild"/>.
    /// </summary>
    public float TextureScale
    {
        get => _textureScale;
        set
        {
            float clamped = Mathf.Clamp(value, 0.25f, 8f);
            // Compared after clamping, so setting 10 while already at 8 (or an equal value) does
            // not trigger a rebuild.
            if (Mathf.IsEqualApprox(clamped, _textureScale))
                return;
            _textureScale = clamped;
            Rebuild();
        }
    }

    /// <summary>Hard cap on any one shape's texture edge.</summary>
    public int MaxTextureEdge { get; set; } = 2048;

    /// <summary>
    /// Whether filled shapes are drawn as Godot geometry (see <see cref="SwfVectorShape"/>)
    /// instead of as rasterized textures. A shape that yields no geometry falls back to a
    /// texture. Takes effect for nodes built after the change.
    /// </summary>
    public bool Vector { get; set; } = true;
    /// <summary>
    /// Keyed by character id and kept across Rebuild, since meshes do not depend on TextureScale.
    /// Empty lists are stored too, so a shape with no geometry is built only once.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<SwfVectorPart>> _vectors = new();
    private readonly System.Collections.Generic.Dictionary<int, Texture2D> _hostTextures = new();
    private readonly System.Collections.Generic.Dictionary<int, Texture2D> _embeddedTextures = new();

    /// <summary>A shape's rasterized texture and how it is placed in shape-local pixels.</summary>
    private sealed class Cached
    {
        public ImageTexture? Texture;

        /// <summary>Shape-local pixels of the texture's top-left corner.</summary>
        public Vector2 Offset;

        /// <summary>
        /// Stretches the texture back over the shape's bounds, since each edge is rounded
        /// and capped on its own.
        /// </summary>
        public Vector2 Scale = Vector2.One;
    }

    private readonly System.Collections.Generic.Dictionary<int, Cached> _shapes = new();
    private readonly System.Collections.Generic.Dictionary<SwfClip, Node2D> _nodes = new();
    private readonly System.Collections.Generic.Dictionary<SwfClip, string> _textContent = new();
    private readonly System.Collections.Generic.HashSet<Node2D> _containers = new();

    /// <summary>Nodes drawn on the last <see cref="Sync"/>.</summary>
    public int DrawnNodes { get; private set; }

    /// <summary>
    /// Free every container and drop the cached textures so the next <see cref="Sync"/>
    /// rebuilds at the current scale. Cached vector shapes are kept.
    /// </summary>
    private void Rebuild()
    {
        // Each container is detached before QueueFree because freeing is deferred. Left attached,
        // old containers would still occupy child slots during the next Sync and shift every depth
        // index.
        foreach (Node2D container in _containers)
        {
            if (GodotObject.IsInstanceValid(container))
            {
                container.GetParent()?.RemoveChild(container);
                container.QueueFree();
            }
        }
        _containers.Clear();
        _nodes.Clear();
        // Clearing _textContent is required: the new containers get fresh, empty sprites, and a
        // stale entry would make RefreshText skip drawing them.
        _shapes.Clear();
        _textContent.Clear();
    }

    /// <summary>Reconcile the node tree with the stage's current state.</summary>
    public void Sync()
    {
        DrawnNodes = 0;
        SyncClip(_stage.Root, Root);
    }

    private void SyncClip(SwfClip clip, Node2D parent)
    {
        // The Node2D wrapping each character carries its transform and tint, and is
        // kept as a child even when nothing about the character is drawn this frame.
        // Children are placed at their depth index, so <c>index</c> both creates the
        // container at that slot and is where it is moved back to (<see cref="NodeFor"/>).
        int index = 0;
        foreach (SwfClip child in clip.Children.Values)
        {
            Node2D node = NodeFor(child, parent, index);
            if (node.GetIndex() != index)
                parent.MoveChild(node, index);
            index++;

            // Alpha is on a 0 to 100 scale. A hidden clip's transform, tint and subtree are not
            // updated until it is visible again.
            node.Visible = child.Visible && child.Alpha > 0f;
            if (!node.Visible)
                continue;

            DrawnNodes++;
            // XScale and YScale are percentages (150 becomes 1.5), Rotation is in degrees, and
            // skew is always 0.
            node.Transform = new Transform2D(
                Mathf.DegToRad(child.Rotation),
                new Vector2(child.XScale / 100f, child.YScale / 100f),
                0f,
                new Vector2(child.X, child.Y));
            node.Modulate = Tint(child);

            // Text wins over shape. Any character that is neither text nor shape is treated as a
            // nested clip, so shape nodes never recurse.
            if (_stage.Document.EditTexts.ContainsKey(child.CharacterId))
            {
                RefreshText(child, node);
            }
            else if (!_stage.Document.Shapes.ContainsKey(child.CharacterId))
            {
                // A child clip: recurse so the subtree gets its own nodes.
                SyncClip(child, node);
            }
        }

        // Containers left past the last child belong to clips that are gone. Removed
        // rather than hidden: <see cref="_containers"/> otherwise grows without bound
        // on an animation that keeps introducing new content.
        for (int i = parent.GetChildCount() - 1; i >= index; i--)
        {
            // Only nodes built by this scene are removed. Other children of the parent are left
            // where they are.
            if (parent.GetChild(i) is not Node2D stale || !_containers.Contains(stale))
                continue;
            _containers.Remove(stale);
            parent.RemoveChild(stale);
            stale.QueueFree();
        }
    }

    /// <summary>
    /// The multiplicative tint of an SWF color transform, combined with the clip's alpha,
    /// as a Godot <see cref="Color"/> for <see cref="CanvasItem.Modulate"/>. Offsets are
    /// not applied.
    /// </summary>
    private Color Tint(SwfClip clip)
    {
        SwfColorTransform t = clip.Tint;
        return new Color(
            Mathf.Clamp(t.RedMultiply, 0f, 1f),
            Mathf.Clamp(t.GreenMultiply, 0f, 1f),
            Mathf.Clamp(t.BlueMultiply, 0f, 1f),
            Mathf.Clamp(t.AlphaMultiply * (clip.Alpha / 100f), 0f, 1f));
    }

    private Node2D NodeFor(SwfClip clip, Node2D parent, int index)
    {
        // A node freed elsewhere is rebuilt rather than reused.
        if (_nodes.TryGetValue(clip, out Node2D? existing) && existing != null && GodotObject.IsInstanceValid(existing))
            return existing;

        Node2D node = Build(clip);
        _containers.Add(node);
        parent.AddChild(node);
        // AddChild appends at the end, so the node is moved only when its depth slot is earlier.
        if (index < parent.GetChildCount() - 1)
            parent.MoveChild(node, index);
        _nodes[clip] = node;
        return node;
    }

    /// <summary>
    /// Screen and Lighten both map to additive blending. Normal mode returns null, so no material
    /// is allocated for most clips.
    /// </summary>
    private static CanvasItemMaterial? MaterialFor(int blendMode)
    {
        var mode = blendMode switch
        {
            SwfScene.BlendMultiply => CanvasItemMaterial.BlendModeEnum.Mul,
            SwfScene.BlendScreen => CanvasItemMaterial.BlendModeEnum.Add,
            SwfScene.BlendLighten => CanvasItemMaterial.BlendModeEnum.Add,
            SwfScene.BlendAdd => CanvasItemMaterial.BlendModeEnum.Add,
            SwfScene.BlendSubtract => CanvasItemMaterial.BlendModeEnum.Sub,
            _ => CanvasItemMaterial.BlendModeEnum.Mix,
        };
        return mode == CanvasItemMaterial.BlendModeEnum.Mix ? null : new CanvasItemMaterial { BlendMode = mode };
    }

    private Node2D Build(SwfClip clip)
    {
        var node = new Node2D();

        // The blend mode is read only when the node is built, so later changes to a clip's
        // BlendMode do not reach it.
        CanvasItemMaterial? material = MaterialFor(clip.BlendMode);
        if (material != null)
            node.Material = material;

        if (_stage.Document.EditTexts.ContainsKey(clip.CharacterId))
        {
            // Container only: the glyphs are drawn into this sprite's texture by
            // RefreshText.
            node.AddChild(new Sprite2D { Centered = false, Material = material });
            return node;
        }

        if (!_stage.Document.Shapes.ContainsKey(clip.CharacterId))
            return node;

        if (Vector)
        {
            Node2D? vector = VectorShape(clip.CharacterId);
            if (vector != null)
            {
                foreach (Node part in vector.GetChildren())
                    ((CanvasItem)part).Material = material;
                node.AddChild(vector);
                return node;
            }
        }

        Cached cached = ShapeTexture(clip.CharacterId);
        // A shape that could not be rasterized still gets its container, so depth indices stay
        // aligned.
        if (cached.Texture == null)
            return node;

        node.AddChild(new Sprite2D
        {
            Centered = false,
            Texture = cached.Texture,
            Position = cached.Offset,
            Scale = cached.Scale,
            Material = material
        });
        return node;
    }

    private void RefreshText(SwfClip clip, Node2D container)
    {
        if (container.GetChildCount() == 0 || container.GetChild(0) is not Sprite2D sprite)
            return;
        if (!_stage.Document.EditTexts.TryGetValue(clip.CharacterId, out SwfEditText? text))
            return;

        // An empty clip text shows the field's initial text instead.
        string value = clip.Text.Length > 0 ? clip.Text : text.InitialText;
        if (_textContent.TryGetValue(clip, out string? last) && last == value)
            return;
        // Recorded before the font check, so a value with no usable font is not retried every
        // frame.
        _textContent[clip] = value;

        // The stage's font resolver is tried first, then the document's own fonts.
        SwfFont? font = _stage.Fonts?.Resolve(text.FontId) ?? _stage.Document.Fonts.GetValueOrDefault(text.FontId);
        if (value.Length == 0 || font == null || font.Glyphs.Count == 0)
        {
            sprite.Texture = null;
            return;
        }

        const float twips = SwfShapeGeometry.TwipsPerPixel;
        int width = Mathf.Clamp(Mathf.CeilToInt(text.Bounds.Width / twips * TextureScale), 1, MaxTextureEdge);
        // FontHeight adds room below the bounds. For bounds of 2000 by 400 twips, FontHeight 240
        // and scale 1, the texture is 100 by 32 pixels.
        int height = Mathf.Clamp(Mathf.CeilToInt((text.Bounds.Height + text.FontHeight) / twips * TextureScale), 1, MaxTextureEdge);
        var canvas = new SwfCanvas(width, height, new Color(0f, 0f, 0f, 0f));
        float fit = Mathf.Min(TextureScale, Mathf.Min(width / (text.Bounds.Width / twips),
            height / ((text.Bounds.Height + text.FontHeight) / twips)));
        float scale = fit / twips;
        // Maps twips to texture pixels, with the bounds' top-left at texture origin.
        Transform2D matrix = new(new Vector2(scale, 0f), new Vector2(0f, scale),
            new Vector2(-text.Bounds.XMin, -text.Bounds.YMin) * scale);

        SwfTextRenderer.Draw(canvas, text, font, value, matrix, SwfColorTransform.Identity);

        sprite.Texture = ImageTexture.CreateFromImage(canvas.ToImage());
        sprite.Position = new Vector2(text.Bounds.XMin, text.Bounds.YMin) / twips;
        // The texture is drawn at TextureScale resolution, lowered when an edge is capped, and
        // shrunk back. At scale 2 the sprite is scaled by 0.5.
        sprite.Scale = Vector2.One / fit;
    }

    /// <summary>Draw a shape by triangulating its geometry; null when it has none.</summary>
    private Node2D? VectorShape(int characterId)
    {
        if (!_vectors.TryGetValue(characterId, out var parts))
        {
            parts = new System.Collections.Generic.List<SwfVectorPart>();
            if (_stage.Document.Shapes.TryGetValue(characterId, out SwfShape? shape)
                && _stage.Document.Geometry.TryGetValue(characterId, out SwfGeometry? geometry))
            {
                // The texture lookups are passed in so meshes share the per-id caches below.
                parts = SwfVectorShape.Build(shape, geometry, HostTexture, EmbeddedTexture);
            }
            _vectors[characterId] = parts;
        }
        if (parts.Count == 0)
            return null;

        var node = new Node2D { Name = "Vector" };
        foreach (SwfVectorPart part in parts)
        {
            node.AddChild(new MeshInstance2D
            {
                Mesh = part.Mesh,
                Texture = part.Texture,
                TextureRepeat = part.Repeat ? CanvasItem.TextureRepeatEnum.Enabled : CanvasItem.TextureRepeatEnum.Disabled
            });
        }
        return node;
    }

    private Texture2D? HostTexture(int characterId) =>
        Resolve(_hostTextures, characterId, () => _stage.HostResolver?.Invoke(characterId));

    private Texture2D? EmbeddedTexture(int characterId) =>
        Resolve(_embeddedTextures, characterId, () => _stage.Document.Bitmaps.GetValueOrDefault(characterId));

    private static Texture2D? Resolve(System.Collections.Generic.Dictionary<int, Texture2D> cache, int characterId, System.Func<Image?> load)
    {
        if (cache.TryGetValue(characterId, out Texture2D? existing))
            return existing;
        Image? image = load();
        Texture2D? texture = image == null ? null : ImageTexture.CreateFromImage(image);
        // A failed load is stored as well, so each loader runs at most once per id until the scene
        // is dropped.
        cache[characterId] = texture!;
        return texture;
    }

    /// <summary>
    /// Rasterize a shape once into a texture covering its bounds, so any scaling
    /// afterwards is plain texture filtering. Each texture edge is capped at
    /// <see cref="MaxTextureEdge"/>.
    /// </summary>
    private Cached ShapeTexture(int characterId)
    {
        if (_shapes.TryGetValue(characterId, out Cached? cached))
            return cached;

        cached = new Cached();
        // The entry is stored before any check, so missing or degenerate shapes are cached as an
        // empty entry and not retried.
        _shapes[characterId] = cached;

        if (!_stage.Document.Shapes.TryGetValue(characterId, out SwfShape? shape)
            || !_stage.Document.Geometry.TryGetValue(characterId, out SwfGeometry? geometry))
        {
            return cached;
        }

        const float twips = SwfShapeGeometry.TwipsPerPixel;
        float widthPixels = shape.Bounds.Width / twips;
        float heightPixels = shape.Bounds.Height / twips;
        if (widthPixels <= 0f || heightPixels <= 0f)
            return cached;

        // A 50-pixel-wide shape at scale 2 gives 100 texture pixels. Any edge past MaxTextureEdge
        // is capped, which Scale below undoes.
        int width = Mathf.Clamp(Mathf.CeilToInt(widthPixels * TextureScale), 1, MaxTextureEdge);
        int height = Mathf.Clamp(Mathf.CeilToInt(heightPixels * TextureScale), 1, MaxTextureEdge);
        float scaleX = width / (shape.Bounds.Width == 0 ? 1f : shape.Bounds.Width);
        float scaleY = height / (shape.Bounds.Height == 0 ? 1f : shape.Bounds.Height);

        var canvas = new SwfCanvas(width, height, new Color(0f, 0f, 0f, 0f));
        var matrix = new Transform2D(
            new Vector2(scaleX, 0f),
            new Vector2(0f, scaleY),
            new Vector2(-shape.Bounds.XMin * scaleX, -shape.Bounds.YMin * scaleY));

        SwfRasterizer.DrawInto(canvas, shape, geometry, matrix, SwfColorTransform.Identity, _stage.EmbeddedSampler, _stage.HostSampler);

        cached.Texture = ImageTexture.CreateFromImage(canvas.ToImage());
        cached.Offset = new Vector2(shape.Bounds.XMin, shape.Bounds.YMin) / twips;
        // For 50 pixels drawn into 100 texture pixels, Scale is 0.5. For a 3000-pixel shape capped
        // at 2048, it is about 1.46.
        cached.Scale = new Vector2(widthPixels / width, heightPixels / height);
        return cached;
    }
}
