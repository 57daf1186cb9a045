using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// One <see cref="SwfSceneUi"/> clip: a pooled instance of a movie clip's node tree, placed by that
/// tree's own parent rather than by redrawing it. It implements the framework's clip contract, so
/// controller scripts reach a live scene exactly as they reach a live player. A container's children
/// are the nodes kept as children of its node; a text field is its <c>text</c> label; its timeline is
/// its AnimationPlayer.
/// </summary>
public sealed class SwfSceneClip : IPubClip
{
    /// <summary>
    /// One shader instance is shared by every clip. SetTint treats a material as its own only when
    /// it uses this exact instance, so a material with the same code is still foreign.
    /// </summary>
    private static readonly Shader TintShader = new()
    {
        Code = "shader_type canvas_item;\n" +
               "uniform vec3 tint_multiply = vec3(1.0);\n" +
               "uniform vec3 tint_offset = vec3(0.0);\n" +
               "void fragment() {\n    COLOR.rgb = COLOR.rgb * tint_multiply + tint_offset;\n}",
    };

    private readonly SwfSceneUi _scene;
    private readonly Node2D _node;

    private SwfSceneClip? _parent;
    private int _depth;
    private string _name;
    private readonly int _characterId;

    private SortedDictionary<int, SwfSceneClip>? _children;
    private Dictionary<string, SwfSceneClip>? _byName;
    private Label? _text;
    private bool _textLooked;
    private AnimationPlayer? _timeline;
    private bool _timelineLooked;
    private string _textFallback = string.Empty;

    // The template a pooled node was taken for, and the tint generation it was taken in; see Attach
    // and Remove.
    private Node2D? _spareOf;
    private int _spareGeneration;

    // The static timeline, when there is one: the table computed from the binary, the frame it holds
    // now, and the frame phase the frame clock carries between ticks.
    private readonly SwfFrameTable? _table;
    private int _frame = 1;
    private readonly int[] _stops;
    private readonly Dictionary<string, int> _labels;
    private readonly int _totalFrames;
    private bool _playing;
    private double _accumulated;

    internal SwfSceneClip(SwfSceneUi scene, Node2D node, SwfSceneClip? parent, string name, int depth)
    {
        _scene = scene;
        _node = node;
        _parent = parent;
        _name = name;
        _depth = depth;
        // Nodes without the meta read -1, as empty movie clips do. Such a clip never matches a
        // timeline placement's character.
        _characterId = node.HasMeta(SwfSceneMeta.Character) ? (int)node.GetMeta(SwfSceneMeta.Character) : -1;
        // A missing, zero or negative count reads as a single frame.
        _totalFrames = node.HasMeta(SwfSceneMeta.FrameCount)
            ? Math.Max(1, (int)node.GetMeta(SwfSceneMeta.FrameCount))
            : 1;
        SwfSceneUi.SharedTimeline? shared = scene.TimelineOf(_characterId);
        // The node's own table wins over the one shared by its character.
        _table = SwfSceneUi.TableOf(node) ?? shared?.Table;
        // With neither the meta nor a shared list, no frame stops the timeline.
        _stops = node.HasMeta(SwfSceneMeta.Stops) ? node.GetMeta(SwfSceneMeta.Stops).AsInt32Array() : shared?.Stops ?? [];
        _labels = SwfSceneUi.LabelsOf(node) ?? shared?.Labels;

        // A static timeline starts playing unless its first frame holds a stop.
        if (_table is not null && TotalFrames > 1 && Array.IndexOf(_stops, 1) < 0)
        {
            _playing = true;
            _scene.SetTicking(this, true);
        }
    }

    public Node2D Node => _node;

    public int Depth => _depth;

    public int CharacterId => _characterId;

    /// <summary>
    /// The children. Holding the collection marks the clips unshared, so a later detach recycles
    /// nothing: a script that kept a child may still be driving it. <see cref="ChildrenUnshared"/> reads
    /// without the mark, for the host's own bookkeeping.
    /// </summary>
    public IEnumerable<SwfSceneClip> Children
    {
        get
        {
            EnsureChildren();
            foreach (SwfSceneClip child in _children!.Values)
                child._spareOf = null;
            return _children.Values;
        }
    }

