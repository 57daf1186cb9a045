using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// A player's state shared by every pub game.
/// </summary>
public class Player
{
    public Player(Int32 id, Boolean isAI, String name, Int32 gold, Int32 debt,
                  Int32 starRating, Int32 points, Int32 gamePoints)
    {
        ID = id;
        IsAI = isAI;
        // Humans start seated; AI players start unseated and only join a deal once picked by
        // GetNewUnseatedPlayer.
        IsSeated = !isAI;
        // -1 means no table has been assigned yet.
        Table = -1;
        Name = name;
        Gold = gold;
        Debt = debt;
        Chips = 0;
        StarRating = starRating;
        Points = points;
        GamePoints = gamePoints;
        SessionPointsEarned = 0;
        Busted = false;
        BustedRank = 0;
        Rank = 0;
        AdditionalData = null;
    }

    public Int32 ID { get; }

    /// <summary>True for a computer-controlled player.</summary>
    public Boolean IsAI { get; set; }

    /// <summary>True when the player is participating in the current deal.</summary>
    public Boolean IsSeated { get; set; }

    /// <summary>Index of the table the player is seated at.</summary>
    public Int32 Table { get; set; }

    public String Name { get; set; }

    public Int32 Gold { get; set; }

    public Int32 Debt { get; set; }

    public Int32 Chips { get; set; }

    public Int32 StarRating { get; set; }

    public Int32 Points { get; set; }

    public Int32 GamePoints { get; set; }

    public Int32 SessionPointsEarned { get; set; }

    public Boolean Busted { get; set; }

    /// <summary>
    /// Only compared between two busted players; the higher value sorts later in the standings.
    /// </summary>
    public Int32 BustedRank { get; set; }

    public Int32 Rank { get; set; }

    /// <summary>Game-specific data attached to the player.</summary>
    public Object AdditionalData { get; set; }

    /// <summary>Hook invoked by the concrete game when chips are handed back.</summary>
    public virtual void ClearBets()
    {
    }
}
