using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Fable III's world icon HUD layer.
/// </summary>
public partial class Fable3WorldIcons : SubViewportContainer
{
    /// <summary>
    /// The viewport's height in canvas units.
    /// </summary>
    const float CanvasHeight = 720;

    /// <summary>
    /// Canvas pixels per world unit.
    /// </summary>
    const float PixelsPerUnit = 1.0110584f;

    /// <summary>
    /// The radius of the charge ring around an emotion square, in world units.
    /// </summary>
    const float RingRadius = 14;

    /// <summary>
    /// The GUI emotion icon type.
    /// </summary>
    const uint EmotionIconType = 77;

    /// <summary>The words, values and most choices the host hands over per emotion choice.</summary>
    const int ChoiceWords = 8, ChoiceValues = 6, MaxChoices = 16;

    readonly Engine_CameraProjector _projector = new();

    readonly Engine_HudReticule[] _reticules = new Engine_HudReticule[2];
    string _culture = "";
    SubViewport _viewport = null!;
    Camera3D _canvasCamera = null!;
    Engine_HudWorldSprites _sprites = null!;
    Vector2 _fittedTo;
    bool _placed;
    bool _probed;
    Func<Vector3, float?>? _markerDistance;

    /// <summary>Built once, fed without allocating.</summary>
    readonly List<Engine_HudWorldSprites.Sprite> _list = [];

    /// <summary>Art path per hashed texture.</summary>
    readonly Dictionary<uint, string> _pathsByHash = [];

    /// <summary>
    /// Every placed emotion square's charge ring, as overlay-canvas centre, radius, progress and complete.
    /// </summary>
    readonly List<(Vector2 Centre, float Radius, float Progress, bool Complete)> _rings = [];

    /// <summary>Each drawn emotion square's hint flag and size, by icon.</summary>
    readonly Dictionary<uint, (bool HasHint, float Size)> _emotionSquares = [];

    /// <summary>The hero and henchman markers among the world icons.</summary>
    readonly List<HostBridge.WorldSprite> _markerSprites = [];

    /// <summary>
    /// Each marker's texture, drawn centre, size and opacity.
    /// </summary>
    readonly List<(Texture2D Texture, Vector2 Centre, float Size, float Opacity)> _markers = [];

    /// <summary>When each marker first showed, by icon.</summary>
    readonly Dictionary<uint, float> _markerShownAt = [];

    /// <summary>Each marker's placed centre last frame, by icon.</summary>
    readonly Dictionary<uint, Vector2> _markerPlaced = [];

    /// <summary>
    /// Each on-screen marker's lift in world units, kept once measured, by icon.
    /// </summary>
    readonly Dictionary<uint, float> _markerLift = [];

    readonly Dictionary<uint, Texture2D?> _markerArt = [];
    readonly HashSet<uint> _markersReported = [];

    static readonly uint[] _choiceWords = new uint[ChoiceWords * MaxChoices];
    static readonly float[] _choiceValues = new float[ChoiceValues * MaxChoices];
    static readonly byte[] _choiceText = new byte[8192];
    static readonly List<EmotionChoice> _choices = [];

    /// <summary>The hero and the henchman.</summary>
    const uint MarkerHero = 52, MarkerHenchman = 53;

    /// <summary>How long a marker takes to fade in or out.</summary>
    const float MarkerFadeSeconds = 1;

    static Fable3MarkerPlacement.Fades? _heroFades, _henchmanFades;

    /// <summary>Whether any emotion choice is up.</summary>
    public static bool ChoicesUp { get; private set; }

    /// <summary>
    /// One emotion choice the game offers.
    /// </summary>
    public readonly record struct EmotionChoice(
        int Action,
        ulong Player,
        uint Entity,
        uint IconType,
        bool Holdable,
        bool Manual,
        bool Held,
        bool RingOn,
        bool Complete,
        bool Drawn,
        uint Icon,
        Vector3 Anchor,
        float Progress,
        float Speed,
        float Scale,
        string Name,
        string Text,
        string RecordName);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetFable3EmotionChoices")]
    static extern uint PeldelixHostGetFable3EmotionChoices([Out] uint[] words, uint wordCapacity, [Out] float[] values, uint valueCapacity, [Out] byte[] text, uint textCapacity, uint maxChoices);

