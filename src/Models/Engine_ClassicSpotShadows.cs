using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Models;

/// The lights' shadows.
///
/// One depth array holds each mapped spot's light, shared by every running
/// shader, with a world-to-light-clip transform and the map size in the
/// pixel shader's spot registers.
///
/// Which spot owns which layer is decided each frame from the lights the
/// calls gathered, and one capture is drawn per owner into its layer.
[Tool]
public partial class Engine_ClassicSpotShadows : Node
{
    public const int MapSize = 512;
    public const int MaxMaps = 8;

    private readonly SubViewport[] _viewports = new SubViewport[MaxMaps];
    private readonly Camera3D[] _cameras = new Camera3D[MaxMaps];
    private readonly Engine_ClassicShadows.Capture[] _captures = new Engine_ClassicShadows.Capture[MaxMaps];
    /// <summary>
    /// The spot drawn into each layer by the last Place, or -1 when the layer is free.
    /// </summary>
    private readonly int[] _owner = new int[MaxMaps];
    private Rid _arrayRid;

    /// the two registers the joined shader reads for the spot shadows
    public static int TransformRegister =>
        Engine_ClassicRegisters.Ps.SpotLightShadowTransform;
    public static int ResolutionRegister =>
        Engine_ClassicRegisters.Ps.SpotShadowMapResolution;

    /// the shader's spot shadow switch
    public const uint DoSpotShadows = 1u << 23;

    public static Engine_ClassicSpotShadows Instance { get; private set; }

    // The array, and the texture that holds it for the draw

    /// holds every drawn layer, and is bound to the joined shadow sampler
    private static readonly Texture2DArrayRD _array = new();
    public static readonly StringName SamplerName =
            "ps_g_SpotLightShadowMapSampler";

    /// the array's texture
    public static Texture2DArrayRD Maps => _array;

    // What each call asked for, in this frame's order

    private static readonly HashSet<int> _asked = [];
    private static readonly HashSet<int> _refused = [];
    /// <summary>
    /// Maps spot to layer. It persists across frames until Place finds the spot was not asked for.
    /// </summary>
    private static readonly Dictionary<int, int> _layerOf = [];
    private static readonly List<int> _stale = [];
    /// the last frame's spots that found no free layer
    public static int Refused { get; private set; }
    public static int Drawn { get; private set; }

    /// one call's registers, and the frame's defaults
    private static readonly float[] _registers = new float[20];
    private static readonly float[] _frameScratch = new float[16 * 64];

    // The lifetime

    private bool _initialized;

    public override void _Ready()
    {
        Instance = this;
        // No layer has an owner until the first Place assigns one.
        Array.Fill(_owner, -1);
        EnsureClassicInitialized();
    }

    private void EnsureClassicInitialized()
    {
        // This runs once, and not while the classic material is off or the device is lost. Place
        // calls it every frame, so a later frame can still build the viewports.
        if (_initialized || !Engine_ClassicMaterial.Active
                || Engine_RdHealth.IsDeviceLost)
            return;
        _initialized = true;

        for (int i = 0; i < MaxMaps; i++)
        {
            Engine_ClassicShadows.Capture capture = new();
            // Each viewport stays off and 3D-disabled until Place gives its layer an owner.
            SubViewport viewport = new()
            {
                Name = "ClassicSpotShadow" + i,
                Size = new Vector2I(MapSize, MapSize),
                RenderTargetUpdateMode =
                        SubViewport.UpdateMode.Disabled,
                RenderTargetClearMode =
                        SubViewport.ClearMode.Always,
                Disable3D = true,
                PositionalShadowAtlasSize = 0,
                GuiDisableInput = true,
                HandleInputLocally = false,
                Msaa3D = Viewport.Msaa.Disabled,
                ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled,
                UseTaa = false,
                UseDebanding = false,
                World3D = Engine_ClassicCasters.World,
            };

            // A perspective camera looking a direction aims a spot, and
            // the compositor's hook writes the capture's depth.

            Camera3D camera = new()
            {
                Projection = Camera3D.ProjectionType.Perspective,
                KeepAspect = Camera3D.KeepAspectEnum.Height,
                Current = true,
                Compositor = new Compositor
                {
                    CompositorEffects = [capture],
                },
                Environment = new Godot.Environment(),
                CullMask = (1u << 23) | (1u << 24),
            };

            viewport.AddChild(camera);
            AddChild(viewport);

            _viewports[i] = viewport;
            _cameras[i] = camera;
            _captures[i] = capture;
        }

        // The array is built on the render thread, which the rendering device needs, and only
        // after every capture exists so each can be pointed at its layer.
        RenderingServer.CallOnRenderThread(Callable.From(CreateArray));
    }

