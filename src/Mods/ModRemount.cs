using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Equipment;
using Peldelix.Fx;
using Peldelix.Game;
using Peldelix.Gdb;
using Peldelix.Hero;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Models;
using Peldelix.Textures;
using Peldelix.Ui;

namespace Peldelix.Mods;

/// <summary>
/// Mod hot-reload: mods can be changed while the game is running, without a restart.
/// Re-mounts every mod tree into Engine_GameAssets, then refreshes what the game reads
/// from that mount: settings, input bindings, morphs, FX recipes, mod data, UI templates,
/// Godot's database views, the HUD, Godot scripts, the guest's
/// particle bank, front-end Lua, textures and the guest's databases. What still needs a
/// relaunch is named in the report.
/// </summary>
public static partial class ModRemount
	{
		/// <summary>
		/// As a prefix, this empties the handler and mask tables a previous run filled, so a rerun
		/// starts clean; the guard makes it do nothing when the Peldelix table does not exist.
		/// </summary>
		public const string LuaResetPrefix =
			"if Peldelix then Peldelix._handlers = {} Peldelix._masks = {} Peldelix._dirty = true end\n";

		/// <summary>
		/// Marks the state dirty again after the script body, so anything the script itself
		/// registered is flagged too.
		/// </summary>
		public const string LuaResetSuffix =
			"\nif Peldelix then Peldelix._dirty = true end\n";

		/// <summary>A finished remount's report.</summary>
		public sealed class Report
		{
			public bool Ok;
			public string Error = string.Empty;
			public string Warning = string.Empty;
			public string ModsRoot = string.Empty;
			public List<string> Mods = new();
			public int Files;
			/// <summary>Logical paths that changed in this mount — the raw material for
			/// the refresh classification, here and in the report.</summary>
			public List<string> Changed = new();
			public List<string> Refreshed = new();
			public List<(string Kind, string Reason, List<string> Paths)> Relaunch = new();
			public bool LuaRequested;
			public bool LuaQueued;
			public ulong LuaSeqBefore;
			public int LuaBytes;
			/// <summary>A note on the Lua pass; empty when there is nothing to say.</summary>
			public string LuaNote = string.Empty;

			public Dictionary<string, object?> ToJson() => new()
			{
				["ok"] = Ok,
				["error"] = Error,
				["warning"] = Warning,
				["modsRoot"] = ModsRoot,
				["mods"] = Mods,
				["files"] = Files,
				["changed"] = Changed,
				["refreshed"] = Refreshed,
				["relaunch"] = Relaunch.Select(r => new Dictionary<string, object?>
				{
					["kind"] = r.Kind,
					["reason"] = r.Reason,
					["paths"] = r.Paths,
				}).ToList(),
				["lua"] = new Dictionary<string, object?>
				{
					["requested"] = LuaRequested,
					["queued"] = LuaQueued,
					["seqBefore"] = LuaSeqBefore,
					["bytes"] = LuaBytes,
					["note"] = LuaNote,
				},
			};
		}

		/// <summary>
		/// Start a hot-reload: mount, then refresh. <paramref name="done"/> runs once with
		/// the report when the mount completes.
		///
		/// Returns false (nothing started) when the assets are not mounted or a mount is
		/// already running.
		/// </summary>
		public static bool Start(bool lua, Action<Report> done, out string error)
		{
			error = string.Empty;
			var assets = Engine_GameAssets.Instance;
			if (assets == null || !assets.IsMounted)
			{
				error = "the game's assets are not mounted";
				return false;
			}

			if (assets.IsMounting)
			{
				error = "a mount is already running";
				return false;
			}

			// Settings are reloaded before the remount begins, even when the remount then refuses
			// to start.
			ModSettings.Reload();
			// The value is discarded; All is read only for the side effect of reading it.
			_ = ModSettings.All;

			// Remount returns false when it cannot start; otherwise the callback runs later with
			// the outcome.
			if (!assets.Remount(outcome =>
			{
				Report report;
				try
				{
					report = Finish(outcome, lua);
				}
				catch (Exception ex)
				{
					// The mount itself succeeded; only the refresh exploded. Say so rather
					// than swallowing it — the mods ARE serving from the new tree.
					GD.PushError($"[mods] remount: {ex}");
					// Ok stays false here, although the new tree is already live.
					report = new Report
					{
						Error = "the new mount is served, but refreshing what it feeds failed: "
							+ ex.Message,
						ModsRoot = Engine_GameAssets.ModsRoot,
						Mods = outcome.Mods.ToList(),
						Changed = outcome.Changed.ToList(),
					};
				}

				// Runs whether Finish returned or threw, so the caller always gets exactly one
				// report.
				done(report);
			}))
			{
				// Lost a race between IsMounting and Remount — report it through the return,
				// because no outcome is coming.
				error = "a mount is already running";
				return false;
			}

			return true;
		}

		private static Report Finish(Engine_GameAssets.RemountOutcome outcome, bool lua)
		{
			var report = new Report
			{
				Ok = outcome.Ok,
				ModsRoot = Engine_GameAssets.ModsRoot,
				Mods = outcome.Mods.ToList(),
				Files = outcome.FileCount,
				Changed = outcome.Changed.ToList(),
				LuaRequested = lua,
			};

			if (!outcome.Ok)
			{
				// All-or-nothing: the previous mount is still serving.
				report.Error = string.IsNullOrEmpty(outcome.Failure)
					? "the mount failed — the previous mount is still served"
					: outcome.Failure + " — the previous mount is still served";
				return report;
			}

			// On a successful mount, Failure carries non-fatal trouble, so it becomes the warning
			// rather than the error.
			report.Warning = outcome.Failure;

			// These reload before anything is added to Refreshed, so the report lists only what
			// has already run.
			ModInput.Reload();
			Engine_ModMorphs.Reload();
			Engine_FxRecipes.Reload();
			Engine_TitleGame.Active.ReloadModData();
			Ui.Engine_UiTemplates.Reload();
			report.Refreshed.Add("settings (settings.json), pushed to the game again; the player's "
				+ "choices and live overrides stand");
			report.Refreshed.Add("input bindings (input.json)");
			report.Refreshed.Add("mod morphs (morphs.json): the Mirror's sliders and the weights the "
				+ "morph hook answers; a GDB record's new MorphTargets pair reaches a hero only when "
				+ "it is built again");
			report.Refreshed.Add("FX recipes (fx/recipes.json), re-dressed on the next frame");
			report.Refreshed.Add("spell and ability pages");
			report.Refreshed.Add("menu and screen templates (ui/templates.json); a screen "
				+ "already open takes them when it next opens");

			// Godot's views of the databases re-fetch on their next use.
			Engine_GameGdb.Invalidate();
			Engine_ItemIndex.Invalidate();
			Engine_WeaponIndex.Invalidate();
			Engine_ClothingIndex.Invalidate();
			Engine_EntityIndex.Invalidate();
			report.Refreshed.Add("text Godot draws (babel rows: menus, HUD, item names)");
			report.Refreshed.Add("Godot's database views (item, weapon, clothing and entity indexes)");

			var hud = Engine_HudView.Current;
			// The static may still point at a freed node, so validity is checked before Build.
			if (hud != null && GodotObject.IsInstanceValid(hud))
			{
				hud.Build();
				report.Refreshed.Add("HUD pieces (ui/hud.json), rebuilt");
			}

			// godot/*.gd: Start discards the live instance and installs the current file contents.
			var session = GameSession.Current;
			// Restarting scripts needs both a live session and a running guest; otherwise this
			// step is skipped silently.
			if (session != null && GodotObject.IsInstanceValid(session) && HostBridge.IsGuestUp)
			{
				ModGodot.Start(session);
				report.Refreshed.Add("Godot scripts (godot/*.gd), restarted");
			}

			// Presentation files (.bgf button masks, .fac document masks, .bsg frontend layouts).
			var presentation = report.Changed.Where(IsPresentationFile).ToList();
			if (presentation.Count > 0)
			{
				report.Relaunch.Add(("UI presentation files", "served from now on; their pattern books "
					+ "and the menus, boxes, books and HUD art built from them are not rebuilt until a relaunch",
					presentation));
			}

			// The guest's particle bank (fx/effects), re-read through the guest's own loader.
			if (Engine_FxModEffects.ReloadGuestBank(report.Changed))
			{
				report.Refreshed.Add("the guest's particle bank (fx/effects), read again by "
					+ "the guest's own loader on its next tick: every spawn after it takes "
					+ "the new effects, live ones finish with the old");
			}

			// The mods' front-end Lua.
			if (ModLua.RefreshFrontend(report.Changed))
			{
				report.Refreshed.Add("the mods' front-end Lua (mod/frontend.lua), run again in the "
					+ "front end's presentation before its next call");
			}

			var textures = report.Changed
				.Where(p => p.EndsWith(".tex", StringComparison.OrdinalIgnoreCase)).ToList();
			if (textures.Count > 0)
			{
				report.Refreshed.Add($"{RefreshTextures(textures)} texture(s) refreshed in place "
					+ $"({textures.Count} changed path(s))");
			}

			// Classify runs after the live refreshes, because it skips the kinds they already
			// handled.
			Classify(report);

			if (lua)
			{
				RunLua(report);
			}
			else if (report.Changed.Any(IsModLuaKey))
			{
				report.Relaunch.Add(("mod Lua", "init.lua or camera.lua changed; \"Reload mods + Lua\" runs it now, otherwise it runs at the next session",
					report.Changed.Where(IsModLuaKey).ToList()));
			}

			return report;
		}

		private static void Classify(Report report)
		{
			var models = new List<string>();
			var saveRelaunch = new List<string>();
			var other = new List<string>();

			foreach (var p in report.Changed)
			{
				var key = p.ToLowerInvariant();
				// Kinds refreshed or listed elsewhere are skipped, so no path is both refreshed and listed
				// for relaunch.
				if (key.EndsWith(".tex") || key.EndsWith(".babel") || IsModLuaKey(p)
					|| IsPresentationFile(p) || Peldelix.Fx.Engine_FxModEffects.IsGuestBankFile(p)
					|| ModLua.IsFrontendKey(p))
				{
					continue;
				}

				if (key.EndsWith(".mdl")) { models.Add(p); continue; }
				// A .gdb is re-read through the guest's own loader below.
				if (key.EndsWith(".gdb") || key.EndsWith(".gdb.tu")) continue;

				// Anything not matched above falls into "other files", so every remaining changed
				// path lands in some relaunch group.
				if (key.EndsWith(".save") || key.EndsWith(".save.tu")) saveRelaunch.Add(p);
				else other.Add(p);
			}

			if (models.Count > 0)
			{
				// A mesh already handed out is never rebuilt; flush the prop cache and the
				// shared material cache so new placements take the changed data.
				Engine_PropStreamer.ClearCache();
				Engine_MdlMaterial.ClearSharedCache();
				report.Relaunch.Add(("models", "a mesh already placed in the world or on a "
					+ "character is not rebuilt; relaunch to see it", models));
			}

			// All changed paths go to Apply, not just .gdb ones.
			var gdbReport = Peldelix.Gdb.GdbHotReload.Apply(report.Changed);
			if (gdbReport.Count > 0)
			{
				// Each gdb_reload line is one database the guest read again through its own
				// loader; the other lines revert rows no longer stated.
				var databases = gdbReport.Count(l => l.StartsWith("gdb_reload", StringComparison.Ordinal));
				var reverts = gdbReport.Count - databases;
				report.Refreshed.Add($"guest databases: {databases} database(s) read "
					+ $"again by the guest's own loader"
					+ (reverts > 0 ? $", {reverts} revert line(s) for rows no longer stated" : string.Empty)
					+ " — new lookups see added rows and properties, every held record "
					+ "takes the new values; a row the base never had stays until a relaunch");
			}

			if (saveRelaunch.Count > 0)
			{
				report.Relaunch.Add(("save layers", "the guest reads its .save layers once, at boot"
					+ ": Godot's views of them refresh now, the world's placements need a relaunch", saveRelaunch));
			}

			if (other.Count > 0)
			{
				report.Relaunch.Add(("other files", "served from now on; a file the guest has "
					+ "already loaded stays loaded until a relaunch", other));
			}
		}

		// "Reload mods + Lua": the new mount's init.lua runs again in the game's Lua now, through
		// the debug channel's Lua action, behind the reset that empties what the last run filled.
		private static void RunLua(Report report)
		{
			var text = Read(Engine_GameAssets.Instance, ModLua.InitKey);
			if (text.Length == 0)
			{
				report.LuaNote = "the new mount has no " + ModLua.InitKey;
				return;
			}
			if (!HostBridge.IsGuestUp || !HostBridge.IsInGame)
			{
				report.LuaNote = "no game is running; init.lua runs at the next session";
				return;
			}
			var chunk = LuaResetPrefix + text + LuaResetSuffix;
			// The result sequence before queueing, so a fresh result can be told from a stale one.
			report.LuaSeqBefore = HostBridge.DebugCallResult() is { } stale ? stale.Item1 : 0;
			report.LuaBytes = Encoding.UTF8.GetByteCount(chunk);
			report.LuaQueued = HostBridge.PostFrontEndAction("debug-lua:" + chunk) != 0;
			if (!report.LuaQueued)
			{
				report.LuaNote = "the game did not take the Lua";
			}
		}

		private static bool IsPresentationFile(string path)
			=> path.EndsWith(".bgf", StringComparison.OrdinalIgnoreCase)
				|| path.EndsWith(".fac", StringComparison.OrdinalIgnoreCase)
				|| path.EndsWith(".bsg", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Re-decode the .tex library entries a remount changed: the library refreshes what
		/// it tracks, then each changed path is mapped to its cached game:// keys (the exact
		/// key, then its lowercased twin) and any cached ImageTexture not yet refreshed is
		/// decoded again and updated in place. Returns how many held ImageTextures were
		/// rewritten.
		/// </summary>
		private static int RefreshTextures(IReadOnlyList<string> paths)
		{
			// This is seeded with what the library already refreshed, so those textures are not
			// decoded a second time. They still count in the result: two from the library plus one
			// cache hit gives 3.
			var refreshed = new HashSet<ImageTexture>(Engine_TexLibrary.Refresh(paths));

			foreach (var path in paths)
			{
				// Distinct means a path that is already lowercase is looked up once, not twice.
				foreach (var key in new[] { path, path.ToLowerInvariant() }.Distinct())
				{
					var cacheKey = "game://" + key;
					// HasCached avoids loading a resource that nobody holds yet.
					if (!ResourceLoader.HasCached(cacheKey))
					{
						continue;
					}

					switch (ResourceLoader.GetCachedRef(cacheKey))
					{
						// Only a held ImageTexture is rewritten; a failed or empty decode leaves
						// the old image in place.
						case ImageTexture texture
							when !refreshed.Contains(texture)
								&& Engine_TexLibrary.Decode(key, TexSemantic.Ui,
									Engine_BnkTextureLoader.ReadBytes, out _) is Image image
								&& !image.IsEmpty():
							{
								Engine_TextureUpload.SetImage(texture, image, true, false);
								refreshed.Add(texture);

								// Registering the texture with the library lets later library
								// refreshes update it without this cache walk.
								Engine_TexLibrary.TrackUi(key, texture,
									Engine_BnkTextureLoader.ReadBytes, false);
								break;
							}
					}
				}
			}

			return refreshed.Count;
		}

		private static string Read(Peldelix.Assets.Engine_GameAssets? assets, string key)
		{
			var data = assets?.ReadAllBytes(key);
			// A missing file, a zero-length file or a null assets object all read as an empty
			// string.
			return data is { Length: > 0 } ? Encoding.UTF8.GetString(data) : string.Empty;
		}

		/// <summary>Mods own init.lua and camera.lua.</summary>
		private static bool IsModLuaKey(string path)
			=> path.Equals("peldelix/mod_init.lua", StringComparison.OrdinalIgnoreCase)
				|| path.Equals("peldelix/mod_camera.lua", StringComparison.OrdinalIgnoreCase);
	}
