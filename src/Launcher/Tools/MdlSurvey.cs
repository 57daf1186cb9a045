using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Builds a Godot preview mesh for every model in the archive set and reports.
///
/// Not a pretty picture but a tally of what does and does not build, because
/// "does it look right" is not one question, it is a few hundred. Most models
/// are stubs; of the ones that are not, every kind a build can fail with is
/// listed with examples.
///
/// Godot refuses a mesh with more than 256 surfaces, and a mesh merged to one
/// surface per material can exceed that without anything being wrong: a
/// testbed with hundreds of props of the same material has a lot of materials
/// across its meshes. TRUNCATED counts models that lost surfaces to that cap,
/// and "wanted" records how many the widest model actually needed, so the
/// capped models are findable and the number to raise it to is on screen.
/// </summary>
public partial class MdlSurvey : Node
{
    const int MaxMeshSurfaces = 256;

    [Export] public int Limit { get; set; }
    [Export] public int ReasonsShown { get; set; } = 12;
    [Export] public int ExamplesPerReason { get; set; } = 2;

    public override void _Ready()
    {
        var root = Engine_GameData.Resolve();
        if (root.Length == 0)
        {
            GD.Print("no game data found; set PELDELIX_GAME_DATA or stage assets/Fable2/game.");
            GetTree().Quit(1);
            return;
        }

        GD.Print("[mdl] mounting " + root);
        using var fs = BnkFileSystem.Mount(root);
        GD.Print($"[mdl] mounted {fs.FileCount:N0} files " +
            $"from {fs.Archives.Count} banks");

        var models = fs.EnumerateAllFiles()
            .Where(f => f.VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.VirtualPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A Limit of zero or less surveys everything. It is applied after sorting, so repeated
        // runs take the same first paths.
        if (Limit > 0 && models.Count > Limit)
            models = models.Take(Limit).ToList();
        GD.Print($"[mdl] surveying {models.Count:N0} models");

        int built = 0, stub = 0, failed = 0, unreadable = 0;
        int truncated = 0, widest = 0, demand = 0;
        long surfaces = 0;
        long vertices = 0;
        var over = new List<(string path, int wanted, int used)>();

        // by reason: count and a few examples.
        var reasons = new Dictionary<string, (int count, List<string> examples)>();

        ulong started = Time.GetTicksMsec();

        foreach (var entry in models)
        {
            byte[] bytes;
            try { bytes = entry.ReadAllBytes(); }
            catch (Exception ex)
            {
                unreadable++;
                Record(reasons, "read: " + ex.GetType().Name, entry.VirtualPath);
                continue;
            }

            // Demand is counted from the parsed geometry before the mesh is
            // built, so models that the surface cap truncates are found.
            if (Engine_MdlData.TryParseInfo(bytes, entry.VirtualPath, out var info, out _)
                && !info.IsStub && Engine_MdlGeometry.TryBuild(bytes, info, out var pieces))
            {
                // Only pieces with both vertices and triangles count toward demand, so empty
                // pieces don't inflate "wanted".
                int wanted = pieces.Count(g => g.VertexCount != 0 && g.TriangleCount != 0);
                if (wanted > demand) demand = wanted;
                // At exactly the cap, a model may need precisely 256 surfaces or may have been cut
                // to fit, so it is listed either way.
                if (wanted >= MaxMeshSurfaces)
                {
                    int materials = Engine_MdlMerge.ByMaterial(pieces).Count;
                    over.Add((entry.VirtualPath, wanted, materials));
                }
            }

            ArrayMesh? mesh;
            string reason;
            bool isStub;
            // An exception gets the "THREW" prefix, which keeps it grouped apart from the reasons
            // the builder reports itself.
            try { mesh = Engine_MdlMesh.TryCreateMesh(bytes, entry.VirtualPath, out reason, out isStub); }
            catch (Exception ex)
            {
                failed++;
                Record(reasons, "THREW " + ex.GetType().Name, entry.VirtualPath);
                continue;
            }
            // Stubs are checked before the null mesh so a header-only model is never counted as a
            // failure. Stubs are also left out of the percentage.
            if (isStub) { stub++; continue; }
            if (mesh == null)
            {
                failed++;
                // An empty reason would be an unreadable key, so it gets a placeholder.
                Record(reasons, reason.Length == 0 ? "(no reason given)" : reason, entry.VirtualPath);
                continue;
            }

            built++;
            int n = mesh.GetSurfaceCount();
            surfaces += n;
            for (int i = 0; i < n; i++) vertices += mesh.SurfaceGetArrayLen(i);
            // Godot keeping the maximum number of surfaces is treated as truncation, because a
            // mesh that needed exactly 256 looks the same as one cut down to 256.
            if (n >= MaxMeshSurfaces) truncated++;
            widest = Math.Max(widest, n);
        }

        double seconds = (Time.GetTicksMsec() - started) / 1000.0;
        // Stubs and unreadable models are excluded here. For example, 90 built and 10 failed
        // prints 90.0%.
        int total = built + failed;

        GD.Print(new string('-', 68));
        GD.Print($"[mdl] built      {built,7:N0}" +
            (total > 0 ? $"   ({built * 100.0 / total:F1}% of non-stub)" : string.Empty));
        GD.Print($"[mdl] stubs      {stub,7:N0}   (header only, no geometry present)");
        GD.Print($"[mdl] failed     {failed,7:N0}");
        GD.Print($"[mdl] unreadable {unreadable,7:N0}");
        GD.Print($"[mdl] surfaces   {surfaces,7:N0}   vertices {vertices:N0}");
        GD.Print($"[mdl] widest    {widest,7:N0}   surfaces Godot accepted (cap {MaxMeshSurfaces})");
        GD.Print($"[mdl] wanted    {demand,7:N0}   surfaces the widest model actually has");
        GD.Print($"[mdl] TRUNCATED {truncated,7:N0}   models lost surfaces to that cap");

        foreach (var (path, wanted, materials) in over)
            GD.Print($"[mdl]        {wanted,5:N0} surfaces / {materials,4:N0} materials  {path}");

        GD.Print($"[mdl] {seconds:F1}s for {models.Count:N0} models");

        if (reasons.Count > 0)
        {
            GD.Print(new string('-', 68));
            foreach (var (reason, (count, examples)) in
                reasons.OrderByDescending(pair => pair.Value.count).Take(ReasonsShown))
            {
                GD.Print($"[mdl] {count,6:N0}  {reason}");
                foreach (var example in examples)
                    GD.Print("[mdl]           " + example);
            }
            if (reasons.Count > ReasonsShown)
                GD.Print($"[mdl] ... and {reasons.Count - ReasonsShown} more distinct reasons");
        }

        GetTree().Quit(0);
    }

    void Record(Dictionary<string, (int, List<string>)> reasons, string reason, string path)
    {
        if (!reasons.TryGetValue(reason, out var record))
        {
            record = (0, new List<string>());
            reasons[reason] = record;
        }
        // Examples are capped per reason, but every occurrence is still counted.
        if (record.Item2.Count < ExamplesPerReason)
            record.Item2.Add(path);
        // The tuple is a value type, so `record` is a copy. The example list is shared by
        // reference and `Add` reaches it, but the incremented count has to be written back or it
        // stays at zero.
        reasons[reason] = (record.Item1 + 1, record.Item2);
    }
}
