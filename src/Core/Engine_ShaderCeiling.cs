using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Models;

namespace Peldelix.Core;

/// <summary>
/// A ceiling imposed after the shaders are ordered, which look like themselves.
/// <c>engine.shaderCeiling</c> picks how much of the game's illumination each
/// place keeps (<see cref="CategoryNames"/>): <c>off</c> draws it as it stands,
/// <c>flat</c> draws it flat — its colour read straight off its shader source
/// with every uniform still what it asks to be, texture maps and fade kept but
/// no light/shade model — and <c>hide</c> takes it from the frame.
///
/// The swap can only happen once every generator's decorating has finished, so
/// the current tree is walked a budget of nodes per frame (<see cref="NodesPerFrame"/>)
/// and walked again every <see cref="FramesBetweenWalks"/> frames — flora
/// generates items between frames, so a later walk picks those up.
/// </summary>
internal sealed class Engine_ShaderCeiling
{
    internal const string Key = "shaderCeiling";

    /// <summary>
    /// Nodes popped per Tick, invalid ones included, so a large tree spreads over frames.
    /// </summary>
    private const int NodesPerFrame = 384;
    /// <summary>
    /// Empty-list frames waited before the tree is walked again.
    /// </summary>
    private const int FramesBetweenWalks = 60;

    /// <summary>
    /// Kept in the order of Category. Every per-category array here, Colours included, is indexed
    /// by (int)Category.
    /// </summary>
    internal static readonly string[] CategoryNames =
        new[] { "props", "trees", "terrain", "entities", "characters", "attachments", "entitylights", "highlight", "entityfeed" };

    /// <summary>
    /// Kept in the order of Mode: the index found in this array is cast straight to Mode.
    /// </summary>
    private static readonly string[] ModeNames = { "off", "flat", "flatcut", "hide", "flatvs", "nodraw" };

    /// <summary>
    /// The lights and markers around entities: <c>hide</c> is their only
    /// reading besides <c>off</c>.
    /// </summary>
    private static readonly Category[] HideOnly =
    {
        Category.EntityLights, Category.Highlight, Category.EntityFeed,
    };

    /// <summary>
    /// <c>hide</c> on these is a switch the game already has, and the switch is
    /// better than removal with it: with it off the game does not do the work
    /// only to have the result thrown away. Restored with the scene's dressing,
    /// same as the hides.
    /// </summary>
    private static readonly Category[] Switches = { Category.Highlight, Category.EntityFeed };

    /// <summary>The colour <c>flat</c> draws each category with.</summary>
    private static readonly (float R, float G, float B)[] Colours =
    {
        (0.62f, 0.52f, 0.42f), // props — sepia
        (0.16f, 0.46f, 0.30f), // trees — dark green
        (0.42f, 0.62f, 0.24f), // terrain — muted green/brown
        (0.80f, 0.26f, 0.62f), // entities — magenta
        (0.26f, 0.62f, 0.80f), // characters
        (0.90f, 0.78f, 0.20f), // attachments
        (1f, 1f, 1f),
        (1f, 1f, 1f),
        (1f, 1f, 1f),
    };

    private readonly Func<Node, IEnumerable<(Node, Category)>> _roots;
    private readonly Func<GeometryInstance3D, bool> _isTree;
    private readonly Func<Node, bool> _isCharacter;
    private readonly Action<Category, bool>? _switches;

    private readonly Mode[] _modes = new Mode[CategoryNames.Length];

    /// <summary>
    /// What a render-mode mode swaps on with; null under every other. A category
    /// cannot be both, so one array carries it rather than a pair per category.
    /// </summary>
    private readonly string[][] _words = new string[CategoryNames.Length][];

    /// <summary>material → (the material's own shader, the category it sits in).</summary>
    private readonly Dictionary<ShaderMaterial, (Shader Original, Category Category)> _swapped = new();

    /// <summary>replacement shader → original shader, so the walk recognises what it set.</summary>
    private readonly Dictionary<Shader, Shader> _originalOf = new();

    /// <summary>(original shader, mode tag) → its replacement; null = not replaceable.</summary>
    private readonly Dictionary<(Shader, string), Shader> _replacements = new();

    /// <summary>Nodes hidden, and whether each was visible.</summary>
    private readonly Dictionary<Node3D, bool> _hidden = new();

    /// <summary>
    /// Geometry taken from the frame, and the layer mask it had. The node stays
    /// in the tree: the layers are what it draws with.
    /// </summary>
    private readonly Dictionary<GeometryInstance3D, uint> _culled = new();

