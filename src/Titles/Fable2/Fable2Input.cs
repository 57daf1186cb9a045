/*
 * Turns each pad's raw state into the packet the game sees, and into button edges for the mod's
 * own menus. PublishPad runs per pad: it updates the spells-trigger edges on pad 0, has SetMasked
 * pick one input filter by priority, and then updates the quick-wheel, second-player wheel and
 * menu edges for the pads those belong to. Every edge compares against a static previous-down
 * flag, so each pad should be published once per frame. Per-pad mask state in _maskBits and
 * _heldAcrossUnmask keeps a button that was withheld from the game from reaching it until it is
 * released.
 */
using System;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Ui;
using Peldelix.Mods;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Fable 2's controller conventions: masks the pad while the game's menus and modals own input, and
/// publishes the edges the mod's menu, quick wheel and spells menu read.
/// </summary>
public sealed class Fable2Input : GameTitleInput
{
    /// <summary>
    /// Shared instance; PublishHolds and PublishWheelTwo read WorldHasInput through it.
    /// </summary>
    public static Fable2Input Instance { get; } = new Fable2Input();

    /// <summary>
    /// Which pad the second player is on; -1 when there is none.
    /// </summary>
    public static int PlayerTwoPad { get; set; } = -1;

    /// <summary>
    /// Per pad, the button bits SetMasked withheld on its last call; indexed by pad, so pads run 0
    /// to 3.
    /// </summary>
    private static readonly uint[] _maskBits = new uint[4];
    /// <summary>
    /// Per pad, buttons that were masked, then unmasked while still down; they stay withheld until
    /// physically released.
    /// </summary>
    private static readonly uint[] _heldAcrossUnmask = new uint[4];

    /// <summary>
    /// Limits the in-game MainMenu warning to one print per run.
    /// </summary>
    private static bool _reportedInGameMask;

    public const uint PadButtonX = 16384u;
    public const uint PadButtonY = 32768u;

    private const uint MenuRootState = 0;
    /// <summary>
    /// Front-end states 2 through 4 count as card states in HostDrawsOver.
    /// </summary>
    private const uint CardFirstState = 2;
    private const uint CardLastState = 4;
    private const uint LoadCarouselState = 5;

    /// <summary>
    /// Pad whose buttons last fed PublishMenu; when another pad takes over, the menu edge flags are
    /// reseeded from it.
    /// </summary>
    private static int _menuSourcePad;

    /// <summary>
    /// Previous-call down flags; a press is down now and not down on the previous call, a release
    /// the reverse.
    /// </summary>
    private static bool _wheelTwoWasDown;
    private static bool _lbTwoWasDown;
    private static bool _rbTwoWasDown;
    private static bool _acceptTwoWasDown;
    private static bool _backTwoWasDown;
    private static bool _xTwoWasDown;
    private static bool _pushingUp;
    private static bool _pushingDown;
    private static bool _pushingLeft;
    private static bool _pushingRight;
    private static bool _tabPrevWasDown;
    private static bool _tabNextWasDown;
    private static bool _equipWasDown;
    private static bool _acceptWasDown;
    private static bool _backWasDown;
    private static bool _flipWasDown;
    private static bool _wheelWasDown;
    private static bool _spellsWasDown;

    private const uint TitleIdleState = 0u;
    private const int PressStartSlide = 1;

    /// <summary>
    /// The trigger edges are computed before SetMasked because SetMasked reads SpellsMenuHeld when
    /// it forces X and Y off. Menu edges read the seen buttons rather than the guest ones, so the
    /// menus keep reading buttons the game is denied.
    /// </summary>
    public override Published PublishPad(int pad, bool connected, GameInput.PadState seen, GameInput.PadState guest)
    {
        if (pad == 0)
        {
            // Strictly above 30 counts as down: 31 opens the spells menu, 30 does not.
            bool spellsDown = guest.RightTrigger > 30u;
            SpellsMenuPressed = spellsDown && !_spellsWasDown;
            SpellsMenuReleased = !spellsDown && _spellsWasDown;
            SpellsMenuHeld = spellsDown;
            _spellsWasDown = spellsDown;
        }

        Published published = SetMasked(pad, connected, guest);

        if (pad == 0)
            PublishHolds(seen.Buttons);
        if (pad == PlayerTwoPad)
            PublishWheelTwo(guest.Buttons, guest.LeftX, guest.LeftY);
        if (pad == HostMenuPad)
            PublishMenu(pad, seen.Buttons, seen.LeftX, seen.LeftY, seen.RightX, seen.RightY);

        return published;
    }

