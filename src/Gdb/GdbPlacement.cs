namespace Peldelix.Gdb;

/// <summary>
/// One placed world object as read from the object database. Positions, rotation and scale come
/// from the instance record; the model, skeleton and parent fields may come from its parent
/// templates.
/// </summary>
public sealed class GdbPlacement
{
    public uint Hash { get; set; }
    public uint ParentHash { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    /// <summary>
    /// Zero when HasRotation is false. Otherwise it is the quaternion's yaw when
    /// RotationIsQuaternion is set, or else RotX taken directly as a heading.
    /// </summary>
    public float Yaw { get; set; }
    public float RotX { get; set; }
    public float RotY { get; set; }
    public float RotZ { get; set; }
    public bool HasRotation { get; set; }
    public bool RotationIsQuaternion { get; set; }
    public float RotW { get; set; }
    /// <summary>
    /// Stays 1 unless a scale within the accepted range was read.
    /// </summary>
    public float Scale { get; set; } = 1f;
    public uint ModelPathHash { get; set; }
    public bool ModelPathFilled { get; set; }

    /// <summary>
    /// All model path hashes collected for this placement. A placement with
    /// several hashes is split into one copy per hash.
    /// </summary>
    public System.Collections.Generic.List<uint> ModelPathHashes { get; set; } = new();

    public uint SkeletonFileHash { get; set; }
    public uint RetargetSkeletonFileHash { get; set; }

    /// <summary>
    /// True when no model path was found but the record (or its parent)
    /// carries a mesh or states appearance component.
    /// </summary>
    public bool StatesAppearance { get; set; }

    /// <summary>
    /// ModelPathHashes is copied into a new list, so changing a clone's list never changes the
    /// original's list.
    /// </summary>
    public GdbPlacement Clone()
    {
        return new GdbPlacement
        {
            Hash = Hash,
            ParentHash = ParentHash,
            EntityName = EntityName,
            X = X,
            Y = Y,
            Z = Z,
            Yaw = Yaw,
            RotX = RotX,
            RotY = RotY,
            RotZ = RotZ,
            HasRotation = HasRotation,
            RotationIsQuaternion = RotationIsQuaternion,
            RotW = RotW,
            Scale = Scale,
            ModelPathHash = ModelPathHash,
            ModelPathFilled = ModelPathFilled,
            SkeletonFileHash = SkeletonFileHash,
            RetargetSkeletonFileHash = RetargetSkeletonFileHash,
            ModelPathHashes = new(ModelPathHashes),
            StatesAppearance = StatesAppearance,
        };
    }
}
