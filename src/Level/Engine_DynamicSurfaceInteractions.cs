using System;
using Godot;

namespace Peldelix.Level;

/// <summary>
/// Footprints in settled snow and the roof cover, for the dynamic surface weather. An actor's feet
/// stamp marks where they land on the ground (Engine_DynamicInteractionState keeps and melts them);
/// the marks around the camera are rasterised into the track map and the roofs around it into the
/// roof map, and both are published as the global textures the surface materials read, each with
/// its projection: (1 / extent, 1 / extent, -min.x / extent, -min.y / extent), so that
/// uv = world.xz * xy + zw.
/// </summary>
public partial class Engine_DynamicSurfaceInteractions : Node3D
{
    private static readonly StringName TrackMapName = "dynamic_track_map";
    private static readonly StringName RoofMapName = "dynamic_roof_map";

    /// <summary>The ground footprints are rooted on, in this node's parent's space.</summary>
    public Engine_LandscapeGround? Ground { get; set; }

    private readonly Engine_DynamicInteractionState _state = new();
    private readonly Engine_DynamicFootContact _leftFoot = new();
    private readonly Engine_DynamicFootContact _rightFoot = new();
    private readonly Engine_DynamicRoofMap _roofs = new();
    private readonly float[] _trackPixels =
        new float[Engine_DynamicInteractionState.MapSize * Engine_DynamicInteractionState.MapSize * 2];
    private ImageTexture? _trackTexture;
    private ImageTexture? _roofTexture;
    private int _trackRevision = -1;
    private float _trackErosion;
    private int _roofRevision = -1;
    private Vector2 _trackCentre = new(float.NaN, float.NaN);
    private bool _published;

    /// <summary>Forgets every mark and withdraws both maps from the materials.</summary>
    public void Disable()
    {
        if (!_published)
            return;
        _published = false;
        _state.Reset();
        _leftFoot.Reset();
        _rightFoot.Reset();
        _trackRevision = _roofRevision = -1;
        RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_track_projection, Vector4.Zero);
        RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_roof_projection, Vector4.Zero);
    }

    /// <summary>Leaving with the level withdraws the maps, so no later level's materials read them.</summary>
    public override void _ExitTree() => Disable();

    /// <summary>
    /// One frame: melts the marks by the falling and settled snow, stamps the feet that landed,
    /// and republishes the maps around the camera when they changed. With the surface weather
    /// off, or no ground, everything is withdrawn.
    /// </summary>
    public void Advance(float delta, DynamicActorFeet? feet, Vector3 camera, DynamicWeatherState weather,
        Engine_DynamicSurfaceState surface, bool enabled, float daylight)
    {
        if (!enabled || Ground is null || !camera.IsFinite())
        {
            Disable();
            return;
        }
        _published = true;
        var state = weather.Sanitized();
        _state.Fade(delta, state.SnowFall, surface.Snow);
        if (feet is { } actor && surface.Snow >= 0.02f)
        {
            Step(delta, actor.Left, _leftFoot);
            Step(delta, actor.Right, _rightFoot);
        }

        // The track map follows the camera in whole cells, so marks never swim between texels.
        const float cell = Engine_DynamicInteractionState.MapExtent / Engine_DynamicInteractionState.MapSize;
        var centre = (new Vector2(camera.X, camera.Z) / cell).Round() * cell;
        // Revision moves only when marks come or go; Erosion rises as every mark's strength falls,
        // so the map is also redrawn while the marks melt.
        if (_state.Revision != _trackRevision || _state.Erosion != _trackErosion || centre != _trackCentre)
        {
            _trackRevision = _state.Revision;
            _trackErosion = _state.Erosion;
            _trackCentre = centre;
            _state.Rasterize(_trackPixels, centre);
            _trackTexture = Upload(_trackTexture, _trackPixels, Engine_DynamicInteractionState.MapSize);
            RenderingServer.GlobalShaderParameterSet(TrackMapName, _trackTexture);
            RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_track_projection,
                Projection(centre, Engine_DynamicInteractionState.MapExtent));
        }

        _roofs.Update(new Vector2(camera.X, camera.Z));
        if (_roofs.Revision != _roofRevision)
        {
            _roofRevision = _roofs.Revision;
            _roofTexture = Upload(_roofTexture, _roofs.Pixels, Engine_DynamicRoofMap.Size);
            RenderingServer.GlobalShaderParameterSet(RoofMapName, _roofTexture);
            RenderingServer.GlobalShaderParameterSet(SurfaceWeatherNames.dynamic_roof_projection,
                _roofs.HasRoofs ? Projection(_roofs.Centre, Engine_DynamicRoofMap.Extent) : Vector4.Zero);
        }
    }

    /// <summary>Stamps a mark where the foot lands on the ground.</summary>
    private void Step(float delta, DynamicFootPose foot, Engine_DynamicFootContact contact)
    {
        Transform3D worldFromGround = GetParent() is Node3D parent ? parent.GlobalTransform : Transform3D.Identity;
        if (!Engine_DynamicInteractionState.TryContact(Ground!, worldFromGround, foot.Position, out var ground))
        {
            contact.Reset();
            return;
        }
        if (contact.Advance(delta, foot, ground))
            _state.Stamp(ground, foot.Forward, 1f);
    }

    private static Vector4 Projection(Vector2 centre, float extent)
    {
        Vector2 min = centre - Vector2.One * (extent * 0.5f);
        return new Vector4(1f / extent, 1f / extent, -min.X / extent, -min.Y / extent);
    }

    /// <summary>Two floats a texel into a red-green float texture, updated in place once made.</summary>
    private static ImageTexture Upload(ImageTexture? texture, float[] pixels, int size)
    {
        var bytes = new byte[pixels.Length * sizeof(float)];
        Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
        var image = Image.CreateFromData(size, size, false, Image.Format.Rgf, bytes);
        if (texture is null)
            return ImageTexture.CreateFromImage(image);
        texture.Update(image);
        return texture;
    }
}
