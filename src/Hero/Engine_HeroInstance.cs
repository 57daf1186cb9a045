using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Animations;
using Peldelix.Entities;
using Peldelix.Equipment;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Physics;
using Peldelix.Textures;

namespace Peldelix.Hero;

/// <summary>
/// Hero actor. Parents a clothing outfit: each
/// <see cref="ClothingSlot"/> chooses an equipped item (or none) through an
/// inspector dropdown, and the chosen models merge into the single body
/// <see cref="Mesh"/>.
/// </summary>
[Tool, GlobalClass]
public partial class Engine_HeroInstance : Engine_EntityInstance
{
  public const string FemaleMeta = "hero_female";
  public const string BodyModelsMeta = "hero_body_models";
  public const string OutfitMeta = "hero_outfit";
  public const string OutfitOpenMeta = "hero_outfit_open";
  public const string MorphMeta = "hero_morph_stats";

  /// <summary>Editor suffix for an outer layer's open-variant toggle.</summary>
  public const string OpenSuffix = " Open";

  // Per-slot chosen entry as an option index (0 = none); keyed by engine slot.
  private readonly Dictionary<ClothingSlot, int> _selection = new();

  // Slots currently wearing their open variant.
  private readonly HashSet<ClothingSlot> _open = new();

  // Character-reshaping sliders.
  private readonly HeroMorphStats _morphs = new();

  // The outfit composition behind the current mesh.
  private OutfitResult? _outfit;

  // Resolved corrective meshes by source path, shared across sliders.
  private readonly Dictionary<string, HeroMorphSet?> _morphSets = new(StringComparer.OrdinalIgnoreCase);

  // Accumulated bone morph offsets for the current stats; reset on rebuild.
  private Dictionary<string, BoneMorphOffset>? _skeletal;

  // Texture morphs active for the current stats.
  private Dictionary<uint, List<TextureMorphEntry>>? _textureMorphs;

  /// <summary>Whether this instance was created for the female model set.</summary>
  public bool Female {
    // Absent metadata means the male model set.
    get => HasMeta(FemaleMeta) && GetMeta(FemaleMeta).AsBool();
  }

  /// <inheritdoc/>
  public override void _Ready() => Rebuild();

  /// <summary>Body model resources used for this instance.</summary>
  public string[] BodyModels {
    get => HasMeta(BodyModelsMeta) ? GetMeta(BodyModelsMeta).AsStringArray() : [];
  }

  /// <summary>
  /// Rebuild this instance: composite the body with every chosen clothing
  /// piece, drape the attachments with their cloth node, assign the mesh,
  /// and apply baked lighting.
  /// </summary>
  public void Rebuild() {
    Dictionary<ClothingSlot, ClothingEntry> choices = new();
    foreach (ClothingSlot slot in Engine_HeroWardrobe.SlotsFor(Female)) {
      // Index 0 means no item. An index past the current option list is skipped rather than
      // failing, for example after the wardrobe shrinks.
      if (_selection.TryGetValue(slot, out int index) && index > 0) {
        List<WardrobeOption> options = Engine_HeroWardrobe.OptionsFor(slot, Female);
        if (index < options.Count && options[index].Entry is { } entry) {
          choices[slot] = entry;
        }
      }
    }
    // Cleared so Skeletal() re-accumulates bone offsets from the current slider values instead of
    // reusing the previous rebuild's.
    _skeletal = null;
    _outfit = Engine_HeroOutfit.Resolve(choices, Female, _open);
    // Body models come first, and clothing paths are appended once each. Contains is
    // case-sensitive, so paths differing only in case are both kept.
    List<string> models = [.. BodyModels];
    foreach (string path in _outfit.ModelPaths) {
      if (!models.Contains(path)) {
        models.Add(path);
      }
    }
    _textureMorphs = Engine_HeroTextureMorph.Active(_morphs);
    // TextureOverride is static and shared by every material build, so it is set only around this
    // composite and cleared in finally; a throwing build must not leave morph textures on
    // unrelated loads.
    Engine_MdlMaterial.TextureOverride = MorphTexture;
    ArrayMesh? mesh;
    try {
      mesh = Engine_MdlComposite.Build(models, ResolvePart, out _, out int skipped);
    } finally {
      Engine_MdlMaterial.TextureOverride = null;
    }
    if (mesh is not null) {
      // The morphed mesh is a new resource, so the part metadata has to be copied onto it before
      // it replaces the composite.
      if (Skeletal(mesh) is { } rebuilt) {
        CarryPartSpans(mesh, rebuilt);
        Mesh = rebuilt;
      } else {
        Mesh = mesh;
      }
      // Runs after Mesh is assigned because the cloth attach reads the mesh just built.
      RefreshCloth();
      Engine_LevelBakedLighting.ApplyInstanceLighting(this, Engine_SkyEnvironmentNode.Current?.Lighting);
      GetNodeOrNull<Engine_EntityAnimator>("Animator")?.Rebind();
    }
    // Metadata is written even when the composite fails, so the chosen state still persists with
    // the level.
    StoreSelection();
    StoreOpen();
    StoreMorphs();
    // The Open toggles and the Worn/Hidden/Unresolved rows depend on the new selection and outfit,
    // so the inspector must re-query the list.
    NotifyPropertyListChanged();
  }

