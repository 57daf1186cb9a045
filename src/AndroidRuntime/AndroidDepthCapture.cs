// Purpose: Picks the compositor effect callback stage for the depth capture by rendering method.

namespace Peldelix.AndroidRuntime;

using Godot;

public static class AndroidDepthCapture
{
	// The mobile renderer uses the pre-transparent stage, every other method the post-opaque one.
	public static CompositorEffect.EffectCallbackTypeEnum CallbackType(string renderingMethod)
	{
		// Only an exact, case-sensitive "mobile" selects PreTransparent. Any other string, null
		// included, gets PostOpaque.
		return renderingMethod == "mobile" ? CompositorEffect.EffectCallbackTypeEnum.PreTransparent : CompositorEffect.EffectCallbackTypeEnum.PostOpaque;
	}
}
