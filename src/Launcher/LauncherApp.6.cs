using Godot;

namespace Peldelix.Launcher
{
    [Tool]
    public partial class LauncherApp : Control
    {
        /// <summary>
        /// Read-only view of _phone, so code outside this class can check it but not change it.
        /// </summary>
        public bool AndroidInstalling => _phone;

        private bool _phone;
        /// <summary>
        /// All three strings start null until assigned, so any read that can come before assignment
        /// must handle null.
        /// </summary>
        private string _apkBundle, _phoneContainer, _phoneScope;
        private Label _phoneStatus;
        private bool _skippingLauncher;
        private bool _commitsLoading;
        private bool _commitsLoaded;
        private bool _contributorsLoading;
        private bool _contributorsLoaded;
        private string _infoBodyMadeFrom;
        /// <summary>
        /// Starts as QuickStart, so that mode is what gets read if nothing has assigned this field
        /// yet.
        /// </summary>
        private GameLauncher.LauncherMode _launcherModeBeforePlay = GameLauncher.LauncherMode.QuickStart;
        private bool _standingDownForGame;
        private string _updateError;
        private bool _recoveredUpdate;
        private bool _fileCheckFault;
        private FontFile _font;
        private TextureRect _background, _backgroundNext;

        // -- Menu bar
        private Control _menuBar, _headerCol, _wordmark;
        private MenuButton _gameMenu, _fileMenu, _aboutMenu;

        // -- Warning banner
        private Control _warningPanel;
        private Label _warningLabel;

        // -- Build-driven page (action panel: primary button + progress bar)
        private Control _actionPanel;
        private Button _primaryButton;
        private Control _buildControls;
        private Button _pauseBuildButton, _stopBuildButton;
        private Control _progressTrack, _progressClip, _progressFill;
        private Label _artCredit;

        // -- Info drawer
        private Control _infoPanel;
        private Button _drawerClose;

        // -- Settings drawer
        private Control _settingsDrawer;
        private Button _settingsClose;
        private Label _settingsTitle;
        private Control _settingsTabs;
        private Button _infoTab, _settingsTab;

        private Label _infoTitle;
        private Control _infoTabs;
        private RichTextLabel _infoBody;
        private ScrollContainer _bodyScroll;

        // -- Drawer pages
        private Control _settingsPanel, _moddingPanel;
        private Control _reinstallPanel, _savesPanel;

        // -- Update notifications (Settings tab red dot, flashing edge dot)
        private Control _updatePanel;
        private Control _updateTabDot, _updateEdgeDot;

        // -- Launch dock
        private Control _launchDock;
        private bool _lastPipelineStripVisible, _lastGameRunning;

        /// <summary>
        /// Starts at Metrics.MenuBarH, but as a field it can later hold a different height than the
        /// constant.
        /// </summary>
        private float _menuBarHeight = Metrics.MenuBarH;
        private bool _gameAssetsSignalsBound;
        private Vector2 _drawerBasePos, _actionBasePos, _warningBasePos;
        private Vector2 _settingsDrawerBasePos;

        private int _autoPressAge;

        private bool _unattendedHalted;
    }
}
