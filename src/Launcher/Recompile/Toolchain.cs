using System;
using System.Diagnostics;
using System.IO;

namespace Peldelix.Launcher.Recompile;

/// <summary>
/// The compiler and the SDK it needs.
///
/// Everything here is bundled with this release and resolves inside bin/recompile/zig. There is
/// deliberately no fallback to anything else on disk: a missing bundle is an error the user sees,
/// never a silent switch to whatever else happens to be installed.
/// </summary>
public readonly record struct Toolchain(string Zig, string Root) {
    /// Where the bundle lives relative to this install.
    public static string BundleDirectory => Path.Combine(GameCodeBuild.RecompileDirectory, "zig");

    private static string Executable => OperatingSystem.IsWindows() ? "zig.exe" : "zig";

    public static bool TryResolve(out Toolchain toolchain, out string error) {
        toolchain = default;

        string bundle = BundleDirectory;
        string zig = Path.Combine(bundle, Executable);
        // The path is reported as is. No other location is searched.
        if (!File.Exists(zig)) {
            error = $"The bundled toolchain is missing from this install ({zig}).\n\n" +
                $"Fable 2's game code is compiled on this PC from your own copy of the game, because it cannot be distributed ready-built. The compiler that does it ships beside the app under bin/recompile/zig — if you copied the executable on its own, copy the whole extracted folder instead.";
            return false;
        }
        // Only the presence of lib/ is checked, not its contents.
        if (!Directory.Exists(Path.Combine(bundle, "lib"))) {
            error = $"The bundled toolchain at {bundle} has no lib/ directory, so it cannot compile anything. The install is incomplete — re-extract the download.";
            return false;
        }

        // Root is the bundle directory itself, the parent of the executable and lib/.
        toolchain = new Toolchain(zig, bundle);
        error = string.Empty;
        return true;
    }

    /// The string `zig version` prints, or empty if it refuses to run.
    public static string Version(Toolchain toolchain) {
        try {
            ProcessStartInfo psi = new() {
                FileName = toolchain.Zig,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("version");
            using Process? process = Process.Start(psi);
            // Blocks until zig closes its output. A null Process from Start yields an empty
            // string.
            return process?.StandardOutput.ReadToEnd().Trim() ?? string.Empty;
        } catch (Exception) {
            return string.Empty;
        }
    }
}
