using Godot;
using Peldelix.Entities;

namespace Peldelix.Game;

public partial class GameEntities
{
    /// <summary>
    /// A named helper (dummy) on an entity's model: the skeleton and bone it rides (null and -1
    /// when it maps to no bone, the mount then being in the model root's space), its mount
    /// relative to that bone, and its rest in model space. False when the entity has no live
    /// node or none of its parts names the helper.
    /// </summary>
    public bool TryHelper(uint address, string helper, out Skeleton3D skeleton, out int bone,
        out Transform3D mount, out Transform3D rest)
    {
        skeleton = null;
        bone = -1;
        mount = Transform3D.Identity;
        rest = Transform3D.Identity;
        if (NodeFor(address) is not { } node) return false;
        // rig stays null for an unrigged entity; the helper then resolves in model-root space.
        _skeletons.TryGetValue(address, out var rig);
        if (!Engine_EntityAttachments.TryResolveHelper(helper, rig, PartPaths(node),
                out bone, out mount, out rest))
            return false;
        if (bone >= 0 && rig != null) skeleton = rig.Node;
        return true;
    }
}
