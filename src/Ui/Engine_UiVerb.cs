using System.Collections.Generic;
using System.Linq;

namespace Peldelix.Ui;

/// <summary>
/// One verb: its name (a name ending in a colon takes an argument after it), how it is
/// written, what it does, the lists it runs on (none meaning any) and who registered it
/// </summary>
public sealed record Engine_UiVerb(
    string                                 Name,
    string                                 Usage,
    string                                 Description,
    IReadOnlyList<Engine_UiCommandList>    Lists,
    string                                 Owner = "game")
{
    /// <summary>
    /// For a prefix verb the text after the name is the argument, e.g. "Opens:" on "Opens:pause"
    /// gives "pause".
    /// </summary>
    public bool IsPrefix => Name.EndsWith(':');

    /// <summary>
    /// An empty Lists set, such as Anywhere, admits every list.
    /// </summary>
    public bool RunsOn(Engine_UiCommandList list) => Lists.Count == 0 || Lists.Contains(list);
}
