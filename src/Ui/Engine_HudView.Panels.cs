/*
 * Draws rounded backing panels behind HUD text and lays out the quest top box whenever
 * DrawModernPanels runs. Each built piece is sorted by its id. The top box is wrapped, arranged
 * and panelled, and its text height is pushed as the TopBoxY meter. Counter texts share one prompt
 * panel, subtitles get their own, and targeted-query pieces are restyled, centred and gathered
 * around their title into one panel. Panels are kept by string key in _panels, and any key not
 * fitted during a pass is hidden at its end. LayoutTopBox stores _topBoxTextHeight for
 * StateTopBoxHeight, and _topBoxHeightStated tracks whether the meter override is active.
 */
namespace Peldelix.Ui {
    using System;
    using System.Collections.Generic;
    using Godot;

    public sealed partial class Engine_HudView : Node3D, IEvaluatedExpressionHud {
        public float TopBoxWrapWidth {
            get; init;
        }

        public Vector2 TopBoxHeightRange {
            get; init;
        }

        public float TopBoxHeightPad {
            get; init;
        }

        /// <summary>
        /// Maps the laid-out text height onto 0..100 of the height range and overrides the TopBoxY
        /// meter with it. With range (40, 200), pad 10 and height 100, the value is (100 + 10 − 40)
        /// / 160 × 100 = 43.75. A height of 300 clamps to 200 first, giving 106.25, which the outer
        /// clamp cuts to 100. An empty or inverted range leaves the meter untouched, neither
        /// stating nor withdrawing.
        /// </summary>
        void StateTopBoxHeight() {
            if (TopBoxHeightRange.Y <= TopBoxHeightRange.X) {
                return;
            }
            if (_topBoxTextHeight <= 0f) {
                WithdrawTopBoxHeight();
                return;
            }
            float value = Math.Clamp((Math.Clamp(_topBoxTextHeight, TopBoxHeightRange.X, TopBoxHeightRange.Y) + TopBoxHeightPad - TopBoxHeightRange.X)
                / (TopBoxHeightRange.Y - TopBoxHeightRange.X) * 100f, 0f, 100f);
            Values.OverrideMeter(Engine_HudValues.Handle.For("TopBoxY"), value);
            _topBoxHeightStated = true;
        }

        /// <summary>
        /// The null override is sent only while one is stated, so repeated calls do not push it
        /// again. The stored height resets in every case.
        /// </summary>
        void WithdrawTopBoxHeight() {
            if (_topBoxHeightStated) {
                Values.OverrideMeter(Engine_HudValues.Handle.For("TopBoxY"), null);
                _topBoxHeightStated = false;
            }
            _topBoxTextHeight = 0f;
        }

