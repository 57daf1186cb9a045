/*
 * A mutable property bag for one item's data: record and definition hashes, names and tags, model
 * paths with cluster coverage, preview transform, icon, category and weapon data, and economy and
 * stat values. Nearly every member has a public setter, and the list members are get-only.
 */
using System.Collections.Generic;
using Godot;

namespace Peldelix.Equipment
{
    public sealed class ItemDetail
    {
        public uint RecordHash { get; set; }
        public uint DefinitionHash { get; set; }
        public uint InventoryComponentHash { get; set; }
        public string InternalName { get; set; } = "";

        public string Label { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public uint NameTag { get; set; }
        public string NameTagName { get; set; } = "";
        public uint DescTag { get; set; }
        public string DescTagName { get; set; } = "";
        public bool Unnamed { get; set; }

        public uint ModelPathHash { get; set; }
        public string ModelPath { get; set; } = "";
        public uint WornModelPathHash { get; set; }
        public string WornModelPath { get; set; } = "";
        public uint FemaleWornModelPathHash { get; set; }
        public string FemaleWornModelPath { get; set; } = "";
        /// <summary>
        /// Starts at -100 until a value is assigned.
        /// </summary>
        public int ClusterSortLayer { get; set; } = -100;
        public uint BodyAreasCovered { get; set; }
        /// <summary>
        /// The cluster lists are get-only and pre-created, so callers add to the existing lists
        /// instead of replacing them.
        /// </summary>
        public List<string> ClustersCovered { get; } = new List<string>();
        public List<string> FemaleClustersCovered { get; } = new List<string>();
        public List<string> OpenClustersCovered { get; } = new List<string>();
        public List<string> FemaleOpenClustersCovered { get; } = new List<string>();

        public uint PreviewMesh { get; set; }
        public Vector3 PreviewTranslation { get; set; }
        public Vector3 PreviewRotation { get; set; }
        public float PreviewScale { get; set; }
        public int PreviewRotationAxis { get; set; }

        public string IconTex { get; set; } = "";

        /// <summary>
        /// Defaults to -1, which Engine_ItemCategories treats as unset or unknown (folder "Other").
        /// </summary>
        public int Category { get; set; } = -1;
        public int WeaponType { get; set; }
        public uint WeaponComponent { get; set; }

        public bool IsMoney { get; set; }
        /// <summary>
        /// Money and BasePrice also start at -1 rather than 0.
        /// </summary>
        public int Money { get; set; } = -1;
        public List<string> Augments { get; } = new List<string>();
        public int Rating { get; set; }
        public int AugmentSlots { get; set; }
        public bool HasInventoryItem { get; set; }
        public int BasePrice { get; set; } = -1;
        /// <summary>
        /// Both multipliers start at 1, the neutral value for multiplication.
        /// </summary>
        public float DamageMultiplier { get; set; } = 1f;
        public float AttackSpeedMultiplier { get; set; } = 1f;

        /// <summary>
        /// Ordered name/value text pairs. A list is used, so duplicate names are allowed and
        /// insertion order is kept.
        /// </summary>
        public List<KeyValuePair<string, string>> Stats { get; } = new List<KeyValuePair<string, string>>();
    }
}
