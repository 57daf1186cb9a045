/*
 * Holds the launcher control's shared state as one part of a partial class: references to its UI
 * nodes (menu bar, warning banner, action panel with build controls and progress bar, info and
 * settings drawers with their pages, update dots, launch dock), plus an Android phone launcher and
 * flags. Every field starts at its language default (null, false or zero) except the saved window
 * mode, so code in other parts must assign nodes before using them.
 */
using Godot;
using Peldelix.AndroidRuntime;

namespace Peldelix.Launcher
{
    [Tool]
    public partial class LauncherApp : Control
    {
        /// <summary>
        /// Reads false while _phone is null, because the null-conditional yields null and null
        /// never equals true; it is true only when the phone launcher exists and reports that it is
        /// installing.
        /// </summary>
        public bool AndroidInstalling => _phone?.IsInstalling == true;

        private AndroidPhoneLauncher _phone;
        /// <summary>
        /// All three strings start as null until some other code assigns them.
        /// </summary>
        private string _apkBundle, _phoneContainer, _phoneScope;
        private bool _skippingLauncher;
        private bool _commitsLoaded;
        private bool _contributorsLoaded;
        /// <summary>
        /// Starts as Windowed, so that mode is what gets read if nothing has assigned this field
        /// yet.
        /// </summary>
        private DisplayServer.WindowMode _launcherModeBeforePlay = DisplayServer.WindowMode.Windowed;
        private bool _standingDownForGame;
        private Font _font;
        private TextureRect _background, _backgroundNext;

        // -- Menu bar
        private Control _menuBar, _headerCol;
        private RichTextLabel _wordmark;
        private MenuButton _gameMenu, _fileMenu, _aboutMenu;

        // -- Warning banner
        private Control _warningPanel;
        private Label _warningLabel;

        // -- Build-driven page (action panel: primary button + progress bar)
        private Control _actionPanel;
        private Button _primaryButton;
        private Control _buildControls;
        private Button _pauseBuildButton, _stopBuildButton;
        private Control _progressClip;
        private TextureRect _progressTrack, _progressFill;
        private Label _artCredit;

        // -- Info drawer
        private Control _infoPanel;
        private Button _drawerClose;

        // -- Settings drawer
        private Control _settingsDrawer;
        private Button _settingsClose;
        private Label _settingsTitle;
        private TabBar _settingsTabs;
        private Button _infoTab, _settingsTab;

        private Label _infoTitle;
        private TabBar _infoTabs;
        private RichTextLabel _infoBody;
        private ScrollContainer _bodyScroll;

        // -- Drawer pages
        private SettingsPanel _settingsPanel;
        private ModdingPanel _moddingPanel;
        private ReinstallPanel _reinstallPanel;
        private SavesPanel _savesPanel;

        // -- Update notifications (Settings tab red dot, flashing edge dot)
        private UpdatePanel _updatePanel;
        private Control _updateTabDot, _updateEdgeDot;

        // -- Launch dock
        private GameLaunchDock _launchDock;
        /// <summary>
        /// Both start false.
        /// </summary>
        private bool _lastPipelineStripVisible, _lastGameRunning;

        private bool _gameAssetsSignalsBound;
        /// <summary>
        /// These base positions read as the zero vector until assigned.
        /// </summary>
        private Vector2 _drawerBasePos, _actionBasePos, _warningBasePos;
        private Vector2 _settingsDrawerBasePos;

        private double _autoPressAge;

        /// <summary>
        /// Starts false.
        /// </summary>
        private bool _unattendedHalted;
    }
}
