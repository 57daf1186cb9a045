using System.Collections.Generic;
using System.Globalization;
using Peldelix.Core;

namespace Peldelix.Titles.Fable2;

/// Text, shows and sounds written into GUI screens, keyed by the element's name hash.
///
/// The written names win over what a screen's nodes say; a widget keeps what the nodes say
/// when nothing has written the name. The epilogue's gold and reward rows, the episode prompt,
/// the loading-tip set and the last asked sound cue are served beside them.
public sealed class Engine_UiGuiScreens
{
	/// <summary>
	/// Both maps are keyed by the name's FNV hash, so a read must use the same spelling the write
	/// used.
	/// </summary>
	readonly Dictionary<uint, string> _text = new();
	readonly Dictionary<uint, bool> _shown = new();

	/// Bumps when something served changes.
	public ulong Generation { get; private set; }

	/// The text a widget shows for its element; null means the nodes' own.
	public string Text(string element) =>
		_text.TryGetValue(Engine_GameHash.Fnv1(element), out var t) ? t : null;

	/// The show a screen serves over its nodes; null means the nodes' own markup.
	public bool? Shown(string element) =>
		_shown.TryGetValue(Engine_GameHash.Fnv1(element), out var s) ? s : null;

	/// SetScreenText: every write, named as the game names the element.
	public void StateText(string element, string display)
	{
		_text[Engine_GameHash.Fnv1(element)] = display;
		Generation++;
	}

	/// SetScreenShow: every write, named as the game names the element.
	public void StateShown(string element, bool shown)
	{
		_shown[Engine_GameHash.Fnv1(element)] = shown;
		Generation++;
	}

	/// The episode page: title, three description lines, the two buttons' text and the image.
	public bool EpisodeUp { get; private set; }
	public string EpisodeOffer { get; private set; } = string.Empty;
	public string EpisodeImage { get; private set; } = string.Empty;

	public void ShowEpisode(string title, string line1, string line2, string line3, string buttonText, string offer, string image, string continueText)
	{
		StateText("EpisodeTitle", title);
		StateText("EpisodeDescription01", line1);
		StateText("EpisodeDescription02", line2);
		StateText("EpisodeDescription03", line3);
		StateText("EpisodeDownloadButton", buttonText);
		StateText("EpisodeContinueButton", continueText);
		EpisodeImage = image;
		EpisodeOffer = offer;
		EpisodeUp = true;
		Generation++;
	}

	public void HideEpisode()
	{
		// Hiding an already hidden page leaves Generation alone, so observers see no change.
		if (!EpisodeUp)
			return;
		EpisodeUp = false;
		Generation++;
	}

	/// The string set the rotating loading tip reads.
	public string LoadingTipGroup { get; private set; } = "GUI_SCREEN_LOADING_TIPS";
	/// <summary>
	/// An empty name is ignored and the current group stays; re-setting the same group does not
	/// bump Generation.
	/// </summary>
	public void SetLoadingTipGroup(string name) { if (name.Length != 0 && name != LoadingTipGroup) { LoadingTipGroup = name; Generation++; } }

	/// The cues the screens ask the game's audio manager to play.
	public int SoundsAsked { get; private set; }
	public string Sound { get; private set; } = string.Empty;

	public void PlaySound(string name)
	{
		// An empty cue is ignored. SoundsAsked counts every other ask, so a cue repeated by name
		// still shows up as a new request.
		if (name.Length == 0)
			return;
		Sound = name;
		SoundsAsked++;
		Generation++;
	}

	/// The rewards the episode transition just granted, the gold excluded: one visible row each.
	public int EpilogueRewards { get; private set; }

	// The epilogue's gold row is blanked when there is no gold.
	public void SetEpilogueGold(int gold, string goldLabel)
	{
		// Zero gold blanks both the label and the amount. Any other value, negative included, is
		// shown.
		StateText("EpilogueRenown", gold == 0 ? string.Empty : goldLabel);
		StateText("EpilogueRenownAmt", gold == 0 ? string.Empty : gold.ToString(CultureInfo.InvariantCulture));
	}

	public void AddEpilogueReward(string display)
	{
		// The first reward fills EpilogueItem1 and every later one rewrites EpilogueItem2. With
		// three rewards, Item1 holds the first, Item2 the third, and the count reads 3.
		var element = ++EpilogueRewards > 1 ? "EpilogueItem2" : "EpilogueItem1";
		StateShown(element, true);
		StateText(element, display);
	}

	public string Describe() =>
		$"{_text.Count} text, {_shown.Count} shown, epilogue rewards {EpilogueRewards}, " +
		$"episode {(EpisodeUp ? EpisodeOffer.Length == 0 ? "up" : "up " + EpisodeOffer : "off")}, " +
		$"tips '{LoadingTipGroup}'";
}
