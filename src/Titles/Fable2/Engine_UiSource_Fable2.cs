/*
 * Defines the Fable 2 UI source contract and its live implementation. Fable2UiSource adds
 * title-specific queries and commands on top of Engine_UiSource, each with a do-nothing default.
 * Active gives callers the installed Fable 2 source or, failing that, a shared instance that keeps
 * those defaults. HostUiSource becomes current through Install and forwards nearly every query and
 * command to HostBridge. The exception is GetFrontEndDialog, which follows a chain of guest-memory
 * pointers itself to find a dialog object. Install must run before Active returns the live source.
 */
using System.Collections.Generic;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2
{
    /// <summary>The Fable 2 <see cref="Engine_UiSource"/>s. <see cref="Absent"/> answers with
    /// nothing when no Fable 2 source is current.</summary>
    public abstract class Fable2UiSource : Engine_UiSource
    {
        /// <summary>
        /// In practice this never yields null. When Current is null or is not a Fable 2 source, the
        /// fallback instance answers with null, default, empty lists and no-ops.
        /// </summary>
        public static new Fable2UiSource? Active => Current as Fable2UiSource ?? Absent;
        public virtual FrontEndDialogState? GetFrontEndDialog() => null;
        public virtual Engine_UiModel.SpellAssignState GetSpellAssign() => default;
        public virtual Engine_UiModel.SpellWheelState GetSpellWheel(int player) => default;
        public virtual Engine_UiModel.SpellWheelState GetSpellBlade() => default;
        /// <summary>
        /// Returns a new empty list on each call, so a caller can modify the result without
        /// touching shared state.
        /// </summary>
        public virtual List<Engine_UiModel.MenuChunk> TakeMenuChunks() => new List<Engine_UiModel.MenuChunk>();
        public virtual void SetPredicate(string name, bool value) { }
        public virtual void SetPredicate(string name, float value) { }
        public virtual void SuppressNative(string name) { }
        public virtual void StateListFoldDepth(uint screen, uint depth) { }

        /// <summary>
        /// AbsentSource overrides nothing, so this shared fallback behaves exactly as the defaults
        /// above.
        /// </summary>
        private static readonly Fable2UiSource Absent = new AbsentSource();
        private sealed class AbsentSource : Fable2UiSource;
        /// <summary>
        /// Owner is the guest address of the matched dialog object. Accepting is true when word 6
        /// of that object equals the matched entry's Id.
        /// </summary>
        public readonly record struct FrontEndDialogState(uint Owner, bool Accepting);
    }
    public sealed class HostUiSource : Fable2UiSource
    {
        /// <summary>
        /// Candidate dialog holders, tried in order. DialogBox is the offset from tls to the holder
        /// pointer, Root is the value the dialog's first word must translate to, and Id is the
        /// word-6 value that sets Accepting.
        /// </summary>
        private static readonly (uint DialogBox, uint Root, uint Id)[] DialogOwners =
        [
            (184u, 0x820D0934u, 6u),
            (180u, 0x820D09C4u, 12u)
        ];

        /// <summary>
        /// Each call replaces Current with a new instance, and Active only returns the live source
        /// after this has run.
        /// </summary>
        public static void Install() => Engine_UiSource.Current = new HostUiSource();
        public override bool IsLive => true;

        public override List<Engine_UiModel.Presentation> GetPresentations() => HostBridge.GetPresentations();
        public override Engine_UiModel.ScreenFade GetScreenFade() => HostBridge.GetScreenFade();
        public override Engine_UiModel.InGameScreens? GetInGameScreens() => HostBridge.GetInGameScreens();
        public override List<Engine_UiModel.MenuRow> GetMenuRows(out ulong generation) => HostBridge.GetMenuRows(out generation);
        public override uint MenuScreenId() => HostBridge.GetMenuScreenId();
        public override Engine_UiModel.MenuBoxState? GetMenuBox() => HostBridge.GetMenuBox();

        public override FrontEndDialogState? GetFrontEndDialog()
        {
            // Both globals must read back one word each. A hooks pointer below 0x10000, or a
            // second word whose top byte is zero, ends the lookup with null.
            var hooksP = HostBridge.Peek(HostBridge.GuestAddress(0x83496AC0u), 1);
            var defaultP = HostBridge.Peek(HostBridge.GuestAddress(0x83496AC4u), 1);
            if (hooksP.Length != 1 || defaultP.Length != 1 || hooksP[0] < 0x10000u || defaultP[0] >> 24 == 0)
                return null;

            // tls is found in two hops: first the word at hooks+8, then the word at offset 80 of
            // that block. A failed read or a value under 0x10000 at either hop leaves tls empty,
            // and the method returns null.
            var tlsP = HostBridge.Peek(hooksP[0] + 8u, 1);
            var tls = tlsP.Length == 1 && tlsP[0] >= 0x10000u
                ? HostBridge.Peek(tlsP[0] + 80u, 1)
                : [];
            if (tls.Length != 1 || tls[0] < 0x10000u)
                return null;

            // The first entry that passes every check wins, so the holder at offset 184 takes
            // precedence over the one at 180.
            foreach (var (host, table, modulus) in DialogOwners)
            {
                var hostP = HostBridge.Peek(tls[0] + host, 1);
                if (hostP.Length != 1 || hostP[0] < 0x10000u)
                    continue;

                // Fifteen words are read. The object counts only if word 0 translates to the
                // entry's Root and word 14 has a bit set within 0xFF0000. Example: for the second
                // entry, word 6 equal to 12 gives Accepting true, and any other value gives false.
                var dialogP = HostBridge.Peek(hostP[0], 15);
                if (dialogP.Length != 15
                    || HostBridge.GuestAddressToTu1(dialogP[0]) != table
                    || (dialogP[15 - 1] & 0xff0000) == 0)
                {
                    continue;
                }

                return new FrontEndDialogState(hostP[0], Accepting: dialogP[6] == modulus);
            }
            return null;
        }

        /// <summary>
        /// When no display box is showing, kind -1 falls through ScreenOfBox to uint.MaxValue.
        /// </summary>
        public override uint DisplayBoxScreen() => ScreenOfBox(Engine_UiDisplayBoxes.Showing?.Kind ?? -1);

        /// <summary>
        /// Kind 2 maps to 19. Unlisted kinds such as 1, 6, 7 and -1 map to uint.MaxValue.
        /// </summary>
        public static uint ScreenOfBox(int kind) => kind switch
        {
            0 => 3u,
            2 => 19u,
            3 => 4u,
            4 => 5u,
            5 => 6u,
            8 => 7u,
            _ => uint.MaxValue
        };

        #region in-game screens

        public override Engine_UiModel.PauseState? GetPauseState() => HostBridge.GetPauseState();

        public override List<Engine_UiModel.MapMarker> GetMapMarkers() => HostBridge.GetMapMarkers();

        #endregion

        #region spell wheels

        public override Engine_UiModel.SpellAssignState GetSpellAssign() => HostBridge.GetSpellAssign();
        public override Engine_UiModel.SpellWheelState GetSpellWheel(int player) => HostBridge.GetSpellWheel(player);
        public override Engine_UiModel.SpellWheelState GetSpellBlade() => HostBridge.GetSpellBlade();

        #endregion

        #region HUD

        public override Dictionary<uint, float> GetHudMeters() => HostBridge.GetHudMeters();
        public override Dictionary<uint, Engine_UiSource.HudPulser> GetHudPulsers() => HostBridge.GetHudPulsers();
        public override Dictionary<uint, string> GetHudTexts() => HostBridge.GetHudTexts();
        public override Dictionary<uint, uint> GetHudScriptTexts() => HostBridge.GetHudScriptTexts();
        public override Dictionary<uint, float> GetHudScriptMeters() => HostBridge.GetHudScriptMeters();

        /// <summary>
        /// The caller's five dictionaries are handed to HostBridge one by one, in the order meters,
        /// pulsers, texts, script meters and script texts. The method reports true regardless of
        /// what those calls did.
        /// </summary>
        public override bool FillHud(Dictionary<uint, float> meters, Dictionary<uint, Engine_UiSource.HudPulser> pulsers,
            Dictionary<uint, string> texts, Dictionary<uint, float> scriptMeters, Dictionary<uint, uint> scriptTexts)
        {
            HostBridge.FillHudMeters(meters);
            HostBridge.FillHudPulsers(pulsers);
            HostBridge.FillHudTexts(texts);
            HostBridge.FillHudScriptMeters(scriptMeters);
            HostBridge.FillHudScriptTexts(scriptTexts);
            return true;
        }

        #endregion

        #region save status

        public override Engine_UiModel.SaveState GetSaveState() => HostBridge.GetSaveState();

        #endregion

        #region achievements

        /// <summary>
        /// afterSequence and max go unchanged to HostBridge, with max set to 16 unless the caller
        /// gives another value.
        /// </summary>
        public override Engine_UiModel.AchievementUnlock[] GetAchievementUnlocks(ulong afterSequence, int max = 16) =>
            HostBridge.GetAchievementUnlocks(afterSequence, max);

        public override byte[]? GetTitleXdbf() => HostBridge.GetTitleXdbf();

        public override void SetAchievementUnlocks(uint[] ids, ulong[] unlockFiletimes) =>
            HostBridge.SetAchievementUnlocks(ids, unlockFiletimes);

        public override uint GetAchievementsUiRequests() => HostBridge.GetAchievementsUiRequests();

        #endregion

        #region languages

        public override List<Engine_UiModel.Language> GetLanguages() => HostBridge.GetLanguages();

        #endregion

        #region UI binder

        public override List<Engine_UiModel.GuiNativeCall> TakeGuiNativeCalls() => HostBridge.TakeGuiNativeCalls();

        public override (ulong Calls, uint Ids, uint Bytes) GuiNativeCounters() => HostBridge.GuiNativeCounters();

        #endregion

        #region HostMenu bridge

        public override List<Engine_UiModel.MenuChunk> TakeMenuChunks() => HostBridge.TakeMenuChunks();

        public override bool MenuPopulating() => HostBridge.MenuPopulating();

        /// <summary>
        /// Both overloads route to the same HostBridge method name, with the overload chosen by the
        /// value's type.
        /// </summary>
        public override void SetPredicate(string name, bool value) => HostBridge.SetGuiPredicate(name, value);
        public override void SetPredicate(string name, float value) => HostBridge.SetGuiPredicate(name, value);
        public override void SuppressNative(string name) => HostBridge.SuppressGuiNative(name);

        public override uint PostFrontEndAction(string name) => HostBridge.PostFrontEndAction(name);
        public override uint ScreenAction(uint code) => HostBridge.ScreenAction(code);

        public override uint MenuEvent(string name, int eventType, uint id) =>
            HostBridge.MenuEvent(name, eventType, id);

        public override void StateHighlightedRow(uint screen, int eventType, int id, string name, string label) =>
            HostBridge.SetHighlightedRow(screen, eventType, id, name, label);

        public override void StateListFoldDepth(uint screen, uint depth) =>
            HostBridge.SetListFoldDepth(screen, depth);


        public override bool PauseTabSelect(uint tab) => HostBridge.PauseTabSelect(tab);

        public override uint AssignSpell(int slot, int spell, int player = 1) => HostBridge.AssignSpell(slot, spell, player);

        #endregion
    }
}
