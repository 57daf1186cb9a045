/*
 * Rasterises roof outlines into a 256 by 256 grid of interleaved float pairs covering 160 units
 * around a snapped centre. Update rebuilds only when the snapped centre moves or the shared roof
 * version changes. Each rebuild increments Revision, so readers can tell when the pixels are new.
 * Roofs are either supplied by the caller or gathered by a box query. Roof X is the negation of
 * map X.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Level;

/// <summary>Engine_DynamicRoofMap represents the bounded 160 by 160 unit roof
/// texture centred on each 16 unit Classic tile under the eye. Texel red holds
/// the highest roof top and green coverage.</summary>
public sealed class Engine_DynamicRoofMap
{
	/// <summary>
	/// Each texel spans 160 / 256 = 0.625 units.
	/// </summary>
	public const int Size = 256;
	public const float Extent = 160f;

	/// <summary>
	/// Texel (x, y) starts at index ((y * Size) + x) * 2 and holds the roof top followed by a
	/// coverage of 0 or 1.
	/// </summary>
	public float[] Pixels { get; } = new float[Size * Size * 2]; public Vector2 Centre { get; private set; } = new(float.MaxValue, float.MaxValue);
	public int Revision { get; private set; }
	public bool HasRoofs { get; private set; } private readonly List<Engine_ClassicRoofs.Roof> _scratchRoofs = new(); // Reused across rebuilds to avoid allocation
	private bool _initialized;
	private int _lastRoofsVersion = -1;

	/// <summary>Rebuild the bounded roof map when it has crossed its snap
	/// hysteresis or the roofs have changed.</summary>
	public bool Update(Vector2 eye) => Update(null, eye);

	public bool Update(
		IReadOnlyList<Engine_ClassicRoofs.Roof>? externalRoofs,
		Vector2 eye)
	{
		// A non-finite eye leaves the map and Revision untouched.
		if (!eye.IsFinite())
			return false;

		// The centre stays put while the eye is within 24 units of it on both axes, and otherwise
		// snaps to the nearest multiple of 16. With the centre at (32, 0) and the eye at (57, 0),
		// the gap is 25, so 57 / 16 = 3.5625 rounds to 4 and the centre becomes (64, 0).
		Vector2 centre = _initialized && (eye - Centre).Abs() is { X: <= 24f, Y: <= 24f }
			? Centre
			: (eye / 16f).Round() * 16f;
		bool centreChanged = !_initialized || centre != Centre;
		bool roofsChanged = _lastRoofsVersion != Engine_ClassicRoofs.Version;
		if (!centreChanged && !roofsChanged)
			return false;
		_initialized = true;
		Centre = centre; _lastRoofsVersion = Engine_ClassicRoofs.Version;
		IReadOnlyList<Engine_ClassicRoofs.Roof> roofs;
		if (externalRoofs is not null)
			roofs = externalRoofs; // Caller supplies roofs directly
		else
		{
			const float half = Extent * 0.5f;
			// The query box is in roof space, so X is negated. It adds a 10-unit margin and a wide
			// vertical range.
			Vector3 min = new(-centre.X - half - 10f, centre.Y - half - 10f, -1000f);
			Vector3 max = new(-centre.X + half + 10f, centre.Y + half + 10f, 1000f);
			Engine_ClassicRoofs.CollectRoofsInBox(min, max, _scratchRoofs);
			roofs = _scratchRoofs;
		}

		// Clearing stops roofs from the previous build from persisting.
		Array.Clear(Pixels);
		HasRoofs = false;
		const float texel = Extent / Size;
		Vector2 origin = Centre - Vector2.One * (Extent * 0.5f);
		foreach (Engine_ClassicRoofs.Roof roof in roofs)
		{
			if (!float.IsFinite(roof.Top) || !roof.C0.IsFinite() || !roof.C1.IsFinite() || !roof.C2.IsFinite() || !roof.C3.IsFinite())
				continue;
			Vector2 min = roof.C0.Min(roof.C1).Min(roof.C2).Min(roof.C3);
			Vector2 max = roof.C0.Max(roof.C1).Max(roof.C2).Max(roof.C3);
			// Negating X swaps which corner is smallest, so the map-space bounds take -max.X and
			// -min.X.
			Vector2 minTex = ((new Vector2(-max.X, min.Y)) - origin) / texel;
			Vector2 maxTex = ((new Vector2(-min.X, max.Y)) - origin) / texel;
			// Indices clamp to 0..Size; the loops stop before maxX and maxY, so the Size bound
			// stays in range.
			int minX = Math.Clamp((int)MathF.Floor(minTex.X), 0, Size);
			int minY = Math.Clamp((int)MathF.Floor(minTex.Y), 0, Size);
			int maxX = Math.Clamp((int)MathF.Ceiling(maxTex.X), 0, Size);
			int maxY = Math.Clamp((int)MathF.Ceiling(maxTex.Y), 0, Size);
			for (int y = minY; y < maxY; y++)
			{
				for (int x = minX; x < maxX; x++)
				{
					// The containment test uses each texel's centre, mirrored back into roof
					// space.
					Vector2 p = origin + (new Vector2(x + 0.5f, y + 0.5f) * texel);
					if (!Engine_ClassicRoofs.Contains(roof, new Vector2(-p.X, p.Y)))
						continue;
					int index = ((y * Size) + x) * 2;
					// Where roofs overlap, the texel keeps the highest top; an equal top does not
					// overwrite it.
					if (Pixels[index + 1] > 0f && Pixels[index] >= roof.Top)
						continue;
					Pixels[index] = roof.Top;
					Pixels[index + 1] = 1f;
					HasRoofs = true;
				}
			}
		}
		// Revision increments on every rebuild, even when no texel is covered.
		Revision++;
		return true;
	}
}
