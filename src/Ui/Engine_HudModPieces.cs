using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Textures;

namespace Peldelix.Ui;

/// <summary>
/// Draws the HUD pieces mods ask for in their own `ui/hud.json`: meters, panels, pictures and text.
/// Each piece is placed by an anchor, by a followed element or by a group, and reads its numbers
/// through <see cref="Engine_UiValueSources"/>, so a mod adds its own display without this class
/// knowing what it is for.
/// </summary>
[Tool]
public sealed partial class Engine_HudModPieces : Node3D
{
    /// <summary>Where a mod keeps the display it asks for.</summary>
    public const string ModHudPath = "ui/hud.json";

    /// <summary>How far forward the pieces sit on the overlay.</summary>
    private const float Depth = 0.45f;

    /// <summary>Each piece one step further back than the one built before it, so pieces drawn
    /// over one another sort in build order instead of z-fighting.</summary>
    private const float LayerStep = 0.01f;

    /// <summary>How long a bar's ghost holds before it falls to the fill.</summary>
    private const float ChipHoldSeconds = 0.6f;

    /// <summary>The ghost's fall, in fractions of the bar a second.</summary>
    private const float ChipDrainPerSecond = 0.6f;

    /// <summary>
    /// The numbers a piece's sources read when no one hands in sources: mod values and hero vitals
    /// from the host (none in the editor) and the player's own settings.
    /// </summary>
    private static readonly Engine_UiValueSources.Context Standalone = new()
    {
        Mod = key => !Engine.IsEditorHint() && HostBridge.TryGetModValue(key, out float value) ? value : null,
        Setting = key => ModSettings.TryGet(key, out float value) ? value : null,
        Hero = key =>
        {
            // The host is not there in the editor.
            if (Engine.IsEditorHint())
            {
                return null;
            }
            HostBridge.HeroVitals vitals = HostBridge.GetHeroVitals();
            // Unknown vitals, or a max of zero or less, read as no value. The key "health" gives
            // Health, and any other key gives MaxHealth.
            return vitals.Known && vitals.MaxHealth > 0f ? key == "health" ? vitals.Health : vitals.MaxHealth
                : null;
        },
    };

    /// <summary>The text colour when a piece names none.</summary>
    private static readonly Color DefaultTextColour = new(1f, 0.8784314f, 0.5019608f, 1f);

    /// <summary>The eight directions an outline's copies are offset in.</summary>
    private static readonly Vector2[] RimDirections =
    [
        new(1f, 0f), new(-1f, 0f), new(0f, 1f), new(0f, -1f),
        new(0.7071f, 0.7071f), new(-0.7071f, 0.7071f), new(0.7071f, -0.7071f), new(-0.7071f, -0.7071f),
    ];

    /// <summary>
    /// The context per player (one, two), built on first use and dropped whenever something it is
    /// built from changes.
    /// </summary>
    private readonly Engine_UiValueSources.Context[] _contexts = new Engine_UiValueSources.Context[2];

    /// <summary>The value sources the pieces read; null for the standalone ones.</summary>
    public Engine_UiValueSources.Context Sources
    {
        get => _sources;
        // Clearing both slots makes the next ContextFor rebuild from the new value. Every setter
        // that feeds a context must do this.
        set { _sources = value; _contexts[0] = _contexts[1] = null; }
    }
    private Engine_UiValueSources.Context _sources;

    /// <summary>Whether this overlay draws player two's HUD.</summary>
    public bool ForPlayerTwo
    {
        get => _forPlayerTwo;
        set { _forPlayerTwo = value; _contexts[0] = _contexts[1] = null; }
    }
    private bool _forPlayerTwo;

    /// <summary>Per follow, whether it names an element on player two's side.</summary>
    private readonly Dictionary<string, bool> _followsTwo = [];

    /// <summary>Finds the node a piece's follow names.</summary>
    public Func<string, Node3D> FindPiece { get; set; }

    /// <summary>The groups pieces may be placed by, by name.</summary>
    public IReadOnlyDictionary<string, Engine_HudModGroups.Group> Groups { get; set; }

    /// <summary>The context for a piece: its player's, with the preview as stand-in while one is
    /// set. Built once per player and reset on any change that could mean other values.</summary>
    private Engine_UiValueSources.Context ContextFor(Piece piece)
    {
        bool player = piece.Follow.Length > 0 && FollowsPlayerTwo(piece.Follow);
        int player_ = Engine_UiValueSources.PlayerFor(ForPlayerTwo, player);
        return _contexts[player_ - 1] ??= (Sources ?? Standalone).ForPlayer(player_) with
        {
            StandIn = PreviewValue == null && PreviewSource == null
                ? (Sources ?? Standalone).StandIn
                : PreviewStand,
        };
    }

    /// <summary>Whether a follow's first element belongs to player two's seat. Cached per follow:
    /// it is read every frame.</summary>
    private bool FollowsPlayerTwo(string follow)
    {
        // This cache is never cleared, so a follow string keeps the side it was first given.
        if (!_followsTwo.TryGetValue(follow, out bool yes))
        {
            // Only the first name in a comma list decides the side. The layout entry is built with
            // just that name.
            yes = Engine_HudLayout.OwnerOf(new(follow.Split(',')[0].Trim(), "", default, default, "")) ==
                Engine_UiSeats.Seat.PlayerTwo;
            _followsTwo[follow] = yes;
        }
        return yes;
    }

    /// <summary>
    /// A test reading: PreviewSource first, then PreviewValue for any source but the game's own
    /// (a "_max" source reads 100, any other the value times 100), else none.
    /// </summary>
    private float? PreviewStand(string source)
    {
        if (PreviewSource?.Invoke(source) is float mine)
        {
            return mine;
        }
        // For example, PreviewValue 0.4 makes "mod:x" read 40 and "mod:x_max" read 100, so a bar
        // shows 40 %. "game:" sources get no preview reading.
        if (PreviewValue is float number && !source.StartsWith("game:", StringComparison.Ordinal))
        {
            return source.EndsWith("_max", StringComparison.Ordinal) ? 100f : number * 100f;
        }
        return null;
    }

    /// <summary>A test value a mod number with no reading would take (how much, 0..1). Null leaves
    /// the sources' own stand-ins.</summary>
    public float? PreviewValue
    {
        get => _previewValue;
        set { _previewValue = value; _contexts[0] = _contexts[1] = null; }
    }
    private float? _previewValue;

