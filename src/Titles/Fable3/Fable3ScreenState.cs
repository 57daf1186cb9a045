using System.Collections.Generic;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The screen's scalar state the model needs, filled by
/// <see cref="Fable3ScreenReader"/> or by hand by the tests. Indices missing
/// from a short array take the fallback, so a half-filled state reads sensibly.
/// </summary>
public sealed class Fable3ScreenState
{
    /// <summary>Every screen's kind tag.</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>The behaviour's scalar fields: cursors and each screen's own cell.</summary>
    public int[] Fields { get; set; } = System.Array.Empty<int>();

    /// <summary>The screen and stage flags.</summary>
    public int[] Opened { get; set; } = System.Array.Empty<int>();

    /// <summary>The promise screen's (ordinal, signed); <c>null</c> before it is built.</summary>
    public (uint Ordinal, bool Signed)? Promise { get; set; }

    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive.
    /// </summary>
    public Dictionary<string, (bool Visible, bool Signed, bool Off)> PartnerRows { get; } =
        new(System.StringComparer.Ordinal);

    // Per quest row: index, selected, and whether the list ends there.
    public SortedDictionary<int, (uint Index, bool Current, bool Selected)> QuestRows { get; } = [];

    /// <summary>
    /// Keyed by task number and sorted, so the schedule lists tasks in key order.
    /// </summary>
    public SortedDictionary<int, (int Type, uint Time)> ScheduleRows { get; } = [];

    public bool SaveAllowed { get; set; } = true;

    public int SaveRow { get; set; }

    /// <summary>The stats screen's mode; <c>null</c> follows the first field.</summary>
    public int? StatsPage { get; set; }

    // Per mode the window's (First, Total, Visible).
    public Dictionary<int, (int First, int Total, int Visible)> StatsWindows { get; } = [];

    /// <summary>This frame's shown table.</summary>
    public int[]? Shown { get; set; }

    /// <summary>
    /// Only the upper bound falls back. A negative index still throws.
    /// </summary>
    public int Field(int index, int fallback) => index < Fields.Length ? Fields[index] : fallback;

    public int ShownField(int index, int fallback) =>
        Shown is { } shown && index < shown.Length ? shown[index] : fallback;

    /// <summary>
    /// Any nonzero entry reads as true.
    /// </summary>
    public bool OpenedFlag(int index, bool fallback) =>
        index < Opened.Length ? Opened[index] != 0 : fallback;

    /// <summary>
    /// This state has no fields, flags or shown table, so every accessor returns its fallback.
    /// </summary>
    public static readonly Fable3ScreenState Empty = new Fable3ScreenState();
}
