using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;

namespace Peldelix.Models;

/// <summary>
/// Classic-pipeline shaders, composed from the translated Godot include
/// fragments that the shader extract lists in its manifest under the game data.
/// Nothing is available when the extract is absent.
/// </summary>
public static class Engine_ClassicShaders
{
    /// <summary>
    /// This guards _entries, _scanned, _scannedTitle, _reason and _root together.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _scanned;
    private static Engine_Title _scannedTitle;
    private static string _reason = "not scanned";
    private static string _root = string.Empty;
    /// <summary>
    /// Entry names are matched ignoring case everywhere they are looked up.
    /// </summary>
    private static readonly Dictionary<string, string> _entries = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, Godot.Shader> _composed = new();
    private static readonly ConcurrentDictionary<string, string> _sources = new();

    /// <summary>True when any translated entry is present.</summary>
    public static bool Available
    {
        get { Scan(); return _entries.Count > 0; }
    }

    /// <summary>Why <see cref="Available"/> is false, when it is.</summary>
    public static string Reason
    {
        get { Scan(); return _reason; }
    }

    /// <summary>True when a translated entry of this name exists.</summary>
    public static bool HasEntry(string entryName)
    {
        Scan();
        lock (Gate)
            return _entries.ContainsKey(entryName);
    }

    /// <summary>
    /// The translated entry of one stage and family whose name carries all of
    /// the tokens with the fewest extra ones; with no tokens only the untagged
    /// entry matches. Empty when none does. Cached per query.
    /// </summary>
    public static string FindEntry(string stage, string family, IReadOnlyCollection<string> tokens)
    {
        // The key keeps token order, so the same tokens given in another order are cached under a
        // separate key.
        var key = $"{stage}|{family}|{string.Join(' ', tokens)}";
        Scan();
        if (_found.TryGetValue(key, out var hit))
            return hit;
        var found = FindEntryUncached(stage, family, tokens);
        _found[key] = found;
        return found;
    }

    private static string FindEntryUncached(string stage, string family, IReadOnlyCollection<string> tokens)
    {
        Scan();
        var prefix = stage + "_" + family + "_";
        var bestEntry = string.Empty;
        var bestExtra = int.MaxValue;
        lock (Gate)
        {
            var untagged = stage + "_" + family;
            // When no untagged entry exists, nothing matches and the result is empty.
            if (tokens.Count == 0)
            {
                // An unnamed draw must not read as a hit on any entry that merely
                // starts with its name.
                foreach (var e in _entries.Keys)
                    if (e.Equals(untagged, StringComparison.OrdinalIgnoreCase))
                        return e;
                return bestEntry;
            }

            // Ties on the extra count keep the first entry met, so dictionary order decides
            // between them. For example, with tokens {SKIN}, VS_X_SKIN (0 extra) beats
            // VS_X_SKIN_FOG (1 extra) and ends the loop.
            foreach (var e in _entries.Keys)
            {
                if (!e.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] found = e[prefix.Length..].Split('_', StringSplitOptions.RemoveEmptyEntries);
                var all = true;
                foreach (var token in tokens)
                    if (Array.FindIndex(found, t => t.Equals(token, StringComparison.OrdinalIgnoreCase)) < 0)
                    {
                        all = false;
                        break;
                    }
                if (!all)
                    continue;
                var extra = found.Length - tokens.Count;
                if (extra >= bestExtra)
                    continue;
                bestExtra = extra;
                bestEntry = e;
                if (extra == 0)
                    break;
            }
        }
        return bestEntry;
    }

    /// <summary>
    /// A spatial shader running the named vertex/fragment pair, or null.
    /// render_mode spells the state the pipeline sets.
    /// Cached per pair and state, so the first draw pays the build.
    /// </summary>
    public static Godot.Shader Compose(string vertexEntry, string pixelEntry, string renderMode)
        => Compose(vertexEntry, pixelEntry, renderMode, 0);

    /// <summary>Compose one pass; passes above 0 read their row from an xr_light_row uniform.</summary>
    public static Godot.Shader Compose(string vertexEntry, string pixelEntry, string renderMode, int pass)
        => Compose(vertexEntry, pixelEntry, renderMode, pass, string.Empty);

