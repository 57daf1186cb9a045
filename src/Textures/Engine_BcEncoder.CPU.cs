// Engine_BcEncoder.CPU.cs
// CPU block-compression encoders for the RGBA8 dict textures.

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using Godot;
using Peldelix.Core;

namespace Peldelix.Textures;

/// <summary>
/// Turns tightly packed RGBA8 pixels into BC1, BC3, BC4 or BC5 blocks. It reads 4x4 texel tiles in
/// row-major block order.
/// </summary>
internal static class Engine_BcEncoder
{
	internal static byte[] Encode(byte[] rgba, int width, int height,
		TexSurfaceFormat format)
	{
		// A zero size means the format has no encoder here, so nothing is allocated.
		int bytes = EncodedBytes(width, height, format);
		if (bytes == 0)
			return null;

		byte[] output = new byte[bytes];

		// Null also comes back when the pixel span is shorter than width*height*4.
		return EncodeInto(rgba, width, height, format, output, 0)
			? output : null;
	}

	internal static int EncodedBytes(int width, int height,
		TexSurfaceFormat format)
	{
		// Each axis is rounded up to whole 4x4 blocks, with at least one block. For example, BC1
		// at 10x3 gives 8*3*1 = 24 bytes, and a zero width still counts as one block.
		return BlockBytes(format)
			* Math.Max(1, (width + 3) / 4)
			* Math.Max(1, (height + 3) / 4);
	}

	/// <summary>
	/// Zero is the marker for an unsupported format. Both Encode and EncodeInto check for it.
	/// </summary>
	private static int BlockBytes(TexSurfaceFormat format) => format switch
	{
		TexSurfaceFormat.Bc1 or TexSurfaceFormat.Bc4 => 8,
		TexSurfaceFormat.Bc3 or TexSurfaceFormat.Bc5 => 16,
		_ => 0,
	};

	/// Encodes into <paramref name="output"/> starting at <paramref name="offset"/>.
	internal static bool EncodeInto(ReadOnlySpan<byte> rgba, int width, int height,
		TexSurfaceFormat format, byte[] output, int offset)
	{
		int blocksX = Math.Max(1, (width + 3) / 4);
		int blocksY = Math.Max(1, (height + 3) / 4);
		int blockBytes = BlockBytes(format);

		// Checks run before any write, so a false result leaves the output untouched.
		if (blockBytes == 0 || rgba.Length < width * height * 4
				|| output.Length - offset < blocksX * blocksY * blockBytes)
			return false;

		// Holds 16 texels at 4 bytes each, in row order.
		Span<byte> block = stackalloc byte[64];
		Span<byte> result = output.AsSpan(offset);
		int at = 0;

		for (int by = 0; by < blocksY; by++)
		{
			// Blocks are stored back to back, so the write position moves forward by exactly one
			// block size each time.
			for (int bx = 0; bx < blocksX; bx++, at += blockBytes)
			{
				GatherBlock(rgba, width, height, bx * 4, by * 4, block);

				switch (format)
				{
					case TexSurfaceFormat.Bc1:
						WriteBlock(result, at, Bc1Block(block));
						break;

					case TexSurfaceFormat.Bc4:
						// Only the red channel is encoded, using a 4-byte stride.
						WriteBlock(result, at, Bc4Block(block, 4));
						break;

					case TexSurfaceFormat.Bc3:
						// Alpha block first, then the colour block.
						WriteBlock(result, at, Bc4Block(block[3..], 4));
						WriteBlock(result, at + 8, Bc1Block(block));
						break;

					case TexSurfaceFormat.Bc5:
						// Red goes in the first half and green in the second. The [1..] slice
						// starts each stride on the green byte.
						WriteBlock(result, at, Bc4Block(block, 4));
						WriteBlock(result, at + 8, Bc4Block(block[1..], 4));
						break;
				}
			}
		}

		return true;
	}

