/*
 * Injects an interactable entity into a mounted game archive as a game database overlay plus a Lua
 * bootstrap script. Attach reads the base globals database and the optional title-update overlay.
 * BuildDatabase clones a template record and its component records under new hashed names and
 * overrides selected fields. BuildScript renders a Lua snippet that spawns and positions the
 * entity each world frame while a given level is loaded. Attach then swaps in both the update
 * database and the init script as in-memory virtual files, appending the snippet after any
 * existing init script text.
 */
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Lua;
using Peldelix.Bnk;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldelix.Titles.Fable2;

public static class Engine_GoldenCockRuntime {
    public const string EntityName = "TheGoldenCock";
    public const string ActionName = "OnActionUseGoldenCock";
    /// <summary>
    /// Hash of EntityName. BuildDatabase names the cloned record by hashing its entityName
    /// argument, so this matches the clone only when the default name is used.
    /// </summary>
    public static readonly uint Record = Engine_GameHash.Fnv1(EntityName);
    public const uint TemplateRecord = 1045979983u;

    /// <summary>
    /// Returns the given update bytes, or an empty serialized database when update is null,
    /// overlaid with a patch holding the cloned entity and its components. Float fields are stored
    /// as their raw IEEE bit patterns in the uint value slot.
    /// </summary>
    public static byte[] BuildDatabase(byte[] source, byte[]? update = null, string entityName = EntityName,
        string actionName = ActionName, float interactionDistance = 2.75f, float targetRadius = 0.8f,
        float worldIconRadius = 2f, string modelPath = "") {
        // All three distances must be finite and positive; a bad value in any of them is reported
        // under the interactionDistance parameter name.
        if (!float.IsFinite(interactionDistance) || interactionDistance <= 0 ||
            !float.IsFinite(targetRadius) || targetRadius <= 0 ||
            !float.IsFinite(worldIconRadius) || worldIconRadius <= 0)
            throw new ArgumentOutOfRangeException(nameof(interactionDistance));
        // Lookups use source and update merged, so templates and inherited fields reflect the
        // title update when one is given.
        GdbMulti combined = GdbMulti.Build([source, update]);
        if (!combined.TryLookup(TemplateRecord, out GdbCursor recordTemplate))
            throw new InvalidOperationException("The installed game has no supported readable-object template.");
        GdbPatchDatabase patch = new();
        GdbPatchEntry entity = Copy(recordTemplate, entityName);
        // Flattens every inherited field of the template into a new entry keyed by the Fnv1 hash
        // of name. Existing names of string values are copied so the patch can resolve them. The
        // entry, its name and a self-alias are then registered in the patch.
        GdbPatchEntry Copy(GdbCursor from, string name) {
            uint recordHash = Engine_GameHash.Fnv1(name);
            GdbPatchEntry copy = new(recordHash, from.View.RecordSchemaFlags(from.Record));
            foreach ((uint nameHash, var type, uint value) in combined.InheritedFields(from)) {
                copy.Properties.Add(new(nameHash, type, value));
                if (type == GdbFieldType.String)
                    if (combined.NameOf(value) is { Length: > 0 } existing) patch.Names[value] = existing;
            }
            patch.Entries.Add(copy); patch.Names[recordHash] = name; patch.Aliases.Add((recordHash, recordHash));
            return copy;
        }
        // Removes any property with the same name hash before adding, so repeated Set calls leave
        // one value, and records the name for that hash.
        void Set(GdbPatchEntry entry, string name, GdbFieldType type, uint value) {
            uint hash = Engine_GameHash.Fnv1(name);
            entry.Properties.RemoveAll(p => p.NameHash == hash);
            entry.Properties.Add(new GdbPatchProperty(hash, type, value));
            patch.Names[hash] = name;
        }
        if (!combined.TryLookup(Engine_GameHash.Fnv1("PhysicsSimpleComponent"), out GdbCursor placementTemplate))
            throw new InvalidOperationException("The installed game has no simple placement component.");
        // Cloned under entityName plus a suffix so it gets its own record hash instead of sharing
        // the template's.
        GdbPatchEntry placement = Copy(placementTemplate, entityName + "PhysicsSimpleComponent");
        // Drops the static simulation component link; the Set below links the simple placement
        // copy instead.
        entity.Properties.RemoveAll(p => p.NameHash == Engine_GameHash.Fnv1("PhysicsSimulationStaticComponent"));
        // Finds the single entity property with this name, clones the record it points to, and
        // repoints the property at the clone, so edits never reach the shared template component.
        // Single throws if the link is missing or duplicated.
        GdbPatchEntry Component(string name) {
            uint hash = Engine_GameHash.Fnv1(name);
            GdbPatchProperty link = entity.Properties.Single(p => p.NameHash == hash);
            if (!combined.TryLookup(link.Value, out GdbCursor template))
                throw new InvalidOperationException("The Golden Cock template is missing " + name);
            GdbPatchEntry copy = Copy(template, entityName + name);
            link.Value = copy.Id;
            return copy;
        }
        Set(entity, "PhysicsSimpleComponent", GdbFieldType.Reference, placement.Id);
        GdbPatchEntry use = Component("OnActionUseComponent");
        uint scriptHash = Engine_GameHash.Fnv1(actionName);
        // Registers the script name so its string hash resolves. The default actionName matches
        // the Lua global that ScriptFor defines.
        patch.Names[scriptHash] = actionName;
        Set(use, "ScriptToRun", GdbFieldType.String, scriptHash);
        // Bools are stored as 0 or 1: the entity survives use and is highlighted when targeted.
        Set(use, "DestroyAfterUse", GdbFieldType.Bool, 0);
        Set(use, "HighlightWhenTargeted", GdbFieldType.Bool, 1);
        // For example, the default 2f is stored as 0x40000000.
        Set(use, "WorldIconRadius", GdbFieldType.Float, BitConverter.SingleToUInt32Bits(worldIconRadius));
        GdbPatchEntry target = Component("TargetedComponent");
        Set(target, "InteractionDistance", GdbFieldType.Float, BitConverter.SingleToUInt32Bits(interactionDistance));
        Set(target, "TargetRadius", GdbFieldType.Float, BitConverter.SingleToUInt32Bits(targetRadius));
        Set(target, "TargetableByDefault", GdbFieldType.Bool, 1);
        // An empty path leaves the entity pointing at the template's graphic component unchanged.
        if (modelPath.Length > 0) {
            string normalized = modelPath.Replace('/', '\\').ToLowerInvariant();
            if (normalized.StartsWith(@"game:\\", StringComparison.Ordinal)) normalized = normalized[7..];
            if (!normalized.EndsWith(".mdl", StringComparison.Ordinal) || normalized.Contains("..")) throw new ArgumentException("The entity needs an installed model path.", nameof(modelPath));
            GdbPatchEntry graphic = Component("GraphicAppearanceStaticMeshComponent");
            // Model paths are hashed with ResourcePath rather than Fnv1.
            uint modelHash = Engine_GameHash.ResourcePath(normalized);
            patch.Names[modelHash] = normalized;
            Set(graphic, "ModelFile", GdbFieldType.String, modelHash);
        }
        // Without an update file, the patch is layered onto an empty database, so the output holds
        // only the patch.
        byte[] updateBase = update ?? GdbWriter.Serialize(new GdbPatchDatabase());
        return GdbPatchBuilder.ApplyOverlayToBaseGdb(updateBase, GdbWriter.Serialize(patch));
    }

