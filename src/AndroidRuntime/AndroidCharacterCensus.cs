using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Entities;
using Peldelix.Game;
using Peldelix.Models;
using Peldelix.Physics;

namespace Peldelix.AndroidRuntime;

/// <summary>What the characters the camera will draw cost, measured where the draw occurs.</summary>
/// <remarks>
/// AndroidEffectCensus weighs the render passes drawn in full and at 512. This weighs the relit and
/// skinned geometry: the only surfaces drawn in full and the only thing the fur opening replaces.
///
/// One count, not two, because the answer depends on which surfaces survive the final cull. Cluster
/// collapsing and fade closures set a surface's triangle count to zero only after enumeration begins, so
/// a census read from asset files overstates any scene that collapses.
/// </remarks>
public static class AndroidCharacterCensus
{
   public const int CharacterBones = 12;

   /// <summary>
   /// The characters this census counts and culls by distance: the body the debug server reads.
   /// The one definition of a character both the census and the cull read, so the number that
   /// decides nothing is reported from the set that does.
   /// </summary>
   public static bool IsCharacterBody(Node node)
   {
      return GameDebugServer.IsCharacterBody(node);
   }

   /// <summary>The exclusive distance band a range falls in: the key of the per-band tally, and of the cull's own.</summary>
   /// <remarks>
   /// One function, so the census' received-by-band columns, the per-body refusal line and the cull's
   /// bands can never disagree about where a band's edge lies. Band <see cref="Bands"/>.Length is therefore
   /// the at-or-beyond-every-edge band.
   /// </remarks>
   public static int BandOf(float metres)
   {
      // Edges are ascending metres, and a distance exactly on an edge falls in the band above. 15
      // gives band 2 (15-30m) and 70 gives band 4. A negative or NaN distance stays in band 0.
      int band = 0;
      while(band < Bands.Length && metres >= Bands[band])
         ++band;
      return band;
   }

