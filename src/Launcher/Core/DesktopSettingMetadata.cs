/*
 * Turns each runtime cvar definition into a SettingPresentation for the desktop settings panel:
 * tab, section heading, tier, label, sort order, and optional description, numeric range, parent
 * key or handler flags. Classify runs ClassifyShared and then passes the definition and that
 * result to AndroidSettingsLayout.Present. Label and IsContextuallyVisible both go through
 * Classify. ClassifyShared tries rules in a fixed order and the first match wins: the Explicit
 * name table, then name prefixes for key bindings and controller remaps, then categories, and
 * finally a category-based fallback. The only shared state is two static tables, GodotDefinedKeys
 * and Explicit, which are built during type initialization and only read afterwards.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Desktop tab/label policy over the shared classifier. The final
/// presentation is passed through <see cref="Peldelix.AndroidRuntime.AndroidSettingsLayout"/>,
/// and this class only adds the desktop-specific groupings (input devices,
/// display/audio hardware, key bindings).
/// </summary>
public static class DesktopSettingMetadata
{
	/// <summary>
	/// Short tab caption. It differs from TabFullName only for Keybindings ("Keys") and Developer
	/// ("Debug"). Any other enum value falls back to its enum member name through ToString, so a
	/// new SettingsTab member still gets text without a new case.
	/// </summary>
	public static string TabTitle(SettingsTab tab) => tab switch
	{
		SettingsTab.Display => "Display",
		SettingsTab.Graphics => "Graphics",
		SettingsTab.Gameplay => "Gameplay",
		SettingsTab.Controls => "Controls",
		SettingsTab.Keybindings => "Keys",
		SettingsTab.Developer => "Debug",
		_ => tab.ToString(),
	};

	/// <summary>
	/// Long tab heading used where there is room. It matches TabTitle except for Keybindings and
	/// Developer, and it uses the same ToString fallback for unlisted tabs.
	/// </summary>
	public static string TabFullName(SettingsTab tab) => tab switch
	{
		SettingsTab.Display => "Display",
		SettingsTab.Graphics => "Graphics",
		SettingsTab.Gameplay => "Gameplay",
		SettingsTab.Controls => "Controls",
		SettingsTab.Keybindings => "Keybindings",
		SettingsTab.Developer => "Debug & Profiling",
		_ => tab.ToString(),
	};

	/// <summary>Compact in-tab label (the panel header supplies context).</summary>
	public static string Label(RuntimeCVarDefinition definition) => Classify(definition).Label;

	/// <summary>
	/// Nothing is cached, so each call re-runs the whole rule chain. Callers see whatever Present
	/// returns, which may differ from ClassifyShared's raw result, so label and visibility logic
	/// should read this method's output rather than call ClassifyShared.
	/// </summary>
	public static SettingPresentation Classify(RuntimeCVarDefinition definition)
		=> Peldelix.AndroidRuntime.AndroidSettingsLayout.Present(definition, ClassifyShared(definition));

	/// <summary>
	/// Rules are tried top to bottom and the first match returns. Moving a block changes where
	/// settings land. For example, the Developer and non-Godot check sits after the Lighting and
	/// RexNet checks, so a non-Godot cvar in the Lighting category still goes to Graphics rather
	/// than the Developer tab.
	/// </summary>
	private static SettingPresentation ClassifyShared(RuntimeCVarDefinition definition)
	{
		// The lookup is an exact ordinal match on the full cvar name, so case or prefix variants
		// are not found here.
		if (Explicit.TryGetValue(definition.Name, out var explicitPresentation))
		{
			// A hit skips every later rule, including the GodotDefinedKeys test. A listed name
			// therefore lands in the Developer tab only if its table entry puts it there.
			return explicitPresentation;
		}

		// Every name with the key_ prefix goes to the Keybindings tab at Essential tier. The
		// category only decides whether it is treated as a mod binding or a built-in action.
		if (definition.Name.StartsWith("key_", StringComparison.Ordinal))
		{
			// Mod-supplied bindings are recognised by a category of the form "Controls: <mod>",
			// not by their name.
			if (definition.Category.StartsWith("Controls: ", StringComparison.Ordinal))
			{
				// "Controls".Length + 2 is 10, which skips the word, the colon and the following
				// space. For example, a category of "Controls: Foo" gives "Foo".
				var modName = definition.Category[("Controls".Length + 2)..];
				// Order 500 sorts mod binding sections after every built-in action, since
				// ClassifyKeyAction's highest order is 400.
				return new SettingPresentation(SettingsTab.Keybindings, $"Mod: {modName}", SettingTier.Essential, FormatModActionLabel(definition), Order: 500);
			}

			// The "key_" prefix is stripped before the lookup. For example, "key_sprint" becomes
			// "sprint", which maps to ("Movement", "Sprint (Hold)", 50).
			var (section, label, order) = ClassifyKeyAction(definition.Name["key_".Length..]);
			return new SettingPresentation(SettingsTab.Keybindings, section, SettingTier.Essential, label, Order: order);
		}

		// The remap label is "P1 " plus the rest of the name upper-cased with the invariant
		// culture. For example, "pad_p1_jump" gives "P1 JUMP". Order 400 puts this section before
		// Player 2's section at 500.
		if (definition.Name.StartsWith("pad_p1_", StringComparison.Ordinal))
		{
			return new SettingPresentation(SettingsTab.Controls, "Player 1 Controller Remap", SettingTier.Advanced, $"P1 {definition.Name["pad_p1_".Length..].ToUpperInvariant()}", Order: 400);
		}

		// Same shape as the Player 1 rule. It is tested separately because "pad_p2_" does not
		// start with "pad_p1_", and its higher order keeps the Player 2 section below Player 1.
		if (definition.Name.StartsWith("pad_p2_", StringComparison.Ordinal))
		{
			return new SettingPresentation(SettingsTab.Controls, "Player 2 Controller Remap", SettingTier.Advanced, $"P2 {definition.Name["pad_p2_".Length..].ToUpperInvariant()}", Order: 500);
		}

		// Player 1 and Player 2 names have already returned above, so only other pad_ names reach
		// this test. A pad_ name without a "Controls: " category does not match and falls through
		// to the category rules.
		if (definition.Name.StartsWith("pad_", StringComparison.Ordinal) && definition.Category.StartsWith("Controls: ", StringComparison.Ordinal))
		{
			// The same ten-character skip as the key binding branch, which strips "Controls: "
			// from the category.
			var modName = definition.Category[("Controls".Length + 2)..];
			// Order 600 sorts mod controller sections after both player remap sections.
			return new SettingPresentation(SettingsTab.Controls, $"{modName} (Controller)", SettingTier.Advanced, FormatModActionLabel(definition), Order: 600);
		}

		// The whole Lighting category goes to one Graphics section with HandledByLightingModal
		// set. This check comes before the GodotDefinedKeys test, so a Lighting cvar is placed
		// here even if it is not a Godot-defined name.
		if (definition.Category == "Lighting")
		{
			return new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows (Fine-Tuning)", SettingTier.Advanced, RuntimeSettingsModel.FormatDisplayName(definition), Order: 850, HandledByLightingModal: true);
		}

		// Both categories share one Gameplay section at Advanced tier. Like the Lighting rule, it
		// runs before the GodotDefinedKeys test.
		if (definition.Category is "RexNet" or "Multiplayer")
		{
			return new SettingPresentation(SettingsTab.Gameplay, "Online Network Tuning", SettingTier.Advanced, RuntimeSettingsModel.FormatDisplayName(definition), Order: 700);
		}

		// Catches the Developer category and every name missing from GodotDefinedKeys. As a
		// result, only Godot-defined names reach the category switch below.
		if (definition.Category == "Developer" || !GodotDefinedKeys.Contains(definition.Name))
		{
			// The section heading keeps the source category for non-Godot names. For example,
			// category "Audio" gives "Native Runtime & VFS (Audio)". Developer-category names
			// share "Additional Diagnostics".
			return new SettingPresentation(SettingsTab.Developer, definition.Category == "Developer" ? "Additional Diagnostics" : $"Native Runtime & VFS ({definition.Category})", SettingTier.Advanced, RuntimeSettingsModel.FormatDisplayName(definition), Order: 900);
		}

		// Fallback for Godot-defined names with no earlier match. Order 1000 is above every Order
		// in the Explicit table (whose highest is 840), so these entries sort after the curated
		// ones in shared sections such as "Advanced Display" and "Advanced Graphics". Any category
		// not listed in the switch goes to Gameplay.
		return definition.Category switch
		{
			"Display" => new SettingPresentation(SettingsTab.Display, "Advanced Display", SettingTier.Advanced, RuntimeSettingsModel.FormatDisplayName(definition), Order: 1000),
			"Textures" or "Video" => new SettingPresentation(SettingsTab.Graphics, "Advanced Graphics", SettingTier.Advanced, RuntimeSettingsModel.FormatDisplayName(definition), Order: 1000),
			"Controls" => new SettingPresentation(SettingsTab.Controls, "Additional Controls", SettingTier.Advanced, RuntimeSettingsModel.FormatDisplayName(definition), Order: 1000),
			_ => new SettingPresentation(SettingsTab.Gameplay, "Additional Options", SettingTier.Advanced, RuntimeSettingsModel.FormatDisplayName(definition), Order: 1000),
		};
	}

	/// <summary>
	/// Hides sub-settings whose parents are disabled, so the panel only
	/// shows what currently applies.
	/// </summary>
	public static bool IsContextuallyVisible(RuntimeCVarDefinition definition, IReadOnlyDictionary<string, string> values)
	{
		// Visibility is based on the full classified result, including anything Present changes,
		// not on the raw Explicit entry.
		var presentation = Classify(definition);
		// Settings without a parent key never depend on other values.
		if (presentation.ContextualParentKey is null)
		{
			return true;
		}

		// Children of the upscaler are shown only when it is FSR 1.0 or FSR 2.2.
		if (presentation.ContextualParentKey == "render_scaler")
		{
			// Surrounding whitespace is trimmed first and then double quotes, so a stored value of
			// ` "fsr2" ` becomes fsr2 and its children show. A missing key counts as "bilinear",
			// which hides them. The final comparison is case-sensitive.
			var upscaler = values.TryGetValue("render_scaler", out var rawUpscaler)
				? rawUpscaler.Trim().Trim('"')
				: "bilinear";
			return upscaler is "fsr" or "fsr2";
		}

		if (presentation.ContextualParentKey == "dynamic_sky_and_weather")
		{
			// A missing value counts as "false", so the sky and weather sub-settings stay hidden
			// until the parent is explicitly on. The value is passed through NormalizeBoolValue,
			// and only a "true" result makes the children visible.
			var enabled = values.TryGetValue("dynamic_sky_and_weather", out var rawEnabled) ? rawEnabled : "false";
			return RuntimeConfig.NormalizeBoolValue(enabled) == "true";
		}

		if (presentation.ContextualParentKey == "placed_light_shadows")
		{
			// This parent defaults the other way: a missing value counts as "true", so the
			// shadow-lamp limit shows unless the parent is explicitly off.
			var enabled = values.TryGetValue("placed_light_shadows", out var raw) ? raw : "true";
			return RuntimeConfig.NormalizeBoolValue(enabled) == "true";
		}

		// A parent key not handled above leaves the setting visible instead of hiding it.
		return true;
	}

	/// <summary>
	/// Builds a label for a mod binding. It prefers the description text before the first " on the
	/// ". For example, a description of "Open map on the Foo panel" gives "Open map". A match at
	/// position 0 is ignored, because that would produce an empty label.
	/// </summary>
	private static string FormatModActionLabel(RuntimeCVarDefinition definition)
	{
		var descriptionPrefixIndex = definition.Description.IndexOf(" on the ", StringComparison.Ordinal);
		if (descriptionPrefixIndex > 0)
		{
			return definition.Description[..descriptionPrefixIndex];
		}

		// Next it tries the part of the name after the first dot. For example, "key_foo.open_map"
		// is formatted as if its name were "open_map".
		var separatorIndex = definition.Name.IndexOf('.');
		// With no dot, or a dot as the last character, there is no usable suffix, so the full
		// definition is formatted unchanged.
		if (separatorIndex < 0 || separatorIndex + 1 >= definition.Name.Length)
		{
			return RuntimeSettingsModel.FormatDisplayName(definition);
		}

		// The with-expression formats a modified copy of the definition. The caller's definition
		// keeps its full name.
		return RuntimeSettingsModel.FormatDisplayName(definition with { Name = definition.Name[(separatorIndex + 1)..] });
	}

	/// <summary>
	/// Sort orders are grouped in hundreds by section: Movement 10–60, Combat &amp; Modes 110–190,
	/// Camera &amp; Interaction 210–250, Menus &amp; Item Slots 310–380, and any unknown action 400
	/// under "Other Actions". Matching is exact, and an unmatched name gets a label from
	/// PrettifyWords.
	/// </summary>
	private static (string Section, string Label, int Order) ClassifyKeyAction(string actionName) => actionName switch
	{
		"move_forward" => ("Movement", "Move Forward", 10),
		"move_back" => ("Movement", "Move Back", 20),
		"move_left" => ("Movement", "Strafe Left", 30),
		"move_right" => ("Movement", "Strafe Right", 40),
		"sprint" => ("Movement", "Sprint (Hold)", 50),
		"walk" => ("Movement", "Walk (Hold)", 60),

		"attack" => ("Combat & Modes", "Primary Attack / Charge", 110),
		"melee_mode" => ("Combat & Modes", "Switch to Melee Mode", 120),
		"magic_mode" => ("Combat & Modes", "Switch to Magic Mode", 130),
		"ranged_mode" => ("Combat & Modes", "Switch to Ranged Mode", 140),
		"melee" => ("Combat & Modes", "Direct Melee Attack", 150),
		"ranged" => ("Combat & Modes", "Direct Ranged Attack", 160),
		"magic" => ("Combat & Modes", "Direct Magic Cast", 170),
		"target_lock" => ("Combat & Modes", "Lock Target (Hold)", 180),
		"spells_menu" => ("Combat & Modes", "Spell Selection (Hold)", 190),

		"interact" => ("Camera & Interaction", "Interact / Confirm", 210),
		"expression_wheel" => ("Camera & Interaction", "Expression Wheel (Hold)", 220),
		"first_person" => ("Camera & Interaction", "First-Person View (Hold)", 230),
		"camera_mode" => ("Camera & Interaction", "Toggle Camera Distance", 240),
		"photo_mode" => ("Camera & Interaction", "Photo Mode", 250),

		"pause" => ("Menus & Item Slots", "Pause / Sanctuary Book", 310),
		"back" => ("Menus & Item Slots", "Menu Back", 320),
		"item_up" => ("Menus & Item Slots", "Item Slot Up (D-Pad Up)", 330),
		"item_down" => ("Menus & Item Slots", "Item Slot Down (D-Pad Down)", 340),
		"item_left" => ("Menus & Item Slots", "Item Slot Left (D-Pad Left)", 350),
		"item_right" => ("Menus & Item Slots", "Item Slot Right (D-Pad Right)", 360),
		"tab_prev" => ("Menus & Item Slots", "Previous Menu Tab", 370),
		"tab_next" => ("Menus & Item Slots", "Next Menu Tab", 380),

		_ => ("Other Actions", PrettifyWords(actionName), 400),
	};

	/// <summary>
	/// Turns a snake_case action name into title-cased words. For example, "quick_save" gives
	/// "Quick Save". Only the first letter of each word is upper-cased and the rest is kept as
	/// written.
	/// </summary>
	private static string PrettifyWords(string snake)
	{
		// Dropping empty entries removes doubled, leading or trailing underscores, so
		// "photo__mode" still gives two words. It also ensures each word has a first character for
		// the indexing below. A name that is exactly "key_" gives an empty array and an empty
		// label.
		var words = snake.Split('_', StringSplitOptions.RemoveEmptyEntries);
		for (var i = 0; i < words.Length; i++)
		{
			words[i] = char.ToUpperInvariant(words[i][0]) + words[i][1..];
		}
		return string.Join(' ', words);
	}

	/// <summary>
	/// Built once during type initialization. It decides whether a cvar with no explicit or prefix
	/// match is shown in its own category section or sent to the Developer tab.
	/// </summary>
	private static readonly HashSet<string> GodotDefinedKeys = BuildGodotDefinedKeys();

	/// <summary>
	/// The set uses ordinal comparison, matching the ordinal lookups elsewhere in this class. A
	/// name listed more than once in RuntimeCVarsGodot.Definitions is stored once, because
	/// HashSet.Add ignores duplicates.
	/// </summary>
	private static HashSet<string> BuildGodotDefinedKeys()
	{
		var set = new HashSet<string>(StringComparer.Ordinal);
		foreach (var definition in RuntimeCVarsGodot.Definitions)
		{
			set.Add(definition.Name);
		}
		return set;
	}

	/// <summary>
	/// Hand-curated presentations keyed by exact cvar name with ordinal comparison. Each entry
	/// overrides every other rule. The indexer initializer overwrites on a repeated key instead of
	/// throwing, so a later duplicate replaces an earlier one without warning. The
	/// ContextualParentKey values used in this table are render_scaler, dynamic_sky_and_weather and
	/// placed_light_shadows, which are the three parent keys IsContextuallyVisible knows how to
	/// evaluate. Orders only need to be unique within a section. corpse_max_count is placed in the
	/// fallback's "Advanced Graphics" section, and its Order of 685 sorts it before fallback
	/// entries at 1000.
	/// </summary>
	private static readonly Dictionary<string, SettingPresentation> Explicit = new(StringComparer.Ordinal)
	{
		["performance_preset"] = new SettingPresentation(SettingsTab.Graphics, "Presets", SettingTier.Essential, "Performance Preset", Description: "Overall rendering performance tier across upscaling, GI, shadows, fog, and LOD.", Order: 1, HandledByHeroOrComposite: true),
		["graphics_preset"] = new SettingPresentation(SettingsTab.Graphics, "Presets", SettingTier.Essential, "Graphics Preset", Description: "Overall mobile rendering quality preset.", Order: 2, HandledByHeroOrComposite: true),
		["lighting_model"] = new SettingPresentation(SettingsTab.Graphics, "Presets", SettingTier.Advanced, "Lighting Pipeline", Description: "Modern PBR lighting or Classic 2008 shader lighting (set together by Look).", Order: 705),
		["materials_modernized"] = new SettingPresentation(SettingsTab.Graphics, "Textures & Materials", SettingTier.Advanced, "Modernized Materials Master Switch", Description: "Master remaster material switch (set together by Look).", Order: 710),

		["fullscreen"] = new SettingPresentation(SettingsTab.Display, "Window & Monitor", SettingTier.Essential, "Exclusive Fullscreen", Order: 10, HandledByHeroOrComposite: true),
		["borderless"] = new SettingPresentation(SettingsTab.Display, "Window & Monitor", SettingTier.Essential, "Borderless Window", Order: 11, HandledByHeroOrComposite: true),
		["display_aspect"] = new SettingPresentation(SettingsTab.Display, "Window & Monitor", SettingTier.Essential, "Aspect Ratio", Description: "Filters the resolution list to match your display shape.", Order: 20),
		["display_resolution"] = new SettingPresentation(SettingsTab.Display, "Window & Monitor", SettingTier.Essential, "Resolution", Description: "Windowed size, or Match Window to render natively at whatever size you resize the window to.", Order: 30),
		["monitor"] = new SettingPresentation(SettingsTab.Display, "Window & Monitor", SettingTier.Essential, "Display Monitor", Description: "Which monitor fullscreen opens on (0 = primary display).", Range: new NumericRange(0.0, 7.0, 1.0), Order: 40),
		["vsync_mode"] = new SettingPresentation(SettingsTab.Display, "Frame Rate & Sync", SettingTier.Essential, "Vertical Sync (VSync)", Description: "Mailbox eliminates tearing without adding input latency; On locks to refresh rate.", Order: 50),
		["max_fps"] = new SettingPresentation(SettingsTab.Display, "Frame Rate & Sync", SettingTier.Essential, "Frame Rate Limit", Description: "Caps rendered FPS to save power and heat; simulation always runs at full speed.", Range: new NumericRange(0.0, 240.0, 5.0, Suffix: " FPS", ZeroText: "Uncapped"), Order: 60),

		["render_scaler"] = new SettingPresentation(SettingsTab.Display, "Upscaling & Anti-Aliasing", SettingTier.Essential, "Upscaler", Description: "FSR 1.0 & FSR 2.2 boost frame rate on high-DPI displays while keeping UI razor-sharp.", Order: 70),
		["fsr_quality"] = new SettingPresentation(SettingsTab.Display, "Upscaling & Anti-Aliasing", SettingTier.Essential, "FSR Quality Mode", Description: "Internal 3D resolution used by FSR before sharpening up to your window.", Order: 75, ContextualParentKey: "render_scaler"),
		["fsr_sharpness"] = new SettingPresentation(SettingsTab.Display, "Upscaling & Anti-Aliasing", SettingTier.Essential, "FSR Sharpness", Description: "0.0 is sharpest; 0.2 is the balanced default; higher values soften sharpening.", Range: new NumericRange(0.0, 2.0, 0.05), Order: 76, ContextualParentKey: "render_scaler"),
		["render_scale_percent"] = new SettingPresentation(SettingsTab.Display, "Upscaling & Anti-Aliasing", SettingTier.Essential, "3D Render Scale", Description: "Internal 3D resolution percentage (UI & HUD remain native 100%).", Range: new NumericRange(50.0, 200.0, 5.0, Suffix: "%"), Order: 80),
		["screen_space_aa"] = new SettingPresentation(SettingsTab.Display, "Upscaling & Anti-Aliasing", SettingTier.Essential, "Post-Process Anti-Aliasing", Description: "FXAA is fast and light; SMAA preserves sharper surface detail.", Order: 90),
		["msaa"] = new SettingPresentation(SettingsTab.Display, "Upscaling & Anti-Aliasing", SettingTier.Essential, "Multisample AA (MSAA)", Description: "Hardware geometry edge anti-aliasing.", Order: 100),
		["taa"] = new SettingPresentation(SettingsTab.Display, "Upscaling & Anti-Aliasing", SettingTier.Essential, "Temporal AA (TAA)", Description: "Smooths shimmering edges across frames (not needed when FSR 2.2 is active).", Order: 110),

		["ui_text_style"] = new SettingPresentation(SettingsTab.Display, "Interface", SettingTier.Essential, "HUD & Menu Font Style", Description: "Crisp original Xbox 360 pixel alignment or smooth modern font antialiasing.", Order: 120),

		["perf_overlay"] = new SettingPresentation(SettingsTab.Display, "Advanced Display", SettingTier.Advanced, "Performance Overlay on Startup (F3)", Description: "Shows live FPS, CPU/GPU frame time, draw calls, and VRAM (toggle anytime with F3).", Order: 510),
		["rendering_driver"] = new SettingPresentation(SettingsTab.Display, "Advanced Display", SettingTier.Advanced, "Graphics API", Description: "Direct3D 12 (required for Windows HDR) or Vulkan. Applies on next launch.", Order: 520),
		["render_thread"] = new SettingPresentation(SettingsTab.Display, "Advanced Display", SettingTier.Advanced, "Multi-Threaded Renderer", Description: "Runs Godot rendering on a dedicated thread. Applies on next launch.", Order: 530),
		["debanding"] = new SettingPresentation(SettingsTab.Display, "Advanced Display", SettingTier.Advanced, "Gradient Debanding", Description: "Subtle dithering to smooth sky and dark cave gradients.", Order: 540),
		["draw_latency_ticks"] = new SettingPresentation(SettingsTab.Display, "Advanced Display", SettingTier.Advanced, "Simulation Interpolation Latency", Description: "0 automatically tracks frame time; raise only if motion stutters.", Range: new NumericRange(0.0, 2.0, 0.05, Suffix: " ticks", ZeroText: "Auto"), Order: 550),

		["lighting_preset"] = new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows", SettingTier.Essential, "Lighting & Shadow Range", Description: "Controls torch/lamp draw reach, shadow fade distance, and contact AO resolution.", Order: 10),
		["sdfgi_enabled"] = new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows", SettingTier.Essential, "Global Illumination (SDFGI)", Description: "Real-time bounced sky and surface light. Turn off for a major FPS boost on integrated GPUs.", Order: 20),
		["volumetric_fog"] = new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows", SettingTier.Essential, "3D Volumetric Fog & Light Rays", Description: "Atmospheric light shafts through mist, trees, and cave openings.", Order: 30),
		["sun_shadows"] = new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows", SettingTier.Essential, "Directional Sun & Moon Shadows", Description: "Real-time cascading shadows from the sun and moon.", Order: 40),
		["placed_light_shadows"] = new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows", SettingTier.Essential, "Dynamic Torch & Lamp Shadows", Description: "Characters and creatures cast live shadows from nearby torches and street lamps.", Order: 50),
		["placed_shadow_limit"] = new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows", SettingTier.Essential, "Dynamic Shadowing Lamps", Description: "Maximum nearby torches and lamps casting live cubemap shadows at once (Low: 1, Balanced: 2, High: 4, Ultra: 8).", Range: new NumericRange(1.0, 8.0, 1.0, Suffix: " lamps"), Order: 52, ContextualParentKey: "placed_light_shadows"),
		["hdr_output"] = new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows", SettingTier.Essential, "HDR Display Output", Description: "Outputs unclamped high-dynamic-range highlights on supported HDR monitors.", Order: 60),
		["bloom_scale"] = new SettingPresentation(SettingsTab.Graphics, "Lighting & Shadows", SettingTier.Essential, "Bloom Intensity", Description: "Dreamy Fable highlight glow strength (0.25 is calibrated default; 0 turns scene bloom off).", Range: new NumericRange(0.0, 2.0, 0.05), Order: 70),

		["texture_upscaling_enabled"] = new SettingPresentation(SettingsTab.Graphics, "Textures & Materials", SettingTier.Essential, "HD Enhanced Textures", Description: "Enhances world, character, and UI textures at runtime while keeping disk cache.", Order: 110),
		["texture_orm_enabled"] = new SettingPresentation(SettingsTab.Graphics, "Textures & Materials", SettingTier.Essential, "Modern PBR Surface Detail", Description: "Derives cavity occlusion, roughness, and metallic reflections from shipped maps.", Order: 120),
		["anisotropic_filtering"] = new SettingPresentation(SettingsTab.Graphics, "Textures & Materials", SettingTier.Essential, "Anisotropic Filtering", Description: "Keeps cobblestones, roads, and floors crisp at oblique camera angles.", Order: 130),

		["entity_draw_distance_scale"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Character & NPC Draw Distance", Description: "Multiplier on how far townsfolk, enemies, and carried props stay visible (1x = Xbox 360).", Range: new NumericRange(0.5, 3.0, 0.25, Suffix: "x"), Order: 210),
		["prop_draw_distance_scale"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Scenery Draw Distance", Description: "Multiplier on foliage, rocks, and distant scenery draw distances (1x = Xbox 360).", Range: new NumericRange(0.5, 3.0, 0.25, Suffix: "x"), Order: 220),
		["cloth_distance_scale"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Cloth & Banner Wind Distance", Description: "Multiplier on how far banners, flags, and garments blow in the wind (1x = Xbox 360; 0 = Off).", Range: new NumericRange(0.0, 4.0, 0.25, Suffix: "x", ZeroText: "Off", ZeroIsFirst: true), Order: 222),
		["corpse_lifetime_seconds"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Corpse Persistence Time", Description: "How long fallen enemy and creature corpses remain visible before fading out (0 = original game; no upper cap in config).", Range: new NumericRange(0.0, 3600.0, 5.0, Suffix: "s", ZeroText: "Default", ZeroIsFirst: true), Order: 225),
		["fx_weapon_augment_always_active"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Continuous Weapon Augment Glow", Description: "Keeps elemental weapon augment particles active while walking and running.", Order: 230),
		["dynamic_sky_and_weather"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Dynamic Procedural Sky & Weather", Description: "Optional procedural sky dome with moving clouds, storms, and surface wetness.", Order: 240),
		["dynamic_sky_weather"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Weather Override", Order: 241, ContextualParentKey: "dynamic_sky_and_weather"),
		["dynamic_sky_time_of_day"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Time of Day Override", Order: 242, ContextualParentKey: "dynamic_sky_and_weather"),
		["dynamic_sky_surface_weather"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Rain Puddles & Snow Accumulation", Order: 243, ContextualParentKey: "dynamic_sky_and_weather"),
		["dynamic_sky_volumetric_clouds"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "3D Raymarched Clouds", Order: 244, ContextualParentKey: "dynamic_sky_and_weather"),
		["dynamic_sky_lighting_override"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Procedural Sunlight Override", Order: 245, ContextualParentKey: "dynamic_sky_and_weather"),
		["dynamic_sky_cloud_shadows"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Moving Cloud Shadows", Order: 246, ContextualParentKey: "dynamic_sky_and_weather"),
		["dynamic_sky_aurora"] = new SettingPresentation(SettingsTab.Graphics, "World Detail & Atmosphere", SettingTier.Essential, "Night Aurora", Order: 247, ContextualParentKey: "dynamic_sky_and_weather"),

		["texture_orm_height_enabled"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Surface Parallax Height Maps", Description: "Solves normal-map height for close-up cobblestone and brickwork depth.", Order: 610),
		["texture_orm_ao_strength_percent"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Material Cavity AO Strength", Range: new NumericRange(0.0, 100.0, 5.0, Suffix: "%"), Order: 620),
		["texture_orm_metallic_strength_percent"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Material Metallic Strength", Range: new NumericRange(0.0, 100.0, 5.0, Suffix: "%"), Order: 630),
		["texture_upscaling_model"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Texture Upscaler Filter", Order: 640),
		["texture_upscaling_when"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Texture Enhancement Timing", Order: 650),
		["texture_upscaling_workers"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Texture Upscaler Worker Threads", Range: new NumericRange(0.0, 4.0, 1.0, ZeroText: "Auto"), Order: 660),
		["texture_upscaling_weights"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Neural Upscaler Weights Name", Order: 670),
		["texture_cache_enabled"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Disk Texture Cache", Order: 680),
		["corpse_max_count"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Graphics", SettingTier.Advanced, "Max Persistent Corpses", Description: "Maximum fallen corpses kept in the active region before the oldest distant corpse fades early (0 = Auto; -1 = Unlimited).", Range: new NumericRange(0.0, 256.0, 4.0, ZeroText: "Auto", ZeroIsFirst: true), Order: 685),
		["texture_cache_max_mb"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Texture Cache Disk Limit", Range: new NumericRange(0.0, 32768.0, 512.0, Suffix: " MB", ZeroText: "Auto"), Order: 690),
		["texture_mipmap_bias"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Texture & Material Tuning", SettingTier.Advanced, "Texture Mipmap Bias", Range: new NumericRange(-1.0, 1.0, 0.05), Order: 700),

		["mesh_lod_pixels"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Mesh LOD Switch Threshold", Description: "Higher switches distant models to simpler meshes sooner (1.0 = Xbox 360).", Range: new NumericRange(0.5, 3.0, 0.25), Order: 720),
		["prop_cull_distance_scale"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Small Clutter Cull Scale", Range: new NumericRange(0.0, 2.0, 0.05, Suffix: "x", ZeroText: "Off"), Order: 730),
		["prop_cull_min_pixels"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Minimum Prop Screen Height", Range: new NumericRange(0.0, 16.0, 1.0, Suffix: " px", ZeroText: "Off"), Order: 740),
		["prop_fade_fraction"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Scenery Distance Fade Range", Range: new NumericRange(0.0, 0.5, 0.05), Order: 750),
		["tree_card_lod"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Thin Distant Tree Leaf Cards", Order: 760),
		["tree_card_far_levels"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Extra-Far Tree Crown Thinning", Order: 765),
		["tree_far_reach"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Maximum Tree Draw Distance", Range: new NumericRange(0.0, 1500.0, 50.0, Suffix: " m", ZeroText: "Level Default"), Order: 770),
		["tree_lod_bias"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Distant Tree LOD Bias", Range: new NumericRange(0.25, 2.0, 0.25), Order: 780),
		["terrain_lod_bias"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Terrain Geometry LOD Bias", Range: new NumericRange(0.25, 2.0, 0.25), Order: 790),
		["terrain_normal_maps"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Terrain Bump & Cavity Maps", Order: 800),
		["foliage_cell_metres"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Ground Foliage Cell Size", Range: new NumericRange(0.0, 64.0, 4.0, Suffix: " m", ZeroText: "Default (32 m)"), Order: 810),
		["cull_back_faces"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Solid Surface Back-Face Culling", Order: 820),
		["occlusion_culling"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Town Building Occlusion Culling", Description: "Experimental: skips geometry hidden behind solid town walls.", Order: 830),
		["fx_live_effects"] = new SettingPresentation(SettingsTab.Graphics, "Advanced Geometry & Culling", SettingTier.Advanced, "Dynamic Combat & Spell Particle FX", Order: 840),

		["decorate_mode_enabled"] = new SettingPresentation(SettingsTab.Gameplay, "Features & Media", SettingTier.Essential, "Home Redecorate Free Placement", Description: "Allows free furniture placement inside owned homes via the Redecorate option.", Order: 10),
		["video_skip"] = new SettingPresentation(SettingsTab.Gameplay, "Features & Media", SettingTier.Essential, "Skip Cutscene Videos on Click / A", Description: "Lets left click or the controller A button skip skippable fullscreen movies.", Order: 20),
		["pubgame_vector_shapes"] = new SettingPresentation(SettingsTab.Gameplay, "Features & Media", SettingTier.Essential, "Sharp Vector Pub Games Artwork", Description: "Renders Keystone, Spinnerbox, and Fortune's Tower cleanly at any resolution.", Order: 30),
		["discord_presence"] = new SettingPresentation(SettingsTab.Gameplay, "Features & Media", SettingTier.Essential, "Discord Rich Presence", Description: "Displays the current game and region on your Discord profile.", Order: 40),

		["coop_split_screen"] = new SettingPresentation(SettingsTab.Gameplay, "Co-op & Online Multiplayer", SettingTier.Essential, "Split-Screen Local Co-op", Description: "Gives each local player an independent camera and half of the screen.", Order: 110),
		["coop_split_screen_orientation"] = new SettingPresentation(SettingsTab.Gameplay, "Co-op & Online Multiplayer", SettingTier.Essential, "Split-Screen Orientation", Order: 120),
		["rexnet"] = new SettingPresentation(SettingsTab.Gameplay, "Co-op & Online Multiplayer", SettingTier.Essential, "RexNet Online Orbs & Co-op", Description: "Enables peer-to-peer online multiplayer and friend orbs.", Order: 130),
		["rexnet_display_name"] = new SettingPresentation(SettingsTab.Gameplay, "Co-op & Online Multiplayer", SettingTier.Essential, "Online Display Name", Description: "Name shown to friends in RexNet multiplayer.", Order: 140),

		["video_skip_after"] = new SettingPresentation(SettingsTab.Gameplay, "Advanced Gameplay & Network", SettingTier.Advanced, "Movie Skip Safety Delay", Range: new NumericRange(0.0, 3.0, 0.05, Suffix: " s"), Order: 510),
		["pubgame_raster_scale_percent"] = new SettingPresentation(SettingsTab.Gameplay, "Advanced Gameplay & Network", SettingTier.Advanced, "Pub Games Bitmap Scale (Fallback)", Range: new NumericRange(0.0, 250.0, 25.0, Suffix: "%", ZeroText: "Match Window"), Order: 520),
		["rexnet_bootstrap"] = new SettingPresentation(SettingsTab.Gameplay, "Advanced Gameplay & Network", SettingTier.Advanced, "RexNet DHT Bootstrap Nodes", Order: 530),

		["mouse_sensitivity"] = new SettingPresentation(SettingsTab.Controls, "Mouse & Camera", SettingTier.Essential, "Mouse Look Sensitivity", Description: "Camera rotation speed with the mouse (1.0x = default).", Range: new NumericRange(0.1, 4.0, 0.05, Suffix: "x"), Order: 10),
		["mouse_zoom_sensitivity"] = new SettingPresentation(SettingsTab.Controls, "Mouse & Camera", SettingTier.Essential, "Zoom-Scaled Aim Sensitivity", Description: "Scales mouse look speed proportionally to FOV when aiming down zoomed sights.", Order: 15),
		["mouse_input"] = new SettingPresentation(SettingsTab.Controls, "Mouse & Camera", SettingTier.Essential, "Enable Mouse Camera & Menu Input", Description: "Turn off to play purely on controller or keyboard without mouse capture.", Order: 20),
		["mouse_lock"] = new SettingPresentation(SettingsTab.Controls, "Mouse & Camera", SettingTier.Essential, "Confine Mouse Cursor to Window", Description: "Locks the cursor inside the game window during active gameplay.", Order: 30),
		["camera_invert_y"] = new SettingPresentation(SettingsTab.Controls, "Mouse & Camera", SettingTier.Essential, "Invert Camera Vertical (Y-Axis)", Order: 40),
		["camera_invert_x"] = new SettingPresentation(SettingsTab.Controls, "Mouse & Camera", SettingTier.Essential, "Invert Camera Horizontal (X-Axis)", Order: 50),

		["controller_vibration"] = new SettingPresentation(SettingsTab.Controls, "Controller & Prompts", SettingTier.Essential, "Controller Rumble / Vibration", Order: 110),
		["glyph_style"] = new SettingPresentation(SettingsTab.Controls, "Controller & Prompts", SettingTier.Essential, "Button Prompt Style", Description: "Auto-detects Xbox, PlayStation, or Switch controllers, or locks one icon set.", Order: 120),
		["glyph_pack"] = new SettingPresentation(SettingsTab.Controls, "Custom Prompts", SettingTier.Advanced, "Custom Button Glyph Pack Folder", Order: 350),

		["tracy"] = new SettingPresentation(SettingsTab.Developer, "Profiling & Frame Capture", SettingTier.Essential, "Tracy Frame Profiler", Description: "Enables live CPU/GPU telemetry zones for attachment with the Tracy profiler.", Order: 10),
		["tracy_advanced"] = new SettingPresentation(SettingsTab.Developer, "Profiling & Frame Capture", SettingTier.Essential, "Tracy Call-Stack Sampling", Description: "Enables high-detail call-stack sampling inside Tracy captures.", Order: 15),
		["gpu_profile"] = new SettingPresentation(SettingsTab.Developer, "Profiling & Frame Capture", SettingTier.Essential, "Log Per-Pass GPU Timings", Order: 20),
		["hitch_log_ms"] = new SettingPresentation(SettingsTab.Developer, "Profiling & Frame Capture", SettingTier.Essential, "Frame Hitch Warning Threshold", Range: new NumericRange(0.0, 500.0, 10.0, Suffix: " ms", ZeroText: "Off"), Order: 25),
		["renderdoc"] = new SettingPresentation(SettingsTab.Developer, "Profiling & Frame Capture", SettingTier.Essential, "Arm RenderDoc Capture Layer (F12)", Order: 30),
		["renderdoc_path"] = new SettingPresentation(SettingsTab.Developer, "Profiling & Frame Capture", SettingTier.Essential, "RenderDoc Installation Path", Order: 35),

		["developer_menu_enabled"] = new SettingPresentation(SettingsTab.Developer, "Debug Overlays & Inspection", SettingTier.Essential, "In-Game Developer Menu (F6)", Order: 50),
		["lighting_debug_view"] = new SettingPresentation(SettingsTab.Developer, "Debug Overlays & Inspection", SettingTier.Essential, "Lighting Term Debug View", Order: 55),
		["debug_channel"] = new SettingPresentation(SettingsTab.Developer, "Debug Overlays & Inspection", SettingTier.Essential, "Loopback Debug Channel", Order: 60),
		["postfx_dump_period"] = new SettingPresentation(SettingsTab.Developer, "Debug Overlays & Inspection", SettingTier.Essential, "Post-FX Histogram Log Interval", Order: 65),
		["postfx_flicker_trap"] = new SettingPresentation(SettingsTab.Developer, "Debug Overlays & Inspection", SettingTier.Essential, "Luminance Jump Flicker Trap", Order: 70),
		["fx_live_report"] = new SettingPresentation(SettingsTab.Developer, "Debug Overlays & Inspection", SettingTier.Essential, "Periodic Live Particle Census Log", Order: 75),

		["log_level"] = new SettingPresentation(SettingsTab.Developer, "Logging & Trace Diagnostics", SettingTier.Essential, "Runtime Log Verbosity", Order: 110),
		["log_verbose"] = new SettingPresentation(SettingsTab.Developer, "Logging & Trace Diagnostics", SettingTier.Essential, "Verbose Trace Logging", Order: 115),
		["log_noisy"] = new SettingPresentation(SettingsTab.Developer, "Logging & Trace Diagnostics", SettingTier.Essential, "High-Frequency Noisy Logs", Order: 120),
		["lua_trace_script_loads"] = new SettingPresentation(SettingsTab.Developer, "Logging & Trace Diagnostics", SettingTier.Essential, "Trace Lua Script Loads", Order: 125),
		["vfs_trace_loose_assets"] = new SettingPresentation(SettingsTab.Developer, "Logging & Trace Diagnostics", SettingTier.Essential, "Trace Loose Asset Overrides", Order: 130),
		["vfs_trace_vfs"] = new SettingPresentation(SettingsTab.Developer, "Logging & Trace Diagnostics", SettingTier.Essential, "Trace VFS & Bank Streams", Order: 135),
		["xam_trace_msgs"] = new SettingPresentation(SettingsTab.Developer, "Logging & Trace Diagnostics", SettingTier.Essential, "Trace XAM App Messages", Order: 140),

		["log_file"] = new SettingPresentation(SettingsTab.Developer, "Log File & Rotation", SettingTier.Advanced, "Custom Log File Path", Order: 180),
		["log_flush_interval"] = new SettingPresentation(SettingsTab.Developer, "Log File & Rotation", SettingTier.Advanced, "Periodic Log Flush Interval", Range: new NumericRange(0.0, 60.0, 1.0, Suffix: " s", ZeroText: "Default"), Order: 185),
		["log_max_file_size_mb"] = new SettingPresentation(SettingsTab.Developer, "Log File & Rotation", SettingTier.Advanced, "Max Log File Size", Range: new NumericRange(1.0, 100.0, 1.0, Suffix: " MB"), Order: 190),
		["log_max_files"] = new SettingPresentation(SettingsTab.Developer, "Log File & Rotation", SettingTier.Advanced, "Rotated Log Files Kept", Range: new NumericRange(1.0, 100.0, 1.0), Order: 195),

		["shader_warmup_enabled"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Startup Shader Pipeline Warmup", Order: 210),
		["gc_heaps"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, ".NET GC Worker Heaps", Range: new NumericRange(0.0, 16.0, 1.0, ZeroText: "Single-Threaded"), Order: 220),
		["entity_skip_index"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Static Entity Walk Skip Index", Order: 230),
		["entity_still_reconcile_scale"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Still Entity Reconcile Interval", Range: new NumericRange(1.0, 8.0, 1.0, Suffix: "x"), Order: 240),
		["entity_create_budget_ms"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Per-Frame Entity Spawn Budget", Range: new NumericRange(0.0, 20.0, 0.5, Suffix: " ms", ZeroText: "Legacy (8/frame)"), Order: 250),
		["far_rig_pose_hz"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Distant Character Pose Rate", Range: new NumericRange(0.0, 30.0, 0.5, Suffix: " Hz", ZeroText: "Default"), Order: 260),
		["far_rig_pose_spread"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Stagger Distant Character Poses", Order: 265),
		["loh_compaction_defer_seconds"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Deferred LOH Compaction Delay", Range: new NumericRange(0.0, 120.0, 5.0, Suffix: " s", ZeroText: "Immediate on Load"), Order: 270),
		["hero_texture_sources_mb"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Hero Morph Texture Cache Cap", Range: new NumericRange(0.0, 2048.0, 64.0, Suffix: " MB", ZeroText: "Unlimited"), Order: 280),
		["anim_collapse_constant_tracks"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Collapse Constant Animation Tracks", Order: 290),
		["fx_cpu_fastpaths"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Particle FX CPU Fast Paths", Order: 300),
		["fx_no_depth_reads"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Skip Soft-Edge Depth Reads in FX", Order: 310),
		["sky_radiance_lean"] = new SettingPresentation(SettingsTab.Developer, "Engine & Streaming Internals", SettingTier.Advanced, "Lean Sky Radiance Reflection Map", Order: 320),
	};
}
