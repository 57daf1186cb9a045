namespace Peldelix.Ui;

using System.Numerics;

/* IUiSurfaceView -- the evidence surface: whether shipped art is present and
   the last report. */
public interface IUiSurfaceView {
    /// <summary>
    /// HasShippedArt is read on its own rather than parsed from LastReport.
    /// </summary>
    bool HasShippedArt { get; }
    string LastReport { get; }
}
