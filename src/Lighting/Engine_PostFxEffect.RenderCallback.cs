/*
 * Runs the per-frame post-processing chain on the rendering device and frees the objects it uses.
 * _RenderCallback first checks device health, readiness, buffer size, the game world and the
 * colour-layer route; when any of these fails it writes a neutral material exposure once and
 * returns. Otherwise it snapshots parameters, packs the uniform block (UpdateParams) and runs
 * Reduce. It then runs the same ordered pass list for each view layer, opening and closing compute
 * batches around uploads and non-batched work. ReleaseDeviceObjects frees every pass's resources,
 * and VolumetricShafts keeps a ping-pong history that depends on the previous frame's camera.
 */
using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Lighting;

/// <summary>
/// Compositor effect that tonemaps and grades the finished scene. Per view layer it applies the highlight and
/// additive layers, volumetric shafts, sun rays, halo, bloom, depth of field and the saturation mask, then feeds
/// the histogram that drives the measured exposure.
/// </summary>
[Tool, ScriptPath("res://src/Engine/Lighting/Engine_PostFxEffect.cs")]
public partial class Engine_PostFxEffect : CompositorEffect
{
    /// <summary>
    /// Frees the effect's device objects in a fixed order: render targets, sets, textures, samplers
    /// and buffers first, then all pipelines, then all shaders. The saturation mask is released
    /// between the pipelines and the shaders. If either the stored device or the rendering server's
    /// device is missing, nothing is freed and only the reference is dropped.
    /// </summary>
    private void ReleaseDeviceObjects()
    {
        RenderingDevice activeContext = RenderingServer.GetRenderingDevice();
        if ((_rd == null) || (activeContext == null))
        {
            _rd = null;
            return;
        }

        // From here on both devices are present, so each Free call can return its handle to the
        // device.
        FreeClassicPost();
        FreeTargets();
        FreeSet(ref _reduceSet);
        FreeTexture(ref _exposureRd);
        Free(ref _nearestSampler);
        Free(ref _linearSampler);
        FreeTexture(ref _haloFallbackArray);
        Free(ref _haloBuffer);
        FreeTexture(ref _shadowFallbackArray);
        Free(ref _shaftBuffer);
        Free(ref _highlightBuffer);
        Free(ref _paramsBuffer);
        Free(ref _stateBuffer);
        Free(ref _trapUnitState);
        Free(ref _histogramBuffer);
        Free(ref _compositePipeline);
        Free(ref _gaussPipeline);
        Free(ref _dofDownscalePipeline);
        Free(ref _brightcutPipeline);
        Free(ref _radialPipeline);
        Free(ref _sunlayerPipeline);
        Free(ref _addlayerPipeline);
        Free(ref _highlightPipeline);
        Free(ref _highlightPrepPipeline);
        Free(ref _highlightCompositePipeline);
        Free(ref _halolayerPipeline);
        Free(ref _volShaftsPipeline);
        Free(ref _volUpsamplePipeline);
        Free(ref _downscale4Pipeline);
        Free(ref _histogramPipeline);
        Free(ref _reducePipeline);
        Free(ref _compositeShader);
        _satMask?.Release();
        _satMask = null;
        Free(ref _gaussShader);
        Free(ref _dofDownscaleShader);
        Free(ref _brightcutShader);
        Free(ref _radialShader);
        Free(ref _sunlayerShader);
        Free(ref _addlayerShader);
        Free(ref _highlightShader);
        Free(ref _highlightPrepShader);
        Free(ref _highlightCompositeShader);
        Free(ref _halolayerShader);
        Free(ref _volShaftsShader);
        Free(ref _volUpsampleShader);
        Free(ref _downscale4Shader);
        Free(ref _histogramShader);
        Free(ref _reduceShader);
        // Clearing the device last makes every later _RenderCallback stop at its _rd == null
        // check.
        _rd = null;
    }

    /// <summary>
    /// Each stage either bails out with neutral exposure or commits to the full chain for every
    /// view layer. The exposure history flags are updated only after the loop has run, and the
    /// order of passes inside the loop sets what each pass can read.
    /// </summary>
    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Returns before anything is published or written, so a lost device or an uninitialised
        // effect leaves no trace for this frame.
        if (Engine_RdHealth.IsDeviceLost || !_ready || (_rd == null))
        {
            return;
        }
        if (renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers)
        {
            return;
        }
        Vector2I size = buffers.GetInternalSize();
        Vector2I renderTargetSize = buffers.GetTargetSize();
        // Buffer sizes are published before the zero-size check, so observers still see a frame
        // whose internal size is empty.
        _renderBuffers.Publish(
            size.X,
            size.Y,
            renderTargetSize.X,
            renderTargetSize.Y,
            buffers.GetViewCount(),
            DateTime.UtcNow);
        if ((size.X <= 0) || (size.Y <= 0))
        {
            return;
        }
        // The compositor runs only while the game world allows render effects; otherwise the material exposure
        // is written neutral and the viewport stays untouched.
        if (!Engine_PostFxParams.Enabled
            || !Peldelix.Game.GameWorld.ShouldRunRenderEffects(
                Peldelix.Game.GameWorld.HasActiveWorld,
                Peldelix.Game.GameWorld.CoverHeld,
                Peldelix.Game.GameWorld.ReadyForWarmupAndSettle,
                Peldelix.Game.GameWorld.SettleFrames,
                5))
        {
            // Neutral exposure is written at most once per disabled stretch;
            // _materialDisabledWritten is reset further down only when the chain runs.
            WriteDisabledMaterialExposure();
            return;
        }
        uint layers = buffers.GetViewCount();
        // ColourLayerUsable also sets _colourRoute, which the loop later reads to choose between
        // writing the colour layer directly and going through staging.
        if ((layers == 0u) || !ColourLayerUsable(buffers))
        {
            WriteDisabledMaterialExposure();
            return;
        }
        // Re-arms the neutral write, so the next refusal writes exposure 1 again.
        _materialDisabledWritten = false;
        _frameIndex++;

