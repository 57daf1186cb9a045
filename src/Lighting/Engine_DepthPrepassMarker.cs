using System.Collections.Generic;
using Godot;

namespace Peldelix.Lighting;

/// <summary>
/// An opaque scene compatibility marker. When Godot's native depth path is active
/// this marker must remain absent.
/// </summary>
public static class Engine_DepthPrepassMarker
{
    private static readonly StringName NodeName = "DepthPrepassMarker";
    private const string ShaderPath = "res://src/Engine/Lighting/depth_prepass_marker.gdshader";
    private static bool _enabled = true;

    public static bool Enabled
    {
        get => _enabled;
        // Applies to markers already attached as well as to future ones.
        set { _enabled = value; SyncAttached(); }
    }

    public static bool ShouldEnableMarker(bool enabled, bool nativeDepthPrepassEnabled)
    {
        return enabled && !nativeDepthPrepassEnabled;
    }

    /// <summary>
    /// A missing setting reads as true, which keeps the marker absent.
    /// </summary>
    private static bool NativeDepthPrepassEnabled =>
        ProjectSettings.GetSetting("rendering/driver/depth_prepass/enable", true).AsBool();

    public static bool EffectiveVisible => ShouldEnableMarker(_enabled, NativeDepthPrepassEnabled);

    private static void SyncAttached()
    {
        var visible = EffectiveVisible;
        // Walks backwards so RemoveAt does not skip the next entry. Freed markers are dropped here
        // rather than touched.
        for (int i = AttachedMarkers.Count - 1; i >= 0; i--)
        {
            MeshInstance3D marker = AttachedMarkers[i];
            if (!GodotObject.IsInstanceValid(marker))
            {
                AttachedMarkers.RemoveAt(i);
                continue;
            }
            marker.Visible = visible;
        }
    }

    private static readonly List<MeshInstance3D> AttachedMarkers = [];

    public static void Attach(Node3D parent)
    {
        // Guard against double-attach, and stay absent while the native
        // depth prepass is enabled.
        if (NativeDepthPrepassEnabled || parent.HasNode(NodeName.ToString())) return;
        var shader = GD.Load<Shader>(ShaderPath);
        // Without the shader nothing is attached, so a later Attach can still try again.
        if (shader is null) return;
        // A tiny quad; in stereo XR it renders to every view, so it marks both eyes.
        var quad = new QuadMesh { Size = new Vector2(0.01f, 0.01f) };
        quad.SurfaceSetMaterial(0, new ShaderMaterial { Shader = shader });
        // Only the native prepass blocks attachment. A disabled marker is still attached but
        // hidden, so turning Enabled on later shows it. The bounds run from -1e6 to +1e6 on each
        // axis, so frustum culling keeps the quad anywhere inside that range.
        var marker = new MeshInstance3D
        {
            Name = NodeName,
            Mesh = quad,
            Visible = EffectiveVisible,
            // Must be the same render-layer set as the rest of the gameplay world,
            // so the marker is drawn in the viewport's opaque pass.
            Layers = 1048575,
            CustomAabb = new Aabb(new Vector3(-1e6f, -1e6f, -1e6f), new Vector3(2e6f, 2e6f, 2e6f)),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            IgnoreOcclusionCulling = true,
        };
        // Tracked so later Enabled changes reach this marker.
        AttachedMarkers.Add(marker);
        parent.AddChild(marker);
    }
}
