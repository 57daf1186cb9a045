using Godot;

namespace Peldelix.Achievements;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldelix.Core;
using Peldelix.Textures;
using Peldelix.Ui;

// The achievement system as the rest of the engine sees it: the title's achievement definitions (from its XDBF) and
// the set of unlocks the guest has made.
//
// Two directions:
// - THE GUEST gets the unlocked set pushed into the managed UI model (ids plus their unlock moments).
// - THE HOST keeps a file (Engine_AchievementStore) and turns each *newly added* unlock into a toast. Deleting that
//   file re-locks every achievement; nothing here touches the XDBF.
//
// The store is owned here, not by the overlay (which is a view): every unlock goes through `Unlock`, and the overlay
// reads this set.
public static class Engine_Achievements
{
    public const string FileName = "achievements.peldelix";

    /// <summary>
    /// Kept in the XDBF's order for the overlay and the debug rows; _byId is the lookup over the
    /// same objects, and BuildDefinitions always rebuilds both together.
    /// </summary>
    static readonly List<AchievementDefinition> _definitions = new();
    static readonly Dictionary<uint, AchievementDefinition> _byId = new();
    /// <summary>
    /// A failed or missing image is cached as null, so a bad PNG is decoded only once per
    /// definition build rather than every time a row asks.
    /// </summary>
    static readonly Dictionary<uint, Texture2D> _icons = new();
    /// <summary>
    /// Toast queue: filled only by Unlock, drained whole by TakeNewUnlocks.
    /// </summary>
    static readonly List<uint> _newUnlocks = new();
    /// <summary>
    /// Ids already reported as re-stated; the whole set is cleared by any successful re-lock.
    /// </summary>
    static readonly HashSet<uint> _restated = new();

    static Engine_XdbfDatabase? _database;
    static Engine_AchievementStore? _store;

    // The highest guest-write sequence seen so far; each drive asks for the writes after it.
    static ulong _seenSequence;

    public static IReadOnlyList<AchievementDefinition> Definitions => _definitions;
    public static bool DefinitionsLoaded  => _database  is not null;
    public static string Report { get; private set; } = "not started";

    // Where the store lives. Settable so a session (or a debugging request) can point it somewhere else; by default
    // it sits beside the title's save.
    public static string? StorePathOverride { get; set; }
    /// <summary>
    /// Read on every access, but EnsureStore loads only once, so a later override changes where
    /// Commit saves without reloading what is in memory.
    /// </summary>
    public static string  StorePath         => StorePathOverride ?? Path.Combine(Engine_Title.Active.SaveDirectory, FileName);

    // ---- Queries -------------------------------------------------------------------------------------------------

    public static AchievementDefinition? Definition(uint id) => _byId.TryGetValue(id, out var def) ? def : null;

    // No store yet means "nothing unlocked" — never "crash".
    public static bool IsUnlocked(uint id) => _store?.IsUnlocked(id) == true;

    // When, if there is a record of one (the file's own Unix seconds → local time for display).
    public static DateTime? UnlockedAt(uint id)
    {
        var unlock = _store?.Get(id);
        // An unlock stored with 0 seconds has no recorded moment and yields null rather than the
        // Unix epoch.
        return unlock is { } u && u.UnlockedUnixSeconds > 0
            ? DateTimeOffset.FromUnixTimeSeconds(u.UnlockedUnixSeconds).LocalDateTime
            : null;
    }

    // The overlay's footer: how many of TOTAL have been earned, and the running gamerscore.
    public static int  UnlockedCount    => _definitions.Count(d => IsUnlocked(d.Id));
    public static int  TotalCount       => _definitions.Count;
    /// <summary>
    /// LINQ's Sum has no uint overload, so each gamerscore is widened to long before summing.
    /// </summary>
    public static uint UnlockedGamerscore => (uint) _definitions.Where(d => IsUnlocked(d.Id)).Sum(d => (long) d.Gamerscore);
    public static uint TotalGamerscore    => (uint) _definitions.Sum(d => (long) d.Gamerscore);

