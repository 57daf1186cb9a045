using Godot;

namespace Peldelix.Ui;

// The scrolling paper of the menu's dialogs: a text that fits keeps the authored paper; a longer one grows
// the paper's middle cells up to what the viewport holds, and whatever still overflows scrolls inside a
// clipped window, driven by the wheel, the stick and a scrollbar mounted beside the page.
public sealed class Engine_UiPaperBox
{
    // The scrollbar's inset from the paper's right edge, and the arrows' inset inside the text window.
    private const float BarInset = 22f;
    private const float ArrowInset = 10f;

    private readonly Godot.Node3D _view;
    private readonly Godot.Node3D _paperbox;
    private readonly Godot.Vector3 _paperboxScale;
    private readonly float _unitsPerLocal;
    private readonly float _authoredPaper;
    private readonly float _centreY;
    private readonly float _left;
    private readonly float _right;
    private readonly (Godot.Node3D Left, Godot.Node3D Middle, Godot.Node3D Right)[] _rows;
    private readonly Godot.Vector3[] _rowRest; // left, middle, right per row
    private readonly Godot.Node3D[] _prompts;
    private readonly Godot.Vector3[] _promptRest;
    private float _belowText; // the room the prompts take below the text
    private Godot.MeshInstance3D _text;
    private Godot.Vector3 _textRest;
    private float _textBase; // the scrolled column's start: reuse, turns and scrolls move from here
    private bool _relaid; // the text overran its window and the paper grew around it
    private Engine_UiHostBoxLayout.Fit _fit;
    private float _windowTop;
    private float _windowBottom;
    private Godot.Node3D _bar; // the scrollbar mounted beside the page
    private Godot.Node3D _up;
    private Godot.Node3D _down;
    private Godot.Node3D _thumb;
    private bool _drag;

    // The theme art the scrollbar is built from.
    public Engine_UiTheme BarArt { get; set; }

    public bool Scrollable => _scroll.Scrollable;

    // A one-line summary of the last layout.
    public string Report { get; private set; } = string.Empty;

    private readonly Engine_UiScrollRegion _scroll = new();
    private float _topPad = -1f; // the text's authored headroom, measured from its authored origin
    private float _parentScaleY = 1f;
    private string _key = string.Empty;

    private Engine_UiPaperBox(Godot.Node3D view, Godot.Node3D paperbox,
        (Godot.Node3D Left, Godot.Node3D Middle, Godot.Node3D Right)[] rows, Godot.Node3D[] prompts)
    {
        _view = view;
        _paperbox = paperbox;
        _paperboxScale = paperbox.Scale;
        _rows = rows;
        // Each row takes three slots: i*3 for left, i*3+1 for middle and i*3+2 for right. A row
        // without a middle stores Zero in its middle slot.
        _rowRest = new Godot.Vector3[rows.Length * 3];
        for (var i = 0; i < rows.Length; i++)
        {
            _rowRest[i * 3] = rows[i].Left.Position;
            _rowRest[i * 3 + 1] = rows[i].Middle?.Position ?? Godot.Vector3.Zero;
            _rowRest[i * 3 + 2] = rows[i].Right.Position;
        }
        _prompts = prompts;
        _promptRest = new Godot.Vector3[prompts.Length];
        for (var i = 0; i < prompts.Length; i++) _promptRest[i] = prompts[i].Position;

        var paperboxInView = RelativeTo(paperbox);
        // This is the view units per paperbox-local unit along local X. Example: with a view-frame
        // X scale of 2, the authored paper is 51.2 * 2 = 102.4.
        _unitsPerLocal = paperboxInView.Basis.X.Length();
        _authoredPaper = 51.2f * _unitsPerLocal;
        _centreY = (paperboxInView * Vector3.Zero).Y;
        var bottom = paperboxInView * new Vector3(0f, -63.8f, 0f);
        var top = paperboxInView * new Vector3(0f, 13f, 0f);
        // Min and Max keep _left at or below _right even under a mirrored or rotated transform.
        _left = Mathf.Min(bottom.X, top.X);
        _right = Mathf.Max(bottom.X, top.X);
    }