    /// <summary>Switches held down for the scene's length, so restore can put each raised again.</summary>
    private readonly bool[] _switchedOff = new bool[CategoryNames.Length];

    /// <summary>Viewports whose debug draw this turned to unshaded, so the scene gets it back.</summary>
    private readonly Dictionary<Viewport, Viewport.DebugDrawEnum> _debugDraw = new();

    /// <summary>What each category touched, for the report — nodes carrying a swapped material.</summary>
    private readonly HashSet<ulong>[] _nodes = NewSets();

    /// <summary>How many instances those nodes draw — a multimesh is one node and many.</summary>
    private readonly long[] _instances = new long[CategoryNames.Length];

    private readonly int[] _hiddenNodes = new int[CategoryNames.Length];
    private readonly int[] _culledNodes = new int[CategoryNames.Length];

    /// <summary>
    /// Keyed by instance id: materials that are not a ShaderMaterial with a shader, or whose shader
    /// has no replacement.
    /// </summary>
    private readonly HashSet<ulong> _skipped = new();
    /// <summary>
    /// Materials reached from more than one category, by instance id.
    /// </summary>
    private readonly HashSet<ulong> _shared = new();

    /// <summary>Materials drawn on geometry that sits inside a fade band.</summary>
    private readonly HashSet<ShaderMaterial> _banded = new();

    /// <summary>
    /// Null is cached when Inspect throws, so each shader is inspected once.
    /// </summary>
    private readonly Dictionary<Shader, Engine_ShaderCeilingSource.Facts?> _facts = new();

    private readonly List<(Node Node, Category Category, bool Root)> _walk = new();

    private bool _active;
    private int _fallbacks;
    private int _wordsPresent;
    private int _keptVertex, _cut;
    private int _walks;
    private int _idleFrames;

    /// <summary>
    /// <paramref name="isTree"/> tells trees apart from the other props.
    /// <paramref name="isCharacter"/> decides whether a node is a character, as
    /// the game would: under Entities the rest read as attachments.
    /// </summary>
    internal Engine_ShaderCeiling(
        Func<Node, IEnumerable<(Node, Category)>> roots,
        Func<GeometryInstance3D, bool> isTree,
        Func<Node, bool>? isCharacter = null,
        Action<Category, bool>? switches = null)
    {
        _roots = roots;
        _isTree = isTree;
        // Without this test no node below a root becomes a character. Only roots given as
        // characters carry that category, and what sits under them reads as attachments.
        _isCharacter = isCharacter ?? (_ => false);
        _switches = switches;
    }

    internal bool IsActive => _active;

    internal readonly record struct Request(Mode[] Modes, string[][] Words, bool Unshaded);

    internal enum Category
    {
        Props,
        Trees,
        Terrain,
        Entities,
        Characters,
        Attachments,
        EntityLights,
        Highlight,
        EntityFeed,
    }

    internal enum Mode { Off, Flat, FlatCut, Hide, FlatVs, NoDraw, RenderModes }

    /// <summary><c>null</c> when the request says nothing — the game's own shaders stand.</summary>
    internal static Request? Parse(JsonElement request)
    {
        if (request.ValueKind != JsonValueKind.Object
            || !request.TryGetProperty(Key, out JsonElement value))
        {
            return null;
        }

        var modes = new Mode[CategoryNames.Length];
        var words = new string[CategoryNames.Length][];
        var named = new bool[CategoryNames.Length];
        var unshaded = false;

        if (value.ValueKind == JsonValueKind.String)
        {
            ReadAll(value, modes, words, ref unshaded);
            Settle(modes, words, named);
            return new Request(modes, words, unshaded);
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException($"{Key} must be a mode string or an object of categories.");
        }

        if (value.TryGetProperty("all", out JsonElement all))
        {
            ReadAll(all, modes, words, ref unshaded);
        }

        foreach (JsonProperty property in value.EnumerateObject())
        {
            if (property.Name == "all")
            {
                continue;
            }

            int index = Array.IndexOf(CategoryNames, property.Name);
            if (index < 0)
            {
                throw new JsonException(
                    $"{Key}: unknown category '{property.Name}' ({string.Join(", ", CategoryNames)}, all).");
            }

            modes[index] = ModeOf(property.Value, out words[index]);
            named[index] = true;
        }

        Settle(modes, words, named);
        return new Request(modes, words, unshaded);
    }

