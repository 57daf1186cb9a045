/*
 * Reads aura recipes from every enabled mod's fx/recipes.json and from publisher-supplied lists,
 * then dresses matching effect nodes while a recipe is live. Each dressed node gets a tint,
 * intensity and size, and one chosen anchor node also gets a light, a generated pieces effect and
 * rings of attached effects. Begin runs once per frame to choose the live recipes and forget nodes
 * that left the tree. Apply is then called for each effect that plays, and ApplyEntities keeps one
 * anchor node per named entity following it. _applied records what each node wears so Revert can
 * undo it; Parse, Make and Serialize convert between JSON and Recipe records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Mods;

namespace Peldelix.Fx;

/// <summary>
/// External JSON auras: a mod says "whenever this global is this, every one of these
/// base effects is tinted and crowned with that" — and no game script is involved.
/// </summary>
public static class Engine_FxRecipes
{
    /// <summary>
    /// Relative path read from each mod and from the bundled mods folder, used in warnings, and
    /// used as the source key when pieces are published to Engine_FxModEffects.
    /// </summary>
    public const string RecipesPath = "fx/recipes.json";

    /// <summary>
    /// Lazily built merged recipe list; null means the next read of All runs Load again, re-reading
    /// every mod file and every contributed list.
    /// </summary>
    private static List<Recipe>? _all;

    /// <summary>Every live recipe, read once. Cleared on Reload and when a publisher contributes.</summary>
    public static IReadOnlyList<Recipe> All => _all ??= Load();

    /// <summary>
    /// A publisher's own recipes, merged over the mod files. Keyed by source so a
    /// republish replaces rather than duplicates.
    /// </summary>
    private static readonly object ContributedLock = new();
    /// <summary>
    /// Contributed recipe lists keyed by source name with ordinal comparison; guarded by
    /// ContributedLock because Load snapshots it under the same lock.
    /// </summary>
    private static readonly Dictionary<string, List<Recipe>> _contributed = new(StringComparer.Ordinal);

    /// <summary>
    /// Stores a copy of the list, so later changes to the caller's list have no effect, then clears
    /// the cache so the next All merges it over the mod files.
    /// </summary>
    public static void Contribute(string source, IReadOnlyList<Recipe> recipes)
    {
        lock (ContributedLock)
            _contributed[source] = new(recipes);
        _all = null;
    }

    /// <summary>
    /// Undoes every dressed node and every entity anchor and clears the cache, so the next Begin
    /// works from freshly loaded recipes.
    /// </summary>
    public static void Reload()
    {
        _all = null;
        // Nodes already freed are skipped by Revert, since setting their properties or freeing
        // their children is not possible; they are still cleared from the map below.
        foreach ((FableFx node, Applied applied) in _applied)
            if (GodotObject.IsInstanceValid(node)) Revert(node, applied);
        _applied.Clear();
        // Drop every entity's added pieces.
        foreach (var anchor in _entityAnchors.Values) Drop(anchor);
        // Entity anchors are recreated by the next ApplyEntities if their recipe is still live.
        _entityAnchors.Clear();
        // _anchorOf is not cleared here; Begin drops its entries on the next frame because their
        // nodes are no longer in _applied.
        _withAnchors.Clear();
    }

    /// <summary>Recipes active this frame.</summary>
    public static int ActiveCount => _active.Count;

    /// <summary>
    /// Scratch lists reused each frame so Begin can remove dictionary entries without changing a
    /// dictionary while enumerating it.
    /// </summary>
    private static readonly List<FableFx> _gone = new();
    private static readonly List<KeyValuePair<Recipe, FableFx>> _anchorScratch = new();
    private static readonly List<KeyValuePair<(string, uint), FableFx>> _withScratch = new();
    // recipe id + "|" + effect hash, to when its rejection was last reported
    private static readonly Dictionary<string, ulong> _rejectedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys recipe id plus effect label (or "|entity|" plus record hash) already printed, so each
    /// Report line appears once per session until the set is cleared.
    /// </summary>
    private static readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    /// <summary>
    /// Recipes live this frame, in All order; Apply and ApplyEntities take the first match in this
    /// order.
    /// </summary>
    private static readonly List<Recipe> _active = new();
    /// <summary>
    /// Every node currently dressed, with what it wears; the source of truth for reverting and for
    /// deciding anchors.
    /// </summary>
    private static readonly Dictionary<FableFx, Applied> _applied = new();
    /// <summary>
    /// For a recipe without "with", the single node that carries its added pieces; a recipe whose
    /// every base node is an anchor records no entry here.
    /// </summary>
    private static readonly Dictionary<Recipe, FableFx> _anchorOf = new();

    /// <summary>
    /// Once per frame, before the scene: which recipes are live. A recipe with a "with"
    /// name is live while that effect plays; any other while one of its "when" values
    /// equals its match. Nodes that left the scene and stale anchors are forgotten.
    /// </summary>
    public static void Begin()
    {
        // Rebuilt from scratch each frame, so a recipe whose condition stops holding drops out at
        // once; nodes already wearing it are only changed when Apply runs for them again.
        _active.Clear();
        Engine_FxPlayer.BeginLiveEffects();
        foreach (var recipe in All)
        {
            // A playing "with" effect makes the recipe live without checking "when"; if it is not
            // playing, the "when" values below are still tried.
            if (recipe.With.Length != 0 && Engine_FxPlayer.IsPlaying(WithHash(recipe))) { _active.Add(recipe); continue; }
            foreach (var name in recipe.When)
            {
                // A "mod:" prefix is removed before the lookup, so "mod:foo" and "foo" read the
                // same value. The match is exact float equality, so equals 1 matches only a value
                // of exactly 1.
                if (HostBridge.TryGetModValue(name.StartsWith("mod:",
                        StringComparison.Ordinal) ? name[4..] : name, out float value) && value == recipe.Match)
                { _active.Add(recipe); break; }
            }
        }
        // A node that left the scene is forgotten, so it is clean on its next appear.
        _gone.Clear();
        // A node counts as gone when it is freed or no longer inside the scene tree; both cases
        // are collected first and removed after the loop.
        foreach ((FableFx node, _) in _applied)
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) _gone.Add(node);
        foreach (var node in _gone)
        {
            // A freed node cannot be reverted, but its entry is still removed, so a pooled node
            // that re-enters starts undressed.
            if (GodotObject.IsInstanceValid(node)) Revert(node, _applied[node]);
            _applied.Remove(node);
        }
        // _anchorOf is copied before pruning because removing entries while enumerating it would
        // throw; an anchor is forgotten when its node is gone or no longer dressed.
        _anchorScratch.Clear();
        _anchorScratch.AddRange(_anchorOf);
        foreach ((Recipe recipe, FableFx node) in _anchorScratch)
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree() || !_applied.ContainsKey(node))
                _anchorOf.Remove(recipe);
        _anchorScratch.Clear();
        // Same pruning for "with" anchors, so the next node bound to that play can become its
        // anchor.
        _withScratch.Clear();
        _withScratch.AddRange(_withAnchors);
        foreach ((var key, FableFx node) in _withScratch)
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree() || !_applied.ContainsKey(node))
                _withAnchors.Remove(key);
        _withScratch.Clear();
    }

    /// <summary>
    /// If the effect that just played is named by a live recipe, wear its look; an
    /// anchor also carries the recipe's attached secondaries and added pieces.
    /// </summary>
    public static void Apply(FableFx node, uint effectHash, uint owner = 0, uint attached = 0, uint handle = 0)
    {
        // Recorded before any recipe is checked, so other effects' "with" bindings can find this
        // node whatever this node wears.
        Engine_FxPlayer.NoteLiveEffect(node, owner, attached, handle);
        Recipe? wanted = null;
        uint bought = 0;
        // The first live recipe that names this effect as a base, and whose "with" binding holds,
        // wins; recipes later in _active are not tried.
        foreach (var recipe in _active)
        {
            if (!recipe.Base.Contains(effectHash)) continue;
            // A failed binding is logged (throttled) and the next recipe is tried. On success,
            // bought holds the value Binds returns; it keys the per-play anchor below.
            if (recipe.With.Length != 0 &&
                !Engine_FxPlayer.Binds(WithHash(recipe), owner, attached, handle,
                    node.GlobalPosition, recipe.WithRadius, out bought)) { ReportRejected(recipe, effectHash, node, owner, attached); continue; }
            wanted = recipe;
            break;
        }
        // current is null when the node wears nothing.
        _applied.TryGetValue(node, out var current);
        // Covers both "same recipe again" and "nothing before, nothing now", so repeat plays of
        // the same effect do no work.
        if (ReferenceEquals(current?.Recipe, wanted)) return;
        // The old look is removed before the new one goes on. The node also gives up any anchor
        // role it held for the old recipe, so another node can take it.
        if (current is not null) { Revert(node, current); _applied.Remove(node); if (_anchorOf.TryGetValue(current.Recipe, out var lone) && ReferenceEquals(lone, node)) _anchorOf.Remove(current.Recipe); }
        if (wanted is not null)
        {
            // With no "anchor" names every base effect can anchor. Otherwise only a listed one
            // can: with anchor [X], base [X, Y], X is on base and Y is not.
            bool onBase = wanted.Anchor.Count == 0 || wanted.Anchor.Contains(effectHash);
            // The anchor slot counts as free when nobody holds it, when this node already holds
            // it, or when the holder is freed or has left the tree.
            bool vacant = !_anchorOf.TryGetValue(wanted, out var holder) || ReferenceEquals(holder, node) || !GodotObject.IsInstanceValid(holder) || !holder.IsInsideTree();
            bool anchored;
            if (wanted.With.Length != 0)
            {
                // the first live node per recipe and bound play is the anchor
                var key = (wanted.Id, bought);
                // The held node is replaced when it is missing, freed, out of the tree or no
                // longer dressed; then this node becomes the anchor for that recipe and bound
                // play.
                if (!_withAnchors.TryGetValue(key, out var held) || !GodotObject.IsInstanceValid(held) || !held.IsInsideTree() || !_applied.ContainsKey(held))
                {
                    _withAnchors[key] = node;
                    held = node;
                }
                anchored = ReferenceEquals(held, node);
            }
            else if (onBase)
                anchored = wanted.EveryNode || vacant;
            else
                // by name: nothing named lives, and nothing is anchored to the right kind
                anchored = wanted.Entities == null && !AnyNamedLive(wanted) && vacant;
            // "Anchored" says whether the node carries the added pieces, not whether it
            // wears the tint.
            if (anchored)
            {
                // An every-node recipe on a base effect records no single anchor, since each such
                // node carries pieces; "with" recipes are tracked in _withAnchors instead.
                if (!wanted.EveryNode || !onBase) { if (wanted.With.Length == 0) _anchorOf[wanted] = node; }
                // Nodes anchored by name alone hand the pieces to a node that names a
                // base effect, and keep only the tint.
                if (onBase && wanted.With.Length == 0)
                    foreach (var held in new List<KeyValuePair<FableFx, Applied>>(_applied))
                    {
                        // Runs over a copy of _applied because entries are rewritten inside the
                        // loop.
                        var (other, t) = (held.Key, held.Value);
                        // Only other nodes of this recipe that carry pieces but were anchored by
                        // name alone (Named false) are demoted; other base anchors keep theirs.
                        if (!ReferenceEquals(t.Recipe, wanted) || !t.Anchored || t.Named || ReferenceEquals(other, node) || !GodotObject.IsInstanceValid(other)) continue;
                        Revert(other, t);
                        // Re-dressed without children: the tint stays and the added pieces are
                        // freed by Revert.
                        _applied[other] = Dress(other, wanted, false);
                        if (_anchorOf.TryGetValue(wanted, out var prev) && ReferenceEquals(prev, other)) _anchorOf.Remove(wanted);
                    }
            }
            // Dress also sets the tint on nodes that are not anchored; only the added children
            // depend on anchored.
            var dressed = Dress(node, wanted, anchored);
            // Named marks nodes on a base effect; AnyNamedLive uses it to keep name-only nodes
            // from taking the pieces while such an anchor lives.
            dressed.Named = onBase;
            _applied[node] = dressed;
            Report(wanted, effectHash, onBase, anchored);
        }
    }

    /// <summary>
    /// True while any in-tree node of this recipe both carries the pieces and sits on a base
    /// effect.
    /// </summary>
    private static bool AnyNamedLive(Recipe recipe)
    {
        foreach ((FableFx node, Applied t) in _applied)
            if (ReferenceEquals(t.Recipe, recipe) && t.Named && t.Anchored && GodotObject.IsInstanceValid(node) && node.IsInsideTree()) return true;
        return false;
    }

    /// <summary>One line per recipe per distinct effect, so a describer can confirm the
    /// aura took and a player is not paged.</summary>
    private static void Report(Recipe recipe, uint effectHash, bool named, bool anchored)
    {
        // The fallback label is the hash as eight uppercase hex digits, replaced by the recipe's
        // own base name when one hashes to the same value.
        string effectLabel = effectHash.ToString("X8");
        for (int i = 0; i < recipe.BaseNames.Count; i++)
        {
            string name = recipe.BaseNames[i];
            uint hash = Engine_BnkFxLoader.TryParseHashToken(name, out uint parsed) ? parsed : FxBank.Fnv1Lower(name);
            if (hash == effectHash) { effectLabel = recipe.BaseNames[i]; break; }
        }
        // HashSet.Add returns false for a key already seen, which suppresses repeat lines.
        if (_reported.Add($"{recipe.Id}|{effectLabel}"))
            GD.Print($"[fx-recipes] {recipe.Id}: base effect {effectLabel} live — " +
                     (named ? "a named anchor" : "not an anchor") +
                     (anchored ? ", carries the pieces" : ", tint only"));
    }

    /// <summary>Dress any node now — no effect required.</summary>
    public static void DressPreview(FableFx node, Recipe recipe)
    {
        // Any previous look is removed first so children do not pile up. The preview is not
        // registered in _anchorOf, so the first Apply call for this node replaces it with whatever
        // a live recipe dictates.
        Undress(node);
        _applied[node] = Dress(node, recipe, anchored: true);
    }

    public static void Undress(FableFx node)
    {
        // Does nothing for a node that wears nothing.
        if (_applied.TryGetValue(node, out var applied))
        {
            if (GodotObject.IsInstanceValid(node)) Revert(node, applied);
            _applied.Remove(node);
        }
    }

    /// <summary>
    /// Writes the recipe's look onto the node; the returned Applied owns any children created, so
    /// Revert can free them.
    /// </summary>
    private static Applied Dress(FableFx node, Recipe recipe, bool anchored)
    {
        var applied = new Applied { Recipe = recipe, Anchored = anchored };
        node.Tint = recipe.Tint;
        node.RecipeIntensity = recipe.Intensity;
        node.RecipeSize = recipe.Size;

        // Non-anchored nodes keep an empty Children list.
        if (!anchored) return applied;
        DressChildren(node, recipe, applied.Children);
        return applied;
    }

    /// <summary>The glow, the attached secondaries and the added pieces, on <paramref name="node"/>.</summary>
    private static void DressChildren(Node3D node, Recipe recipe, List<Node> children)
    {
        // The light sits the recipe's height above the node, without shadows.
        if (recipe.Glow is { } light)
        {
            var glow = new Engine_FxRecipeLight { Name = "RecipeLight", LightColor = light.Colour,
                LightEnergy = light.Energy, OmniRange = light.Range, Position = new Vector3(0f, light.Height, 0f),
                BaseEnergy = light.Energy, Flicker = light.Flicker, ShadowEnabled = false };
            node.AddChild(glow); children.Add(glow);
        }

        // The recipe's own parameter-table pieces — see Engine_FxRecipePieces.
        if (recipe.Pieces is { Count: > 0 })
        {
            // Plays the effect named by PiecesEffectName, resolved against the bank chosen by
            // PiecesBank; a null return (nothing played) adds no child.
            var pieces = Engine_FxPlayer.Attach(node, PiecesEffectName(recipe), Vector3.Zero, 1f, null,
                intensity: 1f, nodeName: "RecipePieces", bank: PiecesBank(recipe));
            if (pieces is not null) children.Add(pieces);
        }

        foreach (var attachment in recipe.Attach)
        {
            // A count or stack of zero or less still yields one copy.
            int ring = Math.Max(1, attachment.Count);
            Node3D parent = node;
            // An orbit node is created only when the ring has a radius or a spin. All of this
            // attachment's copies are then placed under it and freed with it, since freeing a node
            // frees its children.
            if (attachment.Radius > 0f || attachment.TurnsPerSecond != 0f)
            {
                var orbit = new Engine_FxOrbit { Name = $"Recipe_{attachment.Effect}", TurnsPerSecond = attachment.TurnsPerSecond };
                node.AddChild(orbit); children.Add(orbit);
                parent = orbit;
            }
            // the ring counts twice over: "count" around, "stack" up the pole — a higher
            // ring starting a third of a turn round, so the banners braid rather than stack
            int stack = Math.Max(1, attachment.Stack);
            // Copies are numbered tier by tier. With count 4 and stack 2, ordinals run 0–3 on the
            // lower ring and 4–7 on the upper.
            for (int tier = 0; tier < stack; tier++)
            for (int i = 0; i < ring; i++)
            {
                // one play per banner: "stagger" holds each one back in turn, so the
                // pole fills one by one, not all at once
                int ordinal = tier * ring + i;
                // Each tier multiplies scale by ScaleStep and adds RadiusStep to the reach. With
                // scale 1, scaleStep 0.8 and tier 2, the scale is 0.64.
                float scale = attachment.Scale * Mathf.Pow(attachment.ScaleStep, tier);
                float reach = attachment.Radius + attachment.RadiusStep * tier;
                // Angle in radians: with count 4, copy 1 of tier 1 sits at a quarter turn plus a
                // third, 210 degrees. A single copy starts at 0 plus the tier offset.
                float a = (ring <= 1
                    ? 0f
                    : Mathf.Tau * i / ring) + tier * Mathf.Tau / 3f;
                // Height rises by StackStep per tier. With height 1, stackStep 0.6 and tier 2, y
                // is 2.2.
                var position = new Vector3(reach * Mathf.Cos(a),
                    attachment.Height + tier * attachment.StackStep, reach * Mathf.Sin(a));
                // each play wears the attachment's tint, white when it names none
                var fx = Engine_FxPlayer.Attach(parent, attachment.Effect, position, scale,
                    tint: attachment.Tint ?? Colors.White,
                    intensity: attachment.FadeIn > 0f ? 0f : attachment.Intensity,
                    playing: attachment.Stagger <= 0f || ordinal == 0,
                    nodeName: $"Recipe_{attachment.Effect}_{tier}_{i}", bank: null);
                // A copy that failed to play is skipped, and nothing tracks it.
                if (fx is null) continue;
                if (attachment.FadeIn > 0f)
                {
                    var rising = fx;
                    // The tween ramps intensity from 0 to the attachment's value over FadeIn
                    // seconds. The validity check keeps it from touching a freed copy.
                    var tween = node.CreateTween().TweenMethod(Callable.From<float>(v =>
                        { if (GodotObject.IsInstanceValid(rising)) rising.Intensity = v; }),
                        0f, attachment.Intensity, attachment.FadeIn);
                    // Each copy's fade starts when its staggered play does. With stagger 0.5,
                    // ordinal 3 waits 1.5 s.
                    tween.SetDelay(attachment.Stagger > 0f ? attachment.Stagger * ordinal : 0f);
                }
                // Copy 0 plays at once; each later copy waits Stagger times its ordinal, so with
                // stagger 0.25 the fifth copy (ordinal 4) starts after 1 s.
                if (attachment.Stagger > 0f && ordinal > 0)
                {
                    var late = fx;
                    var tree = node.GetTree();
                    if (tree is not null)
                        tree.CreateTimer(attachment.Stagger * ordinal).Timeout +=
                            () => { if (GodotObject.IsInstanceValid(late)) late.Playing = true; };
                }
                // Copies under an orbit are not listed, because freeing the orbit already frees
                // them.
                if (ReferenceEquals(parent, node)) children.Add(fx);
            }
        }
    }

    /// <summary>
    /// Restores the neutral look (white tint, intensity and size 1) and frees every child the
    /// dressing added.
    /// </summary>
    private static void Revert(FableFx node, Applied applied)
    {
        node.Tint = Colors.White;
        node.RecipeIntensity = 1f;
        node.RecipeSize = 1f;
        foreach (var child in applied.Children)
            if (GodotObject.IsInstanceValid(child)) child.QueueFree();
        // Cleared so a reused Applied cannot free the same nodes twice.
        applied.Children.Clear();
    }

    // ----- loading ---------------------------------------------------------

    /// <summary>
    /// Every enabled mod's recipes, in load order: a later mod's recipe with the same
    /// id replaces an earlier one's whole.
    /// </summary>
    private static List<Recipe> Load()
    {
        // Recipes are merged by id: RemoveAll then Add, so a replaced recipe also moves to the end
        // of the list and to the end of live-recipe priority.
        var recipes = new List<Recipe>();
        // The copy under the bundled mods folder, when it exists, is read instead of the mod's
        // text; if reading it throws, the mod's text is used.
        foreach ((string mod, string text) in ModEntries.ReadEnabledText(RecipesPath))
        {
            // Favour the bundled file when present.
            string bundled = Path.Combine(Engine_AppRoot.BundledModsDirectory, mod,
                RecipesPath.Replace('/', Path.DirectorySeparatorChar));
            string content = text;
            if (File.Exists(bundled))
            {
                try { content = File.ReadAllText(bundled); }
                catch (Exception) { content = text; }
            }
            foreach (var recipe in Parse(mod, content))
            {
                // A duplicate id inside one file is handled the same way, so the last one in the
                // file wins.
                recipes.RemoveAll(e => e.Id == recipe.Id);
                recipes.Add(recipe);
            }
        }
        // publisher-supplied recipes go last, so they replace a mod file's recipe of
        // the same id
        List<List<Recipe>> contributed;
        // The dictionary is copied under the lock, so Contribute on another thread cannot change
        // it while it is enumerated.
        lock (ContributedLock)
            contributed = new(_contributed.Values);
        foreach (var list in contributed)
            foreach (var recipe in list)
            {
                recipes.RemoveAll(e => e.Id == recipe.Id);
                recipes.Add(recipe);
            }
        if (recipes.Count > 0)
            GD.Print($"[fx-recipes] {recipes.Count} from mods");
        // Every load republishes the pieces effects, so Engine_FxModEffects knows each recipe's
        // ".pieces" effect before any node attaches it.
        ContributePieces(recipes);
        return recipes;
    }

    // ----- added pieces ----------------------------------------------------

    /// <summary>A recipe's own effect name for its added pieces.</summary>
    public static string PiecesEffectName(Recipe recipe)
    {
        // letters, digits, '.', '-', '_' and nothing else
        var name = new StringBuilder(recipe.Id.Length + 7);
        // Any other character becomes an underscore. The id "my aura!" gives "my_aura_.pieces";
        // the capacity adds the seven characters of ".pieces".
        foreach (char c in recipe.Id)
            name.Append(char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
        return name.Append(".pieces").ToString();
    }

    /// <summary>The effect a recipe's own pieces become.</summary>
    public static Engine_FxEffectJson.Definition PiecesDefinition(Recipe recipe)
    {
        // A recipe without pieces yields a definition with an empty piece list.
        var definition = new Engine_FxEffectJson.Definition { Name = PiecesEffectName(recipe) };
        if (recipe.Pieces is not null) definition.Pieces.AddRange(recipe.Pieces);
        return definition;
    }

    /// <summary>Every player-loaded recipe's pieces, as a mod's published effects.</summary>
    private static void ContributePieces(IReadOnlyList<Recipe> recipes)
    {
        // Only recipes with at least one piece are published.
        var sources = new List<Engine_FxModEffects.Source>();
        var stamp = new StringBuilder();
        foreach (Recipe recipe in recipes)
        {
            if (recipe.Pieces is not { Count: > 0 }) continue;
            sources.Add(new(recipe.Mod, RecipesPath, PiecesDefinition(recipe)));
            // The stamp joins each id and each piece's string form, so an unchanged set of recipes
            // produces the same string.
            stamp.Append(recipe.Id).Append('|');
            foreach (Engine_FxRecipePieces.Piece piece in recipe.Pieces) stamp.Append(piece).Append('|');
        }
        string s = stamp.ToString();
        // An unchanged stamp skips republishing on reloads where no pieces changed.
        if (s == _contributedPieces) return;
        _contributedPieces = s;
        Engine_FxModEffects.Contribute(RecipesPath, sources);
    }

    private static string _contributedPieces = string.Empty;

    /// <summary>
    /// Where the pieces resolve: none while no bank is loaded or when the shared bank
    /// already holds the same pieces, else a preview bank carrying them.
    /// </summary>
    private static FxBank? PiecesBank(Recipe recipe)
    {
        // Returning null makes Attach use its default lookup.
        FxBank? bank = FableFx.SharedBank();
        if (bank is null) return null;
        FxEffect? authored = bank.FindByName(PiecesEffectName(recipe));
        // When the shared bank already has an effect of this name with equal pieces, the shared
        // bank is used; otherwise a preview bank holding the recipe's current definition is built.
        if (authored is not null && recipe.Pieces is not null && authored.Pieces.SequenceEqual(recipe.Pieces)) return null;
        return Engine_FxModEffects.PreviewBank(bank, PiecesDefinition(recipe));
    }

    // ----- JSON ------------------------------------------------------------

    public static List<Recipe> Parse(string mod, string text)
    {
        var recipes = new List<Recipe>();
        // Godot's parser returns a non-dictionary Variant for malformed text, so broken JSON falls
        // through to the warning and yields no recipes.
        Variant root = Json.ParseString(text);
        if (root.VariantType != Variant.Type.Dictionary
            || !root.AsGodotDictionary().TryGetValue("recipes", out Variant listVariant)
            || listVariant.VariantType != Variant.Type.Array)
        {
            GD.PushWarning($"[fx-recipes] {mod}:{RecipesPath} has no \"recipes\" array; ignored");
            return recipes;
        }

        // Entries that are not objects are skipped silently; objects missing required keys are
        // skipped with a warning further down.
        foreach (Variant entry in listVariant.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary) continue;
            var record = entry.AsGodotDictionary();
            string Text(string key) => record.TryGetValue(key, out Variant value) ? value.AsString() : string.Empty;
            // Only numeric JSON values are read; a string such as "2" or a missing key gives the
            // fallback.
            float Number(string key, float fallback) =>
                record.TryGetValue(key, out Variant value) && value.VariantType is Variant.Type.Float or Variant.Type.Int
                    ? (float)value.AsDouble() : fallback;

            var names = new List<string>();
            // "when" may be one name or an array of names; each array element is converted to
            // text.
            if (record.TryGetValue("when", out Variant when))
            {
                if (when.VariantType == Variant.Type.Array)
                    foreach (Variant v in when.AsGodotArray()) names.Add(v.AsString());
                else names.Add(when.AsString());
            }
            var baseNames = new List<string>();
            // Empty names are dropped, so ["", "x"] keeps only "x".
            if (record.TryGetValue("base", out Variant b) && b.VariantType == Variant.Type.Array)
                foreach (Variant v in b.AsGodotArray())
                {
                    string name = v.AsString();
                    if (name.Length > 0) baseNames.Add(name);
                }
            Color tint = Colors.White;
            if (record.TryGetValue("tint", out Variant t) && t.VariantType == Variant.Type.Array)
            {
                var array = t.AsGodotArray();
                // Only the first three elements are read, so alpha stays 1; arrays shorter than
                // three leave the tint white.
                if (array.Count >= 3) tint = new Color((float)array[0], (float)array[1], (float)array[2]);
            }
            var attachments = new List<Attachment>();
            if (record.TryGetValue("attach", out Variant a) && a.VariantType == Variant.Type.Array)
                foreach (Variant v in a.AsGodotArray())
                {
                    if (v.VariantType != Variant.Type.Dictionary) continue;
                    var d = v.AsGodotDictionary();
                    // Same numeric rule as Number, but read from this attachment's dictionary.
                    float An(string key, float fallback) =>
                        d.TryGetValue(key, out Variant value) && value.VariantType is Variant.Type.Float or Variant.Type.Int
                            ? (float)value.AsDouble() : fallback;
                    string effect = d.TryGetValue("effect", out Variant ev) ? ev.AsString() : string.Empty;
                    // An attachment without an effect name is skipped. Count and stack are cast
                    // from float, so 2.9 becomes 2.
                    if (effect.Length == 0) continue;
                    // "tint", "stack", "stagger", "fadeIn", "radiusStep", "scaleStep" —
                    // see the Attachment record
                    Color? attachTint = null;
                    // The attachment's own tint stays null unless an array of at least three
                    // numbers is given, which Attach turns into white.
                    if (d.TryGetValue("tint", out Variant tintVariant) && tintVariant.VariantType == Variant.Type.Array
                        && tintVariant.AsGodotArray() is { Count: >= 3 } tintCel)
                        attachTint = new Color((float)tintCel[0], (float)tintCel[1], (float)tintCel[2]);
                    // scale, radius, height, spin, intensity and the rings' falloff —
                    // the Attachment record names each default
                    attachments.Add(new Attachment(effect, An("scale", 1f), (int)An("count", 1),
                        An("radius", 0f), An("height", 0f), An("turnsPerSecond", 0f), An("intensity", 1f),
                        (int)An("stack", 1), An("stackStep", 0.6f), An("stagger", 0f), attachTint,
                        An("radiusStep", 0f), An("scaleStep", 1f), An("fadeIn", 0f)));
                }
            var anchorNames = new List<string>();
            if (record.TryGetValue("anchor", out Variant anchorVariant) && anchorVariant.VariantType == Variant.Type.Array)
                foreach (Variant v in anchorVariant.AsGodotArray())
                {
                    string name = v.AsString();
                    if (name.Length > 0) anchorNames.Add(name);
                }
            Light? glow = null;
            if (record.TryGetValue("light", out Variant lightVariant) && lightVariant.VariantType == Variant.Type.Dictionary)
            {
                var d = lightVariant.AsGodotDictionary();
                float Lf(string key, float fallback) =>
                    d.TryGetValue(key, out Variant value) && value.VariantType is Variant.Type.Float or Variant.Type.Int
                        ? (float)value.AsDouble() : fallback;
                var colour = Colors.White;
                if (d.TryGetValue("color", out Variant colourVariant) && colourVariant.VariantType == Variant.Type.Array
                    && colourVariant.AsGodotArray() is { Count: >= 3 } cel)
                    colour = new Color((float)cel[0], (float)cel[1], (float)cel[2]);
                // Defaults when a key is absent: white light, energy 4, range 6, height 1 above
                // the node, no flicker.
                glow = new Light(colour, Lf("energy", 4f), Lf("range", 6f), Lf("height", 1f), Lf("flicker", 0f));
            }
            // the recipe's own parameter-table pieces — see Engine_FxRecipePieces
            var pieces = new List<Engine_FxRecipePieces.Piece>();
            // Entries that are not objects, or that ParsePiece rejects for lacking a kind, are
            // dropped.
            if (record.TryGetValue("pieces", out Variant piecesVariant) && piecesVariant.VariantType == Variant.Type.Array)
                foreach (Variant v in piecesVariant.AsGodotArray())
                    if (v.VariantType == Variant.Type.Dictionary && ParsePiece(v.AsGodotDictionary()) is { } p) pieces.Add(p);
            string with = Text("with");
            float withRadius = Number("withRadius", 10f);
            string id = Text("id");
            // A recipe needs an id, at least one base name, and either a "when" list or a "with"
            // name; otherwise it is skipped.
            if (id.Length == 0 || (names.Count == 0 && with.Length == 0) || baseNames.Count == 0)
            {
                GD.PushWarning($"[fx-recipes] {mod}: a recipe needs id, when (or with) and base; skipped");
                continue;
            }
            // "everyNode" is read with Variant.AsBool, so any value Godot treats as true enables
            // it.
            bool everyNode = record.TryGetValue("everyNode", out Variant every) && every.AsBool();
            var entityNames = new List<string>();
            if (record.TryGetValue("entities", out Variant entityVariant) && entityVariant.VariantType == Variant.Type.Array)
                foreach (Variant v in entityVariant.AsGodotArray())
                {
                    string name = v.AsString();
                    if (name.Length > 0) entityNames.Add(name);
                }
            // equals defaults to 1, so a recipe with no "equals" is live when a named value is
            // exactly 1.
            recipes.Add(Make(id, mod, names, Number("equals", 1f), baseNames, tint,
                Number("intensity", 1f), Number("size", 1f), attachments, anchorNames, glow, pieces,
                everyNode, entityNames, with, withRadius));
        }
        return recipes;
    }

    /// <summary>
    /// Reads three or four numbers as a colour; alpha defaults to 1 when absent.
    /// </summary>
    private static Color ColourOf(Godot.Collections.Dictionary d, string key, Color fallback)
    {
        if (d.TryGetValue(key, out Variant variant) && variant.VariantType == Variant.Type.Array
            && variant.AsGodotArray() is { Count: >= 3 } cel)
            return new Color((float)cel[0], (float)cel[1], (float)cel[2], cel.Count >= 4 ? (float)cel[3] : 1f);
        return fallback;
    }

    private static Engine_FxRecipePieces.Piece? ParsePiece(Godot.Collections.Dictionary d)
    {
        float Number(string key, float fallback) =>
            d.TryGetValue(key, out Variant value) && value.VariantType is Variant.Type.Float or Variant.Type.Int
                ? (float)value.AsDouble() : fallback;
        string Text(string key) => d.TryGetValue(key, out Variant value) ? value.AsString() : string.Empty;
        string kind = Text("kind");
        if (kind.Length == 0) return null;
        Color colour = ColourOf(d, "color", Colors.White);
        // Defaults chain: colorEnd is the start colour at alpha 0, radiusTop follows radius, and
        // sizeEnd is 0.4 times size. With size 0.5 and no sizeEnd, sizeEnd is 0.2; blend falls
        // back to "add".
        return new Engine_FxRecipePieces.Piece(kind, Text("texture"), colour, ColourOf(d, "colorEnd", colour with { A = 0f }),
            Number("height", 2f), Number("radius", 1f), Number("radiusTop", Number("radius", 1f)),
            Number("rate", 10f), Number("speed", 1f), Number("size", 0.5f), Number("sizeEnd", Number("size", 0.5f) * 0.4f),
            (int)Number("count", 64f), Number("period", 1f), Number("width", 0.1f), Text("mesh"),
            Number("tilt", 20f), Number("intensity", 1f), Text("blend").Length != 0 ? Text("blend") : "add");
    }

    private static Godot.Collections.Dictionary SerializePiece(Engine_FxRecipePieces.Piece p)
    {
        // Writes all four channels, so alpha round-trips through ColourOf.
        static Godot.Collections.Array Rgba(Color c) => new() { c.R, c.G, c.B, c.A };
        var d = new Godot.Collections.Dictionary { ["kind"] = p.Kind,
            ["color"] = Rgba(p.Colour),
            ["colorEnd"] = Rgba(p.ColourEnd),
            ["height"] = p.Height, ["radius"] = p.Radius, ["radiusTop"] = p.RadiusTop, ["rate"] = p.Rate,
            ["speed"] = p.Speed, ["size"] = p.Size, ["sizeEnd"] = p.SizeEnd, ["count"] = p.Count,
            ["period"] = p.Period, ["width"] = p.Width, ["tilt"] = p.Tilt, ["intensity"] = p.Intensity };
        // texture / mesh / blend only when named
        if (p.Texture.Length != 0) d["texture"] = p.Texture;
        // Empty texture and mesh names and the default "add" blend are omitted; ParsePiece
        // restores the same values, so a round trip is unchanged.
        if (p.Mesh.Length != 0) d["mesh"] = p.Mesh;
        if (p.Blend != "add") d["blend"] = p.Blend;
        return d;
    }

    /// <summary>
    /// Builds a Recipe from names, hashing base, anchor and entity names once here so per-frame
    /// checks are set lookups.
    /// </summary>
    public static Recipe Make(string id, string mod, IReadOnlyList<string> when, float match,
        IReadOnlyList<string> baseNames, Color tint, float intensity, float size, IReadOnlyList<Attachment> attach,
        IReadOnlyList<string>? anchorNames = null, Light? glow = null,
        IReadOnlyList<Engine_FxRecipePieces.Piece>? pieces = null, bool everyNode = false,
        IReadOnlyList<string>? entityNames = null, string with = "", float withRadius = 10f)
    {
        // A name that TryParseHashToken accepts becomes its hash; any other is hashed with
        // FxBank.Fnv1Lower. Duplicates collapse in the set.
        static HashSet<uint> Hashes(IReadOnlyList<string> names)
        {
            var set = new HashSet<uint>();
            foreach (string name in names)
                set.Add(Engine_BnkFxLoader.TryParseHashToken(name, out uint hash) ? hash : FxBank.Fnv1Lower(name));
            return set;
        }
        // A null anchor list becomes empty, which Apply reads as "every base effect may anchor".
        IReadOnlyList<string> anchors = anchorNames ?? Array.Empty<string>();
        // Entity names are kept only when there is at least one, matching entityHashes, which is
        // null in the same cases.
        return new Recipe(id, mod, when, match, Hashes(baseNames), tint, intensity, size, attach,
            baseNames, Hashes(anchors), anchors, glow, pieces, everyNode, entityHashes(entityNames),
            entityNames != null && entityNames.Count > 0 ? entityNames : null, with, withRadius);
    }

    /// <summary>One recipes.json document.</summary>
    public static string Serialize(IEnumerable<Recipe> recipes)
    {
        // Output matches what Parse reads; keys whose value is the parse default are mostly
        // omitted.
        var recipeArray = new Godot.Collections.Array();
        foreach (Recipe r in recipes)
        {
            // Id, base, tint and intensity are always written. Tint alpha is not written, which
            // matches Parse reading three channels.
            var d = new Godot.Collections.Dictionary { ["id"] = r.Id,
                ["base"] = new Godot.Collections.Array(r.BaseNames.Select(b => (Variant)b).ToArray()),
                ["tint"] = new Godot.Collections.Array { r.Tint.R, r.Tint.G, r.Tint.B },
                ["intensity"] = r.Intensity };
            // "equals" is written only with "when", since without names it has no effect.
            if (r.When.Count != 0)
            {
                d["when"] = new Godot.Collections.Array(r.When.Select(w => (Variant)w).ToArray());
                d["equals"] = r.Match;
            }
            if (r.Size != 1f) d["size"] = r.Size;
            if (r.AnchorNames.Count != 0)
                d["anchor"] = new Godot.Collections.Array(r.AnchorNames.Select(a => (Variant)a).ToArray());
            if (r.EveryNode) d["everyNode"] = true;
            if (r.EntityNames is { Count: > 0 })
                d["entities"] = new Godot.Collections.Array(r.EntityNames.Select(e => (Variant)e).ToArray());
            // withRadius is written only when it differs from Parse's default of 10.
            if (r.With.Length != 0) { d["with"] = r.With; if (r.WithRadius != 10f) d["withRadius"] = r.WithRadius; }
            if (r.Glow is { } glow)
                d["light"] = new Godot.Collections.Dictionary { ["color"] = new Godot.Collections.Array { glow.Colour.R, glow.Colour.G, glow.Colour.B },
                    ["energy"] = glow.Energy, ["range"] = glow.Range, ["height"] = glow.Height, ["flicker"] = glow.Flicker };
            var attachArray = new Godot.Collections.Array();
            foreach (Attachment a in r.Attach)
            {
                // Count is always written; the other keys appear only when they differ from
                // Parse's defaults.
                var ad = new Godot.Collections.Dictionary { ["effect"] = a.Effect, ["count"] = a.Count };
                if (a.Scale != 1f) ad["scale"] = a.Scale;
                if (a.Radius != 0f) ad["radius"] = a.Radius;
                if (a.Height != 0f) ad["height"] = a.Height;
                if (a.TurnsPerSecond != 0f) ad["turnsPerSecond"] = a.TurnsPerSecond;
                if (a.Intensity != 1f) ad["intensity"] = a.Intensity;       // 1 is the default, so the file stays what it was
                // stackStep matters only with more than one tier, so it is written only then.
                if (a.Stack > 1) { ad["stack"] = a.Stack; ad["stackStep"] = a.StackStep; }
                if (a.Stagger > 0f) ad["stagger"] = a.Stagger;
                if (a.Tint is { } tint) ad["tint"] = new Godot.Collections.Array { tint.R, tint.G, tint.B };
                if (a.RadiusStep != 0f) ad["radiusStep"] = a.RadiusStep;
                if (a.ScaleStep != 1f) ad["scaleStep"] = a.ScaleStep;
                if (a.FadeIn > 0f) ad["fadeIn"] = a.FadeIn;
                attachArray.Add(ad);
            }
            // The "attach" array is written even when empty.
            d["attach"] = attachArray;
            if (r.Pieces is { Count: > 0 })
            {
                var pieceArray = new Godot.Collections.Array();
                foreach (Engine_FxRecipePieces.Piece p in r.Pieces) pieceArray.Add(SerializePiece(p));
                d["pieces"] = pieceArray;
            }
            recipeArray.Add(d);
        }
        // Wrapped in a "recipes" object and indented with tabs, so Parse accepts the text back.
        return Json.Stringify(new Godot.Collections.Dictionary { ["recipes"] = recipeArray }, "\t");
    }

    /// <summary>The hashes of a recipe's entity records; null when it names none.</summary>
    internal static HashSet<uint>? entityHashes(IReadOnlyList<string>? names)
    {
        // Null, rather than an empty set, is what Apply and ApplyEntities test for "names no
        // entities".
        if (names == null || names.Count == 0) return null;
        var set = new HashSet<uint>();
        foreach (string name in names)
            set.Add(Engine_BnkFxLoader.TryParseHashToken(name, out uint hash) ? hash : Engine_GameHash.Fnv1(name));
        return set;
    }

    /// <summary>
    /// One kind of effect placed around an anchor: Count copies per ring, Stack rings up, with
    /// per-tier step, stagger and fade-in values; defaults match those Parse uses.
    /// </summary>
    public sealed record Attachment(string Effect, float Scale, int Count, float Radius, float Height,
        float TurnsPerSecond, float Intensity, int Stack = 1, float StackStep = 0.6f, float Stagger = 0f,
        Color? Tint = null, float RadiusStep = 0f, float ScaleStep = 1f, float FadeIn = 0f);

    /// <summary>
    /// The optional light child: colour, energy, range, height above the node and flicker amount.
    /// </summary>
    public sealed record Light(Color Colour, float Energy, float Range, float Height, float Flicker);

    /// <summary>
    /// Base and Anchor hold hashes of BaseNames and AnchorNames; Entities is null unless entity
    /// names were given; an empty With means the recipe is gated by "when" alone.
    /// </summary>
    public sealed record Recipe(string Id, string Mod, IReadOnlyList<string> When, float Match,
        HashSet<uint> Base, Color Tint, float Intensity, float Size, IReadOnlyList<Attachment> Attach,
        IReadOnlyList<string> BaseNames, HashSet<uint> Anchor, IReadOnlyList<string> AnchorNames, Light? Glow,
        IReadOnlyList<Engine_FxRecipePieces.Piece>? Pieces = null, bool EveryNode = false,
        HashSet<uint>? Entities = null, IReadOnlyList<string>? EntityNames = null,
        string With = "", float WithRadius = 10f);

    // ----- recipe "with" ---------------------------------------------------

    private static readonly Dictionary<(string, uint), FableFx> _withAnchors = new();

    /// <summary>Hash of a recipe's own "with" name; 0 when it names none.</summary>
    private static uint WithHash(Recipe recipe) =>
        recipe.With.Length != 0 ? Engine_FxEffectJson.HashOf(recipe.With) : 0;

    /// <summary>At most one line per recipe and effect every five seconds, naming the
    /// effect, where it stands and what it was bound to, so a modder sees why it did not link.</summary>
    private static void ReportRejected(Recipe recipe, uint effectHash, Node3D node, uint owner, uint attached)
    {
        // The key uses lowercase hex; the time is milliseconds since engine start.
        string key = recipe.Id + "|" + effectHash.ToString("x8");
        ulong now = Time.GetTicksMsec();
        // A repeat within 5000 ms for the same recipe and effect is dropped.
        if (_rejectedAt.TryGetValue(key, out ulong last) && now - last < 5000) return;
        _rejectedAt[key] = now;
        Vector3 at = node.GlobalPosition;
        string effect = effectHash.ToString("x8");
        // Same name lookup as Report: a base name whose hash matches replaces the hex label.
        foreach (string name in recipe.BaseNames)
        {
            uint hash = Engine_BnkFxLoader.TryParseHashToken(name, out uint parsed) ? parsed : FxBank.Fnv1Lower(name);
            if (hash == effectHash) { effect = name; break; }
        }
        GD.Print($"[fx-recipes] {recipe.Id}: base effect {effect} at ({at.X:F1}, {at.Y:F1}, {at.Z:F1}) owner {owner:x8} attached {attached:x8} — " +
                 $"no play of '{recipe.With}' rides its entity or stands within {recipe.WithRadius:F0} m");
    }

    /// <summary>Per entity address, the node carrying a recipe's pieces for that entity.</summary>
    private static readonly Dictionary<uint, EntityAnchor> _entityAnchors = new();

    /// <summary>One node per live entity whose record a live recipe names, carrying the
    /// recipe's pieces and following the entity's transform every frame; an entity no
    /// longer seen loses its node.</summary>
    public static void ApplyEntities(IReadOnlyList<HostBridge.GuestEntity> entities,
        Func<HostBridge.GuestEntity, Transform3D> transformOf, Node3D parent)
    {
        // Every anchor starts unseen; those not marked seen below are dropped at the end of this
        // call.
        foreach (var held in _entityAnchors.Values) held.Seen = false;
        // With no valid parent nothing is marked seen, so every entity anchor is dropped.
        if (parent != null && GodotObject.IsInstanceValid(parent))
        foreach (Recipe recipe in _active)
        {
            HashSet<uint>? named = recipe.Entities;
            // "with" recipes never get entity anchors here.
            if (named == null || named.Count == 0 || recipe.With.Length != 0) continue;
            foreach (HostBridge.GuestEntity entity in entities)
            {
                // Entities are matched by record hash, but anchors are keyed by address, so two
                // entities of one record get separate nodes.
                if (!named.Contains(entity.RecordHash)) continue;
                // The first live recipe to claim an entity this frame keeps it.
                if (_entityAnchors.TryGetValue(entity.Address, out var claimed) && claimed.Seen
                    && !ReferenceEquals(claimed.Recipe, recipe)) continue;
                // the same recipe as the last one dressed on this entity, else a new node
                if (!_entityAnchors.TryGetValue(entity.Address, out Engine_FxRecipes.EntityAnchor? anchor)
                    || !ReferenceEquals(anchor.Recipe, recipe) || !GodotObject.IsInstanceValid(anchor.Node))
                {
                    // The previous node is freed when a different recipe claims this address or
                    // its node was freed.
                    if (anchor != null) Drop(anchor);
                    // The node name holds the recipe id and the entity address as eight uppercase
                    // hex digits.
                    anchor = new EntityAnchor { Node = new Node3D { Name = $"RecipeEntity_{recipe.Id}_{entity.Address:X8}" }, Recipe = recipe };
                    parent.AddChild(anchor.Node);
                    // The entity node gets the same light, pieces and attachments as an anchor,
                    // but no tint, because it is a plain Node3D.
                    DressChildren(anchor.Node, recipe, anchor.Children);
                    _entityAnchors[entity.Address] = anchor;
                    string key = recipe.Id + "|entity|" + entity.RecordHash.ToString("x8");
                    if (_reported.Add(key))
                        GD.Print($"[fx-recipes] {recipe.Id}: entity #{entity.RecordHash:x8} live — carries the pieces");
                }
                // Set every frame, so the node follows the entity; transformOf decides the frame
                // of reference.
                anchor.Node.GlobalTransform = transformOf(entity);
                anchor.Seen = true;
            }
        }
        // Any entity not seen this frame loses its pieces.
        List<uint>? gone = null;
        // Unseen addresses are collected first and removed after the loop, since removing during
        // enumeration would throw.
        foreach (var kv in _entityAnchors)
        {
            uint address = kv.Key;
            EntityAnchor held = kv.Value;
            if (held.Seen) continue;
            Drop(held);
            (gone ??= new List<uint>()).Add(address);
        }
        // gone stays null on frames where every anchor was seen.
        if (gone != null)
            foreach (uint address in gone) _entityAnchors.Remove(address);
    }

    /// <summary>
    /// Frees the listed children and then the node itself; skipped nodes are ones already freed.
    /// </summary>
    private static void Drop(Engine_FxRecipes.EntityAnchor anchor)
    {
        foreach (Node child in anchor.Children)
            if (GodotObject.IsInstanceValid(child)) child.QueueFree();
        anchor.Children.Clear();
        if (GodotObject.IsInstanceValid(anchor.Node)) anchor.Node.QueueFree();
    }

    /// <summary>
    /// What one dressed node wears: its recipe, the children to free on revert, whether it carries
    /// the pieces, and whether it sits on a base effect.
    /// </summary>
    private sealed class Applied
    {
        public Recipe Recipe = null!;
        public readonly List<Node> Children = new();
        public bool Anchored;
        public bool Named;
    }

    /// <summary>
    /// One entity's pieces node: the recipe that built it, its children, and whether ApplyEntities
    /// saw the entity this frame.
    /// </summary>
    private sealed class EntityAnchor
    {
        public Node3D Node = null!;
        public Recipe Recipe = null!;
        public readonly List<Node> Children = new();
        /// <summary>
        /// Reset to false at the start of each ApplyEntities call and set back to true for each
        /// entity that matches.
        /// </summary>
        public bool Seen;
    }
}
