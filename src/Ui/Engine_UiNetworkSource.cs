using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Ui;

/// <summary>
/// What the multiplayer Manager's pages list, read from RexNet at the moment the Manager
/// shows them. Sessions a public search finds later arrive through <see cref="PollSearch"/>.
/// </summary>
public static class Engine_UiNetworkSource
{
    // The sources' own names. Each string is what a placeholder row's command carries
    // (Net:about:NAME).
    public const string ModsSource = "mods";
    public const string FriendsSource = "friends";
    public const string RequestsSource = "requests";
    public const string InvitesSource = "invites";
    public const string GamesSource = "games";
    public const string AllSource = "multiplayer";
    public const string HostingSource = "hosting";

    // The Manager's group names, one per source.
    private const string FriendsGroup = "Friends";
    private const string RequestsGroup = "Friend Requests";
    private const string InvitesGroup = "Invitations";
    private const string GamesGroup = "Games";

    /// <summary>
    /// The text every row's action command carries in front of the action name.
    /// </summary>
    public const string CommandPrefix = "Net:";

    /// <summary>
    /// How long a built list is handed back instead of being built again, so the several reads
    /// one frame makes do not each walk RexNet's records.
    /// </summary>
    private const ulong FreshMs = 250;
    private static readonly Dictionary<string, (ulong at, IReadOnlyList<Engine_UiMenuSources.Row> rows)> Cached = new();

    private static IReadOnlyList<Engine_UiMenuSources.Row> Fresh(string key, Func<IReadOnlyList<Engine_UiMenuSources.Row>> produce)
    {
        ulong now = Time.GetTicksMsec();
        // The cache key is a plain string, so every public list must pass its own distinct key.
        // BuildAll calls the builders directly, so the "All" entry never reuses a per-source
        // entry.
        if (Cached.TryGetValue(key, out var hit) && now - hit.at < FreshMs)
        {
            return hit.rows;
        }
        var rows = produce();
        Cached[key] = (now, rows);
        return rows;
    }

    /// <summary>Something RexNet knows has changed, so the next build asks again rather than
    /// trusting the cache.</summary>
    public static void Invalidate()
    {
        Cached.Clear();
        // Zero is what FriendList reads as "never fetched", so this forces the next read to ask
        // RexNet again.
        _friendsAt = 0;
    }

    /// <summary>Each page's source with its group name.</summary>
    public static readonly (string source, string group)[] Pages =
    {
        (FriendsSource, FriendsGroup),
        (RequestsSource, RequestsGroup),
        (InvitesSource, InvitesGroup),
        (GamesSource, GamesGroup),
    };

    public static bool IsGroupName(string name) =>
        name == FriendsGroup || name == RequestsGroup || name == InvitesGroup || name == GamesGroup;

    /// <summary>
    /// The mods root whose load order the Mods page lists. Empty is shown as "No mods folder found".
    /// </summary>
    public static string ModsRoot { get; set; } = string.Empty;

    private static List<NetBridge.Friend> _friends = new();
    private static ulong _friendsAt;

    /// <summary>
    /// One read of RexNet's friends, shared by Friends, Games and Detail, and kept for the same
    /// <see cref="FreshMs"/> as the lists' own cache.
    /// </summary>
    private static List<NetBridge.Friend> FriendList()
    {
        ulong now = Time.GetTicksMsec();
        // A first fetch stamped at tick 0 counts as stale, which costs only one extra read.
        if (_friendsAt != 0 && now - _friendsAt < FreshMs)
        {
            return _friends;
        }
        _friends = NetBridge.Friends();
        _friendsAt = now;
        return _friends;
    }

    private static Engine_UiMenuSources.Row Row(string name, string label, string command, bool ghosted = false)
    {
        // Every network row uses the same fixed flags. Only the name, label, command and ghosting
        // differ between rows.
        return new Engine_UiMenuSources.Row(name, label, string.Empty, 0, 0u, 11, false, ghosted, command, "", "",
            false, false, true, false, Engine_UiMenuConstants.Emphasis.None, false, false, 0u);
    }

    // ── Mods ────────────────────────────────────────────────────────────────

    public const string ModRowPrefix = "mod:";

