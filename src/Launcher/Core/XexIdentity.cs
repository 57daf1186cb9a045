/*
 * Parses the fixed header of a XEX2 image to pull out the fields used to tell pressings and
 * patches apart. TryRead checks the magic and reads the security block offset and optional header
 * count. It copies the media ID, image digest and file key from the security block, then walks the
 * key/value table for execution info, file format info and delta descriptor entries. Each read is
 * bounds-checked against the supplied bytes, which may be only the file's head, so data beyond
 * them gives an error or, for optional fields, stays empty.
 */
using System;

namespace Peldelix.Launcher.Core;

/// <summary>
/// What identifies a XEX2 executable or patch: its title, media ID, versions and digests.
/// </summary>
public sealed class XexIdentity
{
	/// <summary>
	/// The optional header table starts at byte 24, after the magic and the words at offsets 16 and
	/// 20 that TryRead reads.
	/// </summary>
	private const int OptionalHeaderTableOffset = 24;
	private const uint KeyExecutionInfo = 0x00040006;
	private const uint KeyDeltaPatchDescriptor = 0x000005FF;
	private const uint KeyFileFormatInfo = 0x000003FF;
	private const int SecurityImageDigestOffset = 0x114;
	private const int SecurityMediaIdOffset = 0x140;
	private const int SecurityFileKeyOffset = 0x150;
	private const int MediaIdLength = 16;
	private const int DigestLength = 20;
	private const int FileKeyLength = 16;

	public bool IsPatch;
	public uint TitleId;
	public uint Version;
	public uint SourceVersion;
	/// <summary>
	/// Defaults to 16 zero bytes until TryRead copies the real ID in.
	/// </summary>
	public byte[] MediaId = new byte[MediaIdLength];
	public byte[] ImageDigest = Array.Empty<byte>();
	public byte[] FileKey = Array.Empty<byte>();
	public byte[] DeltaDigest = Array.Empty<byte>();

	/// <summary>
	/// The last four media ID bytes read big-endian; bytes 12 to 15 of 12 34 56 78 give 0x12345678.
	/// </summary>
	public uint ShortMediaId => ((uint)MediaId[12] << 24) | ((uint)MediaId[13] << 16) | ((uint)MediaId[14] << 8) | MediaId[15];

	public string ShortMediaIdText => ShortMediaId.ToString("X8");

	public string VersionText => FormatVersion(Version);

	public string SourceVersionText => FormatVersion(SourceVersion);

	public static string FormatVersion(uint version)
	{
		return $"{version >> 28}.{(version >> 24) & 0xF}.{(version >> 8) & 0xFFFF}.{version & 0xFF}";
	}

	public bool SamePressingAs(XexIdentity other)
	{
		// Two identities count as the same pressing only when all 16 media ID bytes are equal.
		return MediaId.AsSpan().SequenceEqual(other.MediaId);
	}

	public static bool IsXex2(ReadOnlySpan<byte> head)
	{
		return head.Length >= 4 && head[0] == (byte)'X' && head[1] == (byte)'E' && head[2] == (byte)'X' && head[3] == (byte)'2';
	}

	public static bool TryRead(ReadOnlySpan<byte> image, out XexIdentity identity, out string error)
	{
		identity = new XexIdentity();
		error = string.Empty;

		if (!IsXex2(image))
		{
			error = "The file is not a XEX2 image.";
			return false;
		}

		if (image.Length < OptionalHeaderTableOffset)
		{
			error = "The XEX header is truncated.";
			return false;
		}

		// The header is big-endian: the security block offset sits at byte 16 and the optional
		// header count at byte 20.
		uint securityOffset = ReadUInt32BE(image, 16);
		uint headerCount = ReadUInt32BE(image, 20);
		if (headerCount > 256)
		{
			error = "The XEX header count is implausible.";
			return false;
		}

		// This one bound also covers the image digest at 0x114, because it ends before the media
		// ID at 0x140.
		if (securityOffset + SecurityMediaIdOffset + MediaIdLength > image.Length)
		{
			error = "The XEX security block is beyond the bytes read.";
			return false;
		}

		image.Slice((int)securityOffset + SecurityMediaIdOffset, MediaIdLength).CopyTo(identity.MediaId);
		identity.ImageDigest = image.Slice((int)securityOffset + SecurityImageDigestOffset, DigestLength).ToArray();
		// The file key is optional and stays empty when it lies past the supplied bytes.
		if (securityOffset + SecurityFileKeyOffset + FileKeyLength <= image.Length)
		{
			identity.FileKey = image.Slice((int)securityOffset + SecurityFileKeyOffset, FileKeyLength).ToArray();
		}

		uint fileFormatOffset = 0;
		bool hasExecutionInfo = false;
		bool isPatch = false;
		for (uint index = 0; index < headerCount; index++)
		{
			// Each table entry is 8 bytes: a 4-byte key followed by a 4-byte value, here an offset
			// into the image.
			int entry = OptionalHeaderTableOffset + (int)index * 8;
			if (entry + 8 > image.Length)
			{
				error = "The XEX optional header table is truncated.";
				return false;
			}

			uint key = ReadUInt32BE(image, entry);
			uint value = ReadUInt32BE(image, entry + 4);
			if (key == KeyExecutionInfo)
			{
				// The title ID is read at offset 12 within execution info, so 16 bytes from the
				// entry's offset must be present.
				if (value + 16 > image.Length)
				{
					error = "The XEX execution info is beyond the bytes read.";
					return false;
				}
				identity.Version = ReadUInt32BE(image, (int)value + 4);
				// Non-patches get a source version equal to their version. A delta descriptor,
				// earlier or later in the table, sets the source version of a patch.
				if (!isPatch)
				{
					identity.SourceVersion = identity.Version;
				}
				identity.TitleId = ReadUInt32BE(image, (int)value + 12);
				hasExecutionInfo = true;
			}
			else if (key == KeyFileFormatInfo)
			{
				fileFormatOffset = value;
			}
			else if (key == KeyDeltaPatchDescriptor)
			{
				if (value + 12 > image.Length)
				{
					error = "The XEX delta descriptor is beyond the bytes read.";
					return false;
				}
				// A delta descriptor marks the image as a patch, giving the version it produces at
				// offset 4 and the version it starts from at offset 8.
				identity.Version = ReadUInt32BE(image, (int)value + 4);
				identity.SourceVersion = ReadUInt32BE(image, (int)value + 8);
				isPatch = true;
			}
		}

		identity.IsPatch = isPatch;
		// The delta digest is the 20 bytes at 16 past the file format info offset, and is taken
		// only for patches when those bytes are all present; otherwise it stays empty.
		if (isPatch && fileFormatOffset != 0 && fileFormatOffset + 16 + DigestLength <= image.Length)
		{
			identity.DeltaDigest = image.Slice((int)fileFormatOffset + 16, DigestLength).ToArray();
		}

		// A base executable must have execution info; a patch may pass without it, and its TitleId
		// then stays 0.
		if (!isPatch && !hasExecutionInfo)
		{
			error = "The XEX carries neither execution info nor a delta descriptor.";
			return false;
		}

		return true;
	}

	private static uint ReadUInt32BE(ReadOnlySpan<byte> data, int at)
	{
		// There is no bounds check here; each caller checks the range before reading.
		return ((uint)data[at] << 24) | ((uint)data[at + 1] << 16) | ((uint)data[at + 2] << 8) | data[at + 3];
	}
}
