/*
 * Maps HUD statements onto per-node output arrays that are indexed by node ordinal. The
 * constructor indexes the node paths once. Resolve turns a statement path into ordinals, and Apply
 * clears the caller's arrays, seeds the slide owners, replays the statements in stamp order and
 * passes each resolved set of ordinals to Land, which writes only the fields the statement
 * carries. Apply reuses one internal list and resets Mapped, Unmapped and UnmappedPaths on every
 * call, so they describe only the latest call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

public sealed class Fable3HudStatements
{
    /// <summary>
    /// Length of one transform row; Land fills only indices 0 to 2, with the position.
    /// </summary>
    public const int TransformWidth = 6;

    public const string RootPath = "Scene";

    public const string LayerSegment = "Layer";

    /// <summary>
    /// Resolves a prefix and suffix split at a colon, so "Hud:Health" is passed as ("Hud",
    /// "Health").
    /// </summary>
    private readonly System.Func<string, string, IReadOnlyList<int>> _bound;

    /// <summary>
    /// Optional lookup for kind-based statements; it gets a null hash when the statement sets
    /// EveryName. Without it, kind-based statements reach no node.
    /// </summary>
    private readonly System.Func<Engine_UiBindings.Kind, uint?, IReadOnlyList<int>>? _named;

    /// <summary>
    /// Ordinal of the first empty path, or -1 when no path is empty.
    /// </summary>
    private readonly int _root;

    private readonly int[] _slideOwners;

    private readonly int _count;

    /// <summary>
    /// Holds the first ordinal for each non-empty path; TryAdd drops later duplicates.
    /// </summary>
    private readonly Dictionary<string, int> _byPath = new(StringComparer.Ordinal);

    private readonly List<Statement> _ordered = new();

    public List<string> UnmappedPaths { get; } = new();

    public Fable3HudStatements(IReadOnlyList<string> paths, System.Func<string, string, IReadOnlyList<int>> bound, IReadOnlyList<int> slideOwners, System.Func<Engine_UiBindings.Kind, uint?, IReadOnlyList<int>>? named = null)
    {
        _count = paths.Count;
        _bound = bound;
        _named = named;
        _root = -1;
        for (int i = 0; i < paths.Count; i++)
        {
            if (paths[i].Length == 0) _root = _root < 0 ? i : _root;
            else _byPath.TryAdd(paths[i], i);
        }
        // Copied here so later changes to the caller's list do not alter which nodes Apply seeds.
        _slideOwners = new int[slideOwners.Count];
        for (int i = 0; i < slideOwners.Count; i++) _slideOwners[i] = slideOwners[i];
    }

    public int Unmapped { get; private set; }

    public int Mapped { get; private set; }

    public IReadOnlyList<int> Resolve(string path)
    {
        // The reserved name reaches the root node even though the root's own path is empty.
        if (path == RootPath) return _root < 0 ? Array.Empty<int>() : new[] { _root };

        // "#3" selects ordinal 3 directly when the count is above 3; NumberStyles.None accepts
        // digits only, so "#-1" and "# 3" give nothing.
        if (path.Length > 1 && path[0] == '#')
            return int.TryParse(path[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var ordinal) && ordinal >= 0 && ordinal < _count
                ? new[] { ordinal } : Array.Empty<int>();

        // A colon after the first character marks a bound reference, unless a dot comes before it,
        // as in "Layer.A:b", which is then looked up as a plain path.
        int colon = path.IndexOf(':');
        if (colon > 0)
        {
            int dot = path.IndexOf('.');
            if (dot < 0 || dot > colon) return _bound(path[..colon], path[(colon + 1)..]);
        }

        // Tries the exact path first, then the same name under the Layer prefix, so "Health" can
        // match "Layer.Health".
        if (_byPath.TryGetValue(path, out int node) || _byPath.TryGetValue($"{LayerSegment}.{path}", out node)) return new[] { node };
        return Array.Empty<int>();
    }

    public void Apply(
        IEnumerable<Statement> statements,
        int[] slides,
        float?[] opacity,
        string[] texts,
        float?[] times,
        float?[][]? transforms = null,
        uint[]? textures = null,
        ulong[]? slideStamps = null,
        (float R, float G, float B, float A)?[]? colours = null)
    {
        // Every output starts cleared, so no value from a previous call survives unless a
        // statement writes it again.
        Array.Clear(slides, 0, slides.Length);
        if (colours is not null) Array.Clear(colours, 0, colours.Length);
        Array.Clear(opacity, 0, opacity.Length);
        Array.Clear(texts, 0, texts.Length);
        Array.Clear(times, 0, times.Length);
        if (transforms is not null) Array.Clear(transforms, 0, transforms.Length);
        if (textures is not null) Array.Clear(textures, 0, textures.Length);
        if (slideStamps is not null) Array.Clear(slideStamps, 0, slideStamps.Length);

        // Slide owners default to state 1; owners outside the slides array are skipped.
        foreach (int owner in _slideOwners)
            if (owner >= 0 && owner < slides.Length) slides[owner] = 1;

        _ordered.Clear();
        _ordered.AddRange(statements);
        // Ascending stamp order lets later statements overwrite earlier ones on the same node;
        // List.Sort is not stable, so the order among equal stamps is not fixed.
        _ordered.Sort(static (a, b) => a.Stamp.CompareTo(b.Stamp));

        Mapped = 0;
        Unmapped = 0;
        UnmappedPaths.Clear();
        foreach (var statement in _ordered)
        {
            if (statement.Kind is { } kind)
            {
                // Kind-based statements bypass path resolution; when no node matches they are
                // skipped without counting as unmapped.
                var named = _named?.Invoke(kind, statement.EveryName ? null : statement.NameHash) ?? Array.Empty<int>();
                if (named.Count > 0) { Mapped++; Land(statement, named, slides, opacity, texts, times, transforms, textures, slideStamps, colours); }
                continue;
            }

            var resolved = Resolve(statement.Path);
            // Every unresolved path is counted and recorded, duplicates included.
            if (resolved.Count == 0) { Unmapped++; UnmappedPaths.Add(statement.Path); continue; }

            Mapped++;
            Land(statement, resolved, slides, opacity, texts, times, transforms, textures, slideStamps, colours);
        }
    }

    private void Land(
        Statement statement,
        IReadOnlyList<int> ordinals,
        int[] slides,
        float?[] opacity,
        string[] texts,
        float?[] times,
        float?[][]? transforms,
        uint[]? textures,
        ulong[]? slideStamps,
        (float R, float G, float B, float A)?[]? colours)
    {
        foreach (int ordinal in ordinals)
        {
            // Ordinals outside the indexed paths are ignored, and so is any ordinal beyond a
            // shorter output array.
            if (ordinal < 0 || ordinal >= _count) continue;

            if (statement.State is { } state)
            {
                if (ordinal < slides.Length)
                {
                    slides[ordinal] = state;
                    if (slideStamps is not null && ordinal < slideStamps.Length) slideStamps[ordinal] = statement.Stamp;
                }
            }
            if (statement.Opacity is { } alpha && ordinal < opacity.Length) opacity[ordinal] = alpha;
            if (statement.Text is { } copy && ordinal < texts.Length) texts[ordinal] = copy;
            if (statement.Time is { } wave && ordinal < times.Length) times[ordinal] = wave;

            if (statement.Position is { } location && transforms is not null && ordinal < transforms.Length)
            {
                // Rows are allocated on first use; indices 3 to 5 stay null here.
                var row = transforms[ordinal] ??= new float?[TransformWidth];
                row[0] = location.X; row[1] = location.Y; row[2] = location.Z;
            }
            if (statement.Texture is { Length: > 0 } file && textures is not null && ordinal < textures.Length)
                textures[ordinal] = Peldelix.Core.Engine_GameHash.ResourcePath(file);

            if (statement.Colour is { } tint && colours is not null && ordinal < colours.Length) colours[ordinal] = tint;
            // Runs after the texture-file step, so a nonzero precomputed hash overrides the hash
            // taken from Texture.
            if (statement.TextureHash != 0 && textures is not null && ordinal < textures.Length) textures[ordinal] = statement.TextureHash;
        }
    }

    /// <summary>
    /// One HUD change; null fields and zero hashes are not written. When Kind is set, it replaces
    /// Path as the way the target nodes are found.
    /// </summary>
    public readonly record struct Statement(
        string Path,
        int? State,
        float? Opacity,
        string? Text,
        float? Time,
        ulong Stamp,
        (float X, float Y, float Z)? Position = null,
        string? Texture = null,
        Engine_UiBindings.Kind? Kind = null,
        uint NameHash = 0,
        bool EveryName = false,
        uint TextureHash = 0,
        (float R, float G, float B, float A)? Colour = null);
}
