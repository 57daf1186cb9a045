using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// What is different between the titles' text pipelines, gathered into one place.
/// </summary>
public sealed class Engine_UiTextContract
{
	/// <summary>The box the engine wraps and truncates within.</summary>
	public float BoxWidthUnits { get; }

	/// <summary>The box height in units.</summary>
	public float BoxHeightUnits { get; }

	/// <summary>The face's BGF point size: 18 on Fable 2, 16 on Fable 3.</summary>
	public int NormalSize { get; }

	/// <summary>
	/// True where glyph scale tracks the point size off the bucket's size, as
	/// <see cref="SelectFor"/> applies it.
	/// </summary>
	public bool ScalesOffBucket { get; }

	/// <summary>Line spacing beyond the glyph height, in units.</summary>
	public int LineAdvanceExtra { get; }

	/// <summary>
	/// Advance per icon glyph in units, or 0 to use the icon's own width.
	/// </summary>
	public float IconAdvance { get; }

	/// <summary>
	/// Side length per icon glyph in units, or 0 for one unit more than the line height.
	/// </summary>
	public float IconSide { get; }

	/// <summary>Where the glyph sits within its advance.</summary>
	public float IconInset { get; }

	/// <summary>The markup vocabulary this title uses.</summary>
	public Engine_UiTextMarkup.Vocabulary Markup { get; }

	/// <summary>True where lines truncate to the box width.</summary>
	public bool Truncates { get; }

	/// <summary>
	/// True where colour runs replace the tint and carry their alpha.
	/// </summary>
	public bool ColourRunsReplace { get; private init; }

	/// <summary>
	/// The title's alpha floor, or -1 for none.
	/// </summary>
	public float AlphaFloor { get; private init; } = -1f;

	/// <summary>Whether this title draws outlined glyphs.</summary>
	public bool Outlines { get; private init; }

	/// <summary>The text style the console icon gate reads, as the int it compares — 3 on
	/// Fable 2, 1 on Fable 3.</summary>
	public int WorldIconTextStyle { get; private init; } = 3;

	/// <summary>Maps the size byte (0–3) to its style; anything else maps to 0.</summary>
	public static int ElementStyle(int facStyle) => facStyle is 0 or 1 or 2 or 3 ? facStyle : 0;

	/// <summary>What a markup style code maps to: only code 1 switches, to style 2.</summary>
	public static int RunStyle(int elementStyle, int markupCode) =>
		markupCode is 1 ? 2 : elementStyle;

	/// <summary>True where a run at this style takes the outline draw: style 1 only, and
	/// only where the title outlines.</summary>
	public bool Outlined(int runStyle) => Outlines && runStyle == 1;

	/// <summary>Whether a run's tint replaces the element's, and whether it is opaque.</summary>
	public (bool Replace, bool Opaque) RunReplaces(Color? tint) =>
		ColourRunsReplace && tint is { } colour ? (true, colour.A >= 1f) : (false, false);

	/// <summary>True when any faithfulness treatment applies.</summary>
	public bool HasConsoleLook => _snapGlyphs || _contrastFloor != 1f || _coverageGamma != 1f;

	/// <summary>Whether glyph quads snap to whole pixels, while <see cref="ConsoleLook"/> is on.</summary>
	public bool SnapGlyphs => ConsoleLook && _snapGlyphs;

	/// <summary>Minimum white-RGB max over outlined glyph pixels.</summary>
	public float ContrastFloor => ConsoleLook ? _contrastFloor : 1f;

	/// <summary>Gamma applied to outlined glyph alpha.</summary>
	public float CoverageGamma => ConsoleLook ? _coverageGamma : 1f;

	/// <summary>
	/// HasConsoleLook reads these raw settings directly, so it reports what the title configures
	/// even while ConsoleLook is off. The public getters return neutral values in that case.
	/// </summary>
	private readonly bool _snapGlyphs;
	private readonly float _contrastFloor;
	private readonly float _coverageGamma;

