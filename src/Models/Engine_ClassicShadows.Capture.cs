using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Models;

public partial class Engine_ClassicShadows
{
    /// <summary>
    /// One cascade's capture: a compositor effect after the opaque pass that runs
    /// <c>classic_shadow_capture.glsl</c> as a compute shader over the viewport's depth, with the
    /// cascade's bias, and writes the result into the cascade's image.
    /// </summary>
    [Tool]
    public partial class Capture : CompositorEffect
    {
        /// <summary>
        /// Loaded in Initialise on the render thread. If it fails to load, the capture stays
        /// unready and binds black.
        /// </summary>
        private const string ShaderPath = "res://src/Engine/material/classic_shadow_capture.glsl";

        private RenderingDevice _rd;
        private Rid _shader;
        private Rid _pipeline;
        private Rid _sampler;
        private Rid _target;
        private Rid _black;
        private Rid _white;

        private Vector2I _targetSize;
        private readonly Engine_UniformSetKey _set = new(2);
        /// <summary>
        /// A 32-byte push block; only the first 20 bytes are ever written, and the rest stay zero.
        /// </summary>
        private readonly byte[] _push = new byte[32];

        /// <summary>
        /// The cascade's render texture, showing <see cref="_target"/>.
        /// </summary>
        private readonly Texture2Drd _texture = new();

        /// <summary>
        /// The map mode last bound.
        /// </summary>
        private string _bound = "capture";

        /// <summary>
        /// The cascade's render texture.
        /// </summary>
        public Texture2D Texture => _texture;

        private bool _ready;
        private bool _reported;

        public float BiasConstant;
        public float BiasSlope;

        /// <summary>
        /// The shared shadow array's image: when valid and <see cref="ArrayLayer"/> is set, every
        /// finished frame is copied into that layer.
        /// </summary>
        internal Rid ArrayTarget;

        /// <summary>
        /// A negative layer means no array copy.
        /// </summary>
        internal int ArrayLayer = -1;

        /// <summary>
        /// Writes this frame's depth into its own image instead of <see cref="_target"/>, so
        /// <see cref="CopyForView"/> can copy finished frames over after every capture drew.
        /// </summary>
        public volatile bool Own;

        /// <summary>
        /// Zero until EnsureOwn runs on the first Own frame.
        /// </summary>
        private Rid _own;
        private Vector2I _ownSize;
        private readonly Texture2Drd _ownTexture = new();

        /// <summary>
        /// The image holding the latest finished frame: the capture's own, or its target.
        /// </summary>
        internal Rid Source { get; private set; }

        internal Vector2I SourceSize { get; private set; }

        /// <summary>
        /// The image the cascade's render texture shows, the copy-back destination.
        /// </summary>
        internal Rid Bound => _target;

        internal Vector2I BoundSize => _targetSize;

        /// <summary>
        /// The texture showing this capture's own image.
        /// </summary>
        public Texture2D OwnTexture => _ownTexture;

        /// <summary>
        /// True once the own image has been created and bound to <see cref="OwnTexture"/>.
        /// </summary>
        public bool OwnReady { get; private set; }

        public Capture()
        {
            // Post-opaque, so the depth buffer is complete when the capture reads it.
            EffectCallbackType = EffectCallbackTypeEnum.PostOpaque;

            // Device objects are created on the render thread. Until Initialise sets _rd, every
            // render callback returns at once.
            RenderingServer.CallOnRenderThread(Callable.From(Initialise));
        }

        private void Initialise()
        {
            _rd = RenderingServer.GetRenderingDevice();
            // Each early return leaves _ready false. A null device also leaves _rd null, so the
            // callback binds nothing at all.
            if (_rd == null)
                return;

            var file = GD.Load<RDShaderFile>(ShaderPath);
            if (file == null)
                return;

            _shader = Engine_RdCalls.Shader(_rd, file.GetSpirV(), "");
            if (!_shader.IsValid)
                return;

            _pipeline = Engine_RdCalls.ComputePipeline(_rd, _shader);

            // Nearest, clamped: depth is not interpolated between texels.
            _sampler = Engine_RdCalls.Sampler(_rd, new RDSamplerState
            {
                MinFilter = RenderingDevice.SamplerFilter.Nearest,
                MagFilter = RenderingDevice.SamplerFilter.Nearest,
                RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
                RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            });

            _ready = _pipeline.IsValid && _sampler.IsValid;
            if (!_ready)
                GD.PushError($"[classic] cascade capture did not initialise ({ShaderPath}); the sun shadow maps stay empty");
        }

