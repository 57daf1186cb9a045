using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Lighting;

// One stencil bit of the scene marks the entities that ask for the saturation-masked variant, and this
// pass turns that bit into a single channel texture the tonemap samples.
//
// The bit is read from the stencil of the scene depth target: a full-screen draw with a stencil equal
// test against the bit writes to the mask wherever the bit is set.
//
// A depth format without a stencil this pass accepts, or a multisampled depth, gives up the mask: the
// texture stays empty, masked entities take the plain saturation, and one message says so.
public sealed class Engine_PostFxSaturationMask
{
    public const string ShaderPath = "res://src/Engine/Lighting/fable_postfx_satmask.glsl";
    /// <summary>
    /// The top bit of the 8-bit stencil. The stencil test below compares this bit alone and ignores
    /// the other seven.
    /// </summary>
    const uint MaskBit = 128;

    readonly RenderingDevice _rd;
    Rid _shader;
    Rid _pipeline;

    Rid _framebuffer;
    Rid _framebufferMask;
    Rid _framebufferDepth;
    bool _warned;

    /// <summary>
    /// -1 never matches a framebuffer format, so the first Build always creates the pipeline.
    /// </summary>
    long _pipelineFormat = -1;

    // Single channel: the tonemap only asks whether the fragment carries the bit.
    public Rid Texture { get; private set; }

    public Engine_PostFxSaturationMask(RenderingDevice rd) => _rd = rd;

    public bool Initialise()
    {
        // GetSpirV yields null when the file fails to load. If Initialise fails, Build returns
        // false for as long as the shader stays invalid.
        var spirv = GD.Load<RDShaderFile>(ShaderPath)?.GetSpirV();
        if (spirv is null || spirv.CompileErrorVertex.Length > 0 || spirv.CompileErrorFragment.Length > 0)
        {
            GD.PrintErr($"[postfx] {ShaderPath} failed to compile: {spirv?.CompileErrorVertex}" +
                        $"{spirv?.CompileErrorFragment}");
            return false;
        }

        _shader = Engine_RdCalls.Shader(_rd, spirv, "");
        return _shader.IsValid;
    }

    public void Resize(Vector2I size)
    {
        // While the device is lost, nothing is freed or created.
        if (Engine_RdHealth.IsDeviceLost) return;

        // This also drops the framebuffer and its cached attachments, so the next Build pairs the
        // new texture with the depth.
        ReleaseTargets();

        Texture = Engine_RdCalls.Texture(_rd,
            new RDTextureFormat
            {
                Width = (uint)size.X,
                Height = (uint)size.Y,
                Format = RenderingDevice.DataFormat.R8Unorm,
                TextureType = RenderingDevice.TextureType.Type2D,
                UsageBits = RenderingDevice.TextureUsageBits.ColorAttachmentBit |
                            RenderingDevice.TextureUsageBits.SamplingBit |
                            RenderingDevice.TextureUsageBits.CanCopyToBit
            },
            new RDTextureView(), null);
        // If creation fails, Texture stays invalid, and Build returns false until a later Resize
        // succeeds.
        if (!Engine_RdHealth.CheckRdValid(Texture, nameof(Engine_PostFxSaturationMask) + "." + nameof(Resize))) return;

        // The texture starts empty, so the tonemap sees no mask until the first Build.
        _rd.TextureClear(Texture, new Color(0, 0, 0, 0), 0, 1, 0, 1);
    }

