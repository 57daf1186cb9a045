/*
 * Declares the Android runtime settings as static arrays of RuntimeCVarDefinition, grouped by
 * theme. Each entry's arguments read as a key, a category label, a RuntimeCVarType, a default
 * written as text, a description and, in some entries, a choice list of value|Label pairs. Outside
 * code reads the groups through their public fields. Only the occlusion group consults
 * Engine_Platform.IsAndroid, and it fixes its type, text and choices once, when the class
 * initializes. The last field, AllKeys, calls BuildAllKeys to gather the names from fourteen
 * groups into one case-sensitive set; that relies on C# running static field initializers in
 * source order.
 */
using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Launcher.Core;

/// <summary>
/// The Android runtime cvars, kept apart from <see cref="RuntimeCVars"/>, with
/// <see cref="AllKeys"/> naming every key they define.
/// </summary>
public static class RuntimeCVarsAndroid
{
    /// <summary>
    /// Each comma-separated item pairs a stored value with its label as value|Label, which gives
    /// three values here. Only the Android form of occlusion_culling takes this list. There the key
    /// is a String cvar, so it can hold the third value, auto, beside the two boolean spellings.
    /// Its default, false, is one of the three, so a config that never set the key starts with
    /// culling Off. Public, so code outside this class can offer the same three values.
    /// </summary>
    public const string PhoneOcclusionChoices = "false|Off,true|On,auto|Auto";
    public const string DesktopOcclusionChoices = "false|Off,true|On";
    /// <summary>
    /// Description for occlusion_culling when Engine_Platform.IsAndroid is true. It names
    /// occlusion_auto_metres, the second entry of OcclusionCulling, because that key sets the
    /// distance at which auto switches culling on and off. The desktop text cannot mention auto,
    /// because that form offers no such value. This string is public, unlike the desktop one, so
    /// code outside this class can show the phone wording too.
    /// </summary>
    public const string PhoneOcclusionText = "Experimental: skip drawing what the town's buildings hide, using each building's own solid walls as the occluder. Saves geometry in a dense town at the cost of some CPU on worker threads; windows and cutouts never hide anything. auto turns it on only while a building is within occlusion_auto_metres of the camera, so places without buildings pay nothing. Applies the next time you start the game.";
    /// <summary>
    /// Description for occlusion_culling off Android, where the key is a Bool with a null choice
    /// list. It leaves auto out because the Bool form has no third value to offer. It is private
    /// because only the OcclusionCulling initializer reads it, through the IsAndroid test that
    /// picks between it and PhoneOcclusionText.
    /// </summary>
    private const string DesktopOcclusionText = "Experimental: skip drawing what the town's buildings hide, using each building's own solid walls as the occluder. Saves geometry in a dense town at the cost of some CPU on worker threads; windows and cutouts never hide anything. Read at launch.";

    /// <summary>
    /// Builds the set behind AllKeys by walking a fixed list of groups and adding each definition's
    /// Name. It reads other static fields of this class, so it gives a correct result only once
    /// they are assigned. Its only caller is the AllKeys initializer, which sits last in the class
    /// for that reason. If that initializer were moved above any listed group, the group would
    /// still be null and the foreach would throw. The type's initialization would then fail,
    /// surfacing as a TypeInitializationException on first use of the class.
    /// </summary>
    private static HashSet<string> BuildAllKeys()
    {
        // StringComparer.Ordinal compares names char by char, case included. So graphics_preset
        // and Graphics_Preset would count as two keys, and a lookup in AllKeys spelled with the
        // wrong case misses. A name that appears in two groups is stored once: HashSet.Add returns
        // false for a duplicate, and nothing here checks that result, so a repeated key goes
        // unnoticed rather than failing.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // The fourteen groups whose key names enter the set. Their order in this initializer has
        // no effect on the result, since a set keeps no order of insertion that callers rely on.
        // OcclusionBuffer is listed in place of the public OcclusionCulling, so the set receives
        // occlusion_auto_metres, occlusion_rays_per_thread and occlusion_bvh_quality but not
        // occlusion_culling. SunShadowFilter is listed although it is empty. A group added to the
        // class shows up in AllKeys only once it is also added to this list.
        RuntimeCVarDefinition[][] defs = {
            GraphicsPreset, SunShadowFilter, IntroVideos, TextureStorage, BakedShadows,
            FpsCounter, VibrationStrength, RenderThread, Tuning, LohCompaction, EffectsAndCanvas,
            StableLightCounts, GcStress, OcclusionBuffer,
        };
        // The outer loop takes each group and the inner loop each definition in it, reading only
        // its Name. Tracing the first two groups: GraphicsPreset adds graphics_preset and
        // graphics_preset_revision. SunShadowFilter's zero-length array then runs the inner loop
        // no times and adds nothing. With Tuning's large group the loop adds dozens of names in
        // one pass. A null element in defs would throw here, which is why field order matters.
        foreach (var g in defs)
            foreach (var d in g) keys.Add(d.Name);
        // The HashSet goes back to the AllKeys initializer, which stores it typed as
        // IReadOnlySet<string>. That interface offers Contains and enumeration but no Add or
        // Remove, so through that field callers can only query the set. It is built once, during
        // type initialization, and not rebuilt if a group's contents are later replaced.
        return keys;
    }

    /// <summary>
    /// Preset selection and the revision stamp that goes with it. graphics_preset is a String with
    /// five choices. Its default, android, is the value the list labels High, and custom is the
    /// value labelled Custom, which the description says the choice reads as after a setting is
    /// changed by hand. graphics_preset_revision is an Int whose default is written as the text 1.
    /// Every default in this class is text whatever the declared type, so each must parse as that
    /// type.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] GraphicsPreset =
    {
        new("graphics_preset", "Display", RuntimeCVarType.String, "android",
            "The picture's cost settings as one choice, on a phone. Low gives up the sun's shadow, most of the resolution and some detail for the most frame rate (a 5-6 GB phone), and Low and Medium draw far trees as pictures; Medium adds resolution, lamps and distance back (an 8 GB Adreno 640 phone's smoothest); High adds the sun's shadows and sharpness; Ultra gives back resolution, distance, shadow reach and the ground's bump, for the fastest phones. Low runs the modern lighting model with its lite shaders' cheaper fog, ground shadow and hand-offs, the others the fable model; a change of model applies at the next launch. Changing any of those settings afterwards reads as Custom.",
            "android_low|Low,android_mid|Medium,android|High,android_high|Ultra,custom|Custom"),
        new("graphics_preset_revision", "Display", RuntimeCVarType.Int, "1",
            "The presets' revision these settings were last written from; a phone still on a named preset takes that preset's newer values once, on its next start."),
    };

    /// <summary>
    /// An empty group. Array.Empty returns a shared zero-length array rather than null, so
    /// BuildAllKeys and any other caller can iterate it without a null check and get no
    /// definitions. Because BuildAllKeys still lists it, an entry added here would enter AllKeys
    /// with no further change.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] SunShadowFilter = Array.Empty<RuntimeCVarDefinition>();

    /// <summary>
    /// Occlusion settings, all in the Display category. The first entry's type, description and
    /// choice list each test Engine_Platform.IsAndroid once, when the class initializes. On Android
    /// it is a String with PhoneOcclusionChoices; elsewhere it is a Bool with a null choice list.
    /// The default false suits both types. The other three entries are the same on every platform.
    /// For occlusion_auto_metres at its default 50, culling under auto turns on once an occluder is
    /// within 50 m and off past 75 m. The 1.5 factor leaves a band where it does not flip back and
    /// forth.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] OcclusionCulling =
    {
        new("occlusion_culling", "Display", Engine_Platform.IsAndroid ? RuntimeCVarType.String : RuntimeCVarType.Bool,
            "false", Engine_Platform.IsAndroid ? PhoneOcclusionText : DesktopOcclusionText,
            Engine_Platform.IsAndroid ? PhoneOcclusionChoices : null),
        new("occlusion_auto_metres", "Display", RuntimeCVarType.Double, "50",
            "With occlusion_culling = auto: culling turns on while a building's occluder is within this many metres of the camera and off past 1.5 times that (5 to 500). Applies the next time you start the game."),
        new("occlusion_rays_per_thread", "Display", RuntimeCVarType.Int, "512",
            "With occlusion culling: Godot's occlusion rays per worker thread, which sets the occlusion buffer's resolution (never under the window's pixels / 1024). Fewer cost less CPU each frame but cull less, and a narrow gap between buildings may be missed. Applies the next time you start the game."),
        new("occlusion_bvh_quality", "Display", RuntimeCVarType.Int, "2",
            "With occlusion culling: how carefully Godot builds the occluders' ray tree, 0 low to 2 high. Lower builds faster on its own thread as town buildings stream in, but its rays run a little slower. Applies the next time you start the game."),
    };
    /// <summary>
    /// Indexing an array with a range gives a fresh array, here the three OcclusionCulling entries
    /// from index 1 to the end. It is read only by BuildAllKeys, so AllKeys gets the three
    /// occlusion keys after occlusion_culling. This line needs OcclusionCulling assigned first,
    /// which its position below that field provides. For occlusion_rays_per_thread, the description
    /// sets a floor of the window's pixels / 1024. A 1920 x 1080 window has 2,073,600 pixels, so
    /// the floor there is 2025, above the default 512.
    /// </summary>
    private static readonly RuntimeCVarDefinition[] OcclusionBuffer = OcclusionCulling[1..];

