/*
 * Conservatively tests whether a quad of half size half, placed at distance along a view-space
 * direction, can reach the screen, answering true whenever its projection is not finite or not in
 * front.
 */
namespace Peldelix.Level
{
	public static class Engine_CelestialOverlayReach
	{
		public static bool MayReach(Godot.Vector3 dirView, float distance, Godot.Vector2 half, Godot.Projection projection, float margin, float facingMargin)
		{
			float z = -dirView.Z;
			if (!float.IsFinite(z)) return true;
			// Facing away, it passes only within facingMargin, e.g. facingMargin 0.1 keeps z =
			// -0.05.
			if (z <= 0f) return z > -facingMargin;
			Godot.Vector3 v = dirView * distance;
			float depth = System.MathF.Min(v.Z, -0.01f);
			float minX = float.PositiveInfinity;
			float maxX = float.NegativeInfinity;
			float minY = float.PositiveInfinity;
			float maxY = float.NegativeInfinity;
			for (int i = 0; i < 4; i++)
			{
				// Bits 0 and 1 choose the x and y signs, visiting each corner once.
				float sx = (((i & 1) == 0) ? (-1f) : 1f);
				float sy = (((i & 2) == 0) ? (-1f) : 1f);
				Godot.Vector4 c = projection * new Godot.Vector4(v.X + sx * half.X, v.Y + sy * half.Y, depth, 1f);
				if (!(c.W > 0f)) return true;
				float ndcX = c.X / c.W;
				float ndcY = c.Y / c.W;
				if (!float.IsFinite(ndcX) || !float.IsFinite(ndcY)) return true;
				minX = System.MathF.Min(minX, ndcX);
				maxX = System.MathF.Max(maxX, ndcX);
				minY = System.MathF.Min(minY, ndcY);
				maxY = System.MathF.Max(maxY, ndcY);
			}
			// With margin 0.1, the corner box must overlap [-1.1, 1.1] on both axes.
			float limit = 1f + margin;
			if (!(maxX >= 0f - limit && minX <= limit)) return false;
			if (!(maxY >= 0f - limit)) return false;
			return minY <= limit;
		}
	}
}
