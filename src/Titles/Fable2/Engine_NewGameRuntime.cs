/*
 * Prepares the mounted game archive for a new game that starts from a selected save. Attach must
 * run first. It records the mount and the original mod_init.lua, and serves a globals.gdb.tu
 * carrying copied item records, read from a disk cache or built through Engine_NewGameInventory.
 * Prepare and PrepareLive later validate the selection against the scanned save folders and build
 * a Lua script from the save's hero. Item names come from the lazily rebuilt inventory. They then
 * check the script when the checker is available and publish it as a virtual file.
 */
using Peldelix.Gdb;
using Peldelix.Core;
using Peldelix.Bnk;
using Peldelix.Lua;

namespace Peldelix.Titles.Fable2;

public static class Engine_NewGameRuntime
{
    /// <summary>
    /// Set by Attach; every preparation step fails until it is.
    /// </summary>
    private static BnkFileSystem? _mount;
    /// <summary>
    /// Original mod_init.lua bytes captured at Attach, empty when the archive has none.
    /// </summary>
    static byte[] _modInit = Array.Empty<byte>();

    private static Engine_NewGameInventory? _inventory;
    private static Func<Peldelix.Gdb.GdbMulti?>? _buildDatabase;
    /// <summary>
    /// Built on first use when Attach took its patch from the cache. The same blobs give the same
    /// sorted walk, so the names match those in the cached patch. It stays null while no database
    /// builder exists or the database is empty.
    /// </summary>
    private static Engine_NewGameInventory? Inventory
    {
        get
        {
            if (_inventory != null)
                return _inventory;
            var build = _buildDatabase;
            if (build == null)
                return null;
            var database = build();
            if (database == null || database.RecordCount == 0)
                return null;
            _inventory = new Engine_NewGameInventory(database, build!);
            // Nothing here reads the copied entries again; only the name and augmentation lookups
            // are used.
            _inventory.Aliases.Entries.Clear();
            return _inventory;
        }
    }

    /// <summary>
    /// Part of the cache key, so changing it invalidates every existing carry.bin.
    /// </summary>
    const int CacheFormat = 2;

    public static IReadOnlyList<string> SaveRoots()
    {
        // Falls back to the app's save directory when the host reports no root.
        var root = Host.HostBridge.GetSaveRoot();
        if (string.IsNullOrWhiteSpace(root))
            root = Peldelix.Core.Engine_AppRoot.SaveDirectory;
        return new[] { Engine_NewGameCatalog.SaveGamesOf(root) };
    }

    /// Check the prepared inputs before the runner intercepts boot.
    public static bool PrepareLive(NewGameSelection selection, out string error)
    {
        error = string.Empty;
        try
        {
            if (_mount == null)
                throw new InvalidOperationException("The installed game is not mounted yet.");
            // The live path needs a skip option; a Childhood start is rejected.
            if (selection.Start == NewGameStart.Childhood)
                throw new InvalidOperationException("Choose a skip option.");
            var save = Engine_NewGameCatalog.Validate(Engine_NewGameCatalog.Scan(SaveRoots()), selection);
            var live = BuildScript(selection, save?.Hero, live: true);
            if (Engine_LuaDecompiler.Available
                && !Engine_LuaDecompiler.TryCheckSource(live, "@peldelix/golden-cock", out error))
                throw new InvalidOperationException("The transition could not be checked: " + error);
            var bytes = System.Text.Encoding.UTF8.GetBytes(live);
            // Publishes the script under its own path, leaving mod_init.lua untouched.
            _mount.AddVirtualFile("peldelix/new_game.lua", "peldelix/new_game.lua", bytes.Length, () => bytes, "Peldelix");
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these exception types become a false result; any other exception propagates to
            // the caller.
            error = ex.Message;
            return false;
        }
    }

