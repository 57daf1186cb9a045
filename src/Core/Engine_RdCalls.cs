using System;
using Godot;

namespace Peldelix.Core;

/// <summary>Extension wrappers for rendering device calls that take Godot arrays or
/// resources: they dispose the arrays they build and keep the arguments alive until
/// the call has returned.</summary>
public static class Engine_RdCalls
{
    // Shared empty arrays for calls that take none.
    private static readonly Godot.Collections.Array<RDPipelineSpecializationConstant> NoSpecialization = [];
    /// <summary>
    /// The shared empty arrays are never disposed, because every call reuses them.
    /// </summary>
    private static readonly Godot.Collections.Array<byte[]> NoData = [];

    /// <summary>A uniform set over the given uniforms, in the order they were passed.</summary>
    public static Rid UniformSet(this RenderingDevice rd, RDUniform[] uniforms, Rid shader, uint set)
    {
        // The using block disposes the Godot array once the call returns. KeepAlive holds the
        // managed uniforms reachable until the native call has finished with them.
        var array = ArrayOf(uniforms);
        using ((Godot.Collections.Array)array)
        {
            var result = rd.UniformSetCreate(array, shader, set);
            GC.KeepAlive(uniforms);
            return result;
        }
    }

    /// <summary>A uniform set from the engine's uniform set cache, rather than a
    /// per-frame create-and-free.</summary>
    public static Rid CachedUniformSet(Rid shader, uint set, params RDUniform[] uniforms)
    {
        // Same lifetime rule as UniformSet, for the cached set.
        var array = ArrayOf(uniforms);
        using ((Godot.Collections.Array)array)
        {
            var result = UniformSetCacheRD.GetCache(shader, set, array);
            GC.KeepAlive(uniforms);
            return result;
        }
    }

    /// <summary>A texture, with or without initial data.</summary>
    public static Rid Texture(this RenderingDevice rd, RDTextureFormat format, RDTextureView view, byte[]? data = null)
    {
        // Only an array built here is disposed. The shared NoData is left alone because later
        // calls reuse it.
        var layers = data is null ? NoData : new Godot.Collections.Array<byte[]> { data };
        var result = rd.TextureCreate(format, view, layers);
        if (data is not null)
        {
            ((Godot.Collections.Array)layers).Dispose();
        }

        // The arguments stay reachable until after the native call.
        GC.KeepAlive(layers);
        GC.KeepAlive(format);
        GC.KeepAlive(view);
        return result;
    }

    /// <summary>A compute pipeline with no specialisation constants.</summary>
    public static Rid ComputePipeline(this RenderingDevice rd, Rid shader)
    {
        // The shared empty array is passed and kept alive. It is never disposed.
        var result = rd.ComputePipelineCreate(shader, NoSpecialization);
        GC.KeepAlive(NoSpecialization);
        return result;
    }

    /// <summary>A graphics pipeline with no dynamic state and no specialisation constants.</summary>
    public static Rid RenderPipeline(
        this RenderingDevice rd,
        Rid shader,
        long framebufferFormat,
        long vertexFormat,
        RenderingDevice.RenderPrimitive primitive,
        RDPipelineRasterizationState rasterization,
        RDPipelineMultisampleState multisample,
        RDPipelineDepthStencilState depthStencil,
        RDPipelineColorBlendState blend)
    {
        // Passes default dynamic state, 0 and the shared empty specialisation array. Only the
        // state objects need keeping alive, since the shared array is never collected.
        var result = rd.RenderPipelineCreate(
            shader, framebufferFormat, vertexFormat, primitive,
            rasterization, multisample, depthStencil, blend,
            default, 0, NoSpecialization);
        GC.KeepAlive(rasterization);
        GC.KeepAlive(multisample);
        GC.KeepAlive(depthStencil);
        GC.KeepAlive(blend);
        return result;
    }

    /// <summary>A slice of an existing texture, sharing its storage.</summary>
    public static Rid TextureSharedFromSlice(
        this RenderingDevice rd,
        RDTextureView view,
        Rid texture,
        uint layer,
        uint mipmap,
        uint mipmaps,
        RenderingDevice.TextureSliceType sliceType)
    {
        var result = rd.TextureCreateSharedFromSlice(view, texture, layer, mipmap, mipmaps, sliceType);
        GC.KeepAlive(view);
        return result;
    }

    public static Rid Sampler(this RenderingDevice rd, RDSamplerState state)
    {
        var result = rd.SamplerCreate(state);
        GC.KeepAlive(state);
        return result;
    }

    public static RDShaderSpirV CompileSpirV(this RenderingDevice rd, RDShaderSource source)
    {
        var result = rd.ShaderCompileSpirVFromSource(source, true);
        GC.KeepAlive(source);
        return result;
    }

    public static Rid Shader(this RenderingDevice rd, RDShaderSpirV spirv, string name = "")
    {
        var result = rd.ShaderCreateFromSpirV(spirv, name);
        GC.KeepAlive(spirv);
        return result;
    }

    /// <summary>A framebuffer over the given attachments.</summary>
    public static Rid Framebuffer(this RenderingDevice rd, params Rid[] textures)
    {
        var array = new Godot.Collections.Array<Rid>();
        // The attachment array is disposed after the framebuffer is created.
        using ((Godot.Collections.Array)array)
        {
            foreach (var t in textures)
            {
                array.Add(t);
            }

            return rd.FramebufferCreate(array, -1);
        }
    }

    /// <summary>
    /// Keeps the order of the uniforms. The caller owns and disposes the returned array.
    /// </summary>
    private static Godot.Collections.Array<RDUniform> ArrayOf(RDUniform[] uniforms)
    {
        var array = new Godot.Collections.Array<RDUniform>();
        foreach (var u in uniforms)
        {
            array.Add(u);
        }

        return array;
    }
}
