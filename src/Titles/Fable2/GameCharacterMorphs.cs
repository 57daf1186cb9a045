using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Hero;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>Applies each player's character-morph look: slot assignments and the tab's live previews are synced per slot, and each player's settled look is published to the engine.</summary>
public partial class GameCharacterMorphs : Node
{
    /// <summary>
    /// Step also runs from Preview, so it can run more than once in a frame; each run has to give
    /// the same result when nothing has changed.
    /// </summary>
    public override void _Process(double delta) => Step();

    // ---- slot assignment ----------------------------------------------------

    /// <summary>The slot keys (<c>peldelix.character_morphs.slot1</c> / <c>slot2</c>): the player number a slot is set to. An unset slot's key does not exist, so its reads fall through to 0.</summary>
    public const string SlotKeyPrefix = "peldelix.character_morphs.slot";

    /// <summary>
    /// Only slots 1 and 2 have cached keys. PlayerOfSlot builds any other slot's key when it is
    /// asked for.
    /// </summary>
    private static readonly string[] SlotKeys = [$"{SlotKeyPrefix}1", $"{SlotKeyPrefix}2"];

    /// <summary>The last published tan of that player's look; <c>0.5</c> for any other player number.</summary>
    public static float ManualTanOf(int player) => player is 1 or 2 ? Tans[player - 1] : 0.5f;

    /// <summary>Which player a slot is set to; 0 when it is unset, malformed or wrote neither player.</summary>
    public static int PlayerOfSlot(int slot)
        => HostBridge.TryGetModValue(slot is 1 or 2 ? SlotKeys[slot - 1] : SlotKeyPrefix + slot.ToString(CultureInfo.InvariantCulture), out float value)
            && (value == 1f || value == 2f) ? (int)value : 0;

    /// <summary>The slot that player is set to; 0 when neither.</summary>
    public static int SlotOfPlayer(int player)
        => player is not 1 and not 2 ? 0 : PlayerOfSlot(1) == player ? 1 : PlayerOfSlot(2) == player ? 2 : 0;

    // ---- the tab's live preview ----------------------------------------------

    /// <summary>Per-slot tab previews: a snapshot of the form's visible values while its settings page is shown; <c>null</c> once it closes.</summary>
    public static void Preview(int slot, IReadOnlyDictionary<string, string>? values)
    {
        if (slot is not 1 and not 2) return;
        // The values are copied so that later changes to the caller's dictionary can't alter the
        // preview.
        Previews[slot - 1] = values is null ? null : new Dictionary<string, string>(values);
        int owner = PlayerOfSlot(slot);
        // A slot set to neither player leaves PreviewPlayer as it was.
        if (owner != 0) PreviewPlayer = owner;            // the preview belongs to whichever player this slot is set to
        PreviewGeneration++;                              // signal the change right away
        Step();
    }

    private static readonly Engine_MorphLookSync[] Syncs = [new(), new()];
    private static readonly Dictionary<string, string>?[] Previews = new Dictionary<string, string>?[2];
    /// <summary>Each player's last published tan; 0.5 until a look is published.</summary>
    private static readonly float[] Tans = [0.5f, 0.5f];

    /// <summary>Bumps on each preview change and on each published look.</summary>
    public static int PreviewGeneration { get; private set; }
    /// <summary>The player whose look was last previewed or published.</summary>
    public static int PreviewPlayer { get; private set; }

    // ---- the look step --------------------------------------------------------

    private static readonly Dictionary<string, float>?[] Published = new Dictionary<string, float>?[2];
    private static readonly bool[] PublishedOnce = new bool[2];
    private static int _published;
    private static int _morphRegistry = -1;
    private static int _morphsPublished;

    /// <summary>Each player's saved look, decoded from the durable store read; <c>null</c> when the player has none.</summary>
    private static readonly Dictionary<string, float>?[] Stored = new Dictionary<string, float>?[2];

    /// <summary>Each player's carried stored values.</summary>
    private static readonly Dictionary<string, float>[] StoredKept = [new(), new()];
    /// <summary>The same carry for each slot's own form values.</summary>
    private static readonly Dictionary<string, float>[] LocalKept = [new(), new()];