    public static Engine_UiPaperBox For(Godot.Node3D view, Godot.Node3D paperRoot, params Godot.Node3D[] prompts)
    {
        // Any missing paperbox, row container, left cell or right cell gives no box at all.
        if (paperRoot is null || Engine_UiTheme.FindByName(paperRoot, "paperbox") is not Godot.Node3D paperbox) return null;
        var rows = new System.Collections.Generic.List<(Godot.Node3D Left, Godot.Node3D Middle, Godot.Node3D Right)>();
        // Rows run top, topmiddle, bottommiddle, bottom. The bottom row reuses the topleft and
        // topright cell names.
        foreach (var (side, left, right) in new[] { ("top", "topleft", "topright"),
            ("topmiddle", "left", "right"), ("bottommiddle", "left", "right"),
            ("bottom", "topleft", "topright") })
        {
            if (paperbox.GetNodeOrNull<Godot.Node3D>(side) is not { } container
                || container.GetNodeOrNull<Godot.Node3D>(left) is not { } leftCell
                || container.GetNodeOrNull<Godot.Node3D>(right) is not { } rightCell) return null;
            // A middle counts only as a MeshInstance3D that has a mesh. Otherwise the row is
            // stored without one.
            var middle = container.GetNodeOrNull<Godot.MeshInstance3D>("middle") is { Mesh: not null } mesh ? mesh : null;
            rows.Add((leftCell, middle, rightCell));
        }
        var promptList = new System.Collections.Generic.List<Godot.Node3D>();
        // Null prompts are dropped, so the prompt arrays hold only real nodes.
        foreach (var prompt in prompts)
            if (prompt is not null) promptList.Add(prompt);
        return new Engine_UiPaperBox(view, paperbox, rows.ToArray(), promptList.ToArray());
    }

