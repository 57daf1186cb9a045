/*
 * Runs a compute shader before opaque rendering that writes a single-channel screen-space shadow
 * mask from the scene depth and two shadow cascade textures. Initialise creates the device objects
 * on the render thread. Each render callback then sizes the shared target, packs a parameter
 * block, finds or builds a uniform set and dispatches the shader. The mask texture and its target
 * are static, so every instance shares them. Deferred calls on the main thread move the mask's Rid
 * from a 1x1 white onto the target. ReleaseNow frees this instance's device objects on the render
 * thread, and with its flag set it also frees the shared ones.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;

namespace Peldelix.Models
{
    [Tool]
    [GlobalClass]
    public partial class Engine_ClassicScreenShadow : CompositorEffect
    {
        /// <summary>
        /// Initialise loads this file as an RDShaderFile; if it is missing, an error is pushed and
        /// the effect never becomes ready.
        /// </summary>
        public const string ShaderPath = "res://src/Engine/material/classic_screen_shadow.glsl";

        // Which view's frame constants are read when more than one view is active.
        public int View;

        // Inverse projection, view, two shadow matrices, eye, range and size:
        // 76 floats.  See classic_screen_shadow.glsl binding 4.
        private const int ParamsBytes = 64 + 64 + 128 + 3 * 16;

        // Until the first dispatch fills it, the mask is bound to a 1x1 white.
        private static Texture2Drd _mask;

        /// <summary>
        /// Created in Initialise and freed in ReleaseDeviceObjects, only through the device that is
        /// current at release time.
        /// </summary>
        private RenderingDevice _rd;
        private Rid _shader;
        private Rid _pipeline;
        private Rid _nearest;
        private Rid _params;
        private Rid _rotation;

        /// <summary>
        /// Static and shared by all instances; EnsureTarget replaces it whenever the internal
        /// render size changes, and _targetSize records the size it was built for.
        /// </summary>
        private static Rid _target;
        private static Vector2I _targetSize;
        /// <summary>
        /// True only when the pipeline, sampler, parameter buffer and rotation texture all came out
        /// valid; _RenderCallback does nothing until then.
        /// </summary>
        private bool _ready;

        public static Texture2Drd Mask
        {
            get
            {
                // Double-checked creation: the volatile read serves the common case without
                // locking, and the second null test under MaskGate keeps two racing callers from
                // each making a texture.
                var m = System.Threading.Volatile.Read(ref _mask);
                if (m != null) return m;
                lock (MaskGate)
                {
                    if (_mask == null)
                    {
                        var made = new Texture2Drd();
                        System.Threading.Volatile.Write(ref _mask, made);
                        // The new Texture2Drd has no Rid yet; BindWhite runs later on the render
                        // thread and supplies one unless a target gets there first.
                        RenderingServer.CallOnRenderThread(Callable.From(BindWhite));
                    }

                    return _mask;
                }
            }
        }

        private static readonly object MaskGate = new();

        /// <summary>
        /// Runs on the render thread and creates the 1x1 texture at most once, because a valid
        /// _whiteRid returns early. A failed creation is reset to default so a later call can try
        /// again.
        /// </summary>
        private static void BindWhite()
        {
            if (Engine_RdHealth.IsDeviceLost || _whiteRid.IsValid) return;
            var rd = RenderingServer.GetRenderingDevice();
            if (rd == null) return;

            _whiteRid = Engine_RdCalls.Texture(
                rd,
                new RDTextureFormat
                {
                    Width = 1,
                    Height = 1,
                    Format = RenderingDevice.DataFormat.R8Unorm,
                    UsageBits = RenderingDevice.TextureUsageBits.SamplingBit |
                                RenderingDevice.TextureUsageBits.CanUpdateBit,
                },
                new RDTextureView(),
                new byte[] { 255 });
            if (!Engine_RdHealth.CheckRdValid(_whiteRid, "Engine_ClassicScreenShadow.BindWhite"))
            {
                _whiteRid = default;
                return;
            }
            if (_target.IsValid || !_whiteRid.IsValid) return;

            // Hand the white to the mask on the main thread, unless a target or
            // another Rid has been bound by then.
            var white = _whiteRid;
            // The lambda checks again on the main thread, because EnsureTarget may have bound a
            // real target, or ReleaseNow may have dropped the mask, between scheduling and
            // running. It only fills a mask that still has no valid Rid.
            Callable.From(() =>
            {
                if (_target.IsValid || _mask == null) return;
                if (!_mask.TextureRdRid.IsValid)
                    _mask.TextureRdRid = white;
            }).CallDeferred();
        }

        /// <summary>
        /// Set in the same deferred call that binds the target to Mask, so main-thread readers see
        /// a size that matches the bound texture.
        /// </summary>
        public static Vector2I Size { get; private set; }

        /// <summary>
        /// Built with 6, matching the six Rids handed to For in _RenderCallback.
        /// </summary>
        private readonly Engine_UniformSetKey _set = new(6);
        /// <summary>
        /// Takes the 32 floats of the two shadow transforms, then is reused in 4-float slices for
        /// the eye position and shadow range.
        /// </summary>
        private readonly float[] _row = new float[32];

        // Scratch for the parameter block.
        private readonly byte[] _bytes = new byte[ParamsBytes];
        /// <summary>
        /// 304 bytes / 4 = 76 floats, which _RenderCallback fills as 16 + 16 + 32 + 4 + 4 + 4.
        /// </summary>
        private readonly float[] _floats = new float[ParamsBytes / sizeof(float)];

        /// <summary>
        /// A 16x16 L8 texture filled white, made on first access of White and disposed only by
        /// ReleaseNow(true).
        /// </summary>
        private static ImageTexture _white;
        private static Rid _whiteRid;

        public static ImageTexture White
        {
            get
            {
                if (_white == null)
                {
                    var img = Image.CreateEmpty(16, 16, false, Image.Format.L8);
                    img.Fill(Colors.White);
                    _white = ImageTexture.CreateFromImage(img);
                }
                return _white;
            }
        }
        private bool _released;

        public Engine_ClassicScreenShadow()
        {
            // Runs the effect before opaque geometry is drawn.
            EffectCallbackType = CompositorEffect.EffectCallbackTypeEnum.PreOpaque;
            // Touching Mask creates the shared texture and schedules BindWhite, so the mask has a
            // texture before the first dispatch.
            _ = Mask; // bring up the static, whatever is watching it

            // Device objects are created on the render thread.
            RenderingServer.CallOnRenderThread(Callable.From(Initialise));
        }

        private void Initialise()
        {
            // Repeats the white setup in case the call scheduled by Mask found no device; when the
            // white already exists it returns at once.
            BindWhite();
            _rd = RenderingServer.GetRenderingDevice();
            if (_rd == null ||
                GD.Load<RDShaderFile>(ShaderPath) is not { } file)
            {
                GD.PushError($"[classic] screen shadow mask did not initialise ({ShaderPath})");
                return;
            }

            _shader = Engine_RdCalls.Shader(
                _rd,
                file.GetSpirV(), "");
            if (!_shader.IsValid) return;

            _pipeline = Engine_RdCalls.ComputePipeline(_rd, _shader);

            _nearest = Engine_RdCalls.Sampler(
                _rd,
                new RDSamplerState
                {
                    MinFilter = RenderingDevice.SamplerFilter.Nearest,
                    MagFilter = RenderingDevice.SamplerFilter.Nearest,
                    RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
                    RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
                });

            _params = _rd.UniformBufferCreate((uint)ParamsBytes);

            // Unsigned-byte sin/cos pairs, 1024 of them as a 32x32 RG texture.
            _rotation = _rd.TextureCreate(
                new RDTextureFormat
                {
                    Width = 32,
                    Height = 32,
                    Format = RenderingDevice.DataFormat.R8G8Unorm,
                    TextureType = RenderingDevice.TextureType.Type2D,
                    UsageBits = RenderingDevice.TextureUsageBits.SamplingBit,
                },
                new RDTextureView(),
                new Godot.Collections.Array<byte[]> { RotationTexels() });

            _ready = _pipeline.IsValid && _nearest.IsValid &&
                     _params.IsValid && _rotation.IsValid;
        }

        /// <summary>
        /// Fills the 1024 RG texels from a fixed linear congruential sequence seeded with 1, so the
        /// table is the same on every run. With state = 1, the first step gives 2745024, and bits
        /// 16 to 30 give 41. Each 15-bit value in 0..32767 maps to an angle in 0..2π. Quantise maps
        /// [-1, 1] to 0..255 with truncation: -1 → 0, 0 → 127, 1 → 255.
        /// </summary>
        private static byte[] RotationTexels()
        {
            byte Quantise(float f) => (byte)Math.Clamp((int)((f + 1.0f) * 0.5f * 255.0f), 0, 255);

            var outp = new byte[1024 * 2];
            uint state = 1;
            for (var i = 0; i < 1024; i++)
            {
                state = state * 214013u + 2531011u;
                var bits = (state >> 16) & 0x7fffu;
                var angle = bits * (1.0f / 32767.0f) * (float)(2.0 * Math.PI);
                outp[i * 2] = Quantise(MathF.Sin(angle));
                outp[i * 2 + 1] = Quantise(MathF.Cos(angle));
            }
            return outp;
        }

        /// <summary>
        /// Returns early while the current target matches the size. Otherwise the old Rid goes to
        /// Engine_RdRetire.Retire and a new R8 storage image is created. On failure _target is
        /// reset, so the callback's validity check stops the dispatch.
        /// </summary>
        private void EnsureTarget(Vector2I size)
        {
            if (Engine_RdHealth.IsDeviceLost) return;
            if (_target.IsValid && size == _targetSize) return;

            Engine_RdRetire.Retire(_target);
            _target = Engine_RdCalls.Texture(_rd, new RDTextureFormat
            {
                Width = (uint)size.X,
                Height = (uint)size.Y,
                Format = RenderingDevice.DataFormat.R8Unorm,
                UsageBits = RenderingDevice.TextureUsageBits.StorageBit |
                            RenderingDevice.TextureUsageBits.SamplingBit |
                            RenderingDevice.TextureUsageBits.CanCopyFromBit,
            }, new RDTextureView(), null);
            if (!Engine_RdHealth.CheckRdValid(_target, "Engine_ClassicScreenShadow.EnsureTarget"))
            {
                _target = default;
                return;
            }

            _targetSize = size;
            // Copying to a local means the deferred lambda binds this texture even if a later
            // resize replaces _target before the lambda runs.
            var created = _target;
            Callable.From(() =>
            {
                Mask.TextureRdRid = created;
                Size = size;
            }).CallDeferred();
        }

        public override unsafe void _RenderCallback(int effectCallbackType, RenderData renderData)
        {
            // Pumped before every readiness check, so retired Rids keep draining while the effect
            // is idle or not yet ready.
            if (_rd != null) Engine_RdRetire.Pump(_rd);

            if (Engine_RdHealth.IsDeviceLost || !_ready || _rd == null || !Engine_ClassicMaterial.Active)
                return;
            if (Engine_ClassicShadows.Instance is not { } cascades) return;
            if (renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers) return;
            if (renderData.GetRenderSceneData() is not RenderSceneDataRD data) return;
            if (cascades.CascadeTexture(0) is not Texture2Drd c0 ||
                cascades.CascadeTexture(1) is not Texture2Drd c1 ||
                !c0.TextureRdRid.IsValid || !c1.TextureRdRid.IsValid) return;

            var size = buffers.GetInternalSize();
            if (size.X <= 0 || size.Y <= 0) return;   // loading / minimised

            EnsureTarget(size);
            // Checked again because EnsureTarget can leave the target invalid or notice a lost
            // device.
            if (Engine_RdHealth.IsDeviceLost || !_target.IsValid) return;

            var viewCount = Engine_ClassicViews.Count;
            // With several views, the View field picks the frame constants, and the cascades are
            // copied for that view first; with one view, view 0 is always used.
            var view = viewCount > 1 ? View : 0;
            if (viewCount > 1) cascades.CopyForView(_rd, view);

            var invProj = data.GetCamProjection().Inverse();

            var floatAt = 0;

            // Appends four floats and advances floatAt. Projection.X..W and the vectors given here
            // are columns, so the block is column-major.
            void Column(Vector4 v)
            {
                _floats[floatAt++] = v.X;
                _floats[floatAt++] = v.Y;
                _floats[floatAt++] = v.Z;
                _floats[floatAt++] = v.W;
            }

            Column(invProj.X);
            Column(invProj.Y);
            Column(invProj.Z);
            Column(invProj.W);

            // The basis columns (-1,0,0), (0,0,1) and (0,1,0) map (x, y, z) to (-x, z, y). The
            // swap is applied on the left of the camera transform, before it is packed as a 4x4
            // matrix with origin w = 1.
            var swap = new Transform3D(new Basis(
                new Vector3(-1.0f, 0.0f, 0.0f),
                new Vector3(0.0f, 0.0f, 1.0f),
                new Vector3(0.0f, 1.0f, 0.0f)), Vector3.Zero);
            var view3D = swap * data.GetCamTransform();
            Column(new Vector4(view3D.Basis.Column0.X, view3D.Basis.Column0.Y, view3D.Basis.Column0.Z, 0));
            Column(new Vector4(view3D.Basis.Column1.X, view3D.Basis.Column1.Y, view3D.Basis.Column1.Z, 0));
            Column(new Vector4(view3D.Basis.Column2.X, view3D.Basis.Column2.Y, view3D.Basis.Column2.Z, 0));
            Column(new Vector4(view3D.Origin.X, view3D.Origin.Y, view3D.Origin.Z, 1));

            var span = _row.AsSpan(0, 32);
            // The 32 floats here are the two shadow matrices, copied into floats 32..63.
            Engine_ClassicConstants.ReadFrameView(view, true,
                Engine_ClassicRegisters.Ps.DirectionalLightShadowTransform0, span);
            span.CopyTo(_floats.AsSpan(floatAt, 32));
            floatAt += 32;
            Engine_ClassicConstants.ReadFrameView(view, true,
                Engine_ClassicRegisters.Ps.EyePosition, span.Slice(0, 4));
            Column(new Vector4(span[0], span[1], span[2], 1));
            Engine_ClassicConstants.ReadFrameView(view, true,
                Engine_ClassicRegisters.Ps.ShadowRangeConstants, span.Slice(0, 4));
            Column(new Vector4(span[0], span[1], span[2], span[3]));
            // After this column floatAt is 76, exactly filling _floats.
            Column(new Vector4(size.X, size.Y, 1.0f / 1024.0f, 0));

            // BufferUpdate takes bytes, so the 76 floats are copied raw into the 304-byte scratch
            // array.
            Buffer.BlockCopy(_floats, 0, _bytes, 0, ParamsBytes);
            _rd.BufferUpdate(_params, 0, (uint)ParamsBytes, _bytes);

            var depth = buffers.GetDepthLayer(0);
            var c0Rid = c0.TextureRdRid;
            var c1Rid = c1.TextureRdRid;

            // The order matches bindings 0..5. When For returns an invalid set, for example after
            // a resize changes _target, the set is rebuilt below.
            Span<Rid> ids = stackalloc Rid[]
            {
                depth, c0Rid, c1Rid, _target, _params, _rotation,
            };
            var set = _set.For(_rd, ids);
            if (!set.IsValid)
            {
                var uniforms = new Godot.Collections.Array<RDUniform>();

                // Every sampled binding shares the nearest, clamp-to-edge sampler.
                RDUniform Sampled(int binding, Rid texture)
                {
                    var u = new RDUniform { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = binding };
                    u.AddId(_nearest);
                    u.AddId(texture);
                    return u;
                }

                uniforms.Add(Sampled(0, depth));
                uniforms.Add(Sampled(1, c0Rid));
                uniforms.Add(Sampled(2, c1Rid));

                var target = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = 3 };
                target.AddId(_target);
                uniforms.Add(target);

                var p = new RDUniform { UniformType = RenderingDevice.UniformType.UniformBuffer, Binding = 4 };
                p.AddId(_params);
                uniforms.Add(p);

                uniforms.Add(Sampled(5, _rotation));

                set = _set.Hold(UniformSetCacheRD.GetCache(_shader, 0, uniforms));
                // Keeps the uniform array referenced until GetCache has returned.
                GC.KeepAlive(uniforms);
            }
            if (!Engine_RdHealth.CheckRdValid(set, "Engine_ClassicScreenShadow.UniformSet") ||
                !Engine_RdHealth.CheckRdValid(_target, "Engine_ClassicScreenShadow.Dispatch")) return;

            var list = _rd.ComputeListBegin();
            _rd.ComputeListBindComputePipeline(list, _pipeline);
            _rd.ComputeListBindUniformSet(list, set, 0);
            // One workgroup per 8x8 tile, rounded up: a width of 1921 gives (1921 + 7) / 8 = 241
            // groups.
            _rd.ComputeListDispatch(list, (uint)((size.X + 7) / 8), (uint)((size.Y + 7) / 8), 1);
            _rd.ComputeListEnd();
        }

        public override void _Notification(int what)
        {
            // Only predeletion triggers release, and it leaves the shared static objects in place.
            if ((long)what != NotificationPredelete) return;

            ReleaseNow();
        }

        /// <summary>
        /// Releases the device objects on the render thread; with
        /// <paramref name="releaseStaticFallbacks"/> the shared mask, white and target go too.
        /// </summary>
        public void ReleaseNow(bool releaseStaticFallbacks = false)
        {
            // A repeat call is skipped unless it asks for the static objects, which can still be
            // released after an earlier per-instance release.
            if (_released && !releaseStaticFallbacks) return;
            _released = true;

            // Recreate durable fallbacks lazily instead if a later effect instance
            // needs them.
            if (releaseStaticFallbacks)
            {
                if (_mask != null)
                {
                    _mask.TextureRdRid = default;
                    // Nulling the field means the next Mask access builds a fresh texture and
                    // schedules BindWhite again.
                    _mask = null;
                }

                if (_white != null && GodotObject.IsInstanceValid(_white))
                    _white.Dispose();
                _white = null;
            }

            var self = this;
            // The device objects belong to the render thread, so freeing them is queued there
            // through Engine_RdRetire.
            Engine_RdRetire.OnRenderThread(() => self.ReleaseDeviceObjects(releaseStaticFallbacks));
        }

        private void ReleaseDeviceObjects(bool releaseStatic = false)
        {
            // Cleared first so _RenderCallback stops dispatching with objects that are about to be
            // freed.
            _ready = false;
            var server = RenderingServer.GetRenderingDevice();
            if (server != null && releaseStatic)
            {
                // Each Rid is checked with TextureIsValid before freeing. Fields are reset
                // afterwards so EnsureTarget and BindWhite recreate them on demand.
                if (_target.IsValid && server.TextureIsValid(_target))
                    server.FreeRid(_target);
                if (_whiteRid.IsValid && server.TextureIsValid(_whiteRid))
                    server.FreeRid(_whiteRid);
                _target = default;
                _whiteRid = default;
                _targetSize = default;
            }

            // Only the current server device frees the rest.
            if (_rd == null || server == null)
            {
                _rd = null;
                return;
            }
            // The parameter buffer, rotation texture, sampler and pipeline are freed before the
            // shader they were built from.
            if (_params.IsValid) server.FreeRid(_params);
            if (_rotation.IsValid) server.FreeRid(_rotation);
            if (_nearest.IsValid) server.FreeRid(_nearest);
            if (_pipeline.IsValid) server.FreeRid(_pipeline);
            if (_shader.IsValid) server.FreeRid(_shader);
            _params = _rotation = _nearest = _pipeline = _shader = default;
            _rd = null;
        }
    }
}
