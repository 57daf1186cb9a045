using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// World-anchored HUD sprites, drawn as meshes: an icon, a title, an opinion label, a badge
/// and an optional meter bar per sprite. Feed posts the current sprites, keyed by their
/// object id or by type, entity and anchor; a sprite's nodes are built the first time it is
/// posted and freed the first Feed that no longer posts it. _Process places each sprite on
/// the canvas through Place every frame and hides those it cannot place.
///
/// Icon textures come either from the sprite itself or from ResolveTexture by hash; resolved
/// textures are cached per hash for the node's life.
/// </summary>
public sealed partial class Engine_HudWorldSprites : Node3D
{
    /// <summary>
    /// At sprite scale 1 the bar is 64 by 7 canvas units; PlaceBar scales both with the sprite.
    /// </summary>
    public const float BarWidth = 64.0f;
    public const float BarHeight = 7.0f;
    /// <summary>
    /// The space left between the bar and the title, and also the bar's minimum height, so a tiny
    /// sprite still shows a 3-unit bar.
    /// </summary>
    private const float BarGap = 3.0f;

    // A 4x4 white texture for the bar quads.
    private static ImageTexture? _white;

    // The first sprite placed this frame, for the diagnostic report.
    private (Vector3 Anchor, Vector2 Canvas, float Scale, Color Colour)? _lastCanvas;

    public override void _Ready()
    {
        // Godot runs lower priority values first, so this _Process runs after nodes at the default
        // 0 in the same frame.
        ProcessPriority = 880;
    }

    /// <summary>The base edge length of an icon quad, before the sprite's scale.</summary>
    public const float IconSize = 50.0f;

    /// <summary>The glyph size labels render at, regardless of icon size.</summary>
    public const int TextSize = 18;

    /// <summary>Looks up an icon texture by its hash; each result is cached per hash.</summary>
    public Func<uint, Texture2D?> ResolveTexture { get; set; } = null!;
    public Engine_UiTheme? Theme { get; set; }
    /// <summary>
    /// Index into the static per-view counters (only 0 and 1 are counted) and the sight_view value
    /// given to every material built here, so it should be set before the first Feed.
    /// </summary>
    public int SightView { get; set; }

