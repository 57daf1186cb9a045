namespace Peldelix.Titles.Fable2.PubGames;

// RGBA multiply plus add, used for tinting sprite instances. Channel values are the
// raw 0..256 fixed-point range converted to a factor, exactly as the movie stores them.
public record struct SwfColorTransform(float RedMultiply, float GreenMultiply, float BlueMultiply, float AlphaMultiply,
    int RedAdd, int GreenAdd, int BlueAdd, int AlphaAdd)
{
    /// <summary>
    /// Multiplying by one and adding zero leaves every channel unchanged; used when a placement
    /// carries no tint.
    /// </summary>
    public static readonly SwfColorTransform Identity = new(1f, 1f, 1f, 1f, 0, 0, 0, 0);
}