    internal IEnumerable<SwfSceneClip> ChildrenUnshared()
    {
        EnsureChildren();
        return _children!.Values;
    }

    public string Name => _name;

    // A node can be freed behind the clip. Every node-touching member reads through this rather than
    // trusting the handle.
    private bool Gone => !GodotObject.IsInstanceValid(_node);

    public float X
    {
        get => Gone ? 0 : _node.Position.X;
        set { if (!Gone) _node.Position = new Vector2(value, _node.Position.Y); }
    }

    public float Y
    {
        get => Gone ? 0 : _node.Position.Y;
        set { if (!Gone) _node.Position = new Vector2(_node.Position.X, value); }
    }

    public float Alpha
    {
        // Alpha runs 0 to 100: a Modulate alpha of 0.5 reads 50, and writing 150 clamps to fully
        // opaque.
        get => Gone ? 0 : _node.Modulate.A * 100f;
        set
        {
            if (Gone) return;
            Color color = _node.Modulate;
            color.A = Mathf.Clamp(value / 100f, 0, 1);
            _node.Modulate = color;
        }
    }

    public float XScale
    {
        // A freed node reads as unscaled.
        get => Gone ? 100 : _node.Scale.X * 100f;
        set { if (!Gone) _node.Scale = new Vector2(value / 100f, _node.Scale.Y); }
    }

    public float YScale
    {
        get => Gone ? 100 : _node.Scale.Y * 100f;
        set { if (!Gone) _node.Scale = new Vector2(_node.Scale.X, value / 100f); }
    }

    public float Rotation
    {
        get => Gone ? 0 : Mathf.RadToDeg(_node.Rotation);
        set { if (!Gone) _node.Rotation = Mathf.DegToRad(value); }
    }

    public bool Visible
    {
        get => !Gone && _node.Visible;
        set { if (!Gone) _node.Visible = value; }
    }

    /// <summary>
    /// Multiplies every pixel and offsets its three channels, with the alpha left alone. A node that
    /// already carries a material other than the tint is left untouched.
    /// </summary>
    public void SetTint(float redMultiply, float greenMultiply, float blueMultiply,
        float redOffset, float greenOffset, float blueOffset)
    {
        if (Gone)
            return;
        // Any other material already on the node is left alone. The node is only claimed when it
        // has none.
        if (_node.Material is not ShaderMaterial material || material.Shader != TintShader)
        {
            if (_node.Material is not null)
                return;
            material = new ShaderMaterial { Shader = TintShader };
            _node.Material = material;
        }

        // The Modulate colour is reset to white with its alpha kept, so the tint alone sets the
        // colour while Alpha still works.
        Color kept = _node.Modulate;
        _node.Modulate = new Color(1, 1, 1, kept.A);
        material.SetShaderParameter("tint_multiply", new Vector3(redMultiply, greenMultiply, blueMultiply));
        // Offsets come in 0–255 units and the shader works in 0–1, so an offset of 51 adds 0.2.
        material.SetShaderParameter("tint_offset", new Vector3(redOffset, greenOffset, blueOffset) / 255f);
        // This runs on every call, so children added since an earlier tint also pick up the
        // material.
        InheritMaterial(_node);
        // Spares taken before this tint no longer match the generation, so Remove frees them
        // instead of pooling them.
        _scene.TintGeneration++;
    }

