using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Models;
using Peldelix.Textures;
namespace Peldelix.Fx;

/// <summary>
/// World decals from the decal feed: each ring slot becomes a top-level Godot
/// Decal placed from the guest position and direction. Static decals project
/// onto the static receiver layer only; owned decals are re-placed every pump.
/// Decals pump only on a changed readback frame.
/// </summary>
public partial class Engine_ModernDecals : Node3D
{
    /// <summary>
    /// Godot numbers layers from 1, so layer 10 is bit 9 of the mask: 1 &lt;&lt; 9 = 512.
    /// </summary>
    public const int StaticDecalReceiverLayer = 10;
    public const uint StaticDecalReceiverLayerMask = 512u;
    /// <summary>
    /// The fade starts at 44.8 units and completes at 44.8 + 19.2 = 64.
    /// </summary>
    private const float FadeBegin = 44.8f;
    private const float FadeLength = 19.2f;

    private readonly Engine_DecalFeed _feed = new();
    /// <summary>
    /// One slot per ring index, pairing each node with the serial of the decal it was built for.
    /// </summary>
    private readonly (uint Serial, Decal? Node)[] _drawn = new (uint, Decal?)[50];
    /// <summary>
    /// Failed loads are cached too, as a null texture, so a missing texture is not read from disk
    /// again on every pump.
    /// </summary>
    private readonly Dictionary<uint, (Texture2D? Texture, bool Alpha)> _textures = new();
    private bool _pumpedOnce;

    public static Engine_ModernDecals? Instance { get; private set; }
    public int Drawn { get; private set; }

    public override void _ExitTree()
    {
        if (Instance == this)
        {
            // Cleared only when this node is the registered one, so a stale node leaving the tree
            // does not drop a newer instance.
            Instance = null;
        }
    }

    public static Engine_ModernDecals Ensure(Node host)
    {
        // The cached instance is reused only while it is valid and still a child of this host.
        if (Instance is not null && GodotObject.IsInstanceValid(Instance) && Instance.GetParent() == host)
        {
            return Instance;
        }
        // A node already under the host with this name is adopted rather than duplicated.
        var existing = host.GetNodeOrNull<Engine_ModernDecals>(nameof(Engine_ModernDecals));
        if (existing is not null)
        {
            Instance = existing;
            return existing;
        }
        var made = new Engine_ModernDecals { Name = nameof(Engine_ModernDecals) };
        host.AddChild(made);
        Instance = made;
        return made;
    }

    public void Pump()
    {
        // Once a changed readback has drawn, an unchanged pass is a no-op: no
        // decal transform or lifetime moves without a changed snapshot.
        if (_pumpedOnce && !Engine_GuestFrame.Changed)
        {
            return;
        }
        // The first pump always runs, even on an unchanged frame, so decals appear before the
        // first change.
        _pumpedOnce = true;
        _feed.Pump();
        ReadOnlySpan<Engine_DecalFeed.Decal?> ring = _feed.Ring;
        int drawn = 0;
        for (int index = 0; index < ring.Length; index++)
        {
            Engine_DecalFeed.Decal? decal = ring[index];
            var upload = _drawn[index].Node;
            // A different serial means the ring slot now holds another decal; the old node is
            // freed before a new one is built.
            if (upload is not null && (decal is null || _drawn[index].Serial != decal.Serial))
            {
                upload.QueueFree();
                _drawn[index] = default;
            }
            if (decal is not null)
            {
                if (_drawn[index].Node is null)
                {
                    Decal? made = Make(decal);
                    if (made is null)
                    {
                        // A decal without a texture gets no node and is not counted; Make is tried
                        // again on the next pump.
                        continue;
                    }
                    AddChild(made);
                    _drawn[index] = (decal.Serial, made);
                    Place(made, decal);
                }
                else if (decal.Owner != 0)
                {
                    // Static decals (Owner 0) are placed once when built and never moved
                    // afterwards.
                    Place(_drawn[index].Node!, decal);
                }
                drawn++;
            }
        }
        Drawn = drawn;
    }

    private Decal? Make(Engine_DecalFeed.Decal decal)
    {
        if (!_textures.TryGetValue(decal.Texture, out (Texture2D? Texture, bool Alpha) slot))
        {
            slot = (Engine_EnvironmentTextures.Load(decal.Texture, Engine_BnkMeshLoader.ReadBytes,
                out string _, out bool alpha), alpha);
            _textures[decal.Texture] = slot;
        }
        if (slot.Texture is null)
        {
            return null;
        }
        bool hasAlpha = slot.Alpha;
        return new Decal
        {
            // Decals are top-level: they are placed in global space.
            TopLevel = true,
            TextureAlbedo = hasAlpha ? slot.Texture : null,
            TextureEmission = hasAlpha ? null : slot.Texture,
            AlbedoMix = hasAlpha ? 1f : 0f,
            // Textures with alpha draw as albedo; the rest glow additively
            // through the emission term.
            EmissionEnergy = hasAlpha ? 1f : 1.5f,
            // No normal fade: the decal projects on footprint overlap alone.
            NormalFade = 0f,
            DistanceFadeEnabled = true,
            DistanceFadeBegin = FadeBegin,
            DistanceFadeLength = FadeLength,
            // Owned decals project on every layer but 22; static decals only
            // onto the static receiver layer.
            CullMask = decal.Owner != 0
                ? ~(1u << 21)
                : StaticDecalReceiverLayerMask,
        };
    }

    private static void Place(Decal node, Engine_DecalFeed.Decal decal)
    {
        Vector3 normal = decal.Direction.Normalized();
        // Guest Z maps to Godot up. When Direction is parallel to it, the cross product vanishes
        // and X is used as the tangent instead, for example Direction (0, 0, -1).
        Vector3 tangent = normal.Cross(new Vector3(0f, 0f, 1f));
        if (tangent.LengthSquared() < 1e-8f)
        {
            tangent = new Vector3(1f, 0f, 0f);
        }
        else
        {
            tangent = tangent.Normalized();
        }
        Vector3 bitangent = tangent.Cross(normal).Normalized();
        // Godot decals project along local -Y, so Y = -normal projects along Direction. t × (-n) =
        // -b keeps the basis right-handed.
        var basis = new Basis(ToGodot(tangent), ToGodot(-normal), ToGodot(-bitangent));
        // Half extents are clamped to 0.01. Half (0.5, 0.2) gives width 1, height 0.4 and
        // projection depth max(1, 0.4, 0.5) = 1.
        float width = 2f * Mathf.Max(decal.Half.X, 0.01f);
        float height = 2f * Mathf.Max(decal.Half.Y, 0.01f);
        node.Size = new Vector3(width, Mathf.Max(Mathf.Max(width, height), 0.5f), height);
        node.GlobalTransform = new Transform3D(basis, ToGodot(decal.Position));
    }

    /// <summary>
    /// Negates X and swaps Y with Z: (1, 2, 3) becomes (-1, 3, 2). The determinant is +1, so
    /// handedness is kept.
    /// </summary>
    private static Vector3 ToGodot(Vector3 guest) => new(-guest.X, guest.Z, guest.Y);
}
