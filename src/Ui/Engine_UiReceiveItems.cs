using Godot;
using System;
using System.Linq;
using Peldelix.Models;

namespace Peldelix.Ui;

/// <summary>
/// The received-item card: an authored front group (title, name and icon) and an authored back
/// group whose text scrolls inside a clip window. Both groups are cloned from the pattern book.
/// </summary>
public partial class Engine_UiReceiveItems : Node3D, IUiSurfaceView
{
    private const uint BoxId = 8;

    public static string Presentation => Engine_UiTemplates.BoxPresentation(BoxId, "receiveitemsscreen");
    public static string FrontName => Engine_UiTemplates.BoxUnit(BoxId, 0, "Foreground");
    public static string BackName  => Engine_UiTemplates.BoxUnit(BoxId, 1, "CardBack");

    private Node3D _front, _back;
    private ShaderMaterial _iconMaterial;
    private uint _iconHash;

    public const int FlipToBackSlide = 3, FlipOutroSlide = 5, UnusableSlide = 2;
    /// <summary>Canvas units the back text travels per second at full stick.</summary>
    private const float ScrollUnitsPerSecond = 150f;
    private MeshInstance3D _backText;
    private Vector3 _backTextRest;
    private string _backShown;
    private float _scroll;
    /// <summary>Canvas units the back text travels per wheel notch.</summary>
    private const float WheelUnitsPerNotch = 30f;
    public static readonly string[] Prompts = ["Action", "Info", "Done"];
    /// <summary>The prompt a pointer hit names, by the input it stands for: the done/take prompt
    /// is Accept (DONE), the use prompt, shown only for a usable item, is Equip.</summary>
    public const string Accept = "Done", Flip = "Info", Equip = "Action";
    /// <summary>
    /// Null means the arrow has not been set yet, so the first SetLimit call always writes its
    /// opacity.
    /// </summary>
    private bool? _upLit, _downLit;
    private bool _backRestated;
    // The back text's clip window in this node's canvas units; ScrollBack scrolls the text inside it.
    public Rect2? BackClip { get; set; }


    public string LastReport { get; private set; } = string.Empty;
    public Engine_UiTheme Theme { get; set; }


    /// <summary>Whether both authored groups were cloned.</summary>
    public bool HasShippedArt { get; private set; }


    public string PromptAt(Vector2 at)
    {
        foreach (var group in new[] { _front, _back })
        {
            if (group is null || !group.Visible) continue;
            foreach (var name in Prompts)
            {
                var button = group.GetNodeOrNull<Node3D>($"{P("Buttons/Buttons/")}{name}");
                if (button is null || !button.IsVisibleInTree()) continue;
                // The front is checked before the back and hidden groups are skipped, so the first
                // hit wins.
                if (Engine_UiPointer.CanvasBounds(button) is { } rect && rect.HasPoint(at)) return name;
            }
        }
        // Null when the point is over no visible prompt.
        return null;
    }


    private static string P(string path) => Engine_UiTemplates.BoxPath(BoxId, path);