    /// <summary>
    /// Diagnostic snapshot; the mask arrays are shown for pad 0 only.
    /// </summary>
    public override object Describe()
    {
        return new
        {
            MaskMenuInput,
            MaskPauseInput,
            MaskPauseQueryInput,
            MaskReceiveItemsInput,
            MaskMenuBoxInput,
            MaskScreenMenuInput,
            MaskBits = _maskBits[0],
            HeldAcrossUnmask = _heldAcrossUnmask[0],
            MenuDirection,
            MenuHorizontal,
            MenuAcceptPressed,
            MenuBackPressed,
        };
    }

    /// <summary>
    /// Packs the ownership flags into one word, one bit each: with only PauseMenuSwallowsBack and
    /// ModalBoxOwnsInput set, flags is 1 | 4 = 5. With no pause state the screen id reads
    /// uint.MaxValue and the modal fields read 0.
    /// </summary>
    internal override GameInputButtonRoute ButtonRoute()
    {
        bool frontEndRead = HostBridge.TryGetFrontEnd(
            out Engine_UiModel.FrontEndScreen screen, out uint state, out _, out _, out _, out _);
        Engine_UiModel.PauseState? pauseState = HostBridge.GetPauseState();

        uint flags = (PauseMenuSwallowsBack ? 1u : 0u)
            | (FrontEndSwallowsBack ? 2u : 0u)
            | (ModalBoxOwnsInput ? 4u : 0u)
            | (DisplayMessageBoxUp ? 8u : 0u)
            | (ReceiveItemsOwnsInput ? 16u : 0u)
            | (MenuBoxOwnsInput ? 32u : 0u)
            | (ScreenMenuOwnsInput ? 64u : 0u)
            | (FrontEndDrive.ListUp ? 128u : 0u)
            | (FrontEndDrive.CardUp ? 256u : 0u)
            | (FrontEndDrive.WarningUp ? 512u : 0u);

        return new GameInputButtonRoute(
            frontEndRead,
            frontEndRead ? (uint)screen : 0u,
            frontEndRead ? state : 0u,
            pauseState.HasValue ? pauseState.Value.ScreenId : uint.MaxValue,
            pauseState.HasValue ? pauseState.Value.ModalId : 0u,
            pauseState.HasValue ? pauseState.Value.ModalMode : 0u,
            pauseState.HasValue ? pauseState.Value.CurrentTab : 0u,
            flags);
    }

    /// <summary>
    /// Pad 0 is tested first, so it maps to player 1 even if PlayerTwoPad is also 0; the default -1
    /// never matches a real pad.
    /// </summary>
    public override int ModPlayer(int pad)
    {
        if (pad == 0) return 1;
        if (pad == PlayerTwoPad) return 2;
        return 0;
    }

    /// <summary>
    /// False whenever any UI owns the pad or the pause root is active, and false outside a game.
    /// Otherwise true when there is no pause state or its modal mode is 1.
    /// </summary>
    public override bool WorldHasInput
    {
        get
        {
            bool uiOwnsPad = Engine_TitleGame.Active.InteractionOwnsPad
                || HostUiOwnsPad
                || ScreenMenuOwnsInput
                || CoopScreenOwnsInput
                || ModalBoxOwnsInput
                || MenuBoxOwnsInput
                || ReceiveItemsOwnsInput
                || DisplayMessageBoxUp
                || HostBridge.FrontEndGuiIsUp
                || GamePubGames.Showing.Length != 0;

            if (HostBridge.IsInGame && !uiOwnsPad && !MaskPauseInput)
            {
                Engine_UiModel.PauseState? pauseState = HostBridge.GetPauseState();
                return !pauseState.HasValue || pauseState.Value.ModalMode == 1u;
            }

            return false;
        }
    }

