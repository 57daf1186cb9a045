/*
 * Draws an on-screen gamepad over the game and turns touches into pad buttons, stick and trigger
 * values, camera look motion and synthetic mouse events. Each frame _Process rereads settings on a
 * timer and works out a touch context from whichever game screen is showing. It rebuilds the
 * layout through AndroidTouchLayout and AndroidTouchCustomLayout only when an input it was last
 * built from has changed. It then drains the pad's actions, writes its sample to GameInput.Touch
 * and ModInputTouch, and routes look drags to the screen that owns the camera. _Input feeds raw
 * touches to the pad, and FlushPointer replays the pad's pointer taps as mouse events in window
 * coordinates. Focus loss, a settings toggle, a dev-menu toggle and tree exit all cancel the pad
 * and clear GameInput.Touch, so no button stays held past them.
 */
using System; using System.Linq; using System.Collections.Generic;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Mods; using Peldelix.Host; using Peldelix.Ui; using Peldelix.Game; using Peldelix.Core;
namespace Peldelix.Titles.Fable2 {
public partial class AndroidTouchControls : Control, IAndroidTouchControls
{
    /// <summary>
    /// Holds the laid-out controls, per-finger state, latches and queued actions; drawing, hit
    /// tests and sampling all read from it.
    /// </summary>
    readonly AndroidTouchPad _pad = new();
    /// <summary>
    /// Turns the pad's pointer taps into mouse actions, which FlushPointer drains and replays
    /// through Godot's input.
    /// </summary>
    readonly AndroidTouchPointer _pointer = new();
    /// <summary>
    /// Decides, from Back's latch and the expression wheel's open state, when the latched Back
    /// button should be released.
    /// </summary>
    readonly AndroidTouchWheelRelease _emotesRelease = new();
    /// <summary>
    /// Last value read from GameUi.ExpressionWheelPicks; a different value on a later frame means a
    /// pick was made in between.
    /// </summary>
    int _wheelPicksSeen;
    /// <summary>
    /// The value of Input.EmulateMouseFromTouch when the node became ready. It is restored on tree
    /// exit and passed to EmulatesMouse as the project setting.
    /// </summary>
    bool _savedEmulation;
    /// <summary>
    /// _devMenuOpen mirrors GameDevMenu.WindowOpen as of the last frame, so _Process can react once
    /// to each change.
    /// </summary>
    bool _enabled = true, _devMenuOpen;
    /// <summary>
    /// Defaults used until ReadSettings runs; it clamps each of these to its own range.
    /// </summary>
    float _scale = 1f, _opacity = 0.5f, _lookSensitivity = 1f;
    /// <summary>
    /// Seconds left before ReadSettings looks at the config again; each read resets it to 2.
    /// </summary>
    double _settingsClock;
    /// <summary>
    /// The dictionary reference from the last config read; the same reference coming back is
    /// treated as nothing to apply.
    /// </summary>
    IReadOnlyDictionary<string, string>? _lastValues;
    /// <summary>
    /// These _laidOut fields record every input the current layout was built from; _Process
    /// compares each frame's inputs against them and rebuilds the layout when any one differs.
    /// </summary>
    Vector2 _laidOutSize;
    float _laidOutScale;
    TouchContext _laidOutContext = (TouchContext)(-1);
    TouchHero _laidOutHero = TouchHero.Everything;
    bool _laidOutPhotoPanel = true;
    (Vector2 Location, float Pitch)? _laidOutSlots;
    bool _laidOutPlacing;
    /// <summary>
    /// Touch index of the finger holding a decoration piece, or -1 for none; its drags go to
    /// GameDecorate instead of the pad.
    /// </summary>
    int _grabFinger = -1;
    /// <summary>
    /// Created once in _Process, so AndroidTouchModControls.Now receives the same delegate instance
    /// on every frame.
    /// </summary>
    Func<Rect2, Rect2?>? _fromHud;
    /// <summary>
    /// _pickerSpells is non-null while the spell picker is open. It is compared by reference with
    /// _laidOutPicker, so any newly built list forces a rebuild even when its contents are equal.
    /// </summary>
    IReadOnlyList<(int Spell, string Label)>? _pickerSpells, _laidOutPicker;
    /// <summary>
    /// Screen rectangles where the pad must not take touches. _Process clears and refills this
    /// every frame from the PassThrough callback, then from the panel of the current context.
    /// </summary>
    readonly List<Rect2> _passThrough = new();
    string _laidOutPubGame = string.Empty;
    int _laidOutCustom = -1;
    AndroidTouchModControls.Offer _laidOutMods = AndroidTouchModControls.Offer.None;
    /// <summary>
    /// Icon per spell id. A null entry is looked up again on the next draw instead of being
    /// trusted.
    /// </summary>
    readonly Dictionary<int, Texture2D?> _willIcons = new();
    /// <summary>
    /// Cached hero abilities for the World layout; Hero refreshes them at most every half second.
    /// </summary>
    TouchHero _hero = TouchHero.Everything;
    /// <summary>
    /// True while RT is touched, and afterwards for as long as the guest wheel stays open.
    /// </summary>
    bool _hidingWheel;
    double _heroClock;
    /// <summary>
    /// One style box shared by every drawing helper; each helper sets its colours, border and
    /// corners before drawing.
    /// </summary>
    readonly StyleBoxFlat _box = new() { AntiAliasing = true };
    readonly AndroidTouchStick _stick = new() { Name = "Stick" };
    /// <summary>
    /// The viewport's final transform. It maps overlay coordinates to window coordinates for
    /// synthetic mouse events, and its Y scale feeds the overlay snapshot.
    /// </summary>
    Transform2D _toWindow = Transform2D.Identity;
    /// <summary>
    /// Set at the end of a frame that ended hidden and fully idle; the next frame may then skip its
    /// work through RestsHidden.
    /// </summary>
    bool _restedHidden;
    public bool ControlsEnabled => _enabled;
    public IReadOnlyList<TouchControl> LaidOut => _pad.Controls;
    public TouchContext CurrentContext => _pad.Context;
    public Action<Rect2>? OptionsPressed { get; set; }
    public Action<List<Rect2>>? PassThrough { get; set; }
    /// <summary>
    /// Seconds from Godot's microsecond tick counter: 2_500_000 µs gives 2.5.
    /// </summary>
    static double Now => Time.GetTicksUsec() / 1_000_000.0;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore; // the content panel still receives hovers and clicks
        ProcessMode = ProcessModeEnum.Always; // keep feeding the pad through the modal
        // Lower process priorities run earlier in Godot, so GameInput.Touch is written before
        // nodes at the default priority process this frame.
        ProcessPriority = -50;
        // Taken before ApplyEmulation overwrites the global, so the value restored on exit is the
        // project's own.
        _savedEmulation = Input.EmulateMouseFromTouch;
        GetParent()?.AddToGroup("photo_mode_keep");
        AddChild(_stick, false, InternalMode.Disabled);
        // Forced, so the config is applied whatever the clock says and even when the dictionary
        // reference is unchanged.
        ReadSettings(true);
        // Still needed after ReadSettings: that method calls ApplyEmulation only when the enabled
        // setting differs from the starting true.
        ApplyEmulation();
        // The pad stays on even with a joypad known: a touchscreen's first touch
        // switches the vocabulary back.
        if (_enabled && !AnyKnownJoypad()) Engine_UiInputMode.Touch = true;
    }

