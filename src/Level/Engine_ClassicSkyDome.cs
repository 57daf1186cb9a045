using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;
namespace Peldelix.Level;

/// <summary>
/// The classic sky: a unit cube anchored to the camera and drawn with the
/// bank's SKYCOLOUR shader pair, with two weather overlay textures and the
/// in-scattering volume bound to its material.
/// </summary>
[Tool]
public partial class Engine_ClassicSkyDome : MeshInstance3D
{
    /// <summary>
    /// Both entries must be in the bank, or _Ready returns before any material is bound.
    /// </summary>
    private const string PixelEntry = "PSHADER_SKYCOLOUR";
    private const string VertexEntry = "VSHADER_SKYCOLOUR";

    const string RenderMode = "unshaded, blend_mix, depth_draw_never, cull_disabled";
    private ShaderMaterial _material;
    private Shader _shader;
    private Shader _firstView;
    /// <summary>
    /// Cameras that see layer 1 get the position unchanged. Other cameras get depth squashed to
    /// w·1e-6, so after the divide the cube sits at depth 1e-6.
    /// </summary>
    private const string MirrorDepth = "#define XR_POSITION_OUT(p) (((CAMERA_VISIBLE_LAYERS & 1u) != 0u) ? (p) : vec4((p).xy, (p).w * 1e-6, (p).w))";
    /// <summary>
    /// Same as MirrorDepth, but on the second XR view every vertex goes to clip z -10 with w 1,
    /// which lies outside the depth range.
    /// </summary>
    private const string FirstViewDepth = "#define XR_POSITION_OUT(p) (XR_SECOND_VIEW ? vec4(0.0, 0.0, -10.0, 1.0) : ((CAMERA_VISIBLE_LAYERS & 1u) != 0u) ? (p) : vec4((p).xy, (p).w * 1e-6, (p).w))";

    public override void _Ready()
    {
        // Only a dome with View 0 claims Instance. Any other value claims Second.
        if (View == 0) { Instance = this; Name = "ClassicSkyDome"; }
        else { Second = this; Name = "ClassicSkyDomeSecondView"; }
        // Keeps parent transforms off the dome, so the Transform set below is the whole placement.
        TopLevel = true;

        // the unit cube is mirrored on X and Z
        Transform = new Transform3D(Basis.FromScale(new Vector3(-1, 1, -1)), Vector3.Zero);
        Mesh = Cube();
        ExtraCullMargin = 16384;
        // View 0 takes layer bits 0 and 15, and bit 0 is the one the depth define tests. Other
        // views take bit 30 only.
        Layers = View == 0 ? 0x8001u : 0x40000000u;
        CastShadow = ShadowCastingSetting.Off;

        if (!Engine_ClassicShaders.HasEntry(PixelEntry)
         || !Engine_ClassicShaders.HasEntry(VertexEntry))
        {
            GD.Print("[classic] no SKYCOLOUR pair in the bank; the sky dome stays modern");
            return;
        }

        _shader = Engine_ClassicShaders.Compose(VertexEntry, PixelEntry, RenderMode, 0, MirrorDepth);
        // A failed compose also leaves the dome without a material override.
        if (_shader is null) { return; }
        _material = new ShaderMaterial
        {
            Shader = _shader,
            RenderPriority = (int)Material.RenderPriorityMin + 1,
        };
        _material.SetShaderParameter("ps_g_InScattering", Engine_ClassicAtmosphere.InScatteringTexture);
        _material.SetShaderParameter("ps_g_TzenithR", new Vector4(150, 150, 150, 150));
        _material.SetShaderParameter("ps_g_TzenithM", new Vector4(100, 100, 100, 100));
        _material.SetShaderParameter("ps_g_SkyOverlayTextureBlend", new Vector4(0, 0, 0, 0));
        _material.SetShaderParameter("xr_booleans", 1u << 20);
        // Both overlays start as the shared transparent texture, with the blend set to zero above.
        _material.SetShaderParameter("ps_g_SkyOverlayTexture0", NoOverlay());
        _material.SetShaderParameter("ps_g_SkyOverlayTexture1", NoOverlay());
        MaterialOverride = _material;
    }

