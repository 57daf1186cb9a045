/*
 * Immutable record of one resolved guide link and its target parts.
 */
namespace Peldelix.Mods;
public sealed record ModGuideLink(string Text, string Target, string File, string Anchor, bool External);
