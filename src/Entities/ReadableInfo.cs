using System.Collections.Generic;
using Godot;
using Peldelix.Models;

namespace Peldelix.Entities
{
    /// <summary>
    /// What a grouped tag's header chunk carries besides its string list: the tags-record hash, the
    /// hashed-tag list, the concordant tags resolved per entry, and the text entries.
    /// </summary>
    public sealed class ReadableInfo
    {
        public uint TagsRecordHash { get; set; }
        /// <summary>
        /// Entry i of ResolvedTags is the substitute for entry i here. An empty ResolvedTags means
        /// no substitutes were read.
        /// </summary>
        public List<uint> TagHashes { get; } = new List<uint>();

        /// <summary>
        /// The concordant (substitute) tag per hashed-tag list entry. Empty for dumps without that block.
        /// </summary>
        public List<uint> ResolvedTags { get; } = new List<uint>();
        public List<string> Texts { get; } = new List<string>();
    }
}