    /// <summary>
    /// Returns an empty string when placement is disabled or its pose is not finite; Attach then
    /// appends only a newline.
    /// </summary>
    public static string BuildScript(Engine_GoldenCockPlacement placement) {
        if (!placement.Enabled || !placement.Pose.IsFinite()) return string.Empty;
        string level = placement.LevelName;
        // The level name is spliced into a Lua string literal, so only ASCII letters, digits and
        // underscores are accepted.
        if (level.Length == 0 || level.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
            throw new InvalidOperationException("The Golden Cock level name is invalid.");
        // Formatted with the invariant culture and round-trip specifier, so origin X=1.5, Y=2, Z=3
        // yields CVector3(1.5,3,2).
        var o = placement.Pose.Origin;
        // Fable's Vector3 Lua literal order is X, Z, Y.
        string position = FormattableString.Invariant($"CVector3({o.X:R},{o.Z:R},{o.Y:R})");
        return ScriptFor(level, position);
    }

    /// <summary>
    /// The global flag makes re-running the init script install the hooks once. The wrapped
    /// QuestManager.Update spawns or reuses the named entity at the position while the level is
    /// loaded and childhood is active, and destroys it otherwise. Work runs once per world frame.
    /// The first error stops the tick for the session while quest updates keep running. The use
    /// handler counts interactions modulo one million. The $$ raw string takes substitutions only
    /// inside double braces.
    /// </summary>
    public static string ScriptFor(string level, string position) =>
$$"""
if not PeldelixGoldenCockInstalled then
    PeldelixGoldenCockInstalled = true
    rawset(_G, "PeldelixGoldenCockInteraction", 0)
    OnActionUseGoldenCock = OnActionUseBase:new()
    function OnActionUseGoldenCock:Update()
        if self.ItemBeingUsed:IsAlive() and self.ItemBeingUsed:GetName() == "TheGoldenCock"
            and self.EntityUsingItem == GetPlayerHero() and Gameflow and Gameflow.Childhood
            and not Gameflow.Childhood.Terminated and not PeldelixNewGameStarted then
            PeldelixGoldenCockInteraction = (PeldelixGoldenCockInteraction + 1) % 1000000
        end
    end
    local update = QuestManager.Update
    local entity
    local frame = -1
    local failed = false
    local function tick()
        local now = Timing.GetWorldFrame()
        if now ~= frame then
            frame = now
            if IsLevelLoaded("{{level}}") and Gameflow and Gameflow.Childhood and not Gameflow.Childhood.Terminated
                and Gameflow.ChildhoodVars and not PeldelixNewGameStarted then
                local hero = GetPlayerHero()
                if not hero or not hero:IsAlive() then return end
                if not entity or not entity:IsAlive() then
                    local search = SearchTools.StartNewSearch("object")
                    SearchTools.FilterWithName(search, "TheGoldenCock")
                    entity = SearchTools.GetSearchResults(search)[1]
                    if not entity then
                        entity = Debug.CreateEntityAtPosition("TheGoldenCock", "TheGoldenCock", {{position}})
                    end
                    if entity and entity:IsAlive() then
                        entity:SetPosition({{position}})
                        Targeted.SetAsTargetable(entity, true)
                    end
                end
            elseif entity then
                if entity:IsAlive() then entity:Destroy() end
                entity = nil
            end
        end
    end
    QuestManager.Update = function(...)
        if not failed then
            local ok, err = pcall(tick)
            if not ok then
                failed = true
                print("[peldelix-golden-cock] " .. tostring(err))
            end
        end
        return update(...)
    end
    SetQuestUpdateFunction(QuestManager.Update)
    if PlutoPermanentsSaveTable then
        AddToPermanentsTables(QuestManager.Update, "PeldelixGoldenCockQuestUpdate")
        AddFunctionsInTableToPermanentsTables(OnActionUseGoldenCock, "PeldelixGoldenCockUse")
    end
end
""";

    /// <summary>
    /// Does nothing when placement is null or disabled. All building and checking happens before
    /// any virtual file is added, so a failure leaves the mount unchanged.
    /// </summary>
    public static void Attach(BnkFileSystem mounted, Engine_GoldenCockPlacement placement) {
        if (placement is null || !placement.Enabled) return;
        if (!mounted.TryGetFile(@"globals/globals.gdb", out BnkFile? baseFile))
            throw new InvalidOperationException("The Golden Cock could not find the installed globals database.");
        // When the title-update overlay exists, it becomes the base the patch is layered onto.
        byte[]? update = mounted.TryGetFile(@"globals/globals.gdb.tu", out BnkFile? updateFile) ? updateFile.ReadAllBytes() : null;
        byte[] database = BuildDatabase(baseFile.ReadAllBytes(), update);
        string script = BuildScript(placement);
        // When the syntax checker is available, a script that fails to parse aborts with the
        // checker's message.
        if (Engine_LuaDecompiler.Available && !Engine_LuaDecompiler.TryCheckSource(script, "@peldelix/golden-cock", out string error))
            throw new InvalidOperationException(error);
        // Any existing init script text comes first, joined to the snippet by a newline.
        byte[] bootstrap = Encoding.UTF8.GetBytes((mounted.TryGetFile(@"peldelix/mod_init.lua", out BnkFile? bootFile) ? Encoding.UTF8.GetString(bootFile.ReadAllBytes()) : string.Empty) + "\n" + script);
        // The delegates return the same captured arrays whose lengths are declared up front.
        mounted.AddVirtualFile(@"globals/globals.gdb.tu", @"globals/globals.gdb.tu", database.Length, () => database, "Peldelix");
        mounted.AddVirtualFile(@"peldelix/mod_init.lua", @"peldelix/mod_init.lua", bootstrap.Length, () => bootstrap, "Peldelix");
    }
}
