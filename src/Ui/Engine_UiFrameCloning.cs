using System.Collections.Generic;

using Godot;

namespace Peldelix.Ui;

/// <summary>
/// Clones the border elements of the two frame styles under each frame and
/// places the clones from the frame's border layout.
///
/// Style 1 is built from four corners, four beams and a `Middle` piece. Style 2
/// uses corner and middle cells, plus one shared block per edge that is repeated
/// along that edge. The clones share the source's scene and transform, get their
/// own materials, and are named after their slot.
/// </summary>
public sealed class Engine_UiFrameCloning
{
    public bool HasStyle1 => _style1.Count > 0;
    /// <summary>
    /// Style 2 counts as present with edge blocks alone, even when no cell was found.
    /// </summary>
    public bool HasStyle2 => _style2.Count > 0
        || _style2UpperBlock != null
        || _style2LowerBlock != null
        || _style2LeftBlock != null
        || _style2RightBlock != null;

    /// <summary>How many of the 18 border sources were found.</summary>
    public int SourceCount { get; }

    private readonly Dictionary<Engine_UiFrame.Slot, Node3D> _style1 = new();
    private readonly Dictionary<Engine_UiFrame.Slot, Node3D> _style2 = new();

    // Each edge of the block style uses one shared block source, cloned once per
    // block position along that edge.
    private Node3D _style2UpperBlock;
    private Node3D _style2LowerBlock;
    private Node3D _style2LeftBlock;
    private Node3D _style2RightBlock;

    private readonly Dictionary<UiNode, BorderClones> _cloned = new();

    /// <summary>
    /// Frames seen so far. The first time a frame is seen, its cloning state is
    /// reset so that it gets a fresh update window and clones its borders again.
    /// </summary>
    private readonly HashSet<UiNode> _adopted = new();

    /// <param name="theme">
    /// The theme that supplies the `Style1Frame` and `Style2Frame` art sources.
    /// </param>
    public Engine_UiFrameCloning(Engine_UiTheme theme)
    {
        int found = 0;

        Node3D style1 = theme.ArtSourceNode("Style1Frame");
        if (style1 != null)
        {
            foreach ((Engine_UiFrame.Slot slot, string name) in Style1Names)
            {
                if (Engine_UiTheme.FindByName(style1, name) is Node3D node)
                {
                    _style1[slot] = node;
                    found++;
                }
            }
        }

        Node3D style2 = theme.ArtSourceNode("Style2Frame");
        if (style2 != null)
        {
            foreach ((Engine_UiFrame.Slot slot, string name) in Style2CellNames)
            {
                if (Engine_UiTheme.FindByName(style2, name) is Node3D node)
                {
                    _style2[slot] = node;
                    found++;
                }
            }

            _style2UpperBlock = Engine_UiTheme.FindByName(style2, "UpperBlock") as Node3D;
            _style2LowerBlock = Engine_UiTheme.FindByName(style2, "LowerBlock") as Node3D;
            _style2LeftBlock  = Engine_UiTheme.FindByName(style2, "LeftBlock") as Node3D;
            _style2RightBlock = Engine_UiTheme.FindByName(style2, "RightBlock") as Node3D;
            // Five cells plus four edge blocks here, and nine pieces for style 1, give the 18
            // reported by Describe.
            found += (_style2UpperBlock != null ? 1 : 0)
                   + (_style2LowerBlock != null ? 1 : 0)
                   + (_style2LeftBlock  != null ? 1 : 0)
                   + (_style2RightBlock != null ? 1 : 0);
        }

        SourceCount = found;
    }

    /// <summary>
    /// One update step for a frame: a newly seen frame gets five steps, and
    /// while steps remain, a frame with a border clones its border elements once.
    /// Returns false once the frame has no steps left.
    /// </summary>
    public bool Update(
        UiNode frame,
        Engine_UiFrame.State state,
        Node3D frameParent)
    {
        // HashSet.Add is true only the first time a frame is seen. Forget clears only the cached
        // clones, so a frame seen before is not reset again.
        if (_adopted.Add(frame))
        {
            state.FramesUntilStopUpdating = 5;
            state.HaveClonedBorderElements = false;
        }

        if (state.FramesUntilStopUpdating <= 0)
        {
            return false;
        }
        state.FramesUntilStopUpdating--;

        // A frame whose border size is still 0 can begin cloning on any of its five steps. Once
        // the steps run out, it never clones.
        if (state.BorderSize != 0 && !state.HaveClonedBorderElements)
        {
            CloneBorderElements(frame, state, frameParent);
        }
        return true;
    }

