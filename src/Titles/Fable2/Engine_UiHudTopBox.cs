using System;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Publishes the game's top prompt box into the HUD values: the title and body
/// text the front record carries, and the A / Y keycaps with their hold meters.
/// A host notice can take the box in place of a game record.
/// </summary>
public static class Engine_UiHudTopBox
{
	/// <summary>
	/// The text wrap width — centered has no fixed right edge, so this stands
	/// in for one.
	/// </summary>
	public const float WrapWidth = 1076.4f;

	/// <summary>
	/// The rail's mesh height range — 38 at rest, 118 revealed.
	/// </summary>
	public static readonly Vector2 HeightRange = new(38f, 117.99999f);

	// Declared in source order rather than alphabetically.
	private static readonly string[] BoxToggles =
	[
		"ButtonOnly",
		"TopTitle",
		"TopMain",
		"RightTopButtonVisible",
		"LeftTopButtonVisible",
		"RightTopButtonIsY",
		"RightTopButtonMeterVisible",
		"LeftTopButtonMeterVisible",
		"RightTopButtonHeld",
		"LeftTopButtonHeld",
	];

	// SpellAssignerInfo: the will's name on the spell blade. The spell blade
	// draws it, so it never raises the banner.
	public const uint SpellAssignerInfoHash = 0xF2BA95B7;

	/// <summary>The channel of the interaction prompt.</summary>
	public const int InteractionPromptChannel = 7;

	/// <summary>
	/// Publish keeps its state across calls: _wasUp for the fade edge, _shown for the name hash
	/// last logged, with 0 meaning none.
	/// </summary>
	private static bool _wasUp;
	private static uint _shown;

	/// <summary>How a publish cycle logs; defaults to Godot's print.</summary>
	public static Action<string> Log { get; set; } = line => GD.Print(line);

	public static void Publish(Fable2Bridge.TopBoxFront front, bool aHeld, bool yHeld, Engine_HudValues values, Engine_BabelDatabase? strings, string? hostNotice = null) =>
		Publish(front, aHeld, yHeld, values, strings, hostNotice,
			() => Fable2Bridge.GetTopBoxBody());

