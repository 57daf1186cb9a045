using System.Collections.Generic;
using Godot;

namespace Peldelix.Game;

/// <summary>
/// Debug control channel. The channel runs only while the game runs. It opens when <c>PELDELIX_DEBUG_PORT</c>
/// is set or when the config's <c>debug_channel</c> is true. It then listens on a local port and handles
/// requests on the game thread. It only binds to 127.0.0.1, because the game and the tooling run on one machine.
///
/// The listener announces itself in <see cref="HandshakePath"/>, naming its pid and the port it actually
/// bound. It removes that file at exit.
/// </summary>
public partial class GameDebugServer : Node
{
    Dictionary<string, int> _cachedProcessingCensus;
    List<SubViewport> _cachedSubViewports;
    ulong _cachedProcessingCensusUntilMs;

    const int DefaultPort = 8787;

    /// <summary>
    /// Debug listeners bind only ports from here up.
    /// </summary>
    const int FirstUnprivilegedPort = 1024;

    public static bool Wanted
    {
        get
        {
            // Any non-empty value turns the channel on, even one FirstPort rejects. Then the
            // default port is used.
            if ((System.Environment.GetEnvironmentVariable("PELDELIX_DEBUG_PORT") ?? string.Empty).Length != 0) return true;
            return ConfigWants();
        }
    }

    /// <summary>
    /// The config's <c>debug_channel</c> key: the host's own word for starting this server.
    /// </summary>
    static bool ConfigWants()
    {
        try
        {
            System.Collections.Generic.IReadOnlyDictionary<string, string> keys = Peldelix.Core.Engine_PeldelixConfig.Read(out _);
            return keys.TryGetValue("debug_channel", out string value)
                && string.Equals(value.Trim(), "true", System.StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Exception)
        {
            return false; // asking whether to write diagnostics must never become the thing that fails
        }
    }

    /// <summary>
    /// An unparsable or out-of-range value falls back to 8787.
    /// </summary>
    static int FirstPort
        => System.Int32.TryParse(System.Environment.GetEnvironmentVariable("PELDELIX_DEBUG_PORT"), out int p)
           && p >= FirstUnprivilegedPort && p < 65536 ? p : DefaultPort;

    /// <summary>
    /// One file per user, fixed, so a questioner does not need a port or a PID to find the running game.
    /// The file is written when the listener comes up and removed when it shuts down.
    /// </summary>
    public static string HandshakePath
    {
        get
        {
            string overridden = System.Environment.GetEnvironmentVariable("PELDELIX_DEBUG_HANDSHAKE");
            if (!string.IsNullOrEmpty(overridden)) return overridden;
            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".cache", "peldelix-scratch", "peldelix-debug.json");
        }
    }

    TcpServer _server;

    /// <summary>Bytes received from each client after its last newline, waiting for the rest of the line.</summary>
    readonly Dictionary<StreamPeerTcp, byte[]> _partialLines = new Dictionary<StreamPeerTcp, byte[]>();

    /// <summary>The port actually bound.</summary>
    int _port;

    static uint _pressed;
    static int _pressFrames;
    static int _keyFrames;

    /// <summary>
    /// The pad that a debug press targets. The held key also goes to this pad.
    /// </summary>
    static int _pressPad;

    static int _stickLX;
    static int _stickLY;
    static int _stickRX;
    static int _stickRY;
    static uint _trigL;
    static uint _trigR;
    static int _stickFrames;

    static List<PadFrame> _recording;
    static PadFrame[] _replay;
    static int _replayAt;

    /// <summary>
    /// Bit n of _debugPads marks pad n as connected.
    /// </summary>
    public static bool PadConnected(int pad) => (_debugPads & (1 << pad)) != 0;

    public static bool Sticks(int pad, out int lx, out int ly, out int rx, out int ry, out uint lt, out uint rt)
    {
        // Each call with the press pad consumes one frame of stick input, so querying twice per
        // game frame ends the movement twice as fast. Other pads always read centred sticks and
        // released triggers.
        bool active = pad == _pressPad && _stickFrames > 0 && --_stickFrames >= 0;
        lx = active ? _stickLX : 0;
        ly = active ? _stickLY : 0;
        rx = active ? _stickRX : 0;
        ry = active ? _stickRY : 0;
        lt = active ? _trigL : 0u;
        rt = active ? _trigR : 0u;
        return active;
    }

