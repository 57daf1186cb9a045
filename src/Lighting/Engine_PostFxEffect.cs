/*
 * Runs the classic post-processing look on the rendering device in place of the native chain. It
 * builds the title's translated passes once, sizes their targets to the current frame, and offers
 * helpers that drive single passes with per-frame factors. Each pass in the build chain is built
 * only if the one before it succeeded, and a failed attempt is remembered, so later frames fall
 * back without retrying until everything is freed. Small inline compute shaders copy the tone
 * table, copy HDR colour, compute two visibility ratios, copy depth, and project decal grids onto
 * scene depth. Teardown runs in dependency order: uniform sets and size-dependent targets first,
 * then passes, pipelines and shaders.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Lighting;

public partial class Engine_PostFxEffect : CompositorEffect
{
    // Copies the tone table from the state buffer into a one-row texture.
    private const string ClassicLutShader = """
        #version 450
        layout(local_size_x = 64, local_size_y = 1, local_size_z = 1) in;
        layout(r32f, set = 0, binding = 0) uniform restrict writeonly image2D lut;
        layout(set = 0, binding = 1, std430) restrict readonly buffer StateBuffer { float v[]; } state;
        void main() {
        	int i = int(gl_GlobalInvocationID.x);
        	if (i >= {SIZE}) { return; }
        	imageStore(lut, ivec2(i, 0), vec4(state.v[{LUT} + i]));
        }

        """;

    /// <summary>
    /// Copies an HDR image texel by texel in 8x8 groups; the bounds test uses the destination size,
    /// so invocations past its edge store nothing.
    /// </summary>
    private const string ClassicCopyShader = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(rgba16f, set = 0, binding = 0) uniform restrict readonly image2D src;
        layout(rgba16f, set = 0, binding = 1) uniform restrict writeonly image2D dst;
        void main() {
        	ivec2 p = ivec2(gl_GlobalInvocationID.xy);
        	if (any(greaterThanEqual(p, imageSize(dst)))) { return; }
        	imageStore(dst, p, imageLoad(src, p));
        }

        """;

    // The composite store: clamp the colour, decode sRGB, opaque alpha.
    private const string CompositeStore = "vec4(xr_srgb_decode(clamp((c).rgb, 0.0, 1.0)), 1.0)";

    /// <summary>
    /// Translated title passes. Each stays null if it, or any pass built before it in
    /// EnsureClassicPost, failed, and ClassicPasses hands all six to the unbind and free loops.
    /// </summary>
    private Engine_ClassicPostPass _cDownscale4;
    private Engine_ClassicPostPass _cLuminance;
    private Engine_ClassicPostPass _cRadial;
    private Engine_ClassicPostPass _cBrightcut;
    private Engine_ClassicPostPass _cGaussH;
    private Engine_ClassicPostPass _cGaussV;

    /// <summary>
    /// Latches on the first build attempt so that a failed build is not repeated every frame;
    /// FreeClassicPost clears it.
    /// </summary>
    private bool _classicTried;
    /// <summary>
    /// Set only when all six passes and both inline pipelines exist.
    /// </summary>
    private bool _classicReady;
    private Rid _cLutShader;
    private Rid _cLutPipeline;
    private Rid _cLutSet;
    /// <summary>
    /// A 512x1 single-float texture filled from the state buffer. It is created once and kept
    /// across resizes, unlike the HDR and luminance targets.
    /// </summary>
    private Rid _cLut;
    /// <summary>
    /// Quarter-size RGBA16F target that the classic histogram uniform set reads.
    /// </summary>
    private Rid _cLum;
    private Rid _cHdr;
    private Rid _cCopyShader;
    private Rid _cCopyPipeline;
    private Rid _cHistogramSet;
    /// <summary>
    /// The full size the classic targets were made for. It is reset to default when they are freed,
    /// so the next EnsureClassicTargets rebuilds them.
    /// </summary>
    private Vector2I _cSize;
    private Rid _cDisplacement;
    private bool _frameDof;
    private bool _classicDofLogged;

    /// <summary>
    /// Turns two counters into ratios in a 2x1 image. Entry i is n[i] times divisor.z over
    /// divisor.x (i = 0) or divisor.y (i = 1), with the divisor floored at 1e-6, then clamped to
    /// 0..1. For example, 50 counted with z = 1 and x = 200 gives 0.25. A zero divisor gives 1 for
    /// any non-zero count.
    /// </summary>
    private const string ClassicVisibilityShader = """
        #version 450
        layout(local_size_x = 2, local_size_y = 1, local_size_z = 1) in;
        layout(r32f, set = 0, binding = 0) uniform restrict writeonly image2D visibility;
        layout(set = 0, binding = 1, std430) restrict readonly buffer Counters { uint n[]; } counters;
        layout(push_constant, std430) uniform Push { vec4 divisor; } push;
        void main() {
        	int i = int(gl_GlobalInvocationID.x);
        	if (i > 1) { return; }
        	float d = i == 0 ? push.divisor.x : push.divisor.y;
        	imageStore(visibility, ivec2(i, 0), vec4(clamp(float(counters.n[i]) * push.divisor.z / max(d, 1e-6), 0.0, 1.0)));
        }

        """;

    /// <summary>
    /// Sky passes; they are unbound together with the classic targets whenever those are resized or
    /// freed.
    /// </summary>
    private Engine_ClassicPostPass _cSunBeams;
    private Engine_ClassicPostPass _cMoonBloom;
    private Engine_ClassicPostPass _cSunDisc;
    private bool _skyTried;
    private Rid _cFrameBuffer;
    private Rid _cCounters;
    private Rid _cVisibility;
    private Texture2Drd _cVisibilityTexture;
    private Rid _cVisShader;
    private Rid _cVisPipeline;
    private Rid _cVisSet;

    /// <summary>
    /// Copies the red channel of the depth texture into a single-float image using texelFetch at
    /// mip 0, so no filtering applies; invocations outside the copy's size stop early.
    /// </summary>
    private const string ClassicDepthCopyShader = """
        #version 450
        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
        layout(set = 0, binding = 0) uniform sampler2D depth;
        layout(r32f, set = 0, binding = 1) uniform restrict writeonly image2D copy;
        void main() {
        	ivec2 p = ivec2(gl_GlobalInvocationID.xy);
        	if (any(greaterThanEqual(p, imageSize(copy)))) { return; }
        	imageStore(copy, p, vec4(texelFetch(depth, p, 0).r));
        }

        """;

    private Rid _cDepthShader;
    private Rid _cDepthPipeline;
    private Rid _cSceneDepth;
    private Vector2I _cSceneDepthSize;
    private bool _cDepthTried;

    /// <summary>
    /// Projects each decal slot's 17x17 grid onto the scene. A slot is three vec4s: origin with an
    /// enable flag in w, direction, and size. Point (c, r) starts at origin plus right and up
    /// offsets of (c - 8) / 8 and -(r - 8) / 8 times the size. It is then slid along the direction
    /// twice to meet scene depth and kept only if the second correction is within 0.4. Row slot*2
    /// gets the point nudged 0.02 back along the direction, or NaN. Row slot*2+1 gets a normal
    /// summed from six neighbour-pair cross products, falling back to the reversed direction.
    /// </summary>
    private const string ClassicDecalShader = """
        #version 450
        layout(local_size_x = 64, local_size_y = 1, local_size_z = 1) in;
        layout(rgba32f, set = 0, binding = 0) uniform restrict writeonly image2D points;
        layout(set = 0, binding = 1) uniform sampler2D depth;
        layout(set = 0, binding = 2, std430) restrict readonly buffer Decals { vec4 v[]; } decals;
        layout(push_constant, std430) uniform Push { mat4 view_proj; vec4 forward; vec4 terms; } push;
        #define NAN uintBitsToFloat(0x7FC00000u)
        bool project(vec3 p, out vec2 uv, out float view_depth) {
        	vec4 c = push.view_proj * vec4(p, 1.0);
        	uv = vec2(0.0); view_depth = 0.0;
        	if (c.w <= 1e-4) { return false; }
        	vec2 n = c.xy / c.w;
        	uv = vec2(n.x * 0.5 + 0.5, 0.5 - n.y * 0.5);
        	view_depth = c.w;
        	return all(greaterThanEqual(uv, vec2(0.0))) && all(lessThanEqual(uv, vec2(1.0)));
        }
        float scene_view_depth(vec2 uv) {
        	float d = textureLod(depth, uv, 0.0).r;
        	if (d <= 0.0) { return -1.0; }
        	return push.terms.y / max(push.terms.x - 1.0 + d, 1e-6);
        }
        bool refine(inout vec3 p, vec3 axis, out float delta) {
        	vec2 uv; float vd; delta = 0.0;
        	if (!project(p, uv, vd)) { return false; }
        	float sd = scene_view_depth(uv);
        	if (sd < 0.0) { return false; }
        	delta = sd - vd;
        	float along = dot(axis, push.forward.xyz);
        	if (abs(along) < 0.2) { along = along < 0.0 ? -0.2 : 0.2; }
        	p += axis * (delta / along);
        	return true;
        }
        bool grid_point(int slot, int c, int r, out vec3 p) {
        	vec4 a = decals.v[slot * 3], b = decals.v[slot * 3 + 1], s = decals.v[slot * 3 + 2];
        	vec3 dir = normalize(b.xyz);
        	vec3 right = cross(dir, vec3(0.0, 0.0, 1.0));
        	right = length(right) < 1e-4 ? vec3(0.0) : normalize(right);
        	vec3 up = cross(right, dir);
        	up = length(up) < 1e-4 ? vec3(0.0) : normalize(up);
        	p = a.xyz + right * (float(c - 8) / 8.0 * s.x) + up * (-float(r - 8) / 8.0 * s.y);
        	float d1, d2;
        	if (!refine(p, dir, d1) || !refine(p, dir, d2)) { return false; }
        	return abs(d2) <= 0.4;
        }
        void main() {
        	int i = int(gl_GlobalInvocationID.x), slot = int(gl_GlobalInvocationID.y);
        	if (i >= 289) { return; }
        	ivec2 at = ivec2(i, slot * 2);
        	if (decals.v[slot * 3].w < 0.5) {
        		imageStore(points, at, vec4(NAN));
        		imageStore(points, at + ivec2(0, 1), vec4(0.0));
        		return;
        	}
        	int c = i % 17, r = i / 17;
        	vec3 p;
        	if (!grid_point(slot, c, r, p)) {
        		imageStore(points, at, vec4(NAN));
        		imageStore(points, at + ivec2(0, 1), vec4(0.0));
        		return;
        	}
        	ivec2 pairs[6] = ivec2[6](ivec2(-1, -17), ivec2(-17, -16), ivec2(-16, 1), ivec2(1, 17), ivec2(17, 16), ivec2(16, -1));
        	vec3 normal = vec3(0.0);
        	for (int k = 0; k < 6; ++k) {
        		vec3 pa, pb;
        		int ia = i + pairs[k].x, ib = i + pairs[k].y;
        		int ca = ia % 17, cb = ib % 17;
        		if (ia < 0 || ib < 0 || ia >= 289 || ib >= 289 || abs(ca - c) > 1 || abs(cb - c) > 1) { continue; }
        		if (!grid_point(slot, ca, ia / 17, pa) || !grid_point(slot, cb, ib / 17, pb)) { continue; }
        		normal += cross(pb - p, pa - p);
        	}
        	normal = length(normal) > 1e-8 ? normalize(normal) : -normalize(decals.v[slot * 3 + 1].xyz);
        	p -= normalize(decals.v[slot * 3 + 1].xyz) * 0.02;
        	imageStore(points, at, vec4(p, 1.0));
        	imageStore(points, at + ivec2(0, 1), vec4(normal, 0.0));
        }

        """;

    private Rid _cDecalShader;
    private Rid _cDecalPipeline;
    private Rid _cDecalPoints;
    private Rid _cDecalParams;
    private bool _cDecalTried;

    /// <summary>
    /// Compute shader sources for the native post chain, addressed as Godot resource paths.
    /// </summary>
    public const string ReduceShaderPath = "res://src/Engine/Lighting/fable_postfx_reduce.glsl";
    public const string HistogramShaderPath = "res://src/Engine/Lighting/fable_postfx_histogram.glsl";
    public const string Downscale4ShaderPath = "res://src/Engine/Lighting/fable_postfx_downscale4.glsl";
    public const string DofDownscaleShaderPath = "res://src/Engine/Lighting/fable_postfx_dof_downscale.glsl";
    public const string RadialShaderPath = "res://src/Engine/Lighting/fable_postfx_radial.glsl";
    public const string BrightcutShaderPath = "res://src/Engine/Lighting/fable_postfx_brightcut.glsl";
    public const string GaussShaderPath = "res://src/Engine/Lighting/fable_postfx_gauss.glsl";
    public const string CompositeShaderPath = "res://src/Engine/Lighting/fable_postfx_composite.glsl";
    public const string SunLayerShaderPath = "res://src/Engine/Lighting/fable_postfx_sunlayer.glsl";
    public const string AddLayerShaderPath = "res://src/Engine/Lighting/fable_postfx_addlayer.glsl";
    public const string HighlightBlurShaderPath = "res://src/Engine/Lighting/fable_postfx_highlightblur.glsl";
    public const string HighlightPrepShaderPath = "res://src/Engine/Lighting/fable_postfx_highlightprep.glsl";
    public const string HighlightCompositeShaderPath = "res://src/Engine/Lighting/fable_postfx_highlightcomposite.glsl";
    public const string HaloLayerShaderPath = "res://src/Engine/Lighting/fable_postfx_halolayer.glsl";
    public const string VolumetricShaftsShaderPath = "res://src/Engine/Lighting/fable_postfx_volumetric_shafts.glsl";
    public const string VolumetricUpsampleShaderPath = "res://src/Engine/Lighting/fable_postfx_volumetric_upsample.glsl";
    public const string GlobalExposureName = "fable_exposure_tex";
    public const string GlobalExposureSecondName = "fable_exposure_tex_second";
    public const string GlobalExposureValidName = "fable_exposure_valid";
    public const float DisabledMaterialExposure = 1f;
    public const float ElementDepthBias = 1e-06f;
    public const int RequiredSettleFrames = 5;
    /// <summary>
    /// HistogramBytes is these 513 bins at four bytes each.
    /// </summary>
    public const int HistogramBins = 513;
    public const int HistogramBytes = 2052;
    /// <summary>
    /// 6288 bytes hold 1572 floats. The tone table copy reads 512 of them starting at float 544,
    /// ending at 1056, which is inside that range.
    /// </summary>
    public const int StateBytes = 6288;
    /// <summary>
    /// 64 floats at four bytes give ParamsBytes.
    /// </summary>
    public const int ParamsFloats = 64;
    public const int ParamsBytes = 256;
    /// <summary>
    /// The push sizes are one, two and three vec4s.
    /// </summary>
    public const int SmallPushBytes = 16;
    public const int WidePushBytes = 32;
    public const int GaussPushBytes = 48;
    /// <summary>
    /// 64 halos of 12 floats at four bytes each give HaloBufferBytes.
    /// </summary>
    public const int HaloCapacity = 64;
    public const int HaloFloats = 12;
    public const int HaloBufferBytes = 3072;
    /// <summary>
    /// The 384-byte buffer holds eight entries of twelve floats.
    /// </summary>
    public const int HighlightFloats = 12;
    public const int HighlightBufferBytes = 384;
    /// <summary>
    /// 458 vec4s are 1832 floats, or 7328 bytes.
    /// </summary>
    public const int ShaftBufferVec4s = 458;
    public const int ShaftBufferFloats = 1832;
    public const int ShaftBufferBytes = 7328;
    public const float BloomSigmaScale = 2.2f;
    public const float DofSigmaScale = 2f;
    public const float SigmaPerQuarterWidth = 0.003125f;
    public const float SigmaPerQuarterHeight = 0.0055556f;

    private static bool _globalsRegistered;
    private static ImageTexture _placeholderTexture;
    private readonly int _dumpPeriod;
    private long _frameIndex;
    private const int TrapRingDepth = 48;
    private const int TrapPollFrames = 20;
    private static volatile bool _trapDumpRequested;
    private static volatile bool _trapArmed;
    private readonly float _trapRatio;
    private Rid _trapRingColour;
    private Rid _trapUnitState;
    private int _trapRingNext;
    private float _trapLastHitFrame;
    private RenderingDevice _rd;
    private Texture2Drd _exposureTexture;
    private Rid _reduceShader;
    private Rid _reducePipeline;
    private Rid _histogramShader;
    private Rid _histogramPipeline;
    private Rid _downscale4Shader;
    private Rid _downscale4Pipeline;
    private Rid _radialShader;
    private Rid _radialPipeline;
    private Rid _sunlayerShader;
    private Rid _sunlayerPipeline;
    private Rid _addlayerShader;
    private Rid _addlayerPipeline;
    private Rid _highlightShader;
    private Rid _highlightPipeline;
    private Rid _highlightPrepShader;
    private Rid _highlightPrepPipeline;
    private Rid _highlightCompositeShader;
    private Rid _highlightCompositePipeline;
    private Rid _highlightBuffer;
    private Rid _halolayerShader;
    private Rid _halolayerPipeline;
    private Rid _volShaftsShader;
    private Rid _volShaftsPipeline;
    private Rid _volUpsampleShader;
    private Rid _volUpsamplePipeline;
    private Rid _brightcutShader;
    private Rid _brightcutPipeline;
    private Rid _gaussShader;
    private Rid _dofDownscaleShader;
    private Rid _dofDownscalePipeline;
    private Rid _gaussPipeline;
    private Rid _compositeShader;
    private Rid _compositePipeline;
    private Rid _histogramBuffer;
    private Rid _stateBuffer;
    private Rid _paramsBuffer;
    private Rid _haloBuffer;
    private Rid _haloFallbackArray;
    private Rid _shaftBuffer;
    private Rid _shadowFallbackArray;
    private Rid _linearSampler;
    private Rid _nearestSampler;
    private Rid _exposureRd;
    private Engine_PostFxSaturationMask _satMask;
    private bool _maskWanted;
    private Rid _quarter;
    private Rid _occl;
    private Vector2I _glowSize;
    private Rid _glowLayer;
    private Vector2I _fullSize;
    private Vector2I _quarterSize;
    private Vector2I _halfSize;
    private Rid _reduceSet;
    private Rid _histogramSet;
    private Rid _brightcutSet;
    private Rid _gaussBloomHSet;
    private Rid _gaussBloomVSet;
    private Rid _gaussDofHSet;
    private Rid _gaussDofVSet;
    private int _shaftPingPong;
    private bool _shaftHistoryValid;
    private Vector3 _prevShaftCamOrigin;
    private Vector3 _prevShaftForward;
    private Vector3 _prevShaftRight;
    private Vector3 _prevShaftUp;
    private float _prevShaftPx;
    private float _prevShaftPy;
    private volatile bool _ready;
    private bool _disposed;
    private static int _historyResetGeneration;
    private int _historyResetSeen;
    private bool _histogramValid;
    private bool _measuredAny;
    private bool _materialDisabledWritten;
    private double _lastFrameSeconds;
    private Engine_PostFxModel.ColourRoute _colourRoute;
    private Rid _staging;
    private bool _batchHasDispatch;
    private bool _raysZeroCleared;
    private bool _occlZeroCleared;
    private bool _bloomZeroCleared;

    /// <summary>
    /// Short-circuits. When the classic material is inactive, nothing is built. Otherwise the first
    /// read attempts the build, and later reads either just check targets or return false without
    /// retrying.
    /// </summary>
    private bool ClassicPost => Engine_ClassicMaterial.Active && EnsureClassicPost();

    /// <summary>
    /// Builds the six translated passes and the two inline pipelines once. It reports success only
    /// when every piece exists; on later calls it only keeps the targets in step with the frame
    /// size.
    /// </summary>
    private bool EnsureClassicPost()
    {
        if (_classicReady)
        {
            EnsureClassicTargets();
            return true;
        }
        // Set before building, so a failing build is attempted only once until FreeClassicPost
        // clears it.
        if (_classicTried) return false;
        _classicTried = true;

        var rd = _rd;
        // Each Build runs only when the previous pass exists. After a failure no later Build runs,
        // so the failing pass's message is what reaches the log.
        var error = string.Empty;
        _cDownscale4 = Engine_ClassicPostPass.Build(rd,
            "PSHADER_POSTPROCESSING_DOWNSCALE4", NoFixups, string.Empty, out error,
            Engine_ClassicPostPass.Kind.Fullscreen);
        _cLuminance = _cDownscale4 == null ? null : Engine_ClassicPostPass.Build(rd,
            "PSHADER_POSTPROCESSING_CONVERTTOLUMINANCE", NoFixups, string.Empty, out error,
            Engine_ClassicPostPass.Kind.Fullscreen);
        _cRadial = _cLuminance == null ? null : Engine_ClassicPostPass.Build(rd,
            "PSHADER_POSTPROCESSING_RADIALBLUR", NoFixups, string.Empty, out error,
            Engine_ClassicPostPass.Kind.Fullscreen);
        // Replaces the threshold-and-scale constant with state values 14 and 15. The second is
        // inverted with a floor of 1e-4, so a zero entry gives 1e4 instead of infinity. The stored
        // colour is clamped to 0..1.
        _cBrightcut = _cRadial == null ? null : Engine_ClassicPostPass.Build(rd,
            "PSHADER_POSTPROCESSING_BRIGHTNESSCUTOFF", new (string, string)[]
            {
                ("ps_g_BrightnessThresholdAndScale",
                    "vec4(xr_state.v[14], 1.0 / max(xr_state.v[15], 1e-4), 0.0, 0.0)"),
            }, "clamp((c), 0.0, 1.0)", out error,
            Engine_ClassicPostPass.Kind.Fullscreen);
        _cGaussH = _cBrightcut == null ? null : Engine_ClassicPostPass.Build(rd,
            "PSHADER_POSTPROCESSING_HORIZONTAL_GAUSSBLUR", NoFixups, string.Empty, out error,
            Engine_ClassicPostPass.Kind.Fullscreen);
        _cGaussV = _cGaussH == null ? null : Engine_ClassicPostPass.Build(rd,
            "PSHADER_POSTPROCESSING_VERTICAL_GAUSSBLUR", NoFixups, string.Empty, out error,
            Engine_ClassicPostPass.Kind.Fullscreen);

        // The placeholders become 512, the number of texels written and the width of _cLut, and
        // 544, the first state float read. InvariantCulture keeps the digits plain under any
        // locale.
        var lutSource = ClassicLutShader
            .Replace("{SIZE}", 512.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{LUT}", 544.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var compiled = Engine_RdCalls.CompileSpirV(rd, new RDShaderSource
        {
            SourceCompute = lutSource,
            Language = RenderingDevice.ShaderLanguage.Glsl,
        });
        // A pipeline is made only from a valid shader; otherwise it stays default and invalid,
        // which the check below catches. A compile error fills the message only if no earlier
        // failure did.
        if (compiled.CompileErrorCompute.Length == 0)
        {
            _cLutShader = Engine_RdCalls.Shader(rd, compiled, "classic_tone_lut");
            _cLutPipeline = _cLutShader.IsValid
                ? Engine_RdCalls.ComputePipeline(rd, _cLutShader) : default;
        }
        else if (error.Length == 0) error = "the tone table copy failed to compile: " + compiled.CompileErrorCompute;

        compiled = Engine_RdCalls.CompileSpirV(rd, new RDShaderSource
        {
            SourceCompute = ClassicCopyShader,
            Language = RenderingDevice.ShaderLanguage.Glsl,
        });
        if (compiled.CompileErrorCompute.Length == 0)
        {
            _cCopyShader = Engine_RdCalls.Shader(rd, compiled, "classic_hdr_copy");
            _cCopyPipeline = _cCopyShader.IsValid
                ? Engine_RdCalls.ComputePipeline(rd, _cCopyShader) : default;
        }
        else if (error.Length == 0) error = "the HDR copy failed to compile: " + compiled.CompileErrorCompute;

        // Any missing pass or inline pipeline keeps the native chain. Because _classicTried stays
        // set, later frames return false straight away.
        if (_cGaussV == null || !_cLutPipeline.IsValid || !_cCopyPipeline.IsValid)
        {
            GD.Print("[postfx] the classic look keeps the native chain: " + error);
            return false;
        }
        // Marked ready only now; the targets are then made for the current frame size.
        _classicReady = true;
        EnsureClassicTargets();
        GD.Print("[postfx] the classic look runs the title's translated post passes");
        return true;
    }

    /// <summary>
    /// Relies on _fullSize and _quarterSize already holding the current frame sizes.
    /// </summary>
    private void EnsureClassicTargets()
    {
        var rd = _rd;
        // The set binds the table as image 0 and the state buffer as buffer 1, matching the tone
        // table shader's bindings.
        if (!_cLut.IsValid)
        {
            _cLut = CreateTexture(512, 1, RenderingDevice.DataFormat.R32Sfloat, null, false);
            _cLutSet = Engine_RdCalls.UniformSet(rd, new[] { Image(_cLut, 0), Buffer(_stateBuffer, 1) }, _cLutShader, 0);
        }
        // Example: after a resize from 1920x1080 to 1280x720, _cSize no longer matches, so the old
        // targets are freed and new full-size and quarter-size ones are made.
        if (_cSize == _fullSize && _cHdr.IsValid) return;
        FreeClassicTargets();
        _cSize = _fullSize;
        _cHdr = CreateTexture(_fullSize.X, _fullSize.Y, RenderingDevice.DataFormat.R16G16B16A16Sfloat, null, false);
        _cLum = CreateTexture(_quarterSize.X, _quarterSize.Y, RenderingDevice.DataFormat.R16G16B16A16Sfloat, null, false);
        // This set is tied to the current _cLum, so it is recreated with every new luminance
        // target.
        _cHistogramSet = Engine_RdCalls.UniformSet(rd, new[] { Image(_cLum, 0), Buffer(_histogramBuffer, 1) }, _histogramShader, 0);
    }

    /// <summary>
    /// Passes are unbound before the textures they reference are freed, and the histogram set is
    /// freed before _cLum.
    /// </summary>
    private void FreeClassicTargets()
    {
        if (_rd == null) return;
        foreach (var p in ClassicPasses()) p?.Unbind(_rd);
        _cSunBeams?.Unbind(_rd);
        _cMoonBloom?.Unbind(_rd);
        _cSunDisc?.Unbind(_rd);
        FreeSet(ref _cHistogramSet);
        _cCopySet.Release(_rd);
        Free(ref _cHdr);
        Free(ref _cLum);
        // Resetting the size forces the next EnsureClassicTargets to rebuild even if the frame
        // size has not changed.
        _cSize = default;
    }

    /// <summary>
    /// Full teardown. Dependent pieces (sky, scene depth, decals, targets) go first, then the
    /// passes, the tone table and the inline pipelines. Clearing both flags lets the next
    /// ClassicPost read attempt a fresh build.
    /// </summary>
    private void FreeClassicPost()
    {
        if (_rd == null) return;
        FreeClassicSky();
        FreeSceneDepth();
        FreeClassicDecals();
        FreeClassicTargets();
        foreach (var p in ClassicPasses()) p?.Free(_rd);
        // The composite passes were already freed by the loop above, so only their entries are
        // dropped here.
        _cComposite.Clear();
        _cDownscale4 = _cLuminance = _cRadial = _cBrightcut = _cGaussH = _cGaussV = null;
        FreeSet(ref _cLutSet);
        Free(ref _cLut);
        // Each pipeline is freed before the shader it was created from.
        Free(ref _cLutPipeline);
        Free(ref _cLutShader);
        Free(ref _cCopyPipeline);
        Free(ref _cCopyShader);
        _classicReady = _classicTried = false;
    }

    /// <summary>
    /// Yields the six fixed passes, any of which may be null, followed by every composite pass;
    /// callers skip the nulls with ?.
    /// </summary>
    private IEnumerable<Engine_ClassicPostPass> ClassicPasses()
    {
        yield return _cDownscale4;
        yield return _cLuminance;
        yield return _cRadial;
        yield return _cBrightcut;
        yield return _cGaussH;
        yield return _cGaussV;
        foreach (var p in _cComposite.Values) yield return p;
    }

    // The title's quarter-size downscale of the frame colour.
    private void ClassicDownscale4(Rid colour)
    {
        _cTextures[0] = (Filter(_cDownscale4, 0, _linearSampler), colour);
        // Only the first entry of the shared texture list is passed, so entries left in it by
        // other passes are ignored.
        _cDownscale4.Run(_rd, _quarter, _quarterSize, _stateBuffer, _cTextures.AsSpan(0, 1));
    }

    // One radial blur step from one ray target into the other, centred on
    // the given point.
    private void ClassicRadial(int src, Vector2 centre)
    {
        var pass = _cRadial;
        pass.Set("ps_g_Center", centre.X, centre.Y, 0f, 0f);
        // Falloff and magnification are broadcast to all four components of each constant.
        pass.Set("ps_g_FalloffMultiplier", _derived.RadialFalloff, _derived.RadialFalloff, _derived.RadialFalloff, _derived.RadialFalloff);
        pass.Set("ps_g_MagnificationFactor", _derived.RadialMagnification, _derived.RadialMagnification, _derived.RadialMagnification, _derived.RadialMagnification);
        _cTextures[0] = (Filter(pass, 0, _linearSampler), _rays[src]);
        // src is 0 or 1. The pass reads _rays[src] and writes _rays[1 - src], so calls with
        // alternating src ping-pong: src 0 then src 1 leaves the result in _rays[0].
        pass.Run(_rd, _rays[1 - src], _quarterSize, _stateBuffer, _cTextures.AsSpan(0, 1));
    }

    // The brightness cut-off with the bloom and radial factors and a 2x
    // bloom rescale, written to the first bloom target.
    private void ClassicBrightcut()
    {
        var pass = _cBrightcut;
        float bloom = _derived.BloomFactor, radial = _derived.RadialFactor;
        pass.Set("ps_g_BloomFactor", bloom, bloom, bloom, bloom);
        pass.Set("ps_g_RadialBlurFactor", radial, radial, radial, radial);
        // A fixed 2x rescale in every component.
        pass.Set("ps_g_BloomRescaleFactor", 2f, 2f, 2f, 2f);
        // Bind fills the texture list from the HDR copy and the exposure texture; the run passes
        // as many entries as the pass declares samplers.
        Bind(pass, _cHdr, _exposureRd);
        pass.Run(_rd, _bloom[0], _quarterSize, _stateBuffer, _cTextures.AsSpan(0, pass.Samplers.Count));
    }

    // One direction of the title's Gaussian blur, with up to seven weights.
    private void ClassicGauss(Rid src, Rid dst, Vector2I direction, float[] weights)
    {
        // Any non-zero X picks the horizontal pass, so a direction like (0, 1) picks the vertical
        // one.
        var pass = direction.X != 0 ? _cGaussH : _cGaussV;
        // The whole weight buffer is zeroed before copying. A shorter list leaves its trailing
        // taps at zero, and a longer list is cut to seven. For example, five weights fill taps 0
        // to 4, and taps 5 and 6 read 0.
        Array.Clear(_cWeights);
        Array.Copy(weights, _cWeights, Math.Min(weights.Length, 7));
        pass.Set("ps_g_FixedGuassBlurWeights", _cWeights);
        _cTextures[0] = (Filter(pass, 0, _linearSampler), src);
        pass.Run(_rd, dst, _quarterSize, _stateBuffer, _cTextures.AsSpan(0, 1));
    }

    /// <summary>The constants that turn a depth sample into view depth.</summary>
    private static (float Terrain, float Projection) PerspectiveConstants(in Projection projection)
    {
        // When Z.Z is negative, the pair is rebuilt from the near and far planes: x = far/(far -
        // near) and y = near·x. Fed into the decal shader's y / (x - 1 + d), this gives
        // near·far/(near + d·(far - near)): near at d = 1 and far at d = 0. Example: near 0.1 and
        // far 100 give x ≈ 1.001 and y ≈ 0.1001.
        if (projection.Z.Z < 0f)
        {
            var znear = projection.GetZNear();
            var zfar = projection.GetZFar();
            // The 1e-6 floor avoids dividing by zero when near equals far.
            var depth = zfar / Math.Max(zfar - znear, 1e-6f);
            return (depth, znear * depth);
        }
        // Otherwise the entries are used as given. For a perspective matrix whose clip w is -z,
        // solving d = (Z.Z·z + W.Z)/(-z) for the view depth -z gives W.Z/(Z.Z + d), which is the
        // same formula with x = Z.Z + 1 and y = W.Z.
        return (projection.Z.Z + 1f, projection.W.Z);
    }
}
