using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Peldelix.Animations;
using Peldelix.Audio;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Fx;
using Peldelix.Hero;
using Peldelix.Models;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Mods;
using Peldelix.Gdb;
using Peldelix.Text;
using Peldelix.Textures;
using Peldelix.Video;
using Environment = System.Environment;

namespace Peldelix.Assets;

/// <summary>The machine's asset layer: the old BNK banks, as ONE virtual file system.</summary>
/// <remarks>
/// <para>
/// The node is the Godot-side face of <see cref="BnkFileSystem"/>. It deliberately does
/// nothing at startup: the bank scan is a couple of seconds of I/O, so the mount <i>starts</i>
/// when <see cref="Mount"/> is called — on a background thread, concurrently with the rest of
/// boot — and finishes whenever it finishes. Every lookup here reads the mount that is
/// published at the time of the call.
/// </para>
/// <para>
/// It also registers the BNK resource loaders, so the guest's own resource paths resolve to
/// BNK entries once mounted. Until then a missing file is genuinely missing.
/// </para>
/// <para>
/// Why node + autoload rather than a bare singleton: registering a loader needs
/// <c>ResourceLoader.AddResourceFormatLoader</c>, and signals need a live object; an autoload
/// is the standard Godot way to get one for the editor and a headless host alike.
/// </para>
/// </remarks>
public partial class Engine_GameAssets : Node
{
    /// <summary>The virtual prefix game code uses to say "inside the game banks".</summary>
    /// <remarks>Unprefixed paths are accepted as well.</remarks>
    public const string PathPrefix = "game://";

    /// <summary>The scenario tried when the active one names no candidate.</summary>
    public const string DefaultScenario = "defaultscenario";

    /// <summary>The pristine archives, mounted once for the whole session.</summary>
    private BnkFileSystem? _filesystem;

    /// <summary>
    /// The in-flight mount started by <see cref="Mount"/>, so discovery can wait for it
    /// instead of reading an empty file system.
    /// </summary>
    private Task<BnkFileSystem>? _mountTask;

    /// <summary>True while the mount — and only that — is running on another thread.</summary>
    /// <remarks>
    /// Not "the filesystem isn't assigned": a re-mount runs while <see cref="_filesystem"/> is the
    /// mount it is replacing, and its body would find that non-null and give up.
    /// </remarks>
    private bool _mounting;

    /// <summary>Lock guarding <see cref="_filesystem"/>, <see cref="_mountTask"/> and the caches below.</summary>
    /// <remarks>
    /// Why not a <c>volatile</c> handoff: the re-mount publishes a <i>new</i> filesystem while
    /// readers of the previous one can still be reading it — a <see cref="BnkFileSystem"/> owns
    /// pooled streams, so dropping the reference unclosed leaks them, and closing it eagerly
    /// tears files out from under readers. The swap is done under this lock and a re-mount's
    /// outgoing filesystem is disposed <see cref="RetireSeconds"/> later.
    /// </remarks>
    private static readonly object MountLock = new();

    /// <summary>
    /// How long a replaced filesystem is kept open after a re-mount's swap. Generously longer
    /// than any frame.
    /// </summary>
    private const double RetireSeconds = 30;

    /// <summary>
    /// Each loader stays null until first registered with ResourceLoader. A non-null field means
    /// that loader is already registered.
    /// </summary>
    private Engine_BnkTextureLoader? _textureLoader;
    private Engine_BnkMeshLoader? _meshLoader;
    private Engine_BnkVideoLoader? _videoLoader;
    private Engine_BnkTerrainLoader? _terrainLoader;
    private Engine_BnkTerrainAlbedoLoader? _albedoLoader;
    private Engine_BnkTerrainMaterialLoader? _terrainMaterialLoader;
    private Engine_BnkEntityLoader? _entityLoader;
    private Engine_BnkFxLoader? _fxLoader;
    private Engine_BnkAudioLoader? _audioLoader;
    private Engine_BnkGdbLoader? _gdbLoader;
    private Peldelix.Equipment.Engine_BnkItemLoader? _itemLoader;
    private Peldelix.Equipment.Engine_BnkWeaponLoader? _weaponLoader;
    private Peldelix.Equipment.Engine_BnkClothingLoader? _clothingLoader;

    /// <summary>
    /// The bytes a size query just had to read, handed to the next read of the same file on
    /// this thread instead of being read again.
    /// </summary>
    [ThreadStatic]
    private static (BnkFile? File, byte[]? Bytes) _lastRead;

    /// <summary>The overlay stack currently mounted.</summary>
    private static IReadOnlyList<ModOverlay> _activeOverlays = Array.Empty<ModOverlay>();

    /// <summary>
    /// Raised on the main thread after a first mount or a successful re-mount, with the new mount's
    /// file count.
    /// </summary>
    [Signal]
    public delegate void MountedEventHandler(int fileCount);

    /// <summary>
    /// Raised only when Mount's build produced no file system. Carries the exception message.
    /// </summary>
    [Signal]
    public delegate void MountFailedEventHandler(string reason);

    /// <summary>
    /// The current mount's lifetime counter: it moves every time a mount or re-mount
    /// publishes a new file system.
    /// </summary>
    public int MountGeneration { get; private set; }

    /// <summary>
    /// The mounted file system once it exists — bank archives plus every accepted local override.
    /// </summary>
    public BnkFileSystem? Archives => Snapshot();

    /// <summary>The one instance, for callers not running inside the scene tree.</summary>
    /// <remarks>
    /// Why a static: the debug console and the host's file client are constructed without a
    /// node reference, and this collection is an engine singleton in every way except the
    /// construction boilerplate. Null until the node has entered the tree.
    /// </remarks>
    public static Engine_GameAssets? Instance { get; private set; }

    /// <summary>The game directory the banks came from. Empty until <see cref="Mount"/> is called.</summary>
    public string GameDirectory { get; private set; } = string.Empty;

    /// <summary>The guest's active scenario; its manifest is tried before <see cref="DefaultScenario"/>'s.</summary>
    public string CurrentScenario { get; set; } = DefaultScenario;

    /// <summary>True once <see cref="Mount"/> has published a file system.</summary>
    public bool IsMounted
    {
        get
        {
            lock (MountLock) return _filesystem is not null;
        }
    }

    /// <summary>True while <see cref="Mount"/>'s background scan is still running.</summary>
    public bool IsMounting
    {
        get
        {
            lock (MountLock) return _mounting;
        }
    }

    /// <summary>
    /// Each of these properties takes its own snapshot, so reading two of them can straddle a
    /// re-mount. GetHeapCensus gives a matched set.
    /// </summary>
    public int ArchiveCount => Snapshot()?.Archives.Count ?? 0;

    /// <summary>Archives that were never part of the mount list but are reachable through one.</summary>
    public int NestedArchiveCount => Snapshot()?.NestedArchiveCount ?? 0;
    public int FileCount => Snapshot()?.FileCount ?? 0;
    public int ShadowedFileCount => Snapshot()?.ShadowedFileCount ?? 0;
    public IReadOnlyList<string> Failures => Snapshot()?.Failures ?? Array.Empty<string>();

    /// <summary>The nested-bank cache's current state, or null while nothing is mounted.</summary>
    public BnkNestedCacheSnapshot? NestedBankCache => IsMounted ? BnkNestedCacheSnapshot.Current() : null;

