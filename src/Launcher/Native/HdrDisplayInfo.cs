/*
 * Holds an HDR display query's outcome and status message, and deconstructs into just the HDR flag
 * and the nits range.
 */
namespace Peldelix.Launcher.Native;

public readonly record struct HdrDisplayInfo(
    bool Success,
    bool IsHdrActive,
    float PeakNits,
    float MinNits,
    string StatusMessage
) {
    public void Deconstruct(out bool isHdrActive, out float peakNits, out float minNits) {
        isHdrActive = IsHdrActive;
        peakNits = PeakNits;
        minNits = MinNits;
    }
}
