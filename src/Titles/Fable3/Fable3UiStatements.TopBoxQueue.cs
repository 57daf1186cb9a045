using System.Collections.Generic;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

public static partial class Fable3UiStatements
{
    public readonly record struct TopBoxMessage(
        uint Id,
        int Channel,
        uint Title,
        uint MainVtable,
        uint MainTag,
        float Lifetime,
        uint LabelA,
        uint LabelY,
        bool ShowA,
        bool HoldA,
        bool ShowY,
        bool HoldY,
        int Player);

    /// <summary>
    /// Ranked channels, the game's own grouping: the default handles, the cutscene notifications,
    /// the help system. The lowest channel with an entry is the one showing, and within a channel
    /// the newest is on top.
    /// </summary>
    public sealed class TopBoxQueue
    {
        /// <summary>
        /// Sorted by channel ascending, so enumeration meets the lowest channel first.
        /// </summary>
        private readonly SortedDictionary<int, List<TopBoxMessage>> _channels = new();

        public void Post(TopBoxMessage message)
        {
            if (!_channels.TryGetValue(message.Channel, out var list))
                _channels[message.Channel] = list = new List<TopBoxMessage>();
            // Appended, so the last entry in a list is the newest. Posting the same id twice keeps
            // both copies.
            list.Add(message);
        }

        /// <summary>The game's RemoveMessageById by unique handle.</summary>
        public void Remove(uint id)
        {
            // The id is removed from every channel. Emptied lists are kept, and Current skips
            // them.
            foreach (var list in _channels.Values)
                list.RemoveAll(message => message.Id == id);
        }

        public void Clear() => _channels.Clear();

        public TopBoxMessage? Current
        {
            get
            {
                // The first non-empty list is the lowest channel with an entry, and its last item
                // is the one up.
                foreach (var list in _channels.Values)
                    if (list.Count > 0)
                        return list[^1];
                return null;
            }
        }

        public int Count
        {
            get
            {
                var count = 0;
                foreach (var list in _channels.Values)
                    count += list.Count;
                return count;
            }
        }
    }
}
