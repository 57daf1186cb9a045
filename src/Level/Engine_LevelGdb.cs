/*
 * Finds a level's .gdb bytes and the path they came from: first the .gdb listed in the scenario
 * manifest, then names derived from the level's heightfield folder in each ancestor directory.
 * Whichever read succeeds, a '<path>.tu' overlay beside it is merged on top when present.
 * EngineLevelPath finds the .engine_level the same way, manifest first, else next to the chosen
 * .gdb.
 */
namespace Peldelix.Level;

using Peldelix.Gdb;

public static class Engine_LevelGdb
{
    public static byte[] TryRead(
        LevelEntry level,
        Func<string, byte[]> read,
        out string path)
    {
        path = string.Empty;

        if (Engine_LevelManifest.TryFind(level, read, ".gdb", out var manifestPath))
        {
            // The manifest path is tried bare and then under 'data/', but path reports the bare
            // form either way. If both reads fail, the heightfield fallback below still runs.
            var bytes = read(manifestPath) ?? read("data/" + manifestPath);
            if (bytes != null)
            {
                path = manifestPath;
                return MaybeApplyTuOverlay(bytes, path, read);
            }
        }

        // No .list found. Fall back to deriving the level root
        // from the heightfield path: <level>/<piece>.ghf -> <level>/<level>.gdb
        var heightfieldPath = level.MainEhfPath.Length != 0 ? level.MainEhfPath : level.HeightfieldPath;
        if (heightfieldPath.Length == 0)
        {
            return null;
        }

        var lastSeparator = heightfieldPath.LastIndexOf('/');
        if (lastSeparator <= 0)
        {
            return null;
        }
        // For 'worlds/albion/town/town_a.ghf', dir is 'worlds/albion/town' and levelFolder is
        // 'town'. A path with no '/' after its first character gives null above.
        var dir = heightfieldPath[..lastSeparator];
        var sep = dir.LastIndexOf('/');
        var levelFolder = sep < 0 ? dir : dir[(sep + 1)..];

        // Each step up tries '<ancestor>/town.gdb' and then '<ancestor>/town/town.gdb', on
        // 'worlds/albion/town', then 'worlds/albion', then 'worlds'. It stops after the top
        // segment, and the first hit wins.
        var ancestor = dir;
        while (ancestor.Length != 0)
        {
            var candidates = new[]
            {
                $"{ancestor}/{levelFolder}.gdb",
                $"{ancestor}/{levelFolder}/{levelFolder}.gdb",
            };
            foreach (var candidate in candidates)
            {
                var bytes = read(candidate);
                if (bytes != null)
                {
                    path = candidate;
                    return MaybeApplyTuOverlay(bytes, path, read);
                }
            }
            var parentSep = ancestor.LastIndexOf('/');
            if (parentSep <= 0)
            {
                break;
            }
            ancestor = ancestor[..parentSep];
        }

        return null;
    }

    private static byte[] MaybeApplyTuOverlay(
        byte[] baseGdbBytes,
        string gdbPath,
        Func<string, byte[]> read)
    {
        if (string.IsNullOrEmpty(gdbPath))
        {
            return baseGdbBytes;
        }
        var overlayPath = gdbPath + ".tu";
        var overlay = read(overlayPath) ?? read("data/" + overlayPath);
        // A missing or zero-length overlay leaves the base bytes unchanged. Otherwise
        // GdbPatchBuilder does the merging.
        if (overlay == null || overlay.Length == 0)
        {
            return baseGdbBytes;
        }
        return GdbPatchBuilder.ApplyOverlayToBaseGdb(baseGdbBytes, overlay);
    }

    public static string EngineLevelPath(
        LevelEntry level,
        Func<string, byte[]> read,
        string gdbPath)
    {
        if (Engine_LevelManifest.TryFind(level, read, ".engine_level", out var manifestPath))
        {
            return manifestPath;
        }

        return SiblingWithExtension(gdbPath, ".engine_level");
    }

    public static string SiblingWithExtension(string gdbPath, string extension)
    {
        if (gdbPath.Length == 0)
        {
            return string.Empty;
        }
        var dot = gdbPath.LastIndexOf('.');
        // 'a/b.gdb' becomes 'a/b.engine_level', and a name with no dot just gets the extension
        // appended.
        return dot >= 0 ? gdbPath[..dot] + extension : gdbPath + extension;
    }
}
