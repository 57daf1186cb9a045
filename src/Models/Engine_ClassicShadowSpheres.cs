/*
 * Each frame, Pump reads packed eight-float sphere records from the host bridge into _raw and
 * interpolates each record's position and radius by the drawn frame's alpha. For every sphere
 * within Reach of the camera, it places a pooled unit-sphere MeshInstance3D. Each pooled node owns
 * one constant row from Engine_ClassicConstants. Pump writes the sphere's center and radius, a
 * fixed contrast and a distance-based intensity into that row's pixel registers, and the node
 * reads the row through its instance shader parameter. The material and mesh are built lazily on
 * first use and shared by all nodes, and rows are released when this node leaves the tree.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Entities;
using Peldelix.Host;

namespace Peldelix.Models;

/// <summary>
/// X360 pointlight_sphere geometry: a back-face, no-depth <see cref="SphereMesh"/> applying the game's
/// pointlight-shadow pass. Each sphere stages its own xr_light_row.
/// </summary>
public partial class Engine_ClassicShadowSpheres : Node
{
    /// <summary>Projection far plane, in guest units. Past it the intensity is zero.</summary>
    private const float Reach = 20f;
    /// <summary>
    /// Sizes the staging buffer at eight floats per sphere.
    /// </summary>
    private const int MaxSpheres = 128;
    // The three pixel staging registers.
    private const int SphereRegister = 31;
    private const int ContrastRegister = 46;
    private const int IntensityRegister = 47;
    private const string VertexEntry = "VSHADER_SPHERE_SSAO";
    private const string PixelEntry = "PSHADER_SPHERE_SSAO";
    // shadows_disabled keeps Godot's light shadows off the geometry pass.
    private const string RenderMode = "unshaded, blend_mul, depth_draw_never, depth_test_disabled, cull_front, fog_disabled, shadows_disabled";

    private static readonly StringName RowName = "xr_light_row";
    private static readonly StringName InverseViewProjectionName = "ps_g_InverseViewProjection";

    public static Engine_ClassicShadowSpheres Instance { get; private set; }

    /// <summary>Spheres drawn this frame.</summary>
    public static int Drawn { get; private set; }

    /// <summary>
    /// Each record holds previous x, y, z and radius in slots 0 to 3, then current x, y, z and
    /// radius in slots 4 to 7.
    /// </summary>
    private readonly float[] _raw = new float[MaxSpheres * 8];
    /// <summary>
    /// Entries are reused by index each frame, so entry i carries the i-th sphere drawn.
    /// </summary>
    private readonly List<(MeshInstance3D Node, int Row)> _pool = new();
    private readonly Vector4[] _inverse = new Vector4[4];
    /// <summary>
    /// Reused each frame so the uniform receives the four inverse view-projection rows copied from
    /// _inverse.
    /// </summary>
    private readonly Godot.Collections.Array _inverseRows = new()
    {
        Vector4.Zero, Vector4.Zero, Vector4.Zero, Vector4.Zero
    };
    private readonly float[] _four = new float[4];
    private ShaderMaterial _material;
    private SphereMesh _mesh;
    /// <summary>
    /// Limits the missing-shader message to one print.
    /// </summary>
    private bool _reportedMissing;

    public override void _Ready()
    {
        Instance = this;
        Name = "ClassicShadowSpheres";
    }

    public override void _ExitTree()
    {
        if (Instance == this)
            Instance = null;
        // Returns every row acquired by Take to the shared allocator.
        foreach ((MeshInstance3D _, int row) in _pool)
            Engine_ClassicConstants.ReleaseRow(row);
        _pool.Clear();
    }

    private bool EnsureMaterial()
    {
        if (_material != null)
            return true;
        // On a null result _material stays null, so each later call tries to compose again.
        Shader shader = Engine_ClassicShaders.Compose(VertexEntry, PixelEntry, RenderMode);
        if (shader == null)
        {
            if (!_reportedMissing)
            {
                _reportedMissing = true;
                GD.Print($"[classic] shadow spheres: no {VertexEntry} / {PixelEntry} pair; none drawn");
            }
            return false;
        }
        // Unit radius, because Pump scales each node by its sphere's radius.
        _mesh = new SphereMesh { Radius = 1.0f, Height = 2.0f, RadialSegments = 16, Rings = 8 };
        _material = new ShaderMaterial
        {
            Shader = shader,
            RenderPriority = -100
        };
        return true;
    }

    /// <summary>Place every visible light's sphere, interpolated to the drawn frame.</summary>
    public void Pump(Camera3D camera)
    {
        uint count = HostBridge.GetClassicShadowSpheres(_raw);
        // On an empty frame or with no shader, every pooled node is hidden.
        if (count == 0 || !EnsureMaterial())
        {
            Hide(0);
            Drawn = 0;
            return;
        }

        Engine_ClassicViews.InverseViewProjection(camera, _inverse);
        for (int i = 0; i < 4; i++)
            _inverseRows[i] = _inverse[i];
        _material.SetShaderParameter(InverseViewProjectionName, _inverseRows);

        // Interpolate between the previous and current positions by the drawn frame's alpha.
        float alpha = Mathf.Clamp(Engine_DrawnFrame.Alpha, 0.0f, 1.0f);
        // A NaN alpha passes through the clamp, so it falls back to the current position.
        if (!float.IsFinite(alpha))
            alpha = 1.0f;
        Vector3 eye = Engine_ClassicShadows.ToGuest(camera.GlobalPosition);
        int drawn = 0;
        for (int i = 0; i < count; i++)
        {
            int at = i * 8;
            Vector3 from = new(_raw[at + 0], _raw[at + 1], _raw[at + 2]);
            Vector3 to = new(_raw[at + 4], _raw[at + 5], _raw[at + 6]);
            Vector3 position = from.Lerp(to, alpha);
            float radius = Mathf.Lerp(_raw[at + 3], _raw[at + 7], alpha);
            // The negated comparison also rejects a NaN radius. A sphere 21 units from the eye is
            // skipped.
            if (!(radius > 0.0f) || !position.IsFinite() || position.DistanceTo(eye) > Reach)
                continue;
            // Take fails only when no new row can be acquired, and the remaining spheres are then
            // dropped for this frame.
            if (!Take(drawn, out MeshInstance3D node, out int row))
                break;
            drawn++;

            _four[0] = position.X;
            _four[1] = position.Y;
            _four[2] = position.Z;
            _four[3] = radius;
            Engine_ClassicConstants.SetRowBlock(pixel: true, row, SphereRegister, _four);
            _four[0] = _four[1] = _four[2] = _four[3] = 0.25f;
            Engine_ClassicConstants.SetRowBlock(pixel: true, row, ContrastRegister, _four);
            // Intensity fades only over the last unit before Reach, so a distance of 19.5 gives
            // 0.5 and a distance of 10 gives 1.
            float intensity = Mathf.Clamp(Reach - position.DistanceTo(eye), 0f, 1f);
            _four[0] = _four[1] = _four[2] = _four[3] = intensity;
            Engine_ClassicConstants.SetRowBlock(pixel: true, row, IntensityRegister, _four);

            // Scales the unit sphere to the radius and converts the center from guest to Godot
            // coordinates.
            node.GlobalTransform = new Transform3D(Basis.Identity.Scaled(new Vector3(radius, radius, radius)), Engine_ClassicShadows.ToGodot(position));
            node.Visible = true;
        }
        // Hides entries left visible by an earlier frame that drew more spheres.
        Hide(drawn);
        Drawn = drawn;
    }

    private bool Take(int index, out MeshInstance3D node, out int row)
    {
        if (index < _pool.Count)
        {
            (node, row) = _pool[index];
            return true;
        }
        row = Engine_ClassicConstants.AcquireRow();
        // Here a row of 0 means no row was available.
        if (row == 0)
        {
            node = null;
            return false;
        }
        node = new MeshInstance3D
        {
            Mesh = _mesh,
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 1
        };
        AddChild(node);
        // Binding once is enough, because the node keeps this row for as long as it stays in the
        // pool.
        node.SetInstanceShaderParameter(RowName, row);
        _pool.Add((node, row));
        return true;
    }

    private void Hide(int from)
    {
        for (int i = from; i < _pool.Count; i++)
            _pool[i].Node.Visible = false;
    }
}
