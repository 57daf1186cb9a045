using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice
{
	public sealed partial class MageDice : PubGame
	{
	}
}
