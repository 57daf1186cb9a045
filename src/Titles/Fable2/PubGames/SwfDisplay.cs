namespace Peldelix.Titles.Fable2.PubGames;

// The decoded form of a PlaceObject2/3: which character (or move), at what depth,
// with what transform and tint. Top level holds a list of these per frame.
public sealed class SwfPlaceObject
{
    public int Depth { get; init; }
    // -1 when the placement carries no character id.
    public int CharacterId { get; init; } = -1;
    /// <summary>
    /// A move with CharacterId -1 changes whatever already sits at Depth; a move with an id swaps
    /// that object's character.
    /// </summary>
    public bool IsMove { get; init; }
    public bool HasMatrix { get; init; }
    /// <summary>
    /// Left at its default when HasMatrix is false, so check the flag before using this.
    /// </summary>
    public SwfMatrix Matrix { get; init; }
    public bool HasColorTransform { get; init; }
    public SwfColorTransform ColorTransform { get; init; } = SwfColorTransform.Identity;
    // Ratios position a sprite inside a MorphShape; -1 means unused.
    public int Ratio { get; init; } = -1;
    public string Name { get; init; } = string.Empty;
    public int ClipDepth { get; init; } = -1;
    public int BlendMode { get; init; }   // PlaceObject3 only; 0 or 1 is normal.
}

// One playback frame of a sprite's timeline: the placements and removals issued while
// that frame was current.
public sealed class SwfFrame
{
    public List<SwfPlaceObject> Places { get; } = new();
    /// <summary>
    /// Depths to clear, one per RemoveObject2.
    /// </summary>
    public List<int> Removes { get; } = new();
    public string Label { get; set; } = string.Empty;   // FrameLabel: a jump target
    // True when an action block in this frame contains a stop.
    public bool Stops { get; set; }
}

// A MovieClip: a nested timeline shown as a single unit. Frame 0 is the initial state.
public sealed class SwfSprite
{
    public int Id { get; init; }
    /// <summary>
    /// As stored in the tag; Frames.Count can differ from it.
    /// </summary>
    public int DeclaredFrameCount { get; init; }
    public List<SwfFrame> Frames { get; } = new();
}
