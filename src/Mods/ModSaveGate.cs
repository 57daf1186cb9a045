using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Save;
using Peldelix.Ui;

namespace Peldelix.Mods;

/// <summary>The save's half of the mod arrangement (<c>Mods/ModSaveStamp.cs</c> has the other).
///
/// On <c>NATIVE_CALL start_game</c> the save's sidecar is compared with what is enabled now, and a
/// save that was made under MODS THAT ARE NOT ON says so and asks. If the player goes on, the
/// stranded mod's records are held aside, its script data is cleared, and the command is posted a
/// second time: the next choice passes the gate and the save goes in. If the player backs out,
/// nothing is loaded and the save is left as it is.
///
/// On <c>NATIVE_CALL save_written</c>, the save is stamped with what is enabled now.
///
/// Before the main save is first filtered, a copy of it is kept beside it; the next stamp removes
/// that copy.</summary>
public static class ModSaveGate
{
    public const int SaveWrittenKind = 1004;
    public const int StartGameKind = 99;
    public const int SaveLoadedKind = 4;
    public const string UnfilteredName = "peldelix_mainsave_unfiltered.bin";

    public static string UserDataRoot { get; set; } = Engine_AppRoot.SaveDirectory;

    private static readonly object Lock = new();
    private static string _luaClear = string.Empty;
    private static Pending _pending;
    private static (string Save, string Commit)? _allowedOnce;

    /// <summary>True when the filtering has left Lua to be run on the next save_loaded.</summary>
    public static bool WantsSaveLoaded
    {
        get
        {
            // _luaClear is what the gate left behind for OnSaveLoaded to send.
            lock (Lock) return _luaClear.Length != 0;
        }
    }

