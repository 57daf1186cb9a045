using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Level;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Measures, for every level and several moments of the day, how far the
/// displayed sun is from the light the world is lit by, and prints the
/// fog, sun/moon position and tone-map values alongside.
/// <para>
/// <c>PELDELIX_GAME_DATA</c> points at the game data; <c>PELDELIX_SUN_LEVEL</c>
/// limits the run to levels whose name contains it.
/// </para>
/// </summary>
public partial class SunCheck : Node
{
  /// <summary>
  /// Fractions of a day; the printout multiplies by 24, so .375 is 09:00 and .625 is 15:00.
  /// </summary>
  static readonly float[] Hours = [0f, .25f, .375f, .5f, .625f, .75f];
  public override void _Ready()
  {
    string data = Engine_GameData.Resolve();
    // Without game data nothing can be measured, so the run exits with code 1.
    if (data.Length == 0)
    {
      GD.PrintErr("[sun-check] no game data; set PELDELIX_GAME_DATA.");
      GetTree().Quit(1); return;
    }

    using BnkFileSystem fs = BnkFileSystem.Mount(
      data);
    // Unset or empty keeps every level; otherwise names are filtered by case-insensitive
    // substring.
    string want = OS.GetEnvironment("PELDELIX_SUN_LEVEL");
    List<LevelEntry> levels = Engine_LevelIndex.Discover(fs);
    if (want.Length != 0)
      levels = [.. levels.Where(l => l.Name.Contains(
        want, StringComparison.OrdinalIgnoreCase))];

    GD.Print($"[sun-check] data='{data}' levels={levels.Count}");
    int samples = 0, separated = 0;
    float worst = 0f;
    string? worstAt = null;

    HashSet<string> seen = [];
    foreach (LevelEntry loaded in levels)
    {
      if (!seen.Add(loaded.Name))
        continue; // each level name is checked once

      List<byte[]?> chain = Engine_SkyEnvironment.BuildGdbChain(loaded,
        path => fs.TryGetFile(path, out BnkFile? f)
          ? f.ReadAllBytes()
          : null);
      GD.Print($"[sun-check] {loaded.Name}: " +
        $"gdb chain {chain.Count}");
      // A level with no gdb data still counts in levels= above but yields no samples.
      if (chain.Count == 0)
        continue;

      // The theme's axis settings print once per level.
      bool sampled = false;
      foreach (float t in Hours)
      {
        if (!Engine_ThemeTimeline.TryExtractSkyBlended(chain, t,
            out SkyTheme? skyTheme) || skyTheme == null)
        {
          GD.Print($"[sun-check] {loaded.Name} t={t}: " +
            "no sky theme");
          continue;
        }

        SkyFrame frame = Engine_SkyFrame.Evaluate(skyTheme, t);
        Vector3 sun = new(frame.SunDirection[0],
          frame.SunDirection[1], frame.SunDirection[2]);
        Vector3 light = new(frame.MainLightDirection[0],
          frame.MainLightDirection[1], frame.MainLightDirection[2]);
        // A zero-length direction cannot be normalised; the whole hour is skipped, fog and
        // tone-map lines included, and adds no sample.
        if (sun.LengthSquared() < 1e-6f || light.LengthSquared() < 1e-6f)
          continue;

        // Exact float compare holds because t comes straight from the .5f entry in Hours.
        if (t == 0.5f)
        {
          // Fog parameters at midday, with the opacity the fog reaches
          // at a set of distances from the camera.
          AtmosphereState fog = Engine_SkyAtmosphere.Compute(
            Engine_SkyAtmosphere.FromFrame(frame, skyTheme));
          // Both are fixed at 1, so they only show in the printout and leave the opacity unscaled.
          const float terrainFogBlend = 1f, fogColourFactor = 1f;
          float ax = fog.BetaRayleigh[0] + fog.BetaMie[0];
          float ay = fog.BetaRayleigh[1] + fog.BetaMie[1];
          float az = fog.BetaRayleigh[2] + fog.BetaMie[2];
          StringBuilder ramp = new();
          foreach (float metres in (float[])[5f, 10f, 25f, 50f, 100f,
              200f, 400f])
          {
            float span = metres - fog.ScatteringMisc[0];
            // Nearer than the fog start there is no fog.
            if (span <= 0f)
            {
              ramp.Append($" {metres:0}=0%");
              continue;
            }
            // The fog span beyond the start is capped at 2000 m.
            float ramped = MathF.Min(span, 2000f);
            // depth = depthAtFar * (span * recipFarRange)^exponent; a span equal to the far range
            // gives exactly depthAtFar whatever the exponent.
            float depth = fog.FogOpticalDepthAtFar *
              MathF.Pow(ramped * fog.FogRecipFarRange,
                fog.FogExponent);
            // Only the second extinction channel drives the ramp; ay * depth = 1 gives 1 - e^-1,
            // about 63%.
            float opacity = fogColourFactor *
              (1f - MathF.Exp(-ay * depth));
            ramp.Append($" {metres:0}={opacity * 100:0}%");
          }
          GD.Print(
            $"[fog] {loaded.Name} start={fog.ScatteringMisc[0]:0.#} " +
            $"depth={fog.FogOpticalDepthAtFar:0.##} " +
            $"exp={fog.FogExponent:0.##} " +
            $"blend={terrainFogBlend:0.##} " +
            $"colourFactor={fogColourFactor:0.##} " +
            $"beta=({ax:0.0000},{ay:0.0000},{az:0.0000}) |{ramp}");
        }

        // Sun and moon as heading (clockwise from north, east = 90)
        // and elevation in Godot space, and the angle between them.
        // Godot's negative Z is north, so the heading is
        // atan2(x, -z), not atan2(x, z).
        Vector3 sunG = Engine_SkyFrame.ToGodot(frame.SunDirection).Normalized();
        Vector3 moonG = Engine_SkyFrame.ToGodot(frame.MoonDirection).Normalized();
        float sunAz = Mathf.RadToDeg(Mathf.Atan2(sunG.X, -sunG.Z));
        float moonAz = Mathf.RadToDeg(Mathf.Atan2(moonG.X, -moonG.Z));
        // Atan2 returns -180..180; shifting negatives gives 0..360, so -90 prints as 270 (west).
        if (sunAz < 0f) sunAz += 360f;
        if (moonAz < 0f) moonAz += 360f;
        // Clamped so rounding just past ±1 cannot make Asin return NaN.
        float sunEl = Mathf.RadToDeg(MathF.Asin(
          Mathf.Clamp(sunG.Y, -1f, 1f)));
        float moonEl = Mathf.RadToDeg(MathF.Asin(
          Mathf.Clamp(moonG.Y, -1f, 1f)));
        float gap = Mathf.RadToDeg(sunG.AngleTo(moonG));
        GD.Print($"[celestial] {loaded.Name} t={t:0.000} " +
          $"({t * 24f:00.0}h) " +
          $"sun az={sunAz:000.0} el={sunEl:+00.0;-00.0} | " +
          $"moon az={moonAz:000.0} el={moonEl:+00.0;-00.0} | " +
          $"apart={gap:000.0}deg");

        // Tone-map fields from the blended theme at this hour.
        if (Engine_ThemeTimeline.TryExtractToneMapBlended(chain, t,
            out ToneMapTheme? toneMap) && toneMap != null)
        {
          // Reads indices up to 23, so V must hold at least 24 entries.
          float[] v = toneMap.V;
          GD.Print($"[tonemap] {loaded.Name} t={t:0.000} " +
            $"midGray={v[1]:0.###} " +
            $"contrastEnh={v[6]:0.###} " +
            $"contrastExp={v[7]:0.###} " +
            $"maxDev={v[8]:0.###} " +
            $"clamping={v[9]:0.###} " +
            $"bloomThrAvg={v[13]:0.###} " +
            $"bloomFactor={v[14]:0.###} " +
            $"sat={v[23]:0.###} " +
            $"colourSens={v[19]:0.###} " +
            $"avgLo={v[11]:0.###} " +
            $"maxLo={v[12]:0.###}");
        }

        // The horizontal direction shadows fall in, against the
        // horizontal direction pointing away from the sun.
        Vector3 sunDir = Engine_SkyFrame.ToGodot(frame.SunDirection);
        // Negated so it points the way light travels, where shadows fall; sunH likewise points
        // away from the sun, and Y is dropped for both.
        Vector3 lightDir = -Engine_SkyFrame.ToGodot(frame.MainLightDirection);
        Vector2 lightH = new(lightDir.X, lightDir.Z);
        Vector2 sunH = new(-sunDir.X, -sunDir.Z);
        // A near-vertical light or sun has no usable horizontal heading, so no bearing is printed.
        if (lightH.LengthSquared() > 1e-6f &&
            sunH.LengthSquared() > 1e-6f)
        {
          float bearing = Mathf.RadToDeg(
            lightH.Normalized().AngleTo(sunH.Normalized()));
          GD.Print($"[sun-check]     t={t:0.000} " +
            $"shadowVsAwayFromSun={bearing:0.0}deg " +
            $"(0 = correct, 180 = shadow points AT the sun)");
        }

        // The angle between the sun disc and the main light direction.
        Vector3 suny = sun.Normalized();
        // Both vectors are in the frame's own space, so the angle needs no Godot conversion; the
        // clamp keeps Acos off NaN.
        float sep = Mathf.RadToDeg(MathF.Acos(
          Math.Clamp(suny.Dot(light.Normalized()), -1f, 1f)));

        samples++;
        if (sep > .5f)
          separated++;
        // worstAt stays null when no hour produced a sample, and the total then prints an empty
        // location.
        if (sep > worst)
        {
          worst = sep;
          worstAt = $"{loaded.Name} @ {t:0.000}";
        }

        if (!sampled)
        {
          GD.Print($"[sun-check] {loaded.Name}: " +
            $"axisElev={skyTheme.SunAxisElevation:0.0} " +
            $"rigXY={skyTheme.LightRigXyRotation:0.0} " +
            $"moonElev={(skyTheme.HasMoonAxis ? skyTheme.MoonAxisElevation : -1f):0.#} " +
            $"moonXY={skyTheme.MoonAxisXyRotation:0.#} moonZ={skyTheme.MoonAxisZOffset:0.##} " +
            $"discXY={skyTheme.SunAxisXyRotation:0.0} discZ={skyTheme.SunAxisZOffset:0.00} " +
            $"elev=[{string.Join(",", skyTheme.MainLightElevation.Select(e => e.ToString("0")))}]");
          sampled = true;
        }
        GD.Print($"[sun-check]     t={t:0.000} " +
          $"disc=({sun.X:0.00},{sun.Y:0.00},{sun.Z:0.00}) " +
          $"light=({light.X:0.00},{light.Y:0.00},{light.Z:0.00}) " +
          $"sep={sep:0.0}deg");
      }
    }

    GD.Print($"[sun-check] TOTAL: {separated} of {samples} samples " +
      $"separate the disc from the light by more than 0.5deg; " +
      $"worst {worst:0.0}deg at {worstAt}");
    // Always exits 0: separation is reported, not treated as a failure.
    GetTree().Quit(0);
  }
}