    /// <summary>
    /// Order matters here. Characters are settled before attachments, so {"entities":"flat"} alone
    /// makes both flat. The entity-light rule and both loops then read the settled modes.
    /// </summary>
    private static void Settle(Mode[] modes, string[][] words, bool[] named)
    {
        // Unless named, characters follow entities and attachments follow
        // characters.
        if (!named[(int)Category.Characters])
        {
            modes[(int)Category.Characters] = modes[(int)Category.Entities];
            words[(int)Category.Characters] = words[(int)Category.Entities];
        }

        if (!named[(int)Category.Attachments])
        {
            modes[(int)Category.Attachments] = modes[(int)Category.Characters];
            words[(int)Category.Attachments] = words[(int)Category.Characters];
        }

        // With entities and characters both hidden, their lights go too unless
        // named.
        if (!named[(int)Category.EntityLights]
            && modes[(int)Category.Entities] == Mode.Hide
            && modes[(int)Category.Characters] == Mode.Hide)
        {
            modes[(int)Category.EntityLights] = Mode.Hide;
        }

        // A switch stays as the game has it unless named.
        foreach (Category c in Switches)
        {
            // This runs before the HideOnly loop, so "all":"flat" and "all":"hide" both leave
            // highlight and entityfeed off, with no error. Only naming them hides them.
            if (!named[(int)c])
            {
                modes[(int)c] = Mode.Off;
                words[(int)c] = null!;
            }
        }

        // Hide is the only reading their draw has besides off: named otherwise
        // is an error, taken over from "all" it falls back to off.
        foreach (Category c in HideOnly)
        {
            int index = (int)c;
            Mode mode = modes[index];
            if (mode == Mode.Off || mode == Mode.Hide)
            {
                words[index] = null!;
                continue;
            }

            // A mode taken over from "all", such as flat, falls back to off here;
            // {"entitylights":"flat"} throws instead.
            if (named[index])
            {
                throw new JsonException(
                    $"{Key}: {CategoryNames[index]} is off or hide.");
            }

            modes[index] = Mode.Off;
            words[index] = null!;
        }
    }

    private static void ReadAll(JsonElement value, Mode[] modes, string[][] words, ref bool unshaded)
    {
        // "unshaded" is a flag of its own and leaves the modes as they are.
        if (value.ValueKind == JsonValueKind.String && value.GetString() == "unshaded")
        {
            unshaded = true;
            return;
        }

        // ModeOf runs once, so every category holds the same words array.
        Array.Fill(modes, ModeOf(value, out string[]? every));
        Array.Fill(words, every!);
    }

    private static Mode ModeOf(JsonElement value, out string[]? words)
    {
        words = null;
        var name = value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        // "+shadows_disabled" is a mode: the words follow the plus sign.
        if (name is { Length: > 1 } && name[0] == '+')
        {
            var list = new List<string>();
            foreach (string part in name[1..].Split(','))
            {
                string word = part.Trim();
                // An empty part, as from a trailing comma, fails the pattern and throws. Repeated
                // words are dropped and the first order is kept.
                if (!Regex.IsMatch(word, @"^(?:[a-z][a-z0-9_]*|define:[A-Za-z_][A-Za-z0-9_]*)$"))
                {
                    throw new JsonException(
                        $"{Key}: '{word}' is neither a render-mode word nor define:NAME " +
                        $"(\"+shadows_disabled,define:FABLE_SOLID\").");
                }

                if (!list.Contains(word))
                {
                    list.Add(word);
                }
            }

            words = list.ToArray();
            return Mode.RenderModes;
        }

        // The cast relies on ModeNames following the Mode enum's order. RenderModes has no name
        // and is reached only through "+".
        int index = name == null ? -1 : Array.IndexOf(ModeNames, name);
        if (index < 0)
        {
            throw new JsonException(
                $"{Key}: a mode is one of off, flat, flatcut, flatvs, hide, nodraw, +word[,word] " +
                "(and \"all\":\"unshaded\").");
        }

        return (Mode)index;
    }

    private string ModeName(int category) =>
        _modes[category] == Mode.RenderModes
            ? "+" + string.Join(",", _words[category] ?? Array.Empty<string>())
            : ModeNames[(int)_modes[category]];

    internal void Apply(Request request, Node root, IEnumerable<Viewport> viewports)
    {
        // Restore runs while _modes still holds the previous request, and its copy walk runs only
        // when that request swapped shaders, so the new modes must be copied in after it, not
        // before.
        Restore(root);

        Array.Copy(request.Modes, _modes, _modes.Length);
        Array.Copy(request.Words, _words, _words.Length);

        if (request.Unshaded)
        {
            foreach (Viewport viewport in viewports)
            {
                // A viewport listed twice keeps the value it had first.
                if (GodotObject.IsInstanceValid(viewport) && !_debugDraw.ContainsKey(viewport))
                {
                    _debugDraw[viewport] = viewport.DebugDraw;
                    viewport.DebugDraw = Viewport.DebugDrawEnum.Unshaded;
                }
            }
        }

        // "unshaded" alone leaves this false: the debug draw changes, but Tick never walks.
        _active = Array.Exists(_modes, mode => mode != Mode.Off);

        if (_active)
        {
            Queue(root);
            // The first walk has no budget, so everything present now is handled before Apply
            // returns.
            Walk(int.MaxValue);
            _walks = 1;
            SwitchOff();
        }
    }

