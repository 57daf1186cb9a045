/*
 * Builds the retained HUD pieces as Godot nodes and keeps per-piece state for later redraws.
 * BuildPiece turns a layout piece into a Built: it takes art from Art.Build, or an empty mesh for
 * text-driven pieces, parents it under this view, binds it to the screen's element tree and its
 * tracks, and appends it to _built. FinishBuild logs the totals. BuildMeterCopies replaces earlier
 * meter copies with new ones cloned from the layout piece each style names. KeyOrdinals pairs a
 * copy's element subtree with its source's. ResolvedFor gives a copy with slide overrides a
 * private resolver seeded from the frame's slides, inputs and opacities, while the pip, icon and
 * bar methods restyle built nodes on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Ui;

/// <summary>Build and redraw retained HUD pieces; value reads stay behind Engine_HudValues.</summary>
public sealed partial class Engine_HudView : Node3D, Peldelix.Ui.IEvaluatedExpressionHud
{
    /// <summary>Rebuild the added meters' copies of their styles' art, freeing the copies built before.</summary>
    private void BuildMeterCopies(bool shared, int generation)
    {
        // Walks backwards so that RemoveAt(i) never shifts an entry still to be visited. Only
        // entries with a MeterGeneration of zero or more are dropped, so ordinary pieces survive
        // the rebuild.
        for (var i = _built.Count - 1; i >= 0; i--)
        {
            var built = _built[i];
            if (built.MeterGeneration < 0)
                continue;

            // The node may already have been freed elsewhere, so QueueFree runs only on a
            // still-valid instance; the list entry is removed either way.
            if (GodotObject.IsInstanceValid(built.Node))
                built.Node.QueueFree();
            _built.RemoveAt(i);
        }

        // In the editor the old copies are still cleared, but no new ones are built.
        if (Engine.IsEditorHint())
            return;

        var missing = new List<string>();
        // The seat number passed is 2 for player two and 1 otherwise.
        foreach (var copy in Engine_HudModMeters.CopiesFor(ForPlayerTwo ? 2 : 1, shared))
        {
            Engine_HudLayout.Piece? found = null;
            // Takes the first layout piece whose Id equals the style's CloneOf.
            foreach (var piece in Layout.Pieces)
                if (piece.Id == copy.Style.CloneOf)
                {
                    found = piece;
                    break;
                }

            if (found is not { } origin)
            {
                // _missingCopyArt is a set kept across calls, so each missing CloneOf name warns
                // only once, however many meters or rebuilds name it.
                if (_missingCopyArt.Add(copy.Style.CloneOf))
                    GD.PushWarning($"[hud-mods] meter '{copy.Meter.Id}': hud.bgf binds no '{copy.Style.CloneOf}' to copy; " +
                                   $"nothing is drawn for style '{copy.Style.Name}'");
                continue;
            }

            var placed = origin;
            placed.Id = copy.Record.Id;
            // The copy keeps the origin's art fields but is pinned top-centre at the copy's own
            // offset, with no strip list, zero depth, and marked as placed.
            placed.Anchor = Engine_HudLayout.Anchor.TopCentre;
            placed.Offset = copy.Offset;
            placed.Strip = null;
            placed.Depth = 0f;
            placed.Placed = true;
            // A null result means no art resolved. The id is already in missing and is reported in
            // one warning after the loop.
            var built = BuildPiece(placed, missing);
            if (built == null)
                continue;

            // Origin, generation and meter id mark this entry as a meter copy; the next rebuild
            // and DescribeMeterCopies rely on that mark.
            built.Origin = origin;
            built.MeterGeneration = generation;
            built.MeterId = copy.Meter.Id;
            ApplyClone(built, copy.Record);
            if (MergedBounds(built.Node) is { } bounds)
            {
                built.ArtSize = new Vector2(bounds.Size.X, bounds.Size.Y);
                // Centres the art horizontally and lifts its top edge to y=0. For example, bounds
                // at x=-2 with width 4 and End.Y=3 give a shift of (0, -3, 0).
                built.ArtShift = new Vector3(-(bounds.Position.X + bounds.Size.X * 0.5f), -bounds.End.Y, 0f);
            }

            GD.Print($"[hud-mods] meter '{copy.Meter.Id}' is a copy of '{origin.Id}' ({copy.Style.Name}), " +
                     $"lit on slide {copy.Style.RaiseSlide} of its own");
        }

        if (missing.Count > 0)
            GD.PushWarning("[hud-mods] meter copies with no art: " + string.Join(", ", missing));

        _refreshed = false;
    }

    /// <summary>
    ///     The resolver for <see cref="Built" />s that ride a slide of their own, or drawn/active flags that differ
    ///     from <see cref="Resolve" />: one frame's, and only when some override or flag differs from the frame's.
    /// </summary>
    private Engine_UiElementResolve ResolvedFor(Built built, bool read)
    {
        // Pieces with no slide overrides, or a screen with no document, simply share the frame's
        // Resolve.
        var own = built.SlideOverrides;
        if (own == null || own.Count == 0 || Screen is not
            {
                Document: { } document
            })
            return Resolve;
        var count = Screen.Nodes.Length;
        // The buffers are rebuilt when absent or when the screen's node count changed. The subtree
        // list is filled only here, with each overridden track and every ordinal InSubtree reports
        // under it.
        if (built.OwnResolve == null || built.OwnSlides == null || built.OwnSlides.Length != count)
        {
            built.OwnResolve = new Engine_UiElementResolve(Screen);
            built.OwnSlides = new int[count];
            built.OwnActive = new bool[count];
            built.OwnStated = new float?[count];
            built.OwnSwitched = new bool[count];
            built.OwnSubtree = [];
            foreach (var (track, overridden) in own)
            {
                for (var ordinal = 0; ordinal < count; ordinal++)
                    if (ordinal == track || InSubtree(Screen, ordinal, track))
                        built.OwnSubtree.Add(ordinal);
            }
        }
        else if (!read)
        {
            // With current buffers and read false, the cached resolver is returned as last filled,
            // without re-reading the frame.
            return built.OwnResolve;
        }

        var slides = built.OwnSlides;
        var active = built.OwnActive;
        var stated = built.OwnStated;
        var switched = built.OwnSwitched;
        for (var i = 0; i < count; i++)
        {
            // Each slot starts from the frame's state. Slide 0 is used when LiveSlides is missing
            // or too short, active is true when ActiveInputs is missing or too short, and stated
            // opacity is null when absent.
            slides[i] = LiveSlides is { } live && i < live.Count ? live[i] : 0;
            active[i] = ActiveInputs is not { } inputs || i >= inputs.Count || inputs[i];
            stated[i] = StatedOpacity is { } opacities && i < opacities.Count ? opacities[i] : null;
            switched[i] = false;
        }

        foreach (var subtree in built.OwnSubtree)
        {
            // Every element under an overridden track starts switched and active, before the
            // override's slide entries are applied.
            switched[subtree] = true;
            active[subtree] = true;
        }

        foreach (var (track, overridden) in own)
        {
            // Tracks outside the node range are skipped. An in-range track whose slide SlideOf
            // cannot find still gets the overridden slide number.
            if (track < 0 || track >= count)
                continue;

            slides[track] = overridden;
            if (Engine_UiElementResolve.SlideOf(document, track, overridden) is not { } slide)
                continue;

            Engine_UiElementResolve.ReleaseSlideEntries(document, slide, active, stated);
            // Entries the overriding slide marks inactive clear their switched flag. For example,
            // with track 5 overridden and child 6 inactive on that slide, switched[6] ends false
            // while active[6] stays as ReleaseSlideEntries left it.
            foreach (var entry in slide.Entries)
                if (!entry.Active && entry.ElementOrdinal is >= 0 && entry.ElementOrdinal < count)
                    switched[entry.ElementOrdinal] = false;
        }

        // Stated opacities are passed only when the frame has them, so copies match the frame's
        // use of stated opacity.
        built.OwnResolve.Apply(slides, active, StatedOpacity == null ? null : stated, switched);
        return built.OwnResolve;
    }

    /// <summary>
    ///     The resolved slide model behind each copy that redraws its own slides: what actually decided whether it is
    ///     lit.
    /// </summary>
    public IEnumerable<string> DescribeMeterCopies()
    {
        // Lazily yields three lines per meter copy or slide-overridden piece: state, then tracks,
        // then the summary line last.
        foreach (var built in _built)
        {
            if (built.MeterGeneration < 0 && built.SlideOverrides == null)
                continue;

            var ordinal = built.StateOrdinal;
            var resolve = built.OwnResolve;
            // Compares the copy's own resolver with the frame's at the piece's StateOrdinal.
            // WhyDark is appended only when the own resolver does not draw it.
            var own = resolve != null && ordinal >= 0 && ordinal < resolve.Drawn.Length
                ? $"own drawn={resolve.Drawn[ordinal]} opacity={resolve.Opacity[ordinal]:0.00}" +
                  (resolve.Drawn[ordinal] ? "" : " dark: " + resolve.WhyDark(ordinal))
                : "own resolve: none";
            var frame = Resolve != null && ordinal >= 0 && ordinal < Resolve.Drawn.Length
                ? $"frame drawn={Resolve.Drawn[ordinal]} opacity={Resolve.Opacity[ordinal]:0.00}"
                : "frame resolve: none";
            var nodes = new List<string>();
            if (built.SlideOverrides is { } overrides)
                foreach (var (track, overridden) in overrides)
                    nodes.Add($"{track}->{overridden}");
            var overrideList = nodes.Count == 0 ? "none" : string.Join(",", nodes);

            // value and scale per track.
            var trackList = new List<string>();
            foreach (var track in built.Tracks)
            {
                // Nested time is read only for tracks with a value handle, and printed invariantly
                // with no decimals.
                var nested = track.Value is { } h ? NestedTime(built, h, track.Pulse) : (float?)null;
                var t = nested is { } n ? n.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "none";
                trackList.Add($"{track.Target}@{track.Node.Name}#{built.Binding.OrdinalOf(track.Node)}(scale " +
                              $"{track.Node.Scale.X:0.00},{track.Node.Scale.Y:0.00} visible={track.Node.Visible}) " +
                              $"value='{track.Value?.Name}' t={t}");
            }

            var state = new List<string>();
            var drive = built.OwnResolve;
            if (drive != null && Screen is { } shown && ordinal >= 0)
                for (var i = ordinal; i < Math.Min(ordinal + WhyCap, shown.Nodes.Length); i++)
                {
                    if (i != ordinal && !InSubtree(shown, i, ordinal))
                        break;

                    state.Add($"{i}:{shown.Nodes[i].Name} drawn={drive.Drawn[i]} " +
                              $"active={drive.Active[i]} slid={drive.Slid[i]} opacity={drive.Opacity[i]:0.00}");
                }

            yield return "  state: " + string.Join("; ", state);
            yield return "  tracks: " + string.Join("; ", trackList);
            yield return $"copy '{built.Piece.Id}' of '{built.Origin?.Id}' meter '{built.MeterId}': " +
                         $"visible={built.Node.Visible} " +
                         $"slides[{overrideList}] {own}; {frame}; at {built.Node.Position} tracks={built.Tracks.Count} " +
                         $"art {built.ArtSize} shift {built.ArtShift}";
        }
    }

    /// <summary>Meter clones stretch their bars to the source's ratio, as a share of each bar's full authored width.</summary>
    private void RescaleClonedBars(Built built)
    {
        // When the source drives the same target, scaling the clone would double-apply the guest ratio.
        if (built.Remap is { } remap &&
            built.Tracks.Exists(track => track.Value is { } t && remap.ContainsKey(t.Name)))
            return;

        // The clone's art is baked at the SOURCE's authored width, and the live bar draws that fraction of its
        // own authored width. So the clone's bar must lay claim to exactly the same fraction of its authored width.
        foreach (var bar in built.Bars)
        {
            // Only the X axis of each bar's basis is rewritten. The origin and the Y and Z axes
            // pass through unchanged.
            var transform = bar.Node.Transform;
            var x = transform.Basis.X;
            var scale = x.Length();

            // Recovers the full authored width from the guest's current fill. For example, an X
            // scale of 2 at a guest meter of 50 gives Full = 2 / 0.5 = 4. A meter of 1 or less
            // leaves Full as it was.
            if (Values.Meter(bar.Guest) is { } meter && meter > 1f && scale > 0.0001f)
                bar.Full = scale / (meter / 100f);

            if (bar.Full is not { } full)
                continue;

            // Bars whose source gives no ratio keep their current transform.
            if (Engine_UiValueSources.Ratio(bar.Source, SourcesFor(built)) is not { } ratio)
                continue;

            // A collapsed axis has no direction, so it falls back to Vector3.Right.
            var direction = scale > 0.0001f ? x / scale : Vector3.Right;
            var basis = transform.Basis;
            // The bars are authored across X; Y and Z carry thickness only.
            basis.X = direction * (full * ratio / 100f);
            bar.Node.Transform = new Transform3D(basis, transform.Origin);
        }
    }

    /// <summary>Paint a clone's icon once one of its candidates loads.</summary>
    private static void PaintCloneIcon(Built built)
    {
        // Loading is tried only while no icon is set and candidates remain, and only on every 30th
        // process frame.
        if (built.Icon == null && built.IconCandidates.Count > 0 && Engine.GetProcessFrames() % 30 == 0)
            foreach (var candidate in built.IconCandidates)
            {
                // Candidates whose bytes cannot be read are skipped before any resource load is
                // tried.
                if (Textures.Engine_BnkTextureLoader.ReadBytes(candidate) == null)
                    continue;

                if (ResourceLoader.Load<Texture2D>("game://" + candidate,
                        cacheMode: ResourceLoader.CacheMode.Reuse) is { } icon)
                {
                    built.Icon = icon;
                    // Clearing the candidates stops further tries. The UV offset and scale go back
                    // to identity so the new texture shows whole.
                    built.IconCandidates.Clear();
                    foreach (var material in built.IconMaterials)
                    {
                        material.SetShaderParameter(Uv1OffsetName, Vector2.Zero);
                        material.SetShaderParameter(Uv1ScaleName, Vector2.One);
                    }

                    GD.Print("[hud-mods] '" + built.Piece.Id + "' icon: " + candidate);
                    break;
                }
            }

        // Once an icon exists, it is assigned to every icon material on each call, not only on the
        // frame it loaded.
        if (built.Icon is { } painted)
            foreach (var material in built.IconMaterials)
                material.SetShaderParameter(DiffuseTexName, painted);
    }

    /// <summary>This subtree's own bitmap materials, swapped for private copies: one clone's UVs must not turn another's.</summary>
    private static List<ShaderMaterial> OwnMaterials(Node node)
    {
        // Depth-first: the node itself, then each child in order. Each mesh's ShaderMaterial
        // override is replaced by a shallow copy, so later UV or parameter changes stay with this
        // subtree.
        var owned = new List<ShaderMaterial>();
        if (node is MeshInstance3D {
                MaterialOverride: ShaderMaterial {
                } source
            } mesh)
        {
            var own = Peldelix.Models.Engine_MaterialCopy.Shallow(source);
            mesh.MaterialOverride = own;
            owned.Add(own);
        }

        for (var i = 0; i < node.GetChildCount(); i++)
            owned.AddRange(OwnMaterials(node.GetChild(i)));

        return owned;
    }

    /// <summary>
    ///     Every binding one element holds, to the same binding (and kind) on another, pairing the two elements'
    ///     subtrees through <see cref="KeyOrdinals" />.
    /// </summary>
    private Dictionary<string, string> MeterNamesToTwo(string oneId, string twoId)
    {
        // An empty result means the pieces, screen or bindings could not be matched.
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        Engine_HudLayout.Piece? one = null, two = null;
        // There is no break, so the last layout piece carrying each id is the one used.
        foreach (var piece in Layout.Pieces)
        {
            one = piece.Id == oneId ? piece : one;
            two = piece.Id == twoId ? piece : two;
        }

        if (Screen is not { } screen || Bindings is not { } bindings || one is not { } a || two is not { } b ||
            a.ElementOrdinal < 0 || b.ElementOrdinal < 0 || a.ElementOrdinal >= screen.Nodes.Length ||
            b.ElementOrdinal >= screen.Nodes.Length)
            return pairs;

        var keys = KeyOrdinals(screen.Nodes[a.ElementOrdinal], screen.Nodes[b.ElementOrdinal]);
        // For each binding on an element of the first piece's subtree, the first binding of the
        // same kind on the paired element names the target. A repeated name keeps the last match.
        foreach (var binding in bindings.All)
        {
            if (!keys.TryGetValue(binding.ElementOrdinal, out var match))
                continue;

            foreach (var other in bindings.All)
                if (other.ElementOrdinal == match && other.Kind == binding.Kind)
                {
                    pairs[binding.Name] = other.Name;
                    break;
                }
        }

        return pairs;
    }

    /// <summary>
    ///     Pairs one element subtree's ordinals to another's: the roots with each other, children by name first, and
    ///     the children left over on both sides by position.
    /// </summary>
    private static Dictionary<int, int> KeyOrdinals(UiNode own, UiNode source)
    {
        // Pairs by name first, then by position. For example, own children [A,B,X] against source
        // children [B,Y,A] pair A-A, B-B, then X-Y. Leftovers beyond the shorter list stay
        // unpaired, and duplicate names consume the first remaining match.
        var keys = new Dictionary<int, int>();
        void Pair(UiNode o, UiNode s)
        {
            keys[o.Ordinal] = s.Ordinal;
            var sourceChildren = new List<UiNode>(s.Children);
            var unmatched = new List<UiNode>();
            foreach (var child in o.Children)
            {
                var match = sourceChildren.FindIndex(candidate => candidate.Name == child.Name);
                if (match < 0)
                {
                    unmatched.Add(child);
                    continue;
                }

                Pair(child, sourceChildren[match]);
                sourceChildren.RemoveAt(match);
            }

            for (var i = 0; i < unmatched.Count && i < sourceChildren.Count; i++)
                Pair(unmatched[i], sourceChildren[i]);
        }

        Pair(own, source);
        return keys;
    }

    /// <summary>
    /// Returns the node of the first built piece with the wanted id whose node is still valid, or
    /// null.
    /// </summary>
    private Node3D FindDrawn(string id)
    {
        var wanted = id;
        if (ForPlayerTwo)
        {
            // Player two's pieces are found under player one's id.
            var one = Engine_HudLayout.PlayerOneIdOf(id);
            // A player-two id that maps to player one is looked up under that id. An id with only
            // a player-two source draws nothing here.
            if (one != null)
                wanted = one;
            else if (Engine_HudLayout.PlayerTwoSourceId(id) != null)
                return null; // two-only
        }
        foreach (var built in _built)
            if (built.Piece.Id == wanted && GodotObject.IsInstanceValid(built.Node))
                return built.Node;

        return null;
    }

    /// <summary>Build one placed record; returns null when no art resolves.</summary>
    private Built BuildPiece(Engine_HudLayout.Piece piece, List<string> missing, Engine_HudLayout.Piece? source = null)
    {
        // The seat frame's extent scales the pip radius and prompt drop handed to Art.Build.
        var scale = Engine_HudLayout.Scale(SeatFrame.Extent);
        Node3D root;
        if (piece.Driven != Engine_HudLayout.Drive.Text)
            root = Art.Build(piece, new Vector2(PipRadius * scale, PromptDrop * scale));
        else
            root = new MeshInstance3D { Name = piece.Id.Replace('.', '_') };

        if (root == null)
        {
            // The entry is recorded as "id(art)" for the NO ART summary in FinishBuild.
            missing.Add(piece.Id + "(" + piece.Art + ")");
            return null;
        }

        // The root is parented and its shadows disabled before binding, and Width is measured from
        // it.
        AddChild(root);
        NoShadow(root);

        var built = new Built
        {
            Piece = piece,
            Node = root,
            Width = Measure(root),
            Value = Engine_HudValues.Handle.For(piece.Value),
            Authored = (piece.Ancestor == default ? Basis.Identity : piece.Ancestor) * root.Transform.Basis,
        };

        // Bind this copy to the element tree; a copy of another piece pairs its ordinals with that source's.
        if (Screen is { } hudDocument)
        {
            built.Binding.ResolveTexture = ResolveTexture;
            built.Binding.Bind(root, hudDocument);
            // Ordinal keys are built only for a copy of another piece, with both element ordinals
            // inside the document.
            if (source is { } guest && piece.ElementOrdinal >= 0 && guest.ElementOrdinal >= 0 &&
                piece.ElementOrdinal < hudDocument.Nodes.Length && guest.ElementOrdinal < hudDocument.Nodes.Length)
            {
                built.Keys = KeyOrdinals(hudDocument.Nodes[piece.ElementOrdinal],
                    hudDocument.Nodes[guest.ElementOrdinal]);

                built.Binding.Key(hudDocument, built.Keys);
            }

            if (piece.LiveText)
            {
                built.LiveTextNodes.AddRange(built.Binding.TextNodes(hudDocument));
                // Records each live text node's non-empty authored display text, keyed by element
                // ordinal.
                foreach (var (_, ordinal) in built.LiveTextNodes)
                    if (ordinal >= 0 && ordinal < hudDocument.Nodes.Length &&
                        hudDocument.Nodes[ordinal].Text?.Display is { Length: > 0 } display)
                        built.AuthoredTexts[ordinal] = display;
            }
        }

        BindTracks(built);
        _built.Add(built);

        return built;
    }

    /// <summary>
    /// Only logs. Stripped containers are listed, and a meter piece is counted as any built piece
    /// with at least one track.
    /// </summary>
    private void FinishBuild(List<string> missing, int unplaced)
    {
        var stripped = new List<string>();
        foreach (var built in _built)
            if (built.Piece.Strip is { Count: > 0 } names)
                stripped.Add(built.Piece.Id + "-[" + string.Join(',', names) + "]");

        if (stripped.Count > 0)
            GD.Print($"[hud] {stripped.Count} container(s) placed with their live children stripped: " +
                     string.Join("; ", stripped));

        var tracks = 0;
        var meters = 0;
        foreach (var built in _built)
        {
            tracks += built.Tracks.Count;
            if (built.Tracks.Count > 0)
                meters++;
        }

        GD.Print($"[hud] built {_built.Count}/{Layout.Pieces.Count} piece(s); {Art.Describe()}; " +
                 $"{meters} meter piece(s) scrub {tracks} authored track(s)" +
                 (unplaced == 0
                     ? ""
                     : $"; {unplaced} bound piece(s) inventoried but UNPLACED — " +
                       $"see {Engine_HudLayout.ActiveSnapshotPath} to position them") +
                 (missing.Count == 0 ? "" : "; NO ART: " + string.Join(", ", missing)));
    }

    /// <summary>
    /// Returns the X size of the mesh's AABB, or zero for a non-mesh node or a mesh instance with
    /// no mesh.
    /// </summary>
    private static float Measure(Node3D node)
    {
        // The art's width along X; zero for anything but a mesh.
        return node is MeshInstance3D {
            Mesh: { }
        } mesh
            ? mesh.GetAabb().Size.X
            : 0f;
    }

    private void BindCentreToggle()
    {
        // Resetting to -1 and 0 means that, when no toggle is found, there is no mover and no
        // delta.
        _centreMover = -1;
        _centreDelta = 0f;
        if (Screen is not
            {
            }
            screen)
            return;

        foreach (var node in screen.Nodes)
            if (node.Type == BgfElementType.Behavior && node.Name == "CenterToggle" && node.Parent is { } mover &&
                node.Element.TryGetAttribute("centerXPos", out var centred))
            {
                // The mover's offset from its authored X to the centred X.
                _centreMover = mover.Ordinal;
                // The first Behavior node named CenterToggle with a parent and a centerXPos
                // attribute wins. For example, centerXPos 0 on a mover at x=120 gives a delta of
                // -120.
                _centreDelta = centred.AsFloat() - mover.PositionX;
                GD.Print($"[hud] CenterToggle on '{mover.Name}' (ord {mover.Ordinal}): " +
                         $"centred x {centred.AsFloat()} = authored {mover.PositionX} {_centreDelta:+0.#;-0.#}");
                return;
            }
    }

    /// <summary>
    ///     The game text for an element's animation label, or null: through the Text binding on its file ordinal or
    ///     its ordinal first, then through its own authored name.
    /// </summary>
    private string StatedText(int ordinal, int fileOrdinal)
    {
        if (Screen is not
            {
            } screen || ordinal < 0 || ordinal >= screen.Nodes.Length)
            return null;

        // The text-binding cache is rebuilt only when the screen object changes. If Read returns
        // null, the earlier cache stays.
        if (_textNames == null || !ReferenceEquals(_textNamesScreen, screen))
        {
            var read = Engine_UiBindings.Read(screen.Document);
            if (read != null)
            {
                _textNamesScreen = screen;
                _textNames = new Dictionary<int, Engine_HudValues.Handle>();
                // TryAdd keeps the first Text binding per element ordinal.
                foreach (var binding in read.All)
                    if (binding.Kind == Engine_UiBindings.Kind.Text)
                        _textNames.TryAdd(binding.ElementOrdinal,
                            new Engine_HudValues.Handle(binding.Name, binding.NameHash));
            }
        }

        // The file ordinal is looked up before the element ordinal. A binding with no game text
        // falls through to the authored-name lookup.
        if (_textNames != null)
            if ((_textNames.TryGetValue(fileOrdinal, out var bound) ||
                 _textNames.TryGetValue(ordinal, out bound)) &&
                Values.Text(bound) is { } stated)
                return stated;

        var node = screen.Nodes[ordinal];
        // Only nodes with an authored name are tried, hashed with Fnv1 into a value handle.
        return node is { HasAuthoredName: true }
            ? Values.Text(new Engine_HudValues.Handle(node.Name, Engine_GameHash.Fnv1(node.Name)))
            : null;
    }

    // -------- prompt pips ------------------------------------------------------

    public Engine_UiBindings Bindings
    {
        get
        {
            // Read lazily from the current screen's document. A null result is tried again on the
            // next get.
            if (_bindings == null && Screen is { } screen)
                _bindings = Engine_UiBindings.Read(screen.Document);

            return _bindings;
        }
    }

    /// <summary>The held pip's binding and its angle in degrees; null while none is held.</summary>
    public (string Binding, float Degrees)? ExpressionPip { get; set; }

    public ulong PipLastUsec { get; set; }

    private Node3D PipNode(Built built, string binding)
    {
        // The first node bound to a PrimDesc of this name.
        if (Bindings is not { } bindings)
            return null;

        // Walks every element bound to a PrimDesc of this name, returning the first one this
        // piece's binding gives a node for.
        foreach (var ordinal in bindings.Elements(Engine_UiBindings.Kind.PrimDesc, binding))
            if (built.Binding.NodeFor(ordinal) is { } pip)
                return pip;

        return null;
    }

    /// <summary>The active title's pip binding names, one per pip slot.</summary>
    private static IReadOnlyList<string> PipBindings =>
        Peldelix.Core.Engine_TitleGame.Active.HudPipBindings;

    private void DrivePip(Built built)
    {
        // Bar and pip nodes are looked up once per Built. Later calls reuse them even if they were
        // null.
        if (!built.PipsResolved)
        {
            built.PipsResolved = true;
            built.BarLeft = Engine_UiTheme.FindByName(built.Node, "barleft") as Node3D;
            built.BarRight = Engine_UiTheme.FindByName(built.Node, "barright") as Node3D;
            for (var i = 0; i < PipBindings.Count; i++)
            {
                // Pips, like PipRest, is indexed by pip slot, in the order of the title's
                // PipBindings.
                built.Pips[i] = PipNode(built, PipBindings[i]);
                // A missing anchor is recorded rather than failed on: a mesh may author only some of them.
                if (built.Pips[i] == null)
                    PipAnchorsMissing.Add(PipBindings[i]);
                else
                {
                    PipAnchorsFound.Add(PipBindings[i]);
                    if (built.Pips[i] is MeshInstance3D { } oon)
                        Engine_UiSceneBuilder.OwnQuadMaterial(oon);
                }
            }
        }

        // Tints run only when the band changes: 0 green, 1 yellow, any other non-negative band
        // red. A negative band leaves the last tint.
        if (ExpressionBand >= 0 && ExpressionBand != built.TintedBand)
        {
            built.TintedBand = ExpressionBand;
            var colour = ExpressionBand switch
            {
                0 => new Color(0f, 1f, 0f, 1f),
                1 => new Color(1f, 1f, 0f, 1f),
                _ => new Color(1f, 0f, 0f, 1f),
            };
            if (built.BarLeft is { } left)
                TintSubtree(left, colour);
            if (built.BarRight is { } right)
                TintSubtree(right, colour);
        }

        for (var i = 0; i < PipBindings.Count; i++)
        {
            var name = PipBindings[i];
            var node = built.Pips[i];
            if (node == null || !GodotObject.IsInstanceValid(node))
                continue;

            var drops = ExpressionPip is { } held && held.Binding == name;
            ref var rest = ref built.PipRest[i];
            // The rest position is captured the first time a pip is seen, so displacement is
            // always measured from its authored spot.
            rest ??= node.Position;
            if (drops)
            {
                var (_, degrees) = ExpressionPip.Value;
                var angle = Mathf.DegToRad(degrees);
                // The held pip moves on a circle of PipRadius around rest, with degrees counted
                // from +Y toward +X. At 90 degrees it shifts PipRadius along X and none along Y.
                node.Position = new Vector3(rest.Value.X + PipRadius * Mathf.Sin(angle),
                    rest.Value.Y + PipRadius * Mathf.Cos(angle), rest.Value.Z);
            }
            else
            {
                node.Position = rest.Value;
            }

            // A pip is lit while it is the held direction and dark everywhere else.
            LightSubtree(node, drops ? 1f : 0f);
        }
    }

    /// <summary>Whether a slab piece stays hidden: only while authored textbox panels are not kept.</summary>
    private bool HiddenAsSlab(Built built) => !AuthoredTextBoxPanels && built.Slab;
}