    /// <summary>
    /// Marks every bit as held on every pad; the next SetMasked keeps only the bits still
    /// physically down, so those stay withheld until released.
    /// </summary>
    public override void HoldUntilReleased()
    {
        for (int pad = 0; pad < 4; pad++)
            _heldAcrossUnmask[pad] = uint.MaxValue;
    }

    public override bool PointerOverlay => QuickWheelHeld || SpellsMenuHeld;

    /// <summary>
    /// Which player owns the menu: 1 for the first player, 2 for the second, anything else for none.
    /// </summary>
    public static int MenuOwner { get; set; }

    /// <summary>
    /// The second player owns the menu only while PlayerTwoPad is 1 to 3; any other owner or pad
    /// gives -1, meaning no owner.
    /// </summary>
    private static int MenuPad
    {
        get
        {
            switch (MenuOwner)
            {
                case 1:
                    return 0;
                case 2 when PlayerTwoPad >= 1 && PlayerTwoPad < 4:
                    return PlayerTwoPad;
                default:
                    return -1;
            }
        }
    }

    /// <summary>
    /// With no menu owner, pad 0 feeds the menu.
    /// </summary>
    private static int HostMenuPad => MenuPad >= 0 ? MenuPad : 0;

    /// <summary>
    /// With no menu owner every pad is masked; otherwise only the owner's pad is.
    /// </summary>
    private static bool MasksPad(int pad)
    {
        return MenuPad < 0 || pad == MenuPad;
    }

    /// <summary>
    /// The menu, pause, query, receive, menu-box and screen-menu cases are tried in that order and
    /// only the first that holds applies, so each pad gets exactly one filter. Interaction
    /// overrides them all.
    /// </summary>
    private Published SetMasked(int pad, bool connected, GameInput.PadState state)
    {
        uint buttons = state.Buttons;
        bool masksPad = MasksPad(pad);
        bool menu = masksPad && MaskMenuInput;
        // && binds tighter than ||, so an active interaction masks every pad, not only the menu
        // pad.
        bool interaction = Engine_TitleGame.Active.InteractionOwnsPad || masksPad && HostUiOwnsPad;
        bool pause = masksPad && !menu && MaskPauseInput;
        bool query = masksPad && !menu && !pause && MaskPauseQueryInput;
        bool receive = masksPad && !menu && !pause && !query && MaskReceiveItemsInput;
        bool menuBox = masksPad && !menu && !pause && !query && !receive && MaskMenuBoxInput;
        bool screenMenu = masksPad && !menu && !pause && !query && !receive && !menuBox && MaskScreenMenuInput;
        bool sticksMasked = interaction | menu | pause | query | menuBox | screenMenu;

        // Under an interaction, everything is dropped except bit 16, which survives only while
        // ModScreen owns the screen.
        Func<uint, uint> filter = interaction
            ? ModScreen.Owned
                ? (uint held) => held & 16u
                : (uint _) => 0u
            : menu ? WithoutMenuInput
            : pause ? WithoutPauseInput
            : query ? WithoutQueryInput
            : receive ? WithoutCardInput
            : menuBox ? WithoutQueryInput
            : screenMenu ? WithoutListInput
            : (uint b) => b;

        // While the spells menu is held and the wheel claims the face buttons, X and Y are forced
        // off on pad 0, or on every pad when the view is not split.
        uint forced = SpellsMenuHeld && Engine_TitleGame.Active.WheelClaimsFaceButtons && (pad == 0 || !Engine_Views.Split)
            ? PadButtonX | PadButtonY
            : 0u;
        // Bit 32 is kept from the game on the second player's pad; PublishWheelTwo reads it from
        // the unmasked guest state.
        if (pad == PlayerTwoPad && PlayerTwoPad >= 1)
            forced |= 32u;
        // An open mod wheel takes X, Y, A, B and both shoulders from its player's pad.
        if (pad == 0 && ModWheel.Open || pad == PlayerTwoPad && PlayerTwoPad >= 1 && ModWheel.IsOpen(2))
            forced |= PadButtonX | PadButtonY | 4096u | 8192u | 256u | 512u;

        // The complement of the filter applied to all ones gives the bits it removes. For
        // WithoutQueryInput that is 1|2|4|8|4096|8192, or 0x300F, before the forced bits are
        // added.
        uint maskBits = ~filter(uint.MaxValue) | forced;
        // A bit masked last call, unmasked now and still down is latched. If A (4096) closes the
        // pause root while held, it is withheld until let go, so the same press does not reach the
        // game; the next line drops latched bits once released.
        _heldAcrossUnmask[pad] |= _maskBits[pad] & ~maskBits & buttons;
        _heldAcrossUnmask[pad] &= buttons;
        _maskBits[pad] = maskBits;

        // Camera X inversion applies only when the sticks are not masked; otherwise the raw right
        // X passes unless interaction or receive zeroes it.
        return new Published(
            new GameControllerPacket(
                pad,
                connected,
                filter(buttons) & ~forced & ~_heldAcrossUnmask[pad],
                interaction ? 0u : state.LeftTrigger,
                interaction ? 0u : state.RightTrigger,
                sticksMasked ? 0 : state.LeftX,
                sticksMasked ? 0 : state.LeftY,
                interaction | receive ? 0 : GameInput.InvertCameraX && !sticksMasked ? -state.RightX : state.RightX,
                interaction | receive ? 0 : state.RightY),
            maskBits,
            filter(state.PhysicalButtons) & ~forced & ~_heldAcrossUnmask[pad],
            filter(state.OtherButtons) & ~forced & ~_heldAcrossUnmask[pad]);
    }