  // The skeletal rebuild produces a fresh mesh; carry the per-part path and
  // span metadata of the composite across to it.
  private static void CarryPartSpans(ArrayMesh from, ArrayMesh to) {
    if (from.HasMeta("mdl_part_paths")) {
      to.SetMeta("mdl_part_paths", from.GetMeta("mdl_part_paths"));
    }
    if (from.HasMeta("mdl_part_spans")) {
      to.SetMeta("mdl_part_spans", from.GetMeta("mdl_part_spans"));
    }
  }

  private void RefreshCloth() {
    Engine_ClothBody.Attach(
      this,
      Mesh,
      _outfit?.ModelPaths ?? (IReadOnlyList<string>)Array.Empty<string>()
    );
  }

  // Texture overrides for the current pass: the active texture morphs' maps.
  private Godot.Texture2D? MorphTexture(string name, TexSemantic semantic) =>
    _textureMorphs is null || _textureMorphs.Count == 0 ? null : Engine_HeroTextureMorph.Resolve(name, _textureMorphs);

  // Apply the accumulated bone morph offsets to the mesh. Null (use the mesh
  // as-is) when there are no offsets or no rig.
  private ArrayMesh? Skeletal(ArrayMesh mesh) {
    // Computed lazily and kept until the next Rebuild resets it, so repeated calls within one
    // rebuild share one accumulation.
    _skeletal ??= Engine_SkeletalMorphs.Accumulate(_morphs, Female);
    if (_skeletal.Count == 0 || Engine_MdlRig.TryFrom(mesh) is not { } rig) {
      return null;
    }
    if (Engine_HeroBodyMorph.Build(rig, _skeletal) is not { } morphed) {
      return null;
    }
    if (Engine_HeroBodyMorph.Apply(mesh, morphed) is not { } applied) {
      return null;
    }
    // Keep the rest pose of the morphed rig on the mesh.
    applied.SetMeta("bone_rest", morphed.Rest);
    return applied;
  }

  // Decode a body/clothing prototype. With texture morphs active the stream
  // cache is bypassed so materials are built with the overrides.
  private ArrayMesh? DecodePart(string path) {
    // With no active texture morphs the shared streamed prototype is used. Otherwise the part is
    // decoded fresh so its materials pick up TextureOverride rather than cached textures.
    if (_textureMorphs is null || _textureMorphs.Count == 0) {
      return Engine_PropStreamer.Resolve(path);
    }
    if (Engine_BnkMeshLoader.ReadBytes(path) is not { } raw) {
      return null;
    }
    return Engine_MdlMesh.TryCreateMesh(raw, path, out _, out _);
  }

  // The part source the composite draws, its sources blended with their
  // morphed corrective meshes for the current stats.
  private Mesh? ResolvePart(string path) {
    HeroMorphSet? set = MorphSetFor(path);
    return set == null ? DecodePart(path)
      : Engine_HeroMorph.Blend(path, set.Targets, _morphs, DecodePart);
  }

  private HeroMorphSet? MorphSetFor(string path) {
    // Null results are cached too, so a path with no morph set is looked up in the catalog only
    // once.
    if (_morphSets.TryGetValue(path, out var set)) {
      return set;
    }
    set = Engine_HeroMorphCatalog.For(path);
    _morphSets[path] = set;
    return set;
  }

  /// <summary>The resolved body prototype's authored morph sources (editor).</summary>
  public HeroMorphSet? BodyMorphs() {
    foreach (string path in BodyModels) {
      if (MorphSetFor(path) is { } set) {
        return set;
      }
    }
    return null;
  }

  private void StoreMorphs() {
    Godot.Collections.Dictionary dict = new();
    foreach (var slider in Engine_HeroMorphSliders.All) {
      dict[(int)slider.Input] = _morphs[slider.Input];
    }
    SetMeta(MorphMeta, dict);
  }

