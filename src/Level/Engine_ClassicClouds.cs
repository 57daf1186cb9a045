/*
 * Builds and keeps updated the shader materials for cloud cards in the classic shader path.
 * Material composes the plain cloud shader, chooses the mist variant when the last Pump found a
 * mist volume, fills the layer and scroll parameters, and records the card in a weak list. Pump
 * runs each frame. It finds mist volumes at the first and, with two views, the second camera, and
 * holds a constants row only while mist is live. When the volume set changes it swaps shaders and
 * rebinds mist on every card, and it writes viewer and light values to each card. PumpView writes
 * the same viewer and light data into one view's frame constants, and all state lives in static
 * fields shared by these calls.
 */
using Godot;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// Cloud card materials for the classic shader path, with the per-frame and per-view pumps that feed them viewer,
/// light, and mist data.
/// </summary>
public static class Engine_ClassicClouds
{
    /// <summary>Render mode for the cloud shaders.</summary>
    private const string RenderMode = "unshaded, blend_mix, depth_draw_always, cull_disabled";

    /// <summary>Boolean bit that enables mist in the cloud pixel shader.</summary>
    private const uint EnableMist = 0x00020000;

    /// <summary>The cloud shader without mist.</summary>
    private static Shader? _plain;

    /// <summary>The mist variant; null when the library has no mist entry.</summary>
    private static Shader? _misted;

    /// <summary>
    /// Makes Misted try to compose the mist variant at most once, so a missing library entry or a
    /// failed compose is not retried every frame.
    /// </summary>
    private static bool _mistedTried;

    /// <summary>
    /// Constants row held while any mist volume is live; 0 means no row is held. Pump acquires and
    /// releases it, and ApplyMist binds it as xr_cloud_row.
    /// </summary>
    private static int _row;

    /// <summary>
    /// Volume found at camera 0 on the last Pump; it is null when there is none or no row could be
    /// held.
    /// </summary>
    private static Engine_ClassicMist.Volume? _mist;

    /// <summary>
    /// Volume found at camera 1 on the last Pump; it is set only when two views with cameras exist.
    /// </summary>
    private static Engine_ClassicMist.Volume? _secondMist;

    /// <summary>Live cloud materials; dead ones are pruned by Pump.</summary>
    private static readonly System.Collections.Generic.List<System.WeakReference<ShaderMaterial>> _materials = new();

    /// <summary>Meta marking cloud materials. C#: Engine_ClassicClouds.ClassicCloudMeta.</summary>
    public static readonly StringName ClassicCloudMeta = "xenos_cloud";

    /// <summary>The cloud layer's theme slot. C#: Engine_ClassicClouds.LayerMeta.</summary>
    public static readonly StringName LayerMeta = "xenos_cloud_layer";

    /// <summary>
    /// Declares the row uniform that the shader reads through XR_ROW_UNIFORM, then adds the view
    /// defines, the per-view mist density sampler and the per-view booleans.
    /// </summary>
    private static string MistedDefines => $"uniform int xr_cloud_row = 0;\n#define XR_ROW_UNIFORM xr_cloud_row\n{ViewDefines}\n{Engine_ClassicShaders.ViewSampler("ps_g_MistDensitySampler")}\n" +
        $"{Engine_ClassicShaders.ViewBooleans()}";

    /// <summary>
    /// Binds viewer position, viewer direction and light position to host cloud registers; both the
    /// plain and the mist variants use these.
    /// </summary>
    private static string ViewDefines =>
        Engine_ClassicShaders.ViewParam("ps_g_ViewerPosition", true,
            Engine_ClassicRegisters.Ps.HostCloudViewer, "true") + "\n" +
        Engine_ClassicShaders.ViewParam("ps_g_ViewerDirection", true,
            Engine_ClassicRegisters.Ps.HostCloudDirection, "true") + "\n" +
        Engine_ClassicShaders.ViewParam("ps_g_LightPosition", true,
            Engine_ClassicRegisters.Ps.HostCloudLight, "true");