    /// <summary>The active sky dome. Null off-scene.</summary>
    public static Engine_ClassicSkyDome Instance { get; private set; }

    /// <summary>The dome on the second view. Null unless one was created.</summary>
    public static Engine_ClassicSkyDome Second { get; private set; }

    /// <summary>The view this dome belongs to: 0 for the primary view,
    /// anything else for the second view.</summary>
    public int View { get; init; }

    public override void _ExitTree()
    {
        if (Instance == this) { Instance = null; }
        if (Second == this) { Second = null; }
        // Zeroing the row keeps a second exit from releasing it again.
        if (_row != 0) { Engine_ClassicConstants.ReleaseRow(_row); _row = 0; }
    }

    /// <summary>
    /// Per frame, for this dome's view camera: follows the theme's two sky overlays and their
    /// blend, holds a constant row with the mist registers while the eye is inside a mist volume,
    /// and, while a second view draws, keeps the first view's dome out of the second view.
    /// </summary>
    public void Pump(Camera3D camera)
    {
        // Without the SKYCOLOUR pair the dome has no material to feed.
        if (_material is null || camera is null) { return; }

        // The overlays follow the same slot and blend the modern sky reads; without live theme
        // textures both come from the environment's overlay texture and the blend stays 0.
        uint hash0, hash1;
        float blend;
        if (Engine_ClassicTheme.TexturesLive)
        {
            System.Span<(float Weight, uint Hash)> stages = stackalloc (float, uint)[2];
            Engine_ClassicTheme.Pick(1, stages);
            hash0 = stages[0].Hash;
            hash1 = stages[1].Hash;
            blend = stages[1].Weight;
        }
        else
        {
            SkyTheme theme = Engine_SkyEnvironmentNode.Current?.Theme;
            hash0 = hash1 = theme is { HasSkyOverlayTexture: true } ? theme.SkyOverlayTextureHash : 0;
            blend = 0f;
        }
        // Hash 0 is no overlay, the transparent texture the material starts with.
        if (hash0 != _overlayHash)
        {
            _overlayHash = hash0;
            _currentOverlay = hash0 == 0 ? null : Overlay(hash0);
            _material.SetShaderParameter("ps_g_SkyOverlayTexture0", _currentOverlay ?? NoOverlay());
        }
        if (hash1 != _overlayHash1)
        {
            _overlayHash1 = hash1;
            _currentOverlay1 = hash1 == 0 ? null : Overlay(hash1);
            _material.SetShaderParameter("ps_g_SkyOverlayTexture1", _currentOverlay1 ?? NoOverlay());
        }
        // The -1 start makes the first pump write the blend.
        if (blend != _overlayBlend)
        {
            _overlayBlend = blend;
            _material.SetShaderParameter("ps_g_SkyOverlayTextureBlend", new Vector4(blend, blend, blend, blend));
        }
        // The vista ocean's surfaces follow the primary dome's overlay pair and blend.
        if (View == 0) { Engine_ClassicWater.ApplyVistaOverlay(_currentOverlay ?? NoOverlay(), _currentOverlay1 ?? NoOverlay(), _overlayBlend); }

        // A row is held only while the eye is in a volume; without a free row the sky stays
        // unmisted.
        var mist = Engine_ClassicMist.VolumeFor(new Aabb(camera.GlobalPosition, Vector3.Zero));
        if (mist is not null && _row == 0) { _row = Engine_ClassicConstants.AcquireRow(); }
        if (mist is not null && _row != 0) { Engine_ClassicMist.WriteRegisters(mist, _row); }
        bool inMist = mist is not null && _row != 0;
        if (inMist != _inMist)
        {
            _inMist = inMist;
            SetInstanceShaderParameter("xr_light_row", inMist ? _row : 0);
            _material.SetShaderParameter("xr_booleans", (1u << 20) | (inMist ? MistBit : 0u));
            if (!inMist)
            {
                Engine_ClassicConstants.ReleaseRow(_row);
                _row = 0;
            }
        }
        if (inMist)
        {
            _material.SetShaderParameter("ps_g_MistDensitySampler", mist!.Density64);
            _material.SetShaderParameter("ps_g_MistHeightSampler", Engine_ClassicMist.FlatHeight);
        }

        // The first dome is seen by both split cameras; while the second view has its own dome,
        // the first one draws in the first view only.
        if (View == 0)
        {
            bool split = Engine_ClassicViews.Count > 1 && Second is not null;
            if (split && _firstView is null)
            {
                _firstView = Engine_ClassicShaders.Compose(VertexEntry, PixelEntry, RenderMode, 0, FirstViewDepth);
            }
            Shader wanted = split && _firstView is not null ? _firstView : _shader;
            if (_material.Shader != wanted) { _material.Shader = wanted; }
        }
    }

