/*
 * Declares the MageDice per-tick state delegate and the token type codes, which run from 5 through
 * 9.
 */
namespace Peldelix.Titles.Fable2.PubGames.MageDice;

using System.Numerics;
using System.Text.Json;
using Peldelix.Titles.Fable2.PubGames.Framework;

public delegate void MageDiceState(double ticks);

// ----- Token constants -----
public static class Token
{
    public const int TypeBonusReel = 5;
    public const int TypeBonusMult = 6;
    public const int TypeFreeSpin = 7;
    public const int TypeChain = 8;
    public const int TypeBlank = 9;
}