    // False where the scene has no stencil to share: no valid depth, or a depth the pass gives up.
    public bool Build(Rid depth)
    {
        if (Engine_RdHealth.IsDeviceLost || !_shader.IsValid || !Texture.IsValid || !depth.IsValid) return false;

        var format = _rd.TextureGetFormat(depth);
        // Only formats that carry a stencil are accepted. A multisampled depth is refused as well,
        // since the mask texture is single-sampled.
        if (format.Format is not (RenderingDevice.DataFormat.S8Uint or
                                  RenderingDevice.DataFormat.D16UnormS8Uint or
                                  RenderingDevice.DataFormat.D24UnormS8Uint or
                                  RenderingDevice.DataFormat.D32SfloatS8Uint) ||
            format.Samples != RenderingDevice.TextureSamples.Samples1)
        {
            // Build runs every frame, so the message is printed once per instance rather than once
            // per frame.
            if (!_warned)
            {
                _warned = true;
                GD.PrintErr($"[postfx] the scene depth is {format.Format} x{format.Samples}: " +
                            "no stencil to read the saturation mask from; masked entities take the plain saturation");
            }

            return false;
        }

        // The framebuffer holds the mask texture and the scene depth, so it is rebuilt whenever either of
        // them turns over.
        if (!_framebuffer.IsValid || _framebufferMask != Texture || _framebufferDepth != depth ||
            !_rd.FramebufferIsValid(_framebuffer))
        {
            FreeFramebuffer();
            // Attachment 0 is the colour mask and attachment 1 is the scene depth with its
            // stencil.
            _framebuffer = Engine_RdCalls.Framebuffer(_rd, new[] { Texture, depth });
            _framebufferMask = Texture;
            _framebufferDepth = depth;
            if (!_framebuffer.IsValid) return false;
        }

        var pipelineFormat = _rd.FramebufferGetFormat(_framebuffer);
        // The pipeline is built for one framebuffer format. A change such as D16 to D24 depth
        // needs a new one.
        if (!_pipeline.IsValid || pipelineFormat != _pipelineFormat)
        {
            Free(ref _pipeline);

            // With the depth test off, every pixel reaches the stencil test. A write mask of 0
            // with Keep on every path leaves the scene's stencil unchanged.
            var depthStencil = new RDPipelineDepthStencilState
            {
                EnableDepthTest = false,
                EnableDepthWrite = false,
                EnableStencil = true,
                // Both faces, so the result does not depend on the scene's winding convention.
                FrontOpCompare = RenderingDevice.CompareOperator.Equal,
                FrontOpCompareMask = MaskBit,
                FrontOpReference = MaskBit,
                FrontOpWriteMask = 0,
                FrontOpFail = RenderingDevice.StencilOperation.Keep,
                FrontOpPass = RenderingDevice.StencilOperation.Keep,
                FrontOpDepthFail = RenderingDevice.StencilOperation.Keep,
                BackOpCompare = RenderingDevice.CompareOperator.Equal,
                BackOpCompareMask = MaskBit,
                BackOpReference = MaskBit,
                BackOpWriteMask = 0,
                BackOpFail = RenderingDevice.StencilOperation.Keep,
                BackOpPass = RenderingDevice.StencilOperation.Keep,
                BackOpDepthFail = RenderingDevice.StencilOperation.Keep
            };

            var blend = new RDPipelineColorBlendState();
            // There is one blend attachment to match the single colour target.
            blend.Attachments.Add(new RDPipelineColorBlendStateAttachment());

            _pipeline = Engine_RdCalls.RenderPipeline(_rd, _shader, pipelineFormat, -1,
                RenderingDevice.RenderPrimitive.Triangles, new RDPipelineRasterizationState(),
                new RDPipelineMultisampleState(), depthStencil, blend);
            _pipelineFormat = pipelineFormat;
            if (!_pipeline.IsValid) return false;
        }

        // Clears the mask every frame, then one full-screen triangle writes it wherever the stencil
        // carries the bit; an unmasked frame leaves it empty.
        var list = _rd.DrawListBegin(_framebuffer, RenderingDevice.DrawFlags.ClearColor0,
            new[] { new Color(0, 0, 0, 0) }, 1.0f, 0);
        _rd.DrawListBindRenderPipeline(list, _pipeline);
        // No vertex buffer is bound: one instance of three vertices covers the screen.
        _rd.DrawListDraw(list, false, 1, 3);
        _rd.DrawListEnd();

        return true;
    }

    // Everything the mask owns.
    public void Release()
    {
        // The framebuffer goes before its texture, and the pipeline goes before the shader it was
        // built from.
        ReleaseTargets();
        Free(ref _pipeline);
        Free(ref _shader);
    }

    void FreeFramebuffer()
    {
        // The device may already have dropped the framebuffer along with its attachments. The
        // validity check keeps it from being freed twice.
        if (_framebuffer.IsValid && _rd.FramebufferIsValid(_framebuffer)) _rd.FreeRid(_framebuffer);
        _framebuffer = new Rid();
    }

    void ReleaseTargets()
    {
        FreeFramebuffer();
        _framebufferMask = new Rid();
        _framebufferDepth = new Rid();

        // A property cannot be passed by ref, so it is freed through a local copy.
        var texture = Texture;
        Free(ref texture);
        Texture = new Rid();
    }

    void Free(ref Rid rid)
    {
        if (rid.IsValid) _rd.FreeRid(rid);
        rid = new Rid();
    }
}