    /// <summary>
    /// The hidden switches go down on every walk; each is counted once and
    /// held for the scene's length — restore puts every one raised.
    /// </summary>
    private void SwitchOff()
    {
        if (_switches == null)
        {
            return;
        }

        foreach (Category c in Switches)
        {
            int index = (int)c;
            if (_modes[index] != Mode.Hide)
            {
                continue;
            }

            // Called on every walk, since the game may raise the switch again. It counts in the
            // report only the first time.
            _switches(c, false);
            if (!_switchedOff[index])
            {
                _switchedOff[index] = true;
                _hiddenNodes[index]++;
            }
        }
    }

    /// <summary>Per frame: finish the walk in hand, then rewalk once in a while so late dressing is caught too.</summary>
    internal void Tick(Node root)
    {
        if (!_active)
        {
            return;
        }

        // Idle frames are counted only once the list is empty. After 60 of them, the tree is
        // queued afresh and the first budget is walked in the same frame.
        if (_walk.Count == 0)
        {
            if (++_idleFrames < FramesBetweenWalks)
            {
                return;
            }

            _idleFrames = 0;
            Queue(root);
            _walks++;
            SwitchOff();
        }

        Walk(NodesPerFrame);
    }

    internal Dictionary<string, object> Describe()
    {
        var modes = new Dictionary<string, object>();
        var swapped = new Dictionary<string, object>();
        var materials = new int[CategoryNames.Length];
        var discards = new int[CategoryNames.Length];
        var scissors = new int[CategoryNames.Length];

        foreach ((ShaderMaterial material, (Shader original, Category category)) in _swapped)
        {
            if (!GodotObject.IsInstanceValid(material))
            {
                continue;
            }

            // Materials that discard, and of those the ones whose scissor is off
            // outside a fade band.
            if (FactsOf(original) is { } facts && facts.Discards)
            {
                discards[(int)category]++;
                // A missing or non-bool value counts as scissor off.
                Variant now = material.GetShaderParameter("alpha_scissor_on");
                if (facts.ScissorGate
                    && !(now.VariantType == Variant.Type.Bool && now.AsBool())
                    && !_banded.Contains(material))
                {
                    scissors[(int)category]++;
                }
            }
        }

        // Counted over every entry, including materials since freed, which the loop above skips.
        foreach ((_, Category category) in _swapped.Values)
        {
            materials[(int)category]++;
        }

        for (int i = 0; i < CategoryNames.Length; i++)
        {
            modes[CategoryNames[i]] = ModeName(i);
            swapped[CategoryNames[i]] = new Dictionary<string, object>
            {
                ["materials"] = materials[i],
                ["nodes"] = _nodes[i].Count,
                ["instances"] = _instances[i],
                ["hidden"] = _hiddenNodes[i],
                ["noDraw"] = _culledNodes[i],
                ["discardMaterials"] = discards[i],
                ["solidCandidates"] = scissors[i],
            };
        }

        return new Dictionary<string, object>
        {
            ["modes"] = modes,
            ["unshaded"] = _debugDraw.Count != 0,
            ["swapped"] = swapped,
            ["replacementShaders"] = _originalOf.Count,
            // How the flat replacements were built.
            ["replacementsKeepingVertex"] = _keptVertex,
            ["replacementsCut"] = _cut,
            ["replacementFallbacks"] = _fallbacks,
            // render-mode modes that kept what the scene's own shader says,
            // because its source states the word already
            ["renderModesAlreadyStated"] = _wordsPresent,
            ["skippedMaterials"] = _skipped.Count,
            ["sharedMaterials"] = _shared.Count,
            ["walks"] = _walks,
        };
    }

    private void Queue(Node root)
    {
        // Clearing drops whatever was still pending. Tick queues only once the list is empty.
        _walk.Clear();
        foreach ((Node node, Category category) in _roots(root))
        {
            _walk.Add((node, category, true));
        }
    }

