/*
 * Builds the ordered table of setting definitions the launcher's runtime cvars are drawn from,
 * plus the rows generated for key bindings, controller remaps and controls that mods declare. Each
 * definition carries a name, heading, value type, default held as text, description, optional
 * choice list and optional owning game folder. Definitions is assembled once, at class
 * initialization, from literal entries interleaved with sequences spread in from
 * RuntimeCVarsAndroid and from the two private generators, so list order is exactly source order.
 * Mod rows are not part of Definitions: ModBindings builds them on demand by walking every
 * registered title, choosing a mods folder for it, mapping mod names to display titles and labels,
 * and turning each declared action into keyboard and pad rows. A title whose mods throw while
 * being read is logged and skipped without losing the others.
 */
using Godot;
using OperatingSystem = System.OperatingSystem;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Mods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldelix.Launcher.Core;

/// <summary>Names, defaults and descriptions of the runtime cvars.</summary>
public static class RuntimeCVarsGodot
{
    /// <summary>
    /// The heading for the texture, material, cache and pub-game rows, despite the unqualified
    /// name; the other headings below carry their topic in the constant's name. Being const, these
    /// strings are fixed at compile time, so they can be used anywhere in the Definitions
    /// initializer without any dependency on static field order.
    /// </summary>
    public const string Category = "Textures";
    /// <summary>
    /// Heading for diagnostic and tooling rows such as developer_menu_enabled,
    /// shader_warmup_enabled, lighting_debug_view, hitch_log_ms, debug_channel, the tracy pair and
    /// the postfx dumps. shader_warmup_enabled sits here too even though it defaults to on.
    /// </summary>
    public const string DeveloperCategory = "Developer";
    /// <summary>
    /// Heading for sun, placed-light, HDR, ambient, fog, ambient occlusion, tone and bloom rows.
    /// Not every lighting-flavoured row uses it: cull_back_faces and the dynamic_sky_ rows are
    /// filed under VideoCategory, and fx_additive_gain is filed here.
    /// </summary>
    public const string LightingCategory = "Lighting";
    /// <summary>
    /// Heading for the movie-skip pair, cull_back_faces and every dynamic_sky_ row. Since rows are
    /// grouped by this string rather than by their position in the list, a Video row placed among
    /// lighting rows still lands under the Video heading.
    /// </summary>
    public const string VideoCategory = "Video";
    /// <summary>
    /// Heading for window, presentation, draw-distance, culling, anti-aliasing, memory and effects
    /// tuning rows, the largest group in the table. Each row's Category is this exact string, so
    /// renaming the constant's value regroups all of them at once.
    /// </summary>
    public const string DisplayCategory = "Display";
    /// <summary>
    /// Heading string for the single presence row, discord_presence. The constant's value and its
    /// name differ, so code that looks for the heading by text must use the value, not the name.
    /// </summary>
    public const string PresenceCategory = "Discord";
    /// <summary>
    /// Plain "Controls" heading for the decorate, camera, mouse, vibration, glyph, key_ and
    /// controller remap rows. Mod rows use ModControlsCategory instead, whose "Controls: " prefix
    /// keeps every mod heading distinct from this one; a mod titled "Controls" would still produce
    /// "Controls: Controls", not this string.
    /// </summary>
    public const string ControlsCategory = "Controls";
    /// <summary>
    /// Heading for the two local co-op split-screen rows, both of which are tied to Fable2LocalCoop
    /// through ForGame.
    /// </summary>
    public const string MultiplayerCategory = "Multiplayer";

    /// <summary>The game whose pub games the pub-game settings apply to.</summary>
    private static readonly string Fable2PubGames = Engine_Title.Fable2.Folder;

    /// <summary>
    /// A second name for the same folder string as Fable2PubGames, used by the split-screen rows
    /// and by the second player's controller remap rows. Both fields are static readonly rather
    /// than const, so they are assigned in textual order during class initialization; they must
    /// stay above Definitions, or the collection would be built while they are still null and every
    /// row that uses them would silently get a null ForGame.
    /// </summary>
    private static readonly string Fable2LocalCoop = Engine_Title.Fable2.Folder;

