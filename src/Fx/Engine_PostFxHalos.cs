using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Fx;

/// <summary>
/// The halo rail. Every registered light in the scene gets a disc at its
/// position, sized by its range and tinted+exposed by the same linear colour
/// the light renders with, scaled by its current energy and distance fade.
///
/// Lights register themselves once; models rendered by the guest are reported
/// through the host's guest-halo mailbox, drained once a frame. A halo's sprite
/// is the bank's flare texture, decoded on the CPU and uploaded to ONE texture
/// array the rail shader indexes per halo - or the procedural disc when the
/// bank has no art.
///
/// Sky bodies publish their own halos by key through <see cref="PublishSky"/>.
/// </summary>
[Tool]
public partial class Engine_PostFxHalos : Node
{
    /// <summary>Name of the per-viewport node.</summary>
    public const string NodeName = "PostFxHalos";

    /// <summary>Resolution each bank sprite is built at before joining the array.</summary>
    public const int SpriteSize = 128;

    /// <summary>
    /// Sprite world half-width per unit of the light's own omni range.</summary>
    public const float HalfPerRange = 0.15f;
    /// <summary>
    /// Mailbox stride per guest halo: slots 0-2 are the position in host axes, 3 the half-width,
    /// 4-6 the colour and 10 the texture hash as float bits. The buffer holds 1024 halos.
    /// </summary>
    private const int GuestHaloFloats = 12;                  // position, half-width, colour, texture hash bits

    /// <summary>Smallest sprite world half-width; also used for non-omni lights.</summary>
    public const float HalfMin = 0.25f;

    /// <summary>Largest sprite world half-width derived from an omni range.</summary>
    public const float HalfMax = 1.5f;

    /// <summary>Folder the bank flare textures are looked up in.</summary>
    private const string SourceDirectory = "art/fx/pfx_textures/";

    private static Engine_PostFxHalos _current;

    /// <summary>
    /// Test-time kill-switch. While <see cref="Engine_PostFxUnseen.Now"/> is set the
    /// halos are never seen, so the frame's work is skipped: dead lights are pruned
    /// from the registry and the published snapshot is cleared so no stale halos
    /// reach the next frame's read.
    /// </summary>
    private static bool SkipUnseen()
    {
        if (!Engine_PostFxUnseen.Now)
        {
            return false;
        }

        using (Gate.Hold())
        {
            // Iterating backwards keeps RemoveAt from skipping the next entry.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (!GodotObject.IsInstanceValid(Entries[i].Light))
                {
                    Entries.RemoveAt(i);
                }
            }

            if (Published.Count != 0)
            {
                Published.Clear();
            }
        }

