/*
 * Turns the current sky theme and sky frame into a sun direction and a sun-disc source for post
 * effects, and shares them with readers through one locked struct. Ensure creates one node and
 * adds it under the scene root in a deferred call, but only when a rendering device exists and no
 * live node is already held. _Process calls Apply only when the sky or frame instance or its
 * revision changes, or while retrying a disc texture that has not loaded. It then publishes a
 * fresh Sources under the lock, which Snapshot copies out. _ExitTree resets the published value to
 * one that points up.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Level;
using Peldelix.Models;

namespace Peldelix.Lighting;

[Tool]
public partial class Engine_PostFxSunSources : Node {
    public const string NodeName = "PostFxSunSources";
    public const float SunBeamsIntensityDivisor = 6f;
    public const int BeamsMode = 0;
    public const int DiscMode = 1;

    /// <summary>
    /// Gate guards _published, which _Process and _ExitTree write and Snapshot reads. Because
    /// Sources is a struct, the assignment inside the lock hands each reader its own copy.
    /// </summary>
    private static readonly object Gate = new();
    private static Sources _published = new() { SunDirection = Vector3.Up };
    private static readonly AtmosphereState _frameAtmosphere = new();
    /// <summary>
    /// Ensure sets this before the deferred AddChild runs, so a second Ensure call made before the
    /// node joins the tree finds a valid instance and does not create another node.
    /// </summary>
    private static Engine_PostFxSunSources? _current;
    private Vector3 _sunDirection = Vector3.Up;
    private SkyTheme? _lastSky;
    private SkyFrame? _lastFrame;
    private int _lastSkyRevision;
    private int _lastFrameRevision;
    private readonly Dictionary<uint, Texture2D?> _textures = new();
    private readonly HashSet<uint> _reported = new();
    private Source _disc;
    private bool _discEnabled;
    /// <summary>
    /// This caps disc-texture retries at 60 frames after each sky change.
    /// </summary>
    private const int TextureAttempts = 60;
    private int _attempts;

    public struct Source {
        public Rid TextureRid;
        public Vector3 Colour;
        public Vector2 Half;
        public float Distance;
        public int Mode;
        public bool Active;
    }

    public struct Sources {
        public Vector3 SunDirection;
        public Source Beams;
        public Source Disc;
    }

    public static void Snapshot(out Sources sources) {
        lock (Gate)
            sources = _published;
    }

    public static void Ensure(Node context) {
        if (RenderingServer.GetRenderingDevice() == null)
            return;
        if (_current != null && GodotObject.IsInstanceValid(_current))
            return;
        SceneTree tree = context.GetTree();
        if (tree == null)
            return;
        Engine_PostFxSunSources node = new() { Name = NodeName };
        _current = node;
        tree.Root.CallDeferred(Node.MethodName.AddChild, node);
    }

    public override void _ExitTree() {
        if (_current == this)
            _current = null;
        lock (Gate)
            _published = new Sources { SunDirection = Vector3.Up };
    }

    public override void _Process(double delta) {
        using Engine_FramePhases.Scope _p = Engine_FramePhases.Measure("postfxsunsources");
        if (Engine_PostFxUnseen.Now)
            return;
        SkyTheme? sky = Engine_PostFxParams.Sky;
        SkyFrame? frame = Engine_PostFxParams.Frame;
        if (sky != null && frame != null) {
            bool skyChanged = sky != _lastSky || sky.Revision != _lastSkyRevision;
            bool contentChanged = skyChanged || frame != _lastFrame
                || frame.Revision != _lastFrameRevision;
            // A retry happens only while the sky declares a disc texture and the disc still has no
            // valid RID. Fewer than 60 attempts must have been made, and
            // Engine_GuestFrame.HalfRate must be true.
            bool textureRetry = _attempts < TextureAttempts && Engine_GuestFrame.HalfRate
                && sky.HasSunDiscTexture && !_disc.TextureRid.IsValid;
            // A sky change restarts the count. Once 60 retries have failed, Apply runs again only
            // when the content changes.
            if (skyChanged) {
                _attempts = 0;
            } else if (textureRetry) {
                _attempts++;
            }
            if (contentChanged || textureRetry) {
                Apply(sky, frame);
                _lastSky = sky;
                _lastFrame = frame;
                _lastSkyRevision = sky.Revision;
                _lastFrameRevision = frame.Revision;
            }
        }
        bool masterOn = Engine_PostFxParams.Enabled;
        Source disc = _disc;
        // Active is worked out every frame from the master switch, bloom and _discEnabled, so
        // toggling those flags takes effect without running Apply again.
        disc.Active = masterOn && _discEnabled && Engine_PostFxParams.Bloom;
        lock (Gate) {
            _published = new Sources {
                SunDirection = _sunDirection,
                Disc = disc
            };
        }
    }

    private void Apply(SkyTheme sky, SkyFrame frame) {
        float[] p = Engine_CelestialElements.ElementParams(sky);
        AtmosphereState atm = _frameAtmosphere;
        Engine_SkyAtmosphere.Compute(Engine_SkyAtmosphere.FromFrameScratch(frame, sky), atm);
        float[] sunColour = atm.SunElementColour;
        Vector3 dir = Engine_SkyFrame.ToGodot(frame.SunDirection);
        // A direction of length 1e-6 or less (squared length 1e-12) falls back to up, so
        // Normalized never runs on a zero vector.
        _sunDirection = dir.LengthSquared() > 1e-12f ? dir.Normalized() : Vector3.Up;

        bool brightEnough = frame.SkyParams[0] >= 0.0001f;
        Rid discTexture = sky.HasSunDiscTexture
            ? LoadTextureRid(sky.SunDiscTextureHash)
            : default;
        // Each channel is its element parameter times p[7] times the sun element colour. For
        // example, p[8]=0.5, p[7]=2 and sunColour[0]=1 give discR=1.
        float discR = p[8] * p[7] * sunColour[0];
        float discG = p[9] * p[7] * sunColour[1];
        float discB = p[10] * p[7] * sunColour[2];
        // The disc is enabled only with a valid texture, SkyParams[0] of at least 0.0001, p[7] of
        // at least 1e-4 and a colour channel sum above 1e-5.
        _discEnabled = discTexture.IsValid && brightEnough && p[7] >= 1e-4f
            && discR + discG + discB > 1e-5f;
        // The half size is p[6] scaled by 300 on both axes, so p[6]=0.1 gives 30 by 30.
        _disc = new Source {
            TextureRid = discTexture,
            Colour = new Vector3(discR, discG, discB),
            Half = new Vector2(p[6] * 300f, p[6] * 300f),
            Distance = 1900f,
            Mode = DiscMode,
        };
    }

    private Rid LoadTextureRid(uint hash) {
        // A cached null marks a recorded failure, so it returns an empty RID without loading
        // again.
        if (_textures.TryGetValue(hash, out Texture2D? cached))
            return cached?.GetRid() ?? default;
        Texture2D? texture = Engine_EnvironmentTextures.Load(hash,
            Engine_BnkMeshLoader.ReadBytes, out string diag);
        if (texture != null) {
            _textures[hash] = texture;
            return texture.GetRid();
        }
        // A failure is cached and logged once per hash, either when the loader gave a diagnostic
        // or on the last retry. Otherwise nothing is cached, so the next retry tries the load
        // again.
        if ((diag.Length != 0 || _attempts >= TextureAttempts - 1) && _reported.Add(hash)) {
            _textures[hash] = null;
            GD.Print(diag.Length == 0
                ? $"[postfx] sun source texture 0x{hash:X8} unresolved after "
                  + $"{TextureAttempts} attempt(s)"
                : $"[postfx] sun source texture '{diag}' did not decode");
        }
        return default;
    }
}
