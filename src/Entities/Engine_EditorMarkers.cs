using Godot;

namespace Peldelix.Entities;

/// <summary>Marker-shape owner: defaults generic scene markers visible in the editor and hidden at runtime.</summary>
[Tool]
[GlobalClass]
public partial class Engine_EditorMarkers : Node3D
{
    /// <summary>Hides generic marker shapes during runtime while leaving them visible in the editor.</summary>
    public override void _Ready() => Visible = Engine.IsEditorHint();
}