    // Descendants without a material of their own take their parent's, so the tint reaches the whole
    // subtree.
    private static void InheritMaterial(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            // A child with its own material keeps it, but its descendants are still visited.
            if (child is CanvasItem { Material: null } canvas)
                canvas.UseParentMaterial = true;
            InheritMaterial(child);
        }
    }

    public void SetTextFormat(PubTextFormat format)
    {
        Label? label = TextLabel();
        if (label is null)
            return;

        if (format.Color is int color)
        {
            // The colour is 0xRRGGBB with an opaque alpha. For example, 0xFF8000 gives red 1,
            // green about 0.5, blue 0.
            label.AddThemeColorOverride("font_color",
                new Color(((color >> 16) & 0xFF) / 255f, ((color >> 8) & 0xFF) / 255f, (color & 0xFF) / 255f));
        }

        if (format.Size is int size)
        {
            // A size of zero or less keeps whatever size was set before.
            if (size > 0)
                label.AddThemeFontSizeOverride("font_size", size);
        }

        // An unknown or missing alignment leaves the current one in place.
        switch (format.Align)
        {
            case "left": label.HorizontalAlignment = HorizontalAlignment.Left; break;
            case "center": label.HorizontalAlignment = HorizontalAlignment.Center; break;
            case "right": label.HorizontalAlignment = HorizontalAlignment.Right; break;
            case "justify": label.HorizontalAlignment = HorizontalAlignment.Fill; break;
        }
    }

    public string Text
    {
        // Without a label, the text written is kept so that reading it back returns the same
        // string.
        get => TextLabel()?.Text ?? _textFallback;
        set
        {
            Label? label = TextLabel();
            if (label is not null)
                label.Text = value;
            else
                _textFallback = value;
        }
    }

    public float Height => TextLabel()?.Size.Y ?? 0;

    /// <summary>
    /// The height of the text as it lays out, at the label's own font, where Height reads the field's
    /// declared box; the two differ wherever the text wraps within the frame.
    /// </summary>
    public float TextHeight
    {
        get
        {
            Label? label = TextLabel();
            if (label is null || label.Text.Length == 0)
                return 0;
            // Three wrapped lines at a 20 px line height give 60.
            return label.GetLineCount() * label.GetLineHeight();
        }
    }

    public int CurrentFrame
    {
        get
        {
            // With a static table, _frame is the frame shown.
            if (_table is not null)
                return _frame;
            AnimationPlayer? timeline = Timeline();
            // Without the "timeline" animation assigned, the last frame sought is reported.
            if (timeline is null || timeline.AssignedAnimation != "timeline")
                return _frame;
            // The position in seconds times the rate, plus one. At 30 fps, 0.5 s reads frame 16.
            return Math.Clamp((int)Math.Round(timeline.CurrentAnimationPosition * _scene.FrameRate) + 1, 1, TotalFrames);
        }
    }

    public int TotalFrames => Gone ? 1 : _totalFrames;

    public void GotoAndStop(int frame) => Seek(frame, play: false);

    public void GotoAndStop(string label)
    {
        int frame = FrameOfLabel(label);
        // An unknown label gives -1 and the call does nothing.
        if (frame > 0)
            Seek(frame, play: false);
    }

    public void GotoAndPlay(int frame) => Seek(frame, play: true);

    public void Play()
    {
        // A single-frame clip never registers for ticking.
        if (TotalFrames <= 1)
            return;
        if (_table is not null)
        {
            SetPlaying(true);
            return;
        }
        AnimationPlayer? timeline = Timeline();
        if (timeline is null)
            return;
        timeline.Play("timeline");
    }

    public void Stop()
    {
        if (_table is not null)
        {
            SetPlaying(false);
            return;
        }
        Timeline()?.Pause();
    }

    public IPubClip? GetChild(string name)
    {
        EnsureChildren();
        SwfSceneClip? child = _byName!.GetValueOrDefault(name);
        if (child is not null)
            child._spareOf = null;
        return child;
    }

    public IPubClip? AttachMovie(string exportName, string instanceName, int depth)
    {
        Node2D? template = _scene.Template(exportName);
        return template is null ? null : Attach(template, instanceName, depth);
    }

    public IPubClip CreateEmptyMovieClip(string name, int depth)
    {
        var holder = new Node2D { Name = Engine_SwfScene.SafeName(name) };
        holder.SetMeta(SwfSceneMeta.Character, -1);
        return Place(holder, name, depth);
    }

    public int GetDepth() => _depth;

    /// <summary>
    /// A clip with no parent, including one already removed, is left as it is.
    /// </summary>
    public void RemoveMovieClip() => _parent?.Remove(this);

    public void SwapDepths(int depth)
    {
        if (_parent is null || depth == _depth)
            return;
        _parent.SwapChild(this, depth);
    }

    public int GetNextHighestDepth()
    {
        EnsureChildren();
        // This is one past the highest depth, or 0 with no children. Depths -5, 3 and 7 give 8.
        int next = 0;
        foreach (int depth in _children!.Keys)
        {
            if (depth >= next)
                next = depth + 1;
        }

        return next;
    }

    // Advances a static timeline at the scene's frame rate; the device calls this only while the clip
    // is registered through SetTicking.
    internal void Tick(double deltaSeconds)
    {
        // A stopped clip or a freed node takes itself off the device's tick list.
        if (!_playing || _table is null || !GodotObject.IsInstanceValid(_node))
        {
            SetPlaying(false);
            return;
        }

        // The step is a whole frame at the scene's rate, and a tick can cover any number of them.
        // Accumulating keeps the clip on the movie's clock whatever rate the display runs at.
        _accumulated += deltaSeconds;
        // At 30 fps a 0.05 s tick advances one frame and carries about 0.0167 s to the next tick.
        double step = 1.0 / _scene.FrameRate;
        // Reaching a stop ends the loop. SetPlaying then zeroes the carried time.
        while (_accumulated >= step && _playing)
        {
            _accumulated -= step;
            // Playing past the last frame wraps to frame 1.
            int next = _frame >= TotalFrames ? 1 : _frame + 1;
            RebuildFrame(next);
            // The stop frame is built before playback halts, so it stays on screen.
            if (Array.IndexOf(_stops, next) >= 0)
                SetPlaying(false);
        }
    }

    /// <summary>
    /// Puts the next child in: for a placement from the static timeline, a spare node the scene kept
    /// for the template when one is available, reset to the template's transform and colour;
    /// otherwise a fresh duplicate of the template.
    /// </summary>
    private SwfSceneClip Attach(Node2D template, string name, int depth, bool placed = false)
    {
        // Only static-timeline placements draw from the pool. AttachMovie always duplicates.
        bool pooled = placed && _scene.Spare(template);
        Node2D? pool = pooled ? _scene.TakeSpare(template) : null;
        Node2D node;
        if (pool is not null)
        {
            // A reused node keeps whatever its last placement or script left, so its transform and
            // colour are reset from the template.
            node = pool;
            node.Position = template.Position;
            node.Rotation = template.Rotation;
            node.Scale = template.Scale;
            node.Skew = template.Skew;
            node.Modulate = template.Modulate;
        }
        else
        {
            node = (Node2D)template.Duplicate();
        }

        node.Name = _scene.NodeName(name);
        // A new child always starts shown, even if the reused node was hidden.
        node.Visible = true;
        SwfSceneClip clip = Place(node, name, depth);
        _scene.Attached(template, node);
        if (pooled)
        {
            // The pool mark and generation are recorded after Place, for Remove to check.
            clip._spareOf = template;
            clip._spareGeneration = _scene.TintGeneration;
        }

        return clip;
    }

    private SwfSceneClip Place(Node2D node, string name, int depth)
    {
        EnsureChildren();
        // A depth holds one clip, so the occupant is removed first and either pooled or freed.
        if (_children!.TryGetValue(depth, out SwfSceneClip? occupant))
            Remove(occupant);

        // The depth is recorded on the node before it joins the tree.
        node.SetMeta(SwfSceneMeta.Depth, depth);
        _node.AddChild(node);
        SwfSceneClip clip = _scene.Wrap(node, this, name, depth);
        clip._parent = this;
        clip._depth = depth;
        _children[depth] = clip;
        // Unnamed clips are not indexed. A later clip with the same name takes over the lookup.
        if (name.Length > 0)
            _byName![name] = clip;
        Reorder();
        return clip;
    }

    private void Remove(SwfSceneClip clip)
    {
        EnsureChildren();
        _children!.Remove(clip._depth);
        // The name entry is dropped only if it still points here, because a later sibling may have
        // taken the name.
        if (_byName!.TryGetValue(clip._name, out SwfSceneClip? named) && ReferenceEquals(named, clip))
            _byName.Remove(clip._name);
        clip._parent = null;
        // The subtree is forgotten before the node is pooled or freed.
        clip.ForgetSubtree();

        if (GodotObject.IsInstanceValid(clip._node))
        {
            // QueueFree is deferred, so the node is detached now to leave the parent's children at
            // once.
            clip._node.GetParent()?.RemoveChild(clip._node);
            // A pooled node whose children were never built, torn out within the tint generation it
            // was taken in, goes back to the scene as a spare; anything else is freed.
            Node2D? from = clip._spareOf;
            if (from is not null && clip._children is null && clip._spareGeneration == _scene.TintGeneration)
            {
                clip._spareOf = null;
                _scene.KeepSpare(from, clip._node);
            }
            else
            {
                clip._node.QueueFree();
            }
        }
    }

    private void ForgetSubtree()
    {
        if (_children is not null)
        {
            foreach (SwfSceneClip child in _children.Values)
                child.ForgetSubtree();
        }
        _scene.Forget(_node);
    }

    private void SwapChild(SwfSceneClip clip, int depth)
    {
        EnsureChildren();
        int oldDepth = clip._depth;
        // An occupied target means the two clips exchange depths. Otherwise the old depth is
        // simply vacated.
        if (_children!.TryGetValue(depth, out SwfSceneClip? other))
        {
            other._depth = oldDepth;
            // The depth meta is kept in step so that a rebuilt child index finds the same depths.
            other._node.SetMeta(SwfSceneMeta.Depth, oldDepth);
            _children[oldDepth] = other;
        }
        else
        {
            _children.Remove(oldDepth);
        }

        clip._depth = depth;
        clip._node.SetMeta(SwfSceneMeta.Depth, depth);
        _children[depth] = clip;
        Reorder();
    }

    // Tree position follows the depth map, so overlaps and siblings draw in the movie's order.
    private void Reorder()
    {
        int index = 0;
        foreach (SwfSceneClip child in _children!.Values)
        {
            // Children whose node now sits under another parent are not moved.
            if (ReferenceEquals(child._node.GetParent(), _node))
                _node.MoveChild(child._node, index);
            index++;
        }
    }

    private void EnsureChildren()
    {
        if (Gone)
        {
            // Children of a clip removed mid-pass read as empty for the rest of it.
            _children ??= new SortedDictionary<int, SwfSceneClip>();
            _byName ??= new Dictionary<string, SwfSceneClip>();
            return;
        }

        if (_children is not null)
            return;

        _children = new SortedDictionary<int, SwfSceneClip>();
        _byName = new Dictionary<string, SwfSceneClip>(StringComparer.Ordinal);
        int next = 0;
        foreach (Node child in _node.GetChildren())
        {
            // Only Node2D children carrying a character count as clips. Labels, players and plain
            // nodes are skipped.
            if (child is not Node2D branch || !branch.HasMeta(SwfSceneMeta.Character))
                continue;
            // A missing depth goes one past the last assigned, and collisions move upward. Metas
            // 3, none and 3 give depths 3, 4 and 5.
            int depth = branch.HasMeta(SwfSceneMeta.Depth) ? (int)branch.GetMeta(SwfSceneMeta.Depth) : next;
            while (_children.ContainsKey(depth))
                depth++;
            next = depth + 1;
            // An existing wrapper is reused so that a clip handed out earlier stays the same
            // object.
            SwfSceneClip clip = _scene.Existing(branch) ?? _scene.Wrap(branch, this, (string)branch.Name, depth);
            clip._parent = this;
            clip._depth = depth;
            _children[depth] = clip;
            // With duplicate names, the last in tree order wins the lookup.
            _byName[clip._name] = clip;
        }
    }

    private Label? TextLabel()
    {
        if (Gone)
            return null;
        // The lookup is cached after the first call, so a label added later is never found.
        if (!_textLooked)
        {
            _textLooked = true;
            // A text field's label is the node's child named "text".
            _text = _node.GetNodeOrNull<Label>("text");
        }

        return _text;
    }

    private AnimationPlayer? Timeline()
    {
        if (Gone)
            return null;
        if (!_timelineLooked)
        {
            _timelineLooked = true;
            // The node's own "timeline" player carries the "timeline" animation built from the
            // movie's recorded frames.
            _timeline = _node.GetNodeOrNull<AnimationPlayer>("timeline");
        }

        return _timeline;
    }

    private void Seek(int frame, bool play)
    {
        if (Gone)
            return;
        int total = TotalFrames;
        // The frame is clamped, so 0 seeks frame 1 and 999 on a 10-frame clip seeks frame 10.
        frame = Math.Clamp(frame, 1, total);
        if (_table is not null)
        {
            RebuildFrame(frame);
            // Playback resumes only on a multi-frame clip and a frame that is not itself a stop.
            SetPlaying(play && total > 1 && Array.IndexOf(_stops, frame) < 0);
            return;
        }
        // Recorded so CurrentFrame can answer when the player has no usable animation.
        _frame = frame;

        AnimationPlayer? timeline = Timeline();
        if (timeline is null || total <= 1)
            return;
        // The animation must be assigned before seeking, and it is restarted when play is wanted
        // but stopped.
        if (timeline.AssignedAnimation != "timeline" || (play && !timeline.IsPlaying()))
            timeline.Play("timeline");
        // Frame 1 is 0 s, and frame 16 at 30 fps is 0.5 s. The pose is applied immediately.
        timeline.Seek((frame - 1) / _scene.FrameRate, update: true);
        if (!play)
            timeline.Pause();
    }

    private void SetPlaying(bool playing)
    {
        // A repeated Play or Stop keeps the carried phase.
        if (_playing == playing)
            return;
        _playing = playing;
        _accumulated = 0;
        _scene.SetTicking(this, playing);
    }

    // Stops the static timeline without touching the table or the device's clock.
    internal void ReleaseTimeline() => _playing = false;

    /// <summary>
    /// Brings the clip to the frame of the static timeline: the children that change are built or
    /// moved, each placement applied to its node, and only what the new frame no longer contains is
    /// torn.
    /// </summary>
    private void RebuildFrame(int frame)
    {
        // The frame is recorded even when nothing is rebuilt.
        _frame = frame;
        if (_scene.Released || _table is null || frame < 1 || frame > _table.Count)
            return;

        EnsureChildren();
        ReadOnlySpan<SwfPlacement> placements = _table.Placements(frame);
        for (int i = 0; i < placements.Length; i++)
        {
            SwfPlacement place = placements[i];
            int depth = place.Depth;
            // A depth whose character changed gets a new child. Place removes the old occupant.
            if (!_children!.TryGetValue(depth, out SwfSceneClip? child) || child._characterId != place.Character)
            {
                Node2D? template = _scene.Template(place.Character);
                if (template is null)
                    continue;
                // Unnamed placements are named from their depth, so depth 5 becomes "d5".
                child = Attach(template, place.Name ?? "d" + depth, depth, placed: true);
            }

            // An existing child only takes the new matrix and tint. Its own subtree and state
            // stay.
            ApplyPlacement(child._node, place);
        }

        // Removal waits until enumeration ends, because changing a SortedDictionary
        // mid-enumeration throws.
        List<SwfSceneClip>? absent = null;
        foreach ((int depth, SwfSceneClip child) in _children!)
        {
            // Any child at a depth this frame does not place is torn out, including ones attached
            // by scripts.
            if (!_table.Places(frame, depth))
                (absent ??= []).Add(child);
        }

        if (absent is not null)
        {
            foreach (SwfSceneClip clip in absent)
                Remove(clip);
        }
    }

    private static void ApplyPlacement(Node2D node, in SwfPlacement place)
    {
        // A placement without a matrix or tint leaves the node's current value.
        if (place.Matrix is Transform2D transform)
            node.Transform = transform;
        if (place.Tint is Color tint)
            node.Modulate = tint;
    }

    private int FrameOfLabel(string label)
    {
        // The static table's labels win. Animation markers are only consulted without them.
        if (_labels is not null && _labels.TryGetValue(label, out int frame))
            return frame;
        AnimationPlayer? timeline = Timeline();
        if (timeline is null || !timeline.HasAnimation("timeline"))
            return -1;
        Animation animation = timeline.GetAnimation("timeline");
        if (!animation.HasMarker(label))
            return -1;
        // A marker at 1.0 s at 24 fps is frame 25.
        return (int)Math.Round(animation.GetMarkerTime(label) * _scene.FrameRate) + 1;
    }
}