    /// <summary>
    /// The full list of built-in settings, built once when the class is first touched. Literal
    /// entries and the spread sequences (".." elements) are concatenated in the order written,
    /// which is the order any caller iterating the list sees. Every DefaultValue is text whatever
    /// the Type: "true"/"false" for Bool, digits for Int, decimal text for Double. Options, where
    /// present, is a comma list whose items are either a bare value or a value and label joined by
    /// "|". Apart from ForGame, each row's default is fixed for the process; rendering_driver's
    /// default is chosen here once by asking whether the host is Windows.
    /// </summary>
    public static readonly IReadOnlyList<RuntimeCVarDefinition> Definitions =
    [
        new(
            Name: "decorate_mode_enabled",
            Category: ControlsCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Enable free furniture placement through an owned home's Redecorate option. Furniture layouts are kept with the character's save.",
            Options: null,
            ForGame: Engine_Title.Fable2.Folder
        ),
        new(
            Name: "materials_modernized",
            Category: Category,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description:
                "The remaster switch: modernized textures and materials, or the game exactly as it shipped. "
              + "Off restores the original look — no upscaling, no occlusion, no metallic, no parallax. "
              + "Everything below follows this unless set explicitly.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_upscaling_enabled",
            Category: Category,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description:
                "Enhance textures at runtime. Off keeps the original assets exactly as shipped. "
              + "Follows materials_modernized unless set.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_upscaling_model",
            Category: Category,
            Type: RuntimeCVarType.String,
            DefaultValue: "resample",
            Description: "Which upscaler to use: 'resample' is the built-in classical filter, 'realesrgan' the neural one (falls back to resample if unavailable).",
            Options: "resample,realesrgan",
            ForGame: null
        ),
        new(
            Name: "texture_upscaling_workers",
            Category: Category,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description: "Textures enhanced at once; 0 picks half the CPU cores. Clamped to 1-4 — measured to stop scaling past four.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_upscaling_weights",
            Category: Category,
            Type: RuntimeCVarType.String,
            DefaultValue: "realesr-general-x4v3",
            Description: "Base name of the neural weights beside the build (.param/.bin). The scale is read from this name.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_upscaling_when",
            Category: Category,
            Type: RuntimeCVarType.String,
            DefaultValue: "boot",
            Description:
                "When textures are enhanced — all of them: props, UI and terrain alike. "
              + "'boot' prepares the whole game behind the start-up screen, so everything is sharp from the first frame; "
              + "'play' spreads the cost through play — props and menus sharpen moments after they appear, "
              + "terrain pays a longer FIRST load per region; 'off' turns enhancement off everywhere.",
            Options: "boot,play,off",
            ForGame: null
        ),
        new(
            Name: "texture_orm_enabled",
            Category: Category,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description:
                "Modernized materials: occlusion, roughness, metallic and height packed into one ORM texture, "
              + "all four derived from the shipped maps. Off falls back to the original specular-only shading. "
              + "Follows materials_modernized unless set. Applies at the next level load, not immediately.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_orm_ao_strength_percent",
            Category: Category,
            Type: RuntimeCVarType.Int,
            DefaultValue: "50",
            Description:
                "How strongly cavity occlusion derived from the normal map fills the ORM's red channel. "
              + "0 disables it; the original game applies no occlusion at all.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_orm_metallic_strength_percent",
            Category: Category,
            Type: RuntimeCVarType.Int,
            DefaultValue: "100",
            Description:
                "How strongly a metallic channel is derived from the specular map's colour, which is a "
              + "Fresnel term in all but name — bright and coloured is metal, grey and dim is not. 0 disables it. "
              + "About a fifth of the game's specular maps describe metal; the rest are untouched whatever this says. "
              + "Needs texture_orm_enabled.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_orm_height_enabled",
            Category: Category,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description:
                "Solve a height field from the normal map into the ORM's alpha channel, so surfaces can take parallax. "
              + "89.8% of materials have a normal map to derive it from. Off buys back half the ORM's bytes — "
              + "a varying alpha forces a larger block format. Needs texture_orm_enabled.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_cache_enabled",
            Category: Category,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Keep decoded and enhanced textures on disk so the work happens once per asset.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_cache_max_mb",
            Category: Category,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description: "Disk the texture cache may hold; 0 picks 4 GB, or 12 GB with upscaling on. The oldest entries are evicted above it.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "pubgame_vector_shapes",
            Category: Category,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description:
                "Draw the pub games (Keystone and friends) as vector geometry, so their artwork is sharp at any "
              + "window size. Off falls back to drawing it into bitmaps at the size it was authored at, which is "
              + "softer, slower and uses more memory.",
            Options: null,
            ForGame: Fable2PubGames
        ),
        new(
            Name: "pubgame_raster_scale_percent",
            Category: Category,
            Type: RuntimeCVarType.Int,
            DefaultValue: "100",
            Description:
                "How sharply the pub games (Keystone and friends) draw their Flash artwork. 100 is the size it was "
              + "authored at; 0 follows the window. Higher is sharper but slower to load — Keystone measures "
              + "4.6 s and 109 MB at 100, and 11.9 s and 348 MB at 250, because the artwork is drawn on the CPU. "
              + "Ignored unless pubgame_vector_shapes is off.",
            Options: null,
            ForGame: Fable2PubGames
        ),
        // Developer menu
        new(
            Name: "developer_menu_enabled",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description:
                "Show the Peldelix debug overlay in game — guest state, the save loader and the Lua console. "
              + "Off is the shipping default; the overlay is a development fixture and draws over the game's own UI.",
            Options: null,
            ForGame: Engine_Title.Fable2.Folder
        ),
        new(
            Name: "display_aspect",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "16:9",
            Description: "The shape of the window. Picking one narrows the resolution list below to the sizes that match it, the way a modern game's video options do.",
            Options: "16:9,16:10,4:3,21:9,32:9",
            ForGame: null
        ),
        new(
            Name: "display_resolution",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "1280x720",
            Description: "The window size, chosen from the sizes that fit the aspect ratio above. This replaces typing a width and a height by hand.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.GraphicsPreset,
        new(
            Name: "performance_preset",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "balanced",
            Description:
                "Overall desktop rendering performance preset: Low (iGPU), Balanced, High, Ultra, or Custom. "
              + "Adjusts resolution scaling, global illumination, sun and lamp shadow budgets, volumetric fog, "
              + "and draw detail together without changing your chosen Look or texture enhancement.",
            Options: "low|Low (iGPU),balanced|Balanced,high|High,ultra|Ultra,custom|Custom",
            ForGame: null
        ),
        new(
            Name: "performance_preset_revision",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "1",
            Description:
                "The desktop performance preset revision these settings were last written from.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "max_fps",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description: "Frame rate cap. 0 is uncapped, which with vsync off will run the GPU as hard as it can. The SIMULATION is not affected: the guest advances on its own fixed step and only the drawing rate changes.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.FpsCounter,
        new(
            Name: "ui_text_style",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "console",
            Description:
                "How menu and HUD text is drawn. 'Xbox 360' draws it as thin as the console did: each glyph on "
              + "whole pixels and its edges blended as the 360 blended them. 'Smooth' draws the font's own "
              + "antialiased edges, softer and slightly heavier. Takes effect the next time the game starts.",
            Options: "console|Xbox 360,smooth|Smooth",
            ForGame: Engine_Title.Fable2.Folder
        ),
        new(
            Name: "vsync_mode",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "mailbox",
            Description:
                "How frames meet the display. 'mailbox' shows the newest finished frame at each refresh with no tearing "
              + "and no cap at a fraction of the refresh rate; 'on' waits for every refresh, so a frame that misses one "
              + "shows at half the rate; 'adaptive' waits when the frame is fast and tears when it is slow; 'off' draws "
              + "as fast as it can and may tear. Where the driver has no mailbox it falls back to 'adaptive', and to "
              + "'on' only if that is missing too.",
            Options: "mailbox|Mailbox,on|On,adaptive|Adaptive,off|Off",
            ForGame: null
        ),
        new(
            Name: "draw_latency_ticks",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0",
            Description:
                "How far behind the game's simulation the picture is drawn, in 1/15 s ticks. The 360 drew half a tick "
              + "behind. 0 follows the frame time: half a tick plus one frame, so a faster display draws closer to "
              + "the simulation. A fixed value below what the frame time allows makes motion hold and step instead of "
              + "gliding; above 1.5 adds lag for nothing.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "rendering_driver",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: OperatingSystem.IsWindows() ? "d3d12" : "vulkan",
            Description: "The graphics API Godot draws the game with. Windows offers Direct3D 12 (required for HDR) or Vulkan; everywhere else it is Vulkan. Takes effect at the next launch.",
            Options: "d3d12|Direct3D 12,vulkan|Vulkan",
            ForGame: null
        ),
        new(
            Name: "render_thread",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Run Godot's renderer on its own thread, so the frame costs the longer of the game update and the draw rather than their sum. Godot marks this mode experimental; off follows Godot's default. Takes effect at the next launch.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.RenderThread,
        new(
            Name: "gpu_profile",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Print Godot's own per-pass GPU profile once a second to the log: shadows, opaque, sky, transparent, SDFGI, fog and tonemap, each with its GPU and CPU milliseconds. The engine's `--gpu-profile`; costs a little per frame while on. Takes effect at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "perf_overlay",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Show the live performance overlay from the start: frame rate, frame time, the main thread, the render thread's CPU and GPU time, draw calls, video memory, and Godot's per-pass GPU split when gpu_profile is on. F3 toggles it in game either way. Costs nothing measurable; it redraws its text four times a second.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "renderdoc",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Arm RenderDoc's Vulkan capture layer for the game: F12 or the debug channel's `capture` op writes a frame capture (.rdc) into the user data folder's captures/. Needs a RenderDoc install (renderdoc_path, or renderdoccmd on PATH, or one under ~/.local/share/peldelix/renderdoc). NOT FOR PLAY: the layer costs most of the render thread even when nothing is being captured (measured 66 -> 15 fps), so turn it on for a capture session only. Takes effect at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            // An empty value searches the usual install places; a path overrides the search outright.
            Name: "renderdoc_path",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "",
            Description: "The unpacked RenderDoc directory (the one holding bin/ and lib/), when it is not on PATH or under ~/.local/share/peldelix/renderdoc. Empty searches those.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "gc_heaps",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "4",
            Description: "How many threads the .NET garbage collector works with. Each collection stops the game while it runs; with one thread that was a 25-55 ms hitch every few seconds in town. 0 uses the single-threaded collector. Takes effect at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "mesh_lod_pixels",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1",
            Description:
                "When a model switches to its coarser versions, in the shadow passes too. 1 follows the 360 "
              + "exactly: the game's own rule, a model's reference size against a twentieth of the screen height per "
              + "level, at any resolution. Below 1 holds the full model longer (0.5 switches at half the distance's "
              + "worth of size, twice as far away); above 1 switches sooner and cuts triangles on a slow GPU.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "prop_draw_distance_scale",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1",
            Description:
                "How far placed scenery draws, as a multiple of the distance the level data states for each placement. "
              + "1 is the 360's own distances: undergrowth about 40 m, rocks about 100 m, trees about 1 km. 2 doubles "
              + "them, at the cost of drawing more. Trees switch to their distant model at the same multiple.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "entity_draw_distance_scale",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "2",
            Description:
                "How far characters and the props they carry or trade draw, as a multiple of the distance each one's "
              + "game data states. 1 is the 360's own distances: most townsfolk 25-64 m, and their shadows stop there "
              + "too. 2 doubles them. You and your co-op partner are always drawn. Read at launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "cloth_distance_scale",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1",
            Description:
                "Multiplier on each entity's stated cloth simulation distance for blowing banners, market awnings, "
              + "flags, and character garments. 1.0 is the Xbox 360's stated range (~20-30 m); higher values animate "
              + "cloth further down streets and squares; 0 disables live cloth simulation. Hot-reloadable.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "corpse_lifetime_seconds",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "45",
            Description:
                "How long fallen physical enemy and creature corpses (skeletons, humans, monsters, animals) remain on "
              + "the ground before fading out, in seconds. 0 restores the original game's quick despawn; exploding "
              + "bugs and vanishing spirits are unaffected. No upper cap. Hot-reloadable.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "corpse_max_count",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description:
                "Maximum number of retained fallen corpses active in the current region before the oldest distant "
              + "corpse fades out early. 0 chooses an automatic cap scaled to corpse lifetime and platform; -1 allows "
              + "unlimited corpses.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "prop_fade_fraction",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0.15",
            Description: "The last share of a placement's draw distance over which it fades out rather than popping. The 360 faded rocks over 0.03 and cut undergrowth hard; 0.15 softens the edge at modern resolutions. 0 keeps the 360's own edges.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "tree_far_reach",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0",
            Description: "The farthest any tree draws, in metres, fading out over the last eighth. 0 keeps the level's own reach (about 1 km), where the 360 drew a flat card a tree and this draws the tree's distant model. Changes live.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "tree_lod_bias",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1",
            Description: "How soon the distant trees take their thinned levels, as Godot's level bias on each tree's far model: 0.5 switches each level at half the distance mesh_lod_pixels gives the rest of the scenery, 1 at the same. Only leaf cards are dropped; the trees near the camera keep the shared rule. Changes live.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "terrain_lod_bias",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1",
            Description: "How soon the ground takes its coarser levels (terrain_lod), as Godot's level bias on every ground chunk and distant landscape: 0.5 switches each level at half the distance, 1 as mesh_lod_pixels sets for everything else. Seams never open: the chunk borders are kept. Changes live.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "foliage_cell_metres",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0",
            Description: "The size of the cells ground foliage (grass, nettles, bracken) is drawn in, in metres. A cell is cut whole once its nearest plants are past their distance; smaller cells drop the far plants' geometry sooner with the same picture, at the cost of more draws. 0 keeps the 32 m of everything else. Applies to the next region loaded.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "prop_cull_min_pixels",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "4",
            Description: "Scenery smaller than this many pixels tall on a 1080-line display stops drawing and casting shadows, fading out over the last stretch. A railing post is culled past ~50 m, a two-metre rock past ~350 m. 0 draws every prop at any distance.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "prop_cull_distance_scale",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1",
            Description: "Scale factor for distance culling of non-building props and dressing by size (<0.5m: 45m, <1m: 60m, <1.5m: 90m, <2.5m: 120m, never past the range the game states). Buildings and large objects >=2.5m are excluded. 1 is default scale; higher values push culling further away; 0 disables size culling.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.OcclusionCulling,
        new(
            Name: "render_scale_percent",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "100",
            Description: "Renders the 3D world at this percentage of the window and scales it up, leaving the UI and text at full resolution. Below 100 buys frame rate on a GPU-bound machine; above 100 is supersampling.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "msaa",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description: "Multisample anti-aliasing on the 3D world. Costs memory bandwidth rather than shading, so it is usually cheaper than supersampling for the same edge quality. It smooths geometry edges only, not shimmer inside a surface.",
            Options: "0|Off,2|2x,4|4x,8|8x",
            ForGame: null
        ),
        new(
            Name: "screen_space_aa",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "off",
            Description: "Post-process anti-aliasing: smooths every edge, including shimmer MSAA cannot reach, at a small cost. FXAA is the cheapest and the softest; SMAA keeps more detail.",
            Options: "off|Off,fxaa|FXAA,smaa|SMAA",
            ForGame: null
        ),
        new(
            Name: "taa",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Temporal anti-aliasing: accumulates jittered frames, which removes shimmer that no other method does, at the price of softness and some ghosting in motion. Not applied with FSR 2.2, which is temporal anti-aliasing itself.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "render_scaler",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "bilinear",
            Description: "How the 3D world is scaled to the window when it renders below 100%. FSR 1.0 sharpens each frame on its own; FSR 2.2 accumulates detail over frames and, at Native, is anti-aliasing at full resolution. Nearest is a crisp pixel scale. Off by default: the game reaches its frame rate at native resolution.",
            Options: "bilinear|Bilinear,fsr|FSR 1.0,fsr2|FSR 2.2,nearest|Nearest",
            ForGame: null
        ),
        new(
            Name: "fsr_quality",
            Category: DisplayCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "custom",
            Description: "FSR's quality mode: the resolution the 3D world renders at before FSR scales it up, as AMD defines each mode. Custom uses render_scale_percent. Only read when render_scaler is FSR 1.0 or FSR 2.2; FSR 1.0 at Native does nothing.",
            Options: "custom|Custom (render_scale_percent),native|Native (100%),ultra_quality|Ultra Quality (77%),quality|Quality (67%),balanced|Balanced (59%),performance|Performance (50%),ultra_performance|Ultra Performance (33%)",
            ForGame: null
        ),
        new(
            Name: "fsr_sharpness",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0.2",
            Description: "Sharpening for FSR 1.0 and FSR 2.2: 0 is the sharpest, and sharpness halves with each whole step up to 2. 0.2 is Godot's default.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "texture_mipmap_bias",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0",
            Description: "Texture sharpness at a distance. Below 100% render scale the bias already follows the scale, so an upscaled frame keeps native texture detail; this is added to that. Negative is sharper and grainier, positive is softer; -0.75 to 0 is the useful range.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.Tuning,
        new(
            Name: "entity_skip_index",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "CPU: the entity walk answers the props, markers and still scenery that have not changed from what it decided for them the walk before, instead of looking each one up again on every guest frame. The same things are drawn either way; each is still re-checked twice a second. Live through the debug channel.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "entity_still_reconcile_scale",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "1",
            Description: "CPU, with entity_skip_index: still scenery the entity walk has not seen change is re-checked against the game this many times less often (1 to 8). Moving and animated things are unaffected; a still prop's change the game does not announce (its lighting after a time-of-day change, a part swapped) shows up to that many times later. Live.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.LohCompaction,
        new(
            Name: "loh_compaction_defer_seconds",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "30",
            Description: "Memory: the compaction of the app's large memory blocks after a load (always on the desktop, android_loh_compaction on Android) waits instead of holding the loading screen: it runs once the pause menu is open, at the next loading screen, or after this many seconds of play at the latest, a pause of a second or two then. 0 runs it at the end of the loading screen.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "hero_texture_sources_mb",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description: "Memory: how many MB of decoded textures are kept for building characters' layered skins (tattoos, dirt, dyes) faster the next time, 0 for no limit. Past it they are dropped and decoded again when needed, in the background. Applies at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "anim_collapse_constant_tracks",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Memory: an animation track whose keys are all the same (a bone that does not move in that clip) is kept as one key instead of one per frame, which shrinks the decoded clips the characters share. The same poses either way. Takes effect at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "fx_cpu_fastpaths",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Effects: the main thread's shortcuts that draw the same picture: a particle's fade tested before its size and colour, no back-to-front sort for additive batches, the batches' bounds and step-alpha writes trimmed. The debug channel's render op (fxFastPaths) flips it live.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.EffectsAndCanvas,
        new(
            Name: "fx_no_depth_reads",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Effects without a soft edge are drawn by shaders that do not declare the scene's depth, and the sun and moon glares are left out of a frame they cannot reach, so a phone's GPU can draw the world and its see-through surfaces in one pass with no depth copy. The same picture. The debug channel's render op (fxNoDepthReads) flips it live.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "sky_radiance_lean",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Sky: the sky's reflection map, which nothing samples under the game's own lighting on a phone, is kept at its smallest size, and the dome's sun is moved 15 times a second instead of every frame, so the map is refreshed less often. Where something does sample it the map keeps its size. The debug channel's render op (skyRadianceLean) flips it live.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "far_rig_pose_hz",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0",
            Description: "CPU: how many times a second a character farther than 20 m from the camera is posed (4 to 30). 0 keeps the game's own rule, half rate, which under 30 FPS is every frame. 7.5 halves those characters' animation work on a phone running at 15 FPS; they move a little less smoothly. Live through the debug channel.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "entity_create_budget_ms",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0",
            Description: "CPU: how many milliseconds a frame may spend creating characters and props as they come into view, at least one a frame. 0 keeps the older rule, at least 8 a frame whatever they cost, which can stall one frame for 100-200 ms when a crowd appears. 5 spreads that over a few frames; they appear a little later. Live with cvar-set.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "far_rig_pose_spread",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "With far_rig_pose_hz set: each far character posed on its own beat, so every frame does the same share of the work. Off poses them all on the same frames, which keeps a lamp's shadow of far characters redrawing at that rate only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "anisotropic_filtering",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "4",
            Description: "Texture sharpness on surfaces seen at a slant — roads and floors running away from the camera. 4x is Godot's default.",
            Options: "0|Off,2|2x,4|4x,8|8x,16|16x",
            ForGame: null
        ),
        new(
            Name: "tree_card_lod",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Thins the distant trees: the far tree models, which ship no coarser level, get two that keep trunk and boughs and drop half, then three quarters, of the leaf cards, switching in with distance as mesh_lod_pixels sets. Distant crowns read slightly sparser. On in the phone presets, off on the desktop. Applies at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "tree_card_far_levels",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "With tree_card_lod, two more levels for the most distant trees: an eighth, then a sixteenth, of their leaf cards, trunk and boughs kept. Applies at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "terrain_normal_maps",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "The ground's bump: each painted layer's normal map, with the cavity and parallax derived from it. Off draws the ground from its colours and bake alone and frees their video memory (about 275 MB in Bowerstone on a phone without BC textures). Applies at the next level load.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "debanding",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Adds a trace of noise to hide banding in smooth gradients such as the sky, fog and dark interiors.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "borderless",
            Category: DisplayCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Drops the window's title bar and border. With a window sized to the monitor this is the usual 'borderless fullscreen', which alt-tabs faster than exclusive fullscreen.",
            Options: null,
            ForGame: null
        ),
        // Video
        new(
            Name: "video_skip",
            Category: VideoCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Let a mouse click or the A button skip a full-screen movie. The game's own rules still apply to the movies it marks unskippable.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "video_skip_after",
            Category: VideoCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0.35",
            Description: "Seconds a movie has to be on screen before a click or A can skip it, so the press that started it does not also end it.",
            Options: null,
            ForGame: null
        ),
        // Lighting
        new(
            Name: "lighting_preset",
            Category: LightingCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "balanced",
            Description: "Overall lighting and shadow fidelity preset: Performance, Balanced, Quality, or Custom. Controls light and shadow budgets and reach.",
            Options: "performance|Performance,balanced|Balanced,quality|Quality,custom|Custom",
            ForGame: null
        ),
        new(
            Name: "hdr_output",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description:
                "Output HDR to a display that supports it: highlights the SDR picture clips at white are shown up to "
              + "the display's peak brightness, and everything below white is unchanged. Requires Direct3D 12 on "
              + "Windows (selected automatically). Falls back to SDR where the display or OS has no HDR, and follows "
              + "the window between screens.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "hdr_reference_nits",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "200",
            Description: "The brightness of white — the UI, and everything the SDR picture shows — in HDR, in nits. Recommended: 200 nits. 0 follows the OS's own SDR brightness setting.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "hdr_peak_nits",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1000",
            Description: "The brightest the display can show, in nits, which bounds the highlights. 0 uses what the display reports; set it when that report is wrong.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "placed_shadow_range",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "30.0",
            Description: "Maximum distance from the eye in metres beyond which placed light shadows fade and cull (Performance: 10m, Balanced: 30m, Quality: 70m).",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "sun_shadow_distance",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "200",
            Description: "How far from the eye the sun and moon cast dynamic shadows, in metres, by day; night uses half. The four cascades share this depth, so a longer reach spends the same shadow map over more ground and draws every caster in it: 300 m measured four times the visible geometry again in the shadow passes. 200 keeps the shadows a player looks at and drops the ones under the horizon haze. 0 turns the sun's dynamic shadow off, even where the theme casts it.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "sun_shadow_reach_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1",
            Description: "Multiplier on size-tiered sun shadow reach distances. Lower values cull small and medium prop shadows earlier while keeping large landscape shadows intact.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "sun_shadow_splits",
            Category: LightingCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "2",
            Description: "How many cascades the sun's shadow map is split into by day, 2 or 4. Every cascade draws every caster in its slice again: four measured four times the visible geometry in the shadow passes. Two keeps a sharp near cascade to 35 m and one beyond; four is finer past that at twice the shadow cost.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "sun_shadow_map",
            Category: LightingCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "4096",
            Description: "The sun's shadow map size in pixels, split four ways into cascades. 4096 is Godot's default; the shadow bias follows the texel, so 2048 trades edge sharpness for fill on a slow GPU without striping the ground, and 8192 suits a 4K display.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "sun_shadow_filter",
            Category: LightingCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "3",
            Description: "Directional sun shadow edge filtering quality: 0 is Hard, 1 Soft Very Low, 2 Soft Low, 3 Soft Medium, 4 Soft High, 5 Soft Ultra. Applies immediately.",
            Options: "0|Hard,1|Soft Very Low,2|Soft Low,3|Soft Medium,4|Soft High,5|Soft Ultra",
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.SunShadowFilter,
        new(
            Name: "sun_shadows",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Let the sun and moon cast dynamic shadows. Fable 2 gates this on the day-set's MainLightShadowed, which ships as 0 for most themes — the shadowing is baked into the lightmaps instead. On is the remastered default; off follows the shipped theme exactly.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "tree_shadow_reach",
            Category: LightingCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "full",
            Description: "How far a tree casts its shadow. 'full' casts it as far as the sun's shadow cascades reach; 'stated' stops it at the tree's own shadow distance from the level file, as the 360 did, which leaves distant trees unshadowed. Applies at the next launch.",
            Options: "full,stated",
            ForGame: null
        ),
        new(
            Name: "sun_light_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.35",
            Description: "Multiplier on the sun and moon's light energy. The shipped balance keeps the direct sun mild against the baked lighting, so people and ground barely react to it — raising this makes characters and terrain visibly sun-lit and deepens their shadows. 1.0 follows the shipped energy exactly.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "placed_light_limit",
            Category: LightingCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description: "The most placed lights (lamps, torches, fixtures) lit at once: the nearest that reach the view, the others fading out until they are among the nearest again. 0 lights every one within placed_light_range. Each lit light is shaded on everything it reaches, so a town at night costs a phone most in its far lamps. Not the retired placed_light_budget: range culling still applies first.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.StableLightCounts,
        new(
            Name: "placed_light_fade",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Whether a placed light fades out and stops drawing past its authored camera cutoff, as the 360 did. Off keeps every fixture lit at any distance; its range still bounds what it reaches. The fable model always fades.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "placed_light_shadows",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Let torches, lamps and fixtures cast dynamic shadows within placed_shadow_range. Off follows the shipped data, where only the few spot lights marked to cast do.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "placed_shadow_limit",
            Category: LightingCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "2",
            Description: "Maximum number of nearby torches, lamps, and braziers that cast dynamic cubemap shadows on characters at once within placed_shadow_range (Low: 1, Balanced: 2, High: 4, Ultra: 8). Static world shadows are pre-baked separately at zero per-light pass cost.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "sdfgi_enabled",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Enable real-time bounced sky and surface global illumination (SDFGI) in Modern mode. Off keeps Modern direct lighting, sky-tethered ambient fill, and ambient occlusion while saving significant GPU frame time on integrated GPUs.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "cull_back_faces",
            Category: VideoCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Draw ordinary models from their front side only, as the original game does. Halves the pixel work on solid shapes. Off draws every surface from both sides. Trees and leaves are always drawn from both. Takes effect on the next level load.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "dynamic_sky_and_weather",
            Category: VideoCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description:
                "Dynamic Sky and Weather. On draws the new procedural sky — sun, moon, stars, moving clouds — with "
              + "weather that changes from visit to visit: rain, storms, fog, overcast. The childhood is always "
              + "snowing, Rookridge always raining, and Knothole Island follows its own weather. Off keeps the "
              + "original Fable 2 sky dome and weather exactly as shipped. Lighting Override optionally changes "
              + "sunlight.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "dynamic_sky_lighting_override",
            Category: VideoCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Use the dynamic sky's sun as the scene's directional light, with elevation-dependent colour and intensity. Off preserves level lighting, including disabling cloud-cast shadows. Ambient lighting and local lights retain the level's settings.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "dynamic_sky_cloud_shadows",
            Category: VideoCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Clouds cast moving shadows from the sun in the modern renderer; requires Dynamic Sky and Weather and Lighting Override. Classic surfaces receive the same projected cloud mask.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "dynamic_sky_volumetric_clouds",
            Category: VideoCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Cloud rendering for Dynamic Sky and Weather. Off uses the 2D procedural layers. On raymarches a 3D cloud volume with self-shadowing. Applies immediately; requires Dynamic Sky and Weather and uses more GPU time.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "dynamic_sky_weather",
            Category: VideoCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "theme",
            Description: "Weather override for the dynamic sky. 'theme' lets each region decide — the childhood snows, Rookridge rains, Knothole Island follows its own weather, everywhere else rolls. Any other value forces that weather everywhere.",
            Options: "theme,clear,partlycloudy,cloudy,overcast,rain,storm,snow,fog,lightrain,lightsnow,blizzard",
            ForGame: null
        ),
        new(
            Name: "dynamic_sky_time_of_day",
            Category: VideoCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "auto",
            Description: "Time of day override for Dynamic Sky and Weather. Auto follows the game clock; an hour freezes presentation time for sky, sun, fog and scene lighting. Game simulation time is unchanged.",
            Options: "auto,0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23",
            ForGame: null
        ),
        new(
            Name: "dynamic_sky_aurora",
            Category: VideoCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "auto",
            Description: "Aurora: Auto gives each game night a 10% chance. On forces it at night; Off hides it. Daylight fades it out and clouds obscure it. Requires Dynamic Sky and Weather.",
            Options: "auto,on,off",
            ForGame: null
        ),
        new(
            Name: "dynamic_sky_surface_weather",
            Category: VideoCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Surface Weather: rain wets exposed terrain and meshes and forms puddles on flat areas; snow builds up on upward-facing surfaces and melts into wetness. Off restores original materials immediately. Requires Dynamic Sky and Weather; supports modern materials and classic world-surface shader families.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "gi_half_resolution",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Resolve the bounced light at half the screen's resolution and scale it up. The bounce itself is unchanged; its edges where one surface meets another are a little softer. Frees graphics-card time at high resolutions. Off resolves it at every pixel.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "modern_dark_lift",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1",
            Description: "Maximum lift for frames far darker than the original's average-luminance floor in the modern lighting model. The original pins a frame's mean at that floor, so a cave whose mean sits at a fortieth of it renders at 7% grey; the lift lowers the floor only for frames more than ten times darker than it, up to this factor, and leaves daylight and ordinary night alone. 1 follows the original.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "placed_light_range",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "65.0",
            Description: "Maximum distance from the eye in metres beyond which placed fixture lights fade and cull (Performance: 45m, Balanced: 65m, Quality: 85m).",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "placed_light_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Multiplier on torch, lamp and fixture light intensity. 1.0 is the vanilla baseline following the shipped data; higher values brighten fixtures.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "placed_light_reach_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Multiplier on torch, lamp and fixture radius (reach). 1.0 is the vanilla baseline using the shipped radius; higher values expand reach.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "building_interior_ambient_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Multiplier on ambient fill inside town buildings in outdoor levels (taverns, shops, houses). 1.0 is the vanilla baseline. Caves and sky-less levels are unaffected and use interior_ambient_scale instead.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "building_interior_light_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Multiplier on placed light intensity inside town buildings in outdoor levels. 1.0 is the vanilla baseline. Caves are unaffected.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "building_interior_reach_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Multiplier on placed light radius (reach) inside town buildings in outdoor levels. 1.0 preserves the authored room reach without over-overlapping. Caves are unaffected.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.BakedShadows,
        .. RuntimeCVarsAndroid.IntroVideos,
        .. RuntimeCVarsAndroid.TextureStorage,
        new(
            Name: "static_shadow_resolution",
            Category: LightingCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "2048",
            Description: "Atlas resolution for pre-baked static fixture shadow maps (2048, 4096, 8192). Automatically selects the optimal lights-per-slice grid for each preset (36 at 2K, 64 at 4K/8K). Baked on-demand on the GPU when entering a level.",
            Options: "2048|2048 (Default),4096|4096 (High),8192|8192 (Ultra)",
            ForGame: null
        ),
        new(
            Name: "terrain_ao_resolution",
            Category: LightingCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "4096",
            Description: "Resolution of the cropped 2D ground contact ambient occlusion map (2048 Performance, 4096 Balanced, 8192 Quality). Baked on-demand on the GPU when entering a level.",
            Options: "2048|2048 (Performance),4096|4096 (Balanced),8192|8192 (Quality)",
            ForGame: null
        ),
        new(
            Name: "baked_ao_enabled",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Enable pre-baked model self-AO, cropped GPU ground contact AO, and screen-space crevice AO in Modern mode.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "baked_ao_strength",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Multiplier/exponent on pre-baked ambient occlusion in Modern mode (0.0 to 2.0). 1.0 is the calibrated baseline; 0.0 disables baked AO darkening.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "ao_light_affect",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0.25",
            Description: "How strongly ambient occlusion attenuates direct lights in deep crevices in Modern mode (0.0 to 1.0). 0.25 is the subtle default; 0.0 affects indirect and ambient fill only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "lighting_model",
            Category: LightingCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "modern",
            Description: "How the world is lit. 'modern' is the remaster: Godot's lighting, with the ambient derived live from the sky dome blended with the region's authored palette so every surface breathes with the visible sky. 'classic' is the original: the game's own shaders, translated and drawn with the constants the game states each frame — built by Compile Shaders on the Reinstall tab, or ticked during install — and, where a shader has not been built, the authored day-set ambient exactly as the 360 read it.",
            Options: "modern|Modern,classic|Classic",
            ForGame: null
        ),
        new(
            Name: "bloom_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0.25",
            Description: "Multiplier on the scene's bloom in the modern compositor. 0.25, the default, balances scene bloom with volumetric fog scattering; 0.0 disables scene bloom; higher values increase the dreamy glow. The sun, the moon and lamp halos glow regardless.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "halo_distance_fade",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Gradually attenuate the bloom halos of distant point light fixtures (street lamps, market stalls, torches) so they do not produce oversized screen halos at long distance. Sun and moon glare remain unaffected. Default is on.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "ambient_light_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "The one fill dial. In the modern model it scales both halves of the fill: the flat floor every surface keeps in shadow, and the sky light Godot's global illumination spreads where the sky is seen. 1.0 is the level the theme states. In the fable model it lifts the 360's own probe and theme ambient.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "interior_ambient_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Scales the theme's flat ambient in levels with no sky. 1.0 is the shipped value and the one to keep: the room's brightness comes from the exposure gain (interior_dark_lift), which lifts the whole frame; scaling one term breaks the authored balance between ambient and bake. Modern model only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "interior_ambient_neutral",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0.0",
            Description: "How far the interior ambient lift is pulled toward neutral. The cave themes state a saturated orange ambient; lifted as-is it paints every surface orange. 0 keeps the theme's colour, 1 lifts with white.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "modern_tone_curve",
            Category: LightingCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "fable",
            Description: "The tone curve in the modern model. 'fable' (the default) uses the original's Extended Reinhard + smoothed CDF local contrast + HDR/SDR highlight shoulder + shadow toe everywhere; 'filmic' applies an ACES curve where there is no sky (caves, rooms); 'all' applies the ACES curve outdoors too. The original's exposure, key and floors are kept either way.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "modern_depth_of_field",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Whether the modern model applies the original's depth of field. The themes blur everything past their far plane, twenty metres in a cave, which reads as a soft picture on a modern display. The fable model always applies it.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "interior_dark_lift",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Normalized multiplier (1.0 = calibrated baseline for the active tone curve) on the exposure floor lift in sky-less cave levels; outdoors uses modern_dark_lift. Modern model only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "interior_fog_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Multiplier on authored fog optical depth in sky-less cave and interior levels. 1.0 matches the base game's authored fog curve, 0 removes it, values above 1.0 thicken the fog exponentially. Modern model only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "outdoor_fog_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Multiplier on authored fog optical depth in outdoor sky-lit levels. 1.0 matches the base game's authored fog curve, 0 removes it, values above 1.0 thicken the fog exponentially. Modern model only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "outdoor_volumetric_shaft_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Normalized multiplier (1.0 = calibrated outdoor baseline) on volumetric light-shaft in-scattering radiance across placed and dynamic lights in outdoor sky-lit levels (not celestial sun/moon rays). 0 disables outdoor light shafts, values above 1.0 intensify shafts without changing atmosphere fog density. Modern model only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "interior_volumetric_shaft_scale",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "Normalized multiplier (1.0 = calibrated indoor baseline) on volumetric light-shaft in-scattering radiance across placed and dynamic lights in sky-less cave and interior levels. 0 disables indoor light shafts, values above 1.0 intensify shafts without changing atmosphere fog density. Modern model only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "volumetric_fog",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Whether the modern model uses Godot's 3D Volumetric Fog in the near-to-mid field so dynamic lights, spot shadows, and sun cascades scatter through the fog and produce volumetric light shafts. Modern model only.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "baked_light_weight",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0.45",
            Description: "FABLE MODEL ONLY: the modern model lights every surface from Godot's ambient and GI and emits no authored bake. One weight on every AUTHORED exterior bake — the terrain lightmap and prop vertex colours — so adjacent surfaces scale together. Lower hands the look to the live sun, lamps and their shadows, which is what makes their shadows READ; 1.0 is the shipped richness exactly. In the modern model interior lightmaps ignore this (they have no live sun to fall back on), and the probe ambient and flat ambient floor are never scaled.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "prop_probe_bake_weight",
            Category: LightingCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "FABLE MODEL ONLY: the modern model emits no probe fill to weight. Apply baked_light_weight to STATIC PROPS the artists never baked, which fall back to probe ambient — a silver birch, a barrel, a door. The 360 scaled neither population (verified: the executable sets no ambient gain on either path), so dimming only the authored bakes left the unbaked props about twice as bright as their neighbours: the blown-out white tree trunks. Characters are never affected — they ride the probe field at full strength, and dimming that blacks them out at night. OFF BY DEFAULT: it dims the unbaked props into line, but they also carry the modernized AO that an authored bake is exempt from, so they take two penalties at once and the result read as wrong. The AO exemption has to move with the dial before this can be the default.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "shader_warmup_enabled",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Compile every shader pipeline behind a preparation screen before the guest boots. Skipping it lets pipeline compilation stall the main thread during guest boot, which can hang the launch after any shader change.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "lighting_debug_view",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description: "Isolate one lighting term on every lit surface, to attribute a bad colour to the term carrying it. Off draws the frame; every other mode replaces it with one term. Bake mode colours each surface by the bake it took: red flat ambient, yellow probe, green vertex bake, blue texture lightmap, cyan terrain. Sun shadow term is white where lit and black where shadowed; sun NdotL is signed, 0.5 grazing. Direct light on white sums every light's direct term over a white albedo and exists in the standard material only.",
            Options: "0|Off,1|Bake and ambient only,2|Direct light only,3|Raw albedo,4|Normal-map darkening,5|Bake mode,6|Sun shadow term,7|Sun NdotL (signed),8|View-space normal,9|Direct light on white,10|Front/back facing,11|Ambient occlusion",
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.GcStress,
        new(
            Name: "hitch_log_ms",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "200",
            Description: "Testing: a frame slower than this many milliseconds is written to the log with what moved during it and what it made for the first time (effect textures, entity nodes, clip decodes). Takes effect at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "debug_channel",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Open the loopback debug channel at launch and publish its handshake file, the same as launching with PELDELIX_DEBUG_PORT=1. Off for players.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "tracy",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "The game's own Tracy profiler: captures are started, read and saved in the dev menu (F6). It records the game and its threads only, inside the game: no network, no other programs. Off, Tracy never starts. Takes effect at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "tracy_advanced",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Adds CPU sampling with call stacks and context switches for the game's threads to Tracy captures (needs tracy). On Windows that data needs the game to run as Administrator, so Play asks first. On Linux sampling works as is; context switches need kernel.perf_event_paranoid at -1. Takes effect at the next launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "fx_additive_gain",
            Category: LightingCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "How strongly the additive particle layer (fire, sparkles, spell cores — every ONE/ONE effect) joins the scene before the bloom extract and the tonemap. The original composited that layer scaled by its framebuffer brightness; 1.0 adds it as scene radiance. Raise it if fire and the quest trail read too faint in daylight; the debug channel's `fxlayer` command changes it live.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "fx_weapon_augment_always_active",
            Category: "Gameplay",
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Keep weapon augmentation particle effects (sparkles, elemental glows) active and playing continuously while moving (walking and running) rather than stopping like the original 2008 release. Default is on.",
            Options: null,
            ForGame: Engine_Title.Fable2.Folder
        ),
        new(
            Name: "postfx_dump_period",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Int,
            DefaultValue: "0",
            Description: "Print the tone-mapping histogram, the adapted bounds, the exposure and the bloom coverage every N frames. 0 is off. This reads back from the GPU and stalls the device, so it is a diagnostic, not something to leave on.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "postfx_flicker_trap",
            Category: DeveloperCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "0",
            Description: "Arm the flicker trap: keep the last 48 rendered frames on the GPU and write them out as PNGs under user://flicker when the scene's mean luminance jumps by more than this ratio between consecutive frames (2.5 is a good start; 0 is off). The debug channel's `flicker` command writes the ring on demand. Costs one quarter-resolution copy per frame and a small readback every 20 frames; read at launch.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "camera_invert_y",
            Category: ControlsCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Invert the camera's up and down, as the console's own profile setting: a new game starts from it, and the game's Controls page overrides it per save.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "camera_invert_x",
            Category: ControlsCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "false",
            Description: "Invert the camera's left and right, on the stick and the mouse. The game has no setting of its own for this.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "controller_vibration",
            Category: ControlsCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Rumble the controller as the console did: hits taken and landed, blocks, shots, spells, landings and the near-death heartbeat. Played by touch on Android, the phone vibrates instead. The game's own Controls page has a Controller Vibration switch too; both must be on.",
            Options: null,
            ForGame: null
        ),
        .. RuntimeCVarsAndroid.VibrationStrength,
        new(
            Name: "mouse_sensitivity",
            Category: ControlsCategory,
            Type: RuntimeCVarType.Double,
            DefaultValue: "1.0",
            Description: "How far the camera turns for a given mouse movement. 1.0 is the default; 2.0 turns twice as far.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "mouse_zoom_sensitivity",
            Category: ControlsCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Scale mouse aiming sensitivity with zoomed field of view so zoomed sights move at the same screen speed as normal aiming.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "mouse_input",
            Category: ControlsCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Allow the mouse to control the camera, menus and actions. Off completely disables mouse look, clicks and pointer navigation, keeping the cursor free and input on the controller or keyboard.",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "mouse_lock",
            Category: ControlsCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Lock the mouse cursor inside the game window during play. Off keeps the cursor visible and free to move outside the window (convenient for multi-monitor setups or while developing).",
            Options: null,
            ForGame: null
        ),
        new(
            Name: "coop_split_screen",
            Category: MultiplayerCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Local co-op on split screen: each player gets their own camera and their own half of the screen, HUD and menus. Off shares one screen and one camera, as the original game does. Read at launch.",
            Options: null,
            ForGame: Fable2LocalCoop
        ),
        new(
            Name: "coop_split_screen_orientation",
            Category: MultiplayerCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "vertical",
            Description: "How split screen divides the window. Vertical puts player one on the left and player two on the right; horizontal puts player one on top and player two below. Read at launch.",
            Options: "vertical|Vertical (side by side),horizontal|Horizontal (top and bottom)",
            ForGame: Fable2LocalCoop
        ),
        new(
            Name: "discord_presence",
            Category: PresenceCategory,
            Type: RuntimeCVarType.Bool,
            DefaultValue: "true",
            Description: "Show the game you are playing and the level you are in on your Discord profile while Discord is running.",
            Options: null,
            ForGame: null
        ),
        .. KeyBindings(),
        new(
            Name: "glyph_style",
            Category: ControlsCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "auto",
            Description: "The button prompts on the controller: Automatic draws the glyphs of the controller you are holding (PlayStation, Switch or Xbox, detected per controller); or always draw one style. The keyboard keeps its keycaps. The game's Options > Controls > Controller and Keyboard page edits the same setting.",
            Options: "auto|Automatic (follow the controller),xbox|Xbox,playstation|PlayStation,switch|Switch",
            ForGame: null
        ),
        new(
            Name: "glyph_pack",
            Category: ControlsCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: "",
            Description: "A glyph pack: your own button art, drawn in place of the built-in prompts. Put PNGs named by button (a, b, x, y, lb, rb, lt, rt, start, back, ls, rs, dpad, dpad_up ...; key_e, key_space ... for keyboard keys) in a folder under glyphs in the game's user data folder and enter the folder's name here; a mod can share a pack as glyphs/<name>/. Missing buttons use the selected style. Empty is the built-in glyphs.",
            Options: null,
            ForGame: null
        ),
        .. ControllerBindings(),
    ];

    /// <summary>Each player's remap of every game controller button to physical buttons, held as text.
    /// Empty keeps the button as it shipped; the second player's rows belong to local co-op.</summary>
    private static IEnumerable<RuntimeCVarDefinition> ControllerBindings()
    {
        // Player numbers run 1 and 2 inclusive, and the outer loop finishes all of player 1's rows
        // before starting player 2's, so the 32 rows appear as sixteen for player 1 followed by
        // sixteen for player 2. This generator is an iterator: nothing runs until it is
        // enumerated, which here happens once, when Definitions spreads it during class
        // initialization.
        for (int player = 1; player <= 2; player++)
        {
            // Sixteen indices, 0 through 15, so each player gets one row per value the cast below
            // yields, in that value's numeric order. The count of sixteen matches the sixteen
            // physical names listed in the description text (A through DpadRight).
            for (int index = 0; index < 16; index++)
            {
                // The loop index is converted straight into a PadInput, so row order and naming
                // follow PadInput's underlying numbers 0 to 15 rather than any separate list.
                PadInput input = (PadInput)index;
                // The game-side button's display name, computed once per row and reused twice in
                // the description: once as the button being remapped, once in "empty keeps ...".
                // Engine_PadRemap also supplies the row's key, so names and keys come from the
                // same place and stay consistent with each other.
                string name = Engine_PadRemap.Name(input);
                // Each remap row is a String whose default is empty, so a fresh install keeps
                // every button as shipped until a value is written. Only the key and description
                // vary with player and button; for example player 2 and index 0 gives the key
                // Engine_PadRemap.SettingKey(2, (PadInput)0), and because player is 2 its ForGame
                // is Fable2LocalCoop, while every player 1 row gets a null ForGame.
                yield return new(
                    Name: Engine_PadRemap.SettingKey(player, input),
                    Category: ControlsCategory,
                    Type: RuntimeCVarType.String,
                    DefaultValue: "",
                    Description:
                        $"Player {player}: the physical controller button(s) that press the game's {name} button, by " +
                        "position (A is the bottom face button on every controller): a comma list of A B X Y LB RB LT RT L3 R3 Start Back " +
                        $"DpadUp DpadDown DpadLeft DpadRight; empty keeps {name}, none unbinds. Mods' controller bindings " +
                        "follow it. The game's Options > Controls page edits the same setting.",
                    Options: null,
                    ForGame: player == 2 ? Fable2LocalCoop : null);
            }
        }
    }

    /// <summary>
    /// One cvar per keyboard action the game binds, named key_ and the action's name, holding a comma list of keys
    /// and defaulting to the action's own keys.
    /// </summary>
    private static IEnumerable<RuntimeCVarDefinition> KeyBindings()
    {
        // One row per entry of GameInput.KeyActions, in that sequence's order. The name is "key_"
        // followed by the action's Name, and the default is the action's Defaults text, also
        // echoed at the end of the description; so an action named jump with Defaults "Space"
        // would yield key_jump, defaulting to "Space", with the description ending "Default:
        // Space.". Select is lazy, so KeyActions is read when Definitions spreads the result, not
        // earlier.
        return GameInput.KeyActions.Select(action => new RuntimeCVarDefinition(
            Name: "key_" + action.Name,
            Category: ControlsCategory,
            Type: RuntimeCVarType.String,
            DefaultValue: action.Defaults,
            Description: $"{action.Description} Default: {action.Defaults}.",
            Options: null,
            ForGame: null));
    }

    /// <summary>A mod's own Controls heading, named by the mod and prefixed so every mod's actions group together.</summary>
    public static string ModControlsCategory(string title) => "Controls: " + title;

    /// <summary>
    /// Every mod-declared control as a rebindable row, for every registered title's mods folder. Each heading names
    /// the mod. A title whose mods cannot be read is logged and skipped.
    /// </summary>
    public static IEnumerable<RuntimeCVarDefinition> ModBindings(IReadOnlyDictionary<string, string> modsRootsByTitleKey = null)
    {
        // Every registered title, so a control declared under another game's mods folder still gets its row.
        foreach (Engine_Title title in Engine_Title.All)
        {
            // Declared outside the try because C# does not allow a yield return inside a try block
            // that has a catch clause. Collecting a title's rows into this array inside the try,
            // then yielding them after it, is what lets a failure while reading one title be
            // caught at all.
            RuntimeCVarDefinition[] rows;
            // Everything that can throw for one title happens in here: choosing the override
            // folder, discovering installs, reading declared controls, and enumerating the lazy
            // rows through ToArray. If ToArray were dropped, the iterator's body would run later,
            // outside this catch, and one bad mod would end the whole enumeration.
            try
            {
                // Null unless the caller's dictionary supplies a folder for this title;
                // ModBindingsForTitle treats null and empty alike and then picks the live or
                // default mods folder itself.
                string overrideRoot = null;
                // The null-conditional call skips the lookup entirely when no dictionary was
                // passed, leaving overrideRoot null. When a dictionary is passed but has no entry
                // for this title's Key, TryGetValue writes default (null) into overrideRoot, which
                // gives the same outcome, and the bool it returns is not needed.
                modsRootsByTitleKey?.TryGetValue(title.Key, out overrideRoot);
                // ToArray forces the lazy rows for this title to be built now, inside the try, so
                // an exception raised by the inner iterator surfaces here instead of in the
                // caller's loop. On failure nothing from this title is yielded, not even the rows
                // built before the throw, because the array is never assigned.
                rows = ModBindingsForTitle(title, overrideRoot).ToArray();
            }
            catch (Exception ex)
            {
                // A bad mod in any one game must not take the controls built from every other game's mods.
                if (!Engine_AppRoot.IsTestHost) GD.PushWarning("[settings] the mods' Controls rows could not be read: " + ex.Message);
                // Moves on to the next title. Rows already yielded for earlier titles stay with
                // the caller, and later titles are still read. The warning goes through Godot's
                // warning channel only when not running under the test host, so tests exercising a
                // broken mod folder don't emit engine warnings.
                continue;
            }
            // Yielding after the try is allowed; the rows of all titles reach the caller in
            // Engine_Title.All order, and within one title in the order ModBindingsForTitle
            // produced them.
            foreach (RuntimeCVarDefinition row in rows) yield return row;
        }
    }

    /// <summary>
    /// One title's mod-declared controls as rebindable rows, kept under its own Controls headings. The active title
    /// reads from the live mods folder; another game's mods read from its own folder.
    /// </summary>
    public static IEnumerable<RuntimeCVarDefinition> ModBindingsForTitle(Engine_Title title, string modsRootOverride = null)
    {
        // A caller can point this at its own mods folder; the playing game uses the live one.
        string root = !string.IsNullOrEmpty(modsRootOverride) ? modsRootOverride
            : ReferenceEquals(title, Engine_Title.Active) ? Engine_GameAssets.ModsRoot
            : ModWorkspace.GetDefaultModsRoot(title.AssetsDirectory);
        // Each mod's display title and install, by the mod's name; a mod not found here falls back to its name.
        Dictionary<string, string> titles = new(StringComparer.OrdinalIgnoreCase);
        // Both dictionaries ignore case when comparing mod names, so a declared control whose Mod
        // differs from an install's Name only in letter case still picks up that install's title
        // and label. If two installs share a name under this comparison, the one discovered later
        // overwrites the earlier in both dictionaries.
        Dictionary<string, ModInstall> installs = new(StringComparer.OrdinalIgnoreCase);
        // Discovers installs under the chosen root for the title's mod file extension, filling
        // both lookups in one pass. This work, and the ReadDeclaredFromJson call below, run as
        // soon as ModBindingsForTitle is called, because only the returned row sequence is lazy; a
        // failure here therefore throws out of the call itself.
        foreach (ModInstall install in ModWorkspace.DiscoverModInstalls(root, title.ModExtension))
        {
            // The heading text later shown for this mod's controls comes from the install rather
            // than the raw mod name; a mod with controls but no install found under the root falls
            // back to its own name through the lambda passed below.
            titles[install.Name] = ModText.TitleOf(install);
            // Kept so each declared action can be matched back to its install and its label
            // rewritten through ModText.ForMod.
            installs[install.Name] = install;
        }
        // Feeds the title-independent overload below. Each declared action whose Mod has an
        // install gets a copy with Label replaced by ModText.ForMod(install, Label); the `with`
        // expression leaves the original action untouched and copies every other member. Actions
        // without a matching install pass through unchanged. The heading function maps a mod name
        // to its install title or back to the name itself, and ownerTitle stamps every resulting
        // row with this title's Folder, so mod rows are tied to the game whose folder they were
        // read from.
        return ModBindings(
            ModInput.ReadDeclaredFromJson(root, title.ModExtension)
                .Select(action => !installs.TryGetValue(action.Mod, out ModInstall install) ? action
                    : action with { Label = ModText.ForMod(install, action.Label) }),
            mod => titles.TryGetValue(mod, out string t) ? t : mod,
            ownerTitle: title.Folder);
    }

    /// <summary>One mod-declared control's keyboard and pad rows, under the heading the given title function names for its mod.</summary>
    public static IEnumerable<RuntimeCVarDefinition> ModBindings(IEnumerable<ModInput.Action> actions, Func<string, string> title,
        string ownerTitle = null)
    {
        // Actions are turned into rows in the order given, each yielding at most two rows,
        // keyboard first and then pad. An action that declares no keys, buttons or triggers yields
        // nothing. As an iterator, this body runs only when the result is enumerated, so the title
        // function and the label text are read at that point, not when the method is called.
        foreach (ModInput.Action action in actions)
        {
            // The heading is the mod's display title behind the "Controls: " prefix; for instance
            // a title function that returns "Lanterns" for the action's Mod gives the heading
            // "Controls: Lanterns". Two actions from the same mod share a heading because they
            // pass the same Mod to the same function.
            string category = ModControlsCategory(title(action.Mod));
            // A keyboard row exists only when the mod declared at least one key. Its default is
            // empty, meaning the mod's own keys stay in force, and the description lists those
            // keys as ModInputUi.KeyName renders them, joined by commas, so a player can see what
            // empty currently means.
            if (action.Keys.Count != 0)
                yield return new(
                    Name: ModInput.KeySettingKey(action),
                    Category: category,
                    Type: RuntimeCVarType.String,
                    DefaultValue: string.Empty,
                    Description: action.Label + " on the keyboard: a comma list of key names (F, Ctrl, Space, F5, BracketLeft ...); "
                        + "empty keeps the mod's own (" + string.Join(",", action.Keys.Select(ModInputUi.KeyName)) + "), none unbinds. "
                        + "The game's Options > Controls page edits the same setting.",
                    Options: null,
                    ForGame: ownerTitle);
            // A pad row exists when the mod declared any button or any trigger, so a control bound
            // only to a trigger still gets one. Like the key row, it defaults to empty, and its
            // description quotes ModInput.DeclaredPadText for the mod's own binding; its key comes
            // from ModInput.PadSettingKey, separate from the keyboard key, so the two rows never
            // share a setting.
            if (action.Buttons.Count != 0 || action.Triggers.Count != 0)
                yield return new(
                    Name: ModInput.PadSettingKey(action),
                    Category: category,
                    Type: RuntimeCVarType.String,
                    DefaultValue: string.Empty,
                    Description: action.Label + " on the pad: a comma list of the game's buttons A B X Y LB RB LT RT L3 R3 Start Back DpadUp "
                        + "DpadDown DpadLeft DpadRight or JoyButton names (your controller remap applies first); empty keeps the mod's own "
                        + "(" + ModInput.DeclaredPadText(action) + "), none unbinds. The game's Options > Controls page edits the same setting.",
                    Options: null,
                    ForGame: ownerTitle);
        }
    }
}
