using System;
using System.Globalization;

namespace Peldelix.Core;

/// Detects the gamepad family and maps a canonical pad button to a glyph name
/// for the family. Gameplay input stays canonical: Sony and Nintendo pads use
/// the same South/East/West/North positions as Xbox.
public static class Engine_ControllerFamily
{
    /// USB vendor ids (SDL guid bytes 4-5, little-endian).
    public const int SonyVendor = 0x054C;
    public const int NintendoVendor = 0x057E;
    public const int MicrosoftVendor = 0x045E;

    /// Family from the SDL vendor/product, falling back to the device name.
    /// A DualSense (product 0x0CE6/0x0DF2) is PlayStation 5; every other Sony
    /// pad is the PlayStation family. Vendor 0 (unknown) is read from the guid;
    /// an unknown vendor goes through the name.
    public static ControllerFamily Classify(string name, string guid,
        int vendor = 0, int product = 0)
    {
        // The guid is read only when no vendor is passed. In that case a passed product is
        // replaced by the guid's product.
        if (vendor == 0)
        {
            var ids = GuidIds(guid);
            // A malformed guid leaves vendor at 0, so classification falls through to ByName.
            if (ids != null) (vendor, product) = ids.Value;
        }
        switch (vendor)
        {
            case SonyVendor:
                // A Sony product that is not listed still counts as PlayStation 5 when the name
                // says DualSense or PS5.
                return Array.IndexOf(DualSenseProducts, product) >= 0 || NamesDualSense(name)
                    ? ControllerFamily.PlayStation5 : ControllerFamily.PlayStation;
            case NintendoVendor: return ControllerFamily.Nintendo;
            case MicrosoftVendor: return ControllerFamily.Xbox;
        }
        return ByName(name);
    }

    /// Family from the joypad name alone. This is only a fallback: a
    /// DualShock 4 can report its Bluetooth host name ("Wireless Controller"),
    /// so the USB vendor/product above is authoritative when the platform
    /// supplies it.
    public static ControllerFamily ByName(string name)
    {
        // A null or empty name is Unknown. Lowercasing with the invariant culture keeps matches
        // independent of the locale.
        string n = (name ?? string.Empty).ToLowerInvariant();
        if (n.Length == 0) return ControllerFamily.Unknown;
        // This check must come before the PlayStation one, which would otherwise claim DualSense
        // pads.
        if (NamesDualSense(n)) return ControllerFamily.PlayStation5;
        if (n.Contains("dualshock") || n.Contains("playstation") || n.Contains("ps4")
            || n.Contains("ps3") || n.Contains("sony"))
            return ControllerFamily.PlayStation;
        if (n.Contains("pro controller") || n.Contains("joy-con") || n.Contains("joycon")
            || n.Contains("nintendo") || n.Contains("switch")
            || n.Contains("snes controller") || n.Contains("n64 controller"))
            return ControllerFamily.Nintendo;
        if (n.Contains("xbox") || n.Contains("xinput") || n.Contains("x-box")
            || n.Contains("microsoft"))
            return ControllerFamily.Xbox;
        return ControllerFamily.Unknown;
    }

    static readonly int[] DualSenseProducts = { 0x0CE6, 0x0DF2 };

    static bool NamesDualSense(string name)
    {
        string n = (name ?? string.Empty).ToLowerInvariant();
        return n.Contains("dualsense") || n.Contains("ps5");
    }

    /// Little-endian vendor and product from an SDL guid's first 10 bytes
    /// (bus, vendor, product). Null when the guid is malformed.
    public static (int vendor, int product)? GuidIds(string guid)
    {
        // Offsets are hex-character positions. Char 0 holds the bus, char 8 (byte 4) the vendor
        // and char 16 (byte 8) the product, so 20 characters cover 10 bytes. A zero bus or vendor
        // counts as malformed.
        if (guid == null || guid.Length < 20) return null;
        if (!Le16(guid, 0, out int bus) || bus == 0
            || !Le16(guid, 8, out int vendor) || vendor == 0
            || !Le16(guid, 16, out int product))
            return null;
        return (vendor, product);
    }

