using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Peldelix.Core;

namespace Peldelix.Models;

/// <summary>
/// Repair passes for meshes the one-pass parser can't finish.
///
/// 1. All buffers empty: scan for "polymsh" carriers.
/// 2. Missing or empty buffers: scan for per-mesh markers, then try the
///    48-byte-stride foliage layout.
/// 3. Multi-instance exterior/interior models: collect every named carrier copy.
/// </summary>
public static class Engine_MdlReparse
{
	/// <summary>
	/// This is the byte size of one vertex in the alternative record, and the reader skips
	/// vertexCount * 20 bytes to reach the face block.
	/// </summary>
	private const int AltVertexStride = 20;

	/// <summary>Orchestrates the reparse passes in order for a parsed model.</summary>
	public static void Apply(byte[] data, MdlInfo info, string virtualPath)
	{
		if (info.IsStub)
		{
			return;
		}

		// This pass runs only when buffers exist and none has both counts. A model with no buffers
		// at all skips it.
		if (AllBuffersEmpty(info))
		{
			TryPolymshScan(data, info);
		}

		if (CountMissing(info) > 0)
		{
			TryMissingBuffers(data, info);
		}

		// CountMissing is recomputed because the previous pass may have filled buffers. The
		// foliage layout is only tried if some are still missing.
		if (CountMissing(info) > 0)
		{
			TryFoliage48(data, info);
		}

		// This pass runs whatever the earlier passes did and may replace all of their results.
		if (IsMultiInstanceTarget(virtualPath))
		{
			TryMultiInstance(data, info);
		}
	}

	/// <summary>
	/// True for models the active title lists as multi-instance whose path is an
	/// exterior.mdl or interior.mdl.
	/// </summary>
	private static bool IsMultiInstanceTarget(string virtualPath)
	{
		// Backslashes and letter case are normalized before both checks.
		string n = virtualPath.Replace('\\', '/').ToLowerInvariant();
		return Engine_TitleGame.Active.Props.IsMultiInstanceModel(n)
			&& (n.Contains("/exterior.mdl", System.StringComparison.Ordinal) || n.Contains("/interior.mdl", System.StringComparison.Ordinal));
	}

	private static int CountMissing(MdlInfo info)
	{
		int missing = 0;
		// A buffer with both counts zero still counts only once.
		if (info.MeshBuffers.Count < info.MeshCount)
		{
			missing += (int)info.MeshCount - info.MeshBuffers.Count;
		}

		foreach (var meshBuffer in info.MeshBuffers)
		{
			if (meshBuffer.VertexCount == 0 || meshBuffer.FaceCount == 0)
			{
				missing++;
			}
		}

		return missing;
	}

	private static bool AllBuffersEmpty(MdlInfo info)
	{
		if (info.MeshBuffers.Count == 0)
		{
			return false;
		}

		foreach (var mb in info.MeshBuffers)
		{
			if (mb.VertexCount > 0 && mb.FaceCount > 0)
			{
				return false;
			}
		}

		return true;
	}

	public static bool TryMissingBuffers(byte[] data, MdlInfo info)
	{
		if (info.MeshCount == 0)
		{
			return false;
		}

		// Buffers are padded first so that MeshBuffers[mi] is valid. The padding stays even when
		// no record is found.
		while (info.MeshBuffers.Count < info.MeshCount)
		{
			info.MeshBuffers.Add(new MdlMeshBuffer { MeshIndex = (uint)info.MeshBuffers.Count });
		}

		var reader = new MdlReader(data);
		bool foundAny = false;
		for (uint mi = 0; mi < info.MeshCount; mi++)
		{
			// Only buffers without vertices are retried. One with vertices but zero faces is left
			// as it is.
			if (info.MeshBuffers[(int)mi].VertexCount > 0)
			{
				continue;
			}

			// Scan for a "00 01" marker followed by the big-endian mesh index.
			for (int i = 1; i + 9 < data.Length; i++)
			{
				if (data[i] != 0x01 || data[i - 1] != 0x00)
				{
					continue;
				}

				uint mid = Read32(data, i + 1);
				if (mid != mi)
				{
					continue;
				}

				// The marker must be preceded by a printable name of at least 3 chars.
				int nameEnd = i - 1;
				int nameBegin = nameEnd;
				while (nameBegin > 0 && data[nameBegin - 1] >= 0x20 && data[nameBegin - 1] < 0x7F)
				{
					nameBegin--;
				}

				if (nameEnd - nameBegin < 3)
				{
					continue;
				}

				// The record header starts 9 bytes past the marker.
				int headerAt = i + 9;
				if (headerAt + 12 > data.Length)
				{
					continue;
				}

				reader.Position = headerAt;
				if (TryReadAltRecord(reader, checkSomeCount: true, out var mb))
				{
					mb.MeshIndex = mi;
					info.MeshBuffers[(int)mi] = mb;
					foundAny = true;
					// The first occurrence whose record parses wins.
					break;
				}
			}
		}

		return foundAny;
	}

