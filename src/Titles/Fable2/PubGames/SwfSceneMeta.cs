using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Property names on an instantiated clip root that carry its character, depth,
/// timeline, frame count, stops and labels, so the spelling lives in one place.
/// </summary>
internal static class SwfSceneMeta {
	/// <summary>
	/// Writers and readers share these fields, so changing a string renames the property for all of
	/// them at once.
	/// </summary>
	public static readonly StringName Character = "swf_character";
	public static readonly StringName Depth = "swf_depth";
	public static readonly StringName Timeline = "swf_timeline";
	public static readonly StringName FrameCount = "swf_frames";
	public static readonly StringName Stops = "swf_stops";
	public static readonly StringName Labels = "swf_labels";
}
