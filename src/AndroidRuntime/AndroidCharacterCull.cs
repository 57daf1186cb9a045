using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

/// <summary>The two-sided character surfaces' back faces, opted in as <c>android_character_cull_back=true</c>.</summary>
/// <remarks>
/// Every surface the fable's assets declare two-sided supplies its own interior: the upper and lower lids,
/// the corneas, the beard, hair, the upper teeth and the clothing each draw a back face, so the view can
/// look at the inside of a body that has no inside there. On a headset the character is drawn once per eye
/// and every pixel of it is paid for twice; removing the faces that cannot be seen is the architecture's
/// own idiom, exactly as frontside cloth is only ever drawn single-sided.
///
/// The change ships in the specialised shader and nowhere else. Flipping <c>cull_disabled</c> in the
/// shipped material would send it to every platform: Quest fetches its pak hours after launch, so the
/// unspecialised assets are what a headset renders until then, every desktop runs them, and the PC build of
/// the same lite shaders keeps its two-sided characters. The specialised copies are derived from those
/// assets on the headset ~/.peldelix only, so the decision is read on the headset alone and nowhere else.
/// </remarks>
public static class AndroidCharacterCull
{
   public const string Key = "android_character_cull_back";
   public const string Define = "FABLE_SPEC_CULL_BACK";

   /// <summary>
   /// The one reading of the lever, which is also what the proof of its circulation records: a claim that
   /// the launch reached the binary is checked against the function that reached it, not against a copy of
   /// its lookup.
   /// </summary>
   public static bool Wanted(IReadOnlyDictionary<string, string> values)
   {
      // A missing key reads as false.
      return Engine_PeldelixConfig.Bool(values, Key, false);
   }

   /// <summary>
   /// Off by default: a build that predates the key, or one its launch left unread, keeps the two-sided
   /// surfaces the assets were authored with.
   /// </summary>
   public static bool On => Chosen.Value;

   /// <summary>Whether one model's shader should be specialised: the lever is up and the mesh has a surface to change.</summary>
   /// <remarks>
   /// Counted per mesh rather than per shader, because a surface is what the change is made of and a skinned
   /// surface is what an unskinned variant would leave alone. Rigid architecture stays byte-for-byte the
   /// authored asset, which is what keeps the desktop's bake-key profile and its derivative cache valid.
   /// </remarks>
   public static bool For(MdlInfo info)
   {
      // A null info counts as having no skinned parts.
      return Decide(On, info?.SkinnedCount ?? 0);
   }

   public static bool Decide(bool on, uint skinnedParts)
   {
      // Both must hold. With the lever off, or nothing skinned, the shader stays unspecialised.
      return on && skinnedParts != 0;
   }

   /// <summary>The render mode with its two-sided statement removed: face culling back, the only change stated.</summary>
   /// <remarks>
   /// Every opaque character surface is two-sided, so no character is left with a doorway: the seal the
   /// backface expansion commentary tells a source author to add exists precisely so a closed mesh stops
   /// showing its interior, and here it is the geometry that shows the interior, so removing those faces is
   /// the seal. The mode otherwise changes nothing: the separate statements, including depth prepass, draw
   /// and skip_vertex_transform, are untouched, so the shell opening shares these prepasses unmodified.
   /// Sub-purposes are left behind, as the shell carve removes the same statement without them.
   /// </remarks>
   public static string CullBack(string code)
   {
      // Unlike the census' pattern, group 1 here keeps the indentation and keyword, so it can
      // stand in for the whole statement. Only the first render_mode is examined.
      Match mode = RenderMode.Match(code);
      // With no statement, or no cull_disabled in it, the same code comes back unchanged.
      if(!mode.Success || !TwoSided.IsMatch(mode.Groups[1].Value))
         return code;

      // Only the first cull_disabled is replaced, and the semicolon the group excludes is put
      // back. render_mode unshaded, cull_disabled; becomes render_mode unshaded, cull_back;.
      string kept = TwoSided.Replace(mode.Groups[1].Value, "cull_back", 1);
      return code.Remove(mode.Index, mode.Length).Insert(mode.Index, kept + ";");
   }

   /// <summary>Whether a shader omits its faces when facing away: the form every material in the assets states.</summary>
   public static bool IsTwoSided(string code)
   {
      Match mode = RenderMode.Match(code);
      // True only when the first render_mode statement lists cull_disabled.
      return mode.Success && TwoSided.IsMatch(mode.Groups[1].Value);
   }

   /// <summary>
   /// Runs once per process through Chosen, whose default Lazy mode lets a single thread run it.
   /// The log line therefore appears once, and a changed setting needs a relaunch.
   /// </summary>
   private static bool Read()
   {
      // Off outside Android or without the lite variants, and then neither the config nor the log
      // is touched.
      if(!Engine_Platform.IsAndroid || !Engine_ShaderVariant.Lite)
         return false;

      bool wanted;
      try
      {
         wanted = Wanted(Engine_PeldelixConfig.Read(out _));
      }
      catch(Exception)
      {
         // A config that fails to read leaves the lever off, and the exception never reaches
         // readers of On.
         wanted = false;
      }
      GD.Print($"[material] {Key}={wanted}: characters' cutout and translucent surfaces draw "
      + (wanted ? "front faces only (relaunch to change)" : "both sides"));
      return wanted;
   }

   /// <remarks>The statement only, never its trailing sub-purposes, whose names are allowed to vary per build.</remarks>
   private static readonly Regex RenderMode = new(@"(?m)^(\s*render_mode\s+[^;]*);", RegexOptions.CultureInvariant);

   /// <summary>
   /// Word boundaries stop longer identifiers that contain the word from matching.
   /// </summary>
   private static readonly Regex TwoSided = new(@"\bcull_disabled\b", RegexOptions.CultureInvariant);

   /// <remarks>
   /// One reading for every caller: the core and the proof both report what the lever is, so they cannot
   /// drift apart. Decided once because every surface's specialisation is baked from it.
   /// </remarks>
   private static readonly Lazy<bool> Chosen = new(Read);
}
