using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// The runtime screen fade - the colour the game sets over the scene.
///
/// Three things this carries:
///  - LAYERING. Most fades are drawn OVER the UI. The experimental
///    <see cref="UnderUi"/> mode puts the same overlay on a lower layer.
///  - PER-PLAYER FADES. Mod fades are rendered PER WINDOW HALF, so in split screen
///    each player's half gets its own alpha (<see cref="Engine_UiModFade"/>).
///  - QUANTISED REPORTING. The fade animation advances smoothly every frame; logging each
///    frame would be an unreadable stream, so the breadcrumb fires on changes of the
///    colour rounded to hundredths.
/// </summary>
public sealed partial class Engine_UiScreenFade : Node
{
    /// <summary>The canvas layer the fade is normally drawn on.</summary>
    public const int LayerIndex = 7;

    /// <summary>The experimental under-UI layer.</summary>
    public const int UnderUiLayerIndex = 4;

    private CanvasLayer _layer;

    // The full-screen shade.
    private ColorRect _rect;

    // A mod fade's overlays, one per player rect ([PlayerOne, PlayerTwo]).
    private readonly ColorRect[] _modRects = new ColorRect[2];

    /// <summary>Experimental: put the fade on the lower layer.</summary>
    public bool UnderUi { get; set; }

    /// <summary>True while the screen fade covers.</summary>
    public bool IsCovering { get; private set; }

    public override void _Ready()
    {
        _layer = new CanvasLayer { Name = "FadeLayer", Layer = LayerIndex };
        AddChild(_layer);
        _rect = new ColorRect
        {
            Name = "ScreenFade",
            Color = new Color(0, 0, 0, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        // A fade is a full-screen shade: fill the layer.
        _rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(_rect);
        for (var seat = 0; seat < 2; seat++)
        {
            var modRect = new ColorRect
            {
                Name = seat == 0 ? "ModFadePlayerOne" : "ModFadePlayerTwo",
                Color = new Color(0, 0, 0, 0),
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Visible = false,
            };
            _layer.AddChild(modRect);
            _modRects[seat] = modRect;
        }
        // Moves the screen fade after the two mod overlays in child order, so it draws on top of
        // them.
        _rect.MoveToFront();
    }

    /// <summary>Updates the overlay and the quantised breadcrumb.</summary>
    public void Drive()
    {
        // Does nothing until _Ready has built the overlay.
        if (_rect == null) return;
        DriveModFades();

        var layer = UnderUi ? UnderUiLayerIndex : LayerIndex;
        // Writes the layer only when the UnderUi choice has changed it.
        if (_layer != null && _layer.Layer != layer) _layer.Layer = layer;

        var fade = Engine_UiSource.Current.GetScreenFade();
        // An unknown fade never covers, whatever its Covers flag says.
        var covers = fade.Known && fade.Covers;
        _rect.Color = covers
            ? fade.Colour
            : new Color(0, 0, 0, 0);
        _rect.Visible = covers && (!Engine_CanvasLean.Enabled
            || !Engine_CanvasLean.Invisible(fade.Colour.A)); // LEAN: blind shade only
        IsCovering = covers;

        // Clear and no fade object get the fixed keys 1 and 2, so a switch between them still logs
        // once.
        var key = covers
            ? Quantised(fade.Colour.R, fade.Colour.G, fade.Colour.B, fade.Colour.A, fade.Progress, fade.Locked)
            : (fade.Known ? 1L : 2L);
        if (_reported != key)
        {
            _reported = key;
            GD.Print(covers
                ? $"[screen-fade] {fade.Colour.R:0.00},{fade.Colour.G:0.00},{fade.Colour.B:0.00} a{fade.Colour.A:0.00} t{fade.Progress:0.00}{(fade.Locked ? " LOCKED" : string.Empty)}"
                : (fade.Known ? "[screen-fade] clear" : "[screen-fade] no fade object"));
        }
    }

    /// <summary>
    /// Stays null until the first Drive, so the first frame always logs, whatever its state.
    /// </summary>
    private long? _reported;

    // ---- per-mod fades: one overlay per player's half ------------------------------

    private void DriveModFades()
    {
        // The mod fades advance by this frame's delta.
        Engine_UiModFade.Advance(GetProcessDeltaTime());

        // Returns before _Ready has built the overlays; the mod fades have still advanced this
        // frame.
        if (_modRects[0] == null || _modRects[1] == null) return;

        var windowSize = GetWindow().GetVisibleRect().Size;
        if (!Engine_Views.Split)
        {
            // A single fade covers the whole window with the stronger alpha; the second overlay stays hidden.
            var alpha = Mathf.Max(Engine_UiModFade.AlphaFor(1), Engine_UiModFade.AlphaFor(2));
            ApplyModFade(_modRects[0], new Rect2(Vector2.Zero, windowSize), alpha);
            // With alpha 0 the overlay is only hidden, so the empty area is never applied.
            ApplyModFade(_modRects[1], default, 0f);
            return;
        }

        // Split screen: each player's half gets its own alpha.
        var seatOne = Engine_UiSeats.Of(windowSize, Engine_UiSeats.Seat.PlayerOne);
        var seatTwo = Engine_UiSeats.Of(windowSize, Engine_UiSeats.Seat.PlayerTwo);
        ApplyModFade(_modRects[0], new Rect2(seatOne.Origin, seatOne.Window), Engine_UiModFade.AlphaFor(1));
        ApplyModFade(_modRects[1], new Rect2(seatTwo.Origin, seatTwo.Window), Engine_UiModFade.AlphaFor(2));
    }

    /// <summary>Position/size/alpha one mod-fade overlay. Invisible when this player has no fade
    /// holding.</summary>
    internal static void ApplyModFade(ColorRect rect, Rect2 rectArea, float alpha)
    {
        // Alpha at or below 0.002 hides the overlay and leaves its position, size and colour as
        // they were.
        var visible = alpha > 0.002f;
        rect.Visible = visible;
        if (!visible) return;
        rect.Position = rectArea.Position;
        rect.Size = rectArea.Size;
        // The alpha is clamped into 0..1 before use as the colour's alpha.
        rect.Color = new Color(0, 0, 0, Mathf.Clamp(alpha, 0f, 1f));
    }

    private static long Quantised(float r, float g, float b, float a, float t, bool locked)
    {
        // Rounds to whole hundredths, with midpoints away from zero: 0.456 gives 46.
        static long Hundredths(float value) => (long)MathF.Round(value * 100f, MidpointRounding.AwayFromZero);
        // Mixes the six rounded values into one key. A change smaller than half a hundredth leaves
        // every term alike and logs nothing.
        return ((((((3L * 1000003) ^ Hundredths(r)) * 1000003 ^ Hundredths(g)) * 1000003
            ^ Hundredths(b)) * 1000003 ^ Hundredths(a)) * 1000003 ^ Hundredths(t)) * 1000003 ^ (locked ? 1 : 0);
    }
}
