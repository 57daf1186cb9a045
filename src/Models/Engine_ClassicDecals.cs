using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Fx;

namespace Peldelix.Models;

/// <summary>
/// Classic mode's decals: one mesh instance per ring slot of the decal feed, drawn
/// with the game's decal shaders. The shader reads each vertex's position and normal
/// from a pair of global point tables (one per view), so every slot shares one
/// synthesised 17x17 grid of 289 vertices. The textures are the game's own, read out
/// of the game files on first use and cached.
/// </summary>
public partial class Engine_ClassicDecals : Node
{
    /// <summary>
    /// View 0 reads the first table, and any other view reads the second.
    /// </summary>
    public static string PointsFor(int view) => view == 0 ? PointsName : PointsSecondName;

    public const string PointsName = "fable_decal_points";
    public const string PointsSecondName = "fable_decal_points_second";
    public const int Slots = 50;

    public const int Points = 289; // VS_Decal subdivides a 17x17 grid

    public static Engine_ClassicDecals? Instance { get; private set; }

    public int Drawn { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        Name = "ClassicDecals";
    }

    public override void _ExitTree()
    {
        // Only the current instance clears itself, so a newer instance set in its _Ready is kept.
        if (Instance == this) Instance = null;
    }

    private const string VertexEntry = "VSHADER_DECAL";
    private const string PixelEntry = "PSHADER_DECAL";

    private readonly Engine_DecalFeed _feed = new();
    private readonly DrawnSlot[] _drawn = new DrawnSlot[Slots];
    private readonly Dictionary<uint, Texture2D> _textures = new();

    private ArrayMesh? _grid; // 289 vertices and the 16x16 quads; the shader positions every one
    private Shader? _shader;
    private bool _shaderTried;

    /// <summary>
    /// Brings the slots' nodes in line with the feed's ring, hides the decals beyond
    /// the distance gate and publishes the projections of the visible ones.
    /// </summary>
    public void Pump(Camera3D camera)
    {
        _feed.Pump();
        var ring = _feed.Ring;
        // Constants always use view 0's camera when there is one, even with split views.
        var mainCamera = Engine_ClassicViews.Camera(0) ?? camera;
        bool split = Engine_ClassicViews.Count > 1;
        // Decal positions are in guest units, so the eye is converted once here.
        var eyeGuest = ToGuest(camera.GlobalPosition);
        int drawn = 0;

        // The whole pass runs under the lock, so Snapshot sees either all of this pump's
        // projections or none of them.
        lock (Gate)
        {
        for (int i = 0; i < Slots; i++)
        {
            var decal = ring[i];
            // Cleared before any continue, so a slot that is empty, failed or gated this pump
            // never keeps last pump's projection.
            _published[i].Active = false;
            var slot = _drawn[i];
            // A changed serial means the ring slot now holds a different decal, so the old node is
            // freed and a new one is built for it.
            if (slot is not null && (decal is null || slot.Serial != decal.Serial))
            {
                slot.Node?.QueueFree();
                _drawn[i] = null;
            }
            if (decal is null) continue;

            // If EnsureNode fails, the slot stays with no node and the same serial, so the build
            // is tried again on the next pump.
            slot = _drawn[i] ??= new DrawnSlot { Serial = decal.Serial };
            if (!EnsureNode(decal, slot, i)) continue;

            // The distance gate, in guest units: a decal is gone beyond 64. With
            // split views the distance is to the nearest eye, otherwise to the camera.
            float distance = split
                ? Engine_ClassicViews.NearestEyeDistance(ToGodot(decal.Position))
                : eyeGuest.DistanceTo(decal.Position);
            // Squaring keeps the gate at 64 guest units (4096 squared). A NaN distance fails the
            // compare, so such a decal is hidden.
            bool visible = distance * distance <= 64f * 64f;
            slot.Node!.Visible = visible;
            if (!visible) continue;
            _published[i] = new Projection
            {
                Active = true,
                Position = decal.Position,
                Direction = decal.Direction,
                Half = decal.Half,
            };
            Constants(decal, slot, mainCamera, distance);
            drawn++;
        }
        }

        Drawn = drawn;
    }

