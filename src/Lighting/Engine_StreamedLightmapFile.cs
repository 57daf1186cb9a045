using System;
using System.Collections.Generic;
using System.IO.Compression;
using Peldelix.Textures;

namespace Peldelix.Lighting {
	/**
	 * A .peldelix_lightmaps container read in its streamed form and converted to its
	 * resident form. Each entry's slot is either a zlib compressed top level inside the
	 * mip chains, or a 32x32 thumbnail cut out of one of the thumbnail pages.
	 */
	public static class Engine_StreamedLightmapFile {
		public const string Magic = "F3LM";
		public const uint Version = 0x0C;
		const int BuildNameBytes = 128;
		const int ThumbnailTexels = 32;
		const int MinimumLevelBytes = 8192;
		const uint MaximumLevels = 6;
		/// <summary>
		/// Bytes per entry with both start lists empty: 8+4+4+4+4+4+6+8+4+4 = 50. It lets an
		/// impossible entry count be rejected before the table is allocated.
		/// </summary>
		const int MinimumEntryBytes = 8 + 4 + 4 + 4 + 4 + 4 + 6 + 2 * 4 + 4 + 4;
		const int ResidentCodecId = 13;
		const int RawSurfaceFlag = 0x2;

		sealed class Entry {
			public ulong Key;
			public uint Mips;
			public readonly uint[] Offset = new uint[2];
			public readonly uint[] Size = new uint[2];
			public readonly byte[] Thumbnail = new byte[6];
			public readonly uint[][] Starts = new uint[2][];
		}

		/**
		 * Whether bytes open with the container magic followed by a zero byte.
		 */
		public static bool IsStreamed(byte[] bytes) {
			return bytes.Length >= Magic.Length + 1
					&& bytes[0] == (byte)'F' && bytes[1] == (byte)'3'
					&& bytes[2] == (byte)'L' && bytes[3] == (byte)'M'
					&& bytes[4] == 0;
		}

