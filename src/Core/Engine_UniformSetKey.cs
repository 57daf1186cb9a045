using Godot;

namespace Peldelix.Core
{
    /// <summary>
    /// Caches a uniform set keyed by its exact ordered resources.
    /// </summary>
    public sealed class Engine_UniformSetKey
    {
        private readonly Rid[] _resources;
        private Rid _set;

        /// <summary>resources is the fixed ordered descriptor length; reuse must match exactly.</summary>
        public Engine_UniformSetKey(int resources)
        {
            _resources = new Rid[resources];
        }

        /// <summary>A length change or dependency miss invalidates and returns empty.</summary>
        public Rid For(RenderingDevice rd, System.ReadOnlySpan<Rid> resources)
        {
            // Reuse needs a live set and the same Rids in the same order.
            var reuse = _set.IsValid && resources.Length == _resources.Length;
            for (var index = 0; reuse && index < resources.Length; index++)
            {
                reuse = resources[index] == _resources[index];
            }
            // The device can invalidate the set when a dependency is freed, so matching Rids alone
            // is not enough.
            if (reuse && rd.UniformSetIsValid(_set))
            {
                return _set;
            }
            // A span longer than the constructor length throws here. A default return means the
            // caller must create a set and pass it to Hold.
            resources.CopyTo(_resources);
            _set = default;
            return default;
        }

        /// <summary>Stores the newly created set for the current resources and returns it.</summary>
        public Rid Hold(Rid set)
        {
            // Assumes the set was built from the resources stored by the last For miss.
            return _set = set;
        }
    }
}
