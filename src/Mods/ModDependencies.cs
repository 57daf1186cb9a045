namespace Peldelix.Mods;

/// <summary>
/// Declared dependencies, enforced — F2, an authoring-surface step beyond
/// every existing client. Pascal reads none of it; mod.toml is a format
/// the server writes and Pascal never reads, so there is no shared
/// reference behaviour to reproduce, only a rule to keep.
/// </summary>
public readonly record struct ModDependencyProblem(string Mod, string Message);

/// <summary>
/// Mod names are compared ignoring case throughout.
/// </summary>
public static class ModDependencies
{
    /// <summary>
    /// Every unmet requirement among the enabled mods, in load order.
    /// Unmet ≠ fatal: a mod with a problem does not load, but the others
    /// still do — one author's missing dependency must not take the
    /// player's whole setup down with it.
    /// </summary>
    public static List<ModDependencyProblem> Check(ModLoadOrder order,
        IReadOnlyList<ModInstall> installed, IEnumerable<string>? onlyMods = null)
    {
        var problems = new List<ModDependencyProblem>();

        // Whose declarations to read — a live round carries only the
        // Lua names it can load, so a dependency declared by a
        // different kind must not trip that round's load
        var scope = onlyMods == null ? null :
            new HashSet<string>(onlyMods, StringComparer.OrdinalIgnoreCase);

        var byName = ByName(installed);
        foreach (var name in order.Enabled)
        {
            // Only names in scope are checked, and the scope match ignores case.
            if (scope != null && !scope.Contains(name))
            {
                continue;
            }

            // An enabled name with no install behind it reports no problem here.
            if (byName.TryGetValue(name, out var mod))
            {
                problems.AddRange(Unmet(mod, order, byName));
            }
        }

        return problems;
    }

    /// <summary>
    /// Whether one mod's declared dependencies are met by what is
    /// installed and enabled — the live-play check, which needs no
    /// load order of its own: the user's enabled list <i>is</i> the
    /// order there.
    /// </summary>
    public static List<ModDependencyProblem> CheckOne(ModInstall mod,
        ModLoadOrder order, IReadOnlyList<ModInstall> installed) =>
        Unmet(mod, order, ByName(installed)).ToList();

    static IEnumerable<ModDependencyProblem> Unmet(ModInstall mod,
        ModLoadOrder order, Dictionary<string, ModInstall> byName)
    {
        foreach (var requirement in mod.Metadata.Requires)
        {
            // The checks run as not installed, then disabled, then too old, and each requirement
            // yields at most one problem.
            if (!byName.TryGetValue(requirement.Name, out var dependency))
            {
                yield return new(mod.Name,
                    $"requires '{requirement.Name}', which is not installed");
                continue;
            }

            if (!order.Enabled.Contains(dependency.Name,
                    StringComparer.OrdinalIgnoreCase))
            {
                yield return new(mod.Name,
                    $"requires '{dependency.Name}', which is disabled");
                continue;
            }

            if (!requirement.Satisfied(dependency.Metadata.Version))
            {
                yield return new(mod.Name,
                    $"requires '{dependency.Name}' {requirement.MinVersion}" +
                    $" or newer; {(dependency.Metadata.Version.Length == 0 ?
                        "no version" : dependency.Metadata.Version)}" +
                    " is installed");
            }
        }
    }

    /// <summary>
    /// Rewrite the load order so every enabled mod follows what it
    /// depends on and what it is told to follow — F2, behind the
    /// "automatically sort" setting, met now that dependencies exist to
    /// sort against.
    ///
    /// Stable: mods with no constraint between them keep their order,
    /// which keeps an already-sorted list byte-for-byte unchanged.
    /// Requirements on missing mods and self-references constrain
    /// nothing. Returns false on a dependency cycle — the order is left
    /// alone and the cycle named, because guessing which of two
    /// contradictory declarations to break is the author's call.
    /// </summary>
    public static bool Sort(ModLoadOrder order, IReadOnlyList<ModInstall> installed,
        out string cycle)
    {
        cycle = string.Empty;
        var byName = ByName(installed);
        // The sort runs over the whole order, disabled mods included, so re-enabling one later
        // needs no re-sort.
        var names = order.Order.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var position = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < names.Count; i++)
        {
            // Distinct above keeps a name given twice (in any letter case) at its first position.
            position.TryAdd(names[i], i);
        }

        // edge: a must load before b. In-degree drives Kahn's algorithm.
        var successors = names.ToDictionary(name => name,
            _ => new List<string>(), StringComparer.OrdinalIgnoreCase);
        var predecessors = names.ToDictionary(name => name,
            _ => new List<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            if (!byName.TryGetValue(name, out var mod))
            {
                continue;
            }

            // Requires and After both become "load before" edges; the requirement's version plays
            // no part in the ordering.
            foreach (var target in mod.Metadata.Requires.Select(r => r.Name)
                .Concat(mod.Metadata.After))
            {
                // A target absent from the order, or the mod itself, adds no edge.
                if (!position.ContainsKey(target) ||
                    string.Equals(target, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The edge is keyed by the spelling used in the order, not the one the mod
                // declared.
                var before = names[position[target]];
                // A target named both in Requires and in After gives one edge, so each pair counts
                // once in the in-degree.
                if (successors[before].Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                successors[before].Add(name);
                predecessors[name].Add(before);
            }
        }

        var sorted = new List<string>(names.Count);
        var remaining = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            remaining[name] = predecessors[name].Count;
        }

        while (sorted.Count < names.Count)
        {
            string? next = null;
            // Picking the earliest ready name in the original order keeps the sort stable; an
            // already-sorted list is taken in place.
            foreach (var name in names)
            {
                if (remaining.TryGetValue(name, out var left) && left == 0)
                {
                    next = name;
                    break;
                }
            }

            if (next == null)
            {
                // Lists every mod still waiting on a predecessor, which can include mods that only
                // sit downstream of the cycle.
                cycle = string.Join(" -> ", remaining
                    .Where(entry => entry.Value > 0).Select(entry => entry.Key));
                // The order is untouched on a cycle. False with an empty cycle instead means the
                // list was already sorted.
                return false;
            }

            sorted.Add(next);
            remaining.Remove(next);
            foreach (var successor in successors[next])
            {
                if (remaining.ContainsKey(successor))
                {
                    remaining[successor]--;
                }
            }
        }

        // Compared ignoring case, so a result that differs only in letter case is not counted as a
        // change.
        var changed = !sorted.SequenceEqual(order.Order,
            StringComparer.OrdinalIgnoreCase);
        if (changed)
        {
            order.Order.Clear();
            order.Order.AddRange(sorted);
            // Enabled is re-aligned to the new order before returning.
            order.SyncEnabledWithOrder();
        }

        return changed;
    }

    static Dictionary<string, ModInstall> ByName(IReadOnlyList<ModInstall> installed)
    {
        var byName = new Dictionary<string, ModInstall>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in installed)
        {
            // On duplicate names, the first install wins.
            byName.TryAdd(mod.Name, mod);
        }

        return byName;
    }
}
