/*
 * Stores the latest colour and multisample attachment ids, asks the model for a colour route, and
 * returns that route with a first-refusal flag.
 */
using Godot;

namespace Peldelix.Lighting;

public partial class Engine_PostFxEffect
{
    /// <summary>Remembers the scene colour attachment and the route chosen for it; an unusable
    /// route is reported only the first time it is seen.</summary>
    internal sealed partial class ColourLayerContract
    {
        internal ColourLayerDecision Inspect(
            ulong colourId,
            RenderingDevice.DataFormat format,
            RenderingDevice.TextureUsageBits usage,
            RenderingDevice.TextureUsageBits? msaaUsage = null,
            ulong msaaId = 0)
        {
            // A zero id returns Unusable without notifying and leaves the stored ids, route and
            // reported flag unchanged.
            if (colourId == 0)
                return new ColourLayerDecision(
                    Engine_PostFxModel.ColourRoute.Unusable,
                    false);

            _colourId = colourId;
            _msaaId = msaaId;
            _haveColour = true;
            // Multisample usage is passed only with a nonzero multisample id; otherwise null.
            _route = Engine_PostFxModel.ChooseColourRoute(
                format,
                usage,
                msaaId == 0 ? null : msaaUsage
            );

            var notifyRefusal = _route == Engine_PostFxModel.ColourRoute.Unusable
                                && !_reportedRefusal;
            // The flag never resets, so only the first Unusable result requests a report.
            _reportedRefusal |= notifyRefusal;
            return new ColourLayerDecision(_route, notifyRefusal);
        }
    }
}