    /// <summary>The test reading per source, from outside. Null leaves it to
    /// <see cref="PreviewValue"/>.</summary>
    public Func<string, float?> PreviewSource
    {
        get => _previewSource;
        set { _previewSource = value; _contexts[0] = _contexts[1] = null; }
    }
    private Func<string, float?> _previewSource;

    /// <summary>The pieces last built.</summary>
    public IReadOnlyList<Piece> Pieces { get; private set; } = [];

    /// <summary>The string database translate tags are looked up in.</summary>
    public Peldelix.Text.Engine_BabelDatabase StringBook { get; set; }

    /// <summary>Paints the text pieces.</summary>
    public Engine_UiTheme Theme { get; set; }

    /// <summary>The window the HUD is laid out for, in points.</summary>
    public Vector2 Window { get; set; } = new(1280f, 720f);

    private readonly List<Built> _built = [];
    // Group transforms resolved this tick, per group and player.
    private readonly Dictionary<(string Group, int Player), Engine_HudModGroups.Transform> _groupsNow = [];
    private Func<string, string> _tag;

    /// <summary>Each visible drawn node with its piece's id.</summary>
    public IEnumerable<(string Id, Node3D Node)> DrawnNodes()
    {
        // Rims are not listed, only the piece's own faces.
        foreach (Built built in _built)
        {
            foreach (Node3D node in new Node3D[] { built.Back, built.Chip, built.Fill, built.Picture, built.Label })
            {
                if (node != null && GodotObject.IsInstanceValid(node) && node.IsVisibleInTree())
                {
                    yield return (built.Piece.Id, node);
                }
            }
        }
    }

