using System.Linq;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Rasterises one shape in pixel coordinates.
///
/// SWF coordinates are twips; the renderer works in pixels, so the mapping is applied once here
/// rather than threaded through every caller.
/// </summary>
public static class SwfRasterizer
{
	public static Image Render(SwfShape shape, SwfGeometry geometry, SwfRasterizeOptions options)
	{
		// Renders at up to 4x the requested size, and the resize below brings it back down. A
		// value below 1 is treated as 1.
		int supersample = Mathf.Clamp(options.Supersample, 1, 4);
		int width = options.Width * supersample;
		int height = options.Height * supersample;

		var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
		image.Fill(options.Background);

		// Uniform scale that fits the shape's bounds into the target.
		float shapeWidth = Mathf.Max(shape.Bounds.Width / SwfShapeGeometry.TwipsPerPixel, 1f);
		float shapeHeight = Mathf.Max(shape.Bounds.Height / SwfShapeGeometry.TwipsPerPixel, 1f);
		// Bounds of 2000x1000 twips (100x50 px) fitted into 200x200 give scale min(2, 4) = 2, so
		// the aspect ratio is kept.
		float scale = Mathf.Min(width / shapeWidth, height / shapeHeight);
		var origin = new Vector2(shape.Bounds.XMin / SwfShapeGeometry.TwipsPerPixel, shape.Bounds.YMin / SwfShapeGeometry.TwipsPerPixel);

		// Group contours by style so one ring set backs one fill, coverage being decided across all
		// of a style's rings at once (the even-odd rule).
		var byStyle = new System.Collections.Generic.SortedDictionary<int, System.Collections.Generic.List<System.Collections.Generic.List<Vector2>>>();
		foreach (var contour in geometry.Contours)
		{
			// Styles are 1-based, as styleIndex - 1 below shows. Index 0 and indices past the list
			// draw nothing.
			if (contour.FillStyle <= 0 || contour.FillStyle > shape.FillStyles.Count) continue;
			if (!byStyle.TryGetValue(contour.FillStyle, out var rings))
			{
				rings = [];
				byStyle[contour.FillStyle] = rings;
			}
			rings.Add(contour.Points);
		}

		// The sorted keys make fills blend in ascending style order, so a higher-numbered style
		// lands over a lower one where they overlap.
		foreach (var (styleIndex, rings) in byStyle)
		{
			var style = shape.FillStyles[styleIndex - 1];
			FillRings(image, rings, style, options, origin, scale, width, height);
		}

		if (supersample > 1)
			image.Resize(options.Width, options.Height, Image.Interpolation.Lanczos);
		return image;
	}

