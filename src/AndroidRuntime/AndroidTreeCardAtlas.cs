using System;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Composes the tree-card atlas on the GPU for the Android renderer.
///
/// Each submitted job names the cells of a rendered batch. On the effect's next callback, the
/// cells are copied from the frame's colour buffer into a mipmapped mosaic of card rows, and each
/// further level is box-filtered from the one above it. The mosaic is exposed as
/// <see cref="Texture"/>, and <see cref="Resized"/> reports its height whenever it grows.
/// </summary>
public partial class AndroidTreeCardAtlas : CompositorEffect
{
	public const string ShaderPath = "res://src/android/tree_card_atlas.glsl";

	const int MipmapRegions = 4;
	const int MosaicMip = 128;
	const int MosaicColumns = 8;
	// AndroidTreeCards reads the mosaic under these names.
	public const int Columns = MosaicColumns, CellSize = MosaicMip;

	public Texture2Drd Texture { get; } = new();

	/// <summary>Fired with the new atlas height, in card rows, so the block shader's UV can follow.</summary>
	public Action<int> Resized;

	RenderingDevice _rd;
	Rid _shader;
	Rid _pipeline;
	Rid _nearest;

	Rid _target;
	int _rows;

	readonly Rid[] _views = new Rid[MipmapRegions];
	readonly Engine_UniformSetKey[] _sets = new Engine_UniformSetKey[MipmapRegions];

	bool _ready;
	Job _job;
	Action<Image> _dump;
	long _done;

	/// <summary>The id of the last job whose mips have been written — polled, never awaited.</summary>
	public long Done => Interlocked.Read(ref _done);

	/// <summary>
	/// Eight ints of 4 bytes each (source, destination and extent pairs, the box flag, and one zero
	/// pad) make a 32-byte push constant.
	/// </summary>
	readonly byte[] _push = new byte[sizeof(int) * 2 * 4];

	public AndroidTreeCardAtlas()
	{
		EffectCallbackType = Godot.CompositorEffect.EffectCallbackTypeEnum.PostTransparent;
		// The rendering device is fetched and used only on the render thread.
		RenderingServer.CallOnRenderThread(Callable.From(Initialise));
	}

	/// <summary>
	/// Queues a mosaic to compose, taking effect on the effect's next callback. Only the latest
	/// is kept: anything submitted again before it runs supersedes it, so a burst of edits
	/// renders once rather than in a queue.
	/// </summary>
	public void Submit(long id, int rows, int batchColumns, int[] cells) =>
		RenderingServer.CallOnRenderThread(Callable.From(() =>
			_job = new Job(id, rows, batchColumns, cells)));

	/// <summary>Schedules a read-back of level 0 of the current atlas. The callback receives null
	/// when there is no atlas to read.</summary>
	public void Dump(Action<Image> done)
	{
		RenderingServer.CallOnRenderThread(Callable.From(() => _dump = done));
	}

	void Initialise()
	{
		_rd = RenderingServer.GetRenderingDevice();
		if (_rd == null || GD.Load<RDShaderFile>(ShaderPath) is not { } file)
		{
			GD.PushError($"[tree-cards] the atlas did not initialise ({ShaderPath})");
			return;
		}

		_shader = Engine_RdCalls.Shader(_rd, file.GetSpirV(), "");
		if (!_shader.IsValid)
			return;

		_pipeline = Engine_RdCalls.ComputePipeline(_rd, _shader);
		_nearest = Engine_RdCalls.Sampler(_rd, new RDSamplerState {
			MinFilter = RenderingDevice.SamplerFilter.Nearest,
			MagFilter = RenderingDevice.SamplerFilter.Nearest,
			RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
			RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
		});
		_ready = _pipeline.IsValid && _nearest.IsValid;
	}