    /// <summary>
    /// The viewport whose SizeChanged event was subscribed. It is kept so _ExitTree unsubscribes
    /// from that same viewport.
    /// </summary>
    Viewport? _sizedViewport;
    Vector2 _viewportSize;

    public override void _EnterTree()
    {
        _sizedViewport = GetViewport();
        _sizedViewport.SizeChanged += TakeViewportSize;
        // Takes the current size at once; the event fires only on later changes.
        TakeViewportSize();
    }

    private void TakeViewportSize()
    {
        // The viewport may already be freed when the handler runs; then the previous size and
        // transform are kept.
        if (_sizedViewport == null || !GodotObject.IsInstanceValid(_sizedViewport))
        {
            return;
        }
        _viewportSize = _sizedViewport.GetVisibleRect().Size;
        _toWindow = _sizedViewport.GetFinalTransform();
    }

    public override void _ExitTree()
    {
        if (_sizedViewport != null && GodotObject.IsInstanceValid(_sizedViewport))
        {
            _sizedViewport.SizeChanged -= TakeViewportSize;
        }
        _sizedViewport = null;
        // Releases everything this node fed into shared input, since those static values outlive
        // the node.
        _pad.Cancel();
        GameInput.Touch = default;
        ModInputTouch.SetPad(0, 0, 0);
        ModInputTouch.SetHeld(Array.Empty<string>());
        Input.EmulateMouseFromTouch = _savedEmulation; // a scene change ends the modal; the globals outlive it
    }

    public override void _Notification(int what)
    {
        // Losing focus or pausing drops all finger state and any grab, so nothing stays pressed
        // while the app is away.
        if (what == NotificationApplicationFocusOut || what == NotificationApplicationPaused)
        {
            _pad.Cancel(); _pointer.Cancel(); FlushPointer();
            GameInput.Touch = default;
            _grabFinger = -1;
        }
    }

    public override void _Input(InputEvent @event)
    {
        // When disabled or while the dev menu is open, events are left unhandled and reach the
        // rest of the tree.
        if (!_enabled || GameDevMenu.WindowOpen) return;
        switch (@event)
        {
            case InputEventScreenTouch t:
                if (t.Pressed)
                {
                    Engine_UiInputMode.Touch = true;
                    // A press that lands on a decoration piece becomes a grab and never reaches
                    // the pad; every other press goes to the pad.
                    if (GrabsPiece(t.Position)) _grabFinger = t.Index;
                    else _pad.Down(t.Index, t.Position, Now);
                }
                else if (t.Index == _grabFinger) _grabFinger = -1;
                else _pad.Up(t.Index, t.Position, Now);
                // Touch events end up here and are marked handled below; the default case returns
                // first, so keys, mouse and joypad events pass through.
                break;
            // A grab finger's drags move the piece; drags from other fingers go to the pad.
            case InputEventScreenDrag d when d.Index == _grabFinger:
                GameDecorate.TouchDrag(d.Position);
                break;
            case InputEventScreenDrag d: _pad.Move(d.Index, d.Position, d.Relative); break;
            default: return;
        }
        GetViewport().SetInputAsHandled();
        // Pointer events raised by this touch go out at once instead of waiting for _Process.
        FlushPointer();
    }

    /// <summary>
    /// A grab needs the Decorate context and no grab already in progress, so only one finger can
    /// hold a piece. The touch must also miss every pass-through panel and every control except
    /// stick and look areas. GameDecorate.TouchGrab runs last and only once all the other checks
    /// pass.
    /// </summary>
    bool GrabsPiece(Vector2 at) => _pad.Context == TouchContext.Decorate && _grabFinger < 0
        && !_passThrough.Any(rect => rect.HasPoint(at))
        && !_pad.Controls.Any(control => control.Kind is not (TouchControlKind.Stick or TouchControlKind.Look)
            && control.Hit(at))
        && GameDecorate.TouchGrab(at);

