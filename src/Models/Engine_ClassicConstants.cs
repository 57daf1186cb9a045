using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Models;

/// <summary>
/// Gate guards every row array, the row pool and the view count, and each public member takes it
/// before touching them.
/// </summary>
public static class Engine_ClassicConstants {
	public const int Registers = 256;
	/// <summary>
	/// Each register is four floats, one RGBA float texel, so a row is 1024 floats or 4096 bytes.
	/// </summary>
	public const int Floats = Registers * 4;

	/// <summary>Rows per constant texture — one per in-flight mesh row, plus row 0 as the default.</summary>
	public const int Rows = 512;

	/// <summary>
	/// The texture height grows in steps of this many rows.
	/// </summary>
	private const int RowStep = 32;

	private static readonly StringName PixelGlobal = "xr_ps_constants";
	private static readonly StringName VertexGlobal = "xr_vs_constants";
	private static readonly object Gate = new();
	private static readonly StageState _pixel = new(true);
	private static readonly StageState _vertex = new(false);
	private static readonly Stack<int> _freeRows = [];
	private static readonly HashSet<int> _liveRows = [];
	private static int _highRow;
	private static int _views = 1;
	private static bool _registered;
	private static readonly StageState[] Stages = [_pixel, _vertex];

	/// <summary>One shader stage's constants: the driver's register file and every row.</summary>
	private sealed class StageState(bool pixel) {
		public readonly bool Pixel = pixel;
		/// <summary>
		/// Holds Rows rows back to back: row 0 is the frame constants, and row n starts at n *
		/// Floats.
		/// </summary>
		public readonly float[] Values = new float[Floats * Rows];
		// Right-eye views pack beside the left in each row, widening the texture.
		public float[] Second;
		public readonly bool[] ViewRegisters = new bool[Registers];
		public Engine_ClassicRegisters.Map MapFor;
		public int Width = Registers;
		public int Height;
		public ImageTexture Texture;
		public byte[] Bytes = [];
		public bool Dirty = true;
		public int BlockStart;
		public int BlockEnd;
	}

	/// <summary>
	/// Rebuilds the per-view flags and the light block range only when the map object changes. The
	/// caller holds Gate.
	/// </summary>
	private static void TakeMap(StageState state, Engine_ClassicRegisters.Map map) {
		if (ReferenceEquals(state.MapFor, map)) return;
		Array.Clear(state.ViewRegisters);
		foreach (var r in state.Pixel ? map.Ps.ViewRegisters : map.Vs.ViewRegisters)
			state.ViewRegisters[r] = true;
		state.BlockStart = state.Pixel ? map.Ps.LightPositions : map.Vs.LightPositions;
		state.BlockEnd = state.Pixel ? map.Ps.LightBlockEnd : map.Vs.LightBlockEnd;
		state.MapFor = map;
	}

	private static StageState Stage(bool pixel) {
		var state = pixel ? _pixel : _vertex;
		var map = Engine_ClassicRegisters.Active;
		// Read unlocked for free: once one driver is installed its map never changes.
		if (!ReferenceEquals(state.MapFor, map)) {
			lock (Gate) TakeMap(state, map);
		}
		return state;
	}

	/// <summary>Whether some stage of the current map computes this register per view.</summary>
	public static bool IsViewRegister(bool pixel, int register) =>
		register >= 0 && register < Registers && Stage(pixel).ViewRegisters[register];

	/// <summary>1 when only the shared copy is packed; 2 when each row carries per-view values too.</summary>
	public static int Views { get { lock (Gate) return _views; } }

	/// <summary>Sets the pack width — one block per eye — repacking every stage that has data.</summary>
	public static void SetViews(int views) {
		// Values outside 1..2 are clamped rather than rejected.
		views = Math.Clamp(views, 1, 2);
		lock (Gate) {
			if (views == _views) return;
			_views = views;
			foreach (var state in Stages) {
				if (views == 2) {
					// Catch up previous frames' block and rows.
					state.Second ??= new float[Floats * Rows];
					// Copying every row makes the right eye start equal to the left, so rows
					// already taken stay consistent.
					Array.Copy(state.Values, state.Second, state.Values.Length);
				}
				state.Dirty = true;
			}
		}
	}

	public static void SetFrame(bool pixel, int register, ReadOnlySpan<float> values) {
		var state = Stage(pixel);
		// The whole span must fit in the register file: register 254 with 12 floats needs 1028 >
		// 1024 and is dropped.
		if (register < 0 || values.Length == 0 || register * 4 + values.Length > Floats) return;
		lock (Gate) {
			WriteFrame(state, state.Values, register, values, false);
			// Per-view registers are skipped in the right-eye copy, so values set for that eye
			// through SetFrameView survive a shared write.
			if (_views == 2 && state.Second != null) WriteFrame(state, state.Second, register, values, true);
		}
	}

	public static void SetFrameView(int view, bool pixel, int register, ReadOnlySpan<float> values) {
		var state = Stage(pixel);
		if (register < 0 || values.Length == 0 || register * 4 + values.Length > Floats) return;
		lock (Gate) {
			if (view == 0) WriteFrame(state, state.Values, register, values, false);
			else if (_views == 2 && state.Second != null) WriteFrame(state, state.Second, register, values, false);
		}
	}