        void DrawModernPanels() {
            // The shared set is cleared so it holds only the keys fitted in this pass, which the
            // final loop uses to hide the rest.
            HashSet<string> used = _panelsUsed;
            used.Clear();
            Rect2? prompt = null;
            // Both depths start at 1.5 and only ever decrease through Math.Min, ending 0.5 behind
            // the nearest text they cover.
            float promptZ = 1.5f, queryBehind = 1.5f;

            _queryPieces = 0;
            _queryParts.Clear();
            _queryCandidates.Clear();
            _queryTitle = null;
            Rect2? group = null;
            // Pre-increment makes this true on every CutoutRecheckFrames-th call, so group spans
            // are measured and reported only periodically.
            bool seatFrame = ++_groupSpanFrame % CutoutRecheckFrames == 0;
            foreach (Built b in _built) {
                if (seatFrame && b.Piece.Id.StartsWith("group.", StringComparison.Ordinal)) {
                    float pieceZ = 1.5f;
                    // The piece depth is discarded here, since only the span is logged.
                    Rect2? span = b.Node.Visible ? SubtreeBounds(b.Node, ref pieceZ) : null;
                    // Keyed by piece id, so the report keeps the latest span of each group and
                    // drops nothing between recheck calls.
                    _groupSpans[b.Piece.Id] = span is null
                        ? $"{b.Piece.Id} NOT DRAWN"
                        : $"{b.Piece.Id} @({b.Piece.Offset.X:0},{b.Piece.Offset.Y:0}) anchor({b.Piece.Anchor.X:0.0},{b.Piece.Anchor.Y:0.0}) rect {span.Value.Position.X:0},{span.Value.Position.Y:0} {span.Value.Size.X:0}x{span.Value.Size.Y:0}";
                }
            }
            if (seatFrame) {
                string report = string.Join("  |  ", _groupSpans.Values);
                // The groups line is printed only when its text differs from the last printed one.
                if (report != _groupReport) {
                    _groupReport = report;
                    GD.Print("[hud-view] groups: " + report);
                }
            }
            foreach (Built b in _built) {
                if (!b.Node.Visible) {
                    // A hidden top box must give up its meter override, or the last stated height
                    // would linger.
                    if (b.Piece.Id == "group.QuestBox.TopBox") {
                        WithdrawTopBoxHeight();
                    }
                    continue;
                }
                if (b.Piece.Id == "group.QuestBox.TopBox") {
                    if (!AuthoredTextBoxPanels) {
                        HideSlabs(b.Node);
                    }
                    // Wrapping only marks nodes for a rebuild on the next push, so LayoutTopBox
                    // below measures the meshes as currently drawn.
                    foreach ((MeshInstance3D node, int _) in b.LiveTextNodes) { Engine_UiHudTextStyle.Capture(node); }
                    WrapTopBoxLines(b);
                    Rect2? frame = LayoutTopBox(b);
                    // The panel sits 0.5 behind the nearest valid text node, and never in front of
                    // depth 1.5.
                    float behind = 1.5f;
                    foreach ((MeshInstance3D node, int _) in b.LiveTextNodes) {
                        if (GodotObject.IsInstanceValid(node)) { behind = Math.Min(behind, node.GlobalPosition.Z - 0.5f); }
                    }
                    if (!AuthoredTextBoxPanels) {
                        FitPanel("topbox", frame, used, behind);
                    }
                    // Must follow LayoutTopBox, which sets the _topBoxTextHeight read here.
                    StateTopBoxHeight();
                    continue;
                }
                // Pieces accepted by HiddenAsSlab are hidden outright and get no panel.
                if (HiddenAsSlab(b)) {
                    b.Node.Visible = false;
                    continue;
                }
                // All counter texts merge into one prompt rectangle. A counter with no bounds,
                // because it is invalid, hidden, faded or empty, adds nothing.
                if (b.Piece.Id.StartsWith("text.Counter", StringComparison.Ordinal) && b.Node is MeshInstance3D counter) {
                    Rect2? bounds = TextBounds(counter);
                    if (bounds is null) {
                        continue;
                    }
                    prompt = Union(prompt, bounds.Value);
                    promptZ = Math.Min(promptZ, counter.GlobalPosition.Z - 0.5f);
                    continue;
                }
                if (!AuthoredTextBoxPanels && b.Piece.Id == "text.Subtitles.Text" && b.Node is MeshInstance3D subtitles) {
                    FitPanel(b.Piece.Id, TextBounds(subtitles), used, subtitles.GlobalPosition.Z - 0.5f);
                    continue;
                }
                // Each query text node is styled once and tagged with StyledMeta. Removing its
                // ordinal from ShownTexts makes the next push redraw it with the new size and
                // colour. A node counts as a title when either the piece id or the node name
                // contains "Title".
                if (b.Piece.Id.Contains(".TargetedQuery", StringComparison.Ordinal)) {
                    HideSlabs(b.Node);
                    CentreUnderBar(b.Node);
                    foreach ((MeshInstance3D node, int ordinal) in b.LiveTextNodes) {
                        if (!GodotObject.IsInstanceValid(node) || node.HasMeta(StyledMeta)) { continue; }
                        bool level = b.Piece.Id.Contains("Title", StringComparison.OrdinalIgnoreCase)
                            || node.Name.ToString().Contains("Title", StringComparison.OrdinalIgnoreCase);
                        node.SetMeta(StyledMeta, true);
                        node.SetMeta("text_size", level ? Engine_UiHudTextStyle.TitleSize : Engine_UiHudTextStyle.BodySize);
                        node.SetMeta("text_colour", level ? Engine_UiHudTextStyle.TitleColour : Engine_UiHudTextStyle.BodyColour);
                        b.ShownTexts.Remove(ordinal);
                    }
                    // Comparing with true treats a null visibility result as not visible, so
                    // nothing is gathered then.
                    if (Values.Visible(Engine_HudValues.Handle.For("TargetedQuery")) == true) {
                        _queryPieces++;
                        // queryBehind is shared by all query pieces, so the one panel sits behind
                        // the nearest accepted mesh of any of them.
                        Rect2? bounds = SubtreeBounds(b.Node, ref queryBehind);
                        _queryParts.Add(b.Piece.Id + (bounds is null ? " [none]" : " [" + bounds.Value.Position.X.ToString("0") + ".." + (bounds.Value.Position.X + bounds.Value.Size.X).ToString("0") + "]"));
                        if (b.Piece.Id.Contains(".TargetedQueryTitle.", StringComparison.Ordinal)) {
                            // A title piece without bounds keeps any earlier title rectangle.
                            _queryTitle = bounds ?? _queryTitle;
                        }
                        _queryCandidates.Add(bounds);
                    }
                }
            }
            if (!AuthoredTextBoxPanels) {
                if (prompt is not null) {
                    // Grow(8) pads the union by 8 units on every side.
                    FitPanel("counters", prompt.Value.Grow(8f), used, promptZ);
                }
            }
            // Members whose centre lies within QueryGatherReach of the title's centre belong to its panel.
            if (_queryTitle is Rect2 titleFrame) {
                // The title's horizontal centre. A candidate with X 100..300 has centre 200 and
                // joins only if |200 − centre| ≤ QueryGatherReach.
                float centre = titleFrame.Position.X + titleFrame.Size.X * 0.5f;
                foreach (Rect2? candidate in _queryCandidates) {
                    if (candidate is not null && Math.Abs(candidate.Value.Position.X + candidate.Value.Size.X * 0.5f - centre) <= QueryGatherReach) {
                        group = Union(group, candidate);
                    }
                }
            } else {
                // Without a title, every candidate is gathered, and Union skips the null ones.
                foreach (Rect2? candidate in _queryCandidates) {
                    group = Union(group, candidate);
                }
            }
            if (group is not null) {
                FitPanel("targetedquery", group.Value.Grow(8f), used, queryBehind);
            }
            // The report lists the piece count, the gathered rectangle, the depth and each piece's
            // X span, or notes that no bounds were found.
            string? queryReport = group is Rect2 queryFrame
                ? _queryPieces + " piece(s), rect " + queryFrame.Position.X.ToString("0") + ", " + queryFrame.Position.Y.ToString("0") + " " + queryFrame.Size.X.ToString("0") + "x" + queryFrame.Size.Y.ToString("0")
                    + " at z " + queryBehind.ToString("0.0") + " | " + string.Join("  ", _queryParts)
                : _queryPieces + " piece(s), NO BOUNDS — every mesh was rejected as a container or none was drawn";
            // Logged only while query pieces are shown and the text has changed, so a steady state
            // prints once.
            if (_queryPieces != 0 && queryReport != _queryReport) {
                _queryReport = queryReport;
                GD.Print("[hud-targeted] " + queryReport);
            }

            // Unused panels are hidden rather than freed, and stay in _panels for reuse by the
            // same key.
            foreach (KeyValuePair<string, Engine_UiRoundedPanel> kv in _panels) {
                if (!used.Contains(kv.Key)) {
                    kv.Value.Visible = false;
                }
            }
        }

