/*
 * Reads the Android config values for entity batching and prop visibility, brings them into range,
 * and applies them to Engine_EntityBatches and to prop geometry nodes. LodBias and DistanceScale
 * are cached in fields that hold NaN until they are loaded on first read. A config-change handler,
 * hooked only once, clears those caches and raises owed flags. Tick clears the flags: it refreshes
 * every entity's visibility ranges and re-applies batching. When the cell size must change while
 * entities are still batched, Tick first turns batching off and keeps the new setting in
 * _pendingBatching until the batched count drops to zero.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Game;
using Peldelix.Level;

namespace Peldelix.AndroidRuntime;

public static class AndroidEntityProps
{
    public const string BatchesKey = "android_entity_batches";
    public const string CellKey = "android_entity_batch_cell_metres";
    public const string LodBiasKey = "android_entity_prop_lod_bias";
    public const string DistanceKey = "android_entity_prop_distance_scale";
    public const string Auto = "auto";
    public const string Off = "off";
    public const string On = "on";
    public const string Cells = "cells";
    public const float DefaultCellMetres = 8f;
    public const float MinCellMetres = 4f;
    public const float MaxCellMetres = 64f;
    /// <summary>
    /// NaN means not loaded yet: Load reads the config only while either field is NaN, and the
    /// change handler sets both back to NaN to force a reload.
    /// </summary>
    private static float _bias = float.NaN;
    private static float _distance = float.NaN;
    private static bool _hooked;
    /// <summary>
    /// These are raised by the config-change handler and cleared by Tick. While either is set, Tick
    /// does its work instead of returning early.
    /// </summary>
    private static bool _rangesOwed;
    private static bool _batchingOwed;
    /// <summary>
    /// This holds a batching setting that is waiting for Engine_EntityBatches.Batched to reach
    /// zero, so that the cell size never changes while entities are grouped under the old size.
    /// </summary>
    private static (bool On, float Cell)? _pendingBatching;
    /// <summary>
    /// The field starts at ulong.MaxValue so that the first frame always differs from it. After
    /// that, Tick acts at most once per process frame.
    /// </summary>
    private static ulong _tickedFrame = ulong.MaxValue;
    /// <summary>
    /// The value is lower-cased before it is compared, so "CELLS" gives "cells". Anything other
    /// than off, on or cells, including a missing key, gives auto.
    /// </summary>
    public static string Mode(IReadOnlyDictionary<string, string> values)
    {
        string wanted = Engine_PeldelixConfig.String(values, AndroidEntityProps.BatchesKey, Auto).ToLowerInvariant();
        if (wanted != AndroidEntityProps.Off && wanted != AndroidEntityProps.On && wanted != AndroidEntityProps.Cells)
        {
            return Auto;
        }
        return wanted;
    }
    /// <summary>
    /// A non-finite or non-positive value falls back to 8 metres. Any other value is clamped to the
    /// range 4 to 64, so 100 gives 64 and 2 gives 4.
    /// </summary>
    public static float WantedCell(IReadOnlyDictionary<string, string> values)
    {
        float wanted = Engine_PeldelixConfig.Float(values, AndroidEntityProps.CellKey, AndroidEntityProps.DefaultCellMetres);
        if (!float.IsFinite(wanted) || wanted <= 0f)
        {
            return AndroidEntityProps.DefaultCellMetres;
        }
        return Math.Clamp(wanted, AndroidEntityProps.MinCellMetres, AndroidEntityProps.MaxCellMetres);
    }
    /// <summary>
    /// A non-finite or non-positive value gives 1. Any other value is clamped to the range 0.1 to
    /// 4, so 0.05 gives 0.1 and 10 gives 4.
    /// </summary>
    public static float WantedBias(IReadOnlyDictionary<string, string> values)
    {
        float wanted = Engine_PeldelixConfig.Float(values, AndroidEntityProps.LodBiasKey, 1f);
        if (!float.IsFinite(wanted) || wanted <= 0f)
        {
            return 1f;
        }
        return Math.Clamp(wanted, 0.1f, 4f);
    }
    /// <summary>
    /// A non-finite or non-positive value gives 1. Any other value is clamped to the range 0.25 to
    /// 2.
    /// </summary>
    public static float WantedDistance(IReadOnlyDictionary<string, string> values)
    {
        float wanted = Engine_PeldelixConfig.Float(values, AndroidEntityProps.DistanceKey, 1f);
        if (!float.IsFinite(wanted) || wanted <= 0f)
        {
            return 1f;
        }
        return Math.Clamp(wanted, 0.25f, 2f);
    }
    /// <summary>
    /// "off" gives (false, 64) and "on" gives (true, 64). "cells" gives (true, cellMetres), so a
    /// configured cell size is used only in that mode. Any other mode, such as auto, turns batching
    /// on only when leanModern is false, with 64-metre cells.
    /// </summary>
    public static (bool On, float Cell) Batching(string mode, bool leanModern, float cellMetres)
    {
        if (!(mode == AndroidEntityProps.Off))
        {
            if (!(mode == AndroidEntityProps.On))
            {
                if (!(mode == AndroidEntityProps.Cells))
                {
                    return (!leanModern, AndroidEntityProps.MaxCellMetres);
                }
                return (true, cellMetres);
            }
            return (true, AndroidEntityProps.MaxCellMetres);
        }
        return (false, AndroidEntityProps.MaxCellMetres);
    }
    public static float LodBias
    {
        get
        {
            Load();
            return _bias;
        }
    }
    public static float DistanceScale
    {
        get
        {
            Load();
            return _distance;
        }
    }
    /// <summary>
    /// Off Android both values stay at 1, and a config read that throws also gives 1. Hook runs
    /// afterwards, so the change handler is attached once these values are first used.
    /// </summary>
    private static void Load()
    {
        if (float.IsNaN(_bias) || float.IsNaN(_distance))
        {
            float bias = 1f;
            float distance = 1f;
            if (Engine_Platform.IsAndroid)
            {
                try
                {
                    IReadOnlyDictionary<string, string> values = Engine_PeldelixConfig.Read(out string _);
                    bias = AndroidEntityProps.WantedBias(values);
                    distance = AndroidEntityProps.WantedDistance(values);
                }
                catch (Exception)
                {
                    float fallback = 1f;
                    distance = 1f;
                    bias = fallback;
                }
            }
            _bias = bias;
            _distance = distance;
            Hook();
        }
    }
    /// <summary>
    /// _hooked is set only on Android, so elsewhere nothing subscribes. Key names are matched
    /// without regard to case. The LOD bias and distance keys reset the caches and mark ranges as
    /// owed, the two batching keys mark batching as owed, and every other key is ignored.
    /// </summary>
    private static void Hook()
    {
        if (!_hooked)
        {
            if (Engine_Platform.IsAndroid)
            {
                _hooked = true;
                Engine_PeldelixConfig.OnConfigChanged += delegate(string n, string _)
                {
                    if (string.Equals(n, AndroidEntityProps.LodBiasKey, StringComparison.OrdinalIgnoreCase) || string.Equals(n, AndroidEntityProps.DistanceKey, StringComparison.OrdinalIgnoreCase))
                    {
                        // Both caches are reset together because Load reloads both whenever either
                        // is NaN.
                        _bias = (_distance = float.NaN);
                        _rangesOwed = true;
                    }
                    else if (string.Equals(n, AndroidEntityProps.BatchesKey, StringComparison.OrdinalIgnoreCase) || string.Equals(n, AndroidEntityProps.CellKey, StringComparison.OrdinalIgnoreCase))
                    {
                        _batchingOwed = true;
                    }
                };
            }
        }
    }
    /// <summary>
    /// This applies the wanted batching at once, without the pending wait that Tick uses. It also
    /// calls Hook so that later config changes reach Tick. Off Android it does nothing.
    /// </summary>
    public static void ApplyBatching()
    {
        if (Engine_Platform.IsAndroid)
        {
            (bool, float) wanted = WantedBatching();
            bool on = wanted.Item1;
            float cell = wanted.Item2;
            Engine_EntityBatches.Enabled = on;
            Engine_EntityBatches.CellMetres = cell;
            Hook();
        }
    }

    /// <summary>
    /// If the config read throws, auto mode with the default cell is used. The result then depends
    /// only on AndroidLeanModern.Fx, and the cell is 64 because auto mode ignores the cell size.
    /// </summary>
    private static (bool On, float Cell) WantedBatching()
    {
        try
        {
            IReadOnlyDictionary<string, string> values = Engine_PeldelixConfig.Read(out string _);
            string wanted = AndroidEntityProps.Mode(values);
            return AndroidEntityProps.Batching(wanted, AndroidLeanModern.Fx, AndroidEntityProps.WantedCell(values));
        }
        catch (Exception)
        {
            return AndroidEntityProps.Batching(Auto, AndroidLeanModern.Fx, AndroidEntityProps.DefaultCellMetres);
        }
    }
    /// <summary>
    /// The distance scale is passed on every platform; off Android it is 1. The LOD bias is written
    /// only on Android, and only when it differs, both to the node and to a child named ShadowProxy
    /// if one exists.
    /// </summary>
    public static void ApplyVisibilityRange(GeometryInstance3D node, Mesh mesh)
    {
        Engine_PropStreamer.ApplyVisibilityRange(node, mesh, AndroidEntityProps.DistanceScale);
        if (Engine_Platform.IsAndroid)
        {
            float bias = AndroidEntityProps.LodBias;
            if (node.LodBias != bias)
            {
                node.LodBias = bias;
            }
            GeometryInstance3D proxy = node.GetNodeOrNull<GeometryInstance3D>("ShadowProxy");
            if (proxy != null && proxy.LodBias != bias)
            {
                proxy.LodBias = bias;
            }
        }
    }
    /// <summary>
    /// This returns at once when nothing is owed and no batching is pending, so calling it on every
    /// frame costs little.
    /// </summary>
    public static void Tick()
    {
        if (!_rangesOwed && !_batchingOwed)
        {
            (bool, float)? pending = _pendingBatching;
            if (!pending.HasValue)
            {
                return;
            }
        }
        ulong frame = Engine.GetProcessFrames();
        // Repeated calls within the same process frame do nothing.
        if (frame != _tickedFrame)
        {
            _tickedFrame = frame;
            if (_rangesOwed)
            {
                _rangesOwed = false;
                GameEntities.Current?.UpdateAllVisibilityRanges();
            }
            if (_batchingOwed)
            {
                _batchingOwed = false;
                (bool, float) wanted = WantedBatching();
                bool wantedOn = wanted.Item1;
                float wantedCell = wanted.Item2;
                // Changing the cell size while entities are batched: for example, with 12 entities
                // batched at 64 m and 16 m wanted, batching is turned off and (true, 16) is kept
                // as pending. The return skips the rest for this frame.
                if (wantedOn && Engine_EntityBatches.Batched != 0 && wantedCell != Engine_EntityBatches.CellMetres)
                {
                    Engine_EntityBatches.Enabled = false;
                    _pendingBatching = (wantedOn, wantedCell);
                    return;
                }
                // Turning batching off, having nothing batched, or keeping the same cell size is
                // applied directly, and any earlier pending setting is dropped.
                Engine_EntityBatches.Enabled = wantedOn;
                Engine_EntityBatches.CellMetres = wantedCell;
                _pendingBatching = null;
            }
            else
            {
                // A pending setting is applied only on a later frame that brings no new batching
                // change, and only once Batched is zero. The cell size is set before batching is
                // enabled.
                if (_pendingBatching.HasValue)
                {
                    var pend = _pendingBatching.GetValueOrDefault();
                    if (Engine_EntityBatches.Batched == 0)
                    {
                        Engine_EntityBatches.CellMetres = pend.Cell;
                        Engine_EntityBatches.Enabled = pend.On;
                        _pendingBatching = null;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Builds a snapshot for diagnostics. The mode is read live from the config and stays at auto
    /// if the read throws. The other entries are the current engine state, not the config. Reading
    /// LodBias or DistanceScale here can itself trigger Load and Hook.
    /// </summary>
    public static Dictionary<string, object> Census()
    {
        string liveMode = Auto;
        try
        {
            liveMode = AndroidEntityProps.Mode(Engine_PeldelixConfig.Read(out string _));
        }
        catch (Exception)
        {
        }
        return new Dictionary<string, object>
        {
            ["android_entity_batches"] = liveMode,
            ["batchesEnabled"] = Engine_EntityBatches.Enabled,
            ["android_entity_batch_cell_metres"] = Engine_EntityBatches.CellMetres,
            ["batched"] = Engine_EntityBatches.Batched,
            ["batches"] = Engine_EntityBatches.Batches,
            ["promotions"] = Engine_EntityBatches.Promotions,
            ["demotions"] = Engine_EntityBatches.Demotions,
            ["android_entity_prop_lod_bias"] = AndroidEntityProps.LodBias,
            ["android_entity_prop_distance_scale"] = AndroidEntityProps.DistanceScale
        };
    }
}
