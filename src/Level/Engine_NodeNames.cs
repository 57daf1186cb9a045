using System.Runtime.CompilerServices;
using Godot;

namespace Peldelix.Level;

/// <summary>
/// A node's name as a string, kept per node so a per-frame walk does not convert the same
/// StringName again every frame. A renamed node gets its new name.
/// </summary>
public static class Engine_NodeNames
{
    private sealed class Known
    {
        public StringName Name = null!;
        public string Text = string.Empty;
    }

    private static readonly ConditionalWeakTable<Node, Known> Names = new();

    public static string Of(Node node)
    {
        StringName name = node.Name;
        var known = Names.GetOrCreateValue(node);
        if (known.Name != name)
        {
            known.Name = name;
            known.Text = name.ToString();
        }
        return known.Text;
    }
}
