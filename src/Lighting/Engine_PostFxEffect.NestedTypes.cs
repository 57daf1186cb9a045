using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Lighting
{
    public partial class Engine_PostFxEffect : CompositorEffect
    {
        private static readonly (string nativePath, string childPath)[] NoFixups
            = Array.Empty<(string, string)>();

        // The sun disc's UV from the last classic frame.  x < 0 = off, which
        // is also the state before the first frame.
        public static Vector3 LastSunDisc { get; private set; } = new Vector3(-1f, -1f, -1f);

        private static readonly Engine_PostFxEffect[] _publishers = new Engine_PostFxEffect[2];
        private static volatile string _trapLastDump = string.Empty;

        private sealed class KeyedSet
        {
            private Rid _a, _b;
            public Rid Set { get; private set; } = new Rid();
            /// <summary>
            /// Also asks the device, so a set it no longer holds is a miss even when the keys
            /// match.
            /// </summary>
            public bool Matches(RenderingDevice rd, Rid a, Rid b) =>
                Set.IsValid && a == _a && b == _b && rd.UniformSetIsValid(Set);
            public void Replace(RenderingDevice rd, Rid a, Rid b,
                Rid shader, RDUniform[] uniforms)
            {
                // Freeing the old set first keeps at most one live set per KeyedSet.
                Release(rd);
                Set = Engine_RdCalls.UniformSet(rd, uniforms, shader, 0u);
                _a = a;
                _b = b;
            }
            public void Release(RenderingDevice rd)
            {
                if (Set.IsValid && rd.UniformSetIsValid(Set))
                    rd.FreeRid(Set);
                Set = new Rid();
                // Cleared keys keep Matches false until the next Replace.
                _a = _b = new Rid();
            }
        }

        // The colour-layer route a lift site takes, and whether its refusal
        // is to be reported.
        internal readonly record struct ColourLayerDecision(
            Engine_PostFxModel.ColourRoute Route, bool ReportRefusal)
        {
            internal bool Usable
                => Route != Engine_PostFxModel.ColourRoute.Unusable;
        }

        // The per-descriptor contract the decision observes, cached: it holds
        // only while the colour id and the MSAA id stay the same.
        internal sealed partial class ColourLayerContract
        {
            private ulong _colourId, _msaaId;
            private bool _haveColour;
            private Engine_PostFxModel.ColourRoute _route;
            private bool _reportedRefusal;

            internal bool TryGet(ulong colourId, out bool usable)
            {
                // Passes msaa id 0, so this only hits an entry stored under msaa id 0.
                bool have = TryGetRoute(colourId, 0ul,
                    out Engine_PostFxModel.ColourRoute route);
                usable = route != Engine_PostFxModel.ColourRoute.Unusable;
                return have;
            }

            internal bool TryGetRoute(ulong colourId, ulong msaaId,
                out Engine_PostFxModel.ColourRoute route)
            {
                route = Engine_PostFxModel.ColourRoute.Unusable;
                // A zero colour id is answered at once as Unusable and reported as known, without
                // consulting the cache.
                if (colourId == 0ul)
                    return true;
                // A hit needs a stored colour and both ids equal; a change in either is a miss.
                if (!_haveColour || _colourId != colourId || _msaaId != msaaId)
                    return false;
                route = _route;
                return true;
            }
        }
    }
}
