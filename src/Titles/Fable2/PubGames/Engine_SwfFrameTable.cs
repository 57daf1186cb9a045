using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>One display-list slot of a frame.</summary>
internal readonly record struct SwfPlacement(
	int Depth,
	int Character,
	string? Name,
	Transform2D? Matrix,
	Color? Tint);

/// <summary>
/// A clip's timeline: for each 1-based frame, the display-list slots it places.
/// </summary>
internal sealed class SwfFrameTable {
	private readonly SwfPlacement[][] _frames;
	private readonly int[][] _depths;

	private SwfFrameTable(SwfPlacement[][] frames) {
		_frames = frames;
		// Sorted once, so every "does this depth exist" test in a frame script is a
		// binary search instead of a scan.
		_depths = new int[frames.Length][];
		for (int i = 0; i < frames.Length; i++) {
			int[] depths = new int[frames[i].Length];
			for (int j = 0; j < depths.Length; j++)
				depths[j] = frames[i][j].Depth;
			System.Array.Sort(depths);
			_depths[i] = depths;
		}
	}

	public int Count => _frames.Length;

	/// <summary>
	/// Frames are 1-based, so frame 0 or Count + 1 throws an index exception.
	/// </summary>
	public System.ReadOnlySpan<SwfPlacement> Placements(int frame)
		=> _frames[frame - 1];

	/// <summary>
	/// Frames are 1-based here too. This relies on the constructor sorting each frame's depths, and
	/// a depth placed twice still counts as found.
	/// </summary>
	public bool Places(int frame, int depth)
		=> System.Array.BinarySearch(_depths[frame - 1], depth) >= 0;

	/// <summary>Reads a <c>frames</c> entry: one array per frame.</summary>
	public static SwfFrameTable From(Array table) {
		// Entry i of the table becomes frame i + 1.
		SwfPlacement[][] frames = new SwfPlacement[table.Count][];
		for (int i = 0; i < frames.Length; i++) {
			using Array entries = table[i].AsGodotArray();
			SwfPlacement[] placements = new SwfPlacement[entries.Count];
			for (int j = 0; j < placements.Length; j++) {
				using Dictionary place = entries[j].AsGodotDictionary();
				placements[j] = Placement(place);
			}
			frames[i] = placements;
		}
		return new SwfFrameTable(frames);
	}

	/// <summary>A table built directly from the given frames.</summary>
	internal static SwfFrameTable Of(params SwfPlacement[][] frames)
		=> new(frames);

	/// <summary>
	/// One display-list slot. <c>m</c> and <c>t</c> are flat float arrays: six floats
	/// for the matrix and four for the colour.
	/// </summary>
	private static SwfPlacement Placement(Dictionary place) {
		// n, m and t are optional, while d and c are required, and the indexer below throws if
		// either is absent.
		string? name = place.TryGetValue("n", out Variant n) ? n.AsString() : null;

		Transform2D? matrix = null;
		if (place.TryGetValue("m", out Variant m)) {
			float[] t = m.AsFloat32Array();
			// Floats 0-1 give the x axis, 2-3 the y axis and 4-5 the origin; a shorter array
			// leaves no matrix.
			if (t.Length >= 6)
				matrix = new Transform2D(
					new Vector2(t[0], t[1]),
					new Vector2(t[2], t[3]),
					new Vector2(t[4], t[5]));
		}

		Color? tint = null;
		if (place.TryGetValue("t", out Variant t2)) {
			float[] c = t2.AsFloat32Array();
			// The order is red, green, blue, alpha; fewer than four floats leaves no tint.
			if (c.Length >= 4)
				tint = new Color(c[0], c[1], c[2], c[3]);
		}

		return new SwfPlacement(
			Depth: place["d"].AsInt32(),
			Character: place["c"].AsInt32(),
			Name: name,
			Matrix: matrix,
			Tint: tint);
	}

	/// <summary>Label name to frame number.</summary>
	public static System.Collections.Generic.Dictionary<string, int> LabelsFrom(Dictionary labels) {
		// Ordinal comparison makes label lookups case-sensitive.
		var table = new System.Collections.Generic.Dictionary<string, int>(labels.Count, System.StringComparer.Ordinal);
		foreach ((Variant name, Variant frame) in labels)
			table[name.AsString()] = frame.AsInt32();
		return table;
	}
}
