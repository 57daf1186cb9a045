using System.Buffers;
using System.Diagnostics;
using Godot;
using Peldelix.Textures;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames;

/// One pub game as an authored scene: the player art is a tree of SwfScene
/// nodes, library templates are indexed by name and by character id, and each
/// library timeline is shared by every placement of its sprite. Advance() runs
/// once a frame: the prompt faces are refreshed, then every awake clip ticks
/// once.
public sealed class SwfSceneUi
{
    /// <summary>
    /// One clip per node: Wrap hands back the clip already stored here, so a node is never wrapped
    /// twice.
    /// </summary>
    private readonly Dictionary<Node2D, SwfSceneClip> _clips = [];
    /// Library templates keyed by character id.
    private readonly Dictionary<int, Node2D> _templatesById = [];
    /// Same templates keyed by node name, compared ordinally.
    private readonly Dictionary<string, Node2D> _templatesByName = new(StringComparer.Ordinal);
    /// Every library timeline on this mount, keyed by the movie clip's character
    /// id: placements that share one sprite share its table.
    private readonly Dictionary<int, SharedTimeline> _timelines = [];
    /// The clips that are awake, ticked by Advance.
    private readonly HashSet<SwfSceneClip> _ticking = [];
    /// <summary>
    /// A reused list, so Advance can snapshot the awake set without allocating each frame.
    /// </summary>
    private readonly List<SwfSceneClip> _tickScratch = [];
    /// Parked copies per template, handed back out by TakeSpare instead of
    /// making a new copy.
    private readonly Dictionary<Node2D, Stack<Node2D>> _spares = [];
    /// Whether a template's copies may be parked, answered once per template.
    private readonly Dictionary<Node2D, bool> _spareTemplates = [];
    /// StringName for a clip instance's node, one per instance name.
    private readonly Dictionary<string, StringName> _nodeNames = new(StringComparer.Ordinal);
    /// One entry per template: whether its subtree holds a timeline to wake
    /// or a prompt to track.
    private readonly Dictionary<Node2D, (bool Timeline, bool Prompt)> _attachWalks = [];

    /// The pub games' packed scenes are project content.
    public const string ScenesFolder = "res://levels/pubgames";
    public static string ScenePathFor(string game) => $"{ScenesFolder}/{game}.tscn";

    private SwfSceneUi(string game, Node2D node)
    {
        GameName = game;
        ScenePath = ScenePathFor(game);
        Node = node;
        // Defaults of 640 by 480 at 24 fps apply when the scene carries no stage meta.
        StageSize = new Vector2(
            node.HasMeta("swf_stage_width") ? (float)node.GetMeta("swf_stage_width") : 640f,
            node.HasMeta("swf_stage_height") ? (float)node.GetMeta("swf_stage_height") : 480f);
        FrameRate = node.HasMeta("swf_frame_rate") ? (float)node.GetMeta("swf_frame_rate") : 24f;

        var library = node.GetNodeOrNull<Node2D>("library");
        if (library != null)
        {
            foreach (var child in library.GetChildren())
            {
                if (child is not Node2D template) continue;
                // A name index entry is overwritten by a later template, while the id index keeps
                // the first template with that character id.
                _templatesByName[template.Name] = template;
                if (template.HasMeta(SwfSceneMeta.Character))
                    _templatesById.TryAdd((int)template.GetMeta(SwfSceneMeta.Character), template);
            }
        }
        // PromptFaces reads _timelines, so lifting has to come before the prompts are built.
        if (library != null)
            LiftTimelines(library);
        // The root is wrapped first, at depth 0 with no parent; WakeTimelines skips nodes already
        // in _clips, so it is not wrapped again.
        Root = Wrap(node, null, node.Name, 0);
        // Every stage node that carries a timeline is wrapped here, whether or
        // not its template was ever used; the library itself is skipped.
        WakeTimelines(node, library);
        _prompts = new SwfScenePrompts(PromptFaces(node, library));
        _prompts.Track(node, library);
    }

    internal static SwfSceneUi FromStage(string game, Node2D node) => new(game, node);

    public Node2D Node { get; }
    public SwfSceneClip Root { get; }
    public Vector2 StageSize { get; }
    public float FrameRate { get; }
    public string GameName { get; }
    public string ScenePath { get; }

