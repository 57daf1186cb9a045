/*
 * Provides a settings model for the MorphMirror character editor and the static runtime that
 * installs the mirror into the mounted game files. Engine_MorphMirrorSettings holds the editor
 * rows: the look rows from Engine_UiCharacterOptions come first, then the ModMorph rows. It also
 * tracks the selection, the view rotation and zoom, and a snapshot that Reset returns to.
 * Engine_MorphMirrorRuntime.Attach builds the model metadata, the globals database patch, the
 * level save patch and a Lua script in that order, then mounts them as virtual files. The Lua
 * script and the host exchange state through the ActiveKey, RotationKey and PlayerKey values,
 * which the script sets with Peldelix.publish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Hero;
using Peldelix.Lua;
using Peldelix.Models;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Row indices run from 0 to Count - 1. Indices below _page.Count are look rows from the page, and
/// the rest are morph rows in the order given to the constructor.
/// </summary>
public sealed class Engine_MorphMirrorSettings {
    private readonly Engine_UiCharacterOptions _page;
    /// <summary>
    /// _values holds the current look choices and _original holds the constructor's snapshot of
    /// them. Reset copies the snapshot back into _values.
    /// </summary>
    private readonly int[] _original, _values;
    private readonly Action<int>? _moved;
    private readonly IReadOnlyList<ModMorph> _morphs;
    /// <summary>
    /// _morphValues holds each morph snapped through Index and Value. _morphOriginal holds the
    /// incoming weight passed through Clamp only, so the two can differ from the start, and
    /// RestoreMorphs writes back the clamped weight.
    /// </summary>
    private readonly float[] _morphOriginal, _morphValues;
    private readonly Action<ModMorph, float>? _write;
    /// <summary>
    /// Maps an overall row to its index in the morph lists. For example, with 3 look rows, row 5
    /// maps to morph 2.
    /// </summary>
    private int MorphRow(int row) => row - _page.Count;

    public int Selected { get; private set; }

    public int Count => _page.Count + _morphs.Count;

    public int LookRows => _page.Count;

    /// <summary>
    /// True when the page exposes a single row, so only the row titled "Automatic morphs" precedes
    /// the morphs.
    /// </summary>
    public bool Automatic => _page.Count == 1;

    public float Rotation { get; private set; }

    public float Zoom { get; private set; }

    public Engine_MorphMirrorSettings(
        Func<string, string> read,
        Action<int>? moved = null,
        IReadOnlyList<(ModMorph, float)>? morphs = null,
        Action<ModMorph, float>? write = null) {
        _moved = moved;
        // The predicate passed to the page returns false for every input. The page's current
        // choices are read once, straight afterwards.
        _page = new Engine_UiCharacterOptions(read, static _ => false);
        _values = _page.Read();
        // The snapshot is a separate array, so edits through Adjust never change what Reset
        // restores.
        _original = (int[])_values.Clone();
        // When morphs is null, the morph lists are empty and Count equals the number of look rows.
        _morphs = morphs?.Select(m => m.Item1).ToList() ?? [];
        _morphValues = morphs?.Select(m => m.Item1.Value(m.Item1.Index(m.Item2))).ToArray() ?? [];
        _morphOriginal = morphs?.Select(m => m.Item1.Clamp(m.Item2)).ToArray() ?? [];
        _write = write;
    }

    /// <summary>
    /// Row 0 always gets the fixed title, whatever the page would call it. Other rows below
    /// _page.Count use the page title, and the rest use the morph label.
    /// </summary>
    public string Title(int row) => row == 0
        ? "Automatic morphs"
        : row < _page.Count
            ? _page.RowTitle(row)
            : _morphs[MorphRow(row)].Label;

    /// <summary>
    /// A morph whose range is exactly 0 to 1 is shown as a whole percentage, for example 0.456
    /// becomes "46%". Other ranges show up to two decimals, so 1.5 shows as "1.5".
    /// </summary>
    public string Display(int row) => row < _page.Count
        ? _page.Caption(row, _values[row])
        : _morphs[MorphRow(row)].Minimum == 0 && _morphs[MorphRow(row)].Maximum == 1
            ? (_morphValues[MorphRow(row)] * 100).ToString("0", CultureInfo.InvariantCulture) + "%"
            : _morphValues[MorphRow(row)].ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns NaN for look rows, negative rows and rows past the end, so callers can tell morph
    /// rows from the rest without a separate check.
    /// </summary>
    public float MorphWeight(int row) => row < _page.Count || row >= Count
        ? float.NaN
        : _morphValues[MorphRow(row)];

    public void Select(int direction) {
        // The new selection is clamped to the valid rows. For example, with Count 5 and Selected
        // 4, a direction of +1 stays at 4 and returns without calling the callback.
        int selected = Math.Clamp(Selected + direction, 0, Count - 1);
        if (selected == Selected) return;
        Selected = selected;
        // The callback only ever receives -1, 0 or 1, whatever the step size.
        _moved?.Invoke(Math.Sign(direction));
    }

    /// <summary>
    /// Returns true only when a value actually changed. In that case the row becomes the selection
    /// and the moved callback fires; out-of-range rows return false.
    /// </summary>
    public bool Adjust(int row, int direction) {
        if (row < 0 || row >= Count) return false;
        if (row >= _page.Count) {
            int morph = MorphRow(row);
            ModMorph morphs = _morphs[morph];
            // The morph steps by direction positions through its own Index and Value mapping. If
            // the stepped value equals the current one, nothing is written and false is returned.
            float value = morphs.Value(morphs.Index(_morphValues[morph]) + direction);
            if (value == _morphValues[morph]) return false;
            _morphValues[morph] = value;
            // The new morph weight goes to the write callback straight away, so the preview
            // follows each step.
            _write?.Invoke(morphs, value);
            Selected = row;
            _moved?.Invoke(Math.Sign(direction));
            return true;
        }
        // Look choices are clamped to the range 0 to Choices(row) - 1. For example, with 4 choices
        // at 3, a step of +1 stays at 3 and returns false.
        int choice = Math.Clamp(_values[row] + direction, 0, _page.Choices(row) - 1);
        if (choice == _values[row]) return false;
        _values[row] = choice;
        // The page is told about the new choice before the selection moves or the callback fires.
        _page.Changed(row, choice);
        Selected = Math.Min(row, Count - 1);
        _moved?.Invoke(Math.Sign(direction));
        return true;
    }

    /// <summary>
    /// Restores the look snapshot and calls Changed once, for row 0 with its restored value. It
    /// then restores the morphs, keeps the selection within Count and zeroes rotation and zoom.
    /// </summary>
    public void Reset() {
        Array.Copy(_original, _values, _values.Length);
        _page.Changed(0, _values[0]);
        RestoreMorphs();
        Selected = Math.Min(Selected, Count - 1);
        Rotation = 0;
        Zoom = 0;
    }

    /// <summary>
    /// Non-finite inputs count as 0. The stick has a dead zone of 0.18 and the rest of its travel
    /// is rescaled to 0–1. The frame time is capped at 0.1 s and full tilt turns at 2.2 rad/s,
    /// while drag adds 0.008 rad per unit. For example, stick 0.5 over 0.1 s gives
    /// (0.32/0.82)·0.1·2.2 ≈ 0.086 rad.
    /// </summary>
    public void Rotate(float stick, float drag, float seconds) {
        if (!float.IsFinite(stick)) stick = 0;
        if (!float.IsFinite(drag)) drag = 0;
        if (!float.IsFinite(seconds)) seconds = 0;
        float analog = Math.Clamp((Math.Abs(stick) - 0.18f) / 0.82f, 0f, 1f) * Math.Sign(stick)
            * Math.Clamp(seconds, 0f, 0.1f) * 2.2f + drag * 0.008f;
        // IEEERemainder keeps Rotation within -π to π, so it never grows without bound however
        // long the view is turned.
        Rotation = MathF.IEEERemainder(Rotation + analog, MathF.PI * 2);
    }

    /// <summary>
    /// Zoom uses the same 0.18 dead zone, at 0.65 per second of full tilt with the frame time
    /// capped at 0.1 s. Each wheel unit adds 0.12, with the wheel clamped to ±20, and the total is
    /// clamped to 0–1. For example, a wheel value of 3 from zoom 0 gives 0.36.
    /// </summary>
    public void ZoomBy(float stick, float wheel, float seconds) {
        if (!float.IsFinite(stick)) stick = 0;
        if (!float.IsFinite(wheel)) wheel = 0;
        if (!float.IsFinite(seconds)) seconds = 0;
        float analog = Math.Clamp((Math.Abs(stick) - 0.18f) / 0.82f, 0f, 1f) * Math.Sign(stick);
        Zoom = Math.Clamp(
            Zoom + analog * Math.Clamp(seconds, 0f, 0.1f) * 0.65f + Math.Clamp(wheel, -20f, 20f) * 0.12f,
            0f,
            1f);
    }

    /// <summary>
    /// Builds the result through Engine_CharacterMorphs.Values, looking each row up in the current
    /// look choices.
    /// </summary>
    public Dictionary<string, string> Values() => Engine_CharacterMorphs.Values(row => _values[row]);

    /// <summary>
    /// Only morphs whose value differs from the stored original are reset and written, so unchanged
    /// morphs cause no write callbacks.
    /// </summary>
    public void RestoreMorphs() {
        for (int row = 0; row < _morphs.Count; row++) {
            if (_morphValues[row] == _morphOriginal[row]) continue;
            _morphValues[row] = _morphOriginal[row];
            _write?.Invoke(_morphs[row], _morphOriginal[row]);
        }
    }
}

/// <summary>
/// Builds and mounts everything the MorphMirror needs at runtime: the Lua behaviour script, the
/// entity's database records, its level save placement and its model metadata.
/// </summary>
public static class Engine_MorphMirrorRuntime {
    public const string EntityName = "PeldelixMorphMirror";
    public const string ActionName = "OnActionUsePeldelixMorphMirror";
    public const string ActiveKey = "peldelix.morph_mirror.active";
    public const string RotationKey = "peldelix.morph_mirror.rotation";
    public const string PlayerKey = "peldelix.morph_mirror.player";
    public const string ModelPath = "art/peldelix/morph_mirror/peldelix_morph_mirror.mdl";
    public const string TargetMarker = "Prop.Focal.CharacterLookat";
    public const float InteractionDistance = 4f;
    public const float TargetRadius = 1.2f;
    /// <summary>
    /// FNV-1 hash of EntityName, used as the entity record id when BuildLevelSave adds the entity
    /// to the level save.
    /// </summary>
    public static readonly uint Record = Engine_GameHash.Fnv1(EntityName);

    /// <summary>
    /// Returns an empty script for a disabled placement and throws on a non-finite pose. LevelPath
    /// is preferred over LevelName when it is not empty. Both facings take the pose's -Z basis
    /// axis, Godot's forward direction, normalized.
    /// </summary>
    public static string BuildScript(Engine_MorphMirrorPlacement placement) {
        if (!placement.Enabled) return string.Empty;
        if (!placement.Pose.IsFinite() || !placement.HeroPose.IsFinite())
            throw new InvalidOperationException("The MorphMirror placement is invalid.");
        string level = placement.LevelPath.Length > 0
            ? placement.LevelPath
            : placement.LevelName;
        string position = Vector(placement.Pose.Origin);
        string stand = Vector(placement.HeroPose.Origin);
        string facing = Vector(-placement.HeroPose.Basis.Z.Normalized());
        string mirrorFacing = Vector(-placement.Pose.Basis.Z.Normalized());
        return ScriptFor(
            level,
            position,
            stand,
            facing,
            mirrorFacing,
            placement.Pose.Basis.Scale.Abs().Y);
    }

    /// <summary>
    /// Swaps Y and Z, so Godot's up axis becomes the third component and the Lua side treats X/Y as
    /// the ground plane. For example, (1,2,3) becomes "CVector3(1,3,2)"; the R format writes floats
    /// that parse back unchanged.
    /// </summary>
    private static string Vector(Vector3 v) => FormattableString.Invariant($"CVector3({v.X:R},{v.Z:R},{v.Y:R})");

    public static string ScriptFor(
        string level,
        string position,
        string stand,
        string facing,
        string mirrorFacing = "CVector3(0,1,0)",
        float mirrorScale = 1f
    ) {
        // Slashes become backslashes, and each segment must be non-empty and contain only ASCII
        // letters, digits or underscores. For example, "a/b" becomes "a\b" and passes, while
        // "a//b" and "a b" throw.
        level = level.Replace('/', '\\');
        if (level.Split('\\').Any(part => part.Length == 0 ||
            part.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')))
            throw new InvalidOperationException("The MorphMirror level path is invalid.");
        // Backslashes are doubled because the level is placed inside Lua double-quoted string
        // literals. For example, "a\b" becomes "a\\b".
        level = level.Replace("\\", "\\\\");
        // Only a finite, positive scale is accepted, and it is written with invariant formatting
        // so the Lua source never gets a locale-specific decimal comma.
        if (!float.IsFinite(mirrorScale) || mirrorScale <= 0)
            throw new InvalidOperationException("The MorphMirror scale is invalid.");
        string scale = FormattableString.Invariant($"{mirrorScale:R}");

        // The generated block is guarded by PeldelixMorphMirror, so it runs once per Lua state and
        // never installs a second update hook. A session stays open only while Touch is called.
        // Tick ends it after more than 150 world frames without a Touch, or when the frame counter
        // goes backwards. Rotation is read from the rotation key, set to 0 when it is not a finite
        // number, and turns the default facing in the X/Y plane. The quest update wrapper turns
        // itself off for good after the first error, but it still calls the previous update every
        // time.
        return $$"""
        if not PeldelixMorphMirror then
            PeldelixMorphMirror = {}
            local mirror
            local hero
            local originalPosition
            local originalFacing
            local idleAction
            local defaultFacing = {{facing}}
            local previewFacing = defaultFacing
            local rotation = 0
            local touched = 0
            local frame = -1
            local retry = 0
            local entered = false
            local active = false
            Peldelix.publish("{{ActiveKey}}", 0)
            function PeldelixMorphMirror.End()
                if hero and hero:IsAlive() then
                    if idleAction and Action.IsActionPluggedIn(hero, idleAction) then Action.FinishAllActions(hero) end
                    if IsLevelLoaded("{{level}}") then
                        if originalPosition then hero:SetPosition(originalPosition) end
                        if originalFacing then Physics.SetFacingVector(hero, originalFacing) end
                    end
                end
                hero = nil
                originalPosition = nil
                originalFacing = nil
                idleAction = nil
                active = false
                Peldelix.publish("{{RotationKey}}", 0)
                Peldelix.publish("{{ActiveKey}}", 0)
            end
            function PeldelixMorphMirror.Touch()
                touched = Timing.GetWorldFrame()
            end
            function PeldelixMorphMirror.HoldIdle()
                if idleAction and Action.IsActionPluggedIn(hero, idleAction) then return true end
                idleAction = Action.SetCurrentAction(hero, {
                    Type = EScriptableAction.LOOP,
                    Priority = EActionPriority.PRIORITY_INTERACTION,
                    CanBeOverridenBySamePriority = false,
                    OverrideLooking = true,
                    LoopAction = { Type = EScriptableAction.PLAY_ANIMATION, Anim = "Idle", HasMovement = false, OverrideLooking = true },
                    NumLoops = 0
                })
                return idleAction and Action.IsActionPluggedIn(hero, idleAction)
            end
            OnActionUsePeldelixMorphMirror = OnActionUseBase:new()
            function OnActionUsePeldelixMorphMirror:Update()
                if active or not self.ItemBeingUsed:IsAlive() or self.ItemBeingUsed:GetName() ~= "{{EntityName}}"
                    or not self.EntityUsingItem or not IsLevelLoaded("{{level}}") then return end
                -- Either player's hero, on the machine that plays it: that player edits their own look.
                local player = Peldelix.player_of(Peldelix.handle(self.EntityUsingItem))
                if (player ~= 1 and player ~= 2) or not Peldelix.player_here(player) then return end
                hero = self.EntityUsingItem
                if not hero:IsAlive() then return end
                Peldelix.publish("{{PlayerKey}}", player)
                originalPosition = hero:GetPosition()
                originalFacing = Physics.GetFacingVector(hero)
                rotation = 0
                previewFacing = defaultFacing
                Peldelix.publish("{{RotationKey}}", 0)
                hero:SetPosition({{stand}})
                Physics.SetFacingVector(hero, previewFacing)
                if not PeldelixMorphMirror.HoldIdle() then PeldelixMorphMirror.End(); return end
                active = true
                PeldelixMorphMirror.Touch()
                Peldelix.publish("{{ActiveKey}}", 1)
            end
            local update = QuestManager.Update
            local failed = false
            local function tick()
                local now = Timing.GetWorldFrame()
                if now == frame then return end
                frame = now
                if not IsLevelLoaded("{{level}}") then
                    if active then PeldelixMorphMirror.End() end
                    mirror = nil
                    retry = 0
                    entered = false
                    return
                end
                if not entered then
                    entered = true
                    retry = now + 30
                end
                if not mirror or not mirror:IsAlive() then
                    local player = GetPlayerHero()
                    if not player or not player:IsAlive() or now < retry then return end
                    retry = now + 30
                    local search = SearchTools.StartNewSearch("object")
                    SearchTools.FilterWithName(search, "{{EntityName}}")
                    mirror = SearchTools.GetSearchResults(search)[1]
                    if not mirror or not mirror:IsAlive() then
                        mirror = Debug.CreateEntityAtPosition("{{EntityName}}", "{{EntityName}}", {{position}})
                    end
                    if mirror and mirror:IsAlive() then
                        mirror:SetPosition({{position}})
                        Physics.SetFacingVector(mirror, {{mirrorFacing}})
                        GraphicAppearance.SetScale(mirror, {{scale}})
                        Targeted.SetAsTargetable(mirror, true)
                    end
                end
                if active then
                    if not hero or not hero:IsAlive() or now < touched or now - touched > 150 then
                        PeldelixMorphMirror.End()
                    else
                        if not PeldelixMorphMirror.HoldIdle() then PeldelixMorphMirror.End(); return end
                        local yaw = Peldelix.value("{{RotationKey}}") or 0
                        if type(yaw) ~= "number" or yaw ~= yaw or yaw == math.huge or yaw == -math.huge then yaw = 0 end
                        if yaw ~= rotation then
                            rotation = yaw
                            local c, s = math.cos(yaw), math.sin(yaw)
                            local x, y = defaultFacing:GetX(), defaultFacing:GetY()
                            previewFacing = CVector3(x * c - y * s, x * s + y * c, 0)
                        end
                        hero:SetPosition({{stand}})
                        Physics.SetFacingVector(hero, previewFacing)
                    end
                end
            end
            QuestManager.Update = function(...)
                if not failed then
                    local ok, err = pcall(tick)
                    if not ok then
                        failed = true
                        pcall(PeldelixMorphMirror.End)
                        Peldelix.publish("{{ActiveKey}}", 0)
                        print("[peldelix-morph-mirror] " .. tostring(err))
                    end
                end
                return update(...)
            end
            SetQuestUpdateFunction(QuestManager.Update)
            if PlutoPermanentsSaveTable then
                AddToPermanentsTables(QuestManager.Update, "PeldelixMorphMirrorQuestUpdate")
                AddFunctionsInTableToPermanentsTables(OnActionUsePeldelixMorphMirror, "PeldelixMorphMirrorUse")
                AddFunctionsInTableToPermanentsTables(PeldelixMorphMirror, "PeldelixMorphMirrorFunctions")
            end
        end
        """;
    }

    /// <summary>
    /// Rejects a non-finite pose or one with a near-zero determinant, since such a pose cannot be
    /// split into position, rotation and scale. It then builds the base records through
    /// Engine_GoldenCockRuntime.BuildDatabase and overrides the physics placement.
    /// </summary>
    public static byte[] BuildDatabase(byte[] source, byte[]? update, string model, Transform3D pose) {
        if (!pose.IsFinite() || Math.Abs(pose.Basis.Determinant()) < 0.000001f)
            throw new InvalidOperationException("The MorphMirror placement is invalid.");
        byte[] database = Engine_GoldenCockRuntime.BuildDatabase(
            source,
            update,
            EntityName,
            ActionName,
            InteractionDistance,
            TargetRadius,
            4f,
            model);
        GdbPatchDatabase patch = GdbPatchBuilder.LoadOrCreatePatchDatabase(database);
        // Single throws unless there is exactly one physics component entry for the entity.
        GdbPatchEntry physics = patch.Entries.Single(entry =>
            entry.Id == Engine_GameHash.Fnv1(EntityName + "PhysicsSimpleComponent"));
        // Replaces any property with the same name hash, so repeated calls never leave duplicates,
        // and records the readable name in the patch name table.
        void Set(GdbPatchEntry entry, string name, GdbFieldType type, uint value) {
            uint hash = Engine_GameHash.Fnv1(name);
            entry.Properties.RemoveAll(property => property.NameHash == hash);
            entry.Properties.Add(new GdbPatchProperty(hash, type, value));
            patch.Names[hash] = name;
        }
        // Creates or replaces a three-float record named EntityName plus the field name, and
        // points the physics entry's field at it by id. Floats are stored as their raw IEEE bits.
        void VectorRecord(string field, float a, float b, float c) {
            string name = EntityName + field;
            uint id = Engine_GameHash.Fnv1(name);
            GdbPatchEntry vector = new(id, (byte)GdbValueKind.BasicClass);
            Set(vector, "X", GdbFieldType.Float, BitConverter.SingleToUInt32Bits(a));
            Set(vector, "Y", GdbFieldType.Float, BitConverter.SingleToUInt32Bits(b));
            Set(vector, "Z", GdbFieldType.Float, BitConverter.SingleToUInt32Bits(c));
            patch.Entries.RemoveAll(entry => entry.Id == id);
            patch.Entries.Add(vector);
            patch.Names[id] = name;
            Set(physics, field, GdbFieldType.Reference, id);
        }
        // Position, rotation and scale are converted from the Godot pose into database form before
        // being written.
        GdbTransformMath.ExtractGdbTransform(pose, out float x, out float y, out float z, out float rx, out float ry, out float rz, out float scale);
        VectorRecord("Position", x, y, z);
        VectorRecord("Rotation", rx, ry, rz);
        Set(physics, "Scale", GdbFieldType.Float, BitConverter.SingleToUInt32Bits(scale));
        return GdbWriter.Serialize(patch);
    }

    /// <summary>
    /// Adds or updates the entity in the save and forces its layer to always load, so the entity is
    /// present whenever the level loads.
    /// </summary>
    public static byte[] BuildLevelSave(byte[] source) {
        SaveMapPatch patch = new();
        patch.UpsertEntity(EntityName, Record, EntityName, null);
        patch.GetOrCreateLayer(EntityName).LoadOverride = GdbSaveLoadState.AlwaysOn;
        return SaveMapCompositor.ApplyPatchesToSaveBytes(source, [patch]);
    }

    /// <summary>
    /// Throws when the metadata cannot be parsed. Any existing TargetMarker attachment is dropped,
    /// ignoring case, before one new marker is added at (0, 0.85, -0.5), so exactly one remains.
    /// </summary>
    public static byte[] BuildModelMetadata(byte[] source) {
        Engine_GmdSkeleton skeleton = Engine_GmdSkeleton.TryParse(source)
            ?? throw new InvalidOperationException("MorphMirror could not read its installed model metadata.");
        var attachments = skeleton.Attachments
            .Where(attachment => !attachment.Name.Equals(TargetMarker, StringComparison.OrdinalIgnoreCase))
            .ToList();
        attachments.Add(new("Prop.Focal.CharacterLookat", Transform3D.Identity with {
            Origin = new(0, 0.85f, -0.5f) }, -1));
        return Engine_GmdWriter.Write(skeleton, attachments);
    }

    /// <summary>
    /// Reads the installed mesh and its .gmd, rewrites the metadata, and mounts both under
    /// ModelPath. The lambdas return arrays read once, here.
    /// </summary>
    public static void AttachModel(BnkFileSystem mounted, string model) {
        BnkFile geometry, gmf;
        if (!mounted.TryGetFile(model, out geometry) || !mounted.TryGetFile(model + ".gmd", out gmf))
            throw new InvalidOperationException("MorphMirror could not find its installed model and metadata.");
        byte[] mesh = geometry.ReadAllBytes();
        byte[] metadata = BuildModelMetadata(gmf.ReadAllBytes());
        mounted.AddVirtualFile(ModelPath, ModelPath, mesh.Length, () => mesh, "Peldelix");
        mounted.AddVirtualFile($"{ModelPath}.gmd", $"{ModelPath}.gmd", metadata.Length, () => metadata, "Peldelix");
    }

    /// <summary>
    /// Does nothing unless the placement is enabled. The model files are mounted before the later
    /// checks, so a later throw leaves them mounted. The database, save and bootstrap files are
    /// mounted only after every build step succeeds.
    /// </summary>
    public static void Attach(BnkFileSystem mounted, Engine_MorphMirrorPlacement placement) {
        if (placement is not { Enabled: true }) return;
        BnkFile globals;
        if (!mounted.TryGetFile("globals/globals.gdb", out globals))
            throw new InvalidOperationException("MorphMirror could not find globals.gdb.");
        // The first model that Engine_MorphMirrorPlacements.IsMirror accepts is used.
        string model = placement.Models
            .FirstOrDefault(Engine_MorphMirrorPlacements.IsMirror)
            ?? throw new InvalidOperationException("MorphMirror has no installed mirror model.");
        AttachModel(mounted, model);
        byte[]? update;
        BnkFile updateFile;
        // An existing globals update file is optional and is passed in as the base. It is later
        // replaced by the virtual file carrying the patched database.
        update = mounted.TryGetFile("globals/globals.gdb.tu", out updateFile)
            ? updateFile.ReadAllBytes()
            : null;
        byte[] database = BuildDatabase(
            globals.ReadAllBytes(),
            update,
            ModelPath,
            placement.Pose);
        // The save path is lowercased as a whole with forward slashes. For example, world
        // "Albion", level path "Bower\Lake" and scenario "Lake" give
        // "worlds/albion/bower/lake/lake/lake.save".
        string levelName = placement.Scenario.ToLowerInvariant();
        string levelPath = $"worlds/{placement.World}/{placement.LevelPath}/{levelName}/{levelName}.save"
            .Replace('\\', '/')
            .ToLowerInvariant();
        BnkFile levelSave;
        if (!mounted.TryGetFile(levelPath, out levelSave))
            throw new InvalidOperationException("MorphMirror could not find its installed level placement list.");
        byte[] save = BuildLevelSave(levelSave.ReadAllBytes());
        string updateScript = BuildScript(placement);
        if (Engine_LuaDecompiler.Available && !Engine_LuaDecompiler.TryCheckSource(updateScript, "@peldelix/morph-mirror", out string luaError))
            throw new InvalidOperationException(luaError);
        string bootstrapText;
        BnkFile bootstrapFile;
        bootstrapText = mounted.TryGetFile("peldelix/mod_init.lua", out bootstrapFile)
            ? Encoding.UTF8.GetString(bootstrapFile.ReadAllBytes())
            : string.Empty;
        // The script is appended after any existing mod_init.lua content, separated by a newline.
        // The PeldelixMorphMirror guard in the script keeps a repeated block from running twice in
        // the same Lua state.
        byte[] bootstrap = Encoding.UTF8.GetBytes($"{bootstrapText}\n{updateScript}");
        mounted.AddVirtualFile("globals/globals.gdb.tu", "globals/globals.gdb.tu", database.Length, () => database, "Peldelix");
        mounted.AddVirtualFile(levelPath, levelPath, save.Length, () => save, "Peldelix");
        mounted.AddVirtualFile("peldelix/mod_init.lua", "peldelix/mod_init.lua", bootstrap.Length, () => bootstrap, "Peldelix");
    }
}