	/// <summary>
	/// Scans for "polymsh\0" followed by a 01 byte, skips two words and reads an
	/// alternative record after each hit, then assigns the records to
	/// <c>MeshBuffers</c> in mesh order.
	/// </summary>
	public static bool TryPolymshScan(byte[] data, MdlInfo info)
	{
		if (data.Length < 16)
		{
			return false;
		}

		// "polymsh\0" followed by 01.
		ReadOnlySpan<byte> magic = stackalloc byte[] { 0x70, 0x6F, 0x6C, 0x79, 0x6D, 0x73, 0x68, 0x00, 0x01 };
		var buffers = new List<MdlMeshBuffer>();
		var reader = new MdlReader(data);

		for (int i = 0; i + magic.Length <= data.Length; i++)
		{
			if (!data.AsSpan(i, magic.Length).SequenceEqual(magic))
			{
				continue;
			}

			reader.Position = i + magic.Length;
			if (!reader.U32(out _)) // first skipped word
			{
				continue;
			}

			if (!reader.U32(out _)) // second skipped word
			{
				continue;
			}

			if (!TryReadAltRecord(reader, checkSomeCount: false, out var mb))
			{
				continue;
			}

			mb.MeshIndex = (uint)buffers.Count;
			buffers.Add(mb);
			// The scan resumes just past the vertex block the record walked over. The -1 offsets
			// the loop increment.
			i = reader.Position - 1;
		}

		if (buffers.Count == 0)
		{
			return false;
		}

		// Records are assigned in file order. Extras beyond Meshes.Count are dropped, and a
		// shortfall is padded with empty buffers.
		info.MeshBuffers.Clear();
		for (int i = 0; i < info.Meshes.Count; i++)
		{
			if (i < buffers.Count)
			{
				var mb = buffers[i];
				mb.MeshIndex = (uint)i;
				info.MeshBuffers.Add(mb);
			}
			else
			{
				info.MeshBuffers.Add(new MdlMeshBuffer { MeshIndex = (uint)i });
			}
		}

		// MeshCount is only ever raised here, never lowered.
		if (info.MeshCount == 0 || info.MeshCount < info.Meshes.Count)
		{
			info.MeshCount = (uint)info.Meshes.Count;
		}

		return true;
	}

