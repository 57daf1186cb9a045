/*
 * Mounts the resolved install's banks and lists the virtual paths that match an optional filter,
 * sorted case-insensitively. It can order them by byte size instead, and it can print the opening
 * lines of the first few matches. Each mode is chosen by an environment variable, and the node
 * quits when done.
 */
using System;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;

namespace Peldelix.Launcher.Tools
{
    // Dumps virtual paths from the BNK-mounted install filesystem (filtered). Used to
    // discover where language/encounter/flow text lives:
    //   dotnet run -- --tool bank-list
    //   PELDELIX_LIST=txtpc/ dotnet run -- --tool bank-list
    public partial class BankList : Node
    {
        public override void _Ready()
        {
            string filter = OS.GetEnvironment("PELDELIX_LIST");
            string install = Engine_GameData.Resolve();
            if (install.Length == 0) { GD.Print("[bank-list] no game data."); GetTree().Quit(1); return; }
            using (BnkFileSystem banks = BnkFileSystem.Mount(install))
            {
                // The filter is split on commas, with entries trimmed and empty ones dropped.
                // "txtpc/, .txt" gives two terms, and a path must contain both, ignoring case. An
                // unset or empty filter gives no terms, and that matches every file.
                string[] terms = filter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                BnkFile[] matches = banks.EnumerateAllFiles()
                    .Where(f => terms.Length == 0 || terms.All(t => f.VirtualPath.Contains(t, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(f => f.VirtualPath, StringComparer.OrdinalIgnoreCase).ToArray();
                GD.Print($"[bank-list] {matches.Length} entr(ies) matching '{filter}'");
                if (OS.GetEnvironment("PELDELIX_LIST_BY_SIZE") == "1")
                {
                    // Each match is read in full just to learn its length, so this mode reads
                    // every matched file's data. Only the 60 largest are printed.
                    foreach ((string p, int len) in matches.Select(f => (path: f.VirtualPath, len: f.ReadAllBytes().Length)).OrderByDescending(e => e.len).Take(60))
                        GD.Print($"    {len,9:N0}  {p}");
                }
                else
                {
                    // The count printed above covers all matches, but the list stops at the first
                    // 400.
                    foreach (BnkFile f in matches.Take(400)) GD.Print("    " + f.VirtualPath);
                }
                // Optional: also dump the first N lines of the first few matched text files.
                if (int.TryParse(OS.GetEnvironment("PELDELIX_LIST_HEAD"), out int head) && head > 0)
                {
                    // Only the first four matches in sorted order get the head dump.
                    foreach (BnkFile f in matches.Take(4))
                    {
                        byte[] b = f.ReadAllBytes();
                        // A file counts as binary if any of its first 256 bytes is zero. Shorter
                        // files are checked whole.
                        bool binary = b.Take(256).Any(x => x == 0);
                        GD.Print($"\n=== {f.VirtualPath} ({b.Length:N0} bytes, {(binary ? "BINARY" : "text")}) ===");
                        // Text is decoded as UTF-8 and split on '\n'. The trailing '\r' is trimmed
                        // so CRLF files print cleanly.
                        if (!binary)
                            foreach (string ln in Encoding.UTF8.GetString(b).Split('\n').Take(head))
                                GD.Print("    " + ln.TrimEnd('\r'));
                    }
                }
            }
            GetTree().Quit(0);
        }
    }
}
