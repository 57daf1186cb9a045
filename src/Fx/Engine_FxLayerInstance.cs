/*
 * Wraps one rendering-server 3D instance handle. Create builds it from a mesh and a scenario, sets
 * the layer mask, turns shadow casting off, and sets the cull margin, the optional material
 * override, the transform and the visibility. It returns null when either input handle is invalid.
 * The setters forward calls to the server with the stored handle. Free releases the handle and
 * resets it to default, so a second Free does nothing.
 */
using Godot;

namespace Peldelix.Fx;

/// A RenderingServer 3D instance.
public sealed class Engine_FxLayerInstance
{
    public Rid Rid { get; private set; }

    /// <summary>
    /// Private, so instances exist only through Create.
    /// </summary>
    private Engine_FxLayerInstance(Rid rid) => Rid = rid;

    public static Engine_FxLayerInstance Create(Rid mesh, Rid scenario, uint layers, float cullMargin,
        Transform3D transform, bool visible, Rid materialOverride = default)
    {
        // Nothing to draw with: no mesh, or no scenario to draw into.
        if (!mesh.IsValid || !scenario.IsValid) return null;

        var rid = RenderingServer.InstanceCreate2(mesh, scenario);
        RenderingServer.InstanceSetLayerMask(rid, layers);
        RenderingServer.InstanceGeometrySetCastShadowsSetting(rid,
            RenderingServer.ShadowCastingSetting.Off);
        RenderingServer.InstanceSetExtraVisibilityMargin(rid, cullMargin);
        if (materialOverride.IsValid)
            RenderingServer.InstanceGeometrySetMaterialOverride(rid, materialOverride);
        RenderingServer.InstanceSetTransform(rid, transform);
        RenderingServer.InstanceSetVisible(rid, visible);
        return new Engine_FxLayerInstance(rid);
    }

    public void SetTransform(Transform3D transform) =>
        RenderingServer.InstanceSetTransform(Rid, transform);

    public void SetVisible(bool visible) =>
        RenderingServer.InstanceSetVisible(Rid, visible);
    public void SetShaderParameter(StringName name, Variant value) =>
        RenderingServer.InstanceGeometrySetShaderParameter(Rid, name, value);

    public void Free()
    {
        var rid = Rid;
        // Reset to default after freeing, so the IsValid check here skips repeat frees.
        if (rid.IsValid) RenderingServer.FreeRid(Rid);
        Rid = default;
    }
}
