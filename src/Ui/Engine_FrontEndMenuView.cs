/*
 * Shows a front-end menu model as a fixed stack of row nodes, one per layout slot. It slides each
 * row between a start pose and a target pose, keeps a highlight cursor on the selected entry, and
 * draws a scroll bar beside the stack. It also answers pointer hit tests and keeps a stack of
 * opened submenus. Dressed and DressingOf choose the row and cursor art and the anchor, and _Ready
 * then builds the rows and the cursor. Bind, OpenMenu, Navigate, Activate, Back and PointAt change
 * the bound model and call Refresh, which gives visible entries to rows and sets their poses.
 * _Process advances the slide timer each frame, and the Animating flag is copied onto the model.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Peldelix.Ui;

#nullable enable

[Tool]
public partial class Engine_FrontEndMenuView : Node3D
{
    /// <summary>
    /// Slot numbers here are 1-based. The cursor's home pose is taken at this slot, and in Refresh
    /// a newly shown row at or above it slides in from one slot higher, while a row below it slides
    /// in from one slot lower.
    /// </summary>
    public const int HighlightSlot = 4;
    public const int WindowSize = 10;
    /// <summary>
    /// Added to HeadingTabBonus to set the x offset of a cursor that has no authored pose: -65 + 24
    /// puts it 41 units left of the home slot's x.
    /// </summary>
    public const float TabOffset = -65.0f;
    public const float TabOffsetPerDepth = -5.0f;
    public const float HeadingTabBonus = 24.0f;
    /// <summary>
    /// Label x inside a row: heading labels sit at -30 and child labels at -54, so child text
    /// starts further left in the row's own space.
    /// </summary>
    public const float HeadingLabelX = -30.0f;
    public const float ChildLabelX = -54.0f;
    /// <summary>
    /// These are added to a slot's style scale as offsets from 1, not multiplied. A style scale of
    /// 1.0 gives 1.025 for a heading and 0.925 for a child.
    /// </summary>
    public const float HeaderScale = 1.025f;
    public const float DefaultScale = 0.925f;
    /// <summary>
    /// Label opacity percentages for ghosted items. ApplyPoses multiplies them with the row
    /// opacity, so a ghosted child at 80% row opacity gets label alpha 0.8 × 0.9 = 0.72.
    /// </summary>
    public const float GhostedHeadingOpacity = 40.0f;
    public const float GhostedChildOpacity = 90.0f;
    /// <summary>
    /// Seconds a single row takes to move from its start pose to its target pose, not counting its
    /// delay.
    /// </summary>
    public const double AnimateTime = 0.15f;

    /// <summary>
    /// Names of the two alternative tab faces in the row art. SetTabFace gives one of them full
    /// opacity and the other zero.
    /// </summary>
    public const string BrownTabFace = "InnerBrown";
    public const string RedTabFace = "InnerRed";

    /// <summary>
    /// Emphasis codes compared with the item's emphasis cast to int. Only EmphasisNone is tested
    /// directly: a heading with no emphasis gets the red face.
    /// </summary>
    public const int EmphasisNone = 0;
    public const int EmphasisPrimaryQuest = 1;
    public const int EmphasisActiveQuest = 2;
    public const int EmphasisSuggestedMenuItem = 3;

    /// <summary>
    /// Name of the art group searched for the row template, both in DressingOf (when not using the
    /// book look) and in FindRowTemplate.
    /// </summary>
    public const string RowGroupName = "Buttons";

    /// <summary>
    /// When an expansion changes, new deeper rows start this many units left of their target and
    /// slide in.
    /// </summary>
    private const float FlyInDistance = 500.0f;
    /// <summary>
    /// Full width of the scroll track strip. DrawTrack offsets each vertex by half of it on either
    /// side of the centre line.
    /// </summary>
    private const float TrackWidth = 5.0f;
    private const float BarGap = 10.0f;
    /// <summary>
    /// Metadata key on each quad for its base alpha. SetTabFace writes it and FadeArt scales it, so
    /// repeated fades never compound. Quads without it are not faded.
    /// </summary>
    private const string AuthoredAlphaMeta = "authored_alpha";
    /// <summary>
    /// Labels wider than their truncate width are shrunk, but never below 60% of their base scale.
    /// </summary>
    private const float MinimumLabelFit = 0.6f;

    /// <summary>
    /// Built once from Engine_UiMenuConstants when the type initialises. Slots are read as
    /// Slots[slot - 1], and each slot's StyleIndex is 1-based into Styles.
    /// </summary>
    public static readonly Slot[] Slots = BuildSlots();
    public static readonly Style[] Styles = BuildStyles();
    /// <summary>
    /// Colour used when painting labels, and at 18% alpha for the plain quad cursor built when
    /// there is no cursor template.
    /// </summary>
    public static readonly Color LabelColour = new(1.0f, 224.0f / 255.0f, 128.0f / 255.0f, 1.0f);
    public static readonly Color GhostedChildColour = new(0.0f, 0.0f, 0.0f, 1.0f);
    /// <summary>
    /// Default view position used when no art group supplies an anchor.
    /// </summary>
    public static readonly Vector3 CanvasAnchor = new(-345.0f, 185.0f, 0.0f);
    private static readonly string[] BrownBorders = Engine_UiMenuConstants.BrownBorders;
    private static readonly string[] RedBorders = Engine_UiMenuConstants.RedBorders;
    /// <summary>
    /// Stores a label's first scale, so that the fit shrink in SetLabel is always worked out from
    /// the original scale and not from an already shrunk one.
    /// </summary>
    private static readonly StringName LabelBaseScaleMeta = "label_base_scale";
    /// <summary>
    /// Matches a braced name made of letters, digits or underscores, for example "{Title_2}".
    /// Resolve looks up each captured name separately.
    /// </summary>
    private static readonly Regex TagPattern = new(@"\{([A-Za-z0-9_]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// One slot of the stack: where the anchor point sits and which <see cref="Styles"/> entry size it is.
    /// </summary>
    public readonly struct Slot(float x, float y, int styleIndex)
    {
        public readonly float X = x, Y = y;
        public readonly int StyleIndex = styleIndex;
    }

    /// <summary>One style entry: scale, opacity percent, font size, label truncation.</summary>
    public readonly struct Style(float scale, float opacity, int fontSize, float truncate)
    {
        public readonly float Scale = scale, Opacity = opacity;
        public readonly int FontSize = fontSize;
        public readonly float Truncate = truncate;
    }

    /// <summary>
    /// A row's position, uniform scale and opacity in percent, plus the label colour and label
    /// opacity. Each row keeps a from and a to pose and is drawn between them.
    /// </summary>
    private readonly struct RowPose(float x, float y, float scale, float opacity)
    {
        public readonly float X = x, Y = y, Scale = scale, Opacity = opacity;

        public Color LabelColour { get; init; } = Engine_UiMenuConstants.LiveTextColour;
        public float LabelOpacity { get; init; } = 100.0f;

        /// <summary>
        /// Moves the pose sideways while keeping the label styling, which is used for the fly-in
        /// start pose.
        /// </summary>
        public RowPose ShiftedX(float dx) =>
            new(X + dx, Y, Scale, Opacity) { LabelColour = LabelColour, LabelOpacity = LabelOpacity };

        /// <summary>
        /// The numeric fields blend linearly: X from 0 to 100 at t = 0.25 gives 25. Label colour
        /// and label opacity jump straight to the target values.
        /// </summary>
        public static RowPose Lerp(RowPose from, RowPose to, float t) =>
            new(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t,
                from.Scale + (to.Scale - from.Scale) * t, from.Opacity + (to.Opacity - from.Opacity) * t)
            {
                LabelColour = to.LabelColour,
                LabelOpacity = to.LabelOpacity,
            };
    }

    /// <summary>
    /// These arrays are indexed by row, not by slot. A row can show a different slot on each
    /// refresh.
    /// </summary>
    private readonly Node3D?[] _rows = new Node3D?[Slots.Length];
    private readonly MeshInstance3D?[] _labels = new MeshInstance3D?[Slots.Length];
    /// <summary>
    /// Cache of the last text, font size and truncate painted on each row. SetLabel skips
    /// repainting when all three match.
    /// </summary>
    private readonly string[] _labelText = new string[Slots.Length];
    private readonly int[] _labelSize = new int[Slots.Length];
    private readonly float[] _labelTruncate = new float[Slots.Length];

    /// <summary>
    /// Depth of the template's text node, applied to every label so labels sit where the template's
    /// own text was.
    /// </summary>
    private float _labelLift;

    /// <summary>
    /// Entry each row currently shows. Refresh keeps an entry on the same row across refreshes so
    /// that the row can slide rather than pop.
    /// </summary>
    private readonly Engine_UiExpandableMenu.Item?[] _rowItem = new Engine_UiExpandableMenu.Item?[Slots.Length];
    /// <summary>
    /// The entry and emphasis the row's tab face was last set for, so SetTabFace only runs when one
    /// of them changes.
    /// </summary>
    private readonly Engine_UiExpandableMenu.Item?[] _rowFaced = new Engine_UiExpandableMenu.Item?[Slots.Length];
    private readonly int[] _rowEmphasis = new int[Slots.Length];
    /// <summary>
    /// Last rating slide applied to the row. int.MinValue marks it unknown so that the next refresh
    /// reapplies it.
    /// </summary>
    private readonly int[] _rowRating = new int[Slots.Length];

    private readonly RowPose[] _from = new RowPose[Slots.Length];
    private readonly RowPose[] _to = new RowPose[Slots.Length];
    /// <summary>
    /// Seconds a row waits after Refresh before RowT starts moving it.
    /// </summary>
    private readonly double[] _delay = new double[Slots.Length];

    /// <summary>
    /// Expanded entry seen at the previous Refresh. A change here is what lets deeper rows fly in.
    /// </summary>
    private Engine_UiExpandableMenu.Item? _lastExpanded;
    private double _elapsed;
    private bool _sliding;
    private bool _animating;
    private Node3D? _cursor;
    /// <summary>
    /// Cached left edge of the cursor in layout space, used to place the scroll bar. It is kept
    /// even while the cursor cannot be measured.
    /// </summary>
    private float? _cursorLeft;
    /// <summary>
    /// Cursor transform right after it was built. PlaceCursor composes its slot shift with this
    /// transform, so the shift never accumulates.
    /// </summary>
    private Transform3D _cursorRest = Transform3D.Identity;
    /// <summary>
    /// Screen named by the last Activate that opened a screen instead of returning an action.
    /// TakeOpenedScreen clears it after reading.
    /// </summary>
    private string? _openedScreen;

    private MeshInstance3D? _barTrack;
    private MeshInstance3D? _barThumb;
    private float _thumbSize;
    /// <summary>
    /// Scroll bar centre line in layout space, one point per slot spanned. It is rebuilt every
    /// frame by UpdateScrollBar.
    /// </summary>
    private readonly List<Vector2> _barPoints = new();

    /// <summary>
    /// Stack of parent models, each paired with the name of the submenu opened from it. The last
    /// entry is the most recent submenu.
    /// </summary>
    private readonly List<(Engine_FrontEndMenu Model, string Name)> _openedMenus = new();

    /// <summary>
    /// Raised after every Navigate that moved the highlight, passing the direction.
    /// </summary>
    public static Action<Engine_FrontEndMenuView, int>? Moved;

    public Engine_UiRowRating? Ratings { get; set; }
    public Engine_UiTheme? Theme { get; set; }
    public Node3D? RowTemplate { get; set; }
    public Node3D? CursorTemplate { get; set; }
    /// <summary>
    /// Cursor transform relative to the view's anchor. When it is set, BuildCursor places the
    /// cursor copy with it.
    /// </summary>
    public Transform3D? CursorPose { get; set; }
    /// <summary>
    /// When set, a row's face is chosen as a heading whenever its entry is not ghosted, instead of
    /// by the entry's heading flag.
    /// </summary>
    public bool LockedRowsSlate { get; set; }
    public bool HideRatingStrip { get; set; }
    /// <summary>
    /// Overall multiplier in 0 to 1 on both label alpha and art alpha of every row.
    /// </summary>
    public float FocusOpacity { get; set; } = 1.0f;
    public Vector3 Anchor { get; set; } = CanvasAnchor;

    /// <summary>
    /// Vertical distance between the fifth and sixth slots. It sizes the scroll thumb and the plain
    /// cursor quad, and widens the column hit area.
    /// </summary>
    public static float RowPitch => Slots[4].Y - Slots[5].Y;

    private static Slot[] BuildSlots()
    {
        var slots = new Slot[Engine_UiMenuConstants.Slots.Length];
        for (int i = 0; i < slots.Length; i++)
        {
            Engine_UiMenuConstants.SlotRecord record = Engine_UiMenuConstants.Slots[i];
            slots[i] = new Slot(record.Position.X, record.Position.Y, record.StyleIndex);
        }
        return slots;
    }

    private static Style[] BuildStyles()
    {
        var styles = new Style[Engine_UiMenuConstants.Styles.Length];
        for (int i = 0; i < styles.Length; i++)
        {
            Engine_UiMenuConstants.Style style = Engine_UiMenuConstants.Styles[i];
            styles[i] = new Style(style.Scale, style.Opacity, style.FontSize, style.Truncate);
        }
        return styles;
    }

    /// <summary>
    /// On predelete, frees the cursor template only when it is outside the scene tree, so a
    /// template still parented in a scene is left to that scene. The property is then cleared.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what != NotificationPredelete)
        {
            return;
        }
        if (CursorTemplate is not null
                && Godot.GodotObject.IsInstanceValid(CursorTemplate) && !CursorTemplate.IsInsideTree())
        {
            CursorTemplate.Free();
        }
        CursorTemplate = null;
    }

    /// <summary>
    /// Builds an unready view with its art chosen from the theme or the fallback. For the book look
    /// it also sets ScreenId to 0 and clips rows to the button pool's list area.
    /// </summary>
    public static Engine_FrontEndMenuView Dressed(string name, Engine_UiTheme? book, bool bookLook,
                                                  Engine_UiScreen? document, Engine_UiTheme fallback)
    {
        (Node3D? row, Vector3 anchor, Transform3D? cursorPose) = DressingOf(book, bookLook);
        var view = new Engine_FrontEndMenuView
        {
            Name = name,
            Theme = book ?? fallback,
            RowTemplate = row,
            Anchor = anchor,
            CursorTemplate = book?.Art("MenuHighlight", 0),
            CursorPose = cursorPose,
            Ratings = Engine_UiRowRating.Resolve(document),
        };
        if (bookLook)
        {
            view.ScreenId = 0;
            view.ClipRect = Engine_UiButtonPool.ListClip(document);
        }
        return view;
    }

    /// <summary>
    /// Picks the row art group (the button pool for the book look, otherwise the "Buttons" art) and
    /// uses its canvas origin, with z set to 0, as the anchor. The highlight art's pose is made
    /// relative to that anchor: group at (100, 200) and highlight at (130, 180, 5) give a cursor
    /// origin of (30, -20, 5).
    /// </summary>
    private static (Node3D? Row, Vector3 Anchor, Transform3D? CursorPose) DressingOf(
        Engine_UiTheme? book, bool bookLook)
    {
        Node3D? group = book is null ? null : bookLook ? Engine_UiButtonPool.FindButtonPool(book)
                                                       : book.ArtSourceNode(RowGroupName);
        Node3D? row = group is null ? null : RowTemplateIn(group);
        Vector3 anchor = CanvasAnchor;
        if (group is not null)
        {
            Vector3 origin = Engine_UiTheme.CanvasTransform(group).Origin;
            anchor = new Vector3(origin.X, origin.Y, 0);
        }
        Transform3D? cursorPose = null;
        Node3D? cursorGroup = book?.ArtSourceNode("MenuHighlight");
        if (cursorGroup is not null)
        {
            Transform3D rest = Engine_UiTheme.CanvasTransform(cursorGroup);
            rest.Origin -= anchor;
            cursorPose = rest;
        }
        return (row, anchor, cursorPose);
    }

    /// <summary>
    /// Re-dresses with new art but ignores the new anchor, so the view keeps its current Anchor.
    /// </summary>
    public void RedressFrom(Engine_UiTheme? book, bool bookLook, Engine_UiTheme fallback)
    {
        (Node3D? row, _, Transform3D? cursorPose) = DressingOf(book, bookLook);
        Redress(book ?? fallback, row, book?.Art("MenuHighlight", 0), cursorPose);
    }

    /// <summary>
    /// Removes the current rows and cursor, frees an unparented old cursor template, and clears the
    /// per-row caches. With the caches cleared, the rebuilt rows repaint their ratings, emphasis
    /// and faces from scratch.
    /// </summary>
    public void Redress(Engine_UiTheme? theme, Node3D? rowTemplate, Node3D? cursorTemplate, Transform3D? cursorPose)
    {
        for (int i = 0; i < _rows.Length; i++)
        {
            if (_rows[i] is { } row && GodotObject.IsInstanceValid(row))
            {
                RemoveChild(row);
                row.QueueFree();
            }
        }
        if (_cursor is not null && GodotObject.IsInstanceValid(_cursor))
        {
            RemoveChild(_cursor);
            _cursor.QueueFree();
        }
        // The old template is freed here, before CursorTemplate is replaced below, while the
        // reference to it is still held.
        if (CursorTemplate is not null && GodotObject.IsInstanceValid(CursorTemplate) && !CursorTemplate.IsInsideTree())
        {
            CursorTemplate.Free();
        }
        _cursor = null;
        _cursorLeft = null;
        _cursorRest = Transform3D.Identity;
        Array.Clear(_rowItem);
        Array.Clear(_rowFaced);
        Array.Clear(_rowEmphasis);
        Array.Clear(_rowRating);
        Array.Clear(_labelSize);
        Array.Clear(_labelTruncate);
        Theme = theme;
        RowTemplate = rowTemplate;
        CursorTemplate = cursorTemplate;
        CursorPose = cursorPose;
        // A view that has never built its rows is left to _Ready, which builds the rows and cursor.
        if (IsInsideTree() || _rows[0] is not null)
        {
            BuildRows();
            Refresh();
        }
    }

    public Engine_FrontEndMenu? Menu { get; private set; }

    /// <summary>
    /// Makes this model the root: any submenu stack is discarded.
    /// </summary>
    public void Bind(Engine_FrontEndMenu menu)
    {
        _openedMenus.Clear();
        ShowModel(menu);
    }

    /// <summary>
    /// Clears any pending scroll seek so it cannot carry over to the new model. It refreshes only
    /// when the rows exist; otherwise _Ready will refresh.
    /// </summary>
    private void ShowModel(Engine_FrontEndMenu menu)
    {
        Menu = menu;
        _seek = null;
        if (_rows[0] is not null)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Number of submenus open above the root; 0 means the root is shown.
    /// </summary>
    public int OpenedDepth => _openedMenus.Count;

    public string? OpenedMenuName => _openedMenus.Count != 0 ? _openedMenus[^1].Name : null;

    /// <summary>Opens a submenu on THIS view and presents it; <see cref="CloseMenu"/> reopens the level it returns to.</summary>
    public void OpenMenu(Engine_FrontEndMenu menu, string name)
    {
        Engine_FrontEndMenu? current = Menu;
        if (current is null)
        {
            Bind(menu);
            return;
        }
        _openedMenus.Add((current, name));
        ShowModel(menu);
    }

    /// <summary>
    /// Returns to the parent of the current submenu. Returns false at the root without changing
    /// anything.
    /// </summary>
    public bool CloseMenu()
    {
        if (_openedMenus.Count == 0)
        {
            return false;
        }
        Engine_FrontEndMenu parent = _openedMenus[^1].Model;
        _openedMenus.RemoveAt(_openedMenus.Count - 1);
        ShowModel(parent);
        return true;
    }

    /// <summary>
    /// Goes straight back to the root model, which is the first stacked parent, and empties the
    /// stack.
    /// </summary>
    public bool CloseMenus()
    {
        if (_openedMenus.Count == 0)
        {
            return false;
        }
        Engine_FrontEndMenu top = _openedMenus[0].Model;
        _openedMenus.Clear();
        ShowModel(top);
        return true;
    }

    /// <summary>Highlights the previous (<c>-1</c>) or next (<c>+1</c>) *visible* entry and recolours the rows.</summary>
    public bool Navigate(int direction, double delta)
    {
        if (Menu is null || Menu.Navigate(direction, delta) <= 0)
        {
            return false;
        }
        Refresh();
        Moved?.Invoke(this, direction);
        return true;
    }

    /// <summary>
    /// Returns the model's action for the highlighted entry. When the model names a screen and
    /// gives no action, the screen is stored for TakeOpenedScreen and null is returned without a
    /// refresh.
    /// </summary>
    public string? Activate()
    {
        if (Menu is null || !Menu.CanActivate)
        {
            return null;
        }
        string? action = Menu.Activate(out string? screen);
        if (action is null && screen is not null)
        {
            _openedScreen = screen;
            return null;
        }
        Refresh();
        return action;
    }

    /// <summary>
    /// True while the set of entries shown is changing, from a Refresh that swapped entries until
    /// the slide ends.
    /// </summary>
    public bool PressGated => _animating;

    /// <summary>
    /// Hit-tests the canvas point against each visible row that has an entry and a target opacity
    /// above zero. When rows overlap, the one with the greatest global z wins.
    /// </summary>
    public Engine_UiExpandableMenu.Item? EntryAt(Vector2 canvas)
    {
        Engine_UiExpandableMenu.Item? best = null;
        float bestZ = float.NegativeInfinity;
        for (int i = 0; i < _rows.Length; i++)
        {
            Node3D? row = _rows[i];
            if (row is null || !row.IsVisibleInTree())
            {
                continue;
            }
            if (_rowItem[i] is not { } item || _to[i].Opacity <= 0f)
            {
                continue;
            }
            if (Engine_UiPointer.CanvasBounds(row) is Rect2 bounds && bounds.HasPoint(canvas)
                    && row.GlobalPosition.Z > bestZ)
            {
                best = item;
                bestZ = row.GlobalPosition.Z;
            }
        }
        return best;
    }

    /// <summary>
    /// Merges the canvas bounds of all hittable rows and grows the union by half a row pitch on
    /// every side. The result tells whether the point lies near the menu column.
    /// </summary>
    public bool ColumnHas(Vector2 canvas)
    {
        Rect2? column = null;
        for (int i = 0; i < _rows.Length; i++)
        {
            Node3D? row = _rows[i];
            if (row is not null && row.IsVisibleInTree() && _rowItem[i] is not null && !(_to[i].Opacity <= 0f)
                    && Engine_UiPointer.CanvasBounds(row) is Rect2 bounds)
            {
                column = column is Rect2 sofar ? sofar.Merge(bounds) : bounds;
            }
        }
        return column is Rect2 all && all.Grow(RowPitch * 0.5f).HasPoint(canvas);
    }

    /// <summary>
    /// Highlights the entry under the pointer. It refuses while rows are animating, when the entry
    /// is not visible (index 0, since visible indices are 1-based), and when the entry is already
    /// highlighted.
    /// </summary>
    public bool PointAt(Engine_UiExpandableMenu.Item item)
    {
        if (Menu is null || Animating)
        {
            return false;
        }
        int index = Menu.Model.VisibleIndexOf(item);
        if (index == 0 || index == Menu.Model.CurrentHighlightIdx)
        {
            return false;
        }
        Menu.Model.Highlight(index);
        Refresh();
        return true;
    }

    public bool GuestCursor { get; set; }

    /// <summary>
    /// Visible index to scroll toward. Seek moves the model one step per frame until StepToward
    /// reports that it cannot step further.
    /// </summary>
    private int? _seek;

    public void SeekTo(int index) => _seek = index;

    private void Seek()
    {
        if (_seek is not int target || Menu is null)
        {
            return;
        }
        if (!Engine_UiCarouselBar.StepToward(Menu.Model, target))
        {
            _seek = null;
            return;
        }
        Refresh();
    }

    private Vector3 LayoutOrigin => Engine_UiSeats.LayoutTransform(this).Origin;

    /// <summary>
    /// Maps a layout-space point into global space by undoing the layout transform and then
    /// applying this node's global transform.
    /// </summary>
    private Vector3 LayoutToGlobal(Vector3 laidOut) =>
        GlobalTransform * Engine_UiSeats.LayoutTransform(this).AffineInverse() * laidOut;

    /// <summary>
    /// The bar is offered only in keyboard and mouse mode, and only when the carousel shows a bar
    /// for the entry count against a capacity that depends on which ends fade.
    /// </summary>
    public bool Scrollable =>
        Engine_UiInputMode.KeyboardMouse && Menu is not null
        && Engine_UiCarouselBar.Shown(Menu.Visible.Count, Engine_UiCarouselBar.Capacity(FadesTopEnd, FadesBottomEnd));

    public int RowAtBar(float position) => Engine_UiCarouselBar.IndexAt(position, Menu?.Visible.Count ?? 0);

    /// <summary>
    /// Scrolling by the bar does not jump. It sets a seek target that the highlight walks toward
    /// one step per frame.
    /// </summary>
    public void ScrollTo(float position) => SeekTo(RowAtBar(position));

    /// <summary>
    /// Runs every frame. It hides the bar unless the menu is scrollable, visible and has a
    /// measurable cursor edge. Otherwise it builds one point per spanned slot, skipping a faded end
    /// slot.
    /// </summary>
    private void UpdateScrollBar()
    {
        _barPoints.Clear();
        if (!Scrollable || !IsVisibleInTree() || CursorLeft() is not float left)
        {
            if (_barTrack is not null)
            {
                _barTrack.Visible = false;
                _barThumb!.Visible = false;
            }
            return;
        }
        // The thumb is 62% of a row pitch. barX puts the thumb's centre half a thumb plus BarGap
        // left of the cursor's left edge.
        _thumbSize = RowPitch * 0.62f;
        float barX = left - BarGap - _thumbSize * 0.5f;
        // Each point is shifted in x by how far its slot sits from the fourth slot, so the bar
        // follows any sideways curve of the slot stack.
        float baseX = Slots[3].X;
        // If Slots had 11 entries and both ends faded, slots 3 to 9 would give 7 points. With no
        // fading, slots 2 to 11 would give 10.
        int first = FadesTopEnd ? 3 : 2;
        int last = FadesBottomEnd ? Slots.Length - 2 : Slots.Length - 1;
        for (int slot = first; slot <= last; slot++)
        {
            _barPoints.Add(new Vector2(barX + (Slots[slot - 1].X - baseX), LayoutOrigin.Y + Slots[slot - 1].Y));
        }
        EnsureScrollBar();
        DrawTrack();
        // The thumb is placed along the polyline at the carousel's 0-to-1 position for the
        // highlight.
        Vector2 thumb = PointAlong(Engine_UiCarouselBar.Position(Menu!.Model.CurrentHighlightIdx, Menu.Visible.Count));
        _barThumb!.Visible = true;
        ((QuadMesh)_barThumb.Mesh).Size = new Vector2(_thumbSize, _thumbSize);
        // The thumb is drawn one unit in front of the track, which sits at layout z + 5.
        _barThumb.GlobalPosition = LayoutToGlobal(new Vector3(thumb.X, thumb.Y, LayoutOrigin.Z + 6.0f));
    }

    /// <summary>
    /// Returns the cursor's left edge in layout space. A cursor hidden before any measurement is
    /// shown briefly so its bounds can be read, then hidden again within the same call.
    /// </summary>
    private float? CursorLeft()
    {
        if (_cursor is not null && GodotObject.IsInstanceValid(_cursor) && _cursor.IsInsideTree())
        {
            bool hidden = !_cursor.Visible;
            if (hidden && _cursorLeft is null)
            {
                _cursor.Visible = true;
            }
            if (_cursor.Visible && Engine_UiPointer.CanvasBounds(_cursor) is Rect2 bounds)
            {
                _cursorLeft = Engine_UiSeats.PointToLayout(this, bounds.Position).X;
            }
            if (hidden)
            {
                _cursor.Visible = false;
            }
        }
        return _cursorLeft;
    }

    /// <summary>
    /// Maps t, clamped to 0 to 1, onto the polyline. With 5 points, t = 0.5 gives along = 2, so
    /// point 2 exactly. t = 1 gives along = 4, the index is capped at 3, and the fraction is 1,
    /// giving the last point. With a single point the index is -1 and point 0 is returned.
    /// </summary>
    private Vector2 PointAlong(float t)
    {
        if (_barPoints.Count == 0)
        {
            return Vector2.Zero;
        }
        float along = Mathf.Clamp(t, 0.0f, 1.0f) * (_barPoints.Count - 1);
        int index = Math.Min((int)along, _barPoints.Count - 2);
        if (index >= 0)
        {
            return _barPoints[index].Lerp(_barPoints[index + 1], along - index);
        }
        return _barPoints[0];
    }

    /// <summary>
    /// Rebuilds the track as a triangle strip with two vertices per point. Each pair is offset by
    /// half the track width along the normal of the direction between the point's neighbours, or
    /// the one neighbour at each end.
    /// </summary>
    private void DrawTrack()
    {
        var mesh = (ImmediateMesh)_barTrack!.Mesh;
        mesh.ClearSurfaces();
        mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
        // The track is top level, so its global transform is set to map layout space to global
        // space. This lets the layout-space vertices be used as they are.
        _barTrack.GlobalTransform = GlobalTransform * Engine_UiSeats.LayoutTransform(this).AffineInverse();
        float z = LayoutOrigin.Z + 5.0f;
        for (int i = 0; i < _barPoints.Count; i++)
        {
            Vector2 point = _barPoints[i];
            Vector2 along = (_barPoints[Math.Min(i + 1, _barPoints.Count - 1)] - _barPoints[Math.Max(i - 1, 0)]).Normalized();
            Vector2 side = new Vector2(-along.Y, along.X) * (TrackWidth * 0.5f);
            mesh.SurfaceAddVertex(new Vector3(point.X + side.X, point.Y + side.Y, z));
            mesh.SurfaceAddVertex(new Vector3(point.X - side.X, point.Y - side.Y, z));
        }
        mesh.SurfaceEnd();
        _barTrack.Visible = true;
    }

    /// <summary>
    /// Creates the track and thumb once, on first use. The track is top level so it does not
    /// inherit the view's transform, while the thumb is a normal child placed by its global
    /// position.
    /// </summary>
    private void EnsureScrollBar()
    {
        if (_barTrack is not null)
        {
            return;
        }
        _barTrack = new MeshInstance3D
        {
            Name = "ScrollTrack",
            Mesh = new ImmediateMesh(),
            TopLevel = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = Flat(new Color(0.36f, 0.2f, 0.1f, 0.85f), null),
        };
        AddChild(_barTrack);
        _barTrack.GlobalTransform = Transform3D.Identity;
        _barThumb = new MeshInstance3D
        {
            Name = "ScrollThumb",
            Mesh = new QuadMesh(),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = Flat(Colors.White, ThumbTexture()),
        };
        AddChild(_barThumb);
    }

    /// <summary>
    /// Unshaded, alpha-blended and double-sided, so the bar shows at the given colour from either
    /// side, whatever the lighting.
    /// </summary>
    private static StandardMaterial3D Flat(Color colour, Texture2D? texture)
    {
        return new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = colour,
            AlbedoTexture = texture,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
        };
    }

    /// <summary>
    /// Paints a 96×96 disc of radius 48. Alpha ramps over the outermost pixel, since (1 - distance)
    /// × 48 reaches 1 one pixel inside the rim. Shade rises toward the top-left, where x + y
    /// offsets are negative. Beyond 62% of the radius a sine bump brightens a rim between mid and
    /// light, while the inside blends dark toward mid, for example 30% toward mid at the centre.
    /// </summary>
    private static ImageTexture ThumbTexture()
    {
        Image image = Image.CreateEmpty(96, 96, false, Image.Format.Rgba8);
        var light = new Color(0.72f, 0.46f, 0.24f, 1.0f);
        var mid = new Color(0.3f, 0.17f, 0.08f, 1.0f);
        var dark = new Color(0.16f, 0.1f, 0.06f, 1.0f);
        float radius = 48.0f;
        for (int y = 0; y < 96; y++)
        {
            for (int x = 0; x < 96; x++)
            {
                var offset = new Vector2(x + 0.5f - radius, y + 0.5f - radius);
                float distance = offset.Length() / radius;
                if (distance > 1.0f)
                {
                    image.SetPixel(x, y, new Color(0.0f, 0.0f, 0.0f, 0.0f));
                    continue;
                }
                float alpha = Mathf.Clamp((1.0f - distance) * radius, 0.0f, 1.0f);
                float shade = Mathf.Clamp(0.5f - (offset.X + offset.Y) / (2.8f * radius), 0.0f, 1.0f);
                Color colour = distance > 0.62f
                    ? mid.Lerp(light, shade + 0.35f * Mathf.Sin((distance - 0.62f) / 0.38f * Mathf.Pi))
                    : dark.Lerp(mid, shade * 0.6f);
                image.SetPixel(x, y, new Color(colour.R, colour.G, colour.B, alpha));
            }
        }
        image.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Maps a canvas point's layout y onto the bar: 0 at the first point and 1 at the last,
    /// clamped. With top 100 and bottom -100, y = 0 gives 0.5. A bar with a flat span gives 0.
    /// </summary>
    public float ScrollBarPositionAt(Vector2 at)
    {
        if (_barPoints.Count < 2)
        {
            return 0.0f;
        }
        float y = Engine_UiSeats.PointToLayout(this, at).Y;
        float top = _barPoints[0].Y;
        float bottom = _barPoints[^1].Y;
        return top != bottom ? Mathf.Clamp((top - y) / (top - bottom), 0.0f, 1.0f) : 0.0f;
    }

    /// <summary>
    /// Projects the point onto each segment, clamped to its ends. If any segment comes within reach
    /// (at least 14 units, or 60% of the thumb), the point's bar position is returned; otherwise
    /// null.
    /// </summary>
    public float? ScrollBarAt(Vector2 at)
    {
        if (_barPoints.Count < 2)
        {
            return null;
        }
        Vector2 point = Engine_UiSeats.PointToLayout(this, at);
        float reach = Math.Max(_thumbSize * 0.6f, 14.0f);
        for (int i = 0; i + 1 < _barPoints.Count; i++)
        {
            Vector2 start = _barPoints[i];
            Vector2 span = _barPoints[i + 1] - start;
            float t = span.LengthSquared() <= 0.0f
                ? 0.0f
                : Mathf.Clamp((point - start).Dot(span) / span.LengthSquared(), 0.0f, 1.0f);
            if ((start + span * t).DistanceTo(point) <= reach)
            {
                return ScrollBarPositionAt(at);
            }
        }
        return null;
    }

    /// <summary>
    /// One-shot read: a second call returns null until Activate opens another screen.
    /// </summary>
    public string? TakeOpenedScreen()
    {
        string? screen = _openedScreen;
        _openedScreen = null;
        return screen;
    }

    /// <summary>
    /// Refreshes only when the model handled the back step itself. Submenus opened on this view are
    /// closed through CloseMenu, not here.
    /// </summary>
    public bool Back()
    {
        if (Menu is null)
        {
            return false;
        }
        if (Menu.Back())
        {
            Refresh();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Caller-supplied end-fade flags, checked first. A null result falls through to the screen
    /// template, which defaults to fading when the screen has no template. With no screen id,
    /// neither end fades.
    /// </summary>
    public Func<(bool Top, bool Bottom)?>? StatedEndFades { get; set; }

    private bool FadesTopEnd
    {
        get
        {
            if (StatedEndFades?.Invoke() is { } stated)
            {
                return stated.Top;
            }
            if (ScreenId is uint screen)
            {
                return Engine_UiTemplates.Screen(screen)?.FadesTopEnd ?? true;
            }
            return false;
        }
    }

    private bool FadesBottomEnd
    {
        get
        {
            if (StatedEndFades?.Invoke() is { } stated)
            {
                return stated.Bottom;
            }
            if (ScreenId is uint screen)
            {
                return Engine_UiTemplates.Screen(screen)?.FadesBottomEnd ?? true;
            }
            return false;
        }
    }

    /// <summary>
    /// Progress of one row from 0 to 1, after its delay. With a delay of 0.02 s and 0.095 s
    /// elapsed, it is 0.075 / 0.15 = 0.5. When nothing is sliding it is 1, so poses sit at their
    /// targets.
    /// </summary>
    private float RowT(int row)
    {
        if (!_sliding)
        {
            return 1.0f;
        }
        return Mathf.Clamp((float)((_elapsed - _delay[row]) / AnimateTime), 0.0f, 1.0f);
    }

    private static int Emphasis(Engine_UiExpandableMenu.Item item) => (int)item.Emphasis;

    /// <summary>
    /// Setting the value applies it at once, but the cursor shows only if Refresh has also placed
    /// it and the input device allows it.
    /// </summary>
    public bool CursorShown
    {
        get => _cursorShown;
        set
        {
            _cursorShown = value;
            ApplyCursorVisibility();
        }
    }

    /// <summary>
    /// Writes Visible only when it differs, so calling this every frame does not touch the node
    /// needlessly.
    /// </summary>
    private void ApplyCursorVisibility()
    {
        if (_cursor is not null && GodotObject.IsInstanceValid(_cursor))
        {
            bool show = _cursorShown && _cursorPlaced && CursorForDevice;
            if (_cursor.Visible != show)
            {
                _cursor.Visible = show;
            }
        }
    }

    /// <summary>
    /// The cursor is hidden whenever the input mode uses keycaps.
    /// </summary>
    internal static bool CursorForDevice => !Engine_UiInputMode.Keycaps;

    /// <summary>
    /// _cursorPlaced is set by Refresh when there are visible entries and cleared when there are
    /// none.
    /// </summary>
    private bool _cursorShown = true, _cursorPlaced;

    /// <summary>
    /// The anchor is applied before the rows are built, and Refresh shows the bound model if one
    /// was set earlier.
    /// </summary>
    public override void _Ready()
    {
        Position = Anchor;
        BuildRows();
        Refresh();
    }

    /// <summary>
    /// Creates one hidden row per slot, named Slot01, Slot02 and so on. Each holds a copy of the
    /// template (its text nodes stripped, since labels are drawn by the row's own Label mesh) and
    /// that Label mesh. The label depth is taken from the template's text node, and the cursor is
    /// built last.
    /// </summary>
    private void BuildRows()
    {
        _labelLift = 0.0f;
        if (RowTemplate is not null && FindText(RowTemplate) is { } text)
        {
            _labelLift = text.Position.Z;
        }
        for (int i = 0; i < Slots.Length; i++)
        {
            var row = new Node3D { Name = $"Slot{i + 1:00}", Visible = false };
            AddChild(row);
            _rows[i] = row;
            if (RowTemplate is not null)
            {
                // Flag 15 is the sum of Godot's signal, group, script and instancing duplicate
                // flags.
                var frame = (Node3D)RowTemplate.Duplicate(15);
                frame.Name = "Frame";
                frame.Position = Vector3.Zero;
                row.AddChild(frame);
                StripText(frame);
                Engine_UiSceneBuilder.OwnSubtreeMaterials(frame);
            }
            var label = new MeshInstance3D { Name = "Label" };
            row.AddChild(label);
            _labels[i] = label;
            _labelText[i] = string.Empty;
        }
        BuildCursor();
    }

    /// <summary>
    /// Depth-first search that checks each child before that child's descendants. It returns the
    /// first node whose element_type metadata is "Text", or null.
    /// </summary>
    private static Node3D? FindText(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is Node3D text && child.HasMeta("element_type")
                    && (string)child.GetMeta("element_type") == "Text")
            {
                return text;
            }
            Node3D? found = FindText(child);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Removes every node marked as Text at any depth. A removed node's own children are not
    /// visited because they leave with it.
    /// </summary>
    private static void StripText(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child.HasMeta("element_type") && (string)child.GetMeta("element_type") == "Text")
            {
                node.RemoveChild(child);
                child.QueueFree();
                continue;
            }
            StripText(child);
        }
    }

    /// <summary>
    /// Shows the brown face for non-heading rows and for emphasised headings, and the red face for
    /// plain headings. Each face's subtree gets an authored alpha equal to the face's inherited
    /// opacity, times 1 for the chosen face or 0 for the other, times each descendant's own
    /// opacity. The chosen face's border sets are then tinted.
    /// </summary>
    private void SetTabFace(int row, bool heading, int emphasis)
    {
        Node3D? frame = _rows[row]!.GetNodeOrNull<Node3D>("Frame");
        if (frame is null)
        {
            return;
        }
        bool brown = !heading || emphasis != EmphasisNone;
        (float amount, Color tint) = heading
            ? Engine_UiMenuConstants.HeadingTint(brown)
            : Engine_UiMenuConstants.SubmenuTint((Engine_UiMenuConstants.Emphasis)emphasis);
        Face(BrownTabFace, brown ? 1.0f : 0.0f);
        Face(RedTabFace, brown ? 0.0f : 1.0f);
        if (Engine_UiTheme.FindByName(frame, brown ? BrownTabFace : RedTabFace) is Node3D face)
        {
            foreach (string border in brown ? BrownBorders : RedBorders)
            {
                if (Engine_UiTheme.FindByName(face, border) is Node3D set)
                {
                    Tint(set, tint, amount);
                }
            }
        }
        return;

        void Face(string name, float opacity)
        {
            if (Engine_UiTheme.FindByName(frame, name) is Node3D node)
            {
                // Example: a face with inherited opacity 0.8 and a child with opacity 0.5 stores
                // 0.4 on that child's quad when chosen, and 0 when not chosen.
                Recompute(node, Inherited(node) * opacity);
            }
        }

        static void Tint(Node node, Color colour, float amount)
        {
            if (node is MeshInstance3D quad)
            {
                Engine_UiSceneBuilder.SetQuadTint(quad, colour, amount);
            }
            foreach (Node child in node.GetChildren())
            {
                Tint(child, colour, amount);
            }
        }

        static void Recompute(Node node, float accumulated)
        {
            if (node is MeshInstance3D quad)
            {
                quad.SetMeta(AuthoredAlphaMeta, accumulated);
            }
            foreach (Node child in node.GetChildren())
            {
                Recompute(child, accumulated * Own(child));
            }
        }

        static float Own(Node node) =>
            node.HasMeta("opacity") ? (float)node.GetMeta("opacity") : 1.0f;

        static float Inherited(Node node) =>
            node.HasMeta("opacity_inherited") ? (float)node.GetMeta("opacity_inherited") : 1.0f;
    }

    /// <summary>
    /// Sets each quad's opacity to its authored alpha times the given factor. The skipped node and
    /// its whole subtree, the label, are left alone, because ApplyPoses retints the label
    /// separately.
    /// </summary>
    private static void FadeArt(Node node, float opacity, Node? skip = null)
    {
        if (node == skip)
        {
            return;
        }
        if (node is MeshInstance3D quad && quad.HasMeta(AuthoredAlphaMeta))
        {
            float authored = (float)quad.GetMeta(AuthoredAlphaMeta);
            Engine_UiSceneBuilder.SetQuadOpacity(quad, authored * opacity);
        }
        foreach (Node child in node.GetChildren())
        {
            FadeArt(child, opacity, skip);
        }
    }

    private static int CountQuads(Node root)
    {
        int count = root is MeshInstance3D { Mesh: not null } ? 1 : 0;
        foreach (Node child in root.GetChildren())
        {
            count += CountQuads(child);
        }
        return count;
    }

    /// <summary>
    /// Copies the cursor template and forces its green top layers to full opacity, counting the
    /// quads that accepted it. With a CursorPose the copy is placed there, logged and done.
    /// Otherwise, either the template copy or a faint label-coloured quad one row high is placed at
    /// the fourth slot's x plus the tab offsets, one unit behind the rows.
    /// </summary>
    private void BuildCursor()
    {
        if (CursorTemplate is not null)
        {
            _cursor = (Node3D)CursorTemplate.Duplicate(15);
            _cursor.Name = "Cursor";
            int raised = 0;
            foreach (string layer in new[] { "green_top", "green_top_translucent" })
            {
                if (Engine_UiTheme.FindByName(_cursor, layer) is not Node3D group)
                {
                    continue;
                }
                foreach (Node child in group.GetChildren())
                {
                    if (child is MeshInstance3D quad && Engine_UiSceneBuilder.SetQuadOpacity(quad, 1.0f))
                    {
                        raised++;
                    }
                }
                if (group is MeshInstance3D own && Engine_UiSceneBuilder.SetQuadOpacity(own, 1.0f))
                {
                    raised++;
                }
            }
            if (CursorPose is Transform3D pose)
            {
                _cursor.Transform = pose;
                _cursorRest = pose;
                AddChild(_cursor);
                GD.Print($"[menu-view] {Name} cursor: shipped art at view-local " +
                         $"({pose.Origin.X:F0}, {pose.Origin.Y:F0}, {pose.Origin.Z:F0}) scale {pose.Basis.Scale.X:F2}, " +
                         $"{raised} green layer(s) raised, {CountQuads(_cursor)} quad(s)");
                return;
            }
        }
        else
        {
            _cursor = new MeshInstance3D
            {
                Name = "CursorStandIn",
                Mesh = new QuadMesh { Size = new Vector2(Styles[3].Truncate, RowPitch) },
                MaterialOverride = new StandardMaterial3D
                {
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    AlbedoColor = new Color(LabelColour.R, LabelColour.G, LabelColour.B, 0.18f),
                },
            };
        }
        Slot home = Slots[3];
        _cursor.Position = new Vector3(home.X + TabOffset + HeadingTabBonus, home.Y, -1.0f);
        _cursorRest = _cursor.Transform;
        AddChild(_cursor);
    }

    /// <summary>
    /// Moves the cursor from its home-slot pose to the highlight's slot: translate away from home,
    /// scale by the ratio of the two slot scales, then translate to the target. When the highlight
    /// sits in the home slot the shift is the identity. A slot outside the stack hides the cursor.
    /// </summary>
    private void PlaceCursor(int highlight, int centre)
    {
        if (_cursor is null || Menu?.Highlighted is not { } item)
        {
            return;
        }
        int slot = Engine_UiMenuFormatter.SlotFor(highlight, centre);
        if (slot < 1 || slot > Slots.Length)
        {
            _cursor.Visible = false;
            return;
        }
        RowPose pose = PoseFor(slot, item);
        RowPose home = PoseFor(HighlightSlot, item);
        float scale = home.Scale != 0.0f ? pose.Scale / home.Scale : 1.0f;
        Transform3D shift = new Transform3D(Basis.Identity, new Vector3(pose.X, pose.Y, 0.0f))
            * new Transform3D(Basis.Identity.Scaled(new Vector3(scale, scale, 1.0f)), Vector3.Zero)
            * new Transform3D(Basis.Identity, new Vector3(-home.X, -home.Y, 0.0f));
        _cursor.Transform = shift * _cursorRest;
    }

    /// <summary>
    /// Resets the diagnostics counters, then hides everything and clears rows when there is no
    /// entry. Otherwise it takes entries in the window around the 1-based highlight, up to one per
    /// row, each with a slot inside the stack. Entries already on a row keep that row, new entries
    /// take free rows, and unused rows are hidden and reset.
    /// </summary>
    public void Refresh()
    {
        RowsDrawn = 0;
        LabelsWithoutGlyphs = 0;
        if (_rows[0] is null)
        {
            return;
        }
        if (Menu is null || Menu.Visible.Count == 0)
        {
            foreach (Node3D? row in _rows)
            {
                row!.Visible = false;
            }
            Array.Clear(_rowItem);
            Array.Clear(_rowFaced);
            _cursorPlaced = false;
            ApplyCursorVisibility();
            return;
        }
        _cursorPlaced = true;
        ApplyCursorVisibility();

        int highlight = Menu.HighlightIndex + 1;
        int centre = highlight;
        (int first, int last) = Window(centre, Menu.Visible.Count);
        PlaceCursor(highlight, centre);

        int[] slotOf = new int[_rows.Length];
        var itemOf = new Engine_UiExpandableMenu.Item[_rows.Length];
        int count = 0;
        for (int index = first; index <= last && count < _rows.Length; index++)
        {
            int slot = Engine_UiMenuFormatter.SlotFor(index, centre);
            if (slot >= 1 && slot <= Slots.Length)
            {
                slotOf[count] = slot;
                itemOf[count] = Menu.Visible[index - 1];
                count++;
            }
        }

        // Compares entries by reference, so the set of shown entries counts as changed only when
        // an entry arrives or leaves, not when entries just change slots.
        var previous = new HashSet<Engine_UiExpandableMenu.Item>(ReferenceEqualityComparer.Instance);
        foreach (Engine_UiExpandableMenu.Item? item in _rowItem)
        {
            if (item is not null)
            {
                previous.Add(item);
            }
        }
        // Every new entry and every leftover old entry counts as a change.
        bool changed = false;
        for (int i = 0; i < count; i++)
        {
            if (!previous.Remove(itemOf[i]))
            {
                changed = true;
            }
        }
        changed |= previous.Count > 0;

        bool[] taken = new bool[_rows.Length];
        int[] rowOf = new int[count];
        for (int i = 0; i < count; i++)
        {
            rowOf[i] = -1;
            for (int row = 0; row < _rows.Length; row++)
            {
                if (!taken[row] && ReferenceEquals(_rowItem[row], itemOf[i]))
                {
                    rowOf[i] = row;
                    taken[row] = true;
                    break;
                }
            }
        }
        for (int i = 0; i < count; i++)
        {
            if (rowOf[i] >= 0)
            {
                continue;
            }
            for (int row = 0; row < _rows.Length; row++)
            {
                if (!taken[row])
                {
                    rowOf[i] = row;
                    taken[row] = true;
                    break;
                }
            }
        }
        for (int row = 0; row < _rows.Length; row++)
        {
            if (!taken[row])
            {
                _rows[row]!.Visible = false;
                _rowItem[row] = null;
                _rowRating[row] = int.MinValue;
                _delay[row] = 0d;
            }
        }

        // True when any row was showing an entry before this refresh. A view's first showing then
        // places rows at their targets without sliding.
        bool wasShowing = false;
        for (int row = 0; row < _rows.Length; row++)
        {
            if (_rowItem[row] is not null && _rows[row]!.Visible)
            {
                wasShowing = true;
                break;
            }
        }

        bool expansionChanged = !ReferenceEquals(_lastExpanded, Menu.Expanded);
        _lastExpanded = Menu.Expanded;
        int arriving = 0;
        for (int i = 0; i < count; i++)
        {
            int row = rowOf[i];
            if (row >= 0 && itemOf[i].Depth > 1 && (_rowItem[row] is null || !_rows[row]!.Visible))
            {
                arriving++;
            }
        }
        // Deeper entries newly shown after an expansion change share one delay of 0.08 s divided
        // by their count, capped at Slots.Length - 4 and at least 1. With 3 arriving and 11 slots,
        // the delay is 0.08 / 3 ≈ 0.027 s.
        double step = expansionChanged && arriving > 0
            ? 0.08f / Math.Max(1, Math.Min(arriving, Slots.Length - 4))
            : 0d;

        for (int i = 0; i < count; i++)
        {
            int row = rowOf[i];
            if (row < 0)
            {
                continue;
            }
            Engine_UiExpandableMenu.Item item = itemOf[i];
            int slot = slotOf[i];
            bool showing = _rowItem[row] is not null && _rows[row]!.Visible;
            RowPose target = PoseFor(slot, item);
            _delay[row] = 0d;
            // A row that was already showing starts from where it is drawn now, so a refresh in
            // mid-slide continues smoothly instead of jumping.
            if (showing)
            {
                _from[row] = RowPose.Lerp(_from[row], _to[row], RowT(row));
            }
            else if (wasShowing & expansionChanged && item.Depth > 1)
            {
                _from[row] = target.ShiftedX(-FlyInDistance);
                _delay[row] = step;
            }
            else if (wasShowing)
            {
                // A row that is new beside rows already showing slides in from one slot further
                // from the highlight, clamped to the stack ends.
                _from[row] = PoseFor(Math.Clamp(slot + (slot <= HighlightSlot ? -1 : 1), 1, Slots.Length), item);
            }
            else
            {
                _from[row] = target;
            }
            _to[row] = target;
            // A new entry on this row invalidates the cached rating, so it is reapplied below.
            if (!ReferenceEquals(_rowItem[row], item))
            {
                _rowItem[row] = item;
                _rowRating[row] = int.MinValue;
            }
            SetLabel(row, item, slot);
            if (Ratings is not null && _rowRating[row] != item.RatingSlide)
            {
                _rowRating[row] = item.RatingSlide;
                Node3D? frame = _rows[row]!.GetNodeOrNull<Node3D>("Frame");
                if (frame is not null)
                {
                    Ratings.Apply(frame, Engine_UiMenuFormatter.RatingFor(item));
                }
            }
            int emphasis = Emphasis(item);
            if (_rowEmphasis[row] != emphasis || !ReferenceEquals(_rowFaced[row], item))
            {
                _rowEmphasis[row] = emphasis;
                _rowFaced[row] = item;
                SetTabFace(row, LockedRowsSlate ? !item.Ghosted : IsHeading(item), emphasis);
            }
            // The rating strip is hidden again on every refresh for rows that have one.
            if (HideRatingStrip && _rows[row]!.GetNodeOrNull<Node3D>("Frame") is { } strip
                    && Engine_UiTheme.FindByName(strip, "Stars") is Node3D stars)
            {
                stars.Visible = false;
            }
            _rows[row]!.Visible = true;
            RowsDrawn++;
        }
        // The timer restarts with every refresh. Sliding runs whenever rows are shown, but press
        // gating applies only when the set of entries changed.
        _elapsed = 0d;
        _sliding = count > 0;
        Animating = changed;
        ApplyPoses();
    }

    /// <summary>
    /// Each frame it updates cursor visibility, the seek step and the scroll bar, then advances the
    /// slide. The slide ends once AnimateTime plus the longest row delay has passed, which also
    /// clears the gate.
    /// </summary>
    public override void _Process(double delta)
    {
        using (Peldelix.Core.Engine_FramePhases.Measure("frontendmenuview"))
        {
            ApplyCursorVisibility();
            Seek();
            UpdateScrollBar();
            if (!_sliding)
            {
                return;
            }
            _elapsed += delta;
            double longest = 0d;
            for (int row = 0; row < _rows.Length; row++)
            {
                longest = Math.Max(longest, _delay[row]);
            }
            if (_elapsed >= AnimateTime + longest)
            {
                _sliding = false;
                Animating = false;
            }
            ApplyPoses();
        }
    }

    /// <summary>
    /// The flag is mirrored onto the model so the model knows when its view is mid-change.
    /// </summary>
    private bool Animating
    {
        get => _animating;
        set
        {
            _animating = value;
            if (Menu is not null)
            {
                Menu.Model.Animating = value;
            }
        }
    }

    /// <summary>
    /// Draws each row at its blended pose. Rows whose y (plus this view's Position.Y) falls outside
    /// the clip rect are hidden. The label alpha is row opacity % × label opacity % × focus, and
    /// the row art is faded by row opacity × focus without touching the label.
    /// </summary>
    private void ApplyPoses()
    {
        for (int row = 0; row < _rows.Length; row++)
        {
            if (_rowItem[row] is null)
            {
                continue;
            }
            RowPose pose = RowPose.Lerp(_from[row], _to[row], RowT(row));
            Node3D node = _rows[row]!;
            if (ClipRect is Rect2 clip)
            {
                float y = Position.Y + pose.Y;
                if (y < clip.Position.Y || y > clip.End.Y)
                {
                    node.Visible = false;
                    continue;
                }
            }
            node.Visible = true;
            node.Position = new Vector3(pose.X, pose.Y, 0.0f);
            node.Scale = new Vector3(pose.Scale, pose.Scale, 1.0f);
            var colour = new Color(pose.LabelColour.R, pose.LabelColour.G, pose.LabelColour.B,
                                   pose.Opacity / 100.0f * (pose.LabelOpacity / 100.0f) * FocusOpacity);
            Engine_UiTheme.Retint(_labels[row]!, colour);
            FadeArt(node, pose.Opacity / 100.0f * FocusOpacity, _labels[row]);
        }
    }

    /// <summary>
    /// Looks up the 1-based slot and its 1-based style. An end slot that fades (slot 2 at the top,
    /// slot 11 at the bottom) uses the fifth style instead. The tab offset comes from depth and
    /// heading status. Ghosted children get the ghosted label colour, and ghosted items get the
    /// reduced label opacity.
    /// </summary>
    private RowPose PoseFor(int slot, Engine_UiExpandableMenu.Item item)
    {
        Slot place = Slots[slot - 1];
        Style style = Styles[place.StyleIndex - 1];
        if ((slot == 2 && FadesTopEnd) || (slot == 11 && FadesBottomEnd))
        {
            style = Styles[4];
        }
        bool heading = item.IsHeading;
        float tab = Engine_UiMenuFormatter.TabOffsetFor(item.Depth, heading);
        float scale = style.Scale + ((heading ? HeaderScale : DefaultScale) - 1.0f);
        return new RowPose(place.X + tab, place.Y, scale, style.Opacity)
        {
            LabelColour = item.IsGhosted && !heading
                ? Engine_UiMenuConstants.GhostedChildColour
                : Engine_UiMenuConstants.LiveTextColour,
            LabelOpacity = item.IsGhosted ? (heading ? GhostedHeadingOpacity : GhostedChildOpacity) : 100.0f,
        };
    }

    private static bool IsHeading(Engine_UiExpandableMenu.Item item) => item.IsHeading;

    public static (int First, int Last) Window(int highlight, int total) =>
        Engine_UiExpandableMenu.Window(highlight, total);

    /// <summary>
    /// Positions the label, resolves its text, and adds the exclamation image to unviewed leaf
    /// entries that are not headings and not event types 42 or 43, unless the text already has it.
    /// It repaints only when the text, font size or truncate width changed. A paint that fails or
    /// has no theme counts as a label without glyphs.
    /// </summary>
    private void SetLabel(int row, Engine_UiExpandableMenu.Item item, int slot)
    {
        bool heading = IsHeading(item);
        MeshInstance3D label = _labels[row]!;
        label.Position = new Vector3(heading ? HeadingLabelX : ChildLabelX, 0.0f, _labelLift);
        string text = item.StatedLabel ?? Resolve(item.TextTag);
        if (item.Unviewed && !heading && item.Children.Count == 0 && item.EventType != 42 && item.EventType != 43
                && !text.Contains("<exclamation.img>", StringComparison.Ordinal))
        {
            text += "<exclamation.img>";
        }
        Style style = Styles[Slots[Math.Clamp(slot, 1, Slots.Length) - 1].StyleIndex - 1];
        int size = style.FontSize;
        float truncate = style.Truncate;
        if (_labelText[row] == text && _labelSize[row] == size && _labelTruncate[row] == truncate)
        {
            return;
        }
        _labelText[row] = text;
        _labelSize[row] = size;
        _labelTruncate[row] = truncate;
        var colour = new Color(LabelColour.R, LabelColour.G, LabelColour.B, 1.0f);
        if (!(Theme?.Paint(label, text, size, colour, 0, 1, truncate, 0.0f, 0) ?? false))
        {
            LabelsWithoutGlyphs++;
        }
        if (!label.HasMeta(LabelBaseScaleMeta))
        {
            label.SetMeta(LabelBaseScaleMeta, label.Scale);
        }
        Vector3 baseScale = label.GetMeta(LabelBaseScaleMeta).AsVector3();
        float width = label.Mesh is { } mesh ? mesh.GetAabb().Size.X : 0.0f;
        // The width comes from the mesh's own bounds, so it ignores the node scale. With truncate
        // 200, a width of 250 gives a fit of 0.8, while a width of 500 gives 0.4, raised to 0.6.
        float fit = truncate > 0.0f && width > truncate ? Mathf.Max(truncate / width, MinimumLabelFit) : 1.0f;
        label.Scale = new Vector3(baseScale.X * fit, baseScale.Y * fit, baseScale.Z);
    }

    /// <summary>
    /// Tries the whole tag first. Failing that, if braces appear in order, each {name} is replaced
    /// by its resolved text, or by the bare name without braces when it does not resolve: "{A} x"
    /// with A unknown becomes "A x". Otherwise the tag is returned as it is.
    /// </summary>
    public string Resolve(string tag)
    {
        string? resolved = Theme?.Resolve(tag);
        if (!string.IsNullOrEmpty(resolved))
        {
            return resolved;
        }
        if (tag.IndexOf('{') >= 0 && tag.IndexOf('}') > tag.IndexOf('{'))
        {
            return TagPattern.Replace(tag, match =>
            {
                string? part = Theme?.Resolve(match.Groups[1].Value);
                return string.IsNullOrEmpty(part) ? match.Groups[1].Value : part;
            });
        }
        return tag;
    }

    public static Node3D? FindRowTemplate(Node root)
    {
        Node? group = Engine_UiTheme.FindByName(root, RowGroupName);
        return group is null ? null : RowTemplateIn(group);
    }

    /// <summary>
    /// Checks only direct children and returns the first one whose element_type metadata is
    /// "Component".
    /// </summary>
    public static Node3D? RowTemplateIn(Node group)
    {
        foreach (Node child in group.GetChildren())
        {
            if (child is Node3D component && child.HasMeta("element_type")
                    && (string)child.GetMeta("element_type") == "Component")
            {
                return component;
            }
        }
        return null;
    }

    /// <summary>
    /// Depth of the highlighted entry counted from 0; 0 also when nothing is highlighted.
    /// </summary>
    public int Depth => Menu?.Highlighted is { } item ? item.Depth - 1 : 0;

    //  Kept for diagnosis, and because a missing glyph is otherwise a silently blank button.
    public int RowsDrawn { get; private set; }
    /// <summary>
    /// Counts labels in the last Refresh whose paint failed or had no theme.
    /// </summary>
    public int LabelsWithoutGlyphs { get; private set; }

    /// <summary>
    /// Vertical limits in the view's parent space. ApplyPoses hides rows whose y falls outside
    /// them.
    /// </summary>
    public Rect2? ClipRect { get; set; }

    /// <summary>
    /// Selects the screen template whose end-fade flags apply when no StatedEndFades result is
    /// given.
    /// </summary>
    public uint? ScreenId { get; set; }

    /// <summary>
    /// Folds each visible row's node id, entry name, label text, highlight, label mesh presence and
    /// rounded target opacity, plus the view totals, into one number. Each value is mixed in by
    /// multiplying by 1000003 and xoring, so a change in any of them very likely changes the key.
    /// Returns 0 with no model.
    /// </summary>
    public long DescribeKey()
    {
        if (Menu is null)
        {
            return 0;
        }
        long key = 1;
        int missing = 0;
        for (int i = 0; i < _rows.Length; i++)
        {
            if (_rows[i] is not { } row || !row.Visible)
            {
                continue;
            }
            if (_rowItem[i] is not { } item)
            {
                continue;
            }
            bool labelPosed = _labels[i]!.Mesh is not null;
            if (!labelPosed)
            {
                missing++;
            }
            key = key * 1000003 ^ (long)row.GetInstanceId();
            key = key * 1000003 ^ (item.Name?.GetHashCode() ?? 0);
            key = key * 1000003 ^ (_labelText[i]?.GetHashCode() ?? 0);
            key = key * 1000003 ^ (ReferenceEquals(item, Menu.Highlighted) ? 1 : 0);
            key = key * 1000003 ^ (labelPosed ? 2 : 0);
            key = key * 1000003 ^ (int)MathF.Round(_to[i].Opacity, MidpointRounding.AwayFromZero);
        }
        key = key * 1000003 ^ Menu.HighlightIndex;
        key = key * 1000003 ^ Menu.Visible.Count;
        key = key * 1000003 ^ RowsDrawn;
        key = key * 1000003 ^ LabelsWithoutGlyphs;
        key = key * 1000003 ^ missing;
        key = key * 1000003 ^ (Theme is null ? 1 : 0);
        key = key * 1000003 ^ (RowTemplate is null ? 2 : 0);
        key = key * 1000003 ^ (long)MathF.Round(_labelLift * 10.0f, MidpointRounding.AwayFromZero);
        return key;
    }

    /// <summary>
    /// Builds one diagnostic line: the highlight position, counters, theme and template presence,
    /// then each visible row with its marker, name, label, position, target opacity and ghost
    /// state. Rows whose label has no mesh are flagged.
    /// </summary>
    public string Describe()
    {
        if (Menu is null)
        {
            return "[menu-view] no model bound";
        }
        var parts = new List<string>();
        int blank = 0;
        for (int i = 0; i < _rows.Length; i++)
        {
            if (_rows[i] is not { } row || !row.Visible)
            {
                continue;
            }
            if (_rowItem[i] is not { } item)
            {
                continue;
            }
            bool labelPosed = _labels[i]!.Mesh is not null;
            if (!labelPosed)
            {
                blank++;
            }
            string marker = ReferenceEquals(item, Menu.Highlighted) ? ">" : " ";
            Vector3 at = row.Position;
            parts.Add(
                $"{marker}{row.Name}:{item.Name}='{_labelText[i]}'{(labelPosed ? string.Empty : " NO-MESH")}" +
                $"@({at.X:0},{at.Y:0}) op={_to[i].Opacity:0}" +
                (item.IsGhosted ? $" GHOST(label op {_to[i].LabelOpacity:0})" : string.Empty));
        }
        return $"[menu-view] {Name} highlight={Menu.HighlightIndex + 1}/{Menu.Visible.Count} " +
               $"rows={RowsDrawn} no-glyphs={LabelsWithoutGlyphs} blank={blank} " +
               $"theme={(Theme is null ? "MISSING" : "bound")} " +
               $"template={(RowTemplate is null ? "MISSING" : "cloned")} lift={_labelLift:0.#} | " +
               string.Join("  ", parts);
    }
}
