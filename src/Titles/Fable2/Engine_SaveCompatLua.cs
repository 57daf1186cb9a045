/*
 * Builds two Lua scripts and installs them in a mounted BnkFileSystem so that saves written with
 * the Pluto permanents tables keep loading when the scripts change. Source is built once, on first
 * use of the class: it installs a stub answer for missing userdata permanents, then captures the
 * core's save functions through CoreMarker. Attach rewrites the core chunk as its own text
 * followed by Source, and mounts TailSource under TailKey. The two scripts share state only
 * through Lua globals such as PeldelixSaveCore, PlutoPermanentsSaveTable and
 * PlutoPermanentsLoadTable. Beyond its fallbacks, TailSource names unregistered C functions before
 * a save is written, and after a load it re-registers combatants, AI entities and group minds when
 * the loaded tables for them are empty.
 */
using System.Text;

using Peldelix.Bnk;
using Peldelix.Lua;

using Godot;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Keeps saves loadable across builds. Source is appended to the core chunk: a permanent the save
/// names and these scripts do not define resolves to a stub instead of nil, and the core's
/// GetSaveTable and LoadScriptSave are kept in PeldelixSaveCore. TailSource, mounted at TailKey,
/// wraps both with fallbacks to the core and to the shipped functions.
/// </summary>
public static class Engine_SaveCompatLua {
    /// <summary>
    /// Number of assignments in PeldelixSaveStub's body. Build emits StubMoves / 2 pairs of "a = b
    /// b = a", 16 pairs to a line, so 8192 gives 4096 pairs, 8192 assignments, over 256 lines. The
    /// halving is integer division, so an odd value would emit one assignment fewer than StubMoves.
    /// </summary>
    public const int StubMoves = 8192;

    /// <summary>
    /// The virtual script that holds TailSource, the outermost GetSaveTable and LoadScriptSave.
    /// </summary>
    public const string TailKey = "peldelix/core_tail.lua";

    /// <summary>
    /// Runs at the end of the core chunk, where the core's GetSaveTable and LoadScriptSave already
    /// exist. The PeldelixSaveCore == nil test keeps a second run from wrapping the wrapper.
    /// reached is set as soon as the core load starts, so the tail can tell whether a failed load
    /// already ran it and must not run it again.
    /// </summary>
    private const string CoreMarker =
        "if GetSaveTable ~= nil and LoadScriptSave ~= nil and PeldelixSaveCore == nil then\n" +
        "\tPeldelixSaveCore = { get = GetSaveTable }\n" +
        "\tlocal core_load = LoadScriptSave\n" +
        "\tPeldelixSaveCore.load = function(loaded_table)\n" +
        "\t\tPeldelixSaveCore.reached = true\n" +
        "\t\treturn core_load(loaded_table)\n" +
        "\tend\n" +
        "\tLoadScriptSave = PeldelixSaveCore.load\n" +
        "end\n";

