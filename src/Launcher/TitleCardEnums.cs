/*
 * Title card action kinds, with None as the default, and overflow menu actions.
 */
namespace Peldelix.Launcher;

public enum TitleCardActionKind
{
    None,
    Play,
    Install,
    BuildGameCode,
    DownloadRuntime,
}

public enum TitleCardOverflowAction
{
    RunAsAdmin,
    OpenDataFolder,
    ManageInstall,
    ManageMods,
    ViewSaves,
}