    /// <summary>
    /// The enabled mods in load order; the first is the first to load.
    /// </summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> Mods(string argument)
    {
        return Fresh("Mods", BuildMods);
    }

    private static IReadOnlyList<Engine_UiMenuSources.Row> BuildMods()
    {
        var rows = new List<Engine_UiMenuSources.Row>();
        if (ModsRoot.Length == 0)
        {
            Placeholder(rows, ModsSource, "No mods folder found");
            return rows;
        }
        Peldelix.Mods.ModLoadOrder order;
        try { order = Peldelix.Mods.ModLoadOrder.Read(ModsRoot); }
        catch (Exception) { Placeholder(rows, ModsSource, "The mod load order could not be read"); return rows; }

        // The mods on disk, for a real title — a mod the order names but whose package is gone
        // keeps its folder name and is ghosted.
        var installed = Installed();

        foreach (string mod in order.Enabled)
        {
            bool known = installed.TryGetValue(mod, out var info);
            // A mod whose package is missing, or whose title is empty, falls back to its folder
            // name.
            string title = known && info.Title.Length != 0 ? Peldelix.Mods.ModText.Game(info.Title) : mod;
            rows.Add(Row(ModRowPrefix + mod, title, "Net:mod:" + mod, ghosted: !known));
        }
        // Placeholder adds a row only to an empty list, so this yields "No Mods" only when the
        // order enables nothing.
        Placeholder(rows, ModsSource, ModsRoot.Length == 0 ? "No mods folder found" : "No Mods");
        return rows;
    }

    /// <summary>
    /// The installed mods, keyed by folder name, rebuilt whenever the mods root or its
    /// directory's write time changes.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, Peldelix.Mods.ModMetadata> _installed;
    private static string _installedRoot = string.Empty;
    private static DateTime _installedStamp;

    /// <summary>The one installed mod by folder name, or null when the order names it but its
    /// package is gone.</summary>
    public static Peldelix.Mods.ModMetadata ModInfo(string mod)
    {
        return Installed().TryGetValue(mod, out var info) ? info : null;
    }

    private static System.Collections.Generic.Dictionary<string, Peldelix.Mods.ModMetadata> Installed()
    {
        DateTime stamp;
        // An unreadable or missing root gets the default stamp. That still differs from a real
        // stamp, so the dictionary is rebuilt once the folder appears.
        try { stamp = System.IO.Directory.GetLastWriteTimeUtc(ModsRoot); } catch (Exception) { stamp = default; }
        // The root's write time moves when entries are added, removed or renamed directly under
        // it. An edit inside a mod's own folder may not move it, and the cached metadata then
        // stays as it was.
        if (_installed == null || _installedRoot != ModsRoot || _installedStamp != stamp)
        {
            // Folder names match case-insensitively, so the order may name a mod in a different
            // case than its folder.
            var built = new System.Collections.Generic.Dictionary<string, Peldelix.Mods.ModMetadata>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (Peldelix.Mods.ModInstall install in Peldelix.Mods.ModWorkspace.DiscoverModInstalls(ModsRoot))
            {
                // Two installs whose names differ only in case collapse to one entry, and the
                // later one wins.
                built[install.Name] = install.Metadata;
            }
            _installed = built;
            _installedRoot = ModsRoot;
            _installedStamp = stamp;
        }
        return _installed;
    }

    // ── Friends ─────────────────────────────────────────────────────────────

    /// <summary>
    /// One row per friend, each labelled with what they are doing; offline friends are ghosted.
    /// </summary>
    private static IReadOnlyList<Engine_UiMenuSources.Row> BuildFriends()
    {
        var rows = new List<Engine_UiMenuSources.Row>();
        foreach (NetBridge.Friend friend in FriendList())
        {
            string name = friend.DisplayName.Length == 0 ? Named(friend.PeerId) : friend.DisplayName;
            // Joinable is tested before Online, so a hosting friend always reads "in …" and never
            // "online".
            string state = friend.Joinable ? (friend.TitleName.Length == 0 ? "in a game" : "in " + friend.TitleName)
                : friend.Online ? "online" : "offline";
            // A status is shown only for online friends, so an offline friend never carries a
            // stale status.
            if (friend.Online && friend.Status.Length != 0)
                state += " — " + friend.Status;
            rows.Add(Row("friend:" + friend.PeerId, name + " — " + state, "Net:join:" + friend.PeerId,
                ghosted: !friend.Online));
        }
        Placeholder(rows, FriendsSource, "No Friends");
        return rows;
    }