    /// <summary>
    /// Does nothing unless CoreMarker ran first, and guarded makes it wrap only once. Functions are
    /// named by path: Fable2Scripts.Foo.Bar becomes "PeldelixPatch.Foo.Bar" and BaseObjects.x
    /// becomes "PeldelixPatch.BO.x". Keys are sorted so the names do not depend on pairs order.
    /// name_c_functions walks breadth-first, and values[i] = false drops each reference once it is
    /// visited. Saving falls back from the outer function to core.get, then to the function saved
    /// under Lua_F2S.GetSaveTable. error(t, 0) rethrows the last message without a position prefix.
    /// A failed load still rebinds the managers, sets ReadOnlyMetatablesActive and clears
    /// PlutoPermanentsLoadTable. The wrappers are registered as permanents last, once they exist.
    /// </summary>
    public const string TailSource =
        "-- Peldelix save integrity (Engine_SaveCompatLua.cs): the outermost GetSaveTable / LoadScriptSave.\n" +
        "if PeldelixSaveCore ~= nil and not PeldelixSaveCore.guarded then\n" +
        "\tlocal core = PeldelixSaveCore\n" +
        "\tcore.guarded = true\n" +
        "\n" +
        "\tlocal function log(text)\n" +
        "\t\tif Peldelix ~= nil and Peldelix.log ~= nil then\n" +
        "\t\t\tPeldelix.log(\"[save-compat] \" .. text)\n" +
        "\t\tend\n" +
        "\tend\n" +
        "\n" +
        "\tlocal function loading()\n" +
        "\t\treturn PlutoPermanentsLoadTable ~= nil and IsLoadedFromSaveGame ~= nil and IsLoadedFromSaveGame()\n" +
        "\tend\n" +
        "\n" +
        "\tlocal function permanent(value, name)\n" +
        "\t\tlocal hash = FNVHash(name)\n" +
        "\t\tPlutoPermanentsSaveTable[value] = hash\n" +
        "\t\tif loading() and rawget(PlutoPermanentsLoadTable, hash) == nil then\n" +
        "\t\t\trawset(PlutoPermanentsLoadTable, hash, value)\n" +
        "\t\tend\n" +
        "\tend\n" +
        "\n" +
        "\tlocal function name_functions()\n" +
        "\t\tlocal save = PlutoPermanentsSaveTable\n" +
        "\t\tif save == nil or FNVHash == nil then\n" +
        "\t\t\treturn 0, 0\n" +
        "\t\tend\n" +
        "\t\tlocal alias = loading()\n" +
        "\t\tlocal seen, named, aliased = {}, 0, 0\n" +
        "\t\tlocal function visit(t, path)\n" +
        "\t\t\tseen[t] = true\n" +
        "\t\t\tlocal keys = {}\n" +
        "\t\t\tfor k, v in pairs(t) do\n" +
        "\t\t\t\tlocal kind = type(v)\n" +
        "\t\t\t\tif type(k) == \"string\" and (kind == \"function\" or (kind == \"table\" and not seen[v])) then\n" +
        "\t\t\t\t\tkeys[#keys + 1] = k\n" +
        "\t\t\t\tend\n" +
        "\t\t\tend\n" +
        "\t\t\ttable.sort(keys)\n" +
        "\t\t\tfor _, k in ipairs(keys) do\n" +
        "\t\t\t\tlocal v = rawget(t, k)\n" +
        "\t\t\t\tlocal name = path .. \".\" .. k\n" +
        "\t\t\t\tif type(v) == \"function\" then\n" +
        "\t\t\t\t\tif save[v] == nil then\n" +
        "\t\t\t\t\t\tpermanent(v, \"PeldelixPatch\" .. name)\n" +
        "\t\t\t\t\t\tnamed = named + 1\n" +
        "\t\t\t\t\telseif alias then\n" +
        "\t\t\t\t\t\tlocal hash = FNVHash(\"PeldelixPatch\" .. name)\n" +
        "\t\t\t\t\t\tif rawget(PlutoPermanentsLoadTable, hash) == nil then\n" +
        "\t\t\t\t\t\t\trawset(PlutoPermanentsLoadTable, hash, v)\n" +
        "\t\t\t\t\t\t\taliased = aliased + 1\n" +
        "\t\t\t\t\t\tend\n" +
        "\t\t\t\t\tend\n" +
        "\t\t\t\telseif type(v) == \"table\" and not seen[v] then\n" +
        "\t\t\t\t\tvisit(v, name)\n" +
        "\t\t\t\tend\n" +
        "\t\t\tend\n" +
        "\t\tend\n" +
        "\t\tif type(Fable2Scripts) == \"table\" then\n" +
        "\t\t\tvisit(Fable2Scripts, \"\")\n" +
        "\t\tend\n" +
        "\t\tif type(BaseObjects) == \"table\" then\n" +
        "\t\t\tvisit(BaseObjects, \".BO\")\n" +
        "\t\tend\n" +
        "\t\treturn named, aliased\n" +
        "\tend\n" +
        "\n" +
        "\tlocal ok, named, aliased = pcall(name_functions)\n" +
        "\tif ok then\n" +
        "\t\tlog(named .. \" of our functions named for the save\" .. (aliased > 0 and (\", \" .. aliased .. \" names answered for a load\") or \"\"))\n" +
        "\telse\n" +
        "\t\tlog(\"naming our functions for the save failed: \" .. tostring(named))\n" +
        "\tend\n" +
        "\n" +
        "\tlocal shipped_get\n" +
        "\tif PlutoPermanentsSaveTable ~= nil and FNVHash ~= nil then\n" +
        "\t\tlocal get_hash = FNVHash(\"Lua_F2S.GetSaveTable\")\n" +
        "\t\tfor value, hash in pairs(PlutoPermanentsSaveTable) do\n" +
        "\t\t\tif hash == get_hash then\n" +
        "\t\t\t\tshipped_get = value\n" +
        "\t\t\tend\n" +
        "\t\tend\n" +
        "\tend\n" +
        "\n" +
        "\t-- Walks the table to be written as Pluto does; a C function that is not a permanent is named.\n" +
        "\tlocal function name_c_functions(root)\n" +
        "\t\tlocal save = PlutoPermanentsSaveTable\n" +
        "\t\tif save == nil or FNVHash == nil or debug == nil or debug.getinfo == nil then\n" +
        "\t\t\treturn 0\n" +
        "\t\tend\n" +
        "\t\tlocal seen, values, parents, keys, count, fixed = {}, { root }, { 0 }, { \"save\" }, 1, 0\n" +
        "\t\tlocal function path_of(i)\n" +
        "\t\t\tlocal parts = {}\n" +
        "\t\t\twhile i > 0 do\n" +
        "\t\t\t\ttable.insert(parts, 1, keys[i])\n" +
        "\t\t\t\ti = parents[i]\n" +
        "\t\t\tend\n" +
        "\t\t\treturn table.concat(parts, \".\")\n" +
        "\t\tend\n" +
        "\t\tlocal function push(value, parent, key)\n" +
        "\t\t\tlocal kind = type(value)\n" +
        "\t\t\tif (kind == \"table\" or kind == \"function\" or kind == \"thread\" or kind == \"userdata\")\n" +
        "\t\t\t\tand not seen[value] and save[value] == nil then\n" +
        "\t\t\t\tcount = count + 1\n" +
        "\t\t\t\tvalues[count], parents[count], keys[count] = value, parent, key\n" +
        "\t\t\tend\n" +
        "\t\tend\n" +
        "\t\tlocal top = 1\n" +
        "\t\twhile top <= count do\n" +
        "\t\t\tlocal i = top\n" +
        "\t\t\ttop = top + 1\n" +
        "\t\t\tlocal v = values[i]\n" +
        "\t\t\tvalues[i] = false\n" +
        "\t\t\tif not seen[v] and save[v] == nil then\n" +
        "\t\t\t\tseen[v] = true\n" +
        "\t\t\t\tlocal kind = type(v)\n" +
        "\t\t\t\tif kind == \"table\" then\n" +
        "\t\t\t\t\tfor a, b in next, v do\n" +
        "\t\t\t\t\t\tpush(a, i, \"{}\")\n" +
        "\t\t\t\t\t\tpush(b, i, tostring(a))\n" +
        "\t\t\t\t\tend\n" +
        "\t\t\t\t\tpush(debug.getmetatable(v), i, \"<mt>\")\n" +
        "\t\t\t\telseif kind == \"userdata\" then\n" +
        "\t\t\t\t\tpush(debug.getmetatable(v), i, \"<mt>\")\n" +
        "\t\t\t\telseif kind == \"function\" then\n" +
        "\t\t\t\t\tlocal info = debug.getinfo(v, \"S\")\n" +
        "\t\t\t\t\tif info ~= nil and info.what == \"C\" then\n" +
        "\t\t\t\t\t\tlocal path = path_of(i)\n" +
        "\t\t\t\t\t\tpermanent(v, \"PeldelixCFn.\" .. path)\n" +
        "\t\t\t\t\t\tfixed = fixed + 1\n" +
        "\t\t\t\t\t\tif fixed <= 8 then\n" +
        "\t\t\t\t\t\t\tlog(\"a C function in the save at \" .. path .. \" was not a permanent; it is written by name\")\n" +
        "\t\t\t\t\t\tend\n" +
        "\t\t\t\t\telse\n" +
        "\t\t\t\t\t\tpush(getfenv(v), i, \"<env>\")\n" +
        "\t\t\t\t\t\tlocal u = 1\n" +
        "\t\t\t\t\t\twhile true do\n" +
        "\t\t\t\t\t\t\tlocal name, value = debug.getupvalue(v, u)\n" +
        "\t\t\t\t\t\t\tif name == nil then\n" +
        "\t\t\t\t\t\t\t\tbreak\n" +
        "\t\t\t\t\t\t\tend\n" +
        "\t\t\t\t\t\t\tpush(value, i, \"^\" .. name)\n" +
        "\t\t\t\t\t\t\tu = u + 1\n" +
        "\t\t\t\t\t\tend\n" +
        "\t\t\t\t\tend\n" +
        "\t\t\t\telseif kind == \"thread\" then\n" +
        "\t\t\t\t\tlocal level = 0\n" +
        "\t\t\t\t\twhile true do\n" +
        "\t\t\t\t\t\tlocal info = debug.getinfo(v, level, \"f\")\n" +
        "\t\t\t\t\t\tif info == nil then\n" +
        "\t\t\t\t\t\t\tbreak\n" +
        "\t\t\t\t\t\tend\n" +
        "\t\t\t\t\t\tpush(info.func, i, \"@\" .. level)\n" +
        "\t\t\t\t\t\tlocal l = 1\n" +
        "\t\t\t\t\t\twhile true do\n" +
        "\t\t\t\t\t\t\tlocal name, value = debug.getlocal(v, level, l)\n" +
        "\t\t\t\t\t\t\tif name == nil then\n" +
        "\t\t\t\t\t\t\t\tbreak\n" +
        "\t\t\t\t\t\t\tend\n" +
        "\t\t\t\t\t\t\tpush(value, i, \"@\" .. level .. \"/\" .. name)\n" +
        "\t\t\t\t\t\t\tl = l + 1\n" +
        "\t\t\t\t\t\tend\n" +
        "\t\t\t\t\t\tlevel = level + 1\n" +
        "\t\t\t\t\tend\n" +
        "\t\t\t\tend\n" +
        "\t\t\tend\n" +
        "\t\tend\n" +
        "\t\treturn fixed\n" +
        "\tend\n" +
        "\n" +
        "\tlocal outer_get = GetSaveTable\n" +
        "\tGetSaveTable = function(...)\n" +
        "\t\tlocal ok, t = pcall(outer_get, ...)\n" +
        "\t\tif not ok or type(t) ~= \"table\" then\n" +
        "\t\t\tlog(\"GetSaveTable failed (\" .. tostring(t) .. \"); the save is the game's own table without the add-ons'\")\n" +
        "\t\t\tok, t = pcall(core.get, ...)\n" +
        "\t\t\tif (not ok or type(t) ~= \"table\") and shipped_get ~= nil then\n" +
        "\t\t\t\tlog(\"the core GetSaveTable failed too (\" .. tostring(t) .. \"); the shipped one is used\")\n" +
        "\t\t\t\tok, t = pcall(shipped_get, ...)\n" +
        "\t\t\tend\n" +
        "\t\t\tif not ok then\n" +
        "\t\t\t\terror(t, 0)\n" +
        "\t\t\tend\n" +
        "\t\tend\n" +
        "\t\tlocal checked, fixed = pcall(name_c_functions, t)\n" +
        "\t\tif not checked then\n" +
        "\t\t\tlog(\"checking the save before it is written failed: \" .. tostring(fixed))\n" +
        "\t\telseif fixed > 8 then\n" +
        "\t\t\tlog(fixed .. \" C functions in the save were named\")\n" +
        "\t\tend\n" +
        "\t\treturn t\n" +
        "\tend\n" +
        "\n" +
        "\tlocal function register_missing(what, ec, registered, register)\n" +
        "\t\tlocal ok, err = pcall(function()\n" +
        "\t\t\tlocal found = SearchTools.GetSearchResults(SearchTools.FilterWithEC(SearchTools.StartNewSearch(\"creature\"), ec))\n" +
        "\t\t\tlocal added = 0\n" +
        "\t\t\tfor _, entity in pairs(found) do\n" +
        "\t\t\t\tif registered[GetIDFromEntity(entity)] == nil then\n" +
        "\t\t\t\t\tregister(entity)\n" +
        "\t\t\t\t\tadded = added + 1\n" +
        "\t\t\t\tend\n" +
        "\t\t\tend\n" +
        "\t\t\tlog(\"the save loaded no \" .. what .. \"; \" .. added .. \" of \" .. #found .. \" registered\")\n" +
        "\t\tend)\n" +
        "\t\tif not ok then\n" +
        "\t\t\tlog(\"registering \" .. what .. \" failed: \" .. tostring(err))\n" +
        "\t\tend\n" +
        "\tend\n" +
        "\n" +
        "\tlocal function bind(name, fn, value)\n" +
        "\t\tif fn == nil then\n" +
        "\t\t\treturn\n" +
        "\t\tend\n" +
        "\t\tlocal ok, err = pcall(fn, value)\n" +
        "\t\tif not ok then\n" +
        "\t\t\tlog(name .. \" failed: \" .. tostring(err))\n" +
        "\t\tend\n" +
        "\tend\n" +
        "\n" +
        "\tlocal outer_load = LoadScriptSave\n" +
        "\tLoadScriptSave = function(loaded_table)\n" +
        "\t\tcore.reached = false\n" +
        "\t\tlocal ok, err = pcall(outer_load, loaded_table)\n" +
        "\t\tif not ok then\n" +
        "\t\t\tlog(\"LoadScriptSave failed: \" .. tostring(err))\n" +
        "\t\t\tif not core.reached then\n" +
        "\t\t\t\tlocal core_ok, core_err = pcall(core.load, loaded_table)\n" +
        "\t\t\t\tif not core_ok then\n" +
        "\t\t\t\t\tlog(\"the core LoadScriptSave failed too: \" .. tostring(core_err))\n" +
        "\t\t\t\tend\n" +
        "\t\t\tend\n" +
        "\t\t\tbind(\"SetQuestUpdateFunction\", SetQuestUpdateFunction, QuestManager ~= nil and QuestManager.Update or nil)\n" +
        "\t\t\tbind(\"SetGeneralScriptManager\", SetGeneralScriptManager, GeneralScriptManager)\n" +
        "\t\t\tbind(\"SetAIManager\", SetAIManager, AIManager)\n" +
        "\t\t\tbind(\"SetCombatRegister\", SetCombatRegister, CombatRegister)\n" +
        "\t\t\tbind(\"SetXPBonusTable\", SetXPBonusTable, XPBonusBalance)\n" +
        "\t\t\tReadOnlyMetatablesActive = true\n" +
        "\t\t\tPlutoPermanentsLoadTable = nil\n" +
        "\t\tend\n" +
        "\t\tlocal world_here = Peldelix ~= nil and Peldelix.world_here or nil\n" +
        "\t\tif world_here ~= nil and not world_here() then\n" +
        "\t\t\treturn\n" +
        "\t\tend\n" +
        "\t\tif CombatRegister ~= nil and CombatRegister.PotentialCombatants ~= nil and Combat ~= nil\n" +
        "\t\t\tand next(CombatRegister.PotentialCombatants) == nil then\n" +
        "\t\t\tregister_missing(\"combatants\", Combat.GetECType(), CombatRegister.PotentialCombatants,\n" +
        "\t\t\t\tfunction(entity) CombatRegister:RegisterCombatant(entity, true) end)\n" +
        "\t\tend\n" +
        "\t\tif AIManager ~= nil and AIManager.Entities ~= nil and Brain ~= nil and next(AIManager.Entities) == nil then\n" +
        "\t\t\tregister_missing(\"AI entities\", Brain.GetECType(), AIManager.Entities,\n" +
        "\t\t\t\tfunction(entity) AIManager:AddEntity(entity) end)\n" +
        "\t\tend\n" +
        "\t\tif GroupMindManager ~= nil and type(GroupMindManager.GroupMinds) == \"table\"\n" +
        "\t\t\tand Peldelix ~= nil and Peldelix._restore_group_minds ~= nil then\n" +
        "\t\t\tlocal attached = 0\n" +
        "\t\t\tfor _, minds in pairs(GroupMindManager.GroupMinds) do\n" +
        "\t\t\t\tfor _, mind in pairs(minds) do\n" +
        "\t\t\t\t\tif mind.EntityAttachedTo ~= nil then\n" +
        "\t\t\t\t\t\tattached = attached + 1\n" +
        "\t\t\t\t\tend\n" +
        "\t\t\t\tend\n" +
        "\t\t\tend\n" +
        "\t\t\tif attached == 0 then\n" +
        "\t\t\t\tlocal restored_ok, restored = pcall(Peldelix._restore_group_minds)\n" +
        "\t\t\t\tlog(\"the save loaded no group minds; \" .. tostring(restored) .. \" group-mind components registered theirs\"\n" +
        "\t\t\t\t\t.. (restored_ok and \"\" or \" (failed)\"))\n" +
        "\t\t\tend\n" +
        "\t\tend\n" +
        "\tend\n" +
        "\n" +
        "\tif PlutoPermanentsSaveTable ~= nil and FNVHash ~= nil then\n" +
        "\t\tpermanent(GetSaveTable, \"PeldelixSaveGuard.GetSaveTable\")\n" +
        "\t\tpermanent(LoadScriptSave, \"PeldelixSaveGuard.LoadScriptSave\")\n" +
        "\tend\n" +
        "end";

