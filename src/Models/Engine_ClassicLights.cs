using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using Godot;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Host;
using Peldelix.Level;

namespace Peldelix.Models;

// Retail Lights feed, Fixed_EngineDevice_UpdateCurrentLight (3EBCC0) calling Engine_CreateNewLight (363B70).
// Lights end up as MVector3Ends scaled by their power, pointer list at 1437F7DC/0 — the pointers are dead.
// Only DirLight and the spot cone cross the API.
// 588A18 caps at 64: the first 64 by arrival, never sorted, dropped at the end. It is re-queried from the
// engine every frame. A capture's fence frame is a frame retail gave a different light, not proof those
// slots stay through the whole fence.
// There is no standing white fill in either titles raw light feed.
// In Fable Chronicles practice globals at 458F6BC are ambients only and 150 mirrors DirLight.
// Fable 3 uses 256AA50 and off SpeedTree 2603A24, Fable Fortune 24FB610. Both run alongside DirLight
// NOBLOCK + type at 1DDCF60. The raw +48 is 0.35 +4B 0 +4E 200, the constructor stores none of it.
// Fable 3 keeps five, it was six. Removed 14 = 26CF120 3C of 26C92C0/26C92C4 Engine_Space.
// Fable 3 cones read engine +740, Fable Chronicles the per-class 3C. Descriptor +548 typed 458_ERR_NOCONE.
// 584C18 is RRRR, reference here, never written. RAW_KEYS.
public static partial class Engine_ClassicLights
{
	private const int MaxLocalIndex = 256;
	private static readonly Local[] _locals = new Local[MaxLocalIndex];
	private static readonly bool[] _hasLocal = new bool[MaxLocalIndex];
	private static readonly float[] _localRaw = new float[MaxLights * 16];
	private static readonly Cone[] _cones = new Cone[MaxLocalIndex];
	private static readonly bool[] _hasCone = new bool[MaxLocalIndex];

	// One frame, Ems_FillLightRecord across all of them, +28 Radius, +38 RangeScale, +44 Colour+3, +58 ACol.
	// Kept apart, ACol stays on the record, the fourth block stays AE and 4A off the headers.
	private static long _frames;
	// The clean retail pass does not read Godot's ACol alpha and clears the third header column.
	private const int MaxLights = 64;
	private const int MaxSceneLights = 2048;
	private const int SecondViewFirstIndex = 64;
	// 20 floats per light.
	private static readonly float[] _raw = new float[MaxLights * 20];
	private static readonly List<Light> _lights = new(MaxLights);
	public static IReadOnlyList<Light> Lights => _lights;

	public static float[] Replay;
	private static int _rawCount;

	private static bool Fable3 => Engine_Title.Active == Engine_Title.Fable3;

	public static bool TryCone(int index, out Cone cone)
	{
		if (index >= 0 && index < MaxLocalIndex && _hasCone[index])
		{
			cone = _cones[index];
			return true;
		}
		cone = default;
		return false;
	}

	public static bool TryLocal(int index, out Local local)
	{
		if (index >= 0 && index < MaxLocalIndex && _hasLocal[index])
		{
			local = _locals[index];
			return true;
		}
		local = default;
		return false;
	}

	public static bool OwnsSpotMap(in Light light)
	{
		if (light.Type == Light.Spot && light.Shadowed && (!light.Flag337 || !light.Primary)
			&& TryLocal(light.Index, out var local))
		{
			return local.Mapped;
		}
		return false;
	}

