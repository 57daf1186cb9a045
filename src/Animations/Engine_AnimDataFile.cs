using System;

namespace Peldelix.Animations;

// Reads fable2_anims.animation_data: the big packed catalog of quaternion curves.
// The toc tells us where each clip lives; this hands back raw bytes. The file is
// big-endian throughout.
public sealed class Engine_AnimDataFile
{
    public const string DataPath = "data/fable2_anims.animation_data";
    public const string DataExtension = ".animation_data";

    // v7 container header in front of the packed page bodies.
    public const uint ExpectedMagic = 0xCEA5EBEDu;
    public const uint ExpectedVersion = 7u;

    /// <summary>
    /// An empty array means closed, so IsOpen and TryGetClipSpan treat a zero-length blob as no
    /// data.
    /// </summary>
    private byte[] _blob = Array.Empty<byte>();

    public bool IsOpen => _blob.Length > 0;
    public int Size => _blob.Length;

    // Load the whole data file.
    public bool Open(byte[] bytes)
    {
        // Cleared first so a failed open leaves the file closed rather than holding the previous
        // blob.
        _blob = Array.Empty<byte>();

        // 28 bytes is the 24-byte v7 header plus one bone offset. The same minimum applies to v8
        // clips.
        if (bytes == null || bytes.Length < 28)
        {
            Godot.GD.PushWarning("[anim] animation data is too short");
            return false;
        }

        // Checked before the v7 header is read, because v8 data has no such header.
        if (Engine_CsaFile.HasMagic(bytes, 0))
        {
            // AnimFile v8 clips carry no v7 container header.
            Attach(bytes);
            Godot.GD.Print($"[anim] AnimFile v8 clips opened ({_blob.Length} bytes)");
            return true;
        }

        uint magic = Engine_AnimReader.ReadU32Be(bytes, 0);
        uint version = Engine_AnimReader.ReadU32Be(bytes, 4);

        if (magic != ExpectedMagic)
        {
            Godot.GD.PushWarning($"[anim] bad data magic 0x{magic:X8}");
            return false;
        }
        if (version != ExpectedVersion)
        {
            Godot.GD.PushWarning($"[anim] unsupported data version {version}");
            return false;
        }

        _blob = bytes;
        Godot.GD.Print($"[anim] data opened ({_blob.Length} bytes)");
        return true;
    }

    public void Close() => _blob = Array.Empty<byte>();

    // Attach clip bytes without a v7 header.
    public void Attach(byte[] bytes)
    {
        // Skips every check Open makes, including the minimum length.
        _blob = bytes ?? Array.Empty<byte>();
    }

    // The clip's page data lives inside the shared blob at the offset the toc
    // names. AnimClip already carries that absolute offset - no extra added.
    public bool TryGetClipSpan(AnimClip clip, out int offset, out int length)
    {
        offset = 0;
        length = 0;
        if (_blob.Length == 0 || clip.DataOffset >= (uint)_blob.Length)
            return false;

        offset = (int)clip.DataOffset;
        int remain = _blob.Length - offset;
        // A zero size means "to the end of the blob"; any other size is clamped. For example, a
        // 1000-byte blob, offset 900 and size 200 give length 100.
        length = clip.DataSizeBytes != 0
            ? (int)Math.Min(clip.DataSizeBytes, (uint)remain)
            : remain;
        return length > 0;
    }

    public byte[] Blob => _blob;

