/*
 * Numbers the Keystone board's 46 bet spaces as plain ints: sixteen outer totals, sixteen inner
 * totals and fourteen special bets, with None (-1) outside every range. The First and Last markers
 * give the bounds of each block.
 */
namespace Peldelix.Titles.Fable2.PubGames.Keystone;

using System.Numerics;
using System.Text.Json;
using Peldelix.Titles.Fable2.PubGames.Framework;

/* The Keystone board spaces. */
public static class KeystoneSpace
{
    public const int None = -1;
    /// <summary>
    /// An outer space's index is its total minus 3: Out3 is 0, and Out10 is 10 - 3 = 7.
    /// </summary>
    public const int FirstBetSpace = 0;
    public const int Out3 = 0;
    public const int Out4 = 1;
    public const int Out5 = 2;
    public const int Out6 = 3;
    public const int Out7 = 4;
    public const int Out8 = 5;
    public const int Out9 = 6;
    public const int Out10 = 7;
    public const int Out11 = 8;
    public const int Out12 = 9;
    public const int Out13 = 10;
    public const int Out14 = 11;
    public const int Out15 = 12;
    public const int Out16 = 13;
    public const int Out17 = 14;
    public const int Out18 = 15;
    public const int FirstInnerSpace = 16;
    /// <summary>
    /// Inner totals sit 16 above the outer ones, so In n is n + 13: In10 is 10 + 13 = 23.
    /// </summary>
    public const int In3 = 16;
    public const int In4 = 17;
    public const int In5 = 18;
    public const int In6 = 19;
    public const int In7 = 20;
    public const int In8 = 21;
    public const int In9 = 22;
    public const int In10 = 23;
    public const int In11 = 24;
    public const int In12 = 25;
    public const int In13 = 26;
    public const int In14 = 27;
    public const int In15 = 28;
    public const int In16 = 29;
    public const int In17 = 30;
    public const int In18 = 31;
    public const int FirstSpecialSpace = 32;
    public const int Keystone = 32;
    public const int High = 33;
    public const int Low = 34;
    public const int Odd = 35;
    public const int Even = 36;
    public const int Red = 37;
    public const int Black = 38;
    public const int Pair = 39;
    public const int Straight = 40;
    public const int Trips = 41;
    public const int Trip2S = 42;
    public const int Trip3S = 43;
    public const int Trip4S = 44;
    public const int Trip5S = 45;
    public const int LastSpecialSpace = 45;
    /// <summary>
    /// LastInnerSpace equals LastSpecialSpace, so the inner range 16..45 also covers the special
    /// spaces. SpaceCount is LastBetSpace + 1.
    /// </summary>
    public const int LastInnerSpace = 45;
    public const int LastBetSpace = 45;
    public const int SpaceCount = 46;
}