    public override void _Process(double delta)
    {
        ReadSettings(false);
        // A dev-menu toggle drops all finger state and reapplies emulation, because EmulatesMouse
        // depends on whether the menu is open.
        if (GameDevMenu.WindowOpen != _devMenuOpen)
        {
            _devMenuOpen = GameDevMenu.WindowOpen;
            _pad.Cancel(); _pointer.Cancel(); FlushPointer();
            GameInput.Touch = default;
            ApplyEmulation();
        }
        // With the controls switched off the context is forced to Hidden, which lays out an empty
        // pad.
        var context = _enabled ? Context() : TouchContext.Hidden;
        var size = _viewportSize;
        _passThrough.Clear();
        // The callback fills the list first; the context panels are added after the resting check
        // below.
        PassThrough?.Invoke(_passThrough);
        // When the pad is hidden, was already resting last frame and nothing about the layout
        // changed, the frame does no work. GameInput.Touch keeps the neutral value written on the
        // frame that set _restedHidden. The wheel pick count is still tracked, so a pick made
        // during the rest is not read later as a wheel closing under a finger.
        if (RestsHidden(context, _restedHidden, _laidOutContext,
            size == _laidOutSize && _scale == _laidOutScale
            && AndroidTouchCustomLayout.Version == _laidOutCustom,
            _pad.Idle, _pointer.Idle, _hidingWheel))
        {
            _wheelPicksSeen = GameUi.ExpressionWheelPicks;
            Present(Now);
            return;
        }
        if (context == TouchContext.Photo && GamePhotoMode.PanelRect is { } photoPanel)
        {
            _passThrough.Add(photoPanel);
        }
        if (context == TouchContext.Mirror && GameMorphMirror.PanelRect is { } mirrorPanel)
        {
            _passThrough.Add(mirrorPanel);
        }
        if (context == TouchContext.Decorate && GameDecorate.PanelRect is { } panel)
        {
            _passThrough.Add(panel);
        }
        _fromHud ??= FromHud;
        var slots = ItemSlots(size);
        // With both positions known, the slots count as moved only past 2 pixels in location or
        // pitch: (100,500) to (101.5,500) keeps the layout, while (103,500) rebuilds it. Otherwise
        // only newly known slots count, so slots that disappear do not force a rebuild on their
        // own.
        var slotsChanged = slots is { } a && _laidOutSlots is { } b
            ? a.Location.DistanceTo(b.Location) > 2f || Mathf.Abs(a.Pitch - b.Pitch) > 2f
            : slots != null;
        var hero = Hero(delta, context == TouchContext.World);
        // In Decorate this reads the decoration panel; in every other context it reads the photo
        // panel.
        var photoPanelShown = context == TouchContext.Decorate ? GameDecorate.PanelShown : GamePhotoMode.PanelShown;
        var placing = context == TouchContext.Decorate && GameDecorate.Placing;
        var pubGame = GamePubGames.Showing;
        // Mod controls are offered only in the world. Passing the last offer lets Now hand back
        // the same instance, which the reference comparison below reads as unchanged.
        var mods = context == TouchContext.World
            ? AndroidTouchModControls.Now(_fromHud, _laidOutMods)
            : AndroidTouchModControls.Offer.None;
        // Leaving the world closes the spell picker, which also counts as a layout change below.
        if (context != TouchContext.World) _pickerSpells = null; // left the world, nothing there
        // Context needs size and scale here, not just the context: a PC window
        // dragged to a new size, or a scale changed in the dev menu, would otherwise
        // leave the buttons where they had been drawn.
        if (context != _laidOutContext || size != _laidOutSize || _scale != _laidOutScale
            || slotsChanged || hero != _laidOutHero || photoPanelShown != _laidOutPhotoPanel
            || placing != _laidOutPlacing
            || !ReferenceEquals(_pickerSpells, _laidOutPicker)
            || pubGame != _laidOutPubGame
            || AndroidTouchCustomLayout.Version != _laidOutCustom
            || !ReferenceEquals(mods, _laidOutMods))
        {
            _laidOutContext = context;
            _laidOutSize = size;
            _laidOutScale = _scale;
            _laidOutSlots = slots;
            _laidOutHero = hero;
            _laidOutPhotoPanel = photoPanelShown;
            _laidOutPlacing = placing;
            _laidOutPicker = _pickerSpells;
            _laidOutPubGame = pubGame;
            _laidOutCustom = AndroidTouchCustomLayout.Version;
            _laidOutMods = mods;
            // The built layout goes through the custom layout first, so the player's own
            // placements override the default positions.
            var layout = AndroidTouchCustomLayout.Apply(AndroidTouchLayout.Build(size, _scale, context, slots,
                hero, photoPanelShown, pubGame, placing, mods), size, context);
            if (_pickerSpells is { } spells)
            {
                // When the picker is open, its controls are placed ahead of the rest of the layout
                // in the list.
                layout = AndroidTouchLayout.BuildSpellPicker(size, _scale, spells)
                    .Concat(layout).ToList();
            }
            // The last argument is 128 layout units, as AndroidTouchLayout.Unit sizes them for
            // this screen and scale.
            _pad.SetLayout(context, layout, _passThrough,
                128f * AndroidTouchLayout.Unit(size, _scale));
        }

        foreach (var action in _pad.TakeActions())
        {
            if (action == "Options")
            {
                // Passes the Options control's current bounds to the callback; nothing happens if
                // no control with that id is laid out.
                if (_pad.Controls.FirstOrDefault(c => c.Id == "Options") is { } option)
                {
                    OptionsPressed?.Invoke(option.Bounds);
                }
            }
            else if (action == "PhotoTap")
            {
                GamePhotoMode.ShowPanel(); // back on the panel the player closed it from
            }
            else if (action == "DecorateTap")
            {
                GameDecorate.TouchTap(_pad.LastTap);
            }
            else if (action == "Panel")
            {
                GameDecorate.ShowPanel(); // back on the panel, while still arranging
            }
            else if (action == "RT")
            {
                // RT toggles the picker: it opens only from closed, and only when the spells menu
                // can open. OfferedSpells may return null, which leaves the picker closed. Each
                // newly built list has a new reference, so the next frame rebuilds the layout.
                _pickerSpells = _pickerSpells == null && Engine_UiSpellAssignSet.SpellsMenuCanOpen
                    ? OfferedSpells() : null;
            }
            else if (action.StartsWith("Spell:", StringComparison.Ordinal)
                && int.TryParse(action["Spell:".Length..], out var spell))
            {
                Engine_UiSpellAssignSet.ChooseForEveryLevel(spell, 1);
                _pickerSpells = null;
            }
            else if (action == "SpellsClose") _pickerSpells = null;
        }

        var wheelPicks = GameUi.ExpressionWheelPicks;
        var wheelClosedUnderFinger = wheelPicks != _wheelPicksSeen;
        _wheelPicksSeen = wheelPicks;
        // Back is released either when the release helper says so, or when a wheel pick happened
        // while Back was latched. The && binds before the ||.
        if (_emotesRelease.Update(_pad.IsLatched("Back"), GameUi.ExpressionWheelOpen, delta)
            || wheelClosedUnderFinger && _pad.IsLatched("Back"))
        {
            _pad.Unlatch("Back");
        }

        var now = Now;
        AndroidTouchModControls.Hold(_pad, _pad.Controls, now, AndroidTouchModControls.HasControls(_laidOutMods));
        var sample = _pad.Sample(now);
        // Touching RT starts the hiding, and it lasts past release only while the guest wheel
        // stays open.
        _hidingWheel = _pad.Touching("RT") || _hidingWheel && Engine_UiSpellAssignSet.GuestWheelOpen;
        Engine_UiSpellAssignSet.TouchHidesWheel = _hidingWheel;
        if (_hidingWheel && Engine_UiSpellAssignSet.GuestWheelOpen)
        {
            // While the pad is hiding the open guest wheel, buttons, the left trigger and the left
            // stick are zeroed; only the right trigger and right stick pass through.
            sample = sample with { Buttons = 0, LeftTrigger = 0, LeftX = 0, LeftY = 0 };
        }
        GameInput.Touch = new GameInput.TouchHold(sample.Buttons, sample.LeftTrigger, sample.RightTrigger,
            sample.LeftX, sample.LeftY);
        // Mods receive the same buttons, except that bit 0x1000 is cleared while the pad is
        // sprinting and A is not being touched.
        ModInputTouch.SetPad(_pad.Sprinting && !_pad.Touching("A")
            ? sample.Buttons & ~0x1000u : sample.Buttons, sample.LeftTrigger, sample.RightTrigger);
        var look = _pad.TakeLook();
        // Look motion is divided by screen height, so a 108 px drag on a 1080 px screen posts 0.1.
        // The height check avoids dividing by zero before the first size arrives. The first screen
        // that owns the camera in this order takes the motion; the mirror uses only the horizontal
        // part.
        if (look != Vector2.Zero && size.Y > 0f)
        {
            if (GamePhotoMode.Active)
            {
                GamePhotoMode.PostTouchLook(look / size.Y, _lookSensitivity);
            }
            else if (GameMorphMirror.OwnsInput)
            {
                GameMorphMirror.PostTouchTurn(look.X / size.Y * _lookSensitivity);
            }
            else if (GameDecorate.Active)
            {
                GameDecorate.PostTouchLook(look / size.Y, _lookSensitivity);
            }
            else
            {
                GameInput.PostTouchLook(look / size.Y, _lookSensitivity);
            }
        }

        // Ticks the pointer with the frame time, then flushes anything it queued.
        _pointer.Tick(now);
        FlushPointer();
        // Resting needs a neutral sample as well as idle fingers, so the last value written to
        // GameInput.Touch is neutral before later frames skip writing it.
        _restedHidden = context == TouchContext.Hidden && sample == TouchPadOutput.Neutral
            && !_hidingWheel && _pad.Idle && _pointer.Idle;
        Present(now);
    }

    /// <summary>
    /// Requiring the laid-out context to be Hidden as well means the empty layout has actually been
    /// applied before any frame is skipped.
    /// </summary>
    public static bool RestsHidden(TouchContext context, bool restedHidden, TouchContext laidOutContext,
        bool layoutSame, bool padIdle, bool pointerIdle, bool hidingWheel) =>
        context == TouchContext.Hidden && laidOutContext == TouchContext.Hidden
        && restedHidden && layoutSame && padIdle && pointerIdle && !hidingWheel;

    private void Present(double now)
    {
        // Visibility is set before the stick follows, and the stick child is updated even when the
        // overlay itself is not visible.
        Visible = _enabled && !GamePhotoMode.Capturing; // its screenshot is of the world, not the pad
        _stick.Follow(AndroidTouchDrawState.Stick(_pad, _laidOutSize, _scale, _opacity, _pickerSpells != null),
            _pad.StickKnob);
        if (!IsVisibleInTree())
        {
            return;
        }
        var overlay = OverlayNow(now);
        // Redraws only when the snapshot differs from the one last drawn, when art was missing on
        // that draw, or as the elapsed time requires.
        if (AndroidTouchDrawState.NeedsRedraw(overlay, _drawn, _artMissing, now - _drawnAt))
        {
            QueueRedraw();
        }
    }