    /// <summary>Frees what was drawn before and draws the given pieces.</summary>
    public void Build(IReadOnlyList<Piece> pieces)
    {
        // The rims are children of the label, so they are freed with it.
        foreach (Built old in _built)
        {
            old.Back?.QueueFree();
            old.Chip?.QueueFree();
            old.Fill?.QueueFree();
            old.Picture?.QueueFree();
            old.Label?.QueueFree();
        }
        _built.Clear();

        Pieces = pieces;
        foreach (Piece piece in pieces)
        {
            var built = new Built { Piece = piece };
            // Godot node names may not contain '.'.
            string node = piece.Id.Replace('.', '_');
            if (piece.Kind == Kind.Text)
            {
                built.Label = new MeshInstance3D
                {
                    Name = node,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                AddChild(built.Label);
                built.Rims = Rims(built.Label, piece);
            }
            else if (piece.Kind == Kind.Picture)
            {
                Texture2D first = null;
                // Slides: one texture per frame, all loaded up front and shown by swapping the
                // material's texture.
                if (piece.Textures is { Count: > 0 } slides)
                {
                    built.Textures = new(slides.Count);
                    foreach (string path in slides)
                    {
                        Texture2D slide = LoadTexture(path);
                        if (slide == null)
                        {
                            GD.PushWarning($"[hud-mods] '{piece.Id}' ({piece.Mod}): no texture at '{path}'");
                        }
                        // A missing slide still takes its place in the list, so indices keep
                        // matching the mod's list. The first texture shown is the first slide that
                        // loaded.
                        built.Textures.Add(slide);
                        first ??= slide;
                    }
                }
                else if (piece.Texture.Length > 0)
                {
                    first = LoadTexture(piece.Texture);
                    // Only a single-texture piece gets Own. Slides leave it null.
                    built.Own = first;
                    if (first == null)
                    {
                        GD.PushWarning($"[hud-mods] '{piece.Id}' ({piece.Mod}): no texture at '{piece.Texture}'");
                    }
                }
                var material = new StandardMaterial3D
                {
                    AlbedoTexture = first,
                    AlbedoColor = piece.Tint ?? Colors.White,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                };
                // A window of the texture, by UV scale and offset.
                if (piece.Region is Rect2 window)
                {
                    // The region becomes a UV scale and offset. For example, [0.5, 0, 0.5, 1]
                    // gives scale (0.5, 1) and offset (0.5, 0), which is the right half of the
                    // image.
                    material.Uv1Scale = new(window.Size.X, window.Size.Y, 1f);
                    material.Uv1Offset = new(window.Position.X, window.Position.Y, 0f);
                }
                built.OnMaterial = first;
                built.Picture = new MeshInstance3D
                {
                    Name = node,
                    Mesh = new QuadMesh { Size = piece.Size },
                    MaterialOverride = material,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                AddChild(built.Picture);
            }
            else
            {
                built.Back = Panel($"{node}_back", piece, piece.Back, piece.Border, piece.BorderWidth);
                if (piece.Kind == Kind.Meter)
                {
                    if (piece.Chip is Color chip)
                    {
                        built.Chip = Panel($"{node}_chip", piece, chip, null, 0f);
                    }
                    built.Fill = Panel($"{node}_fill", piece, piece.Fill, null, 0f);
                }
            }
            // Each piece sorts one LayerStep on from the one built before it. Its rims sit half a
            // step back, between it and the previous piece. For example, the third piece gets
            // 0.02, its rims 0.015, and the second piece 0.01.
            float depth = _built.Count * LayerStep;
            foreach (GeometryInstance3D face in new GeometryInstance3D[]
            {
                built.Back, built.Chip, built.Fill, built.Picture, built.Label,
            })
            {
                if (face != null)
                {
                    face.SortingOffset = depth;
                }
            }
            foreach (MeshInstance3D rim in built.Rims ?? [])
            {
                rim.SortingOffset = depth - LayerStep * 0.5f;
            }
            // A piece naming an unknown group still draws at its own placement.
            if (piece.Group.Length > 0 && Groups?.ContainsKey(piece.Group) != true)
            {
                GD.PushWarning($"[hud-mods] '{piece.Id}' ({piece.Mod}): no group '{piece.Group}'; drawn where it is placed");
            }
            _built.Add(built);
        }
        if (_built.Count > 0)
        {
            GD.Print($"[hud-mods] {_built.Count} piece(s) from mods: "
                     + string.Join(", ", _built.ConvertAll(b => b.Piece.Id + " (" + b.Piece.Mod + ")")));
        }
    }

    /// <summary>
    /// The outline's eight offset copies of a text piece's label, at the outline's width, plus one
    /// at the shadow's offset. Null when there is neither rim to draw.
    /// </summary>
    /// <remarks>Called per piece, never per frame, so the meshes it allocates are built once.</remarks>
    private static MeshInstance3D[] Rims(MeshInstance3D label, Piece piece)
    {
        var rims = new List<MeshInstance3D>();
        if (piece.Outline is not null && piece.OutlineWidth > 0f)
        {
            foreach (Vector2 direction in RimDirections)
            {
                rims.Add(Rim(label, direction * piece.OutlineWidth));
            }
        }
        if (piece.Shadow is not null && piece.ShadowOffset != Vector2.Zero)
        {
            rims.Add(Rim(label, piece.ShadowOffset));
        }
        return rims.Count == 0 ? null : [.. rims];
    }

    private static MeshInstance3D Rim(MeshInstance3D label, Vector2 offset)
    {
        var rim = new MeshInstance3D
        {
            Name = "Rim",
            // Up is -Y on screen, through the label's own flip.
            Position = new(offset.X, -offset.Y, -0.0005f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        label.AddChild(rim);
        return rim;
    }

    /// <summary>Gives each rim the label's current mesh and a copy of its material in the outline
    /// or shadow colour, one copy shared per colour.</summary>
    private static void PaintRims(Built built, MeshInstance3D label)
    {
        MeshInstance3D[] rims = built.Rims;
        if (rims == null)
        {
            return;
        }
        Piece piece = built.Piece;
        // Rims 0 to outlines-1 are the outline copies, and any rim after them is the shadow. A new
        // material copy is made only at the first rim of each colour. For example, outline plus
        // shadow gives nine rims: rims 0-7 share one copy and rim 8 has its own.
        int outlines = piece.Outline is not null && piece.OutlineWidth > 0f ? RimDirections.Length : 0;
        Material shared = null;
        for (int i = 0; i < rims.Length; i++)
        {
            MeshInstance3D rim = rims[i];
            rim.Mesh = label.Mesh;
            // A label whose material is not a ShaderMaterial cannot be recoloured, so its rims
            // draw with none.
            if (label.MaterialOverride is not ShaderMaterial uniform)
            {
                rim.MaterialOverride = null;
            }
            else if (i == 0 || i == outlines)
            {
                // A shallow copy, so recolouring it leaves the label's own material untouched.
                rim.MaterialOverride = (ShaderMaterial)uniform.Duplicate(deep: false);
                Engine_UiSceneBuilder.SetTextColour(
                    rim, i < outlines ? piece.Outline.Value : piece.Shadow.Value);
                shared = rim.MaterialOverride;
            }
            else
            {
                rim.MaterialOverride = shared;
            }
        }
    }

    private Engine_UiRoundedPanel Panel(string name, Piece piece, Color fill, Color? border, float width)
    {
        var panel = new Engine_UiRoundedPanel { Name = name };
        // No border line unless the piece asks for one.
        panel.Style(fill, border ?? new Color(0f, 0f, 0f, 0f), border == null ? 0f : width);
        // The default radius is half the height, at most 12. For example, height 10 gives 5 and
        // height 40 gives 12.
        panel.Corner(piece.Corner >= 0f ? piece.Corner : Mathf.Min(piece.Size.Y * 0.5f, 12f));
        AddChild(panel);
        return panel;
    }

    public override void _Process(double delta)
    {
        // Group transforms are worked out afresh every tick.
        Vector2 extent = Engine_HudLayout.CanvasExtent(Window);
        float scale = Engine_HudLayout.Scale(extent);
        _groupsNow.Clear();
        foreach (Built built in _built)
        {
            Piece piece = built.Piece;
            Vector2 size = piece.Size;
            if (piece.WidthFrom.Length > 0)
            {
                if (Resolve(piece.WidthFrom, piece) is not float width)
                {
                    Hide(built);
                    continue;
                }
                // For example, a width source of 30 with widthPerUnit 2 gives 60 points before
                // scaling, kept between MinWidth and MaxWidth.
                size.X = Mathf.Clamp(width * piece.WidthPerUnit, piece.MinWidth, piece.MaxWidth);
            }
            size *= scale;
            Vector2 centre;
            if (piece.Follow.Length > 0)
            {
                if (FollowedRect(built) is not Rect2 rect)
                {
                    Hide(built);
                    continue;
                }
                // A followed piece with no width of its own takes the followed rect's width.
                if (size.X <= 0f)
                {
                    size.X = rect.Size.X;
                }
                // Measured from the rect's Position corner, not its middle. The offset's Y is
                // subtracted, which is the same flip the rims use.
                centre = new(
                    rect.Position.X + piece.Offset.X * scale,
                    rect.Position.Y - piece.Offset.Y * scale);
            }
            else
            {
                centre = Engine_HudLayout.Place(new(piece.Id, "", piece.Anchor, piece.Offset, ""), extent);
            }
            // Labels and pictures scale through the node's Scale, so they take the group scale
            // here. Meters and panels take it through size instead.
            float pieceScale = scale;
            // A piece a group places moves and scales as the group says.
            if (piece.Group.Length > 0 && Groups != null && Groups.TryGetValue(piece.Group, out Engine_HudModGroups.Group group))
            {
                Engine_UiValueSources.Context context = ContextFor(piece);
                // Keyed by player too, so each player's copy of a group resolves against its own
                // values.
                if (!_groupsNow.TryGetValue((group.Id, context.Player), out Engine_HudModGroups.Transform now))
                {
                    // Resolved once per group and player each tick.
                    now = Engine_HudModGroups.Resolve(group, context);
                    _groupsNow[(group.Id, context.Player)] = now;
                }
                centre = Engine_HudModGroups.Apply(centre, group, now, extent);
                size *= now.Scale;
                pieceScale = scale * now.Scale;
            }
            if (built.Label is { } label)
            {
                if (!DrawText(built, label))
                {
                    Hide(built);
                    continue;
                }
                label.Scale = new(pieceScale, pieceScale, 1f);
                label.Position = new(centre.X, centre.Y, Depth);
                label.Visible = true;
                continue;
            }
            // The placed point is the piece's corner, but quads and panels are positioned by their
            // middle. For example, a point at (100, 50) with size (200, 10) puts the middle at
            // (200, 45).
            Vector2 mesh = centre + new Vector2(size.X * 0.5f, -size.Y * 0.5f);
            if (built.Picture is { } picture)
            {
                // Texture order: the HUD override first, then the indexed slide, then the single
                // texture.
                Texture2D texture = StatedTexture(built, ContextFor(piece).Player);
                if (texture == null && built.Textures is { } slides)
                {
                    // The index is floored, so 2.7 picks slide 2. A missing, negative or
                    // out-of-range index picks nothing. Own is null for slide pieces, so such a
                    // piece is hidden.
                    int at = Resolve(piece.Index, piece) is float number ? (int)Mathf.Floor(number) : -1;
                    texture = at >= 0 && at < slides.Count ? slides[at] : null;
                }
                texture ??= built.Own;
                if (texture == null)
                {
                    Hide(built);
                    continue;
                }
                // The material's texture is set only when it changes. OnMaterial records what is
                // on it now.
                if (built.OnMaterial != texture && picture.MaterialOverride is
                    StandardMaterial3D material)
                {
                    material.AlbedoTexture = texture;
                    built.OnMaterial = texture;
                }
                picture.Scale = new(pieceScale, pieceScale, 1f);
                picture.Position = new(mesh.X, mesh.Y, Depth);
                picture.Visible = true;
                // A touch piece reports its drawn face as its touch area, player one's only.
                if (piece.Touch.Length > 0 && ContextFor(piece).Player <= 1 && picture.IsVisibleInTree() && picture.Mesh != null)
                {
                    Aabb face = picture.GlobalTransform * picture.GetAabb();
                    ModInputTouch.HudArea(piece.Touch,
                        new Rect2(face.Position.X, face.Position.Y, face.Size.X, face.Size.Y));
                }
                continue;
            }
            if (piece.Kind == Kind.Panel)
            {
                Fit(built.Back, mesh, size, Depth);
                continue;
            }
            // A meter needs both numbers. Either one missing hides it for this frame.
            if (Resolve(piece.Max, piece) is not float max || Resolve(piece.Value, piece) is not float value)
            {
                Hide(built);
                continue;
            }
            // A max of zero or less draws an empty bar. For example, value 30 against max 120
            // fills 0.25, and 150 against 120 is held at 1.
            float fraction = max > 0f ? Mathf.Clamp(value / max, 0f, 1f) : 0f;
            Fit(built.Back, mesh, size, Depth);
            // The fill a step in front of the back, so the two never z-fight.
            const float Step = 0.002f;
            Bar(built.Fill, mesh, size, fraction, Depth + Step);
            // The ghost: jumps up with the fill, and after the hold drains down to it. Drawn between
            // the back and the fill.
            if (built.Chip is not { } chip)
            {
                continue;
            }
            // The ghost never sits below the fill: a rise lifts it at once and restarts the hold.
            // ChipFraction starts at -1, so the first frame always lifts it to the fill.
            if (built.ChipFraction < fraction)
            {
                built.ChipFraction = fraction;
                built.ChipHeld = 0f;
            }
            else if (built.ChipFraction > fraction)
            {
                built.ChipHeld += (float)delta;
                if (built.ChipHeld >= ChipHoldSeconds)
                {
                    built.ChipFraction = Mathf.Max(
                        fraction, built.ChipFraction - ChipDrainPerSecond * (float)delta);
                }
            }
            // The ghost sits half a step in front of the back and half a step behind the fill, so
            // it shows only where the fill has left.
            Bar(chip, mesh, size, built.ChipFraction, Depth + Step * 0.5f);
        }
    }

    /// <summary>
    /// A text piece, face and rims both: its text for the piece's context, each frame, repainted
    /// only when it changes. False when the text has no value or there is no theme.
    /// </summary>
    private bool DrawText(Built built, MeshInstance3D label)
    {
        Piece piece = built.Piece;
        // The Tag delegate is made once, not on every frame.
        string text = Engine_HudModText.Resolve(piece.Text, piece.Format, ContextFor(piece), _tag ??= Tag);
        if (text == null || Theme == null)
        {
            return false;
        }
        // ShownText starts null, so the first frame always paints. The rims share the label's
        // mesh, so they are repainted with it.
        if (text != built.ShownText)
        {
            built.ShownText = text;
            Theme.Paint(label, text, piece.TextSize, piece.TextColour ?? DefaultTextColour, piece.Align);
            PaintRims(built, label);
        }
        return true;
    }

    private string Tag(string tag)
    {
        // An empty translation counts as none.
        return StringBook != null && StringBook.TryGetString(tag, out string text) && text.Length > 0 ? text : null;
    }

    /// <summary>
    /// A bar's filled strip over its full panel: the meter fills from the left, so the strip's
    /// left edge stays put and its right edge runs out to the fraction's place. Hidden when
    /// narrower than half a point.
    /// </summary>
    private static void Bar(Engine_UiRoundedPanel panel, Vector2 centre, Vector2 size, float fraction, float z)
    {
        // For example, size 200 at fraction 0.25 gives a 50-point strip, moved 75 left so that its
        // left edge stays on the bar's.
        var strip = new Vector2(size.X * fraction, size.Y);
        if (strip.X < 0.5f)
        {
            panel.Visible = false;
            return;
        }
        Fit(panel, new(centre.X - (size.X - strip.X) * 0.5f, centre.Y), strip, z);
    }

    /// <summary>
    /// The rims are the label's children, so they hide with it.
    /// </summary>
    private static void Hide(Built built)
    {
        if (built.Back != null)
        {
            built.Back.Visible = false;
        }
        if (built.Chip != null)
        {
            built.Chip.Visible = false;
        }
        if (built.Fill != null)
        {
            built.Fill.Visible = false;
        }
        if (built.Picture != null)
        {
            built.Picture.Visible = false;
        }
        if (built.Label != null)
        {
            built.Label.Visible = false;
        }
    }

    /// <summary>
    /// The rect a following piece rides, in this overlay's local space: the first of the elements
    /// the piece names under the followed root that is drawn now, or the whole root when it names
    /// none. Null while nothing followed is drawn.
    /// </summary>
    private Rect2? FollowedRect(Built built)
    {
        Piece piece = built.Piece;
        if (FindPiece?.Invoke(piece.Follow) is not Node3D root || !root.IsVisibleInTree())
        {
            return null;
        }
        // The names are split once per piece, on commas, trimmed, with empties dropped.
        string[] names = built.FollowNames ??= piece.FollowElement.Split(
            ",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A new root: resolve its elements again.
        if (!ReferenceEquals(built.FollowRoot, root))
        {
            built.FollowRoot = root;
            built.FollowNodes = new Node3D[names.Length];
        }
        Node3D[] nodes = built.FollowNodes;
        for (int i = 0; i < names.Length; i++)
        {
            // Cached, so FindChild does not search the tree every tick; looked up again once the
            // cached node is gone or no longer under the root.
            if (nodes[i] is not { } node || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree() || !root.IsAncestorOf(node))
            {
                node = root.FindChild(names[i], true, false) as Node3D;
                nodes[i] = node;
            }
            if (node is not { } element || !element.IsVisibleInTree())
            {
                continue;
            }
            if (DrawnRect(element) is Rect2 rect)
            {
                return rect;
            }
        }
        // When names are given but none of them is drawn, there is no rect, even if the root is
        // drawn.
        return names.Length > 0 ? null : DrawnRect(root);
    }

    /// <summary>
    /// The visible meshes under a node, joined into one rect in this overlay's local space. Null
    /// when none is drawn.
    /// </summary>
    private Rect2? DrawnRect(Node node)
    {
        Rect2? face = null;
        if (node is MeshInstance3D mesh && mesh.Mesh != null && mesh.IsVisibleInTree())
        {
            Aabb box = mesh.GlobalTransform * mesh.GetAabb();
            // Only two box corners are taken to local space. Min and Abs keep the rect's size
            // positive when the transform flips an axis.
            Vector3 low = ToLocal(box.Position);
            Vector3 high = ToLocal(box.End);
            face = new Rect2(
                Mathf.Min(low.X, high.X), Mathf.Min(low.Y, high.Y),
                Mathf.Abs(high.X - low.X), Mathf.Abs(high.Y - low.Y));
        }
        for (int i = 0, n = node.GetChildCount(); i < n; i++)
        {
            if (DrawnRect(node.GetChild(i)) is Rect2 child)
            {
                // Child rects are merged in, so a root's rect covers every visible mesh under it.
                face = face is Rect2 joined ? joined.Merge(child) : child;
            }
        }
        return face;
    }

    private static void Fit(Engine_UiRoundedPanel panel, Vector2 centre, Vector2 size, float z)
    {
        // Inset by the panel's rim on each side.
        var rim = new Vector2(18f, 9f);
        Vector2 inner = size - rim * 2f;
        panel.Fit(new(centre - inner * 0.5f, inner), z);
    }

    /// <summary>A source's number for the piece's context.</summary>
    private float? Resolve(string source, Piece piece)
    {
        return Engine_UiValueSources.Number(source, ContextFor(piece));
    }

    /// <summary>A picture's texture, through <see cref="LoadAnyTexture"/>.</summary>
    private static Texture2D LoadTexture(string path)
    {
        return LoadAnyTexture(path);
    }

    /// <summary>
    /// The texture the HUD overrides give this piece for the player, re-read only when the
    /// overrides or the player change. Null in the editor or without one.
    /// </summary>
    private static Texture2D StatedTexture(Built built, int player)
    {
        // The overrides are re-read only when their Generation or the player differs from what was
        // last read.
        int stamp = Engine_UiHudOverrides.Generation;
        if (built.StatedGeneration != stamp || built.StatedPlayer != player)
        {
            built.StatedGeneration = stamp;
            built.StatedPlayer = player;
            // An empty icon counts as none.
            built.Stated = Engine.IsEditorHint()
                || Engine_UiHudOverrides.IconForPiece(player, built.Piece.Id) is not string icon || icon.Length == 0
                ? null
                : LoadAnyTexture(icon);
        }
        return built.Stated;
    }

    /// <summary>
    /// A texture by path: res://, else a png from the game's files or an enabled mod, else a game
    /// texture (a leading game:// is optional). Cached per path for the session, misses included.
    /// </summary>
    public static Texture2D LoadAnyTexture(string path)
    {
        // The cache is keyed by the trimmed path, ignoring case. A miss is stored too, so a
        // missing texture warns once and is not looked up again.
        string key = (path ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            return null;
        }
        if (_anyTextures.TryGetValue(key, out Texture2D loaded))
        {
            return loaded;
        }
        Texture2D texture = null;
        if (key.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
        {
            texture = ResourceLoader.Exists(key) ? ResourceLoader.Load<Texture2D>(key) : null;
        }
        else
        {
            string rel = key.Replace('\\', '/');
            if (rel.StartsWith("game://", StringComparison.OrdinalIgnoreCase))
            {
                rel = rel["game://".Length..];
            }
            rel = rel.TrimStart('/');
            if (rel.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                // The game's own files come before an enabled mod's file at the same path.
                byte[] bytes = Engine_BnkTextureLoader.ReadBytes(rel) ?? ModEntries.ReadEnabledBytes(rel);
                var image = new Image();
                // With mipmaps, so a small icon stays smooth when scaled down.
                if (bytes != null && image.LoadPngFromBuffer(bytes) == Error.Ok)
                {
                    image.GenerateMipmaps();
                    texture = ImageTexture.CreateFromImage(image);
                }
            }
            else
            {
                if (!rel.EndsWith(".tex", StringComparison.OrdinalIgnoreCase))
                {
                    rel += ".tex";
                }
                Engine_BnkTextureLoader.EnsureRegistered();
                string gameUri = "game://" + rel.ToLowerInvariant();
                texture = ResourceLoader.Exists(gameUri) ? ResourceLoader.Load<Texture2D>(gameUri) : null;
            }
        }
        if (texture == null)
        {
            GD.PushWarning($"[hud-mods] no texture at '{key}' (a game texture, an enabled mod's PNG or res://)");
        }
        _anyTextures[key] = texture;
        return texture;
    }

    private static readonly Dictionary<string, Texture2D> _anyTextures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every enabled mod's own ui/hud.json, merged. A malformed file warns and adds
    /// nothing, so a typo never empties the rest of the overlay.</summary>
    public static ModLayout LoadFromMods()
    {
        return LoadFrom(ModEntries.ReadEnabledText(ModHudPath));
    }

    /// <summary>
    /// Every piece to draw (including the player-two twins built from them), every id a mod asked
    /// hidden, the clones, scales and groups, mod by mod in enabled order: a repeated id is logged
    /// and the later mod's piece stands.
    /// </summary>
    public static ModLayout LoadFrom(IEnumerable<(string Mod, string Json)> files)
    {
        // ids keeps each id where it was first seen. A later mod's piece replaces the content but
        // keeps that place. For example, mods A then B both defining "hp" draw B's "hp" in A's
        // position.
        var byId = new Dictionary<string, Piece>(StringComparer.Ordinal);
        var ids = new List<string>();
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        var clones = new Dictionary<string, Clone>(StringComparer.Ordinal);
        var scales = new Dictionary<string, float>(StringComparer.Ordinal);
        var groups = new Dictionary<string, Engine_HudModGroups.Group>(StringComparer.Ordinal);
        foreach ((string mod, string json) in files)
        {
            // Clones, scales and groups with a repeated id are overwritten by the later mod
            // without a log.
            ParseClones(json, mod, clones, scales);
            ParseGroups(json, mod, groups);
            foreach (Piece piece in Parse(json, mod, hidden))
            {
                if (byId.TryGetValue(piece.Id, out Piece existing))
                {
                    GD.Print($"[hud-mods] '{piece.Id}': mod '{mod}' replaces mod '{existing.Mod}'");
                }
                else
                {
                    ids.Add(piece.Id);
                }
                byId[piece.Id] = piece;
            }
        }
        // Player-two twins are made only after every mod is merged, so each twin copies the piece
        // that won.
        return new(Engine_HudModTwins.WithPlayerTwoTwins(ids.ConvertAll(id => byId[id])),
                   hidden, new List<Clone>(clones.Values), scales, groups);
    }

    /// <summary>
    /// A mod's own groups: each one's anchor, pivot, scale source, offset and touch scale. A group
    /// that is not an object warns and is skipped.
    /// </summary>
    private static void ParseGroups(string text, string mod, Dictionary<string, Engine_HudModGroups.Group> groups)
    {
        // Each file is parsed once here, once for clones and once for pieces. Only Parse warns
        // when the file is not an object.
        Variant parsed = Json.ParseString(text);
        if (parsed.VariantType != Variant.Type.Dictionary
            || !parsed.AsGodotDictionary().TryGetValue("groups", out Variant entries) || entries.VariantType != Variant.Type.Dictionary)
        {
            return;
        }
        foreach ((Variant key, Variant value) in entries.AsGodotDictionary())
        {
            string name = key.AsString();
            if (value.VariantType != Variant.Type.Dictionary)
            {
                Godot.GD.PushWarning($"[hud-mods] {mod}:{ModHudPath}: group '{name}' is not an object; skipped");
                continue;
            }
            var record = value.AsGodotDictionary();
            Vector2 anchor = Pair(record, "anchor", Vector2.Zero);
            // Optional offset, a 2-array whose entries are kept as text, so each may be a number
            // or a source evaluated at resolve time.
            string groupOffsetX = "";
            string groupOffsetY = "";
            if (record.TryGetValue("offset", out Variant groupOffset) && groupOffset.VariantType == Variant.Type.Array)
            {
                var pair = groupOffset.AsGodotArray();
                if (pair is { Count: 2 })
                {
                    groupOffsetX = pair[0].AsString();
                    groupOffsetY = pair[1].AsString();
                }
            }
            groups[name] = new(name, mod,
                new Engine_HudLayout.Anchor(anchor.X, anchor.Y), Pair(record, "pivot", Vector2.Zero),
                Text(record, "scale"), groupOffsetX, groupOffsetY,
                Number(record, "touchScale", 1f));
        }
    }

    /// <summary>
    /// A mod's own file-level scales and clones: each clone's source piece, offset, hue, icon,
    /// value and bar swaps and slides. A clone without an id or source warns and is skipped, the
    /// rest of the file carries on.
    /// </summary>
    private static void ParseClones(string text, string mod, Dictionary<string, Clone> clones, Dictionary<string, float> scales)
    {
        Variant parsed = Json.ParseString(text);
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            return;
        }
        var file = parsed.AsGodotDictionary();
        if (file.TryGetValue("scale", out Variant layoutScale) && layoutScale.VariantType == Variant.Type.Dictionary)
        {
            foreach ((Variant name, Variant value) in layoutScale.AsGodotDictionary())
            {
                scales[name.AsString()] = (float)value.AsDouble();
            }
        }
        if (!file.TryGetValue("clones", out Variant block) || block.VariantType != Variant.Type.Array)
        {
            return;
        }
        foreach (Variant entry in block.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }
            Godot.Collections.Dictionary record = entry.AsGodotDictionary();
            string id = Text(record, "id");
            string of = Text(record, "of");
            if (id.Length == 0 || of.Length == 0)
            {
                GD.PushWarning($"[hud-mods] {mod}:{ModHudPath}: a clone needs \"id\" and \"of\"; skipped");
                continue;
            }
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (record.TryGetValue("values", out Variant map) && map.VariantType == Variant.Type.Dictionary)
            {
                foreach ((Variant target, Variant source) in map.AsGodotDictionary())
                {
                    values[target.AsString()] = source.AsString();
                }
            }
            var bars = new Dictionary<string, string>(StringComparer.Ordinal);
            if (record.TryGetValue("bars", out Variant paths) && paths.VariantType == Variant.Type.Dictionary)
            {
                foreach ((Variant name, Variant path) in paths.AsGodotDictionary())
                {
                    bars[name.AsString()] = path.AsString();
                }
            }
            string iconElement = "";
            var iconTextures = new List<string>();
            if (record.TryGetValue("icon", out Variant portrait) && portrait.VariantType == Variant.Type.Dictionary)
            {
                Godot.Collections.Dictionary icon = portrait.AsGodotDictionary();
                iconElement = Text(icon, "element");
                iconTextures = Strings(icon, "textures");
            }
            // Slides: a slide number, 1 or more, per path; anything else warns and is ignored.
            Dictionary<string, int> slides = null;
            if (record.TryGetValue("slides", out Variant cut) && cut.VariantType == Variant.Type.Dictionary)
            {
                foreach ((Variant path, Variant number) in cut.AsGodotDictionary())
                {
                    // A numeric slide is truncated, so 2.9 becomes 2. A string must be an integer.
                    // Anything else becomes 0 and is ignored with a warning.
                    int slide = number.VariantType switch
                    {
                        Variant.Type.Int or Variant.Type.Float => (int)number.AsDouble(),
                        Variant.Type.String when int.TryParse(number.AsString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) => n,
                        _ => 0,
                    };
                    if (slide <= 0)
                    {
                        GD.PushWarning($"[hud-mods] {mod}:{ModHudPath} clone '{id}': slide for '{path.AsString()}' is not a slide number (1 past the master); ignored");
                    }
                    else
                    {
                        (slides ??= new(StringComparer.Ordinal))[path.AsString()] = slide;
                    }
                }
            }
            clones[id] = new(id, mod, of,
                Pair(record, "offset", Vector2.Zero), Number(record, "hue", 0f),
                Strings(record, "hueElements"), iconElement, iconTextures, values, bars, slides);
        }
    }

    private static List<string> Strings(Godot.Collections.Dictionary record, string key)
    {
        var list = new List<string>();
        if (record.TryGetValue(key, out Variant block) && block.VariantType == Variant.Type.Array)
        {
            foreach (Variant element in block.AsGodotArray())
            {
                list.Add(element.AsString());
            }
        }
        return list;
    }

    /// <summary>A meter expression's ratio against the standalone sources.</summary>
    public static float? MeterValue(string expression)
    {
        // Reads only the standalone sources, never Sources or a preview.
        return Engine_UiValueSources.Ratio(expression, Standalone);
    }

    /// <summary>
    /// A mod's own hud.json: its pieces, with the ids under "hide" added to hidden. A malformed
    /// piece warns and is skipped, the rest of the file carries on. Split from
    /// <see cref="LoadFromMods"/> so a test feeds it text.
    /// </summary>
    public static List<Piece> Parse(string text, string mod, HashSet<string> hidden)
    {
        var pieces = new List<Piece>();
        Variant parsed = Json.ParseString(text);
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            Godot.GD.PushWarning($"[hud-mods] {mod}:{ModHudPath} is not a JSON object; ignored");
            return pieces;
        }
        var file = parsed.AsGodotDictionary();
        // The hide list applies even when the file has no pieces.
        if (file.TryGetValue("hide", out Variant hide) && hide.VariantType == Variant.Type.Array)
        {
            foreach (Variant id in hide.AsGodotArray())
            {
                hidden.Add(id.AsString());
            }
        }
        if (!file.TryGetValue("pieces", out Variant list) || list.VariantType != Variant.Type.Array)
        {
            return pieces;
        }
        foreach (Variant entry in list.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }
            Godot.Collections.Dictionary record = entry.AsGodotDictionary();
            string id = Text(record, "id");
            if (id.Length == 0)
            {
                GD.PushWarning($"[hud-mods] {mod}:{ModHudPath}: a piece has no id; skipped");
                continue;
            }
            // A missing or unknown kind makes a meter.
            Kind kind = Text(record, "kind") switch { "picture" => Kind.Picture, "panel" => Kind.Panel,
                                                       "text" => Kind.Text, _ => Kind.Meter };
            Vector2 anchor = Pair(record, "anchor", Vector2.Zero);
            pieces.Add(new(
                id, mod, kind,
                new(anchor.X, anchor.Y),
                Pair(record, "offset", Vector2.Zero),
                kind == Kind.Text ? Vector2.Zero : Pair(record, "size", new(200f, 10f)),
                Text(record, "value"), 
                record.TryGetValue("max", out Variant mx) ? mx.AsString() : "1", 
                ColourOf(record, "fill", new(0.25f, 0.69f, 0.29f, 1f)) ?? new Color(0.25f, 0.69f, 0.29f, 1f), 
                ColourOf(record, "back", new(0f, 0f, 0f, 0.6f)) ?? new Color(0f, 0f, 0f, 0.6f), 
                Text(record, "texture"),
                Text(record, "follow"),
                Text(record, "followElement"),
                Text(record, "widthFrom"),
                Number(record, "widthPerUnit", 1f), Number(record, "minWidth", 0f), Number(record, "maxWidth", 100000f),
                ColourOf(record, "chip", null), ColourOf(record, "border", null), 
                Number(record, "borderWidth", 1f), Number(record, "corner", -1f),
                record.ContainsKey("textures") ? Strings(record, "textures") : null,
                Text(record, "index"), Text(record, "text"), Text(record, "format"),
                kind == Kind.Text ? PointSize(record) : 18,
                ColourOf(record, "colour", null), Engine_HudModText.Align(Text(record, "align")),
                RegionOf(record),
                record.TryGetValue("each", out Variant each) && each.VariantType == Variant.Type.Bool && each.AsBool(),
                kind != Kind.Picture ? null : ColourOf(record, "tint", null),
                Text(record, "group"),
                kind != Kind.Text ? null : ColourOf(record, "outline", null),
                Number(record, "outlineWidth", 1.5f),
                kind != Kind.Text ? null : ColourOf(record, "shadow", null),
                Pair(record, "shadowOffset", new(1.5f, 1.5f)),
                TouchAction(mod, Text(record, "touch"))));
        }
        return pieces;
    }

    /// <summary>
    /// The touch action, spelled under the mod's own name unless it already is. Empty stays empty.
    /// </summary>
    private static string TouchAction(string mod, string action)
    {
        action = action.Trim();
        // For example, mod "fx" with "jump" gives "fx.jump", and "fx.jump" stays as it is.
        return action.Length == 0 || action.StartsWith(mod + ".", StringComparison.Ordinal) ? action : mod + "." + action;
    }

    /// <summary>
    /// The window of the image a picture takes (region: [u, v, width, height]), through
    /// <see cref="Region"/>. Null without a usable window.
    /// </summary>
    private static Rect2? RegionOf(Godot.Collections.Dictionary record)
    {
        return record.TryGetValue("region", out Variant window) && window.VariantType == Variant.Type.Array
            && window.AsGodotArray() is { Count: 4 } coords
                ? Region((float)coords[0].AsDouble(), (float)coords[1].AsDouble(),
                         (float)coords[2].AsDouble(), (float)coords[3].AsDouble())
                : null;
    }

    /// <summary>
    /// The fraction of the image a window covers, kept inside it: a window past an edge is cut to
    /// it, a window that empties is nothing, so a bad one draws the texture whole.
    /// </summary>
    public static Rect2? Region(float u, float v, float w, float h)
    {
        // For example, (0.8, 0, 0.5, 1) is cut to width 0.2. (1, 0, 0.5, 1) has no width left and
        // gives null.
        u = Mathf.Clamp(u, 0f, 1f);
        v = Mathf.Clamp(v, 0f, 1f);
        w = Mathf.Clamp(w, 0f, 1f - u);
        h = Mathf.Clamp(h, 0f, 1f - v);
        return w > 0f && h > 0f ? new Rect2(u, v, w, h) : null;
    }

    private static int PointSize(Godot.Collections.Dictionary record)
    {
        // A number is rounded and kept at least 1, so 12.6 gives 13. A non-number falls back to
        // 18.
        return record.TryGetValue("size", out Variant size)
            && (size.VariantType is Variant.Type.Int or Variant.Type.Float)
                ? Mathf.Max(1, Mathf.RoundToInt(size.AsDouble())) : 18;
    }

    /// <summary>A key's text, or "" when absent.</summary>
    private static string Text(Godot.Collections.Dictionary record, string key)
    {
        return record.TryGetValue(key, out Variant value) ? value.AsString() : "";
    }

    private static float Number(Godot.Collections.Dictionary record, string key, float fallback)
    {
        return record.TryGetValue(key, out Variant value) ? (float)value.AsDouble() : fallback;
    }

    private static Vector2 Pair(Godot.Collections.Dictionary record, string key, Vector2 fallback)
    {
        if (!record.TryGetValue(key, out Variant value) || value.VariantType != Variant.Type.Array)
        {
            return fallback;
        }
        Godot.Collections.Array pair = value.AsGodotArray();
        // An array of any length but two falls back.
        return pair.Count != 2 ? fallback : new((float)pair[0].AsDouble(), (float)pair[1].AsDouble());
    }

    private static Color? ColourOf(Godot.Collections.Dictionary record, string key, Color? fallback)
    {
        // A colour string Godot cannot read takes the fallback.
        return record.TryGetValue(key, out Variant value) && Color.HtmlIsValid(value.AsString())
            ? Color.FromHtml(value.AsString()) : fallback;
    }

    /// <summary>One piece, as a mod asked for it.</summary>
    /// <param name="Anchor">Which part of the screen the placement measures from (0-1 each).</param>
    /// <param name="Offset">The nudge applied from that part, in unscaled points.</param>
    /// <param name="Kind">How the piece is drawn.</param>
    /// <param name="Value">How much, as a source expression: no value draws nothing.</param>
    /// <param name="Max">What full is, the same way.</param>
    /// <param name="Fill">The bar's fill colour.</param>
    /// <param name="Back">The bar's or panel's background colour.</param>
    /// <param name="Texture">A picture's texture path.</param>
    /// <param name="WidthFrom">A source the width is read from instead, times
    /// <paramref name="WidthPerUnit"/>, kept between the two width bounds.</param>
    /// <param name="Chip">A ghost bar behind the fill, draining to it after a hold.</param>
    /// <param name="Border">An outline when asked for.</param>
    /// <param name="Corner">A rounded end's radius in points, or -1 for half the height, at most 12.</param>
    /// <param name="Region">A window of the picture's image, fractions of its width and height.
    /// Null is the whole image.</param>
    /// <param name="Index">A source picking the slide out of <paramref name="Textures"/>.</param>
    /// <param name="Touch">The action a touch on this picture reports. Empty is none.</param>
    public sealed record Piece(
        string Id, string Mod, Kind Kind, Engine_HudLayout.Anchor Anchor, Vector2 Offset, Vector2 Size,
        string Value, string Max, Color Fill, Color Back,
        string Texture, string Follow = "", string FollowElement = "",
        string WidthFrom = "", float WidthPerUnit = 1f, float MinWidth = 0f, float MaxWidth = 100000f,
        Color? Chip = null, Color? Border = null, float BorderWidth = 0f, float Corner = -1f,
        List<string> Textures = null, string Index = "", string Text = "", string Format = "",
        int TextSize = 18, Color? TextColour = null, int Align = 0,
        Rect2? Region = null, bool Each = false, Color? Tint = null, string Group = "",
        Color? Outline = null, float OutlineWidth = 0f, Color? Shadow = null, Vector2 ShadowOffset = default,
        string Touch = ""
    );

    /// <summary>
    /// One clone as a mod asked for it: the piece it copies, its offset and hue, its icon, and the
    /// value, bar and slide swaps it makes.
    /// </summary>
    public sealed record Clone(
        string Id, string Mod, string Of, Vector2 Offset, float Hue,
        List<string> HueElements, string IconElement, List<string> IconTextures,
        Dictionary<string, string> Values, Dictionary<string, string> Bars,
        Dictionary<string, int> Slides = null);

    /// <summary>
    /// The enabled mods' hud.json files, merged: what they draw, what they hide, and their clones,
    /// scales and groups.
    /// </summary>
    public sealed record ModLayout(
        List<Piece> Pieces, HashSet<string> Hidden, List<Clone> Clones,
        Dictionary<string, float> Scales,
        Dictionary<string, Engine_HudModGroups.Group> Groups = null);

    /// <summary>
    /// One built piece: its nodes, plus the per-frame state kept between ticks.
    /// </summary>
    private sealed class Built
    {
        public required Piece Piece;
        public Engine_UiRoundedPanel Back;
        public Engine_UiRoundedPanel Chip;
        public Engine_UiRoundedPanel Fill;
        public MeshInstance3D Picture;
        public MeshInstance3D Label;
        public MeshInstance3D[] Rims;
        public string ShownText;
        public List<Texture2D> Textures;
        public float ChipHeld;
        public string[] FollowNames;
        public Node3D FollowRoot;
        public Node3D[] FollowNodes;
        public Texture2D Own;
        public int StatedPlayer;
        public Texture2D Stated;
        public Texture2D OnMaterial;
        public int Shown = -2;
        /// <summary>
        /// -1 is below any fraction, so the first frame always lifts the ghost.
        /// </summary>
        public float ChipFraction = -1f;
        public int StatedGeneration = -1;
    }

    public enum Kind
    {
        /// <summary>A bar of between none and all of its Fill.</summary>
        Meter = 0,
        /// <summary>A corner-rounded panel in its Back colour.</summary>
        Panel = 1,
        /// <summary>A texture, tinted, unshaded and alpha-blended.</summary>
        Picture = 2,
        /// <summary>
        /// A text painted by the theme, size in unscaled points, its colour from TextColour (or the
        /// default), with optional outline and shadow.
        /// </summary>
        Text = 3,
    }
}
