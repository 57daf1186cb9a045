using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Environment = Godot.Environment;

namespace Peldelix.Models;

/// <summary>The displacement pass. Helper meshes and per-run quads are drawn into an offscreen
/// target, and its texture is exposed to shaders as a global parameter.</summary>
public partial class Engine_ClassicDisplacement : Node
{
    /// <summary>The render layer of the displacement pass's geometry.</summary>
    public const uint Layer = 0x4000000;

    /// <summary>The global shader parameter that holds view 0's displacement texture.</summary>
    public const string SceneDepthName = "fable_scene_depth";

    /// <summary>The global shader parameter that holds view 1's displacement texture, distinct from
    /// <see cref="SceneDepthName"/>.</summary>
    public const string SceneDepthSecondName = "fable_scene_depth_second";

    /// <summary>The target for view 0.</summary>
    private SubViewport _viewport;

    /// <summary>The pass's own camera, set to the active each frame.</summary>
    private Camera3D _camera;

    /// <summary>View 1's target, created when a second view is live.</summary>
    private SubViewport _secondViewport;

    /// <summary>Drives the second target the way the first is driven.</summary>
    private Camera3D _secondCamera;

    /// <summary>The second target's texture.</summary>
    private static Rid _secondTexture;

    /// <summary>The live node, set when it is ready.</summary>
    public static Engine_ClassicDisplacement Instance { get; private set; }

    /// <summary>How much displacement geometry was drawn.</summary>
    public static int Drawn { get; set; }

    /// <summary>The texture the pass renders into. Empty until the node is ready and cleared
    /// when it leaves the tree.</summary>
    public static Rid Texture { get; private set; }

    /// <summary>The global parameter name for a view.</summary>
    public static string SceneDepthFor(int view)
    {
        // Any view other than 0, negative ones included, maps to the second name.
        return view == 0 ? SceneDepthName : SceneDepthSecondName;
    }

    /// <summary>The texture for a view; the second one only while two views are live.</summary>
    public static Rid TextureFor(int view)
    {
        // A view above 0 gets view 0's texture unless two views are live and the second target
        // exists. Negative views also get view 0's texture.
        return view > 0 && Engine_ClassicViews.Count > 1 && _secondTexture.IsValid
            ? _secondTexture : Texture;
    }

    /// <inheritdoc />
    public override void _Ready()
    {
        Instance = this;
        Name = "ClassicDisplacement";
        EnsureRegistered();
        (_viewport, _camera) = Target("DisplacementTarget", "DisplacementCamera", Layer);
        Texture = _viewport.GetTexture().GetRid();
    }