    public static void Attach(BnkFileSystem mounted)
    {
        _mount = mounted;
        // Drops an inventory built against a previous mount.
        _inventory = null;
        _modInit = mounted.TryGetFile("peldelix/mod_init.lua", out var modInit)
            ? modInit.ReadAllBytes()
            : Array.Empty<byte>();
        // Rebuilds the database from this mount whenever the inventory's weak reference has been
        // collected.
        _buildDatabase = () =>
        {
            byte[]? Base(string path) => mounted.TryGetFile(path, out var file) ? file.ReadAllBytes() : null;
            return Peldelix.Gdb.GdbMulti.Build(Peldelix.Gdb.Engine_GameGdb.LoadSupplementalBlobs(Base, true));
        };
        var blobs = Gdb.Engine_GameGdb.LoadSupplementalBlobs(path =>
            mounted.TryGetFile(path, out var file) ? file.ReadAllBytes() : null, true);
        // The key covers the format, this type and the supplemental blobs, so changed game data
        // forces a rebuild.
        var wanted = Peldelix.Core.Engine_KeyedFileCache.Key(
            CacheFormat, typeof(Engine_NewGameRuntime), blobs);
        var cache = Path.Combine(Peldelix.Core.Engine_Title.Fable2.CacheDirectory, "newgame", "carry.bin");
        if (!Peldelix.Core.Engine_KeyedFileCache.TryRead(cache, wanted, out var patch))
        {
            var database = GdbMulti.Build(blobs);
            // With an empty database, no globals override is added and _inventory stays null.
            if (database.RecordCount == 0) return;
            _inventory = new Engine_NewGameInventory(database, _buildDatabase!);
            // The alias patch is serialized before its entries are cleared, then merged over the
            // game's globals file when one exists.
            patch = GdbWriter.Serialize(_inventory.Aliases);
            _inventory.Aliases.Entries.Clear();
            if (mounted.TryGetFile("globals/globals.gdb.tu", out var globals))
                patch = GdbPatchBuilder.ApplyOverlayToBaseGdb(globals.ReadAllBytes(), patch);
            Peldelix.Core.Engine_KeyedFileCache.Write(cache, wanted, patch);
        }
        // Served on both the cached and the freshly built path.
        mounted.AddVirtualFile(
            "globals/globals.gdb.tu", "globals/globals.gdb.tu", patch.Length, () => patch, "Peldelix");
    }

    public static bool Prepare(NewGameSelection selection, out bool? female, out string error)
    {
        female = null;
        error = string.Empty;
        try
        {
            if (_mount == null)
                throw new InvalidOperationException("The installed game is not mounted yet.");
            var save = Engine_NewGameCatalog.Validate(
                Engine_NewGameCatalog.Scan(SaveRoots()), selection);
            // An empty script skips the check.
            var selected = BuildScript(selection, save?.Hero);
            if (selected.Length != 0 && Engine_LuaDecompiler.Available
                && !Engine_LuaDecompiler.TryCheckSource(selected, "@peldelix/new-game", out error))
                throw new InvalidOperationException("The new-game script could not be checked: " + error);
            // Always prefixed with the bytes captured at Attach, so repeated calls replace the
            // earlier selection instead of stacking scripts.
            var script = System.Text.Encoding.UTF8.GetString(_modInit) + "\n" + selected;
            var bytes = System.Text.Encoding.UTF8.GetBytes(script);
            _mount.AddVirtualFile("peldelix/mod_init.lua", "peldelix/mod_init.lua", bytes.Length, () => bytes, "Peldelix");
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string BuildScript(NewGameSelection selection, Engine_SaveHero.Hero? hero, bool live = false) =>
        Engine_NewGameScript.Build(selection, hero, ResolveRecord, live,
            Inventory == null ? null : Inventory.InitialAugments,
            Inventory == null ? null : Inventory.AugmentationName);

    /// <summary>
    /// Carry copies take precedence; other hashes fall back to the record's name in the global
    /// database, or null.
    /// </summary>
    private static string? ResolveRecord(uint recordHash)
    {
        return Inventory?.RecordName(recordHash)
            ?? (Peldelix.Gdb.Engine_GameGdb.TryLookupHash(recordHash, out var cursor)
                ? cursor.View.RecordName(cursor.Record) : null);
    }
}