    /// <summary>
    /// Whether the front end's main menu is what the host is drawing. Never while a world is up.
    /// </summary>
    private static bool MaskMenuInput
    {
        // Requires the front-end GUI to be up, the front end to be readable as MainMenu, and the
        // host to draw over its current state.
        get
        {
            bool masked = HostBridge.FrontEndGuiIsUp
                && HostBridge.TryGetFrontEnd(out Engine_UiModel.FrontEndScreen screen, out uint state, out _, out _, out _, out _)
                && screen == Engine_UiModel.FrontEndScreen.MainMenu
                && HostDrawsOver(state);

            // A MainMenu decode while a game or world is running is refused, so the player is not
            // frozen.
            if (masked && (HostBridge.IsInGame || HostBridge.WorldIsActive()))
            {
                if (!_reportedInGameMask)
                {
                    _reportedInGameMask = true;
                    GD.Print("[game-input] the front end decoded as MainMenu while a world is up — NOT masking input. Left unmasked the player would have been unable to move, and the camera with them.");
                }
                return false;
            }

            return masked;
        }
    }

    public static bool PauseMenuSwallowsBack { get; set; }

    public static bool FrontEndSwallowsBack { get; set; }

    /// <summary>
    /// What the front end reports it has open this frame.
    /// </summary>
    public static FrontEndDriveState FrontEndDrive { get; set; }

    public readonly record struct FrontEndDriveState(bool ListUp, bool CardUp, bool WarningUp, string Highlighted);

    public static bool ModalBoxOwnsInput { get; set; }

    public static bool HostUiOwnsPad { get; set; }

    public static bool DisplayMessageBoxUp { get; set; }

    /// <summary>
    /// Needs ModalBoxOwnsInput; then any one of a message box, a display box, a pause modal, or a
    /// host question or notice is enough.
    /// </summary>
    private static bool MaskPauseQueryInput
    {
        get
        {
            if (!ModalBoxOwnsInput) return false;
            if (DisplayMessageBoxUp) return true;

            if (HostBridge.GetDisplayBox() is not null)
                return true;
            Engine_UiModel.PauseState? modalState = HostBridge.GetPauseState();
            if (modalState is { ModalUp: true })
                return true;

            return Engine_UiHostBoxes.Question != null || Engine_UiHostBoxes.Notice != null;
        }
    }

