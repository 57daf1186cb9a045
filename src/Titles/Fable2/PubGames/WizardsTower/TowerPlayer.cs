/*
 * Holds one seat's per-table state: chips, stakes, the In/Out decision flags, and a personality
 * that GameLogic uses to size stakes and choose between pushing on and cashing out.
 */
namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

/// <summary>
/// A tower-game-specific player record, distinct from PubGames.Framework.Player
/// which is the global roster record.
/// </summary>
public sealed class TowerPlayer
{
    public const string PersonalitySmart = "Smart";
    public const string PersonalityCautious = "Cautious";
    public const string PersonalityTimid = "Timid";
    public const string PersonalityAggressive = "Aggressive";

    /// <summary>
    /// Starts as Smart, but SetName immediately replaces the personality from the id. Stakes and
    /// SafetyStakes both begin at the given stakes.
    /// </summary>
    public TowerPlayer(int id, string playername, int chips, int stakes, int position)
    {
        Personality = PersonalitySmart;
        SetName(id, playername);
        Chips = chips;
        ChipsWon = 0;
        NetChips = 0;
        Position = position;
        Stakes = stakes;
        SafetyStakes = stakes;
        In = false;
        Out = false;
        StatusText = "";
        EmptySeat = false;
        HandsPlayed = 0;
    }

    public int ID { get; private set; }
    public string Name { get; private set; } = "";
    public string Personality { get; private set; }
    public int Chips { get; set; }
    public int ChipsWon { get; set; }
    public int NetChips { get; set; }
    public int Position { get; set; }
    public int Stakes { get; set; }
    /// <summary>
    /// Stake locked in by PlayHandPosition for the current hand; payouts use it instead of Stakes.
    /// </summary>
    public int SafetyStakes { get; set; }
    public bool In { get; set; }
    public bool Out { get; set; }
    public string StatusText { get; set; }
    public bool SeatEmpty { get; set; }
    public bool EmptySeat { get; set; }
    public int HandsPlayed { get; set; }

    public void SetName(int id, string playername)
    {
        ID = id;
        Name = playername;
        // Personality follows the id modulo 4: 0 Smart, 1 Cautious, 2 Timid, 3 Aggressive. C#
        // remainders keep the sign, so a negative id such as -1 falls to the default and is
        // Aggressive. Renaming also resets HandsPlayed.
        Personality = (id % 4) switch
        {
            0 => PersonalitySmart,
            1 => PersonalityCautious,
            2 => PersonalityTimid,
            _ => PersonalityAggressive,
        };
        HandsPlayed = 0;
    }
}
