using Godot;

namespace Peldelix.Hero;

/// <summary>
/// One bone's accumulated skeletal morph: the translation added to its local rest position, in the
/// rig's own (game) space.
/// </summary>
public readonly record struct BoneMorphOffset(Vector3 Offset);