        return true;
    }

    /// <summary>
    /// One registered halo. <paramref name="TextureHash"/> identifies the bank's
    /// flare texture; 0 = no bank / no art.
    /// </summary>
    public readonly record struct Halo(Light3D Light, uint TextureHash);

    /// <summary>
    /// Guards Entries, Sky, SkyVisibility, Published and _publishedArray, all shared across
    /// threads.
    /// </summary>
    private static readonly Engine_TracedLock Gate = new("post-FX halos");
    private static readonly List<Halo> Entries = new();

    /// <summary>
    /// Record a light for halo rendering. One call per light; the entry is dropped
    /// once the light is no longer a valid instance.
    /// </summary>
    public static void Register(Light3D light, uint textureHash)
    {
        if (light is null)
        {
            return;
        }

        using var scope = Gate.Hold();
        // Duplicates are not checked; registering a light twice draws two halos.
        Entries.Add(new Halo(light, textureHash));
    }

    /// <summary>
    /// A sky-owned halo: placed along <paramref name="Direction"/> from the camera at
    /// <paramref name="Distance"/>, with <paramref name="WorldHalf"/> as its half-width
    /// and an optional sprite region [<paramref name="SpriteU0"/>, <paramref name="SpriteU1"/>].
    /// </summary>
    public readonly record struct SkyHalo(Vector3 Direction, float Distance, float WorldHalf, Vector3 Colour, Texture2D Sprite, bool Active, float SpriteU0 = 0f, float SpriteU1 = 1f);

    private static readonly Dictionary<string, SkyHalo> Sky = new();
    private static readonly Dictionary<string, float> SkyVisibility = new();

    /// <summary>
    /// Publish a sky-owned halo under a stable key. Each publish REPLACES the key's
    /// previous halo; one with <see cref="SkyHalo.Active"/>=false is not drawn.
    /// </summary>
    public static void PublishSky(string key, SkyHalo halo)
    {
        using var scope = Gate.Hold();
        Sky[key] = halo;
    }

    public static void SetSkyVisibility(string key, float visibility)
    {
        using var scope = Gate.Hold();
        // Clamped to [0, 1], so the squared fade in _Process never brightens a halo.
        SkyVisibility[key] = Math.Clamp(visibility, 0f, 1f);
    }

    /// <summary>The host-written guest-halo mailbox, drained with one call per frame.</summary>
    private readonly float[] _guestHalos = new float[GuestHaloFloats * 1024];

    /// <summary>
    /// One placed halo in world space: absolute position, linear colour already
    /// scaled by the light's energy, world half-width and sprite array layer
    /// (-1 = procedural disc).
    /// </summary>
    public readonly record struct WorldHalo(Vector3 Position, Vector3 Colour, float WorldHalf, float Layer);

    private readonly List<Halo> _live = new();
    private readonly List<WorldHalo> _build = new();
    private readonly List<(SkyHalo Halo, float Visibility)> _sky = new();
    /// <summary>
    /// The crop region is part of the key, so one texture cut into different strips takes separate
    /// layers.
    /// </summary>
    private readonly Dictionary<(ulong Instance, float U0, float U1), float> _spriteLayers = new();
    /// <summary>
    /// Two slots: at most two eyes take part in distance fade; further cameras are ignored.
    /// </summary>
    private readonly Vector3[] _eyes = new Vector3[2];

    /// <summary>
    /// The halos of the last processed frame, published as one snapshot under
    /// <see cref="Gate"/> once the node finishes its evaluation.
    /// </summary>
    private static readonly List<WorldHalo> Published = new();
    private static Rid _publishedArray;

    /// <summary>Copies the published halos and the sprite array they index.</summary>
    public static void Snapshot(List<WorldHalo> into, out Rid spriteArray)
    {
        // Cleared outside the lock; the caller owns this list.
        into.Clear();
        using var scope = Gate.Hold();
        into.AddRange(Published);
        spriteArray = _publishedArray;
    }

    /// <summary>Texture hash → asset path index. Built once from the files in
    /// <see cref="SourceDirectory"/>, each keyed by the hash of its stem, its file
    /// name and its full path.</summary>
    private Dictionary<uint, string> _hashToPath;

    /// <summary>bank .tga hash → sprite array layer (or -1 with no art).</summary>
    private readonly Dictionary<uint, float> _layers = new();
    private readonly List<Image> _sprites = new();
    private readonly List<Texture2DArray> _retained = new(); // keeps the arrays alive for their RD textures
    private readonly HashSet<uint> _reported = new();
    private Rid _arrayRd;
    private bool _arrayDirty;

    /// <summary>Idempotent: one node at a time. Parented to the tree's ROOT rather than the
    /// world, and added deferred so it is safe to call while the tree is busy.</summary>
    public static void Ensure(Node context)
    {
        // Without a RenderingDevice no node is created and no halos are ever published.
        if (!context.IsInsideTree() || RenderingServer.GetRenderingDevice() is null ||
            (_current is not null && GodotObject.IsInstanceValid(_current)))
        {
            return;
        }

        if (!context.IsInsideTree())
        {
            return;
        }

        var tree = context.GetTree();
        var node = new Engine_PostFxHalos { Name = NodeName };
        // Set before the deferred add, so a second call before the node enters the tree does not
        // create another node.
        _current = node;
        tree.Root.CallDeferred(Node.MethodName.AddChild, node);
    }

    // The published handles belong to this node's array; clear them so readers
    // see an empty snapshot until a replacement node processes.
    public override void _ExitTree()
    {
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }

        using var scope = Gate.Hold();
        // Readers see no halos until a replacement node publishes.
        Published.Clear();
        _publishedArray = default;
    }

    public override void _Process(double delta)
    {
        using var phase = Engine_FramePhases.Measure("postfxhalos");
        if (SkipUnseen())
        {
            return;
        }

        // Copy the live registry and the active sky halos under the lock, pruning
        // lights that no longer exist.
        _live.Clear();
        _sky.Clear();
        using (Gate.Hold())
        {
            // Reverse order for safe removal, which also makes _live run newest registration
            // first.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (!GodotObject.IsInstanceValid(Entries[i].Light))
                {
                    Entries.RemoveAt(i);
                    continue;
                }

                _live.Add(Entries[i]);
            }

            foreach (var (key, halo) in Sky)
            {
                if (!halo.Active)
                {
                    continue;
                }

                // A key without a visibility entry draws at full visibility.
                _sky.Add((halo, SkyVisibility.TryGetValue(key, out var visibility) ? visibility : 1f));
            }
        }

        var current = GetViewport()?.GetCamera3D();
        // With no usable camera, sky halos are placed relative to the world origin.
        Vector3 listener = current is not null && GodotObject.IsInstanceValid(current) && current.IsInsideTree()
            ? current.GlobalPosition
            : Vector3.Zero;

        // Distance fade is measured to the nearest eye, so a fading light stays
        // while either eye could still see it.
        int eyeCount = 0;
        foreach (var eye in Engine_Views.Cameras(current))
        {
            // Stops once both slots are filled, so extra cameras cannot overrun the array.
            if (eyeCount == _eyes.Length)
            {
                break;
            }
            if (GodotObject.IsInstanceValid(eye) && eye.IsInsideTree())
            {
                _eyes[eyeCount++] = eye.GlobalPosition;
            }
        }

        _build.Clear();
        foreach (var halo in _live)
        {
            Light3D light = halo.Light;
            if (!GodotObject.IsInstanceValid(light) || !light.IsInsideTree() || !light.IsVisibleInTree())
            {
                continue;
            }

            float energy = light.LightEnergy;
            if (energy <= 0.0001f)
            {
                continue;
            }

            Vector3 pos = light.GlobalPosition;

            // With no valid eye, no distance fade is applied at all.
            if (eyeCount > 0 && light.DistanceFadeEnabled)
            {
                // Gone past begin + length; faded linearly across the length.
                float fadeBegin = light.DistanceFadeBegin;
                float fadeLength = light.DistanceFadeLength;
                float fadeEnd = fadeBegin + fadeLength;
                float nearestSq = float.MaxValue;
                for (int i = 0; i < eyeCount; i++)
                {
                    nearestSq = Mathf.Min(nearestSq, _eyes[i].DistanceSquaredTo(pos));
                }
                // Squared distances are compared so lights fully inside or beyond the fade band
                // need no square root.
                if (nearestSq >= fadeEnd * fadeEnd)
                {
                    continue;
                }
                if (nearestSq > fadeBegin * fadeBegin)
                {
                    float nearest = Mathf.Sqrt(nearestSq);
                    // Example: begin 20 and length 10 give end 30. An eye 25 away gets fade (30 -
                    // 25) / 10 = 0.5. The floor of 0.01 guards against a zero length.
                    float fade = Math.Clamp((fadeEnd - nearest) / Mathf.Max(fadeLength, 0.01f), 0.0f, 1.0f);
                    energy *= fade;
                }
            }

            // The light's linear colour scaled by the energy it renders with right now.
            Color src = Engine_LightColour.Linear(light);
            Vector3 colour = new(src.R * energy, src.G * energy, src.B * energy);
            // A halo dimmed to near black is dropped rather than drawn invisibly.
            if (Mathf.Max(Mathf.Max(colour.X, colour.Y), colour.Z) <= 0.001f)
            {
                continue;
            }

            // Omni lights are sized by their range, clamped; other lights use the floor.
            float worldHalf;
            var omni = light as OmniLight3D;
            // Example: omni range 5 gives 0.75. Range 1 (0.15) is raised to 0.25 and range 20
            // (3.0) is capped at 1.5.
            worldHalf = omni is null
                ? HalfMin
                : Math.Clamp(omni.OmniRange * HalfPerRange, HalfMin, HalfMax);

            _build.Add(new WorldHalo(pos, colour, worldHalf, LayerFor(halo.TextureHash)));
        }

        // Guest-registered halos from the host mailbox: the position is swizzled
        // into Godot's axes and the texture hash travels as float bits.
        if (Engine_ClassicMaterial.Active)
        {
            uint guestHalos = HostBridge.GetLightHalos(_guestHalos);
            for (uint i = 0; i < guestHalos; i++)
            {
                int j = (int)i * GuestHaloFloats;
                Vector3 guestColour = new(_guestHalos[j + 4], _guestHalos[j + 5], _guestHalos[j + 6]);
                if (Mathf.Max(Mathf.Max(guestColour.X, guestColour.Y), guestColour.Z) <= 0.0001f)
                    continue;
                // The host's axes are remapped as (x, y, z) → (-x, z, y), so host (1, 2, 3) lands
                // at Godot (-1, 3, 2).
                Vector3 position = new(-_guestHalos[j], _guestHalos[j + 2], _guestHalos[j + 1]);
                // The hash is read back from the float's raw bits rather than converted
                // numerically, so every uint value survives the trip.
                uint hash = BitConverter.SingleToUInt32Bits(_guestHalos[j + 10]);
                // The guest half-width is used as given, without the HalfMin/HalfMax clamp applied
                // to lights.
                _build.Add(new WorldHalo(position, guestColour, _guestHalos[j + 3], LayerFor(hash)));
            }
        }

        // Sky halos sit along their direction from the camera at their distance,
        // faded by the square of their visibility.
        foreach (var (halo, visibility) in _sky)
        {
            if (halo.Direction.LengthSquared() <= 1e-12f || halo.Distance <= 0.0f)
            {
                continue;
            }

            // Squaring makes visibility 0.5 dim the colour to 0.25.
            float visual = visibility * visibility;
            Vector3 colour = halo.Colour * visual;
            if (Mathf.Max(Mathf.Max(colour.X, colour.Y), colour.Z) <= 0.0001f)
            {
                continue;
            }
            // Placed relative to the camera, so a sky halo keeps its apparent position as the
            // camera moves.
            _build.Add(new WorldHalo(listener + halo.Direction.Normalized() * halo.Distance, colour, halo.WorldHalf, LayerForSprite(halo.Sprite, halo.SpriteU0, halo.SpriteU1)));
        }

        // The array is rebuilt at most once per frame, however many sprites were added during it.
        if (_arrayDirty)
        {
            _arrayDirty = false;
            RebuildArray();
        }

        // Publish this frame's halos together with the sprite array they index.
        using (Gate.Hold())
        {
            Published.Clear();
            Published.AddRange(_build);
            _publishedArray = _arrayRd;
        }
    }

    /// <summary>
    /// The sprite array layer for a runtime texture, optionally cropped to the
    /// horizontal region [u0, u1]. Keyed by instance + region.
    /// </summary>
    private float LayerForSprite(Texture2D sprite, float u0, float u1)
    {
        if (sprite is null || !GodotObject.IsInstanceValid(sprite))
            return -1f;
        var key = (sprite.GetInstanceId(), u0, u1);
        if (_spriteLayers.TryGetValue(key, out float known))
            return known;
        float layer = -1f;
        Image image = Engine_ServerSyncs.Image(sprite);
        if (image is not null && !image.IsEmpty())
        {
            if (image.IsCompressed())
                image.Decompress();
            image.Convert(Image.Format.Rgba8);
            if (u0 > 0f || u1 < 1f)
            {
                int x0 = Math.Clamp((int)MathF.Floor(u0 * image.GetWidth()), 0, image.GetWidth() - 1);
                // x1 is at least x0 + 1, so the region is never empty. Example: width 256 with
                // [0.25, 0.5] gives x0 64 and x1 128, a 64-pixel strip.
                int x1 = Math.Clamp((int)MathF.Ceiling(u1 * image.GetWidth()), x0 + 1, image.GetWidth());
                image = image.GetRegion(new Rect2I(x0, 0, x1 - x0, image.GetHeight()));
            }
            // Every layer is forced to the same RGBA8 format and 128x128 size without mipmaps, as
            // one texture array requires.
            image.Resize(SpriteSize, SpriteSize, Image.Interpolation.Lanczos);
            if (image.HasMipmaps())
                image.ClearMipmaps();
            _sprites.Add(image);
            // The layer is the sprite's list position. Sprites are never removed, so layers
            // already handed out stay valid across rebuilds.
            layer = _sprites.Count - 1;
            _arrayDirty = true;
        }
        // Failures are cached as -1 too, so an unreadable texture is not decoded again.
        _spriteLayers[key] = layer;
        return layer;
    }

    /// <summary>
    /// The sprite layer for a bank texture hash, building it on first sight from the
    /// bank's flare .tga, resized to SpriteSize. Missing files stay -1 and draw as the
    /// procedural disc.
    /// </summary>
    private float LayerFor(uint hash)
    {
        if (_layers.TryGetValue(hash, out float known))
        {
            return known;
        }

        float layer = -1f;
        string path = ResolvePath(hash);
        if (path is null && _hashToPath is null)
        {
            return layer; // index not built yet; looked up again next time
        }
        if (path is not null)
        {
            byte[] data = Engine_GameAssets.Instance?.ReadAllBytes(path);
            if (data is not null && Engine_TexImage.TryCreateImage(data, out _) is { } image)
            {
                if (image.IsCompressed())
                {
                    image.Decompress();
                }
                image.Convert(Image.Format.Rgba8);
                image.Resize(SpriteSize, SpriteSize, Image.Interpolation.Lanczos);
                if (image.HasMipmaps())
                {
                    image.ClearMipmaps();
                }

                _sprites.Add(image);
                layer = _sprites.Count - 1;
                _arrayDirty = true;
            }
        }

        // Reported once per hash so a missing texture never spams.
        if (layer < 0f && _reported.Add(hash))
        {
            GD.Print($"[postfx] halo texture 0x{hash:X8} has no file in {SourceDirectory}; " +
                     "drawing the procedural disc");
        }

        // Once the index is built, the hash is cached even when it resolves to -1, so a later
        // lookup of it never reaches the file system again.
        _layers[hash] = layer;
        return layer;
    }

    private void RebuildArray()
    {
        var images = new Godot.Collections.Array<Image>();
        foreach (var image in _sprites)
        {
            images.Add(image);
        }

        var array = new Texture2DArray();

        // On failure the dirty flag is already cleared, so no retry happens until a new sprite
        // arrives. The previously published array stays in use.
        if (Engine_TextureUpload.CreateLayered(array, images, false) != Error.Ok)
        {
            GD.PrintErr("[postfx] halo sprite array creation failed");
            return;
        }

        // Every built array is kept, not just the newest, so a handle already handed to a reader
        // stays backed by a live texture.
        _retained.Add(array);
        var texRid = array.GetRid();
        // The RD handle only exists on the render thread, so both fields are set there. Until this
        // runs, the previous array's handle stays published.
        RenderingServer.CallOnRenderThread(Callable.From(() =>
        {
            Rid rid = RenderingServer.TextureGetRdTexture(texRid);
            if (rid.IsValid)
            {
                _arrayRd = rid;
                using (Gate.Hold())
                    _publishedArray = rid;
            }
        }));
    }

    private string ResolvePath(uint hash)
    {
        if (_hashToPath is null)
        {
            var gameAssets = Engine_GameAssets.Instance;
            if (gameAssets is null || !gameAssets.IsMounted)
            {
                // The index stays null here, so the next lookup builds it again once the assets
                // are mounted.
                return null; // retried next lookup
            }

            string dir = SourceDirectory.TrimEnd('/');
            var built = new Dictionary<uint, string>();
            foreach (string file in gameAssets.GetFiles(dir))
            {
                string full = dir + "/" + file;
                int dot = file.LastIndexOf('.');
                string stem = dot < 0 ? file : file[..dot];
                // TryAdd keeps the first file on a hash collision. Stem, file name and full path
                // all resolve to the same asset.
                built.TryAdd(FxBank.Fnv1Lower(stem), full);
                built.TryAdd(FxBank.Fnv1Lower(file), full);
                built.TryAdd(FxBank.Fnv1Lower(full), full);
            }

            _hashToPath = built;
        }

        return _hashToPath.TryGetValue(hash, out string path) ? path : null;
    }
}
