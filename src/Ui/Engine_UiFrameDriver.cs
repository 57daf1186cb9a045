using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peldelix.Core;

namespace Peldelix.Ui
{
    /// <summary>
    /// Applies the frame layout to a compiled BGF screen before a frame is drawn.
    ///
    /// <para>
    /// A frame is a group carrying a size rule: <c>BorderSize</c> for the bordered
    /// nine-slice frame, or <c>SizeToContent</c> for the single-piece framelet. This
    /// re-runs the frame algorithm over the frame's children: what each one is (a scaled
    /// model, a measured text range, a nested frame) and the named geometry around it.
    /// </para>
    /// </summary>
    public static class Engine_UiFrameDriver
    {
        /// <summary>
        /// Looked up once per process and matched against each node's element in IsFrame.
        /// </summary>
        private static readonly uint BorderSizeId = Engine_GameHash.AttributeId("BorderSize");
        private static readonly uint SizeToContentId = Engine_GameHash.AttributeId("SizeToContent");

        /// <summary>
        /// One frame's algorithm state, kept per frame element for as long as that element
        /// lives, so every pass over the same element resumes the same state.
        /// </summary>
        private static readonly ConditionalWeakTable<UiNode, Engine_UiFrame.State> States = new ConditionalWeakTable<UiNode, Engine_UiFrame.State>();

        /// <summary>
        /// Outcome counts for the calling screen.
        /// </summary>
        public readonly record struct Report(int Frames, int Contents, int Slots, int Blocks, int WithoutBorder);

        /// <summary>
        /// The names frame siblings must carry to be used as slices. Find matches them ignoring
        /// case, and the first matching sibling wins.
        /// </summary>
        private static readonly (Engine_UiFrame.Slot Slot, string Name)[] SlotNames =
        {
            (Engine_UiFrame.Slot.UpperLeftCorner, "UpperLeftCorner"),
            (Engine_UiFrame.Slot.UpperRightCorner, "UpperRightCorner"),
            (Engine_UiFrame.Slot.LowerLeftCorner, "LowerLeftCorner"),
            (Engine_UiFrame.Slot.LowerRightCorner, "LowerRightCorner"),
            (Engine_UiFrame.Slot.Middle, "Middle"),
            (Engine_UiFrame.Slot.UpperBeam, "UpperBeam"),
            (Engine_UiFrame.Slot.LowerBeam, "LowerBeam"),
            (Engine_UiFrame.Slot.LeftBeam, "LeftBeam"),
            (Engine_UiFrame.Slot.RightBeam, "RightBeam"),
        };

        /// <summary>
        /// Whether a child shows anything: a text needs display text, a behaviour never
        /// shows, and anything else shows when visible.
        /// </summary>
        private static bool Displayed(UiNode node)
            => node.Text is { } text
                ? text.Display.Length != 0
                : node.Type == BgfElementType.Behavior ? false : node.Visible;

        /// <summary>
        /// Sizes every frame in <paramref name="screen"/>, and then places its border slices
        /// and contents, in place.
        ///
        /// <para>
        /// The frames run innermost first: a nested frame is measured while its parent sizes
        /// it, so it has to be sized before that happens.
        /// </para>
        /// </summary>
        /// <param name="screen">The compiled screen, mutated in place.</param>
        public static Report Apply(Engine_UiScreen screen)
            => Apply(screen, null, null);

