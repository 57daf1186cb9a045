using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// The targeted query prompt and its options, published from the host's query state; the
/// prompt fades in or out when its presence changes.
public static class Engine_UiHudTargetedQuery
{
	/// <summary>
	/// Shared by every caller, so the first known publish always fades.
	/// </summary>
	static bool _wasUp;
	static bool _known;

	public static void Publish(HostBridge.TargetedQuery query, Engine_HudValues values)
	{
		// An unknown query leaves everything as last stated.
		if (!query.Known)
			return;
		var up = query.Present;
		State(values, "TargetedQuery", up);
		if (up != _wasUp || !_known)
		{
			// 1 fades in and 2 fades out.
			values.StateFade(Engine_GameHash.Fnv1("TargetedQuery"), up ? 1 : 2);
			_wasUp = up;
			_known = true;
		}
		State(values, "TargetedGift", query.Gift);
		State(values, "TargetedQueryButton", query.Button);
		State(values, "TargetedDivorce", query.Divorce);
		State(values, "TargetedMarry", query.Marry);
		// The slide set is only stated for a real entity and a positive set.
		if (query.Entity != 0u && query.SlideSet > 0)
			values.StateSlideSet(Engine_GameHash.Fnv1("TargetedQuery"), query.SlideSet);
	}

	static void State(Engine_HudValues values, string name, bool on)
		=> values.StateVisible(Engine_GameHash.Fnv1(name), on);
}
