/*
 * Keeps one pooled 3D node per world-icon component found in a parsed UI screen, then shows,
 * paints and places those nodes each frame from sampled element state. Bind walks the screen once
 * and records a Slot for each component named "WorldIcon" plus digits, or one of three fixed
 * names, with its lit element, first quad, title and opinion texts, any meter-bound widget, and
 * their offsets. Sample must run after Bind: it decides which slots are lit, builds a slot's node
 * the first time it lights, and repaints texture and labels only when they change. Track or
 * TrackProjected then position the lit nodes, and Drive scrubs any cloned widget's timeline from a
 * meter level.
 */
using System;
using System.Collections.Generic;
using Peldelix.Ui;
using Godot;

namespace Peldelix.Titles.Fable2
{
    public sealed partial class Engine_HudWorldIcons : Node3D
    {
        /// <summary>
        /// Scales a cloned meter widget on X and Y only; Z stays 1.
        /// </summary>
        private const float WidgetScale = 0.85f;
        /// <summary>
        /// Added to the widget's Y offset, so the clone sits this far above its authored spot.
        /// </summary>
        private const float WidgetLift = 12f;

        /// <summary>
        /// Paints both labels; while null, Sample never paints text.
        /// </summary>
        public Engine_UiTheme Theme { get; set; }

        /// <summary>
        /// Maps a texture hash to a texture for the quad material, and is handed on to each clone
        /// binding.
        /// </summary>
        public Func<uint, Texture2D> ResolveTexture { get; set; }

        /// <summary>
        /// Supplies the widget clones. While null, every slot falls back to a single quad.
        /// </summary>
        public Engine_UiTheme Art { get; set; }

        /// <summary>
        /// Read by Drive only when no explicit meter level is passed.
        /// </summary>
        public Engine_HudValues Values { get; set; }

        /// <summary>
        /// Count of slots lit by the last Sample. Bind and Clear reset it to zero.
        /// </summary>
        public int Lit { get; private set; }

        /// <summary>
        /// When not null, this text goes on the first lit slot with pool index 16, and that slot
        /// lights from its own drawn flag.
        /// </summary>
        public string StatedFill { get; set; }

        /// <summary>
        /// Keyed by the pool index from PoolIndexOf. A hit replaces the live title text.
        /// </summary>
        public IReadOnlyDictionary<int, string> StatedTitles { get; set; }

        /// <summary>
        /// Kept so BuildWidget can look up widget elements and timelines later.
        /// </summary>
        private Engine_UiScreen _screen;
        /// <summary>
        /// Element count at Bind time. Sample and Track reject per-element arrays of any other
        /// length.
        /// </summary>
        private int _documentElements;
        private readonly List<Slot> _slots = new();