	private static void WriteBlock(Span<byte> output, int at, ulong block)
	{
		// The 8-byte value is written in the machine's native byte order.
		MemoryMarshal.Write(output.Slice(at, 8), in block);
	}

	/// Pads the right/bottom edge by repeating the last texel.
	internal static void GatherBlock(ReadOnlySpan<byte> rgba, int width, int height,
		int originX, int originY, Span<byte> texels)
	{
		// Fast path for tiles that lie fully inside the image: four 16-byte row copies.
		if (originX + 4 <= width && originY + 4 <= height)
		{
			for (int row = 0; row < 4; row++)
			{
				rgba.Slice(((originY + row) * width + originX) * 4, 16)
					.CopyTo(texels.Slice(row * 16, 16));
			}
			return;
		}

		for (int row = 0; row < 4; row++)
		{
			// Edge tiles clamp the coordinates. With width 6 and originX 4, the columns read are
			// 4, 5, 5, 5.
			int y = Math.Min(height - 1, originY + row);

			for (int column = 0; column < 4; column++)
			{
				int x = Math.Min(width - 1, originX + column);
				rgba.Slice((y * width + x) * 4, 4)
					.CopyTo(texels.Slice(row * 16 + column * 4, 4));
			}
		}
	}

	// -- BC1 ------------------------------------------------------------------

	private static ulong Bc1Block(ReadOnlySpan<byte> texels)
	{
		// The endpoints are the per-channel bounding box of the tile, which can be a colour that
		// no texel has.
		int minR = 255, minG = 255, minB = 255;
		int maxR = 0, maxG = 0, maxB = 0;

		for (int texel = 0; texel < 16; texel++)
		{
			int r = texels[texel * 4], g = texels[texel * 4 + 1], b = texels[texel * 4 + 2];
			minR = Math.Min(minR, r); maxR = Math.Max(maxR, r);
			minG = Math.Min(minG, g); maxG = Math.Max(maxG, g);
			minB = Math.Min(minB, b); maxB = Math.Max(maxB, b);
		}

		ushort c0 = Pack565(maxR, maxG, maxB);
		ushort c1 = Pack565(minR, minG, minB);
		if (c0 < c1)
			(c0, c1) = (c1, c0);

		uint indices = 0;

		// When both endpoints are equal, the indices stay zero, so every texel decodes to c0.
		if (c0 != c1)
		{
			// The palette is built from the unpacked 565 values, the same colours a decoder would
			// produce.
			Unpack565(c0, out int r0, out int g0, out int b0);
			Unpack565(c1, out int r1, out int g1, out int b1);

			// The standard weighting (2/3, 1/3).
			indices = Bc1Indices(texels,
				Vector128.Create(r0, r1, (2 * r0 + r1) / 3, (r0 + 2 * r1) / 3),
				Vector128.Create(g0, g1, (2 * g0 + g1) / 3, (g0 + 2 * g1) / 3),
				Vector128.Create(b0, b1, (2 * b0 + b1) / 3, (b0 + 2 * b1) / 3));
		}

		// Layout: c0 in bits 0-15, c1 in bits 16-31, then 2-bit indices with texel 0 in the lowest
		// bits.
		return (ulong)c0 | ((ulong)c1 << 16) | ((ulong)indices << 32);
	}

	/// Nearest-palette choice, all four candidates in one vector operation.
	/// Ties keep the lowest index.
	internal static uint Bc1Indices(ReadOnlySpan<byte> texels,
		Vector128<int> paletteR, Vector128<int> paletteG, Vector128<int> paletteB)
	{
		uint indices = 0;

		for (int texel = 0; texel < 16; texel++)
		{
			Vector128<int> dr = Vector128.Create((int)texels[texel * 4]) - paletteR;
			Vector128<int> dg = Vector128.Create((int)texels[texel * 4 + 1]) - paletteG;
			Vector128<int> db = Vector128.Create((int)texels[texel * 4 + 2]) - paletteB;
			// The largest squared distance is 3*255*255 = 195075, which fits in an int lane.
			Vector128<int> dist = dr * dr + dg * dg + db * db;

			// A strict less-than keeps the earliest of equal entries.
			int best = 0;
			int bestDistance = dist.GetElement(0);

			if (dist.GetElement(1) < bestDistance) { bestDistance = dist.GetElement(1); best = 1; }
			if (dist.GetElement(2) < bestDistance) { bestDistance = dist.GetElement(2); best = 2; }
			if (dist.GetElement(3) < bestDistance) best = 3;

			// Texel i takes bits 2i and 2i+1.
			indices |= (uint)(best << (texel * 2));
		}

		return indices;
	}

