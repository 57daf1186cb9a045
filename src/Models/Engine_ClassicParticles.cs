/*
 * Drains the host's particle emitter records and trail records into two float buffers, and keeps
 * one MeshInstance3D child per emitter address and per trail address. Pump runs at most once per
 * process frame. When the guest frame has stepped, it rereads both drains and compares each record
 * with its retained snapshot, rebuilding or rewriting meshes only when the data differs; it
 * composes materials keyed by texture signature and shape, sends shader constants, and frees
 * anything not stamped. Otherwise it only refreshes the inverse view-projection and advances the
 * world transforms that are still interpolating or bone attached. When the classic material path
 * is inactive, everything is freed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Fx;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Textures;

namespace Peldelix.Models;

/// <summary>FACE_ME particle emitters and trails drawn from the host's own drains.</summary>
/// <remarks>
/// Each live emitter becomes one particle mesh transformed by its guest matrix. Each particle is four
/// vertices and six indices; the record's data travels in CUSTOM0/CUSTOM1 and the keyframe tables,
/// texture timing and world matrix are sent as shader parameters.
/// </remarks>
[Tool]
public partial class Engine_ClassicParticles : Node
{
	/// <summary>
	/// Set in _Ready and cleared in _ExitTree only if it still points at this node, so a newer
	/// instance is not unset by an older one leaving.
	/// </summary>
	public static Engine_ClassicParticles Instance { get; private set; }

	/// <summary>
	/// Live emitters, keyed by the raw bits of the first float of each record; a record's group
	/// persists across drains as long as the address keeps appearing.
	/// </summary>
	private readonly Dictionary<uint, Group> _groups = new();
	/// <summary>
	/// Addresses whose drawn world still needs updating between guest steps, either because a
	/// timeline is interpolating or because the emitter is bone attached; AdvanceMovingGroups walks
	/// this set.
	/// </summary>
	private readonly HashSet<uint> _movingGroups = new();
	/// <summary>
	/// Scratch list so entries leave _movingGroups only after its enumeration ends.
	/// </summary>
	private readonly List<uint> _settledGroups = new();
	/// <summary>
	/// Scratch list of retired addresses, removed from _groups after the enumeration that found
	/// them.
	/// </summary>
	private readonly List<uint> _gone = new();
	/// <summary>
	/// Resolved textures keyed "p:" plus name or "h:" plus hex hash; null results are stored too,
	/// so a missing texture is looked up and logged once.
	/// </summary>
	private readonly Dictionary<string, Texture2D> _textures = new();

	/// <summary>
	/// Particle drain, 1,048,576 floats; GetClassicParticles returns how many of them it filled,
	/// and parsing never reads past that count.
	/// </summary>
	private readonly float[] _buffer = new float[1048576];

	// Keyframe tables, twenty keys per layer.
	private readonly Vector4[] _colours = new Vector4[20];
	private readonly Vector4[] _scales = new Vector4[20];
	private readonly Vector4[] _globalScales = new Vector4[20];
	/// <summary>
	/// Three Vector4 rows of the world matrix, each gathering element k of the four 4-float groups,
	/// sent as vs_g_MatWorld.
	/// </summary>
	private readonly Vector4[] _world = new Vector4[3];

	/// <summary>
	/// One UV scale per texture slot; four slots match the 0..4 clamp on the texture count.
	/// </summary>
	private readonly Vector4[] _uvScales = new Vector4[4];
	private readonly Vector4[] _inverseViewProjection = new Vector4[4];
	/// <summary>
	/// Versioned holder for the inverse view-projection; groups and trails store the Version they
	/// last received in InverseVpSent, so each material gets a new value once.
	/// </summary>
	private readonly Engine_ArrayParam _inverseVp = new();
	/// <summary>
	/// Reused 13-slot surface array for Rebuild, sized in _Ready; 13 is the count of Godot mesh
	/// array types.
	/// </summary>
	private readonly Godot.Collections.Array _arrays = new();

	// Several views can pump in one host frame; only the first does the work.
	private ulong _lastHostFrame = ulong.MaxValue;

	// --- trails ---

	private readonly float[] _trailBuffer = new float[524288];
	/// <summary>
	/// Trail state mirrors the emitter state above, with its own drain, moving set and scratch
	/// lists, so the two never share indices.
	/// </summary>
	private readonly Dictionary<uint, Trail> _trails = new();
	private readonly HashSet<uint> _movingTrails = new();
	private readonly List<uint> _settledTrails = new();
	private readonly List<uint> _trailsGone = new();
	private readonly Vector4[] _trailColours = new Vector4[20];
	private readonly Vector4[] _trailSelfIllum = new Vector4[20];
	private readonly Vector4[] _trailWorld = new Vector4[3];
	private readonly Vector4[] _trailUvScales = new Vector4[4];

	/// <summary>
	/// Diagnostic snapshot of every group, read from the retained Snapshot, so it reflects the last
	/// drain in which that emitter changed. For example, a snapshot length of 364 reports (364 -
	/// 340) / 12 = 2 records. Resolving texture flags goes through the texture cache and may load
	/// textures.
	/// </summary>
	public List<Dictionary<string, object>> Describe()
	{
		var list = new List<Dictionary<string, object>>();
		foreach (var (address, group) in _groups)
		{
			// A node can be freed or detached, so layers, material, bounds and vertex readback are
			// only read while it is inside the tree.
			bool inTree = GodotObject.IsInstanceValid(group.Node) && group.Node.IsInsideTree();
			float[] s = group.Snapshot;
			list.Add(new Dictionary<string, object>
			{
				["address"] = $"{address:X8}",
				["visible"] = inTree && group.Node.IsVisibleInTree(),
				["displacement"] = group.Displacement,
				["blend"] = group.SnapshotLength > 41 ? new[] { s[39], s[40], s[41] } : null,
				["key"] = group.Key,
				["world"] = (float[])group.World.Clone(),
				["textures"] = TexturesResolved(group),
				["records"] = group.SnapshotLength > Header ? (group.SnapshotLength - Header) / Record : 0,
				["allocatedQuads"] = group.Allocated,
				["inPlace"] = group.InPlace,
				["layers"] = inTree ? group.Node.Layers : 0u,
				["material"] = inTree && group.Node.GetSurfaceOverrideMaterial(0) is ShaderMaterial sm && sm.Shader != null,
				["aabb"] = inTree ? group.Node.CustomAabb.ToString() : null,
				["firstRecord"] = group.SnapshotLength >= Header + Record ? new[] { s[340], s[341], s[342], s[344], s[345], s[346], s[347] } : null,
				// What the mesh actually holds for its first vertex.
				["drawn"] = inTree ? DrawnFirstVertex(group) : null
			});
		}
		return list;
	}

	/// <summary>The first vertex as the mesh holds it: position, the first attribute floats, and the
	/// vertex count.</summary>
	private static float[] DrawnFirstVertex(Group group)
	{
		// A group that has never been filled has no surface to read.
		if (group.Allocated == 0 || group.Mesh.GetSurfaceCount() == 0) return null;
		// Reads the surface back from the RenderingServer; positions take 12 bytes each, so the
		// vertex byte length divided by 12 is the vertex count reported last.
		var data = RenderingServer.MeshGetSurface(group.Mesh.GetRid(), 0);
		if (!data.TryGetValue("vertex_data", out var vertices) || !data.TryGetValue("attribute_data", out var attributes)) return null;
		var v = vertices.AsByteArray();
		var a = attributes.AsByteArray();
		// Too short for one position and four attribute floats.
		if (v.Length < 12 || a.Length < 16) return null;
		return new float[]
		{
			BitConverter.ToSingle(v, 0), BitConverter.ToSingle(v, 4), BitConverter.ToSingle(v, 8),
			BitConverter.ToSingle(a, 0), BitConverter.ToSingle(a, 4), BitConverter.ToSingle(a, 8),
			BitConverter.ToSingle(a, 12), v.Length / 12f
		};
	}

	/// <summary>
	/// The first field of the key is the texture count. A slot is checked only when its 20 floats
	/// fit in the snapshot; for example, slot 1 spans 274..293 and needs a length of at least 294.
	/// </summary>
	private bool[] TexturesResolved(Group group)
	{
		// An empty or unparsable key yields no slots.
		int declared = group.Key.Length > 0 && int.TryParse(group.Key.Split('|')[0], out int n) ? n : 0;
		var r = new bool[Math.Max(declared, 0)];
		for (int t = 0; t < r.Length && 254 + t * 20 + 20 <= group.SnapshotLength; t++)
			r[t] = Texture(group.Snapshot, 254 + t * 20) != null;
		return r;
	}

	/// <summary>
	/// Counts reports the group count, the particles drawn in the last stepped drain, and the
	/// displacement records skipped for lack of a displacement instance.
	/// </summary>
	public int TrailCount => _trails.Count;
	public (int Groups, int Particles, int Skipped) Counts => (_groups.Count, _particles, _skippedDisplacement);
	/// <summary>
	/// Incremented on each pump where the classic path is active; groups and trails are stamped
	/// with it in Seen, and anything not stamped in a stepped drain is retired.
	/// </summary>
	long _frames;
	int _particles, _skippedDisplacement;
	bool _reportedMissing;
	uint _lastUsed;
	bool _lastModern;
	const string VertexEntry = "FACE_ME_VERTEX_SHADER";
	const string Family = "PARTICLEMATERIAL";

	/// <summary>
	/// Render layer bit for ordinary emitters and trails; displacing ones move to a different bit.
	/// </summary>
	public const uint Layer = 0x200000u;

	/// <summary>
	/// Emitter record: 340 header floats, with the address at 0, the count at 2, bounds at 4-6 and
	/// 8-10, the owner at 7, fades at 12-17, the world at 21-36, textures at 37-38, blend at 39-41,
	/// depth fade at 42, displacement at 43, the alpha reference at 44, fixed axes at 45-49, keys
	/// at 50, ambient at 51-54, keyframes from 64 and texture slots from 254. These are followed by
	/// 12 floats per particle.
	/// </summary>
	const int Header = 340;
	const int Record = 12;
	const int QuadStep = 64;
	const float KeyframeLimit = 19f;

	/// <summary>The soft-particle projection off a depth copy, or none of it.</summary>
	internal static string HardDefines(bool soft) =>
		Peldelix.Fx.Engine_FxDepthReads.ShouldBeHard(
			Peldelix.Fx.Engine_FxDepthReads.Enabled,
			Peldelix.Fx.Engine_FxDepthReads.HardAll,
			soft) ? "#define FX_HARD\n" : string.Empty;

	const string DisplacementVertex = "FACE_ME_DISPLACEMENT_VERTEX_SHADER";
	const string DisplacementPixel = "PARTICLE_FACEME_DISPLACEMENT_PIXEL_SHADER";

	/// <summary>
	/// Displacement passes read the scene depth (the second-view copy when XR_SECOND_VIEW), discard
	/// fragments whose stored depth is greater than FRAGCOORD.z, and force alpha out to zero.
	/// </summary>
	const string DisplacementDefines = "global uniform sampler2D fable_scene_depth;\nglobal uniform sampler2D fable_scene_depth_second;\n#define XR_ALPHA_OUT(a) 0.0\n#define XR_BEFORE_OUTPUT(c) if ((XR_SECOND_VIEW ? textureLod(fable_scene_depth_second, SCREEN_UV, 0.0).r : textureLod(fable_scene_depth, SCREEN_UV, 0.0).r) > FRAGCOORD.z) { discard; }";

	public override void _Ready()
	{
		Instance = this;
		// Rebuild indexes this array by Mesh.ArrayType, so it must hold every slot before the
		// first fill.
		_arrays.Resize(13);
	}

	public override void _ExitTree()
	{
		if (Instance == this) Instance = null;
	}

	/// <summary>
	/// Entry point for each view. Work happens once per process frame, emitters are handled before
	/// trails, and Engine_ClassicDisplacement.Drawn is set by emitters before trails add to it.
	/// </summary>
	public void Pump(Camera3D camera)
	{
		ulong frame = Engine.GetProcessFrames();
		// A second view in the same process frame returns here, so constants set by the first view
		// stand.
		if (frame == _lastHostFrame) return;
		_lastHostFrame = frame;
		// Outside the classic renderer every emitter and trail is dropped.
		if (!Engine_ClassicMaterial.Active)
		{
			// Cleanup runs only when something exists, so repeated inactive frames cost nothing;
			// nodes are queued for freeing and their parameter holders disposed.
			if (_groups.Count != 0 || _trails.Count != 0 || DrawnOwners.Count != 0)
			{
				DrawnOwners.Clear();
				foreach (var stale in _groups.Values) { stale.Node.QueueFree(); stale.Release(); }
				_groups.Clear();
				_movingGroups.Clear();
				foreach (var stale in _trails.Values) { stale.Node.QueueFree(); stale.Colours.Dispose(); stale.SelfIllum.Dispose(); stale.World.Dispose(); stale.UvScales.Dispose(); }
				_trails.Clear();
				_movingTrails.Clear();
				_particles = 0;
				_skippedDisplacement = 0;
			}
			return;
		}
		_frames++;
		bool mClassic = false;
		// Without the vertex entry the drains are not read at all, so existing groups and trails
		// keep their last state until the entry appears.
		if (!Engine_ClassicShaders.HasEntry(VertexEntry))
		{
			if (!_reportedMissing) { _reportedMissing = true; GD.Print("[classic] no FACE_ME vertex shader in the bank; particles stay off"); }
			return;
		}
		// A reshape pass reparses both drains; it is chosen when the guest frame changed, on the
		// first counted pump, or when the mode flag differs from the previous pump.
		bool reshape = Engine_GuestFrame.Changed || _frames <= 1 || mClassic != _lastModern;
		_lastModern = mClassic;
		// Recomputed every pump, but it reports true only when the matrix differs from the last
		// stored version.
		bool ipvFresh = InverseViewProjection(camera);
		// The guest clock has not moved since the last pump: only the inverse view-projection and the
		// moving emitters need updating.
		if (!reshape)
		{
			// Only soft groups use the inverse view-projection, and each receives a version once,
			// on every material in its surface chain.
			if (ipvFresh)
				foreach (var group in _groups.Values)
					if (group.Soft && group.InverseVpSent != _inverseVp.Version)
					{
						group.InverseVpSent = _inverseVp.Version;
						if (mClassic) group.Material?.SetShaderParameter(PsInverseViewProjectionName, _inverseVp.Value);
						else { Chain(group); foreach (var m in _chain) m.SetShaderParameter(PsInverseViewProjectionName, _inverseVp.Value); }
					}
			// Between guest steps, trails also skip their drain and only advance, reorient toward
			// the camera and refresh the inverse view-projection.
			AdvanceMovingGroups();
			PumpTrails(camera, default, false, ipvFresh);
			return;
		}
		_particles = 0;
		_skippedDisplacement = 0;
		uint used = _lastUsed = HostBridge.GetClassicParticles(_buffer);
		DrawnOwners.Clear();
		// An empty drain yields zero records, so every group goes unstamped and is retired below;
		// records start at index 2.
		int records = used == 0 ? 0 : (int)_buffer[0];
		Viewport roomViewport = GetViewport();
		// The fallback size is used only when there is no viewport.
		Vector2 viewport = roomViewport == null ? new Vector2(1920, 1080) : roomViewport.GetVisibleRect().Size;
		int at = 2;
		int displacing = 0;
		// Parsing stops when a header or its records would pass the filled length; emitters beyond
		// that point are left unstamped and get retired this pass.
		for (int r = 0; r < records && at + Header <= used; r++)
		{
			int count = (int)_buffer[at + 2];
			if (at + Header + count * Record > used) break;
			uint address = BitConverter.SingleToUInt32Bits(_buffer[at]);
			bool displacement = _buffer[at + 43] != 0;
			// Displacement records are skipped entirely when no displacement instance exists, so
			// an existing group at that address goes unstamped and is retired.
			if (displacement && Engine_ClassicDisplacement.Instance == null) { _skippedDisplacement++; at += Header + count * Record; continue; }
			if (!_groups.TryGetValue(address, out var group)) { group = Create(address); _groups[address] = group; }
			// A mode flip rebuilds the material.
			if (group.Displacement != displacement)
			{
				group.Displacement = displacement;
				group.Key = string.Empty;
				group.Shape = -1;
				group.TextureSignature = 0;
				group.Node.Layers = displacement ? 0x4000000u : Layer;
			}
			group.Seen = _frames;
			// The host repeats an unchanged emitter byte-for-byte; then the mesh stays as it is.
			int snap = Header + count * Record;
			bool firstFrame = reshape;
			// Unchanged means the same length and an exact float-for-float match with the retained
			// snapshot; only then are the mesh copy, the upload and the material check skipped.
			bool unchanged = firstFrame && group.SnapshotLength == snap && Same(group.Snapshot, _buffer, at, snap);
			if (!unchanged)
			{
				// Snapshot storage grows to at least double its size. For example, 460 floats (10
				// records) start at 460; a later 472 grows to 920, and repeated small growth then
				// reuses that array.
				if (group.Snapshot.Length < snap) group.Snapshot = new float[Math.Max(snap, group.Snapshot.Length * 2)];
				Array.Copy(_buffer, at, group.Snapshot, 0, snap);
				group.SnapshotLength = snap;
				Fill(group, at, count);
			}
			// When no material can be composed the group stays stamped and alive, but it gets no
			// constants and its particles are not counted.
			if (!Compose(group, at, !unchanged)) { at += Header + count * Record; continue; }
			uint owner = BitConverter.SingleToUInt32Bits(_buffer[at + 7]);
			Constants(address, group, owner, at, viewport, !unchanged);
			_particles += count;
			if (reshape && mClassic && owner != 0 && count > 0 && !group.Displacement) DrawnOwners.Add(owner);
			// Displacing groups are counted here and published before PumpTrails, which then
			// increments Drawn for each displacing trail.
			if (group.Displacement) displacing++;
			at += Header + count * Record;
		}
		// An emitter the host retired since the last pump.
		if (reshape)
		{
			// Unstamped groups are freed and their parameter holders released, then removed after
			// the enumeration ends.
			_gone.Clear();
			foreach (var pair in _groups)
				if (pair.Value.Seen != _frames)
				{
					pair.Value.Node.QueueFree();
					pair.Value.Release();
					_gone.Add(pair.Key);
				}
			foreach (uint gone in _gone)
			{
				_groups.Remove(gone);
				_movingGroups.Remove(gone);
			}
		}
		Engine_ClassicDisplacement.Drawn = displacing;
		PumpTrails(camera, viewport, reshape, ipvFresh);
	}

	/// <summary>One ArrayMesh per emitter.</summary>
	Group Create(uint address)
	{
		// Each emitter gets its own ArrayMesh and node, named by address, with shadows off and
		// occlusion culling ignored, placed on the ordinary layer.
		var mesh = new ArrayMesh();
		var instance = new MeshInstance3D
		{
			Name = $"Particles_{address:X8}",
			Mesh = mesh,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			IgnoreOcclusionCulling = true
		};
		instance.Layers = Layer;
		AddChild(instance, false, Node.InternalMode.Disabled);
		return new Group { Node = instance, Mesh = mesh };
	}

	/// <summary>
	/// Expands each particle record into four identical vertices, uploads them in place or rebuilds
	/// the surface, and sets the bounds from the record header.
	/// </summary>
	void Fill(Group group, int at, int count)
	{
		// Capacity is reserved in steps of quads rather than grown one particle at a time.
		const int Step = 64;
		// Quads are rounded up to a multiple of 64, with 64 as the minimum: 0 gives 64, 65 gives
		// 128, 130 gives 192.
		int quads = Math.Max(Step, (count + Step - 1) / Step * Step);
		// Capacity never shrinks and grows to the larger of the need and double the old size; for
		// example, capacity 192 needing 256 grows to 384. Indices are written only on growth
		// because the pattern never changes.
		if (group.Capacity < quads)
		{
			group.Capacity = Math.Max(quads, group.Capacity * 2);
			group.Vertices = new Vector3[group.Capacity * 4];
			group.Custom0 = new float[group.Capacity * 16];
			group.Custom1 = new float[group.Capacity * 16];
			group.Indices = new int[group.Capacity * 6];
			for (int q = 0; q < group.Capacity; q++)
			{
				int v = q * 4;
				int i = q * 6;
				// Each quad is two triangles, (v, v+1, v+2) and (v, v+2, v+3).
				group.Indices[i] = v;
				group.Indices[i + 1] = v + 1;
				group.Indices[i + 2] = v + 2;
				group.Indices[i + 3] = v;
				group.Indices[i + 4] = v + 2;
				group.Indices[i + 5] = v + 3;
			}
		}
		int firstRecord = at + Header;
		for (int i = 0; i < count; i++)
		{
			int record = firstRecord + i * Record;
			// All four vertices of a particle get the same position and attributes; nothing
			// written here tells the corners apart.
			var pos = new Vector3(_buffer[record + 4], _buffer[record + 5], _buffer[record + 6]);
			// Record floats map as: position from 4-6, CUSTOM0 = (2, 3, 1, float 0 clamped to 19),
			// CUSTOM1 = 8-11. The clamp keeps the value within the 20-entry keyframe tables.
			float alphaKeys = Math.Min(_buffer[record], 19f);
			for (int v = 0; v < 4; v++)
			{
				int vertex = i * 4 + v;
				group.Vertices[vertex] = pos;
				int a = vertex * 4;
				group.Custom0[a] = _buffer[record + 2];
				group.Custom0[a + 1] = _buffer[record + 3];
				group.Custom0[a + 2] = _buffer[record + 1];
				group.Custom0[a + 3] = alphaKeys;
				group.Custom1[a] = _buffer[record + 8];
				group.Custom1[a + 1] = _buffer[record + 9];
				group.Custom1[a + 2] = _buffer[record + 10];
				group.Custom1[a + 3] = _buffer[record + 11];
			}
		}
		// Park only the retained slack [count quads, capacity quads).
		Array.Fill(group.Vertices, Parked, count * 4, (quads - count) * 4);
		Array.Clear(group.Custom0, count * 16, (quads - count) * 16);
		Array.Clear(group.Custom1, count * 16, (quads - count) * 16);
		// A region rewrite needs the same quad count and the layout that Rebuild confirmed; any
		// other case rebuilds the whole surface.
		if (group.Allocated == quads && group.InPlace)
		{
			Upload(group, quads);
			InPlaceUploads++;
		}
		else
		{
			Rebuild(group, quads);
			Rebuilds++;
		}
		// After a rebuild the node may have no override on surface 0, so the current material is
		// applied again.
		if (group.Material != null && group.Node.GetSurfaceOverrideMaterial(0) == null)
			group.Node.SetSurfaceOverrideMaterial(0, group.Material);
		// The emitter's guest bounds, converted and padded, are the backstop box.
		var wa = ToGuestBounds(_buffer[at + 4], _buffer[at + 5], _buffer[at + 6]);
		var wb = ToGuestBounds(_buffer[at + 8], _buffer[at + 9], _buffer[at + 10]);
		Vector3 min = wa.Min(wb) - new Vector3(4, 4, 4), max = wa.Max(wb) + new Vector3(4, 4, 4);
		var aabb = new Aabb(min, max - min);
		// StatedAabb is the base box that ApplyGroupWorld shifts by the drawn origin's offset from
		// StatedOrigin; the applied offset restarts at zero.
		group.StatedAabb = aabb;
		group.AppliedAabbDelta = Vector3.Zero;
		group.Mesh.CustomAabb = aabb;
		group.Node.CustomAabb = aabb;
	}

	/// <summary>Rebuilds the surface: positions, CUSTOM0/CUSTOM1 as RGBA floats, and indices. Notes whether
	/// the resulting layout allows later in-place uploads.</summary>
	void Rebuild(Group group, int quads)
	{
		// Stale entries from an earlier rebuild are cleared so only the four streams set below
		// reach the surface.
		for (int i = 0; i < 13; i++) _arrays[i] = default; // reused; the null elements are the unused streams
		using (Variant vertices = Variant.CreateFrom(group.Vertices.AsSpan(0, quads * 4)),
			custom0 = Variant.CreateFrom(group.Custom0.AsSpan(0, quads * 16)),
			custom1 = Variant.CreateFrom(group.Custom1.AsSpan(0, quads * 16)),
			triangles = Variant.CreateFrom(group.Indices.AsSpan(0, quads * 6)))
		{
			_arrays[(int)Mesh.ArrayType.Vertex] = vertices;
			_arrays[(int)Mesh.ArrayType.Custom0] = custom0;
			_arrays[(int)Mesh.ArrayType.Custom1] = custom1;
			_arrays[(int)Mesh.ArrayType.Index] = triangles;
		}
		// Both custom channels are RGBA float, which is why the custom arrays hold 16 floats per
		// quad (4 vertices by 4 floats).
		var format = (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift
			| (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift);
		group.Mesh.ClearSurfaces();
		Engine_ArrayMeshes.AddSurface(group.Mesh, Mesh.PrimitiveType.Triangles, _arrays, null, null, format);
		group.Allocated = quads;
		int vertexCount = quads * 4;
		var serverFormat = (RenderingServer.ArrayFormat)group.Mesh.SurfaceGetFormat(0);
		// In-place updates require the server layout that Upload writes: 12-byte positions, and a
		// 32-byte attribute stride with CUSTOM0 (array type 6) at offset 0 and CUSTOM1 (array type
		// 7) at 16.
		group.InPlace = RenderingServer.MeshSurfaceGetFormatVertexStride(serverFormat, vertexCount) == 12
			&& RenderingServer.MeshSurfaceGetFormatAttributeStride(serverFormat, vertexCount) == 32
			&& RenderingServer.MeshSurfaceGetFormatOffset(serverFormat, vertexCount, 6) == 0
			&& RenderingServer.MeshSurfaceGetFormatOffset(serverFormat, vertexCount, 7) == 16;
		// Staging bytes are sized to the exact vertex count and reallocated only when it changes.
		if (group.InPlace && group.VertexBytes.Length != vertexCount * 12)
		{
			group.VertexBytes = new byte[vertexCount * 12];
			group.AttributeBytes = new byte[vertexCount * 32];
		}
	}

	/// <summary>Rewrites the four vertices per particle in place, in the surface's own layout.</summary>
	static void Upload(Group group, int quads)
	{
		int vertexCount = quads * 4;
		// Vector3 is three packed floats, so the positions copy straight into the 12-byte vertex
		// stride.
		MemoryMarshal.AsBytes(group.Vertices.AsSpan(0, vertexCount)).CopyTo(group.VertexBytes);

		var attributes = MemoryMarshal.Cast<byte, float>(group.AttributeBytes.AsSpan());
		var custom0 = (ReadOnlySpan<float>)group.Custom0;
		var custom1 = (ReadOnlySpan<float>)group.Custom1;
		int outAt = 0, inAt = 0;
		// Interleaves 4 CUSTOM0 floats and 4 CUSTOM1 floats per vertex into an 8-float stride; for
		// vertex 1, output 8..11 come from custom0[4..7] and output 12..15 from custom1[4..7].
		for (int i = 0; i < vertexCount; i++, outAt += 8, inAt += 4)
		{
			attributes[outAt + 0] = custom0[inAt + 0];
			attributes[outAt + 1] = custom0[inAt + 1];
			attributes[outAt + 2] = custom0[inAt + 2];
			attributes[outAt + 3] = custom0[inAt + 3];
			attributes[outAt + 4] = custom1[inAt + 0];
			attributes[outAt + 5] = custom1[inAt + 1];
			attributes[outAt + 6] = custom1[inAt + 2];
			attributes[outAt + 7] = custom1[inAt + 3];
		}
		Rid mesh = group.Mesh.GetRid();
		// Both regions start at offset 0 and cover the whole quad range, so no stale data remains
		// in the uploaded span.
		RenderingServer.MeshSurfaceUpdateVertexRegion(mesh, 0, 0, group.VertexBytes.AsSpan(0, vertexCount * 12));
		RenderingServer.MeshSurfaceUpdateAttributeRegion(mesh, 0, 0, group.AttributeBytes.AsSpan(0, vertexCount * 32));
	}

	/// <summary>
	/// Counters incremented by Fill: InPlaceUploads for region rewrites and Rebuilds for full
	/// surface rebuilds.
	/// </summary>
	public static long InPlaceUploads, Rebuilds;

	const int MaxKeyframes = 20;

	/// <summary>
	/// FNV-1a mix of the bank word at 37, and for each slot its hash plus its name words up to the
	/// first zero word; start times and cell divisions are not included.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static ulong ComputeTextureSignature(float[] buffer, int at, int textures)
	{
		ulong h = 0xcbf29ce484222325uL;
		uint bank = BitConverter.SingleToUInt32Bits(buffer[at + 37]);
		h = (h ^ bank) * 0x100000001b3uL;
		for (int t = 0; t < textures; t++)
		{
			int texture = at + 254 + t * 20;
			uint address = BitConverter.SingleToUInt32Bits(buffer[texture]);
			h = (h ^ address) * 0x100000001b3uL;
			// The texture name follows; stop at the first empty word.
			for (int lane = 0; lane < 16; lane++)
			{
				uint word = BitConverter.SingleToUInt32Bits(buffer[texture + 4 + lane]);
				if (word == 0) break;
				h = (h ^ word) * 0x100000001b3uL;
			}
		}
		return h;
	}

	/// <summary>Composes the emitter's material from its textures, depth fade and blend mode.</summary>
	bool Compose(Group group, int at, bool changed)
	{
		// An unchanged record with a material keeps it as it is.
		if (!changed && group.Material != null) return true;
		int textures = Math.Clamp((int)_buffer[at + 38], 0, 4);
		ulong signature = ComputeTextureSignature(_buffer, at, textures);
		bool signatureSame = signature == group.TextureSignature;
		group.TextureSignature = signature;
		bool depth = _buffer[at + 42] > 0;
		group.Soft = depth;
		// Any texture split into more than one cell is animated.
		bool anim = false;
		for (int t = 0; t < textures; t++)
		{
			int texture = at + 254 + t * 20;
			if (Math.Max(_buffer[texture + 2], _buffer[texture + 3]) > 1) anim = true;
		}
		int src = (int)_buffer[at + 39], dst = (int)_buffer[at + 40], op = (int)_buffer[at + 41];
		bool alphaRef16 = _buffer[at + 44] != 0;
		// Shape, then the text key, act as two early exits; both also require the same texture
		// signature and an existing material.
		long shape = ShapeOf(textures, depth, anim, alphaRef16, false, false, src, dst, op);
		if (shape == group.Shape && signatureSame && group.Material != null) return true;
		group.Shape = shape;
		string blend = BlendMode(src, dst, op, out bool oneOne);
		string key = $"{textures}|{depth}|{anim}|{blend}|{oneOne}|{alphaRef16}";
		if (key == group.Key && signatureSame && group.Material != null) return true;
		group.Key = key;

		// The modern path never composes a material for displacing emitters.
		if (!Engine_ClassicMaterial.Active)
			return !group.Displacement && ComposeModern(group, at, textures, blend, oneOne, alphaRef16, depth);

		// Features select the pixel entry variant in the family: ANIM1 for animated cells, BLENDn
		// for n extra textures, DEPTH1 for depth fade.
		var features = new List<string>();
		if (anim) features.Add("ANIM1");
		if (textures > 1) features.Add("BLEND" + (textures - 1));
		if (depth) features.Add("DEPTH1");
		string vertexEntry = VertexEntry;
		string pixelEntry = Engine_ClassicShaders.FindEntry("PSHADER", Family, features);
		string gate = "unshaded, cull_disabled, depth_draw_never, fog_disabled, " + blend;
		// A one-one blend forces alpha out to zero.
		string extraDefines = oneOne ? "#define XR_ALPHA_OUT(a) 0.0" : string.Empty;
		// Displacement swaps in its own vertex and pixel entries, a premultiplied gate without
		// depth test, and the scene-depth discard defines.
		if (group.Displacement)
		{
			Engine_ClassicDisplacement.EnsureRegistered();
			vertexEntry = DisplacementVertex;
			pixelEntry = Engine_ClassicShaders.HasEntry(DisplacementPixel) ? DisplacementPixel : string.Empty;
			gate = "unshaded, cull_disabled, depth_draw_never, depth_test_disabled, fog_disabled, blend_premul_alpha";
			extraDefines = DisplacementDefines;
		}
		// The early exits above require a material, so a group left without one tries again on
		// every changed drain.
		if (pixelEntry.Length == 0) return false;
		var shader = Engine_ClassicShaders.Compose(vertexEntry, pixelEntry, gate, 0,
			(extraDefines.Length != 0 ? extraDefines + "\n" : string.Empty) + FixedAxesDefines);
		if (shader == null) return false;
		// Priority 10 for one-one blending places these materials after priority-0 ones.
		var material = new ShaderMaterial { Shader = shader, RenderPriority = oneOne ? 10 : 0 };
		if (!group.Displacement)
			Engine_ClassicMaterial.RegisterSinglePass(material, Family, VertexEntry, features, gate,
				(extraDefines.Length != 0 ? extraDefines + "\n" : string.Empty) + ViewDefines);
		material.SetShaderParameter("xr_spec_constants", 2u);
		// Alpha reference: 16/255 when the flag at 44 is set, otherwise 1/255.
		material.SetShaderParameter("xr_alpha_threshold", (alphaRef16 ? 16f : 1f) / 255f);
		for (int t = 0; t < textures; t++)
		{
			// Slot 0 binds to ps_g_ParticleTextureSamplers and later slots to ps_s1..ps_s3; an
			// unresolved texture leaves its sampler unset.
			Texture2D texture = Texture(at + 254 + t * 20);
			if (texture != null)
				material.SetShaderParameter(t == 0 ? "ps_g_ParticleTextureSamplers" : "ps_s" + t, texture);
		}
		group.Material = material;
		group.Node.SetSurfaceOverrideMaterial(0, material);
		// Attached to the lit instances once per group, and never for displacing groups.
		if (!group.Attached && !group.Displacement)
		{
			group.Attached = true;
			Engine_ClassicLitInstances.Attach(group.Node);
		}
		return true;
	}

	/// <summary>
	/// Shaders are cached by include, defines and blend, so emitters with the same shape share one
	/// Shader; the generated code passes through Engine_ParticleVertexLighting.Apply.
	/// </summary>
	static Shader ModernShader(string include, string defines, string blend)
	{
		string key = include + "|" + defines + "|" + blend;
		if (!ModernShaders.TryGetValue(key, out var shader))
		{
			shader = new Shader
			{
				Code = Engine_ParticleVertexLighting.Apply("shader_type spatial;\nrender_mode " + blend
					+ ", cull_disabled, depth_draw_never, fog_disabled, shadows_disabled, specular_disabled, skip_vertex_transform;\n"
					+ defines + "#include \"" + include + "\"\n")
			};
			ModernShaders[key] = shader;
		}
		return shader;
	}

	ShaderMaterial ModernMaterial(Shader shader, float[] buffer, int entries, int textures, bool oneOne, bool alphaRef16)
	{
		var material = new ShaderMaterial { Shader = shader, RenderPriority = oneOne ? 10 : 0 };
		// The texture count sent is at least 1, even when the record has none.
		material.SetShaderParameter(ModernTexturesName, Math.Max(textures, 1));
		material.SetShaderParameter(ModernAlphaOutName, oneOne ? 0f : 1f);
		material.SetShaderParameter(AlphaThresholdName, (alphaRef16 ? 16f : 1f) / 255f);
		for (int t = 0; t < textures; t++)
		{
			Texture2D texture = Texture(buffer, entries + t * 20);
			if (texture != null)
				material.SetShaderParameter(t == 0 ? "ps_g_ParticleTextureSamplers" : "ps_s" + t, texture);
		}
		return material;
	}

	bool ComposeModern(Group group, int at, int textures, string blend, bool oneOne, bool alphaRef16, bool soft)
	{
		// HardDefines adds FX_HARD when depth-read settings call for a hard (non-soft) particle.
		var material = ModernMaterial(ModernShader(ModernParticleInclude, HardDefines(soft), blend), _buffer, at + 254, textures, oneOne, alphaRef16);
		group.Material = material;
		group.Node.SetSurfaceOverrideMaterial(0, material);
		return true;
	}

	/// <summary>The structural key behind <c>group.Shape</c>.</summary>
	static long ShapeOf(int textures, bool soft, bool anim, bool alphaRef16, bool doubled, bool displaces,
		int src, int dst, int op)
	{
		// Packs the textures into bits 0-2, the flags into bits 3-7, src into bits 8-23, dst into
		// bits 24-39 and op into bits 40-55; the result is never negative, so the initial -1 never
		// matches. For example, 2 textures, soft, src 1, dst 5 gives 2|8|256|(5<<24).
		return textures | (soft ? 8L : 0L) | (anim ? 16L : 0L) | (alphaRef16 ? 32L : 0L) | (doubled ? 64L : 0L) | (displaces ? 128L : 0L)
			| ((long)(src & 0xffff) << 8) | ((long)(dst & 0xffff) << 24) | ((long)(op & 0xffff) << 40);
	}

	static string BlendMode(int src, int dst, int op, out bool oneOne)
	{
		oneOne = false;
		// op 1 or 2 maps to subtractive whatever the factors; (1,1) is premultiplied with oneOne
		// set; (1,5) is premultiplied; (4,1) is additive; (0,2), (6,0) and (6,1) are multiply;
		// anything else mixes.
		if (op == 1 || op == 2) return "blend_sub";
		if (src == 1 && dst == 1)
		{
			oneOne = true;
			return "blend_premul_alpha";
		}
		if (src == 1 && dst == 5) return "blend_premul_alpha";
		if (src == 4 && dst == 1) return "blend_add";
		if (src == 0 && dst == 2 || src == 6 && dst == 0 || src == 6 && dst == 1) return "blend_mul";
		return "blend_mix";
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static bool Same(float[] snapshot, float[] buffer, int at, int length)
	{
		// Float-wise equality of a retained snapshot with a span of the drain.
		return new ReadOnlySpan<float>(snapshot, 0, length).SequenceEqual(new ReadOnlySpan<float>(buffer, at, length));
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	int HashRange(int at, int count)
	{
		// 32-bit FNV-1a over the raw float bits, so values that compare equal as floats but differ
		// in bits hash differently.
		var words = MemoryMarshal.Cast<float, uint>(_buffer.AsSpan(at, count));
		uint h = 2166136261;
		for (int i = 0; i < words.Length; i++) h = (h ^ words[i]) * 16777619;
		return (int)h;
	}

	/// <summary>The surface's material and its next passes, plus the composed material if it is not among them.</summary>
	static void Chain(Group group)
	{
		// _chain is static scratch shared by every group and stays valid only until the next Chain
		// call.
		_chain.Clear();
		var live = group.Node.GetSurfaceOverrideMaterial(0) as ShaderMaterial;
		for (var pass = live; pass != null; pass = pass.NextPass as ShaderMaterial)
			_chain.Add(pass);
		if (group.Material != null && group.Material != live)
			_chain.Add(group.Material);
		// Live records which override was on the surface, so Constants can notice when it is
		// replaced from outside.
		group.Live = live;
	}

	/// <summary>
	/// Sends the record's constants to the surface chain only when the hashed inputs, the live
	/// material or the fade setting changed; the world and the inverse view-projection are handled
	/// on every call.
	/// </summary>
	void Constants(uint address, Group group, uint owner, int at, Vector2 viewport, bool changed)
	{
		bool fadeOff = AndroidLeanModern.ParticleFadeOff(Engine_ClassicMaterial.Active, Engine_LightingFrame.ModernModel);
		bool fadeChanged = group.DisableDistanceFadeSent != fadeOff;
		// Fast path for the modern material when nothing changed and the surface still holds the
		// composed material: only the inverse view-projection and the world are refreshed.
		if (!changed && !fadeChanged && !Engine_ClassicMaterial.Active && group.Live == group.Material && group.Material != null)
		{
			if (_buffer[at + 42] > 0 && group.InverseVpSent != _inverseVp.Version)
			{
				group.InverseVpSent = _inverseVp.Version;
				group.Material.SetShaderParameter(PsInverseViewProjectionName, _inverseVp.Value);
			}
			ObserveGroupWorld(address, group, owner, at, false, false);
			return;
		}
		ShaderMaterial previousLive = group.Live;
		Chain(group);
		bool liveChanged = previousLive != group.Live;
		if (changed || liveChanged || fadeChanged)
		{
			// Hashes the fade block (12-20), the texture and blend block (38-53), the keyframes
			// (64-333), the texture signature halves and the fade flag; changed particle data
			// alone leaves this hash, and so the parameter upload, unchanged.
			int hash = HashRange(at + 12, 9) ^ HashRange(at + 38, 16) * 3 ^ HashRange(at + 64, 270) * 7
				^ (int)group.TextureSignature ^ (int)(group.TextureSignature >> 32) ^ (fadeOff ? 0x5BD1E995 : 0);
			if (hash != group.StaticHash || liveChanged || fadeChanged)
			{
				group.StaticHash = hash;
				group.DisableDistanceFadeSent = fadeOff;
				float fadeInStart = _buffer[at + 12];
				float fadeInEnd = _buffer[at + 13];
				float fadeOutA = _buffer[at + 14];
				float fadeOutB = _buffer[at + 15];
				float fadeOutC = _buffer[at + 16];
				// Fade-in is (start, end, 1/(end - start), 0), with a zero reciprocal when end is
				// not past start; for example, 10 and 30 give (10, 30, 0.05, 0).
				var fadeIn = new Vector4(fadeInStart, fadeInEnd, fadeInEnd > fadeInStart ? 1f / (fadeInEnd - fadeInStart) : 0f, 0f);
				Vector4 fadeOut = Engine_FxSystem.BuildGuestFadeOutInfo(fadeOutA, fadeOutB, fadeOutC, fadeOff);
				// Global ambient applies only on the classic path; the record's own ambient at
				// 51-53 is added only when the flag at 54 is zero.
				Vector3 ambient = Engine_ClassicMaterial.Active ? Engine_ClassicFeed.GlobalAmbient : Vector3.Zero;
				if (_buffer[at + 54] == 0)
					ambient += new Vector3(_buffer[at + 51], _buffer[at + 52], _buffer[at + 53]);
				float keyScale = _buffer[at + 17];
				// Keys are clamped to 0..19 and expanded from the keyframe block at 64, scaled by
				// the value at 17.
				int keys = Math.Clamp((int)_buffer[at + 50], 0, 19);
				Engine_FxSystem.FillGuestKeyframeTables(_buffer, at + 64, keys, keyScale, _colours, _scales, _globalScales);
				int textures = Math.Clamp((int)_buffer[at + 38], 0, 4);
				Vector4 startTimes = Vector4.Zero;
				Vector4 invDeltas = Vector4.Zero;
				Vector4 divisions = Vector4.Zero;
				// Per slot: start time, X divisions, and the reciprocal gap to the previous start,
				// stored one slot back; starts 0 and 0.5 give invDeltas[0] = 2. Only animated
				// slots get UV scales, so 4 by 2 cells give (0.25, 0.5).
				for (int t = 0; t < 4; t++)
				{
					_uvScales[t] = Vector4.Zero;
					if (t >= textures) continue;
					int texture = at + 254 + t * 20;
					float start = _buffer[texture + 1];
					float divsX = _buffer[texture + 2];
					float divsY = _buffer[texture + 3];
					startTimes[t] = start;
					divisions[t] = divsX;
					if (t > 0)
					{
						float previous = _buffer[at + 254 + (t - 1) * 20 + 1];
						invDeltas[t - 1] = start != previous ? 1f / (start - previous) : 0f;
					}
					if (Math.Max(divsX, divsY) > 1)
						_uvScales[t] = new Vector4(divsX > 0 ? 1f / divsX : 0f, divsY > 0 ? 1f / divsY : 0f, 0f, 0f);
				}
				float depthFade = _buffer[at + 42];
				float depthScale = depthFade > 0 ? 1f / depthFade : 0f;
				bool fixedAxes = _buffer[at + 45] != 0;
				var rotation = new Quaternion(_buffer[at + 46], _buffer[at + 47], _buffer[at + 48], _buffer[at + 49]);
				Vector3 up = Vector3.Up;
				Vector3 right = Vector3.Right;
				// The fixed axes come from the quaternion at 46-49; a zero-length quaternion keeps
				// Up and Right. FixedAxesDefines substitutes them for vertex constants 114 and
				// 115.
				if (fixedAxes && rotation.LengthSquared() > 1e-8f)
				{
					rotation = rotation.Normalized();
					up = rotation * new Vector3(0f, 1f, 0f);
					right = rotation * new Vector3(1f, 0f, 0f);
				}
				// The bitwise | runs every Take, so each table stores its new value even when
				// liveChanged already forces a resend.
				bool coloursChanged = group.Colours.Take(_colours) | liveChanged;
				bool scalesChanged = group.Scales.Take(_scales) | liveChanged;
				bool globalScalesChanged = group.GlobalScales.Take(_globalScales) | liveChanged;
				bool uvScalesChanged = group.UvScales.Take(_uvScales) | liveChanged;
				foreach (var material in _chain)
				{
					material.SetShaderParameter(FixedAxesName, fixedAxes);
					material.SetShaderParameter(FixedUpName, new Vector4(up.X, up.Y, up.Z, 0f));
					material.SetShaderParameter(FixedRightName, new Vector4(right.X, right.Y, right.Z, 0f));
					material.SetShaderParameter(VsFadeInDistanceInfoName, fadeIn);
					material.SetShaderParameter(VsFadeOutDistanceInfoName, fadeOut);
					material.SetShaderParameter(VsGlobalAmbientName, new Vector4(ambient.X, ambient.Y, ambient.Z, 1f));
					if (coloursChanged) material.SetShaderParameter(VsKeyFrameColorsName, group.Colours.Value);
					if (scalesChanged) material.SetShaderParameter(VsKeyFrameScalesSelfIllumFactorStartTimesName, group.Scales.Value);
					if (globalScalesChanged) material.SetShaderParameter(VsKeyFrameGlobalScalesName, group.GlobalScales.Value);
					material.SetShaderParameter(PsTextureStartTimesName, startTimes);
					material.SetShaderParameter(PsTextureStartTimesInvDeltaName, invDeltas);
					material.SetShaderParameter(PsTextureNumXDivsName, divisions);
					if (uvScalesChanged) material.SetShaderParameter(PsTextureUVScalesName, group.UvScales.Value);
					// The depth scale is sent only for soft groups, as 1/fade in all four lanes.
					if (depthFade > 0)
						material.SetShaderParameter(PsDepthFadeScaleName, new Vector4(depthScale, depthScale, depthScale, depthScale));
				}
			}
		}
		ObserveGroupWorld(address, group, owner, at, liveChanged, changed);
		// Sent on a new version or after the live material changed, since a replaced material has
		// never received it.
		if (_buffer[at + 42] > 0 && (liveChanged || group.InverseVpSent != _inverseVp.Version))
		{
			group.InverseVpSent = _inverseVp.Version;
			foreach (var material in _chain)
				material.SetShaderParameter(PsInverseViewProjectionName, _inverseVp.Value);
		}
	}

	/// <summary>
	/// Reads the 16 world floats at 21-36, decomposes them when they change, then drives the drawn
	/// transform by bone attachment, by a tick timeline, or by the raw rows for an exact identity.
	/// </summary>
	void ObserveGroupWorld(uint address, Group group, uint owner, int at, bool liveChanged, bool recordsChanged)
	{
		Transform3D attached = default;
		group.Owner = owner;
		bool worldChanged = !group.HasWorldSample;
		for (int i = 0; i < 16; i++)
		{
			float value = _buffer[at + 21 + i];
			if (group.World[i] != value)
			{
				worldChanged = true;
				group.World[i] = value;
			}
		}
		if (worldChanged)
		{
			ReadOnlySpan<float> world = group.World;
			group.ExactIdentity4x4 = Engine_FxSystem.IsExactGuestIdentity4x4(world);
			group.HasWorldSample = Engine_FxSystem.TryDecomposeGuestWorldMatrix(world, out group.RawEntityWorld, out group.WorldScale, out group.RawIdentityBasis);
		}
		// StatedOrigin is refreshed only with new records, the same moment Fill stores StatedAabb,
		// so the box offset is measured from the origin at fill time.
		if (recordsChanged && group.HasWorldSample)
			group.StatedOrigin = group.RawEntityWorld.Origin;
		uint tick = Engine_TickClock.GuestGameTick;
		// A bone-attached emitter resets its timeline to the attached pose and stays in the moving
		// set, so the bone is resolved again on pumps between guest steps.
		if (group.HasWorldSample
			&& (GameFx.Current?.TryResolveBoneAttachedWorld(owner, group.RawEntityWorld, group.RawIdentityBasis, group.ExactIdentity4x4, out attached) ?? false))
		{
			group.BoneAttached = true;
			if (group.Node.SortingOffset != 0f) group.Node.SortingOffset = 0f;
			group.Timeline.Reset(tick, attached, 0f);
			_movingGroups.Add(address);
			ApplyGroupWorld(group, attached, liveChanged);
			return;
		}
		if (group.HasWorldSample && !group.ExactIdentity4x4)
		{
			if (group.Node.SortingOffset != 0f) group.Node.SortingOffset = 0f;
			// A jump, a long gap or a fresh timeline starts over instead of interpolating.
			bool restart = group.BoneAttached || group.Timeline.Empty
				|| group.Timeline.Newest.Origin.DistanceSquaredTo(group.RawEntityWorld.Origin) > 16f
				|| tick > group.Timeline.NewestTick && tick - group.Timeline.NewestTick > 8d;
			if (restart)
			{
				group.BoneAttached = false;
				group.Timeline.Reset(tick, group.RawEntityWorld, 0f);
			}
			else group.Timeline.Observe(tick, group.RawEntityWorld, 0f);
			// A settled timeline draws the raw sample; otherwise the timeline is advanced to the
			// current draw time.
			Transform3D drawn = group.Timeline.Settled
				? group.RawEntityWorld
				: group.Timeline.Advance(Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);
			if (group.Timeline.Settled) _movingGroups.Remove(address);
			else _movingGroups.Add(address);
			ApplyGroupWorld(group, drawn, liveChanged || worldChanged);
			return;
		}
		group.BoneAttached = false;
		_movingGroups.Remove(address);
		// Identity-world emitters get a tiny per-address sorting offset so their order stays stable.
		bool offset = group.ExactIdentity4x4 && group.Material != null && group.Material.RenderPriority == 0;
		float sorting = offset ? (address & 0xFFu) * 1e-5f : 0f;
		if (MathF.Abs(group.Node.SortingOffset - sorting) > 1e-7f)
			group.Node.SortingOffset = sorting;
		// An identity world sends the raw rows directly rather than composing them from a
		// decomposed transform.
		if (liveChanged || worldChanged)
		{
			for (int k = 0; k < 3; k++)
				_world[k] = new Vector4(group.World[k], group.World[4 + k], group.World[8 + k], group.World[12 + k]);
			SendGroupWorldColumns(group, _world, liveChanged);
		}
	}

	/// <summary>
	/// Runs only on pumps between guest steps. Missing or freed groups and settled timelines leave
	/// the set; bone-attached groups stay in it until an observation moves them out.
	/// </summary>
	void AdvanceMovingGroups()
	{
		if (_movingGroups.Count == 0) return;
		_settledGroups.Clear();
		ulong now = Engine_DrawnFrame.NowUsec;
		double drawTick = Engine_DrawnFrame.DrawTick;
		Transform3D attached = default;
		foreach (uint address in _movingGroups)
		{
			if (!_groups.TryGetValue(address, out var group) || !GodotObject.IsInstanceValid(group.Node))
				_settledGroups.Add(address);
			else if (group.BoneAttached)
			{
				if (GameFx.Current?.TryResolveBoneAttachedWorld(group.Owner, group.RawEntityWorld, group.RawIdentityBasis, group.ExactIdentity4x4, out attached) ?? false)
					ApplyGroupWorld(group, attached, false);
			}
			else if (group.Timeline.Settled)
				_settledGroups.Add(address);
			else
			{
				Transform3D drawn = group.Timeline.Advance(now, drawTick);
				ApplyGroupWorld(group, drawn, false);
				if (group.Timeline.Settled) _settledGroups.Add(address);
			}
		}
		foreach (uint address in _settledGroups)
			_movingGroups.Remove(address);
	}

	/// <summary>
	/// The world rows always follow the drawn transform, but the box moves only when the origin
	/// offset drifts by more than 0.2 units (0.04 squared), and never for a group that was never
	/// filled.
	/// </summary>
	void ApplyGroupWorld(Group group, Transform3D drawnEntity, bool forceUpload)
	{
		Engine_FxSystem.ComposeGuestMatWorldColumns(drawnEntity, group.WorldScale, _world);
		SendGroupWorldColumns(group, _world, forceUpload);
		if (group.StatedAabb.Size != Vector3.Zero)
		{
			Vector3 delta = drawnEntity.Origin - group.StatedOrigin;
			if (delta.DistanceSquaredTo(group.AppliedAabbDelta) > 0.04f)
			{
				group.AppliedAabbDelta = delta;
				var aabb = new Aabb(group.StatedAabb.Position + delta, group.StatedAabb.Size);
				group.Mesh.CustomAabb = aabb;
				group.Node.CustomAabb = aabb;
			}
		}
	}

	static void SendGroupWorldColumns(Group group, Vector4[] columns, bool forceUpload)
	{
		// Take reports a change; forceUpload covers a material that has never received the rows.
		if (!group.WorldRows.Take(columns) && !forceUpload) return;
		// When the surface holds the composed modern material, only that one material needs the
		// rows.
		if (!Engine_ClassicMaterial.Active && group.Live == group.Material)
		{
			group.Material?.SetShaderParameter(VsMatWorldName, group.WorldRows.Value);
			return;
		}
		Chain(group);
		foreach (var material in _chain)
			material.SetShaderParameter(VsMatWorldName, group.WorldRows.Value);
	}

	bool InverseViewProjection(Camera3D camera)
	{
		// The camera of view 0 is preferred, and the camera passed in is used only when there is
		// none.
		Engine_ClassicViews.InverseViewProjection(Engine_ClassicViews.Camera(0) ?? camera, _inverseViewProjection);
		return _inverseVp.Take(_inverseViewProjection);
	}

	static string ViewDefines =>
		Engine_ClassicShaders.ViewParam("ps_g_InverseViewProjection", true, Engine_ClassicRegisters.Ps.HostInverseViewProjection, "true");

	Texture2D Texture(int at) => Texture(_buffer, at);

	/// <summary>Resolves a record's texture by its packed name, or by its hash when it has none; results
	/// are cached, misses included.</summary>
	Texture2D Texture(float[] buffer, int at)
	{
		uint hash = BitConverter.SingleToUInt32Bits(buffer[at]);
		string name = string.Empty;
		if (BitConverter.SingleToUInt32Bits(buffer[at + 4]) != 0)
		{
			var bytes = new List<byte>(64);
			for (int w = 0; w < 16 && name.Length == 0; w++)
			{
				uint word = BitConverter.SingleToUInt32Bits(buffer[at + 4 + w]);
				for (int shift = 3; shift >= 0; shift--)
				{
					byte c = (byte)(word >> 8 * shift & 0xFF);
					if (c == 0)
					{
						name = Encoding.ASCII.GetString(bytes.ToArray());
						break;
					}
					bytes.Add(c);
				}
			}
			if (name.Length == 0 && bytes.Count != 0)
				name = Encoding.ASCII.GetString(bytes.ToArray());
		}
		// Names and hashes use separate key prefixes, so a hash never collides with a name.
		string key = name.Length != 0 ? "p:" + name : "h:" + hash.ToString("X8");
		if (_textures.TryGetValue(key, out var cached)) return cached;
		Texture2D texture;
		if (name.Length != 0)
			texture = Engine_TexLibrary.Get(name, TexSemantic.Unknown, Engine_BnkMeshLoader.ReadBytes, out _);
		else
			texture = Engine_EnvironmentTextures.Load(hash, Engine_BnkMeshLoader.ReadBytes, out name);
		if (texture == null)
			GD.Print("[classic] particle texture " + key + " " + (name.Length == 0 ? "unresolved" : "'" + name + "' did not decode"));
		// Misses are cached as null, so each unresolved key is logged once.
		_textures[key] = texture;
		return texture;
	}

	/// <summary>
	/// Swaps Y and Z and negates X; (1,2,3) becomes (-1,3,2), and applying it twice gives back the
	/// input.
	/// </summary>
	static Vector3 ToGuest(Vector3 v) => new(-v.X, v.Z, v.Y);

	static Vector3 ToGuestBounds(float x, float y, float z) => new(-x, z, y);

	/// <summary>
	/// Between guest steps, this only advances the moving trails and pushes the camera axis and
	/// inverse view-projection; on a stepped pump it reparses the trail drain.
	/// </summary>
	void PumpTrails(Camera3D camera, Vector2 viewport, bool guestStepped, bool inverseVpChanged)
	{
		Vector3 cameraZ = camera.GlobalTransform.Basis.Z;
		// Exact vector equality, so any camera rotation counts as moved.
		bool cameraMoved = cameraZ != _lastTrailCameraZ;
		_lastTrailCameraZ = cameraZ;
		if (!guestStepped)
		{
			AdvanceMovingTrails();
			if (!cameraMoved && !inverseVpChanged) return;
			Vector3 guestZ = ToGuest(cameraZ);
			var axis = new Vector4(guestZ.X, guestZ.Y, guestZ.Z, 0f);
			foreach (var trail in _trails.Values)
			{
				ShaderMaterial material = trail.Material;
				if (material == null) continue;
				if (cameraMoved && trail.CameraAligned)
					material.SetShaderParameter(TrailCameraZVectorName, axis);
				if (inverseVpChanged && trail.Soft && trail.InverseVpSent != _inverseVp.Version)
				{
					trail.InverseVpSent = _inverseVp.Version;
					material.SetShaderParameter(PsInverseViewProjectionName, _inverseVp.Value);
				}
			}
			return;
		}
		// The trail drain matches the particle drain: the count is at 0 and records start at 2.
		uint used = _lastTrailUsed = HostBridge.GetClassicTrails(_trailBuffer);
		int records = used == 0 ? 0 : (int)_trailBuffer[0];
		int at = 2;
		for (int r = 0; r < records && at + TrailHeader <= used; r++)
		{
			// A record holds its count at +3 plus 3 points of 8 floats after the 288-float header;
			// a count of 5 gives 8 points and 288 + 64 = 352 floats.
			int points = (int)_trailBuffer[at + 3] + 3;
			int size = TrailHeader + points * TrailPoint;
			if (at + size > used) break;
			uint address = BitConverter.SingleToUInt32Bits(_trailBuffer[at]);
			if (!_trails.TryGetValue(address, out var trail))
			{
				trail = CreateTrail(address);
				_trails[address] = trail;
			}
			trail.Seen = _frames;
			// Each trail is compared with its own snapshot; a difference triggers material checks,
			// a strip and stream refresh, and full constants.
			bool changed = trail.SnapshotLength != size || !Same(trail.Snapshot, _trailBuffer, at, size);
			if (changed)
			{
				if (trail.Snapshot.Length < size) trail.Snapshot = new float[Math.Max(size, trail.Snapshot.Length * 2)];
				Array.Copy(_trailBuffer, at, trail.Snapshot, 0, size);
				trail.SnapshotLength = size;
			}
			if (ComposeTrail(trail, at, changed))
			{
				uint owner = BitConverter.SingleToUInt32Bits(_trailBuffer[at + 38]);
				if (!Engine_ClassicMaterial.Active && owner != 0 && !trail.Displaces) DrawnOwners.Add(owner);
				// Adds to the count the emitters set earlier in this pump.
				if (trail.Displaces) Engine_ClassicDisplacement.Drawn++;
				int vertices = (int)_trailBuffer[at + 5];
				// The vertex count at +5 drives the strip, and the points are streamed whenever
				// the record changed or no stream exists yet.
				if (changed || trail.Vertices != vertices || trail.Stream == null)
				{
					StripMesh(trail, vertices);
					StreamTexture(trail, at + TrailHeader, points);
				}
				TrailConstants(address, trail, owner, at, camera, viewport, changed);
			}
			at += size;
		}
		// Runs only on stepped pumps, after every surviving trail has been stamped.
		_trailsGone.Clear();
		foreach (var pair in _trails)
			if (pair.Value.Seen != _frames)
			{
				pair.Value.Node.QueueFree();
				pair.Value.Colours.Dispose();
				pair.Value.SelfIllum.Dispose();
				pair.Value.World.Dispose();
				pair.Value.UvScales.Dispose();
				_trailsGone.Add(pair.Key);
			}
		foreach (uint gone in _trailsGone)
		{
			_trails.Remove(gone);
			_movingTrails.Remove(gone);
		}
	}

	Trail CreateTrail(uint address)
	{
		var mesh = new ArrayMesh();
		// The strip's own vertices all sit at the origin, so a large cull margin keeps the node
		// from being culled by that box.
		var instance = new MeshInstance3D
		{
			Name = $"Trail_{address:X8}",
			Mesh = mesh,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			Layers = Layer,
			ExtraCullMargin = 16384f
		};
		AddChild(instance, false, Node.InternalMode.Disabled);
		return new Trail { Node = instance, Mesh = mesh };
	}

	/// <summary>A triangle strip of placeholder vertices; the vertex shader fetches the real points from
	/// the stream texture.</summary>
	static void StripMesh(Trail trail, int vertices)
	{
		// Counts below 4 or equal to the current one leave the mesh as it is.
		if (vertices == trail.Vertices || vertices < 4) return;
		trail.Vertices = vertices;
		trail.Mesh.ClearSurfaces();
		var arrays = new Godot.Collections.Array();
		arrays.Resize(13);
		// Zeroed placeholder positions; only their count matters to the strip.
		arrays[(int)Mesh.ArrayType.Vertex] = new Vector3[vertices];
		Engine_ArrayMeshes.AddSurface(trail.Mesh, Mesh.PrimitiveType.TriangleStrip, arrays, null, null, 0);
		arrays.Dispose();
		// Clearing the surfaces drops the surface material, so it is set again.
		if (trail.Material != null)
			trail.Mesh.SurfaceSetMaterial(0, trail.Material);
	}

	/// <summary>Packs the trail points into a two-row float texture: the first four floats of each point
	/// on row 0, the second four on row 1.</summary>
	void StreamTexture(Trail trail, int at, int points)
	{
		// Eight floats per point across two rows: for 8 points the texture is 8 by 2 (64 floats,
		// 256 bytes), and point 3 writes lanes 0-3 to floats 12..15 and lanes 4-7 to floats
		// 44..47.
		int floats = points * 4 * 2;
		if (trail.StreamBytes.Length != floats * 4)
			trail.StreamBytes = new byte[floats * 4];
		var stream = MemoryMarshal.Cast<byte, float>(trail.StreamBytes.AsSpan());
		for (int p = 0; p < points; p++)
		{
			int point = at + p * 8;
			for (int lane = 0; lane < 4; lane++)
			{
				stream[p * 4 + lane] = _trailBuffer[point + lane];
				stream[(points + p) * 4 + lane] = _trailBuffer[point + 4 + lane];
			}
		}
		// A new texture is created when the width changes and bound to the material; otherwise the
		// existing texture is updated in place.
		if (trail.Stream == null || trail.StreamWidth != points)
		{
			Image image = Image.CreateFromData(points, 2, false, Image.Format.Rgbaf, trail.StreamBytes);
			trail.Stream = Engine_TextureUpload.CreateTexture(image, false);
			trail.StreamWidth = points;
			trail.Material?.SetShaderParameter(VertexStreamName, trail.Stream);
			return;
		}
		Engine_TextureUpload.UpdateFromData(trail.Stream, points, 2, false, Image.Format.Rgbaf, trail.StreamBytes);
	}

	/// <summary>
	/// Same mix as the emitter signature, with the bank at +7 and slots at +208.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static ulong TrailTextureSignature(float[] buffer, int at, int textures)
	{
		ulong h = 0xcbf29ce484222325uL;
		uint bank = BitConverter.SingleToUInt32Bits(buffer[at + 7]);
		h = (h ^ bank) * 0x100000001b3uL;
		for (int t = 0; t < textures; t++)
		{
			int texture = at + 208 + t * 20;
			uint address = BitConverter.SingleToUInt32Bits(buffer[texture]);
			h = (h ^ address) * 0x100000001b3uL;
			for (int lane = 0; lane < 16; lane++)
			{
				uint word = BitConverter.SingleToUInt32Bits(buffer[texture + 4 + lane]);
				if (word == 0) break;
				h = (h ^ word) * 0x100000001b3uL;
			}
		}
		return h;
	}

	bool ComposeTrail(Trail trail, int at, bool changed)
	{
		// An unchanged record with a material keeps it.
		if (!changed && trail.Material != null) return true;
		bool doubled = _trailBuffer[at + 1] == 3f;
		int textures = Math.Clamp((int)_trailBuffer[at + 48], 0, 4);
		ulong signature = TrailTextureSignature(_trailBuffer, at, textures);
		bool signatureSame = signature == trail.TextureSignature;
		trail.TextureSignature = signature;
		bool soft = _trailBuffer[at + 45] > 0;
		bool anim = false;
		for (int t = 0; t < textures; t++)
		{
			int texture = at + 208 + t * 20;
			if (Math.Max(_trailBuffer[texture + 2], _trailBuffer[texture + 3]) > 1) anim = true;
		}
		int src = (int)_trailBuffer[at + 42], dst = (int)_trailBuffer[at + 43], op = (int)_trailBuffer[at + 44];
		bool alphaRef16 = _trailBuffer[at + 47] != 0;
		bool displaces = _trailBuffer[at + 55] != 0;
		long shape = ShapeOf(textures, soft, anim, alphaRef16, doubled, displaces, src, dst, op);
		// Unlike emitters, the early exits return whether a material exists, so a trail that
		// failed to compose stays off until its shape, key or textures change.
		if (shape == trail.Shape && signatureSame) return trail.Material != null;
		trail.Shape = shape;
		string blend = BlendMode(src, dst, op, out bool oneOne);
		string key = $"{doubled}|{textures}|{soft}|{anim}|{blend}|{oneOne}|{alphaRef16}|{displaces}";
		if (key == trail.Key && signatureSame) return trail.Material != null;
		trail.Key = key;

		// Under the modern material a displacing trail gets no material and draws nothing.
		if (!Engine_ClassicMaterial.Active)
		{
			trail.Displaces = false;
			if (displaces)
			{
				trail.Material = null;
				return false;
			}
			var modern = ModernMaterial(ModernShader(ModernTrailInclude, (doubled ? "#define FX_TRAIL_DOUBLE\n" : string.Empty) + HardDefines(soft), blend),
				_trailBuffer, at + 208, textures, oneOne, alphaRef16);
			return UseTrailMaterial(trail, modern);
		}

		var features = new List<string>();
		if (anim) features.Add("ANIM1");
		if (textures > 1) features.Add("BLEND" + (textures - 1));
		if (soft) features.Add("DEPTH1");
		string vertexEntry = doubled ? DoubleTrailVertexEntry : TrailVertexEntry;
		string pixelEntry = Engine_ClassicShaders.FindEntry("PSHADER", Family, features);
		// Both the pixel variant and the vertex entry must exist in the bank.
		if (pixelEntry.Length == 0 || !Engine_ClassicShaders.HasEntry(vertexEntry))
		{
			trail.Material = null;
			return false;
		}
		string gate = "unshaded, cull_disabled, depth_draw_never, fog_disabled, " + blend;
		string extraDefines = oneOne ? "#define XR_ALPHA_OUT(a) 0.0" : string.Empty;
		if (displaces)
		{
			Engine_ClassicDisplacement.EnsureRegistered();
			vertexEntry = doubled ? DoubleTrailDisplacementVertexEntry : TrailDisplacementVertexEntry;
			pixelEntry = Engine_ClassicShaders.HasEntry(DisplacementPixel) && Engine_ClassicShaders.HasEntry(vertexEntry) ? DisplacementPixel : string.Empty;
			gate = "unshaded, cull_disabled, depth_draw_never, depth_test_disabled, fog_disabled, blend_premul_alpha";
			extraDefines = DisplacementDefines;
		}
		if (pixelEntry.Length == 0)
		{
			trail.Material = null;
			return false;
		}
		// The layer and the Displaces flag are set only once composition has gotten this far.
		trail.Node.Layers = displaces ? 0x4000000u : Layer;
		trail.Displaces = displaces;
		var shader = Engine_ClassicShaders.Compose(vertexEntry, pixelEntry, gate, 0,
			(extraDefines.Length != 0 ? extraDefines + "\n" : string.Empty) + TrailViewDefines);
		// A bank still carrying the older point loads cannot draw trails; reported once.
		if (shader == null || !shader.Code.Contains("xr_vertex_stream", StringComparison.Ordinal))
		{
			if (shader != null && !_reportedStaleTrails)
			{
				_reportedStaleTrails = true;
				GD.Print("[classic] the trail shaders predate the indexed fetch; trails stay off until the shaders are compiled again");
			}
			trail.Material = null;
			return false;
		}
		var material = new ShaderMaterial { Shader = shader, RenderPriority = oneOne ? 10 : 0 };
		material.SetShaderParameter("xr_spec_constants", 2u);
		material.SetShaderParameter("xr_alpha_threshold", (alphaRef16 ? 16f : 1f) / 255f);
		for (int t = 0; t < textures; t++)
		{
			Texture2D texture = Texture(_trailBuffer, at + 208 + t * 20);
			if (texture != null)
				material.SetShaderParameter(t == 0 ? "ps_g_ParticleTextureSamplers" : "ps_s" + t, texture);
		}
		return UseTrailMaterial(trail, material);
	}

	/// <summary>
	/// The camera Z vector is gated by an xr_camera_axis uniform that defaults to false;
	/// TrailConstants sets it per trail.
	/// </summary>
	static string TrailViewDefines =>
		Engine_ClassicShaders.ViewParam("ps_g_InverseViewProjection", true, Engine_ClassicRegisters.Ps.HostInverseViewProjection, "true")
		+ "\nuniform bool xr_camera_axis = false;\n"
		+ Engine_ClassicShaders.ViewParam("vs_g_CameraZVector", false, Engine_ClassicRegisters.Vs.HostCameraZ, "xr_camera_axis");

	static bool UseTrailMaterial(Trail trail, ShaderMaterial material)
	{
		// Clearing CameraAxisSent makes TrailConstants send the camera axis flag to the new
		// material.
		trail.CameraAxisSent = null;
		if (trail.Stream != null)
			material.SetShaderParameter(VertexStreamName, trail.Stream);
		trail.Material = material;
		// When no surface exists yet, StripMesh applies the material once it builds one.
		if (trail.Mesh.GetSurfaceCount() > 0)
			trail.Mesh.SurfaceSetMaterial(0, material);
		return true;
	}

	/// <summary>
	/// Sends a trail's constants when the record changed, the material is new, or the fade setting
	/// flipped; the world, the camera axis and the depth values are then handled apart from those.
	/// </summary>
	void TrailConstants(uint address, Trail trail, uint owner, int at, Camera3D camera, Vector2 viewport, bool changed)
	{
		ShaderMaterial material = trail.Material;
		if (material == null) return;
		bool doubled = _trailBuffer[at + 1] == 3f;
		// A material differing from the last one constants were sent to counts as fresh, so
		// everything is sent to it again.
		bool fresh = trail.SentTo != material;
		trail.SentTo = material;
		bool fadeOff = AndroidLeanModern.ParticleFadeOff(Engine_ClassicMaterial.Active, Engine_LightingFrame.ModernModel);
		bool fadeChanged = trail.DisableDistanceFadeSent != fadeOff;
		if (changed || fresh || fadeChanged)
		{
			trail.DisableDistanceFadeSent = fadeOff;
			float fadeInStart = _trailBuffer[at + 12];
			float fadeInEnd = _trailBuffer[at + 13];
			float fadeOutA = _trailBuffer[at + 14];
			float fadeOutB = _trailBuffer[at + 15];
			float fadeOutC = _trailBuffer[at + 16];
			material.SetShaderParameter(TrailFadeInDistanceInfoName,
				new Vector4(fadeInStart, fadeInEnd, fadeInEnd > fadeInStart ? 1f / (fadeInEnd - fadeInStart) : 0f, 0f));
			material.SetShaderParameter(TrailFadeOutDistanceInfoName, Engine_FxSystem.BuildGuestFadeOutInfo(fadeOutA, fadeOutB, fadeOutC, fadeOff));
			Vector3 ambient = Engine_ClassicMaterial.Active ? Engine_ClassicFeed.GlobalAmbient : Vector3.Zero;
			if (_trailBuffer[at + 54] == 0)
				ambient += new Vector3(_trailBuffer[at + 51], _trailBuffer[at + 52], _trailBuffer[at + 53]);
			material.SetShaderParameter(TrailGlobalAmbientName, new Vector4(ambient.X, ambient.Y, ambient.Z, 1f));
			int keys = Math.Clamp((int)_trailBuffer[at + 50], 0, 19);
			for (int t = 0; t < _trailColours.Length; t++)
			{
				if (t < keys)
				{
					int key = at + 56 + t * 8;
					_trailColours[t] = new Vector4(_trailBuffer[key], _trailBuffer[key + 1], _trailBuffer[key + 2], _trailBuffer[key + 3]);
					// Self-illum takes floats 5 and 6 of each key, plus float 4 for doubled trails
					// (1 otherwise). Keys past the count repeat the last key, so with 3 keys
					// entries 3..19 copy entry 2; with none, all entries are zero.
					_trailSelfIllum[t] = new Vector4(_trailBuffer[key + 5], _trailBuffer[key + 6], doubled ? _trailBuffer[key + 4] : 1f, 0f);
				}
				else if (keys > 0)
				{
					_trailColours[t] = _trailColours[keys - 1];
					_trailSelfIllum[t] = _trailSelfIllum[keys - 1];
				}
				else
				{
					_trailColours[t] = Vector4.Zero;
					_trailSelfIllum[t] = Vector4.Zero;
				}
			}
			// The bitwise | runs Take even when fresh is true, so the stored value stays current.
			if (trail.Colours.Take(_trailColours) | fresh)
				material.SetShaderParameter(VsKeyFrameColorsName, trail.Colours.Value);
			if (trail.SelfIllum.Take(_trailSelfIllum) | fresh)
				material.SetShaderParameter(TrailSelfIllumName, trail.SelfIllum.Value);
			// Trail properties are the three floats at +8..+10.
			material.SetShaderParameter(TrailParticleTrailPropertiesName,
				new Vector4(_trailBuffer[at + 8], _trailBuffer[at + 9], _trailBuffer[at + 10], 0f));
			int textures = Math.Clamp((int)_trailBuffer[at + 48], 0, 4);
			Vector4 startTimes = Vector4.Zero;
			Vector4 invDeltas = Vector4.Zero;
			Vector4 divisions = Vector4.Zero;
			for (int t = 0; t < 4; t++)
			{
				_trailUvScales[t] = Vector4.Zero;
				if (t >= textures) continue;
				int texture = at + 208 + t * 20;
				float start = _trailBuffer[texture + 1];
				float divsX = _trailBuffer[texture + 2];
				float divsY = _trailBuffer[texture + 3];
				startTimes[t] = start;
				divisions[t] = divsX;
				if (t > 0)
				{
					float previous = _trailBuffer[at + 208 + (t - 1) * 20 + 1];
					invDeltas[t - 1] = start != previous ? 1f / (start - previous) : 0f;
				}
				if (Math.Max(divsX, divsY) > 1)
					_trailUvScales[t] = new Vector4(divsX > 0 ? 1f / divsX : 0f, divsY > 0 ? 1f / divsY : 0f, 0f, 0f);
			}
			material.SetShaderParameter(TrailTextureStartTimesName, startTimes);
			material.SetShaderParameter(TrailTextureStartTimesInvDeltaName, invDeltas);
			material.SetShaderParameter(TrailTextureNumXDivsName, divisions);
			if (trail.UvScales.Take(_trailUvScales) | fresh)
				material.SetShaderParameter(PsTextureUVScalesName, trail.UvScales.Value);
		}
		ObserveTrailWorld(address, trail, owner, at, material, fresh);
		// A trail faces the camera only when it is not doubled and the axis flag at +33 is zero.
		trail.CameraAligned = !doubled && _trailBuffer[at + 33] == 0;
		if (trail.CameraAxisSent != trail.CameraAligned)
		{
			trail.CameraAxisSent = trail.CameraAligned;
			material.SetShaderParameter(CameraAxisName, trail.CameraAligned);
		}
		// A camera-facing trail gets the camera axis on every stepped pump. A fixed trail gets its
		// rotation applied to Up, or Up itself when the quaternion is zero-length, only when
		// changed or fresh.
		if (!doubled && (changed || fresh || _trailBuffer[at + 33] == 0))
		{
			Vector3 axis;
			if (_trailBuffer[at + 33] != 0)
			{
				var rotation = new Quaternion(_trailBuffer[at + 34], _trailBuffer[at + 35], _trailBuffer[at + 36], _trailBuffer[at + 37]);
				axis = rotation.LengthSquared() > 1e-12f ? rotation.Normalized() * Vector3.Up : Vector3.Up;
			}
			else axis = ToGuest(camera.GlobalTransform.Basis.Z);
			material.SetShaderParameter(TrailCameraZVectorName, new Vector4(axis.X, axis.Y, axis.Z, 0f));
		}
		float depthFade = _trailBuffer[at + 45];
		// Soft decides whether pumps between guest steps send this trail the inverse
		// view-projection.
		trail.Soft = depthFade > 0;
		if (depthFade > 0)
		{
			if (changed || fresh)
			{
				float scale = 1f / depthFade;
				material.SetShaderParameter(TrailDepthFadeScaleName, new Vector4(scale, scale, scale, scale));
			}
			if (fresh || trail.InverseVpSent != _inverseVp.Version)
			{
				trail.InverseVpSent = _inverseVp.Version;
				material.SetShaderParameter(PsInverseViewProjectionName, _inverseVp.Value);
			}
		}
	}

	/// <summary>
	/// Same world handling as for emitters, with the world at +17..+32 and no sorting offset or box
	/// shifting.
	/// </summary>
	void ObserveTrailWorld(uint address, Trail trail, uint owner, int at, ShaderMaterial material, bool fresh)
	{
		Transform3D attached = default;
		trail.Owner = owner;
		bool worldChanged = !trail.HasWorldSample;
		for (int i = 0; i < 16; i++)
		{
			float value = _trailBuffer[at + 17 + i];
			if (trail.RawWorld[i] != value)
			{
				worldChanged = true;
				trail.RawWorld[i] = value;
			}
		}
		if (worldChanged)
		{
			ReadOnlySpan<float> world = trail.RawWorld;
			trail.ExactIdentity4x4 = Engine_FxSystem.IsExactGuestIdentity4x4(world);
			trail.HasWorldSample = Engine_FxSystem.TryDecomposeGuestWorldMatrix(world, out trail.RawEntityWorld, out trail.WorldScale, out trail.RawIdentityBasis);
		}
		uint tick = Engine_TickClock.GuestGameTick;
		if (trail.HasWorldSample
			&& (GameFx.Current?.TryResolveBoneAttachedWorld(owner, trail.RawEntityWorld, trail.RawIdentityBasis, trail.ExactIdentity4x4, out attached) ?? false))
		{
			trail.BoneAttached = true;
			trail.Timeline.Reset(tick, attached, 0f);
			_movingTrails.Add(address);
			ApplyTrailWorld(trail, material, attached, fresh);
			return;
		}
		if (trail.HasWorldSample && !trail.ExactIdentity4x4)
		{
			bool restart = trail.BoneAttached || trail.Timeline.Empty
				|| trail.Timeline.Newest.Origin.DistanceSquaredTo(trail.RawEntityWorld.Origin) > 16f
				|| tick > trail.Timeline.NewestTick && tick - trail.Timeline.NewestTick > 8d;
			if (restart)
			{
				trail.BoneAttached = false;
				trail.Timeline.Reset(tick, trail.RawEntityWorld, 0f);
			}
			else trail.Timeline.Observe(tick, trail.RawEntityWorld, 0f);
			Transform3D drawn = trail.Timeline.Settled
				? trail.RawEntityWorld
				: trail.Timeline.Advance(Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);
			if (trail.Timeline.Settled) _movingTrails.Remove(address);
			else _movingTrails.Add(address);
			ApplyTrailWorld(trail, material, drawn, fresh || worldChanged);
			return;
		}
		trail.BoneAttached = false;
		_movingTrails.Remove(address);
		// An identity world sends the raw rows, resending to a fresh material even when they
		// match.
		if (fresh || worldChanged)
		{
			for (int k = 0; k < 3; k++)
				_trailWorld[k] = new Vector4(trail.RawWorld[k], trail.RawWorld[4 + k], trail.RawWorld[8 + k], trail.RawWorld[12 + k]);
			if (trail.World.Take(_trailWorld) | fresh)
				material.SetShaderParameter(VsMatWorldName, trail.World.Value);
		}
	}

	/// <summary>
	/// Trails that are missing, freed or without a material leave the moving set, since there is
	/// nowhere to send their world.
	/// </summary>
	void AdvanceMovingTrails()
	{
		Transform3D attached = default;
		if (_movingTrails.Count == 0) return;
		_settledTrails.Clear();
		ulong now = Engine_DrawnFrame.NowUsec;
		double drawTick = Engine_DrawnFrame.DrawTick;
		foreach (uint address in _movingTrails)
		{
			if (!_trails.TryGetValue(address, out var trail) || trail.Material == null || !GodotObject.IsInstanceValid(trail.Node))
			{
				_settledTrails.Add(address);
				continue;
			}
			ShaderMaterial material = trail.Material;
			if (trail.BoneAttached)
			{
				if (GameFx.Current?.TryResolveBoneAttachedWorld(trail.Owner, trail.RawEntityWorld, trail.RawIdentityBasis, trail.ExactIdentity4x4, out attached) ?? false)
					ApplyTrailWorld(trail, material, attached, false);
			}
			else if (trail.Timeline.Settled)
				_settledTrails.Add(address);
			else
			{
				Transform3D drawn = trail.Timeline.Advance(now, drawTick);
				ApplyTrailWorld(trail, material, drawn, false);
				if (trail.Timeline.Settled) _settledTrails.Add(address);
			}
		}
		foreach (uint address in _settledTrails)
			_movingTrails.Remove(address);
	}

	/// <summary>
	/// World rows are composed from the drawn transform and sent when they differ or the material
	/// is fresh.
	/// </summary>
	void ApplyTrailWorld(Trail trail, ShaderMaterial material, Transform3D drawnEntity, bool fresh)
	{
		Engine_FxSystem.ComposeGuestMatWorldColumns(drawnEntity, trail.WorldScale, _trailWorld);
		if (trail.World.Take(_trailWorld) | fresh)
			material.SetShaderParameter(VsMatWorldName, trail.World.Value);
	}

	/// <summary>
	/// Position given to unused quads in an uploaded range.
	/// </summary>
	static readonly Godot.Vector3 Parked = new(1e7f, 1e7f, 1e7f);

	/// <summary>Runtime fixed-function axes for guest constants c114/c115.</summary>
	static readonly string FixedAxesDefines = string.Concat(ViewDefines, "\nuniform bool xr_fixed_axes = false;\nuniform vec4 xr_fixed_up = vec4(0.0, 0.0, 1.0, 0.0);\nuniform vec4 xr_fixed_right = vec4(1.0, 0.0, 0.0, 0.0);\n#define XR_VS_CONST(reg_index, reg_value) (xr_fixed_axes && (reg_index) == 114 ? xr_fixed_up : (xr_fixed_axes && (reg_index) == 115 ? xr_fixed_right : (reg_value)))");

	/// <summary>
	/// Shared scratch for Chain; every caller reads it right after filling it.
	/// </summary>
	static readonly List<ShaderMaterial> _chain = new();

	/// <summary>Owners whose particles were drawn this drain.</summary>
	public static readonly HashSet<uint> DrawnOwners = new();

	/// <summary>
	/// Static cache shared by every instance and never cleared; see ModernShader.
	/// </summary>
	static readonly Dictionary<string, Shader> ModernShaders = new();
	const string ModernParticleInclude = "res://src/Engine/fx/fx_guest_particle.gdshaderinc";
	const string ModernTrailInclude = "res://src/Engine/fx/fx_guest_trail.gdshaderinc";
	static readonly StringName ModernTexturesName = "particle_textures";
	static readonly StringName ModernAlphaOutName = "particle_alpha_out";
	static readonly StringName AlphaThresholdName = "xr_alpha_threshold";
	static readonly StringName FixedAxesName = "xr_fixed_axes";
	static readonly StringName FixedUpName = "xr_fixed_up";
	static readonly StringName FixedRightName = "xr_fixed_right";
	static readonly StringName VsFadeInDistanceInfoName = "vs_g_FadeInDistanceInfo";
	static readonly StringName VsFadeOutDistanceInfoName = "vs_g_FadeOutDistanceInfo";
	static readonly StringName VsGlobalAmbientName = "vs_g_GlobalAmbient";
	static readonly StringName VsKeyFrameColorsName = "vs_g_KeyFrameColors";
	static readonly StringName VsKeyFrameScalesSelfIllumFactorStartTimesName = "vs_g_KeyFrameScalesSelfIllumFactorStartTimes";
	static readonly StringName VsKeyFrameGlobalScalesName = "vs_g_KeyFrameGlobalScales";
	static readonly StringName PsTextureStartTimesName = "ps_g_TextureStartTimes";
	static readonly StringName PsTextureStartTimesInvDeltaName = "ps_g_TextureStartTimesInvDelta";
	static readonly StringName PsTextureNumXDivsName = "ps_g_TextureNumXDivs";
	static readonly StringName PsTextureUVScalesName = "ps_g_TextureUVScales";
	static readonly StringName PsDepthFadeScaleName = "ps_g_DepthFadeScale";
	static readonly StringName VsMatWorldName = "vs_g_MatWorld";
	static readonly StringName PsInverseViewProjectionName = "ps_g_InverseViewProjection";

	const string TrailVertexEntry = "TRAILS_VERTEX_SHADER";
	const string DoubleTrailVertexEntry = "DOUBLE_TRAILS_VERTEX_SHADER";
	const string TrailDisplacementVertexEntry = "TRAILS_DISPLACEMENT_VERTEX_SHADER";
	const string DoubleTrailDisplacementVertexEntry = "DOUBLE_TRAILS_DISPLACEMENT_VERTEX_SHADER";
	/// <summary>
	/// Also the marker that ComposeTrail looks for in the composed shader code.
	/// </summary>
	static readonly StringName VertexStreamName = "xr_vertex_stream";
	static readonly StringName TrailFadeInDistanceInfoName = "vs_g_FadeInDistanceInfo";
	static readonly StringName TrailFadeOutDistanceInfoName = "vs_g_FadeOutDistanceInfo";
	static readonly StringName TrailGlobalAmbientName = "vs_g_GlobalAmbient";
	static readonly StringName TrailSelfIllumName = "vs_g_KeyFrameSelfIllumFactorStartTimesScale";
	static readonly StringName TrailParticleTrailPropertiesName = "vs_g_ParticleTrailProperties";
	static readonly StringName TrailCameraZVectorName = "vs_g_CameraZVector";
	static readonly StringName CameraAxisName = "xr_camera_axis";
	static readonly StringName TrailTextureStartTimesName = "ps_g_TextureStartTimes";
	static readonly StringName TrailTextureStartTimesInvDeltaName = "ps_g_TextureStartTimesInvDelta";
	static readonly StringName TrailTextureNumXDivsName = "ps_g_TextureNumXDivs";
	static readonly StringName TrailDepthFadeScaleName = "ps_g_DepthFadeScale";

	/// <summary>One emitter: its mesh, material, retained record and world state.</summary>
	sealed class Group
	{
		public MeshInstance3D Node;
		public ArrayMesh Mesh;
		public ShaderMaterial Material;
		/// <summary>
		/// Signature of the textures in the last composed record; comparing it lets the early exits
		/// in Compose skip an unchanged material.
		/// </summary>
		public ulong TextureSignature;
		/// <summary>
		/// Quads the CPU arrays can hold; it only grows.
		/// </summary>
		public int Capacity;
		/// <summary>
		/// Value of _frames when this group's record was last seen; a lower value on a reshape pass
		/// retires the group.
		/// </summary>
		public long Seen;
		public bool Attached;
		public int SnapshotLength;
		/// <summary>
		/// Hash of the inputs that Constants last sent.
		/// </summary>
		public int StaticHash;
		public uint Owner;
		public bool HasWorldSample, BoneAttached;
		/// <summary>
		/// Null before the first send, so the fade flag always counts as changed the first time.
		/// </summary>
		public bool? DisableDistanceFadeSent;
		public Aabb StatedAabb;
		public Vector3 StatedOrigin;
		public Vector3 AppliedAabbDelta;
		/// <summary>
		/// Override found on the surface at the last Chain call.
		/// </summary>
		public ShaderMaterial Live;
		public bool Displacement;
		public bool Soft;
		/// <summary>
		/// Quads in the current surface; Upload is used only when a fill needs the same number.
		/// </summary>
		public int Allocated;
		public bool InPlace;
		public string Key = string.Empty;
		/// <summary>
		/// -1 matches no result of ShapeOf, so the first compose never takes the shape exit.
		/// </summary>
		public long Shape = -1;
		/// <summary>
		/// -1 before any inverse view-projection has been sent.
		/// </summary>
		public int InverseVpSent = -1;
		public Vector3[] Vertices = Array.Empty<Vector3>();
		public float[] Custom0 = Array.Empty<float>();
		public float[] Custom1 = Array.Empty<float>();
		public int[] Indices = Array.Empty<int>();
		public float[] Snapshot = Array.Empty<float>();
		/// <summary>
		/// The last 16 world floats; any element differing from the drain marks the world as
		/// changed.
		/// </summary>
		public readonly float[] World = new float[16];
		/// <summary>
		/// Interpolates the observed world per guest tick; Settled ends the per-frame advancing.
		/// </summary>
		public readonly Engine_TickTimeline Timeline = new(false);
		public Transform3D RawEntityWorld = Transform3D.Identity;
		public Vector3 WorldScale = Vector3.One;
		public bool RawIdentityBasis = true, ExactIdentity4x4 = true;
		public byte[] VertexBytes = Array.Empty<byte>();
		public byte[] AttributeBytes = Array.Empty<byte>();
		public readonly Engine_ArrayParam Colours = new(), Scales = new(), GlobalScales = new(), UvScales = new(), WorldRows = new();

		/// <summary>
		/// Disposes the parameter holders; the node is freed separately by the caller.
		/// </summary>
		public void Release()
		{
			Colours.Dispose();
			Scales.Dispose();
			GlobalScales.Dispose();
			UvScales.Dispose();
			WorldRows.Dispose();
		}
	}

	/// <summary>One trail: a strip mesh whose points come from a stream texture.</summary>
	sealed class Trail
	{
		public required MeshInstance3D Node;
		public required ArrayMesh Mesh;
		public ShaderMaterial Material;
		public ulong TextureSignature;
		public int Vertices;
		public Godot.ImageTexture Stream;
		public ShaderMaterial SentTo; // the one the constants were sent to, to catch a recompose
		public int StreamWidth;
		public long Seen;
		public bool Displaces;
		public bool CameraAligned;
		/// <summary>
		/// Null until the axis flag has been sent to the current material.
		/// </summary>
		public bool? CameraAxisSent;
		public bool Soft;
		public string Key = string.Empty;
		public long Shape = -1;
		public readonly Engine_ArrayParam Colours = new(), SelfIllum = new(), World = new(), UvScales = new();
		public int InverseVpSent = -1;
		public float[] Snapshot = Array.Empty<float>();
		public byte[] StreamBytes = Array.Empty<byte>();
		public int SnapshotLength;
		public uint Owner;
		public readonly float[] RawWorld = new float[16];
		public readonly Engine_TickTimeline Timeline = new(false);
		public bool HasWorldSample, BoneAttached;
		public Transform3D RawEntityWorld = Transform3D.Identity;
		public Vector3 WorldScale = Vector3.One;
		public bool RawIdentityBasis = true, ExactIdentity4x4 = true;
		public bool? DisableDistanceFadeSent;
	}

	/// <summary>
	/// Trail record: 288 header floats, with the kind at +1 (3 = doubled), points at +3, vertices
	/// at +5, the bank at +7, fades at +12..16, the world at +17..32, the axis at +33..37, the
	/// owner at +38, blend at +42..44, depth fade at +45, textures at +48, keyframes at +56 in
	/// 8-float steps, and slots at +208. These are followed by 8 floats per point.
	/// </summary>
	const int TrailHeader = 288;
	const int TrailPoint = 8;

	bool _reportedStaleTrails;
	uint _lastTrailUsed;
	/// <summary>
	/// Starts as the zero vector, so the first pump counts as a camera move unless the camera's Z
	/// axis is zero.
	/// </summary>
	Vector3 _lastTrailCameraZ;
}