        /// <summary>
        /// Rebinding frees the old slot nodes (QueueFree is deferred) and rebuilds the slot list
        /// from scratch; the new nodes are built lazily in Sample.
        /// </summary>
        public void Bind(Engine_UiScreen screen)
        {
            foreach (var old in _slots)
            {
                if (old.Node != null && GodotObject.IsInstanceValid(old.Node))
                {
                    old.Node.QueueFree();
                }
            }

            Lit = 0;
            _slots.Clear();
            _screen = screen;
            _documentElements = screen.Nodes.Length;

            // Read once per bind, then searched per slot by MeterWidget.
            var bindings = Engine_UiBindings.Read(screen.Document);

            foreach (var node in screen.Nodes)
            {
                // Only named components can be icon slots; every other element is skipped.
                if (node.Type != BgfElementType.Component || !node.HasAuthoredName)
                {
                    continue;
                }

                if (!IsWorldIconName(node.Name) && !IsSingleIconName(node.Name))
                {
                    continue;
                }

                // The lit element defaults to the component itself, but a direct child named
                // "Contents" takes over. That child's ordinal is also the root that MeterWidget
                // searches under.
                var litOrdinal = node.Ordinal;
                foreach (var child in node.Children)
                {
                    if (child.Name == "Contents")
                    {
                        litOrdinal = child.Ordinal;
                        break;
                    }
                }

                // The offsets add up child positions relative to the component, starting from
                // zero.
                var (quad, quadOffset) = FirstQuad(node, Vector2.Zero);
                var (title, titleOffset) = FirstText(node, Vector2.Zero);
                var (opinion, opinionOffset) = NamedText(node, Vector2.Zero, "Opinion");
                var (meterOrdinal, meterName, widget, widgetOffset) = MeterWidget(screen, bindings, node, litOrdinal);
                _slots.Add(new Slot
                {
                    Name = node.Name,
                    Ordinal = node.Ordinal,
                    LitOrdinal = litOrdinal,
                    QuadOrdinal = quad?.Ordinal ?? -1,
                    Quad = quad?.Quad,
                    QuadOffset = quadOffset,
                    QuadScale = quad == null ? Vector2.One : new Vector2(quad.ScaleX, quad.ScaleY),
                    TitleOrdinal = title?.Ordinal ?? -1,
                    Title = title?.Text,
                    TitleOffset = titleOffset,
                    OpinionOrdinal = opinion?.Ordinal ?? -1,
                    Opinion = opinion?.Text,
                    OpinionOffset = opinionOffset,
                    Pivot = new Vector2(node.PivotX, node.PivotY),
                    Scale = new Vector2(node.ScaleX, node.ScaleY),
                    MeterOrdinal = meterOrdinal,
                    Meter = Engine_HudValues.Handle.For(meterName),
                    WidgetOrdinal = widget?.Ordinal ?? -1,
                    WidgetOffset = widgetOffset
                });
            }

            GD.Print(
                $"[world-icons] {_slots.Count} pooled slot(s) resolved from the file"
                + (_slots.Count == 0 ? " — NOTHING TO DRAW" : string.Empty));
        }

        /// <summary>
        /// These three names map to pool indices 16, 17 and 18 in PoolIndexOf.
        /// </summary>
        private static bool IsSingleIconName(string name) =>
            name == "FillWorldIcon"
            || name == "HeroOffScreenWorldIcon"
            || name == "HenchmanOffScreenWorldIcon";