    /// <summary>
    /// Compose one pass with define lines placed before the translated source.
    /// </summary>
    public static Godot.Shader Compose(string vertexEntry, string pixelEntry, string renderMode, int pass, string defines)
    {
        var key = $"{vertexEntry}|{pixelEntry}|{renderMode}|{pass}|{defines}";
        Scan();
        // Null results are cached too, so a missing pair stays null until Clear or a rescan. Under
        // contention the factory may run more than once, and only one result is kept.
        return _composed.GetOrAdd(key, _ => Build(vertexEntry, pixelEntry, renderMode, pass, defines));
    }

    /// <summary>
    /// Compose a pair ahead of the draw that needs it, so its shader is parsed
    /// before a material is stamped. False when already cached.
    /// </summary>
    public static bool Warm(string vertexEntry, string pixelEntry, string renderMode, int pass, string defines)
    {
        var key = $"{vertexEntry}|{pixelEntry}|{renderMode}|{pass}|{defines}";
        if (_composed.ContainsKey(key))
            return false;
        return Compose(vertexEntry, pixelEntry, renderMode, pass, defines) != null;
    }

    private static int _built;
    private static double _buildMs;
    private static int _compiling;

    /// <summary>Compositions currently coming up off frame, for the debug panel.</summary>
    public static int Compiling => Volatile.Read(ref _compiling);

    /// <summary>
    /// True when the shader's pipeline is already up, so a stamp racing the
    /// off-frame bring-up reads as not ready. Unknown shaders read as ready.
    /// </summary>
    public static bool Settled(Godot.Shader shader)
    {
        // Shaders missing from the table read as ready, including those built before a Clear or
        // made elsewhere.
        lock (Composed)
            return !Composed.TryGetValue(shader, out var at) || at.Ready;
    }

    /// <summary>Wait for a shader's pipeline to come up and mark it ready.</summary>
    public static void Settle(Godot.Shader shader)
    {
        Engine_ServerSyncs.RunGpuUpload(65_536, () => shader.GetRid());
        lock (Composed)
            if (Composed.TryGetValue(shader, out var at))
                at.Ready = true;
    }

    private sealed class ComposedAt
    {
        public volatile bool Ready;
    }

    private static readonly ConditionalWeakTable<Godot.Shader, ComposedAt> Composed = new();

    /// <summary>Compile slots in flight, at most half the processors (2 to 8).</summary>
    private static readonly SemaphoreSlim CompileSlots = new(Math.Clamp(System.Environment.ProcessorCount / 2, 2, 8));

    /// <summary>
    /// Bring the shader's pipeline up: in place on a worker thread, and on a
    /// pool task when called from the main thread.
    /// </summary>
    private static void Prepare(Godot.Shader shader)
    {
        var at = new ComposedAt();
        lock (Composed)
            Composed.AddOrUpdate(shader, at);
        // A worker thread blocks on the upload in place, while the main thread hands it to the
        // pool so the frame does not stall.
        if (OS.GetThreadCallerId() != OS.GetMainThreadId())
        {
            Engine_ServerSyncs.RunGpuUpload(65_536, () => shader.GetRid());
            at.Ready = true;
        }
        else
        {
            // This is counted before the task starts, so Compiling also includes compositions
            // still waiting for a slot.
            Interlocked.Increment(ref _compiling);
            _ = Task.Run(() => CompileOffFrame(shader, at));
        }
    }

    private static async Task CompileOffFrame(Godot.Shader shader, ComposedAt at)
    {
        // WaitAsync waits for a slot without holding a pool thread.
        await CompileSlots.WaitAsync().ConfigureAwait(false);
        try
        {
            Engine_ServerSyncs.RunGpuUpload(65_536, () => shader.GetRid());
        }
        finally
        {
            // Ready is set in finally even when the upload throws, so Settled cannot stay false
            // for good.
            at.Ready = true;
            CompileSlots.Release();
            Interlocked.Decrement(ref _compiling);
        }
    }

    /// <summary>Drop everything composed; the corpus is rescanned on the next use.</summary>
    public static void Clear()
    {
        _composed.Clear();
        _sources.Clear();
        _found.Clear();
        lock (Gate)
        {
            _scanned = false;
            _entries.Clear();
        }
    }

    /// <summary>Guest clip space to Godot clip space.</summary>
    public static readonly Projection GuestToGodot = new(
        new Vector4(-1, 0, 0, 0),
        new Vector4(0, 0, 1, 0),
        new Vector4(0, 1, 0, 0),
        new Vector4(0, 0, 0, 1));

