namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>A 2x3 transform matrix; translation is in twips.</summary>
public record struct SwfMatrix(
    float ScaleX,
    float RotateSkew0,
    float RotateSkew1,
    float ScaleY,
    int TranslateX,
    int TranslateY);
