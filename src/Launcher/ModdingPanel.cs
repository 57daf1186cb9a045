/*
 * Lists the selected game's installed mod packages in load order and lets the user install,
 * create, delete, enable, reorder and inspect them, and open or install the editor. Configure
 * tears the page down and calls Build. Build adds the fixed controls and ends in AddStatusAndList,
 * which calls RefreshState. RefreshState re-reads packages and the order file, reconciles them,
 * reapplies overlays when something changed, recomputes native, dependency and conflict data, and
 * calls Rebuild to redraw the rows. Every user edit changes the shared _order and goes through
 * WriteOrder, which saves, re-composes, raises ModsChanged and refreshes again. Background
 * downloads and the editor install return to the main thread through deferred calls before
 * touching fields or controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Gdb;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Editing;
using Peldelix.Launcher.Native;
using Peldelix.Mods;

namespace Peldelix.Launcher;

/// <summary>
/// Launcher panel for installing and toggling mods.
/// </summary>
[Tool]
public partial class ModdingPanel : VBoxContainer
{
    /// <summary>
    /// Whether the install rows wait until the panel becomes visible in the tree.
    /// </summary>
    private bool _rowsDeferred;
    /// <summary>
    /// Null leaves Apply using the theme's font; only the size override is then applied.
    /// </summary>
    private Font? _font;
    /// <summary>
    /// Assigned in Build and written by every Rebuild, so Rebuild must not run before the first
    /// Configure.
    /// </summary>
    private Label _rootLabel = null!;
    private Label _statusLabel = null!;
    private VBoxContainer _list = null!;
    /// <summary>
    /// Null before Build and again while Configure tears the page down, which is why SetTitle and
    /// RefreshState reach it through null-conditional calls.
    /// </summary>
    private GameScopeSelector? _scopeSelector;
    /// <summary>
    /// Guards Build against adding a second copy of the controls, and tells Configure it must free
    /// the old ones first.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Only the desktop branch of Build creates this button, because the phone branch returns
    /// earlier; UpdateEditorButton returns at once while it is null.
    /// </summary>
    private Button? _editorButton;
    /// <summary>
    /// Set while EditorInstall runs in the background; OnEditor ignores presses and
    /// UpdateEditorButton shows a disabled busy label until ReportEditor clears it.
    /// </summary>
    private bool _editorBusy;

    /// <summary>
    /// True on an Android device outside the editor.
    /// </summary>
    private static bool Phone => !Engine.IsEditorHint() && Engine_Platform.IsAndroid;

    /// <summary>
    /// True when the rows wait for the panel to become visible; the caller must not build them now.
    /// </summary>
    private bool DeferRowsOnPhone()
    {
        // Off a phone, or when the panel is already on screen, rows are built right away.
        if (!Phone || IsVisibleInTree()) return false;
        // The handler is attached only on the first deferral, so repeated Rebuild calls while
        // hidden do not stack several subscriptions.
        if (!_rowsDeferred)
        {
            _rowsDeferred = true;
            VisibilityChanged += BuildDeferredRows;
        }
        return true;
    }

    /// <summary>
    /// VisibilityChanged fires on hiding as well as showing, so this returns until the panel is
    /// really visible, then detaches itself so it runs once per deferral.
    /// </summary>
    private void BuildDeferredRows()
    {
        if (!IsVisibleInTree()) return;
        _rowsDeferred = false;
        VisibilityChanged -= BuildDeferredRows;
        // Rebuild rather than RefreshState, because the data was already loaded; only the drawing
        // was put off.
        Rebuild();
    }

    /// <summary>
    /// The panel header, naming the things this version's phone build cannot do instead of sending
    /// the user to a control that is not there.
    /// </summary>
    /// <param name="extension">
    /// The selected game's mod package extension.
    /// </param>
    /// <returns>
    /// The Android help text.
    /// </returns>
    private static string PhoneHelp(string extension) =>
        $"Install a mod package ({extension}) from this phone's storage; the mods that come with the app are " +
        "already listed. A mod is installed disabled: tick it to turn it on. Higher in the list wins a " +
        "conflict. Changes apply the next time the game starts; a mod with native code builds the game " +
        "code again first.";

    /// <summary>
    /// The Android install button row.
    /// </summary>
    /// <param name="installRow">
    /// The row the buttons share.
    /// </param>
    /// <returns>
    /// True when the Android row was built and the controls desktop builds would add must be skipped.
    /// </returns>
    private bool BuildPhoneInstallRow(HBoxContainer installRow)
    {
        // Returns false off a phone so Build goes on to add the desktop-only controls.
        if (!Phone) return false;
        // The phone row gets only a Refresh button beside the install button; status and list are
        // added here because Build returns as soon as this method reports true.
        installRow.AddChild(RefreshButton());
        AddStatusAndList();
        return true;
    }

    /// <summary>
    /// Opens the Android document picker for the selected game's mod package, and hands
    /// whatever it returns to the same install path a desktop install takes.
    /// </summary>
    private void OnInstallFromPhone()
    {
        // Read before the picker opens, so the callback validates against the extension of the
        // game that was selected when the user started the install.
        string extension = _selectedTitle.ModExtension;
        // Each filter entry is pattern, description and MIME type separated by semicolons; the
        // catch-all MIME type lets the picker offer documents whose type does not match the
        // package extension.
        Error result = DisplayServer.FileDialogShow(
            $"Install {_selectedTitle.Name} Mod Package", string.Empty, string.Empty,
            false, DisplayServer.FileDialogMode.OpenFile,
            new[] { $"*{extension};{_selectedTitle.Name} mod package;*/*" },
            Callable.From<bool, string[], int>((selected, paths, _) =>
            {
                // A cancelled pick, or anything other than exactly one path, ends the install with
                // no message.
                if (!selected || paths.Length != 1) return;
                string uri = paths[0];
                // Fetch copies the chosen document into the mods folder through CopyDocument and
                // checks it; the fetch and the confirmation run in a later main-thread call, and
                // true marks the copy as temporary so a failure or cancel deletes it.
                Callable.From(() =>
                    ConfirmInstall(AndroidModPicker.Fetch(uri, _modsRoot, target =>
                        AndroidModPicker.CopyDocument(uri, target), extension), true)).CallDeferred();
            }));
        // Only a failure to open the picker is reported here; the outcome of a pick is handled in
        // the callback.
        if (result != Error.Ok)
        {
            _statusMessage = $"The Android document picker could not open: {result}";
            Rebuild();
        }
    }

    /// <summary>
    /// On a phone, grows a control to at least twice the font size; elsewhere keeps the given size.
    /// </summary>
    private Vector2 Hit(Vector2 size) => Phone ? size.Max(new Vector2(_fontSize * 2f, _fontSize * 2f)) : size;

    /// <summary>
    /// Gets the modded title.
    /// </summary>
    public Engine_Title SelectedTitle => _selectedTitle;

    /// <summary>
    /// Fires when the user switches games in the panel's own selector.
    /// </summary>
    public event Action<Engine_Title>? TitleChanged;

    /// <summary>
    /// Fires after an install, delete, or cache reset changed the active mod set.
    /// </summary>
    public event Action? ModsChanged;

    /// <summary>
    /// Whether the page's own game selector accepts changes.
    /// </summary>
    private bool _scopeInteractive = true;

    /// <summary>
    /// Follows the switch-game pick without becoming its own source of truth.
    /// </summary>
    public void SetTitle(Engine_Title title)
    {
        // Picking the same title object again skips the full reload; the selector is only resynced
        // without raising its event, and its badges are refreshed.
        if (ReferenceEquals(_selectedTitle, title))
        {
            _scopeSelector?.SetSelectedTitle(title, false);
            _scopeSelector?.Refresh();
            return;
        }
        // A new title clears the old game's status message; ReloadForTitle then rebuilds the whole
        // page, and does nothing before the first Configure.
        _selectedTitle = title;
        _statusMessage = string.Empty;
        ReloadForTitle();
    }

    /// <summary>
    /// Allows or disallows scope changes from this page's selector.
    /// </summary>
    public void SetScopeInteractive(bool interactive)
    {
        // Kept in a field as well, so a selector that Build creates later starts in the same
        // state.
        _scopeInteractive = interactive;
        if (_scopeSelector != null) _scopeSelector.Interactive = interactive;
    }

    /// <summary>
    /// A compact mod count for one game's tile, blank if its folder cannot be read.
    /// </summary>
    private static string DescribeTitleModBadge(Engine_Title title)
    {
        try
        {
            // Reads the disk for the given title on its own and never touches the panel's fields,
            // so it can run for every tile.
            string modsRoot = ModWorkspace.GetDefaultModsRoot(title.AssetsDirectory);
            var installs = ModWorkspace.DiscoverModInstalls(modsRoot, title.ModExtension);
            if (installs.Count == 0) return "0 mods";
            ModLoadOrder order = ModLoadOrder.Read(modsRoot);
            var installedNames = new HashSet<string>(installs.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            // Counts only enabled names that still have a package, so stale entries in the order
            // file do not inflate the badge.
            int enabled = order.Enabled.Count(name => installedNames.Contains(name));
            // Example: three packages with two enabled gives "2/3 active"; one package with none
            // enabled gives "1 mod"; four with none enabled gives "4 mods".
            return enabled > 0 ? $"{enabled}/{installs.Count} active" : installs.Count == 1 ? "1 mod" : $"{installs.Count} mods";
        }
        catch (Exception)
        {
            // Any read or parse failure leaves the tile without a badge instead of breaking the
            // selector.
            return string.Empty;
        }
    }

    /// <summary>
    /// Configures font and theme.
    /// </summary>
    public void Configure(Font? font, int fontSize, SmartStyle style)
    {
        _font = font;
        _fontSize = fontSize;
        _style = style;
        // A second Configure rebuilds the page from scratch with the new font and style; QueueFree
        // only removes the old children at the end of the frame, while Build adds the new ones at
        // once.
        if (_built)
        {
            foreach (Node child in GetChildren(false))
                child.QueueFree();
            // Cleared so nothing refreshes the freed selector before Build creates its
            // replacement.
            _scopeSelector = null;
            _built = false;
        }
        Build();
    }

    /// <summary>
    /// Re-reads mods and order after an external title switch.
    /// </summary>
    public void ReloadForTitle()
    {
        // Passing the current font, size and style forces the full teardown and rebuild, which
        // also reruns RefreshState for the new title.
        if (_built) Configure(_font, _fontSize, _style);
    }

    /// <summary>
    /// Builds the static chrome and wires actions.
    /// </summary>
    private void Build()
    {
        // Build runs once per Configure; a second call without the teardown would add duplicate
        // controls.
        if (_built) return;
        _built = true;

        AddThemeConstantOverride("separation", 6);

        // The badge provider lets every game tile show its own mod count, and the stored
        // interactivity carries over into the new selector.
        _scopeSelector = new GameScopeSelector(_selectedTitle)
        {
            BadgeProvider = DescribeTitleModBadge,
            Interactive = _scopeInteractive
        };
        _scopeSelector.Configure(_font, _fontSize);
        // A pick updates this panel first and then tells outside listeners, so they see the panel
        // already switched.
        _scopeSelector.TitleSelected += title =>
        {
            SetTitle(title);
            TitleChanged?.Invoke(title);
        };
        AddChild(_scopeSelector);

        _rootLabel = MakeLabel(string.Empty);
        _rootLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The folder path is hidden on phones; Rebuild still updates its text.
        _rootLabel.Visible = !Phone;
        AddChild(_rootLabel);

        // Read once for the help text and tooltips; a title switch rebuilds the whole page, so
        // these strings follow the current game.
        string extension = _selectedTitle.ModExtension;
        var help = MakeLabel(Phone
            ? PhoneHelp(extension)
            : $"Install a mod package ({extension}) from a file or a link, or drop packages into this folder. " +
              "A mod is installed disabled: tick it to turn it on. Enabled mods override matching game records; " +
              "higher in the list wins a conflict. Changes apply the next time the game starts.");
        help.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        AddChild(help);

        var installRow = new HBoxContainer();
        installRow.AddThemeConstantOverride("separation", 6);
        AddChild(installRow);
        var installFromFileButton = new Button { Text = "Install from file…" };
        Apply(installFromFileButton);
        installFromFileButton.TooltipText = $"Install a {extension} package from this computer.";
        installFromFileButton.Pressed += OnInstallFromFile;
        installRow.AddChild(installFromFileButton);
        // On a phone this returns after the status line and list are in place; URL install, Open
        // Mods Folder, New Mod and the editor button exist only on desktop.
        if (BuildPhoneInstallRow(installRow)) return;
        var installFromUrlButton = new Button { Text = "Install from URL…" };
        Apply(installFromUrlButton);
        installFromUrlButton.TooltipText = $"Download and install a {extension} package from an https link.";
        installFromUrlButton.Pressed += OnInstallFromUrl;
        installRow.AddChild(installFromUrlButton);

        var actionRow = new HBoxContainer();
        actionRow.AddThemeConstantOverride("separation", 6);
        AddChild(actionRow);
        var openFolderButton = new Button { Text = "Open Mods Folder" };
        Apply(openFolderButton);
        openFolderButton.Pressed += () =>
        {
            // Creating the folder first gives the shell something to open on a fresh install.
            Directory.CreateDirectory(_modsRoot);
            OS.ShellOpen(_modsRoot);
        };
        actionRow.AddChild(openFolderButton);
        var newModButton = new Button { Text = "New Mod" };
        Apply(newModButton);
        newModButton.Pressed += OnNewMod;
        actionRow.AddChild(newModButton);
        actionRow.AddChild(RefreshButton());
        // Text, tooltip and disabled state are set by UpdateEditorButton on every Rebuild.
        _editorButton = new Button();
        Apply(_editorButton);
        _editorButton.Pressed += OnEditor;
        actionRow.AddChild(_editorButton);

        // Must come last: it ends in RefreshState and Rebuild, which write to the status label,
        // the list and the editor button, so those must already exist.
        AddStatusAndList();
    }

    /// <summary>
    /// A Refresh button.
    /// </summary>
    private Button RefreshButton()
    {
        var button = new Button { Text = "Refresh" };
        Apply(button);
        button.Pressed += () =>
        {
            // Clears the old message so after a manual refresh only messages produced by this
            // refresh, such as a dependency cycle, are shown.
            _statusMessage = string.Empty;
            RefreshState();
        };
        return button;
    }

    /// <summary>
    /// The status line and the list both the phone and the desktop page end with.
    /// </summary>
    private void AddStatusAndList()
    {
        _statusLabel = MakeLabel(string.Empty);
        _statusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        AddChild(_statusLabel);
        AddChild(new HSeparator());

        // Horizontal scrolling is off, so rows must fit the width; long mod titles are trimmed
        // with an ellipsis in AddRow.
        var scroller = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(scroller);
        var rowMargin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        // The right margin leaves space between the rows and the vertical scrollbar;
        // LauncherScale.Px sizes it for the display.
        rowMargin.AddThemeConstantOverride("margin_right", LauncherScale.Px(12));
        rowMargin.AddThemeConstantOverride("margin_bottom", LauncherScale.Px(4));
        scroller.AddChild(rowMargin);
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 3);
        rowMargin.AddChild(_list);

        // Fills the list for the first time; on a hidden phone panel the drawing is put off until
        // it is shown.
        RefreshState();
    }

    /// <summary>
    /// Reloads discovery and order, then rebuilds rows.
    /// </summary>
    private void RefreshState()
    {
        // Recomputed on every refresh so the folder follows the currently selected title.
        _modsRoot = ModWorkspace.GetDefaultModsRoot(_selectedTitle.AssetsDirectory);
        _mods = ModWorkspace.DiscoverModInstalls(_modsRoot, _selectedTitle.ModExtension);
        _order = ModLoadOrder.Read(_modsRoot);
        // A case-insensitive set, so "MyMod" in the order file matches a package discovered as
        // "mymod".
        var installedNames = new HashSet<string>(_mods.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
        bool dirty = false;
        // Drops enabled and ordered names whose package is gone. Example: an order file with "A"
        // and "B" when only "a" is installed keeps "A" and drops "B", marking the order dirty.
        if (_order.Enabled.RemoveAll(name => !installedNames.Contains(name)) > 0) dirty = true;
        if (_order.Order.RemoveAll(name => !installedNames.Contains(name)) > 0) dirty = true;
        // Newly found packages go to the end of the order; since higher in the list wins a
        // conflict, a new mod starts with the lowest priority.
        foreach (ModInstall mod in _mods)
        {
            if (!_order.Order.Contains(mod.Name, StringComparer.OrdinalIgnoreCase)) { _order.Order.Add(mod.Name); dirty = true; }
        }
        string cycle;
        // Sort returns true when it moved something to satisfy requirements; when it returns false
        // with a non-empty cycle text, the order stays as it is and the cycle is shown.
        if (ModDependencies.Sort(_order, _mods, out cycle)) dirty = true;
        else if(cycle.Length > 0) _statusMessage = $"Mods require each other in a circle, so their order was left alone: {cycle}";
        // Only a changed order is written and re-composed, so a plain refresh neither rewrites the
        // file nor rebuilds the patch cache.
        if (dirty)
        {
            string unused;
            _order.Write(_modsRoot, out unused);
            // With nothing enabled the composed cache is purged; otherwise the overlays of the
            // enabled mods are resolved and applied.
            if (_order.Enabled.Count == 0)
            {
                GdbPatchCompositor.PurgeCache(_modsRoot);
            }
            else
            {
                List<ModOverlay> overlays = ModIndex.ResolveOverlays(_modsRoot, _order, _mods);
                GdbPatchCompositor.Apply(null, overlays, _modsRoot);
            }
            // The mod set changed, so any cached game-code build status no longer applies.
            Recompile.GameCodeBuild.InvalidateStatus();
            ModsChanged?.Invoke();
        }
        // Native sources and tallies are rebuilt from scratch on every refresh, so a deleted mod
        // leaves no entry behind.
        _tallies.Clear();
        _native.Clear();
        foreach (ModInstall mod in _mods)
        {
            // Null for a package without native sources, so only native mods get an entry in
            // _native.
            ModNativeSources? native = ModNative.Read(mod);
            if (native != null) _native[mod.Name] = native;
        }
        // Built in enabled order, so conflicts and chains are computed in load order and only for
        // enabled native mods.
        List<ModNativeSources> active = _order.Enabled
            .Where(name => _native.ContainsKey(name))
            .Select(name => _native[name]).ToList();
        // The game's own overrides are looked up only when the title supports hard mods and at
        // least one enabled mod has native code; otherwise an empty map is used.
        Dictionary<string, string> overrides = active.Count > 0 && _selectedTitle.HasHardMods
            ? NativeModConsent.PeldelixOverrides(_selectedTitle)
            : new Dictionary<string, string>();
        // With no enabled native mod, both lists are simply empty and the planners are not called.
        _nativeConflicts = active.Count > 0 ? ModNative.FindConflicts(active, overrides) : new List<ModNativeConflict>();
        _nativeChains = active.Count > 0 ? ModNative.PlanChains(active, overrides) : new List<ModNativeChain>();
        // Checked over the whole order; AddRow reads this list to mark enabled mods whose
        // requirements are unmet.
        _dependencyProblems = ModDependencies.Check(_order, _mods, null);
        List<GdbRecordConflict> recordConflicts = GdbPatchCompositor.DetectRecordConflicts(_modsRoot, _order, _mods);
        // Row overlay conflicts and effect conflicts are merged into one list, which the tally
        // combines with record conflicts to work out what each mod wins or loses.
        var rowConflicts = ModRowOverlays.DetectRowConflicts(_order, _mods);
        rowConflicts.AddRange(Engine_FxModEffects.DetectConflicts(_order, _mods));
        // Each tally is stored under the mod's name, and AddRow looks it up by that name to choose
        // the status cell.
        foreach ((string name, ModTally tally) in ModIndex.Tally(ModIndex.Predict(_order, _mods), recordConflicts, rowConflicts))
            _tallies[name] = tally;
        // Badge counts may have changed, so the selector's tiles are redrawn too.
        _scopeSelector?.Refresh();
        Rebuild();
    }

    /// <summary>
    /// Deletes a mod package from disk and refreshes the mod list.
    /// </summary>
    private void OnDeleteMod(ModInstall mod)
    {
        try
        {
            // A package that is already gone is not an error; its name is still removed from the
            // order, and SaveEnabledMods saves the result and refreshes.
            if (File.Exists(mod.PackagePath)) File.Delete(mod.PackagePath);
            // Both lists are cleared case-insensitively, so every spelling of the name goes.
            _order.Enabled.RemoveAll(name => string.Equals(name, mod.Name, StringComparison.OrdinalIgnoreCase));
            _order.Order.RemoveAll(name => string.Equals(name, mod.Name, StringComparison.OrdinalIgnoreCase));
            _statusMessage = $"Deleted '{mod.Name}{_selectedTitle.ModExtension}'.";
            SaveEnabledMods();
        }
        catch (Exception ex)
        {
            // On failure the in-memory edits are not saved; RefreshState re-reads the order file,
            // so the rows show what is actually on disk.
            _statusMessage = $"Failed to delete '{mod.Name}': {ex.Message}";
            RefreshState();
        }
    }

    /// <summary>
    /// Writes the enabled list and refreshes resolution.
    /// </summary>
    private void SaveEnabledMods() => WriteOrder(null);

    /// <summary>
    /// Keeps only enabled names that appear in the order, writes them in load order, then
    /// refreshes overlays and discovery.
    /// </summary>
    private void WriteOrder(string? status)
    {
        // Rebuilds the enabled list in load order and drops enabled names that are not in the
        // order. Example: Order [B, A, C] with Enabled [A, B, X] becomes Enabled [B, A].
        var ordered = new List<string>();
        foreach (string name in _order.Order)
            if (_order.Enabled.Contains(name, StringComparer.OrdinalIgnoreCase)) ordered.Add(name);
        _order.Enabled.Clear();
        _order.Enabled.AddRange(ordered);
        // A successful write shows the caller's message or the default; a failed write replaces it
        // with the error text.
        _statusMessage = _order.Write(_modsRoot, out string? writeError)
            ? status ?? "Updated enabled mods."
            : $"Failed to update enabled mods: {writeError}";
        // Rediscovered before the overlays are resolved, because an install or delete may have
        // changed the set of packages.
        _mods = ModWorkspace.DiscoverModInstalls(_modsRoot, _selectedTitle.ModExtension);
        // Unlike RefreshState, this purge or apply runs on every write, since the caller has just
        // changed the order.
        if (_order.Enabled.Count == 0)
        {
            GdbPatchCompositor.PurgeCache(_modsRoot);
        }
        else
        {
            List<ModOverlay> overlays = ModIndex.ResolveOverlays(_modsRoot, _order, _mods);
            GdbPatchCompositor.Apply(null, overlays, _modsRoot);
        }
        Recompile.GameCodeBuild.InvalidateStatus();
        ModsChanged?.Invoke();
        // RefreshState re-reads the order file, adds any new package to the order and recomputes
        // conflicts before the rows are redrawn.
        RefreshState();
    }

    /// <summary>
    /// Picks a local file, inspects the real package, and confirms before installing.
    /// </summary>
    private void OnInstallFromFile()
    {
        // On a phone the file button opens the Android document picker instead.
        if (Phone)
        {
            OnInstallFromPhone();
            return;
        }
        string extension = _selectedTitle.ModExtension;
        // The callback inspects against the folder that was current when the picker opened, even
        // if the title changes while it is open.
        string modsRootSnapshot = _modsRoot;
        NativeFilePicker.OpenFile(
            $"Install {_selectedTitle.Name} Mod Package",
            new[] { $"*{extension} ; {_selectedTitle.Name} mod package" },
            null,
            "LastModBrowseDir",
            path =>
            {
                // The picker may answer after this panel has been freed, for example after a title
                // switch rebuilt the launcher.
                if (!GodotObject.IsInstanceValid(this)) return;
                // False because a file the user picked is not a temporary copy, so cancelling must
                // not delete it.
                ConfirmInstall(ModInstaller.Inspect(path, modsRootSnapshot, extension), false);
            },
            null);
    }

    /// <summary>
    /// Asks for an https link, downloads off the main thread while showing progress, then
    /// confirms before installing. Only a package that passes validation is ever kept.
    /// </summary>
    private void OnInstallFromUrl()
    {
        // DialogHideOnOk is off so pressing Download keeps the dialog open to show progress and
        // any error.
        var dialog = new ConfirmationDialog
        {
            Title = $"Install {_selectedTitle.Name} Mod from URL",
            OkButtonText = "Download",
            CancelButtonText = "Cancel",
            DialogHideOnOk = false,
            MinSize = new Vector2I(560, 0)
        };
        string extension = _selectedTitle.ModExtension;
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 6);
        var prompt = new Label { Text = $"Paste an https link to a {extension} package:" };
        Apply(prompt);
        content.AddChild(prompt);
        var link = new LineEdit
        {
            PlaceholderText = $"https://example.com/my_mod{extension}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        Apply(link);
        content.AddChild(link);
        // Progress runs from 0 to 1; the bar stays hidden until a download starts.
        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 1,
            Step = 0.001,
            Visible = false,
            CustomMinimumSize = new Vector2(0, 20)
        };
        content.AddChild(bar);
        var status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        Apply(status);
        content.AddChild(status);
        dialog.AddChild(content);

        // running is non-null only while a download is in flight, and closed records a cancel;
        // both are read and written only on the main thread, in the handlers and the deferred
        // result callback.
        System.Threading.CancellationTokenSource? running = null;
        bool closed = false;
        Action startDownload = () =>
        {
            // A second Download press or Enter while a download runs is ignored.
            if (running != null) return;
            string url = link.Text.Trim();
            // An empty link is rejected before any network access.
            if (url.Length == 0)
            {
                status.Text = "Paste a link first.";
                return;
            }
            running = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken token = running.Token;
            // The link and button stay locked until the result comes back; a failure unlocks them
            // for another try.
            link.Editable = false;
            dialog.GetOkButton().Disabled = true;
            bar.Visible = true;
            bar.Value = 0;
            status.Text = "Downloading…";
            // DeferredProgress moves reports onto the main thread; a negative value turns the bar
            // indeterminate, and the validity check covers reports that arrive after the dialog is
            // freed.
            var progress = new DeferredProgress(value =>
            {
                if (!GodotObject.IsInstanceValid(bar)) return;
                bar.Indeterminate = value < 0f;
                if (value >= 0f) bar.Value = value;
            });
            // Captured on the main thread, so the background task uses the folder that was current
            // when the download started.
            string root = _modsRoot;
            // The download runs on a thread-pool task; its result is handled in a deferred call on
            // the main thread, which is also where running is reset.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                ModInstallResult result = await ModInstaller.DownloadAsync(url, progress, token, root, extension);
                Callable.From(() =>
                {
                    running?.Dispose();
                    running = null;
                    // A result that arrives after the dialog was cancelled or freed is thrown away
                    // together with its temporary file.
                    if (closed || !GodotObject.IsInstanceValid(dialog))
                    {
                        ModInstaller.DiscardDownload(result.Path, _modsRoot);
                        return;
                    }
                    // A failed download deletes any partial file, shows the error and re-enables
                    // input for another try.
                    if (!result.Ok)
                    {
                        ModInstaller.DiscardDownload(result.Path, _modsRoot);
                        status.Text = result.Error;
                        bar.Visible = false;
                        link.Editable = true;
                        dialog.GetOkButton().Disabled = false;
                        return;
                    }
                    // Hiding the dialog frees it through the VisibilityChanged handler; the
                    // temporary package then goes to ConfirmInstall, marked as a download.
                    dialog.Hide();
                    ConfirmInstall(result, true);
                }).CallDeferred();
            });
        };
        dialog.Confirmed += startDownload;
        link.TextSubmitted += _ => startDownload();
        // Cancel asks the download to stop, and closed makes sure a result that still arrives is
        // discarded.
        dialog.Canceled += () => { closed = true; running?.Cancel(); };
        // Any hide, by cancel, close or a finished download, frees the dialog.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };

        // Parented to the launcher window, so the dialog survives the panel being rebuilt and is
        // centred over the window.
        DialogHost().AddChild(dialog);
        dialog.PopupCentered();
        link.GrabFocus();
    }

    /// <summary>
    /// Shows a valid preview and installs it once confirmed; anything else is reported instead.
    /// </summary>
    /// <param name="preview">
    /// The inspection result.
    /// </param>
    /// <param name="downloaded">
    /// True when the package is a temporary download that a cancel must discard.
    /// </param>
    private void ConfirmInstall(ModInstallResult preview, bool downloaded)
    {
        // An invalid package is never shown for confirmation; a temporary download is deleted at
        // once and the error goes to the status line.
        if (!preview.Ok)
        {
            if (downloaded) ModInstaller.DiscardDownload(preview.Path, _modsRoot);
            _statusMessage = $"Could not install: {preview.Error}";
            Rebuild();
            return;
        }

        string extension = _selectedTitle.ModExtension;
        // Hard mods get their own title, and the body text comes from ModInstaller.Describe.
        var dialog = new ConfirmationDialog
        {
            Title = preview.HardMod ? "Install a hard mod (native code)" : "Install mod",
            DialogText = ModInstaller.Describe(preview, extension),
            OkButtonText = "Install",
            CancelButtonText = "Cancel",
            DialogAutowrap = true,
            MinSize = new Vector2I(560, 0)
        };
        // Confirming installs from the inspected path; cancelling deletes the file only when it is
        // a temporary download.
        dialog.Confirmed += () => Install(preview.Path, downloaded);
        dialog.Canceled += () => { if (downloaded) ModInstaller.DiscardDownload(preview.Path, _modsRoot); };
        // Hiding after confirm, cancel or close frees the dialog.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        DialogHost().AddChild(dialog);
        dialog.PopupCentered();
    }

    /// <summary>
    /// Installs the package for real and reports the result in the panel.
    /// </summary>
    /// <param name="packagePath">
    /// The selected validated package.
    /// </param>
    /// <param name="downloaded">
    /// True when the package is a temporary download.
    /// </param>
    private void Install(string packagePath, bool downloaded)
    {
        // The temporary download is deleted after the install attempt, whether or not it
        // succeeded.
        ModInstallResult result = ModInstaller.InstallFromFile(packagePath, _modsRoot, _selectedTitle.ModExtension);
        if (downloaded) ModInstaller.DiscardDownload(packagePath, _modsRoot);
        if (!result.Ok)
        {
            _statusMessage = $"Could not install: {result.Error}";
            RefreshState();
            return;
        }
        // Example message: "Installed 'Foo' 1.2 (disabled — tick it to turn it on). It needs:
        // Bar." with the hard-mod note and any warnings appended.
        var message = new System.Text.StringBuilder();
        message.Append($"Installed '{result.Title}'");
        if (result.Version.Length != 0) message.Append($" {result.Version}");
        message.Append(" (disabled — tick it to turn it on).");
        if (result.HardMod) message.Append(" It is a hard mod: enabling it asks you to allow its native code.");
        if (result.MissingDependencies.Count != 0)
            message.Append($" It needs: {string.Join("; ", result.MissingDependencies)}.");
        foreach (string warning in result.Warnings) message.Append($" {warning}");
        // Re-reading the order first means the write starts from the stored file; the new mod is
        // not in it yet, so the RefreshState at the end of WriteOrder appends it, disabled, and
        // saves again.
        _order = ModLoadOrder.Read(_modsRoot);
        WriteOrder(message.ToString());
    }

    /// <summary>
    /// The Launcher window's node, so dialogs outlive this panel and centre over the window.
    /// </summary>
    private Node DialogHost() => GetTree()?.Root.GetNodeOrNull("Launcher") ?? GetWindow() ?? (Node)this;

    /// <summary>
    /// Opens Godot with the selected title's source when the editor is installed, and otherwise
    /// installs the editor first.
    /// </summary>
    private void OnEditor()
    {
        // Presses are ignored while the editor is being installed.
        if (_editorBusy) return;
        EditorReadiness readiness = EditorWorkspace.Readiness(_selectedTitle, out string details);
        // Without the game, the SDK or .NET nothing can be done here, so only the readiness
        // details are shown.
        if (readiness == EditorReadiness.NoGame || readiness == EditorReadiness.NoSdk ||
            readiness == EditorReadiness.NoDotnet)
        {
            _statusMessage = details;
            Rebuild();
            return;
        }
        // A ready editor is launched at once, and the launch result is shown in the status line.
        if (readiness == EditorReadiness.Ready)
        {
            bool launched = EditorWorkspace.Launch(_selectedTitle, out string failure);
            _statusMessage = launched ? $"Opening the editor for {_selectedTitle.Name}..." : $"The editor did not start: {failure}";
            Rebuild();
            return;
        }

        // Any other readiness starts the editor install; the busy flag is set before Rebuild so
        // the button already shows the busy state.
        _editorBusy = true;
        _statusMessage = "Preparing the editor...";
        Rebuild();
        // The install runs off the main thread; each progress message and the final result go back
        // through CallDeferred, with the final call marked finished.
        _ = Task.Run(async () =>
        {
            (bool ok, string message) = await EditorInstall.RunAsync(
                status => CallDeferred(MethodName.ReportEditor, status, false));
            CallDeferred(MethodName.ReportEditor,
                ok ? "The editor is installed. Press Open Editor to start it." : message, true);
        });
    }

    /// <summary>
    /// Runs on the main thread through CallDeferred; only the final call clears the busy flag, and
    /// RefreshState redraws so the button reflects the new readiness.
    /// </summary>
    private void ReportEditor(string message, bool finished)
    {
        _statusMessage = message;
        if (finished) _editorBusy = false;
        RefreshState();
    }

    /// <summary>
    /// Creates a new mod package named "NewMod" (or "NewMod2", etc), registers it as enabled,
    /// and refreshes the panel so the new mod appears in the list.
    /// </summary>
    private void OnNewMod()
    {
        try
        {
            Directory.CreateDirectory(_modsRoot);
            string extension = _selectedTitle.ModExtension;
            string baseName = "NewMod";
            string modName = baseName;
            // The first name tried has no suffix and the counter is raised before use, so names go
            // NewMod, NewMod2, NewMod3; with NewMod and NewMod2 on disk, NewMod3 is chosen.
            int suffix = 1;
            while (File.Exists(Path.Combine(_modsRoot, modName + extension)))
            {
                suffix++;
                modName = $"{baseName}{suffix}";
            }
            // Only the package file name is checked for clashes; any failure text from
            // CreateModPackage goes to the status line.
            if (ModWorkspace.CreateModPackage(_selectedTitle, _modsRoot, modName, out string packagePath, out string error))
            {
                _statusMessage = $"Created '{modName}{extension}'.";
                // The new name is registered in the in-memory order before SaveEnabledMods writes
                // it, re-composes and refreshes.
                _order.RegisterMod(modName, true);
                SaveEnabledMods();
                // Returns without the final RefreshState, since SaveEnabledMods already ends in
                // one.
                return;
            }
            else
            {
                _statusMessage = $"Failed to create mod: {error}";
            }
        }
        catch (Exception ex)
        {
            _statusMessage = $"Failed to create mod: {ex.Message}";
        }
        // The failure paths refresh here so the error message is shown.
        RefreshState();
    }

    /// <summary>
    /// Redraws the status, the editor button and every row from the current fields without touching
    /// the disk; RefreshState is what reloads the data.
    /// </summary>
    private void Rebuild()
    {
        // A hidden phone panel skips everything, labels included, until BuildDeferredRows calls
        // Rebuild again.
        if (DeferRowsOnPhone()) return;
        // Backslashes are shown as forward slashes.
        _rootLabel.Text = $"Mod folder: {_modsRoot.Replace('\\', '/')}";
        _statusLabel.Text = _statusMessage;
        UpdateEditorButton();
        // Old rows are queued for freeing and disappear at the end of the frame.
        foreach (Node child in _list.GetChildren(false))
            child.QueueFree();
        if (_mods.Count == 0)
        {
            _list.AddChild(MakeLabel("No mods found."));
            return;
        }
        // Rows follow the saved order first; any installed package missing from it is added after,
        // so every package gets a row.
        var displayOrder = new List<ModInstall>();
        foreach (string name in _order.Order)
        {
            ModInstall? mod = _mods.Find(installed => string.Equals(installed.Name, name, StringComparison.OrdinalIgnoreCase));
            if (mod != null) displayOrder.Add(mod);
        }
        foreach (ModInstall mod in _mods)
        {
            if (!displayOrder.Contains(mod)) displayOrder.Add(mod);
        }
        // Five columns: the headings and each AddRow must add exactly five cells, or every later
        // cell shifts into the wrong column.
        var table = new GridContainer { Columns = 5 };
        table.AddThemeConstantOverride("h_separation", 8);
        table.AddThemeConstantOverride("v_separation", 4);
        table.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _list.AddChild(table);
        foreach (string heading in new[] { "Active", "Order", "Mod", "Status", "Actions" })
        {
            Label label = MakeLabel(heading);
            label.AddThemeColorOverride("font_color", _style.TabSelected);
            if (heading == "Order" || heading == "Status" || heading == "Actions")
                label.HorizontalAlignment = HorizontalAlignment.Center;
            table.AddChild(label);
        }
        // Only enabled mods are numbered, in display order. Example: A on, B off, C on gives ranks
        // 1, none, 2, and B's order cell shows a dash.
        int displayRank = 0;
        for (int i = 0; i < displayOrder.Count; i++)
        {
            ModInstall mod = displayOrder[i];
            int? rank = _order.Enabled.Contains(mod.Name, StringComparer.OrdinalIgnoreCase) ? ++displayRank : null;
            // rowIndex is the position in the display list, which the move buttons use as an index
            // into _order.Order.
            AddRow(table, mod, i, displayOrder.Count, rank);
        }
    }

    /// <summary>
    /// Adds the five cells for one mod: the check box, the order controls, the title, the status
    /// and the actions.
    /// </summary>
    private void AddRow(GridContainer grid, ModInstall mod, int rowIndex, int totalRows, int? displayRank)
    {
        // A mod counts as enabled exactly when Rebuild gave it a rank.
        bool enabled = displayRank.HasValue;
        var check = new CheckBox { ButtonPressed = enabled };
        Apply(check);
        check.CustomMinimumSize = Hit(new Vector2(24, 24));
        var captured = mod;
        // The checks run in order: requirements, then game support for native code, then consent;
        // each refusal resets the box with SetPressedNoSignal so the handler does not fire again.
        check.Toggled += pressed =>
        {
            // A mod whose requirement is missing or disabled cannot switch on.
            if (pressed)
            {
                List<ModDependencyProblem> problems = ModDependencies.CheckOne(captured, _order, _mods);
                if (problems.Count > 0)
                {
                    check.SetPressedNoSignal(false);
                    _statusMessage = $"'{captured.Name}' cannot be enabled: {string.Join("; ", problems.Select(need => need.Message))}.";
                    Rebuild();
                    return;
                }
            }
            // Native code cannot be carried by a game without that game's build support, so the
            // switch stays off instead of enabling code that would only ever be refused.
            if (pressed && !_selectedTitle.HasHardMods && _native.ContainsKey(captured.Name))
            {
                check.SetPressedNoSignal(false);
                _statusMessage = $"'{captured.Name}' has native code, which {_selectedTitle.Name} does not support yet.";
                Rebuild();
                return;
            }
            // Native code never runs without the user's say-so for the mod's exact source.
            if (pressed && _native.TryGetValue(captured.Name, out ModNativeSources? native)
                && !NativeModConsent.IsGranted(native))
            {
                check.SetPressedNoSignal(false);
                // The mod is enabled only from the dialog's Enabled button; cancelling leaves it
                // off, since the box was already reset.
                AskNativeConsent(native, () =>
                {
                    if (!_order.Enabled.Contains(captured.Name, StringComparer.OrdinalIgnoreCase))
                        _order.Enabled.Add(captured.Name);
                    SaveEnabledMods();
                });
                return;
            }
            if (pressed)
            {
                // The Contains check keeps a mod from being listed twice as enabled.
                if (!_order.Enabled.Contains(captured.Name, StringComparer.OrdinalIgnoreCase))
                    _order.Enabled.Add(captured.Name);
            }
            else
            {
                _order.Enabled.RemoveAll(name => string.Equals(name, captured.Name, StringComparison.OrdinalIgnoreCase));
            }
            // Saving redraws every row, so this check box is replaced by one showing the stored
            // state.
            SaveEnabledMods();
        };
        grid.AddChild(check);
        var moveBox = new HBoxContainer();
        moveBox.AddThemeConstantOverride("separation", 3);
        // Disabled mods show a dash instead of a rank.
        Label orderLabel = MakeLabel(displayRank?.ToString() ?? "-");
        orderLabel.CustomMinimumSize = new Vector2(16, 0);
        orderLabel.HorizontalAlignment = HorizontalAlignment.Center;
        moveBox.AddChild(orderLabel);
        var up = new Button { Text = "▲" };
        // The top row cannot move up and the bottom row cannot move down.
        up.Disabled = rowIndex == 0;
        Apply(up);
        up.CustomMinimumSize = Hit(new Vector2(20, 20));
        // The index is copied when the row is built; it stays correct because every move saves and
        // redraws all the rows.
        int upIndex = rowIndex;
        up.Pressed += () =>
        {
            if (upIndex > 0)
            {
                int index = upIndex;
                var items = _order.Order;
                // Swaps with the entry above, one step higher in priority. Example: Order [A, B,
                // C] and up on C gives [A, C, B].
                if (index < items.Count)
                {
                    string temp = items[index];
                    items[index] = items[index - 1];
                    items[index - 1] = temp;
                    SaveEnabledMods();
                }
            }
        };
        moveBox.AddChild(up);
        var down = new Button { Text = "▼" };
        down.Disabled = rowIndex >= totalRows - 1;
        Apply(down);
        down.CustomMinimumSize = Hit(new Vector2(20, 20));
        int downIndex = rowIndex;
        down.Pressed += () =>
        {
            // Swaps with the entry below; the bound keeps downIndex + 1 inside the order list.
            if (downIndex >= 0 && downIndex < _order.Order.Count - 1)
            {
                var items = _order.Order;
                string temp = items[downIndex];
                items[downIndex] = items[downIndex + 1];
                items[downIndex + 1] = temp;
                SaveEnabledMods();
            }
        };
        moveBox.AddChild(down);
        grid.AddChild(moveBox);
        string displayTitle = ModText.TitleOf(mod);
        // The version is shown in parentheses only when the package declares one.
        string titleText = mod.Metadata.Version.Length == 0 ? displayTitle : $"{displayTitle} ({mod.Metadata.Version})";
        _native.TryGetValue(mod.Name, out ModNativeSources? nativeSources);
        if (nativeSources != null) titleText += "  ⚙ native";
        var title = MakeLabel(titleText);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.CustomMinimumSize = new Vector2(80, 0);
        // Long titles are trimmed with an ellipsis; the full details are in the tooltip.
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        var titleTooltip = new System.Text.StringBuilder();
        titleTooltip.AppendLine($"Mod: {displayTitle}");
        titleTooltip.AppendLine($"Folder: {mod.Name}");
        titleTooltip.AppendLine($"Path: {mod.Root.Replace('\\', '/')}");
        if (mod.Metadata.Author.Length != 0) titleTooltip.AppendLine($"Author: {mod.Metadata.Author}");
        if (mod.Metadata.Description.Length != 0)
        {
            titleTooltip.AppendLine();
            titleTooltip.AppendLine(ModText.ForMod(mod, mod.Metadata.Description));
        }
        if (mod.Metadata.Requires.Count != 0)
            titleTooltip.AppendLine($"Requires: {string.Join(", ", mod.Metadata.Requires.Select(r => r.ToString()))}");
        if (nativeSources != null)
        {
            titleTooltip.AppendLine();
            titleTooltip.AppendLine("Native code — hooks these game functions:");
            foreach (string function in nativeSources.Overrides)
            {
                string line = $"  • {function}";
                // Marks functions whose whole body this mod replaces, not just hooks.
                if (nativeSources.Replaces.Contains(function)) line += " (replaces the game's body)";
                // A function hooked by more than one owner runs as a chain, in the order shown.
                ModNativeChain? chain = _nativeChains.FirstOrDefault(c => c.Function == function);
                if (chain != null) line += $" — shared: {string.Join(" → ", chain.Owners)} → game";
                titleTooltip.AppendLine(line);
            }
        }
        // The trailing newline from the last AppendLine is trimmed.
        title.TooltipText = titleTooltip.ToString().TrimEnd();
        grid.AddChild(title);
        // Native conflicts are shown only for enabled mods, and a conflict counts for the mod on
        // either side of it.
        var myNativeConflicts = enabled
            ? _nativeConflicts.Where(conflict =>
                string.Equals(conflict.First, mod.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(conflict.Second, mod.Name, StringComparison.OrdinalIgnoreCase)).ToList()
            : new List<ModNativeConflict>();
        _tallies.TryGetValue(mod.Name, out ModTally? tally);
        Control status;
        // The first matching case wins: unsupported native code, missing consent, unmet
        // requirements, native conflict, lost changes, won conflicts, otherwise OK; only the
        // unsupported case is shown for disabled mods as well.
        if (!_selectedTitle.HasHardMods && nativeSources != null)
        {
            var blocked = MakeLabel("⛔ native");
            blocked.AddThemeColorOverride("font_color", new Color(0.95f, 0.3f, 0.25f, 1f));
            blocked.HorizontalAlignment = HorizontalAlignment.Center;
            blocked.TooltipText = $"{_selectedTitle.Name} does not support native code mods yet.";
            status = blocked;
        }
        else if (enabled && nativeSources != null && !NativeModConsent.IsGranted(nativeSources))
        {
            var warning = new Button { Text = "⚙ Allow native" };
            Apply(warning);
            warning.AddThemeColorOverride("font_color", new Color(0.95f, 0.75f, 0.2f, 1f));
            warning.TooltipText = "This mod's native code is not compiled into the game until you allow it.";
            var pending = nativeSources;
            // After consent is given, SaveEnabledMods saves and refreshes, so the row moves on to
            // its next status.
            warning.Pressed += () => AskNativeConsent(pending, SaveEnabledMods);
            status = warning;
        }
        else if (enabled && _dependencyProblems.Any(problem =>
            string.Equals(problem.Mod, mod.Name, StringComparison.OrdinalIgnoreCase)))
        {
            var unmet = MakeLabel("⛔ needs");
            unmet.AddThemeColorOverride("font_color", new Color(0.95f, 0.3f, 0.25f, 1f));
            unmet.HorizontalAlignment = HorizontalAlignment.Center;
            unmet.CustomMinimumSize = new Vector2(60, 0);
            // Labels ignore the mouse by default in Godot; Pass lets this one receive hover so its
            // tooltip shows.
            unmet.MouseFilter = Control.MouseFilterEnum.Pass;
            var problemList = new System.Text.StringBuilder();
            problemList.AppendLine("This mod needs another mod that is not there. Its content still loads, but");
            problemList.AppendLine("the game code build refuses while a native mod's requirement is unmet:");
            foreach (ModDependencyProblem problem in _dependencyProblems.Where(problem =>
                string.Equals(problem.Mod, mod.Name, StringComparison.OrdinalIgnoreCase)))
                problemList.AppendLine($"  • {problem.Message}");
            unmet.TooltipText = problemList.ToString().TrimEnd();
            status = unmet;
        }
        else if (myNativeConflicts.Count > 0)
        {
            var conflict = MakeLabel("⛔ native");
            conflict.AddThemeColorOverride("font_color", new Color(0.95f, 0.3f, 0.25f, 1f));
            conflict.HorizontalAlignment = HorizontalAlignment.Center;
            conflict.CustomMinimumSize = new Vector2(60, 0);
            conflict.MouseFilter = Control.MouseFilterEnum.Pass;
            var details = new System.Text.StringBuilder();
            details.AppendLine("A mod replaces the body of a game function that another enabled mod (or peldelix) also hooks,");
            details.AppendLine("so that hook would never run. The game code cannot be built until one of them is disabled:");
            foreach (ModNativeConflict problem in myNativeConflicts)
                details.AppendLine($"  • {problem.Function}: {problem.First} replaces it over {problem.Second}");
            conflict.TooltipText = details.ToString().TrimEnd();
            status = conflict;
        }
        else if (tally != null && (tally.Lost > 0 || tally.OverriddenRecords > 0))
        {
            // The button text counts tally.Lost, even when the case was chosen because of
            // overridden records alone.
            int sum = tally.Lost;
            var btn = new Button { Text = $"⚠ {sum} lost" };
            Apply(btn);
            btn.AddThemeColorOverride("font_color", new Color(0.95f, 0.55f, 0.15f, 1f));
            btn.CustomMinimumSize = new Vector2(60, 22);
            var details = new System.Text.StringBuilder();
            details.AppendLine($"[Modding Warning] {sum} modification(s) overridden by higher-priority mods:");
            foreach (string item in tally.ConflictDetails)
                details.AppendLine($"  • {item}");
            if (tally.ConflictDetails.Count == 0)
                details.AppendLine($"  • Overridden by another active mod higher in load order.");
            details.AppendLine();
            details.Append("Click to view details of overridden modifications.");
            btn.TooltipText = details.ToString();
            var modCaptured = mod;
            var tallyCaptured = tally;
            // The captured mod and tally belong to this row, not to the loop variable.
            btn.Pressed += () => ShowConflictDetailsDialog(modCaptured, tallyCaptured);
            status = btn;
        }
        else if (tally != null && tally.Conflicts > 0)
        {
            var btn = new Button { Text = "✓ Priority" };
            Apply(btn);
            btn.AddThemeColorOverride("font_color", new Color(0.35f, 0.85f, 0.35f, 1f));
            btn.CustomMinimumSize = new Vector2(60, 22);
            var details = new System.Text.StringBuilder();
            details.AppendLine($"[Modding Priority] {tally.Conflicts} collision(s) resolved in favor of '{mod.Name}':");
            foreach (string item in tally.WonConflictDetails)
                details.AppendLine($"  • {item}");
            if (tally.WonConflictDetails.Count == 0)
                details.AppendLine($"  • Priority over colliding changes in lower-priority mods.");
            details.AppendLine();
            details.Append("Click to view details of prioritized modifications.");
            btn.TooltipText = details.ToString();
            var modCaptured = mod;
            var tallyCaptured = tally;
            btn.Pressed += () => ShowConflictDetailsDialog(modCaptured, tallyCaptured);
            status = btn;
        }
        else
        {
            // Dimmed, since an OK row needs no attention.
            var ok = MakeLabel("✓ OK");
            ok.AddThemeColorOverride("font_color", _style.TabDimmed);
            ok.TooltipText = "No record conflicts with other enabled mods.";
            ok.HorizontalAlignment = HorizontalAlignment.Center;
            ok.CustomMinimumSize = new Vector2(50, 0);
            status = ok;
        }
        grid.AddChild(status);
        var actionBox = new HBoxContainer();
        actionBox.AddThemeConstantOverride("separation", 4);
        actionBox.Alignment = BoxContainer.AlignmentMode.Center;
        var deleteBtn = new Button { Text = "🗑" };
        Apply(deleteBtn);
        deleteBtn.CustomMinimumSize = Hit(new Vector2(28, 22));
        deleteBtn.TooltipText = $"Delete '{mod.Name}{_selectedTitle.ModExtension}' package.";
        var targetMod = mod;
        // Deletes at once, with no confirmation dialog.
        deleteBtn.Pressed += () => OnDeleteMod(targetMod);
        actionBox.AddChild(deleteBtn);
        grid.AddChild(actionBox);
    }

    /// <summary>
    /// Asks once, for the mod's exact bytes, before its native code is allowed to run.
    /// </summary>
    private void AskNativeConsent(ModNativeSources native, Action onGranted)
    {
        var dialog = new ConfirmationDialog
        {
            Title = "This mod contains native code",
            DialogText = NativeModConsent.PromptText(native),
            OkButtonText = "Enable",
            CancelButtonText = "Cancel",
            DialogAutowrap = true,
            MinSize = new Vector2I(520, 0)
        };
        // Consent is recorded before onGranted runs, so the refresh it triggers already sees the
        // mod as allowed; cancel records nothing.
        dialog.Confirmed += () =>
        {
            NativeModConsent.Grant(native);
            onGranted();
        };
        // Any hide frees the dialog.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        DialogHost().AddChild(dialog);
        dialog.PopupCentered();
    }

    /// <summary>
    /// Builds the conflict dialog for one mod's tally and hands it to the launcher window, so it
    /// outlives a panel rebuild.
    /// </summary>
    private void ShowConflictDetailsDialog(ModInstall mod, ModTally tally)
    {
        ModConflictDialog dialog = new ModConflictDialog(mod, tally, _style, _font, _fontSize);
        DialogHost().AddChild(dialog);
    }

    private void UpdateEditorButton()
    {
        if (_editorButton == null) return;
        // While installing, the busy label wins over any readiness state.
        if (_editorBusy) { _editorButton.Text = "Installing Editor..."; _editorButton.Disabled = true; return; }
        EditorReadiness readiness = EditorWorkspace.Readiness(_selectedTitle, out string details);
        // Only NoGame and NoSdk disable the button; NoDotnet stays pressable so OnEditor can
        // show the details.
        _editorButton.Disabled = readiness == EditorReadiness.NoGame
            || readiness == EditorReadiness.NoSdk;
        // NoDotnet is labelled Open Editor so pressing it reaches OnEditor, which shows what is
        // missing.
        _editorButton.Text = readiness switch
        {
            EditorReadiness.Ready => "Open Editor",
            EditorReadiness.NoEditor => "Install Editor",
            EditorReadiness.NoDotnet => "Open Editor",
            _ => "Editor Unavailable"
        };
        // When not ready, the tooltip carries the details from the readiness check.
        _editorButton.TooltipText = readiness == EditorReadiness.Ready
            ? $"Opens {_selectedTitle.Name}'s install in Godot, with the mod tools loaded."
            : details;
    }

    /// <summary>
    /// Applies the configured font and size to any control, and gives buttons a pointing-hand
    /// cursor.
    /// </summary>
    private void Apply(Control control)
    {
        if (_font != null)
            control.AddThemeFontOverride("font", _font);
        control.AddThemeFontSizeOverride("font_size", _fontSize);
        if (control is Button)
            control.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
    }

    private Label MakeLabel(string text)
    {
        var label = new Label { Text = text };
        Apply(label);
        // Every label made here takes the style's text colour; callers may override it afterwards.
        label.AddThemeColorOverride("font_color", _style.Text);
        return label;
    }

    /// <summary>
    /// Cross-thread progress callback used by mod downloads.
    /// </summary>
    private sealed class DeferredProgress : IProgress<float>
    {
        /// <summary>
        /// The UI callback, always invoked on the main thread.
        /// </summary>
        private readonly Action<float> _report;

        /// <summary>
        /// Creates a progress adapter.
        /// </summary>
        /// <param name="report">
        /// UI callback.
        /// </param>
        public DeferredProgress(Action<float> report)
        {
            _report = report;
        }

        /// <summary>
        /// Re-dispatches progress onto Godot's main thread.
        /// </summary>
        /// <param name="value">
        /// 0-1 progress, or negative for indeterminate.
        /// </param>
        public void Report(float value)
        {
            // Each report queues its own deferred call with the value captured, so the callback
            // runs on the main thread rather than on the downloading thread.
            Callable.From(() => _report(value)).CallDeferred();
        }
    }

    /// <summary>
    /// Default size until Configure supplies one.
    /// </summary>
    private int _fontSize = 18;
    private SmartStyle _style = SmartStyle.FromTheme(
        new Color(0.02f, 0.1f, 0.2f, 1f),
        new Color(0.2f, 0.8f, 0.4f, 1f));
    /// <summary>
    /// Starts on the active title; SetTitle or the panel's own selector changes it.
    /// </summary>
    private Peldelix.Core.Engine_Title _selectedTitle = Peldelix.Core.Engine_Title.Active;
    /// <summary>
    /// Empty until RefreshState first runs.
    /// </summary>
    private string _modsRoot = string.Empty;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// _mods and _order are the shared state that every action edits and RefreshState reloads from
    /// disk.
    /// </summary>
    private List<ModInstall> _mods = new();
    private ModLoadOrder _order = new();
    /// <summary>
    /// Keyed by mod name without regard to case, holding only mods that have native sources.
    /// </summary>
    private readonly Dictionary<string, ModNativeSources> _native = new(StringComparer.OrdinalIgnoreCase);
    private List<ModNativeConflict> _nativeConflicts = new();
    private List<ModNativeChain> _nativeChains = new();
    private List<ModDependencyProblem> _dependencyProblems = new();
    /// <summary>
    /// Refilled by every RefreshState and read by AddRow to choose each row's status.
    /// </summary>
    private readonly Dictionary<string, ModTally> _tallies = new();
}
