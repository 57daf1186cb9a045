using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.Lighting;

public partial class Engine_PostFxEffect : CompositorEffect
{
	// Which eye this effect paints, as the engine numbers it
	public int View { get; set; }

	/// <summary>
	/// View 0 uses the first name, and every other view uses the second.
	/// </summary>
	private string ExposureGlobal => View == 0 ? GlobalExposureName : GlobalExposureSecondName;

	// The classic post-processing material drawn over the copied scene colour. The shader variant
	// follows tone mapping, depth of field, displacement and the saturation mask.
	private void ClassicComposite(Rid colour, Rid depth, Vector2I size)
	{
		// Read once, so every parameter below comes from the same object.
		var derived = _derived;
		bool tonemap = derived.TonemapEnabled;
		// The rid stays default when nothing was drawn, which leaves distorting false.
		Rid displacement = Models.Engine_ClassicDisplacement.Drawn > 0
			? RenderingServer.TextureGetRdTexture(Models.Engine_ClassicDisplacement.TextureFor(View))
			: default;
		bool distorting = displacement.IsValid;

		// The displacement pass reads its own copy of the scene depth.
		if (Models.Engine_ClassicDisplacement.Drawn > 0)
			CopySceneDepth(depth, size);

		// Without tone mapping, depth of field and the saturation mask are dropped. Example:
		// tonemap, dof and mask give PSHADER_POSTPROCESSINGMATERIAL_DOF1_SATURATIONMASK1_TONEMAP1.
		string shader = !tonemap
			? "PSHADER_POSTPROCESSINGMATERIAL" + (distorting ? "_DISPLACEMENT1" : "")
			: "PSHADER_POSTPROCESSINGMATERIAL" + (_frameDof ? "_DOF1" : "") + (distorting ? "_DISPLACEMENT1" : "") + (_maskWanted ? "_SATURATIONMASK1" : "") + "_TONEMAP1";
		// A failed build is cached as null too, so each variant is built and logged at most once.
		if (!_cComposite.TryGetValue(shader, out var pass))
		{
			pass = Engine_ClassicPostPass.Build(_rd, shader,
				new[] { ("ps_g_ActualFramebufferBrightness", "vec4(xr_state.v[15])") },
				CompositeStore, out string error, Engine_ClassicPostPass.Kind.Fullscreen);
			_cComposite[shader] = pass;
			if (pass is null)
				GD.Print("[postfx] classic composite " + shader + " unavailable: " + error);
		}

		if (pass is null) return;
		// A gamma of zero or less counts as 1. Example: gamma 1 gives 1 / 2.2 = 0.4545.
		float gamma = (derived.Gamma > 0.0f ? derived.Gamma : 1f) * (1f / 2.2f);
		// The clamp keeps a zero sensitivity finite, giving 10000 instead of infinity.
		float recip = 1f / MathF.Max(derived.ColourSensitivity, 0.0001f);
		const float reciprocalMaxLuminance = 0.25f;
		float bloom = 2f * derived.BloomFactor;
		pass.Set("ps_g_BloomFactor", bloom, bloom, bloom, bloom);
		pass.Set("ps_g_RecipMaxLuminance", reciprocalMaxLuminance, reciprocalMaxLuminance, reciprocalMaxLuminance, reciprocalMaxLuminance);
		pass.Set("ps_g_ColourSensitivityThreshold", recip, recip, recip, recip);
		pass.Set("ps_g_SaturationBrightnessBaseAndOffset",
			derived.Saturation, derived.Brightness + 1f, derived.SaturationMasked, derived.BrightnessMasked);
		pass.Set("ps_g_GlobalGammaAdjustment", gamma, gamma, gamma, gamma);
		// Example: near plane 2 and near focal 10 give 1 / 8 = 0.125. Equal planes clamp to 10000.
		pass.Set("ps_g_DepthOfFieldPlanes",
				1f / MathF.Max(derived.DofNearFocal - derived.DofNearPlane, 0.0001f), derived.DofNearFocal,
				derived.DofFarFocal, 1f / MathF.Max(derived.DofFarPlane - derived.DofFarFocal, 0.0001f));
		pass.Set("ps_g_DepthOfFieldUnitMaxBlurNearFar", derived.DofNearBlur, derived.DofFarBlur, 0f, 0f);
		(float q, float nearQ) = PerspectiveConstants(in _frameProjection);
		pass.Set("ps_g_PerspectiveConstants", q, -nearQ, 0f, 0f);
		// One line beside the projection it rescaled, so a wrong mask is diagnosable from the log.
		if (!_classicDofLogged)
		{
			// Logged once per instance.
			_classicDofLogged = true;
			GD.Print($"[postfx] classic composite: q {q:0.####} near*q {nearQ:0.####} " +
				$"(projection Z.Z {_frameProjection.Z.Z:0.####} W.Z {_frameProjection.W.Z:0.####}); dof on {_frameDof}: " +
				$"planes near {derived.DofNearPlane:0.##} nearFocal {derived.DofNearFocal:0.##} farFocus {derived.DofFarFocal:0.##} " +
				$"far {derived.DofFarPlane:0.##}, blur near {derived.DofNearBlur:0.###} far {derived.DofFarBlur:0.###}");
		}

		// These two hold the pixel size itself. The reciprocal is taken only at
		// ps_g_InputResolution.
		float width = size.X, height = size.Y;
		// Example at width 1280: 255 / 1280 - 1 = -0.8008 and 1280 / 255 = 5.0196.
		pass.Set("ps_g_DisplacementParams", 255f / width - 1f, 255f / height - 1f, width / 255f, height / 255f);
		// Example: 1280x720 gives 255, and 2560x1440 gives 510.
		float maxDisplacement = 0.5f * 255f * (width / 1280f + height / 720f);
		pass.Set("ps_g_MaximumDisplacement", maxDisplacement, maxDisplacement, maxDisplacement, maxDisplacement);
		pass.Set("ps_g_InputResolution", 1f / width, 1f / height, 0f, 0f);
		// Without displacement the slot points at the exposure texture, so the sampler is never
		// left unbound.
		_cDisplacement = distorting ? displacement : _exposureRd;

		// The parameters above are already staged, so this exit only skips the lut rebuild, the
		// copy and the draw.
		if (Core.Engine_RdHealth.IsDeviceLost || !_cLutPipeline.IsValid || !_cLutSet.IsValid) return;

		// Rebuild the tone-mapping lut, then copy the scene colour into the HDR target.
		long lut = _rd.ComputeListBegin();
		_rd.ComputeListBindComputePipeline(lut, _cLutPipeline);
		_rd.ComputeListBindUniformSet(lut, _cLutSet, 0);
		_rd.ComputeListDispatch(lut, 8, 1, 1);
		_rd.ComputeListEnd();

		if (!_cCopySet.Matches(_rd, colour, _cHdr))
			_cCopySet.Replace(_rd, colour, _cHdr, _cCopyShader, new[] { Image(colour, 0), Image(_cHdr, 1) });
		// The group count rounds up, so 1921 pixels wide gives 241 groups of 8.
		Dispatch(_cCopyPipeline, _cCopySet.Set, null, (size.X + 7) / 8, (size.Y + 7) / 8);

		Bind(pass, _cHdr, depth);
		pass.Run(_rd, colour, size, _stateBuffer, _cTextures.AsSpan(0, pass.Samplers.Count));
	}

