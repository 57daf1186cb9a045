/*
 * Maps numeric attribute ids back to readable names. A fixed list of known names is hashed once
 * with Engine_GameHash.AttributeId into a dictionary, and all lookups read from that dictionary.
 * Describe gives a printable fallback for unknown ids, while TryGetName reports whether an id is
 * known.
 */
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Ui;

public static class Engine_BgfAttributeNames
{
    /// <summary>
    /// Adding a name here makes its hashed id describable.
    /// </summary>
    private static readonly string[] Known =
    {
        "name", "active", "visible", "opacity", "colour", "color",
        "position.x", "position.y", "position.z",
        "rotation.x", "rotation.y", "rotation.z",
        "scale.x", "scale.y", "scale.z",
        "pivot.x", "pivot.y", "pivot.z",
        "width", "height", "depth", "fov", "clipnear", "clipfar", "orthographic",
        "lookatpoint.x", "lookatpoint.y", "lookatpoint.z",
        "brightness",
        "lightdiffuse.r", "lightdiffuse.g", "lightdiffuse.b",
        "lightspecular.r", "lightspecular.g", "lightspecular.b",
        "lightambient.r", "lightambient.g", "lightambient.b",
        "attenuation", "falloff", "range", "conangle",
        "texture", "material", "blendmode", "twosided", "alpharef",
        "diffuse.r", "diffuse.g", "diffuse.b", "diffuse.a",
        "emissive.r", "emissive.g", "emissive.b",
        "specular.r", "specular.g", "specular.b",
        "u", "v", "scaleu", "scalev", "offsetu", "offsetv",
        "text", "font", "fontsize", "size", "halign", "valign", "boxwidth", "boxheight", "wordwrap", "linespacing",
        "TintingAmount", "MeterName", "SlideFaderName", "SlideFader2Name", "PulserName", "BoxName", "TextName",
        "TinterName", "SlideToggleName", "SlideSetName", "PrimDescName", "ImageName", "Movie", "Mask",
        "RenderInGame", "MaskName", "Scroller", "ScrollerName", "TextID", "textstring", "texttype",
        "textcolor.r", "textcolor.g", "textcolor.b",
        "backcolor.r", "backcolor.g", "backcolor.b",
        "usebackcolor", "horzscroll", "vertscroll", "leading", "tracking", "orientation", "renderstyle",
        "rotationorder", "priority", "endtime", "timeoffset",
        "widescreenXPos", "widescreenYPos", "WidescreenXWidth", "centerXPos",
        "String1", "String2", "Float1", "Float2",
    };

    /// <summary>
    /// Static initializers run in textual order, so Known is already filled when Build runs; moving
    /// this field above Known would make Build read null.
    /// </summary>
    private static readonly Dictionary<uint, string> ById = Build();

    private static Dictionary<uint, string> Build()
    {
        Dictionary<uint, string> map = new(Known.Length);
        foreach (string n in Known)
        {
            // Indexer assignment means a hash collision keeps the later name instead of throwing
            // during type initialization.
            map[Engine_GameHash.AttributeId(n)] = n;
        }

        return map;
    }

    /// <summary>
    /// Unknown ids print as '#' plus uppercase hex padded to seven digits, so 0x1A2B gives
    /// "#0001A2B".
    /// </summary>
    public static string Describe(uint id) => ById.TryGetValue(id, out string name) ? name : $"#{id:X7}";

    public static bool TryGetName(uint id, out string name) => ById.TryGetValue(id, out name);
}
