using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiGuiBoxes;
using static Peldelix.Ui.Engine_UiModel;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Fable III's script-native bridge (the Ui.GuiBoxManager.GuiNative seam). Each box the guest
/// queues is stated at the queue's push (@Box.Queued), when the queue shows it (@Box.Show) and
/// when it drops or closes (@Box.Dropped / @Box.Close). A shown box is drawn as the host's own
/// box (question, adjuster, quest, noninteractive, message) or, for the box-manager screens,
/// handed to Fable3ScreenBoxes; the boxes Fable3BoxAnswers owns are kept for the player's input
/// to answer. Every other GUI native is observed with the reason it needs no route here.
/// </summary>
public partial class Fable3GuiNatives : Node
{
    /// <summary>
    /// The subject given to a box whose push carries no title.
    /// </summary>
    private const string UnnamedBox = "Unnamed";

    /// <summary>The most queue pushes held at once; past it the oldest push is dropped.</summary>
    private const int MaxQueued = 64;

    /// <summary>
    /// A plain router, not a node, so nothing ticks it unless _Process calls Drive.
    /// </summary>
    private readonly Engine_UiGuiNatives _router = new();

    /// <summary>The box manager the native boxes are drawn through.</summary>
    public Engine_UiGuiBoxes Boxes { get; } = new();

    /// <summary>The boxes currently on screen, by game address, so the close statement removes
    /// the box drawn for it.</summary>
    private readonly Dictionary<uint, Box> _shown = new();

    /// <summary>The queue pushes held until their box shows: a queued box is not drawn until
    /// the queue shows it (@Box.Show), which opens it from the held push.</summary>
    private readonly Dictionary<uint, GuiNativeCall> _queued = new();

    /// <summary>The held pushes in arrival order, so the oldest goes first past
    /// <see cref="MaxQueued"/>.</summary>
    private readonly Queue<uint> _queuedOrder = new();

    /// <summary>
    /// The native box the player's input answers, with what answers it; null when no owned box
    /// is up.
    /// </summary>
    public OwnedBox? FrontOwned => _owned.Count > 0 ? _owned[^1] : null;

    /// <summary>
    /// The native boxes the player's input must answer, latest last. The kind and the
    /// download bit hold what the box's own work needs.
    /// </summary>
    private readonly List<OwnedBox> _owned = new();

    /// <summary>The box-manager screens on screen, by game address.</summary>
    private readonly HashSet<uint> _screens = new();

    /// <summary>Each box-manager screen's kind (its binary type tag), by game address, so the
    /// close can tell a settle screen from a choice (quests,
    /// promise, ...).</summary>
    private readonly Dictionary<uint, string> _screenKinds = new();

    /// <summary>
    /// Observed, not registered, by this class in StateVerdicts, all with one shared reason, and
    /// counted in its report line.
    /// </summary>
    private static readonly string[] ScreenNatives =
    {
        "ShowHeroStatusScreen", "OpenStatsBox", "ShowPromiseScreen", "ShowQuestsSummary", "ShowKingsSchedule",
        "OpenOptionsScreen", "OpenFrontEndOptionsMenu", "CloseStatsBox", "CloseKingsSchedule", "DisplayMiniStatementBox",
        "ShowWeddingPickerBox", "ShowJoinOptions", "ShowVisibilityOptions", "OpenMultiplayerPartnersBox",
        "OpenOrbChatBox", "CloseOrbChatBox", "ShowFriendsChannel"
    };

    /// <summary>
    /// Observed with one shared reason in StateVerdicts and counted there as stubs.
    /// </summary>
    private static readonly string[] StubNatives =
    {
        "AddHealthBar", "RemoveHealthBar", "DisplayFastTravelScreen", "SetCutsceneVignette", "SetOlympicsLevel",
        "SetOlympicsScoreForPlayer", "SetOlympicsTime", "DisplayAcceptanceBox"
    };

    /// <summary>
    /// Observed only, so the guest's own answer to each query is what the script receives; counted
    /// in the report line.
    /// </summary>
    private static readonly string[] AnsweringNatives =
    {
        "Emotion.EmotionIconsAlreadyBeingHeld", "Emotion.GetEmotionIconNames", "GetDistFromLineAndPointFromVertical",
        "GetDyeBrightness", "GetEntityPlayerIsInteractingWithInInteractionMode",
        "GetEntityPlayerIsInteractingWithInInteractionModeIDAsString", "GetEntityUIDAsString", "GetLevelIDForLevel",
        "GetNumberOfSubObjectives", "GetPointDistFromInfiniteLine3D", "GetPointDistFromLine3D",
        "GetPointProportionAlongLine", "GetPositionOnInfiniteLine3D", "IsAnyMenuOpen", "IsCrimeScreenActive",
        "IsDisplayBoxActive", "IsEntityOnScreen", "IsEpilogueScreenVisible", "IsFullCutscenePlaying",
        "IsFullPauseMenuDisabledForHero", "IsHero", "IsHeroStatusScreenOpen", "IsInInteractionModeMenuDecoration",
        "IsJoinOptionsOpen", "IsKingsScheduleOpen", "IsLoadingScreenActive", "IsMessageBoxOpen",
        "IsMiniStatementBoxActive", "IsMoviePlaying", "IsOrbChatBoxOpen", "IsPodiumInteractionMenuOpen",
        "IsPromiseScreenOpen", "IsReceiveItemOverlayOpen", "IsSafeForWeaponLeveling", "IsSoundCategoryPlaying",
        "IsStatsBoxOpen", "IsUIActive", "IsVisibilityOptionsOpen", "TranslateMeDo"
    };

    /// <summary>
    /// Observed only, with one shared reason; counted in the report line.
    /// </summary>
    private static readonly string[] SoundNatives =
    {
        "PlaySound", "PlaySoundInGameLayer", "PlaySoundWithCategory", "StopSoundCategoryPlaying"
    };

    /// <summary>The natives still waiting on a Godot surface, by surface; none at present.</summary>
    private static readonly (string Module, string[] Names)[] PendingNatives = Array.Empty<(string Module, string[] Names)>();

    /// <summary>
    /// Routing registration. <see cref="_router"/> is a plain
    /// <see cref="Engine_UiGuiNatives"/> (its tick is public), so the lifecycle drives it from here.
    /// </summary>
    public override void _Ready() => Route();