    // The tile image, decoded on demand from the XDBF's PNG and cached. A decode failure caches null — a row then
    // falls back to a blank tile.
    public static Texture2D? Icon(uint id)
    {
        if (_icons.TryGetValue(id, out var cached))
        {
            return cached;
        }

        Texture2D? texture = null;

        // Needs both a definition and a non-empty image for its ImageId; before the XDBF loads
        // this path caches null for the id.
        if (_byId.TryGetValue(id, out var def) && _database?.Image(def.ImageId) is { Length: > 0 } bytes)
        {
            var image = new Image();

            if (image.LoadPngFromBuffer(bytes) == Error.Ok)
            {
                texture = Engine_TextureUpload.CreateTexture(image, mipmaps: false);
            }
        }

        // Null is cached as well, so a failure is not retried until BuildDefinitions clears the
        // cache.
        _icons[id] = texture;

        return texture;
    }

    // The ids unlocked since the last take — the drive turns each into a toast, in the order they happened.
    public static List<uint> TakeNewUnlocks()
    {
        // Copied before clearing so the caller's list is not emptied under it.
        var taken = new List<uint>(_newUnlocks);

        _newUnlocks.Clear();

        return taken;
    }

    // How many new requests the guest has made since the last call to this method. The first call only establishes the
    // baseline.
    static uint _seenUiRequests;
    static bool _uiRequestsPrimed;

    // ----- the drive's half -------------------------------------------------------------------------------------------

    static int _xdbfRetryFrames;
    static int _writesSeen;

    public static int TakeUiRequests()
    {
        // A running total kept by the guest, not a per-frame count.
        var total = Engine_UiSource.Current.GetAchievementsUiRequests();

        if (!_uiRequestsPrimed)
        {
            _uiRequestsPrimed = true;
            _seenUiRequests   = total;

            return 0;
        }

        // Unsigned subtraction first, so a counter that wrapped still gives the right count: seen
        // 0xFFFFFFFF, total 1 gives 2. A counter that went backwards, such as seen 5 and total 3,
        // gives 4294967294, which reads as -2 as an int and is clamped to 0.
        var delta = (int) (total - _seenUiRequests);

        _seenUiRequests = total;

        return Math.Max(delta, 0);
    }

    // Load what the title's own files say about itself (retried every 60 frames until the XDBF is available) and turn
    // guest writes into unlocks. Meant for once a frame.
    public static void Drive()
    {
        // The store must exist before the XDBF branch below reads _store!.Count and before Unlock
        // runs.
        EnsureStore();

        if (_database is null)
        {
            // The counter starts at 0, so the first Drive tries at once; after a failure the next
            // try comes 60 calls later.
            if (--_xdbfRetryFrames <= 0)
            {
                _xdbfRetryFrames = 60;

                if (Engine_XdbfDatabase.TryParse(Engine_UiSource.Current.GetTitleXdbf()) is { } database)
                {
                    _database = database;

                    Engine_TitleIcon.Adopt(database);
                    // Must come before the Report line, which counts _definitions.
                    BuildDefinitions(database);
                    PushUnlockedSet();

                    Report = $"{_definitions.Count} definition(s) from the XDBF, {_store!.Count} unlock(s) loaded from " +
                             $"{StorePath}" + (File.Exists(StorePath) ? string.Empty : " (no file yet)");

                    GD.Print($"[achievements] {Report}");
                }
            }
        }

        // Guest writes since the last drive.
        var writes = Engine_UiSource.Current.GetAchievementUnlocks(_seenSequence, 64);

        // No writes means nothing to unlock and nothing to save.
        if (writes.Length == 0)
        {
            return;
        }

        var any = false;

        foreach (var write in writes)
        {
            // Only moves forward, so the next drive asks strictly after the highest sequence in
            // this batch, whatever order the batch arrives in.
            if (write.Sequence > _seenSequence)
            {
                _seenSequence = write.Sequence;
            }

            _writesSeen++;

            // Writes are unlocked even before the XDBF has loaded; Unlock returns false for a pair
            // already stored, which falls through to the re-statement note.
            if (Unlock(write.UserIndex, write.AchievementId, "the guest wrote it"))
            {
                any = true;

                continue;
            }

            // A re-write of one already unlocked is said exactly once per id.
            if (_restated.Add(write.AchievementId))
            {
                GD.Print($"[achievements] the guest re-stated {write.AchievementId} " +
                         $"({Definition(write.AchievementId)?.Name ?? "no definition yet"}) — already unlocked");
            }
        }

        // At most one save and one push per drive, however many writes unlocked.
        if (any)
        {
            Commit();
        }
    }