        /// <summary>
        /// Returns the XY projection of the label's world-space AABB, dropping Z. It returns null
        /// for an invalid, meshless or hidden node, for a shader opacity below 0.05, and for zero
        /// width or height.
        /// </summary>
        static Rect2? TextBounds(MeshInstance3D label) {
            if (!GodotObject.IsInstanceValid(label) || label.Mesh == null || !label.IsVisibleInTree()) { return null; }
            if ((label.MaterialOverride as ShaderMaterial)?.GetShaderParameter(OpacityParameter) is { VariantType: Variant.Type.Float } opacity && opacity.AsSingle() < 0.05f) { return null; }
            Aabb box = label.GlobalTransform * label.Mesh.GetAabb();
            return box.Size.X <= 0f || box.Size.Y <= 0f ? null : new Rect2(box.Position.X, box.Position.Y, box.Size.X, box.Size.Y);
        }

        /// <summary>
        /// Finds the title, body and first button text by binding name, measures each in this
        /// node's local frame, asks Engine_UiTopBoxLayout for an arrangement and moves the nodes by
        /// its offsets. The total text height is stored for the meter. The returned rectangle is in
        /// global space for FitPanel.
        /// </summary>
        Rect2? LayoutTopBox(Built built) {
            _topBoxTextHeight = 0f;
            MeshInstance3D? title = null, body = null, buttons = null;
            Engine_UiBindings? bindings = Bindings;
            foreach ((MeshInstance3D node, int ordinal) in built.LiveTextNodes) {
                if (!GodotObject.IsInstanceValid(node)) { continue; }
                switch (TextBindingName(bindings, ordinal)) {
                    case TopBoxTitleName: title = node; continue;
                    case TopBoxBodyName: body = node; continue;
                    case TopBoxLeftButtonName or TopBoxRightButtonName: buttons ??= node; continue;
                    default: continue;
                }
            }
            // Without a title or body that has a Node3D parent there is nothing to anchor, so no
            // panel is fitted.
            if ((title ?? body)?.GetParent() is not Node3D row) { return null; }
            // The button row is the ancestor of the first button that sits beside the text, so all
            // buttons move together.
            Node3D? buttonRow = buttons is null ? null : RowUnder(buttons, (title ?? body)!);
            Engine_UiTopBoxLayout.Extent? firstLine = title is null ? null : DrawnExtent(title);
            Engine_UiTopBoxLayout.Extent? message = body is null ? null : DrawnExtent(body);
            Engine_UiTopBoxLayout.Extent? actions = buttonRow is null ? null : DrawnExtent(buttonRow);
            Vector3 origin = ToLocal(row.GlobalPosition);
            // Title and body heights are summed, with one body-size leading between them only when
            // both exist.
            float height = (firstLine?.Height ?? 0f) + (message?.Height ?? 0f)
                + (firstLine is not null && message is not null ? Engine_UiTopBoxLayout.Leading(Engine_UiHudTextStyle.BodySize) : 0f);
            // With range (40, 200) and pad 10, a height of 30 gives a ceiling of 40 + 10 = 50.
            // With an empty range, the raw height is used.
            float ceiling = TopBoxHeightRange.Y > TopBoxHeightRange.X ? Math.Clamp(height, TopBoxHeightRange.X, TopBoxHeightRange.Y) + TopBoxHeightPad : height;
            // Falls back to the row's own Y when the document states no first-line position.
            if (StatedLineTop((title ?? body)!, "TopBox", ceiling) is not float lineTop) { lineTop = origin.Y; }
            Engine_UiTopBoxLayout.Arrangement arrangement = Engine_UiTopBoxLayout.Arrange(
                firstLine,
                message,
                actions,
                origin.X,
                lineTop,
                Engine_UiTopBoxLayout.Leading(Engine_UiHudTextStyle.BodySize));
            // Stored before the bounds check, so the meter still reflects the text even when no
            // panel rectangle results.
            _topBoxTextHeight = height;
            if (firstLine is not null) { MoveBy(title!, arrangement.Title); }
            if (message is not null) { MoveBy(body!, arrangement.Body); }
            if (actions is not null) { MoveBy(buttonRow!, arrangement.Buttons); }
            Engine_UiTopBoxLayout.Extent? text = arrangement.Bounds;
            // With a valid height range, the panel follows the arrangement's Text extent instead
            // of its overall Bounds.
            if (TopBoxHeightRange.Y > TopBoxHeightRange.X && arrangement.Text is Engine_UiTopBoxLayout.Extent label) {
                text = label;
            }
            if (text is not Engine_UiTopBoxLayout.Extent bounds) {
                return null;
            }
            // Bottom and Top become the two Y corners. Taking min and absolute differences keeps
            // the size positive under a flipped transform.
            Vector3 min = ToGlobal(new Vector3(bounds.Left, bounds.Bottom, 0f));
            Vector3 max = ToGlobal(new Vector3(bounds.Right, bounds.Top, 0f));
            return new Rect2(Mathf.Min(min.X, max.X), Mathf.Min(min.Y, max.Y), Mathf.Abs(max.X - min.X), Mathf.Abs(max.Y - min.Y));
        }