    /// <summary>
    /// Duplicates the style's border rects into <paramref name="frameParent"/> and
    /// caches them on <paramref name="frame"/>. Idempotent.
    /// </summary>
    public BorderClones CloneBorderElements(
        UiNode frame,
        Engine_UiFrame.State state,
        Node3D frameParent)
    {
        // Without any source the flag stays unset, so later steps try again and may clone if
        // sources appear.
        if (!HasStyle1 && !HasStyle2)
        {
            return null;
        }

        if (state.HaveClonedBorderElements)
        {
            // After Forget this returns null, because the flag on the state stays set.
            return _cloned.TryGetValue(frame, out BorderClones cached) ? cached : null;
        }
        // The flag is set before cloning. A frame whose style found no sources caches an empty set
        // and is not retried.
        state.HaveClonedBorderElements = true;

        var clones = new BorderClones();
        if (state.UsesBlocks)
        {
            CloneBlockBased(clones, frameParent);
        }
        else
        {
            CloneBeamBased(clones, frameParent);
        }

        _cloned[frame] = clones;
        return clones;
    }

    public BorderClones ClonesFor(UiNode frame) =>
        _cloned.TryGetValue(frame, out BorderClones clones) ? clones : null;

    public void Forget(UiNode frame) => _cloned.Remove(frame);

    /// <summary>
    /// Updates every frame of the document that has a live parent node, then places
    /// the clones of every frame whose border layout ran. Returns how many clones
    /// were placed.
    /// </summary>
    public int Dress(Engine_UiScreen document, Engine_UiCloneBinding binding)
    {
        int placed = 0;
        Engine_UiFrameDriver.Apply(document, (frame, state) =>
        {
            Node3D parent = LiveParent(frame, binding);
            if (parent != null)
            {
                Update(frame, state, parent);
            }
        }, (frame, state, border) =>
        {
            if (!border.Ran)
            {
                return;
            }
            BorderClones clones = ClonesFor(frame);
            if (clones != null)
            {
                placed += clones.Apply(border);
            }
        });
        return placed;
    }

    private static Node3D LiveParent(UiNode frame, Engine_UiCloneBinding binding)
    {
        UiNode parent = frame.Parent;
        // Clones go under the node bound to the frame's parent, looked up by the parent's ordinal.
        // A frame with no parent, or with an unbound parent, is not updated, so it never gets
        // clones.
        return parent == null ? null : binding.NodeFor(parent.Ordinal);
    }

    /// <summary>Block style: the corner and middle cells, then the edge blocks.</summary>
    private void CloneBlockBased(BorderClones clones, Node3D frameParent)
    {
        foreach ((Engine_UiFrame.Slot slot, string name) in Style2CellNames)
        {
            if (_style2.TryGetValue(slot, out Node3D source))
            {
                clones.Slots[slot] = Clone(source, frameParent, name);
            }
        }

        // Every edge gets its full maximum of block clones whatever the frame's size. The layout
        // later decides which of them are shown.
        for (int i = 1; i <= Engine_UiFrame.MaxHorizontalBlocks; i++)
        {
            if (_style2UpperBlock is Node3D upper)
            {
                clones.UpperBlocks.Add(Clone(upper, frameParent, "UpperBlock" + i));
            }
            if (_style2LowerBlock is Node3D lower)
            {
                clones.LowerBlocks.Add(Clone(lower, frameParent, "LowerBlock" + i));
            }
        }
        for (int i = 1; i <= Engine_UiFrame.MaxVerticalBlocks; i++)
        {
            if (_style2LeftBlock is Node3D left)
            {
                clones.LeftBlocks.Add(Clone(left, frameParent, "LeftBlock" + i));
            }
            if (_style2RightBlock is Node3D right)
            {
                clones.RightBlocks.Add(Clone(right, frameParent, "RightBlock" + i));
            }
        }
    }

    /// <summary>
    /// Beam style: four corners, four beams and the middle piece.
    /// </summary>
    private void CloneBeamBased(BorderClones clones, Node3D frameParent)
    {
        foreach ((Engine_UiFrame.Slot slot, string name) in Style1Names)
        {
            if (_style1.TryGetValue(slot, out Node3D source))
            {
                clones.Slots[slot] = Clone(source, frameParent, name);
            }
        }
    }

