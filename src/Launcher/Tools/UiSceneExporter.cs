using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Textures;
using Peldelix.Ui;
using Godot;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Converts the game's menu UI into Godot scenes under <c>user://</c>.
///
/// EVERYTHING IS DERIVED
///   The output is a conversion of the user's own copy of the game, so it goes
///   under <c>user://</c> in the user's profile and is never committed. Game
///   data does not belong in this repo.
///
/// Re-run it whenever the converter changes; existing scenes are overwritten.
/// </summary>
public partial class UiSceneExporter : Node
{
    /// <summary>
    /// Where the game's data lives. When this folder does not exist,
    /// <c>Engine_GameData.Resolve()</c> decides.
    /// </summary>
    [Export(PropertyHint.GlobalDir)] public string GameDataRoot { get; set; } = string.Empty;

    /// <summary>
    /// Destination in the user's profile. Must stay under <c>user://</c>;
    /// nothing derived from the game may land in the repository.
    /// </summary>
    [Export] public string OutputRoot { get; set; } = "user://gui";

    public override void _Ready()
    {
        if (!OutputRoot.StartsWith("user://", StringComparison.Ordinal))
        {
            GD.PrintErr($"export: refusing to write to '{OutputRoot}'. "
                      + "Converted assets are derived from the user's copy of "
                      + "Fable 2 and must stay under user://.");
            GetTree().Quit(2);
            return;
        }

        // An empty or missing GameDataRoot falls back to Resolve(), whose result is checked below
        // like any other.
        string dataRoot = Directory.Exists(GameDataRoot) ? GameDataRoot : Engine_GameData.Resolve();

        if (!Directory.Exists(dataRoot))
        {
            GD.PrintErr($"export: game data root not found: '{dataRoot}'");
            GetTree().Quit(1);
            return;
        }

        int result = Run(dataRoot);
        GetTree().Quit(result);
    }