        /// <summary>
        /// Needs at least one digit after the prefix, and digits only: "WorldIcon12" passes, while
        /// "WorldIcon" and "WorldIcon1a" fail.
        /// </summary>
        private static bool IsWorldIconName(string name)
        {
            if (!name.StartsWith("WorldIcon", StringComparison.Ordinal) || name.Length == "WorldIcon".Length)
            {
                return false;
            }

            for (var i = "WorldIcon".Length; i < name.Length; i++)
            {
                if (!char.IsAsciiDigit(name[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Takes the first meter binding whose element lies under the contents subtree. The widget
        /// is that element's ancestor whose parent is contents, or the element itself when it sits
        /// directly under contents.
        /// </summary>
        private static (int Ordinal, string Name, UiNode Widget, Vector2 Offset) MeterWidget(
            Engine_UiScreen screen, Engine_UiBindings bindings, UiNode slot, int contents)
        {
            foreach (var b in bindings.All)
            {
                if (b.Kind != Engine_UiBindings.Kind.Meter
                    || !Engine_UiTimeline.InSubtree(screen, b.ElementOrdinal, contents))
                {
                    continue;
                }

                var widget = screen.Nodes[b.ElementOrdinal];
                while (widget?.Parent != null && widget.Parent.Ordinal != contents)
                {
                    widget = widget.Parent;
                }

                // A binding placed on contents itself yields no widget, so the search moves on.
                if (widget == null || widget.Ordinal == contents)
                {
                    continue;
                }

                var offset = Vector2.Zero;
                // Sums positions from the widget up to, but not including, the slot. For example,
                // a widget at (5,0) under Contents at (10,20) gives (15,20).
                for (UiNode node = widget; node != null && node.Ordinal != slot.Ordinal; node = node.Parent)
                {
                    offset += new Vector2(node.PositionX, node.PositionY);
                }

                return (b.ElementOrdinal, b.Name, widget, offset);
            }

            // A -1 ordinal means no meter, and BuildWidget then returns false.
            return (-1, string.Empty, null, Vector2.Zero);
        }

        /// <summary>
        /// Depth-first, pre-order search for the first descendant carrying a quad. The offset adds
        /// each position along the path; with no match it returns null and the starting offset.
        /// </summary>
        private static (UiNode Node, Vector2 Offset) FirstQuad(UiNode node, Vector2 at)
        {
            foreach (var child in node.Children)
            {
                var origin = at + new Vector2(child.PositionX, child.PositionY);
                if (child.Quad != null)
                {
                    return (child, origin);
                }

                var (found, offset) = FirstQuad(child, origin);
                if (found != null)
                {
                    return (found, offset);
                }
            }

            return (null, at);
        }

        /// <summary>
        /// Prefers a Text element named "Title" anywhere in the subtree, and otherwise takes the
        /// first Text in depth-first order.
        /// </summary>
        private static (UiNode Node, Vector2 Offset) FirstText(UiNode node, Vector2 at)
        {
            var (title, offset) = NamedText(node, at, "Title");
            if (title != null)
            {
                return (title, offset);
            }

            return AnyText(node, at);
        }

        /// <summary>
        /// Names are compared ordinally. The first match in depth-first order wins, even when a
        /// shallower match sits in a later branch.
        /// </summary>
        private static (UiNode Node, Vector2 Offset) NamedText(UiNode node, Vector2 at, string name)
        {
            foreach (var child in node.Children)
            {
                var origin = at + new Vector2(child.PositionX, child.PositionY);
                if (child.Type == BgfElementType.Text
                    && string.Equals(child.Name, name, StringComparison.Ordinal))
                {
                    return (child, origin);
                }

                var (found, offset) = NamedText(child, origin, name);
                if (found != null)
                {
                    return (found, offset);
                }
            }

            return (null, at);
        }

        private static (UiNode Node, Vector2 Offset) AnyText(UiNode node, Vector2 at)
        {
            foreach (var child in node.Children)
            {
                var origin = at + new Vector2(child.PositionX, child.PositionY);
                if (child.Type == BgfElementType.Text)
                {
                    return (child, origin);
                }

                var (found, offset) = AnyText(child, origin);
                if (found != null)
                {
                    return (found, offset);
                }
            }

            return (null, at);
        }

        /// <summary>
        /// Hides nodes without freeing them, so the next lit Sample reuses them.
        /// </summary>
        public void Clear()
        {
            Lit = 0;
            foreach (var slot in _slots)
            {
                slot.Lit = false;
                if (slot.Node != null)
                {
                    slot.Node.Visible = false;
                }
            }
        }

        /// <summary>
        /// drawn and texts are indexed by element ordinal. textures may be null, and its nonzero
        /// entries override the authored quad hash.
        /// </summary>
        public void Sample(IReadOnlyList<bool> drawn, IReadOnlyList<string> texts, uint[] textures)
        {
            if (drawn.Count != _documentElements || texts.Count != _documentElements)
            {
                Clear();
                return;
            }
            Lit = 0;
            var fillShown = false;
            foreach (var slot in _slots)
            {
                // At most one slot per Sample receives the fill text. It must be FillWorldIcon
                // (index 16) with its own ordinal drawn, not its LitOrdinal.
                var isFill = StatedFill != null && !fillShown
                    && PoolIndexOf(slot.Name) == 16
                    && slot.Ordinal < drawn.Count && drawn[slot.Ordinal];
                fillShown |= isFill;
                slot.Lit = isFill || (slot.LitOrdinal < drawn.Count && drawn[slot.LitOrdinal]);
                if (!slot.Lit)
                {
                    if (slot.Node != null)
                    {
                        slot.Node.Visible = false;
                    }
                    continue;
                }

                Lit++;
                // Built on first lighting and kept afterward.
                slot.Node ??= Build(slot);
                slot.Node.Visible = true;

                // Uses the sampled hash at the quad's ordinal when in range and nonzero, else the
                // authored quad hash, else 0.
                var hash = textures != null
                    && slot.QuadOrdinal >= 0
                    && slot.QuadOrdinal < textures.Length
                    && textures[slot.QuadOrdinal] != 0
                        ? textures[slot.QuadOrdinal]
                        : slot.Quad?.TextureHash ?? 0;
                // Only quad slots have an Icon. ShownTexture changes only when art resolves, so a
                // hash that fails to resolve is tried again on the next Sample.
                if (hash != slot.ShownTexture && slot.Icon != null)
                {
                    var art = ResolveTexture?.Invoke(hash);
                    if (art != null && slot.Icon.MaterialOverride is StandardMaterial3D material)
                    {
                        slot.ShownTexture = hash;
                        material.AlbedoTexture = art;
                    }
                }

                // Text precedence: fill text, then stated title, then the live title through
                // LiveTextToPaint, then empty when the slot has no title element.
                var text = isFill
                    ? StatedFill
                    : StatedTitles != null
                        && StatedTitles.TryGetValue(PoolIndexOf(slot.Name), out var stated)
                            ? stated
                            : slot.TitleOrdinal < 0 || slot.TitleOrdinal >= texts.Count
                                ? string.Empty
                                : Engine_HudView.LiveTextToPaint(string.Empty, texts[slot.TitleOrdinal], slot.Title?.Display, null);
                // Title RGB at full alpha, else a fixed fallback colour. The opinion label uses
                // the same colour.
                var colour = slot.Title != null
                    ? new Color(slot.Title.R, slot.Title.G, slot.Title.B, 1)
                    : new Color(1f, 0.8784314f, 0.5019608f, 1);
                if (text != slot.Shown && slot.Label != null && Theme != null)
                {
                    slot.Shown = text;
                    // Font size is the authored size when positive, else 18.
                    Theme.Paint(slot.Label, text, slot.Title?.Size is > 0 ? slot.Title.Size : 18, colour);
                }

                // An out-of-range ordinal or a null sampled text both give an empty opinion.
                var opinion = slot.OpinionOrdinal < 0 || slot.OpinionOrdinal >= texts.Count
                    ? string.Empty
                    : texts[slot.OpinionOrdinal] ?? string.Empty;
                if (opinion != slot.ShownOpinion && slot.OpinionLabel != null && Theme != null)
                {
                    slot.ShownOpinion = opinion;
                    Theme.Paint(slot.OpinionLabel, opinion, slot.Opinion?.Size is > 0 ? slot.Opinion.Size : 18, colour);
                }
            }

            // Report logs only when the lit summary changes.
            Report();
        }

        /// <summary>
        /// Each entry's items 0 and 1 are x and y, and a missing or null item counts as 0. The
        /// pivot is scaled by PieceScale and the slot scale, then subtracted: glyph (200,100),
        /// pivot (50,50), slot scale 1 and PieceScale 2 give (100,0).
        /// </summary>
        public void Track(float?[][] transform)
        {
            if (transform == null || transform.Length != _documentElements)
            {
                return;
            }

            foreach (var slot in _slots)
            {
                if (!slot.Lit || slot.Node == null || slot.Ordinal >= transform.Length)
                {
                    continue;
                }

                var glyph = transform[slot.Ordinal];
                if (glyph == null)
                {
                    continue;
                }

                var at = new Vector2(
                    glyph.Length > 0 && glyph[0] is { } x ? x : 0f,
                    glyph.Length > 1 && glyph[1] is { } y ? y : 0f)
                    - PieceScale * slot.Scale * slot.Pivot;
                // Non-finite positions are skipped, and the node keeps its last place.
                if (!float.IsFinite(at.X) || !float.IsFinite(at.Y))
                {
                    continue;
                }

                // LastOrigin starts as NaN, so the first comparison fails and the first position
                // is always written; later writes happen only on change.
                if (!slot.LastOrigin.IsEqualApprox(at))
                {
                    slot.LastOrigin = at;
                    slot.Node.Position = new Vector3(at.X, at.Y, 0f);
                }

                if (!Mathf.IsEqualApprox(slot.LastPieceScale, PieceScale))
                {
                    slot.LastPieceScale = PieceScale;
                    slot.Node.Scale = new Vector3(PieceScale, PieceScale, 1f);
                }
            }
        }

        /// <summary>
        /// "WorldIcon1" maps to 0 and "WorldIcon16" to 15, the three fixed names to 16–18, and
        /// anything else to -1, including a bare "WorldIcon", which fails to parse.
        /// </summary>
        private static int PoolIndexOf(string name) => name switch
        {
            "FillWorldIcon" => 16,
            "HeroOffScreenWorldIcon" => 17,
            "HenchmanOffScreenWorldIcon" => 18,
            _ when name.StartsWith("WorldIcon", StringComparison.Ordinal)
                && int.TryParse(name.Substring("WorldIcon".Length), out var n) => n - 1,
            _ => -1
        };

        /// <summary>
        /// Canvas positions are keyed by pool index. With hideUntracked, lit slots missing from the
        /// map are hidden and shown again once present; without it, they keep their last position.
        /// </summary>
        public void TrackProjected(IReadOnlyDictionary<int, Vector2> canvasBySlot, bool hideUntracked = false)
        {
            foreach (var slot in _slots)
            {
                if (!slot.Lit || slot.Node == null)
                {
                    continue;
                }

                var index = PoolIndexOf(slot.Name);
                if (index < 0 || !canvasBySlot.TryGetValue(index, out var canvas))
                {
                    if (hideUntracked && slot.Node.Visible)
                    {
                        slot.Node.Visible = false;
                    }
                    continue;
                }

                if (hideUntracked && !slot.Node.Visible)
                {
                    slot.Node.Visible = true;
                }

                // Same pivot correction as Track.
                var at = canvas - PieceScale * slot.Scale * slot.Pivot;
                if (!float.IsFinite(at.X) || !float.IsFinite(at.Y))
                {
                    continue;
                }

                if (!slot.LastOrigin.IsEqualApprox(at))
                {
                    slot.LastOrigin = at;
                    slot.Node.Position = new Vector3(at.X, at.Y, 0f);
                }

                if (!Mathf.IsEqualApprox(slot.LastPieceScale, PieceScale))
                {
                    slot.LastPieceScale = PieceScale;
                    slot.Node.Scale = new Vector3(PieceScale, PieceScale, 1f);
                }
            }
        }

        /// <summary>
        /// Uniform scale applied to every node, and also used in the pivot correction.
        /// </summary>
        public float PieceScale { get; set; } = 1f;

        /// <summary>
        /// Needs a meter, a widget and a bound screen. Returning false makes Build draw the quad
        /// instead.
        /// </summary>
        private bool BuildWidget(Slot slot, Node3D node)
        {
            if (slot.MeterOrdinal < 0 || slot.WidgetOrdinal < 0 || _screen is not { } screen)
            {
                return false;
            }

            var childName = screen.Nodes[slot.WidgetOrdinal];
            // Clones art by the widget element's name and ordinal.
            var widget = Art?.ArtForOrdinal(childName.Name, childName.Ordinal, true);
            if (widget == null)
            {
                GD.Print($"[world-icons] '{slot.Name}' has meter '{slot.Meter.Name}' but the HUD book "
                    + $"holds no '{childName.Name}' (element {childName.Ordinal}) to clone — drawn as one quad");
                return false;
            }

            // Scales the clone's basis by WidgetScale and places it at the widget offset, lifted
            // by WidgetLift on Y.
            widget.Transform = new Transform3D(
                widget.Transform.Basis.Scaled(new Vector3(WidgetScale, WidgetScale, 1f)),
                new Vector3(slot.WidgetOffset.X, slot.WidgetOffset.Y + WidgetLift, 0f));
            node.AddChild(widget);

            // The binding maps cloned nodes back to element ordinals. Tracks whose element has no
            // clone are dropped.
            var binding = new Engine_UiCloneBinding { ResolveTexture = ResolveTexture };
            binding.Bind(widget, screen);
            slot.Binding = binding;

            foreach (var (track, target) in Engine_UiTimeline.Tracks(screen, slot.MeterOrdinal))
            {
                var clone = binding.NodeFor(track.ElementOrdinal);
                if (clone != null)
                {
                    slot.Tracks.Add((clone, track, target));
                }
            }

            // Only windows from the meter's playing slide are gated, and a negative gate index
            // means the binding has no slot for that window.
            var slide = Engine_UiTimeline.PlayingSlide(screen.Document, slot.MeterOrdinal);
            foreach (var window in Engine_UiTimeline.Windows(screen, slot.MeterOrdinal, slide))
            {
                var gate = binding.SlotFor(window.Ordinal);
                if (gate >= 0)
                {
                    slot.Windows.Add((gate, window));
                }
            }

            // The "selected" node is shown only while pressed. Its "eye" child is hidden once here
            // and is not touched again.
            slot.Pressed = Engine_UiTheme.FindByName(widget, "selected") as Node3D;
            if (slot.Pressed != null && Engine_UiTheme.FindByName(slot.Pressed, "eye") is Node3D eye)
            {
                eye.Visible = false;
            }

            // Sets the initial pose at time 0, unpressed.
            Scrub(slot, 0f, false);
            GD.Print($"[world-icons] '{slot.Name}' draws its '{childName.Name}' widget whole: "
                + $"{slot.Tracks.Count} track(s) and {slot.Windows.Count} time window(s) on meter "
                + $"'{slot.Meter.Name}'");
            return true;
        }

        /// <summary>
        /// The level is the explicit meter, else the Values lookup, else 0. It is clamped to 0–100
        /// and multiplied by 10, so a level of 50 becomes time 500.
        /// </summary>
        public void Drive(bool pressed, float? meter = null)
        {
            foreach (var slot in _slots)
            {
                if (!slot.Lit || slot.Binding == null)
                {
                    continue;
                }

                var level = meter ?? Values?.Meter(slot.Meter) ?? 0f;
                Scrub(slot, Mathf.Clamp(level, 0f, 100f) * 10f, pressed);
            }
        }

        /// <summary>
        /// Skips work when both time and pressed state match the last call. The NaN and null
        /// starting values make sure the first call always runs.
        /// </summary>
        private static void Scrub(Slot slot, float t, bool pressed)
        {
            if (Mathf.IsEqualApprox(slot.LastScrubT, t) && slot.LastScrubPressed == pressed)
            {
                return;
            }

            slot.LastScrubT = t;
            slot.LastScrubPressed = pressed;
            foreach (var (node, track, target) in slot.Tracks)
            {
                // Clones freed elsewhere are skipped rather than written.
                if (GodotObject.IsInstanceValid(node))
                {
                    Engine_UiTimeline.Write(node, target, track.Evaluate(t));
                }
            }

            foreach (var (gate, window) in slot.Windows)
            {
                slot.Binding?.Gate(gate, window.IsOpen(t));
            }

            if (slot.Pressed != null)
            {
                slot.Pressed.Visible = pressed;
            }
        }

        /// <summary>
        /// Each slot node is named after its slot and parented here. A slot with neither a widget
        /// nor a quad gets labels only.
        /// </summary>
        private Node3D Build(Slot slot)
        {
            var node = new Node3D { Name = slot.Name };
            AddChild(node);

            if (!BuildWidget(slot, node) && slot.Quad is { } quad)
            {
                var mesh = new MeshInstance3D
                {
                    Name = "Icon",
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = new Vector3(slot.QuadOffset.X, slot.QuadOffset.Y, 0f)
                };
                // The quad is 100 units square before the authored quad scale: a quad scale of
                // (2,0.5) gives 200 by 50.
                mesh.Mesh = new QuadMesh { Size = new Vector2(100f * slot.QuadScale.X, 100f * slot.QuadScale.Y) };
                mesh.MaterialOverride = new StandardMaterial3D
                {
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    AlbedoTexture = ResolveTexture?.Invoke(quad.TextureHash)
                };

                // Maps the atlas sub-rectangle: UMin 0.25 and UMax 0.5 give a UV scale of 0.25 at
                // offset 0.25.
                if (!quad.IsDegenerate && mesh.Mesh is QuadMesh && mesh.MaterialOverride is StandardMaterial3D material)
                {
                    material.Uv1Scale = new Vector3(quad.UMax - quad.UMin, quad.VMax - quad.VMin, 1f);
                    material.Uv1Offset = new Vector3(quad.UMin, quad.VMin, 0f);
                }

                node.AddChild(mesh);
                slot.Icon = mesh;
                // Matches the loaded texture, so Sample does not resolve the same hash again.
                slot.ShownTexture = quad.TextureHash;
            }

            // Labels sit at Z 1, in front of the quad at Z 0. Every slot gets a title label, but
            // only slots with an opinion text get the second label.
            var label = new MeshInstance3D
            {
                Name = "Title",
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(slot.TitleOffset.X, slot.TitleOffset.Y, 1f)
            };
            node.AddChild(label);
            slot.Label = label;

            if (slot.OpinionOrdinal >= 0)
            {
                var second = new MeshInstance3D
                {
                    Name = "Opinion",
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = new Vector3(slot.OpinionOffset.X, slot.OpinionOffset.Y, 1f)
                };
                node.AddChild(second);
                slot.OpinionLabel = second;
            }

            return node;
        }

        /// <summary>
        /// Last summary logged, so repeated frames print nothing.
        /// </summary>
        private string _reported = string.Empty;

        private void Report()
        {
            var lit = new List<string>();
            foreach (var slot in _slots)
            {
                if (slot.Lit)
                {
                    lit.Add(slot.Name + (slot.Shown.Length == 0 ? string.Empty : $"='{slot.Shown}'"));
                }
            }

            var summary = lit.Count == 0 ? "none lit" : string.Join("  ", lit);
            if (summary == _reported)
            {
                return;
            }

            _reported = summary;
            GD.Print($"[world-icons] {Lit}/{_slots.Count} lit: {summary}");
        }

        /// <summary>
        /// Init members hold authored data from Bind, with -1 ordinals meaning absent; settable
        /// members hold runtime node and cache state.
        /// </summary>
        private sealed class Slot
        {
            public required string Name { get; init; }
            public required int Ordinal { get; init; }
            public UiQuad Quad { get; init; }
            public int QuadOrdinal { get; init; } = -1;
            public Vector2 QuadOffset { get; init; }
            public Vector2 QuadScale { get; init; } = Vector2.One;
            public UiText Title { get; init; }
            public Vector2 TitleOffset { get; init; }
            public int TitleOrdinal { get; init; } = -1;
            public int LitOrdinal { get; init; }
            public UiText Opinion { get; init; }
            public Vector2 OpinionOffset { get; init; }
            public int OpinionOrdinal { get; init; } = -1;
            public Vector2 Pivot { get; init; }
            public Vector2 Scale { get; init; } = Vector2.One;
            public Engine_HudValues.Handle Meter { get; init; }
            public int MeterOrdinal { get; init; } = -1;
            public Vector2 WidgetOffset { get; init; }
            public int WidgetOrdinal { get; init; } = -1;
            public Node3D Node { get; set; }
            public MeshInstance3D Icon { get; set; }
            public MeshInstance3D Label { get; set; }
            public MeshInstance3D OpinionLabel { get; set; }
            public uint ShownTexture { get; set; }
            public string Shown { get; set; } = string.Empty;
            public string ShownOpinion { get; set; } = string.Empty;
            public bool Lit { get; set; }
            public Engine_UiCloneBinding Binding { get; set; }
            public List<(Node3D Node, BgfAnimation Track, Engine_UiTimeline.Target Target)> Tracks { get; } = new();
            public List<(int Gate, Engine_UiTimeline.Window Window)> Windows { get; } = new();
            public Node3D Pressed { get; set; }
            /// <summary>
            /// NaN sentinels make the first Track and Scrub calls always write.
            /// </summary>
            public Vector2 LastOrigin { get; set; } = new(float.NaN, float.NaN);
            public float LastPieceScale { get; set; } = float.NaN;
            public float LastScrubT { get; set; } = float.NaN;
            public bool? LastScrubPressed { get; set; }
        }
    }
}
