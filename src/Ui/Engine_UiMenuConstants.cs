/*
 * Holds the fixed layout, styling and event-code values for a scrolling menu overlay, plus two
 * helpers that turn an emphasis or a marked flag into a scale and tint pair. Each slot entry
 * places one visual slot and refers into the shared style table by a 1-based index, so Slots and
 * Styles must stay in step. Colours are written as 0–255 channel values and converted by a private
 * helper.
 */
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// Statically known layout, style and event constants for the scroll-wheel menu overlay.
/// </summary>
public static class Engine_UiMenuConstants
{
	public const string RootName = "Root";
	public const int NumVisible = 10;

	// Rating slider indices.
	public const int OneStarEmptyRatingSlide = 1;
	public const int FiveStarFullRatingSlide = 10;
	/// <summary>
	/// Sits one past FiveStarFullRatingSlide, outside the 1..10 range that the star slides use.
	/// </summary>
	public const int EmptyRatingSlide = 11; // == 9 + 2

	public const int UpperHotspot = 1;
	public const int LowerHotspot = 3;
	public const float AnimateInTime = 0.08f;
	public const float AnimateOutTime = 0.08f;
	public const bool AutomaticGhostingOnSubmenusDefault = true;
	public const int SlideIntro = 1;
	public const int SlideOutro = 2;

	/// <summary>
	/// Each property re-declares its positional parameter with an init accessor. Opacity values in
	/// the table run from 0 to 100 rather than 0 to 1.
	/// </summary>
	public readonly record struct Style(float Scale, float Opacity, int FontSize, float Truncate)
	{
		public float Scale { get; init; } = Scale;
		public float Opacity { get; init; } = Opacity;
		public int FontSize { get; init; } = FontSize;
		public float Truncate { get; init; } = Truncate;
	}
	/// <summary>
	/// The Style property reads Styles[StyleIndex - 1], so StyleIndex must lie between 1 and
	/// Styles.Length or the lookup throws IndexOutOfRangeException. For example, StyleIndex 4 reads
	/// Styles[3], which gives scale 1.0 and opacity 100.
	/// </summary>
	public readonly record struct SlotRecord(Vector2 Position, int StyleIndex)
	{
		public Vector2 Position { get; init; } = Position;
		public int StyleIndex { get; init; } = StyleIndex;
		// Convenience: .Style bypasses the awkward indexing (Styles[StyleIndex - 1])
		public Style Style => Styles[StyleIndex - 1];
	}
	public const float FolderMinWidth = 180.0f;
	public const float FolderMaxWidth = 280.0f;
	public const float FolderTextOffset = 25.0f;
	public const float FolderMaxHeight = 304.0f;
	public const float FolderItemGap = 60.0f;
	/// <summary>
	/// From the first entry to the fourth, scale, opacity and Truncate all grow, and the fourth
	/// entry is full scale and full opacity.
	/// </summary>
	public static readonly Style[] Styles =
	[
		new(0.65f,   0f, 18, 200f),
		new(0.75f,  50f, 18, 210f),
		new(0.85f,  75f, 18, 240f),
		new(1.0f,  100f, 18, 305f),
		new(0.65f,   0f, 18, 200f)
	];

	// Slot order is visual order; StyleIndex is 1-based into Styles.
	public static readonly SlotRecord[] Slots =
	[
		new(new(   0f,   85f), 1),
		new(new(  22f,   69f), 2),
		new(new(  42f,   15f), 3),
		new(new(  56f,  -45f), 4),
		new(new(  56f, -106f), 4),
		new(new(  56f, -164f), 4),
		new(new(  56f, -222f), 4),
		new(new(  56f, -280f), 4),
		new(new(  50f, -338f), 4),
		new(new(  42f, -396f), 3),
		new(new(  22f, -454f), 2),
		new(new(   0f, -475f), 1),
	];
	public const int HighlightSlot = 4;
	public const float AnimateTime = 0.15f;
	public const float GhostedHeadingOpacity = 40.0f;
	public const float GhostedChildOpacity = 90.0f;
	/// <summary>
	/// Matches the twelve entries in Slots. Their style indices rise 1, 2, 3, hold at 4 through the
	/// middle six, then fall back to 1, while x bows out to 56 and back to 0. Since Godot's 2D y
	/// axis points down, the first slot (y 85) is the lowest on screen.
	/// </summary>
	public const int SlotCount = 12;
	public const float TabOffset = -65.0f;
	public const float TabOffsetPerDepth = -5.0f;
	public const float HeadingTabBonus = 24.0f;
	public const float HeaderScale = 1.025f;
	public const float DefaultScale = 0.925f;
	public const float HeadingLabelX = -30.0f;
	public const float ChildLabelX = -54.0f;

	// Ghosting tints: (scale, tint). See SubmenuTint/HeadingTint below.

	public static readonly Color LiveTextColour = Rgb(255.0f, 224.0f, 128.0f);
	/// <summary>
	/// All three channels are zero, which makes this opaque black.
	/// </summary>
	public static readonly Color GhostedChildColour = Rgb(0, 0, 0);

	/// <summary>
	/// Both arrays name the three border parts in the same order: left, bar, right.
	/// </summary>
	public static readonly string[] BrownBorders = ["left", "bar", "right"];
	public static readonly string[] RedBorders = ["LeftBorder", "BarBorder", "RightBorder"];

