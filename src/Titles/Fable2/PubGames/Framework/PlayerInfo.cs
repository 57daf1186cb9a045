using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Players kept in a dense list indexed by their numeric id.
/// </summary>
public sealed class PlayerInfo
{
    private readonly List<Player?> _players = new();

    public Int32 NumPlayers => _players.Count;

    public void AddPlayer(Int32 id, Player player)
    {
        // Pads with null entries so that an id always equals its index. Adding id 5 to an empty
        // list gives six slots, with 0 to 4 left null.
        while (_players.Count <= id)
        {
            _players.Add(null);
        }

        _players[id] = player;
    }

    public void RemovePlayer(Int32 id)
    {
        // Leaves a null hole instead of shifting entries, so other ids keep their index and
        // NumPlayers does not shrink.
        if (id >= 0 && id < _players.Count)
        {
            _players[id] = null;
        }
    }

    public Player? GetPlayer(Int32 id)
    {
        return id >= 0 && id < _players.Count ? _players[id] : null;
    }

    public void UnseatPlayer(Int32 id)
    {
        Player? player = GetPlayer(id);

        if (player != null)
        {
            player.IsSeated = false;
        }
    }

    /// <summary>
    /// Picks an unseated player, starting the search at a random index.
    /// The player list always puts the human at index 0, so the walk
    /// starts at 1 and wraps once.
    /// </summary>
    public Player? GetNewUnseatedPlayer(IPubRandom random)
    {
        // With no entries, or only slot 0, there is nobody other than the human to pick.
        if (_players.Count <= 1)
        {
            return null;
        }

        // If NextDouble returns a value in [0,1), four slots give a start of 1, 2 or 3, and slot 0
        // is never the start.
        Int32 start = (Int32)System.Math.Floor(random.NextDouble() * (_players.Count - 1)) + 1;
        Int32 index = start;

        do
        {
            Player? player = GetPlayer(index);

            if (player != null && !player.IsSeated)
            {
                return player;
            }

            index++;

            // Wraps to 1, not 0, so the human slot is never returned.
            if (index >= _players.Count)
            {
                index = 1;
            }
        }
        while (index != start);

        // Reached when every slot from 1 up is empty or already seated.
        return null;
    }
}
