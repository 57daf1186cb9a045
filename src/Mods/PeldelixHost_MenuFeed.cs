/*
 * Serves mod calls for menus, inventory, HUD overrides, input glyphs and effects, and holds the
 * parser that turns "name=value" field text into typed values and Godot dictionaries. Seat
 * arguments pass through Named, so 0 means the current menu player. In the parser,
 * ParseFieldsPlain scans the text, ParseScalarPlain types each unquoted value, and Shared reuses
 * short strings through a hash-slot cache. ToDictionary then converts the pairs to Variants with
 * cached keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Host;
using Peldelix.Ui;
namespace Peldelix.Mods;
using GDictionary = Godot.Collections.Dictionary;
using GArray = Godot.Collections.Array;
public partial class PeldelixHost {
    /// <summary>
    /// Seats 1 and 2 are kept, 0 resolves to _menuPlayer, and any other value becomes 0, which
    /// callers treat as no seat.
    /// </summary>
    int Named(long player) => player is 1 or 2 ? (int)player : player == 0 ? _menuPlayer : 0;
    public GDictionary minimap(long player) {
        long hero = player is 1 or 2 ? this.hero((int)player) : player == 0 ? this.local_hero() : 0;
        // The probe stays 0 when there is no hero or the hero number does not fit a uint.
        uint probe = hero is > 0 and <= uint.MaxValue ? HostBridge.ModHandleAddress((uint)hero) : 0u;
        return Engine_TitleGame.Active.ModMinimap(probe);
    }
    public GArray inventory_items(long player) {
        // With no seat, an empty array is returned without asking the title game.
        int seat = Named(player); return seat == 0 ? new() :
            Engine_TitleGame.Active.ModInventoryItems(seat);
    }
    /// <summary>
    /// The definition can be decimal or 0x-prefixed hex. For example "0x1A" parses to 26, giving
    /// needle "0x0000001A", which must match an item's definition string exactly. Zero or
    /// unparseable text returns false.
    /// </summary>
    public bool inventory_action(long player, string operation, Variant definition) {
        string text = definition.AsString().Trim();
        bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (!uint.TryParse(hex ? text[2..] : text, hex ? NumberStyles.HexNumber : NumberStyles.Integer,
                CultureInfo.InvariantCulture, out uint wanted) || wanted == 0) return false;
        string needle = "0x" + wanted.ToString("X8", CultureInfo.InvariantCulture);
        int category = -1;
        bool found = false;
        // The category comes from the first item with a matching definition in this player's own
        // inventory list. No match leaves found false.
        foreach (Variant stateVariant in inventory_items(player)) {
            GDictionary state = stateVariant.AsGodotDictionary();
            if (state["definition"].AsString() == needle) {
                category = state["category"].AsInt32();
                found = true;
                break;
            }
        }
        // The menu player writes as seat 0. Another seat may write only when _coopMode is 1.
        int seatNow = Named(player), writer = seatNow == _menuPlayer ? 0 : seatNow;
        if (!found || (writer != 0 && _coopMode != 1)) return false;
        string action = Engine_TitleGame.Active.ModInventoryAction(operation ?? string.Empty, wanted, category, writer);
        // Succeeds only when the title game builds an action string and PostFrontEndAction returns
        // nonzero.
        return action is not null && HostBridge.PostFrontEndAction(action) != 0;
    }
}
public partial class PeldelixHost {
    public void dress_model(MeshInstance3D node, Mesh mesh) {
        // The mesh is assigned before Dress is called.
        node.Mesh = mesh; Engine_UiStageMaterial.Dress(node, mesh, null);
    }
    public Basis item_pose(GDictionary item, float yaw) {
        int kind = item.TryGetValue("rotation_axis", out Variant axis) ? axis.AsInt32() : 0;
        var pose = item.TryGetValue("rotation", out Variant built) ? built.AsVector3() : Vector3.Zero;
        // A missing or out-of-range rotation_axis (outside 1..6) falls back to axis kind 3. A
        // missing rotation becomes zero.
        return Engine_UiPreviewObject.Stated(yaw, pose, kind is >= 1 and <= 6 ? kind : 3);
    }
    /// <summary>
    /// This overload takes the mod name from the script node's ancestry. The other overload passes
    /// an empty name.
    /// </summary>
    public void own_screen(long player, bool on, Godot.Node script) => OwnScreen(player, on, ModOf(script), false);
    public void own_screen(long player, bool on) => OwnScreen(player, on, string.Empty, false);
    void OwnScreen(long player, bool on, string mod, bool fromLua) {
        int owner = Named(player);
        // An unresolvable seat makes the call a silent no-op.
        if (owner == 0) return;
        if (on) ModScreen.Take(this, mod, owner, fromLua); else ModScreen.Release(this, mod, owner);
    }
    static string ModOf(Godot.Node node) {
        // Walks up the parents to the first node carrying "peldelix_mod" meta. The walk stops at a
        // freed instance, and the result is empty when no node has the meta.
        for (Godot.Node n = node; n is not null && GodotObject.IsInstanceValid(n); n = n.GetParent()) if (n.HasMeta("peldelix_mod")) return n.GetMeta("peldelix_mod").AsString();
        return string.Empty;
    }
    static ModInput.Action? ModAction(string name) {
        // The first action whose name matches ignoring case wins.
        foreach (var action in ModInput.All) if (string.Equals(action.Name, name, StringComparison.OrdinalIgnoreCase)) return action;
        return null;
    }
    /// <summary>
    /// Returns the key label and pad name used for glyphs. A registered action uses its first
    /// effective key, plus its first button or, failing that, its first trigger axis. Otherwise the
    /// name is tried as a raw button and then as a trigger; the key side then becomes the LabelFor
    /// text of the pad name, or the pad name itself. No match gives two empty strings.
    /// </summary>
    static (string Key, string Pad) Bound(string name) {
        name = (name ?? string.Empty).Trim();
        if (ModAction(name) is {} action) {
            var keys = ModInput.EffectiveKeys(action); var (buttons, axes) = ModInput.EffectivePad(action);
            string key = keys.Count > 0 ? OS.GetKeycodeString(keys[0]) : string.Empty;
            return (key, buttons.Count > 0 ? ModInput.PadName(buttons[0])
                : axes.Count > 0 ? ModInput.TriggerName(axes[0]) : string.Empty);
        }
        string pad = name.Length == 0 ? string.Empty : ModInput.TryButton(name, out var button) ? ModInput.PadName(button)
            : ModInput.TryTrigger(name, out var axis) ? ModInput.TriggerName(axis) : string.Empty;
        return pad.Length == 0 ? (string.Empty, string.Empty) : (Engine_UiKeyGlyphs.LabelFor?.Invoke(pad) ?? pad, pad);
    }
    public Texture2D input_glyph(string name) {
        var (key, pad) = Bound(name); return Engine_UiKeyGlyphs.ActionGlyph(key, pad);
    }
    public string input_label(string name) {
        // The keyboard label is chosen when Keycaps is set, otherwise the pad name.
        var (key, pad) = Bound(name); return Engine_UiInputMode.Keycaps ? key : pad;
    }
    public Variant minimap_point(double x, double y, double z)
        => Engine_TitleGame.Active.ModMinimapPoint(new((float)x, (float)y, (float)z)) is {} point
            ? Variant.From(point) : default;
    public bool hud_icon(long player, string element, string texture)
        => player is >= 0 and <= 2 && Engine_UiHudOverrides.SetIcon((int)player, element ?? string.Empty, texture ?? string.Empty);
    /// <summary>
    /// Slides are limited to 0..65535 before the call.
    /// </summary>
    public bool hud_slide(long player, string element, long slide)
        => player is >= 0 and <= 2 && slide is >= 0 and <= ushort.MaxValue
            && Engine_UiHudOverrides.SetSlide((int)player, element ?? string.Empty, (int)slide);
    public bool hud_hold(long player, string piece, bool on)
        => player is >= 0 and <= 2 && Engine_UiHudOverrides.SetHold((int)player, piece ?? string.Empty, on);
    public bool hud_hold(long player, string piece) => hud_hold(player, piece, true);
    public GDictionary hud_overrides(long player) {
        var icons = new GDictionary(); var slides = new GDictionary(); var holds = new Godot.Collections.Array<string>();
        // Setters accept seat 0, but only seats 1 and 2 are read back here; any other seat gets
        // empty collections.
        if (player is 1 or 2) {
            foreach (var (element, texture) in Engine_UiHudOverrides.IconsFor((int)player)) icons[element] = texture;
            foreach (var (element, ticks) in Engine_UiHudOverrides.SlidesFor((int)player)) slides[element] = (long)ticks;
            foreach (string piece in Engine_UiHudOverrides.HoldsFor((int)player)) holds.Add(piece);
        }
        return new() {["icons"] = icons, ["slides"] = slides, ["holds"] = holds};
    }
    public Godot.Collections.Array<GDictionary> meters() {
        var list = new Godot.Collections.Array<GDictionary>();
        foreach (var meter in Engine_HudModMeters.All()) list.Add(new() {["id"] = meter.Id, ["player"] = (long)meter.Player, ["label"] = meter.Label, ["value"] = meter.Value, ["max"] = meter.Max, ["style"] = meter.Style});
        return list;
    }
    /// <summary>
    /// Defaults for missing options are tint (1,1,1), duration 0, scale 1, intensity 1 and zero
    /// offset. Looping stays on unless "loop" is present and false. "at" is used only when it is a
    /// string.
    /// </summary>
    static long PlayFx(string name, Vector3 at, uint entity, GDictionary options) {
        var tint = EffectVector(options, "tint", Vector3.One);
        bool loop = !(options.TryGetValue("loop", out var shot) && !shot.AsBool());
        return Engine_FxPlayer.Play(name, at, entity, EffectFloat(options, "duration", 0f), EffectFloat(options, "scale", 1f),
            new(tint.X, tint.Y, tint.Z), EffectFloat(options, "intensity", 1f), loop,
            EffectVector(options, "offset", Vector3.Zero), options.TryGetValue("at", out var mount) && mount.VariantType is Variant.Type.String ? mount.AsString() : string.Empty);
    }
    public static List<KeyValuePair<string, object>> ParseFieldsPlain(string fields) {
        // The list is pre-sized by the count of '=' characters, an upper bound on the number of
        // pairs.
        var plain = new List<KeyValuePair<string, object>>(fields.AsSpan().Count('='));
        ParseFieldsPlain(fields, plain);
        return plain;
    }

    // name=value,name=value where the value runs to the next comma (trimmed - a quoted value keeps its inner spaces)
    // and a quote opens a literal to the closing quote. Parsing ends at a key with no '='.
    public static void ParseFieldsPlain(string fields, List<KeyValuePair<string, object>> result) {
        result.Clear();
        int i = 0, n = fields.Length;
        while (i < n) {
            while (i < n && (fields[i] == ',' || fields[i] == ' ')) i++;
            int start = i;
            while (i < n && fields[i] != '=' && fields[i] != ',') i++;
            var key = fields.AsSpan(start, i - start).Trim();
            if (i >= n || fields[i] != '=') return;
            i++;
            object value;
            // A quoted value runs to the next quote, or to the end of the text if unclosed. It is
            // always kept as a string, so '5' stays "5".
            if (i < n && fields[i] == '\'') {
                int close = fields.IndexOf('\'', i + 1);
                if (close < 0) close = n;
                value = Shared(fields.AsSpan(i + 1, close - (i + 1)));
                i = Math.Min(close + 1, n);
            } else {
                int vstart = i;
                while (i < n && fields[i] != ',') i++;
                // An unquoted value is trimmed and then typed, so "n= 7 " gives the number 7.
                value = ParseScalarPlain(fields.AsSpan(vstart, i - vstart).Trim());
            }
            // A pair with an empty key is parsed but dropped. Duplicate keys are all kept in
            // order.
            if (key.Length > 0) result.Add(new(Shared(key), value));
        }
    }

    // Classification by span: the text of a string value is not materialized before it has been matched.
    static object ParseScalarPlain(ReadOnlySpan<char> text) {
        // Only exact lowercase true and false become booleans; "True" ends up as a string.
        if (text.SequenceEqual("true".AsSpan())) return BoxedTrue;
        if (text.SequenceEqual("false".AsSpan())) return BoxedFalse;
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
            return integer >= 0 && integer < BoxedSmall.Length ? BoxedSmall[(int)integer] : integer;
        // Parsing uses the invariant culture, so "1.5" gives 1.5 whatever the locale.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
        return Shared(text);
    }

    /// <summary>
    /// Texts longer than 64 characters always get a new string. Shorter texts map to one slot by
    /// their hash masked with the table length minus one. A hit returns the cached instance; a miss
    /// overwrites the slot, so colliding texts evict each other while the returned content stays
    /// correct.
    /// </summary>
    static string Shared(ReadOnlySpan<char> text) {
        if (text.Length == 0) return string.Empty;
        if (text.Length > 64) return new string(text);
        ref string slot = ref SharedTexts[string.GetHashCode(text) & (SharedTexts.Length - 1)];
        string cached = slot;
        if (cached is not null && text.SequenceEqual(cached.AsSpan())) return cached;
        cached = new string(text);
        slot = cached;
        return cached;
    }

    public static GDictionary ParseFields(string fields) => ToDictionary(ParseFieldsPlain(fields));

    static GDictionary ToDictionary(IReadOnlyList<KeyValuePair<string, object>> fields) {
        var dictionary = new GDictionary();
        foreach (var (key, value) in fields) {
            Variant field = FieldValue(value);
            dictionary[FieldKey(key)] = field;
            // The temporary value Variant is disposed right after it is stored. Keys are not
            // disposed, because FieldKey may hand out cached instances.
            field.Dispose();
        }
        return dictionary;
    }

    /// <summary>
    /// Anything that is not a long, double or bool is cast to string.
    /// </summary>
    static Variant FieldValue(object value) => value switch {
        long integer => Variant.From(integer),
        double number => Variant.From(number),
        bool flag => Variant.From(flag),
        _ => Variant.From((string)value)
    };

    static Variant FieldKey(string key) {
        // Key Variants are cached and reused per name. Once 1024 keys are stored, new names get a
        // fresh Variant on every call and are not cached.
        if (FieldKeys.TryGetValue(key, out Variant cached)) return cached;
        Variant made = key;
        if (FieldKeys.Count < 1024) FieldKeys[key] = made;
        return made;
    }
}