    private void CreateArray()
    {
        if (!Engine_ClassicMaterial.Active || Engine_RdHealth.IsDeviceLost)
            return;

        RenderingDevice device =
                RenderingServer.GetRenderingDevice();
        if (device is null)
            return;

        Godot.Collections.Array<byte[]> cleared = new();
        // One zeroed layer fills all eight entries: 512 × 512 texels × 4 bytes of R32Sfloat is
        // 1,048,576 bytes per layer, 8 MiB for the array.
        byte[] zeroedLayer = new byte[MapSize * MapSize * 4];
        for (int i = 0; i < MaxMaps; i++)
            cleared.Add(zeroedLayer);
        _arrayRid = device.TextureCreate(
                new RDTextureFormat()
                {
                    Width = (uint) MapSize,
                    Height = (uint) MapSize,
                    ArrayLayers = (uint) MaxMaps,
                    Format = RenderingDevice.DataFormat.R32Sfloat,
                    TextureType =
                            RenderingDevice.TextureType.Type2DArray,
                    UsageBits =
                            RenderingDevice.TextureUsageBits.SamplingBit
                            | RenderingDevice.TextureUsageBits.CanUpdateBit
                            | RenderingDevice.TextureUsageBits.CanCopyToBit,
                },
                new RDTextureView(),
                cleared);
        if (!Engine_RdHealth.CheckRdValid(_arrayRid,
                "Engine_ClassicSpotShadows.CreateArray"))
        {
            // On failure no capture gets a target and the shared texture is given no rid.
            _arrayRid = default;
            return;
        }
        Engine_TracedMemory.Alloc("render targets",
                _arrayRid.Id, (ulong) MaxMaps * MapSize * MapSize * 4);

        Rid rid = _arrayRid;
        for (int i = 0; i < MaxMaps; i++)
        {
            Engine_ClassicShadows.Capture capture = _captures[i];
            if (capture is not null)
            {
                // Capture i always writes layer i, so a layer index is also its viewport and
                // camera index.
                capture.ArrayTarget = rid;
                capture.ArrayLayer = i;
            }
        }

        // The shared texture takes the rid on the main thread, through a deferred call.
        Callable.From(() => _array.TextureRdRid = rid).CallDeferred();
    }

    public override void _ExitTree()
    {
        // Another instance may already have replaced Instance, so only this one's own reference is
        // dropped.
        if (Instance == this)
            Instance = null;
        // These reservations are static and would otherwise carry over to the next instance.
        _asked.Clear();
        _layerOf.Clear();

        Rid rid = _arrayRid;
        _arrayRid = default;

        // The render may still be on the array's texture, this frame or
        // in flight; the array frees on the render thread
        Engine_RdHealth.ClearTextureRdRidSafely(_array);
        if (rid.IsValid)
            RenderingServer.CallOnRenderThread(Callable.From(() =>
            {
                Engine_TracedMemory.Free("render targets", rid.Id);
                Engine_RdRetire.Retire(rid);
            }));
    }

    // The pump's calls

    /// the spot a pass is lit for, when it carries one among its members
    public static int ShadowingSpot(IEnumerable<Engine_ClassicLights.Light>
            members)
    {
        // The lowest index among the members that own a spot map wins. When no member owns one, or
        // there are no members, the result is -1.
        int spot = -1;
        foreach (Engine_ClassicLights.Light light in members)
            if (Engine_ClassicLights.OwnsSpotMap(light)
                    && (spot < 0 || light.Index < spot))
                spot = light.Index;
        return spot;
    }