    private int Run(string data)
    {
        using BnkFileSystem banks = BnkFileSystem.Mount(data, true);

        string texDir    = OutputRoot + "/textures";
        string screenDir = OutputRoot + "/screens";
        foreach (string p in new[] { OutputRoot, texDir, screenDir })
            DirAccess.MakeDirRecursiveAbsolute(p);

        // Listed once and reused for the name table, the screen list and the inventory.
        var paths  = banks.EnumerateAllFiles().Select(f => f.VirtualPath).ToList();
        var names  = Engine_TextureNameTable.FromPaths(paths, new[] { ".tex" });
        var cache  = new Engine_UiTextureCache(banks);

        var screens = paths.Where(p => p.EndsWith(".bgf", StringComparison.OrdinalIgnoreCase))
                           .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

        if (screens.Count == 0)
        {
            GD.PrintErr("export: no .bgf presentations under " + data);
            return 1;
        }

        // ---------------------------------------------------------------
        // Texture inventory, only when asked:
        //
        //   PELDELIX_TEX_FORMATS=1
        //
        // Every .tex file is read in full and the distinct header
        // (pixelFormat, codec, flags) combinations are counted. Skipped
        // entirely without the variable.
        // ---------------------------------------------------------------
        if (System.Environment.GetEnvironmentVariable("PELDELIX_TEX_FORMATS") != null)
        {
            var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (string p in paths.Where(p => p.EndsWith(".tex", StringComparison.OrdinalIgnoreCase)))
            {
                if (!banks.TryGetFile(p, out BnkFile f)) continue;
                // Unreadable files are dropped silently, so the counts cover readable files only.
                byte[] b; try { b = f.ReadAllBytes(); } catch { continue; }

                string key = TexHeader.TryParse(b, out TexHeader h, out _)
                    ? $"pixelFormat={h.PixelFormat} codec={h.CodecId} flags=0x{h.Flags:X2}"
                    : "no header";
                counts[key] = counts.TryGetValue(key, out int c) ? c + 1 : 1;
            }
            foreach ((string k, int c) in counts)
                GD.Print($"  {c,5}  {k}");
        }

        // Texture paths the screens reference. Only these are converted.
        var referenced = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // This first pass only collects texture paths, so a texture shared by many screens is
        // converted once. The set is case-insensitive, so paths differing only in case collapse to
        // one.
        foreach (string bgf in screens)
            foreach (var n in LoadScreen(banks, bgf, names).Nodes)
                if (n.Quad is { TexturePath.Length: > 0 } q)
                    referenced.Add(q.TexturePath);

        // ---------------------------------------------------------------
        // Textures
        // ---------------------------------------------------------------
        var saved = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        int texOk = 0, texSkip = 0;

        foreach (string rel in referenced)
        {
            Texture2D tex = cache.Load(rel);
            // Load failures and their reasons appear in cache.Failures, reported below.
            if (tex == null) { texSkip++; continue; }

            string file = texDir + "/" + SanitizeAssetPath(rel) + ".res";
            // The .res can sit in a subfolder below texDir.
            DirAccess.MakeDirRecursiveAbsolute(file.GetBaseDir());

            Error e = ResourceSaver.Save(tex, file);
            if (e != Error.Ok)
            {
                GD.PrintErr($"export: {rel}: save failed {e}");
                texSkip++;
                continue;
            }

            // Re-attach the path so scene references point at the .res rather
            // than an anonymous in-memory texture.
            tex.TakeOverPath(file);
            // Stored after TakeOverPath, so the resolver hands the builder textures that already
            // carry their file path.
            saved[rel] = tex;
            texOk++;
        }

        GD.Print($"textures: {texOk} written, {texSkip} skipped, {referenced.Count} referenced");

        if (cache.Failures.Count > 0)
        {
            var byReason = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach ((string path, string reason) in cache.Failures)
            {
                if (!byReason.TryGetValue(reason, out var list))
                    byReason[reason] = list = new List<string>();
                list.Add(path);
            }
            foreach ((string reason, List<string> list) in byReason)
            {
                GD.Print($"  skipped ({list.Count}): {reason}");
                // Only three sample paths per reason; the count gives the total.
                foreach (string p in list.Take(3))
                    GD.Print($"      {p}");
            }
        }

        // ---------------------------------------------------------------
        // Screens
        // ---------------------------------------------------------------
        int ok = 0, fail = 0;
        long quads = 0, texts = 0;

        foreach (string bgf in screens)
        {
            string name = Path.GetFileNameWithoutExtension(bgf.Replace('\\', '/'));

            Engine_UiScreen screen = LoadScreen(banks, bgf, names);
            // Textures that were skipped or failed to save resolve to null.
            var builder = new Engine_UiSceneBuilder { TextureResolver = rel => saved.TryGetValue(rel, out var t) ? t : null };
            Node3D root = builder.Build(screen);
            root.Name = name;

            // Parent it so the camera set-up can resolve the tree.
            AddChild(root);
            Engine_UiSceneBuilder.ApplyCameraAiming(root);
            Engine_UiSceneBuilder.ActivateCamera(root, false);
            RemoveChild(root);

            Error e = Engine_UiSceneBuilder.SaveAsScene(root, screenDir + "/" + name + ".tscn");
            if (e != Error.Ok)
            {
                GD.PrintErr($"export: {name}: {e}");
                fail++;
            }
            else
            {
                ok++;
                // Totals count only screens that saved.
                quads += builder.QuadsBuilt;
                texts += builder.TextsBuilt;
            }

            root.QueueFree();
        }

        GD.Print($"screens: {ok} written, {fail} failed  ({quads} quads, {texts} text nodes)");
        GD.Print($"output: {screenDir}");

        // Success needs every screen saved and at least one texture written. Zero textures gives 1
        // even when all screens saved.
        return fail == 0 && texOk > 0 ? 0 : 1;
    }

    /// <summary>
    /// Reads a .bgf together with its sibling .fac and .bsg files, when the
    /// bank holds them, and parses the screen from all three.
    /// </summary>
    private static Engine_UiScreen LoadScreen(BnkFileSystem bank, string bgfPath, Engine_TextureNameTable names)
    {
        // Only the .bgf is required. A missing .fac or .bsg reaches Parse as null.
        byte[] bgf = Read(bank, bgfPath) ?? throw new IOException(bgfPath + " missing from bank");
        byte[] fac = Read(bank, Path.ChangeExtension(bgfPath, ".fac"));
        byte[] bsg = Read(bank, Path.ChangeExtension(bgfPath, ".bsg"));

        // Backslashes are replaced first because Path treats them as separators only on Windows.
        string name = Path.GetFileNameWithoutExtension(bgfPath.Replace('\\', '/'));
        return Engine_UiScreen.Parse(name, bgf, fac, bsg, names);
    }

    private static byte[] Read(BnkFileSystem banks, string virtualPath)
        => banks.TryGetFile(virtualPath, out BnkFile f) ? f.ReadAllBytes() : null;

    /// <summary>
    /// A texture's game path as a file path below the texture folder: its folders kept with
    /// forward slashes, its extension dropped, no segment that climbs out of the folder, and no
    /// character a file name may not hold.
    /// </summary>
    private static string SanitizeAssetPath(string path)
    {
        char[] invalid = Path.GetInvalidFileNameChars().Append(':').ToArray();
        IEnumerable<string> segments = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(segment => segment != "." && segment != "..")
            .Select(segment => string.Join('_', segment.Split(invalid)));
        return Path.ChangeExtension(string.Join('/', segments), null);
    }
}
