/*
 * Computes a screen-space ambient occlusion texture each frame with two compute passes, before
 * opaque geometry is drawn, and publishes it through global shader parameters. The constructor
 * queues Initialise on the render thread, which builds both shaders, a sampler and two uniform
 * buffers. _RenderCallback then resizes the targets through EnsureTargets, packs camera and size
 * data into the buffers and dispatches trace then blur. The output texture reaches materials
 * through a deferred main-thread callback that also raises the valid flag for view 0. SetInactive
 * lowers that flag when the lighting code disables the effect, and ReleaseNow restores fallbacks
 * and frees device objects on the render thread.
 */
using Godot;
using System;
using Peldelix.Core;
using FileAccess = Godot.FileAccess;

namespace Peldelix.Lighting;

[Tool, GlobalClass]
public partial class Engine_ScreenSpaceAoEffect : CompositorEffect
{
    // Public constants
    public const string TraceShaderPath = "res://src/Engine/Lighting/fable_ssao_trace.glsl";
    public const string BlurShaderPath = "res://src/Engine/Lighting/fable_ssao_blur.glsl";
    public const string GlobalTextureName = "fable_ssao_tex";
    public const string GlobalTextureSecondName = "fable_ssao_tex_second";
    public const string GlobalValidName = "fable_ssao_valid";

    /// <summary>
    /// 48 floats, or 192 bytes: two 4x4 matrices (32 floats) plus four vec4 rows (16 floats),
    /// matching what _RenderCallback writes into _traceFloats.
    /// </summary>
    private const int TraceParamsBytes = 48 * sizeof(float);
    /// <summary>
    /// 24 floats, or 96 bytes: one 4x4 matrix (16 floats) plus two vec4 rows (8 floats).
    /// </summary>
    private const int BlurParamsBytes = 24 * sizeof(float);

    /// <summary>
    /// Shared by every instance, so the fallback globals are set once per process until
    /// ReleaseNow(true) clears the flag.
    /// </summary>
    private static bool _globalsRegistered;

    /// <summary>
    /// 1x1 white texture bound to both texture globals while no real AO output is published.
    /// </summary>
    private static ImageTexture _fallbackWhiteTexture;

    private RenderingDevice _rd;
    private Rid _traceShader;
    private Rid _tracePipeline;
    private Rid _blurShader;
    private Rid _blurPipeline;
    private Rid _nearestSampler;
    private Rid _traceParamsBuffer;
    private Rid _blurParamsBuffer;
    private Rid _rawTraceTex;
    private Rid _outAoTex;
    /// <summary>
    /// Sizes of the current targets, compared with the requested sizes to decide when EnsureTargets
    /// must recreate them.
    /// </summary>
    private Vector2I _traceSize;
    private Vector2I _outSize;
    /// <summary>
    /// Set only when Initialise created every pipeline, sampler and buffer; while false,
    /// _RenderCallback does nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True once the current output texture has been queued for publishing; cleared by SetInactive
    /// so the next active frame publishes again.
    /// </summary>
    private bool _publishedValid;
    private bool _released;

    private static ImageTexture GetOrCreateFallbackWhiteTexture()
    {
        // Also rebuilds after the engine has freed the object, not only when the field is null.
        if (_fallbackWhiteTexture is null || !GodotObject.IsInstanceValid(_fallbackWhiteTexture))
        {
            var image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
            image.Fill(Colors.White);
            _fallbackWhiteTexture = ImageTexture.CreateFromImage(image);
        }
        return _fallbackWhiteTexture;
    }
    /// <summary>
    /// Selects which texture global this instance writes, 0 or 1; only view 0 drives the valid
    /// flag, and values outside 0..1 publish nothing.
    /// </summary>
    public int View { get; set; }
    
    private static string TextureGlobal(int view) => view == 0 ? GlobalTextureName : GlobalTextureSecondName;

    /// <summary>
    /// One Texture2Drd per view, shared across instances and reused so each publish only swaps the
    /// wrapped rid.
    /// </summary>
    private static readonly Texture2Drd[] _textures = new Texture2Drd[2];