    public override void _Process(double delta)
    {
        // The router is driven before the boxes tick, so a box its handlers open or remove this
        // frame is already in place, or already gone, when Boxes.Tick runs.
        _router.Drive();
        Boxes.Tick(delta);
    }

    private void Route()
    {
        // Styled seams (routed by the type tag / name the 818BE9F8 resources committed to); every
        // other verdict below is observe-only.
        Fable3Elements.Register(_router);
        // The mission-report screens: Speak-held continues, key bitmaps.
        Fable3UiStatements.Register(_router);
        // The box-manager screens left to the native back's state
        // (heroscreen, kingsSchedule, promise, quests summary, options, mini-save, friend
        // picker): queued at 0x7007, their own screen presented meanwhile.
        Fable3ScreenStatements.Register(_router);
        // The HUD registry family (CornerBox, top box, health bar, texts) and meters:
        // staged until a text or fill change, per draw_resources/hud_writes.txt.
        Fable3HudRegistry.Register(_router);
        // The belt run's own screens: the journey finished and the combat report.
        Fable3EndScreens.Register(_router);
        // The reticle family and the hud/world-icon statements (draw order behind the
        // icon feed), per draw_resources/hud_writes.txt.
        Fable3Reticles.Register(_router);

        // Queue-based delivery (the 826D2D08 switch: the native request-entry building blocks,
        // 8241E838 / 8241E930 / 8241E660, are STRUCTURAL INVARIANTS). A query whose
        // request block is missing from the queue is not answered 0 - the GUI polls up to 300
        // frames (the 0x4B = 75 fade-out loop, 824B1AB8) and then FORCES the natural skip, a
        // visible blackout. Each statement pushes exactly once (catalogued at 0x700D):
        // registered instead of observed, with the stated caller as the proof. The ContextIds
        // carry their timestamps by convention; this box family never blocks a script, so owned
        // means styled or routed or reported - unrouted calls stay observed below.
        _router.Register("@Box.Queued", BoxQueued);
        // The show carries only the address, in argument 1; kind, subject, text and options are
        // read from the push held for it. Show and Close read the address from argument 1, while
        // Dropped below reads it from argument 0.
        _router.Register("@Box.Show", call => BoxShown(Parse(call.Argument(1).Text)));
        // A stated drop outside the Close path (the screen logs Dropped after alone when
        // another box takes the screen): the entry went, the query side already forgot its bucket.
        _router.Register("@Box.Dropped", call => _queued.Remove(Parse(call.Argument(0).Text)));
        // The close BRIDGE: the close statement is stated from the presentation's
        // exit repeater (draw.txt: sub_8238DB40), so the player's dismissal
        // lands the frame the A-button release is seen, the variant calls that
        // draw no repeater after their close state. The player is conceptually
        // before the GUI render: the bridge must land before the frame draws, or
        // the closing box shows a wasted late frame (the close registry rule: a
        // bulk map stages, an explicit seam routes the same frame).
        _router.Register("@Box.Close", call => BoxClosed(Parse(call.Argument(1).Text)));
        // The player's answer to a native-render options box: its state statements go to
        // Fable3OptionsState.
        _router.Register("@Options.State", call => Fable3OptionsState.Stated(call));
        // The observed set.
        foreach (string name in new[]
        {
            "DisplayMessageBox", "DisplayYesNoQuestion", "DisplayYesNoQuestionWithTextOverride",
            "DisplayQuestPrimaryQuestion", "DisplayNumericAdjusterParams", "DisplayQuestBoxParams", "DisplayButtonBox",
            "DisplayFoodItemQueryBox", "DisplayNatalQueryBox", "DisplayDivorceMessage",
            "DisplayIntermissionScreen", "DisplayIntermissionScreenWithLifetime", "DisplayItemNameWithCount",
            "DisplayNameFromItem", "RemoveDisplayBox", "RemoveAllDisplayBoxesWithName", "DisplayDownloadMessageBox",
            "DisplaySaveGameIncompatibilityMessageBox", "DisplayNonInteractiveMessageBox"
        })
            _router.Observe(name, "queues a box; it is stated at the queue's push (@Box.Queued), as the queue shows it (@Box.Show) and as it drops it (@Box.Close)");

        // HUD registry writers (hud_hooks.cpp states each at its own *(H+72)/*(H+80)/*(H+92)
        // write; the shared HUD view draws every element).
        foreach (string name in new[] { "SetCounter", "SetTimer", "SetTimerWithText", "SetCountUpTimerWithText", "PauseTimer", "PlayTimer", "RemoveCounter", "RemoveTimer", "DisplayCornerBoxTradeItemInfo", "RemoveCornerBoxTradeItemInfo" })
            _router.Observe(name, "files the counter registry *(H+72); its tick writes the CornerBox elements the shared HUD view draws");
        _router.Observe("RemoveCounterIfFastTravelOrChangeLevel", "marks the counter for removal on the guest's next travel; the removal itself is the guest's");

        // box_writes.txt: two record layouts, BOTH answered through GuiBoxManager
        // manager vt slot 5/8 (MenuBox.as), fourteen box-manager writes per open.
        _router.Register("@MenuBox.Open", MenuBoxOpened);
        // The close takes no argument; it closes the one menu box Boxes keeps.
        _router.Register("@MenuBox.Close", _ => Boxes.CloseMenuBox());
        // The rows are read from @MenuBox.Open, not from this call.
        _router.Observe("DisplayMenuBox", "fills the menu box's rows; stated when it opens (@MenuBox.Open)");
        _router.Observe("DisplayUncancelableMenuBox", "fills the menu box's rows; stated when it opens (@MenuBox.Open)");

        // TopBox channel placements (hud_writes.txt: the publisher writes
        // the TopBoxRefined registry, the shared HUD view draws it).
        foreach (string name in new[] { "DisplayInfoBox", "DisplayInfoBoxEx", "DisplayInfoBoxParams", "ShowTopBoxMessage", "TurnOffTopBox", "ClearTopBox", "SetTopBoxHidden", "HideInfoBox" })
            _router.Observe(name, "a TopBox channel message — its publisher writes the TopBoxRefined elements the shared HUD view draws");

        // fade_hooks.cpp states each natively - parameters, lock, the fade's own
        // start and advance.
        foreach (string name in new[] { "FadeScreenIn", "FadeScreenOut", "FadeScreenOutToColour", "FadeScreenOutIfEntityIsVisible", "IsScreenFading", "IsScreenFullyFaded", "IsScreenFullyFadedIn", "IsScreenFadeLocked", "LockScreenFade", "UnlockScreenFade" })
            _router.Observe(name, "the fade's start and advance are stated (hud_hooks.cpp) and run on the host's clock; the guest polls its own fader");

        // HUD registry family (hud_hooks.cpp mirrors each placement/update into
        // the stand-in *(H+72) registry; the guest draws them through vt slot 0x38).
        foreach (string name in new[] { "SetGUIText", "ToggleElement", "SetMeterRatioOverTime", "SetMeterPercentOverTime", "SetMeterPosition", "ResetMeterPosition", "FadeElementIn", "FadeElementOutFast", "FadeElementOutSlow" })
            _router.Observe(name, "a HUD registry write, stated at the text and meter value writers (hud_hooks.cpp)");

        // Movie family (movie_hooks.cpp states the movie natively; the bink
        // transition/alpha paths are Substance render passes with no script meaning).
        foreach (string name in new[] { "PlayMovieInternal", "PlaySilentMovieInternal", "PlayLocalisedMovieInternal", "PlayMovieWithGenderedVoiceInternal", "PlayLocalisedMovieWithGenderedVoiceInternal" })
            _router.Observe(name, "the Bink player's open states the movie (movie_player.cpp)");

        // Loading screen: frame-paced script progress the guest's own Art/
        // PeldelixHostGetLoadingScreen presentation reports from its draw methods.
        foreach (string name in new[] { "SetLoadingScreenBackgroundName", "SetLoadingScreenTextTagGroupName", "SetOpeningLoadingScreen" })
            _router.Observe(name, "the loading screen object states itself (PeldelixHostGetLoadingScreen / Art)");

        // Interaction-mode family: the button/list writers land as interactionmode.bgf
        // element writes the shared HUD view draws.
        foreach (string name in new[] { "OpenInteractionMode", "RefreshInteractionMode", "RefreshInteractionModeForClient", "CloseInteractionMode", "CloseAnyNonCrimeRelatedInteractionModes" })
            _router.Observe(name, "the mode writes its buttons, list window and texts as interactionmode.bgf elements (sub_82961340, sub_82963DE0, the InfoBox commits), drawn by the shared HUD view");

        // Interaction text boxes: the guest's one multi-line infobox (AddInteractionModeText
        // joins into the mode's *(S+56); the natives/InteractionMode.as).
        _router.Observe("AddInteractionModeText", "joined by the guest into the mode's one text box (sub_82958878), committed to LowerElements.InfoBox.TextBox.Contents.Text1 and drawn by the InfoBox group");
        _router.Observe("ClearInteractionModeText", "clears the same text box (sub_82957D00); its empty text is stated at sub_82BEF428 (@Ui.Text)");

        // Every interactionmode element writer's commit (writes_interactionmode.txt)
        // lands under LowerElements.InfoBox.Contents (.Name Text/Description, NPCInfo.PersonalityTraits), drawn by the InfoBox group.
        foreach (string name in new[] { "AddInteractionModeTextForItem", "AddInteractionModeTextForReceivedGift", "AddInteractionModeTitleAndDescription", "OpenInteractionTextWithTitleAndScrollableDescription" })
            _router.Observe(name, "element writes under LowerElements.InfoBox (texts + the page state at 0x825C3B14), drawn by the shared HUD view");
        foreach (string name in new[] { "ShowInteractionTriggers", "ShowInteractionBumpers", "SetInteractionTriggersText", "SetInteractionBumpersText", "SetInteractionTriggersVisibility", "SetInteractionBumpersVisibility" })
            _router.Observe(name, "the bar class states its slide (@Ui.State, vf0 sub_82B3EA18), its label (@Ui.Text, vf1 sub_82B3EB28) and its sides (@Ui.Visible) on interactionmode.bgf");
        _router.Observe("SetInteractionModeWorldIconPositions", "mode+309..312 pick the side (sub_82956068) of the world icons 66..69 the mode registers on R, whose Update states their anchor");
        _router.Observe("StartInteractionMiniGame", "the mode's mini-game (IM+40) fills the hero expression hold fraction the emotion ring reads live; rumble and speech are the guest's");
        // The presentation the mode executes a Lua chunk in (sub_82819D40), and the
        // mode-4 interaction it cannot reach: it opens by entity type (the guest's).
        _router.Observe("ExecuteInteractionScript", "a Lua chunk in the interactionmode presentation (sub_82819D40); no shipped script calls it");
        _router.Observe("OpenPodiumInteractionMenu", "interaction mode 4 (sub_82B23840): its buttons are InteractionMenuRight element writes the shared HUD view draws");
        // The hardware keyboard opens through XamShowKeyboardUI (observed only);
        // the answer comes from Fable3Keyboard.
        Fable3Keyboard.Register(_router);
        _router.Observe("RenameEntityWithInteractionMode", "opens XamShowKeyboardUI (stated as @Keyboard.Open, answered by Fable3Keyboard); the rename is the guest's");

        // R is the per-type world icon feed (hud_writes.txt: add_ping sub_8226BEB0 adds the type-
        // 84 item on the 3D child's list), a requests registry: each request states nothing, so
        // the states the icons' pings write ride PeldelixHostGetWorldSprites instead.
        foreach (string name in new[] { "AddWorldIcon", "AddWorldIconWithOffset", "RemoveWorldIcon", "SetCanShowHintWorldIcons" })
            _router.Observe(name, "a request on the icon registry R (*(H+0x18)); the icons R's tick makes are stated (PeldelixHostGetWorldSprites)");
        _router.Observe("SetShouldDrawPlayerIcons", "writes *(H+80)+16; this call is its statement");

        // E is a different feed (hud_writes.txt: an E entry is a concrete orbit wheel
        // icon; python's AddEmotion addEmotion type-77 push; the emotion-choice
        // feed drains E).
        _router.Observe("Emotion.AddEmotion", "a record on E (*(H+0x1C)) and its icon on R, both stated (PeldelixHostGetFable3EmotionChoices)");
        _router.Observe("Emotion.Close", "erases the record on E; its deleter (sub_825EBD70) states it gone and removes the icon");
        foreach (string name in new[] { "Emotion.AddIcon", "Emotion.SetActualSpriteScreenSize", "Emotion.SetMajorRadius", "Emotion.SetManualPowerIncreaseSpeed", "Emotion.SetMinorRadius", "Emotion.SetOffset", "Emotion.SetParticle", "Emotion.SetParticleOffset", "Emotion.SetRumbleAmplitude", "Emotion.SetRumbleSpeed", "Emotion.SetSpeed", "Emotion.SetTexture", "Emotion.SetTiltXAngle", "Emotion.SetTiltYAngle", "Emotion.SetTiltZAngle" })
            _router.Observe(name, "writes the type-77 icon on R (orbit/tilt/rumble land in icon+112 via sub_829797B8, texture in +144, FX through the hooked FX wrappers), stated at its Update and ring tick");
        _router.Observe("Emotion.SetCanAddSimEmotionIcons", "E+28; false erases every choice (sub_825E9B20), each deleter stating it gone");
        _router.Observe("Emotion.SetCanAddSimEmotionIconsNonNetworked", "E+29; false erases every choice (sub_825E9B20), each deleter stating it gone");

        _router.Observe("IsDPadEnabled", "the d-pad menu's own byte (*(H+48)+40); its visibility is stated as the dpad.dpad.dpadmenu element");
        _router.Observe("SetDPadEnabled", "writes *(H+48)+40; the d-pad menu states itself through its elements");
        _router.Observe("SetJobMultiplierLevel", "writes the JobMultiplier element's text and slides; the shared HUD view draws them");
        _router.Observe("IsCounterShown", "polls the counter registry *(H+72); the answer stays the guest's");

        _router.Observe("AddGUIldDpadShortcut", "files (icon, name) under d-pad button 36..39 on the mode-3 interaction (M3+728, 0x8251DE78); the d-pad refresh sub_825D7D98 states it as the slot icon (sub_82818EF0 at 0x825D8A3C)");
        _router.Observe("ClearGUIldDpadShortcut", "empties the slot's (icon, name) pair on M3+728; the next d-pad refresh restates the slot icon (0x825D8A3C)");
        _router.Observe("SetDPadCenter", "no visible effect: the setCenterOn/Off event (0x8251C0DC) has no listener in any shipped presentation and *(H+48)+43 (0x8251C0E4) has no reader");
        _router.Observe("SetHUDSuggestionMode", "writes the d-pad mode *(H+48) (0x8251C710); mode 2 slides dpad.dpad.dpadmenu in through sub_825D8B30 (sub_8227DA00 at 0x825D8BBC)");

        // Dyeing bar (draw.txt DyeingBar).
        _router.Observe("ShowDyingBar", "toggles DyeingBar (sub_8281A490 at 0x8281A4AC) and sets its meter (sub_8291F6E8 at 0x8291F738); the hue tint (sub_82B42B68 at 0x8295D9EC) is unhooked");
        _router.Observe("HideDyingBar", "toggles DyeingBar off (sub_8295CA98 -> 0x8281A4AC)");
        _router.Observe("SetPixelsForDyeBarToMovePerTick", "sets the dye step M3+512; the dye tick sub_8295D958 restates the DyeingBar meter (0x8291F738)");

        // Guild seal HUD (draw.txt GuildSealCollection/GuildSealNumbers/GuildSealFillMeter).
        // Slide writes are stated through the hooked native slideset registry, meter writes
        // through the meter hook.
        _router.Observe("ShowGuildSeal", "seal vt[0] sub_825F7E58: GuildSealCollection<n> slide 2 through the slideset registry (0x8218D8E0)");
        _router.Observe("HideGuildSeal", "seal vt[1] sub_825F8020: GuildSealCollection<n> / GuildSealNumbers<n> slide 1 (0x8218D8E0)");
        _router.Observe("SetGuildSealCounterValue", "sets the seal's target count; its tick sub_825F8358 states the <n>_GSNum_<i> digits (sub_825F8BC0 -> 0x8218D8E0) and the fxgui_follower_* effects (particle wrappers)");
        _router.Observe("SetGuildSealFillPercent", "sets GuildSealFillMeter<n> (sub_825F7CD0 -> meter tick 0x8291F738)");

        // Follower bar: the guest implementation writes onto an object that is never
        // created, and no shipped .bgf names a follower/renown element.
        _router.Observe("SetFollowerBarAlwaysOnInMap", "no visible effect: *(H+76)+56 (0x8251D6A0) is read only by the TopBox save sub_824B65B0");
        _router.Observe("SetFollowerBarSlide", "no visible effect: *(H+76)+52 (0x8251D688) is read only by the TopBox save sub_824B65B0");
        _router.Observe("ShowFollowerBarForXSeconds", "no visible effect: its meters MaskBar / RenownMarker1/2 (sub_824B6B78) name no shipped element");

        // Hour glass: its meters name no shipped element.
        _router.Observe("SetHourGlassFillState", "no visible effect: *(H+88)+112 feeds meter HourGlassMask (sub_82917108), which names no shipped element");
        _router.Observe("SetShowHourGlass", "no visible effect: *(H+88)+117 gates meter HUDHourGlass (sub_829119D0), which names no shipped element");

        // Player money HUD (draw.txt PlayerMoney).
        _router.Observe("ShowPlayerMoney", "money widget sub_8281E270: group opacity (0x82819BD8), amount text (0x8281E6E0), MoneyAlert meter (0x8291F738)");
        _router.Observe("StopShowingPlayerMoney", "money widget sub_8281EA00: MoneyAlert meter to 0 over 500 ms (0x8291F738)");
        _router.Observe("StopShowing2ndPlayerMoney", "second money widget sub_8281EA00: MoneyAlertSecondPlayer meter to 0 over 500 ms (0x8291F738)");

        // Secondary objective list (draw.txt ObjectiveList.ObjectiveList).
        _router.Observe("AddSubObjective", "adds a row to *(H+92); refresh sub_82953E68 states ObjectiveList.ObjectiveList (0x82953EAC), Bar<i>.Text (sub_828191A8 0x8281926C) and tickbox.tick (0x82953F64)");
        _router.Observe("SetSubObjectiveCompletion", "sets the row's done flag and refreshes (sub_82953DD0 -> sub_82953E68)");
        _router.Observe("RemoveSubObjective", "unlinks the row (--O+4 at 0x8251D7A8) without a refresh: the next sub_82953E68 draws it");
        _router.Observe("ClearSubObjectives", "empties the list (sub_822DFF08) and refreshes (0x8251D7F0): slide 1 (0x82953FC0)");
        _router.Observe("HideSubObjectives", "ObjectiveList.ObjectiveList slide 1 (sub_8281A428 at 0x8251D89C)");
        _router.Observe("ShowSubObjectives", "refreshes and re-arms the HUD tick's refresh (*(H+92)+12 = 3, 0x8251D8E0 / 0x82259AB0); each refresh's writes are stated at sub_8281A428 / sub_828191A8");

        // Interaction-mode side panels (draw.txt WeaponPanel / WeaponsInformation /
        // ClothesInformation / AugmentsInformation / SideInfoPanel / ItemInfoPanel).
        _router.Observe("ShowWeaponPanel", "WeaponPanelToggle on (0x8281A4AC) and WeaponsInformation filled through the registries (sub_829590A8)");
        _router.Observe("ShowClothesPanel", "WeaponPanelToggle off; its MiddleElements.SideInfoPanel writes resolve nothing (no such element in interactionmode.bgf)");
        _router.Observe("ShowAugmentPanel", "WeaponPanelToggle off; its MiddleElements.SideInfoPanel writes resolve nothing (no such element in interactionmode.bgf)");
        _router.Observe("HideSideInfoPanel", "WeaponPanelToggle off (0x8251EFA4); MiddleElements.SideInfoPanel (0x8251EFE4) is no shipped element");
        _router.Observe("SetItemForInfoPanel", "stores the item on M3+432 (sub_8295C708); the panel fills read it");

        // TurnJobMultiplierOff (draw.txt JobMultiplier) slides HUD widgets from script.
        _router.Observe("TurnJobMultiplierOff", "JobMultiplier slide 4/5 (sub_8227DA00 at 0x8251CE48); the shared HUD view draws it");
        _router.Observe("ShowMiscGUIElements", "debug show-all: corner records, a TopBox info message, ExpAmounts and *(H+104) slides (0x8251FE68), all through hooked writers");

        // CornerBox registry records (hud_writes.txt Csd[i]/CsdText).
        _router.Observe("ShowAchievementProgess", "files '<name>: cur/max' as corner records (sub_825D1A10 -> sub_825E79D8); the counter tick lays them into CornerBox (0x825E7CDC)");
        _router.Observe("SetExperienceShouldShowAbilities", "no visible effect: writes **(H+84) (0x8251D290), which has no reader");
        _router.Observe("SetMiniGameCounter", "mini-game bar Counter<n> slide 2 (bl 0x826ECB94) and text (guard 0x826ECBCC) on interactionmode Bar, each stated at its call (@Ui.State / @Ui.Text)");

        // Engine FX: 2DParticles.create is stated by the particle hooks (sub_823AC02C Create,
        // 0x823AC038 Start, sub_8318FB30 the SetPosition wrapper).
        _router.Observe("Create2dParticle", "spawns an effect through the hooked particle wrappers (Create 0x823AC02C, Start 0x823AC038, SetPosition sub_8318FB30): the FX feed draws it");

        // Cutscene border natives: the 100 px letterbox bars the guest composites
        // onto every frame while the game-mode cutscene flag is set.
        _router.Observe("PlayFullCutscene", "pushes game mode 7 (vt 0x820C115C, 0x8251BEA4): the GUI draw then paints two 100-line bars instead of the GUI (0x8225DD98); no shipped script calls it");
        _router.Observe("StopFullCutscene", "pops game mode 7 (sub_8240E820(…, 7) at 0x8251BFB8); no shipped script calls it");
        _router.Observe("SetInteractiveCutsceneBorder", "writes H+6 (0x8251C03C), which nothing in the binary reads; no shipped script calls it");
        _router.Observe("SetInteractiveCutsceneMode", "writes H+5 (0x8251C024): a debug label (0x82259C18) and the TopBox dropping QuestObjective_Prompt (0x82421CAC), stated through the TopBox elements; no shipped script calls it");

        // Movie manager natives.
        _router.Observe("SetMovieAsSkippable", "writes the movie manager's skip byte M+93 (0x8251C8E4), read only by the START listener that stops the movie (0x82346924); every PlayMovie* already passes 1");

        // Natal/Kinect bundle: the guest ships these but no script ever calls one and the
        // XEX imports no NUI entry: unreachable.
        foreach (string name in new[] { "EnableNatalCursor", "HideNatalExpressionMaker", "HideNatalShop", "HideNatalStatueMaker", "HideNatalStocks", "SetNatalExpressionMakerRecordingText", "SetNatalExpressionMakerState", "SetNatalStatueMakerCountdownText", "SetNatalStatueMakerState", "SetNatalStocksHeldText", "SetNatalStocksInfoText", "SetNatalStocksTopText", "ShowNatalExpressionMaker", "ShowNatalShop", "ShowNatalStatueMaker", "ShowNatalStocks", "UnloadNatalGUIScreens" })
            _router.Observe(name, "Kinect: the XEX imports no NUI entry and no script calling it is ever loaded (Setup RunScript lists, no QN020 in ScriptActivation) — unreachable");

        // ---- Observed but honest ----
        // The world map is Interaction mode 10 (sub_825C4348(IM,10,caller) through the
        // DisplayWorldMapScreen wrapper 0x8251A9F4; toggle twin 0x8251AA30), and its panel,
        // buttons and hide go as interactionmode.bgf element writes.
        _router.Observe("DisplayWorldMapScreen", "opens/closes interaction mode 10 (sub_825C4348(IM,10,entity) 0x8251A9F4 / sub_825C5D08 0x8251AA30); its WorldMapRegion panel and buttons are element writes (text commit 0x82BEA78C, SetOpacity, sub_82961340) drawn by the interactionmode document");
        _router.Observe("RefreshWorldMap", "rebuilds the world-map object at GUI+0x54 (sub_825BED70 -> sub_824CC0E0); no surface, no shipped Lua caller");
        _router.Observe("SetShowWorldMapKingdomCash", "writes *(*(H+0x58)+0x74), read by the world-map region panel sub_829171C0 (0x82917290) to show the kingdom's gold through the money widget (text commit 0x8281E6E0)");
        _router.Observe("SetWorldMapExitDirectlyToGame", "writes the world map's +125, read by its close sub_824CDBB8 (0x824CDC7C) to fade and leave the Sanctuary (reason 12) — guest flow, no surface");
        _router.Observe("ToggleWorldMap", "pushes the world-map component at GUI+0x54 (sub_8240E7A0 0x8251D3B4; pops type 12 at 0x8251D310); it presents its holder's scene (sub_8292AEA8), stated by map_table_hooks.cpp and drawn by Fable3MapTable");
        _router.Observe("ToggleTownMapPrototype", "pushes the town-map component sub_82950FD0 (0x8251D4CC, push 0x8251D504; pops type 12 at 0x8251D47C); it presents its holder's scene (sub_8292AEA8 0x829514B8), stated by map_table_hooks.cpp and drawn by Fable3MapTable");

        // Real-estate screens: element writes into interactionmode.bgf.
        _router.Observe("DisplayRealEstateScreen", "opens interaction mode 6 (sub_825C4348(IM,6,…) 0x8251A8A8): BuildingInfo texts (commit 0x82BEA78C), its verb rows (sub_82963DE0 -> sub_82961340) and buttons are element writes drawn by the interactionmode document; the buy/sell confirmations are box-manager boxes (@Box.Queued / @Box.Show)");
        _router.Observe("DisplayRealEstateScreenUnloaded", "opens interaction mode 6/7 for a property in an unloaded region (sub_825C4BB8 0x8251A970, same sub_82B191F0 object): element writes drawn by the interactionmode document");

        // The epilogue screen (questcompletion.bgf).
        _router.Observe("AddItemRewardToEpilogueScreen", "toggles EpilogueItem1/2 (SlideToggleName, sub_82921200 -> @Hud.Slide) and writes their texts (text registry sub_82733F30 -> @Hud.Text) on questcompletion.bgf, drawn by Fable3EndScreens");
        _router.Observe("SetGoldRewardInEpilogueScreen", "writes EpilogueRenown / EpilogueRenownAmt through the text registry (sub_82733F30 -> @Hud.Text), drawn by Fable3EndScreens");

        // The judgement-consequences screen is the JudgementConsequences SlideSet: its
        // slides, content texts and target names are element writes drawn by the shared HUD view.
        _router.Observe("ShowJudgementConsequences", "slides JudgementConsequences on / TargetName1-3 off (SetState 0x8218D8E0) and writes the four Judgement{Left,Right}{Top,Bottom} texts (text registry -> @Hud.Text); the shared HUD view's JudgementConsequences group draws them");
        _router.Observe("ClearJudgementConsequences", "slides JudgementConsequences to 3 (SetState); the shared HUD view hides it from the element state");
        _router.Observe("ShowCreditsScreen", "loads creditsscreen.bgf and starts the roll (sub_825CF128 0x8251D198); stated as @Credits.Open/Close, its lines and scroll as @Ui.Text / @Ui.Position at the roll's own commits and SetPosition calls, drawn by Fable3EndScreens");
        _router.Observe("SetCanCouchPlayerEnterGUIld", "writes *(H+0x58)+0x55, read by the guest's Sanctuary entry gate sub_823A9AF0 (0x823A9BA0) — no surface");
        _router.Observe("SetCanGiveMoney", "writes *(H+0x58)+0x50, read by the guest's give-money suggestion gate (sub_829686E8, 0x829691A0)");
        _router.Observe("SetCanReceivedItemsGoToGUIld", "writes *(H+0x58)+0x54, read by the received-item overlay (sub_825DEDF0, 0x825DF7D0), which adds its RI_ROOM choice on E — drawn by the emotion-choice feed");

        // Item-info boxes (item_info_boxes.txt): each writer states its fill at its own call
        // (@Ui.Text / @Ui.State), drawn by the InfoBox group.
        _router.Observe("ShowDogStatsBox", "InfoBox state 11 (DogInfo): DogInfo.Contents.Name text (0x828190CC), Aggression/Exploration/CharismaValue states (sub_8281A428 0x8295CE00/18/30) — drawn by the InfoBox group");
        _router.Observe("ShowWeaponInfoBox", "InfoBox state 6/1 (WeaponInfo): SlideSets WeaponInfoType/WeaponCarried/PowerStarRating/upgrade1-3 (SetState 0x8218D8E0), TextNames WeaponName/Damage/Value (commit 0x8223A8DC); a networked player's entity sends net message 6 (0x82957E24) instead");
        foreach (string name in new[] { "ShowInfoBoxWithCurrentJoinOptions", "ShowInfoBoxWithCurrentOrbVisibilityOptions", "ShowInfoBoxWithCurrentOrbChatOptions", "ShowInfoBoxWithTitleAndDescription" })
            _router.Observe(name, "InfoBox state 5 (NPCInfo): title/description into NPCInfo.Contents.Name/PersonalityTraits (sub_8295CE40), Reward/GuildSealsValue cleared, GuildSeal hidden — drawn by the InfoBox group");
        _router.Observe("ShowSaveInfoBoxFromStatue", "InfoBox state 9 (SaveGameInfo): LastPlayedDate/Title/TotalPlayTimeNum/CurrentLocationPlace/PartnershipsNum/Partnerships text (sub_82B45268)");

        // The received-item notification is the HUD's in-world item overlay (draw.txt
        // TargetName element cluster).
        _router.Observe("DisplayReceivedItem", "the in-world received item (sub_825DEDF0 on H+100): the item spawned as an entity (sub_823F1990 at 0x825df330, the entity feed), its A/Y choices on E (sub_825E8DC0, the emotion-choice feed), the name in TargetName1 (commit 0x8223A8DC, SetState 0x8218D8E0)");
        _router.Observe("DisplayReceivedMoney", "the in-world received item (sub_825DEDF0 on H+100): the item spawned as an entity (sub_823F1990 at 0x825df330, the entity feed), its A/Y choices on E (sub_825E8DC0, the emotion-choice feed), the name in TargetName1 (commit 0x8223A8DC, SetState 0x8218D8E0); the item is ObjectInventoryGoldBag (sub_825E0250)");
        _router.Observe("CloseReceivedItemOverlay", "destroys the in-world item's entity (0x825e1cf0), drops its choices and slides TargetName2 to 3 (SetState 0x825e1e88)");

        // The Lua chunks run in the HUD and the current screen; their writes are stated by
        // the Gameface Lua hooks.
        _router.Observe("ExecuteHudScript", "runs a chunk in hud.bgf's Lua (sub_82819D40 at 0x8251D5E4); its setAttribute / goToSlide writes are stated by the Gameface Lua hooks (sub_82C24A70, the slide funnel sub_82268BE0)");
        _router.Observe("ExecuteScreenScript", "runs a chunk in the current screen's Lua (sub_82819D40 at 0x8251D634); its writes are stated by the Gameface Lua hooks");

        StateVerdicts();
    }

