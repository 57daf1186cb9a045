/*
 * A morph declared by a mod, with its range. It converts between weights and slider step indices,
 * and its Id and store key derive from the "Mod.Name" string.
 */
using System;

namespace Peldelix.Hero;

public sealed record ModMorph(string Mod, string Name, string Label, float Default, float Minimum, float Maximum, float Step)
{
    public string Scoped => Mod + '.' + Name;

    public uint Id => Engine_ModMorphs.Id(Scoped);

    public string StoreKey => Engine_ModMorphs.StoreKey(Id);

    public float Clamp(float weight)
    {
        // NaN or infinite weights fall back to Default.
        return !float.IsFinite(weight) ? Default : Math.Clamp(weight, Minimum, Maximum);
    }

    /// <summary>
    /// A 0..1 range with step 0.25 gives 5 positions; a non-positive step gives a two-position
    /// toggle between Minimum and Maximum.
    /// </summary>
    public int Steps => Step > 0.0f ? (int)MathF.Round((Maximum - Minimum) / Step) + 1 : 2;

    public int Index(float weight)
    {
        // With range 0..1 and step 0.25, weight 0.6 gives 2.4, which rounds to index 2.
        return Math.Clamp((int)MathF.Round((Clamp(weight) - Minimum) / Math.Max(Step, 1e-6f)), 0, Steps - 1);
    }

    public float Value(int index)
    {
        return Clamp(Step > 0.0f ? Minimum + Math.Clamp(index, 0, Steps - 1) * Step : (index >= 1 ? Maximum : Minimum));
    }
}