    /// <summary>
    /// Applied right to left: guest axes to Godot, then view, then projection, then the flip and
    /// remap. With w = 1, z' = 0.5 - 0.5 z, so guest depth -1 lands at 1 and +1 lands at 0, which
    /// makes the depth range reversed.
    /// </summary>
    public static Projection GuestToClip(Camera3D camera)
    {
        // The camera's projection and view, with y flipped and depth remapped
        // from -1..1 to 0..1, after the guest-to-Godot axis change.
        return new Projection(
                   new Vector4(1, 0, 0, 0),
                   new Vector4(0, -1, 0, 0),
                   new Vector4(0, 0, -0.5f, 0),
                   new Vector4(0, 0, 0.5f, 1))
               * camera.GetCameraProjection()
               * new Projection(camera.GlobalTransform.AffineInverse())
               * GuestToGodot;
    }

    /// <summary>
    /// This must match the translated text exactly. An ordinal Replace with no match changes
    /// nothing and raises no error.
    /// </summary>
    private const string TreePrtRow0 = "vs_g_PRTConstants[min(0 + a0, 11)]";

    /// <summary>
    /// The spatial shader composed from the translated vertex and fragment
    /// sources, or null when either is missing.
    /// </summary>
    private static Godot.Shader Build(string vertexEntry, string pixelEntry, string renderMode, int pass, string defines)
    {
        var vertex = Source(vertexEntry);
        // An empty pixel entry gives an empty fragment function, so a vertex-only pass still
        // composes.
        string fragment = pixelEntry.Length == 0 ? "void fragment() {}\n" : Source(pixelEntry);
        if (vertex == null || fragment == null)
        {
            GD.Print("[classic] no translated shader for " + (vertex == null ? vertexEntry : pixelEntry));
            return null;
        }

        // This only checks that the name appears. The define lines must also define the
        // XR_TREE_PRT_ROW0 macro that the rewrite calls.
        if (defines.Contains("XR_TREE_PRT_ROW0"))
        {
            // Route the first PRT row read through XR_TREE_PRT_ROW0, and filter
            // the atmosphere samplers linear without repeat.
            vertex = vertex.Replace(TreePrtRow0, $"XR_TREE_PRT_ROW0({TreePrtRow0}, a0)", StringComparison.Ordinal);
            foreach (var sampler in TreeAtmosphereSamplers)
                vertex = vertex.Replace(
                    $"uniform sampler2D {sampler} : hint_default_black;",
                    $"uniform sampler2D {sampler} : hint_default_black, filter_linear, repeat_disable;",
                    StringComparison.Ordinal);
        }

        if (defines.Contains(ViewParamDirective, StringComparison.Ordinal))
            RewriteViewParams(defines, ref vertex, ref fragment);
        if (defines.Contains(ViewSamplerDirective, StringComparison.Ordinal))
            RewriteViewSamplers(defines, ref fragment);
        if (defines.Contains(ViewBooleansDirective, StringComparison.Ordinal))
        {
            // The second view reads its own booleans uniform.
            fragment = Regex.Replace(fragment, @"\bxr_booleans\b",
                "(XR_SECOND_VIEW ? xr_second_booleans : xr_booleans)");
            fragment = "uniform uint xr_second_booleans = 0u;\n" + fragment;
        }

        if (defines.Contains("XR_PRT_ROW_FETCH", StringComparison.Ordinal))
        {
            // PRT rows are read through xr_prt instead of the constant array.
            vertex = Regex.Replace(vertex, @"uniform\s+vec4\s+vs_g_PRTConstants\[\d+\];", string.Empty);
            vertex = Regex.Replace(vertex, @"\bvs_g_PRTConstants\[([^\]]*)\]", "xr_prt($1)");
        }

        if (defines.Contains("XR_VERTEX_BAKE_FETCH", StringComparison.Ordinal))
        {
            // Vertex color reads come from the per-vertex bake.
            vertex = Regex.Replace(vertex, @"\bCOLOR\b", "xr_vertex_bake(VERTEX_ID)");
        }

        foreach ((string vs, string[] samplers) in ClampedVertexSamplers)
        {
            // This is an ordinal, case-sensitive prefix, unlike entry lookups, which ignore case.
            if (!vertexEntry.StartsWith(vs, StringComparison.Ordinal))
                continue;
            // Only declarations spelled exactly with ": hint_default_black;" change. Samplers
            // already rewritten by the tree block no longer match, so nothing is appended twice.
            foreach (var sampler in samplers)
                vertex = vertex.Replace(
                    $"uniform sampler2D {sampler} : hint_default_black;",
                    $"uniform sampler2D {sampler} : hint_default_black, filter_linear, repeat_disable;",
                    StringComparison.Ordinal);
        }

        if (!renderMode.Contains("fog_disabled", StringComparison.Ordinal))
            renderMode += ", fog_disabled";

        // Defines go after render_mode and before the sources, so their macros exist before first
        // use.
        var code = new StringBuilder(vertex.Length + fragment.Length + 512);
        code.Append("shader_type spatial;\n");
        code.Append("render_mode ").Append(renderMode).Append(";\n");
        code.Append("// ").Append(vertexEntry).Append(" + ").Append(pixelEntry).Append('\n');
        // Pass p reads xr_light_rowN with N = p + 1, so pass 1 uses xr_light_row2 and pass 2 uses
        // xr_light_row3.
        if (pass > 0)
            code.Append("#define XR_ROW_UNIFORM xr_light_row").Append(pass + 1).Append('\n');
        if (defines.Length != 0)
            code.Append(defines).Append('\n');
        // When writing opaque depth without blending, XR_WRITE_ALPHA expands to nothing, so alpha
        // writes drop out.
        if (renderMode.Contains("depth_draw_opaque") && !renderMode.Contains("blend_"))
            code.Append("#define XR_WRITE_ALPHA(a)\n");
        code.Append(vertex).Append('\n').Append(fragment);

        var sw = Stopwatch.StartNew();
        var text = code.ToString();
        if (Engine_ClassicWeather.Supports(pixelEntry, pass))
            text = Engine_ClassicWeather.Adapt(text);
        // Only the text and the Shader object are timed here; the pipeline comes up later in
        // Prepare.
        var shader = new Godot.Shader { Code = text };
        sw.Stop();
        var n = Interlocked.Increment(ref _built);
        _buildMs += sw.Elapsed.TotalMilliseconds;
        // Only compositions slower than 40 ms are logged.
        if (sw.Elapsed.TotalMilliseconds > 40)
            GD.Print($"[classic] composed {vertexEntry} + {pixelEntry} (pass {pass}) in {sw.Elapsed.TotalMilliseconds:0} ms; {n} compositions, {_buildMs:0} ms in all");
        Prepare(shader);
        return shader;
    }

