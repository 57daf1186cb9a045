/*
 * Describes one title's HUD layout: which group subtrees exist, where two health groups sit, and
 * which pieces belong to each player, are duplicated per player or are shared on split screen.
 * Pieces are classified by their Id string, using exact ids or ordinal prefixes. Paired player-one
 * and player-two groups are mapped both ways by rewriting the id, and the answers are kept in two
 * static concurrent caches. On Android, ApplyPlatformDefaults shifts existing pieces through
 * Nudge. Shipped builds a new four-piece default layout on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public sealed class Fable2HudLayout : Engine_HudTitleLayout
{
    /// <summary>
    /// The only instance, since the constructor is private; LiftDpad also uses it to reach the
    /// IsDpad rule.
    /// </summary>
    public static readonly Fable2HudLayout Instance = new();

    /// <summary>
    /// Returned by Groups. The group ids tested in this class take the form group.&lt;second
    /// name&gt;.&lt;first name&gt;, as with group.QuestBox.TopBox, which comes from the
    /// TopBox/QuestBox entry.
    /// </summary>
    private static readonly Engine_HudLayout.GroupSubtree[]         GroupSubtrees =
    [
        new("wheelmenu",      "ExpressionWheel",         null,                             0.5f),
        new("TopBox",         "QuestBox",                Engine_HudLayout.Anchor.TopCentre),
        new("ExpressionMeter","ExpressionMeter",         null,                             0.5f),
        new("JobMultiplier",  "JobMultiplier",           null,                             0.5f),
        new("PlayerHealth",   "PlayerHealth",            Engine_HudLayout.Anchor.TopLeft),
        new("CoopHealth",     "CoopHealth",              Engine_HudLayout.Anchor.TopRight),
        new("TargetedQuery",  "TargetedQuery",           Engine_HudLayout.Anchor.TopCentre),
        new("SpellCharging",  "SpellCharging",           null),
        new("SpellCharging2", "SpellCharging2",          null),
        new("LookAt",         "LookAt",                  null),
    ];

    /// <summary>
    /// Each row pairs a player-one group with its player-two group and the id prefixes of both.
    /// PlayerTwoSourceId reads a row from First to Second, and PlayerOneIdOf reads it from Second
    /// to First.
    /// </summary>
    private static readonly (string First, string Second, string FirstPath, string SecondPath)[] PlayerTwoSources =
    [
        ("PlayerHealth",  "CoopHealth",     "group.PlayerHealth.",  "group.CoopHealth."),
        ("SpellCharging", "SpellCharging2", "group.SpellCharging.", "group.SpellCharging2."),
    ];

    /// <summary>
    /// Caches misses as null as well as hits, so an id that matches no row is only scanned once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> PlayerTwoIds =
        new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, string?> PlayerOneIds =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returned by Arrangement as an anchor plus a shift. The co-op bar's negative x moves it left
    /// from its top-right anchor.
    /// </summary>
    private static readonly Dictionary<string, (Engine_HudLayout.Anchor Anchor, Vector2 Xy)> Placements = new()
    {
        ["group.PlayerHealth.PlayerHealth"] = (Engine_HudLayout.Anchor.TopLeft,
            new Vector2(69f, 65f)),
        ["group.CoopHealth.CoopHealth"]     = (Engine_HudLayout.Anchor.TopRight,
            new Vector2(-29f, 77f)),
    };

    private Fable2HudLayout()
    {
    }

    public override IReadOnlyList<Engine_HudLayout.GroupSubtree> Groups => GroupSubtrees;

    public override IReadOnlyDictionary<string, (Engine_HudLayout.Anchor Anchor, Vector2 Shift)>
        Arrangement => Placements;

    public override bool AddsWidgets => true;

    /// <summary>
    /// Player-two prefixes are tested first, and an id that matches no prefix belongs to the whole
    /// screen. For example, group.SpellCharging2.SpellCharging2 gives PlayerTwo, because the
    /// player-one prefix needs a dot right after SpellCharging.
    /// </summary>
    public override Engine_UiSeats.Seat OwnerOf(Engine_HudLayout.Piece piece)
    {
        if (piece.Id.StartsWith("group.CoopHealth.", StringComparison.Ordinal) ||
            piece.Id.StartsWith("group.SpellCharging2.", StringComparison.Ordinal))
            return Engine_UiSeats.Seat.PlayerTwo;
        if (piece.Id.StartsWith("group.PlayerHealth.", StringComparison.Ordinal) ||
            piece.Id.StartsWith("group.SpellCharging.", StringComparison.Ordinal))
            return Engine_UiSeats.Seat.PlayerOne;
        return Engine_UiSeats.Seat.Whole;
    }

    /// <summary>
    /// Every d-pad piece counts as well, through IsDpad.
    /// </summary>
    public override bool EachPlayerOnSplit(Engine_HudLayout.Piece piece) =>
        piece.Id == "slidefader2.ExpAmounts.ExperienceAmounts" ||
        piece.Id == "meter.TopBoxY.ExperienceAmounts" ||
        piece.Id == "text.GenericExpText.GeneralExperience" ||
        piece.Id == "text.StrengthExpText.StrengthExperience" ||
        piece.Id == "text.SkillExpText.SkillExperience" ||
        piece.Id == "text.WillExpText.WillExperience" ||
        piece.Id.StartsWith("group.TargetedQuery.", StringComparison.Ordinal) ||
        IsDpad(piece);

    /// <summary>
    /// The first test is a prefix match, so any id beginning with slidetoggle.DPad counts; the
    /// other three ids must match exactly.
    /// </summary>
    public override bool IsDpad(Engine_HudLayout.Piece piece) =>
        piece.Id.StartsWith("slidetoggle.DPad", StringComparison.Ordinal) ||
        piece.Id == "meter.SubtitlesY.dpad" ||
        piece.Id == "meter.SubtitlesY.dpadmenu" ||
        piece.Id == "slidetoggle.Subtitles.dpad";

    public const string ExpressionWheelName = "wheelmenu";

    public const string ExpressionMeterName = "ExpressionMeter";

    /// <summary>
    /// A piece qualifies by its art name alone or by sitting under the wheel's group id.
    /// </summary>
    public override bool IsExpressionWheel(Engine_HudLayout.Piece piece) =>
        piece.Art == ExpressionWheelName || piece.Id.StartsWith("group.ExpressionWheel.", StringComparison.Ordinal);

    public override bool SharedOnSplit(Engine_HudLayout.Piece piece) =>
        piece.Id == "group.QuestBox.TopBox" ||
        piece.Id == "text.Subtitles.Text" ||
        piece.Id == "slidefader2.Subtitles.Subtitles";

    public override bool IsExpressionMeter(Engine_HudLayout.Piece piece) =>
        piece.Art == ExpressionMeterName || piece.Id.StartsWith("group.ExpressionMeter.", StringComparison.Ordinal);

    public const float AndroidSpellChargeInset = 120f;

    // Moves every d-pad piece up by the given number of units.
    public static int LiftDpad(Engine_HudLayout layout, float units)
        => Nudge(layout, Instance.IsDpad, new Vector2(0f, -units));

    // Moves the two spell-charge bars towards each other by the given number of units.
    public static int InsetSpellCharge(Engine_HudLayout layout, float units)
        => Nudge(layout, piece => piece.Id == "group.SpellCharging.SpellCharging", new Vector2(units, 0f))
         + Nudge(layout, piece => piece.Id == "group.SpellCharging2.SpellCharging2", new Vector2(-units, 0f));

    // Android-only HUD adjustments. Nudges the existing pieces rather than rebuilding
    // the layout.
    public static void ApplyPlatformDefaults(Engine_HudLayout layout)
    {
        // Each call adds its deltas to the current offsets, so calling this twice on the same
        // layout moves the pieces twice.
        if (!Engine_Platform.IsAndroid) return;
        LiftDpad(layout, 56f);
        InsetSpellCharge(layout, AndroidSpellChargeInset);
        // Set only after both nudges have run, and only on Android.
        Engine_HudModGroups.Handheld = true;
    }

    private static int Nudge(
        Engine_HudLayout layout,
        Func<Engine_HudLayout.Piece, bool> which,
        Vector2 delta)
    {
        var count = 0;
        // The loop enumerates a copy of Pieces, so calling Reposition inside it does not enumerate
        // the collection being changed.
        foreach (var piece in layout.Pieces.ToArray())
        {
            if (!which(piece)) continue;
            // Keeps the piece's anchor and only shifts its offset. A piece counts as moved only
            // when Reposition returns true.
            if (layout.Reposition(piece.Id, piece.Anchor, piece.Offset + delta)) count++;
        }
        return count;
    }

    public override string? PlayerTwoSourceId(string id)
    {
        if (PlayerTwoIds.TryGetValue(id, out var cached)) return cached;

        string? mapped = null;
        foreach (var (first, second, firstPath, secondPath) in PlayerTwoSources)
        {
            // The prefix ends in a dot, so group.SpellCharging. does not match an id under
            // group.SpellCharging2.
            if (!id.StartsWith(firstPath, StringComparison.Ordinal)) continue;
            // Only the part after the prefix is rewritten. For example,
            // group.PlayerHealth.PlayerHealth leaves PlayerHealth, which becomes CoopHealth,
            // giving group.CoopHealth.CoopHealth.
            mapped = "group." + second + "." + id[firstPath.Length..]
                .Replace(first, second, StringComparison.Ordinal);
            break;
        }

        // An indexer write, so two threads that miss at once simply store the same computed value.
        PlayerTwoIds[id] = mapped;
        return mapped;
    }

    public override string? PlayerOneIdOf(string id)
    {
        if (PlayerOneIds.TryGetValue(id, out var cached)) return cached;

        string? mapped = null;
        foreach (var (first, second, firstPath, secondPath) in PlayerTwoSources)
        {
            if (!id.StartsWith(secondPath, StringComparison.Ordinal)) continue;
            // This is the reverse rewrite. group.SpellCharging2.SpellCharging2 leaves
            // SpellCharging2, which is replaced back to SpellCharging.
            mapped = "group." + first + "." + id[secondPath.Length..]
                .Replace(second, first, StringComparison.Ordinal);
            break;
        }

        PlayerOneIds[id] = mapped;
        return mapped;
    }

    /// <summary>
    /// Both health pieces share the position (96, 64), and the quest objective sits 32 units below
    /// the quest title.
    /// </summary>
    public override Engine_HudLayout Shipped() => new Engine_HudLayout()
        .Add(new Engine_HudLayout.Piece("health.bar", "PlayerHealth",
            Engine_HudLayout.Anchor.TopLeft, new Vector2(96, 64),
            "PlayerHealth", Engine_HudLayout.Drive.Bar, -1, true))
        .Add(new Engine_HudLayout.Piece("health.cap", "PlayerHealthMax",
            Engine_HudLayout.Anchor.TopLeft, new Vector2(96, 64),
            "PlayerHealthMax", Engine_HudLayout.Drive.Bar, -1, true))
        .Add(new Engine_HudLayout.Piece("quest.title", "TitleText",
            Engine_HudLayout.Anchor.TopRight, new Vector2(-320, 72),
            "QuestTitle", Engine_HudLayout.Drive.Text, -1, true))
        .Add(new Engine_HudLayout.Piece("quest.objective", "Text",
            Engine_HudLayout.Anchor.TopRight, new Vector2(-320, 104),
            "QuestObjective", Engine_HudLayout.Drive.Text, -1, true));
}