	// The luminance pass over the quarter scene copy, then the histogram over the quarter size.
	private void ClassicHistogram()
	{
		_cTextures[0] = (Filter(_cLuminance, 0, _nearestSampler), _quarter);
		_cLuminance.Run(_rd, _cLum, _quarterSize, _stateBuffer, _cTextures.AsSpan(0, 1));
		// Groups of 16 round up, so a 320x180 quarter gives 20x12 groups.
		Dispatch(_histogramPipeline, _cHistogramSet,
			PushSizeFloats(_quarterSize, 0f, 0f), (_quarterSize.X + 15) / 16, (_quarterSize.Y + 15) / 16);
	}

	// Each declared sampler gets the texture of the same name, with the filter its declaration
	// asked for; anything this model does not feed falls back to exposure's single pixel.
	private void Bind(Engine_ClassicPostPass pass, Rid colour, Rid depth)
	{
		// The loop stops at whichever is smaller, the declared count or the array length.
		for (int i = 0; i < pass.Samplers.Count && i < _cTextures.Length; i++)
		{
			_cTextures[i] = pass.Samplers[i] switch
			{
				"ps_g_TextureSampler" => (_nearestSampler, _quarter),
				"ps_g_RadialBlurTextureSampler" => (_linearSampler, _rays[0]),
				"ps_g_AltBloomTextureSampler" => (_linearSampler, _occl),
				"ps_g_HDRSampler" => (_nearestSampler, colour),
				"ps_g_ToneMapSampler" => (_nearestSampler, _cLut),
				"ps_g_BloomSampler" => (_linearSampler, _bloom[0]),
				"ps_g_DepthSampler" => (_nearestSampler, depth),
				"ps_g_DepthOfFieldBlurSampler" => (_linearSampler, _dof[1]),
				"ps_g_SaturationMaskSampler" => (_nearestSampler, _satMask?.Texture ?? _exposureRd),
				"ps_g_DisplacementSampler" => (_linearSampler, _cDisplacement.IsValid ? _cDisplacement : _exposureRd),
				_ => (_linearSampler, _exposureRd),
			};
			// The filter named by the sampler's declaration overrides the default chosen above.
			_cTextures[i].Item1 = Filter(pass, i, _cTextures[i].Item1);
		}
	}