    /// <summary>Tree atmosphere samplers, filtered linear without repeat.</summary>
    private static readonly string[] TreeAtmosphereSamplers = ["vs_s16", "vs_s17"];

    /// <summary>
    /// Vertex samplers filtered linear without repeat, matched by vertex entry
    /// name prefix.
    /// </summary>
    private static readonly (string Vs, string[] Samplers)[] ClampedVertexSamplers =
    [
        ("VSHADER_LANDSCAPEMATERIAL", ["vs_s16", "vs_s17", "vs_s18"]),
        ("VSHADER_OCEAN_WATER", ["vs_s16"]),
    ];

    /// <summary>
    /// The directives start with "// " because the define lines are pasted into the shader text,
    /// where they then read as comments.
    /// </summary>
    private const string ViewParamDirective = "// xr_view_param ";
    private const string ViewSamplerDirective = "// xr_view_sampler ";
    private const string ViewBooleansDirective = "// xr_view_booleans";
    public const string SecondViewBooleans = "xr_second_booleans";

    /// <summary>
    /// A define line naming a constant of a view-split draw: every reference to
    /// it is rewritten to XR_VIEW_PARAM (XR_VIEW_PARAM_AT for an array) with the
    /// stage's constant carrier, the register and the gate.
    /// </summary>
    public static string ViewParam(string name, bool pixel, int register, string gate = "true")
        => $"{ViewParamDirective}{name}{(pixel ? " ps " : " vs ")}{register} {gate}";