    public static IReadOnlyList<Engine_UiMenuSources.Row> Friends(string argument)
    {
        return Fresh(FriendsGroup, BuildFriends);
    }

    // ── Requests ────────────────────────────────────────────────────────────

    /// <summary>
    /// Join asks first, each with a row to decline it, then friend requests, each with a row to
    /// dismiss it. Deliveries, notices and declines are remembered for the AddFriend row.
    /// </summary>
    private static IReadOnlyList<Engine_UiMenuSources.Row> BuildRequests()
    {
        // Each of these three loops overwrites _declinedSays, so only the last item survives, and
        // a decline outranks a notice, which outranks a delivery. This happens while the list is
        // built, so it runs at most once per FreshMs per cache key, and BuildAll runs it again.
        foreach (string peerId in NetBridge.Delivered())
        {
            string named = _sentNames.TryGetValue(peerId, out var n) && n.Length != 0 ? n : Named(peerId);
            _declinedSays = "Your friend request reached " + named + ".\n\nThey appear under Friends once they accept.";
        }

        foreach (var notice in NetBridge.Notices())
        {
            string named = _sentNames.TryGetValue(notice.PeerId, out var n) && n.Length != 0 ? n : Named(notice.PeerId);
            string text = notice.Kind switch
            {
                1 => "Your invitation to " + named + " could not be delivered.\n\nThey may be offline; invite them again.",
                2 => named + " did not answer the join.\n\nTry again once they are in a game.",
                _ => notice.Message.Length == 0 ? "RexNet reported an error." : notice.Message,
            };
            _declinedSays = text;
        }

        foreach (string peerId in NetBridge.Declined())
        {
            string named = _sentNames.TryGetValue(peerId, out var n) && n.Length != 0 ? n : Named(peerId);
            _declinedSays = named + " declined your friend request.\n\nYou can ask again.";
        }

        var rows = new List<Engine_UiMenuSources.Row>();

        // Asks to join that came in through Discord.
        Engine_UiJoinRequests.Refresh(Time.GetTicksMsec());
        foreach (NetBridge.JoinRequest ask in Engine_UiJoinRequests.Pending())
        {
            string who = Engine_UiJoinRequests.Who(ask);
            // The decline row must follow its ask directly, because Detail's "the row below
            // declines" refers to it.
            rows.Add(Row("joinask:" + ask.UserId, who + " asks to join your game", "Net:join-allow:" + ask.UserId));
            rows.Add(Row("joindeny:" + ask.UserId, "    Decline", "Net:join-deny:" + ask.UserId));
        }

        foreach (NetBridge.Request request in NetBridge.Requests())
        {
            string origin = request.DisplayName.Length == 0
                ? Named(request.PeerId)
                : "\"" + request.DisplayName + "\" (self-named)";
            string tail = request.Note.Length == 0 ? origin : origin + " — \"" + request.Note + "\"";
            rows.Add(Row("request:" + request.PeerId, tail, "Net:accept:" + request.PeerId));
            // This row must likewise follow its request, for "the row below dismisses".
            rows.Add(Row("dismiss:" + request.PeerId, "    Dismiss", "Net:dismiss:" + request.PeerId));
        }

        Placeholder(rows, RequestsSource, "No Requests");
        return rows;
    }

    public static IReadOnlyList<Engine_UiMenuSources.Row> Requests(string argument)
    {
        return Fresh("Requests", BuildRequests);
    }

    // ── Invitations ─────────────────────────────────────────────────────────

    /// <summary>
    /// Accepting an invitation is joining the game.
    /// </summary>
    private static IReadOnlyList<Engine_UiMenuSources.Row> BuildInvites()
    {
        var rows = new List<Engine_UiMenuSources.Row>();
        foreach (NetBridge.Invite invite in NetBridge.Invites())
        {
            rows.Add(Row("invite:" + invite.PeerId, Named(invite.PeerId) + " invited you",
                "Net:accept-invite:" + invite.PeerId));
        }
        Placeholder(rows, InvitesSource, "No Invitations");
        return rows;
    }

