using Peldelix.Core;

namespace Peldelix.Save;

/// <summary>
/// One save copied into an export folder under the game's own directory.
/// </summary>
public static class SaveExport
{
    public const string ExportFolderName = "save-export";
    public const string ContentType = "00000001";

    /// <summary>
    /// The active title id as eight hex digits; for example, 0x1A2B gives "00001A2B".
    /// </summary>
    public static string TitleId => Engine_SaveLayout.TitleIdText(Engine_Title.Active.TitleId);

    /// <summary>Where a named save's export goes, under the game's own storage root.</summary>
    public static string DestinationFor(string profileDirectory, string saveName) =>
        Path.Combine(
            Engine_SaveLayout.GameDirectory(profileDirectory, Engine_Title.Active.TitleId),
            ExportFolderName, TitleId, ContentType, saveName);

    /// <summary>
    /// Empties the destination directory and copies the save's guest files into it.
    /// </summary>
    /// <remarks>
    /// The files copied are <paramref name="guestFiles"/>, or the active game's save guest files when none
    /// are given. A listed file the save lacks is skipped. When the game filters save records and
    /// <paramref name="records"/> is not empty, mainsave.bin is written with those records taken out
    /// instead of copied byte for byte.
    /// </remarks>
    /// <returns>The number of records taken out of mainsave.bin, or zero when none were.</returns>
    public static int Copy(string saveDirectory, string destination, ISet<uint> records,
        IReadOnlyList<string>? guestFiles = null)
    {
        // Files left from a previous export are removed so the copy holds this save's files only.
        Directory.CreateDirectory(destination);
        // Only top-level files are deleted. Subdirectories of the destination stay.
        foreach (string stale in Directory.GetFiles(destination))
        {
            File.Delete(stale);
        }

        int withheld = 0;
        foreach (string guest in guestFiles ?? Engine_TitleGame.Active.SaveGuestFiles)
        {
            string source = Path.Combine(saveDirectory, guest);
            if (!File.Exists(source))
            {
                continue;
            }
            string target = Path.Combine(destination, guest);
            // Filtering needs all three conditions; otherwise mainsave.bin is copied as is. The
            // name is compared case-sensitively.
            if (guest == "mainsave.bin" && records.Count != 0
                && Engine_TitleGame.Active.FiltersSaveRecords)
            {
                SaveStream save = SaveStream.ReadFile(source);
                SaveSidecar.HeldRecords held = Mods.ModSaveFilter.Filter(save, records);
                // Each inventory and worn record counts one, plus one per non-zero melee or ranged
                // slot. For example, 3 inventory, 1 worn and a melee slot give 5.
                withheld = held.Inventory.Count + held.Worn.Count
                         + (held.Melee != 0 ? 1 : 0) + (held.Ranged != 0 ? 1 : 0);
                // The filtered save is written to the target in place of a byte copy.
                save.WriteFile(target);
            }
            else
            {
                File.Copy(source, target, overwrite: true);
            }
        }
        // Zero whenever mainsave.bin was copied byte for byte or the save lacks it.
        return withheld;
    }
}