    private (SubViewport, Camera3D) Target(string name, string cameraName, uint mask)
    {
        // Updates start disabled, so nothing renders until Follow enables them. Each rendered
        // frame starts transparent, so earlier quads do not linger.
        SubViewport target = new()
        {
            Name = name,
            // Transparent, so the part of the texture no quad covers is a zero offset.
            TransparentBg = true,
            UseHdr2D = true,
            Msaa3D = Viewport.Msaa.Disabled,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            RenderTargetClearMode = SubViewport.ClearMode.Always,
            ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled,
        };

        // Current applies within its own SubViewport, so the main view's camera is unaffected.
        Camera3D camera = new()
        {
            Name = cameraName,
            CullMask = mask,
            Current = true,
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0, 0, 0, 0),
                TonemapMode = Godot.Environment.ToneMapper.Linear,
            },
        };
        target.AddChild(camera);
        AddChild(target);
        return (target, camera);
    }

    /// <inheritdoc />
    public override void _ExitTree()
    {
        // Only the live instance clears the statics, so an older node leaving the tree cannot wipe
        // a newer one's textures.
        if (Instance == this)
        {
            Instance = null;
            Texture = new Rid();
            _secondTexture = new Rid();
        }
    }

    /// <summary>Updates the quads and the tracked meshes, then aims the targets at the live
    /// cameras.</summary>
    public void Pump(Camera3D main, Vector2 viewport)
    {
        // Before _Ready the targets do not exist, so nothing is pumped.
        if (_viewport == null || _camera == null)
        {
            return;
        }

        // Quads and visible tracked meshes both add to Drawn, which Follow reads to decide whether
        // to render.
        Drawn += PumpQuads();
        // The loop walks backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = Meshes.Count - 1; i >= 0; i--)
        {
            MeshInstance3D node = Meshes[i];
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree())
            {
                Meshes.RemoveAt(i);
                continue;
            }

            if (node.IsVisibleInTree())
            {
                // Only visible meshes add to Drawn. Hidden ones stay tracked.
                Drawn++;
            }
        }

        // With two views, each gets its own target.
        if (Engine_ClassicViews.Count > 1)
        {
            Camera3D view0 = Engine_ClassicViews.Camera(0);
            // The second camera is looked up only once the first exists.
            Camera3D view1 = view0 != null ? Engine_ClassicViews.Camera(1) : null;
            if (view0 != null && view1 != null)
            {
                // A view camera outside any viewport uses the size passed in.
                Follow(_viewport, _camera, view0, view0.GetViewport()?.GetVisibleRect().Size ?? viewport);
                // The second target is built on the first frame two live cameras are found. Its
                // cull mask adds one more layer bit to Layer.
                if (_secondViewport == null)
                {
                    (_secondViewport, _secondCamera) = Target("DisplacementTargetView1",
                        "DisplacementCameraView1", Layer | 0x10000000u);
                    _secondTexture = _secondViewport.GetTexture().GetRid();
                }

                Follow(_secondViewport, _secondCamera, view1, view1.GetViewport()?.GetVisibleRect().Size ?? viewport);
                // Returning here keeps the single-view path below from re-aiming view 0's target
                // at main.
                return;
            }
        }

        // This is also reached when more than one view is counted but either camera is missing.
        Follow(_viewport, _camera, main, viewport);
        // A single view leaves the second target idle.
        if (_secondViewport != null)
        {
            // The texture id stays set, but TextureFor stops returning it once only one view is
            // live.
            _secondViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        }
    }

    private static void Follow(SubViewport target, Camera3D camera, Camera3D main, Vector2 viewport)
    {
        // Half resolution.
        Vector2I size = new(Mathf.Max((int)viewport.X / 2, 1), Mathf.Max((int)viewport.Y / 2, 1));
        if (target.Size != size)
        {
            target.Size = size;
        }

        // Every projection field is copied so pass geometry lands on the same pixels as in the
        // followed view.
        camera.GlobalTransform = main.GlobalTransform;
        camera.Projection = main.Projection;
        camera.Fov = main.Fov;
        camera.Size = main.Size;
        camera.Near = main.Near;
        camera.Far = main.Far;
        camera.KeepAspect = main.KeepAspect;
        camera.HOffset = main.HOffset;
        camera.VOffset = main.VOffset;

        // The target renders only while Drawn is positive.
        target.RenderTargetUpdateMode = Drawn > 0 ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
    }

    /// <summary>Records a displacement record id.</summary>
    public static void NoteRecord(uint record) => Records[record] = 0;

    /// <summary>Has this nonzero record id been noted?</summary>
    public static bool IsNoted(uint record) => record != 0 && Records.ContainsKey(record);

    /// <summary>Moves a mesh a noted helper bound into the pass.</summary>
    public static bool AdoptRecord(uint record, MeshInstance3D node, Mesh mesh)
    {
        // The record is rejected without touching the node when the material system is inactive,
        // the id is 0, or the id was never noted.
        if (!Engine_ClassicMaterial.Active || record == 0 || !Records.ContainsKey(record))
        {
            return false;
        }

        node.Layers = Layer;
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        Engine_ClassicCasters.Mark(node, 0, 0);
        Engine_ClassicCasters.Register(node, false);
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            // MeshMaterial returns null for surfaces without a ShaderMaterial or when the shader
            // failed. That leaves the surface on the mesh's own material.
            node.SetSurfaceOverrideMaterial(i, MeshMaterial(mesh.SurfaceGetMaterial(i)));
        }

        Track(node);
        return true;
    }

    /// <summary>Adds a helper node to the meshes the pass counts.</summary>
    public static void Track(MeshInstance3D node)
    {
        // Duplicates are kept out so one node adds to Drawn only once per pump.
        if (!Meshes.Contains(node))
        {
            Meshes.Add(node);
        }
    }

    /// <summary>Routes a helper mesh's material through the displacement shader, sampler kept.</summary>
    /// <remarks>
    /// One replacement is built per source material and cached by its instance id, so each
    /// surface gets its own override.
    /// </remarks>
    public static Material MeshMaterial(Material surface)
    {
        if (surface is not ShaderMaterial source)
        {
            return null;
        }

        // Surfaces that share one source material also share one replacement.
        if (MeshMaterials.TryGetValue(source.GetInstanceId(), out ShaderMaterial replacement))
        {
            return replacement;
        }

        // Composition is tried only once. After a failure, every call returns null without
        // retrying.
        if (!_meshTried)
        {
            _meshTried = true;
            _meshShader = Engine_ClassicShaders.Compose(
                "VSHADER_MESH_DISPLACEMENT_PASS", "PSHADER_MESH_DISPLACEMENT_PASS",
                "unshaded, cull_disabled, depth_draw_never, depth_test_disabled, fog_disabled, "
                + "blend_premul_alpha", 0, "#define XR_ALPHA_OUT(a) 0.0");
        }

        if (_meshShader == null)
        {
            return null;
        }

        ShaderMaterial mesh = new() { Shader = _meshShader };
        // Only the diffuse sampler is carried over from the source.
        mesh.SetShaderParameter("ps_g_DiffuseTextureSampler",
            source.GetShaderParameter("ps_g_DiffuseTextureSampler"));
        MeshMaterials[source.GetInstanceId()] = mesh;
        return mesh;
    }

    private static readonly List<MeshInstance3D> Meshes = [];
    private static readonly ConcurrentDictionary<uint, byte> Records = new();
    private static readonly Dictionary<ulong, ShaderMaterial> MeshMaterials = [];
    private static Shader _meshShader;
    private static bool _meshTried;

    /// <summary>Set once the globals are registered.</summary>
    private static bool _registered;

    /// <summary>Registers the displacement texture globals with the renderer, once.</summary>
    /// <remarks>
    /// Each starts as a 1x1 black texture until a target is drawn.
    /// </remarks>
    public static void EnsureRegistered()
    {
        if (_registered)
        {
            return;
        }

        // The flag is set first, so a failed add is not retried.
        _registered = true;
        Image skyBlack = Image.CreateEmpty(1, 1, false, Image.Format.Rf);
        RenderingServer.GlobalShaderParameterAdd(SceneDepthName,
            RenderingServer.GlobalShaderParameterType.Sampler2D, ImageTexture.CreateFromImage(skyBlack));
        RenderingServer.GlobalShaderParameterAdd(SceneDepthSecondName,
            RenderingServer.GlobalShaderParameterType.Sampler2D, ImageTexture.CreateFromImage(skyBlack));
    }

    // ------------------------------------------------------------------
    // Run quads: each is the screen region behind one distortion run.
    // ------------------------------------------------------------------

    /// <summary>The quad count followed by 16 floats per quad -- see <see cref="PumpQuads"/>.</summary>
    private readonly float[] _quads = new float[1 + MaxQuads * 16];

    /// <summary>The quads' nodes, created on first use.</summary>
    private readonly MeshInstance3D[] _quadNodes = new MeshInstance3D[MaxQuads];

    /// <summary>The material the quads share, built by <see cref="EnsureQuad"/>.</summary>
    private ShaderMaterial _quadMaterial;

    /// <summary>Whether building the quad material has been attempted.</summary>
    private bool _quadTried;

    /// <summary>The quads' constant row, acquired once.</summary>
    private int _quadRow;

    /// <summary>The pixel-shader constants written to the quads' row.</summary>
    private readonly float[] _rowPs = new float[1024];

    /// <summary>The vertex-shader constants written to the quads' row.</summary>
    private readonly float[] _rowVs = new float[1024];

    int PumpQuads()
    {
        // The host count is clamped to the node slots, so a count of 7 draws 4 quads. A call
        // result below 1 means no quads this frame.
        int count = HostBridge.GetDisplacementQuads(_quads) >= 1u
            ? Math.Min((int)_quads[0], MaxQuads) : 0;
        // Without the quad material, no quad is drawn or counted and every slot is hidden.
        if (count > 0 && !EnsureQuad())
        {
            count = 0;
        }

        // Every slot is visited, so nodes shown in an earlier frame are hidden when the count
        // drops.
        for (int i = 0; i < MaxQuads; i++)
        {
            if (i >= count)
            {
                if (_quadNodes[i] != null)
                {
                    _quadNodes[i].Visible = false;
                }

                continue;
            }

            // Quad i starts at 1 + i*16, so quad 2 starts at 33. Offsets 0-3 are left, top, right
            // and bottom, 4 is depth, 5 is rotation, 6-13 are the corner UV pairs, and 14-15 are
            // width and height.
            int at = 1 + i * 16;
            float left = _quads[at];
            float top = _quads[at + 1];
            float right = _quads[at + 2];
            float bottom = _quads[at + 3];
            // Depth is inverted, so 0.25 gives 0.75.
            float layerZ = 1.0f - _quads[at + 4];
            // Rotation about the quad's centre, in radians.
            float type = _quads[at + 5];
            float width = _quads[at + 14];
            float height = _quads[at + 15];
            // Width and height are divisors below, so a quad without positive extent is skipped
            // before use.
            if (width <= 0 || height <= 0)
            {
                continue;
            }

            Vector2[] corners =
            {
                new(left, top), new(left, bottom), new(right, bottom), new(right, top),
            };
            // Corners rotate about the centre by the angle in radians. At pi/2, a corner offset of
            // (1,0) becomes (0,1).
            if (type != 0)
            {
                Vector2 centre = new((left + right) * 0.5f, (top + bottom) * 0.5f);
                float cos = Mathf.Cos(type);
                float sin = Mathf.Sin(type);
                for (int q = 0; q < 4; q++)
                {
                    Vector2 rel = corners[q] - centre;
                    corners[q] = centre + new Vector2(rel.X * cos - rel.Y * sin, rel.X * sin + rel.Y * cos);
                }
            }
            // Corner order TL,BL,BR,TR.
            Vector3[] verts = new Vector3[4];
            Vector2[] uvs = new Vector2[4];
            for (int q = 0; q < 4; q++)
            {
                // Screen x becomes X, the inverted depth becomes Y, and y becomes Z measured back
                // from the bottom edge. With height 720, y 0 gives Z -720 and y 720 gives Z 0.
                verts[q] = new Vector3(corners[q].X, layerZ, -(height - corners[q].Y));
                uvs[q] = new Vector2(_quads[at + 6 + q * 2], _quads[at + 7 + q * 2]);
            }

            // The indices form two triangles, BL-TL-BR and BR-TL-TR. Culling is off in the
            // material, so winding does not hide them.
            int[] order = { 1, 0, 2, 2, 0, 3 };
            Godot.Collections.Array arrays = new();
            // Surface arrays need one slot per ArrayMesh.ArrayType, 13 in all. Unused slots stay
            // null.
            arrays.Resize(13);
            arrays[(int)ArrayMesh.ArrayType.Vertex] = verts;
            arrays[(int)ArrayMesh.ArrayType.TexUV] = uvs;
            arrays[(int)ArrayMesh.ArrayType.Index] = order;
            ArrayMesh part = new();
            Engine_ArrayMeshes.AddSurface(part, Mesh.PrimitiveType.Triangles, arrays);
            arrays.Dispose();

            // A slot's node is created the first time that slot holds a quad.
            MeshInstance3D node = _quadNodes[i] ??= NewQuad();
            node.Mesh = part;
            node.Visible = true;

            Engine_ClassicConstants.CopyFrame(true, _rowPs);
            Engine_ClassicConstants.CopyFrame(false, _rowVs);
            // For a 1280x720 quad these are 0.0015625 and about -0.0027778. The other copied
            // constants are left as they are.
            _rowVs[32] = 2.0f / width;
            _rowVs[33] = -2.0f / height;
            _rowVs[34] = 0;
            _rowVs[35] = 0;
            Engine_ClassicConstants.SetRowBlock(true, _quadRow, 0, _rowPs);
            Engine_ClassicConstants.SetRowBlock(false, _quadRow, 0, _rowVs);
        }

        return count;
    }

    /// <summary>A run quad node, drawn with the shared quad material on the pass's layer.</summary>
    private MeshInstance3D NewQuad()
    {
        // The large extra cull margin keeps the camera from culling the quad by its mesh bounds.
        MeshInstance3D node = new()
        {
            Name = "DisplacementQuad",
            MaterialOverride = _quadMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = Layer,
            ExtraCullMargin = 16384f,
        };
        AddChild(node);
        // Each node is bound to the quads' shared constant row.
        node.SetInstanceShaderParameter("xr_light_row", _quadRow);
        return node;
    }

    /// <summary>Builds the quads' shared material and acquires their row, once.</summary>
    private bool EnsureQuad()
    {
        if (_quadMaterial != null)
        {
            return true;
        }

        // A failed build is permanent, so later frames skip the quads.
        if (_quadTried)
        {
            return false;
        }

        _quadTried = true;
        Shader shader = Engine_ClassicShaders.Compose(
            QuadVertex, QuadPixel,
            "unshaded, cull_disabled, depth_draw_never, depth_test_disabled, fog_disabled, "
            + "blend_premul_alpha", 0, "#define XR_ALPHA_OUT(a) 0.0");

        Texture2D texture = Peldelix.Textures.Engine_TexLibrary.Get(DrunkTexture, Peldelix.Textures.TexSemantic.Unknown, Engine_BnkMeshLoader.ReadBytes, out _);
        // The row is acquired before the checks, and a row of 0 counts as a failed build.
        _quadRow = Engine_ClassicConstants.AcquireRow();
        if (shader == null || texture == null || _quadRow == 0)
        {
            GD.Print($"[classic] the displacement quad did not build (shader {(shader == null ? "missing" : "ok")}, "
                     + $"texture {(texture == null ? "missing" : "ok")})");
            return false;
        }

        _quadMaterial = new ShaderMaterial { Shader = shader };
        _quadMaterial.SetShaderParameter("ps_g_TextureSampler", texture);
        _quadMaterial.SetShaderParameter("xr_use_guest_position", true);
        return true;
    }

    /// <summary>The fullscreen distortion texture the run quads sample.</summary>
    private const string DrunkTexture = "Art/GUI/HUD/FXT_Fullscreen_Drunk.tex";

    /// <summary>The most run quads drawn per frame.</summary>
    private const int MaxQuads = 4;

    /// <summary>Vertex shader for the quad mesh.</summary>
    private const string QuadVertex = "DISPLACEMENT_QUAD_VERTEX_SHADER";

    /// <summary>Pixel shader for the quad mesh.</summary>
    private const string QuadPixel = "DISPLACEMENT_QUAD_PIXEL_SHADER";
}
