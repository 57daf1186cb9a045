/*
 * Turns authored light records in GDB views into Godot OmniLight3D and SpotLight3D nodes for
 * placed level records. Spawn calls ResolvePlacements, which reads each record with TryRead,
 * places its lights at model dummies or fabricated flame positions, and merges nearby compatible
 * point lights. Spawn then has Build create one node per surviving instance and registers it with
 * the light table, zones, flicker and FxRegistry. Raw authored values are stamped on each node as
 * metadata, so ReloadConfig and RefreshAllLightScales can later recompute energy, range and fade
 * from the lazily cached config values. AddLightsAt samples the registered nodes to light a probe,
 * through a cache rebuilt every few frames.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Level;
namespace Peldelix.Lighting;

/// <summary>
/// Shared level-light discovery and construction: a placed record becomes the Godot light sources it authors.
/// </summary>
public static class Engine_LevelLights
{
	/// <summary>
	/// One light as read from data: colour is 0-1 per channel, the half angle is already in
	/// radians, and an empty Dummy means the light sits at the placement itself rather than at a
	/// model dummy. TryRead only sets CastShadows for spot lights; fabricated torches set
	/// IsSyntheticFlame.
	/// </summary>
	public readonly record struct LightPlacement(Vector3 ColourLinear, float Intensity, float Range, int Type,
		float HalfAngleRadians, float FadeDistance, float FadeRange, bool CastShadows,
		bool Active, string Dummy,
		float FlickerRate, float FlickerBrightnessRange, float FlickerRadiusRange,
		bool IgnoreZoning = false,
		// Our fabricated flame torch, NOT authored GDB data. A distinct marker so a real authored omni is never
		// mistaken for one.
		bool IsSyntheticFlame = false);

	/// <summary>
	/// A light resolved to a world transform. Index is its slot within Entity and LightKey packs
	/// both; after clustering, Transform may be moved to a cluster centre while the seed's other
	/// data is kept.
	/// </summary>
	public readonly record struct ResolvedLightInstance(
		uint Entity,
		int Index,
		ulong LightKey,
		LightPlacement Light,
		Transform3D Transform,
		string EntityName);

	/// <summary>
	/// Field and component identifiers matched as opaque keys against GDB records through
	/// Engine_LevelFx.Inherited.
	/// </summary>
	public const uint GraphicAppearanceLightComponent = 0xBB61B654u;
	public const uint Colour = 0xB76325F5u;
	public const uint Red = 0x3A232172u;
	public const uint Green = 0x608C9792u;
	public const uint Blue = 0xB1911CC9u;
	public const uint Intensity = 0x8F89F9D4u;
	public const uint Range = 0xF21E235Cu;
	// 1 SPOT / 2 POINT.
	public const uint LightType = 0x141A09CBu;
	public const uint HalfAngleDegrees = 0x25ECC30Eu;
	public const uint FadeDistance = 0x38B010EAu;
	public const uint FadeRange = 0x7505C7FAu;
	public const uint CastShadows = 0x63200437u;
	public const uint InitialActive = 0xFA11F9CDu;
	public const uint AttachToEntityPosition = 0x84886409u;
	public const uint IgnoreZoning = 0x59732763u;
	public const uint FlickeringBrightnessRange = 0xB6EE59FFu;
	public const uint FlickeringRadiusRange = 0x553EE81Au;
	public const uint FlickeringRate = 0x5CD3FCE3u;
	/// <summary>
	/// Base dummy name searched in a record's model; ResolvePlacements also tries numbered variants
	/// with the digits 1 to 7 appended.
	/// </summary>
	public const string LightDummy = "Prop.Layout.Light";
	// Fixture-local lantern/torch clusters carry multiple authored omni lights on the same sconce, brazier or
	// torch head. Keep the serialised records, but combine lights that form the same local pool.
	public const float FlameClusterRadius = 1.35f;
	/// <summary>
	/// Compared against squared horizontal distance when clustering. FlameClusterRadius is also the
	/// largest allowed range ratio in AreLightsClusterCompatible, so ranges 5 and 6.75 may merge
	/// but 5 and 7 may not.
	/// </summary>
	public const float FlameClusterRadiusSq = FlameClusterRadius * FlameClusterRadius;
	public const float FlameClusterMaxVertical = 0.75f;
	/// <summary>
	/// A reference whose Raw equals this value, or zero, is treated as having no target.
	/// </summary>
	public const uint NullHash = 0x811C9DC5u;
	/// <summary>
	/// Classic fallback intensity when a record has no intensity field, and the fallback for any
	/// node that lacks the raw-intensity metadata.
	/// </summary>
	public const float DefaultIntensity = 16f;

	// Classic's authored brightness is the game's own scale. Modern's default is softer.
	public const float DefaultModernIntensity = 1.05f;
	public const float ModernBaseEnergyScale = 2.0f;
	public const float ModernBaseReachScale = 1.5f;
	public const float DefaultVolumetricFogScale = 5f;
	public const int LightTypeSpot = 1;
	public const int LightTypePoint = 2;
	/// <summary>
	/// Every node Spawn has created, pruned of freed nodes lazily. Locking this list also guards
	/// the sample cache fields below.
	/// </summary>
	private static readonly List<Godot.Light3D> FxRegistry = new();
	/// <summary>
	/// Metadata keys stamped at Build time so later config changes can recompute scaled values from
	/// the authored ones.
	/// </summary>
	public const string AuthoredRangeMeta = "peldelix_authored_range";
	public const string RawIntensityMeta = "raw_intensity";
	public const string RawRangeMeta = "raw_range";
	public const string RawFadeDistanceMeta = "raw_fade_distance";
	public const string RawFadeRangeMeta = "raw_fade_range";
	/// <summary>
	/// Global range multiplier applied on top of the authored range; ApplyRangeScale pushes a
	/// change onto existing lights.
	/// </summary>
	public static float RangeScale = 1f;
	/// <summary>
	/// Sample buffer reused between rebuilds; it grows when the registry outgrows it and is never
	/// shrunk.
	/// </summary>
	private static FxLightSample[] _fxLightSamples = new FxLightSample[256];
	private static int _fxLightCacheCount;
	/// <summary>
	/// ulong.MaxValue marks the sample cache as stale, forcing the next AddLightsAt to rebuild.
	/// </summary>
	private static ulong _fxLightCacheFrame = ulong.MaxValue;
	/// <summary>
	/// Records that produced model lights, accumulated across every Spawn call and read by
	/// IsLampHost.
	/// </summary>
	private static readonly HashSet<uint> HostRecords = new();

	static Engine_LevelLights()
	{
		// Any config change reruns ReloadConfig, which clears the cached settings and refreshes
		// every registered light.
		Engine_PeldelixConfig.OnConfigChanged += (_, _) => ReloadConfig();
	}

	/// <summary>
	/// Build one placed record's graphic light from the parsed GDB semantics, or return false when it
	/// is not a point/spot light.
	/// </summary>
	public static bool TryRead(uint entity, List<GdbView> views, out LightPlacement light)
	{
		// Every rejection path leaves light as default.
		light = default;
		GdbField? lightRef = Engine_LevelFx.Inherited(views, entity, GraphicAppearanceLightComponent, GdbFieldType.Reference);
		// Fails when the component reference is missing, zero or the null hash.
		if (lightRef is not { Raw: not 0u and not NullHash }) return false;
		uint lightRecord = lightRef.Value.Raw;
		// A missing type falls back to 0, which is neither point nor spot, so the record is
		// rejected.
		int type = ReadInt(views, lightRecord, LightType, 0);
		if (type != LightTypePoint && type != LightTypeSpot) return false;   // area light: not a point fixture

		float range = ReadFloat(views, lightRecord, Range, 0f);
		// NaN, infinite, zero and negative ranges all reject the light.
		if (!float.IsFinite(range) || range <= 0f) return false;

		// White is used when the record names no colour.
		Vector3 colour = new(1f, 1f, 1f);
		GdbField? colourRef = Engine_LevelFx.Inherited(views, lightRecord, Colour, GdbFieldType.Reference);
		if (colourRef is { Raw: not 0u and not NullHash } field)
		{
			// Each channel is 0-255 divided by 255 and defaults to full, so a missing Red yields
			// 1.0 and a Red of 128 yields about 0.502.
			colour = new Vector3(
				ReadInt(views, field.Raw, Red, 255) / 255f,
				ReadInt(views, field.Raw, Green, 255) / 255f,
				ReadInt(views, field.Raw, Blue, 255) / 255f);
		}

		// An attached light gets an empty Dummy below, which makes ResolvePlacements emit it once
		// at the placement transform.
		bool attach = ReadBool(views, lightRecord, AttachToEntityPosition, false);
		// The intensity default follows the lighting model active at read time, so the same record
		// can resolve to 16 or 1.05.
		float defaultIntensity = Engine_LightingFrame.ModernModel ? DefaultModernIntensity : DefaultIntensity;
		light = new LightPlacement(
			colour,
			ReadFloat(views, lightRecord, Intensity, defaultIntensity),
			range,
			type,
			ReadFloat(views, lightRecord, HalfAngleDegrees, 0f) * MathF.PI / 180f,
			ReadFloat(views, lightRecord, FadeDistance, 0f),
			ReadFloat(views, lightRecord, FadeRange, 0f),
			type == LightTypeSpot && ReadBool(views, lightRecord, CastShadows, false),
			ReadBool(views, lightRecord, InitialActive, true),
			attach ? string.Empty : LightDummy,
			ReadFloat(views, lightRecord, FlickeringRate, 0f),
			ReadFloat(views, lightRecord, FlickeringBrightnessRange, 0f),
			ReadFloat(views, lightRecord, FlickeringRadiusRange, 0f),
			ReadBool(views, lightRecord, IgnoreZoning, false));
		return true;
	}

	public static void ApplyRangeScale()
	{
		// Bumped before the ranges change so caches keyed on the generation revalidate.
		LightMetaGeneration++;
		lock (FxRegistry)
		foreach (var light in FxRegistry)
		{
			// Freed nodes are skipped but left in the registry; SnapshotLights and AddLightsAt
			// prune them.
			if (!GodotObject.IsInstanceValid(light) || !light.HasMeta(AuthoredRangeMeta)) continue;

			float authored = (float)light.GetMeta(AuthoredRangeMeta);
			// Example: authored range 10 with RangeScale 1.5 gives an OmniRange of 15.
			if (light is OmniLight3D omni) omni.OmniRange = authored * RangeScale;
			else if (light is SpotLight3D spot) spot.SpotRange = authored * RangeScale;
		}
	}

	public static void ComputeEffectiveLightValues(
		float rawIntensity,
		float rawRange,
		bool isIndoorLight,
		out float baseEnergy,
		out float authoredRange)
	{
		// Indoor lights outside an entered interior take the separate building brightness and reach scales.
		bool buildingLightScale = !Engine_LightingFrame.CurrentInterior && isIndoorLight;
		// Modern doubles energy over the authored value; Classic keeps it unchanged.
		float globalScale = Engine_LightingFrame.ModernModel ? ModernBaseEnergyScale : 1f;
		// Classic keeps the authored game values; Modern applies its calibrated reach.
		float baseReachScale = Engine_LightingFrame.ModernModel
			? AndroidLeanModern.LampReach(ModernBaseReachScale) : 1f;
		// Example in Modern with PlacedScale 1 and an indoor light seen from outside with a
		// building light scale of 0.5: 2 * 1 * 0.5 = 1, so raw intensity 16 stays 16.
		float energyScale = globalScale * PlacedScale * (buildingLightScale ? BuildingInteriorLightScale : 1f);
		// Classic uses 1 here, so its reach is just raw range times PlacedRange and, when
		// applicable, the building reach scale.
		float reachScale = baseReachScale * PlacedRange * (buildingLightScale ? BuildingInteriorReachScale : 1f);
		baseEnergy = rawIntensity * energyScale;
		authoredRange = rawRange * reachScale;
	}

	/// <summary>
	/// Kept only for callers that still pass isUnattached; the flag is ignored.
	/// </summary>
	[Obsolete("Unattached light scaling has been removed. Use the overload without isUnattached.")]
	public static void ComputeEffectiveLightValues(float rawIntensity, float rawRange, bool isIndoorLight,
		bool isUnattached, out float baseEnergy, out float authoredRange)
		=> ComputeEffectiveLightValues(rawIntensity, rawRange, isIndoorLight, out baseEnergy, out authoredRange);

	/// <summary>Largest range a light can render with across its indoor and outdoor scale applications.</summary>
	public static float ComputeMaxBakeRange(ResolvedLightInstance item)
	{
		// Both the outdoor and indoor results are computed because the interior state can change
		// after baking; the larger one bounds both.
		ComputeEffectiveLightValues(item.Light.Intensity, item.Light.Range, false, out _, out float outdoor);
		ComputeEffectiveLightValues(item.Light.Intensity, item.Light.Range, true, out _, out float indoor);
		float authoredRange = MathF.Max(outdoor, indoor);
		// Classic's bake envelope takes the Modern reach factor as well.
		if (!Engine_LightingFrame.ModernModel) authoredRange *= ModernBaseReachScale;
		// Further lift from AndroidLeanModern, depending on the model and the base reach factor.
		authoredRange *= AndroidLeanModern.BakeReachLift(Engine_LightingFrame.ModernModel, ModernBaseReachScale);
		// Bake must cover the flicker amplitude too: a lamp swells to authored*(1+radiusRange) while alight.
		float flickerMargin = 1f + MathF.Max(0f, item.Light.FlickerRadiusRange);
		// Keep this envelope in lockstep with ApplyRangeScale.
		return authoredRange * flickerMargin * MathF.Max(1f, RangeScale);
	}

	public static void ComputeEffectiveLightValues(
		Godot.Light3D node,
		out float baseEnergy,
		out float authoredRange)
	{
		// Nodes without raw metadata fall back to the Classic default intensity even under Modern,
		// and to a range of 8.
		float rawIntensity = node.HasMeta(RawIntensityMeta)
			? (float)node.GetMeta(RawIntensityMeta).AsDouble()
			: DefaultIntensity;
		float rawRange = node.HasMeta(RawRangeMeta)
			? (float)node.GetMeta(RawRangeMeta).AsDouble()
			: 8f;

		// Whether the light counts as indoor comes from Engine_LightZones, so a zone change alters
		// which building scales apply.
		ComputeEffectiveLightValues(
			rawIntensity,
			rawRange,
			Engine_LightZones.IsIndoorLight(node),
			out baseEnergy,
			out authoredRange);
	}

	public static void RefreshLightScales(Godot.Light3D node)
	{
		// Only nodes stamped by Build carry the raw intensity, so any other light is left
		// untouched.
		if (!GodotObject.IsInstanceValid(node) || !node.HasMeta(RawIntensityMeta)) return;

		ComputeEffectiveLightValues(node, out float baseEnergy, out float authoredRange);
		node.SetMeta(BaseEnergyMeta, baseEnergy);
		node.SetMeta(AuthoredRangeMeta, authoredRange);
		LightMetaGeneration++;
		// Multiplying by the shadow budget's visibility factor keeps a light that the budget has
		// dimmed at its dimmed level.
		float visibility = Engine_LightShadowBudget.VisibilityFactorOf(node);
		node.LightEnergy = baseEnergy * visibility;

		float range = authoredRange * RangeScale;
		// A 0.0001 tolerance skips rewriting a range that has not really changed.
		if (node is OmniLight3D omni && MathF.Abs(omni.OmniRange - range) > 0.0001f) omni.OmniRange = range;
		else if (node is SpotLight3D spot && MathF.Abs(spot.SpotRange - range) > 0.0001f) spot.SpotRange = range;

		// Missing fade metadata reads as 0, meaning no authored fade.
		float rawFadeDistance = node.HasMeta(RawFadeDistanceMeta) ? (float)node.GetMeta(RawFadeDistanceMeta) : 0f;
		float rawFadeRange = node.HasMeta(RawFadeRangeMeta) ? (float)node.GetMeta(RawFadeRangeMeta) : 0f;
		ApplyDistanceFade(node, rawFadeDistance, rawFadeRange);
	}

	private static void ApplyDistanceFade(Godot.Light3D node, float rawFadeDistance, float rawFadeRange)
	{
		// Modern with the fade setting off disables distance fade even when the light authored
		// one.
		if (Engine_LightingFrame.ModernModel && !PlacedFadeEnabled)
		{
			node.DistanceFadeEnabled = false;
			return;
		}
		// Without an authored fade distance, Modern applies the placed-light range setting instead.
		bool authoredFade = rawFadeDistance > 0f;
		// Classic lights with no authored fade distance stay unfaded; Modern without one falls
		// through and uses the setting.
		if (!authoredFade && !(Engine_LightingFrame.ModernModel && PlacedFadeEnabled))
		{
			node.DistanceFadeEnabled = false;
			return;
		}

		// 1 at the default 60 m setting, 5 at 300 m.
		float nativeRangeScale = PlacedLightRange() / 60f;
		// Example: authored fade 20 in Modern with PlacedRange 1 at a 60 m setting gives 20 * 2 *
		// 1 * 1 = 40; Classic keeps 20; with no authored fade Modern uses the 60 m setting.
		float fadeDistance = authoredFade
			? (Engine_LightingFrame.ModernModel
				? rawFadeDistance * 2f * PlacedRange * nativeRangeScale
				: rawFadeDistance)
			: PlacedLightRange();
		fadeDistance = AndroidLeanModern.LampFadeCutoff(fadeDistance, authoredFade);
		// An authored fade band is floored at 0.01; the setting-driven case uses a 15 m band.
		float fadeRange = authoredFade ? MathF.Max(rawFadeRange, 0.01f) : 15f;
		if (Engine_LightingFrame.ModernModel)
		{
			// The transition band widens with the reach so a generous (300 m) setting dims GRADUALLY across
			// that span instead of fading over the last short band.
			fadeRange = MathF.Max(fadeRange * 2f, fadeDistance * 0.5f);
		}
		fadeRange = AndroidLeanModern.LampFadeRamp(fadeDistance, fadeRange);
		node.DistanceFadeEnabled = true;
		// Clamped so a band longer than the fade distance starts fading at the light itself.
		node.DistanceFadeBegin = MathF.Max(fadeDistance - fadeRange, 0f);
		node.DistanceFadeLength = fadeRange;
		// Modern keeps the shadow fade inside the placed shadow range.
		node.DistanceFadeShadow = Engine_LightingFrame.ModernModel
			? MathF.Min(fadeDistance, PlacedShadowRange())
			: fadeDistance;
	}

	public static void RefreshAllLightScales()
	{
		// Lights are copied out first so RefreshLightScales runs without holding the registry
		// lock.
		List<Godot.Light3D> snapshot = new();
		SnapshotLights(snapshot);
		foreach (var light in snapshot) RefreshLightScales(light);
		// Drop the cached light samples immediately when the brightness scales change.
		lock (FxRegistry) _fxLightCacheFrame = ulong.MaxValue;
		// Flicker amplitude is a multiplier on the baked base, so a scale change has to re-baseline it too.
		Engine_LightFlicker.RefreshAllBaseValues();
		Engine_LightTable.Refresh();
	}

	public static void ReloadConfig()
	{
		// Clearing each cache makes the next property read go back to the config.
		_placedScale = null;
		_placedRange = null;
		_buildingInteriorLightScale = null;
		_buildingInteriorReachScale = null;
		_placedShadows = null;
		_placedFade = null;
		// Dependent subsystems reload before the scales are refreshed, so the refresh sees their
		// new state.
		Engine_LightShadowBudget.ReloadConfig();
		Engine_LevelBakedLighting.ReloadConfig();
		Engine_LevelLighting.ReloadConfig();
		Engine_LevelShadowMaps.ReloadConfig();
		Engine_LevelShadowPrebuild.OnLightingConfigReloaded();
		RefreshAllLightScales();
		Peldelix.Models.Engine_ShaderSpecialisation.SettingsChanged();
	}

	/// <summary>Copy the currently registered, still valid placed lights into <paramref name="into"/>.</summary>
	public static void SnapshotLights(List<Godot.Light3D> into)
	{
		// The list is cleared first, so any caller contents are discarded.
		into.Clear();
		lock (FxRegistry)
		{
			// Prune freed nodes before anything dereferences them.
			for (int i = FxRegistry.Count - 1; i >= 0; i--)
			{
				if (!GodotObject.IsInstanceValid(FxRegistry[i]))
					FxRegistry.RemoveAt(i);
				else
					into.Add(FxRegistry[i]);
			}
		}
	}

	/// <summary>
	/// Fold the summed colour and energy of every registered placed light into an RGB lighting probe at
	/// <paramref name="world"/>. Anything outside a light's reach is excluded outright.
	/// </summary>
	public static void AddLightsAt(Vector3 world, float[] lit)
	{
		// Under the test host, now is MaxValue and the samples are rebuilt on every call.
		bool immediateSample = Engine_AppRoot.IsTestHost;
		ulong now = immediateSample ? ulong.MaxValue : Godot.Engine.GetProcessFrames();
		lock (FxRegistry)
		{
			// Samples are rebuilt at most every four frames; the test host rebuilds them on every call.
			if (immediateSample || _fxLightCacheFrame == ulong.MaxValue || now - _fxLightCacheFrame >= 4UL)
			{
				// Grows to the larger of the registry size and double the current buffer.
				if (FxRegistry.Count > _fxLightSamples.Length)
					_fxLightSamples = new FxLightSample[Math.Max(FxRegistry.Count, _fxLightSamples.Length * 2)];
				int p = 0;
				// Backwards, so removals inside the loop keep the remaining indices valid.
				for (int i = FxRegistry.Count - 1; i >= 0; i--)
				{
					var light = FxRegistry[i];
					if (!GodotObject.IsInstanceValid(light)) { FxRegistry.RemoveAt(i); continue; }
					// Prefer the light table's cached sample; otherwise read the live node.
					var notCached = !Engine_LightTable.TryGetCachedLightSample(light, out var cachedPosition, out float range);
					if (notCached)
					{
						// A node outside the tree leaves the registry only when the light table
						// has no sample for it.
						if (!light.IsInsideTree()) { FxRegistry.RemoveAt(i); continue; }
						range = light is SpotLight3D spotLight ? spotLight.SpotRange
							: light is OmniLight3D omniLight ? omniLight.OmniRange : 0f;
						if (range <= 0f) continue;
						range = Engine_LightTable.StatedRangeOf(light, range);
					}
					// Energy is read live on every rebuild even when position and range are
					// cached, so dimming shows up in the probe.
					float resolvedEnergy = light.LightEnergy;
					if (range <= 0f || resolvedEnergy <= 0f) continue;
					Color colour = Engine_LightColour.Linear(light);
					if (notCached) cachedPosition = light.GlobalPosition;
					// Colour is premultiplied by energy so the per-probe loop needs just one
					// multiply per channel.
					_fxLightSamples[p++] = new FxLightSample(
						cachedPosition,
						range,
						range * range,
						new Vector3(
							colour.R * resolvedEnergy,
							colour.G * resolvedEnergy,
							colour.B * resolvedEnergy));
				}
				_fxLightCacheCount = p;
				_fxLightCacheFrame = now;
			}

			// Results are added to lit, which needs at least three entries; callers must zero it
			// before the first call.
			for (int i = 0; i < _fxLightCacheCount; i++)
			{
				ref readonly FxLightSample sample = ref _fxLightSamples[i];
				float sx = sample.Position.X - world.X, sy = sample.Position.Y - world.Y, sz = sample.Position.Z - world.Z;
				float d2 = sx * sx + sy * sy + sz * sz;
				// A probe exactly at the range is skipped, so the square root below only runs
				// inside the sphere.
				if (d2 >= sample.RangeSq) continue;
				float d = MathF.Sqrt(d2);
				// Smooth quartic fall-off that reaches zero at the light's range, damped by distance.
				float t = Math.Clamp(d / sample.Range, 0f, 1f);
				float t4 = t * t * t * t;
				// Example: range 10 at d = 5 gives t = 0.5, t4 = 0.0625, 0.9375 squared = 0.879,
				// divided by 5 = 0.176. At d = 0.5 the divisor is floored at 1 and the weight is
				// capped at 1.
				float x = MathF.Min((1f - t4) * (1f - t4) / MathF.Max(d, 1f), 1f);
				// Reached when t is 1, which gives a weight of 0.
				if (x <= 0f) continue;
				lit[0] += sample.ColorTimesEnergy.X * x;
				lit[1] += sample.ColorTimesEnergy.Y * x;
				lit[2] += sample.ColorTimesEnergy.Z * x;
			}
		}
	}

	/// <summary>True when the dummy name marks a fire, torch, lamp, lantern or brazier.</summary>
	public static bool IsFlameDummy(string dummy)
		=> dummy.Length > 0
			&& (dummy.Contains("Flame", StringComparison.OrdinalIgnoreCase)
				|| dummy.Contains("Fire", StringComparison.OrdinalIgnoreCase)
				|| dummy.Contains("Torch", StringComparison.OrdinalIgnoreCase)
				|| dummy.Contains("Lamp", StringComparison.OrdinalIgnoreCase)
				|| dummy.Contains("Lantern", StringComparison.OrdinalIgnoreCase)
				|| dummy.Contains("Brazier", StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Lowers a light dummy authored above its flame to the highest flame origin beneath it.
	/// World Y is up and a dummy's Origin is relative to its owning asset.
	/// </summary>
	public static Transform3D AlignLightDummyToFlame(Transform3D lightDummy, IReadOnlyList<Vector3> flameOrigins)
	{
		// Stays negative infinity when no flame origin qualifies.
		float flame = float.NegativeInfinity;
		for (int i = 0; i < flameOrigins.Count; i++)
		{
			float y = flameOrigins[i].Y;
			// A flame counts only when it lies above 0.35 and at least 0.02 below the dummy, and
			// the highest one wins. Example: with the dummy at 1.8 and flames at 0.2, 1.2 and
			// 1.79, only 1.2 qualifies.
			if (y > 0.35f && y < lightDummy.Origin.Y - 0.02f && y > flame) flame = y;
		}
		// Only Y moves; X, Z and the basis are kept, and with no qualifying flame the dummy is
		// returned unchanged.
		if (float.IsFinite(flame))
			lightDummy.Origin = new Vector3(lightDummy.Origin.X, flame, lightDummy.Origin.Z);
		return lightDummy;
	}

	private static bool HasFlameFxAttachment(uint entity, List<GdbView> views)
	{
		// True as soon as one effect attachment carries a flame-like dummy name.
		foreach (Engine_LevelFx.FxAttachment attachment in Engine_LevelFx.HuntFxAttachments(entity, views))
			if (IsFlameDummy(attachment.Dummy)) return true;
		return false;
	}

	/// <summary>All placed records that resolve a live point/spot graphic light or carry a flame effect.</summary>
	public static HashSet<uint> LightBearing(GdbView levelView, List<GdbView> supplementalViews,
		List<GdbPlacement> placements)
	{
		// The level view comes first in the combined list that Inherited searches.
		var views = new List<GdbView>(supplementalViews.Count + 1) { levelView };
		views.AddRange(supplementalViews);
		var result = new HashSet<uint>();
		foreach (var placement in placements)
		{
			// A record with an inactive or missing light still counts when it carries a flame
			// effect.
			if ((TryRead(placement.Hash, views, out var light) && light.Active)
				|| HasFlameFxAttachment(placement.Hash, views))
				result.Add(placement.Hash);
		}
		return result;
	}

	/// <summary>
	/// Composes a top-level entity and lighting-slot component index into one stable u64 pick identity:
	/// `(entity << 32) | lightIndex`.
	/// </summary>
	public static ulong ComposeLightKey(uint entity, int index) => ((ulong)entity << 32) | (uint)index;

	/// <summary>
	/// Numbered dummies are scanned from the bare name up to suffix 7; slot 0 uses the bare name.
	/// </summary>
	private const int DummyScanLimit = 8;

	/// <summary>
	/// Resolves every placed record into the light instances it produces: authored lights at their light,
	/// effect, particle or position dummies, and fabricated torch lights for flame effects on records without
	/// a live authored light. Duplicate (entity, index) pairs are rejected and counted.
	/// </summary>
	public static List<ResolvedLightInstance> ResolvePlacements(
		GdbView levelView,
		List<GdbView> supplementalViews,
		List<GdbPlacement> placements,
		Dictionary<uint, string>? modelPaths,
		HashSet<uint> hosts,
		out int duplicate,
		out int duplicateElsewhere)
	{
		var views = new List<GdbView>(supplementalViews.Count + 1) { levelView };
		views.AddRange(supplementalViews);
		var resolved = new List<ResolvedLightInstance>();
		// Maps each (entity, slot) to the origin of its first emission so repeats can be counted
		// and their distance checked.
		var emitted = new Dictionary<(uint, int), Vector3>();
		// Next free slot per entity for fabricated flames.
		var syntheticIndices = new Dictionary<uint, int>();
		// Created only when a fabricated flame is found.
		List<SyntheticFlameCandidate>? synthetic = null;
		int dup = 0;
		int dupElsewhere = 0;

		foreach (GdbPlacement placement in placements)
		{
			// Records with no light, or only an inactive one, are considered for fabricated flame
			// lights instead.
			if (!TryRead(placement.Hash, views, out LightPlacement light) || !light.Active)
			{
				// No live authored light: a flame effect on the model gets a fabricated torch light.
				List<Engine_LevelFx.FxAttachment> flameAttachments = Engine_LevelFx.HuntFxAttachments(placement.Hash, views);
				if (flameAttachments.Count == 0) continue;
				string? flameModel = null;
				modelPaths?.TryGetValue(placement.Hash, out flameModel);
				// A flame attachment cannot be placed without the record's model.
				if (string.IsNullOrEmpty(flameModel)) continue;
				Transform3D flameRoot = Engine_LevelProps.BuildTransform(placement);
				// Deduplicates by bone name when there is one, so a dummy and its bone produce one
				// torch.
				var seenFlames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (Engine_LevelFx.FxAttachment attachment in flameAttachments)
				{
					if (!IsFlameDummy(attachment.Dummy)) continue;
					string flameBone = Engine_LevelFx.DummyBoneName(attachment.Dummy);
					if (!seenFlames.Add(flameBone.Length != 0 ? flameBone : attachment.Dummy)) continue;
					// The dummy name is tried first, then its bone name.
					if (!TryDummy(flameModel, attachment.Dummy, out Transform3D flameAt)
						&& !(flameBone.Length != 0 && TryDummy(flameModel, flameBone, out flameAt))) continue;
					Transform3D flameTransform = flameRoot * flameAt;
					// The attachment offset is undone in the dummy's local space.
					if (attachment.Offset != Vector3.Zero)
						flameTransform *= new Transform3D(Basis.Identity, -attachment.Offset);
					bool lantern = attachment.Dummy.Contains("Lamp", StringComparison.OrdinalIgnoreCase)
						|| attachment.Dummy.Contains("Lantern", StringComparison.OrdinalIgnoreCase);
					// Lanterns get intensity 1 and range 8, other flames 0.85 and 7, each with a
					// fixed warm colour and flicker of rate 0.1, brightness 0.23 and radius 0.21.
					Vector3 flameColour = lantern ? new Vector3(1f, 0.36f, 0.11f) : new Vector3(1f, 0.34f, 0.06f);
					var flameLight = new LightPlacement(flameColour, lantern ? 1f : 0.85f, lantern ? 8f : 7f,
						LightTypePoint, 0f, 0f, 0f, false, true, attachment.Dummy, 0.1f, 0.23f, 0.21f, false, true);
					// Only collected here; they are emitted after every authored light so authored
					// slots are claimed first.
					synthetic ??= new List<SyntheticFlameCandidate>();
					synthetic.Add(new SyntheticFlameCandidate(placement.Hash, placement.EntityName, flameLight, flameTransform));
				}
			}
			else
			{
				Transform3D placementTransform = Engine_LevelProps.BuildTransform(placement);
				string? modelPath = null;
				modelPaths?.TryGetValue(placement.Hash, out modelPath);
				// Models whose paths name a building, interior or chamber are not treated as lamp
				// hosts.
				bool enclosure = modelPath != null
					&& (modelPath.Contains("building", StringComparison.OrdinalIgnoreCase)
						|| modelPath.Contains("interior", StringComparison.OrdinalIgnoreCase)
						|| modelPath.Contains("chamber", StringComparison.OrdinalIgnoreCase));
				if (!string.IsNullOrEmpty(modelPath) && !enclosure) hosts.Add(placement.Hash);
				// Attached lights and records without a model get one light at the placement
				// transform.
				if (light.Dummy.Length == 0 || string.IsNullOrEmpty(modelPath))
				{
					Emit(placement.Hash, light, placementTransform, placement.EntityName, 0);
					continue;
				}

				// Flame effect origins (offset removed) and particle dummy origins are gathered so
				// light dummies above a flame can be lowered onto it.
				var flameOrigins = new List<Vector3>();
				foreach (Engine_LevelFx.FxAttachment attachment in Engine_LevelFx.HuntFxAttachments(placement.Hash, views))
				{
					if (!IsFlameDummy(attachment.Dummy)) continue;
					if (TryDummy(modelPath, attachment.Dummy, out Transform3D flameDummy))
						flameOrigins.Add(flameDummy.Origin - attachment.Offset);
					string flameDummyBone = Engine_LevelFx.DummyBoneName(attachment.Dummy);
					if (flameDummyBone.Length != 0 && TryDummy(modelPath, flameDummyBone, out Transform3D flameBoneDummy))
						flameOrigins.Add(flameBoneDummy.Origin - attachment.Offset);
				}
				for (int slot = 0; slot < DummyScanLimit; slot++)
				{
					string particleName = slot == 0 ? "FX_Particle_DummyObject" : "FX_Particle_DummyObject" + slot;
					if (TryDummy(modelPath, particleName, out Transform3D particleDummy))
						flameOrigins.Add(particleDummy.Origin);
				}

				string lightBone = Engine_LevelFx.DummyBoneName(LightDummy);
				int index = 0;
				// Scanning stops at the first gap: with Light and Light1 present and Light2
				// missing, only two lights are emitted even if Light3 exists.
				for (; index < DummyScanLimit; index++)
				{
					string lightName = index == 0 ? LightDummy : LightDummy + index;
					string lightBoneName = index == 0 ? lightBone : lightBone + index;
					if (!TryDummy(modelPath, lightName, out Transform3D lightAt)
						&& !TryDummy(modelPath, lightBoneName, out lightAt)) break;
					// After this loop, index equals the number of light dummies found, which gates
					// the fallbacks below.
					if (flameOrigins.Count != 0) lightAt = AlignLightDummyToFlame(lightAt, flameOrigins);
					Emit(placement.Hash, light, placementTransform * lightAt, placement.EntityName, index);
				}

				// No light dummy: place the light at each distinct effect dummy of the record.
				if (index == 0)
				{
					var seenDummies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (Engine_LevelFx.FxAttachment attachment in Engine_LevelFx.HuntFxAttachments(placement.Hash, views))
					{
						// Each fallback runs only when the steps before it emitted nothing.
						if (attachment.Dummy.Length == 0) continue;
						string fxBone = Engine_LevelFx.DummyBoneName(attachment.Dummy);
						if (!seenDummies.Add(fxBone.Length != 0 ? fxBone : attachment.Dummy)) continue;
						if (!TryDummy(modelPath, attachment.Dummy, out Transform3D fxAt)
							&& !(fxBone.Length != 0 && TryDummy(modelPath, fxBone, out fxAt))) continue;
						Transform3D fxTransform = placementTransform * fxAt;
						if (attachment.Offset != Vector3.Zero)
							fxTransform *= new Transform3D(Basis.Identity, -attachment.Offset);
						// The dummy is replaced with the effect's name, which later affects
						// lantern detection and same-fixture clustering.
						Emit(placement.Hash, light with { Dummy = attachment.Dummy }, fxTransform, placement.EntityName, index);
						index++;
					}
				}
				// Then the particle dummies.
				if (index == 0)
				{
					// Each slot tries the prop name, then the object name, and the scan stops at
					// the first slot that has neither.
					for (int slot = 0; slot < DummyScanLimit; slot++)
					{
						string propName = slot == 0 ? "Prop.FX.Particle" : "Prop.FX.Particle" + slot;
						string objectName = slot == 0 ? "FX_Particle_DummyObject" : "FX_Particle_DummyObject" + slot;
						if (!TryDummy(modelPath, propName, out Transform3D particleAt)
							&& !TryDummy(modelPath, objectName, out particleAt)) break;
						Emit(placement.Hash, light with { Dummy = propName }, placementTransform * particleAt,
							placement.EntityName, index);
						index++;
					}
				}
				// Then the layout position dummy.
				if (index == 0)
				{
					// Tries the position dummy by name, then by its bone.
					string positionBone = Engine_LevelFx.DummyBoneName("Prop.Layout.Position");
					if (TryDummy(modelPath, "Prop.Layout.Position", out Transform3D positionAt)
						|| (positionBone.Length != 0 && TryDummy(modelPath, positionBone, out positionAt)))
					{
						Emit(placement.Hash, light, placementTransform * positionAt, placement.EntityName, index);
						index++;
					}
				}
				// Finally the placement itself.
				if (index == 0)
					Emit(placement.Hash, light, placementTransform, placement.EntityName, 0);
			}
		}

		if (synthetic != null && synthetic.Count > 0)
		{
			foreach (SyntheticFlameCandidate candidate in synthetic)
			{
				// Records given fabricated torches are marked as lamp hosts as well.
				hosts.Add(candidate.PlacementHash);
				// Slots for fabricated flames start at 0 per record and advance with each
				// candidate.
				int next = syntheticIndices.TryGetValue(candidate.PlacementHash, out int used) ? used : 0;
				Emit(candidate.PlacementHash, candidate.Light, candidate.Transform, candidate.EntityName, next);
				syntheticIndices[candidate.PlacementHash] = next + 1;
			}
		}

		// Clustering runs only after all emission, so duplicate rejection works on the unmerged
		// slots.
		ClusterCompatiblePointLights(resolved, modelPaths);
		duplicate = dup;
		duplicateElsewhere = dupElsewhere;
		return resolved;

		// Returns false for a repeated (entity, slot). A repeat whose origin is more than 0.1 m
		// (0.01 squared) from the first also counts as elsewhere.
		bool Emit(uint entityHash, in LightPlacement source, Transform3D transform, string entityName, int slotIndex)
		{
			var key = (entityHash, slotIndex);
			if (!emitted.TryAdd(key, transform.Origin))
			{
				dup++;
				if (emitted[key].DistanceSquaredTo(transform.Origin) > 0.01f) dupElsewhere++;
				return false;
			}
			resolved.Add(new ResolvedLightInstance(entityHash, slotIndex, ComposeLightKey(entityHash, slotIndex),
				source, transform, entityName));
			return true;
		}

		// Looks in the model first, then in its companion model; on failure the out value is
		// Identity.
		static bool TryDummy(string model, string dummy, out Transform3D bone)
		{
			if (Engine_LevelFx.TryDummyTransform(model, dummy, out bone)) return true;
			string? companion = Engine_LevelProps.CompanionPath(model);
			if (!string.IsNullOrEmpty(companion) && Engine_LevelFx.TryDummyTransform(companion, dummy, out bone))
				return true;
			bone = Transform3D.Identity;
			return false;
		}
	}

	/// <summary>
	/// True when two point lights may be merged into one: same shadow and zoning flags, same fixture kind,
	/// similar ranges and nearly the same colour direction.
	/// </summary>
	public static bool AreLightsClusterCompatible(in LightPlacement a, string? entityNameA, string? modelPathA,
		in LightPlacement b, string? entityNameB, string? modelPathB)
	{
		// Only point lights merge; spot lights never cluster.
		if (a.Type != LightTypePoint || b.Type != LightTypePoint) return false;
		if (a.CastShadows != b.CastShadows || a.IgnoreZoning != b.IgnoreZoning) return false;
		// Lantern and non-lantern fixtures never merge, even when they share colour and range.
		if (IsLanternFixture(a, entityNameA, modelPathA) != IsLanternFixture(b, entityNameB, modelPathB)) return false;

		float minRange = MathF.Min(a.Range, b.Range);
		float maxRange = MathF.Max(a.Range, b.Range);
		// Example: ranges 6 and 8 fail, since 8 exceeds 6 * 1.35 = 8.1 only barely not; they pass,
		// while 6 and 8.2 fail.
		if (minRange <= 0f || maxRange > minRange * FlameClusterRadius) return false;

		float lengthA = a.ColourLinear.Length();
		float lengthB = b.ColourLinear.Length();
		// A black light has no colour direction and never merges.
		if (lengthA <= 1e-05f || lengthB <= 1e-05f) return false;
		Vector3 hueA = a.ColourLinear / lengthA;
		Vector3 hueB = b.ColourLinear / lengthB;
		// Example: torch (1, 0.34, 0.06) and lantern (1, 0.36, 0.11) normalise to about (0.945,
		// 0.321, 0.057) and (0.936, 0.337, 0.103); the dot is about 0.999 and the largest channel
		// gap about 0.046, so both colour tests pass.
		if (hueA.Dot(hueB) < 0.985f) return false;
		return MathF.Max(MathF.Abs(hueA.X - hueB.X),
			MathF.Max(MathF.Abs(hueA.Y - hueB.Y), MathF.Abs(hueA.Z - hueB.Z))) <= 0.12f;
	}

	private static bool IsLanternFixture(in LightPlacement light, string? entityName, string? modelPath)
	{
		// The dummy name is checked first, then the entity name, then the model path; any match
		// counts.
		if (light.Dummy.Length != 0
			&& (light.Dummy.Contains("Lamp", StringComparison.OrdinalIgnoreCase)
				|| light.Dummy.Contains("Lantern", StringComparison.OrdinalIgnoreCase)))
			return true;
		if (!string.IsNullOrEmpty(entityName)
			&& (entityName.Contains("Lantern", StringComparison.OrdinalIgnoreCase)
				|| entityName.Contains("Streetlight", StringComparison.OrdinalIgnoreCase)
				|| entityName.Contains("LampPost", StringComparison.OrdinalIgnoreCase)))
			return true;
		if (!string.IsNullOrEmpty(modelPath)
			&& (modelPath.Contains("Lantern", StringComparison.OrdinalIgnoreCase)
				|| modelPath.Contains("Lights_Town", StringComparison.OrdinalIgnoreCase)))
			return true;
		return false;
	}

	/// <summary>
	/// Merges compatible point lights of one fixture, or close together, into a single light at their
	/// average position.
	/// </summary>
	private static void ClusterCompatiblePointLights(List<ResolvedLightInstance> resolved,
		Dictionary<uint, string>? modelPaths)
	{
		// Zero or one light leaves nothing to merge.
		if (resolved.Count <= 1) return;
		var consumed = new bool[resolved.Count];
		var merged = new List<ResolvedLightInstance>(resolved.Count);
		var cluster = new List<int>(8);
		for (int i = 0; i < resolved.Count; i++)
		{
			if (consumed[i]) continue;
			consumed[i] = true;
			ResolvedLightInstance seed = resolved[i];
			// Non-point lights pass through unmerged.
			if (seed.Light.Type != LightTypePoint)
			{
				merged.Add(seed);
				continue;
			}

			cluster.Clear();
			cluster.Add(i);
			// Membership is measured from the seed's origin, not from a running centre, so the
			// member order cannot change who joins.
			Vector3 origin = seed.Transform.Origin;
			string? seedModel = null;
			modelPaths?.TryGetValue(seed.Entity, out seedModel);
			for (int j = i + 1; j < resolved.Count; j++)
			{
				if (consumed[j]) continue;
				ResolvedLightInstance other = resolved[j];
				string? otherModel = null;
				modelPaths?.TryGetValue(other.Entity, out otherModel);
				if (!AreLightsClusterCompatible(seed.Light, seed.EntityName, seedModel,
					other.Light, other.EntityName, otherModel)) continue;

				// Lights of one record share a fixture when one is a fabricated flame or the seed sits on a
				// named dummy rather than the plain light dummy.
				bool sameFixture = other.Entity == seed.Entity
					&& (seed.Light.IsSyntheticFlame || other.Light.IsSyntheticFlame
						|| !seed.Light.Dummy.Equals(LightDummy, StringComparison.OrdinalIgnoreCase));
				Vector3 position = other.Transform.Origin;
				float dx = position.X - origin.X;
				float dz = position.Z - origin.Z;
				float dy = MathF.Abs(position.Y - origin.Y);
				// Example: an offset of (1, 0.5, 0.8) gives 1 + 0.64 = 1.64, within 1.8225, and a
				// rise of 0.5 within 0.75, so the two lights merge.
				if (sameFixture || (dx * dx + dz * dz <= FlameClusterRadiusSq && dy <= FlameClusterMaxVertical))
				{
					consumed[j] = true;
					cluster.Add(j);
				}
			}

			if (cluster.Count == 1)
			{
				merged.Add(seed);
				continue;
			}
			Vector3 centre = Vector3.Zero;
			foreach (int member in cluster) centre += resolved[member].Transform.Origin;
			centre /= cluster.Count;
			// Only the origin moves to the average; the seed's basis, light data, slot and key
			// survive, intensities are not summed, and the other members are dropped.
			merged.Add(seed with { Transform = new Transform3D(seed.Transform.Basis, centre) });
		}
		// The list is rewritten in place in seed order, which callers receive through
		// ResolvePlacements.
		resolved.Clear();
		resolved.AddRange(merged);
	}

	public const string AuthoredShadowMeta = "authored_shadow";
	public const string VolumetricFogScaleMeta = "volumetric_fog_scale";
	public const int LampHostLayer = 19;
	/// <summary>
	/// Layer 19 is bit 18 of the mask.
	/// </summary>
	public const uint LampHostLayerMask = 1u << (LampHostLayer - 1);

	/// <summary>
	/// Null means the setting will be re-read from config on its next access; ReloadConfig resets
	/// them.
	/// </summary>
	private static float? _placedScale, _placedRange;
	private static float? _buildingInteriorLightScale;
	private static float? _buildingInteriorReachScale;
	private static bool? _placedShadows, _placedFade;

	/// <summary>Entity-caster layer used by entities that cast placed-light shadows.</summary>
	public const int EntityCasterLayer = 17;
	public const uint EntityCasterLayerMask = 1u << (EntityCasterLayer - 1);
	public const int IndoorEntityCasterLayer = 11;
	public const uint IndoorEntityCasterMask = 1u << (IndoorEntityCasterLayer - 1);
	public const string BaseEnergyMeta = "base_energy";

	/// <summary>Static world geometry only. Dynamic-entity casting has its own opt-in layers.</summary>
	public const uint StaticCasterMask = 8193u;
	/// <summary>
	/// A NaN bias means the per-type default in ApplyShadowTuning is used.
	/// </summary>
	public static float PlacedShadowBlur = 1f;
	public static float PlacedShadowBias = float.NaN;
	public static float PlacedShadowNormalBias = 0.8f;
	public const Light3D.BakeMode PlacedLightBakeMode = Light3D.BakeMode.Dynamic;

	public static float BuildingInteriorLightScale
	{
		get
		{
			// Read once and clamped to 0-4; any exception while reading pins the value at 1 until
			// the next reload.
			if (_buildingInteriorLightScale == null) try
			{
				_buildingInteriorLightScale = Math.Clamp(
					Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "building_interior_light_scale", 1f), 0f, 4f);
			}
			catch (Exception) { _buildingInteriorLightScale = 1f; }
			return _buildingInteriorLightScale.Value;
		}
	}

	public static float BuildingInteriorReachScale
	{
		get
		{
			// Clamped to 0.25-4, so building reach can never fall below a quarter.
			if (_buildingInteriorReachScale == null) try
			{
				_buildingInteriorReachScale = Math.Clamp(
					Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "building_interior_reach_scale", 1f), 0.25f, 4f);
			}
			catch (Exception) { _buildingInteriorReachScale = 1f; }
			return _buildingInteriorReachScale.Value;
		}
	}

	public static float PlacedRange
	{
		get
		{
			// Clamped to 0.25-4 with a fallback of 1; this scales both the initial node range and
			// the effective reach.
			if (_placedRange == null) try
			{
				_placedRange = Math.Clamp(Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "placed_light_reach_scale", 1f), 0.25f, 4f);
			}
			catch (Exception) { _placedRange = 1f; }
			return _placedRange.Value;
		}
	}

	// The placed-light fade distance setting (10-300 m, default 60 m).
	public static float PlacedLightRange()
	{
		// Read on every call rather than cached, so each fade refresh reparses the setting.
		try
		{
			return Math.Clamp(Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "placed_light_range", 60f), 10f, 300f);
		}
		catch (Exception) { return 60f; }
	}
	public static float PlacedScale
	{
		get
		{
			// Clamped to 0-4; 0 switches placed light energy off entirely.
			if (_placedScale == null) try
			{
				_placedScale = Math.Clamp(Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "placed_light_scale", 1f), 0f, 4f);
			}
			catch (Exception) { _placedScale = 1f; }
			return _placedScale.Value;
		}
	}
	public static bool PlacedFadeEnabled
	{
		get
		{
			// Defaults to true when the key is missing or unreadable.
			if (_placedFade == null) try
			{
				_placedFade = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "placed_light_fade", true);
			}
			catch (Exception) { _placedFade = true; }
			return _placedFade.Value;
		}
	}

	/// <summary>
	/// Distance (the `placed_shadow_range` config key, 5-200 m) that caps where a Modern placed light's
	/// shadow fades out.
	/// </summary>
	public static float PlacedShadowRange()
	{
		// Read on every call; a failure gives 50 m.
		try { return Math.Clamp(Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), "placed_shadow_range", 50f), 5f, 200f); }
		catch (Exception) { return 50f; }
	}
	public static bool PlacedShadowsEnabled => PlacedShadows;
	private static bool PlacedShadows
	{
		get
		{
			// Defaults to shadows enabled when the key is missing or unreadable.
			if (_placedShadows == null) try
			{
				_placedShadows = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "placed_light_shadows", true);
			}
			catch (Exception) { _placedShadows = true; }
			return _placedShadows.Value;
		}
	}

	/// <summary>Apply the current shadow blur/bias design controls to one placed-light node.</summary>
	private static void ApplyShadowTuning(Godot.Light3D node)
	{
		node.ShadowBlur = PlacedShadowBlur;
		node.ShadowNormalBias = PlacedShadowNormalBias;
		// Without an explicit bias, spot and omni lights each get their own default depth bias.
		node.ShadowBias = float.IsNaN(PlacedShadowBias) ? node is SpotLight3D ? 0.03f : 0.05f : PlacedShadowBias;
	}

	/// <summary>Refresh every registered light after either shadow-tuning preference changes.</summary>
	public static void RetuneShadows()
	{
		// A snapshot keeps shadow tuning outside the registry lock.
		List<Godot.Light3D> snapshot = new();
		SnapshotLights(snapshot);
		foreach (var light in snapshot)
			ApplyShadowTuning(light);
	}

	/// <summary>
	/// Monotonic counter bumped whenever placed-light energy or authored-range metadata is rewritten, so
	/// caches derived from them can revalidate with a cheap integer compare.
	/// </summary>
	public static int LightMetaGeneration { get; private set; } = 0;

	/// <summary>
	/// Lets other code invalidate generation-keyed caches after editing light metadata itself.
	/// </summary>
	public static void BumpLightMetaGeneration()
	{
		LightMetaGeneration++;
	}

	/// <summary>
	/// Shadow caster mask for a placed light. Indoor lights outside an entered interior leave out the first
	/// static-world layer and the outdoor entity casters.
	/// </summary>
	public static uint CasterMaskOf(bool includeDynamicEntities = true,
		bool isIndoorLight = false, bool includeStaticWorld = true, bool isOutdoorLight = false)
	{
		uint mask = 0;
		if (includeStaticWorld)
		{
			// Indoor lights outside an entered interior use bit 13 alone; all others use the full
			// static mask, bits 0 and 13.
			mask |= isIndoorLight && !Engine_LightingFrame.CurrentInterior ? 1u << 13 : StaticCasterMask;
		}
		if (includeDynamicEntities)
		{
			// Seen from outside, indoor lights only take indoor entity casters and outdoor lights
			// only outdoor ones; inside an interior, or for unclassified lights, both layers
			// apply.
			if (isIndoorLight && !Engine_LightingFrame.CurrentInterior) mask |= IndoorEntityCasterMask;
			else if (isOutdoorLight && !Engine_LightingFrame.CurrentInterior) mask |= EntityCasterLayerMask;
			else mask |= IndoorEntityCasterMask | EntityCasterLayerMask;
		}

		// Per-layer settings can disable a whole caster pass independently of the authored light.
		return Peldelix.Level.Engine_ReflectionLayer.CasterMask(mask);
	}

	private static Godot.Light3D Build(LightPlacement light, Transform3D at, string entityName, int index,
		uint entity = 0u)
	{
		var colour = new Color(light.ColourLinear.X, light.ColourLinear.Y, light.ColourLinear.Z, 1f);

		Godot.Light3D node;
		// Any type other than spot becomes an omni light.
		if (light.Type != LightTypeSpot)
		{
			var omni = new OmniLight3D();
			// Provisional range; it is overwritten below once the effective reach is computed.
			omni.OmniRange = light.Range * PlacedRange;
			omni.OmniAttenuation = 1f;
			omni.OmniShadowMode = OmniLight3D.ShadowMode.Cube;
			// Placed lights add no volumetric fog.
			omni.LightVolumetricFogEnergy = 0f;
			node = omni;
		}
		else
		{
			var spot = new SpotLight3D();
			// SpotAngle takes degrees, so the stored radians are converted back.
			spot.SpotAngle = Godot.Mathf.RadToDeg(light.HalfAngleRadians);
			spot.SpotRange = light.Range * PlacedRange;
			spot.SpotAttenuation = 1f;
			spot.SpotAngleAttenuation = 1f;
			spot.LightVolumetricFogEnergy = 0f;
			node = spot;
		}
		// Example: entity 0x1A2B named "Lamp" at index 2 gives "Light_Lamp_00001A2B_2"; no name
		// and entity 0 give "Light_?_2".
		string owner = string.IsNullOrEmpty(entityName)
			? entity != 0 ? $"{entity:X8}" : "?"
			: entity != 0 ? $"{entityName}_{entity:X8}" : entityName;
		node.Name = $"Light_{owner}_{index}";


		// The raw values must be stamped before the next call, which reads them back from the
		// metadata.
		node.SetMeta(RawIntensityMeta, light.Intensity);
		node.SetMeta(RawRangeMeta, light.Range);
		node.SetMeta(RawFadeDistanceMeta, light.FadeDistance);
		node.SetMeta(RawFadeRangeMeta, light.FadeRange);
		node.SetMeta(VolumetricFogScaleMeta, DefaultVolumetricFogScale);
		ComputeEffectiveLightValues(node, out float energy, out float range);
		node.SetMeta(AuthoredRangeMeta, range);

		// The effective range times RangeScale replaces the provisional range set above.
		if (node is OmniLight3D omniLight)
			omniLight.OmniRange = range * RangeScale;
		else if (node is SpotLight3D spotLight)
			spotLight.SpotRange = range * RangeScale;

		Peldelix.Models.Engine_ClassicPlacedLights.Stamp(node, light.ColourLinear, light.Intensity, light.Range,
			light.Type == LightTypeSpot, light.HalfAngleRadians, light.FadeDistance, light.FadeRange,
			light.FlickerBrightnessRange, light.FlickerRadiusRange, light.FlickerRate, light.CastShadows);
		Engine_LightColour.Apply(node, colour);
		node.LightEnergy = energy;
		node.SetMeta(BaseEnergyMeta, energy);
		// Shadows are switched off here even when the record asked for them.
		node.ShadowEnabled = false;
		// Rasterized shadows stay off for placed lights; the authored shadow intent is kept as metadata.
		node.ShadowOpacity = 0f;
		node.SetMeta(AuthoredShadowMeta, light.CastShadows);
		// With the Classic material active, only static world casters apply; otherwise only
		// dynamic entities do.
		node.ShadowCasterMask = CasterMaskOf(!Peldelix.Models.Engine_ClassicMaterial.Active, false,
			Peldelix.Models.Engine_ClassicMaterial.Active, false);
		ApplyShadowTuning(node);
		node.LightBakeMode = PlacedLightBakeMode;
		node.Transform = at;
		// Registered under the same (entity, slot) key ResolvePlacements composed.
		Engine_LightTable.Register(node, ComposeLightKey(entity, index), true);
		// Fade is set last, after energy, range and transform.
		ApplyDistanceFade(node, light.FadeDistance, light.FadeRange);
		return node;
	}

	// Callers use the shared resolution stage first and instantiate its survivors.
	public static int Spawn(
		Godot.Node3D container,
		GdbView levelView,
		List<GdbView> supplementalViews,
		List<GdbPlacement> placements,
		Dictionary<uint, string>? modelPaths = null)
	{
		// Returns the number of nodes created and discards the resolved lists.
		return Spawn(container, levelView, supplementalViews, placements, modelPaths, out _, out _);
	}

	public static int Spawn(
		Godot.Node3D container,
		GdbView levelView,
		List<GdbView> supplementalViews,
		List<GdbPlacement> placements,
		Dictionary<uint, string>? modelPaths,
		out List<ResolvedLightInstance> resolvedLights,
		out HashSet<uint> resolvedLightHosts)
	{
		// One flicker controller per Spawn call for all the lights it creates.
		Engine_LightFlicker flicker = new() { Name = "LightFlicker" };
		HashSet<uint> hosts = new();
		var resolved = ResolvePlacements(levelView, supplementalViews, placements, modelPaths,
			hosts, out int duplicateRejected, out int duplicatesElsewhere);
		resolvedLights = resolved;
		resolvedLightHosts = hosts;

		int created = 0;
		foreach (ResolvedLightInstance instance in resolved)
		{
			// Nodes are created and added in the order ResolvePlacements returned them.
			Godot.Light3D node = Build(instance.Light, instance.Transform, instance.EntityName, instance.Index, instance.Entity);
			container.AddChild(node);
			Engine_LightZones.AddLight(node, instance.Entity, instance.Light.IgnoreZoning);
			flicker.Add(node, instance.Light);
			lock (FxRegistry)
			{
				FxRegistry.Add(node);
				// Each new node invalidates the probe sample cache.
				_fxLightCacheFrame = ulong.MaxValue;
			}
			created++;
		}
		// The controller is kept only if it received lights; otherwise it is queued for freeing.
		if (flicker.Count > 0) container.AddChild(flicker);
		else flicker.QueueFree();

		if (hosts.Count > 0)
		{
			// Host geometry must already be a child of container for MarkHosts to find it.
			MarkHosts(container, hosts);
			lock (HostRecords) HostRecords.UnionWith(hosts);
		}
		// A shadow budget node is added once per Spawn call that created at least one light.
		if (created > 0) container.AddChild(new Engine_LightShadowBudget { Name = "LightShadowBudget" });
		if (duplicateRejected > 0)
			GD.Print($"[lights] {created} placed, {duplicateRejected} duplicate placement(s) rejected " +
				$"({duplicatesElsewhere} of them somewhere else)");
		return created;
	}

	/// <summary>True when <paramref name="record"/> produced model lights (it is a lamp housing).</summary>
	public static bool IsLampHost(uint record)
	{
		// Locked because HostRecords is shared across Spawn calls.
		lock (HostRecords) return HostRecords.Contains(record);
	}

	/// <summary>
	/// Per-instance render layers for a record: lamp housings go on the lamp-host layer, see <see cref="MarkHosts"/>.
	/// </summary>
	public static uint EntityLayersOf(uint record, bool includeDynamicCaster = true)
		=> IsLampHost(record) ? LampHostLayerMask : (includeDynamicCaster ? 65537u : 513u);

	private static void MarkHosts(Godot.Node container, HashSet<uint> hosts)
	{
		// Only direct children are checked, and only those carrying record_hash metadata.
		foreach (Godot.Node child in container.GetChildren())
		{
			// Replaces the instance's whole layer mask rather than adding to it.
			if (child is Godot.GeometryInstance3D mi && mi.HasMeta("record_hash")
				&& hosts.Contains(mi.GetMeta("record_hash").As<uint>()))
				// Layers 16 and 19 (the lamp-host layer).
				mi.Layers = 294912u;
		}
	}

	private static float ReadFloat(List<GdbView> views, uint recordHash, uint fieldHash, float fallback)
	{
		GdbField? value = Engine_LevelFx.Inherited(views, recordHash, fieldHash, GdbFieldType.Float);
		// Missing or non-finite values give the fallback.
		return value is { } found && float.IsFinite(found.AsFloat) ? found.AsFloat : fallback;
	}

	private static int ReadInt(List<GdbView> views, uint recordHash, uint fieldHash, int fallback)
	{
		// Int, then Enum, then Float are tried, and the first one present wins.
		foreach (GdbFieldType type in new[] { GdbFieldType.Int, GdbFieldType.Enum, GdbFieldType.Float })
		{
			GdbField? value = Engine_LevelFx.Inherited(views, recordHash, fieldHash, type);
			if (value is not { } found) continue;
			if (type != GdbFieldType.Float) return (int)found.Raw;
			// A float is truncated toward zero, so 2.9 reads as 2; a non-finite float gives the
			// fallback without trying other types.
			return float.IsFinite(found.AsFloat) ? (int)found.AsFloat : fallback;
		}
		return fallback;
	}

	private static bool ReadBool(List<GdbView> views, uint recordHash, uint fieldHash, bool fallback)
	{
		GdbField? value = Engine_LevelFx.Inherited(views, recordHash, fieldHash, GdbFieldType.Bool);
		// Any nonzero raw value reads as true.
		return value is { } found ? found.Raw != 0u : fallback;
	}

	/// <summary>
	/// One cached light used by AddLightsAt: position, range, squared range and colour
	/// premultiplied by energy.
	/// </summary>
	private readonly struct FxLightSample
	{
		public readonly Vector3 Position;
		public readonly float Range;
		public readonly float RangeSq;
		public readonly Vector3 ColorTimesEnergy;

		public FxLightSample(Vector3 position, float range, float rangeSq, Vector3 colorTimesEnergy)
		{
			Position = position;
			Range = range;
			RangeSq = rangeSq;
			ColorTimesEnergy = colorTimesEnergy;
		}
	}

	/// <summary>
	/// A fabricated flame light held back until every authored light has claimed its slots.
	/// </summary>
	private readonly record struct SyntheticFlameCandidate(uint PlacementHash, string EntityName,
		LightPlacement Light, Transform3D Transform);
}