    /// <summary>The material for a cloud card, or null without the classic material mode or its shader.</summary>
    public static ShaderMaterial? Material(Texture2D density, CloudLayerTheme layer)
    {
        // Without classic material mode no card material is made, and the caller gets null.
        if (!Engine_ClassicMaterial.Active)
        {
            return null;
        }

        // The plain shader is composed on each call and stored in _plain, which Pump uses to
        // switch cards back when mist goes away.
        Shader? plain = Engine_ClassicShaders.Compose(
            "VSHADER_CLOUDS", "PSHADER_CLOUDS", RenderMode, 0, ViewDefines);
        if (plain is null)
        {
            return null;
        }

        _plain = plain;
        // Falls back to the plain shader when mist is active but the mist variant is unavailable.
        var material = new ShaderMaterial
        {
            // The misted shader only while a mist volume is active.
            Shader = _mist is not null || _secondMist is not null ? Misted() is { } misted ? misted : plain : plain
        };
        material.SetMeta(ClassicCloudMeta, true);
        material.SetShaderParameter(PsCloudsSamplerName, density);
        material.SetShaderParameter(XrSpecConstantsName, 2u);
        material.SetShaderParameter(XrAlphaThresholdName, 0.021568628f);
        SetLayer(material, layer);
        SetScroll(material, 0f, 0f);
        // A card created while mist is live needs its mist bindings now, because Pump rebinds only
        // on frames where the volume set changes.
        if (_mist is not null || _secondMist is not null)
        {
            ApplyMist(material);
        }
        // Pump prunes this list under the same lock, and the weak reference lets a dropped
        // material be collected without Pump keeping it alive.
        lock (_materials)
        {
            _materials.Add(new System.WeakReference<ShaderMaterial>(material));
        }
        return material;
    }

    /// <summary>
    /// The live theme's parameters for the material's layer when the theme is live, else the given layer.
    /// C#: Engine_ClassicClouds.SetLayer(...) -> void
    /// </summary>
    public static void SetLayer(ShaderMaterial material, CloudLayerTheme layer)
    {
        // The theme path is used only for materials tagged with LayerMeta, and it takes the index
        // from that meta rather than from the layer argument. Each layer uses 14 theme parameters.
        // For index 2, baseIndex is 161, so transparency comes from 161, normal strength from 163,
        // ambient from 165, brightness from 166, and scale from 171 and 172.
        if (Engine_ClassicTheme.Live && material.HasMeta(LayerMeta))
        {
            int index = material.GetMeta(LayerMeta).AsInt32();
            // Updates the density texture before the other parameters so the card follows the
            // theme's texture as well.
            FollowDensity(material, index);
            int baseIndex = 133 + 14 * index;
            material.SetShaderParameter(PsCloudsScaleName, new Vector4(
                Engine_ClassicTheme.Param(baseIndex + 10), Engine_ClassicTheme.Param(baseIndex + 11), 0f, 0f));
            material.SetShaderParameter(PsTransparencyName, Splat(Engine_ClassicTheme.Param(baseIndex)));
            material.SetShaderParameter(PsNormalStrengthName,
                Splat(Engine_Clouds.ShaderNormalStrength(Engine_ClassicTheme.Param(baseIndex + 2))));
            material.SetShaderParameter(PsAmbientLightName, Splat(Engine_ClassicTheme.Param(baseIndex + 4)));
            material.SetShaderParameter(PsBrightnessName, Splat(Engine_ClassicTheme.Param(baseIndex + 5)));
            return;
        }

        // Without a live theme, or without the meta, the values come straight from the given
        // layer.
        material.SetShaderParameter(PsCloudsScaleName,
            new Vector4(layer.TextureScaleX, layer.TextureScaleY, 0f, 0f));
        material.SetShaderParameter(PsTransparencyName, Splat(layer.Transparency));
        material.SetShaderParameter(PsNormalStrengthName,
            Splat(Engine_Clouds.ShaderNormalStrength(layer.NormalStrength)));
        material.SetShaderParameter(PsAmbientLightName, Splat(layer.AmbientLight));
        material.SetShaderParameter(PsBrightnessName, Splat(layer.Brightness));
    }