        /// <summary>
        /// The same pass, with two hooks per frame: <paramref name="onClone"/> runs once the
        /// frame's state is initialised, and <paramref name="onPlace"/> once its border
        /// elements are placed, before its contents are.
        /// </summary>
        public static Report Apply(
            Engine_UiScreen screen,
            Action<UiNode, Engine_UiFrame.State>? onClone,
            Action<UiNode, Engine_UiFrame.State, Engine_UiFrame.BorderLayout>? onPlace)
        {
            var frames = new List<UiNode>();
            foreach (var node in screen.Nodes)
            {
                if (IsFrame(node))
                {
                    frames.Add(node);
                }
            }
            // A screen with no frames gets an all-zero report and no node is touched.
            if (frames.Count == 0)
            {
                return default;
            }

            // Deepest first, so a frame at depth 3 runs before one at depth 1. List.Sort is not
            // stable, so frames at equal depth have no guaranteed order.
            frames.Sort((a, b) => Depth(b).CompareTo(Depth(a)));

            // Shared by every frame in this pass. Inner frames write their group's size here, and
            // Tree.Attribute reads it back when an outer frame measures that group. This is why
            // the innermost-first order matters.
            var sizes = new Dictionary<UiNode, (float Width, float Height)>();
            var tree = new Tree(sizes);
            int sized = 0, contents = 0, slots = 0, blocks = 0, without = 0;
            foreach (var frame in frames)
            {
                // One state per frame element, created on first touch.
                var state = States.GetValue(frame, _ => new Engine_UiFrame.State());

                Engine_UiFrame.Initialise(state, tree, frame);

                // The dimensions guide image is never drawn.
                if (tree.NamedObject(frame, "DimensionsImage") is UiNode dimensions)
                {
                    // The guide stays in the tree for lookups; only its opacity is zeroed.
                    dimensions.Opacity = 0f;
                }

                onClone?.Invoke(frame, state);

                // Only children that show anything take part in measurement.
                var displayed = new List<UiNode>(state.Contents.Count);
                foreach (UiNode child in state.Contents)
                {
                    if (Displayed(child))
                    {
                        displayed.Add(child);
                    }
                }

                // Built in step with displayed, so index i of items, alignments and displayed all
                // refer to the same child.
                var items = new List<Engine_UiFrame.Item>(displayed.Count);
                var alignments = new List<int?>(displayed.Count);
                foreach (var child in displayed)
                {
                    items.Add(Measure(tree, child));
                    // FrameAlignment is truncated to int. It is null when absent or not numeric,
                    // such as a string or vector.
                    alignments.Add(tree.Attribute(child, "FrameAlignment") is { } f ? (int)f : null);
                }
                Engine_UiFrame.CalcLengthAndMaxBreadth(state, items);
                Engine_UiFrame.CalcDimensions(state);
                Engine_UiFrame.ClampSize(state);
                Engine_UiFrame.CalcBorders(state);
                Engine_UiFrame.CalcOuterSize(state);

                // A frame embedded in a group gives that group its computed size.
                if (frame.Parent is { } groupParent && tree.TypeOf(groupParent) == "group")
                {
                    // If two frames share one parent group, the later frame's size replaces the
                    // earlier one.
                    sizes[groupParent] = (state.Width, state.Height);
                }

                // FindSlices is called first so found is always assigned. Once a pass has found
                // the five required slices, the flag stays true on later passes even if they go
                // missing.
                state.HaveClonedBorderElements = FindSlices(frame, out var found)
                    || state.HaveClonedBorderElements;
                if (!state.HaveClonedBorderElements)
                {
                    // Counts frames whose state has never had all four corners and the middle.
                    without++;
                }

                var placement = Engine_UiFrame.PositionAndScaleBorderElements(state);
                // When placement did not run, slices and blocks keep whatever positions they
                // already had.
                if (placement.Ran)
                {
                    // A slice missing from the frame's neighbourhood has nothing to place.
                    foreach (var (slot, placed) in placement.Slots)
                    {
                        // Beams are optional. A slot with no matching sibling is skipped and not
                        // counted.
                        if (found.TryGetValue(slot, out var slice))
                        {
                            slice.PositionX = placed.X;
                            slice.PositionY = placed.Y;
                            slice.ScaleX = placed.ScaleX;
                            slice.ScaleY = placed.ScaleY;
                            slots++;
                        }
                    }
                    // Block siblings are named by prefix plus index; for example, Index 2 on the
                    // upper side looks for "UpperBlock2".
                    blocks += ApplyBlocks(frame, "UpperBlock", placement.UpperBlocks)
                            + ApplyBlocks(frame, "LowerBlock", placement.LowerBlocks)
                            + ApplyBlocks(frame, "LeftBlock", placement.LeftBlocks)
                            + ApplyBlocks(frame, "RightBlock", placement.RightBlocks);
                }

                // Runs whether or not placement ran.
                onPlace?.Invoke(frame, state, placement);

                var aligned = Engine_UiFrame.PlaceContents(state, alignments);
                // Bounded by both lists, so surplus positions or surplus children are left alone.
                for (int i = 0; i < aligned.Count && i < displayed.Count; i++)
                {
                    displayed[i].PositionX = aligned[i].X;
                    displayed[i].PositionY = aligned[i].Y;
                }
                // Counts every aligned entry, including any beyond the displayed children.
                contents += aligned.Count;
                sized++;
            }
            return new Report(sized, contents, slots, blocks, without);
        }