    /// <summary>
    /// Observes the native tables - the box-manager screen openers, the guest's stubs, the
    /// answering natives and the sound cues - each with why it is silent here, and reports
    /// their counts along with whatever stays pending a Godot surface.
    /// </summary>
    private void StateVerdicts()
    {
        // The box-manager screens: the native queues its screen (sub_825C8528) - stated when
        // it shows (@Box.Show screen:*), drawn by Fable3StatedScreen / Fable3Options.
        foreach (string name in ScreenNatives)
            _router.Observe(name, "queues a box-manager screen (sub_825C8528) — stated when it shows (@Box.Show screen:*), drawn by Fable3StatedScreen / Fable3Options");
        // managers_natives.cpp SaveMenu: the dashboard's save menu object *(SM+56) opens on
        // SaveMenu.bgf (sub_8296C5D0); its root's state states it (1..4 open, 5 closed).
        _router.Observe("OpenSaveMenu", "opens the save menu object *(SM+56) on SaveMenu.bgf (sub_8296C5D0); its root's state states it (1..4 open, 5 closed), drawn by Fable3StatedScreen");

        // The portability-stub modules: nullsub_1 (0x82C1BA40), or parse-and-queue-nothing.
        foreach (string name in StubNatives)
            _router.Observe(name, "the guest's implementation does nothing (nullsub_1 at 0x82C1BA40, or parses and queues nothing)");

        // The state-answering natives: each reads the guest's own state; the seam never
        // suppresses, so the guest's answer stands.
        foreach (string name in AnsweringNatives)
            _router.Observe(name, "answers the script from the guest's own state; the seam never suppresses, so the guest's answer stands");

        // The sound cues the guest's audio plays.
        foreach (string name in SoundNatives)
            _router.Observe(name, "a sound cue the guest's audio plays — no surface");

        // Whatever stays pending is reported out loud.
        int pending = 0;
        // Sums the names over every pending surface. With the empty table, the report says 0
        // pending across 0 surfaces.
        foreach (var (module, names) in PendingNatives)
        {
            pending += names.Length;
        }
        // The counts are the table lengths, so a name added to one of the tables above shows up in
        // this line with no other edit.
        GD.Print($"[ui-cut] fable3 verdicts: {ScreenNatives.Length} screen opener(s), {StubNatives.Length} stub(s), {AnsweringNatives.Length} answering, {SoundNatives.Length} sound cue(s) observed; {pending} PENDING a Godot surface " +
                 $"(reported NOT ROUTED when called) across {PendingNatives.Length} surface(s)");
    }

