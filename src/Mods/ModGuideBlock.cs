/*
 * Immutable value for one guide block; optional members default to zero, empty strings or null.
 */
using System.Collections.Generic;

namespace Peldelix.Mods;
public sealed record ModGuideBlock(
    ModGuideBlockKind Kind,
    string Text,
    int Level = 0,
    string Anchor = "",
    IReadOnlyList<IReadOnlyList<string>>? Rows = null,
    string Language = "",
    string Marker = "");