    public static Joins Resolve(Engine_UiScreen screen)
    {
        var front = Engine_UiStatedPanel.FindByName(screen.Roots, FrontName);
        var back  = Engine_UiStatedPanel.FindByName(screen.Roots, BackName);
        var nameAndIcon = Engine_UiStatedPanel.Child(front, P("NameAndIcon"));
        var title = Engine_UiStatedPanel.Child(nameAndIcon, P("Title"));
        var name  = Engine_UiStatedPanel.Child(nameAndIcon, P("Text"));
        var iconGraphic = Engine_UiStatedPanel.Child(nameAndIcon, P("IconGraphic"));
        var text = back is null ? null : Engine_UiStatedPanel.FindByName(back.Children, P("Text"));
        // The back text is optional; missing buttons, text or labels resolve to -1.
        if (front is null || back is null || title is null || name is null || iconGraphic is null) return null;
        var frontButtons = Engine_UiStatedPanel.Child(front, P("Buttons"));
        var backButtons  = Engine_UiStatedPanel.Child(back, P("Buttons"));
        var ownButtons   = Engine_UiStatedPanel.Child(frontButtons, P("Buttons"));
        var labels = new int[Prompts.Length];
        for (var i = 0; i < Prompts.Length; i++)
        {
            var prompt = Engine_UiStatedPanel.Child(ownButtons, Prompts[i]);
            // -1 when the prompt or its label is missing.
            labels[i] = Engine_UiStatedPanel.Child(prompt, Prompts[i])?.Ordinal ?? -1;
        }
        // Walks up to the topmost ancestor of the front.
        var root = front; while (root?.Parent is { } parent) root = parent;
        // The mask spans +/-50 local units on each axis, scaled by its own scale around its position.
        Rect2? clip = null;
        var mask = Engine_UiStatedPanel.FindByName(screen.Roots, P("Mask"));
        if (mask is not null)
        {
            // E.g. scale (2, 1.5) at (10, 20) gives half sizes 100 and 75, and the rect (-90, -55,
            // 200, 150).
            var halfW = 50f * Mathf.Abs(mask.ScaleX);
            var halfH = 50f * Mathf.Abs(mask.ScaleY);
            clip = new Rect2(mask.PositionX - halfW, mask.PositionY - halfH, 2 * halfW, 2 * halfH);
        }
        return new Joins
        {
            BackClip = clip,
            Root = root is null ? -1 : root.Ordinal, FrontButtons = frontButtons is null ? -1 : frontButtons.Ordinal,
            BackButtons = backButtons is null ? -1 : backButtons.Ordinal, Front = front.Ordinal, Back = back.Ordinal,
            Title = title.Ordinal, Name = name.Ordinal, Icon = iconGraphic.Ordinal,
            BackText = text is null ? -1 : text.Ordinal, Labels = labels,
        };
    }

    public sealed class Joins
    {
        public int Title = -1, Name = -1, BackText = -1, Icon = -1;
        public int Front = -1, Back = -1, Root = -1, FrontButtons = -1, BackButtons = -1;
        public Rect2? BackClip;
        public int[] Labels = [-1, -1, -1];
    }

    public static Engine_UiReceiveItems FromPatternBook(Engine_UiTheme book, string name = "ReceiveItems")
    {
        var root = new Engine_UiReceiveItems { Name = name, Visible = false, Theme = book };
        if (book is null) { root.LastReport = "no pattern book — the card has no art"; return root; }
        var count = 0;
        foreach (var (groupName, side) in new[] { (FrontName, 0), (BackName, 1) })
        {
            var node = book.ArtSourceNode(groupName, 0);
            var clone = book.Art(groupName, 0, keepAuthoredBasis: true, ownMaterials: false);
            if (node is null || clone is null) continue;
            clone.Transform = Engine_UiTheme.CanvasTransform(node);
            Engine_UiStatedPanel.CoverWindow(clone, groupName);
            root.AddChild(clone);
            if (side == 0) root._front = clone; else { root._back = clone; clone.Visible = false; }
            count++;
        }
        // The icon's material is shared with other cards, so this card takes its own copy
        // before any icon texture is set on it.
        var icon = root._front?.GetNodeOrNull<MeshInstance3D>(P("NameAndIcon/IconGraphic"));
        if (icon?.MaterialOverride is ShaderMaterial own)
        {
            root._iconMaterial = Engine_MaterialCopy.Shallow(own);
            icon.MaterialOverride = root._iconMaterial;
        }
        // True only when both front and back were cloned.
        root.HasShippedArt = count == 2;
        root.LastReport = $"{count}/2 authored groups cloned{(root._iconMaterial is null ? ", icon material NOT owned" : string.Empty)}";
        return root;
    }

