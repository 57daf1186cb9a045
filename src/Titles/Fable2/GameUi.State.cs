using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Level;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The encrusted Fable 2 menu interface.
///
/// Fable 2's native interface is authored as a flash UI: panels, sprites, text... The
/// GameCube console then creates as RML, to render the flash module. Now we've got a render pipeline and the state
/// the original engine owned, including its virtual GUI resolution, we can render flash
/// andcomposite directly onto the main viewport. The entire native scene tree is animated for it.
/// </summary>
public partial class GameUi : Node, IAndroidMenuPrebuild, Peldelix.Game.IGameTitleUi
{
	/// <summary>
	/// One slot per entry of ItemSlotNodes, in the same order, so the length must stay equal to
	/// that list's.
	/// </summary>
	readonly Node3D[] _itemSlotNodes = new Node3D[4];

	/// <summary>
	/// The playable menu comes up straight to the native startup gate rather than opening
	/// on the intro video (its screen number is script-bound).
	/// </summary>
	[Export]
	public string Screen { get; set; } = "frontendstartupscreen";

	/// <summary>
	/// The guest's recorded GUI calls by call number, from <c>fable2/recorded/gui/natives.txt</c>
	/// (shipped in the vessel image, written by the bridge).
	/// </summary>
	readonly Engine_UiGuiNatives _guiNatives = new();

	/// <summary>Which base-of-logic state the native owns (see Engine_FrontEndStated).</summary>
	readonly Engine_FrontEndStated _frontEndStated = new();

	readonly Engine_UiWheelItems _wheelItems = new(Godot.GD.Print);

	readonly Engine_UiPauseMapKey _pauseMapKey = new();

	/// <summary>
	/// Starts at -1, before any texture generation has been recorded.
	/// </summary>
	int _wheelItemsTexturesGeneration = -1;

	/// <summary>
	/// The native's open-box machine reconstructed; the box boxes are bound only.
	/// </summary>
	readonly Engine_UiGuiBoxes _boxes = new();

	/// <summary>
	/// Gui constants the running guest resolved, sent with its first pump.
	/// </summary>
	readonly Engine_UiMenuModel _menuModel = new();

	/// <summary>
	/// Live handles the model has already been filed under.
	/// </summary>
	readonly HashSet<uint> _menuModelSeenLive = [];

	/// <summary>
	/// Movies the menu has queued for the guest and the mirror has not played yet.
	/// </summary>
	readonly Engine_UiGuiMovie _movies = new();

	/// <summary>
	/// The guest's current screen and each screen's open list.
	/// </summary>
	readonly Engine_UiGuiScreens _screens = new();

	/// <summary>
	/// Custom widgets requested by calls the mirror did not recognise.
	/// </summary>
	readonly Engine_UiGuiWidgets _widgets = new();

	/// <summary>
	/// The last menu chunk the bridge wrote to the world.
	/// </summary>
	ulong _menuChunksRecorded = ulong.MaxValue;

	/// <summary>
	/// The pause book's thirteen tabs; bit i of the guest's <c>_tab</c> mask shows tab i.
	/// </summary>
	uint _pauseTabsMask = 508;

	/// <summary>
	/// The quest page's top left corner from index.scr: the book's <c>_pageadjust</c>
	/// and the deck anchor.
	/// </summary>
	Vector3 _pauseAnchor = new(Engine_FrontEndMenuView.CanvasAnchor.X, Engine_FrontEndMenuView.CanvasAnchor.Y, 0);

	/// <summary>
	/// The one in-game surface: the pause deck.
	/// </summary>
	readonly Engine_UiSurfaceSet _surfaces = new(
		standing => Fable2Input.ModalBoxOwnsInput = standing,
		standing => Fable2Input.ReceiveItemsOwnsInput = standing,
		standing => Fable2Input.MenuBoxOwnsInput = standing);

	/// <summary>
	/// Whether the running guest's screens are fog passes; false only in the
	/// handful of natives intros the menu model recognises by handle.
	/// </summary>
	bool _isWidescreen = true;

	/// <summary>
	/// Movies the guest asked for, announced once each so unmapped video is visible.
	/// </summary>
	readonly HashSet<string> _untemplated = new(StringComparer.Ordinal);

	/// <summary>
	/// Loading 9-slice backgrounds already reloaded from (their natives texture paths),
	/// so the re-read repeats only when one Asks() for a different one.
	/// </summary>
	string _bannerShown = string.Empty;

	/// <summary>
	/// The book's guest screens and the ownership test of every open.
	/// </summary>
	readonly Engine_UiBookSet _books = new();