    /// <summary>The gate's verdict for one posted event: true when the player has been asked, and the
    /// loading of the save must wait for what they answer. A save made under mods that are not all
    /// enabled now is asked about, and the commit is posted a second time if the player goes on.</summary>
    public static bool Verdict(int kind, IReadOnlyList<KeyValuePair<string, object>> fields)
    {
        if (kind != StartGameKind) return false;
        var save = Field(fields, "save");
        if (save.Length == 0) return false;
        var commit = CommitOf(fields);

        // The second time through: nothing is asked again.
        lock (Lock)
        {
            // The pass is keyed on both save and commit, compared ordinally, and cleared on first
            // use, so only the one re-post from Continue gets through unasked; any later
            // start_game for the same save is judged again.
            if (_allowedOnce is { } again
                && string.Equals(again.Save, save, StringComparison.Ordinal)
                && string.Equals(again.Commit, commit, StringComparison.Ordinal)) { _allowedOnce = null; return false; }
        }

        // Only a save that declared what it was under is asked about.
        var directory = Engine_SaveDirectory.Find(UserDataRoot, save);
        if (directory is null) return false;
        var sidecar = SaveSidecar.Read(directory);
        if (!sidecar.Modded) return false;

        var stamp = sidecar.Mods ?? new SaveSidecar.ModsLayer();
        ModFingerprint current;
        try { current = ModFingerprint.Current(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The enabled set cannot be read, so the save is neither asked about nor filtered.
            GD.PushWarning($"[mod-save] the enabled set could not be read ({e.Message}); '{save}' loads unfiltered");
            return false;
        }

        var diff = ModSaveStamp.Compare(stamp, current);
        var session = 0;
        // Session entries are not counted, so a save stamped only with them counts as having no
        // stamped mods.
        foreach (var make in stamp.Set) if (!make.Session) session++;

        // The game this uses asks two questions of a save's mods: the set the launcher stamped, and
        // the external listing an external layer stamped.
        var external = Engine_TitleGame.Active.ExternalMods;
        var stampedExternal = external is not null && sidecar.Layers.TryGetValue(external.Layer, out var raw) ? raw : null;
        var elsewhere = stampedExternal is null ? null : external!.Compare(stampedExternal);
        var stampedExternalMods = stampedExternal is null ? 0 : external!.ModCount(stampedExternal);

        // Held records are still restored here, for mods that are enabled again.
        if (session == 0 && stampedExternalMods == 0)
        {
            // No stamped mods of either kind: held records go back and the save loads as it is.
            RestoreHeldQuietly(save, directory, sidecar, current);
            return false;
        }

        if (diff.Added.Count != 0 || diff.Changed.Count != 0)
            GD.Print($"[mod-save] '{save}': {diff.Added.Count} mod(s) new since it was saved, {diff.Changed.Count} changed — loads as it is, re-stamped on the next save");

        if (diff.Missing.Count == 0 && (stampedExternalMods == 0 || (elsewhere!.Missing == 0 && elsewhere.Present)))
        {
            // Every stamped mod is enabled now: held records go back and the save loads as it is.
            RestoreHeldQuietly(save, directory, sidecar, current);
            return false;
        }

        // With no question to ask, the filter runs now and false lets this same post go on to load
        // the save.
        if (!Engine_TitleGame.Active.AsksHostQuestions)
        {
            RestoreHeldQuietly(save, directory, sidecar, current);          // held records go back regardless — they are the launcher's own
            var filtered = diff.Missing.Count != 0;
            if (filtered)
            {
                try { FilterSave(directory, diff); }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
                { GD.PushError($"[mod-save] '{save}' could not be filtered: {e.Message} — loads as it is"); }
                // The Lua is queued even when filtering the files failed above.
                lock (Lock) _luaClear = ModSaveFilter.LuaClearKeys(diff.MissingKeys());
            }
            GD.Print($"[mod-save] '{save}' was saved under {session} mod(s), {diff.Missing.Count} not enabled now — " +
                     (filtered ? "their values held out" : "loads as it is") + " (this title asks no question)");
            return false;
        }

        var pending = new Pending(save, directory, diff, commit, elsewhere, current);
        lock (Lock)
        {
            // The same save can be stated again with a blank commit while its box is up; a blank must
            // not overwrite the commit already waiting for the player's answer.
            var waiting = _pending;
            // A re-statement with a blank commit while a commit is already waiting keeps the
            // waiting Pending and still returns true, so the load stays held until the player
            // answers.
            if (waiting is not null && string.Equals(waiting.Save, save, StringComparison.Ordinal)
                && pending.Commit.Length == 0 && waiting.Commit.Length != 0)
            {
                GD.Print($"[mod-save] '{save}' stated again with no commit while its box is up — keeping '{waiting.Commit}'");
                return true;    // still awaiting the human's commit; re-stating must not withdraw it
            }
            _pending = pending;
        }
        GD.Print($"[mod-save] '{save}' was saved under {session} mod(s), {diff.Missing.Count} not enabled now" +
                 (stampedExternalMods != 0 ? $"; {stampedExternalMods} {external!.Name} mod(s), {elsewhere!.Missing} not running now" +
                     (elsewhere.Present ? string.Empty : $" ({external!.Name} not applied)") : string.Empty) +
                 $" — refused, asking (commit '{pending.Commit}')");
        // The box is deferred, and ShowNotice reads _pending when it runs, so it shows whichever
        // Pending is current by then, not necessarily this one.
        Callable.From(() => ShowNotice(stamp)).CallDeferred();
        return true;
    }

    /// <summary>The commit of a start_game, out of its fields. Empty when there is none.</summary>
    public static string CommitOf(IReadOnlyList<KeyValuePair<string, object>> fields) => Field(fields, "commit");

    private static string Field(IReadOnlyList<KeyValuePair<string, object>> fields, string name)
    {
        var result = string.Empty;
        // The last string value for the name wins; values of other types are ignored.
        foreach (var (key, value) in fields) if (key == name && value is string s) result = s;
        return result;
    }

    private static void ShowNotice(SaveSidecar.ModsLayer stamp)
    {
        Pending pending;
        lock (Lock) pending = _pending;
        if (pending is null) return;
        Engine_UiHostBoxes.AskPage("Mods in this save",
            ModSaveStamp.NoticeText(stamp, pending.Diff, pending.External),
            () => Continue(pending), () => Cancel(pending), "mod-save");
    }

    private static void Cancel(Pending pending)
    {
        // Only the Pending this box was opened for is cleared; a newer one set by a later Verdict
        // is left alone.
        lock (Lock) if (ReferenceEquals(_pending, pending)) _pending = null;
        GD.Print($"[mod-save] '{pending.Save}' not loaded — the player cancelled");
    }

    private static void Continue(Pending pending)
    {
        // Same reference check as Cancel: an answer from an older box must not clear a newer
        // pending save.
        lock (Lock) if (ReferenceEquals(_pending, pending)) _pending = null;

        // The held records come out first, whatever else is filtered. They are the launcher's own and
        // nothing else in a stranded save knows where they were put.
        RestoreHeldQuietly(pending.Save, pending.Directory, SaveSidecar.Read(pending.Directory), pending.Current);

        var filtered = pending.Diff.Missing.Count != 0;
        if (filtered)
        {
            try { FilterSave(pending.Directory, pending.Diff); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // A failed filter stops here: nothing is re-posted, so the save is not loaded.
                GD.PushError($"[mod-save] '{pending.Save}' could not be filtered: {e.Message} — not loaded");
                Engine_UiHostBoxes.Tell($"The save could not be filtered:\n{e.Message}");
                return;
            }
        }

        // Without a commit no pass is set and no Lua is queued, though the save has already been
        // filtered above.
        if (pending.Commit.Length == 0)
        {
            // The second post needs a commit to post. The save is already filtered; the player has to
            // choose it once more.
            GD.PushWarning($"[mod-save] '{pending.Save}' filtered, but no commit to post again — choose it once more");
            return;
        }

        lock (Lock)
        {
            // The pass is set before the commit is posted, so the re-posted start_game finds it in
            // Verdict and is not asked about again.
            _allowedOnce = (pending.Save, pending.Commit);
            // Set under the same lock as the pass, so the Lua to clear stranded keys is ready when
            // save_loaded follows the re-post.
            _luaClear = filtered ? ModSaveFilter.LuaClearKeys(pending.Diff.MissingKeys()) : string.Empty;
        }
        HostBridge.PostFrontEndAction(pending.Commit);
        GD.Print($"[mod-save] '{pending.Save}' {(filtered ? "filtered" : "unchanged")} — '{pending.Commit}' posted again");
    }

    /// <summary>Takes away what a stranded mod put into the save's data, after putting it aside.</summary>
    public static void FilterSave(string directory, ModSaveStamp.Diff diff)
    {
        var records = diff.MissingRecords();
        var keys = diff.MissingKeys();
        var sidecar = SaveSidecar.Read(directory);
        sidecar.Mods ??= new SaveSidecar.ModsLayer();

        var main = Path.Combine(directory, "mainsave.bin");
        var held = new SaveSidecar.HeldRecords();
        if (records.Count != 0 && File.Exists(main) && Engine_TitleGame.Active.FiltersSaveRecords)
        {
            var save = SaveStream.ReadFile(main);
            // When the save holds none of the stranded records it is neither copied nor rewritten.
            if (ModSaveFilter.RecordsIn(save).Overlaps(records))
            {
                held = ModSaveFilter.Filter(save, records);
                var unfiltered = Path.Combine(directory, UnfilteredName);
                // The copy is made only when none exists, so a second filter before the next stamp
                // keeps the state from before the first one.
                if (!File.Exists(unfiltered)) File.Copy(main, unfiltered);
                // The main save is rewritten only after its copy is in place.
                save.WriteFile(main);
            }
        }

        // The player's store holds script values keyed by name.
        var storePath = Path.Combine(directory, SaveSidecar.PlayerStateFiles[0]);
        var removedKeys = new Dictionary<string, string>();
        if (keys.Count != 0 && File.Exists(storePath))
        {
            var (text, removed) = ModSaveFilter.FilterPlayerStore(File.ReadAllText(storePath), keys);
            removedKeys = removed;
            // The store file is rewritten only when at least one key came out.
            if (removed.Count != 0) File.WriteAllText(storePath, text);
        }

        // What came out is filed against each mod: records by the mod's own record ids, store keys by
        // the mod's keys or, failing those, by its key prefixes.
        foreach (var entry in diff.Missing)
        {
            var piece = new SaveSidecar.HeldRecords { Title = entry.Title, Version = entry.Version };
            var mineRecords = new HashSet<uint>(entry.Records);
            foreach (var node in held.Inventory)
            {
                if (node.Child("RecordID")?.Text is uint id && mineRecords.Contains(id)) piece.Inventory.Add(node);
            }
            foreach (var (id, tint) in held.Worn)
            {
                if (mineRecords.Contains(id)) piece.Worn.Add((id, tint));
            }
            if (mineRecords.Contains(held.Melee)) piece.Melee = held.Melee;
            if (mineRecords.Contains(held.Ranged)) piece.Ranged = held.Ranged;

            var mineKeys = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in removedKeys)
            {
                // The mod's own keys are used when it has any, otherwise prefixes from its name.
                // The match ignores case, so with mods "foo" and "Foo" a key "foo_x" is filed
                // against both.
                foreach (var prefix in entry.Keys.Count != 0 ? entry.Keys : ModSaveStamp.KeyPrefixes(entry.Name))
                {
                    if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) mineKeys[key] = value;
                }
            }
            if (mineKeys.Count != 0) piece.Player["1"] = mineKeys;

            // Empty pieces are skipped so Held never gains an entry with nothing in it.
            if (piece.IsEmpty) continue;
            // Pieces that were already held go in before the new ones.
            if (sidecar.Mods.Held.TryGetValue(entry.Name, out var earlier))
            {
                // Earlier inventory and worn entries go first. A weapon id from this pass wins,
                // and the earlier one is kept only where this pass found none.
                piece.Inventory.InsertRange(0, earlier.Inventory);
                piece.Worn.InsertRange(0, earlier.Worn);
                if (piece.Melee == 0) piece.Melee = earlier.Melee;
                if (piece.Ranged == 0) piece.Ranged = earlier.Ranged;
                foreach (var (player, earlierStore) in earlier.Player)
                {
                    if (!piece.Player.TryGetValue(player, out var mine)) { piece.Player[player] = earlierStore; continue; }
                    // TryAdd keeps this pass's value where a key was held before as well.
                    foreach (var (k, v) in earlierStore) mine.TryAdd(k, v);
                }
            }
            sidecar.Mods.Held[entry.Name] = piece;
        }

