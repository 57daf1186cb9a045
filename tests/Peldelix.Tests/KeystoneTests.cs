/*
 * These tests check KeystoneRules from the outside. Winning turns the rules' per-bet winner flags
 * for a three-dice roll into bet names. The tests then compare those names, and the payout rate
 * looked up by bet id, against fixed expectations. The last test checks how the betting cursor
 * steps from one space to the next for a stick angle.
 */
using Peldelix.Titles.Fable2.PubGames.Keystone;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The Keystone pub game's payout rules: which spaces a roll wins and what each pays.</summary>
public sealed class KeystoneTests
{
    private static string[] Winning(int r1, int r2, int r3)
    {
        var winners = KeystoneRules.GetWinners(r1, r2, r3);
        // Only indexes whose flag is set are kept, in ascending id order, so an expected array
        // must list names in id order and not in the order the rules found them.
        return Enumerable.Range(0, winners.Count).Where(id => winners[id]).Select(KeystoneRules.BetIdToString).ToArray();
    }

    [Fact]
    public void A_roll_wins_its_inner_total_and_the_specials_and_each_pays_its_rate()
    {
        Assert.Equal(new[] { "in10", "keystone", "pair" }, Winning(3, 4, 3));
        Assert.Equal(6, KeystoneRules.DefaultPayoutRate(23));  // in10
        Assert.Equal(14, KeystoneRules.DefaultPayoutRate(32)); // keystone
        Assert.Equal(6, KeystoneRules.DefaultPayoutRate(39));  // pair
        Assert.Equal(0, KeystoneRules.DefaultPayoutRate(46));
    }

    [Theory]
    [InlineData(1, 2, 2, "in5", "low", "odd", "red", "pair")]
    [InlineData(6, 4, 5, "in15", "high", "odd", "black", "straight")]
    [InlineData(4, 4, 4, "in12", "high", "even", "black", "pair", "trips", "trip4s")]
    [InlineData(6, 6, 6, "in18", "pair", "trips")]
    public void Specials_follow_the_dice_whatever_their_order(int r1, int r2, int r3, params string[] expected)
    {
        Assert.Equal(expected, Winning(r1, r2, r3));
        // The same dice rotated (3,4,3 becomes 3,3,4) must give the identical list, so no special
        // may depend on which die shows which value.
        Assert.Equal(expected, Winning(r3, r1, r2));
    }

    [Fact]
    public void The_cursor_moves_to_the_first_space_past_the_stick_angle()
    {
        // The angle comes from AtanDegrees on a stick vector, not from a literal, so the test uses
        // the same conversion the game input uses.
        Assert.Equal(20, KeystoneRules.NextBetLocation(34, KeystoneRules.AtanDegrees(1, -0.2)));
        // Past the last threshold wraps to the first entry; a negative angle is below them all.
        Assert.Equal(36, KeystoneRules.NextBetLocation(34, 350));
        Assert.Equal(36, KeystoneRules.NextBetLocation(34, KeystoneRules.AtanDegrees(-1, 0)));
    }
}