    public static void RecordInputFrame(uint buttons, uint lt, uint rt,
                                        int lx, int ly, int rx, int ry)
    {
        var f = _recording;
        // Recording stops growing at 4,000,000 frames. Later frames are dropped silently.
        if (f != null && f.Count < 4_000_000) f.Add(new PadFrame(buttons, lt, rt, lx, ly, rx, ry));
    }

    public static bool ReplayFrame(out PadFrame frame)
    {
        frame = default;
        var f = _replay;
        // Once the replay runs out it is cleared, so later calls return false until a new replay
        // is set.
        if (f == null || _replayAt >= f.Length) { _replay = null; return false; }
        frame = f[_replayAt++];
        return true;
    }

    public static long SimStepsSeen;
    public static long SimRebasedSteps;
    public static double SimSkippedSteps;
    public static double SimRebaseWorstSteps;

    int _lightDebug;

    static double? _lastTimeOfDay;
    (Peldelix.Host.HostBridge.TimeBaseMode, ulong, ulong, ulong)? _timeBase;
    (double, uint)? _statedClock;
    double _statedHz;
    double _statedPrevSeconds;
    uint _statedPrevTick;
    ulong _statedPrevUsec;

    double _rebasePrevSeconds;
    double _flightDue;
    string _flightLogPath;
    int _flightWritesSinceSizeCheck;
    int? _positionalFilter;
    bool _arenaPublished;

    internal const int CharacterBones = 12;

    static System.Threading.Tasks.Task<bool> s_tracySave;

    static Dictionary<string, object> DoublesReply((int count, int levelNodes, List<string> rows) d) =>
        new() { ["count"] = d.count, ["levelNodes"] = d.levelNodes, ["rows"] = d.rows };