	public override void _RenderCallback(int effectCallbackType, RenderData renderData)
	{
		// Pumped before the readiness check, so retired resources keep being processed while the
		// effect is not ready.
		if (_rd != null)
			Engine_RdRetire.Pump(_rd);
		if (!_ready || _rd == null)
			return;

		Job job = _job;
		if (job != null && renderData.GetRenderSceneBuffers() is RenderSceneBuffersRD buffers)
		{
			// The job is consumed even if the format check or the resize fails, so it is dropped
			// and Done does not advance.
			_job = null;
			Rid layer = buffers.GetColorLayer(0);
			if (layer.IsValid && _rd.TextureGetFormat(layer) is { Format: RenderingDevice.DataFormat.R16G16B16A16Sfloat } &&
					EnsureTarget(job.Rows))
			{
				Write(layer, job);
				// Done is polled from other threads, hence the atomic write.
				Interlocked.Exchange(ref _done, job.Id);
			}
		}

		if (_dump is { } done)
		{
			_dump = null;
			Image image = null;

			// The texture carries four mip levels; only the level-0 bytes are read back.
			int size = MosaicMip * MosaicColumns, height = _rows * MosaicMip;
			// Each texel is four half floats, 8 bytes. With 2 rows this is 1024 × 256 × 8 =
			// 2,097,152 bytes.
			int bytes = size * height * 8;
			if (_target.IsValid && _rd.TextureGetData(_target, 0) is { } data && data.Length >= bytes)
				image = Image.CreateFromData(size, height, false, Image.Format.Rgbah,
					data[..bytes]);

			// Delivered deferred on the main thread. The image stays null without a target or when
			// fewer bytes come back than level 0 needs.
			Callable.From(() => done(image)).CallDeferred();
		}
	}

	/// <summary>Creates the mosaic with all its levels, or grows it, copying every level of the
	/// previous mosaic into the new one.</summary>
	bool EnsureTarget(int rows)
	{
		// The mosaic never shrinks. Fewer rows reuse the existing target.
		if (_target.IsValid && rows <= _rows)
			return true;
		if (_rd is not { } rd || Engine_RdHealth.IsDeviceLost)
			return false;

		int size = MosaicMip * MosaicColumns;
		RDTextureFormat format;
		Rid created;
		format = new RDTextureFormat {
			Width = (uint)size,
			Height = (uint)(rows * MosaicMip),
			Mipmaps = MipmapRegions,
			Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
			UsageBits = RenderingDevice.TextureUsageBits.SamplingBit |
				RenderingDevice.TextureUsageBits.StorageBit |
				RenderingDevice.TextureUsageBits.CanCopyFromBit |
				RenderingDevice.TextureUsageBits.CanCopyToBit,
		};
		created = Engine_RdCalls.Texture(rd, format, new RDTextureView(), null);
		if(!created.IsValid)
			return false;

		var views = new Rid[MipmapRegions];
		for (int i = 0; i < views.Length; i++)
		{
			views[i] = Engine_RdCalls.TextureSharedFromSlice(rd, new RDTextureView(), created, 0, (uint)i, 1,
				RenderingDevice.TextureSliceType.Slice2D);
			if (!views[i].IsValid)
			{
				// On failure, the views made so far and the new texture are freed, and the current
				// target is left untouched.
				for (int d = 0; d < i; d++)
					if (views[d].IsValid)
						rd.FreeRid(views[d]);
				rd.FreeRid(created);
				return false;
			}
		}

		// Every level starts cleared, so cells no job has written stay transparent.
		rd.TextureClear(created, new Color(0, 0, 0, 0), 0, MipmapRegions, 0, 1);
		Engine_TracedMemory.Alloc("render targets", created.Id,
			(ulong)AndroidTreeCardMaths.AtlasBytes(rows * MosaicColumns, MosaicMip));

		if (_target.IsValid)
		{
			// Each level of the previous mosaic is copied into the same level of the new one.
			for (int level = 0; level < views.Length; level++)
			{
				// Only the old mosaic's extent is copied. For 3 old rows at level 2 that is 256 ×
				// 96, and the new rows stay cleared.
				Vector2I extent = new(Math.Max(1, size >> level), Math.Max(1, _rows * MosaicMip >> level));
				Rid set = Engine_RdCalls.CachedUniformSet(_shader, 0, new[] { Sampled(_views[level]), Stored(views[level]) });
				long list = rd.ComputeListBegin();
				rd.ComputeListBindComputePipeline(list, _pipeline);
				rd.ComputeListBindUniformSet(list, set, 0);
				Dispatch(list, Vector2I.Zero, Vector2I.Zero, extent, false);
				rd.ComputeListEnd();
			}

			for (int level = 0; level < _views.Length; level++)
				Engine_RdRetire.Retire(_views[level]);
			Engine_RdRetire.Retire(_target);
		}

		_target = created;
		Array.Copy(views, _views, views.Length);
		_rows = rows;

		// The attached texture and the height it reports change together, on the main thread.
		var texture = Texture;
		// Captured now, so the deferred call pairs this texture with this row count even if the
		// fields change before it runs.
		var resized = Resized;
		Callable.From(() => { texture.TextureRdRid = created; resized?.Invoke(rows); }).CallDeferred();
		return true;
	}

