using System.IO;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Loads the title's achievement XDBF straight from a file. The host-bridge
/// build supplies an extraction-backed source instead (<c>HostUiSource</c>).
/// </summary>
public sealed class FileAchievementSource : Engine_UiSource
{
    readonly byte[] _xdbf;

    public FileAchievementSource(string xdbfPath)
    {
        // An empty path or a missing file leaves null, which GetTitleXdbf then returns.
        _xdbf = xdbfPath.Length != 0 && File.Exists(xdbfPath)
            ? File.ReadAllBytes(xdbfPath)
            : null;
    }

    public override byte[] GetTitleXdbf()
    {
        return _xdbf;
    }
}
