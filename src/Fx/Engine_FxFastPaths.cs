/*
 * Holds CPU-side helpers for effect drawing. They read the fx_cpu_fastpaths flag from config or
 * from a request, and they run conservative cull tests: an alpha ceiling times a fade term, and
 * the distance from the eye to a box beyond a fade-out end. They sort six-vertex quads back to
 * front and pack per-instance transform and colour into 16-float records. Enabled is the only
 * static state. The sort uses scratch lists and a key array that the caller owns, so they can be
 * reused across frames.
 */
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;

namespace Peldelix.Fx
{
	internal static class Engine_FxFastPaths
	{
		/// <summary>
		/// Each record holds 12 floats for a 3x4 transform in rows, then R, G, B and A at 12 to 15.
		/// </summary>
		internal const int MeshInstanceStride = 16;

		/// <summary>
		/// A missing key leaves the flag false.
		/// </summary>
		internal static void Configure(System.Collections.Generic.IReadOnlyDictionary<string, string> config) => Enabled = Engine_PeldelixConfig.Bool(config, Key, false);

		internal static System.Nullable<bool> ReadRequest(System.Text.Json.JsonElement request)
		{
			if (!request.TryGetProperty("fxFastPaths", out var element))
			{
				return null;
			}
			var kind = element.ValueKind;
			if (kind != System.Text.Json.JsonValueKind.True && kind != System.Text.Json.JsonValueKind.False)
			{
				throw new System.ArgumentException("fxFastPaths must be a boolean.");
			}
			return element.GetBoolean();
		}

		/// <summary>
		/// Any NaN, infinity or magnitude above 1e30 returns +∞, and then RejectedByFade can never
		/// cull. Otherwise the result is the largest value, floored at 0, plus a small margin:
		/// {0.2, 0.8} gives 0.8 + 0.8e-5 + 1e-30. An empty array gives 1e-30.
		/// </summary>
		internal static float AlphaCeiling(float[] alphas)
		{
			var max = 0f;
			var magnitude = 0f;
			foreach (var value in alphas)
			{
				if (!float.IsFinite(value) || System.MathF.Abs(value) > 1e30f)
				{
					return float.PositiveInfinity;
				}
				if (value > max)
				{
					max = value;
				}
				magnitude = System.MathF.Max(magnitude, System.MathF.Abs(value));
			}
			return max + magnitude * 1e-5f + 1e-30f;
		}

		/// <summary>
		/// A negative fade term never rejects, and an infinite ceiling times zero is NaN, which
		/// also fails the test. Example: ceiling 0.8 and term 0.003 give 0.0024, which is rejected.
		/// </summary>
		internal static bool RejectedByFade(float ceiling, float fadeTerm) => fadeTerm >= 0f && ceiling * fadeTerm <= 3e-3f;

		internal static bool BeyondFadeOut(Vector3 lo, Vector3 hi, Vector3 eye, float fadeOutEnd)
		{
			// An infinite or NaN fade-out end never culls.
			if (!float.IsFinite(fadeOutEnd))
			{
				return false;
			}
			// This is the per-axis distance from the eye to the box, zero when the eye lies within
			// that axis range. It is computed in double to avoid losing precision on large
			// coordinates.
			var dx = System.Math.Max(System.Math.Max((double)lo.X - (double)eye.X, (double)eye.X - (double)hi.X), 0);
			var dy = System.Math.Max(System.Math.Max((double)lo.Y - (double)eye.Y, (double)eye.Y - (double)hi.Y), 0);
			var dz = System.Math.Max(System.Math.Max((double)lo.Z - (double)eye.Z, (double)eye.Z - (double)hi.Z), 0);
			var gap = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);

			var scale = System.Math.Max(System.Math.Max(MaxAbs(lo), MaxAbs(hi)), MaxAbs(eye));
			// The threshold adds 1e-3 plus a 1e-5 relative margin. Example: eye at the origin, box
			// (10,0,0) to (12,1,1), end 9: gap 10 > 9 + 0.001 + 1e-5 × 21, so the box is culled.
			return gap > fadeOutEnd + 1e-3 + 1e-5 * (System.Math.Abs((double)fadeOutEnd) + scale);
		}

		private static double MaxAbs(Vector3 v) => System.Math.Max(System.Math.Max(System.Math.Abs((double)v.X), System.Math.Abs((double)v.Y)), System.Math.Abs((double)v.Z));

		internal static readonly System.Comparison<(float Depth, int Quad)> FarthestFirst = (l, r) => r.Depth.CompareTo(l.Depth);

