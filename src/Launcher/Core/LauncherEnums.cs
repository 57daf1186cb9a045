/*
 * Launcher enumerations for info sources, the primary action, runtime console variable types,
 * setting tiers, settings tabs and update channels, each numbered from zero in declaration order.
 */
namespace Peldelix.Launcher.Core;

public enum LauncherInfoSource
{
    ProjectChangeLog,
    ProjectContributors,
    Text,
}

public enum PrimaryAction
{
    Install,
    DownloadBuild,
    RuntimeMissing,
    Launch,
}

public enum RuntimeCVarType
{
    Bool,
    Int,
    Double,
    String,
}

public enum SettingTier
{
    Essential,
    Advanced,
    Developer,
}

public enum SettingsTab
{
    Display,
    Graphics,
    Gameplay,
    Controls,
    Keybindings,
    Developer,
}

public enum UpdateChannel
{
    Release,
    Nightly,
}