	/// <summary>
	/// Indices past the declared samplers keep the fallback.
	/// </summary>
	private Rid Filter(Engine_ClassicPostPass pass, int index, Rid fallback) =>
		index < pass.Samplers.Count ? pass.Filter(pass.Samplers[index], _nearestSampler, _linearSampler, fallback) : fallback;

	/* The classic sky layers (PSHADER_SUNBEAMS, PSHADER_SUNDISC, PSHADER_MOONBLOOM), drawn as
	   sprites into the post layers at the quarter scale. */

	private bool EnsureClassicSky()
	{
		if (_cSunDisc is not null) return true;
		// After a failure the sky is not retried until FreeClassicSky clears _skyTried.
		if (_skyTried) return false;
		_skyTried = true;

		var rd = _rd;
		string error = string.Empty;
		// Each pass is built only if the one before succeeded, so error holds the first failure.
		_cSunBeams = Engine_ClassicPostPass.Build(rd, "PSHADER_SUNBEAMS", NoFixups, string.Empty, out error, Engine_ClassicPostPass.Kind.Sprite);
		_cMoonBloom = _cSunBeams is null ? null : Engine_ClassicPostPass.Build(rd, "PSHADER_MOONBLOOM", NoFixups, string.Empty, out error, Engine_ClassicPostPass.Kind.Sprite);
		var disc = _cMoonBloom is null ? null : Engine_ClassicPostPass.Build(rd, "PSHADER_SUNDISC", NoFixups, string.Empty, out error, Engine_ClassicPostPass.Kind.Sprite);

		// A small compute pass turns the sprites' counters into visibility values.
		var compiled = Core.Engine_RdCalls.CompileSpirV(rd, new RDShaderSource { SourceCompute = ClassicVisibilityShader, Language = RenderingDevice.ShaderLanguage.Glsl });
		if (compiled.CompileErrorCompute.Length == 0)
		{
			_cVisShader = Core.Engine_RdCalls.Shader(rd, compiled, "classic_sky_visibility");
			_cVisPipeline = _cVisShader.IsValid ? Core.Engine_RdCalls.ComputePipeline(rd, _cVisShader) : default;
		}

		if (disc is null || !_cVisPipeline.IsValid)
		{
			GD.Print("[postfx] the classic sky layers stay off: " + (error.Length > 0 ? error : compiled.CompileErrorCompute));
			return false;
		}

		_cFrameBuffer = rd.StorageBufferCreate((uint)_cFrameBytes.Length, _cFrameBytes);
		_cCounters = rd.StorageBufferCreate((uint)(2 * sizeof(uint)), new byte[2 * sizeof(uint)]);
		// Both visibility values start at 1 until the visibility pass writes them.
		var one = new byte[2 * sizeof(float)];
		BitConverter.TryWriteBytes(one.AsSpan(0), 1f);
		BitConverter.TryWriteBytes(one.AsSpan(sizeof(float)), 1f);
		_cVisibility = CreateTexture(2, 1, RenderingDevice.DataFormat.R32Sfloat, one, false);
		_cVisSet = Core.Engine_RdCalls.UniformSet(rd, new[] { Image(_cVisibility, 0), Buffer(_cCounters, 1) }, _cVisShader, 0);

		// This is assigned last, so the early return at the top only reports success after
		// everything above was created.
		_cSunDisc = disc;
		var published = _cVisibility;
		int view = View;
		Callable.From(() =>
		{
			// The captured rid is compared, so a texture freed or replaced before the deferred
			// call runs is never published.
			if (_disposed || _cVisibility != published) return;
			_cVisibilityTexture = new Texture2Drd { TextureRdRid = published };
			Engine_ClassicSkyLayers.PublishVisibility(view, _cVisibilityTexture);
		}).CallDeferred();
		GD.Print("[postfx] the classic sky draws its beams, disc and moon bloom into the post layers");
		return true;
	}

