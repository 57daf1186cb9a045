namespace Peldelix.Save;

/// <summary>
/// Finding one save on disk.
/// </summary>
public static class Engine_SaveDirectory
{
    /// <summary>
    /// The file a save directory must hold to count as a save.
    /// </summary>
    public const string MainSave = "mainsave.bin";

    /// <summary>
    /// The save directory for a name under a profile folder.
    /// </summary>
    /// <remarks>
    /// Nothing is returned for a name that is not a plain folder name, nor for a directory that holds no
    /// <see cref="MainSave"/>.
    /// </remarks>
    public static string? Find(string? profileDirectory, string? saveName)
    {
        // Uses the active title's id.
        return Find(profileDirectory, saveName, Core.Engine_Title.Active.TitleId);
    }

    public static string? Find(string? profileDirectory, string? saveName, uint titleId)
    {
        if (string.IsNullOrEmpty(profileDirectory) || string.IsNullOrEmpty(saveName))
        {
            return null;
        }
        // Rejecting invalid file-name characters rules out path separators. "." and ".." pass that
        // test, so they are checked separately to keep the path inside the save folder.
        if (saveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || saveName is "." or "..")
        {
            return null;
        }

        string candidate = Path.Combine(
            Engine_SaveLayout.SaveGames(profileDirectory, titleId), saveName);
        // An existing directory without mainsave.bin still yields null.
        return File.Exists(Path.Combine(candidate, MainSave)) ? candidate : null;
    }
}