		internal static System.Collections.Generic.List<(Vector3 Vertex, Vector2 Uv, Color Colour, Vector2 Custom, Vector4 Originals)> SortQuadsBackToFront(System.Collections.Generic.List<(Vector3 Vertex, Vector2 Uv, Color Colour, Vector2 Custom, Vector4 Originals)> verts, Vector3 eye, System.Collections.Generic.List<(Vector3 Vertex, Vector2 Uv, Color Colour, Vector2 Custom, Vector4 Originals)> sorted, System.Collections.Generic.List<(float Depth, int Quad)> order, ref ulong[] keys)
		{
			// Every 6 vertices form one quad, ranked by the squared distance from the eye to the
			// midpoint of its first two vertices. With fewer than 2 quads the input list is
			// returned unchanged. Otherwise the result is sorted, and vertices past the last full
			// quad are dropped. keys may be replaced by a larger array.
			var quads = verts.Count / 6;
			if (quads < 2)
			{
				return verts;
			}
			var input = (System.ReadOnlySpan<(Vector3 Vertex, Vector2 Uv, Color Colour, Vector2 Custom, Vector4 Originals)>)CollectionsMarshal.AsSpan(verts);
			if (keys.Length < quads)
			{
				keys = new ulong[System.Math.Max(quads, keys.Length * 2)];
			}
			var pack = System.MemoryExtensions.AsSpan(keys, 0, quads);
			var reversed = true;
			for (var q = 0; q < quads; q++)
			{
				var first = input[q * 6];
				var second = input[q * 6 + 1];
				var depth = (0.5f * (first.Vertex + second.Vertex) - eye).LengthSquared();
				// A negative or NaN depth disables the integer-key path.
				if (!(depth >= 0f))
				{
					reversed = false;
				}
				// For non-negative floats the bit patterns rise with the value, so the inverted
				// bits in the high half make an ascending sort put the farthest quad first. The
				// low half keeps the quad index.
				pack[q] = ((ulong)~System.BitConverter.SingleToUInt32Bits(depth) << 32) | (uint)q;
			}
			if (reversed)
			{
				System.MemoryExtensions.Sort(pack);
				// Any two equal depths send the work to the comparison sort below instead.
				for (var k = 1; k < quads; k++)
				{
					if ((pack[k] >> 32) == (pack[k - 1] >> 32))
					{
						reversed = false;
						break;
					}
				}
			}
			// The count is set without clearing, because every slot is overwritten below.
			CollectionsMarshal.SetCount(sorted, quads * 6);
			var output = CollectionsMarshal.AsSpan(sorted);
			if (reversed)
			{
				for (var k = 0; k < quads; k++)
				{
					var from = (int)(uint)pack[k];
					input.Slice(from * 6, 6).CopyTo(output.Slice(k * 6, 6));
				}
				return sorted;
			}
			// The fallback recomputes depths and uses List.Sort, which is not stable, so quads at
			// equal depth come out in unspecified order.
			order.Clear();
			for (var q = 0; q < quads; q++)
			{
				var first = input[q * 6];
				var second = input[q * 6 + 1];
				var centre = 0.5f * (first.Vertex + second.Vertex);
				order.Add(((centre - eye).LengthSquared(), q));
			}
			order.Sort(FarthestFirst);
			var rank = (System.ReadOnlySpan<(float Depth, int Quad)>)CollectionsMarshal.AsSpan(order);
			for (var k = 0; k < quads; k++)
			{
				input.Slice(rank[k].Quad * 6, 6).CopyTo(output.Slice(k * 6, 6));
			}
			return sorted;
		}


		internal static void WriteInstance(System.Span<float> buffer, int index, in Transform3D transform, Color colour)
		{
			var dest = buffer.Slice(index * MeshInstanceStride, MeshInstanceStride);
			WriteTransform(dest, in transform);
			dest[12] = colour.R;
			dest[13] = colour.G;
			dest[14] = colour.B;
			dest[15] = colour.A;
		}

		internal static void WriteTransform(System.Span<float> buffer, int index, in Transform3D transform) => WriteTransform(buffer.Slice(index * MeshInstanceStride, MeshInstanceStride), in transform);

		private static void WriteTransform(System.Span<float> d, in Transform3D t)
		{
			var basis = t.Basis;
			d[0] = basis.X.X;
			d[1] = basis.Y.X;
			d[2] = basis.Z.X;
			d[3] = t.Origin.X;
			d[4] = basis.X.Y;
			d[5] = basis.Y.Y;
			d[6] = basis.Z.Y;
			d[7] = t.Origin.Y;
			d[8] = basis.X.Z;
			d[9] = basis.Y.Z;
			d[10] = basis.Z.Z;
			d[11] = t.Origin.Z;
		}

		/// <summary>
		/// Copies record 0 into every slot from drawn to the end. Example: drawn 3 with 80 floats
		/// fills slots 3 and 4. The buffer length must be a multiple of the stride, or the last
		/// slice throws.
		/// </summary>
		internal static void FillTail(System.Span<float> buffer, int drawn)
		{
			if (drawn <= 0)
			{
				return;
			}
			var written = (System.ReadOnlySpan<float>)buffer.Slice(0, MeshInstanceStride);
			for (var i = drawn * MeshInstanceStride; i < buffer.Length; i += MeshInstanceStride)
			{
				written.CopyTo(buffer.Slice(i, MeshInstanceStride));
			}
		}

		internal static bool OrderIndependent(string mode) => mode == "add" || mode == "addone" || mode == "disp" || mode == "sub";

		public const string Key = "fx_cpu_fastpaths";
		/// <summary>
		/// Defaults to false until Configure sets it.
		/// </summary>
		internal static bool Enabled;
	}
}
