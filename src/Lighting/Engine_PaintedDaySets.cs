using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Level;

namespace Peldelix.Lighting;

/// <summary>
/// Painted day-set grids: turns the hero's cell into the day set it calls for
/// and crossfades the sets in and out over a blend window.
/// </summary>
public sealed class Engine_PaintedDaySets
{
	// 0xFFFFFFFF names the base layer.
	public const uint None = 0xFFFFFFFFu;
	public const float DefaultBlendSeconds = 5f;

	private readonly List<Grid> _grids = new List<Grid>();
	private readonly List<Layer> _layers = new List<Layer>();

	public IReadOnlyList<Layer> Layers => _layers;
	public bool Any => _layers.Count > 0;
	public int GridCount => _grids.Count;
	public int PaintedCells { get; private set; }
	// Cells per sector hash.
	public IReadOnlyDictionary<uint, int> CellCounts => _cellCounts;
	private readonly Dictionary<uint, int> _cellCounts = new Dictionary<uint, int>();

	public float MaxWeight
	{
		get
		{
			float m = 0f;
			foreach (var l in _layers) {
				m = MathF.Max(m, l.Weight);
			}

			return m;
		}
	}

	public float BlendInSeconds = DefaultBlendSeconds;
	public float BlendOutSeconds = DefaultBlendSeconds;

	public sealed class Layer
	{
		public uint Hash;

		public float Weight;

		public bool Active;

		// Per-layer timing; null leaves the tick-wide BlendInSeconds/BlendOutSeconds standing.
		public float? BlendInSeconds;

		public float? BlendOutSeconds;
	}

	/// <summary>
	/// The number of grids a title's files hold: two for Fable 3, one otherwise.
	/// </summary>
	public static int GridsFor (Engine_Title title)
		=> title == Engine_Title.Fable3 ? 2 : 1;

	/// <summary>
	/// Parses one grid file: 32-byte big-endian header (origin as f32 bits,
	/// span, dimensions and cell size) followed by Width*Height u32 cells per
	/// grid. A header with zero dimensions yields an empty grid.
	/// </summary>
	public static bool TryParse (byte[] bytes, out Grid grid, out string error)
		=> TryParse(bytes, Engine_Title.Active, out grid, out error);

	public static bool TryParse (byte[] bytes, Engine_Title title, out Grid grid, out string error)
	{
		grid = new Grid();
		error = string.Empty;
		if (bytes.Length < 32 ) {
			error = $"{bytes.Length} bytes is shorter than the 32-byte header";
			return false;
		}

		// Header words are big-endian; bytes 8 to 11 are not read.
		var originX = BitConverter.Int32BitsToSingle((int)ReadU32(bytes, 0));
		var originZ = BitConverter.Int32BitsToSingle((int)ReadU32(bytes, 4));
		var spanX = (int)ReadU32(bytes, 12);
		var spanZ = (int)ReadU32(bytes, 16);
		var extractW = (int)ReadU32(bytes, 20);
		var extractH = (int)ReadU32(bytes, 24);
		var cell = BitConverter.Int32BitsToSingle((int)ReadU32(bytes, 28));
		var grids = GridsFor(title);
		if (!float.IsFinite(originX) || !float.IsFinite(originZ) ||
		    spanX < 0 || spanZ < 0 ) {
			error = $"implausible origin ({originX}, {originZ}) or span {spanX}x{spanZ}";
			return false;
		}

		// This is tested before the cell size, so a zero-dimension grid is accepted with any cell
		// value. It has no cells, yet its area still stops Sample's search and yields the base
		// layer.
		if (extractW == 0 || extractH == 0 ) {
			grid = new Grid { OriginX = originX, OriginZ = originZ, SpanX = spanX, SpanZ = spanZ };
			return true;
		}

		// Multiplying in long keeps 4096 x 4096 x two grids from overflowing before the length
		// check.
		var cellCount = extractW * (long)extractH;
		uint[] ReadGrid (int index) {
			var cells = new uint[cellCount];
			var at = 32 + (int)(4 * index * cellCount);
			for (var i = 0; i < cells.Length; i++) {
				cells[i] = ReadU32(bytes, at + (4 * i));
			}

			return cells;
		}

		// Example: a 2x3 grid in a two-grid file needs 32 + 4*2*6 = 80 bytes.
		var expected = 32 + (4 * grids * cellCount);
		// Negative dimensions get past the zero test above and are rejected here, before any cell
		// is read.
		if (extractW is < 0 or > 4096 ||
		    extractH is < 0 or > 4096 ||
		    !(cell > 0f) ||
		    bytes.Length < expected ) {
			error = $"grid {extractW}x{extractH} x{grids} cell {cell} needs {expected} bytes, file has {bytes.Length}";
			return false;
		}

		grid = new Grid
		{
			OriginX = originX,
			OriginZ = originZ,
			SpanX = spanX,
			SpanZ = spanZ,
			Cell = cell,
			Width = extractW,
			Height = extractH,
			Cells = ReadGrid(grids - 1),
			LeadCells = grids > 1
				? ReadGrid(0)
				: Array.Empty<uint>(),
		};
		return true;
	}

