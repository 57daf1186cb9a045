using Godot;
using Peldelix.Game;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Where the co-op session stands, as the bridge's session words read it, and the
/// local co-op split screen stated to the front end.
/// </summary>
public static class CoopSession
{
    public enum Role { Solo, Host, Client }

    /// <summary>
    /// Where the session stands now, on this machine.
    /// </summary>
    public enum Phase
    {
        /// <summary>No session.</summary>
        Solo,
        /// <summary>Hosting, nobody in.</summary>
        Hosting,
        /// <summary>Actually playing: a peer beside us.</summary>
        PeerJoined,
        /// <summary>Was playing, the peer is gone.</summary>
        PeerLost,
    }

    public static Role Side { get; private set; } = Role.Solo;
    public static Phase State { get; private set; } = Phase.Solo;
    private static Fable2Bridge.CoopSessionWords _last;

    public static bool PeerStanding => State == Phase.PeerJoined;

    /// <summary>
    /// Local co-op on this machine, read from the session words every poll, and player
    /// two's pad (-1 when there is none).
    /// </summary>
    public static bool LocalCoop { get; private set; }
    private static int _localPadTwo = -1;
    public static int LocalPadTwo => _localPadTwo;

    /// <summary>
    /// Asks the bridge where the session stands, and reconciles. Called once a frame;
    /// always recomputes, because a disappearing manager is itself the event that matters.
    /// </summary>
    public static void Poll()
    {
        var snap = Fable2Bridge.CoopSessionRaw();
        if (snap is not { } w)
        {
            // No runtime: nothing to own, nothing to say.
            _managerWas = false;
            // Clearing _managerWas means a manager that appears later gets the split-screen value
            // stated afresh.
            SetLocalCoop(false, -1);
            Transition(Phase.Solo, Role.Solo);
            return;
        }

        _last = w;
        // Player two's pad is -1 whenever local co-op is off, whatever the words hold.
        SetLocalCoop(w.LocalCoop, w.LocalCoop ? (int)w.PlayerTwoPad : -1);
        StateSplitScreen(w.ManagerPresent);

        // Without a manager or a session the role is Solo, even with the client bit set.
        var side = !w.ManagerPresent || !w.Session ? Role.Solo : w.Client ? Role.Client : Role.Host;
        // A client in a live session is attached; a host only once the client has joined.
        var attached = w.Session && !w.Lost
            && (side is Role.Client
                || (side is Role.Host && w.ClientJoined));
        // PeerLost is sticky. It follows PeerJoined on any loss of attachment and holds while the
        // words still report Lost. Once Lost clears, it falls back to Hosting or Solo.
        var next = attached
            ? Phase.PeerJoined
            : State is Phase.PeerJoined || State is Phase.PeerLost && w.Lost
                ? Phase.PeerLost
            : side is Role.Host && w.Session ? Phase.Hosting : Phase.Solo;

        Transition(next, side);
    }

    public static bool IsClient => Side == Role.Client;

    private static bool _managerWas;

    /// <summary>The split-screen value last stated to the front end; -1 when none has been.</summary>
    private static int _splitStated = -1;

    private static void StateSplitScreen(bool managerPresent)
    {
        // A manager that has come and gone takes its record of the value with it, so
        // its successor must be stated again.
        if (managerPresent && !_managerWas) _splitStated = -1;
        _managerWas = managerPresent;

        // Only while a manager is present.
        if (!managerPresent) return;

        var wanted = GameSplitView.Wanted ? 1 : 0;
        // Posted only on change, so the front end hears each value once per manager.
        if (wanted == _splitStated) return;
        _splitStated = wanted;
        HostBridge.PostFrontEndAction("CoopSplitScreen:" + wanted);
        GD.Print($"[coop-session] local co-op screen: {(wanted == 1 ? "split" : "shared")}");
    }

    private static void SetLocalCoop(bool local, int pad)
    {
        if (local == LocalCoop && pad == _localPadTwo) return;
        LocalCoop = local;
        _localPadTwo = pad;
        GD.Print(local ? $"[coop-session] local co-op — player two on pad {pad}"
                       : "[coop-session] local co-op ended");
    }

    private static void Transition(Phase next, Role side)
    {
        // The role is stored even when the phase holds; only phase changes are logged.
        Side = side;
        if (next == State) return;

        var from = State;
        State = next;
        GD.Print($"[coop-session] {from} → {next} (role {side}, peers {_last.PeerCount}, " +
                 $"one 0x{_last.PlayerOne:X8}, two 0x{_last.PlayerTwo:X8}" +
                 (_last.GameCopyPresent ? "" : ", game+140 copy EMPTY") + ")");
    }
}