    /// <summary>
    /// Appends Source to the core chunk and mounts TailSource at TailKey, once both compile.
    /// </summary>
    public static void Attach(BnkFileSystem mounted, string coreChunk)
    {
        // Both scripts are checked first; one that does not compile stops the attach.
        foreach ((string name, string text) in new[]
        {
            ("@peldelix/save-compat", Source),
            ("@peldelix/core_tail", TailSource),
        })
        {
            // Both scripts are compiled under their chunk names before either is mounted, so a
            // failure leaves the file system as it was. When the checker reports itself
            // unavailable, the test is skipped and both scripts are attached unchecked. The
            // leading "@" follows Lua's convention of marking a chunk name as a file-like source
            // in error messages.
            if (Engine_LuaDecompiler.Available && !Engine_LuaDecompiler.TryCheckSource(text, name, out string? error))
            {
                // The error text comes from the compile check; it may be null, which the
                // interpolation renders as empty.
                GD.PushError($"[save-compat] {name} does not compile and is NOT run: {error}");
                // Returning here attaches nothing: the core chunk keeps its shipped text and
                // TailKey is not mounted, so saves go through the unwrapped functions.
                return;
            }
        }

        // A missing core chunk yields an empty string. The virtual chunk then holds only Source,
        // and CoreMarker wraps nothing unless GetSaveTable and LoadScriptSave are already defined
        // when it runs.
        string core = mounted.TryGetFile(coreChunk, out BnkFile? file)
            ? Encoding.UTF8.GetString(file.ReadAllBytes())
            : string.Empty;
        // Source comes after the whole core text, so the core's GetSaveTable and LoadScriptSave
        // are already defined when CoreMarker runs. The newline keeps Source's first line from
        // joining the core's last line.
        byte[] bytes = Encoding.UTF8.GetBytes(core + '\n' + Source);
        // The new text is registered under the core chunk's own key, and the length given is the
        // UTF-8 byte count rather than the character count. Each read gets the same captured
        // array, which is built once per Attach.
        mounted.AddVirtualFile(coreChunk, coreChunk, bytes.Length, () => bytes, "Peldelix");
        // TailSource is encoded once here; the closure below hands out this same array on every
        // read.
        byte[] tail = Encoding.UTF8.GetBytes(TailSource);
        // TailSource checks PeldelixSaveCore and does nothing unless the core chunk carrying
        // CoreMarker has already run.
        mounted.AddVirtualFile(TailKey, TailKey, tail.Length, () => tail, "Peldelix");
    }

