using System;
using System.Runtime.CompilerServices;
using Godot;

namespace Peldelix.Fx;

/// <summary>
/// Scene-depth capture for render-time overlays. Per-object visuals
/// (highlight, displacement, sprite, particle) read the captured depth through
/// a global shader texture; only this capture fills it, so the depth stays a
/// texture overlays read and never write. A compute shader samples the live
/// depth attachment and writes a snapshot into a storage texture each frame.
/// </summary>
[Tool]
[GlobalClass]
public partial class Engine_FxDepthCaptureEffect : CompositorEffect
{
	public const string ShaderPath = "res://src/Engine/fx/fx_depth_capture.glsl";
	public const string GlobalTextureName = "fx_scene_depth";
	public const string GlobalValidName = "fx_scene_depth_valid";
	public const string GlobalTextureSecondName = "fx_scene_depth_second";
	/// <summary>The texture global for a view: view 0 uses
	/// <see cref="GlobalTextureName"/>, any other view
	/// <see cref="GlobalTextureSecondName"/>.</summary>
	private static string TextureGlobal(int view) =>
		view == 0 ? GlobalTextureName : GlobalTextureSecondName;
	public const int	RequiredSettleFrames = 3;

	/// <summary>View index this capture writes to; selects which texture
	/// global it publishes.</summary>
	public int View { get; set; } = 0;
	private static bool			_globalsRegistered;

	/// <summary>
	/// Permanent placeholder so overlay shaders never sample an empty global if
	/// one is occasionally bound before the first render-frame capture lands.
	/// </summary>
	private static ImageTexture? _fallbackDepthTexture;

	private static ImageTexture GetOrCreateFallbackDepthTexture()
	{
		// Recreated if the cached texture was disposed, for example by ReleaseNow with statics.
		if (_fallbackDepthTexture is null || !GodotObject.IsInstanceValid(_fallbackDepthTexture))
		{
			var image = Image.CreateEmpty(1, 1, useMipmaps: false, Image.Format.Rgbaf);
			image.Fill(Colors.Black);
			_fallbackDepthTexture = ImageTexture.CreateFromImage(image);
		}

		return _fallbackDepthTexture;
	}
	private RenderingDevice?	_rd;
	private Rid			_shader;
	private Rid			_pipeline;
	private Rid			_sampler;
	private Rid			_target;
	private Vector2I		_targetSize;
	private bool			_ready;
	private bool			_released;
	// One texture per view, static so any capture instance can expose its
	// captured view's depth.
	private static readonly Texture2Drd?[] _textures = new Texture2Drd?[2];
	private readonly Peldelix.Core.Engine_UniformSetKey _set = new(3);
	private readonly byte[] _push = new byte[16];

	public Engine_FxDepthCaptureEffect()
	{
		EffectCallbackType = Peldelix.AndroidRuntime.AndroidDepthCapture.CallbackType(
			RenderingServer.GetCurrentRenderingMethod());
		RegisterGlobals();
		// Device objects are created on the render thread, where the RenderingDevice is used.
		RenderingServer.CallOnRenderThread(Callable.From(Initialise));
	}

	public static void RegisterGlobals()
	{
		// One registration per process, until ReleaseNow with releaseStaticFallbacks resets the
		// flag.
		if (_globalsRegistered) return;
		_globalsRegistered = true;
		var fallback = GetOrCreateFallbackDepthTexture();
		for (int view = 0; view < _textures.Length; view++)
		{
			RenderingServer.GlobalShaderParameterSet(TextureGlobal(view), fallback);
		}
		// 0 marks the bound texture as the placeholder until a real capture is published.
		RenderingServer.GlobalShaderParameterSet(GlobalValidName, 0f);
	}

	private void Initialise()
	{
		_rd = RenderingServer.GetRenderingDevice();
		if (_rd is null) return;
		var file = GD.Load<RDShaderFile>(ShaderPath);
		if (file is null) return;
		var spirv = file.GetSpirV();
		_shader = Peldelix.Core.Engine_RdCalls.Shader(_rd, spirv, "fx-depth-capture");
		if (!_shader.IsValid) return;
		_pipeline = Peldelix.Core.Engine_RdCalls.ComputePipeline(_rd, _shader);
		var samp = new RDSamplerState
		{
			MinFilter = RenderingDevice.SamplerFilter.Nearest,
			MagFilter = RenderingDevice.SamplerFilter.Nearest,
			RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
			RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
		};
		_sampler = Peldelix.Core.Engine_RdCalls.Sampler(_rd, samp);
		_ready = _pipeline.IsValid && _sampler.IsValid;
	}

