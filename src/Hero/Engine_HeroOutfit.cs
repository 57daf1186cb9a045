using System;
using System.Collections.Generic;
using Peldelix.Equipment;

namespace Peldelix.Hero;

/// <summary>
/// One worn garment of an outfit.
/// </summary>
public sealed class OutfitLayer
{
    public ClothingSlot Slot { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Worn as its open variant.
    /// </summary>
    public bool Open { get; init; }

    public string ModelPath { get; init; } = string.Empty;

    /// <summary>
    /// The record's cluster sort layer: higher layers are worn over lower ones.
    /// </summary>
    public int SortLayer { get; init; }

    public uint BodyAreasCovered { get; init; }

    /// <summary>
    /// The normalised cluster names the garment covers on the worn body.
    /// </summary>
    public List<string> ClustersCovered { get; init; } = new();
}

/// <summary>
/// What an outfit comes to: the models to merge into the body, the garments worn, the garments an
/// outer layer hides entirely, and the garments whose model did not resolve.
/// </summary>
public sealed class OutfitResult
{
    public List<string> ModelPaths { get; } = new();

    /// <summary>
    /// Innermost first.
    /// </summary>
    public List<OutfitLayer> Layers { get; } = new();

    public List<string> Occluded { get; } = new();

    public List<string> Missing { get; } = new();
}

/// <summary>
/// Resolves the hero's per-slot clothing choices into the garments worn and the models drawn.
/// </summary>
public static class Engine_HeroOutfit
{
    /// <summary>
    /// Layers are ordered by sort layer, then slot. A garment is hidden by the outer layers when it
    /// covers at least one cluster and every cluster it covers is covered by a garment on a higher
    /// layer, as the guest hides parts; hidden garments are listed in Occluded and not drawn.
    /// </summary>
    public static OutfitResult Resolve(IReadOnlyDictionary<ClothingSlot, ClothingEntry> choices, bool female, IReadOnlySet<ClothingSlot> open)
    {
        OutfitResult result = new();
        List<OutfitLayer> layers = new();
        foreach (KeyValuePair<ClothingSlot, ClothingEntry> choice in choices)
        {
            ClothingEntry entry = choice.Value;
            bool isOpen = open.Contains(choice.Key) && entry.HasOpenVariant(female);
            string path = entry.ModelPathFor(female, isOpen);
            if (path.Length == 0)
            {
                result.Missing.Add($"{Engine_ClothingSlots.LabelOf(choice.Key)}: {entry.Name} (0x{entry.RecordHash:X8})");
                continue;
            }

            layers.Add(new OutfitLayer
            {
                Slot = choice.Key,
                Name = entry.Name,
                Open = isOpen,
                ModelPath = path,
                SortLayer = entry.Detail.ClusterSortLayer,
                BodyAreasCovered = entry.Detail.BodyAreasCovered,
                ClustersCovered = ClustersFor(entry.Detail, female, isOpen),
            });
        }

        layers.Sort((a, b) => a.SortLayer != b.SortLayer ? a.SortLayer.CompareTo(b.SortLayer) : a.Slot.CompareTo(b.Slot));

        foreach (OutfitLayer layer in layers)
        {
            if (HiddenByOuter(layer, layers))
            {
                result.Occluded.Add($"{Engine_ClothingSlots.LabelOf(layer.Slot)}: {layer.Name}");
                continue;
            }

            result.Layers.Add(layer);
            if (!result.ModelPaths.Contains(layer.ModelPath))
            {
                result.ModelPaths.Add(layer.ModelPath);
            }
        }

        return result;
    }

    private static bool HiddenByOuter(OutfitLayer layer, List<OutfitLayer> layers)
    {
        if (layer.ClustersCovered.Count == 0)
        {
            return false;
        }

        HashSet<string> outer = new(StringComparer.OrdinalIgnoreCase);
        foreach (OutfitLayer other in layers)
        {
            if (other.SortLayer > layer.SortLayer)
            {
                outer.UnionWith(other.ClustersCovered);
            }
        }

        foreach (string cluster in layer.ClustersCovered)
        {
            if (!outer.Contains(cluster))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The open variant covers the record's open cluster set where it has one.
    /// </summary>
    private static List<string> ClustersFor(ItemDetail detail, bool female, bool open)
    {
        if (open)
        {
            List<string> covered = female && detail.FemaleOpenClustersCovered.Count > 0
                ? detail.FemaleOpenClustersCovered
                : detail.OpenClustersCovered;
            if (covered.Count > 0)
            {
                List<string> names = new(covered.Count);
                foreach (string cluster in covered)
                {
                    names.Add(Engine_ItemNames.Normalise(cluster));
                }

                return names;
            }
        }

        return Engine_ClothingSlots.ClustersFor(detail, female);
    }
}