    /// <summary>
    /// Reads the hero and henchman off-screen icons' fade tracks from the loaded HUD screen.
    /// </summary>
    /// <param name="screen">The loaded indicator screen.</param>
    internal static void UseHud(Engine_UiScreen screen)
    {
        _heroFades = Fable3MarkerPlacement.FadesOf(screen, "HeroOffScreenWorldIcon");
        _henchmanFades = Fable3MarkerPlacement.FadesOf(screen, "HenchmanOffScreenWorldIcon");
        GD.Print($"[fable3-markers] fade tracks: hero {(_heroFades.HasValue ? "read" : "absent")}, henchman {(_henchmanFades.HasValue ? "read" : "absent")}");
    }

    /// <summary>
    /// The emotion choices the game offers right now.
    /// </summary>
    public static IReadOnlyList<EmotionChoice> GetEmotionChoices()
    {
        // The returned list is this shared static list, so the next call overwrites what an
        // earlier caller holds.
        _choices.Clear();

        if (!HostBridge.IsGuestUp)
        {
            return _choices;
        }

        uint count;

        try
        {
            count = PeldelixHostGetFable3EmotionChoices(_choiceWords, (uint)_choiceWords.Length, _choiceValues, (uint)_choiceValues.Length, _choiceText, (uint)_choiceText.Length, MaxChoices);
        }
        catch (EntryPointNotFoundException)
        {
            return _choices;
        }

        var at = 0;

        string Next()
        {
            // Strings arrive back to back, each ended by a zero byte. Without a terminator the
            // rest of the buffer is taken. The read position is clamped to the buffer's end, so
            // any later reads then yield empty strings.
            var end = Array.IndexOf(_choiceText, (byte)0, at);

            if (end < 0)
            {
                end = _choiceText.Length;
            }

            var value = Encoding.UTF8.GetString(_choiceText, at, end - at);
            at = Math.Min(end + 1, _choiceText.Length);

            return value;
        }

        for (var i = 0; i < count; i++)
        {
            var words = i * ChoiceWords;
            var values = i * ChoiceValues;
            // Flag bits: 1 holdable, 2 manual, 4 held, 8 ring on, 16 complete, 32 drawn.
            var flags = _choiceWords[words + 5];
            // Each choice always consumes exactly three strings, in this order. Reading them in a
            // different order or skipping one shifts every later choice's text.
            var name = Next();
            var text = Next();
            var recordName = Next();

            _choices.Add(new EmotionChoice(
                (int)_choiceWords[words],
                (ulong)_choiceWords[words + 2] << 32 | _choiceWords[words + 1],
                _choiceWords[words + 3],
                _choiceWords[words + 4],
                (flags & 1) != 0,
                (flags & 2) != 0,
                (flags & 4) != 0,
                (flags & 8) != 0,
                (flags & 16) != 0,
                (flags & 32) != 0,
                _choiceWords[words + 6],
                new Vector3(_choiceValues[values], _choiceValues[values + 1], _choiceValues[values + 2]),
                _choiceValues[values + 3],
                _choiceValues[values + 4],
                _choiceValues[values + 5],
                name,
                text,
                recordName));
        }

        return _choices;
    }