	public static void Pump(Camera3D camera)
	{
		_frames++;
		// The title is read once, so one pump never mixes the two paths.
		bool fable3 = Fable3;
		// Lights is rebuilt in place every frame, so a holder of it sees it change.
		_lights.Clear();
		int stride = 20;
		uint n;
		if (Replay is { } frozen)
		{
			// Replay of a captured frame.
			// A teleport-gap tail above 64 can outnumber the primary's 64, so the bind step
			// re-packs from the full set.
			n = (uint)Math.Min(frozen.Length / stride, MaxLights);
			// A partial trailing record in the replay is ignored. Example: 45 floats give 2
			// lights.
			Array.Copy(frozen, _raw, (int)n * stride);
			if (camera != null)
			{
				// The writer may change the light count, and it is bounded by MaxLights.
				n = (uint)Engine_ClassicPlacedLights.Write(_raw, (int)n, MaxLights, camera);
			}
		}
		else
		{
			n = HostBridge.GetClassicLights(_raw);
		}
		_rawCount = (int)n;
		// Under replay no frustum is stored, so InFrustum returns true for every light.
		_frustums.Clear();
		_frustumWords = 0;
		if (Replay == null)
		{
			uint frustumWords = HostBridge.GetSpotFrustums(_frustumRaw);  // 530A60, held on the engine object.
			// The count is clamped so a larger host report cannot index past _frustumRaw.
			_frustumWords = (int)Math.Min(frustumWords, (uint)_frustumRaw.Length);
			// 763DC4 Spot_TestForFrustum, instantiated standalone at the boundary and box-tested by both candidate
			// writers.
			int count = frustumWords >= 1 ? (int)_frustumRaw[0] : 0;
			// An entry is read only if it lies wholly within the words reported. Entry i starts at
			// word 1+i*66 and its planes at +2. A repeated light index overwrites the earlier
			// entry.
			for (int i = 0; i < count && 1 + (i + 1) * FrustumStride <= _frustumWords; i++)
			{
				int header = 1 + i * FrustumStride;
				_frustums[(int)_frustumRaw[header]] =
					(Math.Clamp((int)_frustumRaw[header + 1], 0, FrustumAxes), header + 2);
			}
		}
		// Start-world truth. The direction is supplied by the mod loader.
		Array.Clear(_hasLocal);
		Array.Clear(_hasCone);
		if (Replay == null)
		{
			uint locals = HostBridge.GetClassicLocalLights(_localRaw);
			// 53C2C0 indexing and 53F778/53B7DC matrices. Fable Chronicles reports 29/33 by record index.
			for (int i = 0; i < locals; i++)
			{
				int o = i * 16;
				int idx = (int)_localRaw[o];
				// Indices outside 0..255 are skipped, and a repeated index overwrites the earlier
				// record.
				if (idx is < 0 or >= MaxLocalIndex)
				{
					continue;
				}
				_locals[idx] = new(
					new(_localRaw[o + 1], _localRaw[o + 2], _localRaw[o + 3]),
					new(_localRaw[o + 4], _localRaw[o + 5], _localRaw[o + 6]),
					_localRaw[o + 7] != 0,
					_localRaw[o + 8],
					_localRaw[o + 9],
					_localRaw[o + 10],
					_localRaw[o + 11],
					_localRaw[o + 12]);
				_hasLocal[idx] = true;
				// Cones are stored only for Fable 3. The classic path derives its cone from
				// ConeAngle in PackInto.
				if (fable3)
				{
					_cones[idx] = new(_localRaw[o + 13], _localRaw[o + 14], _localRaw[o + 15]);
					_hasCone[idx] = true;
				}
			}
		}
		// The Zone field is reinterpreted as bits, because a numeric cast would change its value.
		// Field 18 is left for GatherSecondView's dedup, and field 19 is read only for Fable 3.
		for (int i = 0; i < n; i++)
		{
			int o = i * stride;
			// +36/+38/+3C are per-group accumulators over spot members, point work zeroes them first. NOT a
			// direction, a row that read them as one came out (-0.62,0.54,0.57).
			_lights.Add(new(
				new(_raw[o], _raw[o + 1], _raw[o + 2]),
				_raw[o + 3],
				new(_raw[o + 4], _raw[o + 5], _raw[o + 6]),
				_raw[o + 7],
				new(_raw[o + 8], _raw[o + 9], _raw[o + 10]),
				(int)_raw[o + 11],
				_raw[o + 12],
				_raw[o + 13],
				_raw[o + 14],
				(int)_raw[o + 15],
				BitConverter.SingleToUInt32Bits(_raw[o + 16]),
				(int)_raw[o + 17],
				fable3 ? _raw[o + 19] : 0f));
		}
		if (Replay == null && !fable3)
		{
			// This must run after the local-light loop above. That loop's Array.Clear would
			// otherwise wipe the locals this writes at slots 64 to 127, and it also dedups against
			// the first n raw records only.
			GatherSecondView((int)n, stride);
		}
		ModLights = Engine_ModLights.AppendClassic(_lights, 128);
		if (fable3)
		{
			PumpFable3Frame();
			return;
		}

		// 72AAD0 Vectors_Pack_VecsFromLightRecords.
		// Directionals only here.
		// PS_HDR_POINTS 43FCA0. PS1 +30 = 0 (pixel 436B70), +40 zero. 74392C ignores it.
		// Lane order. PS1 +10/+3C are frac counters under the fetch at S53.14+ (1F50F10 NOP 44C3pool row 56,
		// SE0). 43FCA0 steps the low word, 436B70 aliases its fraction sign bit.
		// Container 74 at ~+29C and generic 6 at ~+296, 436B70 appends zero chunks.
		var block = _block;
		int local = 0;
		// Slots that receive no light stay zero.
		Array.Clear(block);
		// The loop walks backwards, so the last directionals in the list take the lowest slots.
		// Past LightsPerDraw, the earliest ones are dropped. With several primary directionals,
		// the earliest one writes register 29 last and wins.
		for (int i = _lights.Count - 1; i >= 0; i--)
		{
			var light = _lights[i];
			if (light.Type == Light.Directional && local < Engine_ClassicRegisters.LightsPerDraw)
			{
				Pack(in light, local++);
				if (light.Primary)
				{
					PackCaster(block, in light);
				}
			}
		}
		// 19 standing (1-OFF), 26-104 await spots (11.1-OFF, PS1 shadow 133).
		Engine_ClassicConstants.SetFrame(
			true, Engine_ClassicRegisters.Ps.LightPositions, block);
		Engine_ClassicConstants.SetFrame(
			false, Engine_ClassicRegisters.Vs.LightPositions, VertexBlock(block));
		// 534564 every place-name record, 531CE0 places int index 11 at world type 9, else 10 with zero origin/range.
		Engine_ClassicSpotShadows.WriteFrameDefaults();
	}

	public static int SecondViewLights { get; private set; }
	public static int ModLights { get; private set; }

	public static (long Frames, int Culled) Counts => (_frames, _lights.Count);