	/// <summary>
	/// Only the two static instances below call this, and they pass some arguments positionally.
	/// Reordering the parameters would silently swap their values.
	/// </summary>
	private Engine_UiTextContract(float boxWidthUnits, float boxHeightUnits, int normalSize, bool scalesOffBucket,
		int lineAdvanceExtra, float iconAdvance, float iconSide, float iconInset, Engine_UiTextMarkup.Vocabulary markup, bool truncates,
		bool snapGlyphs, float contrastFloor, float coverageGamma)
	{
		Markup = markup;
		Truncates = truncates;
		_snapGlyphs = snapGlyphs;
		_contrastFloor = contrastFloor;
		_coverageGamma = coverageGamma;
		BoxWidthUnits = boxWidthUnits;
		BoxHeightUnits = boxHeightUnits;
		NormalSize = normalSize;
		ScalesOffBucket = scalesOffBucket;
		LineAdvanceExtra = lineAdvanceExtra;
		IconAdvance = iconAdvance;
		IconSide = iconSide;
		IconInset = iconInset;
	}

	/// <summary>
	/// Glyph width and height a console icon draws at: square, one unit more than the line
	/// height, doubled in width when asked — except where the title sets its own tile side.
	/// </summary>
	public (float Width, float Height) IconSize(bool doubleWidth, int lineHeight)
	{
		// Example: line height 20 gives 21 by 21, or 42 by 21 doubled. Fable 3's fixed side gives
		// 32 by 32, or 64 by 32 doubled.
		var side = IconSide > 0f ? IconSide : lineHeight + 1;
		return (doubleWidth ? 2f * side : side, side);
	}

	/// <summary>Pen advance past an icon glyph: its own width or the title's tile pitch.</summary>
	public float IconPenAdvance(bool doubleWidth, int lineHeight) =>
		IconAdvance > 0f ? (doubleWidth ? 2f * IconAdvance : IconAdvance) : IconSize(doubleWidth, lineHeight).Width;

	/// <summary>The contract of the loaded title.</summary>
	public static Engine_UiTextContract Active => Engine_Title.Active.UiText;

	/// <summary>
	/// The font bucket a point size draws from, and the scale applied on top of it.
	/// </summary>
	public (UiFontBucket Bucket, float Scale) SelectFor(int pointSize)
	{
		// Below NormalSize the scale is relative to NormalSize: 12 on Fable 2 gives 12/18, about
		// 0.67. Fable 3 draws every small size at scale 1.
		if (pointSize < NormalSize)
		{
			return (UiFontBucket.Small, ScalesOffBucket ? (float)pointSize / NormalSize : 1f);
		}
		// Only the exact normal size takes the Normal bucket.
		if (pointSize == NormalSize)
		{
			return (UiFontBucket.Normal, 1f);
		}
		// Above NormalSize, the Large bucket draws at 1 up to 24. Beyond that, where
		// ScalesOffBucket is set, it draws at size/24, so 30 gives 1.25.
		return (UiFontBucket.Large, ScalesOffBucket && pointSize > 24 ? pointSize / 24f : 1f);
	}

	/// <summary>
	/// Whether the console-look treatments apply.
	/// </summary>
	public static bool ConsoleLook { get; set; } = true;

	/// <summary>Fable 2's settings.</summary>
	public static readonly Engine_UiTextContract Fable2 = new(
		960f,
		720f,
		normalSize: 18,
		scalesOffBucket: true,
		lineAdvanceExtra: 1,
		0f,
		0f,
		0f,
		Engine_UiTextMarkup.Vocabulary.Fable2,
		truncates: false,
		snapGlyphs: true,
		contrastFloor: 1.3f,
		coverageGamma: 2.2f);

	/// <summary>
	/// Fable 3's settings.
	/// </summary>
	public static readonly Engine_UiTextContract Fable3 = new(
		1280f,
		720f,
		normalSize: 16,
		scalesOffBucket: false,
		lineAdvanceExtra: 0,
		iconAdvance: 26f,
		iconSide: 32f,
		iconInset: 6f,
		Engine_UiTextMarkup.Vocabulary.Fable3,
		truncates: true,
		snapGlyphs: false,
		contrastFloor: 1f,
		coverageGamma: 1f)
	{
		ColourRunsReplace = true,
		AlphaFloor = 100f / 1024f,
		Outlines = true,
		WorldIconTextStyle = 1,
	};
}