	// -- BC4 ------------------------------------------------------------------

	/// Nearest palette index for every offset from the block minimum, one
	/// triangular row per range <c>max - min</c>.
	private static readonly byte[] Bc4Nearest = BuildBc4Nearest();

	/// One channel to an 8-byte block; <paramref name="step"/> is the byte
	/// stride between consecutive texels of that channel.
	internal static ulong Bc4Block(ReadOnlySpan<byte> values, int step)
	{
		int min = 255, max = 0;

		for (int texel = 0; texel < 16; texel++)
		{
			int value = values[texel * step];
			min = Math.Min(min, value);
			max = Math.Max(max, value);
		}

		// Putting max first and min second makes endpoint 0 larger than endpoint 1, which is the
		// eight-value mode.
		ulong header = (uint)max | ((ulong)(uint)min << 8);

		if (max == min)
			return header;

		int range = max - min;

		// The row for this range in the triangular table.
		ReadOnlySpan<byte> codes = Bc4Nearest.AsSpan(range * (range + 1) / 2, range + 1);

		ulong indices = 0;
		for (int texel = 0; texel < 16; texel++)
			indices |= (ulong)codes[values[texel * step] - min] << (texel * 3);

		return header | (indices << 16);
	}

	private static byte[] BuildBc4Nearest()
	{
		// 32896 entries: row r starts at r*(r+1)/2 and has r+1 entries, for r from 0 to 255.
		byte[] table = new byte[256 * 257 / 2];
		Span<int> palette = stackalloc int[8];

		for (int max = 1; max < 256; max++)
		{
			// The palette is built with min fixed at 0, because lookups index by offset from the
			// minimum. Entries 2-7 step down from max using truncating division.
			palette[0] = max;
			palette[1] = 0;

			for (int step = 1; step <= 6; step++)
				palette[step + 1] = (7 - step) * max / 7;

			int row = max * (max + 1) / 2;

			for (int target = 0; target <= max; target++)
			{
				int best = 0;
				int bestDistance = int.MaxValue;

				for (int entry = 0; entry < 8; entry++)
				{
					int distance = Math.Abs(target - palette[entry]);
					// The strict comparison keeps the lower entry on ties. For max 7 the palette
					// is 7,0,6,5,4,3,2,1, so target 4 maps to entry 4.
					if (distance < bestDistance) { bestDistance = distance; best = entry; }
				}

				table[row + target] = (byte)best;
			}
		}

		return table;
	}

	// -- Bit packing ----------------------------------------------------------

	private static ushort Pack565(int r, int g, int b)
	{
		// Low bits are dropped. For example, (255,128,0) packs to 0xFC00.
		return (ushort)((r >> 3) << 11 | (g >> 2) << 5 | (b >> 3));
	}

	private static void Unpack565(ushort value, out int r, out int g, out int b)
	{
		int r5 = (value >> 11) & 0x1F;
		int g6 = (value >> 5) & 0x3F;
		int b5 = value & 0x1F;

		// The top bits are repeated into the low bits, so 31 expands to 255 and 0 stays 0.
		r = (r5 << 3) | (r5 >> 2);
		g = (g6 << 2) | (g6 >> 4);
		b = (b5 << 3) | (b5 >> 2);
	}
}
