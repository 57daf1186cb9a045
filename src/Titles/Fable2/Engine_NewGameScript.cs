// src/Peldelix.Titles.Fable2/Engine_NewGameScript.cs
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Turns a new-game choice into a Lua script for the game to run, and optionally carries a finished
/// hero over into a New Game Plus. A childhood start produces no script. For New Game Plus, the
/// saved hero is checked and then turned into Lua statements that rebuild inventory, money,
/// abilities, experience, stats, expressions, spells and titles. Every game record name used along
/// the way is collected so the script can assert that it exists before doing anything else. The
/// final script wraps AutoSaveGame and LoadScriptSave, so the carryover runs once at the first
/// autosave in BowerLake and the wrappers then remove themselves.
/// </summary>
public static class Engine_NewGameScript
{
    /// <summary>
    /// Builds the whole script in one pass and throws InvalidOperationException on the first
    /// invalid or unresolvable value. Nothing is written, so the save stays untouched. The live
    /// flag switches from a script that runs at game start to one that ends the childhood quest in
    /// a running session.
    /// </summary>
    public static string Build(
        NewGameSelection selection,
        Engine_SaveHero.Hero? hero,
        Func<uint, string?> recordName,
        bool live = false,
        Func<uint, System.Collections.Generic.IReadOnlyList<Engine_SaveHero.Augmentation>?>? initialAugments = null,
        Func<Engine_SaveHero.Augmentation, string?>? augmentationName = null)
    {
        // A childhood start needs no script, so the empty string means nothing should be injected.
        if (selection.Start == NewGameStart.Childhood) return string.Empty;
        var posters = selection.Posters ?? throw new InvalidOperationException("The wanted-poster choice is required.");
        var inventory = new StringBuilder();
        // Collects every resolved record name, with duplicates merged by ordinal comparison, for
        // the GDB.RecordExists asserts at the top of the script.
        var required = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        if (selection.Start == NewGameStart.NewGamePlus)
        {
            // New Game Plus requires a source hero that has completed QC240_Endgame.
            if (hero == null || !hero.CompletedQuests.Contains("QC240_Endgame")) throw new InvalidOperationException("The source save has not completed the main story.");
            // Rejects saves that flag instance data but have none, saves with instance keys
            // outside the inventory range, and saves with customizations marked unsupported.
            if ((hero.HasInventoryInstanceData && hero.InventoryInstances.Count == 0) || hero.InventoryInstances.Any(p => p.Key < 0 || p.Key >= hero.Inventory.Count || p.Value.Unsupported)) throw new InvalidOperationException("This save contains an unsupported item customization. Your save has not been changed.");
            // Caps the inventory at 10000 entries, each count at 1 to 100000, and the total at
            // 100000. The total is summed as long so a large total cannot overflow.
            if (hero.Inventory.Count > 10000 || hero.Inventory.Any(i => i.Item2 <= 0 || i.Item2 > 100000) || hero.Inventory.Sum(i => (long)i.Item2) > 100000) throw new InvalidOperationException("The saved inventory is not valid for carryover.");
            inventory.AppendLine("local h = GetPlayerHero()");
            var stackables = new System.Collections.Generic.Dictionary<uint, int>();
            var items = new StringBuilder();
            for (var i = 0; i < hero.Inventory.Count; i++)
            {
                var item = hero.Inventory[i];
                var name = recordName(item.Item1) ?? string.Empty;
                if (string.IsNullOrEmpty(name)) throw new InvalidOperationException($"The installed game cannot resolve inventory item {item.Item1:X8}. Install the source save's DLC and mods first.");
                var quoted = Quote(name);
                required.Add(name);
                // If there is no instance entry for this index, instance stays null and the item
                // counts as plain.
                hero.InventoryInstances.TryGetValue(i, out var instance);
                var augmentations = new System.Collections.Generic.List<string>();
                if (instance?.Augmentations != null)
                {
                    var initial = initialAugments?.Invoke(item.Item1); if (initial == null) throw new InvalidOperationException("The installed augmentation definitions are unavailable.");
                    // The installed default augmentations must be an exact prefix of the saved
                    // list. Only the saved extras are replayed: for example, 2 defaults and 3
                    // saved give one AddAugmentationOfType call.
                    if (instance.Augmentations.Count > 32 || initial.Count > instance.Augmentations.Count || !instance.Augmentations.Take(initial.Count).SequenceEqual(initial)) throw new InvalidOperationException($"Item {item.Item1:X8} has augmentations that differ from the installed game definitions.");
                    foreach (var a in instance.Augmentations.Skip(initial.Count)) { var n = augmentationName?.Invoke(a); if (n == null) throw new InvalidOperationException($"The installed game is missing augmentation {a.Primary:X8}/{a.Secondary:X8}."); augmentations.Add(n); required.Add(n); }
                }
                // Items with no extra augmentations and no dyes are merged by record id. For
                // example, two entries of the same id with counts 3 and 2 become one stack of 5.
                if (augmentations.Count == 0 && instance?.Dyes == null) { stackables[item.Item1] = stackables.GetValueOrDefault(item.Item1) + item.Item2; continue; }
                // Customized items are rebuilt one copy at a time, because each copy needs its own
                // augmentations and dyes.
                items.AppendLine($"for i = 1, {item.Item2} do");
                if (augmentations.Count == 0) items.AppendLine($"local item = Inventory.AddItemOfType(h, {quoted})");
                else
                {
                    // An augmented item is spawned as a world entity at the hero, augmented, and
                    // only then put into the inventory.
                    items.AppendLine($"local entity = Debug.CreateEntityAtPosition({quoted}, \"PeldelixCarryover\", h:GetPosition())");
                    items.AppendLine("assert(entity and entity:IsAlive() and Augmentable.IsAvailable(entity), \"Cannot create the saved augmented item\")");
                    foreach (var n in augmentations) items.AppendLine($"Augmentable.AddAugmentationOfType(entity, {Quote(n)})");
                    items.AppendLine("local item = Inventory.AddEntity(h, entity, true, true)");
                }
                var dyes = instance?.Dyes;
                if (dyes != null)
                {
                    if (dyes.Length != 2) throw new InvalidOperationException("The saved item dye data is invalid.");
                    // Dye slot 0 passes true and slot 1 passes false. An all-zero dye is skipped.
                    for (var d = 0; d < dyes.Length; d++) { var dye = dyes[d]; if (dye.Red != 0 || dye.Green != 0 || dye.Blue != 0 || dye.Brightness != 0f) items.AppendLine($"AppearanceModifierManager.SetClothingItemDyeColour(h, item, {(d == 0 ? "true" : "false")}, {dye.Red}, {dye.Green}, {dye.Blue}, {Number(dye.Brightness)})"); }
                }
                items.AppendLine("end");
            }
            // Each stack only tops up to the saved count. If the hero already holds 2 and 5 were
            // saved, copies 3 to 5 are added. The name was already checked to be non-empty in the
            // loop above.
            foreach (var stack in stackables)
                inventory.AppendLine($"do local n = Inventory.GetNumberOfItemsOfType(h, {Quote(recordName(stack.Key)!)}) for i = n + 1, {stack.Value} do Inventory.AddItemOfType(h, {Quote(recordName(stack.Key)!)}) end end");
            inventory.Append(items);
            // A negative balance becomes 0. The amount is split between Set and Modify: 20000000
            // gives Set(16777216) and Modify(3222784).
            var money = Math.Max(0, hero.Money);
            inventory.AppendLine($"Money.Set(h, {(money & ~0xffffff)})");
            inventory.AppendLine($"Money.Modify(h, {(money & 0xffffff)})");
            // Index 0 is skipped. Every other level must be between 0 and 5.
            for (var ability = 1; ability < hero.AbilityLevels.Length; ability++){ var level = hero.AbilityLevels[ability]; if (level < 0 || level > 5) throw new InvalidOperationException("The saved ability levels are invalid."); inventory.AppendLine($"Stats.SetHeroAbilityLevel(h, {ability}, {level})"); }
            // Covers four experience types. The script first raises total earned by the gap to the
            // saved total, if that gap is positive, and then shifts current experience by the gap
            // to the saved value. Both gaps are measured from values read at run time.
            for (var reward = 0; reward < 4; reward++){ var earned = hero.Experience[reward]; var total = hero.TotalExperience[reward]; if (!float.IsFinite(earned) || !float.IsFinite(total) || earned < 0 || total < earned) throw new InvalidOperationException("The saved experience values are invalid."); inventory.AppendLine($"do local t = {Number(total)} - Experience.GetTotalEarned(h, {reward}) if t > 0 then Experience.Modify(h, {reward}, t, false) end Experience.Modify(h, {reward}, {Number(earned)} - Experience.Get(h, {reward}), false) end"); }
            // Morality, purity, renown and fat are written as deltas from the live values. Renown
            // below zero is clamped to 0.
            inventory.AppendLine($"Stats.ModifyMorality(h, {Number(hero.Morality)} - Stats.GetMorality(h))");
            inventory.AppendLine($"Stats.ModifyPurity(h, {Number(hero.Purity)} - Stats.GetPurity(h))");
            inventory.AppendLine($"Stats.ModifyRenown(h, {Math.Max(0, hero.Renown)} - Stats.GetRenown(h))");
            inventory.AppendLine($"Stats.ModifyFat(h, {Number(hero.Fat)} - Stats.GetFat(h))");
            foreach (var expression in hero.UnlockedExpressions.Distinct()) { var record = recordName(expression) ?? string.Empty; if (record.Length == 0) throw new InvalidOperationException("A saved expression needs unavailable game content."); required.Add(record); inventory.AppendLine($"ExpressionPerformer.SetExpressionAsAvailable(h, {Quote(record)}, true)"); }
            // Indexes are range-checked. A slot value of -1 passes the check but emits no call.
            foreach (var a in hero.AssignedSpells) { if (a.Item1 is < 0 or > 1 || a.Item2 is < 0 or > 4 || a.Item3 is < -1 or > 7) throw new InvalidOperationException("The saved spell assignments are invalid."); if (a.Item3 >= 0) inventory.AppendLine($"SpellManager.SetEntitySpellTableItem(h, {a.Item1}, {a.Item2}, {a.Item3})"); }
            // Titles are quoted as stored and are not added to the record asserts.
            foreach (var title in hero.UnlockedTitles.Distinct()) inventory.AppendLine($"Stats.AddUnlockedTitle(h, {Quote(title)})");
            foreach (var title in hero.FreeTitles.Distinct()) inventory.AppendLine($"Stats.SetTitleAsFreeToBuy(h, {Quote(title)})");
            // A title of 0 means none is set. Otherwise it must resolve to a record.
            if (hero.Title != 0) { var title = recordName(hero.Title) ?? string.Empty; if (title.Length == 0) throw new InvalidOperationException("The saved hero title needs unavailable game content."); required.Add(title); inventory.AppendLine($"Stats.SetTitleRecord(h, {Quote(title)})"); }
        }
        var poster = posters == WantedPosterRecipient.Arfur ? "true" : "false";
        // In live mode, this part checks that the childhood quest is running at DebugQC060. It
        // then ends the quest, keeps the chosen gender while switching to the adult hero entity,
        // re-enables adult systems, creates the dog if missing, and activates the diary layer that
        // matches the poster choice.
        var transition = live ? $"""
local childhood = Gameflow.Childhood
assert(childhood and not childhood.Terminated and Gameflow.PositionInGameflow == ScriptEnum.DebugQC060,
    "Golden Cock is only available during the original childhood quest")
assert(not PeldelixNewGameStarted, "The adulthood transition has already started")
assert(Gameflow.ChildhoodVars and childhood.ClearScriptRules and childhood.Terminate,
    "Unsupported childhood quest")
assert(Gameflow.GameflowMode, "The childhood transition requires the story gameflow")
local male = Gameflow.ChildhoodVars.Male
childhood:ClearLookAtCamera()
childhood:SetDefaultCamera()
childhood:ClearScriptRules()
childhood.MissionSucceeded = true
childhood:Terminate()
if childhood.StopTimeKey then Timing.SetTimeAsStopped(false, childhood.StopTimeKey) end
Gameflow.ChildhoodVars.Male = male
Player.ChangePlayerEntityType(GetPlayerHero(), male and "CreatureHero" or "CreatureHeroFemale")
QuestManager.HeroEntity = GetPlayerHero()
local h = QuestManager.HeroEntity
Inventory.AddInitialItems(h)
AppearanceModifierManager.AddInitialItems(h)
Gameflow.ChildhoodVars.SetTargetableAllBeds(true)
Player.SetFastTravelStopActivationAsEnabled(h, true)
ExperienceOrb.SetAsEnabled(true)
Player.SetExperienceSpendingAsEnabled(h, true)
Player.SetMapScreenAsEnabled(h, true)
Player.SetPauseMenuInfoPageAsEnabled(h, true)
AmbientPopulationManager.SetCrimeEnabled(true)
Vaulting.SetAsEnabled(h, true)
Player.SetSafetyModeSuggestable(h, true)
Health.SetAsInvulnerable(h, false)
GUI.SetDPadEnabled(true)
SoundTools.SetMusicAndAtmosToStartOnNextLevelLoad(false)
QuestTracker.SetAsCompleted(h, "QC010_Childhood", true)
if QuestManager.DogEntity == nil then
    ScriptFunction.CreateDog()
    QuestManager.DogEntity = GetDog()
end
Layers.ActivateLayer({(posters == WantedPosterRecipient.Arfur ? "\"QC010_RoseDiaryLayer_Slums\"" : "\"QC010_RoseDiaryLayer_Posh\"")})
""" : string.Empty;
        // PeldelixNewGameStarted makes the block run once. Outside live mode, it also skips loaded
        // saves. In live mode, Chapter2 scenario activation in BWSSlums is held back and replayed
        // when the AutoSaveGame wrapper restores the original. The LoadScriptSave wrapper restores
        // all originals if a save loads before that happens.
        return $$"""
do
    if {{(live ? "true" : "not IsLoadedFromSaveGame() and not PeldelixNewGameStarted")}} then
        assert(Gameflow and Gameflow.SetGameflowPosition and ScriptEnum.DebugQC060, "Peldelix: unsupported gameflow")
        {{string.Join("\n", required.Select(name => $"assert(GDB.RecordExists({Quote(name)}), {Quote("Missing carryover record: " + name)})"))}}
        {{transition}}
        PeldelixNewGameStarted = true
        Gameflow.ChildhoodResolutionEvil = {{poster}}
        {{(live ? "Gameflow.SkipToPositionInGameflow = ScriptEnum.DebugQC060\n        Gameflow.SkipToNextPositionInGameflow = false\n        Gameflow.SkippingThroughGameflowFlag = false" : "Gameflow:SetGameflowPosition(ScriptEnum.DebugQC060)")}}
        {{(live ? "local activateScenario = Layers.ActivateScenario\nlocal pendingScenario\nLayers.ActivateScenario = function(world, level, scenario, ...)\n    if world == \"Albion\" and level == \"BWSSlums\" and IsLevelLoaded(\"BWSSlums\")\n        and (scenario == \"Chapter2Slums\" or scenario == \"Chapter2Posh\") then\n        pendingScenario = {world, level, scenario, ...}\n        return\n    end\n    return activateScenario(world, level, scenario, ...)\nend" : string.Empty)}}
        local save = AutoSaveGame
        local load = LoadScriptSave
        LoadScriptSave = function(...)
            AutoSaveGame = save
            LoadScriptSave = load
            {{(live ? "Layers.ActivateScenario = activateScenario" : string.Empty)}}
            return load(...)
        end
        AutoSaveGame = function(...)
            if Gameflow.NewBeginning and IsLevelLoaded("BowerLake") then
                AutoSaveGame = save
                LoadScriptSave = load
                {{(live ? "Layers.ActivateScenario = activateScenario\n                if pendingScenario then activateScenario(unpack(pendingScenario)) end" : string.Empty)}}
                {{inventory}}
                Gameflow.PeldelixNewGamePlus = {{(hero != null ? "true" : "false")}}
                print("[peldelix-new-game] adulthood prepared; posters: {{selection.Posters}}")
            end
            return save(...)
        end
    end
end
""";
    }
    /// <summary>
    /// Uses round-trip format with the invariant culture, so the Lua number text reads back to the
    /// same float. NaN and infinity are rejected.
    /// </summary>
    private static string Number(float value) { if (!float.IsFinite(value)) throw new InvalidOperationException("The save contains invalid character stats."); return value.ToString("R", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Encodes the value as UTF-8 and copies printable ASCII as it is. Quote, backslash and any
    /// other byte become a Lua decimal escape, so é is written as \195\169.
    /// </summary>
    private static string Quote(string value) => "\"" + string.Concat(System.Text.Encoding.UTF8.GetBytes(value).Select(b => b is < 32 or > 126 or 34 or 92 ? "\\" + b.ToString("D3") : ((char)b).ToString())) + "\"";
}