	/// <summary>
	/// Rasters a shape through the canvas, rings mapped by <paramref name="shapeToCanvas"/>
	/// so a placed shape draws where the display list put it. The tint is applied per pixel at
	/// composite time, as Flash applied the colour transform.
	/// </summary>
	public static void DrawInto(SwfCanvas canvas, SwfShape shape, SwfGeometry geometry, Transform2D shapeToCanvas, SwfColorTransform tint, System.Func<int, SwfBitmapSampler?> resolver, System.Func<int, SwfBitmapSampler?>? hostResolver = null)
	{
		// Rings in canvas space, grouped by fill style.
		var byStyle = new System.Collections.Generic.SortedDictionary<int, System.Collections.Generic.List<System.Collections.Generic.List<Vector2>>>();
		foreach (var contour in geometry.Contours)
		{
			if (contour.FillStyle <= 0 || contour.FillStyle > shape.FillStyles.Count) continue;
			var ring = new System.Collections.Generic.List<Vector2>(contour.Points.Count);
			foreach (var point in contour.Points)
				ring.Add(shapeToCanvas * (point * SwfShapeGeometry.TwipsPerPixel));
			if (!byStyle.TryGetValue(contour.FillStyle, out var rings))
			{
				rings = [];
				byStyle[contour.FillStyle] = rings;
			}
			rings.Add(ring);
		}

		// A fill numbered 65535 is a placeholder whose bitmap the host supplies. Its matrix is used
		// for host-resolved bitmaps, with the translation taken from the style's own matrix.
		var placeholder = shape.FillStyles.FirstOrDefault(style => style.BitmapId == HostSuppliedBitmapId);

		// Inverse of the placement, built once instead of per triangle. A placement with a zero
		// determinant has no area, so nothing is drawn.
		if (shapeToCanvas.Determinant() == 0f) return;
		var canvasToShape = shapeToCanvas.AffineInverse();

		foreach (var (styleIndex, rings) in byStyle)
		{
			var style = shape.FillStyles[styleIndex - 1];
			var matrix = style.Matrix;

			SwfBitmapSampler? bitmapResolved = null;
			if (style.BitmapId >= 0)
			{
				// Once the shape has a host placeholder, every other bitmap fill asks the host
				// first and falls back to the local resolver; the placeholder style itself goes
				// straight to the local resolver.
				if (placeholder is not null && style.BitmapId != HostSuppliedBitmapId)
				{
					bitmapResolved = hostResolver?.Invoke(style.BitmapId);
					if (bitmapResolved is not null)
					{
						// The placeholder's scale and rotation are kept and only the translation
						// comes from this style, so a host bitmap lands where this fill sits.
						var shifted = placeholder.Matrix;
						shifted.TranslateX = style.Matrix.TranslateX;
						shifted.TranslateY = style.Matrix.TranslateY;
						matrix = shifted;
					}
				}
				bitmapResolved ??= resolver?.Invoke(style.BitmapId);
				if (bitmapResolved is null) continue;
			}

			bool isGradient = style.Kind is SwfFillKind.LinearGradient or SwfFillKind.RadialGradient or SwfFillKind.FocalGradient;
			var fillInverse = Transform2D.Identity;
			if (bitmapResolved is not null || isGradient)
				fillInverse = InverseOrIdentity(ToTransform(matrix));

			ScanFill(canvas, rings, style, bitmapResolved, fillInverse, isGradient, canvasToShape, tint);
		}
	}

	public const int HostSuppliedBitmapId = 65535;

	// One per thread, so two threads rasterising at once do not share the same scratch lists.
	[System.ThreadStatic] private static System.Collections.Generic.List<ScanEdge>? _edges;
	[System.ThreadStatic] private static System.Collections.Generic.List<ScanEdge>? _active;
	[System.ThreadStatic] private static System.Collections.Generic.List<float>? _crossings;

	private struct ScanEdge
	{
		public float X;
		public float Step;
		public int StartLine;
		public int LastScanline;
	}

	private static readonly System.Comparison<ScanEdge> ByStartLine = (a, b) => a.StartLine.CompareTo(b.StartLine);