        // dt is 0 on the first measured callback, so the first exposure step in UpdateParams sees
        // no elapsed time.
        float dt = Elapsed();
        Engine_PostFxParams.Snapshot(_derived);
        EnsureTargets(size);

        // Checked again after EnsureTargets because target creation can fail or lose the device;
        // _quarter stands in for the whole target set.
        if (Engine_RdHealth.IsDeviceLost || !_quarter.IsValid)
        {
            WriteDisabledMaterialExposure();
            return;
        }

        Engine_PostFxSunSources.Sources sunSources;
        Engine_PostFxSunSources.Snapshot(out sunSources);
        bool bloom = Engine_PostFxParams.Bloom;
        bool rays = Engine_PostFxParams.Rays;
        // Depth of field runs only when it is allowed and at least one blur amount is positive;
        // both blurs at 0 turn it off even when it is allowed.
        bool dof = Engine_PostFxParams.DofAllowed && ((_derived.DofNearBlur > 0f) || (_derived.DofFarBlur > 0f));

        RenderSceneData scene = renderData.GetRenderSceneData();
        // Without scene data the camera falls back to identity basis, origin and projection, so
        // all later projections still have a matrix to work with.
        Basis camBasis = Basis.Identity;
        Vector3 camOrigin = Vector3.Zero;
        Projection camProjection = Projection.Identity;
        if (scene != null)
        {
            Transform3D camTransform = scene.GetCamTransform();
            camBasis = camTransform.Basis;
            camOrigin = camTransform.Origin;
            camProjection = scene.GetCamProjection();
        }

        // Computed before UpdateParams because that method writes _maskWanted into slot 14. The
        // mask is wanted only when a mask object exists, at least one masked entity is counted,
        // and the parameters call for it.
        _maskWanted = ((_satMask != null) && (Entities.Engine_EntityAppearance.MaskedCount > 0)
            && Engine_PostFxParams.RequiresSaturationMask(
                _derived.SaturationMasked,
                _derived.BrightnessMasked,
                chainActive: true,
                coverHeld: false));
        // The uniform block uses the camera projection, while the per-layer passes below use each
        // view's own projection.
        UpdateParams(dt, sunSources.SunDirection, camBasis, camProjection, bloom, rays, dof);
        _frameProjection = camProjection;
        _frameDof = dof;
        // Reduce is dispatched before the histogram buffer is zeroed, so it runs on the counts
        // left by the previous callback's Histogram passes.
        Reduce();
        // Clears 2052 bytes from offset 0, giving this frame's Histogram dispatches a zeroed
        // buffer to accumulate into.
        _rd.BufferClear(_histogramBuffer, 0, 2052);
        bool staged = _colourRoute == Engine_PostFxModel.ColourRoute.Staged;
        // Staging is created lazily at the internal size in RGBA16F. ColourLayerUsable frees it
        // whenever it re-inspects the route, so this branch rebuilds it; if creation fails, the
        // frame falls back to neutral exposure.
        if (staged && !_staging.IsValid)
        {
            _staging = CreateTexture(size.X, size.Y, RenderingDevice.DataFormat.R16G16B16A16Sfloat, null, sampled: true);
            if (!_staging.IsValid)
            {
                WriteDisabledMaterialExposure();
                return;
            }
        }

