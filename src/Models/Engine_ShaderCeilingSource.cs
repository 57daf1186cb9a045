/*
 * Turns Godot spatial shader source into a flat, unshaded variant through a chain of text passes.
 * Preprocess expands includes and conditional blocks for one renderer. Split cuts the result into
 * top-level directives, declarations and function definitions. Reached and Reach then follow
 * identifiers to find which functions and macros an entry point touches. Build uses those reaches
 * to detect discards and scissor or hash gates, rewrites or drops the vertex function, and prints
 * only the reached items followed by a fragment that Fragment generates. WithRenderModes and
 * Inspect reuse the same preprocessing to patch render modes or report cutout facts, Plain builds
 * a fallback without parsing, and each call works only on its own local state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldelix.Models;

/// <summary>
/// Rewrites a 3D shader into the source of an unshaded sibling: the surface colour becomes a flat
/// albedo, the lighting goes, and the shader's cutout and vertex shape are kept where they decide
/// which pixels are drawn.
///
/// Pure parsing and text only: `Build` works on shader source, and includes are read through the
/// caller's `readInclude`.
/// </summary>
internal static class Engine_ShaderCeilingSource
{
    // Renderer order: Compatibility = 0, Mobile = 1, Forward_Plus = 2.
    internal const int RendererCompatibility = 0;
    internal const int RendererMobile = 1;
    internal const int RendererForwardPlus = 2;
    /// <summary>
    /// An entry in the list passed to WithRenderModes that starts with this prefix names a define
    /// to add rather than a render mode: "define:USE_X" becomes "#define USE_X".
    /// </summary>
    internal const string DefinePrefix = "define:";

    /// <summary>
    /// Allows any spacing around the keywords. Callers run it on comment-stripped or preprocessed
    /// text, so a declaration inside a comment does not count.
    /// </summary>
    private static readonly Regex SpatialType = new(@"\bshader_type\s+spatial\s*;", RegexOptions.CultureInvariant);
    /// <summary>
    /// Applied to the trimmed text in front of a top-level brace. Group 1 is the identifier just
    /// before a parameter list that has no nested parentheses, so "void vertex()" yields vertex.
    /// The lazy prefix allows only word characters, spaces and brackets, so a header with "=" or a
    /// struct with no parameter list fails to match, and Split treats its block as part of a
    /// declaration.
    /// </summary>
    private static readonly Regex FunctionHeader = new(@"^[\w\s\[\]]*?\b([A-Za-z_]\w*)\s*\(([^()]*)\)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Any C-style identifier. It lists the names a text references and also takes the first name
    /// of a directive argument.
    /// </summary>
    private static readonly Regex Identifier = new(@"[A-Za-z_]\w*", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 is the varying's name. The qualifier run allows interpolation and precision words,
    /// as well as all-caps words, before exactly one type word.
    /// </summary>
    private static readonly Regex VaryingDeclaration = new(
        @"^varying\s+(?:(?:flat|smooth|highp|mediump|lowp|[A-Z][A-Z0-9_]*)\s+)*\w+\s+([A-Za-z_]\w*)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Collects 2D sampler names, the candidates AlbedoSampler picks from when the generated
    /// fragment needs a texture alpha.
    /// </summary>
    private static readonly Regex Sampler2D = new(@"^uniform\s+(?:(?:highp|mediump|lowp)\s+)?sampler2D\s+([A-Za-z_]\w*)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Used by Build to see whether the source declares a bool alpha_scissor_on, which Fragment
    /// then uses to switch its discard on and off.
    /// </summary>
    private static readonly Regex BoolUniform = new(@"^uniform\s+bool\s+([A-Za-z_]\w*)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Used by Build to see whether the source declares alpha_scissor_threshold, alpha_threshold or
    /// alpha_scale, which Fragment uses as its cutout gate.
    /// </summary>
    private static readonly Regex FloatUniform = new(@"^uniform\s+(?:(?:highp|mediump|lowp)\s+)?float\s+([A-Za-z_]\w*)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a plain or compound assignment to VERTEX or POSITION, optionally through a swizzle
    /// such as "VERTEX.xy += offset". The (?!=) lookahead skips comparisons such as "VERTEX == p".
    /// </summary>
    private static readonly Regex PositionWrite = new(@"\b(?:VERTEX|POSITION)\b\s*(?:\.\s*[xyzw]+)?\s*[-+*/]?=(?!=)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Same assignment shape as PositionWrite but for ALPHA. A comparison like "ALPHA == 1.0" does
    /// not count.
    /// </summary>
    private static readonly Regex AlphaWrite = new(@"\bALPHA\b\s*[-+*/]?=(?!=)", RegexOptions.CultureInvariant);
    // Writes to either are the same decision: the shader hands its alpha test to the renderer.
    private static readonly Regex ScissorWrite = new(@"\b(?:ALPHA_SCISSOR_THRESHOLD|ALPHA_HASH_SCALE)\b\s*=(?!=)", RegexOptions.CultureInvariant);
    /// <summary>
    /// The word boundaries keep a longer identifier that contains "discard" from counting.
    /// </summary>
    private static readonly Regex Discard = new(@"\bdiscard\b", RegexOptions.CultureInvariant);

    // The shader's own draw modes survive: blend, depth, cull and the transparency gates say *where*
    // geometry goes, not what it looks like. `unshaded` goes in front of whatever survives, and the
    // lighting models go with it.
    private static readonly string[] KeptModePrefixes = new[]
    {
        "blend_", "depth_draw_", "depth_test_", "depth_prepass_alpha", "cull_",
        "alpha_to_coverage", "wireframe", "particle_trails", "fog_disabled",
    };

    // render_mode alternatives that must not be listed together.
    private static readonly string[][] ExclusiveModeGroups = new[]
    {
        new[] { "blend_mix", "blend_add", "blend_sub", "blend_mul", "blend_premul_alpha" },
        new[] { "depth_draw_opaque", "depth_draw_always", "depth_draw_never" },
        new[] { "depth_test_default", "depth_test_disabled", "depth_test_inverted" },
        new[] { "cull_back", "cull_front", "cull_disabled" },
        new[] { "diffuse_lambert", "diffuse_lambert_wrap", "diffuse_burley", "diffuse_toon" },
        new[] { "specular_schlick_ggx", "specular_toon", "specular_disabled" },
    };

    // Modes about where the geometry comes from, kept only when the vertex function is kept.
    private static readonly string[] VertexModes = new[] { "skip_vertex_transform", "world_vertex_coords" };

    /// <summary>
    /// Same shape as VaryingDeclaration, but it needs the terminating semicolon right after the
    /// name and captures the type as group 1 and the name as group 2. An array varying fails this
    /// pattern, so it gets no type entry and KeptReads leaves it out.
    /// </summary>
    private static readonly Regex TypedVarying = new(
        @"^varying\s+(?:(?:flat|smooth|highp|mediump|lowp|[A-Z][A-Z0-9_]*)\s+)*(\w+)\s+([A-Za-z_]\w*)\s*;", RegexOptions.CultureInvariant);

    // What the pixel shader sees per vertex, and the expression that turns it into a float.
    private static readonly (string Word, string Expr)[] PixelInputs =
    {
        ("NORMAL", "NORMAL.x + NORMAL.y + NORMAL.z"),
        ("UV", "UV.x + UV.y"),
        ("UV2", "UV2.x + UV2.y"),
        ("COLOR", "COLOR.r + COLOR.g + COLOR.b + COLOR.a"),
    };

    // === Entry points =================================================================

    /// <summary>
    /// True for source that is 3D surface shading at all.
    /// </summary>
    internal static bool IsSpatial(string code) =>
        code is not null && SpatialType.IsMatch(StripComments(code));

    /// <summary>
    /// Rewrite `code` as its unshaded sibling, or null when it is not spatial shading at all.
    /// Throws on source the preprocessor or the parser cannot follow.
    /// </summary>
    /// <param name="renderer">Which renderer's `#if` branches the compile keeps.</param>
    /// <param name="keepVaryings">Keep the vertex function that feeds the fragment shader varyings
    /// instead of stripping their writes, and consume them in the fragment.</param>
    internal static Built? Build(string code, string path, Func<string, string> readInclude, bool cut,
        (float, float, float) albedo, int renderer = RendererMobile, bool keepVaryings = false)
    {
        // Preprocess throws FormatException on unbalanced conditionals, a missing include or an
        // active #error. The spatial test then runs on the expanded text, so a shader_type
        // statement that sits in an untaken branch does not count.
        string source = Preprocess(code, path, readInclude, renderer);
        if (!SpatialType.IsMatch(source))
            return null;

        // Every table below is filled from this one pass over the top-level items. The same Item
        // objects are printed later, so any edit made to a vertex overload's Text also shows in
        // the output.
        List<Item> items = Split(source);
        var macros = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keyed by name with every overload, because a call by name can reach any of them.
        var functions = new Dictionary<string, List<Item>>(StringComparer.Ordinal);
        var varyings = new HashSet<string>(StringComparer.Ordinal);
        var typedVaryings = new Dictionary<string, string>(StringComparer.Ordinal);
        var samplers = new List<string>();
        var bools = new HashSet<string>(StringComparer.Ordinal);
        var floats = new HashSet<string>(StringComparer.Ordinal);
        // Holds every render_mode word in source order, duplicates included. RenderMode filters
        // and de-duplicates them later.
        var modes = new List<string>();

        foreach (Item item in items)
        {
            switch (item.Kind)
            {
                case ItemKind.Directive:
                    // A later #define of the same name replaces the earlier body in this table.
                    if (MacroOf(item.Text) is { } macro)
                        macros[macro.Name] = macro.Body;
                    break;
                case ItemKind.Function:
                    // The first overload creates the list and later ones join it.
                    if (!functions.TryGetValue(item.Name, out List<Item>? overloads))
                        functions[item.Name] = overloads = new List<Item>();
                    overloads.Add(item);
                    break;
                case ItemKind.Declaration:
                    string declaration = item.Text.Trim();
                    if (declaration.StartsWith("render_mode", StringComparison.Ordinal))
                    {
                        // Cuts off the keyword and the semicolon, then splits on commas:
                        // "render_mode blend_add, cull_disabled;" gives blend_add and
                        // cull_disabled. Empty pieces from a stray comma are skipped.
                        foreach (string word in declaration["render_mode".Length..].TrimEnd(';').Split(','))
                        {
                            string mode = word.Trim();
                            if (mode.Length > 0)
                                modes.Add(mode);
                        }
                    }
                    else if (VaryingDeclaration.Match(declaration) is { Success: true } varying)
                    {
                        varyings.Add(varying.Groups[1].Value);

                        // The declaration's type, so `Components` knows how many channels the
                        // value feeding it has.
                        if (TypedVarying.Match(declaration) is { Success: true } typed)
                            typedVaryings[typed.Groups[2].Value] = typed.Groups[1].Value;
                    }
                    else if (Sampler2D.Match(declaration) is { Success: true } sampler)
                        samplers.Add(sampler.Groups[1].Value);
                    else if (BoolUniform.Match(declaration) is { Success: true } boolean)
                        bools.Add(boolean.Groups[1].Value);
                    else if (FloatUniform.Match(declaration) is { Success: true } floatUniform)
                        floats.Add(floatUniform.Groups[1].Value);
                    break;
            }
        }

        // Holds the text of fragment plus every function and macro it reaches, directly or through
        // other calls. The flags below look only at this text, so a discard in a helper that
        // fragment never calls does not make the shader a cutout.
        string fragmentReach = Reach(new[] { "fragment" }, functions, macros, includeMacros: true);
        bool discards = Discard.IsMatch(fragmentReach);
        bool writesHash = ScissorWrite.IsMatch(fragmentReach);
        // When the source writes a scissor or hash gate, its ALPHA write is treated as part of
        // that gate and writesAlpha stays false.
        bool writesAlpha = AlphaWrite.IsMatch(fragmentReach) && !writesHash;
        // True when the source has an alpha test of either kind: an explicit discard, or a gate
        // left to the renderer.
        bool cutTest = discards || writesHash;

        bool keptVertex = false;
        string? vertexReads = null;
        if (functions.TryGetValue("vertex", out List<Item>? vertex))
        {
            if (keepVaryings)
            {
                // The vertex function stays whole here. Its pixel reach spans both fragment and
                // light, so per-vertex inputs read by either stage are counted, and KeptReads
                // turns them into a sum that the new fragment consumes.
                string lightReach = Reach(new[] { "fragment", "light" }, functions, macros, includeMacros: true);
                vertexReads = KeptReads(vertex, varyings, typedVaryings, lightReach);
                // Set even when the vertex function never writes a position.
                keptVertex = true;
            }
            else
            {
                // Without keepVaryings, writes to varyings are removed first, since the fragment
                // that read them is being replaced. These edits land in the shared Item objects,
                // so the position test below and the final output both see the edited text.
                foreach (Item overload in vertex)
                    overload.Text = StripVaryingWrites(overload.Text, varyings);
                // The vertex function survives only if its reach still assigns VERTEX or POSITION;
                // otherwise it is dropped.
                keptVertex = PositionWrite.IsMatch(Reach(new[] { "vertex" }, functions, macros, includeMacros: true));
            }
        }

        // The new fragment carries a cutout only when the caller asked for one and the source had
        // an alpha test. vertexReads stays null unless keepVaryings found a vertex function, and
        // then no keep-alive line is written.
        string fragment = Fragment(cut && cutTest, discards, writesHash, writesAlpha,
            samplers, bools, floats, albedo, vertexReads);

        // Removing these names means Reached cannot pull fragment, light or a dropped vertex back
        // in through a reference from code that is kept.
        functions.Remove("fragment");
        functions.Remove("light");
        if (keptVertex is false)
            functions.Remove("vertex");

        // Functions and macros are kept only when something reaches them.
        var referenced = new List<string>();
        // Reachability starts from the kept vertex, from every identifier in every top-level
        // declaration, and from every identifier in the new fragment. A uniform initializer or a
        // const can therefore keep a helper alive.
        if (keptVertex)
            referenced.Add("vertex");
        foreach (Item declaration in items)
        {
            if (declaration.Kind is ItemKind.Declaration)
            {
                foreach (Match word in Identifier.Matches(declaration.Text))
                    referenced.Add(word.Value);
            }
        }
        foreach (Match word in Identifier.Matches(fragment))
            referenced.Add(word.Value);

        // Gives the set of names the output loop uses to decide which functions to keep.
        HashSet<string> reached = Reached(referenced, functions, macros);

        var output = new StringBuilder();
        output.Append("// shaderCeiling: ").Append(keepVaryings ? "flatvs" : cut && cutTest ? "flatcut" : "flat")
            .Append(" of ").Append(path.Length > 0 ? path : "an unnamed shader")
            .Append(keptVertex ? ", its vertex kept" : ", plain vertex")
            .Append('\n');

        bool modesWritten = false;
        // Items are printed in source order, trimmed, one per line, so kept helpers keep their
        // order relative to the declarations they use.
        foreach (Item item in items)
        {
            switch (item.Kind)
            {
                case ItemKind.Directive:
                    break;
                case ItemKind.Function:
                    // A function is skipped when it is being replaced (fragment, light), when it
                    // is a vertex that was not kept, or when no seed reaches its name.
                    // Reachability works on names, so all overloads of a name are kept or skipped
                    // together.
                    if (item.Name is "fragment" or "light" ||
                        (item.Name is "vertex" && keptVertex is false) || !reached.Contains(item.Name))
                    {
                        continue;
                    }
                    break;
                case ItemKind.Declaration:
                    // Original render_mode statements are dropped. Their words come back in the
                    // single merged statement that RenderMode builds.
                    if (item.Text.TrimStart().StartsWith("render_mode", StringComparison.Ordinal))
                        continue;
                    break;
            }

            output.Append(item.Text.Trim()).Append('\n');
            // The merged render_mode goes right after the first declaration that matches the
            // spatial pattern. The added ';' lets a trailing declaration that Split stored without
            // a semicolon still match.
            if (modesWritten is false && item.Kind is ItemKind.Declaration &&
                SpatialType.IsMatch(item.Text + ';'))
            {
                output.Append(RenderMode(modes, keptVertex)).Append('\n');
                modesWritten = true;
            }
        }
        // Appended after every kept item, so the uniforms it names are declared above it.
        output.Append(fragment);

        // Cut is the request narrowed by the source's own test. AlphaTested reports the test
        // whether or not a cut was asked for.
        return new Built(output.ToString(), keptVertex, cutTest, cut && cutTest, writesAlpha);
    }

    /// <summary>
    /// The shader's own source with `modes` added to its `render_mode` statement, or to a new one after
    /// the spatial declaration. An entry of the form `define:NAME` adds `#define NAME` instead. Modes and
    /// defines the source already states are not repeated; null when nothing would be added. Throws when
    /// a mode conflicts with an alternative the shader already states.
    /// </summary>
    internal static string? WithRenderModes(string code, string path, Func<string, string> readInclude,
        IReadOnlyList<string> modes, int renderer = RendererMobile)
    {
        // Existing modes and defines are read from the preprocessed text, so those in an include
        // or in a taken #if branch count. The edit itself is applied further down to the caller's
        // own code.
        string source = Preprocess(code, path, readInclude, renderer);
        var current = new HashSet<string>(StringComparer.Ordinal);
        // Scans every render_mode statement, not only the first one.
        foreach (Match declaration in Regex.Matches(source, @"\brender_mode\b([^;]*);", RegexOptions.CultureInvariant))
        {
            foreach (string existing in declaration.Groups[1].Value.Split(','))
                current.Add(existing.Trim());
        }
        var defines = new HashSet<string>(StringComparer.Ordinal);
        // Multiline anchors make any #define at the start of a line count, wherever it appears in
        // the text.
        foreach (Match define in Regex.Matches(source, @"(?m)^\s*#\s*define\s+([A-Za-z_]\w*)",
            RegexOptions.CultureInvariant))
        {
            defines.Add(define.Groups[1].Value);
        }

        var words = new List<string>();
        var forcedDefines = new List<string>();
        // New words and defines keep their input order. Each is dropped when the source already
        // states it or when an earlier entry in the list already added it.
        foreach (string mode in modes)
        {
            if (mode.StartsWith(DefinePrefix, StringComparison.Ordinal))
            {
                string defined = mode[DefinePrefix.Length..];
                if (defines.Contains(defined) is false && forcedDefines.Contains(defined) is false)
                    forcedDefines.Add(defined);
            }
            else if (current.Contains(mode) is false && words.Contains(mode) is false)
            {
                words.Add(mode);
            }
        }
        // Returns null so the caller can tell that the source already carries everything
        // requested.
        if (words.Count is 0 && forcedDefines.Count is 0)
            return null;

        // A mode the source already states in another form is the source's model, not the
        // probe's: listing both would be a duplicate render mode.
        foreach (string word in words)
        {
            // Finds the exclusive group of the new word, then any member of that group the source
            // already states. For example, adding cull_disabled to a shader that states cull_front
            // throws. Words in no group, such as unshaded, never conflict.
            string[]? group = Array.Find(ExclusiveModeGroups, g => Array.IndexOf(g, word) >= 0);
            if (group is not null && Array.Find(group, current.Contains) is { } taken)
                throw new FormatException($"render mode '{word}' conflicts with the shader's '{taken}'");
        }

        // Include paths are resolved against the shader's own path, so the rewritten source names
        // each include absolutely.
        string edited = Regex.Replace(StripComments(code), "(?m)^(\\s*#\\s*include\\s+\")([^\"]+)(\")",
            m => m.Groups[1].Value + Resolve(path, m.Groups[2].Value) + m.Groups[3].Value, RegexOptions.CultureInvariant);

        if (words.Count > 0)
        {
            string list = string.Join(", ", words);
            // Only the first render_mode statement in the caller's text is extended. Its current
            // words stay in front: "render_mode cull_back;" plus unshaded becomes "render_mode
            // cull_back, unshaded;".
            Match existing = Regex.Match(edited, @"\brender_mode\b([^;]*);", RegexOptions.CultureInvariant);
            if (existing.Success)
            {
                string before = existing.Groups[1].Value.Trim();
                edited = edited[..existing.Index] + "render_mode " + (before.Length > 0 ? before + ", " : "") +
                        list + ";" + edited[(existing.Index + existing.Length)..];
            }
            else
            {
                // With no statement in the caller's own text, a new one goes right after the
                // spatial declaration. SpatialEnd throws if the unpreprocessed code has none.
                int spatial = SpatialEnd(edited);
                edited = edited[..spatial] + "\nrender_mode " + list + ";" + edited[spatial..];
            }
        }
        if (forcedDefines.Count > 0)
        {
            var block = new StringBuilder();
            foreach (string defined in forcedDefines)
                block.Append("#define ").Append(defined).Append('\n');

            // The defines go before the first include, so the included code sees them; without an
            // include they follow the `render_mode` statement, or the spatial declaration.
            Match include = Regex.Match(edited, @"(?m)^[ \t]*#[ \t]*include\b", RegexOptions.CultureInvariant);
            if (include.Success)
            {
                // Each line of the block ends in a newline, so the include line stays whole after
                // the inserted defines.
                edited = edited[..include.Index] + block + edited[include.Index..];
            }
            else
            {
                Match render = Regex.Match(edited, @"\brender_mode\b[^;]*;", RegexOptions.CultureInvariant);
                // The render_mode statement found here may be one this method just inserted.
                int insertAt = render.Success ? render.Index + render.Length : SpatialEnd(edited);
                edited = edited[..insertAt] + "\n" + block + edited[insertAt..];
            }
        }
        return edited;
    }

    /// <summary>
    /// Returns the index just past the semicolon of the first spatial declaration, or throws if
    /// there is none.
    /// </summary>
    private static int SpatialEnd(string source)
    {
        Match type = SpatialType.Match(source);
        return type.Success ? type.Index + type.Length : throw new FormatException("no shader_type spatial to state the render mode after");
    }

    /// <summary>
    /// Two facts of a source's own lit path, measured over the text `Build` would have used: whether
    /// its fragment reach discards or writes a scissor gate, and whether it declares an
    /// `alpha_scissor_on` uniform.
    /// </summary>
    internal readonly record struct Facts(bool Discards, bool ScissorGate);

    /// <summary>
    /// Runs the same preprocessing, splitting and fragment reach as Build but rewrites nothing. It
    /// does not return null for non-spatial source. Discards is false when no fragment function
    /// exists, because the reach text is then empty.
    /// </summary>
    internal static Facts Inspect(string code, string path, Func<string, string> readInclude, int renderer = RendererMobile)
    {
        List<Item> items = Split(Preprocess(code, path, readInclude, renderer));
        var macros = new Dictionary<string, string>(StringComparer.Ordinal);
        var functions = new Dictionary<string, List<Item>>(StringComparer.Ordinal);
        bool scissor = false;

        foreach (Item item in items)
        {
            // Only #define directives add to the macro table. Other directives match none of the
            // branches below.
            if (item.Kind is ItemKind.Directive && MacroOf(item.Text) is { } macro)
            {
                macros[macro.Name] = macro.Body;
                continue;
            }
            if (item.Kind is ItemKind.Function)
            {
                if (functions.TryGetValue(item.Name, out List<Item>? overloads) is false)
                    functions[item.Name] = overloads = new List<Item>();
                overloads.Add(item);
                continue;
            }
            // Looks only for the exact name alpha_scissor_on, matched on trimmed declaration text.
            if (item.Kind is ItemKind.Declaration &&
                BoolUniform.Match(item.Text.Trim()) is { Success: true } boolean &&
                boolean.Groups[1].Value is "alpha_scissor_on")
            {
                scissor = true;
            }
        }

        string fragment = Reach(new[] { "fragment" }, functions, macros, includeMacros: true);
        // Discards combines an explicit discard with a scissor or hash write in the fragment
        // reach, the same test Build uses for cutTest.
        return new Facts(Discard.IsMatch(fragment) || ScissorWrite.IsMatch(fragment), scissor);
    }

    /// <summary>
    /// A flat unshaded shader with the source's kept render modes and the given albedo, for source that
    /// `Build` cannot follow.
    /// </summary>
    internal static string Plain(string code, (float, float, float) albedo)
    {
        // Works on comment-stripped text with no preprocessing or includes, so render modes from
        // every #if arm are gathered. Fragment is called with cut false, so the fallback never
        // discards.
        string source = StripComments(code);
        var modes = new List<string>();
        foreach (Match declaration in Regex.Matches(source, @"\brender_mode\b([^;]*);", RegexOptions.CultureInvariant))
        {
            foreach (string word in declaration.Groups[1].Value.Split(','))
            {
                string mode = word.Trim();
                if (mode.Length > 0)
                    modes.Add(mode);
            }
        }
        // Uses the same ALPHA rule as Build, but over the whole source instead of a fragment
        // reach.
        bool writesAlpha = AlphaWrite.IsMatch(source) && !ScissorWrite.IsMatch(source);
        // Passes keptVertex false, so vertex-only modes such as world_vertex_coords are left out.
        return "// shaderCeiling: plain fallback\nshader_type spatial;\n" + RenderMode(modes, false) + "\n" +
               Fragment(false, false, false, writesAlpha, new List<string>(), new HashSet<string>(), new HashSet<string>(), albedo);
    }

    /// <summary>
    /// The list always starts with unshaded. A source mode is kept when it starts with a kept
    /// prefix, or when it is a vertex mode and the vertex is kept, and duplicates are dropped.
    /// Example: blend_add, diffuse_burley, cull_disabled, skip_vertex_transform with keptVertex
    /// false give "render_mode unshaded, blend_add, cull_disabled;".
    /// </summary>
    private static string RenderMode(List<string> modes, bool keptVertex)
    {
        var kept = new List<string> { "unshaded" };
        foreach (string mode in modes)
        {
            if ((Array.Exists(KeptModePrefixes, prefix => mode.StartsWith(prefix, StringComparison.Ordinal)) ||
                    keptVertex && Array.IndexOf(VertexModes, mode) >= 0) && kept.Contains(mode) is false)
                kept.Add(mode);
        }
        return "render_mode " + string.Join(", ", kept) + ";";
    }

    /// <summary>
    /// discards and scissor describe the source's own test: a discard, or a write to
    /// ALPHA_SCISSOR_THRESHOLD or ALPHA_HASH_SCALE. Together they choose between a discard in the
    /// shader and a threshold left to the renderer. keep is the float sum from KeptReads.
    /// </summary>
    private static string Fragment(bool cut, bool discards, bool scissor, bool writesAlpha,
        List<string> samplers, HashSet<string> bools, HashSet<string> floats, (float, float, float) albedo,
        string? keep = null)
    {
        var code = new StringBuilder("void fragment() {\n");
        if (cut)
        {
            // Picks the texture whose alpha stands in for the source's cutout.
            string? sampler = AlbedoSampler(samplers);
            if (sampler is null)
            {
                // No texture to read alpha from: a discard that never runs keeps the shader a cutout.
                code.Append("\tif (FRAGCOORD.x < 0.0) {\n\t\tdiscard;\n\t}\n");
            }
            else
            {
                // The alpha test reads the albedo texture against the shader's own threshold uniform
                // where it declares one, and against 0.5 otherwise.
                string test = "fable_ceiling_texel.a";
                string gate = "0.5";
                // Threshold choice: with a float alpha_scissor_threshold the test is
                // "fable_ceiling_texel.a < alpha_scissor_threshold". With only alpha_threshold and
                // alpha_scale it becomes "(fable_ceiling_texel.a * alpha_scale) <
                // alpha_threshold".
                if (floats.Contains("alpha_scissor_threshold"))
                {
                    gate = "alpha_scissor_threshold";
                }
                else if (floats.Contains("alpha_threshold"))
                {
                    gate = "alpha_threshold";
                    if (floats.Contains("alpha_scale"))
                        test = "(fable_ceiling_texel.a * alpha_scale)";
                }
                // With a bool alpha_scissor_on, the discard runs only while that uniform is true:
                // "if (alpha_scissor_on && fable_ceiling_texel.a < 0.5)". The scissor arm below
                // does not use it.
                string switchedOff = bools.Contains("alpha_scissor_on") ? "alpha_scissor_on && " : "";
                code.Append("\tvec4 fable_ceiling_texel = texture(").Append(sampler).Append(", UV);\n");
                // A source that discards anywhere in its fragment reach gets a discard even if it
                // also writes a gate. Only a source with a gate alone keeps the renderer-side
                // threshold.
                if (discards || !scissor)
                {
                    code.Append("\tif (").Append(switchedOff).Append(test).Append(" < ").Append(gate).Append(") {\n\t\tdiscard;\n\t}\n");
                }
                else
                {
                    // The source handed its alpha test to the renderer's scissor, so the sibling does too.
                    code.Append("\tALPHA = ").Append(test).Append(";\n")
                        .Append("\tALPHA_SCISSOR_THRESHOLD = ").Append(gate).Append(";\n");
                }
            }
        }
        // Each channel goes through Number, so out-of-range albedo values are clamped into 0..1.
        code.Append("\tALBEDO = vec3(").Append(Number(albedo.Item1)).Append(", ")
            .Append(Number(albedo.Item2)).Append(", ").Append(Number(albedo.Item3)).Append(");\n");
        if (keep is not null)
        {
            // A never-true branch that consumes the kept values, so Godot does not dead-code
            // eliminate the vertex outputs the fragment still needs.
            code.Append("\tALBEDO += (FRAGCOORD.x < 0.0 ? 1.0 : 0.0) * vec3(").Append(keep).Append(");\n");
        }
        // A source that wrote ALPHA, and no scissor or hash gate, gets an ALPHA write too, fixed
        // at fully opaque.
        if (writesAlpha)
            code.Append("\tALPHA = 1.0;\n");
        return code.Append("}\n").ToString();
    }

    /// <summary>
    /// The varyings the vertex function writes and the per-vertex inputs the pixel pass reads, as
    /// float sources to sum into `ALBEDO`.
    /// </summary>
    private static string KeptReads(List<Item> vertex, HashSet<string> varyings,
        Dictionary<string, string> types, string pixelReach)
    {
        // Builds one float expression from three sources. These are each varying the vertex text
        // assigns whose type Components understands, each per-vertex input the fragment or light
        // reach names, and the tangent basis when normal mapping shows up. Example: vec2 v_uv
        // assigned in vertex and UV read in fragment give "float(v_uv.x) + float(v_uv.y) + UV.x +
        // UV.y".
        var kept = new List<string>();

        // All overloads are joined, so an assignment in any one of them counts.
        string definitions = string.Concat(vertex.ConvertAll(v => v.Text));

        foreach (string varying in varyings)
        {
            // The lookbehind skips member access and longer identifiers ending in the name.
            // Swizzled and compound writes count, but a varying without a type entry is left out.
            if (Regex.IsMatch(definitions, @"(?<![\w.])" + Regex.Escape(varying) +
                    @"\s*(?:\.\s*\w+)?\s*[-+*/]?=(?!=)", RegexOptions.CultureInvariant) &&
                types.TryGetValue(varying, out string? type) && Components(varying, type) is { } term)
            {
                kept.Add(term);
            }
        }

        foreach ((string word, string expr) in PixelInputs)
        {
            // Word boundaries keep UV from matching UV2 and NORMAL from matching NORMAL_MAP.
            if (Regex.IsMatch(pixelReach, @"\b" + word + @"\b", RegexOptions.CultureInvariant))
                kept.Add(expr);
        }

        // A tangent-space normal map needs the per-vertex basis as well.
        if (Regex.IsMatch(pixelReach, @"\b(?:TANGENT|BINORMAL|NORMAL_MAP)\b", RegexOptions.CultureInvariant))
            kept.Add("TANGENT.x + TANGENT.y + TANGENT.z + BINORMAL.x + BINORMAL.y + BINORMAL.z");

        // Returns "0.0" when nothing is found, so the vec3(...) written by Fragment still has an
        // argument.
        return kept.Count > 0 ? string.Join(" + ", kept) : "0.0";
    }

    /// <summary>
    /// Casts every channel to float so integer varyings can join the sum. A type outside scalars
    /// and 2- to 4-component vectors, such as mat4, gives null and is skipped. Example: v_id of
    /// type uvec3 gives "float(v_id.x) + float(v_id.y) + float(v_id.z)".
    /// </summary>
    private static string? Components(string name, string type)
    {
        int arity = type switch
        {
            "float" or "int" or "uint" => 1,
            "vec2" or "ivec2" or "uvec2" => 2,
            "vec3" or "ivec3" or "uvec3" => 3,
            "vec4" or "ivec4" or "uvec4" => 4,
            _ => 0,
        };
        if (arity is 0)
            return null;
        if (arity is 1)
            return "float(" + name + ")";

        const string axes = "xyzw";
        var parts = new List<string>();
        for (int i = 0; i < arity; i++)
            parts.Add($"float({name}.{axes[i]})");
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Tries the preferred substrings in order, ignoring case, and returns the first sampler in
    /// declaration order that contains the earliest hit. texture_albedo therefore beats an earlier
    /// normal_texture. Otherwise it falls back to the first declared sampler, or null when there
    /// are none.
    /// </summary>
    private static string? AlbedoSampler(List<string> samplers)
    {
        string[] preferred = { "albedo", "diffuse", "base", "colour", "color" };
        foreach (string key in preferred)
        {
            string? match = samplers.Find(s => s.Contains(key, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return match;
        }
        return samplers.Count > 0 ? samplers[0] : null;
    }

    /// <summary>
    /// Clamps to 0..1, then writes one to four decimals with a dot in every culture: 0.5f gives
    /// 0.5, 1f gives 1.0 and 0.123456f gives 0.1235.
    /// </summary>
    private static string Number(float value) =>
        Math.Clamp(value, 0f, 1f).ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Removes a varying's write statements from a function body, but only where the body uses the
    /// varying for nothing but those writes.
    /// </summary>
    private static string StripVaryingWrites(string function, HashSet<string> varyings)
    {
        // With no varyings there is nothing to strip, and the text comes back unchanged.
        if (varyings.Count is 0)
            return function;

        int open = function.IndexOf('{');
        if (open < 0)
            return function;

        // Searches only from the first brace on, so a header parameter that shares a varying's
        // name is not counted as a use.
        string body = function[open..];
        foreach (string name in varyings)
        {
            // Matches one whole write statement up to its semicolon, allowing an optional index
            // and swizzle. The [^;{}]* part stops at a brace, so a write is never matched across a
            // block boundary.
            var write = new Regex(@"(?<![\w.])" + Regex.Escape(name) +
                @"\s*(?:\[[^\]]*\])?\s*(?:\.\s*\w+)?\s*[-+*/]?=(?!=)[^;{}]*;",
                RegexOptions.CultureInvariant);
            int writes = write.Matches(body).Count;
            // Counts every standalone occurrence of the name. A varying that is also read, as in
            // "v = x; y = v;", has 2 uses and 1 write, so nothing is removed.
            int uses = Regex.Matches(body, @"(?<![\w.])" + Regex.Escape(name) + @"\b", RegexOptions.CultureInvariant).Count;
            if (writes > 0 && uses == writes)
                body = write.Replace(body, "{}");
        }

        return function[..open] + body;
    }

    /// <summary>
    /// The text of every function, and optionally every macro body, that the entries reach.
    /// </summary>
    private static string Reach(IEnumerable<string> entries, Dictionary<string, List<Item>> functions,
        Dictionary<string, string> macros, bool includeMacros)
    {
        // Function overloads are appended before a macro of the same name would be, and macro
        // bodies only when includeMacros is set.
        var text = new StringBuilder();
        foreach (string name in Reached(entries, functions, macros))
        {
            if (functions.TryGetValue(name, out List<Item>? overloads))
            {
                foreach (Item overload in overloads)
                    text.Append(overload.Text).Append('\n');
            }
            else if (includeMacros && macros.TryGetValue(name, out string? macro))
            {
                text.Append(macro).Append('\n');
            }
        }
        return text.ToString();
    }

    private static HashSet<string> Reached(IEnumerable<string> entries, Dictionary<string, List<Item>> functions,
        Dictionary<string, string> macros)
    {
        // An iterative depth-first walk. Seed names are added as given, even names that are
        // neither functions nor macros.
        var reached = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        foreach (string name in entries)
        {
            if (reached.Add(name))
                stack.Push(name);
        }

        while (stack.Count > 0)
        {
            string name = stack.Pop();
            // For a function, only the text from its first brace on is scanned, so header words
            // add no edges. When a name is both a function and a macro, the function's bodies are
            // used.
            IEnumerable<string> bodies = functions.TryGetValue(name, out List<Item>? overloads)
                ? overloads.ConvertAll(o => o.Text[Math.Max(0, o.Text.IndexOf('{'))..])
                : macros.TryGetValue(name, out string? macro) ? new[] { macro } : Array.Empty<string>();

            foreach (string body in bodies)
            {
                foreach (Match word in Identifier.Matches(body))
                {
                    // Only names of functions or macros are followed, and each at most once, so
                    // recursive or mutual calls still end the walk.
                    if ((functions.ContainsKey(word.Value) || macros.ContainsKey(word.Value)) &&
                        reached.Add(word.Value))
                    {
                        stack.Push(word.Value);
                    }
                }
            }
        }

        return reached;
    }

    /// <summary>
    /// Group 3 is everything after the name and any parameter list, leading space included.
    /// Non-define directives give null.
    /// </summary>
    private static (string Name, string Body)? MacroOf(string directive)
    {
        Match match = Regex.Match(directive,
            @"^\s*#\s*define\s+([A-Za-z_]\w*)(\([^)]*\))?(.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        return match.Success ? (match.Groups[1].Value, match.Groups[3].Value) : null;
    }

    // === Statement-level parser =======================================================

    private enum ItemKind
    {
        Directive,
        Declaration,
        Function,
    }

    /// <summary>
    /// Mutable so Build can rewrite a vertex overload's Text in place. Name is set only for
    /// functions.
    /// </summary>
    private sealed class Item
    {
        public ItemKind Kind;
        public string Name = string.Empty;
        public string Text = string.Empty;
    }

    /// <summary>
    /// Splits preprocessed source into top-level directives, global declarations and function
    /// definitions. Anything inside a function body that references the rest is found by the
    /// reachability pass, so the parser never has to understand statements.
    /// </summary>
    private static List<Item> Split(string source)
    {
        // Scans the top level from left to right, skipping whitespace between items. A '#' at the
        // start of an item makes the rest of that line one directive. Otherwise the scan counts
        // parentheses: a ';' at depth zero ends a declaration, and a '{' at depth zero ends a
        // function when FunctionHeader accepts the text before it. Text left with no terminator
        // becomes one last declaration.
        var items = new List<Item>();
        int at = 0;
        int n = source.Length;

        while (at < n)
        {
            while (at < n && char.IsWhiteSpace(source[at]))
                at++;
            if (at >= n)
                break;

            int start = at;
            if (source[at] == '#')
            {
                int end = source.IndexOf('\n', at);
                end = end < 0 ? n : end;
                items.Add(new Item { Kind = ItemKind.Directive, Text = source[start..end] });
                at = end;
                continue;
            }

            int parens = 0;
            int i = at;
            bool added = false;
            while (i < n && !added)
            {
                char c = source[i];
                if (c == '(')
                {
                    parens++;
                }
                else if (c == ')')
                {
                    parens--;
                }
                else if (c == ';' && parens == 0)
                {
                    items.Add(new Item { Kind = ItemKind.Declaration, Text = source[start..(i + 1)] });
                    at = i + 1;
                    added = true;
                    continue;
                }
                else if (c == '{' && parens == 0)
                {
                    // MatchBrace throws on an unclosed block, so a truncated body fails the whole
                    // split.
                    int close = MatchBrace(source, i);
                    Match header = FunctionHeader.Match(source[start..i].Trim());
                    if (header.Success)
                    {
                        items.Add(new Item
                        {
                            Kind = ItemKind.Function,
                            Name = header.Groups[1].Value,
                            Text = source[start..(close + 1)],
                        });
                        at = close + 1;
                        added = true;
                        continue;
                    }
                    // A block that is not a function, such as a struct, is skipped whole and the
                    // scan carries on to the next ';', so "struct S { float a; };" becomes one
                    // declaration.
                    i = close;
                }
                i++;
            }

            if (added is false)
            {
                items.Add(new Item { Kind = ItemKind.Declaration, Text = source[start..] });
                at = n;
            }
        }

        return items;
    }

    /// <summary>
    /// Counts every brace starting with the one at open and returns the index where depth first
    /// falls back to zero.
    /// </summary>
    private static int MatchBrace(string source, int open)
    {
        int depth = 0;
        for (int i = open; i < source.Length; i++)
        {
            if (source[i] == '{')
                depth++;
            else if (source[i] == '}' && --depth is 0)
                return i;
        }
        throw new FormatException("unbalanced braces");
    }

    // === Preprocessor =================================================================

    /// <summary>
    /// Resolves `#include`, `#define` and the conditional directives for one renderer, whose
    /// number is defined as `CURRENT_RENDERER` beside the three `RENDERER_*` constants.
    /// </summary>
    /// <param name="path">The shader's own `res://` path, for its `#include`s.</param>
    /// <param name="renderer">Which renderer's defines the compile carries: 0 compatibility,
    /// 1 mobile, 2 forward_plus.</param>
    internal static string Preprocess(string code, string path, Func<string, string> readInclude,
        int renderer = RendererMobile)
    {
        // Numbers are stored as decimal text because Defines holds macro bodies, which Unary
        // tokenises again. With renderer 2, "#if CURRENT_RENDERER == RENDERER_FORWARD_PLUS"
        // compares 2 with 2 and takes the branch.
        var state = new PreprocessState(readInclude);
        state.Defines["CURRENT_RENDERER"] = renderer.ToString(System.Globalization.CultureInfo.InvariantCulture);
        state.Defines["RENDERER_COMPATIBILITY"] = RendererCompatibility.ToString(System.Globalization.CultureInfo.InvariantCulture);
        state.Defines["RENDERER_MOBILE"] = RendererMobile.ToString(System.Globalization.CultureInfo.InvariantCulture);
        state.Defines["RENDERER_FORWARD_PLUS"] = RendererForwardPlus.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Every nested include appends to the same Output, so included text appears where its
        // #include line stood.
        Process(state, code, path, 0);
        return state.Output.ToString();
    }

    /// <summary>
    /// The preprocessor's state for one run, shared by the recursive `Process` calls that
    /// `#include` makes.
    /// </summary>
    private sealed class PreprocessState
    {
        public readonly Func<string, string> ReadInclude;
        /// <summary>
        /// Name to macro body for every #define met so far in emitted regions, including those from
        /// includes.
        /// </summary>
        public readonly Dictionary<string, string> Defines;
        /// <summary>
        /// Resolved paths already expanded. A second #include of the same path, from any file, is
        /// skipped, and that also stops include cycles.
        /// </summary>
        public readonly HashSet<string> Included;
        public readonly StringBuilder Output;

        public PreprocessState(Func<string, string> readInclude)
        {
            ReadInclude = readInclude;
            Defines = new Dictionary<string, string>(StringComparer.Ordinal);
            Included = new HashSet<string>(StringComparer.Ordinal);
            Output = new StringBuilder();
        }
    }

    /// <summary>
    /// One per open conditional. Outer records whether the enclosing region was emitting when the
    /// #if was met, and Taken whether an arm has been emitted, which keeps later #elif and #else
    /// arms off.
    /// </summary>
    private sealed class Branch
    {
        /// <summary>Whether this block is taken at all: the enclosing conditional permits it.</summary>
        public readonly bool Outer;

        /// <summary>Whether a branch of this block has already been taken.</summary>
        public bool Taken;

        public Branch(bool outer, bool taken)
        {
            Outer = outer;
            Taken = taken;
        }
    }

    private static void Process(PreprocessState state, string code, string file, int depth)
    {
        // Allows includes nested up to 25 deep; one level deeper throws.
        if (depth > 25)
            throw new FormatException("include depth exceeded");

        var conditions = new Stack<Branch>();
        bool emitting = true;

        // Comments are stripped first, so a directive mentioned in a comment is not taken.
        foreach (string raw in StripComments(code).Split('\n'))
        {
            // Indented directives count. For ordinary code the raw line is emitted, so indentation
            // is kept.
            string stated = raw.TrimStart();
            if (stated.StartsWith('#') is false)
            {
                if (emitting)
                    state.Output.Append(raw).Append('\n');
                continue;
            }

            // A '#' not followed by a lowercase word leaves the directive empty. It then falls to
            // the default case and is copied through when emitting.
            Match split = Regex.Match(stated, @"^#\s*([a-z]+)\s*(.*)$", RegexOptions.CultureInvariant);
            string directive = split.Success ? split.Groups[1].Value : string.Empty;
            string argument = split.Success ? split.Groups[2].Value.Trim() : string.Empty;

            switch (directive)
            {
                case "ifdef":
                case "ifndef":
                case "if":
                    // Inside a region that is off, a nested #if pushes a Branch whose Outer is
                    // false, so none of its arms can turn emitting back on. ifdef and ifndef test
                    // only the first identifier of the argument.
                    bool take = emitting && (directive is "if"
                        ? Evaluate(argument, state.Defines)
                        : state.Defines.ContainsKey(FirstWord(argument)) == (directive == "ifdef"));
                    conditions.Push(new Branch(emitting, take));
                    emitting = take;
                    break;
                case "elif":
                    if (conditions.Count == 0)
                        throw new FormatException("#elif without #if");
                    Branch arm = conditions.Peek();
                    // Evaluate runs only when the arm could be taken, so an expression Evaluate
                    // cannot handle in a skipped #elif does not throw.
                    bool taken = arm.Outer && arm.Taken is false && Evaluate(argument, state.Defines);
                    arm.Taken |= taken;
                    emitting = taken;
                    break;
                case "else":
                    if (conditions.Count == 0)
                        throw new FormatException("#else without #if");
                    Branch elsewise = conditions.Peek();
                    // Emits only if the block is allowed and no earlier arm ran. Marking the block
                    // taken keeps any later arm off.
                    emitting = elsewise.Outer && elsewise.Taken is false;
                    elsewise.Taken = true;
                    break;
                case "endif":
                    if (conditions.Count == 0)
                        throw new FormatException("#endif without #if");
                    // Restores the emitting state the region had before this #if.
                    emitting = conditions.Pop().Outer;
                    break;
                case "include":
                    if (emitting)
                    {
                        // Only the quoted form is accepted; any other include form throws.
                        Match literal = Regex.Match(argument, @"^""([^""]+)""", RegexOptions.CultureInvariant);
                        if (literal.Success is false)
                            throw new FormatException("bad include in " + file);
                        string next = Resolve(file, literal.Groups[1].Value);
                        if (state.Included.Add(next) is false)
                            break;
                        // A null from readInclude is reported as a missing include.
                        string included = state.ReadInclude(next) ??
                            throw new FormatException("missing include " + next);
                        // The nested call shares the same state, so defines made in the include
                        // are visible after the #include line. The included file's conditionals
                        // must balance within that file.
                        Process(state, included, next, depth + 1);
                    }
                    break;
                case "define":
                    if (emitting)
                    {
                        // Stores the body with the name and parameter list removed: "#define
                        // SCALE(x) x * 2" stores "x * 2" for SCALE, and "#define FLAG" stores an
                        // empty body. The line itself is also kept in Output, where Split sees it
                        // as a directive.
                        state.Defines[FirstWord(argument)] =
                            Regex.Replace(argument, @"^[A-Za-z_]\w*(\([^)]*\))?", string.Empty).Trim();
                        state.Output.Append(stated).Append('\n');
                    }
                    break;
                case "undef":
                    if (emitting)
                    {
                        state.Defines.Remove(FirstWord(argument));
                        state.Output.Append(stated).Append('\n');
                    }
                    break;
                case "error":
                    if (emitting)
                        throw new FormatException("#error in " + file + ": " + argument);
                    break;
                default:
                    if (emitting)
                        state.Output.Append(stated).Append('\n');
                    break;
            }
        }

        // A conditional must close in the same file it opens in.
        if (conditions.Count > 0)
            throw new FormatException("unterminated conditional in " + file);
    }

    private static string FirstWord(string text) => Identifier.Match(text) is { Success: true } match ? match.Value : string.Empty;

    internal static string Resolve(string file, string include)
    {
        if (include.StartsWith("res://", StringComparison.Ordinal))
            return Simplify(include);

        int slash = file.LastIndexOf('/');
        return Simplify((slash >= 0 ? file[..slash] : "res:/") + "/" + include);
    }

    private static string Simplify(string path)
    {
        bool scheme = path.StartsWith("res://", StringComparison.Ordinal);
        string body = scheme ? path["res://".Length..] : path;
        var parts = new List<string>();
        foreach (string part in body.Split('/'))
        {
            if (part.Length is 0 || part == ".")
                continue;
            if (part == ".." && parts.Count > 0)
                parts.RemoveAt(parts.Count - 1);
            else
                parts.Add(part);
        }
        return (scheme ? "res://" : "") + string.Join("/", parts);
    }

    /// <summary>
    /// Strips `//` and `/* */` comments while keeping line breaks. Text inside double quotes is left
    /// alone: the `//` of a `#include "res://..."` path is not a comment.
    /// </summary>
    internal static string StripComments(string code)
    {
        // Walks the text in three modes. A block comment becomes one space at its end and keeps
        // its inner newlines, so tokens stay apart and line counts hold. A line comment is dropped
        // up to its newline. Carriage returns are dropped everywhere, and a newline ends a string
        // so an open quote cannot run past its line.
        var output = new StringBuilder(code.Length);
        bool block = false;
        bool line = false;
        bool inString = false;

        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            char next = i + 1 < code.Length ? code[i + 1] : '\0';

            if (block)
            {
                if (c == '*' && next == '/')
                {
                    block = false;
                    i++;
                    output.Append(' ');
                }
                else if (c == '\n')
                {
                    output.Append('\n');
                }
                continue;
            }

            if (line)
            {
                if (c == '\n')
                {
                    line = false;
                    output.Append('\n');
                }
                continue;
            }

            if (c == '\r')
                continue;
            if (c == '\n')
            {
                inString = false;
            }
            else if (c == '"')
            {
                inString = !inString;
            }
            else if (inString is false && c == '/' && next == '/')
            {
                line = true;
                i++;
                continue;
            }
            else if (inString is false && c == '/' && next == '*')
            {
                block = true;
                i++;
                continue;
            }

            output.Append(c);
        }

        return output.ToString();
    }

    // === #if evaluator ================================================================

    /// <summary>
    /// Evaluates a `#if` expression over defined names, integer literals and `defined(NAME)`.
    /// </summary>
    internal static bool Evaluate(string expression, IReadOnlyDictionary<string, string> defines)
    {
        // Tokens are identifiers, decimal integers and the handled operators. The joined tokens
        // must match the expression with whitespace removed, so any character the pattern skipped,
        // such as '+', makes the expression unsupported.
        var tokens = new List<string>();
        foreach (Match part in Regex.Matches(expression, @"\s*([A-Za-z_]\w*|\d+|&&|\|\||==|!=|<=|>=|[!<>()])",
            RegexOptions.CultureInvariant))
        {
            tokens.Add(part.Groups[1].Value);
        }
        if (string.Concat(tokens).Length != Regex.Replace(expression, @"\s+", string.Empty).Length)
            throw new FormatException("unsupported #if expression: " + expression);

        int at = 0;
        // Precedence from loosest to tightest is ||, then &&, then comparisons, then !,
        // parentheses, defined, numbers and names, and truth values are 1 or 0. Example:
        // "CURRENT_RENDERER == 1 && !defined(X)" with renderer 1 and X undefined gives 1 from the
        // comparison, 1 from !, and 1 overall.
        long value = Or(tokens, ref at, defines, 0);
        // Leftover tokens such as in "1 2" are rejected.
        if (at != tokens.Count)
            throw new FormatException("unsupported #if expression: " + expression);
        return value != 0;
    }

    private static long Or(List<string> t, ref int at, IReadOnlyDictionary<string, string> d, int depth)
    {
        long value = And(t, ref at, d, depth);
        // The right side is always parsed and evaluated, so an error in it throws even when the
        // left side already decides the result.
        while (at < t.Count && t[at] is "||")
        {
            at++;
            long right = And(t, ref at, d, depth);
            value = value != 0 || right != 0 ? 1 : 0;
        }
        return value;
    }

    private static long And(List<string> t, ref int at, IReadOnlyDictionary<string, string> d, int depth)
    {
        long value = Compare(t, ref at, d, depth);
        while (at < t.Count && t[at] is "&&")
        {
            at++;
            long right = Compare(t, ref at, d, depth);
            value = value != 0 && right != 0 ? 1 : 0;
        }
        return value;
    }

    private static long Compare(List<string> t, ref int at, IReadOnlyDictionary<string, string> d, int depth)
    {
        long value = Unary(t, ref at, d, depth);
        // Comparisons chain from left to right on 1-or-0 results: "1 < 2 < 1" becomes 1 < 1, which
        // is 0.
        while (at < t.Count && t[at] is "==" or "!=" or "<" or ">" or "<=" or ">=")
        {
            string op = t[at++];
            long right = Unary(t, ref at, d, depth);
            value = op switch
            {
                "==" => value == right ? 1 : 0,
                "!=" => value != right ? 1 : 0,
                "<" => value < right ? 1 : 0,
                ">" => value > right ? 1 : 0,
                "<=" => value <= right ? 1 : 0,
                _ => value >= right ? 1 : 0,
            };
        }
        return value;
    }

    private static long Unary(List<string> t, ref int at, IReadOnlyDictionary<string, string> d, int depth)
    {
        if (at >= t.Count)
            throw new FormatException("truncated #if expression");
        string token = t[at++];

        // Recurses so that a chain such as "!!X" nests.
        if (token is "!")
            return Unary(t, ref at, d, depth) == 0 ? 1 : 0;
        if (token is "(")
        {
            long value = Or(t, ref at, d, depth);
            if (at >= t.Count || t[at++] is not ")")
                throw new FormatException("unbalanced #if expression");
            return value;
        }
        if (token is "defined")
        {
            // Accepts both "defined(NAME)" and "defined NAME" and tests only whether the name
            // exists, not its body.
            bool paren = at < t.Count && t[at] is "(";
            if (paren)
                at++;
            if (at >= t.Count)
                throw new FormatException("truncated defined()");
            string name = t[at++];
            if (paren && (at >= t.Count || t[at++] is not ")"))
                throw new FormatException("unbalanced defined()");
            return d.ContainsKey(name) ? 1 : 0;
        }
        // Only decimal integers reach this point; the tokenizer has no other number form.
        if (long.TryParse(token, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long number))
        {
            return number;
        }
        // A name is 0 when it is undefined or has an empty body. Otherwise its body is tokenised
        // and parsed as an expression, following other names through up to nine nested expansions
        // before throwing. RENDERER_MOBILE's body "1" gives 1.
        if (char.IsLetter(token[0]) || token[0] is '_')
        {
            if (d.TryGetValue(token, out string? body) is false || body.Length is 0)
                return 0;
            if (depth > 8)
                throw new FormatException("#if macro recursion");
            int inner = 0;
            var inside = new List<string>();
            foreach (Match part in Regex.Matches(body, @"\s*([A-Za-z_]\w*|\d+|&&|\|\||==|!=|<=|>=|[!<>()])",
                RegexOptions.CultureInvariant))
            {
                inside.Add(part.Groups[1].Value);
            }
            return Or(inside, ref inner, d, depth + 1);
        }
        throw new FormatException("unsupported #if token " + token);
    }

    /// <summary>
    /// Result of Build. Code is the new source and KeptVertex tells whether the vertex function
    /// survives. AlphaTested tells whether the source's fragment reach had a discard or a scissor
    /// or hash write. Cut tells whether the new fragment carries an alpha test, and WritesAlpha
    /// whether it writes ALPHA = 1.0.
    /// </summary>
    internal readonly record struct Built(
        string Code,
        bool KeptVertex,
        bool AlphaTested,
        bool Cut,
        bool WritesAlpha);
}
