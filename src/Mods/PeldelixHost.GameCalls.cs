/*
 * Exposes the snake_case methods that mod scripts call to read and drive the game. Most verbs
 * format one space-separated command line and hand it to Post, using Num for floats, Arg for
 * Variants and Word for names. Verbs that need an answer build a Lua chunk and pass it, with the
 * wrapped callback, to CallLuaFirst. Timers go through _clock, per-entity values through
 * _entityStore, and resource pools are recorded in _pools after PostLua accepts their chunk. The
 * snapshot verbs share _currentSave and _staged under SnapshotLock: SnapshotsOnStartGame records
 * the running save, load_snapshot stages and posts a load, and FinishSnapshotLoad puts the held
 * files back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Godot;
using GCollections = Godot.Collections;
using Peldelix.Core;
using Peldelix.Hero;
using System.Globalization;

namespace Peldelix.Mods
{
	public partial class PeldelixHost : Node
	{
		/// <summary>
		/// Returns ModVerdictRead's fields as a dictionary. Outside a verdict it asks for code -1
		/// without calling the bridge. Inside one it builds a line from the name and the args (each
		/// through Arg), and a null line gives code -2. Otherwise the bridge's (type, data) answer
		/// is decoded. Any string "error" field is also logged as a warning.
		/// </summary>
		public GCollections.Dictionary read(string what, GCollections.Array args)
		{
			// spaces arrive as the game's underscores so a spelled name lines up
			var name = (what ?? string.Empty).Replace(' ', '_');
			IReadOnlyList<KeyValuePair<string, object>> fields;
			// Only while _inVerdict is set does the read reach HostBridge; otherwise the caller
			// gets the fields for code -1.
			if (!_inVerdict)
			{
				fields = ModVerdictRead.Fields(-1, string.Empty, name);
			}
			else
			{
				var line = ModVerdictRead.Line(name, args.Select(arg => Arg(arg)));
				if (line == null)
				{
					fields = ModVerdictRead.Fields(-2, string.Empty, name);
				}
				else
				{
					var (type, data) = Peldelix.Host.HostBridge.ModVerdictRead(line);
					fields = ModVerdictRead.Fields(type, data, name);
				}
			}
			// FirstOrDefault on a KeyValuePair list yields a pair with a null Value when no
			// "error" key exists, so the cast gives null and nothing is logged.
			var error = fields.FirstOrDefault(f => f.Key == "error").Value as string;
			if (error != null)
			{
				GD.PushWarning($"[mods] godot: {error}");
			}
			return ToDictionary(fields);
		}

		public double now()
		{
			return _clock.Now;
		}

		// the pause-proof twin of now().
		public double real_now()
		{
			return _clock.RealNow;
		}

		/// <summary>
		/// The returned long is the clock's numeric id, which cancel accepts back as an Int or
		/// Float Variant.
		/// </summary>
		public long after(double seconds, Variant fn)
		{
			return (long)_clock.After(seconds, ModScriptCallable.Of(fn));
		}

		/// <summary>
		/// A non-empty key returns that string form of the timer id. A null or empty key behaves
		/// exactly like the two-argument overload and returns a number.
		/// </summary>
		public Variant after(double seconds, Variant fn, string key)
		{
			if (!string.IsNullOrEmpty(key))
			{
				return (string)_clock.After(seconds, ModScriptCallable.Of(fn), key);
			}
			return (long)_clock.After(seconds, ModScriptCallable.Of(fn));
		}

		/// <summary>
		/// Numbers are cancelled by their Int64 value and strings by text. Any other Variant type
		/// returns false without touching the clock.
		/// </summary>
		public bool cancel(Variant key)
		{
			return key.VariantType switch
			{
				Variant.Type.Int or Variant.Type.Float => _clock.Cancel(key.AsInt64()),
				Variant.Type.String or Variant.Type.StringName => _clock.Cancel(key.AsString()),
				_ => false,
			};
		}

		public Variant entity_value(long handle, string key)
		{
			// A null key is read as the empty key, and default(Variant) is Nil, so a missing value
			// comes back as Nil.
			return _entityStore.Value(handle, key ?? string.Empty, default(Variant));
		}

		public Variant entity_value(long handle, string key, Variant fallback)
		{
			return _entityStore.Value(handle, key ?? string.Empty, fallback);
		}

		public void entity_set(long handle, string key, Variant value)
		{
			// The final flag is true exactly when the value is Nil, so storing null reaches the
			// store as its own case rather than as an ordinary value.
			_entityStore.Set(handle, key ?? string.Empty, value, value.VariantType == Variant.Type.Nil);
		}

		/// <summary>
		/// Returns false for an empty key or when PostLua rejects the chunk. In either case _pools
		/// is left unchanged. Unset options default to max 100, floor 0, regen 0 and delay 0.
		/// </summary>
		public bool pool(int player, string key, GCollections.Dictionary options)
		{
			if (string.IsNullOrEmpty(key))
			{
				return false;
			}
			// max_key is honoured only when it is a String Variant; any other type falls back to
			// the empty string.
			var maxKey = options.TryGetValue("max_key", out var maxKeyValue) && maxKeyValue.VariantType == Variant.Type.String
				? maxKeyValue.AsString()
				: string.Empty;
			var chunk = ModLuaLane.PoolChunk(
				player,
				key,
				Number(options, "max", 100f),
				Number(options, "floor", 0f),
				Number(options, "regen", 0f),
				Number(options, "delay", 0f),
				maxKey);
			if (!PostLua(chunk))
			{
				return false;
			}
			// The recorded max key defaults to key plus ".max", so pool(1, "stamina") records
			// "stamina.max" for pool_value to read.
			_pools[(player, key)] = (chunk, maxKey.Length != 0 ? maxKey : $"{key}.max");
			return true;
		}

		public bool pool(int player, string key)
		{
			// An empty options dictionary gives every pool setting its default.
			return pool(player, key, new GCollections.Dictionary());
		}

		public GCollections.Array pool_value(int player, string key)
		{
			// An unregistered pool uses the same ".max" naming that pool() defaults to, so reads
			// still work for pools built elsewhere under that convention.
			var playerKey = _pools.TryGetValue((player, key ?? string.Empty), out var entry)
				? entry.Item2
				: key + ".max";
			var max = player_value(player, playerKey);
			// A NaN max is treated as no such pool, and the result is an empty array rather than a
			// pair.
			if (float.IsNaN(max))
			{
				return new GCollections.Array();
			}
			// Returns [current, max]; the current value is read through the three-argument
			// player_value with max passed along.
			return new GCollections.Array
			{
				player_value(player, key ?? string.Empty, max),
				max,
			};
		}

		public bool pool_spend(int player, string key, double n)
		{
			// The Lua guard makes this a no-op when Peldelix.pool_spend is not defined. The callback
			// overload below has no such guard.
			var call = $"if Peldelix and Peldelix.pool_spend then Peldelix.pool_spend({player}, {ModLuaLane.Literal(key ?? string.Empty)}, {ModLuaLane.Literal(n)}) end";
			// The key and amount pass through ModLuaLane.Literal so they arrive as Lua literals.
			// The result is only whether PostLua accepted the chunk.
			return PostLua(call);
		}

		public bool pool_spend(int player, string key, double n, Variant callback)
		{
			var call = $"Peldelix.pool_spend({player}, {ModLuaLane.Literal(key ?? string.Empty)}, {ModLuaLane.Literal(n)})";
			return CallLuaFirst(call, ModScriptCallable.Of(callback));
		}

		public string hash(string name)
		{
			// A null name hashes as the empty string, which yields the FNV offset basis 0x811C9DC5
			// before hex formatting.
			return ModRowSubject.Hex(Fnv1(name ?? string.Empty));
		}

		/// <summary>
		/// This is 32-bit FNV-1 (multiply, then XOR), not FNV-1a. uint arithmetic wraps modulo
		/// 2^32, and each UTF-8 byte of a multi-byte character is mixed in separately.
		/// </summary>
		internal static uint Fnv1(string name)
		{
			uint hash = 0x811C9DC5u;
			foreach (var b in Encoding.UTF8.GetBytes(name))
			{
				hash = (hash * 0x01000193u) ^ b;
			}
			return hash;
		}

		public bool split_screen()
		{
			return _splitScreen;
		}

		public void forgive_crimes(long villager, int player)
		{
			Post($"forgive_crimes {villager} {player}");
		}

		/// <summary>
		/// The bool is CallLuaFirst's result; the question is passed as a Lua string literal, and a
		/// null question becomes empty.
		/// </summary>
		public bool ask_partner(int asker, string question, Variant callback)
		{
			var call = $"Peldelix.ask_partner({asker}, {ModLuaLane.Literal(question ?? string.Empty)})";
			return CallLuaFirst(call, ModScriptCallable.Of(callback));
		}

		public bool partner_answer(long ticket, Variant callback)
		{
			var call = $"Peldelix.partner_answer({ticket})";
			return CallLuaFirst(call, ModScriptCallable.Of(callback));
		}

		public bool key_taken(long entity, int player, Variant callback)
		{
			var call = $"Peldelix.key_taken({entity}, {player})";
			return CallLuaFirst(call, ModScriptCallable.Of(callback));
		}

		public bool spell_serial(long spell, Variant callback)
		{
			var call = $"Peldelix.spell_serial({spell})";
			return CallLuaFirst(call, ModScriptCallable.Of(callback));
		}

		public bool save_get(string key, Variant callback)
		{
			// Lua's "and" short-circuits, so the expression yields nil instead of raising when the
			// PeldelixModSave table does not exist.
			var call = $"PeldelixModSave and PeldelixModSave[{ModLuaLane.Literal(key ?? string.Empty)}]";
			return CallLuaFirst(call, ModScriptCallable.Of(callback));
		}

		public float setting(string key, float @default)
		{
			// The default is returned whenever ModSettings has no stored value for the key.
			return ModSettings.TryGet(key, out var value) ? value : @default;
		}

		public void set_setting(string key, float value)
		{
			ModSettings.Set(key, value);
		}

		/// <summary>
		/// Empty or null chunks are refused. Carriage returns are stripped so CRLF text becomes
		/// LF-only before it is appended to the verb.
		/// </summary>
		public bool run_lua(string chunk)
		{
			if (string.IsNullOrEmpty(chunk))
			{
				return false;
			}
			return Post("run_lua " + chunk.Replace("\r", string.Empty));
		}

		public bool frontend_lua(string chunk)
		{
			if (string.IsNullOrEmpty(chunk))
			{
				return false;
			}
			return Post("frontend_lua " + chunk.Replace("\r", string.Empty));
		}

		public void give_gold(long entity, long delta)
		{
			Post($"give_gold {entity} {delta}");
		}

		public void modify_health(long entity, float delta, long attacker)
		{
			Post($"modify_health {entity} {Num(delta)} {attacker}");
		}

		public void set_health(long entity, float value)
		{
			Post($"set_health {entity} {Num(value)}");
		}

		public void modify_renown(long entity, long delta)
		{
			Post($"modify_renown {entity} {delta}");
		}

		public void modify_morality(long entity, float delta)
		{
			Post($"modify_morality {entity} {Num(delta)}");
		}

		public void modify_purity(long entity, float delta)
		{
			Post($"modify_purity {entity} {Num(delta)}");
		}

		public void save_game(int player)
		{
			Post($"save_game {player}");
		}

		public void add_item(long entity, Variant definition)
		{
			Post($"add_item {entity} {Arg(definition)}");
		}

		public void add_item(long entity, Variant definition, long count)
		{
			// The count is clamped to 1..100, so 0 posts 1 and 250 posts 100. The two-argument
			// overload sends no count at all.
			Post($"add_item {entity} {Arg(definition)} {System.Math.Clamp(count, 1L, 100L)}");
		}

		public bool use_item(Variant definition)
		{
			// Returns true only when the definition parses to a nonzero id and PostFrontEndAction
			// returns nonzero for the resulting action.
			if (UseItemAction(Arg(definition)) is { } action && Peldelix.Host.HostBridge.PostFrontEndAction(action) != 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>The marshalled action a use requests, or null for text that is no definition;
		/// decimal reads as a number, 0x as hex, and zero is no definition.</summary>
		public static string UseItemAction(string definition)
		{
			// The "0x" prefix is matched case-insensitively and stripped before a hex parse. For
			// example, "0x1F" gives 31 and "42" gives 42, while "0", "-5" or anything beyond uint
			// range gives null.
			var text = definition.Trim();
			var hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
			if (!uint.TryParse(hex ? text[2..] : text,
				hex ? NumberStyles.HexNumber : NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture,
				out var value) || value == 0)
			{
				return null;
			}
			return Core.Engine_TitleGame.Active.UseItemAction(value);
		}

		public bool save_snapshot(string key)
		{
			// Snapshots are keyed per save, so without a known current save directory nothing can
			// be taken.
			var current = CurrentSaveDirectory();
			if (current is null)
			{
				GD.PushWarning($"[mods] save_snapshot('{key}'): no save started or written yet");
				return false;
			}
			if (!Save.SaveSnapshots.Take(current, key, DateTime.UtcNow, out var reason))
			{
				GD.PushWarning($"[mods] save_snapshot('{key}'): {reason}");
				return false;
			}
			GD.Print($"[mods] snapshot '{key}' of save '{Path.GetFileName(current)}' taken");
			return true;
		}

		/// <summary>
		/// Returns 0 when there is no current save or no snapshot under the key; otherwise it
		/// returns the taken time as Unix seconds.
		/// </summary>
		public long snapshot_time(string key)
		{
			var current = CurrentSaveDirectory();
			return current is null || Save.SaveSnapshots.Taken(current, key) is not { } taken
				? 0L
				: new DateTimeOffset(taken).ToUnixTimeSeconds();
		}

		public bool load_snapshot(string key)
		{
			// Any nonzero _coopMode refuses the load with a warning.
			if (_coopMode != 0)
			{
				GD.PushWarning($"[mods] load_snapshot('{key}'): not in co-op");
				return false;
			}
			lock (SnapshotLock)
			{
				// A load already staged makes further requests return false silently until
				// FinishSnapshotLoad clears _staged.
				if (_staged is not null)
				{
					return false;
				}
			}
			var current = CurrentSaveDirectory();
			if (current is null)
			{
				GD.PushWarning($"[mods] load_snapshot('{key}'): no save started or written yet");
				return false;
			}
			if (!Save.SaveSnapshots.Stage(current, key, out var reason))
			{
				GD.PushWarning($"[mods] load_snapshot('{key}'): {reason}");
				return false;
			}
			// _staged and its tick time are set only after Stage succeeds, so a failed stage
			// leaves nothing for FinishSnapshotLoad to restore.
			lock (SnapshotLock)
			{
				_staged = current;
				_stagedAt = Time.GetTicksMsec();
			}
			// If the load cannot be posted, nothing else would finish it, so the held files are
			// put back at once.
			if (!Post("run_lua LoadFailQuestSave()"))
			{
				FinishSnapshotLoad("the load was not posted");
				return false;
			}
			GD.Print($"[mods] snapshot '{key}' of save '{Path.GetFileName(current)}' loading");
			return true;
		}

		/// <summary>name/player of a save-written line's fields; empty and 0 where a field is missing.</summary>
		public static (string Name, int Player) ParseSaveWritten(string fields)
		{
			var name = string.Empty;
			var player = 0;
			// A name is taken only from a string value and a player only from a long; a repeated
			// key overwrites the earlier one.
			foreach (var (key, value) in ParseFieldsPlain(fields))
			{
				if (key == "name" && value is string text)
				{
					name = text;
				}
				if (key == "player" && value is long n)
				{
					player = (int)n;
				}
			}
			return (name, player);
		}

		private static GCollections.Dictionary SaveWrittenFields(string fields)
		{
			var (name, player) = ParseSaveWritten(fields);
			// Repackages the parsed pair under the keys "save" and "player" for script consumers.
			return new GCollections.Dictionary { ["save"] = name, ["player"] = player };
		}

		/// <summary>The game's own save root, else the mods' user data root.</summary>
		private static string SaveRoot()
		{
			var root = Peldelix.Host.HostBridge.GetSaveRoot();
			// A null or empty root from the bridge falls back to the mods' root.
			if (root is { Length: > 0 })
			{
				return root;
			}
			return Peldelix.Mods.ModSaveGate.UserDataRoot;
		}

		/// <summary>The game's current run directory for a snapshot verb to take or restore from.</summary>
		private static string CurrentSaveDirectory()
		{
			string name;
			// The name is copied under the lock and the directory search runs outside it; an empty
			// name means no save has been seen, and the result is null.
			lock (SnapshotLock)
			{
				name = _currentSave;
			}
			return name.Length == 0
				? null
				: Core.Engine_TitleGame.Active.FindSaveDirectory(SaveRoot(), name);
		}

		/// <summary>Puts a staged snapshot load's held files back. Idempotent, under the snapshot lock.</summary>
		private static void FinishSnapshotLoad(string reason)
		{
			string staged;
			// Swapping _staged to null under the lock means only one caller receives the path,
			// which makes repeated calls harmless.
			lock (SnapshotLock)
			{
				staged = _staged;
				_staged = null;
			}
			if (staged is null)
			{
				return;
			}
			try
			{
				var files = Save.SaveSnapshots.Restore(staged);
				GD.Print($"[mods] snapshot load of save '{Path.GetFileName(staged)}' over ({reason}): {files} save file(s) put back");
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				GD.PushWarning($"[mods] snapshot load of '{staged}': the save folder could not be put back: {e.Message}");
			}
		}

		private static void SnapshotsOnStartGame(int kind, IReadOnlyList<KeyValuePair<string, object>> fields)
		{
			if (kind != ModSaveGate.StartGameKind)
			{
				return;
			}
			var name = fields.FirstOrDefault(f => f.Key == "save").Value as string ?? string.Empty;
			lock (SnapshotLock)
			{
				// The save name is recorded even while a load is staged, so snapshot verbs follow
				// the save just started.
				_currentSave = name;
				if (_staged is not null)
				{
					// With a load in flight its hold belongs to that load, so the leftover check
					// below is skipped.
					return;
				}
			}
			// A hold left by an earlier session that never finished its load is put back here.
			if (name.Length == 0 || Core.Engine_TitleGame.Active.FindSaveDirectory(SaveRoot(), name) is not { } live
				|| !Save.SaveSnapshots.IsStaged(live))
			{
				return;
			}
			try
			{
				var files = Save.SaveSnapshots.Restore(live);
				GD.Print($"[mods] save '{name}': a quickload's hold left by an earlier session put back ({files} file(s))");
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				GD.PushWarning($"[mods] save '{name}': a quickload's hold could not be put back: {e.Message}");
			}
		}

		public void give_experience(long entity, int pool, float amount)
		{
			Post($"give_experience {entity} {pool} {Num(amount)}");
		}

		public void spend_experience(long entity, int pool, float amount)
		{
			Post($"spend_experience {entity} {pool} {Num(amount)}");
		}

		public void cast_spell(long caster, int type, bool targeted, long target, int level)
		{
			Post($"cast_spell {caster} {type} {(targeted ? 1 : 0)} {target} {level}");
		}

		public void cast_spell_at(long caster, int type, bool targeted, long target, int level,
			Vector3 pos, Vector3 dir)
		{
			Post($"cast_spell {caster} {type} {(targeted ? 1 : 0)} {target} {level} " +
				$"{Num(pos.X)} {Num(pos.Y)} {Num(pos.Z)} {Num(dir.X)} {Num(dir.Y)} {Num(dir.Z)}");
		}

		public void cast_spell_with(long caster, int type, bool targeted, long target, int level, GCollections.Dictionary options)
		{
			// tag defaults to 0 and damage_scale to 1, so a call with no options posts
			// "cast_spell_with caster type flag target level 0" followed by Num(1).
			var tag = options.TryGetValue("tag", out var tagValue) ? tagValue.AsInt64() : 0L;
			var scale = options.TryGetValue("damage_scale", out var scaleValue) ? (float)scaleValue.AsDouble() : 1f;
			var line = $"cast_spell_with {caster} {type} {(targeted ? 1 : 0)} {target} {level} {tag} {Num(scale)}";
			if (options.TryGetValue("pos", out var posValue) && posValue.VariantType == Variant.Type.Vector3)
			{
				var pos = posValue.AsVector3();
				line += $" {Num(pos.X)} {Num(pos.Y)} {Num(pos.Z)}";
				// dir is appended only after a pos, which keeps the positional tail in
				// pos-then-dir order; a dir without a pos is dropped.
				if (options.TryGetValue("dir", out var dirValue) && dirValue.VariantType == Variant.Type.Vector3)
				{
					var dir = dirValue.AsVector3();
					line += $" {Num(dir.X)} {Num(dir.Y)} {Num(dir.Z)}";
				}
			}
			// The anchor is written after the literal "at": three coordinates for a Vector3,
			// otherwise the value read as an Int64 handle.
			if (options.TryGetValue("at", out var anchorValue))
			{
				if (anchorValue.VariantType == Variant.Type.Vector3)
				{
					var at = anchorValue.AsVector3();
					line += $" at {Num(at.X)} {Num(at.Y)} {Num(at.Z)}";
				}
				else
				{
					line += $" at {anchorValue.AsInt64()}";
				}
			}
			Post(line);
		}

		public void set_position(long entity, float x, float y, float z)
		{
			Post($"set_position {entity} {Num(x)} {Num(y)} {Num(z)}");
		}

		public void set_facing(long entity, float x, float y, float z)
		{
			Post($"set_facing {entity} {Num(x)} {Num(y)} {Num(z)}");
		}

		public void entity_tint(long entity, float r, float g, float b, float a)
		{
			Post($"entity_tint {entity} {Num(r)} {Num(g)} {Num(b)} {Num(a)}");
		}

		public void entity_tint(long entity, float r, float g, float b)
		{
			entity_tint(entity, r, g, b, 1f);
		}

		public void entity_untint(long entity)
		{
			Post($"entity_untint {entity}");
		}

		public void entity_alpha(long entity, float alpha)
		{
			Post($"entity_alpha {entity} {Num(alpha)}");
		}

		public void entity_scale(long entity, float scale)
		{
			Post($"entity_scale {entity} {Num(scale)}");
		}

		public void entity_saturation_mask(long entity, bool on)
		{
			Post($"entity_saturation_mask {entity} {(on ? 1 : 0)}");
		}

		public void entity_drawable(long entity, bool on)
		{
			Post($"entity_drawable {entity} {(on ? 1 : 0)}");
		}

		public void lock_target(int player, long entity)
		{
			Post($"lock_target {player} {entity}");
		}

		public void lock_target(int player)
		{
			lock_target(player, 0L);
		}

		public void release_lock(int player)
		{
			Post($"release_lock {player}");
		}

		public bool wheel_switches_target(long handle, bool on)
		{
			// The handle must be in 1..uint.MaxValue. Short-circuiting means an out-of-range
			// handle returns false without posting anything.
			return handle > 0 && handle <= uint.MaxValue && Post($"wheel_switches_target {handle} {(on ? 1 : 0)}");
		}

		public bool wheel_switches_target(long handle)
		{
			return wheel_switches_target(handle, on: true);
		}

		public void switch_target(int player, bool left)
		{
			Post($"switch_target {player} {(left ? 1 : 0)}");
		}

		public void use_item(int player, Variant definition)
		{
			Post($"use_item {player} {Arg(definition)}");
		}

		public void equip_weapon(int player, Variant definition)
		{
			Post($"equip_weapon {player} {Arg(definition)}");
		}

		public void perform_expression(int player, Variant expression)
		{
			Post($"perform_expression {player} {Arg(expression)}");
		}

		public void assign_spell(int player, int spell)
		{
			Post($"assign_spell {player} {spell}");
		}

		public void use_item(int player, Variant definition, GCollections.Dictionary options)
		{
			// The trailing number is QuickFlags' bit mask; here held is never forced.
			Post($"use_item {player} {Arg(definition)} {QuickFlags(options, false)}");
		}

		public void equip_weapon(int player, Variant definition, GCollections.Dictionary options)
		{
			Post($"equip_weapon {player} {Arg(definition)} {QuickFlags(options, false)}");
		}

		public void perform_expression(int player, Variant expression, bool held)
		{
			// held posts 2, the same bit QuickFlags uses for held, so this matches the options
			// overload with no ungated flag.
			Post($"perform_expression {player} {Arg(expression)} {(held ? 2 : 0)}");
		}

		public void perform_expression(int player, Variant expression, bool held, GCollections.Dictionary options)
		{
			Post($"perform_expression {player} {Arg(expression)} {QuickFlags(options, held)}");
		}

		public bool perform_expression(int player, Variant expression, bool held,
			GCollections.Dictionary options, Variant callback)
		{
			// Only the ungated bit is kept; held travels separately as a Lua bool.
			var ungated = QuickFlags(options, false) & 1;
			// The doubled braces in the interpolated string emit a literal Lua table such as
			// {ungated = true}.
			var call = $"Peldelix.perform_expression({player}, {LuaArg(expression)}, {(held ? "true" : "false")}, " +
				$"{{ungated = {(ungated != 0 ? "true" : "false")}}})";
			return CallLuaFirst(call, ModScriptCallable.Of(callback));
		}

		public void assign_spell(int player, int spell, GCollections.Dictionary options)
		{
			Post($"assign_spell {player} {spell} {QuickFlags(options, false)}");
		}

		public void charge_spell(int player, int spell, bool held)
		{
			Post($"charge_spell {player} {spell} {(held ? 1 : 0)}");
		}

		public bool charge_spell(int player, int spell, bool held, Variant callback)
		{
			var call = $"Peldelix.charge_spell({player}, {spell}, {(held ? "true" : "false")})";
			return CallLuaFirst(call, ModScriptCallable.Of(callback));
		}

		/// <summary>A Lua literal for a Variant argument; anything but a bool or number goes as a string literal.</summary>
		private static string LuaArg(Variant arg)
		{
			// Int is formatted with the invariant culture so no locale separators reach Lua.
			return arg.VariantType switch
			{
				Variant.Type.Int => arg.AsInt64().ToString(System.Globalization.CultureInfo.InvariantCulture),
				Variant.Type.Bool => arg.AsBool() ? "true" : "false",
				Variant.Type.Float => ModLuaLane.Literal(arg.AsDouble()),
				_ => ModLuaLane.Literal(arg.AsString()),
			};
		}

		public void release_expression(int player)
		{
			Post($"release_expression {player}");
		}

		public void end_sprint(int player)
		{
			Post($"end_sprint {player}");
		}

		// One set_locomotion packet per entry; a value that is not a number goes as "-".
		public void set_locomotion(int player, GCollections.Dictionary values)
		{
			// Each entry is a separate Post, so entries go out one at a time in the dictionary's
			// key order, with no grouping.
			foreach (var key in values.Keys)
			{
				var value = values[key];
				var arg = value.VariantType == Variant.Type.Float || value.VariantType == Variant.Type.Int
					? Arg(value)
					: "-";
				Post($"set_locomotion {player} {key.AsString()} {arg}");
			}
		}

		public void set_parry(int player, double window, double wedge)
		{
			Post($"set_parry {player} {Num((float)window)} {Num((float)wedge)}");
		}

		/// <summary>
		/// Bit 1 is ungated and bit 2 is held; a true held argument forces bit 2. Ungated alone
		/// gives 1, and ungated plus held gives 3.
		/// </summary>
		private static int QuickFlags(GCollections.Dictionary options, bool held)
		{
			return (options.TryGetValue("ungated", out var ungated) && ungated.AsBool() ? 1 : 0)
				| (held || options.TryGetValue("held", out var heldOption) && heldOption.AsBool() ? 2 : 0);
		}

		public void apply_status(long entity, int kind, float seconds, int level, long source)
		{
			Post($"apply_status {entity} {kind} {Num(seconds)} {level} {source}");
		}

		public void apply_status(long entity, int kind, float seconds, int level)
		{
			// Omitted level and source are sent as 0.
			apply_status(entity, kind, seconds, level, 0L);
		}

		public void apply_status(long entity, int kind, float seconds)
		{
			apply_status(entity, kind, seconds, 0, 0L);
		}

		public void clear_status(long entity, int kind)
		{
			Post($"clear_status {entity} {kind}");
		}

		public void set_speed_multiplier(int player, float factor)
		{
			Post($"set_speed_multiplier {player} {Num(factor)}");
		}

		public void clear_speed_multiplier(int player)
		{
			Post($"clear_speed_multiplier {player}");
		}

		public void allow_action_interrupt(long action)
		{
			Post($"allow_action_interrupt {action}");
		}

		public void allow_action_interrupt_at(long action, float seconds)
		{
			Post($"allow_action_interrupt_at {action} {Num(seconds)}");
		}

		public void knockback(long entity, float x, float y, float z, float force)
		{
			Post($"knockback {entity} {Num(x)} {Num(y)} {Num(z)} {Num(force)}");
		}

		public void knockback(long entity, float x, float y, float z)
		{
			knockback(entity, x, y, z, 1f);
		}

		public void stagger(long entity)
		{
			Post($"stagger {entity}");
		}

		public void play_sound(string cue, long entity, string tag)
		{
			// Word and TagWord keep each argument a single token, so a missing tag is sent as "-".
			Post($"play_sound {Word(cue)} {entity} {TagWord(tag)}");
		}

		public void play_sound(string cue, long entity)
		{
			play_sound(cue, entity, "");
		}

		public void play_sound_at(string cue, float x, float y, float z, string tag)
		{
			Post($"play_sound_at {Word(cue)} {Num(x)} {Num(y)} {Num(z)} {TagWord(tag)}");
		}

		public void play_sound_at(string cue, float x, float y, float z)
		{
			play_sound_at(cue, x, y, z, "");
		}

		public void stop_sound(long entity, string tag, int fade_ms)
		{
			Post($"stop_sound {entity} {TagWord(tag)} {fade_ms}");
		}

		public void stop_sound(long entity, string tag)
		{
			stop_sound(entity, tag, 0);
		}

		public void play_music(string name)
		{
			Post("play_music " + Word(name));
		}

		public void stop_music(string name)
		{
			Post("stop_music " + Word(name));
		}

		public void play_animation(long entity, string name, int loops, float blend_seconds, float speed)
		{
			Post($"play_animation {entity} {Word(name)} {loops} {Num(blend_seconds)} {Num(speed)}");
		}

		public void play_animation(long entity, string name, int loops, float blend_seconds)
		{
			play_animation(entity, name, loops, blend_seconds, 1f);
		}

		public void play_animation(long entity, string name, int loops)
		{
			play_animation(entity, name, loops, 0.1f, 1f);
		}

		public void play_animation(long entity, string name)
		{
			play_animation(entity, name, 1, 0.1f, 1f);
		}

		public void stop_animation(long entity)
		{
			Post($"stop_animation {entity}");
		}

		public void modify_opinion(long villager, long hero, int axis, float delta)
		{
			Post($"modify_opinion {villager} {hero} {axis} {Num(delta)}");
		}

		public void add_deed(long villager, long hero, Variant deed)
		{
			Post($"add_deed {villager} {hero} {Arg(deed)}");
		}

		public void npc_follow(long entity, long target, float radius)
		{
			Post($"npc_follow {entity} {target} {Num(radius)}");
		}

		public void npc_follow(long entity, long target)
		{
			npc_follow(entity, target, 2f);
		}

		public void npc_go_to(long entity, float x, float y, float z)
		{
			Post($"npc_go_to {entity} {Num(x)} {Num(y)} {Num(z)}");
		}

		public void npc_flee(long entity, long from)
		{
			Post($"npc_flee {entity} {from}");
		}

		public void npc_attack(long entity, long target)
		{
			Post($"npc_attack {entity} {target}");
		}

		public void npc_set_hostile(long entity, long other, bool on)
		{
			Post($"npc_set_hostile {entity} {other} {(on ? 1 : 0)}");
		}

		public void npc_stop(long entity)
		{
			Post($"npc_stop {entity}");
		}

		public void set_time_of_day(float hours)
		{
			Post("set_time_of_day " + Num(hours));
		}

		public void set_weather(string theme, float weight, float seconds)
		{
			Post($"set_weather {Word(theme)} {Num(weight)} {Num(seconds)}");
		}

		public void set_weather(string theme, float weight)
		{
			set_weather(theme, weight, 1f);
		}

		public void set_weather(string theme)
		{
			set_weather(theme, 1f, 1f);
		}

		/// <summary>
		/// Null or empty becomes "-" and spaces become underscores, so a field never splits or
		/// vanishes in the space-separated line.
		/// </summary>
		private static string Word(string name)
		{
			return string.IsNullOrEmpty(name) ? "-" : name.Replace(' ', '_');
		}

		private static string TagWord(string tag)
		{
			return Word(tag);
		}

		/// <summary>
		/// Only keys in AppearanceInputs are sent, in that list's order; absent or non-numeric
		/// values are skipped. If nothing qualifies, just "appearance_set player" is posted.
		/// </summary>
		public void set_appearance(int player, GCollections.Dictionary inputs)
		{
			var line = new StringBuilder($"appearance_set {player}");
			foreach (var key in AppearanceInputs)
			{
				if (!inputs.TryGetValue(key, out var value))
				{
					continue;
				}
				var type = value.VariantType;
				if (type != Variant.Type.Float && type != Variant.Type.Int)
				{
					continue;
				}
				line.Append(' ').Append(key).Append('=').Append(Num((float)value.AsDouble()));
			}
			Post(line.ToString());
		}

		public void set_appearance_automatic(int player, bool on)
		{
			Post($"appearance_automatic {player} {(on ? 1 : 0)}");
		}

		public float morph_get(int player, string morph)
		{
			// Only players 1 and 2 are accepted; any other player or an unknown morph returns NaN.
			if (player != 1 && player != 2 || Engine_ModMorphs.Find(morph ?? string.Empty) is not { } entry)
			{
				return float.NaN;
			}
			var raw = player_value(player, entry.StoreKey);
			// A NaN raw value reaches Weight as null so it can tell a missing store entry apart
			// from a stored number.
			return Engine_ModMorphs.Weight(entry, float.IsNaN(raw) ? null : raw);
		}

		public void morph_set(int player, string morph, float weight)
		{
			Post($"morph_set {player} {morph_id(morph ?? string.Empty)} {Num(weight)}");
		}

		public string morph_id(string name)
		{
			// ParseId is tried first, and only when it yields null is an id derived from the name
			// through Id; both paths end in Hex.
			return Engine_ModMorphs.Hex(Engine_ModMorphs.ParseId(name ?? string.Empty)
				?? Engine_ModMorphs.Id(name ?? string.Empty));
		}

		public void player_set(int player, string key, float value)
		{
			// Spaces in the key become underscores, as read does, so set and read name the same
			// entry.
			Post($"player_set {player} {key.Replace(' ', '_')} {Num(value)}");
		}

		public void player_add(int player, string key, float delta, bool saved)
		{
			Post($"player_add {player} {key.Replace(' ', '_')} {Num(delta)} {(saved ? 1 : 0)}");
		}

		public void player_save(int player, string key, float value)
		{
			Post($"player_save {player} {key.Replace(' ', '_')} {Num(value)}");
		}

		public void player_set_text(int player, string key, string text)
		{
			Post($"player_set_text {player} {key.Replace(' ', '_')} {TextWord(text)}");
		}

		public void player_save_text(int player, string key, string text)
		{
			Post($"player_save_text {player} {key.Replace(' ', '_')} {TextWord(text)}");
		}

		public bool player_save_hash(int player, string key, string hash)
		{
			// A "0x" prefix parses hex; otherwise NumberStyles.None admits only digits, so "+16"
			// is refused. For example, "0x10" and "16" both give 16.
			var text = (hash ?? string.Empty).Trim();
			if (!(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				? uint.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex)
				: uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out hex)))
			{
				return false;
			}
			// Re-hexing through ModRowSubject.Hex means both input forms store identical text; a
			// parse failure returns false without posting.
			player_save_text(player, key, ModRowSubject.Hex(hex));
			return true;
		}
	}
}
