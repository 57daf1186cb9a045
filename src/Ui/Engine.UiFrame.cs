/*
 * Lays out a frame and its stacked contents by passing one mutable State between steps. Initialise
 * reads attributes and siblings from an IFrameTree. CalcLengthAndMaxBreadth totals the item sizes
 * along the stack axis. CalcDimensions, ClampSize, CalcBorders and CalcOuterSize then derive the
 * inner and outer sizes. PositionAndScaleBorderElements and PlaceContents compute positions
 * relative to the origin. Each step reads fields written by earlier ones, so
 * CalcLengthAndMaxBreadth must run before CalcDimensions and PlaceContents, and CalcBorders must
 * run before CalcOuterSize.
 */
namespace Peldelix.Ui;

public static partial class Engine_UiFrame
{
    public sealed class State
    {
        public int Type;
        public float Width;
        public float Height;
        public float InnerWidth;
        public float InnerHeight;
        /// <summary>
        /// StackLength is the summed size along the stack axis (heights for vertical, widths for
        /// horizontal). StackMaxBreadth is the largest size across that axis.
        /// </summary>
        public float StackLength;
        public float StackMaxBreadth;
        public int Origin = OriginCentre;
        /// <summary>
        /// ItemLength and ItemBreadth are parallel per-item lists filled by
        /// CalcLengthAndMaxBreadth, and PlaceContents may shrink ItemBreadth entries in place.
        /// </summary>
        public readonly List<float> ItemLength = [];
        public readonly List<float> ItemBreadth = [];
        public readonly List<object> Contents = [];

        public object? Dimensions;
        public int UpperBlocks;
        public int LowerBlocks;
        public int LeftBlocks;
        public int RightBlocks;
        public float BorderBlockSize = 24f;
        public float BorderOverlap = 16f;
        /// <summary>
        /// The default offset of 8 equals the default block size minus the overlap, which is the
        /// same formula CalcBorders uses.
        /// </summary>
        public float BorderOffset = 8f;
        public int BorderSize;
        public bool UsesBlocks = true;
        public bool SizeToContent;
        public bool HasBorder;
        public int FramesUntilStopUpdating = Engine_UiFrame.FramesUntilStopUpdating;
        public bool ContainsText;
        public bool HaveClonedBorderElements;
    }

    /// <summary>
    /// Which fields are read depends on Kind: models use ScaleX and ScaleY times 100, groups use
    /// the frame sizes (100 when missing), and any other kind uses the bounds.
    /// </summary>
    public readonly record struct Item(
        string Kind,
        float ScaleX = 0f,
        float ScaleY = 0f,
        float? FrameWidth = null,
        float? FrameHeight = null,
        float BoundsWidth = 0f,
        float BoundsHeight = 0f);

    public readonly record struct SlotPlacement(
        float X,
        float Y,
        float ScaleX,
        float ScaleY);

    public readonly record struct BlockPlacement(
        int Index,
        float X,
        float Y,
        float Opacity);

    /// <summary>
    /// When Ran is false nothing was placed. Slots holds only the pieces set for the border mode
    /// that was used.
    /// </summary>
    public sealed class BorderLayout
    {
        public bool Ran;
        public readonly Dictionary<Slot, SlotPlacement> Slots = [];
        public readonly List<BlockPlacement> UpperBlocks = [];
        public readonly List<BlockPlacement> LowerBlocks = [];
        public readonly List<BlockPlacement> LeftBlocks = [];
        public readonly List<BlockPlacement> RightBlocks = [];
    }

    public readonly record struct Placement(
        float X,
        float Y);

    /// <summary>
    /// Gives 26 and 21 blocks, which equal ClampSize's largest block inner sizes divided by 32:
    /// (960 - 128) / 32 and (800 - 128) / 32.
    /// </summary>
    public static readonly int MaxHorizontalBlocks = (int)Math.Ceiling(30d) - 4;
    public static readonly int MaxVerticalBlocks = (int)Math.Ceiling(25d) - 4;

    /// <summary>
    /// Indexed by BorderSize 0 to 4. Each overlap is half its block size, so, for example, size 2
    /// gives an offset of 24 - 12 = 12.
    /// </summary>
    private static readonly (float BlockSize, float Overlap)[] BorderMetrics =
    [
        (0f, 0f),
        (18f, 9f),
        (24f, 12f),
        (36f, 18f),
        (64f, 32f)
    ];