    // The text the page baked (reuse included): restore the authored origin, measure the headroom once, then
    // fit — or grow the paper and stand it back down. key changes rewind an advanced page.
    public void Layout(Godot.MeshInstance3D text, string key)
    {
        // Switching to another text mesh first returns the old one to its rest position and
        // unclips it, then records the new mesh's rest position.
        if (!ReferenceEquals(_text, text)) { RestoreText(); _text = text; _textRest = text.Position; }
        text.Position = _textRest; // measure the text where it sits, not where a stale scroll left it
        Measure(text);
        // An unchanged key keeps the scroll position across relayouts. A new key starts again from
        // the top.
        if (key != _key) { _key = key; _scroll.Rewind(); }

        var natural = text.Mesh is null ? 0f : text.GetAabb().Size.Y;
        // The text's extent is measured in the view's frame, where the fit works.
        var parent = text.GetParent() as Godot.Node3D;
        var toView = parent is null ? Transform3D.Identity : RelativeTo(parent);
        // The floor keeps the later divisions by _parentScaleY finite.
        _parentScaleY = Mathf.Max(0.0001f, toView.Basis.Y.Length());
        // This is the text's upper edge in the view's Y, and topWorld is its lower edge. Example:
        // parent origin 100, rest Y 10, End.Y 2, scale 0.5 gives 100 + 12 * 0.5 = 106. A height of
        // 40 puts the lower edge at 106 - 20 = 86.
        var originWorld = toView.Origin.Y + (_textRest.Y + (text.Mesh is null ? 0f : text.GetAabb().End.Y)) * _parentScaleY;
        var topWorld = originWorld - natural * _parentScaleY;
        natural *= _parentScaleY;
        var authored = new Engine_UiHostBoxLayout.Fit(_authoredPaper, _authoredPaper - _topPad - _belowText, 0f);
        var windowTop = Engine_UiHostBoxLayout.WindowTop(authored, _centreY, _topPad);
        var windowBottom = Engine_UiHostBoxLayout.WindowBottom(authored, _centreY, _topPad);
        // The half-unit slack keeps a text that exactly fills the authored window from being
        // relaid over rounding.
        _relaid = originWorld > windowTop + 0.5f || topWorld < windowBottom - 0.5f;
        // Without a visible canvas taller than one unit, a 720-unit viewport is assumed.
        var viewport = Engine_UiPointer.VisibleCanvas is { } canvas && Mathf.Abs(canvas.Size.Y) > 1f
            ? Mathf.Abs(canvas.Size.Y) : 720f;
        _fit = _relaid
            ? Engine_UiHostBoxLayout.For(natural, _authoredPaper,
                Engine_UiHostBoxLayout.MaxPaper(viewport, _centreY), _topPad, _belowText)
            : authored;
        _windowTop = Engine_UiHostBoxLayout.WindowTop(_fit, _centreY, _topPad);
        _windowBottom = Engine_UiHostBoxLayout.WindowBottom(_fit, _centreY, _topPad);
        Resize(_fit.PaperHeight);
        // The prompts ride up with the grown paper.
        var promptShift = Engine_UiHostBoxLayout.PromptShift(_fit, _authoredPaper);
        for (var i = 0; i < _prompts.Length; i++)
            _prompts[i].Position = _promptRest[i] + new Godot.Vector3(0f, promptShift, 0f);
        // When relaid, this solves parent origin + (base + End.Y) * scale = windowTop, so the
        // text's upper edge starts at the window's top.
        _textBase = _relaid ? (_windowTop - toView.Origin.Y) / _parentScaleY
            - (text.Mesh is null ? 0f : text.GetAabb().End.Y) : _textRest.Y;
        // A zero step reapplies the current scroll, clip and scrollbar for the new layout.
        Scroll(0f, 0, 0.0);
        Report = _relaid
            ? $"paper {_fit.PaperHeight:0} of max {Engine_UiHostBoxLayout.MaxPaper(viewport, _centreY):0} (text {natural:0}, window {_fit.TextWindow:0}, scrolls {_fit.ScrollRange:0})"
            : $"paper authored (text {natural:0} fits)";
    }

    // One scroll step: the stick when held, else the direction (negative up); the text then follows the
    // region's filtered position.
    public void Scroll(float stick, int direction, double delta)
    {
        // A nonzero stick overrides the direction, and the direction's sign is flipped.
        float step = stick != 0f ? stick : -direction;
        float position = _scroll.Step(step, delta, _fit.ScrollRange);
        if (_text is not null && GodotObject.IsInstanceValid(_text))
        {
            // The scroll position is in view units and is divided back into the parent's local
            // units.
            _text.Position = new Godot.Vector3(_textRest.X, _textBase + position / _parentScaleY, _textRest.Z);
            Clip(_text);
        }
        PlaceBar();
    }

    // The thumb's fraction (1 top .. 0 bottom) at a canvas point over the scrollbar column, or null off it;
    // anyHeight lets a drag follow the pointer past the arrows.
    public System.Nullable<float> ScrollBarAt(Vector2 at, bool anyHeight = false)
    {
        // There is no answer until the bar is built, visible and in the tree with its arrows and
        // thumb found.
        if (!Scrollable || _bar is not { Visible: true } || _up is null || _down is null || _thumb is null
            || !_bar.IsInsideTree()) return null;
        var upY = _up.GlobalPosition.Y;
        var downY = _down.GlobalPosition.Y;
        // The column is hit within 20 units of the thumb horizontally, and within the arrows
        // padded by ArrowInset vertically.
        if (!anyHeight && (Mathf.Abs(at.X - _thumb.GlobalPosition.X) > 20f
            || at.Y > upY + ArrowInset || at.Y < downY - ArrowInset)) return null;
        var span = upY - downY;
        // Example: up arrow at 100, down arrow at 20, pointer at 40 gives (100 - 40) / 80 = 0.75.
        // A zero or inverted span gives 0.
        return span <= 0f ? 0f : Mathf.Clamp((upY - at.Y) / span, 0f, 1f);
    }

