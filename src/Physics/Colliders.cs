/*
 * Plain collider structs for boxes, capsules, planes and spheres. Each stores a current form and a
 * Local form of its geometry along with a bone index, and nothing here keeps the two forms in
 * step.
 */
namespace Peldelix.Physics;

public struct BoxCollider
{
    public PhysMat4 LocalToWorld;
    public PhysMat4 WorldToLocal;
    public PhysMat4 LocalMatrix;
    public int BoneIndex;
}

public struct CapsuleCollider
{
    public PhysVec4 P0;
    public PhysVec4 Axis;
    public PhysVec4 LocalP0;
    public PhysVec4 LocalAxis;
    public float Radius;
    public int BoneIndex;
}

public struct PlaneCollider
{
    public PhysVec4 Point;
    public PhysVec4 Normal;
    public PhysVec4 LocalPoint;
    public PhysVec4 LocalNormal;
    public int BoneIndex;
}

public struct SphereCollider
{
    public PhysVec4 Center;
    public PhysVec4 LocalCenter;
    public float Radius;
    public int BoneIndex;
}
