using System;
using System.Collections.Generic;

using Godot;

using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Models;

namespace Peldelix.Lighting
{
    /// <summary>
    /// Sorts Level lights and props into indoor and outdoor zones using the host's entity light
    /// zones, then sets light cull masks and prop layers to match. Untracked or unresolved lights
    /// keep the stock cull mask.
    /// </summary>
    public static class Engine_LightZones
    {
        /// <summary>
        /// Layer bit 13, value 8192.
        /// </summary>
        public const uint IndoorMask = 1u << 13;

        /// <summary>
        /// Layer that indoor lamp-host props move to; outdoor-only lights do not reach it.
        /// </summary>
        public const uint IndoorLampHostMask = 1u << 14;

        public const string HostRecordMeta = "light_host_record";
        /// <summary>
        /// Clears bits 9 to 16, which include IndoorMask and IndoorLampHostMask, so outdoor lights
        /// never reach indoor props. IsOutdoorLight tests exactly that bit.
        /// </summary>
        const uint OutdoorOnly = ~0x0001FE00u;
        /// <summary>
        /// Has no bit 0, which is what IsIndoorLight tests. It includes IndoorMask and
        /// IndoorLampHostMask.
        /// </summary>
        const uint IndoorOnly = 0x00207800u;
        /// <summary>
        /// The stock mask has both bit 0 and IndoorMask set, so a light on it is neither indoor nor
        /// outdoor by the tests below.
        /// </summary>
        const uint All = 0xFFFFFFFF;

        sealed class Lit
        {
            public required Light3D Node;
            public required uint Record;
            public bool IgnoreZoning;
            public uint Zone;
            public uint StatedMask;
            public int Stagger;
        }

        static readonly List<Lit> Lights = new();
        static readonly Dictionary<Light3D, uint> LightZoneByNode = new();
        static readonly Dictionary<uint, int> InteriorCountByEntity = new();
        /// <summary>
        /// Expires is measured in Pump's own frame count, not render frames.
        /// </summary>
        static readonly List<(GeometryInstance3D Node, uint Record, long Expires)> Pending = new();
        static int _cursor;
        const int LightZoneFrames = 120;
        const int PropsPerFrame = 256;
        const long PropWaitFrames = 1800;
        static long _frame;
        static int _unresolvedLights;
        static bool _lastInterior;

        /// <summary>Bumped whenever a light's zone or cull mask changes, or the zones are cleared.</summary>
        public static int Generation { get; private set; }

        public static uint OutdoorCullMask => OutdoorOnly;
        public static uint IndoorCullMask => IndoorOnly;

        /// <summary>Zoning is off under the classic material.</summary>
        public static bool Active => !Engine_ClassicMaterial.Active;

        /// <summary>Inside an interior cell, or the hero's zone is indoors.</summary>
        public static bool IsViewerIndoors => Engine_LightingFrame.CurrentInterior || IsIndoors(HeroZone);
        /// <summary>
        /// Starts at 1, which is outdoors, and Clear resets it to the same value.
        /// </summary>
        public static uint HeroZone { get; set; } = 1u;

        /// <summary>The light's resolved zone; 0 means it is not tracked or the host cannot say.</summary>
        public static uint ZoneOf(Light3D light) =>
            LightZoneByNode.TryGetValue(light, out uint zone) ? zone : 0u;

        /// <summary>
        /// The zoned form of a prop's layer mask. Indoor lamp-host props move to
        /// `IndoorLampHostMask`. Other indoor props move from layer 1 to the indoor layer.
        /// </summary>
        public static uint Zoned(uint layers, uint zone)
        {
            if (!Active || Engine_LightingFrame.CurrentInterior || !IsIndoors(zone)) return layers;
            // Lamp-host props lose bits 0, 10, 16 and 18 and gain the lamp-host layer. For
            // example, 0x00040001 becomes 0x00004000.
            if ((layers & 0x00040000u) != 0u)
                return (layers & ~0x00050401u) | IndoorLampHostMask;
            if ((layers & 1u) != 0u)
            {
                uint zoned = (layers & ~1u) | IndoorMask;
                // Layer bit 16 becomes bit 10 (1024). For example, 0x00010001 becomes 0x00002400.
                if ((zoned & 0x00010000u) != 0u)
                    zoned = (zoned & ~0x00010000u) | 1024u;
                return zoned;
            }
            return layers;
        }

        /// <summary>
        /// A raw zone equal to the light's own record marks it outdoors (zone 1). Lights that
        /// ignore zoning resolve to 0.
        /// </summary>
        public static uint ResolveLightZone(uint record, uint rawZone,
                                            bool ignoreZoning = false)
        {
            if (ignoreZoning) return 0u;
            // The record's top bit is ignored. Record 0x80000005 with raw zone 5 resolves to 1.
            if (rawZone != 0u && rawZone == (record & 0x7FFFFFFFu))
                return 1u;
            return rawZone;
        }