    /// <summary>The booleans bit that turns mist on in the recipe's pixel shaders.</summary>
    private const uint MistBit = 0x00020000;

    /// <summary>
    /// Falls back to the transparent texture when there is no primary dome or it has no overlay.
    /// </summary>
    public static Texture2D CurrentOverlay => Instance?._currentOverlay ?? NoOverlay();

    // a fully transparent texture bound while no overlay is set
    static ImageTexture _noOverlay;
    static ImageTexture NoOverlay()
    {
        // Built once on first use and shared by every dome.
        if (_noOverlay is not null) { return _noOverlay; }
        Image image = Image.CreateEmpty(16, 16, false, Image.Format.Rgba8);
        image.Fill(new Color(0, 0, 0, 0));
        _noOverlay = ImageTexture.CreateFromImage(image);
        return _noOverlay;
    }

    Texture2D _currentOverlay;
    uint _overlayHash;
    uint _overlayHash1;
    float _overlayBlend = -1f;
    Texture2D _currentOverlay1;
    Texture2D Overlay(uint hash)
    {
        if (!_overlays.TryGetValue(hash, out Texture2D texture))
        {
            // A failed load is stored as null as well, so a bad hash is logged once and never
            // retried.
            texture = Engine_EnvironmentTextures.Load(hash, Engine_BnkMeshLoader.ReadBytes, out string file);
            if (texture is null)
            {
                GD.Print($"[classic] sky overlay 0x{hash:X8} "
                    + (file.Length == 0 ? "unresolved" : $"'{file}' did not decode"));
            }
            _overlays[hash] = texture;
        }
        return texture;
    }
    // one slot per hash, never evicted
    static readonly Dictionary<uint, Texture2D> _overlays = [];
    int _row;
    bool _inMist;

    // unit cube with corner v at (v&1, v>>2&1, -(v>>1&1)); the custom bounds
    // keep it from being culled
    static ArrayMesh Cube()
    {
        Vector3[] corners = new Vector3[8];
        for (int vertex = 0; vertex < 8; vertex++)
        {
            // For example, vertex 6 (binary 110) gives (0, 1, -1).
            corners[vertex] = new Vector3(vertex & 1, vertex >> 2 & 1, -(vertex >> 1 & 1));
        }
        int[] indices =
        [
            0, 2, 3, 0, 3, 1,
            4, 5, 7, 4, 7, 6,
            0, 1, 5, 0, 5, 4,
            2, 6, 7, 2, 7, 3,
            0, 4, 6, 0, 6, 2,
            1, 3, 7, 1, 7, 5,
        ];
        Godot.Collections.Array arrays = new Godot.Collections.Array();
        arrays.Resize((int)Godot.Mesh.ArrayType.Max);
        arrays[(int)Godot.Mesh.ArrayType.Vertex] = corners;
        arrays[(int)Godot.Mesh.ArrayType.Index] = indices;
        ArrayMesh mesh = new ArrayMesh();
        Engine_ArrayMeshes.AddSurface(mesh, Godot.Mesh.PrimitiveType.Triangles, arrays, null, null, 0);
        // A 16384-wide box around the origin. Together with ExtraCullMargin, it keeps the cube
        // from being frustum-culled wherever the camera is.
        mesh.CustomAabb = new Aabb(new Vector3(-8192, -8192, -8192), new Vector3(16384, 16384, 16384));
        return mesh;
    }
}
