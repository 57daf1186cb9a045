using Peldelix.AndroidRuntime;

namespace Peldelix.Launcher.Core;

public static partial class RuntimeConfig
{
    /// <summary>Whether the settings menu lists the row on this platform's menu.</summary>
    public static bool ShouldShowCVar(RuntimeCVarDefinition definition) => AndroidLauncherSettings.Shows(definition.Name);
}
