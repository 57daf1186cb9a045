/*
 * Holds an immutable snapshot of the hero's vitals: gold, health, base alignment values,
 * attributes, and per-pool experience and ability arrays. Known tests for a nonzero Hero. Spent
 * takes a pool's earned experience minus its available experience.
 */
using System.IO.MemoryMappedFiles;

namespace Peldelix.Host;

public static partial class HostBridge
{
    public readonly partial record struct HeroVitals(uint Hero, int Gold, float Health, float BaseHealth,
                          float MaxHealth, bool Invulnerable, bool CantDie,
                          float MoralityBase, float PurityBase, int RenownBase,
                          float MoralityMin, float MoralityMax, float PurityMin,
                          float PurityMax, float Strength, float Skill, float Will,
                          float[] ExperienceAvailable, float[] ExperienceEarned,
                          int[] AbilityLevels)
    {
        /// <summary>
        /// Each Pool value is an index into ExperienceAvailable and ExperienceEarned, so Will (3)
        /// needs arrays of at least four elements. For example, earned 100 with available 30 gives
        /// Spent 70.
        /// </summary>
        public enum Pool { General = 0, Strength = 1, Skill = 2, Will = 3 }

        /// <summary>False while nothing has been published yet (Hero is 0).</summary>
        public bool Known => Hero != 0;

        /// <summary>Experience spent per pool: earned − available.</summary>
        public float Spent(Pool pool) =>
            ExperienceEarned[(int)pool] - ExperienceAvailable[(int)pool];
    }
}
