using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Godot.Collections;
using Peldelix.Core;
using Peldelix.Titles.Fable2.PubGames;
using Peldelix.Textures;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Checks that the pub games' textures go through the texture enhancer, that a
/// second build of the same set is served from the cache, and that the stage's
/// rasters grow with the texture scale.
/// </summary>
public partial class PubGameTexProbe : SceneTree
{
    /// <summary>The number of checks that have run.</summary>
    private int _checks;

    /// <summary>The number of checks that have failed.</summary>
    private int _failures;

    /// <summary>
    /// The edge length at which a texture is reported as capped.
    /// </summary>
    private const int DefaultMaxEdge = 2048;

    /// <inheritdoc/>
    public override void _Initialize()
    {
        // Enhancement is switched on before any texture work, so PerFile and both builds run with
        // it on.
        Engine_TexEnhance.SetEnabled(true);
        GD.Print($"[pubtex] backend {Engine_TexEnhance.BackendId}, enabled {Engine_TexEnhance.Enabled}");

        var data = Engine_GameData.ResolveWhere(candidate =>
            PubGamesCatalog.ResolveRoot(candidate).Length > 0);

        // Unlike the stage probe, a missing install is recorded as a failing check, so Finish
        // exits 1.
        Check("game data with pub games in it was found", data.Length > 0, data);
        if (data.Length == 0) { Finish(); return; }

        string root = PubGamesCatalog.ResolveRoot(data);
        GD.Print("[pubtex] pubgames at " + root);

        PubGamesSet? set = PubGamesCatalog.Discover(data);
        Check("the catalogue discovered a set", set != null, data);
        if (set == null) { Finish(); return; }

        GD.Print($"[pubtex] {set.Games.Count} game(s), {set.SharedTextures.Count} shared texture(s)");

        // EndToEnd reads the cache counters as deltas from its own start, so whatever PerFile did
        // to them does not count.
        PerFile(set);
        EndToEnd(set);
        RasterScale(set);
        Finish();
    }

    /// <summary>
    /// Builds the Keystone stage at two raster scales from one parse, and checks
    /// the rasters grow with it while the sprites and nodes stay the same.
    /// </summary>
    private void RasterScale(PubGamesSet set)
    {
        PubGameEntry? entry = null;
        foreach (var candidate in set.Games)
        {
            if (candidate.Name.Contains("keystone", StringComparison.OrdinalIgnoreCase))
            {
                entry = candidate;
            }
        }
        // EndToEnd, which runs earlier, has already recorded a failing check when keystone is
        // absent or its swf does not load, so these returns add none.
        if (entry == null)
        {
            return;
        }

        // Parse once: both rasters are built from the same document, so the
        // delta is the re-raster's alone, not a re-parse's.
        var file = SwfFile.TryLoad(File.ReadAllBytes(entry.SwfPath), out string error);
        if (file == null)
        {
            return;
        }
        var document = SwfDocument.Build(file);

        var at1 = PubGameTextures.Build(set, entry, document, 0);
        var stage = new SwfStage(document, file.FrameSize, at1.Resolve);
        var parent = new Node2D();
        var scene = new SwfScene(stage, parent);

        // Only Sync is timed; the measuring below is outside it.
        var watch = Stopwatch.StartNew();
        scene.Sync();
        watch.Stop();

        Measure(parent, out int sprites1, out long pixels1, out int edge1, out int cap1);
        int nodes1 = CountNodes(parent);

        Check("the board rasterizes at 1x", sprites1 > 0, $"{sprites1} sprite(s)");

        // The second Sync runs on the same scene and parent, so the counts below compare directly
        // against the 1x ones.
        scene.TextureScale = 2.5f;
        var watch2 = Stopwatch.StartNew();
        scene.Sync();
        watch2.Stop();

        Measure(parent, out int sprites25, out long pixels25, out int edge25, out int cap25);
        int nodes25 = CountNodes(parent);

        // Dividing by 262144 prints MB as if each pixel took four bytes: 1,048,576 pixels print as
        // 4.0.
        GD.Print($"[pubtex] raster 1.0x: {sprites1} texture(s), {pixels1 / 262144.0:0.0} MB, "
            + $"largest edge {edge1}, {cap1} at the {DefaultMaxEdge} cap, {watch.ElapsedMilliseconds} ms");
        GD.Print($"[pubtex] raster {2.5f:0.0}x: {sprites25} texture(s), {pixels25 / 262144.0:0.0} MB, "
            + $"largest edge {edge25}, {cap25} at the {DefaultMaxEdge} cap, {watch2.ElapsedMilliseconds} ms");

        Check("the rebuild produces the same number of sprites", sprites1 == sprites25,
            $"{sprites1} then {sprites25}");

        // A zero 1x count gives a ratio of 0, failing the check instead of dividing by zero.
        double ratio = pixels1 == 0 ? 0 : (double)pixels25 / pixels1;
        // Scaling both edges by 2.5 gives at most 2.5 × 2.5 = 6.25 times the pixels; 6.35 leaves a
        // small margin above that, and the ratio must stay above 2.5.
        Check($"the pixel count grows substantially, up to {6.25f:0.0}x", ratio > 2.5 && ratio <= 6.35,
            $"{ratio:0.00}x");

        // Equal counts mean the second Sync left no nodes from the first behind alongside its own.
        Check("no orphaned nodes survive the rebuild", nodes1 == nodes25, $"{nodes1} then {nodes25}");

        parent.QueueFree();
    }

