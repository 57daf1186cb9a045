using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Physics;

namespace Peldelix.AndroidRuntime
{
    // Lands every cloth body's result at RenderingServer's FramePreDraw.
    public static class AndroidClothLand
    {
        public const string Key = "android_cloth_land_predraw";
        public const string Phase = "cloth_land_predraw";
        public static bool AtPreDraw { get; private set; }

        // A concern, not a pipeline stage: it reads its own line and touches nothing else.
        public static bool Configured(IReadOnlyDictionary<string, string> values) =>
            Engine_PeldelixConfig.Bool(values, Key, false);

        // Once per process; a later game in the same engine keeps the subscription.
        public static void Apply(IReadOnlyDictionary<string, string> values)
        {
            if (AtPreDraw || !Configured(values))
            {
                return;
            }

            // Subscribing a second time would run Land twice per frame, so AtPreDraw guards it.
            RenderingServer.FramePreDraw += Land;
            AtPreDraw = true;
        }

        private static void Land()
        {
            // Timed under Phase, so landing shows up as its own frame phase.
            using (Engine_FramePhases.Measure(Phase))
            {
                Engine_ClothBody.LandAll();
            }
        }
    }
}
