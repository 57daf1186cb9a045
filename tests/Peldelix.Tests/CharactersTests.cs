/*
 * Cloth, item details, entity model paths and a ragdoll are each built from small hand-made inputs
 * and checked. Cloth input is a 64-byte big-endian block laid out by TwoVertexCloth, which feeds
 * Engine_ClothBuilder, and a bound ClothInstance is then stepped by Engine_ClothSolver. Item and
 * model data come from a GdbPatchDatabase keyed by Fnv1 hashes, serialised by GdbWriter and loaded
 * through GdbMulti.Build. ClothSolveGate is checked for its order of Schedule, CompleteOrSteal and
 * TryConsumeUpload, including a step that throws.
 */
using System.Buffers.Binary;
using Peldelix.Core;
using Peldelix.Equipment;
using Peldelix.Gdb;
using Peldelix.Models;
using Peldelix.Physics;
using Xunit;

namespace Peldelix.Tests;

public class CharactersTests
{
    // A cloth block of two vertices joined by one edge: vertex 0 outside the simulated range
    // (pinned), vertex 1 simulated with full force weight. Big-endian, as the model files are.
    private static (byte[] Bytes, MdlClothBlock Block) TwoVertexCloth(float edgeRestLength)
    {
        var bytes = new byte[64];
        // Floats are written as their raw bits, big-endian, at a byte offset.
        void F32(int at, float v) => BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(at), BitConverter.SingleToInt32Bits(v));
        // Rest positions at 16: (0,0,0) and (0.6,0,0.8) in file space.
        F32(16 + 12, 0.6f);
        // The free vertex's rest position lies at distance 1 from the pinned one at the origin,
        // since 0.36 + 0.64 = 1.
        F32(16 + 20, 0.8f);
        // Per-vertex attributes at 40: the pinned vertex takes no force, the free one all of it.
        bytes[40] = 0;
        bytes[41] = 64;
        // Edge (0, 1) at 44, its parameters at 48: rest length, stiffness, weight of each end.
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(44), 0);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(46), 1);
        F32(48, edgeRestLength);
        F32(52, 1f);
        F32(56, 0f);
        F32(60, 1f);
        // SimBegin 1 and SimEnd 2 put only vertex 1 in the simulated range. All offsets point into
        // the 64-byte buffer built above.
        var block = new MdlClothBlock
        {
            RecordIndex = 3,
            SimVertexCount = 2,
            SimBegin = 1,
            SimEnd = 2,
            EdgeCount = 1,
            RestPosOffset = 16,
            FlagOffset = 40,
            EdgePairOffset = 44,
            EdgeParamOffset = 48,
            SimParams = new[] { 1f, 0f, 0f, 1f, 1f, 1f },
        };
        return (bytes, block);
    }

    [Fact]
    public void ClothBuiltFromABlockHangsFromItsPinnedVertex()
    {
        var (bytes, block) = TwoVertexCloth(1f);
        ClothAsset? asset = Engine_ClothBuilder.Build(bytes, block, "cloth.mdl");

        Assert.NotNull(asset);
        Assert.True(asset!.Simulates);
        Assert.Equal(2, asset.VertexCount);
        Assert.Equal(1, asset.EdgeCount);
        Assert.Null(asset.Driver);
        // File (x, y, z) becomes mesh (x, z, -y).
        Assert.Equal(new PhysVec4(0.6f, 0.8f, 0f, 1f).V, asset.BindPos[1].V);

        ClothInstance instance = ClothInstance.Create();
        instance.Bind(asset);
        // These are the positions before any step, kept for comparison after stepping.
        PhysVec4 pinned = instance.PosCur[0];
        PhysVec4 free = instance.PosCur[1];
        // Five steps of 1/20 s simulate a quarter of a second.
        for (int step = 0; step < 5; step++)
            Engine_ClothSolver.SimulateInstance(instance, 1f / 20f);

        Assert.Equal(pinned.V, instance.PosCur[0].V);
        // Gravity pulls along -Z; the edge keeps the free vertex about its rest length away.
        Assert.True(instance.PosCur[1].Z < free.Z - 0.05f, $"free vertex z {instance.PosCur[1].Z}");
        // The pinned vertex stays at the origin, so this is the length of the edge.
        float length = MathF.Sqrt(instance.PosCur[1].X * instance.PosCur[1].X + instance.PosCur[1].Y * instance.PosCur[1].Y + instance.PosCur[1].Z * instance.PosCur[1].Z);
        // The edge has to stay within 5% of its rest length of 1.
        Assert.InRange(length, 0.95f, 1.05f);
    }

    [Fact]
    public void ClothEdgeParameterThatIsNotFiniteIsRebuiltFromTheRestLength()
    {
        var (bytes, block) = TwoVertexCloth(float.NaN);
        ClothAsset? asset = Engine_ClothBuilder.Build(bytes, block, "cloth.mdl");

        Assert.NotNull(asset);
        // The rebuilt rest length is the distance between the two rest positions, which is 1.
        Assert.Equal(1f, asset!.EdgeParams[0].X, 5);
        // The rebuilt stiffness is 1 and each end takes half, even though the block gave the ends
        // 0 and 1.
        Assert.Equal(new[] { 1f, 0.5f, 0.5f }, new[] { asset.EdgeParams[0].Y, asset.EdgeParams[0].Z, asset.EdgeParams[0].W });
    }

    [Fact]
    public void ClothBlockWithoutRestPositionsBuildsNothing()
    {
        var (bytes, block) = TwoVertexCloth(1f);
        // An offset of 0 counts as no rest positions, so the builder returns null.
        block.RestPosOffset = 0;
        Assert.Null(Engine_ClothBuilder.Build(bytes, block, "cloth.mdl"));
    }

    [Fact]
    public void ClothSolveGateUploadsEachFinishedStepOnceAndSurfacesAFailedOne()
    {
        int runs = 0;
        bool fail = false;
        // The count is kept with Interlocked, since the step may run on a thread other than the
        // test's.
        var gate = new ClothSolveGate(() =>
        {
            Interlocked.Increment(ref runs);
            if (fail) throw new InvalidOperationException("solve failed");
        });

        gate.Schedule();
        Assert.True(gate.HasPendingStep);
        Assert.True(gate.HasUnuploadedStep);
        // CompleteOrSteal returns only once the scheduled step has run.
        gate.CompleteOrSteal();
        Assert.False(gate.HasPendingStep);
        Assert.True(gate.IsLatestClaimed);
        // A finished step can be uploaded once, and the second call finds nothing.
        Assert.True(gate.TryConsumeUpload());
        Assert.False(gate.TryConsumeUpload());
        Assert.Equal(1, Volatile.Read(ref runs));

        fail = true;
        gate.Schedule();
        // The failed step's exception surfaces from CompleteOrSteal, and the step offers no
        // upload.
        Assert.Throws<InvalidOperationException>(gate.CompleteOrSteal);
        Assert.False(gate.TryConsumeUpload());
        Assert.Equal(2, Volatile.Read(ref runs));
    }

    // A database holding one sword (an item: inventory, shop and weapon components, a static
    // mesh) and one plain record that is no item.
    private static GdbMulti SwordDatabase(out uint sword, out uint rock)
    {
        var db = new GdbPatchDatabase();
        sword = Engine_GameHash.Fnv1("OBJECT_SWORD_IRON");
        rock = Engine_GameHash.Fnv1("OBJECT_ROCK");
        uint inventory = Engine_GameHash.Fnv1("OBJECT_SWORD_IRON_INVENTORY");
        uint shop = Engine_GameHash.Fnv1("OBJECT_SWORD_IRON_SHOP");
        uint weapon = Engine_GameHash.Fnv1("OBJECT_SWORD_IRON_WEAPON");
        uint mesh = Engine_GameHash.Fnv1("OBJECT_SWORD_IRON_MESH");
        uint nameTag = Engine_GameHash.Fnv1("TEXT_SWORD_IRON");
        uint model = Engine_GameHash.Fnv1("art/weapons/sword_iron.mdl");
        // Each property's field is the Fnv1 hash of its name, and its value is a raw uint: a hash,
        // an integer or float bits.
        GdbPatchEntry Entry(uint id, params (string Field, GdbFieldType Type, uint Value)[] fields)
        {
            var entry = new GdbPatchEntry(id);
            foreach (var (field, type, value) in fields)
                entry.Properties.Add(new GdbPatchProperty(Engine_GameHash.Fnv1(field), type, value));
            db.Entries.Add(entry);
            return entry;
        }
        Entry(sword,
            ("InventoryItemComponent", GdbFieldType.Reference, inventory),
            ("ShopItemComponent", GdbFieldType.Reference, shop),
            ("WeaponComponent", GdbFieldType.Reference, weapon),
            ("GraphicAppearanceStaticMeshComponent", GdbFieldType.Reference, mesh));
        Entry(inventory,
            ("NameTag", GdbFieldType.String, nameTag),
            ("Rating", GdbFieldType.Int, 3),
            ("Category", GdbFieldType.Enum, 1));
        Entry(shop, ("BasePrice", GdbFieldType.Int, 250));
        Entry(weapon,
            ("WeaponType", GdbFieldType.Enum, 2),
            ("DamageMultiplier", GdbFieldType.Float, (uint)BitConverter.SingleToInt32Bits(12.5f)));
        Entry(mesh, ("ModelFile", GdbFieldType.String, model));
        Entry(rock, ("Radius", GdbFieldType.Float, (uint)BitConverter.SingleToInt32Bits(1f)));
        foreach (var name in new[] { "OBJECT_SWORD_IRON", "OBJECT_ROCK", "TEXT_SWORD_IRON", "art/weapons/sword_iron.mdl" })
            db.FileName(Engine_GameHash.Fnv1(name), name);
        // The patch database is serialised and loaded as the only layer of a GdbMulti.
        return GdbMulti.Build(new[] { GdbWriter.Serialize(db) });
    }

    [Fact]
    public void ItemDetailsAreReadFromAnItemRecordsComponents()
    {
        GdbMulti multi = SwordDatabase(out uint sword, out uint rock);

        ItemDetail? detail = Engine_ItemDetails.BuildOne(multi, sword);

        Assert.NotNull(detail);
        Assert.Equal("OBJECT_SWORD_IRON", detail!.InternalName);
        Assert.Equal("TEXT_SWORD_IRON", detail.NameTagName);
        Assert.Equal(Engine_GameHash.Fnv1("TEXT_SWORD_IRON"), detail.NameTag);
        Assert.True(detail.HasInventoryItem);
        Assert.Equal(Engine_GameHash.Fnv1("OBJECT_SWORD_IRON_INVENTORY"), detail.InventoryComponentHash);
        Assert.Equal(3, detail.Rating);
        Assert.Equal(1, detail.Category);
        Assert.Equal(250, detail.BasePrice);
        Assert.Equal(2, detail.WeaponType);
        Assert.Equal(12.5f, detail.DamageMultiplier);
        // The record holds no attack speed, so the detail reports 1.
        Assert.Equal(1f, detail.AttackSpeedMultiplier);
        Assert.Equal(new KeyValuePair<string, string>[] { new("Damage", "12.5"), new("Attack Speed", "1") }, detail.Stats);
        Assert.Equal("art/weapons/sword_iron.mdl", detail.ModelPath);
        Assert.False(detail.IsMoney);

        // The rock has no item components, so no detail is built for it.
        Assert.Null(Engine_ItemDetails.BuildOne(multi, rock));
        Assert.Equal(new[] { sword }, Engine_ItemDetails.Build(multi).Select(d => d.RecordHash));
        // Looking up the inventory component's hash leads back to the sword record that references
        // it.
        Assert.Equal(sword, Engine_ItemDetails.DetailForRecord(multi, Engine_GameHash.Fnv1("OBJECT_SWORD_IRON_INVENTORY"))?.RecordHash);
    }

    [Fact]
    public void EveryModelPathOfAnEntityRecordIsListedAndItsParentsSameFieldIsShadowed()
    {
        uint troll = Engine_GameHash.Fnv1("CREATURE_TROLL"), parent = Engine_GameHash.Fnv1("CREATURE_BASE");
        uint body = Engine_GameHash.Fnv1("art/troll_body.mdl"), head = Engine_GameHash.Fnv1("art/troll_head.mdl");
        var db = new GdbPatchDatabase();
        var entry = new GdbPatchEntry(troll);
        entry.Properties.Add(new GdbPatchProperty(1600329685u, GdbFieldType.Reference, parent));
        entry.Properties.Add(new GdbPatchProperty(Engine_EntityModels.Model, GdbFieldType.String, body));
        entry.Properties.Add(new GdbPatchProperty(Engine_EntityModels.Model, GdbFieldType.String, head));
        var parentEntry = new GdbPatchEntry(parent);
        parentEntry.Properties.Add(new GdbPatchProperty(Engine_EntityModels.Model, GdbFieldType.String, Engine_GameHash.Fnv1("art/base.mdl")));
        db.Entries.Add(entry);
        db.Entries.Add(parentEntry);
        GdbMulti multi = GdbMulti.Build(new[] { GdbWriter.Serialize(db) });

        // Both Model values on the troll come back in order, and the parent's art/base.mdl does
        // not.
        Assert.Equal(new[] { body, head }, Engine_EntityModels.ForEntity(multi, troll));
    }

    [Fact]
    public void DisarticulatedBonesFallInTheEntitysModelSpace()
    {
        var world = new Godot.Transform3D(Godot.Basis.Identity, new Godot.Vector3(10f, 0f, 0f));
        var rest = new[]
        {
            new Godot.Transform3D(Godot.Basis.Identity, new Godot.Vector3(0f, 1f, 0f)),
            new Godot.Transform3D(Godot.Basis.Identity, new Godot.Vector3(0f, 1.5f, 0f)),
        };
        var rig = new Engine_DisarticulatedRig();
        rig.Initialize(world, new[] { "Pelvis", "Head" }, rest, new[] { -1, 0 }, null, Godot.Vector3.Zero, 7);
        // The head's model pose starts at its given rest origin, Y 1.5, rather than offset from
        // the pelvis.
        Assert.Equal(1.5f, rig.ModelPoses[1].Origin.Y, 3);

        // Sixty steps of 1/60 s simulate one second.
        for (int step = 0; step < 60; step++)
            rig.Step(1f / 60f, world, null, default, 0);

        for (int bone = 0; bone < 2; bone++)
        {
            Godot.Vector3 at = rig.ModelPoses[bone].Origin;
            Assert.True(at.Y < rest[bone].Origin.Y, $"bone {bone} at {at}");
            // The bones stay near X 0 rather than the world offset of 10, so the poses are in
            // model space.
            Assert.True(MathF.Abs(at.X) < 5f, $"bone {bone} at {at}");
        }
    }
}