    private static void RewriteViewParams(string defines, ref string vertex, ref string pixel)
    {
        foreach (var line in defines.Split('\n'))
        {
            int at = line.IndexOf(ViewParamDirective, StringComparison.Ordinal);
            if (at < 0)
                continue;
            // The fields are the name, the stage, the register and an optional gate. Splitting on
            // spaces means a gate must be a single token. ViewParam("c", true, 4) gives "//
            // xr_view_param c ps 4 true".
            string[] fields = line[(at + ViewParamDirective.Length)..]
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (fields.Length < 3 || !int.TryParse(fields[2], out int register))
                continue;
            string name = fields[0];
            // Anything other than "ps" counts as the vertex stage.
            bool pass = fields[1] == "ps";
            string gate = fields.Length > 3 ? fields[3] : "true";
            string carrier = pass ? "xr_ps_constants" : "xr_vs_constants";
            string target = pass ? pixel : vertex;

            // An array uniform is rewritten at each indexed reference, never at
            // its declaration.
            string escaped = Regex.Escape(name);
            // A name declared as a vec4 array in the target stage is rewritten only where it is
            // indexed.
            bool lifted = Regex.IsMatch(target, @"\buniform\s+vec4\s+" + escaped + @"\s*\[");
            target = lifted
                ? Regex.Replace(target, @"(?<!uniform\s+vec4\s+)\b" + escaped + @"\[([^\]]*)\]",
                    $"XR_VIEW_PARAM_AT({name}, {carrier}, {register}, ($1), {gate})")
                : Regex.Replace(target, @"(?<!uniform\s+vec4\s+)\b" + escaped + @"\b",
                    $"XR_VIEW_PARAM({name}, {carrier}, {register}, {gate})");
            if (pass)
                pixel = target;
            else
                vertex = target;
        }
    }

    /// <summary>
    /// A define line naming a texture whose fetches switch to its second-view
    /// twin when XR_SECOND_VIEW is set.
    /// </summary>
    public static string ViewSampler(string name) => ViewSamplerDirective + name;

    /// <summary>
    /// A define line switching the booleans read to the second view's
    /// uniform when XR_SECOND_VIEW is set.
    /// </summary>
    public static string ViewBooleans() => ViewBooleansDirective;

    /// <summary>Declared identifier of a view-split texture's secondary-copy twin.</summary>
    public static string SecondViewSampler(string name) => $"xr_second_{name}";

    private static void RewriteViewSamplers(string defines, ref string pixel)
    {
        // Declare the twin beside the base uniform, and gate each fetch on
        // XR_SECOND_VIEW.
        foreach (var line in defines.Split('\n'))
        {
            int at = line.IndexOf(ViewSamplerDirective, StringComparison.Ordinal);
            if (at < 0)
                continue;
            string name = line[(at + ViewSamplerDirective.Length)..].Trim();
            if (name.Length == 0)
                continue;
            string twin = SecondViewSampler(name);
            string escaped = Regex.Escape(name);
            Match declaration = Regex.Match(pixel,
                @"uniform\s+sampler2D\s+" + escaped + @"\b([^;]*);");
            // Without a declaration in the fragment source, no twin is added and the fetches are
            // left as they are.
            if (!declaration.Success)
                continue;
            // The twin copies the base's hint list. "uniform sampler2D s : filter_linear;" adds
            // "uniform sampler2D xr_second_s : filter_linear;".
            pixel = pixel.Insert(declaration.Index + declaration.Length,
                $"\nuniform sampler2D {twin}{declaration.Groups[1].Value};");

            // Only fetches spelled with no space before the comma are rewritten.
            string fetch = "xr_tfetch2D(" + name + ",";
            var rewritten = new StringBuilder(pixel.Length + 256);
            int cursor = 0;
            while (true)
            {
                int start = pixel.IndexOf(fetch, cursor, StringComparison.Ordinal);
                if (start < 0)
                    break;
                // open points at the call's own parenthesis, so depth goes to 1 there, and nested
                // calls in the arguments stay inside.
                int open = start + "xr_tfetch2D".Length;
                int depth = 0;
                int end = -1;
                for (int i = open; i < pixel.Length; i++)
                {
                    if (pixel[i] == '(')
                        depth++;
                    else if (pixel[i] == ')' && --depth == 0)
                    {
                        end = i;
                        break;
                    }
                }
                // With unbalanced parentheses the scan stops, and the rest is copied unchanged.
                if (end < 0)
                    break;
                string args = pixel[(start + fetch.Length)..end];
                rewritten.Append(pixel, cursor, start - cursor)
                    .Append("(XR_SECOND_VIEW ? xr_tfetch2D(").Append(twin).Append(',').Append(args)
                    .Append(") : xr_tfetch2D(").Append(name).Append(',').Append(args).Append("))");
                // The output goes to a new builder, so rewritten fetches are never scanned again.
                cursor = end + 1;
            }
            rewritten.Append(pixel, cursor, pixel.Length - cursor);
            pixel = rewritten.ToString();
        }
    }

