namespace Peldelix.Titles.Fable2.PubGames;

/* Shape edge record kinds. */
public enum SwfEdgeKind
{
    Move = 0,
    Line = 1,
    Curve = 2
}

/* Fill style kinds, keyed by their file type codes. */
public enum SwfFillKind
{
    Solid = 0,
    /// <summary>
    /// Gradients use codes 16 to 19 and bitmaps 64 to 67, so these values are not dense indexes.
    /// </summary>
    LinearGradient = 16,
    RadialGradient = 18,
    FocalGradient = 19,
    RepeatingBitmap = 64,
    ClippedBitmap = 65,
    NonSmoothedRepeatingBitmap = 66,
    NonSmoothedClippedBitmap = 67
}

/* Text field alignment. */
public enum SwfTextAlign
{
    /// <summary>
    /// Left is 0, so a zeroed field reads as left-aligned.
    /// </summary>
    Left = 0,
    Right = 1,
    Center = 2,
    Justify = 3
}