    /// <summary>
    /// Resolve a path together with the mount that served it, so the caller can keep
    /// reading from that same generation.
    /// </summary>
    internal bool TryGetMountedFile(string virtualPath, out BnkFileSystem? mount, out BnkFile? file)
    {
        // The lookup and the returned mount come from one snapshot, so the file always belongs to
        // the mount handed back.
        mount = Snapshot();
        file = null;
        return mount is not null && mount.TryGetFile(Strip(virtualPath), out file);
    }

    /// <summary>A coherent census of the committed VFS: its file count, its archive count,
    /// and an approximate resident footprint in bytes.</summary>
    /// <remarks>
    /// Reads one snapshot, so the three numbers describe one and the same mount even if a
    /// re-mount swaps it between calls.
    /// </remarks>
    public static (int files, int archives, long footprint) GetHeapCensus()
    {
        // One snapshot supplies both counts, so they describe the same mount.
        BnkFileSystem? fs = Instance?.Snapshot();
        if (fs is null) return (0, 0, 0);
        int files = fs.FileCount;
        int archives = fs.Archives.Count;
        // Approximate resident bytes per file entry (string keys + run data), plus the nested
        // resolver's real, unbounded resident set.
        long footprint = files * (long)180 + archives * 1024L + BnkFileSystem.NestedResidentBytes;
        return (files, archives, footprint);
    }

    public override void _EnterTree() => Instance = this;

    public override void _ExitTree()
    {
        // Cleared only if this node is still the registered instance, so a second node leaving the
        // tree leaves the live one in place.
        if (ReferenceEquals(Instance, this)) Instance = null;
        BnkFileSystem? retired;
        lock (MountLock)
        {
            // The mount is taken under the lock and disposed outside it, so lock holders never
            // wait on disposal. Disposal here is immediate, with no retire delay.
            retired = _filesystem;
            _filesystem = null;
        }
        retired?.Dispose();
    }

    public void Unmount()
    {
        BnkFileSystem? retired;
        lock (MountLock)
        {
            retired = _filesystem;
            _filesystem = null;
            // These caches were derived from the mount being dropped and are rebuilt lazily from
            // the next one.
            _byFileName = null;
            _levels = null;
            _activeOverlays = Array.Empty<ModOverlay>();
        }
        retired?.Dispose();
    }

    /// <summary>
    /// Lets discovery reuse an in-flight first mount, then fall back to whatever mount exists.
    /// This is the best source for the immediate no-session menu, but never assigns either
    /// the global instance or its <c>GameDirectory</c>.
    /// </summary>
    public BnkFileSystem? WaitForArchives()
    {
        Task<BnkFileSystem>? task;
        lock (MountLock)
        {
            // A published mount is returned without waiting on any in-flight task.
            if (_filesystem is not null) return _filesystem;
            task = _mountTask;
        }
        if (task is not null)
        {
            // This blocks the calling thread until the scan finishes. GetResult rethrows the
            // original exception rather than an AggregateException.
            try { return task.GetAwaiter().GetResult(); }
            catch (Exception) { /* ReportFailure remains the diagnostic surface. */ }
        }
        // After a failed or absent task this returns whatever is published, which may be null.
        return Snapshot();
    }

    /// <summary>Scan the banks in <paramref name="gameDirectory"/> and keep the result.</summary>
    /// <remarks>
    /// Idempotent per mount: a second call while mounting is ignored. The actual scan happens on a
    /// background thread, which publishes the new file system under <see cref="MountLock"/>,
    /// disposes the one it replaces, and reports the outcome on the main thread through
    /// <see cref="Mounted"/> or <see cref="MountFailed"/>.
    /// </remarks>
    public void Mount(string gameDirectory)
    {
        lock (MountLock)
        {
            // A call made while a mount or re-mount is running is dropped, including its
            // directory.
            if (_mounting) return;
            _mounting = true;
            // A null directory becomes empty. With an empty directory, SameDirectory never shares
            // the mount.
            GameDirectory = gameDirectory ?? string.Empty;

            // ONE background task does the whole mount, launch or relaunch — a menu flow
            // returning to a different game must not scan on the main thread.
            _mountTask = Task.Run(() =>
            {
                // BuildMount reads GameDirectory when the task runs, not when Mount was called.
                // The overlay list is not kept here.
                BnkFileSystem? mount = BuildMount(live: false, out _, out string failure);

                // Publish under the same lock the getters read under, then dispose the old
                // filesystem — see the comment on MountLock.
                BnkFileSystem? retired;
                lock (MountLock)
                {
                    // Unlike Remount, the replaced mount is disposed immediately after the swap.
                    retired = _filesystem;
                    _filesystem = mount;
                    // The generation moves only on success. A failed first mount still publishes
                    // null, so any previous mount is unpublished and disposed.
                    if (mount is not null) MountGeneration++;
                    _byFileName = null;
                    _levels = null;
                    // Cleared in the same lock as the publish, so no reader sees IsMounting false
                    // while the new mount is still unpublished.
                    _mounting = false;
                }
                retired?.Dispose();

                int fileCount = mount?.FileCount ?? 0;
                // Deferred because signal emission and loader registration have to run on the main
                // thread.
                if (mount is null) CallDeferred(MethodName.ReportFailure, failure);
                else CallDeferred(MethodName.ReportMounted, fileCount);
                return mount;
            });
        }
    }

    /// <summary>Build the merged mount for the CURRENT mods folder. No state mutation — the
    /// caller publishes, so a failed merge never installs.</summary>
    private BnkFileSystem? BuildMount(bool live, out IReadOnlyList<ModOverlay> overlays,
        out string failure)
    {
        BnkFileSystem? mount = null;
        overlays = Array.Empty<ModOverlay>();
        failure = string.Empty;
        try
        {
            // Overlays are resolved from the mods folder as it is at build time, so each re-mount
            // picks up the folder's current state.
            overlays = ModIndex.ResolveOverlays(ModsRoot, out ModLoadOrder order);

            // The .str tables alone cannot say which language this install is; the install can,
            // and every later translation read must agree with it. A relaunch into a different
            // build therefore retunes the table too — see Engine_GameCulture.UseInstall.
            Engine_GameCulture.UseInstall(GameDirectory);
            mount = BnkFileSystem.Mount(GameDirectory, true, null, ModIndex.ToMountOverlays(overlays),
                Engine_GameData.UpdateRootFor(GameDirectory));
            ApplyModOrder(mount, overlays, order, live);
            Engine_TitleGame.Active.OnAssetsMounted(mount);
        }
        catch (Exception ex) { failure = ex.Message; }
        return mount;
    }