	// The sun beams, drawn only while they are active. Returns false when nothing was drawn.
	private bool ClassicBeams(Rid depth, Basis basis, Vector3 origin, Projection projection, out Vector2 centre)
	{
		centre = new Vector2(0.5f, 0.5f);
		if (!EnsureClassicSky() || !_skyFrame.SunBeams.Active) return false;
		var pass = _cSunBeams;
		var colour = _skyFrame.SunBeams.Colour;
		pass.Set("ps_g_SunColour", colour.X, colour.Y, colour.Z, colour.W);
		// The beams pass -1 for both the alpha reference and the counter, unlike the disc and the
		// moon.
		return Sprite(pass, in _skyFrame.SunBeams, _rays[0], depth, basis, origin, projection, false, -1f, -1, out centre);
	}

	// The moon bloom and the sun disc, each when active, then the visibility pass.
	private void ClassicGlow(Rid depth, Basis basis, Vector3 origin, Projection projection)
	{
		if (!EnsureClassicSky()) return;
		var rd = _rd;

		// The local eye paints with its own world transform and Godot orientation, so every sky
		// matrix follows the active eye instead of the main camera.
		Models.Engine_ClassicConstants.CopyFrameView(View, true, _cFrameFloats);
		System.Buffer.BlockCopy(_cFrameFloats, 0, _cFrameBytes, 0, _cFrameBytes.Length);
		rd.BufferUpdate(_cFrameBuffer, 0, (uint)_cFrameBytes.Length, _cFrameBytes);
		// The counters are zeroed before any sprite runs, because the sprites count into them and
		// the visibility pass below reads them.
		rd.BufferClear(_cCounters, 0, 2 * sizeof(uint));

		if (_skyFrame.MoonBloom.Active)
		{
			// The moon mixes into the layer with alpha reference 10/255 and counter 1. The disc
			// uses counter 0.
			Sprite(_cMoonBloom, in _skyFrame.MoonBloom, _occl, depth, basis, origin, projection, true, 10f / 255f, 1, out _);
		}
		if (_skyFrame.SunDisc.Active)
		{
			var colour = _skyFrame.SunDisc.Colour;
			_cSunDisc.Set("ps_g_SunDiscColour", colour.X, colour.Y, colour.Z, colour.W);
			// LastSunDisc only changes while the disc is active. It keeps its previous value
			// otherwise, and (-1, -1, -1) means the disc was not drawn.
			LastSunDisc = Sprite(_cSunDisc, in _skyFrame.SunDisc, _occl, depth, basis, origin, projection,
				false, 0.5f / 255f, 0, out var discCentre) ? new Vector3(discCentre.X, discCentre.Y, 0f) : new Vector3(-1f, -1f, -1f);
		}

		var push = MemoryMarshal.Cast<byte, float>(_cVisPush.AsSpan());
		push[0] = _skyFrame.SunDiscSize * _skyFrame.SunDiscSize * 4000f;
		push[1] = _skyFrame.MoonSize * _skyFrame.MoonSize * 6000f;
		// Example: a 320x180 quarter gives 4, and 640x360 gives 1. The Max keeps a zero size from
		// dividing by zero.
		push[2] = (320f * 180f * 4f) / Math.Max(_quarterSize.X * _quarterSize.Y, 1);
		push[3] = 0f;
		Dispatch(_cVisPipeline, _cVisSet, _cVisPush, 1, 1);
	}