	/// <summary>Writes a block into the frame constants; per-view registers only the right eye's copy.</summary>
	private static void WriteFrame(StageState state, float[] block, int register, ReadOnlySpan<float> values,
		bool skipViewRegisters) {
		var first = register;
		// Rounds partial registers up: 5 floats from register 10 cover registers 10 and 11, the
		// last slice holding one float.
		var end = register + (values.Length + 3) / 4;
		bool anyWrote;
		if (!skipViewRegisters) {
			if (!Write(state, block, 0, register, values)) return;
		} else {
			anyWrote = false;
			for (var r = first; r < end; r++) {
				if (state.ViewRegisters[r]) continue;
				anyWrote |= Write(state, block, 0, r,
					values.Slice((r - register) * 4, Math.Min(4, values.Length - (r - register) * 4)));
			}
			// Nothing changed in row 0, so live rows are left as they are.
			if (!anyWrote) return;
		}
		// Frame writes are copied into every held row, so those rows track the frame outside their
		// own block.
		foreach (var liveRow in _liveRows) {
			for (var r = first; r < end; r++) {
				// A row's own block is left to the render call that holds it.
				if (r >= state.BlockStart && r < state.BlockEnd) continue;
				if (skipViewRegisters && state.ViewRegisters[r]) continue;
				Write(state, block, liveRow, r,
					values.Slice((r - register) * 4, Math.Min(4, values.Length - (r - register) * 4)));
			}
		}
	}

	public static void CopyFrame(bool pixel, float[] into) => CopyFrameView(0, pixel, into);
	public static void CopyFrameView(int view, bool pixel, float[] into) {
		var state = Stage(pixel);
		// Falls back to the left copy when stereo is off or no right copy exists.
		lock (Gate) Array.Copy(view != 0 && _views == 2 && state.Second != null ? state.Second : state.Values, 0, into, 0,
			Math.Min(Floats, into.Length));
	}

	public static void CopyRow(bool pixel, int row, float[] into) {
		var state = Stage(pixel);
		// An out-of-range row reads row 0, the frame constants.
		if (row < 0 || row >= Rows) row = 0;
		lock (Gate) Array.Copy(state.Values, row * Floats, into, 0, Math.Min(Floats, into.Length));
	}

	public static void CopyRowView(int view, bool pixel, int row, float[] into) {
		var state = Stage(pixel);
		if (row < 0 || row >= Rows) row = 0;
		lock (Gate)
			Array.Copy(view != 0 && _views == 2 && state.Second != null ? state.Second : state.Values, row * Floats, into, 0,
				Math.Min(Floats, into.Length));
	}

	/// <summary>Frame constants as the shader stage stores them — for tests and processors.</summary>
	public static float[] ReadFrame(bool pixel, int register, int count) {
		var into = new float[Math.Max(count, 0) * 4];
		ReadFrameView(0, pixel, register, into);
		return into;
	}

	public static void ReadFrameView(int view, bool pixel, int register, Span<float> into) {
		var state = Stage(pixel);
		var count = into.Length / 4;
		// An out-of-range request yields zeros rather than a partial copy.
		if (register < 0 || register + count > Registers) {
			into.Clear();
			return;
		}
		lock (Gate)
			new ReadOnlySpan<float>(view != 0 && _views == 2 && state.Second != null ? state.Second : state.Values,
				register * 4, count * 4).CopyTo(into);
	}

	/// <summary>Rows currently held by render calls, for diagnostics.</summary>
	public static int LiveRows { get { lock (Gate) return _liveRows.Count; } }

	/// <summary>
	/// Takes a constant row for one render call, seeded with the frame's values.
	/// 0 when all are taken; the caller then renders with the frame values alone.
	/// </summary>
	public static int AcquireRow() {
		lock (Gate) {
			if (_freeRows.Count == 0) {
				// Row 0 is reserved, so at most Rows - 1 rows are live.
				if (_liveRows.Count + 1 >= Rows) return 0;
				// Pushing in descending order pops row 1 first, which keeps _highRow, and so the
				// texture height, low.
				for (var r = Rows - 1; r >= 1; r--) _freeRows.Push(r);
			}
			var row = _freeRows.Pop();
			_liveRows.Add(row);
			_highRow = Math.Max(_highRow, row);
			foreach (var state in Stages) {
				// Seeds the row with the current frame values of each eye.
				Array.Copy(state.Values, 0, state.Values, row * Floats, Floats);
				if (state.Second != null) Array.Copy(state.Second, 0, state.Second, row * Floats, Floats);
				state.Dirty = true;
			}
			return row;
		}
	}

	public static void ReleaseRow(int row) {
		// Row 0 is never taken: it is the default the draw paths read.
		if (row <= 0 || row >= Rows) return;
		lock (Gate) {
			// Only live rows go back on the stack, so releasing a row twice does not put it in the
			// pool twice.
			if (_liveRows.Remove(row)) _freeRows.Push(row);
		}
	}

