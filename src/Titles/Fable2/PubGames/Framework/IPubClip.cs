using System;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Abstraction over the Flash MovieClip every game is built on.
/// </summary>
public interface IPubClip
{
    float X { get; set; }

    float Y { get; set; }

    float Alpha { get; set; }

    float XScale { get; set; }

    float YScale { get; set; }

    float Rotation { get; set; }

    Boolean Visible { get; set; }

    Int32 CurrentFrame { get; }

    Int32 TotalFrames { get; }

    String Text { get; set; }

    Single Height { get; }

    Single TextHeight { get; }

    String Name { get; }

    void GotoAndStop(Int32 frame);

    void GotoAndStop(String label);

    void GotoAndPlay(Int32 frame);

    void Play();

    void Stop();

    IPubClip? GetChild(String name);

    IPubClip? AttachMovie(String exportName, String instanceName, Int32 depth);

    IPubClip? CreateEmptyMovieClip(String name, Int32 depth);

    Int32 GetDepth();

    void RemoveMovieClip();

    void SwapDepths(Int32 depth);

    Int32 GetNextHighestDepth();

    /// <summary>
    /// Flash ColorTransform multiply/offset tint. Clips that cannot carry
    /// one keep the default no-op.
    /// </summary>
    void SetTint(
        Single redMultiply,
        Single greenMultiply,
        Single blueMultiply,
        Single redOffset,
        Single greenOffset,
        Single blueOffset)
    {
    }

    /// <summary>
    /// Applies a text format to this clip. Clips that cannot carry one
    /// keep the default no-op.
    /// </summary>
    void SetTextFormat(PubTextFormat format)
    {
    }
}

/// <summary>
/// Remembers a named value on a clip once; every later call gets that
/// value back, whatever default it is offered.
/// </summary>
public static class ClipMembers
{
    /// <summary>
    /// Entries are keyed on the clip without keeping it alive; a clip's values go away with the
    /// clip.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IPubClip, System.Collections.Generic.Dictionary<String, Single>> Members = new();

    public static Single Remember(IPubClip clip, String name, Single value)
    {
        // The first use for a clip creates an empty dictionary; names use the default ordinal,
        // case-sensitive comparer.
        System.Collections.Generic.Dictionary<String, Single> table = Members.GetOrCreateValue(clip);

        // The first call wins. Remember(c, "x", 3) and then Remember(c, "x", 7) both return 3.
        if (!table.TryGetValue(name, out Single stored))
        {
            stored = value;
            table[name] = stored;
        }

        return stored;
    }
}
