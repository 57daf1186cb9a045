using Peldelix.Core;
using Peldelix.Save;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Takes the saves under android-runtime.json's save_import_root into the game's saves once,
/// before the first boot: only while the saves folder holds no file yet, so a played save is
/// never mixed with an imported one. The saves go through the save migration, which files them
/// into the active profile.
/// </summary>
public static class AndroidSaveImporter
{
    public sealed record Result(bool Imported, string Status);

    public static Result ImportIfEmpty(string? importRoot, string saves)
    {
        if (string.IsNullOrEmpty(importRoot))
            return new Result(false, "no save import configured");
        if (!Directory.Exists(importRoot))
            return new Result(false, "save import folder is missing: " + importRoot);
        if (Directory.Exists(saves) && Directory.EnumerateFiles(saves, "*", SearchOption.AllDirectories).Any())
            return new Result(false, "saves already present; nothing imported");

        Engine_SaveMigration.Report report = Engine_SaveMigration.Run(saves,
            [new Engine_SaveMigration.Source(importRoot, "android import", false, Engine_Title.Active.TitleId)],
            DateTime.Now);
        if (!report.Ran)
            return new Result(false, "nothing to import from " + importRoot);
        return new Result(report.Failures == 0, "imported: " + report.Summary);
    }
}
