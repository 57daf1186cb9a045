/*
 * Runs the co-op mod exchange from both ends, plus the co-op notices and the join-request box. The
 * host answers a joiner's requests in ServeModSync, keeping its progress in _modSyncServe between
 * polls. The joiner moves through _modSyncPhase: DriveJoinerModSync plans and asks, the consent
 * callback starts a ModSyncFetch, PumpModSyncFetch pulls and caches each package, and
 * ApplyModSyncPlan mounts the set. Any failure goes through FailModSync and RefuseCoopForMods,
 * which leave the session. ResetCoopMods clears all of this state and remounts the player's own
 * mods. DriveCoopNotices polls pads, join requests and presence, and posts whichever co-op notice
 * is due.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Peldelix.Assets;
using Peldelix.AndroidRuntime;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Ui;
using ModSync = Peldelix.Mods.ModSync;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    // ===================================================================================
    // Mod sync & packages
    // ===================================================================================
    // A joiner whose mods differ from the host's is asked whether to take on the host's set for
    // the session. On consent it pulls the packages it lacks over the sync stream in chunked
    // frames, verifies each against its SHA-256, caches it and mounts the whole set for the
    // session (ModSession.Apply). Declining, or a set that cannot be taken on, leaves the session.

    /// <summary>
    /// The host's end while a joiner fetches: each requested package's bytes are read once on a
    /// worker, then streamed in chunks as the joiner acknowledges them.
    /// </summary>
    private void ServeModSync(ModFingerprint own)
    {
        // Every frame is sent whole; its length comes from the array itself.
        void Send(byte[] frame) => HostBridge.SyncStreamSend(frame, frame.Length);

        var state = HostBridge.SyncStreamStatus();
        // These three states end the stream, so it is closed and the serve state is dropped; the
        // next open stream starts with a fresh ModSyncServe.
        if (state is HostBridge.SyncStreamState.ClosedByPeer or HostBridge.SyncStreamState.ConnectFailed or HostBridge.SyncStreamState.Overflowed)
        {
            GD.Print($"[game-ui] co-op — mod sync stream {state}; closed");
            HostBridge.SyncStreamClose();
            _modSyncServe = null;
            return;
        }

        // Idle or Connecting: there is nothing to serve yet, so this poll waits.
        if (state != HostBridge.SyncStreamState.Open)
        {
            return;
        }

        // Created on the first poll that finds the stream open, then kept across polls so the
        // reader, the pending read and the feeder survive between frames.
        var serve = _modSyncServe ??= new ModSyncServe();
        int read;
        // All available bytes are fed to the reader before any frame is taken, so a frame split
        // across receives can still be assembled.
        while ((read = HostBridge.SyncStreamReceive(ModSyncBuffer)) > 0)
        {
            serve.Reader.Feed(ModSyncBuffer.AsSpan(0, read));
        }

        // Once the reader reports an error, no frame of this request is acted on; the stream is
        // closed and the serve state dropped.
        if (serve.Reader.Error.Length != 0)
        {
            GD.Print("[game-ui] co-op — mod sync: the joiner's request does not read (" + serve.Reader.Error + "); stream closed");
            HostBridge.SyncStreamClose();
            _modSyncServe = null;
            return;
        }

        while (serve.Reader.Next() is { } frame)
        {
            var (kind, data) = frame;
            switch (kind)
            {
                case ModSync.Kind.Get:
                {
                    // The payload is UTF-8 "sha\tname", the form PumpModSyncFetch sends. Exactly
                    // two parts are needed; the name is compared case-insensitively, the hash
                    // through SameBytes, and native mods are never served.
                    var asked = Encoding.UTF8.GetString(data);
                    var parts = asked.Split('\t');
                    ModFingerprint.Mod? found = null;
                    foreach (var mod in own.Mods)
                    {
                        if (parts.Length == 2 && string.Equals(mod.Name, parts[1], StringComparison.OrdinalIgnoreCase) && ModSync.SameBytes(mod.Sha256, parts[0]) && !mod.Native)
                        {
                            found = mod;
                            break;
                        }
                    }

                    // A matching mod whose package file cannot be found among the installs is
                    // refused just like an unknown one.
                    var path = found is { } hit ? ModSyncPackagePath(hit.Name) : string.Empty;
                    if (found is null || path.Length == 0)
                    {
                        GD.Print("[game-ui] co-op — mod sync: the joiner asked for '" + asked + "', which this game does not run; refused");
                        Send(ModSync.EncodeFrame(ModSync.Kind.Refuse, "the host does not run that mod"));
                        continue;
                    }

                    var served = found.Value;
                    // A new request drops any feeder still running, so an unfinished package is
                    // abandoned. The file is read on a worker, and its name and hash are kept
                    // beside the task because the task returns only the bytes.
                    serve.Feeder = null;
                    serve.Loading = Task.Run(() => File.ReadAllBytes(path));
                    serve.LoadingName = served.Name;
                    serve.LoadingSha = served.Sha256;
                    GD.Print($"[game-ui] co-op — mod sync: sending {served.Label} ({ModSync.Bytes(served.Size)}) to the joiner");
                    continue;
                }
                // The payload is a 4-byte count of the chunks the joiner has received, written by
                // EncodeAck. An ack with no feeder or the wrong length is ignored, and a valid one
                // lets Next yield the frames the window now allows.
                case ModSync.Kind.Ack:
                {
                    var feeder = serve.Feeder;
                    if (feeder != null && data.Length == 4)
                    {
                        feeder.Ack(BitConverter.ToUInt32(data, 0));
                        foreach (var next in feeder.Next())
                        {
                            Send(next);
                        }

                        // The feeder is dropped once the package is delivered, but the serve state
                        // stays for the joiner's next request.
                        if (feeder.Done)
                        {
                            GD.Print($"[game-ui] co-op — mod sync: {feeder.Name} delivered ({feeder.ChunkCount} chunks)");
                            serve.Feeder = null;
                        }
                    }
                    break;
                }
            }
        }

        // Checked after the frames on each poll. A finished read becomes a feeder: its Head goes
        // first, then the first chunks Next allows. A failed read is refused instead.
        var loading = serve.Loading;
        if (loading != null && loading.IsCompleted)
        {
            serve.Loading = null;
            if (loading.IsCompletedSuccessfully)
            {
                var feeder = new ModSync.Feeder(serve.LoadingName, serve.LoadingSha, loading.Result);
                serve.Feeder = feeder;
                Send(feeder.Head());
                foreach (var next in feeder.Next())
                {
                    Send(next);
                }
            }
            else
            {
                GD.PushError("[game-ui] co-op — mod sync: " + serve.LoadingName + " could not be read: " + loading.Exception?.GetBaseException().Message);
                Send(ModSync.EncodeFrame(ModSync.Kind.Refuse, "the host could not read the package"));
            }
        }
    }

    /// <summary>The package file of the installed mod with this name, or empty.</summary>
    private static string ModSyncPackagePath(string name)
    {
        // Returns the first install whose name matches case-insensitively, so with duplicate names
        // only the earlier package is ever served.
        foreach (var install in ModSession.Resolve(Engine_GameAssets.ModsRoot).Item2)
        {
            if (string.Equals(install.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return install.PackagePath;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// The joiner's side: plan against the host's set, ask the player, and plan again if the
    /// host's set changes once ours is in force.
    /// </summary>
    private void DriveJoinerModSync(ModFingerprint own, ModFingerprint host)
    {
        switch (_modSyncPhase)
        {
            case ModSync.Phase.None:
            {
                // The cache path is captured before the worker starts. The ??= starts the read of
                // installed and cached mods only once, and later calls just poll it.
                var cacheDir = ModSyncCacheDir;
                _modSyncLocal ??= Task.Run(() => (ModFingerprint.Installed(Engine_GameAssets.ModsRoot), ModSyncCache.List(cacheDir)));

                if (_modSyncLocal.IsFaulted)
                {
                    FailModSync("your installed mods could not be read: " + _modSyncLocal.Exception?.GetBaseException().Message);
                    return;
                }

                if (!_modSyncLocal.IsCompletedSuccessfully)
                {
                    return;
                }

                var (ours, kept) = _modSyncLocal.Result;
                // The 64 MiB figure (67,108,864 bytes) is also the ceiling PumpModSyncFetch puts
                // on a package's stated size.
                var plan = ModSync.Resolve(host, own, ours, kept, 64L * 1024 * 1024);
                _modSyncPlan = plan;
                if (!plan.Ok)
                {
                    // The switch has no case for Blocked, so later calls do nothing until
                    // ResetCoopMods sets the phase back to None.
                    _modSyncPhase = ModSync.Phase.Blocked;
                    _modSyncDetail = plan.Blocked;
                    RefuseCoopForMods($"digest {own.Digest()} here, {host.Digest()} on the host; cannot sync: {plan.Blocked}",
                        "Co-op refused: the host's mods cannot be taken on for this session.\n\n" + Capitalised(plan.Blocked) + ".\n\nA hard mod must be installed and enabled on both machines before the join.");
                    return;
                }

                _modSyncPhase = ModSync.Phase.Asking;
                _modSyncDetail = $"{plan.DownloadCount} to download, {plan.Suspend.Count} to suspend";
                GD.Print($"[game-ui] co-op — mods differ from the host's ({own.Describe(host, "joiner", "host")}); " +
                         $"asking: {plan.DownloadCount} download(s) of {ModSync.Bytes(plan.DownloadBytes)}, {plan.Replaced.Count} replaced, {plan.Suspend.Count} suspended");
                AskModSyncConsent();
                return;
            }
            case ModSync.Phase.Asking:
                // Asks again if our box is not standing and no other question is up, for example
                // after the box was withdrawn by something else.
                if (!Engine_UiHostBoxes.Asking(ModSyncBoxKey) && Engine_UiHostBoxes.Question == null)
                {
                    AskModSyncConsent();
                }
                return;
            case ModSync.Phase.Ready:
                // If the host's digest no longer matches the one the plan was built for, the phase
                // goes back to None and the next call plans again. _modSyncLocal is kept, so the
                // local mods are not read a second time.
                if (host.Digest() != _modSyncPlan?.HostDigest)
                {
                    GD.Print("[game-ui] co-op — the host's mods changed during the sync; planning again");
                    _modSyncPhase = ModSync.Phase.None;
                    _modSyncPlan = null;
                }
                return;
        }
    }

    /// <summary>Ask the player to take on the planned set; Accept downloads or applies it, Decline leaves.</summary>
    private void AskModSyncConsent()
    {
        var plan = _modSyncPlan;
        if (plan == null)
        {
            return;
        }

        // The answer can arrive after a failure or a reset, so the callback acts only while the
        // phase is still Asking. Answer 0 is Accept and 1 is Decline, following the button order.
        Engine_UiHostBoxes.Ask(ModSync.ConsentText(plan, PartnerName()), (int answer) =>
        {
            if (_modSyncPhase != ModSync.Phase.Asking)
            {
                return;
            }

            switch (answer)
            {
                case 0:
                    GD.Print("[game-ui] co-op — the host's mods accepted for this session");
                    // With nothing to download, the cached and installed packages are mounted at
                    // once and no stream is opened.
                    if (plan.DownloadCount == 0)
                    {
                        ApplyModSyncPlan();
                        return;
                    }

                    _modSyncPhase = ModSync.Phase.Fetching;
                    // The fetch walks its own copy of the download list. The accept time starts
                    // the 30-second connect timeout checked in PumpModSyncFetch.
                    _modSyncFetch = new ModSyncFetch(new List<ModSync.Item>(plan.Downloads));
                    _modSyncConnectAtMs = Time.GetTicksMsec();
                    _modSyncDetail = $"0/{plan.DownloadCount}";
                    if (!HostBridge.SyncStreamConnect())
                    {
                        FailModSync("the download stream could not be opened (no peer address yet)");
                    }
                    return;
                case 1:
                    _modSyncPhase = ModSync.Phase.Declined;
                    _modSyncDetail = string.Empty;
                    RefuseCoopForMods("the player declined the host's mods", "You declined the host's mods, so the session was left.\n\nJoin again to be asked again.");
                    return;
            }
        }, "Accept", "Decline", ModSyncBoxKey);
    }

    /// <summary>
    /// Pull the planned packages one at a time over the sync stream: request, read the head,
    /// take the chunks (acknowledging every second one), verify, cache, then mount the set.
    /// </summary>
    private void PumpModSyncFetch()
    {
        var fetch = _modSyncFetch;
        if (_modSyncPhase != ModSync.Phase.Fetching || fetch == null)
        {
            return;
        }

        // Closed, failed and overflowed streams end the sync. Idle or Connecting waits until
        // 30,000 ms have passed since the accept.
        var state = HostBridge.SyncStreamStatus();
        var now = Time.GetTicksMsec();
        switch (state)
        {
            case HostBridge.SyncStreamState.ConnectFailed:
                FailModSync("the download stream could not be opened");
                return;
            case HostBridge.SyncStreamState.ClosedByPeer:
                FailModSync("the host closed the download stream");
                return;
            case HostBridge.SyncStreamState.Overflowed:
                FailModSync("the download stream overflowed");
                return;
            case HostBridge.SyncStreamState.Idle:
            case HostBridge.SyncStreamState.Connecting:
                if (now - _modSyncConnectAtMs > 30000)
                {
                    FailModSync("the download stream did not open in 30 seconds");
                }
                return;
        }

        // The step that moves Index past the last item ends the fetch, so an ongoing fetch is
        // always on a real item.
        var item = fetch.Items[fetch.Index];
        // Each package is requested once. Requested is cleared only when the package completes,
        // and setting the time here starts the stall clock at the request.
        if (!fetch.Requested)
        {
            fetch.Requested = true;
            fetch.LastBytesAtMs = now;
            var ask = ModSync.EncodeFrame(ModSync.Kind.Get, item.Mod.Sha256 + "\t" + item.Mod.Name);
            HostBridge.SyncStreamSend(ask, ask.Length);
            GD.Print($"[game-ui] co-op — mod sync: requesting {item.Mod.Label} ({ModSync.Bytes(item.Mod.Size)}), {fetch.Index + 1} of {fetch.Items.Count}");
        }

        int read;
        while ((read = HostBridge.SyncStreamReceive(ModSyncBuffer)) > 0)
        {
            fetch.Reader.Feed(ModSyncBuffer.AsSpan(0, read));
            // Only received bytes refresh the stall clock; a poll that reads nothing leaves it
            // running.
            fetch.LastBytesAtMs = now;
        }

        if (fetch.Reader.Error.Length != 0)
        {
            FailModSync("the host's data does not read: " + fetch.Reader.Error);
            return;
        }

        while (fetch.Reader.Next() is { } frame)
        {
            var (kind, data) = frame;
            switch (kind)
            {
                case ModSync.Kind.Refuse:
                    FailModSync("the host refused " + item.Mod.Label + ": " + Encoding.UTF8.GetString(data));
                    return;
                case ModSync.Kind.Head:
                {
                    var head = ModSync.ParseHead(Encoding.UTF8.GetString(data));
                    // The head must parse and state the same SHA-256 and size the plan expects,
                    // and at most 64 MiB, before any assembler is built for it. Item4 and Item5 go
                    // to the assembler unchanged.
                    if (head is not { } h || !ModSync.SameBytes(h.Item2, item.Mod.Sha256) || h.Item3 != item.Mod.Size || h.Item3 > 64L * 1024 * 1024)
                    {
                        FailModSync("the host offered a different package for " + item.Mod.Label + " than it stated");
                        return;
                    }

                    fetch.Assembler = new ModSync.Assembler(item.Mod.Name, h.Item2, h.Item3, h.Item4, h.Item5);
                    fetch.SinceAck = 0;
                    break;
                }
                case ModSync.Kind.Chunk:
                {
                    var assembler = fetch.Assembler;
                    if (assembler == null || data.Length < 4)
                    {
                        FailModSync("a chunk arrived before its package's head");
                        return;
                    }

                    // The first four bytes are the chunk index, read with BitConverter, and the
                    // rest is chunk data. Take rejects a chunk that is out of order or the wrong
                    // size.
                    var chunk = BitConverter.ToUInt32(data, 0);
                    if (!assembler.Take(chunk, data.AsSpan(4)))
                    {
                        FailModSync($"chunk {chunk} of {item.Mod.Label} is out of order or the wrong size");
                        return;
                    }

                    // The joiner acks every ModSyncAckEvery chunks, and always on the last chunk
                    // so the host's final window closes. With an ack every second chunk, chunks 0
                    // and 1 are acked together with a count of 2.
                    if (++fetch.SinceAck >= ModSyncAckEvery || assembler.Complete)
                    {
                        fetch.SinceAck = 0;
                        var ack = ModSync.EncodeAck((uint)assembler.Received);
                        HostBridge.SyncStreamSend(ack, ack.Length);
                    }

                    if (assembler.Complete)
                    {
                        // Verify returns null when the assembled bytes do not hash to the expected
                        // SHA-256. Otherwise the package is stored in the cache under its hash,
                        // and the plan records the cached path so ToSession can point at it.
                        var bytes = assembler.Verify(item.Mod.Sha256);
                        if (bytes == null)
                        {
                            FailModSync(item.Mod.Label + " arrived with a different SHA-256 than the host stated");
                            return;
                        }

                        if (!ModSyncCache.Store(ModSyncCacheDir, assembler.Sha256, bytes, out var why))
                        {
                            FailModSync(item.Mod.Label + " could not be kept: " + why);
                            return;
                        }

                        GD.Print($"[game-ui] co-op — mod sync: {item.Mod.Label} received and verified ({ModSync.Bytes(bytes.Length)})");
                        _modSyncPlan?.Received(item.Mod.Name, assembler.Sha256, ModSyncCache.PathFor(ModSyncCacheDir, assembler.Sha256));
                        fetch.BytesDone += bytes.Length;
                        fetch.Assembler = null;
                        fetch.Requested = false;
                        fetch.Index++;
                        _modSyncDetail = $"{fetch.Index}/{fetch.Items.Count}";
                        // After the last package the stream is closed and the progress notice is
                        // taken down before the set is mounted.
                        if (fetch.Index >= fetch.Items.Count)
                        {
                            HostBridge.SyncStreamClose();
                            TakeDownModSyncNotice();
                            ApplyModSyncPlan();
                            return;
                        }
                    }
                    break;
                }
                default:
                    FailModSync($"an unexpected {kind} frame from the host");
                    return;
            }
        }

        // LastBytesAtMs only moves when data arrives, so a host that stays silent for
        // ModSyncStallSeconds ends the sync.
        if (now - fetch.LastBytesAtMs > ModSyncStallSeconds * 1000)
        {
            FailModSync($"no data from the host for {ModSyncStallSeconds:0} seconds");
            return;
        }

        // Counts down by the process delta and redraws the progress notice every
        // ModSyncProgressSeconds. It is shown only when no notice is up or when our own notice is,
        // so other notices are not overwritten.
        _modSyncProgressAt -= GetProcessDeltaTime();
        if (_modSyncProgressAt <= 0.0)
        {
            _modSyncProgressAt = ModSyncProgressSeconds;
            var received = fetch.Assembler?.BytesReceived ?? 0L;
            var text = ModSync.ProgressText(PartnerName(), item.Mod, fetch.Index, fetch.Items.Count, received, item.Mod.Size);
            if (Engine_UiHostBoxes.Notice == null || Engine_UiHostBoxes.Notice == _modSyncNotice)
            {
                _modSyncNotice = text;
                Engine_UiHostBoxes.Tell(text);
            }
        }
    }

    /// <summary>Mount the host's set for the session, evicting older cached packages first.</summary>
    private void ApplyModSyncPlan()
    {
        var plan = _modSyncPlan;
        if (plan == null)
        {
            return;
        }

        _modSyncPhase = ModSync.Phase.Applying;
        _modSyncDetail = string.Empty;
        // The SHA-256s of the set are kept case-insensitively, so eviction down to the 256 MiB
        // budget (268,435,456 bytes) spares the packages about to be mounted.
        var set = plan.ToSession(ModSyncCacheDir);
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in set)
        {
            keep.Add(entry.Sha256);
        }

        var evicted = ModSyncCache.Evict(ModSyncCacheDir, 256L * 1024 * 1024, keep);
        if (evicted != 0)
        {
            GD.Print($"[game-ui] co-op — mod sync: {evicted} older package(s) evicted from the session cache");
        }

        GD.Print($"[game-ui] co-op — mod sync: applying the host's set ({set.Count} mods) for this session");
        // Apply reports failure synchronously through error; otherwise the report arrives later in
        // the callback, which is ignored once the phase has moved on from Applying. Success moves
        // to Ready with the host's digest, and an empty set means the player's mods are all
        // suspended.
        if (!ModSession.Apply(set, (ModRemount.Report report) =>
            {
                if (_modSyncPhase != ModSync.Phase.Applying)
                {
                    return;
                }

                if (!report.Ok)
                {
                    FailModSync("the host's mods could not be mounted: " + report.Error);
                    return;
                }

                _modSyncPhase = ModSync.Phase.Ready;
                _modSyncDetail = plan.HostDigest;
                _coopModsOwn = null;
                GD.Print($"[game-ui] co-op — mod sync: the host's set is mounted ({string.Join(", ", report.Mods)}); " +
                         $"Lua {(report.LuaQueued ? "queued" : "not run")}: {report.LuaNote}");
                _coopNotices.Tell(set.Count == 0
                    ? "Your mods are suspended for this session."
                    : "Running " + (PartnerName().Length == 0 ? "the host" : PartnerName()) + "'s mods for this session.");
            }, out var error))
        {
            FailModSync("the host's mods could not be mounted: " + error);
        }
    }

    /// <summary>
    /// Setting Failed also makes any late consent or mount callback return without acting, since
    /// those check for their own phase.
    /// </summary>
    private void FailModSync(string why)
    {
        HostBridge.SyncStreamClose();
        TakeDownModSyncNotice();
        _modSyncFetch = null;
        _modSyncPhase = ModSync.Phase.Failed;
        _modSyncDetail = why;
        RefuseCoopForMods("mod sync failed: " + why, "Co-op refused: the host's mods could not be taken on.\n\n" + Capitalised(why) + ".");
    }

    private void TakeDownModSyncNotice()
    {
        // Dismisses the notice only while the one showing is ours, so a notice posted since then
        // stays up.
        if (_modSyncNotice.Length != 0 && Engine_UiHostBoxes.Notice == _modSyncNotice)
        {
            Engine_UiHostBoxes.Dismiss();
        }
        _modSyncNotice = string.Empty;
    }

    /// <summary>
    /// Leave the coop session because its mods could not be taken on or the player declined
    /// them; the leave is posted directly as a front-end action.
    /// </summary>
    private void RefuseCoopForMods(string logged, string said)
    {
        // The flag is passed to the session notices in TellCoopTransitions, and the leave goes out
        // as the front-end action CoopLeaveAction.
        _coopModsRefused = true;
        GD.Print("[game-ui] co-op — REFUSED: " + logged + "; leaving the session");
        Engine_UiNetworkSource.Say(said, true);
        HostBridge.PostFrontEndAction(CoopLeaveAction);
    }

    /// <summary>Forget all mod-sync state and, if a session set is mounted, mount the player's own mods again.</summary>
    private void ResetCoopMods()
    {
        // Clears every piece of sync state, on both the joiner and host side, before checking
        // whether a session set is mounted.
        _coopModsPeer = null;
        _coopModsAgreedSaid = string.Empty;
        _coopModsRefused = false;
        _coopModsUnstated = 0;
        HostBridge.SyncStreamClose();
        Engine_UiHostBoxes.Withdraw(ModSyncBoxKey);
        TakeDownModSyncNotice();
        _modSyncPhase = ModSync.Phase.None;
        _modSyncDetail = string.Empty;
        _modSyncPlan = null;
        _modSyncLocal = null;
        _modSyncFetch = null;
        _modSyncPeerPhase = ModSync.Phase.None;
        _modSyncPeerDetail = string.Empty;
        _modSyncPeerUnstated = 0;
        _modSyncMismatchSinceMs = 0;
        _modSyncPeerToldFetching = false;
        _modSyncServe = null;

        if (!ModSession.IsActive)
        {
            return;
        }

        GD.Print("[game-ui] co-op — mod sync: the session ended; mounting your own mods again");
        // Restore returning true means the callback will report later; false means the remount
        // could not start, and the error is logged at once. Both paths clear _coopModsOwn.
        if (ModSession.Restore((ModRemount.Report report) =>
            {
                _coopModsOwn = null;
                if (report.Ok)
                {
                    GD.Print($"[game-ui] co-op — mod sync: your own mods are mounted again ({string.Join(", ", report.Mods)}); " +
                             $"Lua {(report.LuaQueued ? "queued" : "not run")}");
                    return;
                }
                GD.PushError("[game-ui] co-op — mod sync: restoring your own mods failed: " + report.Error);
            }, out var error))
        {
            return;
        }

        _coopModsOwn = null;
        GD.PushError("[game-ui] co-op — mod sync: your own mods could not be remounted now: " + error);
    }

    private static string Capitalised(string text)
    {
        // Only the first character is upper-cased invariantly, so "no data" becomes "No data"; an
        // empty string comes back unchanged.
        if (text.Length != 0)
        {
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
        return text;
    }

    /// <summary>Tell the session and local-coop transitions since the last look.</summary>
    private void TellCoopTransitions(CoopSession.Phase was)
    {
        // Does nothing unless the session phase or local co-op changed since the last look.
        // _coopLocalSeen is updated only after both notices are told.
        if (was == CoopSession.State && _coopLocalSeen == CoopSession.LocalCoop)
        {
            return;
        }

        var inGame = HostBridge.IsInGame;
        _coopNotices.Session(was, CoopSession.State, CoopSession.Side, inGame, _coopModsRefused);
        _coopNotices.LocalCoop(_coopLocalSeen, CoopSession.LocalCoop, inGame);
        _coopLocalSeen = CoopSession.LocalCoop;
    }

    /// <summary>
    /// Poll pads, join requests and presence twice a second, forward property notices, and post
    /// whatever co-op notice is due.
    /// </summary>
    private void DriveCoopNotices(double delta)
    {
        var inGame = HostBridge.IsInGame;

        // Counts down by the frame delta, so pads, join requests, the gamer card and presence are
        // polled every CoopJoinPollSeconds rather than each frame.
        _coopJoinPoll -= delta;
        if (_coopJoinPoll <= 0.0)
        {
            _coopJoinPoll = CoopJoinPollSeconds;
            // Alone means in the game with no standing peer, no local co-op, and not acting as a
            // client.
            var alone = inGame && !CoopSession.PeerStanding && !CoopSession.LocalCoop && !CoopSession.IsClient;
            _coopNotices.Pads(new List<int>(Input.GetConnectedJoypads()), alone);
            DriveJoinQuestion(inGame);
            DriveGamerCard(inGame, alone);
            // The player status is sent once, on the first poll after NetBridge becomes available.
            if (!_playerStatusStated && NetBridge.Available)
            {
                _playerStatusStated = true;
                NetBridge.SetPlayerStatus(Engine_UiJoinRequests.Statuses[Engine_UiJoinRequests.StatusIndex]);
            }

            // Presence greetings, once per arrival.
            foreach (var who in Engine_UiJoinRequests.TakeGreetings(NetBridge.Friends()))
            {
                _coopNotices.Tell(who);
            }
        }

        // Property notices not forwarded elsewhere.
        while (Fable2Bridge.TakePropertyNotice() is { } notice)
        {
            // A notice that ForwardPropertyNotice handles is not told again here; an unhandled one
            // whose text comes back null is dropped.
            if (!ForwardPropertyNotice(notice.Item1, notice.Item2))
            {
                var text = Engine_UiPropertySource.Notice(notice.Item1, notice.Item2);
                if (text != null)
                {
                    _coopNotices.Tell(text);
                }
            }
        }

        // Tick returns a notice text or null, and a returned text is posted for 5 seconds.
        var told = _coopNotices.Tick(delta, PartnerName(), inGame);
        if (told is not null)
        {
            GD.Print("[coop-notice] " + told);
            Engine_UiNotices.Post(0u, 0, string.Empty, told, 5f, "PeldelixCoopNotice", null);
        }

        DriveNotices(inGame);
    }

    /// <summary>The key an invitation's box files under.</summary>
    private static string JoinAskKey(string userId) => "joinask:" + userId;

    /// <summary>
    /// The co-op partner's name for notices: the local second player's, or the remote peer's,
    /// cached for half a second.
    /// </summary>
    private string PartnerName()
    {
        // The local second player's name is returned directly. The remote name is fetched again
        // after 500 ms, or sooner while it is still empty.
        if (CoopSession.LocalCoop)
        {
            return CoopHeroKit.Remote.Name ?? string.Empty;
        }
        var now = Time.GetTicksMsec();
        if (now - _partnerNameAtMs >= 500 || _partnerName.Length == 0)
        {
            _partnerNameAtMs = now;
            _partnerName = CoopSession.PeerStanding ? NetBridge.PartnerName() ?? string.Empty : string.Empty;
        }
        return _partnerName;
    }

    /// <summary>
    /// The ask box for a pending join request: one at a time, and a request that leaves the
    /// pending list closes the box.
    /// </summary>
    private void DriveJoinQuestion(bool inGame)
    {
        // While a request is being asked, its box is withdrawn once the request is no longer
        // pending. Nothing new is asked until that box closes, and then _joinAsked is cleared.
        Engine_UiJoinRequests.Refresh(Time.GetTicksMsec());
        if (_joinAsked.Length > 0)
        {
            if (!Engine_UiJoinRequests.IsPending(_joinAsked))
            {
                Engine_UiHostBoxes.Withdraw(JoinAskKey(_joinAsked));
            }

            if (Engine_UiHostBoxes.Asking(JoinAskKey(_joinAsked)))
            {
                return;
            }

            _joinAsked = string.Empty;
        }

        // No request outside the loaded game, and none while another box stands.
        if (!inGame || Engine_UiHostBoxes.Question != null || Engine_UiJoinRequests.TakeArrival() is not { } rq)
        {
            return;
        }

        // The id is copied into a local so both answer callbacks refer to this request even after
        // _joinAsked changes.
        var userId = rq.UserId;
        _joinAsked = userId;
        Engine_UiHostBoxes.Ask($"{Engine_UiJoinRequests.Who(rq)} would like to join your game. Do you accept?", () => AnswerJoinAsk(userId, true), () => AnswerJoinAsk(userId, false), JoinAskKey(userId));
    }
}
