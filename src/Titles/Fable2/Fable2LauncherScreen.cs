/*
 * Describes the launcher screen for this title: its wordmark, the window and warning text taken
 * from the shared theme, background art with per-image credits, three info tabs and one about
 * link. A module initializer registers a single instance when the assembly loads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peldelix.Core;
using Peldelix.Launcher.Core;

namespace Peldelix.Titles.Fable2;

public sealed class Fable2LauncherScreen : LauncherTitleScreen
{
    /// <summary>
    /// ModuleInitializer makes the runtime call this once before other code in the module runs, so
    /// no caller has to register the screen.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterScreen()
        => Register(new Fable2LauncherScreen());

    public override Engine_Title Title => Engine_Title.Fable2;

    public override string Wordmark => UnifiedWordmark;

    public override string WindowTitle => LauncherTheme.WindowTitle;

    public override string WarningText => LauncherTheme.WarningText;

    /// <summary>
    /// A new descriptor is built on every read, pairing the packaged background folder with the
    /// launcher's asset folder and the credit table.
    /// </summary>
    public override LauncherBackgrounds Backgrounds => new(
        "res://assets/launcher/backgrounds",
        LauncherPaths.GetLauncherAssetPath("backgrounds"),
        ArtCredits);

    public override IReadOnlyList<LauncherInfoTab> InfoTabs => Tabs;

    public override IReadOnlyList<LauncherLink> AboutLinks => Links;

    /// <summary>
    /// Credits are keyed by background name, compared case-insensitively, and only two names have
    /// an entry.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> ArtCredits =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["02"] = "Art by Lena Voss",
            ["03"] = "Art by Tomo Ilk",
        };

    /// <summary>
    /// The first two tabs leave their text empty and name a project source instead. Only the About
    /// tab carries its own text, written with BBCode color and font-size tags.
    /// </summary>
    static readonly LauncherInfoTab[] Tabs =
    [
        new(
            "Change Log",
            LauncherInfoSource.ProjectChangeLog,
            ""),
        new(
            "Credits",
            LauncherInfoSource.ProjectContributors,
            ""),
        new(
            "About",
            LauncherInfoSource.Text,
            "[color=#6b5312][font_size=16]Fable: Return to Albion[/font_size][/color]\n\n" +
            "[color=#2b221b]A unified native PC remaster and recompilation hub for Fable 2 and Fable 3, " +
            "built from your own Xbox 360 discs.[/color]\n\n" +
            "[color=#5a4e3e]" +
            "• Fable 2: Install, mod (.f2mod), and play directly from the launch dock.\n" +
            "• Fable 3 (Experimental): Early development support — install from disc and manage .f3mod packages alongside Fable 2." +
            "[/color]"),
    ];

    static readonly LauncherLink[] Links =
    [
        new("Fable: Return to Albion", "https://code.example/albion-team/Fable-Return-to-Albion"),
    ];
}