        // Each view layer runs the full pass list. A layer without a valid colour or depth target
        // is skipped without touching exposure.
        for (uint layer = 0; layer < layers; layer++)
        {
            Rid colourRd = buffers.GetColorLayer(layer);
            Rid finishRd = colourRd;
            if (staged)
            {
                // On the staged route the resolved layer is copied into _staging, every pass
                // writes _staging, and the result is copied back into colourRd after the batch
                // ends.
                Rid resolved = buffers.GetColorLayer(layer, true);
                if (!resolved.IsValid)
                {
                    continue;
                }
                _rd.TextureResolveMultisample(resolved, _staging);
                finishRd = _staging;
            }
            Rid depthRd = buffers.GetDepthLayer(layer);
            if (!finishRd.IsValid || !depthRd.IsValid)
            {
                continue;
            }
            // Each view gets its own projection for sun placement and depth reconstruction, and
            // the camera projection stands in when there is no scene data.
            Projection sunProjection = (scene != null) ? scene.GetViewProjection(layer) : camProjection;
            bool haveSun = TrySunScreenUv(sunSources.SunDirection, camBasis, sunProjection, out Vector2 sunUv);
            // Short-circuit order matters: liveness, glow targets and highlight targets are
            // checked only after a snapshot succeeds. The horizontal blur goes from _glow[0] to
            // _glow[1] and the vertical blur goes back into _glow[0], so the composite pass reads
            // _glow[0].
            if (Entities.Engine_EntityHighlightLayer.TrySnapshot(
                    View,
                    _rd,
                    out Rid foreground,
                    out float thickness,
                    _highlightTargets)
                && HighlightLayerLive(foreground)
                && EnsureGlow(foreground)
                && HighlightTargets(camBasis, camOrigin, sunProjection))
            {
                BeginBatch();
                HighlightPrep(foreground);
                HighlightBlur(_glowHSet, _glow[0], _glow[1], new Vector2I(1, 0), thickness);
                HighlightBlur(_glowVSet, _glow[1], _glow[0], new Vector2I(0, 1), thickness);
                HighlightComposite(finishRd, depthRd, foreground, size, sunProjection);
            }
            // The additive layer is applied to the same target straight after the highlight pass,
            // so later passes such as Downscale4 and Composite see both layers.
            if (Fx.Engine_FxAdditiveLayer.TrySnapshot(View, _rd, out Rid additive)
                && AdditiveLayerLive(additive))
            {
                BeginBatch();
                AddLayer(finishRd, size, additive);
            }
            // VolumetricShafts ends and reopens the batch itself around its buffer upload, so the
            // following BeginBatch only has to be issued once.
            VolumetricShafts(
                finishRd,
                depthRd,
                size,
                camBasis,
                camOrigin,
                sunProjection);
            BeginBatch();
            Downscale4(finishRd, size);
            // Engine_ClassicSkyLayers.Snapshot is called only while the classic material is
            // active; its success decides the classic ray path and the classic glow further down.
            bool classicSky = Models.Engine_ClassicMaterial.Active && Engine_ClassicSkyLayers.Snapshot(_skyFrame);
            if (classicSky)
            {
                EndBatch();
                // Ray targets are cleared first, and they are marked dirty again only if
                // ClassicBeams actually produces a sun position for the two radial passes.
                ClearRaysIfDirty();
                if (rays && ClassicBeams(depthRd, camBasis, camOrigin, sunProjection, out Vector2 classicSun))
                {
                    _raysZeroCleared = false;
                    Radial(0, classicSun);
                    Radial(1, classicSun);
                }
            }
            else if (rays && haveSun && sunSources.Disc.Active && sunSources.Disc.TextureRid.IsValid)
            {
                Rid disc = RenderingServer.TextureGetRdTexture(sunSources.Disc.TextureRid);
                if (disc.IsValid)
                {
                    _raysZeroCleared = false;
                    BeginBatch();
                    SunLayer(depthRd, sunUv, in sunSources.Disc, disc, sunProjection);
                    Radial(0, sunUv);
                    Radial(1, sunUv);
                }
                else
                {
                    ClearRaysIfDirty();
                }
            }
            else
            {
                ClearRaysIfDirty();
            }
            // The halo runs only with bloom on; when bloom is off or HaloLayer returns false, the
            // occlusion targets are cleared if they were dirty.
            if (!bloom || !HaloLayer(depthRd, camBasis, camOrigin, sunProjection))
            {
                ClearOcclIfDirty();
            }
            if (Models.Engine_ClassicMaterial.Active)
            {
                // The classic decal and glow passes run outside the batch and leave the occlusion
                // targets dirty, so a later frame without them clears them again.
                EndBatch();
                ClassicDecals(depthRd, camBasis, camOrigin, sunProjection);
                _occlZeroCleared = false;
            }
            if (classicSky)
            {
                EndBatch();
                ClassicGlow(depthRd, camBasis, camOrigin, sunProjection);
                _occlZeroCleared = false;
            }
            // Brightcut feeds a separable blur that goes from _bloom[0] to _bloom[1] and back,
            // which leaves the bloom result in _bloom[0].
            if (bloom)
            {
                _bloomZeroCleared = false;
                BeginBatch();
                Brightcut();
                Gauss(_gaussBloomHSet, _bloom[0], _bloom[1], new Vector2I(1, 0), _bloomWeightsH);
                Gauss(_gaussBloomVSet, _bloom[1], _bloom[0], new Vector2I(0, 1), _bloomWeightsV);
            }
            else
            {
                ClearBloomIfDirty();
            }
            if (dof)
            {
                BeginBatch();
                // The depth-of-field downscale is skipped under ClassicPost. The two Gauss passes
                // then read _quarter, blur into _dof[0] and finish in _dof[1].
                if (!ClassicPost)
                {
                    DofDownscale(finishRd, depthRd, size, sunProjection.Inverse());
                }
                Gauss(_gaussDofHSet, _quarter, _dof[0], new Vector2I(1, 0), _dofWeightsH);
                Gauss(_gaussDofVSet, _dof[0], _dof[1], new Vector2I(0, 1), _dofWeightsV);
            }
            if (_maskWanted)
            {
                EndBatch();
                // The mask is built outside the batch; if building fails, its texture is cleared
                // so Composite never samples the previous frame's mask.
                if (!_satMask.Build(depthRd))
                {
                    Clear(_satMask.Texture);
                }
            }
            BeginBatch();
            // Composite runs before Histogram in the same batch, so Histogram sees this layer's
            // finished colour. Trap capture looks only at layer 0.
            Composite(finishRd, depthRd, size, sunProjection.Inverse());
            Histogram();
            if ((_trapRatio > 0f) && (layer == 0))
            {
                TrapCapture(finishRd, size);
            }
            EndBatch();
            if (staged)
            {
                // Copies the full internal-size rectangle of mip 0, layer 0 from staging back into
                // the colour layer.
                _rd.TextureCopy(
                    _staging,
                    colourRd,
                    Vector3.Zero,
                    Vector3.Zero,
                    new Vector3(size.X, size.Y, 1f),
                    0,
                    0,
                    0,
                    0);
            }
        }
        // These flags are set only after the layer loop has run. The next UpdateParams call then
        // reports that no history reset is needed and that the histogram holds data.
        _firstFrame = false;
        _historyResetSeen = _historyResetGeneration;
        _histogramValid = true;
        if (_trapRatio > 0f)
        {
            TrapPoll();
        }
        // A dump happens when the frame index is a multiple of the period; for example, with
        // period 60 it happens on frames 60, 120 and so on.
        if ((_dumpPeriod > 0) && (_frameIndex % _dumpPeriod == 0L))
        {
            Dump(size, dt);
        }
    }

    /// <summary>
    /// Decides the compute route for the scene colour attachment. A staged route resolves the multisampled layer
    /// into a half-float staging texture and copies it back after post; a refused route keeps neutral exposure.
    /// </summary>
    private bool ColourLayerUsable(RenderSceneBuffersRD buffers)
    {
        // Only layer 0 is inspected, and its route is used for every layer. A route cached by
        // attachment ids is reused; a new pair of ids causes the formats to be inspected again.
        Rid attachment = buffers.GetColorLayer(0);
        // A resolve attachment is looked up only when 3D MSAA is enabled; otherwise the default
        // Rid's id is passed as the resolve key.
        Rid resolveAttachment = ((attachment.IsValid) && (buffers.GetMsaa3D() != RenderingServer.ViewportMsaa.Disabled))
            ? buffers.GetColorLayer(0, true)
            : default;
        if (_colourContract.TryGetRoute(attachment.Id, resolveAttachment.Id, out Engine_PostFxModel.ColourRoute route))
        {
            _colourRoute = route;
            PublishRoute();
            return route != Engine_PostFxModel.ColourRoute.Unusable;
        }
        // Cache miss: the route is decided from the attachment's format and usage bits plus the
        // resolve attachment's usage, if there is one.
        RDTextureFormat format = _rd.TextureGetFormat(attachment);
        RenderingDevice.TextureUsageBits? resolveUsage = resolveAttachment.IsValid
            ? _rd.TextureGetFormat(resolveAttachment).UsageBits
            : null;
        ColourLayerDecision decision = _colourContract.Inspect(
            attachment.Id,
            format.Format,
            format.UsageBits,
            resolveUsage,
            resolveAttachment.Id);
        _colourRoute = decision.Route;
        PublishRoute();
        // Any re-inspection discards the staging texture, so the next staged frame creates it
        // again at the current size.
        Free(ref _staging);
        if (decision.ReportRefusal)
        {
            GD.Print($"[postfx] colour layer is {format.Format}, usage {format.UsageBits}; no storage or MSAA resolve/copy-back route; using neutral exposure");
        }
        return decision.Usable;
    }

    private void PublishRoute()
    {
        // Only view 0 publishes the route, so several effect instances do not overwrite one
        // another's report.
        if (View == 0)
        {
            Engine_PostFxRoute.Publish(this, _colourRoute);
        }
    }

    /// <summary>
    /// Turns a world-space sun direction into a screen UV using the camera's forward (-Z), right
    /// and up axes. In a symmetric perspective projection the diagonal entries are 1/tan of the
    /// half field of view. For example, a 90-degree horizontal field gives X.X = 1 and a horizontal
    /// tangent of 1. A scale at or below 1e-8 gives 0 instead of dividing.
    /// </summary>
    private static bool TrySunScreenUv(
        Vector3 direction,
        Basis basis,
        Projection projection,
        out Vector2 uv)
    {
        float widthScale = Mathf.Abs(projection.X.X);
        float heightScale = Mathf.Abs(projection.Y.Y);
        float tanHalfHorizontal = widthScale > 1e-8f ? 1f / widthScale : 0f;
        float tanHalfVertical = heightScale > 1e-8f ? 1f / heightScale : 0f;
        return Engine_PostFxParams.ProjectSun(
            direction,
            -basis.Z,
            basis.X,
            basis.Y,
            tanHalfHorizontal,
            tanHalfVertical,
            out uv,
            out _);
    }

    /// <summary>
    /// Writes a neutral exposure of 1 once while the post pass is not running.
    /// </summary>
    private void WriteDisabledMaterialExposure()
    {
        if (_materialDisabledWritten)
        {
            return;
        }
        _materialDisabledWritten = true;
        // Uploads the four bytes of the float 1.0 as the whole exposure texture update.
        _rd.TextureUpdate(_exposureRd, 0, BitConverter.GetBytes(1f));
    }

    /// <summary>
    /// Real seconds since the previous compositor callback; zero on the first measured frame.
    /// </summary>
    private float Elapsed()
    {
        // Microsecond ticks are converted to seconds in double precision, and only the difference
        // is narrowed to float.
        double now = Time.GetTicksUsec() / 1000000.0;
        float dt = _measuredAny ? (float)(now - _lastFrameSeconds) : 0f;
        _lastFrameSeconds = now;
        _measuredAny = true;
        return dt;
    }

    private void UpdateParams(
        float dt,
        Vector3 sunDirection,
        Basis camBasis,
        Projection camProjection,
        bool bloomOn,
        bool raysOn,
        bool dofOn)
    {
        // The scratch array is cleared each call, so any float a slot does not set goes up as 0.
        // Slots are written by index, so the order of the Set calls does not matter.
        Engine_PostFxModel.Derived d = _derived;
        float[] p = _paramsScratch;
        Array.Clear(p, 0, p.Length);
        // A locked exposure is clamped to 1..16, so 20 becomes 16; 0 means the lock is off.
        float exposureLock = Engine_PostFxParams.ExposureLock
            ? Math.Clamp(Engine_PostFxParams.ExposureLockValue, 1f, 16f)
            : 0f;
        // The first frame and every new history-reset generation restart the exposure history.
        bool historyReset = _firstFrame || (_historyResetSeen != _historyResetGeneration);
        Set(p, 0, dt, historyReset ? 1f : 0f, _histogramValid ? 1f : 0f, exposureLock);
        Set(p, 1, d.ExposureSpeed, d.BlackMin, d.MidMin, d.WhiteMin);
        Set(p, 2, d.Pct[0], d.Pct[1], d.Pct[2], d.Knee);
        Set(p, 3, d.ContrastEnhancement, d.ContrastExponent, d.ContrastMaxDeviation, d.WhiteFactor);
        bool classicMaterial = Models.Engine_ClassicMaterial.Active;
        // Bloom gain is applied only outside the classic material. Ray strength is 6 times the
        // radial factor times the ray gain, and exactly 0 when rays are off.
        Set(
            p,
            4,
            d.BloomThresholdAvg,
            classicMaterial
                ? d.BloomFactor
                : d.BloomFactor * Engine_PostFxParams.BloomGain,
            raysOn
                ? 6.0f * d.RadialFactor * Engine_PostFxParams.RayGain
                : 0f,
            d.TonemapEnabled ? 1f : 0f);
        // The result is ignored: when the sun does not project, whatever UV ProjectSun writes is
        // still packed into slot 5.
        TrySunScreenUv(sunDirection, camBasis, camProjection, out Vector2 sun);
        Set(p, 5, sun.X, sun.Y, d.RadialFalloff, d.RadialMagnification);
        // Reciprocal focus-band widths with a 0.0001 floor. For example, a near focal of 2 and a
        // near plane of 1 give 1.0, while equal values give 10000 instead of a division by zero.
        Set(
            p,
            6,
            1f / Mathf.Max(d.DofNearFocal - d.DofNearPlane, 0.0001f),
            d.DofNearFocal,
            d.DofFarFocal,
            1f / Mathf.Max(d.DofFarPlane - d.DofFarFocal, 0.0001f));
        // The extra curve flag is set only when the classic material is off and the style option
        // is on.
        bool applyClassicCurve = !classicMaterial && Engine_PostFxParams.FableStyleTonemap;
        Set(
            p,
            7,
            d.DofFarBlur,
            d.DofNearBlur,
            dofOn ? 1f : 0f,
            classicMaterial ? 1f : Engine_PostFxParams.DarkLift);
        Set(
            p,
            13,
            Engine_PostFxParams.DarkLiftOnsetNow,
            Engine_PostFxParams.FilmicCurve ? 1f : 0f,
            Engine_PostFxParams.OutputHeadroom,
            applyClassicCurve ? 1f : 0f);
        Set(p, 14, _frameIndex, _trapRatio, classicMaterial ? 1f : 0f, _maskWanted ? 1f : 0f);
        Set(
            p,
            8,
            d.Saturation,
            d.Brightness + 1f,
            d.SaturationMasked,
            d.BrightnessMasked);
        // A gamma of 0 tells the consumer to skip the curve. Non-positive values and values within
        // 0.0001 of 1 collapse to 0; for example, 1.00005 becomes 0 and 2.2 passes through.
        float gamma = (d.Gamma > 0f) && (Mathf.Abs(d.Gamma - 1f) > 0.0001f) ? d.Gamma : 0f;
        // Darkening becomes a clamped multiplier: 0.3 gives 0.7, and 1.5 gives 0. Colour
        // sensitivity is sent as a reciprocal with a 0.0001 floor.
        Set(
            p,
            9,
            1f / Mathf.Max(d.ColourSensitivity, 0.0001f),
            gamma,
            Math.Clamp(1f - d.Darkening, 0f, 1f),
            0.25f);
        Set(p, 10, d.TonemapEnabled ? 1f : 0f, dofOn ? 1f : 0f, Engine_PostFxParams.Saturation ? 1f : 0f, bloomOn ? 1f : 0f);
        Projection invertedProjection = camProjection.Inverse();
        // These four terms of the inverse projection are the ones needed to map a depth value back
        // to view-space depth through a z/w divide.
        Set(p, 11, invertedProjection.Z.Z, invertedProjection.W.Z, invertedProjection.Z.W, invertedProjection.W.W);
        // BloomThreshold = 2 x BloomFactor.
        float bloomThreshold = 2f * d.BloomFactor;
        // The third entry says whether material exposure follows the applied exposure; the last
        // entry scales the bloom threshold.
        Set(
            p,
            12,
            bloomThreshold,
            d.RadialFactor,
            Engine_PostFxParams.MaterialExposureFollowsApplied ? 1f : 0f,
            Engine_PostFxParams.BloomThresholdScale);
        System.Buffer.BlockCopy(p, 0, _paramsBytes, 0, ParamsBytes);
        // The packed bytes are uploaded at offset 0 of the parameter buffer on every callback,
        // including frames where no value changed.
        _rd.BufferUpdate(_paramsBuffer, 0, 256, _paramsBytes);
    }

    /// <summary>Write a Vector4 at 4-float slot index <c>slot</c>.</summary>
    private static void Set(float[] p, int slot, float x, float y, float z, float w)
    {
        // Each slot is four consecutive floats; for example, slot 3 fills floats 12 to 15.
        int i = slot * 4;
        p[i] = x;
        p[i + 1] = y;
        p[i + 2] = z;
        p[i + 3] = w;
    }

    private void Reduce()
    {
        // Runs as a single 1x1 workgroup dispatch with no push constants.
        Dispatch(_reducePipeline, _reduceSet, null, 1, 1);
    }

    /// <summary>
    /// Packs a 10-vector header, 5 vectors per light from vector 10, 4 per mist volume from vector
    /// 330 and 2 per capsule from vector 394. It uploads them outside the batch, runs a
    /// half-resolution pass that reads last frame's output as history, then upsamples into the
    /// colour target. Every early exit marks the history invalid so the next run does not reproject
    /// stale data.
    /// </summary>
    private void VolumetricShafts(
        Rid colour,
        Rid depth,
        Vector2I size,
        Basis camBasis,
        Vector3 camOrigin,
        Projection projection)
    {
        if ((Engine_PostFxParams.VolumetricShaftScale <= 1e-4f)
            || !_volShaftsPipeline.IsValid
            || !_volUpsamplePipeline.IsValid
            || !Engine_VolumetricLightShafts.TrySnapshot(
                _shaftLightScratch,
                out int liveLights,
                _shaftMistScratch,
                out int mistVolumeCount,
                _shaftCapsuleScratch,
                out int occluderCount,
                out Vector3 sunDirectionToEnvironment,
                out float globalBrightnessScale,
                out float globalTintBlend,
                out float mistStrengthScale,
                out float mistColourContrast)
            || !EnsureShaftTargets())
        {
            _shaftHistoryValid = false;
            return;
        }

        // A degenerate projection has no usable scale; drop the shaft history.
        float tanHalfHorizontal = MathF.Abs(projection.X.X);
        float tanHalfVertical = MathF.Abs(projection.Y.Y);
        if ((tanHalfHorizontal <= 1e-8f) || (tanHalfVertical <= 1e-8f))
        {
            _shaftHistoryValid = false;
            return;
        }
        RenderingDevice rd = _rd;
        Rid shadowArray = Engine_LevelShadowMaps.ActiveAtlasRdRid;
        int shadowSize = Engine_LevelShadowMaps.ActiveAtlasSize;
        // Without a live shadow atlas, the fallback array is bound with a nominal size of 4, which
        // gives a depth scale of 0.25.
        if (!shadowArray.IsValid || !rd.TextureIsValid(shadowArray))
        {
            shadowArray = _shadowFallbackArray;
            shadowSize = 4;
        }

        // Godot's camera basis columns are right/up/back.
        Vector3 forward = (-camBasis.Z).Normalized();
        Vector3 right = camBasis.X.Normalized();
        Vector3 up = camBasis.Y.Normalized();
        Projection inverseProjection = projection.Inverse();
        // One texel of the shadow atlas; for example, a 2048 atlas gives 1/2048. The max guards
        // against a zero size.
        float fixedDepthScale = 1f / (float)Math.Max(shadowSize, 1);
        float[] s = _shaftScratch;
        Set(s, 0, camOrigin.X, camOrigin.Y, camOrigin.Z, globalBrightnessScale);
        Set(s, 1, forward.X, forward.Y, forward.Z, tanHalfHorizontal);
        Set(s, 2, right.X, right.Y, right.Z, tanHalfVertical);
        Set(s, 3, up.X, up.Y, up.Z, mistStrengthScale);
        Set(s, 4, sunDirectionToEnvironment.X, sunDirectionToEnvironment.Y, sunDirectionToEnvironment.Z, mistColourContrast);
        // The previous camera frame goes into slots 5 to 8 for reprojection. Its flag is 1 only
        // when the last run completed.
        Set(
            s,
            5,
            _prevShaftCamOrigin.X,
            _prevShaftCamOrigin.Y,
            _prevShaftCamOrigin.Z,
            _shaftHistoryValid ? 1f : 0f);
        Set(s, 6, _prevShaftForward.X, _prevShaftForward.Y, _prevShaftForward.Z, _prevShaftPx);
        Set(s, 7, _prevShaftRight.X, _prevShaftRight.Y, _prevShaftRight.Z, _prevShaftPy);
        Set(s, 8, _prevShaftUp.X, _prevShaftUp.Y, _prevShaftUp.Z, fixedDepthScale);
        Set(s, 9, inverseProjection.Z.Z, inverseProjection.W.Z, inverseProjection.Z.W, inverseProjection.W.W);
        // The light block ends at vector 330, which leaves room for 64 lights of 5 vectors each
        // after the 10-vector header.
        for (int light = 0; light < liveLights; light++)
        {
            ref Engine_VolumetricLightShafts.ShaftLightInput source = ref _shaftLightScratch[light];
            // Colour is pre-multiplied by energy times the fog scale. Both ranges are floored at
            // 0.01, and the stated range becomes an inverse square; for example, a range of 10
            // gives 0.01.
            float radiance = source.Energy * source.FogEnergyScale;
            float nodeRange = Math.Max(source.NodeRange, 0.01f);
            float statedRange = Math.Max(source.StatedRange, 0.01f);
            float inverseRangeSq = 1f / (statedRange * statedRange);
            const int headerVectors = 10;
            int offset = headerVectors + (light * 5);
            Set(s, offset, source.Position.X, source.Position.Y, source.Position.Z, nodeRange);
            Set(
                s,
                offset + 1,
                source.LinearColor.X * radiance,
                source.LinearColor.Y * radiance,
                source.LinearColor.Z * radiance,
                source.SpotCosHalfAngle);
            Set(
                s,
                offset + 2,
                source.AtlasRect.X,
                source.AtlasRect.Y,
                source.AtlasRect.Z,
                source.AtlasRect.W);
            Set(s, offset + 3, source.SpotDir.X, source.SpotDir.Y, source.SpotDir.Z, nodeRange);
            // The caster mask is split into its low and high 16 bits as floats; for example,
            // 0x00030001 becomes 1 and 3. Each half fits exactly in a float.
            Set(
                s,
                offset + 4,
                source.IndoorFromOutside ? 1f : 0f,
                source.CasterMask & 0xFFFF,
                source.CasterMask >> 16,
                inverseRangeSq);
        }
        const int mistVectorOffset = 330;
        const int mistVectorStride = 4;
        const int capsuleVectorOffset = 394;
        const int capsuleVectorStride = 2;
        // Mist volumes fill vectors 330 to 393 at 4 vectors each, which is room for 16 volumes
        // before the capsule block.
        for (int volume = 0; volume < mistVolumeCount; volume++)
        {
            ref Engine_VolumetricLightShafts.MistVolumeSnapshot source = ref _shaftMistScratch[volume];
            int offset = mistVectorOffset + (volume * mistVectorStride);
            Set(
                s,
                offset,
                source.Min.X,
                source.Min.Y,
                source.Min.Z,
                source.Extinction);
            Set(
                s,
                offset + 1,
                source.Max.X,
                source.Max.Y,
                source.Max.Z,
                source.Flatten);
            Set(
                s,
                offset + 2,
                source.LinearAlbedo.X,
                source.LinearAlbedo.Y,
                source.LinearAlbedo.Z,
                0f);
            Set(
                s,
                offset + 3,
                source.NoiseScaleOffset.X,
                source.NoiseScaleOffset.Y,
                source.NoiseScaleOffset.Z,
                source.NoiseScaleOffset.W);
        }
        // Capsules are packed as two segment endpoints, with the radius in the first w and the
        // feather in the second.
        for (int occluder = 0; occluder < occluderCount; occluder++)
        {
            ref Engine_VolumetricLightShafts.VolumetricCapsule source = ref _shaftCapsuleScratch[occluder];
            int offset = capsuleVectorOffset + (occluder * capsuleVectorStride);
            Set(
                s,
                offset,
                source.SegA.X,
                source.SegA.Y,
                source.SegA.Z,
                source.Radius);
            Set(
                s,
                offset + 1,
                source.SegB.X,
                source.SegB.Y,
                source.SegB.Z,
                source.Feather);
        }
        System.Buffer.BlockCopy(s, 0, _shaftBytes, 0, ShaftBufferBytes);
        // Upload outside the open compute batch.
        EndBatch();
        // The full 7328-byte buffer (458 vectors) is rewritten every run, so vectors past the live
        // counts keep the last scratch contents.
        rd.BufferUpdate(_shaftBuffer, 0, 7328, _shaftBytes);
        BeginBatch();

        // The ping-pong parity alternates each run. With parity 0 the pass writes half textures
        // [0] and samples [1] as history; the next run writes [1] and reads [0].
        int sourcePing = _shaftPingPong & 1;
        int destinationPing = 1 - sourcePing;
        _shaftPingPong ^= 1;
        KeyedSet half = _volShaftsSets[sourcePing];
        // Each parity has its own cached set, which is rebuilt only when the depth or shadow
        // texture it was built for changes.
        if (!half.Matches(rd, depth, shadowArray))
        {
            half.Replace(
                rd,
                depth,
                shadowArray,
                _volShaftsShader,
                new[]
                {
                    Sampler(_nearestSampler, depth, 0),
                    Sampler(_linearSampler, shadowArray, 1),
                    Sampler(_linearSampler, _shaftHalf[destinationPing], 2),
                    Sampler(_nearestSampler, _shaftDepthHalf[destinationPing], 3),
                    Image(_shaftHalf[sourcePing], 4),
                    Image(_shaftDepthHalf[sourcePing], 5),
                    Buffer(_shaftBuffer, 6)
                });
        }
        Span<byte> push = _pushShafts;
        BitConverter.TryWriteBytes(push.Slice(0, 4), _halfSize.X);
        BitConverter.TryWriteBytes(push.Slice(4, 4), _halfSize.Y);
        BitConverter.TryWriteBytes(push.Slice(8, 4), size.X);
        BitConverter.TryWriteBytes(push.Slice(12, 4), size.Y);
        BitConverter.TryWriteBytes(push.Slice(16, 4), liveLights);
        BitConverter.TryWriteBytes(push.Slice(20, 4), mistVolumeCount);
        BitConverter.TryWriteBytes(push.Slice(24, 4), occluderCount);
        // The frame index is masked to 31 bits so it stays a non-negative int as the counter
        // grows.
        BitConverter.TryWriteBytes(push.Slice(28, 4), (int)(_frameIndex & 0x7fffffff));
        BitConverter.TryWriteBytes(push.Slice(32, 4), Engine_PostFxParams.VolumetricShaftScale);
        BitConverter.TryWriteBytes(push.Slice(36, 4), 0f);
        // Workgroups cover the half-size image in 8x8 tiles, rounding up; for example, a width of
        // 961 needs 121 groups.
        Dispatch(
            _volShaftsPipeline,
            half.Set,
            _pushShafts,
            (_halfSize.X + 7) / 8,
            (_halfSize.Y + 7) / 8);

        // The upsample reads the half textures just written, with the same parity, and writes the
        // full-resolution colour target as a storage image.
        KeyedSet upsample = _volUpsampleSets[sourcePing];
        if (!upsample.Matches(rd, colour, depth))
        {
            upsample.Replace(
                rd,
                colour,
                depth,
                _volUpsampleShader,
                new[]
                {
                    Image(colour, 0),
                    Sampler(_nearestSampler, depth, 1),
                    Sampler(_nearestSampler, _shaftHalf[sourcePing], 2),
                    Sampler(_nearestSampler, _shaftDepthHalf[sourcePing], 3)
                });
        }
        Span<byte> upPush = _pushShaftUpsample;
        BitConverter.TryWriteBytes(upPush.Slice(0, 4), size.X);
        BitConverter.TryWriteBytes(upPush.Slice(4, 4), size.Y);
        BitConverter.TryWriteBytes(upPush.Slice(8, 4), _halfSize.X);
        BitConverter.TryWriteBytes(upPush.Slice(12, 4), _halfSize.Y);
        BitConverter.TryWriteBytes(upPush.Slice(16, 4), inverseProjection.Z.Z);
        BitConverter.TryWriteBytes(upPush.Slice(20, 4), inverseProjection.W.Z);
        BitConverter.TryWriteBytes(upPush.Slice(24, 4), inverseProjection.Z.W);
        BitConverter.TryWriteBytes(upPush.Slice(28, 4), inverseProjection.W.W);
        BitConverter.TryWriteBytes(upPush.Slice(32, 4), 1f / tanHalfHorizontal);
        BitConverter.TryWriteBytes(upPush.Slice(36, 4), 1f / tanHalfVertical);
        BitConverter.TryWriteBytes(upPush.Slice(40, 4), 80f);
        BitConverter.TryWriteBytes(upPush.Slice(44, 4), 0f);
        Dispatch(
            _volUpsamplePipeline,
            upsample.Set,
            _pushShaftUpsample,
            (size.X + 7) / 8,
            (size.Y + 7) / 8);

        // Stored only after both dispatches were issued, so the next run's history header
        // describes the frame that produced the half textures it samples.
        _prevShaftCamOrigin = camOrigin;
        _prevShaftForward = forward;
        _prevShaftRight = right;
        _prevShaftUp = up;
        _prevShaftPx = tanHalfHorizontal;
        _prevShaftPy = tanHalfVertical;
        _shaftHistoryValid = true;
    }


    /// <summary>
    /// Decide whether the highlight layer's texture is still live; a stale one is reported back to its owner.
    /// </summary>
    private bool HighlightLayerLive(Rid layer)
    {
        // On a dead texture the highlight layer's owner is told it is stale for this view, and the
        // highlight passes are skipped.
        if (_rd.TextureIsValid(layer))
        {
            return true;
        }
        Entities.Engine_EntityHighlightLayer.MarkStale(View);
        return false;
    }
    /// <summary>
    /// Decide whether the additive layer's texture is still live; a stale one is reported back to its owner.
    /// </summary>
    private bool AdditiveLayerLive(Rid layer)
    {
        // Same check for the additive layer: a dead texture marks the owner stale for this view
        // and skips AddLayer.
        if (_rd.TextureIsValid(layer))
        {
            return true;
        }
        Fx.Engine_FxAdditiveLayer.MarkStale(View);
        return false;
    }
    /// <summary>
    /// Uses the shared additive set and the additive layer's own gain.
    /// </summary>
    private void AddLayer(Rid colour, Vector2I size, Rid layer)
    {
        AddLayer(colour, size, layer, _addlayerSet, Fx.Engine_FxAdditiveLayer.Gain);
    }
    /// <summary>
    /// Emission is gain times the emission boost, with boosts below 1 treated as 1; for example,
    /// gain 0.5 and boost 0.2 give 0.5. A gain of zero or less dispatches nothing. The set is
    /// rebuilt only when the colour or layer texture changes.
    /// </summary>
    private void AddLayer(
        Rid colour,
        Vector2I size,
        Rid layer,
        KeyedSet set,
        float gain)
    {
        float emission = gain * Math.Max(Engine_PostFxParams.EmissionBoost, 1f);
        if (emission <= 0f)
        {
            return;
        }
        RenderingDevice rd = _rd;
        if (!set.Matches(rd, colour, layer))
        {
            set.Replace(
                rd,
                colour,
                layer,
                _addlayerShader,
                new[] { Image(colour, 0), Sampler(_linearSampler, layer, 1), Buffer(_stateBuffer, 2) });
        }
        // A 16-byte push block is reused across calls: size as two ints, then emission and the
        // classic-material flag as floats.
        byte[] small = _pushSmall;
        BitConverter.TryWriteBytes(small.AsSpan(0), size.X);
        BitConverter.TryWriteBytes(small.AsSpan(4), size.Y);
        BitConverter.TryWriteBytes(small.AsSpan(8), emission);
        BitConverter.TryWriteBytes(small.AsSpan(12), Models.Engine_ClassicMaterial.Active ? 1f : 0f);
        Dispatch(_addlayerPipeline, set.Set, small, (size.X + 7) / 8, (size.Y + 7) / 8);
    }

}