	public void Add (Grid grid)
	{
		_grids.Add(grid);
		foreach (var c in grid.Cells) {
			if (c != None && c != 0u ) {
				PaintedCells++;
				_cellCounts[c] = _cellCounts.TryGetValue(c, out var n) ? n + 1 : 1;
			}
		}
	}

	/// <summary>
	/// Seeds the dominant painted set at full weight when no layer exists yet
	/// and that set holds at least half the painted cells.
	/// </summary>
	public void SeedDominantLayer ()
	{
		if (_layers.Count > 0 || PaintedCells <= 0 ) {
			return;
		}

		uint bestHash = None;
		var best = 0;
		foreach (var kv in _cellCounts) {
			if (kv.Value > best ) {
				(bestHash, best) = (kv.Key, kv.Value);
			}
		}

		// Ties keep whichever hash the dictionary yields first. Example: with 10 painted cells, 5
		// of one hash seeds it and 4 does not.
		if (bestHash != None && best * 2 >= PaintedCells ) {
			_layers.Add(new Layer { Hash = bestHash, Weight = 1f, Active = true });
		}
	}

	/// <summary>
	/// The day set the hero's cell calls for, None for the base layer.
	/// The first grid whose area holds the cell decides.
	/// </summary>
	public uint Sample (Vector3 hero)
	{
		foreach (var g in _grids) {
			var s = g.Sample(hero.X, hero.Z);
			// A grid that holds the point but yields None ends the search, so later grids cannot
			// override it.
			if (s != None ) {
				return s;
			}

			if (g.Contains(hero.X, hero.Z)) {
				return None;
			}
		}

		return None;
	}

	/// <summary>
	/// True once the guest's theme stack has stated the layers.
	/// </summary>
	public bool GuestStated { get; private set; }

	private readonly List<HostBridge.GuestThemeLayer> _guestRows = new List<HostBridge.GuestThemeLayer>();
	private readonly HashSet<uint> _guestRowsSeen = new HashSet<uint>();
	private readonly HashSet<uint> _rowIds = new HashSet<uint>();
	private readonly HashSet<uint> _lastRowIds = new HashSet<uint>();
	private bool _feedLogged;
	private bool _feedAnswered;

