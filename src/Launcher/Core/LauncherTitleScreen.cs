using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Launcher.Core;

/// <summary>
/// A single launcher info tab. Name is the tab label, Source selects the
/// content, and Text is only used for BuiltIn tabs.
/// </summary>
public sealed record LauncherInfoTab(string Name, LauncherInfoSource Source, string Text = "");

/// <summary>
/// Backgrounds and credits for the launcher's rotating image presentation.
/// BundledDirectory and ExternalDirectory hold the background images;
/// Credits maps image keys to credit text shown while that image is visible.
/// </summary>
public sealed record LauncherBackgrounds(
    string BundledDirectory,
    string ExternalDirectory,
    IReadOnlyDictionary<string, string> Credits);

public sealed record LauncherLink(string Label, string Url);

/// <summary>
/// Presents one title's launcher page: the wordmark and window title, a status
/// badge with hover description, an optional warning message, info tabs,
/// rotating backgrounds and about links.
/// </summary>
/// <remarks>
/// Implementations are installed through Register; with no implementation
/// registered the launcher uses Plain, which only supplies the title.
/// </remarks>
public abstract class LauncherTitleScreen
{
    /// <summary>
    /// Keyed by title. All access goes through lock(Registered).
    /// </summary>
    private static readonly Dictionary<Engine_Title, LauncherTitleScreen> Registered = new();

    public static void Register(LauncherTitleScreen screen)
    {
        lock (Registered)
        {
            // A later registration for the same title replaces the earlier one.
            Registered[screen.Title] = screen;
        }
    }

    /// <summary>Screen for the title the game will launch.</summary>
    public static LauncherTitleScreen Active => For(Engine_Title.Active);

    public static LauncherTitleScreen For(Engine_Title title)
    {
        lock (Registered)
        {
            // An unregistered title gets a fresh Plain on every call. Nothing is cached, so two
            // calls do not return the same instance.
            return Registered.TryGetValue(title, out var screen) ? screen : new Plain(title);
        }
    }

    /// <summary>
    /// Unified header wordmark in BBCode, colored per portion.
    /// </summary>
    public const string UnifiedWordmark = "[color=#e8dcc2]FABLE[/color]" +
                                          "[color=#daa520]:[/color]" +
                                          "[color=#e8dcc2] RETURN TO ALBION[/color]";

    public abstract Engine_Title Title { get; }
    /// <summary>
    /// Plain overrides only Title, so it keeps these defaults: the unified wordmark, the default
    /// window title, no badge, no backgrounds and empty tab and link lists.
    /// </summary>
    public virtual string Wordmark => UnifiedWordmark;
    public virtual string WindowTitle => LauncherTheme.DefaultWindowTitle;
    public virtual string StatusBadge => null;
    public virtual string StatusTooltip => string.Empty;
    public virtual string WarningText => string.Empty;
    public virtual LauncherBackgrounds Backgrounds => null;
    public virtual IReadOnlyList<LauncherInfoTab> InfoTabs => Array.Empty<LauncherInfoTab>();
    public virtual IReadOnlyList<LauncherLink> AboutLinks => Array.Empty<LauncherLink>();

    private sealed class Plain : LauncherTitleScreen
    {
        public Plain(Engine_Title title)
        {
            Title = title;
        }

        public override Engine_Title Title { get; }
    }
}