	// Projects one billboard sprite and draws it into the layer. Returns false when the sprite
	// texture is missing or a corner lies behind the camera; the centre in frame UVs is set
	// whenever the projection succeeded.
	private bool Sprite(Engine_ClassicPostPass pass, in Engine_ClassicSkyLayers.Sprite sprite, Rid layer, Rid depth, Basis basis, Vector3 origin, Projection projection, bool mix, float alphaRef, int counter, out Vector2 centreUv)
	{
		centreUv = new Vector2(0.5f, 0.5f);
		var texture = RenderingServer.TextureGetRdTexture(sprite.Texture);
		if (!texture.IsValid) return false;

		var inverse = new Transform3D(basis, origin).AffineInverse();

		// One billboard quad along the sprite's direction, its centre and two opposite corners
		// projected through the eye's view.
		var centre = origin + sprite.Direction.Normalized() * sprite.Distance;
		// The quad follows the eye's right and up axes, so it always faces the camera.
		var right = basis.X.Normalized() * sprite.Half.X;
		var up = basis.Y.Normalized() * sprite.Half.Y;
		// The centre and two opposite corners must all lie in front of the camera, or nothing is
		// drawn.
		if (!Project(projection, inverse, centre, out var c)
			|| !Project(projection, inverse, centre - right + up, out var l)
			|| !Project(projection, inverse, centre + right - up, out var u))
			return false;
		centreUv = new Vector2(c.X, c.Y);

		var size = new Vector2(_quarterSize.X, _quarterSize.Y);
		var draw = new Engine_ClassicPostPass.SpriteDraw
		{
			Rect = new Vector4(Math.Min(l.X, u.X) * size.X, Math.Min(l.Y, u.Y) * size.Y, Math.Max(l.X, u.X) * size.X, Math.Max(l.Y, u.Y) * size.Y),
			Uv = sprite.Uv,
			Depth = Math.Max(c.Z, 0f),
			DepthScale = (float)_fullSize.X / Math.Max(_quarterSize.X, 1),
			AlphaRef = alphaRef,
			Mix = mix,
			Counter = counter,
		};
		_cSpriteTexture[0] = (_linearSampler, texture);
		pass.RunSprite(_rd, layer, _stateBuffer, _cFrameBuffer, _cCounters, (_nearestSampler, depth),
			_cSpriteTexture, draw);
		return true;
	}