	// 530A60 width 66: first word is the entry count, then per entry the light index, the plane count and
	// 16 planes of 4 floats. Spot_TestForFrustum, Point_TestForFrustum (74B67C), the two culls.
	// Internal to 530A60 (530DDF), so Fable Chronicles (describes 530A60, .data 5718F0) does not compile it.
	// Read on their old DLL's evidence, the loader's encoding is owed. __thiscall three, 2606A8 resets
	// 262FA9C/262F3CC and resolves them at 2606FD / 25B50C. 2608BD / 2606FD, 26CB74 / 25E5B1.
	private const int FrustumStride = 2 + 16 * 4;
	private const int FrustumAxes = (FrustumStride - 2) / 4;  // 16
	// 266418 +14A = plane count, 1225FF0 int. The third is +370. Every one of the default 64 bound one.
	// A spot's hull is a type 7 factory and type 7 does not read the cull (45D6C0 selector 14 never
	// fires), so 743B10 reaches the reject. 74B260 is the point's bounding-sphere cull.
	private static readonly float[] _frustumRaw = new float[1 + MaxLights * FrustumStride];
	// 266418 +2E (index) +3C and +4E pv pairs into 5729C0+854/+858 (262F4AC Count offset).
	// Called from the vtable by 530DDF, which is called from 530DDF's callers. Until both are identified,
	// keyed by light index. The cone path does not read the gate at all (45D6C0 selector 14).
	private static readonly Dictionary<int, (int Planes, int Offset)> _frustums = new();
	private static int _frustumWords;

	// Hash of what the cull runs on, so a recapture can say whether the region held still.
	public static long FrustumHash()
	{
		// This is multiply-then-xor over raw bit patterns, wrapping on overflow and seeded with
		// the word count. Buffers of zeros with different lengths hash apart, and -0 differs from
		// 0.
		long hash = _frustumWords;
		for (int i = 0; i < _frustumWords; i++)
		{
			hash = unchecked((hash * 1099511628211L) ^ BitConverter.SingleToInt32Bits(_frustumRaw[i]));
		}
		return hash;
	}

	// Gribb-Hartmann over the straight planes, re-ordered {near,far,left,right,top,bottom}.
	// side(+1/-1) and planes n = 5 o 15 o 38 o 52 o 1 1 2A a close hull exits before any plane test.
	public static bool InFrustum(int index, Vector3 min, Vector3 max)
	{
		// A light with no frustum entry is never culled.
		if (!_frustums.TryGetValue(index, out var frustum))
		{
			return true;
		}
		for (int p = 0; p < frustum.Planes; p++)
		{
			int o = frustum.Offset + p * 4;
			float a = _frustumRaw[o], b = _frustumRaw[o + 1], c = _frustumRaw[o + 2], d = _frustumRaw[o + 3];
			// This tests the corner furthest along the plane normal. If even that corner gives v <
			// 0, the whole box is outside. Example: a=1, d=-5, x in [0,3] uses x=3, v=-2, culled.
			// Inside here is the non-negative side, the opposite of BoxInView.
			float v = a * (a >= 0 ? max.X : min.X) + b * (b >= 0 ? max.Y : min.Y) + c * (c >= 0 ? max.Z : min.Z) + d;
			if (v < 0)
			{
				return false;
			}
		}
		return true;
	}

	// Every local or spot record, world-identified, disabled included (drawers reject on +2 at 2F30, 538530,
	// 539E60). The bridge itself reads +70 as the COL32_DIRECTIONAL test.
	// GetEngineMultiply, one us once (1DA09B0/1DA09B8).
	private static readonly float[] _block = new float[(Engine_ClassicRegisters.LightBlockRegisters) * 4];

	public static ReadOnlySpan<float> VertexBlock(float[] pixelBlock) =>
		pixelBlock.AsSpan(0, (Engine_ClassicRegisters.Vs.LightBlockEnd - Engine_ClassicRegisters.Vs.LightPositions) * 4);

	// Magnitude clamps at 3 (ClassicShared.fx, 3AD6F3E).
	public static void Pack(in Light light, int slot)
	{
		PackInto(_block, in light, slot);
	}

