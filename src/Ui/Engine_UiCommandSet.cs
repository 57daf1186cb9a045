using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldelix.Ui;

/// <summary>
/// Runs one verb: the argument is what follows a prefix verb's name (empty for an exact
/// verb), the context the row the command came from.
/// </summary>
public delegate Engine_UiCommandResult Engine_UiCommandHandler(
    string Argument, Engine_UiCommandContext Context);

public sealed class Engine_UiCommandSet
{
    // One ordinal map answers both shapes: an exact verb, and a prefix verb with its
    // argument after the colon; the longest prefix verb of several to match wins (Find).
    private readonly Dictionary<string, (Engine_UiVerb Verb, Engine_UiCommandHandler Handler)> _verbs =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Registers a verb. Fails - returns false, nothing replaced - where the name is empty,
    /// or where the name is held by a verb the game owns and the new one is not the game's.
    /// </summary>
    public bool Register(Engine_UiVerb verb, Engine_UiCommandHandler handler)
    {
        // An empty name could never match, because Match and Run turn away an empty command before
        // any lookup.
        if (verb.Name.Length == 0) return false;

        lock (_verbs)
        {
            // Only a verb whose Owner is "game" may replace a game-owned one; mods may replace
            // each other, and the game may replace a mod's verb.
            if (_verbs.TryGetValue(verb.Name, out var have)
                && have.Verb.Owner == "game"
                && verb.Owner != "game") return false;

            _verbs[verb.Name] = (verb, handler);
            return true;
        }
    }

    /// <summary>Drops a verb this owner registered; true where one was removed</summary>
    public bool Unregister(string name, string owner)
    {
        // Game-owned verbs can never be removed, even when the caller passes "game"; a name held
        // by another owner is left alone.
        lock (_verbs)
            return _verbs.TryGetValue(name, out var have)
                && have.Verb.Owner == owner
                && owner != "game"
                && _verbs.Remove(name);
    }

    public IReadOnlyList<Engine_UiVerb> Verbs
    {
        // Returns a sorted snapshot, so callers can walk it without holding the lock.
        get { lock (_verbs) return _verbs.Values.Select(v => v.Verb).OrderBy(v => v.Name, StringComparer.Ordinal).ToList(); }
    }

    /// <summary>
    /// Parses one command string against the set: an exact verb first, else the longest
    /// prefix verb it starts with; null where none matches.
    /// </summary>
    public (Engine_UiVerb Verb, string Argument)? Match(string command)
    {
        if (string.IsNullOrEmpty(command)) return null;
        var hit = Find(command);
        if (hit == null) return null;
        (Engine_UiVerb verb, Engine_UiCommandHandler _) = hit.Value;
        // An exact verb slices from the end of the command, giving an empty argument;
        // "setting:set:volume=3" gives "volume=3".
        return (verb, command[(verb.IsPrefix ? verb.Name.Length : command.Length)..]);
    }

    private (Engine_UiVerb Verb, Engine_UiCommandHandler Handler)? Find(string command)
    {
        lock (_verbs)
        {
            // A prefix name written alone, such as "Net:", skips this branch, but the scan below
            // still matches it with an empty argument.
            if (_verbs.TryGetValue(command, out var exact) && !exact.Verb.IsPrefix)
                return exact;

            (Engine_UiVerb Verb, Engine_UiCommandHandler Handler)? longest = null;
            // This scans every verb. Two matching prefixes of equal length would be the same key,
            // so the longest is unique.
            foreach ((string name, var entry) in _verbs)
                if (entry.Verb.IsPrefix && command.StartsWith(name, StringComparison.Ordinal)
                    && (longest == null || name.Length > longest.Value.Verb.Name.Length))
                    longest = entry;
            return longest;
        }
    }

    /// <summary>
    /// Runs one command string: NotOurs where no verb matches, Refused where the verb does
    /// not run on the row's list or a mod's handler throws, else the handler's answer.
    /// </summary>
    public Engine_UiCommandResult Run(string command, Engine_UiCommandContext context)
    {
        (Engine_UiVerb verb, Engine_UiCommandHandler handler)? hit =
            string.IsNullOrEmpty(command) ? null : Find(command);
        if (hit is not { } found)
            return Engine_UiCommandResult.NotOurs;

        (Engine_UiVerb verb, Engine_UiCommandHandler handler) = found;
        // This check runs before the handler. Lists is never empty here, because an empty set
        // passes RunsOn.
        if (!verb.RunsOn(context.List))
            return Engine_UiCommandResult.Refused(
                $"'{verb.Name}' runs on the {string.Join(" or ", verb.Lists.Select(ListName))} only; " +
                $"this row is on the {ListName(context.List)}");

        string argument = command[(verb.IsPrefix ? verb.Name.Length : command.Length)..];
        // Only mod handlers are caught; an exception from a game-owned handler reaches the caller.
        try
        {
            // The handler gets the full command in Context.Command as well as the sliced argument.
            return handler(argument, context with { Command = command });
        }
        catch (Exception e) when (verb.Owner != "game")
        {
            // a throwing mod handler is its refusal to give, not a host crash
            return Engine_UiCommandResult.Refused($"'{verb.Name}' ({verb.Owner}) failed: {e.Message}");
        }
    }

    /// <summary>The list's name, for the refusal text</summary>
    public static string ListName(Engine_UiCommandList list) => list switch
    {
        Engine_UiCommandList.FrontEnd => "front-end list",
        Engine_UiCommandList.Pause    => "pause list",
        Engine_UiCommandList.Screen   => "screen list",
        Engine_UiCommandList.HostList => "host list",
        _                             => "screen's own buttons",
    };
}
