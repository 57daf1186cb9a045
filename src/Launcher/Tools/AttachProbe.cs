/*
 * A Godot node that, once ready, mounts the resolved install's banks and points the mesh loader's
 * byte reads at them. It then walks the hero preview parts named in PELDELIX_LEVEL_HERO_PARTS,
 * parses each part's .gmd, prints every Character.Carry attachment, and quits with code 0.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Launcher.Tools
{
    /// <summary>
    /// Dev probe: prints each hero preview part's Character.Carry attachment
    /// transforms from the authored .gmd: the file transform, the bind of the
    /// node it hangs off, and the resolved relative transform.
    /// </summary>
    public partial class AttachProbe : Node
    {
        private BnkFileSystem _banks;

        public override void _Ready()
        {
            string install = Engine_GameData.Resolve();
            if (install.Length == 0) { GD.PrintErr("[attach-probe] game data must resolve."); GetTree().Quit(1); return; }
            _banks = BnkFileSystem.Mount(install);
            // The resolver must be installed after _banks is mounted. ReadBytes below routes
            // through Read, which returns null while _banks is unset.
            Engine_BnkMeshLoader.SetResolver(Read);
            foreach (string p in LevelViewer.ParseHeroPreviewParts(System.Environment.GetEnvironmentVariable("PELDELIX_LEVEL_HERO_PARTS") ?? ""))
            {
                Engine_GmdSkeleton g = Engine_GmdSkeleton.TryParse(Engine_BnkMeshLoader.ReadBytes(p + ".gmd"));
                if (g == null) continue;
                foreach (GmdAttachment a in g.Attachments)
                {
                    if (!a.Name.StartsWith("Character.Carry", StringComparison.OrdinalIgnoreCase)) continue;
                    // Any node index outside Names, negative ones included, is labelled "<root>".
                    string bind = a.Node >= 0 && a.Node < g.Names.Length ? g.Names[a.Node] : "<root>";
                    // A negative node or a failed resolve falls back to identity, so the bind
                    // prints as origin (0,0,0) with length 0.000.
                    Transform3D nodeWorld = a.Node >= 0 && g.TryResolve(bind, out Transform3D nw) ? nw : Transform3D.Identity;
                    // The success flag is discarded, so the relative transform is printed even
                    // when the entry did not resolve.
                    g.TryResolveEntry(a.Name, 0, out _, out Transform3D relative);
                    GD.Print($"[attach-probe] {Path.GetFileNameWithoutExtension(p)} '{a.Name}' node {a.Node} '{bind}': " +
                        $"file {a.Local.Origin} ({a.Local.Origin.Length():0.000} m), node bind {nodeWorld.Origin} " +
                        $"({nodeWorld.Origin.Length():0.000} m), relative {relative.Origin} ({relative.Origin.Length():0.000} m)");
                }
            }
            GetTree().Quit(0);
        }

        private byte[] Read(string virtualPath)
        {
            // A path missing from the banks and a read that throws both come back as null.
            if (_banks == null || !_banks.TryGetFile(virtualPath, out BnkFile f)) return null;
            try { return f.ReadAllBytes(); } catch { return null; }
        }
    }
}