    /// <summary>
    /// The hero and the henchman, each at whichever side of the frame its own WorldPoint is behind or in.
    /// </summary>
    /// <param name="camera">The game's own camera.</param>
    /// <param name="window">The window in pixels.</param>
    void PlaceMarkers(Camera3D? camera, Vector2 window)
    {
        _markers.Clear();
        if (camera == null || !IsInstanceValid(camera) || !camera.IsInsideTree() || window.X <= 0 || window.Y <= 0 || _markerSprites.Count == 0)
        {
            return;
        }

        // For a 1080-pixel-high window, 1080 × 1.0110584 / 720 ≈ 1.517 pixels per world unit.
        var unit = window.Y * PixelsPerUnit / CanvasHeight;

        foreach (var sprite in _markerSprites)
        {
            // A null result is cached too, so a type with no art is searched for and logged only
            // once.
            if (!_markerArt.TryGetValue(sprite.Type, out var texture))
            {
                if (texture == null)
                {
                    foreach (var (markerType, art) in Fable3IconArt.Paths)
                    {
                        if (markerType == sprite.Type)
                        {
                            texture = Fable3Art.Load(Fable3IconArt.BankPath(art));

                            break;
                        }
                    }
                }

                _markerArt[sprite.Type] = texture;

                if (texture == null)
                {
                    GD.Print($"[fable3-markers] type {sprite.Type}: no art for the type");
                }
            }

            if (texture == null)
            {
                continue;
            }

            // When the marker first showed, for its fade-in.
            if (!_markerShownAt.TryGetValue(sprite.Object, out var shownAt) || sprite.Age < shownAt)
            {
                shownAt = sprite.Age;
                _markerShownAt[sprite.Object] = shownAt;
            }

            // Only the hero and henchman types reach here, so anything that is not the hero is the
            // henchman.
            var fades = sprite.Type == MarkerHero ? _heroFades : _henchmanFades;
            // Fading out runs on the time left: with 0.25 s left, progress is 0.75. Fading in runs
            // on the time since first shown.
            var opacity = sprite.Fading ? Fable3MarkerPlacement.Alpha(fades, true, 1 - sprite.SecondsLeft / MarkerFadeSeconds) : Fable3MarkerPlacement.Alpha(fades, false, (sprite.Age - shownAt) / MarkerFadeSeconds);
            var (placed, side) = PlaceMarker(camera, window, sprite.Object, sprite.Anchor, unit);

            // The marker is raised 25 units and drawn 37.5 units square. At 1080 pixels high that
            // is about 38 px up and a 57 px square.
            _markers.Add((
                texture,
                placed - new Vector2(0, 25 * unit),
                37.5f * unit,
                opacity));

            // Each icon is logged once, and at most 32 icons are logged.
            if (_markersReported.Count < 32 && _markersReported.Add(sprite.Object))
            {
                GD.Print($"[fable3-markers] type {sprite.Type} icon {sprite.Object:X8} entity {sprite.Entity:X8}: drawn {side} at ({placed.X:F0},{placed.Y:F0}) of {window.X:F0}x{window.Y:F0}");
            }
        }

        // Forget the placement and lift of markers no longer on the map.
        if (_markerPlaced.Count > 32)
        {
            var onMap = new HashSet<uint>();

            foreach (var sprite in _markerSprites)
            {
                onMap.Add(sprite.Object);
            }

            // The keys are copied because removing from a dictionary while enumerating it throws.
            foreach (var icon in new List<uint>(_markerPlaced.Keys))
            {
                if (!onMap.Contains(icon))
                {
                    _markerPlaced.Remove(icon);
                    _markerLift.Remove(icon);
                }
            }
        }

        // Forget when markers no longer on the map first showed.
        if (_markerShownAt.Count > 8)
        {
            var onMap = new HashSet<uint>();

            foreach (var sprite in _markerSprites)
            {
                onMap.Add(sprite.Object);
            }

            foreach (var icon in new List<uint>(_markerShownAt.Keys))
            {
                if (!onMap.Contains(icon))
                {
                    _markerShownAt.Remove(icon);
                }
            }
        }
    }

    /// <summary>
    /// Where one marker belongs: at its projection, lifted by its kept lift, when on screen, at the bottom edge when behind the camera, and clamped to the frame.
    /// </summary>
    /// <param name="camera">The game's own camera.</param>
    /// <param name="window">The window in pixels.</param>
    /// <param name="icon">The icon, for the lift kept from one frame to the next.</param>
    /// <param name="guest">The anchor in world space.</param>
    /// <param name="unit">Canvas pixels per world unit.</param>
    (Vector2 Centre, string Side) PlaceMarker(Camera3D camera, Vector2 window, uint icon, Vector3 guest, float unit)
    {
        var world = GameWorld.GuestToGodot(guest);
        var transform = camera.GlobalTransform;
        var forward = -transform.Basis.Z.Normalized();
        var depth = forward.Dot(world - transform.Origin);
        Vector2 placed;
        string side;

        // Projecting a point behind the camera gives a mirrored position. The anchor is moved
        // along the view axis by Push(depth) first, then pinned to the bottom edge.
        if (Fable3MarkerPlacement.Behind(depth))
        {
            placed = camera.UnprojectPosition(world + (forward * Fable3MarkerPlacement.Push(depth)));

            placed.Y = window.Y;
            side = "behind";
        }
        else
        {
            placed = camera.UnprojectPosition(world);
            var onscreen = placed.X >= 0 && placed.X < window.X && placed.Y >= 0 && placed.Y < window.Y;

            if (onscreen)
            {
                // The lift is measured once, from where the marker was placed last frame.
                if (!_markerLift.ContainsKey(icon) && _markerPlaced.TryGetValue(icon, out var placedBefore))
                {
                    var given = MarkerLift(camera, world, placedBefore, unit);

                    if (given is { } granted)
                    {
                        _markerLift[icon] = granted;
                    }
                }

                var lift = _markerLift.TryGetValue(icon, out var cached) ? cached : 0;

                placed = camera.UnprojectPosition(world + new Vector3(0, lift, 0));
            }

            side = onscreen ? "on screen" : "off screen";
        }

        // The clamped centre is what gets stored, and the next frame's lift is measured from it.
        placed = Fable3MarkerPlacement.Clamp(placed, window);
        _markerPlaced[icon] = placed;

        return (placed, side);
    }

