/*
 * Fixed Keystone tables, built once when the class is first used. They hold payout rates and label
 * names per bet id, the bet ids that win for each roll of three dice, and a per-bet map that picks
 * a neighbouring bet for a direction angle. Bet ids run 0–45: ids 0–15 and 16–31 are each labelled
 * with suffixes 3–18, and ids 32–45 are named special bets. Lookups return 0, an empty string or
 * an empty list for an out-of-range id, except GetWinners, which indexes directly.
 */
namespace Peldelix.Titles.Fable2.PubGames.Keystone;

public readonly record struct AngleEntry(int Angle, int Id);

public static class KeystoneRules
{
    private static readonly int[] PayoutRates = BuildPayoutRates();
    private static readonly string[] BetIds = BuildBetIds();
    private static readonly AngleEntry[][] AngleMap = BuildAngleMap();
    private static readonly bool[][][][] WinnerTable = BuildWinnerTable();

    public static int DefaultPayoutRate(int id) => id >= 0 && id < PayoutRates.Length ? PayoutRates[id] : 0;

    public static string BetIdToString(int id) => id >= 0 && id < BetIds.Length ? BetIds[id] : string.Empty;

    public static IReadOnlyList<AngleEntry> GetAngleMap(int space) => space >= 0 && space < AngleMap.Length ? AngleMap[space] : Array.Empty<AngleEntry>();

    /// <summary>
    /// Each roll must be 1–6, because index 0 at each level is never filled. Permutations of the
    /// same dice return the same shared array, e.g. (3,1,2) and (1,2,3).
    /// </summary>
    public static IReadOnlyList<bool> GetWinners(int roll1, int roll2, int roll3) => WinnerTable[roll1][roll2][roll3];

    /// <summary>
    /// Math.Atan2 gives radians in (−π, π], so this returns degrees in (−180, 180].
    /// </summary>
    public static double AtanDegrees(double y, double x) => (180.0 * Math.Atan2(y, x)) / Math.PI;

    /// <summary>
    /// Entries are in ascending Angle order. The first threshold above angle wins, and an angle
    /// past the last threshold wraps to the first entry. For start 34, angle 100 gives 20 (the
    /// first threshold above it is 112), angle 350 wraps to 36, and a start with no entries returns
    /// itself.
    /// </summary>
    public static int NextBetLocation(int start, double angle)
    {
        IReadOnlyList<AngleEntry> entries = GetAngleMap(start);
        if (entries.Count == 0)
        {
            return start;
        }

        foreach (AngleEntry entry in entries)
        {
            if (angle < entry.Angle)
            {
                return entry.Id;
            }
        }

        return entries[0].Id;
    }

    /// <summary>
    /// Sets flags only for ids 16–45 and never clears any. The caller must pass an all-false array
    /// of at least 46 slots, with total equal to r1 + r2 + r3.
    /// </summary>
    public static void FindWinningInnerSpaces(int r1, int r2, int r3, int total, bool[] winners)
    {
        // Totals 3–18 map to ids 16–31; a total of 10 sets id 23, labelled "in10".
        winners[total - 3 + 16] = true;
        // Totals 10 and 11 win id 32 and nothing else from 32–38, and totals 3 and 18 win none of
        // 32–38.
        if (total == 10 || total == 11)
        {
            winners[32] = true;
        }
        else if (total is not (3 or 18))
        {
            // This branch is reached only for totals 4–9 and 12–17. Low (34) is 4–9 and high (33)
            // is 12–17, odd and even follow parity, and 37 versus 38 is chosen by the listed
            // totals.
            winners[total < 10 ? 34 : 33] = true;
            winners[(total & 1) != 0 ? 35 : 36] = true;
            winners[total == 5 || total == 6 || total == 9 || total == 13 || total == 14 || total == 17 ? 37 : 38] = true;
        }

        // Any two matching dice win id 39, so triples win it too.
        if (r1 == r2 || r1 == r3 || r2 == r3)
        {
            winners[39] = true;
        }

        if (r1 == r2 && r1 == r3)
        {
            winners[41] = true;
            // Only triple 2s to 5s have their own ids, 42–45; triple 1s and 6s win only 41.
            switch (r1)
            {
                case 2:
                    winners[42] = true;
                    break;
                case 3:
                    winners[43] = true;
                    break;
                case 4:
                    winners[44] = true;
                    break;
                case 5:
                    winners[45] = true;
                    break;
            }
        }

        // Three distinct dice spanning exactly 2 are three consecutive values, e.g. 3, 4, 5, which
        // win id 40.
        if (r1 != r2 && r1 != r3 && r2 != r3)
        {
            int min = Math.Min(r1, Math.Min(r2, r3));
            int max = Math.Max(r1, Math.Max(r2, r3));
            if (max - min == 2)
            {
                winners[40] = true;
            }
        }
    }

