/*
 * Builds and runs a Godot settings panel that edits the runtime setting values held by a
 * RuntimeSettingsModel. Build creates the fixed chrome once: search box, actions menu, tab bar,
 * search banner, scrollable list and status footer. Rebuild then clears the list and fills it
 * again for the active tab or the current search, and it runs again after most changes that can
 * alter other rows. Value editors write through Commit, which stores and saves the value, resyncs
 * the hero preset dropdowns, the look selector and the notes, and decides whether a full rebuild
 * is needed. Keybinding slots share one pending capture, which _Input completes and which most
 * other actions cancel first.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Launcher.Core;
using Commons = Peldelix.Launcher.Core.LauncherTokens;

namespace Peldelix.Launcher
{
    [Tool]
    public partial class SettingsPanel : VBoxContainer
    {
        /// <summary>
        /// Set by AddGraphicsPresetRow and read by ShowGraphicsPreset. Rebuild does not null it, so
        /// after a rebuild it can point at a control that is queued for freeing. For that reason
        /// every reader checks IsInstanceValid first.
        /// </summary>
        private OptionButton _graphicsPresetOption;
        private Label _graphicsPresetSummary;
        /// <summary>
        /// Holds the options behind the graphics-preset dropdown, in the same order as the dropdown
        /// items. The ItemSelected handler and ShowGraphicsPreset both turn a dropdown index into a
        /// value through this list, so the two must be filled together.
        /// </summary>
        private List<RuntimeCVarOption> _graphicsPresetOptions = new();

        /// <summary>
        /// Maps a setting name to the note label shown under its row. AddSettingNote fills it, and
        /// Commit uses it through RefreshSettingNote to update the text without a rebuild. Labels
        /// from earlier builds stay here until the same name is added again, which is why lookups
        /// check that the label is still valid.
        /// </summary>
        private readonly Dictionary<string, Label> _settingNotes = new();

        /// <summary>
        /// Base font size until Configure replaces it. Most secondary text is derived from it as
        /// _fontSize minus 1 to 4, with a floor of 10 to 13. With the default of 18, notes come out
        /// at max(11, 15) = 15.
        /// </summary>
        private int _fontSize = 18;

        /// <summary>
        /// Owns the setting values, the search filter, the active tab, the developer-tab flag and
        /// the status message. The panel reads and writes Values directly and calls Save itself
        /// after each direct edit.
        /// </summary>
        private readonly RuntimeSettingsModel _model = new();
        private Font? _font;
        /// <summary>
        /// Default colors used until Configure installs the launcher's style. Labels, cards and
        /// disabled text read from it whenever they are built.
        /// </summary>
        private SmartStyle _style = SmartStyle.FromTheme(new Color(0.02f, 0.10f, 0.20f, 1.0f),
                                                         new Color(0.20f, 0.80f, 0.40f, 1.0f));
        /// <summary>
        /// Created in BuildTopChrome. Code that can run after the panel is torn down goes through
        /// UpdateStatusText, which checks that this label is still valid.
        /// </summary>
        private Label? _statusLabel;
        private LineEdit? _filterEdit;
        private MenuButton? _actionsMenu;
        private HBoxContainer? _tabBar;
        private PanelContainer? _searchBanner;
        private Label? _searchBannerLabel;
        private OptionButton? _lookOption;
        private OptionButton? _desktopPresetOption;
        private Label? _desktopPresetSummary;
        private VBoxContainer? _list;
        private ScrollContainer? _scroll;
        /// <summary>
        /// Guards Build so the top chrome is created only once. Configure clears it after
        /// queue-freeing all children, which lets Build run again with the new font and style.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Raised while RefreshLook or RefreshDesktopPresetHero set Selected. If the hero
        /// ItemSelected handlers fire during that update, they return at once instead of applying a
        /// preset.
        /// </summary>
        private bool _syncingHero;
        // Tabs whose Advanced Tuning accordion the player expanded this session.
        private readonly HashSet<SettingsTab> _expandedAdvancedTabs = new();

        private const int BaseNameColumnWidth = 145;
        private const int BaseDefaultColumnWidth = 75;
        private const int BaseEditorColumnWidth = 80;

        /// <summary>
        /// Popup item IDs for the actions menu. RefreshActionsMenu and OnActionMenuPressed use the
        /// same numbers as literals, so any renumbering must change all three places together.
        /// </summary>
        private const int ActionReload = 1;
        private const int ActionResetTab = 2;
        private const int ActionResetAll = 3;
        private const int ActionToggleDev = 4;
        private const int ActionCopyPath = 5;

        /// <summary>
        /// The "Copy config file paths" action is offered only on layouts that do not offer
        /// GraphicsPresets.
        /// </summary>
        private static bool ShowsConfigPath => !GraphicsPresets.Offered;

        /// <summary>
        /// Builds the graphics-preset row: a label plus a dropdown, with a wrapping summary label
        /// below. Picking a preset that has a warning, when it differs from the current preset,
        /// opens a confirmation first; any other pick applies at once. ShowGraphicsPreset runs at
        /// the end to select the current preset and fill the summary.
        /// </summary>
        private void AddGraphicsPresetRow(GridContainer grid, RuntimeCVarDefinition definition)
        {
            // Callers pass a three-column grid. Forcing one column makes the row and the summary
            // label below it stack vertically instead of sitting side by side.
            grid.Columns = 1;

            var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", 8);
            grid.AddChild(row);

            var nameLabel = MakeLabel(DesktopSettingMetadata.Label(definition));
            nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            nameLabel.TooltipText = RuntimeSettingsModel.FormatDescription(definition);
            row.AddChild(nameLabel);

            // Kept in the field because the ItemSelected lambda and ShowGraphicsPreset both map
            // dropdown positions back to values through it.
            _graphicsPresetOptions = RuntimeSettingsModel.OptionsFor(definition, _model.Values);
            // The width is max(Px(140), ControlColumnWidth - 10). At a scale where Px returns its
            // input, that is max(140, 186) = 186, so the dropdown lines up just inside the shared
            // editor column.
            var dropdown = new OptionButton
            {
                FitToLongestItem = false,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                CustomMinimumSize = new Vector2(
                    Mathf.Max(LauncherScale.Px(140), ControlColumnWidth - 10), 0)
            };
            StyleDropdown(dropdown);
            foreach (var option in _graphicsPresetOptions)
            {
                dropdown.AddItem(option.Label);
            }

            dropdown.ItemSelected += (long index) =>
            {
                var value = _graphicsPresetOptions[(int)index].Value;
                if (value == "custom")
                {
                    return; // use the Advanced Tuning accordion instead
                }

                var warning = GraphicsPresets.PickWarning(value);
                // The warning is shown only when switching away from the current preset.
                // Re-picking the preset that is already active skips the dialog and reapplies it
                // directly.
                if (warning != null && value != _model.CurrentGraphicsPreset())
                {
                    ConfirmGraphicsPreset(value, warning);
                }
                else
                {
                    ApplyGraphicsPreset(value);
                }
            };

            row.AddChild(dropdown);
            _graphicsPresetOption = dropdown;

            var summary = MakeLabel(string.Empty);
            summary.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            summary.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            summary.AddThemeFontSizeOverride("font_size", Mathf.Max(11, _fontSize - 3));
            summary.AddThemeColorOverride("font_color", LauncherTokens.SepiaInk);
            grid.AddChild(summary);
            _graphicsPresetSummary = summary;

            ShowGraphicsPreset();
        }

        /// <summary>
        /// Lets the model rewrite every value the preset controls, then rebuilds all rows so each
        /// editor shows the new values. This writes the model's message to the footer as is, with
        /// none of the fallback text that UpdateStatusText adds for an empty message.
        /// </summary>
        private void ApplyGraphicsPreset(string preset)
        {
            _model.ApplyGraphicsPreset(preset);
            _statusLabel.Text = _model.StatusMessage;
            Rebuild();
        }

        /// <summary>
        /// Asks before applying a preset that carries a warning. By this point the dropdown already
        /// shows the new choice, so Cancel calls ShowGraphicsPreset to put it back on the model's
        /// current preset. Confirm and Cancel both hide the dialog, and the VisibilityChanged
        /// handler then frees it, so each dialog lives for one decision.
        /// </summary>
        private void ConfirmGraphicsPreset(string preset, string warning)
        {
            var dialog = new ConfirmationDialog
            {
                Title = "WARNING",
                DialogText = warning,
                OkButtonText = "Use anyway",
                CancelButtonText = "Cancel",
                DialogAutowrap = true,
                MinSize = new Vector2I(LauncherScale.Px(560), 0)
            };
            dialog.GetLabel().AddThemeFontSizeOverride("font_size", LauncherScale.Px(22));
            dialog.GetLabel().AddThemeColorOverride("font_color", new Color(1f, 0.55f, 0.50f, 1f));
            dialog.Confirmed += () => ApplyGraphicsPreset(preset);
            dialog.Canceled += ShowGraphicsPreset;
            dialog.VisibilityChanged += () =>
            {
                if (!dialog.Visible)
                {
                    dialog.QueueFree();
                }
            };
            // Picks the dialog's parent: a node named "Launcher" directly under the scene root if
            // there is one, otherwise this panel's window, and as a last resort the panel itself.
            var modalRoot = GetTree()?.Root.GetNodeOrNull("Launcher") ?? (Node)GetWindow() ?? this;
            modalRoot.AddChild(dialog);
            dialog.PopupCentered();
        }

        /// <summary>
        /// Syncs the graphics-preset dropdown and summary to the model. The "custom" item can be
        /// picked only while the current preset really is custom. If the current preset is not in
        /// the option list at all, the selection is left as it was. Both controls are checked for
        /// validity because they can outlive a rebuild.
        /// </summary>
        private void ShowGraphicsPreset()
        {
            var option = _graphicsPresetOption;
            if (option == null || !GodotObject.IsInstanceValid(option))
            {
                return;
            }

            var current = _model.CurrentGraphicsPreset();
            var currentIndex = _graphicsPresetOptions.FindIndex(o => o.Value == current);
            var customIndex = _graphicsPresetOptions.FindIndex(o => o.Value == "custom");
            if (customIndex >= 0)
            {
                option.SetItemDisabled(customIndex, current != "custom");
            }
            if (currentIndex >= 0)
            {
                option.Selected = currentIndex;
            }

            var summary = _graphicsPresetSummary;
            if (summary != null && GodotObject.IsInstanceValid(summary))
            {
                summary.Text = AndroidSettingsLayout.Summary(current);
            }
        }

        /// <summary>
        /// The model reports whether the changed setting moved the derived graphics preset, for
        /// example to or from custom. The dropdown is redrawn only in that case, which keeps a
        /// slider drag from resyncing the preset on every step.
        /// </summary>
        private void RefreshGraphicsPreset(string changedSetting)
        {
            if (!_model.RefreshGraphicsPreset(changedSetting))
            {
                return;
            }

            ShowGraphicsPreset();
        }

        /// <summary>
        /// Adds a wrapping note under a setting row only when AndroidSettingNotes has text for this
        /// setting at its current value. The label is registered by name so that Commit can later
        /// rewrite it through RefreshSettingNote.
        /// </summary>
        private void AddSettingNote(VBoxContainer parent, RuntimeCVarDefinition definition, string current)
        {
            var note = AndroidSettingNotes.For(definition.Name, current);
            if (note == null)
            {
                return;
            }

            var label = MakeLabel(note);
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            label.AddThemeFontSizeOverride("font_size", Mathf.Max(11, _fontSize - 3));
            label.AddThemeColorOverride("font_color", LauncherTokens.SepiaInk);
            parent.AddChild(label);
            _settingNotes[definition.Name] = label;
        }

        /// <summary>
        /// Updates the note of a row that received one at build time. Rows that had no note when
        /// they were built get none here; a note that first appears after a change shows up only on
        /// the next Rebuild.
        /// </summary>
        private void RefreshSettingNote(string name, string value)
        {
            if (!_settingNotes.TryGetValue(name, out var label) || !GodotObject.IsInstanceValid(label))
            {
                return;
            }

            var note = AndroidSettingNotes.For(name, value);
            if (note != null)
            {
                label.Text = note;
            }
        }

        /// <summary>
        /// Fixed width for every value editor (slider+readout, HDR switch,
        /// resolution/display fields) so they stack and line up.
        /// </summary>
        internal static int ControlColumnWidth => LauncherScale.Px(196);

        /// <summary>
        /// Width of the numeric readout beside a bounded slider. The spin box used for ranges that
        /// allow larger values takes this width plus Px(26).
        /// </summary>
        private static int SliderReadoutWidth => LauncherScale.Px(62);

        /// <summary>
        /// Install the title's font/colors and rebuild the panel, so the embedded
        /// settings match the Launcher's look. This is purely UI presentation
        /// and does not change any engine or renderer behaviour.
        /// </summary>
        public void Configure(Font font, int fontSize, SmartStyle style)
        {
            // Stores the new presentation, then drops any key capture before children are freed,
            // so the capture does not refer to a button that is going away.
            _font = font;
            _fontSize = fontSize;
            _style = style;
            CancelKeyCapture();

            // QueueFree is deferred, so the old controls stay in the tree until the end of the
            // frame while Build adds the new ones. Clearing _built is what lets Build run again.
            if (_built)
            {
                // Re-create the controls with the new font/style.
                foreach (var child in GetChildren())
                {
                    child.QueueFree();
                }

                _built = false;
            }

            Build();
        }

        /// <summary>Persist any pending changes (called when the launcher closes).</summary>
        public void SaveIfDirty() => _model.Save();

        /// <summary>Called when the launcher's title changes so draft edits do not cross games.</summary>
        public void ReloadForTitle()
        {
            // Before Build the model has not been initialized, so there is nothing to reload.
            if (!_built)
            {
                return;
            }

            CancelKeyCapture();
            _model.Reload();
        }

        /// <summary>
        /// Creates the panel once. Input processing is turned on so that _Input can listen for
        /// keybinding captures. The model is initialized before ActiveTab is read, and a saved
        /// Developer tab is swapped for Display when developer settings are hidden. BuildTopChrome
        /// must run before Rebuild, because Rebuild fills _list and _tabBar, which only
        /// BuildTopChrome creates.
        /// </summary>
        private void Build()
        {
            if (_built)
            {
                return;
            }

            _built = true;
            SetProcessInput(true);
            AddThemeConstantOverride("separation", 8);

            _model.Initialize();
            if (_model.ActiveTab == SettingsTab.Developer && !_model.ShowDeveloperSettings)
            {
                _model.ActiveTab = SettingsTab.Display;
            }

            BuildTopChrome();
            Rebuild();
        }

        /// <summary>Apply the launcher's shared font + size + theme colors to a control.</summary>
        private void Apply(Control control)
        {
            if (_font != null)
            {
                control.AddThemeFontOverride("font", _font);
            }

            control.AddThemeFontSizeOverride("font_size", _fontSize);

            // These control types get the pointing-hand cursor to show that they can be clicked or
            // dragged.
            if (control is Button || control is LineEdit || control is SpinBox || control is HSlider)
            {
                control.MouseDefaultCursorShape = CursorShape.PointingHand;
            }

            // Turns off mouse-wheel changes on sliders. Wheel scrolling over a row then moves the
            // settings list instead of quietly changing a value.
            if (control is Slider slider)
            {
                slider.Scrollable = false;
            }
        }

        /// <summary>
        /// Applies the shared font and the style's text color. Callers often set their own
        /// font_color afterwards, and that later override wins.
        /// </summary>
        private Label MakeLabel(string text)
        {
            var label = new Label { Text = text };
            Apply(label);
            label.AddThemeColorOverride("font_color", _style.Text);
            return label;
        }

        /// <summary>
        /// Builds the fixed chrome once. The order of the AddChild calls sets the vertical order:
        /// toolbar, tab bar, search banner, scrolling card, status footer. Rebuild refills only the
        /// list inside the card and toggles the tab bar and banner.
        /// </summary>
        private void BuildTopChrome()
        {
            var toolbar = new HBoxContainer();
            toolbar.AddThemeConstantOverride("separation", 8);
            AddChild(toolbar);

            _filterEdit = new LineEdit
            {
                PlaceholderText = "Search all settings...",
                ClearButtonEnabled = true,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            Apply(_filterEdit);
            StyleSearchBox(_filterEdit);
            // Restores the filter saved in the model, so a panel rebuilt by Configure keeps the
            // previous search. Each later keystroke drops any capture, stores the text and
            // rebuilds the list.
            _filterEdit.Text = _model.Filter;
            _filterEdit.TextChanged += (string text) =>
            {
                CancelKeyCapture();
                _model.Filter = text;
                Rebuild();
            };
            toolbar.AddChild(_filterEdit);

            _actionsMenu = new MenuButton
            {
                Text = "Actions \u25be",
                Flat = false
            };
            StyleSecondaryButton(_actionsMenu);
            PopupMenu popup = _actionsMenu.GetPopup();
            StylePopupMenu(popup);
            popup.IdPressed += OnActionMenuPressed;
            toolbar.AddChild(_actionsMenu);
            RefreshActionsMenu();

            // Horizontal tab bar
            _tabBar = new HBoxContainer();
            _tabBar.AddThemeConstantOverride("separation", 4);
            AddChild(_tabBar);

            // Search banner (visible only when a search query is active)
            _searchBanner = new PanelContainer { Visible = false };
            // Gold-tinted panel that marks search mode. It starts hidden, and Rebuild shows it
            // only while the trimmed filter is non-empty.
            var searchStyle = new StyleBoxFlat
            {
                BgColor = new Color(Commons.Gold, 0.14f),
                BorderColor = new Color(Commons.Gold, 0.45f),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 8, ContentMarginRight = 8,
                ContentMarginTop = 4, ContentMarginBottom = 4
            };
            searchStyle.SetBorderWidthAll(1);
            _searchBanner.AddThemeStyleboxOverride("panel", searchStyle);
            var bannerRow = new HBoxContainer();
            bannerRow.AddThemeConstantOverride("separation", 8);
            _searchBanner.AddChild(bannerRow);

            _searchBannerLabel = MakeLabel(string.Empty);
            _searchBannerLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _searchBannerLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 2));
            _searchBannerLabel.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
            _searchBannerLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            bannerRow.AddChild(_searchBannerLabel);

            var clearButton = new Button { Text = "Clear" };
            StyleCompactButton(clearButton);
            // Sets both the search box and the model's filter, then rebuilds, which hides the
            // banner and brings the tab bar back.
            clearButton.Pressed += () =>
            {
                _filterEdit.Text = string.Empty;
                _model.Filter = string.Empty;
                Rebuild();
            };
            bannerRow.AddChild(clearButton);
            AddChild(_searchBanner);

            // Card with scrollable content area
            var card = new PanelContainer
            {
                SizeFlagsVertical = SizeFlags.ExpandFill,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            // The card background and border come from _style, so they follow Configure, while the
            // banner and the hero card use fixed launcher tokens.
            var cardStyle = new StyleBoxFlat
            {
                BgColor = _style.ChildBg,
                BorderColor = _style.Border,
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 10, ContentMarginRight = 10,
                ContentMarginTop = 8, ContentMarginBottom = 8
            };
            cardStyle.SetBorderWidthAll(1);
            card.AddThemeStyleboxOverride("panel", cardStyle);
            AddChild(card);

            // Horizontal scrolling is off, so rows must fit the card width, and long labels are
            // trimmed with an ellipsis instead of scrolling sideways.
            _scroll = new ScrollContainer
            {
                SizeFlagsVertical = SizeFlags.ExpandFill,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
            };
            card.AddChild(_scroll);

            var contentMargin = new MarginContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill
            };
            contentMargin.AddThemeConstantOverride("margin_left", LauncherScale.Px(2));
            contentMargin.AddThemeConstantOverride("margin_top", LauncherScale.Px(2));
            contentMargin.AddThemeConstantOverride("margin_right", LauncherScale.Px(14));
            contentMargin.AddThemeConstantOverride("margin_bottom", LauncherScale.Px(4));
            _scroll.AddChild(contentMargin);

            _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _list.AddThemeConstantOverride("separation", 8);
            contentMargin.AddChild(_list);

            // Status footer
            _statusLabel = MakeLabel("Changes save automatically; some graphics options apply next launch.");
            _statusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _statusLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(11, _fontSize - 3));
            _statusLabel.AddThemeColorOverride("font_color", LauncherTokens.SepiaInk);
            AddChild(_statusLabel);
        }

        /// <summary>
        /// Rebuilt on every Rebuild, because the reset item names the active tab and the developer
        /// check mark follows the model.
        /// </summary>
        private void RefreshActionsMenu()
        {
            var popup = _actionsMenu.GetPopup();
            popup.Clear();
            popup.AddItem("Reload from disk", 1);
            popup.AddItem("Reset " + DesktopSettingMetadata.TabFullName(_model.ActiveTab) + " tab", 2);
            popup.AddItem("Reset all settings to defaults", 3);
            popup.AddSeparator();
            popup.AddCheckItem("Show Debug & Profiling Tab", 4);
            // Separators and earlier items shift positions, so the item's ID is turned into its
            // current index before setting the check mark.
            int itemIdx = popup.GetItemIndex(4);
            if (itemIdx >= 0) popup.SetItemChecked(itemIdx, _model.ShowDeveloperSettings);

            if (ShowsConfigPath)
            {
                popup.AddSeparator();
                popup.AddItem("Copy config file paths", 5);
            }
        }

        /// <summary>
        /// Handles an actions-menu choice by its ID; any capture is dropped first. Reload copies
        /// the model's filter back into the search box, because the reload can replace it. Turning
        /// developer settings off while on the Developer tab moves to Display before rebuilding.
        /// Copying paths changes no settings, so it is the only branch that does not rebuild.
        /// </summary>
        private void OnActionMenuPressed(long id)
        {
            CancelKeyCapture();
            switch ((int)id)
            {
                case 1:
                    _model.Reload();
                    _filterEdit.Text = _model.Filter;
                    UpdateStatusText(_model.StatusMessage.Length > 0
                        ? _model.StatusMessage
                        : "Reloaded settings from disk.");
                    Rebuild();
                    break;
                case 2:
                    _model.ResetTabToDefaults(_model.ActiveTab);
                    UpdateStatusText("Reset " + DesktopSettingMetadata.TabFullName(_model.ActiveTab) + " settings to defaults.");
                    Rebuild();
                    break;
                case 3:
                    _model.ResetAllToDefaults();
                    UpdateStatusText("Reset all settings to defaults.");
                    Rebuild();
                    break;
                case 4:
                    _model.ShowDeveloperSettings = !_model.ShowDeveloperSettings;
                    if (!_model.ShowDeveloperSettings && _model.ActiveTab == SettingsTab.Developer)
                    {
                        _model.ActiveTab = SettingsTab.Display;
                    }
                    Rebuild();
                    break;
                case 5:
                    // Copies the primary config path, with the secondary path on a new line when
                    // the model has one.
                    DisplayServer.ClipboardSet(string.IsNullOrEmpty(_model.SecondaryConfigPath)
                        ? _model.ConfigPath
                        : _model.ConfigPath + "\n" + _model.SecondaryConfigPath);
                    UpdateStatusText($"Copied config paths: {_model.ConfigPath} & {_model.SecondaryConfigPath}");
                    break;
            }
        }

        /// <summary>
        /// Returns null when the setting has no owner title, so the row gets no badge. Otherwise
        /// the owner folder is matched exactly against each known title's Folder to find a display
        /// name. If no title matches, the raw owner string is shown.
        /// </summary>
        private Control? MakeOwnerTitleBadge(string ownerTitle)
        {
            if (string.IsNullOrEmpty(ownerTitle))
            {
                return null;
            }

            string name = ownerTitle;
            foreach (Engine_Title title in Engine_Title.All)
            {
                if (string.Equals(title.Folder, ownerTitle, StringComparison.Ordinal))
                {
                    name = title.Name;
                    break;
                }
            }

            var badgePanel = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
            // The tooltip picks one of two config file names depending on whether the owner is the
            // one special-cased title.
            badgePanel.TooltipText = $"Applies specifically to {name} ({(ownerTitle == "Fable3" ? "refiii.toml" : "peldelix.toml")}).";
            var badgeStyle = new StyleBoxFlat
            {
                BgColor = new Color(Commons.Gold, 0.14f),
                BorderColor = new Color(Commons.Gold, 0.45f),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 6, ContentMarginRight = 6,
                ContentMarginTop = 1, ContentMarginBottom = 1
            };
            badgeStyle.SetBorderWidthAll(1);
            badgePanel.AddThemeStyleboxOverride("panel", badgeStyle);

            var badgeLabel = MakeLabel(name);
            badgeLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(10, _fontSize - 4));
            badgeLabel.AddThemeColorOverride("font_color", LauncherTokens.SepiaInk);
            badgePanel.AddChild(badgeLabel);
            return badgePanel;
        }

        /// <summary>
        /// An empty or null message brings back the default footer text. The validity check lets
        /// late callbacks, such as those from dialogs, run after the footer is gone.
        /// </summary>
        private void UpdateStatusText(string message)
        {
            if (_statusLabel == null || !GodotObject.IsInstanceValid(_statusLabel))
            {
                return;
            }

            _statusLabel.Text = !string.IsNullOrEmpty(message)
                ? message
                : "Changes save automatically; some graphics options apply next launch.";
        }

        /// <summary>
        /// Recreates the tab buttons in enum order. The Developer tab is skipped unless developer
        /// settings are shown, and so is any tab the Android layout hides. If the active tab itself
        /// is hidden, it falls back to Display first, so a selected button always exists.
        /// </summary>
        private void RebuildTabButtons()
        {
            foreach (var child in _tabBar.GetChildren())
            {
                child.QueueFree();
            }

            if (AndroidSettingsLayout.HidesTab(_model.ActiveTab))
            {
                _model.ActiveTab = SettingsTab.Display;
            }

            var active = _model.ActiveTab;
            var tabs = (SettingsTab[])Enum.GetValues(typeof(SettingsTab));
            foreach (var tab in tabs)
            {
                if (tab == SettingsTab.Developer && !_model.ShowDeveloperSettings)
                {
                    continue;
                }

                if (AndroidSettingsLayout.HidesTab(tab))
                {
                    continue;
                }

                var selected = tab == active;
                var button = new Button
                {
                    // Compact short label; full name shown in tooltip. ExpandFill so the
                    // tabs share the toolbar width without needing a horizontal scroll.
                    Text = DesktopSettingMetadata.TabTitle(tab),
                    TooltipText = DesktopSettingMetadata.TabFullName(tab),
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    ClipText = true
                };
                Apply(button);
                button.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 2));
                StyleTabButton(button, selected);
                // Copied into a local so that each button's lambda holds its own tab.
                var captured = tab;
                button.Pressed += () =>
                {
                    // Clicking the tab that is already active does nothing, which keeps the scroll
                    // position.
                    if (_model.ActiveTab == captured)
                    {
                        return;
                    }

                    CancelKeyCapture();
                    _model.ActiveTab = captured;
                    // A new tab starts scrolled to the top.
                    _scroll.ScrollVertical = 0;
                    Rebuild();
                };
                _tabBar.AddChild(button);
            }
        }

        /// <summary>
        /// Clears and refills the list for the current state. The capture is dropped first because
        /// its button is about to be freed. The hero dropdown references are cleared so that
        /// refreshes run during the rebuild skip them until new ones exist. In search mode only the
        /// results are drawn. Otherwise the tab buttons come first, then the hero card on Display
        /// and Graphics, and then either the keybinding layout or the basic section cards followed
        /// by the Advanced accordion.
        /// </summary>
        private void Rebuild()
        {
            CancelKeyCapture();
            RefreshActionsMenu();

            if (!string.IsNullOrEmpty(_model.StatusMessage))
            {
                UpdateStatusText(_model.StatusMessage);
            }

            foreach (var child in _list.GetChildren())
            {
                child.QueueFree();
            }
            _lookOption = null;
            _desktopPresetOption = null;
            _desktopPresetSummary = null;

            // A filter of only spaces counts as no search. For example, "  " trims to an empty
            // string, so the tab view stays up. AddModernSettingRow uses the same whitespace test
            // to decide on indented child labels.
            var trimmedFilter = (_model.Filter ?? string.Empty).Trim();
            bool searching = trimmedFilter.Length > 0;
            _tabBar.Visible = !searching;
            _searchBanner.Visible = searching;

            if (searching)
            {
                BuildSearchResults(trimmedFilter);
                return;
            }

            RebuildTabButtons();

            var tab = _model.ActiveTab;
            if (tab == SettingsTab.Display || tab == SettingsTab.Graphics)
            {
                BuildHeroPresetCard();
            }

            if (tab == SettingsTab.Keybindings)
            {
                BuildKeybindingsTab();
                return;
            }

            var (basicSections, advancedSections) = _model.BuildTabSections(tab);

            bool windowModeInjected = false;
            foreach (var (sectionName, definitions) in basicSections)
            {
                var card = BuildSectionCard(sectionName);
                // The window-mode row is not a stored setting. It is placed at the top of the
                // Display tab's "Window & Monitor" section, only where desktop presets are
                // offered, and the flag keeps it to one copy.
                if (tab == SettingsTab.Display && sectionName == "Window & Monitor" && DesktopGraphicsPresets.Offered && !windowModeInjected)
                {
                    AddWindowModeRow(card);
                    windowModeInjected = true;
                }

                foreach (var definition in definitions)
                {
                    AddModernSettingRow(card, definition);
                }

                _list.AddChild(card);
            }

            if (advancedSections.Count > 0)
            {
                BuildAdvancedAccordion(tab, advancedSections);
            }
        }

        /// <summary>
        /// Searches every tab, including Developer only when it is shown, and draws one card per
        /// tab and section, titled "Tab › Section". The banner counts every match, so one match
        /// reads "1 setting matches" and three read "3 settings match". With no matches the list
        /// shows only example search terms.
        /// </summary>
        private void BuildSearchResults(string query)
        {
            var results = _model.SearchAll(query, _model.ShowDeveloperSettings);
            int total = results.Sum(r => r.items.Count);
            _searchBannerLabel.Text = total > 0
                ? $"{total} {(total == 1 ? "setting matches" : "settings match")} \"{query}\""
                : $"No settings match \"{query}\"";

            if (total == 0)
            {
                var empty = MakeLabel("Try searching for \"FSR\", \"shadows\", \"FPS\", \"HDR\", \"coop\", or an action name.");
                empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                empty.AddThemeColorOverride("font_color", _style.TextDisabled);
                _list.AddChild(empty);
                return;
            }

            foreach (var (tab, sectionName, definitions) in results)
            {
                var card = BuildSectionCard(DesktopSettingMetadata.TabFullName(tab) + " › " + sectionName);

                foreach (var definition in definitions)
                {
                    // On the keybinding tab, only definitions named with the "key_" prefix get
                    // two-slot rows here; other entries from that tab fall through to the generic
                    // setting row.
                    if (tab == SettingsTab.Keybindings && definition.Name.StartsWith("key_", StringComparison.Ordinal))
                    {
                        AddKeybindingRowForDefinition(card, definition);
                    }
                    else
                    {
                        AddModernSettingRow(card, definition);
                    }
                }

                _list.AddChild(card);
            }
        }

        /// <summary>
        /// Builds the preset card at the top of the Display and Graphics tabs. It adds nothing when
        /// none of its three features is offered. The look selector is independent of the other
        /// two, but the desktop performance preset and the graphics-preset row never appear
        /// together; the desktop preset wins.
        /// </summary>
        private void BuildHeroPresetCard()
        {
            bool showLook = AndroidLauncherSettings.ShowsLook;
            bool showDesktop = DesktopGraphicsPresets.Offered;
            bool showDesktopGraphicsPreset = GraphicsPresets.Offered;

            if (!showLook && !showDesktop && !showDesktopGraphicsPreset)
            {
                return;
            }

            PanelContainer heroCard = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var heroStyle = new StyleBoxFlat
            {
                BgColor = LauncherTokens.ParchmentLit,
                BorderColor = LauncherTokens.Gold,
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 10, ContentMarginRight = 10,
                ContentMarginTop = 8, ContentMarginBottom = 8
            };
            heroStyle.SetBorderWidthAll(1);
            heroCard.AddThemeStyleboxOverride("panel", heroStyle);

            VBoxContainer heroVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            heroVBox.AddThemeConstantOverride("separation", 6);
            heroCard.AddChild(heroVBox);

            int dropdownWidth = Mathf.Max(LauncherScale.Px(140), ControlColumnWidth - 10);

            if (showLook)
            {
                HBoxContainer lookRow = new HBoxContainer();
                lookRow.AddThemeConstantOverride("separation", 8);
                heroVBox.AddChild(lookRow);

                Label lookLabel = MakeLabel("Visual Look");
                lookLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                lookLabel.VerticalAlignment = VerticalAlignment.Center;
                lookLabel.TooltipText =
                    "Modern (Fable) uses remastered PBR lighting & materials with Fable 2's stylized tonemapper.\n" +
                    "Modern (Filmic) uses remastered PBR lighting & materials with an ACES filmic curve.\n" +
                    "Classic (Original) restores the original 2008 lighting, shaders, and un-modernized materials.";
                lookRow.AddChild(lookLabel);

                _lookOption = new OptionButton
                {
                    FitToLongestItem = false,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                    CustomMinimumSize = new Vector2(dropdownWidth, 0)
                };
                StyleDropdown(_lookOption);
                _lookOption.AddItem("Modern (Fable)");
                _lookOption.AddItem("Modern (Filmic)");
                _lookOption.AddItem("Classic (Original)");
                _lookOption.AddItem("Custom");
                _lookOption.ItemSelected += (long index) =>
                {
                    if (_syncingHero)
                    {
                        return;
                    }

                    // Maps dropdown positions to look values. Index 3, Custom, maps to null and is
                    // ignored, so Custom is only ever shown as a state and never applied.
                    var look = index switch
                    {
                        0 => "modern_fable",
                        1 => "modern_filmic",
                        2 => "classic",
                        _ => null
                    };

                    if (look == null)
                    {
                        return;
                    }

                    _model.ApplyLook(look);
                    UpdateStatusText(_model.StatusMessage);
                    Rebuild();
                };
                lookRow.AddChild(_lookOption);

                // Selects the item for the model's current look, with _syncingHero raised while it
                // does so.
                RefreshLook();
            }

            if (showDesktop)
            {
                HBoxContainer desktopRow = new HBoxContainer();
                desktopRow.AddThemeConstantOverride("separation", 8);
                heroVBox.AddChild(desktopRow);

                Label desktopLabel = MakeLabel("Performance Preset");
                desktopLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                desktopLabel.VerticalAlignment = VerticalAlignment.Center;
                desktopLabel.TooltipText =
                    "Adjusts resolution scaling, GI, sun & lamp shadows, volumetric fog, and LOD distances together.\n" +
                    "Does NOT alter your Visual Look or HD Enhanced Textures.";
                desktopRow.AddChild(desktopLabel);

                _desktopPresetOption = new OptionButton
                {
                    FitToLongestItem = false,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                    CustomMinimumSize = new Vector2(dropdownWidth, 0)
                };
                StyleDropdown(_desktopPresetOption);
                _desktopPresetOption.AddItem("Low (iGPU)");
                _desktopPresetOption.AddItem("Balanced");
                _desktopPresetOption.AddItem("High");
                _desktopPresetOption.AddItem("Ultra");
                _desktopPresetOption.AddItem("Custom");
                _desktopPresetOption.ItemSelected += (long index) =>
                {
                    if (_syncingHero)
                    {
                        return;
                    }

                    // The four named presets match dropdown positions 0 to 3. Position 4, Custom,
                    // maps to null, and picking it does nothing.
                    var presetName = index switch
                    {
                        0 => "low",
                        1 => "balanced",
                        2 => "high",
                        3 => "ultra",
                        _ => null
                    };

                    if (presetName == null)
                    {
                        return;
                    }

                    _model.ApplyDesktopPreset(presetName);
                    UpdateStatusText($"Applied {DesktopGraphicsPresets.Label(presetName)} performance preset.");
                    Rebuild();
                };
                desktopRow.AddChild(_desktopPresetOption);

                _desktopPresetSummary = MakeLabel(string.Empty);
                _desktopPresetSummary.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                _desktopPresetSummary.AddThemeFontSizeOverride("font_size", Mathf.Max(11, _fontSize - 3));
                _desktopPresetSummary.AddThemeColorOverride("font_color", LauncherTokens.SepiaInk);
                heroVBox.AddChild(_desktopPresetSummary);

                RefreshDesktopPresetHero();
            }
            else if (showDesktopGraphicsPreset)
            {
                // Finds the graphics_preset definition in the active setting set. If it is absent
                // the card keeps only the look row. The three-column grid is reduced to one column
                // inside AddGraphicsPresetRow.
                var definition = RuntimeCVarSet.Active.FirstOrDefault(d => d.Name == "graphics_preset");
                if (definition != null)
                {
                    var grid = new GridContainer
                    {
                        Columns = 3,
                        SizeFlagsHorizontal = SizeFlags.ExpandFill
                    };
                    grid.AddThemeConstantOverride("h_separation", 8);
                    heroVBox.AddChild(grid);
                    AddGraphicsPresetRow(grid, definition);
                }
            }

            _list.AddChild(heroCard);
        }

        /// <summary>
        /// Points the look dropdown at the model's current look. The value "modern" shares position
        /// 0 with "modern_fable". Any other value that is not listed selects position 3, and that
        /// Custom item is enabled only when the value is exactly "custom", so an unlisted value
        /// shows a disabled Custom.
        /// </summary>
        private void RefreshLook()
        {
            if (_lookOption == null || !GodotObject.IsInstanceValid(_lookOption))
            {
                return;
            }

            _syncingHero = true;
            string currentLook = _model.CurrentLook();
            int index = currentLook switch
            {
                "modern" or "modern_fable" => 0,
                "modern_filmic" => 1,
                "classic" => 2,
                _ => 3
            };

            _lookOption.SetItemDisabled(3, currentLook != "custom");
            _lookOption.Selected = index;
            _syncingHero = false;
        }

        /// <summary>
        /// Same sync for the performance preset: unknown values fall to position 4, which is
        /// enabled only for "custom". The summary label is refreshed in the same pass. Commit calls
        /// this whenever the model says an edit moved the preset.
        /// </summary>
        private void RefreshDesktopPresetHero()
        {
            if (_desktopPresetOption == null || !GodotObject.IsInstanceValid(_desktopPresetOption))
            {
                return;
            }

            _syncingHero = true;
            string current = _model.CurrentDesktopPreset();
            int index = current switch
            {
                "low" => 0,
                "balanced" => 1,
                "high" => 2,
                "ultra" => 3,
                _ => 4
            };

            _desktopPresetOption.SetItemDisabled(4, current != "custom");
            _desktopPresetOption.Selected = index;
            if (_desktopPresetSummary != null && GodotObject.IsInstanceValid(_desktopPresetSummary))
            {
                _desktopPresetSummary.Text = DesktopGraphicsPresets.Summary(current);
            }
            _syncingHero = false;
        }

        /// <summary>
        /// Returns a container with a gold heading and a separator. Callers add rows to it and then
        /// attach it to the list themselves.
        /// </summary>
        private VBoxContainer BuildSectionCard(string title)
        {
            var card = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            card.AddThemeConstantOverride("separation", 4);

            var label = MakeLabel(title);
            label.AddThemeColorOverride("font_color", LauncherTokens.GoldInk);
            label.AddThemeFontSizeOverride("font_size", Mathf.Max(13, _fontSize - 1));
            card.AddChild(label);

            var separator = new HSeparator();
            card.AddChild(separator);
            return card;
        }

        /// <summary>
        /// Puts a tab's advanced sections behind a toggle button whose label carries the total
        /// number of settings. Whether each tab is open is kept in _expandedAdvancedTabs, so it
        /// survives rebuilds. The rows are built only when first opened, and closing just hides
        /// them.
        /// </summary>
        private void BuildAdvancedAccordion(SettingsTab tab, List<(string SectionName, List<RuntimeCVarDefinition> Definitions)> advanced)
        {
            int totalCount = advanced.Sum(s => s.Definitions.Count);
            bool startExpanded = _expandedAdvancedTabs.Contains(tab);

            Button toggleBtn = new Button
            {
                Text = $"{(startExpanded ? "▾" : "▸")} Advanced {DesktopSettingMetadata.TabFullName(tab)} Tuning ({totalCount})",
                Alignment = HorizontalAlignment.Left,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            StyleSecondaryButton(toggleBtn);
            toggleBtn.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 2));
            _list.AddChild(toggleBtn);

            VBoxContainer body = new VBoxContainer
            {
                Visible = startExpanded,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            body.AddThemeConstantOverride("separation", 8);
            _list.AddChild(body);

            if (startExpanded)
            {
                PopulateAdvancedSections(body, advanced);
            }

            toggleBtn.Pressed += () =>
            {
                // HashSet.Add returns false when the tab is already present, which means the
                // accordion was open. The tab is then removed, so the same call both tests and
                // flips the state. For example, a first click adds the tab and opens; a second
                // click fails the add, removes it and closes.
                bool expanded = _expandedAdvancedTabs.Add(tab);
                if (!expanded)
                {
                    _expandedAdvancedTabs.Remove(tab);
                }

                toggleBtn.Text = $"{(expanded ? "▾" : "▸")} Advanced {DesktopSettingMetadata.TabFullName(tab)} Tuning ({totalCount})";
                body.Visible = expanded;
                // Rows are built only on the first open after a build; later toggles just show or
                // hide the same rows.
                if (expanded && body.GetChildCount() == 0)
                {
                    PopulateAdvancedSections(body, advanced);
                }
            };
        }

        private void PopulateAdvancedSections(VBoxContainer container, List<(string SectionName, List<RuntimeCVarDefinition> Definitions)> advanced)
        {
            foreach (var (sectionName, definitions) in advanced)
            {
                var card = BuildSectionCard(sectionName);
                foreach (var definition in definitions)
                {
                    AddModernSettingRow(card, definition);
                }
                container.AddChild(card);
            }
        }

        /// <summary>
        /// Window-mode dropdown with an inline reset to "windowed". A mode that is neither
        /// "borderless" nor "fullscreen" shows as Windowed. Every choice goes through the model and
        /// rebuilds the list, because the window mode can change other display rows.
        /// </summary>
        private void AddWindowModeRow(VBoxContainer parent)
        {
            HBoxContainer windowRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            windowRow.AddThemeConstantOverride("separation", 6);
            parent.AddChild(windowRow);

            Label windowLabel = MakeLabel("Window Mode");
            windowLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            windowLabel.VerticalAlignment = VerticalAlignment.Center;
            windowLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            windowLabel.TooltipText =
                "Windowed opens a normal resizable desktop window.\n" +
                "Borderless Windowed fills the screen with instant Alt-Tab.\n" +
                "Exclusive Fullscreen gives the display exclusively to the game.";
            windowRow.AddChild(windowLabel);

            string currentMode = _model.GetWindowMode();
            var windowResetBtn = BuildInlineResetButton(
                currentMode != "windowed",
                () =>
                {
                    _model.ApplyWindowMode("windowed");
                    UpdateStatusText(_model.StatusMessage);
                    Rebuild();
                },
                "Windowed");
            windowRow.AddChild(windowResetBtn);

            OptionButton windowOption = new OptionButton
            {
                FitToLongestItem = false,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
            };
            StyleDropdown(windowOption);
            windowOption.AddItem("Windowed");
            windowOption.AddItem("Borderless Windowed");
            windowOption.AddItem("Exclusive Fullscreen");
            windowOption.Selected = currentMode == "borderless" ? 1 : (currentMode == "fullscreen" ? 2 : 0);
            windowOption.ItemSelected += (long idx) =>
            {
                string val = idx == 1 ? "borderless" : (idx == 2 ? "fullscreen" : "windowed");
                _model.ApplyWindowMode(val);
                UpdateStatusText(_model.StatusMessage);
                Rebuild();
            };
            windowRow.AddChild(windowOption);
        }

        /// <summary>
        /// Builds one generic setting row: name label, an optional owner-title badge, an inline
        /// reset button, and an editor chosen by setting type. graphics_preset, lighting_preset and
        /// hdr_output take their own paths and get no note.
        /// </summary>
        private void AddModernSettingRow(VBoxContainer parent, RuntimeCVarDefinition definition)
        {
            if (definition.Name == "graphics_preset")
            {
                var grid = new GridContainer
                {
                    Columns = 3,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill
                };
                grid.AddThemeConstantOverride("h_separation", 8);
                parent.AddChild(grid);
                AddGraphicsPresetRow(grid, definition);
                return;
            }

            var meta = DesktopSettingMetadata.Classify(definition);

            var row = new HBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            row.AddThemeConstantOverride("separation", 6);
            parent.AddChild(row);

            string cleanLabel = meta.Label;

            // Settings that have a contextual parent are indented with an arrow only in the tab
            // view. In search results the parent row may not be nearby, so the plain label is
            // used.
            bool inBasicMode = meta.ContextualParentKey != null && string.IsNullOrWhiteSpace(_model.Filter);
            if (inBasicMode)
            {
                cleanLabel = "  ↳ " + cleanLabel;
            }

            var nameLabel = MakeLabel(cleanLabel);
            nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            nameLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 1));
            nameLabel.TooltipText = BuildTooltip(definition, meta);
            row.AddChild(nameLabel);

            var badgeControl = MakeOwnerTitleBadge(definition.OwnerTitle);
            if (badgeControl != null)
            {
                row.AddChild(badgeControl);
            }

            // Settings with no stored value show their definition default.
            var current = _model.Values.TryGetValue(definition.Name, out var curVal) ? curVal : definition.DefaultValue;

            // The reset target is not always the definition default. An Android layout baseline
            // comes first, then the desktop "balanced" preset value, then the default.
            string baseline = BaselineFor(definition);
            bool resetVisible = !DesktopGraphicsPresets.SameValue(current, baseline);
            // Resetting commits the baseline with a forced rebuild, so this row and any rows that
            // depend on it show the new value.
            var resetButton = BuildInlineResetButton(
                resetVisible,
                () => Commit(definition, baseline, forceRebuild: true),
                baseline);
            row.AddChild(resetButton);

            if (definition.Name == "lighting_preset")
            {
                AddLightingPresetControls(row, definition);
                return;
            }

            if (definition.Name == "hdr_output")
            {
                AddHdrControls(row, definition, current);
                return;
            }

            // A non-empty option list makes BuildModernEditor produce a dropdown instead of a
            // numeric or text editor.
            var options = RuntimeSettingsModel.OptionsFor(definition, _model.Values);
            var editor = BuildModernEditor(definition, meta, current, options, resetButton, baseline);
            row.AddChild(editor);
            AddSettingNote(parent, definition, current);
        }

        /// <summary>
        /// Lighting preset dropdown plus a Fine-Tune button that opens the
        /// lighting settings dialog.
        /// </summary>
        private void AddLightingPresetControls(
            HBoxContainer row,
            RuntimeCVarDefinition definition)
        {
            // Fine-Tune button and preset dropdown share the fixed editor column width.
            var controls = new HBoxContainer
            {
                CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
            };
            controls.AddThemeConstantOverride(
                "separation",
                LauncherScale.Px(6));
            row.AddChild(controls);

            var fineTune = new Button { Text = "Fine-Tune..." };
            StyleCompactButton(fineTune);
            fineTune.TooltipText =
                "Open Advanced Lighting & Shadow Range tuning dialog.";
            fineTune.Pressed += () =>
            {
                // The dialog edits the model directly. Its close callback lets the model recompute
                // the desktop and graphics presets, since lighting values feed both, and then
                // rebuilds the rows.
                var dialog = new LightingSettingsDialog(
                    _model,
                    _style,
                    _font,
                    _fontSize,
                    () =>
                    {
                        _model.RefreshDesktopPreset();
                        _model.RefreshGraphicsPreset();
                        UpdateStatusText(_model.StatusMessage);
                        Rebuild();
                    });
                var modalRoot = GetTree()?.Root.GetNodeOrNull("Launcher")
                    ?? (Node)GetWindow()
                    ?? this;
                modalRoot.AddChild(dialog);
            };
            controls.AddChild(fineTune);

            var options = RuntimeSettingsModel.OptionsFor(definition, _model.Values);
            var current = _model.CurrentLightingPreset();
            var dropdown = new OptionButton
            {
                FitToLongestItem = false,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(LauncherScale.Px(96), 0)
            };
            StyleDropdown(dropdown);

            // If the current preset is not among the options, the first item stays selected. This
            // differs from BuildDropdown, which appends the unknown value as an extra item.
            int selectedIndex = 0;
            int customIndex = -1;
            for (int index = 0; index < options.Count; index++)
            {
                dropdown.AddItem(options[index].Label);
                if (options[index].Value == current)
                {
                    selectedIndex = index;
                }

                if (options[index].Value == "custom")
                {
                    customIndex = index;
                }
            }

            if (customIndex >= 0)
            {
                dropdown.SetItemDisabled(customIndex, current != "custom");
            }

            dropdown.Selected = selectedIndex;
            dropdown.ItemSelected += (long idx) =>
            {
                // Choosing "custom" applies nothing; it exists only to show that the lighting
                // values do not match any named preset.
                var selected = options[(int)idx].Value;
                if (selected == "custom")
                {
                    return;
                }

                _model.ApplyLightingPreset(selected);
                UpdateStatusText(_model.StatusMessage);
                Rebuild();
            };
            controls.AddChild(dropdown);
        }

        /// <summary>
        /// HDR row: switch plus a Calibrate button that is enabled only while HDR is on. The empty
        /// ExpandFill spacer pushes both to the right edge of the editor column. Toggling goes
        /// through Commit, which on Windows can also switch the rendering driver.
        /// </summary>
        private void AddHdrControls(HBoxContainer row, RuntimeCVarDefinition definition, string current)
        {
            var isOn = RuntimeConfig.NormalizeBoolValue(current) == "true";
            var wrapper = new HBoxContainer
            {
                CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
            };
            wrapper.AddThemeConstantOverride("separation", LauncherScale.Px(6));
            wrapper.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
            row.AddChild(wrapper);

            var calibrateBtn = new Button { Text = "Calibrate...", Disabled = !isOn };
            StyleCompactButton(calibrateBtn);
            calibrateBtn.TooltipText = "Configure HDR paper-white reference and peak display nits.";
            calibrateBtn.Pressed += () =>
            {
                var dialog = new HdrSettingsDialog(
                    _model,
                    _style,
                    _font,
                    _fontSize,
                    () => UpdateStatusText(_model.StatusMessage));
                var modalRoot = GetTree()?.Root.GetNodeOrNull("Launcher")
                    ?? (Node)GetWindow()
                    ?? this;
                modalRoot.AddChild(dialog);
            };
            wrapper.AddChild(calibrateBtn);

            var checkButton = new CheckButton { ButtonPressed = isOn };
            Apply(checkButton);
            checkButton.Toggled += (bool pressed) =>
            {
                calibrateBtn.Disabled = !pressed;
                Commit(definition, pressed ? "true" : "false");
            };
            wrapper.AddChild(checkButton);
        }

        /// <summary>
        /// Picks the editor by checking, in order: the locked rendering driver, a non-empty option
        /// list, bool, a numeric type with a metadata range, plain int, plain double, and finally
        /// free text. A definition that matches an earlier check never reaches the later ones.
        /// </summary>
        private Control BuildModernEditor(RuntimeCVarDefinition definition, SettingPresentation meta, string current, List<RuntimeCVarOption> options, Button resetBtn, string baseline)
        {
            if (RuntimeSettingsModel.IsLockedRenderingDriver(definition))
            {
                // Direct3D 12 is Windows-only, so the driver is shown locked to Vulkan.
                var lockedDropdown = BuildDropdown(definition, "vulkan", options);
                lockedDropdown.Disabled = true;
                lockedDropdown.TooltipText = "Direct3D 12 is available on Windows only.";
                return lockedDropdown;
            }

            if (options.Count > 0)
            {
                return BuildDropdown(definition, current, options, resetBtn, baseline);
            }

            // Boolean settings use CheckButton (right-aligned, fixed width) so the
            // switch sits in the same column as the sliders/dropdowns above.
            if (definition.Type == RuntimeCVarType.Bool)
            {
                var wrapper = new HBoxContainer
                {
                    CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
                };
                wrapper.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
                var isOn = RuntimeConfig.NormalizeBoolValue(current) == "true";
                var checkBtn = new CheckButton { ButtonPressed = isOn };
                Apply(checkBtn);
                checkBtn.Toggled += (bool pressed) =>
                {
                    // Repeats UpdateResetVisibility inline: the reset button is hidden and
                    // disabled when the new value equals the baseline, and shown otherwise.
                    var next = pressed ? "true" : "false";
                    resetBtn.Modulate = DesktopGraphicsPresets.SameValue(next, baseline) ? Colors.Transparent : Colors.White;
                    resetBtn.Disabled = DesktopGraphicsPresets.SameValue(next, baseline);
                    Commit(definition, next);
                };
                wrapper.AddChild(checkBtn);
                return wrapper;
            }

            if (meta.Range is { } range && (definition.Type == RuntimeCVarType.Int || definition.Type == RuntimeCVarType.Double))
            {
                return BuildBoundedNumericEditor(definition, current, range, resetBtn, baseline);
            }

            if (definition.Type == RuntimeCVarType.Int)
            {
                // Unbounded integer setting. The spin box allows -100000 to 100000, and the value
                // is rounded before it is stored, so 12.6 is stored as "13".
                var spin = new SpinBox
                {
                    MinValue = -100000,
                    MaxValue = 100000,
                    Step = 1,
                    Value = RuntimeSettingsModel.ParseInt(current, definition.DefaultValue),
                    CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
                };
                Apply(spin);
                spin.ValueChanged += (double v) =>
                {
                    var next = ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
                    UpdateResetVisibility(resetBtn, next, baseline);
                    Commit(definition, next);
                };
                return spin;
            }

            if (definition.Type == RuntimeCVarType.Double)
            {
                // Unbounded decimal setting. Values are written invariantly with up to three
                // decimals, so 1.23456 is stored as "1.235" and 2.0 as "2".
                var spin = new SpinBox
                {
                    MinValue = -10000,
                    MaxValue = 10000,
                    Step = 0.05,
                    Value = RuntimeSettingsModel.ParseDouble(current, definition.DefaultValue),
                    CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
                };
                Apply(spin);
                spin.ValueChanged += (double v) =>
                {
                    var next = v.ToString("0.###", CultureInfo.InvariantCulture);
                    UpdateResetVisibility(resetBtn, next, baseline);
                    Commit(definition, next);
                };
                return spin;
            }

            // Free-text setting. Nothing is written per keystroke; the text commits on Enter or
            // when focus leaves the field.
            var edit = new LineEdit { Text = current, CustomMinimumSize = new Vector2(ControlColumnWidth, 0) };
            Apply(edit);
            StyleSearchBox(edit);
            edit.TextSubmitted += (string text) =>
            {
                UpdateResetVisibility(resetBtn, text, baseline);
                Commit(definition, text);
            };
            edit.FocusExited += () =>
            {
                UpdateResetVisibility(resetBtn, edit.Text, baseline);
                Commit(definition, edit.Text);
            };
            return edit;
        }

        /// <summary>
        /// Slider editor for a ranged numeric setting. With range.AllowGreater it is paired with a
        /// spin box that accepts values above the slider's max; otherwise it is paired with a
        /// read-only readout label. The control is locked when render_scale_percent is decided by
        /// an fsr scaler's quality mode.
        /// </summary>
        private Control BuildBoundedNumericEditor(RuntimeCVarDefinition definition, string current, NumericRange range, Button resetBtn, string baseline)
        {
            var container = new HBoxContainer
            {
                CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
            };
            container.AddThemeConstantOverride("separation", LauncherScale.Px(8));

            double value = RuntimeSettingsModel.ParseDouble(current, definition.DefaultValue);

            bool isFsrLocked = false;
            if (definition.Name == "render_scale_percent")
            {
                // Stored values may carry surrounding whitespace or quotes, so both are stripped
                // before comparing. The scale is locked only when the scaler is "fsr" or "fsr2"
                // and the quality is anything other than "custom".
                string scaler = _model.GetValueOrDefault("render_scaler", "bilinear").Trim().Trim('"');
                if (scaler == "fsr" || scaler == "fsr2")
                {
                    string fsrMode = _model.GetValueOrDefault("fsr_quality", "custom").Trim().Trim('"');
                    isFsrLocked = fsrMode != "custom";
                }
            }

            // The stored value is clamped only for display on the slider; the stored value itself
            // is left as it is.
            var slider = new HSlider
            {
                MinValue = range.Min,
                MaxValue = range.Max,
                AllowGreater = false,
                Step = range.Step,
                Value = Mathf.Clamp(value, range.Min, range.Max),
                CustomMinimumSize = new Vector2(LauncherScale.Px(72), 0),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                // Grow without stretching the row height (centered in HBox).
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                Editable = !isFsrLocked
            };
            Apply(slider);

            if (range.AllowGreater)
            {
                // Only corpse_max_count may go to -1. For other settings the spin box's lower
                // bound is range.Min, and a stored value below it is shown as range.Min.
                bool allowMinusOne = definition.Name == "corpse_max_count";
                // 0 is documented as Auto and -1 as Unlimited for corpses. Ordinary
                // bounded controls keep their lower bound as a hard floor.
                var spin = new SpinBox
                {
                    MinValue = allowMinusOne ? -1 : range.Min,
                    MaxValue = range.Max,
                    AllowGreater = true,
                    AllowLesser = allowMinusOne,
                    Step = definition.Type == RuntimeCVarType.Int ? 1 : range.Step,
                    Suffix = range.Suffix,
                    Value = allowMinusOne ? Math.Max(value, -1) : Math.Max(value, range.Min),
                    CustomMinimumSize = new Vector2(SliderReadoutWidth + LauncherScale.Px(26), 0),
                    Editable = !isFsrLocked
                };
                Apply(spin);
                if (range.ZeroLabel != null)
                {
                    spin.TooltipText = allowMinusOne
                        ? "0 = Auto, -1 = Unlimited, >0 = Exact cap"
                        : "0 = " + range.ZeroLabel + " (no upper limit)";
                }

                // Shared by both handlers. When one control pushes its value into the other, the
                // other's ValueChanged sees the flag and returns, so each user change commits
                // exactly once and the two controls never bounce values back and forth.
                bool syncing = false;
                string FormatValue(double v) =>
                    definition.Type == RuntimeCVarType.Int
                        ? ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
                        : v.ToString("0.###", CultureInfo.InvariantCulture);

                slider.ValueChanged += (double next) =>
                {
                    if (syncing)
                    {
                        return;
                    }

                    syncing = true;
                    spin.Value = next;
                    syncing = false;
                    var str = FormatValue(next);
                    UpdateResetVisibility(resetBtn, str, baseline);
                    Commit(definition, str);
                };
                spin.ValueChanged += (double next) =>
                {
                    if (syncing)
                    {
                        return;
                    }

                    syncing = true;
                    // Values above the slider's max are pinned on the slider but stored in full.
                    // For example, with a range of 0 to 100, typing 250 leaves the slider at 100
                    // and commits "250".
                    slider.Value = Mathf.Clamp(next, range.Min, range.Max);
                    syncing = false;
                    var str = FormatValue(next);
                    UpdateResetVisibility(resetBtn, str, baseline);
                    Commit(definition, str);
                };

                container.AddChild(slider);
                container.AddChild(spin);
                return container;
            }

            var readout = MakeLabel(FormatNumericReadout(value, definition.Type == RuntimeCVarType.Int, range));
            readout.CustomMinimumSize = new Vector2(SliderReadoutWidth, 0);
            readout.HorizontalAlignment = HorizontalAlignment.Right;
            readout.VerticalAlignment = VerticalAlignment.Center;
            readout.AddThemeFontSizeOverride("font_size", Mathf.Max(11, _fontSize - 2));
            readout.AddThemeColorOverride("font_color", isFsrLocked ? _style.TextDisabled : _style.Text);

            if (isFsrLocked)
            {
                string tooltipStr = "Controlled by FSR Quality Mode (choose Custom in FSR Quality Mode to set a manual scale).";
                slider.TooltipText = tooltipStr;
                readout.TooltipText = tooltipStr;
            }

            // The stored value and the readout are formatted differently. A double slider at
            // 0.4567 stores "0.457" but shows "0.46" plus the suffix.
            slider.ValueChanged += (double next) =>
            {
                var formatted = definition.Type == RuntimeCVarType.Int
                    ? ((int)Math.Round(next)).ToString(CultureInfo.InvariantCulture)
                    : next.ToString("0.###", CultureInfo.InvariantCulture);
                readout.Text = FormatNumericReadout(next, definition.Type == RuntimeCVarType.Int, range);
                UpdateResetVisibility(resetBtn, formatted, baseline);
                Commit(definition, formatted);
            };

            container.AddChild(slider);
            container.AddChild(readout);
            return container;
        }

        /// <summary>
        /// Readout text for a bounded slider. A value within 1e-6 of zero shows the range's
        /// ZeroLabel when there is one. Otherwise an int is rounded and a double keeps up to two
        /// decimals, then the suffix is appended. For example, 0.456 with suffix "x" gives "0.46x".
        /// </summary>
        private static string FormatNumericReadout(double value, bool isInt, NumericRange range)
        {
            if (range.ZeroLabel != null && Math.Abs(value) < 0.000001d)
            {
                return range.ZeroLabel;
            }

            return (isInt ? ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture) : value.ToString("0.##", CultureInfo.InvariantCulture)) + range.Suffix;
        }

        private OptionButton BuildDropdown(RuntimeCVarDefinition definition, string current, List<RuntimeCVarOption> options, Button? resetBtn = null, string? baseline = null)
        {
            // An empty stored value is treated as the definition default, so the default's item
            // gets selected.
            var normalized = current.Length == 0 ? definition.DefaultValue : current;
            var dropdown = new OptionButton
            {
                FitToLongestItem = false,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
            };
            StyleDropdown(dropdown);

            int selectedIndex = -1;
            for (var i = 0; i < options.Count; i++)
            {
                dropdown.AddItem(options[i].Label);
                if (options[i].Value == normalized)
                {
                    selectedIndex = i;
                }
            }

            // A value that no option matches is appended as an extra item labeled with the raw
            // value, and it is also added to the options list that was passed in. This keeps
            // dropdown positions and list indexes aligned for the ItemSelected lookup.
            if (selectedIndex < 0)
            {
                options.Add(new RuntimeCVarOption(normalized, normalized));
                dropdown.AddItem(normalized);
                selectedIndex = options.Count - 1;
            }

            dropdown.Selected = selectedIndex;
            dropdown.ItemSelected += (long index) =>
            {
                var value = options[(int)index].Value;
                // The reset button is updated only when both a button and a baseline were
                // supplied; the locked-driver dropdown passes neither.
                if (resetBtn != null && baseline != null)
                {
                    UpdateResetVisibility(resetBtn, value, baseline);
                }

                Commit(definition, value);
            };
            return dropdown;
        }

        /// <summary>
        /// The reset control is hidden with a transparent modulate and disabled, not made
        /// invisible. An invisible control gives up its space in a container, so this keeps the
        /// editors lined up whether or not the reset shows.
        /// </summary>
        private Button BuildInlineResetButton(bool visible, Action onReset, string defaultDisplay)
        {
            var button = new Button
            {
                Text = "↺",
                Flat = true,
                Disabled = !visible,
                Modulate = visible ? Colors.White : Colors.Transparent,
                CustomMinimumSize = new Vector2(LauncherScale.Px(22), 0),
                TooltipText = "Reset to default (" + defaultDisplay + ")"
            };
            Apply(button);
            button.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 2));
            button.AddThemeColorOverride("font_color", LauncherTokens.GoldInk);
            button.AddThemeColorOverride("font_hover_color", LauncherTokens.Emerald);
            button.Pressed += onReset;
            return button;
        }

        /// <summary>
        /// Shows the reset button when the value differs from the baseline under
        /// DesktopGraphicsPresets.SameValue. Editors call this on every change, so the button
        /// appears and disappears without a rebuild.
        /// </summary>
        private static void UpdateResetVisibility(Button resetBtn, string current, string baseline)
        {
            bool visible = !DesktopGraphicsPresets.SameValue(current, baseline);
            resetBtn.Disabled = !visible;
            resetBtn.Modulate = visible ? Colors.White : Colors.Transparent;
        }

        /// <summary>
        /// Chooses the reset target in three steps: an Android layout baseline for this setting if
        /// one exists; otherwise, where desktop presets are offered, the "balanced" preset's value
        /// when that preset sets this setting; otherwise the definition default.
        /// </summary>
        private static string BaselineFor(RuntimeCVarDefinition definition)
        {
            var mobileBaseline = AndroidSettingsLayout.Baseline(definition.Name);
            if (mobileBaseline != null)
            {
                return mobileBaseline;
            }

            if (DesktopGraphicsPresets.Offered)
            {
                var balanced = DesktopGraphicsPresets.Values("balanced");
                if (balanced != null && balanced.TryGetValue(definition.Name, out var targetValue))
                {
                    return targetValue;
                }
            }

            return definition.DefaultValue;
        }

        /// <summary>
        /// Adds the metadata summary above the description unless the description already begins
        /// with it, so the same text is not shown twice. An empty default is shown as "(empty)" so
        /// the key line never ends blank.
        /// </summary>
        private static string BuildTooltip(RuntimeCVarDefinition definition, SettingPresentation meta)
        {
            var description = RuntimeSettingsModel.FormatDescription(definition);
            var defaultText = definition.DefaultValue.Length == 0 ? "(empty)" : definition.DefaultValue;
            if (!string.IsNullOrEmpty(meta.Summary) && !description.StartsWith(meta.Summary, StringComparison.Ordinal))
            {
                return $"{meta.Summary}\n\n{description}\n\nKey: {definition.Name}  |  Default: {defaultText}";
            }

            return $"{description}\n\nKey: {definition.Name}  |  Default: {defaultText}";
        }

        /// <summary>
        /// Common write path for setting editors. It stores and saves the value at once, so each
        /// slider step is persisted. It then resyncs the desktop preset, the look selector (for the
        /// three settings it depends on), the graphics preset, the row's note and the footer.
        /// Settings that change other rows' options or limits, and any reset, trigger a full
        /// rebuild and return early.
        /// </summary>
        private void Commit(RuntimeCVarDefinition definition, string value, bool forceRebuild = false)
        {
            _model.Values[definition.Name] = value;
            _model.Save();

            if (_model.RefreshDesktopPreset(definition.Name))
            {
                RefreshDesktopPresetHero();
            }

            if (definition.Name == "lighting_model"
                || definition.Name == "materials_modernized"
                || definition.Name == "modern_tone_curve")
            {
                RefreshLook();
            }

            RefreshGraphicsPreset(definition.Name);
            RefreshSettingNote(definition.Name, value);
            UpdateStatusText(_model.StatusMessage);

            bool requiresFullRebuild = definition.Name == "display_aspect" ||
                                       definition.Name == "monitor" ||
                                       definition.Name == "render_scaler" ||
                                       definition.Name == "fsr_quality" ||
                                       definition.Name == "dynamic_sky_and_weather";
            if (forceRebuild || requiresFullRebuild)
            {
                Rebuild(); // rebuild controls to reflect normalized format or cascading limits
                return;
            }

            // Runs only when no full rebuild already happened. On Windows, turning HDR on moves
            // rendering_driver to d3d12 if it is stored with another value. If the driver has no
            // stored value, nothing is changed.
            if (definition.Name == "hdr_output"
                && value == "true"
                && OperatingSystem.IsWindows()
                && _model.Values.TryGetValue("rendering_driver", out var driver)
                && driver != "d3d12")
            {
                // HDR output needs Direct3D 12, so turning it on switches the driver.
                _model.Values["rendering_driver"] = "d3d12";
                _model.Save();
                Rebuild();
            }
        }

        /// <summary>
        /// Selected tabs are filled emerald with cream text; the others use parchment with a
        /// translucent gold border. The hover box is also used for the pressed and focus states, so
        /// a focused tab looks the same as a hovered one.
        /// </summary>
        private void StyleTabButton(Button button, bool selected)
        {
            var normal = new StyleBoxFlat
            {
                BgColor = selected ? LauncherTokens.Emerald : LauncherTokens.ParchmentLit,
                BorderColor = selected ? LauncherTokens.Emerald : new Color(LauncherTokens.Gold, 0.45f),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 6, ContentMarginRight = 6,
                ContentMarginTop = 4, ContentMarginBottom = 4
            };
            normal.SetBorderWidthAll(1);
            var hover = new StyleBoxFlat
            {
                BgColor = selected ? LauncherTokens.EmeraldLit : LauncherTokens.ParchmentRaised,
                BorderColor = selected ? LauncherTokens.EmeraldLit : LauncherTokens.Gold,
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 6, ContentMarginRight = 6,
                CornerDetail = 4,
                ContentMarginTop = 4, ContentMarginBottom = 4
            };
            hover.SetBorderWidthAll(1);

            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            button.AddThemeStyleboxOverride("pressed", hover);
            button.AddThemeStyleboxOverride("focus", hover);
            var textColor = selected ? LauncherTokens.Cream : LauncherTokens.Walnut;
            button.AddThemeColorOverride("font_color", textColor);
            button.AddThemeColorOverride("font_hover_color", selected ? Colors.White : LauncherTokens.Oak);
            button.AddThemeColorOverride("font_pressed_color", textColor);
            button.AddThemeColorOverride("font_focus_color", textColor);
        }

        /// <summary>Quiet secondary action, styled as an explicit chip.</summary>
        private void StyleSecondaryButton(Button button)
        {
            // Font and size go on first, so the stylebox and color overrides below sit on top of
            // the shared look.
            Apply(button);
            var normal = new StyleBoxFlat
            {
                BgColor = LauncherTokens.ParchmentLit,
                BorderColor = new Color(LauncherTokens.Gold, 0.55f),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 10, ContentMarginRight = 10,
                ContentMarginTop = 4, ContentMarginBottom = 4
            };
            normal.SetBorderWidthAll(1);
            // A duplicate, so changing the hover colors leaves the normal box untouched.
            var hover = (StyleBoxFlat)normal.Duplicate(false);
            hover.BorderColor = LauncherTokens.Gold;
            hover.BgColor = LauncherTokens.ParchmentRaised;

            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            button.AddThemeStyleboxOverride("pressed", hover);
            button.AddThemeStyleboxOverride("focus", hover);
            button.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
            button.AddThemeColorOverride("font_hover_color", LauncherTokens.Oak);
            button.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
            button.AddThemeColorOverride("font_focus_color", LauncherTokens.Walnut);
        }

        /// <summary>
        /// The smaller font size is set after StyleSecondaryButton, because that method's Apply
        /// call sets the standard size and the later override wins.
        /// </summary>
        private void StyleCompactButton(Button button)
        {
            StyleSecondaryButton(button);
            button.AddThemeFontSizeOverride("font_size", Mathf.Max(11, _fontSize - 3));
        }

        /// <summary>
        /// Parchment field whose border turns emerald while it has keyboard focus. It is used for
        /// the search box and for free-text setting editors.
        /// </summary>
        private void StyleSearchBox(LineEdit edit)
        {
            var normal = new StyleBoxFlat
            {
                BgColor = LauncherTokens.ParchmentLit,
                BorderColor = new Color(LauncherTokens.Gold, 0.55f),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 8, ContentMarginRight = 8,
                ContentMarginTop = 4, ContentMarginBottom = 4
            };
            normal.SetBorderWidthAll(1);
            var focus = (StyleBoxFlat)normal.Duplicate(false);
            focus.BorderColor = LauncherTokens.Emerald;

            edit.AddThemeStyleboxOverride("normal", normal);
            edit.AddThemeStyleboxOverride("focus", focus);
            edit.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
            edit.AddThemeColorOverride("font_placeholder_color", LauncherTokens.Sepia);
            edit.AddThemeColorOverride("caret_color", LauncherTokens.Walnut);
        }

        /// <summary>
        /// Styles both the closed button and its popup list, so the dropdown items share the
        /// actions menu's look. Disabled items such as an inactive Custom entry use the sepia
        /// color.
        /// </summary>
        private void StyleDropdown(OptionButton option)
        {
            Apply(option);
            option.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 2));
            var normal = new StyleBoxFlat
            {
                BgColor = LauncherTokens.ParchmentLit,
                BorderColor = new Color(LauncherTokens.Gold, 0.55f),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 8, ContentMarginRight = 8,
                ContentMarginTop = 3, ContentMarginBottom = 3
            };
            normal.SetBorderWidthAll(1);
            var hover = (StyleBoxFlat)normal.Duplicate(false);
            hover.BorderColor = LauncherTokens.Gold;

            option.AddThemeStyleboxOverride("normal", normal);
            option.AddThemeStyleboxOverride("hover", hover);
            option.AddThemeStyleboxOverride("pressed", hover);
            option.AddThemeStyleboxOverride("focus", hover);
            option.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
            option.AddThemeColorOverride("font_hover_color", LauncherTokens.Oak);
            option.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
            option.AddThemeColorOverride("font_focus_color", LauncherTokens.Walnut);
            option.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);
            StylePopupMenu(option.GetPopup());
        }

        /// <summary>
        /// The font and size are set on the popup itself, because a popup is a separate window and
        /// does not pick up the button's overrides.
        /// </summary>
        private void StylePopupMenu(PopupMenu popup)
        {
            if (_font != null)
            {
                popup.AddThemeFontOverride("font", _font);
            }
            popup.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 2));
            var panel = new StyleBoxFlat
            {
                BgColor = LauncherTokens.ParchmentRaised,
                BorderColor = LauncherTokens.Gold,
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 6, ContentMarginRight = 6,
                ContentMarginTop = 6, ContentMarginBottom = 6,
                ShadowColor = new Color(0, 0, 0, 0.35f),
                ShadowSize = 8
            };
            panel.SetBorderWidthAll(1);
            popup.AddThemeStyleboxOverride("panel", panel);
            var hover = new StyleBoxFlat
            {
                BgColor = new Color(LauncherTokens.Gold, 0.22f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4,
                CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
                ContentMarginLeft = 6, ContentMarginRight = 6,
                ContentMarginTop = 3, ContentMarginBottom = 3
            };
            popup.AddThemeStyleboxOverride("hover", hover);
            popup.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
            popup.AddThemeColorOverride("font_hover_color", LauncherTokens.Oak);
            popup.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);
        }

        // --- Keybinding capture state ---
        private ActiveKeyCapture? _activeCapture;

        /// <summary>
        /// Holds what is needed to finish or undo a capture: the setting, which slot (0 primary, 1
        /// secondary), the button showing the prompt, the caption to restore, and whether the value
        /// uses the mod binding format.
        /// </summary>
        private sealed record ActiveKeyCapture(
            RuntimeCVarDefinition Definition,
            int SlotIndex,
            Button TargetButton,
            string PreviousCaption,
            bool IsModBinding);

        /// <summary>
        /// Clears the field before touching the button, so nothing can see a half-cancelled
        /// capture. The old caption and style are restored only if the button still exists; the
        /// caption "—" restores the empty-slot look.
        /// </summary>
        private void CancelKeyCapture()
        {
            var cap = _activeCapture;
            if (cap == null)
            {
                return;
            }

            _activeCapture = null;
            if (GodotObject.IsInstanceValid(cap.TargetButton))
            {
                cap.TargetButton.Text = cap.PreviousCaption;
                StyleKeySlotButton(cap.TargetButton, false, cap.PreviousCaption == "—");
            }
        }

        /// <summary>
        /// Runs only while a capture is pending, and before GUI controls get the event, so a
        /// handled press does not reach them. For a key event, the logical keycode is preferred and
        /// the physical one is the fallback. Esc cancels, Delete clears the slot, and any other key
        /// with a printable name is bound. A key with no name is swallowed and the capture stays
        /// open.
        /// </summary>
        public override void _Input(InputEvent @event)
        {
            var cap = _activeCapture;
            if (cap == null)
            {
                return;
            }

            if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo)
            {
                GetViewport().SetInputAsHandled();
                var keyCode = keyEvent.Keycode != Key.None ? keyEvent.Keycode : keyEvent.PhysicalKeycode;
                if (keyCode == Key.None)
                {
                    return; // No usable key code; keep listening.
                }

                if (keyCode == Key.Escape)
                {
                    CancelKeyCapture();
                    UpdateStatusText("Cancelled keybinding capture.");
                    return;
                }

                if (keyCode == Key.Delete)
                {
                    ApplyCapturedSlot(cap, null);
                    return;
                }

                string keyName = OS.GetKeycodeString(keyCode);
                if (!string.IsNullOrEmpty(keyName))
                {
                    ApplyCapturedSlot(cap, keyName);
                }
                return;
            }

            // While capturing, a right click binds "MouseRight"; the slot buttons clear a slot on
            // right click only when no capture is pending. Wheel and other buttons map to null and
            // pass through unhandled.
            if (@event is InputEventMouseButton mouseEvent && mouseEvent.Pressed)
            {
                string? tokenName = mouseEvent.ButtonIndex switch
                {
                    MouseButton.Left => "MouseLeft",
                    MouseButton.Right => "MouseRight",
                    MouseButton.Middle => "MouseMiddle",
                    MouseButton.Xbutton1 => "Mouse4",
                    MouseButton.Xbutton2 => "Mouse5",
                    _ => null
                };
                if (tokenName == null)
                {
                    return;
                }

                GetViewport().SetInputAsHandled();
                ApplyCapturedSlot(cap, tokenName);
            }
        }

        /// <summary>
        /// Clears the capture first, so that the CancelKeyCapture inside Rebuild does not restore
        /// the old caption. KeybindingSlotHelper rewrites only the chosen slot of the stored value,
        /// and a null token empties it. The status slot number is one-based, so index 1 is reported
        /// as "slot 2".
        /// </summary>
        private void ApplyCapturedSlot(ActiveKeyCapture cap, string? newToken)
        {
            _activeCapture = null;
            string currentVal = _model.Values.TryGetValue(cap.Definition.Name, out var v) ? v : cap.Definition.DefaultValue;
            string updated = KeybindingSlotHelper.UpdateSlot(currentVal, cap.Definition.DefaultValue, cap.IsModBinding, cap.SlotIndex, newToken);
            _model.Values[cap.Definition.Name] = updated;
            _model.Save();

            var meta = DesktopSettingMetadata.Classify(cap.Definition);
            UpdateStatusText(newToken == null
                ? $"Cleared slot {cap.SlotIndex + 1} for {meta.Label}."
                : $"Bound {meta.Label} to {KeybindingSlotHelper.FormatToken(newToken)}.");
            Rebuild();
        }

        /// <summary>
        /// Keybindings use a flat layout: basic and advanced sections are joined with no accordion,
        /// and every row is a two-slot binding row. "Reset All Keys" resets only this tab through
        /// the model.
        /// </summary>
        private void BuildKeybindingsTab()
        {
            var header = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            header.AddThemeConstantOverride("separation", 8);
            _list.AddChild(header);

            var description = MakeLabel("Click a Primary or Secondary slot to bind a key or mouse button. Esc cancels; Delete or right-click clears.");
            description.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            description.AddThemeFontSizeOverride("font_size", Mathf.Max(11, _fontSize - 3));
            description.AddThemeColorOverride("font_color", LauncherTokens.SepiaInk);
            header.AddChild(description);

            var resetAll = new Button { Text = "Reset All Keys" };
            StyleCompactButton(resetAll);
            resetAll.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            resetAll.Pressed += () =>
            {
                CancelKeyCapture();
                _model.ResetTabToDefaults(SettingsTab.Keybindings);
                UpdateStatusText("Reset all keybindings to defaults.");
                Rebuild();
            };
            header.AddChild(resetAll);

            var (basicSections, advancedSections) = _model.BuildTabSections(SettingsTab.Keybindings);
            foreach (var (sectionName, definitions) in basicSections.Concat(advancedSections))
            {
                var card = BuildSectionCard(sectionName);
                foreach (var definition in definitions)
                {
                    AddKeybindingRowForDefinition(card, definition);
                }
                _list.AddChild(card);
            }
        }

        /// <summary>
        /// Builds a binding row with Primary and Secondary slot buttons. A category starting with
        /// "Controls: " marks a mod binding. Other settings named "key_..." are matched to a game
        /// key action by the rest of the name, for example "key_jump" to "jump". That action
        /// supplies the normalized binding and the test of whether the value is its default.
        /// </summary>
        private void AddKeybindingRowForDefinition(VBoxContainer parent, RuntimeCVarDefinition definition)
        {
            var meta = DesktopSettingMetadata.Classify(definition);
            bool isModBinding = definition.Category.StartsWith("Controls: ", StringComparison.Ordinal);

            var current = _model.Values.TryGetValue(definition.Name, out var curVal) ? curVal : definition.DefaultValue;
            GameInput.KeyAction? legacyAction = null;
            if (!isModBinding && definition.Name.StartsWith("key_", StringComparison.Ordinal))
            {
                var actionName = definition.Name.Substring(4);
                foreach (var action in GameInput.KeyActions)
                {
                    if (action.Name == actionName)
                    {
                        legacyAction = action;
                        break;
                    }
                }
            }

            var normalized = legacyAction?.Bound(current) ?? current;
            // For a game action, the reset shows whenever the value differs from that action's
            // default. For other bindings, any non-blank value counts as changed, since blank
            // stands for the default.
            var resetVisible = legacyAction.HasValue
                ? !legacyAction.Value.IsDefault(current)
                : !string.IsNullOrEmpty(current.Trim());

            List<string> tokens;
            // A mod binding with an empty value means "use the mod's default". The slots then show
            // the default hint parsed from the description.
            if (isModBinding && string.IsNullOrEmpty(current.Trim()))
            {
                var hint = KeybindingSlotHelper.ExtractModDefaultHint(definition.Description);
                tokens = string.IsNullOrEmpty(hint) ? new List<string>() : KeybindingSlotHelper.ParseTokens(hint, string.Empty, isModBinding: false);
            }
            else
            {
                tokens = KeybindingSlotHelper.ParseTokens(normalized, definition.DefaultValue, isModBinding: isModBinding);
            }

            // An absent slot shows "—", the caption that marks an empty slot elsewhere. Extra
            // tokens beyond two are counted on the second caption; four tokens give something like
            // "B (+2)".
            string p1 = tokens.Count > 0 ? KeybindingSlotHelper.FormatToken(tokens[0]) : "—";
            string p2 = tokens.Count > 1 ? KeybindingSlotHelper.FormatToken(tokens[1]) : "—";
            if (tokens.Count > 2)
            {
                p2 += $" (+{tokens.Count - 2})";
            }

            var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", 5);
            parent.AddChild(row);

            var nameLabel = MakeLabel(meta.Label);
            nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            nameLabel.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 1));
            nameLabel.TooltipText = BuildTooltip(definition, meta);
            row.AddChild(nameLabel);

            var badgeControl = MakeOwnerTitleBadge(definition.OwnerTitle);
            if (badgeControl != null)
            {
                row.AddChild(badgeControl);
            }

            // A mod binding's reset tooltip shows the default parsed from its description, or "Mod
            // Default" when none is found.
            string defaultDisplayHint = isModBinding ? (KeybindingSlotHelper.ExtractModDefaultHint(definition.Description) ?? "Mod Default") : definition.DefaultValue;
            var resetBtn = BuildInlineResetButton(
                resetVisible,
                () =>
                {
                    CancelKeyCapture();
                    // Writes the definition default directly rather than through Commit, so none
                    // of Commit's preset and note refreshes run; the rebuild redraws the row.
                    _model.Values[definition.Name] = definition.DefaultValue;
                    _model.Save();
                    UpdateStatusText($"Reset {meta.Label} to default ({defaultDisplayHint}).");
                    Rebuild();
                },
                defaultDisplayHint);
            row.AddChild(resetBtn);

            var wrapper = new HBoxContainer
            {
                CustomMinimumSize = new Vector2(ControlColumnWidth, 0)
            };
            wrapper.AddThemeConstantOverride("separation", LauncherScale.Px(6));
            wrapper.AddChild(BuildSlotButton(definition, 0, p1, isModBinding, meta.Label));
            wrapper.AddChild(BuildSlotButton(definition, 1, p2, isModBinding, meta.Label));
            row.AddChild(wrapper);
        }

        /// <summary>
        /// Creates one slot button. A right click clears that slot right away, but only when no
        /// capture is pending. A normal press starts a capture on this button after cancelling any
        /// other. The current caption is saved in the capture so Esc or a cancel can put it back.
        /// </summary>
        private Button BuildSlotButton(RuntimeCVarDefinition definition, int slotIndex, string caption, bool isModBinding, string actionLabel)
        {
            bool isEmpty = caption == "—";
            var btn = new Button
            {
                Text = caption,
                ClipText = true,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(LauncherScale.Px(76), 0),
                TooltipText = $"{actionLabel} ({(slotIndex == 0 ? "Primary" : "Secondary")})\nLeft-click to rebind; right-click to clear slot."
            };
            Apply(btn);
            btn.AddThemeFontSizeOverride("font_size", Mathf.Max(11, _fontSize - 3));
            StyleKeySlotButton(btn, false, isEmpty);

            btn.GuiInput += (InputEvent @event) =>
            {
                if (@event is InputEventMouseButton mouseBtn && mouseBtn.Pressed && mouseBtn.ButtonIndex == MouseButton.Right && _activeCapture == null)
                {
                    // AcceptEvent stops the right click from also reaching the button as a press.
                    btn.AcceptEvent();
                    string currentVal = _model.Values.TryGetValue(definition.Name, out var v) ? v : definition.DefaultValue;
                    string updated = KeybindingSlotHelper.UpdateSlot(currentVal, definition.DefaultValue, isModBinding, slotIndex, null);
                    _model.Values[definition.Name] = updated;
                    _model.Save();
                    UpdateStatusText($"Cleared {(slotIndex == 0 ? "primary" : "secondary")} binding for {actionLabel}.");
                    Rebuild();
                }
            };

            btn.Pressed += () =>
            {
                // Pressing the button that is already listening is ignored, so the "Press key..."
                // prompt is not saved as the caption to restore.
                if (_activeCapture?.TargetButton == btn)
                {
                    return;
                }

                CancelKeyCapture(); // Reset any other active captures
                btn.Text = "Press key...";
                StyleKeySlotButton(btn, true, false);
                _activeCapture = new ActiveKeyCapture(definition, slotIndex, btn, caption, isModBinding);
                UpdateStatusText($"Listening for {actionLabel} — press any key or mouse button (Esc cancels, Delete clears).");
            };

            return btn;
        }

        /// <summary>
        /// Three looks: capturing uses an emerald fill with a bright gold border; an empty slot
        /// uses faded parchment and sepia text; a bound slot uses lit parchment and walnut text.
        /// While capturing, hover keeps the capture colors, so the prompt does not flicker under
        /// the cursor.
        /// </summary>
        private void StyleKeySlotButton(Button button, bool capturing, bool empty)
        {
            var normal = new StyleBoxFlat
            {
                BgColor = capturing ? LauncherTokens.Emerald : (empty ? new Color(LauncherTokens.Parchment, 0.55f) : LauncherTokens.ParchmentLit),
                BorderColor = capturing ? LauncherTokens.GoldBright : new Color(LauncherTokens.Gold, empty ? 0.30f : 0.60f),
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 6, ContentMarginRight = 6,
                ContentMarginTop = 3, ContentMarginBottom = 3
            };
            normal.SetBorderWidthAll(1);
            var hover = (StyleBoxFlat)normal.Duplicate(false);
            if (!capturing)
            {
                hover.BorderColor = LauncherTokens.Gold;
                hover.BgColor = LauncherTokens.ParchmentRaised;
            }

            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            button.AddThemeStyleboxOverride("pressed", hover);
            button.AddThemeStyleboxOverride("focus", hover);
            var textColor = capturing ? LauncherTokens.Cream : (empty ? LauncherTokens.Sepia : LauncherTokens.Walnut);
            button.AddThemeColorOverride("font_color", textColor);
            button.AddThemeColorOverride("font_hover_color", capturing ? Colors.White : LauncherTokens.Oak);
            button.AddThemeColorOverride("font_pressed_color", textColor);
            button.AddThemeColorOverride("font_focus_color", textColor);
        }
    }
}