	/// <summary>
	/// The list screens.
	/// </summary>
	readonly Engine_UiListBookScreen _multiplayer = new(Engine_UiMultiplayerPage.ScreenId, "multiplayer-root", "MultiplayerMenu");

	/// <summary>
	/// The mod manager uses the page's native question text back as its list title.
	/// </summary>
	readonly Engine_UiListBookScreen _modsBook = new(Engine_UiMultiplayerPage.ModsScreenId, "mods-root", "ModsMenu");

	/// <summary>
	/// The three list screens use ids 1014, 1015 and 1016, one each.
	/// </summary>
	readonly Engine_UiListBookScreen _hostPageBook = new(Engine_UiHostBoxPage.ScreenId, "hostbox-root", "HostBoxMenu");

	/// <summary>
	/// The player whose wheel is drawn in the pause book.
	/// </summary>
	int _wheelOwner = 1;

	/// <summary>
	/// The torso whose wheel is drawn in the peer region, -1 when no peer wheel is open.
	/// </summary>
	int _wheelSectorTwo = -1;

	// The HUD: the native's retained layer book is bound for ownership and dirtiness,
	// then the registry's own prefab instances are drawn (every guest caller uses them,
	// verified: setgamevisible 6/6).
	// Per-seat composited flash, the retained slide each seat recurs on, and the last
	// fill-bar texture each seat's draws reported, for the HUD determinism witness.
	// 
	// Each seat composites its own books over its own fog pass, which the playable
	// mirror owns; the widget parks that never materialise (healthpanel is added on
	// no play path here, verified: 0 draws across gameplay).
	readonly Dictionary<int, int> _hudTwoSlides = new();
	readonly Dictionary<int, uint> _hudTwoTextures = new();

	/// <summary>
	/// The experience panel's number each seat last showed.
	/// </summary>
	readonly int[] _experienceShownTwo = [-1, -1, -1, -1];

	readonly List<Engine_UiCreditsRoll.Line> _creditLines = [];
	readonly List<string> _credits = [];

	/// <summary>
	/// The scroller's nine slot names, Credits_Section00 through Section08.
	/// </summary>
	readonly List<UiNode> _creditSlots = [];

	/// <summary>
	/// The reticule sprites, and the object word each holds.
	/// </summary>
	readonly uint[] _reticuleObject = new uint[2];

	/// <summary>
	/// The object each reticule was drawn over last.
	/// </summary>
	readonly uint[] _lastReticuleObject = new uint[2];

	/// <summary>
	/// The guest screen height the reticules' depths were last derived from.
	/// </summary>
	float _cachedReticuleGuestHeight = 720f;

	/// <summary>
	/// Every cached reticule array holds two entries, indexed like _reticuleObject and
	/// _lastReticuleObject. Adding a reticule means growing all of them together.
	/// </summary>
	readonly bool[] _cachedReticuleActive = new bool[2];
	readonly Vector3[] _cachedReticuleAnchor = new Vector3[2];
	readonly uint?[] _cachedReticuleMouseSeq = new uint?[2];
	readonly float[] _cachedReticuleProgress = new float[2];
	readonly Color[] _cachedReticuleColour = new Color[2];
	readonly uint[] _cachedReticuleMode = new uint[2];
	readonly int[] _cachedReticuleCounter = new int[2];
	/// <summary>
	/// The key is the prompt's word; the value records which seat titled it along with the text.
	/// </summary>
	readonly Dictionary<uint, (int Seat, string Title)> _promptTitles = [];
	readonly Dictionary<int, string> _titlesOne = [];
	readonly Dictionary<int, string> _titlesTwo = [];
	readonly HashSet<uint> _promptsTwo = [];

	/// <summary>
	/// The target every prompt in the given seat has hidden through the private
	/// renderprompt natives, read off the guest's textindex.
	/// </summary>
	readonly HashSet<uint> _promptsOneHidden = [];

	/// <summary>
	/// Reused native buffer for the peer's prompts read.
	/// </summary>
	readonly uint[] _promptsTwoBuffer = new uint[64];
	/// <summary>
	/// Index 0 is the first seat's view and index 1 the second's; SeatOneCanvas and SeatTwoCanvas
	/// read these fixed indices.
	/// </summary>
	readonly SpriteView[] _spriteViews =
	[
		new SpriteView(),
		new SpriteView(),
	];

	/// <summary>
	/// The HUD texture set this overlay's atlases were sliced from.
	/// </summary>
	ulong _hudTexturesGeneration = ulong.MaxValue;

