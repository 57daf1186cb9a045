using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// Every query answers as for a screen with no extra widgets: no groups, no arrangement, no piece
/// flagged and no id translated. Subclasses override only what their screen adds.
/// </summary>
public class Engine_HudTitleLayout
{
    /// <summary>
    /// The class holds no instance state, so one shared instance serves every caller that wants the
    /// empty layout.
    /// </summary>
    public static readonly Engine_HudTitleLayout None = new();

    public virtual IReadOnlyList<Engine_HudLayout.GroupSubtree> Groups => [];
    /// <summary>
    /// Shared by every instance, so an empty arrangement costs no allocation per call.
    /// </summary>
    private static readonly Dictionary<string,
        (Engine_HudLayout.Anchor Anchor, Vector2 Shift)> NoArrangement =
        new();

    /// <summary>
    /// Offset arrangement per anchored group: condition id to the anchored
    /// `Anchor_*` node that id identifies and the points the piece's
    /// corners extend outward by. Empty on a resource whose layout is
    /// condition-free.
    /// </summary>
    public virtual IReadOnlyDictionary<string,
        (Engine_HudLayout.Anchor Anchor, Vector2 Shift)> Arrangement =>
        NoArrangement;

    public virtual bool AddsWidgets => false;

    /// <summary>
    /// A new layout on every call, so no two callers share one.
    /// </summary>
    public virtual Engine_HudLayout Shipped() => new();
    /// <summary>
    /// The seat one piece follows, reduced by which character the
    /// resource seats first.
    /// </summary>
    public virtual Engine_UiSeats.Seat OwnerOf(
        Engine_HudLayout.Piece piece)
        => Engine_UiSeats.Seat.Whole;

    /// <summary>
    /// On a split screen, remounted once for each player: a widget one
    /// copy shows to them both.
    /// </summary>
    public virtual bool EachPlayerOnSplit(
        Engine_HudLayout.Piece piece)
        => false;

    /// <summary>
    /// The resource the second player's copy of a widget's picture shows
    /// in their own passes, standing in for the registry slide that copy
    /// cannot name. Null where the two editions show the same art.
    /// </summary>
    public virtual string PlayerTwoSourceId(string id)
        => null;

    public virtual bool IsDpad(
        Engine_HudLayout.Piece piece)
        => false;

    public virtual bool IsExpressionWheel(
        Engine_HudLayout.Piece piece)
        => false;

    /// <summary>
    /// On a split screen, drawn once rather than once per player: a
    /// second copy shows the same figures again.
    /// </summary>
    public virtual bool SharedOnSplit(
        Engine_HudLayout.Piece piece)
        => false;

    public virtual bool IsExpressionMeter(
        Engine_HudLayout.Piece piece)
        => false;

    /// <summary>
    /// The widget id a second-player copy stands for: the live surface
    /// binds copies as "name_2" while the registry names the widget
    /// plainly, so lookups translate first. Null for an unknown suffix.
    /// </summary>
    public virtual string PlayerOneIdOf(string id)
        => null;
}