        // The sidecar is written even when nothing was held, since the mods layer may have been
        // created above.
        sidecar.Write(directory);
        GD.Print($"[mod-save] filtered '{Path.GetFileName(directory)}': {held.Inventory.Count} item(s), {held.Worn.Count} worn, {((held.Melee != 0 ? 1 : 0) + (held.Ranged != 0 ? 1 : 0))} weapon id(s), {removedKeys.Count} store key(s) held for {diff.Missing.Count} mod(s)");
    }

    /// <summary>Puts a save's held records back, where a mod it was filtered for is enabled again.</summary>
    private static void RestoreHeldQuietly(string save, string directory, SaveSidecar sidecar, ModFingerprint current)
    {
        try { RestoreHeld(directory, sidecar, current); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { GD.PushWarning($"[mod-save] held records of '{save}' could not be restored: {e.Message}"); }
    }

    private static void RestoreHeld(string directory, SaveSidecar sidecar, ModFingerprint current)
    {
        var mods = sidecar.Mods;
        if (mods is null || mods.Held.Count == 0) return;
        // Mod names are matched without regard to case.
        var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in current.Mods) enabled.Add(mod.Name);
        var restored = new List<string>();
        SaveStream save = null;
        var mainBytes = Path.Combine(directory, "mainsave.bin");
        var storePath = Path.Combine(directory, SaveSidecar.PlayerStateFiles[0]);
        var store = File.Exists(storePath) ? File.ReadAllText(storePath) : string.Empty;
        var storeChanged = false;
        foreach (var (name, held) in mods.Held)
        {
            // Held records of a mod that is still not enabled stay held.
            if (!enabled.Contains(name)) continue;
            if ((held.Inventory.Count != 0 || held.Worn.Count != 0 || held.Melee != 0 || held.Ranged != 0)
                && File.Exists(mainBytes) && Engine_TitleGame.Active.FiltersSaveRecords)
            {
                // The main save is read at most once, on the first mod that needs it, and written
                // once after the loop.
                save ??= SaveStream.ReadFile(mainBytes);
                if (!ModSaveFilter.Restore(save, held))
                {
                    GD.PushWarning($"[mod-save] '{Path.GetFileName(directory)}' has no hero to give {name}'s held records back to");
                    continue;  // leave the records held; the next load may find their bearer
                }
            }
            if (held.Player.TryGetValue("1", out var keys) && keys.Count != 0)
            {
                store = ModSaveFilter.RestorePlayerStore(store, keys);
                storeChanged = true;
            }
            restored.Add(name);
        }
        // When nothing came back, neither the files nor the sidecar are touched.
        if (restored.Count == 0) return;
        save?.WriteFile(mainBytes);
        if (storeChanged) File.WriteAllText(storePath, store);
        // Entries leave Held only after the save and the store have been written, so a write that
        // throws leaves them held for the next load.
        foreach (var name in restored) mods.Held.Remove(name);
        sidecar.Write(directory);
        GD.Print($"[mod-save] '{Path.GetFileName(directory)}': held records of {string.Join(", ", restored)} put back");
    }

    /// <summary>The <c>save_written</c> event: stamp the save, now that the game has finished writing it.</summary>
    public static void OnSaveWritten(string fields)
    {
        var name = string.Empty;
        var player = 0;
        foreach (var (key, value) in PeldelixHost.ParseFieldsPlain(fields))
        {
            if (key == "name" && value is string s) name = s;
            // The player number may arrive as a double or a long; both are truncated to int.
            if (key == "player" && value is double d) player = (int)d;
            if (key == "player" && value is long l) player = (int)l;
        }
        if (name.Length == 0) return;

        var directory = Engine_SaveDirectory.Find(UserDataRoot, name);
        if (directory is null) { GD.PushWarning($"[mod-save] save '{name}' (player {player}) written but no folder found under {UserDataRoot}; not stamped"); return; }
        try
        {
            Stamp(directory);
            GD.Print($"[mod-save] '{name}' (player {player}) stamped");
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { GD.PushWarning($"[mod-save] '{name}' could not be stamped: {e.Message}"); }
    }

    public static SaveSidecar Stamp(string directory)
    {
        var sidecar = SaveSidecar.Read(directory);
        sidecar.Peldelix = new SaveSidecar.PeldelixLayer { Build = 2.ToString(CultureInfo.InvariantCulture), Written = SaveSidecar.Now() };

        // The mods layer is worked out again from what the save declared before and what is enabled now.
        var layer = ModSaveStamp.Restamp(sidecar.Mods, ModSaveStamp.Current());
        // The mods layer is dropped when it stamps no mods and holds nothing.
        sidecar.Mods = layer.Set.Count != 0 || layer.Held.Count != 0 ? layer : null;

        // Whatever external listing an external layer manages is stamped whole.
        var external = Engine_TitleGame.Active.ExternalMods;
        if (external is not null)
        {
            var stamp = external.StampNow();
            // A null stamp removes the layer, so no listing from an earlier write stays behind.
            if (stamp is not null) sidecar.Layers[external.Layer] = stamp; else sidecar.Layers.Remove(external.Layer);
        }

        sidecar.Write(directory);
        var unfiltered = Path.Combine(directory, UnfilteredName);
        // The save has just been written and stamped, so the copy kept from before filtering is
        // removed.
        if (File.Exists(unfiltered)) File.Delete(unfiltered);
        return sidecar;
    }

    /// <summary>The <c>save_loaded</c> event: post whatever Lua the filtering asked for.</summary>
    public static void OnSaveLoaded()
    {
        string clear;
        // Taken and cleared under the lock, so the Lua is posted once, on the first save_loaded.
        lock (Lock) { clear = _luaClear; _luaClear = string.Empty; }
        if (clear.Length != 0) HostBridge.PostModCommand("run_lua " + clear);
    }

    /// <summary>Copies a save for a console, with the mod entries it records left out, and says what
    /// had to be left out.</summary>
    public static string ExportForConsole(string saveName)
    {
        // An empty name takes the same not-found answer as an unknown one.
        var directory = saveName.Length == 0 ? null : Engine_SaveDirectory.Find(UserDataRoot, saveName);
        if (directory is null) return $"No save named '{saveName}' was found.";

        var sidecar = SaveSidecar.Read(directory);
        var records = new HashSet<uint>();
        if (sidecar.Mods is { } mods)
        {
            // Records of stamped mods and of held inventory items are gathered as the entries to
            // leave out.
            foreach (var mod in mods.Set) records.UnionWith(mod.Records);
            foreach (var held in mods.Held.Values)
            {
                foreach (var node in held.Inventory) if (node.Child("RecordID")?.Text is uint id) records.Add(id);
            }
        }

        var destination = SaveExport.DestinationFor(UserDataRoot, saveName);
        try
        {
            var removed = SaveExport.Copy(directory, destination, records, null);
            GD.Print($"[mod-save] '{saveName}' copied for a console to {destination}: {removed} mod entr{(removed == 1 ? "y" : "ies")} left out");
            return $"Copied for Xbox / Xenia to\n{destination}\n\n" +
                   (records.Count != 0 ? $"{removed} mod entr{(removed == 1 ? "y was" : "ies were")} left out; the original keeps everything."
                                       : "The save had no mods: the copy is the same save.") +
                   $"\n\nXenia: put the folder under your profile's {Engine_Title.Active.TitleId:X8}/00000001. " +
                   "Xbox 360: wrap it into a CON package with Velocity or Horizon.";
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            GD.PushError($"[mod-save] '{saveName}' could not be copied: {e.Message}");
            return $"The save could not be copied:\n{e.Message}";
        }
    }

    private sealed record Pending(string Save, string Directory, ModSaveStamp.Diff Diff, string Commit,
        Engine_ExternalModManager.Diff External, ModFingerprint Current);
}