    /// The transform and map size one call reads, or clears them when the
    /// call should not be shadowed - the pass lit by no mapped spot, or the
    /// frame's map budget already owned by others. The frame writes the
    /// shared defaults; a drawn spot's call puts its own transform in the
    /// same registers.
    public static void WriteRow(int row, int spot, float[] block)
    {
        if (!Engine_ClassicMaterial.Active)
            return;

        // Asking claims a layer on a spot's first call in the frame, so layers go out in call
        // order.
        int layer = spot >= 0 ? Ask(spot) : -1;
        if (layer < 0 || !Engine_ClassicLights.TryLocal(spot, out Engine_ClassicLights.Local light))
        {
            // 34 × 4 = 136, so this clears floats 136 to 143 of the block, the two four-float
            // registers from 34.
            Array.Clear(block, 34 * 4, 2 * 4);
            Engine_ClassicConstants.CopyFrame(true,
                    _frameScratch);
            // The frame's defaults fill both registers, so an unshadowed call reads the frame's
            // values.
            CopyFrameRegisters(row, Engine_ClassicRegisters.Ps
                    .SpotLightShadowTransform, 4);
            CopyFrameRegisters(row, Engine_ClassicRegisters.Ps
                    .SpotShadowMapResolution, 1);
            return;
        }

        // The light's view, projection and texture matrix, column by
        // column, then the map's texel size, the layer and the map size.

        float[,] transform = Transform(light);
        // Each four-float register takes one column of the transform. The name row2 keeps the loop
        // apart from the row parameter.
        for (int col = 0; col < 4; col++)
            for (int row2 = 0; row2 < 4; row2++)
                _registers[col * 4 + row2] = transform[row2, col];
        // This is the texel size of a 512-texel map: 1/512 = 0.001953125.
        _registers[16] = 1f / MapSize;
        _registers[17] = 1f / MapSize;
        // Layers 0 to 7 are exact as floats.
        _registers[18] = layer;
        _registers[19] = MapSize;

        Engine_ClassicConstants.SetRowBlock(true, row,
                Engine_ClassicRegisters.Ps.SpotLightShadowTransform,
                _registers.AsSpan(0, 16));
        Engine_ClassicConstants.SetRowBlock(true, row,
                Engine_ClassicRegisters.Ps.SpotShadowMapResolution,
                _registers.AsSpan(16, 4));
    }

    /// The frame's shared spot-shadow registers, which every unshadowed call
    /// reads: no transform, and a 512-texel map on no layer.
    public static void WriteFrameDefaults()
    {
        Array.Clear(_registers, 0, 16);
        _registers[16] = 1f / MapSize;
        _registers[17] = 1f / MapSize;
        _registers[18] = -1f;
        _registers[19] = MapSize;
        Engine_ClassicConstants.SetFrame(true, Engine_ClassicRegisters.Ps.SpotLightShadowTransform,
                _registers.AsSpan(0, 16));
        Engine_ClassicConstants.SetFrame(true, Engine_ClassicRegisters.Ps.SpotShadowMapResolution,
                _registers.AsSpan(16, 4));
    }

    /// copies one register's block across the rows a pass does not own
    private static void CopyFrameRegisters(int row, int register, int count)
    {
        // A negative index would make AsSpan throw.
        if (register < 0)
            return;
        // The scratch holds 16 × 64 = 1024 floats, or 256 registers, so register + count must stay
        // within 256.
        Engine_ClassicConstants.SetRowBlock(true, row, register,
                _frameScratch.AsSpan(register * 4, count * 4));
    }

    /// Asks for a spot's layer this frame, and claims one when it has
    /// none - -1 when the frame is out of layers
    private static int Ask(int spot)
    {
        if (!Engine_ClassicMaterial.Active)
            return -1;
        // Every ask is recorded, even for a spot that already holds a layer, because that record
        // keeps its layer through Place.
        _asked.Add(spot);
        if (_layerOf.TryGetValue(spot, out int owned))
            return owned;
        // The lowest free layer is taken.
        for (int layer = 0; layer < MaxMaps; layer++)
            if (!_layerOf.ContainsValue(layer))
            {
                _layerOf[spot] = layer;
                return layer;
            }
        // Layers free up only in Place, so once the frame is full every later ask returns -1. The
        // set counts each refused spot once.
        _refused.Add(spot);
        return -1;
    }

