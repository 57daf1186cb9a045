/*
 * Answers the debug ops this game adds, each as a dictionary of readable values gathered from the
 * game's bridges and session state. Request picks the builder by op name, and Ops lists the same
 * two names. The co-op report formats entity addresses and held-item ids as hex strings. It puts
 * null wherever a bridge returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

// Fable 2's own debug ops, operating on the game's own state.
public static class Fable2Debug
{
    /// <summary>
    /// Any op other than these two gives null.
    /// </summary>
    public static Dictionary<string, object> Request(string op, JsonElement request) => op switch
    {
        "goldencock" => GoldenCock(),
        "coop" => Coop(),
        _ => null,
    };

    static Dictionary<string, object> GoldenCock()
    {
        // The collision diagnostics dictionary is the result itself; the two keys below are added
        // to it, replacing any entries of the same name.
        var diagnostics = GameGoldenCockCollision.Diagnostics();
        diagnostics["interaction"] = Fable2Bridge.GetGoldenCockInteraction();
        diagnostics["menuOpen"] = GameGoldenCock.OwnsInput;
        return diagnostics;
    }

    // What the co-op session found: the seat entities, the session's own words,
    // each player's held items, the page providers' hero answers, the host's
    // player state and the hero-state exchange.
    static Dictionary<string, object> Coop()
    {
        // The two seat entities are shown further down as 8 uppercase hex digits.
        var (playerOne, playerTwo) = HostBridge.CoopPlayerEntities();
        var held = new Dictionary<string, object>();
        // Runs for players 1 and 2. A player whose held ids come back null gets a null entry;
        // otherwise the melee and ranged ids are 16 uppercase hex digits, so an id of 255 reads
        // 00000000000000FF.
        for (uint player = 1; player <= 2; player++)
            held["player" + player] = Fable2Bridge.CoopHeldUids(player) is { } uids
                ? new Dictionary<string, object>
                {
                    ["melee"] = $"{uids.Item1:X16}",
                    ["ranged"] = $"{uids.Item2:X16}",
                }
                : null;
        // Anything that is not a CoopSessionWords value, including null, leaves the words entry
        // null.
        var words = Fable2Bridge.CoopSessionRaw();
        return new Dictionary<string, object>
        {
            ["side"] = CoopSession.Side.ToString(),
            ["phase"] = CoopSession.State.ToString(),
            ["localCoop"] = CoopSession.LocalCoop,
            ["words"] = words is Fable2Bridge.CoopSessionWords w
                ? (object)new Dictionary<string, object>
                {
                    ["session"] = w.Session,
                    ["host"] = w.Host,
                    ["client"] = w.Client,
                    ["clientJoined"] = w.ClientJoined,
                    ["peers"] = w.PeerCount,
                } : null,
            ["playerOne"] = $"{playerOne:X8}",
            ["playerTwo"] = $"{playerTwo:X8}",
            ["ownHero"] = Fable2PageProviders.CoopOwnHero,
            ["heroAvailable"] = Fable2PageProviders.CoopHeroAvailable,
            ["names"] = new Dictionary<string, object>
            {
                ["one"] = Fable2PageProviders.CoopPlayerOneName,
                ["two"] = Fable2PageProviders.CoopPlayerTwoName,
            },
            ["held"] = held,
            ["playerState"] = HostBridge.PlayerStateDescribe(),
            ["heroState"] = new Dictionary<string, object>
            {
                ["localKnown"] = CoopHeroKit.Local.Known,
                ["remoteKnown"] = CoopHeroKit.Remote.Known,
                ["chosenSaveRead"] = CoopHeroKit.ChosenSaveRead,
                ["sentVersion"] = CoopHeroState.Version,
                ["peerAckedOurs"] = CoopHeroState.AckedVersion,
                ["receivedVersion"] = CoopHeroState.ReceivedVersion,
                ["ackedToPeer"] = CoopHeroState.AckedToPeer,
                ["ackDue"] = CoopHeroState.AckDue,
                ["appliedPlayer1"] = Fable2Bridge.HeroStateApplied(1),
                ["appliedPlayer2"] = Fable2Bridge.HeroStateApplied(2),
            },
        };
    }

    // The ops this game adds.
    public static readonly IReadOnlyList<string> Ops = ["goldencock", "coop"];
}