	private bool TryTakeGuestLayers (out float moved)
	{
		moved = 0f;
		// False hands Tick the painted-grid path. True while out of game makes Tick return 0 and
		// freezes the layers.
		if (Engine_Title.Active != Engine_Title.Fable3 || Engine.IsEditorHint()) {
			return false;
		}

		if (!HostBridge.IsInGame) {
			return true;
		}

		HostBridge.ThemeStack(_guestRows);
		// Logs once, and once more when the first non-empty feed arrives.
		if (!_feedLogged || (!_feedAnswered && _guestRows.Count > 0 )) {
			_feedLogged = true;
			_feedAnswered |= _guestRows.Count > 0;
			var rows = new List<string>();
			foreach (var g in _guestRows) {
				rows.Add($"0x{g.RecordHash:X8}={g.Weight:0.00}/{g.Target:0.00}" +
				         (Engine_EnvThemeFile.IsLevelStackTheme(g.RecordHash) ? "(base)" : string.Empty));
			}

			GD.Print($"[painted] fable3 theme feed: {_guestRows.Count} row(s) [{string.Join(" ", rows)}]");
		}

		// Adopted rows mirror the guest's weight, never its target.
		if (_guestRows.Count == 0) {
			return true;
		}

		_rowIds.Clear();
		foreach (var r in _guestRows) {
			// Zero hashes, level-stack themes and non-finite or non-positive weights never become
			// layers.
			if (r.RecordHash != 0u && !Engine_EnvThemeFile.IsLevelStackTheme(r.RecordHash) && float.IsFinite(r.Weight) && r.Weight > 0f) {
				_rowIds.Add(r.RecordHash);
			}
		}

		// When the guest names the same sets as the held layers, or the same
		// rows as last frame, its rows stand and everything else is removed.
		var sameSay = _rowIds.Count == _layers.Count;
		if (sameSay) {
			foreach (var l in _layers) {
				sameSay &= _rowIds.Contains(l.Hash);
			}
		}

		var sameRows = _rowIds.SetEquals(_lastRowIds);
		_lastRowIds.Clear();
		_lastRowIds.UnionWith(_rowIds);
		// A changed row set is adopted only when it repeats on the next frame or matches the held
		// layers. Until then held layers stay active and only their weights follow. The first
		// statement always adopts.
		var frame = GuestStated
			? sameSay || sameRows
			: true;
		if (!GuestStated) {
			GuestStated = true;
			moved += 1f;
		}

		foreach (var l in _layers) {
			l.Active = !frame;
		}

		var adopted = false;
		foreach (var r in _guestRows) {
			if (!_rowIds.Contains(r.RecordHash)) {
				continue;
			}

			if (!frame) {
				foreach (var l in _layers) {
					if (l.Hash == r.RecordHash) {
						l.Weight = MathF.Min(r.Weight, 1f);
					}
				}

				continue;
			}

			Layer layer = null;
			foreach (var l in _layers) {
				// Only unclaimed layers match, so a hash repeated among the rows gets a second
				// layer.
				if (l.Hash == r.RecordHash && !l.Active) {
					layer = l;
					break;
				}
			}

			if (layer == null) {
				layer = new Layer { Hash = r.RecordHash };
				_layers.Add(layer);
				moved += 1f;
				// Logs only the first time a hash is ever adopted.
				adopted |= _guestRowsSeen.Add(r.RecordHash);
			}

			layer.Active = true;
			// Adopted rows jump to the guest's weight with no blend, capped at 1.
			var target = MathF.Min(r.Weight, 1f);
			moved += MathF.Abs(target - layer.Weight);
			layer.Weight = target;
		}

		// Backwards so RemoveAt does not skip layers.
		for (var i = _layers.Count - 1; i >= 0; i--) {
			if (!_layers[i].Active ) {
				moved += 1f;
				_layers.RemoveAt(i);
			}
		}

		if (adopted) {
			GD.Print("[painted] the guest states its layers: " + Describe());
		}

		return true;
	}