        /// <summary>
        /// A prop whose raw zone equals its own record counts as outdoors in two cases: exterior
        /// models, and entities without interior meshes while no interior is shown. Otherwise the
        /// raw zone stands.
        /// </summary>
        public static uint ResolvePropZone(uint record, uint rawZone, string modelPath,
                                           int interiorMeshCount, bool isLampHost = false)
        {
            if (rawZone != 0u && rawZone == (record & 0x7FFFFFFFu))
            {
                if ((modelPath != null && modelPath.EndsWith(
                        "exterior.mdl", StringComparison.OrdinalIgnoreCase)) ||
                    (!Engine_LightingFrame.CurrentInterior && interiorMeshCount == 0))
                    return 1u;
            }
            return rawZone;
        }

        /// <summary>Zone 0 means the host could not be asked; zone 1 is outdoors.</summary>
        public static bool IsIndoors(uint zone) => zone != 0 && zone != 1;

        public static bool IsIndoorLight(Light3D light) =>
            Active && (light.LightCullMask & 1u) == 0u;

        public static bool IsOutdoorLight(Light3D light) =>
            Active && (light.LightCullMask & IndoorMask) == 0u;

        /// <summary>
        /// `ignoreZoning` keeps a light on the stock mask whatever its zone.
        /// </summary>
        public static void AddLight(Light3D node, uint record, bool ignoreZoning = false)
        {
            if (!Active) return;
            node.SetMeta(HostRecordMeta, record);
            // Stagger spreads the periodic host queries over LightZoneFrames pumps instead of
            // letting them all fall on one.
            Lights.Add(new Lit { Node = node, Record = record,
                                 IgnoreZoning = ignoreZoning, Stagger = Lights.Count % LightZoneFrames });
            _unresolvedLights++;
        }

        public static void AddProp(GeometryInstance3D node, uint record)
        {
            // Record 0 cannot be looked up, and multimesh instances are never zoned.
            if (!Active || record == 0 || node is MultiMeshInstance3D) return;
            Pending.Add((node, record, _frame + PropWaitFrames));
        }

        public static void Clear()
        {
            Lights.Clear();
            LightZoneByNode.Clear();
            InteriorCountByEntity.Clear();
            Generation++;
            Pending.Clear();
            _cursor = 0;
            _unresolvedLights = 0;
            _frame = 0;
            HeroZone = 1;
        }

        /// <summary>Per frame, on the shared process hook rather than a second one of its own.</summary>
        public static void Pump()
        {
            bool interiorChanged = Engine_LightingFrame.CurrentInterior != _lastInterior;
            // Pump does nothing until the guest frame changes, the interior flips or props are
            // waiting. Only pumps that get past this check advance _frame.
            if (!Engine_GuestFrame.Changed && !interiorChanged && Pending.Count == 0 && _frame > 0) return;
            _lastInterior = Engine_LightingFrame.CurrentInterior;
            Engine_LevelBakedLighting.InteriorNow = _lastInterior ? 1f : 0f;
            Engine_LevelBakedLighting.InteriorBakeNow = _lastInterior ? Engine_LightingFrame.InteriorBakeScale : 1f;
            _frame++;

            // Without a tracked entity list, the hero's zone comes straight from the host.
            if (Engine_GuestFrame.Changed && GameEntities.Current is null)
            {
                uint hero = HostBridge.HeroEntityAddress();
                if (hero != 0)
                {
                    uint z = HostBridge.GetEntityLightZone(hero);
                    if (z != 0) HeroZone = z;
                }
            }

            // Zone props first, every frame, so their layers are right before they are drawn.
            ZoneProps();

            bool first = _frame == 1;
            // Lights are reconsidered only on an interior change, while any are still unresolved,
            // or every LightZoneFrames pumps.
            if (!interiorChanged && _unresolvedLights == 0 && _frame % LightZoneFrames != 0) return;

            int unresolved = 0;
            bool refreshedLightScales = false;
            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = Lights.Count - 1; i >= 0; i--)
            {
                Lit lit = Lights[i];
                // A light is settled when it ignores zoning or is indoors. An outdoor zone counts
                // as settled only after PropWaitFrames, because until then it may still resolve
                // indoors.
                bool wanted = lit.IgnoreZoning || IsIndoors(lit.Zone)
                    || (lit.Zone != 0 && _frame > PropWaitFrames);
                if (wanted && lit.StatedMask == MaskFor(lit))
                {
                    // A replaced scene frees its lights; notice it lazily, once per interval: at
                    // the light's staggered pump, or on the interval pass when no light is
                    // unresolved.
                    if ((_unresolvedLights == 0 || (_frame + lit.Stagger) % LightZoneFrames == 0)
                        && !GodotObject.IsInstanceValid(lit.Node))
                        Lights.RemoveAt(i);
                    continue;
                }
                // A freed light that is not settled is dropped at once.
                if (!GodotObject.IsInstanceValid(lit.Node)) { Lights.RemoveAt(i); continue; }

                // An unsettled light queries the host on the first pump, then once per interval at
                // its own staggered offset.
                if (!wanted && (first || (_frame + lit.Stagger) % LightZoneFrames == 0)
                    && Models.Engine_ClassicZones.TryEntityOf(lit.Record, out uint busEntity))
                {
                    uint viaBus = Engine_Title.Active == Engine_Title.Fable3
                        ? HostBridge.GetEntityOwnLightZone(busEntity)
                        : HostBridge.GetEntityLightZone(busEntity);
                    uint resolved = ResolveLightZone(lit.Record, viaBus, lit.IgnoreZoning);
                    // A zero answer never overwrites a known zone.
                    if (resolved != 0 && resolved != lit.Zone)
                    {
                        lit.Zone = resolved;
                        LightZoneByNode[lit.Node] = resolved;
                        Generation++;
                    }
                }

                uint want = MaskFor(lit);
                if (lit.StatedMask != want)
                {
                    lit.StatedMask = want;
                    if (lit.Node.LightCullMask != want)
                    {
                        lit.Node.LightCullMask = want;
                        // Light scales depend on the cull mask and are refreshed immediately.
                        // Flicker bases are refreshed once after the loop.
                        Engine_LevelLights.RefreshLightScales(lit.Node);
                        Generation++;
                        refreshedLightScales = true;
                    }
                }
                // Outdoor lights keep the light pass running until PropWaitFrames; unresolved
                // lights keep it running until they resolve.
                if (!lit.IgnoreZoning && (lit.Zone == 0u || (!IsIndoors(lit.Zone) && _frame <= PropWaitFrames))) unresolved++;
            }
            if (refreshedLightScales)
                Engine_LightFlicker.RefreshAllBaseValues();
            _unresolvedLights = unresolved;
        }

