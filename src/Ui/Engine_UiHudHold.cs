namespace Peldelix.Ui;

/// <summary>
/// Holds a set of pieces of a rendered screen in their pose across the
/// whole scene.
///
/// Pieces are found by path or by name. Every slide owned by a node under a
/// held piece is forced to its "in" slide when it has one, and the fades
/// along each piece's single-child trunk are kept from dimming below the
/// node's own opacity.
///
/// Scale rows of the held slides are served with their translation columns
/// cleared.
/// </summary>
public sealed class Engine_UiHudHold : IReadOnlyList<float?[]>
{
    private readonly Engine_UiScreen _screen;
    private readonly HashSet<int> _commanded;
    private IReadOnlyList<float?[]> _transforms;

    public IReadOnlyList<string> Pieces { get; }

    /// Owning node, the held slide (1-based, 0 when none) and the node's slides.
    private readonly List<(int Owner, int Slide, BgfSlide[] Owners)> _owners = [];

    /// Trunk nodes whose opacity is kept as a floor.
    private readonly List<(int Ordinal, float Opacity)> _faded = [];

    /// Rows returned in place of the source rows for held scale entries.
    private readonly Dictionary<int, float?[]> _scaleRows = [];

    public int OwnerCount => _owners.Count;

    public int FadedCount => _faded.Count;

    public IEnumerable<int> Faded => _faded.Select(f => f.Ordinal);

    /// The screen the pieces hang in.
    public Engine_UiScreen Screen => _screen;

