/*
 * Supplies Fable III UI data, including screen fade, HUD meters, pulsers and texts, languages,
 * achievement unlocks, the title XDBF bytes and GUI native call records, by forwarding each
 * override straight to HostBridge. Consumers reach it through Engine_UiSource.Current once Install
 * has assigned an instance.
 */
using Peldelix.Host;
using Peldelix.Ui;
namespace Peldelix.Titles.Fable3;
/// <summary>
/// Fable III implementation of the host-agnostic <see cref="Engine_UiSource"/>, wired
/// to HostBridge. It holds no state of its own; every accessor delegates to the bridge.
/// </summary>
public sealed class Fable3UiSource : Engine_UiSource
{
    /// <summary>Installs this source as the process-global provider.</summary>
    public static void Install() => Engine_UiSource.Current = new Fable3UiSource();
    /// <summary>
    /// Constant true; nothing is checked before the bridge is queried.
    /// </summary>
    public override bool IsLive => true;
    public override Engine_UiModel.ScreenFade GetScreenFade() => HostBridge.GetScreenFade();
    public override System.Collections.Generic.Dictionary<uint, float> GetHudMeters() => HostBridge.GetHudMeters();
    public override System.Collections.Generic.Dictionary<uint, Engine_UiSource.HudPulser> GetHudPulsers() => HostBridge.GetHudPulsers();
    public override System.Collections.Generic.Dictionary<uint, string> GetHudTexts() => HostBridge.GetHudTexts();
    public override System.Collections.Generic.List<Engine_UiModel.Language> GetLanguages() => HostBridge.GetLanguages();
    /// <summary>
    /// A call made through an Engine_UiSource reference uses the base method's default for max, not
    /// this 16, because C# picks defaults from the static type.
    /// </summary>
    public override Engine_UiModel.AchievementUnlock[] GetAchievementUnlocks(ulong afterSequence, int max = 16) => HostBridge.GetAchievementUnlocks(afterSequence, max);
    /// <summary>
    /// Null is passed through from the bridge unchanged.
    /// </summary>
    public override byte[]? GetTitleXdbf() => HostBridge.GetTitleXdbf();
    /// <summary>
    /// No check here that the ids and unlockFiletimes arrays match in length.
    /// </summary>
    public override void SetAchievementUnlocks(uint[] ids, ulong[] unlockFiletimes) => HostBridge.SetAchievementUnlocks(ids, unlockFiletimes);
    public override uint GetAchievementsUiRequests() => HostBridge.GetAchievementsUiRequests();
    public override System.Collections.Generic.List<Engine_UiModel.GuiNativeCall> TakeGuiNativeCalls() => HostBridge.TakeGuiNativeCalls();
    public override (ulong Calls, uint Ids, uint Bytes) GuiNativeCounters() => HostBridge.GuiNativeCounters();
}
