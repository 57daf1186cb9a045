/*
 * A fixed palette of interface colors, each set once by the FromTheme factory from LauncherTokens
 * values. Variant derives a darker or lighter shade of a color by scaling it in HSV space.
 */
using Godot;

namespace Peldelix.Launcher.Core;

public sealed class SmartStyle
{
	/// <summary>
	/// Every color uses private init, so only the initializer in FromTheme can set it and each
	/// instance cannot change afterwards.
	/// </summary>
	public Color Text { get; private init; }
	public Color TextDisabled { get; private init; }

	public Color WindowBg { get; private init; }
	public Color ChildBg { get; private init; }
	public Color PopupBg { get; private init; }
	public Color Border { get; private init; }

	public Color FrameBg { get; private init; }
	public Color FrameBgHovered { get; private init; }
	public Color FrameBgActive { get; private init; }
	public Color TitleBg { get; private init; }
	public Color MenuBarBg { get; private init; }

	public Color Button { get; private init; }
	public Color ButtonHovered { get; private init; }
	public Color ButtonActive { get; private init; }

	public Color Header { get; private init; }
	public Color Separator { get; private init; }

	public Color Tab { get; private init; }
	public Color TabHovered { get; private init; }
	public Color TabSelected { get; private init; }
	public Color TabDimmed { get; private init; }

	public static SmartStyle FromTheme(Color themeForeground, Color themeBackground)
	{
		// Most entries reuse LauncherTokens colors as they are; TitleBg and Header are translucent
		// Gold, and ButtonActive is an 82%-brightness Emerald from Variant.
		return new SmartStyle
		{
			Text = LauncherTokens.Walnut,
			TextDisabled = LauncherTokens.Sepia,
			WindowBg = LauncherTokens.Parchment,
			ChildBg = LauncherTokens.ParchmentRaised,
			PopupBg = LauncherTokens.ParchmentRaised,
			Border = LauncherTokens.Gold,
			FrameBg = LauncherTokens.Parchment,
			FrameBgHovered = LauncherTokens.ParchmentRaised,
			FrameBgActive = LauncherTokens.ParchmentLit,
			TitleBg = new Color(LauncherTokens.Gold, 0.16f),
			MenuBarBg = LauncherTokens.Oak,
			Button = LauncherTokens.Emerald,
			ButtonHovered = LauncherTokens.EmeraldLit,
			ButtonActive = Variant(LauncherTokens.Emerald, 0.82f, 1f),
			Header = new Color(LauncherTokens.Gold, 0.14f),
			Separator = LauncherTokens.Sepia,
			Tab = LauncherTokens.Parchment,
			TabHovered = LauncherTokens.ParchmentRaised,
			TabSelected = LauncherTokens.Gold,
			TabDimmed = LauncherTokens.Sepia,
		};
	}

	/// <summary>
	/// <paramref name="baseColor"/> with its brightness and saturation scaled, opaque by default.
	/// </summary>
	public static Color Variant(Color baseColor, float brightnessMult, float saturationMult, float alpha = 1f)
	{
		// The Godot Color H, S and V properties give the HSV form of the color, which is scaled
		// and then turned back into RGB.
		float hue = baseColor.H;
		float saturation = baseColor.S;
		float value = baseColor.V;

		// Clamping keeps results in range; for example, saturation 0.9 times 1.2 is 1.08 and
		// clamps to 1, while value 0.5 times 0.82 gives 0.41.
		value = Mathf.Clamp(value * brightnessMult, 0f, 1f);
		saturation = Mathf.Clamp(saturation * saturationMult, 0f, 1f);

		Color variant = Color.FromHsv(hue, saturation, value, 1.0f);
		// The base color's alpha is discarded; the result always takes the alpha argument, which
		// is opaque unless another value is given.
		return new Color(variant.R, variant.G, variant.B, alpha);
	}
}