    // Parse the 24-byte v7 header and compute where the per-bone
    // packed references live. Header layout (big-endian):
    //
    //   +0    u32  magic              = 0xCEA5EBED
    //   +4    u32  version            = 7
    //   +8    u32  reserved
    //   +12   u32  track_count
    //   +16   u32  frame_count
    //   +20   u32  bone_index_bits
    //   +24   u32  bone_offsets[track_count]   per-bone packed reference stream
    //   ...   data area
    public ClipHeader ParseClipHeader(AnimClip clip)
    {
        var result = new ClipHeader();
        if (!TryGetClipSpan(clip, out int offset, out int span) || span < 28)
            return result;

        if (Engine_CsaFile.HasMagic(_blob, offset))
        {
            if (!Engine_CsaFile.TryParse(_blob, offset, span, out var csa, out _))
                return result;
            result.Magic = ExpectedMagic;
            result.Version = 8;
            result.TrackCount = (uint)csa.Bones.Count;
            result.BoneCount = result.TrackCount;
            result.FrameCount = (uint)csa.FrameCount;
            result.BoneIndexBits = (uint)csa.FrameIndexBits;
            // BitstreamOffset is absolute in the blob; subtracting makes it relative to the clip
            // start, like the v7 offset.
            result.PackedBodyOffset = csa.BitstreamOffset - offset;
            result.Sequential = true;
            result.WideExtraChannels = true;

            // Parent links per track come from the clip's bone list.
            var parents = new int[csa.Bones.Count];
            for (int i = 0; i < parents.Length; i++)
                parents[i] = csa.Bones[i].Parent;
            result.Parents = parents;

            // The root byte and the special bones name the tracks stored in
            // model space; collect each valid one once, sorted.
            var tracks = new System.Collections.Generic.List<int>(5);
            // Slot -1 reads the root byte, then each special bone. 255 marks an unused slot. For
            // example, root 0 and specials {3, 255, 0} give [0, 3].
            for (int slot = -1; slot < csa.SpecialBones.Length; slot++)
            {
                byte bone = slot < 0 ? csa.RootByte : csa.SpecialBones[slot];
                if (bone == 255) continue;
                if (bone >= parents.Length) continue;
                if (!tracks.Contains(bone)) tracks.Add(bone);
            }
            tracks.Sort();
            result.ModelSpaceTracks = tracks.ToArray();
            result.Ok = result.BoneCount > 0 && result.FrameCount > 0;
            return result;
        }

        result.Magic = Engine_AnimReader.ReadU32Be(_blob, offset + 0);
        result.Version = Engine_AnimReader.ReadU32Be(_blob, offset + 4);
        result.TrackCount = Engine_AnimReader.ReadU32Be(_blob, offset + 12);
        result.BoneCount = result.TrackCount;
        result.FrameCount = Engine_AnimReader.ReadU32Be(_blob, offset + 16);
        result.BoneIndexBits = Engine_AnimReader.ReadU32Be(_blob, offset + 20);

        // A header failing any check below is returned with Ok false and with the fields read so
        // far.
        if (result.Magic != ExpectedMagic || result.Version != ExpectedVersion)
            return result;
        if (result.BoneCount == 0 || result.FrameCount == 0)
            return result;

        // Computed in long so a huge bone count cannot overflow. For example, 60 bones put the
        // body at 24 + 240 = 264.
        long minBody = 24L + result.BoneCount * 4L;
        if (minBody > span)
            return result;

        result.PackedBodyOffset = (int)minBody;

        var offsets = new uint[(int)result.BoneCount];
        for (int i = 0; i < offsets.Length; i++)
            offsets[i] = Engine_AnimReader.ReadU32Be(_blob, offset + 24 + i * 4);
        result.BoneOffsets = offsets;

        result.Ok = true;
        return result;
    }

    public sealed class ClipHeader
    {
        public uint Magic { get; set; }
        public uint Version { get; set; }
        public uint TrackCount { get; set; }
        public uint BoneCount { get; set; }
        public uint FrameCount { get; set; }
        public uint BoneIndexBits { get; set; }
        public int PackedBodyOffset { get; set; }
        // Per-bone packed reference offsets of a v7 clip.
        public uint[] BoneOffsets { get; set; } = Array.Empty<uint>();
        // True for v8: tracks are decoded sequentially rather than through
        // v7's offset table.
        public bool Sequential { get; set; }
        // Set for v8 clips.
        public bool WideExtraChannels { get; set; }
        // Parent link per track.
        public int[] Parents { get; set; } = Array.Empty<int>();
        // Tracks stored in model space.
        public int[] ModelSpaceTracks { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Callers must check this before using any other field; a failed parse leaves defaults or
        /// partial values.
        /// </summary>
        public bool Ok { get; set; }
    }
}

/// <summary>
/// One reconstructed pose: a unit quaternion (x, y, z, w) and a translation per
/// decoded track.
/// </summary>
public sealed class DecodedPose
{
    public float[] BoneQuats { get; set; } = Array.Empty<float>();
    public float[] BoneTrans { get; set; } = Array.Empty<float>();
    public int BoneCount { get; set; }
    public bool Ok { get; set; }
}