    /// <summary>The durable read of each player's saved look.</summary>
    private static readonly Func<string, float?>[] StoreReaders =
    [
        key => HostBridge.GetPlayerValue(1, key),
        key => HostBridge.GetPlayerValue(2, key),
    ];

    /// <summary>Each slot's own form values, read from the settings switches.</summary>
    private static readonly Func<string, string>[] SlotReaders =
    [
        Engine_CharacterMorphs.ForSlot(key => Engine_Switches.String(key, string.Empty), 1),
        Engine_CharacterMorphs.ForSlot(key => Engine_Switches.String(key, string.Empty), 2),
    ];

    private static void Step()
    {
        // The time is in seconds, so 1500 ms becomes 1.5.
        double now = Time.GetTicksMsec() / 1000.0;
        // Re-publish the mod morphs whenever their registry changed.
        if (_morphRegistry != Engine_ModMorphs.Generation)
        {
            var morphs = Engine_ModMorphs.All;
            // The generation is recorded before publishing, so a registry change made during
            // Publish is picked up next step. Each publish gets a new, higher sequence number.
            _morphRegistry = Engine_ModMorphs.Generation;
            foreach (string problem in Engine_ModMorphs.Problems) GD.PushWarning($"[mods] morphs {problem}");
            Engine_ModMorphs.Publish(morphs, HostBridge.SetModSetting, ++_morphsPublished);
        }

        // Read each player's saved look before either slot computes this frame's values.
        var stored = Stored;
        // Both slots read the same stored snapshot. Each entry is the reused StoredKept
        // dictionary, or null when the player has no saved look.
        for (int p = 1; p <= 2; p++) 
        { var kept = StoredKept[p - 1]; stored[p - 1] = Engine_CharacterMorphs.StoredLook(StoreReaders[p - 1], kept) ? kept : null; }
        foreach (int slot in new[] { 1, 2 })
        {
            int player = PlayerOfSlot(slot);
            var preview = Previews[slot - 1];
            // While the settings page is shown, its preview takes the place of the switches.
            var values = Engine_CharacterMorphs.StoreValues(preview is not null ? PreviewReader(preview) : SlotReaders[slot - 1], LocalKept[slot - 1]);
            // An unset slot, where the player is 0, is synced with no stored look.
            switch (Syncs[slot - 1].Next(player, values, player != 0 ? stored[player - 1] : null, now, out var state))
            {
                case Engine_MorphLookSync.Step.Push:
                    HostBridge.PostModCommand(Engine_CharacterMorphs.StateCommand(player, state!));
                    break;
                case Engine_MorphLookSync.Step.Persist:
                    Engine_UiScreenActions.WriteSettings(Engine_CharacterMorphs.SettingsOf(state!, slot), null);
                    break;
            }
        }

        // Publish each player's look whenever its durable read changed.
        for (int player = 1; player <= 2; player++)
        {
            var current = stored[player - 1];
            // PublishedOnce forces a first publish, even when there is no saved look to compare
            // against.
            if (!PublishedOnce[player - 1] || !Engine_CharacterMorphs.SameLook(current, Published[player - 1]))
            {
                PublishedOnce[player - 1] = true;
                // The copy is needed because current is the StoredKept dictionary, which is
                // refilled every step. Keeping it uncopied would make the next comparison check
                // the look against itself.
                Published[player - 1] = current is null ? null : new Dictionary<string, float>(current);
                Tans[player - 1] = Engine_CharacterMorphs.LookTan(current);
                Engine_CharacterMorphs.Publish(current, HostBridge.SetModSetting, player, ++_published);
                PreviewPlayer = player;
                PreviewGeneration++;
            }
        }
    }

    /// <summary>
    /// A key missing from the preview reads as an empty string, the same default the switch reader
    /// uses.
    /// </summary>
    private static Func<string, string> PreviewReader(Dictionary<string, string> preview)
        => key => preview.TryGetValue(key, out var value) ? value : string.Empty;
}