  private void LoadMorphs() {
    if (!HasMeta(MorphMeta)) {
      return;
    }
    Godot.Collections.Dictionary dict = GetMeta(MorphMeta).AsGodotDictionary();
    foreach (Variant key in dict.Keys) {
      // Keys were written as the slider input cast to int; values come back as doubles and are
      // narrowed to float.
      _morphs[(HeroMorphInput)key.AsInt32()] = (float)dict[key].AsDouble();
    }
  }

  /// <summary>The equipped entry for a slot, or null.</summary>
  public ClothingEntry? SelectedEntry(ClothingSlot slot) {
    if (!_selection.TryGetValue(slot, out int index) || index <= 0) {
      return null;
    }
    List<WardrobeOption> options = Engine_HeroWardrobe.OptionsFor(slot, Female);
    return index < options.Count ? options[index].Entry : null;
  }

  private bool CanOpen(ClothingSlot slot) =>
    SelectedEntry(slot)?.HasOpenVariant(Female) == true;

  // Mirror the open toggles into instance metadata.
  private void StoreOpen() {
    Godot.Collections.Dictionary dict = new();
    foreach (ClothingSlot slot in _open) {
      dict[(int)slot] = true;
    }
    SetMeta(OutfitOpenMeta, dict);
  }

  // Restore the open toggles from instance metadata (inspector recreation).
  private void LoadOpen() {
    // Only restores into an empty set, so toggles changed in memory are never overwritten by stale
    // metadata on later inspector calls.
    if (_open.Count > 0 || !HasMeta(OutfitOpenMeta)) {
      return;
    }
    Godot.Collections.Dictionary dict = GetMeta(OutfitOpenMeta).AsGodotDictionary();
    foreach (Variant key in dict.Keys) {
      if (dict[key].AsBool()) {
        _open.Add((ClothingSlot)key.AsInt32());
      }
    }
  }

  // Mirror the per-slot selection into instance metadata so it persists in
  // saved levels.
  private void StoreSelection() {
    Godot.Collections.Dictionary dict = new();
    foreach (var pair in _selection) {
      dict[(int)pair.Key] = pair.Value;
    }
    SetMeta(OutfitMeta, dict);
  }

  // Restore the selection from instance metadata (inspector recreation).
  private void LoadSelection() {
    // Same rule as LoadOpen: metadata fills the selection only while it is empty, so it is
    // restored once per instance.
    if (_selection.Count > 0 || !HasMeta(OutfitMeta)) {
      return;
    }
    Godot.Collections.Dictionary dict = GetMeta(OutfitMeta).AsGodotDictionary();
    foreach (Variant key in dict.Keys) {
      _selection[(ClothingSlot)key.AsInt32()] = dict[key].AsInt32();
    }
  }

  /// <inheritdoc/>
  public override Godot.Collections.Array<Godot.Collections.Dictionary> _GetPropertyList() {
    Godot.Collections.Array<Godot.Collections.Dictionary> list = base._GetPropertyList();
    // Restored before building the list so the dropdowns, sliders and Open toggles reflect saved
    // state after the inspector recreates the node.
    LoadSelection();
    LoadOpen();
    LoadMorphs();
    Group(list, "Morphs");
    foreach (var slider in Engine_HeroMorphSliders.All) {
      list.Add(new Godot.Collections.Dictionary {
        { "name", slider.Label },
        { "type", (int)Variant.Type.Float },
        { "usage", (int)PropertyUsageFlags.Default },
        { "hint", (int)PropertyHint.Range },
        { "hint_string", slider.RangeHint }
      });
    }
    Group(list, "Outfit");
    foreach (ClothingSlot slot in Engine_HeroWardrobe.SlotsFor(Female)) {
      List<WardrobeOption> options = Engine_HeroWardrobe.OptionsFor(slot, Female);
      list.Add(new Godot.Collections.Dictionary {
        { "name", Engine_ClothingSlots.LabelOf(slot) },
        { "type", (int)Variant.Type.Int },
        { "usage", (int)PropertyUsageFlags.Default },
        { "hint", (int)PropertyHint.Enum },
        { "hint_string", Engine_HeroWardrobe.HintFor(options) },
      });
      // The Open toggle is offered only when the equipped entry has an open variant for this body.
      if (CanOpen(slot)) {
        list.Add(new Godot.Collections.Dictionary {
          { "name", Engine_ClothingSlots.LabelOf(slot) + OpenSuffix },
          { "type", (int)Variant.Type.Bool },
          { "usage", (int)PropertyUsageFlags.Default },
        });
      }
    }
    // These rows appear only after a Rebuild has produced an outfit.
    if (_outfit is not null && _outfit.Layers.Count > 0) {
      Group(list, "Worn");
      for (int i = 0; i < _outfit.Layers.Count; i++) {
        Row(list, $"Layer {i + 1}");
      }
    }
    if (_outfit is not null && _outfit.Occluded.Count > 0) {
      Group(list, "Hidden By Outer Layer");
      for (int i = 0; i < _outfit.Occluded.Count; i++) {
        Row(list, $"Hidden {i + 1}");
      }
    }
    if (_outfit is not null && _outfit.Missing.Count > 0) {
      Group(list, "Unresolved Models");
      for (int i = 0; i < _outfit.Missing.Count; i++) {
        Row(list, $"Unresolved {i + 1}");
      }
    }
    return list;
  }