    public static bool ReceiveItemsOwnsInput { get; set; }

    private static bool MaskReceiveItemsInput
    {
        get
        {
            if (!ReceiveItemsOwnsInput) return false;
            Engine_UiModel.PauseState? modalState = HostBridge.GetPauseState();
            // True only when the pause state reports screen 8 in modal mode 1; with no pause state
            // it is false.
            return modalState is { ScreenId: 8, ModalMode: 1 };
        }
    }

    /// <summary>
    /// The receiving card takes A, X and Y.
    /// </summary>
    private static uint WithoutCardInput(uint buttons)
    {
        return buttons & ~(4096u | PadButtonX | PadButtonY);
    }

    public static bool MenuBoxOwnsInput { get; set; }

    private static bool MaskMenuBoxInput => MenuBoxOwnsInput;

    public static bool ScreenMenuOwnsInput { get; set; }

    public static bool CoopScreenOwnsInput { get; set; }

    private static bool MaskScreenMenuInput
    {
        get
        {
            if (!ScreenMenuOwnsInput) return false;
            Engine_UiModel.PauseState? modalState = HostBridge.GetPauseState();
            // Any nonzero screen in modal mode 1 qualifies; screen 0 and a missing pause state do
            // not.
            return modalState is
            {
                ModalMode: 1,
                ScreenId: not 0,
            };
        }
    }

    /// <summary>
    /// A list takes what a question takes, plus the shoulders, X and Y.
    /// </summary>
    private static uint WithoutListInput(uint buttons)
    {
        return WithoutQueryInput(buttons) & ~(256u | 512u | PadButtonX | PadButtonY);
    }

    /// <summary>
    /// A question takes the D-pad, A and B.
    /// </summary>
    private static uint WithoutQueryInput(uint buttons)
    {
        return buttons & ~(1u | 2u | 4u | 8u | 4096u | 8192u);
    }

    /// <summary>
    /// True while the pause state reports its root active; with no pause state it is false.
    /// </summary>
    private static bool MaskPauseInput
    {
        get
        {
            Engine_UiModel.PauseState? modalState = HostBridge.GetPauseState();
            return modalState is { RootActive: true };
        }
    }

    /// <summary>
    /// Further buttons the pause menu's current row takes for itself.
    /// </summary>
    public static uint RowActionHolds { get; set; }

    /// <summary>
    /// Like WithoutMenuInput, but also strips the current row's own buttons, taken from
    /// RowActionHolds.
    /// </summary>
    private static uint WithoutPauseInput(uint buttons)
    {
        uint masked = buttons & ~(1u | 2u | 4u | 8u | 4096u | RowActionHolds);
        if (PauseMenuSwallowsBack) masked &= ~8192u;
        return masked;
    }

    /// <summary>
    /// Any state other than 0, 2 to 4 or 5 is not drawn over; state 1 is one of these.
    /// </summary>
    private static bool HostDrawsOver(uint state)
    {
        // The root and the load carousel, otherwise the card states while a card is up.
        return state switch
        {
            0 or 5 => true,
            >= CardFirstState and <= CardLastState => FrontEndDrive.CardUp,
            _ => false,
        };
    }

    /// <summary>
    /// Strips the D-pad and A; B is stripped only while the front end swallows back.
    /// </summary>
    private static uint WithoutMenuInput(uint buttons)
    {
        uint masked = buttons & ~(1u | 2u | 4u | 8u | 4096u);
        if (FrontEndSwallowsBack) masked &= ~8192u;
        return masked;
    }