    /// The game's committed scene, rebuilt from the mount when it is missing or
    /// was built from other content.
    /// Null where the mount holds no such game.
    public static SwfSceneUi Load(string game)
    {
        var key = Engine_SwfAssets.SceneKey(game);
        // Load has returned before this when the key is empty, so a scene without swf_build can
        // never match it.
        if (key.Length == 0) { GD.PushWarning($"[pubgame] {game} is not in the mount"); return null; }

        var scenePath = ScenePathFor(game);
        // A committed scene is used only when its swf_build meta equals the mount's key.
        var node = LoadProjectScene(scenePath, key);
        if (node == null)
        {
            // The rebuild path: no committed scene, or this mount holds a movie
            // the commit was not built from.
            var packed = Engine_SwfAssets.BuildScene(game);
            if (packed == null) { GD.PushWarning($"[pubgame] {game}: the scene did not build"); return null; }
            // The file is written before the instance is made; the PackedScene is disposed once
            // instantiated.
            WriteProjectScene(packed, scenePath);
            node = packed.Instantiate<Node2D>();
            packed.Dispose();
        }
        // Caches are saved on both paths, reused or rebuilt.
        Engine_SwfAssets.SaveCaches(game);
        return new SwfSceneUi(game, node);
    }

    private static Node2D LoadProjectScene(string scenePath, string key)
    {
        if (!Godot.FileAccess.FileExists(scenePath)) return null;
        var sw = Stopwatch.StartNew();
        // CacheMode.Replace: the committed file is read again rather than a
        // cached copy handed back.
        var packed = ResourceLoader.Load<PackedScene>(scenePath, "PackedScene", ResourceLoader.CacheMode.Replace);
        if (packed == null) { GD.PushWarning($"[pubgame] {scenePath} did not load; rebuilding from the mount"); return null; }
        // The two timings split the file read from the instantiate.
        var loadMs = sw.Elapsed.TotalMilliseconds;
        var node = packed.Instantiate<Node2D>();
        packed.Dispose();
        GD.Print($"[pubgame] {scenePath}: read {loadMs:0} ms, instantiate {sw.Elapsed.TotalMilliseconds - loadMs:0} ms");
        var built = node.HasMeta("swf_build") ? node.GetMeta("swf_build").AsString() : string.Empty;
        if (built == key) return node;
        GD.Print($"[pubgame] {scenePath} was built from '{built}', the mount holds '{key}'; rebuilding");
        // Free, not QueueFree: the node was never added to the tree, so it goes at once.
        node.Free();
        return null;
    }