  /// <inheritdoc/>
  public override Variant _Get(StringName property) {
    string name = property.ToString();
    LoadSelection();
    LoadOpen();
    LoadMorphs();
    if (Engine_HeroMorphSliders.TryFind(name, out var slider)) {
      return _morphs[slider.Input];
    }
    foreach (ClothingSlot slot in Engine_HeroWardrobe.SlotsFor(Female)) {
      if (Engine_ClothingSlots.LabelOf(slot) == name) {
        return _selection.TryGetValue(slot, out int idx) ? idx : 0;
      }
      if (Engine_ClothingSlots.LabelOf(slot) + OpenSuffix == name) {
        return _open.Contains(slot);
      }
    }
    if (_outfit is not null) {
      if (TryIndexed("Layer ", name, _outfit.Layers.Count, out int ix)) {
        OutfitLayer layer = _outfit.Layers[ix];
        // Read-only summary, e.g. "Torso: Coat [open]  (layer 4, areas 0x1A, 2 cluster(s))".
        return $"{Engine_ClothingSlots.LabelOf(layer.Slot)}: {layer.Name}"
          + (layer.Open ? " [open]" : "")
          + $"  (layer {layer.SortLayer}, areas 0x{layer.BodyAreasCovered:X}, "
          + $"{layer.ClustersCovered.Count} cluster(s))";
      }
      if (TryIndexed("Hidden ", name, _outfit.Occluded.Count, out ix)) {
        return _outfit.Occluded[ix];
      }
      if (TryIndexed("Unresolved ", name, _outfit.Missing.Count, out ix)) {
        return _outfit.Missing[ix];
      }
    }
    return base._Get(property);
  }

  /// <summary>
  /// Row names are 1-based. "Layer 3" maps to index 2, and "Layer 0" or a number above count is
  /// rejected.
  /// </summary>
  private static bool TryIndexed(string prefix, string name, int count, out int index) {
    index = 0;
    if (!name.StartsWith(prefix, StringComparison.Ordinal)
      || !int.TryParse(name[prefix.Length..], out int number)
      || number < 1
      || number > count) {
      return false;
    }
    index = number - 1;
    return true;
  }

  /// <inheritdoc/>
  public override bool _Set(StringName property, Variant value) {
    string name = property.ToString();
    if (Engine_HeroMorphSliders.TryFind(name, out var slider)) {
      Engine_HeroMorphSliders.Set(_morphs, slider, (float)value.AsDouble());
      Rebuild();
      return true;
    }
    foreach (ClothingSlot slot in Engine_HeroWardrobe.SlotsFor(Female)) {
      if (Engine_ClothingSlots.LabelOf(slot) + OpenSuffix == name) {
        if (value.AsBool()) {
          _open.Add(slot);
        } else {
          _open.Remove(slot);
        }
        Rebuild();
        return true;
      }
      if (Engine_ClothingSlots.LabelOf(slot) == name) {
        // The raw index is stored. Range checking happens in Rebuild and SelectedEntry.
        _selection[slot] = value.AsInt32();
        Rebuild();
        return true;
      }
    }
    return base._Set(property, value);
  }

  /// <summary>
  /// A Nil-typed Group entry starts an inspector group, and the properties added after it belong to
  /// that group.
  /// </summary>
  private static void Group(Godot.Collections.Array<Godot.Collections.Dictionary> list, string name) =>
    list.Add(new Godot.Collections.Dictionary {
      { "name", name },
      { "type", (int)Variant.Type.Nil },
      { "usage", (int)PropertyUsageFlags.Group },
      { "hint_string", string.Empty }
    });

  /// <summary>
  /// Editor usage without Storage, so these rows show in the inspector but are not saved with the
  /// level.
  /// </summary>
  private static void Row(Godot.Collections.Array<Godot.Collections.Dictionary> list, string name) =>
    list.Add(new Godot.Collections.Dictionary {
      { "name", name },
      { "type", (int)Variant.Type.String },
      { "usage", (int)(PropertyUsageFlags.ReadOnly | PropertyUsageFlags.Editor) }
    });
}
