using System;
using System.Collections.Generic;
using System.Numerics;
using Peldelix.Models;

namespace Peldelix.Ui;

/// <summary>
/// What the guest is showing right now, in presentation terms.
///
/// The default implementation is <see cref="Engine_UiAuthoredSource"/>; every member here
/// reports nothing.
/// </summary>
public abstract class Engine_UiSource
{
    /// <summary>True when the guest's UI state is live.</summary>
    public virtual bool IsLive => false;

    /// <summary>
    /// Every static reader goes through this property, so assigning a new source switches what all
    /// callers see at once.
    /// </summary>
    public static Engine_UiSource Current { get; set; } = new Engine_UiAuthoredSource();

    /// <summary>
    /// Each call returns a new empty list, so callers may keep or change the result.
    /// </summary>
    public virtual List<Engine_UiModel.Presentation> GetPresentations() => [];

    /// <summary>
    /// The default fade has every field at its zero value.
    /// </summary>
    public virtual Engine_UiModel.ScreenFade GetScreenFade() => default;

    /// <summary>The in-game screen groups; null when not reported.</summary>
    public virtual Engine_UiModel.InGameScreens? GetInGameScreens() => null;

    /// <summary>The dash menu rows, with the generation they belong to.</summary>
    public virtual List<Engine_UiModel.MenuRow> GetMenuRows(out ulong generation)
    {
        // No rows come with generation 0.
        generation = 0;
        return [];
    }

    /// <summary>The presentation's root screen id — uint.MaxValue = unknown.</summary>
    public virtual uint MenuScreenId() => uint.MaxValue;

    /// <summary>The message popup — null when closed.</summary>
    public virtual Engine_UiModel.MenuBoxState? GetMenuBox() => null;

    /// <summary>The modal dialog's message object, 0 when its box is closed.</summary>
    public virtual uint DisplayBoxAddress()
        => Engine_UiStatedBoxes.Current.Showing?.Address ?? 0;

    /// <summary>The modal dialog's kind, or uint.MaxValue when it is closed.</summary>
    public virtual uint DisplayBoxScreen() => uint.MaxValue;

    /// <summary>In gameplay, from the view. Null on the dash.</summary>
    public virtual Engine_UiModel.PauseState? GetPauseState() => null;

    /// <summary>The map's markers.</summary>
    public virtual List<Engine_UiModel.MapMarker> GetMapMarkers() => [];

    /// <summary>
    /// The HUD's normalized meter strengths by address. Meter addresses absent from the
    /// result are hidden.
    /// </summary>
    public virtual Dictionary<uint, float> GetHudMeters() => [];

    /// <summary>Where each HUD pulser's wave stands.</summary>
    public virtual Dictionary<uint, HudPulser> GetHudPulsers() => [];

    /// <summary>
    /// The HUD's text labels by address. Labels absent from the result are not drawn.
    /// </summary>
    public virtual Dictionary<uint, string> GetHudTexts() => [];

    /// <summary>The resolved HUD text addresses by player.</summary>
    public virtual Dictionary<uint, uint> GetHudScriptTexts() => [];

    /// <summary>The script-driven HUD meters' normalized values, by component address.</summary>
    public virtual Dictionary<uint, float> GetHudScriptMeters() => [];

    /// <summary>
    /// Fills all five HUD out-buffers in one read. False when the guest reported nothing,
    /// so the caller falls back to the per-call getters.
    /// </summary>
    public virtual bool FillHud(Dictionary<uint, float> meters, Dictionary<uint, HudPulser> pulsers, Dictionary<uint, string> texts, Dictionary<uint, float> scriptMeters, Dictionary<uint, uint> scriptTexts) => false;

    /// <summary>
    /// The default save state has every field at its zero value.
    /// </summary>
    public virtual Engine_UiModel.SaveState GetSaveState() => default;

    /// <summary>The shipped languages, in the order the guest reports.</summary>
    public virtual List<Engine_UiModel.Language> GetLanguages() => [];

