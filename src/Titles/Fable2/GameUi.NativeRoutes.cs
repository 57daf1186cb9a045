/*
 * Connects the guest's GUI natives to host-side models, and runs the per-frame work that keeps
 * those models on screen. RoutePredicates and RouteNotYetOwned register handlers on _guiNatives. A
 * handler resolves text through the presentation's string table and forwards it to _boxes,
 * _widgets or _screens; natives left to the guest only get a recorded reason through Observe.
 * StateJobMultiplier and StepMiniGameTally push model changes to the HUD each frame, and
 * LeaveGuiNativeModels resets that state. DriveFrontEndHostBox and DriveFrontEndHostPage show a
 * pending host question or notice on the front end and set flags for every view they hide, so
 * CloseFrontEndHostBox can restore exactly those views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    // The None answers the guest reads back every frame, and the natives whose
    // presentation the host draws itself.
    void RoutePredicates()
    {
        // A result that is empty or equal to the key counts as a miss, and the headline is shown
        // with empty text, so a raw key never reaches the screen. Arguments 1 and 2 pass through
        // unchanged.
        _guiNatives.Register("DisplayHeadlineText", call =>
        {
            string key = call.Argument(0).Text;
            string text = Engine_UiGuiText.Resolve(key, _presentation?.Strings);
            bool resolved = text.Length != 0 && !string.Equals(text, key, StringComparison.Ordinal);
            _boxes.ShowHeadline(resolved ? text : string.Empty, call.Argument(1).Number, call.Argument(2).Boolean);
        });
        _guiNatives.Register("ClearHeadlineText", _ => _boxes.ClearHeadline());
        _guiNatives.Register("SetTopBoxHidden", call => _boxes.SetTopBoxHidden(call.Argument(0).Boolean));
        // The cast truncates toward zero, so a level of 2.7 from the guest states level 2.
        _guiNatives.Register("SetJobMultiplierLevel", call => _boxes.SetJobMultiplier((int)call.Argument(0).Number));
        _guiNatives.Register("TurnJobMulitplierOff", call => _boxes.TurnJobMultiplierOff(call.Argument(0).Boolean));
        _guiNatives.Register("SetShouldDrawPlayerIcons", call => _hud?.Values.StatePlayerIconsDrawn(call.Argument(0).Boolean));

        // None of these meter natives gets a handler; each only has its reason recorded, and
        // drawing relies on reading the guest's meter object back.
        foreach (string name in new[] { "TurnOnExpressionMeter", "TurnOffExpressionMeter", "StartExpressionMeterPip", "StartBarJobFill", "TurnOnExpressionStaticFill", "TurnOnExpressionDynamicFill", "SetLowFillColour", "SetMedFillColour", "SetHighFillColour", "SetFillColourPercentages" })
        {
            _guiNatives.Observe(name, "the meter object is the guest's and is read back for drawing");
        }

        // Argument 0 is a table. Each golf setting is read from it by field name, with the
        // fallback value written beside that name.
        _guiNatives.Register("DisplayGolfSwingMeter", call =>
        {
            Engine_UiModel.GuiNativeArgument settings = call.Argument(0);
            _widgets.ConfigureGolf(
                settings.FieldNumber("BarSizePixels", 1f),
                settings.FieldNumber("SweetSpotMinSizePercentage", 0.02f),
                settings.FieldNumber("SweetSpotInitialSizePercentage", 0.02f),
                settings.FieldNumber("SweetSpotShrinkPixelsPerSecond", 0.05f),
                settings.FieldNumber("SweetSpotMovementPixelsPerSecond", 1f),
                settings.FieldBoolean("IsPressToClose", false));
        });
        _guiNatives.Register("CloseGolfSwingMeter", _ => _widgets.CloseGolf());

        // Both mini game captions are resolved before TurnOnMiniGame sees them.
        _guiNatives.Register("TurnOnMiniGameComplete", call =>
            _widgets.TurnOnMiniGame(
                Engine_UiGuiText.Resolve(call.Argument(0).Text, _presentation?.Strings),
                Engine_UiGuiText.Resolve(call.Argument(1).Text, _presentation?.Strings)));
        _guiNatives.Register("TurnOffMiniGameComplete", _ => _widgets.TurnOffMiniGame());
        // The label is resolved and the amount is truncated to an int before it is added to the
        // tally.
        _guiNatives.Register("AddAmountToMiniGameComplete", call =>
            _widgets.AddMiniGameAmount(Engine_UiGuiText.Resolve(call.Argument(0).Text, _presentation?.Strings), (int)call.Argument(1).Number));

        // The gold amount and the resolved caption key travel separately, and the screen combines
        // them.
        _guiNatives.Register("SetGoldRewardInEpilogueScreen", call =>
            _screens.SetEpilogueGold((int)call.Argument(0).Number, Engine_UiGuiText.Resolve("GUI_QUEST_COMPLETION_GOLD", _presentation?.Strings)));
        _guiNatives.Register("AddItemRewardToEpilogueScreen", call =>
            _screens.AddEpilogueReward(Engine_UiGuiText.Resolve(call.Argument(0).Text, _presentation?.Strings)));

        // The first five arguments go through ArgumentString, which shares one CallScope among
        // them. Arguments 4 and 5 are also passed as raw text, and the decline caption is resolved
        // from a fixed key.
        _guiNatives.Register("TurnOnNextEpisode", call => { var episode = new CallScope { call = call };
            _screens.ShowEpisode(
                ArgumentString(0, ref episode), ArgumentString(1, ref episode), ArgumentString(2, ref episode), ArgumentString(3, ref episode), ArgumentString(4, ref episode),
                call.Argument(4).Text, call.Argument(5).Text,
                Engine_UiGuiText.Resolve("GUI_SCREEN_EPISODE_DONT_BUY", _presentation?.Strings)); });
        _guiNatives.Register("TurnOffNextEpisode", _ => _screens.HideEpisode());
        _guiNatives.Register("SetLoadingScreenTextTagGroupName", call => _screens.SetLoadingTipGroup(call.Argument(0).Text));

        // Both variants use the fixed 6f duration. The plain form localises from argument 0, and
        // the lifetime form from argument 1, so its argument 0 feeds neither the text nor the
        // duration.
        _guiNatives.Register("DisplayIntermissionScreen", call => _boxes.InfoBoxEx(string.Empty, 6f, Localise(call, 0)));
        _guiNatives.Register("DisplayIntermissionScreenWithLifetime", call => _boxes.InfoBoxEx(string.Empty, 6f, Localise(call, 1)));

        _guiNatives.Register("DisplayDownloadMessageBox", call =>
        {
            // Only the message is resolved; the accept caption and the marketplace offer are
            // stored exactly as the guest passed them.
            Engine_UiGuiBoxes.Box box = _boxes.MessageBoxNamed("DownloadMsgBox", Engine_UiGuiText.Resolve(call.Argument(0).Text, _presentation?.Strings));
            box.AcceptCaption = call.Argument(1).Text;
            box.MarketplaceOffer = call.Argument(2).Text;
        });
        // The amount is truncated, so 250.9 shows as "+250 Gold".
        _guiNatives.Register("DisplayReceivedMoney", call =>
            _boxes.InfoBoxEx("ReceivedMoney", 6f, $"+{(int)call.Argument(0).Number} Gold"));
        // The argument is the share of the price still paid, and the shown discount is 100 minus
        // it. For example, 75 substitutes "25" into the resolved discount template.
        _guiNatives.Register("DisplayReceivedDiscount", call =>
            _boxes.InfoBoxEx("ReceivedDiscount", 6f,
                Engine_UiGuiText.Substitute(
                    Engine_UiGuiText.Resolve("INV_ITEM_DISCOUNT", _presentation?.Strings),
                    new[] { (100 - (int)call.Argument(0).Number).ToString() })));

        // An empty item name states nothing. Otherwise three text slots are keyed by the name, by
        // the name plus a type-title suffix and by the name plus a counter suffix.
        _guiNatives.Register("DisplayCornerBoxTradeItemInfo", call =>
        {
            string name = call.Argument(0).Text;
            if (name.Length == 0)
                return;
            _screens.StateText(name, Engine_UiGuiText.Resolve(call.Argument(1).Text, _presentation?.Strings));
            _screens.StateText(name + "TRADE_ITEM_TYPE_TITLE", Engine_UiGuiText.Resolve("TEXT_DLC1_QUEST_QO750_TRADE_ITEM_TYPE", _presentation?.Strings));
            _screens.StateText(name + "ITEMS_OWNED_AND_NEEDED_COUNTER", Engine_UiGuiText.Resolve("TEXT_DLC1_QUEST_QO750_TRADE_ITEM_NEEDED", _presentation?.Strings));
        });
        // Clears the same three derived slots that DisplayCornerBoxTradeItemInfo fills, and again
        // ignores an empty name.
        _guiNatives.Register("RemoveCornerBoxTradeItemInfo", call =>
        {
            string name = call.Argument(0).Text;
            if (name.Length != 0)
            {
                _screens.StateText(name, string.Empty);
                _screens.StateText(name + "TRADE_ITEM_TYPE_TITLE", string.Empty);
                _screens.StateText(name + "ITEMS_OWNED_AND_NEEDED_COUNTER", string.Empty);
            }
        });
        _guiNatives.Register("PlaySound", call => _screens.PlaySound(call.Argument(0).Text));

        // These predicates get no handler, so the guest answers each one itself; the recorded
        // reasons say which state each answer comes from.
        _guiNatives.Observe("IsFullCutscenePlaying", "a predicate answered from GAME state (the gameflow stack, a gameplay global, or the camera frustum) — nothing the host does can change its answer (gameflow id 7)");
        _guiNatives.Observe("IsMoviePlaying", "a predicate answered from GAME state (the gameflow stack, a gameplay global, or the camera frustum) — nothing the host does can change its answer (gameflow id 9 or 10)");
        _guiNatives.Observe("IsUIActive", "gameflow id 1 or 8, OR IsMoviePlaying, OR the movie player's own state — it reads NO GUI-manager and no renderer state, so drawing the UI elsewhere cannot change it");
        _guiNatives.Observe("IsEntityOnScreen", "pure spatial — the camera frustum against the entity's bounds and its visibility bit; owning it would mean reproducing the guest's camera exactly, for no gain");
        _guiNatives.Observe("IsDeathMingameEnabled", "a flat gameplay global, byte_83496B58 — nothing to do with the UI at all");
        _guiNatives.Observe("IsCounterShown", "a predicate over the guest's OWN UI state, written by the setters beside it — correct only while those setters still run, so neither may be suppressed alone — and its answer depends on the NAME it is passed, which one stored answer per native cannot serve");
        _guiNatives.Observe("IsDisplayBoxActive", "ORs the message-box manager at *(GUI+0x1C)+52 with a 12-channel vector at *(GUI+0x20)+0x58 — and the family cannot be suppressed anyway, because opening a box pushes a GameFlow command that suspends gameplay");
        _guiNatives.Observe("IsQuickMenuOpen", "a raw byte at *(GUI+0x1C)+0x23, returned UNNORMALISED so the Lua truth value is the byte itself; its writers have not been located, so what would keep it correct is unknown");
        _guiNatives.Observe("IsTemporaryDeathScreenEnabled", "reads a field whose ONLY writer is a stub in this build, so it answers the same thing for ever — shipped behaviour, not ours");
        _guiNatives.Observe("DidHeroSurviveTemporaryDeathScreen", "reads a field whose ONLY writer is a stub in this build, so it answers the same thing for ever — shipped behaviour, not ours");
        _guiNatives.Observe("GetFillPercent", "returns a FLOAT, and executes __trap() if the fill vector was never populated — the one predicate here that fails hard rather than answering wrong");
    }

    // Natives whose presentation is already settled elsewhere, or which the
    // host cannot stand in for.
    void RouteNotYetOwned()
    {
        // The five box natives stay with the guest, because the box states itself when its own
        // Open runs.
        foreach (string name in new[] { "DisplayYesNoQuestion", "DisplayPubGameYesNoQuestion", "DisplayQuestPrimaryQuestion", "DisplayNumericAdjusterParams", "DisplayQuestBoxParams" })
        {
            _guiNatives.Observe(name, "builds and queues a display box; the box's own class Open states it when it shows (@DisplayBox.Open, display_box_hooks.cpp)");
        }

        // Both natives overwrite one static slot with the text localised from argument 1 and the
        // arguments after it, so the last call wins.
        _guiNatives.Register("DisplayAcceptanceBox", call => Engine_UiStatedSurface.StatedDisplayText = Localise(call, 1));
        _guiNatives.Register("DisplayButtonBox", call => Engine_UiStatedSurface.StatedDisplayText = Localise(call, 1));

        // Routing these would duplicate a screen that already has its own surface.
        foreach (string name in new[] { "DisplayCrimeScreen", "DisplayShopScreen", "DisplayRealEstateScreen", "DisplayReceivedItem" })
        {
            _guiNatives.Observe(name, "opens a screen that is ALREADY owned by its own surface — the native still opens it, and routing this would stand a second copy up beside the first");
        }

        _guiNatives.Observe("SetLoadingScreenBackgroundName", "stored and round-tripped through the savegame, and read by NOTHING — the loading screen's frame comes from a different hardcoded global");

        // FadeElement receives a mode: 1 fades in, 2 fades out fast and 3 fades out slowly.
        _guiNatives.Register("FadeElementIn", call => FadeElement(call, 1));
        _guiNatives.Register("FadeElementOutFast", call => FadeElement(call, 2));
        _guiNatives.Register("FadeElementOutSlow", call => FadeElement(call, 3));

        // The index initialiser assigns through the indexer, so a repeated name would silently
        // replace the earlier reason instead of throwing.
        var reasons = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ShowGDCUI"] = "a PERMANENT NO-OP in this build — it stores through byte_83496AEF, which is 0 in the image and whose only cross-reference in the whole binary is that read, so the store never executes",
            ["DisplayDivorceMessage"] = "takes an ENTITY userdata, not a value — the same reason DisplayReceivedItem cannot be routed off its arguments",
            ["SetGhosting"] = "(screenId, itemName, ghosted) — it stages String1/Float1 and runs the chunk `g_Menu:SetItemGhosting()`, which the ABI 82 chunk capture ALREADY carries, so routing it here would apply the same statement twice",
            ["SetHUDSuggestionMode"] = "writes the `HUDDPadMenu` widget's mode, `*(*(GUI+32)+56) = r3` (`Lua_GUI_SetHUDSuggestionMode` 0x82306508, disc 0x82908130). Its readers test `== 2`: the d-pad's open (`sub_823D2A68`, disc `sub_824067C0`) then opens the ring even while disabled, and an expression start (`sub_82413BB8`) shuts it. The open and the close are the widget's own GoToSlide on `dpad.dpad.dpadmenu`, already drawn from its statement",
            ["SetDPadEnabled"] = "writes `dpad+32` and calls `sub_823D2898` (`Lua_GUI_SetDPadEnabled` 0x82305FC8, disc 0x82907BF0 / `sub_824065F0`): an open or opening ring (`dpad+24` 1 or 2) that is no longer enabled closes through `sub_823D2B50` (disc `sub_824068A8`) — GoToSlide 1 on `dpad.dpad.dpadmenu`, already drawn from its statement — and releases input blocks 185 and 186",
            ["PlayFullCutscene"] = "pushes a gameflow command (id 7); the push SUSPENDS the incumbent state, which is how starting a cutscene aborts a playing movie — a consequence a host reproducing only the picture would lose",
            ["StopFullCutscene"] = "sub_82318800(list, 7) — removes the cutscene state by id and resumes whatever it suspended; the gameflow stack is the guest's and nothing host-side stands in for it",
            ["SetInteractiveCutsceneMode"] = "one byte, `stb r3, 9(elemMgr)` at 0x8230615C — but NOTHING that reads it has been found, so what owning it would change is unknown",
            ["SetInteractiveCutsceneBorder"] = "one byte, `stb r3, 0xA(elemMgr)` at 0x82306174 — same as the mode byte beside it, and with the same gap: no reader located",
            ["AddWorldIcon"] = "only a request: the icons are stated at their own Init, Update and destructor (world_icon_hooks.cpp, PeldelixHostGetWorldSprites)",
            ["AddWorldIconWithOffset"] = "only a request: the icons are stated at their own entries",
            ["RemoveWorldIcon"] = "only a request: the icons are stated at their own entries",
            ["FillWorldIconSetEyeIsOpen"] = "only a request: the icons are stated at their own entries",
            ["SetExperienceShouldShowAbilities"] = "a BOOL at +0 of the `HUDExperience` widget (`stb r3, 0(r9)` at 0x82307510), not a flag on any screen — the guest's save serialiser names it `HUDExperience/ShouldShowAbilities`, so it also round-trips through the save. It is NOT a dead write: `lbz r11, 0(r30)` at 0x822CF40C gates the `HUDSuggestionLevelUp` publish, so clearing it suppresses the spend-experience prompt. That prompt goes to binding registry 8 and we walk 1 and 6 only, so there is nothing host-side for it to reach yet",
        };
        // Each pair is deconstructed and observed. Nothing here depends on the order in which the
        // dictionary yields its entries.
        foreach (var (name, reason) in reasons)
        {
            _guiNatives.Observe(name, reason);
        }

        // These six share one empty implementation, so they are observed under a single reason.
        foreach (string name in new[] { "DisplayFastTravelScreen", "AddHealthBar", "RemoveHealthBar", "SetTemporaryDeathScreenEnabled", "ModifyTemporaryDeathScreenPercentage", "SetCutsceneVignette" })
        {
            _guiNatives.Observe(name, "its implementation is a bare `blr` in this build — the native does nothing, and all six stubs share that one function so a call through it cannot be attributed");
        }
    }

    /// <summary>
    /// Reads argument 0 as bare hexadecimal; HexNumber accepts no "0x" prefix, so "1A" gives 26 and
    /// "0x1A" gives null. Text that does not parse and zero both give null, so a caller never
    /// receives an address of 0.
    /// </summary>
    static uint? GuestAddress(Engine_UiModel.GuiNativeCall call)
    {
        if (!uint.TryParse(call.Argument(0).Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint address) || address == 0u)
            return null;
        return address;
    }

    // The text argument resolved, with every argument after it substituted in.
    string Localise(Engine_UiModel.GuiNativeCall call, int textIndex)
    {
        string text = Engine_UiGuiText.Resolve(call.Argument(textIndex).Text, _presentation?.Strings);
        IReadOnlyList<Engine_UiModel.GuiNativeArgument> arguments = call.Arguments;
        // With nothing after the text argument, the resolved text is returned with no
        // substitution. The Count <= 0 test is already covered by the test after it.
        if (arguments == null || arguments.Count <= 0 || arguments.Count <= textIndex + 1)
            return text;

        // Substitution values are taken in argument order. For textIndex 1 with arguments [6,
        // "KEY", 3.9, "NAME"], the values are "3" and NAME resolved.
        var values = new List<string>();
        for (int i = textIndex + 1; i < arguments.Count; i++)
        {
            Engine_UiModel.GuiNativeArgument argument = arguments[i];
            switch (argument.Kind)
            {
                // Numbers are truncated to an int before formatting, so no fraction reaches the
                // text.
                case Engine_UiModel.GuiNativeArgumentKind.Number:
                    values.Add(((int)argument.Number).ToString());
                    break;
                // String arguments are treated as keys and resolved; any other kind is passed as
                // its raw text.
                case Engine_UiModel.GuiNativeArgumentKind.String:
                    values.Add(Engine_UiGuiText.Resolve(argument.Text, _presentation?.Strings));
                    break;
                default:
                    values.Add(argument.Text);
                    break;
            }
        }
        return Engine_UiGuiText.Substitute(text, values);
    }

    void StateJobMultiplier(Engine_UiHudStand stand)
    {
        // A new stand has to look its nodes up again and claim the slide and text, so they are
        // stated from here.
        if (!ReferenceEquals(stand, _jobStand))
        {
            _jobRoot = stand.Find(JobMultiplierRoot);
            _jobText = stand.Find(JobMultiplierTextPath);
            // A missing node is warned about once per stand. The check below then stops every
            // frame until the stand changes, so the warning does not repeat.
            if (_jobRoot < 0 || _jobText < 0)
                GD.PushWarning("[job-multiplier] hud.bgf has no Layer.JobMultiplier / Group.Text; the multiplier is not drawn");
            stand.OwnSlide(_jobRoot);
            stand.OwnText(_jobText);
        }
        if (_jobRoot < 0 || _jobText < 0)
        {
            _jobStand = stand;
            return;
        }

        // A new HUD address restarts the widget at slide 4. LeaveGuiNativeModels sets
        // _jobPresentation to 0, so the next HUD with a nonzero address takes this path.
        if (_hudAddress != _jobPresentation)
        {
            _jobPresentation = _hudAddress;
            _jobSlide = 4;
            stand.StateSlide(_jobRoot, _jobSlide);
        }
        else if (!ReferenceEquals(stand, _jobStand) && _jobSlide > 0)
        {
            stand.StateSlide(_jobRoot, _jobSlide);
            if (_boxes.JobMultiplierText.Length != 0)
                stand.StateText(_jobText, _boxes.JobMultiplierText);
        }
        _jobStand = stand;

        // JobMultiplierMoves acts as a change counter; a value equal to the last one seen means
        // the model has not changed since the last state.
        if (_boxes.JobMultiplierMoves == _jobMoves)
            return;
        _jobMoves = _boxes.JobMultiplierMoves;
        _jobSlide = _boxes.JobMultiplierSlide;
        stand.StateSlide(_jobRoot, _jobSlide);
        if (_boxes.JobMultiplierText.Length != 0)
            stand.StateText(_jobText, _boxes.JobMultiplierText);
        GD.Print($"[job-multiplier] level {_boxes.JobMultiplier}: slide {_jobSlide}, text '{_boxes.JobMultiplierText}'");
    }

    /// <summary>
    /// The model is reset first, then _jobMoves is synced to the reset counter. Without that sync,
    /// the next StateJobMultiplier would replay the reset as a change.
    /// </summary>
    void LeaveGuiNativeModels()
    {
        _boxes.ResetJobMultiplier();
        _jobPresentation = 0u;
        _jobMoves = _boxes.JobMultiplierMoves;
        _jobSlide = 0;
        _widgets.TurnOffMiniGame();
    }

    // The mini game's tally stays up only while the pause record carries the
    // mini game's screen id.
    void StepMiniGameTally()
    {
        // Unsigned subtraction wraps, so elapsed stays right across counter overflow: a last frame
        // of 0xFFFFFFFE and a current frame of 1 give 3. The mark moves even while the tally is
        // down, so reopening it does not step a large gap.
        uint frame = Engine_GuestFrame.Frame;
        uint elapsed = frame - _tallyFrame;
        _tallyFrame = frame;
        if (!_widgets.MiniGameUp)
            return;

        Engine_UiModel.PauseState? pause = HostBridge.GetPauseState();
        // Observing the screen can close the tally, which is why MiniGameUp is checked a second
        // time before stepping.
        _widgets.ObserveMiniGameScreen(pause.HasValue && pause.Value.ScreenId == MiniGameScreenId);
        if (!_widgets.MiniGameUp)
        {
            GD.Print("[minigame] screen 11 left: the tally closed");
            return;
        }
        _widgets.StepMiniGame(elapsed);
    }

    // A host question or notice drawn on the front end in the warning view,
    // with the menus behind it hidden until it closes.
    bool DriveFrontEndHostBox(double delta)
    {
        // A pending question takes precedence over a notice, and the body follows the same choice.
        bool isQuestion = Engine_UiHostBoxes.Question != null;
        string body = Engine_UiHostBoxes.Question ?? Engine_UiHostBoxes.Notice;
        // The host box shows only on the front end, once the UI is revealed and the theme is
        // loaded, and only while no guest dialog or front-end dialog is up.
        bool show = body != null && !HostBridge.IsInGame && IsRevealed
            && _presentation?.Theme != null && !_guestDialogShown
            && !Fable2UiSource.Active.GetFrontEndDialog().HasValue
            && (_hostBoxShown != null || _warningView is not { Visible: true });
        if (!show)
        {
            CloseFrontEndHostBox();
            return false;
        }

        // A titled question is drawn in the page book instead, and a book left open by an earlier
        // titled question is closed before the plain view is used.
        if (isQuestion && Engine_UiHostBoxes.PageTitle != null)
            return DriveFrontEndHostPage(delta, body);
        if (_hostPageBook.IsOpen)
            _hostPageBook.Close();

        // The warning view is adopted lazily from the theme. If adoption fails, false lets the
        // caller carry on as if no box were showing.
        if (_warningView is null)
            AdoptWarning(_presentation.Theme);
        if (_warningView is null)
            return false;

        string accept = isQuestion ? Engine_UiHostBoxes.AcceptCaption : null;
        string cancel = isQuestion ? Engine_UiHostBoxes.CancelCaption : null;
        string shown = $"{(isQuestion ? "Q" : "N")}\u0001{body}\u0001{accept}\u0001{cancel}";
        if (shown != _hostBoxShown)
        {
            _hostBoxShown = shown;
            Engine_UiPaperBox paper = _warningView.Paper;
            // Bar art is filled in only when the paper has none, so art set by earlier code is
            // kept.
            if (paper != null && paper.BarArt == null)
                paper.BarArt = _presentation.PatternBookFor(Engine_UiReceiveItems.Presentation);
            // A notice has no accept caption and falls back to the "GUI_OK" key.
            _warningView.Show(_presentation.Theme, body, accept ?? "GUI_OK", isQuestion, cancel, null);
            _warningView.AcceptOpens = null;
            GD.Print($"[game-ui] host {(isQuestion ? "question" : "notice")} on the front end — '{body}' — " + _warningView.LastReport);
        }

        // Each view hidden here sets its own flag, so CloseFrontEndHostBox brings back only what
        // this code hid.
        if (_menuView is { Visible: true })
        {
            _menuView.Visible = false;
            _menuHiddenForHostBox = true;
        }
        if (GodotObject.IsInstanceValid(_hostMenuView) && _hostMenuView.Visible)
        {
            _hostMenuView.Visible = false;
            _hostMenuHiddenForHostBox = true;
        }

        // The pad claim is reasserted on every frame that the box is driven.
        Fable2Input.HostUiOwnsPad = true;
        _warningView.Scroll(GameInput.RightStickY, Fable2Input.MenuDirection, delta);
        int click = _warningView.Click();
        // Accept is tested first, so a frame that has both accept and back answers yes. A positive
        // click accepts and a negative click backs out.
        if (Fable2Input.MenuAcceptPressed || click > 0)
        {
            if (isQuestion)
                Engine_UiHostBoxes.Answer(true);
            else
                Engine_UiHostBoxes.Dismiss();
        }
        else if (Fable2Input.MenuBackPressed || click < 0)
        {
            if (isQuestion)
                Engine_UiHostBoxes.Answer(false);
            else
                Engine_UiHostBoxes.Dismiss();
        }
        return true;
    }

    // A host question with a page title, drawn in the front end's page book.
    bool DriveFrontEndHostPage(double delta, string body)
    {
        // The page signature carries the title as well, so a new title with the same body still
        // counts as a change.
        string shown = "P\u0001" + Engine_UiHostBoxes.PageTitle + "\u0001" + body;
        // While the book art cannot be read yet, the question waits: the pad is still claimed and
        // true is returned. The warning is logged once per signature.
        if (!_hostPageBook.IsOpen && !_hostPageBook.Open())
        {
            if (shown != _hostBoxShown)
            {
                _hostBoxShown = shown;
                GD.PushWarning("[game-ui] host page question on the front end — book art not read yet, waiting");
            }
            Fable2Input.HostUiOwnsPad = true;
            return true;
        }

        if (shown != _hostBoxShown)
        {
            _hostBoxShown = shown;
            GD.Print("[game-ui] host question on the front end's page book — '" + Engine_UiHostBoxes.PageTitle + "'");
        }

        if (_menuView is { Visible: true })
        {
            _menuView.Visible = false;
            _menuHiddenForHostBox = true;
        }
        if (GodotObject.IsInstanceValid(_saveCardView) && _saveCardView.Visible)
        {
            _saveCardView.Visible = false;
            _fanHiddenForHostBox = true;
        }
        if (GodotObject.IsInstanceValid(_hostMenuView) && _hostMenuView.Visible)
        {
            _hostMenuView.Visible = false;
            _hostMenuHiddenForHostBox = true;
        }

        Fable2Input.HostUiOwnsPad = true;
        PointerPage(_hostPageBook.Book);
        // Accept comes from the pad or from a pointer hit on the book's list.
        if (_hostPageBook.Drive(Fable2Input.MenuDirection, Fable2Input.MenuAcceptPressed || PointerList(_hostPageBook.View), Fable2Input.MenuBackPressed, false, delta, 0f))
            ReportMenuView(_hostPageBook.View);
        // A book that closes while its question is still pending answers no, the same as backing
        // out.
        if (!_hostPageBook.IsOpen && Engine_UiHostBoxes.PageTitle != null)
            Engine_UiHostBoxes.Answer(false);
        return true;
    }

    void CloseFrontEndHostBox()
    {
        // With nothing shown this returns at once, so calling it every frame from
        // DriveFrontEndHostBox costs nothing.
        if (_hostBoxShown == null)
            return;
        _hostBoxShown = null;

        // Each view is checked with IsInstanceValid before it is touched, because a freed Godot
        // object must not be used.
        if (_warningView is not null && GodotObject.IsInstanceValid(_warningView))
        {
            _warningView.Visible = false;
            _warningView.Release();
        }
        if (_hostPageBook.IsOpen)
            _hostPageBook.Close();

        // Each flag is cleared whether or not its view still exists, so a stale flag cannot
        // restore a view later.
        if (_menuHiddenForHostBox && _menuView is not null && GodotObject.IsInstanceValid(_menuView))
            _menuView.Visible = true;
        _menuHiddenForHostBox = false;

        if (_fanHiddenForHostBox && _saveCardView is not null && GodotObject.IsInstanceValid(_saveCardView))
            _saveCardView.Visible = true;
        _fanHiddenForHostBox = false;

        if (_hostMenuHiddenForHostBox && _hostMenuView is not null && GodotObject.IsInstanceValid(_hostMenuView))
            _hostMenuView.Visible = true;
        _hostMenuHiddenForHostBox = false;
    }
}
