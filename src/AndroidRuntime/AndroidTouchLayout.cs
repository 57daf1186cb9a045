/*
 * Builds the on-screen touch controls for a given screen size, user scale and context, returning
 * each control as a `TouchControl` record with its rectangle, kind, pad bits, trigger, label,
 * caption and colour. `Build` branches on the context. Photo and decorate layouts come from their
 * own builders, and the mirror layout is built inline; the other contexts share an Options/Start
 * pill row, face buttons around a bottom-right pivot, edge round buttons and a D-pad. All sizes
 * come from `Unit`, which is screen height over 720 times a clamped scale. `BuildSpellPicker`
 * builds a separate overlay, and `PadName` maps a finished control back to a pad name from its
 * kind, trigger and bits.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Peldelix.AndroidRuntime;

public static class AndroidTouchLayout
{
    public const string OrbsHint = "Hold: XP orbs";
    public const float StickRadius = 128f;
    /// <summary>
    /// Spell picker ids are this prefix followed by the spell's numeric id, e.g. "Spell:7".
    /// </summary>
    public const string SpellPrefix = "Spell:";
    /// <summary>
    /// Id of the full-screen control that `BuildSpellPicker` adds after the spell circles.
    /// </summary>
    public const string SpellsClose = "SpellsClose";
    /// <summary>
    /// Half-size of the D-pad box outside world and wheel, in 720-high design pixels before
    /// multiplying by the unit.
    /// </summary>
    public const float MenuDPadReach = 125f;
    /// <summary>
    /// Fraction of screen height where the edge round buttons are aimed before `Build` clamps them
    /// between the HUD and the face buttons.
    /// </summary>
    public const float EdgeHeight = 0.33f;
    /// <summary>
    /// Health HUD bottom and right edges in 720-high pixels; `Build` scales them by h/720 only, not
    /// by the user scale.
    /// </summary>
    public const float HudHealthBottom = 120f;
    public const float HudHealthRight = 300f;
    public const float OptionsInset = 40f;
    /// <summary>
    /// Serves both as the height of every top and bottom pill and as the gap kept between the
    /// Options row and the menu D-pad.
    /// </summary>
    public const float DPadClearance = 56f;
    /// <summary>
    /// Bounds `Unit` applies to the user scale.
    /// </summary>
    public const float MinScale = 0.6f;
    public const float MaxScale = 1.25f;
    public const string DecorateTap = "DecorateTap";

    /// <summary>
    /// Returns an empty list if either dimension is not positive. `itemSlots` overrides the world
    /// and wheel D-pad centre and radius. `hero` defaults to `TouchHero.Everything`. `photoPanel`
    /// and `placing` only affect photo and decorate. `mods` is ignored outside the world.
    /// </summary>
    public static IReadOnlyList<TouchControl> Build(Vector2 size, float scale, TouchContext context,
        (Vector2 Center, float Radius)? itemSlots = null, TouchHero? hero = null, bool photoPanel = true,
        string pubGame = "", bool placing = false, AndroidTouchModControls.Offer? mods = null)
    {
        List<TouchControl> controls = new();
        if (size.X <= 0f || size.Y <= 0f)
        {
            return controls;
        }

        // E.g. a 1080-high screen at scale 1 gives u = 1.5, and at scale 2 the clamp to 1.25 gives
        // u = 1.875.
        float u = Unit(size, scale);
        float w = size.X;
        float h = size.Y;
        float pad = 20f * u;
        TouchHero chosen = hero ?? TouchHero.Everything;
        // Mod buttons and edge captions only exist in the world.
        AndroidTouchModControls.Offer offer = context == TouchContext.World
            ? (mods ?? AndroidTouchModControls.Offer.None) : AndroidTouchModControls.Offer.None;
        bool world = context == TouchContext.World;
        bool wheel = context == TouchContext.Wheel;
        bool pub = context == TouchContext.PubGame;
        bool keystone = pub && pubGame == "keystone";
        float pillH = DPadClearance * u;
        float top = 14f * u;
        float gap = 10f * u;
        // `x` is a running cursor that `NextPill` moves leftwards, so Start must be taken before
        // Back. At w=1920, u=1.5: Start spans x 1704..1890, then Back spans 1479..1689.
        float x = w - pad;                          // Start/Back hug the right edge
        Rect2 start = NextPill(124f * u);
        Rect2 back = NextPill(140f * u);

        // Photo and decorate reuse the still-empty list and return their own layouts.
        if (context == TouchContext.Photo)
        {
            return BuildPhoto(controls, size, u, photoPanel);
        }

        if (context == TouchContext.Decorate)
        {
            return BuildDecorate(controls, size, u, photoPanel, placing);
        }

        // Mirror gets only the settings D-pad and a full-screen look area.
        if (context == TouchContext.Mirror)
        {
            controls.Add(SettingsDPad(size, u));
            controls.Add(new TouchControl("Look", TouchControlKind.Look, new Rect2(Vector2.Zero, size),
                Round: false, 0, TouchTrigger.None, "", "", Slate, Steers: false));
            return controls;
        }

        // Options sits at the bottom-left, its top `top + pillH` above the screen bottom.
        Rect2 options = new(OptionsInset * u, h - top - pillH, 140f * u, pillH);
        controls.Add(Pill("Options", TouchControlKind.Action, options, bits: 0u,
            label: "Options", color: Slate, steersMovement: false));
        // The slot just right of Options, used only as the world "View" latch.
        Rect2 sticksBtn = new(options.End.X + gap, options.Position.Y, 112f * u, pillH);

        // A context whose numeric value is 0 gets nothing beyond the Options pill.
        if ((int)context == 0)
        {
            return controls;
        }

        if (context == TouchContext.ModScreen)
        {
            controls.Add(Pill("Start", TouchControlKind.Button, start, bits: 16u, label: "Close",
                color: Slate, steersMovement: false));
            return controls;
        }

        // Bits 16 make `PadName` report "Start" for this pill in every remaining context.
        controls.Add(Pill("Start", TouchControlKind.Button, start, bits: 16u, label: "Menu",
            color: Slate, steersMovement: false));
        if (world || wheel)
        {
            controls.Add(Pill("Back", TouchControlKind.Latch, back, bits: 32u,
                label: "Emotes", color: Slate, steersMovement: false));
        }

        if (world)
        {
            controls.Add(Pill("LB", TouchControlKind.Latch, sticksBtn, bits: 256u,
                label: "View", color: Slate, steersMovement: false));
            // Mod pills get the x just left of Back and the HUD's right edge scaled to screen
            // height, plus the row's top, height, gap and unit.
            AndroidTouchModControls.AddPills(controls, offer, back.Position.X - gap,
                HudHealthRight * h / 720f, top, pillH, gap, u);
        }
        if (pub)
        {
            controls.Add(Pill("Stats", TouchControlKind.Latch, new Rect2(start.Position.X - gap - 132f * u, top, 132f * u, pillH), bits: 0u,
                trigger: TouchTrigger.Right, label: "Stats", color: Slate, steersMovement: false));
            string odds = pubGame switch
            {
                "magedice" => "Payouts",
                "wizardstower" => "Tips",
                _ => "Odds",
            };
            // The label sets the width: "Payouts" (7 chars) gets 176u, while "Tips" and "Odds" get
            // 132u.
            controls.Add(Pill("Odds", TouchControlKind.Latch, new Rect2(40f * u, top, (odds.Length > 4 ? 176f : 132f) * u, pillH), bits: 0u,
                trigger: TouchTrigger.Left, label: odds, color: Slate, steersMovement: false));
        }

        // Face buttons shrink to 85% in the menu; `pivot` still uses the unscaled unit.
        float k = context == TouchContext.Menu ? u * 0.85f : u;
        // Centre of A, 130u in from the padded bottom-right corner; X, Y and B ring it via
        // `FaceAt`.
        Vector2 pivot = new Vector2(w - pad - 130f * u * 1f, h - pad - 130f * u);
        float radius = 58f * k;
        controls.Add(Circle("A", pivot, 78f * k, bits: 4096u, label: "A",
            caption: CaptionFor("A", world ? "Use" : pub ? "" : "Select"),
            color: GreenA, steersMovement: world));
        // Every pub game hides X except keystone.
        if (!pub || keystone)
        {
            controls.Add(Circle("X", FaceAt(185f), radius, bits: 16384u, label: "X",
                caption: CaptionFor("X", world ? "Melee" : ""), color: BlueX, steersMovement: world));
        }
        // Outside the world Y always shows; in the world it needs a ranged or villager hero, or a
        // mod caption for Y.
        if (!world || chosen.Ranged || chosen.Villager
            || offer.Captions.ContainsKey("Y"))
        {
            string yCap = pub ? "Bank" : !world ? "" : chosen.Villager ? "Info" : "Ranged";
            controls.Add(Circle("Y", FaceAt(230f), radius, bits: 32768u, label: "Y",
                caption: CaptionFor("Y", yCap), color: YellowY, steersMovement: world));
        }
        if (!world || chosen.Magic || offer.Captions.ContainsKey("B"))
        {
            controls.Add(Circle("B", FaceAt(276f), radius, bits: 8192u,
                label: "B", caption: CaptionFor("B", world ? "Magic" : pub ? "" : "Back"), color: RedB, steersMovement: world));
        }

        // At h=720, u=k=1: hudBottom = 128. B's centre is 570 + 178·sin 276° ≈ 393, so gapTop =
        // 319 and gapH = min(54, 95.5) = 54. pillR = clamp(237.6, 182, 265) = 237.6, and inset =
        // 94.
        float hudBottom = HudHealthBottom * (h / 720f) + 8f * u;
        float gapTop = FaceAt(276f).Y - radius - 16f * k;
        // `gapH` is the edge buttons' radius, capped at half the free height between the HUD and B
        // so a button fits with room to spare.
        float gapH = Mathf.Min(54f * k, (gapTop - hudBottom) * 0.5f);
        float pillR = Mathf.Clamp(h * EdgeHeight, hudBottom + gapH, gapTop - gapH);
        float inset = 40f * u + gapH;
        // Spells opens a menu on the right edge; Lock is a latch on the left edge that also steers
        // movement.
        if (world)
        {
            controls.Add(Round("RT", TouchControlKind.Menu, new Vector2(w - inset, pillR), gapH,
                bits: 0u, trigger: TouchTrigger.Right, label: "", caption: "Spells",
                color: Violet));
        }
        if (world)
        {
            controls.Add(Round("LT", TouchControlKind.Latch, new Vector2(inset, pillR), gapH,
                bits: 0u, trigger: TouchTrigger.Left, label: "", caption: "Lock",
                color: Violet, steersMovement: true));
        }
        if (!world && !wheel)
        {
            // The top edge of the menu D-pad box, since its centre is `MenuDPadReach` above its
            // bottom, which sits `DPadClearance` above Options.
            float gy = options.Position.Y - DPadClearance * u - 250f * u;
            // Centre of LB/RB: at `pillR` unless that would overlap the D-pad top. It is never
            // higher than the top pill row allows, and `Max` wins if the two limits conflict.
            float huntBtn = Mathf.Max(top + pillH + gap + gapH, Mathf.Min(pillR, gy - gap - gapH));
            if (pub)
            {
                controls.Add(Round("LB", TouchControlKind.Button, new Vector2(inset, huntBtn), gapH,
                    bits: 256u, trigger: TouchTrigger.None,
                    label: "LB", caption: "Max bet", color: Slate));
                // Keystone is the only pub game with a Rebet button; the others get only Max bet.
                if (keystone)
                {
                    controls.Add(Round("RB", TouchControlKind.Button, new Vector2(w - inset, huntBtn), gapH,
                        bits: 512u, trigger: TouchTrigger.None,
                        label: "RB", caption: "Rebet", color: Slate));
                }
            }
            else
            {
                controls.Add(Round("LB", TouchControlKind.Button, new Vector2(inset, huntBtn), gapH,
                    bits: 256u, trigger: TouchTrigger.None,
                    label: "", caption: "Prev", color: Slate));
                controls.Add(Round("RB", TouchControlKind.Button, new Vector2(w - inset, huntBtn), gapH,
                    bits: 512u, trigger: TouchTrigger.None,
                    label: "", caption: "Next", color: Slate));
            }
        }
        (Vector2 worldSlotC, float worldSlotR) = itemSlots ?? DefaultItemSlots(size);
        if (context == TouchContext.World || context == TouchContext.Wheel)
        {
            // The half-size is at least 82k or 2.2 slot radii, but capped so the box bottom stays
            // `gap` above Options. Default at h=720: max(82.5, 82) = 82.5, within the cap of
            // 650-10-501.5 = 138.5.
            float cap = Mathf.Min(Mathf.Max(worldSlotR * 2.2f, 82f * k), options.Position.Y - gap - worldSlotC.Y);
            Vector2 halfSize = new(cap, cap);
            controls.Add(new TouchControl("DPad", TouchControlKind.DPad, new Rect2(worldSlotC - halfSize, halfSize * 2f),
                Round: true, Bits: 0u, Trigger: TouchTrigger.None,
                Label: "", Caption: "", Color: Slate, Steers: false, true));
        }
        else
        {
            // The menu D-pad sits 20u from the left edge with its bottom `DPadClearance` above the
            // Options row.
            float reach = MenuDPadReach * u;
            Vector2 centre = new(20f * u + reach, options.Position.Y - DPadClearance * u - reach);
            controls.Add(new TouchControl("DPad", TouchControlKind.DPad, new Rect2(centre - new Vector2(reach, reach), new Vector2(reach * 2f, reach * 2f)),
                Round: true, Bits: 0u, Trigger: TouchTrigger.None,
                Label: "", Caption: "", Color: Slate, Steers: false));
        }

        // Runs for every context that got this far, but `offer` is `None` outside the world.
        AndroidTouchModControls.AddAreas(controls, offer);

        // Sticks LAST
        if (world)
        {
            // The stick covers the left 45% of the screen below its top 15%, and look covers the
            // whole screen; both are appended after every button.
            float reach = h * 0.15f;
            controls.Add(new TouchControl("Stick", TouchControlKind.Stick, new Rect2(0, reach, w * 0.45f, h - reach),
                Round: false, Bits: 0u, Trigger: TouchTrigger.None,
                Label: "", Caption: "", Color: Slate, Steers: false));
            controls.Add(new TouchControl("Look", TouchControlKind.Look, new Rect2(0, 0, w, h),
                Round: false, Bits: 0u, Trigger: TouchTrigger.None,
                Label: "", Caption: "", Color: Slate, Steers: false));
        }
        return controls;

        // A mod caption for the button letter replaces the default caption.
        string CaptionFor(string button, string normal) =>
            offer.Captions.TryGetValue(button, out string caption) ? caption : normal;

        // Each call reserves a pill ending at the current `x`, then moves `x` left by the width
        // plus `gap`.
        Rect2 NextPill(float width)
        {
            x -= width;
            Rect2 pill = new(x, top, width, pillH);
            x -= gap;
            return pill;
        }

        // Face buttons sit 178k from the pivot; with Godot's y-down screen, 185° lies left, 230°
        // upper-left and 276° almost straight up.
        Vector2 FaceAt(float degrees) => pivot + Polar(178f * k, degrees);
    }

    /// <summary>
    /// A 100u-half-size box at the right edge whose top lies 82u down, just below the 14u top
    /// margin, a 48u band and a 20u gap.
    /// </summary>
    private static TouchControl SettingsDPad(Vector2 size, float u)
    {
        float pad = 100f * u;
        Vector2 centre = new(size.X - 20f * u - pad, 14f * u + 48f * u + 20f * u + pad);
        return new TouchControl("DPad", TouchControlKind.DPad, new Rect2(centre - new Vector2(pad, pad), new Vector2(pad * 2f, pad * 2f)),
            Round: true, Bits: 0u, Trigger: TouchTrigger.None,
            Label: "", Caption: "", Color: Slate, Steers: false);
    }

    // Every learned spell as a circle in a centred row at 42% height, with a
    // full-screen close control behind them.
    public static IReadOnlyList<TouchControl> BuildSpellPicker(Vector2 size, float scale,
        IReadOnlyList<(int Id, string Name)> spells)
    {
        List<TouchControl> controls = new();
        // No spells means no close control either.
        if (size.X <= 0f || size.Y <= 0f || spells.Count == 0)
        {
            return controls;
        }

        float u = Unit(size, scale);
        float radius = 54f * u;
        float pitch = 2f * radius + 44f * u;
        // Spacing shrinks to fit the width minus 40u. At 1280 wide and u=1: 3 spells use 152 with
        // centres 488, 640, 792, while 20 spells use 62 and shrink the radius to 25.
        float x = Mathf.Min(pitch, (size.X - 40f * u) / spells.Count);
        radius = Mathf.Min(radius, x * 0.5f - 6f * u);
        // Centres the row about the screen middle.
        float x0 = size.X * 0.5f - x * (spells.Count - 1) * 0.5f;
        float y = size.Y * 0.42f;
        foreach (var spell in spells)
        {
            controls.Add(Round(SpellPrefix + spell.Id, TouchControlKind.Action,
                new Vector2(x0, y), radius, bits: 0u, trigger: TouchTrigger.None,
                label: "", caption: spell.Name, color: Violet));
            x0 += x;
        }
        controls.Add(new TouchControl(SpellsClose, TouchControlKind.Action, new Rect2(Vector2.Zero, size),
            Round: false, Bits: 0u, Trigger: TouchTrigger.None,
            Label: "", Caption: "", Color: Slate, Steers: false));
        return controls;
    }

    // Buttons only when the panel is up; the two sticks always.
    private static IReadOnlyList<TouchControl> BuildPhoto(List<TouchControl> controls,
        Vector2 size, float u, bool panel)
    {
        float w = size.X, h = size.Y, pad = 20f * u;
        if (panel)
        {
            // Same spot as A's pivot in `Build` at the unscaled unit; Raise is placed at 250° from
            // it.
            Vector2 frame = new(w - pad - 130f * u, h - pad - 130f * u);
            controls.Add(Round("LT", TouchControlKind.Button, frame, 66f * u, bits: 0u,
                trigger: TouchTrigger.Left, label: "Lower", caption: "", color: Violet));
            controls.Add(Round("RT", TouchControlKind.Button, frame + Polar(178f * u, 250f), 66f * u,
                bits: 0u, trigger: TouchTrigger.Right, label: "Raise", caption: "", color: Violet));
            controls.Add(SettingsDPad(size, u));
        }
        // Stick and look use the same areas as the world layout, whether or not the panel is up.
        float clear = h * 0.15f;
        controls.Add(new TouchControl("Stick", TouchControlKind.Stick, new Rect2(0, clear, w * 0.45f, h - clear),
            Round: false, Bits: 0u, Trigger: TouchTrigger.None,
            Label: "", Caption: "", Color: Slate, Steers: false));
        controls.Add(new TouchControl("Look", TouchControlKind.Look, new Rect2(0, 0, w, h),
            Round: false, Bits: 0u, Trigger: TouchTrigger.None,
            Label: "", Caption: "", Color: Slate, Steers: false));
        return controls;
    }

    /// <summary>
    /// Scales by screen height only, ignoring the user scale; at h=720 the centre is (129, 501.5)
    /// with radius 37.5.
    /// </summary>
    public static (Vector2 Center, float Radius) DefaultItemSlots(Vector2 size)
    {
        float u = size.Y / 720f;
        return (new Vector2(129f * u, size.Y - 218.5f * u), 37.5f * u);
    }

    /// <summary>
    /// Angles are measured from +x; on Godot's y-down screen, 270° points straight up.
    /// </summary>
    private static Vector2 Polar(float radius, float degrees) =>
        new(radius * Mathf.Cos(Mathf.DegToRad(degrees)), radius * Mathf.Sin(Mathf.DegToRad(degrees)));

    public static float Unit(Vector2 size, float scale)
        => size.Y / 720f * Mathf.Clamp(scale, MinScale, MaxScale);

    /// <summary>
    /// The Panel pill appears only while the panel is hidden; the Place button, the turn pills and
    /// the item pills appear only while placing.
    /// </summary>
    private static IReadOnlyList<TouchControl> BuildDecorate(List<TouchControl> controls,
        Vector2 size, float u, bool panel, bool placing)
    {
        float w = size.X, h = size.Y, pad = 20f * u;
        float pillReach = DPadClearance * u;
        float spacing = 10f * u;

        if (!panel)
        {
            controls.Add(Pill("Panel", TouchControlKind.Action,
                new Rect2(40f * u, 14f * u, 140f * u, pillReach), bits: 0u,
                label: "Panel", color: Slate));
        }
        if (placing)
        {
            // Place uses A's bits 4096 and the same spot as A in `Build`.
            controls.Add(Circle("Place", new Vector2(w - pad - 130f * u, h - pad - 130f * u), 78f * u,
                bits: 4096u, label: "A", caption: "Place", color: GreenA));
            float w150 = 150f * u;
            float r150 = w - pad - w150;
            float l150 = r150 - spacing - w150;
            float t150 = h * 0.18f;
            // Turn pills take bits 0x100 and 0x200 (256 and 512), so `PadName` reports them as
            // "LB" and "RB".
            controls.Add(Pill("TurnLeft", TouchControlKind.Button,
                new Rect2(l150, t150, w150, pillReach), bits: 0x100u, label: "Turn left", color: Slate));
            controls.Add(Pill("TurnRight", TouchControlKind.Button,
                new Rect2(r150, t150, w150, pillReach), bits: 0x200u, label: "Turn right", color: Slate));
            controls.Add(Pill("ItemDown", TouchControlKind.Button,
                new Rect2(l150, t150 + pillReach + spacing, w150, pillReach), bits: 0x2u,
                label: "Item down", color: Slate));
            controls.Add(Pill("ItemUp", TouchControlKind.Button,
                new Rect2(r150, t150 + pillReach + spacing, w150, pillReach), bits: 0x1u,
                label: "Item up", color: Slate));
        }

        Vector2 frame = new(w - pad - 130f * u, h - pad - 130f * u);
        controls.Add(Round("Lower", TouchControlKind.Button, frame + Polar(178f * u, 180f), 58f * u,
            bits: 0u, trigger: TouchTrigger.Left, label: "Lower", caption: "", color: Violet));
        controls.Add(Round("Raise", TouchControlKind.Button, frame + Polar(178f * u, 250f), 58f * u,
            bits: 0u, trigger: TouchTrigger.Right, label: "Raise", caption: "", color: Violet));

        float clear = h * 0.15f;
        controls.Add(new TouchControl("Stick", TouchControlKind.Stick, new Rect2(0, clear, w * 0.45f, h - clear),
            Round: false, Bits: 0u, Trigger: TouchTrigger.None,
            Label: "", Caption: "", Color: Slate, Steers: false));
        controls.Add(new TouchControl("Look", TouchControlKind.Look, new Rect2(0, 0, w, h),
            Round: false, Bits: 0u, Trigger: TouchTrigger.None,
            Label: "", Caption: "", Color: Slate, Steers: false));
        return controls;
    }

    // Control -> its pad's name; sticks, look and the D-pad have none.
    public static string PadName(TouchControl control) => control.Kind switch
    {
        TouchControlKind.Stick or TouchControlKind.Look or TouchControlKind.DPad => "",
        _ => control.Trigger switch
        {
            TouchTrigger.Left => "LT",
            TouchTrigger.Right => "RT",
            _ => control.Bits switch
            {
                256 => "LB",
                512 => "RB",
                16 => "Start",
                32 => "Back",
                _ => "",
            },
        },
    };

    public static readonly Color GreenA = new(0.38f, 0.73f, 0.16f, 1);
    public static readonly Color RedB = new(0.91f, 0.18f, 0.18f, 1);
    public static readonly Color BlueX = new(0.10f, 0.47f, 0.90f, 1);
    public static readonly Color YellowY = new(1.00f, 0.73f, 0.00f, 1);
    public static readonly Color Slate = new(0.18f, 0.20f, 0.24f, 1);
    public static readonly Color Violet = new(0.42f, 0.34f, 0.72f, 1);

    /// <summary>
    /// `Circle` always makes a round `Button` with no trigger. `Round` takes any kind and trigger.
    /// `Pill` makes a rectangle whose colour defaults to `Slate`.
    /// </summary>
    private static TouchControl Circle(string id, Vector2 centre, float radius, uint bits,
        string label, string caption, Color color, bool steersMovement = false) =>
        new(id, TouchControlKind.Button,
            new Rect2(centre - new Vector2(radius, radius), new Vector2(radius * 2, radius * 2)),
            Round: true, bits, TouchTrigger.None, label, caption, color, steersMovement);

    private static TouchControl Round(string id, TouchControlKind kind, Vector2 centre, float radius,
        uint bits, TouchTrigger trigger, string label, string caption, Color color, bool steersMovement = false) =>
        new(id, kind,
            new Rect2(centre - new Vector2(radius, radius), new Vector2(radius * 2, radius * 2)),
            Round: true, bits, trigger, label, caption, color, steersMovement);

    private static TouchControl Pill(string id, TouchControlKind kind, Rect2 bounds, uint bits,
        TouchTrigger trigger = TouchTrigger.None, string label = "", string caption = "",
        Color? color = null, bool steersMovement = false) =>
        new(id, kind, bounds, Round: false, bits, trigger, label, caption,
            color ?? Slate, steersMovement);
}
