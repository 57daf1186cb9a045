using System.Globalization;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// One drawn element's meter and text slices as the statements arrive, served beside the
/// state block.
public static class Engine_UiHudRegistryWrites
{
	public const int MeterRegistry = 1, TextRegistry = 6;

	static readonly uint TopTitleHash = Engine_GameHash.Fnv1("TopTitle");
	static readonly uint TopMainHash = Engine_GameHash.Fnv1("TopMain");

	/// The slide kind a write to a registry asks for, if any.
	public static Engine_UiBindings.Kind? SlideKind(int registry) => registry switch
	{
		2 => Engine_UiBindings.Kind.SlideFader,
		3 => Engine_UiBindings.Kind.SlideFader2,
		9 => Engine_UiBindings.Kind.SlideToggle,
		10 => Engine_UiBindings.Kind.SlideSet,
		_ => null,
	};

	/// The op's meaning on the meter registry: "set" and "scrub" set the value, "seek" sets it
	/// with a second argument, "run" runs it over time.
	public static void StateMeter(Engine_HudValues values, int registry, uint hash,
		string op, float a, float b, float c)
	{
		if (registry != MeterRegistry)
			return;
		// Unknown ops, and writes to any other registry, are ignored.
		if (op is "set" or "scrub")
			values.StateMeter(hash, a, 0f);
		else if (op is "seek")
			values.StateMeter(hash, a, b);
		else if (op is "run")
			values.StateMeterRun(hash, a, b, c);
	}

	/// <summary>
	/// TopTitle and TopMain never take registry text.
	/// </summary>
	public static bool TakesText(uint hash) => hash != TopTitleHash && hash != TopMainHash;

	/// The number the text a registry slot holds reads as, zero otherwise.
	public static float Number(string text) =>
		float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0f;
}
