using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using Peldelix.Core;
using Peldelix.Mods;
using FileAccess = Godot.FileAccess;

namespace Peldelix.Ui;

public static class Engine_UiTemplates
{
    /// <summary>
    /// Overrides are read only for a normal load, never for a composition started by Compose.
    /// </summary>
    public const string OverridePath = "user://ui/templates.json";
    public const string SnapshotPath = "user://ui/templates.snapshot.json";

    /// <summary>
    /// Where a mod carries its template document.
    /// </summary>
    public const string ModTemplatesPath = "ui/templates.json";

    public const uint MessageBoxId = 1020u;
    public const uint QueryBoxId = 1021u;
    public const uint NumericBoxId = 1022u;
    public const uint MenuBoxId = 1023u;

    /// <summary>
    /// Null means not yet loaded. Reload and Compose clear it so the next access to Set composes
    /// again.
    /// </summary>
    static Engine_UiTemplateSet? _set;

    static Engine_UiTemplateSet Set
    {
        get { EnsureLoaded(); return _set!; }
    }

    /// <summary>
    /// Every screen the composed set holds.
    /// </summary>
    public static IEnumerable<Engine_UiScreenTemplate> Screens => Set.Screens.Values;

    /// <summary>
    /// Every menu name the composed set holds.
    /// </summary>
    public static IEnumerable<string> MenuNames => Set.Menus.Keys;

    /// <summary>
    /// The modal records as the composed set carries them.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, Engine_UiModalTemplate>> ModalRows
        => Set.Modals.Rows;

    /// <summary>The row-action entries a menu declares.</summary>
    public static IReadOnlyList<Engine_UiRowActions.RowAction> RowActionsFor(string menu)
        => Set.RowActions.For(menu);

    /// <summary>
    /// The modal template a screen or a dismissal draws.
    /// </summary>
    public static Engine_UiModalTemplate Modal(uint modalId, uint screenId, bool dismissal)
        => Set.Modals.Find(modalId, screenId, dismissal);

    /// <summary>
    /// The extension that owns (<paramref name="menu"/>, <paramref name="row"/>), or ""
    /// for base content.
    /// </summary>
    public static string MenuOwner(string menu, string row)
    {
        // Row keys ("menu:<menu>/<row>") come from menu patches. Menu keys ("menu:<menu>") come
        // from whole menu records or patches.
        var owners = Set.Owners;

        // The row's owner takes precedence over the menu's owner. An empty row skips the row
        // lookup and only the menu key is consulted.
        if (row.Length != 0 && owners.TryGetValue("menu:" + menu + "/" + row, out var owner))
        {
            return owner;
        }

        return owners.TryGetValue("menu:" + menu, out var menuOwner) ? menuOwner : string.Empty;
    }

    public static Engine_UiScreenTemplate? Screen(uint screenId)
        => Set.Screens.TryGetValue(screenId, out var template) ? template : null;