    public Engine_UiHudHold(Engine_UiScreen screen, IReadOnlyList<string> pieces, Func<string, bool>? keep = null)
    {
        _screen = screen;
        Pieces = pieces;
        // Computed before the trunks are walked, since Trunk reads it to skip nodes whose opacity
        // a slide already drives.
        _commanded = OpacityCommanded(screen.Document);

        // Find each registered piece; a piece under one already found is
        // covered by it.
        var paths = Paths(screen);
        var trunks = new List<UiNode>();
        foreach (string piece in pieces)
        {
            foreach ((string path, UiNode node) in paths)
            {
                if (!Engine_UiHudOverrides.MatchesPath(path, piece)
                    && !string.Equals(node.Name, piece, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The filter sees the node's dotted path, not the piece it matched.
                if (keep != null && !keep(path))
                    continue;

                bool nested = false;
                for (UiNode up = node.Parent; up != null; up = up.Parent)
                    if (trunks.Contains(up)) { nested = true; break; }
                // A node matched by both path and name, or by two pieces, is added only once.
                if (!nested && !trunks.Contains(node))
                    trunks.Add(node);
            }
        }

        foreach (UiNode node in trunks)
        {
            // Owners come from the whole subtree, but opacity floors come only from the
            // single-child trunk.
            Walk(node);
            Trunk(node);
        }
    }

    /// Every on-screen node's dotted path from the root, made of the
    /// authored names along its chain.
    public static List<(string Path, UiNode Node)> Paths(Engine_UiScreen screen)
    {
        var found = new List<(string Path, UiNode Node)>();
        foreach (UiNode node in screen.Nodes)
        {
            // An unnamed node contributes nothing of the chain; the rest
            // read in order from the root down.
            var segments = new List<string>();
            for (UiNode n = node; n != null; n = n.Parent)
                if (n.HasAuthoredName) segments.Add(n.Name);
            segments.Reverse();
            found.Add((string.Join('.', segments), node));
        }
        return found;
    }

    /// Ordinals of elements whose opacity is set by any slide command or
    /// activated animation.
    public static HashSet<int> OpacityCommanded(Engine_BgfDocument file)
    {
        var set = new HashSet<int>();
        foreach (BgfSlide slide in file.Slides)
        foreach (BgfSlideEntry entry in slide.Entries)
        {
            if (entry.Commands.Any(c => c.Id == Engine_UiElementResolve.OpacityAttribute))
                set.Add(entry.ElementOrdinal);
            // A null list counts as empty and out-of-range indices are skipped. The animation's
            // own element is recorded, not the entry's.
            foreach (int a in entry.ActivatedAnimations ?? [])
                if (a >= 0 && a < file.Animations.Length
                    && file.Animations[a].AttributeId == Engine_UiElementResolve.OpacityAttribute)
                    set.Add(file.Animations[a].ElementOrdinal);
        }
        return set;
    }

    private void Walk(UiNode node)
    {
        AddOwner(node);
        foreach (UiNode child in node.Children)
            Walk(child);
    }

    /// <summary>
    /// Walks down through single children (materials, textures and
    /// behaviors not counted) and records every node with an opacity that
    /// no slide commands.
    /// </summary>
    private void Trunk(UiNode root)
    {
        for (UiNode n = root; n != null; n = Next(n))
        {
            // Zero-opacity nodes get no floor, and commanded ones are left to their slides.
            if (n.Opacity > 0 && !_commanded.Contains(n.Ordinal))
                _faded.Add((n.Ordinal, n.Opacity));
        }

        // Returns null, ending the walk, when a node has no counted child or more than one.
        UiNode Next(UiNode n) => n.Children.Where(c => c.Type is not (BgfElementType.Material or BgfElementType.Texture or BgfElementType.Behavior)).ToArray() is { Length: 1 } ch ? ch[0] : null;
    }

    private void AddOwner(UiNode node)
    {
        BgfSlide[] owners = _screen.Document.Slides
            .Where(s => s.OwnerElement == node.Ordinal && !s.IsMaster).ToArray();
        if (owners.Length == 0) return;
        // FindIndex gives -1 when no slide is named "in" in any case, so 0 means none, and the
        // first match wins. For example, slides [out, In] give 2.
        int authored = Array.FindIndex(owners, s => string.Equals(s.Name, "in", StringComparison.OrdinalIgnoreCase)) + 1;
        _owners.Add((node.Ordinal, authored, owners));
        if (authored == 0) return;

        // Only the held slide's scale entries get rows. Each element gets one 7-slot row, reused
        // on every read.
        foreach (BgfSlideEntry entry in owners[authored - 1].Entries)
            if (entry.Commands.Any(c => c.Id == Engine_BgfEdit.ScaleXId || c.Id == Engine_BgfEdit.ScaleYId))
                _scaleRows[entry.ElementOrdinal] = new float?[7];
    }

    /// <summary>
    /// Applies the hold to a paint, in place: raises each faded node's
    /// opacity to its floor, sets each owner's slide to the held one (or at
    /// least the first) and releases that slide's entries.
    /// </summary>
    public void Apply(int[] slides, bool[] active, float?[] opacity)
    {
        foreach ((int ordinal, float floor) in _faded)
            if (ordinal < opacity.Length && opacity[ordinal] is float authored && authored < floor)
                opacity[ordinal] = floor;

        foreach ((int owner, int shown, BgfSlide[] owners) in _owners)
        {
            if (owner >= slides.Length) continue;
            // Without an "in" slide the current slide is kept, with 0 lifted to the first.
            int pose = shown > 0 ? shown : Math.Max(slides[owner], 1);
            // A current slide past this node's slide count leaves the node untouched.
            if (pose > owners.Length) continue;
            slides[owner] = pose;
            Engine_UiElementResolve.ReleaseSlideEntries(_screen.Document, owners[pose - 1], active, opacity);
        }
    }

    /// <summary>
    /// Wraps the source rows so held scale entries are served from this
    /// hold; returns the source itself when nothing needs wrapping.
    /// </summary>
    public IReadOnlyList<float?[]> Transforms(IReadOnlyList<float?[]> source)
    {
        // Only the latest source is served, so a second call redirects every earlier wrap.
        _transforms = source;
        return source == null || _scaleRows.Count == 0 ? source : this;
    }

    /// <summary>
    /// This is 0 until a source is set.
    /// </summary>
    public int Count => _transforms?.Count ?? 0;

    public float?[] this[int index]
    {
        get
        {
            float?[] row = _transforms[index];
            if (row == null || !_scaleRows.TryGetValue(index, out float?[] scales))
                return row;
            // The same array is returned on every read of this index, so a caller keeping it must
            // copy it before the next read. Clearing first leaves nulls where the source row is
            // shorter than 7.
            Array.Clear(scales);
            Array.Copy(row, scales, Math.Min(row.Length, scales.Length));
            // Columns 3 to 5 are the translation columns.
            scales[3] = scales[4] = scales[5] = null;
            return scales;
        }
    }

    public IEnumerator<float?[]> GetEnumerator()
    {
        for (int i = 0; i < Count; i++)
            yield return this[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
