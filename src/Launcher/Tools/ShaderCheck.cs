/*
 * Runs the fixed shader list and then the variant paths through one loop, loading each file,
 * reading its uniform list and checking that list against the source text. A running failure
 * count, updated by every path, decides the exit code passed to the tree's quit call once the loop
 * ends.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Models;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Loads and compiles every engine shader, printing each result.
/// A shader whose uniform list comes back empty although its source
/// declares uniforms is reported as a compile failure. The tree quits
/// with exit code 1 when any shader failed, 0 otherwise.
/// </summary>
public partial class ShaderCheck : Node
{
  static readonly string[] Shaders = [
    "res://src/Engine/material/standard_material.gdshader",
    "res://src/Engine/material/standard_material_phong.gdshader",
    "res://src/Engine/material/standard_material_culled.gdshader",
    "res://src/Engine/material/standard_material_translucent.gdshader",
    "res://src/Engine/material/standard_material_wind.gdshader",
    "res://src/Engine/material/standard_material_tree.gdshader",
    "res://src/Engine/material/fur_shell.gdshader",
    "res://src/Engine/material/fur_shell_depth.gdshader",
    "res://src/Engine/material/families/tree_canopy.gdshader",
    "res://src/Engine/level/terrain/terrain_splat.gdshader",
    "res://src/Engine/level/water/water.gdshader",
    "res://src/Engine/level/environment/sky.gdshader",
    "res://src/Engine/level/environment/clouds.gdshader",
    "res://src/Engine/fx/fx_particle.gdshader",
    "res://src/Engine/entities/entity_highlight_silhouette.gdshader",
    "res://src/Engine/entities/entity_saturation_mask.gdshader",
    "res://src/Engine/entities/entity_fade_depth.gdshader",
    "res://src/Engine/entities/entity_fade_depth_mask.gdshader",
    "res://src/Engine/entities/shadow_caster.gdshader",
    "res://src/Engine/entities/shadow_caster_solid.gdshader",
    "res://src/Engine/entities/shadow_caster_cutout.gdshader",
  ];

  public override void _Ready()
  {
    int failed = 0;
    foreach (string path in Shaders.Concat(Engine_ShaderVariant.AllVariantPaths))
    {
      // A load that returns null counts as a failure and skips the uniform check, since there is
      // no code to inspect.
      Shader? shader = Engine_ShaderSpecialisation.LoadFile(path);
      if (shader == null)
      {
        GD.Print($"[shader] LOAD FAILED {path}");
        failed++;
        continue;
      }

      ShaderMaterial sync = new() { Shader = shader };
      int uniforms = shader.GetShaderUniformList().Count;
      // An empty uniform list alone is not a failure, because a shader may declare none. The
      // multiline pattern looks for a line whose first word is uniform, so "  uniform vec4 tint;"
      // matches while a commented "// uniform" line does not.
      bool declared = Regex.IsMatch(shader.Code, @"(?m)^\s*uniform\b",
        RegexOptions.CultureInvariant);
      if (uniforms == 0 && declared)
      {
        GD.Print($"[shader] COMPILE FAILED {path}"
          + " — see the SHADER ERROR above");
        failed++;
        continue;
      }

      GD.Print($"[shader] ok {path} ({uniforms} uniforms)");
    }

    GD.Print($"[shader] done, {failed} failed to load");
    // Any single failure, whether a load or a compile, makes the exit code 1.
    GetTree().Quit(failed == 0 ? 0 : 1);
  }
}