    public static IReadOnlyList<Engine_UiMenuSources.Row> Invites(string argument)
    {
        return Fresh("Invites", BuildInvites);
    }

    // ── Games ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Friends who are hosting, then what a public search has found.
    /// </summary>
    private static IReadOnlyList<Engine_UiMenuSources.Row> BuildGames()
    {
        var rows = new List<Engine_UiMenuSources.Row>();
        var seen = new System.Collections.Generic.HashSet<string>();

        // A host already shown as a friend is not listed again from the search.
        foreach (NetBridge.Friend friend in FriendList())
        {
            // Friends are walked before the search results, so a hosting friend keeps the friend
            // row and its search entry is dropped. Row names stay unique per host.
            if (!friend.Joinable || !seen.Add(friend.PeerId))
                continue;
            string name = friend.DisplayName.Length == 0 ? Named(friend.PeerId) : friend.DisplayName;
            rows.Add(Row("game:" + friend.PeerId, name + "'s game", "Net:join:" + friend.PeerId));
        }

        foreach (NetBridge.Session session in Found)
        {
            if (!seen.Add(session.HostPeerId))
                continue;
            // Ghosted only when no slots are open, e.g. "0/4 open". The row still carries its join
            // command.
            rows.Add(Row("game:" + session.HostPeerId, $"{Named(session.HostPeerId)} — {session.SlotsOpen}/{session.SlotsTotal} open",
                "Net:join:" + session.HostPeerId, ghosted: session.SlotsOpen == 0));
        }

        Placeholder(rows, GamesSource, "No Games");
        return rows;
    }

    public static IReadOnlyList<Engine_UiMenuSources.Row> Games(string argument)
    {
        return Fresh(GamesGroup, BuildGames);
    }

    /// <summary>
    /// Starts a public search. What comes back arrives through <see cref="PollSearch"/>.
    /// </summary>
    public static void BeginSearch()
    {
        // Old results are dropped before the new search starts, and the cache is cleared so Games
        // stops showing them at once.
        Found.Clear();
        Invalidate();
        NetBridge.SearchSessions();
    }

    /// <summary>False once there is nothing new, so the caller knows when to stop asking.</summary>
    public static bool PollSearch()
    {
        // False means only that nothing arrived in this poll, not that the search has ended.
        List<NetBridge.Session> arrived = NetBridge.TakeSessions();
        if (arrived.Count == 0)
        {
            return false;
        }
        Found.AddRange(arrived);
        // New sessions must invalidate the cache, or Games would keep its 250 ms old list without
        // them.
        Invalidate();
        return true;
    }

    private static readonly List<NetBridge.Session> Found = new();

    /// <summary>
    /// A group with nothing in it says so, instead of a page with no rows to act on.
    /// </summary>
    private static void Placeholder(List<Engine_UiMenuSources.Row> rows, string key, string text)
    {
        // This must run after a source has added its rows, since it only fills a list that is
        // still empty.
        if (rows.Count == 0)
        {
            // The "none:" name and the "Net:about:" command both carry the source name, which
            // Detail reads back after the colon.
            rows.Add(Row("none:" + key, text, "Net:about:" + key));
        }
    }