    /// <summary>The accumulated UV scroll. C#: Engine_ClassicClouds.SetScroll(...) -> void</summary>
    public static void SetScroll(ShaderMaterial material, float x, float y)
    {
        material.SetShaderParameter(PsAccumulatedUVOffsetName, new Vector4(x, y, 0f, 0f));
    }

    /// <summary>
    /// Per frame: picks the mist volumes under the views, swaps shaders when they change, and writes viewer,
    /// direction, and light to every live cloud material.
    /// </summary>
    public static void Pump(Vector3 eye, Vector3 viewerDirection, Vector3 lightColour, Vector3 lightDirection)
    {
        // A mist lookup at the first camera happens only if the mist variant exists. The zero-size
        // box at the camera position makes this a point query.
        Engine_ClassicMist.Volume? mist = Misted() is { } && Engine_ClassicViews.Camera(0) is { } player
            ? Engine_ClassicMist.VolumeFor(new Aabb(player.GlobalPosition, Vector3.Zero))
            : null;
        // Two views count as split only if the second camera actually exists.
        bool splitCameras = Engine_ClassicViews.Count > 1 && Engine_ClassicViews.Camera(1) is { };
        Engine_ClassicMist.Volume? secondMist = splitCameras && Misted() is { } && Engine_ClassicViews.Camera(1) is { } second
            ? Engine_ClassicMist.VolumeFor(new Aabb(second.GlobalPosition, Vector3.Zero))
            : null;
        bool mistLive = mist is not null || secondMist is not null;
        // The row is acquired on the first frame with mist. If AcquireRow returns 0, the next
        // branch treats mist as off and the row is requested again next frame.
        if (mistLive && _row == 0)
        {
            _row = Engine_ClassicConstants.AcquireRow();
        }

        if (mistLive && _row != 0)
        {
            // With a single view secondMist is always null, so mistLive guarantees that mist is
            // not null here.
            if (!splitCameras)
            {
                // A single view writes the row without a view index.
                Engine_ClassicMist.WriteRegisters(mist!, _row);
            }
            else
            {
                if (mist is not null)
                {
                    Engine_ClassicMist.WriteRegisters(mist, _row, 0);
                }

                if (secondMist is not null)
                {
                    Engine_ClassicMist.WriteRegisters(secondMist, _row, 1);
                }
            }
        }
        else
        {
            // With no row, the volumes are cleared so the cards fall back to the plain shader.
            mist = secondMist = null;
            mistLive = false;
        }

        // Volumes are compared by reference, so a new volume under either camera triggers a shader
        // swap and mist rebinding on all cards this frame.
        bool mistChanged = !ReferenceEquals(mist, _mist) || !ReferenceEquals(secondMist, _secondMist);
        _mist = mist;
        _secondMist = secondMist;
        // One shader serves both views, so the cards follow whichever volume exists.
        Engine_ClassicMist.Volume? anyMist = mist ?? secondMist;

        // A w of 1 marks points (eye, light position) and a w of 0 marks the direction.
        var eyeVector = new Vector4(eye.X, eye.Y, eye.Z, 1f);
        var viewerVector = new Vector4(viewerDirection.X, viewerDirection.Y, viewerDirection.Z, 0f);
        var lightVector = new Vector4(lightColour.X, lightColour.Y, lightColour.Z, 1f);
        // Places the light 2000 units from the eye against lightDirection. For example, an eye at
        // (0,0,0) with a direction of (0,-1,0) gives (0,2000,0).
        Vector3 lightTarget = eye - lightDirection * 2000f;
        var lightPosition = new Vector4(lightTarget.X, lightTarget.Y, lightTarget.Z, 1f);
        lock (_materials)
        {
            // Walks the list backwards so RemoveAt does not skip the next entry.
            for (int i = _materials.Count - 1; i >= 0; i--)
            {
                // Drops entries whose material was collected or whose Godot object is no longer
                // valid.
                if (!_materials[i].TryGetTarget(out ShaderMaterial? material) ||
                    !GodotObject.IsInstanceValid(material))
                {
                    _materials.RemoveAt(i);
                    continue;
                }

                if (mistChanged)
                {
                    // A null wanted shader leaves the card's shader as it is.
                    Shader? wanted = anyMist is not null ? _misted : _plain;
                    if (wanted is not null && material.Shader != wanted)
                    {
                        material.Shader = wanted;
                    }

                    // When mist ends, the old mist parameters stay on the card, but the plain
                    // shader does not read them.
                    if (anyMist is not null)
                    {
                        ApplyMist(material);
                    }
                }

                material.SetShaderParameter(PsViewerPositionName, eyeVector);
                material.SetShaderParameter(PsViewerDirectionName, viewerVector);
                material.SetShaderParameter(PsLightColorName, lightVector);
                material.SetShaderParameter(PsLightPositionName, lightPosition);
            }
        }

        // The row is released after the loop, once no volume is live, so it can be reacquired
        // later.
        if (!mistLive && _row != 0)
        {
            Engine_ClassicConstants.ReleaseRow(_row);
            _row = 0;
        }
    }

