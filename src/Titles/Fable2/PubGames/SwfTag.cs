namespace Peldelix.Titles.Fable2.PubGames;

// One record from the tag stream, exactly as it sits in the decompressed movie:
// a two byte header carrying a 10 bit type and a 6 bit length, optionally extended
// with a further 32 bit length when the short length is all ones.
public readonly record struct SwfTag(int Code, int Offset, byte[] Data);

/// <summary>
/// An exported character id and the name it is exported under.
/// </summary>
public readonly record struct SwfSymbol(int Id, string Name);