    private bool EnsureNode(Peldelix.Fx.Engine_DecalFeed.Decal decal, DrawnSlot slot, int index)
    {
        if (slot.Node is not null) return true;
        if (!EnsureShader()) return false;
        if (!_textures.TryGetValue(decal.Texture, out var texture))
        {
            texture = Peldelix.Level.Engine_EnvironmentTextures.Load(
                decal.Texture, Engine_BnkMeshLoader.ReadBytes, out _);
            // A failed load is cached as null too, so the game files are read once per texture id.
            // The slot then stays undrawn.
            _textures[decal.Texture] = texture;
        }
        if (texture is null) return false;

        var material = new ShaderMaterial { Shader = _shader, RenderPriority = 5 };
        material.SetShaderParameter("ps_g_DiffuseSampler", texture);
        // A decal modulates by the screen-space shadow.
        material.SetShaderParameter("ps_g_ScreenShadowMap", Engine_ClassicScreenShadow.Mask);
        // Identity rows, because the points already come from the tables and are placed by the
        // shader.
        material.SetShaderParameter("vs_g_PrimitiveWorldMatrix", new Vector4[]
        {
            new(1, 0, 0, 0), new(0, 1, 0, 0), new(0, 0, 1, 0) });
        material.SetShaderParameter("vs_g_DecalAlpha", new Vector4(1, 0, 0, 0));

        var position = ToGodot(decal.Position);
        var node = new MeshInstance3D
        {
            Name = $"Decal{index}",
            Mesh = _grid, // one synthesised mesh, shared by every slot
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 1u << 21,
            // The shader positions every vertex, so the mesh's own bounds say nothing
            // about where the decal lands.
            ExtraCullMargin = 16384f,
            TopLevel = true,
        };
        AddChild(node);
        node.GlobalPosition = position;
        // Each slot reads its two rows of the point tables: positions, then normals.
        node.SetInstanceShaderParameter("xr_decal_slot", index * 2);
        Engine_ClassicLitInstances.Attach(node);

        slot.Node = node;
        slot.Material = material;
        return true;
    }