	// Frame and spot blocks from one light. 171 us straight, the spot own 82 us write this block from scratch.
	// Register bases: positions 0, colours 7, type 14, inverse radii 16, spot directions 18, spot cos 25,
	// spot falloff 27, caster 29, primary light direction 32, screen-space shadow mask 34.
	public static void PackInto(float[] block, in Light light, int slot)
	{
		// Vector fields take one register per slot, and scalar fields pack four slots per
		// register. Example: slot 6 puts its inverse radius at register 17, lane 2. Colours start
		// at register 7, so slot must stay below 7 or positions overwrite colours.
		int lane = slot % 4, register = slot / 4;
		if (light.Type == Light.Directional)
		{
			// 531CE0 most instance pose +18. More places Directional, 534103 0, 52BFC9 from the table.
			// Intensity at Ems+140. Primary tail uses Godot's directional ACol, Chronicles uses table +24.
			var rgb = light.Primary ? Engine_DynamicSkyLighting.ResolveRadiance(light.Colour) : light.Colour;
			var direction = light.Primary ? Engine_DynamicSkyLighting.ResolveGuestTravel(light.Direction) : light.Direction;
			// 28 is the field the engine stores when asked for DirLight's field, so it reaches its own pointer back.
			// Direction -(directional world +28) at 531487, -X, then 74BA4E reads BOTH NxNyNz swapped and negated.
			Set(block, slot, -direction.X, -direction.Y, -direction.Z, 0f);
			Set(block, 7 + slot, rgb.X, rgb.Y, rgb.Z, 0f);
			// -49.0 16.12 (1.23 34A V1y-w same 0.5, RRR 661F20, PS3 horizon-38E451/46E11E).
			Lane(block, 16 + register, lane, 0f);
			Lane(block, 14 + register, lane, 0f);
			// 436B70, PS3 re-walks the code base (3C6AD0/3BA7B8). 36 is the spot-only shadow mask, 74B9EC.
			Set(block, 18 + slot, 0f, 0f, 0f, 0f);
			// These are the same neutral spot values Fable3Group.Clear gives an empty slot.
			Lane(block, 25 + register, lane, -1f);
			Lane(block, 27 + register, lane, 1f);
			Lane(block, 32 + register, lane, light.Flag337 ? 1f : 0f);
			Lane(block, 34 + register, lane, 0f);
			return;
		}

		// A local record's origin takes priority over the record position.
		var origin = TryLocal(light.Index, out var local) ? local.Origin : light.Position;  // +58 shortcut.
		Set(block, slot, origin.X, origin.Y, origin.Z, 1f);
		Set(block, 7 + slot,
			light.Colour.X * light.Intensity,
			light.Colour.Y * light.Intensity,
			light.Colour.Z * light.Intensity, 0f);
		// 560CA0 stores the type here, Ems_Method_CreateALight 531CE0 defaults it to -49.0.
		// 1F40030 followed the store to the decode.
		Lane(block, 14 + register, lane, 1f);
		float range = light.RangeScale * light.Range;  // int 416, the engine _SetRange entry.
		// A zero range writes 0 rather than infinity.
		float inv = range != 0 ? 1f / range : 0f;
		Lane(block, 16 + register, lane, inv);
		if (light.Type == Light.Spot)
		{
			Set(block, 18 + slot, -light.Direction.X, -light.Direction.Y, -light.Direction.Z, 0f);
			// The two start at +485 on both titles.
			// 74B9EC answers +291 first with its own dword and 7240CC answers +3 from
			// descriptor #54. A store at 53F42B uses the same ACol. Neither pass reads -80/-84.
			// 74B9EC scales by 1/(1-cos). 74B9CC takes ACol.xyz from +296, its pixel outer is ACol.y.
			float spotCos = MathF.Cos(light.ConeAngle);
			Lane(block, 25 + register, lane, spotCos);
			Lane(block, 27 + register, lane, 1f - spotCos != 0 ? 1f / (1f - spotCos) : 0f);
			// 36 4=map exists, 9=planned, 2=on, 4=off, 0=never.
			// 0=never (924D120). 4=off, skipped in retail (7398B7, 74B9EC at PS1 +50, PS7 +1D, 744DE8).
			bool primaryRetailShadow = light.Shadowed && light.Flag337 && light.Primary;
			Lane(block, 32 + register, lane, primaryRetailShadow ? 1f : 0f);
			// OwnsSpotMap is false whenever primaryRetailShadow is true, so at most one of these
			// two lanes is 1 for a light.
			Lane(block, 34 + register, lane, OwnsSpotMap(in light) ? 1f : 0f);
		}
		else
		{
			Set(block, 18 + slot, 0f, 0f, 0f, 0f);
			Lane(block, 25 + register, lane, -1f);
			Lane(block, 27 + register, lane, 1f);
			Lane(block, 32 + register, lane, 0f);
			Lane(block, 34 + register, lane, 0f);
		}
	}

	// The directional also keeps its caster copy at PS1 +40. Feeding only the consumed upright block left the
	// shadow buffer on whatever the pass had held, and 519C02 names 089B4FC4 (the generic 8F575A75, 2917606 [33])
	// among the missing DIRECTIONAL_* bindings. Guest travel convention a few lines above.
	public static void PackCaster(float[] block, in Light light)
	{
		// Only a primary directional goes through ResolveGuestTravel. Any other light's direction
		// is used as given.
		var direction = light.Type == Light.Directional && light.Primary
			? Engine_DynamicSkyLighting.ResolveGuestTravel(light.Direction)
			: light.Direction;
		Set(block, 29, -direction.X, -direction.Y, -direction.Z, 0f);
	}

	private static void Set(float[] block, int register, float x, float y, float z, float w)
	{
		int o = register * 4;
		block[o] = x;
		block[o + 1] = y;
		block[o + 2] = z;
		block[o + 3] = w;
	}

	private static void Lane(float[] block, int register, int lane, float value)
	{
		block[register * 4 + lane] = value;
	}

	// Fable 3 only. 0x10070D34 is @49.0,0,-49.0 (9B884C/885C, 13.7-DC/E6, 2C-OFF 8/48).
	// The fill is NOT theory, OFF 4C62-1B62 constructs 0x25E88950 world=10 inside Ems_Method_SetEnvironmentLighting,
	// called on 25E83783 per zone (9A4E59, 8B7, 98D, E30). D3D 262318C1 is 48-58-E4 one-way.
	// Same condition that holds the point work (9708F0). Replaces the base pose, not appended.
	public static IReadOnlyList<int> Fable3FrameGroup => _frameIndices;
	public static (Fable3Group.Key Key, int Registers) Fable3Frame { get; private set; }

