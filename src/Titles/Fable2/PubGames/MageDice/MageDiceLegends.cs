/*
 * Holds named constants for the five legend slots, which match the "button1" to "button5" clips,
 * and the frame labels that ShowLegend and the tutorial pass to each legend's button clip.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice
{
	// MageDice main class: legends.
	public sealed partial class MageDice : PubGame
	{
		// Button indices
		public const int Legend1 = 1, Legend2 = 2, Legend3 = 3, Legend4 = 4, Legend5 = 5;

		// Button graphics
		public const string AButtonFrame = "a";
		public const string BButtonFrame = "b";
		public const string XButtonFrame = "x";
		public const string YButtonFrame = "y";
		public const string RightStickFrame = "rs";
		public const string LeftStickFrame = "ls";
		public const string RightTriggerFrame = "rt";
		public const string LeftTriggerFrame = "lt";

		public const double LegendFadeTime = 0.25;
	}
}
