namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>An 8-bit-per-channel RGBA colour.</summary>
public readonly record struct SwfColor(byte R, byte G, byte B, byte A);