        /// <summary>
        /// Shows the image a map mode names on the cascade's texture: "black" and "white" the
        /// constant images, anything else the capture target. Only a change is bound.
        /// </summary>
        private void Bind(string mode)
        {
            if (mode == _bound)
                return;
            Rid rid = mode switch { "black" => _black, "white" => _white, _ => _target };
            if (!rid.IsValid)
                return;
            _bound = mode;
            Callable.From<Rid>(bound => _texture.TextureRdRid = bound).CallDeferred(rid);
        }

        private void EnsureTarget(Vector2I size)
        {
            // Recreated only on first use or a size change; the old image is retired, not freed
            // here.
            if (_target.IsValid && size == _targetSize)
                return;

            Engine_RdRetire.Retire(_target);

            // Written by the capture, sampled by the sun, copied to and from between views and into
            // the shadow array.
            var format = new RDTextureFormat
            {
                Width = (uint)size.X,
                Height = (uint)size.Y,
                Format = RenderingDevice.DataFormat.R32Sfloat,
                TextureType = RenderingDevice.TextureType.Type2D,
                UsageBits = RenderingDevice.TextureUsageBits.CanUpdateBit
                    | RenderingDevice.TextureUsageBits.CanCopyFromBit
                    | RenderingDevice.TextureUsageBits.CanCopyToBit
                    | RenderingDevice.TextureUsageBits.SamplingBit
                    | RenderingDevice.TextureUsageBits.StorageBit,
            };

            _target = Engine_RdCalls.Texture(_rd, format, new RDTextureView(), null);
            // Tracked at 4 bytes per texel, so a 1024 x 1024 map is 4 MiB.
            Engine_TracedMemory.Alloc("render targets", _target.Id, (ulong)size.X * (ulong)size.Y * 4UL);
            _targetSize = size;

            _bound = "capture";

            // The texture points at the new image once the main thread picks it up.
            Callable.From<Rid>(rid => _texture.TextureRdRid = rid).CallDeferred(_target);
        }

        /// <summary>
        /// This capture's own image, created the first frame <see cref="Own"/> is set and recreated
        /// when the size changes.
        /// </summary>
        private void EnsureOwn(Vector2I size)
        {
            if (_own.IsValid && size == _ownSize)
                return;

            Engine_RdRetire.Retire(_own);

            // Only written by the compute pass and copied from, so it lacks the target's copy-to
            // and update bits.
            var format = new RDTextureFormat
            {
                Width = (uint)size.X,
                Height = (uint)size.Y,
                Format = RenderingDevice.DataFormat.R32Sfloat,
                TextureType = RenderingDevice.TextureType.Type2D,
                UsageBits = RenderingDevice.TextureUsageBits.CanCopyFromBit
                    | RenderingDevice.TextureUsageBits.SamplingBit
                    | RenderingDevice.TextureUsageBits.StorageBit,
            };

            _own = Engine_RdCalls.Texture(_rd, format, new RDTextureView(), null);
            Engine_TracedMemory.Alloc("render targets", _own.Id, (ulong)size.X * (ulong)size.Y * 4UL);
            _ownSize = size;

            // Captured by value so the deferred call binds this image even if _own is replaced
            // before it runs.
            var rid = _own;
            Callable.From(() =>
            {
                _ownTexture.TextureRdRid = rid;
                // Set on the main thread after the bind, so CascadeTextureFor only switches once
                // the texture shows the image.
                OwnReady = true;
            }).CallDeferred();
        }

        public override void _Notification(int what)
        {
            if (what != NotificationPredelete)
                return;

            // Textures drop their RIDs before the device objects are freed on the render thread.
            Engine_RdHealth.ClearTextureRdRidSafely(_texture);
            Engine_RdHealth.ClearTextureRdRidSafely(_ownTexture);

            var captured = this;
            Engine_RdRetire.OnRenderThread(captured.ReleaseDeviceObjects);
        }