	/// <summary>
	/// readBody runs only for a game record off the interaction channel.
	/// </summary>
	public static void Publish(Fable2Bridge.TopBoxFront front, bool aHeld, bool yHeld, Engine_HudValues values, Engine_BabelDatabase? strings, string? hostNotice, Func<Fable2Bridge.TopBoxBody> readBody)
	{
		// The will name rides the front record but is never the banner's;
		// any other present record is.
		bool willName = front.Known && front.Present && front.NameHash == SpellAssignerInfoHash;
		bool gameRecord = front.Known && front.Present && !willName;

		// A host notice takes the box only while the known queue holds no game
		// record of its own.
		bool notice = front.Known && !gameRecord && !string.IsNullOrEmpty(hostNotice);
		// An unknown queue keeps the box down, even with a host notice.
		bool up = gameRecord || notice;

		State(values, "TopBox", up);

		// The fade fires only on a change of state, not on every publish.
		if (up != _wasUp)
		{
			values.StateFade(Engine_GameHash.Fnv1("TopBox"), up ? 1 : 2);
			_wasUp = up;
		}

		if (!up)
		{
			Lower(values);

			// The will name logs once while it stays in front. Any other down state clears _shown,
			// so a record that comes back logs again.
			if (willName && _shown != front.NameHash)
			{
				_shown = front.NameHash;
				Log?.Invoke($"[hud-topbox] front record 0x{front.NameHash:X8} on channel {front.Channel} — " +
					"SpellAssignerInfo, the will name; the spell blade draws it, so the banner stays down");
			}
			else if (!willName)
				_shown = 0;

			return;
		}

		if (notice)
		{
			// Lowering first drops the title and keycaps a previous game record left up.
			Lower(values);
			State(values, "TopMain", true);
			values.StateText(Engine_GameHash.Fnv1("TopTitle"), string.Empty);
			values.StateText(Engine_GameHash.Fnv1("TopMain"), hostNotice!);
			// Clearing _shown lets the game record that follows the notice log again.
			_shown = 0;
			return;
		}

		if (front.Channel == InteractionPromptChannel)
		{
			// The interaction prompt: a box of its own, its words not read yet,
			// no toggles.
			Lower(values);
			values.StateText(Engine_GameHash.Fnv1("TopMain"), string.Empty);
			if (_shown != front.NameHash)
			{
				_shown = front.NameHash;
				Log?.Invoke($"[hud-topbox] front record 0x{front.NameHash:X8} on channel 7 — interaction prompt, no text");
			}
			return;
		}

		string title = string.Empty;
		bool hasTitle = strings != null && strings.TryGetString(front.TitleTag, out title!);

		string main = ComposeBody(readBody(), strings);

		// No title and an empty body: only the button shows.
		bool buttonOnly = !hasTitle && main.Length == 0;
		State(values, "ButtonOnly", buttonOnly);
		State(values, "TopTitle", !buttonOnly && hasTitle);
		State(values, "TopMain", !buttonOnly && main.Length > 0);

		values.StateText(Engine_GameHash.Fnv1("TopTitle"), hasTitle ? title : string.Empty);
		values.StateText(Engine_GameHash.Fnv1("TopMain"), main);

		var showA = front.ShowA;
		var showY = front.ShowY;
		var holdA = front.HoldA;
		var holdY = front.HoldY;

		// Y moves to the left keycap only when A also shows. With both shown, A is right and Y
		// left; with only Y, Y takes the right keycap.
		State(values, "RightTopButtonVisible", showA || showY);
		State(values, "LeftTopButtonVisible", showA && showY);
		State(values, "RightTopButtonIsY", !showA && showY);
		State(values, "RightTopButtonMeterVisible",
			showA && holdA ||
			!showA && showY && holdY);
		State(values, "LeftTopButtonMeterVisible", showA && showY && holdY);
		// The right keycap is A whenever A shows and Y only when Y shows alone, so its held state
		// follows whichever button it carries.
		State(values, "RightTopButtonHeld", showA ? aHeld : showY && yHeld);
		State(values, "LeftTopButtonHeld", showA && showY && yHeld);

		if (_shown != front.NameHash)
		{
			_shown = front.NameHash;
			// A lifetime of zero or less logs as "until removed".
			var lifeLog = front.LifetimeMs <= 0 ? "until removed" : $"{front.LifetimeMs} ms left";
			Log?.Invoke($"[hud-topbox] front record 0x{front.NameHash:X8} on channel {front.Channel} — " +
				$"title {(hasTitle ? "yes" : "no")}, A {(showA ? (holdA ? "hold" : "press") : "off")}," +
				$" Y {(showY ? (holdY ? "hold" : "press") : "off")}, {lifeLog}");
		}
	}

	/// <summary>
	/// Puts every toggle of the box down, so a stale record never wears it.
	/// </summary>
	private static void Lower(Engine_HudValues values)
	{
		foreach (var name in BoxToggles)
			State(values, name, false);
	}

	/// <summary>
	/// The record's words: class 0 a bare string, class 1 numbered arguments,
	/// class 2 string arguments, class 3 literal text.
	/// </summary>
	private static string ComposeBody(Fable2Bridge.TopBoxBody body, Engine_BabelDatabase? strings)
	{
		string Babel(uint key) =>
			strings != null && strings.TryGetString(key, out var text) ? text : string.Empty;

		if (!body.Known || !body.Present)
			return string.Empty;

		switch (body.Class)
		{
			case 0:
				return Babel(body.Key);
			case 1:
				// Numbered arguments are cast to int before formatting.
				return Babel(body.Key)
					.Replace("%1", ((int)body.Second).ToString())
					.Replace("%2", ((int)body.Third).ToString())
					.Replace("%3", ((int)body.Fourth).ToString());
			case 2:
				// The first string argument fills both %s and %1, so a body written either way
				// reads the same.
				var warnArg0 = Babel(body.Second);
				return Babel(body.Key)
					.Replace("%s", warnArg0)
					.Replace("%1", warnArg0)
					.Replace("%2", Babel(body.Third));
			case 3:
				return body.Literal;
			default:
				return string.Empty;
		}
	}

	private static void State(Engine_HudValues values, string name, bool on) =>
		values.StateVisible(Engine_GameHash.Fnv1(name), on);
}