	/// <summary>Writes a block into one row — only that render call's shaders read it.</summary>
	public static void SetRowBlock(bool pixel, int row, int register, ReadOnlySpan<float> values) {
		// Row 0 belongs to the frame, so per-row writes never reach it.
		if (row <= 0 || row >= Rows) return;
		var state = Stage(pixel);
		lock (Gate) {
			Write(state, state.Values, row, register, values);
			if (_views == 2 && state.Second != null) Write(state, state.Second, row, register, values);
		}
	}

	public static void SetRowBlockView(int view, bool pixel, int row, int register, ReadOnlySpan<float> values) {
		if (row <= 0 || row >= Rows) return;
		var state = Stage(pixel);
		lock (Gate) {
			if (view == 0) Write(state, state.Values, row, register, values);
			else if (_views == 2 && state.Second != null) Write(state, state.Second, row, register, values);
		}
	}

	public static void EnsureRegistered() {
		lock (Gate) {
			if (_registered) return;
			_registered = true;
			// Starts each stage at RowStep rows and the current view width.
			foreach (var state in Stages) Resize(state, RowStep);
		}
		var pixel = _pixel.Texture;
		var vertex = _vertex.Texture;
		var hasPixel = false;
		var hasVertex = false;
		// Adds only the globals not already listed, then points both at the current textures.
		foreach (var param in Engine_ServerSyncs.GlobalParameters()) {
			hasPixel |= param == PixelGlobal;
			hasVertex |= param == VertexGlobal;
		}
		if (!hasPixel) RenderingServer.GlobalShaderParameterAdd(PixelGlobal, RenderingServer.GlobalShaderParameterType.Sampler2D, pixel);
		if (!hasVertex) RenderingServer.GlobalShaderParameterAdd(VertexGlobal, RenderingServer.GlobalShaderParameterType.Sampler2D, vertex);
		RenderingServer.GlobalShaderParameterSet(PixelGlobal, pixel);
		RenderingServer.GlobalShaderParameterSet(VertexGlobal, vertex);
		Publish();
	}

	public static void Publish() {
		lock (Gate) {
			// Groups of RowStep rows, so the height value barely changes.
			var height = Math.Min(Rows, (_highRow / RowStep + 1) * RowStep);
			var width = Registers * _views;
			for (var i = 0; i < 2; i++) {
				var state = i == 0 ? _pixel : _vertex;
				var global = i == 0 ? PixelGlobal : VertexGlobal;
				if (state.Texture == null) continue;
				if (height > state.Height || width != state.Width) {
					// Resize makes a new texture, so the global is pointed at it again.
					Resize(state, Math.Max(height, state.Height));
					RenderingServer.GlobalShaderParameterSet(global, state.Texture);
					state.Dirty = true;
				}
				if (!state.Dirty) continue;
				Pack(state);
				Engine_TextureUpload.UpdateFromData(state.Texture, state.Width, state.Height, false, Image.Format.Rgbaf, state.Bytes);
				state.Dirty = false;
			}
		}
	}

	private static void Resize(StageState state, int height) {
		state.Height = height;
		state.Width = Registers * _views;
		// Each texel is four 4-byte floats: 256 texels by 32 rows is 131072 bytes.
		state.Bytes = new byte[state.Width * 16 * height];
		Pack(state);
		var image = Image.CreateFromData(state.Width, height, false, Image.Format.Rgbaf, state.Bytes);
		state.Texture = Engine_TextureUpload.CreateTexture(image, false);
	}

	// One block per eye: each texture row holds the left eye's registers, then the right eye's.
	private static void Pack(StageState state) {
		if (state.Width == Registers || state.Second == null) {
			// Copies only as many rows as the texture holds.
			Buffer.BlockCopy(state.Values, 0, state.Bytes, 0, Math.Min(state.Bytes.Length, state.Values.Length * 4));
			return;
		}
		var right = state.Second;
		for (var row = 0; row < state.Height; row++) {
			// Each texture row is Registers * 2 texels, with the left eye at its start and the
			// right eye after it.
			Buffer.BlockCopy(state.Values, row * Registers * 16, state.Bytes, row * Registers * 2 * 16, Registers * 16);
			Buffer.BlockCopy(right, row * Registers * 16, state.Bytes, (row * 2 + 1) * Registers * 16, Registers * 16);
		}
	}

	private static bool Write(StageState state, float[] block, int row, int register, ReadOnlySpan<float> values) {
		if (register < 0) return false;
		var offset = row * Floats + register * 4;
		// The write is clamped to its row: register 255 with 8 floats writes only 4, and register
		// 256 or more writes nothing.
		var length = Math.Min(values.Length, (row + 1) * Floats - offset);
		if (length <= 0) return false;
		// An unchanged value keeps the stage clean, so an unchanged frame uploads nothing.
		var target = block.AsSpan(offset, length);
		if (values[..length].SequenceEqual(target)) return false;
		values[..length].CopyTo(target);
		state.Dirty = true;
		return true;
	}
}
