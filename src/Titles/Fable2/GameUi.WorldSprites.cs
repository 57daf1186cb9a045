/*
 * Drives the HUD layers drawn over the guest's 3D world each frame. It reads sprite records,
 * prompts and dial state from the host bridge, projects guest-space points through each seat's
 * camera and feeds the results to the sprite, icon, reticule and slow-time dial layers.
 * SeatSpriteViews runs first inside DriveWorldSprites and sets the two shared SpriteView entries
 * and _spriteWindow, which the projection helpers and the dial reader then read. On a split screen
 * the second entry gets its own camera and the second layers are shown; otherwise those layers are
 * hidden and the second entry has no camera. It also folds host-stated values into HUD slide
 * arrays, gathers meter values, releases slides and posts authored behaviour events as front-end
 * actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Lighting;
using Peldelix.Mods;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    /// <summary>
    /// The slow-time dial, fed for each seat's hero. Outside a game both dials are fed nothing.
    /// </summary>
    private void DriveSlowTimeDial()
    {
        // Both stay 0 outside a game, which makes each per-seat overload feed null.
        uint heroAt = 0;
        uint seat2 = 0;
        if (Peldelix.Host.HostBridge.IsInGame)
        {
            // The coop record is read only in local coop; otherwise it is null and seat one falls
            // back to the single hero address.
            Fable2Bridge.CoopSessionWords? coop = CoopSession.LocalCoop ? Fable2Bridge.CoopSessionRaw() : null;
            heroAt = coop?.PlayerOne ?? Peldelix.Host.HostBridge.HeroEntityAddress();
            // Seat two gets an entity only on a split screen with a coop record, so a shared
            // screen leaves it at 0 and its dial is emptied.
            seat2 = ((coop == null) || !Engine_Views.Split) ? 0 : coop.Value.PlayerTwo;
        }
        // The seat index picks the matching _spriteViews entry for the frame scale.
        DriveSlowTimeDial(_slowTimeDial, heroAt, 0);
        DriveSlowTimeDial(_slowTimeDialTwo, seat2, 1);
    }

    /// <summary>
    /// Reads the hero's ability block and the guest's root box, then feeds one seat's dial.
    /// </summary>
    private void DriveSlowTimeDial(Engine_HudSlowTimeDial view, uint hero, int seat)
    {
        // A dial that was never built or has been freed is skipped without any feed.
        if ((view == null) || !GodotObject.IsInstanceValid(view))
            return;
        const uint characterComponent = 118;
        uint member = hero != 0 ? Peldelix.Host.HostBridge.EntityComponentAddress(hero, characterComponent) : 0;
        // No component, or a zero-size window left by SeatSpriteViews, clears the dial rather than
        // sizing it against no frame.
        if (member == 0 || _spriteWindow.X <= 0f || _spriteWindow.Y <= 0f)
        {
            view.Feed(null);
            return;
        }
        // The 28 words are read in one peek from offset 484; a short read leaves the span partly
        // filled, so any count but 28 clears the dial, as does a zero top byte in word 1.
        Span<uint> m = stackalloc uint[28];
        if ((Peldelix.Host.HostBridge.Peek(member + 484u, m) != m.Length) || m[1] >> 24 == 0)
        {
            view.Feed(null);
            return;
        }
        // The guest's root box; the frame's 1280x720 stands in when it cannot be read.
        Span<uint> box = stackalloc uint[2];
        int got = Peldelix.Host.HostBridge.Peek(Peldelix.Host.HostBridge.GuestAddress(0x834A5FE8u), box);
        // Each axis falls back on its own: a full read with width 0 and height 900 gives 1280 by
        // 900.
        float guestWidth = (got == 2) && (box[0] != 0) ? (float)box[0] : 1280f;
        float guestHeight = (got == 2) && (box[1] != 0) ? (float)box[1] : 720f;
        // The scale comes from this seat's frame and the guest height, so the dial is sized in
        // guest pixels whatever the window size.
        view.UnitsPerGuestPixel = _spriteViews[seat].Frame.UnitsPerGuestPixel(guestHeight);
        // The scope goes by ref to both segment reads, segment 0 first, so anything the first read
        // writes into it is seen by the second.
        var dial = new SlowDialScope { guestWidth = guestWidth, guestHeight = guestHeight };
        view.Feed(new Engine_HudSlowTimeDial.Dial( WordFloat( m[3] ), ReadDialSegment( m, 0, ref dial ), ReadDialSegment( m, 1, ref dial ) ));
    }

    /// <summary>
    /// Each frame pulls the host's world sprite records and projects them into each seat's view.
    /// A frame without a guest frame reuses the records of the last read.
    /// </summary>
    private void DriveWorldSprites(bool guestFrame = true)
    {
        // Without the first sprite layer nothing runs, not even the out-of-game clear.
        if ((_worldSprites == null) || !GodotObject.IsInstanceValid(_worldSprites))
            return;
        if (!Peldelix.Host.HostBridge.IsInGame)
        {
            // The clear runs once per stay out of a game; the flag latches until an in-game frame
            // resets it below.
            if (!_worldSpritesCleared)
            {
                _worldSpritesCleared = true;
                // Dropping the built flag and the cached records makes the first in-game frame
                // read and build fresh lists even if it has no guest frame.
                _worldSpritesBuiltOnce = false;
                _lastRawWorldSprites = null;
                Peldelix.Ui.Engine_HudModMarkers.Clear();
                Peldelix.Ui.Engine_HudModMeters.Clear();
                Peldelix.Ui.Engine_UiModFade.Clear();
                Peldelix.Ui.Engine_UiHudOverrides.Clear();
                ModInput.ClearClaims();
                Engine_ModLights.Clear();
                _worldSprites.Feed(new List<Engine_HudWorldSprites.Sprite>());
                // The second layer is emptied only if it was last fed, keeping the flag in step
                // with what it shows.
                if (_worldSpritesTwoFed && (_worldSpritesTwo != null) && GodotObject.IsInstanceValid(_worldSpritesTwo))
                {
                    _worldSpritesTwo.Feed(Array.Empty<Engine_HudWorldSprites.Sprite>());
                    _worldSpritesTwoFed = false;
                }
            }
            return;
        }
        _worldSpritesCleared = false;

        var viewport = GetWindow();
        var camera = viewport.GetCamera3D();
        // A missing camera or an empty visible rect returns before anything is read, so the layers
        // keep their previous feed.
        if (camera == null)
            return;

        var vpRect = viewport.GetVisibleRect();
        var vp = vpRect.Size;
        if (vp.X <= 0f || vp.Y <= 0f)
            return;
        // True only on a working split; the call also re-seats the layers and sets _spriteWindow
        // for the dial.
        bool shared = SeatSpriteViews(camera, vp);
        // The delegate, lists and dictionaries live in fields, so each frame reuses the same
        // instances.
        _spriteProject ??= ProjectWorldSprite;
        var list = _worldSpriteList ??= new List<Engine_HudWorldSprites.Sprite>();
        var pooled = _pooledCanvas ??= new Dictionary<int, Vector2>();
        // Pooled positions are rebuilt every frame, even when the records are reused, because the
        // cameras may have moved.
        pooled.Clear();
        // Records are fetched on a guest frame, or when none are cached; otherwise the last read
        // is projected again. After a clear, a non-guest frame still reads because the cache is
        // null.
        var raw = guestFrame || (_lastRawWorldSprites == null) ? (_lastRawWorldSprites = Peldelix.Host.HostBridge.GetWorldSprites()) : _lastRawWorldSprites;
        // The lists are rebuilt on guest frames and on the first call after a clear; between those
        // they keep their contents and are not fed again.
        bool feed = guestFrame || !_worldSpritesBuiltOnce;
        var list2 = _worldSpriteListTwo ??= new List<Engine_HudWorldSprites.Sprite>();
        if (feed)
        {
            _worldSpritesBuiltOnce = true;
            list.Clear();
            list2.Clear();
        }
        var pooled2 = _pooledCanvasTwo ??= new Dictionary<int, Vector2>();
        pooled2.Clear();

        // Prompt ownership, the hold prompt and titles change only with a guest frame; the frames
        // in between reuse them.
        if (guestFrame)
        {
            _holdPromptTwo = CoopSession.LocalCoop ? Peldelix.Host.HostBridge.GetPlayerTwoHoldPrompt() : null;
            // Prompts belong to their player's view.
            _promptsTwo.Clear();
            _promptsOneHidden.Clear();
            _titlesOne.Clear();
            _titlesTwo.Clear();
            if (shared)
                Peldelix.Host.HostBridge.GetPromptTitles(_promptTitles);
            else
                _promptTitles.Clear();
            if (shared)
            {
                // One buffer serves both reads, so the player-two prompts are copied out before
                // the hidden-prompt read overwrites it.
                int promptCount = Fable2Bridge.GetPlayerTwoPrompts(_promptsTwoBuffer);
                for (int i = 0; i < promptCount; i++)
                    _promptsTwo.Add(_promptsTwoBuffer[i]);
                int hiddenCount = Fable2Bridge.GetPlayerOneHiddenPrompts(_promptsTwoBuffer);
                for (int i = 0; i < hiddenCount; i++)
                    _promptsOneHidden.Add(_promptsTwoBuffer[i]);
            }
        }
        // Only pooled records get a position.
        foreach (var sprite in raw)
        {
            if (!sprite.Pooled)
                continue;
            // Types 52 and 53 are clamped screen markers, not prompts.
            bool counted = sprite.Type != 52 && sprite.Type != 53;
            Vector2? point;
            // On a split, a type 52 marker is clamped inside seat two's screen, then carried
            // through canvas space into seat one's frame coordinates. Otherwise types 52 and 53
            // clamp in seat one, prompts hidden from player one on a split get no position, and
            // the rest project normally.
            if (shared && sprite.Type == 52)
            {
                var two = ProjectOffScreenMarker(_spriteViews[1], sprite.Anchor, sprite.Entity);
                point = two is Vector2 atTwo
                    ? (Vector2?)_spriteViews[0].Frame.FromCanvas(_spriteViews[1].Frame.ToCanvas(atTwo))
                    : null;
            }
            else
                point = sprite.Type is 52 or 53
                    ? ProjectOffScreenMarker(_spriteViews[0], sprite.Anchor, sprite.Entity)
                    : shared && _promptsOneHidden.Contains(sprite.Entity) ? (Vector2?)null
                    : ProjectWorldSprite(sprite.Anchor, sprite.Entity);
            // Negative slots and unprojectable points are not pooled; a later record with the same
            // slot overwrites an earlier one.
            if (sprite.Slot >= 0 && point != null)
                pooled[sprite.Slot] = point.Value;
            // Only prompts owned by player two are also placed in the second view's table, at the
            // same slot.
            if (shared && counted && (sprite.Slot >= 0) && _promptsTwo.Contains(sprite.Entity))
                if (ProjectWorldSpriteIn(_spriteViews[1], sprite.Anchor, sprite.Entity) is Vector2 local)
                    pooled2[sprite.Slot] = local;
            // A title whose first item is 2 is filed under player two; any other value goes to
            // player one, keyed by slot.
            if (guestFrame && shared && counted && (sprite.Slot >= 0)
                && _promptTitles.TryGetValue(sprite.Entity, out var titled))
                (titled.Item1 == 2 ? _titlesTwo : _titlesOne)[sprite.Slot] = titled.Item2;
        }
        if (feed)
        {
            Peldelix.Ui.Engine_HudModMarkers.LoadIcon ??= LoadMarkerIcon;
            // True only when CoopSession reports a standing peer, no local coop and this side not
            // being a client.
            bool interactive = CoopSession.PeerStanding && !CoopSession.LocalCoop && !CoopSession.IsClient;
            double now = Godot.Time.GetTicksMsec() / 1000.0;
            // The distance delegates are cached on first use and capture this, so each call
            // measures from that seat's current camera.
            Peldelix.Ui.Engine_HudModMarkers.Compose(
                list, raw, 1, shared, CoopSession.LocalCoop, interactive,
                _markerDistanceOne ??= guest => MarkerDistanceSquared(_spriteViews[0], guest), now);
            if (shared)
                Peldelix.Ui.Engine_HudModMarkers.Compose(
                    list2, raw, 2, shared, CoopSession.LocalCoop, interactive,
                    _markerDistanceTwo ??= guest => MarkerDistanceSquared(_spriteViews[1], guest), now);
        }
        // The hold prompt takes slot 16 of the second table every frame, projected in seat two's
        // view on a split or in the whole view otherwise.
        if (_holdPromptTwo is { } hold
            && (shared ? ProjectWorldSpriteIn(_spriteViews[1], hold.Item1) : ProjectWorldSprite(hold.Item1)) is Vector2 promptLocal)
            pooled2[16] = promptLocal;
        // The hold fill and titles are pushed every frame; titles are null off a split.
        if (_worldIconsTwo != null && GodotObject.IsInstanceValid(_worldIconsTwo))
        {
            _worldIconsTwo.StatedFill = _holdPromptTwo?.Item2;
            _worldIconsTwo.StatedTitles = shared ? _titlesTwo : null;
        }
        if (_worldIcons != null && GodotObject.IsInstanceValid(_worldIcons))
            _worldIcons.StatedTitles = shared ? _titlesOne : null;
        // The Place delegates are set once; the layers call them to position each sprite, clipped
        // to the seat.
        if (_worldSprites.Place == null)
            _worldSprites.Place = PlaceWorldSprite;
        // The same list instance is fed only when it was rebuilt; otherwise the layer keeps
        // drawing the previous feed.
        if (feed)
            _worldSprites.Feed(list);
        if (_worldSpritesTwo != null && GodotObject.IsInstanceValid(_worldSpritesTwo))
        {
            if (_worldSpritesTwo.Place == null)
                _worldSpritesTwo.Place = PlaceWorldSpriteTwo;
            // The second layer is fed only on a split; leaving the split empties it once.
            if (shared && feed)
            {
                _worldSpritesTwo.Feed(list2);
                _worldSpritesTwoFed = true;
            }
            else if (!shared && _worldSpritesTwoFed)
            {
                _worldSpritesTwo.Feed(Array.Empty<Engine_HudWorldSprites.Sprite>());
                _worldSpritesTwoFed = false;
            }
        }
    }

    /// <summary>
    /// The squared distance from a view's camera to a guest point - null with no camera to measure from.
    /// </summary>
    private static float? MarkerDistanceSquared(SpriteView view, Vector3 guest)
    {
        // A missing or freed camera yields null, not a distance.
        if (view.Camera is not { } camera || !GodotObject.IsInstanceValid(camera))
            return null;
        // The guest point is converted first, so the distance is in Godot units.
        return camera.GlobalPosition.DistanceSquaredTo(GameWorld.GuestToGodot(guest));
    }

    /// <summary>
    /// Loads a marker icon through the presentation's textures.
    /// </summary>
    private Godot.Texture2D LoadMarkerIcon(string name)
        => Peldelix.Ui.Engine_HudModMarkers.LoadIconWith(name, path => _presentation?.LoadTexture(path));

    /// <summary>
    /// Points the sprite surfaces at each seat's own camera and screen on a split screen, or at the whole
    /// window otherwise. Returns whether the second layer is on duty.
    /// </summary>
    private bool SeatSpriteViews(Godot.Camera3D windowCamera, Godot.Vector2 window)
    {
        // A split needs Engine_Views.Split, a camera on the first viewport and a live second
        // viewport; if any is missing, the whole-window layout is used.
        var span = Engine_Views.FirstViewport;
        var guest = span != null && GodotObject.IsInstanceValid(span) ? span.GetCamera3D() : null;
        bool two = Engine_Views.Split && guest != null && Engine_Views.SecondViewport is { } halved && GodotObject.IsInstanceValid(halved);
        var one = _spriteViews[0];
        one.Camera = two ? guest : windowCamera;
        // On a split, projection uses the first subviewport's size, while the frame is still built
        // from the full window and seat.
        one.Viewport = two ? (Vector2)Engine_Views.FirstViewport.Size : window;
        one.Frame = Engine_UiSeats.Of(window, two ? Engine_UiSeats.Seat.PlayerOne : Engine_UiSeats.Seat.Whole);
        one.TestSight = true;
        var test = _spriteViews[1];
        // Off a split the second view has no camera and a zero viewport, so every projection
        // helper here returns null for it.
        test.Camera = two ? Engine_Views.Second : null;
        test.Viewport = two ? (Vector2)Engine_Views.SecondViewport.Size : Vector2.Zero;
        test.Frame = Engine_UiSeats.Of(window, Engine_UiSeats.Seat.PlayerTwo);
        test.TestSight = two;
        // The dial reads this window size, and a zero size stops it.
        _spriteWindow = one.Frame.Window;
        // Re-seating runs on every split frame and on the first frame after leaving one, while the
        // flag is still true, which moves the layers back to the whole frame; later whole-window
        // frames skip it.
        if (two || _spriteLayersSeated)
        {
            _spriteLayersSeated = two;
            SeatPlacement(_worldSprites, one.Frame, 52f);
            SeatPlacement(_worldIcons, one.Frame, 50f);
            // Off a split the second icon layer shares seat one's frame, so a hold prompt can
            // still show there.
            SeatPlacement(_worldIconsTwo, two ? test.Frame : one.Frame, 50f);
            SeatPlacement(_reticule, one.Frame, 54f);
            SeatPlacement(_slowTimeDial, one.Frame, 50f);
            SeatPlacement(_worldSpritesTwo, test.Frame, 52f);
            SeatPlacement(_reticuleTwo, test.Frame, 54f);
            SeatPlacement(_slowTimeDialTwo, test.Frame, 50f);
            if (_reticule != null && GodotObject.IsInstanceValid(_reticule))
                _reticule.OnlyPlayer = two ? 0 : -1;
        }
        // The second screen's layers stand down through a full cutscene.
        bool seatsParked = two && !_fullCutscene;
        ParkTree(_worldSpritesTwo, seatsParked);
        // The hold prompt here is the one from the last guest frame, since DriveWorldSprites
        // refreshes it after this call.
        ParkTree(_worldIconsTwo, (two || _holdPromptTwo != null) && !_fullCutscene);
        ParkTree(_reticuleTwo, seatsParked);
        ParkTree(_slowTimeDialTwo, seatsParked);
        return two;
    }

    /// <summary>
    /// Seats one sprite layer in a frame at its depth; a layer not built (or freed) is skipped.
    /// </summary>
    private static void SeatPlacement(Node3D layer, Engine_UiSeats.Frame frame, float depth)
    {
        // The caller picks the depth: 50 for icons and dials, 52 for sprites and 54 for reticules.
        if (layer != null && GodotObject.IsInstanceValid(layer))
            layer.Transform = frame.Transform(depth);
    }

    /// <summary>
    /// Stands a layer and its subtree down (hidden, not processed) or back on duty.
    /// </summary>
    private static void ParkTree(Node3D layer, bool onDuty)
    {
        if (layer == null || !GodotObject.IsInstanceValid(layer))
            return;
        layer.Visible = onDuty;
        // Disabled stops the whole subtree from processing; Inherit hands control back to the
        // parent's mode.
        layer.ProcessMode = onDuty ? Node.ProcessModeEnum.Inherit : Node.ProcessModeEnum.Disabled;
    }

    /// <summary>
    /// Both seat wrappers clip to their own seat.
    /// </summary>
    private System.Nullable<Engine_HudWorldSprites.Placed> PlaceWorldSprite(Vector3 guest, uint entity)
        => PlaceIn(_spriteViews[0], guest, entity, clip: true);

    private System.Nullable<Engine_HudWorldSprites.Placed> PlaceWorldSpriteTwo(Vector3 guest, uint entity)
        => PlaceIn(_spriteViews[1], guest, entity, clip: true);

    /// <summary>
    /// One sprite drawn in one view: behind the camera or off that view's own screen is no draw.
    /// </summary>
    private System.Nullable<Engine_HudWorldSprites.Placed> PlaceIn(SpriteView view, Vector3 guest, uint entity, bool clip)
    {
        // Update takes the camera, the viewport size and the process frame count; false means
        // nothing can be projected in this view.
        if (view.Camera is not { } camera || !view.Projector.Update(camera, view.Viewport, Godot.Engine.GetProcessFrames()))
            return null;
        Vector3 anchor;
        // With a nonzero entity and a current entity set, the anchor comes from that entity;
        // otherwise the guest point is converted as is.
        if (entity != 0 && GameEntities.Current is { } e)
            anchor = e.WorldAnchorFor(entity, guest);
        else
            anchor = GameWorld.GuestToGodot(guest);
        if (!view.Projector.TryProject(anchor, out var pixel, out var depth))
            return null;
        // Clipping applies only to split frames; a whole frame keeps off-screen pixels.
        if (clip && !view.Frame.IsWhole && !view.Shows(pixel))
            return null;
        // With TestSight the second value is the pixel normalised to the viewport plus depth:
        // pixel (640, 360) in 1280x720 gives (0.5, 0.5, depth); otherwise it is (-1, 0, 0).
        return new Engine_HudWorldSprites.Placed(
            view.Frame.FromPixel(view.SeatPixel(pixel)),
            view.TestSight ? new Vector3(pixel.X / view.Viewport.X, pixel.Y / view.Viewport.Y, depth) : new Vector3(-1f, 0f, 0f));
    }

    private Vector2? ProjectWorldSprite(Vector3 guest) => ProjectWorldSpriteIn(_spriteViews[0], guest);
    private Vector2? ProjectWorldSprite(Vector3 guest, uint entity) => ProjectWorldSpriteIn(_spriteViews[0], guest, entity);

    /// <summary>
    /// The same projection as PlaceIn, without depth, usable from static callers.
    /// </summary>
    private static Vector2? ProjectWorldSpriteIn(SpriteView view, Vector3 guest, uint entity = 0)
    {
        if (view.Camera is not { } camera || !view.Projector.Update(camera, view.Viewport, Godot.Engine.GetProcessFrames()))
            return null;
        Vector3 anchor;
        if (entity != 0 && GameEntities.Current is { } e)
            anchor = e.WorldAnchorFor(entity, guest);
        else
            anchor = GameWorld.GuestToGodot(guest);
        if (!view.Projector.TryProject(anchor, out var pixel, out _))
            return null;
        // A point off a split seat's own screen is moved far out of view.
        if (!view.Frame.IsWhole && !view.Shows(pixel))
            return new Vector2(100000f, 100000f);
        // Pixels are shifted into the seat, then mapped into the frame's coordinates.
        return view.Frame.FromPixel(view.SeatPixel(pixel));
    }

    /// <summary>
    /// Projects a marker into a view and clamps it inside that view's screen edges; a point behind the
    /// camera is pushed outward so it clamps to the nearest edge.
    /// </summary>
    private System.Nullable<Vector2> ProjectOffScreenMarker(SpriteView view, Vector3 guest, uint entity = 0)
    {
        // A zero viewport rejects the second view when there is no split.
        if (view.Camera is not { } camera || !GodotObject.IsInstanceValid(camera) || view.Viewport.X <= 0f || view.Viewport.Y <= 0f)
            return null;
        Vector3 godot;
        if (entity != 0 && GameEntities.Current is { } e)
            godot = e.WorldAnchorFor(entity, guest);
        else
            godot = GameWorld.GuestToGodot(guest);
        var xf = camera.GlobalTransform;
        // Godot cameras look down -Z, so a camera-space Z above -0.01 is at or behind the near
        // side.
        var cam = xf.AffineInverse() * godot;
        bool behind = cam.Z > -0.01f;
        if (behind)
        {
            // The point is mirrored in front: Z of 3 becomes -3, and Z of 0 becomes -0.01.
            cam.Z = -Godot.Mathf.Max(Godot.Mathf.Abs(cam.Z), 0.01f);
            godot = xf * cam;
        }
        var pixel = camera.UnprojectPosition(godot);
        var framed = view.Frame.FromPixel(view.SeatPixel(pixel));
        // A mirrored point projects on the wrong side of centre, so its frame vector is stretched
        // to 100000 units along its direction and the clamp then pins it to that edge.
        if (behind && framed.LengthSquared() > 0.0001f)
            framed = framed.Normalized() * 100000f;
        // The margins scale with height: for 1280x720 the scale is 1, x runs from -502 to 514.8
        // and y from -295.2 to 248, around a centred origin.
        var size = view.Frame.Extent;
        float scale = size.Y / 720f;
        float minX = -size.X * 0.5f + size.X * 0.10f + 10f * scale;
        float maxX = size.X * 0.5f - size.X * 0.09f - 10f * scale;
        float maxY = size.Y * 0.5f - size.Y * 0.10f - 40f * scale;
        float minY = -size.Y * 0.5f + size.Y * 0.09f;
        return new Vector2(Godot.Mathf.Clamp(framed.X, minX, maxX), Godot.Mathf.Clamp(framed.Y, minY, maxY));
    }

    /// <summary>
    /// Folds host-stated registry slides, toggles, faders and slide sets into the HUD's slide and play arrays.
    /// The fold count is printed when it changes.
    /// </summary>
    private void FoldStatedHudSlides(int[] slides, bool[] plays)
    {
        // Without a HUD or bindings the arrays are left untouched.
        if (_hud == null || _hud.Bindings is not { } bindings)
            return;
        int folded = 0;
        // Out-of-range ordinals are skipped and not counted. A later fold of the same ordinal
        // overwrites an earlier one, so slide sets win over faders, faders over toggles, and
        // toggles over registry slides.
        void Fold(int ordinal, int slide, bool played)
        {
            if (ordinal < 0 || ordinal >= slides.Length)
                return;
            slides[ordinal] = slide;
            plays[ordinal] = played;
            folded++;
        }
        foreach (var (dynamicKind, binding, slide) in _hud.Values.RegistrySlides)
        {
            // Dynamic kinds with no slide kind are skipped.
            if (Engine_UiHudRegistryWrites.SlideKind(dynamicKind) is { } registryKind)
                foreach (var ordinal in bindings.Elements(registryKind, binding))
                    Fold(ordinal, slide, _hud.Values.RegistryPlayed(dynamicKind, binding));
        }
        foreach (var (id, on) in _hud.Values.Toggles)
            foreach (var ordinal in bindings.Elements(Engine_UiBindings.Kind.SlideToggle, id))
                Fold(ordinal, on ? 2 : 1, true);
        foreach (var (id, on) in _hud.Values.Fades)
        {
            foreach (var ordinal in bindings.Elements(Engine_UiBindings.Kind.SlideFader, id))
                Fold(ordinal, on, true);
            foreach (var ordinal in bindings.Elements(Engine_UiBindings.Kind.SlideFader2, id))
                Fold(ordinal, on + 1, _hud.Values.RegistryPlayed(3, id));
        }
        foreach (var (id, on) in _hud.Values.SlideSets)
            foreach (var ordinal in bindings.Elements(Engine_UiBindings.Kind.SlideSet, id))
                Fold(ordinal, on, _hud.Values.RegistryPlayed(10, id));
        // The count is printed only when it differs from the last call.
        if (folded != _hudStatedFolded)
        {
            _hudStatedFolded = folded;
            GD.Print($"[hud] {folded} host-stated toggle/fader slide(s) stand the HUD's rest state");
        }
    }

    /// <summary>
    /// Element ordinals and host values of every meter binding that plays a meter. Refreshed on each call.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<(int Element, float Value)> HudMeterTimes()
    {
        // The same list is cleared and returned on every call, so a caller holding it sees it
        // change on the next call.
        _hudMeterTimes.Clear();
        if (_hud?.Bindings is not { } bindings)
            return _hudMeterTimes;
        foreach (var binding in bindings.All)
            if (Engine_UiHudStand.PlaysMeter(binding) && _hud.Values.Meter(new Engine_HudValues.Handle(binding.Name, binding.NameHash)) is { } value)
                _hudMeterTimes.Add((binding.ElementOrdinal, value));
        return _hudMeterTimes;
    }

    /// <summary>
    /// Releases the `wanted` slide of an owner, if the screen's document has it; 0 otherwise.
    /// </summary>
    private static int ReleaseHudOwnerSlide(Engine_UiScreen doc, int owner, int wanted, bool[] active, System.Nullable<float>[] stated)
    {
        // No document, or a wanted slide of 0 or less, releases nothing.
        if (doc.Document is not { } file || wanted <= 0)
            return 0;
        if (Engine_UiElementResolve.SlideOf(file, owner, wanted) is not { } slide)
            return 0;
        return ReleaseHudSlideEntries(file, slide, active, stated);
    }

    /// <summary>
    /// Releases one slide's bookkeeping.
    /// </summary>
    private static int ReleaseHudSlideEntries(Engine_BgfDocument file, BgfSlide slide, bool[] active, System.Nullable<float>[] stated)
        => Engine_UiElementResolve.ReleaseSlideEntries(file, slide, active, stated);

    /// <summary>
    /// Posts one authored behaviour's firing as a front-end action named after the presentation file
    /// (lower-cased, without extension), the parent element and the event.
    /// </summary>
    private static void PostPresentationEvent(string presentation, Peldelix.Ui.Engine_UiBehaviourEvents.Fired fired)
    {
        // Backslashes become slashes before the name is taken, so "Menus\Hud.Scene" gives "hud" on
        // any platform.
        var file = Path.GetFileNameWithoutExtension(presentation.Replace('\\', '/')).ToLowerInvariant();
        var action = $"PresentationEvent:{file}:{fired.ParentName}:{fired.Event}";
        GD.Print($"[behaviour] {file}: {fired.Event} on '{fired.ParentName}' (#{fired.Ordinal}) — posting '{action}'");
        Peldelix.Host.HostBridge.PostFrontEndAction(action);
    }

    /// <summary>
    /// Reads the authored event behaviours off this frame's HUD commit and posts each one that fires.
    /// </summary>
    private void ObserveHudBehaviours(Peldelix.Ui.Engine_UiScreen doc, int[] slides)
    {
        // A new screen instance rebuilds the behaviours and a slide playback over their ordinals,
        // and records the HUD address they belong to.
        if (!ReferenceEquals(doc, _hudBehavioursScreen))
        {
            _hudBehavioursScreen = doc;
            _hudBehaviours = Peldelix.Ui.Engine_UiBehaviourEvents.For(doc);
            _hudWindows = _hudBehaviours is { } authored
                ? new Peldelix.Ui.Engine_UiSlidePlayback(doc, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(authored.Behaviours, b => b.Ordinal)))
                : null;
            _hudBehavioursAddress = _hudAddress;
        }
        // Observation also needs the resolver, whose drawn flags define liveness.
        if (_hudBehaviours is not { } observed || _hudWindows is not { } windows || _hudResolve is not { } resolve)
            return;
        // The same screen at a new address starts over, resetting observed state and windows.
        if (_hudBehavioursAddress != _hudAddress)
        {
            _hudBehavioursAddress = _hudAddress;
            observed.Reset();
            windows.Reset(0);
        }
        // The windows step before Closed is read, so closure reflects this frame's slides.
        windows.Step(slides, null, HudBehaviourClock.ElapsedMilliseconds);
        // ObserveLive reads these two fields, so they must be set before Observe runs.
        _observeDrawn = resolve.Drawn;
        _observeClosed = windows.Closed;
        if (observed.Observe(_observeLive ??= ObserveLive) is not { } fired)
            return;
        foreach (var f in fired)
            PostPresentationEvent(HudPresentation, f);
    }

    /// <summary>
    /// An element's liveness for the event kernel: drawn and not closed by its window.
    /// </summary>
    private bool ObserveLive(int ordinal)
        => ordinal >= 0 && ordinal < _observeDrawn!.Length && _observeDrawn[ordinal]
            && (ordinal >= _observeClosed!.Length || !_observeClosed[ordinal]);

    /// <summary>Whether a referenced element plays against the standing host state.</summary>
    private bool StatedPlay(int ordinal)
        => ordinal >= 0 && ordinal < _statedPlays!.Length && _statedPlays[ordinal];

    /// <summary>A held buffer resized only when a larger one is asked for.</summary>
    private static T[] Buffer<T>(ref T[] held, int length)
    {
        // The buffer never shrinks; a reused buffer keeps its old contents, and growing it
        // discards them.
        if (held == null || held.Length < length)
            held = new T[length];
        return held;
    }
}
