/*
 * Remembers, for each Godot Environment, the last float key written in each of four groups, so
 * that Android callers can skip writes that repeat the last one. The ConditionalWeakTable ties
 * these entries to each environment's lifetime.
 */
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Environment = Godot.Environment;

namespace Peldelix.AndroidRuntime;

public static class AndroidEnvironmentWrites
{
    public const int Groups = 4;
    private static readonly ConditionalWeakTable<Environment, Seen> _seen = new();
    /// <summary>
    /// Off Android this always returns false and records nothing. group must be between 0 and 3.
    /// </summary>
    public static bool Unchanged(Environment environment, int group, float key)
    {
        return Engine_Platform.IsAndroid && Record(_seen.GetOrCreateValue(environment), group, key);
    }
    /// <summary>
    /// Returns true only when the group was already recorded with an equal key; otherwise it stores
    /// the key and returns false. A NaN key never compares equal, so it always counts as changed.
    /// </summary>
    public static bool Record(Seen s, int group, float key)
    {
        if (s.Has[group] && s.Key[group] == key)
        {
            return true;
        }
        s.Has[group] = true;
        s.Key[group] = key;
        return false;
    }
    public sealed class Seen
    {
        public readonly float[] Key = new float[AndroidEnvironmentWrites.Groups];
        public readonly bool[] Has = new bool[AndroidEnvironmentWrites.Groups];
    }
}