    public bool Press(Vector2 at)
    {
        // A press off the scrollbar returns false and leaves the click unhandled here.
        if (ScrollBarAt(at) is not { } fraction) return false;
        _drag = true;
        _scroll.ScrollTo(fraction);
        return true;
    }

    // Each frame: a held drag follows the mouse; a wheel over the scrollbar or the dialog scrolls the page.
    public void Pointer()
    {
        // Losing the canvas point ends any drag.
        if (Engine_UiPointer.Canvas is not { } at) { _drag = false; return; }
        if (_drag)
        {
            if (Input.IsMouseButtonPressed(MouseButton.Left))
            { _scroll.ScrollTo(ScrollBarAt(at, anyHeight: true) ?? 0f); return; }
            _drag = false;
        }
        // Wheel ticks are taken only over the bar or the dialog. Otherwise they stay in WheelSteps
        // for HandLeftoversToPad.
        if (Scrollable && Engine_UiPointer.WheelSteps != 0
            && (ScrollBarAt(at) is not null
                || Engine_UiPointer.CanvasBounds(_view) is { } bounds && bounds.HasPoint(at)))
            _scroll.AddWheel(Engine_UiPointer.TakeWheel());
    }

    // Back to the authored page: paper size, prompts and text restored, the bar hidden, the scroll reset.
    public void Release()
    {
        // Nothing was laid out, so releasing again does nothing.
        if (_text is null && _fit.PaperHeight <= 0f) return;
        RestoreText();
        Resize(_authoredPaper);
        for (var i = 0; i < _prompts.Length; i++) _prompts[i].Position = _promptRest[i];
        if (_bar is not null && GodotObject.IsInstanceValid(_bar)) _bar.Visible = false;
        _scroll.Reset();
        _fit = default;
        // Clearing the key makes the next Layout rewind the scroll whatever key it brings.
        _key = string.Empty;
        _drag = false;
    }

    private void RestoreText()
    {
        if (_text is not null && GodotObject.IsInstanceValid(_text))
        {
            _text.Position = _textRest;
            Unclip(_text);
        }
        _text = null;
    }

    // The authored headroom above the text and the prompts' room below it, measured once.
    private void Measure(Godot.MeshInstance3D text)
    {
        // The headroom and prompt room are measured only once per box, from the first text laid
        // out. -1 marks them unmeasured.
        if (_topPad >= 0f) return;
        var tops = _centreY + _authoredPaper * 0.5f;
        var bottoms = _centreY - _authoredPaper * 0.5f;
        // Valign 0 adds nothing, 2 adds the full box height, and anything else adds half. With no
        // metadata the valign is 1 and the box is zero, so the offset is 0.
        var valign = text.HasMeta("text_valign") ? (int)text.GetMeta("text_valign", default) : 1;
        var box = text.HasMeta("text_box") ? (Godot.Vector2)text.GetMeta("text_box", default) : Godot.Vector2.Zero;
        var offset = valign == 0 ? 0f : valign == 2 ? box.Y : box.Y * 0.5f;
        var parent = text.GetParent() as Godot.Node3D;
        var topWorldY = ((parent is null ? Transform3D.Identity : RelativeTo(parent))
            * new Godot.Vector3(_textRest.X, _textRest.Y + offset, _textRest.Z)).Y;
        // The headroom is held between 16 and half the authored paper. Example: a 102.4 paper caps
        // it at 51.2.
        _topPad = Mathf.Clamp(tops - topWorldY, 16f, _authoredPaper * 0.5f);
        // The gap below holds against the highest-reaching prompt.
        var promptTop = float.MinValue;
        void Top(Node node)
        {
            if (node is MeshInstance3D mesh && mesh.Mesh is not null) promptTop = Mathf.Max(promptTop, (RelativeTo(mesh) * mesh.GetAabb()).End.Y);
            for (int i = 0, n = node.GetChildCount(); i < n; i++) Top(node.GetChild(i));
        }
        foreach (var prompt in _prompts) Top(prompt);
        // A prompt reaching above the paper's bottom reserves that distance plus 8, up to half the
        // paper. With no such prompt, or no prompts at all, a quarter of the paper is reserved.
        _belowText = promptTop > bottoms ? Mathf.Min(promptTop - bottoms + 8f, _authoredPaper * 0.5f) : _authoredPaper * 0.25f;
    }

