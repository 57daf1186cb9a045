/*
 * Holds one layout child's raw path, asset key and local transform, identity by default.
 */
using Godot;

namespace Peldelix.Level;

public sealed class GmdLayoutChild
{
    public string RawPath { get; set; } = string.Empty;

    public string AssetKey { get; set; } = string.Empty;

    public Transform3D Local { get; set; } = Transform3D.Identity;
}
