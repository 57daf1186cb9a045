/*
 * Fills a GPU panel on each Refresh: a summary of draw, primitive and object counts for the
 * visible and shadow passes, video memory use and total pass time, plus a table of per-pass
 * timings. When pass capture is off, the summary ends with a hint on how to enable it.
 */
using Godot;

namespace Peldelix.Game;

public partial class GameDevTabGpu : GameDevTab
{
    public override string Title => "GPU";

    private readonly Label _summary = Readout();
    private readonly GameDevTable _passes = new(new[] { "pass", "last ms", "avg ms", "peak ms" }, 2);

    public GameDevTabGpu()
    {
        AddChild(_summary);
        Section("Render passes");
        AddChild(_passes);
    }

    public override void Refresh()
    {
        var stats = Peldelix.Core.Engine_RenderStats.Of(GameViewportNode);
        // Bytes per mebibyte, so a monitor value of 268,435,456 bytes prints as 256 MB.
        const double M = 1024.0 * 1024.0;
        var passes = Peldelix.Core.Engine_GpuPasses.Report();
        _summary.Text =
            $"gpu {stats.GpuMs:0.00} ms   " +
            $"passes total {Peldelix.Core.Engine_GpuPasses.LastTotalMs:0.00} ms   " +
            $"adapter {RenderingServer.GetVideoAdapterName()}\n" +
            $"              draws      prims (M)   objects\n" +
            $"visible  {stats.VisibleCalls,9}  {stats.VisiblePrims / 1e6,10:0.00}  {stats.VisibleObjects,8}\n" +
            $"shadow   {stats.ShadowCalls,9}  {stats.ShadowPrims / 1e6,10:0.00}  {stats.ShadowObjects,8}\n" +
            $"vram  total {Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed)/M:0} MB   textures {Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed)/M:0} MB   " +
            $"buffers {Performance.GetMonitor(Performance.Monitor.RenderBufferMemUsed)/M:0} MB" +
            (Peldelix.Core.Engine_GpuPasses.Available ? string.Empty
                : "\npasses: not captured — set gpu_profile = true in peldelix.toml and relaunch");

        var rows = new List<string[]>();
        // Rows are built only when the report holds a "passes" entry of exactly this list type;
        // otherwise the table is shown with no rows.
        if (passes.TryGetValue("passes", out var raw)
            && raw is List<Dictionary<string, object>> list)
            foreach (var p in list)
                rows.Add(new[]
                {
                    p["pass"] as string ?? "?",
                    System.FormattableString.Invariant($"{p["lastMs"]:0.000}"), System.FormattableString.Invariant($"{p["avgMs"]:0.000}"),
                    System.FormattableString.Invariant($"{p["peakMs"]:0.000}"),
                });
        _passes.Show(rows);
    }
}