	private static readonly List<Light> _frameSet = new(MaxLights);
	private static readonly float[] _block3 = new float[Fable3Group.PixelRegisters * 4];
	private static readonly List<Light> _frameGroup = new(Fable3Group.MaxLights);
	private static readonly List<int> _frameIndices = new(Fable3Group.MaxLights);
	private static readonly Fable3Group.Stated[] _frameStated = new Fable3Group.Stated[Fable3Group.MaxLights];

	private static void PumpFable3Frame()
	{
		// 9F2940 pixel, 9F0366 vertex. Top-of-list, sorted by pointer index
		// (55,59,61), op 3. Not recency, direction-oblivious (52 turned to 90 deg, unchanged). 879145 Z compare canceled.
		// All locals enumerate at once (stride 72, 24 header + 8x6 refs). Fixed slots pinned or degenerate.
		_frameSet.Clear();
		// Only directionals enter, so Count reports zero points and spots here and Select finds
		// none of either.
		foreach (var light in _lights)
		{
			if (light.Type == Light.Directional)
			{
				_frameSet.Add(light);
			}
		}
		// Empty placed slots aliased with scene 50 on Fortune.
		// The clean/core scene writers above 2047 are disputed, so tails above that remain unavailable.
		var key = Fable3Group.Count(_frameSet);
		Fable3Group.Select(_frameSet, _frameGroup);
		_frameIndices.Clear();
		for (int i = 0; i < _frameGroup.Count; i++)
		{
			_frameIndices.Add(_frameGroup[i].Index);
			// _frameStated is indexed by group position, at most MaxLights entries.
			_frameStated[i] = StatedOf(_frameGroup[i]);
		}
		int blockRegisters = Fable3Group.PackGroup(_block3, _frameGroup, _frameStated);
		Fable3Frame = (key, blockRegisters);
		Engine_ClassicConstants.SetFrame(true, Engine_ClassicRegisters.Ps.LightPositions, _block3.AsSpan(0, Fable3Group.PixelRegisters * 4));
		// The vertex block is the first 36 of the 40 pixel registers.
		Engine_ClassicConstants.SetFrame(false, Engine_ClassicRegisters.Vs.LightPositions, _block3.AsSpan(0, Fable3Group.VertexRegisters * 4));
	}

	public static Fable3Group.Stated StatedOf(in Light light)
	{
		bool hasLocal = TryLocal(light.Index, out var local);
		var origin = hasLocal ? local.Origin : light.Position;
		if (!TryCone(light.Index, out var cone))
		{
			float cos = MathF.Cos(light.ConeAngle);
			// The fallback InvRange uses Range alone, because PackSlot multiplies by 1/RangeScale
			// later. Example: Range 10, RangeScale 2 gives 0.1 here and 0.05 in the block, the
			// same as PackInto's 1/(RangeScale*Range).
			cone = new(cos, 1f - cos != 0 ? 1f / (1f - cos) : 0f, light.Range != 0 ? 1f / light.Range : 0f);
		}
		// Mapped can be true only when a local record exists.
		return new(origin, hasLocal && local.Mapped, cone);
	}

	// 531CE0 defaults 48.0 in one AND out the next, word not std::vector.
	// BARE, after only two spots writes -1 to this 8 (744DE8, La=0). Live 17F8249 compares 256E03A. Bound.
	public readonly record struct Light(
		Vector3 Position,
		float Radius,
		Vector3 Colour,
		float Intensity,
		Vector3 Direction,
		int Type,
		float Range,
		float ConeAngle,
		float RangeScale,
		int Flags,
		uint Zone,
		int Index,
		float ColourW = 0)
	{
		public const int Point = 8;
		public const int Spot = 9;
		public const int Directional = 10;

		public Vector3 Position { get; init; } = Position;
		public float Radius { get; init; } = Radius;
		public Vector3 Colour { get; init; } = Colour;
		public float Intensity { get; init; } = Intensity;
		public Vector3 Direction { get; init; } = Direction;
		public int Type { get; init; } = Type;
		public float Range { get; init; } = Range;
		public float ConeAngle { get; init; } = ConeAngle;
		public float RangeScale { get; init; } = RangeScale;
		public int Flags { get; init; } = Flags;
		public uint Zone { get; init; } = Zone;
		public int Index { get; init; } = Index;
		// The fourth half of the ACol record (engine +5C..+5F), Fable 3 only.
		// Godot's Ems_FillLightRecord clears it on all 31 slots, it is the second filler's
		// sentinel, not an authoring value.
		public float ColourW { get; init; } = ColourW;
		// 1DA4234 ORs 1 per bound line, 0F710F4 reads 2 from +485 to compose directional +49C..+4A1. 74B9CC ORs 2.
		// Shadow pass 8 what 44F750's `& ~4` kills. Primary 8, 458CC0 exists and 2607B9's test falls through onto 624C60.
		public bool Casts => (Flags & 1) != 0;
		public bool Flag337 => (Flags & 2) != 0;
		public bool NoShadow => (Flags & 4) != 0;
		public bool Primary => (Flags & 8) != 0;
		/// <summary>
		/// Flags 1|4 give Casts without Shadowed, because NoShadow overrides.
		/// </summary>
		public bool Shadowed => Casts && !NoShadow;
		public bool Static => (Flags & 16) != 0;
	}
	public readonly record struct Cone(float Cos, float Falloff, float InvRange)
	{
		public float Cos { get; init; } = Cos;
		public float Falloff { get; init; } = Falloff;
		public float InvRange { get; init; } = InvRange;
	}
	public readonly record struct Local(Vector3 Origin, Vector3 Direction, bool Mapped, float FovY, float Near, float Far, float Bias, float Slope)
	{
		public Vector3 Origin { get; init; } = Origin;
		public Vector3 Direction { get; init; } = Direction;
		public bool Mapped { get; init; } = Mapped;
		// +38/+3C/+40/+42. The first maps the cone to one UV square (534FBC), the other three feed
		// 524F70's LocalLightProj. Measured 60/0.125/262/0.0005, identical across four level groups.
		public float FovY { get; init; } = FovY;
		public float Near { get; init; } = Near;
		public float Far { get; init; } = Far;
		// +44/+46: +46 =0.05, +48=0 while 35.1-OFF read -1150 = 55 (88.5-OFF).
		// 534E30 assigns RasterStateCache_10FAFAC4 (movable_root/Core.cs). 4C454 died at 3F2E68.
		public float Bias { get; init; } = Bias;
		// +12C..+138 (same local block). 4A5EE count 6, 4F190 = 1/(1+-a).
		public float Slope { get; init; } = Slope;
	}