    /// <summary>
    /// A single Bool in the Display category, false by default, so the logo videos play unless a
    /// config turns this on. Its description names no time at which the value is read.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] IntroVideos =
        { new("android_skip_intro_videos", "Display", RuntimeCVarType.Bool, "false",
            "Android: skip the logo videos when the game starts.") };
    /// <summary>
    /// Two independent texture Bools with opposite defaults. android_tex_upload_cache starts true,
    /// so converted textures are kept on disk from the first run. android_eac_normals starts false.
    /// It changes only how normal maps are stored on GPUs without BC formats: EAC RG11 at half the
    /// memory of RG8, with a one-time conversion as each is first loaded.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] TextureStorage =
        {
            new("android_tex_upload_cache", "Display", RuntimeCVarType.Bool, "true",
                "Android: keep each texture's GPU-ready form on disk so later loads skip the conversion."),
            new("android_eac_normals", "Display", RuntimeCVarType.Bool, "false",
                "Android, GPUs without BC: store normal maps as EAC RG11 rather than RG8, at half the memory. A one-time conversion cost as each is first loaded."),
        };
    /// <summary>
    /// A three-state setting kept as a String rather than a Bool. Its values true, while_playing
    /// and false only look boolean, and the choice list labels them Before playing, While playing
    /// and Off. The default, false, bakes nothing and ignores baked files. The multi-gigabyte,
    /// hours-long first bake the text describes therefore starts only when a config picks true.
    /// while_playing bakes each area on first entry instead.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] BakedShadows =
        { new("android_baked_shadows", "Display", RuntimeCVarType.String, "false",
            "Android: when lamp and torch shadows are baked on the phone and drawn from the stored result. 'true' (Before playing): Play bakes every area first, lamp shadows and ground AO, about 2.5 GB and hours the first time; 'while_playing': each area's lamp shadows bake the first time it is entered, under a minute of stutter, no ground AO; 'false' (Off): none, and baked files are ignored. Applies at the next launch.",
            "true|Before playing,while_playing|While playing,false|Off") };
    /// <summary>
    /// One Bool, off by default. Its description says the in-game options also toggle it, so the
    /// value can change from inside the game as well as from the launcher's settings.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] FpsCounter =
    {
        new("fps_counter", "Display", RuntimeCVarType.Bool, "false",
            "Android: show the frame rate, small, in the top left corner of the screen. Options in the game turns it on and off."),
    };
    /// <summary>
    /// The only key in this class in the Controls category. It is an Int percentage of the rumble
    /// strength the game asks for, with a default of 50. A request at full strength plays at half,
    /// and one at 40 percent plays at 20. The description makes controller_vibration the switch
    /// that turns rumble off, and it says the in-game options step this value.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] VibrationStrength =
    {
        new("vibration_strength", "Controls", RuntimeCVarType.Int, "50",
            "Android: how strong the rumble is, as a percentage of what the game asks for, on the phone's vibrator played by touch and on a controller. controller_vibration turns it off. Options in the game steps it."),
    };
    /// <summary>
    /// A Bool with its own key rather than render_thread. Per the description, Android configs
    /// already hold render_thread's desktop default of true, so reading that key would switch the
    /// renderer thread on for every one of them. Keeping a separate key with a false default means
    /// a config gets the threaded renderer only when it names android_render_thread. It takes
    /// effect at the next launch.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] RenderThread =
    {
        new("android_render_thread", "Display", RuntimeCVarType.Bool, "false",
            "Android: run Godot's renderer on its own thread. Its own key, not render_thread: the launcher has written the desktop key's default (true) into every Android config already. Needs an engine with the render-thread fixes (Godot 4.7.1 stock crashes on resume with it). Takes effect at the next launch."),
    };
    /// <summary>
    /// The largest group, mixing Bool, Int, Double and String keys in the Display category.
    /// Membership here, not a name prefix, decides the group: foliage_density, hdr_2d and
    /// motion_arrival_fit sit beside the android_ and lite_ keys. Nine String keys carry a choice
    /// list; others, such as android_pool_spin (auto, default or a number), take free text. The
    /// ranges quoted in descriptions are not checked in this class. For android_guest_tick_wait_us,
    /// 500 microseconds wakes the waiting simulation thread up to about 2,000 times a second, and
    /// 2000 about 500 times.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] Tuning =
    {
        new("shader_variant", "Display", RuntimeCVarType.String, "full",
            "Android: the surface shaders. 'lite' compiles out what the phone never draws (weather, debug views, parallax, specular and cube work where none applies, flat terrain's cliff projection), which frees GPU registers; 'lite_flat' also drops the ground's bump. The desktop always draws 'full'. Applies at the next launch.",
            "full|Full,lite|Lite,lite_flat|Lite, flat ground"),
        new("android_optimize_index_order", "Display", RuntimeCVarType.Bool, "false",
            "Android: reorder each opaque (non-blended) model surface's indices, and its LOD levels', for the vertex cache (meshoptimizer), so a tile-based GPU shades fewer vertices. Only the index order changes; the same triangles. Costs a little load time. Applies to models built after the next launch."),
        new("lite_shadowless", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: compile out Godot's shadow sampling while the settings render no shadow map (sun_shadow_distance 0, placed_light_shadows off); the few spot lights that cast even then cast nothing. A setting that would cast puts the shadowed shaders back for the session at the next level load (a pause while they recompile). Applies at the next launch."),
        new("lite_bake_variants", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: a static prop draws with a shader built for its own baked lighting (lightmap, vertex bake, none), with the other modes and the PRT transfer compiled out. The same picture; up to five builds of each surface shader. Applies at the next launch."),
        new("lite_material_folds", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: each model material's fixed switches (authored PBR, ORM, self-illumination, premultiplied alpha, grass bend, and its normal map) are compiled into its shader instead of read at draw. A surface without a normal map stops carrying tangents too. The same picture; a few more shader builds. Applies at the next launch."),
        new("lite_material_folds_low_ram", "Display", RuntimeCVarType.String, "all",
            "Android, lite shaders, in the low-memory tier: which of lite_material_folds' switches are compiled in, since each mix of them is a shader build of its own. all (the default): every switch, as outside the tier; on a OnePlus 7 Pro at Low 3-4% less GPU time for no more memory. normal: the switches that add no build and the normal map, at most one more build of each. const: only those that add no build. off: none. The same picture. Applies at the next launch.",
            "off|Off,const|No extra builds,normal|With the normal map,all|All"),
        new("lite_vegetation_folds", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: plants' fixed switches (leaves, grass, their own normals) are compiled into their shaders instead of read at draw, and trees stop passing an always-zero value between shader stages. The same picture; a few more shader builds. Applies at the next launch."),
        new("lite_terrain_single_fetch", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite ground: the fallback for ground no layer is painted on is drawn by the splat loop's own layer fetch instead of a second copy of it, a smaller shader with the same result. Applies at the next launch."),
        new("lite_terrain_bit_loop", "Display", RuntimeCVarType.Bool, "true",
            "Android, lite ground: the splat loop visits only the layers painted near each pixel instead of stepping past every absent one. The same picture bit for bit. Applies at the next launch."),
        new("lite_terrain_max_layers", "Display", RuntimeCVarType.Int, "0",
            "Android, lite ground: at most this many of a pixel's painted layers are drawn, the strongest, their weight rescaled so the ground keeps its brightness; each layer left out saves a texture fetch (three on a cliff). 1 to 4; 0 draws them all. Only where layers meet changes: 3 by a level or two, 1 gives hard edges. Applies at the next launch."),
        new("lite_terrain_min_weight", "Display", RuntimeCVarType.Double, "0",
            "Android, lite ground: a painted layer weighing less than this (0 to 0.5) is not drawn and the rest are rescaled to its weight; 0 draws every layer. 0.03 is a level of 255 at the faint edges of a blend, 0.08 a few. Applies at the next launch."),
        new("lite_terrain_cliff_sharpness", "Display", RuntimeCVarType.Double, "0",
            "Android, lite ground: how much of a rock face's blend between its two projections is given to one of them (0 to 0.45), so most faces sample one cliff texture instead of two. 0 blends as the original; 0.2 sharpens the blend visibly on faces turned diagonally. Applies at the next launch."),
        new("lite_terrain_trilinear", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite ground: the ground's layer and cliff textures filtered without anisotropy, fewer texture reads where the ground is seen at a grazing angle. The far ground turns softer. Applies at the next launch."),
        new("lite_terrain_vertex_fog", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite ground: the distance fog on the ground worked out at each corner of the ground's mesh and blended across it, instead of at every pixel; about a fifth of the ground's pixel instructions. Within a level or two of 255 of the per-pixel fog. Applies at the next launch."),
        new("lite_skip_black_lights", "Display", RuntimeCVarType.Bool, "true",
            "Android, lite shaders: the lighting maths is skipped for lights that add nothing (Godot's empty first slot for each light type). The same picture; about 5% of a Galaxy S10e's GPU time in town, nothing measurable on a Galaxy S25+. Applies at the next launch."),
        new("lite_ground_ao", "Display", RuntimeCVarType.String, "near",
            "Android, lite shaders under the modern lighting model (android_modern_lighting): how the baked ground-contact shadow (where objects meet the ground) is fetched. 'full' on every pixel; 'near' only on the pixels of objects within a metre of the ground, the same picture; 'fast' at the objects' vertices, softer along long walls; 'fastest' at the ground's vertices too, softer at the foot of walls; 'off' without it. No effect under the fable model or with baked_ao_enabled off. Applies at the next launch.",
            "full|Full,near|Near the ground,fast|Fast,fastest|Fastest,off|Off"),
        new("lite_ground_ao_gather", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders under the modern lighting model: the ground-contact shadow's four texels read with three gather instructions instead of four fetches, wherever an object reads them (lite_ground_ao near's vertices and pixels, fast and fastest). The same picture. Applies at the next launch."),
        new("lite_fable_no_baked_ao", "Display", RuntimeCVarType.Bool, "true",
            "Android, lite shaders under the fable lighting model: the baked ambient-occlusion lookups, which that model always runs at zero strength, are compiled out of the surface and ground shaders. The same picture. Off keeps them in, as before. Being measured. Applies at the next launch."),
        new("lite_fold_fable_model", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders under the fable lighting model: the lighting values that model never changes (the modern model's blend, sky tether, interior lift and fill floor) are compiled into the surface and ground shaders instead of read per pixel. The same picture; about 6% fewer prop fragment instructions. No effect under the modern model. Applies at the next launch."),
        new("lite_normal_maps", "Display", RuntimeCVarType.String, "full",
            "Android, lite shaders: how models' normal maps (the small bumps on walls, clothes and props) are drawn. full: through each model's stored tangents, as before. direct: the shader's own bumped normal is used as is, without the engine working it out a second time; the same picture. fast: the tangents are worked out per pixel from the screen instead of carried by every vertex; the same picture to a shade, much less work per vertex. off: no bumps. The ground's are terrain_normal_maps. Applies at the next launch.",
            "full|Full,direct|Direct,fast|Fast,off|Off"),
        new("lite_half_precision_lighting", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: the lighting maths' colours, light falloff and shading weights are marked half precision (FABLE_LITE_MEDIUMP), which a phone GPU may run at twice the rate. Positions, distances and the specular cosine stay full precision. Nearly the same picture; the faintest dark gradients may band. Applies at the next launch."),
        new("lite_fold_modern_model", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders under the modern lighting model (android_modern_lighting): the model's fixed blend is compiled into the surface and ground shaders, and, when baked AO starts at its default strength and light effect, those too. The same picture; about 2.5% fewer prop and ground fragment instructions. With it on, a change to baked AO's strength or light effect, or turning baked AO off, waits for the next launch. No effect under the fable model. Applies at the next launch."),
        new("lite_fog", "Display", RuntimeCVarType.String, "lean",
            "Android, lite shaders: how the surface and ground shaders work out the distance fog. full: as before. lean: the same sums with less work (the distance and the view direction from one square root, the sun's length, the sky table's size and the fog factors as the constants they are); the same picture. table: lean, with the fog's thickness read from a small table built whenever the atmosphere changes instead of worked out per pixel (a power and three exponentials); within a fifth of a level of 255 in the shipped outdoor fog. Applies under the modern lighting model only (android_modern_lighting), where it is faster; under the fable model, where it is slower, table draws as lean. Applies at the next launch.",
            "full|Full,lean|Lean,table|Table"),
        new("lite_fog_trims", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders with lite_fog lean: three exact trims of the fog. The sun's angle is taken through the view matrix instead of turning every pixel's ray; the volumetric cancel is compiled out where it is always 0 (the fable model, or the modern model with android_near_fog on); under the fable model outdoor_fog_scale is compiled in when it is 1. The same picture. Applies the next time you start the game."),
        new("lite_fable_ambient_off", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders under the fable lighting model: the fable builds compiled with ambient_light_disabled, dropping Godot's ambient block, which that model always runs at zero. Fable 2 only (Fable 3's map table lights world models with an ambient of its own). The same picture. Applies the next time you start the game."),
        new("prop_shadow_twin_whole", "Display", RuntimeCVarType.Bool, "false",
            "Android, sun shadows: a prop batch's cast-only twin is drawn without the fade dither while it has no fade band and has finished arriving, where the dither discards nothing, so the shadow pass has no discard for it. The same picture. Applies the next time you start the game."),
        new("android_water_zenith_once", "Display", RuntimeCVarType.Bool, "false",
            "Android, water: the foam's sky colour straight up worked out at the water's vertices and passed on unchanged, instead of on every foam pixel. The same picture. Applies the next time you start the game."),
        new("sky_dome_globals", "Display", RuntimeCVarType.Bool, "false",
            "Android, sky: the dome reads the sun and its two scattering colours from global shader values, so the atmosphere's 15 Hz update no longer writes the sky material and Godot stops re-filtering the sky's radiance map, which nothing on a phone reads (with sky_radiance_lean). The same picture; the dome's sun moves every frame instead of 15 times a second. Applies the next time you start the game."),
        new("foliage_own_cells", "Display", RuntimeCVarType.Bool, "false",
            "Android, undergrowth: patches holding one or two plants keep their own patch instead of joining one three times wider, so each stops drawing near the plants' own distance rather than about 30 m beyond it. The same picture where the size of the plant sets its distance; where the level states a shorter distance, those plants now reach it instead of fading earlier. Applies at the next loading screen."),
        new("lite_lean_darkening", "Display", RuntimeCVarType.Bool, "true",
            "Android, lite shaders: the ambient's darkening where a normal map turns away from the light is worked out with the camera's normals, without turning both into world space or normalising the bent normal (three square roots fewer per pixel). The same picture. Applies at the next launch."),
        new("lite_lean_light_ao", "Display", RuntimeCVarType.Bool, "true",
            "Android, lite shaders under the modern lighting model (android_modern_lighting): what each light does with the baked ambient occlusion is worked out without the clamps the occlusion's range already settles (a few instructions fewer per light per pixel). The same picture bit for bit. Applies at the next launch."),
        new("lite_lean_frame_sign", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders with lite_normal_maps = fast: the handedness of each pixel's bump frame is taken from a cross product the frame already has, one fewer per pixel. The same sum in a different order: it can differ only on triangles seen exactly edge-on. Applies at the next launch."),
        new("lite_trim_varyings", "Display", RuntimeCVarType.Bool, "true",
            "Android, lite shaders: values the vertex stage hands to the pixel stage that no pixel reads are not handed on (a solid prop's fade, the ground's page rectangle outside the distant pages, a flat ground's normal, the lightmap coordinates of a prop drawn by a build for another bake). The same picture bit for bit; less vertex memory for a tile-based GPU. Applies at the next launch."),
        new("lite_pack_varyings", "Display", RuntimeCVarType.Bool, "true",
            "Android, lite shaders under the modern lighting model (android_modern_lighting): a prop's height above the ground, its fade and its per-corner ground shadow ride the vertex colour, which that model does not otherwise read, instead of values of their own. The same picture. Applies at the next launch."),
        new("lite_fragment_world", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: each pixel works out its world position from the camera's view of it (about a dozen instructions) instead of every vertex handing it on: three values fewer per vertex for a tile-based GPU to store. The same picture to rounding. Being measured. Applies at the next launch."),
        new("lite_terrain_view_frame", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite ground: each pixel works out the ground's own position and normal from the camera's instead of every vertex handing them on, six values fewer per vertex; with lite_fragment_world the ground hands on only the engine's own two. Within a level or two of 255. Being measured. Applies at the next launch."),
        new("lite_mediump_varyings", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: the small-range values the vertex stage hands on (fog, ground shadow, heights, the ground's normal) are marked half precision, which a phone GPU may store at half the size. Nearly the same picture. Applies at the next launch."),
        new("lite_prop_fragment_world", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: lite_fragment_world for objects only (props, buildings, people): each of their pixels works out its world position from the camera's view of it, three values fewer per vertex; the ground keeps handing its own on. With lite_normal_maps = fast an object's pixel then reads 14 values from its vertices instead of 23. The same picture to rounding. Being measured. Applies at the next launch."),
        new("lite_pack_lightmap_uv", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders under the modern lighting model with lite_pack_varyings: a solid object's indoor light map coordinates ride the vertex colour's two free channels instead of values of their own, two values fewer per pixel (not with lite_ground_ao = fast or fastest, which use one of them). The colour crosses at half precision: within a sixtieth of a light-map texel. Applies at the next launch."),
        new("lite_world_vertex", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: models' vertex shaders work in world space, so each vertex skips multiplying the camera into its model's matrix (per vertex for batched props). About a sixth less vertex work for a batched prop, a fifth less in the binning pass. The same picture. Meant for presets without a sun shadow; on in Low. While a shadow map renders, solid objects then cast through their own shader instead of the engine's shared depth-only one. Applies at the next launch."),
        new("android_modern_ambient_fold", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders under the modern lighting model (android_modern_lighting): Godot's own ambient light is compiled out of the surface shaders, which add the same ambient themselves. The same picture, except that the ambient on a decal's pixels shades the surface under it. No effect under the fable model. Applies at the next launch."),
        new("android_light_table_packed", "Display", RuntimeCVarType.Bool, "true",
            "Android, lite shaders: each lamp's record in the light table is read in one fetch instead of three. The same picture. Applies at the next launch."),
        new("android_no_spot_lights", "Display", RuntimeCVarType.Bool, "false",
            "Android: spot lights are not drawn, so surfaces skip the spot-light pass. Spot-lit areas lose that light. Applies at the next launch."),
        new("android_translucent_single_pass", "Display", RuntimeCVarType.Bool, "false",
            "Android: people's and creatures' see-through surfaces (hair, lace, veils) draw once, cut out where they are more than half opaque, instead of twice (solid, then blended over). Cheaper; their edges turn hard and the faintest strands go. Windows and other glass in the world keep both. Applies at the next launch."),
        new("android_discard_draw_priority", "Display", RuntimeCVarType.Int, "0",
            "Android: where surfaces that can cut holes (leaves, grass, cut-out cards, swaying and fading objects) draw among the solid ones: above 0 after them, below 0 before them, 0 as the engine sorts. The same picture except where two surfaces are exactly level with each other. -16 to 16. Applies at the next launch."),
        new("android_opaque_front_to_back", "Display", RuntimeCVarType.Bool, "false",
            "Android: solid surfaces draw nearest first, in bands of distance, instead of grouped by shader and material alone, so the GPU skips more of the pixels hidden behind nearer things. The same picture; a few more state changes for the CPU. Needs the Android templates built with godot-patches/0012. Takes effect live."),
        new("android_opaque_front_to_back_reach", "Display", RuntimeCVarType.Int, "0",
            "Android, with android_opaque_front_to_back: only surfaces within this many metres draw nearest first; farther ones keep the engine's grouping by shader and material, which saves the CPU some state changes. 0 sorts every distance. The same picture. Needs the Android templates built with godot-patches/0015. Takes effect live."),
        new("android_sun_shadow_skip_beyond_fade", "Display", RuntimeCVarType.Bool, "false",
            "Android: surfaces past the end of the sun's shadow skip looking it up, whose result there is always no shadow. The same picture. Needs the Android templates built with godot-patches/0014. Takes effect live."),
        new("android_sun_shadow_skip_facing_away", "Display", RuntimeCVarType.Bool, "false",
            "Android: surfaces turned away from the sun skip looking up its shadow, which the game's shaders do not use there. The same picture. A mod shader with its own light() sees ATTENUATION 1 (no shadow) from the sun on faces turned more than about 97 degrees from it; turn this off for a mod that lights those faces. Needs the Android templates built with godot-patches/0014. Takes effect live."),
        new("android_lamp_skip_out_of_range", "Display", RuntimeCVarType.Bool, "false",
            "Android: a lamp's lighting stops where its range ends, instead of being worked out to zero on every pixel of an object it touches. The same picture. A mod shader's own light() is not called for a lamp whose ATTENUATION there is zero (out of range, or outside a spot's cone); turn this off for a mod that lights without ATTENUATION. Needs the Android templates built with godot-patches/0014. Takes effect live."),
        new("android_lamp_buffer_skips_unlit", "Display", RuntimeCVarType.Bool, "false",
            "Android: lamps at zero brightness (an effect's flame between flickers, a lamp starting to fade in) are left out of the frame's lights. Objects keep their lamp counts, so no shader is built. The same picture. Needs the Android templates built with godot-patches/0014. Takes effect live."),
        new("android_depth_not_stored", "Display", RuntimeCVarType.Bool, "false",
            "Android: the 3D depth buffer is not written back to memory when nothing after the 3D pass reads it, saving the GPU that write every frame. The same picture. Needs the Android templates built with godot-patches/0016. Takes effect live."),
        new("android_terrain_draw_priority", "Display", RuntimeCVarType.Int, "0",
            "Android: where the ground draws among the solid surfaces: above 0 after them, so the ground hidden behind buildings and props is skipped, below 0 before them, 0 as the engine sorts. The same picture except where a surface is exactly level with the ground. -16 to 16. Applies at the next launch."),
        new("android_character_cull_back", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: people's and creatures' cut-out and see-through surfaces (hair, lace, fringes, hems) draw only the side facing the camera, as the original game draws them, instead of both sides. The inside of a hood or a coat's hem seen from behind is not drawn. Applies at the next launch."),
        new("android_fur_max_shells", "Display", RuntimeCVarType.Int, "0",
            "Android: at most this many fur layers on furred creatures (the dog, wolves); each layer past the first draws the whole coat again. The original uses 16 to 30. Fewer layers keep the coat's length but look coarser up close. 0 keeps the original count. Takes effect live."),
        new("mesh_auto_lod_skinned", "Display", RuntimeCVarType.Bool, "false",
            "Android: people's and creatures' model pieces that ship no simpler versions (the hero's clothes, hair and body, the dog, some creatures) get generated ones too, as scenery does under mesh_auto_lod. Townsfolk already ship theirs. Applies to models loaded after the next launch."),
        new("android_character_far_lod_cm", "Display", RuntimeCVarType.Double, "0",
            "Android: people and creatures get two much simpler versions for far away, their shapes rebuilt on a grid of this many centimetres and 2.5 times that, switched by the same rule as their other versions (mesh_lod_pixels). A townsperson's simplest shipped version is still 2,500 to 4,500 triangles; 5 gives about 1,300 to 3,200 and then 400 to 950. Lumpier shapes far away. 0 is off; 1 to 50. Applies to models loaded after the next launch."),
        new("android_character_lod_bias", "Display", RuntimeCVarType.Double, "1",
            "Android: when people and creatures switch to their simpler versions, as a multiple of the shared rule (mesh_lod_pixels): 0.5 switches each at half the distance, 1 keeps the rule. Also their fur, what they carry and wear. 0.1 to 4. Takes effect live."),
        new("android_character_far_shading_metres", "Display", RuntimeCVarType.Double, "0",
            "Android, lite shaders: people and creatures farther than this many metres draw without their normal maps, as prop_far_shading_metres does for objects; 0 is off, 15 to 25 suggested. The first switch of each kind of surface compiles its shader. Takes effect live."),
        new("android_character_far_single_pass_metres", "Display", RuntimeCVarType.Double, "0",
            "Android: people and creatures farther than this many metres draw their hair, lace and other see-through surfaces once, cut out with hard edges, instead of twice (as android_translucent_single_pass does everywhere); nearer ones keep both passes. 0 is off, 10 to 20 suggested. Takes effect live."),
        new("android_entity_batches", "Display", RuntimeCVarType.String, "auto",
            "Android, modern lighting: whether still objects the game places (crates, stall parts, bottles) are drawn in batches. 'auto' is off under android_lean_modern and on otherwise; 'off' draws each one by itself; 'on' batches them over 64 m squares, which draws every member at its nearest one's detail and range; 'cells' batches them over android_entity_batch_cell_metres squares. The same objects drawn. Takes effect live.",
            "auto|Auto,off|Off,on|On,cells|Cells"),
        new("android_entity_batch_cell_metres", "Display", RuntimeCVarType.Double, "8",
            "Android: the square, in metres, android_entity_batches = 'cells' gathers still objects over. Smaller keeps each object nearer its own detail and distance; larger draws fewer batches. 4 to 64. Takes effect live."),
        new("android_entity_prop_lod_bias", "Display", RuntimeCVarType.Double, "1",
            "Android: when objects the game places (crates, stall parts, bottles, doors) switch to their simpler versions, as a multiple of the shared rule (mesh_lod_pixels): 0.5 switches each at half the distance, 1 keeps the rule. People keep android_character_lod_bias. 0.1 to 4. Takes effect live."),
        new("android_entity_prop_distance_scale", "Display", RuntimeCVarType.Double, "1",
            "Android: how far objects the game places (crates, stall parts, bottles, doors) are drawn, as a multiple of their stated distance and of the small objects' size limits (prop_cull_distance_scale); people keep entity_draw_distance_scale. 0.25 to 2. Takes effect live."),
        new("android_character_lite", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: people's and creatures' surfaces on shaders of their own without what no character uses (the indoor light map's coordinates, the scenery's fade-in) and with their materials' fixed switches built in. The same picture; a few more shaders. Applies at the next launch."),
        new("android_character_normal_maps", "Display", RuntimeCVarType.String, "full",
            "Android, lite shaders: how people's and creatures' normal maps are applied. 'fast' works their tangents out per pixel instead of carrying them from every vertex, as lite_normal_maps = \"fast\" does for everything; the bumps are flat across each triangle. 'full' draws them as the rest of the world. Applies at the next launch.",
            "full|As the world,fast|Fast"),
        new("android_character_fragment_world", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: people and creatures work out their world position per pixel instead of carrying it from every vertex, as lite_prop_fragment_world does for objects. The same picture to rounding. Applies at the next launch."),
        new("android_character_ground_ao", "Display", RuntimeCVarType.String, "near",
            "Android, lite shaders: the ground's contact shadow on people's and creatures' feet. 'origin' decides which pixels are near enough the ground to look it up by their height above the character's feet instead of reading the ground map at every vertex: the same picture except beside a ledge higher than 0.58 m. 'off' drops it from characters. 'near' draws it as on objects. Applies at the next launch.",
            "near|As objects,origin|From the feet,off|Off"),
        new("android_fur_shell_lods", "Display", RuntimeCVarType.Bool, "false",
            "Android: a furred creature's fur layers (the dog, wolves) use the simpler versions its body has, instead of always the full model, so far fur is as simple as the body under it. Matters only where the body has simpler versions (mesh_auto_lod_skinned, android_character_far_lod_cm). Applies at the next launch."),
        new("android_body_merge_any_lods", "Display", RuntimeCVarType.Bool, "true",
            "Android: a dressed body's pieces of one material are drawn as one even when their simpler versions switch at different distances, each piece still switching where it would alone. The same picture in fewer draws, mostly once mesh_auto_lod_skinned is on. Applies at the next launch."),
        new("android_lean_tree_streams", "Display", RuntimeCVarType.Bool, "false",
            "Android: a tree's wind data is stored in 4 bytes a vertex instead of 48 (the sway reads the same values), so a tree vertex is about 32 bytes. Applies to trees built after the change; ignored under the classic renderer."),
        new("tree_cluster_lod", "Display", RuntimeCVarType.Bool, "false",
            "Android, with tree_card_lod: trees whose crowns are built from leaf clusters (up to 32 triangles each) thin with distance as card trees do. Most shipped trees are built this way and otherwise draw every leaf at any distance. Distant crowns are a little sparser. Applies the next time the game starts."),
        new("tree_trunk_lod", "Display", RuntimeCVarType.Bool, "false",
            "Android, with mesh_auto_lod: trees' trunks and boughs get generated simpler versions for far away, switched by the shared rule (mesh_lod_pixels) as other scenery's are. A trunk otherwise draws every triangle at any distance. Applies the next time the game starts."),
        new("tree_handover_scale", "Display", RuntimeCVarType.Double, "1",
            "Android: where a tree swaps its full model for the game's own far model, as a fraction of the distance the area states (0.25 to 1). 1 keeps the stated distance; lower swaps nearer, so fewer full trees are drawn. Takes effect at once."),
        new("hud_half_rate", "Display", RuntimeCVarType.Bool, "false",
            "Android: the in-game HUD is drawn every other frame while nothing on it follows the world or the camera; menus, markers, mod pieces and a turning camera draw every frame. Its own animations then move at half the frame rate. Takes effect live."),
        new("android_targeting_highlight", "Display", RuntimeCVarType.Bool, "true",
            "Android: draw the glow around the person or object the hero faces. While one shows, the phone draws it in three small passes of its own (about 1.4 to 1.6 ms of an Adreno 640's frame in the Bowerstone market) and a full-view pass that reads the scene's depth. Off: no outline. Takes effect live."),
        new("android_highlight_depth_test", "Display", RuntimeCVarType.Bool, "false",
            "Android: the target outline is hidden behind walls by the depth buffer's own test, one quad per highlighted object at the depth it is tested at, instead of by reading a copy of the scene's depth. The same picture; while an outline shows, the main view no longer ends its opaque pass, copies depth and reopens a pass for the see-through objects (unless soft effects or water also read depth: fx_no_depth_reads, android_fx_hard_all). Takes effect live."),
        new("android_displacement_in_view", "Display", RuntimeCVarType.Bool, "false",
            "Android: the heat-haze pass (a copy of the whole screen and a pass over it) runs only while a haze from an effect, a body or a placed mesh can be on screen, not for every one nearby. The drunk warp always runs it. The same picture. Takes effect live."),
        new("android_displacement_gate_log", "Display", RuntimeCVarType.Bool, "false",
            "Android, debugging: log the heat-haze pass's state and what woke it once a second ([disp-gate] in logcat), and where each effect is the first time it wakes it. Takes effect live."),
        new("android_displacement_rect", "Display", RuntimeCVarType.Bool, "false",
            "Android: the heat-haze pass copies and redraws only the part of the screen its sources can reach, not the whole screen. The drunk warp still covers the whole screen. The same picture. Takes effect live."),
        new("android_pose_full_rate_m", "Display", RuntimeCVarType.Double, "0",
            "Android: people and creatures within this many metres of the camera are posed every frame; farther ones only on the game's tick, or at far_rig_pose_hz when that is set. 0 keeps the game's 55 m. Less main-thread time; mid-distance people move less smoothly. Takes effect live."),
        new("android_offscreen_rig_walks", "Display", RuntimeCVarType.Int, "1",
            "Android: people and creatures out of view are updated on one frame in this many (2-8); 1 updates every one every frame. Only while the sun casts no shadow (Low, Medium). Less main-thread time; a lantern or effect carried by someone out of view moves less smoothly, and someone walking into view can be placed a few frames late for one frame. Takes effect live."),
        new("android_skip_index_rig_props", "Display", RuntimeCVarType.Bool, "true",
            "Android, with entity_skip_index: doors, signs and lamps whose animation has settled skip the scene update between the checks that read their animation (one frame in six), which still notice a door starting to open on the same frame as before; out of view, those still animating skip it too until they come into view (they are posed only in view either way). The same picture; less main-thread time. Takes effect live."),
        new("android_skip_index_buildings", "Display", RuntimeCVarType.Bool, "true",
            "Android, with entity_skip_index: buildings made of several models skip the scene update while they stand still in a level's first minutes too, as they do afterwards. The same picture; less main-thread time. Takes effect live."),
        new("prop_sway_far_metres", "Display", RuntimeCVarType.Double, "0",
            "Android, lite shaders: trees farther than this many metres stand still in the wind (they settle over the last eighth of it); 0 is off and every tree sways. Past 150 m a tree's sway is about a pixel at a low render scale. Takes effect live."),
        new("prop_far_shading_metres", "Display", RuntimeCVarType.Double, "0",
            "Android, lite shaders: props whose nearest point is farther than this many metres draw without their normal map, which is below a pixel there at a low render scale; 0 is off, 30 is the suggested distance. Batches of several materials stay as they are. Takes effect live; set before the level loads so the loading screen also prepares the far shaders."),
        new("mesh_auto_lod_far", "Display", RuntimeCVarType.Bool, "false",
            "Android: models that get generated simpler versions (mesh_auto_lod) also get two much simpler ones for far away, switched by the same rule as the others (mesh_lod_pixels). Past about four times its own size a model otherwise has nothing simpler to switch to. A little longer loading. Applies to models loaded after the next launch."),
        new("prop_cell_metres", "Display", RuntimeCVarType.Double, "0",
            "Android: the size, in metres, of the cells placed objects, buildings and trees are batched in (undergrowth has foliage_cell_metres); 0 keeps 32. A batch switches to its simpler models as one, at its cell's nearest corner, so smaller cells let the far copies near you simplify; more, smaller draws. 8 to 32. Applies at the next region load."),
        new("android_fx_light_limit", "Display", RuntimeCVarType.Int, "0",
            "Android: only the nearest this many effect lights (torch and brazier flames, spells) light their surroundings at once, ranked from the camera four times a second; the others fade out, and a lit one keeps its place until another is clearly nearer. Each light is shaded on every pixel of every object it reaches, and the lamp limit (placed_light_limit) does not count these. 0 lights them all. Takes effect live."),
        new("android_near_fog", "Display", RuntimeCVarType.Bool, "true",
            "Android, modern lighting model: keep the haze near the camera. The modern model takes the first 128 m of the distance fog out of every surface for Godot's volumetric fog to put back, which a phone's renderer never draws, so without this the near world is clearer than on the desktop or under the fable model. Takes effect live."),
        new("android_modern_lighting", "Display", RuntimeCVarType.Bool, "false",
            "Android: run lighting_model as configured (modern by default) instead of the fable model a phone otherwise forces, while the two are compared on phones. Each graphics preset sets it: Low on, Medium, High and Ultra off. Applies at the next launch."),
        new("android_lean_modern", "Display", RuntimeCVarType.Bool, "true",
            "Android, modern lighting model: particles keep the fable model's reach, fade and light cutoff, people and scenery draw without batches, and lamps take the reach and fade below. Much less main-thread and GPU work for nearly the same picture. Applies at the next launch."),
        new("android_lean_modern_lamp_reach", "Display", RuntimeCVarType.Double, "1",
            "Android, modern lighting model with android_lean_modern: how far lamps, torches and effect lights reach, as a multiple of the original game's reach (the modern model elsewhere: 1.5). A lamp that states a fade distance fades the same share sooner. Each lamp is shaded on everything it reaches, so a shorter reach is cheaper; the modern model's doubled brightness stays. 0.5 to 1.5. Unlike placed_light_reach_scale it leaves the fable model alone. Takes effect live."),
        new("android_lean_modern_lamp_fade", "Display", RuntimeCVarType.Double, "0",
            "Android, modern lighting model with android_lean_modern: the share of a lamp's fade distance over which it fades out. The modern model fades over at least half of it (a lamp with no fade of its own from 15 m to placed_light_range's 45 m), so lamps across a square are already dim; 0.33 keeps them bright to two thirds of the way. 0 keeps the modern model's; 0.05 to 1. The same cost. Takes effect live."),
        new("android_interior_no_sun", "Display", RuntimeCVarType.Bool, "false",
            "Android: in a level whose lighting states no sun or moon (caves, crypts), the unlit sun is removed instead of shaded on every pixel at no brightness. Building interiors in a town keep it, for the street through the door. A level drawn without it compiles its shaders for that once. Takes effect at the sun's next update."),
        new("android_pipeline_warmup", "Display", RuntimeCVarType.Bool, "false",
            "Android: under each level's loading screen, every surface the level draws is drawn once more beside the camera under each light count it can meet in play (none, one or several omni and spot lights), so walking compiles no pipelines. A longer load and some driver memory for each pipeline; applies at the next level load."),
        new("android_compress_mesh_attributes", "Display", RuntimeCVarType.Bool, "false",
            "Android: models that are not skinned (scenery, props, buildings) are stored on the GPU with Godot's attribute compression: positions in 16 bits within the model's box, normal and tangent in 6 bytes, UVs in 16 bits; about 16 of a vertex's 36 bytes. Characters, models over 32 m and UVs tiled more than 8 times stay as they are. Being measured. Applies to models loaded after the next launch."),
        new("android_guest_prime_core", "Display", RuntimeCVarType.Bool, "false",
            "Android, CPU: the game's simulation thread is held on the phone's fastest cores (those with the highest maximum clock: one on a Snapdragon 855, two on an 8 Elite) and given a higher priority, instead of moving between the big and the little cores. The same game; it runs nearer full speed where that thread is the limit. Takes effect at the next launch."),
        new("android_dotnet_gc", "Display", RuntimeCVarType.String, "",
            "Android, memory: .NET garbage collector settings, as space-separated NAME=VALUE pairs in the runtime's own spelling (hexadecimal values), each set as a DOTNET_ variable before the runtime starts. GCgen0size=2000000 gives the youngest generation a 32 MB budget (a few MB by default: about 2.7 MB on a Galaxy S10e), so collections come roughly a tenth as often; GCHighMemPercent=61 moves the memory load at which it starts compacting to save memory from 90% to 97% (a phone in a game sits near 90%); gcConcurrent=0 turns background collection off. Only GC names are taken. Empty leaves the defaults. Takes effect at the next launch; the desktop reads DOTNET_ variables from its own environment and ignores it."),
        new("android_pool_spin", "Display", RuntimeCVarType.String, "auto",
            "Android, CPU: how long an idle .NET worker thread spins, in rounds, before it sleeps (the runtime's own is 280). Less spinning leaves the cores idle between the frame's bursts of pose and cloth work, for a wake when work arrives. auto spins 35 in the low-memory tier and leaves the runtime's own elsewhere; a number from 0 sets it; default leaves it. Takes effect at the next launch."),
        new("android_host_off_prime", "Display", RuntimeCVarType.Bool, "true",
            "Android, CPU: every thread but the game's simulation thread is kept off the phone's fastest cores, so that thread has them to itself instead of sharing them with Godot's own threads and the game's other threads. The same game; the rest of the work runs on the other cores. On by default: off, a Galaxy S10e ran the game about 9% slower. Takes effect at the next launch."),
        new("android_guest_core_follow_ceiling", "Display", RuntimeCVarType.Bool, "false",
            "Android, CPU: with the game's thread pinned (android_guest_prime_core), keeps it on the cores the phone currently lets run fastest, looked at every 2 seconds, instead of the cores rated fastest. A hot phone may cap its fastest core below the next cluster. Takes effect at the next launch."),
        new("android_guest_yield_backoff", "Display", RuntimeCVarType.Bool, "true",
            "Android, CPU: a guest thread that keeps yielding while it waits sleeps for a moment between yields. Off, it keeps yielding: more processor time and heat, but a waiting game thread keeps its core's clock up. Takes effect at the next launch."),
        new("android_load_big_cores", "Display", RuntimeCVarType.String, "off",
            "Android, CPU: while a level builds, the .NET and Godot worker threads run on the phone's faster cores only, and go back when the build ends; workers_main moves the main thread too. For a phone with little cores and at least three faster ones; the game's own threads stay where they are. The same game. Takes effect at the next launch.",
            "off|Off,workers|Workers,workers_main|Workers and main thread"),
        new("foliage_density", "Display", RuntimeCVarType.Double, "1",
            "The share of ground foliage (nettles, bracken, grass clumps) drawn, from 0.25 to 1. Each clump is kept or left out by where it stands, so the cover thins evenly. Applies to the next area loaded."),
        new("foliage_thin_fix", "Display", RuntimeCVarType.Bool, "true",
            "With foliage_density below 1: hedges, dead trees, large brambles and wall ivy are kept whole even when their placement is mirrored, and plants the game also places as live objects are never thinned, so they are drawn as scenery. Off thins them as before. Applies to the next area loaded."),
        new("android_guest_real_clock", "Display", RuntimeCVarType.Bool, "false",
            "Android, CPU: the game reads the real clock directly, instead of through the desktop's stepped clock with a lock on every read. The same game at the same speed, with less waiting between its threads. Takes effect at the next launch."),
        new("android_guest_short_sleeps", "Display", RuntimeCVarType.Bool, "false",
            "Android, CPU: a sleep the game asks for that is shorter than a millisecond lasts as long as it asked, instead of none at all (a bare yield, or nothing between alerts). Its waiting loops then sleep instead of spinning; the game's timing changes slightly. Takes effect at the next launch."),
        new("android_guest_tick_wait_us", "Display", RuntimeCVarType.Int, "500",
            "Android, CPU: the longest sleep, in microseconds, the game's simulation thread takes while it waits for its next tick, between checks. 500 wakes it up to about 2,000 times a second while it waits; 2000 about a quarter as often, and a tick may start up to that much later. From 500 to 8000. Takes effect at the next launch."),
        new("android_guest_completion_ms", "Display", RuntimeCVarType.Int, "1",
            "Android, CPU: how often, in milliseconds, the frames the game presented are reported finished, in place of the console's graphics chip. 1 wakes a thread a thousand times a second; 4 a quarter as often, and a frame is reported up to that much later. From 1 to 8. Takes effect at the next launch."),
        new("android_rexnet_idle_wait_ms", "Display", RuntimeCVarType.Int, "16",
            "Android, network: how long, in milliseconds, RexNet's event thread sleeps between checks once nothing has arrived for two seconds (no other player's game is sending). Anything that arrives still wakes it at once; only its join and invite time-outs are checked less often. 16 is the same as in play. From 16 to 1000. Takes effect at the next launch."),
        new("android_guest_wait_check_ms", "Display", RuntimeCVarType.Int, "1",
            "Android, CPU: how often, in milliseconds, a game thread waiting for an event or for several objects at once looks again. 1 is the old way: such a thread wakes about a thousand times a second while it waits (the file, texture and audio threads all do). From 2, it sleeps until what it waits for is signalled or it is sent a call, and looks again only that often, as a safety net. From 1 to 100. Takes effect at the next launch."),
        new("android_cloth_land_predraw", "Display", RuntimeCVarType.Bool, "false",
            "Android, CPU: the frame's cloth, solved on another thread, is collected just before the frame goes to the renderer instead of at the end of the frame's processing, so the solve also overlaps Godot's skeleton updates and transform work. The same picture; the wait shows as cloth_land_predraw. Takes effect at the next launch."),
        new("android_idle_screen_minutes", "Display", RuntimeCVarType.Int, "10",
            "Android: minutes with no input until play pauses and the screen may turn off by the phone's own setting, which also stops the game using power. 0 keeps the screen on for as long as the game is open."),
        new("hdr_2d", "Display", RuntimeCVarType.Bool, "true",
            "Android: the world's colour in half floats (on) or 10 bits (off). Off halves the colour bandwidth for highlights that clip a little sooner; a change pauses the game a few seconds while the GPU's pipelines are rebuilt. The desktop ignores it."),
        new("android_canvas_layout_size", "Display", RuntimeCVarType.Bool, "false",
            "Android: the window's 2D, and the world's finished image under it, drawn at the game's layout size (about 1560 x 739) and stretched to the screen by the copy that shows the frame, instead of at the screen's own pixels; the world keeps as many pixels as render_scale_percent gives. The tone-map pass and every 2D pass touch about half the pixels on a 2280 x 1080 phone. The HUD is drawn at that size already; the stretch repeats pixels rather than blending them, so text and the touch controls' edges are a little uneven, and the target outline is thinner. Takes effect live."),
        new("motion_arrival_fit", "Display", RuntimeCVarType.Bool, "false",
            "Motion: walking characters and the camera are drawn along a line fitted through the last few positions the game stated, timed by when each arrived, a tenth of a second behind, instead of by the game tick each was stamped with. For a game running slow or unevenly (Android), where the stamps are half a tick out and a walk went in stop-go steps; costs about 40 ms more latency. Live through the debug channel (render motionArrivalFit)."),
    };

    /// <summary>
    /// Memory settings for level loads. android_memory_release is on by default, and the next three
    /// keys act only through it, per their descriptions: they move its collections onto their own
    /// thread, into the background, or behind a heap ceiling. android_gc_load_ceiling_mb at 0 keeps
    /// a collection every 200 MB of growth. At 600, a collection waits until the managed heap
    /// reaches 600 MB or free memory runs short. android_low_ram_mode is the only String here;
    /// under auto, a 6 GB phone gets the tier and an 8 GB one does not.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] LohCompaction =
    {
        new("android_loh_compaction", "Display", RuntimeCVarType.Bool, "false",
            "Android, memory: when a level has finished loading, the app's large memory blocks are compacted as on the desktop, giving back the gaps the load left. A slightly longer pause at the end of the loading screen; nothing changes in play."),
        new("android_memory_release", "Display", RuntimeCVarType.Bool, "true",
            "Android, memory: while a level builds, memory it has finished with is collected, and at a level change what the last area no longer needs goes back to the phone before the next builds. A slightly longer loading screen, for a phone that runs out of memory."),
        new("android_gc_big_core_thread", "Display", RuntimeCVarType.Bool, "false",
            "Android, memory: with android_memory_release, the collections during a level build run on a thread of their own, held on the phone's faster cores, instead of on any worker. Applies at the next level load."),
        new("android_gc_nonblocking", "Display", RuntimeCVarType.Bool, "false",
            "Android, memory: with android_memory_release, the collections during a level build run in the background instead of stopping the build. Memory comes back later, so the peak can be higher. Applies at the next level load."),
        new("android_gc_load_ceiling_mb", "Display", RuntimeCVarType.Int, "0",
            "Android, memory: with android_memory_release, a collection during a level build waits until the managed heap reaches this many MB or the phone's free memory and swap are short; 0 collects at every 200 MB of growth. Applies at the next level load."),
        new("android_low_ram_mode", "Display", RuntimeCVarType.String, "auto",
            "Android, memory: the tier for a phone short of memory. Surface detail one size smaller, fewer shader shortcuts and menus built when they first open, which costs that first open a moment; hero_texture_sources_mb at 0 means 32 here instead of no limit. auto turns it on under 7 GB of memory; on and off choose. The phone's own setting: the graphics preset leaves it alone. Takes effect at the next launch.",
            "auto|Auto,on|On,off|Off"),
    };

    /// <summary>
    /// Effects, 2D and tree-card settings. Developer-category test switches, the debug_ and
    /// tree_billboards_debug_ keys, are mixed in with Display keys, so the category rather than the
    /// group separates player options from tests. tree_billboard_start_scale multiplies each tree's
    /// stated distance. The shipped trees state 64 to 128 m, so the default 1 hands over there and
    /// 2 moves the hand-over to 128 to 256 m. android_fx_spawns_per_frame at 16 starts sixteen
    /// effects in a frame and defers the rest, oldest first; 0 removes the cap.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] EffectsAndCanvas =
    {
        new("fx_prefetch_prepare", "Display", RuntimeCVarType.Bool, "false",
            "Android, effects: the background read of the effect textures also converts each one for a GPU without the game's compressed formats, instead of the game doing it on the frame an effect first appears. The same picture; the waiting textures take more memory until used. Takes effect at the next launch."),
        new("android_fx_spawns_per_frame", "Display", RuntimeCVarType.Int, "16",
            "Android, effects: how many effects start in one game frame. Entering a town starts every torch, chimney and lamp at once, a pause of its own; past this many, the rest start over the next few frames, oldest first. 0 starts them all at once. Applies at the next loading screen."),
        new("canvas_lean", "Display", RuntimeCVarType.Bool, "false",
            "Android 2D: the touch controls drawn in the UI layer's screen pass instead of one of their own while nothing shows between the two, and a screen fade too faint to change a pixel not drawn. The same picture; the debug channel's render op (canvasLean) flips it live."),
        new("android_fx_hard_all", "Display", RuntimeCVarType.Bool, "false",
            "Android, effects: every smoke, steam, dust and fire particle drawn without its soft fade where it meets a wall or the ground, so none reads the scene's depth: with fx_no_depth_reads (the sun and moon glares) and android_highlight_depth_test only water and rain still end the main view's opaque pass and copy depth. Particles that touch a surface show a straight edge there. Takes effect live."),
        new("android_particles_vertex_lit", "Display", RuntimeCVarType.Bool, "false",
            "Android, effects: the game's own smoke, fire and trail particles are lit at their corners instead of at every pixel, as the original game lights them. Nearly the same picture: a lamp inside a large puff shows no bright middle, smoke within a metre of a lamp reads brighter, and lamp light is not stopped by walls on them. Takes effect at the next launch."),
        new("lite_flat_leaves", "Display", RuntimeCVarType.Bool, "false",
            "Android, trees: the lite tree shaders drawn unshaded, each leaf lit at half the sun's full strength instead of by its own facing, plus its bake and fog as before. Crowns lose their sunlit and shaded sides and lamps no longer light leaves; about 4% of an S10e's frame in Oakfield at Low. Takes effect at the next launch."),
        new("tree_billboards", "Display", RuntimeCVarType.Bool, "false",
            "Android, trees: past three quarters of each tree's stated billboard distance, every tree is drawn as a flat card showing a picture of its model, as the original game drew distant trees, instead of its far model out to its cull. The pictures are captured when an area's trees have loaded and again when the sun moves; tree_far_reach still ends the cards. While the screen is split, trees are drawn as models instead. Takes effect at the next launch."),
        new("tree_billboard_start_scale", "Display", RuntimeCVarType.Double, "1",
            "Android, with tree_billboards: where the cards take over from the tree models, as a multiple of each tree's stated billboard distance (64-128 m for the shipped trees). 1 is the original game's distance; 2 keeps the models twice as far, which costs more but keeps cards further out, past the sun's shadow reach at High. Held to 1-8, never past a tree's cull. Takes effect at the next launch."),
        new("tree_billboard_kinds_per_frame", "Display", RuntimeCVarType.Int, "4",
            "Android, with tree_billboards: how many tree models a capture of the tree pictures draws a frame. 4 spreads a capture over about ten frames (about 37 models in Brightwood); 0 draws all of them in one frame, a longer frame each time. Takes effect at the next launch."),
        new("tree_billboard_turn_degrees", "Display", RuntimeCVarType.Double, "0",
            "Android, with tree_billboards: degrees the view turns before the tree pictures are captured again from the new direction, so a tree's lit side stays where the sun is. Each capture swaps the far trees' pictures while you pan. 0 (the default) keeps the direction of the last capture; 5-90. Takes effect at the next launch."),
        new("tree_billboards_debug_hide_cards", "Developer", RuntimeCVarType.Bool, "false",
            "Android, testing, with tree_billboards: the tree cards are never drawn, while the captures, the card buffer and the models' hand-over run as usual, so far trees past the hand-over are missing. Measures what drawing the cards costs. Takes effect at the next launch."),
        new("tree_billboards_debug_opaque_cut", "Developer", RuntimeCVarType.Bool, "false",
            "Android, testing, with tree_billboards: the tree cards cut out by a plain discard instead of an alpha scissor, so Godot draws them without blending. The same picture. Takes effect at the next launch."),
        new("tree_billboards_debug_draw_last", "Developer", RuntimeCVarType.Bool, "false",
            "Android, testing, with tree_billboards: the tree cards drawn after every other solid surface, instead of where the middle of their area sorts them, so what hides them has drawn first. The same picture. Takes effect at the next launch."),
        new("tree_billboards_debug_first_capture_only", "Developer", RuntimeCVarType.Bool, "false",
            "Android, testing, with tree_billboards: after an area's first capture, the tree pictures are captured only for newly loaded trees, never again for the sun or a turn, so their lit sides go stale. Takes effect at the next launch."),
        new("debug_cutouts", "Developer", RuntimeCVarType.String, "off",
            "Android, testing, lite shaders: the cut-out surfaces (hedges, undergrowth, leaves) drawn wrong on purpose to price a depth pre-pass. opaque: no cut-out holes, so they draw as solid cards. depth_only: the holes kept, drawn black and unlit. hidden: not drawn, their vertex work kept. Takes effect at the next launch.",
            "off|Off,opaque|Opaque,depth_only|Depth only,hidden|Hidden"),
        new("lite_flat_cutouts", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: hedges, brambles, bushes and other cut-out objects are lit at one level from the sun, as lite_flat_leaves lights tree leaves, instead of at every pixel. They lose the difference between their lit and shaded sides, and lamps no longer light them. Applies the next time the game starts."),
        new("lite_flat_swaying_plants", "Display", RuntimeCVarType.Bool, "false",
            "Android, lite shaders: swaying plants (nettles, ferns, flowers and grass on the wind shader), which lite_flat_cutouts leaves per pixel, lit at one level from the sun as flat cut-outs are. Changes the picture: they lose the difference between their lit and shaded sides, and lamps no longer light them. Meant for Low. Applies the next time you start the game."),
        new("android_cutout_depth_prepass", "Display", RuntimeCVarType.Bool, "false",
            "Android: hedges and bushes are drawn depth first, so the pixels behind them are not lit for nothing. The same picture; one more draw for each hedge. Medium's since revision 27. Applies the next time you start the game."),
        new("debug_cutout_prepass_equal", "Developer", RuntimeCVarType.Bool, "true",
            "Android, testing, with android_cutout_depth_prepass: the cut-outs' colour draws compare depth EQUAL, so their holes fail the depth test before shading. False compares GREATER_OR_EQUAL, as every other solid draw does: the Adreno keeps its coarse depth test for them, but each layer's holes are shaded before the discard drops them. The same picture. Takes effect at the next launch."),
        new("debug_cutout_prepass_scope", "Developer", RuntimeCVarType.String, "two_sided",
            "Android, testing, with android_cutout_depth_prepass: which cut-outs are drawn depth first. A comma list of two_sided (hedges, bushes, railings; the default), wind (swaying undergrowth) and trees (tree leaves), or all; add no_translucent to leave out the solid pass of see-through-edged leaves. The same picture. Takes effect at the next launch."),
        new("lite_vertex_lit_no_specular", "Display", RuntimeCVarType.Bool, "false",
            "Android, with lite_vertex_lit_props: objects lit at their corners skip Godot's per-corner highlight (every material but authored PBR). Props lose the shine lamps and the sun put on them. Meant for Low. Applies at the next launch."),
        new("lite_vertex_lit_props", "Display", RuntimeCVarType.Bool, "false",
            "Android, objects: the lite prop and building shaders compiled with vertex_lighting, their direct light worked out at their corners by Godot's own light functions instead of per pixel by the game's. The sun keeps its shadow; lamps fall off as Godot's lights do, without the direct AO, and their pools follow a wall's vertices. Foliage and cut-out materials stay per pixel. About 5-7% of an Adreno 640's GPU time in Oakfield at Low. Takes effect at the next launch."),
    };

    /// <summary>
    /// The only group in the Lighting category: two Bools, both off by default. The sentinel acts
    /// only with stable_light_counts on, per its description. It costs two light evaluations per
    /// pixel, so it is meant for when the plain fillers leave a stray light. Both keys are also
    /// named for the debug channel (stableLightCounts and stableLightSentinel), so they can change
    /// live as well as at launch.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] StableLightCounts =
    {
        new("stable_light_counts", "Lighting", RuntimeCVarType.Bool, "false",
            "Android: zero-energy, never-shaded lights paired with every object, so each draw keeps the same light count as lamps come and go and Godot compiles no new pipeline for it (a hitch of up to seconds on Adreno). The same picture; turning it on recompiles each material once. The debug channel's render op (stableLightCounts) flips it live."),
        new("stable_light_counts_sentinel", "Lighting", RuntimeCVarType.Bool, "false",
            "With stable_light_counts: one filler of each type kept in the light buffer, so an object no lamp reaches shades a defined light that adds nothing instead of an unwritten entry. Costs two cheap light evaluations per pixel; only for when the plain fillers show a stray light. Live as stableLightSentinel."),
    };

    /// <summary>
    /// A single Developer-category Int whose default of 0 means no forced collections. A positive
    /// value is a period in milliseconds: 250 asks a background thread for a young-generation
    /// collection four times a second. That slows the game so that crashes which need a collection
    /// at the wrong moment show up within a few loads. It is read at the next launch.
    /// </summary>
    public static readonly RuntimeCVarDefinition[] GcStress =
        { new("debug_gc_stress_ms", "Developer", RuntimeCVarType.Int, "0",
            "Android, testing: a background thread forces a garbage collection of the young generations every this many milliseconds, to make crash windows that need a collection at the wrong moment show up in a few loads. Slows the game; 0 is off. Takes effect at the next launch.") };

    /// <summary>
    /// Kept as the last field so that every group above is assigned before BuildAllKeys reads them,
    /// since C# runs static field initializers from top to bottom. The set is built once per
    /// process, at type initialization, from the fourteen groups that method lists. The public
    /// OcclusionCulling group contributes only through OcclusionBuffer, so occlusion_culling is not
    /// a member. Lookups are ordinal and case-sensitive. Callers can test and enumerate the set
    /// through this field but cannot add to it.
    /// </summary>
    public static readonly IReadOnlySet<string> AllKeys = BuildAllKeys();
}
