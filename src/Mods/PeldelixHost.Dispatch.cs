/*
 * Runs the mod host's per-frame dispatch. _Process sends the event mask from ComputeMask to the
 * host, drains queued bus records and routes each one by kind. Save records, effects, UI surfaces,
 * script signals, value changes and query replies each take their own branch. Any other named kind
 * first updates the mirrored hero, cutscene, camera, play and clock state, then goes out as
 * signals. Replies are matched by id against pending callbacks and seed queries kept in
 * dictionaries. A Lua lane built on "run_lua" chunks carries asks, answers and value batches: call
 * ids wait in _luaCalls, and changed values queue in _luaValues until they are flushed after the
 * drain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Fx;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Lighting;
using Peldelix.Ui;

namespace Peldelix.Mods;

// The autoload node: every frame it tells the host which events scripts have claimed
// (ModEventMask), drains the bus, and re-emits each event both as a typed signal and
// as a catch-all.
public partial class PeldelixHost : Node
{
    // One frame: restate the event mask when it changed, time out a staged snapshot
    // load, keep the co-op query alive, then drain and dispatch the bus and pump the
    // effects and lights.
    public override void _Process(double delta)
    {
        // The mask is worked out every frame but sent only when it differs from the last one sent,
        // or when none has been sent yet (_maskSent still false).
        var mask = ComputeMask();
        if (mask != _mask || !_maskSent)
        {
            _mask = mask;
            _maskSent = true;
            HostBridge.SetModEventMask(in mask);
        }
        // _stagedAt is in milliseconds from the same tick clock. A snapshot load still staged
        // after StagedTimeoutMs is finished with a reason string instead of waiting for a level
        // record forever.
        if (_staged != null && Time.GetTicksMsec() - _stagedAt > StagedTimeoutMs)
        {
            FinishSnapshotLoad("no level in 180 s");
        }

        // The co-op identity query: one in flight at a time, sent again after
        // CoopStateRetryFrames frames without a reply, and only while scripts are loaded.
        if (ScriptsRoot != null && GodotObject.IsInstanceValid(ScriptsRoot) && ScriptsRoot.GetChildCount() != 0)
        {
            // A zero id means no query is in flight. Otherwise the pre-increment counts frames, so
            // with a limit of N the resend happens on the (N+1)th frame after the last send.
            if (_coopStateQuery == 0 || ++_coopStateWait > CoopStateRetryFrames)
            {
                _coopStateQuery = QueryCoopState();
                _coopStateWait = 0;
            }
        }

        // _drained is a reused buffer of (kind, fields) pairs. fields is the raw record text,
        // which each branch parses only when it needs to.
        HostBridge.DrainModEvents(_drained);
        foreach (var (kind, fields) in _drained)
        {
            // Save-written records are fully handled here and never reach the later branches or
            // any signal. Only a player 1 save with a non-empty path updates _currentSave, and
            // that write happens under SnapshotLock.
            if (kind == ModEventKind.SaveWritten)
            {
                ModSaveGate.OnSaveWritten(fields);
                var saveWritten = SaveWrittenFields(fields);
                if (saveWritten["player"].AsInt64() == 1 && saveWritten["save"].AsString() is { Length: > 0 } savePath)
                {
                    lock (SnapshotLock) _currentSave = savePath;
                }
                continue;
            }
            // This check is not part of the else chain, so a level-loaded record both finishes a
            // staged load and goes on to normal dispatch.
            if (kind == LevelLoadedKind && _staged != null)
            {
                FinishSnapshotLoad("the level is up");
            }
            // In the same way, SaveLoaded notifies the save gate and still falls through to
            // emission as a named event.
            if (kind == ModEventKind.SaveLoaded)
            {
                ModSaveGate.OnSaveLoaded();
            }
            // From here exactly one branch handles each record. ValueKind, ReplyKind and the title
            // screen must come before the generic range check at the end, or they would be emitted
            // as plain events.
            if (kind == ModEventKind.Fx)
            {
                Engine_FxPlayer.Handle(fields);
            }
            else if (kind == ModEventKind.UiReceiveItemsSurface)
            {
                Engine_UiReceiveItemsSurface.Stated(fields);
            }
            else if (kind == ModEventKind.ModSignal)
            {
                // The one-argument ParseFieldsPlain returns its own list, which HandleSignal keeps
                // using. Records that ModSignals does not claim go to the UI mod boxes instead.
                var request = ParseFieldsPlain(fields);
                if (ModSignals.IsOurs(request))
                {
                    HandleSignal(request, fields);
                }
                else
                {
                    Engine_UiModBoxes.Handle(fields);
                }
            }
            else if (kind == ValueKind)
            {
                // _plain is reused and overwritten by every record, so nothing may hold onto it
                // after the current iteration.
                ParseFieldsPlain(fields, _plain);
                if (ModSignals.TryValueChange(_plain, out var valueName, out var value))
                {
                    EmitSignal(SignalName.value_changed, valueName, value);
                    // Numbers go to Lua only after the Lua side has sent "watch", and only when
                    // finite. The false flag marks a number rather than text.
                    if (_luaWatchesValues && double.IsFinite(value))
                    {
                        _luaValues.Add((valueName, value, false));
                    }
                }
            }
            else if (Engine_TitleGame.Active.HandleBusLine(kind, fields))
            {
                // taken by the title screen
            }
            else if (kind == ModEventKind.ModRowApplied)
            {
                Engine_UiModRows.Handle(fields);
            }
            else if (kind == ReplyKind)
            {
                // Replies that ModHostQueries claims stop here. The rest are matched by id in a
                // fixed order: the co-op query, ask callbacks, camera, cutscene and hero seed
                // queries, and finally the generic reply signal.
                ParseFieldsPlain(fields, _plain);
                if (!ModHostQueries.Take(_plain))
                {
                    // A reply without an id reads as 0, which the co-op check rejects explicitly.
                    var replyId = TryField(_plain, "id", out var idVariant) ? idVariant.AsInt64() : 0L;
                    // The co-op identity query: cached rather than handed out, so no
                    // script sees its reply
                    if (replyId != 0 && replyId == _coopStateQuery)
                    {
                        // Clearing the id makes the next frame send a fresh query. As long as
                        // scripts are loaded, the cached co-op values are therefore refreshed once
                        // per round trip.
                        _coopStateQuery = 0;
                        _localHero = TryField(_plain, "local_hero", out var localHero) ? localHero.AsInt64() : 0;
                        _coopMode = TryField(_plain, "coop_mode", out var coopMode) ? coopMode.AsInt32() : 0;
                        // Absent fields fall back to no local hero, co-op mode 0, menu player 1
                        // and no split screen.
                        _menuPlayer = TryField(_plain, "menu_player", out var menuPlayer) ? menuPlayer.AsInt32() : 1;
                        _splitScreen = TryField(_plain, "split_screen", out var split) && split.AsBool();
                        continue;
                    }
                    var reply = ToDictionary(_plain);
                    // The id key is removed so callbacks and listeners receive only the answer
                    // fields.
                    reply.Remove(FieldKey("id"));
                    if (_askCallbacks.Remove(replyId, out var answered))
                    {
                        var target = answered.Target;
                        // A callback whose target object has been freed is skipped. One with no
                        // target object at all is still called.
                        if (target == null || GodotObject.IsInstanceValid(target))
                        {
                            answered.Call(reply);
                        }
                        // Keeps the reply dictionary reachable until the call has returned.
                        GC.KeepAlive(reply);
                    }
                    else if (_cameraSeedQueries.Remove(replyId, out var seedPlayer))
                    {
                        // A seed reply never overwrites a mode already set by a camera event, so
                        // an event that arrived first wins over the seed.
                        if (!_cameraMode.ContainsKey(seedPlayer) && reply.TryGetValue("mode", out var mode))
                        {
                            _cameraMode[seedPlayer] = mode.AsInt32();
                        }
                    }
                    else if (_cutsceneSeedQueries.Remove(replyId, out var cutscenePlayer))
                    {
                        _cutscene.Stated(
                            cutscenePlayer,
                            reply.TryGetValue("kinds", out var seedKinds) ? seedKinds.AsInt32() : 0);
                    }
                    else if (_heroSeedQueries.Remove(replyId, out var heroPlayer))
                    {
                        var seedHero = reply.TryGetValue("hero", out var value) ? value.AsInt64() : 0;
                        // The same rule holds for heroes: a zero hero is ignored, and an entry
                        // already set by HeroAssigned is kept.
                        if (seedHero != 0 && !_hero.ContainsKey(heroPlayer))
                        {
                            _hero[heroPlayer] = seedHero;
                        }
                    }
                    else
                    {
                        // Replies that no pending entry claimed go out as the reply signal with
                        // their id, for example answers to query calls made without a callback.
                        EmitSignal(SignalName.reply, replyId, reply);
                        GC.KeepAlive(reply);
                    }
                }
            }
            else if (kind >= 0 && kind < _nameByKind.Length)
            {
                // Kinds inside _nameByKind are named events. An unload request first drops input
                // claims, presses, HUD overrides and hidden parts before the event is emitted.
                if (kind == ModEventKind.UnloadRequestStarted)
                {
                    ModInput.ClearClaims();
                    ModInputPresses.Clear();
                    Engine_UiHudOverrides.Clear();
                    Engine_HiddenParts.Clear();
                }
                // The trackers run before EmitEvent, so handlers of this record's signals already
                // see the hero, camera, play and clock state it changes.
                ParseFieldsPlain(fields, _plain);
                TrackHero(kind, _plain);
                TrackCutscene(kind, _plain);
                TrackCamera(kind, _plain);
                TrackPlay(kind, _plain);
                TrackRuntime(kind, _plain);
                EmitEvent(kind, _plain);
            }
        }
        // This frame's value changes, from records and from publish_text calls, go to Lua in one
        // batched flush, before effects and lights are pumped.
        FlushLuaValues();
        Engine_FxPlayer.Pump(delta);
        Engine_ModLights.Pump(delta);
    }

    // The typed signal and the catch-all share one converted dictionary; the argument
    // arrays are reused, and their slots are cleared after each emission so they keep
    // no event alive.
    private void EmitEvent(int kind, List<KeyValuePair<string, object?>> plain)
    {
        // One dictionary serves both emissions. It is wrapped once in arg, and both are disposed
        // at the end.
        var dict = ToDictionary(plain);
        Variant arg = dict;
        var signal = _signalByKind[kind];
        if (signal != null)
        {
            _emitOne[0] = arg;
            EmitSignal(signal, _emitOne);
            _emitOne[0] = default;
        }
        // Each event name is converted to a Variant only once per kind and cached. A Nil slot
        // means the name has not been built yet.
        if (_eventNames[kind].VariantType == Variant.Type.Nil)
        {
            _eventNames[kind] = _nameByKind[kind].ToString();
        }
        _emitTwo[0] = _eventNames[kind];
        _emitTwo[1] = arg;
        EmitSignal(SignalName.mod_event, _emitTwo);
        // Only slot 1 is cleared. Slot 0 holds the cached name, which _eventNames keeps anyway.
        _emitTwo[1] = default;
        // Both are disposed explicitly right after emission rather than left to finalization.
        arg.Dispose();
        dict.Dispose();
    }

    /// <summary>
    /// The scan runs from the end, so when a key appears twice the last occurrence wins. An absent
    /// key yields a default, Nil, Variant and false.
    /// </summary>
    private static bool TryField(List<KeyValuePair<string, object?>> plain, string key, out Variant value)
    {
        for (var i = plain.Count - 1; i >= 0; i--)
        {
            if (plain[i].Key == key)
            {
                value = FieldValue(plain[i].Value);
                return true;
            }
        }
        value = default;
        return false;
    }

    // Tick feeds the runtime clock; a removed entity leaves the entity store
    private void TrackRuntime(int kind, List<KeyValuePair<string, object?>> plain)
    {
        if (kind == ModEventKind.Tick)
        {
            // A missing "seconds" field reads as 0. _clock.Tick returns the callbacks now due, and
            // each is called unless its target object has been freed.
            var seconds = TryField(plain, "seconds", out var value) ? value.AsDouble() : 0;
            foreach (var callback in _clock.Tick(seconds, _play.AnyMode))
            {
                var target = callback.Target;
                if (target == null || GodotObject.IsInstanceValid(target))
                {
                    callback.Call();
                }
            }
        }
        else if (kind == EntityRemovedKind
            && TryField(plain, "entity", out var retired))
        {
            // The removed entity's handle is dropped from the entity store.
            _entityStore.Forget(retired.AsInt64());
        }
    }

    private void TrackHero(int kind, List<KeyValuePair<string, object?>> plain)
    {
        if (kind != ModEventKind.HeroAssigned && kind != ModEventKind.HeroCleared)
        {
            return;
        }
        // A missing player or hero reads as 0. HeroAssigned overwrites the entry unconditionally.
        var player = TryField(plain, "player", out var playerValue) ? playerValue.AsInt64() : 0;
        var hero = TryField(plain, "hero", out var heroValue) ? heroValue.AsInt64() : 0;
        if (kind == ModEventKind.HeroAssigned)
        {
            _hero[player] = hero;
            return;
        }
        // the cleared record names the hero that left; drop the entry only when it is
        // the hero known to be there
        if (_hero.TryGetValue(player, out var held) && held == hero)
        {
            _hero.Remove(player);
        }
    }

    private void TrackPlay(int kind, List<KeyValuePair<string, object?>> plain)
    {
        switch (kind)
        {
            case ModEventKind.Unloading:
                // Unloading also releases any screen ownership this node holds.
                _play.Unloading();
                ModScreen.ReleaseFor(this);
                return;
            case ModEventKind.Loaded:
                _play.Loaded();
                return;
        }
        if (kind == PausedKind)
        {
            // A pause record without "mode" counts as mode 1, and one without "paused" counts as
            // not paused.
            _play.Paused(
                TryField(plain, "mode", out var mode) ? mode.AsInt32() : 1,
                TryField(plain, "paused", out var paused) && paused.AsBool());
        }
    }

    // Mirrored from the camera events, so camera_mode needs no query
    private void TrackCamera(int kind, List<KeyValuePair<string, object?>> plain)
    {
        // Both fields are required; a camera record missing either one changes nothing.
        if (kind == CameraChangedKind
            && TryField(plain, "player", out var player)
            && TryField(plain, "mode", out var mode))
        {
            _cameraMode[player.AsInt64()] = mode.AsInt32();
        }
    }

    private void TrackCutscene(int kind, List<KeyValuePair<string, object?>> plain)
    {
        if (kind == CutsceneKind)
        {
            // A missing player is passed as -1 and missing kinds as 0.
            _cutscene.Stated(
                TryField(plain, "player", out var who) ? who.AsInt64() : -1,
                TryField(plain, "kinds", out var bits) ? bits.AsInt32() : 0);
        }
    }

    // What the game must send at all: the camera and save-load kinds the host itself
    // tracks, and - while scripts are loaded - the presence kinds plus every kind a
    // connected signal asks for.
    private ModEventMask ComputeMask()
    {
        // default(ModEventMask) is the empty mask, and With returns the mask with one more kind
        // set. The result is built up by reassignment.
        var mask = ModSaveGate.WantsSaveLoaded ? default(ModEventMask).With(ModEventKind.SaveLoaded) : default;
        // camera_mode is mirrored from these events whether or not scripts run
        mask = mask.With(CameraChangedKind);
        if (_staged != null)
        {
            // an in-flight snapshot load waits for the level
            mask = mask.With(LevelLoadedKind);
        }
        // Without a live scripts root that has children, only the host's own kinds are returned.
        if (ScriptsRoot == null || !GodotObject.IsInstanceValid(ScriptsRoot) || ScriptsRoot.GetChildCount() == 0)
        {
            return mask;
        }
        // Presence kinds
        var presence = ModSaveGate.WantsSaveLoaded
            ? HeroKinds.With(ModEventKind.SaveLoaded)
            : HeroKinds;
        if (_staged != null)
        {
            // an in-flight snapshot load waits for the level too
            presence = presence.With(LevelLoadedKind);
        }
        // The removal kind is requested only while the entity store holds entries.
        if (_entityStore.Count != 0)
        {
            // one held entity is enough to want removals
            presence = presence.With(EntityRemovedKind);
        }
        // Any connection to the catch-all mod_event needs every named kind, so the per-signal scan
        // is skipped.
        if (HasConnections(SignalName.mod_event))
        {
            for (var kind = 0; kind < _nameByKind.Length; kind++)
            {
                presence = presence.With(kind);
            }
            return presence;
        }
        // Otherwise only kinds whose typed signal has a listener are added. Null slots are kinds
        // with no typed signal.
        for (var kind = 0; kind < _signalByKind.Length; kind++)
        {
            var signal = _signalByKind[kind];
            if (signal != null && HasConnections(signal))
            {
                presence = presence.With(kind);
            }
        }
        return presence;
    }

    #region ABI record queries

    public int api_version() => ModApi.Version;

    // The named world value, or NaN while none is stated
    public float get_value(string key)
    {
        // NaN rather than 0 lets a script tell "not stated" apart from a real zero.
        return HostBridge.TryGetModValue(key, out var value) ? value : float.NaN;
    }

    /// <summary>
    /// A null key is treated as "". A missing text also reads as "", so has_text is the way to tell
    /// absence from an empty value.
    /// </summary>
    public string get_text(string key)
        => ModSignals.Text(key ?? string.Empty) ?? string.Empty;

    public bool has_text(string key)
        => ModSignals.Text(key ?? string.Empty) != null;

    public bool publish_text(string key, string text)
    {
        // When SetText refuses, the method returns false and nothing is emitted. The signal and
        // the Lua queue entry follow only when SetText reports a change.
        if (!ModSignals.SetText(key ?? string.Empty, text ?? string.Empty, out var changed))
        {
            return false;
        }
        if (changed)
        {
            EmitSignal(SignalName.value_changed, key, text ?? string.Empty);
            _luaValues.Add((key, text ?? string.Empty, true));
        }
        return true;
    }

    // A per-player value for player 1 or 2 (players are 1-based), NaN when none is stated
    public float player_value(long player, string key)
    {
        // The key is looked up as "player:" plus the key, from the live source of that player. Any
        // other player number gets NaN without a lookup.
        return player is 1 or 2 && Engine_UiValueSources.Number("player:" + (key ?? string.Empty),
            Engine_UiValueSource.Live((int)player)) is { } playerValue
            ? playerValue
            : float.NaN;
    }

    public float player_value(long player, string key, float fallback)
    {
        // The fallback replaces only NaN, so a stated value of 0 is returned as 0.
        var value = player_value(player, key);
        return float.IsNaN(value) ? fallback : value;
    }

    public int attack_mode(long player)
        => GameInput.AttackModeOf((int)player);

    // -1 before the player's first camera event
    public int camera_mode(long player)
        => _cameraMode.TryGetValue(player, out var mode) ? mode : -1;

    // A forced camera mode for the player. fov in degrees (0 releases it), the pitch
    // limit, the blend time (-1 by default) and whether to aim
    public void camera_override(int player, int mode,
        Godot.Collections.Dictionary options)
    {
        // The flag is true only when "aim" is present and reads as true.
        bool aim = options.TryGetValue("aim", out var aimValue) && aimValue.AsBool();
        // The command fields are sent space-separated in a fixed order: player, mode, fov, pitch
        // limit, blend, aim as 1 or 0. Missing options post fov 0, pitch limit 0 and blend -1.
        Post($"camera_override {player} {mode} {Num(Option("fov", 0f))} "
            + $"{Num(Option("pitch_limit", 0f))} {Num(Option("blend", -1f))} "
            + $"{(aim ? 1 : 0)}");

        float Option(string key, float fallback)
            => options.TryGetValue(key, out var value) ? value.AsSingle() : fallback;
    }

    public void camera_override(int player, int mode)
        => camera_override(player, mode, new Godot.Collections.Dictionary());

    // The player's camera horizontal field of view in degrees, matching
    // camera_override's "fov"; 0 when there is no camera or no usable value
    public float fov(int player)
    {
        var camera = HostBridge.GetPlayerCamera(player);
        // HorizontalFov is converted from radians with RadToDeg, so 1.5708 gives about 90. A
        // missing camera, or a value that is zero, negative or not finite, gives 0.
        return camera is { HorizontalFov: var hfov and > 0 } && float.IsFinite(hfov)
            ? Godot.Mathf.RadToDeg(hfov)
            : 0;
    }

    // Hides or re-shows a named part on the entity with this handle
    public bool hide_part(long handle, string part, bool on, int player)
        => handle is > 0 and <= uint.MaxValue
            && Engine_HiddenParts.Set((uint)handle, part, on, player);

    public bool hide_part(long handle, string part, bool on)
        => hide_part(handle, part, on, 0);

    // The player's current text stat, or "" before the host stated one, for unknown
    // keys and for players other than 1 and 2
    public string player_text(long player, string key)
        => (player is 1 or 2 ? HostBridge.GetPlayerText((int)player, key ?? string.Empty) : null) ?? string.Empty;

    // The same text read as an unsigned 32-bit integer, written with ModRowSubject.Hex;
    // "" when it is not one
    public string player_value_hash(long player, string key)
        => PlayerHash(player_text(player, key)) is { } hash
            ? ModRowSubject.Hex(hash)
            : string.Empty;

    // Reads text as an unsigned 32-bit integer: leading ASCII whitespace, one sign, a
    // 0x prefix for hex or a leading 0 for octal. Null past uint.MaxValue, for a
    // negative value other than 0, and for anything else.
    internal static uint? PlayerHash(string text)
    {
        // Trims the six ASCII whitespace characters before the sign and prefix checks. Traced:
        // "0x1F" gives 31, "012" is octal 10, "09" is null (9 is not octal), "-0" gives 0 and "-5"
        // is null.
        text = (text ?? string.Empty).TrimStart(' ', '\t', '\n', '\v', '\f', '\r');
        bool negative = text.StartsWith('-');
        if (negative || text.StartsWith('+'))
        {
            // Only one sign is stripped, so "+-5" leaves "-5", whose '-' then fails as a digit.
            text = text[1..];
        }
        if (text.Length == 0)
        {
            return null;
        }
        // Hex needs at least one character after "0x". A bare "0x" becomes octal with digit 'x',
        // which fails. A lone "0" is read as decimal.
        bool hex = text.Length > 2 && text[0] == '0' && (text[1] == 'x' || text[1] == 'X');
        bool octal = !hex && text.Length > 1 && text[0] == '0';
        string digits = hex ? text[2..] : octal ? text[1..] : text;
        ulong value = 0;
        foreach (char c in digits)
        {
            int d = c is >= '0' and <= '9' ? c - '0'
                : hex && c is >= 'a' and <= 'f' ? c - 'a' + 10
                : hex && c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
            if (d < 0 || d >= (hex ? 16 : octal ? 8 : 10))
            {
                return null;
            }
            // The check after every digit keeps value at most uint.MaxValue before the next
            // multiply. The largest intermediate, uint.MaxValue*16+15, still fits in a ulong.
            value = value * (ulong)(hex ? 16 : octal ? 8 : 10) + (ulong)d;
            if (value > uint.MaxValue)
            {
                return null;
            }
        }
        return !negative || value == 0 ? (uint)value : null;
    }
    #endregion

    private void HandleSignal(List<KeyValuePair<string, object?>> request, string fields)
    {
        // An unparseable record is dropped with a warning quoting its raw fields.
        if (ModSignals.Parse(request) is not { } parsed)
        {
            GD.PushWarning("[mods] godot: a signal record the host does not read: " + fields);
            return;
        }
        if (parsed.Op == ModSignals.Op.PublishText)
        {
            if (!ModSignals.SetText(parsed.Key, parsed.Text, out var changed))
            {
                GD.PushWarning($"[mods] godot: publish_text '{parsed.Key}' not kept (over 1024 bytes, or past {CommandLimit} keys)");
                return;
            }
            if (changed)
            {
                EmitSignal(SignalName.value_changed, parsed.Key, parsed.Text);
                _luaValues.Add((parsed.Key, parsed.Text, true));
            }
            return;
        }
        // Split separates the scoped key into its mod name and signal name.
        var (mod, name) = ModSignals.Split(parsed.Key);
        // The "peldelix" mod name is the Lua lane's own channel. Its records are host operations,
        // never script signals.
        if (mod == "peldelix")
        {
            HandleLane(name, parsed.Text);
            return;
        }
        // A script signal goes out twice: as the typed mod_signal and as a mod_event record shaped
        // like the named events.
        EmitSignal(SignalName.mod_signal, mod, name, parsed.Text);
        var record = new Godot.Collections.Dictionary
        {
            ["mod"] = mod,
            ["name"] = name,
            ["payload"] = parsed.Text,
        };
        EmitSignal(SignalName.mod_event, "mod_signal", record);
        GC.KeepAlive(record);
    }

    private void HandleLane(string op, string payload)
    {
        switch (op)
        {
            case "ask":
                if (ModLuaLane.ParseAsk(payload) is { } request)
                {
                    // The result of the host call is posted back under the request id. If that
                    // chunk cannot be posted, a reply with a null result is tried instead. Ids of
                    // 0 or less get no reply.
                    var result = HostCall(request.What, request.Args, request.Mod);
                    if (request.Id > 0 && !PostLua(ModLuaLane.ReplyChunk(request.Id, result)))
                    {
                        PostLua(ModLuaLane.ReplyChunk(request.Id, null));
                    }
                    return;
                }
                break;
            case "answer":
                if (ModLuaLane.ParseAnswer(payload) is { } answer)
                {
                    // Answers settle pending CallLua ids; an answer for an unknown id is ignored.
                    if (_luaCalls.Remove(answer.Id, out var answered))
                    {
                        answered(answer);
                    }
                    return;
                }
                break;
            case "watch":
                // Nothing in this dispatch clears this flag once it is set.
                _luaWatchesValues = true;
                return;
            case "hello":
                // The Lua side has said hello again, so its screen ownership is released and
                // published texts and pools are restated.
                ModScreen.ReleaseLua(this);
                RestateToLua();
                return;
        }
        // An unknown op, and an "ask" or "answer" whose payload fails to parse, both end here.
        GD.PushWarning("[mods] godot: a Lua lane record the host does not read: " + op);
    }

    private object? HostCall(string what, object[] args, string mod)
    {
        // Maps lane call names onto this node's public methods. Plain turns their Variant results
        // into lane values.
        switch (what)
        {
            case "fade_state":
                return Plain(fade_state(Int(0)));
            case "hud_overrides":
                return Plain(hud_overrides(Int(0)));
            case "input_claimed":
                return input_claimed(Int(0), Text(1));
            case "input_claims":
                return Plain(Variant.From(input_claims(Int(0))));
            case "input_label":
                return input_label(Text(0));
            case "inventory_action":
                return inventory_action(Int(0), Text(1), Text(2));
            case "inventory_items":
                return Plain(Variant.From(inventory_items(Int(0))));
            case "lights":
                return Plain(Variant.From(lights()));
            case "markers":
                return Plain(Variant.From(markers()));
            case "meters":
                return Plain(Variant.From(meters()));
            case "minimap":
                return Plain(minimap(Int(0)));
            case "minimap_point":
                return Plain(minimap_point(Number(0), Number(1), Number(2)));
            case "mods":
                return EnabledMods.ToList();
            case "own_screen":
                // The second lane number acts as a flag: any non-zero value means true.
                OwnScreen(Int(0), Number(1) != 0f, mod, true);
                return true;
            case "presses":
                return Plain(Variant.From(presses(Int(0))));
            case "snapshot_time":
                return snapshot_time(Text(0));
            case "touch_mode":
                return touch_mode();
            case "touch_stick":
                return Plain(touch_stick());
            case "move_stick":
                return Plain(move_stick(Int(0)));
            case "set_setting":
                set_setting(Text(0), Number(1));
                return true;
            case "save_snapshot":
                return save_snapshot(Text(0));
            case "load_snapshot":
                return load_snapshot(Text(0));
            default:
                GD.PushWarning("[mods] godot: Peldelix.ask_host('" + what + "'): not a host call (ModApi.HostCalls)");
                return null;
        }

        // Lane numbers arrive as doubles. Int truncates them (2.9 gives 2), and a missing index or
        // a different type gives 0, or "" for Text.
        int Int(int index)
            => args != null && index < args.Length && args[index] is double number ? (int)number : 0;

        string Text(int index)
            => args != null && index < args.Length && args[index] is string text ? text : string.Empty;

        float Number(int index)
            => args != null && index < args.Length && args[index] is double number ? (float)number : 0f;
    }

    // A Variant as the plain values the Lua lane carries: vectors and colours become
    // keyed tables, dictionaries are sorted by key, objects are dropped
    private static object? Plain(Variant v)
    {
        switch (v.VariantType)
        {
            case Variant.Type.Nil:
                return null;
            case Variant.Type.Bool:
                return v.AsBool();
            case Variant.Type.Int:
                return v.AsInt64();
            case Variant.Type.Float:
                return v.AsDouble();
            case Variant.Type.Vector2:
                var vector2 = v.AsVector2();
                return new Dictionary<string, object>
                {
                    ["x"] = (double)vector2.X,
                    ["y"] = (double)vector2.Y,
                };
            case Variant.Type.Vector3:
                var vector3 = v.AsVector3();
                return new Dictionary<string, object>
                {
                    ["x"] = (double)vector3.X,
                    ["y"] = (double)vector3.Y,
                    ["z"] = (double)vector3.Z,
                };
            case Variant.Type.Color:
                var color = v.AsColor();
                return new Dictionary<string, object>
                {
                    ["r"] = (double)color.R,
                    ["g"] = (double)color.G,
                    ["b"] = (double)color.B,
                    ["a"] = (double)color.A,
                };
            case Variant.Type.Array:
                // Arrays convert element by element through the same switch, so nested vectors and
                // dictionaries convert too.
                return v.AsGodotArray().Select(Plain).ToList();
            case Variant.Type.PackedStringArray:
                return v.AsStringArray().Select(text => (object?)text).ToList();
            case Variant.Type.Object:
                return null;
            case Variant.Type.Dictionary:
                // Ordinal key order makes the table's iteration order independent of insertion
                // order. Duplicate string forms of different keys collapse to the last one.
                var sorted = new SortedDictionary<string, object?>(StringComparer.Ordinal);
                foreach (var (key, value) in v.AsGodotDictionary())
                {
                    sorted[key.AsString()] = Plain(value);
                }
                return sorted;
            default:
                // Every other type, String included, falls back to its string form.
                return v.AsString();
        }
    }

    // A Lua lane value as a Variant: whole numbers below 9e15 become integers
    private static Variant FromLane(object? value)
    {
        switch (value)
        {
            case bool flag:
                return flag;
            case double number:
                // Whole numbers below 9e15 in magnitude become long: 3.0 becomes 3, while 2.5 and
                // 1e16 stay doubles. Nulls and tables become Nil.
                if (number == Math.Floor(number) && Math.Abs(number) < 9e15)
                {
                    return (long)number;
                }
                return number;
            case string text:
                return text;
            default:
                return default;
        }
    }

    /// <summary>
    /// Post reports whether the "run_lua" command was accepted.
    /// </summary>
    private static bool PostLua(string chunk) => Post("run_lua " + chunk);

    private bool CallLua(string expression, Action<ModLuaLane.Reply> answered)
    {
        // Ids start at 1. The answer handler is registered before posting and removed again if the
        // post fails, so a failed post leaves no pending entry.
        var id = ++_nextLuaCall;
        _luaCalls[id] = answered;
        if (PostLua(ModLuaLane.CallChunk(id, expression)))
        {
            return true;
        }
        _luaCalls.Remove(id);
        return false;
    }

    private bool CallLuaFirst(string expression, Callable callback)
    {
        // Only the first returned value reaches the callback. A failed call or an empty result
        // passes Nil, and a freed target drops the answer.
        return CallLua(expression, reply =>
        {
            var target = callback.Target;
            if (target != null && !GodotObject.IsInstanceValid(target))
            {
                return;
            }
            callback.Call(reply.Ok && reply.Values.Length != 0 ? FromLane(reply.Values[0]) : default(Variant));
        });
    }

    private void FlushLuaValues()
    {
        if (_luaValues.Count == 0)
        {
            return;
        }
        // The true flag marks these as live changes, unlike the restatement in RestateToLua.
        PostLuaValues(_luaValues, true);
        _luaValues.Clear();
    }

    // A Lua side that says hello again gets every published text and every pool restated
    private void RestateToLua()
    {
        // Every text currently held is sent with changed set to false.
        var values = new List<(string, object, bool)>();
        foreach (var key in ModSignals.TextKeys())
        {
            values.Add((key, ModSignals.Text(key) ?? string.Empty, true));
        }
        PostLuaValues(values, false);
        foreach (var pool in _pools.Values)
        {
            // Each pool's stored chunk (Item1) is re-posted as it stands.
            PostLua(pool.Item1);
        }
    }

    // Batches values into chunks of at most 3584 bytes; a single larger value goes alone
    private static void PostLuaValues(List<(string, object, bool)> values, bool changed)
    {
        // size adds up the standalone chunk lengths of the values. For example, 2000 and 1500
        // share a batch (3500), but adding 200 would reach 3700, so the first two are posted and
        // 200 starts a new batch.
        var batch = new List<(string, object, bool)>();
        var size = 0;
        foreach (var value in values)
        {
            var length = ModLuaLane.ValuesChunk(new[] { value }, changed).Length;
            if (batch.Count != 0 && size + length > 3584)
            {
                PostLua(ModLuaLane.ValuesChunk(batch, changed));
                batch.Clear();
                size = 0;
            }
            batch.Add(value);
            size += length;
        }
        if (batch.Count != 0)
        {
            PostLua(ModLuaLane.ValuesChunk(batch, changed));
        }
    }

    public bool signal_lua(string name, string payload)
    {
        // Names must be scoped, must not use the reserved "peldelix" mod, and the payload is limited
        // to 1024 UTF-8 bytes, not 1024 characters.
        if (!ModSignals.ValidName(name)
            || ModSignals.Split(name).Item1 == "peldelix"
            || Encoding.UTF8.GetByteCount(payload ?? string.Empty) > 1024)
        {
            GD.PushWarning($"[mods] godot: signal_lua('{name}'): not a scoped name or over 1024 bytes");
            return false;
        }
        return PostLua(ModLuaLane.SignalChunk(name, payload ?? string.Empty));
    }

    public bool signal_lua(string name) => signal_lua(name, string.Empty);

    public bool call_lua(string expression, Variant callback)
    {
        // The callable is resolved before the expression is checked. A blank expression returns
        // false and posts nothing.
        var answer = ModScriptCallable.Of(callback);
        if (string.IsNullOrWhiteSpace(expression))
        {
            return false;
        }
        return CallLua(expression, reply =>
        {
            var target = answer.Target;
            if (target != null && !GodotObject.IsInstanceValid(target))
            {
                return;
            }
            // The script receives a dictionary with "ok" and every returned value converted
            // through FromLane.
            var values = new Godot.Collections.Array();
            foreach (var value in reply.Values)
            {
                values.Add(FromLane(value));
            }
            var result = new Godot.Collections.Dictionary
            {
                ["ok"] = reply.Ok,
                ["values"] = values,
            };
            answer.Call(result);
            GC.KeepAlive(result);
        });
    }

    public long ask(string what, Godot.Collections.Array args, Variant callback)
    {
        // An id of 0 means the query was not sent and no callback is stored. Otherwise the
        // ReplyKind branch calls the callback with the reply minus its id.
        var id = query(what, args);
        if (id != 0)
        {
            _askCallbacks[id] = ModScriptCallable.Of(callback);
        }
        return id;
    }
}
