using System.Collections.Generic;
using Peldelix.Host;
using Peldelix.Text;

namespace Peldelix.Ui;

/// <summary>
/// The host's state for a bulletin page to read this frame — already assembled, so a
/// provider fills wording and never parses a replicated value.
/// </summary>
public readonly struct Engine_UiPageContext
{
    /// <summary>Which modal state is up — what a page's prompt legend reads.</summary>
    public required uint ScreenId { get; init; }

    /// <summary>The committed row, so a page's contribution follows what it is shown for.</summary>
    public required Engine_UiExpandableMenu.Item Row { get; init; }

    /// <summary>Vitals, for the state page.</summary>
    public required HostBridge.HeroVitals Vitals { get; init; }

    /// <summary>The hero's derived figures, for the classes and skills pages.</summary>
    public required HostBridge.HeroDerived Hero { get; init; }

    /// <summary>Completed quests, for the log page.</summary>
    public required List<HostBridge.CompletedQuest> Quests { get; init; }

    /// <summary>Where the crime levels stand, for the file page.</summary>
    public required HostBridge.CrimeScreen Crime { get; init; }

    /// <summary>The atlas — total regions, and how many of them are explored.</summary>
    public required HostBridge.WorldMapRegion WorldMap { get; init; }

    /// <summary>The option record, for the options page's committed values.</summary>
    public required HostBridge.GameOptions Options { get; init; }

    /// <summary>The native sliders, for the options page.</summary>
    public required HostBridge.OptionSliders Sliders { get; init; }

    /// <summary>The term database, so a page's legend resolves as the surface's own do.</summary>
    public required Engine_BabelDatabase Strings { get; init; }

    /// <summary>
    /// Whether the host's options bulletin is the one up right now.
    /// </summary>
    public bool OptionsPageOpen { get; init; }

    /// <summary>
    /// Whether the host's rows are served for the page.
    /// </summary>
    public bool HostRows { get; init; }
}
