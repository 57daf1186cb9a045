using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Assets;
using Peldelix.Core;

namespace Peldelix.Mods
{
    /// <summary>
    /// Reads entries out of the enabled mod packages. When a mod session is active,
    /// the session's resolved load order and installs are used; otherwise the mods
    /// root is scanned directly.
    /// </summary>
    public static class ModEntries
    {
        /// <summary>
        /// One decoded value per enabled mod that carries <paramref name="entryPath"/>,
        /// highest-precedence mod first, so the caller takes the first acceptable decode.
        /// Entries are decoded as UTF-8 text.
        /// </summary>
        public static List<(string Mod, string Text)> ReadEnabledText(string entryPath)
        {
            return ReadEnabledText(
                Engine_GameAssets.ModsRoot,
                Engine_Title.Active.ModExtension,
                entryPath);
        }

        /// <summary>
        /// Explicit-root variant. Uses the active session's snapshot only when the root
        /// and package extension match the running game's; otherwise scans the root.
        /// </summary>
        public static List<(string Mod, string Text)> ReadEnabledText(
            string modsRoot,
            string packageExtension,
            string entryPath)
        {
            var outputs = new List<(string Mod, string Text)>();
            // The session snapshot is used only for the running game's own root and extension,
            // compared case-insensitively. Any other root is scanned from disk even while a
            // session is active.
            bool useSession = ModSession.IsActive
                              && string.Equals(modsRoot, Engine_GameAssets.ModsRoot, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(
                                  packageExtension,
                                  Engine_Title.Active.ModExtension,
                                  StringComparison.OrdinalIgnoreCase);
            // With a session in use, the root folder need not exist on disk. Without one, a
            // missing folder yields an empty list.
            if (string.IsNullOrEmpty(modsRoot)
                || (!System.IO.Directory.Exists(modsRoot) && !useSession))
                return outputs;

            ModLoadOrder order;
            List<ModInstall> installs;
            if (useSession)
            {
                (order, installs) = ModSession.Resolve(modsRoot);
            }
            else
            {
                order = ModLoadOrder.Read(modsRoot);
                installs = ModWorkspace.DiscoverModInstalls(modsRoot, packageExtension);
            }
            // Names match case-insensitively. If two installs share a name, the later one in the
            // list wins.
            var byName = new Dictionary<string, ModInstall>(StringComparer.OrdinalIgnoreCase);
            foreach (ModInstall inst in installs)
                byName[inst.Name] = inst;

            // Load order stores lowest priority first; iterate high priority first.
            for (int i = order.Enabled.Count - 1; i >= 0; i--)
            {
                if (!byName.TryGetValue(order.Enabled[i], out ModInstall inst)) continue;
                // A package that fails to open is skipped, and its error detail is discarded.
                if (!F2ModPackage.TryOpen(inst.PackagePath, out F2ModPackage? pkg, out _) || pkg == null)
                    continue;
                using (pkg)
                {
                    // Mods that lack the entry add nothing, so the list can be empty or shorter
                    // than the enabled list.
                    if (!pkg.TryGetEntry(entryPath, out F2ModEntry? e) || e == null)
                        continue;
                    byte[] data = pkg.ReadEntryBytes(e);
                    // Invalid UTF-8 sequences decode to U+FFFD rather than failing. A leading
                    // byte-order mark is kept as U+FEFF.
                    outputs.Add((inst.Name, System.Text.Encoding.UTF8.GetString(data)));
                }
            }
            return outputs;
        }

        /// <summary>
        /// Raw bytes of the entry from the highest-precedence enabled package
        /// that carries it. Returns null when no enabled mod carries the entry.
        /// </summary>
        public static byte[]? ReadEnabledBytes(string entryPath)
        {
            string root = Engine_GameAssets.ModsRoot;
            // Same guard as ReadEnabledText, but the session snapshot is always requested here,
            // with no root or extension check.
            if (string.IsNullOrEmpty(root)
                || (!System.IO.Directory.Exists(root) && !ModSession.IsActive))
                return null;

            (ModLoadOrder order, List<ModInstall> installs) = ModSession.Resolve(root);
            var byName = new Dictionary<string, ModInstall>(StringComparer.OrdinalIgnoreCase);
            foreach (ModInstall inst in installs)
                byName[inst.Name] = inst;

            // Load order stores lowest priority first; iterate high priority first.
            for (int i = order.Enabled.Count - 1; i >= 0; i--)
            {
                if (!byName.TryGetValue(order.Enabled[i], out ModInstall inst)) continue;
                if (!F2ModPackage.TryOpen(inst.PackagePath, out F2ModPackage? pkg, out _) || pkg == null)
                    continue;
                using (pkg)
                {
                    if (!pkg.TryGetEntry(entryPath, out F2ModEntry? e) || e == null)
                        continue;
                    // Returns at the first package carrying the entry, so later packages are never
                    // opened.
                    return pkg.ReadEntryBytes(e);
                }
            }
            return null;
        }

        /// <summary>
        /// Entry paths carried by at least one enabled package under
        /// <paramref name="prefix"/>, in forward-slash form, each listed once
        /// in the order first seen while walking the load order.
        /// </summary>
        public static List<string> EnabledEntryPaths(string prefix)
        {
            var outputs = new List<string>();
            string root = Engine_GameAssets.ModsRoot;
            if (string.IsNullOrEmpty(root)
                || (!System.IO.Directory.Exists(root) && !ModSession.IsActive))
                return outputs;

            (ModLoadOrder order, List<ModInstall> installs) = ModSession.Resolve(root);
            var byName = new Dictionary<string, ModInstall>(StringComparer.OrdinalIgnoreCase);
            foreach (ModInstall inst in installs)
                byName[inst.Name] = inst;

            // Duplicates are found case-insensitively, so "A/x" and "a/X" list once, under the
            // spelling seen first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in order.Enabled)
            {
                if (!byName.TryGetValue(name, out ModInstall inst)) continue;
                if (!F2ModPackage.TryOpen(inst.PackagePath, out F2ModPackage? pkg, out _) || pkg == null)
                    continue;
                using (pkg)
                {
                    foreach (F2ModEntry e in pkg.Entries)
                    {
                        // Paths are normalised before matching, so the prefix must use forward
                        // slashes.
                        string pFriendly = e.Path.Replace('\\', '/');
                        // Matching is case-insensitive. An empty prefix matches every entry.
                        if (!pFriendly.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                        if (seen.Add(pFriendly))
                            outputs.Add(pFriendly);
                    }
                }
            }
            return outputs;
        }
    }
}