        /// <summary>
        /// Linear scan returning the name of the first Text binding on that element ordinal. It
        /// returns null when there are no bindings or no match.
        /// </summary>
        static string? TextBindingName(Engine_UiBindings? bindings, int ordinal) {
            if (bindings == null) {
                return null;
            }
            foreach (Engine_UiBindings.Binding binding in bindings.All) {
                if (binding.ElementOrdinal == ordinal && binding.Kind == Engine_UiBindings.Kind.Text) {
                    return binding.Name;
                }
            }
            return null;
        }

        /// <summary>The ancestor of <paramref name="member"/> whose parent also holds <paramref name="text"/>.</summary>
        static Node3D? RowUnder(Node member, Node text) {
            // Walks up from member. The first node whose parent also contains text is returned,
            // which can be member itself. The result is null when that node is not a Node3D or the
            // root is reached.
            for (Node? node = member; node?.GetParent() is Node parent; node = parent) {
                if (parent.IsAncestorOf(text)) {
                    return node as Node3D;
                }
            }
            return null;
        }

        /// <summary>
        /// A non-positive wrap width turns wrapping off. Only the title and body texts are wrapped,
        /// to a box of that width with zero height.
        /// </summary>
        void WrapTopBoxLines(Built built) {
            if (TopBoxWrapWidth <= 0f) {
                return;
            }
            Engine_UiBindings? bindings = Bindings;
            Vector2 wrap = new(TopBoxWrapWidth, 0f);
            foreach ((MeshInstance3D node, int ordinal) in built.LiveTextNodes) {
                if (!GodotObject.IsInstanceValid(node)) { continue; }
                string? name = TextBindingName(bindings, ordinal);
                if (name != TopBoxTitleName && name != TopBoxBodyName) { continue; }
                // Nodes already carrying the same wrap settings are skipped, so their meshes are
                // not rebuilt on every call.
                if (node.HasMeta(TextWrapMeta) && (int)node.GetMeta(TextWrapMeta, default) == 1 && node.HasMeta(TextBoxMeta) && (Vector2)node.GetMeta(TextBoxMeta, default) == wrap) { continue; }
                node.SetMeta(TextWrapMeta, 1);
                node.SetMeta(TextBoxMeta, wrap);
                // The mesh is rebuilt when the text is next pushed.
                built.ShownTexts.Remove(ordinal);
            }
        }