	/// <summary>
	/// Edge-sorted scanline fill. Edges bucket by their starting scanline; active edges carry an
	/// incrementally stepped crossing; pixels take the even-odd rule across it with
	/// centre-containment.
	/// </summary>
	private static void ScanFill(SwfCanvas canvas, System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> rings, SwfFillStyle style, SwfBitmapSampler? bitmap, Transform2D fillInverse, bool isGradient, Transform2D canvasToShape, SwfColorTransform tint)
	{
		float top = float.MaxValue, bottom = float.MinValue;
		foreach (var ring in rings)
			foreach (var point in ring)
			{
				if (point.Y < top) top = point.Y;
				if (point.Y > bottom) bottom = point.Y;
			}
		// No points at all leaves top above bottom.
		if (top > bottom) return;

		// Rows covered: scanline i tests at y = i + 0.5.
		int firstRow = Mathf.Max(Mathf.CeilToInt(top - 0.5f), 0);
		// With bottom 10.5, ceil(10) - 1 = 9. Row 10's centre at 10.5 is not strictly inside, so
		// it is excluded. With top 2.5, firstRow is ceil(2) = 2.
		int lastRow = Mathf.Min(Mathf.CeilToInt(bottom - 0.5f) - 1, canvas.Height - 1);
		if (lastRow < firstRow) return;

		// Scratch lists are pooled per thread.
		_edges ??= new System.Collections.Generic.List<ScanEdge>(256);
		_active ??= new System.Collections.Generic.List<ScanEdge>(64);
		_crossings ??= new System.Collections.Generic.List<float>(64);
		var edges = _edges;
		var active = _active;
		edges.Clear();
		active.Clear();

		foreach (var ring in rings)
		{
			int count = ring.Count;
			for (int p = 0; p < count; p++)
			{
				var a = ring[p];
				var b = ring[(p + 1) % count];
				// Skipping horizontal edges also keeps the slope division below away from a zero
				// height.
				if (a.Y == b.Y) continue; // horizontal: no crossing below y = const
				var low = a.Y < b.Y ? a : b;
				var high = a.Y < b.Y ? b : a;

				// Rows whose own y falls strictly inside this edge: ceil(low - 0.5) ..
				// ceil(high - 0.5) - 1. Clipped to the canvas: off-canvas rows are dropped at
				// construction, the edge enters the active list at its first clipped row.
				int startRow = Mathf.CeilToInt(low.Y - 0.5f);
				int endRow = Mathf.CeilToInt(high.Y - 0.5f) - 1;
				if (endRow < startRow || endRow < firstRow || startRow > lastRow) continue;

				float step = (high.X - low.X) / (high.Y - low.Y);
				int activeFrom = Mathf.Max(startRow, firstRow);
				// Crossing at the first active row centre. For example, low = (0, 0.2), step 2 and
				// activeFrom 0 give x = 0 + (0.5 - 0.2) * 2 = 0.6.
				float x = low.X + (activeFrom + 0.5f - low.Y) * step;
				edges.Add(new ScanEdge { X = x, Step = step, StartLine = activeFrom, LastScanline = Mathf.Min(endRow, lastRow) });
			}
		}
		if (edges.Count == 0) return;
		// With edges sorted by start row, admission needs only the forward index nextEdge.
		edges.Sort(ByStartLine);

		// A solid fill resolves its colour once instead of per pixel.
		bool flat = bitmap is null && !isGradient;
		Color flatColour = new Color(0, 0, 0, 0);
		Transform2D localOf = Transform2D.Identity;
		Vector2 localStep = Vector2.Zero;
		if (flat)
		{
			flatColour = Tint(new Color(style.Color.R / 255f, style.Color.G / 255f, style.Color.B / 255f, style.Color.A / 255f), tint);
			// The tint is already applied here, so a colour that the tint makes fully transparent
			// skips the whole fill.
			if (flatColour.A <= 0f) return; // fully transparent: nothing to draw
		}
		else
		{
			// localOf = fillInverse * canvasToShape; the step along a row is constant.
			localOf = fillInverse * canvasToShape;
			localStep = localOf.X;
		}

		int nextEdge = 0;
		for (int row = firstRow; row <= lastRow; row++)
		{
			// Admit edges whose range starts here.
			while (nextEdge < edges.Count && edges[nextEdge].StartLine <= row)
				active.Add(edges[nextEdge++]);
			if (active.Count == 0) continue;

			var crossings = _crossings!;
			crossings.Clear();
			foreach (var e in active) crossings.Add(e.X);
			crossings.Sort();

			float rowY = row + 0.5f;
			// Crossings pair up as enter/leave; an unpaired last crossing fills nothing.
			for (int i = 0; i + 1 < crossings.Count; i += 2)
			{
				// Columns whose centre x = column + 0.5 lies within [left, right).
				int x0 = Mathf.Max(Mathf.CeilToInt(crossings[i] - 0.5f), 0);
				int x1 = Mathf.Min(Mathf.FloorToInt(crossings[i + 1] - 0.5f), canvas.Width - 1);
				if (x1 < x0) continue;
				if (flat)
				{
					canvas.BlendSpan(x0, x1, row, flatColour.R, flatColour.G, flatColour.B, flatColour.A);
				}
				else
				{
					// One Transform2D application per row, then a column step.
					var local = localOf * new Vector2(x0 + 0.5f, rowY);
					for (int x = x0; x <= x1; x++)
					{
						var colour = Tint(SampleLocal(style, bitmap, isGradient, local), tint);
						canvas.Blend(x, row, colour.R, colour.G, colour.B, colour.A);
						// localOf.X is the local-space change for one canvas pixel in x, so adding
						// it walks the row without a full transform per pixel.
						local += localStep;
					}
				}
			}

			// Retire edges whose range ended here; step the survivors' crossings one row along.
			for (int i = active.Count - 1; i >= 0; i--)
			{
				var e = active[i];
				// An edge stays active through its LastScanline row and leaves after that row is
				// filled.
				if (e.LastScanline <= row) { active.RemoveAt(i); continue; }
				e.X += e.Step;
				active[i] = e;
			}
		}
	}