    /// <summary>
    /// Reads the seen buttons, so the mod's menu can navigate while the game's copy is masked.
    /// </summary>
    private static void PublishMenu(int pad, uint buttons, int leftX, int leftY, int rightX, int rightY)
    {
        // Reseeding on a pad switch keeps a button the new pad already holds from reading as a
        // press.
        if (pad != _menuSourcePad)
        {
            // Seed from the newly reading pad, so a button it already holds is not taken as a press.
            _menuSourcePad = pad;
            _acceptWasDown = (buttons & 4096u) != 0;
            _backWasDown = (buttons & 8192u) != 0;
            _flipWasDown = (buttons & PadButtonY) != 0;
            _tabPrevWasDown = (buttons & 256u) != 0;
            _tabNextWasDown = (buttons & 512u) != 0;
            _equipWasDown = (buttons & PadButtonX) != 0;
        }

        // Right-stick values up to the deadzone read 0; past it they are rescaled over the
        // remaining 24078 counts, so 20728 gives (20728 - 8689) / 24078 = 0.5 and 32767 gives 1.
        const float deadzone = 8689f;
        const float range = 32767f - deadzone;
        float absoluteY = Math.Abs(rightY);
        GameInput.RightStickY = absoluteY <= deadzone
            ? 0f
            : Math.Sign(rightY) * ((absoluteY - deadzone) / range);
        float absoluteX = Math.Abs(rightX);
        GameInput.RightStickX = absoluteX <= deadzone
            ? 0f
            : Math.Sign(rightX) * ((absoluteX - deadzone) / range);

        // D-pad up/down, else the left stick.
        int direction = 0;
        // The D-pad takes priority and up wins over down; while it decides, the stick's hysteresis
        // flags are not updated. A positive left Y counts as up.
        if ((buttons & 1u) != 0) direction = -1;
        else if ((buttons & 2u) != 0) direction = 1;
        else
        {
            // Scaled to about -1 to 1: a left Y of 22937 is 0.7 and enters up, 0.66 keeps it, and
            // 0.65 or lower releases it.
            double stickPush = leftY / 32767.0;
            if (Held(ref _pushingUp, stickPush)) direction = -1;
            else if (Held(ref _pushingDown, -stickPush)) direction = 1;
        }
        MenuDirection = direction;

        // Left and right on the D-pad or the stick.
        int horizontal = 0;
        // Same scheme sideways; a negative left X counts as left.
        if ((buttons & 4u) != 0) horizontal = -1;
        else if ((buttons & 8u) != 0) horizontal = 1;
        else
        {
            double stickPush = leftX / 32767.0;
            if (Held(ref _pushingLeft, -stickPush)) horizontal = -1;
            else if (Held(ref _pushingRight, stickPush)) horizontal = 1;
        }
        MenuHorizontal = horizontal;

        bool accept = (buttons & 4096u) != 0;
        bool back = (buttons & 8192u) != 0;
        bool flip = (buttons & PadButtonY) != 0;
        bool tabPrev = (buttons & 256u) != 0;
        bool tabNext = (buttons & 512u) != 0;
        bool equip = (buttons & PadButtonX) != 0;

        // Only accept has a release edge; the other menu buttons publish presses alone.
        MenuAcceptPressed = accept && !_acceptWasDown;
        MenuAcceptReleased = !accept && _acceptWasDown;
        MenuBackPressed = back && !_backWasDown;
        MenuFlipPressed = flip && !_flipWasDown;
        MenuTabPrevPressed = tabPrev && !_tabPrevWasDown;
        MenuTabNextPressed = tabNext && !_tabNextWasDown;
        MenuEquipPressed = equip && !_equipWasDown;

        _acceptWasDown = accept;
        _backWasDown = back;
        _flipWasDown = flip;
        _tabPrevWasDown = tabPrev;
        _tabNextWasDown = tabNext;
        _equipWasDown = equip;
    }

    /// <summary>
    /// When ModWheel.Follow returns true, its follower value replaces the physical state of bit 32
    /// before the edges are taken.
    /// </summary>
    private static void PublishHolds(uint buttons)
    {
        bool down = (buttons & 32u) != 0;
        if (ModWheel.Follow(down, Instance.WorldHasInput, out bool follower))
            down = follower;

        QuickWheelPressed = down && !_wheelWasDown;
        QuickWheelReleased = !down && _wheelWasDown;
        QuickWheelHeld = down;
        _wheelWasDown = down;
    }