    /// <summary>
    /// Counts the sprites under a subtree and the distinct textures they hold.
    ///
    /// <para>
    /// A texture can be shared between sprites, so one texture's pixels are
    /// counted once, not once per sprite.
    /// </para>
    /// </summary>
    ///
    /// <param name="node">The subtree to measure.</param>
    ///
    /// <param name="sprites">Receives the number of sprites.</param>
    ///
    /// <param name="pixels">Receives the summed pixel count of the distinct textures.</param>
    private static void Measure(Node node, out int sprites, out long pixels)
    {
        Measure(node, out sprites, out pixels, out _, out _);
    }

    private static void Measure(Node node, out int sprites, out long pixels, out int maxEdge, out int atCap)
    {
        var seen = new HashSet<ulong>();
        Walk(node, seen, out sprites, out pixels, out maxEdge, out atCap);
    }

    private static void Walk(Node node, HashSet<ulong> seen, out int sprites, out long pixels, out int maxEdge, out int atCap)
    {
        sprites = 0;
        pixels = 0;
        maxEdge = 0;
        atCap = 0;

        foreach (Node child in node.GetChildren())
        {
            if (child is Sprite2D sprite && sprite.Texture != null)
            {
                int w = sprite.Texture.GetWidth();
                int h = sprite.Texture.GetHeight();
                // Only the first sprite seen holding a given texture adds to any total, so sprites
                // here counts distinct textures and a shared texture's pixels count once.
                if (seen.Add(sprite.Texture.GetInstanceId()))
                {
                    sprites++;
                    pixels += (long)w * h;
                    maxEdge = Math.Max(maxEdge, Math.Max(w, h));
                    // An edge at or above DefaultMaxEdge counts as capped: 2048x16 counts,
                    // 2047x2047 does not.
                    if (Math.Max(w, h) >= DefaultMaxEdge)
                    {
                        atCap++;
                    }
                }
            }

            // Recurses into every child, sprite or not, sharing one seen set so a texture met in
            // two branches still counts once.
            Walk(child, seen, out int s, out long p, out int e, out int c);
            sprites += s;
            pixels += p;
            maxEdge = Math.Max(maxEdge, e);
            atCap += c;
        }
    }

    /// <summary>
    /// Counts every node under <paramref name="node"/> — the subtree, itself
    /// included. Used to show a rebuild does not orphan anything it adds and
    /// takes with it.
    /// </summary>
    ///
    /// <param name="node">The subtree to count.</param>
    ///
    /// <returns>The number of nodes — 1 for <paramref name="node"/> alone.</returns>
    private static int CountNodes(Node node)
    {
        int total = 1;
        foreach (Node child in node.GetChildren())
        {
            total += CountNodes(child);
        }
        return total;
    }

    /// <summary>
    /// Runs the texture enhancement over every .dds the set names and checks
    /// where it routes: enhances, or declines by policy.
    /// </summary>
    private void PerFile(PubGamesSet set)
    {
        // Shared textures come first, then each game's backgrounds; a path named twice is
        // processed twice.
        var paths = new List<string>(set.SharedTextures);
        foreach (var entry in set.Games)
        {
            paths.AddRange(entry.Backgrounds);
        }

        Check("the set names at least one texture", paths.Count > 0, $"{paths.Count}");

        int enhanced = 0;
        int declined = 0;

        foreach (string path in paths)
        {
            byte[] bytes = File.ReadAllBytes(path);
            var probe = new Image();
            // A file that does not decode fails its check and is counted neither as enhanced nor
            // as declined.
            if (probe.LoadDdsFromBuffer(bytes) != Error.Ok)
            {
                Check($"{Path.GetFileName(path)} decodes", false, "LoadDdsFromBuffer failed");
                continue;
            }

            int w = probe.GetWidth();
            int h = probe.GetHeight();

            var policy = Engine_TexSemantic.For(TexSemantic.Ui);
            // A wanted scale of 1 or below means the policy declines, and the enhancer is then
            // expected to return null.
            int wanted = Engine_TexSemantic.TargetScale(w, h, policy);

            var image = Engine_TexLibrary.EnhanceDecoded(
                bytes, probe, TexSemantic.Ui, true, Path.GetFileName(path));

            if (wanted <= 1)
            {
                declined++;
                Check($"{Path.GetFileName(path)} {w}x{h} is left alone", image == null,
                    image == null ? "declined" : "enhanced anyway");
            }
            else
            {
                enhanced++;
                // A null result skips the compression check, since there is no image to inspect.
                if (image == null)
                {
                    Check($"{Path.GetFileName(path)} {w}x{h} enhances", false,
                        $"policy wanted {wanted}x, the backend produced nothing");
                    continue;
                }

                // Each edge must be multiplied by exactly the wanted scale: 256x128 at 2 must come
                // back 512x256.
                Check($"{Path.GetFileName(path)} {w}x{h} -> {image.GetWidth()}x{image.GetHeight()}",
                    image.GetWidth() == w * wanted && image.GetHeight() == h * wanted,
                    $"expected {w * wanted}x{h * wanted}");
                Check($"{Path.GetFileName(path)} comes back uncompressed", !image.IsCompressed(),
                    image.GetFormat().ToString());
            }
        }

        GD.Print($"[pubtex] {enhanced} enhanced, {declined} left alone by policy");
    }