    /// <summary>
    /// Runs only for size-to-content frames. For example, a vertical stack of items 100 and 60 tall
    /// with a largest width of 80 gives an inner size of 80x160, or 48x128 when blocks are used.
    /// </summary>
    public static void CalcDimensions(State state)
    {
        if (!state.SizeToContent) return;

        if (state.Type == TypeVertical)
        {
            state.InnerWidth = state.StackMaxBreadth;
            state.InnerHeight = state.StackLength;
        }
        else
        {
            state.InnerWidth = state.StackLength;
            state.InnerHeight = state.StackMaxBreadth;
        }

        if (state.UsesBlocks)
        {
            state.InnerWidth -= BlockSize;
            state.InnerHeight -= BlockSize;
        }
    }

    public static void ClampSize(State state)
    {
        if (state.UsesBlocks)
        {
            // In block mode, width is clamped to 32..832 and height to 32..672, then rounded up to
            // a whole number of 32-pixel blocks, so 50 becomes 64. Both caps are already multiples
            // of 32, so rounding cannot push a size past them.
            state.InnerWidth = Math.Max(state.InnerWidth, BlockSize);
            state.InnerHeight = Math.Max(state.InnerHeight, BlockSize);
            state.InnerWidth = Math.Min(state.InnerWidth, MaxWidth - (4 * BlockSize));
            state.InnerHeight = Math.Min(state.InnerHeight, MaxHeight - (4 * BlockSize));
            state.InnerWidth = (float)Math.Ceiling(state.InnerWidth / BlockSize) * BlockSize;
            state.InnerHeight = (float)Math.Ceiling(state.InnerHeight / BlockSize) * BlockSize;
            return;
        }

        // Without blocks, each side is at least twice the overlap so the two corners fit, and at
        // most 896.
        var minSize = state.BorderOverlap * 2f;
        state.InnerWidth = Math.Max(state.InnerWidth, minSize);
        state.InnerHeight = Math.Max(state.InnerHeight, minSize);

        const float max = 896f;
        state.InnerWidth = Math.Min(state.InnerWidth, max);
        state.InnerHeight = Math.Min(state.InnerHeight, max);
    }

    public static void CalcBorders(State state)
    {
        // An out-of-range BorderSize keeps the current block size and overlap, but the offset is
        // still recomputed from them.
        if (state.BorderSize >= 0 && state.BorderSize < BorderMetrics.Length)
        {
            (state.BorderBlockSize, state.BorderOverlap) = BorderMetrics[state.BorderSize];
        }

        state.BorderOffset = state.BorderBlockSize - state.BorderOverlap;
    }

    public static void CalcOuterSize(State state)
    {
        // The border is added once to each dimension, not once per side, and only when HasBorder
        // is set.
        state.Width = state.InnerWidth + BorderTax(state);
        state.Height = state.InnerHeight + BorderTax(state);
    }

    public static void Initialise(State state, IFrameTree tree, object element)
    {
        // Float attributes are truncated by the int cast. Missing attributes fall back to
        // vertical, centre origin and border size 0, and SizeToContent is true for any nonzero
        // value.
        state.Type = (int?)tree.Attribute(element, "Type") ?? 0;
        state.SizeToContent = (tree.Attribute(element, "SizeToContent") ?? 0f) != 0f;
        state.Origin = (int?)tree.Attribute(element, "Origin") ?? OriginCentre;
        state.BorderSize = (int?)tree.Attribute(element, "BorderSize") ?? 0;
        state.UsesBlocks = state.BorderSize == 4;

        var dims = tree.NamedObject(element, DimensionsElement);

        if (state.SizeToContent)
        {
            // Size-to-content frames drop the dimensions object, so Dimensions stays null and the
            // sibling loop has nothing extra to skip.
            dims = null;
        }
        else if (dims is null)
        {
            state.Width = QuadBaseSize;
            state.Height = QuadBaseSize;
        }
        else
        {
            // The outer size is the dimensions object's scale times 100, and a missing scale
            // counts as 1.
            state.Width = (tree.Attribute(dims, "scale.x") ?? 1f) * QuadBaseSize;
            state.Height = (tree.Attribute(dims, "scale.y") ?? 1f) * QuadBaseSize;
        }

        state.Dimensions = dims;
        state.Contents.Clear();

        // Contents is rebuilt each call in sibling order, leaving out the frame itself, the
        // dimensions object and behaviour elements.
        foreach (var sibling in tree.Siblings(element))
        {
            if (sibling == element || sibling == dims || tree.TypeOf(sibling) == KindBehaviour) continue;
            state.Contents.Add(sibling);
        }
    }

