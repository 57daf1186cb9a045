namespace Peldelix.EditorTools;

/// <summary>
/// Deferral handshake for the editor scan: the click only marks the request, and a
/// later drain runs the actual scan once it is safe to do so.
/// </summary>
public sealed class EditorScanRequest
{
    public bool Pending { get; private set; }

    public void Request() => Pending = true;

    public void Cancel() => Pending = false;

    /// <summary>Run <paramref name="scan"/> once the drain is clear. The in-flight and
    /// import guards hold the request for the next call instead of dropping it.</summary>
    public void TryRun(bool scanning, bool importing, System.Action scan)
    {
        // While a scan or import is in progress the request stays pending and runs on a later
        // call.
        if (!Pending || scanning || importing)
            return;
        // Cleared before scanning, so a Request made during the scan queues another run. If scan
        // throws, the request is already gone.
        Pending = false;
        scan();
    }
}
