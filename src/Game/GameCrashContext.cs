/*
 * Each Tick adds frame time, and once two seconds have built up it builds one line of adapter,
 * memory, window, viewport and uptime figures and passes it to HostBridge.NoteEngineState. The
 * adapter text is queried once and cached, while the other figures are re-read at every report.
 * All numbers use the invariant culture.
 */
using System.Globalization;
using Godot;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>Engine context for crash reports, refreshed at most every two seconds.</summary>
public static class GameCrashContext
{
    const double Interval = 2.0, Megabyte = 1048576.0;

    static double _elapsed = Interval;       // The first tick is due immediately.
    /// <summary>
    /// Empty means the adapter has not been queried yet; after the first report it is reused.
    /// </summary>
    static string _adapter = string.Empty;

    public static void Tick(Node node, double delta)
    {
        _elapsed += delta;
        if (_elapsed < Interval)
            return;

        // Resetting to zero drops any excess, so a 5-second frame yields one report, not several.
        _elapsed = 0;
        if (_adapter.Length == 0)
            _adapter = $"{RenderingServer.GetVideoAdapterName()} " +
                $"({RenderingServer.GetCurrentRenderingDriverName()} " +
                $"{RenderingServer.GetVideoAdapterApiVersion()})";
        var viewport = node.GetViewport();
        var window = DisplayServer.WindowGetSize();
        var view = viewport.GetVisibleRect().Size;
        HostBridge.NoteEngineState(string.Create(CultureInfo.InvariantCulture,
            $"adapter {_adapter}; video {Mb(Performance.Monitor.RenderVideoMemUsed)} MB " +
            $"(textures {Mb(Performance.Monitor.RenderTextureMemUsed)}, " +
            $"buffers {Mb(Performance.Monitor.RenderBufferMemUsed)}); " +
            $"managed {GC.GetTotalMemory(false) / Megabyte:0} MB; " +
            $"window {window.X}x{window.Y} mode {DisplayServer.WindowGetMode()}; " +
            $"view {view.X:0}x{view.Y:0} " +
            $"scale {viewport.Scaling3DScale:0.##} {viewport.Scaling3DMode}; " +
            $"msaa {viewport.Msaa3D}; " +
            $"objects {Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame):0}; " +
            $"up {Time.GetTicksMsec() / 1000.0:0} s"));
    }

    /// <summary>
    /// Converts a byte monitor to whole megabytes, e.g. 3145728 / 1048576 gives "3".
    /// </summary>
    static string Mb(Performance.Monitor monitor)
        => (Performance.GetMonitor(monitor) / Megabyte).ToString("0", CultureInfo.InvariantCulture);
}