    /// <summary>Compositions built so far and the milliseconds they took.</summary>
    public static (int, double) BuildCounts => (_built, _buildMs);

    /// <summary>The translated source of one entry, or null.</summary>
    public static string Source(string entryName)
    {
        // res:// paths are read through Godot's own file access.
        if (entryName.StartsWith("res://", StringComparison.Ordinal))
        {
            string text = _sources.GetOrAdd(entryName, p => Godot.FileAccess.GetFileAsString(p));
            return text is { Length: > 0 } ? text : null;
        }
        Scan();
        string path;
        lock (Gate)
            if (!_entries.TryGetValue(entryName, out path))
                return null;
        // Read failures are cached as empty, so each path warns once and is not read again until
        // the caches drop.
        string source = _sources.GetOrAdd(path, p =>
        {
            try { return File.ReadAllText(p); }
            catch (Exception e)
            {
                GD.PushWarning("[classic] cannot read " + p + ": " + e.Message);
                return string.Empty;
            }
        });
        return source is { Length: > 0 } ? source : null;
    }

    /// <summary>
    /// Read the extract manifest of the active title's game data and keep every
    /// entry row whose translated Godot include exists. Rescans, dropping the
    /// caches, when the active title changes.
    /// </summary>
    private static void Scan()
    {
        lock (Gate)
        {
            // The title is compared by reference, not by value.
            if (_scanned && ReferenceEquals(_scannedTitle, Engine_Title.Active))
                return;
            if (_scanned)
            {
                _entries.Clear();
                _composed.Clear();
                _sources.Clear();
                _found.Clear();
            }
            // This is set before the manifest is read, so a scan that finds no game data, no
            // manifest or a bad header is not retried until the title changes or Clear runs.
            // _reason keeps the cause.
            _scanned = true;
            _scannedTitle = Engine_Title.Active;

            var gameData = Engine_GameData.Resolve();
            if (gameData.Length == 0)
            {
                _reason = "no game data";
                return;
            }
            _root = Path.Combine(Engine_GameData.UnpackedRootFor(gameData), "shaders");
            var manifest = Path.Combine(_root, "extract_manifest.tsv");
            if (!File.Exists(manifest))
            {
                _reason = "shaders not compiled: " + manifest + " is missing (Compile Shaders in the launcher)";
                return;
            }

            int bankColumn = -1;
            int entryColumn = -1;
            int outputColumn = -1;
            int typeColumn = -1;
            int missing = 0;
            foreach (var line in File.ReadLines(manifest))
            {
                string[] cells = line.Split('\t');
                // The first line is the header; columns are found by name, so their order is free.
                if (typeColumn < 0)
                {
                    typeColumn = Array.IndexOf(cells, "row_type");
                    bankColumn = Array.IndexOf(cells, "bank");
                    entryColumn = Array.IndexOf(cells, "entry_name");
                    outputColumn = Array.IndexOf(cells, "output_path");
                    if (typeColumn >= 0 && bankColumn >= 0 && entryColumn >= 0 && outputColumn >= 0)
                        continue;
                    _reason = "extract manifest has an unexpected header: " + manifest;
                    return;
                }
                // Rows that are too short, rows that are not entries, and rows with an empty name
                // or output are skipped.
                if (cells.Length <= Math.Max(Math.Max(Math.Max(bankColumn, entryColumn), outputColumn), typeColumn)
                    || cells[typeColumn] != "entry"
                    || cells[entryColumn].Length == 0
                    || cells[outputColumn].Length == 0)
                    continue;
                // The bank folder is lowercased, while the output name keeps its case. Bank
                // "Tree.bin" maps to godot/tree/<output>.godot.gdshaderinc.
                string bank = Path.GetFileNameWithoutExtension(cells[bankColumn]).ToLowerInvariant();
                string output = Path.GetFileNameWithoutExtension(cells[outputColumn]);
                string path = Path.Combine(_root, "godot", bank, output + ".godot.gdshaderinc");
                if (!File.Exists(path))
                    missing++;
                else
                    _entries[cells[entryColumn]] = path;
            }

            _reason = _entries.Count == 0
                ? "no translated shaders under " + Path.Combine(_root, "godot")
                : $"{_entries.Count} shaders, {missing} not translated";
            GD.Print("[classic] translated shaders: " + _reason);
        }
    }

    private static readonly ConcurrentDictionary<string, string> _found = new();
}