    /// <summary>
    /// A native box the player's input must answer, kept while it is on screen.
    /// </summary>
    /// <param name="Address">The box's game address.</param>
    /// <param name="Kind">The native type ("message", "noninteractive", "question"...).</param>
    /// <param name="Box">The box drawn for it.</param>
    /// <param name="Download">A message or modal box opened with its confirm caption.</param>
    public sealed record OwnedBox(uint Address, string Kind, Box Box, bool Download);

    /// <summary>
    /// Holds a push until its show. Argument 1 is the address, and the whole call is kept for
    /// BoxOpened to read later.
    /// </summary>
    private void BoxQueued(GuiNativeCall call)
    {
        uint address = Parse(call.Argument(1).Text);
        // Parse gives 0 for a missing or unparsable address, so such a push is never held, and a
        // later show for it finds no push and draws nothing.
        if (address == 0) return;
        // A queue push no show ever clears: the seam holds them all and reaps the oldest past
        // the cap, so a script that abandons a box does not grow the held pushes forever.
        if (_queued.Count >= MaxQueued && _queuedOrder.TryDequeue(out uint oldest)) _queued.Remove(oldest);
        // A second push at an address already held overwrites the held call, so the show draws
        // from the latest push. The address is enqueued again in arrival order.
        _queued[address] = call;
        _queuedOrder.Enqueue(address);
    }

