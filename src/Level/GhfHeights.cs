/*
 * Holds a height grid fixed at construction: every property is init-only, Values defaults to an
 * empty array and Spacing to 0.5.
 */
using Peldelix.Core;

namespace Peldelix.Level;

// Height grid: one float per grid node.
public sealed class GhfHeights {
	public int Width { get; init; }
	public int Height { get; init; }
	public float[] Values { get; init; } = [];
	public float MinHeight { get; init; }
	public float MaxHeight { get; init; }
	public float OriginX { get; init; }
	public float OriginZ { get; init; }
	public float Spacing { get; init; } = 0.5f;
}
