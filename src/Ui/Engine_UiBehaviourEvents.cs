using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>
/// The authored behaviour elements of a screen, and when they fire: a behaviour fires on the
/// frame it goes live (drawn, and not closed by its window) after not being live.
/// </summary>
public sealed class Engine_UiBehaviourEvents
{
    /// <summary>One behaviour element: its ordinal, its event (the element's name) and the element it sits under.</summary>
    public sealed record Behaviour(int Ordinal, string Event, string ParentName);

    /// <summary>One firing of a behaviour.</summary>
    public sealed record Fired(int Ordinal, string Event, string ParentName);

    readonly bool[] _live;

    Engine_UiBehaviourEvents(List<Behaviour> behaviours)
    {
        Behaviours = behaviours;
        _live = new bool[behaviours.Count];
    }

    /// <summary>Every behaviour the screen carries, in ordinal order.</summary>
    public IReadOnlyList<Behaviour> Behaviours { get; }

    /// <summary>The behaviours of a screen, or null when it carries none.</summary>
    public static Engine_UiBehaviourEvents? For(Engine_UiScreen? screen)
    {
        if (screen == null)
            return null;
        var behaviours = new List<Behaviour>();
        foreach (UiNode node in screen.Nodes)
        {
            if (node.Type == BgfElementType.Behavior)
                behaviours.Add(new Behaviour(node.Ordinal, node.Name, node.Parent?.Name ?? string.Empty));
        }
        return behaviours.Count == 0 ? null : new Engine_UiBehaviourEvents(behaviours);
    }

    /// <summary>Forgets which behaviours were live, so each fires again the next time it goes live.</summary>
    public void Reset() => Array.Clear(_live);

    /// <summary>
    /// Reads which behaviours are live now; returns those that went live since the last call, or
    /// null when none did. Each that went live is also added to <paramref name="rose"/>.
    /// </summary>
    public List<Fired>? Observe(Func<int, bool> live, List<Behaviour>? rose = null)
    {
        List<Fired>? fired = null;
        for (int i = 0; i < Behaviours.Count; i++)
        {
            Behaviour behaviour = Behaviours[i];
            bool now = live(behaviour.Ordinal);
            if (now && !_live[i])
            {
                rose?.Add(behaviour);
                (fired ??= new List<Fired>()).Add(new Fired(behaviour.Ordinal, behaviour.Event, behaviour.ParentName));
            }
            _live[i] = now;
        }
        return fired;
    }

    /// <summary>As <see cref="Observe(Func{int, bool}, List{Behaviour})"/>, with liveness read from a drawn mask.</summary>
    public List<Fired>? Observe(IReadOnlyList<bool>? drawn, List<Behaviour>? rose)
        => Observe(ordinal => drawn != null && ordinal >= 0 && ordinal < drawn.Count && drawn[ordinal], rose);
}