    /// <summary>
    /// Both sizes are always the full internal size clamped to at least 1 per axis; only the slice
    /// and step counts vary. Example: terrainAoResolution 3000 is above 2048 but within 4096, so it
    /// returns (full, full, 3, 4).
    /// </summary>
    public static (Vector2I traceSize, Vector2I outSize, int spiralSlices, int maxStackSteps) ResolveQualityTier(
        Vector2I fullSize, int terrainAoResolution)
    {
        var full = new Vector2I(Math.Max(1, fullSize.X), Math.Max(1, fullSize.Y));
        if (terrainAoResolution <= 2048)
            return (full, full, 2, 3);
        return terrainAoResolution <= 4096
            ? (full, full, 3, 4)
            : (full, full, 4, 5);
    }

    public static void RegisterGlobals()
    {
        // Test hosts skip global registration entirely.
        if (Engine_AppRoot.IsTestHost) return;
        if (_globalsRegistered) return;
        _globalsRegistered = true;
        var fallback = GetOrCreateFallbackWhiteTexture();
        for (var i = 0; i < 2; i++)
            RenderingServer.GlobalShaderParameterSet(TextureGlobal(i), fallback);
        RenderingServer.GlobalShaderParameterSet(GlobalValidName, 0f);
    }

    
    /// <summary>
    /// Key sizes match the rid arrays passed to For below: four rids for the trace set, five for
    /// the blur set.
    /// </summary>
    private readonly Engine_UniformSetKey _traceSet = new(4);
    private readonly Engine_UniformSetKey _blurSet = new(5);
    /// <summary>
    /// Staging arrays are reused every frame so packing parameters allocates nothing.
    /// </summary>
    private readonly float[] _traceFloats = new float[48];
    private readonly byte[] _traceBytes = new byte[TraceParamsBytes];
    private readonly float[] _blurFloats = new float[24];
    private readonly byte[] _blurBytes = new byte[BlurParamsBytes];

    public Engine_ScreenSpaceAoEffect()
    {
        EffectCallbackType = EffectCallbackTypeEnum.PreOpaque;
        RegisterGlobals();
        // Device resources must be created on the render thread, so setup is queued there instead
        // of running in the constructor.
        RenderingServer.CallOnRenderThread(Callable.From(Initialise));
    }

    private void Initialise()
    {
        if (_released || Engine_RdHealth.IsDeviceLost) return;
        _rd = RenderingServer.GetRenderingDevice();
        if (_rd is null) return;
        // If either shader fails, _ready stays false and the effect stays inert.
        if (!TryBuildShader(TraceShaderPath, out _traceShader, out _tracePipeline)
            || !TryBuildShader(BlurShaderPath, out _blurShader, out _blurPipeline))
            return;
        _nearestSampler = Engine_RdCalls.Sampler(_rd, new RDSamplerState
        {
            MinFilter = RenderingDevice.SamplerFilter.Nearest,
            MagFilter = RenderingDevice.SamplerFilter.Nearest,
            MipFilter = RenderingDevice.SamplerFilter.Nearest,
            RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge
        });
        // Buffers start zeroed and are overwritten with BufferUpdate each frame.
        _traceParamsBuffer = _rd.UniformBufferCreate(TraceParamsBytes, new byte[TraceParamsBytes]);
        _blurParamsBuffer = _rd.UniformBufferCreate(BlurParamsBytes, new byte[BlurParamsBytes]);
        _ready = _tracePipeline.IsValid && _blurPipeline.IsValid && _nearestSampler.IsValid
                 && _traceParamsBuffer.IsValid && _blurParamsBuffer.IsValid;
    }

