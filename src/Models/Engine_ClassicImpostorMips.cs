/*
 * Mirrors the scene's half-float colour layer into a four-level mip chain after transparent
 * geometry is drawn. It runs one compute dispatch per level, and each level samples the level
 * above it through a linear, edge-clamped sampler. The shader, pipeline and sampler are built on
 * the render thread at construction. The target texture and its per-level views are rebuilt
 * whenever the colour size changes, and the new texture is published through Texture on the main
 * thread. Predelete schedules release of every device object back on the render thread.
 */
using System;
using Godot;

namespace Peldelix.Models;

public partial class Engine_ClassicImpostorMips : CompositorEffect
{
    public const string ShaderPath = "res://src/Engine/material/classic_impostor_mips.glsl";

    /// <summary>
    /// Each level halves both dimensions, with a floor of 1: a 1920x1080 layer gives 1920x1080,
    /// 960x540, 480x270 and 240x135.
    /// </summary>
    private const int Mips = 4;

    public Texture2Drd Texture { get; } = new();

    private RenderingDevice _rd;
    private Rid _shader;
    private Rid _pipeline;
    private Rid _linear;
    private Rid _target;
    private Vector2I _targetSize;
    /// <summary>
    /// Each view covers a single mip of _target. It is the storage output of its own level and the
    /// sampled input of the next level.
    /// </summary>
    private readonly Rid[] _views = new Rid[Mips];
    /// <summary>
    /// One cached uniform set per level, created lazily on first use in the render callback.
    /// </summary>
    private readonly Core.Engine_UniformSetKey[] _sets = new Core.Engine_UniformSetKey[Mips];
    /// <summary>
    /// Set only once the shader, pipeline and sampler are all valid. Until then the render callback
    /// dispatches nothing.
    /// </summary>
    private bool _ready;

    public Engine_ClassicImpostorMips()
    {
        EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;
        RenderingServer.CallOnRenderThread(Callable.From(Initialise));
    }

    private void Initialise()
    {
        _rd = RenderingServer.GetRenderingDevice();
        var file = _rd is null ? null : GD.Load<RDShaderFile>(ShaderPath);
        if (file is null)
        {
            GD.PushError($"[classic] impostor mips did not initialise ({ShaderPath})");
            return;
        }

        _shader = Core.Engine_RdCalls.Shader(_rd, file.GetSpirV(), "");
        if (!_shader.IsValid)
        {
            return;
        }

        _pipeline = Core.Engine_RdCalls.ComputePipeline(_rd, _shader);
        _linear = Core.Engine_RdCalls.Sampler(_rd, new RDSamplerState
        {
            MinFilter = RenderingDevice.SamplerFilter.Linear,
            MagFilter = RenderingDevice.SamplerFilter.Linear,
            RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
        });
        _ready = _pipeline.IsValid && _linear.IsValid;
    }

