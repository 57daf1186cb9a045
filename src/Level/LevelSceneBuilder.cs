using Godot;
using Peldelix.Gdb;

namespace Peldelix.Level
{
    /// <summary>
    /// High-level description of a single instanced record as exposed to the
    /// Godot compare scene.  All transforms are expressed in <b>region-local</b>
    /// space.
    /// </summary>
    public sealed class LevelSceneRecordSnapshot
    {
        public uint RecordHash { get; init; }
        public uint ParentHash { get; init; }
        public string EntityName { get; init; } = string.Empty;
        public string LayerName { get; init; } = "DefaultLayer";
        /// <summary>
        /// Hex tag (with <c>id_</c> prefix) of the layer this record belongs to.
        /// </summary>
        public string LayerTag { get; init; } = "id_5A4CBED4";
        public string SourceDb { get; init; } = string.Empty;
        public string ModelPath { get; init; } = string.Empty;
        public Transform3D CurrentRegionTransform { get; init; } = Transform3D.Identity;
        public Transform3D BaseRegionTransform { get; init; } = Transform3D.Identity;
        /// <summary>
        /// BaseRegionTransform defaults to identity, so this flag tells a real identity base apart
        /// from no base at all.
        /// </summary>
        public bool HasBaseTransform { get; init; }
        /// <summary>True when this record represents an instance newly placed in the level slot by this compare preview session (not in base global/chunk gdb files).</summary>
        public bool IsNewPlacement { get; set; }
        public LevelNodeCategory Category { get; init; }
        /// <summary>
        /// Save load-state overrides for this record.
        /// </summary>
        public GdbSaveLoadState LoadState { get; init; }
    }

    /// <summary>
    /// Per-layer counterpart to <see cref="LevelSceneRecordSnapshot"/>: the
    /// display name, the <c>id_…</c> hash tag used as the compare-UI primary
    /// key, and the per-layer <see cref="GdbSaveLoadState"/>.
    /// </summary>
    public sealed class LevelSceneLayerSnapshot
    {
        public string LayerName { get; init; } = string.Empty;
        public string LayerTag { get; init; } = string.Empty;
        public GdbSaveLoadState LoadState { get; init; }
    }

    /// <summary>
    /// Result of compiling the EditCopy working model into save-format patch
    /// bytes, together with the per-kind modified counts and the GDB sub-paths
    /// the patches belong to.
    /// </summary>
    public sealed class LevelPatchCompileResult
    {
        /// <summary>
        /// Starts as an empty instance so that HasAnyChanges can read Entries on a fresh result.
        /// </summary>
        public GdbPatchDatabase LevelGdbPatch { get; set; } = new GdbPatchDatabase();
        public GdbPatchDatabase GlobalsGdbPatch { get; set; } = new GdbPatchDatabase();
        public SaveMapPatch SavePatch { get; set; } = new SaveMapPatch();
        public string LevelGdbSubPath { get; set; } = string.Empty;
        public string LevelSaveSubPath { get; set; } = string.Empty;
        public int ModifiedTransformCount { get; set; }
        public int NewPlacementCount { get; set; }
        public int DeletedRecordCount { get; set; }
        public int LayerMoveCount { get; set; }
        public int LayerStateOverrideCount { get; set; }

        /// <summary>
        /// Empty when no sub-path is set rather than a bare ".tu"; for example "a/b.gdb" gives
        /// "a/b.gdb.tu".
        /// </summary>
        public string LevelGdbTuSubPath => string.IsNullOrEmpty(LevelGdbSubPath)
            ? string.Empty
            : LevelGdbSubPath + ".tu";

        /// <summary>
        /// Follows the same rule as the GDB variant: empty stays empty, otherwise ".tu" is
        /// appended.
        /// </summary>
        public string LevelSaveTuSubPath => string.IsNullOrEmpty(LevelSaveSubPath)
            ? string.Empty
            : LevelSaveSubPath + ".tu";

        /// <summary>
        /// A result can report changes even with every count at zero, through level patch entries
        /// or a non-empty save patch.
        /// </summary>
        public bool HasAnyChanges =>
            ModifiedTransformCount > 0
            || NewPlacementCount > 0
            || DeletedRecordCount > 0
            || LayerMoveCount > 0
            || LayerStateOverrideCount > 0
            || LevelGdbPatch.Entries.Count > 0
            || !SavePatch.IsEmpty;
    }
}