	/// <summary>
	/// The widget-registry texture set the atlas regions were sliced from.
	/// </summary>
	ulong _hudRegistryTexturesGeneration = ulong.MaxValue;

	/// <summary>
	/// The folded scale the card promotion last applied, and the live scale it drew,
	/// -1 until the first refresh.
	/// </summary>
	int _hudStatedFolded = -1;

	/// <summary>
	/// The live scale each fill-bar instance last promoted to, in case it is redrawn.
	/// </summary>
	readonly List<(int InstanceId, float LiveScale)> _hudMeterTimes = [];

	/// <summary>
	/// The hold draws of the tutorial prompts just seen.
	/// </summary>
	bool[] _observeDrawn = [];
	/// <summary>
	/// Indexed in parallel with _observeDrawn.
	/// </summary>
	bool[] _observeClosed = [];

	/// <summary>
	/// The hold tracks each stated card started this frame.
	/// </summary>
	bool[] _statedPlays = [];

	/// <summary>
	/// The feature tour's open spell page and the spell the wheel is assigning.
	/// </summary>
	readonly Engine_UiSpellAssignSet _spells = new();

	/// <summary>
	/// The level menu: the one place spells assign.
	/// </summary>
	readonly Engine_UiScreenLevel _screenLevel = new();

	/// <summary>
	/// The guest's list-selection screens rebuilt on the client, one per screen
	/// that has Asked for lists.
	/// </summary>
	readonly Dictionary<uint, Engine_UiScreenMenu> _screenLists = [];

	/// <summary>
	/// The screen those lists describe, 0xffffffff until one of its calls arrives.
	/// </summary>
	uint _pageScreen = uint.MaxValue;

	/// <summary>
	/// The served section's model text, comparing the frame already held to skip a re-parse.
	/// </summary>
	string _menuModelHeld = string.Empty;

	/// <summary>
	/// The retained row the stated layers follow, ready to check when it goes.
	/// </summary>
	string _statedRowKey = string.Empty;

	/// <summary>
	/// The screen a chunk pump has been queued for.
	/// </summary>
	uint _pumpQueued = uint.MaxValue;

	/// <summary>
	/// The guest's screen the menu is composited on; 0xffffffff while closed.
	/// </summary>
	uint _screenMenuScreen = uint.MaxValue;

	/// <summary>
	/// Which wheel region the in-game wheel is drawn in (the pause wheel and the
	/// host hand off behind the help page rather than onto it).
	/// </summary>
	int _wheelSector = -1;

	/// <summary>
	/// The lie the screen menu follows, guest ordinal, -1 while it centres.
	/// </summary>
	int _screenMenuFollowOrdinal = -1;

	/// <summary>
	/// The guest's input receiver handles, exposed where the scripts look.
	/// </summary>
	int _screenMenuButtonsOrdinal = -1;

	/// <summary>
	/// The menu group's local centre against the group's world placement, in pixels,
	/// measured off level1's own placement over the drawables' bounds with nothing assumed.
	/// </summary>
	Vector3 _screenMenuAnchor = new(Engine_FrontEndMenuView.CanvasAnchor.X, Engine_FrontEndMenuView.CanvasAnchor.Y, 0);

	/// <summary>
	/// The remark settest queued when the pause cascade reached the first page, so the
	/// speech fires once it has slid in.
	/// </summary>
	string _coopBodyPosted = string.Empty;

	/// <summary>
	/// The standing the pause cascade last animated to.
	/// </summary>
	int _pauseStandingSaid = -1;

	/// <summary>
	/// The save cards that read as empty.
	/// </summary>
	readonly HashSet<uint> _loadFanEmpty = [];

	/// <summary>
	/// The join the box is waiting on, "host|port".
	/// </summary>
	string _joinConfirmArmed = string.Empty;

	List<string> _saveCardNames = [];

	/// <summary>
	/// The native replays of the guest's destructors, their textures read back where they
	/// are held and drawn with <see cref="Engine_PauseDeckReplay"/>, each by the
	/// depth its range names.
	/// </summary>
	readonly Dictionary<uint, Engine_UiDrawnPresentation> _drawn = [];

	/// <summary>
	/// Replays read, whatever they turned out to be.
	/// </summary>
	readonly HashSet<string> _scannedScreens = new(StringComparer.Ordinal);

	readonly Engine_FrontEndTitle _title = new();

	/// <summary>
	/// The mounted title's opacity field passes, stamped onto the logo host
	/// the way the shipped stack draws them (MC_IntroCard flash-ornament.fla:4152).
	/// </summary>
	readonly Dictionary<string, float> _titleFlashHostOpacity = new(StringComparer.Ordinal);

