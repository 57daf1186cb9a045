/*
 * Tallies the SWF shape table of every discovered pub game and prints the results. Each game's SWF
 * is loaded and built into a document, and each shape's contours are grouped by the fill style
 * they reference. For each group, the census records how many rings it has and which fill kind it
 * uses, alongside per-shape stroke and open-contour counts. Per-game lines come first, followed by
 * cross-game summaries. The exit code is 1 when no source or catalogue is found, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Titles.Fable2.PubGames;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// A read-only census of the SWF shape table across every pub game: how the
/// fill groups divide by fill kind, how many rings each group carries, and how
/// many shapes bring strokes or open contours with them.
/// </summary>
public partial class SwfShapeCensus : SceneTree
{
    public override void _Initialize()
    {
        string source = Engine_GameData.ResolveWhere(
            c => PubGamesCatalog.ResolveRoot(c).Length > 0);
        if (source.Length == 0)
        {
            GD.Print("[swfcensus] no pub games found");
            Quit(1);
            return;
        }
        PubGamesSet? set = PubGamesCatalog.Discover(source);
        if (set is null)
        {
            GD.Print("[swfcensus] the catalogue found nothing");
            Quit(1);
            return;
        }

        // Ordinal sorting keeps the printed kind order stable across runs.
        SortedDictionary<string, int> fillKinds = new(StringComparer.Ordinal);
        SortedDictionary<int, int> fillRings = new();
        int[] total = [0, 0, 0, 0, 0, 0];   // shapes, fill groups, with strokes, open contours, largest
        foreach (PubGameEntry game in set.Games)
        {
            SwfFile? file = SwfFile.TryLoad(System.IO.File.ReadAllBytes(game.SwfPath), out string err);
            if (file is null) { GD.Print($"[swfcensus] {game.Name}: {err}"); continue; }
            SwfDocument document = SwfDocument.Build(file);

            int shapes = 0, fillGroups = 0, withStrokes = 0, openContours = 0, largest = 0;
            foreach ((int id, SwfShape shape) in document.Shapes)
            {
                shapes++;
                // A shape without geometry still counts toward the shape total but adds nothing
                // else.
                if (!document.Geometry.TryGetValue(id, out SwfGeometry? geometry)) continue;
                if (geometry.Strokes.Count > 0) withStrokes++;
                openContours += geometry.OpenContours;

                // Fill styles are 1-based, so 0 and out-of-range indices are skipped, and the
                // lookup below uses fill - 1.
                Dictionary<int, int> rings = new();
                foreach (SwfContour c in geometry.Contours)
                    if (c.FillStyle > 0 && c.FillStyle <= shape.FillStyles.Count)
                        rings[c.FillStyle] = rings.GetValueOrDefault(c.FillStyle) + 1;
                foreach ((int fill, int count) in rings)
                {
                    fillGroups++;
                    largest = Math.Max(largest, count);
                    fillRings[count] = fillRings.GetValueOrDefault(count) + 1;
                    SwfFillKind kind = shape.FillStyles[fill - 1].Kind;
                    string label = kind.ToString();
                    fillKinds[label] = fillKinds.GetValueOrDefault(label) + 1;
                }
            }
            GD.Print($"[swfcensus] {game.Name}: {shapes} shape(s), {fillGroups} fill group(s), {withStrokes} with strokes, {openContours} open contour(s), " +
                     $"largest group {largest} ring(s)");
            // Slot 4 keeps the maximum over games rather than a sum.
            total[0] += shapes; total[1] += fillGroups; total[2] += withStrokes; total[3] += openContours; total[4] = Math.Max(total[4], largest);
        }

        GD.Print("[swfcensus] fill kinds across every game:");
        int grand = 0;
        // When no fill kinds were seen, grand stays 0, but the loop below then has nothing to
        // print, so nothing divides by it.
        foreach ((string _, int count) in fillKinds) grand += count;
        foreach ((string kind, int count) in fillKinds)
            GD.Print($"[swfcensus]   {kind,-28} {count,6}  {100.0 * count / grand:0.0}%");

        GD.Print("[swfcensus] rings per fill group:");
        int singles = 0;
        foreach ((int rings, int count) in fillRings)
        {
            // Singles stays 0 if no group has exactly one ring.
            if (rings == 1) singles = count;
            // Counts of 1 to 8 rings always print, while rarer counts print only when common; for
            // example, 12 rings in 30 groups is hidden, but in 60 groups it prints.
            if (rings <= 8 || count > 50)
                GD.Print($"[swfcensus]   {rings,4} ring(s) {count,6}");
        }
        // Math.Max guards the percentage when no fill group was found.
        GD.Print($"[swfcensus] {total[0]} shape(s), {total[1]} fill group(s), {singles} of them a single ring ({100.0 * singles / Math.Max(total[1], 1):0.0}%), " +
                 $"largest {total[4]} ring(s), {total[2]} shape(s) with strokes");
        Quit(0);
    }
}
