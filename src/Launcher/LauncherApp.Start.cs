using System;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Updates;
using Peldelix.Mods;

namespace Peldelix.Launcher;

public partial class LauncherApp : Control
{
    /// <summary>The active title's key in the launcher config, under <see cref="TitleSection"/>.</summary>
    private const string ActiveTitleKey = "ActiveTitle";
    private const string TitleSection = "Game";

    /// <summary>The launcher config shipped with the app; the user's config.cfg is read over it.</summary>
    private const string BundledConfig = "res://assets/launcher/config.cfg";

    /// <summary>The art credit's line, just above the warning panel.</summary>
    private const float ArtCreditHeight = 22f;

    private SmartStyle _menuStyle, _warningStyle, _buttonStyle, _infoStyle, _patchesStyle, _baseStyle;
    private LauncherTitleScreen _screen;
    private BackgroundManager _backgrounds;
    private readonly Patches _patches = new();
    private readonly LaunchController _launch;
    private readonly UpdateChecker _updates = new();

    /// <summary>The running app update's download, null while none runs.</summary>
    private ManagedDownloadProgress _downloadProgress;

    public LauncherApp() => _launch = new LaunchController(_patches);

    public override void _Ready()
    {
        // The same main scene starts every role of the executable; only the launcher builds its UI.
        switch (GameLauncher.Mode)
        {
            case GameLauncher.LauncherMode.QuickStart:
                Visible = false;
                GameWindow.Open(this);
                return;
            case GameLauncher.LauncherMode.ElevatedRelay:
                Visible = false;
                GameElevatedLaunch.RunRelay(this);
                return;
            case GameLauncher.LauncherMode.Tool:
                Visible = false;
                SetProcess(false);
                Node tool = GameLauncher.CreateTool();
                if (tool == null)
                {
                    GD.PrintErr("[launcher] no tool is named '" + GameLauncher.ToolName + "'.");
                    GetTree().Quit(1);
                    return;
                }
                AddChild(tool);
                return;
        }

        // The launcher's folder and the runtime's come first: the config and the installs are found under them.
        LauncherPaths.OverrideLauncherDirectory = ResolveLauncherDirectory();
        Platform.RuntimeDirectoryOverride = ResolveRuntimeDirectory();
        // The config comes next: the theme colours, the active title, the paths and the panels
        // BindNodes builds (the saves and update pages) read it.
        LoadLauncherConfig();
        LauncherTheme.Load();
        LoadActiveTitle();
        // The mods that ship with the program go into the active title's mods folder once; a mod
        // already there under that name stays the player's. The phone's game host does this on its own root.
        if (!OperatingSystem.IsAndroid())
            foreach (string line in ModBundled.Install(Engine_AppRoot.BundledModsDirectory, Engine_GameAssets.ModsRoot, Engine_Title.Active.ModExtension))
                GD.Print("[mods] " + line);
        BindNodes();
        // On a phone the install page stands in the settings column's Install tab; it must exist
        // before the styles, which look at _phone.
        if (OperatingSystem.IsAndroid())
        {
            _phone = new AndroidPhoneLauncher
            {
                Name = "PhoneLauncher",
                Hosted = true,
                Visible = false,
                SizeFlagsHorizontal = _reinstallPanel.SizeFlagsHorizontal,
                SizeFlagsVertical = _reinstallPanel.SizeFlagsVertical,
            };
            _updatePanel.AddSibling(_phone);
        }
        _font = LoadLauncherFont();
        BuildStyles();
        ApplyWindowIcon();
        ApplyStyles();
        WireMenus();
        WireTabs();
        if (!Engine.IsEditorHint())
            CallDeferred(MethodName.ReapplyWindowTitle);
        // The base positions PlayEntrance slides to come from the layout.
        Resized += ApplyLayout;
        ApplyLayout();
        PlayEntrance();
        InitPatches();
        FetchGitHubData();
        MountGameAssets();
        if (UpdateChecker.CanUpdate)
        {
            string appDirectory = LauncherPaths.GetLauncherDirectory();
            _recoveredUpdate = ReleaseInstaller.Recover(appDirectory);
            _fileCheckFault = ReleaseInstaller.WriteError(appDirectory);
            StartUpdateCheck("Update check: ");
        }
        RefreshState();
    }
}