    /// <summary>
    /// A snapshot of everything the draw depends on; -1 stands for no spell on the first slot.
    /// </summary>
    private TouchDrawnOverlay OverlayNow(double now) => AndroidTouchDrawState.Overlay(_pad, _laidOutSize, _scale,
        _opacity, _toWindow.Scale.Y, _laidOutSlots,
        Engine_UiSpellAssignSet.HeroSpells.On(0) ?? -1, Engine_UiKeyGlyphs.PadAtlas, _pickerSpells != null, now);

    /// <summary>
    /// Returns null when the spell list is unknown or offers nothing, and the picker then stays
    /// closed; otherwise it returns each offered spell with its display name.
    /// </summary>
    private static IReadOnlyList<(int Spell, string Label)>? OfferedSpells()
    {
        var state = Engine_UiSpellAssignSet.HeroSpells;
        if (!state.Known)
        {
            return null; // the test no-op, and a game whose spellList has never been read
        }
        var list = new List<(int, string)>();
        foreach (var will in state.Choices(0))
        {
            list.Add((will, Engine_UiSpellAssignSet.WillName(will)));
        }
        return list.Count == 0 ? null : list;
    }

    /// <summary>
    /// In another title the cached value is returned unchanged. Outside the world the clock keeps
    /// running down, so the first World frame after a long absence refreshes at once. In the world
    /// the villager flag updates every frame, and the full query runs at most every 0.5 s: with 0.1
    /// s left and a 0.016 s frame, 0.084 s remains and only the villager flag changes.
    /// </summary>
    TouchHero Hero(double delta, bool world)
    {
        if (!ReferenceEquals(Engine_Title.Active, Engine_Title.Fable2))
        {
            return _hero;
        }
        if (!world)
        {
            _heroClock -= delta;
            return _hero;
        }
        var target = Fable2Bridge.GetTargetedQuery();
        var villager = target.Known && target.Present && target.Button;
        _heroClock -= delta;
        if (_heroClock > 0)
        {
            return _hero = _hero with { Villager = villager };
        }
        _heroClock = 0.5;
        // Unknown is assumed, not barred.
        var hasGun = Fable2Bridge.HeroWeapons() is not { } w || w.Item2 != 0;
        return _hero = new TouchHero(hasGun,
            Engine_UiSpellAssignSet.HeroSpellTypes is not { } types || types >= 1,
            Engine_UiSpellAssignSet.SpellsMenuCanOpen, villager);
    }

    // The menu's slot centres are in the image's own coordinates, bottom-left;
    // the overlay draws in pixels, top-left, where the scaled viewport put them.
    private static (Vector2 Location, float Pitch)? ItemSlots(Vector2 size)
    {
        // Returns null without HUD slots or a visible canvas of positive size, which also rules
        // out dividing by zero. With a canvas at (0,0) sized 1280×720 on a 2560×1440 screen, a
        // slot centre at (100,100) with pitch 30 maps to (200,1240) with pitch 60.
        if (GameUi.HudItemSlots is not (var slots, var pitch)
            || Engine_UiPointer.VisibleCanvas is not { Size.X: > 0, Size.Y: > 0 } canvas)
        {
            return null;
        }
        var xToScreen = size.X / canvas.Size.X;
        var yToScreen = size.Y / canvas.Size.Y;
        return (new Vector2((slots.X - canvas.Position.X) * xToScreen,
            (canvas.Position.Y + canvas.Size.Y - slots.Y) * yToScreen), pitch * yToScreen);
    }

    // The same mapping, for a piece's own rectangle.
    private Rect2? FromHud(Rect2 piece)
    {
        if (Engine_UiPointer.VisibleCanvas is not { Size.X: > 0, Size.Y: > 0 } canvas) return null;
        var size = _viewportSize;
        var xToScreen = size.X / canvas.Size.X;
        var yToScreen = size.Y / canvas.Size.Y;
        // The rectangle's upper edge in image space is End.Y, so that edge becomes the screen top.
        // A piece at (100,100) sized 50×20 on the canvas above maps to (200,1200) sized 100×40.
        return new Rect2((piece.Position.X - canvas.Position.X) * xToScreen,
            (canvas.Position.Y + canvas.Size.Y - piece.End.Y) * yToScreen,
            piece.Size.X * xToScreen, piece.Size.Y * yToScreen);
    }

    private TouchContext Context()
    {
        // The first match wins, so the order sets priority: a pub game shows even over a loading
        // screen, and the host's ABI version must be readable before any pad appears.
        if (!Engine_UiInputMode.Touch || GameDevMenu.WindowOpen
            || HostBridge.TryGetAbiVersion() == null) return TouchContext.Hidden;
        if (GamePubGames.Showing.Length > 0) return TouchContext.PubGame;
        if (GameLoadingScreen.Showing) return TouchContext.Hidden;
        if (GamePhotoMode.Active) return TouchContext.Photo;
        if (GameMorphMirror.OwnsInput) return TouchContext.Mirror;
        if (GameDecorate.Active) return TouchContext.Decorate;
        if (!GameInput.Playing)
        {
            // A mod's screen sits above the game's menu and has its own controls.
            return ModScreen.Owned ? TouchContext.ModScreen : TouchContext.Menu;
        }
        // While RT is hiding the wheel, the world layout stays up instead of the wheel's.
        return GameInput.InOverlay && !_hidingWheel ? TouchContext.Wheel : TouchContext.World;
    }

    static bool AnyKnownJoypad()
    {
        foreach (var device in Input.GetConnectedJoypads())
        {
            // True only for a connected joypad that Godot's controller mapping recognises.
            if (Input.IsJoyKnown(device)) return true;
        }
        return false;
    }

    /// <summary>
    /// Pulls the next read forward to at most 0.6 s and never pushes it later: 1.8 becomes 0.6,
    /// while 0.3 stays 0.3.
    /// </summary>
    public void RereadSettingsSoon() => _settingsClock = Math.Min(_settingsClock, 0.6);

    void ReadSettings(bool force)
    {
        _settingsClock -= GetProcessDeltaTime();
        // The clock is reset before reading, so an unchanged config still waits another 2 s.
        if (!force && _settingsClock > 0) return;
        _settingsClock = 2;
        var values = Engine_PeldelixConfig.Read(out _);
        if (!force && ReferenceEquals(values, _lastValues)) return;
        _lastValues = values;
        var enabled = Engine_PeldelixConfig.Bool(values, "touch_controls", true);
        // Out-of-range values are clamped, not rejected: a touch_scale of 2 becomes 1.25. A new
        // scale reaches the layout through the _laidOutScale comparison on the next frame.
        _scale = Mathf.Clamp(Engine_PeldelixConfig.Float(values, "touch_scale", 1f), 0.6f, 1.25f);
        _opacity = Mathf.Clamp(Engine_PeldelixConfig.Float(values, "touch_opacity", 0.5f), 0.1f, 1f);
        _lookSensitivity = Mathf.Clamp(Engine_PeldelixConfig.Float(values, "touch_look_sensitivity", 1f), 0.2f, 4f);
        // Only a change to the enabled flag cancels fingers and changes mouse emulation.
        if (enabled == _enabled) return;
        _enabled = enabled;
        _pad.Cancel(); _pointer.Cancel(); FlushPointer();
        GameInput.Touch = default;
        ApplyEmulation();
    }