    private void Walk(int budget)
    {
        // Depth-first from the end of the list. Invalid nodes still use up budget, and children
        // are pushed only when Visit returns true.
        while (_walk.Count > 0 && budget-- > 0)
        {
            (Node node, Category category, bool root) = _walk[^1];
            _walk.RemoveAt(_walk.Count - 1);

            if (!GodotObject.IsInstanceValid(node))
            {
                continue;
            }

            // Below a root, a character takes the characters category, and what
            // sits under a character that is not one itself is an attachment.
            if (!root)
            {
                // A character found under an attachment turns its branch back to characters.
                if (category == Category.Entities || category == Category.Attachments)
                {
                    if (_isCharacter(node))
                    {
                        category = Category.Characters;
                    }
                }
                else if (category == Category.Characters && !_isCharacter(node))
                {
                    category = Category.Attachments;
                }
            }

            if (Visit(node, category, root))
            {
                foreach (Node child in node.GetChildren())
                {
                    _walk.Add((child, category, false));
                }
            }
        }
    }

    private bool Visit(Node node, Category category, bool root)
    {
        // A whole root is hidden only when every category found beneath it hides too. Trees are
        // picked out of props per geometry, and characters and entity lights out of entities, so
        // hiding the root alone would take them along under another mode. Returning false stops
        // the walk below.
        if (root && node is Node3D branch
            && (category == Category.Props
                ? _modes[(int)Category.Props] == Mode.Hide && _modes[(int)Category.Trees] == Mode.Hide
                : category == Category.Entities
                    ? _modes[(int)Category.Entities] == Mode.Hide
                      && _modes[(int)Category.Characters] == Mode.Hide
                      && _modes[(int)Category.EntityLights] == Mode.Hide
                    : _modes[(int)category] == Mode.Hide))
        {
            Hide(branch, category);
            return false;
        }

        // A character found on the way down takes its own hide, and nothing
        // below it is walked.
        if (category == Category.Characters
            && _modes[(int)category] == Mode.Hide
            && node is Node3D character && _isCharacter(node))
        {
            Hide(character, category);
            return false;
        }

        // Lights under entities follow the entitylights mode.
        if (node is VisualInstance3D light && node is not GeometryInstance3D
            && (category == Category.Entities || category == Category.Characters
                || category == Category.Attachments)
            && _modes[(int)Category.EntityLights] == Mode.Hide)
        {
            Hide(light, Category.EntityLights);
        }

        if (node is not GeometryInstance3D geometry)
        {
            return true;
        }

        if (category == Category.Props && _isTree(geometry))
        {
            category = Category.Trees;
        }

        switch (_modes[(int)category])
        {
            case Mode.Flat:
            case Mode.FlatCut:
            case Mode.FlatVs:
            case Mode.RenderModes:
                Swap(geometry, category);
                break;
            case Mode.Hide:
                Hide(geometry, category);
                break;
            case Mode.NoDraw:
                Cull(geometry, category);
                break;
        }

        return true;
    }

    /// <summary>
    /// Leaves the node visible, and takes it from every render layer.
    /// </summary>
    private void Cull(GeometryInstance3D geometry, Category category)
    {
        // A mask of 0 is never stored. Restore can therefore tell a node still taken (layers 0)
        // from one the game has given new layers since. Re-culling such a node records its new
        // mask.
        uint layers = geometry.Layers;
        if (layers == 0)
        {
            return;
        }

        if (!_culled.ContainsKey(geometry))
        {
            _culledNodes[(int)category]++;
        }

        _culled[geometry] = layers;
        geometry.Layers = 0;
    }

    private void Hide(Node3D node, Category category)
    {
        // A node that is already invisible is not recorded, so restore never shows what the game
        // itself had hidden.
        if (!node.Visible)
        {
            return;
        }

        if (_hidden.TryAdd(node, true))
        {
            _hiddenNodes[(int)category]++;
        }

        node.Visible = false;
    }

