/*
 * Composes the Lua that mods ship into three scripts and registers each one as a virtual file.
 * Apply has Read open every overlay's package, keep the .lua entries under mod/ (a leading files/
 * is stripped), check each one inside the exact wrapper it will be composed into, and sort it into
 * an entry script or a named module. Compose then writes one do block per mod, holding a
 * mod-scoped require and API view, the module functions and the pcall-protected entry, and puts a
 * preamble in front: SavePreamble and RuntimePreamble for init, FrontendPreamble for the frontend,
 * none for camera. RuntimePreamble is built from several Lua string constants plus
 * InfrastructureRuntime, with event kind numbers baked in as literals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Bnk;
using Peldelix.Host;
using Peldelix.Lua;

namespace Peldelix.Mods;

/// <summary>
/// Composes the Lua shipped by mods into the game's virtual file system. Each mod's
/// `mod/init.lua`, `mod/camera.lua` and `mod/frontend.lua` entry is wrapped in its own
/// `do ... pcall ... end` block, so a mod that raises at load is reported and skipped
/// without stopping the others. Every other `.lua` file under `mod/` is a module that the
/// mod can require() by name. The composed scripts are written under
/// `peldelix/mod_init.lua`, `peldelix/mod_camera.lua` and `peldelix/mod_frontend.lua`, preceded by
/// the shared `Peldelix` runtime.
/// </summary>
public static class ModLua
{
   /// <summary>
   /// Entry paths are matched after backslashes become slashes and leading slashes are trimmed,
   /// ignoring case; Read stores entries under the lowercased path, and Compose looks them up by
   /// these constants.
   /// </summary>
   public const string ModInitPath    = "mod/init.lua";
   public const string ModCameraPath  = "mod/camera.lua";
   /// <summary>
   /// The slash is part of the prefix, so TryModuleName slices the name from just after it and
   /// IsModLuaPath needs at least one character between it and .lua.
   /// </summary>
   public const string ModLuaFolder   = "mod/";
   /// <summary>
   /// Compose registers the composed scripts under these keys with AddVirtualFile; the key also
   /// decides which preamble a script gets and whether module functions are emitted into it.
   /// </summary>
   public const string InitKey        = "peldelix/mod_init.lua";
   public const string CameraKey      = "peldelix/mod_camera.lua";
   public const string FrontendKey    = "peldelix/mod_frontend.lua";
   public const string ModFrontendPath = "mod/frontend.lua";

   /// <summary>
   /// Per-mod module scopes, the per-mod view of the API and the require() each mod's
   /// files get.
   /// </summary>
   public const string RequireRuntime =
      "Peldelix._modules = Peldelix._modules or {}\n" +
      "function Peldelix._mod_scope(mod)\n" +
      "\tlocal scope = { modules = {}, loaded = {} }\n" +
      "\tPeldelix._modules[mod] = scope\n" +
      "\treturn scope\n" +
      "end\n" +
      "function Peldelix._permanent(value, name)\n" +
      "\tlocal save = PlutoPermanentsSaveTable\n" +
      "\tif save == nil or FNVHash == nil or save[value] ~= nil then return end\n" +
      "\tlocal hash = FNVHash(name)\n" +
      "\tsave[value] = hash\n" +
      "\tif PlutoPermanentsLoadTable ~= nil and IsLoadedFromSaveGame ~= nil and IsLoadedFromSaveGame() then\n" +
      "\t\trawset(PlutoPermanentsLoadTable, hash, value)\n" +
      "\tend\n" +
      "end\n" +
      "function Peldelix._as_mod(mod)\n" +
      "\tPeldelix._mod_views = Peldelix._mod_views or {}\n" +
      "\tlocal view = Peldelix._mod_views[mod]\n" +
      "\tif view == nil then\n" +
      "\t\tview = setmetatable({ ask_host = function(what, fn, a, b, c, d)\n" +
      "\t\t\tif Peldelix._ask_as ~= nil then return Peldelix._ask_as(mod, what, fn, a, b, c, d) end\n" +
      "\t\t\treturn Peldelix.ask_host(what, fn, a, b, c, d)\n" +
      "\t\tend }, { __index = Peldelix, __newindex = Peldelix })\n" +
      "\t\tPeldelix._mod_views[mod] = view\n" +
      "\tend\n" +
      "\tPeldelix._permanent(Peldelix, 'PeldelixApi')\n" +
      "\tPeldelix._permanent(view, 'PeldelixModView.' .. mod)\n" +
      "\treturn view\n" +
      "end\n" +
      "function Peldelix._require(mod)\n" +
      "\treturn function(name)\n" +
      "\t\tname = string.lower((string.gsub(tostring(name), '%.', '/')))\n" +
      "\t\tlocal scope = Peldelix._modules[mod]\n" +
      "\t\tlocal module = scope and scope.modules[name]\n" +
      "\t\tif module == nil then error('require: no mod/' .. name .. '.lua in ' .. tostring(mod), 2) end\n" +
      "\t\tlocal loaded = scope.loaded[name]\n" +
      "\t\tif loaded ~= nil then return loaded end\n" +
      "\t\tscope.loaded[name] = true\n" +
      "\t\tlocal result = module(name)\n" +
      "\t\tif result == nil then result = true end\n" +
      "\t\tscope.loaded[name] = result\n" +
      "\t\treturn result\n" +
      "\tend\n" +
      "end\n";

   /// <summary>
   /// The channel between the Lua state and the host: published texts, local events,
   /// asks with their replies, and answers to host calls.
   /// </summary>
   public const string LaneRuntime =
      "if Peldelix._texts == nil and Peldelix.signal ~= nil then Peldelix.signal('peldelix.hello', '') end\n" +
      "Peldelix._texts = Peldelix._texts or {}\n" +
      "Peldelix._asks = Peldelix._asks or {}\n" +
      "Peldelix._ask_seq = Peldelix._ask_seq or 0\n" +
      "function Peldelix._raise_local(name, e)\n" +
      "\tlocal list = Peldelix._handlers[name]\n" +
      "\tif list == nil then return end\n" +
      "\tfor i = 1, #list do\n" +
      "\t\tlocal ok, err = pcall(list[i], e)\n" +
      "\t\tif not ok then Peldelix._report(name, err) end\n" +
      "\tend\n" +
      "end\n" +
      "function Peldelix._encode(v)\n" +
      "\tlocal t = type(v)\n" +
      "\tif t == 'number' then return 'n' .. tostring(v) end\n" +
      "\tif t == 'boolean' then return v and 'b1' or 'b0' end\n" +
      "\tif t == 'string' then return 's' .. (string.gsub((string.gsub(v, '\\\\', '\\\\\\\\')), '\\n', '\\\\n')) end\n" +
      "\treturn '-'\n" +
      "end\n" +
      "if Peldelix._publish_text == nil and Peldelix.publish_text ~= nil then Peldelix._publish_text = Peldelix.publish_text end\n" +
      "function Peldelix.publish_text(key, text)\n" +
      "\tif Peldelix._publish_text == nil then return false end\n" +
      "\tlocal ok = Peldelix._publish_text(key, text)\n" +
      "\tif ok then Peldelix._texts[key] = tostring(text) end\n" +
      "\treturn ok\n" +
      "end\n" +
      "function Peldelix.get_text(key) return Peldelix._texts[key] end\n" +
      "function Peldelix.has_text(key) return Peldelix._texts[key] ~= nil end\n" +
      "function Peldelix._host_values(list, changed)\n" +
      "\tfor i = 1, #list do\n" +
      "\t\tlocal item = list[i]\n" +
      "\t\tif item[3] then Peldelix._texts[item[1]] = item[2] end\n" +
      "\t\tif changed then Peldelix._raise_local('value_changed', { key = item[1], value = item[2] }) end\n" +
      "\tend\n" +
      "end\n" +
      "function Peldelix._godot_signal(scoped, payload)\n" +
      "\tlocal dot = string.find(scoped, '.', 1, true)\n" +
      "\tif dot == nil then return end\n" +
      "\tPeldelix._raise_local('mod_signal', { mod = string.sub(scoped, 1, dot - 1), name = string.sub(scoped, dot + 1), payload = payload })\n" +
      "end\n" +
      "function Peldelix.ask_host(what, fn, a, b, c, d) return Peldelix._ask_as(nil, what, fn, a, b, c, d) end\n" +
      "function Peldelix._ask_as(mod, what, fn, a, b, c, d)\n" +
      "\tif Peldelix.signal == nil or what == nil then return false end\n" +
      "\tlocal id = 0\n" +
      "\tif type(fn) == 'function' then\n" +
      "\t\tPeldelix._ask_seq = Peldelix._ask_seq + 1\n" +
      "\t\tid = Peldelix._ask_seq\n" +
      "\t\tPeldelix._asks[id] = fn\n" +
      "\tend\n" +
      "\tlocal E = Peldelix._encode\n" +
      "\tlocal text = tostring(id) .. '\\n' .. tostring(what) .. '\\n' .. E(a) .. '\\n' .. E(b) .. '\\n' .. E(c) .. '\\n' .. E(d) .. '\\n' .. E(mod)\n" +
      "\tif Peldelix.signal('peldelix.ask', text) then return true end\n" +
      "\tPeldelix._asks[id] = nil\n" +
      "\treturn false\n" +
      "end\n" +
      "function Peldelix._host_reply(id, value)\n" +
      "\tlocal fn = Peldelix._asks[id]\n" +
      "\tPeldelix._asks[id] = nil\n" +
      "\tif fn == nil then return end\n" +
      "\tlocal ok, err = pcall(fn, value)\n" +
      "\tif not ok then Peldelix._report('ask_host ' .. tostring(id), err) end\n" +
      "end\n" +
      "function Peldelix.set_setting(key, value) return Peldelix.ask_host('set_setting', nil, key, value) end\n" +
      "function Peldelix.save_snapshot(key, fn) return Peldelix.ask_host('save_snapshot', fn, key) end\n" +
      "function Peldelix.load_snapshot(key, fn) return Peldelix.ask_host('load_snapshot', fn, key) end\n" +
      "function Peldelix._godot_call(id, fn)\n" +
      "\tlocal ok, a, b, c, d, e = pcall(fn)\n" +
      "\tif not ok then\n" +
      "\t\tPeldelix._report('call_lua ' .. tostring(id), a)\n" +
      "\t\ta, b, c, d, e = nil, nil, nil, nil, nil\n" +
      "\tend\n" +
      "\tif Peldelix.signal == nil then return end\n" +
      "\tlocal E = Peldelix._encode\n" +
      "\tPeldelix.signal('peldelix.answer', tostring(id) .. '\\n' .. (ok and 'b1' or 'b0') .. '\\n' .. E(a) .. '\\n' .. E(b) .. '\\n' .. E(c) .. '\\n' .. E(d) .. '\\n' .. E(e))\n" +
      "end\n";

   /// <summary>
   /// The frontend's half of the API: the natives the host installs into the menu's Lua
   /// state, bound onto the shared <c>Peldelix</c> table.
   /// </summary>
   public const string FrontendNatives =
      "Peldelix._frontend = true\n" +
      "Peldelix.frontend = true\n" +
      "Peldelix.publish = __peldelix_publish\n" +
      "Peldelix.value = __peldelix_value\n" +
      "Peldelix.log = __peldelix_log\n" +
      "Peldelix._error = __peldelix_error\n" +
      "Peldelix.open_menu = __peldelix_open_menu\n" +
      "Peldelix._message_box = __peldelix_message_box\n" +
      "Peldelix.notice = __peldelix_notice\n" +
      "Peldelix._text = __peldelix_text\n" +
      "Peldelix._menu_box = __peldelix_menu_box\n" +
      "Peldelix.menu_player = __peldelix_menu_player\n" +
      "Peldelix.hash = __peldelix_hash\n" +
      "Peldelix.signed_in = __peldelix_signed_in\n" +
      "Peldelix.save_count = __peldelix_save_count\n" +
      "Peldelix.screen = __peldelix_screen\n";

   /// <summary>The command prefix that runs Lua in the frontend state.</summary>
   public const string FrontendCommand = "frontend_lua ";

   /// <summary>
   /// The runtime shared by every realm: the API constants, the spell table, timers on the
   /// game's tick, resource pools, per-entity storage, play state tracking, the host
   /// channel, and the event subscriptions the runtime itself needs.
   /// </summary>
   public static string InfrastructureRuntime()
   {
      // Each kind is looked up by its event name once per build and spliced into the Lua as a
      // number, both as a key of Peldelix._runtime and as the argument of Peldelix._want, so the
      // generated text has to be rebuilt for a changed kind to reach Lua.
      int tick = ModApi.Find("tick").Kind;
      // entity_set calls _want for this kind on every store, and the runtime handler for it drops
      // the removed entity's whole table from Peldelix._entity_store; entity_value on a missing
      // entity or key then returns the given default.
      int entityRemoved = ModApi.Find("entity_removed").Kind;
      // Peldelix._play.loading starts true, level_unloading sets it and level_loaded clears it, so
      // in_play reports false from the start of the state until the first level has loaded.
      int loaded        = ModApi.Find("level_loaded").Kind;
      int unloading     = ModApi.Find("level_unloading").Kind;
      // The paused handler keys Peldelix._play.modes by e.mode, defaulting to 1, storing true when
      // e.paused is true or 1 and removing the entry otherwise; any remaining entry counts as
      // paused.
      int paused        = ModApi.Find("paused").Kind;

      // The runtime is appended in a fixed order: constants, spell table, spell_info with the
      // timer, pool and entity store functions, the pause and level handlers, in_play and
      // _setting_changed, LaneRuntime, then the runtime's own subscriptions, which call _want and
      // so must come after its definition.
      var text = new StringBuilder();
      // Each API constant becomes an assignment on the Peldelix table, one line apiece, with the
      // name used unquoted as a field, so every constant name has to be a valid Lua identifier.
      foreach (var (name, kind) in ModApi.Constants)
      {
         text.Append("Peldelix.").Append(name).Append(" = ").Append(kind).Append('\n');
      }

      // Spell names and their sources, keyed by spell type; the table ends at the first
      // type that has no entry.
      text.Append("Peldelix._spell_info = {");
      // With entries for types 0, 1 and 3, the loop emits [0] and [1], stops at 2, and type 3 is
      // never reached, so Peldelix.spell_info(3) returns nil.
      for (int type = 0; ; type++)
      {
         var info = ModSpells.Info(type);
         if (info == null) break;
         var (spellName, spellSource) = info.Value;
         // A type 7 with name N and source S comes out as [7]={"N","S"}, with both strings escaped
         // for a double-quoted literal; spell_info returns the two as separate values and nil for
         // a type with no entry.
         text.Append('[').Append(type).Append("]={\"").Append(Escape(spellName)).Append("\",\"").Append(Escape(spellSource)).Append("\"},");
      }
      // The block appended next also holds resource pools, whose max, floor, regen and delay may
      // be numbers or functions of the player. A tick grows rest by dt up to delay, and once rest
      // reaches delay the value gains regen times dt, clamped to floor and max: with max 100,
      // regen 10, delay 2, value 50 and rest 1.5, a 0.5 second tick gives 55. pool_spend resets
      // rest to 0 and takes no more than value minus floor; with floor -20 and value 5, spending
      // 30 takes 25 and leaves -20.
      text.Append("}\n");
      // Peldelix.after sets the due time on Peldelix._clock, which stops while paused, and returns
      // the key when one is given, replacing any timer with that key, or the sequence number
      // otherwise; cancel matches keyed timers by key and unkeyed ones by that number. RunTimers
      // splits the list into due and kept before running anything, so a timer that a callback adds
      // waits at least for the next tick, and due timers run in time order with ties in creation
      // order. _want uses division instead of bit operators and marks _dirty only when the bit was
      // not yet set.
      text.Append(
         "function Peldelix.spell_info(t)\n" +
         "\tlocal s = Peldelix._spell_info[t]\n" +
         "\tif s == nil then return nil end\n" +
         "\treturn s[1], s[2]\n" +
         "end\n" +
         "Peldelix._local_events = { setting_changed = true, mod_signal = true, value_changed = true }\n" +
         "Peldelix._runtime = {}\n" +
         "Peldelix._clock = Peldelix._clock or 0\n" +
         "Peldelix._real_clock = Peldelix._real_clock or 0\n" +
         "Peldelix._timers = {}\n" +
         "Peldelix._timer_seq = Peldelix._timer_seq or 0\n" +
         "Peldelix._entity_store = Peldelix._entity_store or {}\n" +
         "Peldelix._pools = Peldelix._pools or {}\n" +
         "Peldelix._play = Peldelix._play or { modes = {}, loading = true }\n" +
         "function Peldelix._want(kind)\n" +
         "\tlocal group = math.floor(kind / 20) + 1\n" +
         "\tlocal bit = 2 ^ (kind % 20)\n" +
         "\tlocal mask = Peldelix._masks[group] or 0\n" +
         "\tif math.floor(mask / bit) % 2 == 0 then Peldelix._masks[group] = mask + bit Peldelix._dirty = true end\n" +
         "end\n" +
         "function Peldelix.now() return Peldelix._clock end\n" +
         "function Peldelix.real_now() return Peldelix._real_clock end\n" +
         "function Peldelix.after(seconds, fn, key)\n" +
         "\tif type(fn) ~= 'function' then error('Peldelix.after: a function is needed', 2) end\n" +
         "\tif key ~= nil then Peldelix.cancel(key) end\n" +
         "\tPeldelix._timer_seq = Peldelix._timer_seq + 1\n" +
         "\tlocal list = Peldelix._timers\n" +
         "\tlist[#list + 1] = { at = Peldelix._clock + (tonumber(seconds) or 0), fn = fn, key = key, seq = Peldelix._timer_seq }\n" +
         "\tif key ~= nil then return key end\n" +
         "\treturn Peldelix._timer_seq\n" +
         "end\n" +
         "function Peldelix.cancel(key)\n" +
         "\tlocal list = Peldelix._timers\n" +
         "\tfor i = #list, 1, -1 do\n" +
         "\t\tlocal t = list[i]\n" +
         "\t\tif t.key == key or (t.key == nil and t.seq == key) then table.remove(list, i) end\n" +
         "\tend\n" +
         "end\n" +
         "local function RunTimers()\n" +
         "\tlocal now, list = Peldelix._clock, Peldelix._timers\n" +
         "\tlocal any = false\n" +
         "\tfor i = 1, #list do if list[i].at <= now then any = true break end end\n" +
         "\tif not any then return end\n" +
         "\tlocal due, keep = {}, {}\n" +
         "\tfor i = 1, #list do\n" +
         "\t\tlocal t = list[i]\n" +
         "\t\tif t.at <= now then due[#due + 1] = t else keep[#keep + 1] = t end\n" +
         "\tend\n" +
         "\tPeldelix._timers = keep\n" +
         "\ttable.sort(due, function(a, b) return a.at < b.at or (a.at == b.at and a.seq < b.seq) end)\n" +
         "\tfor i = 1, #due do\n" +
         "\t\tlocal ok, err = pcall(due[i].fn)\n" +
         "\t\tif not ok then Peldelix._report('after ' .. tostring(due[i].key or due[i].seq), err) end\n" +
         "\tend\n" +
         "end\n" +
         "local function Field(x, p) if type(x) == 'function' then return x(p) end return x end\n" +
         "local function TickPools(dt)\n" +
         "\tfor p, list in pairs(Peldelix._pools) do\n" +
         "\t\tif Peldelix.player_here and Peldelix.player_here(p) and Peldelix.player_hero(p) ~= nil then\n" +
         "\t\t\tfor key, pool in pairs(list) do\n" +
         "\t\t\t\tlocal ok, err = pcall(function()\n" +
         "\t\t\t\t\tlocal max, floor = Field(pool.max, p) or 0, Field(pool.floor, p) or 0\n" +
         "\t\t\t\t\tlocal regen, delay = Field(pool.regen, p) or 0, Field(pool.delay, p) or 0\n" +
         "\t\t\t\t\tlocal value = Peldelix.player_value(p, key, max)\n" +
         "\t\t\t\t\tlocal rest = Peldelix.player_value(p, key .. '.rest', delay)\n" +
         "\t\t\t\t\tlocal v, r = value, rest + dt\n" +
         "\t\t\t\t\tif r >= delay and v < max then v = v + regen * dt end\n" +
         "\t\t\t\t\tif v > max then v = max elseif v < floor then v = floor end\n" +
         "\t\t\t\t\tif r > delay then r = delay end\n" +
         "\t\t\t\t\tif v ~= value or Peldelix.player_value(p, key) == nil then Peldelix.player_set(p, key, v) end\n" +
         "\t\t\t\t\tif r ~= rest then Peldelix.player_set(p, key .. '.rest', r) end\n" +
         "\t\t\t\t\tif Peldelix.player_value(p, pool.max_key) ~= max then Peldelix.player_set(p, pool.max_key, max) end\n" +
         "\t\t\t\tend)\n" +
         "\t\t\t\tif not ok then Peldelix._report('pool ' .. tostring(key), err) end\n" +
         "\t\t\tend\n" +
         "\t\tend\n" +
         "\tend\n" +
         "end\n" +
         "Peldelix._runtime[" + tick + "] = function(e)\n" +
         "\tlocal dt = e.seconds or 0\n" +
         "\tPeldelix._real_clock = Peldelix._real_clock + dt\n" +
         "\tif next(Peldelix._play.modes) ~= nil then return end\n" +
         "\tPeldelix._clock = Peldelix._clock + dt\n" +
         "\tRunTimers()\n" +
         "\tif next(Peldelix._pools) ~= nil then TickPools(dt) end\n" +
         "end\n" +
         "function Peldelix.pool(p, key, o)\n" +
         "\tif p == nil or key == nil then return nil end\n" +
         "\to = o or {}\n" +
         "\tlocal list = Peldelix._pools[p] or {}\n" +
         "\tPeldelix._pools[p] = list\n" +
         "\tlocal pool = list[key] or {}\n" +
         "\tpool.max, pool.floor, pool.regen, pool.delay = o.max or 100, o.floor or 0, o.regen or 0, o.delay or 0\n" +
         "\tpool.max_key = o.max_key or (key .. '.max')\n" +
         "\tlist[key] = pool\n" +
         "\treturn Peldelix.pool_value(p, key)\n" +
         "end\n" +
         "function Peldelix.pool_value(p, key)\n" +
         "\tlocal pool = Peldelix._pools[p] and Peldelix._pools[p][key]\n" +
         "\tif pool == nil then return nil end\n" +
         "\tlocal max = Field(pool.max, p) or 0\n" +
         "\treturn Peldelix.player_value(p, key, max), max\n" +
         "end\n" +
         "function Peldelix.pool_spend(p, key, n)\n" +
         "\tlocal pool = Peldelix._pools[p] and Peldelix._pools[p][key]\n" +
         "\tif pool == nil then return false end\n" +
         "\tlocal value = Peldelix.player_value(p, key)\n" +
         "\tif value == nil then return true end\n" +
         "\tn = tonumber(n) or 0\n" +
         "\tlocal floor = Field(pool.floor, p) or 0\n" +
         "\tif value < n and not (floor < 0 and value > 0) then return false end\n" +
         "\tlocal take = n\n" +
         "\tif value - take < floor then take = value - floor end\n" +
         "\tif take > 0 then Peldelix.player_add(p, key, -take) end\n" +
         "\tPeldelix.player_set(p, key .. '.rest', 0)\n" +
         "\treturn true\n" +
         "end\n" +
         "function Peldelix.entity_value(e, key, default)\n" +
         "\tlocal t = e ~= nil and Peldelix._entity_store[e] or nil\n" +
         "\tlocal v = t and t[key]\n" +
         "\tif v == nil then return default end\n" +
         "\treturn v\n" +
         "end\n" +
         "function Peldelix.entity_set(e, key, v)\n" +
         "\tif e == nil or e == 0 or key == nil then return end\n" +
         "\tlocal t = Peldelix._entity_store[e]\n" +
         "\tif t == nil then\n" +
         "\t\tif v == nil then return end\n" +
         "\t\tt = {}\n" +
         "\t\tPeldelix._entity_store[e] = t\n" +
         "\tend\n" +
         "\tt[key] = v\n" +
         "\tPeldelix._want(" + entityRemoved + ")\n" +
         "end\n" +
         "Peldelix._runtime[" + entityRemoved + "] = function(e) if e.entity ~= nil then Peldelix._entity_store[e.entity] = nil end end\n");
      // Peldelix._runtime handlers run inside Peldelix._fire before any mod handler. While any
      // pause mode is set, the tick handler still advances Peldelix._real_clock but not
      // Peldelix._clock, so timers and pools wait and Peldelix.now stands still.
      text.Append("Peldelix._runtime[").Append(paused).Append("] = function(e) Peldelix._play.modes[e.mode or 1] = (e.paused == true or e.paused == 1) and true or nil end\n");
      text.Append("Peldelix._runtime[").Append(unloading).Append("] = function(e) Peldelix._play.loading = true end\n");
      text.Append("Peldelix._runtime[").Append(loaded).Append("] = function(e) Peldelix._play.loading = false end\n");
      // in_play is false while loading, while any pause mode is set, when player_hero is not bound
      // or the player (default 1) has no hero, and during a full cutscene when in_cutscene is
      // bound. _setting_changed replaces one key of PeldelixSettings and raises setting_changed,
      // with the previous value, only when the value differs.
      text.Append(
         "function Peldelix.in_play(p)\n" +
         "\tlocal s = Peldelix._play\n" +
         "\tif s.loading or next(s.modes) ~= nil then return false end\n" +
         "\tif Peldelix.player_hero == nil or Peldelix.player_hero(p or 1) == nil then return false end\n" +
         "\tif Peldelix.in_cutscene and Peldelix.in_cutscene(p or 0, Peldelix.CUTSCENE_FULL) then return false end\n" +
         "\treturn true\n" +
         "end\n" +
         "function Peldelix._setting_changed(key, value)\n" +
         "\tPeldelixSettings = PeldelixSettings or {}\n" +
         "\tlocal previous = PeldelixSettings[key]\n" +
         "\tPeldelixSettings[key] = value\n" +
         "\tif previous == value then return end\n" +
         "\tPeldelix._raise_local('setting_changed', { key = key, value = value, previous = previous })\n" +
         "end\n");
      // The host's publish_text is captured into _publish_text only once, so running the lane
      // again does not wrap its own wrapper. A text is cached only when the host accepted it.
      // peldelix.hello is signalled only the first time the lane runs in a state.
      text.Append(LaneRuntime);
      // The runtime's own subscriptions: the tick, pause and level state always, entity
      // removal only while something is stored.
      text.Append("Peldelix._want(").Append(tick).Append(") Peldelix._want(").Append(paused)
          .Append(") Peldelix._want(").Append(unloading).Append(") Peldelix._want(").Append(loaded).Append(")\n");
      // entity_set wants entity_removed on each store; this line covers entries already in
      // Peldelix._entity_store when the runtime runs again in the same state, since the store is
      // kept with or while the timer list is replaced.
      text.Append("if next(Peldelix._entity_store) ~= nil then Peldelix._want(").Append(entityRemoved).Append(") end\n");
      return text.ToString();
      }

   /// <summary>
   /// This overload snapshots the settings in ModSettings.InForce at the moment the text is built;
   /// settings changed afterwards are not in this text.
   /// </summary>
   public static string RuntimePreamble()
      => RuntimePreamble(ModSettings.InForce);

   /// <summary>
   /// The API preamble every composed script starts with, ending in a snapshot of the
   /// given settings as <c>PeldelixSettings</c>.
   /// </summary>
   public static string RuntimePreamble(IEnumerable<(string Key, float Value)> settings)
   {
      var text = new StringBuilder();
      // Peldelix and the handler, mask and hero tables are kept with or, so running the preamble
      // again in a state keeps existing subscriptions, while _dirty is reset to false on every
      // run. FrontendPreamble assigns a fresh table first, so in the frontend nothing survives.
      text.Append("Peldelix = Peldelix or {}\n");
      text.Append("Peldelix.api_version = ").Append(ModApi.Version).Append('\n');
      text.Append("Peldelix._handlers = Peldelix._handlers or {}\n");
      text.Append("Peldelix._masks = Peldelix._masks or {}\n");
      text.Append("Peldelix._dirty = false\n");
      text.Append("Peldelix._hero = Peldelix._hero or {}\n");
      // The cutscene flags are 1, 2 and 4, one bit each; in_play passes CUTSCENE_FULL to
      // in_cutscene.
      text.Append("Peldelix.CUTSCENE_FULL = ").Append(1).Append(" Peldelix.CUTSCENE_INTERACTIVE = ").Append(2).Append(" Peldelix.CUTSCENE_LOOK_AT = ").Append(4).Append('\n');
      // _kinds maps each event's Lua name to its kind number. Peldelix.on rejects a name found
      // neither here nor in _local_events, and Peldelix.off looks the name up here and falls back
      // to the raw name, which is how local handlers stored by name are removed. Each LuaName is
      // spliced as an unquoted key, so it has to be a valid Lua identifier.
      text.Append("Peldelix._kinds = {");
      foreach (var e in ModApi.Events) text.Append(e.LuaName).Append('=').Append(e.Kind).Append(',');
      text.Append("}\n");
      // Before running handlers, Peldelix._fire copies each writable field of the event;
      // afterwards any field that differs is passed to Peldelix._write, a number as is and a
      // boolean as 1 or 0, and other types are not written back. A handler that returns true or
      // sets e.cancel to true makes _fire return false; one that raises is reported and cancels
      // nothing.
      text.Append("Peldelix._writable = {");
      // Writable fields are grouped by event kind into the lists Peldelix._fire compares.
      foreach (var group in ModApi.WritableFields.GroupBy(w => w.Item1))
      {
         // A kind 12 with fields hp and speed comes out as [12]={'hp','speed',}; the field names
         // go inside single quotes as written.
         text.Append('[').Append(group.Key).Append("]={");
         foreach (var (_, field) in group)
         {
            var name = field;
            text.Append('\'').Append(name).Append("',");
         }
         text.Append("},");
      }
      // The block appended next also holds _report, which appends "where: err" to
      // PeldelixModErrors, keeps only its last 4096 characters and forwards the line to
      // Peldelix._error when bound, and Peldelix.text, which passes the string through
      // Peldelix._text when bound and then fills %1 to %8: text('%1 of %2', 3, 5) gives '3 of 5',
      // while a %3 with no argument stays as written.
      text.Append("}\n");
      // Engine events are stored by kind number and set a bit in Peldelix._masks, with 20 kinds per
      // group: kind 43 sets bit 2^3 = 8 in group 3. The local events are kept by name and set no
      // bit. Any other unknown name raises.
      text.Append(
         "function Peldelix.on(name, fn)\n" +
         "\tlocal kind = Peldelix._kinds[name]\n" +
         "\tif kind == nil and Peldelix._local_events and Peldelix._local_events[name] and type(fn) == 'function' then\n" +
         "\t\tlocal own = Peldelix._handlers[name] or {}\n" +
         "\t\tPeldelix._handlers[name] = own\n" +
         "\t\town[#own + 1] = fn\n" +
         "\t\tif name == 'value_changed' and Peldelix.signal then Peldelix.signal('peldelix.watch', 'value_changed') end\n" +
         "\t\treturn\n" +
         "\tend\n" +
         "\tif kind == nil then error('Peldelix.on: no event \"' .. tostring(name) .. '\"') end\n" +
         "\tif type(fn) ~= 'function' then error('Peldelix.on: a function is needed for \"' .. name .. '\"') end\n" +
         "\tlocal list = Peldelix._handlers[kind]\n" +
         "\tif list == nil then list = {} Peldelix._handlers[kind] = list end\n" +
         "\tlist[#list + 1] = fn\n" +
         "\tlocal group = math.floor(kind / 20) + 1\n" +
         "\tlocal bit = 2 ^ (kind % 20)\n" +
         "\tlocal mask = Peldelix._masks[group] or 0\n" +
         "\tif math.floor(mask / bit) % 2 == 0 then Peldelix._masks[group] = mask + bit end\n" +
         "\tPeldelix._dirty = true\n" +
         "end\n" +
         "function Peldelix.off(name, fn)\n" +
         "\tlocal list = Peldelix._handlers[Peldelix._kinds[name] or name]\n" +
         "\tif list == nil then return false end\n" +
         "\tfor i = #list, 1, -1 do\n" +
         "\t\tif list[i] == fn then table.remove(list, i) return true end\n" +
         "\tend\n" +
         "\treturn false\n" +
         "end\n" +
         "function Peldelix._fire(kind, e)\n" +
         "\tlocal runtime = Peldelix._runtime and Peldelix._runtime[kind]\n" +
         "\tif runtime then runtime(e) end\n" +
         "\tlocal list = Peldelix._handlers[kind]\n" +
         "\tif list == nil then return true end\n" +
         "\tlocal writable = Peldelix._writable[kind]\n" +
         "\tlocal before = nil\n" +
         "\tif writable then before = {} for i = 1, #writable do before[i] = e[writable[i]] end end\n" +
         "\tlocal keep = true\n" +
         "\tfor i = 1, #list do\n" +
         "\t\tlocal ok, cancel = pcall(list[i], e)\n" +
         "\t\tif not ok then Peldelix._report('event ' .. tostring(kind), cancel)\n" +
         "\t\telseif cancel == true or e.cancel == true then keep = false end\n" +
         "\tend\n" +
         "\tif writable and Peldelix._write then\n" +
         "\t\tfor i = 1, #writable do\n" +
         "\t\t\tlocal v = e[writable[i]]\n" +
         "\t\t\tif v ~= before[i] then\n" +
         "\t\t\t\tif type(v) == 'number' then Peldelix._write(kind, writable[i], v)\n" +
         "\t\t\t\telseif type(v) == 'boolean' then Peldelix._write(kind, writable[i], v and 1 or 0) end\n" +
         "\t\t\tend\n" +
         "\t\tend\n" +
         "\tend\n" +
         "\treturn keep\n" +
         "end\n" +
         "function Peldelix._report(where, err)\n" +
         "\tlocal text = tostring(where) .. ': ' .. tostring(err)\n" +
         "\tPeldelixModErrors = (PeldelixModErrors or '') .. text .. '\\n'\n" +
         "\tif #PeldelixModErrors > 4096 then PeldelixModErrors = string.sub(PeldelixModErrors, -4096) end\n" +
         "\tif Peldelix._error then Peldelix._error(text) end\n" +
         "end\n" +
         "function Peldelix.setting(key, default)\n" +
         "\tlocal v = PeldelixSettings and PeldelixSettings[key]\n" +
         "\tif v == nil then return default end\n" +
         "\treturn v\n" +
         "end\n" +
         "function Peldelix.hero(player)\n" +
         "\tlocal h = Peldelix._hero[player or 1]\n" +
         "\tif h == nil or h == 0 then return nil end\n" +
         "\treturn h\n" +
         "end\n" +
         MenuRowRuntime +
         MenuRowsRuntime +
         "function Peldelix._fx_options(o)\n" +
         "\to = o or {}\n" +
         "\tlocal t = o.tint or {}\n" +
         "\tlocal f = o.offset or {}\n" +
         "\treturn o.duration or 0, o.scale or 1, t[1] or t.r or 1, t[2] or t.g or 1, t[3] or t.b or 1,\n" +
         "\t\to.intensity or 1, (o.loop == false) and 0 or 1, f[1] or f.x or 0, f[2] or f.y or 0, f[3] or f.z or 0, o.at or ''\n" +
         "end\n" +
         "function Peldelix.play_fx(name, x, y, z, o)\n" +
         "\tif Peldelix._play_fx == nil then return nil end\n" +
         "\treturn Peldelix._play_fx(name, x or 0, y or 0, z or 0, 0, Peldelix._fx_options(o))\n" +
         "end\n" +
         "function Peldelix.play_fx_on(e, name, o)\n" +
         "\tif Peldelix._play_fx == nil or e == nil or e == 0 then return nil end\n" +
         "\treturn Peldelix._play_fx(name, 0, 0, 0, e, Peldelix._fx_options(o))\n" +
         "end\n" +
         "function Peldelix.cast_spell(caster, spell_type, targeted, target, level, pos, dir, options)\n" +
         "\tif Peldelix._cast_spell == nil or caster == nil or caster == 0 then return nil end\n" +
         "\tlocal p = pos or {}\n" +
         "\tlocal d = dir or {}\n" +
         "\tlocal o = options or {}\n" +
         "\tlocal t = (targeted == true or (type(targeted) == 'number' and targeted ~= 0)) and 1 or 0\n" +
         "\tlocal ak, ae, a = 0, 0, {}\n" +
         "\tif type(o.at) == 'table' then ak, a = 2, o.at elseif o.at ~= nil then ak, ae = 1, o.at end\n" +
         "\treturn Peldelix._cast_spell(caster, spell_type, t, target or 0, level or 0, pos ~= nil and 1 or 0,\n" +
         "\t\tp[1] or p.x or 0, p[2] or p.y or 0, p[3] or p.z or 0, dir ~= nil and 1 or 0, d[1] or d.x or 0, d[2] or d.y or 0, d[3] or d.z or 0,\n" +
         "\t\ttonumber(o.tag) or 0, tonumber(o.damage_scale) or 1, ak, ae, a[1] or a.x or 0, a[2] or a.y or 0, a[3] or a.z or 0)\n" +
         "end\n" +
         "function Peldelix.set_locomotion(p, values, value)\n" +
         "\tif Peldelix._set_locomotion == nil then return false end\n" +
         "\tif type(values) ~= 'table' then return Peldelix._set_locomotion(p, values, value) end\n" +
         "\tlocal ok = true\n" +
         "\tfor k, v in pairs(values) do ok = Peldelix._set_locomotion(p, k, v) and ok end\n" +
         "\treturn ok\n" +
         "end\n" +
         "function Peldelix.set_appearance(p, t)\n" +
         "\tif Peldelix._set_appearance == nil or type(t) ~= 'table' then return end\n" +
         "\tPeldelix._set_appearance(p, t.tan, t.fat, t.height, t.strength, t.skill, t.will, t.morality, t.purity, t.age)\n" +
         "end\n" +
         "function Peldelix.camera_override(p, mode, o)\n" +
         "\tif Peldelix._camera_override == nil then return false end\n" +
         "\to = type(o) == 'table' and o or {}\n" +
         "\treturn Peldelix._camera_override(p or 0, mode or 0, o.fov or 0, o.pitch_limit or 0, o.blend or -1, o.aim and 1 or 0)\n" +
         "end\n" +
         "function Peldelix.mark(target, icon, text, p, o)\n" +
         "\tif Peldelix._mark == nil or target == nil then return nil end\n" +
         "\tlocal id = nil\n" +
         "\tif type(target) == 'table' then\n" +
         "\t\tid = Peldelix._mark(0, target[1] or target.x or 0, target[2] or target.y or 0, target[3] or target.z or 0, icon or '', text or '', p or 0)\n" +
         "\telseif target ~= 0 then\n" +
         "\t\tid = Peldelix._mark(target, 0, 0, 0, icon or '', text or '', p or 0)\n" +
         "\tend\n" +
         "\tlocal m = type(o) == 'table' and o.meter or nil\n" +
         "\tif id == nil and type(m) == 'table' then return Peldelix.world_meter(target, m[1] or m.value or 0, m[2] or m.max or 0, m[3] or m.style, p) end\n" +
         "\tif id ~= nil and type(m) == 'table' and Peldelix.mark_meter then Peldelix.mark_meter(id, m[1] or m.value or 0, m[2] or m.max or 0, m[3] or m.style or '') end\n" +
         "\treturn id\n" +
         "end\n" +
         "function Peldelix.world_meter(target, value, max, style, p)\n" +
         "\tif Peldelix._world_meter == nil or target == nil then return nil end\n" +
         "\tif type(target) == 'table' then\n" +
         "\t\treturn Peldelix._world_meter(0, target[1] or target.x or 0, target[2] or target.y or 0, target[3] or target.z or 0, value or 0, max or 0, style or '', p or 0)\n" +
         "\tend\n" +
         "\tif target == 0 then return nil end\n" +
         "\treturn Peldelix._world_meter(target, 0, 0, 0, value or 0, max or 0, style or '', p or 0)\n" +
         "end\n" +
         "function Peldelix.light(target, color, energy, range, o)\n" +
         "\tif Peldelix._light == nil or target == nil then return nil end\n" +
         "\to = o or {}\n" +
         "\tlocal c = color or {}\n" +
         "\tlocal f = o.offset or {}\n" +
         "\tlocal d = o.direction or {}\n" +
         "\tlocal r, g, b = c[1] or c.r or 1, c[2] or c.g or 1, c[3] or c.b or 1\n" +
         "\tif type(target) == 'table' then\n" +
         "\t\treturn Peldelix._light(0, target[1] or target.x or 0, target[2] or target.y or 0, target[3] or target.z or 0, r, g, b,\n" +
         "\t\t\tenergy or 1, range or 0, f[1] or f.x or 0, f[2] or f.y or 0, f[3] or f.z or 0, o.at or '', o.flicker or 0,\n" +
         "\t\t\td[1] or d.x or 0, d[2] or d.y or 0, d[3] or d.z or 0, o.cone or 0, o.attenuation or 0)\n" +
         "\tend\n" +
         "\tif target == 0 then return nil end\n" +
         "\treturn Peldelix._light(target, 0, 0, 0, r, g, b, energy or 1, range or 0, f[1] or f.x or 0, f[2] or f.y or 0, f[3] or f.z or 0, o.at or '', o.flicker or 0,\n" +
         "\t\td[1] or d.x or 0, d[2] or d.y or 0, d[3] or d.z or 0, o.cone or 0, o.attenuation or 0)\n" +
         "end\n" +
         "function Peldelix.text(text, a, b, c, d, e, f, g, h)\n" +
         "\tlocal s = tostring(text or '')\n" +
         "\tif Peldelix._text ~= nil then s = Peldelix._text(s) or s end\n" +
         "\tlocal args = { a, b, c, d, e, f, g, h }\n" +
         "\treturn (string.gsub(s, '%%(%d+)', function(i)\n" +
         "\t\tlocal v = args[tonumber(i)]\n" +
         "\t\tif v == nil then return '%' .. i end\n" +
         "\t\treturn tostring(v)\n" +
         "\tend))\n" +
         "end\n" +
         "function Peldelix.message_box(title, text, accept, cancel, p)\n" +
         "\tif Peldelix._message_box == nil then return nil end\n" +
         "\treturn Peldelix._message_box(title or '', text or '', accept or '', cancel or '', cancel ~= nil and 1 or 0, p or 0)\n" +
         "end\n" +
         "function Peldelix.menu_box(title, text, options, p, cancelable)\n" +
         "\tif Peldelix._menu_box == nil or type(options) ~= 'table' then return nil end\n" +
         "\tlocal o = {}\n" +
         "\tfor i = 1, 12 do o[i] = options[i] ~= nil and tostring(options[i]) or '' end\n" +
         "\tlocal n = 0\n" +
         "\twhile n < 12 and options[n + 1] ~= nil do n = n + 1 end\n" +
         "\treturn Peldelix._menu_box(title or '', text or '', p or 0, cancelable == false and 0 or 1, n,\n" +
         "\t\to[1], o[2], o[3], o[4], o[5], o[6], o[7], o[8], o[9], o[10], o[11], o[12])\n" +
         "end\n");
      // RequireRuntime gives each mod a scope of module functions and loaded results. require
      // marks a name as loaded with true before running its module, so a cycle gets true back
      // instead of recursing, and a module that returns nil is stored as true; an unknown name
      // raises at the caller's level. _as_mod caches one view per mod name and registers the view
      // and the API table with PlutoPermanentsSaveTable under FNVHash of a fixed name, when both
      // globals exist and the value is not registered yet.
      text.Append(ModLua.RequireRuntime);
      // The settings snapshot comes last and replaces PeldelixSettings wholesale on every run.
      text.Append(InfrastructureRuntime());
      // Each value is written with the round-trip format under the invariant culture, so 0.75
      // prints as 0.75 with a dot whatever the machine's locale; keys get backslashes and double
      // quotes escaped for the quoted key.
      text.Append("PeldelixSettings = {");
      foreach (var (key, value) in settings)
         text.Append("[\"").Append(key.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"]=")
            .Append(value.ToString("R", CultureInfo.InvariantCulture)).Append(',');
      text.Append("}\n");
      return text.ToString();
   }

   /// <summary>One source wrapped the way a mod's entry script is composed.</summary>
   public static string Wrap(string mod, string source)
   {
      var text = new StringBuilder();
      AppendWrapped(text, mod, source);
      return text.ToString();
   }

   /// <summary>
   /// mod/a.lua passes, mod/.lua fails because its length 8 equals 4 plus 4, and a backslashed,
   /// upper-case \mod\A.LUA passes after normalizing; entry paths pass too, so callers separate
   /// them with IsEntryPath.
   /// </summary>
   public static bool IsModLuaPath(string path)
   {
      // TrimStart removes every leading slash, so //mod/x.lua counts as mod/x.lua.
      string normalized = path.Replace('\\', '/').TrimStart('/');
      return normalized.StartsWith(ModLuaFolder, StringComparison.OrdinalIgnoreCase) &&
             normalized.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) &&
             normalized.Length > ModLuaFolder.Length + ".lua".Length;
   }

   /// <summary>
   /// The three entry scripts: init, camera and the menu's frontend. Everything else in
   /// mod/ is a module, required by name only.
   /// </summary>
   public static bool IsEntryPath(string path)
   {
      // A path like files/mod/init.lua does not match here; Read strips files/ before calling.
      string normalized = path.Replace('\\', '/').TrimStart('/');
      return normalized.Equals(ModInitPath, StringComparison.OrdinalIgnoreCase) ||
             normalized.Equals(ModCameraPath, StringComparison.OrdinalIgnoreCase) ||
             normalized.Equals(ModFrontendPath, StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// The key a module is registered under: the path after `mod/`, lowercased, without
   /// `.lua`.
   /// </summary>
   public static bool TryModuleName(string path, out string name)
   {
      // name is set to empty first so it is defined on every false return. mod/UI/Menu.lua gives
      // ui/menu, the same name that require("UI.Menu") normalizes to; entry scripts are never
      // modules, and a name containing a double quote is refused.
      name = string.Empty;
      if (!IsModLuaPath(path) || IsEntryPath(path)) return false;
      var normalized = path.Replace('\\', '/').TrimStart('/');
      // The range drops the 4-character prefix and the 4-character extension: for mod/ab.lua, of
      // length 10, it keeps indices 4 and 5, giving ab.
      name = normalized[ModLuaFolder.Length..^".lua".Length].ToLowerInvariant();
      return name.Length > 0 && !name.Contains('"') && !name.Contains('\\');
   }

   /// <summary>
   /// Compares against the composed frontend key, not the mod's own mod/frontend.lua path.
   /// </summary>
   public static bool IsFrontendKey(string path)
      => path.Equals(FrontendKey, StringComparison.OrdinalIgnoreCase);

   /// <summary>
   /// Compose the init, camera and frontend scripts from the mounted overlays and add
   /// them to the virtual file system.
   /// </summary>
   public static void Apply(BnkFileSystem mounted, IReadOnlyList<ModOverlay> overlays)
   {
      // Packages are read once and the same sources feed all three compositions, so each mod's
      // modules are emitted into both the init and the frontend script.
      var sources = Read(overlays);
      Compose(mounted, overlays, sources, ModInitPath, InitKey);
      Compose(mounted, overlays, sources, ModCameraPath, CameraKey);
      Compose(mounted, overlays, sources, ModFrontendPath, FrontendKey);
   }

   /// <summary>
   /// One mod's Lua: its entry scripts by path and its modules by name.
   /// </summary>
   public sealed class ModSources
   {
      /// <summary>
      /// Entries maps lowercased entry paths to source with case-insensitive lookups; Modules is
      /// sorted by ordinal name, so module functions are emitted in the same order on every build.
      /// </summary>
      public string Mod { get; init; } = string.Empty;
      public Dictionary<string, string> Entries { get; } = new(StringComparer.OrdinalIgnoreCase);
      public SortedDictionary<string, string> Modules { get; } = new(StringComparer.Ordinal);
   }

   private static List<ModSources> Read(IReadOnlyList<ModOverlay> overlays)
   {
      // Overlays keep their given order, which becomes the order of the mods' blocks in every
      // script. A package that fails to open is skipped with no message, since the error output is
      // discarded.
      var sources = new List<ModSources>();
      foreach (var overlay in overlays)
      {
         // The null check comes on top of the return value, so a true result without a package is
         // skipped as well.
         if (!F2ModPackage.TryOpen(overlay.PackagePath, out F2ModPackage? package, out _) || package is null) continue;
         var mod = new ModSources { Mod = overlay.Name };
         // The package is disposed once all of its entries have been read.
         using (package)
         {
            foreach (var entry in package.Entries)
            {
               var path = entry.Path.Replace('\\', '/').TrimStart('/');
               // One leading files/ is removed: files/mod/init.lua becomes mod/init.lua, and a
               // path already starting with mod/ is left alone.
               if (path.StartsWith("files/", StringComparison.OrdinalIgnoreCase)) path = path["files/".Length..];
               if (!IsModLuaPath(path)) continue;
               string text = Encoding.UTF8.GetString(package.ReadEntryBytes(entry));
               if (IsEntryPath(path))
               {
                  // Entry scripts are checked inside the pcall wrapper they are composed into, and a
                  // module is checked inside the same function(...) wrapper it is composed into, so a
                  // top-level return or a use of ... in a module passes. Paths that differ only in
                  // case land on the same entry or module name, and the later package entry replaces
                  // the earlier one.
                  if (Checked(overlay.Name, path, text, Wrap(overlay.Name, text))) mod.Entries[path.ToLowerInvariant()] = text;
               }
               else if (TryModuleName(path, out string name) && Checked(overlay.Name, path, text, WrapModule(overlay.Name, name, text)))
                  mod.Modules[name] = text;
            }
         }
         // A mod with no Lua kept is still added; Compose skips it for a script when it has
         // neither an entry for that script nor modules.
         sources.Add(mod);
      }
      return sources;
   }

   private static bool Checked(string mod, string path, string source, string composed)
   {
      // The chunk name starts with @, the Lua convention for naming a file, so check errors name
      // the file as @ModName/mod/init.lua.
      string chunk = "@" + mod + "/" + path;
      if (Engine_LuaDecompiler.TryCheckSource(composed, chunk, out string error)) return true;
      // An unchecked mod is not a bad one. A mod that COULD be checked and does not compile
      // is named and left out.
      if (error.Contains("not available", StringComparison.Ordinal))
      {
         // Whether the checker ran is told only by the text "not available" in its error; any
         // other error counts as a compile failure.
         GD.PushWarning($"[mods] lua: {mod}/{path} could not be checked ({error}); included unchecked");
         return true;
      }
      GD.PushWarning($"[mods] lua: {mod}/{path} does not compile and is NOT run: {error}");
      return false;
   }

   /// <summary>The frontend's seed: a fresh <c>Peldelix</c> table, the shared runtime, then
   /// the frontend natives.</summary>
   public static string FrontendPreamble()
   {
      // Replacing the table drops handlers, timers, texts and pending asks from any earlier run of
      // the frontend script, since every or guard in the runtime then starts from nothing.
      var text = new StringBuilder("Peldelix = {}\n");
      text.Append(RuntimePreamble());
      // The natives are bound after the runtime; wrappers such as Peldelix.text and Peldelix.message_box
      // look up Peldelix._text and Peldelix._message_box at call time, so they pick them up.
      text.Append(FrontendNatives);
      return text.ToString();
   }

   /// <summary>
   /// When the frontend script changed and the guest is up outside a game, asks the
   /// frontend to reload. Returns true when the reload was requested.
   /// </summary>
   public static bool RefreshFrontend(IReadOnlyList<string> changed)
   {
      if (!changed.Any(IsFrontendKey)) return false;
      // When the guest is not up or a game is in progress, the method returns false and posts
      // nothing.
      if (!HostBridge.IsGuestUp || HostBridge.IsInGame) return false;
      // The reload request clears Peldelix._frontend, which FrontendNatives sets to true, through the
      // frontend_lua command.
      HostBridge.PostModCommand("frontend_lua if Peldelix then Peldelix._frontend = false end");
      return true;
   }

   /// <summary>
   /// Compose one script: every mod's entry for <paramref name="modPath"/> with its modules,
   /// then (for init) the extra library sources, behind the matching preamble. Nothing is
   /// written when there is nothing to compose.
   /// </summary>
   private static void Compose(BnkFileSystem mounted, IReadOnlyList<ModOverlay> overlays, IReadOnlyList<ModSources> sources, string modPath, string key)
   {
      // text collects the mods' blocks, and the preamble is inserted at its front afterwards, once
      // it is known whether anything was composed. names lists only mods with an entry for this
      // script and library sources, and is passed as the virtual file's last argument.
      var text = new StringBuilder();
      var names = new List<string>();
      foreach (var mod in sources)
      {
         // The lookup ignores case, which matches the lowercased keys Read stored.
         bool entry = mod.Entries.TryGetValue(modPath, out string? entrySource);
         // The camera script never receives module functions; a camera block still gets the mod's
         // require and view, and a mod with only modules has no camera block at all.
         bool modules = mod.Modules.Count != 0 && key != CameraKey;
         if (!entry && !modules) continue;
         // Each mod gets its own do block so its local require, Peldelix view and __scope do not leak
         // into the next mod's block.
         text.Append("do\n");
         // The require and view come first; AppendModules then calls Peldelix._mod_scope through
         // the mod's local view, whose __index reaches the shared table, and the entry goes last
         // so every module is registered before it can require one.
         AppendRequire(text, mod.Mod);
         if (modules) AppendModules(text, mod.Mod, mod.Modules);
         if (entry)
         {
            AppendProtected(text, mod.Mod, entrySource!);
            names.Add(mod.Mod);
         }
         text.Append("end\n");
      }
      if (key == InitKey)
      {
         // Library sources come after the mods' own blocks.
         foreach ((string source, string code) in ExtraInitSources)
         {
            // A library is checked as its bare code under the chunk name @name, and kept when the
            // checker is unavailable, as mods are.
            if (!Engine_LuaDecompiler.TryCheckSource(code, "@" + source, out string verdict) &&
                !verdict.Contains("not available", StringComparison.Ordinal))
            {
               GD.PushWarning($"[mods] lua: {source} does not compile and is NOT run: {verdict}");
               continue;
            }
            // The library name takes the place of a mod name, so its require scope, API view and
            // load errors carry that name.
            AppendWrapped(text, source, code);
            names.Add(source);
         }
      }
      // Init and frontend are written whenever any overlay is mounted, even with no mod Lua, and
      // then log "the preamble only"; camera is written only when at least one mod has a camera
      // entry.
      if (key == InitKey && overlays.Count != 0)
      {
         // SavePreamble goes in front of RuntimePreamble; its PeldelixModSaveWrapped flag keeps a
         // rerun from wrapping the wrappers again, and a loaded save whose PeldelixMods is not a
         // table leaves PeldelixModSave as it was.
         text.Insert(0, SavePreamble + RuntimePreamble());
      }
      else if (key == FrontendKey && overlays.Count != 0)
      {
         text.Insert(0, FrontendPreamble());
      }
      else if (names.Count == 0)
      {
         return;
      }
      // The bytes are encoded once and captured by the delegate, so each read of the virtual file
      // returns this same array, and the size passed is its byte length rather than the character
      // count.
      byte[] composed = Encoding.UTF8.GetBytes(text.ToString());
      mounted.AddVirtualFile(key, key, composed.Length, () => composed, string.Join(",", names));
      GD.Print(
         $"[mods] lua: {modPath} from {(names.Count == 0 ? "the preamble only" : string.Join(", ", names))} " +
         $"composed into {key} ({composed.Length} bytes)");
   }

   /// <summary>
   /// Declares require and Peldelix as locals of the enclosing do block, so all code in that block,
   /// modules and entry alike, sees the mod's own versions while the global Peldelix stays shared.
   /// The view line's right side still reads the global, because a local is not in scope within its
   /// own declaration.
   /// </summary>
   private static void AppendRequire(StringBuilder text, string mod)
   {
      // require("UI.Menu") looks up ui/menu in this mod's scope only, so another mod's module of
      // the same name is not found.
      text.Append("local require = Peldelix._require(\"").Append(Escape(mod)).Append("\")\n");
      // The mod's own view of the API, so asks it makes carry its name.
      text.Append("local Peldelix = Peldelix and Peldelix._as_mod and Peldelix._as_mod(\"").Append(Escape(mod)).Append("\") or Peldelix\n");
   }

   /// <summary>
   /// A mod with modules a and b/c yields the __scope line followed by __scope.modules["a"] and
   /// __scope.modules["b/c"], each a function(...) holding that module's source.
   /// </summary>
   private static void AppendModules(StringBuilder text, string mod, IReadOnlyDictionary<string, string> modules)
   {
      // Peldelix._mod_scope replaces any earlier scope for this mod name, so each block starts the
      // mod with empty module and loaded tables.
      text.Append("local __scope = Peldelix._mod_scope(\"").Append(Escape(mod)).Append("\")\n");
      foreach ((string name, string source) in modules)
      {
         // The module body runs only on its first require, as a vararg function whose ... is the
         // normalized name that Peldelix._require passes in.
         text.Append("__scope.modules[\"").Append(Escape(name)).Append("\"] = function(...)\n");
         // The source is inserted as is; the newline before end keeps a comment on its last line
         // from swallowing the end.
         text.Append(source);
         text.Append("\nend\n");
      }
   }

   public static string WrapModule(string mod, string name, string source)
   {
      var text = new StringBuilder();
      AppendModules(text, mod, new Dictionary<string, string> { [name] = source });
      return text.ToString();
   }

   /// <summary>
   /// Backslashes are doubled before quotes are escaped; in the other order the backslash added
   /// before a quote would itself be doubled, turning a"b into a\\"b, which closes the Lua literal
   /// early.
   /// </summary>
   private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");

   /// <summary>
   /// Extra Lua libraries (name -> source) appended to the init script after the mods.
   /// </summary>
   public static readonly List<(string Name, string Source)> ExtraInitSources = new();

   /// <summary>
   /// Wrap and the library sources use this shape: a do block with the require and view lines and
   /// the protected source, with no module functions.
   /// </summary>
   private static void AppendWrapped(StringBuilder text, string mod, string source)
   {
      text.Append("do\n");
      // Library sources get a view too, so their asks carry the library name: a view's ask_host
      // calls _ask_as with that name, which goes as the last line of the peldelix.ask text after
      // the id, the request and four arguments, each encoded as n and a number, b0 or b1, s and a
      // string with backslash and newline escaped, or - for anything else.
      AppendRequire(text, mod);
      AppendProtected(text, mod, source);
      text.Append("end\n");
   }

   /// <summary>
   /// pcall catches errors raised while the source runs at load, including those from its require
   /// calls; a syntax error would stop the whole composed chunk from compiling, which is why each
   /// source is checked before it is composed.
   /// </summary>
   private static void AppendProtected(StringBuilder text, string mod, string source)
   {
      string escaped = Escape(mod);
      // If the runtime is absent, a load error is appended to PeldelixModErrors under the mod's name
      // instead of going through Peldelix._report.
      text.Append("local ok, err = pcall(function()\n");
      text.Append(source);
      // The wrapping function ends on its own line for the same reason as module bodies, and a
      // top-level return in an entry returns from that function.
      text.Append("\nend) ");
      // err goes through tostring in the fallback, so a table or nil error still yields text; the
      // escaped mod name is used in both string literals.
      text.Append("if not ok then if Peldelix and Peldelix._report then Peldelix._report(\"")
          .Append(escaped).Append("\", err) else PeldelixModErrors = (PeldelixModErrors or \"\") .. \"")
          .Append(escaped).Append(": \" .. tostring(err) .. \"\\n\" end end\n");
   }

   // Hooks the game's save table functions once so that PeldelixModSave is written into the
   // save under PeldelixMods and restored from it on load.
   private const string SavePreamble =
      "PeldelixModSave = PeldelixModSave or {}\n" +
      "if GetSaveTable and LoadScriptSave and not PeldelixModSaveWrapped then\n" +
      "\tPeldelixModSaveWrapped = true\n" +
      "\tlocal get_save, load_save = GetSaveTable, LoadScriptSave\n" +
      "\tGetSaveTable = function() local t = get_save() t.PeldelixMods = PeldelixModSave return t end\n" +
      "\tLoadScriptSave = function(t)\n" +
      "\t\tif t and type(t.PeldelixMods) == 'table' then PeldelixModSave = t.PeldelixMods end\n" +
      "\t\treturn load_save(t)\n" +
      "\tend\n" +
      "end\n";

   /// <summary>
   /// Runs a menu row's action: resolves a dotted path to a global Lua function and calls
   /// it protected, reporting a missing function or an error.
   /// </summary>
   public const string MenuRowRuntime =
      "function Peldelix._menu_row(path, arg, e)\n" +
      "\tlocal f = _G\n" +
      "\tlocal at = 1\n" +
      "\twhile f ~= nil do\n" +
      "\t\tlocal dot = string.find(path, '.', at, true)\n" +
      "\t\tlocal part = string.sub(path, at, (dot or 0) - 1)\n" +
      "\t\tif type(f) ~= 'table' then f = nil break end\n" +
      "\t\tf = f[part]\n" +
      "\t\tif dot == nil then break end\n" +
      "\t\tat = dot + 1\n" +
      "\tend\n" +
      "\tlocal where = 'menu row ' .. tostring(e.menu) .. '/' .. tostring(e.row)\n" +
      "\tif type(f) ~= 'function' then Peldelix._report(where, 'no Lua function ' .. tostring(path)) return end\n" +
      "\tlocal ok, err = pcall(f, arg, e)\n" +
      "\tif not ok then Peldelix._report(where, err) end\n" +
      "end\n";

   /// <summary>
   /// Rewrites a menu's whole row list in one call. A row is
   /// `{ name = n, label = l, command = c, ghosted = g }`, or a plain string used as both
   /// name and label. Fields are escaped for the line format the host parses; returns
   /// false when the host offers no row binding.
   /// </summary>
   public const string MenuRowsRuntime =
      "function Peldelix.set_menu_rows(menu, rows, p)\n" +
      "\tif Peldelix._menu_rows == nil or type(rows) ~= 'table' then return false end\n" +
      "\tlocal function esc(v)\n" +
      "\t\tv = string.gsub(tostring(v or ''), '\\\\', '\\\\\\\\')\n" +
      "\t\tv = string.gsub(v, '|', '\\\\|')\n" +
      "\t\treturn (string.gsub(v, ';', '\\\\;'))\n" +
      "\tend\n" +
      "\tlocal text = ''\n" +
      "\tfor i = 1, #rows do\n" +
      "\t\tlocal r = rows[i]\n" +
      "\t\tlocal row\n" +
      "\t\tif type(r) == 'table' then\n" +
      "\t\t\trow = esc(r.name or r.label or i) .. '|' .. esc(r.label or '') .. '|' .. esc(r.command or '') .. '|' .. (r.ghosted and '1' or '0')\n" +
      "\t\telse\n" +
      "\t\t\trow = esc(r) .. '|' .. esc(r) .. '||0'\n" +
      "\t\tend\n" +
      "\t\tif i > 1 then text = text .. ';' end\n" +
      "\t\ttext = text .. row\n" +
      "\tend\n" +
      "\treturn Peldelix._menu_rows(menu or '', text, p or 0)\n" +
      "end\n";
}
