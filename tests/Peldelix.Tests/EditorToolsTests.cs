using Peldelix.EditorTools;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The editor scan handshake: a click marks the request, a later drain runs the scan once it is safe.</summary>
public sealed class EditorToolsTests
{
    [Fact]
    public void A_scan_request_waits_out_a_running_scan_or_import_and_runs_once()
    {
        var request = new EditorScanRequest();
        int scans = 0;

        request.TryRun(false, false, () => scans++);
        Assert.Equal(0, scans);

        request.Request();
        request.TryRun(true, false, () => scans++);
        request.TryRun(false, true, () => scans++);
        Assert.Equal(0, scans);

        // A request made while the scan runs queues one more run.
        request.TryRun(false, false, () => { scans++; request.Request(); });
        request.TryRun(false, false, () => scans++);
        request.TryRun(false, false, () => scans++);
        Assert.Equal(2, scans);
        Assert.False(request.Pending);
    }
}