    /// <summary>
    /// Assembles Source in two parts, in a fixed order. First comes the guarded block that defines
    /// PeldelixSaveStub and puts an __index metatable on PlutoPermanentsLoadTable. CoreMarker comes
    /// after it, so in the patched chunk both parts run after all of the core's own code.
    /// </summary>
    private static string Build()
    {
        // The initial capacity is only a hint, sized near the stub body: 4096 pairs of 11
        // characters plus 256 line breaks and indents come to roughly 49,700 characters. The
        // builder grows if the full text is longer.
        var builder = new StringBuilder(49 * 1024);
        // These three lines stay in the script as Lua comments, at the top of the appended block
        // in the core chunk.
        builder.Append("-- Peldelix save compatibility: a permanent the save names and these scripts do not define\n");
        builder.Append("-- (Engine_SaveCompatLua.cs). Unpersisting it as nil faults in pluto_unpersistthread; it\n");
        builder.Append("-- resolves to PeldelixSaveStub instead, whose frame runs off its no-ops and ends the thread.\n");
        // The block runs only while a load table exists and has no metatable yet. A second run of
        // the chunk, or a table that already carries another metatable, is left untouched.
        // TailSource reads and writes this table with rawget and rawset, so the stub never answers
        // its lookups.
        builder.Append("if PlutoPermanentsLoadTable ~= nil and getmetatable(PlutoPermanentsLoadTable) == nil then\n");
        // A local function, so it adds no global name. Its body is only assignments between two
        // locals that are never read outside it, and it returns nothing.
        builder.Append("\tlocal function PeldelixSaveStub()\n");
        builder.Append("\t\tlocal a, b\n");
        // Each pass emits one pair of assignments, for StubMoves / 2 passes in all.
        for (int i = 0; i < StubMoves / 2; i++)
        {
            // A pair whose index is a multiple of 16 opens a new line with two tabs; every other
            // pair follows a single space. For example, i = 0 and i = 16 each start a line, and i
            // = 1 through 15 share the first line.
            builder.Append(i % 16 == 0 ? "\t\t" : " ");
            builder.Append("a = b b = a");
            // The 16th pair on a line (i = 15, 31, …) closes it. Because 4096 is a multiple of 16,
            // the last pair also ends with a newline before the closing "end".
            if (i % 16 == 15)
            {
                builder.Append('\n');
            }
        }
        // Closes PeldelixSaveStub. The extra newline only leaves a blank line after the last full
        // line of pairs.
        builder.Append("\n\tend\n");
        // Tracks which keys have already been logged, so each missing permanent is reported once
        // per run of this chunk even if Pluto asks for it repeatedly.
        builder.Append("\tlocal seen = {}\n");
        // __index fires only when a raw lookup finds no entry. Registered permanents are returned
        // directly, and this function sees only the ones the save names that the current scripts
        // never registered.
        builder.Append("\tsetmetatable(PlutoPermanentsLoadTable, { __index = function(_, key)\n");
        // Keys of any type other than userdata keep the plain nil result; only userdata keys are
        // given the stub.
        builder.Append("\t\tif type(key) ~= \"userdata\" then\n\t\t\treturn nil\n\t\tend\n");
        builder.Append("\t\tif not seen[key] then\n");
        builder.Append("\t\t\tseen[key] = true\n");
        builder.Append("\t\t\tif Peldelix ~= nil and Peldelix.log ~= nil then\n");
        // The log shows the key's tostring text with the leading "userdata: " removed.
        builder.Append("\t\t\t\tPeldelix.log(\"[save-compat] permanent \" .. (tostring(key):gsub(\"^userdata: \", \"\"))\n");
        builder.Append("\t\t\t\t\t.. \" is not defined by these scripts; its saved function is stubbed and its thread ends\")\n");
        builder.Append("\t\t\tend\n\t\tend\n");
        // Every missing userdata permanent resolves to this one shared function, whether or not it
        // was just logged.
        builder.Append("\t\treturn PeldelixSaveStub\n");
        builder.Append("\tend })\n");
        builder.Append("end\n");
        // CoreMarker is appended last, so the stub and metatable exist before the core's save
        // functions are captured.
        builder.Append(CoreMarker);
        return builder.ToString();
    }

    /// <summary>
    /// Build reads only the const StubMoves and CoreMarker, so this initializer does not depend on
    /// field order. The text is built once and reused by every Attach call.
    /// </summary>
    public static readonly string Source = Build();
}
