using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2;

/// <summary>The standing co-op notices: a queue, so two events never share the box at once.</summary>
public sealed class Engine_UiCoopNotices
{
    /// <summary>The box these travel in.</summary>
    public const string BoxName = "PeldelixCoopNotice";
    /// <summary>How long each stands.</summary>
    public const float Seconds = 5f;

    /// <summary>How long the join notice may wait for a name.</summary>
    public const double NameWaitSeconds = 10.0;

    public const string LocalJoined = "Player Two has joined the game.";
    public const string LocalLeft = "Player Two has left the game.";
    public const string Progression = "Each Hero keeps their own gold and experience.";
    public const string PressStart = "Press START on a second controller to join.";
    public const string HostLost = "Your connection with your co-op partner has been lost.";
    public const string JoinerLost = "Your connection with your co-op partner has been lost. Your progress has been saved.";

    private readonly Queue<string> _queue = new Queue<string>();
    public int Queued => _queue.Count;
    private double _standing;
    private double _nameWait = -1.0; // < 0 unless a join is still waiting on its name
    private CoopSession.Role _joinedAs = CoopSession.Role.Solo;
    private bool _progressionTold;
    private readonly HashSet<int> _padsSeen = new HashSet<int>();
    private bool _pressStartTold;
    private string _last = string.Empty;

    public static string HostJoined(string peer) =>
        (peer.Length == 0 ? "Your co-op partner" : peer) + " has joined your game.";

    public static string JoinerJoined(string host) =>
        host.Length != 0 ? "Successfully connected to " + host + "'s game!" : "Successfully connected to your partner's game!";

    /// <summary>The connection phases: a join waits for the peer's name, and a lost peer is told
    /// only when told is set and the end was not a refusal.</summary>
    public void Session(CoopSession.Phase was, CoopSession.Phase now, CoopSession.Role side, bool told, bool refused)
    {
        if (was == now) return;
        if (now == CoopSession.Phase.PeerJoined)
        {
            _joinedAs = side;
            // The join is not queued yet. Tick queues it once a name arrives or the 10 s wait runs
            // out.
            _nameWait = NameWaitSeconds;
            return;
        }
        // Leaving PeerJoined for any phase cancels a pending join notice. The lost wording follows
        // the role recorded at join time, not the current side.
        if (was == CoopSession.Phase.PeerJoined)
        {
            _nameWait = -1.0;
            CoopSession.Role side2 = _joinedAs;
            _joinedAs = CoopSession.Role.Solo;
            if (told && !refused)
            {
                Enqueue(side2 == CoopSession.Role.Client ? JoinerLost : HostLost);
            }
        }
    }

    /// <summary>The local second player joining or leaving, told only when told is set.</summary>
    public void LocalCoop(bool was, bool now, bool told)
    {
        if (was == now || !told) return;
        if (now)
        {
            Enqueue(LocalJoined);
            TellProgression();
        }
        else
        {
            Enqueue(LocalLeft);
        }
    }

    /// <summary>The prompt: shown while two controllers are connected and the prompt may be open.
    /// Told once, and again only after a new controller turns up.</summary>
    public void Pads(System.Collections.Generic.IReadOnlyCollection<int> connected, bool open)
    {
        bool newPad = false;
        foreach (int pad in connected)
        {
            // |= rather than ||, so every pad is added, not just those up to the first new one.
            newPad |= _padsSeen.Add(pad);
        }
        // A pad that left is forgotten too, so a pad that comes back says it again.
        _padsSeen.IntersectWith(connected);
        if (newPad && connected.Count >= 2)
        {
            // A second controller woken since the last prompt may ask once.
            _pressStartTold = false;
        }

        // Only one PressStart per run of two or more pads; it is re-armed only by a new pad while
        // two are connected.
        if (!open || connected.Count < 2 || _pressStartTold) return;
        _pressStartTold = true;
        Enqueue(PressStart);
    }

    /// <summary>Any other line to show.</summary>
    public void Tell(string text) => Enqueue(text);

    /// <summary>The join's name, once it is known or the wait runs out, then the sweep: only in a game.</summary>
    public string? Tick(double delta, string peerName, bool inGame)
    {
        // Outside a game, queued notices are dropped, not held. A pending name wait pauses rather
        // than expiring.
        if (!inGame)
        {
            _queue.Clear();
            _standing = 0.0;
            return null;
        }
        if (_nameWait >= 0.0)
        {
            _nameWait -= delta;
            // If the wait expires with no name, the join line uses its generic wording.
            if (peerName.Length != 0 || _nameWait < 0.0)
            {
                _nameWait = -1.0;
                Enqueue(_joinedAs == CoopSession.Role.Client
                    ? JoinerJoined(peerName)
                    : HostJoined(peerName));
                TellProgression();
            }
        }
        _standing = System.Math.Max(0.0, _standing - delta);
        // One notice per 5 s. The next one surfaces on the first tick after the previous one
        // expires.
        if (_standing > 0.0 || _queue.Count == 0) return null;
        _standing = Seconds;
        return _queue.Dequeue();
    }

    private void TellProgression()
    {
        // Told at most once for this instance's lifetime; nothing resets it.
        if (_progressionTold) return;
        _progressionTold = true;
        Enqueue(Progression);
    }

    private void Enqueue(string text)
    {
        // Only the most recent enqueue is compared. Once the queue drains, the same line may queue
        // again.
        if (text == _last && _queue.Count != 0) return; // told twice at once: once
        _last = text;
        _queue.Enqueue(text);
    }
}