    void ApplyEmulation() =>
        Input.EmulateMouseFromTouch = EmulatesMouse(_enabled, _devMenuOpen, _savedEmulation);

    /// <summary>
    /// The dev menu always gets emulation, since _Input leaves touches to it. Otherwise emulation
    /// follows the project setting only while the controls are off; with them on, mouse events come
    /// only from FlushPointer.
    /// </summary>
    public static bool EmulatesMouse(bool controlsEnabled, bool devMenuOpen, bool projectSetting) =>
        devMenuOpen || (!controlsEnabled && projectSetting);

    void FlushPointer()
    {
        var now = Now;
        // Each pad pointer event is fed with the same timestamp before the resulting actions are
        // taken.
        foreach (var tap in _pad.TakePointerEvents()) _pointer.Feed(tap, now);
        var actions = _pointer.Take();
        if (actions.Count == 0) return;
        var transform = _toWindow;
        foreach (var action in actions)
        {
            // Pointer positions are in overlay coordinates; the transform maps them to the window
            // coordinates Godot's mouse events use.
            var at = transform * action.Position;
            switch (action.Kind)
            {
                case TouchMouseKind.Hover:
                case TouchMouseKind.Drag:
                    // Relative is measured from the last synthesized position, and a drag reports
                    // the left button held.
                    var motion = new InputEventMouseMotion
                    {
                        Device = -1,
                        Position = at,
                        GlobalPosition = at,
                        Relative = at - _pointerWindow,
                        ButtonMask = action.Kind == TouchMouseKind.Drag ? MouseButtonMask.Left : 0,
                    };
                    Input.ParseInputEvent(motion);
                    break;
                case TouchMouseKind.Press:
                case TouchMouseKind.Release:
                    var pressed = action.Kind == TouchMouseKind.Press;
                    Input.ParseInputEvent(new InputEventMouseButton
                    {
                        Device = -1,
                        Position = at,
                        GlobalPosition = at,
                        ButtonIndex = MouseButton.Left,
                        Pressed = pressed,
                        ButtonMask = pressed ? MouseButtonMask.Left : 0,
                    });
                    break;
                case TouchMouseKind.Wheel:
                    // Each notch becomes one press and release of the wheel button: -3 notches
                    // give three WheelUp pairs, and positive counts scroll down.
                    var button = action.Notches > 0 ? MouseButton.WheelDown : MouseButton.WheelUp;
                    for (var unit = 0; unit < Math.Abs(action.Notches); unit++)
                        foreach (var down in new[] { true, false })
                            Input.ParseInputEvent(new InputEventMouseButton
                            {
                                Device = -1, Position = at, GlobalPosition = at,
                                ButtonIndex = button, Pressed = down, Factor = 1f,
                            });
                    break;
            }
            // Updated after every kind of action, presses included, so the next motion's Relative
            // starts from here.
            _pointerWindow = at;
        }
    }

    // The last drawn overlay and when it was drawn.
    TouchDrawnOverlay _drawn;
    /// <summary>
    /// _artMissing is set during a draw whenever an icon or text image was unavailable, which keeps
    /// Present asking for redraws until the art arrives.
    /// </summary>
    double _drawnAt;
    bool _artMissing;

    public override void _Draw()
    {
        // The snapshot and its time are stored first, so Present compares against exactly what
        // this draw used.
        _drawnAt = Now;
        _drawn = OverlayNow(_drawnAt);
        _artMissing = false;
        var font = ThemeDB.FallbackFont;
        var unit = AndroidTouchLayout.Unit(_laidOutSize, _scale);
        var idleAlpha = AndroidTouchDrawState.IdleAlpha(_opacity, _pad.Context);
        foreach (var control in _pad.Controls)
        {
            // Picker buttons and mod areas are skipped here; the picker is drawn last, over
            // everything else.
            if (control.Id == "SpellsClose" || control.Id.StartsWith("Spell:", StringComparison.Ordinal)
                || AndroidTouchModControls.IsArea(control)) continue;
            var active = _pad.IsActive(control.Id);
            // Touched controls brighten by 0.35, capped at 1: an idle alpha of 0.5 draws at 0.85.
            var alpha = active ? Mathf.Min(1f, idleAlpha + 0.35f) : idleAlpha;
            switch (control.Kind)
            {
                case TouchControlKind.Look:
                    continue; // never a button
                case TouchControlKind.Stick:
                    // The stick is drawn here only when the snapshot gives it an inline origin.
                    if (_drawn.InlineStick.Origin is not { } at) continue;
                    AndroidTouchStick.DrawBase(this, at, _drawn.InlineStick);
                    AndroidTouchStick.DrawKnob(this, at + _drawn.InlineKnob, _drawn.InlineStick);
                    break;
                case TouchControlKind.DPad:
                    // A ring the player never repositioned belongs to the HUD's
                    // own slots: the four marks go where they are drawn.
                    if (control.OverHud) DrawHudSlots(unit, idleAlpha);
                    else DrawDPad(control, font, unit, idleAlpha);
                    break;
                default:
                    DrawControl(control, active, alpha, unit, font);
                    DrawPadName(control, alpha, unit, font);
                    break;
            }
        }
        if (_pickerSpells != null) DrawSpellPicker(unit, font);
    }

    void DrawSpellPicker(float unit, Font fallback)
    {
        // Dims the whole screen behind the picker.
        DrawRect(new Rect2(Vector2.Zero, _laidOutSize), new Color(0f, 0f, 0f, 0.35f));
        Rect2? set = null;
        foreach (var control in _pad.Controls)
        {
            if (control.Id.StartsWith("Spell:", StringComparison.Ordinal))
            {
                // Merges the bounds of every spell button into one block; with no spell buttons
                // nothing more is drawn.
                set = set is { } s ? s.Merge(control.Bounds) : control.Bounds;
            }
        }
        if (set is not { } block) return;
        var gold = Engine_UiKeyGlyphs.TrimColour;
        // The plate extends 28 units left and right and 22 above, and 58 below the block, which
        // leaves room for the captions under the buttons.
        var plate = new Rect2(block.Position - new Vector2(28f, 22f) * unit,
            block.Size + new Vector2(56f, 80f) * unit);
        _box.BgColor = Engine_UiKeyGlyphs.PlateColour;
        _box.BorderColor = gold with { A = 0.8f };
        _box.SetBorderWidthAll((int)Mathf.Max(1f, 2f * unit));
        _box.SetCornerRadiusAll((int)(24f * unit));
        DrawStyleBox(_box, plate);
        var chosen = Engine_UiSpellAssignSet.HeroSpells.On(0) ?? -1;
        foreach (var control in _pad.Controls)
        {
            if (!control.Id.StartsWith("Spell:", StringComparison.Ordinal)
                || !int.TryParse(control.Id["Spell:".Length..], out var will)) continue;
            var centre = control.Bounds.GetCenter();
            var radius = control.Bounds.Size.X * 0.5f;
            var current = will == chosen;
            var held = _pad.IsActive(control.Id);
            DrawCircle(centre, radius, new Color(0f, 0f, 0f, 0.55f));
            // Missing or null icons are asked for again, so art that loads later still appears.
            if (!_willIcons.TryGetValue(will, out var icon) || icon == null)
            {
                _willIcons[will] = icon = Engine_UiSpellAssignSet.WillIcon(will);
            }
            if (icon != null)
            {
                var tint = held ? Colors.White.Lightened(0.2f) : Colors.White;
                DrawTextureRect(icon, control.Bounds.Grow(-radius * 0.12f), false, tint);
            }
            else
            {
                _artMissing = true;
            }
            // The spell now chosen gets an opaque ring twice as thick as the others.
            DrawArc(centre, radius, 0f, Mathf.Tau, 48, current ? gold : gold with { A = 0.45f },
                (current ? 4f : 2f) * unit, true);
            if (control.Caption.Length > 0)
            {
                DrawText(control.Caption,
                    new Vector2(centre.X, control.Bounds.End.Y + 8f * unit),
                    20f * unit, current ? gold : gold with { A = 0.85f }, fallback, true);
            }
        }
    }