    /// <summary>
    /// Builds Keystone's textures twice and compares what the cache did.
    /// </summary>
    private void EndToEnd(PubGamesSet set)
    {
        PubGameEntry? entry = null;
        foreach (var candidate in set.Games)
        {
            if (candidate.Name.Contains("keystone", StringComparison.OrdinalIgnoreCase))
            {
                entry = candidate;
                break;
            }
        }
        Check("keystone is in the set", entry != null, string.Empty);
        if (entry == null) { return; }

        var file = SwfFile.TryLoad(File.ReadAllBytes(entry.SwfPath), out string error);
        Check("keystone's game.swf loads", file != null, error);
        if (file == null) { return; }

        var document = SwfDocument.Build(file);

        long hits0 = Engine_TexCache.Hits;
        long stores0 = Engine_TexCache.Stores;

        var watch1 = Stopwatch.StartNew();
        var first = PubGameTextures.Build(set, entry, document, 0);
        watch1.Stop();
        // Each build's hits and stores are its own: hits0 and stores0 drop anything counted before
        // this method, and the first build's counts are subtracted from the second's.
        long h1 = Engine_TexCache.Hits - hits0;
        long s1 = Engine_TexCache.Stores - stores0;

        var watch2 = Stopwatch.StartNew();
        var second = PubGameTextures.Build(set, entry, document, 0);
        watch2.Stop();
        long h2 = Engine_TexCache.Hits - hits0 - h1;
        long s2 = Engine_TexCache.Stores - stores0 - s1;

        GD.Print($"[pubtex] build 1: {watch1.ElapsedMilliseconds} ms, {h1} hit, {s1} store");
        GD.Print($"[pubtex] build 2: {watch2.ElapsedMilliseconds} ms, {h2} hit, {s2} store");
        GD.Print($"[pubtex] {first.Bindings.Count} binding(s), {first.Unbound.Count} unbound");

        Check("the build bound at least one texture", first.Bindings.Count > 0, string.Empty);
        Check("both builds agree on the bindings", first.Bindings.Count == second.Bindings.Count,
            $"{first.Bindings.Count} then {second.Bindings.Count}");
        // With the same set, entry and document, the second build is expected to find everything
        // already stored.
        Check("the second build stores nothing new", s2 == 0, $"{s2} store(s)");

        // Only when the first build stored something is there anything for
        // the second build to read back.
        if (s1 > 0)
        {
            // Runs only when s1 > 0: a first build that stored nothing leaves nothing to read
            // back, and no check is recorded.
            Check("the second build reads from the cache", h2 > 0, $"{h2} hit(s)");
        }
    }

    /// <summary>
    /// Records one check. A failing check makes the probe exit non-zero.
    /// </summary>
    ///
    /// <param name="what">What was being checked.</param>
    ///
    /// <param name="ok">Whether it held.</param>
    ///
    /// <param name="detail">Anything worth printing beside the verdict.</param>
    private void Check(string what, bool ok, string detail)
    {
        _checks++;
        if (!ok) { _failures++; }

        string suffix = detail.Length == 0 ? string.Empty : "  [" + detail + "]";
        GD.Print($"[pubtex] {(ok ? "ok  " : "FAIL")} {what}{suffix}");
    }

    /// <summary>
    /// Reports the verdict and quits with a status that says how it went.
    /// </summary>
    private void Finish()
    {
        // The enhancer library reports before the verdict, on pass or fail.
        Engine_TexLibrary.Report();
        GD.Print(_failures == 0
            ? $"[pubtex] PROBE PASS — {_checks} check(s)"
            : $"[pubtex] PROBE FAIL — {_failures} of {_checks} check(s)");
        Quit(_failures == 0 ? 0 : 1);
    }
}