        /// <summary>
        /// Asks Engine_UiTextBoxFit for the stated first-line Y of the named box and converts it
        /// from the label's parent space into this node's local Y. It returns null without a
        /// document, a Node3D parent or a stated line.
        /// </summary>
        float? StatedLineTop(MeshInstance3D label, string boxName, float height) {
            Engine_UiElementResolve? resolve = Resolve;
            Engine_UiScreen? screen = Screen;
            // Reports an element's resolved position only when it differs from the authored X/Y,
            // with missing or non-float attributes counting as 0. Unmoved or out-of-range ordinals
            // yield (null, null).
            Func<int, (float?, float?)>? slid = resolve == null || screen == null ? null : (int ordinal) => {
                if (ordinal < 0 || ordinal >= resolve.SlidPosition.Length || ordinal >= screen.Nodes.Length) {
                    return (null, null);
                }
                Vector3 position = resolve.SlidPosition[ordinal];
                BgfElement element = screen.Document.Elements[ordinal];
                float authoredX = element.TryGetAttribute(PositionXId, out BgfAttribute x) && x.Type == BgfValueType.Float ? x.AsFloat() : 0f;
                float authoredY = element.TryGetAttribute(PositionYId, out BgfAttribute y) && y.Type == BgfValueType.Float ? y.AsFloat() : 0f;
                bool moved = !Mathf.IsEqualApprox(position.X, authoredX) || !Mathf.IsEqualApprox(position.Y, authoredY);
                if (!moved) {
                    return (null, null);
                }
                return (position.X, position.Y);
            };
            Engine_BgfDocument? document = Screen?.Document;
            if (document != null && label.GetParent() is Node3D parent && Engine_UiTextBoxFit.FirstLineY(document, boxName, height, slid) is float lineY) {
                return ToLocal(parent.ToGlobal(new Vector3(0f, lineY, 0f))).Y;
            }
            return null;
        }

