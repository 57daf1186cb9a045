using Peldelix.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Peldelix.Game;

// Typed diagnostics snapshots of the front-end menus, the native pause screen and the
// screen menus, serialized for the UI bridge.
internal static class GameUiDiagnosticsSnapshot {
    // Upper bound on the rows recorded per menu, so a snapshot stays bounded no matter how
    // many rows are visible at once.
    internal const int RowLimit = 32;

    // `viewAvailable` is false when no live view exists for this menu; the other two
    // view_* flags are then reported as false as well.
    internal static Menu CaptureMenu(Engine_FrontEndMenu menu,
                                     bool viewAvailable, bool viewVisible, bool viewVisibleInTree) {
        // A missing menu yields null rather than a snapshot, and callers such as CaptureScreenMenu
        // pass that null through.
        if (menu is null) {
            return null;
        }

        // Read once so the recorded rows and row_count come from the same collection.
        var visible = menu.Visible;
        int limit = RowLimit;
        // At most RowLimit rows are recorded, while row_count keeps the full visible count. For
        // example, 40 visible rows give 32 recorded rows, row_count 40 and rows_truncated true.
        // With 32 or fewer, every row is kept and rows_truncated is false.
        Row[] rows = visible.Take(limit)
            .Select(row => new Row(row.Name,
                                   row.StatedLabel,
                                   row.Command,
                                   row.Depth,
                                   row.Children.Count,
                                   row.Ghosted,
                                   row.AutoGhosted,
                                   row.IsOpen))
            .ToArray();

        // With nothing highlighted, the highlighted name and label are serialized as null, but
        // highlighted_index is still copied from the menu.
        Engine_UiExpandableMenu.Item highlighted = menu.Highlighted;
        // Each view flag is ANDed with viewAvailable, so view_visible and view_visible_in_tree
        // stay false without a live view even if the caller passes true.
        return new Menu(
            menu.HighlightIndex,
            highlighted?.Name,
            highlighted?.StatedLabel,
            Array.AsReadOnly(rows),
            visible.Count,
            visible.Count > rows.Length,
            menu.Saves,
            menu.CanCollapse,
            menu.CanActivate,
            menu.Model.Animating,
            menu.Expanded?.Name,
            viewAvailable,
            viewAvailable && viewVisible,
            viewAvailable && viewVisibleInTree);
    }

    // Null when no pause state is available.
    internal static NativePause CaptureNativePause(Engine_UiModel.PauseState? pause) {
        // Unwraps the nullable struct, so an absent pause state yields null instead of a record of
        // defaults.
        if (pause is not { } state) {
            return null;
        }

        return new NativePause(
            state.ScreenId,
            state.ModalId,
            state.ModalMode,
            state.CurrentTab,
            state.RootActive,
            state.ModalUp);
    }

    // `screenId` is the caller's handle for this screen menu and is recorded next to the
    // model's own ScreenId.
    internal static ScreenMenu CaptureScreenMenu(Engine_UiScreenMenu menu, uint screenId,
                                                 bool viewAvailable, bool viewVisible, bool viewVisibleInTree) {
        // A null screen menu yields null. A screen menu whose inner Menu is null still yields a
        // record, with its menu field null.
        return menu is null
            ? null
            : new ScreenMenu(
                screenId,
                menu.ScreenId,
                menu.Presentation,
                menu.PopulationScript,
                menu.Stated,
                CaptureMenu(menu.Menu, viewAvailable, viewVisible, viewVisibleInTree));
    }

    // One item of a menu. Label is the item's stated label; ChildCount is the number of
    // its children.
    internal sealed record Row(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("command")] string Command,
        [property: JsonPropertyName("depth")] int Depth,
        [property: JsonPropertyName("child_count")] int ChildCount,
        [property: JsonPropertyName("ghosted")] bool Ghosted,
        [property: JsonPropertyName("auto_ghosted")] bool AutoGhosted,
        [property: JsonPropertyName("is_open")] bool IsOpen);

    /// <summary>
    /// VisibleRows holds at most RowLimit entries, so RowCount can exceed its length. RowsTruncated
    /// marks that case.
    /// </summary>
    internal sealed record Menu(
        [property: JsonPropertyName("highlighted_index")] int HighlightedIndex,
        [property: JsonPropertyName("highlighted")] string Highlighted,
        [property: JsonPropertyName("highlighted_label")] string HighlightedLabel,
        [property: JsonPropertyName("visible_rows")] IReadOnlyList<Row> VisibleRows,
        [property: JsonPropertyName("row_count")] int RowCount,
        [property: JsonPropertyName("rows_truncated")] bool RowsTruncated,
        [property: JsonPropertyName("save_state")] Engine_UiModel.SaveState SaveState,
        [property: JsonPropertyName("can_collapse")] bool CanCollapse,
        [property: JsonPropertyName("can_activate")] bool CanActivate,
        [property: JsonPropertyName("animating")] bool Animating,
        [property: JsonPropertyName("expanded")] string Expanded,
        // All three view_* flags are false when no live view exists for this menu.
        [property: JsonPropertyName("view_available")] bool ViewAvailable,
        [property: JsonPropertyName("view_visible")] bool ViewVisible,
        [property: JsonPropertyName("view_visible_in_tree")] bool ViewVisibleInTree);

    internal sealed record NativePause(
        [property: JsonPropertyName("screen_id")] uint ScreenId,
        [property: JsonPropertyName("modal_id")] uint ModalId,
        [property: JsonPropertyName("modal_mode")] uint ModalMode,
        [property: JsonPropertyName("current_tab")] uint CurrentTab,
        [property: JsonPropertyName("root_active")] bool RootActive,
        [property: JsonPropertyName("modal_up")] bool ModalUp);

    internal sealed record ScreenMenu(
        [property: JsonPropertyName("screen_id")] uint ScreenId,
        [property: JsonPropertyName("model_screen_id")] uint ModelScreenId,
        [property: JsonPropertyName("presentation")] uint Presentation,
        [property: JsonPropertyName("population_script")] string PopulationScript,
        [property: JsonPropertyName("stated")] bool Stated,
        [property: JsonPropertyName("menu")] Menu Menu);
}
