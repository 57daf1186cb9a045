using System;
using System.Text.RegularExpressions;

namespace Peldelix.Models;

/// <summary>
/// Computes the weather (wetness, snow and snow sparkle) on the recipe's lit surface shaders.
/// </summary>
public static class Engine_ClassicWeather
{
	/// <summary>
	/// The recipe's lit pixel shaders, in the spelling of its entry names, on pass zero only.
	/// </summary>
	public static bool Supports(string pixelEntry, int pass) => pass == 0 && (
		pixelEntry.StartsWith("PSHADER_STANDARDMATERIAL", StringComparison.Ordinal) ||
		pixelEntry.StartsWith("PSHADER_LANDSCAPEMATERIAL", StringComparison.Ordinal) ||
		pixelEntry.StartsWith("PSHADER_TRUNK", StringComparison.Ordinal) ||
		pixelEntry.StartsWith("PSHADER_GRASS", StringComparison.Ordinal));

	/// <summary>
	/// Adapts one recipe shader: captures the world position and normal the weather reads, and
	/// routes the shader's colour output through it.
	/// </summary>
	public static string Adapt(string source)
	{
		const string capture =
			"\nds_world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;\n" +
			"ds_normal = normalize(MODEL_NORMAL_MATRIX * NORMAL);\n";

		// The capture goes at the very start of vertex(); a shader without one gets no capture.
		source = Regex.Replace(source, @"void\s+vertex\s*\(\s*\)\s*\{", m => m.Value + capture);
		// The shader's own colour output becomes the base colour the weather reads; without one,
		// the base colour is clamped.
		source = source.Replace("#define XR_COLOUR_OUT(c)", "#define DS_BASE_COLOUR(c)");
		// Only the first definition line is taken. It is cut out here and put back after
		// render_mode, ahead of the XR_COLOUR_OUT that uses it.
		var match = Regex.Match(source, @"#define DS_BASE_COLOUR\(c\)[^\r\n]*");
		var baseColour = match.Success ? match.Value : Clamp;

		if (match.Success)
		{
			source = source.Remove(match.Index, match.Length);
		}

		var structs =
			"#include \"res://src/Engine/level/environment/dynamic/dynamic_surface_weather.gdshaderinc\"\n" +
			"varying vec3 ds_world;\nvarying vec3 ds_normal;\n" + baseColour + "\n" +
			"#define XR_COLOUR_OUT(c) surface_classic(DS_BASE_COLOUR(c), ds_world, normalize(ds_normal), normalize(CAMERA_POSITION_WORLD - ds_world))\n";

		// The source must contain a render_mode statement. The block goes right after its
		// semicolon.
		int type = source.IndexOf("render_mode ", StringComparison.Ordinal);
		int end  = source.IndexOf(';', type) + 1;

		return source.Insert(end, "\n" + structs);
	}

	/// <summary>
	/// Used when the shader defines no colour output: the colour's rgb is clamped to [0, 31.875].
	/// </summary>
	private const string Clamp = "#define DS_BASE_COLOUR(c) clamp((c).rgb, vec3(0), vec3(31.875))";
}
