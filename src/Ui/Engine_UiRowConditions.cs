namespace Peldelix.Ui;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary> Named facts that conditioned records compare against: the caller's own facts, and
/// facts a binding registered by name.
/// </summary>
public static class Engine_UiRowConditions
{
    /// <summary>
    /// The player-two fact.
    /// </summary>
    public const string PlayerTwo = "player-two";

    /// <summary>
    /// The co-op fact.
    /// </summary>
    public const string Coop = "coop";

    /// <summary>The online co-op fact.</summary>
    public const string CoopOnline = "coop.online";

    public const string CoopClient = "coop.client";

    /// <summary>The in-game fact.</summary>
    public const string InGame = "in-game";

    /// <summary>The has-gold fact. A name with no fact behind it reads false.</summary>
    public const string HasGold = "has-gold";

    /// <summary>Facts the builder tracks.</summary>
    public static readonly string[] BuilderFacts = [PlayerTwo];

    /// <summary>Facts the game's UI knows: the builder's, then the game's own.
    /// </summary>
    public static readonly string[] Game = BuilderFacts.Concat([Coop, CoopOnline, CoopClient, InGame, HasGold])
        .ToArray();

    /// <summary>
    /// Every read and write of this map takes its lock.
    /// </summary>
    private static readonly Dictionary<string, Func<bool>> Registered = new(StringComparer.Ordinal);

    /// <summary>
    /// Register the predicate that answers for a named fact; a later registration under the
    /// same name replaces it.
    /// </summary>
    public static void Register(string name, Func<bool> holds)
    {
        lock (Registered)
        {
            Registered[name] = holds;
        }
    }

    /// <summary>Every name a record may say: <see cref="BuilderFacts"/>, then the registered names.</summary>
    public static IReadOnlyList<string> Names
    {
        get
        {
            // Starts from BuilderFacts only. The other Game names appear only once something
            // registers them. Duplicates are skipped, so each name is listed once.
            var names = new List<string>(BuilderFacts);

            lock (Registered)
            {
                foreach (string name in Registered.Keys)
                {
                    if (!names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
            }

            return names;
        }
    }

    /// <summary>The names one <paramref name="when"/> spells OUT: signs stripped, empties skipped.</summary>
    public static IEnumerable<string> NamesIn(string when)
    {
        // TrimStart strips every leading '!', so "!!coop" yields "coop".
        foreach (string conjunct in when.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string name = conjunct.TrimStart('!').Trim();
            if (name.Length != 0)
            {
                yield return name;
            }
        }
    }

    /// <summary>Whether one <c>when</c> list holds: comma-separated names, all true; a leading ! reads NOT.
    /// An empty list holds. A name holds by the caller's <paramref name="facts"/> first, then by a
    /// registered predicate; any other name reads false.</summary>
    public static bool Holds(string? when, IReadOnlyDictionary<string, bool>? facts = null)
    {
        if (string.IsNullOrWhiteSpace(when))
        {
            return true;
        }

        foreach (string conjunct in when.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only one leading '!' is removed here.
            bool negated = conjunct.StartsWith('!');
            bool holds = Fact(negated ? conjunct[1..].Trim() : conjunct, facts);

            // A conjunct fails when its fact equals its negation flag. Example: "coop,!in-game"
            // with coop true and in-game false holds.
            if (holds == negated)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Caller's map first, registered facts second; a name nobody supplied reads FALSE.</summary>
    private static bool Fact(string name, IReadOnlyDictionary<string, bool>? facts)
    {
        // The caller's value wins over a registered predicate, even when it is false.
        if (facts != null && facts.TryGetValue(name, out bool held))
        {
            return held;
        }

        Func<bool>? custom;

        lock (Registered)
        {
            Registered.TryGetValue(name, out custom);
        }

        // The predicate is invoked after the lock is released, so a slow predicate does not hold
        // up Register or other lookups.
        return custom != null && custom();
    }

    /// <summary>What ONE pause-menu instance reads.</summary>
    public static IReadOnlyDictionary<string, bool> PauseFacts(bool playerTwo) => new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        [PlayerTwo] = playerTwo,
    };
}