    private void Swap(GeometryInstance3D geometry, Category category)
    {
        bool any = false;

        // Whether the instance sits inside the game's fade band.
        bool banded = HasFadeBand(geometry);

        // The override replaces every surface, so surfaces are read only without one, and a
        // surface override wins over the mesh's own material. The overlay is swapped in either
        // case.
        Material? own = geometry.MaterialOverride;
        if (own != null)
        {
            any |= SwapChain(own, category, banded);
        }
        else if (geometry is MeshInstance3D mesh && mesh.Mesh is { } primitive)
        {
            for (int surface = 0; surface < primitive.GetSurfaceCount(); surface++)
            {
                Material? material = mesh.GetSurfaceOverrideMaterial(surface) ?? primitive.SurfaceGetMaterial(surface);
                if (material != null)
                {
                    any |= SwapChain(material, category, banded);
                }
            }
        }
        else if (geometry is MultiMeshInstance3D flock && flock.Multimesh?.Mesh is { } primitives)
        {
            for (int surface = 0; surface < primitives.GetSurfaceCount(); surface++)
            {
                Material? material = primitives.SurfaceGetMaterial(surface);
                if (material != null)
                {
                    any |= SwapChain(material, category, banded);
                }
            }
        }

        Material? overlay = geometry.MaterialOverlay;
        if (overlay != null)
        {
            any |= SwapChain(overlay, category, banded);
        }

        if (any && _nodes[(int)category].Add(geometry.GetInstanceId()))
        {
            // A visible count of -1 means every instance is drawn. Each node adds its count once,
            // keyed by instance id.
            _instances[(int)category] += geometry is MultiMeshInstance3D { Multimesh: { } flock }
                ? flock.VisibleInstanceCount >= 0 ? flock.VisibleInstanceCount : flock.InstanceCount
                : 1;
        }
    }

    private bool SwapChain(Material first, Category category, bool banded)
    {
        bool any = false;
        int depth = 0;
        // The next-pass chain is followed for at most 8 materials, so a chain that loops back on
        // itself still ends.
        for (Material? material = first; material != null && depth++ < 8; material = material.NextPass)
        {
            if (material is not ShaderMaterial shaderMaterial || shaderMaterial.Shader is not { } source)
            {
                _skipped.Add(material.GetInstanceId());
                continue;
            }

            if (banded)
            {
                _banded.Add(shaderMaterial);
            }

            // A material reached again stays as swapped. Reached from another category, it keeps
            // the first category's shader and is counted as shared.
            if (_swapped.TryGetValue(shaderMaterial, out (Shader Original, Category Category) swap))
            {
                if (swap.Category != category)
                {
                    _shared.Add(shaderMaterial.GetInstanceId());
                }

                any = true;
                continue;
            }

            // A material copied from a swapped one already carries a replacement shader; mapping
            // it back to the original keeps a replacement from being built on a replacement.
            Shader original = _originalOf.TryGetValue(source, out Shader? of) ? of : source;
            Shader? flat = Replacement(original, category);
            if (flat == null)
            {
                // For render modes, null can also mean the source already states every word. That
                // is counted in the report, not as skipped.
                if (_modes[(int)category] != Mode.RenderModes)
                {
                    _skipped.Add(shaderMaterial.GetInstanceId());
                }

                // A render-mode material stating the word already owes the word
                // nothing - the report carries it instead.
                continue;
            }

            _swapped[shaderMaterial] = (original, category);
            shaderMaterial.Shader = flat;
            any = true;
        }

        return any;
    }

    private Shader? Replacement(Shader original, Category category)
    {
        Mode mode = _modes[(int)category];
        bool vs = mode == Mode.FlatVs;
        bool cut = mode == Mode.FlatCut || mode == Mode.FlatVs;
        // A flat replacement depends on the category, since each has its own colour, so its tag
        // names both mode and category. A render-mode replacement depends only on its words, so
        // categories with the same list share it.
        string tag = mode == Mode.RenderModes
            ? ModeName((int)category)
            : ModeNames[(int)mode] + ":" + CategoryNames[(int)category];
        if (_replacements.TryGetValue((original, tag), out Shader? known))
        {
            return known;
        }

        string source = original.Code ?? string.Empty;
        if (!Engine_ShaderCeilingSource.IsSpatial(source))
        {
            // Cached as null so a non-spatial shader is checked once per tag.
            _replacements[(original, tag)] = null!;
            return null;
        }

        if (mode == Mode.RenderModes)
        {
            Shader? words = WithRenderModes(original, source, _words[(int)category] ?? Array.Empty<string>());
            // Null is cached too, so a render-mode build that failed, or whose words were already
            // stated, is not retried under the same tag.
            _replacements[(original, tag)] = words!;
            return words;
        }

        // When the build fails the plain flat source stands in, never the lit
        // image; the reason is printed below.
        (float, float, float) colour = Colours[(int)category];
        string? why = null;
        Engine_ShaderCeilingSource.Built? built = null;
        try
        {
            built = Engine_ShaderCeilingSource.Build(
                source, original.ResourcePath ?? string.Empty, ReadInclude, cut, colour,
                CurrentRenderer(), vs);
        }
        catch (Exception ex)
        {
            why = ex.Message;
        }

        var flat = new Shader { Code = built?.Code ?? Engine_ShaderCeilingSource.Plain(source, colour) };
        // A matching uniform count is taken as proof that the source compiled. A built source
        // whose count differs from the original's is dropped, and Plain's source draws instead.
        if (built != null && flat.GetShaderUniformList().Count != original.GetShaderUniformList().Count)
        {
            why = "the cut-down source did not compile (SHADER ERROR above)";
            built = null;
            flat.Code = Engine_ShaderCeilingSource.Plain(source, colour);
        }

        if (built != null)
        {
            _keptVertex += built.Value.KeptVertex ? 1 : 0;
            _cut += built.Value.Cut ? 1 : 0;
        }
        else
        {
            _fallbacks++;
            GD.Print($"[shaderCeiling] {original.ResourcePath}: drawn plain ({why ?? "unresolved"})");
        }

        _originalOf[flat] = original;
        _replacements[(original, tag)] = flat;
        // Registered in _originalOf even for the plain fallback, so restore and later walks
        // recognise it.
        return flat;
    }