    /// <summary>
    /// Visits only the 56 ordered triples with i ≤ j ≤ k and stores the one result array under all
    /// six orderings. When dice repeat, some of those assignments land on the same slot. Index 0 at
    /// each level stays null.
    /// </summary>
    private static bool[][][][] BuildWinnerTable()
    {
        bool[][][][] table = new bool[7][][][];
        for (int i = 1; i <= 6; i++)
        {
            table[i] = new bool[7][][];
            for (int j = 1; j <= 6; j++)
            {
                table[i][j] = new bool[7][];
            }
        }

        for (int i = 1; i <= 6; i++)
        {
            for (int j = i; j <= 6; j++)
            {
                for (int k = j; k <= 6; k++)
                {
                    bool[] winners = new bool[46];
                    FindWinningInnerSpaces(i, j, k, i + j + k, winners);
                    table[i][j][k] = winners;
                    table[i][k][j] = winners;
                    table[j][i][k] = winners;
                    table[j][k][i] = winners;
                    table[k][i][j] = winners;
                    table[k][j][i] = winners;
                }
            }
        }

        return table;
    }

    /// <summary>
    /// Indexed by bet id, in the same order as BuildBetIds.
    /// </summary>
    private static int[] BuildPayoutRates() =>
    [
        35, 20, 12, 8, 6, 5, 4, 3, 3, 4, 5, 6, 8, 12, 20, 35,
        200, 70, 34, 20, 13, 9, 7, 6, 6, 7, 9, 13, 20, 34, 70, 200,
        14, 8, 8, 8, 8, 8, 8, 6, 20, 170, 200, 200, 200, 200,
    ];

    /// <summary>
    /// Ids 0–15 become "out3" to "out18" and ids 16–31 become "in3" to "in18". Ids 32–45 get fixed
    /// names.
    /// </summary>
    private static string[] BuildBetIds()
    {
        string[] ids = new string[46];
        for (int i = 0; i < 16; i++)
        {
            ids[i] = "out" + (i + 3);
            ids[16 + i] = "in" + (i + 3);
        }

        ids[32] = "keystone";
        ids[33] = "high";
        ids[34] = "low";
        ids[35] = "odd";
        ids[36] = "even";
        ids[37] = "red";
        ids[38] = "black";
        ids[39] = "pair";
        ids[40] = "straight";
        ids[41] = "trips";
        ids[42] = "trip2s";
        ids[43] = "trip3s";
        ids[44] = "trip4s";
        ids[45] = "trip5s";
        return ids;
    }