	/// <summary>
	/// A bitmap fill samples its source at the pixel the point lands in, without filtering,
	/// tiling unless the fill is clipped.
	/// </summary>
	private static Color SampleLocal(SwfFillStyle style, SwfBitmapSampler? bitmap, bool isGradient, Vector2 local)
	{
		if (bitmap is not null)
		{
			int bx = Mathf.FloorToInt(local.X);
			int by = Mathf.FloorToInt(local.Y);
			int width = bitmap.Width, height = bitmap.Height;
			if (style.Kind != SwfFillKind.ClippedBitmap && style.Kind != SwfFillKind.NonSmoothedClippedBitmap && width > 0 && height > 0)
			{
				// C# % keeps the sign of the dividend, so -3 % 8 is -3. Adding the width folds it
				// to 5.
				bx %= width;
				by %= height;
				if (bx < 0) bx += width;
				if (by < 0) by += height;
			}
			if (!bitmap.TrySample(bx, by, out float r, out float g, out float b, out float a))
				return new Color(0, 0, 0, 0);
			return new Color(r, g, b, a);
		}
		if (isGradient)
		{
			// A linear gradient spans local x from -16384 to 16384, and a radial one spans
			// distance 0 to 16384. Both map to t in 0..1, so local.X = 0 gives 0.5.
			float row = style.Kind == SwfFillKind.LinearGradient ? (local.X + 16384f) / 32768f : local.Length() / 16384f;
			return SampleStops(style.Stops, Mathf.Clamp(row, 0f, 1f));
		}
		return new Color(style.Color.R / 255f, style.Color.G / 255f, style.Color.B / 255f, style.Color.A / 255f);
	}

	/// <summary>
	/// Flash's colour transform — multiply then add per channel — applied once a sample has its value.
	/// </summary>
	private static Color Tint(Color colour, SwfColorTransform tint) => new(
		Mathf.Clamp(colour.R * tint.RedMultiply + tint.RedAdd / 255f, 0f, 1f),
		Mathf.Clamp(colour.G * tint.GreenMultiply + tint.GreenAdd / 255f, 0f, 1f),
		Mathf.Clamp(colour.B * tint.BlueMultiply + tint.BlueAdd / 255f, 0f, 1f),
		Mathf.Clamp(colour.A * tint.AlphaMultiply + tint.AlphaAdd / 255f, 0f, 1f));