	// Ears 12/13 apart, orientation 348/349.
	public static float[] RawLights()
	{
		// This holds only this frame's primary records, never second-view or mod lights.
		var copy = new float[_rawCount * 20];
		Array.Copy(_raw, copy, copy.Length);
		return copy;
	}

	// --- Half 2: the second view ---
	// 64 slots, pinned by 4F9A/538530 cmp 100. Split-only; the first pump runs before Views has realised
	// a second camera 42 us later, so this is not the stage that sees the flag.
	private static readonly float[] _scene = new float[MaxSceneLights * 36];
	private static readonly HashSet<uint> _active = new();
	private static readonly List<(float, int, float)> _second = new();

	private static void GatherSecondView(int activeCount, int stride)
	{
		SecondViewLights = 0;
		// SecondViewLights stays 0 when there is no valid second camera.
		if (!Engine_Views.Split || Engine_Views.Second is not { } second || !GodotObject.IsInstanceValid(second))
		{
			return;
		}
		uint count = HostBridge.GetClassicSceneLights(_scene);
		if (count == 0)
		{
			return;
		}
		// Whatever the first camera already carries, deduplicated by record address like real scene_root/Core.cs.
		_active.Clear();
		for (int i = 0; i < activeCount; i++)
		{
			// Records are matched by the bit pattern of field 18, not by numeric value.
			_active.Add(BitConverter.SingleToUInt32Bits(_raw[i * stride + 18]));
		}
		var position = second.GlobalPosition;
		// 9C7DEB1 (Fable Chronicles) calls a helper 3B30CE0 with 16 mm^2 and compares the distance against
		// 16-OFF (4A7934/53F606), 8-OFF (539F76). 3B30CE0 has no reference left to read, so the axis below
		// is a guess and the 16.0 handed to it unsupported. The final .w is 256, not a radius. Stated
		// rather than implemented.
		var converted = new Vector3(-position.X, position.Z, position.Y);
		var frustum = second.GetFrustum();
		// All first, keep 64 nearest, matching the enumerator's unsorted prefix (captures/classic/50-scene-lights.md).
		_second.Clear();
		for (int i = 0; i < count; i++)
		{
			int o = i * 36;
			if (_active.Contains(BitConverter.SingleToUInt32Bits(_scene[o + 18])))
			{
				continue;
			}
			var at = new Vector3(_scene[o + 20], _scene[o + 21], _scene[o + 22]);
			float distance = at.DistanceTo(converted);
			// 192 is real in the captured tail, handed in as cull magnitude. 24.0 is constant.
			float cull = MathF.Min(_scene[o + 23], 1000f);
			if (cull > 0 && distance >= cull)
			{
				continue;
			}
			// Strength is clamped to 0..2 before any fade.
			float strength = Math.Clamp(_scene[o + 26] * _scene[o + 25] + 1, 0, 2);
			if (_scene[o + 24] > 0)
			{
				// This fades linearly over the last _scene[o+24] units before the cull distance.
				// Example: cull 100, width 20, distance 90 gives a factor of 0.5. With cull at or
				// below 0 the factor clamps to 0, and the power test then drops the light.
				strength *= Math.Clamp((cull - distance) / _scene[o + 24], 0, 1);
			}
			var power = new Vector3(_scene[o + 4], _scene[o + 5], _scene[o + 6]);
			// This drops near-black lights, or lights whose strength faded them, where the scaled
			// length is at or below 0.01.
			if (power.LengthSquared() <= 1e-4f || power.LengthSquared() * strength * strength <= 1e-4f)
			{
				continue;
			}
			// 524F70 Ems_BuildLowLocalLightProjTexture builds box 256050/256058 then an ortho at +155040.
			// The swizzle is mine: expressing the light's box in my space reflects X, handedness.
			var hidden = new Vector3(-_scene[o + 30], _scene[o + 29], _scene[o + 28]);
			var xfar = new Vector3(-_scene[o + 27], _scene[o + 32], _scene[o + 31]);
			if (!BoxInView(frustum, hidden, xfar))
			{
				continue;
			}
			_second.Add((distance, o, strength));
		}
		// The list is sorted only when more than 64 lights survive. Otherwise enumeration order is
		// kept. List.Sort is not stable, so lights at equal distance may swap.
		if (_second.Count > SecondViewFirstIndex)
		{
			_second.Sort((a, b) => a.Item1.CompareTo(b.Item1));
		}
		// Rewrite slots 64+ only, 0-63 stay the clean pass (useLightMap = slot != 4 in Ems_Method_AddToBatches).
		// Pinned third-group entry typed 1 never renders, 56.6 typed 0 and full strength. In ChronoPopup 4F9A
		// fires three points, spots 0, and 175 never since booted. In the sand canyon it stops short, unmade.
		int slot = SecondViewFirstIndex;
		foreach (var (_, o, strength) in _second)
		{
			// At most 64 lights are added, at indices 64 to 127.
			if (slot >= SecondViewFirstIndex * 2)
			{
				break;
			}
			if (slot < MaxLocalIndex)  // INDEXED type 10 ignores origin too, 74B67C culls at Matrix_0249EA80+12.
			{
				_locals[slot] = new(new(_scene[o + 20], _scene[o + 21], _scene[o + 22]),
					new(_scene[o + 8], _scene[o + 9], _scene[o + 10]), false, 0, 0, 0, 0, 0);
				_hasLocal[slot] = true;
			}
			_lights.Add(new(
				new(_scene[o + 0], _scene[o + 1], _scene[o + 2]),
				_scene[o + 3],
				new(_scene[o + 4], _scene[o + 5], _scene[o + 6]),
				strength,
				new(_scene[o + 8], _scene[o + 9], _scene[o + 10]),
				(int)_scene[o + 11],
				_scene[o + 12],
				_scene[o + 13],
				_scene[o + 14],
				(int)_scene[o + 15],
				BitConverter.SingleToUInt32Bits(_scene[o + 16]),
				slot++));
		}
		SecondViewLights = slot - SecondViewFirstIndex;
	}