        static uint MaskFor(Lit lit)
        {
            // Unzoned and unresolved lights keep the stock mask, as does every light while an
            // interior cell is shown.
            if (lit.IgnoreZoning || lit.Zone == 0u || Engine_LightingFrame.CurrentInterior)
                return All;
            return IsIndoors(lit.Zone) ? IndoorOnly : OutdoorOnly;
        }

        static void ZoneProps()
        {
            // Props queued while an interior is shown are dropped without ever being zoned.
            if (Engine_LightingFrame.CurrentInterior) { Pending.Clear(); _cursor = 0; return; }
            int count = Math.Min(PropsPerFrame, Pending.Count);
            for (int n = 0; n < count && Pending.Count > 0; n++)
            {
                // The cursor wraps, so props whose entity is not yet known are retried on later
                // pumps until they expire.
                _cursor %= Pending.Count;
                var (node, record, expires) = Pending[_cursor];
                if (!GodotObject.IsInstanceValid(node) || _frame > expires) { Pending.RemoveAt(_cursor); continue; }
                if (!Models.Engine_ClassicZones.TryEntityOf(record, out uint entity))
                { _cursor++; continue; }

                uint zone = HostBridge.GetEntityLightZone(entity);
                if (zone == (record & 0x7FFFFFFFu))
                {
                    string modelPath = node.HasMeta("model_path")
                        ? node.GetMeta("model_path").AsString()
                        : string.Empty;
                    // Interior mesh counts are cached per entity until Clear.
                    if (!InteriorCountByEntity.TryGetValue(entity, out int interiorMeshCount))
                    {
                        interiorMeshCount = HostBridge.GetEntityInteriorMeshes(entity).Length;
                        InteriorCountByEntity[entity] = interiorMeshCount;
                    }
                    zone = ResolvePropZone(record, zone, modelPath, interiorMeshCount,
                        Engine_LevelLights.IsLampHost(record));
                }
                uint want = Zoned(node.Layers, zone);
                if (node.Layers != want)
                {
                    node.Layers = want;
                    if (node is { } proxy)
                        Engine_InstanceParams.Set(proxy, Engine_LevelBakedLighting.Param_ambient_scale,
                            (want & (IndoorMask | IndoorLampHostMask)) != 0
                                ? Engine_LevelBakedLighting.BuildingInteriorAmbientScale
                                : 1f);
                    if (node is MeshInstance3D mesh) Engine_ShadowProxy.Sync(mesh);
                }
                // A prop is zoned only once; later layer changes are not revisited.
                Pending.RemoveAt(_cursor);
            }
        }
    }
}