    private void BoxShown(uint address)
    {
        // Remove takes the push out as it is drawn. A second @Box.Show at the same address with no
        // new push in between logs and draws nothing. @Box.Close leaves held pushes alone; only a
        // show, a drop or the cap removes one.
        if (!_queued.Remove(address, out var call))
        {
            GD.Print($"[fable3-boxes] box {address:X8} shown with no push stated (queued before the hooks ran); not drawn");
            return;
        }
        BoxOpened(call);
    }

    /// <summary>
    /// Draws a shown box from its held push. Argument 1 is the address, 2 the kind, 3 the title and
    /// 4 the text. From 5 on come the kind's own values: button captions, adjuster numbers, the
    /// accept flag and its caption. Screen and card kinds draw no Box.
    /// </summary>
    private void BoxOpened(GuiNativeCall call)
    {
        uint address = Parse(call.Argument(1).Text);
        string kind = call.Argument(2).Text;
        // An empty title is drawn as "Unnamed".
        string subject = call.Argument(3).Text is { Length: > 0 } title ? title : UnnamedBox;
        string text = call.Argument(4).Text;
        // A box still held at this address is replaced by the new delivery.
        BoxClosed(address);
        Box box;
        switch (kind)
        {
            case "question":
                {
                    // Custom button labels, when the caller passes any, replace the yes/no pair.
                    box = Boxes.Question(subject, text);
                    // Either caption being non-empty replaces the buttons, and both are passed as
                    // given, so a caller that sets only the first gets an empty second label.
                    if (call.Argument(5).Text.Length > 0 || call.Argument(6).Text.Length > 0)
                        box.Buttons = new BoxButtons(true, false, false, true, false,
                            call.Argument(5).Text, call.Argument(6).Text);
                    break;
                }
            case "adjuster":
                {
                    // The numeric arguments are truncated toward zero, so 2.9 becomes 2 and -2.9
                    // becomes -2.
                    int value = (int)call.Argument(5).Number;
                    int minimum = (int)call.Argument(6).Number;
                    int maximum = (int)call.Argument(7).Number;
                    int increment = (int)call.Argument(8).Number;
                    // Every adjuster opened here gets suffix 0 and no wrap-around, whatever the
                    // push carries.
                    box = Boxes.Adjuster(text, minimum, maximum, increment, value, type: 0, showSign: false);
                    break;
                }
            case "quest":
                {
                    // 0/1 is the quest box's answer pair.
                    box = Boxes.QuestBox(subject, text, 0, 1);
                    break;
                }
            case "noninteractive":
                {
                    // A noninteractive box shows no buttons.
                    box = Boxes.MessageBoxNamed(subject, text);
                    box.Buttons = new BoxButtons(false, false, false, false, false, string.Empty, string.Empty);
                    break;
                }
            case "card":
                {
                    // A stacked hold box: the 360 draws none, so nothing is drawn here either.
                    GD.Print($"[fable3-boxes] hold box {address:X8} '{subject}' shown — the 360 draws none");
                    // The return skips registration, so a later @Box.Close at this address finds
                    // no box. Any box the address held was already removed above.
                    return;
                }
            default:
                {
                    // A null kind fails both tests and falls through to the plain message box.
                    if (kind == "unknown" || kind?.StartsWith("screen:", StringComparison.Ordinal) == true)
                    {
                        // A screen entry the class did not construct, and every screen box
                        // (screen:*): handed to Fable3ScreenBoxes once per address; a zero
                        // address draws nothing.
                        if (address != 0 && _screens.Add(address))
                        {
                            _screenKinds[address] = kind;
                            // Each open here reports 1 and BoxClosed reports -1 for the same
                            // address and root, so the counts stay paired while a screen leaves
                            // only through BoxClosed.
                            Fable3ScreenBoxes.Shown(1, Fable3ScreenBoxes.RootOf(kind), address);
                            GD.Print($"[fable3-screens] {kind} box {address:X8} '{subject}' shown — text '{text}'");
                        }
                        // Screen boxes never enter _shown or _owned; their close is found through
                        // _screens alone.
                        return;
                    }
                    // message, modal and every other kind: the plain answer-and-close box.
                    box = Boxes.MessageBoxNamed(subject, text);
                    // The "is" pattern binds tighter than "&&", so this reads (kind is "message"
                    // or "modal") && argument 5. For any other kind, argument 5 is not consulted.
                    // The same test sets Download below, so the boxes given an accept caption are
                    // exactly the owned boxes marked Download.
                    if (kind is "message" or "modal" && call.Argument(5).Boolean)
                        // The press-to-accept choice: the confirm caption is shown on the box.
                        box.AcceptCaption = call.Argument(6).Text;
                    break;
                }
        }
        // BoxQueued never holds a push at address 0, and this call came from a held push. On the
        // show path the address is therefore nonzero here, and the box is always recorded for its
        // close.
        if (address != 0)
        {
            _shown[address] = box;
            if (Fable3BoxAnswers.Owns(kind))
            {
                // The boxes the style answers and closes (Fable3BoxAnswers).
                _owned.RemoveAll(owned => owned.Address == address);
                _owned.Add(new OwnedBox(
                    address,
                    kind,
                    box,
                    kind is "message" or "modal" && call.Argument(5).Boolean));
            }
        }
    }