    /// <summary>Writes the title, name, back text, icon and prompt labels, and shows the front or
    /// the back.</summary>
    public void ShowStated(string title, string name, string backText, uint iconHash, Texture2D icon, bool up, bool reverse, bool usable, string[] labels)
    {
        // Without a front or a theme nothing changes, including visibility.
        if (_front is null || Theme is null) { LastReport = "no art — not standing in"; return; }
        if (_front.GetNodeOrNull<MeshInstance3D>(P("NameAndIcon/Title")) is { } titleMesh) LastReport = Theme.SetMeshText(titleMesh, title ?? string.Empty);
        if (_front.GetNodeOrNull<MeshInstance3D>(P("NameAndIcon/Text")) is { } nameMesh) Theme.SetMeshText(nameMesh, name ?? string.Empty);
        if (_back is not null && FindMesh(_back, "Text") is { } bt)
        {
            // The scroll position is kept while the same text stays on the shown back.
            if (!ReferenceEquals(_backText, bt) || backText != _backShown || !reverse)
            {
                // The old mesh is put back at its rest position before a new rest is taken from
                // the current one.
                if (_backText is not null && GodotObject.IsInstanceValid(_backText) && _scroll != 0f) _backText.Position = _backTextRest;
                _backText = bt;
                _backTextRest = bt.Position;
                _backShown = backText;
                _scroll = 0f;
            }
            Theme.SetMeshText(bt, backText ?? string.Empty);
            bt.Visible = true;
            // GlobalTransform is only read while inside the tree.
            if (bt.MaterialOverride is ShaderMaterial mat && IsInsideTree())
            {
                // The shader takes world-space bounds; +/-1e9 says unclipped when windowed off.
                var clip = new Vector4(-1e9f, -1e9f, 1e9f, 1e9f);
                if (BackClip is { } r)
                {
                    // Both clip corners go to world space, and min/max keep the bounds ordered
                    // even if the transform flips an axis.
                    var raw = GlobalTransform * new Vector3(r.Position.X, r.Position.Y, 0);
                    var opp = GlobalTransform * new Vector3(r.End.X, r.End.Y, 0);
                    clip = new Vector4(Mathf.Min(raw.X, opp.X), Mathf.Min(raw.Y, opp.Y), Mathf.Max(raw.X, opp.X), Mathf.Max(raw.Y, opp.Y));
                }
                mat.SetShaderParameter("clip_rect", clip);
                mat.SetShaderParameter("opacity", 1f);
                var state = $"{backText?.Length ?? -1}|{clip}|{bt.GlobalPosition}";
                // Logs only while the back is shown, and only when length, clip or position
                // change.
                if (reverse && state != _backSaid)
                {
                    _backSaid = state;
                    GD.Print($"[game-ui] received-item card back: {backText?.Length ?? -1} char(s), " +
                        $"text at {bt.GlobalPosition}, box {bt.GetAabb().Size}, " +
                        $"clip {clip}, in tree visible {bt.IsVisibleInTree()}");
                }
            }
        }
        // The texture is set only when the hash changes, and only on this card's own material
        // copy.
        if (icon is not null && iconHash != _iconHash && _iconMaterial is not null)
        {
            _iconHash = iconHash;
            _iconMaterial.SetShaderParameter("diffuse_tex", icon);
        }
        foreach (var group in new[] { _front, _back })
        {
            if (group is null) continue;
            // Labels shorter than Prompts leave the remaining prompts with their authored text.
            for (var i = 0; i < Prompts.Length && i < labels.Length; i++)
            {
                if (group.GetNodeOrNull<Node3D>(P("Buttons/Buttons/") + Prompts[i]) is not { } prompt) continue;
                // The first prompt is shown only when the item is usable.
                if (i == 0) prompt.Visible = usable;
                // A non-empty label replaces the prompt's authored text.
                if (!string.IsNullOrEmpty(labels[i]) && prompt.GetNodeOrNull<MeshInstance3D>(Prompts[i]) is { } lm)
                    Theme.SetMeshText(lm, labels[i]);
            }
        }
        // Front and back are never shown together, and neither is shown when up is false.
        _front.Visible = up && !reverse;
        if (_back is not null)
        {
            _back.Visible = up && reverse;
            // Runs once per card, on the first call that reaches a back.
            if (!_backRestated)
            {
                _backRestated = true;
                Engine_UiSceneBuilder.OwnSubtreeMaterials(_back);
                Engine_UiSceneBuilder.RestateOpacity(_back, 1f);
            }
            if (_back.GetNodeOrNull<Node3D>(P("PaperBackground")) is { } bg) bg.Visible = true;
        }
        Visible = up;
    }

    /// <summary>
    /// -1 matches no clamped range, so the first overflowing range always restates opacity and
    /// logs.
    /// </summary>
    private float _scrollRange = -1f;
    private string _backSaid = string.Empty;