    /// <summary>Re-mount with the current overlay stack — the mods-folder watcher calls
    /// this on a settle; the in-game panel calls it after every toggle.
    /// </summary>
    /// <remarks>
    /// Off-thread and generation-swapped: the old mount keeps serving every outstanding
    /// loader call until the new one is complete, then retires with a delay. Returns false
    /// when a mount is already running or there is nothing mounted to re-mount.
    /// </remarks>
    public bool Remount(Action<RemountOutcome> completed)
    {
        BnkFileSystem? before;
        lock (MountLock)
        {
            // A re-mount needs a published mount, both to diff against and to keep serving reads
            // while the new one builds. _mounting is shared with Mount, so only one of the two
            // runs at a time.
            if (_mounting || _filesystem is null) return false;
            _mounting = true;
            // Captured under the lock, so the diff and the delayed dispose both target the exact
            // mount being replaced.
            before = _filesystem;
        }

        _ = Task.Run(() =>
        {
            // live: true skips the catalogue reloads in ApplyModOrder and tags the fx reports as
            // live.
            BnkFileSystem? mount = BuildMount(live: true, out IReadOnlyList<ModOverlay> overlays,
                out string failure);

            // What actually changed: compare the two trees over EVERY mod-owned path by the
            // bytes a read returns.
            IReadOnlyList<string> changed = mount is not null
                ? ChangedModPaths(before, mount)
                : Array.Empty<string>();

            lock (MountLock)
            {
                // On failure the old mount stays published and MountGeneration is unchanged. The
                // failure reaches the caller only through RemountOutcome, not MountFailed.
                if (mount is not null)
                {
                    _filesystem = mount;
                    MountGeneration++;
                    _byFileName = null;
                    _levels = null;
                }
                _mounting = false;
            }

            if (mount is not null)
            {
                // The outgoing mount is disposed only after RetireSeconds, so a reader that took
                // its snapshot just before the swap can finish reading from it. A reader still
                // holding it after that delay reads a disposed filesystem.
                _ = Task.Delay(TimeSpan.FromSeconds(RetireSeconds)).ContinueWith(_ => before.Dispose());
            }
            var outcome = new RemountOutcome(
                mount is not null,
                failure,
                overlays.Select(o => o.Name).ToList(),
                mount?.FileCount ?? 0,
                changed);

            // The loaders are re-wired and the caller's handler runs on the main thread; the
            // swap itself (under MountLock) stays off it.
            Callable.From(() => FinishRemount(outcome, completed)).CallDeferred();
        });
        return true;
    }

    /// <summary>Main-thread completion of a re-mount: the loaders are pointed at the new
    /// mount, then <see cref="Mounted"/> fires, then the caller's own handler runs.</summary>
    private void FinishRemount(RemountOutcome outcome, Action<RemountOutcome> completed)
    {
        // A failed re-mount leaves the loaders and signals untouched, but the caller still
        // receives the outcome.
        if (outcome.Ok)
        {
            EnsureTextureLoader();
            EmitSignal(SignalName.Mounted, outcome.FileCount);
        }
        completed(outcome);
    }

    /// <summary>Every mod-owned path whose read bytes differ between two mounts, sorted.</summary>
    private static List<string> ChangedModPaths(BnkFileSystem before, BnkFileSystem after)
    {
        // The union of both trees is taken case-insensitively, so files a mod added and files it
        // removed are both compared.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (BnkFileSystem tree in new[] { before, after })
        {
            foreach (BnkFile f in tree.EnumerateAllFiles())
            {
                // Only entries with a SourceMod in at least one tree are compared. Paths served
                // only from base archives in both mounts are never reported.
                if (f.SourceMod.Length != 0) candidates.Add(f.VirtualPath);
            }
        }
        var changed = new List<string>();
        foreach (string path in candidates)
        {
            byte[]? old = ReadOrNull(before, path);
            byte[]? now = ReadOrNull(after, path);
            // A path counts as changed when it exists in only one tree or its bytes differ. For
            // example, if a removed mod file had shadowed a base entry, the base bytes are
            // compared against the mod's.
            if ((old is null) != (now is null) ||
                (old is not null && now is not null && !old.AsSpan().SequenceEqual(now)))
            {
                changed.Add(path);
            }
        }
        changed.Sort(StringComparer.OrdinalIgnoreCase);
        return changed;
    }

