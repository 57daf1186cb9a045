/*
 * Holds a mod's title, version, author, description, and its Requires and After lists, each
 * starting empty rather than null.
 */
using System.Text.Json.Serialization;

namespace Peldelix.Mods;

public sealed class ModMetadata
{
    public string Title = string.Empty, Version = string.Empty,
                  Author = string.Empty, Description = string.Empty;
    public List<ModRequirement> Requires = new();
    public List<string> After = new();
}
