using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Ui;

/// A decoded (id, type, value) entry; packs to
/// id | (type << 27) | (high << 30).
public readonly struct BgfAttribute
{
    public readonly uint Id;
    public readonly BgfValueType Type;
    /// The 32-bit value: raw bits for scalars, or a string index.
    public readonly uint RawValue;
    public readonly byte PackedHigh;

    public BgfAttribute(uint id, BgfValueType type, uint rawValue, byte packedHigh = 0)
    {
        Id = id;
        Type = type;
        RawValue = rawValue;
        PackedHigh = packedHigh;
    }

    /// <summary>
    /// Bits 0-26 hold the id, 27-29 the type and 30-31 the high bits. For example, id 0x100, type 2
    /// and high 1 pack to 0x50000100.
    /// </summary>
    public uint Packed => (Id & 0x7FFFFFFu) | ((uint)(byte)Type << 27) | ((PackedHigh & 0x3u) << 30);
    public int AsInt() => (int)RawValue;
    public bool AsBool() => RawValue != 0;
    /// <summary>
    /// Reinterprets the stored bits rather than converting the number, so 0x3F800000 reads as 1.0f.
    /// </summary>
    public float AsFloat() => BitConverter.UInt32BitsToSingle(RawValue);
    public int AsStringIndex() => (int)RawValue; // index into the string table
}

/// One compiled element.
public sealed class BgfElement
{
    public uint NameHash;
    public int ParentOrdinal;
    public uint ObjectId;
    public BgfElementType Type;
    /// Raw flags byte: bit 0 = active, bit 2 = component.
    public byte Flags;
    public BgfAttribute[] Attributes = Array.Empty<BgfAttribute>();
    public uint ComponentExtra;
    public byte ComponentPad;

    public bool IsActive => (Flags & 1) != 0;
    public bool IsComponent => (Flags & 4) != 0;

    /// <summary>
    /// Linear scan where the first matching id wins; when nothing matches it returns false with a
    /// default attribute.
    /// </summary>
    public bool TryGetAttribute(uint id, out BgfAttribute attr)
    {
        foreach (BgfAttribute candidate in Attributes)
        {
            if (candidate.Id == id)
            {
                attr = candidate;
                return true;
            }
        }

        attr = default;
        return false;
    }

    public bool TryGetAttribute(string name, out BgfAttribute attr) => TryGetAttribute(Engine_GameHash.AttributeId(name), out attr);
}

/// One slide entry: the element it targets and the commands it writes.
public readonly struct BgfSlideEntry
{
    public int ElementOrdinal { get; init; }
    public bool Active { get; init; }
    public BgfAttribute[] Commands { get; init; }
    /// <summary>
    /// A default-constructed entry has null Commands and reports zero.
    /// </summary>
    public int CommandCount => Commands?.Length ?? 0;
    public int EventCount { get; init; }
    public int[] ActivatedAnimations { get; init; }
    public BgfAnimationEvent[] AnimationEvents { get; init; }
}

/// An animation event: a flag word plus the animation ordinal it refers to.
public readonly record struct BgfAnimationEvent(ushort Flag, ushort Index)
{
    /// <summary>
    /// A zero high byte marks a track event, and a non-zero low byte means on. For example, 0x0001
    /// is a track that is on, and 0x0100 is a non-track that is off.
    /// </summary>
    public bool IsTrack => (Flag >> 8) == 0;
    public bool On => (Flag & 0xFF) != 0;
}

public readonly record struct BgfAnimationKey(float Time, float Value, float C1Time, float C1Value, float C2Time, float C2Value);

/// One animation curve bound to an element and attribute id.
public sealed class BgfAnimation
{
    public int ElementOrdinal;
    public uint AttributeId;
    public bool ActiveOnLoad;
    public bool Dynamic;
    public BgfAnimationKey[] Keys = Array.Empty<BgfAnimationKey>();