        /// <summary>
        /// Offsets of at most 0.01 on both axes are ignored, so settled layouts cause no position
        /// writes. The offset is applied in this node's local frame.
        /// </summary>
        void MoveBy(Node3D node, Engine_UiTopBoxLayout.Offset by) {
            if (Mathf.Abs(by.X) <= 0.01f && Mathf.Abs(by.Y) <= 0.01f) {
                return;
            }
            Vector3 local = ToLocal(node.GlobalPosition);
            node.GlobalPosition = ToGlobal(local + new Vector3(by.X, by.Y, 0f));
        }

        /// <summary>
        /// Recursively unions drawn text extents in this node's local frame. A mesh wider than 1280
        /// or taller than 360 is left out, while its children are still measured. The TextBounds
        /// check ensures Mesh is set before GetAabb is called.
        /// </summary>
        Engine_UiTopBoxLayout.Extent? DrawnExtent(Node node) {
            Engine_UiTopBoxLayout.Extent? extent = null;
            if (node is MeshInstance3D text && TextBounds(text) is not null) {
                Aabb bounds = GlobalTransform.AffineInverse() * (text.GlobalTransform * text.Mesh.GetAabb());
                if (bounds.Size.X <= 1280f && bounds.Size.Y <= 360f) {
                    extent = new Engine_UiTopBoxLayout.Extent(bounds.Position.X, bounds.Position.Y, bounds.Size.X, bounds.Size.Y);
                }
            }
            for (int i = 0, children = node.GetChildCount(false); i < children; i++) {
                if (DrawnExtent(node.GetChild(i, false)) is Engine_UiTopBoxLayout.Extent child) {
                    extent = extent is Engine_UiTopBoxLayout.Extent so ? so.Union(child) : child;
                }
            }
            return extent;
        }

        /// <summary>
        /// Null acts as the empty rectangle: either side alone is returned, and two rectangles
        /// merge.
        /// </summary>
        static Rect2? Union(Rect2? a, Rect2? b) => a is null ? b : b is null ? a : a.Value.Merge(b.Value);

        /// <summary>
        /// Creates the panel on first use, for example "text.Subtitles.Text" becomes child
        /// "panel_text_Subtitles_Text". Null bounds fit nothing and leave the key unused.
        /// </summary>
        void FitPanel(string key, Rect2? bounds, HashSet<string> used, float z)
        {
            if (bounds == null) { return; }
            if (!_panels.TryGetValue(key, out Engine_UiRoundedPanel? panel)) {
                panel = new Engine_UiRoundedPanel {
                    Name = "panel_" + key.Replace('.', '_')
                };
                AddChild(panel, false, Node.InternalMode.Disabled);
                _panels[key] = panel;
            }
            // Once seated, both global corners are brought into local space, and the depth is
            // taken from the first corner.
            if (_seated) {
                Transform3D to = GlobalTransform.AffineInverse();
                Vector3 first = to * new Vector3(bounds.Value.Position.X, bounds.Value.Position.Y, z), second = to * new Vector3(bounds.Value.End.X, bounds.Value.End.Y, z);
                bounds = new Rect2(Mathf.Min(first.X, second.X), Mathf.Min(first.Y, second.Y), Mathf.Abs(second.X - first.X), Mathf.Abs(second.Y - first.Y));
                z = first.Z;
            }
            panel.Fit(bounds.Value, z, 1f);
            used.Add(key);
        }