		/**
		 * Read a container in its streamed form and convert it to its resident form.
		 * The second slot of an entry is only converted when its offset is set.
		 */
		public static bool TryParse(byte[] bytes, out LightmapContainer container, out string error) {
			container = new LightmapContainer();
			error = string.Empty;
			BeReader r = new BeReader(bytes);
			byte endian;
			if (!r.MatchAscii(Magic) || !r.U8(out endian) || endian != 0) {
				error = "magic mismatch (expected \"" + Magic + "\")";
				return false;
			}
			uint version;
			if (!r.U32(out version) || version != Version) {
				error = "unsupported version (accepts " + Version + ")";
				return false;
			}
			uint builtCl, entries, pages;
			byte hasSecond;
			if (!r.U32(out builtCl) || !r.U8(out hasSecond) || !r.Skip(BuildNameBytes)) {
				error = "truncated header";
				return false;
			}
			container.Version     = version;
			container.BuiltChangelist = builtCl;
			container.SharedKeyTable  = true;
			// The product is taken as long so that a count near uint.MaxValue times 50 cannot
			// overflow. The check runs before the table is allocated.
			if (!r.U32(out entries) || !r.U32(out pages) || !r.U8(out hasSecond) || (long)entries * MinimumEntryBytes > bytes.Length - r.Position) {
				error = "truncated reading entry and page counts";
				return false;
			}
			Entry[] table = new Entry[entries];
			for (uint i = 0; i < entries; i++) {
				Entry e = new Entry();
				if (!r.U64(out e.Key) || !r.U32(out e.Mips)
						|| !r.U32(out e.Offset[0])
						|| !r.U32(out e.Size[0])
						|| !r.U32(out e.Offset[1])
						|| !r.U32(out e.Size[1])) {
					error = "truncated entry " + i;
					return false;
				}
				for (int t = 0; t < e.Thumbnail.Length; t++) r.U8(out e.Thumbnail[t]);
				// one start list per slot
				for (int s = 0; s < 2; s++) {
					uint starts;
					if (!r.U32(out starts) || !r.U32Array(starts, out e.Starts[s])) {
						error = "truncated entry " + i + " start list " + s;
						return false;
					}
				}
				uint zero;
				if (!r.U32(out zero) || !r.U32(out zero)) {
					error = "truncated entry " + i + " tail";
					return false;
				}
				table[i] = e;
			}
			uint blob;
			// Each page record takes 12 bytes, a size and two discarded words. The page count is
			// checked against the bytes left before any array is sized from it.
			if (!r.U32(out blob) || (long)pages * 12 > bytes.Length - r.Position) {
				error = "truncated reading blob size";
				return false;
			}
			uint[] pageSize = new uint[pages];
			for (uint i = 0; i < pages; i++) {
				uint zero;
				if (!r.U32(out pageSize[i]) || !r.U32(out zero) || !r.U32(out zero)) {
					error = "truncated page " + i + " size";
					return false;
				}
			}
			// the mip chains follow the page table
			int blobBase = r.Position;
			if (!r.Skip(blob)) {
				error = "truncated mip chains";
				return false;
			}
			// the thumbnail pages follow the mip chains
			byte[][] residentPages = new byte[pages][];
			for (uint i = 0; i < pages; i++) {
				if (!r.Bytes(pageSize[i], out residentPages[i])) {
					error = "truncated thumbnail page " + i;
					return false;
				}
			}
			// one resident map per slot, a count followed by a keyed texture for each
			for (int s = 0; s < 2; s++) {
				// The resident maps are filled before the entries are converted, so a converted
				// slot replaces any resident texture with the same key.
				Dictionary<ulong, byte[]> map = s == 0 ? container.ObjectLightmapBlobs : container.ObjectSecondLightmapBlobs;
				uint textures;
				if (!r.U32(out textures)) {
					error = "truncated resident map " + s + " count";
					return false;
				}
				for (uint i = 0; i < textures; i++) {
					ulong key;
					uint size;
					byte[] texture;
					if (!r.U64(out key) || !r.U32(out size) || !r.Bytes(size, out texture)) {
						error = "truncated resident map " + s + " texture " + i;
						return false;
					}
					map[key] = texture;
				}
			}
			// pages are untiled only when a thumbnail is first read off them
			byte[][] untiledPages = new byte[pages][];
			foreach (Entry e in table) {
				for (int s = 0; s < 2; s++) {
					// Slot 0 is always converted. Slot 1 is converted only when its offset is
					// nonzero.
					if (s == 1 && e.Offset[1] == 0) continue; // a slot with no level data
					// A nonzero chain size means the slot has a compressed top level. A zero size
					// sends it to a thumbnail page instead.
					byte[] level = e.Size[s] > 0
							? TopLevel(bytes, blobBase, blob, e, s, out error)
							: Thumbnail(residentPages, untiledPages, e, s, out error);
					if (level == null) {
						error = "entry " + e.Key.ToString("X16") + " slot " + s + ": " + error;
						return false;
					}
					if (s == 0) container.ObjectLightmapBlobs[e.Key] = level;
					else        container.ObjectSecondLightmapBlobs[e.Key] = level;
				}
			}
			return true;
		}

		/**
		 * A slot's top level, inflated from the zlib data the last entry of the slot's
		 * start list points at within its chain.
		 */
		static byte[] TopLevel(byte[] bytes, int blobBase, uint blobSize, Entry entry, int slot, out string error) {
			error = string.Empty;
			uint[] start = entry.Starts[slot];
			// The top level is the last start, so the start list must hold exactly one start per
			// level, with 1 to 6 levels.
			if (entry.Mips < 1 || entry.Mips > MaximumLevels || start.Length != entry.Mips) {
				error = entry.Mips + " level(s) with " + start.Length + " start(s)";
				return null;
			}
			uint blobOffset = entry.Offset[slot];
			uint chainSize  = entry.Size[slot];
			// the top level is a big-endian length followed by its zlib data
			uint levelStart = start[entry.Mips - 1];
			// This is summed as ulong so that offsets near uint.MaxValue cannot wrap past the
			// bound. The 4 bytes cover the length prefix.
			if ((ulong)blobOffset + chainSize > blobSize || levelStart + 4UL > chainSize) {
				error = "chain " + blobOffset + "+" + chainSize + " (top at " + levelStart + ") outside " + blobSize + " bytes";
				return null;
			}
			int chain = blobBase + (int)blobOffset + (int)levelStart;
			uint zChunk = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(chain, 4));
			if (levelStart + 4UL + zChunk > chainSize) {
				error = "top level of " + zChunk + " bytes overruns its chain";
				return null;
			}
			// the level is inflated to the size its dimension needs, but never less than
			// the minimum level size
			int dim = ThumbnailTexels << (int)entry.Mips - 1;
			// DXT1 takes half a byte per texel, so 128x128 needs 8192 bytes. Smaller levels must
			// still inflate to 8192 or be rejected. Extra inflated data is never read.
			byte[] full = new byte[System.Math.Max(MinimumLevelBytes, dim * dim / 2)];
			try {
			using (ZLibStream z = new ZLibStream(new System.IO.MemoryStream(bytes, chain + 4, (int)zChunk, false), CompressionMode.Decompress)) {
				int filled = 0;
				// Read may return fewer bytes than asked, so it is repeated. Zero means the stream
				// ended short.
				while (filled < full.Length) {
					int got = z.Read(full, filled, full.Length - filled);
					if (got == 0) {
						error = "top level inflates to " + filled + " of " + full.Length + " bytes";
						return null;
					}
					filled += got;
				}
				return RawDxt1(dim, full);
			}
			} catch (System.IO.InvalidDataException) {
				error = "top level is not valid zlib data";
				return null;
			}
		}