    static bool Le16(string hex, int at, out int value)
    {
        value = 0;
        if (!byte.TryParse(hex.AsSpan(at, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out byte lo) ||
            !byte.TryParse(hex.AsSpan(at + 2, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out byte hi))
            return false;
        // Bytes are stored low first: "5e04" gives lo 0x5E and hi 0x04, which is 0x045E.
        value = lo | (hi << 8);
        return true;
    }

    public static string Label(GlyphStyle style, PadInput input, bool ps5 = false)
    {
        switch (style)
        {
            case GlyphStyle.PlayStation:
                switch (input)
                {
                    case PadInput.A: return "Cross";
                    case PadInput.B: return "Circle";
                    case PadInput.X: return "Square";
                    case PadInput.Y: return "Triangle";
                    case PadInput.LB: return "L1";
                    case PadInput.RB: return "R1";
                    case PadInput.LT: return "L2";
                    case PadInput.RT: return "R2";
                    case PadInput.L3: return "L3";
                    case PadInput.R3: return "R3";
                    case PadInput.Start: return "Options";
                    // PlayStation 5 pads name the Back position Create; older pads name it Share.
                    case PadInput.Back: return ps5 ? "Create" : "Share";
                    default: return DpadLabel(input);
                }
            case GlyphStyle.Switch:
                switch (input)
                {
                    case PadInput.A: return "B"; // Nintendo A = Xbox B position.
                    case PadInput.B: return "A";
                    case PadInput.X: return "Y";
                    case PadInput.Y: return "X";
                    case PadInput.LB: return "L";
                    case PadInput.RB: return "R";
                    case PadInput.LT: return "ZL";
                    case PadInput.RT: return "ZR";
                    case PadInput.L3: return "LS";
                    case PadInput.R3: return "RS";
                    case PadInput.Start: return "+";
                    case PadInput.Back: return "-";
                    default: return DpadLabel(input);
                }
            default:
                switch (input)
                {
                    case PadInput.L3: return "LS";
                    case PadInput.R3: return "RS";
                    case PadInput.A: case PadInput.B: case PadInput.X: case PadInput.Y:
                    case PadInput.LB: case PadInput.RB: case PadInput.LT: case PadInput.RT:
                    case PadInput.Start: case PadInput.Back:
                        // Xbox-style labels are the enum names themselves.
                        return input.ToString();
                    default: return DpadLabel(input);
                }
        }
    }

    /// <summary>
    /// Any input that is not up, down or left is labelled right.
    /// </summary>
    static string DpadLabel(PadInput input)
        => input == PadInput.DpadUp ? "D-pad up"
         : input == PadInput.DpadDown ? "D-pad down"
         : input == PadInput.DpadLeft ? "D-pad left"
         : "D-pad right";

    /// Resolves a glyph-style setting: "auto" follows the family of the given
    /// controller (PlayStation covers PlayStation 5); an explicit style
    /// overrides it.
    public static GlyphStyle Resolve(string setting, ControllerFamily family)
    {
        // An explicit style wins. "auto", empty, null and unrecognised settings all fall back to
        // the controller family.
        switch ((setting ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "xbox": return GlyphStyle.Xbox;
            case "playstation": case "ps": return GlyphStyle.PlayStation;
            case "switch": case "nintendo": return GlyphStyle.Switch;
        }
        switch (family)
        {
            case ControllerFamily.PlayStation:
            case ControllerFamily.PlayStation5:
                return GlyphStyle.PlayStation;
            case ControllerFamily.Nintendo:
                return GlyphStyle.Switch;
            default:
                // Xbox, Unknown and any other family use Xbox glyphs.
                return GlyphStyle.Xbox;
        }
    }
}