    /// <summary>
    /// Built on first use and shared by every instance; the image is disposed once the texture has
    /// been made from it.
    /// </summary>
    private static ImageTexture White()
    {
        if (_white == null)
        {
            using Image image = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8);
            image.Fill(Colors.White);
            _white = ImageTexture.CreateFromImage(image);
        }
        return _white;
    }

    /// <summary>
    /// Maps an anchor and entity to a canvas point and sight vector, or null when the sprite cannot
    /// be shown this frame; an unset Place hides everything.
    /// </summary>
    public Func<Vector3, uint, Placed?> Place { get; set; } = null!;
    /// <summary>
    /// Counts built entries, including ones hidden this frame, unlike Shown.
    /// </summary>
    public int ActiveCount => _drawn.Count;

    /// <summary>Whether the instance for the given sight view placed any sprite in its last frame.</summary>
    public static bool HasActiveSprites(int view)
    {
        // The unsigned cast turns a negative view into a large value, so both negatives and values
        // of 2 or more return false without indexing the array.
        return (uint)view < 2 && Volatile.Read(ref _shownByView[view]) > 0;
    }

    private Texture2D? TextureFor(uint hash)
    {
        // Hash 0 means no icon; it is never resolved or cached.
        if (hash == 0) return null;
        // A null result is cached too, so ResolveTexture is called at most once per hash and a
        // missing texture is not looked up again.
        if (!_textures.TryGetValue(hash, out Texture2D? texture))
        {
            texture = ResolveTexture?.Invoke(hash);
            _textures[hash] = texture;
        }
        return texture;
    }

    /// <summary>While set, Feed hides every sprite instead of posting.</summary>
    public static bool Suppressed { get; set; }

    /// <summary>
    /// Each call is the full current set; any built sprite it leaves out is freed at the end, so
    /// callers must post every sprite every time.
    /// </summary>
    public void Feed(IReadOnlyList<Sprite> sprites)
    {
        // Cleared first so that only sprites in this list end up marked; _Process hides anything
        // still unmarked.
        foreach (Drawn drawn in _drawn.Values)
            drawn.Used = false;
        // Here every entry keeps Used false and is hidden, but nothing is freed, so nodes and
        // caches survive until the next normal Feed.
        if (Suppressed || Engine_RdHealth.IsDeviceLost)
        {
            foreach (Drawn drawn in _drawn.Values)
                drawn.Node.Visible = false;
            return;
        }
        foreach (Sprite sprite in sprites)
        {
            // Sprites without an object id are keyed by type, entity and anchor; the multiply
            // wraps in unchecked arithmetic. Two sprites that land on the same key share one
            // entry, and the later one in the list wins.
            uint key = sprite.Object != 0 ? sprite.Object : (sprite.Type * 2654435761u ^ sprite.Entity) ^ (uint)sprite.Anchor.GetHashCode();
            if (!_drawn.TryGetValue(key, out Drawn? drawn))
            {
                drawn = Build(sprite, key);
                _drawn[key] = drawn;
            }
            drawn.Used = true;
            drawn.Stated = sprite;
            Texture2D? own = sprite.Texture;
            // A sprite's own texture overrides the hash; comparing by reference avoids resetting
            // the same parameter every Feed.
            if (own != null)
            {
                if (own != drawn.ShownOwn)
                {
                    drawn.ShownOwn = own;
                    drawn.IconMaterial.SetShaderParameter(Param_tex, own);
                }
            }
            else if (sprite.TextureHash != drawn.ShownTexture)
            {
                Texture2D? resolved = TextureFor(sprite.TextureHash);
                // On a null result ShownTexture is left alone and the icon keeps whatever texture
                // it had.
                if (resolved != null)
                {
                    drawn.ShownTexture = sprite.TextureHash;
                    drawn.IconMaterial.SetShaderParameter(Param_tex, resolved);
                }
            }
            // Labels are painted with the opaque colour; the alpha is applied later as the tint in
            // _Process.
            Color rgb = new Color(sprite.Colour.R, sprite.Colour.G, sprite.Colour.B, 1.0f);
            // Without a theme nothing is painted and ShownTitle stays at its old value, so the
            // first Feed after Theme is set paints the label.
            if (Theme != null && (sprite.Title != drawn.ShownTitle || rgb != drawn.ShownRgb))
            {
                drawn.ShownTitle = sprite.Title;
                drawn.TitleMaterial = Text(drawn.Title, sprite.Title, rgb, 1, true);
                // A repaint makes a new material, so the cached colour and sight are reset to NaN;
                // NaN never compares equal, which makes the next _Process write tint and sight
                // into it.
                drawn.LastColour = new Color(float.NaN, float.NaN, float.NaN, float.NaN);
                drawn.LastSight = new Vector3(float.NaN, float.NaN, float.NaN);
            }
            if (Theme != null && (sprite.Opinion != drawn.ShownOpinion || rgb != drawn.ShownRgb))
            {
                drawn.ShownOpinion = sprite.Opinion;
                drawn.OpinionMaterial = Text(drawn.Opinion, sprite.Opinion, rgb, 0, true);
                drawn.LastColour = new Color(float.NaN, float.NaN, float.NaN, float.NaN);
                drawn.LastSight = new Vector3(float.NaN, float.NaN, float.NaN);
            }
            if (Theme != null && sprite.Badge != drawn.ShownBadge)
            {
                drawn.ShownBadge = sprite.Badge;
                drawn.BadgeMaterial = Text(drawn.Badge, sprite.Badge, Colors.White, 1, false);
                drawn.LastColour = new Color(float.NaN, float.NaN, float.NaN, float.NaN);
                drawn.LastSight = new Vector3(float.NaN, float.NaN, float.NaN);
            }
            // Starts as transparent, so the first opaque rgb always differs and triggers the first
            // paint.
            drawn.ShownRgb = rgb;
        }
        // Keys are gathered first and removed afterwards, because removing from a dictionary while
        // enumerating it throws.
        _stale.Clear();
        foreach (var (key, drawn) in _drawn)
        {
            if (!drawn.Used)
            {
                drawn.Node.QueueFree();
                _stale.Add(key);
            }
        }
        foreach (uint key in _stale)
            _drawn.Remove(key);
    }

    /// <summary>Paints a label through the theme, then swaps its material for a marker-shader
    /// material sampling the painted glyph atlas. Returns null when nothing was painted.</summary>
    private ShaderMaterial? Text(MeshInstance3D label, string value, Color rgb, int horizontalAlign, bool iconText = false)
    {
        // Callers check Theme before calling, so it is not null here.
        Engine_UiTheme theme = Theme!;
        Engine_UiTextContract contract = theme.Fonts?.Contract ?? Engine_UiTextContract.Active;
        // Style 3 is the default, so the meta key is written only for other styles.
        int style = iconText ? contract.WorldIconTextStyle : 3;
        if (style != 3)
            label.SetMeta(Meta_text_style, style);
        theme.Paint(label, value, TextSize, rgb, horizontalAlign, 1, 0.0f, 0.0f, 0);
        // Paint fills the label's mesh and material; an empty mesh or a material of another type
        // leaves Paint's result in place and returns null, so _Process then skips that label's
        // tint and sight.
        if (label.Mesh == null || label.MaterialOverride is not ShaderMaterial painted)
            return null;
        // The painted glyph atlas is moved into the marker shader so that labels share its sight
        // and tint handling with the icon and bar.
        ShaderMaterial material = new ShaderMaterial { Shader = MarkerShader };
        material.SetShaderParameter(Param_tex, painted.GetShaderParameter(Param_atlas));
        material.SetShaderParameter(Param_glyphs, true);
        material.SetShaderParameter(Param_sight_view, SightView);
        // Outlined styles also copy the painted material's supersample value, so the outline
        // matches the atlas's resolution.
        if (contract.Outlined(style))
        {
            material.SetShaderParameter(Param_outline, true);
            material.SetShaderParameter(Param_supersample, painted.GetShaderParameter(Param_supersample));
        }
        label.MaterialOverride = material;
        return material;
    }

    private ulong _reportedAtMsec;
    private const ulong ReportGapMsec = 1000UL;

    public override void _ExitTree()
    {
        // Zeroes this view's shared count so HasActiveSprites does not report sprites from a node
        // that has left the tree.
        if ((uint)SightView < 2) Volatile.Write(ref _shownByView[SightView], 0);
    }
    public override void _Process(double delta)
    {
        // With nothing built, the counts are zeroed and the empty state is reported only if
        // something was reported before, so a node that never had sprites stays silent.
        if (_drawn.Count == 0)
        {
            Shown = 0;
            if ((uint)SightView < 2) Volatile.Write(ref _shownByView[SightView], 0);
            if (_reported.Length > 0 && _reported != "none") Report(0);
            return;
        }
        // Cleared each frame so the report shows only a sprite placed in this pass.
        _lastCanvas = null;
        int shown = 0;
        foreach (Drawn drawn in _drawn.Values)
        {
            Sprite sprite = drawn.Stated;
            // Placed afresh every frame; a sprite too small, too transparent or not placeable is hidden.
            Placed? placed = drawn.Used && sprite.Scale > 0.001f && sprite.Colour.A > 0.004f ? Place?.Invoke(sprite.Anchor, sprite.Entity) : null;
            if (placed is not { } at)
            {
                if (drawn.Node.Visible) drawn.Node.Visible = false;
                continue;
            }
            shown++;
            _lastCanvas ??= (sprite.Anchor, at.Canvas, sprite.Scale, sprite.Colour);
            if (!drawn.Node.Visible) drawn.Node.Visible = true;
            // Position, scale and layout are written only when they change; the NaN starting
            // values make the first frame write them.
            if (!drawn.LastCanvas.IsEqualApprox(at.Canvas))
            {
                drawn.LastCanvas = at.Canvas;
                drawn.Node.Position = new Vector3(at.Canvas.X, at.Canvas.Y, 0);
            }
            if (!Mathf.IsEqualApprox(drawn.LastPieceScale, PieceScale))
            {
                drawn.LastPieceScale = PieceScale;
                drawn.Node.Scale = new Vector3(PieceScale, PieceScale, 1.0f);
            }

            bool hasIcon = sprite.Texture != null || sprite.TextureHash != 0;
            if (drawn.Icon.Visible != hasIcon) drawn.Icon.Visible = hasIcon;
            // At scale 1 the icon is 50 units; the 0.001 floor keeps the quad from collapsing to
            // zero.
            float icon = Mathf.Max(IconSize * sprite.Scale, 0.001f);
            // The bar sits at the node's origin, the title above it and the icon above the title;
            // the opinion label sits beside the icon and the badge on its centre.
            float climb = PlaceBar(drawn, sprite, at.Sight);
            // An empty title takes no height, so the icon drops straight onto the bar.
            float titleHeight = sprite.Title.Length > 0 ? TextSize : 0.0f;
            bool badge = sprite.Badge.Length != 0;
            if (drawn.Badge.Visible != badge) drawn.Badge.Visible = badge;
            // Worked example at scale 1 with a bar and a title: climb 10, title height 18, icon
            // 50, so the icon centre is at 10+18+25=53, the title at 19, the opinion at x 29, and
            // the badge scale is 1.
            if (!Mathf.IsEqualApprox(drawn.LastSize, icon) || !Mathf.IsEqualApprox(drawn.LastTitleHeight, titleHeight + climb))
            {
                drawn.LastSize = icon;
                drawn.LastTitleHeight = titleHeight + climb;
                drawn.Icon.Scale = new Vector3(icon, icon, 1.0f);
                // Offsets along z put the title and opinion (1) and the badge (2) in front of the
                // icon (0).
                float top = climb + titleHeight + icon * 0.5f;
                drawn.Icon.Position = new Vector3(0.0f, top, 0.0f);
                drawn.Title.Position = new Vector3(0.0f, climb + titleHeight * 0.5f, 1.0f);
                drawn.Opinion.Position = new Vector3(icon * 0.5f + 4.0f, top, 1.0f);
                float badgeScale = icon / IconSize;
                drawn.Badge.Position = new Vector3(0.0f, top, 2.0f);
                drawn.Badge.Scale = new Vector3(badgeScale, badgeScale, 1.0f);
            }
            // Shader parameters are written only when the colour or the sight changes.
            bool colourChanged = !drawn.LastColour.IsEqualApprox(sprite.Colour);
            bool sightChanged = !drawn.LastSight.IsEqualApprox(at.Sight);
            if (colourChanged)
            {
                drawn.LastColour = sprite.Colour;
                // The icon gets a fixed grey tint, keeping only the sprite's alpha.
                drawn.IconMaterial.SetShaderParameter(Param_tint, new Color(0.7f, 0.7f, 0.7f, sprite.Colour.A));
            }
            if (sightChanged) { drawn.LastSight = at.Sight; drawn.IconMaterial.SetShaderParameter(Param_sight, at.Sight); }
            // Title and opinion take the full sprite colour including alpha, tinting the opaque
            // ink they were painted with.
            Color textRgb = sprite.Colour;
            if (drawn.TitleMaterial is { } titleMat)
            {
                if (colourChanged) titleMat.SetShaderParameter(Param_tint, textRgb);
                if (sightChanged) titleMat.SetShaderParameter(Param_sight, at.Sight);
            }
            if (drawn.OpinionMaterial is { } opMat)
            {
                if (colourChanged) opMat.SetShaderParameter(Param_tint, textRgb);
                if (sightChanged) opMat.SetShaderParameter(Param_sight, at.Sight);
            }
            // Badge ink is white, carrying the sprite's alpha.
            if (drawn.BadgeMaterial is { } badgeMat)
            {
                if (colourChanged) badgeMat.SetShaderParameter(Param_tint, new Color(1f, 1f, 1f, sprite.Colour.A));
                if (sightChanged) badgeMat.SetShaderParameter(Param_sight, at.Sight);
            }
        }
        Shown = shown;
        if ((uint)SightView < 2) Volatile.Write(ref _shownByView[SightView], shown);
        Report(shown);
    }
    /// <summary>How many sprites this instance placed in its last _Process pass.</summary>
    public int Shown { get; private set; }

    /// <summary>Lays out a sprite's meter bar and returns the height it takes, gap included;
    /// 0 when the sprite has no bar.</summary>
    private float PlaceBar(Drawn drawn, Sprite sprite, Vector3 sight)
    {
        // Bar quads built earlier are kept and only hidden, ready for when a meter comes back.
        if (sprite.Meter is not { } bar)
        {
            if (drawn.Bar != null)
                foreach (MeshInstance3D track in drawn.Bar) track.Visible = false;
            return 0.0f;
        }
        // Three quads per element with a bar, built on its first one: a dark frame behind,
        // then the trail, then the coloured fill over it.
        if (drawn.Bar == null)
        {
            drawn.Bar = new MeshInstance3D[3];
            drawn.BarMaterials = new ShaderMaterial[3];
            for (int index = 0; index < 3; index++)
            {
                ShaderMaterial barMat = new ShaderMaterial { Shader = MarkerShader };
                barMat.SetShaderParameter(Param_tex, White());
                barMat.SetShaderParameter(Param_sight_view, SightView);
                drawn.BarMaterials[index] = barMat;
                drawn.Bar[index] = new MeshInstance3D
                {
                    Name = index == 0 ? "BarBack" : index == 1 ? "BarTrail" : "BarFill",
                    Mesh = new QuadMesh { Size = Vector2.One },
                    MaterialOverride = barMat,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                drawn.Node.AddChild(drawn.Bar[index]);
            }
        }
        // BarWidth, scaled with the sprite.
        float width = BarWidth * Mathf.Max(sprite.Scale, 0.001f);
        // Example: scale 0.2 gives 1.4, raised to 3, so PlaceBar returns 6.
        float height = Mathf.Max(BarHeight * sprite.Scale, BarGap);
        float alpha = sprite.Colour.A;
        // The trail is never shorter than the fill: fill 0.4 with trail 0.2 draws the trail at
        // 0.4.
        float fill = Mathf.Clamp(bar.Fill, 0.0f, 1.0f);
        float trail = Mathf.Clamp(Mathf.Max(bar.Trail, fill), 0.0f, 1.0f);
        // The frame reaches 1 px past both ends; trail and fill start at the left edge.
        float ex = -width * 0.5f;
        var layers = new (float fromX, float toX, Color colour, float z)[]
        {
            (ex - 1.0f, ex + width + 1.0f, BarBack, 0.0f),              // frame
            (ex, ex + width * trail, BarTrail, 0.5f),   // delayed
            (ex, ex + width * fill, bar.Colour, 1.0f),                    // coloured front
        };
        // Example at scale 1 with fill 0.4 and trail 0.7: the frame spans -33..33 (width 66,
        // height 9), the trail spans -32..12.8 and the fill spans -32..-6.4.
        for (int i = 0; i < 3; i++)
        {
            MeshInstance3D track = drawn.Bar[i];
            ShaderMaterial barMat = drawn.BarMaterials![i];
            var (fromX, toX, colour, z) = layers[i];
            float span = toX - fromX;
            // A fill or trail of 0 gives a zero span, and that quad is hidden.
            bool visible = span > 0.01f;
            track.Visible = visible;
            if (visible)
            {
                float thickness = i == 0 ? height + 2.0f : height;
                track.Scale = new Vector3(span, thickness, 1.0f);
                // The quad is centred on its span and lifted by half its height, so the bar's
                // bottom edge sits at the node's origin.
                track.Position = new Vector3(fromX + span * 0.5f, height * 0.5f, z);
                // Unlike the icon and labels, bar tint and sight are written every frame while the
                // bar is visible.
                barMat.SetShaderParameter(Param_tint, new Color(colour.R, colour.G, colour.B, colour.A * alpha));
                barMat.SetShaderParameter(Param_sight, sight);
            }
        }
        // Returns height plus gap: 7+3=10 at scale 1.
        return height + BarGap;
    }

    private Drawn Build(Sprite sprite, uint key)
    {
        // The hex key in the name keeps sibling names distinct; the node starts hidden until
        // _Process first places it.
        Node3D node = new Node3D { Name = $"Sprite{sprite.Type}_{key:X8}", Visible = false };
        AddChild(node);
        ShaderMaterial iconMaterial = new ShaderMaterial { Shader = MarkerShader };
        iconMaterial.SetShaderParameter(Param_sight_view, SightView);
        // Storing the initial hash as ShownTexture stops the same Feed from resolving it again.
        Texture2D? texture = TextureFor(sprite.TextureHash);
        if (texture != null)
            iconMaterial.SetShaderParameter(Param_tex, texture);
        MeshInstance3D icon = new MeshInstance3D
        {
            Name = "Icon",
            Mesh = new QuadMesh { Size = Vector2.One },
            MaterialOverride = iconMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        node.AddChild(icon);
        MeshInstance3D title = new MeshInstance3D { Name = "Title", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        node.AddChild(title);
        MeshInstance3D opinion = new MeshInstance3D { Name = "Opinion", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        node.AddChild(opinion);
        MeshInstance3D badge = new MeshInstance3D { Name = "Badge", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
        node.AddChild(badge);
        // The label materials stay null until Feed paints them through the theme.
        return new Drawn
        {
            Node = node,
            Icon = icon,
            IconMaterial = iconMaterial,
            Title = title,
            Opinion = opinion,
            Badge = badge,
            ShownTexture = sprite.TextureHash,
        };
    }

    /// <summary>Logs a summary of the live sprites at most once a second, and only when it changed.</summary>
    private void Report(int shown)
    {
        ulong now = Time.GetTicksMsec();
        // A stored time of 0 means nothing has been reported yet, so the first call is never
        // throttled.
        if (_reportedAtMsec != 0 && now - _reportedAtMsec < ReportGapMsec)
            return;
        _reportedAtMsec = now;
        // Sorted so the per-type counts always appear in the same order.
        var byType = new SortedDictionary<uint, int>();
        var live = new List<Sprite>(_drawn.Count);
        foreach (Drawn drawn in _drawn.Values)
        {
            live.Add(drawn.Stated);
            byType[drawn.Stated.Type] = byType.TryGetValue(drawn.Stated.Type, out int count) ? count + 1 : 1;
        }
        var parts = new List<string>();
        foreach (var (type, count) in byType)
            parts.Add($"type {type} x{count}");
        // The post-decrement lets exactly six sprites through before the loop breaks.
        int listed = 6;
        foreach (Sprite sprite in live)
        {
            if (listed-- <= 0) break;
            // Only the hash cache is checked, so a sprite that draws its own Texture shows as
            // resolved only if its hash was cached.
            bool resolved = _textures.TryGetValue(sprite.TextureHash, out Texture2D? texture) && texture != null;
            parts.Add($"[{sprite.Type} tex {sprite.TextureHash:X8}{(resolved ? string.Empty : " UNRESOLVED")}"
                + (sprite.Title.Length > 0 ? " '" + sprite.Title + "'" : string.Empty)
                + (sprite.Opinion.Length > 0 ? " (" + sprite.Opinion + ")" : string.Empty)
                + "]");
        }
        if (_lastCanvas is { } first)
        {
            parts.Add($"first: anchor ({first.Anchor.X:F1}, {first.Anchor.Y:F1}, {first.Anchor.Z:F1}) "
                + $"canvas ({first.Canvas.X:F0}, {first.Canvas.Y:F0}) scale {first.Scale:F2} "
                + $"rgba ({first.Colour.R:F2}, {first.Colour.G:F2}, {first.Colour.B:F2}, {first.Colour.A:F2})");
        }
        string line = $"{live.Count} live, {shown} on screen: {string.Join(" ", parts)}";
        // The time stamp is already updated, so an unchanged line also restarts the one-second
        // wait.
        if (line == _reported)
            return;
        _reported = line;
        GD.Print("[world-sprites] " + line);
    }

    /// <summary>
    /// Entries keyed as in Feed: by object id, or by the type, entity and anchor hash.
    /// </summary>
    private readonly Dictionary<uint, Drawn> _drawn = new();
    /// <summary>
    /// Caches one result per nonzero hash, null included, for the life of this node.
    /// </summary>
    private readonly Dictionary<uint, Texture2D?> _textures = new();
    /// <summary>
    /// Reused in every Feed to collect keys before they are removed.
    /// </summary>
    private readonly List<uint> _stale = new();
    private string _reported = string.Empty;

    /// <summary>
    /// Applied to each sprite's root node; because the bar, icon and labels are its children, they
    /// all scale together.
    /// </summary>
    public float PieceScale { get; set; } = 1.0f;

    private static readonly StringName Param_tint = "tint";
    private static readonly StringName Param_sight = "sight";
    private static readonly StringName Param_tex = "tex";
    private static readonly StringName Param_glyphs = "glyphs";
    private static readonly StringName Param_atlas = "atlas";
    private static readonly StringName Param_sight_view = "sight_view";
    private static readonly StringName Param_outline = "outline";
    private static readonly StringName Param_supersample = "supersample";
    private static readonly StringName Meta_text_style = "text_style";

    /// <summary>
    /// Frame and trail colours; their alpha is multiplied by the sprite's alpha in PlaceBar.
    /// </summary>
    private static readonly Color BarBack = new Color(0.05f, 0.04f, 0.03f, 0.78f);
    private static readonly Color BarTrail = new Color(0.98f, 0.86f, 0.62f, 0.85f);

    /// <summary>
    /// One placed count per sight view, shared by all instances.
    /// </summary>
    private static readonly int[] _shownByView = new int[2];

    /// <summary>
    /// Loaded once and shared by the icon, label and bar materials of every instance.
    /// </summary>
    private static readonly Shader MarkerShader = GD.Load<Shader>("res://src/Engine/ui/ui_world_marker.gdshader");

    /// <summary>
    /// One posted sprite. Object, when nonzero, is its key; Texture, when set, overrides
    /// TextureHash; Meter adds a bar below the title.
    /// </summary>
    public readonly record struct Sprite(
        uint Type,
        uint TextureHash,
        Color Colour,
        uint Entity,
        Vector3 Anchor,
        float Scale,
        string Title,
        string Opinion,
        uint Object = 0,
        string Badge = "",
        Texture2D? Texture = null,
        Bar? Meter = null);

    /// <summary>
    /// Fill and Trail are fractions clamped to 0..1 in PlaceBar.
    /// </summary>
    public readonly record struct Bar(float Fill, float Trail, Color Colour);

    /// <summary>
    /// The result of Place: a canvas position for the root node, and a sight vector passed to every
    /// shader.
    /// </summary>
    public readonly record struct Placed(Vector2 Canvas, Vector3 Sight);

    /// <summary>
    /// Per-sprite nodes, materials and the values last written to them, shared by Feed and
    /// _Process.
    /// </summary>
    private sealed class Drawn
    {
        public required Node3D Node { get; init; }
        public required MeshInstance3D Icon { get; init; }
        public required ShaderMaterial IconMaterial { get; init; }
        public required MeshInstance3D Title { get; init; }
        public required MeshInstance3D Opinion { get; init; }
        public required MeshInstance3D Badge { get; init; }
        public MeshInstance3D[]? Bar { get; set; }
        public ShaderMaterial[]? BarMaterials { get; set; }
        public ShaderMaterial? TitleMaterial { get; set; }
        public ShaderMaterial? OpinionMaterial { get; set; }
        public ShaderMaterial? BadgeMaterial { get; set; }
        public string? ShownBadge { get; set; }
        public Sprite Stated { get; set; }
        public uint ShownTexture { get; set; }
        public Texture2D? ShownOwn { get; set; }
        public string? ShownTitle { get; set; }
        public string? ShownOpinion { get; set; }
        public bool Used { get; set; }
        public Color ShownRgb { get; set; } = Colors.Transparent;
        /// <summary>
        /// NaN never compares equal, so the first comparison always counts as a change.
        /// </summary>
        public Vector2 LastCanvas { get; set; } = new Vector2(float.NaN, float.NaN);
        public Vector3 LastSight { get; set; } = new Vector3(float.NaN, float.NaN, float.NaN);
        public float LastPieceScale { get; set; } = float.NaN;
        public float LastSize { get; set; } = float.NaN;
        public float LastTitleHeight { get; set; } = float.NaN;
        public Color LastColour { get; set; } = new Color(float.NaN, float.NaN, float.NaN, float.NaN);
    }
}