    /// <summary>
    /// Returns false with both outputs left default on any failure, logging which stage failed.
    /// </summary>
    private bool TryBuildShader(string path, out Rid shader, out Rid pipeline)
    {
        shader = default;
        pipeline = default;
        if (_rd is null) return false;
        RDShaderSpirV spirv = null;
        // Prefer the editor-imported RDShaderFile (SPIR-V cached at res://.godot/imported);
        // runtime source compile is the fallback.
        if (ResourceLoader.Exists(path))
            spirv = GD.Load<RDShaderFile>(path)?.GetSpirV();
        // A missing resource, a null SPIR-V result or a compile error all fall through to
        // compiling the source text directly.
        if (spirv is null || spirv.CompileErrorCompute.Length != 0)
        {
            var source = FileAccess.GetFileAsString(path);
            if (string.IsNullOrEmpty(source))
            {
                GD.PrintErr($"[ssao] could not read compute shader '{path}'");
                return false;
            }
            var split = source.IndexOf('\n');
            // The leading #[compute] section marker of Godot .glsl files is not GLSL, so that
            // first line is dropped before raw compilation; a one-line file is left unchanged.
            if (source.StartsWith("#[compute]", StringComparison.Ordinal) && split >= 0)
                source = source.Substring(split + 1);
            spirv = _rd.ShaderCompileSpirVFromSource(new RDShaderSource
            {
                Language = RenderingDevice.ShaderLanguage.Glsl,
                SourceCompute = source
            });
        }
        // Checks whichever SPIR-V was used, imported or freshly compiled.
        if (spirv.CompileErrorCompute.Length != 0)
        {
            GD.PrintErr($"[ssao] {path} failed to compile: {spirv.CompileErrorCompute}");
            return false;
        }
        shader = Engine_RdCalls.Shader(_rd, spirv, "");
        if (!shader.IsValid)
        {
            GD.PrintErr($"[ssao] {path}: shader creation failed");
            return false;
        }
        // The pipeline depends on the shader, so ReleaseDeviceObjects frees pipelines before
        // shaders.
        pipeline = Engine_RdCalls.ComputePipeline(_rd, shader);
        if (!pipeline.IsValid)
        {
            GD.PrintErr($"[ssao] {path}: compute pipeline creation failed");
            return false;
        }
        return true;
    }
    
    private void EnsureTargets(Vector2I traceSize, Vector2I outSize)
    {
        // Each target is rebuilt when it is missing or its size changed; the old one goes to
        // Engine_RdRetire.Retire instead of being freed here.
        if (Engine_RdHealth.IsDeviceLost || _rd is null) return;
        if (!_rawTraceTex.IsValid || traceSize != _traceSize)
        {
            Engine_RdRetire.Retire(_rawTraceTex);
            _rawTraceTex = Engine_RdCalls.Texture(_rd, new RDTextureFormat
            {
                Width = (uint)traceSize.X,
                Height = (uint)traceSize.Y,
                Format = RenderingDevice.DataFormat.R8Unorm,
                TextureType = RenderingDevice.TextureType.Type2D,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit
                            | RenderingDevice.TextureUsageBits.StorageBit
                            | RenderingDevice.TextureUsageBits.CanUpdateBit
            }, new RDTextureView(), null);
            // On failure the rid and size are cleared, so the next frame retries the creation.
            if (!Engine_RdHealth.CheckRdValid(_rawTraceTex, "Engine_ScreenSpaceAoEffect.RawTrace"))
            {
                _rawTraceTex = default;
                _traceSize = default;
                return;
            }
            _traceSize = traceSize;
        }
        if (!_outAoTex.IsValid || outSize != _outSize)
        {
            Engine_RdRetire.Retire(_outAoTex);
            _outAoTex = Engine_RdCalls.Texture(_rd, new RDTextureFormat
            {
                Width = (uint)outSize.X,
                Height = (uint)outSize.Y,
                Format = RenderingDevice.DataFormat.R8Unorm,
                TextureType = RenderingDevice.TextureType.Type2D,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit
                            | RenderingDevice.TextureUsageBits.StorageBit
                            | RenderingDevice.TextureUsageBits.CanUpdateBit
            }, new RDTextureView(), null);
            if (!Engine_RdHealth.CheckRdValid(_outAoTex, "Engine_ScreenSpaceAoEffect.OutAo"))
            {
                _outAoTex = default;
                _outSize = default;
                return;
            }
            _outSize = outSize;
            // A new output rid always needs publishing, since the global still holds the old one.
            PublishOutTexture(_outAoTex);
            return;
        }
        // Covers the unchanged-size case after SetInactive, so a re-enabled effect republishes
        // without rebuilding.
        if (!_publishedValid)
            PublishOutTexture(_outAoTex);
    }

