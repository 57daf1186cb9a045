using System.Collections.Generic;
using System.Linq;
using Peldelix.Core;

namespace Peldelix.Launcher.Core;

/// <summary>
/// The runtime settings the launcher allows — the native set and the Godot set, together.
///
/// <para>Every definition carries the titles it applies to. <see cref="All"/> is everything the
/// launcher knows about, and <see cref="For"/> is what one title's settings show.</para>
/// </summary>
public static class RuntimeCVarSet
{
    /// <summary>
    /// Stays null until All is first read or Refresh runs. For and Active filter this cached list
    /// on every call, so they always see the latest Refresh.
    /// </summary>
    private static IReadOnlyList<RuntimeCVarDefinition>? _all;

    /// <summary>Every known definition, built once and cached.</summary>
    public static IReadOnlyList<RuntimeCVarDefinition> All => _all ??= Build();

    /// <summary>One title's settings: the definitions that apply to it.</summary>
    public static IReadOnlyList<RuntimeCVarDefinition> For(Engine_Title title)
        => All.Where(definition => definition.AppliesTo(title)).ToList();

    /// <summary>The running title's settings.</summary>
    public static IReadOnlyList<RuntimeCVarDefinition> Active => For(Engine_Title.Active);

    /// <summary>Rebuilds the cached list, using <paramref name="modsRootsByTitleKey"/> for the mod bindings.</summary>
    public static void Refresh(IReadOnlyDictionary<string, string>? modsRootsByTitleKey = null)
        => _all = Build(modsRootsByTitleKey);

    /// <summary>
    /// Every definition: the native set, the Godot rows that have no native counterpart, and the
    /// mod bindings whose names are not already taken.
    /// </summary>
    private static IReadOnlyList<RuntimeCVarDefinition> Build(
        IReadOnlyDictionary<string, string>? modsRootsByTitleKey = null)
    {
        // Native definitions win a name clash: a Godot row is kept only when no native row has the
        // same name.
        List<RuntimeCVarDefinition> all =
            RuntimeCVars.Definitions
                .Concat(RuntimeCVarsGodot.Definitions.Where(godot =>
                    !RuntimeCVars.Definitions.Any(native => native.Name == godot.Name)))
                .ToList();

        // Each mod binding is checked against the list as it grows, so a name already held by a
        // native row, a Godot row or an earlier mod binding keeps that first holder.
        if (modsRootsByTitleKey is null)
            all.AddRange(RuntimeCVarsGodot.ModBindings(null).Where(mod =>
                all.All(known => known.Name != mod.Name)));
        else
            all.AddRange(RuntimeCVarsGodot.ModBindings(modsRootsByTitleKey).Where(mod =>
                all.All(known => known.Name != mod.Name)));

        return all;
    }
}
