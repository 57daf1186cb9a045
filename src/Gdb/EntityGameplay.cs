using System.Collections.Generic;
using System.Linq;

namespace Peldelix.Gdb;

/// <summary>
/// Gameplay properties of an entity, read from the component templates it
/// inherits through.
/// </summary>
public sealed class EntityGameplay
{
    public uint CreatureComponent { get; set; }
    public uint HealthComponent { get; set; }
    public uint CombatComponent { get; set; }
    public uint FactionComponent { get; set; }
    public string FactionName { get; set; } = string.Empty;
    public string CombatProfileName { get; set; } = string.Empty;
    /// <summary>
    /// A list of pairs rather than a dictionary, so insertion order is kept and a label may repeat.
    /// </summary>
    public List<KeyValuePair<string, string>> CoreFields { get; } = new();
    public List<KeyValuePair<string, string>> CombatFields { get; } = new();
}