    /// Closes the frame: the refused count, the stale reservations,
    /// and one capture per owned layer - the spot's own projection, near
    /// and far, and the bias the engine used for its light
    public void Place()
    {
        // With the material off or the device lost, every layer stops drawing and all reservations
        // drop. The next active frame then hands out layers afresh.
        if (!Engine_ClassicMaterial.Active
                || Engine_RdHealth.IsDeviceLost)
        {
            for (int layer = 0; layer < MaxMaps; layer++)
            {
                _owner[layer] = -1;
                SubViewport cleared = _viewports[layer];
                if (cleared is not null)
                {
                    cleared.RenderTargetUpdateMode =
                            SubViewport.UpdateMode.Disabled;
                    cleared.Disable3D = true;
                }
            }
            _layerOf.Clear();
            _asked.Clear();
            _refused.Clear();
            Drawn = 0;
            Refused = 0;
            return;
        }

        EnsureClassicInitialized();

        // Refused and Drawn describe the frame being closed.
        Refused = _refused.Count;
        _refused.Clear();

        // Stale keys are gathered first because a Dictionary can't be changed while its keys are
        // enumerated.
        _stale.Clear();
        foreach (int held in _layerOf.Keys)
            if (!_asked.Contains(held))
                _stale.Add(held);
        foreach (int held in _stale)
            _layerOf.Remove(held);

        int drawn = 0;
        for (int layer = 0; layer < MaxMaps; layer++)
        {
            int owner = -1;
            // At most one spot holds a layer, since Ask never hands out a held one.
            foreach ((int spot, int held) in _layerOf)
                if (held == layer)
                {
                    owner = spot;
                    break;
                }
            _owner[layer] = owner;

            SubViewport viewport = _viewports[layer];
            if (viewport is null || _cameras[layer] is null
                    || _captures[layer] is not { } capture)
                continue;

            // A reserved spot whose light is not found keeps its layer, but its capture does not
            // draw.
            if (owner < 0
                    || !Engine_ClassicLights.TryLocal(owner, out Engine_ClassicLights.Local light))
            {
                viewport.RenderTargetUpdateMode =
                        SubViewport.UpdateMode.Disabled;
                viewport.Disable3D = true;
                continue;
            }

            // Directions with |y| > 0.99 take Z as up, since the up vector must not be parallel to
            // the view direction.
            Vector3 up = Up(light.Direction);
            Vector3 origin = Engine_ClassicShadows.ToGodot(light.Origin);
            // Only the aim matters; the target lies 20 units along the direction, as in Transform.
            Vector3 target = Engine_ClassicShadows.ToGodot(
                    light.Origin + light.Direction.Normalized() * 20f);
            _cameras[layer].GlobalTransform = new Transform3D(
                    Basis.LookingAt(target - origin,
                            Engine_ClassicShadows.ToGodot(up)),
                    origin);
            // Godot takes degrees, and with KeepAspect Height the field is vertical, matching
            // FovY.
            _cameras[layer].Fov = Mathf.RadToDeg(light.FovY);
            // These are the same near and far clamps as in Transform, so the captured depth and
            // the shader's transform agree.
            _cameras[layer].Near = MathF.Max(light.Near, 0.001f);
            _cameras[layer].Far = MathF.Max(light.Far,
                    _cameras[layer].Near + 0.01f);
            capture.BiasConstant = light.Bias;
            capture.BiasSlope = light.Slope;
            viewport.Disable3D = false;
            viewport.RenderTargetUpdateMode =
                    SubViewport.UpdateMode.Always;
            drawn++;
        }
        Drawn = drawn;
        // A spot asked for every frame keeps its layer. One not asked during a frame loses it when
        // that frame closes.
        _asked.Clear();
    }

    private static Vector3 Up(Vector3 direction) =>
            MathF.Abs(direction.Normalized().Y) > 0.99f
                    ? new Vector3(0, 0, 1) : new Vector3(0, 1, 0);

    /// The light's world-to-light-clip product: its view, its perspective
    /// projection, and the texture matrix for the map's size.
    private static float[,] Transform(in Engine_ClassicLights.Local local)
    {
        Vector3 direction = local.Direction.Normalized();
        // The looked-at point belongs to the view, not to the light, so it
        // reaches along a fixed length and only the direction matters here.
        float[,] lit = Engine_ClassicShadows.LookAtRH(local.Origin, local.Origin + direction * 20f, Up(direction));
        float near = MathF.Max(local.Near, 1.0f / 1000);
        float far = MathF.Max(local.Far, near + 0.01f);
        // A FovY of 90° gives cot 1.
        float cot = 1f / MathF.Tan(local.FovY * 0.5f);
        // Row-vector, right-handed, depth 0 to 1. With near 1 and far 100, view z = -1 maps to 0
        // and z = -100 maps to 100/100 = 1.
        float[,] projection =
        {
            { cot, 0, 0, 0 },
            { 0, cot, 0, 0 },
            { 0, 0, far / (near - far), -1 },
            { 0, 0, near * far / (near - far), 0 },
        };
        // With row vectors, the product applies the view, then the projection, then the texture
        // matrix.
        return Engine_ClassicShadows.Multiply(
                Engine_ClassicShadows.Multiply(lit, projection),
                Engine_ClassicShadows.TexMat(MapSize));
    }
}
