/*
 * Declares the field types of a record format and a table of fixed unsigned 32-bit keys named
 * after components and fields.
 */
namespace Peldelix.Gdb;

/// <summary>
/// Values are set explicitly and 2 is skipped; because the enum is backed by a byte, a cast can
/// still hold 2 or any other unnamed value up to 255.
/// </summary>
public enum GdbFieldType : byte
{
    Bool = 0,
    Int = 1,
    Float = 3,
    String = 4,
    Enum = 5,
    Reference = 6,
    ResourceReference = 7,
}

/// <summary>
/// Null has the same value as EnvHash.Null. StaticMultipleModelSlotA and StaticMultipleModelSlotD
/// differ by 3, as do ModelFile2 and ModelFile1, while InlineVec3SchemaRel is far smaller than all
/// the other keys.
/// </summary>
public static class GdbHash
{
    public const uint Null = 2166136261u;
    public const uint Position = 3179030484u;
    public const uint Rotation = 569100347u;
    public const uint TransformComponent = 4147475140u;
    public const uint SimpleTransformComponent = 1637848783u;
    public const uint PhysicsSimulationKeyframedComponent = 1796701648u;
    public const uint PhysicsSimulationStaticComponent = 1485030406u;
    public const uint PhysicsSimulationDynamicComponent = 4236924869u;
    public const uint GraphicAppearanceComponent = 2813783894u;
    public const uint GraphicAppearanceAnimatedMeshComponent = 567481034u;
    public const uint StaticMeshComponent = 701452497u;
    public const uint StaticMultipleMeshComponent = 3462670869u;
    public const uint StaticMultipleModelList = 2003278724u;
    public const uint StaticMultipleModelSlotA = 63509920u;
    public const uint StaticMultipleModelSlotD = 63509923u;
    public const uint StaticMultipleModelFile = 326293350u;
    public const uint ModelFile = 202890062u;
    public const uint ModelFile1 = 1468939259u;
    public const uint ModelFile2 = 1468939256u;
    public const uint SkeletonFile = 3285216826u;
    public const uint RetargetSkeletonFile = 1680034546u;
    public const uint PhysicsFile = 2465595118u;
    public const uint InlineVec3SchemaRel = 1384u;
}