	/// <summary>
	/// Writes a job into the mosaic, one compute pass per level. Level 0 copies each of the job's
	/// cells from the rendered colour buffer; every further level box-filters the level above it.
	/// </summary>
	unsafe void Write(Rid source, Job job)
	{
		// Cell edge in pixels at level 0. Level 3 cells are 128 >> 3 = 16.
		const int size = SurfaceSize;

		for (int level = 0; level < MipmapRegions; level++)
		{
			// Each level reads the level written just before it, so levels must run in ascending
			// order.
			Rid from = level == 0 ? source : _views[level - 1];
			// One cached key per level, holding the (source, destination) pair of Rids.
			var key = _sets[level] ??= new Engine_UniformSetKey(2);
			ReadOnlySpan<Rid> pair = stackalloc Rid[] { from, _views[level] };
			Rid set = key.For(_rd, pair);
			if (!set.IsValid)
				set = key.Hold(Engine_RdCalls.CachedUniformSet(_shader, 0, new[] { Sampled(from), Stored(_views[level]) }));
			int levelSize = Math.Max(1, size >> level);
			long list = _rd.ComputeListBegin();
			_rd.ComputeListBindComputePipeline(list, _pipeline);
			_rd.ComputeListBindUniformSet(list, set, 0);
			for (int c = 0; c < job.Cells.Length; c++)
			{
				Vector2I cell = AndroidTreeCardMaths.CellPixel(job.Cells[c], MosaicColumns, size);
				// The same cell shrinks with the level. A cell at (256, 128) lands at (64, 32) on
				// level 2.
				Vector2I destination = new(cell.X >> level, cell.Y >> level);

				// Level 0 reads the cell from its place in the rendered batch; higher levels read
				// the same cell one level up.
				Vector2I origin = level == 0
					? AndroidTreeCardMaths.CellPixel(c, job.BatchColumns, size)
					: new Vector2I(cell.X >> level - 1, cell.Y >> level - 1);
				Dispatch(list, origin, destination, new Vector2I(levelSize, levelSize), level > 0);
			}
			_rd.ComputeListEnd();
		}
	}

	unsafe void Dispatch(long list, Vector2I from, Vector2I to, Vector2I size, bool box)
	{
		var push = new int[] { from.X, from.Y, to.X, to.Y, size.X, size.Y, box ? 1 : 0, 0 };
		MemoryMarshal.AsBytes(push.AsSpan()).CopyTo(_push);
		_rd.ComputeListSetPushConstant(list, _push, (uint)_push.Length);
		// Groups of 8×8 round up, so a 128-pixel cell dispatches 16×16 groups and a 16-pixel
		// level-3 cell dispatches 2×2.
		_rd.ComputeListDispatch(list, (uint)((size.X + 7) / 8), (uint)((size.Y + 7) / 8), 1);
	}

	RDUniform Sampled(Rid texture)
	{
		var uniform = new RDUniform { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 };
		uniform.AddId(_nearest);
		uniform.AddId(texture);
		return uniform;
	}

	static RDUniform Stored(Rid texture)
	{
		var uniform = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = 1 };
		uniform.AddId(texture);
		return uniform;
	}

	const int SurfaceSize = MosaicMip;

	public override void _Notification(int what)
	{
		if (what != NotificationPredelete)
			return;
		// Copied into locals because the release runs later on the render thread. The views array
		// is cloned for the same reason.
		Rid shader = _shader, pipeline = _pipeline, nearest = _nearest, target = _target;
		var views = (Rid[])_views.Clone();
		// Stops further callbacks from writing into resources that are about to be freed.
		_ready = false;
		Engine_RdRetire.OnRenderThread(() => {
			var rd = RenderingServer.GetRenderingDevice();
			if(rd is not { } device)
				return;
			foreach(Rid v in views)
				if(v.IsValid) device.FreeRid(v);
			if(target.IsValid) {
				Engine_TracedMemory.Free("render targets", target.Id);
				device.FreeRid(target);
			}
			if(nearest.IsValid)
				device.FreeRid(nearest);
			if(pipeline.IsValid)
				device.FreeRid(pipeline);
			if(shader.IsValid)
				device.FreeRid(shader);
		});
	}

	private sealed record Job(long Id, int Rows, int BatchColumns, int[] Cells);
}
