using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace Peldelix.Models;

/// <summary>
/// Big-endian cursor over a cache blob for walking the .mdl layout.
/// </summary>
public sealed class MdlReader
{
	private readonly byte[] _data;

	/// <summary>
	/// The array is kept by reference, so later changes the caller makes to it show through this
	/// reader.
	/// </summary>
	public MdlReader(byte[] data) => _data = data;

	/// <summary>
	/// Setting Position is unchecked. A position past the end makes every cursor read return false
	/// rather than throw.
	/// </summary>
	public int Position { get; set; }
	public int Length => _data.Length;

	/// <summary>
	/// This indexer ignores Position and Need and throws outside 0..Length-1.
	/// </summary>
	public byte this[int index] => _data[index];

	public bool Need(int count) => Position + count <= _data.Length;

	/// <summary>
	/// Every cursor read follows the same rule: on failure the value is 0 and Position is
	/// unchanged.
	/// </summary>
	public bool U8(out byte value)
	{
		value = 0;
		if (!Need(1)) return false;
		value = _data[Position++];
		return true;
	}

	public bool U16(out ushort value)
	{
		value = 0;
		if (!Need(2)) return false;
		value = BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(Position));
		Position += 2;
		return true;
	}

	public bool U32(out uint value)
	{
		value = 0;
		if (!Need(4)) return false;
		value = BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(Position));
		Position += 4;
		return true;
	}

	public bool F32(out float value)
	{
		value = 0;
		if (!U32(out uint bits)) return false;
		// The bits are reinterpreted, not converted, so 0x3F800000 reads as 1.0f.
		value = BitConverter.Int32BitsToSingle((int)bits);
		return true;
	}

	/// <summary>
	/// Null-terminated ASCII string clamped to at most <paramref name="maxLength"/> chars.
	/// </summary>
	public bool Strz(out string value, int maxLength = 8192)
	{
		// "at most maxLength chars" == scan at most maxLength bytes past start.
		int limit = Math.Min(_data.Length, Position + maxLength);
		// Strz never fails. At or past the window end it yields an empty string and leaves
		// Position alone.
		if (Position >= limit)
		{
			value = string.Empty;
			return true;
		}

		// Latin1: bytes map 1:1 to chars, so no UTF-8 decode and no 2x char array.
		var span = _data.AsSpan(Position, limit - Position);
		int zero = span.IndexOf((byte)0);
		value = Encoding.Latin1.GetString(zero < 0 ? span : span[..zero]);
		// With a terminator, the cursor moves past the 0 byte. Without one it moves to limit, so
		// an unterminated string uses up the whole window.
		Position = zero < 0 ? limit : Position + zero + 1;
		return true;
	}

	public bool Skip(int count)
	{
		if (!Need(count)) return false;
		Position += count;
		return true;
	}

	public static float HalfToFloat(ushort h)
	{
		uint sign = (uint)(h >> 15 & 0x1) << 31;
		uint expHalf = (uint)(h >> 10 & 0x1F);
		uint mant = h & 0x3FFu;

		// In unsigned arithmetic expHalf 0 wraps to 0xFFFFFFFF, so only exponents 1..30 take this
		// path. Rebiasing 15 to 127 adds 112, so 0x3C00 (exponent 15, mantissa 0) becomes 1.0f.
		if (expHalf - 1u < 0x1Eu)
		{
			uint expSingle = expHalf + 112u;
			return BitConverter.UInt32BitsToSingle(sign | expSingle << 23 | mant << 13);
		}

		return HalfSpecialToFloat(h);
	}

	private static float HalfSpecialToFloat(ushort h)
	{
		uint sign = (uint)(h >> 15 & 1) << 31;
		uint expHalf = (uint)(h >> 10 & 0x1F);
		uint mant = h & 0x3FFu;

		uint expSingle;
		uint mantSingle;
		if (expHalf == 0)
		{
			if (mant == 0)
			{
				expSingle = 0;
				mantSingle = 0;
			}
			else
			{
				int shifts = 0;
				// A subnormal is normalized by shifting until the implicit bit 10 is set. For
				// 0x0001 that takes ten shifts, giving exponent 103, or 2^-24.
				while ((mant & 0x400u) == 0)
				{
					mant <<= 1;
					shifts++;
				}

				mant &= 0x3FFu;
				expSingle = (uint)(113 - shifts);
				mantSingle = mant << 13;
			}
		}
		else if (expHalf == 31)
		{
			expSingle = 255u;
			// The sign is kept, but every NaN gets the same all-ones mantissa, so no payload
			// survives.
			mantSingle = mant != 0 ? 0x7FFFFF : 0u;
		}
		else
		{
			expSingle = expHalf + 112u;
			mantSingle = mant << 13;
		}

		return BitConverter.Int32BitsToSingle((int)(sign | expSingle << 23 | mantSingle));
	}

	/// <summary>
	/// Expand a degenerate triangle strip into a non-indexed triangle list.
	/// </summary>
	public static void BuildTrianglesFromStrip(IReadOnlyList<ushort> strip, List<uint> indices)
	{
		indices.Clear();
		if (strip.Count < 3)
		{
			return;
		}

		// Span overload is the source of truth; copy once for the list adapter.
		var span = new ushort[strip.Count];
		for (int i = 0; i < span.Length; i++) span[i] = strip[i];
		// Each strip index from the third on emits at most one triangle, so a 5-index strip needs
		// at most 9 slots.
		var scratch = new uint[(span.Length - 2) * 3];
		int count = BuildTrianglesFromStrip(span, scratch);
		indices.AddRange(new ArraySegment<uint>(scratch, 0, count));
	}

	/// <summary>
	/// Non-allocating expansion into a caller-supplied buffer (size at least
	/// <c>(strip.Length - 2) * 3</c>). Returns the number of indices written.
	/// </summary>
	public static int BuildTrianglesFromStrip(ReadOnlySpan<ushort> strip, Span<uint> indices)
	{
		int count = 0;
		if (strip.Length < 3)
		{
			return count;
		}

		// The first two indices of every other triangle are swapped, so the whole strip keeps one
		// winding.
		bool flip = false;
		ushort i0 = strip[0];
		ushort i1 = strip[1];
		for (int i = 2; i < strip.Length; i++)
		{
			ushort i2 = strip[i];
			// 65535 restarts the strip: skip the run of restart markers and
			// continue from the next two indices with the winding reset.
			if (i0 == 65535 || i1 == 65535 || i2 == 65535)
			{
				int next = i + 1;
				while (next < strip.Length && strip[next] == 65535)
				{
					next++;
				}

				if (next + 1 >= strip.Length)
				{
					break;
				}

				i0 = strip[next];
				i1 = strip[next + 1];
				// The for-increment then lands on next + 2, the first third index of the new run.
				i = next + 1;
				flip = false;
				continue;
			}

			// Degenerate joins emit nothing but still shift the window and toggle flip, so the
			// triangles after them keep their winding.
			if (i0 != i1 && i1 != i2 && i2 != i0)
			{
				indices[count++] = flip ? i1 : i0;
				indices[count++] = flip ? i0 : i1;
				indices[count++] = i2;
			}

			i0 = i1;
			i1 = i2;
			flip = !flip;
		}

		return count;
	}

	/// <summary>
	/// Decodes smooth per-vertex normals by averaging area-weighted face normals
	/// over the index triangles, then orientation-corrects the result.
	///
	/// The sign of a face normal depends only on the winding of the index
	/// buffer, so when at least four fifths of the sampled vertices have a
	/// normal pointing towards the centroid, every normal is flipped.
	/// </summary>
	/// <param name="vertexCount">Number of vertices to emit normals for.</param>
	/// <param name="indices">Triangle index buffer (non-strip, non-instanced).</param>
	/// <param name="positions">Float3 positions, 3 floats per vertex.</param>
	/// <returns>Float3 normals, 3 floats per vertex, unit length where defined.</returns>
	public static float[] ComputeSmoothNormals(int vertexCount, List<uint> indices, float[] positions)
	{
		// This is a span over the list's backing array, so the list must not be resized during the
		// call.
		return ComputeSmoothNormals(vertexCount, System.Runtime.InteropServices.CollectionsMarshal.AsSpan(indices), positions);
	}

	/// <summary>
	/// Span overload, so callers can pass indices from a list or any other buffer
	/// without copying.
	/// </summary>
	public static float[] ComputeSmoothNormals(int vertexCount, ReadOnlySpan<uint> indices, float[] positions)
	{
		var accum = new float[vertexCount * 3];

		for (int t = 0; t + 2 < indices.Length; t += 3)
		{
			uint ia = indices[t];
			uint ib = indices[t + 1];
			uint ic = indices[t + 2];
			// Bounds are checked against positions, not vertexCount. positions.Length must
			// therefore be at most vertexCount * 3, or the writes to accum can throw.
			if (ia * 3 + 2 >= positions.Length || ib * 3 + 2 >= positions.Length || ic * 3 + 2 >= positions.Length)
			{
				continue;
			}

			float ax = positions[ia * 3], ay = positions[ia * 3 + 1], az = positions[ia * 3 + 2];
			float bx = positions[ib * 3], by = positions[ib * 3 + 1], bz = positions[ib * 3 + 2];
			float cx = positions[ic * 3], cy = positions[ic * 3 + 1], cz = positions[ic * 3 + 2];

			float e1x = bx - ax, e1y = by - ay, e1z = bz - az;
			float e2x = cx - ax, e2y = cy - ay, e2z = cz - az;
			// The cross product is not normalized. Its length is twice the triangle's area, so
			// legs of 1 and 1 give length 1 and larger faces weigh more in the average.
			float nx = e1y * e2z - e1z * e2y;
			float ny = e1z * e2x - e1x * e2z;
			float nz = e1x * e2y - e1y * e2x;

			accum[ia * 3] += nx; accum[ia * 3 + 1] += ny; accum[ia * 3 + 2] += nz;
			accum[ib * 3] += nx; accum[ib * 3 + 1] += ny; accum[ib * 3 + 2] += nz;
			accum[ic * 3] += nx; accum[ic * 3 + 1] += ny; accum[ic * 3 + 2] += nz;
		}

		// Normalize per vertex.
		for (int i = 0; i < vertexCount; i++)
		{
			float x = accum[i * 3], y = accum[i * 3 + 1], z = accum[i * 3 + 2];
			float len = MathF.Sqrt(x * x + y * y + z * z);
			if (len > 1e-6f)
			{
				accum[i * 3] = x / len;
				accum[i * 3 + 1] = y / len;
				accum[i * 3 + 2] = z / len;
			}
			else
			{
				// Zero-area or unreferenced vertex: substitute a fixed up axis so
				// every vertex keeps a valid normal.
				accum[i * 3] = 0f;
				accum[i * 3 + 1] = 1f;
				accum[i * 3 + 2] = 0f;
			}
		}

		// The vote reads vertexCount vertices from positions with no bounds check, so positions
		// must hold at least vertexCount * 3 floats.
		if (vertexCount >= 8)
		{
			// Sums are kept in double so large vertex counts lose less precision in the centroid.
			double cx = 0, cy = 0, cz = 0;
			for (int i = 0; i < vertexCount; i++)
			{
				cx += positions[i * 3];
				cy += positions[i * 3 + 1];
				cz += positions[i * 3 + 2];
			}

			float fx = (float)(cx / vertexCount);
			float fy = (float)(cy / vertexCount);
			float fz = (float)(cz / vertexCount);

			int outward = 0;
			int inward = 0;
			for (int i = 0; i < vertexCount; i++)
			{
				float rx = positions[i * 3] - fx;
				float ry = positions[i * 3 + 1] - fy;
				float rz = positions[i * 3 + 2] - fz;
				// Vertices at the centroid are skipped, and dots within ±1e-6 count as neither
				// inward nor outward.
				if (rx * rx + ry * ry + rz * rz < 1e-12f)
				{
					continue;
				}

				float dot = rx * accum[i * 3] + ry * accum[i * 3 + 1] + rz * accum[i * 3 + 2];
				if (dot > 1e-6f)
				{
					outward++;
				}
				else if (dot < -1e-6f)
				{
					inward++;
				}
			}

			int sampled = outward + inward;
			// With 10 decisive samples, 8 inward flips the normals (40 >= 40) and 7 inward does
			// not.
			if (sampled >= 8 && inward * 5 >= sampled * 4)
			{
				for (int i = 0; i < accum.Length; i++)
				{
					accum[i] = -accum[i];
				}
			}
		}

		return accum;
	}

	/// <summary>
	/// Signed lookup tables: entry <c>i</c> is <c>i</c> read as a two's-complement
	/// value of the table's bit width, divided by the table's scale.
	/// </summary>
	internal static readonly float[] Snorm11 = BuildSnorm(11, 1023f);
	internal static readonly float[] Snorm10 = BuildSnorm(10, 511f);

	private static float[] BuildSnorm(int bits, float scale)
	{
		// Tables run from -2^(bits-1) to 2^(bits-1)-1 over the scale. With 10 bits, entry 512 is
		// -512/511, about -1.002.
		var t = new float[1 << bits];
		for (int i = 0; i < t.Length; i++)
		{
			int s = (i & (1 << (bits - 1))) != 0 ? i - (1 << bits) : i;
			t[i] = s / scale;
		}

		return t;
	}

	/// <summary>
	/// Decodes a packed signed normal: x in the low 11 bits, y in the next 11
	/// bits, z in the top 10 bits, each two's-complement and scaled by 1023 for
	/// x/y and 511 for z.
	/// </summary>
	/// <param name="packed">Stream value read big-endian.</param>
	/// <returns>The decoded normal components.</returns>
	public static (float X, float Y, float Z) DecodeNormal_11_11_10(uint packed)
	{
		int x = (int)(packed & 0x7FFu);
		if ((x & 0x400) != 0)
		{
			// For example, x = 0x7FF becomes -1, which decodes as -1/1023.
			x -= 0x800;
		}

		int y = (int)(packed >> 11 & 0x7FFu);
		if ((y & 0x400) != 0)
		{
			y -= 0x800;
		}

		int z = (int)(packed >> 22 & 0x3FFu);
		if ((z & 0x200) != 0)
		{
			z -= 0x400;
		}

		return (x / 1023f, y / 1023f, z / 511f);
	}

	/// <summary>
	/// Decodes a packed tangent: three ten-bit snorm components followed by a
	/// two-bit sign / handedness selector.
	/// </summary>
	public static (float X, float Y, float Z, float Sign) DecodeTangent_DEC3N(uint packed)
	{
		// The low three 10-bit components are signed; the top two bits are the
		// sign / handedness selector (0 or 1 => +1, else -1).
		uint signSel = (packed >> 30) & 0x3u;
		int x = (int)(packed & 0x3FFu);
		if ((x & 0x200) != 0)
		{
			x -= 0x400;
		}

		int y = (int)((packed >> 10) & 0x3FFu);
		if ((y & 0x200) != 0)
		{
			y -= 0x400;
		}

		int z = (int)((packed >> 20) & 0x3FFu);
		if ((z & 0x200) != 0)
		{
			z -= 0x400;
		}

		float sign = signSel == 1 || signSel == 0 ? 1f : -1f;
		return (x / 511f, y / 511f, z / 511f, sign);
	}

	/// <summary>
	/// Unlike the cursor reads, this throws when fewer than 4 bytes remain at the offset.
	/// </summary>
	public static uint ReadU32BE(byte[] data, int at) =>
		BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at, 4));
}
