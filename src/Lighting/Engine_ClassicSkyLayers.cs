namespace Peldelix.Lighting;

using Godot;

/// <summary>
/// The celestial bodies that <c>skybox.gdshader</c> composites from its own transform.
/// Each slot's direction, angular size and separate far distance live in a
/// per-body uniform block.
///
/// <para><see cref="Publish"/> and <see cref="Snapshot"/> are serialised by <see cref="Engine_ClassicSkyLayers.Gate"/>: the renderer thread publishes here while the streaming threads read, and each is a plain struct copy.</para>
/// </summary>
public static class Engine_ClassicSkyLayers
{
    /// <summary>Mono celestial-body visibility for one eye.</summary>
    public const string VisibilityName = "fable_celestial_visibility";

    /// <summary>Second-eye mono celestial-body visibility for the XR sky.</summary>
    public const string VisibilitySecondName = "fable_celestial_visibility_second";

    public const float QueryPixels = 230400f;

    private static bool _any;
    private static ImageTexture? _placeholder;
    private static bool _registered;
    private static readonly object Gate = new();
    private static readonly Frame _published = new();
    /// <summary>
    /// Indexed by view, so only 0 and 1 fit. It lets WithdrawVisibility tell whether the caller's
    /// texture is still the published one.
    /// </summary>
    private static readonly Texture2Drd?[] _visibilities = new Texture2Drd?[2];

    /// <summary>
    /// A class, so Snapshot can fill a caller-owned instance in place. Sprite is a struct, so each
    /// field assignment copies its values.
    /// </summary>
    public sealed class Frame
    {
        public Sprite SunBeams, MoonBloom, SunDisc;
        public float SunDiscSize, MoonSize;
    }

    /// <summary>Global binding for a view's mono celestial-body mask.</summary>
    public static string VisibilityFor(int view) =>
        view == 0 ? VisibilityName : VisibilitySecondName;

    /// <summary>
    /// The mono occlusion mask published for eye zero.
    /// </summary>
    public static Texture2Drd? Visibility { get; private set; }

    /// <summary>
    /// view indexes a two-slot array, so it must be 0 or 1. Registration runs first because a
    /// global shader parameter must exist before it can be set.
    /// </summary>
    public static void PublishVisibility(int view, Texture2Drd texture)
    {
        EnsureRegistered();
        _visibilities[view] = texture;
        if (view == 0) Visibility = texture;
        RenderingServer.GlobalShaderParameterSet(VisibilityFor(view), texture);
    }

    public static void WithdrawVisibility(int view, Texture2Drd texture)
    {
        // Only the texture still published for this view is withdrawn, so a late withdraw of an
        // older mask leaves a newer one in place.
        if (view is < 0 or > 1 || !ReferenceEquals(_visibilities[view], texture)) return;
        _visibilities[view] = null;
        if (view == 0) Visibility = null;
        // The view falls back to the placeholder rather than null, so shaders keep a texture bound
        // to the sampler.
        RenderingServer.GlobalShaderParameterSet(VisibilityFor(view), _placeholder);
    }

    /// <summary>Stores the latest far-sky layers for <see cref="Snapshot"/>.</summary>
    public static void Publish(in Sprite beams, in Sprite bloom, in Sprite disc, float sunDiscSize, float moonSize)
    {
        lock (Gate)
        {
            _published.SunBeams = beams;
            _published.MoonBloom = bloom;
            _published.SunDisc = disc;
            _published.SunDiscSize = sunDiscSize;
            _published.MoonSize = moonSize;
            // Set only here and never cleared, so after the first Publish every Snapshot returns
            // true.
            _any = true;
        }
    }

    /// <summary>
    /// Copies the most recent publication into a caller-owned frame.
    /// Returns false when nothing has been published yet.
    /// </summary>
    public static bool Snapshot(Frame into)
    {
        lock (Gate)
        {
            if (!_any) return false;
            into.SunBeams = _published.SunBeams;
            into.MoonBloom = _published.MoonBloom;
            into.SunDisc = _published.SunDisc;
            into.SunDiscSize = _published.SunDiscSize;
            into.MoonSize = _published.MoonSize;
            return true;
        }
    }

    public static void EnsureRegistered()
    {
        if (_registered) return;
        _registered = true;
        // A 2x1 single-channel float image reading 1.0 in red everywhere. Both views sample it
        // until a mask is published.
        var image = Image.CreateEmpty(2, 1, false, Image.Format.Rf);
        image.Fill(new Color(1f, 0f, 0f));
        _placeholder = ImageTexture.CreateFromImage(image);
        RenderingServer.GlobalShaderParameterAdd(VisibilityName,
            RenderingServer.GlobalShaderParameterType.Sampler2D, _placeholder);
        RenderingServer.GlobalShaderParameterAdd(VisibilitySecondName,
            RenderingServer.GlobalShaderParameterType.Sampler2D, _placeholder);
    }

    public struct Sprite
    {
        public bool Active;
        public Vector3 Direction;
        public float Distance;
        public Vector2 Half;
        public Vector4 Colour;
        public Rid Texture;
        public Vector4 Uv;
    }
}
