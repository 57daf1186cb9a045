/*
 * Holds the timing values, measured against frame ticks, and the integer codes that
 * StateSpinSwitches and DoIdleTasks store in _spinState and _animState.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice
{
	// MageDice main class: states.
	public sealed partial class MageDice : PubGame
	{
		public const double SpinTimeMs = 2000;
		public const double WagerInterval = 250;
		public const double SwitchRevealStagger = 0.6;

		// Main spin states
		public const int SpinNotBegun = 0;
		public const int SpinBegun = 1;
		public const int SpinBonus1 = 2;
		public const int SpinBonus2 = 3;
		public const int SpinFinished = 4;

		// Animation states
		public const int AnimIdle = 0;
		public const int AnimPlaying = 1;
		public const int AnimFinished = 2;

		// Extras
		public const double GlintDelay = 15000;
		public const double QuickTipDelay = 3500;
	}
}
