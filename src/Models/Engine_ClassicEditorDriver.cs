using Godot;
using Peldelix.Level;

namespace Peldelix.Models;

/// <summary>
/// The game path feeds the shaders and re-binds the materials from the host
/// frame. In the editor no host frame feed runs, so the classic materials
/// would render against empty registers and identity transforms. This node is
/// the editor's stand-in driver: it runs in edit mode (SetProcess(true) under
/// IsEditorHint), composes the frame and atmosphere through
/// Engine_ClassicEditorFrame, binds the live frame textures on the classic
/// materials once, and then drives the path instances every editor frame.
/// Outside the editor, or while Engine_ClassicMaterial.Active is false, the
/// node does nothing at all.
/// </summary>
[Tool]
public partial class Engine_ClassicEditorDriver : Node
{
    public const string NodeName = "ClassicEditorDriver";

    private bool _bound;

    /// <summary>
    /// _Process runs only in the editor; in a running game this node never pumps anything.
    /// </summary>
    public override void _Ready() => SetProcess(Engine.IsEditorHint());

    public override void _Process(double delta)
    {
        // The parent must be a Node3D. It is the level that the materials and the sky environment
        // are searched under.
        if (!Engine.IsEditorHint() || !Engine_ClassicMaterial.Active
            || GetParent() is not Node3D level)
            return;

        Camera3D cam = null;
        Engine_ClassicPath.Ensure(this);

        Engine_ClassicEditorFrame.Update(level);

        // Binding waits until Engine_ClassicShadows.Instance exists. _bound is set before the
        // loop, so the pass runs once even if it matches nothing, and materials added later are
        // not re-bound.
        if (!_bound && Engine_ClassicShadows.Instance != null)
        {
            _bound = true;
            int rebound = 0;
            foreach (Node child in level.FindChildren("*", "GeometryInstance3D"))
                rebound += Rebind((GeometryInstance3D)child);
            GD.Print($"[classic] editor: {rebound} material(s) re-bound to the live frame textures");
        }

        // A 1280x720 viewport is assumed whenever no camera viewport is available.
        Vector2 viewport = cam?.GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720);
        Engine_ClassicPath.Pump(this, cam, viewport);
    }

    private record struct RebindState(int count);

    /// <summary>
    /// Returns the number of matching materials. A material reached through several slots
    /// (override, surface override, mesh surface) is counted once per slot.
    /// </summary>
    private static int Rebind(GeometryInstance3D node)
    {
        var state = new RebindState();
        Bind(node.MaterialOverride, ref state);
        if (node is MeshInstance3D mi && mi.Mesh != null)
        {
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                Bind(mi.GetSurfaceOverrideMaterial(s), ref state);
                Bind(mi.Mesh.SurfaceGetMaterial(s), ref state);
            }
        }
        else if (node is MultiMeshInstance3D mmi && mmi.Multimesh?.Mesh is { } mesh)
            Bind(mesh.SurfaceGetMaterial(0), ref state);
        return state.count;
    }

    private static void Bind(Material material, ref RebindState state)
    {
        if (material is not ShaderMaterial sm) return;
        // Only shader materials tagged with the classic or the water meta are re-bound. All other
        // materials are left untouched.
        if (!sm.HasMeta(Engine_ClassicMaterial.ClassicMeta)
            && !sm.HasMeta(Peldelix.Level.Engine_ClassicWater.Meta)) return;
        Engine_ClassicMaterial.RebindShared(sm);
        state.count++;
    }
}
