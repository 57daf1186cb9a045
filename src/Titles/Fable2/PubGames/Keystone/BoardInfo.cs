/*
 * Tracks one board's seated players in a list indexed by seat, along with per-space counts of AI
 * bettors and the board's payouts. Seating a player unseats whoever held that seat before, marks
 * the newcomer as seated and clears their bets.
 */
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

public sealed class BoardInfo
{
	private readonly List<KeystonePlayer> _players = new List<KeystonePlayer>();

	public int BoardIndex { get; }

	public int[] AiBettorsOnSpace { get; }

	public List<Payout> Payouts { get; }

	public BoardInfo(int boardIndex)
	{
		BoardIndex = boardIndex;
		AiBettorsOnSpace = new int[46];
		Payouts = new List<Payout>();
	}

	public void SetPlayer(int seat, KeystonePlayer player)
	{
		// Pads the list with empty seats so that a seat index past the current end can be written
		// directly.
		while (_players.Count <= seat)
		{
			_players.Add(null);
		}
		KeystonePlayer keystonePlayer = _players[seat];
		if (keystonePlayer != null)
		{
			keystonePlayer.IsSeated = false;
		}
		_players[seat] = player;
		if (player != null)
		{
			player.IsSeated = true;
			player.ClearBets();
		}
	}

	public KeystonePlayer GetPlayer(int seat)
	{
		// Out-of-range seats read as empty rather than throwing.
		if (seat < 0 || seat >= _players.Count)
		{
			return null;
		}
		return _players[seat];
	}
}