    /// <summary>
    /// Duplicates <paramref name="source"/> with its signals, groups and scripts,
    /// keeps its basis but not its position, makes it visible, gives it its own
    /// materials and adds it under <paramref name="parent"/>.
    /// </summary>
    private static Node3D Clone(Node3D source, Node3D parent, string name)
    {
        var clone = (Node3D)source.Duplicate((int)(Node.DuplicateFlags.Signals
            | Node.DuplicateFlags.Groups
            | Node.DuplicateFlags.Scripts
            | Node.DuplicateFlags.UseInstantiation));
        clone.Name = name;

        // The basis (rotation and scale) is kept, but the origin is zeroed; Place sets the
        // position later.
        clone.Transform = new Transform3D(source.Transform.Basis, Vector3.Zero);

        // The source may be hidden in the theme; its copies must show.
        clone.Visible = true;

        // A duplicate shares the source's materials; give the clone its own so
        // changes to one clone do not reach the source or the other clones.
        Engine_UiTheme.OwnMaterials(clone);

        parent.AddChild(clone);
        return clone;
    }

    /// <summary>Slot → node name in the beam style's frame source.</summary>
    private static readonly (Engine_UiFrame.Slot Slot, string Name)[] Style1Names =
    {
        (Engine_UiFrame.Slot.UpperLeftCorner,  "UpperLeftCorner"),
        (Engine_UiFrame.Slot.UpperBeam,        "UpperBeam"),
        (Engine_UiFrame.Slot.UpperRightCorner, "UpperRightCorner"),
        (Engine_UiFrame.Slot.LeftBeam,         "LeftBeam"),
        (Engine_UiFrame.Slot.Middle,           "Middle"),
        (Engine_UiFrame.Slot.RightBeam,        "RightBeam"),
        (Engine_UiFrame.Slot.LowerLeftCorner,  "LowerLeftCorner"),
        (Engine_UiFrame.Slot.LowerBeam,        "LowerBeam"),
        (Engine_UiFrame.Slot.LowerRightCorner, "LowerRightCorner"),
    };

    private static readonly (Engine_UiFrame.Slot Slot, string Name)[] Style2CellNames =
    {
        (Engine_UiFrame.Slot.UpperLeftCorner,  "UpperLeftCorner"),
        (Engine_UiFrame.Slot.UpperRightCorner, "UpperRightCorner"),
        (Engine_UiFrame.Slot.LowerLeftCorner,  "LowerLeftCorner"),
        (Engine_UiFrame.Slot.LowerRightCorner, "LowerRightCorner"),
        (Engine_UiFrame.Slot.Middle,           "Middle"),
    };

    public string Describe() =>
        $"[frame-cloning] sources={SourceCount}/18"
        + $" style1={(HasStyle1 ? _style1.Count : 0)}/9"
        + $" style2={(HasStyle2 ? _style2.Count : 0)}+blocks"
        + $" frames={_cloned.Count}";

    // -------------------------------------------------------------- placement

    /// <summary>
    /// One frame's cloned border rects: the cells by slot, and the edge blocks
    /// per edge.
    /// </summary>
    public sealed class BorderClones
    {
        public int Count => Slots.Count
            + UpperBlocks.Count + LowerBlocks.Count + LeftBlocks.Count + RightBlocks.Count;

        public readonly Dictionary<Engine_UiFrame.Slot, Node3D> Slots = new();

        // Only the block style has these: one clone per block position of an edge.
        public readonly List<Node3D> UpperBlocks = new();
        public readonly List<Node3D> LowerBlocks = new();
        public readonly List<Node3D> LeftBlocks  = new();
        public readonly List<Node3D> RightBlocks = new();