    // The paper's height: the rows' middle cells stretch between their ends; a paper without middles scales whole.
    private void Resize(float paperHeight)
    {
        var middleLocal = Engine_UiHostBoxLayout.MiddleLocal(paperHeight, _unitsPerLocal);
        var grow = middleLocal > 0.01f;
        var threePiece = true;
        foreach (var (_, middle, _) in _rows) threePiece &= middle is not null;
        // If any row lacks a middle, the whole paperbox scales along local X instead. Example:
        // 153.6 / 102.4 gives a 1.5 stretch.
        if (!threePiece)
        {
            var ratio = paperHeight / _authoredPaper;
            Engine_UiSceneBuilder.SetLiveScale(_paperbox, new Godot.Vector3(_paperboxScale.X * ratio, _paperboxScale.Y, _paperboxScale.Z));
            return;
        }
        // Each end moves out by half the middle's length, so the ends stay centred on their rest
        // positions.
        var delta = middleLocal * 0.5f;
        for (var i = 0; i < _rows.Length; i++)
        {
            var (left, middle, right) = _rows[i];
            left.Position = _rowRest[i * 3] - new Godot.Vector3(delta, 0f, 0f);
            right.Position = _rowRest[i * 3 + 2] + new Godot.Vector3(delta, 0f, 0f);
            if (middle is null) continue;
            middle.Visible = grow;
            if (!grow)
            {
                middle.Position = _rowRest[i * 3 + 1];
            }
            else
            {
                var transform = middle.Transform;
                var scale = transform.Basis.Scale;
                // Example: a middleLocal of 50 gives an X scale of 0.5.
                Engine_UiSceneBuilder.SetLiveScale(middle, new Godot.Vector3(middleLocal / 100f, scale.Y, scale.Z));
                // The middle keeps its rest X and only takes its current Y and Z.
                middle.Position = new Godot.Vector3(_rowRest[i * 3 + 1].X, middle.Position.Y, middle.Position.Z);
                Engine_UiSceneBuilder.FadeSubtree(middle, 1f);
            }
        }
    }

    private void Clip(Godot.MeshInstance3D text)
    {
        // A text that fits its window is never clipped.
        if (!_relaid) { Unclip(text); return; }
        if (!_view.IsInsideTree() || Engine_UiSceneBuilder.EnsureOwnedMaterial(text) is not { } material) return;
        // The window's bounds in layout space, with the menu layer's seat.
        var layout = Engine_UiSeats.LayoutTransform(_view);
        // The 1000-unit widening leaves the horizontal bounds open, so only the window's top and
        // bottom clip. Min and Max order the corners if the layout transform flips them.
        var bottomLeft = layout * new Godot.Vector3(_left - 1000f, _windowBottom, 0f);
        var topRight = layout * new Godot.Vector3(_right + 1000f, _windowTop, 0f);
        material.SetShaderParameter(ClipRectName, new Godot.Vector4(
            Mathf.Min(bottomLeft.X, topRight.X), Mathf.Min(bottomLeft.Y, topRight.Y),
            Mathf.Max(bottomLeft.X, topRight.X), Mathf.Max(bottomLeft.Y, topRight.Y)));
        material.SetShaderParameter(ClipSeatName, SeatOf(_view));
    }

