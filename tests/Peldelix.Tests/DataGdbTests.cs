/*
 * Checks how GdbTransformMath turns placements into Godot transforms and back, and reads a
 * database written by GdbWriter through GdbView. It also checks how GdbSaveDocument picks the
 * latest entry of a record across layers. A placement's rotation may come as a yaw heading, as
 * Euler angles or as a quaternion, and all three must give the same transform. The view test also
 * cuts the bytes short to check that parsing refuses them.
 */
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The game database: a written database read back, and placements read into transforms and written back.</summary>
public class DataGdbTests
{
    [Fact]
    public void Placement_HeadingEulerAndQuaternionFormsAgree()
    {
        const float yaw = 0.7f;
        var heading = new GdbPlacement { X = 1, Y = 2, Z = 3, Yaw = yaw };
        // The Euler form carries the same 0.7 rad in RotX.
        var euler = new GdbPlacement { X = 1, Y = 2, Z = 3, HasRotation = true, RotX = yaw };
        // A quaternion about Z: sin and cos of half the yaw go in RotZ and RotW.
        var quaternion = new GdbPlacement
        {
            X = 1, Y = 2, Z = 3, HasRotation = true, RotationIsQuaternion = true,
            RotZ = MathF.Sin(yaw / 2), RotW = MathF.Cos(yaw / 2),
        };

        Transform3D expected = GdbTransformMath.BuildTransform(heading);
        // The game's Y and Z are swapped in the Godot origin, so (1, 2, 3) becomes (1, 3, 2).
        Assert.Equal(new Vector3(1, 3, 2), expected.Origin);
        Assert.True(GdbTransformMath.AreTransformsEquivalent(expected, GdbTransformMath.BuildTransform(euler)));
        Assert.True(GdbTransformMath.AreTransformsEquivalent(expected, GdbTransformMath.BuildTransform(quaternion)));
        // The quaternion's yaw is the heading the placement keeps.
        Assert.Equal(yaw, GdbTransformMath.QuaternionYaw(0, 0, quaternion.RotZ, quaternion.RotW), 5);
    }

    [Fact]
    public void ExtractGdbTransform_GivesBackWhatBuildTransformRead()
    {
        // The placement has rotation on all three Euler axes and a non-unit scale, so the round
        // trip goes through every field.
        var placement = new GdbPlacement
        {
            X = 10, Y = -4, Z = 2.5f, HasRotation = true, RotX = 1.2f, RotY = 0.3f, RotZ = -0.4f, Scale = 1.5f,
        };

        GdbTransformMath.ExtractGdbTransform(GdbTransformMath.BuildTransform(placement),
            out float x, out float y, out float z, out float rotX, out float rotY, out float rotZ, out float scale);

        Assert.Equal((10f, -4f, 2.5f), (x, y, z));
        // Matching to 4 decimals allows for float rounding when the angles are recovered from the
        // matrix.
        Assert.Equal(1.2f, rotX, 4);
        Assert.Equal(0.3f, rotY, 4);
        Assert.Equal(-0.4f, rotZ, 4);
        Assert.Equal(1.5f, scale, 4);
    }

    [Fact]
    public void WrittenDatabase_ReadsBackItsRecordsNamesFieldsAndAliases()
    {
        uint sword = Engine_GameHash.Fnv1("Sword"), axe = Engine_GameHash.Fnv1("Axe");
        uint damage = Engine_GameHash.Fnv1("Damage"), reach = Engine_GameHash.Fnv1("Reach"), oldSword = Engine_GameHash.Fnv1("OldSword");
        var database = new GdbPatchDatabase();
        var swordEntry = new GdbPatchEntry(sword);
        swordEntry.Properties.Add(new GdbPatchProperty(damage, GdbFieldType.Int, 10));
        swordEntry.Properties.Add(new GdbPatchProperty(reach, GdbFieldType.Float, BitConverter.SingleToUInt32Bits(2.5f)));
        var axeEntry = new GdbPatchEntry(axe);
        axeEntry.Properties.Add(new GdbPatchProperty(damage, GdbFieldType.Int, 14));
        database.Entries.Add(swordEntry);
        database.Entries.Add(axeEntry);
        database.Aliases.Add((oldSword, sword));
        foreach (string name in new[] { "Sword", "Axe", "Damage", "Reach" })
            database.Names[Engine_GameHash.Fnv1(name)] = name;

        byte[] bytes = GdbWriter.Serialize(database);

        Assert.True(GdbView.TryParse(bytes, out GdbView? view, out string error), error);
        // The alias is not counted as a record.
        Assert.Equal(2, view!.RecordCount);
        Assert.True(view.TryLookup(sword, out int swordIndex));
        Assert.Equal("Sword", view.Names[sword]);
        // Field order is not asserted, so the fields are sorted by name. Reach's raw value is the
        // bit pattern of 2.5.
        Assert.Equal(new[] { ("Damage", GdbFieldType.Int, 10u), ("Reach", GdbFieldType.Float, BitConverter.SingleToUInt32Bits(2.5f)) },
            view.Fields(swordIndex).Select(field => (field.Name, field.Type, field.Raw)).OrderBy(field => field.Name));
        // If Axe is not found, the index passed is -1.
        Assert.True(view.TryFindLocalRaw(view.TryLookup(axe, out int axeIndex) ? axeIndex : -1, damage, -1, out uint axeDamage, out _));
        Assert.Equal(14u, axeDamage);
        // The old name reaches the entry through the alias table.
        Assert.True(view.TryLookup(oldSword, out int aliased));
        // The old name resolves to the same record index as Sword.
        Assert.Equal(swordIndex, aliased);

        // Bytes cut short of their declared regions are refused.
        Assert.False(GdbView.TryParse(bytes[..(GdbView.HeaderSize + 8)], out _, out error));
        Assert.Contains("run past the end", error);
        // Twelve bytes are refused as too small.
        Assert.False(GdbView.TryParse(bytes[..12], out _, out error));
        Assert.Contains("too small", error);
    }

    [Fact]
    public void SaveDocument_LatestOnlyKeepsTheLastEntryOfARecordAsTryGetEntityDoes()
    {
        var save = new GdbSaveDocument();
        GdbSaveLayer day = save.GetOrCreateLayer("Day");
        // Night is created with the InitiallyOff load state, and record 7 goes into both layers.
        GdbSaveLayer night = save.GetOrCreateLayer("Night", GdbSaveLoadState.InitiallyOff);
        day.Entities.Add(new GdbSaveEntityEntry(7u, "Guard", day.LayerTag, "Day", day.LayerHash, day.LoadState));
        day.Entities.Add(new GdbSaveEntityEntry(8u, "Smith", day.LayerTag, "Day", day.LayerHash, day.LoadState));
        night.Entities.Add(new GdbSaveEntityEntry(7u, "Watchman", night.LayerTag, "Night", night.LayerHash, night.LoadState));
        // The indices are rebuilt after the entries are added, and the queries below rely on them.
        save.RebuildIndices();

        Assert.Equal(3, save.GetAllEntities().Count);
        var latest = save.GetAllEntities(latestOnly: true);
        // latestOnly drops Guard, the earlier entry for record 7, and keeps Smith and Watchman in
        // that order.
        Assert.Equal(new[] { "Smith", "Watchman" }, latest.Select(entry => entry.EntityName));
        Assert.True(save.TryGetEntity(7u, out var owner, out _));
        // TryGetEntity picks the same entry for record 7 that latestOnly keeps.
        Assert.Equal(owner, latest[1]);
    }
}
