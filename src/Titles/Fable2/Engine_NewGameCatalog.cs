/*
 * Finds save slots usable for a new-game start and checks a chosen start against them. Scan looks
 * for mainsave.bin in each root and its immediate subdirectories and reads the hero data beside
 * it. It collects failures as messages instead of throwing and sorts results newest first.
 * Validate then requires a save past childhood for any non-childhood start, and a specific
 * story-finished save for starts other than Adulthood.
 */
using Peldelix.Core;
using Peldelix.Save;
using System.Linq;

namespace Peldelix.Titles.Fable2;

public sealed record NewGameSave(string Directory, DateTime Modified, Engine_SaveHero.Hero Hero) {
    /// <summary>
    /// Counts as finished when the childhood quest is complete or chapter progress reaches 2; a NaN
    /// or infinite progress never counts.
    /// </summary>
    public bool ChildhoodFinished => Hero.CompletedQuests.Contains("QC010_Childhood")
        || (float.IsFinite(Hero.ChapterProgress) && Hero.ChapterProgress >= 2);
    public bool StoryFinished => Hero.CompletedQuests.Contains("QC240_Endgame");
    /// <summary>
    /// Uses local time and current-culture grouping for the money figure.
    /// </summary>
    public string Label => $"{Path.GetFileName(Directory)} · {Modified.ToLocalTime():yyyy-MM-dd HH:mm} · {(Hero.Female ? "Female" : "Male")} · {Hero.Money:N0} gold";
}

public sealed record NewGameSaveScan(IReadOnlyList<NewGameSave> Saves, IReadOnlyList<string> Errors) {
    public bool CanSkipChildhood => Saves.Any(s => s.ChildhoodFinished);
    public IEnumerable<NewGameSave> Completed => Saves.Where(s => s.StoryFinished);
}

public sealed record NewGameSelection(NewGameStart Start, WantedPosterRecipient? Posters, string SourceDirectory);

public static class Engine_NewGameCatalog {
    public static string SaveGamesOf(string profileDirectory) =>
        Path.GetFullPath(Engine_SaveLayout.SaveGames(profileDirectory, Engine_Title.Fable2.TitleId));

    public static NewGameSaveScan Scan(IEnumerable<string> roots) {
        List<NewGameSave> saves = []; List<string> errors = [];
        // Directories are deduplicated case-insensitively across roots, so overlapping roots yield
        // one entry per save.
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        foreach (string root in roots) {
            try {
                if (!Directory.Exists(root)) continue;
                // Depth 1 finds mainsave.bin in the root and one level below. Reparse points are
                // skipped, and inaccessible entries throw so they are recorded as errors.
                EnumerationOptions options = new() { RecurseSubdirectories = true, MaxRecursionDepth = 1,
                    AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
                foreach (string main in Directory.EnumerateFiles(root, "mainsave.bin", options)) {
                    string directory = Path.GetFullPath(Path.GetDirectoryName(main)!);
                    if (!visited.Add(directory)) continue;
                    string heroFile = Path.Combine(directory, "herosave.bin");
                    if (!File.Exists(heroFile)) { errors.Add($"{directory}: herosave.bin is missing"); continue; }
                    Engine_SaveHero.Hero? hero = Engine_SaveHero.Read(directory);
                    if (hero is null) { errors.Add($"{directory}: {Engine_SaveHero.LastError}"); continue; }
                    // Modified is mainsave.bin's UTC write time, which drives the newest-first
                    // order.
                    saves.Add(new(directory, File.GetLastWriteTimeUtc(main), hero));
                }
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) {
                // A failure ends the scan of that root only; the remaining roots are still
                // scanned.
                errors.Add($"{root}: {error.Message}");
            }
        }
        return new(saves.OrderByDescending(s => s.Modified).ToArray(), errors);
    }

    public static NewGameSave? Validate(NewGameSaveScan scan, NewGameSelection selection) {
        // A childhood start needs no save, so null is returned.
        if (selection.Start == NewGameStart.Childhood) return null;
        if (!Enum.IsDefined(selection.Start) || !scan.CanSkipChildhood)
            throw new InvalidOperationException("An existing save must have finished childhood.");
        // Every non-childhood start must name a defined poster recipient.
        if (selection.Posters is not { } radio || !Enum.IsDefined(radio))
            throw new InvalidOperationException("Choose Derek or Arfur before starting.");
        // Adulthood only needs some save past childhood, not a particular one.
        if (selection.Start == NewGameStart.Adulthood) return null;
        // Matched case-insensitively against the full directory paths Scan stored.
        NewGameSave? save = scan.Saves.FirstOrDefault(s => string.Equals(
            s.Directory, selection.SourceDirectory, StringComparison.OrdinalIgnoreCase));
        if (save is null || !save.StoryFinished)
            throw new InvalidOperationException("Choose a save that has completed the main story.");
        return save;
    }
}
