/*
 * Shows a small on-screen prompt that pairs a button icon with a text label, placed next to an
 * anchor node. It reports when the left pointer button is pressed inside it. SetState builds the
 * child meshes the first time it is called and repaints only when the theme, button, text or page
 * flag changes. Clicked tests the pointer against the prompt's canvas bounds.
 */
using System;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class Engine_UiRowActionPrompt : Node3D
{
    private Engine_UiTheme _theme;
    private MeshInstance3D _label;
    private MeshInstance3D _button;
    private string _buttonName = string.Empty, _text = string.Empty;
    private bool _onPage;
    /// <summary>
    /// The offset is either below the anchor or to its left, always 60 in front on Z.
    /// </summary>
    public static Vector3 AnchorOffset(bool below) => below ? new(0, -40, 60) : new(-120, 0, 60);
    /// <summary>
    /// X and Y of the offset are scaled by the anchor's basis scale, and Z is not. For example,
    /// below with an anchor scale of 2 gives an offset of (0, -80, 60).
    /// </summary>
    public void PlaceAt(Node3D anchor, bool below)
    {
        Transform3D t = anchor.GlobalTransform;
        Vector3 s = t.Basis.Scale;
        Vector3 o = AnchorOffset(below);
        GlobalPosition = t.Origin + new Vector3(o.X * s.X, o.Y * s.Y, o.Z);
        Scale = new(s.X, s.Y, 1);
    }
    public void SetState(Engine_UiTheme theme, string button, string text, bool onPage)
    {
        // The label and button are created together once, so a null label means neither child
        // exists yet.
        if (_label == null)
        {
            _label = theme.Label(string.Empty, 18, Colors.White);
            _label.Name = "Text";
            _label.Position = new(-24, 1, 0);
            AddChild(_label);
            _button = new MeshInstance3D { Name = "Button", Mesh = new QuadMesh { Size = new(40, 40) }, Position = new(1, -1, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(_button);
        }
        // Repainting is skipped when nothing changed, including the theme instance, which is
        // compared by reference.
        if (!ReferenceEquals(_theme, theme) || _buttonName != button || _text != text || _onPage != onPage)
        {
            _theme = theme; _buttonName = button; _text = text; _onPage = onPage;
            // The icon comes from the markup tag named after the lowercased button plus "_img". If
            // the tag or texture is not found, the button keeps whatever material it had before.
            if (Engine_UiTextMarkup.Find(button.ToLowerInvariant() + "_img") is var tag && tag.HasValue && theme.Textures?.Invoke(tag.Value.Texture + ".tex") is { } texture)
                _button.MaterialOverride = Engine_UiTheme.IconMaterial(texture, 1);
            theme.Paint(_label, text, 18, onPage ? new(.18f, .16f, .12f) : new(.96f, .9f, .75f));
        }
        Visible = true;
    }
    public bool Clicked()
    {
        // The hit area is the prompt's canvas bounds grown by 8. The result is whatever TakeLeft
        // returns, so the press is consumed only on a hit.
        if (!Engine_UiPointer.LeftPressed || Engine_UiPointer.Canvas is not { } p || _label == null || Engine_UiPointer.CanvasBounds(this) is not { } r || !r.Grow(8).HasPoint(p)) return false;
        return Engine_UiPointer.TakeLeft();
    }
}
