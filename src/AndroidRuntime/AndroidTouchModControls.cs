/*
 * Turns mod input actions that carry a touch spec into on-screen controls. Now filters
 * ModInput.All down to those actions, resolves their pill and caption text, and fills reused lists
 * with pills, pad-face captions and hud-mapped areas. It then returns Offer.None, the previous
 * offer when nothing has changed, or a fresh copy. AddPills and AddAreas turn an offer into
 * TouchControls with prefixed ids, and Hold strips those prefixes from pressed controls to report
 * held action names to ModInputTouch. The _texts and _shown lists are indexed in step with the
 * filtered action list, so TouchActions must run before ResolveTexts and the pill loops.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Mods;
using Peldelix.Text;

namespace Peldelix.AndroidRuntime;

// control surface: <c>{Mod}.quickmenu</c> and <c>{Mod}.menus</c> become OSD pills, <c>{Mod}.open</c> a modal's rect (Mods/ModInputTouch)
public static class AndroidTouchModControls
{
    /// <summary>
    /// AddPills and AddAreas put these prefixes on control ids. Hold strips them again to recover
    /// the action name, and IsArea tests for AreaPrefix.
    /// </summary>
    public const string PillPrefix = "mod:";
    public const string AreaPrefix = "modarea:";

    private static IReadOnlyList<ModInput.Action> _touchSource;
    /// <summary>
    /// Inputs of the last ResolveTexts. TouchActions resets it to default whenever the action list
    /// is rebuilt.
    /// </summary>
    private static (object, string, object, object) _textKey;

    /// <summary>
    /// Font size that PillWidth measures text at.
    /// </summary>
    private const int PillFontSize = 20;

    // per offer; Now is per frame so nothing allocates at rest
    public sealed record Offer(
        IReadOnlyList<(string Action, string Text, bool Toggle)> Pills,
        IReadOnlyList<(string Action, Rect2 Rect)> Areas,
        IReadOnlyDictionary<string, string> Captions)
    {
        public static readonly Offer None = new(Array.Empty<(string, string, bool)>(), Array.Empty<(string, Rect2)>(), new Dictionary<string, string>());
        /// <summary>
        /// Captions count toward this, unlike HasControls, so an offer holding only captions is
        /// still returned by Now.
        /// </summary>
        public bool Empty => Pills.Count == 0 && Areas.Count == 0 && Captions.Count == 0;
    }

    private static readonly List<(string Action, string Text, bool Toggle)> _pills = new();
    private static readonly List<(string Action, Rect2 Rect)> _areas = new();
    private static readonly Dictionary<string, string> _captions = new();

    // reused scratch value; compared against the previous offer before copying
    private static readonly Offer _scratch = new(_pills, _areas, _captions);

    private static readonly List<ModInput.Action> _touchActions = new();
    /// <summary>
    /// Parallel to _touchActions: entry i holds the resolved pill and caption text for action i.
    /// </summary>
    private static readonly List<(string PillText, string Caption)> _texts = new();
    private static readonly List<bool> _shown = new();
    /// <summary>
    /// Starts at -1 so the first call always rebuilds, even when ModInput.All is empty.
    /// </summary>
    private static int _touchSourceCount = -1;

    // TouchActions is append-only; a count change means refresh
    private static List<ModInput.Action> TouchActions()
    {
        IReadOnlyList<ModInput.Action> all = ModInput.All;
        // Reuses the filtered list only while ModInput.All is the same instance with the same
        // count.
        if (ReferenceEquals(all, _touchSource) && all.Count == _touchSourceCount)
        {
            return _touchActions;
        }

        _touchSource = all;
        _touchSourceCount = all.Count;
        _touchActions.Clear();
        foreach (ModInput.Action action in all)
        {
            if (action.Touch != null)
            {
                _touchActions.Add(action);
            }
        }

        _texts.Clear(); // resolved sets share positions; drop them
        // Resetting the key also forces a resolve when the new list has zero touch actions, where
        // the count check alone would match.
        _textKey = default;
        return _touchActions;
    }

    public static Offer Now(Func<Rect2, Rect2?> fromHud, Offer previous)
    {
        IReadOnlyList<ModInput.Action> touch = TouchActions();
        // Areas alone are enough to continue, even with no touch actions.
        if (touch.Count == 0 && !ModInputTouch.AnyAreas)
        {
            return Offer.None; // no touch triggers
        }

        ResolveTexts();

        // resolved once per frame
        _shown.Clear();
        foreach (ModInput.Action action in _touchActions)
        {
            _shown.Add(ModInputTouch.Shown(action));
        }

        // plain pills first, toggles after
        _pills.Clear();
        _captions.Clear();
        for (int pass = 0; pass < 2; pass++)
        {
            bool toggles = pass == 1;
            for (int i = 0; i < touch.Count; i++)
            {
                ModInputTouch.Spec t = touch[i].Touch;
                // A spec with any When entries counts as a toggle and goes in pass 1. For example,
                // actions A (plain), B (When) and C (plain), all shown with pills, come out in the
                // order A, C, B.
                if (t == null || string.IsNullOrEmpty(t.Pill) || (t.When.Length != 0) != toggles || !_shown[i])
                {
                    continue;
                }
                _pills.Add((touch[i].Name, _texts[i].PillText, toggles));
            }
        }

        // caption per pad face of actions that show no pill
        for (int i = 0; i < touch.Count; i++)
        {
            if (!_shown[i])
            {
                continue;
            }
            ModInput.Action action = touch[i];
            // Only shown actions without a pill but with a caption label pad faces. If two actions
            // share a face, the later one's caption wins.
            if (action.Touch.Pill.Length != 0 || action.Touch.Caption.Length == 0)
            {
                continue;
            }
            foreach (JoyButton button in ModInput.EffectivePad(action).Item1)
            {
                _captions[ModInput.PadName(button)] = _texts[i].Caption;
            }
        }

        _areas.Clear();
        if (ModInputTouch.AnyAreas)
        {
            ModInputTouch.Areas(_areas, fromHud);
        }

        if (_scratch.Empty)
        {
            return Offer.None;
        }

        // Copying matters because the next Now clears the scratch lists. Returning previous
        // unchanged lets callers detect "no change" by reference.
        return Same(_scratch, previous)
            ? previous
            : new Offer(_pills.ToArray(), _areas.ToArray(), new Dictionary<string, string>(_captions));
    }

    private static readonly List<string> _held = new();
    /// <summary>
    /// True while the last SetHeld call sent a non-empty list, so turning controls off sends one
    /// empty update and then stays silent.
    /// </summary>
    private static bool _heldStated;

    public static void Hold(AndroidTouchPad pad, IReadOnlyList<TouchControl> controls, double now, bool anyModControls = true)
    {
        _held.Clear();
        if (!anyModControls)
        {
            if (_heldStated)
            {
                ModInputTouch.SetHeld(_held); // final empty state, once
                _heldStated = false;
            }

            return;
        }

        for (int i = 0; i < controls.Count; i++)
        {
            string id = controls[i].Id;
            // A pill and an area for the same action both add its name, so a name can appear
            // twice.
            if (id.StartsWith(PillPrefix, StringComparison.Ordinal) && pad.Pressing(id, now))
            {
                _held.Add(id.Substring(PillPrefix.Length));
            }
            else if (id.StartsWith(AreaPrefix, StringComparison.Ordinal) && pad.Pressing(id, now))
            {
                _held.Add(id.Substring(AreaPrefix.Length));
            }
        }

        ModInputTouch.SetHeld(_held);
        _heldStated = _held.Count != 0;
    }

    private static void ResolveTexts()
    {
        (object, string, object, object) key = (_touchSource, Engine_GameCulture.Current, ModText.Mounted, Engine_TitleGame.Active.Strings);
        if (_texts.Count == _touchActions.Count && TextKeyIs(key))
        {
            return; // same inputs as last resolve, drawn set unchanged
        }

        _textKey = key;

        _texts.Clear();
        foreach (ModInput.Action action in _touchActions)
        {
            _texts.Add((ModText.Game(action.Touch.Pill), ModText.Game(action.Touch.Caption)));
        }
    }

    // compares the key by reference per item instead of ValueTuple equality
    private static bool TextKeyIs((object, string, object, object) key) =>
        key.Item1 == _textKey.Item1 && string.Equals(key.Item2, _textKey.Item2, StringComparison.Ordinal)
            && key.Item3 == _textKey.Item3 && key.Item4 == _textKey.Item4;

    /// <summary>
    /// Pills and areas must match in order. Captions only need equal counts and matching keys and
    /// values. An area shifted from (100,50) to (101,51) moves about 1.41, which is within 2, so it
    /// still counts as the same.
    /// </summary>
    public static bool Same(Offer a, Offer b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        if (a.Pills.Count != b.Pills.Count || a.Areas.Count != b.Areas.Count || a.Captions.Count != b.Captions.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Pills.Count; i++)
        {
            if (a.Pills[i].Action != b.Pills[i].Action || a.Pills[i].Text != b.Pills[i].Text || a.Pills[i].Toggle != b.Pills[i].Toggle)
            {
                return false;
            }
        }
        for (int i = 0; i < a.Areas.Count; i++)
        {
            if (a.Areas[i].Action != b.Areas[i].Action || a.Areas[i].Rect.Position.DistanceTo(b.Areas[i].Rect.Position) > 2f || a.Areas[i].Rect.Size.DistanceTo(b.Areas[i].Rect.Size) > 2f)
            {
                return false;
            }
        }
        foreach ((string Button, string Caption) in a.Captions)
        {
            if (!b.Captions.TryGetValue(Button, out string caption) || caption != Caption)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Text width at size 20 plus 36 of padding, with a minimum of 88. For example, text measuring
    /// 40 wide gives 76, so the result is 88.
    /// </summary>
    public static float PillWidth(string text) => Mathf.Max(88f, ThemeDB.FallbackFont.GetStringSize(text, HorizontalAlignment.Left, -1f, PillFontSize).X + 36f);

    /// <summary>
    /// Lays pills out right to left starting at right and wraps to a new row below when one would
    /// cross leftLimit. Only the width is scaled by u. Toggles whose mod already has a plain pill
    /// stack in a column under that pill instead.
    /// </summary>
    public static void AddPills(List<TouchControl> controls, Offer offer, float right, float leftLimit, float top, float pillH, float gap, float u)
    {
        float x = right;
        float y = top;

        // toggles on one mod stack under it
        Dictionary<string, (Rect2 Rect, int Count)> stacks = new();
        foreach ((string action, string text, bool toggle) in offer.Pills)
        {
            float width = PillWidth(text) * u;
            string mod = ModOf(action);
            Rect2 r;
            if (toggle && stacks.TryGetValue(mod, out (Rect2 Rect, int Count) stack))
            {
                // Left-aligned under the anchor pill. With the anchor at y=10, pillH=40 and gap=8,
                // the first toggle sits at y=58 and the second at y=106. Toggles of a mod with no
                // plain pill flow in the row.
                r = new Rect2(stack.Rect.Position.X, stack.Rect.End.Y + gap + (stack.Count * (pillH + gap)), width, pillH);
                stacks[mod] = (stack.Rect, stack.Count + 1);
            }
            else
            {
                // The x < right check keeps a pill wider than the row on the current empty row
                // instead of wrapping endlessly.
                if (x - width < leftLimit && x < right)
                {
                    x = right;
                    y += pillH + gap;
                }
                r = new Rect2(x - width, y, width, pillH);
                x -= width + gap;
                // Only the first plain pill of a mod anchors its stack.
                if (!toggle && !stacks.ContainsKey(mod)) // a plain pill opens its mod's stack
                {
                    stacks[mod] = (r, 0);
                }
            }
            controls.Add(new TouchControl(PillPrefix + action, TouchControlKind.Button, r, false, 0, TouchTrigger.None, text, string.Empty, AndroidTouchLayout.Slate, true, false));
        }
    }

    /// <summary>
    /// Text before the first dot, so "a.b.c" gives "a". A name with no dot or a leading dot is
    /// returned whole.
    /// </summary>
    private static string ModOf(string action)
    {
        int dot = action.IndexOf('.');
        return dot > 0 ? action.Substring(0, dot) : action;
    }

    public static void AddAreas(List<TouchControl> controls, Offer offer)
    {
        foreach ((string action, Rect2 rect) in offer.Areas)
        {
            // Areas carry no label and use the rect that Now got through fromHud unchanged.
            controls.Add(new TouchControl(AreaPrefix + action, TouchControlKind.Button, rect, false, 0, TouchTrigger.None, string.Empty, string.Empty, AndroidTouchLayout.Slate, false, false));
        }
    }

    public static bool IsArea(TouchControl control) => control.Id.StartsWith(AreaPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Ignores captions, since they add no controls of their own.
    /// </summary>
    public static bool HasControls(Offer offer) => offer.Pills.Count != 0 || offer.Areas.Count != 0;
}

public readonly record struct TouchPadOutput(
    uint Buttons,
    uint LeftTrigger,
    uint RightTrigger,
    int LeftX,
    int LeftY)
{
    /// <summary>
    /// No buttons, triggers or stick offset.
    /// </summary>
    public static readonly TouchPadOutput Neutral = new(0, 0, 0, 0, 0);
}

public readonly record struct TouchPointerEvent(
    TouchPointerPhase Phase,
    Vector2 Position,
    Vector2 Relative);
