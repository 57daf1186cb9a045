/*
 * Mutable record linking a model path hash to its skeleton hashes, animation record and key,
 * source names and clip index; both names start as empty strings.
 */
using Godot;

namespace Peldelix.Animations;

public sealed class ModelAnimationBinding
{
    public uint ModelPathHash { get; set; }
    public uint SkeletonFileHash { get; set; }
    public uint RetargetSkeletonFileHash { get; set; }
    public uint AnimationRecordHash { get; set; }
    public uint AnimationKey { get; set; }
    public uint SourceRecordHash { get; set; }
    public string AnimationName { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public int ClipIndex { get; set; }
}
