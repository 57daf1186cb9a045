using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Peldelix.Mods;

/// <summary>
/// The installed-set selection that lives with the game process rather than with a single settings
/// screen. <see cref="Apply"/> selects a set of packages (<see cref="Entry"/>) for the next start and
/// uses <see cref="ModRemount"/> to take the current packages off; <see cref="Restore"/> withdraws the
/// selection so the mods root's own packages mount again.
/// </summary>
public static class ModSession
{
    /// <summary>
    /// Guards <see cref="_active"/>.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>The applied selection, or null when the mods root's own packages are used.</summary>
    private static IReadOnlyList<Entry> _active;

    /// <summary>
    /// One entry of the applied selection: the name the package mounts under, the package file it comes
    /// from, and the title, version and hash it advertised.
    /// </summary>
    public sealed record Entry(string Name, string PackagePath, string Title, string Version, string Sha256);

    /// <summary>
    /// The entries of the applied selection in order, or null when no selection is applied.
    /// </summary>
    public static IReadOnlyList<Entry> Active { get { lock (Lock) return _active; } }

    /// <summary>
    /// This reads through Active, so it takes the lock.
    /// </summary>
    public static bool IsActive => Active != null;

    /// <summary>
    /// The load order and packages the next start mounts. With no selection applied these are read
    /// from <paramref name="modsRoot"/>; otherwise they are built from the selection, skipping entries
    /// whose package file is gone and repeated names, with the metadata read from each package and
    /// filled in from the entry where it lacks a title or version.
    /// </summary>
    public static (ModLoadOrder Order, List<ModInstall> Install) Resolve(string modsRoot)
    {
        // The selection is read once, so the whole resolve sees one selection even if Apply or
        // Restore runs meanwhile.
        var active = Active;
        if (active == null)
            return (ModLoadOrder.Read(modsRoot), ModWorkspace.DiscoverModInstalls(modsRoot));

        var order = new ModLoadOrder();
        var packages = new List<ModInstall>(active.Count);
        foreach (var entry in active)
        {
            // Names are compared ignoring case and the first entry wins: "Foo" followed by "foo"
            // mounts only "Foo". Entries whose file is missing are dropped without notice.
            if (!File.Exists(entry.PackagePath) || order.Enabled.Exists(
                    n => string.Equals(n, entry.Name, StringComparison.OrdinalIgnoreCase)))
                continue;
            var meta = new ModMetadata();
            // On a failed read, fresh metadata is used rather than whatever the out argument was
            // left holding.
            if (!F2ModPackage.TryReadMetadata(entry.PackagePath, out meta, out _))
                meta = new ModMetadata();
            // The title falls back to the entry's title, then to its name. The version is filled
            // only when it is empty.
            if (string.IsNullOrWhiteSpace(meta.Title))
                meta.Title = entry.Title.Length != 0 ? entry.Title : entry.Name;
            if (meta.Version.Length == 0)
                meta.Version = entry.Version;
            // Enabled and Order receive the same names in the same sequence.
            order.Enabled.Add(entry.Name);
            order.Order.Add(entry.Name);
            packages.Add(new ModInstall { Name = entry.Name, PackagePath = entry.PackagePath, Metadata = meta });
        }
        return (order, packages);
    }

    /// <summary>
    /// Select <paramref name="set"/> for the next start and take the current mods off for it
    /// (<see cref="ModRemount"/>). <c>false</c> and <paramref name="error"/> when that cannot be
    /// started; the previous selection is then put back. <paramref name="done"/> receives the
    /// remount's report.
    /// </summary>
    public static bool Apply(IReadOnlyList<Entry> set, Action<ModRemount.Report> done, out string error)
    {
        IReadOnlyList<Entry> previous;
        lock (Lock)
        {
            previous = _active;
            // The set is copied, so later changes to the caller's list do not alter the selection.
            // A null set throws here.
            _active = new List<Entry>(set);
        }
        // The remount starts outside the lock. A Resolve during it already sees the new selection.
        if (ModRemount.Start(true, done, out error))
            return true;
        // The selection is rolled back only when the remount could not be started.
        lock (Lock) _active = previous;
        return false;
    }

    /// <summary>
    /// Withdraw the selection and remount: the root's own packages mount on the next start.
    /// <c>false</c> when no selection was applied.
    /// </summary>
    public static bool Restore(Action<ModRemount.Report> done, out string error)
    {
        error = string.Empty;
        lock (Lock)
        {
            if (_active == null)
                return false;
            // The selection is cleared before the remount starts, and it stays cleared even if
            // Start returns false.
            _active = null;
        }
        return ModRemount.Start(true, done, out error);
    }
}
