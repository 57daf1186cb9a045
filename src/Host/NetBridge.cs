using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldelix.Host;

/// <summary>
/// Access to the signed-in identity, the friend list, sessions and the overlay's
/// network topology, plus the few commands the launcher sends through the bridge.
///
/// Replies cross as UTF-8 text, tab-separated fields and newline-separated records,
/// written into byte buffers.
/// </summary>
public static class NetBridge
{
    private const string Library = "peldelix_hostbridge";

    /// <summary>One tab/newline-separated reply behind a single read.</summary>
    private delegate uint Reader(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetIdentity(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetFriends(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetNetwork(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern int PeldelixNetSetPlayerStatus(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string status);

    [DllImport(Library)]
    private static extern int PeldelixNetSendPlayerSignal(int id);

    [DllImport(Library)]
    private static extern uint PeldelixNetRequests(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetDeclined(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetNotices(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetDelivered(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetInvites(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetSessionResults(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern int PeldelixNetSessionSearch();

    [DllImport(Library)]
    private static extern uint PeldelixNetHostState(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern int PeldelixNetSetJoinable(int on);

    [DllImport(Library)]
    private static extern uint PeldelixNetPeerName(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string peerId, byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetPartnerName(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetPreviewCode(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string code, byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern int PeldelixNetAddFriendByCode(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string code,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string note);

    [DllImport(Library)]
    private static extern int PeldelixNetPeerAction(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string peerId, int action);

    [DllImport(Library)]
    private static extern uint PeldelixNetOwnSession(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern int PeldelixNetJoinSession(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string peerId, uint titleId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sessionId);

    [DllImport(Library)]
    private static extern void PeldelixNetDiscordActivity(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string details,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string state, int joinable);

    [DllImport(Library)]
    private static extern void PeldelixNetDiscordEnabled(int enabled);

    [DllImport(Library)]
    private static extern uint PeldelixNetGamerCard(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern uint PeldelixNetJoinRequests(byte[] outText, uint capacity);

    [DllImport(Library)]
    private static extern int PeldelixNetJoinRequestReply(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userId, int accept);

    /// <summary>Set the free-text status line shown to partners.</summary>
    public static bool SetPlayerStatus(string status)
    {
        // A missing library or a library without this export is reported as false, so the launcher
        // keeps running without the bridge.
        try { return PeldelixNetSetPlayerStatus(status) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Send an on-screen gesture.</summary>
    public static bool SendPlayerSignal(int id)
    {
        try { return PeldelixNetSendPlayerSignal(id) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Whether hosting is enabled and whether it is joinable; null when the
    /// bridge reported no state.</summary>
    public static (bool Enabled, bool Joinable)? HostState()
    {
        // Only the first well-formed record counts.
        foreach (var f in Records(PeldelixNetHostState, 2))
            return (f[0] == "1", f[1] == "1");

        return null;
    }

    /// <summary>Open or close direct joins.</summary>
    public static bool SetJoinable(bool on)
    {
        try { return PeldelixNetSetJoinable(on ? 1 : 0) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Whether the network node is up: the bridge answers with a signed-in identity.</summary>
    public static bool Available => Self() is not null;

    /// <summary>The signed-in identity, or null while sign-in is still pending.</summary>
    public static Identity? Self()
    {
        // Only the first well-formed record counts, and an empty reply means sign-in is still
        // pending.
        foreach (var f in Records(PeldelixNetIdentity, 3))
            return new Identity(f[0], f[1], f[2]);

        return null;
    }

    /// <summary>Accounts that can be invited into the network, with live presence.</summary>
    public static List<Friend> Friends()
    {
        lock (ReadLock)
        {
            var count = Read(PeldelixNetFriends);
            // A missing library keeps the last list instead of clearing it, while an empty or
            // oversized reply rebuilds an empty list.
            if (count < 0)
                return _friends;

            // Presence is polled much faster than it changes, and this cache skips the
            // per-poll list rebuild when the reply bytes did not change.
            if (count == _friendsBytes.Length && _readBuffer.AsSpan(0, count).SequenceEqual(_friendsBytes))
                return _friends;

            // The buffer is reused by every read, so the comparison needs its own copy of these
            // bytes.
            _friendsBytes = _readBuffer.AsSpan(0, count).ToArray();

            var list = new List<Friend>();
            foreach (var f in Split(count, 10))
                list.Add(new Friend(
                    f[0], f[1], f[2] == "1", Num(f[3]), f[4], f[5] == "1", f[6],
                    (int)Num(f[7]), f[8], Num(f[9])));
            // Every caller gets this same instance until the reply changes, so modifying the
            // returned list also changes the cache.
            _friends = list;
            return list;
        }
    }

    /// <summary>This endpoint's view of the network it has joined: its own entry, the
    /// shard members, and the link state it is holding with each peer.</summary>
    /// <remarks>Null until the reply carries a "self" record.</remarks>
    public static NetworkView? Network()
    {
        string text;
        lock (ReadLock)
        {
            var count = Read(PeldelixNetNetwork);
            if (count <= 0)
                return null;
            // Only the decode needs the lock, and the string is parsed after the buffer is
            // released.
            text = Encoding.UTF8.GetString(_readBuffer, 0, count);
        }

        NetworkSelf? self = null;
        var shard = new List<ShardMember>();
        var links = new List<Link>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = line.Split('\t');
            // Unknown tags and records with the wrong field count are ignored, and a later "self"
            // record replaces an earlier one.
            switch (p[0])
            {
                case "self" when p.Length == 5:
                    self = new NetworkSelf(p[1], p[2], Num(p[3]), Num(p[4]));
                    break;
                case "shard" when p.Length == 7:
                    shard.Add(new ShardMember(p[1], p[2], p[3] == "1", (int)Num(p[4]), p[5] == "1", p[6]));
                    break;
                case "link" when p.Length == 10:
                    links.Add(new Link(p[1], p[2], Num(p[3]), (int)Num(p[4]),
                        p[5] == "1", p[6] == "1", p[7] == "1", p[8] == "1", Num(p[9])));
                    break;
            }
        }

        // Shard and link records are dropped when no "self" record arrived.
        return self is { } identity ? new NetworkView(identity, shard, links) : null;
    }

    /// <summary>Incoming friend requests awaiting the host's decision.</summary>
    public static List<Request> Requests()
    {
        var list = new List<Request>();
        foreach (var f in Records(PeldelixNetRequests, 3))
            list.Add(new Request(f[0], f[1], f[2]));
        return list;
    }

    /// <summary>Peers whose request was delivered, so the pending list can clear.</summary>
    public static List<string> Delivered()
    {
        var list = new List<string>();
        foreach (var f in Records(PeldelixNetDelivered, 1))
            list.Add(f[0]);
        return list;
    }

    /// <summary>Things the endpoint asked the host to say.</summary>
    public static List<Notice> Notices()
    {
        var list = new List<Notice>();
        foreach (var f in Records(PeldelixNetNotices, 3))
            list.Add(new Notice(int.TryParse(f[0], out var kind) ? kind : 0, f[1], f[2]));
        return list;
    }

    /// <summary>Peers whose request was declined.</summary>
    public static List<string> Declined()
    {
        var list = new List<string>();
        foreach (var f in Records(PeldelixNetDeclined, 1))
            list.Add(f[0]);
        return list;
    }

    /// <summary>Session invites received from friends.</summary>
    public static List<Invite> Invites()
    {
        var list = new List<Invite>();
        foreach (var f in Records(PeldelixNetInvites, 3))
            list.Add(new Invite(f[0], Num(f[1]), f[2]));
        return list;
    }

    /// <summary>Joinable sessions found by the last <see cref="SearchSessions"/>.</summary>
    public static List<Session> TakeSessions()
    {
        var list = new List<Session>();
        foreach (var f in Records(PeldelixNetSessionResults, 5))
            list.Add(new Session(f[0], f[1], (int)Num(f[2]), (int)Num(f[3]), f[4] == "1"));
        return list;
    }

    /// <summary>Begin a lobby search; results arrive through <see cref="TakeSessions"/>.</summary>
    public static bool SearchSessions()
    {
        // True only means the search started; results arrive through TakeSessions.
        return Call(PeldelixNetSessionSearch);
    }

    /// <summary>What a friend code names, or null while it cannot be read.</summary>
    public static (string PeerId, string DisplayName)? PreviewCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        // This uses its own buffer rather than the shared one, so no lock is needed; a reply over
        // 1024 bytes is treated as unreadable.
        var buffer = new byte[1024];
        uint count;
        try { count = PeldelixNetPreviewCode(code, buffer, (uint)buffer.Length); }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }

        if (count == 0 || count > buffer.Length) return null;

        // The trailing newline is removed first so the second field does not end with it; anything
        // but exactly two fields reads as null.
        var fields = Encoding.UTF8.GetString(buffer, 0, (int)count).TrimEnd('\n').Split('\t');
        return fields.Length == 2 ? (fields[0], fields[1]) : null;
    }

    /// <summary>A peer's remembered name, or null while nothing has surfaced it.</summary>
    public static string? PeerName(string peerId)
    {
        return string.IsNullOrEmpty(peerId)
            ? null
            : ReadName(buffer => PeldelixNetPeerName(peerId, buffer, (uint)buffer.Length));
    }

    /// <summary>The remembered name of the partner peer.</summary>
    public static string? PartnerName()
    {
        return ReadName(buffer => PeldelixNetPartnerName(buffer, (uint)buffer.Length));
    }

    private static string? ReadName(Func<byte[], uint> read)
    {
        // Names needing more than 256 bytes come back as null, as does a reply holding only a
        // newline.
        var buffer = new byte[256];
        uint count;
        try { count = read(buffer); }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }

        if (count == 0 || count > buffer.Length) return null;
        var name = Encoding.UTF8.GetString(buffer, 0, (int)count).TrimEnd('\n');
        return name.Length > 0 ? name : null;
    }

    /// <summary>Send a friend request to whoever holds a shared code.</summary>
    public static int AddFriendByCodeResult(string code, string note)
    {
        try
        {
            // Null strings are sent as empty, so the native side always receives a string pointer.
            return PeldelixNetAddFriendByCode(
                code ?? string.Empty, note ?? string.Empty);
        }
        catch (DllNotFoundException)
        {
            // A missing library or export returns 0, the same value AddFriendByCode treats as
            // failure.
            return 0;
        }
        catch (EntryPointNotFoundException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Collapses the bridge's result code to success or failure, where any nonzero value counts as
    /// success.
    /// </summary>
    public static bool AddFriendByCode(string code, string note)
    {
        return AddFriendByCodeResult(code, note) != 0;
    }

    /// <summary>The session the local title is hosting, or null without one.</summary>
    public static string? OwnSessionId()
    {
        // Session ids needing more than 64 bytes come back as null; unlike the other readers, no
        // trailing newline is trimmed here.
        var buffer = new byte[64];
        uint count;
        try { count = PeldelixNetOwnSession(buffer, (uint)buffer.Length); }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }

        return count == 0 || count > buffer.Length
            ? null
            : Encoding.UTF8.GetString(buffer, 0, (int)count);
    }

    /// <summary>The latest gamer card: request id, identity, and the relationship
    /// flags already computed by the bridge. Null when there is none.</summary>
    public static GamerCard? LatestGamerCard()
    {
        foreach (var f in Records(PeldelixNetGamerCard, 5))
        {
            // Bit 1 is friend, bit 2 hosting, bit 4 partner; flags "5" yields Friend and Partner
            // but not Hosting.
            var flags = Num(f[3]);
            return new GamerCard(Num(f[0]), f[1], f[2],
                (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, f[4]);
        }

        return null;
    }

    /// <summary>Set the Discord Rich Presence activity; a null joinable is passed as unset.</summary>
    public static void DiscordActivity(string? details, string? state, bool? joinable)
    {
        try
        {
            // Null joinable is sent as -1, so the bridge receives three states: -1 unset, 0
            // closed, 1 open.
            PeldelixNetDiscordActivity(
                details ?? string.Empty,
                state ?? string.Empty,
                joinable is null ? -1 : joinable.Value ? 1 : 0);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Turn Discord Rich Presence on or off.</summary>
    public static void DiscordEnabled(bool enabled)
    {
        try { PeldelixNetDiscordEnabled(enabled ? 1 : 0); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Join a peer's session for the given title.</summary>
    public static bool JoinSession(string peerId, uint titleId, string sessionId)
    {
        try
        {
            return PeldelixNetJoinSession(
                peerId ?? string.Empty,
                titleId,
                sessionId ?? string.Empty) != 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Inbound requests to join the local session.</summary>
    public static List<JoinRequest> JoinRequests()
    {
        var list = new List<JoinRequest>();
        foreach (var f in Records(PeldelixNetJoinRequests, 2))
            list.Add(new JoinRequest(f[0], f[1]));
        return list;
    }

    /// <summary>Accept or refuse one join request. False for an empty user id or when
    /// the bridge did not apply the reply.</summary>
    public static bool JoinRequestReply(string userId, bool accept)
    {
        // An empty user id never reaches the bridge.
        if (string.IsNullOrEmpty(userId))
            return false;

        try { return PeldelixNetJoinRequestReply(userId, accept ? 1 : 0) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>One account relationship action, answered through the bridge.</summary>
    /// <remarks>False means the action did not happen.</remarks>
    public enum Act
    {
        AcceptRequest,
        DismissRequest,
        RemoveFriend,
        AcceptInvite,
        DeclineInvite,
        Invite,
        Join,
    }

    public static bool PeerAction(string peerId, Act act)
    {
        // A null peer id is sent as empty rather than as a null pointer.
        try { return PeldelixNetPeerAction(peerId ?? string.Empty, (int)act) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>A gamer card, with its flags decided already by the bridge.</summary>
    /// <remarks>PeerId is empty for a profile with no Peldelix account behind it.</remarks>
    public readonly record struct GamerCard(
        uint Request,
        string PeerId,
        string Name,
        bool Friend,
        bool Hosting,
        bool Partner,
        string Xuid = "")
    {
        /// <summary>Whether this card names a Peldelix account.</summary>
        public bool Known => PeerId.Length > 0;
    }

    /// <summary>The signed-in identity this endpoint announces to peers.</summary>
    public readonly record struct Identity(string DisplayName, string PeerId, string FriendCode);

    /// <summary>
    /// One friend: the peer, its presence, and the session it is in.
    /// </summary>
    public readonly record struct Friend(
        string PeerId,
        string DisplayName,
        bool Online,
        uint TitleId,
        string TitleName,
        bool HasSession,
        string SessionId,
        int PresenceState,
        string Status = "",
        uint Signal = 0)
    {
        /// <summary>True when the peer is online and in a session.</summary>
        public bool Joinable => Online && HasSession;
    }

    /// <summary>A friend request, and who it is from.</summary>
    public readonly record struct Request(string PeerId, string DisplayName, string Note);

    /// <summary>A session invite a friend sent.</summary>
    public readonly record struct Invite(string PeerId, uint TitleId, string SessionId);

    /// <summary>A session found by a lobby search.</summary>
    public readonly record struct Session(
        string HostPeerId,
        string SessionId,
        int SlotsTotal,
        int SlotsOpen,
        bool RequiresInvite);

    /// <summary>What the running game reports about its own place in the network.</summary>
    public readonly record struct NetworkSelf(string PeerId, string ShardId, uint VirtualIp, uint TitleId);

    /// <summary>One member of this endpoint's shard.</summary>
    public readonly record struct ShardMember(
        string PeerId,
        string Name,
        bool IsFriend,
        int State,
        bool HasSession,
        string SessionId);

    /// <summary>The path the overlay is currently holding with one peer.</summary>
    public readonly record struct Link(
        string PeerId,
        string Name,
        uint VirtualIp,
        int Status,
        bool Degraded,
        bool ControlLinked,
        bool IsFriend,
        bool IsRelay,
        uint RttMs);

    /// <summary>Everything the overlay knows about the network it has joined.</summary>
    public sealed record NetworkView(
        NetworkSelf Self,
        List<ShardMember> Shard,
        List<Link> Links);

    /// <summary>A message the endpoint asked the host to show.</summary>
    public readonly record struct Notice(
        int Kind,
        string PeerId,
        string Message)
    {
        /// <summary>
        /// These values must match the kinds the bridge writes in the first field of a notice
        /// record.
        /// </summary>
        public const int Error = 0;
        public const int InviteFailed = 1;
        public const int JoinTimedOut = 2;
    }

    /// <summary>An inbound request to join the local session.</summary>
    public readonly record struct JoinRequest(string UserId, string UserName);

    /// <summary>
    /// Replies larger than 64 KiB are never parsed, because Read turns them into 0.
    /// </summary>
    private const int ReadBuffer = 65536;
    /// <summary>
    /// Guards the shared read buffer and the friend cache below; every native call that writes into
    /// the shared buffer runs under it.
    /// </summary>
    private static readonly object ReadLock = new();
    private static readonly byte[] _readBuffer = new byte[ReadBuffer];

    private static List<Friend> _friends = new();
    private static byte[] _friendsBytes = Array.Empty<byte>();

    /// <summary>
    /// Empty, negative or non-numeric text becomes 0. Callers that cast to int wrap values above
    /// int.MaxValue, so "4294967295" becomes -1.
    /// </summary>
    private static uint Num(string text)
    {
        return uint.TryParse(text, out var value) ? value : 0;
    }

    private static bool Call(Func<int> entry)
    {
        try { return entry() != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Split must return a materialised list while the lock is held: it decodes the shared buffer,
    /// and a lazy sequence would read that buffer after another caller had refilled it.
    /// </summary>
    private static IEnumerable<string[]> Records(Reader entry, int fields)
    {
        int count;
        IEnumerable<string[]> records;
        lock (ReadLock)
        {
            count = Read(entry);
            records = count > 0 ? Split(count, fields) : Array.Empty<string[]>();
        }

        return records;
    }

    /// <summary>
    /// Returns -1 when the library or the export is absent, and 0 when the bridge reports more
    /// bytes than the buffer holds, so an oversized reply reads the same as an empty one.
    /// </summary>
    private static int Read(Reader entry)
    {
        uint count;
        try { count = entry(_readBuffer, (uint)_readBuffer.Length); }
        catch (DllNotFoundException) { return -1; }
        catch (EntryPointNotFoundException) { return -1; }

        return count <= _readBuffer.Length ? (int)count : 0;
    }

    /// <summary>
    /// Decodes the first written bytes of the shared buffer, so callers must hold ReadLock. Empty
    /// lines, including a trailing newline, are skipped, and a record with any other field count is
    /// dropped without notice, so a tab inside a field loses the whole record.
    /// </summary>
    private static List<string[]> Split(int written, int fields)
    {
        var list = new List<string[]>();
        foreach (var line in Encoding.UTF8.GetString(_readBuffer, 0, written).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t');
            if (parts.Length == fields) list.Add(parts);
        }
        return list;
    }
}