    /// <summary>Bytes of a virtual path in one generation, or null when it is absent.</summary>
    private static byte[]? ReadOrNull(BnkFileSystem tree, string path)
    {
        // A read that throws counts as absent, so a path that is unreadable in one tree and
        // readable in the other is reported as changed.
        try { return tree.TryGetFile(path, out BnkFile? f) ? f.ReadAllBytes() : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Where player, Lua, and viewport mods currently <i>live</i>.</summary>
    /// <remarks>
    /// Delegates to the one shared seam (<see cref="ModWorkspace.GetDefaultModsRoot"/>)
    /// with the active title's assets directory.
    /// </remarks>
    public static string ModsRoot => ModWorkspace.GetDefaultModsRoot(Engine_Title.Active.AssetsDirectory);

    /// <summary>Where the JSON resolved report is WRITTEN — diagnostics, not an input.</summary>
    public static string ResolvedReportPath =>
        ProjectSettings.GlobalizePath("user://mods/resolved.json");


    /// <summary>
    /// Mount the overlay stack on top of the pristine archives: overlay files shadow
    /// base entries by virtual path, and anything an overlay adds becomes a first-class
    /// VFS entry. The base archives stay byte-identical and reversible — the overlay
    /// is an in-memory layer, never a rewrite of the game's pack folders.
    /// </summary>
    private static void ApplyModOrder(BnkFileSystem mounted,
        IReadOnlyList<ModOverlay> overlays, ModLoadOrder order, bool live)
    {
        // Recorded before the empty-stack return, so an empty stack also replaces the previous
        // list.
        _activeOverlays = overlays;
        if (overlays.Count == 0)
        {
            // A previous session's composite blobs must not outlive their mods.
            GdbPatchCompositor.PurgeCache(ModsRoot);
            // The FX dictionary must load on EVERY mount or a re-mount to an empty stack
            // serves the previous session's mod catalogue.
            Engine_FxModEffects.Load(overlays);
            // The save stamp and the resolved report describe the current (empty) stack too.
            ModSaveStamp.RecordsByMod = GdbPatchCompositor.AddedRecordsByMod(mounted, overlays);
            if (!ModIndex.WriteReport(ResolvedReportPath, Instance?.GameDirectory ?? string.Empty, overlays,
                ModIndex.Build(mounted), ModRowOverlays.Apply(mounted, overlays), out string emptyReportError))
            {
                GD.PushWarning("[mods] the resolved index could not be written: " + emptyReportError);
            }
            return;
        }
        // Validation issues are logged only and never stop the mount.
        foreach ((string mod, ModIssue issue) in ModValidate.ValidateOverlays(overlays))
        {
            string line = $"[mods] {mod}/{issue}";
            if (issue.Error) GD.PushError(line); else GD.PushWarning(line);
        }
        foreach ((string chosenMod, string losingMod) in order.Pins)
        {
            // Promote returns false when the pin matched no shared file. That is a warning, not a
            // failure.
            if (!mounted.Promote(chosenMod, losingMod))
            {
                GD.PushWarning($"[mods] pin '{chosenMod}' -> '{losingMod}' matched nothing; '{losingMod}' does not " +
                    "contribute that file.");
            }
        }
        // Data rows are REPLAYED, never byte-blended: a changed .gdb/.edb blob may not
        // replace the base table by path, because its original tail and autogen slack
        // (the headroom mod-added rows allocate from) would be lost.
        var rowMerges = ModRowOverlays.Apply(mounted, overlays);
        // This list is extended below with one synthetic merge per composite, so the resolved
        // report covers both kinds.
        foreach (RowMerge merge in rowMerges)
        {
            GD.Print($"[mods] rows {ModRowOverlays.Describe(merge)}");
            foreach (string error in merge.Errors) GD.PushWarning($"[mods] {error}");
        }
        // In-place image replacements rewrite their TEX entry as whole-file overrides.
        foreach (ImageConversion conv in ModImageOverlays.Apply(mounted, overlays))
        {
            if (conv.Ok) GD.Print($"[mods] image {ModImageOverlays.Describe(conv)}");
            else GD.PushWarning($"[mods] {ModImageOverlays.Describe(conv)}");
        }
        // Whole-model replacements.
        foreach (MeshConversion conv in ModMeshOverlays.Apply(mounted, overlays))
        {
            if (conv.Ok) GD.Print($"[mods] model {ModMeshOverlays.Describe(conv)}");
            else GD.PushWarning($"[mods] {ModMeshOverlays.Describe(conv)}");
        }
        foreach (string report in ModSpells.Apply(mounted, overlays))
        {
            GD.Print($"[mods] spell {report}");
        }
        // A mod's effect rules overlaid onto the shipped dictionary.
        foreach (string report in Engine_FxModEffects.Load(overlays))
        {
            if (report.StartsWith("REFUSED", StringComparison.Ordinal)) GD.PushWarning($"[mods] fx effect {report}");
            else GD.Print($"[mods] fx effect {report}");
        }
        // A mod's fx recipe overlaid onto the shipped particle BANK, so the game's own
        // scripts read the modded bytes.
        foreach (string report in Engine_FxModEffects.ComposeGuestBank(
            mounted, () => ReadShippedParticleBank(mounted)))
        {
            if (report.StartsWith("REFUSED", StringComparison.Ordinal)) GD.PushWarning($"[mods] fx {report}");
            else GD.Print($"[mods] fx {report}" + (live ? " (the running guest reads it again on its next tick)" : ""));
        }
        // Lua runs after every file mod has been overlaid, so a script hook sees the
        // finished merged bytes rather than the pristine ones.
        ModLua.Apply(mounted, overlays);
        if (!live)
        {
            // The script-authored catalogues attach to the BASE parent and stay there;
            // a live re-mount reloading them would silently duplicate every entry.
            ModSettings.Reload();
            ModInput.Reload();
            Engine_ModMorphs.Reload();
            Engine_FxRecipes.Reload();
            Engine_TitleGame.Active.ReloadModData();
        }
        // Data tables read through the merged mount; the base resolver bypasses overrides.
        Engine_GameGdb.SetResolver(path =>
            mounted.TryGetFile(path, out BnkFile? f) ? f.ReadAllBytes() : null);
        Engine_GameGdb.SetBaseResolver(path => mounted.ReadBaseBytes(path));
        // File mods: patch trees COMPOSE into ONE cached table per overlaid logic table —
        // disjoint records join, a key overridden twice keeps the last mod in stack order,
        // refused mods yield to older patches.
        List<CompositeGdbResult> composites = GdbPatchCompositor.Apply(mounted, overlays, ModsRoot);
        GdbHotReload.Observe(composites, live);
        // The save codec stamp wants every mod's added records.
        ModSaveStamp.RecordsByMod = GdbPatchCompositor.AddedRecordsByMod(mounted, overlays);
        // The save map is an engine-owned manifest, not a decoded table, so it composes separately.
        SaveMapCompositor.Apply(mounted, overlays);
        foreach (CompositeGdbResult comp in composites)
        {
            GD.Print($"[mods] tu composite: {comp.SubPath} across {comp.ContributingMods.Count} mod(s) " +
                $"({comp.Conflicts.Count} conflict(s))");
            foreach (GdbRecordConflict conflict in comp.Conflicts) GD.Print($"[mods]   override: {conflict}");
            // A composed table carrying refused records must not be silent.
            foreach (string refusal in comp.Refused) GD.PushWarning("[mods] " + refusal);
            // The composed table joins the row merges, so the resolved report classifies it too.
            RowMerge synthetic = RowMerge.FromComposite(comp);
            GD.Print($"[mods] rows {ModRowOverlays.Describe(synthetic)}");
            rowMerges.Add(synthetic);
        }
        // The JSON resolved index — the one machine-readable answer to "which mod owns
        // what". Diagnostics, not an input: computed from the settled mount.
        var entries = ModIndex.Build(mounted);
        // This is a static method, so with no instance the report records an empty game directory.
        if (!ModIndex.WriteReport(ResolvedReportPath, Instance?.GameDirectory ?? string.Empty, overlays, entries, rowMerges, out string reportError))
        {
            GD.PushWarning("[mods] the resolved index could not be written: " + reportError);
        }
        int overrides = 0, additions = 0;
        foreach (ResolvedEntry entry in entries)
        {
            // Any kind other than "addition" is counted as an override.
            if (entry.Kind == "addition") additions++; else overrides++;
        }
        GD.Print($"[mods] {overlays.Count} enabled, {overrides} override(s), {additions} addition(s) " +
            $"— see {ResolvedReportPath}");
    }

    /// <summary>
    /// The shipped particle bank's bytes: the mount when it carries the bank, otherwise the
    /// shipped location next to the game's own files.
    /// </summary>
    private static byte[]? ReadShippedParticleBank(BnkFileSystem mounted)
    {
        // The mount is checked first, then the two disk layouts in order. The first file found
        // wins.
        if (mounted.TryGetFile("data/art/particles/particle_bank.bnk", out BnkFile? inMount))
        {
            return inMount.ReadAllBytes();
        }
        // An empty GameDirectory falls back to Engine_GameData.Resolve(). If that is empty too,
        // the bank is absent.
        string gameDir = Instance?.GameDirectory is { Length: > 0 } g ? g : Engine_GameData.Resolve();
        if (gameDir.Length == 0) return null;
        foreach (string candidate in new[]
        {
            System.IO.Path.Combine(gameDir, "art", "particles", "particle_bank.bnk"),
            // A nested launch folder keeps its shipped files beside it (data/...).
            System.IO.Path.Combine(gameDir, "data", "art", "particles", "particle_bank.bnk"),
        })
        {
            if (System.IO.File.Exists(candidate))
            {
                return System.IO.File.ReadAllBytes(candidate);
            }
        }
        return null;
    }

    /// <summary>
    /// This runs deferred on the main thread, after Mount's task has already published the mount.
    /// </summary>
    private void ReportMounted(int fileCount)
    {
        // Mount() publishes its result itself, so by the time this runs, _filesystem
        // describes this mount. A re-mount goes through FinishRemount instead.
        EnsureTextureLoader();
        EmitSignal(SignalName.Mounted, fileCount);
    }

    /// <summary>
    /// Register the game-derived resource loaders once — idempotent, so a re-mount only
    /// re-points their resolvers. Called at mount time and once more when a re-mount commits:
    /// merged mod data must be the data the loaders read, never the outgoing mount's.
    /// </summary>
    private void EnsureTextureLoader()
    {
        // The resolver setters run on every call, while each loader is registered only while its
        // field is null. A re-mount therefore re-points resolvers without adding a second format
        // loader.
        Engine_BnkTextureLoader.SetResolver(ReadAllBytes);
        if (_textureLoader is null)
        {
            _textureLoader = new Engine_BnkTextureLoader();
            ResourceLoader.AddResourceFormatLoader(_textureLoader);
        }
        Engine_BnkMeshLoader.SetResolver(ReadAllBytes, ReadHead);
        // Presence must not open the body.
        Engine_BnkMeshLoader.SetExistsProbe(p => TryGetFile(p, out _));
        // One source for every state proxy's authored move speed.
        Engine_LocomotionStates.SetResolver(ReadAllBytes);
        // Warm the animation catalogue, except in the editor and on the test host.
        if (!Godot.Engine.IsEditorHint() && !Engine_AppRoot.IsTestHost)
        {
            Engine_AnimCatalog.BeginPrewarm();
        }
        // One resolver for the databook loaders, so a re-mount swaps the bank in one place.
        Engine_GameGdb.SetResolver(ReadAllBytes);
        // The raw mounted base, bypassing compositor overrides.
        Engine_GameGdb.SetBaseResolver(path => Snapshot()?.ReadBaseBytes(path));
        // The localized install selects its per-language .str tables.
        Engine_BnkTextBankLoader.SetGameDirectory(GameDirectory);
        Engine_BnkTextBankLoader.SetResolver(ReadAllBytes);
        Engine_BnkTextBankLoader.Invalidate();                 // a re-mount edits tables under the same paths
        HostBridge.SetAssetReader(ReadAllBytes, FileSize, ReadInto);
        // The host consults the VFS for mod overrides.
        HostBridge.SetAssetOverrideQuery(FileIsOverride, FileIsModOwned);
        // The guest's modded labels read through the host's text lookup seam.
        Peldelix.Host.HostBridge.SetModTextLookup(text => Peldelix.Mods.ModText.Text(text));

        // The debug console resolves unknown paths by their name hash; building the name
        // index needs every mounted path.
        AssetHashIndex.Build(EnumerateAllFiles());
        HostBridge.SetAssetNameResolver(AssetHashIndex.PathForHash);

        if (_meshLoader is null)
        {
            _meshLoader = new Engine_BnkMeshLoader();
            ResourceLoader.AddResourceFormatLoader(_meshLoader);
        }
        // The BNK media library's Bink files, routed per title by its launch manifest.
        Engine_BnkVideoLoader.SetResolver(ReadAllBytes);
        // The video library is reloaded from GameDirectory on every call, so a relaunch into
        // another directory routes videos by that install's manifest.
        Engine_BnkVideoLoader.SetLibrary(Engine_VideoLibrary.Load(GameDirectory));
        if (_videoLoader is null)
        {
            _videoLoader = new Engine_BnkVideoLoader();
            ResourceLoader.AddResourceFormatLoader(_videoLoader);
        }

        // Terrain geometry and its colour map read the same mounted banks, so a mod/streaming swap
        // has one resolver to change.
        Engine_BnkTerrainLoader.SetResolver(ReadAllBytes);
        Engine_BnkTerrainAlbedoLoader.SetResolver(ReadAllBytes);
        // The colour map keys its decode by the heightfield that mounted the surface.
        Engine_BnkTerrainAlbedoLoader.SetHeightfieldLookup(HeightfieldForEhf);
        Engine_BnkTerrainMaterialLoader.SetResolver(ReadAllBytes);
        Engine_BnkTerrainMaterialLoader.SetNameLookup(FindByFileName);
        if (_terrainLoader is null)
        {
            _terrainLoader = new Engine_BnkTerrainLoader();
            ResourceLoader.AddResourceFormatLoader(_terrainLoader);
        }
        if (_albedoLoader is null)
        {
            _albedoLoader = new Engine_BnkTerrainAlbedoLoader();
            ResourceLoader.AddResourceFormatLoader(_albedoLoader);
        }
        if (_terrainMaterialLoader is null)
        {
            _terrainMaterialLoader = new Engine_BnkTerrainMaterialLoader();
            ResourceLoader.AddResourceFormatLoader(_terrainMaterialLoader);
        }
        Engine_BnkAudioLoader.SetResolver(ReadAllBytes);
        Engine_BnkGdbLoader.SetResolver(ReadAllBytes);
        // Texture, model and streaming scans enumerate the mounted banks directly.
        Engine_Clouds.SetTexturePathSource(EnumerateTexturePaths);
        Engine_TexPathIndex.SetPathSource(EnumerateTexturePaths);
        Engine_PropModelIndex.SetModelSource(EnumerateModelAssets);
        Engine_HeroCatalog.SetModelSource(() => EnumerateModelAssets().Select(model => model.VirtualPath));
        Engine_StreamingCandidates.SetHintSource(EnumerateStreamingHints);
        Engine_EntityIndex.SetResolver(ReadAllBytes);
        Peldelix.Equipment.Engine_ItemIndex.SetResolver(ReadAllBytes);
        Peldelix.Equipment.Engine_WeaponIndex.SetResolver(ReadAllBytes);
        Peldelix.Equipment.Engine_ClothingIndex.SetResolver(ReadAllBytes);
        Peldelix.Hero.Engine_HeroTextureMorph.SetResolver(ReadAllBytes);
        Peldelix.Hero.Engine_HeroMorphCatalog.SetResolver(ReadAllBytes);
        if (_entityLoader is null)
        {
            _entityLoader = new Engine_BnkEntityLoader();
            ResourceLoader.AddResourceFormatLoader(_entityLoader);
        }
        if (_fxLoader is null)
        {
            _fxLoader = new Engine_BnkFxLoader();
            ResourceLoader.AddResourceFormatLoader(_fxLoader);
        }
        if (_audioLoader is null)
        {
            _audioLoader = new Engine_BnkAudioLoader();
            ResourceLoader.AddResourceFormatLoader(_audioLoader);
        }
        if (_gdbLoader is null)
        {
            _gdbLoader = new Engine_BnkGdbLoader();
            ResourceLoader.AddResourceFormatLoader(_gdbLoader);
        }
        if (_itemLoader is null)
        {
            _itemLoader = new Peldelix.Equipment.Engine_BnkItemLoader();
            ResourceLoader.AddResourceFormatLoader(_itemLoader);
        }
        if (_weaponLoader is null)
        {
            _weaponLoader = new Peldelix.Equipment.Engine_BnkWeaponLoader();
            ResourceLoader.AddResourceFormatLoader(_weaponLoader);
        }
        if (_clothingLoader is null)
        {
            _clothingLoader = new Peldelix.Equipment.Engine_BnkClothingLoader();
            ResourceLoader.AddResourceFormatLoader(_clothingLoader);
        }
        Engine_TitleGame.Active.AddResourceLoaders();
    }

    /// <summary>Every mounted <c>.mdl</c> as a loader-backed scene model path.</summary>
    private IEnumerable<PropModelAsset> EnumerateModelAssets()
    {
        // The snapshot is taken when enumeration starts, not when this method is called. A
        // consumer that holds the iterator across a re-mount still walks the mount it started on.
        BnkFileSystem? fs = Snapshot();
        if (fs is null) yield break;
        foreach (BnkFile file in fs.EnumerateAllFiles())
        {
            if (file.VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
            {
                yield return new PropModelAsset(file.VirtualPath, file.SourceArchivePath);
            }
        }
    }

    /// <summary>Every virtual path ending <c>.tex</c>, mounted from any archive.</summary>
    /// <remarks>
    /// A lazy, pull-driven source: the consumer stops pulling once its name is found.
    /// </remarks>
    private IEnumerable<string> EnumerateTexturePaths()
    {
        // The snapshot is taken on the first MoveNext, not at the call.
        BnkFileSystem? fs = Snapshot();
        if (fs is null) yield break;
        foreach (BnkFile file in fs.EnumerateAllFiles())
        {
            if (file.VirtualPath.EndsWith(".tex", StringComparison.OrdinalIgnoreCase)) yield return file.VirtualPath;
        }
    }

    /// <summary>Every mounted path from an archive named like a streaming bank (<c>streaming*</c>),
    /// lazily — consumers stop pulling once their own probes resolve.
    /// </summary>
    private IEnumerable<string> EnumerateStreamingHints()
    {
        // The match is a case-insensitive substring test on the archive name, so any archive whose
        // name contains "streaming" contributes.
        BnkFileSystem? fs = Snapshot();
        if (fs is null) yield break;
        foreach (BnkFile file in fs.EnumerateAllFiles())
        {
            if (file.SourceArchiveName.Contains("streaming", StringComparison.OrdinalIgnoreCase))
            {
                yield return file.VirtualPath;
            }
        }
    }

    /// <summary>
    /// Choose ONE discovered level from the guest's own state instead of the first
    /// same-named string.
    /// </summary>
    /// <remarks>
    /// Resolution order, each step verified against the banks rather than hardcoded:
    /// <list type="number">
    /// <item>The <b>current scenario</b>: its manifest lives at <c>worlds/&lt;world&gt;/&lt;name&gt;/
    /// &lt;scenario&gt;/&lt;scenario&gt;.list</c> (or under <c>data/</c>), and a candidate is selected
    /// only when its heightfield's name appears in that manifest's text.</item>
    /// <item>Then the <b>default scenario</b> — tried the same way.</item>
    /// </list>
    /// A scenario the banks cannot account for falls back with its reasoning printed.
    /// </remarks>
    private bool TryResolveByScenario(List<LevelEntry> candidates, string world,
        string name, out LevelEntry picked)
    {
        // Precondition: candidates is non-empty. The only caller passes at least two.
        picked = candidates[0];
        // The folder comes from the first candidate's World, not from the world argument.
        string worldFolder = candidates[0].World;
        // When CurrentScenario equals DefaultScenario, the same manifest is tried twice.
        foreach (string scenario in new[] { CurrentScenario, DefaultScenario })
        {
            // The scenario name is used as given, and only the level name is lowercased. For
            // example, folder "w1", name "Keep" and scenario "defaultscenario" give
            // "worlds/w1/keep/defaultscenario/defaultscenario.list".
            string listPath = $"worlds/{worldFolder}/{name.ToLowerInvariant()}/{scenario}/{scenario}.list";
            byte[]? list = ReadAllBytes(listPath) ?? ReadAllBytes("data/" + listPath);
            if (list == null)
            {
                continue;
            }
            // ASCII decoding maps any non-ASCII byte to '?', so a heightfield name is matched only
            // on its ASCII spelling.
            string text = System.Text.Encoding.ASCII.GetString(list);
            // Diagnostic dump for investigating a level's streaming contract — gated on
            // intent so it is not noise in every level build.
            if (Environment.GetEnvironmentVariable("PELDELIX_DUMP_SCENARIO_LIST") == "1")
            {
                GD.Print($"[assets] ==== {listPath} ====\n{text}");
            }
            foreach (LevelEntry candidate in candidates)
            {
                string needle = System.IO.Path.GetFileNameWithoutExtension(candidate.HeightfieldPath);
                // This is a substring test, and candidates are tried in list order. A needle
                // "keep" also matches text naming "keep_night", so the first candidate whose leaf
                // appears anywhere wins.
                if (text.Contains(needle, StringComparison.OrdinalIgnoreCase))
                {
                    GD.Print($"[assets] {name}: scenario '{scenario}' names {candidate.Variant}");
                    // This writes to the cached LevelEntry shared through _levels, so the scenario
                    // stays on that entry for later lookups of the same mount.
                    candidate.Scenario = scenario;
                    picked = candidate;
                    return true;
                }
            }
            GD.Print($"[assets] {name}: {scenario}.list named no known heightfield");
        }
        // A name with several variants and no scenario manifest has no knowable right answer;
        // the caller still builds something, but it says so rather than guessing.
        GD.Print($"[assets] {name}: no scenario manifest found; falling back to name order");
        return false;
    }

    /// <summary>
    /// Build the guest's level out of the banks: colliding terrain mesh plus its colour map.
    /// </summary>
    /// <param name="scenePath">res:// path of the packed scene on success.</param>
    /// <param name="error">Diagnosis on failure — never swallowed.</param>
    public bool TryBuildLevel(string world, string name, out string scenePath, out string error)
    {
        scenePath = string.Empty;
        if (!TryResolveLevel(world, name, out LevelEntry? resolved, out error))
        {
            return false;
        }
        LevelEntry entry = resolved!;
        return Engine_LevelScene.TryBuild(
            entry,
            ReadAllBytes,
            FindByFileName,
            out scenePath,
            out error);
    }

    /// <summary>
    /// Every level the mounted banks expose, discovered from their own
    /// <c>worlds/&lt;world&gt;/&lt;name&gt;/&lt;variant&gt;/</c> catalogues.
    /// </summary>
    public IReadOnlyList<LevelEntry> DiscoveredLevels()
    {
        BnkFileSystem? fs = Snapshot();
        if (fs is null) return Array.Empty<LevelEntry>();
        // The cache lives until a mount, re-mount or unmount clears it. It is not re-checked
        // against the current snapshot.
        return _levels ??= Engine_LevelIndex.Discover(fs);
    }


    /// <summary>
    /// Every level the mounted banks expose, as distinct <c>(world, levelPath)</c> pairs.
    /// </summary>
    public List<(string world, string levelPath)> LevelPaths()
    {
        var list = new List<(string world, string levelPath)>();
        BnkFileSystem? fs = Snapshot();
        if (fs is null) return list;
        _levels ??= Engine_LevelIndex.Discover(fs);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LevelEntry e in _levels)
        {
            // Pairs are deduplicated case-insensitively on "world/levelPath". The first entry's
            // casing is kept.
            if (seen.Add(e.World + "/" + e.LevelPath))
            {
                list.Add((e.World, e.LevelPath));
            }
        }
        return list;
    }

    /// <summary>Test seam: the discovered level a catalogue name would select.</summary>
    public bool TryResolve(string world, string name, out LevelEntry entry, out string error)
    {
        return TryResolveLevel(world, name, out entry, out error);
    }

    /// <summary>
    /// The level build as a <i>live node</i> rather than the packed scene the loader imports.
    /// The host debug console's entry point into the SAME builder the game world uses, so a
    /// level can be inspected without booting the game's own scripts to load it.
    /// </summary>
    public Node3D? BuildLevelNode(string world, string name, out string error)
    {
        error = string.Empty;
        if (!TryResolveLevel(world, name, out LevelEntry? resolved, out error))
        {
            return null;
        }
        LevelEntry entry = resolved!;
        return Engine_LevelScene.Build(
            entry,
            ReadAllBytes,
            FindByFileName,
            out error);
    }

    /// <summary>The level a world and name select, or a diagnosis in <paramref name="error"/>.</summary>
    private bool TryResolveLevel(string world, string name, out LevelEntry? resolvedEntry, out string error)
    {
        resolvedEntry = null;
        error = string.Empty;
        BnkFileSystem? fs = Snapshot();
        if (fs is null)
        {
            error = "banks are not mounted";
            return false;
        }
        _levels ??= Engine_LevelIndex.Discover(fs);
        // Backslashes are normalised before matching. With no slash, LastIndexOf returns -1 and
        // the whole name is the leaf. For example, "worlds\a\Keep" gives path "worlds/a/Keep" and
        // leaf "Keep".
        string normalized = name.Replace('\\', '/');
        string leaf = normalized[(normalized.LastIndexOf('/') + 1)..];
        // A name can match several variants of the same level. Gather every candidate first;
        // the scenario ladder below tells them apart.
        var candidates = new List<LevelEntry>();
        foreach (LevelEntry e in _levels)
        {
            if (e.LevelPath.Replace('\\', '/').Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(e);
            }
        }
        // Leaf-name matching is tried only when no level matched the full path.
        if (candidates.Count == 0)
        {
            foreach (LevelEntry e in _levels)
            {
                if (e.Name.Equals(leaf, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(e);
                }
            }
        }
        if (candidates.Count > 1)
        {
            GD.Print($"[assets] {name}: {candidates.Count} variants — "
                + string.Join(", ", candidates.ConvertAll(c => c.Variant)));
        }
        // The scenario ladder runs only when there are several candidates. A single candidate goes
        // straight to the world check below.
        if (candidates.Count > 1 && TryResolveByScenario(candidates, world, name, out LevelEntry picked))
        {
            resolvedEntry = picked;
            return true;
        }
        // An explicit override for the variant, for investigating a level by hand.
        string forcedVariant = Environment.GetEnvironmentVariable("PELDELIX_LEVEL_VARIANT") ?? string.Empty;
        if (forcedVariant.Length != 0)
        {
            foreach (LevelEntry candidate in candidates)
            {
                if (candidate.Variant.Contains(forcedVariant, StringComparison.OrdinalIgnoreCase))
                {
                    GD.Print($"[assets] variant forced to {candidate.Variant}");
                    resolvedEntry = candidate;
                    return true;
                }
            }
            GD.PrintErr($"[assets] no variant of {name} matches '{forcedVariant}'");
        }
        // Prefer the world the guest asked for; otherwise adopt the world the catalogue is
        // FILED under, and say so.
        LevelEntry? worldMismatch = null;
        // This scans all of _levels again, not just the candidates. The first entry matching by
        // path or leaf and in the requested world wins.
        foreach (LevelEntry e in _levels)
        {
            if (e.LevelPath.Replace('\\', '/').Equals(normalized, StringComparison.OrdinalIgnoreCase) ||
                e.Name.Equals(leaf, StringComparison.OrdinalIgnoreCase))
            {
                if (e.World.Equals(world, StringComparison.OrdinalIgnoreCase))
                {
                    resolvedEntry = e;
                    return true;
                }
                // Only the first world-mismatched match is kept as the fallback.
                worldMismatch ??= e;
            }
        }
        if (worldMismatch is not null)
        {
            LevelEntry adopted = worldMismatch;
            GD.Print($"[assets] the guest asked for {world}/{name}; the banks register it "
                + $"under {adopted.World}/{adopted.Name} — building that");
            resolvedEntry = adopted;
            return true;
        }
        error = $"no level named '{name}' in the mounted banks "
            + $"(the guest called its world '{world}'; known worlds carry {_levels.Count} level(s))";
        return false;
    }

    private Dictionary<string, string>? _byFileName;
    private List<LevelEntry>? _levels;

    /// <summary>
    /// Virtual path of the discovered entry whose file name matches <paramref name="fileName"/>,
    /// or null. Case-insensitive, first-mount-wins.
    /// </summary>
    /// <remarks>
    /// A surface material names its <c>.tex</c> by leaf rather than by the scenario directory,
    /// so the loader asks for the entry by name. The index is built on first ask from one
    /// snapshot; building it touches every mounted path.
    /// </remarks>
    private string? FindByFileName(string fileName)
    {
        // The field is read once, and the index is built from one snapshot. Mount swaps clear it,
        // so the next call rebuilds from the new mount.
        Dictionary<string, string>? index = _byFileName;
        if (index is null)
        {
            BnkFileSystem? fs = Snapshot();
            if (fs is null)
            {
                return null;
            }

            index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (BnkFile file in fs.EnumerateAllFiles())
            {
                // Full path → leaf; the first mounted path for a leaf wins.
                string path = file.VirtualPath;
                int slash = path.LastIndexOf('/');
                string leaf = slash < 0 ? path : path[(slash + 1)..];
                // Case-preserving VALUES: the resolved path is handed on as mounted.
                if (leaf.Length == 0)
                {
                    continue;
                }
                // TryAdd keeps the first path for a leaf in enumeration order, so a later
                // same-named file never replaces it.
                index.TryAdd(leaf, path);
            }
            _byFileName = index;
        }
        return index.TryGetValue(fileName, out string? match) ? match : null;
    }

    /// <summary>
    /// The heightfield path of the discovered level whose main <c>.ehf</c> is the given
    /// path — or null when no discovered level claims it.
    /// </summary>
    /// <remarks>The colour map adopts this heightfield's footprint, so the surface the player
    /// walks and the colour painted over it derive from the same bind.</remarks>
    private string? HeightfieldForEhf(string ehfVirtualPath)
    {
        BnkFileSystem? fs = Snapshot();
        if (fs is null)
        {
            return null;
        }
        _levels ??= Engine_LevelIndex.Discover(fs);
        foreach (LevelEntry entry in _levels)
        {
            // The first discovered level whose main .ehf matches wins.
            if (entry.MainEhfPath.Equals(ehfVirtualPath, StringComparison.OrdinalIgnoreCase))
            {
                return entry.HeightfieldPath;
            }
        }
        return null;
    }

    private void ReportFailure(string reason) => EmitSignal(SignalName.MountFailed, reason);

    // --- Asset I/O seam for components that must not know about BNK ------------------------

    /// <summary>Resolve a virtual path (with or without <see cref="PathPrefix"/>) in the current mount.</summary>
    public bool TryGetFile(string virtualPath, out BnkFile? file)
    {
        file = null;
        BnkFileSystem? fs = Snapshot();
        return fs is not null && fs.TryGetFile(Strip(virtualPath), out file);
    }

    /// <summary>
    /// Read a virtual path's contents, or null when the file does not exist.
    /// </summary>
    /// <remarks>
    /// The current snapshot is taken at call time, so a caller never holds a filesystem a
    /// re-mount may retire under it. A null during a mount means "not resolvable right now".
    /// Bytes a <see cref="FileSize"/> query just read for the same file are handed over
    /// instead of being read again.
    /// </remarks>
    public byte[]? ReadAllBytes(string virtualPath)
    {
        if (!TryGetFile(virtualPath, out BnkFile? file))
        {
            return null;
        }
        // The handoff only works on the thread that ran FileSize, and only for the same BnkFile
        // instance. A re-mount resolves the same path to a new instance, so stale bytes from the
        // old generation never match. The cache is cleared after one use.
        if (ReferenceEquals(_lastRead.File, file) && _lastRead.Bytes is { } cached)
        {
            _lastRead = default;
            return cached;
        }
        return file!.ReadAllBytes();
    }

    /// <summary>
    /// Read a virtual path into a caller buffer — the zero-alloc <c>FileRead</c> backing.
    /// Returns -1 when absent.
    /// </summary>
    /// <remarks>
    /// The copy is bounded by the destination, and bytes a <see cref="FileSize"/> query just
    /// read for the same file are reused instead of read again.
    /// </remarks>
    public int ReadInto(string virtualPath, Memory<byte> destination)
    {
        if (!TryGetFile(virtualPath, out BnkFile? file))
        {
            return -1;
        }
        if (ReferenceEquals(_lastRead.File, file) && _lastRead.Bytes is { } cached)
        {
            _lastRead = default;
            // The copy is clamped to the destination. For example, 100 cached bytes into a 64-byte
            // buffer copy 64 and return 64, and the other 36 are dropped with the cache.
            int count = Math.Min(cached.Length, destination.Length);
            cached.AsSpan(0, count).CopyTo(destination.Span);
            return count;
        }
        return file!.ReadInto(destination);
    }

    /// <summary>
    /// The first <paramref name="count"/> bytes at a virtual path, or null when absent — the
    /// window for a format sniff, which must never cost a whole-file entry read.
    /// </summary>
    public byte[]? ReadHead(string virtualPath, int count) =>
        TryGetFile(virtualPath, out BnkFile? file) ? file!.ReadHead(count) : null;

    /// <summary>
    /// Whether a virtual path resolves, without reading the entry.
    /// </summary>
    public bool FileExists(string virtualPath) =>
        TryGetFile(virtualPath, out _);

    /// <summary>
    /// True when a path resolves to a mod override or other mod-made bytes rather than the
    /// shipped entry.
    /// </summary>
    public bool FileIsOverride(string virtualPath) =>
        TryGetFile(virtualPath, out BnkFile? file) &&
        (file!.IsOverride || file.SourceMod.Length != 0
            || file.SourceArchivePath.StartsWith("<rows:")
            || file.SourceArchivePath.StartsWith("<save_tu:")
            || virtualPath.EndsWith(".gdb.tu", StringComparison.OrdinalIgnoreCase)
            || virtualPath.EndsWith(".save.tu", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the bytes behind a virtual path are MOD-MADE: a mod's file, a data-row or
    /// save-table synthesis, or a composed table.
    /// </summary>
    public bool FileIsModOwned(string virtualPath) =>
        TryGetFile(virtualPath, out BnkFile? file) &&
        (file!.SourceMod.Length != 0 || file.SourceArchivePath.StartsWith("<rows:", StringComparison.Ordinal)
            || file.SourceArchivePath.StartsWith("<save_tu:", StringComparison.Ordinal)
            // A composed table counts as mod-made whatever archive it came from.
            || virtualPath.EndsWith(".gdb.tu", StringComparison.OrdinalIgnoreCase)
            || virtualPath.EndsWith(".save.tu", StringComparison.OrdinalIgnoreCase));

    /// <summary>Full byte count for a virtual path, or -1 when absent.</summary>
    /// <remarks>
    /// Costs one read when the file has a composed winner; the next read of the same file on
    /// this thread reuses those bytes.
    /// </remarks>
    public long FileSize(string virtualPath)
    {
        if (!TryGetFile(virtualPath, out BnkFile? file))
        {
            return -1;
        }
        // With no alternates, or as an override, the entry's stored size is exact and nothing is
        // read.
        if (!file!.HasAlternates || file.IsOverride)
        {
            return file.Size;
        }
        // A file with alternates resolves to its composed winner, whose length can differ
        // from the as-shipped entry: answer with the length a full read returns.
        if (file.CachedResolvedSize >= 0) return file.CachedResolvedSize;
        byte[] bytes = file.ReadAllBytes();
        // The bytes stay referenced by this thread until its next matching read or its next
        // FileSize with alternates, even if no read follows.
        _lastRead = (file, bytes);
        return bytes.LongLength;
    }

    /// <summary>True when the path names a directory (real or synthesised from archive paths).</summary>
    public bool DirectoryExists(string virtualDirectory) =>
        Snapshot()?.DirectoryExists(Strip(virtualDirectory)) ?? false;

    /// <summary>Top-level subdirectory names of a virtual directory, sorted.</summary>
    public string[] GetDirectories(string virtualDirectory) =>
        (Snapshot()?.EnumerateDirectories(Strip(virtualDirectory)).ToArray()) ?? Array.Empty<string>();

    /// <summary>File names (no path) directly inside a virtual directory, sorted.</summary>
    public string[] GetFiles(string virtualDirectory) =>
        (Snapshot()?.EnumerateFiles(Strip(virtualDirectory)).ToArray()) ?? Array.Empty<string>();

    /// <summary>Every file the mounted set exposes, in lookup order. For tools.</summary>
    public IEnumerable<BnkFile> EnumerateAllFiles() =>
        Snapshot()?.EnumerateAllFiles() ?? Enumerable.Empty<BnkFile>();

    /// <summary>
    /// The mounted file system to SHARE, or null when <paramref name="gameDirectory"/> is not
    /// the directory it was mounted from. The native host's resource file client opens its
    /// own <see cref="BnkFileSystem"/> otherwise.
    /// Consumers must treat null as "open your own" rather than as an error: the client has
    /// to answer before this node has finished <see cref="Mount"/>'s background scan.
    /// </summary>
    public BnkFileSystem? SharedMount(string gameDirectory)
    {
        // Both directories must be non-empty and resolve to the same full path.
        if (!SameDirectory(GameDirectory, gameDirectory)) return null;
        return Snapshot();
    }

    private static bool SameDirectory(string a, string b) =>
            // An empty mounted directory is not "no opinion" — it is a directory we never
            // mounted, and sharing the only live tree for a client that asked for a bare
            // one would serve it a game it didn't ask for.
            a.Length != 0 && b.Length != 0 &&
            string.Equals(
                System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(a)),
                System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(b)),
                StringComparison.Ordinal);

    /// <summary>
    /// The mounted file system at this instant — a small constant-time read under
    /// <see cref="MountLock"/>, and the seam that serializes every read against a re-mount's swap.
    /// </summary>
    private BnkFileSystem? Snapshot()
    {
        // Every public read goes through this one lock. The swap in Mount and Remount takes the
        // same lock, so a reader gets either the old mount or the new one, never a half-published
        // state.
        lock (MountLock)
        {
            return _filesystem;
        }
    }

    /// <summary>
    /// Translate a <c>game://</c> path into the plain virtual path the banks index by.
    /// Unprefixed paths pass through untouched, so legacy callers keep working.
    /// </summary>
    private static string Strip(string path)
    {
        // Null and empty both map to the empty path.
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }
        string virt = path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)
            ? path[PathPrefix.Length..]
            : path;
        // A title-prefixed path belongs to exactly one title's mount. Only the active title's
        // prefix is stripped; any other key keeps its prefix, which misses the mounted map
        // and answers as absent instead of crossing titles.
        return Engine_TitlePath.TrySplit(virt, out Engine_Title? title, out string stripped) && ReferenceEquals(title, Engine_Title.Active)
            ? stripped
            : virt;
    }

    /// <summary>The result of a <see cref="Remount"/>, delivered on the main thread.</summary>
    public sealed record RemountOutcome(
        bool Ok,
        string Failure,
        IReadOnlyList<string> Mods,
        int FileCount,
        IReadOnlyList<string> Changed);
}