    // ── Hosting ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Who can join, the status other players see, and the greetings that can be sent, each a
    /// row whose press steps or sends it.
    /// </summary>
    private static IReadOnlyList<Engine_UiMenuSources.Row> BuildHosting()
    {
        var rows = new List<Engine_UiMenuSources.Row>();

        if (NetBridge.HostState() is not { } state)
        {
            Placeholder(rows, HostingSource, "Hosting is unavailable — RexNet is off");
            return rows;
        }
        // Item1 of the host state is whether a game is hosted. When it is false the join row is
        // ghosted, but status and greetings stay live.
        bool on = state.Item1;

        var mode = Engine_UiJoinRequests.Mode;
        string joinLabel = mode switch
        {
            Engine_UiJoinRequests.JoinMode.Anyone => "Who can join: Anyone",
            Engine_UiJoinRequests.JoinMode.InvitesOnly => "Who can join: Invites only",
            _ => "Who can join: No one",
        };
        rows.Add(Row("host:joinable", on ? joinLabel : joinLabel + " — no game is hosted yet",
            "Net:joinmode:" + (((int)mode + 1) % 3), ghosted: !on));

        int status = Engine_UiJoinRequests.StatusIndex;
        // The command names the next status, wrapping to the first. With four statuses, index 3
        // steps to 0.
        rows.Add(Row("host:status", "My status: " + Engine_UiJoinRequests.Statuses[status],
            "Net:status:" + ((status + 1) % Engine_UiJoinRequests.Statuses.Length)));

        for (int i = 0; i < Engine_UiJoinRequests.Greetings.Length; i++)
        {
            // Greetings are numbered from 1 in both the row name and the command, so greet1 is
            // Greetings[0].
            rows.Add(Row($"host:greet{i + 1}", "Send: " + Engine_UiJoinRequests.Greetings[i].Title, "Net:greet:" + (i + 1)));
        }

        return rows;
    }

    public static IReadOnlyList<Engine_UiMenuSources.Row> Hosting(string argument)
    {
        return Fresh("Hosting", BuildHosting);
    }

    /// <summary>
    /// Every group at once, each source's rows stamped with its group.
    /// </summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> All(string argument)
    {
        return Fresh("All", BuildAll);
    }

    private static IReadOnlyList<Engine_UiMenuSources.Row> BuildAll()
    {
        var rows = new List<Engine_UiMenuSources.Row>();
        // Hosting is left out of this combined list, as it is of Pages.
        Group(rows, FriendsGroup, BuildFriends());
        Group(rows, RequestsGroup, BuildRequests());
        Group(rows, InvitesGroup, BuildInvites());
        Group(rows, GamesGroup, BuildGames());
        return rows;
    }

    /// <summary>Adds a copy of each of a source's rows stamped as one of this root's groups.</summary>
    private static void Group(List<Engine_UiMenuSources.Row> into, string group, IReadOnlyList<Engine_UiMenuSources.Row> rows)
    {
        foreach (var row in rows)
        {
            // Row is a record, so "with" yields a copy and the rows a source returned keep no
            // group.
            into.Add(row with { Group = group, GroupTag = group });
        }
    }