	/// <summary>
	/// Foliage layout for single-mesh models: a UInt16 tag, then big-endian
	/// UInt32 region, an unused word, face count and vertex count, followed by
	/// 48-byte vertices and UInt16 indices that end within 16 bytes of the blob.
	/// </summary>
	public static bool TryFoliage48(byte[] data, MdlInfo info)
	{
		if (info.MeshCount != 1)
		{
			return false;
		}

		// Pass 0 requires tag 0. Pass 1 accepts tags up to 255 but requires region 0.
		for (int magicOffset = 0; magicOffset < 2; magicOffset++)
		{
			var reader = new MdlReader(data);
			for (int i = 0; i + 0x12 <= data.Length; i++)
			{
				reader.Position = i;
				if (!reader.U16(out ushort newPath))
				{
					// Any later i is closer to the end and would fail too, so the pass stops here.
					break;
				}

				if (magicOffset == 0 ? newPath != 0 : newPath > 255)
				{
					continue;
				}

				if (!reader.U32(out uint region) ||
					!reader.U32(out _) ||
					!reader.U32(out uint swappedFaceCount) ||
					!reader.U32(out uint swappedVertexCount))
				{
					break;
				}

				if (magicOffset == 1 && region != 0)
				{
					continue;
				}

				if (swappedVertexCount == 0 || swappedVertexCount > 100_000 ||
					swappedFaceCount == 0 || swappedFaceCount > 100_000)
				{
					continue;
				}

				// Each face entry is a UInt16, so 100 vertices and 300 entries take 4800 + 600 =
				// 5400 bytes. That block must end no more than 16 bytes before the blob end.
				long stride = swappedVertexCount * 48L + swappedFaceCount * 2L;
				long remaining = data.Length - (reader.Position + stride);
				if (reader.Position + stride > data.Length || remaining > 16)
				{
					continue;
				}

				info.MeshBuffers.Clear();
				info.MeshBuffers.Add(new MdlMeshBuffer
				{
					VertexCount = swappedVertexCount,
					VertexOffset = reader.Position,
					FaceCount = swappedFaceCount,
					FaceOffset = reader.Position + (int)swappedVertexCount * 48,
					MeshIndex = 0,
					IsFoliagePath = true,
					FoliageVertexStride = 48,
				});
				// The first match wins and replaces any existing buffer.
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Collects every printable name followed by a "00 01" marker, a plausible
	/// count and an owning mesh index, picks the name seen most often and reads
	/// an alternative record after each of its occurrences. When that yields more
	/// buffers than the parse found, buffers and meshes are replaced with one
	/// entry per occurrence, each mesh taken from its owning index.
	/// </summary>
	public static bool TryMultiInstance(byte[] data, MdlInfo info)
	{
		if (info.MeshCount == 0 || info.Meshes.Count == 0 || data.Length < 32)
		{
			return false;
		}

		var byName = new Dictionary<string, List<int>>(StringComparer.Ordinal);
		for (int i = 1; i + 16 < data.Length; i++)
		{
			// A marker is 00 01, then a count of at most 100000 at i+2 and an owner index below
			// MeshCount at i+6. The i + 16 bound keeps both reads in range.
			if (data[i] != 0x00 || data[i + 1] != 0x01 || Read32(data, i + 2) > 100000 || Read32(data, i + 6) >= info.MeshCount)
			{
				continue;
			}

			int begin = i;
			while (begin > 0 && data[begin - 1] is >= 0x20 and < 0x7F)
			{
				begin--;
			}

			int len = i - begin;
			if (len is < 3 or > 64)
			{
				continue;
			}

			string key = Encoding.ASCII.GetString(data, begin, len);
			if (!byName.TryGetValue(key, out var ats))
			{
				byName[key] = ats = new List<int>();
			}

			ats.Add(begin);
		}

		string best = string.Empty;
		var bestAts = new List<int>();
		foreach (var kv in byName)
		{
			// With strictly greater, a name with an equal count never displaces the one already
			// chosen.
			if (kv.Value.Count > bestAts.Count)
			{
				bestAts = kv.Value;
				best = kv.Key;
			}
		}

		// The rebuild goes ahead only if this name occurs more often than there are buffers
		// already.
		if (bestAts.Count <= info.MeshBuffers.Count)
		{
			return false;
		}

		bestAts.Sort();
		var oldMeshes = new List<MdlMesh>(info.Meshes);
		var buffers = new List<MdlMeshBuffer>();
		var meshes = new List<MdlMesh>();
		var reader = new MdlReader(data);
		foreach (int at in bestAts)
		{
			// After the name come 00 01, the count, and the owner index, with the record starting
			// 10 bytes in.
			int bodyAt = at + best.Length;
			if (bodyAt + 10 > data.Length || data[bodyAt] != 0x00 || data[bodyAt + 1] != 0x01)
			{
				continue;
			}

			uint ownerMesh = Read32(data, bodyAt + 6);
			// The owner is checked against the old mesh list because it indexes that list
			// directly.
			if (ownerMesh >= oldMeshes.Count)
			{
				continue;
			}

			reader.Position = bodyAt + 10;
			if (!TryReadAltRecord(reader, checkSomeCount: false, out var mb))
			{
				continue;
			}

			mb.MeshIndex = (uint)buffers.Count;
			buffers.Add(mb);
			// Several buffers can share one MdlMesh object.
			meshes.Add(oldMeshes[(int)ownerMesh]);
		}

		// Results replace the parse only when more buffers were read than existed before.
		if (buffers.Count <= info.MeshBuffers.Count)
		{
			return false;
		}

		info.MeshBuffers.Clear();
		info.MeshBuffers.AddRange(buffers);
		info.Meshes.Clear();
		info.Meshes.AddRange(meshes);
		info.MeshCount = (uint)info.Meshes.Count;
		return true;
	}

	private static bool TryReadAltRecord(MdlReader r, bool checkSomeCount, out MdlMeshBuffer buffer)
	{
		buffer = null!;
		if (!r.U32(out uint someCount)) return false;
		if (!r.U32(out uint faceCountCand)) return false;
		if (!r.U32(out uint vertexCountCand)) return false;
		// Both counts must lie in 1..65534. someCount is bounded only when checkSomeCount is set.
		if (vertexCountCand == 0 || vertexCountCand >= 65535) return false;
		if (faceCountCand == 0 || faceCountCand >= 65535) return false;
		if (checkSomeCount && someCount >= 65535) return false;

		// These 40 bytes between the counts and the group data are not read.
		if (!r.Skip(40)) return false;

		if (!r.U32(out uint first)) return false;
		if (!r.U32(out uint second)) return false;

		uint faceGroupCount;
		// If the second word is all ones and the first is below 256, the first is a group count.
		// The reader rewinds 4 so the divider scan finds that word at once. Otherwise there is one
		// group.
		if (second == 0xFFFF_FFFF && first < 256)
		{
			r.Position -= 4;
			faceGroupCount = first;
		}
		else
		{
			faceGroupCount = 1;
		}

		// Scan up to 1KB for the 0xFF_FF_FF_FF divider.
		bool foundDivider = false;
		// Length - 4 keeps r[i + 3] in range, and the scan covers at most 1024 bytes past the
		// start.
		int scanEnd = Math.Min(r.Length - 4, r.Position + 1024);
		for (int i = r.Position; i <= scanEnd; i++)
		{
			uint v = (uint)((r[i] << 24) | (r[i + 1] << 16) | (r[i + 2] << 8) | r[i + 3]);
			if (v == 0xFFFF_FFFF)
			{
				r.Position = i;
				foundDivider = true;
				break;
			}
		}

		if (!foundDivider) return false;

		var buf = new MdlMeshBuffer
		{
			VertexCount = vertexCountCand,
			FaceCount = faceCountCand,
			IsAltPath = true,
		};

		// Each group is 41 bytes: region, packed material (low byte kept), one byte, face count,
		// start index, and six floats.
		for (uint k = 0; k < faceGroupCount; k++)
		{
			if (!r.U32(out uint region)) return false;
			if (!r.U32(out uint matPacked)) return false;
			if (!r.U8(out _)) return false;
			if (!r.U32(out uint subMeshFaceCount)) return false;
			if (!r.U32(out uint subMeshStart)) return false;
			for (int j = 0; j < 6; j++)
			{
				if (!r.F32(out _)) return false;
			}

			buf.SubMeshes.Add(new MdlSubMesh
			{
				RegionIndex = region,
				MaterialIndex = (byte)(matPacked & 0xFF),
				FaceCount = subMeshFaceCount,
				StartIndex = subMeshStart,
			});
		}

		buf.VertexOffset = r.Position;
		// The product is computed as long so a large vertex count cannot overflow int.
		if (r.Position + vertexCountCand * (long)AltVertexStride > r.Length) return false;
		if (!r.Skip((int)vertexCountCand * AltVertexStride)) return false;
		buf.FaceOffset = r.Position;
		// The face block is only checked for length. The reader stays at FaceOffset, and
		// TryPolymshScan resumes from there.
		if (r.Position + faceCountCand * 2L > r.Length) return false;

		buffer = buf;
		return true;
	}

	private static uint Read32(byte[] data, int at) =>
		((uint)data[at] << 24) | ((uint)data[at + 1] << 16) | ((uint)data[at + 2] << 8) | data[at + 3];
}