	private void EnsureTarget(Vector2I size)
	{
		if (Peldelix.Core.Engine_RdHealth.IsDeviceLost || _rd is null) return;
		if (_target.IsValid && size == _targetSize) return; //window / scale resize
		Peldelix.Core.Engine_RdRetire.Retire(_target);
		var format = new RDTextureFormat
		{
			Width = (uint)size.X,
			Height = (uint)size.Y,
			Format = RenderingDevice.DataFormat.R32Sfloat,
			TextureType = RenderingDevice.TextureType.Type2D,
			UsageBits = RenderingDevice.TextureUsageBits.StorageBit
				  | RenderingDevice.TextureUsageBits.SamplingBit
				  | RenderingDevice.TextureUsageBits.CanUpdateBit
				  | RenderingDevice.TextureUsageBits.CanCopyToBit,
		};
		_target = Peldelix.Core.Engine_RdCalls.Texture(_rd, format, new RDTextureView(), null);
		if (!Peldelix.Core.Engine_RdHealth.CheckRdValid(_target, nameof(Engine_FxDepthCaptureEffect) + ".EnsureTarget"))
		{
			// The size is reset so a failed creation is never mistaken for a matching target on
			// the next frame.
			_targetSize = default;
			return;
		}
		// The target is zeroed so any read before the first dispatch sees zeros, not undefined
		// contents.
		_rd.TextureClear(_target, new Color(0f, 0f, 0f, 0f), 0, 1, 0, 1); //cleared ground
		_targetSize = size;
		var rid = _target;
		int view = View;
		// Deferred to the main thread. It captures rid and view by value, so a later resize or
		// View change can't alter what this call publishes. Only view 0 sets the validity flag.
		Callable.From(() =>
		{
			if (!rid.IsValid) return;
			var t = _textures[view] ??= new Texture2Drd();
			t.TextureRdRid = rid;
			RenderingServer.GlobalShaderParameterSet(TextureGlobal(view), t);
			if (view == 0) RenderingServer.GlobalShaderParameterSet(GlobalValidName, 1f);
		}).CallDeferred();
	}

	/// <summary>
	/// Clear the global BEFORE disposing so anything sampling at shutdown
	/// doesn't chase a freed texture.
	/// </summary>
	public override void _Notification(int what)
	{
		if ((long)what != CompositorEffect.NotificationPredelete) return;
		ReleaseNow();
	}

	/// <summary>
	/// Release this view's capture state deterministically.
	///
	/// This view's texture global falls back to the shared placeholder, its
	/// texture slot is emptied, and the device objects (shader, pipeline,
	/// sampler, target) are freed on the render thread. Idempotent, unless
	/// <paramref name="releaseStaticFallbacks"/> is set.
	/// </summary>
	// releaseStaticFallbacks also drops the process-wide statics: the shared fallback
	// texture, every texture global and the validity global.
	public void ReleaseNow(bool releaseStaticFallbacks = false)
	{
		// releaseStaticFallbacks skips this guard, so a second call can still drop the statics.
		if (_released && !releaseStaticFallbacks) return; // idempotent for the owner
		_released = true;
		if (_globalsRegistered)
		{
			if (View == 0) RenderingServer.GlobalShaderParameterSet(GlobalValidName, 0f);
			// When statics are dropped, the global gets an empty Variant instead of the fallback
			// that is disposed just below.
			RenderingServer.GlobalShaderParameterSet(TextureGlobal(View),
				releaseStaticFallbacks || _fallbackDepthTexture is null
					|| !GodotObject.IsInstanceValid(_fallbackDepthTexture)
					? default(Variant) : _fallbackDepthTexture);
		}
		if (releaseStaticFallbacks)
		{
			if (View == 0)
			{
				RenderingServer.GlobalShaderParameterSet(GlobalValidName, 0f);
				RenderingServer.GlobalShaderParameterSet(GlobalTextureName, default);
				RenderingServer.GlobalShaderParameterSet(GlobalTextureSecondName, default);
			}
			if (_fallbackDepthTexture is not null && GodotObject.IsInstanceValid(_fallbackDepthTexture))
			{
				_fallbackDepthTexture.Dispose();
			}
			_fallbackDepthTexture = null;
			_globalsRegistered = false;
		}
		// View is a settable int, but only two texture slots exist. This range check keeps the
		// index in bounds.
		if (View is >= 0 and < 2 && _textures[View] is { } texture)
		{
			texture.TextureRdRid = default;
			_textures[View] = null;
		}
		var self = this; //RD.Dispose/FreeRid throw on the main thread: release on the render thread
		Peldelix.Core.Engine_RdRetire.OnRenderThread(self.ReleaseDeviceObjects);
	}

