/*
 * Turns a pair of translated vertex and pixel shader texts into one GLSL compute shader and runs
 * it through a Godot RenderingDevice, either over a whole image or over a sprite rectangle. Build
 * fetches the two sources and calls Generate, which calls Stage once per stage to sort
 * declarations into plain globals, storage-buffer constants and samplers, and then wraps both
 * stage functions in a generated main. Build then compiles that source and creates the pipeline
 * and one constants storage buffer. Between dispatches the caller writes constants with Set. Run
 * or RunSprite uploads them only when something changed, reuses or rebuilds the uniform set, fills
 * the push constants and dispatches 8x8 groups; Unbind and Free release what the pass created.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Godot;
using Peldelix.Models;

namespace Peldelix.Lighting
{
    /// <summary>Runs one translated pass of the classic post-processing family as a GPU compute
    /// dispatch, either over the whole target or over a sprite rectangle.</summary>
    public sealed class Engine_ClassicPostPass
    {
        /// <summary>Full-screen passes and sprite passes use different uniform layouts and
        /// different vertex stages.</summary>
        public enum Kind
        {
            /// <summary>Pixel-per-pixel pass over a colour image with no depth.</summary>
            Fullscreen,

            /// <summary>A sprite rectangle tested against the scene depth and blended into the
            /// target; pixels that pass can be counted in a counter buffer.</summary>
            Sprite,
        }

        // The vertex translation each kind pairs with its pixel translation.
        private const string VertexEntry = "VSHADER_POSTPROCESSING_QUAD";
        /// <summary>
        /// The sprite kind pairs its pixel translation with this vertex translation instead of the
        /// full-screen quad one; Build picks between the two by Kind.
        /// </summary>
        private const string SpriteVertexEntry = "VSHADER_SUNGLARE";
        /// <summary>
        /// Loaded by Build and pasted into every generated shader after the prelude; an empty or
        /// missing include makes Build fail.
        /// </summary>
        private const string HelpersPath = "res://src/Engine/material/xenos_helpers.gdshaderinc";

        public Kind PassKind { get; }

        /// <summary>The pixel translation this pass dispatches.</summary>
        public string Entry { get; }

        /// <summary>Sampler declarations in declaration order, each bound at its own slot. The
        /// caller resolves the textures because the pass names them only by position.</summary>
        public IReadOnlyList<string> Samplers => _samplers;
        /// <summary>
        /// Filled once by Build from Generate's list; its order fixes the binding slots (3 + i full
        /// screen, 6 + i sprite) and the texture order Run and RunSprite expect.
        /// </summary>
        private readonly List<string> _samplers = new List<string>();

        /// <summary>Picks the sampler state the pixel translation stated for a sampler's reads:
        /// nearest or linear, or the fallback when the translation stated none or a mixed one.</summary>
        public Rid Filter(string sampler, Rid nearest, Rid linear, Rid fallback)
        {
            // Only samplers whose filter tag read nearest or linear are in _stated; a tag saying
            // mixed, a malformed tag or no tag leaves the sampler out, so it gets the fallback.
            if (!_stated.TryGetValue(sampler, out var isNearest))
                return fallback;
            return isNearest ? nearest : linear;
        }

        /// <summary>Named vec4 constants, each a run of consecutive vec4 slices in one storage
        /// buffer the caller rewrites as needed. Scalars are a run of one, arrays a run of their
        /// elements.</summary>
        private readonly Dictionary<string, (int Start, int Count)> _constants = new Dictionary<string, (int Start, int Count)>();
        /// <summary>
        /// Four floats per vec4 slice, laid out in Build; holds at least one slice so the storage
        /// buffer is never zero-sized.
        /// </summary>
        private float[] _values = System.Array.Empty<float>();
        /// <summary>
        /// Byte image of _values that Upload copies to the GPU; kept as a field so no array is
        /// allocated per upload.
        /// </summary>
        private byte[] _bytes = System.Array.Empty<byte>();
        /// <summary>
        /// Starts true so the first Run or RunSprite uploads once even if Set was never called.
        /// </summary>
        private bool _dirty = true;

        private Engine_ClassicPostPass(Kind kind, string entry, int samplerCount)
        {
            PassKind = kind;
            Entry = entry;
            // Two slots per sampler plus eight fixed ones. Sprite passes use slots 0..5 for
            // target, state, frame, counters and the depth view and sampler, then 6 + 2i and 7 +
            // 2i; full-screen passes use 0, 1 and 3 + 2i, 4 + 2i. Either way the last slot stays
            // below 8 + 2n.
            _bound = new Rid[8 + samplerCount * 2];
        }

        /// <summary>
        /// Set ignores names it does not know, so callers can use this to tell a missing constant
        /// apart from a write that was dropped.
        /// </summary>
        public bool Has(string name) => _constants.ContainsKey(name);
        /// <summary>Writes a named vec4 constant, marking the buffer for re-upload only when a
        /// value actually changes.</summary>
        public void Set(string name, float x, float y = 0f, float z = 0f, float w = 0f)
        {
            // A name that is not a storage constant is ignored silently; this covers uniforms that
            // Stage turned into const declarations.
            if (!_constants.TryGetValue(name, out var at))
                return;
            int i = at.Start * 4;
            // Compared before the write so setting the same value every frame leaves _dirty
            // untouched and skips the buffer upload.
            _dirty |= !(_values[i] == x && _values[i + 1] == y && _values[i + 2] == z && _values[i + 3] == w);
            _values[i] = x;
            _values[i + 1] = y;
            _values[i + 2] = z;
            _values[i + 3] = w;
        }
        /// <summary>Writes consecutive register slices starting at the constant's own, up to the
        /// constant's length.</summary>
        public void Set(string name, ReadOnlySpan<float> values)
        {
            if (!_constants.TryGetValue(name, out var at))
                return;
            int i = at.Start * 4;
            // Clamps to the constant's own run, so extra values never spill into the next
            // constant. Example: a constant of Count 3 given 20 floats writes only 12.
            int n = Math.Min(values.Length, at.Count * 4);
            for (int k = 0; k < n; k++)
            {
                _dirty |= _values[i + k] != values[k];
                _values[i + k] = values[k];
            }
        }

        /// <summary>Generates and compiles the compute shader for a pixel translation, lays out
        /// its constants in a storage buffer and returns the pass. Returns null and fills error
        /// when a shader is missing, a declaration has no host binding, or compilation or
        /// resource creation fails. fixups override a constant's value by an expression.</summary>
        // store is the macro body every colour output is written through (XR_STORE); an empty
        // store writes the colour unchanged.
        public static Engine_ClassicPostPass? Build(RenderingDevice rd, string pixelEntry,
                                                    (string Constant, string Value)[] fixups,
                                                    string store, out string error,
                                                    Kind kind = Kind.Fullscreen)
        {
            error = "";
            // Sprite passes take their vertex stage from the sun-glare translation, full-screen
            // passes from the post-processing quad.
            var vsEntry = kind == Kind.Sprite ? SpriteVertexEntry : VertexEntry;
            var vs = Engine_ClassicShaders.Source(vsEntry);
            var ps = Engine_ClassicShaders.Source(pixelEntry);
            if (vs == null || ps == null)
            {
                error = "no translated shader for " + (vs == null ? vsEntry : pixelEntry);
                return null;
            }

            // Only the sprite family reads register constants from the frame buffer.
            if (kind == Kind.Fullscreen && ps.Contains("xr_const(", StringComparison.Ordinal))
            {
                error = pixelEntry + " predates the post family's named constants";
                return null;
            }

            var helpers = GD.Load<ShaderInclude>(HelpersPath)?.Code ?? "";
            if (helpers.Length == 0)
            {
                error = "cannot load " + HelpersPath;
                return null;
            }
            // Generate only produces text; nothing on the device exists yet, so the failure paths
            // up to compilation have nothing to free.
            if (!Generate(vs, ps, helpers, fixups, store, out var samplers, out var constants, out var glsl,
                          out error, kind))
            {
                error = pixelEntry + ": " + error;
                return null;
            }

            // Generate's sampler count must be known first because it sizes the _bound cache in
            // the constructor.
            var pass = new Engine_ClassicPostPass(kind, pixelEntry, samplers.Count);
            pass._samplers.AddRange(samplers);
            // Only the pixel translation is scanned for filter tags. A line like "//
            // xr-sampler-filter tex nearest" records true for tex, "linear" records false, and
            // "mixed" is skipped.
            foreach (var line in ps.Split('\n'))
            {
                const string tag = "// xr-sampler-filter ";
                if (!line.StartsWith(tag, StringComparison.Ordinal))
                    continue;
                var parts = line.Substring(tag.Length).Trim().Split(' ');
                if (parts.Length == 2 && parts[1] != "mixed")
                    pass._stated[parts[0]] = parts[1].StartsWith("nearest", StringComparison.Ordinal);
            }
            // Uses the same walk as Generate, so each name's Start here equals the offset the
            // shader reads from xr_constants.v. Example: constants a (width 1) and b (width 3)
            // give a at slice 0 and b at slices 1..3, 16 floats, 64 bytes.
            int at = 0;
            foreach (var c in constants)
            {
                pass._constants[c.Name] = (at, c.Width);
                at += c.Width;
            }
            // Math.Max keeps one dummy slice when the pass has no constants, giving 4 floats and a
            // 16-byte buffer rather than an empty one.
            pass._values = new float[Math.Max(at, 1) * 4];
            pass._bytes = new byte[pass._values.Length * 4];

            var compute = new RDShaderSource { SourceCompute = glsl, Language = RenderingDevice.ShaderLanguage.Glsl };
            // Compile errors come back as text in the SPIR-V result rather than as an exception,
            // so they are checked and copied into error.
            var spirv = Core.Engine_RdCalls.CompileSpirV(rd, compute);
            if (spirv.CompileErrorCompute.Length != 0)
            {
                error = pixelEntry + " failed to compile: " + spirv.CompileErrorCompute;
                return null;
            }
            pass._shader = Core.Engine_RdCalls.Shader(rd, spirv, pixelEntry);
            // An invalid shader leaves the pipeline at default, so the single IsValid check that
            // follows covers shader, pipeline and buffer together.
            pass._pipeline = pass._shader.IsValid ? Core.Engine_RdCalls.ComputePipeline(rd, pass._shader) : default;
            // Created with the zeroed initial bytes; real values reach it through Upload on the
            // first dispatch.
            pass._constantsBuffer = rd.StorageBufferCreate((uint)pass._bytes.Length, pass._bytes);
            if (!pass._pipeline.IsValid || !pass._constantsBuffer.IsValid)
            {
                error = pixelEntry + ": pipeline or buffer creation failed";
                // Frees whatever of shader, pipeline and buffer was created before the failure,
                // since the half-built pass is discarded.
                pass.Free(rd);
                return null;
            }
            return pass;
        }

        /// <summary>
        /// Maps the built-ins the translations expect from Godot's spatial shaders onto
        /// compute-friendly forms. texture is pinned to mip level 0 because a compute invocation
        /// has no screen-space derivatives to pick a level from, the matrices become identity, and
        /// VERTEX, UV, ALBEDO, ALPHA and the rest become plain globals that main fills before and
        /// reads after the stage functions. xr_srgb_decode is the standard sRGB-to-linear curve.
        /// </summary>
        private const string Prelude =
            "#define texture(t, coord) textureLod(t, coord, 0.0)\n" +
            "#define PROJECTION_MATRIX mat4(1.0)\n" +
            "#define MODELVIEW_MATRIX mat4(1.0)\n" +
            "#define MODEL_MATRIX mat4(1.0)\n" +
            "#define VIEW_MATRIX mat4(1.0)\n" +
            "#define CAMERA_VISIBLE_LAYERS 1u\n" +
            "#define FRONT_FACING true\n" +
            "#define XR_SPEC_CONSTANT_ALPHA_TEST 2u\n" +
            "#define XR_SHADOW_PASS_LAYER (1u << 23u)\n" +
            "#define XR_ALPHA_OUT(a) (a)\n" +
            "#define XR_COLOUR_OUT(c) (c).rgb\n" +
            "#define XR_BEFORE_OUTPUT(c)\n" +
            "#define XR_WRITE_ALPHA(a) ALPHA = (a)\n" +
            "#define XR_POSITION_OUT(p) (p)\n" +
            "#define XR_PARAM_GEN_ZW vec2(0.0)\n" +
            "#define XR_POINT_SIZE(s) (s)\n" +
            "const uint xr_booleans = 0u;\n" +
            "const uint xr_spec_constants = 0u;\n" +
            "const float xr_alpha_threshold = 0.0;\n" +
            "const uint xr_swapped_texcoords = 0u;\n" +
            "const bool xr_use_guest_position = true;\n" +
            "vec3 VERTEX;\n" +
            "int VERTEX_ID = 0;\n" +
            "vec2 UV;\n" +
            "vec2 UV2;\n" +
            "vec4 COLOR;\n" +
            "vec3 NORMAL;\n" +
            "vec4 POSITION;\n" +
            "float POINT_SIZE;\n" +
            "vec4 FRAGCOORD;\n" +
            "vec3 ALBEDO;\n" +
            "float ALPHA;\n" +
            "vec3 xr_srgb_decode(vec3 c) {\n" +
            "\treturn mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));\n" +
            "}\n";

        /// <summary>
        /// Builds the complete compute source as text and reports the samplers and storage
        /// constants it declared, in slot order. Both stages share one seen set, so a uniform both
        /// stages declare is lifted once.
        /// </summary>
        public static bool Generate(string vertex, string pixel, string helpers,
                                    (string Constant, string Value)[] fixups,
                                    string store,
                                    out List<string> samplers,
                                    out List<(string Name, int Width)> constants, out string code, out string error,
                                    Kind kind = Kind.Fullscreen)
        {
            bool sprite = kind == Kind.Sprite;
            // First binding slot for samplers: full-screen passes use 0..2 for target, constants
            // and state, sprite passes also use 3..5 for frame, counters and scene depth.
            int bindings = sprite ? 6 : 3;
            samplers = new List<string>();
            constants = new List<(string Name, int Width)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var globals = new StringBuilder();
            var bodies = new StringBuilder();
            // The vertex stage is lifted first, so its uniforms take the lower constant offsets
            // and sampler slots.
            if (!Stage(vertex, "vertex", "xr_vertex_stage", samplers, constants, seen, globals, bodies, out error)
             || !Stage(pixel, "fragment", "xr_pixel_stage", samplers, constants, seen, globals, bodies, out error))
            {
                code = "";
                return false;
            }
            var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
            int at = 0;
            foreach (var c in constants)
            {
                offsets[c.Name] = at;
                at += c.Width;
            }

            var sb = new StringBuilder(helpers.Length + globals.Length + bodies.Length + 4096);
            sb.Append("#version 450\n");
            sb.Append("layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;\n");
            // Sprite passes blend into the target, so they read it as well as write it.
            sb.Append(sprite
                    ? "layout(rgba16f, set = 0, binding = 0) uniform restrict image2D xr_target;\n"
                    : "layout(rgba16f, set = 0, binding = 0) uniform restrict writeonly image2D xr_target;\n");
            // Binding 1 is this pass's own constants buffer; binding 2 is a caller-owned float
            // state buffer that Run and RunSprite bind as given.
            sb.Append("layout(set = 0, binding = 1, std430) restrict readonly buffer XrConstants { vec4 v[]; } xr_constants;\n");
            sb.Append("layout(set = 0, binding = 2, std430) restrict readonly buffer XrState { float v[]; } xr_state;\n");
            if (sprite)
            {
                sb.Append("layout(set = 0, binding = 3, std430) restrict readonly buffer XrFrame { vec4 v[]; } xr_frame;\n");
                // Counts the pixels that pass the depth and alpha tests.
                sb.Append("layout(set = 0, binding = 4, std430) restrict buffer XrCounters { uint n[]; } xr_counters;\n");
                sb.Append("layout(set = 0, binding = 5) uniform sampler2D xr_scene_depth;\n");
            }
            for (int i = 0; i < samplers.Count; i++)
                sb.Append("layout(set = 0, binding = ").Append(bindings + i)
                  .Append(") uniform sampler2D ").Append(samplers[i]).Append(";\n");
            // Matches the 16-byte _push written by Run and the 64-byte _spritePush written by
            // RunSprite: rect, uv, params and info are four 16-byte vec4 blocks in std430.
            sb.Append(sprite
                    ? "layout(push_constant, std430) uniform XrPush { vec4 rect; vec4 uv; vec4 params; ivec4 info; } xr_push;\n"
                    : "layout(push_constant, std430) uniform XrPush { ivec2 size; vec2 pad; } xr_push;\n");
            sb.Append(Prelude);
            if (sprite)
            {
                // A frame constant whose w is the reserved -12345 takes its w from the state buffer.
                sb.Append("vec4 xr_frame_const(int index) {\n");
                sb.Append("\tvec4 value = xr_frame.v[index];\n");
                sb.Append("\tif (value.w == -12345.0) { value.w = xr_state.v[").Append(15).Append("]; }\n");
                sb.Append("\treturn value;\n}\n");
                // The registers argument is dropped, so every xr_const read in a sprite pass comes
                // from the frame buffer by index.
                sb.Append("#define xr_const(registers, index) xr_frame_const(index)\n");
            }
            sb.Append(helpers).Append('\n');
            sb.Append(globals);
            sb.Append(bodies);
            // The writeback format is the caller's choice (see the comment on Build).
            sb.Append("#define XR_STORE(c) ").Append(store.Length == 0 ? "(c)" : store).Append('\n');
            sb.Append("void main() {\n");
            if (sprite)
            {
                // Groups cover only the sprite rectangle; info.xy carries its clamped top-left
                // (x0, y0 from RunSprite), which turns the invocation id back into a target pixel.
                sb.Append("\tivec2 xr_pixel = ivec2(gl_GlobalInvocationID.xy) + xr_push.info.xy;\n");
                sb.Append("\tvec2 xr_at = vec2(xr_pixel) + 0.5;\n");
                // Drops invocations that fall past the image edge or whose pixel centre lies
                // outside the float rectangle. RunSprite rounds the rectangle outward to whole
                // groups, so edge invocations reach this test.
                sb.Append("\tif (any(greaterThanEqual(xr_pixel, imageSize(xr_target))) ")
                  .Append("|| any(lessThan(xr_at, xr_push.rect.xy)) || any(greaterThanEqual(xr_at, xr_push.rect.zw))) { return; }\n");
                // params.y scales target pixel centres into the depth texture's size before
                // normalising, and params.x is the sprite depth. A scene depth greater than it
                // rejects the pixel.
                sb.Append("\tif (textureLod(xr_scene_depth, xr_at * xr_push.params.y / vec2(textureSize(xr_scene_depth, 0)), 0.0).r > xr_push.params.x) { return; }\n");
            }
            else
            {
                sb.Append("\tivec2 xr_pixel = ivec2(gl_GlobalInvocationID.xy);\n");
                // The dispatch is rounded up to multiples of 8, so invocations past size are
                // dropped here.
                sb.Append("\tif (xr_pixel.x >= xr_push.size.x || xr_pixel.y >= xr_push.size.y) { return; }\n");
            }
            // Constants are reloaded from the storage buffer at the start of every invocation,
            // before either stage runs, so stage code sees the values the last Upload sent.
            foreach (var c in constants)
            {
                int o = offsets[c.Name];
                if (c.Width == 1)
                    sb.Append('\t').Append(c.Name).Append(" = xr_constants.v[").Append(o).Append("];\n");
                else
                    for (int k = 0; k < c.Width; k++)
                        sb.Append('\t').Append(c.Name).Append('[').Append(k).Append("] = xr_constants.v[")
                          .Append(o + k).Append("];\n");
            }
            // Fixups run after the buffer loads and so override them. Names that are not storage
            // constants, such as uniforms lifted to const declarations, are skipped because they
            // cannot be assigned.
            foreach (var (name, value) in fixups)
            {
                if (!offsets.ContainsKey(name))
                    continue;
                sb.Append('\t').Append(name).Append(" = ").Append(value).Append(";\n");
            }
            if (sprite)
            {
                // Fraction of the way across the rectangle, with the divisor kept above zero for a
                // degenerate rectangle. Example: rect x 10..30 and a pixel centre at 20 give t.x
                // 0.5, so UV.x lands halfway between uv.x and uv.z.
                sb.Append("\tvec2 xr_t = (xr_at - xr_push.rect.xy) / max(xr_push.rect.zw - xr_push.rect.xy, vec2(1e-6));\n");
                sb.Append("\tUV = mix(xr_push.uv.xy, xr_push.uv.zw, xr_t);\n");
                sb.Append("\tVERTEX = vec3(0.0);\n");
                sb.Append("\txr_vertex_stage();\n");
                sb.Append("\tFRAGCOORD = vec4(xr_at, 0.0, 1.0);\n");
                sb.Append("\tALBEDO = vec3(0.0);\n\tALPHA = 1.0;\n");
                sb.Append("\txr_pixel_stage();\n");
                sb.Append("\tvec4 xr_out = XR_STORE(vec4(ALBEDO, ALPHA));\n");
                // A negative params.z turns the alpha test off. Otherwise only an alpha strictly
                // greater than it is kept, and a NaN alpha fails as well.
                sb.Append("\tif (xr_push.params.z >= 0.0 && !(xr_out.a > xr_push.params.z)) { return; }\n");
                // Counting happens after the depth and alpha tests but before blending, so only
                // pixels that will be written are counted; a negative info.z disables it.
                sb.Append("\tif (xr_push.info.z >= 0) { atomicAdd(xr_counters.n[xr_push.info.z], 1u); }\n");
                sb.Append("\tvec4 xr_dst = imageLoad(xr_target, xr_pixel);\n");
                // params.w is the Mix flag. With Mix set the colour is alpha-blended over the
                // target, otherwise it is added; both keep the target's own alpha. Example: out
                // rgb 1.0, a 0.25 over dst 0.4 gives 0.55 blended or 1.4 added.
                sb.Append("\timageStore(xr_target, xr_pixel, xr_push.params.w > 0.5")
                  .Append(" ? vec4(xr_out.rgb * xr_out.a + xr_dst.rgb * (1.0 - xr_out.a), xr_dst.a)")
                  .Append(" : vec4(xr_dst.rgb + xr_out.rgb, xr_dst.a));\n");
            }
            else
            {
                // Pixel centres in NDC: x across -1..1 left to right, y across 1..-1 top to bottom.
                sb.Append("\tvec2 xr_size = vec2(xr_push.size);\n");
                // x maps pixel 0 of a width-4 image to -1.0 and pixel 2 to 0.0.
                sb.Append("\tVERTEX = vec3(2.0 * float(xr_pixel.x) / xr_size.x - 1.0,")
                  .Append(" 0.0, -(1.0 - 2.0 * float(xr_pixel.y) / xr_size.y));\n");
                sb.Append("\txr_vertex_stage();\n");
                sb.Append("\tFRAGCOORD = vec4(vec2(xr_pixel) + 0.5, 0.0, 1.0);\n");
                sb.Append("\tALBEDO = vec3(0.0);\n\tALPHA = 1.0;\n");
                sb.Append("\txr_pixel_stage();\n");
                // Every in-range pixel is written, so the full-screen pass replaces the target
                // rather than blending into it.
                sb.Append("\timageStore(xr_target, xr_pixel, XR_STORE(vec4(ALBEDO, ALPHA)));\n");
            }
            sb.Append("}\n");
            code = sb.ToString();
            return true;
        }

        /// <summary>Lifts one translation's declarations into the compute source: varyings become
        /// plain globals, vec4 uniforms without an initialiser (and instance vec4 uniforms) become
        /// storage slices, uniforms with an initialiser become constants, samplers are collected,
        /// and the stage function is renamed and copied with discard turned into return.</summary>
        private static bool Stage(string text, string processor, string rename, List<string> samplers,
                                  List<(string Name, int Width)> constants, HashSet<string> seen,
                                  StringBuilder globals, StringBuilder bodies, out string error)
        {
            // A stage is valid only if its entry function header is found. The header line is
            // replaced by the renamed header, and every line after it to the end of the text is
            // copied into bodies.
            error = "";
            bool body = false;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var t = line.TrimStart();
                // Found by exact prefix after leading whitespace, so the header must read "void
                // vertex()" or "void fragment()" with nothing between the name and the
                // parentheses.
                if (!body && t.StartsWith("void " + processor + "()", StringComparison.Ordinal))
                {
                    body = true;
                    bodies.Append("void ").Append(rename).Append("()\n");
                    continue;
                }
                if (body)
                {
                    // discard has no meaning in a compute shader. As return it leaves the renamed
                    // stage function early, and main carries on with whatever ALBEDO and ALPHA
                    // hold.
                    bodies.Append(line.Replace("discard;", "return;", StringComparison.Ordinal)).Append('\n');
                    continue;
                }
                // Includes are dropped because the helpers are pasted in whole by Generate, and
                // comment lines before the body are dropped; inside the body both are copied as
                // they are.
                if (t.StartsWith("#include", StringComparison.Ordinal) || t.StartsWith("//", StringComparison.Ordinal))
                    continue;
                if (t.StartsWith("varying ", StringComparison.Ordinal))
                {
                    // Varyings become plain globals, since the vertex and pixel stages run one
                    // after the other in the same invocation.
                    globals.Append(t.Substring("varying ".Length)).Append('\n');
                    continue;
                }
                bool instance = t.StartsWith("instance uniform ", StringComparison.Ordinal);
                if (instance || t.StartsWith("uniform ", StringComparison.Ordinal))
                {
                    // Example: "uniform float k : hint_range(0, 1) = 0.5;" becomes "float k :
                    // hint_range(0, 1) = 0.5". The colon step reduces it to "float k = 0.5", and
                    // the assignment split gives constant "0.5" and decl "float k".
                    var decl = t.Substring(instance ? "instance uniform ".Length : "uniform ".Length).TrimEnd(';').Trim();
                    int colon = decl.IndexOf(':');
                    if (colon >= 0)
                    {
                        int hintEnd = decl.IndexOf('=', colon);
                        decl = decl.Substring(0, colon).Trim() + (hintEnd >= 0 ? " " + decl.Substring(hintEnd) : "");       // ": source_color" on sampler2D
                    }
                    int assign = decl.IndexOf('=');
                    string constant = assign >= 0 ? decl.Substring(assign + 1).Trim() : "";
                    if (assign >= 0) decl = decl.Substring(0, assign).Trim();
                    int sp = decl.IndexOf(' ');
                    if (sp < 0) { error = "cannot read the declaration '" + t + "'"; return false; }
                    string type = decl.Substring(0, sp);
                    string name = decl.Substring(sp + 1).Trim();
                    int array = 1;
                    int open = name.IndexOf('[');
                    // An array suffix sets the slice count. "vec4 c[3]" gives name c and array 3;
                    // a size that is not a plain integer makes int.Parse throw.
                    if (open >= 0) { array = int.Parse(name.Substring(open + 1, name.IndexOf(']') - open - 1), System.Globalization.CultureInfo.InvariantCulture); name = name.Substring(0, open); }
                    // Comes after the name is parsed, so a uniform declared again by the second
                    // stage is skipped entirely, whatever its type.
                    if (!seen.Add(name))
                        continue;                                     // declared per stage but shared by the pass
                    if (type == "sampler2D")
                    {
                        samplers.Add(name);
                        continue;
                    }
                    // && binds tighter than ||. A vec4 with no initialiser, or any instance vec4,
                    // becomes storage slices; an instance vec4's initialiser is dropped.
                    if (type == "vec4" && constant.Length == 0 || instance && type == "vec4")
                    {
                        constants.Add((name, array));
                        globals.Append("vec4 ").Append(name).Append(array > 1 ? $"[{array}]" : "").Append(";\n");
                        continue;
                    }
                    if (constant.Length != 0)
                    {
                        // A uniform with its own initialiser becomes a plain const declaration.
                        globals.Append("const ").Append(type).Append(' ').Append(name).Append(" = ").Append(constant).Append(";\n");
                        continue;
                    }
                    error = "no host binding for '" + t + "'";
                    return false;
                }
                // Any other line before the body, such as helper functions or render-mode lines,
                // is copied into the globals unchanged.
                globals.Append(line).Append('\n');
            }
            if (!body)
            {
                error = "no " + processor + "() in the stage";
                return false;
            }
            return true;
        }

        /// <summary>
        /// textures must hold at least one entry per sampler, in Samplers order; entry i binds at
        /// slot 3 + i.
        /// </summary>
        public void Run(RenderingDevice rd, Rid target, Vector2I size, Rid state, ReadOnlySpan<(Rid View, Rid Sampler)> textures)
        {
            // Silently does nothing when the device is flagged lost or any required resource is
            // invalid, so callers get no dispatch and no error.
            if (Core.Engine_RdHealth.IsDeviceLost || !_pipeline.IsValid || !target.IsValid || !state.IsValid)
                return;
            // Runs before the dispatch is recorded so the buffer holds the latest Set values.
            Upload(rd);
            // The uniform set is reused while the same target, state and textures are bound.
            bool reuse = _set.IsValid && rd.UniformSetIsValid(_set) && _bound[0] == target && _bound[1] == state;
            for (int i = 0; reuse && i < _samplers.Count; i++)
                reuse = _bound[3 + i * 2] == textures[i].View && _bound[4 + i * 2] == textures[i].Sampler;
            if (!reuse)
            {
                // The old set is freed before the new one is created. _bound is overwritten below
                // rather than cleared, because every slot a full-screen pass checks is rewritten.
                if (_set.IsValid && rd.UniformSetIsValid(_set)) rd.FreeRid(_set);
                var uniforms = new Godot.Collections.Array<RDUniform>();
                var u = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = 0 };
                u.AddId(target);
                uniforms.Add(u);
                var c = new RDUniform { UniformType = RenderingDevice.UniformType.StorageBuffer, Binding = 1 };
                c.AddId(_constantsBuffer);
                uniforms.Add(c);
                var s = new RDUniform { UniformType = RenderingDevice.UniformType.StorageBuffer, Binding = 2 };
                s.AddId(state);
                uniforms.Add(s);
                for (int i = 0; i < _samplers.Count; i++)
                {
                    var x = new RDUniform { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 3 + i };
                    x.AddId(textures[i].View);
                    x.AddId(textures[i].Sampler);
                    uniforms.Add(x);
                    _bound[3 + i * 2] = textures[i].View;
                    _bound[4 + i * 2] = textures[i].Sampler;
                }
                _set = rd.UniformSetCreate(uniforms, _shader, 0);
                // Keeps the managed array reachable until UniformSetCreate has returned.
                GC.KeepAlive(uniforms);
                _bound[0] = target;
                _bound[1] = state;
            }

            // Only the first 8 bytes are written. The vec2 pad in the shader's push block stays
            // zero and is never read.
            BitConverter.TryWriteBytes(_push.AsSpan(0), size.X);
            BitConverter.TryWriteBytes(_push.AsSpan(4), size.Y);

            long list = rd.ComputeListBegin();
            rd.ComputeListBindComputePipeline(list, _pipeline);
            rd.ComputeListBindUniformSet(list, _set, 0);
            rd.ComputeListSetPushConstant(list, _push, (uint)_push.Length);
            // Rounds up to whole 8x8 groups. Example: 1920x1080 gives (1927 / 8, 1087 / 8) = (240,
            // 135) groups, and the shader drops the extra columns and rows.
            rd.ComputeListDispatch(list, (uint)((size.X + 7) / 8), (uint)((size.Y + 7) / 8), 1);
            rd.ComputeListEnd();
        }

        /// <summary>
        /// Per-draw parameters packed into the sprite push constants: Rect is pixel x0, y0, x1, y1;
        /// Uv is the texture span across it; Depth, DepthScale, AlphaRef and Mix fill params;
        /// Counter is the counter slot, or negative for none.
        /// </summary>
        public struct SpriteDraw
        {
            public Vector4 Rect;
            public Vector4 Uv;
            public float Depth;
            public float DepthScale;
            public float AlphaRef;
            public bool Mix;
            public int Counter;
        }

        public void RunSprite(RenderingDevice rd, Rid target, Rid state, Rid frame, Rid counters,
                              (Rid View, Rid Sampler) depth,
                              ReadOnlySpan<(Rid View, Rid Sampler)> textures, in SpriteDraw draw)
        {
            if (Core.Engine_RdHealth.IsDeviceLost || !_pipeline.IsValid || !target.IsValid || !state.IsValid)
                return;
            // Only the left and top are clamped to zero; right and bottom are rounded up but not
            // clamped, and the shader's imageSize test drops pixels past the edge. Example: rect
            // (10.5, 20.2, 30.1, 40.0) gives x0 10, y0 20, x1 31, y1 40.
            int x0 = Math.Max((int)MathF.Floor(draw.Rect.X), 0), y0 = Math.Max((int)MathF.Floor(draw.Rect.Y), 0);
            int x1 = (int)MathF.Ceiling(draw.Rect.Z), y1 = (int)MathF.Ceiling(draw.Rect.W);
            // Also catches a rectangle lying wholly left of or above the target, since its clamped
            // start is then at or past its end.
            if (x1 <= x0 || y1 <= y0)
                return; // Nothing of the rectangle lies on the target.
            Upload(rd);

            // The depth view and sampler are compared separately, so swapping either one rebuilds
            // the set.
            bool reuse = _set.IsValid && rd.UniformSetIsValid(_set) && _bound[0] == target && _bound[1] == state
                      && _bound[2] == frame && _bound[3] == counters && _bound[4] == depth.View && _bound[5] == depth.Sampler;
            for (int i = 0; reuse && i < _samplers.Count; i++)
                reuse = _bound[6 + i * 2] == textures[i].View && _bound[7 + i * 2] == textures[i].Sampler;
            if (!reuse)
            {
                // Clears every cached slot as well as freeing the set, so a failed creation below
                // cannot leave stale entries that match on the next call.
                Unbind(rd);
                var uniforms = new Godot.Collections.Array<RDUniform>
                {
                    Uniform(RenderingDevice.UniformType.Image, 0, target),
                    Uniform(RenderingDevice.UniformType.StorageBuffer, 1, _constantsBuffer),
                    Uniform(RenderingDevice.UniformType.StorageBuffer, 2, state),
                    Uniform(RenderingDevice.UniformType.StorageBuffer, 3, frame),
                    Uniform(RenderingDevice.UniformType.StorageBuffer, 4, counters),
                    Uniform(RenderingDevice.UniformType.SamplerWithTexture, 5, depth.View, depth.Sampler)
                };
                for (int i = 0; i < _samplers.Count; i++)
                {
                    uniforms.Add(Uniform(RenderingDevice.UniformType.SamplerWithTexture, 6 + i, textures[i].View, textures[i].Sampler));
                    _bound[6 + i * 2] = textures[i].View;
                    _bound[7 + i * 2] = textures[i].Sampler;
                }
                _set = rd.UniformSetCreate(uniforms, _shader, 0);
                GC.KeepAlive(uniforms);
                _bound[0] = target; _bound[1] = state; _bound[2] = frame; _bound[3] = counters;
                _bound[4] = depth.View; _bound[5] = depth.Sampler;
            }

            // Writes straight into the 64-byte push array as floats and then ints, with no
            // per-draw allocation; byte 48 onward is the ivec4 info block.
            var push = MemoryMarshal.Cast<byte, float>(_spritePush.AsSpan());
            push[0] = draw.Rect.X; push[1] = draw.Rect.Y; push[2] = draw.Rect.Z; push[3] = draw.Rect.W;
            push[4] = draw.Uv.X; push[5] = draw.Uv.Y; push[6] = draw.Uv.Z; push[7] = draw.Uv.W;
            push[8] = draw.Depth; push[9] = draw.DepthScale; push[10] = draw.AlphaRef; push[11] = draw.Mix ? 1f : 0f;
            var ints = MemoryMarshal.Cast<byte, int>(_spritePush.AsSpan(48, 16));
            // info.xy is the clamped origin the shader adds to invocation ids, info.z the counter
            // slot, and info.w is unused and kept zero.
            ints[0] = x0; ints[1] = y0; ints[2] = draw.Counter; ints[3] = 0;
            long list = rd.ComputeListBegin();
            rd.ComputeListBindComputePipeline(list, _pipeline);
            rd.ComputeListBindUniformSet(list, _set, 0);
            rd.ComputeListSetPushConstant(list, _spritePush, (uint)_spritePush.Length);
            // Example: the rect above spans 21 by 20 pixels, which rounds up to 3 by 3 groups.
            rd.ComputeListDispatch(list, (uint)((x1 - x0 + 7) / 8), (uint)((y1 - y0 + 7) / 8), 1);
            rd.ComputeListEnd();
        }

        private void Upload(RenderingDevice rd)
        {
            if (_dirty)
            {
                // Copies the whole float array as raw bytes in the machine's byte order, so the
                // storage buffer receives every constant, not only the changed ones.
                Buffer.BlockCopy(_values, 0, _bytes, 0, _bytes.Length);
                rd.BufferUpdate(_constantsBuffer, 0, (uint)_bytes.Length, _bytes);
                _dirty = false;
            }
        }

        /// <summary>
        /// The second id is added only when valid, which lets the same helper build image and
        /// storage-buffer uniforms with one id and sampler-with-texture uniforms with two.
        /// </summary>
        private static RDUniform Uniform(RenderingDevice.UniformType type, int binding, Rid first, Rid second = default)
        {
            var uniform = new RDUniform { UniformType = type, Binding = binding };
            uniform.AddId(first);
            if (second.IsValid) uniform.AddId(second);
            return uniform;
        }

        /// <summary>Frees the uniform set but keeps shader and pipeline, so a resize rebinds.</summary>
        public void Unbind(RenderingDevice rd)
        {
            if (_set.IsValid && rd.UniformSetIsValid(_set))
                rd.FreeRid(_set);
            _set = default;
            // Clearing the cache makes the next Run or RunSprite rebuild the set even when it is
            // given the same resources.
            Array.Clear(_bound);
        }

        public void Free(RenderingDevice rd)
        {
            Unbind(rd);
            // The uniform set goes first through Unbind, then the pipeline before the shader it
            // was created from, and then the buffer.
            foreach (var r in new[] { _pipeline, _shader, _constantsBuffer })
                if (r.IsValid)
                    rd.FreeRid(r);
            // Resetting to default makes a later Free or dispatch find invalid Rids and do
            // nothing.
            _pipeline = _shader = _constantsBuffer = default;
        }

        private Rid _shader;
        private Rid _pipeline;
        private Rid _constantsBuffer;
        private Rid _set;
        /// <summary>
        /// The resources the current _set was created from, in the slot layout described at the
        /// constructor; all default means no set is cached.
        /// </summary>
        private readonly Rid[] _bound;
        private readonly byte[] _push = new byte[16];
        private readonly byte[] _spritePush = new byte[64];
        /// <summary>
        /// Filled by Build from the pixel translation's filter tags: true for nearest, false for
        /// linear; samplers with no usable tag are absent and Filter falls back.
        /// </summary>
        private readonly Dictionary<string, bool> _stated = new Dictionary<string, bool>();
    }
}