    static void EnsureStore()
    {
        if (_store is not null)
        {
            return;
        }

        // Load does not throw for a missing or unreadable file; it returns an empty store, with
        // LoadProblem set in the unreadable case.
        _store = Engine_AchievementStore.Load(StorePath);

        if (_store.LoadProblem is { } problem)
        {
            // Loudly, but not a stop sign — the file is left in place until the store is next written.
            GD.PushWarning($"[achievements] {StorePath} {problem} — starting empty; the file is " +
                           "kept as '.unreadable' when the store is next written");
        }
    }

    static bool Unlock(uint userIndex, uint achievementId, string why)
    {
        // The moment is the host's clock when the write is processed, in UTC Unix seconds. This
        // fails when there is no store, when the id is 0, or when the (user, id) pair is already
        // stored.
        if (_store?.Add(userIndex, achievementId, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) != true)
        {
            return false;
        }

        _newUnlocks.Add(achievementId);

        GD.Print($"[achievements] unlocked {achievementId} ({Definition(achievementId)?.Name ?? "no definition yet"}) " +
                 $"— {why}");

        return true;
    }

    static void Commit()
    {
        if (_store is null)
        {
            return;
        }

        try
        {
            // Save can throw on any I/O error, including the move of an unreadable file aside.
            _store.Save(StorePath);

            _lastSaved = $"{_store.Count} unlock(s) at {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception error)
        {
            // The achievement stays unlocked in the running session and in the model — only the file missed it.
            // Loud, and a later unlock writes again (the in-memory store holds everything).
            _lastSaved = "FAILED: " + error.Message;

            GD.PushWarning($"[achievements] could not write {StorePath}: {error.Message}");
        }

        // Pushed even after a failed save, so the guest's model always matches the in-memory set.
        PushUnlockedSet();
    }

    static string _lastSaved = "never this session";

    // ---- The debugging channel's controls -------------------------------------------------------------------------
    // `achievements unlock <id>` / `achievements lock <id>` / `achievements lock` (id 0 re-locks everything).

    public static bool DebugUnlock(uint achievementId)
    {
        EnsureStore();

        // Debug unlocks are always recorded under user index 0.
        if (!Unlock(0, achievementId, "the debug channel asked"))
        {
            return false;
        }

        Commit();

        return true;
    }

    public static int DebugLock(uint achievementId)
    {
        EnsureStore();

        // Remove drops the id for every user, so the count here is 1 even when several users held
        // it.
        var removed = achievementId == 0 ? _store!.Clear() : _store!.Remove(achievementId) ? 1 : 0;

        if (removed > 0)
        {
            // After re-locking, a guest re-statement is reported again.
            _restated.Clear();

            GD.Print($"[achievements] re-locked {(achievementId == 0 ? "everything" : achievementId.ToString())} " +
                     $"({removed} unlock(s)) — the debug channel asked");

            // Saved only when something was actually removed.
            Commit();
        }

        return removed;
    }

    // The shape the debugging channel returns for `achievements`: the definitions, which are unlocked and when, and
    // the store's health, including LoadProblem.
    public static Dictionary<string, object> Describe(bool rows)
    {
        // Loads the store if no Drive has yet, so the _store! uses below hold.
        EnsureStore();

        var map = new Dictionary<string, object>
        {
            ["definitionsLoaded"] = DefinitionsLoaded,
            ["definitions"]       = _definitions.Count,
            ["unlocked"]          = UnlockedCount,
            ["gamerscore"]        = $"{UnlockedGamerscore}/{TotalGamerscore}",
            ["storePath"]         = StorePath,
            ["storeFileExists"]   = File.Exists(StorePath),
            ["storeUnlocks"]      = _store!.Count,
            ["storeLoadProblem"]  = _store!.LoadProblem,
            ["lastSaved"]         = _lastSaved,
            ["guestWritesSeen"]   = _writesSeen,
            ["guestWriteSequence"] = _seenSequence,
            ["toastsQueued"]      = _newUnlocks.Count
        };

        if (rows)
        {
            var rowsOut = new List<Dictionary<string, object>>();

            foreach (var definition in _definitions)
            {
                rowsOut.Add(new Dictionary<string, object>
                {
                    ["id"]        = definition.Id,
                    ["name"]      = definition.Name,
                    ["gamerscore"] = definition.Gamerscore,
                    ["unlocked"]  = IsUnlocked(definition.Id),
                    ["when"]      = UnlockedAt(definition.Id) is { } at ? at.ToString("yyyy-MM-dd HH:mm:ss") : null,
                    ["hasIcon"]   = _database?.Image(definition.ImageId) is { Length: > 0 }
                });
            }

            map["achievements"] = rowsOut;

            // Unlocks whose definition the XDBF does not carry.
            var orphans = new List<uint>();

            // One entry per (user, id) pair, so an id held by two users is listed twice.
            foreach (var unlock in _store!.Unlocks)
            {
                if (!_byId.ContainsKey(unlock.AchievementId))
                {
                    orphans.Add(unlock.AchievementId);
                }
            }

            map["unlockedWithoutDefinition"] = orphans;
        }

        return map;
    }

    // ---- File-backed construction ----------------------------------------------------------------------------
    // ONE language's strings per title — the XDBF's own DefaultLanguage when the file has that language, else English
    // (id 1).

    static void BuildDefinitions(Engine_XdbfDatabase database)
    {
        // Icons are keyed by achievement id but come from this database's images, so stale ones
        // must go with the definitions.
        _definitions.Clear();
        _byId.Clear();
        _icons.Clear();

        var language = database.DefaultLanguage;

        // When neither language is present, what database.String returns decides the text; nothing
        // here checks it.
        if (!database.HasLanguage(language))
        {
            language = 1u;
        }

        foreach (var entry in database.Achievements)
        {
            var definition = new AchievementDefinition(
                entry.Id,
                entry.ImageId,
                entry.Gamerscore,
                entry.Flags,
                database.String(language, entry.LabelId),
                database.String(language, entry.DescriptionId),
                database.String(language, entry.UnachievedId));

            _definitions.Add(definition);
            // A repeated Id in the XDBF leaves both rows in _definitions, while _byId keeps the
            // later one.
            _byId[entry.Id] = definition;
        }
    }

    // Push the whole unlocked set to the guest, with each unlock's moment.
    static void PushUnlockedSet()
    {
        if (_store is null)
        {
            return;
        }

        var ids   = new List<uint>();
        // Parallel to ids, one entry per stored (user, id) pair. Example: 1,000,000,000 Unix
        // seconds gives 10^16 + 116444736000000000 = 126444736000000000.
        var times = new List<ulong>();

        foreach (var unlock in _store.Unlocks)
        {
            ids.Add(unlock.AchievementId);
            // FILETIME (100 ns intervals) from the Unix seconds; 0 = no moment on record.
            times.Add(unlock.UnlockedUnixSeconds > 0
                ? (ulong) unlock.UnlockedUnixSeconds * 10000000UL + 116444736000000000UL
                : 0UL);
        }

        Engine_UiSource.Current.SetAchievementUnlocks(ids.ToArray(), times.ToArray());
    }
}