	/// <summary>
	/// Native movies the mirror has been asked to play, by the handle the calls name.
	/// </summary>
	readonly Dictionary<uint, int> _movieSlots = new();

	// The guest's own flash sprites mount under the book at their placements.
	// Books already lying outside the guest's page box: the incremental scan stops at
	// them, so a book missing from the mirror after a re-mount is recovered rather than
	// repainted.
	readonly HashSet<string> _unmirrored = [];

	/// <summary>
	/// Handle prefixes the book is still told about but no longer draws; the guest
	/// re-places every label as a fresh one each frame, so every time an old node
	/// moves off a sampled window the guest is re-drawing, not ending.
	/// </summary>
	readonly HashSet<uint> _suppressed = [];

	/// <summary>
	/// Screen ids whose menu view has been Called, straight from the guest.
	/// </summary>
	readonly Dictionary<string, long> _menuViews = [];

	/// <summary>
	/// The guest's tallies back to the names they resolve through.
	/// </summary>
	readonly Dictionary<ulong, string> _menuViewNames = [];

	/// <summary>
	/// Stated sprites The guest keeps out of gui::draw, by the record numbers, per view.
	/// </summary>
	readonly HashSet<uint> _statedOnly = [];

	/// <summary>
	/// The screen guest 31 draws its pass on, backdrop included.
	/// </summary>
	uint _followedScreen = 31;

	readonly Dictionary<string, uint> _modWheelIconKeys = new(StringComparer.Ordinal);
	readonly Dictionary<uint, Engine_UiHostScreen> _hostScreens = new();

	readonly List<ConsentAsk> _consentAsks = [];
	readonly List<(uint Ticket, string Text)> _estateOut = [];
	string _coopModsAgreedSaid = string.Empty;
	string _modSyncDetail = string.Empty;
	string _modSyncNotice = string.Empty;
	string _modSyncPeerDetail = string.Empty;
	readonly Engine_UiCoopNotices _coopNotices = new();
	string _joinAsked = string.Empty;
	string _partnerName = string.Empty;
	readonly float[] _opinionKnown = new float[5];
	readonly float[] _opinionAnswer = new float[5];

	/// <summary>
	/// The presses peer two sent over its input control, in order, drained once
	/// per simulation step by <see cref="Fable2Input"/> through
	/// <see cref="Engine_CoopPresses"/>.
	/// </summary>
	readonly Queue<uint> _coopPresses = new();

	string _coopFiguresSaid = string.Empty;

	readonly Engine_CoopWeather _coopWeather = new();

	/// <summary>
	/// The forbidden item the level hides lay hands on, -1 while the inn posts
	/// the item favours.
	/// </summary>
	int _goldenCockHighlight = -1;
	int _jobRoot = -1;
	int _jobText = -1;

	/// <summary>
	/// The screen whose host declarations the book's catalogue holds, empty before
	/// the guest's first horde scan.
	/// </summary>
	string _hostMenuRoot = string.Empty;

	/// <summary>
	/// The remote override generation last applied, so the unchanged frame costs
	/// nothing.
	/// </summary>
	int _hudOverrideGeneration = -1;