    /// <summary>
    /// The second player's own wheel: LB and RB to step it, A to use it, B to leave.
    /// </summary>
    private static void PublishWheelTwo(uint buttons, int leftX, int leftY)
    {
        // Same as PublishHolds, but asks ModWheel about player 2 and reads the unmasked guest
        // buttons.
        bool wheelDown = (buttons & 32u) != 0;
        if (ModWheel.Follow(2, wheelDown, Instance.WorldHasInput, out bool follower))
            wheelDown = follower;

        // 0x100 and 0x200 are the same shoulder bits the list filter strips as 256 and 512.
        bool prevDown = (buttons & 0x100) != 0;
        bool nextDown = (buttons & 0x200) != 0;
        WheelTwoPrevPressed = prevDown && !_lbTwoWasDown;
        WheelTwoNextPressed = nextDown && !_rbTwoWasDown;
        _lbTwoWasDown = prevDown;
        _rbTwoWasDown = nextDown;

        bool acceptDown = (buttons & 4096u) != 0;
        bool backDown = (buttons & 8192u) != 0;

        QuickWheelTwoPressed = wheelDown && !_wheelTwoWasDown;
        QuickWheelTwoReleased = !wheelDown && _wheelTwoWasDown;
        QuickWheelTwoHeld = wheelDown;
        WheelTwoAcceptPressed = acceptDown && !_acceptTwoWasDown;
        WheelTwoAcceptReleased = !acceptDown && _acceptTwoWasDown;
        WheelTwoBackPressed = backDown && !_backTwoWasDown;
        bool xDown = (buttons & PadButtonX) != 0;
        XTwoPressed = xDown && !_xTwoWasDown;
        // Raw division with no deadzone, unlike the right-stick handling in PublishMenu.
        LeftStickTwo = new Vector2(leftX / 32767f, leftY / 32767f);

        _wheelTwoWasDown = wheelDown;
        _acceptTwoWasDown = acceptDown;
        _backTwoWasDown = backDown;
        _xTwoWasDown = xDown;
    }

    /// <summary>
    /// X edge on the second player's pad.
    /// </summary>
    public static bool XTwoPressed { get; private set; }

    public static bool QuickWheelTwoPressed { get; private set; }

    public static bool QuickWheelTwoReleased { get; private set; }

    public static bool QuickWheelTwoHeld { get; private set; }

    public static bool WheelTwoAcceptPressed { get; private set; }

    public static bool WheelTwoAcceptReleased { get; private set; }

    public static bool WheelTwoBackPressed { get; private set; }

    public static bool WheelTwoPrevPressed { get; private set; }

    public static bool WheelTwoNextPressed { get; private set; }

    /// <summary>
    /// The second player's left stick, scaled to -1..1.
    /// </summary>
    public static Vector2 LeftStickTwo { get; private set; }

    /// <summary>
    /// Enter at 0.7, leave at 0.65, so a stick resting near the threshold does not flicker.
    /// </summary>
    private static bool Held(ref bool held, double magnitude)
    {
        // The threshold depends on the previous state: with held false, 0.68 stays false; with
        // held true, 0.68 stays true.
        held = held ? magnitude > 0.65 : magnitude >= 0.7;
        return held;
    }

    public static int MenuDirection { get; private set; }

    public static int MenuHorizontal { get; private set; }

    public static bool MenuAcceptPressed { get; private set; }

    public static bool MenuAcceptReleased { get; private set; }

    public static bool MenuBackPressed { get; private set; }

    public static bool MenuTabPrevPressed { get; private set; }

    public static bool MenuTabNextPressed { get; private set; }

    public static bool MenuFlipPressed { get; private set; }

    public static bool MenuEquipPressed { get; private set; }

    public static bool QuickWheelPressed { get; private set; }

    public static bool QuickWheelReleased { get; private set; }

    public static bool QuickWheelHeld { get; private set; }

    public static bool SpellsMenuPressed { get; private set; }

    public static bool SpellsMenuReleased { get; private set; }

    public static bool SpellsMenuHeld { get; private set; }
}
