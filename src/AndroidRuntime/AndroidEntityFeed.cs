using System;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The entity feed's sample-and-kick step with zero Godot dependency, so it
/// can be tested in a desktop console.
/// </summary>
internal static class AndroidEntityFeed {
	/// <summary>
	/// Samples the frame, then kicks the walk when the frame changed or the
	/// caller forces it. The change check runs either way.
	/// </summary>
	internal static void SampleAndKick(bool forceFeed, Action sampleFrame,
			Func<bool> frameChanged, Action kickWalk) {
		sampleFrame();
		// The non-short-circuit | makes frameChanged run even when forceFeed is true.
		if (frameChanged() | forceFeed) {
			kickWalk();
		}
	}
}