    /// <summary>Binds the mist row, samplers, and per-view booleans on a card.</summary>
    private static void ApplyMist(ShaderMaterial material)
    {
        // Reads the volumes Pump stored. The first density sampler takes whichever volume exists,
        // so with only second-view mist it holds the second volume.
        Engine_ClassicMist.Volume? anyMist = _mist ?? _secondMist;
        if (anyMist is null)
        {
            return;
        }

        material.SetShaderParameter(XrCloudRowName, _row);
        material.SetShaderParameter(PsMistDensitySamplerName, anyMist.Density64);
        material.SetShaderParameter(PsMistHeightSamplerName, Engine_ClassicMist.FlatHeight);
        // The first view's mist bit is set only when camera 0 has its own volume; the second
        // view's bit is set separately below.
        material.SetShaderParameter(XrBooleansName, _mist is not null ? EnableMist : 0u);
        if (_secondMist is not null)
        {
            material.SetShaderParameter(PsMistDensitySecondName, _secondMist.Density64);
        }

        material.SetShaderParameter(XrSecondBooleansName, _secondMist is not null ? EnableMist : 0u);
    }

    /// <summary>
    /// Writes viewer, direction, and light position into one view's frame constants.
    /// </summary>
    public static void PumpView(int view, Vector3 eye, Vector3 viewerDirection, Vector3 lightDirection)
    {
        // Uses the same light formula as Pump, so the per-view constants match the card
        // parameters.
        Vector3 lightTarget = eye - lightDirection * 2000f;
        Four(view, Engine_ClassicRegisters.Ps.HostCloudViewer, eye.X, eye.Y, eye.Z, 1f);
        Four(view, Engine_ClassicRegisters.Ps.HostCloudDirection,
            viewerDirection.X, viewerDirection.Y, viewerDirection.Z, 0f);
        Four(view, Engine_ClassicRegisters.Ps.HostCloudLight,
            lightTarget.X, lightTarget.Y, lightTarget.Z, 1f);
    }

    /// <summary>
    /// Scratch array reused by every Four call to avoid allocating a new array.
    /// </summary>
    private static readonly float[] _four = new float[4];

    /// <summary>
    /// Packs four floats into the scratch array and writes them to one register of a view's frame
    /// constants.
    /// </summary>
    private static void Four(int view, int register, float x, float y, float z, float w)
    {
        _four[0] = x;
        _four[1] = y;
        _four[2] = z;
        _four[3] = w;
        Engine_ClassicConstants.SetFrameView(view, true, register, _four);
    }

