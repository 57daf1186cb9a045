/*
 * Relays the native mod host's events to Godot and answers its cancellable-event ("verdict")
 * callbacks. The constructor builds per-kind lookup tables from the ModApi.Events catalogue.
 * _Ready pushes the verdict mask and sends seed queries for player slots 1 and 2. _ExitTree clears
 * the stores and resets the native masks. Verdict subscribers registered through on_verdict are
 * kept in the static Verdicts table under VerdictLock, and PushVerdictMask turns that table into
 * the native mask. OnVerdict runs on the lane thread: it parses the field string, consults the
 * save gate, calls each subscriber, and writes back a comma-separated reply of cancel=1 and
 * changed writable numeric fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Godot;
using Peldelix.Host;
using GArray = Godot.Collections.Array;

namespace Peldelix.Mods;

/// <summary>
/// The Godot side of the mod host: relays the native side's mod events to
/// signals and answers its verdict (cancel/edit) callbacks.
/// </summary>
[GlobalClass]
public partial class PeldelixHost : Node
{
    public const string SingletonName = "PeldelixHost";

    public const int LuaReadyKind = 3;
    public const string ModEventSignal = "mod_event";
    private const int CutsceneKind = 100, CameraChangedKind = 112, PausedKind = 98,
        LevelUnloadingKind = 25, TickKind = 0, EntityRemovedKind = 40;

    private readonly ModEntityStore<Variant> _entityStore = new();
    private long _nextLuaCall;
    private bool _luaWatchesValues;
    private bool _splitScreen;

    /// <summary>Kind of the host's own answers to a mod's question.</summary>
    public const int ReplyKind = 1000;
    public const int ValueKind = 1010;

    public Node ScriptsRoot { get; set; }

    private readonly ModClock<Callable> _clock = new();
    /// <summary>ask id -> the Callable awaiting its reply.</summary>
    private readonly Dictionary<long, Callable> _askCallbacks = new();

    public const int CommandLimit = 4096;
    private long _nextQueryId;
    private readonly Dictionary<long, Action<ModLuaLane.Reply>> _luaCalls = new();
    private readonly List<(string pool, object value, bool plain)> _luaValues = new();
    private readonly Dictionary<(int kind, string key), (string pool, string stat)> _pools = new();

    /// <summary>
    /// These three tables are indexed by event kind and sized to the catalogue's count, so every
    /// catalogue kind must be below ModApi.Events.Count or the constructor's writes throw.
    /// </summary>
    private readonly StringName[] _signalByKind;
    private readonly StringName[] _nameByKind;
    private readonly Variant[] _eventNames;
    private ModEventMask _mask;
    private bool _maskSent;
    private long _localHero;
    private int _coopMode;
    private long _coopStateQuery;
    private int _coopStateWait;
    private const int CoopStateRetryFrames = 120;

    public PeldelixHost()
    {
        _signalByKind = new StringName[ModApi.Events.Count];
        _nameByKind = new StringName[ModApi.Events.Count];
        _eventNames = new Variant[ModApi.Events.Count];
        foreach (var ev in ModApi.Events)
        {
            _nameByKind[ev.Kind] = new StringName(ev.LuaName);
            // A kind with no matching declared signal keeps a null entry here, so it has no
            // dedicated signal to emit.
            if (HasSignal(ev.LuaName))
                _signalByKind[ev.Kind] = _nameByKind[ev.Kind];
            else
                GD.PushError($"[mods] godot: PeldelixHost declares no signal '{ev.LuaName}' (kind {ev.Kind}); "
                    + "it reaches scripts through mod_event only");
        }
    }

    public override void _Ready()
    {
        // Pushing the mask first installs the native verdict handler before any seed query is
        // sent, because the start_game kind is always part of the mask.
        PushVerdictMask();
        // Seed each player's hero, cutscene and camera state through the lane.
        for (var slot = 1; slot <= 2; slot++)
        {
            // A returned id of zero is not recorded, so no reply for that slot is mapped back to
            // it.
            var id = query("hero", new GArray { slot });
            if (id != 0) _heroSeedQueries[id] = slot;
            var cs = query("in_cutscene", new GArray { slot });
            if (cs != 0) _cutsceneSeedQueries[cs] = slot;
            var cm = query("camera_mode", new GArray { slot });
            if (cm != 0) _cameraSeedQueries[cm] = slot;
        }
    }
    private readonly Dictionary<long, int> _cameraMode = new();
    private readonly Dictionary<long, long> _cameraSeedQueries = new();

    private readonly ModPlayState _play = new();
    private readonly ModCutscene _cutscene = new();
    private readonly Dictionary<long, long> _cutsceneSeedQueries = new();
    private readonly Dictionary<long, long> _hero = new();

    private int _menuPlayer = 1;

    private readonly List<(int kind, string payload)> _drained = new();
    private readonly List<KeyValuePair<string, object>> _plain = new();
    private readonly Variant[] _emitOne = new Variant[1];
    private readonly Variant[] _emitTwo = new Variant[2];

    public string[] EnabledMods { get; set; } = Array.Empty<string>();

    /// <summary>Query id of a player's hero seed -> that player's slot.</summary>
    private readonly Dictionary<long, long> _heroSeedQueries = new();

    private long _nextBoxId = 8388607L;

    public override void _ExitTree()
    {
        // Verdicts are static, so this drops every subscriber process-wide, not just those of this
        // node.
        ClearVerdicts();
        ModHostQueries.Clear();
        _clock.Clear();
        _entityStore.Clear();
        _askCallbacks.Clear();
        _luaCalls.Clear();
        Peldelix.Fx.Engine_FxPlayer.StopAll();
        Peldelix.Lighting.Engine_ModLights.Clear();
        // The event mask is reset only if this node sent one, and the flag is cleared so a second
        // exit does not send it again.
        if (_maskSent)
        {
            var none = default(ModEventMask);
            HostBridge.SetModEventMask(in none);
            _maskSent = false;
        }
    }

    // --- verdicts ---
    //
    // The native side calls one process-wide callback on the lane thread for a
    // cancellable event. Every subscriber runs; their "cancel" answers are ORed,
    // and writable fields a handler changed are sent back as name=value pairs.


    [System.ThreadStatic] private static bool _inVerdict;

    /// <summary>
    /// A verdict subscriber, on the lane thread. <paramref name="eventName"/>
    /// is the catalogue's lua name; the callable takes the packet's Dictionary
    /// and returns true to cancel.
    /// </summary>
    public bool on_verdict(string eventName, Callable handler)
    {
        // An unknown event name logs a warning and returns false, and nothing is registered.
        var e = ModApi.Find(eventName);
        if (e == null)
        {
            GD.PushWarning("[mods] godot: on_verdict: no event '" + eventName + "'");
            return false;
        }
        lock (VerdictLock)
        {
            // Duplicates are not filtered, so adding the same handler twice makes it run twice per
            // verdict.
            if (!Verdicts.TryGetValue(e.Kind, out var list)) Verdicts[e.Kind] = list = new List<Callable>();
            list.Add(handler);
        }
        // The mask is pushed after the lock is released; PushVerdictMask takes VerdictLock itself.
        PushVerdictMask();
        return true;
    }

    public void remove_verdict(string eventName, Callable handler)
    {
        var e = ModApi.Find(eventName);
        if (e == null) return;
        lock (VerdictLock)
        {
            if (Verdicts.TryGetValue(e.Kind, out var list))
                list.RemoveAll(c => c.Equals(handler));
        }
        PushVerdictMask();
    }

    private static bool _verdictInstalled;

    private static void PushVerdictMask()
    {
        var mask = new ModEventMask();
        lock (VerdictLock)
            foreach (var (kind, list) in Verdicts)
                if (list.Count > 0) mask = mask.With(kind);
        mask = mask.With(ModSaveGate.StartGameKind); // start_game: always asked for, the save snapshots need it
        // The handler is installed before a non-zero mask is sent and removed only after a zero
        // mask is sent, so the native side never has kinds enabled without a callback.
        if (!mask.IsZero && !_verdictInstalled)
        {
            HostBridge.SetModVerdictHandler(VerdictCallback);
            _verdictInstalled = true;
        }
        HostBridge.SetModVerdictMask(in mask);
        if (mask.IsZero && _verdictInstalled)
        {
            HostBridge.SetModVerdictHandler(null);
            _verdictInstalled = false;
        }
    }

    private static void ClearVerdicts()
    {
        lock (VerdictLock) Verdicts.Clear();
        PushVerdictMask();
    }

    /// <summary>
    /// Answers the one process-wide verdict callback. Runs every subscriber
    /// and ORs their "cancel" answers with the save gate's; writes the reply
    /// into <paramref name="output"/> and returns its length.
    /// </summary>
    private static int OnVerdict(
        int kind, nint fields, nuint length, nint output, nuint capacity)
    {
        try
        {
            Callable[] subs;
            lock (VerdictLock)
                subs = Verdicts.TryGetValue(kind, out var list) ? list.ToArray() : Array.Empty<Callable>();
            // The fields arrive as a UTF-8 buffer of exactly length bytes.
            var fieldStr = Marshal.PtrToStringUTF8(fields, (int)length) ?? string.Empty;
            var plain = ParseFieldsPlain(fieldStr);
            // These are the original values, used later to detect which fields a handler changed.
            var was = new Dictionary<string, object>();
            foreach (var (fn, fv) in plain) was[fn] = fv;
            SnapshotsOnStartGame(kind, plain);
            var cancel = ModSaveGate.Verdict(kind, plain);
            // With no subscribers, the only possible reply is the save gate's cancel. A zero
            // length means "no reply".
            if (subs.Length == 0)
            {
                if (!cancel) return 0;
                var cancelReply = Encoding.UTF8.GetBytes("cancel=1");
                // The reply is cut to the buffer's capacity; with capacity 4, only "canc" would be
                // copied.
                var cancelCount = Math.Min(cancelReply.Length, (int)capacity);
                Marshal.Copy(cancelReply, 0, output, cancelCount);
                return cancelCount;
            }
            var packet = ParseFields(fieldStr);
            _inVerdict = true;
            try
            {
                foreach (var s in subs)
                {
                    var inst = s.Target;
                    // Callables bound to a freed Godot object are skipped; callables with no
                    // target are still called.
                    if (inst != null && !GodotObject.IsInstanceValid(inst)) continue;
                    var result = s.Call(packet);
                    // Only a Bool true return cancels; any other return type or value is ignored.
                    if (result.VariantType == Godot.Variant.Type.Bool && result.AsBool())
                        cancel = true;
                }
            }
            finally
            {
                _inVerdict = false;
            }
            GC.KeepAlive(packet);
            // A handler can also cancel by setting the packet's "cancel" entry to true instead of
            // returning it.
            if (packet.TryGetValue("cancel", out var cv)
                && cv.VariantType == Godot.Variant.Type.Bool && cv.AsBool())
                cancel = true;
            // Writable numeric fields a handler changed go back as name=value.
            var edits = new System.Text.StringBuilder();
            if (cancel) edits.Append("cancel=1");
            // The kind is range-checked before the catalogue is indexed; out-of-range kinds can
            // still reply with cancel.
            if (kind >= 0 && kind < ModApi.Events.Count)
                foreach (var f in ModApi.Events[kind].Fields.Where(f => f.Writable && f.Name != "cancel"))
                {
                    if (!packet.TryGetValue(f.Name, out var v)) continue;
                    // Only Bool, Int and Float values can be sent back, with Bool encoded as 1 or
                    // 0; other types are skipped.
                    double? now = v.VariantType switch
                    {
                        Godot.Variant.Type.Bool => v.AsBool() ? 1.0 : 0.0,
                        Godot.Variant.Type.Int => v.AsInt64(),
                        Godot.Variant.Type.Float => v.AsDouble(),
                        _ => null
                    };
                    if (now == null) continue;
                    // A field missing from the original, or of a non-numeric type, compares as
                    // NaN. Since NaN never equals any value, such a field is always sent.
                    double original = was.TryGetValue(f.Name, out var w)
                        ? w switch
                        {
                            bool b => b ? 1.0 : 0.0,
                            long l => l,
                            double d => d,
                            _ => double.NaN
                        }
                        : double.NaN;
                    // For example, original damage=10 changed by a handler to 12.5, with a cancel,
                    // gives "cancel=1,damage=12.5". "R" with the invariant culture keeps a dot
                    // decimal separator and a value that parses back exactly.
                    if (now.Value != original) edits.Append(edits.Length > 0 ? "," : "").Append(f.Name).Append('=').Append(now.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                }
            // No cancel and no changed fields produce a zero-length reply.
            if (edits.Length == 0) return 0;
            var bytes = Encoding.UTF8.GetBytes(edits.ToString());
            var count = Math.Min(bytes.Length, (int)capacity);
            Marshal.Copy(bytes, 0, output, count);
            return count;
        }
        catch (Exception e)
        {
            // A failure is logged and answered with length 0, which means neither cancel nor edits
            // for that event.
            GD.PushError("[mods] godot: verdict handler failed: " + e.Message);
            return 0;
        }
    }

    private const int LevelLoadedKind = 24;

    /// <summary>
    /// This is 180000 milliseconds, that is 180 seconds.
    /// </summary>
    private const ulong StagedTimeoutMs = 180000UL;
    private static string _staged;
    private static ulong _stagedAt;

    /// <summary>
    /// One builder per thread, so lane-thread and main-thread query text never share a buffer.
    /// </summary>
    [System.ThreadStatic] private static StringBuilder _queryLine;
}