	private void ReleaseDeviceObjects()
	{
		// Cleared first so a later render callback cannot dispatch with RIDs about to be freed.
		_ready = false; //no dispatch between release and disposal
		var current = RenderingServer.GetRenderingDevice();
		// With no device, the RIDs are not freed. Only the reference is dropped.
		if (_rd is null || current is null)
		{
			_rd = null;
			return;
		}
		if (_target.IsValid) current.FreeRid(_target);
		if (_sampler.IsValid) current.FreeRid(_sampler);
		// The pipeline is freed before the shader it was built from.
		if (_pipeline.IsValid) current.FreeRid(_pipeline);
		if (_shader.IsValid) current.FreeRid(_shader);
		_target = default;
		_sampler = default;
		_pipeline = default;
		_shader = default;
		_rd = null;
	}

	/// <summary>True while any depth-sampling per-object visual is active for
	/// the view; otherwise the per-frame snapshot is skipped.</summary>
	private static bool HasActiveDepthConsumer(int view) =>
		Engine_FxAdditiveLayer.IsViewActive(view) ||
		Engine_FxDisplacement.IsViewActive(view) ||
		Peldelix.Entities.Engine_EntityHighlightLayer.IsViewActive(view) ||
		Peldelix.Ui.Engine_HudWorldSprites.HasActiveSprites(view);

	public override void _RenderCallback(int effectCallbackType, RenderData renderData)
	{
		// Pump runs before every skip check, so retired resources keep draining on frames that
		// capture nothing.
		if (_rd is not null) Peldelix.Core.Engine_RdRetire.Pump(_rd);
		if (Peldelix.Core.Engine_RdHealth.IsDeviceLost) return;
		if (!_ready || _rd is null || !Peldelix.Game.GameWorld.ShouldRunRenderEffects(
			Peldelix.Game.GameWorld.HasActiveWorld,
			Peldelix.Game.GameWorld.CoverHeld,
			Peldelix.Game.GameWorld.ReadyForWarmupAndSettle,
			Peldelix.Game.GameWorld.SettleFrames,
			RequiredSettleFrames)) return;
		if (renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers) return;
		var size = buffers.GetInternalSize();
		if (size.X <= 0 || size.Y <= 0) return;
		//Checked after the internal-size check: with no consumer for this view
		//the dispatch below is skipped.
		if (!HasActiveDepthConsumer(View)) return;
		// Called only after a consumer is confirmed, so no target is allocated while nothing reads
		// it.
		EnsureTarget(size);
		var depth = buffers.GetDepthLayer(0);
		// EnsureTarget can hit device loss or fail to create the target, so both are checked
		// again.
		if (Peldelix.Core.Engine_RdHealth.IsDeviceLost || !_target.IsValid || !depth.IsValid) return;

		Rid set;
		unsafe
		{
			Span<Rid> ids = stackalloc Rid[]
			{
				_sampler,
				depth,
				_target,
			};
			// The cached set is keyed by sampler, depth and target RIDs. A new depth or target RID
			// after a resize therefore misses and builds a fresh set.
			set = _set.For(_rd, ids);
		}
		if (!set.IsValid)
		{
			var u0 = new RDUniform { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 };
			u0.AddId(_sampler);
			u0.AddId(depth);
			var u1 = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = 1 };
			u1.AddId(_target);
			set = _set.Hold(Peldelix.Core.Engine_RdCalls.CachedUniformSet(_shader, 0, [u0, u1]));
		}
		if (!set.IsValid || !_pipeline.IsValid) return;
		// The first 8 of the 16 push-constant bytes carry width and height. The remaining 8 are
		// never written and stay zero.
		System.BitConverter.TryWriteBytes(_push.AsSpan()[..4], size.X);
		System.BitConverter.TryWriteBytes(_push.AsSpan(4, 4), size.Y);
		var list = _rd.ComputeListBegin();
		_rd.ComputeListBindComputePipeline(list, _pipeline);
		_rd.ComputeListBindUniformSet(list, set, 0);
		_rd.ComputeListSetPushConstant(list, _push, (uint)_push.Length);
		// Rounds up so partial 8-pixel tiles at the right and bottom edges still get a group. For
		// example, 1920x1080 gives 240x135 groups, and a width of 1921 gives 241.
		_rd.ComputeListDispatch(list, (uint)((size.X + 7) / 8), (uint)((size.Y + 7) / 8), 1);
		_rd.ComputeListEnd();
	}
}