   public static Dictionary<string, object> Describe(Node entities, Camera3D camera)
   {
      Godot.Collections.Array<Plane> frustum = camera.GetFrustum();
      Vector3 position = camera.GlobalPosition;
      uint cullMask = camera.CullMask;
      Dictionary<ulong, ShaderFacts> memo = new();
      Dictionary<ulong, Node> owners = new();
      SortedDictionary<string, Tally> rows = new(StringComparer.Ordinal);
      HashSet<ulong> counted = new();
      int[] charactersByBand = new int[Bands.Length + 1];

      // Recursive, and not limited to scene-owned nodes, so geometry added at runtime is found
      // too. The type filter also admits subclasses, which is why the pattern test below narrows
      // each node.
      foreach(Node node in entities.FindChildren("*", nameof(GeometryInstance3D), true, false))
      {
         // Skips what the camera cannot draw: nodes hidden in the tree, nodes on no layer the
         // camera's cull mask sees, and shadow-only casters, which reach shadow maps but never the
         // view.
         if(node is not GeometryInstance3D geometry || !geometry.IsVisibleInTree() ||
            (geometry.Layers & cullMask) == 0 || geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
            continue;

         // Only mesh and multimesh instances carry a mesh to count; any other geometry yields null
         // and is skipped.
         Mesh mesh = geometry is MeshInstance3D instance ? instance.Mesh
         : geometry is MultiMeshInstance3D multi ? multi.Multimesh?.Mesh
         : null;
         if(mesh == null)
            continue;

         // Local bounds moved into world space. Distance is measured to the box centre, not the
         // node origin, for both the frustum test and the visibility-range test.
         Aabb box = geometry.GlobalTransform * geometry.GetAabb();
         float distance = (box.GetCenter() - position).Length();
         if(!Inside(frustum, box) || !InRange(geometry, distance))
            continue;

         Node owner = OwnerOf(geometry, entities, owners);
         // Geometry with no character above it is rigid. A body's own mesh gets one row, and the
         // other parts of a character get one row per part kind.
         string group = owner == null ? "rigid" : owner == geometry ? "character body" : "character " + PartOf(geometry);
         if(!rows.TryGetValue(group, out Tally row))
            rows[group] = row = new Tally();
         // A character is counted once, at the first of its meshes to pass the culls. It is banded
         // by its own origin rather than that mesh's centre. The cast throws unless every
         // character body is a Node3D.
         if(owner != null && counted.Add(owner.GetInstanceId()))
            ++charactersByBand[BandOf(((Node3D)owner).GlobalPosition.DistanceTo(position))];
         Count(row, geometry, mesh, memo);
      }

      Dictionary<string, object> groups = new();
      foreach(var (group, row) in rows)
         groups[group] = row.Row();
      Dictionary<string, int> byBand = new();
      for(int band = 0; band < charactersByBand.Length; ++band)
      {
         // Labels come out as 0-5m, 5-15m, 15-30m, 30-60m and 60m+.
         string lower = band == 0 ? "0" : Bands[band - 1].ToString("0");
         byBand[band < Bands.Length ? $"{lower}-{Bands[band]:0}m" : lower + "m+"] = charactersByBand[band];
      }
      (int furred, int shells) = Engine_ModernFur.Counts;
      return new Dictionary<string, object>
      {
         ["characters"] = counted.Count,
         ["charactersByDistance"] = byBand,
         ["rows"] = groups,
         ["furredInstances"] = furred,
         ["furShellPasses"] = shells,
         ["android_fur_max_shells"] = AndroidFurShells.Current,
         ["android_character_cull_back"] = AndroidCharacterCull.On,
         ["bodyVariantSurfacesRemoved"] = Engine_BodyVariants.SurfacesRemoved,
         ["levers"] = AndroidCharacterLevers.Census(),
         ["rigidLevers"] = AndroidEntityProps.Census()
      };
   }

   /// <summary>The character this node belongs to: its own body, or the cloth it skins onto the body.</summary>
   /// <remarks>
   /// Climbed once per node and remembered, so the census costs what reading does rather than what reading
   /// costs times what it reads. Null for rigid geometry: furniture, architecture and props are a separate
   /// question this census does not answer, stated on the line rather than left to be inferred.
   /// </remarks>
   private static Node OwnerOf(Node node, Node root, Dictionary<ulong, Node> cache)
   {
      List<ulong> climbed = new();
      Node owner = null;
      // Root itself is never tested, so the entities node is never taken for a character body.
      for(Node current = node; current != null && current != root; current = current.GetParent())
      {
         ulong id = current.GetInstanceId();
         // A miss resets owner to null, so a climb that reaches root without finding a body
         // returns null.
         if(cache.TryGetValue(id, out owner))
            break;
         climbed.Add(id);
         if(IsCharacterBody(current))
         {
            owner = current;
            break;
         }
      }
      // Every node passed gets the answer, null included, so later climbs stop at the first cached
      // ancestor.
      foreach(ulong id in climbed)
         cache[id] = owner;
      return owner;
   }

   /// <summary>Which part of a character a mesh is, for the per-body rows; never on a frame.</summary>
   private static string PartOf(GeometryInstance3D node)
   {
      // Order matters. Cloth wins over the name tests, and a name match wins over the skin test,
      // so a skinned mesh named FurShells reads as fur shells.
      return node switch
      {
         Engine_ClothBody => "cloth",
         _ when node.Name == (StringName)"FurShells" => "fur shells",
         _ when node.Name == (StringName)"ViewTwin" => "view twin",
         MeshInstance3D { Skin: not null } => "skinned part",
         _ => "attachment"
      };
   }

   private static void Count(Tally t, GeometryInstance3D g, Mesh mesh, Dictionary<ulong, ShaderFacts> facts)
   {
      ++t.Nodes;
      if(g.Transparency > 0)
         ++t.Fading;
      bool skinned = g is MeshInstance3D { Skin: not null };
      if(skinned)
         ++t.SkinnedNodes;

      int surfaces = mesh.GetSurfaceCount();
      for(int i = 0; i < surfaces; ++i)
      {
         Material collapsed = (g as MeshInstance3D)?.GetSurfaceOverrideMaterial(i);
         // A collapsed surface is tallied separately and adds no surfaces, triangles or passes.
         if(Engine_HiddenClusters.IsCollapsed(collapsed))
         {
            ++t.Collapsed;
            continue;
         }
         ++t.Surfaces;

         if(mesh is ArrayMesh array)
         {
            int vertices = array.SurfaceGetArrayLen(i);
            int indices = array.SurfaceGetArrayIndexLen(i);
            // Indexed surfaces count indices and unindexed ones count vertices; 3,600 indices give
            // 1,200 triangles. Only ArrayMesh surfaces add geometry, while other meshes add
            // surfaces and passes alone.
            t.Triangles += (long)(indices > 0 ? indices : vertices) / 3;
            t.Vertices += vertices;
            if(skinned)
               t.SkinnedVertices += vertices;
         }

         // The node's override replaces every surface. Without one, the surface override comes
         // before the mesh's own material.
         Material top = g.MaterialOverride ?? collapsed ?? mesh.SurfaceGetMaterial(i);
         int guard = 0;
         // At most 32 passes are followed along a NextPass chain per surface.
         for(Material pass = top; pass != null && guard++ < 32; pass = pass.NextPass)
            CountPass(t, pass, facts);
      }
      if(g.MaterialOverlay != null)
      {
         ++t.Overlays;
         // The overlay draws over every surface, so a three-surface mesh adds three overlay
         // passes.
         for(int i = 0; i < surfaces; ++i)
            CountPass(t, g.MaterialOverlay, facts);
      }
   }

   private static void CountPass(Tally t, Material pass, Dictionary<ulong, ShaderFacts> facts)
   {
      ++t.Passes;
      // Materials without a shader still count as passes, but as neither lite nor full.
      if(pass is not ShaderMaterial { Shader: { } shader })
      {
         t.Families["(not a shader material)"] = t.Families.GetValueOrDefault("(not a shader material)") + 1;
         return;
      }

      ShaderFacts fact = FactsOf(shader, facts);
      t.Families[fact.Family] = t.Families.GetValueOrDefault(fact.Family) + 1;
      if(fact.Lite)
         ++t.LitePasses;
      else
         ++t.FullPasses;
      if(fact.TwoSided)
         ++t.TwoSidedPasses;
      if(fact.Blended)
         ++t.BlendedPasses;
   }

   private static ShaderFacts FactsOf(Shader shader, Dictionary<ulong, ShaderFacts> cache)
   {
      // Keyed by shader instance and kept for a single Describe call, so each shader's code is
      // parsed once per census.
      ulong id = shader.GetInstanceId();
      if(cache.TryGetValue(id, out ShaderFacts facts))
         return facts;

      string asset = Engine_ShaderSpecialisation.PathOf(shader);
      string path = Engine_ShaderVariant.FullPathOf(asset);
      string code = shader.Code ?? string.Empty;
      Match mode = RenderMode.Match(code);
      string modes = mode.Success ? mode.Groups[1].Value : string.Empty;
      // The family is the resolved file's name, marked +spec when specialisation defines are set.
      // Lite means the variant path differs from the asset's own path.
      string family = (path.Length != 0 ? System.IO.Path.GetFileNameWithoutExtension(path) : "(built in code)")
      + (Engine_ShaderSpecialisation.DefinesOf(shader).Count != 0 ? " +spec" : string.Empty);
      ShaderFacts result = new(family, asset != path, Regex.IsMatch(modes, @"\bcull_disabled\b"),
         Regex.IsMatch(modes, @"\b(depth_draw_never|blend_add|blend_sub|blend_mul|blend_premul_alpha)\b"));
      cache[id] = result;
      return result;
   }

   private static bool InRange(GeometryInstance3D g, float distance)
   {
      // Mirrors the visibility range with its margins: a begin of 10 with a margin of 2 counts
      // from 8 m. A begin or end of zero or less means no bound on that side.
      if(g.VisibilityRangeBegin > 0 && distance < g.VisibilityRangeBegin - g.VisibilityRangeBeginMargin)
         return false;
      return g.VisibilityRangeEnd <= 0 || distance <= g.VisibilityRangeEnd + g.VisibilityRangeEndMargin;
   }

   /// <remarks>
   /// Conservative, exactly as the frustum cull the renderer runs is: a box the view marks as outside is one
   /// the draw loop never measures, and the census counts it in neither column.
   /// </remarks>
   private static bool Inside(Godot.Collections.Array<Plane> planes, Aabb box)
   {
      Vector3 center = box.GetCenter();
      Vector3 extent = box.Size * 0.5f;
      foreach(Plane plane in planes)
      {
         // Half-extents projected onto the plane normal: normal (0,0,1) with extent (1,2,3) gives
         // 3. A box is out only when its centre lies further than that beyond a plane, so boxes
         // straddling a plane stay in.
         float radius = Mathf.Abs(plane.Normal.X) * extent.X + Mathf.Abs(plane.Normal.Y) * extent.Y
         + Mathf.Abs(plane.Normal.Z) * extent.Z;
         if(plane.DistanceTo(center) > radius)
            return false;
      }
      return true;
   }

   /// <summary>
   /// Must stay ascending: BandOf stops at the first edge the distance is under, and the labels
   /// pair neighbouring edges as a range.
   /// </summary>
   private static readonly float[] Bands = { 5f, 15f, 30f, 60f };

   private static readonly Regex RenderMode = new(@"(?m)^\s*render_mode\s+([^;]*);", RegexOptions.CultureInvariant);

   private sealed class Tally
   {
      public int Nodes, Surfaces, Passes, LitePasses, FullPasses, TwoSidedPasses, BlendedPasses;
      public int Collapsed, Fading, Overlays, SkinnedNodes;
      public long Triangles, Vertices, SkinnedVertices;
      public readonly SortedDictionary<string, int> Families = new(StringComparer.Ordinal);

      public Dictionary<string, object> Row()
      {
         return new Dictionary<string, object>
         {
            ["nodes"] = Nodes,
            ["surfaces"] = Surfaces,
            ["passes"] = Passes,
            ["litePasses"] = LitePasses,
            ["fullPasses"] = FullPasses,
            ["twoSidedPasses"] = TwoSidedPasses,
            ["blendedPasses"] = BlendedPasses,
            ["collapsedSurfaces"] = Collapsed,
            ["fadingNodes"] = Fading,
            ["overlayNodes"] = Overlays,
            ["trianglesLod0"] = Triangles,
            ["vertices"] = Vertices,
            ["skinnedNodes"] = SkinnedNodes,
            ["skinnedVertices"] = SkinnedVertices,
            ["passesByShader"] = new Dictionary<string, int>(Families)
         };
      }
   }

   private readonly record struct ShaderFacts(string Family, bool Lite, bool TwoSided, bool Blended);
}
