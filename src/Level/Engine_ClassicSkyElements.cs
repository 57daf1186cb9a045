/*
 * Each frame this drives a classic-style sky: sun and moon glare quads, a point-mesh star field,
 * and three textured sprites (sun, moon and surface sun) handed to Engine_ClassicSkyLayers. Update
 * does nothing unless Active is true and a camera is given. Glare and Stars create their
 * MeshInstance3D children under the container on their first successful call, and after that they
 * only toggle visibility and set shader parameters. Textures are found by hash through Load. On a
 * miss, Load starts a background task and returns null, and a later call drains the finished
 * results on the calling thread. So a texture appears only some frames after its hash first shows
 * up. The static caches and queue are shared by every caller.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Models;
namespace Peldelix.Level
{
    public static class Engine_ClassicSkyElements
    {
        private const string GlareVertex = "res://src/Engine/level/environment/celestial/classic_celestial_vertex.gdshaderinc";
        private const string GlarePixel = "PSHADER_SUNGLARE";
        private const string StarsVertex = "VSHADER_SKY_STARS";
        private const string StarsPixel = "PSHADER_SKY_STARS";
        /// <summary>
        /// Theme parameters below this threshold count as switched off for the sun, moon, moon
        /// glare and stars.
        /// </summary>
        private const float Gate = 0.0001f;
        /// <summary>
        /// The star mesh holds this many vertices, all left at the zero vector, so where each point
        /// lands must come from the stars vertex shader.
        /// </summary>
        private const int StarCount = 512;
        private static readonly NodePath SunGlarePath = "ClassicSunGlare";
        private static readonly NodePath MoonGlarePath = "ClassicMoonGlare";
        private static readonly NodePath StarsPath = "ClassicStars";
        private static readonly StringName ElementDir = "element_dir";
        private static readonly StringName ElementDistance = "element_distance";
        private static readonly StringName ElementHalf = "element_half";
        private static readonly StringName SunColour = "ps_g_SunColour";
        private static readonly StringName GlareTexture = "ps_g_SunGlareTexture";

        /// <summary>
        /// Holds finished loads keyed by hash. A failed load is stored as null, so Load returns
        /// null for that hash from then on and never requests it again.
        /// </summary>
        private static readonly Dictionary<uint, Texture2D> Textures = new();
        /// <summary>
        /// Shared scratch buffer that Update refills before passing it to SetFrameView for the
        /// second view.
        /// </summary>
        private static readonly float[] _four = new float[4];
        /// <summary>
        /// Hashes with a background load in flight, so each hash starts at most one task until its
        /// result is drained.
        /// </summary>
        private static readonly HashSet<uint> Loading = new();
        /// <summary>
        /// Background tasks put their results here; Load drains it on the calling thread, so the
        /// background tasks never touch Textures or Loading.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<(uint Hash, Texture2D Texture)> Loaded = new();

        private static readonly StringName VsStarParamsName = "vs_g_StarParams";
        private static readonly StringName VsCamPosName = "vs_g_CamPos";
        private static readonly StringName XrPointRangeName = "xr_point_range";

        public static bool Active => Engine_ClassicMaterial.Active && Engine_ClassicTheme.Live;

        // Sun image slot 2, moon image slot 6, surface sun image slot 3; decoded textures are cached by hash.
        public static void Update(Node3D container, Camera3D camera)
        {
            // Registration of the sky layers runs before any sprite is published below.
            if (!Active || camera == null) return;
            Engine_ClassicSkyLayers.EnsureRegistered();
            Vector3 sun = ToGodot(Engine_ClassicTheme.SunDirection);
            Vector3 moon = ToGodot(Engine_ClassicTheme.MoonDirection);
            Vector3 sunColour = Engine_ClassicTheme.SunColour;
            float sunEnable = Engine_ClassicTheme.Param(7), showTexture = Engine_ClassicTheme.Param(100);
            // The phase is clamped to 0..7 and picks one of eight equal horizontal cells of the
            // moon texture; phase 3 gives U from 0.375 to 0.5.
            int phase = System.Math.Clamp(Engine_ClassicTheme.MoonPhase, 0, 7);
            Vector4 moonUv = new(phase * 0.125f, 0, (phase + 1) * 0.125f, 1);
            // Dot product of the camera forward vector (negated basis Z) with the sun direction: 1
            // when looking straight at the sun, negative when facing away.
            float alignment = new Vector3(-camera.GlobalBasis.Z.X, -camera.GlobalBasis.Z.Y, -camera.GlobalBasis.Z.Z).Dot(sun);
            // A second view camera exists only when Engine_ClassicViews reports more than one
            // view.
            Camera3D target = Engine_ClassicViews.Count > 1 ? Engine_ClassicViews.Camera(1) : null;
            float targetAlignment = target != null ? new Vector3(-target.GlobalBasis.Z.X, -target.GlobalBasis.Z.Y, -target.GlobalBasis.Z.Z).Dot(sun) : -1;
            // The glare colour falls off with alignment squared (alignment 0.5 gives a quarter of
            // the colour) and is zero when facing away. The node stays visible if either view
            // faces the sun, because both views share this one quad and the second view gets its
            // own colour below.
            Glare(container, SunGlarePath, 0, sun, 1999, Engine_ClassicTheme.Param(101) * 2000, alignment >= 0 ? sunColour * showTexture * alignment * alignment : Vector3.Zero, 5, sunEnable >= Gate && (alignment >= 0 || targetAlignment >= 0));
            if (target != null)
            {
                Vector3 targetSun = targetAlignment >= 0 ? sunColour * showTexture * targetAlignment * targetAlignment : Vector3.Zero;
                _four[0] = targetSun.X; _four[1] = targetSun.Y; _four[2] = targetSun.Z; _four[3] = 0;
                // Stores the second view's glare colour in the HostSunGlareColour register; the
                // sun glare shader reads it through the ViewParam define built in Glare.
                Engine_ClassicConstants.SetFrameView(1, true, Engine_ClassicRegisters.Ps.HostSunGlareColour, _four);
            }
            float moonShow = Engine_ClassicTheme.Param(67);
            // The moon glare uses a fixed grey colour of 0.025 times the show parameter,
            // visibility column 1 and texture slot 7.
            Glare(container, MoonGlarePath, 1, moon, 1000, Engine_ClassicTheme.Param(68) * 300, Vector3.One * (0.025f * moonShow), 7, moonShow >= Gate);
            Stars(container, camera);
            // Each Rid stays default, and so invalid, until its texture has loaded. The IsValid
            // checks below keep those sprites inactive until then.
            Rid sunTexture = SlotTexture(2), moonTexture = SlotTexture(6), surfaceSunTexture = SlotTexture(3);
            // The surface sun colour is the sun colour times a per-channel colour from parameter
            // 93, times the scalar parameter 94.
            Vector3 surface = sunColour * new Vector3(Engine_ClassicTheme.Param(93), Engine_ClassicTheme.Param(93, 1), Engine_ClassicTheme.Param(93, 2)) * Engine_ClassicTheme.Param(94);
            Vector3 tint = sunColour * Engine_ClassicTheme.Param(97);
            Engine_ClassicSkyLayers.Sprite celestial = new() { Active = sunEnable >= Gate && sunTexture.IsValid, Direction = sun, Distance = 1900, Half = new Vector2(Engine_ClassicTheme.Param(95) * 600, Engine_ClassicTheme.Param(96) * 600), Colour = new Vector4(tint.X, tint.Y, tint.Z, 0), Texture = sunTexture, Uv = new Vector4(0, 0, 1, 1) };
            Engine_ClassicSkyLayers.Sprite moonLayer = new() { Active = Engine_ClassicTheme.Param(65) >= Gate && moonTexture.IsValid, Direction = moon, Distance = 4000, Half = Vector2.One * (Engine_ClassicTheme.Param(66) * 400), Texture = moonTexture, Uv = moonUv };
            Engine_ClassicSkyLayers.Sprite surfaceSun = new() { Active = sunEnable >= Gate && surfaceSunTexture.IsValid, Direction = sun, Distance = 1900, Half = Vector2.One * (Engine_ClassicTheme.Param(92) * 300), Colour = new Vector4(surface.X, surface.Y, surface.Z, 0), Texture = surfaceSunTexture, Uv = new Vector4(0, 0, 1, 1) };
            Engine_ClassicSkyLayers.Publish(celestial, moonLayer, surfaceSun, Engine_ClassicTheme.Param(92), Engine_ClassicTheme.Param(66));
        }
        /// <summary>
        /// The visibility index picks a texel column in the global celestial visibility textures.
        /// Each eye reads its own texture through XR_SECOND_VIEW and scales its output rgb by the
        /// square of that value.
        /// </summary>
        private static void Glare(Node3D container, NodePath path, int visibility, Vector3 direction, float distance, float half, Vector3 colour, int slot, bool on)
        {
            MeshInstance3D found = container.GetNodeOrNull<MeshInstance3D>(path);
            if (found == null)
            {
                string code = "global uniform sampler2D " + "fable_celestial_visibility" + ";\n"
                    + "global uniform sampler2D " + "fable_celestial_visibility_second" + ";\n"
                    + "#define XR_BEFORE_OUTPUT(c) { float xr_v = XR_SECOND_VIEW ? texelFetch(" + "fable_celestial_visibility_second" + ", ivec2(" + visibility + ", 0), 0).r : texelFetch(" + "fable_celestial_visibility" + ", ivec2(" + visibility + ", 0), 0).r; (c).rgb *= xr_v * xr_v; }\n"
                    + "#define XR_ALPHA_OUT(a) 0.0" + (visibility == 0 ? "\n" + Engine_ClassicShaders.ViewParam("ps_g_SunColour", true,
                        Engine_ClassicRegisters.Ps.HostSunGlareColour, "true") : string.Empty);
                Shader shader = Engine_ClassicShaders.Compose(GlareVertex,
                    GlarePixel, "unshaded, blend_premul_alpha, depth_draw_never, depth_test_disabled, cull_disabled, shadows_disabled, fog_disabled", 0, code);
                // If composing the shader fails, no node is added, so creation is tried again on
                // the next call.
                if (shader == null) return;
                ShaderMaterial material = new() { Shader = shader, RenderPriority = 20 };
                found = new MeshInstance3D { Name = path.ToString(), Mesh = Engine_CelestialElements.QuadMesh(path.ToString()), MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 2097152u, ExtraCullMargin = 16384 };
                container.AddChild(found);
            }
            ShaderMaterial shading = (ShaderMaterial)found.MaterialOverride;
            // Hidden glare nodes skip all parameter and texture updates.
            found.Visible = on; if (!on) return;
            shading.SetShaderParameter(ElementDir, direction); shading.SetShaderParameter(ElementDistance, distance);
            shading.SetShaderParameter(ElementHalf, new Vector2(half, half));
            shading.SetShaderParameter(SunColour, new Vector4(colour.X, colour.Y, colour.Z, 0));
            uint hash = Engine_ClassicTheme.TopHash(slot);
            // The texture is rebound only when the slot hash differs from the one recorded in the
            // slot_hash meta. While Load still returns null the meta stays unset, so the check
            // repeats each frame, and a hash of 0 leaves whatever texture was bound before.
            if (hash != 0 && (!found.HasMeta("slot_hash") || (uint)found.GetMeta("slot_hash").AsInt64() != hash)
                && Load(hash) is Texture2D texture && texture != null) { found.SetMeta("slot_hash", (long)hash); shading.SetShaderParameter(GlareTexture, texture); }
        }
        private static void Stars(Node3D container, Camera3D camera)
        {
            float brightness = Engine_ClassicTheme.Param(70);
            MeshInstance3D stars = container.GetNodeOrNull<MeshInstance3D>(StarsPath);
            if (stars == null)
            {
                string code = "#define XR_ALPHA_OUT(a) 0.0\n"
                    + "uniform vec2 xr_point_range = vec2(0.1, 64.0);\n"
                    + "#define XR_POINT_SIZE(s) clamp((s), xr_point_range.x, xr_point_range.y)\n" + Engine_ClassicShaders.ViewParam("vs_g_CamPos", false,
                        Engine_ClassicRegisters.Vs.HostStarsEye, "true");
                Shader shader = Engine_ClassicShaders.Compose(StarsVertex, StarsPixel,
                    "unshaded, blend_premul_alpha, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled", 0, code);
                // Without POINT_SIZE in the composed code no node is created, and the next call
                // tries again.
                if (shader == null || !shader.Code.Contains("POINT_SIZE", System.StringComparison.Ordinal)) return;
                Godot.Collections.Array arrays = new(); arrays.Resize((int)Mesh.ArrayType.Max);
                arrays[(int)Mesh.ArrayType.Vertex] = new Vector3[StarCount];
                ArrayMesh mesh = new(); Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Points, arrays);
                arrays.Dispose();
                stars = new MeshInstance3D { Name = "ClassicStars", Mesh = mesh,
                    MaterialOverride = new ShaderMaterial { Shader = shader, RenderPriority = -126 }, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 2097152u, ExtraCullMargin = 16384,
                    TopLevel = true, Transform = new Transform3D(Basis.FromScale(new Vector3(-1, 1, -1)), Vector3.Zero) };
                container.AddChild(stars);
            }
            // Below the gate the stars are hidden and their parameters are left untouched.
            stars.Visible = brightness >= Gate; if (!stars.Visible) return;
            ShaderMaterial shading = (ShaderMaterial)stars.MaterialOverride;
            // The eye position is converted back to guest axes, because the shader receives it in
            // that space.
            float time = Engine_ClassicFeed.Seconds; Vector3 eye = ToGuest(camera.GlobalPosition);
            shading.SetShaderParameter(VsStarParamsName, new Vector4(time, brightness, 1.5f, 2.5f));
            shading.SetShaderParameter(VsCamPosName, new Vector4(eye.X, eye.Y, eye.Z, 0));
            // Point size limits scale with viewport width against 1280 pixels; at 1920 wide the
            // factor is 1.5 and sizes clamp to 0.15..96.
            float pixels = (Engine_ClassicViews.Camera(0) ?? camera).GetViewport().GetVisibleRect().Size.X / 1280f;
            shading.SetShaderParameter(XrPointRangeName, new Vector2(0.1f * pixels, 64 * pixels));
        }
        private static Rid SlotTexture(int slot)
        {
            uint hash = Engine_ClassicTheme.TopHash(slot);
            // Returns a default Rid when the slot has no hash or its texture has not finished
            // loading.
            return hash != 0 && Load(hash) is Texture2D texture ? texture.GetRid() : default;
        }
        private static Texture2D Load(uint hash)
        {
            // First moves every completed result into the cache, so results land on this thread
            // and are seen by this call.
            while (Loaded.TryDequeue(out (uint Hash, Texture2D Texture) item)) { Loading.Remove(item.Hash); Textures[item.Hash] = item.Texture; }
            if (Textures.TryGetValue(hash, out Texture2D cached)) return cached;
            // Loading.Add returns false for a hash already in flight, so repeated frames don't
            // start duplicate tasks. An exception in the task is stored as a null texture.
            if (Loading.Add(hash)) System.Threading.Tasks.Task.Run(() => { Texture2D texture;
                    try { texture = Engine_EnvironmentTextures.Load(hash, Engine_BnkMeshLoader.ReadBytes, out string _); }
                    catch (System.Exception) { texture = null; }
                    Loaded.Enqueue((hash, texture)); });
            return null;
        }
        /// <summary>
        /// Negates X and swaps Y and Z, so (1, 2, 3) becomes (-1, 3, 2). ToGuest uses the same
        /// mapping, which is its own inverse.
        /// </summary>
        private static Vector3 ToGodot(Vector3 sky) => new(-sky.X, sky.Z, sky.Y);
        private static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);
    }
}
