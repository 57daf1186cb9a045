namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Everything outside this tree that the game assumes has already happened:
/// Input:isButtonAway, PublicGames.m_GameName, m_GameMoney/m_GameDebt,
/// Player:refreshStarSetting (OutpostPubGames.cs:277-279, :7677-7680, :6835-6893,
/// :636-638).
/// </summary>
public sealed record PubGameSeed(
    string Name,
    int Gold,
    int Debt,
    int StarRating,
    int TotalPoints,
    long[] Points,
    uint Items,
    int SoundVolume,
    int MusicVolume,
    bool WideScreen,
    string Language)
{
    /// <summary>
    /// Points has three entries, so only GameIndex 0 to 2 can carry points.
    /// </summary>
    public static PubGameSeed Default(int gold) => new(
        Name: "Hero",
        Gold: gold,
        Debt: 0,
        StarRating: 1,
        TotalPoints: 0,
        Points: new long[3],
        Items: 0,
        SoundVolume: 5,
        MusicVolume: 5,
        WideScreen: true,
        Language: "en");

    public Player CreateHuman(PubGame game)
    {
        // A GameIndex that is negative or past the end of Points starts the player at 0 points
        // instead of throwing.
        long points = game.GameIndex >= 0 && game.GameIndex < Points.Length ? Points[game.GameIndex] : 0;
        Player player = game.CreatePlayerObject(0, false, Name, Gold, Debt, StarRating, TotalPoints, (int) points);
        game.PlayerInfo.AddPlayer(0, player);
        return player;
    }

    /// <summary>
    /// The half of the hydration that has to wait for GameIndex: marks each won
    /// tournament item, then sets the screen mode, retail and trial flags and volumes.
    /// </summary>
    public void ApplyAfterSettings(PubGame game)
    {
        for (int item = 0; item < 32; item++)
        {
            // Bit n marks tournament item n as won. Items 0b101 marks items 0 and 2.
            if ((Items & 1u << item) != 0)
                game.TournamentItemWon(item);
        }

        game.WideScreen = WideScreen;
        // Retail is always on and trial always off, whatever the seed holds.
        game.RetailGame = true;
        game.TrialVersion = false;
        game.SoundVolume = SoundVolume;
        game.MusicVolume = MusicVolume;
    }
}
