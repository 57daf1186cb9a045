using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Host;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// Who may sit in YOUR game, your status line, and the greetings friends send each other.
/// </summary>
public static class Engine_UiJoinRequests
{
    public enum JoinMode { Anyone, InvitesOnly, NoOne }

    public static readonly string[] Statuses =
        { "Exploring", "Looking for co-op", "Trading", "Giving gifts" };

    /// <summary>Fixed phrases, never typed words; {0} is the sender's name.</summary>
    public static readonly (string Title, string Phrase)[] Greetings =
    {
        ("Wave", "{0} waves to you."),
        ("Come and join me", "{0} would like you to join them."),
        ("Thank you", "{0} says thank you."),
        ("Well met", "{0} says well met, hero."),
    };

    private const string SettingsPath = "user://coop_join.cfg";
    private static readonly Dictionary<string, uint> _signalsSeen = new();
    private static readonly List<(NetBridge.JoinRequest Ask, ulong At)> _pending = new();
    private static readonly List<NetBridge.JoinRequest> _arrived = new();

    /// <summary>How long an ask stays pending after it was last seen, in milliseconds.</summary>
    public const ulong LifetimeMs = 60_000;

    // Mode and status are parsed from disk once and kept in step with what is saved.
    private static JoinMode? _mode;
    private static int? _status;

    public static JoinMode Mode
    {
        get
        {
            if (_mode == null)
            {
                var config = new ConfigFile();
                // A missing or unreadable file means Anyone; a saved number outside the enum is
                // clamped into range.
                _mode = config.Load(SettingsPath) == Error.Ok
                    ? (JoinMode)Math.Clamp(config.GetValue("join", "mode", (int)JoinMode.Anyone).AsInt32(), 0, (int)JoinMode.NoOne)
                    : JoinMode.Anyone;
            }
            return _mode.Value;
        }
        set
        {
            _mode = value;
            var config = new ConfigFile();
            // Loaded first so the other key in the file survives the save; a failed load just
            // starts an empty file.
            config.Load(SettingsPath);
            config.SetValue("join", "mode", (int)value);
            config.Save(SettingsPath);
        }
    }

    public static int StatusIndex
    {
        get
        {
            if (_status == null)
            {
                var config = new ConfigFile();
                _status = config.Load(SettingsPath) == Error.Ok
                    ? Math.Clamp(config.GetValue("join", "status", 0).AsInt32(), 0, Statuses.Length - 1)
                    : 0;
            }
            return _status.Value;
        }
        set
        {
            // Out-of-range indexes are clamped: 9 with four statuses stores 3.
            _status = Math.Clamp(value, 0, Statuses.Length - 1);
            var config = new ConfigFile();
            config.Load(SettingsPath);
            config.SetValue("join", "status", _status.Value);
            config.Save(SettingsPath);
            NetBridge.SetPlayerStatus(Statuses[_status.Value]);
        }
    }

    /// <summary>
    /// BATCH: returns every greeting that landed since the last call — a friend's signal that
    /// changed to a known greeting number.
    /// </summary>
    public static List<string> TakeGreetings(IEnumerable<NetBridge.Friend> friends)
    {
        var landed = new List<string>();
        foreach (var friend in friends)
        {
            bool known = _signalsSeen.TryGetValue(friend.PeerId, out uint previous);
            _signalsSeen[friend.PeerId] = friend.Signal;
            // A friend's first sighting only records the signal, so a greeting already showing is
            // not replayed; 0 and an unchanged value are not greetings.
            if (!known || friend.Signal == previous || friend.Signal == 0) continue;
            // Only the low byte counts and it is one-based: signal 0x0102 gives index 1, "Come and
            // join me".
            int index = (int)(friend.Signal & 0xFF) - 1;
            if (index < 0 || index >= Greetings.Length) continue;
            string who = friend.DisplayName.Length > 0 ? friend.DisplayName : "A friend";
            landed.Add(string.Format(CultureInfo.InvariantCulture, Greetings[index].Phrase, who));
        }
        return landed;
    }

    public static string Who(NetBridge.JoinRequest ask) =>
        ask.UserName.Length > 0 ? ask.UserName : "A Discord player";

    /// <summary>Called once a render frame. Declines the instant you mean NO ONE; otherwise each ask
    /// is recorded with the time it was last seen and queued as an arrival, and the stale ones age
    /// out. Once-per-ask play is the caller's job — that is what <see cref="TakeArrival"/> is for.</summary>
    public static void Refresh(ulong nowMs)
    {
        foreach (var ask in NetBridge.JoinRequests())
        {
            // NO ONE declines every ask as it comes, so it is never pending or announced.
            if (Mode == JoinMode.NoOne)
            {
                NetBridge.JoinRequestReply(ask.UserId, false);
                continue;
            }
            // One pending ask per player.
            _pending.RemoveAll(entry => entry.Ask.UserId == ask.UserId);
            _pending.Add((ask, nowMs));
            // A re-seen ask moves to the back of the arrival queue rather than appearing twice.
            _arrived.RemoveAll(entry => entry.UserId == ask.UserId);
            _arrived.Add(ask);
        }
        // Last seen at 10_000, an ask drops once nowMs passes 70_000.
        _pending.RemoveAll(entry => nowMs - entry.Item2 > LifetimeMs);
        // An arrival whose ask aged out is no longer announced.
        _arrived.RemoveAll(ask => !IsPending(ask.UserId));
    }

    public static IEnumerable<NetBridge.JoinRequest> Pending()
    {
        foreach (var (ask, _) in _pending) yield return ask;
    }

    public static bool IsPending(string userId) => _pending.Exists(entry => entry.Ask.UserId == userId);

    /// <summary>
    /// THE DOORBELL: returns the next queued arrival once, or null when there is none.
    /// </summary>
    public static NetBridge.JoinRequest? TakeArrival()
    {
        // Arrivals come out oldest first.
        if (_arrived.Count == 0) return null;
        var ask = _arrived[0];
        _arrived.RemoveAt(0);
        return ask;
    }

    public static bool Answer(string userId, bool accept)
    {
        // The ask is forgotten before replying, so it is neither listed nor announced again
        // whatever the reply returns.
        _pending.RemoveAll(entry => entry.Ask.UserId == userId);
        _arrived.RemoveAll(entry => entry.UserId == userId);
        return NetBridge.JoinRequestReply(userId, accept);
    }
}
