using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;

namespace Peldelix.Launcher;

/// <summary>
/// The phone's half of the launcher. On Android each of these hands on to the install page in
/// _phone; elsewhere _phone is null and each does nothing (those that answer false let the desktop
/// code go on).
/// </summary>
public partial class LauncherApp : Control
{
    private void ProcessAndroid(double delta)
    {
        _backgrounds.Update((float)delta);
        UpdateArtCredit();
        // The install page's work runs on its own threads, so its state is read every frame.
        RefreshAndroidState();
        RefreshInfoBody();
    }

    /// <summary>The phone's one card: what the primary button offers for the active title.</summary>
    private TitleCardState AndroidCard() =>
        AndroidLauncherDock.State(Engine_Title.Active, true, _phone.IsInstalling, _phone.HasPlayableInstall,
            _phone.NeedsBuild, _phone.Status, AndroidLauncherProgress.Fraction(_phone.Status));

    private void RefreshAndroidState()
    {
        if (_phone == null)
            return;
        TitleCardState card = AndroidCard();
        _primaryButton.Text = card.ButtonLabel;
        _primaryButton.Disabled = !card.PrimaryEnabled;
    }

    private void PrimaryAndroid()
    {
        switch (AndroidCard().Action)
        {
            case TitleCardActionKind.Play:
                _phone.PlayFromLauncher();
                break;
            case TitleCardActionKind.BuildGameCode:
                _phone.BuildFromLauncher();
                break;
            case TitleCardActionKind.Install:
                // Copied game files only wait for their code build; otherwise the install page
                // picks the disc image.
                if (_phone.InstalledGameRoot != null)
                    _phone.BuildFromLauncher();
                else
                    OpenDrawerToTab(2, Engine_Title.Active);
                break;
        }
    }

    private bool OnAndroidFileMenu(string item)
    {
        if (_phone == null)
            return false;
        switch (item)
        {
            case "Install from ISO":
                OpenDrawerToTab(2, Engine_Title.Active);
                return true;
            case "Cancel installation":
                _phone.CancelInstallation();
                return true;
            case "Export logs":
                _phone.Export(AndroidLogBundle.Contents.Logs);
                return true;
            case "Export logs and saves":
                _phone.Export(AndroidLogBundle.Contents.LogsAndSaves);
                return true;
            case "Export saves":
                _phone.Export(AndroidLogBundle.Contents.Saves);
                return true;
            case "Import save":
                _phone.ImportSave();
                return true;
        }
        return false;
    }

    /// <summary>On a phone the install page stands in the Install tab where the reinstall panel stands on desktop.</summary>
    private bool RefreshAndroidDrawer()
    {
        if (_phone == null)
            return false;
        if (_settingsTabs == null)
            return true;
        var tabName = DebugTabs[Mathf.Clamp(_settingsTabs.CurrentTab, 0, DebugTabs.Length - 1)];
        _settingsPanel.Visible = tabName == "Settings";
        _moddingPanel.Visible = tabName == "Modding";
        _reinstallPanel.Visible = false;
        _phone.Visible = tabName == "Install";
        _savesPanel.Visible = tabName == "Saves";
        if (_savesPanel.Visible)
            _savesPanel.Refresh(_launch.GameIsRunning);
        _updatePanel.Visible = false;
        return true;
    }

    /// <summary>While the phone installs, the info drawer shows the installation's progress and the log.</summary>
    private bool ShowAndroidInstallationLog()
    {
        if (_phone == null || !_phone.IsInstalling)
            return false;
        _infoBody.Text = _phone.Status + "\n\n" + string.Join("\n", _consoleLines);
        return true;
    }

    /// <summary>
    /// Phone fonts lack the drawer glyphs, so the tabs and close buttons draw them as icons at the
    /// size just set; the install page takes the body size in place of the reinstall panel.
    /// </summary>
    private bool ScaleAndroidInstallation(int body)
    {
        if (_phone == null)
            return false;
        AndroidLauncherGlyphs.Apply(_settingsTab, AndroidLauncherGlyphs.Glyph.Gear);
        AndroidLauncherGlyphs.Apply(_drawerClose, AndroidLauncherGlyphs.Glyph.Cross);
        AndroidLauncherGlyphs.Apply(_settingsClose, AndroidLauncherGlyphs.Glyph.Cross);
        ScaleFonts(_phone, body);
        return true;
    }

    /// <summary>The install page reads the active title when it is made, so a new title gets a new page.</summary>
    private void ReloadAndroidTitle()
    {
        if (_phone == null)
            return;
        var page = new AndroidPhoneLauncher
        {
            Name = "PhoneLauncher",
            Hosted = true,
            Visible = _phone.Visible,
            SizeFlagsHorizontal = _phone.SizeFlagsHorizontal,
            SizeFlagsVertical = _phone.SizeFlagsVertical,
        };
        _phone.Name = "PhoneLauncherOld";
        _phone.AddSibling(page);
        _phone.QueueFree();
        _phone = page;
    }

    /// <summary>
    /// The phone's install page serves the active title, so managing another title switches to it;
    /// a refused switch keeps the selection where it was.
    /// </summary>
    private bool OnPhoneManageTitleSelected(Engine_Title title)
    {
        if (_phone == null)
            return false;
        SwitchTitle(title);
        return (object)Engine_Title.Active != (object)title;
    }

    /// <summary>On a phone the Game menu says which titles are not installed on it yet.</summary>
    private string PhoneTitleLabel(Engine_Title title)
    {
        if (_phone == null)
            return title.Name;
        return AndroidLauncherDock.InstallOf(OS.GetUserDataDir(), title, AndroidPhoneLauncher.ApkBundleIdentity())
               == AndroidLauncherDock.Install.Missing
            ? title.Name + " (not installed)"
            : title.Name;
    }
}
