using System.ComponentModel;
using Godot;
using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// Rich presence, so a friend can see what the game is. Peldelix.Host owns the link:
/// this node only decides what to say, and says it slowly.
/// </summary>
public partial class GamePresence : Node
{
    // Presence updates are rate-limited; two seconds stays inside that, and where
    // someone stands changes slowly enough that nobody notices.
    private const double PollSeconds = 2.0;

    /// <summary>discord_presence = false in the config leaves the activity clear.</summary>
    private bool _enabled = true;

    private double _poll;
    /// <summary>
    /// This stays null until the first send, so the first poll always sends.
    /// </summary>
    private (string Details, string State, bool? Joinable)? _stated;
    private bool _nodeWasUp;

    public override void _Ready()
    {
        _enabled = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "discord_presence", true);
        if (!_enabled) GD.Print("[presence] discord_presence = false");
    }

    public override void _ExitTree()
    {
        // Leaving the game should not leave someone looking as if they were still in it.
        NetBridge.DiscordEnabled(false);
    }

    public override void _Process(double delta)
    {
        _poll += delta;
        if (_poll < PollSeconds) return;
        _poll = 0;

        // The flag goes out on every poll, so a disabled config keeps the activity cleared.
        NetBridge.DiscordEnabled(_enabled);
        if (!_enabled) return;

        // Seeing the node come up outranks the cache: the activity is sent again
        // even when nothing it says has changed.
        bool up = NetBridge.Available;
        // Only a change from down to up counts. Because _nodeWasUp starts false, a bridge that is
        // already up on the first poll also counts.
        bool climbed = up && !_nodeWasUp;
        _nodeWasUp = up;

        (string details, string state, bool? joinable) = Describe();
        // All three fields must match, and a null joinable does not equal false.
        if (!climbed && _stated is { } said && said == (details, state, joinable)) return;
        NetBridge.DiscordActivity(details, state, joinable);
        _stated = (details, state, joinable);
        GD.Print($"[presence] {Engine_Title.Active.RemakeName}: {details} — {state}"
            + (joinable == true ? " (joinable)" : string.Empty));
    }

    private static (string Details, string State, bool? Joinable) Describe()
    {
        // Until the host reports a version, presence says it is starting up and never offers
        // joining.
        if (HostBridge.TryGetAbiVersion() is null)
            return ("Starting up", string.Empty, false);

        string details;
        string state;
        if (!HostBridge.IsInGame)
        {
            details = "At the main menu";
            state = string.Empty;
        }
        else if (GameWhereabouts.Current is { DisplayName.Length: > 0 } place)
        {
            details = place.DisplayName;
            state = "Exploring Albion";
        }
        else
        {
            details = "Travelling";
            state = "Exploring Albion";
        }

        // Both host flags must be true. An open session replaces only the state line, and the
        // place stays in the details.
        bool joinable = NetBridge.HostState() is { } host && host.Item1 && host.Item2;
        return (details, joinable ? "Co-op, open to join" : state, joinable);
    }
}
