namespace Peldelix.Host;

public static partial class HostBridge
{
    /// <summary>One snapshotted part attachment (see PeldelixHost::set_part_hides).</summary>
    public readonly record struct GuestPartHides(uint Hash, int Layer, bool Body, string[] Covers);

    /// <summary>Snapshotted base/show-morph state of a runtime part model.</summary>
    public readonly record struct GuestPartMorph(uint BaseModel, (uint Show, float Weight)[] Targets);

    /// <summary>One snapshotted engine texture layer (see PeldelixHost::set_composite_info); Tint/Brightness/Maps are the native additions.</summary>
    public readonly record struct GuestTextureLayer(uint Texture, int Mode, float Weight, bool HasTint, uint Tint, float Brightness,
        uint Bump = 0, uint Spec = 0);

    /// <summary>Snapshotted engine composite (see PeldelixHost::set_composite_info).</summary>
    public readonly record struct GuestTextureComposite(uint Original, GuestTextureLayer[] Layers, bool Overlay = false,
        bool Wildcard = false);

    /// <summary>One snapshotted engine bone morph (see PeldelixHost::set_bone_morphs); composes over bind after the engine's pass.</summary>
    public readonly record struct GuestBoneMorph(int Bone, Godot.Vector3 Offset, Godot.Vector3 Scale);

    /// <summary>One snapshotted child attachment (see PeldelixHost::set_attachments); Dummy names the engine-resolved parent local dummy.</summary>
    public readonly partial record struct GuestAttachment(uint Child, uint Parent, int Index, uint Ticket, string Dummy);
}
