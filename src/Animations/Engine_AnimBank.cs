/*
 * Parses an animation table-of-contents buffer into a list of clips. The buffer must start with
 * "AnimBank", then five header counts, and its version must be exactly 1.5. After that it holds a
 * string table, one record per clip with its events, and a block of bone-list records. Reads are
 * not checked one by one: the reader's Ok flag is tested after each group, and a truncated group
 * makes the whole parse fail. Once all clips are read, AssignDataSizes and AssignTrackMaps fill in
 * data that spans several clips. The method returns true only when at least one clip was produced.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Animations;

public static class Engine_AnimBank
{
    public const string TocPath = "data/fable2_anims.animation_toc";
    public const string TocExtension = ".animation_toc";

    private const uint ExpectedMajor = 1u;
    private const uint ExpectedMinor = 5u;

    public static bool TryParse(byte[] bytes, out List<AnimClip> clips)
    {
        clips = new List<AnimClip>();
        if (bytes == null || bytes.Length == 0)
            return false;

        var reader = new Engine_AnimReader(bytes);
        if (!reader.Match("AnimBank"))
        {
            GD.PushWarning("[anim] not an AnimBank table of contents");
            return false;
        }
        uint versionMajor = reader.U32();
        uint versionMinor = reader.U32();
        uint clipCount = reader.U32();
        uint specialCount = reader.U32();
        uint stringCount = reader.U32();
        if (!reader.Ok)
        {
            GD.PushWarning("[anim] table of contents header is truncated");
            return false;
        }
        if (versionMajor != ExpectedMajor || versionMinor != ExpectedMinor)
        {
            GD.PushWarning($"[anim] unsupported bank version {versionMajor}/{versionMinor}");
            return false;
        }

        // The capacity is capped at 1<<20 so that a corrupt count cannot force a huge allocation
        // up front. The loop still runs stringCount times until the reader reports truncation.
        var strings = new List<string>((int)Math.Min(stringCount, 1 << 20));
        for (uint i = 0; i < stringCount; i++)
        {
            strings.Add(reader.CStr());
            if (!reader.Ok)
            {
                GD.PushWarning($"[anim] string table truncated at {i}");
                return false;
            }
        }

        for (uint i = 0; i < clipCount; i++)
        {
            // The fields are read in record order: Key0, Key1, DataOffset, TocFrameCount, then Fps
            // and the event count below. Key1 is later used to match the clip to a bone list.
            var clip = new AnimClip { Key0 = reader.U32(), Key1 = reader.U32(), DataOffset = reader.U32(), TocFrameCount = reader.U32() };
            clip.Fps = reader.F32();
            uint eventCount = reader.U32();
            if (!reader.Ok)
            {
                GD.PushWarning($"[anim] clip record truncated at {i}");
                return false;
            }
            for (uint e = 0; e < eventCount && reader.Ok; e++)
            {
                var ev = new AnimEvent { Time = reader.F32() };
                // Name and Param are indices into the string table. Lookup turns uint.MaxValue or
                // an out-of-range index into an empty string instead of failing.
                ev.Name = Lookup(reader.U32(), strings);
                ev.Param = Lookup(reader.U32(), strings);
                clip.Events.Add(ev);
            }
            // Truncation inside the events is only reported once the event loop stops.
            if (!reader.Ok)
            {
                GD.PushWarning($"[anim] clip events truncated at {i}");
                return false;
            }
            // The name is built from Key0 as eight hex digits, so Key0 = 0x1A2B gives
            // "id_00001A2B".
            clip.Name = $"id_{clip.Key0:X8}";
            clips.Add(clip);
        }

        AssignDataSizes(clips);
        AssignTrackMaps(reader, specialCount, strings, clips);
        GD.Print($"[anim] bank: {clips.Count} clip(s), {strings.Count} string(s)");
        return clips.Count > 0;
    }

    /// <summary>
    /// Each clip's size is the gap up to the next larger DataOffset, found by sorting clip indices
    /// by offset. Offsets 40, 100, 100 give sizes 60, 0, 0: equal offsets and the highest offset
    /// both get 0, because nothing past the last clip is known here.
    /// </summary>
    private static void AssignDataSizes(List<AnimClip> clips)
    {
        var order = new List<int>(clips.Count);
        for (int i = 0; i < clips.Count; i++)
            order.Add(i);
        order.Sort((a, b) => clips[a].DataOffset.CompareTo(clips[b].DataOffset));
        for (int i = 0; i < order.Count; i++)
        {
            AnimClip clip = clips[order[i]];
            if (i + 1 < order.Count)
            {
                uint next = clips[order[i + 1]].DataOffset;
                clip.DataSizeBytes = next > clip.DataOffset ? next - clip.DataOffset : 0u;
            }
            else
            {
                clip.DataSizeBytes = 0u;
            }
        }
    }

    /// <summary>
    /// Reads specialCount records, each holding eight key words and a bone list. Truncation stops
    /// the reading, but the maps already read are kept and the parse still succeeds. A record is
    /// filed under its seventh key word, and a later record with the same word replaces an earlier
    /// one. A clip takes the bone list whose word equals its Key1; clips with no match keep their
    /// existing TrackMap.
    /// </summary>
    private static void AssignTrackMaps(Engine_AnimReader reader, uint specialCount, List<string> strings, List<AnimClip> clips)
    {
        var byKey = new Dictionary<uint, List<AnimTrackBone>>();
        for (uint i = 0; i < specialCount; i++)
        {
            var key = new uint[8];
            for (int k = 0; k < 8; k++)
                key[k] = reader.U32();
            if (!reader.Ok)
                break;
            uint boneCount = reader.U32();
            var bones = new List<AnimTrackBone>((int)Math.Min(boneCount, 1 << 12));
            for (uint b = 0; b < boneCount && reader.Ok; b++)
            {
                uint nameIndex = reader.U32();
                uint parent = reader.U32();
                // A parent of uint.MaxValue marks a root and becomes -1. Any other value is stored
                // as a track index into this same list.
                bones.Add(new AnimTrackBone { Name = Lookup(nameIndex, strings), Parent = parent == uint.MaxValue ? -1 : (int)parent });
            }
            if (!reader.Ok)
                break;
            byKey[key[6]] = bones;
        }

        foreach (AnimClip clip in clips)
        {
            if (byKey.TryGetValue(clip.Key1, out List<AnimTrackBone>? bones))
                clip.TrackMap = bones;
        }
    }

    private static string Lookup(uint index, List<string> strings)
        => index != uint.MaxValue && index < (ulong)strings.Count ? strings[(int)index] : string.Empty;
}
