/*
 * Records one resolved bet for display: the player, space, seat, stake, winnings and an Arch flag,
 * all fixed at construction, plus two chip-stack slots that start null and are filled in later.
 */
namespace Peldelix.Titles.Fable2.PubGames.Keystone;

public sealed class Payout
{
	public int PlayerIndex { get; }

	public int Space { get; }

	public int Winnings { get; }

	public int Bet { get; }

	public bool Arch { get; }

	public int Seat { get; }

	public ChipStack Stack { get; set; }

	public ChipStack PayStack { get; set; }

	public Payout(int playerIndex, int space, int winnings, int bet, bool arch, int seat)
	{
		PlayerIndex = playerIndex;
		Space = space;
		Winnings = winnings;
		Bet = bet;
		Arch = arch;
		Seat = seat;
		Stack = null;
		PayStack = null;
	}
}