		/**
		 * The 32x32 level of the slot, cut out of a raw DXT1 thumbnail page at the block
		 * position the entry's thumbnail bytes give.
		 */
		static byte[] Thumbnail(byte[][] pages, byte[][] untiledPages, Entry entry, int slot, out string error) {
			error = string.Empty;
			// There are three thumbnail bytes per slot: the column and row in 32-texel steps, then
			// the page index.
			int tx = entry.Thumbnail[slot * 3];
			int ty = entry.Thumbnail[slot * 3 + 1];
			int page = entry.Thumbnail[slot * 3 + 2];
			TexHeader hdr;
			string whyNot;
			// 0x23 is the same format value RawDxt1 writes at offset 28.
			if (page >= pages.Length || !TexHeader.TryParse(pages[page], out hdr, out whyNot) || !hdr.IsRaw || hdr.PixelFormat != 0x23
					|| (tx + 1) * ThumbnailTexels > hdr.Width || (ty + 1) * ThumbnailTexels > hdr.Height) {
				error = "thumbnail (" + tx + "," + ty + ") on page " + page + " of " + pages.Length;
				return null;
			}
			byte[] untiled = untiledPages[page];
			// Each page is untiled at most once and shared by every thumbnail cut from it.
			if (untiled == null) {
				int zChunk = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(pages[page].AsSpan(hdr.HeaderSize, 4));
				int data = pages[page].Length - hdr.HeaderSize - 4;
				// The stored length is clamped to the bytes present, so a bad length cannot read
				// past the page. DXT1 blocks are 8 bytes.
				untiled = Engine_Xbox360Tiling.Untile(pages[page].AsSpan(hdr.HeaderSize + 4, System.Math.Clamp(zChunk, 0, data)), hdr.BlocksWide, hdr.BlocksHigh, 8);
				untiledPages[page] = untiled;
			}
			// 32/4 blocks square times 8 bytes gives 512 bytes.
			byte[] strip = new byte[ThumbnailTexels / 4 * ThumbnailTexels / 4 * 8];
			for (int i = 0; i < 8; i++) {
				// Each of the 8 block rows copies 8 blocks of 8 bytes, starting at block row
				// ty*8+i and block column tx*8.
				System.Buffer.BlockCopy(untiled, ((ty * 8 + i) * hdr.BlocksWide + tx * 8) * 8, strip, i * 8 * 8, 64);
			}
			return RawDxt1(ThumbnailTexels, Engine_Xbox360Tiling.Tile(strip, 8, 8, 8));
		}

		/**
		 * A DXT1 level wrapped behind a 92 byte header and its big-endian length.
		 */
		static byte[] RawDxt1(int dim, byte[] tiled) {
			// This holds a 92 byte header, then a 4 byte big-endian length, then the level. Header
			// fields that are not written stay zero.
			byte[] raw = new byte[92 + 4 + tiled.Length];
			System.Span<byte> a = raw;
			System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(a.Slice(0), 0xABCBBBF3u);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(4), 4);
			// This size counts the length prefix as well as the level.
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(8), 4 + tiled.Length);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(16), RawSurfaceFlag);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(20), dim);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(24), dim);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(28), 35);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(32), ResidentCodecId);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(40), 1);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(44), 92);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(a.Slice(92), tiled.Length);
			System.Buffer.BlockCopy(tiled, 0, raw, 92 + 4, tiled.Length);
			return raw;
		}
	}
}