    private void DrawControl(TouchControl control, bool active, float alpha, float unit, Font fallback)
    {
        var latched = _pad.IsLatched(control.Id);
        var rect = control.Bounds;
        var center = rect.GetCenter();
        var gold = Engine_UiKeyGlyphs.TrimColour;
        // Single-letter round A, B, X and Y buttons draw from the glyph atlas, using its pressed
        // cell while touched, and return before the generic styles.
        if (control.Round && control.Label.Length == 1 && "ABXY".Contains(control.Label))
        {
            if (active && Engine_UiKeyGlyphs.PadAtlas is { } shot
                && Engine_UiKeyGlyphs.PadAtlasCell(control.Label, true) is { } pressed)
            {
                DrawTextureRectRegion(shot, rect.Grow(rect.Size.X * 0.125f), pressed);
            }
            else
            {
                var radius = rect.Size.X * 0.5f;
                var lit = control.Color.Lightened(0.25f);
                DrawCircle(center, radius, control.Color.Darkened(0.2f) with { A = alpha * 0.7f });
                if (Engine_UiKeyGlyphs.PadAtlas is { } glyphs
                    && Engine_UiKeyGlyphs.PadAtlasCell(control.Label, false) is { } idle)
                {
                    DrawTextureRectRegion(glyphs, rect.Grow(rect.Size.X * 0.125f), idle,
                        Colors.White with { A = Mathf.Min(1f, alpha * 0.85f) });
                }
                DrawArc(center, radius - 1.5f * unit, 0f, Mathf.Tau, 48,
                    lit with { A = Mathf.Min(1f, alpha + 0.3f) }, 3f * unit, true);
            }
            if (control.Caption.Length > 0)
            {
                DrawText(control.Caption, new Vector2(center.X, rect.End.Y + 4f * unit),
                    20f * unit, gold with { A = Mathf.Min(1f, alpha + 0.35f) }, fallback, true);
            }
            return;
        }
        // The plate is more opaque while touched, and the bezel is brighter and thicker while
        // latched.
        var plate = Engine_UiKeyGlyphs.PlateColour with { A = alpha * (active ? 0.95f : 0.7f) };
        var bezel = gold with { A = alpha * (latched ? 1f : 0.6f) };
        var bezelWidth = (latched ? 3.5f : 1.5f) * unit;
        if (control.Round)
        {
            var radius = rect.Size.X * 0.5f;
            DrawCircle(center, radius, plate);
            DrawArc(center, radius - bezelWidth * 0.5f, 0f, Mathf.Tau, 48, bezel, bezelWidth, true);
        }
        else
        {
            _box.BgColor = plate;
            _box.BorderColor = bezel;
            _box.SetCornerRadiusAll((int)(rect.Size.Y * 0.3f));
            _box.SetBorderWidthAll((int)Mathf.Max(1f, bezelWidth));
            DrawStyleBox(_box, control.Bounds);
            // When a pill has an icon, the label is centred between the icon area and the right
            // end instead of on the whole pill.
            if (DrawPillIcon(control, gold with { A = Mathf.Min(1f, alpha + 0.4f) }, unit))
            {
                var unitSize = rect.Size.Y;
                var left = rect.Position.X + unitSize * 0.85f;
                var right = rect.End.X - unitSize * 0.25f;
                DrawText(control.Label, new Vector2((left + right) * 0.5f, center.Y),
                    unitSize * 0.42f, gold with { A = Mathf.Min(1f, alpha + 0.4f) }, fallback, false);
                return;
            }
        }
        // Unlabelled round shoulder and trigger buttons draw a symbol in place of text: a spell
        // icon for RT, chevrons for LB and RB, and a crosshair for LT.
        if (control.Round && control.Label.Length == 0 && control.Id is "RT" or "LT" or "LB" or "RB")
        {
            var radius = rect.Size.X * 0.5f;
            var ink = gold with { A = Mathf.Min(1f, alpha + 0.45f) };
            if (control.Id == "RT")
            {
                var spell = Engine_UiSpellAssignSet.HeroSpells.On(0) ?? -1;
                // The lookup below indexes the cache, so an entry is made first; a negative spell
                // skips both steps.
                if (spell >= 0 && (!_willIcons.TryGetValue(spell, out var icon) || icon == null))
                {
                    _willIcons[spell] = Engine_UiSpellAssignSet.WillIcon(spell);
                }
                if (spell >= 0 && _willIcons[spell] is { } art)
                {
                    DrawTextureRect(art, rect.Grow(-radius * 0.2f), false,
                        Colors.White with { A = Mathf.Min(1f, alpha + 0.45f) });
                }
                else
                {
                    _artMissing |= spell >= 0;
                    foreach (var (ox, oy, sizeF) in new[] { (-0.22f, 0.12f, 0.17f), (0.2f, 0.16f, 0.13f), (0f, -0.2f, 0.15f) })
                    {
                        DrawCircle(center + new Vector2(ox, oy) * radius, sizeF * radius, ink);
                    }
                }
                // How far the hold has got, going round from the top.
                var hold = _drawn.Hold;
                if (hold > 0f)
                {
                    // The arc starts at the top and sweeps clockwise with the hold: 0.25 draws a
                    // quarter ring, and a full hold turns it yellow.
                    DrawArc(center, radius + 4f * unit, -Mathf.Pi / 2f,
                        -Mathf.Pi / 2f + Mathf.Tau * hold, 48,
                        (hold >= 1f ? AndroidTouchLayout.YellowY : gold) with { A = Mathf.Min(1f, alpha + 0.5f) },
                        5f * unit, true);
                }
                DrawText("Hold: XP orbs", new Vector2(center.X, rect.Position.Y - 26f * unit),
                    18f * unit, gold with { A = Mathf.Min(1f, alpha + 0.35f) }, fallback, true);
            }
            else if (control.Id is "LB" or "RB")
            {
                // The sign flips the chevrons, so LB's point left and RB's point right.
                var mark = control.Id == "LB" ? -1f : 1f;
                var span = radius * 0.28f;
                foreach (var yOffset in new[] { -span * 0.6f, span * 0.6f })
                {
                    var tip = new Vector2(center.X + mark * span * 0.5f + yOffset, center.Y);
                    DrawPolyline(new[] { tip + new Vector2(-mark * span, -span), tip,
                        tip + new Vector2(-mark * span, span) },
                        ink, 3.5f * unit, true);
                }
            }
            else
            {
                DrawArc(center, radius * 0.5f, 0f, Mathf.Tau, 40, ink, 3f * unit, true);
                for (var spoke = 0; spoke < 4; spoke++)
                {
                    var direction = Vector2.Right.Rotated(spoke * Mathf.Pi * 0.5f);
                    DrawLine(center + direction * radius * 0.28f, center + direction * radius * 0.78f,
                        ink, 3f * unit, true);
                }
                DrawCircle(center, radius * 0.08f, ink);
            }
            DrawText(control.Caption, new Vector2(center.X, rect.End.Y + 4f * unit),
                18f * unit, gold with { A = Mathf.Min(1f, alpha + 0.35f) }, fallback, true);
            return;
        }
        // Round buttons size text from their width and pills from twice their height, with short
        // labels larger: a 100 px round button labelled "LS" gets 40 px text.
        var fontSize = (control.Round ? rect.Size.X : rect.Size.Y * 2f)
            * (control.Label.Length <= 2 ? 0.4f : 0.22f);
        DrawText(control.Label, center, fontSize,
            gold with { A = Mathf.Min(1f, alpha + 0.4f) }, fallback, false);
        if (control.Round && control.Caption.Length > 0)
        {
            DrawText(control.Caption, new Vector2(center.X, rect.End.Y + 4f * unit),
                18f * unit, gold with { A = Mathf.Min(1f, alpha + 0.35f) }, fallback, true);
        }
    }