    /// <summary>Scrolls the back text by the stick over the frame time plus any wheel notches,
    /// within the text's overflow of the clip window, and updates the scrollbar.</summary>
    public void ScrollBack(float stick, double delta, int wheelNotches = 0)
    {
        if (_back is null || !_back.Visible || _backText is not { } text || !GodotObject.IsInstanceValid(text) || !IsInsideTree()) return;
        if (BackClip is not { } clip) return;
        // Only the text's travel matters: its extent in this node's own units beyond the
        // top of the clip window.
        var range = 0f;
        var scale = 1f;
        if (text.Mesh is not null && text.GetParent() as Node3D is { } holder)
        {
            var toLocal = GlobalTransform.AffineInverse() * holder.GlobalTransform;
            // The 1e-4 floor keeps the division in the next position update finite when the holder
            // has no Y scale.
            scale = Mathf.Max(1e-4f, toLocal.Basis.Y.Length());
            // GetAabb().Position.Y is the mesh box's minimum Y, scaled into this node's units from
            // the text's rest position.
            var top = (toLocal * _backTextRest).Y + text.GetAabb().Position.Y * scale;
            // Range is how far that edge sits below the clip window's minimum Y, and zero when the
            // text already fits.
            range = Mathf.Max(0f, clip.Position.Y - top);
        }
        // Positive stick lowers the scroll and each wheel notch raises it, clamped to 0..range;
        // e.g. stick 1 over 0.1 s takes off 15 units and 2 notches add 60.
        _scroll = Mathf.Clamp(_scroll - stick * ScrollUnitsPerSecond * (float)delta + wheelNotches * WheelUnitsPerNotch, 0f, range);
        // _scroll is in this node's units and the text moves in its holder's units, so it is
        // divided by the holder's scale; with scale 2, a scroll of 30 moves the text up 15.
        text.Position = _backTextRest + Vector3.Up * (_scroll / scale);
        // The scrollbar group is hidden when there is nothing to scroll.
        if (_back.GetNodeOrNull<Node3D>(P("Group")) is not { } group) return;
        var overflow = range > 1f;
        group.Visible = overflow;
        // Storing a range that does not overflow means a later overflowing range differs from it,
        // so the group's opacity is set again.
        if (!overflow) { _scrollRange = range; return; }
        if (!Mathf.IsEqualApprox(range, _scrollRange))
        {
            _scrollRange = range;
            Engine_UiSceneBuilder.RestateOpacity(group, 1f);
            GD.Print($"[game-ui] received-item card back scrolls {range:0} canvas unit(s)");
        }
        // Range is above 1 here, so this cannot divide by zero and at stays within 0..1.
        var at = _scroll / range;
        var up = group.GetNodeOrNull<Node3D>(P("Scrollbar/UpArrow"));
        var down = group.GetNodeOrNull<Node3D>(P("Scrollbar/DownArrow"));
        if (up is null || down is null) return;
        // Each arrow dims at its own end, with a 1% margin so rounding near the ends still counts
        // as reached.
        SetLimit(up, at > 0.01f, ref _upLit);
        SetLimit(down, at < 0.99f, ref _downLit);
        // The slider sits between the arrows in proportion to the scroll position.
        if (group.GetNodeOrNull<Node3D>(P("Scrollbar/Icon")) is { } icon)
        {
            var p = icon.Position; icon.Position = new Vector3(p.X, Mathf.Lerp(up.Position.Y, down.Position.Y, at), p.Z);
        }
    }

    /// <summary>
    /// Opacity is only restated when the lit state changes from the cached one.
    /// </summary>
    private static void SetLimit(Node3D arrow, bool lit, ref bool? was) { if (was == lit) return; was = lit; Engine_UiSceneBuilder.RestateOpacity(arrow, lit ? 1f : 0.35f); }

    private static MeshInstance3D FindMesh(Node node, string name)
    {
        if (node is MeshInstance3D m && node.Name == name) return m;
        // Depth-first search that checks the node itself first and returns the first match in
        // child order.
        foreach (var child in node.GetChildren()) if (FindMesh(child, name) is { } found) return found;
        return null;
    }
}