    /// <summary>
    /// Each row lists (threshold, target id) pairs for NextBetLocation, in ascending threshold
    /// order. For row 16, angles below 72 go to 42, below 174 to 17, below 282 to 16, and anything
    /// higher wraps to 42.
    /// </summary>
    private static AngleEntry[][] BuildAngleMap()
    {
        AngleEntry[][] map = new AngleEntry[46][];
        map[34] = [new AngleEntry(22, 36), new AngleEntry(67, 32), new AngleEntry(112, 20), new AngleEntry(157, 20), new AngleEntry(202, 19), new AngleEntry(247, 17), new AngleEntry(292, 42), new AngleEntry(337, 38)];
        map[33] = [new AngleEntry(22, 28), new AngleEntry(67, 28), new AngleEntry(112, 27), new AngleEntry(157, 32), new AngleEntry(202, 35), new AngleEntry(247, 37), new AngleEntry(292, 45), new AngleEntry(337, 30)];
        map[39] = [new AngleEntry(22, 40), new AngleEntry(67, 40), new AngleEntry(112, 36), new AngleEntry(157, 38), new AngleEntry(202, 38), new AngleEntry(247, 42), new AngleEntry(292, 41), new AngleEntry(337, 41)];
        map[40] = [new AngleEntry(22, 37), new AngleEntry(67, 37), new AngleEntry(112, 35), new AngleEntry(157, 39), new AngleEntry(202, 39), new AngleEntry(247, 41), new AngleEntry(292, 41), new AngleEntry(337, 44)];
        map[36] = [new AngleEntry(22, 35), new AngleEntry(67, 32), new AngleEntry(112, 32), new AngleEntry(157, 34), new AngleEntry(202, 34), new AngleEntry(247, 38), new AngleEntry(292, 39), new AngleEntry(337, 39)];
        map[35] = [new AngleEntry(22, 33), new AngleEntry(67, 33), new AngleEntry(112, 32), new AngleEntry(157, 32), new AngleEntry(202, 36), new AngleEntry(247, 40), new AngleEntry(292, 40), new AngleEntry(337, 37)];
        map[38] = [new AngleEntry(22, 39), new AngleEntry(67, 36), new AngleEntry(112, 34), new AngleEntry(157, 34), new AngleEntry(202, 34), new AngleEntry(247, 42), new AngleEntry(292, 43), new AngleEntry(337, 43)];
        map[37] = [new AngleEntry(22, 33), new AngleEntry(67, 33), new AngleEntry(112, 33), new AngleEntry(157, 35), new AngleEntry(202, 40), new AngleEntry(247, 44), new AngleEntry(292, 44), new AngleEntry(337, 45)];
        map[32] = [new AngleEntry(22, 33), new AngleEntry(67, 24), new AngleEntry(112, 23), new AngleEntry(157, 23), new AngleEntry(202, 34), new AngleEntry(247, 36), new AngleEntry(292, 36), new AngleEntry(337, 35)];
        map[41] = [new AngleEntry(22, 44), new AngleEntry(67, 40), new AngleEntry(112, 39), new AngleEntry(157, 39), new AngleEntry(202, 43), new AngleEntry(247, 43), new AngleEntry(292, 41), new AngleEntry(337, 44)];
        map[42] = [new AngleEntry(22, 43), new AngleEntry(67, 38), new AngleEntry(112, 34), new AngleEntry(157, 17), new AngleEntry(202, 16), new AngleEntry(247, 16), new AngleEntry(292, 42), new AngleEntry(337, 43)];
        map[43] = [new AngleEntry(22, 41), new AngleEntry(67, 39), new AngleEntry(112, 38), new AngleEntry(157, 38), new AngleEntry(202, 42), new AngleEntry(247, 42), new AngleEntry(292, 43), new AngleEntry(337, 41)];
        map[44] = [new AngleEntry(22, 45), new AngleEntry(67, 37), new AngleEntry(112, 37), new AngleEntry(157, 40), new AngleEntry(202, 41), new AngleEntry(247, 41), new AngleEntry(292, 44), new AngleEntry(337, 45)];
        map[45] = [new AngleEntry(22, 31), new AngleEntry(67, 30), new AngleEntry(112, 33), new AngleEntry(157, 37), new AngleEntry(202, 44), new AngleEntry(247, 44), new AngleEntry(292, 45), new AngleEntry(337, 31)];
        map[16] = [new AngleEntry(72, 42), new AngleEntry(174, 17), new AngleEntry(282, 16)];
        map[17] = [new AngleEntry(63, 34), new AngleEntry(163, 18), new AngleEntry(174, 17), new AngleEntry(273, 16)];
        map[18] = [new AngleEntry(52, 34), new AngleEntry(151, 19), new AngleEntry(163, 18), new AngleEntry(262, 17)];
        map[19] = [new AngleEntry(39, 34), new AngleEntry(140, 20), new AngleEntry(151, 19), new AngleEntry(249, 18)];
        map[20] = [new AngleEntry(29, 34), new AngleEntry(129, 21), new AngleEntry(140, 20), new AngleEntry(239, 19)];
        map[21] = [new AngleEntry(18, 34), new AngleEntry(118, 22), new AngleEntry(129, 21), new AngleEntry(228, 20)];
        map[22] = [new AngleEntry(8, 34), new AngleEntry(108, 23), new AngleEntry(118, 22), new AngleEntry(218, 21)];
        map[23] = [new AngleEntry(90, 24), new AngleEntry(108, 23), new AngleEntry(204, 22), new AngleEntry(354, 32)];
        map[24] = [new AngleEntry(72, 25), new AngleEntry(90, 24), new AngleEntry(186, 23), new AngleEntry(336, 32)];
        map[25] = [new AngleEntry(62, 26), new AngleEntry(72, 25), new AngleEntry(172, 24), new AngleEntry(322, 33)];
        map[26] = [new AngleEntry(51, 27), new AngleEntry(62, 26), new AngleEntry(161, 25), new AngleEntry(311, 33)];
        map[27] = [new AngleEntry(40, 28), new AngleEntry(51, 27), new AngleEntry(150, 26), new AngleEntry(300, 33)];
        map[28] = [new AngleEntry(29, 29), new AngleEntry(40, 28), new AngleEntry(139, 27), new AngleEntry(289, 33)];
        map[29] = [new AngleEntry(17, 30), new AngleEntry(29, 29), new AngleEntry(128, 28), new AngleEntry(278, 33)];
        map[30] = [new AngleEntry(6, 31), new AngleEntry(17, 30), new AngleEntry(116, 29), new AngleEntry(266, 33)];
        map[31] = [new AngleEntry(6, 31), new AngleEntry(108, 30), new AngleEntry(258, 45)];
        map[0] = [new AngleEntry(174, 1), new AngleEntry(271, 0)];
        map[1] = [new AngleEntry(163, 2), new AngleEntry(174, 1), new AngleEntry(271, 0)];
        map[2] = [new AngleEntry(151, 3), new AngleEntry(163, 2), new AngleEntry(271, 1)];
        map[3] = [new AngleEntry(140, 4), new AngleEntry(151, 3), new AngleEntry(271, 2)];
        map[4] = [new AngleEntry(129, 5), new AngleEntry(140, 4), new AngleEntry(271, 3)];
        map[5] = [new AngleEntry(118, 6), new AngleEntry(129, 5), new AngleEntry(271, 4)];
        map[6] = [new AngleEntry(108, 7), new AngleEntry(118, 6), new AngleEntry(271, 5)];
        map[7] = [new AngleEntry(90, 8), new AngleEntry(108, 7), new AngleEntry(271, 6)];
        map[8] = [new AngleEntry(72, 9), new AngleEntry(90, 8), new AngleEntry(270, 7)];
        map[9] = [new AngleEntry(62, 10), new AngleEntry(72, 9), new AngleEntry(270, 8)];
        map[10] = [new AngleEntry(51, 11), new AngleEntry(62, 10), new AngleEntry(270, 9)];
        map[11] = [new AngleEntry(40, 12), new AngleEntry(51, 11), new AngleEntry(270, 10)];
        map[12] = [new AngleEntry(29, 13), new AngleEntry(40, 12), new AngleEntry(270, 11)];
        map[13] = [new AngleEntry(17, 14), new AngleEntry(29, 13), new AngleEntry(270, 12)];
        map[14] = [new AngleEntry(6, 15), new AngleEntry(17, 14), new AngleEntry(270, 13)];
        map[15] = [new AngleEntry(6, 15), new AngleEntry(270, 14)];

        // Any row not assigned above becomes an empty array, so GetAngleMap never hands out null.
        for (int i = 0; i < map.Length; i++)
        {
            map[i] ??= Array.Empty<AngleEntry>();
        }

        return map;
    }
}