    /// <summary>
    /// The achievement unlocks in guest order — <see cref="Engine_UiModel.AchievementUnlock.Sequence">sequence</see>
    /// greater than a read point, at most <paramref name="max"/>.
    /// </summary>
    public virtual Engine_UiModel.AchievementUnlock[] GetAchievementUnlocks(ulong afterSequence, int max = 16) => [];

    /// <summary>The title's shipped XDBF, for fields nothing overrides.</summary>
    public virtual byte[] GetTitleXdbf() => null;

    /// <summary>Hands back the achievement ids with the FILETIME each was granted.</summary>
    public virtual void SetAchievementUnlocks(uint[] ids, ulong[] unlockFiletimes) { }

    /// <summary>
    /// The achievements screen's request counter — advances on every request, so asking
    /// for the same view twice still proves a reply.
    /// </summary>
    public virtual uint GetAchievementsUiRequests() => 0;

    /// <summary>Takes the guest's pending image-call records.</summary>
    public virtual List<Engine_UiModel.GuiNativeCall> TakeGuiNativeCalls() => [];

    /// <summary>Cumulative count, counted image ids, and bytes.</summary>
    public virtual (ulong Calls, uint Ids, uint Bytes) GuiNativeCounters() => (0, 0, 0);

    /// <summary>True while a populate chain is in flight.</summary>
    public virtual bool MenuPopulating() => false;

    /// <summary>
    /// Posts one named frontend action for the host loop. 0 = posted; any other code is
    /// the implementation's refusal.
    /// </summary>
    public virtual uint PostFrontEndAction(string name) => 0;

    /// <summary>Answers the message popup with a choice.</summary>
    public uint MenuBoxAnswer(int answer) => PostFrontEndAction("MenuBoxAnswer:" + Math.Max(0, answer));

    /// <summary>Selects a row in the message popup.</summary>
    public uint MenuBoxSelect(int option) => PostFrontEndAction("MenuBoxSelect:" + Math.Max(0, option));

    /// <summary>The keys the modal dialog reads.</summary>
    public enum BoxAction
    {
        /// <summary>
        /// DisplayBoxAction posts these numeric values as they stand, so renumbering a member
        /// changes the action the guest receives.
        /// </summary>
        Up = 28,
        Down = 29,
        Dismiss = 36,
        Confirm = 46,
        Cancel = 47,
    }

    /// <summary>
    /// Posts a box key, naming the shown dialog when one is open.
    /// </summary>
    public uint DisplayBoxAction(BoxAction action)
    {
        // An address of 0 means no dialog is showing, so the key is posted without a target.
        // Otherwise the address follows as eight uppercase hex digits: 0x1A2B with Confirm posts
        // "BoxAction:46@00001A2B".
        uint did = DisplayBoxAddress();
        return did == 0 ? PostFrontEndAction($"BoxAction:{(int)action}")
                        : PostFrontEndAction($"BoxAction:{(int)action}@{did:X8}");
    }

    /// <summary>Posts a screen action code. 0 = posted.</summary>
    public virtual uint ScreenAction(uint code) => 0;

    /// <summary>Posts a per-item menu event. Returns the bridge's code.</summary>
    public virtual uint MenuEvent(string name, int eventType, uint id) => 0;

    /// <summary>States the highlighted row.</summary>
    public virtual void StateHighlightedRow(uint screen, int eventType, int id, string name, string label) { }

    /// <summary>Selects a pause screen tab. False on this implementation.</summary>
    public virtual bool PauseTabSelect(uint tab) => false;

    /// <summary>Assigns a spell to a slot for a player; -1 = empty.</summary>
    public virtual uint AssignSpell(int slot, int spell, int player = 1) => 0;

    /// <summary>Where a HUD pulser's phase stands and whether it runs.</summary>
    public readonly record struct HudPulser(float Phase, bool Running);
}