    /// <summary>
    /// The explanatory text for a network row: a group says what it holds, a friend or game row
    /// what they are doing, a request row its note, a mod row its credit and description.
    /// </summary>
    public static string Detail(string rowName)
    {
        if (IsGroupName(rowName))
        {
            return rowName switch
            {
                FriendsGroup => "Everyone who has added you, and what they are doing.",
                RequestsGroup => "People asking to be your friend or to join your game. A accepts.",
                InvitesGroup => "Games you have been invited to. A joins.",
                _ => "Friends who are hosting, and any public games a search found.",
            };
        }

        // Only the first colon splits, so anything after it, colons included, is kept whole as the
        // id or mod name.
        int colon = rowName.IndexOf(':');
        string kind = colon < 0 ? rowName : rowName[..colon];
        string peerId = colon < 0 ? string.Empty : rowName[(colon + 1)..];
        switch (kind)
        {
            case "friend":
            case "game":
                // The friend list is checked before the search results, matching the order
                // BuildGames lists them in.
                foreach (NetBridge.Friend friend in FriendList())
                {
                    if (friend.PeerId != peerId)
                    {
                        continue;
                    }
                    string title = friend.TitleName.Length == 0 ? "a game" : friend.TitleName;
                    return (friend.Status.Length == 0 ? string.Empty : "\"" + friend.Status + "\"\n\n")
                        + (friend.Joinable ? "In " + title + ", and hosting.\n\nA asks them for an invitation."
                            : friend.Online ? "Online, not in a game.\n\nA asks them for an invitation."
                            : "Offline.\n\nThey appear here again when they next play.");
                }
                foreach (NetBridge.Session session in Found)
                {
                    if (session.HostPeerId != peerId)
                    {
                        continue;
                    }
                    // A full game reports its total twice, e.g. "full (4 of 4 taken)".
                    return session.SlotsOpen == 0 ? $"A public game, full ({session.SlotsTotal} of {session.SlotsTotal} taken)."
                        : $"A public game, {session.SlotsOpen} of {session.SlotsTotal} open." + (session.RequiresInvite ? "\n\nIt needs an invitation." : "\n\nA joins it.");
                }
                return "This player is no longer listed.";
            case "request":
                foreach (NetBridge.Request request in NetBridge.Requests())
                {
                    if (request.PeerId == peerId)
                    {
                        return request.Note.Length == 0 ? "Wants to be your friend.\n\nA accepts; the row below dismisses."
                            : "\"" + request.Note + "\"\n\nA accepts; the row below dismisses.";
                    }
                }
                return "This request has been withdrawn.";
            case "dismiss":
                return "Drops this request without answering it.\n\nThey are not told, and they can ask again.";
            case "joinask":
                return "Asked through Discord to join your game.\n\nA sends them the invite; the row below declines. Unanswered, the ask lapses on its own.";
            case "joindeny":
                return "Tells Discord no.\n\nThey can ask again.";
            case "invite":
                return "You have been invited to this game.\n\nA joins it.";
            case "mod":
                // For a "mod:" row the text after the colon is the mod's folder name, not a peer
                // id.
                var meta = ModInfo(peerId);
                if (meta == null)
                {
                    return "This mod is enabled but its package is missing from the mods folder.";
                }
                string author = Peldelix.Mods.ModText.Game(meta.Author);
                string description = Peldelix.Mods.ModText.Game(meta.Description);
                string by = author.Length == 0 ? string.Empty : " by " + author;
                string facts = meta.Version.Length == 0 ? string.Empty : "Version " + meta.Version + by + ".";
                // Without a version the author still gets an attribution line.
                string credit = facts.Length != 0 ? facts : by.Length != 0 ? "By " + author + "." : string.Empty;
                if (description.Length != 0)
                {
                    return credit.Length == 0 ? description : description + "\n\n" + credit;
                }
                return credit;
            case "none":
                // For a "none:" row the text after the colon is the source name that Placeholder
                // stamped.
                return peerId switch
                {
                    ModsSource => "Mods are installed and ordered in the launcher's Mods panel.\n\nAnything enabled there is listed here, in load order — the first wins a conflict.",
                    FriendsSource => NetBridge.Available
                        ? "No friends yet.\n\nGive someone your friend code from the row below, and once they add you they appear here with what they are playing."
                        : "RexNet is off, so there are no friends to list.\n\nTurn it on in the launcher's RexNet settings.",
                    RequestsSource => "Nobody has asked to be your friend.\n\nWhen someone adds you by your friend code, their request appears here to accept or dismiss.",
                    InvitesSource => "No invitations.\n\nWhen a friend invites you to their game it appears here, and accepting is how you join.",
                    GamesSource => NetBridge.Available
                        ? "No games found.\n\nFriends who are hosting appear here on their own; choose Search again to look for public games."
                        : "RexNet is off, so there are no games to find.\n\nTurn it on in the launcher's RexNet settings.",
                    _ => "Nothing here yet.",
                };
            default:
                return string.Empty;
        }
    }

    /// <summary>Notes that the friend code was just copied, so MyCode says so for a while.</summary>
    public static void MarkCopied()
    {
        _copiedAt = Time.GetTicksMsec();
    }

