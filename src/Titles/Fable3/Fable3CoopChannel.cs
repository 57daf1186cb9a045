using Godot;
using Peldelix.Host;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The frame pump of the co-op peer channel.
///
/// <para>
/// While in game it drives the shared weather, posting its changes as a mod command. Every frame it drains the
/// received messages: while the player is owned (<see cref="Peldelix.Host.HostBridge.PlayerOwned"/> is 1 or 2), each one is
/// offered to the weather sync and otherwise handed to the player state. The outgoing player state is always read,
/// and it is sent only while the player is owned.
/// </para>
/// </summary>
public partial class Fable3CoopChannel : Node
{
    private readonly Peldelix.Level.Engine_CoopWeather _weather = new();
    public override void _Process(double delta)
    {
        // Ownership values 1 and 2 both mean owned; only 2 sets remote.
        var owner = Peldelix.Host.HostBridge.PlayerOwned();
        var mine = owner is 1 or 2;
        var remote = Peldelix.Host.HostBridge.PlayerOwned() == 2;
        // Weather is driven only while in game.
        if (Peldelix.Host.HostBridge.IsInGame)
            _weather.Drive(delta, mine, remote,
                          (_remote, seconds, level, weather, previous)
                              => Peldelix.Host.HostBridge.PostModCommand(
                                  $"dynamic_weather {(_remote ? 1 : 0)} {seconds} {Word(level)} {Word(weather)} {Word(previous)}"),
                          Peldelix.Host.HostBridge.CoopSend);
        // The queue is drained every frame. While the player is not owned, messages are consumed
        // and dropped.
        while (Peldelix.Host.HostBridge.CoopReceive() is { } message)
            if (mine)
                if (!Peldelix.Level.Engine_CoopWeather.Take(message, remote))
                    Peldelix.Host.HostBridge.PlayerStateReceive(message);
        // The outgoing state is read every frame but sent only while the player is owned.
        var outgoing = Peldelix.Host.HostBridge.PlayerStateOutgoing();
        if (mine)
            foreach (var line in outgoing)
                Peldelix.Host.HostBridge.CoopSend(line);
    }

    /// <summary>
    /// An empty text becomes "-" and spaces become underscores, so "light rain" is sent as
    /// "light_rain". This keeps the command's fields space-separated.
    /// </summary>
    private static string Word(string text) => text.Length == 0 ? "-" : text.Replace(' ', '_');
}
