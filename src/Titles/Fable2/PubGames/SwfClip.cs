/*
 * SwfClip is a runtime display-list node: it wraps a sprite's frame list, indexes its children by
 * depth and by instance name, and follows MovieClip playhead rules. Whenever the current frame
 * changes, RebuildFrame replays remove and place tags from frame 1 up to that frame. It then
 * reconciles the result with the existing children: children whose depth is gone are dropped,
 * children showing the same character get the new placement, and any other depth gets a new clip,
 * which builds its own first frame in its constructor. Advance moves the playhead with looping and
 * honours stop flags, then recurses into every child. A placement is split into pixel X/Y,
 * percentage scales, rotation in degrees, Tint and Alpha, and LocalTransform puts these back
 * together.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Display-list clip: MovieClip playhead semantics over an <see cref="SwfSprite"/>.
/// </summary>
public sealed class SwfClip : IPubClip
{
    private readonly SwfStage _stage;
    private readonly SwfSprite _sprite;
    /// <summary>
    /// SortedDictionary keeps enumeration in ascending depth order, which is the order children are
    /// reconciled and advanced in.
    /// </summary>
    private readonly SortedDictionary<int, SwfClip> _children = new();
    /// <summary>
    /// Lookup for GetChild, compared case-sensitively. Clips with an empty name are never entered.
    /// </summary>
    private readonly Dictionary<string, SwfClip> _byName = new(StringComparer.Ordinal);
    private int _currentFrame = 1;
    private bool _playing;
    /// <summary>
    /// Holds the frame the children were last built for; RebuildFrame does nothing while it equals
    /// _currentFrame.
    /// </summary>
    private int _builtFrame;

    internal SwfClip(SwfStage stage, SwfClip? parent, int characterId, int depth, string name)
    {
        _stage = stage;
        Parent = parent;
        CharacterId = characterId;
        Depth = depth;
        Name = name;
        // This is null when the id is not in Sprites, including -1 for empty clips. TotalFrames is
        // then 1, and the frame methods change nothing on the display list.
        _sprite = stage.Document.Sprites.GetValueOrDefault(characterId);
        _playing = _sprite is { Frames.Count: > 1 };
        _builtFrame = 0; // force the initial build at frame 1
        // The constructor builds frame 1 and then applies that frame's stop flag, so playback can
        // halt before the first Advance.
        RebuildFrame();
        ApplyFrameStop();
    }

    public SwfClip? Parent { get; }
    public int CharacterId { get; }
    public int Depth { get; private set; }
    public string Name { get; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Rotation { get; set; }
    public float Alpha { get; set; } = 100f;
    public float XScale { get; set; } = 100f;
    public float YScale { get; set; } = 100f;
    public bool Visible { get; set; } = true;
    /// <summary>Height in pixels of the edit-text field's bounds.</summary>
    public float Height
    {
        get
        {
            // Clips whose character is not an edit-text field report 0.
            if (!_stage.Document.EditTexts.TryGetValue(CharacterId, out var field)) return 0f;
            // EditText bounds are twips; one Flash pixel is 20.
            return field.Bounds.Height / SwfShapeGeometry.TwipsPerPixel;
        }
    }

    /// <summary>Laid-out text height in pixels.</summary>
    public float TextHeight
    {
        get
        {
            if (!_stage.Document.EditTexts.TryGetValue(CharacterId, out var field)) return 0f;
            // The font comes from the stage's font provider first, then from the document's fonts.
            // If neither has it, the height is 0.
            var font = _stage.Fonts?.Resolve(field.FontId)
                        ?? _stage.Document.Fonts.GetValueOrDefault(field.FontId);
            if (font == null) return 0f;
            // An empty runtime Text falls back to the field's initial text for measuring.
            var content = Text.Length != 0 ? Text : field.InitialText;
            var plain = SwfTextRenderer.PlainText(content, field.Html);
            return SwfTextRenderer.MeasureHeight(field, font, plain) / SwfShapeGeometry.TwipsPerPixel;
        }
    }

    /// <summary>Last placed blend mode (SWF ordinal).</summary>
    public int BlendMode { get; private set; }
    /// <summary>EditText runtime text buffer.</summary>
    public string Text { get; set; } = string.Empty;
    /// <summary>Runtime colour tint.</summary>
    public SwfColorTransform Tint { get; set; } = SwfColorTransform.Identity;

    public int CurrentFrame => _currentFrame;
    public int TotalFrames => _sprite?.Frames.Count ?? 1;
    public IReadOnlyDictionary<int, SwfClip> Children => _children;

    public void GotoAndStop(int frame)
    {
        // Out-of-range frames are clamped: 0 lands on 1, and 99 on a 5-frame sprite lands on 5.
        // Neither goto method consults the target frame's stop flag; only the constructor and
        // Advance do.
        _currentFrame = Mathf.Clamp(frame, 1, TotalFrames);
        _playing = false;
        RebuildFrame();
    }

    public void GotoAndStop(string label)
    {
        var frame = FrameOfLabel(label);
        // An unknown label, or a clip without a sprite, leaves the clip unchanged.
        if (frame > 0) GotoAndStop(frame);
    }

    public void GotoAndPlay(int frame)
    {
        _currentFrame = Mathf.Clamp(frame, 1, TotalFrames);
        _playing = true;
        RebuildFrame();
    }

    public void Play() => _playing = true;
    public void Stop() => _playing = false;

    /// <summary>Advance the playhead one tick, looping like a MovieClip.</summary>
    public void Advance()
    {
        if (_playing && TotalFrames > 1)
        {
            // The playhead wraps from the last frame to 1, so a 3-frame sprite goes 1→2→3→1. The
            // stop flag is checked after arriving, so a stopping frame is built and then playback
            // halts.
            _currentFrame = _currentFrame >= TotalFrames ? 1 : _currentFrame + 1;
            RebuildFrame();
            ApplyFrameStop();
        }
        // Children created by this tick's rebuild are advanced in the same tick.
        foreach (var child in _children.Values) child.Advance();
    }

    public IPubClip? GetChild(string name) => _byName.GetValueOrDefault(name);

    public IPubClip? AttachMovie(string exportName, string instanceName, int depth)
    {
        // An unknown export name returns null and places nothing; a known one replaces whatever
        // clip held that depth.
        if (!_stage.Document.TryGetExport(exportName, out var characterId)) return null;
        var clip = new SwfClip(_stage, this, characterId, depth, instanceName);
        Place(depth, clip);
        return clip;
    }

    public IPubClip CreateEmptyMovieClip(string name, int depth)
    {
        // Character -1 has no sprite, so this clip never rebuilds and holds only children added by
        // script.
        var clip = new SwfClip(_stage, this, characterId: -1, depth, name);
        Place(depth, clip);
        return clip;
    }

    public int GetDepth() => Depth;

    /// <summary>
    /// A clip without a parent does nothing.
    /// </summary>
    public void RemoveMovieClip() => Parent?.Remove(Depth);

    public void SwapDepths(int depth)
    {
        if (Parent == null || depth == Depth) return;
        Parent.SwapChild(this, depth);
    }

    /// <summary>
    /// If another child holds the target depth, the two exchange depths. For example, the clip at 3
    /// moving to 7, where B sits, puts B at 3 and the clip at 7. Names do not change, so _byName
    /// stays as it is.
    /// </summary>
    private void SwapChild(SwfClip clip, int depth)
    {
        var original = clip.Depth;
        _children.TryGetValue(depth, out var occupant);
        _children.Remove(original);
        if (occupant != null)
        {
            occupant.Depth = original;
            _children[original] = occupant;
        }
        clip.Depth = depth;
        _children[depth] = clip;
    }

    public int GetNextHighestDepth()
    {
        // Returns one above the largest depth, or 0 when there are no children or all depths are
        // negative. Depths {-5, 2, 4} give 5.
        var highest = 0;
        foreach (var depth in _children.Keys)
            if (depth >= highest) highest = depth + 1;
        return highest;
    }

    private void Place(int depth, SwfClip clip)
    {
        // The displaced clip's name entry is removed first. The new clip's name then takes over
        // that key even if another child already used it.
        if (_children.TryGetValue(depth, out var previous)) _byName.Remove(previous.Name);
        _children[depth] = clip;
        if (clip.Name.Length != 0) _byName[clip.Name] = clip;
    }

    private void Remove(int depth)
    {
        if (!_children.TryGetValue(depth, out var child)) return;
        _byName.Remove(child.Name);
        _children.Remove(depth);
    }

    private int FrameOfLabel(string label)
    {
        if (_sprite == null) return -1;
        for (var i = 0; i < _sprite.Frames.Count; i++)
            if (string.Equals(_sprite.Frames[i].Label, label, StringComparison.Ordinal)) return i + 1;
        return -1;
    }

    private void ApplyFrameStop()
    {
        if (_sprite == null) return;
        var index = _currentFrame - 1;
        if (index >= 0 && index < _sprite.Frames.Count && _sprite.Frames[index].Stops)
            _playing = false;
    }

    /// <summary>Make the direct children match the display list at the current frame:
    /// replay all control tags up to it (flash.display.MovieClip semantics) and reconcile
    /// the result against the children we already hold by depth.</summary>
    private void RebuildFrame()
    {
        if (_sprite == null || _sprite.Frames.Count == 0 || _builtFrame == _currentFrame) return;
        var display = new SortedDictionary<int, SwfPlaceObject>();
        // Replaying from frame 1 every time means jumping backwards yields the same list as
        // playing forward. The work grows with the frame number. Within a frame, removes are
        // applied before places.
        for (var i = 0; i < _currentFrame && i < _sprite.Frames.Count; i++)
        {
            var frame = _sprite.Frames[i];
            foreach (var depth in frame.Removes) display.Remove(depth);
            foreach (var place in frame.Places)
            {
                // A move without a character id merges into the entry already at that depth, so
                // fields it leaves out keep their earlier values. Any other placement, including
                // such a move at an empty depth, replaces the entry whole.
                if (place.IsMove && place.CharacterId < 0 && display.TryGetValue(place.Depth, out var previous))
                    display[place.Depth] = Merge(previous, place);
                else
                    display[place.Depth] = place;
            }
        }
        // Every child at a depth the replayed list lacks is removed, including clips added by
        // AttachMovie or CreateEmptyMovieClip.
        var stale = new List<int>();
        foreach (var depth in _children.Keys)
            if (!display.ContainsKey(depth)) stale.Add(depth);
        foreach (var depth in stale) Remove(depth);

        foreach (var (depth, place) in display)
        {
            // When the character is the same, the existing instance keeps its playhead and runtime
            // state, and only its placement is updated. ApplyPlacement changes only the fields the
            // placement carries.
            if (_children.TryGetValue(depth, out var existing) && existing.CharacterId == place.CharacterId)
            {
                existing.ApplyPlacement(place);
                continue;
            }
            var child = new SwfClip(_stage, this, place.CharacterId, depth, place.Name);
            child.ApplyPlacement(place);
            Place(depth, child);
        }
        _builtFrame = _currentFrame;
    }

    /// <summary>PlaceObject2 partial update: unspecified fields persist.</summary>
    internal void AttachPlaced(SwfPlaceObject place) => Apply(place);

    /// <summary>
    /// Builds a new placement from the earlier one, taking each field from the move only when the
    /// move sets it. Matrix and colour transform follow their Has flags, ratio and clip depth apply
    /// when ≥0, name when non-empty, and blend mode when &gt;0. Depth and character always come
    /// from the earlier placement.
    /// </summary>
    private static SwfPlaceObject Merge(SwfPlaceObject previous, SwfPlaceObject move) => new()
    {
        Depth = previous.Depth,
        CharacterId = previous.CharacterId,
        IsMove = true,
        HasMatrix = move.HasMatrix || previous.HasMatrix,
        Matrix = move.HasMatrix ? move.Matrix : previous.Matrix,
        HasColorTransform = move.HasColorTransform || previous.HasColorTransform,
        ColorTransform = move.HasColorTransform ? move.ColorTransform : previous.ColorTransform,
        Ratio = move.Ratio >= 0 ? move.Ratio : previous.Ratio,
        Name = move.Name.Length != 0 ? move.Name : previous.Name,
        ClipDepth = move.ClipDepth >= 0 ? move.ClipDepth : previous.ClipDepth,
        BlendMode = move.BlendMode > 0 ? move.BlendMode : previous.BlendMode,
    };

    private void Apply(SwfPlaceObject place)
    {
        _children.TryGetValue(place.Depth, out var existing);
        // A move without a character id modifies the child already at that depth;
        // otherwise (re)place a fresh instance of the described character.
        if (place.IsMove && existing != null && place.CharacterId < 0)
        {
            existing.ApplyPlacement(place);
            return;
        }
        // A fresh placement needs a character id; a move without one at an empty depth is ignored.
        if (place.CharacterId < 0) return;
        var clip = new SwfClip(_stage, this, place.CharacterId, place.Depth, place.Name);
        clip.ApplyPlacement(place);
        Place(place.Depth, clip);
    }

    private void ApplyPlacement(SwfPlaceObject place)
    {
        if (place.HasMatrix)
        {
            var m = place.Matrix;
            // Translation is converted from twips to pixels, so 200 twips become X = 10.
            X = m.TranslateX / SwfShapeGeometry.TwipsPerPixel;
            Y = m.TranslateY / SwfShapeGeometry.TwipsPerPixel;
            // Each scale is the length of a basis column. ScaleX 0 with RotateSkew0 1 gives scale
            // 1, so XScale is 100, and the rotation is atan2(1, 0) = 90°. Skew is not kept.
            var scaleX = Mathf.Sqrt(m.ScaleX * m.ScaleX + m.RotateSkew0 * m.RotateSkew0);
            var scaleY = Mathf.Sqrt(m.ScaleY * m.ScaleY + m.RotateSkew1 * m.RotateSkew1);
            XScale = scaleX * 100f;
            YScale = scaleY * 100f;
            Rotation = Mathf.RadToDeg(Mathf.Atan2(m.RotateSkew0, m.ScaleX));
        }
        // Only values above 1 are recorded; 0 or 1 leave the previous BlendMode in place.
        if (place.BlendMode > 1) BlendMode = place.BlendMode;
        // r/g/b with offsets stays part of Tint, while the alpha lives solely on
        // Alpha (0–100).
        if (place.HasColorTransform)
        {
            // Tint takes the transform with its alpha multiplier forced to 1. Alpha takes the
            // placement's multiplier as a percentage, so 0.5 gives 50.
            var ct = place.ColorTransform;
            ct.AlphaMultiply = 1f;
            Tint = ct;
            ct = place.ColorTransform;
            Alpha = ct.AlphaMultiply * 100f;
        }
    }

    public Transform2D LocalTransform()
    {
        // The matrix is rebuilt as rotation times scale with the origin converted back to twips,
        // so X = 10 gives 200.
        var rad = Mathf.DegToRad(Rotation);
        var cos = Mathf.Cos(rad);
        var sin = Mathf.Sin(rad);
        var sx = XScale / 100f;
        var sy = YScale / 100f;
        return new Transform2D(
            new Vector2(cos * sx, sin * sx),
            new Vector2(-sin * sy, cos * sy),
            new Vector2(X, Y) * SwfShapeGeometry.TwipsPerPixel);
    }
}