    /// <summary>
    /// The action rows' state text.
    /// </summary>
    public static string ActionDetail(string rowName)
    {
        switch (rowName)
        {
            case "host:status":
                return "What you are here for, shown to your friends beside your name.\n\nA steps to the next.";
            case "host:joinable":
            // The "Hosting" row shares the join row's text.
            case "Hosting":
                return "Who can join the game you are playing: anyone you are friends with, only someone you invite, or no one (asks to join are declined).\n\nA steps to the next.";
        }
        if (rowName.StartsWith("host:greet", StringComparison.Ordinal))
        {
            return "A greeting your friends see wherever they are playing.\n\nA sends it.";
        }

        switch (rowName)
        {
            case "AddFriend":
                // The add's own text shows while an add is pending, or for CopiedShownMs after
                // SetAddState. After that the latest delivery, notice or decline shows, or else
                // the hint.
                return _addPending.Length != 0 || Time.GetTicksMsec() - _addAt < CopiedShownMs ? _addSays
                    : (_declinedSays.Length == 0 ? "Copy someone's friend code, then choose this.\n\nA reads your clipboard." : _declinedSays);
            case "MyCode":
                NetBridge.Identity? self = NetBridge.Self();
                return !self.HasValue || string.IsNullOrEmpty(self.Value.FriendCode)
                    ? "RexNet is not up, so there is no friend code yet.\n\nTurn it on in the launcher's RexNet settings."
                    : self.Value.FriendCode + "\n\n" + (Time.GetTicksMsec() - _copiedAt < CopiedShownMs
                        ? "Copied to your clipboard." : "A copies it to your clipboard.");
            default:
                return string.Empty;
        }
    }

    private static string _addSays = string.Empty;
    private static string _addPending = string.Empty;
    private static readonly Dictionary<string, string> _sentNames = new();

    /// <summary>The peer this client has an add in flight to.</summary>
    public static string PendingAdd => _addPending;

    /// <summary>Remembers the name a request was sent to, so later messages about it can use it.</summary>
    public static void RememberSent(string peerId, string name) => _sentNames[peerId] = name;

    /// <summary>
    /// The latest delivery, notice or decline, shown on the AddFriend row.
    /// </summary>
    private static string _declinedSays = string.Empty;

    public static void SetAddState(string says, string pending = "")
    {
        _addSays = says;
        _addPending = pending;
        _addAt = Time.GetTicksMsec();
        // A new add clears the last delivery, notice or decline, so older news does not reappear
        // once the add's text expires.
        _declinedSays = string.Empty;
    }

    // How long a copy or an add's state stays on its row.
    private const ulong CopiedShownMs = 4000;
    private static ulong _copiedAt;
    private static ulong _addAt;

    /// <summary>
    /// What is highlighted right now. Moving off AddFriend drops a pending add's confirmation.
    /// </summary>
    public static string CurrentRow
    {
        get => _currentRow;
        set
        {
            // Leaving AddFriend drops the pending add, so the row falls back to its timed text and
            // then to the hint.
            if (value != "AddFriend" && _addPending.Length != 0)
            {
                _addPending = string.Empty;
            }
            _currentRow = value;
        }
    }
    private static string _currentRow = string.Empty;

    /// <summary>
    /// What a press just did, stamped with the row it belongs to so moving away shows the row's
    /// own text. Unless held, it shows for <see cref="SaidShownMs"/>.
    /// </summary>
    private const ulong SaidShownMs = 6000;
    private static string _saysRow = string.Empty;
    private static string _says = string.Empty;
    private static ulong _saysAt;
    private static bool _saysHeld;

    public static void Say(string text, bool hold = false)
    {
        // The message belongs to whichever row is current when it is said, and Said shows it for
        // that row only.
        _saysRow = CurrentRow;
        _says = text;
        _saysAt = Time.GetTicksMsec();
        _saysHeld = hold;
    }

    /// <summary>The pressed row's own text, while it is showing; empty lets the row speak for itself.</summary>
    public static string Said(string rowName)
    {
        // A held message never expires by time. It gives way only to a new Say or when another row
        // is asked about.
        if (_says.Length == 0 || rowName != _saysRow
            || (!_saysHeld && Time.GetTicksMsec() - _saysAt >= SaidShownMs))
        {
            return string.Empty;
        }
        return _says;
    }

    /// <summary>A readable name rather than a bare peer id.</summary>
    private static string Named(string peerId)
    {
        // A name RexNet knows wins. Otherwise the id is shortened.
        return NetBridge.PeerName(peerId) ?? Short(peerId);
    }

    private static string Short(string peerId)
    {
        // Ids longer than eight characters keep only their last eight after an ellipsis. A
        // 20-character id shows as "…" and its final 8 characters. Shorter ids are shown whole.
        return peerId.Length > 8 ? "…" + peerId[^8..] : peerId;
    }
}