    private bool EnsureShader()
    {
        if (_shader is not null) return true;
        // The shader is tried only once. After a failure every later call returns false, and no
        // decal node is built.
        if (_shaderTried) return false;
        _shaderTried = true;
        EnsureRegistered();

        string defines =
            "global uniform sampler2D fable_decal_points;\n" +
            "global uniform sampler2D fable_decal_points_second;\n" +
            "instance uniform int xr_decal_slot = 0;\n" +
            "#define XR_DECAL_AT(row) (XR_SECOND_VIEW ? " +
            "texelFetch(fable_decal_points_second, ivec2(VERTEX_ID, xr_decal_slot + (row)), 0) : " +
            "texelFetch(fable_decal_points, ivec2(VERTEX_ID, xr_decal_slot + (row)), 0))\n" +
            "#define VERTEX vec3(XR_DECAL_AT(0).x, XR_DECAL_AT(0).z, -XR_DECAL_AT(0).y)\n" +
            "#define NORMAL vec3(XR_DECAL_AT(1).x, XR_DECAL_AT(1).z, -XR_DECAL_AT(1).y)\n" +
            "#define UV vec2(float(VERTEX_ID % 17) / 16.0, float(VERTEX_ID / 17) / 16.0)\n" +
            "#define XR_POSITION_OUT(p) (p)\n" +
            ViewDefines;

        _shader = Engine_ClassicShaders.Compose(
            VertexEntry, PixelEntry,
            "unshaded, blend_premul_alpha, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled",
            0, // no params_ lines
            defines);
        // Decal shaders built before the named constants lack vs_g_MatViewProj; leave
        // the shader unset and decals off until the shaders are rebuilt.
        if (_shader is null || !_shader.Code.Contains("vs_g_MatViewProj", System.StringComparison.Ordinal))
        {
            GD.Print("[classic] the decal shaders predate their named constants; decals stay off until the shaders are compiled again");
            _shader = null;

            return false;
        }

        // 16x16 quads, 17 points to the row. CULL_DISABLED, as the game leaves it.
        var indices = new int[16 * 16 * 6];
        int n = 0;
        for (int row = 0; row < 16; row++)
        for (int col = 0; col < 16; col++)
        {
            int a = row * 17 + col;
            // Two triangles per quad. For row 1, col 2: a = 19, giving 19, 20, 36 and 36, 20, 37.
            // That makes 1536 indices in all.
            indices[n++] = a; indices[n++] = a + 1; indices[n++] = a + 17;
            indices[n++] = a + 17; indices[n++] = a + 1; indices[n++] = a + 18;
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        // Only the count matters. It gives VERTEX_ID its range of 0 to 288, and the shader
        // replaces every position.
        arrays[(int)Mesh.ArrayType.Vertex] = new Vector3[Points];
        arrays[(int)Mesh.ArrayType.Index] = indices;
        _grid = new ArrayMesh();
        Engine_ArrayMeshes.AddSurface(_grid, Mesh.PrimitiveType.Triangles, arrays);
        arrays.Dispose();

        return true;
    }

    /// <summary>
    /// Registers the two point tables as globals the first time anything asks, filled
    /// with NaN until they are written.
    /// </summary>
    public static void EnsureRegistered()
    {
        if (_registered) return;
        _registered = true;
        // One texel per vertex id across (289) and two rows per slot down (100).
        var image = Image.CreateEmpty(Points, Slots * 2, false, Image.Format.Rgbaf);
        image.Fill(new Color(float.NaN, float.NaN, float.NaN, 0f));
        RenderingServer.GlobalShaderParameterAdd(PointsName,
            RenderingServer.GlobalShaderParameterType.Sampler2D, ImageTexture.CreateFromImage(image));
        RenderingServer.GlobalShaderParameterAdd(PointsSecondName,
            RenderingServer.GlobalShaderParameterType.Sampler2D, ImageTexture.CreateFromImage(image));
    }

    private static bool _registered;

    // Pump writes the published projections and Snapshot copies them out; both hold
    // the gate lock.
    private static readonly object Gate = new();
    private static readonly Projection[] _published = new Projection[Slots];

    /// <summary>
    /// Copies the published projections into <paramref name="into"/>, taking the gate
    /// lock once.
    /// </summary>
    public static void Snapshot(Projection[] into)
    {
        // into must hold at least Slots entries.
        lock (Gate) Array.Copy(_published, into, Slots);
    }

    /// <summary>
    /// One decal's projection: its position, direction and half extent. Active when
    /// the last pump published it for this ring slot.
    /// </summary>
    public struct Projection
    {
        public bool Active;
        public Vector3 Position;
        public Vector3 Direction;
        public Vector2 Half;
    }

    /// <summary>
    /// The shader's view-selection defines, keyed on the host decal view-projection
    /// register.
    /// </summary>
    private static string ViewDefines => Engine_ClassicShaders.ViewParam(
        "vs_g_MatViewProj", false, Engine_ClassicRegisters.Vs.HostDecalViewProjection, "true");

    /// <summary>
    /// Sets a slot's per-frame constants: the guest camera's clip transform as its
    /// four rows, the ambient with the distance fade, and the decal's position.
    /// </summary>
    private static void Constants(Peldelix.Fx.Engine_DecalFeed.Decal decal, DrawnSlot slot, Camera3D camera, float distance)
    {
        var material = slot.Material!;
        Godot.Projection guestClip = Engine_ClassicShaders.GuestToClip(camera);

        // Each Vector4 is one row, built from the Godot projection's columns.
        material.SetShaderParameter("vs_g_MatViewProj", new Vector4[]
        {
            new(guestClip.X.X, guestClip.Y.X, guestClip.Z.X, guestClip.W.X),
            new(guestClip.X.Y, guestClip.Y.Y, guestClip.Z.Y, guestClip.W.Y),
            new(guestClip.X.Z, guestClip.Y.Z, guestClip.Z.Z, guestClip.W.Z),
            new(guestClip.X.W, guestClip.Y.W, guestClip.Z.W, guestClip.W.W),
        });
        var ambient = Engine_ClassicFeed.GlobalAmbient;
        // The shared fade: full out to 44.8 and gone at 64.
        float fade = distance < 44.8f ? 1f : 1f - (distance - 44.8f) / 19.2f;
        material.SetShaderParameter("ps_g_GlobalAmbientAndDistanceAlpha",
            new Vector4(ambient.X, ambient.Y, ambient.Z, fade));

        material.SetShaderParameter("xr_use_guest_position", true);

        slot.Node!.GlobalPosition = ToGodot(decal.Position);
    }

    /// <summary>
    /// Negating X and swapping Y and Z is its own inverse, so ToGuest and ToGodot are the same
    /// mapping.
    /// </summary>
    private static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);

    private static Vector3 ToGodot(Vector3 guest) => new(-guest.X, guest.Z, guest.Y);

    private sealed class DrawnSlot
    {
        public uint Serial;
        public MeshInstance3D? Node;
        public ShaderMaterial? Material;
    }
}
