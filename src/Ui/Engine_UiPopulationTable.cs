using System.Collections.Generic;

namespace Peldelix.Ui;

// A table population: the script that owns the table, the row highlighted on page one, and the rows.
public sealed class Engine_UiPopulationTable
{
    public required string Script { get; init; }
    /// <summary>
    /// Without an init value the first row, index 0, is highlighted.
    /// </summary>
    public int HighlightIndex { get; init; }
    public List<Entry> Entries { get; init; } = new();

    public sealed class Entry
    {
        public required string Name { get; init; }
        /// <summary>
        /// Parent defaults to an empty string rather than null.
        /// </summary>
        public string Parent { get; init; } = string.Empty;
        public required string TextTag { get; init; }            // the slot the row text binds
        public required string IconTexture { get; init; }        // the row's icon texture
        public required Engine_UiMenuConstants.EventType EventType { get; init; } // the row command's event
    }
}