	// Projects a world point to frame UVs and depth; false when it lies behind the camera.
	private static bool Project(Projection projection, Transform3D view, Vector3 world, out Vector3 screen)
	{
		var eye = view * world;
		var clip = projection * new Vector4(eye.X, eye.Y, eye.Z, 1f);
		screen = default;
		// A W at or below ElementDepthBias is rejected before the divide.
		if (clip.W <= ElementDepthBias) return false;
		float ndcX = clip.X / clip.W, ndcY = clip.Y / clip.W, ndcZ = clip.Z / clip.W;
		// A negative Y.Y means the projection already flips Y. Undoing it here keeps V = 0 at the
		// top of the frame.
		if (projection.Y.Y < 0f) ndcY = -ndcY;
		// A negative Z.Z selects the remap 0.5 - 0.5 * ndcZ, so ndcZ -1 gives 1 and ndcZ 1 gives
		// 0. Otherwise ndcZ is used unchanged.
		float depth = projection.Z.Z < 0f ? 0.5f - 0.5f * ndcZ : ndcZ;
		// NDC (0, 0) lands at UV (0.5, 0.5), and ndcY 1 lands at V 0.
		screen = new Vector3(ndcX * 0.5f + 0.5f, 0.5f - ndcY * 0.5f, depth);
		// This is static, so every instance and eye writes it. It holds the projection of the last
		// successful call.
		LastProjection = new Vector4(projection.X.X, projection.Y.Y, projection.Z.Z, projection.W.Z);
		return true;
	}

	public static Vector4 LastProjection { get; private set; }

	// Withdraws the published visibility texture.
	private void WithdrawClassicSky()
	{
		if (_cVisibilityTexture is { } published)
		{
			_cVisibilityTexture = null;
			Engine_ClassicSkyLayers.WithdrawVisibility(View, published);
		}
	}

	private void FreeClassicSky()
	{
		if (_rd is null) return;
		_cSunBeams?.Free(_rd);
		_cMoonBloom?.Free(_rd);
		_cSunDisc?.Free(_rd);
		_cSunBeams = _cMoonBloom = _cSunDisc = null;
		FreeSet(ref _cVisSet);
		Free(ref _cVisibility);
		Free(ref _cVisPipeline);
		Free(ref _cVisShader);
		Free(ref _cCounters);
		Free(ref _cFrameBuffer);
		// Cleared so the next EnsureClassicSky builds everything again.
		_skyTried = false;
	}

	// Copies the render buffer depth into a plain single-channel float image, published as the
	// displacement's scene depth global for this eye and recreated whenever the size changes.
	private void CopySceneDepth(Rid depth, Vector2I size)
	{
		var rd = _rd;
		if (!_cDepthPipeline.IsValid)
		{
			// A failed compile is not retried until FreeSceneDepth clears _cDepthTried.
			if (_cDepthTried) return;
			_cDepthTried = true;
			var compiled = Core.Engine_RdCalls.CompileSpirV(rd, new RDShaderSource { SourceCompute = ClassicDepthCopyShader, Language = RenderingDevice.ShaderLanguage.Glsl });
			if (compiled.CompileErrorCompute.Length > 0)
			{
				GD.Print("[postfx] the scene depth copy failed to compile: " + compiled.CompileErrorCompute);
				return;
			}
			_cDepthShader = Core.Engine_RdCalls.Shader(rd, compiled, "classic_scene_depth");
			_cDepthPipeline = Core.Engine_RdCalls.ComputePipeline(rd, _cDepthShader);
		}
		// The set is released before the texture it refers to is freed, then rebuilt below.
		if (!_cSceneDepth.IsValid || _cSceneDepthSize != size)
		{
			_cDepthSet.Release(rd);
			Free(ref _cSceneDepth);
			_cSceneDepth = CreateTexture(size.X, size.Y, RenderingDevice.DataFormat.R32Sfloat, null, false);
			_cSceneDepthSize = size;
			var published = _cSceneDepth;
			Callable.From(() =>
			{
				if (_disposed || _cSceneDepth != published) return;
				Models.Engine_ClassicDisplacement.EnsureRegistered();
				RenderingServer.GlobalShaderParameterSet(Models.Engine_ClassicDisplacement.SceneDepthFor(View),
					new Texture2Drd { TextureRdRid = published });
			}).CallDeferred();
		}
		if (!_cDepthSet.Matches(rd, depth, _cSceneDepth))
			_cDepthSet.Replace(rd, depth, _cSceneDepth, _cDepthShader, new[] { Sampler(_nearestSampler, depth, 0), Image(_cSceneDepth, 1) });
		Dispatch(_cDepthPipeline, _cDepthSet.Set, null, (size.X + 7) / 8, (size.Y + 7) / 8);
	}

