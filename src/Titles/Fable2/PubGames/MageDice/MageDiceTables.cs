/*
 * Collects the reel images, the reel types, and six stop lists and six payout lists, along with a
 * board type that starts at the value passed to the constructor. ToVariant turns these into a
 * GameVariant with a chosen minimum bet.
 */
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

public sealed class MageDiceTables
{
	public List<string> ReelImages { get; } = new List<string>();

	public List<int> ReelTypes { get; } = new List<int>();

	public List<int>[] Stops { get; } = new List<int>[6]
	{
		new List<int>(),
		new List<int>(),
		new List<int>(),
		new List<int>(),
		new List<int>(),
		new List<int>()
	};

	public List<int>[] Payouts { get; } = new List<int>[6]
	{
		new List<int>(),
		new List<int>(),
		new List<int>(),
		new List<int>(),
		new List<int>(),
		new List<int>()
	};

	public int BoardType { get; set; }

	public MageDiceTables(int defaultBoardType)
	{
		BoardType = defaultBoardType;
	}

	public GameVariant ToVariant(int minBet)
	{
		// The list objects held here are passed along, the six payout lists are wrapped in a new
		// outer list in index order, and the variant's name is "?".
		return new GameVariant("?", BoardType, minBet, ReelImages, ReelTypes, new List<List<int>> { Payouts[0], Payouts[1], Payouts[2], Payouts[3], Payouts[4], Payouts[5] }, Stops[0], Stops[1], Stops[2], Stops[3], Stops[4], Stops[5]);
	}
}