        /// <summary>
        /// Only the presence of either attribute makes a frame; its value is not read here.
        /// </summary>
        private static bool IsFrame(UiNode node)
        {
            var element = node.Element;
            return element is not null
                && (element.TryGetAttribute(BorderSizeId, out _)
                    || element.TryGetAttribute(SizeToContentId, out _));
        }

        /// <summary>
        /// A root node has depth 0.
        /// </summary>
        private static int Depth(UiNode node)
        {
            int depth = 0;
            for (var at = node.Parent; at is not null; at = at.Parent)
            {
                depth++;
            }
            return depth;
        }

        /// <summary>
        /// Models report their scale, groups their frame size, and texts their box. Anything else
        /// falls back to scale times 100.
        /// </summary>
        private static Engine_UiFrame.Item Measure(Tree tree, UiNode node)
        {
            string kind = tree.TypeOf(node);
            if (kind == "model")
            {
                return new Engine_UiFrame.Item(kind, node.ScaleX, node.ScaleY, null, null, 0, 0);
            }

            // A group with neither a computed nor an authored size yields nulls for both.
            if (kind == "group")
            {
                // The group's computed size, where it has one, comes from the size map;
                // otherwise its authored size.
                return new Engine_UiFrame.Item(kind, 0, 0,
                    tree.Attribute(node, "FrameWidth"), tree.Attribute(node, "FrameHeight"), 0, 0);
            }

            // A text with a box is measured by that box.
            var text = node.Text;
            // A zero or negative box width falls through to the scale-based size.
            if (text is not null && text.BoxWidth > 0)
            {
                return new Engine_UiFrame.Item(kind, 0, 0, null, null, text.BoxWidth, text.BoxHeight);
            }

            // For example, ScaleX 1.5 and ScaleY 0.5 measure as 150 by 50.
            float nodeHeight = node.ScaleY * 100f;
            float nodeWidth = node.ScaleX * 100f;
            return new Engine_UiFrame.Item(kind, 0, 0, null, null, nodeWidth, nodeHeight);
        }

        /// <summary>
        /// Collects the nine slices by name among the frame's siblings. Returns whether the
        /// four corners and the middle were all found.
        /// </summary>
        private static bool FindSlices(UiNode frame, out Dictionary<Engine_UiFrame.Slot, UiNode> slices)
        {
            // Assigned even when there is no parent, so the caller sees an empty map and places
            // nothing.
            slices = new Dictionary<Engine_UiFrame.Slot, UiNode>();
            var parent = frame.Parent;
            if (parent is null)
            {
                return false;
            }

            foreach (var (slot, name) in SlotNames)
            {
                if (Find(parent, name) is UiNode found)
                {
                    slices[slot] = found;
                }
            }

            // Beams are not required for the result.
            return slices.ContainsKey(Engine_UiFrame.Slot.UpperLeftCorner)
                && slices.ContainsKey(Engine_UiFrame.Slot.UpperRightCorner)
                && slices.ContainsKey(Engine_UiFrame.Slot.LowerLeftCorner)
                && slices.ContainsKey(Engine_UiFrame.Slot.LowerRightCorner)
                && slices.ContainsKey(Engine_UiFrame.Slot.Middle);
        }