    private static Shader? Misted()
    {
        // A null result after the first attempt stays null for the rest of the run.
        if (_misted is null && !_mistedTried)
        {
            _mistedTried = true;
            _misted = Engine_ClassicShaders.HasEntry("PSHADER_CLOUDS_MIST")
                ? Engine_ClassicShaders.Compose(
                    "VSHADER_CLOUDS", "PSHADER_CLOUDS_MIST", RenderMode, 0, MistedDefines)
                : null;
        }

        return _misted;
    }

    /// <summary>A value written to all four components.</summary>
    private static Vector4 Splat(float v) => new(v, v, v, v);

    /// <summary>Reloads the layer's density texture when the live theme's hash for it changes.
    /// C#: Engine_ClassicClouds.FollowDensity(...) -> void</summary>
    private static void FollowDensity(ShaderMaterial material, int index)
    {
        // Only layer indices 0 to 3 are handled; they read top-hash slots 8 to 11.
        if (!Engine_ClassicTheme.TexturesLive || index < 0 || index > 3)
        {
            return;
        }

        uint hash = Engine_ClassicTheme.TopHash(8 + index);
        // A hash of 0 means no texture, and a stored hash equal to the current one means nothing
        // changed. The hash is stored as a long meta and cast back to uint for the comparison.
        if (hash == 0 || (material.HasMeta(DensityHashMeta) && (uint)material.GetMeta(DensityHashMeta).AsInt64() == hash))
        {
            return;
        }

        // The hash is recorded before loading, so a failed load is not retried until the theme's
        // hash changes.
        material.SetMeta(DensityHashMeta, (long)hash);
        Texture2D? density = Engine_EnvironmentTextures.Load(hash, Engine_BnkMeshLoader.ReadBytes, out _);
        if (density is not null)
        {
            material.SetShaderParameter(PsCloudsSamplerName, density);
        }
    }

    private static readonly StringName DensityHashMeta = "xenos_density_hash";

    private static readonly StringName PsCloudsSamplerName = "ps_g_CloudsSampler";

    private static readonly StringName XrSpecConstantsName = "xr_spec_constants";

    private static readonly StringName XrAlphaThresholdName = "xr_alpha_threshold";

    private static readonly StringName PsCloudsScaleName = "ps_g_CloudsScale";

    private static readonly StringName PsTransparencyName = "ps_g_Transparency";

    private static readonly StringName PsNormalStrengthName = "ps_g_NormalStrength";

    private static readonly StringName PsAmbientLightName = "ps_g_AmbientLight";

    private static readonly StringName PsBrightnessName = "ps_g_Brightness";

    private static readonly StringName PsAccumulatedUVOffsetName = "ps_g_AccumulatedUVOffset";

    private static readonly StringName XrCloudRowName = "xr_cloud_row";

    private static readonly StringName PsMistDensitySamplerName = "ps_g_MistDensitySampler";

    private static readonly StringName XrBooleansName = "xr_booleans";

    private static readonly StringName XrSecondBooleansName = "xr_second_booleans";

    /// <summary>
    /// Name of the second view's mist density sampler, derived from the base sampler name.
    /// </summary>
    private static readonly StringName PsMistDensitySecondName = Engine_ClassicShaders.SecondViewSampler("ps_g_MistDensitySampler");

    private static readonly StringName PsMistHeightSamplerName = "ps_g_MistHeightSampler";

    private static readonly StringName PsViewerPositionName = "ps_g_ViewerPosition";

    private static readonly StringName PsViewerDirectionName = "ps_g_ViewerDirection";

    private static readonly StringName PsLightColorName = "ps_g_LightColor";

    private static readonly StringName PsLightPositionName = "ps_g_LightPosition";
}