	// Godot's frustum is a plane array in (N, d) form, inside where Dot(N, v) + d <= 0. The hull is e+-7(right, y)
	// and its hidden/xfar are the vertex struct's +B0/+DC.
	private static bool BoxInView(Godot.Collections.Array<Plane> frustum, Vector3 min, Vector3 max)
	{
		foreach (var plane in frustum)
		{
			var n = plane.Normal;
			// This takes the corner least along the normal. If even that one has positive
			// distance, the box is wholly outside. An empty plane array keeps every box.
			var corner = new Vector3(n.X > 0 ? min.X : max.X, n.Y > 0 ? min.Y : max.Y, n.Z > 0 ? min.Z : max.Z);
			if (plane.DistanceTo(corner) > 0f)
			{
				return false;
			}
		}
		return true;
	}

	// Grouped light block: up to eight lights, directionals first, then points, then spots.
	public static partial class Fable3Group
	{
		public const int MaxLights = 8;
		public const int PixelRegisters = 40;
		public const int VertexRegisters = 36;
		public const int Positions = 0;
		public const int Colors = 8;
		public const int Type = 16;
		public const int InvRadii = 18;
		public const int SpotDirections = 20;
		public const int SpotCos = 28;
		public const int SpotFalloff = 30;
		public const int PrimaryLightDirection = 32;
		public const int ScreenSpaceShadowMask = 36;
		public const int SpotLightShadowMask = 38;

		private static readonly int[] Order = { Light.Directional, Light.Point, Light.Spot };
		private static readonly Comparer<Light> Ascending = Comparer<Light>.Create((a, b) => a.Index.CompareTo(b.Index));
		private static readonly Comparer<Light> Descending = Comparer<Light>.Create((a, b) => b.Index.CompareTo(a.Index));

		public static Key Count(IReadOnlyList<Light> set)
		{
			int points = 0;
			int spots = 0;
			foreach (var light in set)
			{
				if (light.Type == Light.Point)
				{
					points++;
				}
				else if (light.Type == Light.Spot)
				{
					spots++;
				}
			}
			return new(points, spots, set.Count);
		}

		public static void Select(IReadOnlyList<Light> set, List<Light> into)
		{
			into.Clear();
			foreach (int type in Order)
			{
				int start = into.Count;
				foreach (var light in set)
				{
					if (light.Type == type)
					{
						into.Add(light);
					}
				}
				into.Sort(start, into.Count - start, Ascending);
				if (into.Count >= MaxLights)
				{
					into.RemoveRange(MaxLights, into.Count - MaxLights);
					break;
				}
			}
			// Type order only decides who survives the cut at MaxLights. The final group is
			// ordered by Index descending whatever the type, so with 6 directionals and 5 points,
			// the 2 lowest-index points are kept and then everything is re-sorted by index.
			into.Sort(Descending);
		}

		public static int BlockCount(IReadOnlyList<Light> slots)
		{
			int directionals = 0;
			foreach (var light in slots)
			{
				if (light.Type == Light.Directional)
				{
					directionals++;
				}
			}
			// A lone non-directional light counts as 2, and an empty list gives 0.
			if (slots.Count != 1 || directionals == 1)
			{
				return slots.Count;
			}
			return 2;
		}

