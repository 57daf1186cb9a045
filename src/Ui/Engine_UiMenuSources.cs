/*
 * Maps source names to row providers that fill menus, turning a "name:argument" string into rows.
 * Built-in and game-registered providers hand back rows unchanged, while rows from providers added
 * through Register are marked FromMod. The capture and spawn sources read the menu rows published
 * for the current screen and keep only the children of one parent. They supply nothing when
 * BoundScreen names a screen other than the one the source reports. Warnings for unknown sources
 * and screen mismatches are printed once per distinct name or screen pair.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Mods;

namespace Peldelix.Ui;

public static class Engine_UiMenuSources
{
    /// <summary>
    /// Equals uint.MaxValue; a source reporting this value as its screen is printed as the front
    /// end.
    /// </summary>
    public const uint AnyScreen = 4294967295u;

    public readonly record struct Row(string Name, string Label, string Icon, int EventType, uint Id, int Rating,
        bool Committable, bool Ghosted = false, string? Command = null, string Group = "", string GroupTag = "",
        bool IsHeader = false, bool Emphasised = false, bool Counted = true, bool Unviewed = false,
        Engine_UiMenuConstants.Emphasis Emphasis = Engine_UiMenuConstants.Emphasis.None,
        bool HostOnly = false, bool FromMod = false,
        uint Instance = 0);

    public delegate IReadOnlyList<Row> Provider(string? argument);

    // BoundScreen bounds the capture to the screen being laid out; AnyScreen
    // lets every capture through.
    public static uint BoundScreen { get; set; } = AnyScreen;

    /// <summary>
    /// A mismatch is logged only the first time each (bound, held) pair is seen, so repeated
    /// layouts do not flood the output.
    /// </summary>
    private static bool CaptureIsOurs()
    {
        if (BoundScreen == AnyScreen)
        {
            return true;
        }
        uint held = Engine_UiSource.Current.MenuScreenId();
        if (held == BoundScreen)
        {
            return true;
        }
        if (ReportedMismatch.Add((BoundScreen, held)))
        {
            GD.Print($"[menu-source] screen {BoundScreen} asked for the capture, which " +
                     $"states screen {(held == AnyScreen ? "none (front end)" : held.ToString())}" +
                     $" — supplying nothing rather than another screen's rows.");
        }
        return false;
    }

    public static IReadOnlyList<Row> CaptureRows(string? parent)
    {
        if (!CaptureIsOurs())
        {
            return None;
        }
        ulong id;
        return SpawnRows(parent, Engine_UiSource.Current.GetMenuRows(out id));
    }

    /// <summary>
    /// Unlike CaptureRows, reads through SpawnedRows, so it can see the last complete list while
    /// the menu is still being populated.
    /// </summary>
    private static IReadOnlyList<Row> SpawnRows(string? parent)
    {
        if (!CaptureIsOurs())
        {
            return None;
        }
        List<Engine_UiModel.MenuRow> spawned = SpawnedRows();
        return SpawnRows(parent, spawned);
    }

    /// <summary>
    /// Last non-empty row list read while the menu was not populating; empty reads never overwrite
    /// it.
    /// </summary>
    private static List<Engine_UiModel.MenuRow>? _wholeSpawn;

    // The rows published for this screen, read now.
    public static List<Engine_UiModel.MenuRow> SpawnedRows()
    {
        List<Engine_UiModel.MenuRow> spawned = Engine_UiSource.Current.GetMenuRows(out ulong _);
        // During population the live list may be only partly filled, so the stored complete list
        // is preferred, falling back to the live one if nothing has been stored yet.
        if (Engine_UiSource.Current.MenuPopulating())
        {
            return _wholeSpawn ?? spawned;
        }
        if (spawned.Count != 0)
        {
            _wholeSpawn = spawned;
        }
        return spawned;
    }

    /// <summary>
    /// Rows with an empty name are dropped. Parents are matched ordinally and case-sensitively, and
    /// a null parent matches only rows whose Parent is null. An empty label falls back to the name,
    /// and every produced row is committable with no icon.
    /// </summary>
    private static IReadOnlyList<Row> SpawnRows(string? parent, List<Engine_UiModel.MenuRow> spawned)
    {
        var rows = new List<Row>();
        foreach (Engine_UiModel.MenuRow row in spawned)
        {
            if (row.Name.Length == 0)
            {
                continue;
            }
            if (!string.Equals(row.Parent, parent, StringComparison.Ordinal))
            {
                continue;
            }
            rows.Add(new Row(row.Name, row.Label.Length != 0 ? row.Label : row.Name, string.Empty,
                row.EventType, row.Id, row.Rating, true, Command: null, Group: string.Empty, GroupTag: string.Empty,
                IsHeader: false, Emphasised: false, Counted: true, Unviewed: false));
        }
        return rows;
    }

    /// <summary>
    /// Keys ignore case, so "Friends" and "friends" reach the same provider.
    /// </summary>
    private static readonly Dictionary<string, Provider> Providers =
        new(StringComparer.OrdinalIgnoreCase)
        {
            {"capture", CaptureRows},
            {"spawn", SpawnRows},
            {"achievements", Engine_UiAchievementPage.Rows},

            {"mods", Engine_UiNetworkSource.Mods},
            {"friends", Engine_UiNetworkSource.Friends},
            {"requests", Engine_UiNetworkSource.Requests},
            {"invites", Engine_UiNetworkSource.Invites},

            {"mod-settings", ModSettingsUi.Rows},
            {"games", Engine_UiNetworkSource.Games},
            {"multiplayer", Engine_UiNetworkSource.All},
            {"hosting", Engine_UiNetworkSource.Hosting},
            {"rows", Engine_UiModRows.Rows},
            {"values", Engine_UiModRows.Values},
        };

    /// <summary>
    /// The tuple key uses default string equality, so script and row names are matched
    /// case-sensitively here.
    /// </summary>
    private static readonly Dictionary<(string Script, string Row), string> StatedFolders = new();

    public static string? StatedFolderSource(string? populationScript, string rowName) =>
        StatedFolders.TryGetValue((populationScript, rowName), out var folder) ? folder : null;

    private static readonly HashSet<string> Unknown = new(StringComparer.OrdinalIgnoreCase);

    // Seeded from the built-in providers; RegisterGame extends it.
    private static readonly HashSet<string> GameSources = new(Providers.Keys, StringComparer.OrdinalIgnoreCase);

    // Whether a source is a game module's.
    public static bool IsGameSource(string name)
    {
        Engine_TitleGame.EnsureInstalled();
        return GameSources.Contains(name);
    }

    /// <summary>
    /// Does not touch GameSources, so a new name's rows come back marked FromMod; re-registering a
    /// name that is already a game source keeps its rows unmarked.
    /// </summary>
    public static void Register(string name, Provider provider) => Providers[name] = provider;

    public static void RegisterGame(string name, Provider provider)
    {
        Providers[name] = provider;
        GameSources.Add(name);
    }

    private static IReadOnlyList<Row> AsModRows(IReadOnlyList<Row> rows)
    {
        var marked = new List<Row>(rows.Count);
        foreach (Row row in rows)
        {
            marked.Add(row with { FromMod = true });
        }
        return marked;
    }

    // `entryName` is the argument for a source named without an argument of its own.
    public static IReadOnlyList<Row> Rows(string source, string entryName)
    {
        Engine_TitleGame.EnsureInstalled();
        if (source.Length == 0)
        {
            return None;
        }
        // For "friends:abc" the name is "friends" and the argument is "abc". Both "friends" and
        // "friends:" use entryName instead, and ":abc" yields an empty name that no provider
        // matches.
        int colon = source.IndexOf(':');
        string name = colon < 0 ? source : source[..colon];
        string? argument = colon < 0 || colon + 1 >= source.Length ? entryName : source[(colon + 1)..];
        if (Providers.TryGetValue(name, out Provider? provider))
        {
            IReadOnlyList<Row> drawn = provider(argument);
            // Each row from a non-game source is copied with FromMod set.
            return GameSources.Contains(name) ? drawn : AsModRows(drawn);
        }
        // Unknown names are warned about once each, compared without regard to case.
        if (Unknown.Add(name))
        {
            GD.PushWarning($"[menu-source] '{name}' is not a registered source — " +
                           $"'{source}' supplies nothing. Registered: {string.Join(", ", Providers.Keys)}");
        }
        return None;
    }

    public static uint StatedPresentation { get; set; }

    private static readonly HashSet<(uint, uint)> ReportedMismatch = new();
    private static readonly Row[] None = Array.Empty<Row>();
}