	/// <summary>
	/// Colour at a twips point, resolving the fill's own matrix.
	/// </summary>
	private static Color SampleTwips(SwfFillStyle style, SwfBitmapSampler? bitmap, Transform2D fillInverse, bool isGradient, Vector2 twips)
	{
		if (bitmap is not null)
		{
			var local = fillInverse * twips;
			int x = Mathf.FloorToInt(local.X), y = Mathf.FloorToInt(local.Y);
			int width = bitmap.Width, height = bitmap.Height;
			if (style.Kind != SwfFillKind.ClippedBitmap && style.Kind != SwfFillKind.NonSmoothedClippedBitmap && width > 0 && height > 0)
			{
				x %= width;
				y %= height;
				if (x < 0) x += width;
				if (y < 0) y += height;
			}
			if (!bitmap.TrySample(x, y, out float r, out float g, out float b, out float a))
				return new Color(0, 0, 0, 0);
			return new Color(r, g, b, a);
		}
		if (isGradient)
		{
			var local = fillInverse * twips;
			float t = style.Kind == SwfFillKind.LinearGradient ? (local.X + 16384f) / 32768f : local.Length() / 16384f;
			return SampleStops(style.Stops, Mathf.Clamp(t, 0f, 1f));
		}
		return new Color(style.Color.R / 255f, style.Color.G / 255f, style.Color.B / 255f, style.Color.A / 255f);
	}

	private static void FillRings(Image image, System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> rings, SwfFillStyle style, SwfRasterizeOptions options, Vector2 origin, float scale, int width, int height)
	{
		// Gradients and bitmaps are authored in twips and their matrix maps twips to twips, so
		// they are sampled in twips.
		Image? bitmap = null;
		var bitmapInverse = Transform2D.Identity;
		if (style.BitmapId >= 0)
		{
			bitmap = options.BitmapResolver?.Invoke(style.BitmapId);
			if (bitmap is null) return;
			// Convert changes the resolver's image in place, so whoever handed it over sees the
			// Rgba8 format afterwards.
			if (bitmap.GetFormat() != Image.Format.Rgba8) bitmap.Convert(Image.Format.Rgba8);
			bitmapInverse = InverseOrIdentity(ToTransform(style.Matrix));
		}
		bool isGradient = style.Kind is SwfFillKind.LinearGradient or SwfFillKind.RadialGradient or SwfFillKind.FocalGradient;
		var gradientInverse = Transform2D.Identity;
		if (isGradient)
			gradientInverse = InverseOrIdentity(ToTransform(style.Matrix));

		var crossings = new System.Collections.Generic.List<float>();
		for (int y = 0; y < height; y++)
		{
			// World-space y sits at the scanline centre in pixel units.
			float worldY = (y + 0.5f) / scale + origin.Y;

			crossings.Clear();
			foreach (var ring in rings)
			{
				int count = ring.Count;
				for (int p = 0; p < count; p++)
				{
					var a = ring[p];
					var b = ring[(p + 1) % count];
					if (a.Y == b.Y) continue;
					// Half-open interval keeps a shared vertex from being counted twice.
					if ((worldY >= a.Y && worldY < b.Y) || (worldY >= b.Y && worldY < a.Y))
					{
						float t = (worldY - a.Y) / (b.Y - a.Y);
						crossings.Add(a.X + t * (b.X - a.X));
					}
				}
			}
			// Fewer than two crossings cannot bound a span.
			if (crossings.Count < 2) continue;
			crossings.Sort();

			for (int i = 0; i + 1 < crossings.Count; i += 2)
			{
				int x0 = Mathf.CeilToInt((crossings[i] - origin.X) * scale - 0.5f);
				int x1 = Mathf.FloorToInt((crossings[i + 1] - origin.X) * scale - 0.5f);
				x0 = Mathf.Max(x0, 0);
				x1 = Mathf.Min(x1, width - 1);
				for (int x = x0; x <= x1; x++)
				{
					float worldX = (x + 0.5f) / scale + origin.X;
					var colour = Sample(style, bitmap, bitmapInverse, isGradient, gradientInverse, worldX, worldY);
					// Fully transparent samples leave the pixel untouched.
					if (colour.A <= 0f) continue;
					Blend(image, x, y, colour);
				}
			}
		}
	}