    private static void Unclip(Godot.MeshInstance3D text)
    {
        if (Engine_UiSceneBuilder.EnsureOwnedMaterial(text) is not { } material) return;
        // This rectangle spans far beyond any layout, which turns the clip off.
        material.SetShaderParameter(ClipRectName, new Godot.Vector4(-1e9f, -1e9f, 1e9f, 1e9f));
    }

    // The menu layer's own scale and position.
    private static Godot.Vector4 SeatOf(Godot.Node3D node)
    {
        for (var parent = node.GetParent(); parent is not null; parent = parent.GetParent())
            if (parent is Godot.Node3D layer && layer.IsInGroup("peldelix_ui_menu_layer"))
                return new Godot.Vector4(layer.Scale.X, layer.Scale.Y, layer.Position.X, layer.Position.Y);
        // With no menu-layer ancestor the seat is identity: scale 1 and offset 0.
        return new Godot.Vector4(1f, 1f, 0f, 0f);
    }

    // The scrollbar beside the page: built once from the theme art, set at the paper's right edge at the
    // text's depth, its thumb following the scroll fraction and each arrow dimmed at its end.
    private void PlaceBar()
    {
        if (!Scrollable)
        {
            if (_bar is not null && GodotObject.IsInstanceValid(_bar)) _bar.Visible = false;
            return;
        }
        // The bar is rebuilt if it was freed. Without theme art no bar appears, and the scroll
        // still works.
        if (_bar is null || !GodotObject.IsInstanceValid(_bar))
        {
            if (BarArt?.Art("Scrollbar", 0, false, true) is not { } bar) return;
            bar.Name = "PaperScrollbar";
            _view.AddChild(bar);
            _bar = bar;
            _up = Engine_UiTheme.FindByName(bar, "UpArrow") as Godot.Node3D;
            _down = Engine_UiTheme.FindByName(bar, "DownArrow") as Godot.Node3D;
            _thumb = Engine_UiTheme.FindByName(bar, "Icon") as Godot.Node3D;
            Engine_UiSceneBuilder.RestateOpacity(bar, 1f);
            Engine_UiSceneBuilder.FadeSubtree(bar, 1f);
        }
        // The bar takes the text's depth in the view, or 0 with no live parented text.
        var depth = _text is not null && GodotObject.IsInstanceValid(_text) && _text.GetParent() is Godot.Node3D parent
            ? (RelativeTo(parent) * _textRest).Z
            : 0f;
        _bar.Position = new Godot.Vector3(_right - BarInset, 0f, depth);
        _bar.Visible = true;
        if (_up is null || _down is null || _thumb is null) return;
        var top = _windowTop - ArrowInset;
        var bottom = _windowBottom + ArrowInset;
        _up.Position = new Godot.Vector3(0f, top, _up.Position.Z);
        _down.Position = new Godot.Vector3(0f, bottom, _down.Position.Z);
        var fraction = _scroll.Fraction;
        _thumb.Position = new Godot.Vector3(0f, Mathf.Lerp(top, bottom, fraction), _thumb.Position.Z);
        // An arrow dims to 0.35 at its own end: up near fraction 0, down near fraction 1.
        Engine_UiSceneBuilder.FadeSubtree(_up, fraction > 0.01f ? 1f : 0.35f);
        Engine_UiSceneBuilder.FadeSubtree(_down, fraction < 0.99f ? 1f : 0.35f);
    }

    // A node's transform in the view's frame: every Node3D step up to, not including, the view.
    private Godot.Transform3D RelativeTo(Godot.Node3D node)
    {
        var transform = Godot.Transform3D.Identity;
        // The walk stops at the view or at the first ancestor that isn't a Node3D. Each parent's
        // transform is applied over its child's.
        for (Godot.Node current = node; current is Godot.Node3D step && !ReferenceEquals(current, _view); current = current.GetParent())
            transform = step.Transform * transform;
        return transform;
    }

    private static readonly Godot.StringName ClipRectName = "clip_rect";
    private static readonly Godot.StringName ClipSeatName = "clip_seat";
}
