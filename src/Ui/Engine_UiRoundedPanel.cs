namespace Peldelix.Ui;

using Godot;

/// <summary>
/// One anti-aliased panel - a quad the panel shader paints analytically: fill, edge border and
/// corner radius. Parented under the node it backs, so it inherits that node's position.
/// </summary>
public partial class Engine_UiRoundedPanel : MeshInstance3D
{
    public const float PaddingX = 18f;

    public const float PaddingY = 9f;

    public const float HudCornerRadius = 12f;

    private static readonly Shader PanelShader = GD.Load<Shader>(
        "res://src/Engine/ui/ui_panel.gdshader");

    /// <summary>Cached shader-parameter names, so no call creates a fresh StringName.</summary>
    private static readonly StringName FillName = "fill";

    private static readonly StringName BorderName = "border";

    private static readonly StringName BorderWidthName = "border_width";

    private static readonly StringName RadiusName = "radius";

    private static readonly StringName SizeName = "size";

    private static readonly StringName OpacityName = "opacity";

    private readonly ShaderMaterial _material = new() { Shader = PanelShader };

    private readonly QuadMesh _quad = new();

    /// <summary>
    /// The opacity last pushed to the shader. NaN before any push, so the first
    /// <see cref="Fit"/> always writes its opacity.
    /// </summary>
    private float _opacity = float.NaN;

    public Engine_UiRoundedPanel()
    {
        // The material is an override on this instance, so each panel keeps its own shader
        // parameters.
        Mesh = _quad;
        MaterialOverride = _material;
        // Hidden until the first Fit gives it a size and position.
        Visible = false;
    }

    /// <summary>Set the fill, the border colour and the border width.</summary>
    public void Style(Color fill, Color border, float borderWidth)
    {
        _material.SetShaderParameter(FillName, fill);
        _material.SetShaderParameter(BorderName, border);
        _material.SetShaderParameter(BorderWidthName, borderWidth);
    }

    /// <summary>
    /// Set the corner radius, in the panel's OWN local units - the same units <see cref="Fit"/>
    /// derives its size in.
    /// </summary>
    public void Corner(float radius) => _material.SetShaderParameter(RadiusName, radius);

    /// <summary>
    /// Size the quad to the padded rect (in PARENT space) and centre it on that rect at depth
    /// <paramref name="z"/>. The size goes to the shader with each resize; the opacity is
    /// written only when it changes.
    /// </summary>
    public void Fit(Rect2 rect, float z, float opacity = 1f)
    {
        // Padding goes on both sides. Example: a 100×20 rect gives a 136×38 quad.
        Vector2 size = rect.Size + new Vector2(2f * PaddingX, 2f * PaddingY);

        // The shader needs the quad's size to draw the corners and border. Both are written
        // together, and only when the size changes.
        if (_quad.Size != size)
        {
            _quad.Size = size;
            _material.SetShaderParameter(SizeName, size);
        }

        // NaN compares unequal to every float, so the first call always writes.
        if (_opacity != opacity)
        {
            _opacity = opacity;
            _material.SetShaderParameter(OpacityName, opacity);
        }

        // The quad is centred on its local origin, so placing it at the rect's centre makes the
        // padding spread evenly around the rect.
        Vector3 position = new(
            rect.Position.X + (rect.Size.X * 0.5f),
            rect.Position.Y + (rect.Size.Y * 0.5f),
            z);

        if (Position != position)
        {
            Position = position;
        }

        Visible = true;
    }
}
