using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Models;
using Environment = Godot.Environment;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Puts the guest's map table up.
/// </summary>
public partial class Fable3MapTable : SubViewportContainer
{
    public static bool Presented { get; private set; }

    // The block, in this process's own words: the header, then one row to a piece.
    private const int HeaderWords = 14;
    private const int RowWords = 18;

    // Rows past which a stated count is not trusted.
    private const int MaxRows = 2048;
    /// <summary>
    /// 14 + 2048 × 18 = 36878 words, read into the same buffer every frame.
    /// </summary>
    private readonly uint[] _words = new uint[HeaderWords + MaxRows * RowWords];

    private SubViewport _viewport;
    private Node3D _root;
    private Camera3D _camera;
    private uint _holder;
    private uint _serial = uint.MaxValue;
    private long _frames;
    private bool _bridgeMissing;

    private readonly Dictionary<uint, Piece> _pieces = new();
    private readonly List<uint> _gone = new();

    // Meshes keyed by the hash they load under. A null entry is a hash that did not resolve, kept so it is asked about once.
    private readonly Dictionary<uint, Mesh> _meshes = new();
    private readonly HashSet<uint> _loading = new();
    private readonly ConcurrentQueue<(uint Hash, Mesh Mesh)> _loaded = new();
    private readonly HashSet<uint> _reported = new();

    private sealed class Piece
    {
        public required MeshInstance3D Node;
        public uint Model;
        public long Seen;
    }

    [DllImport("peldelix_hostbridge")]
    private static extern uint PeldelixHostGetFable3MapTable([Out] uint[] words, uint capacity);

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Stretch = true;
        Visible = false;

        // The viewport does not render until Present turns it on.
        _viewport = new SubViewport
        {
            Name = "Table",
            OwnWorld3D = true,
            TransparentBg = false,
            HandleInputLocally = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
        };
        AddChild(_viewport);

        _root = new Node3D { Name = "Root" };
        _viewport.AddChild(_root);

        _camera = new Camera3D { Name = "MapCamera", Current = true };
        _root.AddChild(_camera);