    // The button's own name where its mark does not say it.
    private void DrawPadName(TouchControl control, float alpha, float unit, Font fallback)
    {
        // Skipped when there is no name or the label already shows it.
        var name = AndroidTouchLayout.PadName(control);
        if (name.Length == 0 || name == control.Label) return;
        var rect = control.Bounds;
        // The badge leans toward the middle of the screen, so a button on the left half gets its
        // badge on its right.
        var sideways = rect.GetCenter().X < GetViewportRect().Size.X * 0.5f ? 1f : -1f;
        Vector2 at;
        if (control.Round)
        {
            var radius = rect.Size.X * 0.5f;
            at = rect.GetCenter() + new Vector2(sideways * radius * 0.72f, -radius * 0.72f);
        }
        else
        {
            at = new Vector2(rect.Position.X + rect.Size.Y * 0.55f, rect.Position.Y);
        }
        var fontSize = 15f * unit;
        // The badge width is estimated at 9 units per character plus 12 units of padding, centred
        // on the anchor point.
        var badge = new Rect2(at - new Vector2(name.Length * 4.5f * unit + 6f * unit, fontSize * 0.5f + 2f * unit),
            new Vector2(name.Length * 9f * unit + 12f * unit, fontSize + 4f * unit));
        _box.BgColor = Engine_UiKeyGlyphs.PlateColour with { A = Mathf.Min(1f, alpha + 0.2f) };
        _box.BorderColor = Engine_UiKeyGlyphs.TrimColour with { A = Mathf.Min(1f, alpha + 0.2f) };
        _box.SetCornerRadiusAll((int)(badge.Size.Y * 0.5f));
        _box.SetBorderWidthAll((int)Mathf.Max(1f, 1.5f * unit));
        DrawStyleBox(_box, badge);
        DrawText(name, at, fontSize, Engine_UiKeyGlyphs.TrimColour with { A = Mathf.Min(1f, alpha + 0.45f) },
            fallback, false);
    }

    /// <summary>
    /// Direction bits as tested against _pad.DPadBits: 1 up, 2 down, 4 left and 8 right.
    /// </summary>
    static readonly (uint Bit, Vector2 At)[] DPadArms =
    {
        (1u, Vector2.Up), (2u, Vector2.Down),
        (4u, Vector2.Left), (8u, Vector2.Right),
    };

    /// <summary>
    /// Returns true when it drew an icon for this id, in a square at the left end of the pill;
    /// false leaves the caller to centre the label.
    /// </summary>
    private bool DrawPillIcon(TouchControl control, Color ink, float unit)
    {
        var rect = control.Bounds;
        var height = rect.Size.Y;
        var mark = height * 0.24f;
        var line = 2.5f * unit;
        var center = new Vector2(rect.Position.X + height * 0.5f, rect.GetCenter().Y);
        switch (control.Id)
        {
            case "Start":
                for (var bar = -1; bar <= 1; bar++)
                    DrawLine(center + new Vector2(-mark, bar * mark * 0.6f),
                        center + new Vector2(mark, bar * mark * 0.6f), ink, line * 1.2f, true);
                return true;
            case "Back":
                DrawArc(center, mark, 0f, Mathf.Tau, 32, ink, line, true);
                DrawCircle(center + new Vector2(-mark * 0.36f, -mark * 0.25f), mark * 0.12f, ink);
                DrawCircle(center + new Vector2(mark * 0.36f, -mark * 0.25f), mark * 0.12f, ink);
                DrawArc(center + new Vector2(0f, mark * 0.02f), mark * 0.52f, Mathf.Pi * 0.18f,
                    Mathf.Pi * 0.82f, 16, ink, line, true);
                return true;
            case "Options":
                DrawArc(center, mark * 0.6f, 0f, Mathf.Tau, 32, ink, line * 1.2f, true);
                for (var spoke = 0; spoke < 8; spoke++)
                {
                    var angle = Vector2.Right.Rotated(spoke * Mathf.Pi * 0.25f);
                    DrawLine(center + angle * mark * 0.62f, center + angle * mark, ink, line * 1.6f, true);
                }
                DrawCircle(center, mark * 0.2f, ink);
                return true;
            case "LB" when !control.Round:
                // Fills a reused 17-point buffer: the upper curve from left to right, then the
                // lower curve back. Step 8 writes the middle index twice with the same point,
                // since the bow is zero there.
                var almond = _almond;
                for (var step = 0; step <= 8; step++)
                {
                    var stretched = -1f + step * 0.25f;
                    var bow = 0.58f * (1f - stretched * stretched);
                    almond[step] = center + new Vector2(stretched * mark, -bow * mark);
                    almond[16 - step] = center + new Vector2(stretched * mark, bow * mark);
                }
                DrawPolyline(almond, ink, line, true);
                DrawCircle(center, mark * 0.3f, ink);
                return true;
            case "Odds":
                DrawRect(new Rect2(center - new Vector2(mark, mark) * 0.85f,
                    new Vector2(mark, mark) * 1.7f), ink, false, line);
                for (var pip = 0; pip < _diePips.Length; pip++)
                {
                    DrawCircle(center + _diePips[pip] * mark * 0.45f, mark * 0.13f, ink);
                }
                return true;
            case "Stats":
                DrawLine(center + new Vector2(-mark, mark * 0.85f), center + new Vector2(mark, mark * 0.85f),
                    ink, line, true);
                // Three bars rise from a shared baseline, at 0.6, 1.1 and 1.6 times the mark
                // height.
                for (var bar = 0; bar < 3; bar++)
                {
                    var barX = (bar - 1) * mark * 0.62f;
                    var barTop = mark * (0.6f + bar * 0.5f);
                    DrawLine(center + new Vector2(barX, mark * 0.85f), center + new Vector2(barX, mark * 0.85f
                        - barTop), ink, line * 1.8f, true);
                }
                return true;
        }
        return false;
    }

    /// <summary>
    /// Last synthesized pointer position, in window coordinates.
    /// </summary>
    Vector2 _pointerWindow;

