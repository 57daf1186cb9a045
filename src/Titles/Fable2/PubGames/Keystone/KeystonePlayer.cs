/*
 * Holds one Keystone player's stake on each of the 46 bet ids, along with win counters, and sums
 * or counts those stakes by range.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

public sealed class KeystonePlayer(int id, bool isAI, string name, int gold, int debt, int starRating, int points, int pointsForNextLevel)
    : Player(id, isAI, name, gold, debt, starRating, points, pointsForNextLevel)
{
    /// <summary>
    /// Indexed by KeystoneRules bet id.
    /// </summary>
    public int[] Bets { get; } = new int[46];
    public int Wins { get; set; }
    public int InsideWins { get; set; }
    public int BetsToMake { get; set; }
    public double BetWaitTime { get; set; }
    public bool JustUnseated { get; set; }

    public override void ClearBets()
    {
        for (int i = 0; i <= 45; i++)
        {
            Bets[i] = 0;
        }
    }

    /// <summary>
    /// When arch is true the range is ids 0–15; when false it is ids 16–45. Only slots holding a
    /// positive amount are counted.
    /// </summary>
    public int GetBetCount(bool arch)
    {
        int first = arch ? 0 : 16;
        int last = arch ? 15 : 45;
        int count = 0;
        for (int i = first; i <= last; i++)
        {
            if (Bets[i] > 0)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Sums the same range as GetBetCount, adding every slot whatever its value.
    /// </summary>
    public int GetBetAmount(bool arch)
    {
        int first = arch ? 0 : 16;
        int last = arch ? 15 : 45;
        int amount = 0;
        for (int i = first; i <= last; i++)
        {
            amount += Bets[i];
        }

        return amount;
    }

    public int GetTotalBetAmount()
    {
        int amount = 0;
        for (int i = 0; i <= 45; i++)
        {
            amount += Bets[i];
        }

        return amount;
    }
}