        /// <summary>
        /// Applies opacity and, for visible blocks, position to each named block sibling of
        /// the frame. Returns how many blocks were found.
        /// </summary>
        private static int ApplyBlocks(UiNode frame, string prefix, IReadOnlyList<Engine_UiFrame.BlockPlacement> blocks)
        {
            var parent = frame.Parent;
            if (parent is null)
            {
                return 0;
            }

            int applied = 0;
            foreach (var block in blocks)
            {
                // A block with no matching sibling is skipped and not counted.
                if (Find(parent, prefix + block.Index) is not UiNode node)
                {
                    continue;
                }

                // Opacity is always applied. A hidden block keeps its previous position.
                node.Opacity = block.Opacity;
                if (block.Opacity > 0)
                {
                    node.PositionX = block.X;
                    node.PositionY = block.Y;
                }
                applied++;
            }
            return applied;
        }

        /// <summary>
        /// Only children with an authored name can match. The comparison ignores case and the first
        /// match wins.
        /// </summary>
        private static UiNode? Find(UiNode parent, string name)
        {
            foreach (var child in parent.Children)
            {
                if (child.HasAuthoredName
                    && string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// A frame's answers about its parent and siblings over the finished tree, with a
        /// node's computed size where it has one and the author size otherwise.
        /// </summary>
        private sealed class Tree : Engine_UiFrame.IFrameTree
        {
            private readonly Dictionary<UiNode, (float Width, float Height)> _sizes;

            public Tree(Dictionary<UiNode, (float Width, float Height)> sizes) => _sizes = sizes;

            public string TypeOf(object element)
            {
                var node = (UiNode)element;
                return node.Type switch
                {
                    BgfElementType.Text => "text",
                    BgfElementType.Behavior => "behaviour",
                    _ => node.Quad is not null ? "model" : "group",
                };
            }

            /// <summary>
            /// The size map overrides only FrameWidth and FrameHeight; any other name falls through
            /// to the element.
            /// </summary>
            public float? Attribute(object element, string name)
            {
                var node = (UiNode)element;
                if (_sizes.TryGetValue(node, out var size))
                {
                    if (name == "FrameWidth")
                    {
                        return size.Width;
                    }
                    if (name == "FrameHeight")
                    {
                        return size.Height;
                    }
                }

                // Numeric values only.
                if (node.Element is { } bgf
                    && bgf.TryGetAttribute(name, out var attribute))
                {
                    // Booleans map to 1 or 0.
                    return attribute.Type switch
                    {
                        BgfValueType.Float => attribute.AsFloat(),
                        BgfValueType.Bool => attribute.AsBool() ? 1f : 0f,
                        BgfValueType.Int1 or BgfValueType.Int2 => attribute.AsInt(),
                        _ => null, // strings and vectors are not numeric values
                    };
                }

                // Null when the node has no element or the attribute is absent.
                return null;
            }

            public IReadOnlyList<object> Siblings(object element)
            {
                var parent = ((UiNode)element).Parent;
                if (parent is null)
                {
                    return Array.Empty<object>();
                }

                // The list includes the element itself.
                var siblings = new List<object>(parent.Children.Count);
                foreach (var child in parent.Children)
                {
                    siblings.Add(child);
                }
                return siblings;
            }

            /// <summary>
            /// Looks among the element's siblings, not its children. A root element has none.
            /// </summary>
            public object? NamedObject(object element, string name)
                => ((UiNode)element).Parent is { } parent ? Find(parent, name) : null;
        }
    }
}
