using System;
using System.Collections.Generic;
using System.Text;

namespace Peldelix.Animations;

/// <summary>Parses the header, skeleton, events and body prefix of a .csa animation file.</summary>
public static class Engine_CsaFile
{
    public const string Extension = ".csa";
    public const int MagicLength = 8;
    public const ushort ExpectedVersion = 8;
    public const int BodyPrefixBytes = 10;

    /// <summary>The byte a body starts with.</summary>
    public const byte BodyMarker = 0xAD;

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AnimFile");

    public sealed class Bone
    {
        public uint NameHash { get; set; }
        public int Parent { get; set; } = -1;
    }

    public sealed class Event
    {
        /// <summary>Where in the clip the event lands.</summary>
        public float Time { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public sealed class Clip
    {
        /// <summary>Frames per second.</summary>
        public float Fps { get; set; }

        /// <summary>Frames in the clip, as the header states it.</summary>
        public int FrameCount { get; set; }

        /// <summary>Offset of the body's marker byte.</summary>
        public int BodyOffset { get; set; }

        /// <summary>The body's fourth byte.</summary>
        public int FrameIndexBits { get; set; }

        /// <summary>The body's second byte.</summary>
        public byte RootByte { get; set; }

        /// <summary>The four bytes of the body prefix after the frame count.</summary>
        public byte[] SpecialBones { get; set; } = new byte[4];

        public List<(uint LodTime, uint Frame)> Tiers { get; } = new();

        /// <summary>Offset of the bitstream, right after the body prefix.</summary>
        public int BitstreamOffset => BodyOffset + BodyPrefixBytes;

        /// <summary>Bones in the skeleton section, in file order.</summary>
        public List<Bone> Bones { get; } = new();

        /// <summary>Every event in the event block.</summary>
        public List<Event> Events { get; } = new();

        /// <summary>Seconds from the first frame to the last.</summary>
        public float DurationSeconds => Fps > 0f && FrameCount > 1 ? (FrameCount - 1) / Fps : 0f;
    }

    /// <summary>Whether the format's header text stands at the offset.</summary>
    public static bool HasMagic(byte[] bytes, int offset = 0) =>
        bytes != null && offset >= 0 && offset + MagicLength <= bytes.Length
        && bytes[offset..(offset + MagicLength)]
            .AsSpan().SequenceEqual(Magic.AsSpan());

    /// <summary>
    /// A null buffer passes length 0 and fails as "no data".
    /// </summary>
    public static bool TryParse(byte[] bytes, out Clip clip, out string error) =>
        TryParse(bytes, 0, bytes?.Length ?? 0, out clip, out error);

    /// <summary>Parses a file packed into a larger buffer, its offsets relative to the buffer.</summary>
    public static bool TryParse(byte[] bytes, int offset, int length, out Clip clip, out string error)
    {
        clip = new Clip();
        error = string.Empty;
        if (bytes == null || offset < 0 || length < 0 || offset + length > bytes.Length)
        {
            error = "no data";
            return false;
        }

        var reader = new Engine_AnimReader(bytes) { Position = offset };
        int end = offset + length;
        if (!HasMagic(bytes, offset))
        {
            error = "not an AnimFile";
            return false;
        }

        reader.Position = offset + MagicLength;
        uint version = reader.U16();
        if (version != ExpectedVersion)
        {
            error = $"version {version}, expected {ExpectedVersion}";
            return false;
        }

        reader.U8(); // pad
        reader.U8(); // flags
        reader.U32(); // chunk
        reader.U32(); // memcap
        clip.Fps = reader.F32();
        clip.FrameCount = (int)reader.U16();
        // This is the event count, read in the event block.
        uint count = reader.U16();
        reader.U32(); // durationfixed
        reader.U32(); // total
        reader.U32(); // compact
        reader.U32(); // original
        reader.U32(); // time
        uint tierCount = reader.U16();
        uint boneCount = reader.U16();
        reader.U32();
        reader.U32();
        // A position past end means the header ran into bytes beyond this file in the buffer.
        if (!reader.Ok || reader.Position > end)
        {
            error = "header truncated";
            return false;
        }

        // The body stores the bone count in a byte.
        if (boneCount > byte.MaxValue)
        {
            error = $"{boneCount} bones, the body stores the count in a byte";
            return false;
        }

        for (uint i = 0; i < tierCount; i++)
        {
            uint lodTime = reader.U32();
            uint frame = reader.U32();
            clip.Tiers.Add((lodTime, frame));
        }

        // The bone table: a name hash and a parent index per bone.
        for (uint i = 0; i < boneCount; i++)
        {
            uint nameHash = reader.U32();
            // The cast keeps the bits, so a stored 0xFFFFFFFF reads as -1, the same as the
            // default.
            int parent = (int)reader.U32();
            clip.Bones.Add(new Bone { NameHash = nameHash, Parent = parent });
        }

        if (!reader.Ok || reader.Position > end)
        {
            error = "skeleton truncated";
            return false;
        }

        // The event block: per event a time, a name's offset and its length, then the names.
        var entries = new List<(float Time, int Address, int Length)>(
            (int)Math.Min(count, 4096));
        // The list's capacity is capped at 4096 so a large stated count does not preallocate. The
        // names are taken to lie back to back, so their block is the sum of the stated lengths.
        int namesBytes = 0;
        for (uint e = 0; e < count; e++)
        {
            float time = reader.F32();
            int address = (int)reader.U16();
            int nameLength = (int)reader.U16();
            entries.Add((time, address, nameLength));
            namesBytes += nameLength;
        }

        if (!reader.Ok || reader.Position + namesBytes > end)
        {
            error = "events truncated";
            return false;
        }

        int namesStart = reader.Position;
        foreach (var (time, address, nameLength) in entries)
        {
            // A name whose offset and length run past the names block is left empty rather than
            // failing the parse.
            var name = address + nameLength <= namesBytes
                ? Encoding.Latin1.GetString(bytes, namesStart + address, nameLength) : string.Empty;
            clip.Events.Add(new Event { Time = time, Name = name });
        }

        reader.Position = namesStart + namesBytes;

        // The body starts at the next 16-byte boundary of the file.
        int body = offset + ((reader.Position - offset + 15) & ~15);
        // Alignment is relative to the file's start, not the buffer's. For example, offset + 37
        // gives a body at offset + 48. The whole ten-byte prefix must fit before end.
        if (body + BodyPrefixBytes > end)
        {
            error = "no body";
            return false;
        }

        if (bytes[body] != BodyMarker)
        {
            error = $"body marker 0x{bytes[body]:X2} at {body - offset}";
            return false;
        }

        clip.BodyOffset = body;
        clip.RootByte = bytes[body + 1];
        int bodyBones = bytes[body + 2];
        clip.FrameIndexBits = bytes[body + 3];
        // The body's frame count is big-endian. For example, bytes 0x01 and 0x2C give 300.
        int bodyFrames = (bytes[body + 4] << 8) | bytes[body + 5];
        Array.Copy(bytes, body + 6, clip.SpecialBones, 0, 4);
        // The body must agree with the header, or the bitstream would be read with the wrong
        // shape.
        if (bodyBones != clip.Bones.Count)
        {
            error = $"body has {bodyBones} bones, the skeleton {clip.Bones.Count}";
            return false;
        }

        if (bodyFrames != clip.FrameCount)
        {
            error = $"body has {bodyFrames} frames, the header {clip.FrameCount}";
            return false;
        }

        return true;
    }

    /// <summary>The smallest bit count, at least 1 and at most 31, whose range exceeds the frame count.</summary>
    public static int FrameIndexBitsFor(int frameCount)
    {
        // For example, 4 frames need 3 bits, since 8 > 4, and 3 frames need 2. Zero frames still
        // get 1 bit.
        int bits = 1;
        while (frameCount >= (1 << bits) && bits < 31)
        {
            bits++;
        }

        return bits;
    }

    /// <summary>
    /// The hash is written as eight hex digits, so 255 gives 0x000000FF.
    /// </summary>
    public static string BoneName(uint hash) => $"0x{hash:X8}";
}