    /// Interpolate the key curve's value at time `t`: the time parameter is
    /// solved on the segment's Bezier (or linearly when no time handles are
    /// set), then a cubic Bernstein blend runs over the value controls.
    public float Evaluate(float t)
    {
        // No keys yields 0. Times before the first key or after the last clamp to that key's
        // value.
        if (Keys.Length == 0)
        {
            return 0f;
        }

        if (Keys.Length < 2 || t <= Keys[0].Time)
        {
            return Keys[0].Value;
        }

        if (t >= Keys[^1].Time)
        {
            return Keys[^1].Value;
        }

        // Assumes keys sorted by ascending time. This stops at the first key later than t, which
        // must exist because t is below the last key's time.
        int hi = 1;
        while (hi < Keys.Length && Keys[hi].Time <= t)
        {
            hi++;
        }

        BgfAnimationKey prev = Keys[hi - 1];
        BgfAnimationKey next = Keys[hi];
        // A zero-length or reversed segment returns the later value instead of dividing by zero.
        if (next.Time <= prev.Time)
        {
            return next.Value;
        }

        // With both time handles at zero the parameter is linear: keys at 0 and 10 with t = 2.5
        // give u = 0.25.
        float u = prev.C1Time == 0f && prev.C2Time == 0f
            ? (t - prev.Time) / (next.Time - prev.Time)
            : SolveTimeBezier(prev.Time, prev.C1Time, prev.C2Time, next.Time, t);

        if (u <= 0f) return prev.Value;
        if (u >= 1f) return next.Value;

        // The weights sum to 1. At u = 0.5 they are 0.125, 0.375, 0.375 and 0.125.
        float o = 1f - u;
        float c0 = o * o * o;
        float c1 = 3f * u * o * o;
        float c2 = 3f * u * u * o;
        float c3 = u * u * u;
        return c0 * prev.Value + c1 * prev.C1Value + c2 * prev.C2Value + c3 * next.Value;
    }

    /// <summary>
    /// Bisection is correct only while the time curve rises steadily over [0,1]. Twenty-four
    /// halvings leave an interval of 2^-24, about 6e-8.
    /// </summary>
    private static float SolveTimeBezier(float t0, float c1, float c2, float t1, float t)
    {
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 24; i++)
        {
            float u = (lo + hi) * 0.5f;
            float o = 1f - u;
            float ft = o * o * o * t0 + 3f * u * o * o * c1 + 3f * u * u * o * c2 + u * u * u * t1;
            if (ft < t)
            {
                lo = u;
            }
            else
            {
                hi = u;
            }
        }

        return (lo + hi) * 0.5f; // bisection
    }
}

/// A slide definition: a name, its owner element and its entries.
public sealed class BgfSlide
{
    public int OwnerElement;
    public string Name = string.Empty;
    public BgfSlideEntry[] Entries = Array.Empty<BgfSlideEntry>();
    public byte Flags;
    public int StartTime;
    public int EndTime;
    internal Engine_UiElementResolve.SlideRelease Release;
    /// <summary>
    /// Exact, case-sensitive match only.
    /// </summary>
    public bool IsMaster => Name.Equals("Master Slide", StringComparison.Ordinal);
}

/// Runtime per-slide effect state: which slides are active (by index) and
/// the per-element attribute overrides they write.
public sealed class BgfSlideState
{
    public static readonly BgfSlideState Empty = new(Array.Empty<bool>(), Array.Empty<Dictionary<uint, BgfAttribute>>());

    public readonly bool[] Active;
    public readonly Dictionary<uint, BgfAttribute>[] Overrides;

    public BgfSlideState(bool[] active, Dictionary<uint, BgfAttribute>[] overrides)
    {
        Active = active;
        Overrides = overrides;
    }

    public bool TryGetOverride(int elementOrdinal, uint attributeId, out BgfAttribute value)
    {
        // The unsigned cast rejects negative ordinals in the same bounds test, and a null slot
        // means that element has no overrides.
        if ((uint)elementOrdinal < (uint)Overrides.Length && Overrides[elementOrdinal] is { } dict)
        {
            return dict.TryGetValue(attributeId, out value);
        }

        value = default;
        return false;
    }

    public int OverrideCount
    {
        get
        {
            int count = 0;
            foreach (Dictionary<uint, BgfAttribute> dict in Overrides)
            {
                // Null slots count as zero.
                count += dict?.Count ?? 0;
            }

            return count;
        }
    }
}

/// An element's contract: the attribute names it carries, in order.
public sealed class BgfContract
{
    public int ElementOrdinal;
    public string[] Names = Array.Empty<string>();
    /// String-table indices per position.
    public int[] NameIndices = Array.Empty<int>();
}