	/// <summary>
	/// Remote widget values resolved to the local texture serials they name.
	/// </summary>
	readonly Dictionary<string, uint> _hudOverrideTextures = new(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, int[]> _hudOverrideOrdinals = new(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, int[]> _hudOverrideToggles = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The variable whose hold the card stack last showed; a change starts a track,
	/// so clearing the source backs the card out rather than freezing it.
	/// </summary>
	string _hudHoldKey = string.Empty;

	/// <summary>
	/// The peer's half of <see cref="_hudHoldKey"/>.
	/// </summary>
	string _hudHoldTwoKey = string.Empty;

	/// <summary>
	/// Remote slide overrides for the second head, held apart so the predicted
	/// copy is drawn from an undisturbed retained state (its overrides arrive with
	/// the guest-truth packets).
	/// </summary>
	readonly Dictionary<int, int> _hudTwoOverrideSlides = new();

	/// <summary>
	/// The second head instances currently overridden by a remote texture frame.
	/// </summary>
	readonly HashSet<int> _hudTwoOverrideTextureOrdinals = new();
	readonly List<HudWidgetSlot> _hudWidgets = [];

	readonly Engine_UiFrontEndPrebuild _frontEndPrebuild = new();

	/// <summary>
	/// The presentation row the frame is following, empty when hidden.
	/// </summary>
	string _screenMenuPresentation = string.Empty;

	readonly Dictionary<int, int> _hudTwoQuerySlides = new();
	readonly Dictionary<int, int> _hudTwoDpadSlides = new();

	/// <summary>
	/// The query title flash's last text word, forwarded so the peer holds the
	/// name.
	/// </summary>
	string _twoTitle = string.Empty;

	/// <summary>
	/// The moment each repair-on-touch notice was last said, indexed by notice
	/// (0 = wheel, 1 = equipment menu, 2 = the name shroud).
	/// </summary>
	readonly double[] _repairRemindedAt =
		[double.MinValue, double.MinValue, double.MinValue];

	readonly Node3D[] _rowActionAnchors = new Node3D[2];
	readonly bool[] _rowActionAnchorBelow = new bool[2];
	readonly Node3D[] _rowActionNativePrompts = new Node3D[2];
	readonly bool[] _rowActionNativeHidden = new bool[2];
	string _rowActionNativeButton = string.Empty;

	/// <summary>
	/// The order is up, down, left, right, and _itemSlotNodes holds one node per entry at the same
	/// index.
	/// </summary>
	static readonly string[] ItemSlotNodes =
	[
		"slidetoggle_DPadUp_up",
		"slidetoggle_DPadDown_down",
		"slidetoggle_DPadLeft_left",
		"slidetoggle_DPadRight_right",
	];

	/// <summary>
	/// The mod interface's own layers: every Peldelix notice box.
	/// </summary>
	static readonly HashSet<string> PeldelixNoticeBoxes =
	[
		"PeldelixCoopNotice", "PeldelixCoopExitRefused", "PeldelixModNotice",
	];

	/// <summary>
	/// The first head's experience caption defaults, GenericExpText through
	/// WillExpText, built once rather than allocated per frame.
	/// </summary>
	static readonly Engine_HudValues.Handle[] ExperienceTexts =
	[
		Engine_HudValues.Handle.For("GenericExpText"), Engine_HudValues.Handle.For("StrengthExpText"),
		Engine_HudValues.Handle.For("SkillExpText"), Engine_HudValues.Handle.For("WillExpText"),
	];

	/// <summary>
	/// The hud_image targeting sprite's generation: four 45-degree radial wedges,
	/// tinted by the guest's reticule colour each refresh.
	/// </summary>
	static readonly Engine_HudReticule.Style ReticuleLook = new(
		Petals: 4, RadiusSpan: 18, RadiusBase: 8, SizeSpan: 12, SizeBase: 12,
		Phase: [0f, 0.7853982f],
		Clamp: 0.8f,
		ArtFor: (uint mode) => mode == 0 ? "art\\gui\\persistant\\targeta.tex"
			: mode <= 2 ? "art\\gui\\persistant\\targetb.tex"
			: "art\\gui\\persistant\\target.tex");

	/// <summary>
	/// element_draw_list's guest chain: a vector gui_list's two header words and
	/// its item pointer, then the one-slot object records Engine_CoopNameRosterRows
	/// parses the names out of (Field_39DB30 / _3A1650 / _3985D0, verified against
	/// the guest's own template set).
	/// </summary>
	static readonly uint[] FlowListChain = [0, 0xC, 0x80, 4, 4];

	/// <summary>
	/// These handles are built once at type initialisation, so lookups each frame do not rebuild
	/// them.
	/// </summary>
	static readonly Engine_HudValues.Handle TargetedTitle = Engine_HudValues.Handle.For("TargetedQueryTitle");
	static readonly Engine_HudValues.Handle TargetedGiftMeter = Engine_HudValues.Handle.For("TargetedGift");
	static readonly Engine_HudValues.Handle TargetedOpinionMeter = Engine_HudValues.Handle.For("TargetedQueryOpinion");

	static readonly string[] TargetedToggles =
	[
		"TargetedQuery", "TargetedGift", "TargetedQueryButton", "TargetedDivorce", "TargetedMarry",
	];

	/// <summary>
	/// The order here is up, left, down, right, the same as DpadSlotToggles. ItemSlotNodes and
	/// _itemSlotNodes run up, down, left, right, so an index into one list is not the same
	/// direction in the other.
	/// </summary>
	static readonly string[] DpadSlotPaths =
	[
		"dpad.dpad.dpadmenu.group.up.up",
		"dpad.dpad.dpadmenu.group.left.left",
		"dpad.dpad.dpadmenu.group.down.down",
		"dpad.dpad.dpadmenu.group.right.right",
	];

	/// <summary>
	/// Index-aligned with DpadSlotPaths; reordering one without the other pairs a path with the
	/// wrong toggle.
	/// </summary>
	static readonly string[] DpadSlotToggles = ["DPadUp", "DPadLeft", "DPadDown", "DPadRight"];

	/// <summary>
	/// Where a guest point lands on the first seat's canvas, or null when it is not placed.
	/// </summary>
	Vector2? SeatOneCanvas(Vector3 guest)
	{
		// A null from PlaceIn passes through as null, which the caller must handle as "not
		// placed".
		var placed = PlaceIn(_spriteViews[0], guest, 0, false);
		return placed?.Canvas;
	}

	/// <summary>
	/// Where a guest point lands on the second seat's canvas, or null when it is not placed.
	/// </summary>
	Vector2? SeatTwoCanvas(Vector3 guest)
	{
		// The same placement as SeatOneCanvas, but through the second seat's view.
		var placed = PlaceIn(_spriteViews[1], guest, 0, false);
		return placed?.Canvas;
	}

	/// <summary>
	/// This reinterprets the word's bits as an IEEE single rather than converting the number:
	/// 0x3F800000 gives 1.0f, not 1065353216f. WordFloat below does exactly the same.
	/// </summary>
	internal static float GuestFloat(uint word)
		=> BitConverter.Int32BitsToSingle((int)word);

	internal static float WordFloat(uint word)
		=> BitConverter.Int32BitsToSingle((int)word);

	/// <summary>
	/// Reads dial segment i from a header of eight words followed by ten-word records, so segment 2
	/// starts at word 28. The span must hold at least row + 8 words or the read throws. Word 0 is
	/// only tested for the all-ones mark, which yields null. Words 8 and 9 of each record are never
	/// read.
	/// </summary>
	static Engine_HudSlowTimeDial.Segment? ReadDialSegment(ReadOnlySpan<uint> words, int i, ref SlowDialScope scope)
	{
		int row = 8 + i * 10;
		if (words[row] == uint.MaxValue)
		{
			return null;
		}

		// Each coordinate word is cast to int before widening to float, so a negative edge
		// survives: 0xFFFFFFF6 becomes -10 rather than about 4.29e9.
		float w = (int)words[row + 1];
		float x = (int)words[row + 2];
		float y = (int)words[row + 3];
		float z = (int)words[row + 4];
		// The centre is the midpoint of the x/z and w/y edges, shifted so the guest screen's
		// middle is the origin. With x=100, z=200, w=50, y=150 on a 1280x720 guest, the centre is
		// (-490, -260) and the radius (z - x) / 2 is 50. Word 5 is passed raw; words 6 and 7 are
		// reinterpreted as floats.
		return new Engine_HudSlowTimeDial.Segment(
			new Vector2((x + z) * 0.5f - scope.guestWidth * 0.5f, (w + y) * 0.5f - scope.guestHeight * 0.5f),
			(z - x) * 0.5f, words[row + 5], WordFloat(words[row + 6]), WordFloat(words[row + 7]));
	}

	/// <summary>
	/// Started when the type initialises and shared by all instances, so elapsed times count from
	/// the first use of GameUi, not from any one scene.
	/// </summary>
	static readonly Stopwatch HudBehaviourClock = Stopwatch.StartNew();

	static readonly string ExpressionWheelNode = "group_ExpressionWheel_wheelmenu";

	static readonly string[] PageNumberGroups =
	[
		"Foreground.Book.Pages.Page1.Contents.Footer.PageNumber",
		"Foreground.Book.Pages.Page1.Contents.PageNumber",
		"Foreground.Book.Pages.Page2.Contents.PageNumber",
	];
	/// <summary>
	/// 256 KiB, static, so one buffer is shared by every GameUi instance rather than allocated per
	/// transfer.
	/// </summary>
	static readonly byte[] ModSyncBuffer = new byte[262144];

	internal static void PlaceLayer(Node3D layer, Engine_UiSeats.Frame frame, float z)
	{
		// Null or freed layers are ignored. Otherwise the transform is replaced outright by the
		// frame's transform at depth z.
		if (layer is not null && GodotObject.IsInstanceValid(layer))
		{
			layer.Transform = frame.Transform(z);
		}
	}

	/// <summary>
	/// Shows or hides a layer, enabling or disabling its processing with it, only when
	/// either changed.
	/// </summary>
	internal static void ShowLayer(Node3D layer, bool visible)
	{
		// Null and freed layers are skipped without error, so callers may hold nodes that were
		// already freed.
		if (layer is not null && GodotObject.IsInstanceValid(layer))
		{
			// Visible and ProcessMode are written only when they differ, so a call every frame
			// with the same value changes nothing.
			if (layer.Visible != visible)
			{
				layer.Visible = visible;
			}

			// A shown layer goes back to Inherit rather than Always, so it still follows its
			// parent's process mode, such as a paused tree. A hidden layer stops processing
			// altogether.
			var want = visible ? Node.ProcessModeEnum.Inherit : Node.ProcessModeEnum.Disabled;
			if (layer.ProcessMode != want)
			{
				layer.ProcessMode = want;
			}
		}
	}

	/// <summary>
	/// Raises <paramref name="largest"/> to the largest on-screen scale, in pixels, of any
	/// painted quad in the node's tree.
	/// </summary>
	internal static void MeasureLargestQuad(Node node, ref float largest)
	{
		// Only painted quads count toward the size. Hidden nodes are not skipped, so an invisible
		// painted quad still raises the result. The value is only ever raised, never lowered, so
		// the caller's starting value acts as a floor.
		if (node is MeshInstance3D i)
		{
			var quad = Engine_UiSceneBuilder.DescribeQuad(i);
			if (quad.Painted)
			{
				var scale = i.GlobalTransform.Basis.Scale;
				// Global basis scale is read as pixels at 100 per unit, taking the larger axis: a
				// scale of (0.5, 1.2) measures 120.
				float size = Mathf.Max(scale.X, scale.Y) * 100f;
				if (size > largest)
				{
					largest = size;
				}
			}
		}

		// Children are walked whether or not this node is a mesh, so quads nested under other
		// quads or plain nodes are still reached.
		foreach (var n in node.GetChildren())
		{
			MeasureLargestQuad(n, ref largest);
		}
	}

	/// <summary>
	/// The node's canvas rectangle is grown on every side by grow (6 by default), so a pointer just
	/// outside the drawn edge still counts. A missing node, a node hidden in the tree, or one
	/// without canvas bounds gives false.
	/// </summary>
	private static bool PointerOver(string path, [Optional, DefaultParameterValue(6f)] float grow, ref PointerScope scope)
	{
		var n = scope.book.NodeFor(path);
		if (n is not null && n.IsVisibleInTree()
			&& Engine_UiPointer.CanvasBounds(n) is { } r
			&& r.Grow(grow).HasPoint(scope.at))
		{
			return true;
		}

		return false;
	}

	string FieldString(string field, string fallback, ref FieldScope scope)
	{
		// _presentation may be null, in which case Resolve receives no string table.
		return Engine_UiGuiText.Resolve(scope.table.FieldText(field, fallback), _presentation?.Strings);
	}

	private void PlayMovie(Engine_UiModel.GuiNativeCall call, bool gendered, bool localised, bool sound)
	{
		// A movie with an empty name is dropped before it is stated or logged.
		string movie = call.Argument(0).Text;
		if (movie.Length == 0)
		{
			return;
		}

		// The movie is stated before Describe so the log line reports the request just made.
		_movies.State(movie, gendered, localised, sound);
		Godot.GD.Print($"[game-ui] the guest asked for a movie: {_movies.Describe()} " +
			$"(request {_movies.Asked})");
	}

	/// <summary>
	/// A call argument's text, resolved through the presentation's strings.
	/// </summary>
	string ArgumentString(int index, ref CallScope scope)
	{
		return Engine_UiGuiText.Resolve(scope.call.Argument(index).Text, _presentation?.Strings);
	}

	/// <summary>
	/// What the helpers above read from their callers by ref: the guest's root box, the pressed
	/// book and canvas point, a call's argument table, and the call itself.
	/// </summary>
	struct SlowDialScope { public float guestWidth, guestHeight; }

	struct PointerScope { public Engine_UiOwnedBook book; public Vector2 at; }

	struct FieldScope { public Engine_UiModel.GuiNativeArgument table; }

	struct CallScope { public Engine_UiModel.GuiNativeCall call; }

	private void FadeElement(Engine_UiModel.GuiNativeCall call, int slide)
	{
		// An empty key is ignored. Other keys are hashed with FNV-1, so the same text always
		// addresses the same fade entry. Nothing happens while _hud is null.
		string key = call.Argument(0).Text;
		if (key.Length != 0)
		{
			_hud?.Values.StateFade(Peldelix.Core.Engine_GameHash.Fnv1(key), slide);
		}
	}

	/// <summary>
	/// One guest sprite view: the camera gen_get_camera returns, the 3D viewport it
	/// projects through, and the same projection the scene uses for everything.
	/// </summary>
	sealed class SpriteView
	{
		public Camera3D Camera;
		public Vector2 Viewport;
		public Engine_UiSeats.Frame Frame;

		/// <summary>
		/// Carries a guest viewport pixel into this window, through the seat's own
		/// scale, so the packed seat counts pixels the engine's own way.
		/// </summary>
		public Vector2 SeatPixel(Vector2 pixel)
		{
			// A seat pixel is scaled by window over viewport: a 1280x720 viewport in a 640x360
			// window turns (100, 50) into (50, 25). An unset or non-positive viewport passes the
			// pixel through unscaled, which also keeps the division away from zero.
			return Viewport == Frame.Window || Viewport.X <= 0 || Viewport.Y <= 0
				? pixel
				: pixel * (Frame.Window / Viewport);
		}

		public bool Shows(Vector2 pixel)
		{
			// All four edges are inclusive, so a pixel at exactly Viewport.X or Viewport.Y still
			// counts as shown.
			return pixel.X >= 0 && pixel.Y >= 0 && pixel.X <= Viewport.X && pixel.Y <= Viewport.Y;
		}

		public readonly Engine_CameraProjector Projector = new();

		/// <summary>
		/// Whether the sprite's against-nav visibility really tests the scene: in the
		/// header, a point far off the focus line IS behind the camera. Electron's
		/// natives intros never touch that test (the native's own world_to_2D still
		/// projects), and their point sprites are authored in the camera's view plane,
		/// so the check is how their splash disappears.
		/// </summary>
		public bool TestSight = true;
	}

	/// <summary>
	/// One consent ask the mirror raised, closed when its box answers.
	/// </summary>
	sealed class ConsentAsk
	{
		public uint Ticket;
		public int Kind;
		public int Asker;
		public int Detail;
		public string Text = string.Empty;
		public int Answer = -1;
		public double Age;
		public double Restate;
		public bool Remote;
		public bool Shown;
		public bool FromPeer;
		public int AnswerRestates;
		public Action<bool> OnAnswer;
	}

	/// <summary>
	/// One catch-up sync, client side (Peldelix.Mods.ModSync.md). Items move in
	/// order, each restarting where its staged partial ends after a lost connection
	/// (0xFB replaces to restart: the host owns the file now).
	/// </summary>
	sealed class ModSyncFetch
	{
		public readonly List<Peldelix.Mods.ModSync.Item> Items;
		public readonly Peldelix.Mods.ModSync.FrameReader Reader = new();

		public ModSyncFetch(List<Peldelix.Mods.ModSync.Item> items) => Items = items;

		/// <summary>
		/// The position in Items of the item being fetched; items move strictly in list order.
		/// </summary>
		public int Index;
		public bool Requested;
		public Peldelix.Mods.ModSync.Assembler Assembler;
		public int SinceAck;

		/// <summary>
		/// Over every item already hashed, so the notice reads whole titles,
		/// not the current item's slice of them.
		/// </summary>
		public long BytesDone;
		public ulong LastBytesAtMs;
	}

	/// <summary>
	/// Seed serving: chunks BEHIND the peer's cursor are read on the offload worker,
	/// ahead of the frame being built, so seeding packets are ready; reading inline
	/// between frames instead stalled the host exactly while the peer was connecting.
	/// Reads are sequential, so one chunk ahead is all the window
	/// that pays; seek-heavy reads use a multi-chunk window instead (Prefetch).
	/// </summary>
	sealed class ModSyncServe
	{
		public Peldelix.Mods.ModSync.Feeder Feeder;
		public readonly Peldelix.Mods.ModSync.FrameReader Reader = new();
		public Task<byte[]> Loading;
		public string LoadingName = string.Empty;
		public string LoadingSha = string.Empty;
	}

	/// <summary>
	/// One mirrored widget: the prefab's book clone parented under the guest head's
	/// own head mount, plus every other instance of that widget the player drew
	/// through the registry (health has two poses, both ship as the widget's own
	/// panel windows; experience has more than thirty placed instances behind one
	/// call). The mount's identity transform is what the guest's pose places
	/// the mirrored head under, so the clones need no parent of their own, and a
	/// renumbered widget redraws it in the same place.
	/// </summary>
	sealed class HudWidgetSlot
	{
		public required string Name { get; init; }
		public required bool SeatTwo { get; init; }
		// The layer that owns the player's own placement; the mods instance is its
		// child, so the pose cascade below authors Mount.LocalParent only.
		public required Node3D Layer { get; init; }

		/// <summary>
		/// Sibling-mod instances cloned under Mount; the inheritance chain wraps every
		/// start's call with one prior-start field, applied when the wrapper runs after.
		/// </summary>
		public List<(Engine_HudWidgets.Copy Copy, Engine_HudModPieces.Clone Clone)> Copies { get; } = [];

		public required Node3D Mount { get; init; }
	}
}
