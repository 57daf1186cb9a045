using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Install;
using Environment = System.Environment;

namespace Peldelix.Launcher;

public partial class LauncherApp : Control
{
	private string _phoneStatus = "";

	/// <summary>
	/// Starts as an empty array rather than null, so it can be read before any tabs are loaded.
	/// </summary>
	private IReadOnlyList<LauncherInfoTab> _infoTabList = Array.Empty<LauncherInfoTab>();
	private readonly System.Collections.Generic.List<LauncherLink> _aboutLinks = new();

	private string _infoBodyMadeFrom = string.Empty; // markup the body was last drawn from

	private readonly InstallPipeline _pipeline = new();
	private readonly List<string> _consoleLines = new();
	private string _updateError = string.Empty;
	private string _recoveredUpdate = string.Empty; // an interrupted update's version, while it downloads
	private string _fileCheckFault = string.Empty;  // why the file check could not finish, when it could not

	private Engine_Title _selectedManageTitle = Engine_Title.Fable2;

	private static readonly string[] FileMenuItems =
	{
		"Set Shared Install Folder", "Open Fable 2 Folder", "Open Fable 3 Folder",
		"Open Saves Folder", "Open Logs Folder", string.Empty, "Show Announcements", "Show Debug Panel", "Close"
	};

	private static readonly string[] AndroidFileMenuItems =
	{
		"Install from ISO", "Cancel installation", string.Empty,
		"Export logs", "Export logs and saves", "Export saves", "Import save", string.Empty,
		"Show Announcements", "Show Launch Options", "Close",
	};

	// The Updates tab is only offered where this build can update itself.
	private static readonly string[] DebugTabs = UpdateChecker.CanUpdate
		? new[] { "Settings", "Modding", "Install", "Saves", "Updates" }
		: new[] { "Settings", "Modding", "Install", "Saves" };

	/// <summary>The About menu's links.</summary>
	private static readonly LauncherLink[] SharedAboutLinks =
	{
		new("RexGlue", "https://github.com/rexglue/rexglue-sdk"),
	};

	// Gradient stops for the faded edges: transparent at both ends, opaque through the middle.
	private static readonly float[] EdgeFadeOffsets = { 0f, 0.25f, 0.75f, 1f };
	/// <summary>
	/// Must pair element-for-element with EdgeFadeOffsets: same length, and each alpha applies at
	/// the offset with the same index.
	/// </summary>
	private static readonly float[] EdgeFadeAlphas = { 0f, 1f, 1f, 0f };

	/// <summary>Set when the launcher is started with PELDELIX_AUTO_LAUNCH=1.</summary>
	private static readonly bool Unattended = Environment.GetEnvironmentVariable("PELDELIX_AUTO_LAUNCH") == "1";

	private readonly LauncherNews _news = new();
	/// <summary>
	/// Starts true so an empty commit list reads as still loading until the fetch is done. The list
	/// alone can't tell loading apart from no results.
	/// </summary>
	private bool _commitsLoading = true;
	private List<GitCommit> _commits = new();
	/// <summary>
	/// Same as the commits flag: true until the contributors fetch is done.
	/// </summary>
	private bool _contributorsLoading = true;
	private List<GitContributor> _contributors = new();

	private float _menuBarHeight = 72f; // the menu bar's height
}