        // A fixed key light, with some ambient fill besides.
        _root.AddChild(new WorldEnvironment
        {
            Name = "Environment",
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = Colors.Black,
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.55f, 0.55f, 0.55f),
            },
        });
        _root.AddChild(new DirectionalLight3D { Name = "Key", RotationDegrees = new Vector3(-55f, 30f, 0f) });
    }

    public override void _Process(double delta)
    {
        // A window that changed shape: keep the picture filling it, every frame.
        var view = GetViewportRect().Size;
        // A zero-size window, such as a minimised one, keeps the last size.
        if (Size != view && view.X > 0f && view.Y > 0f)
        {
            Position = Vector2.Zero;
            Size = view;
        }

        // Loads finish off the main thread and arrive only through this queue, so the dictionaries
        // are touched on this thread alone. A null result is kept, so a failed model is never
        // asked for again.
        while (_loaded.TryDequeue(out var done))
            {_ = _loading.Remove(done.Hash); _meshes[done.Hash] = done.Mesh;}

        uint words = Read();
        // A block shorter than the header counts as nobody presenting.
        uint holder = words >= HeaderWords ? _words[0] : 0u;

        if (holder == 0)
        {
            // Nothing is presenting.
            Present(false);
            return;
        }

        // A new holder drops every piece of the old one. Resetting the serial makes the next build
        // print.
        if (holder != _holder)
        {
            Clear();
            _holder = holder;
            _serial = uint.MaxValue;    // print the first build over again
        }

        Present(true);
        // When the guest states no camera, the last placement stays.
        if (_words[1] != 0u)
            {PlaceCamera();}
        _frames++;

        // Only the words that came back count as rows; on a first read of a larger block the tail is as it was at startup.
        int count = Math.Min(Math.Min((int)_words[HeaderWords - 1], MaxRows), (int)((words - HeaderWords) / RowWords));

        if (_words[12] != _serial)
        {
            _serial = _words[12];
            GD.Print($"[map-table] holder {holder:X8}: {count} meshes, camera {(_words[1] != 0u ? "stated" : "not stated")}");
        }

        for (int i = 0; i < count; i++)
            {Place(HeaderWords + i * RowWords);}

        // Whatever the guest stopped drawing this frame is taken away rather than left behind.
        _gone.Clear();
        // Pieces are keyed by stamp. They are collected first and removed afterwards, because the
        // dictionary cannot change while it is enumerated.
        foreach (var (hash, piece) in _pieces)
        {
            if (piece.Seen != _frames)
            {
                piece.Node.QueueFree();
                _gone.Add(hash);
            }
        }
        foreach (uint hash in _gone)
            {_ = _pieces.Remove(hash);}
    }

    // ------------------------------------------------------------------ the snapshot

    private uint Read()
    {
        if (_bridgeMissing || !HostBridge.IsGuestUp)
            {return 0;}
        try
        {
            return PeldelixHostGetFable3MapTable(_words, (uint)_words.Length);
        }
        catch (EntryPointNotFoundException)
        {
            // Once the entry point is missing, the bridge is not called again for the life of this
            // node.
            _bridgeMissing = true;
            return 0;
        }
    }

    private void Present(bool on)
    {
        // The log line and the viewport mode change only on a real change of state.
        if (Visible == on)
            {return;}

        Visible = on;
        Presented = on;
        _viewport.RenderTargetUpdateMode = on ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        GD.Print(on ? $"[map-table] holder {_holder:X8} presented" : $"[map-table] holder {_holder:X8} no longer presented");
    }

    private void Clear()
    {
        foreach (var piece in _pieces.Values)
            {piece.Node.QueueFree();}
        _pieces.Clear();
    }

    // ------------------------------------------------------------------ placing a piece

    private float F(int at) => BitConverter.UInt32BitsToSingle(_words[at]);

    /// <summary>
    /// Basis rows of a quaternion; the identity where its magnitude says there was none.
    /// </summary>
    private static (Vector3 Right, Vector3 Up, Vector3 Back) Rows(float x, float y, float z, float w)
    {
        float n = x * x + y * y + z * z + w * w;
        if (!float.IsFinite(n) || n < 1e-6f)
            {return (new(1f, 0f, 0f), new(0f, 1f, 0f), new(0f, 0f, 1f));}

        // The standard quaternion rotation, written out; right and up are columns of the guest matrix, so they are rows here.
        float s = 2f / n;
        return (
            new(1f - (s * (y * y + z * z)), s * (x * y + (w * z)), s * ((x * z) - (w * y))),
            new(s * ((x * y) - (w * z)), 1f - (s * ((x * x) + (z * z))), s * ((y * z) + (w * x))),
            new(s * ((x * z) + (w * y)), s * ((y * z) - (w * x)), 1f - (s * ((x * x) + (y * y))))
        );
    }

    /// <summary>
    /// Set the scene camera to the guest's.
    /// </summary>
    /// <remarks>
    /// The position and the rotation say where it stands, where it looks and which way is up; the two distances are the near and far cut it renders. Everything is swapped into Godot's coordinates rather than carried over: guest (x, y, z) becomes godot (-x, z, y).
    /// </remarks>
    private void PlaceCamera()
    {
        var position = new Vector3(F(2), F(3), F(4));
        // The guest camera looks along its second row and takes its third as up, so these names
        // differ from the tuple Rows returns.
        var (_, baseRow, upRow) = Rows(F(5), F(6), F(7), F(8));

        var at = ToGodot(position);
        var back = -ToGodot(baseRow).Normalized();
        var up = ToGodot(upRow);
        // Up is made square to back before the basis is built. A zero or unset rotation leaves up
        // short, and the check below returns before the camera moves.
        up = (up - (back * up.Dot(back))).Normalized();   // a row that came back slightly off square, held true

        if (!at.IsFinite() || !back.IsFinite() || !up.IsFinite() || up.LengthSquared() < 0.5f)
            {return;}   // not set yet, or set with nothing in it

        // The camera looks down -Z, so back is the Z column. up × back gives the right-handed X
        // column.
        _camera.GlobalTransform = new Transform3D(new Basis(up.Cross(back), up, back), at);

        // Radians on the guest's side, degrees on the camera. The viewport already has its window's shape, so no aspect is set.
        float fov = Mathf.RadToDeg(F(9));
        if (fov is > 1f and < 179f)
            {_camera.Fov = fov;}
        float near = F(10), far = F(11);
        if (near > 0f && far > near)
        {
            _camera.Near = near;
            _camera.Far = far;
        }
    }

    private void Place(int at)
    {
        uint stamp = _words[at];
        uint hash = _words[at + 1];

        var mesh = MeshOf(hash);
        if (mesh == null)
        {
            // No model for it yet: keep any piece already up, and try it next frame. Models load in the background, so a miss here is expected rather than a failure.
            if (_pieces.TryGetValue(stamp, out var kept))
                {kept.Seen = _frames;}
            return;
        }

        if (!_pieces.TryGetValue(stamp, out var piece))
        {
            var node = new MeshInstance3D { Name = $"Piece_{stamp:X}" };
            _root.AddChild(node);
            piece = new Piece { Node = node };
            _pieces[stamp] = piece;
        }

        piece.Seen = _frames;
        if (piece.Model != hash || piece.Node.Mesh != mesh)
        {
            // The mesh is only re-assigned when it changed.
            piece.Model = hash;
            piece.Node.Mesh = mesh;
        }

        (Vector3 right, Vector3 up, Vector3 back) = Rows(F(at + 5), F(at + 6), F(at + 7), F(at + 8));
        var position = new Vector3(F(at + 9), F(at + 10), F(at + 11));
        float scale = F(at + 12);

        // Guest space, with the recorded scale applied and nothing more.
        Vector3 Guest(Vector3 file) => ((right * file.X) + (up * file.Y) + (back * file.Z)) * scale + position;
        if (!float.IsFinite(scale) || scale <= 0f)
            {scale = 1f;}

        var origin = ToGodot(position);
        // Columns are the images of Godot's right, back and down axes. With no rotation and scale
        // 2 they come out (-2,0,0), (0,2,0) and (0,0,-2), a determinant of 8, so the piece turns
        // without mirroring.
        var basis = new Basis(
            ToGodot(Guest(Vector3.Right)) - origin,
            ToGodot(Guest(Vector3.Back)) - origin,
            ToGodot(Guest(Vector3.Down)) - origin
        );

        // A piece at a non-finite position stays in the table, hidden, and comes back once its
        // position is finite again.
        if (!origin.IsFinite())
        {
            piece.Node.Visible = false;
            return;
        }

        piece.Node.Transform = new Transform3D(basis, origin);

        // The fade the guest drew the piece with; near full visibility counts as opaque.
        float visibility = Math.Clamp(F(at + 17), 0f, 1f);
        piece.Node.Visible = visibility > 0f;
        // The cut-off is 1 - 1/256, about 0.996. A visibility of 0.25 gives a transparency of
        // 0.75.
        piece.Node.Transparency = visibility < (1f - (1f / 256f)) ? 1f - visibility : 0f;

        // The tint the guest drew the piece with, under the material each engine used.
        piece.Node.SetInstanceShaderParameter(
            Engine_ClassicMaterial.Active ? ClassicTint : ModernTint,
            new Vector4(F(at + 13), F(at + 14), F(at + 15), F(at + 16))
        );
    }

    private static readonly StringName ClassicTint = "ps_g_StandardMaterialTintColour";
    private static readonly StringName ModernTint = "entity_tint";

    private Mesh MeshOf(uint hash)
    {
        if (_meshes.TryGetValue(hash, out var mesh))
            {return mesh;}
        if (_loading.Contains(hash))
            {return null;}

        string path = Engine_PropModelIndex.Resolve(hash);
        if (path == null)
        {
            _meshes[hash] = null;
            if (_reported.Add(hash))
                {GD.Print($"[map-table] model {hash:X8}: the props index names no model for it");}
            return null;
        }

        _ = _loading.Add(hash);
        _ = Task.Run(() =>
        {
            Mesh loaded = null;
            try
            {
                loaded = ResourceLoader.Load<Mesh>("game://" + path, "Mesh", ResourceLoader.CacheMode.Reuse);
            }
            catch (Exception)
            {
                loaded = null;
            }
            // A mesh with no surfaces counts the same as a failed load.
            _loaded.Enqueue((hash, loaded != null && loaded.GetSurfaceCount() > 0 ? loaded : null));
        });
        return null;
    }

    /// <summary>
    /// Guest space, Z up, into Godot's, Y up.
    /// </summary>
    private static Vector3 ToGodot(Vector3 guest) => new(-guest.X, guest.Z, guest.Y);
}