    private static void WriteProjectScene(PackedScene scene, string scenePath)
    {
        // A released build has no source tree to write into, and nothing reads
        // the file it would write.
        if (!OS.HasFeature("editor")) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProjectSettings.GlobalizePath(scenePath))!);
            var error = ResourceSaver.Save(scene, scenePath);
            if (error == Error.Ok) GD.Print($"[pubgame] wrote {scenePath}");
            else GD.PushWarning($"[pubgame] {scenePath}: not written ({error})");
        }
        catch (Exception ex) { GD.PushWarning($"[pubgame] {scenePath}: {ex.Message}"); }
    }

    internal bool Released { get; private set; }

    /// The predelete notification of the game's scene node: the parked spares
    /// are freed, and with the release option the whole game is released.
    public void ReleaseOnPredelete(int what)
    {
        if (what != GodotObject.NotificationPredelete) return;
        FreeSpares();
        // Without the release option only the spares go, and the clips stay.
        if (Engine_TexSettings.PubGameReleaseOnClose) Release();
    }

    /// The game closed: everything it opened is let go - every loaded clip's
    /// timeline, the lookups, the prompts and the parked spare copies. A
    /// released game never ticks again.
    public void Release()
    {
        // Release runs once; a second call and every later Advance do nothing.
        if (Released) return;
        Released = true;
        _ticking.Clear();
        _tickScratch.Clear();
        // Each clip lets go of its timeline before the map that holds it is cleared.
        foreach (var clip in _clips.Values) clip.ReleaseTimeline();
        _clips.Clear();
        _timelines.Clear();
        _templatesById.Clear();
        _templatesByName.Clear();
        _attachWalks.Clear();
        _nodeNames.Clear();
        _prompts.Clear();
        FreeSpares();
    }

    /// One renderer frame: the prompts first, then every awake clip once.
    public void Advance(double deltaSeconds)
    {
        if (Released) return;
        _prompts.Refresh();
        // Prompts refresh even when no clip is awake.
        if (_ticking.Count == 0) return;
        // A tick can change the awake set - advance a snapshot.
        _tickScratch.Clear();
        _tickScratch.AddRange(_ticking);
        foreach (var clip in _tickScratch)
            clip.Tick(deltaSeconds);
    }

    /// Each library timeline moves off its template into one shared timeline -
    /// the SwfScene that stays under the library is the structure catalog alone.
    private void LiftTimelines(Node node)
    {
        // Children are lifted first; for a character id the first node reached keeps its table,
        // and later ones with that id only lose their meta.
        foreach (var child in node.GetChildren()) LiftTimelines(child);
        if (!node.HasMeta(SwfSceneMeta.Character) || !node.HasMeta(SwfSceneMeta.Timeline)) return;
        var characterId = (int)node.GetMeta(SwfSceneMeta.Character);
        if (!_timelines.ContainsKey(characterId))
            _timelines[characterId] = new SharedTimeline(
                TableOf(node),
                node.HasMeta(SwfSceneMeta.Stops) ? node.GetMeta(SwfSceneMeta.Stops).AsInt32Array() : [],
                LabelsOf(node));
        // The meta is removed even when this id already had a table.
        node.RemoveMeta(SwfSceneMeta.Timeline);
        node.RemoveMeta(SwfSceneMeta.Stops);
        node.RemoveMeta(SwfSceneMeta.Labels);
    }

    internal static SwfFrameTable TableOf(Node node)
    {
        if (!node.HasMeta(SwfSceneMeta.Timeline)) return null;
        // The Godot array wrapper is disposed once From has read it.
        using var dict = node.GetMeta(SwfSceneMeta.Timeline).AsGodotArray();
        return SwfFrameTable.From(dict);
    }

    internal static Dictionary<string, int> LabelsOf(Node node)
    {
        if (!node.HasMeta(SwfSceneMeta.Labels)) return null;
        using var dict = node.GetMeta(SwfSceneMeta.Labels).AsGodotDictionary();
        return SwfFrameTable.LabelsFrom(dict);
    }

    private readonly SwfScenePrompts _prompts;

    /// A game's prompt faces, from the first library timeline that yields any,
    /// else from the stage; empty when none does.
    private Dictionary<int, string> PromptFaces(Node2D stage, Node library)
    {
        foreach (var timeline in _timelines.Values)
        {
            var faces = FacesOf(timeline.Table, timeline.Labels);
            // The first timeline with a non-empty face set wins, in the dictionary's order.
            if (faces != null && faces.Count > 0) return faces;
        }
        return StageFaces(stage, library) ?? [];
    }

    private static Dictionary<int, string> StageFaces(Node node, Node library)
    {
        // The library subtree is never searched.
        if (node == library) return null;
        if (node.HasMeta(SwfSceneMeta.Labels) && node.HasMeta(SwfSceneMeta.Timeline))
        {
            var faces = FacesOf(TableOf(node), LabelsOf(node));
            if (faces != null && faces.Count > 0) return faces;
        }
        foreach (var child in node.GetChildren())
        {
            var faces = StageFaces(child, library);
            // A child returns non-null only with a non-empty face set, so the first such set in
            // tree order wins.
            if (faces != null) return faces;
        }
        return null;
    }

    private static Dictionary<int, string> FacesOf(SwfFrameTable table, Dictionary<string, int> labels)
    {
        if (table == null || labels == null || !PubGamePrompts.IsPromptSymbol(labels.ContainsKey)) return null;
        var present = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var label in PubGamePrompts.Labels)
            if (labels.TryGetValue(label, out var frame)) present[label] = frame;
        return PubGamePrompts.Faces(present, frame =>
        {
            var faces = new List<int>();
            // Frame numbers start at 1; a frame outside the table yields no faces.
            if (frame >= 1 && frame <= table.Count)
            {
                var span = table.Placements(frame);
                for (var index = 0; index < span.Length; index++)
                {
                    var placement = span[index];
                    faces.Add(placement.Character);
                }
            }
            return faces;
        });
    }

    internal void Attached(Node2D template, Node2D copy)
    {
        // Both walks are done once per template and remembered.
        if (!_attachWalks.TryGetValue(template, out var walk))
            _attachWalks[template] = walk = (HoldsTimeline(template), _prompts.Holds(template));
        if (walk.Timeline) WakeTimelines(copy, null);
        if (walk.Prompt) _prompts.Track(copy, null);
    }

    /// The game's current tint generation.
    internal int TintGeneration { get; set; }

    /// Whether copies of a template may be parked and reused: it holds no
    /// prompt and nothing animated. Memoized (added once, never changes).
    internal bool Spare(Node2D template)
    {
        // Memoized per template, so a template must not change after its first answer.
        if (!_spareTemplates.TryGetValue(template, out var spare))
            _spareTemplates[template] = spare = !_prompts.Holds(template) && Static(template);
        return spare;
    }

    private bool Static(Node node)
    {
        // && binds tighter than ||: a frame count counts only when that meta is present and above
        // 1, and a character counts only when it has a lifted timeline.
        if (node is AnimationPlayer || node is Label || node.HasMeta(SwfSceneMeta.Timeline) ||
            node.HasMeta(SwfSceneMeta.FrameCount) && (int)node.GetMeta(SwfSceneMeta.FrameCount) > 1 ||
            node.HasMeta(SwfSceneMeta.Character) && TimelineOf((int)node.GetMeta(SwfSceneMeta.Character)) != null) return false;
        foreach (var child in node.GetChildren())
            if (!Static(child)) return false;
        return true;
    }

    /// <summary>
    /// Null when nothing is parked, so the caller makes a new copy.
    /// </summary>
    internal Node2D TakeSpare(Node2D template) =>
        _spares.TryGetValue(template, out var stack) && stack.TryPop(out var spare) ? spare : null;

    internal void KeepSpare(Node2D template, Node2D copy)
    {
        if (!_spares.TryGetValue(template, out var stack)) _spares[template] = stack = new();
        stack.Push(copy);
    }

    /// The game closed: every parked copy goes with its scene.
    internal void FreeSpares()
    {
        foreach (var stack in _spares.Values)
            foreach (var copy in stack)
                if (GodotObject.IsInstanceValid(copy)) copy.QueueFree();
        _spares.Clear();
    }

    /// The safe node name for an instance name. Memoized.
    internal StringName NodeName(string instanceName)
    {
        if (!_nodeNames.TryGetValue(instanceName, out var name))
            _nodeNames[instanceName] = name = Engine_SwfScene.SafeName(instanceName);
        return name;
    }

    private static bool HoldsTimeline(Node node)
    {
        // Only a Node2D's timeline meta counts, just as WakeTimelines wraps only Node2D nodes.
        if (node is Node2D && node.HasMeta(SwfSceneMeta.Timeline)) return true;
        foreach (var child in node.GetChildren()) if (HoldsTimeline(child)) return true;
        return false;
    }

    /// The timeline a placement runs: its own sprite's, shared by every
    /// placement of that sprite.
    internal SharedTimeline TimelineOf(int characterId) =>
        characterId < 0 ? null : _timelines.GetValueOrDefault(characterId);

    /// The library template under an export name.
    internal Node2D Template(string exportName) => _templatesByName.GetValueOrDefault(Engine_SwfScene.SafeName(exportName));
    /// Library template under one character id.
    internal Node2D Template(int characterId) => _templatesById.GetValueOrDefault(characterId);

    internal SwfSceneClip Wrap(Node2D node, SwfSceneClip parent, string name, int depth)
    {
        if (_clips.TryGetValue(node, out var existing)) return existing;
        var clip = new SwfSceneClip(this, node, parent, name, depth);
        _clips[node] = clip;
        return clip;
    }

    internal SwfSceneClip Existing(Node2D node) => _clips.GetValueOrDefault(node);

    /// A forgotten clip leaves the clip map and the awake set.
    internal void Forget(Node2D node)
    {
        // Removing from the awake set too means a forgotten clip never ticks again.
        if (_clips.Remove(node, out var clip)) _ticking.Remove(clip);
    }

    internal void SetTicking(SwfSceneClip clip, bool ticking)
    {
        if (ticking) _ticking.Add(clip);
        else _ticking.Remove(clip);
    }

    internal void WakeTimelines(Node node, Node skip)
    {
        if (node == skip) return;
        // Nodes already wrapped are left alone, so a second walk over the same tree adds nothing.
        if (node is Node2D copy && copy.HasMeta(SwfSceneMeta.Timeline) && !_clips.ContainsKey(copy))
        {
            var name = ((string)copy.Name).ToString();
            // A node without depth meta gets depth 0.
            var depth = copy.HasMeta(SwfSceneMeta.Depth) ? (int)copy.GetMeta(SwfSceneMeta.Depth) : 0;
            Wrap(copy, null, name, depth);
        }

        foreach (var child in node.GetChildren()) WakeTimelines(child, skip);
    }

    /// One library timeline, shared by every placement of its sprite.
    internal sealed record SharedTimeline(
        /// The placement table the stage file drew - shared with everything
        /// else rendered from that sprite.
        SwfFrameTable Table,
        /// Frames with a top-level stop, movie-local number order.
        int[] Stops,
        /// Named frames, same keying rule as Table's frame numbers.
        Dictionary<string, int> Labels);
}