    /// <summary>
    /// The scene's own shader, with the render-mode words added where its
    /// <c>render_mode</c> lacks them. <c>null</c> when it keeps what it has: the
    /// source already states every word, or the words stop it compiling — the
    /// failure is named, and the scene's shader is what draws.
    /// </summary>
    private Shader? WithRenderModes(Shader original, string source, string[] words)
    {
        string? code;
        try
        {
            code = Engine_ShaderCeilingSource.WithRenderModes(source,
                original.ResourcePath ?? string.Empty, ReadInclude, words, CurrentRenderer());
        }
        catch (Exception ex)
        {
            _fallbacks++;
            GD.Print($"[shaderCeiling] {original.ResourcePath}: keeps its own shader ({ex.Message})");
            return null;
        }

        if (code == null)
        {
            _wordsPresent++;
            return null;
        }

        var flat = new Shader { Code = code };
        int kept = flat.GetShaderUniformList().Count;
        int wanted = original.GetShaderUniformList().Count;

        // A define may drop uniforms, so with one only a shader left with no
        // uniforms at all counts as not compiled.
        bool defines = Array.Exists(words, w => w.StartsWith("define:", StringComparison.Ordinal));
        // With a define, uniforms may go: 3 of 5 kept counts as compiled, 0 of 5 does not, and 0
        // of 0 does. Without one, the counts must match exactly.
        bool compiled = defines ? kept != 0 || wanted == 0 : kept == wanted;
        if (!compiled)
        {
            _fallbacks++;
            GD.Print($"[shaderCeiling] {original.ResourcePath}: keeps its own shader " +
                     $"(+{string.Join(",", words)} did not compile, SHADER ERROR above)");
            return null;
        }

        // Not cached here: the caller stores it under its tag.
        _originalOf[flat] = original;
        return flat;
    }

    private Engine_ShaderCeilingSource.Facts? FactsOf(Shader original)
    {
        if (!_facts.TryGetValue(original, out Engine_ShaderCeilingSource.Facts? facts))
        {
            try
            {
                facts = Engine_ShaderCeilingSource.Inspect(
                    original.Code ?? string.Empty, original.ResourcePath ?? string.Empty,
                    ReadInclude, CurrentRenderer());
            }
            catch (Exception)
            {
                facts = null;
            }

            _facts[original] = facts;
        }

        return facts;
    }

    /// <summary>Whether the instance sits inside the game's fade band, by its fade uniforms.</summary>
    private static bool HasFadeBand(GeometryInstance3D geometry)
    {
        // Banded means the tree fade's X is above 0, or the props fade alpha is below 0.999.
        Variant tree = geometry.GetInstanceShaderParameter("xr_tree_fade_out");
        Variant props = geometry.GetInstanceShaderParameter("xr_fade_alpha");
        return (tree.VariantType == Variant.Type.Vector4 && tree.AsVector4().X > 0f)
               || (props.VariantType == Variant.Type.Float && props.AsSingle() < 0.999f);
    }

    /// <summary>Shader includes, through the resource cache.</summary>
    private static string? ReadInclude(string path) =>
        ResourceLoader.Exists(path)
            ? ResourceLoader.Load<ShaderInclude>(path, null, ResourceLoader.CacheMode.Reuse)?.Code
            : null;

    private static int CurrentRenderer()
    {
        string method = RenderingServer.GetCurrentRenderingMethod();
        // forward_plus gives 2, mobile gives 1, and any other method gives 0.
        return method switch { "forward_plus" => 2, "mobile" => 1, _ => 0 };
    }

