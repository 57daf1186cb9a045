/*
 * Immutable outline entry built from one heading block of a guide.
 */
namespace Peldelix.Mods;
public sealed record ModGuideHeading(int Level, string Text, string Anchor);
