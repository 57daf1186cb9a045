namespace Peldelix.Titles.Fable2;

/* How a new game begins. */
public enum NewGameStart
{
    /// <summary>
    /// The explicit values keep the stored numbers fixed even if members are reordered.
    /// </summary>
    Childhood = 0,
    Adulthood = 1,
    NewGamePlus = 2
}

/* Who receives the wanted poster. */
public enum WantedPosterRecipient
{
    Derek = 0,
    Arfur = 1
}