    private void PublishOutTexture(Rid rid)
    {
        if (!rid.IsValid) return;
        _publishedValid = true;
        // View and rid are captured now because the deferred call runs later on the main thread,
        // after further frames may have run.
        var view = View;
        Callable.From(() =>
        {
            // Skips the update if the effect was released before the deferred call ran.
            if (_released || !rid.IsValid || view < 0 || view >= 2) return;
            var tex = _textures[view] ??= new Texture2Drd();
            tex.TextureRdRid = rid;
            RenderingServer.GlobalShaderParameterSet(TextureGlobal(view), tex);
            if (view == 0)
                RenderingServer.GlobalShaderParameterSet(GlobalValidName, 1f);
        }).CallDeferred();
    }

    private void SetInactive()
    {
        if (!_publishedValid) return;
        _publishedValid = false;
        
        if (View == 0)
            Callable.From(() =>
            {
                // Rechecked when the call runs: if a publish happened in between, the flag is left
                // at 1.
                if (!_publishedValid)
                    RenderingServer.GlobalShaderParameterSet(GlobalValidName, 0f);
            }).CallDeferred();
    }
    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Retired objects are pumped every frame, even when the effect is not ready or is
        // inactive.
        if (_rd is not null)
            Engine_RdRetire.Pump(_rd);
        if (Engine_RdHealth.IsDeviceLost || !_ready || _rd is null) return;
        if (!Engine_LevelLighting.ShouldRunCustomScreenSpaceAo())
        {
            SetInactive();
            return;
        }
        if (renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers
            || renderData.GetRenderSceneData() is not RenderSceneDataRD sceneData)
            return;
        var full = buffers.GetInternalSize();
        // Zero-sized buffers would give zero-sized targets and empty dispatches.
        if (full.X <= 0 || full.Y <= 0) return;
        var depth = buffers.GetDepthLayer(0);
        if (!depth.IsValid) return;
        var (traceSize, outSize, sliceCount, maxSteps) = ResolveQualityTier(
            full, Engine_LevelAmbientOcclusion.TerrainAoResolution);
        EnsureTargets(traceSize, outSize);
        if (Engine_RdHealth.IsDeviceLost || !_rawTraceTex.IsValid || !_outAoTex.IsValid) return;
        var projection = sceneData.GetCamProjection();
        var inverse = projection.Inverse();
        // Trace layout in floats: 0-15 inverse projection, 16-31 projection, 32-35 trace and full
        // sizes, 36-39 their reciprocals, 40-43 shader constants, 44-47 slice count, step count
        // and two more constants, ending at 48.
        var offset = 0;
        WriteProjection(_traceFloats, ref offset, inverse);
        WriteProjection(_traceFloats, ref offset, projection);
        WriteVec4(_traceFloats, ref offset, traceSize.X, traceSize.Y, full.X, full.Y);
        WriteVec4(_traceFloats, ref offset,
            1f / traceSize.X, 1f / traceSize.Y, 1f / full.X, 1f / full.Y);
        WriteVec4(_traceFloats, ref offset, 0.24f, 0.95f, 55f, 85f);
        WriteVec4(_traceFloats, ref offset, sliceCount, maxSteps, 0.035f, 1.15f);
        // BlockCopy reinterprets the float array as raw bytes for the GPU buffer.
        Buffer.BlockCopy(_traceFloats, 0, _traceBytes, 0, TraceParamsBytes);
        _rd.BufferUpdate(_traceParamsBuffer, 0, TraceParamsBytes, _traceBytes);
        // Blur layout: 0-15 inverse projection, 16-19 trace and output sizes, 20-23 reciprocals.
        offset = 0;
        WriteProjection(_blurFloats, ref offset, inverse);
        WriteVec4(_blurFloats, ref offset, traceSize.X, traceSize.Y, outSize.X, outSize.Y);
        WriteVec4(_blurFloats, ref offset,
            1f / traceSize.X, 1f / traceSize.Y, 1f / outSize.X, 1f / outSize.Y);
        Buffer.BlockCopy(_blurFloats, 0, _blurBytes, 0, BlurParamsBytes);
        _rd.BufferUpdate(_blurParamsBuffer, 0, BlurParamsBytes, _blurBytes);
        // The rid list is the cache key; an invalid result means no set is held yet for this
        // combination, so one is built below.
        var traceSet = _traceSet.For(_rd, stackalloc[]
        {
            _nearestSampler, depth, _rawTraceTex, _traceParamsBuffer
        });
        if (!traceSet.IsValid)
        {
            // Trace bindings: 0 samples depth, 1 is the raw trace storage image written by the
            // pass, 2 is the parameter buffer.
            var uniforms = new Godot.Collections.Array<RDUniform>
            {
                new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 },
                new() { UniformType = RenderingDevice.UniformType.Image, Binding = 1 },
                new() { UniformType = RenderingDevice.UniformType.UniformBuffer, Binding = 2 }
            };
            uniforms[0].AddId(_nearestSampler);
            uniforms[0].AddId(depth);
            uniforms[1].AddId(_rawTraceTex);
            uniforms[2].AddId(_traceParamsBuffer);
            traceSet = _traceSet.Hold(UniformSetCacheRD.GetCache(_traceShader, 0, uniforms));
            // Keeps the uniform array alive until after GetCache has used it.
            GC.KeepAlive(uniforms);
        }
        var blurSet = _blurSet.For(_rd, stackalloc[]
        {
            _nearestSampler, _rawTraceTex, depth, _outAoTex, _blurParamsBuffer
        });
        if (!blurSet.IsValid)
        {
            // Blur bindings: 0 samples the raw trace, 1 samples depth, 2 is the output storage
            // image, 3 is the parameter buffer.
            var uniforms = new Godot.Collections.Array<RDUniform>
            {
                new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 },
                new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 1 },
                new() { UniformType = RenderingDevice.UniformType.Image, Binding = 2 },
                new() { UniformType = RenderingDevice.UniformType.UniformBuffer, Binding = 3 }
            };
            uniforms[0].AddId(_nearestSampler);
            uniforms[0].AddId(_rawTraceTex);
            uniforms[1].AddId(_nearestSampler);
            uniforms[1].AddId(depth);
            uniforms[2].AddId(_outAoTex);
            uniforms[3].AddId(_blurParamsBuffer);
            blurSet = _blurSet.Hold(UniformSetCacheRD.GetCache(_blurShader, 0, uniforms));
            GC.KeepAlive(uniforms);
        }
        if (!Engine_RdHealth.CheckRdValid(traceSet, "Engine_ScreenSpaceAoEffect.TraceSet")
            || !Engine_RdHealth.CheckRdValid(blurSet, "Engine_ScreenSpaceAoEffect.BlurSet"))
            return;
        // Trace must run before blur because the blur pass samples _rawTraceTex written here; each
        // pass gets its own compute list.
        var traceList = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(traceList, _tracePipeline);
        _rd.ComputeListBindUniformSet(traceList, traceSet, 0);
        // Workgroups round up to cover every pixel in 8x8 tiles: a width of 1920 gives 240 groups,
        // 1081 gives 136.
        _rd.ComputeListDispatch(traceList,
            (uint)((traceSize.X + 7) / 8), (uint)((traceSize.Y + 7) / 8), 1);
        _rd.ComputeListEnd();
        var blurList = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(blurList, _blurPipeline);
        _rd.ComputeListBindUniformSet(blurList, blurSet, 0);
        _rd.ComputeListDispatch(blurList,
            (uint)((outSize.X + 7) / 8), (uint)((outSize.Y + 7) / 8), 1);
        _rd.ComputeListEnd();
    }
    
    /// <summary>
    /// Writes the four columns X, Y, Z and W in order, each as one vec4, advancing the offset by
    /// 16.
    /// </summary>
    private static void WriteProjection(float[] dst, ref int at, in Projection p)
    {
        WriteVec4(dst, ref at, p.X.X, p.X.Y, p.X.Z, p.X.W);
        WriteVec4(dst, ref at, p.Y.X, p.Y.Y, p.Y.Z, p.Y.W);
        WriteVec4(dst, ref at, p.Z.X, p.Z.Y, p.Z.Z, p.Z.W);
        WriteVec4(dst, ref at, p.W.X, p.W.Y, p.W.Z, p.W.W);
    }

    /// <summary>
    /// Advances the offset by 4; callers must keep the total within the array length.
    /// </summary>
    private static void WriteVec4(float[] dst, ref int at, float x, float y, float z, float w)
    {
        dst[at++] = x;
        dst[at++] = y;
        dst[at++] = z;
        dst[at++] = w;
    }
    public override void _Notification(int what)
    {
        // Frees resources when the object is about to be deleted.
        if (what != NotificationPredelete) return;
        ReleaseNow();
    }

    public void ReleaseNow(bool releaseStaticFallbacks = false)
    {
        // Repeat calls do nothing unless static fallbacks are also being released.
        if (_released && !releaseStaticFallbacks) return;
        _released = true;
        _publishedValid = false;
        if (_globalsRegistered)
        {
            if (View == 0)
                RenderingServer.GlobalShaderParameterSet(GlobalValidName, 0f);
            if (View is >= 0 and < 2)
            {
                var globalName = TextureGlobal(View);
                // When fallbacks are being released or the white texture is gone, the global is
                // cleared to nil instead of pointing at it.
                Variant fallback = releaseStaticFallbacks || _fallbackWhiteTexture is null
                                              || !GodotObject.IsInstanceValid(_fallbackWhiteTexture)
                    ? default(Variant)
                    : _fallbackWhiteTexture;
                RenderingServer.GlobalShaderParameterSet(globalName, fallback);
            }
        }
        // Full teardown: clears all shared globals for view 0, disposes the white texture and
        // resets the flag so RegisterGlobals runs again.
        if (releaseStaticFallbacks)
        {
            if (View == 0)
            {
                RenderingServer.GlobalShaderParameterSet(GlobalValidName, 0f);
                RenderingServer.GlobalShaderParameterSet(GlobalTextureName, default(Variant));
                RenderingServer.GlobalShaderParameterSet(GlobalTextureSecondName, default(Variant));
            }
            if (_fallbackWhiteTexture is not null && GodotObject.IsInstanceValid(_fallbackWhiteTexture))
                _fallbackWhiteTexture.Dispose();
            _fallbackWhiteTexture = null;
            _globalsRegistered = false;
        }
        if (View is >= 0 and < 2)
        {
            var tex = _textures[View];
            if (tex is not null)
            {
                // Detaching the rid stops the shared wrapper from referencing a texture that is
                // about to be freed.
                tex.TextureRdRid = default;
                _textures[View] = null;
            }
        }
        var self = this;
        // Device objects are freed through Engine_RdRetire.OnRenderThread rather than on the
        // calling thread.
        Engine_RdRetire.OnRenderThread(self.ReleaseDeviceObjects);
    }
    private void ReleaseDeviceObjects()
    {
        // Clearing _ready first stops _RenderCallback from using objects freed below.
        _ready = false;
        var rd = RenderingServer.GetRenderingDevice();
        // Without both a stored and a current device nothing is freed; only the reference is
        // dropped.
        if (_rd is null || rd is null)
        {
            _rd = null;
            return;
        }
        // Targets, buffers and the sampler go first, then each pipeline before the shader it was
        // built from.
        if (_outAoTex.IsValid) rd.FreeRid(_outAoTex);
        if (_rawTraceTex.IsValid) rd.FreeRid(_rawTraceTex);
        if (_blurParamsBuffer.IsValid) rd.FreeRid(_blurParamsBuffer);
        if (_traceParamsBuffer.IsValid) rd.FreeRid(_traceParamsBuffer);
        if (_nearestSampler.IsValid) rd.FreeRid(_nearestSampler);
        if (_blurPipeline.IsValid) rd.FreeRid(_blurPipeline);
        if (_blurShader.IsValid) rd.FreeRid(_blurShader);
        if (_tracePipeline.IsValid) rd.FreeRid(_tracePipeline);
        if (_traceShader.IsValid) rd.FreeRid(_traceShader);
        _outAoTex = _rawTraceTex = _traceParamsBuffer = _blurParamsBuffer = default;
        _nearestSampler = default;
        _traceShader = _blurShader = _tracePipeline = _blurPipeline = default;
        // Zeroed sizes make EnsureTargets recreate both targets if the device is set up again.
        _traceSize = _outSize = default;
        _rd = null;
    }
}
