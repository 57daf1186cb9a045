using System;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;

namespace Peldelix.Launcher.Tools
{
    // Extract a single .bnk entry by substring to a host file. For probing a
    // container's format when its extension isn't conclusive (e.g. ".drm").
    //   PELDELIX_EXTRACT=xxx.drm PELDELIX_EXTRACT_TO=/tmp/x.drm dotnet run -- --tool extract
    // Or, to extract EVERY entry whose path contains the term into the dir:
    //   PELDELIX_EXTRACT_ALL=1 PELDELIX_EXTRACT=datpc/ch_ PELDELIX_EXTRACT_TO=/tmp/ch dotnet run -- --tool extract
    public partial class BankExtract : Node
    {
        public override void _Ready()
        {
            string want = OS.GetEnvironment("PELDELIX_EXTRACT");
            string dest = OS.GetEnvironment("PELDELIX_EXTRACT_TO");
            // Both variables are required; OS.GetEnvironment gives an empty string when one is
            // unset.
            if (want.Length == 0 || dest.Length == 0) { GD.Print("set PELDELIX_EXTRACT and PELDELIX_EXTRACT_TO."); GetTree().Quit(1); return; }
            using (BnkFileSystem banks = BnkFileSystem.Mount(Engine_GameData.Resolve()))
            {
                if (OS.GetEnvironment("PELDELIX_EXTRACT_ALL") == "1")
                {
                    int wrote = 0;
                    foreach (BnkFile f in banks.EnumerateAllFiles())
                        if (f.VirtualPath.Contains(want, StringComparison.OrdinalIgnoreCase))
                        {
                            // Backslashes become slashes and leading slashes are trimmed so
                            // Path.Combine sees a relative path and keeps dest as the root.
                            string outPath = Path.Combine(dest, f.VirtualPath.Replace('\\', '/').TrimStart('/'));
                            // Recreates the archive's folder layout under dest.
                            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                            File.WriteAllBytes(outPath, f.ReadAllBytes());
                            wrote++;
                        }
                    GD.Print($"[extract] {wrote} entr(ies) matching '{want}' -> {dest}");
                    GetTree().Quit(0); return;
                }
                // Single mode takes only the first match in enumeration order; later matches are
                // ignored.
                BnkFile hit = banks.EnumerateAllFiles().FirstOrDefault(f => f.VirtualPath.Contains(want, StringComparison.OrdinalIgnoreCase));
                if (hit == null) { GD.Print("no file matching '" + want + "'"); GetTree().Quit(1); return; }
                byte[] bytes = hit.ReadAllBytes();
                // A bare file name has an empty directory part, so no directory is created for it.
                string destDir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
                File.WriteAllBytes(dest, bytes);
                GD.Print($"[extract] {hit.VirtualPath} -> {dest} ({bytes.Length:N0} bytes)");
            }
            GetTree().Quit(0);
        }
    }
}