        /// <summary>
        /// Render thread: frees every device object this capture created.
        /// </summary>
        private void ReleaseDeviceObjects()
        {
            _ready = false;

            var owning = RenderingServer.GetRenderingDevice();
            // Without both devices nothing is freed; the handles are only dropped.
            if (_rd == null || owning == null)
            {
                _rd = null;
                return;
            }

            if (_black.IsValid) owning.FreeRid(_black);
            if (_white.IsValid) owning.FreeRid(_white);
            if (_target.IsValid)
            {
                Engine_TracedMemory.Free("render targets", _target.Id);
                owning.FreeRid(_target);
            }
            if (_own.IsValid)
            {
                Engine_TracedMemory.Free("render targets", _own.Id);
                owning.FreeRid(_own);
            }
            _own = default;
            Source = default;
            if (_sampler.IsValid) owning.FreeRid(_sampler);
            if (_pipeline.IsValid) owning.FreeRid(_pipeline);
            if (_shader.IsValid) owning.FreeRid(_shader);

            _black = default;
            _white = default;
            _target = default;
            _sampler = default;
            _pipeline = default;
            _shader = default;
            _rd = null;
        }

        public override void _RenderCallback(int effectCallbackType, RenderData renderData)
        {
            if (_rd == null)
                return;

            // Retired images are pumped every frame, even while the capture is unready.
            Engine_RdRetire.Pump(_rd);

            if (!_ready)
            {
                // An unready capture binds black instead of running.
                Bind("black");
                return;
            }

            if (renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers)
                return;

            var size = buffers.GetInternalSize();
            // A zero-sized buffer skips the frame and leaves Source as it was.
            if (size.X <= 0 || size.Y <= 0)
                return;

            // The target is ensured even on Own frames, since it is CopyForView's destination.
            EnsureTarget(size);

            if (!_reported)
            {
                _reported = true;
                GD.Print($"[classic] cascade capture live at {size.X}x{size.Y}, bias {BiasConstant}/{BiasSlope}");
            }

            // Any map mode other than capture is bound instead of running the capture.
            if (Engine_ClassicShadows.MapMode != "capture")
            {
                // The capture does not run in this mode, so Source keeps its last value.
                Bind(Engine_ClassicShadows.MapMode);
                return;
            }

            Bind("capture");

            // With Own set, this frame's depth goes into the capture's own image; CopyForView moves
            // it over afterwards.
            var target = _target;
            // Own is read once, so the whole frame uses one image even if Own flips meanwhile.
            if (Own)
            {
                EnsureOwn(size);
                target = _own;
            }

            // Source and SourceSize tell CopyForView which image holds this frame.
            Source = target;
            SourceSize = size;

            var depth = buffers.GetDepthLayer(0);

            // Looked up by the depth and target images; a miss builds and holds a new set.
            var uniforms = _set.For(_rd, [depth, target]);
            if (!uniforms.IsValid)
            {
                var sampler = new RDUniform { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 };
                sampler.AddId(_sampler);
                sampler.AddId(depth);

                var color = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = 1 };
                color.AddId(target);

                uniforms = _set.Hold(Engine_RdCalls.CachedUniformSet(_shader, 0, [sampler, color]));
            }

            var push = _push;
            // Layout: width, height, a zero word, bias constant, bias slope.
            BitConverter.TryWriteBytes(push.AsSpan(0, 4), size.X);
            BitConverter.TryWriteBytes(push.AsSpan(4, 4), size.Y);
            BitConverter.TryWriteBytes(push.AsSpan(8, 4), 0);
            BitConverter.TryWriteBytes(push.AsSpan(12, 4), BiasConstant);
            BitConverter.TryWriteBytes(push.AsSpan(16, 4), BiasSlope);

            var list = _rd.ComputeListBegin();
            _rd.ComputeListBindComputePipeline(list, _pipeline);
            _rd.ComputeListBindUniformSet(list, uniforms, 0);
            _rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
            // One group per 8 x 8 tile, rounded up: 1024 gives 128 groups and 1000 gives 125.
            _rd.ComputeListDispatch(list, (uint)((size.X + 7) / 8), (uint)((size.Y + 7) / 8), 1);
            _rd.ComputeListEnd();

            // This frame's result also goes into its layer of the shared shadow array.
            if (ArrayTarget.IsValid && ArrayLayer >= 0)
                _rd.TextureCopy(target, ArrayTarget, Vector3.Zero, Vector3.Zero,
                    new Vector3(size.X, size.Y, 1), 0, 0, 0, (uint)ArrayLayer);
        }
    }
}
