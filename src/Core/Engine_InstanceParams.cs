using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace Peldelix.Core;

/// <summary>
///     A weak host-only memory of the instance shader parameters a watched node received,
///     remembered after each write so read-backs can skip the native trip. The memory is
///     weak-keyed, so nodes the engine has dropped (rebuilds, level swaps, pooled instances) cost
///     nothing and can never be read back as a ghost.
/// </summary>
public static class Engine_InstanceParams
{
    /// <summary>
    /// Weak keys: an entry lives only as long as its node, and the table itself never keeps a node
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GeometryInstance3D, Dictionary<StringName, Variant>> Held = new();

    /// <summary>Opt a multimesh instance into remembering what it receives.</summary>
    public static void Watch(GeometryInstance3D node)
    {
        // Creates the memo only if absent, so repeated Watch calls keep what is already
        // remembered.
        Held.GetValue(node, _ => new Dictionary<StringName, Variant>());
    }

    /// <summary>Write the parameter and remember it. A Nil restore evicts the remembered value
    /// instead of recording it, so a later read-back asks the node again.</summary>
    public static void Set(GeometryInstance3D node, StringName name, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil)
        {
            var start = Engine_ServerSyncs.Begin();
            node.SetInstanceShaderParameter(name, value);
            Engine_ServerSyncs.End(Engine_ServerSyncs.Site.InstanceParam, start);
            if (Held.TryGetValue(node, out var erased)) erased.Remove(name);
            return;
        }

        node.SetInstanceShaderParameter(name, value);
        // Unwatched nodes are written but not remembered.
        if (Held.TryGetValue(node, out var held)) held[name] = value;
    }

    /// <summary>Whether a value is remembered for this parameter on the node.</summary>
    public static bool Holds(GeometryInstance3D node, StringName name)
    {
        return Held.TryGetValue(node, out var held) && held.ContainsKey(name);
    }

    /// <summary>Read-back. A remembered value is exactly what the node holds - Godot does not rewrite
    /// instance parameters behind the engine's back - so it answers without the native trip; the net
    /// effect is doing less work, never changing an answer.</summary>
    public static Variant Get(GeometryInstance3D node, StringName name)
    {
        // Unwatched nodes and names without a remembered value fall through to the timed native
        // read.
        if (Held.TryGetValue(node, out var held) && held.TryGetValue(name, out var value)) return value;

        var start = Engine_ServerSyncs.Begin();
        var result = node.GetInstanceShaderParameter(name);
        Engine_ServerSyncs.End(Engine_ServerSyncs.Site.InstanceParam, start);
        return result;
    }
}