	private static Color Sample(SwfFillStyle style, Image? bitmap, Transform2D bitmapInverse, bool isGradient, Transform2D gradientInverse, float worldX, float worldY)
	{
		if (bitmap is not null)
		{
			var local = bitmapInverse * new Vector2(worldX * SwfShapeGeometry.TwipsPerPixel, worldY * SwfShapeGeometry.TwipsPerPixel);
			int px = Mathf.FloorToInt(local.X);
			int py = Mathf.FloorToInt(local.Y);
			bool clipped = style.Kind is SwfFillKind.ClippedBitmap or SwfFillKind.NonSmoothedClippedBitmap;
			int bw = bitmap.GetWidth(), bh = bitmap.GetHeight();
			if (clipped)
			{
				// Outside a clipped bitmap the fill is transparent rather than repeated.
				if (px < 0 || py < 0 || px >= bw || py >= bh) return new Color(0, 0, 0, 0);
			}
			else
			{
				// Tiling, with the modulo folded back into range.
				px = ((px % bw) + bw) % bw;
				py = ((py % bh) + bh) % bh;
			}
			return bitmap.GetPixel(px, py);
		}

		if (isGradient)
		{
			var local = gradientInverse * new Vector2(worldX * SwfShapeGeometry.TwipsPerPixel, worldY * SwfShapeGeometry.TwipsPerPixel);
			float t = style.Kind == SwfFillKind.LinearGradient
				? (local.X + 16384f) / 32768f
				: local.Length() / 16384f;
			return SampleStops(style.Stops, Mathf.Clamp(t, 0f, 1f));
		}

		return new Color(style.Color.R / 255f, style.Color.G / 255f, style.Color.B / 255f, style.Color.A / 255f);
	}

	private static Color SampleStops(System.Collections.Generic.List<SwfGradientStop> stops, float t)
	{
		if (stops.Count == 0) return new Color(0, 0, 0, 0);
		// Stop ratios are 0..255, so t = 0.5 becomes 127.5.
		float ratio = t * 255f;
		// Below the first stop and above the last, the end colours are held.
		if (ratio <= stops[0].Ratio) return ToColor(stops[0].Color);

		for (int i = 1; i < stops.Count; i++)
		{
			var low = stops[i - 1];
			var high = stops[i];
			if (ratio <= high.Ratio)
			{
				float span = high.Ratio - low.Ratio;
				// Two stops with the same ratio give a zero span, and the lower stop's colour is
				// used rather than dividing by zero.
				float f = span <= 0 ? 0f : (ratio - low.Ratio) / span;
				return ToColor(low.Color).Lerp(ToColor(high.Color), f);
			}
		}
		return ToColor(stops[^1].Color);
	}

	private static Color ToColor(SwfColor colour) => new(colour.R / 255f, colour.G / 255f, colour.B / 255f, colour.A / 255f);

	// A zero determinant cannot be inverted, so a degenerate fill matrix samples with identity.
	private static Transform2D InverseOrIdentity(Transform2D m) =>
		Mathf.IsZeroApprox(m.Determinant()) ? Transform2D.Identity : m.AffineInverse();

	/// <summary>
	/// The 2x3 matrix as Godot's basis + origin.
	/// </summary>
	private static Transform2D ToTransform(SwfMatrix matrix) => new(
		new Vector2(matrix.ScaleX, matrix.RotateSkew0),
		new Vector2(matrix.RotateSkew1, matrix.ScaleY),
		new Vector2(matrix.TranslateX, matrix.TranslateY));

	private static void Blend(Image image, int x, int y, Color source)
	{
		var dest = image.GetPixel(x, y);
		// Straight-alpha "over": a = sa + da(1 - sa). Each colour is weighted by its alpha and
		// then divided by a, so sa = 0.5 over da = 1 gives a = 1.
		float a = source.A + dest.A * (1f - source.A);
		// A result with no alpha would divide by zero, so it becomes transparent black.
		if (a <= 0f)
		{
			image.SetPixel(x, y, new Color(0, 0, 0, 0));
			return;
		}
		image.SetPixel(x, y, new Color(
			(source.R * source.A + dest.R * dest.A * (1f - source.A)) / a,
			(source.G * source.A + dest.G * dest.A * (1f - source.A)) / a,
			(source.B * source.A + dest.B * dest.A * (1f - source.A)) / a,
			a));
	}
}