        /// <summary>
        /// Unions the global XY rectangles of visible meshes under node. A mesh wider than
        /// QueryGatherReach or taller than 360 is rejected as a container, and its depth is
        /// ignored. behind is lowered only by accepted meshes.
        /// </summary>
        static Rect2? SubtreeBounds(Node node, ref float behind) {
            Rect2? bounds = null;
            if (node is MeshInstance3D mesh && mesh.Mesh != null && mesh.IsVisibleInTree()) {
                Aabb box = mesh.GlobalTransform * mesh.Mesh.GetAabb();
                bool span = box.Size.X > QueryGatherReach || box.Size.Y > 360f;
                if (box.Size.X > 0f && box.Size.Y > 0f && !span) {
                    bounds = new Rect2(box.Position.X, box.Position.Y, box.Size.X, box.Size.Y);
                    behind = Math.Min(behind, mesh.GlobalPosition.Z - 0.5f);
                }
            }
            for (int child = 0, count = node.GetChildCount(false); child < count; child++) {
                bounds = Union(bounds, SubtreeBounds(node.GetChild(child, false), ref behind));
            }
            return bounds;
        }

        /// <summary>
        /// Caches results per instance id and array. The tuple compares the array by reference, so
        /// callers must pass the same array each time. The cache is emptied at 8192 entries to
        /// bound its size.
        /// </summary>
        static bool NameIn(Node node, StringName[] names)
        {
            (ulong, StringName[]) key = (node.GetInstanceId(), names);
            if (NameMatches.TryGetValue(key, out bool match)) {
                return match;
            }
            if (NameMatches.Count >= 8192) {
                NameMatches.Clear();
            }
            match = false;
            using (StringName name = node.Name) {
                foreach (StringName candidate in names) {
                    if (name == candidate) {
                        match = true;
                        break;
                    }
                }
            }
            return NameMatches[key] = match;
        }

        /// <summary>
        /// The first time a prompt panel is found, its authored Y is recorded in meta. Every call
        /// then places it at PromptX, PromptDrop below that base, so the drop never accumulates.
        /// Matched panels are not searched further, and the position is written only when it
        /// changes.
        /// </summary>
        static void CentreUnderBar(Node node)
        {
            for (int child = 0, count = node.GetChildCount(false); child < count; child++) {
                Node item = node.GetChild(child, false);
                if (item is Node3D panel && NameIn(item, PromptNameNames)) {
                    if (!panel.HasMeta(PromptBaseMeta)) {
                        panel.SetMeta(PromptBaseMeta, panel.Position.Y);
                    }
                    float baseY = (float)panel.GetMeta(PromptBaseMeta, default).AsDouble();
                    Vector3 pose = panel.Position;
                    Vector3 centred = new(PromptX, baseY - PromptDrop, pose.Z);
                    if (centred != pose) {
                        panel.Position = centred;
                    }
                } else {
                    CentreUnderBar(item);
                }
            }
        }

        /// <summary>
        /// Hides every node named in SlabNameNames and recurses only into nodes that don't match,
        /// since a hidden slab already hides its subtree.
        /// </summary>
        static void HideSlabs(Node node)
        {
            for (int child = 0, count = node.GetChildCount(false); child < count; child++) {
                Node item = node.GetChild(child, false);
                if (item is Node3D slab && NameIn(item, SlabNameNames)) {
                    slab.Visible = false;
                } else {
                    HideSlabs(item);
                }
            }
        }
    }
}
