using Peldelix.Core;
using Peldelix.Launcher.Core;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The Fable 3 launcher title screen, registered when the module loads.
/// </summary>
public sealed class Fable3LauncherScreen : LauncherTitleScreen
{
    /// <summary>
    /// This runs when the module loads, so the screen is registered without any explicit call.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterScreen() => LauncherTitleScreen.Register(new Fable3LauncherScreen());

    /// <summary>
    /// The About card takes the settings file name and mod extension from this title.
    /// </summary>
    public override Engine_Title Title => Engine_Title.Fable3;

    public override string Wordmark => LauncherTitleScreen.UnifiedWordmark;
    /// <summary>
    /// The tooltip and the warning use different wording for the same experimental status.
    /// </summary>
    public override string StatusBadge => "Experimental";
    public override string StatusTooltip => "Fable 3 support is in early development and is not playable end-to-end yet.";
    public override string WarningText => "Fable 3 support is in early development and is not playable yet.";

    /// <summary>
    /// A single About card: Fable 3 is installed and built from the player's own disc
    /// but is not playable yet; its settings file and its mods are its own.
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<LauncherInfoTab> InfoTabs =>
    [
        new("About", LauncherInfoSource.Text,
            "[color=#6b5312][font_size=16]Fable 3[/font_size][/color]\n\n" +
            "[color=#2b221b]Fable 3 is installed and built from your own disc, beside Fable 2. Support is in early development: the game is not playable yet.[/color]\n\n" +
            "[color=#5a4e3e]Its settings are kept in " + Title.ConfigFileName + ", apart from Fable 2's, and only the settings Fable 3 reads are listed. Its mods are " + Title.ModExtension + " packages, in its own mods folder.[/color]"),
    ];
}
