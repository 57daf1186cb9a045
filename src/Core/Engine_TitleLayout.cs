namespace Peldelix.Core;

/// <summary>
/// Moves a pre-title-folder checkout's loose player assets under the Fable2
/// folder: assets/{game,update,unpacked,generated,mods,save,metadata} and
/// assets/bin/{librefii_generated.so,peldelix_generated.dll,librefii_generated.dylib,build-info.json},
/// plus the cache's {textures,shadows,swf}. Before the title folders those
/// lived at the flat root, which only Fable 2 ever used.
///
/// Deliberately narrow: only the items it names, only where the source exists
/// and the target does not, reported rather than thrown.
/// </summary>
public static class Engine_TitleLayout
{
    private static readonly string[] Fable2AssetItems =
        ["game", "update", "unpacked", "generated", "mods", "save", "metadata"];
    private static readonly string[] Fable2BinItems =
    [
        "librefii_generated.so",
        "peldelix_generated.dll",
        "librefii_generated.dylib",
        "build-info.json",
    ];
    private static readonly string[] Fable2CacheItems = ["textures", "shadows", "swf"];

    /// <returns>One line per item moved; empty when there was nothing to move.</returns>
    public static List<string> MigrateLegacyLayout()
    {
        // Exported builds have no repo tree. When run from the editor, the repo's assets sit
        // beside the project directory.
        string repoAssets = Engine_AppRoot.IsExported
            ? string.Empty
            : Engine_AppRoot.SafeGetProjectDir() is { Length: > 0 } projectDir
            ? Path.GetFullPath(Path.Combine(projectDir, "..", "assets"))
            : string.Empty;
        return MigrateLegacyLayout(
            Engine_AppRoot.AssetsDirectory,
            Engine_AppRoot.BinDirectory,
            repoAssets.Length == 0 ? null : repoAssets,
            Engine_AppRoot.CacheDirectory);
    }

    public static List<string> MigrateLegacyLayout(string assets, string bin, string? repoAssets, string? cache = null)
    {
        List<string> report = [];

        // Fable 2's loose content moves under the Fable2 folder unless an
        // item with the same name already lives there. Never overwrites.
        string assetsTarget = Path.Combine(assets, Engine_Title.Fable2.Folder);
        foreach (string item in Fable2AssetItems)
            Move(Path.Combine(assets, item), Path.Combine(assetsTarget, item), report);
        // An older Fable 3 folder named by its key, "refiii", is renamed as a whole to the
        // "Fable3" folder.
        Move(Path.Combine(assets, Engine_Title.Fable3.Key), Path.Combine(assets, Engine_Title.Fable3.Folder), report);

        // Skipped when the repo assets are the same directory as assets, since the loop above
        // already handled those items. The comparison is case-sensitive.
        if (repoAssets is not null &&
            !string.Equals(Path.GetFullPath(repoAssets), Path.GetFullPath(assets), StringComparison.Ordinal))
            foreach (string item in new[] { "game", "update", "unpacked" })
                Move(Path.Combine(repoAssets, item), Path.Combine(repoAssets, Engine_Title.Fable2.Folder, item), report);

        // Fable 2's native modules move under Fable2.
        foreach (string item in Fable2BinItems)
            Move(Path.Combine(bin, item), Path.Combine(bin, Engine_Title.Fable2.Folder, item), report);

        // The caches that sat beside the title folders instead of under the
        // title that filled them.
        if (cache is not null)
            foreach (string item in Fable2CacheItems)
                Move(Path.Combine(cache, item), Path.Combine(cache, Engine_Title.Fable2.Folder, item), report);

        return report;
    }

    private static void Move(string from, string to, List<string> report)
    {
        try
        {
            bool isDirectory = Directory.Exists(from);
            if (!isDirectory && !File.Exists(from))
                return;
            // Anything already at the target wins, so running the migration again moves nothing
            // that was moved before.
            if (Directory.Exists(to) || File.Exists(to))
                return; // The per-title location already has a copy; leave this one be.

            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            if (isDirectory)
                Directory.Move(from, to);
            else
                File.Move(from, to);
            report.Add($"moved {from} -> {to}");
        }
        catch (Exception error)
        {
            // Failures go into the report instead of stopping the migration, and the remaining
            // items are still tried.
            report.Add($"could not move {from} -> {to}: {error.Message}");
        }
    }
}