	/// <summary>
	/// One frame's crossfade: each layer's weight moves toward 1 while active
	/// and toward 0 otherwise, at deltaSeconds over its blend seconds. Returns
	/// the total change of the frame.
	/// </summary>
	public float Tick (Vector3? hero, float deltaSeconds)
	{
		if (TryTakeGuestLayers(out var movedFromGuest)) {
			return movedFromGuest;
		}

		var moved = 0f;
		// Only the sampled set is reactivated; every other layer, or all of them when hero is
		// null, fades out.
		foreach (var l in _layers) {
			l.Active = false;
		}

		if (hero is {} heroS) {
			var id = Sample(heroS);
			if (id != None ) {
				Layer layer = null;
				foreach (var l in _layers) {
					if (l.Hash == id) {
						layer = l;
						break;
					}
				}

				if (layer == null) {
					layer = new Layer { Hash = id };
					_layers.Add(layer);
					moved += 1f;
					GD.Print($"[painted] entering day set 0x{id:X8} at ({heroS.X:0.0}, {heroS.Z:0.0})");
				}

				layer.Active = true;
			}
		}

		for (var i = _layers.Count - 1; i >= 0; i--) {
			var l = _layers[i];
			// The floor keeps zero or negative blend times from dividing by zero. Example: 5 s at
			// delta 1/60 moves 0.0033 per frame.
			var inRate = deltaSeconds / MathF.Max(l.BlendInSeconds ?? BlendInSeconds, 0.001f);
			var outRate = deltaSeconds / MathF.Max(l.BlendOutSeconds ?? BlendOutSeconds, 0.001f);
			var was = l.Weight;
			l.Weight = l.Active
				? MathF.Min(l.Weight + inRate, 1f)
				: MathF.Max(l.Weight - outRate, 0f);
			moved += MathF.Abs(l.Weight - was);
			if (!l.Active && l.Weight <= 0f ) {
				GD.Print($"[painted] day set 0x{l.Hash:X8} faded out");
				_layers.RemoveAt(i);
				// Each add or removal counts 1 in the returned total, so any layer change reads as
				// movement.
				moved += 1f;
			}
		}

		return moved;
	}

	public string Describe ()
	{
		var weights = new List<string>();
		foreach (var l in _layers) {
			weights.Add($"0x{l.Hash:X8}={l.Weight:0.00}{(l.Active ? "*" : string.Empty)}");
		}

		return GuestStated
			? "guest-stated layers=[" + string.Join(" ", weights) + "]"
			: $"grids={_grids.Count} painted={PaintedCells} layers=[{string.Join(" ", weights)}] " +
			  $"blend in/out={BlendInSeconds:0.#}/{BlendOutSeconds:0.#}s";
	}

	private static uint ReadU32 (byte[] d, int at)
		=> ((uint)d[at] << 24) | ((uint)d[at + 1] << 16) | ((uint)d[at + 2] << 8) | d[at + 3];

	public sealed class Grid
	{
		public float OriginX;
		public float OriginZ;
		public int SpanX;
		public int SpanZ;

		// Rows run along Z from the lower coordinate up.
		public int Width;
		public int Height;
		public float Cell = 4f;
		public uint[] Cells = Array.Empty<uint>();

		// The first grid of a two-grid file; empty otherwise.
		public uint[] LeadCells = Array.Empty<uint>();

		public float MaxX => OriginX + SpanX;
		public float MaxZ => OriginZ + SpanZ;

		/// <summary>
		/// Coordinates and origin truncate toward zero before comparing, so x -0.5 counts as 0 and
		/// an origin of -10.7 as -10.
		/// </summary>
		public bool Contains (float x, float z)
			=> (int)x >= (int)OriginX && (int)x < (int)OriginX + SpanX &&
			   (int)z >= (int)OriginZ && (int)z < (int)OriginZ + SpanZ;

		/// <summary>
		/// Cell under (x, z), None outside the area or over the base layer.
		/// Coordinates truncate toward zero.
		/// </summary>
		public uint Sample (float x, float z)
		{
			if (!Contains(x, z)) {
				return None;
			}

			var ox = (int)OriginX;
			var oz = (int)OriginZ;
			// Row comes from z and column from x. Example: origin (100, 200), cell 4, point
			// (109.7, 205) gives column 2, row 1, index Width + 2.
			var at = ((int)(((int)z - oz) / Cell) * Width) + (int)(((int)x - ox) / Cell);
			if (at < 0 || at >= Cells.Length) {
				return None;
			}

			var c = Cells[at];
			return c != 0u
				? c
				: None;
		}
	}
}