	public enum Emphasis
	{
		None,            // default visuals
		PrimaryQuest,
		ActiveQuest,
		SuggestedMenuItem,
	}

	public enum EventType
	{
		MenuItemNode,
		MenuItemFolder,
		MenuButton,
		InventoryItem,
		QuestItem,
		SuggestionItem,
		SpellItem,
		GoldItem,

		/// <summary>
		/// The members before this one take 0 through 7 implicitly, so MenuItemNode is 0 and
		/// GoldItem is 7. From here on, explicit values group members into numbered blocks, so
		/// adding a member to one block does not shift the numbers in any other block.
		/// </summary>
		StrengthAbilityItem = 20,
		SkillAbilityItem = 21,
		WillAbilityItem = 22,
		AssignSpellsAbilityItem = 23,

		BuyInventoryItemFromShop = 30,
		SellInventoryItemToShop = 31,

		WorldMapRegionsItem = 41,
		WorldMapQuestsItem = 42,
		WorldMapJobsItem = 43,
		WorldMapSalesItem = 44,
		WorldMapFamilyItem = 45,
		WorldMapFriendsItem = 46,

		CrimePayFineItem = 50,
		CrimeResistArrestItem = 51,
		CrimeCommunityServiceItem = 52,

		LogbookPersonalityItem = 60,
		LogbookExpressionItem = 61,
		LogbookCompletedQuestItem = 62,
		LogbookStorySoFarItem = 63,
		LogbookPersonalityMoralityItem = 64,
		LogbookPersonalityRenownItem = 65,
		LogbookPersonalityAttractivenessItem = 66,
		LogbookPersonalityStatsItem = 67,
		LogbookPersonalityDogItem = 68,

		OptionsGameItem = 70,
		OptionsControlsItem = 71,
		OptionsVideoItem = 72,
		OptionsAudioItem = 73,

		InventoryItemDyeClothing = 80,
		InventoryItemDyeHero = 81,
		InventoryItemAugment = 83,
		InventoryItemApplyDyeClothing = 84,
		InventoryItemApplyAugment = 85,
		InventoryItemApplyDyeHair = 86,
		InventoryItemApplyDyeBeard = 87,
		InventoryItemApplyDyeMustache = 88,
		InventoryItemClothingSuit = 89,
		InventoryItemBirthdaySuit = 90,
		InventoryItemRemoveHats = 91,
		InventoryItemRemoveCoats = 92,
		InventoryItemRemoveShirts = 93,
		InventoryItemRemoveGloves = 94,
		InventoryItemRemovePants = 95,
		InventoryItemRemoveShoes = 96,
		InventoryItemRemoveAccessories = 97,

		RealEstateSell = 110,
		RealEstateBuy = 111,
		RealEstateRentOut = 112,
		RealEstateStartRedecorate = 113,
		RealEstateEndRedecorate = 114,
		RealEstateAdjustBudget = 115,
		RealEstateSetMarital = 116,
		RealEstateAdjustRent = 117,
		RealEstateAdjustProfits = 118,
		RealEstateEvictTennant = 119,
		RealEstateBack = 120,

		CoopScreenLoadSave = 130,

		MenuScrollUp = 140,
		MenuScrollDown = 141,

		LogbookAchievements = 150,

		Navigation = 201,
		ButtonRemove = 202,
		ButtonSet = 203,
		EnterScreen = 300,

		Submenu = 301,
		LanguageSelection = 302,

		ItemAugmentRemover = 310,
		ItemApplyAugmentRemover = 311,
	}

	/// <summary>
	/// GhostedHeadingOpacity is reused here as a colour channel, so PrimaryQuest yields (40, 40,
	/// 120)/255. The default case uses 0x1E, which is 30 on every channel.
	/// </summary>
	public static (float Scale, Color Tint) SubmenuTint(Emphasis emphasis)
	{
		return emphasis switch
		{
			Emphasis.PrimaryQuest => (
				0.9f, Rgb(GhostedHeadingOpacity, GhostedHeadingOpacity, 120.0f)),
			Emphasis.ActiveQuest => (
				0.9f, Rgb(10.0f, 10.0f, GhostedHeadingOpacity)),
			Emphasis.SuggestedMenuItem => (0f, Rgb(255.0f, 255.0f, 255.0f)),
			_ => (0.9f, Rgb(0x1E, 0x1E, 0x1E)),
		};
	}

	/// <summary>
	/// The marked case returns the same pair as ActiveQuest in SubmenuTint, and the unmarked case
	/// returns the same pair as SuggestedMenuItem.
	/// </summary>
	public static (float Scale, Color Tint) HeadingTint(bool marked)
	{
		return marked ? (0.9f, Rgb(10.0f, 10.0f, GhostedHeadingOpacity))
			: (0f, Rgb(255.0f, 255.0f, 255.0f));
	}

	/// <summary>
	/// Scales each channel into Godot's 0–1 range and leaves alpha at 1. For example, Rgb(255, 224,
	/// 128) gives about (1.0, 0.878, 0.502).
	/// </summary>
	private static Color Rgb(float r, float g, float b) => new(r / 255f, g / 255f, b / 255f);
}