	private void FreeSceneDepth()
	{
		if (_rd is null) return;
		_cDepthSet.Release(_rd);
		Free(ref _cSceneDepth);
		Free(ref _cDepthPipeline);
		Free(ref _cDepthShader);
		_cDepthTried = false;
	}

	/* The classic decal projections: each frame the decal snapshot is packed into a parameter
	   buffer, twelve floats a decal, and a compute pass projects them against the scene depth
	   into a points texture published as a shader global. */

	private void ClassicDecals(Rid depth, Basis basis, Vector3 origin, Projection projection)
	{
		Models.Engine_ClassicDecals.Snapshot(_cDecals);
		bool any = false;
		// Every slot is rewritten, inactive ones with a 0 flag, so last frame's values never
		// linger.
		for (int i = 0; i < _cDecals.Length; i++)
		{
			var item = _cDecals[i];
			int at = i * 12;
			_cDecalFloats[at + 0] = item.Position.X;
			_cDecalFloats[at + 1] = item.Position.Y;
			_cDecalFloats[at + 2] = item.Position.Z;
			_cDecalFloats[at + 3] = item.Active ? 1f : 0f;
			_cDecalFloats[at + 4] = item.Direction.X;
			_cDecalFloats[at + 5] = item.Direction.Y;
			_cDecalFloats[at + 6] = item.Direction.Z;
			_cDecalFloats[at + 7] = 0f;
			_cDecalFloats[at + 8] = item.Half.X;
			_cDecalFloats[at + 9] = item.Half.Y;
			_cDecalFloats[at + 10] = 0f;
			_cDecalFloats[at + 11] = 0f;
			any |= item.Active;
		}
		// With no active decal nothing is dispatched, and the points texture keeps what it last
		// held.
		if (!any || !EnsureClassicDecals()) return;
		var rd = _rd;
		System.Buffer.BlockCopy(_cDecalFloats, 0, _cDecalBytes, 0, _cDecalBytes.Length);
		rd.BufferUpdate(_cDecalParams, 0, (uint)_cDecalBytes.Length, _cDecalBytes);
		if (!_cDecalSet.Matches(rd, depth, _cDecalPoints))
			_cDecalSet.Replace(rd, depth, _cDecalPoints, _cDecalShader, new[] { Image(_cDecalPoints, 0), Sampler(_nearestSampler, depth, 1), Buffer(_cDecalParams, 2) });

		// Projection times view times an axis swap that negates X and exchanges Y and Z.
		var flip = new Projection(new Vector4(-1f, 0f, 0f, 0f), new Vector4(0f, 0f, 1f, 0f),
			new Vector4(0f, 1f, 0f, 0f), new Vector4(0f, 0f, 0f, 1f));
		// The swap applies first, then the view, then the projection.
		var matrix = projection * new Projection(new Transform3D(basis, origin).AffineInverse()) * flip;
		var push = MemoryMarshal.Cast<byte, float>(_cDecalPush.AsSpan());
		for (int i = 0; i < 4; i++)
		{
			// The matrix is written column by column: 16 floats, then 8 more below.
			var column = i switch { 0 => matrix.X, 1 => matrix.Y, 2 => matrix.Z, _ => matrix.W };
			push[i * 4] = column.X;
			push[i * 4 + 1] = column.Y;
			push[i * 4 + 2] = column.Z;
			push[i * 4 + 3] = column.W;
		}
		// The camera's forward direction in the same swapped axes: (-f.x, f.z, f.y)
		var shadowBack = -basis.Z;
		push[16] = -shadowBack.X;
		push[17] = shadowBack.Z;
		push[18] = shadowBack.Y;
		push[19] = 0f;
		(float localQ, float localNearQ) = PerspectiveConstants(in projection);
		push[20] = localQ;
		push[21] = localNearQ;
		push[22] = 0f;
		push[23] = 0f;
		// The group count is fixed and does not follow the number of decals.
		Dispatch(_cDecalPipeline, _cDecalSet.Set, _cDecalPush, 5, 50);
	}