    /// <summary>
    /// A marker's lift in world units, what it rises so it shows whole.
    /// </summary>
    /// <param name="camera">The game's own camera.</param>
    /// <param name="world">The anchor in world space.</param>
    /// <param name="placed">The icon's placed centre.</param>
    /// <param name="unit">Canvas pixels per world unit.</param>
    /// <returns>The lift, or null when the anchor is not in front of the camera or no finite, non-zero lift results.</returns>
    static float? MarkerLift(Camera3D camera, Vector3 world, Vector2 placed, float unit)
    {
        // In camera space the view looks down -Z, so a positive depth is in front. The negated
        // test also rejects NaN.
        var depth = -(camera.GlobalTransform.AffineInverse() * world).Z;

        if (!(depth > 0))
        {
            return null;
        }

        var corner = camera.ProjectPosition(Fable3MarkerPlacement.LiftCorner(placed, unit), depth);
        var lift = world.Y - corner.Y;

        // Zero is rejected along with NaN and infinity, so such a marker is measured again rather
        // than kept at no lift.
        return lift != 0 && !float.IsNaN(lift) && !float.IsInfinity(lift) ? lift : null;
    }

    /// <summary>
    /// Listed types are scaled by 64/50 = 1.28 and all others by 32/50 = 0.64, as a factor on the
    /// sprite's own scale.
    /// </summary>
    static float SizeFor(uint type) => type is >= 1 and <= 31 or >= 36 and <= 51 or 63 or 65 or >= 73 and <= 75 ? 64 / 50f : 32 / 50f;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Stretch = true;

        // Rendering starts disabled. SetViewportActive below turns it on only while there is
        // something to draw.
        _viewport = Engine_UiSceneBuilder.CreateCanvasViewport("Canvas", SubViewport.UpdateMode.Disabled);
        AddChild(_viewport);

        var root = new Node3D { Name = "Root" };
        _viewport.AddChild(root);

        _canvasCamera = Engine_UiSceneBuilder.CreateCanvasCamera("CanvasCamera", 0.1f, 500, 100);
        root.AddChild(_canvasCamera);

        _sprites = new Engine_HudWorldSprites
        {
            Name = "WorldSprites",
            ResolveTexture = ResolveTexture,
            Place = PlaceSprite
        };
        root.AddChild(_sprites);

        for (var kind = 0; kind < 2; kind++)
        {
            _reticules[kind] = new Engine_HudReticule
            {
                Name = kind == 0 ? "SpellReticule" : "RangedReticule",
                Look = Fable3Reticles.Look,
                Position = new Vector3(0, 0, 1),
                ResolveTexture = ResolveTexture,
                Place = guest =>
                {
                    var placed = PlaceSprite(guest, 0);

                    return placed is not { } result ? null : result.Canvas;
                }
            };

            root.AddChild(_reticules[kind]);
        }