    private void EnsureTarget(Vector2I size)
    {
        if (_target.IsValid && size == _targetSize)
        {
            return;
        }

        // The views are slices of the old target, so they are handed off before the target they
        // share.
        for (int i = 0; i < Mips; i++)
        {
            Core.Engine_RdRetire.Retire(_views[i]);
            _views[i] = default;
        }

        Core.Engine_RdRetire.Retire(_target);

        _target = Core.Engine_RdCalls.Texture(
            _rd,
            new RDTextureFormat
            {
                Width = (uint)size.X,
                Height = (uint)size.Y,
                Mipmaps = Mips,
                Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit
                    | RenderingDevice.TextureUsageBits.StorageBit,
            },
            new RDTextureView(), null);
        // Eight bytes per pixel (four 16-bit channels), summed over every level. Level 0 of a
        // 1920x1080 target alone is 1920*1080*8 = 16,588,800 bytes.
        ulong targetBytes = 0;
        for (int m = 0; m < Mips; m++)
        {
            targetBytes += (ulong)Math.Max(1, size.X >> m) * (ulong)Math.Max(1, size.Y >> m) * 8UL;
        }

        Core.Engine_TracedMemory.Alloc(
            "render targets",
            _target.Id,
            targetBytes);
        for (int m = 0; m < Mips; m++)
        {
            _views[m] = Core.Engine_RdCalls.TextureSharedFromSlice(
                _rd,
                new RDTextureView(),
                _target,
                0,
                (uint)m,
                1,
                RenderingDevice.TextureSliceType.Slice2D);
        }

        _targetSize = size;

        // The RID and resource are copied into locals so the deferred main-thread call sets the
        // value from this rebuild, not whatever the field holds later.
        var rid = _target;
        var texture = Texture;
        Callable.From(() => texture.TextureRdRid = rid).CallDeferred();
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        if (_rd is not null)
        {
            // Pumped before the readiness checks, so retired objects are still drained on frames
            // where the effect does nothing.
            Core.Engine_RdRetire.Pump(_rd);
        }

        if (!_ready || _rd is null || renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers)
        {
            return;
        }

        var color = buffers.GetColorLayer(0);
        if (!color.IsValid)
        {
            return;
        }

        var format = _rd.TextureGetFormat(color);
        // Only the target's own format is accepted. Any other colour format skips the effect for
        // that frame.
        if (format is null || format.Format != RenderingDevice.DataFormat.R16G16B16A16Sfloat)
        {
            return;
        }

        var size = new Vector2I((int)format.Width, (int)format.Height);
        EnsureTarget(size);

        for (int i = 0; i < Mips; i++)
        {
            // Level 0 copies the colour layer at full size, and level i reads view i-1. The
            // dispatches must therefore run in this order.
            var source = i == 0 ? color : _views[i - 1];
            int width = Math.Max(size.X >> i, 1);
            int height = Math.Max(size.Y >> i, 1);

            var key = _sets[i] ??= new Core.Engine_UniformSetKey(2);
            var set = key.For(_rd, [source, _views[i]]);
            // When no valid cached set exists for this source and output pair, one is built here
            // and held by the key for later frames.
            if (!set.IsValid)
            {
                var input = new RDUniform { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 };
                input.AddId(_linear);
                input.AddId(source);

                var output = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = 1 };
                output.AddId(_views[i]);
                set = key.Hold(Core.Engine_RdCalls.CachedUniformSet(_shader, 0, [input, output]));
            }

            long list = _rd.ComputeListBegin();
            _rd.ComputeListBindComputePipeline(list, _pipeline);
            _rd.ComputeListBindUniformSet(list, set, 0);
            // Groups cover 8x8 pixels, rounded up: a width of 135 gives (135+7)/8 = 17 groups.
            _rd.ComputeListDispatch(list, (uint)((width + 7) / 8), (uint)((height + 7) / 8), 1);
            _rd.ComputeListEnd();
        }
    }

    /// <summary>
    /// Frees at once rather than retiring, and is used only from the render-thread release path.
    /// </summary>
    private void FreeTarget(RenderingDevice rd)
    {
        for (int m = 0; m < Mips; m++)
        {
            if (_views[m].IsValid)
            {
                rd.FreeRid(_views[m]);
                _views[m] = default;
            }
        }

        if (_target.IsValid)
        {
            Core.Engine_TracedMemory.Free("render targets", _target.Id);
            rd.FreeRid(_target);
            _target = default;
        }
    }

    public override void _Notification(int what)
    {
        if (what != NotificationPredelete)
        {
            return;
        }

        var self = this;
        // Device objects are released on the render thread, where they were created and used.
        Core.Engine_RdRetire.OnRenderThread(() => self.ReleaseDeviceObjects());
    }

    private void ReleaseDeviceObjects()
    {
        _ready = false;
        var rd = RenderingServer.GetRenderingDevice();
        // Without a device nothing can be freed, so only the reference is dropped.
        if (_rd is null || rd is null)
        {
            _rd = null;
            return;
        }

        FreeTarget(rd);
        if (_linear.IsValid)
        {
            rd.FreeRid(_linear);
        }

        if (_pipeline.IsValid)
        {
            rd.FreeRid(_pipeline);
        }

        if (_shader.IsValid)
        {
            rd.FreeRid(_shader);
        }

        _shader = _pipeline = _linear = default;
        _rd = null;
    }
}