    void RecordFlight(double delta)
    {
        // The timer resets to 1 instead of carrying over the remainder, so at most one line is
        // written per call and the cadence drifts slightly past a second.
        _flightDue -= delta;
        if (_flightDue > 0) return;
        _flightDue = 1;
        try
        {
            string path = _flightLogPath ??= ProjectSettings.GlobalizePath("user://logs/peldelix_flight.jsonl");
            // The size is checked only every 60 writes, about once a minute. A file over 2,000,000
            // bytes becomes ".1", replacing any earlier one.
            if (++_flightWritesSinceSizeCheck >= 60)
            {
                _flightWritesSinceSizeCheck = 0;
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 2_000_000L)
                    System.IO.File.Move(path, path + ".1", true);
            }
            Dictionary<string, object> entry = new Dictionary<string, object>
            {
                ["t"] = System.DateTime.UtcNow.ToString("HH:mm:ss"),
                ["up"] = (int)Uptime.Elapsed.TotalSeconds,
                ["boot"] = BootId,
                ["guest"] = HostBridgeUp()
            };
            if (Peldelix.Ui.Engine_UiSource.Current.GetInGameScreens() is { } screens)
                entry["screen"] = screens.Current.ToString();
            List<string> threads = new List<string>();
            // Each guest thread is logged as tid:R1:Lr, with the registers in 8-digit hex.
            foreach (Peldelix.Host.HostBridge.GuestThreadInfo thread in Peldelix.Host.HostBridge.GetGuestThreads())
                if (thread.IsGuestThread) threads.Add($"{thread.Tid}:{thread.R1:X8}:{thread.Lr:X8}");
            if (threads.Count > 0) entry["threads"] = threads;
            System.IO.File.AppendAllText(path, Peldelix.Core.Engine_Json.Serialize(entry) + "\n");
        }
        catch (System.Exception) { }
    }

    void SetTestLights(int want)
    {
        // Walking backwards lets RemoveAt drop the surplus lights without shifting the ones still
        // to visit.
        for (int i = _testLights.Count - 1; i >= want; i--)
        {
            if (IsInstanceValid(_testLights[i])) _testLights[i].QueueFree();
            _testLights.RemoveAt(i);
        }
        if (want == 0 || _testLights.Count >= want) return;
        Camera3D camera = GetViewport()?.GetCamera3D();
        // Lights go beside the camera under its Node3D parent, or under the camera itself when
        // there is none.
        Node3D parent = camera?.GetParent() as Node3D ?? camera;
        if (camera == null || parent == null) return;
        Vector3 origin = camera.GlobalPosition;
        for (int i = _testLights.Count; i < want; i++)
        {
            // Rotating by 2.399963 rad spreads successive lights around the camera without lining
            // them up. For example, i = 8 gives angle 19.2 rad, radius 3 + 1 × 1.5 = 4.5 and
            // height 1.5 + 2 × 0.75 = 3.0.
            float angle = i * 2.399963f;
            float radius = 3f + i % 7 * 1.5f;
            OmniLight3D light = new OmniLight3D { Name = $"TestLight{i}", OmniRange = 9f };
            parent.AddChild(light);
            light.GlobalPosition = origin + new Vector3(Mathf.Cos(angle) * radius, 1.5f + i % 3 * 0.75f, Mathf.Sin(angle) * radius);
            _testLights.Add(light);
        }
    }

    public static uint Buttons(int pad)
    {
        // Like the sticks, each call for the press pad uses up one frame of the injected press.
        // Other pads always see no buttons.
        if (pad != _pressPad || _pressFrames <= 0) return 0;
        _pressFrames--;
        return _pressed;
    }

    static void ReleaseHeldKey()
    {
        // Runs once per process frame, so the key stays down for _keyFrames frames. Then a
        // matching key-up is sent with both keycodes, so handlers of either kind see the release.
        if (_heldKey == 0 || --_keyFrames > 0) return;
        Godot.Input.ParseInputEvent(new InputEventKey { Keycode = _heldKey, PhysicalKeycode = _heldKey, Pressed = false });
        _heldKey = 0;
    }

    public override void _Ready()
    {
        if (!Wanted) return;
        _server = new TcpServer();
        // The port is ours alone. If something else already holds it, try a small range of ports instead
        // of giving up.
        int first = FirstPort;
        // Up to 16 ports are tried, first through first + 15.
        for (int candidate = first; candidate < first + 16; candidate++)
        {
            if (_server.Listen((ushort)candidate, "127.0.0.1") != Error.Ok) continue;
            _port = candidate;
            break;
        }
        // _port stays 0 only when no candidate bound, since FirstPort is never below 1024.
        if (_port == 0)
        {
            _server = null;
            GD.Print("[debug-server] no free port in "
                     + $"{first}..{first + 15} — no debug channel "
                     + "this run (is an older instance still running?)");
            return;
        }
        if (_port != first)
            GD.Print($"[debug-server] port {first} was taken — using {_port}. "
                     + "Something else is holding it; if that is an older game, it is still answering questions.");
        Publish();
        GD.Print($"[debug-server] listening on 127.0.0.1:{_port} (pid {OS.GetProcessId()}, "
                 + $"boot {BootId}) — handshake at {HandshakePath}");
    }

    void Publish()
    {
        try
        {
            Dictionary<string, object> handshake = new System.Collections.Generic.Dictionary<string, object>
            {
                ["pid"] = OS.GetProcessId(), ["port"] = _port,
                ["boot"] = BootId, ["started"] = _started
            };
            // The arena is often created on the guest's first allocation, after this hook has run. So
            // publishing is repeated until the arena fields are in.
            var arena = Peldelix.Host.HostBridge.GetGuestArenaInfo();
            if (arena is (string path, ulong membase)) { handshake["arena"] = path; handshake["membase"] = membase; _arenaPublished = true; }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(HandshakePath));
            System.IO.File.WriteAllText(HandshakePath, Peldelix.Core.Engine_Json.Serialize(handshake));
        }
        catch (System.Exception e)
        {
            GD.Print("[debug-server] could not write " + HandshakePath + ": " + e.Message);
        }
    }

    public override void _ExitTree()
    {
        foreach (StreamPeerTcp c in _clients) c.DisconnectFromHost();
        _clients.Clear();
        _partialLines.Clear();
        _server?.Stop();
        _server = null;
        // Only our own handshake: a later run may already own the file.
        try
        {
            string current = System.IO.File.Exists(HandshakePath) ? System.IO.File.ReadAllText(HandshakePath) : "";
            // The file is deleted only if it names this run's boot id. A newer instance that has
            // since rewritten it keeps its handshake.
            if (current.Contains(BootId, System.StringComparison.Ordinal)) System.IO.File.Delete(HandshakePath);
        }
        catch (System.Exception) { }
    }

    static Dictionary<string, object> HandheldRumble()
    {
        var (running, amplitude) = GameInput.HandheldRumbleReadout();
        return new Dictionary<string, object> { ["running"] = running, ["amplitude"] = amplitude };
    }

    public override void _Process(double delta)
    {
        using Peldelix.Core.Engine_FramePhases.Scope _phase = Peldelix.Core.Engine_FramePhases.Measure("gamedebugserver");
        SampleSimRebase();
        ProcessBody(delta);
        if (ShaderCeiling.IsActive) ShaderCeiling.Tick(GetTree().Root);
    }

    void ProcessBody(double delta)
    {
        // This runs before the server check, so a held key is released even when no channel is
        // open.
        ReleaseHeldKey();
        if (_server == null) return;

        while (_server.IsConnectionAvailable()) _clients.Add(_server.TakeConnection());
        // This repeats every frame until the arena fields are written. After that the handshake is
        // left alone.
        if (!_arenaPublished) Publish();
        RecordFlight(delta);
        ServeWaits();
        // Walking backwards keeps indices valid when a disconnected client is removed.
        for (int i = _clients.Count - 1; i >= 0; i--)
        {
            StreamPeerTcp client = _clients[i];
            client.Poll();
            if (client.GetStatus() != StreamPeerSocket.Status.Connected)
            {
                _clients.RemoveAt(i);
                _partialLines.Remove(client);
                continue;
            }
            int available = client.GetAvailableBytes();
            if (available <= 0) continue;
            // GetData returns [error, bytes], so index 1 is the payload. One read can hold several
            // newline-separated requests, and a trailing partial line waits for the next read.
            byte[] data = client.GetData(available)[1].AsByteArray();
            if (_partialLines.TryGetValue(client, out byte[] held))
            {
                byte[] joined = new byte[held.Length + data.Length];
                held.CopyTo(joined, 0);
                data.CopyTo(joined, held.Length);
                data = joined;
            }
            int end = System.Array.LastIndexOf(data, (byte)'\n');
            // A trailing request without its newline is still answered now when it is whole JSON;
            // only a cut one waits.
            if (end < data.Length - 1 && !IsWholeJson(data[(end + 1)..])) _partialLines[client] = data[(end + 1)..];
            else { _partialLines.Remove(client); end = data.Length; }
            if (end < 0) continue;
            string text = System.Text.Encoding.UTF8.GetString(data, 0, end);
            foreach (string line in text.Split('\n'))
            {
                string request = line.Trim();
                if (request.Length == 0) continue;
                // Counted per line, not per connection, because one connection carries many commands.
                Peldelix.AndroidRuntime.AndroidDebugIdleQuit.Heard();
                Respond(client, request);
            }
        }
    }

    static bool IsWholeJson(byte[] bytes)
    {
        try { using var document = System.Text.Json.JsonDocument.Parse(bytes); return true; }
        catch (System.Text.Json.JsonException) { return false; }
    }

    void Respond(StreamPeerTcp client, string request)
    {
        string wire;
        try
        {
            var reply = Answer(client, request);
            // A deferred reply writes nothing now. Every other request, even one that throws, gets
            // exactly one newline-terminated JSON line.
            if (ReferenceEquals(reply, Deferred)) return; // answered later
            wire = Peldelix.Core.Engine_Json.Serialize(reply, ReplyOptions);
        }
        catch (System.Exception e)
        {
            // A failing request becomes {"ok": false, "error": ...} instead of ending the loop.
            wire = Peldelix.Core.Engine_Json.Serialize(new Dictionary<string, object>
                { ["ok"] = false, ["error"] = e.Message });
        }
        client.PutData(System.Text.Encoding.UTF8.GetBytes(wire + "\n"));
    }
}