    /// <summary>
    /// The screen a presentation key declares, or null when that is ambiguous. A stock
    /// screen is preferred over an extension-range one; two definitions in the same
    /// range are a conflict.
    /// </summary>
    public static Engine_UiScreenTemplate? ScreenFor(string presentation)
    {
        // Ids from 1000 upward count as the extension range.
        Engine_UiScreenTemplate? stock = null, extension = null;
        bool stockConflict = false, extensionConflict = false;

        foreach (var screen in Set.Screens.Values)
        {
            if (!string.Equals(screen.Presentation, presentation, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (screen.ScreenId >= 1000)
            {
                extensionConflict |= extension is not null;
                extension = screen;
            }
            else
            {
                stockConflict |= stock is not null;
                stock = screen;
            }
        }

        // A duplicate stock definition yields null even when exactly one extension screen matches;
        // there is no fallback to the extension. With no match at all the result is null.
        return stock is not null ? (stockConflict ? null : stock)
            : extensionConflict ? null
            : extension;
    }

    public static Engine_UiMenuTemplate? Menu(string name)
        => Set.Menus.TryGetValue(name, out var template) ? template : null;

    public readonly record struct ModConflict(string Piece, string Winner, string Loser);

    public readonly record struct DroppedRow(string Name, string Tag);

    /// <summary>
    /// One cached row list per menu name. EnsureLoaded creates it empty each time it builds a set.
    /// </summary>
    static Dictionary<string, List<DroppedRow>>? _dropped;

    /// <summary>
    /// Every row a menu declares as disposable — <c>"drop": true</c> anywhere in its
    /// tree. The result is cached per menu until the set is loaded again.
    /// </summary>
    public static IReadOnlyList<DroppedRow> DroppedRows(string menuName)
    {
        // Set must be read before the cache: loading the set is what creates the cache dictionary.
        var set = Set;

        if (_dropped.TryGetValue(menuName, out var cached))
        {
            return cached;
        }

        var rows = new List<DroppedRow>();

        void Collect(List<Engine_UiMenuEntry> entries)
        {
            foreach (var entry in entries)
            {
                // Dropped entries with neither a name nor a tag are skipped, but their children
                // are still visited.
                if (entry.Drop && (entry.Name.Length != 0 || entry.Tag.Length != 0))
                {
                    rows.Add(new DroppedRow(entry.Name, entry.Tag));
                }

                Collect(entry.Children);
            }
        }

        if (set.Menus.TryGetValue(menuName, out var template))
        {
            Collect(template.Entries);
        }

        // Unknown menus cache an empty list, so later calls for them also return the cache.
        _dropped[menuName] = rows;
        return rows;
    }

    /// <summary>
    /// Drops the loaded set so it re-reads the shipped documents, mod pieces and
    /// overrides, and writes the snapshot again.
    /// </summary>
    public static void Reload()
    {
        _set = null;
        _dropped = null;
        EnsureLoaded();
    }

    /// <summary>A game's own pieces, without the mod pieces or the player's overrides.</summary>
    public static Engine_UiTemplateSet ComposeGame()
    {
        var set = new Engine_UiTemplateSet();
        Engine_TitleGame.Active.ApplyUiTemplates(set);
        return set;
    }

    /// <summary>
    /// A screen's message-box presentation key from its template, or
    /// <paramref name="fallback"/> when the slot is unset.
    /// </summary>
    public static string BoxPresentation(uint id, string fallback)
    {
        var screen = Screen(id);
        return screen?.BoxPresentation is { Length: > 0 }
            ? screen.BoxPresentation : fallback;
    }

    /// <summary>A box art path remapped by the screen's <c>box.art</c> table, or the
    /// path itself when it is not remapped.</summary>
    public static string BoxPath(uint id, string path)
    {
        var screen = Screen(id);
        return screen is not null && screen.BoxPaths.TryGetValue(path, out var mapped) && mapped.Length > 0
            ? mapped : path;
    }

    /// <summary>A box unit (rows / left-col / middle-col / right-col) as the screen's
    /// template declares it; <paramref name="fallback"/> when it declares none.</summary>
    public static string BoxUnit(uint id, int role, string fallback)
    {
        var screen = Screen(id);
        // When the screen is missing, the role is past the declared units, or the unit is empty,
        // the fallback is returned.
        return screen is null || role >= screen.BoxUnits.Count
            || screen.BoxUnits[role].Length == 0 ? fallback : screen.BoxUnits[role];
    }

    /// <summary>The shift a screen's wide list applies when its template declares a
    /// wide left column; zero otherwise.</summary>
    public static float WideListShift(uint screenId)
        => Screen(screenId)?.WideLeft is { Count: > 0 }
            ? Engine_UiSceneBuilder.WideShift : 0f;

    /// <summary>
    /// Composes the game's shipped documents, then the enabled mods' pieces, then the
    /// player's overrides file, and snapshots the result to user://. A composition
    /// started by <see cref="Compose"/> reads only the pieces its caller chose.
    /// </summary>
    static void EnsureLoaded()
    {
        if (_set is not null)
        {
            return;
        }

        // Warnings and composition reports go to the Godot console under a common prefix.
        var set = new Engine_UiTemplateSet
        {
            Warn = warning => GD.PushWarning("[ui-templates] " + warning),
            Log = line => GD.Print("[ui-templates] " + line),
        };

        // The game's own pieces go in first so mod pieces and overrides compose over them, last
        // one winning.
        Engine_TitleGame.Active.ApplyUiTemplates(set);

        // Every enabled mod contributes its ui/templates.json.
        var modPieces = 0;

        // During Compose the caller's files replace the enabled mods.
        foreach (var (owner, text) in _composing
            ?? ModEntries.ReadEnabledText(ModTemplatesPath))
        {
            // The owner is the mod's name and also prefixes where warnings point, e.g.
            // "<mod>:ui/templates.json".
            modPieces += set.ApplyText(text, owner, owner + ":" + ModTemplatesPath);
        }

        // A composition reads only the files its caller chose: the player's own
        // overrides file is not on the menu.
        var playerPieces = _composing is null ? ApplyOverrides(set, OverridePath) : 0;

        // _dropped is created before _set is published, so any reader that sees a loaded set also
        // finds the cache.
        _dropped = new Dictionary<string, List<DroppedRow>>(StringComparer.Ordinal);
        _set = set;

        // _set must be assigned before this point because SaveSnapshot reads it. Compositions
        // never overwrite the snapshot file.
        if (_composing is null)
        {
            SaveSnapshot(SnapshotPath);
        }

        GD.Print($"[ui-templates] {set.Screens.Count} screen(s), {set.Menus.Count} menu(s)"
            + (modPieces == 0 ? string.Empty : $"; {modPieces} piece(s) from mods")
            + (playerPieces == 0 ? string.Empty : $"; {playerPieces} record(s) overridden"));
    }

    /// <summary>
    /// Composes the game's own pieces with the ui/templates.json pieces in
    /// <paramref name="modFiles"/> (each with its owner's name), without the player's
    /// overrides file. Returns the composed snapshot and every mod-over-mod replacement.
    /// The loaded set is dropped afterwards.
    /// </summary>
    public static (JsonObject Snapshot, IReadOnlyList<ModConflict> ModPatches) Compose(
        IReadOnlyList<(string Owner, string Text)> modFiles)
    {
        // This must be set before the set is cleared, so the load triggered by Set uses modFiles
        // and skips both the overrides and the snapshot.
        _composing = modFiles;

        try
        {
            _set = null;
            _dropped = null;

            var set = Set;
            return (set.Snapshot(), new List<ModConflict>(set.Conflicts));
        }
        finally
        {
            // Clearing everything here keeps the composed set from being served afterwards; the
            // next access loads enabled mods and overrides again.
            _composing = null;
            _set = null;
            _dropped = null;
        }
    }

    /// <summary>Parses one <c>menus.&lt;name&gt;</c> record.</summary>
    public static Engine_UiMenuTemplate? ParseMenuRecord(string name, JsonObject record)
        => Engine_UiTemplateJson.ParseMenu(name, record);

    static IReadOnlyList<(string Owner, string Text)>? _composing;

    static int ApplyOverrides(Engine_UiTemplateSet set, string path)
    {
        if (!FileAccess.FileExists(path))
        {
            return 0;
        }

        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        // Overrides carry an empty owner, so they record no ownership and never count as mod
        // conflicts.
        return file is null ? 0 : set.ApplyText(file.GetAsText(), string.Empty, path);
    }

    /// <summary>
    /// Writes the composed, overridden set to <paramref name="path"/>; a failure is
    /// reported, not thrown.
    /// </summary>
    static void SaveSnapshot(string path)
    {
        try
        {
            var text = _set!.SnapshotText();
            // The directory is ensured before opening. A null handle from Open skips the write
            // without an error.
            DirAccess.MakeDirRecursiveAbsolute("user://ui");
            using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
            file?.StoreString(text);
        }
        catch (Exception exception)
        {
            GD.PushError("[ui-templates] the snapshot was not written (" + path + "): " + exception.Message);
        }
    }
}