    /// <summary>
    /// Resets all totals first, so calling it again with a new list replaces the earlier results.
    /// For example, in a horizontal frame a model scaled 1.5x0.5 adds length 150 and breadth 50.
    /// </summary>
    public static void CalcLengthAndMaxBreadth(State state, IReadOnlyList<Item> contents)
    {
        state.StackLength = 0f;
        state.StackMaxBreadth = 0f;
        state.ItemLength.Clear();
        state.ItemBreadth.Clear();
        state.ContainsText = false;

        foreach (var (Kind, ScaleX, ScaleY, FrameWidth, FrameHeight, BoundsWidth, BoundsHeight) in contents)
        {
            if (Kind == KindText) state.ContainsText = true;

            float width, height;

            if (Kind == KindModel)
            {
                width = ScaleX * QuadBaseSize;
                height = ScaleY * QuadBaseSize;
            }
            else if (Kind == KindGroup)
            {
                width = FrameWidth ?? QuadBaseSize;
                height = FrameHeight ?? QuadBaseSize;
            }
            else
            {
                width = BoundsWidth;
                height = BoundsHeight;
            }

            var length = state.Type == TypeVertical ? height : width;
            var breadth = state.Type == TypeVertical ? width : height;

            state.ItemLength.Add(length);
            state.ItemBreadth.Add(breadth);
            state.StackLength += length;

            if (state.StackMaxBreadth < breadth) state.StackMaxBreadth = breadth;
        }

        // When any item is text, 2 is taken off once, however many text items there are: from the
        // length for vertical stacks and from the breadth for horizontal ones.
        if (!state.ContainsText) return;

        if (state.Type == TypeVertical) state.StackLength -= TextVerticalOverlap;
        else state.StackMaxBreadth -= TextVerticalOverlap;
    }

    /// <summary>
    /// Returns half-size offsets chosen by the origin code. For example, Width 200, Height 100 and
    /// OriginUpperLeft give (100, -50). The centre codes and any unknown code give 0 on that axis.
    /// </summary>
    public static (float X, float Y) CalcOriginPosition(State state)
    {
        var hw = state.Width / 2f;
        var hh = state.Height / 2f;

        float x = state.Origin switch
        {
            OriginUpperLeft or OriginMiddleLeft or OriginLowerLeft => hw,
            OriginUpperRight or OriginMiddleRight or OriginLowerRight => -hw,
            _ => 0f
        };

        float y = state.Origin switch
        {
            OriginUpperLeft or OriginUpperCentre or OriginUpperRight => -hh,
            OriginLowerLeft or OriginLowerCentre or OriginLowerRight => hh,
            _ => 0f
        };

        return (x, y);
    }

    public static BorderLayout PositionAndScaleBorderElements(State state)
    {
        var result = new BorderLayout();

        // Returns an empty layout with Ran false when there is no border size or the border
        // elements were not cloned.
        if (state.BorderSize == 0 || !state.HaveClonedBorderElements) return result;

        result.Ran = true;

        var (ox, oy) = CalcOriginPosition(state);
        float left, right, upper, lower;

        // Block borders put the corners on the outer edges. Otherwise the corners are moved in by
        // the overlap.
        if (state.UsesBlocks)
        {
            left = -state.Width / 2f;
            right = state.Width / 2f;
            upper = state.Height / 2f;
            lower = -state.Height / 2f;
        }
        else
        {
            left = -state.Width / 2f + state.BorderOverlap;
            right = state.Width / 2f - state.BorderOverlap;
            upper = state.Height / 2f - state.BorderOverlap;
            lower = -state.Height / 2f + state.BorderOverlap;
        }

        // Scales are relative to the 100-unit quad, so a 24-pixel block becomes 0.24. The beam and
        // middle spans are the outer size minus both overlaps.
        var bpx = state.BorderBlockSize / QuadBaseSize;
        var w = (state.Width - state.BorderOverlap * 2f) / QuadBaseSize;
        var h = (state.Height - state.BorderOverlap * 2f) / QuadBaseSize;

        result.Slots[Slot.UpperLeftCorner] = new SlotPlacement(left + ox, upper + oy, bpx, bpx);
        result.Slots[Slot.UpperRightCorner] = new SlotPlacement(right + ox, upper + oy, bpx, bpx);
        result.Slots[Slot.LowerLeftCorner] = new SlotPlacement(left + ox, lower + oy, bpx, bpx);
        result.Slots[Slot.LowerRightCorner] = new SlotPlacement(right + ox, lower + oy, bpx, bpx);

        if (state.UsesBlocks)
        {
            result.Slots[Slot.Middle] = new SlotPlacement(ox, oy,
                (state.InnerWidth + 48f) / QuadBaseSize,
                (state.InnerHeight + 48f) / QuadBaseSize);

            // A block is emitted for every index up to the maximum. Blocks inside the inner size
            // get opacity 100 and the rest get 0; for example, an inner width of 128 shows upper
            // and lower blocks 1 to 4 and hides 5 to 26.
            var horizontalBlocks = state.InnerWidth / BlockSize;

            for (var index = 1; index <= MaxHorizontalBlocks; index++)
            {
                var enabled = index <= horizontalBlocks;
                // Horizontal blocks start at the left outer edge and step 32 per index. Vertical
                // blocks start one block above -Height/2.
                var x = -state.Width / 2f + (index - 1) * BlockSize + ox;
                result.UpperBlocks.Add(new BlockPlacement(index, x, upper + oy, enabled ? QuadBaseSize : 0f));
                result.LowerBlocks.Add(new BlockPlacement(index, x, lower + oy, enabled ? QuadBaseSize : 0f));
            }

            var verticalBlocks = state.InnerHeight / BlockSize;

            for (var index = 1; index <= MaxVerticalBlocks; index++)
            {
                var enabled = index <= verticalBlocks;
                var y = -state.Height / 2f + index * BlockSize + oy;
                result.LeftBlocks.Add(new BlockPlacement(index, left + ox, y, enabled ? QuadBaseSize : 0f));
                result.RightBlocks.Add(new BlockPlacement(index, right + ox, y, enabled ? QuadBaseSize : 0f));
            }

            return result;
        }

        // Beam mode stretches four beams and the middle across the space between the corners.
        result.Slots[Slot.UpperBeam] = new SlotPlacement(ox, upper + oy, w, bpx);
        result.Slots[Slot.LowerBeam] = new SlotPlacement(ox, lower + oy, w, bpx);
        result.Slots[Slot.LeftBeam] = new SlotPlacement(left + ox, oy, bpx, h);
        result.Slots[Slot.RightBeam] = new SlotPlacement(right + ox, oy, bpx, h);
        result.Slots[Slot.Middle] = new SlotPlacement(ox, oy, w, h);

        return result;
    }