		/// <summary>
		/// The block needs at least PixelRegisters*4 floats. Position w is set to 1 and spot
		/// cos/falloff to -1/1 for all eight slots.
		/// </summary>
		public static void Clear(Span<float> block)
		{
			block.Slice(0, PixelRegisters * 4).Clear();
			for (int slot = 0; slot < MaxLights; slot++)
			{
				block[slot * 4 + 3] = 1f;
				block[(SpotCos + slot / 4) * 4 + slot % 4] = -1f;
				block[(SpotFalloff + slot / 4) * 4 + slot % 4] = 1f;
			}
		}

		public static void PackSlot(Span<float> block, in Light light, in Stated stated, int slot)
		{
			int register = slot / 4;
			int lane = slot % 4;
			if (light.Type == Light.Directional)
			{
				SetRegister(block, slot, -light.Direction.X, -light.Direction.Y, -light.Direction.Z, 0f);
				SetRegister(block, Colors + slot, light.Colour.X, light.Colour.Y, light.Colour.Z, light.ColourW);
				SetRegister(block, SpotDirections + slot, 0f, 0f, 0f, 0f);
				SetLane(block, InvRadii + register, lane, 0f);
				SetLane(block, Type + register, lane, 0f);
				SetLane(block, ScreenSpaceShadowMask + register, lane, light.Flag337 ? 1f : 0f);
				SetLane(block, SpotLightShadowMask + register, lane, 0f);
				SetLane(block, SpotCos + register, lane, -1f);
				SetLane(block, SpotFalloff + register, lane, 1f);
				return;
			}
			// Other types leave the slot with whatever was there before.
			if (light.Type != Light.Point && light.Type != Light.Spot)
			{
				return;
			}
			float intensity = light.Intensity;
			SetRegister(block, slot, stated.Origin.X, stated.Origin.Y, stated.Origin.Z, 1f);
			SetRegister(block, Colors + slot,
				light.Colour.X * intensity,
				light.Colour.Y * intensity,
				light.Colour.Z * intensity,
				light.ColourW * intensity);
			// A zero RangeScale writes an inverse radius of 0.
			float invScale = light.RangeScale != 0 ? 1f / light.RangeScale : 0f;
			SetLane(block, InvRadii + register, lane, invScale * stated.Cone.InvRange);
			SetLane(block, Type + register, lane, 1f);
			if (light.Type == Light.Point)
			{
				SetRegister(block, SpotDirections + slot, 0f, 0f, 0f, 0f);
				SetLane(block, ScreenSpaceShadowMask + register, lane, 0f);
				SetLane(block, SpotLightShadowMask + register, lane, 0f);
				SetLane(block, SpotCos + register, lane, -1f);
				SetLane(block, SpotFalloff + register, lane, 1f);
				return;
			}
			SetRegister(block, SpotDirections + slot, -light.Direction.X, -light.Direction.Y, -light.Direction.Z, 0f);
			bool primaryShadow = stated.Mapped && light.Flag337 && light.Primary;
			SetLane(block, ScreenSpaceShadowMask + register, lane, primaryShadow ? 1f : 0f);
			// The primary screen-space mask and the spot map mask exclude each other.
			SetLane(block, SpotLightShadowMask + register, lane, stated.Mapped && !primaryShadow ? 1f : 0f);
			SetLane(block, SpotCos + register, lane, stated.Cone.Cos);
			SetLane(block, SpotFalloff + register, lane, stated.Cone.Falloff);
		}

		/// <summary>
		/// Writes a selected group into a cleared block, slot by slot in group order, with the
		/// primary light's direction in PrimaryLightDirection. Returns the group's block count.
		/// </summary>
		public static int PackGroup(Span<float> block, IReadOnlyList<Light> group, ReadOnlySpan<Stated> stated)
		{
			Clear(block);
			int count = Math.Min(Math.Min(group.Count, MaxLights), stated.Length);
			for (int slot = 0; slot < count; slot++)
			{
				PackSlot(block, group[slot], stated[slot], slot);
				if (group[slot].Primary)
				{
					SetRegister(block, PrimaryLightDirection, -group[slot].Direction.X, -group[slot].Direction.Y, -group[slot].Direction.Z, 0f);
				}
			}
			return BlockCount(group);
		}

		private static void SetRegister(Span<float> block, int register, float x, float y, float z, float w)
		{
			int o = register * 4;
			block[o] = x;
			block[o + 1] = y;
			block[o + 2] = z;
			block[o + 3] = w;
		}

		private static void SetLane(Span<float> block, int register, int lane, float value)
		{
			block[register * 4 + lane] = value;
		}

		public readonly record struct Stated(Vector3 Origin, bool Mapped, Cone Cone);

		public readonly record struct Key(int Points, int Spots, int Total)
		{
			/// <summary>
			/// Points take 6 bits at 14, Spots 6 bits at 20, and Total sits unmasked at 26, so a
			/// total of 64 or more shifts out of range. Example: 2 points, 1 spot, total 3 gives
			/// 0x8000 | 0x100000 | 0xC000000 = 0xC108000.
			/// </summary>
			public uint Bits => (uint)(((Points << 14) & 0xFC000) | ((Spots << 20) & 0x3F00000) | (Total << 26));
		}
	}
}
