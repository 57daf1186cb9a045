/*
 * A Godot node that draws the game's UI into an overlay viewport: the HUD, the menus, the pause
 * tree, the card and save pickers, and the co-op and mod-sync exchanges, all tracked in the fields
 * below. The shown methods report the interactive UI state for diagnostics, throttle the overlay's
 * redraw on Android from the camera's turning, prebuild the front-end menu in resumable stages,
 * count expression-wheel picks through a latch, and track the HUD item slots for touch input.
 * Other helpers read guest memory to probe message and display boxes, or gather menu input into
 * one surface snapshot. LeaveGame clears the HUD, boxes and menu model when the guest leaves play.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Peldelix.AndroidRuntime;
using Godot;
using Peldelix.Host;
using Peldelix.Ui;
using Peldelix.Mods;
using Peldelix.Game;
using Peldelix.Core;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The UI layer over the game's frames: the HUD, the menus and the boxes,
/// drawn into an overlay viewport over the Game's own.
/// </summary>
[SuppressMessage("Style", "IDE0060", Justification = "Godot engine callbacks keep their canonical unused parameters.")]
public partial class GameUi : Godot.Node, Peldelix.AndroidRuntime.IAndroidMenuPrebuild, Peldelix.Game.IGameTitleUi
{
    // While the HUD is drawing, the viewport repaints the render target
    // only when the camera has turned — the overlay holds its last picture
    // between those steps.
    private bool _hudSkipped;
    /// <summary>
    /// Set once DriveHudRate has run with the Android rate on. When the rate is later turned off,
    /// the update mode is put back to Always a single time instead of on every frame.
    /// </summary>
    private bool _hudRateTouched;
    /// <summary>
    /// Camera forward vector as of the last frame the overlay actually drew. DriveHudRate compares
    /// the current forward against it with a dot product.
    /// </summary>
    private Vector3 _hudDrawnForward = Vector3.Zero;
    /// <summary>
    /// Latch carried between calls of WheelSelectStep; true while a wheel group has been entered
    /// and not yet released by the Back sector.
    /// </summary>
    private bool _wheelInGroup;
    /// <summary>
    /// Sector index that releases the wheel latch in WheelSelectStep without counting a pick.
    /// </summary>
    private const int WheelBackSector = 7;
    /// <summary>
    /// Countdown that FollowItemSlots uses for the whole set of four slots, not one per slot. It is
    /// decremented only when a slot node is missing, and reset to 60 when a search runs.
    /// </summary>
    private int _itemSlotSearchIn;

    /// <summary>
    /// Presentation host. IsBuilt is true exactly when this is set; PrebuildMenuNow and
    /// PhotoModeTheme do nothing or return null while it is null.
    /// </summary>
    private Peldelix.Ui.Engine_UiPresentationHost? _presentation;
    /// <summary>
    /// Overlay viewport whose RenderTargetUpdateMode DriveHudRate switches between Always and
    /// Disabled.
    /// </summary>
    private Godot.SubViewport? _viewport;
    private Godot.SubViewportContainer? _container;
    private Peldelix.Ui.Engine_FrontEndMenu? _menu;
    private Peldelix.Ui.Engine_FrontEndMenuView? _menuView;
    /// <summary>
    /// Initialised with null! so the non-nullable field compiles; reading it before it is assigned
    /// yields null.
    /// </summary>
    private DebugMenu _debugMenu = null!;
    private bool _frontendUp;
    private Engine_FrontEndCardChoice? _cardView;
    private Engine_FrontEndSaveCards? _saveCardView;

    private Engine_FrontEndMenu? _pauseMenu;
    private bool _pauseMenuJoiner;
    private Peldelix.Ui.Engine_FrontEndMenuView? _pauseView;
    private int _menuModelReported;
    private ulong _menuChunksDropped;
    private ulong _boxesReported;
    private bool _guiRoutesReady;

    private Peldelix.Ui.Engine_UiOwnedBook? _pauseBook;
    private uint _pauseAddress;
    /// <summary>
    /// While true, DriveHudRate treats the HUD as not showing.
    /// </summary>
    private bool _pauseTreeUp;
    private GameLoadingScreen? _loading;
    private bool _newGameCommitPending;
    private Engine_FrontEndWarning? _warningView;
    private bool _multiplayerSawInGame;
    private bool _sawInGame;
    private bool _coopLiveSampling;
    private bool? _developerMenu;
    private bool _guestDialogShown;
    private bool _menuHiddenForDialog;
    private string _guestDialogShownText = "";
    private ulong _guestDialogShownSequence;
    private ulong _guestDialogClosedAt;
    private bool _guestDialogUnstatedReported;
    private const string PausePresentation = "pausemainmenu";
    private const string CyclerPresentation = "menucycler";

    private Godot.Node3D? _pauseBanner;
    private uint _cyclerAddress;
    private Engine_UiMinimapMarkers? _minimapMarkers;
    private const uint WorldMapScreenId = 23;

    private Peldelix.Ui.Engine_HudView? _hud;
    /// <summary>
    /// Second HUD view. LeaveGame hides it and clears its element filter, but unlike the first HUD
    /// it does not reset its values.
    /// </summary>
    private Peldelix.Ui.Engine_HudView? _hudTwo;
    private const string HudPresentation = "hud";
    private int _menuOwnerSaid;
    private const string ExitRefusedBox = "PeldelixCoopExitRefused";
    private int[]? _hudTwoSlideBuffer;
    private uint[]? _hudTwoTextureBuffer;

    private bool _experienceUpTwo;
    private double _experienceLingerTwo;
    private double _experienceStepClock;
    private ulong _experienceClockUsec;
    public const string HudLayoutPath = "user://hud/layout.json";
    public const string HudLayoutSnapshotPath = "user://hud/layout.snapshot.json";

    private Engine_HudWorldIcons? _worldIcons;

    private Engine_HudWorldIcons? _worldIconsTwo;

    private Dictionary<int,Godot.Vector2>? _pooledCanvasTwo;

    private Peldelix.Ui.Engine_HudWorldSprites? _worldSprites;

    private Peldelix.Ui.Engine_HudWorldSprites? _worldSpritesTwo;

    private Peldelix.Ui.Engine_HudReticule? _reticule;

    private Peldelix.Ui.Engine_HudReticule? _reticuleTwo;

    private Engine_HudSlowTimeDial? _slowTimeDial;

    private Engine_HudSlowTimeDial? _slowTimeDialTwo;

    private const uint FullCutsceneStateVtable = 2181754160;
    private const float LetterboxFraction = 0.1388889f;
    private CanvasLayer? _letterbox;

    private Engine_UiCreditsRoll? _creditsRoll;
    private const uint CreditsScreenId = 29;
    private ulong _creditsOpenedMs;
    private bool _creditsWasUp;
    private bool _fullCutscene;
    private uint _cachedReticuleHud;
    private uint _cachedReticuleHudForHeight;
    private uint _lastReticuleMouseSeq;
    private bool _worldSpritesCleared;

    private List<HostBridge.WorldSprite>? _lastRawWorldSprites;

    private Dictionary<int, Godot.Vector2>? _pooledCanvas;
    private bool _worldSpritesTwoFed;
    private bool _worldSpritesBuiltOnce;

    private Func<Vector3, float?>? _markerDistanceOne = null;
    private Func<Vector3, float?>? _markerDistanceTwo = null;

    private (Vector3 WorldPosition, string Text)? _holdPromptTwo;
    private List<Peldelix.Ui.Engine_HudWorldSprites.Sprite>? _worldSpriteListTwo;

    private bool _spriteLayersSeated;
    private Vector2 _spriteWindow;
    private Func<Vector3, Vector2?>? _spriteProject;

    private List<Peldelix.Ui.Engine_HudWorldSprites.Sprite>? _worldSpriteList;

    private Peldelix.Ui.Engine_UiElementResolve? _hudResolve;
    private Engine_UiHudStand? _hudStand;
    private int[]? _hudStatedSlides;
    private bool[]? _hudStatedPlays;
    private bool[]? _hudShown;
    private long _hudStandTicks;

    private Peldelix.Ui.Engine_UiScreen? _hudScreen;
    private uint _hudAddress;
    private Peldelix.Ui.Engine_UiBehaviourEvents? _hudBehaviours;
    private Peldelix.Ui.Engine_UiSlidePlayback? _hudWindows;
    private Peldelix.Ui.Engine_UiScreen? _hudBehavioursScreen;
    private uint _hudBehavioursAddress;
    private Func<int, bool>? _observeLive;
    private Func<int, bool>? _statedPlayTest;
    private int _worldIconTick;

    private bool[]? _hudActive;
    private int[]? _hudSlides;
    private float?[]? _hudStated;

    private long _hudResolveTicks;
    private long _hudFeedTicks;
    private int _hudFeedFrames;

    private Peldelix.Ui.Engine_AchievementToast? _toast;
    private Godot.Node3D? _toastMount;

    private bool _spellBladeHeld;

    private long? _screenMenuDeclined;

    private Peldelix.Ui.Engine_UiScreenMenu? _screenMenu;

    private (uint SlidesLo, string Window, int Sections, uint DialogueId, bool Widescreen) _detailKey;
    private Peldelix.Ui.Engine_UiOwnedBook? _detailBook;
    private Peldelix.Host.HostBridge.OptionSliders? _detailSliders;
    private Peldelix.Host.HostBridge.HeroVitals? _detailVitals;
    private Peldelix.Host.HostBridge.HeroDerived? _detailHero;

    private uint _uiDataSeen;
    private uint _viewedPosted;
    private (uint, uint) _statedFold;
    private uint _statedFrontEndFold;
    private Peldelix.Ui.Engine_FrontEndMenuView? _screenMenuView;
    private Peldelix.Ui.Engine_UiScreenFade? _fade;

    private double _pumpPoll;
    private ulong _pumpTicksAtReport;
    private uint _screenMenuAddress;
    private int _screenPageHeld;
    private float _screenMenuFollowAuthoredX;
    private long? _worldIconState;
    private long? _previewGate;

    private const uint EquipmentScreenId = 16;
    private uint _triedOn;
    private uint _triedOnBody;
    private const float MannequinScale = 121f;
    private ulong _previewYawSaid;
    private float? _previewDragX;
    private const float PreviewStartYaw = 0f;
    private float _previewYaw;
    private float _previewYawTarget;
    private const float PreviewStickDegreesPerSecond = 137.50986f;
    private const float PreviewEaseRate = 4f;
    private Peldelix.Ui.Engine_UiPreviewObject? _previewObject;
    private long? _previewAnchorMissing;
    private uint? _previewNone;

    private const double QuitToDesktopWindowSeconds = 120;
    private bool _quitToDesktopPending;
    private double _quitToDesktopWindow;

    private bool _providerFilledThisFrame;
    private uint _providerFilledScreen;
    private CoopSession.Phase _coopPhaseSeen;
    private CoopSession.Role _coopSideSeen;
    private bool _coopLocalHeroSeen;
    private uint _localTwoVersion;
    private string? _localTwoBase64;
    private const string CoopHeroStatePrefix = "coop.hero=";
    private const string CoopExitWaitingPrefix = "coop.exit.waiting=";
    private bool _coopPartnerWaiting;
    private const string CoopExitUsePrefix = "coop.exit.use=";
    private const int CoopExitRequestRestates = 6;
    private uint _coopExitRequestSeq;
    private int _coopExitRequestRestates;

    private uint _coopExitUseTaken;

    private const double CoopHeroRestateSeconds = 0.5;
    private double _coopHeldUnanswered;
    private bool _coopHeroApplied;
    private double _coopHeroRestate;

    private const double CoopKitSampleSeconds = 2;
    private double _coopKitSample;

    private uint _coopStatePostedOne;
    private uint _coopStatePostedTwo;

    private const uint CoopScreenId = 24;
    private uint _previewLiveShown;

    /// <summary>
    /// Guest pause state. DriveHudRate counts a modal as up only when it exists and its ScreenId is
    /// neither 0 nor uint.MaxValue.
    /// </summary>
    private Peldelix.Ui.Engine_UiModel.PauseState? _modal;
    private double _heroSuffixClock;

    /// <summary>
    /// This field and the click and drag fields below are static, so every GameUi instance shares
    /// them; the non-static _wheelMouseDown sits among them.
    /// </summary>
    private static Peldelix.Ui.Engine_FrontEndMenuView? _clickView;
    private static Peldelix.Ui.Engine_UiExpandableMenu.Item? _clickItem;
    private static bool _clickPointed;
    private static ulong _clickAt;
    private const ulong ClickPatienceMs = 1500;
    private static int _barStart;
    private static int _barSent;
    private bool _wheelMouseDown;
    private static Peldelix.Ui.Engine_FrontEndMenuView? _barDrag;
    private static Peldelix.Ui.Engine_UiOwnedBook? _pageDrag;

    private ulong _saveCardsOpenedAt;
    private ulong _saveCardsClosedAt;
    private bool _saveCardsUnstatedReported;

    private const uint LoadCarouselState = 5;
    private ulong _joinConfirmAt;
    private const ulong JoinConfirmMsec = 10_000;

    private int _lastCardDirection;
    private int _lastFanDirection;
    private string? _showing;
    private string? _scanning;
    private int _scanFrames;
    private int _titleFrames;
    private string? _titleScreen;
    private bool _embeddedMovieAsked;

    private Godot.Camera3D? _uiCamera;
    private Godot.Node3D? _uiCameraMount;
    private Godot.Vector2 _uiCameraFitted = Godot.Vector2.Zero;
    private int? _cameraReported;

    private uint[]? _hudTextures;
    private string? _presentationSignature;

    private Peldelix.Ui.Engine_UiModel.InGameScreen? _inGameScreen;

    private IReadOnlyDictionary<uint, int>? _screenOwners;

    private const int PresentationSampleFrames = 30;
    private int _presentationTick;
    private int _overdueSamples;

    private const int ModWheelOpenGrace = 30;

    private int _modWheelWaiting;
    private int _modWheelWaitingTwo;
    private string[]? _modWheelTexts;

    private Peldelix.Ui.Engine_UiScreen? _modWheelDoc;
    private (int Slide, int[] Ordinals)[]? _modWheelItems;
    private uint _modWheelBlank;
    private bool _modWheelBlanked;
    public const string PhotoModeWheelIcon = "res://assets/ui/wheel/photo_mode.png";

    private Peldelix.Ui.Engine_UiHostScreen? _hostScreen;
    private bool _modScreenHidHud;

    private const string ConsentAskPrefix = "consent.ask=";
    private const string ConsentAnswerPrefix = "consent.answer=";
    private const double ConsentTimeoutSeconds = 30;
    private const double ConsentRestateSeconds = 0.5;
    private const int ConsentAnswerRestates = 4;
    private uint _partnerTicket;
    private int _consentOwner;

    private const string EstateDoPrefix = "estate.do=";
    private const string EstateAckPrefix = "estate.ack=";
    private const double EstateRestateSeconds = 0.5;
    private uint _estateSeq;
    private double _estateRestate;
    private uint _estateRan;

    private const string CoopLeaveAction = "CoopLeave";
    private const int CoopModsUnstatedLimit = 20;
    private const double ModSyncHostWaitSeconds = 900;
    private const double ModSyncConnectSeconds = 30;
    private const double ModSyncStallSeconds = 60;
    private const double ModSyncProgressSeconds = 0.5;
    private const int ModSyncAckEvery = 2;
    private const string ModSyncBoxKey = "modsync";
    private Task<ModFingerprint>? _coopModsOwn;
    private bool _coopModsFaultSaid;
    private ModFingerprint? _coopModsPeer;
    private bool _coopModsRefused;
    private int _coopModsUnstated;
    private ModSync.Phase _modSyncPhase;
    private ModSync.Plan? _modSyncPlan;
    private Task<(List<ModSync.Item>, List<ModSync.Item>)>? _modSyncLocal;
    private ModSyncFetch? _modSyncFetch;
    private double _modSyncProgressAt;
    private ulong _modSyncConnectAtMs;
    private string? _modSyncCacheDir;
    private ModSync.Phase _modSyncPeerPhase;
    private int _modSyncPeerUnstated;
    private ulong _modSyncMismatchSinceMs;
    private bool _modSyncPeerToldFetching;
    private ModSyncServe? _modSyncServe;

    private bool _playerStatusStated;
    private bool _coopLocalSeen;
    private double _coopJoinPoll;
    private const double CoopJoinPollSeconds = 0.5;
    private ulong _partnerNameAtMs;
    private uint _gamerCardAnswered;

    private const string OpinionAskPrefix = "opinion.ask=";
    private const string OpinionOfPrefix = "opinion.of=";
    private const double OpinionAskSeconds = 0.25;
    private ulong _opinionAsked;
    private double _opinionAskIn;
    private ulong _opinionKnownFor;
    private bool _opinionStated;

    private Fable2Bridge.CoopScreenState? _coopScreen;
    private Engine_FrontEndSaveCards? _coopSaveCards;
    private double _coopSaveCardsAge;
    private int _coopSaveCardsPortraits;
    private (int, int)? _coopPickerStated;
    private Engine_UiCoopModeRow? _coopModeRow;
    private Peldelix.Ui.Engine_UiTheme? _coopPattern;
    private double _coopPressClock;
    private int _coopModeHeld;
    private bool _coopPickerWasOpen;
    private const double CoopPressSpacing = 0.22;
    private Peldelix.Ui.Engine_UiFigureStage? _coopStage;
    private ulong _coopHeroPickedAt;
    private const string ModWeatherAction = "ModWeather:";

    private Peldelix.Ui.Engine_UiMenuBox? _goldenCockView;
    private Peldelix.Ui.Engine_UiGuiBoxes.MenuBoxModel? _goldenCockPage;

    private const string JobMultiplierRoot = "Layer.JobMultiplier";
    private const string JobMultiplierTextPath = JobMultiplierRoot + ".Group.Text";
    private Engine_UiHudStand? _jobStand;
    private uint _jobPresentation;
    private ulong _jobMoves;
    private int _jobSlide;
    private const uint MiniGameScreenId = 11;

    private uint _tallyFrame;
    private string? _hostBoxShown;
    private bool _menuHiddenForHostBox;
    private bool _hostMenuHiddenForHostBox;
    private Peldelix.Ui.Engine_FrontEndMenuView? _hostMenuView;
    private bool _fanHiddenForHostBox;
    private Peldelix.Ui.Engine_UiScreen? _hudOverrideScreen;
    private List<(string Path, UiNode Node)>? _hudOverridePaths;
    private Peldelix.Ui.Engine_UiHudHold? _hudHold;
    private Peldelix.Ui.Engine_UiHudHold? _hudHoldTwo;
    private bool _hudRegistryRoutesReady;
    private bool _hudLayoutFresh;
    private bool _noticeOnFrontEnd;
    private const string FrontEndMenuPresentation = "frontendmainmenu";
    private const string TitlePresentation = "frontendstartupscreen";
    private bool _frontEndLeft;
    /// <summary>
    /// Progress of PrebuildMenuNow: 0 nothing built, 1 document built, 2 pattern book built, 3
    /// front-end book prebuilt too.
    /// </summary>
    private int _menuPrebuild;

    private Peldelix.Ui.Engine_UiElementResolve? _hudTwoResolve;
    private Peldelix.Ui.Engine_UiScreen? _hudTwoResolveScreen;
    private bool[]? _hudTwoActiveIn;
    private float?[]? _hudTwoStatedIn;
    private bool[]? _hudTwoActive;
    private int[][]? _dpadSlotOrdinals;
    private Peldelix.Ui.Engine_UiScreen? _dpadSlotScreen;
    private float _twoGift = 0f;
    private bool _twoHudStated = false;
    private const string FirstHomeKey = "peldelix.tip.firsthome";
    private const string PropertyNoticePrefix = "property.notice=";
    private const double PropertyTipPollSeconds = 2.0;
    private const double RepairReminderSeconds = 600;
    private const float RepairReminderCondition = 0.5f;
    private const float TipSeconds = 18;
    private double _propertyTipPoll;
    private double _propertyClock;
    private Engine_UiRowActionPrompt? _rowActionPrompt;
    private Peldelix.Ui.Engine_UiOwnedBook? _rowActionBook;

    public object DescribeInteractiveUi()
    {
        (bool candidateBuilt, bool candidateVisible, bool candidateInTree) = DiagnosticViewState(_menuView);
        (bool legacyBuilt, bool legacyVisible, bool legacyInTree) = DiagnosticViewState(_pauseView);
        (bool cyclerBuilt, bool cyclerVisible, bool cyclerInTree) = DiagnosticViewState(_screenMenuView);
        (bool pauseTreeBuilt, bool pauseTreeVisible, bool pauseTreeInTree) = DiagnosticViewState(_pauseBook);
        (bool saveCardsBuilt, bool saveCardsVisible, bool saveCardsInTree) = DiagnosticViewState(_saveCardView);
        // Each view's built, visible and in-tree triple comes from DiagnosticViewState. Save is
        // null unless the save cards are built, so the _saveCardView! dereference is reached only
        // when that view exists and is valid. MultiplayerBook is true only for an open host screen
        // with ScreenId 1013. The value is an anonymous object, meant to be serialised or
        // inspected rather than typed.
        return new
        {
            Built = IsBuilt,
            Revealed = IsRevealed,
            Screen,
            Owner = _showing ?? Screen,
            HasInGameUi,
            FrontEndCandidate = GameUiDiagnosticsSnapshot.CaptureMenu(
                _menu, candidateBuilt, candidateVisible, candidateInTree),
            FrontEndLegacy = GameUiDiagnosticsSnapshot.CaptureMenu(
                _pauseMenu, legacyBuilt, legacyVisible, legacyInTree),
            PauseTree = new
            {
                Up = _pauseTreeUp,
                Address = _pauseAddress,
                pauseTreeBuilt,
                pauseTreeVisible,
                pauseTreeInTree,
                _pauseMenuJoiner,
                Tabs = _pauseTabsMask,
                MultiplayerBook = _hostScreen is { IsOpen: true, ScreenId: 1013 },
                multiplayerBook = _multiplayer.IsOpen,
            },
            ScreenMenu = GameUiDiagnosticsSnapshot.CaptureScreenMenu(
                _screenMenu, _screenMenuScreen, cyclerBuilt, cyclerVisible, cyclerInTree),
            Modal = GameUiDiagnosticsSnapshot.CaptureNativePause(_modal),
            LastSampled = "last GameUi guest-frame sample",
            Save = !saveCardsBuilt ? null : new
            {
                Open = saveCardsVisible,
                InTree = saveCardsInTree,
                Cursor = _saveCardView!.Cursor,
            },
            Drive = Fable2Input.FrontEndDrive,
        };
    }

    /// <summary>Built-state, visibility and tree insertion together — each node is independent.</summary>
    private static (bool Built, bool Visible, bool InTree) DiagnosticViewState(Godot.Node3D? view) =>
        view is not null && GodotObject.IsInstanceValid(view)
            ? (true, view.Visible, view.IsVisibleInTree())
            : (false, false, false);

    /// <summary>
    /// Called per frame to choose whether the overlay re-renders. It gathers whether the HUD is up,
    /// how many world icons and sprites are lit, whether mod pieces exist and how far the camera
    /// has turned. It then hands these to AndroidHudRate.Skip and applies the answer as the
    /// viewport's update mode.
    /// </summary>
    private void DriveHudRate()
    {
        // With no viewport or while hidden, the previous-skip flag is cleared so the next revealed
        // frame starts as not skipped. The viewport's update mode is not touched on this path.
        if (_viewport is null || !IsRevealed)
        {
            _hudSkipped = false;
            return;
        }
        // With the Android rate off, the viewport goes back to Always only if this method had
        // taken it over. This keeps the assignment from repeating each frame.
        if (!AndroidHudRate.Enabled)
        {
            if (_hudRateTouched)
            {
                _hudRateTouched = false;
                _hudSkipped = false;
                _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
            }
            return;
        }
        _hudRateTouched = true;
        // A Godot camera looks down its local -Z, so the negated basis Z is its forward. With no
        // camera the vector is zero and its dot with anything is 0.
        Camera3D? camera = GetViewport()?.GetCamera3D();
        Vector3 forward = camera is null ? Vector3.Zero : -camera.GlobalBasis.Z;
        // A screen the guest's own modal has up holds the HUD off the redraw test.
        bool hudShowing = HasInGameUi && !_pauseTreeUp
            && _modal is not { ScreenId: not 0u and not uint.MaxValue }
            && GodotObject.IsInstanceValid(_hud)
            && _hud.Visible;
        // The first icon and sprite sets count whenever they exist. The second sets count only
        // when they are valid Godot instances and visible, so a hidden second-player layer adds
        // nothing.
        int lit = (_worldIcons?.Lit ?? 0)
            + (GodotObject.IsInstanceValid(_worldIconsTwo) && _worldIconsTwo.Visible ? _worldIconsTwo.Lit : 0)
            + (_worldSprites?.Shown ?? 0)
            + (GodotObject.IsInstanceValid(_worldSpritesTwo) && _worldSpritesTwo.Visible ? _worldSpritesTwo.Shown : 0);
        // True only when the HUD has a mod piece list with at least one entry.
        bool modPieces = _hud?.ModPieces?.Pieces is { Count: > 0 };
        // The dot of two unit forwards is 1 when the camera has not turned and falls as it turns;
        // for example, a 90-degree turn gives 0. The previous skip state goes in too, so the
        // decision can depend on whether the last frame was skipped.
        bool skip = AndroidHudRate.Skip(hudShowing, lit, modPieces, forward.Dot(_hudDrawnForward), _hudSkipped);
        _hudSkipped = skip;
        // The reference forward moves only on drawn frames. Slow turning therefore adds up against
        // the last picture actually shown instead of being measured one frame at a time.
        if (!skip) _hudDrawnForward = forward;
        SubViewport.UpdateMode mode = skip ? SubViewport.UpdateMode.Disabled : SubViewport.UpdateMode.Always;
        // The mode is written only on change, so an unchanged decision leaves the viewport
        // property alone.
        if (_viewport.RenderTargetUpdateMode != mode) _viewport.RenderTargetUpdateMode = mode;
    }

    /// <summary>
    /// Builds the front-end main menu in three steps: document, then pattern book, then the book
    /// prebuild. The step reached is kept in _menuPrebuild. Steps 0 and 1 fall through within one
    /// call. If PrebuildFrontEnd returns false, the counter stays at 2 and the next call retries
    /// only that step; once it reaches 3, calls return at once.
    /// </summary>
    public void PrebuildMenuNow()
    {
        if (_presentation is null || _menuPrebuild >= 3) return;
        // The whole staged build is timed under the "ui.menu.prebuild" frame phase.
        using (Engine_FramePhases.Measure("ui.menu.prebuild"))
        {
            if (_menuPrebuild == 0)
            {
                _presentation.DocumentFor(FrontEndMenuPresentation);
                _menuPrebuild = 1;
            }
            if (_menuPrebuild == 1)
            {
                _presentation.PatternBookFor(FrontEndMenuPresentation);
                _menuPrebuild = 2;
            }
            if (_books.PrebuildFrontEnd(FrontEndMenuPresentation)) _menuPrebuild = 3;
        }
        // Printed on every call that passes the guard, including retries. It says whether the book
        // prebuild finished or was left for the title screen.
        GD.Print("[game-ui] main menu built in the startup pause ("
            + (_menuPrebuild >= 3 ? "whole" : "its book left to the title") + ")");
    }

    /// <summary>How many sector picks the expression wheel has made.</summary>
    public static int ExpressionWheelPicks { get; private set; }

    /// <summary>
    /// Runs one wheel sample through WheelSelectStep, stores the new latch and adds to the public
    /// pick count only on a pick.
    /// </summary>
    private void CountWheelPick(int sector)
    {
        (bool inGroup, bool pick) = WheelSelectStep(_wheelInGroup, sector);
        _wheelInGroup = inGroup;
        if (pick) ExpressionWheelPicks++;
    }

    /// <summary>Sample -1 leaves the latch where the previous step left it,
    /// other sectors press, and the Back sector releases it.</summary>
    internal static (bool InGroup, bool Pick) WheelSelectStep(bool inGroup, int sector)
    {
        // Trace: latch false, sector 3 gives (true, false), so the first press only enters the
        // group. Another 3 gives (true, true) and counts one pick. Sector 7 gives (false, false),
        // and -1 at any point changes nothing.
        if (sector < 0) return (inGroup, false);
        if (inGroup) return sector != WheelBackSector ? (true, true) : (false, false);
        return (true, false);
    }

    /// <summary>True while the quick wheel is held and the guest has an expression wheel up.</summary>
    public static bool ExpressionWheelOpen { get; private set; }

    private void FollowTouchHud()
    {
        // Recomputed on each call: true only while the quick wheel is held and the bridge reports
        // a nonzero expression-wheel player.
        ExpressionWheelOpen = Fable2Input.QuickWheelHeld && Fable2Bridge.GetExpressionWheelPlayer() != 0;
        // Item-slot tracking runs only on Android.
        if (Peldelix.Core.Engine_Platform.IsAndroid) FollowItemSlots();
    }

    /// <summary>Where the HUD's item-slot icons sit on the canvas this frame and
    /// the spread they sit across.</summary>
    public static (Vector2 Center, float Spread)? HudItemSlots { get; private set; }

    /// <summary>
    /// HudItemSlots is updated only when all four slot nodes are found, visible in the tree and
    /// have canvas bounds. Any failure returns early and leaves the last published value. The
    /// center is the mean of the four rect centers, and the spread is their mean distance from it.
    /// For example, centers at (0,10), (10,0), (0,-10) and (-10,0) give center (0,0) and spread 10.
    /// </summary>
    private void FollowItemSlots()
    {
        Vector2 sum = Vector2.Zero;
        Span<Vector2> positions = stackalloc Vector2[4];
        for (int i = 0; i < 4; i++)
        {
            Node3D? node = _itemSlotNodes[i];
            // A slot icon not loaded yet, or freed since, is searched for again once a second.
            if (node is null || !GodotObject.IsInstanceValid(node))
            {
                // While the shared countdown is still above zero, the method returns without
                // searching or publishing. A missing slot therefore pauses the whole update, not
                // only that slot.
                if (--_itemSlotSearchIn > 0) return;
                _itemSlotSearchIn = 60;
                node = Peldelix.Ui.Engine_UiTheme.FindByName(_hud, ItemSlotNodes[i]) as Node3D;
                _itemSlotNodes[i] = node;
            }
            if (node is null || !node.IsVisibleInTree()) return;
            // A node with no canvas bounds also ends the pass, since a partial set would shift the
            // center.
            if (Peldelix.Ui.Engine_UiPointer.CanvasBounds(node) is not { } rect) return;
            positions[i] = rect.GetCenter();
            sum += positions[i];
        }
        // The division is by 4, not by the number found; this is correct only because every early
        // return above skips it.
        Vector2 center = sum / 4f;
        float spread = 0f;
        foreach (Vector2 p in positions) spread += p.DistanceTo(center) / 4f;
        HudItemSlots = (center, spread);
    }

    /// <summary>
    /// True only when four words were read, the first word maps through GuestAddressToTu1 to one
    /// fixed value, and the top byte of the fourth word is nonzero.
    /// </summary>
    private static bool GuestMessageBoxOpen(uint box)
    {
        Span<uint> words = stackalloc uint[4];
        return HostBridge.Peek(box, words) == 4
            && HostBridge.GuestAddressToTu1(words[0]) == 2181752424u
            && words[3] >> 24 != 0;
    }

    /// <summary>
    /// Returns null when fewer than four words are read. Otherwise it returns the mapped first word
    /// and the same top-byte open test as GuestMessageBoxOpen, leaving the caller to judge the type
    /// from the value.
    /// </summary>
    private static (uint Vtable, bool Open)? ProbeDisplayBox(uint box)
    {
        Span<uint> words = stackalloc uint[4];
        if (HostBridge.Peek(box, words) != 4) return null;
        return (HostBridge.GuestAddressToTu1(words[0]), words[3] >> 24 != 0);
    }

    /// <summary>
    /// Snapshots the menu buttons, directions, tab presses and right-stick Y at call time, with the
    /// frame delta passed through unchanged.
    /// </summary>
    private static Engine_UiSurfaceInput SurfaceInput(double delta) => new Engine_UiSurfaceInput
    {
        Accept = Fable2Input.MenuAcceptPressed,
        Back = Fable2Input.MenuBackPressed,
        Flip = Fable2Input.MenuFlipPressed,
        Equip = Fable2Input.MenuEquipPressed,
        Direction = Fable2Input.MenuDirection,
        Horizontal = Fable2Input.MenuHorizontal,
        TabPrev = Fable2Input.MenuTabPrevPressed,
        TabNext = Fable2Input.MenuTabNextPressed,
        Scroll = GameInput.RightStickY,
        Delta = delta,
    };

    private bool HostAppliesWidescreen => _isWidescreen;

    /// <summary>
    /// True when any card, save-card or warning panel is visible, a new-game commit is pending, a
    /// list book is open or the host page book is open.
    /// </summary>
    private bool ModalPanelUp =>
        _cardView is { Visible: true }
        || _saveCardView is { Visible: true }
        || _warningView is { Visible: true }
        || _newGameCommitPending
        || OpenListBook is not null
        || _hostPageBook.IsOpen;

    /// <summary>
    /// Tears down in-game UI state when the guest leaves play. It retires what was drawn, releases
    /// the mod screen and clears the modal text, numeric and display-box caches. It then zeroes the
    /// cached HUD and cycler addresses, hides the HUDs and empties the boxes and menu model, and
    /// marks the in-game UI as gone last.
    /// </summary>
    private void LeaveGame()
    {
        GD.Print("[game-ui] the guest has left the game — dropping the HUD feed, the owned boxes, the menu capture and the element cache");
        RetireDrawn("the guest left the game");
        ModScreen.Release();
        Engine_UiModalText.Clear();
        Engine_UiNumericRender.Clear();
        Engine_UiDisplayBoxes.Clear();
        _hudAddress = 0;
        _hudStand?.Reset();
        _cyclerAddress = 0;
        // IsInstanceValid guards against a node Godot has already freed. Only the first HUD also
        // has its values reset.
        if (_hud is not null && GodotObject.IsInstanceValid(_hud))
        {
            _hud.ElementActive = null;
            _hud.Visible = false;
            _hud.Values.Reset();
        }
        if (_hudTwo is not null && GodotObject.IsInstanceValid(_hudTwo))
        {
            _hudTwo.ElementActive = null;
            _hudTwo.Visible = false;
        }
        // The second icon set is checked only with IsInstanceValid, which also returns false for
        // null.
        if (_worldIcons is not null && GodotObject.IsInstanceValid(_worldIcons)) _worldIcons.Clear();
        if (GodotObject.IsInstanceValid(_worldIconsTwo)) _worldIconsTwo.Clear();
        _boxes.Clear();
        LeaveGuiNativeModels();
        _menuModel.Reset();
        _menuModelSeenLive.Clear();
        HasInGameUi = false;
    }

    public bool IsRevealed { get; private set; }

    /// <summary>True once the presentation host is built.</summary>
    public bool IsBuilt => _presentation is not null;

    /// <summary>
    /// Null when the presentation host is not built; otherwise the pattern book for the menu box
    /// presentation.
    /// </summary>
    public Peldelix.Ui.Engine_UiTheme? PhotoModeTheme =>
        _presentation?.PatternBookFor(Peldelix.Ui.Engine_UiMenuBox.Presentation);
}