    /// <summary>Back onto every material a swap may have touched, then all bookkeeping cleared.</summary>
    private void Restore(Node root)
    {
        // Only a material still carrying a replacement is put back. One the game has given another
        // shader since keeps that shader.
        foreach ((ShaderMaterial material, (Shader original, _)) in _swapped)
        {
            if (GodotObject.IsInstanceValid(material)
                && material.Shader is { } current && _originalOf.ContainsKey(current))
            {
                material.Shader = original;
            }
        }

        _swapped.Clear();

        // Copies made of swapped materials still carry a replacement shader:
        // walk the tree to put them back.
        if (_originalOf.Count != 0 && Array.Exists(_modes,
                m => m is Mode.Flat or Mode.FlatCut or Mode.FlatVs or Mode.RenderModes))
        {
            Queue(root);
            while (_walk.Count > 0)
            {
                Node node = _walk[^1].Node;
                _walk.RemoveAt(_walk.Count - 1);
                if (!GodotObject.IsInstanceValid(node)) continue;

                if (node is GeometryInstance3D geometry)
                {
                    RestoreCopies(geometry);
                }

                foreach (Node child in node.GetChildren())
                {
                    // The category plays no part in this walk; every node's materials are checked.
                    _walk.Add((child, Category.Props, false));
                }
            }
        }

        foreach ((Node3D node, bool visible) in _hidden)
        {
            if (GodotObject.IsInstanceValid(node) && !node.Visible)
            {
                // What hide restores: the load's own visibility.
                node.Visible = visible;
            }
        }

        _hidden.Clear();

        foreach ((GeometryInstance3D geometry, uint layers) in _culled)
        {
            // Layers are put back only while the node still has none, so a mask the game set since
            // stands.
            if (GodotObject.IsInstanceValid(geometry) && geometry.Layers == 0)
            {
                geometry.Layers = layers;
            }
        }

        _culled.Clear();

        // Only the switches this turned off are raised again.
        for (int i = 0; i < _switchedOff.Length; i++)
        {
            if (_switchedOff[i])
            {
                _switches?.Invoke((Category)i, true);
                _switchedOff[i] = false;
            }
        }

        foreach ((Viewport viewport, Viewport.DebugDrawEnum previous) in _debugDraw)
        {
            // Put back only while still unshaded, so a debug draw set since stands.
            if (GodotObject.IsInstanceValid(viewport) && viewport.DebugDraw == Viewport.DebugDrawEnum.Unshaded)
            {
                viewport.DebugDraw = previous;
            }
        }

        _debugDraw.Clear();

        // Replacements, shader facts and the build counters survive a restore. A later Apply
        // reuses those replacements, and the report's build counts keep adding up.
        Array.Fill(_modes, Mode.Off);
        Array.Fill(_words, null!);
        foreach (HashSet<ulong> set in _nodes)
        {
            set.Clear();
        }

        Array.Clear(_instances);
        Array.Clear(_hiddenNodes);
        Array.Clear(_culledNodes);
        _skipped.Clear();
        _shared.Clear();
        _banded.Clear();
        _walk.Clear();
        _walks = 0;
        _idleFrames = 0;
    }

    /// <summary>
    /// The game may duplicate a swapped material per instance; the copy keeps
    /// the replacement shader, and the walk swaps originals alone, so it is put
    /// back here too.
    /// </summary>
    private void RestoreCopies(GeometryInstance3D geometry)
    {
        Restore(geometry.MaterialOverride);
        Restore(geometry.MaterialOverlay);
        if (geometry is MeshInstance3D mesh && mesh.Mesh is { } primitive)
        {
            for (int surface = 0; surface < primitive.GetSurfaceCount(); surface++)
            {
                Restore(mesh.GetSurfaceOverrideMaterial(surface));
                Restore(primitive.SurfaceGetMaterial(surface));
            }
        }
        else if (geometry is MultiMeshInstance3D flock && flock.Multimesh?.Mesh is { } primitives)
        {
            for (int surface = 0; surface < primitives.GetSurfaceCount(); surface++)
            {
                Restore(primitives.SurfaceGetMaterial(surface));
            }
        }
    }

    private static HashSet<ulong>[] NewSets()
    {
        var sets = new HashSet<ulong>[CategoryNames.Length];
        for (int i = 0; i < sets.Length; i++)
        {
            sets[i] = [];
        }

        return sets;
    }

    /// <summary>
    /// Same 8-material cap as SwapChain. Any shader found in _originalOf goes back to its original.
    /// </summary>
    private void Restore(Material? first)
    {
        int depth = 0;
        for (Material? material = first; material != null && depth++ < 8; material = material.NextPass)
        {
            if (material is ShaderMaterial shaderMaterial
                && shaderMaterial.Shader is { } current
                && _originalOf.TryGetValue(current, out Shader? original))
            {
                shaderMaterial.Shader = original;
            }
        }
    }
}