        foreach (var (_, path) in Fable3IconArt.Paths)
        {
            // Keys are FNV-1 hashes of the lower-cased "art\<path>.tex". Lower-casing makes the
            // match independent of case.
            _pathsByHash[Engine_GameHash.Fnv1($"art\\{path}.tex".ToLowerInvariant())] = Fable3IconArt.BankPath(path);
        }
    }

    /// <summary>Loads a placed icon's texture from the name hash its source path carries.</summary>
    Texture2D? ResolveTexture(uint hash)
    {
        if (!_pathsByHash.TryGetValue(hash, out var path))
        {
            // Hashes missing from the icon table fall back to the asset index.
            path = AssetHashIndex.PathForHash(hash);

            if (path == null)
            {
                GD.Print($"[world-sprites] texture {hash:X8}: no type-table path and no mount entry hashes to it");

                return null;
            }

            GD.Print($"[world-sprites] texture {hash:X8} is the mount's '{path}'");
        }

        var texture = Fable3Art.Load(path);

        if (texture == null)
        {
            GD.Print($"[world-sprites] texture {hash:X8}: the mount has no '{path}'");
        }

        return texture;
    }

    public override void _Process(double delta)
    {
        var viewportSize = GetViewportRect().Size;

        if (Size != viewportSize && viewportSize.X > 0 && viewportSize.Y > 0)
        {
            Position = Vector2.Zero;
            Size = viewportSize;
        }

        // Read again because the container may have just been resized.
        var size = GetViewportRect().Size;

        // The canvas camera is refitted only when the size changes and both sides are non-zero.
        if (size != _fittedTo && size.X > 0 && size.Y > 0)
        {
            _fittedTo = size;
            Engine_UiSceneBuilder.FitCanvasCamera(_canvasCamera, size);
        }

        // The theme is rebuilt on first use and whenever the language changes.
        if (_sprites.Theme == null || _culture != Engine_GameCulture.Current)
        {
            _culture = Engine_GameCulture.Current;
            _sprites.Theme = new Engine_UiTheme
            {
                Fonts = Fable3Fonts.For(_culture),
                Strings = Fable3Strings.Current,
                Textures = Fable3Art.Load
            };
        }

        _list.Clear();
        _markerSprites.Clear();
        _emotionSquares.Clear();

        foreach (var sprite in HostBridge.GetWorldSprites())
        {
            // With the HUD hidden the list stays empty and no markers are gathered.
            if (Fable3Elements.HudHidden)
            {
                break;
            }

            if (sprite.Type == MarkerHero || sprite.Type == MarkerHenchman)
            {
                _markerSprites.Add(sprite);

                continue;
            }

            // Pooled sprites are fed with texture hash 0 and, where their type has a button, that
            // button's keycap.
            var button = sprite.Pooled ? Fable3IconArt.ButtonFor(sprite.Type) : string.Empty;
            var keycap = button.Length > 0 ? Engine_UiKeyGlyphs.KeycapFor(button) : null;

            if (sprite.Type == EmotionIconType)
            {
                _emotionSquares[sprite.Object] = (sprite.Title.Length > 0, sprite.Scale * SizeFor(sprite.Type));
            }

            _list.Add(new Engine_HudWorldSprites.Sprite(
                sprite.Type,
                sprite.Pooled ? 0u : sprite.TextureHash,
                sprite.Colour,
                sprite.Entity,
                sprite.Anchor,
                sprite.Scale * SizeFor(sprite.Type),
                sprite.Title,
                sprite.Opinion,
                sprite.Object,
                "",
                keycap,
                null));
        }

        if (!Fable3Elements.HudHidden && Engine_HudModMarkers.Count != 0)
        {
            // The loader is installed only once.
            Engine_HudModMarkers.LoadIcon ??= name => Engine_HudModMarkers.LoadIconWith(name, Fable3Art.Load);

            var owned = HostBridge.PlayerOwned();

            // The delegate is cached so the method group is not turned into a new delegate every
            // frame.
            Engine_HudModMarkers.ComposeMarkers(_list, owned == 2 ? 2 : 1, owned == 3, _markerDistance ??= MarkerDistanceSquared, Time.GetTicksMsec() / 1000d);
        }

        _sprites.Feed(_list);

        var aiming = false;
        // For a 1920x1080 window the half extent is (1920 / 1080 × 712.125, 712.125) × 0.5 ≈ (633,
        // 356.06).
        var canvasHeight = 712.125f;

        for (var kind = 0; kind < 2; kind++)
        {
            var reticule = _reticules[kind];

            reticule.CanvasHalfExtent = size.Y > 0 ? new Vector2(size.X / size.Y * canvasHeight, canvasHeight) * 0.5f : Vector2.Zero;

            for (var slot = 0; slot < 2; slot++)
            {
                // Stays at 720 when the HUD is hidden and Read is not called. A guest height of
                // 720 gives 712.125 / 720 ≈ 0.989 canvas units per guest pixel.
                var guestHeight = CanvasHeight;
                Engine_HudReticule.Aim? aim = !Fable3Elements.HudHidden ? Fable3Reticles.Read(slot, kind, out guestHeight) : null;

                if (aim.HasValue)
                {
                    aiming = true;
                }

                reticule.UnitsPerGuestPixel = canvasHeight / guestHeight;
                reticule.Feed(slot, aim);
            }
        }

        Engine_UiSceneBuilder.SetViewportActive(_viewport, !GameWorld.CoverHeld && !Fable3Elements.HudHidden && (_list.Count != 0 || aiming));

        // _placed is set by PlaceSprite since the last reset, so the probe reports once, after the
        // first sprite has actually been placed.
        if (_placed && !_probed)
        {
            _probed = true;
            Fable3CanvasProbe.Report("world-sprites", this, _viewport, _canvasCamera, _sprites);
        }

        _placed = false;
        _rings.Clear();

        var choices = GetEmotionChoices();
        // Reflects the host's choices even while the HUD is hidden.
        ChoicesUp = choices.Count > 0;

        var camera = GetWindow().GetCamera3D();
        var window = GetViewportRect().Size;
        var projecting = _projector.Update(camera, window, Engine.GetProcessFrames());

        PlaceMarkers(camera, window);

        if (projecting && !Fable3Elements.HudHidden && window.Y > 0)
        {
            var unit = window.Y * PixelsPerUnit / CanvasHeight;
            var scale = _sprites.PieceScale;

            foreach (var choice in choices)
            {
                // A ring is drawn only for a choice whose ring is on and whose icon was fed as an
                // emotion square this frame.
                if (!choice.RingOn || !_emotionSquares.TryGetValue(choice.Icon, out var square))
                {
                    continue;
                }

                if (!_projector.TryProject(GameWorld.GuestToGodot(choice.Anchor), out var screen, out _))
                {
                    continue;
                }

                // A title adds 18 units, plus half the square's 50-unit height. For example, size
                // 1.28 with a title gives (18 + 32) × scale units, then × unit pixels.
                var lift = ((square.HasHint ? 18 : 0) + 50 * square.Size * 0.5f) * scale;

                // The radius is 14 world units, scaled the same way as the lift.
                _rings.Add((screen - new Vector2(0, lift * unit), RingRadius * scale * unit, choice.Progress, choice.Complete));
            }
        }

        QueueRedraw();
    }

    public override void _Draw()
    {
        foreach (var (texture, centre, size, opacity) in _markers)
        {
            // The stored centre is turned into a top-left corner by half the size on each axis.
            DrawTextureRect(texture, new Rect2(centre - new Vector2(size, size) * 0.5f, new Vector2(size, size)), false, new Color(1, 1, 1, opacity));
        }

        // Returns only after the markers are drawn, so markers still show when no ring is up.
        if (_rings.Count == 0)
        {
            return;
        }

        var pixel = GetViewportRect().Size.Y / CanvasHeight;

        foreach (var (centre, radius, progress, complete) in _rings)
        {
            // Zero progress draws nothing. The arc starts at the top (−π/2) and, with Y down,
            // sweeps clockwise. Progress 0.25 reaches the right side.
            if (progress > 0)
            {
                var sweep = Mathf.Tau * Mathf.Clamp(progress, 0, 1);
                var colour = complete ? new Color(1, 0.86f, 0.55f) : Colors.White;

                // The line width is 3 canvas units, so 4.5 px at 1080 pixels high.
                DrawArc(centre, radius, -Mathf.Pi / 2, -Mathf.Pi / 2 + sweep, 48, colour, 3 * pixel, true);
            }
        }
    }

    /// <summary>
    /// The squared distance from the game's camera to a guest-space point, or none without a camera.
    /// </summary>
    float? MarkerDistanceSquared(Vector3 guest)
    {
        var camera = GetWindow().GetCamera3D();

        if (camera == null || !IsInstanceValid(camera))
        {
            return null;
        }

        return camera.GlobalPosition.DistanceSquaredTo(GameWorld.GuestToGodot(guest));
    }

    /// <summary>
    /// Where one record's guest-space origin lands in canvas pixels.
    /// </summary>
    /// <param name="guest">The record's own centre, world units.</param>
    /// <param name="entity">The record's entity.</param>
    Engine_HudWorldSprites.Placed? PlaceSprite(Vector3 guest, uint entity)
    {
        var camera = GetWindow().GetCamera3D();

        if (!_projector.Update(camera, GetViewportRect().Size, Engine.GetProcessFrames()))
        {
            return null;
        }

        var world = GameWorld.GuestToGodot(guest);

        if (!_projector.TryProject(world, out var screen, out _))
        {
            return null;
        }

        _placed = true;

        // Canvas units per window pixel, with the canvas centred and Y pointing up. For a
        // 1920x1080 window this is 712.125 / 1080 ≈ 0.659, so screen (960, 540) maps to (0, 0) and
        // the top edge maps to +356.06, half of 712.125.
        var pixel = 712.125f / GetViewportRect().Size.Y;

        return new Engine_HudWorldSprites.Placed(new Vector2((screen.X - GetViewportRect().Size.X * 0.5f) * pixel, (GetViewportRect().Size.Y * 0.5f - screen.Y) * pixel), new Vector3(-1, 0, 0));
    }
}