        /// <summary>
        /// Places every clone the layout has a placement for and returns how many
        /// were placed. A layout that did not run places nothing.
        /// </summary>
        public int Apply(Engine_UiFrame.BorderLayout layout)
        {
            if (!layout.Ran)
            {
                return 0;
            }

            int placed = 0;
            // Slots the layout places but that have no clone are skipped. Clones the layout does
            // not mention keep their last transform.
            foreach ((Engine_UiFrame.Slot slot, Engine_UiFrame.SlotPlacement where) in layout.Slots)
            {
                if (Slots.TryGetValue(slot, out Node3D node))
                {
                    Place(node, where.X, where.Y, where.ScaleX, where.ScaleY);
                    placed++;
                }
            }

            placed += ApplyBlocks(UpperBlocks, layout.UpperBlocks);
            placed += ApplyBlocks(LowerBlocks, layout.LowerBlocks);
            placed += ApplyBlocks(LeftBlocks,  layout.LeftBlocks);
            placed += ApplyBlocks(RightBlocks, layout.RightBlocks);
            return placed;
        }

        private static int ApplyBlocks(
            List<Node3D> clones,
            IReadOnlyList<Engine_UiFrame.BlockPlacement> blocks)
        {
            int placed = 0;
            foreach (Engine_UiFrame.BlockPlacement block in blocks)
            {
                // Block indices start at 1, matching the clone names "UpperBlock1" and up. Indices
                // outside the cloned range are skipped, so a layout with more blocks than the
                // Max*Blocks limits places only the first ones.
                int rect = block.Index - 1;
                if (rect < 0 || rect >= clones.Count)
                {
                    continue;
                }
                Node3D node = clones[rect];

                // The fade is always applied, so a block at opacity 0 is hidden but keeps its old
                // position. It still counts as placed.
                Fade(node, block.Opacity);
                if (block.Opacity > 0f)
                {
                    Place(node, block.X, block.Y, null, null);
                }
                placed++;
            }
            return placed;
        }

        /// <summary>
        /// Sets the clone's scale on the requested axes, keeping each axis'
        /// direction, and moves it so that its pivot lands at (x, y) while its
        /// depth stays as it was.
        /// </summary>
        private static void Place(
            Node3D node,
            float x,
            float y,
            float? scaleX,
            float? scaleY)
        {
            Transform3D xf = node.Transform;
            Basis basis = xf.Basis;

            // Only the X and Y axes are ever rescaled; the Z axis and the depth of the origin stay
            // as they were.
            for (int axis = 0; axis < 2; axis++)
            {
                float? requested = axis == 0 ? scaleX : scaleY;
                if (requested is float size)
                {
                    // Basis is a struct, so these edits touch a local copy until the transform is
                    // assigned below.
                    Vector3 existing = basis[axis];
                    if (existing.LengthSquared() <= 1e-6f)
                    {
                        // A zero-length axis has no direction to keep, so one is rebuilt from the
                        // cross product of the other two axes (for X: Y×Z, for Y: Z×X), which
                        // matches the handedness of the rest of the basis.
                        existing = basis[(axis + 1) % 3].Cross(basis[(axis + 2) % 3]);
                    }

                    // Keeps the axis' direction, including a mirroring sign, and sets its length
                    // to the requested scale: an existing (-2, 0, 0) with size 3 becomes (-3, 0,
                    // 0). If the cross product was degenerate too, it falls back to world right or
                    // up.
                    basis[axis] = existing.LengthSquared() > 1e-6f
                        ? existing.Normalized() * size
                        : (axis == 0 ? Vector3.Right : Vector3.Up) * size;
                }
            }

            // The pivot is in local space, so the new basis scales it before the origin is chosen.
            // With pivot (0.5, 0.5, 0), a basis scaled by 2 and target (10, 4), the offset is (1,
            // 1) and the origin is (9, 3).
            Vector3 translated = basis * PivotOf(node);
            Vector3 origin = new(x - translated.X, y - translated.Y, xf.Origin.Z);

            node.Transform = new Transform3D(basis, origin);
        }

        private static Vector3 PivotOf(Node3D node) => Engine_UiSceneBuilder.PivotOf(node);

        private static void Fade(Node node, float opacity)
        {
            // Opacity arrives as a percentage and is scaled to 0–1. When the icon path handles the
            // node, its children are not visited. Otherwise the node's own shader is set and the
            // fade recurses into every child.
            if (Engine_UiTheme.SetIconOpacity(node, opacity / 100f))
            {
                return;
            }
            if (node is MeshInstance3D mesh
                && mesh.MaterialOverride is ShaderMaterial shader)
            {
                shader.SetShaderParameter("opacity", opacity / 100f);
            }
            foreach (Node child in node.GetChildren(false))
            {
                Fade(child, opacity);
            }
        }
    }
}