    private void DrawText(string text, Vector2 at, float height, Color colour, Font fallback, bool top)
    {
        // Text is rasterised at the screen's real pixel size, never below a scale of 1: a height
        // of 20 at scale 1.5 gives a 30 px image, drawn back at 20 units.
        var scale = Mathf.Max(1f, GetViewport().GetFinalTransform().Scale.Y);
        var target = Mathf.Max(8, Mathf.RoundToInt(height * scale));
        if (!_texts.TryGetValue((text, target), out var cached))
        {
            var image = Engine_UiKeyGlyphs.TextImage(text, target, Colors.White,
                new Color(0f, 0f, 0f, 0.85f));
            if (image == null)
            {
                // No game font to read: the theme's font draws it, uncached.
                _artMissing = true;
                var px = Mathf.RoundToInt(height);
                var baseline = top ? at.Y + px * 0.85f : at.Y + px * 0.35f;
                // The fallback centres the text in a 400-unit box around the anchor; top anchors
                // to the text's top edge, otherwise to its middle.
                DrawString(fallback, new Vector2(at.X - 200f, baseline),
                    text, HorizontalAlignment.Center, 400f, px, colour);
                return;
            }
            cached = ImageTexture.CreateFromImage(image);
            _texts[(text, target)] = cached;
        }
        // Drawn at its own pixel size: stretching a bitmap only ever blurs it.
        var size = cached.GetSize() / scale;
        DrawTextureRect(cached, new Rect2(new Vector2(at.X - size.X * 0.5f, top ? at.Y : at.Y - size.Y * 0.5f), size),
            false, colour);
    }

    /// <summary>
    /// Text images keyed by their text and pixel height.
    /// </summary>
    readonly Dictionary<(string Text, int Px), ImageTexture> _texts = new();

    private void DrawHudSlots(float unit, float alpha)
    {
        // Falls back to the default slot position when the HUD slots are not known.
        var (slots, pitch) = _laidOutSlots ?? AndroidTouchLayout.DefaultItemSlots(_laidOutSize);
        // The mark radius is 62% of the slot pitch, but never less than 16 units.
        var mark = Mathf.Max(pitch * 0.62f, 16f * unit);
        foreach (var (bit, at) in DPadArms)
        {
            var centre = slots + at * pitch;
            var held = (_pad.DPadBits & bit) != 0;
            var gold = Engine_UiKeyGlyphs.TrimColour;
            if (held) DrawCircle(centre, mark, gold with { A = alpha * 0.45f });
            DrawArc(centre, mark, 0f, Mathf.Tau, 32, gold with { A = alpha * (held ? 1f : 0.5f) },
                Mathf.Max(1f, 1.5f * unit), true);
        }
    }

    // A cross of a requested arm length with rounded corners, kept per centre and reach.
    readonly Dictionary<(Vector2 Centre, float Reach), (Vector2[] Fill, Vector2[] Outline)> _crosses = new();
    /// <summary>
    /// Reused buffer for the LB almond icon, 17 points drawn as one polyline.
    /// </summary>
    readonly Vector2[] _almond = new Vector2[17];

    (Vector2[] Fill, Vector2[] Outline) RoundedCross(Vector2 centre, float reach, float arm)
    {
        // The cache is keyed by centre and reach only; DrawDPad always derives the arm from the
        // reach, so the two fix the shape.
        if (_crosses.TryGetValue((centre, reach), out var cached)) return cached;
        var half = arm * 0.5f;
        var points = new[] { new Vector2(-half, -reach), new Vector2(half, -reach), new Vector2(half, -half),
            new Vector2(reach, -half), new Vector2(reach, half), new Vector2(half, half), new Vector2(half, reach),
            new Vector2(-half, reach), new Vector2(-half, half), new Vector2(-reach, half), new Vector2(-reach, -half),
            new Vector2(-half, -half) };
        for (var point = 0; point < points.Length; point++) points[point] += centre;
        var roundness = arm / 3f;
        var overshoot = arm / 5f;
        // Shrinking then growing rounds the outer corners; growing then shrinking rounds the inner
        // ones.
        var rounded = Offset(Offset(Offset(Offset(points, -roundness), roundness),
            overshoot), -overshoot);
        // The outline repeats the first point, so the polyline closes the shape.
        var outline = new Vector2[rounded.Length + 1];
        rounded.CopyTo(outline, 0);
        outline[^1] = rounded[0];
        return _crosses[(centre, reach)] = (rounded, outline);
    }

    // Godot's offset can return more than one piece; the first is taken.
    static Vector2[] Offset(Vector2[] polygon, float by)
    {
        var pieces = Geometry2D.OffsetPolygon(polygon, by, Geometry2D.PolyJoinType.Round);
        // Falls back to the unchanged polygon when the offset returns nothing.
        return pieces is { Count: > 0 } ? pieces[0] : polygon;
    }

    static readonly Vector2[] _diePips =
    {
        new(-1, -1), new(1, -1), Vector2.Zero, new(-1, 1), new(1, 1),
    };
    /// <summary>
    /// Reused three-point buffer for each arm's arrow.
    /// </summary>
    readonly Vector2[] _chevron = new Vector2[3];

    private void DrawDPad(TouchControl control, Font font, float unit, float alpha)
    {
        // A circle, like the ABXY buttons it lives with, drawn as cross arms
        // instead of four quadrant sectors: hit detection stays a circle.
        var rect = control.Bounds;
        var center = rect.GetCenter();
        var radius = rect.Size.X * 0.5f;
        // Each arm is 0.72 of the radius wide and reaches the circle's edge.
        var arm = radius * 0.72f;
        var bits = _pad.DPadBits;
        var plate = Engine_UiKeyGlyphs.PlateColour with { A = alpha * 0.7f };
        var idleFill = Engine_UiKeyGlyphs.TrimColour with { A = alpha * 0.6f };
        var litFill = Engine_UiKeyGlyphs.TrimColour with { A = alpha * 0.7f };
        var (fill, outline) = RoundedCross(center, radius, arm);
        DrawColoredPolygon(fill, plate);
        DrawPolyline(outline, litFill, Mathf.Max(1f, 2f * unit), true);
        _box.SetCornerRadiusAll((int)(arm * 0.3f));
        _box.SetBorderWidthAll(0);
        foreach (var (bit, step) in DPadArms)
        {
            var armCenter = center + step * (radius - arm * 0.5f);
            // A held direction fills a rounded square over its arm; every arm gets an arrow
            // pointing outward.
            if ((bits & bit) != 0)
            {
                _box.BgColor = idleFill;
                DrawStyleBox(_box, new Rect2(armCenter - new Vector2(arm * 0.5f, arm * 0.5f),
                    new Vector2(arm, arm)));
            }
            var toward = new Vector2(-step.Y, step.X) * arm * 0.22f;
            var tip = armCenter + step * arm * 0.18f;
            var back = armCenter - step * arm * 0.12f;
            _chevron[0] = tip;
            _chevron[1] = back + toward;
            _chevron[2] = back - toward;
            DrawColoredPolygon(_chevron, litFill);
        }
        if (control.Caption.Length > 0)
        {
            DrawString(font, new Vector2(rect.Position.X, center.Y + (int)(18f * unit) * 0.35f),
                control.Caption, HorizontalAlignment.Center, rect.Size.X, (int)(18f * unit),
                Colors.White with { A = Mathf.Min(1f, alpha + 0.2f) });
        }
    }
}
}
