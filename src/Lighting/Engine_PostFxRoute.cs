using System;
using System.Text.Json;
using System.Threading;
using Godot;

namespace Peldelix.Lighting;

// Whether the entity layers reach the screen, and the switch that forces them on.
//
// The route the post-processing model measured is published here. Before anything is measured the
// state is Unknown; a measured route is Usable or Unusable. The layers reach the screen when the route
// is Usable, or when the legacy switch is set.
public static class Engine_PostFxRoute
{
    // What a request reads and writes. A request without the key changes nothing.
    public const string LegacyRequestKey = "fxLegacyLayers";

    public enum State
    {
        Unknown = 0,
        Usable = 1,
        Unusable = 2
    }

    /// <summary>
    /// Writers take the lock, while readers only use volatile reads of _state.
    /// </summary>
    static readonly object Gate = new();
    static object _owner;
    static int _state;

    public static bool LegacyLayers { get; set; }

    public static State Current => (State)Volatile.Read(ref _state);

    /// <summary>
    /// Unknown and Unusable both keep the layers off unless the legacy switch is set.
    /// </summary>
    public static bool LayersReachScreen => Allows(LegacyLayers, Current);

    public static bool Allows(bool legacy, State state) => legacy || state == State.Usable;

    /// <summary>
    /// Any route other than the default value counts as Usable.
    /// </summary>
    public static State Of(Engine_PostFxModel.ColourRoute route) =>
        route != default ? State.Usable : State.Unusable;

    // Records the owner's measured route. Nothing is written when the same owner publishes the same
    // state again.
    internal static void Publish(object owner, Engine_PostFxModel.ColourRoute route)
    {
        var state = (int)Of(route);
        // A repeat publication from the same owner returns before the lock is taken.
        if (ReferenceEquals(Volatile.Read(ref _owner), owner) && Volatile.Read(ref _state) == state) return;

        lock (Gate)
        {
            Volatile.Write(ref _owner, owner);
            Volatile.Write(ref _state, state);
        }
    }

    // Releasing the model takes the verdict with it, but only when it is the one that published it.
    internal static void Withdraw(object owner)
    {
        lock (Gate)
        {
            // If a newer owner has published since, this owner's withdrawal leaves that newer
            // verdict in place.
            if (!ReferenceEquals(_owner, owner)) return;
            Volatile.Write(ref _owner, null);
            Volatile.Write(ref _state, (int)State.Unknown);
        }
    }

    // Absent leaves the route alone: a request that says nothing about it must not change it. Anything
    // that is not a boolean is a mistake worth naming rather than a quiet no.
    internal static bool? ReadRequest(JsonElement request)
    {
        // TryGetProperty throws when the request is not a JSON object.
        if (!request.TryGetProperty(LegacyRequestKey, out var element)) return null;
        // A JSON null, a number or a string all throw; only true and false are accepted.
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new ArgumentException($"{LegacyRequestKey} must be a boolean.");

        return element.GetBoolean();
    }
}