	private bool EnsureClassicDecals()
	{
		if (_cDecalPipeline.IsValid) return true;
		if (_cDecalTried) return false;
		_cDecalTried = true;
		var rd = _rd;
		var compiled = Core.Engine_RdCalls.CompileSpirV(rd, new RDShaderSource { SourceCompute = ClassicDecalShader, Language = RenderingDevice.ShaderLanguage.Glsl });
		if (compiled.CompileErrorCompute.Length > 0)
		{
			GD.Print("[postfx] the decal projection failed to compile: " + compiled.CompileErrorCompute);
			return false;
		}
		_cDecalShader = Core.Engine_RdCalls.Shader(rd, compiled, "classic_decals");
		_cDecalPipeline = Core.Engine_RdCalls.ComputePipeline(rd, _cDecalShader);
		_cDecalPoints = CreateTexture(289, 100, RenderingDevice.DataFormat.R32G32B32A32Sfloat, null, false);
		_cDecalParams = rd.StorageBufferCreate((uint)_cDecalBytes.Length, _cDecalBytes);
		var published = _cDecalPoints;
		Callable.From(() =>
		{
			if (_disposed || _cDecalPoints != published) return;
			Models.Engine_ClassicDecals.EnsureRegistered();
			RenderingServer.GlobalShaderParameterSet(Models.Engine_ClassicDecals.PointsFor(View),
				new Texture2Drd { TextureRdRid = published });
		}).CallDeferred();
		return true;
	}

	private void FreeClassicDecals()
	{
		if (_rd is null) return;
		_cDecalSet.Release(_rd);
		Free(ref _cDecalPoints);
		Free(ref _cDecalParams);
		Free(ref _cDecalPipeline);
		Free(ref _cDecalShader);
		_cDecalTried = false;
	}

	// The 1x1 white texture the exposure globals start on.
	private static ImageTexture GetOrCreateFallbackExposureTexture()
	{
		// The texture is recreated if the engine has freed the previous one.
		if (_placeholderTexture == null || !GodotObject.IsInstanceValid(_placeholderTexture))
		{
			var img = Godot.Image.CreateEmpty(1, 1, false, Godot.Image.Format.Rgba8);
			img.Fill(Colors.White);
			_placeholderTexture = ImageTexture.CreateFromImage(img);
		}
		return _placeholderTexture;
	}

	// The latest render buffer sample of the first publisher.
	internal static Engine_RenderBufferTelemetry.Sample RenderBuffers => _publishers[0]?._renderBuffers.Latest;

	public static bool TrapArmed => _trapArmed;
	public static string TrapLastDump => _trapLastDump;
	public static void RequestTrapDump() => _trapDumpRequested = true;

	/// <summary>
	/// The atomic increment counts each call, from any thread.
	/// </summary>
	public static void ResetHistory() => Interlocked.Increment(ref _historyResetGeneration);

	public static void RegisterGlobals()
	{
		// Static flag, so registration happens once per process.
		if (_globalsRegistered) return;
		_globalsRegistered = true;
		var fallback = GetOrCreateFallbackExposureTexture();
		RenderingServer.GlobalShaderParameterSet(GlobalExposureName, fallback);
		RenderingServer.GlobalShaderParameterSet(GlobalExposureSecondName, fallback);
		RenderingServer.GlobalShaderParameterSet(GlobalExposureValidName, 0f);
	}
}
