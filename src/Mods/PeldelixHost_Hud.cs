/*
 * Exposes HUD meters, world markers and screen fades to mod scripts, checking or clamping
 * script-supplied numbers before forwarding them to the engine's marker, meter and fade stores.
 * Player seats are clamped to 0..2. Ids outside 1..uint.MaxValue get 0 or false back, and the
 * store is not called. Marker and meter state is read back as arrays of Godot dictionaries with
 * fixed keys, so scripts never touch the engine types.
 */
using GDictionary = Godot.Collections.Dictionary;
using System;
using Godot;
using Peldelix.Ui;
namespace Peldelix.Mods;
public partial class PeldelixHost {
    /// <summary>
    /// The target can be an entity handle number, a Vector3, or an array of at least three numbers.
    /// Any other type returns 0. Only one of handle and point is set; the other keeps its zero
    /// value.
    /// </summary>
    public long world_meter(Variant target, double value, double max, string style, long player) {
        uint handle = 0;
        var point = Vector3.Zero;
        switch (target.VariantType) {
            case Variant.Type.Float or Variant.Type.Int:
                double number = target.AsDouble();
                // Zero, negatives and anything above uint.MaxValue (for example 4294967296) are
                // rejected. A fractional value such as 12.7 truncates to handle 12 through the
                // cast.
                if (number is <= 0 or > uint.MaxValue) return 0;
                handle = (uint)number;
                break;
            case Variant.Type.Vector3:
                point = target.AsVector3();
                break;
            // Only the first three elements are read as x, y and z; any extra elements are
            // ignored.
            case Variant.Type.Array when target.AsGodotArray() is {Count: >= 3} list:
                point = new Vector3((float)list[0].AsDouble(), (float)list[1].AsDouble(), (float)list[2].AsDouble());
                break;
            default:
                return 0;
        }
        // Out-of-range seats clamp rather than fail: player 5 becomes 2, and -1 becomes 0. The
        // result is whatever id AddMeter hands back.
        return Engine_HudModMarkers.AddMeter((int)Math.Clamp(player, 0, 2), handle, point, (float)value, (float)max, style ?? string.Empty);
    }
    public long world_meter(Variant target, double value, double max, string style) => world_meter(target, value, max, style, 0);
    public long world_meter(Variant target, double value, double max) => world_meter(target, value, max, string.Empty, 0);
    /// <summary>
    /// The range test runs before the cast, so a negative long cannot wrap into a valid uint id.
    /// Because of the short-circuit, SetMeter is never reached for a bad id.
    /// </summary>
    public bool mark_meter(long id, double value, double max, string style) => id is > 0 and <= uint.MaxValue && Engine_HudModMarkers.SetMeter((uint)id, (float)value, (float)max, style ?? string.Empty, Engine_HudModMarkers.Clock);
    public bool mark_meter(long id, double value, double max) => mark_meter(id, value, max, string.Empty);
    public Godot.Collections.Array<GDictionary> markers() {
        var list = new Godot.Collections.Array<GDictionary>();
        // Markers without a meter report 0 for both meter_value and meter_max, so scripts cannot
        // tell an empty meter from no meter by these keys alone.
        foreach (var marker in Engine_HudModMarkers.All) list.Add(new() {
            ["id"] = (long)marker.Id, ["player"] = (long)marker.Player, ["entity"] = (long)marker.Handle,
            ["x"] = marker.Point.X, ["y"] = marker.Point.Y, ["z"] = marker.Point.Z, ["icon"] = marker.Icon, ["text"] = marker.Text,
            ["meter_value"] = marker.Meter?.Value ?? 0, ["meter_max"] = marker.Meter?.Max ?? 0
        });
        return list;
    }
    public bool fade(long player, bool to_black, double seconds) {
        int p = (int)Math.Clamp(player, 0, 2);
        // The fade is requested only when PlayedHere accepts the seat. NaN or infinite durations
        // are replaced with 0 seconds.
        return Engine_UiModBoxes.PlayedHere(p) && Engine_UiModFade.Request(p, to_black, double.IsFinite(seconds) ? (float)seconds : 0);
    }
    public bool fade(long player, bool to_black) => fade(player, to_black, 0);
    public GDictionary fade_state(long player) {
        var (alpha, target, seconds) = Engine_UiModFade.Describe((int)Math.Clamp(player, 0, 2));
        return new() {["alpha"] = alpha, ["target"] = target, ["seconds"] = seconds};
    }
    public bool meter(string id, string label, double value, double max, long player, string style)
        => Engine_HudModMeters.Set(id, (int)Math.Clamp(player, 0, 2), label ?? string.Empty, (float)value, (float)max, style ?? string.Empty);
    public bool meter(string id, string label, double value, double max, long player) => meter(id, label, value, max, player, "");
    public bool meter(string id, string label, double value, double max) => meter(id, label, value, max, 0, "");
    public bool meter_remove(string id) => Engine_HudModMeters.Remove(id ?? string.Empty);
}