    /// <summary>
    /// Returns one placement per alignments entry. Item sizes come from State, and missing entries
    /// count as 0.
    /// </summary>
    public static IReadOnlyList<Placement> PlaceContents(
        State state,
        IReadOnlyList<int?> alignments)
    {
        var count = alignments.Count;
        var placements = new List<Placement>(count);
        if (count == 0) return placements;

        var (ox, oy) = CalcOriginPosition(state);

        var vertical = state.Type == TypeVertical;
        var maxLength = vertical ? state.InnerHeight : state.InnerWidth;
        var maxBreadth = vertical ? state.InnerWidth : state.InnerHeight;

        // The gap c is the free length divided into count + 1 equal spaces, and it is never
        // negative, so an overfull stack packs with no gaps. For example, an inner height of 300,
        // a stack of 200 and 3 items give c = 25.
        var c = (maxLength - state.StackLength) / (count + 1);
        if (c < 0f) c = 0f;

        // Items wider than the available breadth are cut down to it, which changes State.
        if (maxBreadth < state.StackMaxBreadth)
        {
            for (var index = 0; index < state.ItemBreadth.Count; index++)
                if (maxBreadth < state.ItemBreadth[index])
                    state.ItemBreadth[index] = maxBreadth;
        }

        // A single item is put at (0, 0) without the origin offset or alignment.
        if (count == 1)
        {
            placements.Add(new Placement(0f, 0f));
            return placements;
        }

        // Starts half the padded stack before the centre. Continuing the example, accum is -(200 +
        // 100) / 2 + 25 = -125, so a first item 50 long is centred at -100 and the next starts at
        // -50. Frames containing text are nudged by 4/3.
        var accum = -(state.StackLength + (count + 1) * c) / 2f + c;
        var extra = state.ContainsText ? 4f / 3f : 0f;

        for (var index = 0; index < count; index++)
        {
            var half = At(state.ItemLength, index) / 2f;
            accum += half;

            if (vertical)
            {
                float alignX = 0f;

                if (alignments[index] is { } alignment)
                {
                    // Left and Right move the item by half the spare breadth; for example, a
                    // breadth of 200 and an item of 120 give -40 or 40. Other codes, and a null
                    // entry, keep it centred.
                    var blank = (maxBreadth - At(state.ItemBreadth, index)) / 2f;

                    alignX = alignment switch
                    {
                        AlignmentLeft => -blank,
                        AlignmentRight => blank,
                        _ => 0f
                    };
                }

                placements.Add(new Placement(ox + alignX, oy - accum + extra));
            }
            else
            {
                // Horizontal stacks ignore the alignments.
                placements.Add(new Placement(ox + accum, oy + extra));
            }

            accum += half + c;
        }

        return placements;
    }

    /// <summary>
    /// Returns 0 for an index outside the list.
    /// </summary>
    private static float At(IReadOnlyList<float> values, int index) =>
        index >= 0 && index < values.Count ? values[index] : 0f;
}