    /// <summary>
    /// Undoes what BoxOpened recorded for the address: the drawn box, the owned entry, and the
    /// screen count with its statements.
    /// </summary>
    private void BoxClosed(uint address)
    {
        // An address that was never drawn, or is already closed, changes nothing here, so a
        // repeated close is a no-op.
        if (address != 0 && _shown.TryGetValue(address, out Box box))
        {
            Boxes.Remove(box);
            _shown.Remove(address);
        }
        // This runs even for address 0 or an address with no drawn box, so an owned entry never
        // outlives its close.
        _owned.RemoveAll(owned => owned.Address == address);
        if (address != 0 && _screens.Remove(address))
        {
            // The kind is read and removed before its root is looked up. With no recorded kind,
            // the root for "unknown" is used.
            string? kind = _screenKinds.GetValueOrDefault(address);
            _screenKinds.Remove(address);
            Fable3ScreenBoxes.Shown(-1, Fable3ScreenBoxes.RootOf(kind ?? "unknown"), address);
            Fable3ScreenStatements.Forget(address);
            // Only an options screen reports its close to Fable3OptionsState, the same class the
            // @Options.State statements go to.
            if (kind == "screen:options")
                Fable3OptionsState.Closed(address);
        }
    }

    /// <summary>
    /// Opens the menu box: the first argument is its title, the second whether it is
    /// cancelable, and each further non-empty row is a selectable flag ('+') followed by the
    /// text key its option shows.
    /// </summary>
    private void MenuBoxOpened(GuiNativeCall call)
    {
        List<MenuOption> rows = new();
        IReadOnlyList<GuiNativeArgument>? options = call.Arguments;
        // Arguments 0 and 1 are the title and the cancelable flag, so rows start at index 2. With
        // two or fewer arguments, or none, the menu opens with no rows.
        if (options is { Count: > 2 })
        {
            for (int index = 2; index < options.Count; index++)
            {
                string row = options[index].Text;
                // Empty rows are skipped and take no slot, so the rows after them move up.
                if (row.Length == 0) continue;
                // The first character is only the flag. "+QUIT" is a selectable row with key
                // "QUIT"; "-QUIT", or any other leading character, gives a row that cannot be
                // selected. A lone "+" yields an empty key.
                rows.Add(new MenuOption(Engine_UiGuiText.Resolve(row[1..], Fable3Strings.Current), row[0] == '+'));
            }
        }
        Boxes.ShowMenuBox(call.Argument(0).Text, rows, call.Argument(1).Boolean);
        // The highlight is set after the menu is shown, so each open starts on row 0.
        Boxes.Menu.Highlight = 0;
    }

    /// <summary>Parses a hex target word; 0 when it does not parse.</summary>
    private static uint Parse(string hex) =>
        uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value) ? value : 0;
}
